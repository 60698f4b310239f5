/*
 * Keeps one television cassette deck in step across a networked session, with the host deciding
 * every change. Request methods apply a change and broadcast it when called on the host; on a
 * client they send a request message that the host handles the same way. Play does not start at
 * once while shared watching is on: the host opens a preparation round and waits for each watcher
 * to report ready or give up, and Update must keep being called to drive it. Clients joining
 * mid-session get a snapshot of the deck state. Register must run once the messaging manager
 * exists, and Unregister removes the handlers and resets this machine's playback.
 */
using System;
using System.Collections.Generic;
using Operator.Recording;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Operator.Cassette
{
    // Shares the television's cassette playback with everyone. The host owns
    // the state: clients send requests, the host applies them and tells
    // everyone the result.
    //
    // Joining watchers also receive the current playback position, so someone
    // who was not in the lobby still starts in time with everyone else.
    internal static class TelevisionCoWatch
    {
        /// <summary>
        /// Names must match on every machine. Req names go from a client to the host; the others go
        /// from the host to clients, except Ready and GaveUp, which go to the host.
        /// </summary>
        private const string MsgInsert = "Op_TV_Insert";
        private const string MsgReqInsert = "Op_TV_ReqInsert";
        private const string MsgPlay = "Op_TV_Play";
        private const string MsgReqPlay = "Op_TV_ReqPlay";
        private const string MsgStop = "Op_TV_Stop";
        private const string MsgReqStop = "Op_TV_ReqStop";
        private const string MsgPause = "Op_TV_Pause";
        private const string MsgReqPause = "Op_TV_ReqPause";
        private const string MsgSpeed = "Op_TV_Speed";
        private const string MsgReqSpeed = "Op_TV_ReqSpeed";
        private const string MsgEject = "Op_TV_Eject";
        private const string MsgReqEject = "Op_TV_ReqEject";
        private const string MsgState = "Op_TV_State";
        private const string MsgPrepare = "Op_TV_Prepare";
        private const string MsgReady = "Op_TV_Ready";
        private const string MsgGaveUp = "Op_TV_GaveUp";
        private const string MsgWaiting = "Op_TV_Waiting";
        private const string MsgAbort = "Op_TV_Abort";

        /// <summary>
        /// True when local preparation started from a late-join snapshot rather than a host round.
        /// In that mode the machine only waits for the file and never reports ready or gave-up,
        /// because no round is waiting for it.
        /// </summary>
        private static bool _localJoin;

        /// <summary>
        /// Every message name above, so Unregister can remove them without tracking which ones this
        /// machine registered.
        /// </summary>
        private static readonly string[] AllMessages =
        {
            MsgInsert, MsgPlay, MsgStop, MsgPause, MsgSpeed, MsgEject,
            MsgReqInsert, MsgReqPlay, MsgReqStop, MsgReqPause, MsgReqSpeed,
            MsgReqEject, MsgState,
            MsgPrepare, MsgReady, MsgGaveUp, MsgWaiting, MsgAbort,
        };

        // Everyone starts playback together. Play waits until every watching
        // machine has the clip or has given up on it, so one machine without
        // the file cannot hold back the others.
        private static readonly PrepareRound _round = new PrepareRound();
        /// <summary>
        /// Host-side timer for the whole round, separate from this machine's own wait, so a stall
        /// can give up on every pending watcher at once.
        /// </summary>
        private static readonly ClipWait _serverWait = new ClipWait();
        private static readonly ClipWait _localWait = new ClipWait();

        /// <summary>
        /// Non-empty while this machine is preparing; it holds the file name being waited for and
        /// is what Update checks to decide whether local preparation runs.
        /// </summary>
        private static string _localFile = string.Empty;
        private static bool _localReadySent;
        /// <summary>
        /// Cached result of the last file check, refreshed at most every quarter second.
        /// </summary>
        private static bool _localHasFile;
        /// <summary>
        /// Number of watchers still waiting, shown on the progress card; set from Waiting messages
        /// on clients and directly on the host.
        /// </summary>
        private static int _waitingCount;
        /// <summary>
        /// Real-time instant of the next file check; zero makes the first Update check at once.
        /// </summary>
        private static double _nextFileCheck;

        // Playback state for whatever shows the controls.
        internal static bool IsPlayRequested { get { return TelevisionPlayback.IsPlayRequested; } }
        internal static bool HasLoaded { get { return TelevisionPlayback.HasLoaded; } }
        internal static bool IsPaused { get { return TelevisionPlayback.IsPaused; } }
        internal static float CurrentSpeed { get { return TelevisionPlayback.CurrentSpeed; } }
        internal static string LoadedFileName { get { return TelevisionPlayback.LoadedFileName; } }
        /// <summary>
        /// True on the host during a round and on any machine with its own preparation running.
        /// </summary>
        internal static bool IsPreparing { get { return _round.IsActive || _localFile.Length > 0; } }

        // Bumped whenever a snapshot from the host was applied or local
        // playback was forced off.
        internal static int SnapshotVersion { get; private set; }

        /// <summary>
        /// Looked up each time rather than cached, so callers see null once the manager has no
        /// messaging manager.
        /// </summary>
        private static CustomMessagingManager Cmm
        {
            get { return NetworkManager.Singleton.CustomMessagingManager; }
        }

        private static bool IsServer
        {
            get { return NetworkManager.Singleton.IsServer; }
        }

        /// <summary>
        /// Shared watching needs both the config toggle and a running manager; without it play
        /// starts with no preparation round.
        /// </summary>
        private static bool Watching
        {
            get
            {
                return VideoCameraConfig.TelevisionCassetteWatching.Value
                    && CassetteTakerManager.IsRunning;
            }
        }

        /// <summary>
        /// Does nothing while the messaging manager is missing or handlers are already in place, so
        /// it can be called repeatedly until it succeeds.
        /// </summary>
        internal static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (nm.CustomMessagingManager == null || _registered) return;

            var cmm = nm.CustomMessagingManager;
            cmm.RegisterNamedMessageHandler(MsgInsert, OnInsert);
            cmm.RegisterNamedMessageHandler(MsgPlay, OnPlay);
            cmm.RegisterNamedMessageHandler(MsgStop, OnStop);
            cmm.RegisterNamedMessageHandler(MsgPause, OnPause);
            cmm.RegisterNamedMessageHandler(MsgSpeed, OnSpeed);
            cmm.RegisterNamedMessageHandler(MsgEject, OnEject);
            // The host never receives snapshots, only sends them.
            if (!nm.IsServer) cmm.RegisterNamedMessageHandler(MsgState, OnState);
            cmm.RegisterNamedMessageHandler(MsgPrepare, OnPrepare);
            cmm.RegisterNamedMessageHandler(MsgWaiting, OnWaiting);
            cmm.RegisterNamedMessageHandler(MsgAbort, OnAbort);

            // Request, Ready and GaveUp handlers exist only on the host, so a client that receives
            // these names has no handler for them.
            if (nm.IsServer)
            {
                cmm.RegisterNamedMessageHandler(MsgReqInsert, OnRequestInsert);
                cmm.RegisterNamedMessageHandler(MsgReqPlay, OnRequestPlay);
                cmm.RegisterNamedMessageHandler(MsgReqStop, OnRequestStop);
                cmm.RegisterNamedMessageHandler(MsgReqPause, OnRequestPause);
                cmm.RegisterNamedMessageHandler(MsgReqSpeed, OnRequestSpeed);
                cmm.RegisterNamedMessageHandler(MsgReqEject, OnRequestEject);
                cmm.RegisterNamedMessageHandler(MsgReady, OnReady);
                cmm.RegisterNamedMessageHandler(MsgGaveUp, OnGaveUp);
            }

            // A separate flag guards the event so repeated Register/Unregister cycles never
            // subscribe the handler twice.
            if (!_finishedHooked)
            {
                TelevisionPlayback.LocalPlaybackFinished += OnLocalPlaybackFinished;
                _finishedHooked = true;
            }

            _registered = true;
        }

        internal static void Unregister()
        {
            var cmm = Cmm;
            if (cmm != null)
            {
                foreach (string msg in AllMessages)
                {
                    // Each name is removed on its own so one failure does not skip the remaining
                    // names.
                    try { cmm.UnregisterNamedMessageHandler(msg); } catch { }
                }
            }
            if (_finishedHooked)
            {
                TelevisionPlayback.LocalPlaybackFinished -= OnLocalPlaybackFinished;
                _finishedHooked = false;
            }
            // Local playback and preparation are reset along with the handlers.
            ForceLocalStop();
            _registered = false;
        }

        private static bool _registered;
        private static bool _finishedHooked;

        // ---- public entry points -------------------------------------

        internal static void RequestInsert(CassetteData data)
        {
            // Empty cassette data is dropped before anything is sent.
            if (Cmm == null || data.IsEmpty) return;
            if (IsServer) { ApplyInsert(data); SendDataToAll(MsgInsert, data); }
            else SendDataToServer(MsgReqInsert, data);
        }

        internal static void RequestPlay()
        {
            if (Cmm == null) return;
            // The byte sent by a client is only a placeholder; the host ignores it.
            if (IsServer) ServerBeginPrepare();
            else SendByteToServer(MsgReqPlay, 0);
        }

        internal static void RequestStop()
        {
            // Stop and pause share SendByte; the lambda captures paused so the host applies the
            // same value it broadcasts.
            SendByte(MsgStop, MsgReqStop, 0, ApplyStop);
        }

        internal static void RequestPause(bool paused)
        {
            SendByte(MsgPause, MsgReqPause, (byte)(paused ? 1 : 0), () => ApplyPause(paused));
        }

        internal static void RequestSpeed(float speed)
        {
            if (Cmm == null) return;
            if (IsServer) { ApplySpeed(speed); SendFloatToAll(MsgSpeed, speed); }
            else SendFloatToServer(MsgReqSpeed, speed);
        }

        internal static void RequestEject()
        {
            // Checked against this machine's view; a client whose deck shows nothing sends no
            // request.
            if (Cmm == null || !HasLoaded) return;
            if (IsServer) ServerEject();
            else SendByteToServer(MsgReqEject, 0);
        }

        // Ends any preparation and stops playback, keeping the cassette loaded.
        internal static void StopForOrbit()
        {
            // Only this machine is affected; nothing is sent to other machines.
            ClearPrepare();
            if (HasLoaded) TelevisionPlayback.SetPlaying(false);
        }

        // Drop this machine's copy back to nothing, for when shared playback is
        // switched off while it is in the middle of things.
        internal static void ForceLocalStop()
        {
            ClearPrepare();
            TelevisionPlayback.ClearAll();
            // Bumped so anything watching SnapshotVersion notices the reset.
            SnapshotVersion++;
        }

        /// <summary>
        /// Host only. Writes the whole deck state for one client so it can match the host.
        /// </summary>
        internal static void SendSnapshot(ulong clientId)
        {
            var cmm = Cmm;
            if (cmm == null || !IsServer) return;

            bool have = TelevisionPlayback.HasLoaded;
            var data = TelevisionPlayback.LoadedData;
            TVScript stock = CassetteTakerManager.ActiveTv;

            // Layout: bool loaded, cassette data if loaded, bool playing, bool paused, float
            // speed, bool TV on, double position, double send time. The writer is fixed capacity,
            // so this sum must cover every write below.
            int size = 1 + (have ? DataSize(data) : 0) + 1 + 1 + 4
                       + 1 + 8 + 8;
            using (var writer = new FastBufferWriter(size, Allocator.Temp))
            {
                writer.WriteValueSafe(have);
                if (have) WriteData(writer, data);
                writer.WriteValueSafe(TelevisionPlayback.IsPlayRequested);
                writer.WriteValueSafe(TelevisionPlayback.IsPaused);
                writer.WriteValueSafe(TelevisionPlayback.CurrentSpeed);
                writer.WriteValueSafe(stock != null && stock.tvOn);
                writer.WriteValueSafe(TelevisionPlayback.Position);
                // The host's network time at sending, which the receiver uses to age the position
                // by the delay.
                writer.WriteValueSafe(NetworkManager.Singleton.ServerTime.Time);
                cmm.SendNamedMessage(MsgState, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        // The host's player finished. Treat that the same as pressing stop,
        // so playback stops for everyone.
        private static void OnLocalPlaybackFinished()
        {
            // Clients ignore their own player ending; only the host's end stops everyone.
            if (!IsServer) return;
            if (IsPlayRequested) RequestStop();
        }

        // ------------------------------------------------------------
        // Preparation handshake. While nobody is preparing this does
        // nothing at all.
        // ------------------------------------------------------------

        internal static void Update()
        {
            // The local part runs on any machine, the host included; the round part runs only on
            // the host.
            if (_localFile.Length > 0) UpdateLocalPrepare();
            if (_round.IsActive && IsServer) UpdateServerPrepare();
        }

        // Start a fresh round on the host's loaded file. Without shared
        // watching there is nobody to wait for, so it just plays.
        private static void ServerBeginPrepare()
        {
            // Play is ignored with no cassette, while already playing, or during a round, so
            // repeated presses never start overlapping rounds.
            if (!HasLoaded || IsPlayRequested || _round.IsActive) return;

            if (!Watching)
            {
                ApplyPlay();
                SendByteToAll(MsgPlay, 0);
                return;
            }

            string file = LoadedFileName;
            // The host adds itself to the watcher list and prepares locally like everyone else,
            // but the Prepare message goes only to listeners.
            var watchers = new List<ulong>(LobbyPeers.Listeners);
            watchers.Add(NetworkManager.Singleton.LocalClientId);

            _round.Begin(file, watchers);
            _serverWait.Start();
            StartLocalPrepare(file, false);
            Plugin.Log.LogDebug("Waiting for everyone to have '" + file + "'.");
            SendStringToListeners(MsgPrepare, file);
        }

        // Look for the file now and then, show the progress card, and report
        // ready or gave up to the host once.
        private static void UpdateLocalPrepare()
        {
            // Real time is used so the checks and stall tests do not depend on the game's time
            // scale.
            double time = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (time >= _nextFileCheck)
            {
                // Throttle: a check at 10.0 s sets the next to 10.25 s, so frames at 10.1 and 10.2
                // reuse the cached answer.
                _nextFileCheck = time + 0.25;
                _localHasFile = TerminalCassettePlayback.LocalHasFile(_localFile);
            }
            // A late joiner only needs the file to exist; once it does, preparation ends with no
            // report, since no round is counting it.
            if (_localJoin && _localHasFile)
            {
                ClearLocalPrepare();
                return;
            }

            // The card is refreshed every frame, even after ready was sent, so the waiting count
            // stays current until play clears it.
            TelevisionPlayback.SetCard(PrepareText.For(_localHasFile, _waitingCount));
            if (_localReadySent) return;

            string file = _localFile;
            if (_localHasFile)
            {
                _localReadySent = true;
                // The host marks itself straight into the round instead of messaging itself.
                if (IsServer)
                    _round.MarkReady(NetworkManager.Singleton.LocalClientId, file);
                else
                    SendStringToServer(MsgReady, file);
                return;
            }

            // Either a stalled wait or a wait with nothing coming ends local preparation;
            // otherwise it keeps waiting.
            bool stalled = _localWait.IsStalled();
            if (!stalled && !_localWait.IsNothingComing()) return;

            if (stalled)
                Plugin.Log.LogWarning("'" + file + "' stopped arriving, dropping out of shared playback.");
            else
                Plugin.Log.LogInfo("'" + file + "' is not coming to this machine, dropping out of shared playback.");

            // Captured first because ClearLocalPrepare resets _localJoin.
            bool wasJoin = _localJoin;
            ClearLocalPrepare();
            if (wasJoin) return;
            if (IsServer)
                _round.MarkGaveUp(NetworkManager.Singleton.LocalClientId, file);
            else
                SendStringToServer(MsgGaveUp, file);
        }

        /// <summary>
        /// Host only, each frame while a round is active: handles stalls, reports the waiting
        /// count, and finishes the round once nobody is waiting.
        /// </summary>
        private static void UpdateServerPrepare()
        {
            var nm = NetworkManager.Singleton;

            // A stalled wait gives up on everyone still pending.
            if (_serverWait.IsStalled())
            {
                // The currently connected ids go to the round, and the wait is cleared so the same
                // stall is handled only once.
                _round.GiveUpPending(nm.ConnectedClientsIds);
                _serverWait.Clear();
            }

            // While anyone is still waiting, tell the listeners how many
            // whenever that number changes.
            int waiting = _round.CountWaiting(nm.ConnectedClientsIds);
            if (waiting > 0)
            {
                if (_round.IsNewWaiting(waiting))
                {
                    _waitingCount = waiting;
                    // The count is sent as one byte, so 300 waiting is reported as 255. The host
                    // stores it too so its own card shows the same number.
                    SendByteToListeners(MsgWaiting, (byte)Mathf.Min(waiting, 255));
                }
                return;
            }

            // The outcome is taken before ClearPrepare resets the round and the waits.
            PrepareOutcome outcome = _round.Finish();
            ClearPrepare();

            string file = outcome.FileName;
            int got = outcome.Ready.Count;
            int missed = outcome.GaveUp.Count;

            // With no one ready, listeners are told to abort; the host's own preparation has
            // already been cleared above.
            if (got == 0)
            {
                Plugin.Log.LogWarning("Nobody has '" + file + "', so there is nothing to "
                    + "play.");
                SendByteToListeners(MsgAbort, 0);
                return;
            }
            // Example: 3 ready and 1 gave up logs "1 of 4 players never got" the file, and play
            // still starts for all.
            if (missed > 0)
                Plugin.Log.LogWarning(string.Format(
                    "{0} of {1} players never got '{2}'. Playing for rest.",
                    missed, got + missed, file));
            else
                Plugin.Log.LogDebug("All peers have '" + file + "', starting synchronized playback.");

            // Play is applied on the host and broadcast to everyone, including those who gave up.
            ApplyPlay();
            SendByteToAll(MsgPlay, 0);
        }

        // Start (or start over) this machine's own preparation, either for a
        // playback round or, after joining late, from a snapshot.
        private static void StartLocalPrepare(string fileName, bool join)
        {
            // Every local field is reset, so starting again mid-preparation drops the old file's
            // progress and ready state.
            _localFile = fileName;
            _localJoin = join;
            _localReadySent = false;
            _localHasFile = false;
            _waitingCount = 0;
            _nextFileCheck = 0d;
            _localWait.Start();
        }

        private static void ClearLocalPrepare()
        {
            _localFile = string.Empty;
            _localJoin = false;
            _localReadySent = false;
            _localHasFile = false;
            _waitingCount = 0;
            _nextFileCheck = 0d;
            _localWait.Clear();
            // The progress card is reset along with the state.
            TelevisionPlayback.SetCard(string.Empty);
        }

        /// <summary>
        /// Clears the host round, the host wait and this machine's preparation together.
        /// </summary>
        private static void ClearPrepare()
        {
            _round.Clear();
            _serverWait.Clear();
            ClearLocalPrepare();
        }

        // The host entered preparation, so this machine does too, on the host's
        // file. A machine that is not watching reports ready at once.
        private static void OnPrepare(ulong sender, FastBufferReader reader)
        {
            // The host started its own preparation when it opened the round.
            if (IsServer) return;
            reader.ReadValueSafe(out string file);
            // A client not watching answers ready right away so the host does not wait for it.
            if (!Watching) { SendStringToServer(MsgReady, file); return; }
            StartLocalPrepare(file, false);
        }

        /// <summary>
        /// Host only: records the sender's answer in the current round together with the file name
        /// it reported.
        /// </summary>
        private static void OnReady(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string file);
            _round.MarkReady(sender, file);
        }

        private static void OnGaveUp(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string file);
            _round.MarkGaveUp(sender, file);
        }

        /// <summary>
        /// Client only: stores the host's waiting count for the card.
        /// </summary>
        private static void OnWaiting(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            reader.ReadValueSafe(out byte count);
            _waitingCount = count;
        }

        // The host found nobody with the file, so preparation ends here too.
        private static void OnAbort(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            ClearLocalPrepare();
        }

        // ----------------------------------------------------------------------
        // apply (run on every machine, including the host itself)
        // ----------------------------------------------------------------------

        private static void ApplyInsert(CassetteData data)
        {
            // A cassette swapped in mid-prepare is not the cassette being waited
            // on, so it cannot release anything.
            ClearPrepare();
            TelevisionPlayback.SetLoaded(data);
        }

        /// <summary>
        /// Only local preparation is cleared here; on the host the round has already been cleared
        /// or was never opened.
        /// </summary>
        private static void ApplyPlay()
        {
            ClearLocalPrepare();
            TelevisionPlayback.SetPlaying(true);
        }

        /// <summary>
        /// Clears the round too, so a stop during preparation cancels it on the host.
        /// </summary>
        private static void ApplyStop()
        {
            ClearPrepare();
            TelevisionPlayback.SetPlaying(false);
        }

        /// <summary>
        /// Pause and speed leave preparation and the loaded cassette alone.
        /// </summary>
        private static void ApplyPause(bool paused)
        {
            TelevisionPlayback.SetPaused(paused);
        }

        private static void ApplySpeed(float speed)
        {
            TelevisionPlayback.SetSpeed(speed);
        }

        /// <summary>
        /// Unloads by setting the empty cassette after ending any preparation.
        /// </summary>
        private static void ApplyEject()
        {
            ClearPrepare();
            TelevisionPlayback.SetLoaded(CassetteData.Empty);
        }

        private static void ServerEject()
        {
            if (!IsServer) return;
            // The loaded data is read before ApplyEject empties the deck, so the spawned item gets
            // the ejected tape's metadata.
            CassetteData data = TelevisionPlayback.LoadedData;
            if (!data.IsEmpty) SpawnEjectedCassette(data);
            ApplyEject();
            SendByteToAll(MsgEject, 0);
        }

        // Spawn the ejected tape as an item at the deck's slot.
        // Server-authoritative, like the deck itself.
        private static void SpawnEjectedCassette(CassetteData data)
        {
            // Host only, called from ServerEject. Without the deck or the prefab nothing is
            // spawned, but the eject still goes ahead.
            CassetteTakerDeck deck = CassetteTakerManager.ActiveDeck;
            if (deck == null || CassetteRegistrar.CassettePrefab == null)
            {
                Plugin.Log.LogError("Could not spawn ejected cassette, deck or its prefab is missing.");
                return;
            }

            deck.GetSlotPose(out Vector3 pos, out Quaternion rot, out Vector3 toss);
            GameObject cassetteObject = UnityEngine.Object.Instantiate(
                CassetteRegistrar.CassettePrefab, pos, rot);
            // The item must be a network object to appear on every machine; otherwise the local
            // copy is destroyed.
            if (!cassetteObject.TryGetComponent(out NetworkObject net))
            {
                UnityEngine.Object.Destroy(cassetteObject);
                return;
            }
            // Spawned before metadata is set, so the server-side setter runs on a live network
            // object.
            net.Spawn();

            CassetteItem item = cassetteObject.GetComponent<CassetteItem>();
            if (item == null) return;

            // The breakdown is parsed and serialized again instead of being copied as is; a null
            // breakdown counts as empty.
            item.ServerSetMetadata(
                data.Id, data.FileName, data.Timestamp,
                data.Duration, data.Value,
                EnemyBountyTracker.Serialize(
                    EnemyBountyTracker.Parse(data.Breakdown ?? string.Empty, true)),
                false);

            // Start is called directly and a failure is only logged, so the eject continues.
            try { item.Start(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Failed to start ejected cassette: " + ex.Message); }

            // Position is set again after Start, with the fall start at the same point.
            item.transform.position = pos;
            item.startFallingPosition = pos;

            try { item.EnableItemMeshes(true); } catch { }

            // Now and then the toss is much stronger. Falls back to a drop if the
            // toss does not apply.
            float upForce = 2f;
            float horizontalForce = 1.5f;
            // With chance DeckEjectCrazyChance both forces are scaled by DeckEjectCrazyMultiplier;
            // a multiplier of 3 would turn 2 up and 1.5 sideways into 6 and 4.5.
            if (UnityEngine.Random.value < Constants.Television.DeckEjectCrazyChance)
            {
                upForce *= Constants.Television.DeckEjectCrazyMultiplier;
                horizontalForce *= Constants.Television.DeckEjectCrazyMultiplier;
            }
            bool tossed = false;
            try
            {
                tossed = item.ServerBeginEjectToss(toss, horizontalForce, upForce, Constants.Television.DeckEjectSettleVelocity, Constants.Television.DeckEjectSettleTimeout);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Failed to toss ejected cassette: " + ex.Message);
            }
            // If the toss returned false or threw, the item just falls.
            if (!tossed)
            {
                try { item.FallToGround(); } catch { }
            }

            Plugin.Log.LogDebug("Ejected cassette '" + data.Id + "' out of deck.");
        }

        // ----------------------------------------------------------------------
        // host side: a client asks, everyone is then told the answer
        // ----------------------------------------------------------------------

        private static void OnRequestInsert(ulong sender, FastBufferReader reader)
        {
            CassetteData data = ReadData(reader);
            // Requests whose file name fails ClipName.IsSafe are dropped silently.
            if (!ClipName.IsSafe(data.FileName)) return;

            // Only a cassette the host knows by id is accepted, and the host's own
            // value and breakdown are used for it.
            CassetteItem item = CassetteItem.FindById(data.Id, data.FileName);
            if (item == null)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Deck insert from client {0} refused, host has no cassette '{1}'.",
                    sender, data.Id));
                return;
            }
            // The client's value and breakdown are replaced by the host's item values, with the
            // value clamped, so a client cannot choose them.
            data.Value = CassetteLimits.ClampStoredValue(item.scrapValue);
            data.Breakdown = item.BreakdownRaw;

            ApplyInsert(data);
            SendDataToAll(MsgInsert, data);
        }

        private static void OnRequestPlay(ulong sender, FastBufferReader reader)
        {
            // Runs the same guards as a host press, so requests during a round or while playing
            // are ignored.
            ServerBeginPrepare();
        }

        private static void OnRequestStop(ulong sender, FastBufferReader reader)
        {
            ApplyStop(); SendByteToAll(MsgStop, 0);
        }

        private static void OnRequestPause(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte value);
            // Any nonzero byte means paused; the raw byte is rebroadcast as received.
            ApplyPause(value != 0);
            SendByteToAll(MsgPause, value);
        }

        private static void OnRequestSpeed(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out float speed);
            // NaN and infinite speeds are dropped here; other values are applied as sent.
            if (float.IsNaN(speed) || float.IsInfinity(speed)) return;
            ApplySpeed(speed);
            SendFloatToAll(MsgSpeed, speed);
        }

        private static void OnRequestEject(ulong sender, FastBufferReader reader)
        {
            ServerEject();
        }

        // ----------------------------------------------------------------------
        // client side: the host has decided, just do what it says
        // ----------------------------------------------------------------------

        private static void OnInsert(ulong sender, FastBufferReader reader)
        {
            // The host applied before broadcasting, so the guard keeps it from applying twice.
            if (IsServer) return;
            ApplyInsert(ReadData(reader));
        }

        private static void OnPlay(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            ApplyPlay();
        }

        private static void OnStop(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;  // the host already ran this before sending.
            ApplyStop();
        }

        private static void OnPause(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            reader.ReadValueSafe(out byte paused);
            ApplyPause(paused != 0);
        }

        private static void OnSpeed(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            reader.ReadValueSafe(out float speed);
            ApplySpeed(speed);
        }

        private static void OnEject(ulong sender, FastBufferReader reader)
        {
            if (IsServer) return;
            ApplyEject();
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            // Only snapshots from the server id are accepted.
            if (IsServer || sender != NetworkManager.ServerClientId) return;

            // Reads must follow SendSnapshot's write order exactly.
            reader.ReadValueSafe(out bool have);
            CassetteData data = have ? ReadData(reader) : CassetteData.Empty;
            reader.ReadValueSafe(out bool playing);
            reader.ReadValueSafe(out bool paused);
            reader.ReadValueSafe(out float speed);
            reader.ReadValueSafe(out bool tvOn);
            reader.ReadValueSafe(out double position);
            reader.ReadValueSafe(out double sentAt);

            // Falls back to searching the scene when the manager has no active television.
            TVScript tv = CassetteTakerManager.ActiveTv != null
                ? CassetteTakerManager.ActiveTv
                : UnityEngine.Object.FindObjectOfType<TVScript>();
            // The snapshot can turn the television on but never turns it off.
            if (tv != null && tvOn && !tv.tvOn) tv.tvOn = true;

            // The same tape as the one already loaded is not inserted again.
            bool replaces = have && TelevisionPlayback.HasLoaded
                && TelevisionPlayback.LoadedData.Id == data.Id
                && TelevisionPlayback.LoadedData.FileName == data.FileName;
            // replaces is true only when the snapshot's tape matches the loaded one by id and file
            // name, and then insertion is skipped. When the snapshot has no tape, the empty
            // cassette is inserted, which unloads the deck.
            if (!replaces) ApplyInsert(data);
            if (playing) ApplyPlay(); else ApplyStop();
            // Pause only holds while playing; a stopped snapshot always leaves the deck unpaused.
            ApplyPause(playing && paused);
            ApplySpeed(speed);

            // The host's reading belongs to the instant the snapshot was sent, so
            // the time since then is added back while the tape is running.
            double age = playing && !paused && have && tvOn
                ? Math.Max(0d, NetworkManager.Singleton.ServerTime.Time - sentAt) * speed : 0d;
            // Example: position 10.0 sent at 100.0, now 100.5 at speed 2 gives age 1.0 and a clock
            // of 11.0. Math.Max keeps a negative time difference from moving the clock back.
            TelevisionPlayback.SetClock(position + age);

            SnapshotVersion++;

            // Joined after the round this cassette belonged to was already over,
            // so there will never be a call from the host for this machine.
            if (have && playing && Watching && !TerminalCassettePlayback.LocalHasFile(data.FileName))
                StartLocalPrepare(data.FileName, true);
        }

        // ----------------------------------------------------------------------
        // sending
        // On the host, go straight to applying + broadcasting. On a client,
        // send a request for the host to do that.
        // ----------------------------------------------------------------------

        private static void SendByte(string broadcastMsg, string reqMsg, byte value,
                                     Action applyOnServer)
        {
            // On the host the change is applied before the broadcast; the host's own broadcast
            // handler ignores it.
            if (Cmm == null) return;
            if (IsServer) { applyOnServer(); SendByteToAll(broadcastMsg, value); }
            else SendByteToServer(reqMsg, value);
        }

        // ----------------------------------------------------------------------
        // serialization. FastBufferWriter is fixed-capacity, so each message
        // sizes itself first.
        // ----------------------------------------------------------------------

        private static void WriteData(FastBufferWriter w, in CassetteData d)
        {
            // Null strings are written as empty, so the receiver reads empty strings, never null.
            // The order must match ReadData and DataSize.
            w.WriteValueSafe(d.Id ?? string.Empty);
            w.WriteValueSafe(d.FileName ?? string.Empty);
            w.WriteValueSafe(d.Timestamp ?? string.Empty);
            w.WriteValueSafe(d.Duration);
            w.WriteValueSafe(d.Value);
            w.WriteValueSafe(d.Breakdown ?? string.Empty);
        }

        private static CassetteData ReadData(FastBufferReader r)
        {
            r.ReadValueSafe(out string id);
            r.ReadValueSafe(out string file);
            r.ReadValueSafe(out string time);
            r.ReadValueSafe(out float duration);
            r.ReadValueSafe(out int value);
            r.ReadValueSafe(out string breakdown);
            // Fields are read in WriteData's order: three strings, float duration, int value,
            // breakdown string.
            return new CassetteData { Id = id, FileName = file, Timestamp = time, Duration = duration, Value = value, Breakdown = breakdown };
        }

        private static int DataSize(in CassetteData d)
        {
            return FastBufferWriter.GetWriteSize(d.Id ?? string.Empty)
                 + FastBufferWriter.GetWriteSize(d.FileName ?? string.Empty)
                 + FastBufferWriter.GetWriteSize(d.Timestamp ?? string.Empty)
                 + 4 + 4
                 + FastBufferWriter.GetWriteSize(d.Breakdown ?? string.Empty);
        }

        private static void SendDataToAll(string msg, CassetteData data)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            // Sized exactly to the data, since the writer cannot grow.
            using (var writer = new FastBufferWriter(DataSize(data), Allocator.Temp))
            {
                WriteData(writer, data);
                cmm.SendNamedMessageToAll(msg, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendDataToServer(string msg, CassetteData data)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            using (var writer = new FastBufferWriter(DataSize(data), Allocator.Temp))
            {
                WriteData(writer, data);
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendByteToAll(string msg, byte value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            // One byte is the whole payload.
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                cmm.SendNamedMessageToAll(msg, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendByteToServer(string msg, byte value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendFloatToAll(string msg, float value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            // Four bytes for the single float.
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                cmm.SendNamedMessageToAll(msg, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void SendFloatToServer(string msg, float value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Linear scan of the connected ids; the listener sends use it to skip peers that have
        /// left.
        /// </summary>
        private static bool IsConnected(ulong clientId)
        {
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
            {
                if (id == clientId) return true;
            }
            return false;
        }

        private static void SendStringToServer(string msg, string value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            // Sized for the string alone.
            using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(value), Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        // Only the listeners that are still connected, never this machine.
        private static void SendStringToListeners(string msg, string value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            ulong local = NetworkManager.Singleton.LocalClientId;
            foreach (ulong id in LobbyPeers.Listeners)
            {
                if (id == local || !IsConnected(id)) continue;
                // A fresh writer per recipient, each sized for the string.
                using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(value), Allocator.Temp))
                {
                    writer.WriteValueSafe(value);
                    cmm.SendNamedMessage(msg, id, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void SendByteToListeners(string msg, byte value)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            ulong local = NetworkManager.Singleton.LocalClientId;
            foreach (ulong id in LobbyPeers.Listeners)
            {
                // Same skipping rule as the string send: never this machine, never a disconnected
                // peer.
                if (id == local || !IsConnected(id)) continue;
                using (var writer = new FastBufferWriter(1, Allocator.Temp))
                {
                    writer.WriteValueSafe(value);
                    cmm.SendNamedMessage(msg, id, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }
    }
}
