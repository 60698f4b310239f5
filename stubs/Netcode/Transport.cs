// Stand-in for Unity.Netcode's transport layer and UnityTransport (Netcode for GameObjects): TCP between example processes on this machine.
// Length-prefixed frames carry the join request and its answer, connect and disconnect notices and named messages; objects,
// RPCs and network variables stay local to each process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }

    // One frame: its kind, sender and target ids, the host's ServerTime when the host sent it, a name (the message's, or
    // the refusal reason), bytes (the payload, or the connection data) and ids (the connected clients, on approval).
    internal sealed class Frame
    {
        public const byte Request = 1, Approved = 2, Refused = 3, Connected = 4, Disconnected = 5, Message = 6;
        public byte Kind;
        public ulong Sender, Target;
        public double Time;
        public string Name = "";
        public byte[] Data = new byte[0];
        public ulong[] Ids = new ulong[0];

        public byte[] ToBytes()
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(0);
            w.Write(Kind);
            w.Write(Sender);
            w.Write(Target);
            w.Write(Time);
            w.Write(Name ?? "");
            w.Write(Data?.Length ?? 0);
            if (Data != null) w.Write(Data);
            w.Write(Ids.Length);
            foreach (ulong id in Ids) w.Write(id);
            w.Flush();
            byte[] bytes = body.ToArray();
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            return bytes;
        }

        public static Frame Read(Stream stream)
        {
            int length = new BinaryReader(stream).ReadInt32();
            if (length < 0 || length > 64 << 20) throw new InvalidDataException($"bad frame length {length}");
            var r = new BinaryReader(new MemoryStream(new BinaryReader(stream).ReadBytes(length)));
            var f = new Frame { Kind = r.ReadByte(), Sender = r.ReadUInt64(), Target = r.ReadUInt64(), Time = r.ReadDouble(), Name = r.ReadString() };
            f.Data = r.ReadBytes(r.ReadInt32());
            f.Ids = new ulong[r.ReadInt32()];
            for (int i = 0; i < f.Ids.Length; i++) f.Ids[i] = r.ReadUInt64();
            return f;
        }
    }

    // One TCP connection: a thread queues its frames for the main thread (null once it closes); a send writes a whole frame.
    internal sealed class Link
    {
        public readonly TcpClient Tcp;
        public ulong Id;
        public bool Approved;

        public Link(TcpClient tcp) => Tcp = tcp;

        public void Start(ConcurrentQueue<(Link, Frame)> into)
        {
            var stream = Tcp.GetStream();
            new Thread(() =>
            {
                try { while (true) into.Enqueue((this, Frame.Read(stream))); }
                catch (Exception) { into.Enqueue((this, null)); }
            }) { IsBackground = true, Name = "Netcode link" }.Start();
        }

        public void Send(Frame frame)
        {
            byte[] bytes = frame.ToBytes();
            try { lock (this) Tcp.GetStream().Write(bytes, 0, bytes.Length); }
            catch (Exception) { Close(); }
        }

        public void Close() => Tcp.Close();
    }

    // The network half of NetworkManager: the host listens and approves, a client joins; both pump the frames in Update.
    public partial class NetworkManager
    {
        public bool IsConnectedClient { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;

        TcpListener listener;
        Link server;
        readonly List<Link> links = new List<Link>();
        readonly ConcurrentQueue<(Link link, Frame frame)> arrived = new ConcurrentQueue<(Link, Frame)>();
        ulong nextClientId = 1;

        UnityTransport.ConnectionAddressData? Endpoint => (NetworkConfig.NetworkTransport as UnityTransport)?.ConnectionData;

        // The host listens on the transport's address and port (none without a transport); clients connect there.
        void Listen()
        {
            if (Endpoint is not UnityTransport.ConnectionAddressData at) return;
            try
            {
                listener = new TcpListener(IPAddress.Parse(at.ServerListenAddress ?? at.Address), at.Port);
                listener.Start();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Could not listen on {at.Address}:{at.Port}: {e.Message}");
                listener = null;
                return;
            }
            var l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new Link(l.AcceptTcpClient());
                        lock (links) links.Add(link);
                        link.Start(arrived);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Netcode listener" }.Start();
        }

        // Joins the host at the transport's address: sends the connection data and waits for the host's answer. Approved,
        // this process is client N with its own world (its scene objects spawn here); refused, DisconnectReason says why.
        public bool StartClient()
        {
            if (IsListening || Endpoint is not UnityTransport.ConnectionAddressData at) return false;
            Singleton = this;
            DisconnectReason = string.Empty;
            Frame answer;
            try
            {
                var tcp = new TcpClient();
                server = new Link(tcp);
                if (!tcp.ConnectAsync(at.Address, at.Port).Wait(5000)) throw new TimeoutException("the host did not answer");
                tcp.ReceiveTimeout = 10000;
                server.Send(new Frame { Kind = Frame.Request, Data = NetworkConfig.ConnectionData });
                answer = Frame.Read(tcp.GetStream());
                tcp.ReceiveTimeout = 0;
            }
            catch (Exception e)
            {
                answer = new Frame { Kind = Frame.Refused, Name = $"Could not connect to {at.Address}:{at.Port}: {e.GetBaseException().Message}" };
            }
            if (answer.Kind != Frame.Approved)
            {
                server.Close();
                server = null;
                DisconnectReason = answer.Name;
                return false;
            }
            IsClient = IsListening = IsConnectedClient = true;
            IsServer = IsHost = false;
            LocalClientId = answer.Target;
            startedAt = Time.unscaledTimeAsDouble - answer.Time;
            CustomMessagingManager = new CustomMessagingManager(this);
            clients.Clear();
            clients.AddRange(answer.Ids);
            server.Start(arrived);
            SpawnSceneObjects();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        void CloseLinks()
        {
            listener?.Stop();
            listener = null;
            server?.Close();
            server = null;
            lock (links)
            {
                foreach (Link link in links) link.Close();
                links.Clear();
            }
            while (arrived.TryDequeue(out _)) { }
            IsConnectedClient = false;
            nextClientId = 1;
        }

        // Main thread: what the links brought since the last frame.
        void Pump()
        {
            while (IsListening && arrived.TryDequeue(out var a))
            {
                if (a.link == server) ClientReceive(a.frame);
                else if (IsServer && Linked(a.link)) HostReceive(a.link, a.frame);
            }
        }

        bool Linked(Link link)
        {
            lock (links) return links.Contains(link);
        }

        void HostReceive(Link link, Frame f)
        {
            if (f == null)
            {
                lock (links) links.Remove(link);
                if (!link.Approved) return;
                clients.Remove(link.Id);
                SendToClients(new Frame { Kind = Frame.Disconnected, Sender = link.Id });
                OnClientDisconnectCallback?.Invoke(link.Id);
            }
            else if (f.Kind == Frame.Request && !link.Approved) Approve(link, f.Data);
            else if (f.Kind == Frame.Message && link.Approved)
            {
                if (f.Target == LocalClientId) inbox.Enqueue((Time.frameCount - 1, link.Id, f.Name, f.Data));
                else if (LinkOf(f.Target) is Link to) Send(to, new Frame { Kind = Frame.Message, Sender = link.Id, Target = f.Target, Name = f.Name, Data = f.Data });
            }
        }

        // The game's approval decides; approved, the client learns its id and who is here, and the others learn of it.
        void Approve(Link link, byte[] connectionData)
        {
            var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval || ConnectionApprovalCallback == null };
            if (!response.Approved)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = nextClientId, Payload = connectionData }, response);
            if (!response.Approved)
            {
                Send(link, new Frame { Kind = Frame.Refused, Name = response.Reason ?? string.Empty });
                return;
            }
            link.Id = nextClientId++;
            link.Approved = true;
            clients.Add(link.Id);
            Send(link, new Frame { Kind = Frame.Approved, Target = link.Id, Ids = clients.ToArray() });
            SendToClients(new Frame { Kind = Frame.Connected, Sender = link.Id }, link);
            OnClientConnectedCallback?.Invoke(link.Id);
        }

        void ClientReceive(Frame f)
        {
            if (f == null)
            {
                DisconnectReason = "The host closed the connection.";
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
                return;
            }
            startedAt = Time.unscaledTimeAsDouble - f.Time;
            if (f.Kind == Frame.Message) inbox.Enqueue((Time.frameCount - 1, f.Sender, f.Name, f.Data));
            else if (f.Kind == Frame.Connected)
            {
                if (!clients.Contains(f.Sender)) clients.Add(f.Sender);
                OnClientConnectedCallback?.Invoke(f.Sender);
            }
            else if (f.Kind == Frame.Disconnected && clients.Remove(f.Sender)) OnClientDisconnectCallback?.Invoke(f.Sender);
        }

        // A named message for another id: the host sends it to that client, a client sends it to the host (which relays).
        void SendRemote(ulong targetClientId, NetworkMessage message)
        {
            var f = new Frame { Kind = Frame.Message, Sender = LocalClientId, Target = targetClientId, Name = message.Name, Data = message.Payload };
            Link to = IsServer ? LinkOf(targetClientId) : server;
            if (to != null) Send(to, f);
        }

        Link LinkOf(ulong clientId)
        {
            lock (links) return links.Find(l => l.Approved && l.Id == clientId);
        }

        void SendToClients(Frame f, Link except = null)
        {
            Link[] all;
            lock (links) all = links.ToArray();
            foreach (Link link in all)
                if (link.Approved && link != except) Send(link, f);
        }

        void Send(Link link, Frame f)
        {
            if (IsServer) f.Time = ServerTime.Time;
            link.Send(f);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
            => ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
    }
}
