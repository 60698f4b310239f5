using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Operator
{
    /// <summary>
    ///     Holds back the HUD camera's regular render and renders it after the camera feeds, unless another camera
    ///     drawing to the screen sits at or above the HUD's depth. Left alone under VR.
    /// </summary>
    internal static class LateHud
    {
        private static Camera _camera;
        private static HDAdditionalCameraData _data;
        private static bool _skipped;
        private static bool _vrChecked;
        private static bool _vr;

        /// <summary>
        /// Scratch array for GetAllCameras, grown to twice the camera count when too small.
        /// </summary>
        private static Camera[] _cameras = new Camera[16];

        internal static void Request()
        {
            // Nothing new is hooked while a hold is already in place.
            if (_data == null)
            {
                Hold();
            }
        }

        /// <summary>Renders the HUD camera late if its regular render was skipped.</summary>
        internal static void Render()
        {
            if (_data == null)
            {
                return;
            }

            // Both are read before Release clears them. Release also removes the hook, so the
            // Render call below draws instead of hitting Skip.
            Camera camera = _camera;
            bool skipped = _skipped;
            Release();
            if (camera != null && skipped)
            {
                camera.Render();
            }
        }

        /// <summary>Removes the hook so the HUD renders normally again.</summary>
        internal static void Release()
        {
            if (_data != null)
            {
                _data.customRender -= Skip;
            }
            _data = null;
            _camera = null;
            _skipped = false;
        }

        private static void Hold()
        {
            if (!_vrChecked)
            {
                _vrChecked = true;
                _vr = Compat.SoftDependency.IsLoaded("io.daxcess.lcvr");
            }

            if (_vr)
            {
                return;
            }

            Camera ui = HUDManager.Instance.UICamera;
            // Only an active HUD camera drawing straight to the screen is held.
            if (ui == null || !ui.isActiveAndEnabled || ui.targetTexture != null)
            {
                return;
            }

            //Another screen camera draws at or above the HUD, so it is left in its place.
            if (IsCovered(ui))
            {
                return;
            }

            HDAdditionalCameraData data = ui.GetComponent<HDAdditionalCameraData>();
            // A camera with a custom render already set is left alone, so Skip never sits beside
            // another custom render.
            if (data == null || data.hasCustomRender)
            {
                return;
            }

            data.customRender += Skip;
            _data = data;
            _camera = ui;
        }

        private static void Skip(ScriptableRenderContext context, HDCamera camera)
        {
            _skipped = true;
        }

        /// <summary>
        ///     Whether another camera drawing to the screen has a depth at or above the HUD camera's.
        /// </summary>
        private static bool IsCovered(Camera ui)
        {
            int count = Camera.allCamerasCount;
            if (_cameras.Length < count)
            {
                _cameras = new Camera[count * 2];
            }

            // Only the entries filled by this call are read.
            int all = Camera.GetAllCameras(_cameras);
            for (int i = 0; i < all; i++)
            {
                Camera other = _cameras[i];
                if (other == ui || other == null || other.targetTexture != null)
                {
                    continue;
                }

                // An equal depth also counts as covering.
                if (other.depth >= ui.depth)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
