// Stand-in for Unity.Netcode's NetworkObject and NetworkObjectReference (Netcode for GameObjects): spawning gives an id, registers the object and runs OnNetworkSpawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        internal List<NetworkBehaviour> ChildNetworkBehaviours { get; } = new List<NetworkBehaviour>();

        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager;
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host first.");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
            // Objects are local to each process: a joined client spawns its own, owned by itself.
            NetworkObjectId = manager.SpawnManager.NextId();
            // NGO lets only the server spawn (a client gets NotServerException), and a newly
            // spawned object is owned by the server.
            OwnerClientId = manager.LocalClientId;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            ChildNetworkBehaviours.Clear();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (b.NetworkObject != this) continue;
                b.NetworkBehaviourId = (ushort)ChildNetworkBehaviours.Count;
                ChildNetworkBehaviours.Add(b);
                b.InitializeVariables();
            }
            foreach (var b in ChildNetworkBehaviours.ToArray()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            var manager = NetworkManager;
            if (manager != null) manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in ChildNetworkBehaviours.ToArray())
                if (b != null) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// This only sets the owner, while NGO allows the change only on the server and tells the
        /// behaviours of gained and lost ownership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        // Destroying a spawned object despawns it.
        void OnDestroy() => Despawn(false);
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned objects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager != null ? networkManager : NetworkManager.Singleton;
            return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
