namespace Operator;

// The choices of the settings in VideoCameraConfig, written to the config file by name.

public enum RecordingResolutionPreset {
    UltraLow_256x144,
    Low_426x240,
    Medium_640x360,
    High_860x520,
}

public enum CameraFilterMode {
    Point,
    Bilinear,
}

public enum FeedRenderQuality {
    Quality,
    Performance,
}

public enum CameraOverlayStyle {
    None,
    Minimal,
    Classic,
    Vhs,
    Pro,
}

public enum CameraFocusMode {
    Off,
    Auto,
    Manual,
}

public enum FeedExposureMode {
    Casual,
    Real,
}

public enum OcclusionEffectStyle {
    PlainBlackFade,
    VignetteClosing,
    VignetteSmear,
}

public enum LensRepair {
    EachOrbit,
    EachQuota,
    Never,
}

public enum EncoderChoice {
    Auto,
    Nvidia,
    Intel,
    Amd,
    Cpu,
}

// Each value is its bitrate in kbps.
public enum RecordingAudioBitratePreset {
    Kbps16 = 16,
    Kbps32 = 32,
    Kbps64 = 64,
    Kbps128 = 128,
    Kbps192 = 192,
    Kbps320 = 320,
}

public enum RecordedMicCharacter {
    Off,
    Casual,
    Aggressive,
}

public enum DeathRecordingBehavior {
    KeepFilming,
    DeadManRoll,
}
