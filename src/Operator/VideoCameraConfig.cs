/*
 * Declares each camcorder setting as a static BepInEx ConfigEntry, binds them all in one
 * Initialize pass, and offers helpers that turn raw entry values into pixel sizes, a bitrate, a
 * frame rate and effect strengths. Initialize must run before any property or helper is read,
 * since every property holds null until it is bound. During Initialize, file writes are held back
 * until every entry is bound. Orphaned keys outside the bounty section are then dropped, the file
 * is saved once, and saving on each change is turned back on. Bounty-section orphans are left for
 * ClearBountyOrphans, which a static flag limits to one run per session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Operator;

internal static class VideoCameraConfig {
    /// <summary>
    /// Set before ClearBountyOrphans does any work, so a later call returns at once even if the
    /// first one threw; being static, it lasts for the life of the loaded type.
    /// </summary>
    private static bool _bountyOrphansCleared;

    // ---- General ----
    public static ConfigEntry<int> StoreCost { get; private set; } = null!;
    /// <summary>
    /// Bound as free text with no acceptable-value list, so any string in the file is taken as the
    /// keyword.
    /// </summary>
    public static ConfigEntry<string> TerminalHelpKeyword { get; private set; } = null!;

    // ---- Behavior ----
    public static ConfigEntry<float> MinFov { get; private set; } = null!;
    public static ConfigEntry<float> MaxFov { get; private set; } = null!;
    public static ConfigEntry<float> ZoomSpeed { get; private set; } = null!;
    /// <summary>
    /// Its default comes from Constants.Battery.IdleDrainMultiplier, so changing that constant
    /// moves the default only for users whose file holds no value yet.
    /// </summary>
    public static ConfigEntry<float> IdleBatteryDrain { get; private set; } = null!;
    public static ConfigEntry<float> BobIntensity { get; private set; } = null!;
    public static ConfigEntry<float> ScreenEmissionIntensity { get; private set; } = null!;

    /// <summary>
    /// Uses the same preset enum as RecordingResolution and goes through the same
    /// ResolutionFromPreset mapping, so a preset with no switch arm renders at 640x360 here too.
    /// </summary>
    public static ConfigEntry<RecordingResolutionPreset> RenderResolution { get; private set; } = null!;
    public static ConfigEntry<CameraFilterMode> RenderFilterMode { get; private set; } = null!;
    /// <summary>
    /// Bounded by the FeedRenderFps range constants at bind time; unlike RecordingFps, no helper in
    /// this class clamps it again.
    /// </summary>
    public static ConfigEntry<int> RenderFps { get; private set; } = null!;
    public static ConfigEntry<FeedRenderQuality> RenderQuality { get; private set; } = null!;
    public static ConfigEntry<bool> WeatherPerspective { get; private set; } = null!;
    public static ConfigEntry<CameraOverlayStyle> Overlay { get; private set; } = null!;
    public static ConfigEntry<CameraFocusMode> FocusMode { get; private set; } = null!;
    public static ConfigEntry<FeedExposureMode> FeedExposure { get; private set; } = null!;
    public static ConfigEntry<OcclusionEffectStyle> OcclusionStyle { get; private set; } = null!;

    // ---- Effects ----
    public static ConfigEntry<float> EffectStrength { get; private set; } = null!;
    /// <summary>
    /// Like the other float sliders in this group it is bound with a 0 to 2 range; GetEffect is the
    /// helper that scales such a slider by EffectStrength.
    /// </summary>
    public static ConfigEntry<float> FearResponse { get; private set; } = null!;
    public static ConfigEntry<float> Vignette { get; private set; } = null!;
    public static ConfigEntry<float> BarrelDistortion { get; private set; } = null!;
    public static ConfigEntry<float> ChromaticAberration { get; private set; } = null!;
    public static ConfigEntry<float> LensDust { get; private set; } = null!;
    public static ConfigEntry<float> VeilingGlare { get; private set; } = null!;
    public static ConfigEntry<float> FocusBreathing { get; private set; } = null!;
    public static ConfigEntry<float> RainIntensity { get; private set; } = null!;
    public static ConfigEntry<float> Grain { get; private set; } = null!;
    public static ConfigEntry<float> Scanlines { get; private set; } = null!;
    public static ConfigEntry<float> TrackingGlitch { get; private set; } = null!;
    public static ConfigEntry<float> ColdDesaturation { get; private set; } = null!;
    public static ConfigEntry<float> ExposurePump { get; private set; } = null!;
    public static ConfigEntry<float> WhiteBalanceDrift { get; private set; } = null!;
    public static ConfigEntry<bool> CrackOnLens { get; private set; } = null!;
    /// <summary>
    /// Bound with a range of 1 to 100 and a default of 20.
    /// </summary>
    public static ConfigEntry<int> CrackDamageThreshold { get; private set; } = null!;
    public static ConfigEntry<int> CrackMaxStages { get; private set; } = null!;
    /// <summary>
    /// The property has the same name as the LensRepair enum type, which is why Initialize writes
    /// the enum as Operator.LensRepair when giving the default.
    /// </summary>
    public static ConfigEntry<LensRepair> LensRepair { get; private set; } = null!;

    // ---- Recording ----
    public static ConfigEntry<bool> RecordingEnabled { get; private set; } = null!;
    /// <summary>
    /// Defaults to Low_426x240 while RenderResolution defaults to Medium_640x360; GetReadbackSize
    /// compares this size against whatever capture size it is handed.
    /// </summary>
    public static ConfigEntry<RecordingResolutionPreset> RecordingResolution { get; private set; } = null!;
    public static ConfigEntry<int> RecordingFps { get; private set; } = null!;
    /// <summary>
    /// Stored as a plain int bounded by CrfMin and CrfMax at bind time; no helper here clamps it
    /// again.
    /// </summary>
    public static ConfigEntry<int> RecordingCrf { get; private set; } = null!;
    public static ConfigEntry<int> MaxMinutes { get; private set; } = null!;
    public static ConfigEntry<int> MaxQueuedVideoFrames { get; private set; } = null!;
    public static ConfigEntry<DeathRecordingBehavior> DeathBehavior { get; private set; } = null!;
    public static ConfigEntry<bool> KeepUnsavedPerLobby { get; private set; } = null!;
    public static ConfigEntry<string> OutputDirectoryOverride { get; private set; } = null!;
    /// <summary>
    /// Changes to this entry reach VideoEncoder.Restart through the handler Initialize attaches
    /// after binding it.
    /// </summary>
    public static ConfigEntry<EncoderChoice> Encoder { get; private set; } = null!;
    public static ConfigEntry<string> FfmpegExePath { get; private set; } = null!;

    // ---- Audio ----
    public static ConfigEntry<bool> RecordAudio { get; private set; } = null!;
    /// <summary>
    /// Holds a preset enum rather than a number; GetAudioBitrate is the reader that turns it into a
    /// clamped integer.
    /// </summary>
    public static ConfigEntry<RecordingAudioBitratePreset> AudioBitrateKbps { get; private set; } = null!;
    public static ConfigEntry<RecordedMicCharacter> MicCharacter { get; private set; } = null!;
    public static ConfigEntry<bool> MicEnvironmentEffects { get; private set; } = null!;
    public static ConfigEntry<float> MicReverbAmount { get; private set; } = null!;
    public static ConfigEntry<float> MicVolume { get; private set; } = null!;
    public static ConfigEntry<float> EchoStrength { get; private set; } = null!;
    public static ConfigEntry<float> VoiceRange { get; private set; } = null!;
    public static ConfigEntry<float> DeathStaticFadeSeconds { get; private set; } = null!;

    // ---- Sharing ----
    public static ConfigEntry<bool> BroadcastRecordingsToClients { get; private set; } = null!;
    public static ConfigEntry<bool> KeepReceivedClips { get; private set; } = null!;
    public static ConfigEntry<bool> TerminalCoWatch { get; private set; } = null!;
    public static ConfigEntry<bool> TransferAudioFromSpeaker { get; private set; } = null!;
    public static ConfigEntry<bool> TelevisionCassetteWatching { get; private set; } = null!;
    public static ConfigEntry<float> TelevisionScreenLightIntensity { get; private set; } = null!;
    public static ConfigEntry<float> MonitorScreenLightIntensity { get; private set; } = null!;

    // ---- Economy ----
    public static ConfigEntry<int> BlankCassettesPerOrbit { get; private set; } = null!;
    public static ConfigEntry<bool> BlanksPerShip { get; private set; } = null!;
    public static ConfigEntry<int> FlatBaseValue { get; private set; } = null!;
    public static ConfigEntry<int> DeadBodyPenalty { get; private set; } = null!;
    public static ConfigEntry<float> MinSecondsForBounty { get; private set; } = null!;
    /// <summary>
    /// Both moon lists are kept as raw comma-separated strings; this class does no splitting or
    /// trimming of them.
    /// </summary>
    public static ConfigEntry<string> WorthlessMoonsForced { get; private set; } = null!;
    public static ConfigEntry<string> WorthlessMoonsExcluded { get; private set; } = null!;
    public static ConfigEntry<bool> WorthlessOrbitFootage { get; private set; } = null!;

    /// <summary>
    /// The discard arm catches Medium_640x360 and any value with no arm of its own, such as an
    /// out-of-range integer cast to the enum, so the result is always one of four sizes. Traced:
    /// High_860x520 gives (860, 520), while Medium_640x360 falls through to (640, 360).
    /// </summary>
    private static (int Width, int Height) ResolutionFromPreset(RecordingResolutionPreset preset) {
        return preset switch {
            RecordingResolutionPreset.UltraLow_256x144 => (256, 144),
            RecordingResolutionPreset.Low_426x240 => (426, 240),
            RecordingResolutionPreset.High_860x520 => (860, 520),
            _ => (640, 360),
        };
    }

    /// <summary>
    /// Reads RecordingResolution on each call with no caching, so a changed setting shows up on the
    /// next call; with the default Low_426x240 preset this returns (426, 240).
    /// </summary>
    public static (int Width, int Height) GetRecordingSize() => ResolutionFromPreset(RecordingResolution.Value);

    /// <summary>
    /// Same mapping as the recording size, but driven by RenderResolution.
    /// </summary>
    public static (int Width, int Height) GetRenderSize() => ResolutionFromPreset(RenderResolution.Value);

    // How much to read back from GPU: size of recording, unless capture camera
    // was asked to render smaller, in which case that smaller size. Either way
    // only one resolution is ever read back
    public static (int Width, int Height) GetReadbackSize(int captureWidth, int captureHeight) {
        // The recording size comes from the RecordingResolution preset, while the capture size is
        // whatever the caller passes in; RenderResolution is not read here.
        var (recordingWidth, recordingHeight) = GetRecordingSize();
        // Compares pixel counts, not width and height separately, and returns whichever size has
        // fewer pixels, with ties going to the capture size. With recording at 426x240 (102,240
        // pixels) and capture at 640x360 (230,400), the recording size is returned; with capture
        // at 256x144 (36,864), the capture size is kept.
        if (recordingWidth * recordingHeight >= captureWidth * captureHeight) return (captureWidth, captureHeight);
        return (recordingWidth, recordingHeight);
    }

    public static int GetAudioBitrate() {
        // The preset enum's underlying integer is used directly as the bitrate, so the enum's
        // numeric values are what set the rate.
        int bitrate = (int)AudioBitrateKbps.Value;
        // Clamped to AudioBitrateMin..AudioBitrateMax, so a preset whose value falls outside that
        // range is pinned to the nearer bound rather than passed on.
        return Mathf.Clamp(bitrate, Constants.ConfigRanges.AudioBitrateMin, Constants.ConfigRanges.AudioBitrateMax);
    }

    /// <summary>
    /// Negative slider values count as zero, and the master is clamped to 0..1 before multiplying,
    /// so the result lies between 0 and the slider value. A slider of 1.5 with EffectStrength at
    /// 0.5 gives 0.75; with EffectStrength at 0, any slider read through here gives 0.
    /// </summary>
    public static float GetEffect(ConfigEntry<float> slider) {
        return Mathf.Max(0f, slider.Value) * Mathf.Clamp01(EffectStrength.Value);
    }

    /// <summary>
    /// Clamped to FpsMin..FpsMax, the same constants used as the acceptable range when RecordingFps
    /// is bound, so callers get a rate inside that range whatever the entry holds.
    /// </summary>
    public static int GetRecordingFps() => Mathf.Clamp(RecordingFps.Value, Constants.ConfigRanges.FpsMin, Constants.ConfigRanges.FpsMax);

    /// <summary>
    /// The property setters are private, so this is the only place entries are assigned. The order
    /// inside matters: bind everything, drop non-bounty orphans, save once, re-enable saving on
    /// set, then register with the compat layer.
    /// </summary>
    public static void Initialize(ConfigFile config) {
        // Save once after binding everything instead of writing file per ConfigEntry
        config.SaveOnConfigSet = false;

        // ---- General ----
        StoreCost = config.Bind(
            "1. General", "StoreCost", 260,
            new ConfigDescription("Camcorder price in store.", new AcceptableValueRange<int>(Constants.ConfigRanges.StoreCostMin, Constants.ConfigRanges.StoreCostMax))
        );
        TerminalHelpKeyword = config.Bind(
            "1. General", "TerminalHelpKeyword", "ohelp",
            "Word to type in terminal to list every command of this mod."
        );

        // ---- Behavior ----
        MinFov = config.Bind<float>(
            "2. Camera", "MinFov", 25f,
            new ConfigDescription("How far camera can zoom in.", new AcceptableValueRange<float>(Constants.ConfigRanges.CameraMinFovMin, Constants.ConfigRanges.CameraMinFovMax))
        );
        // MinFov and MaxFov each get their own range constants; this method does not compare the
        // two values with each other.
        MaxFov = config.Bind<float>(
            "2. Camera", "MaxFov", 75f,
            new ConfigDescription("How far camera can zoom out.", new AcceptableValueRange<float>(Constants.ConfigRanges.CameraMaxFovMin, Constants.ConfigRanges.CameraMaxFovMax))
        );
        ZoomSpeed = config.Bind<float>(
            "2. Camera", "ZoomSpeed", 40f,
            new ConfigDescription("Zooming speed.", new AcceptableValueRange<float>(Constants.ConfigRanges.CameraZoomSpeedMin, Constants.ConfigRanges.CameraZoomSpeedMax))
        );
        IdleBatteryDrain = config.Bind<float>(
            "2. Camera", "IdleBatteryDrain", Constants.Battery.IdleDrainMultiplier,
            new ConfigDescription(
                "Battery drain while Camcorder is on but not recording.",
                new AcceptableValueRange<float>(Constants.ConfigRanges.IdleBatteryDrainMin, Constants.ConfigRanges.IdleBatteryDrainMax)
            )
        );
        BobIntensity = config.Bind<float>(
            "2. Camera", "BobIntensity", 1.25f,
            new ConfigDescription(
                "How much camera sways as player with camera walks.",
                new AcceptableValueRange<float>(Constants.ConfigRanges.CameraBobIntensityMin, Constants.ConfigRanges.CameraBobIntensityMax)
            )
        );
        ScreenEmissionIntensity = config.Bind<float>(
            "2. Camera", "ScreenEmissionIntensity", 3f,
            new ConfigDescription("How brightly camera screen emits.", new AcceptableValueRange<float>(Constants.ConfigRanges.ScreenEmissionMin, Constants.ConfigRanges.ScreenEmissionMax))
        );

        // Enum-typed entries like this one take a plain string description, so their allowed
        // values are simply the enum's members.
        RenderResolution = config.Bind(
            "3. Feed", "RenderResolution", RecordingResolutionPreset.Medium_640x360,
            "Resolution camera renders its own screen at."
        );
        RenderFilterMode = config.Bind(
            "3. Feed", "FilterMode", CameraFilterMode.Point,
            "How camera image is sampled onto screen. 'Point' is pixelated and matches an old tape. 'Bilinear' is smooth."
        );
        // The default comes from Constants.Visual.FeedRenderFps, and the range from the
        // FeedRenderFps min and max constants.
        RenderFps = config.Bind(
            "3. Feed", "RenderFps", Constants.Visual.FeedRenderFps,
            new ConfigDescription(
                "How many times per second camera screen rerenders, lower saves CPU. Recordings are unaffected.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.FeedRenderFpsMin, Constants.ConfigRanges.FeedRenderFpsMax)
            )
        );
        RenderQuality = config.Bind(
            "3. Feed", "RenderQuality", FeedRenderQuality.Quality,
            "'Quality' graphics like in cyberpunk. 'Performance' renders the feed without shadows or volumetric fog and " +
            "with lower detail models, about half its cost outdoors. 'Quality' keeps all of that."
        );
        WeatherPerspective = config.Bind(
            "3. Feed", "WeatherPerspective", true,
            "Show weather from where camera is instead of where players are. Turn this off if modded weather looks wrong on screen."
        );
        Overlay = config.Bind(
            "3. Feed", "Overlay", CameraOverlayStyle.Pro,
            "Camcorder style screen display. 'Off' is clear screen. 'Minimal' shows REC and battery. 'Classic' adds " +
            "timecode and frame. 'Vhs' is retro look. 'Pro' is full Handycam style."
        );
        FocusMode = config.Bind(
            "3. Feed", "FocusMode", CameraFocusMode.Auto,
            "'Off' keeps everything always sharp. 'Auto' blurs and refocuses on its own. 'Manul' lets you pull focus " +
            "yourself with Focus Near/Far keys using reticle on screen to see when youre sharp."
        );
        FeedExposure = config.Bind(
            "3. Feed", "Exposure", FeedExposureMode.Real,
            "Simulates camcorders exposure catching up when lighting changes suddenly. 'Casual' is gentle lag that " +
            "never lowers visibility. 'Real' does it properly and can briefly wash out or go dark."
        );
        OcclusionStyle = config.Bind(
            "3. Feed", "OcclusionStyle", OcclusionEffectStyle.VignetteSmear,
            "How feed reacts when camera is pressed against objects so you cannot see through walls. 'PlainBlackFade' " +
            "just dims to black. 'VignetteClosing' closes edges inward and blurs as it darkens. 'VignetteSmear' adds " +
            "directional smear at close range."
        );

        // ---- Effects ----
        EffectStrength = config.Bind(
            "4. Effects", "EffectStrength", 1f,
            new ConfigDescription(
                "Master value over every effect below. Lens cracks, night vision, exposure lag and screen display are separate and stay on.",
                new AcceptableValueRange<float>(0f, 1f)
            )
        );
        // With these sliders bound to 0..2 and EffectStrength to 0..1, GetEffect returns at most 2
        // for any of them, for example a slider at 2 with the master at 1.
        FearResponse = config.Bind(
            "4. Effects", "FearResponse", 1f,
            new ConfigDescription(
                "How hard camera reacts to held camera mans fear.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        Vignette = config.Bind(
            "4. Effects", "Vignette", 1f,
            new ConfigDescription("How dark corners of frame darken.", new AcceptableValueRange<float>(0f, 2f))
        );
        BarrelDistortion = config.Bind(
            "4. Effects", "BarrelDistortion", 1f,
            new ConfigDescription(
                "How much lens distorts image outward at edges.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        ChromaticAberration = config.Bind(
            "4. Effects", "ChromaticAberration", 1f,
            new ConfigDescription(
                "Colour fringing that grows toward edges of frame where lens fails to focus red and blue on same spot.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        LensDust = config.Bind(
            "4. Effects", "LensDust", 0.5f,
            new ConfigDescription("Dust and smears on front element.", new AcceptableValueRange<float>(0f, 2f))
        );
        VeilingGlare = config.Bind(
            "4. Effects", "VeilingGlare", 0.5f,
            new ConfigDescription(
                "Stray light scattering off lens elements into haze around bright sources.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        FocusBreathing = config.Bind(
            "4. Effects", "FocusBreathing", 1f,
            new ConfigDescription(
                "Slight zoom that happens as lens racks focus.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        RainIntensity = config.Bind(
            "4. Effects", "RainIntensity", 1f,
            new ConfigDescription(
                "How heavily rain beads on lens while outside in rainy or stormy weather.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        Grain = config.Bind(
            "4. Effects", "Grain", 1f,
            new ConfigDescription("Tape grain over the whole image.", new AcceptableValueRange<float>(0f, 2f))
        );
        Scanlines = config.Bind(
            "4. Effects", "Scanlines", 1f,
            new ConfigDescription(
                "Darkened alternating rows, look of an interlaced tape.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        TrackingGlitch = config.Bind(
            "4. Effects", "TrackingGlitch", 1f,
            new ConfigDescription(
                "Tape tracking errors that tear across frame when fear jumps suddenly.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        ColdDesaturation = config.Bind(
            "4. Effects", "ColdDesaturation", 1f,
            new ConfigDescription(
                "Colour draining toward cold grey as fear rises.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        ExposurePump = config.Bind(
            "4. Effects", "ExposurePump", 1f,
            new ConfigDescription(
                "Exposure hunting up and down when player is frightened.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );
        WhiteBalanceDrift = config.Bind(
            "4. Effects", "WhiteBalanceDrift", 1f,
            new ConfigDescription(
                "White balance sliding warmer or cooler with fear.",
                new AcceptableValueRange<float>(0f, 2f)
            )
        );

        CrackOnLens = config.Bind(
            "4. Effects", "CrackOnLens", true,
            "Camera lens cracks when you take damage or drop camera from height."
        );
        CrackDamageThreshold = config.Bind(
            "4. Effects", "CrackDamageThreshold", 20,
            new ConfigDescription(
                "How much health you must lose to add crack stage.",
                new AcceptableValueRange<int>(1, 100)
            )
        );
        // Bound with a range of 1 to 3 and a default of 2; CrackDamageThreshold sets how much
        // health loss adds one stage.
        CrackMaxStages = config.Bind(
            "4. Effects", "CrackMaxStages", 2,
            new ConfigDescription("Max lens crack stages.", new AcceptableValueRange<int>(1, 3))
        );
        // Operator.LensRepair names the enum here; the bare name LensRepair in this scope would
        // refer to the property being assigned.
        LensRepair = config.Bind(
            "4. Effects", "LensRepair", Operator.LensRepair.EachQuota,
            "When cracked camera lens is repaired. 'EachOrbit' repairs every time ship leaves moon and returns to orbit. " +
            "'EachQuota' repairs only when new profit quota begins. 'Never' leaves cracks permanently."
        );

        // ---- Recording ----
        RecordingEnabled = config.Bind(
            "5. Recording", "Enabled", true,
            "Write recordings to output directory while camera is powered on. Turning this off leaves camera working as viewfinder that records nothing."
        );
        RecordingResolution = config.Bind(
            "5. Recording", "Resolution", RecordingResolutionPreset.Low_426x240,
            "Resolution of recorded MP4."
        );
        // The bound range uses the same FpsMin and FpsMax constants that GetRecordingFps clamps
        // to, so the two agree.
        RecordingFps = config.Bind(
            "5. Recording", "Fps", 24,
            new ConfigDescription(
                "Framerate of recorded MP4. 60 is smooth and increases the size.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.FpsMin, Constants.ConfigRanges.FpsMax)
            )
        );
        RecordingCrf = config.Bind(
            "5. Recording", "Crf", 23,
            new ConfigDescription(
                "Recording quality. Lower is better quality and bigger file. 16 is near lossless, 32 is visibly blocky.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.CrfMin, Constants.ConfigRanges.CrfMax)
            )
        );
        MaxMinutes = config.Bind(
            "5. Recording", "MaxMinutes", 10,
            new ConfigDescription(
                "Recording stops on its own after this many minutes of filming.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.MaxMinutesMin, Constants.ConfigRanges.MaxMinutesMax)
            )
        );
        // Bounded by MaxQueuedFramesMin and MaxQueuedFramesMax; the default of 96 matches the
        // value the description asks users to keep.
        MaxQueuedVideoFrames = config.Bind(
            "5. Recording", "MaxQueuedVideoFrames", 96,
            new ConfigDescription(
                "INTENDED FOR TESTING ONLY. Leave this at 96 unless you are doing stuff." +
                "\n\n" +
                "Maximum video frames buffered between capture pump and ffmpeg. ffmpeg takes few seconds to start " +
                "reading and anything captured past this buffer is replaced by repeated frame, so lowering it brings " +
                "back stutter at start of every recording. Raising it trades RAM for headroom on slower machines.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.MaxQueuedFramesMin, Constants.ConfigRanges.MaxQueuedFramesMax)
            )
        );
        DeathBehavior = config.Bind(
            "5. Recording", "DeathBehavior", DeathRecordingBehavior.KeepFilming,
            "What camera does when operator dies while filming. 'KeepFilming' keeps recording with static hiss. " +
            "'DeadManRoll' rolls static instead."
        );
        KeepUnsavedPerLobby = config.Bind(
            "5. Recording", "KeepUnsavedPerLobby", true,
            "Keep finished recordings per lobby under Recordings/Lobbies/<save file>/ and only move one into main " +
            "Recordings folder when you save that cassette. Cassette that no longer exists is cleaned up " +
            "automatically. Turn this off to write every finished recording straight to main Recordings folder and keep it."
        );
        OutputDirectoryOverride = config.Bind(
            "5. Recording", "OutputDirectoryOverride", "",
            "Path for output folder. Leave empty to use " +
            "%USERPROFILE%\\AppData\\LocalLow\\ZeekerssRBLX\\Lethal Company\\Recordings\\."
        );
        // Bound before the handler below is attached, so loading the saved value during Bind does
        // not call Restart; only later changes do.
        Encoder = config.Bind(
            "5. Recording", "Encoder", EncoderChoice.Auto,
            "Auto tries NVIDIA, Intel and AMD, then the CPU (x264). Cpu always works, about 6% of one core at 426x240. " +
            "Under Proton (Linux, Steam Deck) Auto uses the CPU."
        );
        // Takes effect next recording, no need to restart the game
        Encoder.SettingChanged += (_, _) => Operator.Recording.VideoEncoder.Restart();
        FfmpegExePath = config.Bind(
            "5. Recording", "FfmpegExePath", "",
            "Path to an existing ffmpeg.exe. Leave empty to auto download and cache pinned build under BepInEx/cache/ffmpeg/."
        );

        // ---- Audio ----
        RecordAudio = config.Bind(
            "6. Audio", "RecordAudio", true,
            "Capture game audio onto recording. Turning this off saves disk space and makes MP4 silent hill."
        );
        // Stores the preset only; GetAudioBitrate is the reader that clamps it into the allowed
        // bitrate range.
        AudioBitrateKbps = config.Bind(
            "6. Audio", "AudioBitrateKbps", RecordingAudioBitratePreset.Kbps64,
            "AAC audio bitrate. 32 and below sound obviously compressed, 192 and above are wasted on a camcorder mix."
        );
        MicCharacter = config.Bind(
            "6. Audio", "MicCharacter", RecordedMicCharacter.Casual,
            "Run recording through camcorder microphone. It band limits sound, adds tape hiss and rides level so a " +
            "quiet room swells up and a loud noise ducks everything for moment. 'Off' records clean mix."
        );
        MicEnvironmentEffects = config.Bind(
            "6. Audio", "MicEnvironmentEffects", true,
            "Run your recorded microphone through games real environmental voice filters so it matches what other players hear."
        );
        MicReverbAmount = config.Bind(
            "6. Audio", "MicReverbAmount", 0.5f,
            new ConfigDescription(
                "How much room players own recorded microphone picks up so your own voice sits in world instead of on " +
                "top of it. Only affects players own mic.",
                new AcceptableValueRange<float>(0f, 1f)
            )
        );
        MicVolume = config.Bind(
            "6. Audio", "MicVolume", 1f,
            new ConfigDescription(
                "Volume of your own voice on tape. 1 is your mic as is, 2 twice as loud, 0 leaves it out.",
                new AcceptableValueRange<float>(0f, 4f)
            )
        );
        EchoStrength = config.Bind(
            "6. Audio", "EchoStrength", 1f,
            new ConfigDescription(
                "How much room recorded voice is heard in. Raise it for wetter, more cavernous tape, lower it for drier one.",
                new AcceptableValueRange<float>(0f, 3f)
            )
        );
        // The range is fixed at 10 to 150 here, while the default comes from
        // Constants.Audio.VoiceRange.
        VoiceRange = config.Bind(
            "6. Audio", "VoiceRange", Constants.Audio.VoiceRange,
            new ConfigDescription(
                "Meters at which recorded voices fade out, yours too when camera is set down. 50 is game's own range.",
                new AcceptableValueRange<float>(10f, 150f)
            )
        );
        // Bound with a range of 0 to 60 seconds and a default of 8.
        DeathStaticFadeSeconds = config.Bind(
            "6. Audio", "DeathStaticFadeSeconds", 8f,
            new ConfigDescription(
                "How long static takes to fade out after player dies with camera and camera keeps recording.",
                new AcceptableValueRange<float>(0f, 60f)
            )
        );

        // ---- Sharing ----
        BroadcastRecordingsToClients = config.Bind(
            "7. Sharing", "BroadcastRecordingsToClients", true,
            "[Client side] After recording finishes send MP4 to everyone else so they can watch it. They get saved under ZeekerssRBLX/Lethal Company/Recordings/Received/. This is read on whoever did recording so host cannot turn it off for everyone."
        );
        KeepReceivedClips = config.Bind(
            "7. Sharing", "KeepReceivedClips", false,
            "Keep other players recordings that were sent to you, under Recordings/Received/ so you can rewatch them anytime. If false, each is marked for deletion once no longer needed. Use 'save <id>' in terminal to keep permanently."
        );
        TerminalCoWatch = config.Bind(
            "7. Sharing", "TerminalCoWatch", true,
            "When anyone plays cassette in terminal/TV, mirror it to every players terminal so whole lobby sees and hears same recording."
        );
        TransferAudioFromSpeaker = config.Bind(
            "7. Sharing", "TransferAudioFromSpeaker", true,
            "Play transferred recording through ship speaker. If false, sound comes from monitor itself."
        );
        TelevisionCassetteWatching = config.Bind(
            "7. Sharing", "TelevisionCassetteWatching", true,
            "Add cassette deck on top of ship Television. Insert cassette to play its recording on TV screen for whole lobby."
        );
        TelevisionScreenLightIntensity = config.Bind(
            "7. Sharing", "TelevisionScreenLightIntensity", 1.6f,
            new ConfigDescription("How hard playing recording drives Television light.", new AcceptableValueRange<float>(Constants.ConfigRanges.TelevisionLightMin, Constants.ConfigRanges.TelevisionLightMax))
        );
        MonitorScreenLightIntensity = config.Bind(
            "7. Sharing", "MonitorScreenLightIntensity", 1.6f,
            new ConfigDescription("How hard transferred recording drives ship monitor light.", new AcceptableValueRange<float>(Constants.ConfigRanges.MonitorLightMin, Constants.ConfigRanges.MonitorLightMax))
        );

        // ---- Economy ----
        BlankCassettesPerOrbit = config.Bind(
            "8. Economy", "BlankCassettesPerOrbit", 1,
            new ConfigDescription(
                "Blank cassettes restocked each time the ship reaches orbit. Counts for the whole ship when 'BlanksPerShip' is true, otherwise each camera gets this many.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.CassettesPerOrbitMin, Constants.ConfigRanges.CassettesPerOrbitMax)
            )
        );
        BlanksPerShip = config.Bind(
            "8. Economy", "BlanksPerShip", true,
            new ConfigDescription(
                "Every camera takes from one shared stock of 'BlankCassettesPerOrbit' blanks, so second camera does not mean more tapes."
            )
        );
        FlatBaseValue = config.Bind(
            "8. Economy", "FlatBaseValue", 5,
            new ConfigDescription(
                "Scrap value added to every cassette regardless of what is on it.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.FlatBaseValueMin, Constants.ConfigRanges.FlatBaseValueMax)
            )
        );
        // Bounded by the DeadBodyPenaltyMin and DeadBodyPenaltyMax constants, with a default of
        // 25.
        DeadBodyPenalty = config.Bind(
            "8. Economy", "DeadBodyPenalty", 25,
            new ConfigDescription(
                "Percent taken off the earned part of a tape for each dead crewmate filmed long enough to count (see " +
                "'MinSecondsForBounty'). Bodies already in the ship or being carried don't count. 'FlatBaseValue' is never " +
                "reduced. 0 turns it off.",
                new AcceptableValueRange<int>(Constants.ConfigRanges.DeadBodyPenaltyMin, Constants.ConfigRanges.DeadBodyPenaltyMax)
            )
        );
        MinSecondsForBounty = config.Bind(
            "8. Economy", "MinSecondsForBounty", 2f,
            new ConfigDescription(
                "How long an individual enemy or dead body must spend on camera before any value is added for it.",
                new AcceptableValueRange<float>(Constants.ConfigRanges.MinBountyTimeMin, Constants.ConfigRanges.MinBountyTimeMax)
            )
        );
        WorthlessMoonsForced = config.Bind(
            "8. Economy", "WorthlessMoonsForced", "",
            "Extra moons whose cassettes is worth nothing, separated by commas, i.e. \"Assurance, Titan\". Cassettes from the Company is already worth nothing."
        );
        WorthlessMoonsExcluded = config.Bind(
            "8. Economy", "WorthlessMoonsExcluded", "",
            "Moons to keep paying for even though they look like the Company moons, separated by commas, i.e. \"Assurance, Titan\"."
        );
        WorthlessOrbitFootage = config.Bind(
            "8. Economy", "WorthlessOrbitFootage", true,
            "Cassettes shot in orbit is worth nothing."
        );

        // Runs after every Bind, so at this point the orphan ledger holds only keys that no entry
        // above claimed. Non-bounty keys are dropped here, before the single save writes the file.
        ClearOrphanedEntries(config);

        // Writes the file once with every bound entry and without the orphans just removed.
        config.Save();
        // From here on, each value change saves the file again.
        config.SaveOnConfigSet = true;

        // Registration comes last so that it sees every entry already bound and saved.
        Operator.Compat.LethalConfigCompat.Register(config);
    }

    // Reads BepInEx's orphan ledger without referring to it at compile time,
    // so nothing breaks if a future release drops the property
    private static Dictionary<ConfigDefinition, string>? GetOrphanedEntries(ConfigFile config) {
        // AccessTools.Property looks the property up by name at run time, including non-public
        // ones; if it is not found, the null-conditional below yields null.
        PropertyInfo? property = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
        // The as cast also yields null if the property holds some other type; both callers treat
        // null as nothing to clear.
        return property?.GetValue(config) as Dictionary<ConfigDefinition, string>;
    }

    private static int RemoveOrphans(Dictionary<ConfigDefinition, string> orphanedEntries, bool bountySection) {
        // Matching keys are gathered first and removed in a second loop, because removing from a
        // Dictionary while enumerating its Keys throws.
        List<ConfigDefinition> stale = new();
        foreach (var definition in orphanedEntries.Keys) {
            // The flag picks one side of the split: false selects every key outside
            // Constants.Bounty.ConfigSection, and true selects only keys inside it, so the two
            // callers never remove the same entry.
            if ((definition.Section == Constants.Bounty.ConfigSection) == bountySection) stale.Add(definition);
        }
        foreach (var definition in stale) orphanedEntries.Remove(definition);
        // The count is used by the callers only to decide whether to log.
        return stale.Count;
    }

    // Removes settings left behind by older versions from the config file
    private static void ClearOrphanedEntries(ConfigFile config) {
        // Any exception while reading or editing the ledger is logged as a warning and swallowed,
        // so Initialize goes on to save and register.
        try {
            var orphanedEntries = GetOrphanedEntries(config);
            // A missing ledger or an empty one ends here with nothing logged.
            if (orphanedEntries == null || orphanedEntries.Count == 0) return;
            // Bounty-section entries are kept for ClearBountyOrphans to handle.
            int removed = RemoveOrphans(orphanedEntries, bountySection: false);
            if (removed > 0) Plugin.Log.LogInfo($"Cleared {removed} settings that no longer exist.");
        }
        catch (Exception e) {
            Plugin.Log.LogWarning("Failed to clear obsolete settings: " + e.Message);
        }
    }

    // Removes leftover bounty entries once; runs at most one time per session
    internal static void ClearBountyOrphans(ConfigFile config) {
        // Later calls return here without touching the ledger or the file.
        if (_bountyOrphansCleared) return;
        _bountyOrphansCleared = true;
        try {
            var orphanedEntries = GetOrphanedEntries(config);
            // Unlike ClearOrphanedEntries there is no empty check, so an empty ledger still
            // reaches the save below.
            if (orphanedEntries == null) return;
            // Removes only keys in Constants.Bounty.ConfigSection, which the general sweep in
            // Initialize left in place.
            int removed = RemoveOrphans(orphanedEntries, bountySection: true);
            if (removed > 0) Plugin.Log.LogInfo($"Cleared {removed} bounty entries for enemies that are no longer installed.");
            // RemoveOrphans only edits memory, so write the file
            config.Save();
        }
        catch (Exception e) {
            // A failure is logged and not retried, because the flag was already set before the
            // try.
            Plugin.Log.LogWarning("Failed to clear obsolete bounty entries: " + e.Message);
        }
    }
}
