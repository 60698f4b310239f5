using Operator.Compat;
using UnityEngine;

namespace Operator.Cassette
{
    // The ship monitors' existence check and transforms, one source for the prepare caption, the video target, and the probe.
    // With General Improvements present and reporting monitors it speaks GI's monitors; otherwise the game's own.
    internal static class ShipMonitors
    {
        // On only when GI is present and actually reporting monitors.
        private static bool UseGeneralImprovements =>
            GeneralImprovementsCompat.Available && GeneralImprovementsCompat.MonitorCount > 0;

        /// <summary>
        /// GI's presence alone counts here, while the members below use GI only once it reports
        /// monitors; with GI present and none reported, they go to the game's monitors.
        /// </summary>
        internal static bool Available => GeneralImprovementsCompat.Available || VanillaMonitor.Available;

        internal static int MonitorCount =>
            UseGeneralImprovements ? GeneralImprovementsCompat.MonitorCount : VanillaMonitor.MonitorCount;

        /// <summary>
        /// Indices are 1-based throughout.
        /// </summary>
        internal static Transform GetMonitorTransform(int index1Based) =>
            UseGeneralImprovements ? GeneralImprovementsCompat.GetMonitorTransform(index1Based) : VanillaMonitor.GetMonitorTransform(index1Based);

        internal static bool TryGetScreenCenter(int index1Based, out Vector3 world) =>
            UseGeneralImprovements ? GeneralImprovementsCompat.TryGetScreenCenter(index1Based, out world) : VanillaMonitor.TryGetScreenCenter(index1Based, out world);

        internal static bool TryBind(int index1Based, RenderTexture rt) =>
            UseGeneralImprovements ? GeneralImprovementsCompat.TryBind(index1Based, rt) : VanillaMonitor.TryBind(index1Based, rt);

        internal static bool IsBound(int index1Based) =>
            UseGeneralImprovements ? GeneralImprovementsCompat.IsBound(index1Based) : VanillaMonitor.IsBound(index1Based);

        internal static bool Reapply(int index1Based) =>
            UseGeneralImprovements ? GeneralImprovementsCompat.Reapply(index1Based) : VanillaMonitor.Reapply(index1Based);

        /// <summary>
        /// The choice is made again on every call, so if GI's monitor count changes between TryBind
        /// and Restore, the restore goes to the other set of monitors.
        /// </summary>
        internal static void Restore(int index1Based)
        {
            if (UseGeneralImprovements) GeneralImprovementsCompat.Restore(index1Based);
            else VanillaMonitor.Restore(index1Based);
        }
    }
}
