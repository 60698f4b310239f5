using Operator.Compat;
using UnityEngine;

namespace Operator.Cassette
{
    // The game's own ship monitor, the one the radar map is drawn on, spoken to the way GeneralImprovementsCompat speaks to GI's.
    // It is the ship's only one, so index 1 and the default 0 both name it.
    internal static class VanillaMonitor
    {
        private static Material _clone;
        private static Material _restoreTo;
        private static int _slot;

        internal static bool Available =>
            StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null && StartOfRound.Instance.mapScreen.mesh != null;

        internal static int MonitorCount => Available ? 1 : 0;

        private static ManualCameraRenderer GetScreen(int index1Based) =>
            index1Based <= 1 && Available ? StartOfRound.Instance.mapScreen : null;

        internal static Transform GetMonitorTransform(int index1Based) => GetScreen(index1Based)?.mesh.transform;

        // The screen's centre in the monitor's own space, as measured on the vanilla ship.
        internal static bool TryGetScreenCenter(int index1Based, out Vector3 world)
        {
            world = Vector3.zero;
            ManualCameraRenderer screen = GetScreen(index1Based);
            if (screen == null) return false;

            world = screen.mesh.transform.TransformPoint(Constants.Monitor.VanillaScreenLocalCenter);
            return true;
        }

        internal static bool TryBind(int index1Based, RenderTexture rt)
        {
            ManualCameraRenderer screen = GetScreen(index1Based);
            if (screen == null) return false;

            Material[] materials = screen.mesh.sharedMaterials;
            int slot = FindSlot(screen, materials);
            if (slot < 0) return false;

            if (materials[slot] != _clone) _restoreTo = materials[slot];
            Material previous = _clone;
            _clone = ScreenMaterial.CreateScreen(_restoreTo, rt);
            _slot = slot;
            ScreenMaterial.SetOn(screen.mesh, slot, _clone);
            if (previous != null) Object.Destroy(previous);

            OpenBodyCamsCompat.ClaimScreen(screen.mesh);
            return true;
        }

        // The screen is the slot holding the game's own on or off picture, or the recording already put there.
        private static int FindSlot(ManualCameraRenderer screen, Material[] materials)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material != null && (material == _clone || material == screen.onScreenMat || material == screen.offScreenMat)) return i;
            }
            return -1;
        }

        internal static bool IsBound(int index1Based)
        {
            ManualCameraRenderer screen = GetScreen(index1Based);
            if (screen == null || _clone == null) return false;

            Material[] materials = screen.mesh.sharedMaterials;
            return _slot < materials.Length && materials[_slot] == _clone;
        }

        // Put the clone back when the game switched its own screen on or off.
        internal static bool Reapply(int index1Based)
        {
            ManualCameraRenderer screen = GetScreen(index1Based);
            if (screen == null || _clone == null) return false;

            Material[] materials = screen.mesh.sharedMaterials;
            if (_slot >= materials.Length || materials[_slot] == _clone) return false;

            ScreenMaterial.SetOn(screen.mesh, _slot, _clone);
            return true;
        }

        internal static void Restore(int index1Based)
        {
            ManualCameraRenderer screen = GetScreen(index1Based);
            if (screen != null && _restoreTo != null) ScreenMaterial.SetOn(screen.mesh, _slot, _restoreTo);

            if (_clone != null) Object.Destroy(_clone);
            _clone = null;
            _restoreTo = null;
        }
    }
}
