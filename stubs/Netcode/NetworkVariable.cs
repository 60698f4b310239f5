// Stand-in for Unity.Netcode's NetworkVariable (Netcode for GameObjects): holds the value, checks write permission once spawned, raises OnValueChanged.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        protected NetworkBehaviour Behaviour { get; private set; }
        bool dirty;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        internal void Initialize(NetworkBehaviour behaviour) => Behaviour = behaviour;

        public virtual void SetDirty(bool isDirty) => dirty = isDirty;

        public bool CanClientWrite(ulong clientId)
            => WritePerm == NetworkVariableWritePermission.Server ? clientId == NetworkManager.ServerClientId : clientId == Behaviour.OwnerClientId;
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            this.value = value;
        }

        public virtual T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                if (Behaviour != null && Behaviour.NetworkManager != null && !CanClientWrite(Behaviour.NetworkManager.LocalClientId))
                    throw new InvalidOperationException($"Client {Behaviour.NetworkManager.LocalClientId} may not write this NetworkVariable ({WritePerm} write permission).");
                T previous = this.value;
                this.value = value;
                // The dirty flag is only stored here, while NGO sends dirty variables to clients
                // on its network tick.
                SetDirty(true);
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    // NGO's serializer tables for NetworkVariable types: a plain holder needs none, so these register nothing.
    public static class NetworkVariableSerializationTypes
    {
        public static void InitializeSerializer_UnmanagedByMemcpy<T>() where T : unmanaged { }
        public static void InitializeEqualityChecker_UnmanagedIEquatable<T>() where T : unmanaged, IEquatable<T> { }
    }
}
