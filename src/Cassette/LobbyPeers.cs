/*
 * Tracks which clients have announced themselves to the server and sends the host's cassette
 * volume and co-watch state to each newcomer. Register runs against the current NetworkManager. It
 * clears the listeners, installs handlers, lists the host itself, and on a client sends a hello.
 * The hello handler and disconnect hook exist only on the server, while clients take the server's
 * volume through the state handler. Unregister removes all of this so the next Register installs
 * it again.
 */
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;

namespace Operator.Cassette;

/// <summary>
/// Every client of the server that hosts this lobby.
///
/// Clients announce themselves to the server, and states from anyone but the server (id 0)
/// are ignored.
/// </summary>
internal static class LobbyPeers
{
    const string MsgHello = "Op_Hello";
    const string MsgState = "Op_State";

    static readonly HashSet<ulong> _listeners = new HashSet<ulong>();
    static bool _registered;

    internal static IReadOnlyCollection<ulong> Listeners => _listeners;

    internal static void Register()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net.CustomMessagingManager == null) return;
        _listeners.Clear();
        // Handlers are installed only on the first Register after start or Unregister; later calls
        // just reset the listeners and resend the hello.
        if (!_registered)
        {
            net.CustomMessagingManager.RegisterNamedMessageHandler(MsgState, OnState);
            if (net.IsServer)
            {
                net.CustomMessagingManager.RegisterNamedMessageHandler(MsgHello, OnHello);
                net.OnClientDisconnectCallback += Drop;
            }
        }

        // The host listens too; clients announce themselves to it.
        if (net.IsServer)
            _listeners.Add(net.LocalClientId);
        else
        {
            using FastBufferWriter hello = new FastBufferWriter(1, Allocator.Temp);
            // The byte's value does not matter; OnHello never reads the payload.
            byte ping = 0;
            hello.WriteValueSafe(in ping);
            net.CustomMessagingManager.SendNamedMessage(MsgHello, NetworkManager.ServerClientId, hello);
        }

        _registered = true;
    }

    /// <summary>Drops the handlers and listeners so a later connect registers afresh.</summary>
    internal static void Unregister()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net.CustomMessagingManager != null)
        {
            // Each removal is guarded on its own so a failure on one still lets the other run.
            try { net.CustomMessagingManager.UnregisterNamedMessageHandler(MsgHello); } catch { }
            try { net.CustomMessagingManager.UnregisterNamedMessageHandler(MsgState); } catch { }
        }
        net.OnClientDisconnectCallback -= Drop;
        _listeners.Clear();
        _registered = false;
    }

    static void Drop(ulong clientId)
    {
        _listeners.Remove(clientId);
    }

    static void OnHello(ulong from, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (!net.IsServer || net.CustomMessagingManager == null) return;
        if (from == net.LocalClientId) return; // the host is already listed
        _listeners.Add(from);

        using FastBufferWriter state = new FastBufferWriter(sizeof(float), Allocator.Temp);
        float vol = TerminalCassettePlayback.Volume;
        state.WriteValueSafe(in vol);
        net.CustomMessagingManager.SendNamedMessage(MsgState, from, state);

        // Bring the newcomer up to date.
        TerminalCoWatch.SendState(from);
        TelevisionCoWatch.SendSnapshot(from);
    }

    static void OnState(ulong from, FastBufferReader reader)
    {
        NetworkManager net = NetworkManager.Singleton;
        // Ignored on the server and from any sender but the server; a NaN volume is dropped.
        if (net.IsServer || from != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out float vol);
        if (float.IsNaN(vol)) return;
        TerminalCassettePlayback.Volume = vol;
    }
}
