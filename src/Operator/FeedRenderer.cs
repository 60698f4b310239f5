/*
 * Lazily creates one hidden object that survives scene loads and runs a coroutine which, once per
 * frame at end of frame, drains the queue of camera items that asked for a feed render, then calls
 * every registered recording capture, then runs the late camera and HUD passes. All state is
 * static: the pending list is cleared each frame, while the capture list persists until removed.
 * The late passes run from a finally block, so they still run when feed rendering or capturing
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Operator
{
    // Once a frame, at end of frame, render the feeds that asked for it,
    // then take the recording captures, then run the late camera and HUD
    // passes.
    internal sealed class FeedRenderer : MonoBehaviour
    {
        static FeedRenderer _instance;
        static readonly List<VideoCameraItem> _pending = new List<VideoCameraItem>();
        static readonly List<Recording.FrameCapture> _captures = new List<Recording.FrameCapture>();
        static readonly List<Recording.FrameCapture> _captureScratch = new List<Recording.FrameCapture>();
        static bool _captureFailureLogged;

        internal static void Request(VideoCameraItem item)
        {
            if (item == null) return;
            Create();
            // A second request in the same frame is ignored, so each item renders its feed at most
            // once per frame.
            if (!_pending.Contains(item)) _pending.Add(item);
            // Wake both late passes; they run after the feeds.
            LateHud.Request();
            LateCameras.Request();
        }

        // Recording captures ride the same end-of-frame loop; a destroyed
        // capture drops out of the list on its own.
        internal static void AddCapture(Recording.FrameCapture capture)
        {
            if (capture == null) return;
            Create();
            if (!_captures.Contains(capture)) _captures.Add(capture);
        }

        internal static void RemoveCapture(Recording.FrameCapture capture)
        {
            _captures.Remove(capture);
        }

        static void Create()
        {
            // Safe to call repeatedly; after OnDestroy clears the instance, the next call builds a
            // new one.
            if (_instance != null) return;
            var go = new GameObject("OperatorFeedRenderer") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FeedRenderer>();
        }

        IEnumerator Start()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                try
                {
                    for (int i = 0; i < _pending.Count; i++)
                    {
                        var item = _pending[i];
                        if (item != null && item.isActiveAndEnabled) item.RenderPendingFeed();
                    }
                    _pending.Clear();

                    // Recording captures last; they may swap
                    // RenderTexture.active, so restore it afterwards.
                    var saved = RenderTexture.active;
                    _captureScratch.Clear();
                    // Iterating a snapshot lets the real capture list change during a capture
                    // without disturbing this loop.
                    _captureScratch.AddRange(_captures);
                    for (int i = 0; i < _captureScratch.Count; i++)
                    {
                        Recording.FrameCapture capture = _captureScratch[i];
                        if (capture == null)
                        {
                            _captures.Remove(capture);
                            continue;
                        }
                        try { capture.CaptureFrame(); }
                        catch (Exception ex)
                        {
                            // The flag is static and never reset here, so only the first failure
                            // is ever logged; later ones are skipped silently, and one failing
                            // capture does not stop the rest.
                            if (_captureFailureLogged) continue;
                            _captureFailureLogged = true;
                            Plugin.Log.LogError($"Failed to capture recording frame: {ex}");
                        }
                    }
                    RenderTexture.active = saved;
                }
                finally
                {
                    // The nested finally makes the HUD pass run even if the camera pass throws.
                    try { LateCameras.Render(); }
                    finally { LateHud.Render(); }
                }
            }
        }

        void OnDestroy()
        {
            // Only the live instance clears the static, so the next Create call rebuilds the
            // renderer.
            if (_instance == this) _instance = null;
            LateHud.Release();
            LateCameras.Release();
        }
    }
}
