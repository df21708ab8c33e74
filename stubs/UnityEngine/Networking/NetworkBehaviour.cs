// Stand-in for Unity's UNET UnityEngine.Networking.NetworkBehaviour: dirty bits, the OnSerialize /
// OnDeserialize pair, start callbacks, and hand-registered command / RPC delegates that reach the
// local handlers through a real byte round trip (see NetworkServer).
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);

        private NetworkIdentity identity;
        private uint dirty;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (!identity) identity = GetComponent<NetworkIdentity>();
                return identity;
            }
        }

        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool hasAuthority => netIdentity && netIdentity.hasAuthority;

        protected uint syncVarDirtyBits => dirty;
        public void SetDirtyBit(uint bits) { dirty |= bits; }
        public void ClearAllDirtyBits() { dirty = 0; }
        internal uint DirtyBits => dirty;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnNetworkDestroy() { }

        // ---- hand-registered commands and RPCs, keyed by hash ----
        private struct Invoker { public Type type; public CmdDelegate call; public bool command; }
        private static readonly Dictionary<int, Invoker> invokers = new Dictionary<int, Invoker>();

        protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func)
        {
            invokers[cmdHash] = new Invoker { type = invokeClass, call = func, command = true };
        }
        protected static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func)
        {
            invokers[cmdHash] = new Invoker { type = invokeClass, call = func, command = false };
        }

        // The writer holds a full message: size slot, type (2 RPC, 5 command), packed hash,
        // netId, payload.
        protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName)
        {
            // The channelId argument is ignored in this stub: the finished message is only queued
            // on the single local connection, while Unity sends an RPC on that channel to its
            // ready clients.
            if (!NetworkServer.active) { Debug.LogWarning("Network: rpc " + rpcName + " refused: not the server"); return; }
            writer.FinishMessage();
            NetworkServer.localConnection.SendBytes(writer.ToArray());
        }
        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName)
        {
            if (!hasAuthority && !isLocalPlayer) { Debug.LogWarning("Network: command " + cmdName + " refused: no authority"); return; }
            var conn = NetworkClient.localConnection;
            if (conn == null) { Debug.LogWarning("Network: command " + cmdName + " refused: no connection"); return; }
            // The channelId argument is ignored here too: the command is only queued on the local
            // client connection, while Unity sends it to the server on the given channel.
            writer.FinishMessage();
            conn.SendBytes(writer.ToArray());
        }

        // Handles an RPC or command body (after size and type): finds the object and its
        // component of the registered type, and calls the delegate.
        internal static void Invoke(NetworkReader r, bool command)
        {
            int hash = (int)r.ReadPackedUInt32();
            var nid = r.ReadNetworkId();
            if (!invokers.TryGetValue(hash, out var inv) || inv.command != command)
            {
                Debug.LogWarning("Network: no handler for " + (command ? "command" : "rpc") + " hash " + hash);
                return;
            }
            var ident = NetworkServer.FindIdentity(nid);
            if (!ident) { Debug.LogWarning("Network: no object for netId " + nid + " (hash " + hash + ")"); return; }
            var comp = ident.GetComponent(inv.type) as NetworkBehaviour;
            if (!comp) { Debug.LogWarning("Network: " + ident.name + " has no " + inv.type.Name); return; }
            inv.call(comp, r);
        }
    }
}
