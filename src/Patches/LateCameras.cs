using System;
using System.Collections.Generic;
using HarmonyLib;
using Operator.Compat;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Operator
{
    /// <summary>
    ///     Holds back the fogless game cameras that render to a texture after the active camera in a render context, and
    ///     renders them late once the camera feeds are done. Left alone under VR.
    /// </summary>
    internal static class LateCameras
    {
        /// <summary>
        /// Cameras given the skip hook in the frame stamped in _heldFrame. The hook stays on each
        /// one until RemoveSkips runs.
        /// </summary>
        private static readonly List<Camera> _held = new List<Camera>();
        /// <summary>
        /// Cameras whose regular render the hook actually replaced. Render draws only cameras that
        /// are in both sets.
        /// </summary>
        private static readonly HashSet<Camera> _skipped = new HashSet<Camera>();
        private static bool _wanted;
        private static bool _hooked;
        private static bool _vrChecked;
        private static bool _vr;
        private static bool _failureLogged;
        private static int _heldFrame = -1;

        internal static void Request()
        {
            _wanted = true;
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            // Subscribed once. _hooked stays set, so later requests only raise _wanted again.
            RenderPipelineManager.beginContextRendering += OnBeginContext;
        }

        /// <summary>Renders the held cameras whose regular render was skipped this frame.</summary>
        internal static void Render()
        {
            _wanted = false;
            if (_held.Count == 0)
            {
                return;
            }

            // The hook comes off first, so camera.Render() below draws instead of landing in Skip
            // again.
            RemoveSkips();
            for (int i = 0; i < _held.Count; i++)
            {
                Camera camera = _held[i];
                //A camera destroyed while held, or one that never reached its render, is passed over and the remaining
                //ones still run.
                if (camera == null || !_skipped.Contains(camera))
                {
                    continue;
                }

                try
                {
                    camera.Render();
                }
                catch (Exception ex)
                {
                    // Only the first failure is ever logged, and later ones are passed over
                    // silently.
                    if (_failureLogged)
                    {
                        continue;
                    }

                    _failureLogged = true;
                    Plugin.Log.LogError($"Failed to render {camera.name} after the camera feeds: {ex}");
                }
            }

            _held.Clear();
            _skipped.Clear();
        }

        /// <summary>Drops the held cameras without rendering them.</summary>
        internal static void Release()
        {
            _wanted = false;
            RemoveSkips();
            _held.Clear();
            _skipped.Clear();
        }

        private static void OnBeginContext(ScriptableRenderContext context, List<Camera> cameras)
        {
            if (_held.Count > 0)
            {
                //A further context in the same frame keeps what is already held.
                if (_heldFrame == Time.frameCount)
                {
                    return;
                }

                // Cameras held in an earlier frame and never rendered or released are unhooked, so
                // they render normally again.
                RemoveSkips();
                _held.Clear();
                _skipped.Clear();
            }

            if (!_wanted || IsVr())
            {
                return;
            }

            Camera active = StartOfRound.Instance.activeCamera;
            if (active == null)
            {
                return;
            }

            int start = cameras.IndexOf(active);
            if (start < 0)
            {
                return;
            }

            // Only cameras ordered after the active one in this context are held.
            for (int i = start + 1; i < cameras.Count; i++)
            {
                Camera camera = cameras[i];
                if (camera == null || camera.targetTexture == active.targetTexture)
                {
                    continue;
                }

                HDAdditionalCameraData data = GetFoglessData(camera);
                if (data == null)
                {
                    continue;
                }

                //The hook records the camera instead of letting it render now.
                data.customRender += Skip;
                _held.Add(camera);
            }

            if (_held.Count > 0)
            {
                // The stamp lets later contexts in this frame keep this hold instead of rebuilding
                // it.
                _heldFrame = Time.frameCount;
            }
        }

        /// <summary>A game camera rendering to a texture, without a custom render, that draws no volumetric fog.</summary>
        private static HDAdditionalCameraData GetFoglessData(Camera cam)
        {
            if (cam == null || cam.cameraType != CameraType.Game || cam.targetTexture == null)
            {
                return null;
            }
            HDAdditionalCameraData data = cam.GetComponent<HDAdditionalCameraData>();
            // Only cameras with no custom render of their own get the hook, so Skip is the only
            // thing that replaces their render.
            if (data == null || data.hasCustomRender || data.fullscreenPassthrough)
            {
                return null;
            }
            HDCamera hd = HDCamera.GetOrCreate(cam, 0);
            Fog fog = hd.volumeStack?.GetComponent<Fog>();
            // Fog counts only when the volumetrics frame setting, the Fog component and its
            // volumetric fog are all on.
            bool rendersFog = hd.frameSettings.IsEnabled(FrameSettingsField.Volumetrics)
                              && fog != null && fog.enabled.value && fog.enableVolumetricFog.value;
            return rendersFog ? null : data;
        }

        private static void RemoveSkips()
        {
            for (int i = 0; i < _held.Count; i++)
            {
                Camera camera = _held[i];
                if (camera == null)
                {
                    continue;
                }

                HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
                if (data != null)
                {
                    data.customRender -= Skip;
                }
            }
        }

        private static void Skip(ScriptableRenderContext context, HDCamera camera)
        {
            _skipped.Add(camera.camera);
        }

        private static bool IsVr()
        {
            if (!_vrChecked)
            {
                _vrChecked = true;
                // Cached after the first check, for the rest of the session.
                _vr = SoftDependency.IsLoaded("io.daxcess.lcvr");
            }

            return _vr;
        }
    }
}
