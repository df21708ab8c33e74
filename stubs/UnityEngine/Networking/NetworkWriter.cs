// Stand-in for Unity's UNET UnityEngine.Networking.NetworkWriter / NetworkReader: a real growing
// byte buffer, little-endian fixed-size values, 7-bit packed unsigned ints, objects by the netId
// of their NetworkIdentity.
using System;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private byte[] buf = new byte[64];
        private int pos;

        public NetworkWriter() { }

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
        public void Write(float v) => Write(BitConverter.SingleToUInt32Bits(v));

        // 7 bits per byte, high bit set while more bytes follow.
        public void WritePackedUInt64(ulong v)
        {
            // This is a plain 7-bit varint, unlike UNET's packed format, which stores small values
            // in one byte and larger ones behind a length byte, so bytes written here do not match
            // UNET's. For example, 300 becomes 0xAC then 0x02. ReadPackedUInt64 below undoes
            // exactly this encoding.
            do
            {
                byte b = (byte)(v & 0x7f);
                v >>= 7;
                Write(v != 0 ? (byte)(b | 0x80) : b);
            } while (v != 0);
        }
        public void WritePackedUInt32(uint v) => WritePackedUInt64(v);

        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }

        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);

        // An object goes out as its netId; null, destroyed or unidentified objects as 0.
        public void Write(NetworkIdentity v) => WritePackedUInt32(v ? v.netId.Value : 0u);
        public void Write(GameObject v)
        {
            var id = v ? v.GetComponent<NetworkIdentity>() : null;
            Write(id);
        }
    }

    public class NetworkReader
    {
        private readonly byte[] buf;
        private readonly int len;
        private int pos;

        public NetworkReader(byte[] buffer) { buf = buffer; len = buffer.Length; }

        public uint Position => (uint)pos;
        public int Length => len;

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
    }
}
