/*
 * Passes a battery drain value through an optional upgrade mod's static GetChargeRateMultiplier,
 * which is found once by reflection on first use. When the type or method is missing, or the call
 * throws, the drain comes back unchanged.
 */
using System;
using System.Reflection;

namespace Operator.Compat;

internal static class MoreShipUpgradesCompat
{
    private const string Guid = "com.malco.lethalcompany.moreshipupgrades";
    private const string LithiumBatteriesType =
        "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.LithiumBatteries";

    private static bool _initialized;
    private static MethodInfo _chargeRate;

    internal static float ApplyLithiumBatteriesRate(float drain)
    {
        Init();
        if (_chargeRate == null) return drain;

        try
        {
            // The method receives the drain itself and its return becomes the new drain. A return
            // that is not a float throws on the cast, and the input is returned instead.
            return (float)_chargeRate.Invoke(null, new object[] { drain });
        }
        catch (Exception)
        {
            return drain;
        }
    }

    private static void Init()
    {
        if (_initialized) return;
        _initialized = true;

        try
        {
            var type = SoftDependency.FindType(Guid, LithiumBatteriesType);
            _chargeRate = type?.GetMethod("GetChargeRateMultiplier", BindingFlags.Public | BindingFlags.Static);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Failed to hook MoreShipUpgrades Lithium Batteries upgrade: " + e.Message);
        }
    }
}
