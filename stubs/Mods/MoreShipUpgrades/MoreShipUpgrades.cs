// Stand-in for MoreShipUpgrades (malco): the Lithium Batteries upgrade, whose levels make batteries drain slower (20% at the first level, 10% more at each further one).
using BepInEx;
using UnityEngine;

namespace MoreShipUpgrades
{
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "MoreShipUpgrades", "3.12.0")]
    public sealed class MoreShipUpgradesPlugin : BaseUnityPlugin
    {
        internal static MoreShipUpgradesPlugin Instance;

        private void Awake() => Instance = this;
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items
{
    public static class LithiumBatteries
    {
        public const int MaxLevel = 4;
        internal const float InitialDecrease = 0.2f, IncrementalDecrease = 0.1f;

        static LithiumBatteries() => EngineLoop.Resetting += () => Level = 0;

        public static int Level { get; private set; }

        // Host-facing: the next level bought in the mod's store; nothing while the mod is not loaded.
        public static bool Purchase()
        {
            if (MoreShipUpgradesPlugin.Instance == null || Level >= MaxLevel) return false;
            Level++;
            return true;
        }

        public static float GetChargeRateMultiplier(float defaultChargeRate)
        {
            if (MoreShipUpgradesPlugin.Instance == null || Level == 0) return defaultChargeRate;
            return defaultChargeRate * (1f - Mathf.Clamp01(InitialDecrease + (Level - 1) * IncrementalDecrease));
        }
    }
}
