/*
 * Static state shared by every VideoCameraItem instance rather than held per object. Most of it is
 * shader property ids for the camera look, the crack overlay, night vision, rain drops and the
 * pause tint, resolved once when the type initializes. The rest is reusable query buffers,
 * sentinel-stamped caches and lookup tables that map background tasks, iterators and lights back
 * to the camera that owns them. Because these are statics, any state written through one camera is
 * visible to all the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dissonance.Audio.Playback;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
    /// <summary>
    /// Five asset object names taken from Constants.Assets, in the order record, flip, night
    /// vision, zoom in, zoom out.
    /// </summary>
    private static readonly string[] ButtonObjectNames =
    [
        Constants.Assets.RecordButtonObjectName,
        Constants.Assets.FlipButtonObjectName,
        Constants.Assets.NightVisionButtonObjectName,
        Constants.Assets.ZoomInButtonObjectName,
        Constants.Assets.ZoomOutButtonObjectName
    ];

    /// <summary>
    /// Property ids are computed once so that writing material values each frame skips string
    /// hashing. PropertyToID returns the same int for the same name, so CamAspectId equals AspectId
    /// and CamCaId equals CaId.
    /// </summary>
    private static readonly int CamAspectId = Shader.PropertyToID("_Aspect");
    private static readonly int CamTimeId = Shader.PropertyToID("_CamTime");
    private static readonly int CamVignetteId = Shader.PropertyToID("_Vignette");

    private static readonly int CamBarrelId = Shader.PropertyToID("_Barrel");
    private static readonly int CamCaId = Shader.PropertyToID("_CA");
    private static readonly int CamGrainId = Shader.PropertyToID("_Grain");
    private static readonly int CamScanId = Shader.PropertyToID("_Scan");
    private static readonly int CamDustId = Shader.PropertyToID("_Dust");
    private static readonly int CamDustRefId = Shader.PropertyToID("_DustRef");

    private static readonly int CamWbId = Shader.PropertyToID("_WB");
    private static readonly int CamColdDesatId = Shader.PropertyToID("_ColdDesat");
    private static readonly int CamGlitchId = Shader.PropertyToID("_Glitch");
    private static readonly int CamGlitchSeedId = Shader.PropertyToID("_GlitchSeed");
    private static readonly int CamBreathId = Shader.PropertyToID("_Breath");

    /// <summary>
    /// One list shared by every instance. A List does not reject duplicates, so an item added twice
    /// appears twice.
    /// </summary>
    private static readonly List<VideoCameraItem> Spawned = [];

    /// <summary>
    /// SeedId and NvSeedId both resolve "_Seed", so they hold the same id.
    /// </summary>
    private static readonly int StageId = Shader.PropertyToID("_Stage");
    private static readonly int SeedId = Shader.PropertyToID("_Seed");
    private static readonly int AspectId = Shader.PropertyToID("_Aspect");
    private static readonly int FlipYId = Shader.PropertyToID("_FlipY");
    private static readonly int CrushRadiusId = Shader.PropertyToID("_CrushRadius");
    private static readonly int CrushStrengthId = Shader.PropertyToID("_CrushStrength");
    private static readonly int StarSitesId = Shader.PropertyToID("_StarSites");
    private static readonly int FaceDepthId = Shader.PropertyToID("_FaceDepth");
    private static readonly int FaceOutId = Shader.PropertyToID("_FaceOut");
    private static readonly int CrackMaskId = Shader.PropertyToID("_CrackMask");
    private static readonly int CrackFaceId = Shader.PropertyToID("_CrackFace");
    private static readonly int CrackRoughId = Shader.PropertyToID("_CrackRough");
    private static readonly int FaceRightId = Shader.PropertyToID("_FaceRight");
    private static readonly int FaceUpId = Shader.PropertyToID("_FaceUp");
    private static readonly int FaceForwardId = Shader.PropertyToID("_FaceForward");
    private static readonly int FaceTanId = Shader.PropertyToID("_FaceTan");
    private static readonly int MaskTexelId = Shader.PropertyToID("_MaskTexel");

    private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

    private static readonly int WarpId = Shader.PropertyToID("_Warp");
    private static readonly int CaId = Shader.PropertyToID("_CA");
    private static readonly int DarkenId = Shader.PropertyToID("_Darken");
    private static readonly int GlowId = Shader.PropertyToID("_Glow");

    private static readonly int SeedSparkId = Shader.PropertyToID("_SeedSpark");
    private static readonly int SpecLoId = Shader.PropertyToID("_SpecLo");
    private static readonly int SpecHiId = Shader.PropertyToID("_SpecHi");
    private static readonly int MilkId = Shader.PropertyToID("_Milk");

    private static readonly int RoomLumId = Shader.PropertyToID("_RoomLum");
    private static readonly int RoomColorId = Shader.PropertyToID("_RoomColor");
    private static readonly int ShaderRevId = Shader.PropertyToID("_ShaderRev");
    /// <summary>
    /// This is the "_Color" id, the same value as PauseMaterialColorId.
    /// </summary>
    private static readonly int ExposureTintId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Six entries, one for each plane that bounds a view frustum.
    /// </summary>
    private static readonly Plane[] ViewPlanes = new Plane[6];

    /// <summary>
    /// The value -1 cannot equal a Unity frame count, which starts at zero, so comparing it with
    /// the current frame fails until a real frame number is stored.
    /// </summary>
    private static int _viewPlanesFrame = -1;

    /// <summary>
    /// Night-vision pass ids. The texture id "_HistoryTex" sits beside the scalar and color
    /// parameters.
    /// </summary>
    private static readonly int NvHistoryTexId = Shader.PropertyToID("_HistoryTex");
    private static readonly int NvTintId = Shader.PropertyToID("_Tint");
    private static readonly int NvChannelHeadroomId = Shader.PropertyToID("_ChannelHeadroom");
    private static readonly int NvDsnuId = Shader.PropertyToID("_Dsnu");
    private static readonly int NvHotPixelRateId = Shader.PropertyToID("_HotPixelRate");
    private static readonly int NvSmearLodId = Shader.PropertyToID("_SmearLod");
    private static readonly int NvDarkLiftId = Shader.PropertyToID("_DarkLift");
    private static readonly int NvToneKneeId = Shader.PropertyToID("_ToneKnee");
    private static readonly int NvToneScaleId = Shader.PropertyToID("_ToneScale");
    private static readonly int NvGrainAmountId = Shader.PropertyToID("_GrainAmount");
    private static readonly int NvNoiseFloorId = Shader.PropertyToID("_NoiseFloor");
    private static readonly int NvHaloStrengthId = Shader.PropertyToID("_HaloStrength");
    private static readonly int NvHaloThresholdId = Shader.PropertyToID("_HaloThreshold");
    private static readonly int NvHaloMipId = Shader.PropertyToID("_HaloMip");
    private static readonly int NvGrainGainId = Shader.PropertyToID("_GrainGain");
    private static readonly int NvSmearThresholdId = Shader.PropertyToID("_SmearThreshold");
    private static readonly int NvSmearStrengthId = Shader.PropertyToID("_SmearStrength");
    private static readonly int NvPersistId = Shader.PropertyToID("_Persist");
    private static readonly int NvAmountId = Shader.PropertyToID("_NVAmount");
    private static readonly int NvBloomEdgeId = Shader.PropertyToID("_BloomEdge");
    private static readonly int NvBloomAmountId = Shader.PropertyToID("_BloomAmount");
    private static readonly int NvBloomStrengthId = Shader.PropertyToID("_BloomStrength");
    private static readonly int NvBandWidthId = Shader.PropertyToID("_BandWidth");
    private static readonly int NvBandDarkId = Shader.PropertyToID("_BandDark");
    private static readonly int NvShakeId = Shader.PropertyToID("_Shake");
    private static readonly int NvSeedId = Shader.PropertyToID("_Seed");

    /// <summary>
    /// Fixed buffers of 16 for allocation-free physics queries. The NonAlloc calls fill at most the
    /// array length and drop any further results. Since the arrays are static, their contents only
    /// stay valid until the next query from any camera.
    /// </summary>
    private static readonly RaycastHit[] _occlusionHits = new RaycastHit[16];
    private static readonly Collider[] _occlusionOverlaps = new Collider[16];
    /// <summary>
    /// The value -2 lies outside both the valid layer indices 0 to 31 and the -1 that
    /// LayerMask.NameToLayer returns for an unknown name.
    /// </summary>
    private static int _interactLayer = -2;

    /// <summary>
    /// Points in the -1 to 1 range. The first four are the corners, counterclockwise from
    /// bottom-left. The last four are the bottom, top, left and right edge midpoints, for example
    /// (0, 1) is top centre.
    /// </summary>
    private static readonly Vector2[] _nearPlanePoints =
    [
        new(-1, -1), new(-1, 1), new(1, 1), new(1, -1),
        new(0, -1), new(0, 1), new(-1, 0), new(1, 0)
    ];

    /// <summary>
    /// Rain-drop shader ids. "_InBlack", "_InWhite", "_OutWhite" and "_OutBlack" are the input and
    /// output levels, and the rest are drop shape and lighting parameters.
    /// </summary>
    private static readonly int RainDropsId = Shader.PropertyToID("_RainDrops");
    private static readonly int RainCanvasSizeId = Shader.PropertyToID("_RainCanvasSize");
    private static readonly int RainInBlackId = Shader.PropertyToID("_InBlack");

    private static readonly int RainInWhiteId = Shader.PropertyToID("_InWhite");
    private static readonly int RainOutWhiteId = Shader.PropertyToID("_OutWhite");
    private static readonly int RainOutBlackId = Shader.PropertyToID("_OutBlack");
    private static readonly int RainHeightId = Shader.PropertyToID("_RainHeight");
    private static readonly int RainAmountId = Shader.PropertyToID("_RainAmount");
    private static readonly int RainSpecularId = Shader.PropertyToID("_RainSpecular");
    private static readonly int RainDropId = Shader.PropertyToID("_RainDrop");

    private static readonly int RainRadiusScaleId = Shader.PropertyToID("_RainRadiusScale");
    private static readonly int RainRefractGainId = Shader.PropertyToID("_RainRefractGain");
    private static readonly int RainSinContactId = Shader.PropertyToID("_RainSinContact");
    private static readonly int RainMipMaxId = Shader.PropertyToID("_RainMipMax");
    private static readonly int RainRimDarkId = Shader.PropertyToID("_RainRimDark");
    private static readonly int RainFresnelId = Shader.PropertyToID("_RainFresnel");

    /// <summary>
    /// Each map ties a running Task or IEnumerator to its owning camera. Task keys compare by
    /// reference, so only the same task object finds its entry. The segment set compares ordinally
    /// while ignoring case, so "Clip.MP4" and "clip.mp4" count as one entry.
    /// </summary>
    private static readonly Dictionary<Task, VideoCameraItem> _mergeJobs = new();
    private static readonly Dictionary<IEnumerator, VideoCameraItem> _stitching = new();
    private static readonly HashSet<string> _skippedSegments = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Color32 converts to Color by dividing each channel by 255, so this becomes (1, 0.8, 0, 1),
    /// since 204 / 255 = 0.8.
    /// </summary>
    private static readonly Color DefaultPauseColor = new Color32(255, 204, 0, 255);

    /// <summary>
    /// "_BaseColor" is the HDRP Lit color property and "_Color" is the older name. Keeping both ids
    /// lets a tint be written under either one.
    /// </summary>
    private static readonly int PauseMaterialBaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int PauseMaterialColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// The water list is cached together with a time stamp. Unity time is never negative, so -1
    /// marks a list that has not been filled yet.
    /// </summary>
    private static readonly List<QuicksandTrigger> _waterVolumes = [];
    private static float _waterVolumesAt = -1f;

    /// <summary>
    /// A Light key holds only one owner at a time. Setting the key again replaces the earlier
    /// camera, while Dictionary.Add on an existing key throws.
    /// </summary>
    private static readonly Dictionary<Light, VideoCameraItem> _heldLightOwners = [];
    /// <summary>
    /// A cache of one bool per Type. A missing key means the type has not been evaluated yet, which
    /// is distinct from a stored false.
    /// </summary>
    private static readonly Dictionary<Type, bool> _toggleSafeTypes = [];
}
