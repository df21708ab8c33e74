// Stand-in for Unity's UNET NetworkConnection, NetworkMessage, MessageBase, MsgType, channels and
// the networking attributes. A connection here is a queue of message bytes for the other side.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        public int connectionId;
        public readonly bool isLocal;

        private readonly Queue<(byte[] bytes, int channel)> outbox = new Queue<(byte[], int)>();

        public NetworkConnection() { }
        internal NetworkConnection(int id, bool local) { connectionId = id; isLocal = local; }

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            var w = new NetworkWriter();
            w.StartMessage(msgType);
            msg.Serialize(w);
            w.FinishMessage();
            return SendBytes(w.ToArray(), channelId);
        }
        public virtual bool SendBytes(byte[] bytes, int channelId)
        {
            outbox.Enqueue((bytes, channelId));
            return true;
        }

        internal bool TryTake(out byte[] bytes, out int channel)
        {
            if (outbox.Count == 0) { bytes = null; channel = 0; return false; }
            (bytes, channel) = outbox.Dequeue();
            return true;
        }
        internal void Clear() { outbox.Clear(); }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() => reader.ReadMessage<TMsg>();
        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase { msg.Deserialize(reader); }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class MsgType
    {
        public const short Rpc = 2, ObjectSpawn = 3, Command = 5, UpdateVars = 8, Highest = 47;
    }

    public class Channels
    {
        public const int DefaultReliable = 0, DefaultUnreliable = 1;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkSettingsAttribute : Attribute { public int channel = Channels.DefaultReliable; public float sendInterval = 0.1f; }
}
