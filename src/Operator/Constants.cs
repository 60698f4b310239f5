/*
 * Gathers fixed names, tuning numbers, colours and limits into nested static classes, one per
 * area, so other code reads each value by its qualified name, such as Constants.Camera.DefaultFov.
 * Most members are const, and their values are written into each place that uses them when the
 * code is compiled. The Color, Vector2, Vector3, Quaternion and array members are static readonly
 * instead, because C# allows const only for built-in primitive types, strings and null. No code
 * here keeps state or needs calls in a set order: each static readonly value is set once, before
 * its nested class is first used, and nothing in this file assigns it again.
 */
using UnityEngine;

namespace Operator;

/// <summary>
/// The outer class only groups the nested classes and has no members of its own. Being internal
/// static, it cannot be instantiated or reached from outside this assembly.
/// </summary>
internal static class Constants
{
    /// <summary>
    /// These are plain text values with no link to the assets they name, so if an object or clip is
    /// renamed, the matching string here has to be changed by hand. MaterialRedLightName and
    /// RedLightObjectName hold the same text, "RedLight", but are separate fields, so changing one
    /// leaves the other as it is.
    /// </summary>
    internal static class Assets
    {
        public const string BundleFileName = "operatorassets";

        public const string ItemAssetName = "VideoCameraItem";
        public const string HoldClipName = "CameraHoldPose";
        public const string HoldLeftClipName = "CameraHoldLeft";
        public const string NightVisionShaderName = "NightVision";
        public const string MaterialRedLightName = "RedLight";
        public const string MaterialBlackLightName = "BlackLight";
        public const string MaterialPauseLightName = "PauseMaterial";
        public const string PrefabScreenTextureName = "CamScreenTexture";

        public const string PocketObjectName = "PocketHinge";
        public const string PocketOpenAnimationName = "PocketOpen";
        public const string PocketCloseAnimationName = "PocketClose";
        public const string PocketEjectAnimationName = "PocketEject";

        public const string ScreenShellObjectName = "ScreenGroup";
        public const string ScreenShellAnimationName = "ScreenOpening";
        public const string ScreenShellCloseAnimationName = "ScreenClosing";
        public const string ScreenHingeObjectName = "ScreenHinge";
        public const string ScreenRendererObjectName = "screenplane";
        public const string ScreenLightObjectName = "ScreenLight";

        public const string FilmObjectName = "FilmGroup";
        public const string FilmSpinAnimationName = "FilmSpin";
        public const string RedLightObjectName = "RedLight";
        public const string RedLight2ObjectName = "RedLight2";
        public const string RecordLampObjectName = "recordlamp";
        public const string WebcamLampObjectName = "webcamlamp";
        public const string TallyLampObjectName = "tallyFront";
        public const string WebcamObjectName = "WebcamGroup";
        public const string WebcamGlassObjectName = "webcamglass";
        public const string WebcamOpenAnimationName = "WebcamOpen";
        public const string WebcamCloseAnimationName = "WebcamClose";

        public const string RecordButtonObjectName = "playbutton";
        public const string FlipButtonObjectName = "flipbutton";
        public const string NightVisionButtonObjectName = "nvbutton";
        public const string ZoomInButtonObjectName = "zoombuttonplus";
        public const string ZoomOutButtonObjectName = "zoombuttonminus";
        /// <summary>
        /// Press, Down and Up, like On and Off further down, are suffixes rather than whole names.
        /// Nothing in this class joins them to a button name.
        /// </summary>
        public const string ButtonPressClipSuffix = "Press";
        public const string ButtonDownClipSuffix = "Down";
        public const string ButtonUpClipSuffix = "Up";

        public const string EjectAnchorObjectName = "EjectAnchor";

        public const string LensCoverObjectName = "LensCover";
        public const string LensCoverOpenAnimationName = "LensCoverOpen";
        public const string LensCoverCloseAnimationName = "LensCoverClose";
        public const string FocusRingObjectName = "focusring";
        public const string FocusWheelObjectName = "focuswheel";
        public const string ZoomRingObjectName = "zoomring";
        public const string NeedleObjectName = "NeedlePivot";
        public const string IrLampObjectName = "irlamp";
        public const string CoilObjectName = "dcCoil";
        public const string ButtonOnClipSuffix = "On";
        public const string ButtonOffClipSuffix = "Off";

        public const string CameraHandlingClipName = "camerahandling";
        public const string ZoomClipName = "zoom";
        public const string RecordingRunClipName = "filmcamerarunning";
        /// <summary>
        /// This is static readonly because an array cannot be const. The field always refers to the
        /// same two-element array, so its valid indices are 0 and 1.
        /// </summary>
        public static readonly string[] TapeReelObjectNames = ["reeltape1", "reeltape2"];
        public const string ButtonPressClipName = "buttonpress";
        public const string ButtonHoldClipName = "buttonhold";
        public const string CassetteEjectClipName = "cassetteeject";
        public const string NightVisionOffClipName = "shutterclick";
        public const string RecordingStartClipName = "ComputerBeep3";
        public const string RecordingPauseClipName = "ComputerBeep1";
        public const string RecordingResumeClipName = "ComputerBeep6";
        /// <summary>
        /// There are exactly two entries, at indices 0 and 1, and neither is marked as the default.
        /// </summary>
        public static readonly string[] LensBreakClipNames = ["lensbreak", "lensbreak2"];
    }

    internal static class Parts
    {
        public const float RingSweep = 79f;
        public const float FocusNearDiopter = 1.25f;
        public const float FocusWheelRatio = 3.48f;
        /// <summary>
        /// The empty and full angles mirror each other around zero, so the two ends are 100 apart,
        /// and a linear blend at 0.5 between them gives 0.
        /// </summary>
        public const float NeedleEmptyAngle = 50f;
        public const float NeedleFullAngle = -50f;
        public const float NeedleSpeed = 3f;
        public const float NeedleTremble = 0.9f;
        public const float NeedleTrembleRate = 17f;
        public const float CoilStiffness = 140f;
        public const float CoilDamping = 5f;
        public const float CoilMaxOffset = 0.012f;
        /// <summary>
        /// Half-strength red with no green or blue and an alpha of 1.
        /// </summary>
        public static readonly Color IrLampColor = new(0.5f, 0f, 0f, 1f);
    }

    internal static class Camera
    {
        public const float ShellOpenDelay = 0.5f;

        public const float SlotOpenDelay = 0.3f;

        public const int ClipMatchSteps = 12;

        public const int ClipMatchPasses = 3;

        /// <summary>
        /// This weight is tiny next to 1. For example, an angle of 90 multiplied by it gives only
        /// 0.018.
        /// </summary>
        public const float ClipMatchAngleWeight = 0.0002f;

        public const float ShellCloseCut = 0.63f;

        /// <summary>
        /// 65 lies inside both configurable ranges in ConfigRanges: the minimum-FOV range of 10 to
        /// 70 and the maximum-FOV range of 10 to 90.
        /// </summary>
        public const float DefaultFov = 65f;

        public const float HeldNearBlurEnd = 0.2f;

        /// <summary>
        /// Both operands carry the f suffix, so the compiler divides as floats and gets about
        /// 1.7778. Without the suffixes, integer division would give 1.
        /// </summary>
        public const float ScreenAspect = 16f / 9f;

        public const float HoldBlendTime = 0.25f;
        public const float HoldReleaseTime = 0.06f;
        /// <summary>
        /// These are ushort, so both values must stay between 0 and 65535. The left-hand value is
        /// exactly one higher than HoldSortingOrder.
        /// </summary>
        public const ushort HoldSortingOrder = 500;
        public const ushort HoldLeftSortingOrder = 501;
        /// <summary>
        /// This release time, 0.12, is twice HoldReleaseTime, 0.06.
        /// </summary>
        public const float HoldLeftReleaseTime = 0.12f;
        public const float HoldSteadiness = 0.8f;
        public const float HoldSteadyFade = 0.15f;
        public const float HoldSteadyReach = 0.35f;
        public const float HoldRestRate = 0.2f;
        public const float HoldRestDelay = 0.5f;
        public const float HoldRestSpeed = 0.3f;

        /// <summary>
        /// Negative while HoldRestDepth is positive, so the two values point in opposite senses
        /// along their axes.
        /// </summary>
        public const float HoldRestHeight = -0.294f;

        public const float HoldRestDepth = 0.585f;

        public const float ScreenOpenAngle = 110f;

        /// <summary>
        /// Near black, with green as the largest channel at 0.023.
        /// </summary>
        public static readonly Color ScreenOffAlbedo = new(0.02f, 0.023f, 0.021f, 1f);

        /// <summary>
        /// All three colour channels are equal at 0.03, so this is a neutral grey with no colour
        /// cast.
        /// </summary>
        public static readonly Color ScreenLitBaseTint = new(0.03f, 0.03f, 0.03f, 1f);

        /// <summary>
        /// This is an int, unlike the floats around it, so any arithmetic with floats converts it.
        /// </summary>
        public const int FloorYOffset = -90;

        /// <summary>
        /// Read as Euler angles in degrees, this is a half turn about the vertical axis.
        /// </summary>
        public static readonly Vector3 DecorTurn = new(0f, 180f, 0f);

        /// <summary>
        /// At 8, this is far larger than EjectDistance at 0.45, so the two values work on different
        /// scales.
        /// </summary>
        public const float MaxEjectDistance = 8f;

        public const float PocketOpenSettle = 0.25f;

        public const float EjectLift = 0.06f;

        public const float EjectLiftTime = 0.1f;

        public const float EjectCrossfade = 0.06f;

        public const float EjectUpSpeed = 2.4f;

        public const float EjectClearance = 0.05f;

        public const float EjectDistance = 0.45f;

        public const float EjectSpread = 0.08f;

        public const float EjectProbeRadius = 0.08f;

        public const float EjectWallGap = 0.1f;

        public const float EjectSpin = 90f;

        /// <summary>
        /// The jitter, 30, is one third of EjectSpin, 90.
        /// </summary>
        public const float EjectSpinJitter = 30f;

        public const float EjectHop = 0.035f;

        public const float EjectHopTime = 0.12f;

        public const float EjectRock = 4f;

        public const float EjectRockTime = 0.2f;

        /// <summary>
        /// The timeout, the pin distance and the pin angle are three separate thresholds, each kept
        /// as its own value.
        /// </summary>
        public const float EjectPinTimeout = 1f;
        public const float EjectPinDistance = 0.005f;
        public const float EjectPinAngle = 0.5f;
    }

    internal static class Visual
    {
        /// <summary>
        /// 30 lies within ConfigRanges.FeedRenderFpsMin to FeedRenderFpsMax, which is 24 to 60. At
        /// 30, frames are 1/30 of a second, about 0.0333, apart.
        /// </summary>
        public const int FeedRenderFps = 30;

        public const float FeedFarClipPlane = 300f;

        public const float FarScreenSize = 8f;

        public const float FarScreenRate = 4f;

        /// <summary>
        /// One million, several orders of magnitude above FeedFarClipPlane, which is 300.
        /// </summary>
        public const float HiddenFogMeanFreePath = 1000000f;

        /// <summary>
        /// One comma-separated string holding five names with no spaces, so splitting on ',' yields
        /// the exact names without trimming.
        /// </summary>
        public const string PreviewExcludeLayerNames = "ScanNode,LineOfSight,MapRadar,HelmetVisor,UI";

        public const float WaterRescanInterval = 5f;

        public const float UnderwaterFade = 10f;
        public const float UnderwaterFadeFloor = 0.05f;

        public const float RemoteLensForward = 1.02f;

        public const float RemoteLensRight = 0.467f;

        public const float RemoteLensDown = 0.185f;

        public const float RemoteLensReach = 3f;

        public const float BarrelMax = 0.2f;
        /// <summary>
        /// Counted in frames, not seconds, so the wait in real time depends on the frame rate: 120
        /// frames take 2 seconds at 60 fps and 4 seconds at 30 fps.
        /// </summary>
        public const int CamcorderIdleReleaseFrames = 120;
        /// <summary>
        /// The calm and afraid thresholds are equal at 0.9, so only the halo, veil and smear pairs
        /// differ. In each of those pairs the afraid value is the higher one: halo 0.2 to 0.3, veil
        /// 0.01 to 0.03, smear 0.05 to 0.1.
        /// </summary>
        public const float GlareThresholdCalm = 0.9f;
        public const float GlareThresholdAfraid = 0.9f;
        public const float GlareKnee = 0.1f;
        /// <summary>
        /// Zero, unlike the other glare values next to it.
        /// </summary>
        public const float GlareOverRange = 0f;
        public const float GlareHaloCalm = 0.2f;
        public const float GlareHaloAfraid = 0.3f;
        public const float GlareVeilCalm = 0.01f;
        public const float GlareVeilAfraid = 0.03f;
        public const float GlareSmearCalm = 0.05f;
        public const float GlareSmearAfraid = 0.1f;
        public const float GlareNearStep = 0.6f;
        public const float GlareMidStep = 1f;
        public const float GlareFarStep = 1f;
        public const float GlareSmearStep = 1f;
        public const float GlareSkipBelow = 0.02f;
        public static readonly Vector3 ScreenGlowOffset = new(0.01f, 0f, 0f);

        /// <summary>
        /// Read as Euler degrees, this is a quarter turn about the vertical axis.
        /// </summary>
        public static readonly Vector3 ScreenGlowTurn = new(0f, 90f, 0f);
        public const float ScreenGlowRange = 1.3f;

        public const float ScreenGlowSpotAngle = 150f;

        public const float ScreenGlowInnerSpot = 0.1f;

        public const float ScreenGlowWhite = 60f;

        public const float ScreenGlowFloor = 0.1f;

        public const float ScreenGlowDarkPeak = 0.0001f;

        public const float ScreenGlowOpenStart = 0.6f;

        public const float ScreenGlowSelfieScale = 0.5f;

        public const float ScreenGlowSelfieMax = 3f;

        /// <summary>
        /// A 0.04 interval means 25 samples per second. The raw probe further down samples at 0.08,
        /// half that rate, with a 16 probe against this 64.
        /// </summary>
        public const float ScreenGlowSampleInterval = 0.04f;

        public const int ScreenGlowProbeSize = 64;

        public const float ScreenGlowResponseSpeed = 10f;

        public const int RawProbeSize = 16;

        public const float RawSampleInterval = 0.08f;

        /// <summary>
        /// This response speed, 6, is lower than ScreenGlowResponseSpeed, which is 10.
        /// </summary>
        public const float RawResponseSpeed = 6f;

        /// <summary>
        /// Built with the three-argument Unity Color constructor, which sets alpha to 1.
        /// </summary>
        public static readonly Color LampColor = new(1f, 0.05f, 0.02f);

        public const float LampIntensity = 0.1f;

        public const float LampRange = 0.02f;

        /// <summary>
        /// The same comma-separated form as PreviewExcludeLayerNames, with six names and no spaces.
        /// </summary>
        public const string OcclusionLayerNames = "Default,Room,Terrain,Colliders,InteractableObject,DecalStickableSurface";

        public const float OcclusionProbeRadius = 0.05f;

        public const float OcclusionSelfHitEpsilon = 0.02f;

        public const float OcclusionFadeDistance = 1f;

        public const float OcclusionNightVisionOnset = 0.5f;

        public const float OcclusionGrazeFloor = 0.15f;

        public const float OcclusionNightVisionSlew = 16f;

        /// <summary>
        /// The engage value, 0.01, is lower than the release value, 0.04, which leaves a band
        /// between them. For example, 0.02 lies above the first and below the second.
        /// </summary>
        public const float OcclusionNearPlaneEngage = 0.01f;

        public const float OcclusionNearPlaneRelease = 0.04f;
        public const float OcclusionDroppedReach = 0.78f;
        public const string OcclusionVignetteAsset = "OcclusionVignette";

        public const string OsdFontAsset = "OsdFont";
        /// <summary>
        /// Being static readonly rather than const, the value is read at run time, so the compiler
        /// does not treat branches that test it as constant.
        /// </summary>
        public static readonly bool BobEnabled = true;

        /// <summary>
        /// Every run value is larger than its walk counterpart: frequency 8.5 against 5.5, pitch 4
        /// against 1.2, roll 2.4 against 0.7.
        /// </summary>
        public const float BobWalkFrequency = 5.5f;

        public const float BobRunFrequency = 8.5f;

        public const float BobWalkPitch = 1.2f;

        public const float BobRunPitch = 4f;

        public const float BobWalkRoll = 0.7f;

        public const float BobRunRoll = 2.4f;

        public const float WeatherScanInterval = 2f;

        public const float WeatherRetryDelay = 3f;

        public const float CoverCheckInterval = 0.75f;

        public const float CoverCheckDistance = 100f;

        public const float MeteorSpriteDistance = 380f;

        /// <summary>
        /// Unity has 32 layers, numbered 0 to 31, so this is the last one. As a mask bit, 1
        /// &lt;&lt; 31 is negative in a 32-bit int.
        /// </summary>
        public const int WeatherCameraLayer = 31;
    }

    internal static class NightVision
    {
        /// <summary>
        /// Four short timings, from 0.05 to 0.6, each kept as its own value.
        /// </summary>
        public const float SwitchTime = 0.05f;

        public const float HoldTime = 0.3f;

        public const float SettleTime = 0.6f;

        public const float DisableDelay = 0.12f;

        public const float BloomStrength = 0.5f;

        public const float BandWidth = 0.3f;

        public const float BandDarkness = 0.05f;

        public const float ShakeAmplitude = 0.006f;

        public const float ShakeFrequency = 55f;

        public const float OffClickVolume = 0.8f;

        public const float OffClickStart = 0.15f;

        /// <summary>
        /// At 10000, this priority is well above any other number in this group.
        /// </summary>
        public const float VolumePriority = 10000f;

        public const float LayerRetryInterval = 2f;

        public const float FixedExposure = 1f;
        public const float SelfieGainMultiplier = 0.85f;
        /// <summary>
        /// static readonly like BobEnabled, so it is read at run time, not folded in as a constant.
        /// </summary>
        public static readonly bool UseFeedVolume = true;

        public const float SlabIntensity = 0.68f;

        public const float SlabFaceOnScale = 1.468f;

        public const float SlabRange = 52f;
        public const float SlabBackset = 22f;
        public const float SlabCrossSection = 160f;
        public const float SlabBaseDownY = 0.42f;
        public const float SlabPitchFollow = 0.55f;

        /// <summary>
        /// Three yaws: one straight ahead at 0 and a symmetric pair at plus and minus 72. The array
        /// has exactly three entries.
        /// </summary>
        public static readonly float[] SlabYaws = [0f, 72f, -72f];

        /// <summary>
        /// The base value, SlabBaseDownY at 0.42, lies inside the range set by this minimum of -0.3
        /// and the maximum of 0.78.
        /// </summary>
        public const float SlabMinDownY = -0.3f;

        public const float SlabMaxDownY = 0.78f;

        public static readonly Vector3 NearOffset = new(0.04f, -0.03f, 0.06f);

        public const float NearLift = 1.6f;

        public const float NearLiftDistance = 0.5f;

        public const float NearShapeRadius = 0.15f;

        public const float NearRange = 6f;

        /// <summary>
        /// A factor of exactly 1, which leaves any value it multiplies unchanged.
        /// </summary>
        public const float BatteryDrainMultiplier = 1f;

        public const float LowBatteryDimStart = 0.25f;

        public const float LowBatteryFloor = 0.35f;

        public const float LowBatteryFlicker = 0.12f;
        /// <summary>
        /// The release time, 1.6, is sixteen times the attack time, 0.1. The sample interval, 0.04,
        /// is the same as ScreenGlowSampleInterval.
        /// </summary>
        public const float AgcTargetLuma = 0.2f;
        public const float AgcMeanWeight = 0.6f;
        public const float AgcAttackTime = 0.1f;
        public const float AgcReleaseTime = 1.6f;
        public const float AgcSampleInterval = 0.04f;
        public static readonly bool AutoGain = true;
        /// <summary>
        /// The straining grain gain, 1.8, is six times the quiet one, 0.3.
        /// </summary>
        public const float GrainGainQuiet = 0.3f;
        public const float GrainGainStraining = 1.8f;
        public const float ChannelHeadroom = 1.6f;
        public const float DarkLift = 0.58f;
        public const float ToneKnee = 0.35f;
        public const float ToneScale = 1.12f;
        public const float GrainAmount = 0.17f;
        public const float NoiseFloor = 0.03f;
        public const float GrainFps = 12f;

        /// <summary>
        /// Three-argument Color, so alpha is 1. Green is the largest channel.
        /// </summary>
        public static readonly Color Tint = new(0.7f, 1f, 0.44f);

        public const float Dsnu = 0.22f;
        public const float HotPixelRate = 0.0006f;

        public const float HaloStrength = 0.35f;

        /// <summary>
        /// The halo threshold, 0.62, is well below SmearThreshold, 0.97, so a value such as 0.8
        /// passes the first but not the second.
        /// </summary>
        public const float HaloThreshold = 0.62f;

        public const float HaloMip = 2f;

        public const float SmearThreshold = 0.97f;
        public const float SmearStrength = 1.2f;
        public const float SmearLod = 4f;

        public const float Persistence = 0.35f;
        public const float VignetteMultiplier = 1f;
    }

    internal static class Osd
    {
        /// <summary>
        /// As a reference height, 180 divides common screen heights evenly: 720 is four times it
        /// and 1080 is six times it.
        /// </summary>
        public const float ReferenceHeight = 180f;

        public static readonly Color White = new(0.93f, 0.95f, 0.94f, 1f);

        public static readonly Color Grey = new(0.72f, 0.76f, 0.74f, 1f);

        public static readonly Color Red = new(1f, 0.23f, 0.16f, 1f);

        public static readonly Color Amber = new(1f, 0.8f, 0.25f, 1f);

        /// <summary>
        /// NightshotGreen and FocusGreen hold identical values but are separate fields, so changing
        /// one leaves the other as it is.
        /// </summary>
        public static readonly Color NightshotGreen = new(0.35f, 1f, 0.45f, 1f);

        public static readonly Color FocusGreen = new(0.35f, 1f, 0.45f, 1f);

        public const float Alpha = 0.92f;

        /// <summary>
        /// static readonly like the other bool switches, so it is read at run time.
        /// </summary>
        public static readonly bool FlipVertical = false;
        public const float RecBlinkRate = 1f;

        public const float ZoomShowTime = 1.5f;

        public static readonly Color MeterFill = new(0.35f, 0.95f, 0.75f, 1f);

        public static readonly Color BatteryFill = new(0.55f, 1f, 0.35f, 1f);

        /// <summary>
        /// Black at 0.45 alpha. It is the only colour in this group below full alpha.
        /// </summary>
        public static readonly Color TrackBack = new(0f, 0f, 0f, 0.45f);

        public const float MeterFallSpeed = 2.2f;

        public const float MeterFloor = 40f;

        public const float LowBatteryLevel = 0.1f;

        /// <summary>
        /// The cap, 999, has three digits, while the unknown placeholder, "----", has four
        /// characters, so the two can differ in width when shown.
        /// </summary>
        public const int TapeLowMinutes = 1;

        public const int BatteryMinutesCap = 999;

        public const string BatteryMinutesUnknown = "----";
        /// <summary>
        /// The release threshold, 0.02, is half the engage threshold, 0.04, which leaves a gap
        /// between them.
        /// </summary>
        public const float AfReticleThreshold = 0.04f;
        public const float AfReticleRelease = 0.02f;
        public const float AfReticleHold = 0.25f;
        public const float AfReticleHalf = 14f;
    }

    internal static class Bounty
    {
        /// <summary>
        /// The leading "9. " is part of the section text itself.
        /// </summary>
        public const string ConfigSection = "9. Bounties";

        /// <summary>
        /// An int range from 0 to 500.
        /// </summary>
        public const int MinBounty = 0;
        public const int MaxBounty = 500;

        public const float RateToCredits = 30f;

        public const float DefaultRate = 1f;

        public const float PowerLevelScale = 0.5f;

        public const float SampleRate = 4f;

        /// <summary>
        /// 45, the same number as Audio.ShadowRadius.
        /// </summary>
        public const float MaxDistance = 45f;

        /// <summary>
        /// Six keys, with x rising strictly from 0 to 1. y starts at 0, reaches 0.70 at x 0.15 and
        /// peaks at 1.00 at x 0.40. It then falls back to 0.70 at x 0.70 and ends at 0.35 at x 1,
        /// so any reader that assumes x is sorted gets that here.
        /// </summary>
        public static readonly Vector2[] FramingKeys =
        [
            new Vector2(0f, 0f),
            new Vector2(0.05f, 0.30f),
            new Vector2(0.15f, 0.70f),
            new Vector2(0.40f, 1.00f),
            new Vector2(0.70f, 0.70f),
            new Vector2(1f, 0.35f)
        ];

        public const float FramingBonus = 0.25f;

        public const float SharedShotBonus = 0.15f;

        public const float KillBonus = 1f;

        public const float KillWindow = 2.5f;

        public const float FirstFootageBonus = 1f;

        public const int LowPowerCredits = 15;
        public const float OpenTakeGrace = 120f;

        /// <summary>
        /// MinDanger, 0.75, is below 1 and MaxDanger, 2, is above it, so the range includes a
        /// neutral factor of 1.
        /// </summary>
        public const float DangerReference = 575f;
        public const float MinDanger = 0.75f;
        public const float MaxDanger = 2f;
        public const int MaxRows = 256;
        /// <summary>
        /// 3600, which is one hour when read as seconds.
        /// </summary>
        public const float MaxRowTime = 3600f;
        public const int MaxValue = 250000;
        public const float ValueCeilingHeadroom = 2f;
    }

    /// <summary>
    /// There are thirteen keyword constants and fourteen event constants. EventHelp has no matching
    /// keyword here, and KeywordList is "cassettes", not "list".
    /// </summary>
    internal static class Terminal
    {
        public const string KeywordPlay = "play";
        public const string KeywordStop = "stop";
        public const string KeywordSave = "save";
        public const string KeywordDelete = "delete";
        public const string KeywordList = "cassettes";
        public const string KeywordSlow = "slow";
        public const string KeywordNormal = "normal";
        public const string KeywordFast = "fast";
        public const string KeywordTurbo = "turbo";

        public const string KeywordPause = "pause";
        public const string KeywordResume = "resume";
        public const string KeywordVolume = "volume";
        public const string KeywordTransfer = "transfer";

        /// <summary>
        /// Every event string starts with "vc_cassette_", and the four speed events add "speed_"
        /// after it.
        /// </summary>
        public const string EventPlay = "vc_cassette_play";
        public const string EventStop = "vc_cassette_stop";
        public const string EventSave = "vc_cassette_save";
        public const string EventDelete = "vc_cassette_delete";
        public const string EventList = "vc_cassette_list";
        public const string EventHelp = "vc_cassette_help";
        public const string EventSlow = "vc_cassette_speed_slow";
        public const string EventNormal = "vc_cassette_speed_normal";
        public const string EventFast = "vc_cassette_speed_fast";
        public const string EventTurbo = "vc_cassette_speed_turbo";
        public const string EventPause = "vc_cassette_pause";
        public const string EventResume = "vc_cassette_resume";
        public const string EventVolume = "vc_cassette_volume";
        public const string EventTransfer = "vc_cassette_transfer";

        public const float StatusFontScale = 1.6f;

        public const float StatusFallbackFontSize = 28f;

        /// <summary>
        /// This is 18, while Television.PlaybackAudioMaxDistance is 22.
        /// </summary>
        public const float PlaybackAudioMaxDistance = 18f;
        public static readonly Vector2 ScreenCenter = new(17.75f, 11.7f);
        public const float ScreenWidth = 470.5f;
        public const float ScreenHeight = 404.2f;
        public const float TextSpace = 115f;
        public const int HiddenLines = 3;
        public const float TextMargin = 7f;

        public const float OverlayDepth = -4f;
        public const int OverlaySortingBoost = 10;
        /// <summary>
        /// Both the maximum size and the fallback size are 16:9, like Camera.ScreenAspect, and the
        /// fallback is exactly half the maximum in each dimension.
        /// </summary>
        public const int OverlayMaxWidth = 1280;
        public const int OverlayMaxHeight = 720;
        public const int OverlayFallbackWidth = 640;
        public const int OverlayFallbackHeight = 360;
        /// <summary>
        /// These are doubles, while the floats around them are not, so putting one into a float
        /// needs an explicit cast.
        /// </summary>
        public const double PlaybackHitchThreshold = 100;
        public const double PlaybackHitchLogCooldown = 1;
        public const float TransferSilenceTimeout = 120f;
        public const float MissingFileGrace = 10f;
        public const double FileCheckInterval = 0.25;
    }

    internal static class Monitor
    {
        public const string ScreenLightPrefabName = "OperatorScreenLight";
        public const string ScreenLightAnchorName = "MonitorWall";
        public const float ScreenLightMaxOffset = 0.5f;
        public static readonly Vector3 ScreenLightLocalPosition =
            new(-0.17513478f, -1.8971599f, -2.1490002f);
        /// <summary>
        /// Only y and w are non-zero, so this is a rotation about the local vertical axis. Its
        /// length is about 1, since 0.5962 squared plus 0.8028 squared is about 1.0000. Unity's
        /// Quaternion constructor takes x, y, z, w in that order and does not normalise.
        /// </summary>
        public static readonly Quaternion ScreenLightLocalRotation =
            new(0f, -0.59619886f, 0f, 0.8028368f);
        public static readonly Vector3 VanillaScreenLocalCenter =
            new(-0.1885279f, 0.9308863f, -0.0623014f);
        /// <summary>
        /// If read as Unity Bounds extents, which are half sizes, the full size is about 0.452 by
        /// 1.489 by 1.197.
        /// </summary>
        public static readonly Vector3 VanillaScreenLocalExtents =
            new(0.2259891f, 0.7443714f, 0.5985336f);
        public const int TransferIndex = 0;
        public const int ScanLimit = 64;
        /// <summary>
        /// These timings are doubles, unlike the float light values below them.
        /// </summary>
        public const double PrepareTimeout = 8;
        public const double ReapplyInterval = 0.25;
        public const double ReapplyLogCooldown = 5;
        public const double StateReportDelay = 2;
        /// <summary>
        /// The light values here match Television's light values one for one, except
        /// LightProbeSize, which is 64 here and 16 there.
        /// </summary>
        public const float LightMidLuma = 0.22f;
        public const float LightContrast = 0.75f;
        public const float LightMin = 0.25f;
        public const float LightMax = 3f;
        public const float LightResponseSpeed = 12f;
        public const float LightMaxSaturation = 0.3f;
        public const float LightDarkLumaThreshold = 0.05f;
        public const float LightFlickerAmount = 0.04f;
        public const float LightFlickerSpeed = 10f;
        public const int LightProbeSize = 64;
        public const float LightSampleInterval = 0.08f;
    }

    internal static class Television
    {
        public const string DeckPrefabAssetName = "CassetteDeck";

        public static readonly Vector3 DeckLocalPosition =
            new(0.49f, 0.95f, -0.27f);
        /// <summary>
        /// Zero rotation and unit scale, so the deck keeps the orientation and size of whatever it
        /// is parented to.
        /// </summary>
        public static readonly Vector3 DeckLocalEuler =
            new(0f, 0f, 0f);
        public static readonly Vector3 DeckLocalScale =
            new(1f, 1f, 1f);
        public const float AttachPollInterval = 1f;
        /// <summary>
        /// Index 1 is the second slot, since indices count from zero.
        /// </summary>
        public const int ScreenMaterialIndex = 1;
        /// <summary>
        /// Shader property names passed as text, so they must match the material's property names
        /// exactly.
        /// </summary>
        public const string ScreenBaseColor = "_BaseColor";
        public const string ScreenEmissiveColor = "_EmissiveColor";
        public const float ScreenGlow = 4f;
        /// <summary>
        /// 1.04 makes the outline 4 percent larger.
        /// </summary>
        public const float OutlineScale = 1.04f;
        public const float PlaybackAudioMaxDistance = 22f;
        public static readonly Vector3 VisualLocalScale = Vector3.one;
        public const string TriggerInsert = "insert";
        public const string TriggerStartStop = "startstop";
        /// <summary>
        /// The trigger strings "pasres", "speedu" and "speedd" are kept exactly as written here.
        /// </summary>
        public const string TriggerPauseResume = "pasres";
        public const string TriggerSpeedUp = "speedu";
        public const string TriggerSpeedDown = "speedd";
        public const string TriggerVolume = "volume";
        public const string StateStop = "stopb";
        public const string StateStopUp = "stopbUp";
        public const string StateResume = "resumeb";
        public const string StateResumeUp = "resumebUp";
        public const string StateSpeedDown = "speeddown";
        public const string StateSpeedUp = "speedup";
        public const string StateEject = "ejectb";
        public const string StateLoadIn = "LoadIn";
        public const string StateLoadOut = "LoadOut";
        public const string StateReelSpin = "ReelSpin";
        public const string ReelSpeedParameter = "ReelSpeed";
        /// <summary>
        /// LocalPressHold and EndGrace share the value 0.75 but are separate fields.
        /// </summary>
        public const float LocalPressHold = 0.75f;
        public const float EndGrace = 0.75f;
        public const string Frame1ObjectName = "frame1";
        public const string Frame2ObjectName = "frame2";
        public const string VolumeKnobObjectName = "volumescroll";
        public const string VolumeArrowObjectName = "arrow";
        public const string DisplayObjectName = "display";
        public const string DisplayEmissiveMap = "_EmissiveColorMap";
        /// <summary>
        /// The display is 840 by 160, a ratio of 5.25 to 1. A 0.25 redraw interval means four
        /// redraws per second.
        /// </summary>
        public const int DisplayWidth = 840;
        public const int DisplayHeight = 160;
        public const float DisplayRedrawInterval = 0.25f;
        public const string LampObjectName = "lampLens";
        public const string LampEmissiveColor = "_EmissiveColor";
        public static readonly Color BacklightColor = new(0.82f, 0.88f, 1f);
        /// <summary>
        /// The only alpha below 1 in this group, at 0.46. BacklightColor uses the three-argument
        /// constructor, so its alpha is 1.
        /// </summary>
        public static readonly Color CardTint =
            new(0.30f, 0.31f, 0.31f, 0.46f);
        public const string IdleClock = "12:00";
        public const float ClockBlinkInterval = 0.5f;
        public const string KeySoundObjectName = "DeckKeys";
        public const string MechSoundObjectName = "DeckMech";
        public const string MotorSoundObjectName = "DeckMotor";
        public const float SoundMinDistance = 1f;
        public const float SoundMaxDistance = 14f;
        public const float KeyVolume = 0.7f;
        public const float LoadVolume = 0.9f;
        public const float EjectVolume = 0.9f;
        public const float MotorVolume = 0.24f;
        /// <summary>
        /// Taken as linear factors, a gain of 2.5 lifts a 0.5 level to 1.25, which is above the
        /// 0.89 ceiling.
        /// </summary>
        public const float PlaybackGain = 2.5f;
        public const float LimiterCeiling = 0.89f;
        public const float LimiterRelease = 0.15f;
        public const string MicrowaveUnlockable = "Microwave";
        public const string BoomboxItem = "Boombox";
        public const string LoadClip = "MicrowaveClose";
        public const string EjectClip = "BoomboxStop";
        public const string MotorClip = "MicrowaveWhir";
        /// <summary>
        /// Two clip names, at indices 0 and 1.
        /// </summary>
        public static readonly string[] KeyClips = ["ButtonPress1_0", "ButtonPress2"];
        public const string GhostObjectName = "ghost";
        public const string GhostRendererName = "DeckGhost";
        public const string OutlineRendererName = "DeckOutline";
        public const float VolumeMin = 0.1f;
        public const float VolumeStep = 0.1f;
        public const float VolumeMinAngle = 144f;
        public const float VolumeStepAngle = 32f;
        public const float LightMidLuma = 0.22f;
        public const float LightContrast = 0.75f;
        public const float LightMin = 0.25f;
        public const float LightMax = 3f;
        public const float LightResponseSpeed = 12f;
        public const float LightMaxSaturation = 0.3f;
        public const float LightDarkLumaThreshold = 0.05f;
        public const float LightFlickerAmount = 0.04f;
        public const float LightFlickerSpeed = 10f;
        public const int LightProbeSize = 16;
        public const float LightSampleInterval = 0.08f;
        public const float CardWidthShare = 0.9f;
        public const float CardHeightShare = 0.5f;
        public const float InsertSlideTime = 1.3f;
        public const float SlotOutsideOffset = 0.22f;
        public const float SlotInsideDepth = 0.119f;
        public const float BasketDrop = 0.028f;
        /// <summary>
        /// The draw span, 0.08 to 0.57, overlaps the drop span, 0.45 to 0.77, between 0.45 and
        /// 0.57. As fractions of InsertSlideTime, 1.3, the draw span would run from about 0.104 to
        /// 0.741.
        /// </summary>
        public const float InsertDrawStart = 0.08f;
        public const float InsertDrawEnd = 0.57f;
        public const float InsertDropStart = 0.45f;
        public const float InsertDropEnd = 0.77f;
        public const float InsertBuzzAmplitude = 0.0004f;
        public const float InsertBuzzRate = 56f;
        public const float FlapMass = 0.06f;
        public const float FlapAngularDrag = 2.5f;
        public const float FlapHingeSpring = 22f;
        public const float FlapHingeDamper = 2.5f;
        /// <summary>
        /// The limits mirror each other at plus and minus 60. FlapHingeAxis is Vector3.right, which
        /// is (1, 0, 0).
        /// </summary>
        public const float FlapHingeMinAngle = -60f;
        public const float FlapHingeMaxAngle = 60f;
        public const float FlapInsertOpenSpeed = 3.5f;
        public const float FlapEjectOpenSpeed = 8f;
        public static readonly Vector3 FlapHingeAxis = Vector3.right;
        public const float DeckEjectOutForce = 2f;
        public const float DeckEjectUpForce = 1.5f;
        public const float DeckEjectSettleVelocity = 0.18f;
        public const float DeckEjectSettleTimeout = 6f;
        /// <summary>
        /// If the multiplier scales both eject forces, the out force goes from 2 to 5 and the up
        /// force from 1.5 to 3.75.
        /// </summary>
        public const float DeckEjectCrazyChance = 0.08f;
        public const float DeckEjectCrazyMultiplier = 2.5f;
        public static readonly Vector3 SoundLocalPosition = new(0f, 0.25f, 0.25f);
    }

    internal static class Audio
    {
        public const float BleedGain = 0.1f;
        public const float DuckSmoothing = 8f;
        public const float UnderwaterCutoff = 700f;
        public const float UnderwaterGlideRate = 10f;
        /// <summary>
        /// If at most ShadowAdmitPerScan, 4, sources are admitted each 0.25-interval scan, that is
        /// up to 16 per second, and filling all 64 takes at least 16 scans, or 4 seconds.
        /// </summary>
        public const int ShadowMaxSources = 64;

        public const float ShadowRadius = 45f;

        public const float ShadowScanInterval = 0.25f;
        public const int ShadowAdmitPerScan = 4;

        public const float ShadowMinClipLength = 0.8f;

        public const float ShadowMinResumeLength = 3f;

        public const float ShadowOrphanTime = 12f;
        public const float ShadowPeakDecay = 0.5f;

        /// <summary>
        /// 96 voices, more than the 64 in ShadowMaxSources.
        /// </summary>
        public const int ShadowVoiceCount = 96;

        public const int ShadowResyncFrames = 4800;

        public const float ShadowFreezeDelay = 0.075f;

        /// <summary>
        /// The L suffix makes the multiplication use long, which matches the field type. The result
        /// is 192 × 1024 × 1024, which is 201326592.
        /// </summary>
        public const long ShadowClipCacheSize = 192L * 1024 * 1024;

        public const int ShadowClipReadAttempts = 8;
        public const float ShadowLiveRefreshInterval = 0.4f;
        public const float ShadowCurveRefreshInterval = 5f;
        public const float ShadowRolloffScale = 1f;
        /// <summary>
        /// As linear amplitude factors, 1.2589 is about +2 dB, 1.5849 about +4 dB, and 0.70710677,
        /// which is one over the square root of 2, about -3 dB.
        /// </summary>
        public const float ShadowSfxGroupGain = 1.2589f;
        public const float ShadowVoiceGroupGain = 1.5849f;
        public const float ShadowCentreGain = 0.70710677f;
        public const float ShadowSpreadFlatGain = 0.5f;
        public const float ShadowWeatherIndoorGain = 0.1f;
        public const float ShadowOwnCameraGain = 0.5f;
        public const float ShadowOccludeCheckInterval = 0.5f;
        /// <summary>
        /// The cutoffs rise in this order: ShadowOccludeMinCutoff 900, ShadowOccludeMaxCutoff 4000,
        /// ShadowOccludeOpenCutoff 10000, ShadowOccludeBypassCutoff 22000.
        /// </summary>
        public const float ShadowOccludeOpenCutoff = 10000f;
        public const float ShadowOccludeMinCutoff = 900f;
        public const float ShadowOccludeMaxCutoff = 4000f;
        public const float ShadowOccludeScale = 2500f;
        public const float ShadowOccludeGlide = 8f;
        /// <summary>
        /// 12100 is 110 squared, so a check against a squared distance matches a plain distance of
        /// 110.
        /// </summary>
        public const float ShadowOccludeRangeSqr = 12100f;
        public const float ShadowOccludeBypassCutoff = 22000f;
        public const float ShadowOccludeGain = 0.5f;
        /// <summary>
        /// The close time, 0.1, is a tenth of the clear time, 1.
        /// </summary>
        public const float ShadowOccludeCloseTime = 0.1f;
        public const float ShadowOccludeClearTime = 1f;

        public const float ShadowOccludeSelfRadius = 0.1f;
        public const float ShadowVoiceScanInterval = 1f;

        public const float ShadowVoiceLevel = 1f;

        public const float HeldRoomDistance = 1.2f;

        public const float NearReference = 0.6f;

        public const float NearExponent = 0.4f;

        public const float NearFloor = 0.5f;

        public const float VoiceRange = 50f;
        public const float VoiceSpread = 30f;
        public const int MicQueueLimit = 12000;

        public const float MicPreRollTime = 0.04f;

        public const float MicFadeTime = 0.01f;
        public const float VoiceGateTime = 0.1f;

        /// <summary>
        /// The corners rise in this order: high-pass 120, presence 3200, side high-pass 5716,
        /// low-pass 15000.
        /// </summary>
        public const float MicHighPass = 120f;
        public const float MicLowPass = 15000f;
        public const float MicPresence = 3200f;
        public const float MicPresenceGain = 4f;
        public const float MicSideHighPass = 5716f;
        public const float MicStereoWidth = 1f;
        /// <summary>
        /// As linear amplitude levels, 0.12589 is about -18 dB, 0.000251 about -72 dB, and
        /// MicLimitThreshold's 0.1841 about -14.7 dB.
        /// </summary>
        public const float MicNominalLevel = 0.12589f;
        public const float MicAttackTime = 0.0011f;
        public const float MicHoldTime = 0.25f;
        public const float MicNoiseFloorLevel = 0.000251f;
        public const float MicLimitThreshold = 0.1841f;
        public const float MicLimitAttackTime = 0.001f;
        public const float MicLimitHoldTime = 0.03f;
        public const float MicLimitReleaseTime = 0.15f;
        public const float MicNoiseAmplitude = 0.0006f;
        public const float MicClipDrive = 1.05f;
        public const float MicEchoHeadroom = 8f;
        /// <summary>
        /// The voice cutoffs rise in this order: ShadowVoiceMaskCutoff 300, ShadowVoiceFleaCutoff
        /// 500, ShadowVoiceUnderwaterCutoff 600.
        /// </summary>
        public const float ShadowVoiceFleaCutoff = 500f;
        public const float ShadowVoiceMaskCutoff = 300f;
        public const float ShadowVoiceUnderwaterCutoff = 600f;

        /// <summary>
        /// Both values are negative. The high one, -20, is five times the low one, -4.
        /// </summary>
        public const float ShadowVoiceDirectivityLow = -4f;

        public const float ShadowVoiceDirectivityHigh = -20f;

        public const float ShadowVoiceDirectivityCorner = 2500f;

        public const float ShadowVoiceEchoDistance = 60f;
        public const float ShadowVoiceEchoDelay = 0.5f;

        public const float ShadowVoiceEchoDry = 0.5f;

        public const float ShadowVoiceEchoWet = 0.35f;

        public const float ShadowVoiceEchoFeedback = 0.3f;

        public const float ShadowVoiceEchoRise = 0.2f;

        public const float ShadowVoiceEchoFall = 1f;

        public const float EchoIndoorDistance = 6f;

        public const float EchoOutdoorDistance = 40f;

        /// <summary>
        /// The indoor decay, 1.8, equals ShadowReverbDecayInside. The shorter indoor distance, 6,
        /// is paired with the longer decay, and the outdoor distance, 40, with 0.6.
        /// </summary>
        public const float EchoIndoorDecay = 1.8f;

        public const float EchoOutdoorDecay = 0.6f;

        public const float ShadowReverbDecayInside = 1.8f;

        public const float ShadowReverbDamping = 0.35f;

        public const float ShadowReverbPreDelay = 0.02f;

        public const float ShadowReverbOutputGain = 0.048f;

        public const float ShadowReportInterval = 5f;

        public const float ShadowCensusInterval = 5f;
    }

    internal static class Battery
    {
        /// <summary>
        /// A 0.25 interval means four drain ticks per second.
        /// </summary>
        public const float DrainInterval = 0.25f;

        /// <summary>
        /// The idle and record multipliers are equal at 0.4 but are separate fields.
        /// </summary>
        public const float IdleDrainMultiplier = 0.4f;

        public const float RecordDrainMultiplier = 0.4f;

        public const float CapacityScale = 2f;
    }

    internal static class Cassette
    {
        public const string ItemAssetName = "CassetteItem";
        public const string PrefabAssetName = "Cassette";
        public const string ItemKey = "video_cassette";

        public const int HudUtilitySlotIndex = 50;

        public const float ReconcileDelay = 3f;

        /// <summary>
        /// 150, longer than Recording.EncoderFinalizeTimeout, which is 120.
        /// </summary>
        public const float EncodeTimeout = 150f;

        public const int MaxSaveNameLength = 64;

        /// <summary>
        /// An int range from 1 to 13.
        /// </summary>
        public const int MaxScanRange = 13;

        public const int MinScanRange = 1;

        public const float MinSoundDistance = 1f;

        public const float MaxSoundDistance = 25f;

        /// <summary>
        /// The &lt;&lt; operator binds more tightly than |, so this is (1 &lt;&lt; 28) | (1
        /// &lt;&lt; 11) | (1 &lt;&lt; 8), which selects layers 28, 11 and 8. Its value is 268435456
        /// + 2048 + 256, which is 268437760.
        /// </summary>
        public const int FloorRaycastMask = 1 << 28 | 1 << 11 | 1 << 8;

        public const float EjectRestHeightOffset = 0.1f;

        public const float RestHeight = 0.016f;
        public const string ColorObjectName = "cassettecolor";
        public const int ColorHueBuckets = 12;
        public const string IconAssetPrefix = "CassetteIcon_";
        /// <summary>
        /// Each key is three characters long and ends in "00".
        /// </summary>
        public const string IconLegendaryKey = "l00";
        public const string IconGoldKey = "g00";
        public const string IconHoloKey = "h00";
        public const string IconMisprintKey = "x00";
        /// <summary>
        /// The values rise strictly through uncommon, rare, legendary, gold and holo: 30, 80, 150,
        /// 250, 400.
        /// </summary>
        public const int ColorUncommonValue = 30;
        public const int ColorRareValue = 80;
        public const int ColorLegendaryValue = 150;
        public const int ColorGoldValue = 250;
        public const int ColorHoloValue = 400;
        public const int StripeRows = 8;
        public const float StripeRowInset = 0.04f;
        public const float StripeSmoothness = 0.4f;
        public const float GoldMetallic = 0.45f;
        public const float GoldSmoothness = 0.65f;
        public const float HoloMetallic = 0.35f;
        public const float HoloSmoothness = 0.8f;
        public const float HoloShimmerSpeed = 0.08f;
        public const float HoloShimmerSaturation = 0.25f;

        /// <summary>
        /// This is an int. Read as one chance in that many, 128 gives about 0.78 percent.
        /// </summary>
        public const int MisprintChance = 128;

        public const float MisprintRowShift = 0.3f;
    }

    internal static class ClipTransfer
    {
        /// <summary>
        /// 32 × 1024, which is 32768, computed by the compiler.
        /// </summary>
        public const int ChunkSize = 32 * 1024;
        public const int MaxChunks = 65536;

        public const int MaxResendChunks = 256;
        public const int MaxActiveClips = 16;
        public const int MaxEvictWaits = 3;
        public const int SendRate = 10;
        public const int FlowWindowChunks = 8;
        /// <summary>
        /// This is computed from FlowWindowChunks at compile time with integer division, so 8 gives
        /// 4. An odd window such as 9 would also give 4.
        /// </summary>
        public const int AckIntervalChunks = FlowWindowChunks / 2;
        public const float FlowPollInterval = 0.05f;
        public const float FlowStallTimeout = 30f;
        public const float SenderCacheTime = 180f;
        public const float RetryDelay = 2f;
        public const int MaxRetries = 8;
        public const float RecoveryTimeout = 120f;
        public const float MinRecoveryRate = 3f;
    }

    /// <summary>
    /// Each Min is lower than its Max, checked pair by pair. Several defaults elsewhere fall inside
    /// these ranges, such as Visual.FeedRenderFps, 30, and Camera.DefaultFov, 65.
    /// </summary>
    internal static class ConfigRanges
    {
        public const int StoreCostMin = 20;
        public const int StoreCostMax = 9999;
        public const float CameraMinFovMin = 10f;
        public const float CameraMinFovMax = 70f;
        public const float CameraMaxFovMin = 10f;
        public const float CameraMaxFovMax = 90f;
        public const float CameraZoomSpeedMin = 5f;
        public const float CameraZoomSpeedMax = 120f;
        public const float CameraBobIntensityMin = 0f;
        public const float CameraBobIntensityMax = 3f;
        public const float ScreenEmissionMin = 0f;
        public const float ScreenEmissionMax = 10f;
        public const float IdleBatteryDrainMin = 0f;
        public const float IdleBatteryDrainMax = 2f;
        public const int FeedRenderFpsMin = 24;
        public const int FeedRenderFpsMax = 60;
        public const int FpsMin = 12;
        public const int FpsMax = 60;
        /// <summary>
        /// Both ends lie well inside the 0 to 51 span given by Recording.MaxQp.
        /// </summary>
        public const int CrfMin = 16;
        public const int CrfMax = 32;
        public const int AudioBitrateMin = 16;
        public const int AudioBitrateMax = 320;
        public const int MaxMinutesMin = 1;
        public const int MaxMinutesMax = 60;
        public const int MaxQueuedFramesMin = 48;
        public const int MaxQueuedFramesMax = 600;
        public const int FlatBaseValueMin = 0;
        public const int FlatBaseValueMax = 100;
        public const int DeadBodyPenaltyMin = 0;
        public const int DeadBodyPenaltyMax = 100;
        public const float MinBountyTimeMin = 0f;
        public const float MinBountyTimeMax = 15f;
        public const int CassettesPerOrbitMin = 1;
        public const int CassettesPerOrbitMax = 10;
        public const float TelevisionLightMin = 0f;
        public const float TelevisionLightMax = 5f;
        public const float MonitorLightMin = 0f;
        public const float MonitorLightMax = 5f;
    }

    internal static class Cracks
    {
        public const string BakeShaderAssetName = "CrackBake";

        public const string ApplyShaderAssetName = "CrackApply";

        public const int ShaderRevision = 4;

        public const float MinFallHeight = 5f;

        public const int HeavyDamage = 45;

        public const float HitCooldown = 0.2f;
        public const float DropGrace = 1.5f;
        public const float EffectIntensity = 1f;
        public const float FaceDepth = 1f;
        public const float BakeFlipY = 0f;

        public const int MaskBakeWidth = 1280;

        public const int MaskSupersampleMax = 4;
        public const float CrushRadius = 0.03f;
        public const float CrushStrength = 0.85f;
        public const float Warp = 0.4f;
        public const float ChromaticAberration = 0.05f;
        public const float Darken = 0.62f;
        public const float Glow = 0.9f;

        public const float WetGlintBoost = 0.25f;

        /// <summary>
        /// The low value, 0.34, is below the high value, 0.9.
        /// </summary>
        public const float SpecLo = 0.34f;
        public const float SpecHi = 0.9f;
        public const float Milk = 0.18f;

        public const float LampRescan = 2f;

        public const float LampRank = 0.2f;

        public const float LampFade = 4f;

        public const float LampNear = 0.6f;

        public const float LampRef = 600f;

        public const float LampGain = 8f;

        public const float LampFloor = 0.01f;

        public const float LampSoftCap = 1.5f;

        public const float LampSize = 0.15f;
        /// <summary>
        /// The radius bounds run from 0.5 to 4. LampSize, 0.15, is below both of them.
        /// </summary>
        public const float LampMinRadius = 0.5f;
        public const float LampMaxRadius = 4f;

        public const float SunRadius = 0.27f;

        public const float SunRef = 2f;

        public const float SunGain = 1.2f;
    }

    /// <summary>
    /// The Real and Casual members form two parallel sets of six. The Casual set has shorter time
    /// constants (0.3 and 0.25 against 0.55 and 0.45) and narrower limits (1 against 2).
    /// </summary>
    internal static class Exposure
    {
        public const float ApplyEpsilon = 0.01f;

        public const float RelaxSpeed = 2.5f;

        public const float MaxDeltaTime = 0.05f;

        public const float EvFloor = 0.0001f;

        public const float MaxSlewRate = 10f;

        public const float SettleTime = 0.5f;

        public const float RealTauRise = 0.55f;

        public const float RealTauFall = 0.45f;

        public const float RealDeadOver = 0.5f;

        public const float RealDeadUnder = 0.75f;

        public const float RealMaxOver = 2f;

        public const float RealMaxUnder = 2f;

        public const float CasualTauRise = 0.3f;

        public const float CasualTauFall = 0.25f;

        public const float CasualDeadOver = 0.75f;

        public const float CasualDeadUnder = 1f;

        public const float CasualMaxOver = 1f;

        public const float CasualMaxUnder = 1f;
    }

    internal static class Focus
    {
        public const float AutoFocusSpeed = 6f;

        public const float RackSpeed = 2.4f;

        /// <summary>
        /// If it multiplies RackSpeed, 2.4 × 0.45 gives 1.08.
        /// </summary>
        public const float DarkRackMultiplier = 0.45f;

        public const float ReactionDelay = 0.22f;

        public const float RetargetThreshold = 0.18f;

        public const float DriftSpeed = 0.35f;

        public const float AreaOffset = 0.1f;

        public const float AreaSmoothing = 0.15f;

        public const float AreaRackSmoothing = 0.03f;

        public const float BlurFade = 0.4f;

        public const float HuntDuration = 0.9f;

        /// <summary>
        /// If the hunt's cycles are spread evenly over HuntDuration, 0.9 divided by 2.2 gives a
        /// cycle of about 0.41.
        /// </summary>
        public const float HuntCycles = 2.2f;

        public const float HuntAmplitude = 0.55f;

        public const float ZoomSettleTime = 0.15f;

        /// <summary>
        /// The idle interval bounds run from 20 to 50. The manual limits below run from 0.3 to 120.
        /// </summary>
        public const float MinIdleHuntInterval = 20f;

        public const float MaxIdleHuntInterval = 50f;

        public const float DarkHuntTimeScale = 0.4f;

        public const float DarkLumaThreshold = 0.16f;

        public const float ManualRackSpeed = 1.4f;

        public const float ManualNearLimit = 0.3f;

        public const float ManualFarLimit = 120f;

        public const float BlurPerDiopter = 0.75f;

        public const float BlurStepMax = 0.9f;

        public const float ZoomBlurPower = 0.5f;

        public const float MaxZoomBlur = 4f;

        public const float BreathScale = 0.0022f;

        public const float BreathMax = 0.008f;

        public const float BreathResponse = 6f;
    }

    internal static class Network
    {
        public const int NetcodeVersion = 12;
        /// <summary>
        /// The prefix ends in a colon and is kept apart from the integer NetcodeVersion.
        /// </summary>
        public const string NetcodeVersionField = "opnet:";
    }

    internal static class PluginMetadata
    {
        public const string ContentNamespace = "ralnotra";
        public const string ItemKey = "video_camera";
        public const string Description = "Camcorder to record, rewatch and sell cassettes.";
    }

    internal static class RainFeed
    {
        public const float Amount = 0.85f;

        public const float Wetness = 0.6f;

        public const float WetRampSpeed = 0.4f;

        public const float DryTime = 20f;

        public const float LookUpBaseDensity = 0.85f;

        public const float DropSize = 2f;

        public const float SlideSpeed = 1f;

        public const float LookUpBaseSpeed = 0.6f;

        public const float Inertia = 1f;

        public const float WindGain = 10f;

        public const float WindMax = 35f;

        public const float WindTau = 0.1f;

        public const float PitchFallGain = 0.06f;

        public const float PitchFallClamp = 0.15f;

        public const int FusionIterations = 1;

        /// <summary>
        /// Under the usual levels formula, an input of 115 maps to (115 - 90) / (140 - 90) × 255,
        /// which is 127.5, so the 50-wide input span is stretched to 255.
        /// </summary>
        public const float LevelInBlack = 90f;

        public const float LevelInWhite = 140f;

        public const float LevelOutBlack = 0f;

        public const float LevelOutWhite = 255f;

        public const float Distortion = 0.5f;

        public const float RefractGain = 0.55f;

        /// <summary>
        /// As a sine, it must lie between -1 and 1. 0.94 is the sine of about 70 degrees.
        /// </summary>
        public const float SinContactAngle = 0.94f;

        public const float MipMax = 5f;

        public const float RimDark = 0.55f;

        public const float Fresnel = 0.12f;

        public const float Specular = 0.15f;
    }

    internal static class Recording
    {
        public const string UnsavedFolderName = "Unsaved";

        public const float MinDuration = 0.5f;

        public const double MinDurationGrace = 15;

        public const long MinOutputSize = 1024;

        public const float EncoderFinalizeTimeout = 120f;

        public const float EncoderStallTimeout = 15f;

        public const int StderrEchoLimit = 8;

        public const double MergeShortfall = 0.5;

        /// <summary>
        /// The retained buffer count, 48, is twice the prewarmed count, 24. The payback slack runs
        /// from 0.040 to 0.150.
        /// </summary>
        public const int RetainedFrameBuffers = 48;
        public const float MinPaybackSlack = 0.040f;
        public const float MaxPaybackSlack = 0.150f;
        public const float JitterLimit = 0.250f;
        public const float IdleWakeInterval = 0.010f;
        public const int PrewarmedFrameBuffers = 24;
        public const int MaxDupBurst = 3;
        public const float MaxEndFill = 5f;
        public const float MaxLookahead = 0.050f;
        public const int FallbackDeficit = 2;
        public const float DiagnosticsWindow = 5f;
        public const float DiagnosticsStallThreshold = 100f;
        public const long SlowSpawnThreshold = 100;
        public const string FfmpegDownloadUrl = "https://github.com/GyanD/codexffmpeg/releases/download/7.0.2/ffmpeg-7.0.2-essentials_build.zip";

        /// <summary>
        /// The number of download attempts. The validate timeouts below are the plain limits.
        /// </summary>
        public const int FfmpegDownloadAttempts = 3;

        /// <summary>
        /// Each pair of fields ending in Wine is three times its plain counterpart: 30000 against
        /// 10000, and 45000 against 15000.
        /// </summary>
        public const int FfmpegValidateTimeout = 10000;
        public const int FfmpegValidateTimeoutWine = 30000;

        public const int PipeConnectTimeout = 15000;
        public const int PipeConnectTimeoutWine = 45000;
        /// <summary>
        /// These are ffmpeg option strings. -analyzeduration 0 and -probesize 32 keep input probing
        /// to a minimum, -fps_mode cfr asks for a constant frame rate, and -f mp4 forces the MP4
        /// container.
        /// </summary>
        public const string InputProbeArgs = "-analyzeduration 0 -probesize 32";
        public const string OutputSyncArg = "-fps_mode cfr";

        /// <summary>
        /// -shortest ends the output with its shortest stream, and -shortest_buf_duration 0.5
        /// limits how much is buffered for that check. ShortestPlainArg is the same option without
        /// the buffer setting.
        /// </summary>
        public const string ShortestArg = "-shortest -shortest_buf_duration 0.5";
        public const string ShortestPlainArg = "-shortest";
        public const string OutputFormatArg = "-f mp4";

        /// <summary>
        /// The minimum probe size, 256 by 144, is a 16:9 frame.
        /// </summary>
        public const int EncoderProbeMinWidth = 256;
        public const int EncoderProbeMinHeight = 144;
        public const int EncoderProbeTimeout = 8000;
        public const int EncoderRetryDelay = 2000;
        public const int EncoderErrorLines = 20;
        public const double AmfBaseRate = 700000;
        public const double AmfBaseArea = 102240;
        public const double AmfAreaPower = 0.85;
        public const int AmfQpOffset = 5;
        /// <summary>
        /// 51 is the top of the H.264 quantiser scale. AmfQpOffset, 5, is an int and combines with
        /// it in integer arithmetic.
        /// </summary>
        public const int MaxQp = 51;

        public const int WarmupFrameCount = 3;

        public const int StitchProbeTimeout = 10000;

        /// <summary>
        /// Stored as a string, so it reaches any text it is joined into exactly as written, without
        /// a culture-dependent decimal separator.
        /// </summary>
        public const string SeamFade = "0.025";

        /// <summary>
        /// An int, unlike SeamFade's text value.
        /// </summary>
        public const int SeamDelay = 25;
    }

    internal static class Sfx
    {
        /// <summary>
        /// The run span goes from 1 to 40. For button holds, the press end, 0.15, comes before the
        /// release end, 0.5.
        /// </summary>
        public const float RecordingRunStart = 1f;
        public const float RecordingRunEnd = 40f;
        public const float ButtonPressEnd = 0.35f;
        public const float ButtonHoldPressEnd = 0.15f;
        public const float ButtonHoldReleaseEnd = 0.5f;
        public const float CassetteEjectEnd = 0.8f;

        public const float HandlingMoveSpeedThreshold = 0.6f;

        public const float BatteryDeathSpinTime = 0.9f;

        public const float BatteryDeathEndPitch = 0.25f;

        public const float HandlingOwnVolume = 0.35f;

        public const float HandlingBystanderVolume = 0.25f;
        /// <summary>
        /// Zoom is the only pair here whose bystander volume, 0.25, is above its own volume, 0.2.
        /// Every other own volume is higher than its bystander counterpart.
        /// </summary>
        public const float ZoomOwnVolume = 0.2f;
        public const float ZoomBystanderVolume = 0.25f;

        public const float RecordingRunOwnVolume = 0.3f;

        public const float RecordingRunBystanderVolume = 0.2f;

        public const float ButtonPressOwnVolume = 0.3f;
        public const float ButtonPressBystanderVolume = 0.15f;
        public const float ButtonHoldOwnVolume = 0.2f;
        public const float ButtonHoldBystanderVolume = 0.1f;

        public const float CassetteEjectOwnVolume = 0.5f;

        public const float CassetteEjectBystanderVolume = 0.4f;

        public const float LensBreakOwnVolume = 0.7f;

        public const float LensBreakBystanderVolume = 0.55f;
    }
}
