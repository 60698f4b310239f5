/*
 * Declares the nested value types and enums of the video camera item: HUD filter levels, sky and
 * sun lighting settings, recorded segment and stored take records, weather anchors, and saved fog,
 * meteor sprite, scan light and selfie pose values. The types hold no logic beyond constructors
 * that copy their arguments into fields.
 */
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
    private readonly struct HudFilterState
    {
        public readonly float Drunkness;
        public readonly float Poison;
        public readonly float Insanity;
        public readonly float Flashbang;
        public readonly float CadaverBloom;
        public readonly float Underwater;

        public HudFilterState(float drunkness, float poison, float insanity, float flashbang, float cadaverBloom, float underwater)
        {
            Drunkness = drunkness;
            Poison = poison;
            Insanity = insanity;
            Flashbang = flashbang;
            CadaverBloom = cadaverBloom;
            Underwater = underwater;
        }
    }

    private readonly struct SkyState
    {
        /// <summary>
        /// Only the constructor sets this true, so default(SkyState) reads as holding no captured
        /// values.
        /// </summary>
        public readonly bool Valid;
        public readonly float BlackSky;
        public readonly bool SunDirect;
        public readonly bool SunIndirect;
        public readonly float SunDimmer;
        public readonly Vector2 DirectDimmers;
        public readonly float IndirectVolumetric;

        public SkyState(float blackSky, bool sunDirect, bool sunIndirect, float sunDimmer, Vector2 directDimmers, float indirectVolumetric)
        {
            Valid = true;
            BlackSky = blackSky;
            SunDirect = sunDirect;
            SunIndirect = sunIndirect;
            SunDimmer = sunDimmer;
            DirectDimmers = directDimmers;
            IndirectVolumetric = indirectVolumetric;
        }
    }

    private readonly struct ChainSegment
    {
        /// <summary>
        /// Each segment is tied to a client ID and a file name, the same pair SegmentRef holds on
        /// its own.
        /// </summary>
        public readonly ulong OwnerClientId;
        public readonly string FileName;
        /// <summary>
        /// True when the segment was closed by a handoff rather than ended some other way.
        /// </summary>
        public readonly bool EndedByHandoff;
        public readonly float Duration;
        public readonly int Value;
        public readonly string Breakdown;
        public readonly float StartEstimate;

        public ChainSegment(ulong ownerClientId, string fileName, bool endedByHandoff,
            float duration, int value, string breakdown, float startEstimate)
        {
            OwnerClientId = ownerClientId;
            FileName = fileName;
            EndedByHandoff = endedByHandoff;
            Duration = duration;
            Value = value;
            Breakdown = breakdown;
            StartEstimate = startEstimate;
        }
    }

    private readonly struct SegmentRef
    {
        /// <summary>
        /// Identifies a segment by owner client ID and file name without its other fields.
        /// </summary>
        public readonly ulong Owner;
        public readonly string File;
        public SegmentRef(ulong owner, string file) { Owner = owner; File = file; }
    }

    private readonly struct StoredTake
    {
        public readonly string Id;
        public readonly string File;
        public readonly string Timestamp;
        public readonly float Duration;
        public readonly int Value;
        public readonly string Breakdown;
        /// <summary>
        /// The ts argument is stored as Timestamp.
        /// </summary>
        public StoredTake(string id, string file, string ts, float duration, int value, string breakdown)
        { Id = id; File = file; Timestamp = ts; Duration = duration; Value = value; Breakdown = breakdown; }
    }

    private readonly struct WeatherAnchor
    {
        public readonly GameObject Target;
        /// <summary>
        /// Kept next to Target so activation can be gated per anchor.
        /// </summary>
        public readonly bool CanActivate;

        public WeatherAnchor(GameObject target, bool canActivate)
        {
            Target = target;
            CanActivate = canActivate;
        }
    }

    /// <summary>
    /// Declared in order Idle, Press, HeldPaused, Release; a default value is Idle.
    /// </summary>
    private enum ButtonHoldPhase
    {
        Idle,
        Press,
        HeldPaused,
        Release
    }

    private enum CameraButton
    {
        Record,
        Flip,
        NightVision,
        ZoomIn,
        ZoomOut
    }

    private struct IndoorFogState
    {
        /// <summary>
        /// Unlike SkyState, this is a mutable struct, so Valid is false until something sets it.
        /// </summary>
        public bool Valid;
        public Vector3 Position;
        public bool Enabled;
        public float MeanFreePath;
    }

    private struct MeteorSpriteState
    {
        public Transform Target;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    private struct ScanLightState
    {
        /// <summary>
        /// Holds either the HD light data or a plain Light as a fallback, plus a dimmer value.
        /// </summary>
        public HDAdditionalLightData Data;
        public Light Fallback;
        public float Dimmer;
    }

    private enum ScreenPhase
    {
        /// <summary>
        /// A default value is Off.
        /// </summary>
        Off,
        Live
    }

    private struct SelfiePose
    {
        /// <summary>
        /// Defaults to false, so an unset pose reads as not moved.
        /// </summary>
        public bool Moved;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    private struct WeatherAnchorState
    {
        public GameObject Target;
        public Vector3 Position;
        /// <summary>
        /// Records the target's active flag alongside its position.
        /// </summary>
        public bool WasActive;
    }
}
