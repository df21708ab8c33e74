// Stand-in for Unity's UNET UnityEngine.Networking.NetworkIdentity and NetworkInstanceId: identity
// of a networked object; the netId is handed out by NetworkServer.Spawn.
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

        public bool Equals(NetworkInstanceId o) => value == o.value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.value == value;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        // Not serialised fields (private, no [SerializeField]), so clones start unspawned.
        private NetworkInstanceId id;

        public NetworkInstanceId netId => id;
        public bool hasAuthority { get; private set; }
        public bool isLocalPlayer { get; private set; }

        // In component order, so writer and reader walk them alike.
        internal NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();

        internal void OnSpawn(NetworkInstanceId newId, bool player)
        {
            id = newId;
            hasAuthority = true;            // the host holds authority over everything
            isLocalPlayer = player;
        }

        private void OnDestroy() { NetworkServer.Forget(this); }
    }
}
