/*
 * Turns each enemy type into a clamped integer config entry and caches the value it reads back.
 * PrepareEntry derives a key and a default from the enemy's name and power level, and BindAndCache
 * writes both into the plugin's config. TryGetBounty and SumBounties only read the cache, so an
 * enemy reports nothing until it has been prepared. Binding and lookup both pass names through
 * ToKey, which keeps their keys in step.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace Operator.Cassette
{
    // Each enemy gets its own Bounties entry, bound the first time it is
    // prepared. Vanilla enemies use hand-set danger rates or credits; others
    // derive theirs from their power level.
    internal static class CassetteBountyConfig
    {
        // Sum of all cached bounties.
        internal static int SumBounties()
        {
            // Sums the values captured at bind time, so later edits to a config entry are not
            // reflected here; an empty cache gives 0.
            int total = 0;
            foreach (int b in _cache.Values)
                total += b;
            return total;
        }

        /// <summary>
        /// Returns true only when this call bound a new entry; null types, blank names, names in
        /// Unreleased (compared trimmed and case-insensitively) and keys already cached all return
        /// false.
        /// </summary>
        internal static bool PrepareEntry(EnemyType type)
        {
            if (type == null)
                return false;

            (string key, string display) = NameOf(type);
            if (string.IsNullOrWhiteSpace(display))
                return false;

            if (Unreleased.Contains(display.Trim()))
                return false;

            // Checked on the sanitized key, so "A=B" and "A_B" share one entry and the second call
            // returns false.
            if (_cache.ContainsKey(key))
                return false;

            BindAndCache(key, display, GetDefault(type));
            return true;
        }

        internal static bool TryGetBounty(string enemyName, out int bounty)
        {
            bounty = 0;
            if (string.IsNullOrWhiteSpace(enemyName))
                return false;
            // The same ToKey is applied here as at binding, so a raw enemy name with forbidden
            // characters still finds its entry; a miss leaves bounty at 0.
            return _cache.TryGetValue(ToKey(enemyName), out bounty);
        }

        private static (string key, string display) NameOf(EnemyType type)
        {
            string raw = string.IsNullOrWhiteSpace(type.enemyName)
                ? type.name
                : type.enemyName;
            return (ToKey(raw), raw);
        }

        // Characters a config key can't hold are swapped for '_', not dropped.
        private static string ToKey(string raw)
        {
            // Null or whitespace names all map to the single key "Unknown"; for example "Bee=Hive"
            // becomes "Bee_Hive".
            string key = (raw ?? string.Empty).Trim();
            if (key.Length == 0)
                return "Unknown";

            var sb = new StringBuilder(key.Length);
            foreach (char c in key)
                sb.Append(System.Array.IndexOf(ForbiddenKeyChars, c) >= 0 ? '_' : c);

            var sanitized = sb.ToString().Trim();
            return sanitized.Length == 0 ? "Unknown" : sanitized;
        }

        /// <summary>
        /// Checks in order: a flat credit value, a listed danger rate, then the power level; only
        /// the rate paths are multiplied by RateToCredits and rounded.
        /// </summary>
        private static int GetDefault(EnemyType type)
        {
            string raw = string.IsNullOrWhiteSpace(type.enemyName)
                ? type.name
                : type.enemyName;

            // Some vanilla enemies have a fixed credit value.
            if (!string.IsNullOrWhiteSpace(raw)
                && VanillaCredits.TryGetValue(raw.Trim(), out int credits))
                return credits;

            float rate;
            if (!string.IsNullOrWhiteSpace(raw) && VanillaRates.TryGetValue(raw.Trim(), out float rarity))
                rate = rarity;
            else if (type.isDaytimeEnemy && type.PowerLevel <= 1f)
                rate = 0f;
            else
            {
                // Reached only when the enemy is not both daytime and at power 1 or below, so
                // non-daytime enemies at power 1 or below skip the rate curve and get a fixed
                // credit amount.
                if (type.PowerLevel <= 1f)
                    return Constants.Bounty.LowPowerCredits;
                // Above power 1 the rate grows linearly with power: at power 3 the multiplier is 1
                // + 2 × PowerLevelScale, and it never drops below 0.1.
                rate = Constants.Bounty.DefaultRate * Mathf.Max(0.1f, 1f + Constants.Bounty.PowerLevelScale * (type.PowerLevel - 1f));
            }
            // Example: a listed rate of 1.5 yields RoundToInt(1.5 × RateToCredits) credits; a rate
            // of 0 yields 0.
            return Mathf.RoundToInt(rate * Constants.Bounty.RateToCredits);
        }

        private static void BindAndCache(
            string sanitizedKey, string displayName, int defaultValue)
        {
            // Clamped so the default sits inside the same range the entry accepts.
            int seed = Mathf.Clamp(defaultValue, Constants.Bounty.MinBounty, Constants.Bounty.MaxBounty);
            // BepInEx uses the seed only when the key is not already in the config file; a stored
            // value takes precedence and is what gets cached.
            ConfigEntry<int> entry = Plugin.Instance.Config.Bind(
                Constants.Bounty.ConfigSection,
                sanitizedKey,
                seed,
                new ConfigDescription(
                    "Credits a tape earns once for " + displayName
                    + " on camera, before danger pay and bonuses. 0 means it pays nothing.",
                    new AcceptableValueRange<int>(Constants.Bounty.MinBounty, Constants.Bounty.MaxBounty)));
            _cache[sanitizedKey] = entry.Value;
        }

        /// <summary>
        /// Keyed by sanitized name with the default, case-sensitive comparer, unlike the name
        /// tables below.
        /// </summary>
        private static readonly Dictionary<string, int> _cache = new Dictionary<string, int>();

        // Danger rate per vanilla enemy.
        private static readonly Dictionary<string, float> VanillaRates =
            new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Manticoil"] = 0f, ["Docile Locust Bees"] = 0f,
                ["Tulip Snake"] = 0.15f,
                ["Cadaver Growths"] = 0.3f, ["Cadaver Bloom"] = 0.4f,
                ["Puffer"] = 0.4f,
                ["Hoarding bug"] = 0.5f, ["Blob"] = 0.6f,
                ["Baboon hawk"] = 0.7f,
                ["Red Locust Bees"] = 0.8f, ["Butler Bees"] = 0.8f,
                ["Centipede"] = 0.9f,
                ["Butler"] = 1f, ["Stingray"] = 1f,
                ["Bunker Spider"] = 1.2f, ["Nutcracker"] = 1.3f,
                ["Crawler"] = 1.4f, ["Clay Surgeon"] = 1.4f, ["Bush Wolf"] = 1.4f,
                ["MouthDog"] = 1.5f, ["Masked"] = 1.5f, ["Feiopar"] = 1.5f,
                ["Flowerman"] = 1.6f, ["Maneater"] = 1.6f,
                ["Earth Leviathan"] = 1.7f, ["Jester"] = 1.8f,
                ["ForestGiant"] = 1.8f, ["RadMech"] = 1.8f,
                ["Girl"] = 2f, ["GiantKiwi"] = 2f,
            };

        // Flat credit values that bypass the rate curve.
        private static readonly Dictionary<string, int> VanillaCredits =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Spring"] = 35,
            };

        // Enemies that never get a bounty entry.
        private static readonly HashSet<string> Unreleased =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Red pill",
                "Lasso",
            };

        // Replaced by '_' in config keys.
        private static readonly char[] ForbiddenKeyChars = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };
    }
}
