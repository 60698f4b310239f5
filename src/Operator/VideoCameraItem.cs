/*
 * Tracks blank cassettes and turns finished or closed recordings into a pending cassette held in
 * the camera's wallet, then ejects it. Recorder results arrive in OnRecordingFinalized: takes
 * already closed by CloseActiveTake are found in _ejectedTakes by file name and go to
 * FinishEjectedTake, while others are valued and submitted. Submissions reach ServerStoreTake
 * directly on the host or through a server RPC, and ServerStorePendingCassette consumes a blank
 * and fills the server pending fields, mirroring them through network variables and client RPCs.
 * Blanks are counted per camera or, with BlanksPerShip on, in one static per-round stock shared by
 * all server cameras and redistributed by SyncShipBlanks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Operator {
  sealed partial class VideoCameraItem : GrabbableObject {
    /// <summary>
    /// Read on every use, so a config change applies at once; the clamp keeps an out-of-range
    /// setting inside the configured cassette bounds.
    /// </summary>
    static int BlankMax => Mathf.Clamp(VideoCameraConfig.BlankCassettesPerOrbit.Value, Constants.ConfigRanges.CassettesPerOrbitMin, Constants.ConfigRanges.CassettesPerOrbitMax);

    /// <summary>
    /// Lazily refills the shared stock: when StartOfRound.Instance differs from the remembered
    /// round, the stock resets to BlankMax before it is returned.
    /// </summary>
    static int GetShipBlanks() {
      var round = StartOfRound.Instance;
      if (_blanksRound != round) {
        _blanksRound = round;
        _shipBlanks = BlankMax;
      }
      return _shipBlanks;
    }

    static void SetShipBlanks(int count) {
      // Called first so a pending round reset happens now; otherwise a later GetShipBlanks would
      // overwrite the value set here with BlankMax.
      GetShipBlanks();
      // Example: with BlankMax 3, a count of -1 stores 0 and a count of 5 stores 3.
      _shipBlanks = Mathf.Clamp(count, 0, BlankMax);
      SyncShipBlanks();
    }

    /// <summary>
    /// True while recording, while a session is open, or while a take is still open and ended less
    /// than StitchSilenceTimeout seconds ago; always false once a pending cassette exists, because
    /// that cassette already consumed its blank.
    /// </summary>
    bool NeedsBlank => !_serverHasPendingCassette && (_recordingState.Value || _sessionOpen.Value
      || _serverTakeOpen && Time.realtimeSinceStartup - _serverTakeEnd < StitchSilenceTimeout);

    /// <summary>
    /// Appends to the caller's list without clearing it and skips destroyed entries.
    /// </summary>
    internal static void GetCarried(PlayerControllerB player, List<VideoCameraItem> into) {
      foreach (var camera in Spawned) {
        if (camera != null && camera.playerHeldBy == player) {
          into.Add(camera);
        }
      }
    }

    void OnRecordingFinalized(Recorder.RecordingResult result) {
      var fileName = string.IsNullOrEmpty(result.OutputPath)
        ? string.Empty
        : Path.GetFileName(result.OutputPath);

      // Takes closed by CloseActiveTake were already stored on the server, so only the encode
      // result remains; removing the entry means the result is handled once.
      if (fileName.Length > 0 && _ejectedTakes.TryGetValue(fileName, out var ejected)) {
        _ejectedTakes.Remove(fileName);
        FinishEjectedTake(result, fileName, ejected.Item1, ejected.Item2);
        return;
      }

      // Unity's overloaded equality makes this true for a destroyed camera; the ejected-take
      // branch above runs before it so those files are still retained.
      if (this == null || !IsSpawned) {
        Plugin.Log.LogError("Dropped a finished take because its camera was removed.");
        return;
      }

      EnemyBountyTracker tracker;
      // A tracker parked under this file name wins; otherwise the camera's live tracker is taken
      // and cleared so it is not reused for another result.
      if (fileName.Length > 0 && _stoppedTrackers.TryGetValue(fileName, out var stopped)) {
        _stoppedTrackers.Remove(fileName);
        tracker = stopped;
      } else {
        tracker = _bountyTracker;
        _bountyTracker = null;
      }

      // A failed or unnamed file yields no cassette, only the tip and a failure report.
      if (!result.FileOk || string.IsNullOrEmpty(result.OutputPath)) {
        HUDManager.Instance.DisplayTip("Tape blank!", "Your last take could not be written. No cassette was produced.", true);
        ReportRecordingFailure(result.EndedByHandoff);
        return;
      }

      // Without a tracker the segment is still reported, with an empty breakdown, but nothing is
      // submitted.
      if (tracker == null) {
        ReportRecordingSegment(fileName, result.EndedByHandoff,
          (float)result.Duration, string.Empty, result.SegmentStartRealtime);
        return;
      }

      var totals = tracker.Finalize();
      var breakdown = totals.Serialize();
      // A default DateTime means no start time was recorded, so the current time is used instead.
      var timestamp = _recordingStartTime == default ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : _recordingStartTime.ToString("yyyy-MM-dd HH:mm");
      Recorder.RetainForLobby(fileName, null);
      var cassetteId = CassetteIdGenerator.GenerateId(fileName);
      // The last argument is the segment's age in seconds; the server uses it to decide whether
      // the take began before its last eject.
      SubmitPendingCassette(cassetteId, fileName, timestamp,
        (float)result.Duration, EnemyBountyTracker.GetValue(totals.Rows), breakdown,
        Time.realtimeSinceStartup - result.SegmentStartRealtime);
      ReportRecordingSegment(fileName, result.EndedByHandoff,
        (float)result.Duration, breakdown, result.SegmentStartRealtime);
    }

    void FinishEjectedTake(Recorder.RecordingResult result, string fileName, string lobby, string breakdown) {
      // Retained before the spawn check so a good file is kept even when the camera has been
      // removed.
      if (result.FileOk) {
        Recorder.RetainForLobby(fileName, lobby);
      }

      if (this == null || !IsSpawned) {
        return;
      }

      if (!result.FileOk) {
        HUDManager.Instance.DisplayTip("Tape blank!", "Your last take could not be written, so tape came out blank.", true);
      }

      var duration = (float)result.Duration;
      // The host applies the encode result directly; a client reports it through a server RPC.
      if (IsServer) {
        ServerFinishEncode(NetworkManager.LocalClientId, fileName, result.FileOk, duration);
      } else {
        SubmitEncodeResultServerRpc(fileName, result.FileOk, duration, default);
      }

      if (result.FileOk) {
        ReportRecordingSegment(fileName, result.EndedByHandoff, duration, breakdown, result.SegmentStartRealtime);
        return;
      }
      ReportRecordingFailure(result.EndedByHandoff);
    }

    static void SyncShipBlanks() {
      // Runs over server-side spawned cameras only; the first pass counts how many of them need a
      // blank.
      var max = GetShipBlanks();
      var claimants = Spawned;
      var needing = 0;
      foreach (var camera in claimants) {
        if (camera == null || !camera.IsServer || !camera.IsSpawned) {
          continue;
        }
        if (camera.NeedsBlank) {
          needing++;
        }
      }
      foreach (var camera in claimants) {
        if (camera == null || !camera.IsServer || !camera.IsSpawned) {
          continue;
        }
        var needs = camera.NeedsBlank;
        // Each camera sees the stock minus the other needing cameras, floored at zero. Example:
        // stock 2 and three needing cameras gives 2-(3-1)=0, raised to 1 below; a camera not
        // needing gets max(0, 2-3)=0.
        var value = Mathf.Max(0, max - (needing - (needs ? 1 : 0)));
        // A needing camera always shows at least one blank while the stock is above zero.
        if (needs && max > 0) {
          value = Mathf.Max(value, 1);
        }
        // Written only on change so an unchanged value does not mark the network variable dirty.
        if (camera._blanksRemaining.Value != value) {
          camera._blanksRemaining.Value = value;
        }
      }
    }

    IEnumerator SyncBlanksLoop() {
      var wait = new WaitForSeconds(1f);
      // Once a second destroyed entries are pruned from the shared Spawned list, and only the
      // camera at index 0 syncs, so the work happens once per tick rather than once per camera.
      while (IsSpawned) {
        yield return wait;
        Spawned.RemoveAll(c => c == null);
        if (Spawned.Count > 0 && Spawned[0] == this && VideoCameraConfig.BlanksPerShip.Value) {
          SyncShipBlanks();
        }
      }
    }

    void OnClientGone(ulong clientId) {
      if (!IsServer || !IsSpawned) {
        return;
      }
      // If the client writing a displaced ejected take leaves, the awaited stored tape is
      // forgotten and the tape clock resets.
      if (_serverStoredAwait.Length > 0 && clientId == _serverStoredAwaitOwner) {
        ServerForgetStored("the player writing the ejected take left");
        ServerResetTapeClock();
      }

      // Only the session owner or the object owner leaving closes the take, and only when
      // something is open.
      if (clientId != _serverSessionOwner && clientId != OwnerClientId) {
        return;
      }
      if (!_recordingState.Value && !_sessionOpen.Value && !_serverTakeOpen) {
        return;
      }
      TrySetRecordingState(false);
      TrySetSessionOpen(false, false, null);
      _serverTakeOpen = false;
      // Resyncing lets this camera stop counting as needing a blank.
      ServerSyncBlanks();
    }

    void ServerCloseTake() {
      // The take stays open while recording or a session continues; blanks are resynced either
      // way.
      if (!_recordingState.Value && !_sessionOpen.Value) {
        _serverTakeOpen = false;
      }
      ServerSyncBlanks();
    }

    void ServerSyncBlanks() {
      if (IsServer && VideoCameraConfig.BlanksPerShip.Value) {
        SyncShipBlanks();
      }
    }

    void ServerTakeBlank() {
      // The shared stock goes through SetShipBlanks, which floors it at zero and redistributes;
      // the per-camera count is decremented directly, after ServerStorePendingCassette has checked
      // it is above zero.
      if (VideoCameraConfig.BlanksPerShip.Value) {
        SetShipBlanks(GetShipBlanks() - 1);
      } else {
        _blanksRemaining.Value--;
      }
    }

    /// <summary>
    /// Racks blanks; a new orbit refills the ship's stock.
    /// </summary>
    public void ServerRestockBlanks(bool orbit = true) {
      if (!IsServer || !IsSpawned) {
        return;
      }
      // A session still open keeps its tape clock.
      var sessionWasOpen = _sessionOpen.Value;
      // The session is closed and any handoff time cleared on every restock.
      _sessionOpen.Value = false;
      _serverHandoffTime = -1;
      if (!sessionWasOpen) {
        ServerResetTapeClock();
      }
      if (!_recordingState.Value) {
        _serverTakeOpen = false;
      }
      // Per-camera mode refills this camera; orbit mode refills the shared stock; otherwise this
      // camera copies the current shared stock and all cameras are redistributed.
      if (!VideoCameraConfig.BlanksPerShip.Value) {
        _blanksRemaining.Value = BlankMax;
      } else if (orbit) {
        SetShipBlanks(BlankMax);
      } else {
        _blanksRemaining.Value = GetShipBlanks();
        SyncShipBlanks();
      }
    }

    /// <summary>
    /// Runs on every client when the network variable changes, keeping reels, scan text and decor
    /// in step.
    /// </summary>
    void OnBlanksRemainingChanged(int _, int __) {
      RefreshBlanks();
      RefreshTooltips();
    }

    void OnHasPendingCassetteChanged(bool _, bool __) {
      RefreshBlanks();
      ApplyLedVisuals();
      RefreshTooltips();
    }

    void RefreshBlanks() {
      RefreshTapeReels();
      RefreshWalletScan();
      UpdateCameraScanText();
      UpdateWalletDecorVisibility();
    }

    // The stock scan tool, pointed at the wallet cassette.
    void RefreshWalletScan() {
      if (_walletDecorScan == null) {
        return;
      }
      // The wallet scan node is shown only while a cassette is pending and nobody holds the
      // camera.
      var wanted = _hasPendingCassette.Value && playerHeldBy == null;
      if (_walletDecorScan.gameObject.activeSelf != wanted) {
        _walletDecorScan.gameObject.SetActive(wanted);
      }
      if (wanted) {
        PrimeScanNode(_walletDecorScan, _walletDecor != null ? _walletDecor.transform : _walletDecorScan.transform, 0, "Recorded Cassette", "Press X to eject");
        _walletDecorScan.headerText = "Recorded Cassette";
        _walletDecorScan.requiresLineOfSight = true;
      }
    }

    void UpdateCameraScanText() {
      // The flag is set before searching, so a camera without a suitable node is not searched
      // again.
      if (!_cameraScanNodeSearched) {
        _cameraScanNodeSearched = true;
        var wallet = GetWallet();
        foreach (var node in GetComponentsInChildren<ScanNodeProperties>(true)) {
          // The first scan node outside the wallet becomes the camera's own node.
          if (node == null || wallet != null && node.transform.IsChildOf(wallet)) {
            continue;
          }
          _cameraScanNode = node;
          ForceToolScanNode(node);
          break;
        }
      }
      if (_cameraScanNode == null) {
        return;
      }
      var walletVisible = _walletDecorScan != null && _walletDecorScan.gameObject.activeSelf;
      // The camera node is toggled opposite to the wallet node so only one label is scannable at a
      // time.
      if (_cameraScanNode.gameObject.activeSelf == walletVisible) {
        _cameraScanNode.gameObject.SetActive(!walletVisible);
      }
      // Negative counts display as zero.
      _cameraScanNode.subText = $"Cassettes left: {Mathf.Max(0, _blanksRemaining.Value)}";
    }

    // Shows the camera as a tool with no scrap value.
    static void ForceToolScanNode(ScanNodeProperties node) {
      node.nodeType = 0;
      node.scrapValue = 0;
      node.creatureScanID = -1;
      // The node and its collider are enabled, with the collider made a trigger.
      node.enabled = true;
      var collider = node.GetComponent<Collider>();
      if (collider != null) {
        collider.enabled = true;
        collider.isTrigger = true;
      }
    }

    void UpdateWalletDecorVisibility() {
      FindWalletDecor();
      if (_walletDecor == null) {
        return;
      }
      // Decor shows, unless hidden, while a cassette is pending or any blank remains.
      var decorVisible = !_decorHidden && (_hasPendingCassette.Value || _blanksRemaining.Value > 0);
      if (_walletDecor.activeSelf != decorVisible) {
        _walletDecor.SetActive(decorVisible);
      }
    }

    void SubmitPendingCassette(string cassetteId, string fileName,
      string timestamp, float duration, int value, string breakdown, float age) {
      if (IsServer) {
        ServerStoreTake(cassetteId, fileName, timestamp, duration, value, breakdown, age);
        return;
      }
      // Nulls become empty strings before being sent over the network.
      SubmitPendingCassetteServerRpc(
        cassetteId ?? string.Empty,
        fileName ?? string.Empty,
        timestamp ?? string.Empty,
        duration,
        value,
        breakdown ?? string.Empty,
        age);
    }

    /// <summary>
    /// Any client may submit; validation happens in ServerStorePendingCassette and ServerSetShadow.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void SubmitPendingCassetteServerRpc(string cassetteId, string fileName,
      string timestamp, float duration, int value, string breakdown, float age) {
      ServerStoreTake(cassetteId, fileName, timestamp, duration, value, breakdown, age);
    }

    void ServerStoreTake(string cassetteId, string fileName, string timestamp,
      float duration, int value, string breakdown, float age) {
      if (!IsServer) {
        return;
      }

      // Closed first so a rejected take never parks a shadow that reuses later.
      ServerCloseTake();

      // A take's own age decides whether it started before the last eject.
      var segmentStart = Time.realtimeSinceStartup - Mathf.Clamp(age, 0f, MaxSegmentAge);
      // The age is clamped to 0..MaxSegmentAge. Example: now 500 s and age 30 gives a start of
      // 470; if the last eject started at 480, the take becomes the shadow instead of the pending
      // cassette.
      if (segmentStart < _serverEjectedStart) {
        ServerSetShadow(cassetteId, fileName, timestamp, duration, breakdown);
        return;
      }

      if (!ServerStorePendingCassette(cassetteId, fileName, timestamp, duration, value, breakdown)) {
        return;
      }
      // The wallet opens on all clients only when the take was actually stored.
      PlayWalletAnimationClientRpc(true);
    }

    void ServerSetShadow(string cassetteId, string fileName, string timestamp,
      float duration, string breakdown) {
      // Unnamed or unsafe names are dropped, leaving any existing shadow unchanged.
      if (string.IsNullOrEmpty(fileName) || !ClipName.IsSafe(fileName)) {
        return;
      }

      // The breakdown is re-rated at the current danger and the value recomputed from it, so the
      // client's value is not used here.
      var rows = EnemyBountyTracker.SetDanger(EnemyBountyTracker.Parse(breakdown ?? string.Empty, false), EnemyBountyTracker.GetDanger());
      breakdown = EnemyBountyTracker.Serialize(rows);
      // A worthless session makes the shadow take worth nothing.
      var value = _serverSessionWorthless ? 0 : EnemyBountyTracker.GetValue(rows);

      _serverShadowTake = new StoredTake(
        cassetteId ?? string.Empty,
        fileName,
        timestamp ?? string.Empty,
        CassetteLimits.ClampDuration(duration, OwnerClientId),
        CassetteLimits.ClampValue(value, OwnerClientId, "Cassette value"),
        breakdown);
    }

    bool ServerStorePendingCassette(string cassetteId, string fileName, string timestamp,
      float duration, int value, string breakdown) {
      if (!IsServer) {
        return false;
      }

      // These names come off the network and become file paths.
      if (!string.IsNullOrEmpty(fileName) && !ClipName.IsSafe(fileName)) {
        Plugin.Log.LogWarning($"Cassette from client {OwnerClientId} rejected, recording name is not plain mp4 file.");
        return false;
      }

      var availableBlanks = VideoCameraConfig.BlanksPerShip.Value
        ? GetShipBlanks()
        : _blanksRemaining.Value;
      // A camera already holding a pending cassette can replace it without a blank; otherwise a
      // blank must be available.
      if (!_serverHasPendingCassette && availableBlanks <= 0) {
        return false;
      }

      breakdown ??= string.Empty;
      if (_serverSessionWorthless) {
        value = 0;
      } else {
        // Re-seeing a segment the encoder split adds nothing.
        var seen = _serverHasPendingCassette
          && string.Equals(_serverPendingFileName, fileName, StringComparison.OrdinalIgnoreCase);
        // The value is rebuilt from the breakdown; when the same file (case-insensitive) is
        // already pending, its breakdown is passed to Claim so rows counted before are not paid
        // again.
        var claimed = EnemyBountyTracker.Claim(EnemyBountyTracker.SetDanger(EnemyBountyTracker.Parse(breakdown, false), EnemyBountyTracker.GetDanger()), seen ? EnemyBountyTracker.Parse(_serverPendingBreakdown, true) : null);
        breakdown = EnemyBountyTracker.Serialize(claimed);
        value = EnemyBountyTracker.GetValue(claimed);
      }
      value = CassetteLimits.ClampValue(value, OwnerClientId, "Cassette value");
      Plugin.Log.LogDebug($"Tape from client {OwnerClientId} is worth ${value}: {breakdown}");
      duration = CassetteLimits.ClampDuration(duration, OwnerClientId);

      // Only the first cassette into an empty wallet consumes a blank.
      if (!_serverHasPendingCassette) {
        ServerTakeBlank();
      }

      // Set before ServerSyncBlanks so this camera no longer counts as needing a blank.
      _serverHasPendingCassette = true;
      _hasPendingCassette.Value = true;
      ServerSyncBlanks();
      _serverPendingCassetteId = cassetteId ?? string.Empty;
      _serverPendingFileName = fileName ?? string.Empty;
      _serverPendingTimestamp = timestamp ?? string.Empty;
      _serverPendingDuration = duration;
      // A stored tape is worth at least 1, even from a worthless session. Example: a value of 0
      // stores 1.
      _serverPendingValue = Mathf.Max(1, value);
      _serverPendingBreakdown = breakdown;
      // Cleared here; ServerEjectTake sets encoding and owner after a successful store.
      _serverPendingEncoding = false;
      _serverPendingOwner = 0;
      UpdateWalletDecorScanClientRpc(true, _serverPendingCassetteId, _serverPendingValue, _serverPendingTimestamp);
      return true;
    }

    [ClientRpc]
    void PlayWalletAnimationClientRpc(bool opening) {
      if (opening) {
        // Opening keeps the pocket busy for at least a quarter second.
        _walletBusyUntil = Math.Max(_walletBusyUntil, Time.unscaledTimeAsDouble + 0.25);
        PlayWalletAnimation(true, false);
      } else {
        // A previous delayed eject is cancelled so only one runs.
        if (_walletEjectCoroutine != null) {
          StopCoroutine(_walletEjectCoroutine);
        }
        _walletEjectCoroutine = null;
        // A settled or inactive pocket ejects at once; otherwise it opens first.
        if (IsPocketSettled() || !isActiveAndEnabled) {
          EjectPocket();
        } else {
          _walletEjectCoroutine = StartCoroutine(EjectAfterOpen());
        }
      }
    }

    IEnumerator EjectAfterOpen() {
      var openOverlap = Constants.Camera.PocketOpenSettle;
      // Busy time spans the open settle plus the eject clip, so IsPocketSettled stays false until
      // both finish.
      _walletBusyUntil = Time.unscaledTimeAsDouble + openOverlap + GetClipLength(_walletAnimation, Constants.Assets.PocketEjectAnimationName);
      if (!_walletOpen) {
        PlayWalletAnimation(true, false);
      }
      yield return new WaitForSeconds(openOverlap);
      _walletEjectCoroutine = null;
      EjectPocket();
    }

    void EjectPocket() {
      PlayWalletAnimation(false, true);
      PlayCassetteEjectSfx();
    }

    // Eject straight away only from a settled pocket.
    bool IsPocketSettled() {
      if (!_walletOpen || !_hasPendingCassette.Value || playerHeldBy != null) {
        return false;
      }
      var now = Time.unscaledTimeAsDouble;
      // Example: opened at 10.0 s, now 10.2 s gives false even when the busy time has passed.
      return now >= _walletBusyUntil && now - _walletOpenedAt >= 0.25;
    }

    void RequestEjectCassette() {
      if (!_networkReady) {
        return;
      }

      // While recording, eject closes the live take instead of ejecting the stored one.
      if (_recorder is { IsActive: true }) {
        EjectActiveTake();
        return;
      }

      var spawnPosition = GetEjectPosition();
      if (IsServer) {
        ServerBeginEject(spawnPosition);
      } else {
        RequestEjectCassetteServerRpc(spawnPosition);
      }
    }

    [ServerRpc(RequireOwnership = false)]
    void RequestEjectCassetteServerRpc(Vector3 spawnWorldPosition) {
      ServerBeginEject(spawnWorldPosition);
    }

    /// <summary>
    /// Closes the current take into the wallet without ejecting it.
    /// </summary>
    internal void KeepActiveTake() {
      if (!_networkReady) {
        return;
      }
      // With no active recorder the server keeps the existing chain instead.
      if (_recorder is { IsActive: true }) {
        CloseActiveTake(false);
        return;
      }
      if (IsServer) {
        ServerKeepChain();
      } else {
        KeepChainServerRpc();
      }
    }

    void EjectActiveTake() {
      CloseActiveTake(true);
    }

    // The encoder still finishes the file after the take is closed here.
    void CloseActiveTake(bool eject) {
      var recorder = _recorder;
      var fileName = recorder.OutputFileName;
      // An empty name or a file already closed returns early, so one take is never closed twice.
      if (fileName.Length == 0 || _ejectedTakes.ContainsKey(fileName)) {
        return;
      }

      // With no pending cassette and no blanks there is nothing to write to; only an eject shows
      // the tip.
      if (!_hasPendingCassette.Value && _blanksRemaining.Value <= 0) {
        if (eject) {
          HUDManager.Instance.DisplayTip("No tape", "You are out of blank cassettes. More arrive next orbit.");
        }
        return;
      }

      // The live tracker is taken and cleared; its totals travel with the take.
      var tracker = _bountyTracker;
      _bountyTracker = null;
      var breakdown = string.Empty;
      var value = 0;
      if (tracker != null) {
        var totals = tracker.Finalize();
        breakdown = totals.Serialize();
        value = EnemyBountyTracker.GetValue(totals.Rows);
      }

      var timestamp = _recordingStartTime == default ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : _recordingStartTime.ToString("yyyy-MM-dd HH:mm");
      var duration = (float)recorder.ActiveTime;
      var age = Time.realtimeSinceStartup - recorder.SegmentStartRealtime;
      var spawnPosition = GetEjectPosition();
      // Registered before the recorder stops, so OnRecordingFinalized sends this file to
      // FinishEjectedTake together with its lobby directory and breakdown.
      _ejectedTakes[fileName] = (Recorder.GetLobbyOutputDirectory(), breakdown);

      // Eject stops without handoff; keep marks a handoff first and stops with handoff.
      if (eject) {
        if (_recordingState.Value) {
          RequestStopRecording();
        }
        TryStopRecording(false);
      } else {
        recorder.MarkHandoff();
        TryStopRecording(true);
        if (_recordingState.Value) {
          RequestStopRecording();
        }
      }

      var cassetteId = CassetteIdGenerator.GenerateId(fileName);
      if (IsServer) {
        ServerEjectTake(NetworkManager.LocalClientId, cassetteId, fileName,
          timestamp, duration, value, breakdown, age, spawnPosition, eject);
      } else {
        EjectTakeServerRpc(cassetteId, fileName, timestamp, duration, value, breakdown,
          age, spawnPosition, eject);
      }
    }

    [ServerRpc(RequireOwnership = false)]
    void EjectTakeServerRpc(string cassetteId, string fileName, string timestamp, float duration,
      int value, string breakdown, float age, Vector3 spawnPosition, bool eject, ServerRpcParams rpcParams = default) {
      ServerEjectTake(rpcParams.Receive.SenderClientId, cassetteId, fileName,
        timestamp, duration, value, breakdown, age, spawnPosition, eject);
    }

    void ServerEjectTake(ulong owner, string cassetteId, string fileName, string timestamp,
      float duration, int value, string breakdown, float age, Vector3 spawnPosition, bool eject) {
      if (!IsServer || string.IsNullOrEmpty(fileName)) {
        return;
      }
      // A cassette item already spawned for this file, or the same file pending and still
      // encoding, is treated as a duplicate.
      if (CassetteItem.FindByFile(fileName) != null) {
        return;
      }
      if (_serverHasPendingCassette && _serverPendingEncoding
          && string.Equals(_serverPendingFileName, fileName, StringComparison.OrdinalIgnoreCase)) {
        return;
      }

      // Displacement happens only on eject when a tape is already stored.
      var wouldDisplace = eject && HasStoredTape();

      // Shadow keeps the stored tape while the new take replaces it.
      if (wouldDisplace) {
        _serverShadowTake = new StoredTake(
          _serverPendingCassetteId,
          _serverPendingFileName,
          _serverPendingTimestamp,
          _serverPendingDuration,
          _serverPendingValue,
          _serverPendingBreakdown);
      }

      if (!ServerStorePendingCassette(cassetteId, fileName, timestamp, duration, value, breakdown)) {
        return;
      }

      // After displacement the server waits on this owner for the new file.
      if (wouldDisplace) {
        ServerAwaitStored(fileName, owner);
      }

      _serverTakeOpen = false;
      // The pending cassette is marked as encoding by this owner until the encode result arrives.
      _serverPendingEncoding = true;
      _serverPendingOwner = owner;
      // The eject start only moves forward, so a take that began earlier but arrives later becomes
      // the shadow.
      _serverEjectedStart = Mathf.Max(_serverEjectedStart, Time.realtimeSinceStartup - Mathf.Clamp(age, 0f, MaxSegmentAge));

      if (eject) {
        ServerBeginEject(spawnPosition);
      } else {
        ServerStoreParts(owner, fileName);
      }
    }

    void ServerBeginEject(Vector3 spawnPosition) {
      // Requires a pending cassette and no eject already scheduled.
      if (!IsServer || !_serverHasPendingCassette || _serverEjectCoroutine != null) {
        return;
      }

      // A settled pocket skips the open delay.
      var skipOpen = IsPocketSettled();
      var ejectFromWorld = isActiveAndEnabled;
      PlayWalletAnimationClientRpc(false);
      if (!ejectFromWorld) {
        // Inactive camera has nothing to animate.
        ServerTryEjectCassette(spawnPosition);
      } else {
        // Waits 0.1 s, plus the open settle unless the pocket was already settled.
        var ejectDelay = 0.1f + (skipOpen ? 0f : Constants.Camera.PocketOpenSettle);
        _serverEjectCoroutine = StartCoroutine(
          SpawnAfterOpen(spawnPosition, ejectDelay));
      }
    }

    IEnumerator SpawnAfterOpen(Vector3 spawnPosition, float delay) {
      yield return new WaitForSeconds(delay);
      // Cleared before spawning so a later eject can be scheduled.
      _serverEjectCoroutine = null;
      ServerTryEjectCassette(spawnPosition);
    }
  }
}
