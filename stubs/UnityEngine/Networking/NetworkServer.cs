// Stand-in for Unity's UNET NetworkServer, NetworkClient and ClientScene for one process that is
// server and local client at once: one table of spawned identities; messages either way are
// queued as bytes and handled in Sync(), which the host runs each frame (Host.AfterFixed).
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }

        // The server's connection to the local client.
        public static readonly NetworkConnection localConnection = new NetworkConnection();

        private static readonly Dictionary<uint, NetworkIdentity> objects = new Dictionary<uint, NetworkIdentity>();
        private static uint nextId = 1;

        // Host entry: server and local client active, Sync hooked to the frame loop.
        public static void StartHost()
        {
            active = true;
            NetworkClient.active = true;
            Host.AfterFixed -= Sync;
            Host.AfterFixed += Sync;
        }

        public static bool Spawn(GameObject obj) => Spawn(obj, false);
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
            => Spawn(player, true);

        private static bool Spawn(GameObject obj, bool player)
        {
            if (!active) { Debug.LogError("NetworkServer.Spawn: server is not active"); return false; }
            var ident = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!ident) { Debug.LogError("NetworkServer.Spawn: " + (obj ? obj.name : "null") + " has no NetworkIdentity"); return false; }
            if (!ident.netId.IsEmpty() && objects.ContainsKey(ident.netId.Value)) return true;
            var nid = new NetworkInstanceId(nextId++);
            ident.OnSpawn(nid, player);
            objects[nid.Value] = ident;
            foreach (var b in ident.Behaviours) b.OnStartServer();
            foreach (var b in ident.Behaviours)
            {
                b.OnStartClient();
                if (ident.hasAuthority) b.OnStartAuthority();
                if (player) b.OnStartLocalPlayer();
            }
            // The spawn payload: every behaviour's initial state, delivered to the client view.
            var w = new NetworkWriter();
            w.StartMessage(MsgType.ObjectSpawn);
            w.Write(nid);
            foreach (var b in ident.Behaviours) b.OnSerialize(w, true);
            w.FinishMessage();
            localConnection.SendBytes(w.ToArray());
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var ident = obj.GetComponent<NetworkIdentity>();
            if (ident)
            {
                foreach (var b in ident.Behaviours) if (b) b.OnNetworkDestroy();
                Forget(ident);
            }
            Object.Destroy(obj);
        }

        internal static void Forget(NetworkIdentity ident)
        {
            if (ident.netId.IsEmpty()) return;
            if (objects.TryGetValue(ident.netId.Value, out var cur) && ReferenceEquals(cur, ident))
                objects.Remove(ident.netId.Value);
        }

        internal static NetworkIdentity FindIdentity(NetworkInstanceId nid)
        {
            if (nid.IsEmpty()) return null;
            return objects.TryGetValue(nid.Value, out var i) && i ? i : null;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            var i = FindIdentity(netId);
            return i ? i.gameObject : null;
        }

        // One network tick: dirty state goes out (all behaviours of an identity in order, as
        // UpdateVars), then both inboxes are handled: the server's first (commands), then the
        // client's (spawn payloads, state, RPCs).
        public static void Sync()
        {
            if (!active) return;
            foreach (var ident in new List<NetworkIdentity>(objects.Values))
            {
                if (!ident) continue;
                bool any = false;
                foreach (var b in ident.Behaviours) if (b && b.DirtyBits != 0) { any = true; break; }
                if (!any) continue;
                var w = new NetworkWriter();
                w.StartMessage(MsgType.UpdateVars);
                w.Write(ident.netId);
                foreach (var b in ident.Behaviours) { b.OnSerialize(w, false); b.ClearAllDirtyBits(); }
                w.FinishMessage();
                localConnection.SendBytes(w.ToArray());
            }
            Drain(NetworkClient.localConnection, true);
            if (NetworkClient.active) Drain(localConnection, false);
            else localConnection.Clear();
        }

        // Messages queued while handling go out in the same Sync, up to a bound.
        private static void Drain(NetworkConnection from, bool toServer)
        {
            for (int n = 0; n < 10000 && from.TryTake(out var bytes); n++)
            {
                var r = new NetworkReader(bytes);
                int size = r.ReadUInt16();
                short type = r.ReadInt16();
                if (size != bytes.Length - 4) Debug.LogWarning("Network: message " + type + " size " + size + " != " + (bytes.Length - 4));
                try { Handle(type, r, toServer); }
                catch (Exception e) { Debug.LogError("Network: message " + type + " failed: " + e); }
            }
        }

        private static void Handle(short type, NetworkReader r, bool toServer)
        {
            if (toServer && type == MsgType.Command) { NetworkBehaviour.Invoke(r, true); return; }
            if (!toServer && type == MsgType.Rpc) { NetworkBehaviour.Invoke(r, false); return; }
            if (!toServer && (type == MsgType.ObjectSpawn || type == MsgType.UpdateVars))
            {
                var ident = FindIdentity(r.ReadNetworkId());
                if (!ident) return;
                bool initial = type == MsgType.ObjectSpawn;
                foreach (var b in ident.Behaviours) if (b) b.OnDeserialize(r, initial);
                if (r.Position != r.Length)
                    Debug.LogWarning("Network: " + ident.name + " state read " + r.Position + " of " + r.Length + " bytes");
                return;
            }
            Debug.LogWarning("Network: no handler for message type " + type);
        }
    }

    public class NetworkClient
    {
        public static bool active { get; set; }
        // The local client's connection to the server.
        public static readonly NetworkConnection localConnection = new NetworkConnection();
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
