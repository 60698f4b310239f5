// Stand-in for MoreShipUpgrades (malco): the Lithium Batteries upgrade, whose levels make batteries drain slower (20% at the first level, 10% more at each further one), sold at the terminal (the word "lithium" buys the next level).
using System.Linq;
using BepInEx;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items;
using UnityEngine;

namespace MoreShipUpgrades
{
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "MoreShipUpgrades", "3.12.0")]
    public sealed class MoreShipUpgradesPlugin : BaseUnityPlugin
    {
        private Terminal builtFor;
        private TerminalNode buy;

        // The store's word joins the terminal's keywords; the node it opens buys the next level and shows the result.
        private void LateUpdate()
        {
            Terminal terminal = FindObjectOfType<Terminal>();
            if (terminal == null || terminal.terminalNodes == null) return;
            if (terminal != builtFor)
            {
                builtFor = terminal;
                buy = ScriptableObject.CreateInstance<TerminalNode>();
                var word = ScriptableObject.CreateInstance<TerminalKeyword>();
                word.word = "lithium";
                word.specialKeywordResult = buy;
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(word).ToArray();
            }
            if (terminal.currentNode != buy) return;
            var shown = ScriptableObject.CreateInstance<TerminalNode>();
            shown.clearPreviousText = true;
            shown.displayText = LithiumBatteries.Purchase() ? $"Lithium Batteries upgraded to level {LithiumBatteries.Level}.\n\n" : "Lithium Batteries are at their highest level.\n\n";
            terminal.LoadNewNode(shown);
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items
{
    public static class LithiumBatteries
    {
        public const int MaxLevel = 4;
        internal const float InitialDecrease = 0.2f, IncrementalDecrease = 0.1f;

        public static int Level { get; private set; }

        // The next level bought in the mod's store.
        public static bool Purchase()
        {
            // No credits are taken here, while MoreShipUpgrades charges the upgrade's price from
            // the ship's credits.
            if (Level >= MaxLevel) return false;
            Level++;
            return true;
        }

        public static float GetChargeRateMultiplier(float defaultChargeRate)
        {
            if (Level == 0) return defaultChargeRate;
            return defaultChargeRate * (1f - Mathf.Clamp01(InitialDecrease + (Level - 1) * IncrementalDecrease));
        }
    }
}
