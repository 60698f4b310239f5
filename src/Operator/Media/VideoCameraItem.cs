/*
 * Drives the item's handheld screen and the weather its camera feed sees. GetScreenPhase picks
 * Live or Off from the recording state, power and shell timing, and ApplyScreenPhase swaps the
 * panel between the feed render texture and a shared dark texture only when the phase changes.
 * ShouldRenderFeed and ShouldRenderCapture pace feed renders, and IsScreenVisible tells whether
 * the panel is in the local view. UpdateUnderwater and IsCovered sample cached water volumes and
 * an upward raycast. For weather, RefreshWeatherAnchors scans the level's effects,
 * UpdateWeatherHold caches their visuals and moves them to the camera every frame, and
 * RestoreHeldWeatherVisuals puts the cached states back.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Profiling;
using Operator.Compat;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        // The shell animation clip length from where the cut should happen.
		// The clip clamps past its end, so its length is the resting pose.
		private static float GetClipLength(Animation animation, string clipName)
		{
			// Indexing an Animation by clip name yields null when no such clip exists, so a
			// missing animation or a missing clip both give a length of 0.
			AnimationState state = animation != null ? animation[clipName] : null;
			return state != null ? state.length : 0f;
		}

        // Which phase the panel should render right now.
		private ScreenPhase GetScreenPhase()
		{
			// Called first so the open pose is applied on the first query while held. With no
			// holder it returns early, and the next query tries again.
			InitScreen();
			// A recording flag or an active recorder forces Live before power or shell state is
			// looked at, so a recording camera never shows the dark panel.
			bool recording = _recordingState.Value || (_recorder != null && _recorder.IsActive);
			if (recording)
			{
				return ScreenPhase.Live;
			}

			// The panel only exists once the shell is at the cut point or past it.
			// Closing reverses: panel first, then the shell.
			if (!IsPowered || !IsPanelLit)
			{
				return ScreenPhase.Off;
			}

			// Powered with the panel lit also gives Live, so Off comes only from not recording and
			// either having no power or an unlit panel.
			return ScreenPhase.Live;
		}

        /// <summary>
        /// After the shell closes, the panel stays lit until unscaled time reaches
        /// _shellCloseCutTime. For example, a cut time 0.3 s ahead keeps it lit for 0.3 s more.
        /// </summary>
        private bool IsPanelLit
        {
            // Open state always lit
            get { return _shellOpen || Time.unscaledTimeAsDouble < _shellCloseCutTime; }
        }

		private void InitScreen()
		{
            // Initialization runs once per item, and the flag is set only past the holder check
            // below.
            if (_screenInitialized)
            {
                return;
            }

		    // Only initialize when a player is holding the item! Crucial!
			if (playerHeldBy == null)
            {
                // stay off until player picks up
                return;
            }

            // Reached only when someone holds the item, so an item that has never been picked up
            // keeps retrying and stays off.
            _screenInitialized = true;

            ApplyOpenShellPose();
            // Seeds the last-frame held and pocketed flags with the present state, so a later
            // comparison against them starts from now.
            _wasHeldLastFrame = true;
            _wasPocketedLastFrame = isPocketed;
		}

		// Applies a panel phase. Repeated calls with the same phase cost nothing.
		private void ApplyScreenPhase(ScreenPhase phase)
		{
			// _screenPhase always records the requested phase, while _appliedScreenPhase changes
			// only when the panel is actually switched.
			ScreenPhase previous = _appliedScreenPhase;
			_screenPhase = phase;
			if (phase == previous)
			{
				return;
			}

			_appliedScreenPhase = phase;
			if (phase == ScreenPhase.Live)
			{
				// Reset the ambient and exposure so the feed recalibrates before it shows.
				_feedAmbient = Color.black;
				// With the next render time at 0, the first ShouldRenderFeed check passes. If the
				// interval is unchanged, 0 plus the interval is still at or before now, so the
				// schedule resyncs to now plus the interval and the feed renders at once.
				_feedAmbientTarget = Color.black;
				_feedFresh = false;
				_nextFeedRenderTime = 0d;
				ResetExposure();
				ShowLiveScreen();
				return;
			}

			// Any phase other than Live is shown as the closed screen.
			ShowClosedScreen();
		}

		// Whether the screen is in the local view; the view's frustum is found once a frame for every camera.
		// A screen farther than FarScreenSize metres counts as far.
		private bool IsScreenVisible()
		{
			// With no active view camera or no screen renderer, the screen is treated as visible
			// and near, so it is never culled by a test that cannot run.
			Camera view = StartOfRound.Instance.activeCamera;
			if (view == null || _screenRenderer == null)
			{
				_screenFar = false;
				return true;
			}

			// The frame counter makes only the first query in a frame compute the planes, and
			// every later call that frame reuses ViewPlanes.
			if (_viewPlanesFrame != Time.frameCount)
			{
				_viewPlanesFrame = Time.frameCount;
				GeometryUtility.CalculateFrustumPlanes(view, ViewPlanes);
			}

			Bounds bounds = _screenRenderer.bounds;
			float far = Constants.Visual.FarScreenSize;
			// Squared distances avoid a square root. For example, with a far size of 10, a screen
			// centre 11 m away gives 121 > 100 and counts as far.
			_screenFar = (bounds.center - view.transform.position).sqrMagnitude > far * far;
			// _screenFar is updated even when the bounds lie outside the frustum.
			return GeometryUtility.TestPlanesAABB(ViewPlanes, bounds);
		}

		// While it records, the recorder's capture sets the feed's pace.
		private Recording.FrameCapture GetDrivingCapture() => _recorder?.Capture;

		// A frame is rendered when the capture has one due by the next tick. While its queue is full the
		// screen keeps the live feed's pace.
		private bool ShouldRenderCapture(Recording.FrameCapture capture)
		{
			// A stalled capture falls back to the near-screen feed pace whatever the screen's
			// distance, because it passes false.
			if (capture.Stalled)
			{
				return ShouldRenderFeed(false);
			}

			// The gap allowance takes the capture's own interval here, instead of the feed
			// interval set in ShouldRenderFeed.
			_gapAllowance = capture.Interval;
			// The capture decides from unscaled delta time, so pausing or slowing game time does
			// not change the recording cadence.
			return capture.TryDrive(Time.unscaledDeltaTime);
		}

		// The live feed renders RenderFps times a second, a far screen FarScreenRate times.
		private bool ShouldRenderFeed(bool far)
		{
			// A far screen uses the fixed far rate, and otherwise the configured fps is clamped to
			// its range. For example, a clamped RenderFps of 30 gives an interval of about 0.0333
			// s.
			double interval = 1.0 / (far ? Constants.Visual.FarScreenRate : Mathf.Clamp(VideoCameraConfig.RenderFps.Value, Constants.ConfigRanges.FeedRenderFpsMin, Constants.ConfigRanges.FeedRenderFpsMax));
			_gapAllowance = interval;
			double now = Time.unscaledTimeAsDouble;
			// This exact comparison trips whenever the config value changes or the screen crosses
			// the far threshold.
			if (interval != _lastInterval)
			{
				// A new pace starts at once instead of waiting out the old one.
				_lastInterval = interval;
				_nextFeedRenderTime = now;
			}

			if (now < _nextFeedRenderTime)
			{
				return false;
			}

			// Stepping by the interval keeps a steady cadence. After a hitch it resyncs instead of
			// bursting: with interval 0.05, next 1.00 and now 1.17, the step gives 1.05, which is
			// not past now, so the next render moves to 1.22.
			_nextFeedRenderTime += interval;
			if (_nextFeedRenderTime <= now)
			{
				_nextFeedRenderTime = now + interval;
			}

			return true;
		}

		// One shared matte texture for every closed camera.
		private static Texture2D DarkPanelTexture
		{
			get
			{
				// Created lazily on first use and kept in a static field, so every closed camera
				// shares one texture.
				if (_darkPanelTexture != null)
				{
					return _darkPanelTexture;
				}

				// HideAndDontSave keeps the texture out of the hierarchy and out of scene saves,
				// and scene unloads do not destroy it.
				_darkPanelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
				{
					name = "OperatorDarkPanel",
					hideFlags = HideFlags.HideAndDontSave
				};

				// The albedo is converted to gamma space before it is written into the single
				// pixel.
				_darkPanelTexture.SetPixel(0, 0, Constants.Camera.ScreenOffAlbedo.gamma);
				// Uploads the pixel to the GPU without generating mipmaps and leaves the texture
				// readable.
				_darkPanelTexture.Apply(false, false);
				return _darkPanelTexture;
			}
		}

		private void ShowClosedScreen()
		{
			// No player watches a closed camera, so the cameras stop capturing.
			if (_camera != null)
			{
				_camera.enabled = false;
			}

			if (_backCamera != null)
			{
				_backCamera.enabled = false;
			}

			// The closed look is the dark texture, a white base tint and zero emission.
			// ShowLiveScreen sets the same three properties to their lit values.
			ApplyScreenTexture(DarkPanelTexture);
			ApplyScreenBaseTint(Color.white);
			ApplyScreenEmission(0f);
		}

		private void ShowLiveScreen()
		{
			// After DisableCameras, only the main camera is pointed at the feed texture; the back
			// camera's target is not touched here.
			DisableCameras();
			RenderTexture feed = GetFeedTexture();
			if (_camera != null)
			{
				_camera.targetTexture = feed;
			}

			ApplyScreenTexture(feed);
			ApplyScreenBaseTint(Constants.Camera.ScreenLitBaseTint);
			// Full emission makes the feed glow, against zero on the closed screen.
			ApplyScreenEmission(1f);
		}

        // Finds a descendant by name, depth first, ignoring case.
        private static Transform FindDeepChild(Transform parent, string name)
        {
            // Empty or whitespace names return null before any traversal.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The search is pre-order: each child is checked, then its whole subtree, before the
            // next sibling. So a match under the first child wins over a direct second child of
            // the same name.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                Transform deep = FindDeepChild(child, name);
                if (deep != null)
                {
                    return deep;
                }
            }

            return null;
        }

        // Whether camera feed submerged in the quicksands or water
        internal bool IsUnderwater
        {
            get { return _cameraSubmerged; }
        }

        internal float UnderwaterWeight
        {
            get { return _underwaterWeight; }
        }

        private void UpdateUnderwater()
        {
            // Starts from the item's own camera, so an item with no camera never reads as
            // submerged.
            bool submerged = _camera != null && PointIsUnderwater(_camera.transform.position);

            // While held, the holder's own camera decides.
            if (submerged && playerHeldBy != null)
            {
                // Only consulted when the item camera already reads submerged, so a held item is
                // submerged only when both the item camera and the holder's view are in water.
                Camera fpCamera = playerHeldBy.gameplayCamera;
                submerged = fpCamera != null && PointIsUnderwater(fpCamera.transform.position);
            }

            _cameraSubmerged = submerged;

            // The filter fades out rather than snapping off.
            if (submerged)
            {
                // Submerging snaps the weight to full at once, while surfacing decays it over
                // several frames.
                _underwaterWeight = 1f;
            }
            else if (_underwaterWeight < Constants.Visual.UnderwaterFadeFloor)
            {
                // Below the floor the weight snaps to 0, so the exponential tail does not linger.
                _underwaterWeight = 0f;
            }
            else
            {
                // Lerp clamps its factor to 1, so each frame keeps about 1 - fade*dt of the
                // weight. With a fade of 5 and dt 0.02, 1.0 drops to 0.9. A long frame with
                // fade*dt of 1 or more zeroes it at once.
                _underwaterWeight = Mathf.Lerp(_underwaterWeight, 0f, Constants.Visual.UnderwaterFade * Time.deltaTime);
            }
        }

        // Whether a world point sits inside any water volume
        private static bool PointIsUnderwater(Vector3 point)
        {
            // The volume cache is static, so every camera item shares one scan.
            RefreshWaterVolumes();
            for (int i = 0; i < _waterVolumes.Count; i++)
            {
                QuicksandTrigger volume = _waterVolumes[i];
                // Quicksand triggers not flagged as water, and inactive ones, are skipped.
                if (volume == null || !volume.isWater || !volume.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Collider volumeCollider = volume.GetComponent<Collider>();
                if (volumeCollider == null || !volumeCollider.enabled)
                {
                    continue;
                }

                // Bounds.Contains ignores rotation, so the closest point check
                // confirms the point is really inside the collider.
                if (volumeCollider.bounds.Contains(point) && volumeCollider.ClosestPoint(point) == point)
                {
                    // The first matching volume ends the search.
                    return true;
                }
            }
            // No volumes, or none containing the point, means not underwater.
            return false;
        }

        // Rebuild our water volume cache at most every few seconds
        private static void RefreshWaterVolumes()
        {
            float now = Time.realtimeSinceStartup;
            // A negative timestamp forces a scan, and otherwise the cache is reused until
            // WaterRescanInterval of real time has passed.
            if (_waterVolumesAt >= 0f && now - _waterVolumesAt < Constants.Visual.WaterRescanInterval)
            {
                return;
            }

            _waterVolumesAt = now;
            _waterVolumes.Clear();
            // Without an inactive-inclusion argument, FindObjectsByType returns only active
            // objects, so a volume activated later joins on the next rescan.
            _waterVolumes.AddRange(UnityEngine.Object.FindObjectsByType<QuicksandTrigger>(FindObjectsSortMode.None));
        }

        // Whether something solid sits above the camera
        private bool IsCovered()
        {
            // Inside or in the ship room counts as covered without a raycast.
            if (IsInside || isInShipRoom)
            {
                return true;
            }

            Camera active = ActiveCamera;
            if (active == null)
            {
                // With no active camera, the code also assumes cover.
                return true;
            }

            float now = Time.time;
            // Cached on scaled game time (Time.time), unlike the water scan, so pausing game time
            // also pauses re-checks.
            if (_cameraCoveredAt >= 0f && now - _cameraCoveredAt < Constants.Visual.CoverCheckInterval)
            {
                return _cameraCovered;
            }

            _cameraCoveredAt = now;
            int cover = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 cameraPos = active.transform.position;

            // A single upward ray of CoverCheckDistance against the game's collider, room and
            // default mask, ignoring triggers.
            _cameraCovered = Physics.Raycast(cameraPos, Vector3.up, Constants.Visual.CoverCheckDistance, cover, QueryTriggerInteraction.Ignore);

            return _cameraCovered;
        }

        // Rebuilds the set of things that can own the weather, and which effects are live
        private void RefreshWeatherAnchors()
        {
            // Without an effects array there is nothing to scan, and the earlier results stay as
            // they were.
            TimeOfDay time = TimeOfDay.Instance;
            if (time.effects == null)
            {
                return;
            }

            PlayerControllerB viewer = GetViewer();
            // indoors is true when there is a viewer and that viewer is not inside the factory.
            bool indoors = viewer != null && !viewer.isInsideFactory;
            bool weatherChanged = time.currentLevelWeather != _scannedWeather;
            if (!weatherChanged)
            {
                // With unchanged weather, a rescan happens on the first call, or after the scan
                // interval only while indoors is true. Otherwise the previous anchors are kept.
                if (_weatherScanned && Time.realtimeSinceStartup < _weatherScanNextTime)
                {
                    return;
                }

                if (_weatherScanned && !indoors)
                {
                    return;
                }
            }

            // A pending hold does not carry across a different forecast.
            if (weatherChanged && _weatherHoldActive)
            {
                // The release happens before the scan state is overwritten, while the old hold is
                // still recorded.
                ReleaseWeatherHold();
            }

            _weatherScanned = true;
            _scannedWeather = time.currentLevelWeather;
            _weatherScanNextTime = Time.realtimeSinceStartup + Constants.Visual.WeatherScanInterval;
            // Anchors are rebuilt on every scan. Live indices are rebuilt only when indoors is
            // true or the weather changed, so other scans keep the earlier live list.
            _weatherAnchors.Clear();
            if (indoors || weatherChanged)
            {
                _weatherLiveIndices.Clear();
            }

            // The forecast enum value is used as an index into the effects array, and it is
            // range-checked before the fallback below uses it.
            int forecastType = (int)time.currentLevelWeather;
            for (int e = 0; e < time.effects.Length; e++)
            {
                WeatherEffect effect = time.effects[e];
                if (effect == null)
                {
                    continue;
                }

                // Effects the engine has enabled right now count as live.
                if ((indoors || weatherChanged) && effect.effectEnabled)
                {
                    // Live indices are in effect order, since the loop walks effects by index.
                    _weatherLiveIndices.Add(e);
                }

                GameObject permanent = effect.effectPermanentObject;
                if (permanent != null)
                {
                    // The permanent object itself is anchored, as not movable, only while active
                    // and carrying a MatchLocalPlayerPosition somewhere below it.
                    if (permanent.activeInHierarchy && HasPlayerAnchor(permanent))
                    {
                        _weatherAnchors.Add(new WeatherAnchor(permanent, false));
                    }

                    _attachedScratch.Clear();
                    // Each attached target is anchored with a movable flag from
                    // CanHoldWeatherObject, and the blocker name is discarded here.
                    JllCompat.CollectAttachedTargets(permanent, _attachedScratch);
                    for (int i = 0; i < _attachedScratch.Count; i++)
                    {
                        GameObject attached = _attachedScratch[i];
                        if (attached == null)
                        {
                            continue;
                        }

                        string attachedBlocker;
                        bool attachedMoves = CanHoldWeatherObject(attached, out attachedBlocker);
                        _weatherAnchors.Add(new WeatherAnchor(attached, attachedMoves));
                    }
                }

                GameObject target = effect.effectObject;
                if (target == null)
                {
                    continue;
                }

                // A disabled effect still counts when it is the forecast one.
                if (!effect.effectEnabled && e != forecastType)
                {
                    continue;
                }

                // An inactive target is kept only if it follows the player or only draws.
                if (!target.activeInHierarchy && !HasPlayerAnchor(target) && !IsVisualOnly(target))
                {
                    continue;
                }

                // A target is marked movable exactly when it is visual-only.
                _weatherAnchors.Add(new WeatherAnchor(target, IsVisualOnly(target)));
            }

            // Fall back to the forecast when no effect is live.
            if ((indoors || weatherChanged) && _weatherLiveIndices.Count == 0
                && forecastType >= 0 && forecastType < time.effects.Length)
            {
                // For example, with no enabled effect, a forecast of 2 and five effects, the live
                // list becomes [2]. A negative forecast adds nothing.
                _weatherLiveIndices.Add(forecastType);
            }
        }

        private static bool HasPlayerAnchor(GameObject target)
        {
            // The true argument includes inactive children in the search.
            return target.GetComponentInChildren<MatchLocalPlayerPosition>(true) != null
                ;
        }

        // An object that only draws: transforms, fog, lights, meshes, volumes, colliders.
        private static bool IsVisualOnly(GameObject target)
        {
            // The array includes the object's own components and inactive children; every object
            // has a Transform, which the list below accepts.
            Component[] components = target.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    // A null entry makes the object count as not visual-only.
                    return false;
                }

                if (component is Transform
                    || component is LocalVolumetricFog
                    || component is Light
                    || component is HDAdditionalLightData
                    || component is MeshRenderer
                    || component is MeshFilter
                    || component is Volume
                    || component is Collider)
                {
                    continue;
                }

                // Any component type outside the list, such as a script or a particle system, ends
                // the check.
                return false;
            }

            return true;
        }

        // Whether a component type can be moved without OnEnable / OnDisable side
        // effects. Fog, volumes and HD light data are trusted; any other type that
        // declares either method up to MonoBehaviour is declined.
        private static bool IsToggleSafe(Type type)
        {
            // The per-frame hold asks this for many components, so the answer is cached per type.
            if (_toggleSafeTypes.TryGetValue(type, out bool cached))
            {
                // Both true and false answers are cached, so a type that failed is never
                // re-examined.
                return cached;
            }

            bool safe = true;

            // These three types skip the reflection walk and always pass.
            if (type != typeof(LocalVolumetricFog)
                && type != typeof(Volume)
                && type != typeof(HDAdditionalLightData))
            {
                // Walks from the type up to, but not including, MonoBehaviour. DeclaredOnly makes
                // each level report only its own methods, so an inherited method is found at the
                // class that declares it.
                for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    try
                    {
                        if (current.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null
                            || current.GetMethod("OnDisable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null)
                        {
                            safe = false;
                            break;
                        }
                    }
                    catch
                    {
                        // A member the runtime cannot resolve is one we cannot rule out.
                        safe = false;
                        break;
                    }
                }
            }

            // Stored before returning, so later calls for this type hit the cache at the top.
            _toggleSafeTypes[type] = safe;
            return safe;
        }

        // True when none of the behaviours on an object would have to be disabled
        // and re-enabled to be moved, so the effect can be handed over safely.
        private static bool CanHoldWeatherObject(GameObject target, out string blocker)
        {
            blocker = string.Empty;
            // Only MonoBehaviours are examined, so built-in components such as renderers and
            // colliders never block, and inactive children are included.
            MonoBehaviour[] behaviours = target.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                // Null entries are skipped here, whereas IsVisualOnly fails on them.
                if (behaviours[i] == null)
                {
                    continue;
                }

                Type type = behaviours[i].GetType();
                if (IsToggleSafe(type))
                {
                    continue;
                }

                // Only the first blocking type's name is reported.
                blocker = type.Name;
                return false;
            }

            return true;
        }

        private void LogWeatherHold(string message)
        {
            // Only a change of message is logged. Two messages that alternate are logged every
            // time, while a repeated one is logged once.
            if (string.Equals(_weatherHoldReport, message, StringComparison.Ordinal))
            {
                return;
            }

            _weatherHoldReport = message;
            Plugin.Log.LogDebug(message);
        }

        // Whether the weather should currently follow the camera.
        private bool ShouldHoldWeather(bool feedWanted)
        {
            // The config switch turns the feature off entirely, and with it off, UpdateWeatherHold
            // releases any hold.
            if (!VideoCameraConfig.WeatherPerspective.Value)
            {
                return false;
            }

            PlayerControllerB viewer = GetViewer();
            bool insideFacility = viewer != null && viewer.isInsideFactory;
            // The hold applies only while the viewer is inside the factory, so the camera, which
            // must read as outside, shows the outdoor weather.
            if (!insideFacility)
            {
                return false;
            }

            if (!feedWanted)
            {
                LogWeatherHold("Weather hold skipped because feed is not rendering");
                return false;
            }

            if (IsInside)
            {
                LogWeatherHold("Weather hold skipped because camera reads as inside");
                return false;
            }

            if (ActiveCamera == null)
            {
                return false;
            }

            return true;
        }

        private void UpdateWeatherHold(bool feedWanted)
        {
            if (!ShouldHoldWeather(feedWanted))
            {
                // Every frame the hold is not wanted, UpdateWeatherHold asks for a release.
                ReleaseWeatherHold();
                return;
            }

            TimeOfDay time = TimeOfDay.Instance;
            Camera camera = ActiveCamera;
            if (time.effects == null || camera == null)
            {
                return;
            }

            // Setup runs once per hold, and later frames skip to the positioning below.
            if (!_weatherHoldActive)
            {
                // After a decline, wait out the cooldown rather than re-deciding every frame.
                if (Time.realtimeSinceStartup < _weatherHoldRetryTime)
                {
                    return;
                }

                // _weatherHeld and _weatherHeldWasEnabled are parallel: entry i of each describes
                // the same effect.
                _weatherHeld.Clear();
                _weatherHeldWasEnabled.Clear();
                string declinedBy = string.Empty;
                // Only indices from the latest RefreshWeatherAnchors live list are candidates.
                for (int i = 0; i < _weatherLiveIndices.Count; i++)
                {
                    int weatherIndex = _weatherLiveIndices[i];
                    if (weatherIndex < 0 || weatherIndex >= time.effects.Length)
                    {
                        continue;
                    }

                    WeatherEffect effect = time.effects[weatherIndex];
                    if (effect == null || effect.effectObject == null)
                    {
                        continue;
                    }

                    string blocker;
                    if (!CanHoldWeatherObject(effect.effectObject, out blocker))
                    {
                        // Blocker names accumulate, for example "A, B", for the log line below.
                        declinedBy = string.IsNullOrEmpty(declinedBy) ? blocker : declinedBy + ", " + blocker;
                        continue;
                    }

                    _weatherHeld.Add(weatherIndex);
                    _weatherHeldWasEnabled.Add(effect.effectEnabled);
                }

                if (_weatherHeld.Count == 0)
                {
                    // With nothing holdable, the hold stays inactive and the next attempt waits
                    // WeatherRetryDelay of real time.
                    _weatherHoldRetryTime = Time.realtimeSinceStartup + Constants.Visual.WeatherRetryDelay;
                    LogWeatherHold(string.IsNullOrEmpty(declinedBy)
                        ? "No weather effect can follow camera"
                        : "Weather cannot follow camera because of " + declinedBy);
                    return;
                }

                LogWeatherHold(string.Format("Weather is following camera from {0} effects", _weatherHeld.Count));
                // Audio sources and their original local positions are kept as parallel lists,
                // entry for entry.
                _weatherHeldAudio.Clear();
                _weatherAudioPositions.Clear();
                for (int i = 0; i < _weatherHeld.Count; i++)
                {
                    WeatherEffect effect = time.effects[_weatherHeld[i]];
                    if (effect == null || effect.effectObject == null)
                    {
                        continue;
                    }

                    GameObject target = effect.effectObject;
                    AudioSource[] sources = target.GetComponentsInChildren<AudioSource>(true);
                    for (int j = 0; j < sources.Length; j++)
                    {
                        if (sources[j] == null)
                        {
                            continue;
                        }

                        _weatherHeldAudio.Add(sources[j]);
                        _weatherAudioPositions.Add(sources[j].transform.localPosition);
                    }
                }

                // Attached objects are collected before the visuals are cached, because the cache
                // walks the held effects and then _weatherHeldObjects. The clones are new root
                // objects, not children of held objects, so the cache and the hiding below never
                // reach them.
                CollectHeldWeatherObjects(time);
                CacheHeldWeatherVisuals(time);
                BuildWeatherClones(time);

                // Marked active only after every cache is filled, so later frames use complete
                // lists.
                _weatherHoldActive = true;
            }

            // Every frame the held effects are moved to the camera and kept on.
            Vector3 eye = camera.transform.position;
            for (int i = 0; i < _weatherHeld.Count; i++)
            {
                int weatherIndex = _weatherHeld[i];
                if (weatherIndex < 0 || weatherIndex >= time.effects.Length)
                {
                    continue;
                }

                WeatherEffect effect = time.effects[weatherIndex];
                if (effect == null)
                {
                    continue;
                }

                // Held effects are forced enabled every frame, overriding whatever else sets the
                // flag.
                effect.effectEnabled = true;

                GameObject holder = effect.effectObject;
                if (holder == null)
                {
                    continue;
                }

                if (!holder.activeSelf)
                {
                    // Only the object's own active flag is turned on, and a disabled parent would
                    // still keep it inactive in the hierarchy.
                    holder.SetActive(true);
                }

                // Only position follows the camera, and rotation is left alone.
                holder.transform.position = eye;
            }

            for (int i = 0; i < _weatherHeldObjects.Count; i++)
            {
                GameObject attached = _weatherHeldObjects[i];
                if (attached == null)
                {
                    continue;
                }

                if (!attached.activeSelf)
                {
                    attached.SetActive(true);
                }

                attached.transform.position = eye;
            }

            for (int i = 0; i < _weatherClones.Count; i++)
            {
                GameObject clone = _weatherClones[i];
                if (clone == null)
                {
                    continue;
                }

                // Clone holders follow the same eye position as the originals.
                clone.transform.position = eye;
            }

            // Audio is pinned and the originals are hidden after every move, so anything
            // re-enabled since the last frame is suppressed again.
            PinWeatherAudio();
            SetHeldWeatherVisible(false);
        }

        // Keeps the held weather audio at the viewer
        private void PinWeatherAudio()
        {
            PlayerControllerB viewer = GetViewer();
            if (viewer == null)
            {
                return;
            }

            // Held audio goes to the viewer's position, not the camera's, so the sound stays on
            // the listener while the visuals follow the camera.
            Vector3 listener = viewer.transform.position;
            for (int i = 0; i < _weatherHeldAudio.Count; i++)
            {
                AudioSource source = _weatherHeldAudio[i];
                if (source == null)
                {
                    continue;
                }

                source.transform.position = listener;
            }
        }

        // Copies each held particle effect with its scripts stripped and its audio
        // silenced, on the copied visual layer, so the copy draws around the camera.
        private void BuildWeatherClones(TimeOfDay time)
        {
            // Old clones are destroyed first, so repeated builds do not stack copies.
            DestroyWeatherClones();
            for (int i = 0; i < _weatherHeld.Count; i++)
            {
                WeatherEffect effect = time.effects[_weatherHeld[i]];
                if (effect == null || effect.effectObject == null)
                {
                    continue;
                }

                GameObject source = effect.effectObject;
                // Only effects with a particle system somewhere below them get a copy.
                if (source.GetComponentInChildren<ParticleSystem>(true) == null)
                {
                    continue;
                }

                if (AlreadyCloned(source))
                {
                    continue;
                }

                GameObject holder = new GameObject(source.name + " (camera)");
                // The holder starts inactive, so the copy instantiated under it runs no Awake or
                // OnEnable before its scripts are stripped.
                holder.SetActive(false);

                GameObject copy = UnityEngine.Object.Instantiate(source, holder.transform, false);
                copy.name = source.name;

                MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
                for (int j = 0; j < behaviours.Length; j++)
                {
                    if (behaviours[j] != null)
                    {
                        // DestroyImmediate removes the scripts now, rather than at the end of the
                        // frame, so none of them ever wake when the copy activates a few lines
                        // later.
                        UnityEngine.Object.DestroyImmediate(behaviours[j]);
                    }
                }

                AudioSource[] sources = copy.GetComponentsInChildren<AudioSource>(true);
                for (int j = 0; j < sources.Length; j++)
                {
                    if (sources[j] == null)
                    {
                        continue;
                    }

                    // Copied audio is muted, disabled and kept from playing on awake, so only the
                    // original sources are heard.
                    sources[j].playOnAwake = false;
                    sources[j].mute = true;
                    sources[j].enabled = false;
                }

                // The layer goes onto the holder and every descendant of the copy.
                ApplyLayerRecursively(holder.transform, Constants.Visual.WeatherCameraLayer);
                copy.SetActive(true);
                holder.SetActive(true);

                // _weatherClones and _weatherCloneSources are parallel, and AlreadyCloned reads
                // the sources.
                _weatherClones.Add(holder);
                _weatherCloneSources.Add(source);
            }

            if (_weatherClones.Count > 0)
            {
                Plugin.Log.LogDebug(string.Format("Built {0} weather copies for camera.", _weatherClones.Count));
            }
        }

        private bool AlreadyCloned(GameObject source)
        {
            for (int i = 0; i < _weatherCloneSources.Count; i++)
            {
                // Unity's equality also treats a destroyed source as equal to null.
                if (_weatherCloneSources[i] == source)
                {
                    return true;
                }
            }

            return false;
        }

        private static void ApplyLayerRecursively(Transform target, int layer)
        {
            target.gameObject.layer = layer;
            for (int i = 0; i < target.childCount; i++)
            {
                ApplyLayerRecursively(target.GetChild(i), layer);
            }
        }

        private void DestroyWeatherClones()
        {
            for (int i = 0; i < _weatherClones.Count; i++)
            {
                if (_weatherClones[i] != null)
                {
                    // Destroy is deferred to the end of the frame, but the lists are cleared at
                    // once.
                    UnityEngine.Object.Destroy(_weatherClones[i]);
                }
            }

            _weatherClones.Clear();
            _weatherCloneSources.Clear();
        }

        // Builds the full list of weather objects to follow the camera this time
        private void CollectHeldWeatherObjects(TimeOfDay time)
        {
            // Walks every live index, including effects whose effectObject was declined above,
            // because it looks only at their permanent objects.
            _weatherHeldObjects.Clear();
            for (int i = 0; i < _weatherLiveIndices.Count; i++)
            {
                int weatherIndex = _weatherLiveIndices[i];
                if (weatherIndex < 0 || weatherIndex >= time.effects.Length)
                {
                    continue;
                }

                WeatherEffect effect = time.effects[weatherIndex];
                if (effect == null || effect.effectPermanentObject == null)
                {
                    continue;
                }

                _attachedScratch.Clear();
                JllCompat.CollectAttachedTargets(effect.effectPermanentObject, _attachedScratch);
                for (int j = 0; j < _attachedScratch.Count; j++)
                {
                    GameObject attached = _attachedScratch[j];
                    // Targets shared by several effects are held once.
                    if (attached == null || _weatherHeldObjects.Contains(attached))
                    {
                        continue;
                    }

                    string blocker;
                    if (!CanHoldWeatherObject(attached, out blocker))
                    {
                        // A declined target is logged and skipped, while the rest of the hold goes
                        // ahead.
                        LogWeatherHold("Weather cannot follow camera because of " + blocker);
                        continue;
                    }

                    _weatherHeldObjects.Add(attached);
                }
            }

            if (_weatherHeldObjects.Count > 0)
            {
                Plugin.Log.LogDebug(string.Format("Holding {0} attached weather objects for camera.", _weatherHeldObjects.Count));
            }
        }

        private void CacheHeldWeatherVisuals(TimeOfDay time)
        {
            // Ten lists in five parallel pairs: each component and its original state share an
            // index.
            _weatherHeldRenderers.Clear();
            _weatherHeldRendererOff.Clear();
            _weatherHeldFogs.Clear();
            _weatherHeldFogEnabled.Clear();
            _weatherHeldLights.Clear();
            _weatherHeldLightEnabled.Clear();
            _weatherHeldLightData.Clear();
            _weatherHeldLightDimmers.Clear();
            _weatherHeldVolumes.Clear();
            _weatherHeldVolumeWeights.Clear();

            // One loop covers held effects first, then attached objects. For example, with 2 held
            // and 3 attached, i of 0 and 1 reads effects and i of 2 to 4 reads attached objects 0
            // to 2.
            for (int i = 0; i < _weatherHeld.Count + _weatherHeldObjects.Count; i++)
            {
                GameObject target;
                if (i < _weatherHeld.Count)
                {
                    WeatherEffect effect = time.effects[_weatherHeld[i]];
                    if (effect == null || effect.effectObject == null)
                    {
                        continue;
                    }

                    target = effect.effectObject;
                }
                else
                {
                    target = _weatherHeldObjects[i - _weatherHeld.Count];
                    if (target == null)
                    {
                        continue;
                    }
                }

                Volume[] volumes = target.GetComponentsInChildren<Volume>(true);
                for (int j = 0; j < volumes.Length; j++)
                {
                    if (volumes[j] == null)
                    {
                        continue;
                    }

                    _weatherHeldVolumes.Add(volumes[j]);
                    // The current weight is kept as the restore baseline.
                    _weatherHeldVolumeWeights.Add(volumes[j].weight);
                }

                Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    if (renderers[j] == null)
                    {
                        continue;
                    }

                    _weatherHeldRenderers.Add(renderers[j]);
                    // The original forceRenderingOff is kept, so a renderer that was already
                    // forced off stays off after restore.
                    _weatherHeldRendererOff.Add(renderers[j].forceRenderingOff);
                }

                LocalVolumetricFog[] fogs = target.GetComponentsInChildren<LocalVolumetricFog>(true);
                for (int j = 0; j < fogs.Length; j++)
                {
                    if (fogs[j] == null)
                    {
                        continue;
                    }

                    _weatherHeldFogs.Add(fogs[j]);
                    _weatherHeldFogEnabled.Add(fogs[j].enabled);
                }

                Light[] lights = target.GetComponentsInChildren<Light>(true);
                for (int j = 0; j < lights.Length; j++)
                {
                    if (lights[j] == null)
                    {
                        continue;
                    }

                    // A light already held by another camera stays with that camera.
                    VideoCameraItem owner;
                    // The owner map decides which camera holds a light. An owner that no longer
                    // exists compares equal to null and loses its claim here.
                    if (_heldLightOwners.TryGetValue(lights[j], out owner)
                        && owner != null && owner != this)
                    {
                        continue;
                    }

                    // This camera claims the light until RestoreHeldWeatherVisuals releases it.
                    _heldLightOwners[lights[j]] = this;
                    _weatherHeldLights.Add(lights[j]);
                    _weatherHeldLightEnabled.Add(lights[j].enabled);

                    // HDRP dims through these, so their baselines are kept for restoring.
                    HDAdditionalLightData data = lights[j].GetComponent<HDAdditionalLightData>();
                    _weatherHeldLightData.Add(data);
                    // The baseline's x is the light dimmer and y the volumetric dimmer, and lights
                    // without HD data get one for both.
                    _weatherHeldLightDimmers.Add(data != null
                        ? new Vector2(data.lightDimmer, GetVolumetricDimmer(data))
                        : Vector2.one);
                }
            }
        }

        // Hold and restore differ in exactly one frame's worth of state.
        private void SetHeldWeatherVisible(bool visible)
        {
            for (int i = 0; i < _weatherHeldRenderers.Count; i++)
            {
                Renderer renderer = _weatherHeldRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // Hiding forces renderers off regardless of their original flag; the original is
                // used only on restore.
                renderer.forceRenderingOff = !visible;
            }

            for (int i = 0; i < _weatherHeldFogs.Count; i++)
            {
                LocalVolumetricFog fog = _weatherHeldFogs[i];
                if (fog == null)
                {
                    continue;
                }

                // Fog components are switched on or off outright.
                fog.enabled = visible;
            }

            for (int i = 0; i < _weatherHeldLights.Count; i++)
            {
                Light light = _weatherHeldLights[i];
                if (light == null)
                {
                    continue;
                }

                // The bounds checks keep a short parallel list from throwing, and a missing entry
                // is treated as having no HD data.
                HDAdditionalLightData data = i < _weatherHeldLightData.Count ? _weatherHeldLightData[i] : null;
                if (data == null)
                {
                    // A plain Light has no dimmer, so this is the only way it works at all
                    light.enabled = visible;
                    continue;
                }

                // Left enabled and dimmed rather than switched off.
                if (!light.enabled)
                {
                    // An HD light that was off is switched on here, and its dimmers do the hiding.
                    light.enabled = true;
                }

                Vector2 baseline = i < _weatherHeldLightDimmers.Count ? _weatherHeldLightDimmers[i] : Vector2.one;
                // A dimmer of 0 hides the light, and showing it brings back the recorded baseline
                // rather than 1.
                data.lightDimmer = visible ? baseline.x : 0f;
                SetVolumetricDimmer(data, visible ? baseline.y : 0f);
            }

            for (int i = 0; i < _weatherHeldVolumes.Count; i++)
            {
                Volume volume = _weatherHeldVolumes[i];
                if (volume == null)
                {
                    continue;
                }

                // Hidden, or with no recorded weight, a volume gets weight 0.
                volume.weight = visible && i < _weatherHeldVolumeWeights.Count ? _weatherHeldVolumeWeights[i] : 0f;
            }
        }

        private void RestoreHeldWeatherVisuals()
        {
            for (int i = 0; i < _weatherHeldRenderers.Count; i++)
            {
                Renderer renderer = _weatherHeldRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // A missing recorded flag restores the renderer as not forced off.
                renderer.forceRenderingOff = i < _weatherHeldRendererOff.Count && _weatherHeldRendererOff[i];
            }

            for (int i = 0; i < _weatherHeldFogs.Count; i++)
            {
                LocalVolumetricFog fog = _weatherHeldFogs[i];
                if (fog == null)
                {
                    continue;
                }

                // A missing recorded flag restores fog as enabled, and lights below follow the
                // same default.
                fog.enabled = i >= _weatherHeldFogEnabled.Count || _weatherHeldFogEnabled[i];
            }

            for (int i = 0; i < _weatherHeldLights.Count; i++)
            {
                Light light = _weatherHeldLights[i];
                if (light == null)
                {
                    continue;
                }

                HDAdditionalLightData data = i < _weatherHeldLightData.Count ? _weatherHeldLightData[i] : null;
                if (data != null && i < _weatherHeldLightDimmers.Count)
                {
                    // Dimmers are restored before the light's enabled state.
                    data.lightDimmer = _weatherHeldLightDimmers[i].x;
                    SetVolumetricDimmer(data, _weatherHeldLightDimmers[i].y);
                }

                light.enabled = i >= _weatherHeldLightEnabled.Count || _weatherHeldLightEnabled[i];

                VideoCameraItem owner;
                // The claim is dropped only when this camera owns it or the owner no longer
                // exists, so another camera's claim is left alone.
                if (_heldLightOwners.TryGetValue(light, out owner)
                    && (owner == null || owner == this))
                {
                    _heldLightOwners.Remove(light);
                }
            }

            // Renderer and fog lists are cleared here, and the light and volume lists are cleared
            // after the volume weights are written back below.
            _weatherHeldRenderers.Clear();
            _weatherHeldRendererOff.Clear();
            _weatherHeldFogs.Clear();
            _weatherHeldFogEnabled.Clear();

            for (int i = 0; i < _weatherHeldVolumes.Count; i++)
            {
                Volume volume = _weatherHeldVolumes[i];
                if (volume == null || i >= _weatherHeldVolumeWeights.Count)
                {
                    continue;
                }

                // Each volume regains the weight recorded when the hold began.
                volume.weight = _weatherHeldVolumeWeights[i];
            }

            // Once all lists are empty, a later SetHeldWeatherVisible call touches nothing until
            // the visuals are cached again.
            _weatherHeldLights.Clear();
            _weatherHeldLightEnabled.Clear();
            _weatherHeldLightData.Clear();
            _weatherHeldLightDimmers.Clear();
            _weatherHeldVolumes.Clear();
            _weatherHeldVolumeWeights.Clear();
        }
    }
}
