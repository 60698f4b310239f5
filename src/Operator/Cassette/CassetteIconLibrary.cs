using System.Collections.Generic;
using UnityEngine;

namespace Operator.Cassette
{
    // Icons resolve per shell variant, not per cassette, and are cached by
    // variant key, including ones missing from the bundle.

    internal static class CassetteIconLibrary
    {
        private const string SpriteAssetPrefix = "CassetteIcon_";

        internal static Sprite GetIcon(string cassetteId, int value)
        {
            // Cassettes with the same variant key share one sprite and one cache entry.
            string key = CassetteShellColor.GetVariantKey(cassetteId, value);
            if (_cache.TryGetValue(key, out Sprite sprite))
                return sprite;

            sprite = AssetsLoader.LoadOptionalAsset<Sprite>(SpriteAssetPrefix + key);
            if (sprite == null)
                Plugin.Log.LogDebug(
                    $"Cassette icon '{SpriteAssetPrefix}{key}' missing from bundle.");
            // Null results are cached too, so a missing sprite is logged once per key and never
            // loaded again.
            _cache[key] = sprite;
            return sprite;
        }

        private static readonly Dictionary<string, Sprite> _cache =
            new Dictionary<string, Sprite>();
    }
}
