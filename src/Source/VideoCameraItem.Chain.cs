using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
	private void FinalizeSession(string reason)
	{
		// Only a camera with an active recorder has a session to end.
		if (_recorder is null || !_recorder.IsActive) return;
		if (_recordingState.Value)
		{
			// The recording flag is still up, so ask for the stop instead of stopping locally.
			RequestStopRecording();
			return;
		}
		TryStopRecording(handoff: false);
	}

	internal void FinalizeOnDayEnd()
	{
		// The dead-man path goes first, since it ends a recording whose normal finalize never ran.
		if (_deadManActive)
		{
			if (_recordingState.Value) RequestStopRecording();
			else EndDeadManSession();
			return;
		}
		if (_recorder is null || !_recorder.IsActive) return;
		// A camera still held keeps recording through the day end.
		if (playerHeldBy != null) return;
		if (SurvivesEndOfRound()) return;
		// Nothing past this point continues the recording, so it ends as a handoff.
		_recorder.MarkHandoff();
		FinalizeSession("day-end");
	}

	/// <summary>
	/// Whether the camera keeps recording past the end of the round. A deactivated camera, or
	/// scrap when every player died, stops. Otherwise it keeps going while held or in the ship.
	/// </summary>
	private bool SurvivesEndOfRound()
	{
		if (deactivated) return false;
		if (StartOfRound.Instance.allPlayersDead && itemProperties != null && itemProperties.isScrap)
			return false;
		return isHeld || isInShipRoom;
	}

	/// <summary>
	/// Ends a recording that the normal finalize never reached, on the machine that was
	/// recording it.
	/// </summary>
	private void EndDeadManSession()
	{
		// Cleared before the recorder check so the session is never ended twice.
		_deadManActive = false;
		if (_recorder is null || !_recorder.IsActive) return;
		Recorder recorder = _recorder;
		StashTracker(recorder);
		ReleaseShadowAudio();
		_recorder = null;
		ReportSessionOpen(false, false);
		ApplyLedVisuals();
		RefreshTooltips();
		recorder.BeginEndCap();
	}

	private void OnWatchdogStop(Recorder recorder)
	{
		// A callback from a recorder this camera has already let go of is ignored.
		if (!ReferenceEquals(_recorder, recorder)) return;
		_deadManActive = false;
		FinalizeSession("watchdog");
	}

	/// <summary>
	/// The encoder can no longer write the segment, so the session is ended instead of
	/// continuing with nothing behind it.
	/// </summary>
	private void OnEncoderFault(Recorder recorder)
	{
		if (!ReferenceEquals(_recorder, recorder)) return;
		_deadManActive = false;
		Plugin.Log.LogError("Encoder faulted so recording is being stopped.");
		FinalizeSession("encoder-fault");
	}

	private void StashTracker(Recorder recorder)
	{
		if (_bountyTracker is null) return;
		string name = recorder.OutputFileName;
		// The tracker is keyed by output file name. An empty name drops it.
		if (name.Length > 0) _stoppedTrackers[name] = _bountyTracker;
		_bountyTracker = null;
	}

	private void TryStopRecording(bool handoff = false)
	{
		if (_recorder is null)
			return;
		Recorder recorder = _recorder;
		StashTracker(recorder);
		ReleaseShadowAudio();
		// The camera is cleared before StopAsync runs, so it already reads as not recording while
		// the stop finishes.
		_recorder = null;
		ReportSessionOpen(false, handoff);
		ResetRecordingBlockTip();
		ApplyLedVisuals();
		RefreshTooltips();
		recorder.StopAsync();
	}

	/// <summary>
	/// True while a merge job of a camera that still exists is running on this client.
	/// </summary>
	internal static bool IsMerging
	{
		get
		{
			foreach (KeyValuePair<Task, VideoCameraItem> job in _mergeJobs)
				if (job.Value != null && !job.Key.IsCompleted) return true;
			// Reached only when no job is still running, so stale entries are dropped.
			_mergeJobs.Clear();
			return false;
		}
	}

	/// <summary>
	/// True while a stitch walk of a camera that still exists is running on this client.
	/// </summary>
	internal static bool IsStitching
	{
		get
		{
			// Any entry whose camera still exists counts as stitching, finished or not.
			foreach (KeyValuePair<IEnumerator, VideoCameraItem> walk in _stitching)
				if (walk.Value != null) return true;
			_stitching.Clear();
			return false;
		}
	}

	private void ReportRecordingSegment(string? fileName, bool endedByHandoff, float duration, string? breakdown, float segmentStartRealtime)
	{
		if (string.IsNullOrEmpty(fileName))
			return;
		// How long ago the segment started. The server turns it back into a start estimate on
		// its own clock, so the segments of different clients can be sorted.
		float age = Mathf.Clamp(Time.realtimeSinceStartup - segmentStartRealtime, 0f, MaxSegmentAge);
		ulong ownerClientId = NetworkManager.Singleton.LocalClientId;
		if (IsServer)
		{
			ServerAddSegment(ownerClientId, fileName, endedByHandoff, duration, breakdown, age);
		}
		else
		{
			ReportRecordingSegmentServerRpc(ownerClientId, fileName, endedByHandoff, duration, breakdown, age);
		}
	}

	private void ReportRecordingFailure(bool endedByHandoff)
	{
		ulong ownerClientId = NetworkManager.Singleton.LocalClientId;
		if (IsServer)
			ServerSkipSegment(ownerClientId, endedByHandoff);
		else
			ReportRecordingFailureServerRpc(ownerClientId, endedByHandoff);
	}

	[ServerRpc(RequireOwnership = false)]
	private void ReportRecordingFailureServerRpc(ulong ownerClientId, bool endedByHandoff, ServerRpcParams rpcParams = default)
	{
		// The sender id the transport reports is used, not the ownerClientId argument.
		ServerSkipSegment(rpcParams.Receive.SenderClientId, endedByHandoff);
	}

	/// <summary>
	/// A recording that won't be submitted. Closing the chain is the only safe response when the
	/// closing segment is the one lost, otherwise the merge would wait out its full timeout for
	/// a file that will never come. A lost handoff segment leaves the chain open instead.
	/// </summary>
	private void ServerSkipSegment(ulong ownerClientId, bool endedByHandoff)
	{
		if (!IsServer) return;
		ServerCloseTake();
		// Stored segments are dropped when no pending tape matches them and none is awaited.
		if (_serverStored.Count > 0 && !HasStoredTape() && _serverStoredAwait.Length == 0)
			_serverStored.Clear();
		if (!_chainOpen)
		{
			Plugin.Log.LogDebug($"Cassette from client {ownerClientId} failed with no chain waiting on it.");
			if (!StillFilming()) ServerResetTapeClock();
			return;
		}
		if (endedByHandoff)
		{
			// Leave the chain open a while so a later segment can still join it.
			_chainLastActivityTime = Time.realtimeSinceStartup;
			Plugin.Log.LogWarning($"Cassette from client {ownerClientId} failed mid chain so merged film will have a gap.");
			return;
		}
		Plugin.Log.LogWarning($"Closing cassette from client {ownerClientId} failed so chain is closing without it.");
		ServerCloseChain("the closing cassette failed to write");
	}

	[ServerRpc(RequireOwnership = false)]
	private void ReportRecordingSegmentServerRpc(ulong ownerClientId, string? fileName, bool endedByHandoff, float duration, string? breakdown, float ageSeconds, ServerRpcParams rpcParams = default)
	{
		ServerAddSegment(rpcParams.Receive.SenderClientId, fileName, endedByHandoff, duration, breakdown, ageSeconds);
	}

	private void ServerAddSegment(ulong ownerClientId, string? fileName, bool endedByHandoff, float duration, string? breakdown, float ageSeconds)
	{
		if (!IsServer) return;
		ServerCloseTake();
		// Only a safe clip name goes any further, so a client can't point the others at a file
		// outside the clip folder.
		if (!ClipName.IsSafe(fileName))
		{
			Plugin.Log.LogWarning($"Refused segment file name from client {ownerClientId}.");
			return;
		}
		// The value is recounted from the breakdown and clamped, so a tampered client can't
		// mint any of it.
		List<EnemyBountyTracker.EnemyRow> rows = EnemyBountyTracker.SetDanger(
			EnemyBountyTracker.Parse(breakdown ?? string.Empty, trusted: false), EnemyBountyTracker.GetDanger());
		// In a worthless session the value is 0 and no breakdown is kept.
		int value = _serverSessionWorthless ? 0 : EnemyBountyTracker.GetValue(rows);
		value = CassetteLimits.ClampValue(value, ownerClientId, "Segment value");
		string? normalized = _serverSessionWorthless ? null
			: EnemyBountyTracker.Serialize(EnemyBountyTracker.Counted(GetHeldRows(fileName) ?? rows));
		duration = CassetteLimits.ClampDuration(duration, ownerClientId);
		ageSeconds = Mathf.Clamp(ageSeconds, 0f, MaxSegmentAge);
		float startEstimate = Time.realtimeSinceStartup - ageSeconds;
		// A continuation of a stored tape reopens its chain. A segment for a different tape means
		// the stored one is over.
		if (_serverStored.Count > 0)
		{
			// A report for a file already stored is ignored, so it is not counted twice.
			if (IsStoredFile(fileName))
				return;
			if (ContinuesStored(fileName))
			{
				_serverStoredAwait = string.Empty;
				ServerOpenStored(startEstimate);
			}
			else if (_serverStoredAwait.Length == 0)
			{
				Plugin.Log.LogDebug($"Dropped {_serverStored.Count} stored tape segments, their tape left the camera.");
				_serverStored.Clear();
			}
		}
		// A continuation can reach us after the chain shut.
		if (!_chainOpen && ServerReopenHeldChain())
			Plugin.Log.LogDebug("Continuation turned up after chain was closed, so chain is open again.");
		if (!_chainOpen)
		{
			if (endedByHandoff)
			{
				// First segment of a new chain.
				_chainSegments.Clear();
				_chainSegments.Add(new ChainSegment(ownerClientId, fileName, endedByHandoff, duration, value, normalized, startEstimate));
				_chainOpen = true;
				_chainLastActivityTime = Time.realtimeSinceStartup;
				Plugin.Log.LogDebug($"Chain opened with segment 0 from client {ownerClientId}, '{fileName}' ({duration:0.#}s).");
			}
			else
			{
				// A close-only segment with no chain open just becomes its own cassette.
				Plugin.Log.LogDebug($"Segment '{fileName}' from client {ownerClientId} arrived with no chain waiting so it becomes its own cassette.");
			}
			return;
		}
		// A handoff segment extends the chain, and a close segment ends it.
		_chainSegments.Add(new ChainSegment(ownerClientId, fileName, endedByHandoff, duration, value, normalized, startEstimate));
		_chainLastActivityTime = Time.realtimeSinceStartup;
		if (endedByHandoff)
		{
			Plugin.Log.LogDebug($"Chain extended to {_chainSegments.Count} segments with '{fileName}' from client {ownerClientId} ({duration:0.#}s).");
		}
		else
		{
			ServerCloseChain();
		}
	}

	private bool HasStoredTape()
	{
		// The pending cassette is the stored tape only when its name matches the last stored
		// segment.
		return _serverStored.Count > 0 && _serverHasPendingCassette &&
			string.Equals(_serverPendingFileName, _serverStored[_serverStored.Count - 1].FileName, StringComparison.OrdinalIgnoreCase);
	}

	private bool IsStoredFile(string fileName)
	{
		foreach (ChainSegment segment in _serverStored)
			if (string.Equals(segment.FileName, fileName, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	/// <summary>
	/// Whether a segment continues the stored tape. One the server was told to await has to
	/// match that exact file, nothing more has to match for it.
	/// </summary>
	private bool ContinuesStored(string fileName)
	{
		if (_serverStoredAwait.Length > 0)
			return string.Equals(_serverStoredAwait, fileName, StringComparison.OrdinalIgnoreCase);
		return HasStoredTape() || (_serverHasPendingCassette &&
			string.Equals(_serverPendingFileName, fileName, StringComparison.OrdinalIgnoreCase));
	}

	private void ServerAwaitStored(string fileName, ulong owner)
	{
		_serverStoredAwait = fileName;
		_serverStoredAwaitOwner = owner;
	}

	private void ServerForgetStored(string reason)
	{
		if (_serverStored.Count == 0 && _serverStoredAwait.Length == 0) return;
		Plugin.Log.LogDebug($"Dropped {_serverStored.Count} stored tape segments because {reason}.");
		_serverStored.Clear();
		_serverStoredAwait = string.Empty;
	}

	/// <summary>
	/// A tape was ejected before the camera started over, so its chain has to wait for the
	/// continuation rather than closing. Held until that arrives, or until the next tape.
	/// </summary>
	private void ServerKeepChain()
	{
		// Nothing to keep without a pending cassette, or when it is already stored.
		if (!IsServer || !_serverHasPendingCassette || HasStoredTape()) return;
		// The chain can already be closed, with its segments still held for a late continuation.
		if (!_chainOpen && EndsWithPending(_chainHeld))
			ServerReopenHeldChain();
		if (!_chainOpen || _chainSegments.Count == 0) return;
		// Sorted first so the last entry is the latest capture.
		_chainSegments.Sort((a, b) => a.StartEstimate.CompareTo(b.StartEstimate));
		string last = _chainSegments[_chainSegments.Count - 1].FileName;
		// Only a chain ending in the pending tape is kept.
		if (!string.Equals(last, _serverPendingFileName, StringComparison.OrdinalIgnoreCase)) return;
		_serverStored.Clear();
		_serverStored.AddRange(_chainSegments);
		_chainSegments.Clear();
		_chainOpen = false;
		_serverStoredAwait = string.Empty;
		Plugin.Log.LogDebug($"Kept {_serverStored.Count} chain segments for the camera to continue, last '{_serverPendingFileName}'.");
	}

	/// <summary>
	/// The latest segment of the chain is the one that was ejected, whoever wrote it.
	/// </summary>
	private bool EndsWithPending(List<ChainSegment> segments)
	{
		ChainSegment? last = null;
		foreach (ChainSegment segment in segments)
		{
			// On equal start estimates the later entry in the list wins.
			if (last is null || segment.StartEstimate >= last.Value.StartEstimate)
				last = segment;
		}
		return last is not null && string.Equals(last.Value.FileName, _serverPendingFileName, StringComparison.OrdinalIgnoreCase);
	}

	[ServerRpc(RequireOwnership = false)]
	private void KeepChainServerRpc()
	{
		ServerKeepChain();
	}

	private void ServerStoreParts(ulong owner, string fileName)
	{
		if (_serverStoredAwait.Length > 0)
			ServerForgetStored("a new take was stored before the ejected one finished");
		if (!_chainOpen) ServerReopenHeldChain();
		List<ChainSegment> parts = new List<ChainSegment>(_serverStored);
		if (_chainOpen)
		{
			// Sorted before appended so the held segments land in capture order, behind the chain
			// that ended in the ejected tape.
			_chainSegments.Sort((a, b) => a.StartEstimate.CompareTo(b.StartEstimate));
			parts.AddRange(_chainSegments);
			_chainSegments.Clear();
			_chainOpen = false;
		}
		// The new take is marked as a handoff and stamped now, so it sorts after every held
		// segment.
		parts.Add(new ChainSegment(owner, fileName, true, _serverPendingDuration, _serverPendingValue,
			_serverSessionWorthless ? null : _serverPendingBreakdown, Time.realtimeSinceStartup));
		_serverStored.Clear();
		foreach (ChainSegment part in parts)
			if (!IsStoredFile(part.FileName)) _serverStored.Add(part);
		Plugin.Log.LogDebug($"Kept {_serverStored.Count} tape segments for the camera to continue, last '{fileName}'.");
	}

	private void ServerOpenStored(float before)
	{
		if (_chainOpen)
		{
			foreach (ChainSegment segment in _chainSegments)
				before = Mathf.Min(before, segment.StartEstimate);
		}
		else _chainSegments.Clear();
		// The stored segments go in front of everything already in the chain.
		List<ChainSegment> parts = new List<ChainSegment>();
		for (int i = 0; i < _serverStored.Count; i++)
		{
			ChainSegment part = _serverStored[i];
			parts.Add(new ChainSegment(part.OwnerClientId, part.FileName, true, part.Duration,
				part.Value, part.Breakdown, before - (_serverStored.Count - i)));
		}
		_chainSegments.InsertRange(0, parts);
		_serverStored.Clear();
		_chainOpen = true;
		_chainLastActivityTime = Time.realtimeSinceStartup;
		Plugin.Log.LogDebug($"Continuing a stored tape, chain opened with {_chainSegments.Count} segments.");
	}

	private List<ChainSegment>? TakeStored(string fileName)
	{
		if (_serverStored.Count == 0) return null;
		if (!string.Equals(_serverStored[_serverStored.Count - 1].FileName, fileName, StringComparison.OrdinalIgnoreCase))
			return null;
		List<ChainSegment> stored = new List<ChainSegment>(_serverStored);
		_serverStored.Clear();
		return stored;
	}

	private void ServerCloseStored(List<ChainSegment> parts)
	{
		// Fewer than two parts is nothing to merge, and an open chain is left alone.
		if (parts.Count < 2 || _chainOpen) return;
		_chainSegments.Clear();
		float now = Time.realtimeSinceStartup;
		for (int i = 0; i < parts.Count; i++)
		{
			ChainSegment part = parts[i];
			bool last = i == parts.Count - 1;
			// Spread across the last seconds so they keep their order when merged, the last one
			// closing the chain.
			_chainSegments.Add(new ChainSegment(part.OwnerClientId, part.FileName, !last, part.Duration,
				part.Value, part.Breakdown, now - (parts.Count - i)));
		}
		_chainOpen = true;
		ServerCloseChain();
	}

	/// <summary>
	/// Schedules the close of the chain once the round ended. It waits a short grace period,
	/// longer while someone is still filming, up to a hard deadline.
	/// </summary>
	internal void ServerScheduleChainClose()
	{
		if (!IsServer) return;
		_chainClosePending = true;
		_chainCloseDeadline = Time.realtimeSinceStartup + ChainCloseGrace;
		_chainCloseHardDeadline = Time.realtimeSinceStartup + ChainCloseTimeout;
		// The round being over ends the wait for a late continuation of a chain already closed.
		_chainHeld.Clear();
	}

	private void UpdateChainClose()
	{
		if (!IsServer) return;
		// An open chain nobody is filming into closes after ChainIdleTimeout.
		if (_chainOpen && !StillFilming() && Time.realtimeSinceStartup - _chainLastActivityTime > ChainIdleTimeout)
			ServerCloseChain($"nothing joined it for {ChainIdleTimeout:0}s");
		if (!_chainClosePending) return;
		if (StillFilming() && Time.realtimeSinceStartup < _chainCloseHardDeadline)
		{
			// Filming keeps pushing the grace period out, but never past the hard deadline.
			_chainCloseDeadline = Mathf.Min(Time.realtimeSinceStartup + ChainCloseGrace, _chainCloseHardDeadline);
			return;
		}
		if (Time.realtimeSinceStartup < _chainCloseDeadline) return;
		_chainClosePending = false;
		ServerCloseChain("the round ended before anyone continued filming");
	}

	/// <summary>
	/// True while anyone still has unsubmitted footage. Closing the chain while they do would
	/// seal their recording into a separate session instead of the joint take it was part of.
	/// </summary>
	private bool StillFilming()
	{
		if (_recorder is not null && _recorder.IsActive) return true;
		// A failed read counts as not filming.
		try { return _recordingState.Value || _sessionOpen.Value; }
		catch { return false; }
	}

	private void ServerCloseChain(string? earlyReason = null)
	{
		if (!IsServer) return;
		if (!_chainOpen) return;
		if (earlyReason is not null)
			Plugin.Log.LogDebug($"Closing open chain because {earlyReason}.");
		// Sorted before logging and finalizing, so the payload goes out in capture order.
		_chainSegments.Sort((a, b) => a.StartEstimate.CompareTo(b.StartEstimate));
		LogChainClosed();
		bool stored = ServerFinalizeChain();
		_chainOpen = false;
		// Cleared before it may be refilled, so an older held chain never mixes with this one.
		_chainHeld.Clear();
		// If nothing was merged and the last segment ended in a handoff, its continuation may not
		// have reached us yet. Hold the segments a while, a late one arriving reopens the chain.
		if (!stored && _chainSegments.Count > 0 && _chainSegments[_chainSegments.Count - 1].EndedByHandoff)
		{
			_chainHeld.AddRange(_chainSegments);
			_chainHeldUntil = Time.realtimeSinceStartup + ChainReopenGrace;
			Plugin.Log.LogDebug($"Holding {_chainHeld.Count} segments for {ChainReopenGrace:0}s in case continuation is still being written.");
		}
		_chainSegments.Clear();
		_serverShadowTake = null;
		// Skipped when a device is still filming, the tape clock still belongs to it.
		if (!StillFilming()) ServerResetTapeClock();
	}

	private void LogChainClosed()
	{
		StringBuilder segmentsLog = new StringBuilder();
		for (int i = 0; i < _chainSegments.Count; i++)
		{
			if (i > 0) segmentsLog.Append(", ");
			ChainSegment s = _chainSegments[i];
			segmentsLog.Append($"[{i}] client{s.OwnerClientId}:'{s.FileName}' ({s.Duration:0.#}s){(s.EndedByHandoff ? " handoff" : " close")}");
		}
		Plugin.Log.LogDebug($"Chain closed with {_chainSegments.Count} segments: {segmentsLog}");
	}

	/// <summary>
	/// Pulls back the segments of a chain closed a short while ago, so a late continuation
	/// can pick up the journey again instead of starting a new one.
	/// </summary>
	private bool ServerReopenHeldChain()
	{
		if (!IsServer || _chainHeld.Count == 0) return false;
		if (Time.realtimeSinceStartup > _chainHeldUntil)
		{
			_chainHeld.Clear();
			return false;
		}
		_chainSegments.Clear();
		_chainSegments.AddRange(_chainHeld);
		_chainHeld.Clear();
		_chainOpen = true;
		_chainLastActivityTime = Time.realtimeSinceStartup;
		return true;
	}

	/// <summary>
	/// Asks every client to merge the same set of segments in the same chain order.
	/// Returns true once a merge job was sent out.
	/// </summary>
	private bool ServerFinalizeChain()
	{
		if (!IsServer) return false;
		if (_chainSegments.Count < 2)
		{
			Plugin.Log.LogDebug($"Nothing to merge in chain of {_chainSegments.Count} segments.");
			return false;
		}
		// One name for the whole chain, not one per segment, so every client's segments end up
		// in the same file.
		string mergedFileName = $"VideoCamera_merged_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{NetworkObjectId}.mp4";
		StringBuilder segmentsPayload = new StringBuilder();
		int combinedValue = 0;
		float totalDuration = 0f;
		string closingFileName = string.Empty;
		int closingValue = 0;
		float closingDuration = 0f;
		for (int i = 0; i < _chainSegments.Count; i++)
		{
			// The payload is "owner:file" pairs joined by '|', such as "0:a.mp4|3:b.mp4".
			if (i > 0) segmentsPayload.Append('|');
			ChainSegment seg = _chainSegments[i];
			segmentsPayload.Append(seg.OwnerClientId).Append(':').Append(seg.FileName);
			combinedValue += seg.Value;
			totalDuration += seg.Duration;
			// The last close decides what the cassette shows.
			if (!seg.EndedByHandoff)
			{
				closingFileName = seg.FileName;
				closingValue = seg.Value;
				closingDuration = seg.Duration;
			}
		}
		// No close, the last handoff names the cassette and its value.
		if (string.IsNullOrEmpty(closingFileName))
		{
			ChainSegment last = _chainSegments[_chainSegments.Count - 1];
			closingFileName = last.FileName;
			closingValue = last.Value;
			closingDuration = last.Duration;
			Plugin.Log.LogWarning("No closing segment in this chain so merged film may not attach to cassette.");
		}
		// One bounty for the whole journey, built from every segment's breakdown. The closing
		// segment's rows are kept apart as well.
		List<EnemyBountyTracker.EnemyRow> all = new();
		List<EnemyBountyTracker.EnemyRow>? closing = null;
		bool anyBreakdown = false;
		foreach (ChainSegment seg in _chainSegments)
		{
			if (seg.Breakdown is null) continue;
			anyBreakdown = true;
			// The closing file's rows go into the combined total and are also kept alone for the
			// cassette.
			if (string.Equals(seg.FileName, closingFileName, StringComparison.OrdinalIgnoreCase))
			{
				closing = GetHeldRows(closingFileName)
					?? EnemyBountyTracker.Parse(seg.Breakdown, trusted: true);
				all.AddRange(closing);
			}
			else all.AddRange(EnemyBountyTracker.Parse(seg.Breakdown, trusted: true));
		}
		string normalized = string.Empty;
		string closingNormalized = string.Empty;
		if (anyBreakdown)
		{
			// Recount the combined journey, which also gives the value of the merged tape.
			List<EnemyBountyTracker.EnemyRow> fresh = EnemyBountyTracker.Claim(EnemyBountyTracker.Counted(all), null);
			normalized = EnemyBountyTracker.Serialize(fresh);
			combinedValue = CassetteLimits.ClampValue(
				EnemyBountyTracker.GetValue(fresh), _chainSegments[0].OwnerClientId, "Chain value");
			// And the closing segment on its own.
			if (closing is not null)
			{
				closingNormalized = EnemyBountyTracker.Serialize(closing);
				closingValue = CassetteLimits.ClampValue(
					EnemyBountyTracker.GetValue(closing), _chainSegments[0].OwnerClientId, "Segment value");
			}
		}
		// Keyed by merged file name so the closing segment's figures can be found when that job
		// reports back.
		_serverClosingByJob[mergedFileName] = (closingValue, closingDuration, closingNormalized);
		ServerSetChainValue(closingFileName, combinedValue, totalDuration, normalized);
		Plugin.Log.LogDebug($"Broadcasting stitch job '{mergedFileName}', {_chainSegments.Count} segments worth ${combinedValue} over {totalDuration:0}s.");
		StitchChainClientRpc(mergedFileName, segmentsPayload.ToString(), combinedValue, totalDuration, closingFileName);
		return true;
	}

	[ClientRpc]
	private void StitchChainClientRpc(string mergedFileName, string segmentsPayload, int combinedValue, float totalDuration, string closingFileName)
	{
		List<SegmentRef> parsed = ParseSegments(segmentsPayload);
		// The server marks the chain unmerged. Other clients just return.
		if (parsed.Count < 2 || string.IsNullOrEmpty(mergedFileName))
		{
			// Nothing is going to merge, so say so instead of leaving the cassette waiting on a
			// file that's never coming.
			if (IsServer) ServerMarkChainUnmerged(mergedFileName, closingFileName);
			return;
		}
		foreach (SegmentRef seg in parsed)
			CassetteLibrary.AddPendingMerge(seg.File, mergedFileName, this);
		StartCoroutine(TrackStitch(mergedFileName, StitchWhenReady(mergedFileName, parsed, combinedValue, totalDuration, closingFileName)));
	}
}
