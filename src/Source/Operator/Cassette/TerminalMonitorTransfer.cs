using Operator.Recording;
using Unity.Collections;
using Unity.Netcode;

namespace Operator.Cassette;

/// <summary>
/// Moves the terminal's cassette video onto a ship monitor for the whole
/// lobby.
///
/// Each machine puts the file on its own monitor. The host decides: a client
/// only asks, and the host starts or stops the monitor on every machine.
/// </summary>
internal static class TerminalMonitorTransfer
{
    /// <summary>Host to client: put the file on the monitor. Carries the
    /// monitor's index and the file's name.</summary>
    private const string MsgPlay = "Op_Monitor_Play";

    /// <summary>Client to host: put this file on the monitor.</summary>
    private const string MsgReqPlay = "Op_Monitor_ReqPlay";

    /// <summary>Host to client: give the monitor back to the ship.</summary>
    private const string MsgStop = "Op_Monitor_Stop";

    /// <summary>Client to host: give the monitor back to the ship.</summary>
    private const string MsgReqStop = "Op_Monitor_ReqStop";

    private static bool _registered;
    private static bool _eventsHooked;

    /// <summary>True when the network is running, so the host can hand the
    /// monitor out.</summary>
    internal static bool Enabled
    {
        get { return NetworkManager.Singleton.IsListening; }
    }

    /// <summary>Whether a recording is on a ship monitor on this machine.</summary>
    internal static bool IsActive
    {
        get { return MonitorPlayback.IsActive; }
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
        if (manager.CustomMessagingManager == null || _registered)
        {
            return;
        }

        CustomMessagingManager cmm = manager.CustomMessagingManager;
        cmm.RegisterNamedMessageHandler(MsgPlay, OnPlay);
        cmm.RegisterNamedMessageHandler(MsgStop, OnStop);
        if (manager.IsServer)
        {
            cmm.RegisterNamedMessageHandler(MsgReqPlay, OnRequestPlay);
            cmm.RegisterNamedMessageHandler(MsgReqStop, OnRequestStop);
        }

        if (!_eventsHooked)
        {
            MonitorPlayback.LocalPlaybackFinished += OnLocalPlaybackEnded;
            MonitorPlayback.LocalPlaybackFailed += OnLocalPlaybackEnded;
            _eventsHooked = true;
        }

        _registered = true;
    }

    internal static void Unregister()
    {
        CustomMessagingManager cmm = Cmm;
        if (cmm != null)
        {
            string[] names = { MsgPlay, MsgReqPlay, MsgStop, MsgReqStop };
            foreach (string name in names)
            {
                try { cmm.UnregisterNamedMessageHandler(name); }
                catch { /* manager already gone */ }
            }
        }

        if (_eventsHooked)
        {
            MonitorPlayback.LocalPlaybackFinished -= OnLocalPlaybackEnded;
            MonitorPlayback.LocalPlaybackFailed -= OnLocalPlaybackEnded;
            _eventsHooked = false;
        }

        ForceLocalStop();
        _registered = false;
    }

    /// <summary>
    /// Asks for fileName to be shown on the monitor on every machine. Safe to
    /// call on any machine.
    /// </summary>
    internal static void RequestPlay(string fileName, int monitorIndex)
    {
        if (Cmm == null)
        {
            return;
        }

        if (IsServer)
        {
            ApplyPlay(fileName, monitorIndex);
            SendPlay(MsgPlay, fileName, monitorIndex, toServer: false);
        }
        else
        {
            SendPlay(MsgReqPlay, fileName, monitorIndex, toServer: true);
        }
    }

    /// <summary>Gives the monitor back to the ship, on every machine.</summary>
    internal static void RequestStop()
    {
        if (Cmm == null)
        {
            return;
        }

        if (IsServer)
        {
            MonitorPlayback.Stop();
            SendStop(MsgStop, toServer: false);
        }
        else
        {
            SendStop(MsgReqStop, toServer: true);
        }
    }

    /// <summary>Gives this machine's monitor back to the ship without telling
    /// anybody, for when the ship leaves or the round is torn down.</summary>
    internal static void ForceLocalStop()
    {
        MonitorPlayback.Stop();
    }

    /// <summary>Called once a frame. Keeps the recording on its monitor.</summary>
    internal static void Update()
    {
        MonitorPlayback.Update();
    }

    /// <summary>Puts the file on this machine's monitor and takes it off the
    /// terminal here.</summary>
    private static void ApplyPlay(string fileName, int monitorIndex)
    {
        if (!MonitorPlayback.Play(fileName, monitorIndex))
        {
            return;
        }

        string handedOff = TerminalCassettePlayback.StopForHandoff();
        TerminalCassettePlayback.SetupHandlerForMonitor();
        if (!string.IsNullOrEmpty(handedOff))
        {
            Plugin.Log.LogDebug("Moved '" + handedOff + "' off the terminal, monitor " + monitorIndex + " shows '" + fileName + "'.");
        }
    }

    /// <summary>
    /// This machine's monitor reached the end of the recording or let go of it.
    /// The host's monitor ends it for everybody; a client only lets go of its
    /// own.
    /// </summary>
    private static void OnLocalPlaybackEnded()
    {
        if (IsServer)
        {
            RequestStop();
        }
        else
        {
            MonitorPlayback.Stop();
        }
    }

    // --- Receiving -------------------------------------------------------

    private static void OnRequestPlay(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int monitorIndex);
        reader.ReadValueSafe(out string fileName);
        if (!ClipName.IsSafe(fileName))
        {
            return;
        }
        RequestPlay(fileName, monitorIndex);
    }

    private static void OnPlay(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            // The host already did this itself.
            return;
        }

        reader.ReadValueSafe(out int monitorIndex);
        reader.ReadValueSafe(out string fileName);
        if (!ClipName.IsSafe(fileName))
        {
            return;
        }
        ApplyPlay(fileName, monitorIndex);
    }

    private static void OnRequestStop(ulong sender, FastBufferReader reader)
    {
        RequestStop();
    }

    private static void OnStop(ulong sender, FastBufferReader reader)
    {
        if (IsServer)
        {
            return;
        }
        MonitorPlayback.Stop();
    }

    // --- Sending ---------------------------------------------------------

    private static void SendPlay(string msg, string fileName, int monitorIndex, bool toServer)
    {
        CustomMessagingManager cmm = Cmm;
        using (FastBufferWriter writer = new FastBufferWriter(sizeof(int) + FastBufferWriter.GetWriteSize(fileName), Allocator.Temp))
        {
            writer.WriteValueSafe(monitorIndex);
            writer.WriteValueSafe(fileName);
            if (toServer)
            {
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer);
            }
            else
            {
                cmm.SendNamedMessageToAll(msg, writer);
            }
        }
    }

    private static void SendStop(string msg, bool toServer)
    {
        CustomMessagingManager cmm = Cmm;
        using (FastBufferWriter writer = new FastBufferWriter(sizeof(byte), Allocator.Temp))
        {
            writer.WriteValueSafe((byte)0);
            if (toServer)
            {
                cmm.SendNamedMessage(msg, NetworkManager.ServerClientId, writer);
            }
            else
            {
                cmm.SendNamedMessageToAll(msg, writer);
            }
        }
    }
}
