// Stand-in for Unity's UNET UnityEngine.Networking.NetworkIdentity, NetworkInstanceId and
// NetworkHash128: identity of a networked object; the netId is handed out by NetworkServer.Spawn.
using System;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }

        public uint Value => value;
        public bool IsEmpty() => value == 0;

        public static NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        internal static NetworkInstanceId Zero = new NetworkInstanceId(0);

        public bool Equals(NetworkInstanceId o) => value == o.value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.value == value;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
    }

    [Serializable]
    public struct NetworkHash128
    {
        public ulong lo, hi;
        public bool IsValid() => lo != 0 || hi != 0;
        public override string ToString() => hi.ToString("x16") + lo.ToString("x16");

        // Built from a string, e.g. a prefab name (FNV-1a over each half).
        public static NetworkHash128 FromName(string s)
        {
            ulong a = 14695981039346656037UL, b = 1099511628211UL ^ 0x9e3779b97f4a7c15UL;
            foreach (char c in s ?? "")
            {
                a = (a ^ c) * 1099511628211UL;
                b = (b ^ (ulong)(c * 31)) * 1099511628211UL;
            }
            return new NetworkHash128 { lo = a, hi = b };
        }
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        // Not serialised fields (private, no [SerializeField]), so clones start unspawned.
        private NetworkInstanceId id;
        private NetworkHash128 hash;

        public bool localPlayerAuthority;

        public NetworkInstanceId netId => id;
        public NetworkHash128 assetId => hash;
        public bool isServer => NetworkServer.active && !id.IsEmpty();
        public bool isClient => NetworkClient.active && !id.IsEmpty();
        public bool hasAuthority { get; private set; }
        public bool isLocalPlayer { get; private set; }
        public NetworkConnection clientAuthorityOwner { get; private set; }
        public NetworkConnection connectionToClient { get; internal set; }
        public NetworkConnection connectionToServer => NetworkClient.active ? NetworkClient.localConnection : null;

        internal void SetAssetId(NetworkHash128 h) { hash = h; }

        // In component order, so writer and reader walk them alike.
        internal NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();

        internal void OnSpawn(NetworkInstanceId newId, NetworkConnection owner, bool player)
        {
            id = newId;
            hasAuthority = true;            // the host holds authority over everything
            clientAuthorityOwner = owner;
            connectionToClient = owner;
            isLocalPlayer = player;
        }

        internal void OnUnspawn() { id = NetworkInstanceId.Zero; hasAuthority = false; }

        private void OnDestroy() { NetworkServer.Forget(this); }
    }
}
