// Stand-in for Unity.Netcode's NetworkBehaviour and RPC plumbing (Netcode for GameObjects): the send/receive members that weaved (hand-expanded) RPCs call.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // A class registers one per RPC id (from its static constructor); it reads the arguments and calls the RPC method.
    public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        protected enum __RpcExecStage { None = 0, Send = 0, Execute = 1, Server = 1, Client = 1 }

        // Execute while the registered handler runs (set by the receive side).
        protected __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        static readonly Dictionary<uint, RpcReceiveHandler> rpcHandlers = new Dictionary<uint, RpcReceiveHandler>();

        NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject != null ? networkObject : (networkObject = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ushort NetworkBehaviourId { get; internal set; }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        // Hands the NetworkVariable fields their behaviour (for write permissions), as NGO does at spawn.
        internal void InitializeVariables()
        {
            for (var t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType) && f.GetValue(this) is NetworkVariableBase v)
                        v.Initialize(this);
        }

        protected static void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) => rpcHandlers[hash] = handler;

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
            => new FastBufferWriter(1024, Allocator.Temp, rpcDelivery == RpcDelivery.Reliable ? int.MaxValue : 1300);

        /// <summary>
        /// The delivery and params are ignored, and from a joined client the server id is not this
        /// process's, so Deliver drops the RPC, while NGO sends it to the server.
        /// </summary>
        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager.Deliver(NetworkManager.ServerClientId, RpcMessage(rpcMethodId, bufferWriter));
            bufferWriter.Dispose();
        }

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
            => new FastBufferWriter(1024, Allocator.Temp, rpcDelivery == RpcDelivery.Reliable ? int.MaxValue : 1300);

        /// <summary>
        /// Deliver drops the RPC for every target id but this process's own, while NGO sends it to
        /// each target client; the delivery argument is also ignored here.
        /// </summary>
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            var message = RpcMessage(rpcMethodId, bufferWriter);
            foreach (ulong id in new List<ulong>(clientRpcParams.Send.TargetClientIds ?? NetworkManager.ConnectedClientsIds))
                NetworkManager.Deliver(id, message);
            bufferWriter.Dispose();
        }

        NetworkMessage RpcMessage(uint rpcId, FastBufferWriter writer)
            => new NetworkMessage { ObjectId = NetworkObjectId, BehaviourId = NetworkBehaviourId, RpcId = rpcId, Payload = writer.ToArray() };

        internal void ReceiveRpc(ulong senderClientId, uint rpcId, byte[] payload)
        {
            if (!rpcHandlers.TryGetValue(rpcId, out var handler))
            {
                Debug.LogError($"RPC {rpcId} on {GetType().Name} has no registered handler.");
                return;
            }
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = senderClientId } } };
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { handler(this, new FastBufferReader(payload, Allocator.None), rpcParams); }
            finally { __rpc_exec_stage = __RpcExecStage.None; }
        }
    }

    // A plain [ServerRpc]/[ClientRpc] method is not weaved: calling it runs its body.
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public enum RpcDelivery { Reliable, Unreliable }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
        public ClientRpcParams Client;
    }
}
