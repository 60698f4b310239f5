/*
 * Stores per-camera state (tape, charge, glass cracks, recorded parts) as JSON strings in the
 * current DawnLib contract container. Each entry is keyed by a positive handle under one namespace
 * and a "camera." prefix. Store serializes with JsonUtility and skips the write when the stored
 * text is identical. TryLoad and the scans in AddFiles and ClearCracks parse entries back through
 * FromJsonOverwrite, so missing fields keep their defaults, and CameraSaveData.Normalized
 * sanitizes what is loaded or rewritten. Every entry point first needs a current contract, and
 * does nothing or returns false when none exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Dawn;
using Operator.Recording;
using UnityEngine;

namespace Operator.Cassette
{
    internal static class CameraPersistence
    {
        /// <summary>
        /// Namespace shared by every key written here; FindKeys requires an exact match on it.
        /// </summary>
        private const string Ns = "ralnotra";
        /// <summary>
        /// EntryKey appends "." and the handle, so handle 42 becomes "camera.42"; FindKeys only
        /// checks StartsWith, so any key in the namespace beginning with this text is treated as a
        /// camera record.
        /// </summary>
        private const string KeyPrefix = "camera";

        /// <summary>
        /// Round the current stamp was drawn for, compared against StartOfRound.Instance on each
        /// call.
        /// </summary>
        private static StartOfRound _stampRound;
        /// <summary>
        /// Drawn with Range(1, int.MaxValue), whose integer upper bound is exclusive, so a drawn
        /// stamp is never 0, the value CameraSaveData.Lobby reserves for unknown.
        /// </summary>
        private static int _stamp;

        /// <summary>
        /// Queries the contract afresh on every read.
        /// </summary>
        public static bool IsAvailable => TryGetSave(out _);

        // Lobby id; a new one is drawn whenever a new round instance is seen
        public static int GetLobbyStamp()
        {
            // A different round instance causes a fresh draw, while repeated calls within one
            // round return the same stamp; if no round was seen and Instance is null, both sides
            // are null and the stamp stays 0.
            if (_stampRound != StartOfRound.Instance)
            {
                _stampRound = StartOfRound.Instance;
                _stamp = UnityEngine.Random.Range(1, int.MaxValue);
            }
            return _stamp;
        }

        /// <summary>
        /// Reads DawnLib's own config through the BepInEx plugin table; a missing entry counts as
        /// enabled, and so does any failure, such as the indexer throwing when the plugin is not
        /// loaded.
        /// </summary>
        public static bool IsDawnItemSaving()
        {
            try
            {
                var dawn = BepInEx.Bootstrap.Chainloader.PluginInfos["com.github.teamxiaolan.dawnlib"].Instance.Config;
                // A hard-disabled config option is overwritten with its default on load, so the entry may not exist yet
                return !dawn.TryGetEntry("Dawn Save System", "Item Saving", out ConfigEntry<bool> saving) || saving.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read DawnLibs item saving setting, assuming it is on: " + e.Message);
                return true; // unreadable, so give it a chance to save rather than lose cameras outright
            }
        }

        /// <summary>
        /// Non-positive handles and null data are ignored, so handle 0 is never written; the record
        /// is serialized as given, not normalized.
        /// </summary>
        public static void Store(int handle, CameraSaveData data)
        {
            if (handle <= 0 || data == null || !TryGetSave(out var save))
            {
                return;
            }
            NamespacedKey key = EntryKey(handle);
            string json = JsonUtility.ToJson(data);
            // The comparison is on exact JSON text, so any field difference, including float
            // formatting, counts as a change.
            if (TryReadText(save, key, out string current) && current == json)
            {
                return; // do not touch DawnLib's save container when nothing changed
            }
            save.Set(key, json);
        }

        /// <summary>
        /// Returns false with null data for a non-positive handle, no contract, a missing key or a
        /// null string; otherwise callers get a normalized copy, e.g. Charge clamped to 0..1.
        /// </summary>
        public static bool TryLoad(int handle, out CameraSaveData data)
        {
            data = null;
            if (handle <= 0 || !TryGetSave(out var save)
                || !save.TryGet(EntryKey(handle), out string json) || json == null)
            {
                return false;
            }
            // Only the returned copy is normalized; the stored entry itself is not rewritten here.
            data = Parse(json).Normalized();
            return true;
        }

        /// <summary>
        /// Adds clip file names referenced by stored camera records to the caller's set, keeping
        /// its existing entries; unreadable or unparsable entries are skipped.
        /// </summary>
        public static void AddFiles(HashSet<string> into)
        {
            if (!GameNetworkManager.Instance.isHostingGame || !TryGetSave(out var save))
            {
                return; // exactly one player loads the save, and does so as host
            }
            var records = new List<CameraSaveData>();
            foreach (NamespacedKey key in FindKeys(save))
            {
                if (TryReadText(save, key, out string json) && TryParse(json, out CameraSaveData record))
                {
                    records.Add(record);
                }
            }
            // Records are passed unnormalized, so names are added whenever HasTape is set and the
            // name is not blank, without a ClipName.IsSafe check.
            CameraSaveData.AddFiles(into, records);
        }

        /// <summary>
        /// Resets crack stages on stored camera records, rewriting only entries with at least one
        /// nonzero stage; the rewritten JSON is normalized, and clean or unparsable entries stay
        /// untouched.
        /// </summary>
        public static void ClearCracks()
        {
            if (!TryGetSave(out var save))
            {
                return;
            }
            int repaired = 0;
            foreach (NamespacedKey key in FindKeys(save))
            {
                if (TryReadText(save, key, out string json) && TryParse(json, out CameraSaveData record)
                    && record.ClearCracks())
                {
                    save.Set(key, JsonUtility.ToJson(record.Normalized()));
                    repaired++;
                }
            }
            if (repaired > 0)
            {
                Plugin.Log.LogDebug($"Stored cameras with repaired lenses: {repaired}.");
            }
        }

        /// <summary>
        /// Both a null contract and any exception from the lookup become false with save left null.
        /// </summary>
        private static bool TryGetSave(out PersistentDataContainer save)
        {
            save = null;
            try
            {
                PersistentDataContainer contract = DawnLib.GetCurrentContract();
                if (contract == null)
                {
                    return false;
                }
                save = contract;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On failure text is empty rather than null; a stored null counts as absent, and
        /// exceptions from TryGet are swallowed.
        /// </summary>
        private static bool TryReadText(PersistentDataContainer save, NamespacedKey key, out string text)
        {
            text = string.Empty;
            try
            {
                if (!save.TryGet(key, out string json) || json == null)
                {
                    return false;
                }
                text = json;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts from a fresh instance so field initializers supply defaults: JSON holding only
        /// HasTape true yields Charge 1, empty strings and an empty Parts list.
        /// </summary>
        private static CameraSaveData Parse(string text)
        {
            var data = new CameraSaveData();
            JsonUtility.FromJsonOverwrite(text, data); // keeps field defaults for anything the JSON lacks
            return data;
        }

        /// <summary>
        /// Any parse exception becomes false with a null record.
        /// </summary>
        private static bool TryParse(string text, out CameraSaveData record)
        {
            try
            {
                record = Parse(text);
                return true;
            }
            catch (Exception)
            {
                record = null;
                return false;
            }
        }

        /// <summary>
        /// Collects matching keys into a new list, so callers such as ClearCracks iterate this copy
        /// rather than save.Keys while they write entries with Set.
        /// </summary>
        private static List<NamespacedKey> FindKeys(PersistentDataContainer save)
        {
            var keys = new List<NamespacedKey>();
            foreach (NamespacedKey key in save.Keys)
            {
                if (key.Namespace == Ns && key.Key.StartsWith(KeyPrefix, StringComparison.Ordinal))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        private static NamespacedKey EntryKey(int handle) => NamespacedKey.From(Ns, KeyPrefix + "." + handle);
    }

    /// <summary>
    /// Public fields so JsonUtility serializes them; Normalized returns a sanitized copy and leaves
    /// this instance unchanged.
    /// </summary>
    [Serializable]
    public sealed class CameraSaveData
    {
        /// <summary>
        /// A charge at or above this counts as full in IsDefault.
        /// </summary>
        public const float FullCharge = 0.999f;
        public const float EmptyCharge = 0.001f;
        /// <summary>
        /// Upper bound Normalized applies to the front and back crack stages.
        /// </summary>
        public const int MaxStage = 3;

        public bool HasTape;
        public float TapeDuration;
        public int TapeValue;
        public int CrackFront, CrackBack, CrackStar; // glass crack stages, 0 (clean) to 3
        public float TapeTime;
        public int Lobby; // 0 means unknown

        public string TapeId = string.Empty;
        public string TapeFileName = string.Empty;
        public string TapeTimestamp = string.Empty;
        public string TapeBreakdown = string.Empty;
        /// <summary>
        /// Stays at full when parsed JSON lacks Charge.
        /// </summary>
        public float Charge = 1f;
        /// <summary>
        /// After normalization either empty or ending with the part whose File matches
        /// TapeFileName.
        /// </summary>
        public List<CameraTapePart> Parts = new List<CameraTapePart>();

        // true when the camera holds no tape, a full charge and no cracks
        public bool IsDefault() => !HasTape && Charge >= FullCharge
            && CrackFront == 0 && CrackBack == 0 && CrackStar == 0;

        /// <summary>
        /// Returns whether anything changed, which lets the persistence scan skip rewriting clean
        /// records.
        /// </summary>
        public bool ClearCracks()
        {
            if (CrackFront == 0 && CrackBack == 0 && CrackStar == 0)
            {
                return false;
            }
            CrackFront = 0;
            CrackBack = 0;
            CrackStar = 0;
            return true;
        }

        /// <summary>
        /// Builds a new record; an unsafe tape name resets every tape field, the parts, TapeTime
        /// and Lobby. Charge examples: 1.23456 clamps and rounds to 1, 0.12345 becomes 0.123, NaN
        /// becomes 1, positive infinity clamps to 1.
        /// </summary>
        public CameraSaveData Normalized()
        {
            string tapeFile = TapeFileName ?? string.Empty;
            bool hasTape = HasTape && ClipName.IsSafe(tapeFile); // never trust a tape name from JSON
            List<CameraTapePart> parts = hasTape ? NormalizedParts(tapeFile) : new List<CameraTapePart>();
            // TapeTime and Lobby survive only when at least one valid part remains, so a tape
            // whose parts are all dropped loses its position and lobby.
            bool hasParts = parts.Count > 0;

            return new CameraSaveData
            {
                HasTape = hasTape,
                TapeId = hasTape ? (TapeId ?? string.Empty) : string.Empty,
                TapeFileName = hasTape ? tapeFile : string.Empty,
                TapeTimestamp = hasTape ? (TapeTimestamp ?? string.Empty) : string.Empty,
                TapeDuration = hasTape && float.IsFinite(TapeDuration) ? Math.Max(0f, TapeDuration) : 0f,
                TapeValue = hasTape ? Math.Max(0, TapeValue) : 0,
                TapeBreakdown = hasTape ? (TapeBreakdown ?? string.Empty) : string.Empty,
                Charge = float.IsNaN(Charge) ? 1f : (float)Math.Round(Math.Clamp(Charge, 0f, 1f), 3),
                CrackFront = Math.Clamp(CrackFront, 0, MaxStage),
                CrackBack = Math.Clamp(CrackBack, 0, MaxStage),
                CrackStar = CrackStar,
                Parts = parts,
                TapeTime = hasParts && float.IsFinite(TapeTime) ? Math.Max(0f, TapeTime) : 0f,
                Lobby = hasParts ? Lobby : 0,
            };
        }

        /// <summary>
        /// Copies parts whose file names pass ClipName.IsSafe, clamping Owner and Value to at least
        /// 0 and replacing non-finite durations with 0; null or unsafe parts are dropped.
        /// </summary>
        private List<CameraTapePart> NormalizedParts(string tapeFile)
        {
            var parts = new List<CameraTapePart>();
            if (Parts == null)
            {
                return parts;
            }
            foreach (CameraTapePart part in Parts)
            {
                if (part != null && ClipName.IsSafe(part.File ?? string.Empty))
                {
                    parts.Add(new CameraTapePart
                    {
                        Owner = Math.Max(0L, part.Owner),
                        File = part.File,
                        Duration = float.IsFinite(part.Duration) ? Math.Max(0f, part.Duration) : 0f,
                        Value = Math.Max(0, part.Value),
                        Breakdown = part.Breakdown ?? string.Empty,
                        Priced = part.Priced,
                    });
                }
            }
            // The last part must be the clip on the tape; otherwise the parts are dropped.
            if (parts.Count == 0 || !string.Equals(parts[parts.Count - 1].File, tapeFile, StringComparison.OrdinalIgnoreCase))
            {
                // The match ignores case, so a last part "Take1" is kept for a tape named "take1".
                parts.Clear();
            }
            return parts;
        }

        /// <summary>
        /// For each record with a tape and a non-blank name, adds the tape file and every non-blank
        /// part file; the HashSet merges names shared between records.
        /// </summary>
        public static void AddFiles(HashSet<string> into, IEnumerable<CameraSaveData> records)
        {
            foreach (CameraSaveData record in records)
            {
                if (record != null && record.HasTape && !string.IsNullOrWhiteSpace(record.TapeFileName))
                {
                    into.Add(record.TapeFileName);
                    if (record.Parts != null)
                    {
                        foreach (CameraTapePart part in record.Parts)
                        {
                            if (part != null && !string.IsNullOrWhiteSpace(part.File))
                            {
                                into.Add(part.File);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One recorded clip on a tape; when read through Normalized, Owner, Duration and Value are
    /// non-negative and File passes ClipName.IsSafe.
    /// </summary>
    [Serializable]
    public sealed class CameraTapePart
    {
        public long Owner;
        public string File = string.Empty;
        public float Duration;
        public int Value;
        public string Breakdown = string.Empty;
        public bool Priced;
    }
}
