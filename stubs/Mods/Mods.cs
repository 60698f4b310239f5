// The host's list of the other mods' stand-ins (no real library): a short name for each mod's plug-in type, so the example installs mods by name.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public static class Mods
    {
        public static readonly Dictionary<string, Type> ByName = new Dictionary<string, Type>
        {
            ["generalimprovements"] = typeof(GeneralImprovements.GeneralImprovementsPlugin),
            ["openbodycams"] = typeof(OpenBodyCams.OpenBodyCamsPlugin),
            ["selfsortingstorage"] = typeof(SelfSortingStorage.SelfSortingStoragePlugin),
            ["lethalsponge"] = typeof(Scoops.LethalSpongePlugin),
            ["moreshipupgrades"] = typeof(MoreShipUpgrades.MoreShipUpgradesPlugin),
            ["mirage"] = typeof(Mirage.MiragePlugin),
            ["soundapi"] = typeof(loaforcsSoundAPI.SoundAPIPlugin),
            ["jll"] = typeof(JLL.JLLPlugin),
            ["cullfactory"] = typeof(CullFactory.CullFactoryPlugin),
            ["betterscanvision"] = typeof(BetterScanVision.BetterScanVisionPlugin),
            ["lethalconfig"] = typeof(LethalConfig.LethalConfigPlugin),
        };
    }
}
