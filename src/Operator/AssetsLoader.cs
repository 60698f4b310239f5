using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Operator
{
    internal static class AssetsLoader
    {
        // The Unity Shader.PropertyToID of the "_EmissiveColor"
        // property, cached once instead of being looked up every
        // time a material gets made.
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        // the asset bundle that holds the camera item and the
        // recording camera's material and other things, loaded
        // off the disk in to memory with TryLoadBundle.
        private static AssetBundle _bundle;
        // the camera item in the bundle, gotten once the bundle is loaded.
        private static KnownAssets _known;
        // the led materials, loaded from the bundle; the ir one is made from the black one.
        private static Material _ledRedLightMaterial;
        private static Material _ledBlackLightMaterial;
        private static Material _ledPauseLightMaterial;
        private static Material _ledIrLightMaterial;
        // the hud's dialogue bleep clips, cached by name.
        private static readonly Dictionary<string, AudioClip> _dialogueBleeps = new Dictionary<string, AudioClip>();
        // the camera handling noise, played while the camera is raised
        private static AudioClip _cameraHandlingClip;
        // true once the asset has been looked for so it isn't asked for
        // every frame when the bundle doesn't have it.
        private static bool _cameraHandlingAttempted;
        // the zoom noise, played while the zoom is in or out.
        private static AudioClip _zoomClip;
        private static bool _zoomAttempted;
        private static AudioClip _zoomReversedClip;
        // the camera running noise, played while the camera is recording.
        private static AudioClip _recordingRunClip;
        private static bool _recordingRunAttempted;
        // the button press noise, played on a fresh press.
        private static AudioClip _buttonPressClip;
        private static bool _buttonPressAttempted;
        // the button hold noise, played on the actions that are held for a while.
        private static AudioClip _buttonHoldClip;
        private static bool _buttonHoldAttempted;
        // the cassette eject noise, played when the camera is dropped.
        private static AudioClip _cassetteEjectClip;
        private static bool _cassetteEjectAttempted;
        // the shutter click, played when night vision is switched off.
        private static AudioClip _nightVisionOffClip;
        private static bool _nightVisionOffAttempted;

        // the clips that play when the player breaks the lens, the
        // variants that are in the bundle.
        private static AudioClip[] _lensBreakClips;
        private static bool _lensBreakAttempted;

        // the animation clips for held camera, the hand reaching up at it
        // and the grip that holds it.
        private static AnimationClip _holdClip;
        private static bool _holdClipAttempted;
        private static AnimationClip _holdLeftClip;
        private static bool _holdLeftClipAttempted;

        // the red led, lit while the camera is recording, loaded from the bundle.
        public static Material LedRedLightMaterial
        {
            get
            {
                // there's no tried flag here, so a material the bundle doesn't have is looked up
                // again on every get.
                if (_ledRedLightMaterial == null)
                {
                    _ledRedLightMaterial = LoadOptionalAsset<Material>(Constants.Assets.MaterialRedLightName);
                }
                return _ledRedLightMaterial;
            }
        }

        // the black led, loaded from the bundle.
        public static Material LedBlackLightMaterial
        {
            get
            {
                if (_ledBlackLightMaterial == null)
                {
                    _ledBlackLightMaterial = LoadOptionalAsset<Material>(Constants.Assets.MaterialBlackLightName);
                }
                return _ledBlackLightMaterial;
            }
        }

        // the pause led, loaded from the bundle.
        public static Material LedPauseLightMaterial
        {
            get
            {
                if (_ledPauseLightMaterial == null)
                {
                    _ledPauseLightMaterial = LoadOptionalAsset<Material>(Constants.Assets.MaterialPauseLightName);
                }
                return _ledPauseLightMaterial;
            }
        }

        // the led that lights up when night vision is on, a copy of the black led
        // material glowing in the ir lamp colour.
        public static Material LedIrLightMaterial
        {
            get
            {
                // the copy is made once; every get after that gives back the same material.
                if (_ledIrLightMaterial != null)
                {
                    return _ledIrLightMaterial;
                }
                Material blackLight = LedBlackLightMaterial;
                // null when the bundle doesn't have the black led.
                if (blackLight == null)
                {
                    return null;
                }
                // a copy, so the bundle's own material stays as it is.
                _ledIrLightMaterial = new Material(blackLight)
                {
                    name = "OperatorIrLight",
                    hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave,
                };
                // the led glows in the ir lamp colour.
                if (_ledIrLightMaterial.HasProperty(EmissiveColorId))
                {
                    _ledIrLightMaterial.SetColor(EmissiveColorId, Constants.Parts.IrLampColor);
                }
                return _ledIrLightMaterial;
            }
        }

        // the hold pose, the hand reaching up at the camera, played while the player is
        // holding it up. null when the bundle doesn't have it.
        public static AnimationClip HoldClip
        {
            get
            {
                if (_holdClip != null || _holdClipAttempted)
                {
                    return _holdClip;
                }
                // the flag is set before the look, so the warning shows up in the log at most
                // once.
                _holdClipAttempted = true;
                _holdClip = LoadOptionalAsset<AnimationClip>(Constants.Assets.HoldClipName);
                if (_holdClip == null)
                {
                    Plugin.Log.LogWarning("Could not find camera hold animation.");
                }
                return _holdClip;
            }
        }

        // the left hand holding on to the camera, played along with the hold pose.
        // null when the bundle doesn't have it.
        public static AnimationClip HoldLeftClip
        {
            get
            {
                if (_holdLeftClip != null || _holdLeftClipAttempted)
                {
                    return _holdLeftClip;
                }
                _holdLeftClipAttempted = true;
                _holdLeftClip = LoadOptionalAsset<AnimationClip>(Constants.Assets.HoldLeftClipName);
                if (_holdLeftClip == null)
                {
                    Plugin.Log.LogWarning("Could not find left hand hold animation. The left hand stays off the screen.");
                }
                return _holdLeftClip;
            }
        }

        // https://lethal.wiki/dev/intermediate/CustomAssets#sounds
        // Get the AudioClip back from HUD, so that camera button sounds use the exact same sounds as the other buttons.
        public static AudioClip GetDialogueBleepClip(string clipName)
        {
            // a miss is cached as null as well, so a name that isn't found is never searched for
            // again, even when a HUD turns up later. clipName can't be null, since the dictionary
            // won't take a null key.
            if (_dialogueBleeps.TryGetValue(clipName, out AudioClip dialogueBleepClip))
            {
                return dialogueBleepClip;
            }
            // the live HUD is tried first, then every loaded HUDManager, inactive ones as well;
            // the first one with the clip wins.
            dialogueBleepClip = FindDialogueBleep(HUDManager.Instance, clipName);
            if (dialogueBleepClip == null)
            {
                foreach (HUDManager hud in Resources.FindObjectsOfTypeAll<HUDManager>())
                {
                    dialogueBleepClip = FindDialogueBleep(hud, clipName);
                    if (dialogueBleepClip != null)
                    {
                        break;
                    }
                }
            }
            _dialogueBleeps[clipName] = dialogueBleepClip;
            return dialogueBleepClip;
        }

        private static AudioClip FindDialogueBleep(HUDManager hud, string clipName)
        {
            // a missing HUD or bleep list counts as a miss.
            if (hud == null || hud.dialogueBleeps == null)
            {
                return null;
            }
            foreach (AudioClip clip in hud.dialogueBleeps)
            {
                if (clip != null && clip.name == clipName)
                {
                    return clip;
                }
            }
            return null;
        }

        // https://lethal.wiki/dev/intermediate/CustomAssets#sounds
        // Get the camera handling noise back from the asset bundle,
        // null when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetCameraHandlingClip()
        {
            if (_cameraHandlingClip != null)
            {
                return _cameraHandlingClip;
            }
            if (_cameraHandlingAttempted)
            {
                return null;
            }
            // the flag is set before loading, so a call before TryLoadBundle marks the clip as
            // tried, and it stays null from then on.
            _cameraHandlingAttempted = true;
            _cameraHandlingClip = LoadOptionalAsset<AudioClip>(Constants.Assets.CameraHandlingClipName);
            return _cameraHandlingClip;
        }

        // https://lethal.wiki/dev/intermediate/CustomAssets#sounds
        // Get the zoom noise back from the asset bundle, played while the
        // zoom is in or out, null when the bundle has not got it.
        public static AudioClip GetZoomClip()
        {
            if (_zoomClip != null)
            {
                return _zoomClip;
            }
            if (_zoomAttempted)
            {
                return null;
            }
            _zoomAttempted = true;
            _zoomClip = LoadOptionalAsset<AudioClip>(Constants.Assets.ZoomClipName);
            return _zoomClip;
        }

        // Get an audio clip's data off the disk in to memory, the
        // first play of a clip otherwise loads its data on the thread
        // playing it, a frame hitch with some otherwise important
        // sounds, such as the run sound of the recording, right
        // when the player starts recording or puts the camera down.
        // Done earlier, such as when the item controller is made, the
        // data is already there and the first play is the same as
        // any other.
        public static void WarmAudioClips()
        {
            // warming calls the getters, which mark each clip as tried, so this has to run after
            // TryLoadBundle succeeds, or every clip here stays null.
            System.Diagnostics.Stopwatch loadTime = System.Diagnostics.Stopwatch.StartNew();

            WarmClip("recording run", GetRecordingRunClip);
            WarmClip("button press", GetButtonPressClip);
            WarmClip("button hold", GetButtonHoldClip);
            WarmClip("camera handling", GetCameraHandlingClip);
            WarmClip("zoom", GetZoomClip);
            WarmClip("cassette eject", GetCassetteEjectClip);
            WarmClip("night vision off", GetNightVisionOffClip);
        }

        private static void WarmClip(string name, Func<AudioClip> load)
        {
            // each clip is warmed on its own, so one failing only logs and the rest still get
            // loaded.
            try
            {
                var singleClipLoadTime = System.Diagnostics.Stopwatch.StartNew();
                AudioClip clip = load();
                // load the clip's data as well if it isn't already, with everything else
                // here, before the first play.
                if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
                {
                    clip.LoadAudioData();
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug($"Could not warm {name} clip, {error.Message}");
            }
        }

        // https://lethal.wiki/dev/intermediate/CustomAssets#sounds
        // Get the camera running noise back from the asset bundle,
        // a little loop played while the camera is recording, null
        // when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetRecordingRunClip()
        {
            if (_recordingRunClip != null)
            {
                return _recordingRunClip;
            }
            if (_recordingRunAttempted)
            {
                return null;
            }
            _recordingRunAttempted = true;
            _recordingRunClip = LoadOptionalAsset<AudioClip>(Constants.Assets.RecordingRunClipName);
            return _recordingRunClip;
        }

        // Get the button press noise back from the asset bundle, the sound a button gives on
        // a fresh press. null when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetButtonPressClip()
        {
            if (_buttonPressClip != null)
            {
                return _buttonPressClip;
            }
            if (_buttonPressAttempted)
            {
                return null;
            }
            _buttonPressAttempted = true;
            _buttonPressClip = LoadOptionalAsset<AudioClip>(Constants.Assets.ButtonPressClipName);
            return _buttonPressClip;
        }

        // Get the button hold noise back from the asset bundle, played on the actions that are
        // held for a while. null when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetButtonHoldClip()
        {
            if (_buttonHoldClip != null)
            {
                return _buttonHoldClip;
            }
            if (_buttonHoldAttempted)
            {
                return null;
            }
            _buttonHoldAttempted = true;
            _buttonHoldClip = LoadOptionalAsset<AudioClip>(Constants.Assets.ButtonHoldClipName);
            return _buttonHoldClip;
        }

        // Get the cassette eject noise back from the asset bundle, played when the camera
        // is dropped. null when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetCassetteEjectClip()
        {
            if (_cassetteEjectClip != null)
            {
                return _cassetteEjectClip;
            }
            if (_cassetteEjectAttempted)
            {
                return null;
            }
            _cassetteEjectAttempted = true;
            _cassetteEjectClip = LoadOptionalAsset<AudioClip>(Constants.Assets.CassetteEjectClipName);
            return _cassetteEjectClip;
        }

        // Get the shutter click back from the asset bundle, played when night vision
        // is switched off, null when the bundle isn't loaded or doesn't have the asset.
        public static AudioClip GetNightVisionOffClip()
        {
            if (_nightVisionOffClip != null)
            {
                return _nightVisionOffClip;
            }
            if (_nightVisionOffAttempted)
            {
                return null;
            }
            _nightVisionOffAttempted = true;
            _nightVisionOffClip = LoadOptionalAsset<AudioClip>(Constants.Assets.NightVisionOffClipName);
            return _nightVisionOffClip;
        }

        // Get one of the clips that play when the player breaks the lens, one of the variants
        // picked at random, null when the bundle doesn't have it.
        public static AudioClip GetLensBreakClip()
        {
            // the variants are gathered only once, and the flag is set first, so a call before the
            // bundle is loaded leaves an empty list that stays empty.
            if (!_lensBreakAttempted)
            {
                _lensBreakAttempted = true;
                var clips = new List<AudioClip>();
                foreach (string assetName in Constants.Assets.LensBreakClipNames)
                {
                    AudioClip clip = LoadOptionalAsset<AudioClip>(assetName);
                    if (clip != null)
                    {
                        clips.Add(clip);
                    }
                }
                // an empty array means the names were looked for and none were found.
                _lensBreakClips = clips.ToArray();
            }
            if (_lensBreakClips is null || _lensBreakClips.Length == 0)
            {
                return null;
            }
            // Next(n) gives 0 to n - 1, so any index it picks is in range; a single variant skips
            // the random pick.
            return _lensBreakClips.Length == 1
                ? _lensBreakClips[0]
                : _lensBreakClips[StaticNoiseRng.Next(_lensBreakClips.Length)];
        }

        private static readonly System.Random StaticNoiseRng = new System.Random();

        // Get the zoom noise played the other way round, made from the zoom clip,
        // null when the bundle doesn't have it.
        public static AudioClip GetZoomReversedClip()
        {
            // the reversed clip is made once and reused; when making it gives null, nothing is
            // kept and the next call tries again.
            if (_zoomReversedClip != null)
            {
                return _zoomReversedClip;
            }
            AudioClip zoomClip = GetZoomClip();
            if (zoomClip == null)
            {
                return null;
            }
            _zoomReversedClip = CreateReversedClip(zoomClip, zoomClip.name + "_reversed");
            return _zoomReversedClip;
        }

        // Make a new clip with the samples of the given clip played the
        // other way round. null when the source clip's samples can't be read.
        private static AudioClip CreateReversedClip(AudioClip src, string name)
        {
            try
            {
                int samples = src.samples;
                int channels = src.channels;
                // a clip with no frames or no channels has nothing to reverse, and the buffer size
                // can't come out zero or below.
                if (samples <= 0 || channels <= 0)
                {
                    return null;
                }
                // GetData reads the clip's loaded data, so it's loaded first when it isn't
                // already.
                if (src.loadState != AudioDataLoadState.Loaded)
                {
                    src.LoadAudioData();
                }
                // samples counts frames, not single values, so the buffer holds samples * channels
                // floats; a 1000 frame stereo clip needs 2000.
                var data = new float[samples * channels];
                // when the samples can't be read, nothing is made.
                if (!src.GetData(data, 0))
                {
                    return null;
                }
                // swap every frame with the matching one from the other end,
                // channel by channel.
                for (int front = 0, back = samples - 1; front < back; front++, back--)
                {
                    // front < back stops where the two ends meet, so with 5 frames 0 swaps with 4
                    // and 1 with 3, and the middle frame 2 stays put.
                    for (int channel = 0; channel < channels; channel++)
                    {
                        // the data is interleaved, so frame f's value for channel c sits at f *
                        // channels + c; with 2 channels, frame 3 channel 1 is index 7.
                        int frontSample = front * channels + channel;
                        int backSample = back * channels + channel;
                        (data[frontSample], data[backSample]) = (data[backSample], data[frontSample]);
                    }
                }
                // the new clip keeps the source's frequency and channel count, so it plays for the
                // same length at the same pitch; it isn't streamed, so SetData can fill all of it
                // at once.
                var reversed = AudioClip.Create(name, samples, channels, src.frequency, stream: false);
                reversed.SetData(data, 0);
                return reversed;
            }
            catch (Exception error)
            {
                // any error while reading or making the clip ends up as null with a debug line, so
                // the caller just gets no reversed sound.
                Plugin.Log.LogDebug($"Could not reverse '{name}' clip: {error.Message}");
                return null;
            }
        }

        // Load the asset bundle the camera item and the camera's other things
        // are in, the assets are gotten back with KnownAssets and loaded with
        // LoadOptionalAsset. ALWAYS check the result, false when the bundle
        // couldn't be loaded, and turn the camera off if so.
        public static bool TryLoadBundle()
        {
            // an already loaded bundle gives true without reading the file again; Unity won't load
            // the same bundle twice while it's still loaded.
            if (_bundle != null)
            {
                return true;
            }
            // the bundle file is looked for in the folder the plugin's dll is in.
            string bundlesFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string bundlePath = Path.Combine(bundlesFolder, Constants.Assets.BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Plugin.Log.LogError($"Could not find asset bundle at '{bundlePath}'. Camera is disabled.");
                return false;
            }
            // LoadFromFile can throw or give back null; both end as false with _bundle still null,
            // so a later call tries again.
            try
            {
                _bundle = AssetBundle.LoadFromFile(bundlePath);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Failed to load asset bundle: {error.Message}");
                return false;
            }
            if (_bundle == null)
            {
                Plugin.Log.LogError("Failed to load asset bundle. Camera is disabled.");
                return false;
            }
            // _known is only made after a good load, so CameraItem stays null until then.
            _known = new KnownAssets(_bundle);
            Plugin.Log.LogInfo("Loaded asset bundle.");
            return true;
        }

        // The camera item gotten back with LoadFromBundle in KnownAssets, null
        // when the bundle isn't loaded.
        public static Item CameraItem
        {
            // reading this before TryLoadBundle gives null instead of throwing.
            get { return _known?.CameraItem; }
        }

        // Load a named asset from the bundle, null when the bundle isn't loaded
        // or the name is empty.
        public static T LoadOptionalAsset<T>(string assetName) where T : UnityEngine.Object
        {
            // a name that is only whitespace counts as empty; a name the loaded bundle doesn't
            // have also gives null from LoadAsset.
            if (_bundle == null || string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }
            return _bundle.LoadAsset<T>(assetName);
        }

        // https://github.com/TeamXiaolan/Dawnlib/blob/ccf1801a8790cfa05311304459f2c9eb31fbe6f9/Dusk/AssetBundleLoader.cs
        internal class KnownAssets : Dusk.AssetBundleLoader<KnownAssets>
        {
            public KnownAssets(AssetBundle bundle) : base(bundle)
            { }

            // the camera item.
            [Dusk.LoadFromBundle(Constants.Assets.ItemAssetName)]
            public Item CameraItem { get; private set; }
        }
    }
}
