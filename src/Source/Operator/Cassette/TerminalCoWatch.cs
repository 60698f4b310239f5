using System.Collections.Generic;
using Operator.Recording;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Operator.Cassette;

/// <summary>
/// Makes cassette videos play at the same time on every machine.
///
/// Each machine plays the file on its own. The host only keeps the machines
/// in step: everybody announces that they have the video and, once they all
/// have, the host starts it everywhere, while players who come in late are
/// put wherever the video is already up to.
/// </summary>
internal static class TerminalCoWatch
{
    /// <summary>One value per kind of command, packed into a single byte. The
    /// meaning of value depends on the kind of command it carries.</summary>
    internal const byte TransportPause = 0;

    internal const byte TransportResume = 1;
    internal const byte TransportSpeed = 2;
    internal const byte TransportVolume = 3;

    /// <summary>Host to client: start playing the file right away.</summary>
    private const string MsgPlay = "Op_CoWatch_Play";

    /// <summary>Client to host: play this video.</summary>
    private const string MsgReqPlay = "Op_CoWatch_ReqPlay";

    /// <summary>Host to client: turn the screen off.</summary>
    private const string MsgStop = "Op_CoWatch_Stop";

    /// <summary>Client to host: turn the screen off.</summary>
    private const string MsgReqStop = "Op_CoWatch_ReqStop";

    /// <summary>Host to client: change the playback transport. Carries a byte
    /// kind, a float value and a float position in seconds.</summary>
    private const string MsgTransport = "Op_CoWatch_Transport";

    /// <summary>Client to host: change the playback transport.</summary>
    private const string MsgReqTransport = "Op_CoWatch_ReqTransport";

    /// <summary>Host to clients: get the file ready, the host is waiting for
    /// everybody to report in.</summary>
    private const string MsgPrepare = "Op_CoWatch_Prepare";

    /// <summary>Client to host: the file is here, play it when everybody is.</summary>
    private const string MsgReady = "Op_CoWatch_Ready";

    /// <summary>Client to host: not getting the file, stop holding the others up.</summary>
    private const string MsgGaveUp = "Op_CoWatch_GaveUp";

    /// <summary>Host to clients: how many players are still being waited on.</summary>
    private const string MsgWaiting = "Op_CoWatch_Waiting";

    /// <summary>Host to clients: stop preparing, the video will not play here.</summary>
    private const string MsgAbort = "Op_CoWatch_Abort";

    /// <summary>Host to one client: the video is already playing, carry on from
    /// there. Carries whether it is paused, the speed, where it is now, the
    /// host time that reading was taken at, and the file's name.</summary>
    private const string MsgState = "Op_CoWatch_State";

    /// <summary>
    /// Seconds of real time between checks for the local file.
    /// </summary>
    private const double FileCheckInterval = 0.25;

    private static readonly PrepareRound _round = new();
    private static string _localPrepareFile = string.Empty;
    /// <summary>
    /// On the host this is set from the round. On clients it comes from MsgWaiting.
    /// </summary>
    private static int _waitingCount;
    private static bool _localReadySent;
    private static bool _localHasFile;
    private static double _nextFileCheck;
    private static readonly ClipWait _localWait = new();
    private static readonly ClipWait _serverWait = new();
    private static readonly PlaybackClock _clock = new();
    private static string _trackedFile = string.Empty;

    /// <summary>Where the video is at the moment somebody joins, so that they
    /// can be put there as soon as they have loaded the file.</summary>
    private static readonly PlaybackClock _joinClock = new();

    /// <summary>
    /// True while waiting for a file in order to join a running video, not as a member of a round.
    /// </summary>
    private static bool _localJoin;
    private static bool _registered;

    /// <summary>Whether this machine is in the middle of waiting for its file.</summary>
    internal static bool IsPreparingLocally => _localPrepareFile.Length > 0;

    /// <summary>Whether this machine is the one handing out the prepare round.</summary>
    internal static bool IsPreparingForLobby
    {
        // Only the host runs a round.
        get { return IsServer && _round.IsActive; }
    }

    /// <summary>Whether fileName is the one already being prepared.</summary>
    internal static bool IsPreparingFile(string fileName)
    {
        // The match is case-insensitive, against either the host's round or this machine's own
        // preparation.
        return string.Equals(_round.FileName, fileName, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(_localPrepareFile, fileName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when shared playback is switched on and the network is running.</summary>
    internal static bool Enabled
    {
        get
        {
            // The config entry may be null, which counts as off.
            return VideoCameraConfig.TerminalCoWatch != null
                && VideoCameraConfig.TerminalCoWatch.Value
                && NetworkManager.Singleton.IsListening;
        }
    }

    private static CustomMessagingManager Cmm
    {
        get { return NetworkManager.Singleton.CustomMessagingManager; }
    }

    private static bool IsServer
    {
        get { return NetworkManager.Singleton.IsServer; }
    }

    internal static void Register()
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Registering twice is skipped. MsgState is handled only on clients, and the request
        // messages only on the host, so the role at registration time decides what is received.
        if (manager.CustomMessagingManager == null || _registered)
        {
            return;
        }

        CustomMessagingManager cmm = manager.CustomMessagingManager;
        cmm.RegisterNamedMessageHandler(MsgPlay, OnPlay);
        cmm.RegisterNamedMessageHandler(MsgStop, OnStop);
        cmm.RegisterNamedMessageHandler(MsgTransport, OnTransport);
        cmm.RegisterNamedMessageHandler(MsgPrepare, OnPrepare);
        cmm.RegisterNamedMessageHandler(MsgWaiting, OnWaiting);
        cmm.RegisterNamedMessageHandler(MsgAbort, OnAbort);
        if (!manager.IsServer)
        {
            cmm.RegisterNamedMessageHandler(MsgState, OnState);
        }

        if (manager.IsServer)
        {
            cmm.RegisterNamedMessageHandler(MsgReqPlay, OnRequestPlay);
            cmm.RegisterNamedMessageHandler(MsgReqStop, OnRequestStop);
            cmm.RegisterNamedMessageHandler(MsgReqTransport, OnRequestTransport);
            cmm.RegisterNamedMessageHandler(MsgReady, OnReady);
            cmm.RegisterNamedMessageHandler(MsgGaveUp, OnGaveUp);
        }

        _registered = true;
    }

    internal static void Unregister()
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm != null)
        {
            string[] names =
            {
                MsgPlay, MsgStop, MsgTransport, MsgReqPlay, MsgReqStop, MsgReqTransport, MsgPrepare,
                MsgReady, MsgGaveUp, MsgWaiting, MsgAbort, MsgState,
            };
            foreach (string name in names)
            {
                // All names are unregistered whatever the role. A failure on any one is ignored so
                // that the rest still run.
                try { cmm.UnregisterNamedMessageHandler(name); }
                catch { /* manager already gone */ }
            }
        }

        // The tracked state and any round are cleared even when no manager is left.
        TrackStop();
        ServerClearPrepare();
        _registered = false;
    }

    /// <summary>
    /// Asks for fileName to be played on every machine. Safe to call on any
    /// machine.
    /// </summary>
    internal static void RequestPlay(string fileName)
    {
        // Without a messaging manager nothing happens, on host or client.
        if (Cmm == null)
        {
            return;
        }

        if (IsServer)
        {
            ServerBeginPrepare(fileName);
        }
        else
        {
            SendStringToServer(MsgReqPlay, fileName);
        }
    }

    /// <summary>
    /// Asks everybody to get the file. The host only starts it on their behalf
    /// once they all have it, so nobody is left playing a screen on their own.
    /// </summary>
    private static void ServerBeginPrepare(string fileName)
    {
        if (!IsServer || Cmm == null || string.IsNullOrEmpty(fileName))
        {
            return;
        }

        // Clearing the tracked file first means a late joiner is told nothing about the previous
        // video while this round is being prepared.
        TrackStop();
        // Every message and check in the round uses the merged name, not the one passed in.
        fileName = CassetteLibrary.GetMergedName(fileName);
        // This is a copy, so adding the host does not change LobbyPeers.Listeners. The host is
        // counted in the round like any other player.
        List<ulong> listeners = new List<ulong>(LobbyPeers.Listeners);
        listeners.Add(NetworkManager.Singleton.LocalClientId);

        _round.Begin(fileName, listeners);
        _serverWait.Start();
        // The host prepares its own file like any peer and reports Ready or GaveUp through
        // ServerMarkReady or ServerMarkGaveUp.
        StartLocalPrepare(fileName);
        Plugin.Log.LogDebug("Waiting for everyone to have '" + fileName + "'.");

        SendStringToAll(MsgPrepare, fileName);
        TerminalCassettePlayback.ApplyPrepareLocally(fileName);
    }

    /// <summary>
    /// Called once a frame. Holds back starting the screen until everybody has
    /// the file, and then starts it on all the machines at once.
    /// </summary>
    internal static void Update()
    {
        // With shared playback off, this machine still reports in so the round can finish. The
        // host keeps running the round for the others.
        if (!Enabled)
        {
            if (_localPrepareFile.Length > 0)
            {
                AckWithoutWatching();
            }
            if (IsServer && _round.IsActive)
            {
                UpdateServerPrepare();
            }
            return;
        }

        if (_localPrepareFile.Length > 0)
        {
            UpdateLocalPrepare();
        }
        if (IsServer && _round.IsActive)
        {
            UpdateServerPrepare();
        }
    }

    private static void UpdateLocalPrepare()
    {
        // Real time is used, and the file check runs at most every FileCheckInterval seconds.
        // Because StartLocalPrepare sets _nextFileCheck to 0, the first check happens on the next
        // Update.
        double now = Time.realtimeSinceStartupAsDouble;
        if (now >= _nextFileCheck)
        {
            _nextFileCheck = now + FileCheckInterval;
            _localHasFile = TerminalCassettePlayback.LocalHasFile(_localPrepareFile);
        }

        // A joiner was never part of a round, so it sends neither Ready nor GaveUp.
        if (_localJoin)
        {
            UpdateJoin();
            return;
        }

        TerminalCassettePlayback.UpdatePrepareStatus(_localHasFile, _waitingCount);

        // Ready is sent at most once per preparation.
        if (_localReadySent)
        {
            return;
        }
        if (_localHasFile)
        {
            _localReadySent = true;
            if (IsServer)
            {
                ServerMarkReady(NetworkManager.Singleton.LocalClientId, _localPrepareFile);
            }
            else
            {
                SendStringToServer(MsgReady, _localPrepareFile);
            }
            return;
        }

        // A machine whose file stops arriving, or never starts to, drops out
        // so that the others are not held up.
        bool stalled = _localWait.IsStalled();
        // Until the wait reports stalled or nothing coming, this machine keeps waiting.
        if (!stalled && !_localWait.IsNothingComing())
        {
            return;
        }

        // The name is captured because ClearLocalPrepare empties _localPrepareFile before it is
        // reported.
        string file = _localPrepareFile;
        if (stalled)
        {
            Plugin.Log.LogWarning("'" + file + "' stopped arriving, dropping out of shared playback.");
        }
        else
        {
            Plugin.Log.LogInfo("'" + file + "' is not coming to this machine, dropping out of shared playback.");
        }

        ClearLocalPrepare();
        TerminalCassettePlayback.ApplyAbortLocally();

        if (IsServer)
        {
            ServerMarkGaveUp(NetworkManager.Singleton.LocalClientId, file);
        }
        else
        {
            SendStringToServer(MsgGaveUp, file);
        }
    }

    /// <summary>With shared playback switched off, drops the local preparation
    /// and still reports in, so that nobody is held up.</summary>
    private static void AckWithoutWatching()
    {
        // Both values are captured before ClearLocalPrepare resets them.
        string file = _localPrepareFile;
        bool join = _localJoin;
        ClearLocalPrepare();
        TerminalCassettePlayback.ApplyAbortLocally();

        if (join)
        {
            // Nobody else had to wait for this one.
            return;
        }

        if (IsServer)
        {
            ServerMarkReady(NetworkManager.Singleton.LocalClientId, file);
        }
        else
        {
            SendStringToServer(MsgReady, file);
        }
    }

    /// <summary>Server only: notes that a client has the file.</summary>
    private static void ServerMarkReady(ulong clientId, string fileName)
    {
        if (!IsServer)
        {
            return;
        }
        _round.MarkReady(clientId, fileName);
    }

    private static bool IsConnected(ulong clientId)
    {
        foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
        {
            if (id == clientId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Server only: notes that a client will not get the file.</summary>
    private static void ServerMarkGaveUp(ulong clientId, string fileName)
    {
        if (!IsServer)
        {
            return;
        }
        _round.MarkGaveUp(clientId, fileName);
    }

    private static void UpdateServerPrepare()
    {
        NetworkManager manager = NetworkManager.Singleton;

        // Once the host's own wait stalls, the round gives up on whoever is still pending among
        // the connected ids. The wait is cleared so this does not fire again on every frame.
        if (_serverWait.IsStalled())
        {
            _round.GiveUpPending(manager.ConnectedClientsIds);
            _serverWait.Clear();
        }

        int waiting = _round.CountWaiting(manager.ConnectedClientsIds);
        // Zero falls through to finishing the round.
        if (waiting > 0)
        {
            // Only sent when the number actually changes.
            if (_round.IsNewWaiting(waiting))
            {
                _waitingCount = waiting;
                // The count travels as one byte, so anything above 255 is sent as 255. For
                // example, 300 waiting shows as 255.
                SendByteToAll(MsgWaiting, (byte)Mathf.Min(waiting, 255));
            }
            return;
        }

        // The outcome is taken before ServerClearPrepare wipes the round. ServerClearPrepare also
        // ends the host's own local preparation.
        PrepareOutcome outcome = _round.Finish();
        ServerClearPrepare();

        string file = outcome.FileName;
        int playerCount = outcome.Ready.Count;
        int notPlaying = outcome.GaveUp.Count;
        // The host can be in GaveUp rather than Ready. It still drives the others and tracks the
        // clock, but its own screen is aborted.
        bool hostPlays = outcome.Ready.Contains(manager.LocalClientId);

        // With nobody ready, TrackPlay is never called, so late joiners are sent no state for this
        // file.
        if (playerCount == 0)
        {
            Plugin.Log.LogWarning("Nobody has '" + file + "', so there is nothing to play.");
            TerminalCassettePlayback.ApplyAbortLocally();
            SendByteToAll(MsgAbort, 0);
            return;
        }

        if (notPlaying > 0)
        {
            Plugin.Log.LogWarning(
                notPlaying + " of " + (playerCount + notPlaying)
                + " players never got '" + file + "'. Playing for rest.");
        }
        else
        {
            Plugin.Log.LogDebug("All peers have '" + file + "', starting synchronized playback.");
        }

        // Remembers what is playing, so that late joiners can be put at the
        // right point.
        TrackPlay(file);

        TerminalCassettePlayback.HidePrepareStatus();
        // A host with shared playback off still coordinates the round but does not play.
        if (Enabled && hostPlays)
        {
            TerminalCassettePlayback.ApplyPlayLocally(file);
        }
        else
        {
            TerminalCassettePlayback.ApplyAbortLocally();
        }

        foreach (ulong id in outcome.Ready)
        {
            // The host has already applied the play locally. Clients that left during the round
            // are skipped.
            if (id != manager.LocalClientId && IsConnected(id))
            {
                SendStringTo(MsgPlay, id, file);
            }
        }
        foreach (ulong id in outcome.GaveUp)
        {
            if (id != manager.LocalClientId && IsConnected(id))
            {
                SendByteTo(MsgAbort, id, 0);
            }
        }

        // Peers that were not part of this round are told where the video is,
        // so that they can join it.
        foreach (ulong id in LobbyPeers.Listeners)
        {
            // Round members were already told to play or abort. Only connected listeners outside
            // the round get the running state.
            if (outcome.Ready.Contains(id) || outcome.GaveUp.Contains(id) || !IsConnected(id))
            {
                continue;
            }
            SendState(id);
        }
    }

    /// <summary>Stops the screen, and stops it everywhere.</summary>
    internal static void RequestStop()
    {
        if (Cmm == null)
        {
            return;
        }

        if (IsServer)
        {
            ServerClearPrepare();
            TrackStop();
            TerminalCassettePlayback.ApplyStopLocally();
            SendByteToAll(MsgStop, 0);
        }
        else
        {
            // The client ends its own preparation at once rather than waiting for MsgStop.
            ClearLocalPrepare();
            SendByteToServer(MsgReqStop, 0);
        }
    }

    private static void ServerClearPrepare()
    {
        _round.Clear();
        _serverWait.Clear();
        ClearLocalPrepare();
    }

    private static void TrackPlay(string fileName)
    {
        _trackedFile = fileName;
        // The clock runs on server time. Joiners measure against their own ServerTime, so both
        // sides read the same timeline.
        _clock.Start(NetworkManager.Singleton.ServerTime.Time);
    }

    internal static void TrackStop()
    {
        _trackedFile = string.Empty;
        _clock.Stop();
    }

    private static void TrackTransport(byte kind, float value, float position)
    {
        // With nothing tracked, the clock is left alone. ApplyAsServer still applies and forwards
        // the command.
        if (_trackedFile.Length == 0)
        {
            return;
        }

        // The reported position is always applied first, and then the kind. Volume and unknown
        // kinds only move the position.
        double now = NetworkManager.Singleton.ServerTime.Time;
        _clock.Seek(position, now);
        switch (kind)
        {
            case TransportPause:
                _clock.Pause(now);
                break;
            case TransportResume:
                _clock.Resume(now);
                break;
            case TransportSpeed:
                _clock.SetSpeed(value, now);
                break;
            default:
                break;
        }
    }

    /// <summary>Keeps a joiner waiting until its own file is here.</summary>
    private static void UpdateJoin()
    {
        string file = _localPrepareFile;
        // _localHasFile is refreshed only every FileCheckInterval, so the join can start up to
        // that long after the file lands.
        if (_localHasFile)
        {
            ClearLocalPrepare();
            TerminalCassettePlayback.HidePrepareStatus();
            // If the join cannot be applied, the screen is aborted instead of being left on the
            // prepare status.
            if (!TryJoinNow(file))
            {
                TerminalCassettePlayback.ApplyAbortLocally();
            }
            return;
        }

        bool stalled = _localWait.IsStalled();
        if (!stalled && !_localWait.IsNothingComing())
        {
            return;
        }

        if (stalled)
        {
            Plugin.Log.LogWarning("'" + file + "' stopped arriving, so it will not play here.");
        }
        else
        {
            Plugin.Log.LogInfo("'" + file + "' is not coming to this machine, so it will not play here.");
        }

        ClearLocalPrepare();
        TerminalCassettePlayback.ApplyAbortLocally();
    }

    /// <summary>Puts this machine on a video that is already running, waiting
    /// for its own file first if it is not here yet.</summary>
    private static void StartJoin(string fileName, double position, double stamp, float speed, bool paused)
    {
        // This must come before TryJoinNow, which reads _joinClock to work out the current
        // position.
        _joinClock.Restore(position, stamp, speed, paused);

        if (TryJoinNow(fileName))
        {
            return;
        }

        // StartLocalPrepare resets _localJoin to false, so the join flag has to be set after it.
        // Otherwise the wait would be treated as a round member and send Ready or GaveUp.
        StartLocalPrepare(fileName);
        _localJoin = true;
        TerminalCassettePlayback.ApplyPrepareLocally(fileName);
    }

    /// <summary>Carries on from where the video currently is, straight away, if
    /// its file is already here.</summary>
    private static bool TryJoinNow(string fileName)
    {
        double now = NetworkManager.Singleton.ServerTime.Time;
        double position = _joinClock.Position(now);
        if (!TerminalCassettePlayback.ApplyJoinLocally(fileName, position, _joinClock.Speed, _joinClock.IsPaused))
        {
            return false;
        }

        Plugin.Log.LogDebug("Joined '" + fileName + "' that is already playing, "
            + position.ToString("0") + " seconds in.");
        return true;
    }

    /// <summary>Server only: tells a client where the running video is at
    /// right now.</summary>
    internal static void SendState(ulong clientId)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null || !IsServer || _trackedFile.Length == 0)
        {
            return;
        }
        // The host never sends the state to itself.
        if (clientId == NetworkManager.Singleton.LocalClientId)
        {
            return;
        }

        double now = NetworkManager.Singleton.ServerTime.Time;
        // The header is 1 + 4 + 8 + 8 = 21 bytes, and the name's write size is added on top. The
        // write order must stay exactly as OnState reads it: paused, speed, position, stamp, name.
        const int head = sizeof(bool) + sizeof(float) + sizeof(double) + sizeof(double);
        int size = head + FastBufferWriter.GetWriteSize(_trackedFile);
        using (FastBufferWriter writer = new FastBufferWriter(size, Allocator.Temp))
        {
            bool paused = _clock.IsPaused;
            writer.WriteValueSafe(paused);

            float speed = _clock.Speed;
            writer.WriteValueSafe(speed);

            double position = _clock.Position(now);
            writer.WriteValueSafe(position);
            // The stamp is the same time the position was taken at, so the receiver can carry the
            // position forward to its own now.
            writer.WriteValueSafe(now);

            writer.WriteValueSafe(_trackedFile);
            cmm.SendNamedMessage(MsgState, clientId, writer);
            Plugin.Log.LogDebug("Sent the playing state of '" + _trackedFile + "' to client " + clientId + ".");
        }
    }

    private static void OnState(ulong sender, FastBufferReader reader)
    {
        // State is only taken from the server. The host ignores it.
        if (IsServer || sender != NetworkManager.ServerClientId)
        {
            return;
        }

        // These reads mirror SendState field for field. Changing the order or a type on one side
        // only would misread every later field.
        reader.ReadValueSafe(out bool paused);
        reader.ReadValueSafe(out float speed);
        reader.ReadValueSafe(out double position);
        reader.ReadValueSafe(out double stamp);
        reader.ReadValueSafe(out string fileName);

        if (!Enabled)
        {
            return;
        }
        if (!ClipName.IsSafe(fileName))
        {
            return;
        }

        // A machine that is already playing, or already joining, keeps what
        // it has.
        if (TerminalCassettePlayback.IsPlaying)
        {
            return;
        }
        // A join already under way is kept. A preparation for a round is dropped in favour of
        // joining the running video.
        if (IsPreparingLocally)
        {
            if (_localJoin)
            {
                return;
            }
            ClearLocalPrepare();
        }

        StartJoin(fileName, position, stamp, speed, paused);
    }

    private static void StartLocalPrepare(string fileName)
    {
        _localJoin = false;
        _localPrepareFile = fileName;
        _localReadySent = false;
        _waitingCount = 0;
        _localHasFile = false;
        _nextFileCheck = 0;
        _localWait.Start();
    }

    private static void ClearLocalPrepare()
    {
        _localJoin = false;
        _localPrepareFile = string.Empty;
        _localReadySent = false;
        _waitingCount = 0;
        _localHasFile = false;
        _nextFileCheck = 0;
        _localWait.Clear();
    }

    /// <summary>
    /// Pauses, resumes, seeks or changes the speed on all the machines. Safe
    /// to call on any machine.
    /// </summary>
    internal static void RequestTransport(byte kind, float value, float positionSeconds)
    {
        if (Cmm == null)
        {
            return;
        }

        if (IsServer)
        {
            ApplyAsServer(kind, value, positionSeconds);
        }
        else
        {
            SendTransportToServer(kind, value, positionSeconds);
        }
    }

    /// <summary>The host changes its own screen and tells everybody else.</summary>
    private static void ApplyAsServer(byte kind, float value, float positionSeconds)
    {
        TerminalCassettePlayback.ApplyTransportLocally(kind, value, positionSeconds);
        TrackTransport(kind, value, positionSeconds);
        SendTransportToAll(kind, value, positionSeconds);
    }

    // --- Server side: receipt of requests, fanned out --------------------

    private static void OnRequestPlay(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out string fileName);
        // Names that fail ClipName.IsSafe are dropped without reply.
        if (!ClipName.IsSafe(fileName))
        {
            return;
        }
        // A round already under way is not restarted.
        if (_round.IsActive)
        {
            return;
        }
        ServerBeginPrepare(fileName);
    }

    private static void OnPrepare(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            // The host set the round going itself, locally.
            return;
        }
        reader.ReadValueSafe(out string fileName);
        if (!ClipName.IsSafe(fileName))
        {
            return;
        }
        StartLocalPrepare(fileName);
        TerminalCassettePlayback.ApplyPrepareLocally(fileName);
    }

    private static void OnReady(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out string fileName);
        ServerMarkReady(sender, fileName);
    }

    private static void OnGaveUp(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out string fileName);
        ServerMarkGaveUp(sender, fileName);
    }

    private static void OnWaiting(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            return;
        }
        reader.ReadValueSafe(out byte waiting);
        _waitingCount = waiting;
    }

    private static void OnAbort(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            return;
        }
        ClearLocalPrepare();
        TerminalCassettePlayback.ApplyAbortLocally();
    }

    private static void OnPlay(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            // The host already did this itself.
            return;
        }

        reader.ReadValueSafe(out string fileName);
        // Any preparation ends here, even when the play is then aborted.
        ClearLocalPrepare();
        if (!Enabled || !ClipName.IsSafe(fileName))
        {
            TerminalCassettePlayback.ApplyAbortLocally();
            return;
        }
        TerminalCassettePlayback.HidePrepareStatus();
        TerminalCassettePlayback.ApplyPlayLocally(fileName);
    }

    /// <summary>
    /// Any client's request stops the video for everybody, the host included.
    /// </summary>
    private static void OnRequestStop(ulong sender, FastBufferReader reader)
    {
        ServerClearPrepare();
        TrackStop();
        TerminalCassettePlayback.ApplyStopLocally();
        SendByteToAll(MsgStop, 0);
    }

    private static void OnStop(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            return;
        }
        ClearLocalPrepare();
        TerminalCassettePlayback.ApplyStopLocally();
    }

    private static void OnRequestTransport(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out float value);
        reader.ReadValueSafe(out float position);
        // Client requests take the same path as the host's own, so the host screen, the clock and
        // every peer are all updated.
        ApplyAsServer(kind, value, position);
    }

    private static void OnTransport(ulong sender, FastBufferReader reader)
    {
        // The host already applied this in ApplyAsServer. Clients apply it to the screen only and
        // do not track the clock.
        if (IsServer)
        {
            return;
        }
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out float value);
        reader.ReadValueSafe(out float position);
        TerminalCassettePlayback.ApplyTransportLocally(kind, value, position);
    }

    // --- Sending ---------------------------------------------------------

    private static void SendStringToAll(string msg, string value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        // The buffer is sized exactly to the string's write size.
        using (FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(value), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessageToAll(msg, writer);
        }
    }

    private static void SendStringTo(string msg, ulong clientId, string value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        using (FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(value), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessage(msg, clientId, writer);
        }
    }

    private static void SendStringToServer(string msg, string value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        using (FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(value), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer);
        }
    }

    private static void SendByteToAll(string msg, byte value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        // The buffer holds exactly one byte.
        using (FastBufferWriter writer = new FastBufferWriter(sizeof(byte), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessageToAll(msg, writer);
        }
    }

    private static void SendByteTo(string msg, ulong clientId, byte value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        using (FastBufferWriter writer = new FastBufferWriter(sizeof(byte), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessage(msg, clientId, writer);
        }
    }

    private static void SendByteToServer(string msg, byte value)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        using (FastBufferWriter writer = new FastBufferWriter(sizeof(byte), Allocator.Temp))
        {
            writer.WriteValueSafe(value);
            cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer);
        }
    }

    private static void SendTransportToAll(byte kind, float value, float positionSeconds)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        // 1 + 4 + 4 = 9 bytes. OnTransport and OnRequestTransport read kind, value and position in
        // this same order.
        const int size = (sizeof(byte)) + (sizeof(float) * 2);
        using (FastBufferWriter writer = new FastBufferWriter(size, Allocator.Temp))
        {
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(value);
            writer.WriteValueSafe(positionSeconds);
            cmm.SendNamedMessageToAll(MsgTransport, writer);
        }
    }

    private static void SendTransportToServer(byte kind, float value, float positionSeconds)
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm == null)
        {
            return;
        }
        const int size = (sizeof(byte)) + (sizeof(float) * 2);
        using (FastBufferWriter writer = new FastBufferWriter(size, Allocator.Temp))
        {
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(value);
            writer.WriteValueSafe(positionSeconds);
            cmm.SendNamedMessage(MsgReqTransport, NetworkManager.ServerClientId, writer);
        }
    }
}
