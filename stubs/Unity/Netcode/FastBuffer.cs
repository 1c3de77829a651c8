// Stand-in for Netcode's FastBufferWriter and FastBufferReader (Unity.Netcode): real byte buffers.
// Both are structs over one shared buffer object, so copies handed to helpers write and read the same
// bytes and position, as Netcode's do. Values are stored little-endian as they sit in memory; strings
// as a uint character count and UTF-16 (or one byte per character) code units.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>The bytes, position and length that every copy of one writer or reader shares.</summary>
    internal sealed class ByteBuffer
    {
        public byte[] Data;
        public int Position;
        public int Length;
        public int MaxCapacity;
        public bool Disposed;

        public ByteBuffer(byte[] data, int length, int maxCapacity)
        {
            Data = data;
            Length = length;
            MaxCapacity = maxCapacity;
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        internal ByteBuffer Buffer;

        /// <summary>
        /// The allocator argument is ignored in this stub, which always backs the writer with a
        /// managed byte array; Netcode allocates the writer's buffer with that allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            size = Math.Max(0, size);
            Buffer = new ByteBuffer(new byte[size], 0, Math.Max(size, maxSize));
        }

        private ByteBuffer Live
        {
            get
            {
                if (Buffer == null || Buffer.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
                return Buffer;
            }
        }

        public int Position => Live.Position;
        public int Length => Math.Max(Live.Length, Live.Position);

        /// <summary>Makes room for the bytes (growing up to the maximum size); false when they cannot fit.</summary>
        public bool TryBeginWrite(int bytes)
        {
            var b = Live;
            int need = b.Position + bytes;
            if (need <= b.Data.Length) return true;
            if (need > b.MaxCapacity) return false;
            int size = Math.Min(b.MaxCapacity, Math.Max(need, Math.Max(16, b.Data.Length * 2)));
            Array.Resize(ref b.Data, size);
            return true;
        }

        private Span<byte> Take(int bytes, bool grow)
        {
            if (grow ? !TryBeginWrite(bytes) : Live.Position + bytes > Live.Data.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            var b = Buffer;
            var span = new Span<byte>(b.Data, b.Position, bytes);
            b.Position += bytes;
            if (b.Position > b.Length) b.Length = b.Position;
            return span;
        }

        /// <summary>Writes a value type; an INetworkSerializable struct writes itself through NetworkSerialize.</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged => Write(value, true);

        public void WriteValue<T>(in T value) where T : unmanaged => Write(value, false);

        private void Write<T>(in T value, bool grow) where T : unmanaged
        {
            if (value is INetworkSerializable s)
            {
                s.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
                return;
            }
            MemoryMarshal.Write(Take(Unsafe.SizeOf<T>(), grow), in value);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false) => Write(s, oneByteChars, true);

        public void WriteValue(string s, bool oneByteChars = false) => Write(s, oneByteChars, false);

        private void Write(string s, bool oneByteChars, bool grow)
        {
            // A null string is written here as an empty one (a count of zero); Netcode's writer
            // reads the string's length and so fails on null.
            s ??= string.Empty;
            var span = Take(4 + s.Length * (oneByteChars ? 1 : 2), grow);
            BitConverter.TryWriteBytes(span, (uint)s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[4 + i] = (byte)s[i];
                else BitConverter.TryWriteBytes(span.Slice(4 + i * 2), s[i]);
            }
        }

        public void WriteValueSafe<T>(T[] array) where T : unmanaged => Write(array, true);

        public void WriteValue<T>(T[] array) where T : unmanaged => Write(array, false);

        private void Write<T>(T[] array, bool grow) where T : unmanaged
        {
            array ??= Array.Empty<T>();
            Write(array.Length, grow);
            foreach (var item in array) Write(item, grow);
        }

        /// <summary>
        /// A fixed string goes out here as a UTF-16 string with a uint character count, not as the
        /// fixed string's own UTF-8 bytes as in Netcode.
        /// </summary>
        public void WriteValueSafe(in FixedString32Bytes value) => WriteValueSafe(value.Value);
        public void WriteValueSafe(in FixedString64Bytes value) => WriteValueSafe(value.Value);
        public void WriteValueSafe(in FixedString512Bytes value) => WriteValueSafe(value.Value);

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            value.AsSpan(offset, size).CopyTo(Take(size, true));
        }

        /// <summary>The bytes written so far.</summary>
        internal byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(Live.Data, copy, copy.Length);
            return copy;
        }

        public void Dispose()
        {
            if (Buffer != null) Buffer.Disposed = true;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        internal ByteBuffer Buffer;

        /// <summary>A reader over a copy of the bytes (the network layer hands these to handlers).</summary>
        internal FastBufferReader(ArraySegment<byte> bytes)
        {
            var copy = new byte[bytes.Count];
            if (bytes.Count > 0) Array.Copy(bytes.Array, bytes.Offset, copy, 0, bytes.Count);
            Buffer = new ByteBuffer(copy, copy.Length, copy.Length);
        }

        /// <summary>A reader over what a writer has written so far.</summary>
        internal FastBufferReader(FastBufferWriter writer) : this(new ArraySegment<byte>(writer.ToArray())) { }

        private ByteBuffer Live
        {
            get
            {
                if (Buffer == null || Buffer.Disposed) throw new ObjectDisposedException(nameof(FastBufferReader));
                return Buffer;
            }
        }

        public int Position => Live.Position;
        public int Length => Live.Length;

        public bool TryBeginRead(int bytes) => Live.Position + bytes <= Live.Length;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (bytes < 0 || !TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            var b = Buffer;
            var span = new ReadOnlySpan<byte>(b.Data, b.Position, bytes);
            b.Position += bytes;
            return span;
        }

        /// <summary>Reads a value type; an INetworkSerializable struct reads itself through NetworkSerialize.</summary>
        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = Read<T>();

        public void ReadValue<T>(out T value) where T : unmanaged => value = Read<T>();

        private T Read<T>() where T : unmanaged
        {
            T value = default;
            if (value is INetworkSerializable)
            {
                object boxed = value;
                ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
                return (T)boxed;
            }
            return MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = ReadString(oneByteChars);

        public void ReadValue(out string s, bool oneByteChars = false) => s = ReadString(oneByteChars);

        private string ReadString(bool oneByteChars)
        {
            uint count = BitConverter.ToUInt32(Take(4));
            if (count > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            var span = Take((int)count * (oneByteChars ? 1 : 2));
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = oneByteChars ? (char)span[i] : BitConverter.ToChar(span.Slice(i * 2));
            }
            return new string(chars);
        }

        public void ReadValueSafe<T>(out T[] array) where T : unmanaged
        {
            int count = Read<int>();
            if (count < 0 || count > Length) throw new OverflowException("Reading past the end of the buffer");
            array = new T[count];
            for (int i = 0; i < count; i++) array[i] = Read<T>();
        }

        public void ReadValueSafe(out FixedString32Bytes value) => value = new FixedString32Bytes(ReadString(false));
        public void ReadValueSafe(out FixedString64Bytes value) => value = new FixedString64Bytes(ReadString(false));
        public void ReadValueSafe(out FixedString512Bytes value) => value = new FixedString512Bytes(ReadString(false));

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            if (value == null) value = new byte[offset + bytesToRead];
            Take(bytesToRead).CopyTo(value.AsSpan(offset));
        }

        public void Dispose()
        {
            if (Buffer != null) Buffer.Disposed = true;
        }
    }
}
