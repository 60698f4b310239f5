// Stand-in for Unity.Netcode's CustomMessagingManager (Netcode for GameObjects): named messages reach the handler registered under that name on their target.
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored here, while NGO sends the message with the
        /// chosen delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Deliver(clientId, new NetworkMessage { Name = messageName, Payload = messageStream.ToArray() });

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var message = new NetworkMessage { Name = messageName, Payload = messageStream.ToArray() };
            foreach (ulong id in new List<ulong>(manager.ConnectedClientsIds)) manager.Deliver(id, message);
        }

        // The reader holds its own copy of the sent bytes.
        internal void Invoke(string name, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(payload, Allocator.None));
        }
    }
}
