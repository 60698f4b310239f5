// Stand-in for Unity.Netcode's NetworkManager (Netcode for GameObjects): this process hosts (server and client 0) or joins a host as a client (Transport.cs); every message goes through Deliver.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        readonly List<ulong> clients = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;

        double startedAt;
        public NetworkTime ServerTime => IsListening ? new NetworkTime(NetworkConfig.TickRate, Time.unscaledTimeAsDouble - startedAt) : default;

        // Named messages wait for the next frame, as NGO hands them out on a later network tick.
        readonly Queue<(int frame, ulong sender, string name, byte[] payload)> inbox = new Queue<(int, ulong, string, byte[])>();

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        void Update()
        {
            Pump();
            while (inbox.Count > 0 && inbox.Peek().frame < Time.frameCount)
            {
                var m = inbox.Dequeue();
                try { CustomMessagingManager?.Invoke(m.name, m.sender, m.payload); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        // The host session: this process becomes the server and its own client 0.
        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                var response = new ConnectionApprovalResponse();
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = ServerClientId, Payload = NetworkConfig.ConnectionData }, response);
                if (!response.Approved) return false;
            }
            IsServer = IsClient = IsHost = IsListening = true;
            LocalClientId = ServerClientId;
            startedAt = Time.unscaledTimeAsDouble;
            CustomMessagingManager = new CustomMessagingManager(this);
            clients.Clear();
            clients.Add(ServerClientId);
            SpawnSceneObjects();
            Listen();
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // The NetworkObjects already in the scene are spawned now; later ones call Spawn.
        void SpawnSceneObjects()
        {
            foreach (var obj in FindObjectsOfType<NetworkObject>())
                if (!obj.IsSpawned) obj.Spawn();
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            CloseLinks();
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values)) obj.Despawn(false);
            IsServer = IsClient = IsHost = IsListening = false;
            clients.Clear();
            inbox.Clear();
            CustomMessagingManager = null;
            ShutdownInProgress = false;
        }

        // The one way out for every message: one to this process's own id is received here; a named message for another
        // id goes over the transport. Objects are local to each process, so an RPC for another id is dropped.
        internal void Deliver(ulong targetClientId, NetworkMessage message)
        {
            if (targetClientId == LocalClientId) Receive(LocalClientId, message);
            else if (message.Name != null) SendRemote(targetClientId, message);
        }

        // Where a message arrives: RPCs run at once, named messages on the next frame.
        internal void Receive(ulong senderClientId, NetworkMessage message)
        {
            if (message.Name != null)
            {
                inbox.Enqueue((Time.frameCount, senderClientId, message.Name, message.Payload));
                return;
            }
            if (!SpawnManager.SpawnedObjects.TryGetValue(message.ObjectId, out var obj) || message.BehaviourId >= obj.ChildNetworkBehaviours.Count)
            {
                Debug.LogWarning($"RPC {message.RpcId} for object {message.ObjectId} that is not spawned was dropped.");
                return;
            }
            obj.ChildNetworkBehaviours[message.BehaviourId].ReceiveRpc(senderClientId, message.RpcId, message.Payload);
        }
    }

    // What travels between peers: a named message (Name set) or an RPC for one behaviour of a spawned object.
    internal sealed class NetworkMessage
    {
        public string Name;
        public ulong ObjectId;
        public ushort BehaviourId;
        public uint RpcId;
        public byte[] Payload;
    }

    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
        public bool ConnectionApproval;
        public NetworkTransport NetworkTransport;
        public uint TickRate = 30;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;

        public void Add(NetworkPrefab networkPrefab)
        {
            if (!Contains(networkPrefab.Prefab)) prefabs.Add(networkPrefab);
        }

        public bool Contains(GameObject prefab) => prefabs.Exists(p => p.Prefab == prefab);
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        ulong lastId;
        internal ulong NextId() => ++lastId;
    }

    public struct NetworkTime
    {
        public uint TickRate { get; }
        public double Time { get; }
        public int Tick => (int)(Time * TickRate);

        public NetworkTime(uint tickRate, double timeSec)
        {
            TickRate = tickRate;
            Time = timeSec;
        }
    }
}
