/*
 * Merges a chain of recorded segments into one film once every segment file is on disk, then
 * points the closing cassette at it, or reverts that cassette to its own segment if the merge
 * fails. StitchWhenReady polls FindSegmentPath, runs up to three concat attempts, then registers
 * redirects, saves a library entry, re-points the cassette on the server and deletes segment files
 * nothing references. TrackStitch wraps that coroutine so failures are logged and the pending
 * merge is cleared. Camera state saves to an integer handle and is restored later through _loaded
 * and ApplyLoaded. Render callbacks and a temporary selfie pose complete the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using GameNetcodeStuff;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        /// <summary>
        /// Advances the inner enumerator by hand because C# does not allow yield return inside a
        /// try that has a catch clause. An exception thrown in MoveNext therefore ends the merge
        /// cleanly instead of escaping the coroutine.
        /// </summary>
        private IEnumerator TrackStitch(string mergedFileName, IEnumerator stitch)
        {
            // Records this camera as the owner of the running stitch, keyed by its enumerator; the
            // entry is removed when the stitch ends.
            _stitching[stitch] = this;
            while (true)
            {
                bool more;
                try { more = stitch.MoveNext(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Merging film failed: {ex}");
                    more = false;
                }

                // Reached both on normal completion and after a logged exception, so the tracking
                // entry and the pending merge mark are always cleared.
                if (!more)
                {
                    _stitching.Remove(stitch);
                    CassetteLibrary.ClearPendingMerge(mergedFileName);
                    yield break;
                }

                // Passes the inner yield (WaitForSeconds, WaitUntil) through unchanged so Unity
                // still honours the waits.
                yield return stitch.Current;
            }
        }

        /// <summary>
        /// Finds breakdown rows for a file. It tries a spawned cassette holding that file first,
        /// then the camera's own pending cassette, matching names case-insensitively. It returns
        /// null when neither matches.
        /// </summary>
        private List<EnemyBountyTracker.EnemyRow> GetHeldRows(string fileName)
        {
            CassetteItem cassette = CassetteItem.FindByFile(fileName);
            if (cassette != null)
                return EnemyBountyTracker.Parse(cassette.BreakdownRaw, true);

            if (_serverHasPendingCassette && string.Equals(_serverPendingFileName, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return EnemyBountyTracker.Parse(_serverPendingBreakdown, true);
            }

            return null;
        }

        /// <summary>
        /// Splits a payload of '|'-separated "owner:file" tokens, keeping their order. Only the
        /// first colon splits, so a file name may itself contain colons. For
        /// "3:a.mp4|x:b.mp4|:c.mp4|5:" only (3, "a.mp4") survives: "x" fails to parse, ":c.mp4" has
        /// its colon at index 0, and "5:" has an empty file. A null or empty payload gives an empty
        /// list.
        /// </summary>
        private static List<SegmentRef> ParseSegments(string payload)
        {
            var list = new List<SegmentRef>();
            if (string.IsNullOrEmpty(payload)) return list;

            foreach (string token in payload.Split('|'))
            {
                int colon = token.IndexOf(':');
                if (colon <= 0) continue;
                if (!ulong.TryParse(token.AsSpan(0, colon), out ulong owner)) continue;

                string file = token.Substring(colon + 1);
                if (file.Length > 0) list.Add(new SegmentRef(owner, file));
            }
            return list;
        }

        /// <summary>
        /// Runs in two phases. First it waits, checking once a second, until every segment resolves
        /// to a local path. Then it stitches, attempts the merge up to three times, and publishes
        /// the result.
        /// </summary>
        private IEnumerator StitchWhenReady(string mergedFileName, List<SegmentRef> segs, int combinedValue, float totalDuration, string closingFileName)
        {
            var wait = new WaitForSeconds(1f);
            float lastProgressTime = Time.realtimeSinceStartup;
            int lastProgress = -1;
            int lastResolved = -1;
            while (true)
            {
                bool allReady = true;
                int resolved = 0;
                foreach (SegmentRef seg in segs)
                {
                    if (FindSegmentPath(seg.Owner, seg.File) == null) allReady = false;
                    else resolved++;
                }
                if (allReady) break;

                // Sums the bytes received so far across all segments that the broadcaster is still
                // receiving; this sum is used only to detect progress.
                int receivedBytes = 0;
                bool anyIncoming = false;
                ClipBroadcaster broadcaster = ClipBroadcaster.Instance;
                if (broadcaster != null)
                {
                    foreach (SegmentRef seg in segs)
                    {
                        if (broadcaster.TryGetIncomingProgress(seg.File, out int got, out int _))
                        {
                            anyIncoming = true;
                            receivedBytes += got;
                        }
                    }
                }

                // Any change in received bytes or in resolved segments resets the silence clock,
                // so a transfer that is slow but still moving never times out.
                if (receivedBytes != lastProgress || resolved != lastResolved)
                {
                    lastProgress = receivedBytes;
                    lastResolved = resolved;
                    lastProgressTime = Time.realtimeSinceStartup;
                }

                float silence = Time.realtimeSinceStartup - lastProgressTime;
                // Gives up only when no segment is being received at all and nothing has changed
                // for longer than StitchSilenceTimeout. While any transfer is still listed as
                // incoming, the loop keeps waiting however long it has been silent.
                if (!anyIncoming && silence > StitchSilenceTimeout)
                {
                    string missing = string.Join(", ", segs.Where(s => FindSegmentPath(s.Owner, s.File) == null).Select(s => $"client{s.Owner}:'{s.File}'"));
                    Plugin.Log.LogError($"Gave up merging film after {silence:F0}s with no progress, still missing {missing}.");
                    // Only the server reverts the closing cassette's value; on clients the
                    // coroutine simply ends.
                    if (IsServer) ServerMarkChainUnmerged(mergedFileName, closingFileName);
                    yield break;
                }

                yield return wait;
            }

            string dir = Recorder.GetLobbyOutputDirectory();
            string outPath = Path.Combine(dir, mergedFileName);
            bool ok = false;
            bool noSpace = false;
            bool damaged = false;
            for (int attempt = 1; attempt <= 3 && !ok; attempt++)
            {
                // Paths are resolved again on every attempt. If one has vanished, that attempt
                // counts as a failure without stitching and goes on to the retry.
                var paths = new List<string>(segs.Count);
                bool all = true;
                foreach (SegmentRef seg in segs)
                {
                    string p = FindSegmentPath(seg.Owner, seg.File);
                    if (p == null) { all = false; break; }
                    paths.Add(p);
                }

                if (all)
                {
                    Plugin.Log.LogDebug($"All {segs.Count} segments are here, merging into '{mergedFileName}', attempt {attempt}/{3}.");
                    bool allSameOwner = true;
                    for (int i = 1; i < segs.Count; i++)
                        if (segs[i].Owner != segs[0].Owner) { allSameOwner = false; break; }

                    Task<RecordingStitcher.StitchResult> stitchTask = RecordingStitcher.ConcatAsync(paths, outPath, allSameOwner);
                    // Tracks the running concat task and its owning camera for as long as this
                    // coroutine waits on it.
                    _mergeJobs[stitchTask] = this;
                    yield return new WaitUntil(() => stitchTask.IsCompleted);
                    _mergeJobs.Remove(stitchTask);
                    // A faulted or cancelled task is treated the same as a Failed result.
                    RecordingStitcher.StitchResult result = stitchTask.Status == TaskStatus.RanToCompletion
                        ? stitchTask.Result
                        : RecordingStitcher.StitchResult.Failed;
                    ok = result == RecordingStitcher.StitchResult.Ok;
                    noSpace = result == RecordingStitcher.StitchResult.NoSpace;
                    damaged = result == RecordingStitcher.StitchResult.Damaged;
                }

                // NoSpace and Damaged end the retries at once. Only other failures, including a
                // missing path, wait 1.5 s and try again.
                if (noSpace || damaged) break;

                if (!ok && attempt < 3)
                {
                    Plugin.Log.LogWarning($"Merge attempt {attempt}/{3} for '{mergedFileName}' failed, retrying.");
                    yield return new WaitForSeconds(1.5f);
                }
            }

            if (!ok)
            {
                if (noSpace)
                    Plugin.Log.LogError($"Gave up merging film '{mergedFileName}', drive is full.");
                else if (damaged)
                    Plugin.Log.LogError($"Gave up merging film '{mergedFileName}', segment is missing footage.");
                else
                    Plugin.Log.LogError($"Failed to merge film '{mergedFileName}' after {3} attempts.");
                if (IsServer) ServerMarkChainUnmerged(mergedFileName, closingFileName);
                yield break;
            }

            // Reports the output size in MiB; for example, 5,242,880 bytes logs as 5.0 MB.
            double mb = new FileInfo(outPath).Length / (1024.0 * 1024.0);
            Plugin.Log.LogInfo($"Merged {segs.Count} segments into '{mergedFileName}', {mb:F1} MB.");

            // Maps each segment's file name to the merged film so lookups by the old name find the
            // new one.
            foreach (SegmentRef seg in segs)
                CassetteLibrary.RegisterMergedRedirect(seg.File, mergedFileName);

            RegisterMergedCassette(mergedFileName, combinedValue, totalDuration);

            // Dropping the held closing record first means a later ServerMarkChainUnmerged for
            // this merged file does nothing.
            if (IsServer)
            {
                _serverClosingByJob.Remove(mergedFileName);
                ServerRepointCassette(closingFileName, mergedFileName, combinedValue, totalDuration);
            }

            // Segment files are deleted only after the redirects and the library entry exist.
            CleanupChainSegmentFiles(segs, mergedFileName);
        }

        /// <summary>
        /// Applies the whole chain's value, duration and breakdown to the cassette whose file is
        /// closingFileName, keeping its file name. A spawned CassetteItem is tried first and only
        /// the first match changes; otherwise the camera's pending cassette is used, with its value
        /// floored at 1 and clients' decor refreshed by RPC. If nothing matches, it only logs a
        /// warning.
        /// </summary>
        private void ServerSetChainValue(string closingFileName, int combinedValue, float totalDuration, string mergedBreakdown)
        {
            if (!IsServer || string.IsNullOrEmpty(closingFileName)) return;

            CassetteItem[] cassettes = FindObjectsOfType<CassetteItem>();
            foreach (CassetteItem c in cassettes)
            {
                if (c == null || !string.Equals(c.FileName, closingFileName, StringComparison.OrdinalIgnoreCase)) continue;
                c.ServerSetMetadata(c.CassetteId, c.FileName, c.Timestamp, totalDuration, combinedValue, mergedBreakdown, c.IsEncoding);
                Plugin.Log.LogDebug($"Cassette '{c.CassetteId.ToUpperInvariant()}' is now worth ${combinedValue} for whole chain.");
                return;
            }

            if (string.Equals(_serverPendingFileName, closingFileName, StringComparison.OrdinalIgnoreCase))
            {
                _serverPendingValue = Mathf.Max(1, combinedValue);
                _serverPendingDuration = totalDuration;
                _serverPendingBreakdown = mergedBreakdown;
                UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
                Plugin.Log.LogDebug($"Cassette in camera is now worth ${combinedValue} for whole chain.");
                return;
            }

            Plugin.Log.LogWarning($"No cassette matched '{closingFileName}' so chain value was not applied.");
        }

        /// <summary>
        /// Reverts the closing cassette to the value, duration and breakdown held for this merge
        /// job, after telling every client to drop the merged film. It acts only once per merged
        /// file: with no held entry, it returns without doing anything.
        /// </summary>
        private void ServerMarkChainUnmerged(string mergedFileName, string closingFileName)
        {
            if (!IsServer || string.IsNullOrEmpty(closingFileName)) return;
            if (!_serverClosingByJob.TryGetValue(mergedFileName, out var held)) return;
            _serverClosingByJob.Remove(mergedFileName);

            DropMergedFilmClientRpc(mergedFileName);

            // The reverted value is floored at 1, so a held value of 0 becomes 1.
            int ownValue = Mathf.Max(1, held.Value);
            float ownDuration = held.Duration;
            CassetteItem[] cassettes = FindObjectsOfType<CassetteItem>();
            foreach (CassetteItem c in cassettes)
            {
                if (c == null || !string.Equals(c.FileName, closingFileName, StringComparison.OrdinalIgnoreCase)) continue;
                c.ServerSetMetadata(c.CassetteId, c.FileName, c.Timestamp, ownDuration, ownValue, held.Breakdown, c.IsEncoding);
                Plugin.Log.LogWarning($"Film could not be merged so cassette '{c.CassetteId.ToUpperInvariant()}' carries only its own segment, worth ${ownValue}.");
                return;
            }

            if (string.Equals(_serverPendingFileName, closingFileName, StringComparison.OrdinalIgnoreCase))
            {
                _serverPendingValue = ownValue;
                _serverPendingDuration = ownDuration;
                _serverPendingBreakdown = held.Breakdown;
                UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
                Plugin.Log.LogWarning($"Film could not be merged so cassette in camera carries only its own segment, worth ${ownValue}.");
                return;
            }

            Plugin.Log.LogWarning($"Film could not be merged and no cassette matched '{closingFileName}' to correct.");
        }

        /// <summary>
        /// Switches the closing cassette's file name to the merged film and sets the chain's value
        /// and duration. A spawned cassette keeps its existing breakdown. The pending cassette in
        /// the camera keeps _serverPendingBreakdown and has its value floored at 1.
        /// </summary>
        private void ServerRepointCassette(string closingFileName, string mergedFileName, int combinedValue, float totalDuration)
        {
            if (!IsServer || string.IsNullOrEmpty(closingFileName)) return;

            CassetteItem[] cassettes = FindObjectsOfType<CassetteItem>();
            foreach (CassetteItem c in cassettes)
            {
                if (c == null || !string.Equals(c.FileName, closingFileName, StringComparison.OrdinalIgnoreCase)) continue;
                c.ServerSetMetadata(c.CassetteId, mergedFileName, c.Timestamp, totalDuration, combinedValue, c.BreakdownRaw, c.IsEncoding);
                Plugin.Log.LogDebug($"Re-pointed cassette '{c.CassetteId.ToUpperInvariant()}' to merged film '{mergedFileName}', worth ${combinedValue} over {totalDuration:0}s.");
                return;
            }

            if (string.Equals(_serverPendingFileName, closingFileName, StringComparison.OrdinalIgnoreCase))
            {
                _serverPendingFileName = mergedFileName;
                _serverPendingValue = Mathf.Max(1, combinedValue);
                _serverPendingDuration = totalDuration;
                UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
                Plugin.Log.LogDebug($"Re-pointed cassette still in camera to merged film '{mergedFileName}'.");
                return;
            }

            Plugin.Log.LogWarning($"No cassette matched '{closingFileName}' so merged film was not re-pointed.");
        }

        /// <summary>
        /// Saves a library entry for the merged film. Its id is derived from the file name, its
        /// timestamp is local time to the minute, its breakdown is empty, and its scrap value is
        /// floored at 0 rather than 1. This runs on every peer that completes the merge, not only
        /// the server.
        /// </summary>
        private void RegisterMergedCassette(string mergedFileName, int combinedValue, float totalDuration)
        {
            string id = CassetteIdGenerator.GenerateId(mergedFileName);
            var entry = new CassetteLibrary.Entry
            {
                Id = id,
                FileName = mergedFileName,
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Duration = totalDuration,
                ScrapValue = Mathf.Max(0, combinedValue),
                Breakdown = string.Empty,
                SavedAt = DateTime.UtcNow,
            };

            CassetteLibrary.TrySave(entry);
            Plugin.Log.LogInfo($"Merged recording saved to library as {id.ToUpperInvariant()}, worth ${entry.ScrapValue} over {totalDuration:0}s.");
        }

        /// <summary>
        /// Deletes the files of each segment except the merged file itself and any file the library
        /// still references. Files playing on the terminal are queued in _skippedSegments for
        /// RetrySegmentCleanup.
        /// </summary>
        private static void CleanupChainSegmentFiles(List<SegmentRef> segs, string mergedFileName)
        {
            HashSet<string> referenced = CassetteLibrary.GetReferencedFiles(false);
            foreach (SegmentRef seg in segs)
            {
                if (string.Equals(seg.File, mergedFileName, StringComparison.OrdinalIgnoreCase)) continue;
                if (referenced.Contains(seg.File)) continue;
                if (TerminalCassettePlayback.IsFileInUse(seg.File))
                {
                    _skippedSegments.Add(seg.File);
                    continue;
                }

                int removed = CassetteLibrary.DeleteRecordingFiles(seg.File);
                if (removed > 0) Plugin.Log.LogInfo($"Removed {removed} redundant segment files for '{seg.File}' (now merged into '{mergedFileName}').");
            }
        }

        /// <summary>
        /// Deletes queued segments whose playback has stopped. It iterates a copy because entries
        /// are removed from the set during the loop.
        /// </summary>
        internal static void RetrySegmentCleanup()
        {
            if (_skippedSegments.Count == 0) return;

            HashSet<string> referenced = CassetteLibrary.GetReferencedFiles(false);
            foreach (string fileName in _skippedSegments.ToList())
            {
                // A file still playing stays queued for the next call.
                if (TerminalCassettePlayback.IsFileInUse(fileName)) continue;
                // The file leaves the queue even when it turns out to be referenced, so referenced
                // files are forgotten rather than deleted.
                _skippedSegments.Remove(fileName);
                if (referenced.Contains(fileName)) continue;

                int removed = CassetteLibrary.DeleteRecordingFiles(fileName);
                if (removed > 0) Plugin.Log.LogDebug($"Removed {removed} segment files for '{fileName}' after playback stopped.");
            }
        }

        [ClientRpc]
        private void DropMergedFilmClientRpc(string mergedFileName)
        {
            // Runs on each client, removing the merged film that the server has abandoned.
            CassetteLibrary.DropMergedFilm(mergedFileName);
        }

        /// <summary>
        /// Files owned by the local client are searched for in the lobby output, then the main
        /// output, then the unsaved directory. Other owners' files are expected under Received with
        /// a client prefix; for example, owner 2 and "a.mp4" give Received/client2_a.mp4. It
        /// returns null when nothing exists.
        /// </summary>
        private static string FindSegmentPath(ulong owner, string fileName)
        {
            ulong local = NetworkManager.Singleton.LocalClientId;
            if (owner == local)
            {
                string lobby = Path.Combine(Recorder.GetLobbyOutputDirectory(), fileName);
                if (File.Exists(lobby)) return lobby;

                string shutdown = Path.Combine(Recorder.GetOutputDirectory(), fileName);
                if (File.Exists(shutdown)) return shutdown;

                string unsaved = Path.Combine(Recorder.GetUnsavedOutputDirectory(), fileName);
                if (File.Exists(unsaved)) return unsaved;
                return null;
            }

            string path = Path.Combine(Recorder.GetOutputDirectory(), "Received", $"client{owner}_{fileName}");
            if (!File.Exists(path)) return null;
            return path;
        }

        private void UpdateFilmingVisuals()
        {
            // Acts only when the replicated recording flag changes, so visuals and tooltips
            // refresh once per transition.
            bool recording = _recordingState.Value;
            if (recording == _lastRecordingVisual) return;
            _lastRecordingVisual = recording;

            ApplyRecordingVisuals(recording);
            RefreshTooltips();
        }

        /// <summary>
        /// Checks in priority order: recording switched off, then no camera or render target, then
        /// the encoder being ready; a not-ready encoder reports Unavailable if locating it gave up,
        /// otherwise Preparing.
        /// </summary>
        private static RecordingBlock GetRecordingBlock(Camera camera)
        {
            if (!VideoCameraConfig.RecordingEnabled.Value) return RecordingBlock.Disabled;
            if (camera == null || camera.targetTexture == null) return RecordingBlock.NoCamera;
            if (FfmpegLocator.IsReady) return RecordingBlock.None;
            return FfmpegLocator.GaveUp ? RecordingBlock.Unavailable : RecordingBlock.Preparing;
        }

        private void ShowRecordingBlockTip(RecordingBlock block)
        {
            // Each block is shown once until the block changes or ResetRecordingBlockTip clears
            // it, and only to a living holder who owns that player.
            if (block == RecordingBlock.None || block == _blockTipShown) return;
            if (playerHeldBy == null || !playerHeldBy.IsOwner || playerHeldBy.isPlayerDead) return;

            HUDManager hud = HUDManager.Instance;
            _blockTipShown = block;

            switch (block)
            {
                case RecordingBlock.Preparing:
                    hud.DisplayTip("Standby", "Recorder is still preparing. Filming will be available shortly.",
                        false, false, "LC_Tip1");
                    break;

                case RecordingBlock.Unavailable:
                    hud.DisplayTip("Recorder offline",
                        "Recording hardware could not be prepared. Restart the game to restore filming.",
                        true, false, "LC_Tip1");
                    break;

                case RecordingBlock.Disabled:
                    hud.DisplayTip("Recorder offline", "Recording is switched off in this machines configuration.",
                        true, false, "LC_Tip1");
                    break;

                // Covers NoCamera and any other block not listed.
                default:
                    hud.DisplayTip("Recording failed!", "Camera could not begin a tape. Nothing is being filmed.",
                        true, false, "LC_Tip1");
                    break;
            }
        }

        internal void ResetRecordingBlockTip()
        {
            _blockTipShown = RecordingBlock.None;
        }

/// <summary>
/// Returns the handle stored in the game's save, with 0 meaning nothing is saved; only the server
/// writes state. A handle is allocated only once the state differs from the defaults. After that it
/// is reused and the state is stored even if it has returned to default. Any exception yields 0.
/// </summary>
public override int GetItemDataToSave()
{
    try
    {
        if (!IsServer || !CameraPersistence.IsAvailable)
        {
            return 0;
        }

        CameraSaveData data = CreateSaveData();
        if (SaveHandle == 0)
        {
            if (data.IsDefault())
            {
                return 0;
            }

            SaveHandle = CassettePersistence.AllocateHandle();
            if (SaveHandle == 0)
            {
                return 0;
            }
        }

        CameraPersistence.Store(SaveHandle, data);
        return SaveHandle;
    }
    catch (Exception ex)
    {
        Plugin.Log.LogError($"Failed to save camera state: {ex}");
        return 0;
    }
}

public override void LoadItemSaveData(int saveData)
{
    // Ignores non-positive handles and any camera already spawned. It only stages the data in
    // _loaded; ApplyLoaded applies it later on the server.
    if (saveData <= 0 || IsSpawned)
    {
        return;
    }

    SaveHandle = saveData;
    try
    {
        _loaded = LoadSaved(saveData);
    }
    catch (Exception ex)
    {
        _loaded = null;
        Plugin.Log.LogError($"Failed to load camera state for handle {saveData}: {ex}");
    }
}

/// <summary>
/// Warns at most once per StartOfRound instance when persistence is unavailable. It returns null
/// both then and when the handle has no data.
/// </summary>
private static CameraSaveData LoadSaved(int handle)
{
    if (!CameraPersistence.IsAvailable)
    {
        if (_warnedRound != StartOfRound.Instance)
        {
            _warnedRound = StartOfRound.Instance;
            Plugin.Log.LogWarning($"Camera saves are not available, so camera handle {handle} starts fresh.");
        }

        return null;
    }

    if (CameraPersistence.TryLoad(handle, out CameraSaveData data))
    {
        return data;
    }

    Plugin.Log.LogDebug($"No saved state for camera handle {handle}, so it starts fresh.");
    return null;
}

/// <summary>
/// Copies the pending tape only when it has a file name. Each stored chain segment becomes a part,
/// and TapeTime sums their durations, so 30 and 45.5 give 75.5. Priced records whether a breakdown
/// was null, since null is saved as an empty string. The lobby stamp is written only when parts
/// exist.
/// </summary>
private CameraSaveData CreateSaveData()
{
    CameraSaveData data = new CameraSaveData
    {
        Charge = GetSavedCharge(),
        CrackFront = _crackStageFront.Value,
        CrackBack = _crackStageBack.Value,
        CrackStar = _crackStarMask.Value,
    };

    if (_serverHasPendingCassette && _serverPendingFileName.Length > 0)
    {
        data.HasTape = true;
        data.TapeId = _serverPendingCassetteId;
        data.TapeFileName = _serverPendingFileName;
        data.TapeTimestamp = _serverPendingTimestamp;
        data.TapeDuration = _serverPendingDuration;
        data.TapeValue = _serverPendingValue;
        data.TapeBreakdown = _serverPendingBreakdown;
    }

    if (HasStoredTape())
    {
        foreach (ChainSegment segment in _serverStored)
        {
            data.Parts.Add(new CameraTapePart
            {
                Owner = (long)segment.OwnerClientId,
                File = segment.FileName,
                Duration = segment.Duration,
                Value = segment.Value,
                Breakdown = segment.Breakdown ?? string.Empty,
                Priced = segment.Breakdown != null,
            });
            data.TapeTime += segment.Duration;
        }

        data.Lobby = CameraPersistence.GetLobbyStamp();
    }

    return data.Normalized();
}

/// <summary>
/// Gives full charge (1) when no battery applies, the real charge when there is one, and 0 once it
/// is empty.
/// </summary>
private float GetSavedCharge()
{
    if (itemProperties == null || !itemProperties.requiresBattery || insertedBattery == null)
    {
        return 1f;
    }

    if (!insertedBattery.empty)
    {
        return insertedBattery.charge;
    }

    return 0f;
}

private void ApplyLoaded()
{
    // Clearing _loaded before applying means the data is used at most once, even if applying it
    // throws.
    CameraSaveData data = _loaded;
    _loaded = null;
    if (data == null || !IsServer)
    {
        return;
    }

    try
    {
        ApplySaved(data);
        Plugin.Log.LogDebug($"Restored camera {NetworkObjectId} from handle {SaveHandle}.");
    }
    catch (Exception ex)
    {
        Plugin.Log.LogError($"Failed to restore camera {NetworkObjectId} from handle {SaveHandle}: {ex}");
    }
}

private void ApplySaved(CameraSaveData data)
{
    if (data.HasTape)
    {
        _serverHasPendingCassette = true;
        _serverPendingCassetteId = data.TapeId;
        _serverPendingFileName = data.TapeFileName;
        _serverPendingTimestamp = data.TapeTimestamp;
        // Restored duration and value pass through CassetteLimits, and the value is floored at 1
        // before clamping. The tape is marked not encoding, with owner 0.
        _serverPendingDuration = CassetteLimits.ClampDuration(data.TapeDuration, OwnerClientId);
        _serverPendingValue = CassetteLimits.ClampStoredValue(Mathf.Max(1, data.TapeValue));
        _serverPendingBreakdown = data.TapeBreakdown;
        _serverPendingEncoding = false;
        _serverPendingOwner = 0UL;
        _hasPendingCassette.Value = true;

        // Stored chain parts are restored only together with a pending tape.
        ApplyStoredParts(data);
    }

    if (itemProperties != null && itemProperties.requiresBattery && insertedBattery != null)
    {
        // Charges at or below 0.001 are treated as an empty battery.
        bool empty = data.Charge <= 0.001f;
        insertedBattery.charge = empty ? 0f : data.Charge;
        insertedBattery.empty = empty;
        TrySetBatteryLevel(GetBatteryLevel());
    }

    _crackStageFront.Value = data.CrackFront;
    _crackStageBack.Value = data.CrackBack;
    _crackStarMask.Value = data.CrackStar;
}

/// <summary>
/// Rebuilds the stored chain from the saved parts. If the lobby stamp differs and any part has a
/// non-zero owner, the whole chain is dropped and the list stays empty. Parts with owner 0 alone
/// carry over into a new lobby.
/// </summary>
private void ApplyStoredParts(CameraSaveData data)
{
    _serverStored.Clear();
    if (data.Parts.Count == 0)
    {
        return;
    }

    bool sameLobby = data.Lobby == CameraPersistence.GetLobbyStamp();
    foreach (CameraTapePart part in data.Parts)
    {
        if (!sameLobby && part.Owner != 0)
        {
            Plugin.Log.LogDebug($"Camera {NetworkObjectId} keeps its tape but will not continue it, a client recorded part of it in another lobby.");
            return;
        }
    }

    // Every restored segment gets the same restore time.
    float now = Time.realtimeSinceStartup;
    foreach (CameraTapePart part in data.Parts)
    {
        _serverStored.Add(new ChainSegment(
            (ulong)part.Owner, part.File, true, part.Duration, part.Value,
            part.Priced ? part.Breakdown : null, now));
    }

    // The tape clock is restored only when positive, and only when the parts above were kept.
    if (data.TapeTime > 0f)
    {
        _tapeClockBase.Value = data.TapeTime;
    }
}

/// <summary>
/// Adds the file names of every spawned camera's stored segments and pending cassette to the set;
/// duplicates collapse.
/// </summary>
internal static void AddPendingFiles(HashSet<string> into)
{
    foreach (VideoCameraItem camera in Spawned)
    {
        if (camera == null)
        {
            continue;
        }

        foreach (ChainSegment segment in camera._serverStored)
        {
            into.Add(segment.FileName);
        }

        if (camera._serverHasPendingCassette && camera._serverPendingFileName.Length > 0)
        {
            into.Add(camera._serverPendingFileName);
        }
    }
}

private void SyncPendingTint()
{
    // The server applies decor from its own pending fields. A client asks the server, and only
    // when the replicated flag says a tape is held.
    if (IsServer)
    {
        if (_serverHasPendingCassette)
        {
            ApplyWalletDecor(true, _serverPendingCassetteId, _serverPendingValue);
        }

        return;
    }

    if (_hasPendingCassette.Value)
    {
        RequestPendingServerRpc();
    }
}

        /// <summary>
        /// Render pipeline callbacks fire for every camera, so only this item's camera turns its
        /// night-vision lights on for the duration of its render.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext _, Camera cam)
        {
            if (cam == null) return;
            if (cam != _camera) return;
            SetNightVisionLights(true);
        }

        private void OnEndCameraRendering(ScriptableRenderContext _, Camera cam)
        {
            if (cam == null) return;
            if (cam != _camera) return;

            SetNightVisionLights(false);

            // Lights are switched off for this camera either way, but the overlays draw only when
            // it is the active camera.
            if (cam != ActiveCamera) return;

            SampleRawFeedAmbient();
            DrawAutoFocusBlur();
            DrawExposureAdaptation();
            DrawNightVision();

            if (_occlusionProximity > 0.001f)
            {
                DrawOcclusionOverlay(_occlusionProximity);
                // Night-vision history is cleared only when the view is almost fully blocked (at
                // least 0.99) while night vision was drawing.
                if (_nvWasDrawing && _occlusionProximity >= 0.99f)
                    ClearNightVisionHistory();
            }

            DrawVeilingGlare();
            DrawCamcorderLook();
            DrawGlassDamage();
        }

        private bool IsLocalWebcam()
        {
            return _cameraMode.Value
                && playerHeldBy != null
                && playerHeldBy == StartOfRound.Instance.localPlayerController;
        }

        /// <summary>
        /// For the local webcam holder, moves the item to the server item holder's pose with the
        /// item's offsets and returns the previous pose for RestoreSelfiePose. A default pose has
        /// Moved false, so restoring it does nothing.
        /// </summary>
        private SelfiePose MoveToHand()
        {
            if (!IsLocalWebcam()) return default;

            Transform holder = playerHeldBy.serverItemHolder;
            if (holder == null || itemProperties == null || !IsHoldPoseReady(playerHeldBy)) return default;

            Vector3 target = holder.position + holder.rotation * itemProperties.positionOffset;
            const float maxShift = 3f;
            // Skips the move when the target is more than 3 units away, comparing squared
            // distances against 9.
            if ((target - transform.position).sqrMagnitude > maxShift * maxShift) return default;

            var pose = new SelfiePose
            {
                Moved = true,
                Position = transform.position,
                Rotation = transform.rotation
            };
            transform.SetPositionAndRotation(target, holder.rotation * Quaternion.Euler(itemProperties.rotationOffset));
            return pose;
        }

        private void RestoreSelfiePose(SelfiePose pose)
        {
            if (pose.Moved) transform.SetPositionAndRotation(pose.Position, pose.Rotation);
        }
    }
}
