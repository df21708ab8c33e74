// Stand-in for Unity's UNET UnityEngine.Networking.NetworkWriter / NetworkReader: a real growing
// byte buffer, little-endian fixed-size values, 7-bit packed unsigned ints, strings as ushort
// length + UTF-8, objects by the netId of their NetworkIdentity.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private byte[] buf = new byte[64];
        private int pos;

        public NetworkWriter() { }

        public short Position => (short)pos;

        public void SeekZero() { pos = 0; }
        public byte[] ToArray() { var a = new byte[pos]; Array.Copy(buf, a, pos); return a; }

        // A message starts with a ushort size slot and the type; FinishMessage fills the size.
        public void StartMessage(short msgType) { SeekZero(); Write((short)0); Write(msgType); }
        public void FinishMessage()
        {
            int size = pos - 4;
            buf[0] = (byte)size; buf[1] = (byte)(size >> 8);
        }

        private void Grow(int n)
        {
            if (pos + n <= buf.Length) return;
            Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + n));
        }

        private void Le(ulong v, int bytes)
        {
            Grow(bytes);
            for (int i = 0; i < bytes; i++) buf[pos++] = (byte)(v >> (8 * i));
        }

        public void Write(byte v) { Grow(1); buf[pos++] = v; }
        public void Write(sbyte v) => Write((byte)v);
        public void Write(bool v) => Write((byte)(v ? 1 : 0));
        public void Write(short v) => Le((ushort)v, 2);
        public void Write(ushort v) => Le(v, 2);
        public void Write(int v) => Le((uint)v, 4);
        public void Write(uint v) => Le(v, 4);
        public void Write(long v) => Le((ulong)v, 8);
        public void Write(ulong v) => Le(v, 8);
        public void Write(float v) => Write(BitConverter.SingleToUInt32Bits(v));
        public void Write(double v) => Write(BitConverter.DoubleToUInt64Bits(v));

        public void Write(string v)
        {
            if (v == null) { Write((ushort)0); return; }
            var b = Encoding.UTF8.GetBytes(v);
            if (b.Length >= 32768) throw new IndexOutOfRangeException("NetworkWriter: string too long");
            Write((ushort)b.Length);
            Write(b, b.Length);
        }

        public void Write(byte[] buffer, int count)
        {
            Grow(count);
            Array.Copy(buffer, 0, buf, pos, count);
            pos += count;
        }

        // 7 bits per byte, high bit set while more bytes follow.
        public void WritePackedUInt64(ulong v)
        {
            do
            {
                byte b = (byte)(v & 0x7f);
                v >>= 7;
                Write(v != 0 ? (byte)(b | 0x80) : b);
            } while (v != 0);
        }
        public void WritePackedUInt32(uint v) => WritePackedUInt64(v);

        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Vector4 v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Color v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Color32 v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }

        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);
        public void Write(NetworkHash128 v) { Write(v.lo); Write(v.hi); }

        // An object goes out as its netId; null, destroyed or unidentified objects as 0.
        public void Write(NetworkIdentity v) => WritePackedUInt32(v ? v.netId.Value : 0u);
        public void Write(GameObject v)
        {
            var id = v ? v.GetComponent<NetworkIdentity>() : null;
            Write(id);
        }

        public void Write(MessageBase msg) => msg.Serialize(this);
    }

    public class NetworkReader
    {
        private readonly byte[] buf;
        private readonly int len;
        private int pos;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { buf = buffer; len = buffer.Length; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)pos;
        public int Length => len;
        public void SeekZero() { pos = 0; }

        private void Need(int n)
        {
            if (pos + n > len)
                throw new IndexOutOfRangeException("NetworkReader: read of " + n + " at " + pos + " past length " + len);
        }

        private ulong Le(int bytes)
        {
            Need(bytes);
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v |= (ulong)buf[pos++] << (8 * i);
            return v;
        }

        public byte ReadByte() { Need(1); return buf[pos++]; }
        public sbyte ReadSByte() => (sbyte)ReadByte();
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => (short)Le(2);
        public ushort ReadUInt16() => (ushort)Le(2);
        public int ReadInt32() => (int)Le(4);
        public uint ReadUInt32() => (uint)Le(4);
        public float ReadSingle() => BitConverter.UInt32BitsToSingle(ReadUInt32());

        public string ReadString()
        {
            int n = ReadUInt16();
            if (n == 0) return "";
            Need(n);
            var s = Encoding.UTF8.GetString(buf, pos, n);
            pos += n;
            return s;
        }

        public byte[] ReadBytes(int count)
        {
            Need(count);
            var a = new byte[count];
            Array.Copy(buf, pos, a, 0, count);
            pos += count;
            return a;
        }

        public ulong ReadPackedUInt64()
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63) throw new IndexOutOfRangeException("NetworkReader: bad packed int");
                byte b = ReadByte();
                v |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return v;
            }
        }
        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        // Objects come back through the one process's table of spawned identities.
        public NetworkIdentity ReadNetworkIdentity() => NetworkServer.FindIdentity(ReadNetworkId());
        public GameObject ReadGameObject()
        {
            var id = ReadNetworkIdentity();
            return id ? id.gameObject : null;
        }

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var m = new T();
            m.Deserialize(this);
            return m;
        }
    }
}
