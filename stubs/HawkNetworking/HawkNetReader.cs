// Stand-in for HawkNetworking.HawkNetReader (the maker's networking library is not here): reads back, in order,
// what HawkNetWriter wrote to a byte buffer. Reading past the end throws, as a corrupt packet would.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace HawkNetworking
{
    public class HawkNetReader
    {
        private byte[] buffer;
        private int offset;
        private int count;
        private int position;

        public HawkNetReader() : this(Array.Empty<byte>()) { }

        public HawkNetReader(byte[] data) : this(new ArraySegment<byte>(data ?? Array.Empty<byte>())) { }

        public HawkNetReader(ArraySegment<byte> data) => Replace(data);

        /// <summary>Bytes read so far from the start of the data.</summary>
        public int Position
        {
            get => position;
            set => position = Math.Clamp(value, 0, count);
        }

        public void SeekZero() => position = 0;

        /// <summary>Reads the first <paramref name="length"/> bytes of <paramref name="data"/> from the start.</summary>
        public void Replace(byte[] data, int length)
        {
            buffer = data ?? Array.Empty<byte>();
            offset = 0;
            count = Math.Clamp(length, 0, buffer.Length);
            position = 0;
        }

        public void Replace(ArraySegment<byte> data)
        {
            buffer = data.Array ?? Array.Empty<byte>();
            offset = data.Array == null ? 0 : data.Offset;
            count = data.Array == null ? 0 : data.Count;
            position = 0;
        }

        private ReadOnlySpan<byte> Take(int length)
        {
            if (length < 0 || position + length > count)
            {
                throw new IndexOutOfRangeException("HawkNetReader: read of " + length + " bytes at " + position + " passes the end (" + count + ")");
            }
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(buffer, offset + position, length);
            position += length;
            return span;
        }

        public bool ReadBoolean() => Take(1)[0] != 0;
        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => unchecked((sbyte)Take(1)[0]);
        public char ReadChar() => (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public string ReadString()
        {
            int length = ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(Take(length));
        }

        /// <summary>Bytes written with their count before them (a copy; null if null was written).</summary>
        public byte[] ReadBytesAndSize()
        {
            int length = ReadInt32();
            return length < 0 ? null : Take(length).ToArray();
        }

        public Guid ReadGUID() => new Guid(Take(16));

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        /// <summary>A message written in place with HawkNetWriter.Write(IHawkMessage).</summary>
        public T ReadHawkMessage<T>() where T : IHawkMessage, new()
        {
            T message = new T();
            message.Deserialize(this);
            return message;
        }

        /// <summary>A message written as bytes with their count (an argument made with SerializeNonAlloc).</summary>
        public T ReadSubHawkMessage<T>() where T : IHawkMessage, new()
        {
            return ReadBytesAndSize().Deserialize<T>();
        }

        public float ReadCompressedSingleInput() => ReadSingle();
        public float ReadCompressedAngle() => ReadSingle();
        public Vector3 ReadCompressedPosition(bool bLocal = false) => ReadVector3();
        public Vector3 ReadCompressedScale() => ReadVector3();
        public Quaternion ReadCompressedQuaternion(NetworkCrusherCompression compression) => ReadQuaternion();

        public void ReadMask(out bool b0, out bool b1, out bool b2, out bool b3, out bool b4, out bool b5, out bool b6, out bool b7)
        {
            byte mask = ReadByte();
            b0 = (mask & 1) != 0;
            b1 = (mask & 2) != 0;
            b2 = (mask & 4) != 0;
            b3 = (mask & 8) != 0;
            b4 = (mask & 16) != 0;
            b5 = (mask & 32) != 0;
            b6 = (mask & 64) != 0;
            b7 = (mask & 128) != 0;
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
            throw new FormatException("HawkNetReader: packed integer is too long");
        }
    }
}
