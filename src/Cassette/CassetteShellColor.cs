/*
 * Tints a cassette's shell from its id and value. Apply finds the child renderer with the
 * configured color-object name and picks a value tier and a misprint flag. SetBand then writes
 * color, texture row offset and surface settings through one shared MaterialPropertyBlock. Holo
 * cassettes get a CassetteShimmer that calls SetBand every frame, and other tiers disable any
 * existing one. Ids are hashed with FNV-1a, sometimes further mixed, so the same id always yields
 * the same hue bucket, misprint flag and shimmer phase.
 */
using System;
using UnityEngine;

namespace Operator.Cassette;

internal static class CassetteShellColor
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseMapStId = Shader.PropertyToID("_BaseColorMap_ST");
    private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    private static readonly MaterialPropertyBlock Block = new();

    public static void Apply(Transform? root, string cassetteId, int value)
    {
        var renderer = FindColorRenderer(root);
        if (renderer == null) return;

        var id = cassetteId ?? string.Empty;
        var tier = GetTier(value);
        var misprint = IsMisprint(id);
        SetBand(renderer, tier, misprint, GetColor(id, value));

        var shimmer = renderer.GetComponent<CassetteShimmer>();
        if (tier == CassetteTier.Holo)
        {
            // Init re-enables a shimmer left disabled by an earlier non-holo Apply or Clear. The
            // phase is the low 16 bits of the mixed hash divided by 65536, so it lies in [0, 1).
            if (shimmer == null) shimmer = renderer.gameObject.AddComponent<CassetteShimmer>();
            shimmer.Init(misprint, (Mix(Fnv1a(id)) & 0xFFFFu) / 65536f);
        }
        else if (shimmer != null) shimmer.enabled = false;
    }

    public static void Clear(Transform? root)
    {
        var renderer = FindColorRenderer(root);
        if (renderer == null) return;

        var shimmer = renderer.GetComponent<CassetteShimmer>();
        if (shimmer != null) shimmer.enabled = false;
        // A null block removes the per-renderer overrides, so the shared material shows again.
        renderer.SetPropertyBlock(null);
    }

    internal static void SetBand(Renderer target, CassetteTier tier, bool misprint, Color color)
    {
        const int bands = 8;
        const float eps = 0.04f;
        var shift = 0f;
        if (misprint) shift = tier == CassetteTier.Common ? -Constants.Cassette.MisprintRowShift : Constants.Cassette.MisprintRowShift;
        // The texture is treated as eight stacked rows. The scale shows one row minus an eps
        // margin, and the offset selects a row counted down from the top. For a tier whose integer
        // value is 0 and no misprint, scale y is 0.92/8 = 0.115 and offset y is 7.04/8 = 0.88. A
        // misprint shifts the row negatively for Common and positively for every other tier.
        var st = new Vector4(1f, (1f - 2f * eps) / bands, 0f, (bands - 1 - (int)tier + eps + shift) / bands);

        // Reading the current block first keeps any other properties already set on this renderer.
        target.GetPropertyBlock(Block);
        Block.SetColor(BaseColorId, color);
        Block.SetColor(ColorId, color);
        Block.SetVector(BaseMapStId, st);
        Block.SetFloat(MetallicId, tier == CassetteTier.Gold ? Constants.Cassette.GoldMetallic : tier == CassetteTier.Holo ? Constants.Cassette.HoloMetallic : 0f);
        Block.SetFloat(SmoothnessId, tier == CassetteTier.Gold ? Constants.Cassette.GoldSmoothness : tier == CassetteTier.Holo ? Constants.Cassette.HoloSmoothness : Constants.Cassette.StripeSmoothness);
        target.SetPropertyBlock(Block);
    }

    private static Renderer? FindColorRenderer(Transform? root)
    {
        if (root == null) return null;

        // Searches the root and its inactive children. It returns the first name match's Renderer,
        // even if that object has none, instead of searching on.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != null && string.Equals(t.name, Constants.Cassette.ColorObjectName, StringComparison.OrdinalIgnoreCase))
                return t.GetComponent<Renderer>();

        return null;
    }

    private static int HueBucket(string cassetteId)
    {
        return (int)(Fnv1a(cassetteId ?? string.Empty) % Constants.Cassette.ColorHueBuckets);
    }

    public static bool IsMisprint(string cassetteId)
    {
        // Roughly one id in 128 comes out as a misprint.
        return Mix(Fnv1a(cassetteId ?? string.Empty)) % 128u == 0;
    }

    public static CassetteTier GetTier(int value)
    {
        if (value >= Constants.Cassette.ColorHoloValue) return CassetteTier.Holo;
        if (value >= Constants.Cassette.ColorGoldValue) return CassetteTier.Gold;
        if (value >= Constants.Cassette.ColorLegendaryValue) return CassetteTier.Legendary;
        if (value >= Constants.Cassette.ColorRareValue) return CassetteTier.Rare;
        if (value >= Constants.Cassette.ColorUncommonValue) return CassetteTier.Uncommon;
        return CassetteTier.Common;
    }

    public static string GetVariantKey(string cassetteId, int value)
    {
        // The misprint icon takes precedence over every tier. The lower three tiers append the hue
        // bucket as two digits, so a rare cassette in bucket 5 gives r05.
        if (IsMisprint(cassetteId)) return Constants.Cassette.IconMisprintKey;

        return GetTier(value) switch {
            CassetteTier.Holo => Constants.Cassette.IconHoloKey,
            CassetteTier.Gold => Constants.Cassette.IconGoldKey,
            CassetteTier.Legendary => Constants.Cassette.IconLegendaryKey,
            CassetteTier.Rare => $"r{HueBucket(cassetteId):00}",
            CassetteTier.Uncommon => $"u{HueBucket(cassetteId):00}",
            _ => $"c{HueBucket(cassetteId):00}"
        };
    }

    private static Color GetColor(string cassetteId, int value)
    {
        var hue = HueBucket(cassetteId) / 12f;
        return GetTier(value) switch {
            CassetteTier.Rare => Color.HSVToRGB(hue, 0.95f, 0.95f),
            CassetteTier.Uncommon => Color.HSVToRGB(hue, 0.7f, 0.85f),
            CassetteTier.Common => Color.HSVToRGB(hue, 0.35f, 0.6f),
            _ => Color.white
        };
    }

    /// <summary>
    /// Folds the high bits into the low ones, so the modulo and low-16-bit uses depend on the whole
    /// FNV hash.
    /// </summary>
    private static uint Mix(uint hash)
    {
        hash ^= hash >> 16;
        hash *= 0x85EBCA6Bu;
        hash ^= hash >> 13;
        return hash;
    }

    private static uint Fnv1a(string text)
    {
        var hash = 2166136261u;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        return hash;
    }
}
