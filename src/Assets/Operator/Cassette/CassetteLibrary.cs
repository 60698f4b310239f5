using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dawn;
using Dawn.Utils;
using Operator.Recording;

namespace Operator.Cassette;

/// <summary>
/// Every cassette saved to the menu, kept in the plugin's DawnLib store.
/// Recordings are referenced by filename only.
/// </summary>
internal static class CassetteLibrary
{
    /// <summary>A saved cassette: the clip it opens and what the camcorder shows when it's in.</summary>
    public sealed class Entry
    {
        public string Id = string.Empty;
        public string FileName = string.Empty;
        public string Timestamp = string.Empty;
        public string Breakdown = string.Empty;
        public float Duration;
        public int ScrapValue;

        /// <summary>
        /// Folder the clip was saved from, so an entry saved from another folder
        /// is not dropped just because its recording isn't in this one.
        /// Empty on cassettes saved before this was recorded.
        /// </summary>
        public string Folder = string.Empty;

        public DateTime SavedAt;
    }

    /// <summary>
    /// Keys are the lowercased Id (see Load and TrySave), and the comparer also matches any other
    /// casing on lookup.
    /// </summary>
    private static readonly Dictionary<string, Entry> _entries
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Original recording fileName to the merged clip that replaced it, stored
    /// so saved cassettes still find the file that holds their recording.
    /// </summary>
    private static readonly Dictionary<string, string> _mergedRedirects
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Segment fileName to the merged fileName that will replace it once the
    /// merge lands, until the merge clears the row. Owner is held so a
    /// destroyed owner's stale row can't redirect a reused file name.
    /// </summary>
    private static readonly Dictionary<string, (string Merged, UnityEngine.Object Owner)>
        _pendingMerges = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Merged clips that were given up on; no new redirect points at them.</summary>
    private static readonly HashSet<string> _droppedMerges
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both keys live in the plugin's own container rather than the per-save one
    /// CassettePersistence uses, so the library and its redirects outlive any one save.
    /// </summary>
    private static readonly NamespacedKey LibraryKey = NamespacedKey.From(Constants.PluginMetadata.ContentNamespace, "cassette_library");
    private static readonly NamespacedKey RedirectsKey = NamespacedKey.From(Constants.PluginMetadata.ContentNamespace, "cassette_merged_redirects");
    /// <summary>
    /// Set before the try in Load, so a load that throws is not retried; Load runs at most once per
    /// process.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Remembers that a recording now lives in a merged clip, so every future
    /// lookup points at the file that still has the bytes. Chains: everything
    /// that pointed at the segment is re-pointed at the merged clip.
    /// </summary>
    public static void RegisterMergedRedirect(string segmentFileName, string mergedFileName)
    {
        // Blank names are ignored rather than stored, since a blank key would never be looked up.
        if (string.IsNullOrWhiteSpace(segmentFileName) || string.IsNullOrWhiteSpace(mergedFileName)) return;
        // A name redirected to itself adds nothing and would only create a row that points back at
        // its own key.
        if (string.Equals(segmentFileName, mergedFileName, StringComparison.OrdinalIgnoreCase)) return;
        // Once DropMergedFilm has run for a clip, a late registration can't bring it back as a
        // redirect target.
        if (_droppedMerges.Contains(mergedFileName)) return;

        // Collect first so the dictionary isn't changed while it's enumerated.
        List<string> chain = [];
        foreach (KeyValuePair<string, string> pair in _mergedRedirects)
        {
            // GetMergedName follows one hop only, so chains are flattened here. With
            // "a.mp4"→"b.mp4" stored, registering "b.mp4"→"c.mp4" re-points "a.mp4" at "c.mp4".
            // The key check keeps a reverse pair from turning into a row that redirects to itself.
            if (string.Equals(pair.Value, segmentFileName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pair.Key, mergedFileName, StringComparison.OrdinalIgnoreCase))
            {
                chain.Add(pair.Key);
            }
        }

        foreach (string key in chain)
        {
            _mergedRedirects[key] = mergedFileName;
        }
        _mergedRedirects[segmentFileName] = mergedFileName;
        // Every change is written out at once, so a crash right after a merge doesn't lose the
        // redirect.
        FlushRedirects();
    }

    /// <summary>
    /// The file a recording name stands for now: the merged clip that replaced it, if any.
    /// </summary>
    public static string GetMergedName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return fileName;
        // Only one lookup is made. RegisterMergedRedirect keeps every key pointing straight at its
        // final file.
        if (_mergedRedirects.TryGetValue(fileName, out string merged))
        {
            return merged;
        }

        // Stored redirects win over pending ones. A pending row only answers when nothing is
        // stored for the name.
        return TryGetPendingMerge(fileName, out string pending) ? pending : fileName;
    }

    /// <summary>
    /// Swaps a recording name for the merged one until the merge lands. Owned
    /// by the object that registered it.
    /// </summary>
    public static void AddPendingMerge(string segmentFileName, string mergedFileName, UnityEngine.Object owner)
    {
        if (string.IsNullOrWhiteSpace(segmentFileName) || string.IsNullOrWhiteSpace(mergedFileName)) return;
        if (string.Equals(segmentFileName, mergedFileName, StringComparison.OrdinalIgnoreCase)) return;
        // A later registration for the same segment replaces the earlier row and its owner.
        _pendingMerges[segmentFileName] = (mergedFileName, owner);
    }

    /// <summary>
    /// The merge landed: the swap served its purpose.
    /// </summary>
    public static void ClearPendingMerge(string mergedFileName)
    {
        // Rows are gathered first and removed after, so the dictionary is not changed while it is
        // being enumerated. Every segment pointing at this merged clip is cleared, not only the
        // first one.
        List<string> keys = [];
        foreach (KeyValuePair<string, (string Merged, UnityEngine.Object Owner)> pair in _pendingMerges)
        {
            if (string.Equals(pair.Value.Merged, mergedFileName, StringComparison.OrdinalIgnoreCase))
            {
                keys.Add(pair.Key);
            }
        }
        foreach (string key in keys)
        {
            _pendingMerges.Remove(key);
        }
    }

    /// <summary>
    /// Gives up on a merged clip for good: no new redirect points at it, and
    /// pending and stored redirects to it are removed.
    /// </summary>
    public static void DropMergedFilm(string mergedFileName)
    {
        if (string.IsNullOrWhiteSpace(mergedFileName)) return;

        // Marked as dropped first, so the clip stays refused even if nothing was stored for it.
        _droppedMerges.Add(mergedFileName);
        ClearPendingMerge(mergedFileName);
        List<string> segments = [];
        foreach (KeyValuePair<string, string> pair in _mergedRedirects)
        {
            if (string.Equals(pair.Value, mergedFileName, StringComparison.OrdinalIgnoreCase))
            {
                segments.Add(pair.Key);
            }
        }
        // Nothing stored pointed at the clip, so there is nothing to write.
        if (segments.Count == 0) return;

        foreach (string segment in segments)
        {
            _mergedRedirects.Remove(segment);
        }
        FlushRedirects();
    }

    /// <summary>Whether a live pending merge has this file as its segment or its merged clip.</summary>
    public static bool IsMergePending(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;

        foreach (KeyValuePair<string, (string Merged, UnityEngine.Object Owner)> pair in _pendingMerges)
        {
            // A destroyed Unity object compares equal to null, so rows whose owner is gone don't
            // count. They are left in place here and pruned by TryGetPendingMerge.
            if (pair.Value.Owner == null) continue;
            if (string.Equals(pair.Key, fileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Value.Merged, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryGetPendingMerge(string fileName, out string merged)
    {
        // The input name is the default, so a caller that ignores the false result still gets a
        // usable name.
        merged = fileName;
        if (!_pendingMerges.TryGetValue(fileName, out (string Merged, UnityEngine.Object Owner) pending))
            return false;

        // The owner was destroyed, so the row is stale. It is pruned on lookup so a reused segment
        // name isn't sent to an old merge.
        if (pending.Owner == null)
        {
            _pendingMerges.Remove(fileName);
            return false;
        }

        merged = pending.Merged;
        return true;
    }

    /// <summary>
    /// Stores a copy of the redirects in the plugin's save container.
    /// </summary>
    private static void FlushRedirects()
    {
        try
        {
            // The store gets a separate dictionary, which later edits to _mergedRedirects don't
            // touch. A failed write is only logged, and the in-memory redirects keep the change.
            Dictionary<string, string> copy = new(_mergedRedirects, StringComparer.OrdinalIgnoreCase);
            Plugin.Instance.GetPersistentDataContainer().Set(RedirectsKey, copy);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to save merged recording redirects: {ex}");
        }
    }

    /// <summary>All entries keyed by id.</summary>
    public static IReadOnlyDictionary<string, Entry> All => _entries;

    /// <summary>
    /// Loads the saved library and redirects once, then drops entries whose recording is gone.
    /// </summary>
    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;

        try
        {
            Dawn.PersistentDataContainer save = Plugin.Instance.GetPersistentDataContainer();
            // Null values and blank ids are skipped. The key is rebuilt from the entry's own Id,
            // so a stored key with different casing doesn't matter.
            if (save.TryGet(LibraryKey, out Dictionary<string, Entry>? entries) && entries != null)
            {
                foreach (KeyValuePair<string, Entry> pair in entries)
                {
                    if (pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value.Id))
                    {
                        _entries[pair.Value.Id.ToLowerInvariant()] = pair.Value;
                    }
                }
            }

            if (save.TryGet(RedirectsKey, out Dictionary<string, string>? redirects) && redirects != null)
            {
                foreach (KeyValuePair<string, string> pair in redirects)
                {
                    // Rows with a blank side are skipped, as RegisterMergedRedirect would have
                    // refused them.
                    if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
                    _mergedRedirects[pair.Key] = pair.Value;
                }
            }

            // Must run after the redirects are loaded. CheckFiles resolves names through
            // GetMergedName, and without the redirects every merged segment would look missing and
            // be dropped.
            CheckFiles();
            Plugin.Log.LogInfo($"Cassette library loaded {_entries.Count} entries from DawnLib store.");

            // Registered after CheckFiles, so cassettes just dropped for a missing file aren't
            // offered.
            foreach (KeyValuePair<string, Entry> pair in _entries)
            {
                TerminalCassettePlayback.RegisterCassetteId(pair.Value.Id);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to load cassette library: {ex}");
        }
    }

    /// <summary>
    /// Drops saved cassettes whose recording no longer exists, a file taken off
    /// disk between sessions, so the menu doesn't offer tapes that won't play.
    /// </summary>
    private static void CheckFiles()
    {
        // An empty library has nothing to check and nothing to write.
        if (_entries.Count == 0) return;

        try
        {
            string cameraDir = Recorder.GetOutputDirectory();
            // Without the recordings folder nothing can be judged, so no entry is removed.
            if (!Directory.Exists(cameraDir)) return;

            string lobbiesRoot = Path.Combine(cameraDir, "Lobbies");
            string[] lobbyDirs = Directory.Exists(lobbiesRoot)
                ? Directory.GetDirectories(lobbiesRoot)
                : [];

            List<Entry> missing = [];
            int absorbed = 0;
            bool touched = false;
            foreach (Entry entry in _entries.Values)
            {
                // A library saved before the redirect still holds the original
                // name; judge the file that's actually on disk.
                string fileName = GetMergedName(entry.FileName);
                // cameraDir fills the lobby slot here, so the current lobby folder is not among
                // the candidates. The Lobbies subfolders are searched just below instead.
                if (!GetCandidatePaths(fileName, cameraDir).Any(File.Exists))
                {
                    // A file stranded in a lobby folder is moved into the recordings
                    // folder rather than dropped along with its library entry.
                    string strayPath = ClipName.IsSafe(fileName)
                        ? lobbyDirs.Select(dir => Path.Combine(dir, fileName)).FirstOrDefault(File.Exists)
                        : null;
                    // Entries with no Folder, from before it was recorded, count as saved from
                    // this folder and are dropped when missing.
                    if (strayPath == null)
                    {
                        // An entry saved from another folder is kept: its recording may still be there.
                        if (!string.IsNullOrEmpty(entry.Folder) && !string.Equals(entry.Folder, cameraDir, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        missing.Add(entry);
                        continue;
                    }

                    try
                    {
                        File.Move(strayPath, Path.Combine(cameraDir, fileName));
                        absorbed++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Failed to move '" + fileName + "' into the recordings folder: " + ex.Message);
                    }
                }

                // Only entries whose file was found or moved reach this point, and they are
                // stamped with the current folder. A change here alone is still enough to trigger
                // a write below.
                if (!string.Equals(entry.Folder, cameraDir, StringComparison.Ordinal))
                {
                    entry.Folder = cameraDir;
                    touched = true;
                }
            }

            if (absorbed > 0)
            {
                Plugin.Log.LogInfo($"Moved {absorbed} saved recordings out of lobby folders.");
            }

            // When every entry is missing, the folder itself is more likely gone than the files.
            // With 5 of 5 missing nothing is removed; with 4 of 5 missing, those 4 are removed.
            if (missing.Count > 0 && missing.Count == _entries.Count)
            {
                Plugin.Log.LogWarning($"None of the {missing.Count} saved cassettes have a recording in '{cameraDir}'. Keeping them in case the folder moved.");
                return;
            }

            foreach (Entry entry in missing)
            {
                // Ids are lowercased on save and load, so this matches the dictionary key.
                _entries.Remove(entry.Id.ToLowerInvariant());
                Plugin.Log.LogDebug($"Removed saved cassette '{entry.Id}', '{entry.FileName}' is not on disk.");
            }

            if (missing.Count > 0)
            {
                Plugin.Log.LogInfo($"Removed {missing.Count} saved cassettes whose recording is gone.");
            }

            // Writes when entries were removed or only Folder stamps changed.
            if (missing.Count > 0 || touched)
            {
                Flush();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Failed to check saved cassette recordings: " + ex.Message);
        }
    }

    /// <summary>
    /// Small helper for callers that already hold a filename: returns whether
    /// any saved entry references it.
    /// </summary>
    public static bool HasEntryFor(string fileName)
    {
        // Matches the stored name only, not resolved through the merge redirects.
        return _entries.Values.Any(e =>
            string.Equals(e.FileName, fileName, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TrySave(Entry entry)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.Id)) return false;

        // The lowercased Id is both the key and the stored Id, which keeps TryRemove and
        // CheckFiles' removal in step.
        entry.Id = entry.Id.ToLowerInvariant();
        // Always overwritten with the current folder, whatever the caller set.
        entry.Folder = Recorder.GetOutputDirectory();
        // A caller-set time is kept. Only an unset one gets the current UTC time.
        if (entry.SavedAt == default) entry.SavedAt = DateTime.UtcNow;
        // Saving an existing id replaces that entry.
        _entries[entry.Id] = entry;

        Flush();
        TerminalCassettePlayback.RegisterCassetteId(entry.Id);
        return true;
    }

    public static bool TryRemove(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        // Lowercased to match the keys TrySave writes.
        bool removed = _entries.Remove(id.ToLowerInvariant());
        if (removed) Flush();
        return removed;
    }

    public static void Flush()
    {
        try
        {
            // As with the redirects, the store gets a separate dictionary and a failed write is
            // only logged.
            Dictionary<string, Entry> copy = new(_entries, StringComparer.OrdinalIgnoreCase);
            Plugin.Instance.GetPersistentDataContainer().Set(LibraryKey, copy);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to save the cassette library: {ex}");
        }
    }

    /// <summary>The path on this disk a cassette's clip would play from, checked in every candidate folder.</summary>
    public static string FindLocalPath(Entry entry)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.FileName)) return null;
        // Resolved through the redirects first. The first existing candidate wins, so the
        // persistent copy is preferred over lobby, Unsaved and received copies.
        foreach (string candidate in GetCandidatePaths(GetMergedName(entry.FileName)))
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Every place a finished recording can sit: the persistent recordings folder, the lobby
    /// folder, the Unsaved folder, and the Received subfolders of the persistent and Unsaved
    /// folders, including sender-prefixed copies there.
    /// </summary>
    public static IEnumerable<string> GetCandidatePaths(string fileName, string lobbyDir = null)
    {
        // An iterator, so these checks run on the first MoveNext. Callers that stop at the first
        // existing file never reach the directory scans for prefixed copies.
        if (!ClipName.IsSafe(fileName)) yield break;

        // A recording still being written offers no path yet.
        if (Recorder.IsWriting(fileName)) yield break;

        string persistentDir = Recorder.GetOutputDirectory();
        string unsavedDir = Recorder.GetUnsavedOutputDirectory();
        // With no lobby folder given, the current lobby folder is used.
        lobbyDir ??= Recorder.GetLobbyOutputDirectory();

        yield return Path.Combine(persistentDir, fileName);
        yield return Path.Combine(lobbyDir, fileName);
        yield return Path.Combine(unsavedDir, fileName);
        yield return Path.Combine(persistentDir, "Received", fileName);
        yield return Path.Combine(unsavedDir, "Received", fileName);

        // Received copies may carry a sender prefix in front of the clip's name.
        foreach (string prefixed in FindPrefixedCopies(Path.Combine(persistentDir, "Received"), fileName))
        {
            yield return prefixed;
        }

        foreach (string prefixed in FindPrefixedCopies(Path.Combine(unsavedDir, "Received"), fileName))
        {
            yield return prefixed;
        }
    }

    private static IEnumerable<string> FindPrefixedCopies(string receivedDir, string fileName)
    {
        // yield return can't sit inside a try that has a catch, so matches are gathered into an
        // array first.
        string[] matches = [];
        try
        {
            if (Directory.Exists(receivedDir))
            {
                // For "clip.mp4" this matches "sender_clip.mp4", and also names with more
                // underscores in front, such as "a_b_clip.mp4".
                matches = Directory.GetFiles(receivedDir, "*_" + fileName);
            }
        }
        catch
        {
            // An unreadable folder counts as holding no copies.
            matches = [];
        }

        foreach (string match in matches)
        {
            yield return match;
        }
    }

    /// <summary>
    /// Try to move a recording from the lobby or Unsaved folder into the
    /// persistent recordings folder so a saved cassette finds it next
    /// session. Returns whether the recording ended up in the persistent folder.
    /// </summary>
    public static bool TryMoveToSaved(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        string savedPath = Path.Combine(Recorder.GetOutputDirectory(), fileName);
        // Already in the persistent folder: true, and other copies are left where they are.
        if (File.Exists(savedPath)) return true;

        string[] candidates =
        [
            Path.Combine(Recorder.GetLobbyOutputDirectory(), fileName),
            Path.Combine(Recorder.GetUnsavedOutputDirectory(), fileName),
        ];

        // The lobby copy is moved in preference to the Unsaved one. Errors from the move are not
        // caught here and reach the caller.
        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(savedPath));
            File.Move(candidate, savedPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes every copy of a recording this client has, in every candidate folder.
    /// Returns how many files were deleted.
    /// </summary>
    public static int DeleteRecordingFiles(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return 0;

        // The name is combined into folder paths, so a crafted "..\" name could reach outside them.
        if (!ClipName.IsSafe(fileName))
        {
            Plugin.Log.LogWarning("Refused to delete recording by unsafe name.");
            return 0;
        }

        int deleted = 0;

        // The same path can come up twice, for example when the lobby folder is the persistent
        // folder. Each file is checked and counted once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in GetCandidatePaths(fileName))
        {
            if (!seen.Add(candidate)) continue;
            try
            {
                if (!File.Exists(candidate)) continue;
                File.Delete(candidate);
                deleted++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to delete '{candidate}': {ex.Message}");
            }
        }

        return deleted;
    }

    /// <summary>
    /// The file names still in use: cassettes in the scene, pending camera files, persisted
    /// cameras' files and, if asked, the library's entries.
    /// </summary>
    public static HashSet<string> GetReferencedFiles(bool includeLibrary)
    {
        HashSet<string> referenced = new(StringComparer.OrdinalIgnoreCase);

        foreach (CassetteItem item in UnityEngine.Object.FindObjectsOfType<CassetteItem>())
        {
            if (item != null && !string.IsNullOrWhiteSpace(item.FileName)) referenced.Add(item.FileName);
        }

        VideoCameraItem.AddPendingFiles(referenced);
        CameraPersistence.AddFiles(referenced);

        if (includeLibrary)
        {
            foreach (KeyValuePair<string, Entry> pair in _entries)
            {
                if (string.IsNullOrWhiteSpace(pair.Value.FileName)) continue;
                referenced.Add(pair.Value.FileName);
                // Both the stored name and its merged target count, so neither the segment nor the
                // clip that replaced it gets swept.
                referenced.Add(GetMergedName(pair.Value.FileName));
            }
        }

        return referenced;
    }

    /// <summary>
    /// Removes recordings in the lobby folder that nothing references. Skipped when the lobby
    /// folder is the persistent one.
    /// </summary>
    public static int ReconcileLobbyFolder()
    {
        string lobbyDir = Recorder.GetLobbyOutputDirectory();
        if (!Directory.Exists(lobbyDir)) return 0;

        string persistentDir = Recorder.GetOutputDirectory();
        // Sweeping the persistent folder as if it were a lobby folder would delete saved
        // recordings.
        if (SamePath(lobbyDir, persistentDir)) return 0;

        HashSet<string> referenced = GetReferencedFiles(true);

        // Distrust an empty reference set: a sweep on no references at all would
        // delete every lobby clip.
        if (referenced.Count == 0) return 0;

        int deleted = 0;

        try
        {
            foreach (string path in Directory.EnumerateFiles(lobbyDir, "*.mp4", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(path);
                // Matched by bare file name, ignoring case, against the referenced set.
                if (referenced.Contains(name)) continue;

                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Failed to delete orphaned recording '{path}': {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to clear lobby recordings folder: {ex}");
        }

        if (deleted > 0)
        {
            Plugin.Log.LogInfo($"Deleted {deleted} orphaned recordings from the lobby folder.");
        }

        return deleted;
    }

    private static bool SamePath(string left, string right)
    {
        try
        {
            string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that can't be resolved counts as the same, so ReconcileLobbyFolder skips the
            // sweep rather than risk deleting.
            return true;
        }
    }

    /// <summary>
    /// Deletes a client's received copies of a clip once nothing references it anymore, unless
    /// received clips are configured to be kept. Returns how many files were deleted.
    /// </summary>
    public static int PruneReceivedClip(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return 0;
        // Checked before IsFileReferenced, which searches the scene and rebuilds the whole
        // reference set on every call.
        if (VideoCameraConfig.KeepReceivedClips.Value) return 0;
        if (IsFileReferenced(fileName)) return 0;

        int deleted = DeleteReceivedCopies(fileName);
        if (deleted > 0)
        {
            Plugin.Log.LogDebug($"Deleted {deleted} received copies of '{fileName}'.");
        }
        return deleted;
    }

    /// <summary>
    /// Deletes every file in either Received folder that nothing references anymore, unless
    /// received clips are configured to be kept.
    /// </summary>
    public static int PruneAllReceived()
    {
        if (VideoCameraConfig.KeepReceivedClips.Value) return 0;

        HashSet<string> referenced = GetReferencedFiles(true);

        int deleted = 0;
        foreach (string dir in new[] { Recorder.GetOutputDirectory(), Recorder.GetUnsavedOutputDirectory() })
        {
            string received = Path.Combine(dir, "Received");
            if (!Directory.Exists(received)) continue;

            string[] files;
            try
            {
                files = Directory.GetFiles(received, "*.mp4", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (string path in files)
            {
                // Only a "client…_" prefix is stripped: "client3_VideoCamera_a.mp4" is looked up
                // as "VideoCamera_a.mp4". Other prefixed names are compared whole.
                if (referenced.Contains(StripReceivedPrefix(Path.GetFileName(path)))) continue;

                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Failed to delete the received clip '{path}': {ex.Message}");
                }
            }
        }

        if (deleted > 0)
        {
            Plugin.Log.LogInfo($"Deleted {deleted} unreferenced received clips.");
        }
        return deleted;
    }

    private static bool IsFileReferenced(string fileName) => GetReferencedFiles(true).Contains(fileName);

    /// <summary>
    /// A received copy can be the clip itself or "{sender}_{clip}", so every name form the folder
    /// might hold goes.
    /// </summary>
    private static int DeleteReceivedCopies(string fileName)
    {
        int deleted = 0;

        foreach (string dir in new[] { Recorder.GetOutputDirectory(), Recorder.GetUnsavedOutputDirectory() })
        {
            string received = Path.Combine(dir, "Received");
            if (!Directory.Exists(received)) continue;

            // The plain name first, then every sender-prefixed copy in the same folder.
            if (TryDeleteFile(Path.Combine(received, fileName))) deleted++;

            foreach (string prefixed in FindPrefixedCopies(received, fileName))
            {
                if (TryDeleteFile(prefixed)) deleted++;
            }
        }

        return deleted;
    }

    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to delete the received clip '{path}': {ex.Message}");
            return false;
        }
    }

    private static string StripReceivedPrefix(string receivedFileName)
    {
        if (receivedFileName.StartsWith("client", StringComparison.OrdinalIgnoreCase))
        {
            int during = receivedFileName.IndexOf('_');
            // The underscore must come after the start and have something after it. "client_" is
            // left unchanged.
            if (during > 0 && during + 1 < receivedFileName.Length)
            {
                return receivedFileName.Substring(during + 1);
            }
        }
        return receivedFileName;
    }

    /// <summary>
    /// Removes every recording in the Unsaved folder and its subfolders, except clips still
    /// being written. Subfolders emptied by the sweep are removed too, and the folder itself if
    /// nothing is left in it.
    /// </summary>
    public static int CleanupUnsaved()
    {
        if (!VideoCameraConfig.KeepUnsavedPerLobby.Value) return 0;

        string unsavedDir = Recorder.GetUnsavedOutputDirectory();
        if (!Directory.Exists(unsavedDir)) return 0;

        int deleted = 0;
        int failed = 0;
        try
        {
            foreach (string path in Directory.EnumerateFiles(unsavedDir, "*.mp4", SearchOption.AllDirectories))
            {
                // A clip still being written lives in Unsaved too; deleting it would break the write.
                if (Recorder.IsWriting(Path.GetFileName(path))) continue;

                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Plugin.Log.LogWarning($"Failed to delete the unsaved recording '{path}': {ex.Message}");
                }
            }

            // Remove emptied leaf first, ordered by depth so a directory goes only after
            // whatever sits inside it.
            foreach (string dir in Directory.EnumerateDirectories(unsavedDir, "*", SearchOption.AllDirectories)
                                            .OrderByDescending(static p => p.Length))
            {
                try
                {
                    // Only empty folders go. A folder still holding a clip that is being written,
                    // or one that failed to delete, stays.
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch
                {
                }
            }

            // Drop the now-empty root if nothing else lives inside it.
            try
            {
                if (!Directory.EnumerateFileSystemEntries(unsavedDir).Any())
                {
                    Directory.Delete(unsavedDir);
                }
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to clear the unsaved recordings folder: {ex}");
        }

        // Also logs when nothing was deleted but some deletions failed. The return value counts
        // deletions only.
        if (deleted > 0 || failed > 0)
        {
            Plugin.Log.LogInfo($"Deleted {deleted} unsaved recordings, {failed} could not be removed.");
        }
        return deleted;
    }

    /// <summary>
    /// Removes the .part files a recording left behind when it never finished.
    ///
    /// Matches the exact names the recorder writes rather than every .part in the tree.
    /// </summary>
    public static int CleanupPartFiles(string reason)
    {
        string persistentDir = Recorder.GetOutputDirectory();
        if (!Directory.Exists(persistentDir)) return 0;

        // Every folder a recording may be written to, plus each lobby folder below.
        List<string> folders = [persistentDir,
                                Path.Combine(persistentDir, Constants.Recording.UnsavedFolderName),
                                Path.Combine(persistentDir, "Received")];

        int deleted = 0;

        try
        {
            string lobbiesDir = Path.Combine(persistentDir, "Lobbies");
            if (Directory.Exists(lobbiesDir))
            {
                folders.AddRange(Directory.GetDirectories(lobbiesDir));
            }

            foreach (string dir in folders)
            {
                if (!Directory.Exists(dir)) continue;
                // Top level of each folder only. The pattern then narrows it to names the
                // recorders write.
                foreach (string path in Directory.EnumerateFiles(dir, "*.mp4.part", SearchOption.TopDirectoryOnly))
                {
                    if (!PartName.IsMatch(Path.GetFileName(path))) continue;
                    try { File.Delete(path); deleted++; }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogDebug($"Failed to delete the leftover file '{Path.GetFileName(path)}': {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug($"Failed to sweep leftover part files: {ex.Message}");
        }

        if (deleted > 0)
        {
            Plugin.Log.LogDebug($"Removed {deleted} leftover part files on {reason}.");
        }

        return deleted;
    }

    // Names the recorders actually produce, left behind by a rename that never landed.
    private static readonly System.Text.RegularExpressions.Regex PartName =
        new(@"^(client\d+_)?VideoCamera_.+\.mp4\.part$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
