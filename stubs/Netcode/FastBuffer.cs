// Stand-in for Unity.Netcode's FastBufferWriter, FastBufferReader, BytePacker and ByteUnpacker (Netcode for GameObjects): little-endian values in a byte buffer.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    // A struct like NGO's; copies share one buffer. It grows up to maxSize (at least size); past that writes throw OverflowException.
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store
        {
            public byte[] Data;
            public int Position, Length, MaxCapacity;
        }

        readonly Store store;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array, while NGO allocates
        /// native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            store = new Store { Data = new byte[size], MaxCapacity = Math.Max(size, maxSize) };
        }

        public int Position => store.Position;
        public int Length => store.Length;
        public int MaxCapacity => store.MaxCapacity;

        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(uint) + s.Length * (oneByteChars ? sizeof(byte) : sizeof(char));

        void Reserve(int bytes)
        {
            long need = (long)store.Position + bytes;
            if (need <= store.Data.Length) return;
            if (need > store.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref store.Data, (int)Math.Min(store.MaxCapacity, Math.Max(store.Data.Length * 2L, need)));
        }

        void Advance(int bytes)
        {
            store.Position += bytes;
            if (store.Position > store.Length) store.Length = store.Position;
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Reserve(sizeof(T));
            fixed (byte* p = &store.Data[store.Position]) *(T*)p = value;
            Advance(sizeof(T));
        }

        // A uint length, then each char as two bytes (or one byte with oneByteChars).
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Reserve(GetWriteSize(s, oneByteChars));
            WriteValueSafe((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars) WriteValueSafe((byte)c);
                else WriteValueSafe(c);
            }
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int n = size < 0 ? value.Length : size;
            Reserve(n);
            Buffer.BlockCopy(value, offset, store.Data, store.Position, n);
            Advance(n);
        }

        public byte[] ToArray()
        {
            var bytes = new byte[store.Length];
            Buffer.BlockCopy(store.Data, 0, bytes, 0, store.Length);
            return bytes;
        }

        public void Dispose()
        {
            if (store != null) store.Data = null;
        }
    }

    // Reads what a FastBufferWriter wrote, from its own copy of the bytes; reading past the end throws OverflowException.
    public struct FastBufferReader : IDisposable
    {
        sealed class Store
        {
            public byte[] Data;
            public int Position;
        }

        readonly Store store;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            var data = new byte[length < 0 ? buffer.Length - offset : length];
            Buffer.BlockCopy(buffer, offset, data, 0, data.Length);
            store = new Store { Data = data };
        }

        public int Length => store.Data.Length;
        public int Position => store.Position;

        void Take(long bytes)
        {
            if (store.Position + bytes > store.Data.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Take(sizeof(T));
            fixed (byte* p = &store.Data[store.Position]) value = *(T*)p;
            store.Position += sizeof(T);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            Take(length * (oneByteChars ? 1L : 2L));
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars)
                {
                    ReadValueSafe(out byte b);
                    chars[i] = (char)b;
                }
                else ReadValueSafe(out chars[i]);
            }
            s = new string(chars);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Take(size);
            Buffer.BlockCopy(store.Data, store.Position, value, offset, size);
            store.Position += size;
        }

        /// <summary>
        /// Dispose does nothing here, so the reader's copy stays readable, unlike NGO, which frees
        /// the memory the reader allocated.
        /// </summary>
        public void Dispose() { }
    }

    // Variable-length integers: 7 bits a byte, low bits first, high bit set while more follow; signed values zigzag first.
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) => WriteValueBitPacked(writer, (uint)((value << 1) ^ (value >> 31)));

        public static void WriteValueBitPacked(FastBufferWriter writer, uint value) => WriteValueBitPacked(writer, (ulong)value);

        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                writer.WriteValueSafe(b);
            }
            while (value != 0);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            ReadValueBitPacked(reader, out uint u);
            value = (int)(u >> 1) ^ -(int)(u & 1);
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out uint value)
        {
            ReadValueBitPacked(reader, out ulong v);
            if (v > uint.MaxValue) throw new OverflowException("Bit-packed value does not fit a uint");
            value = (uint)v;
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value)
        {
            value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63) throw new OverflowException("Bit-packed value is too long");
                reader.ReadValueSafe(out byte b);
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return;
            }
        }
    }
}
