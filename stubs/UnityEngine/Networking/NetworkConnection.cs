// Stand-in for Unity's UNET NetworkConnection and MsgType. A connection here is a queue of message
// bytes for the other side.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        private readonly Queue<byte[]> outbox = new Queue<byte[]>();

        public virtual bool SendBytes(byte[] bytes)
        {
            outbox.Enqueue(bytes);
            return true;
        }

        internal bool TryTake(out byte[] bytes) => outbox.TryDequeue(out bytes);
        internal void Clear() { outbox.Clear(); }
    }

    public class MsgType
    {
        public const short Rpc = 2, ObjectSpawn = 3, Command = 5, UpdateVars = 8;
    }
}
