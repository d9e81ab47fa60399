// Stand-in for Unity Netcode's FastBufferWriter / FastBufferReader and Unity.Collections' Allocator
// (see README): a real little-endian byte buffer. bool 1 byte, byte 1, int/float 4, ulong 8,
// Vector3 12, string = int length then 2 bytes a char (1 byte a char with oneByteChars). The writer grows up to its max size and throws OverflowException past it;
// the reader throws OverflowException when reading past its end.
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp is defined here; the Unity.Collections enum has more allocators, such as None,
    /// TempJob and Persistent.
    /// </summary>
    public enum Allocator
    {
        Temp = 2,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    /// <summary>Writes into a growable byte buffer. A struct as in Netcode; copies share one buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private sealed class State
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
            internal int MaxCapacity;
            internal bool Disposed;
        }

        private readonly State _s;

        /// <summary>
        /// The allocator argument is ignored and the buffer is a managed array, where Netcode
        /// allocates native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _s = new State
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        private State S => _s ?? throw new InvalidOperationException("FastBufferWriter was not initialized.");

        public int Length => Math.Max(S.Length, S.Position);

        /// <summary>
        /// Only marks the writer disposed so later writes throw ObjectDisposedException; nothing is
        /// freed and ToArray still reads the bytes, unlike Netcode, which releases the buffer's
        /// memory.
        /// </summary>
        public void Dispose()
        {
            if (_s != null) _s.Disposed = true;
        }

        private static void Grow(State s, int need)
        {
            if (need <= s.Buffer.Length) return;
            int cap = Math.Max(need, Math.Min(s.MaxCapacity, Math.Max(1, s.Buffer.Length) * 2));
            Array.Resize(ref s.Buffer, cap);
        }

        private Span<byte> Take(int bytes)
        {
            var s = S;
            if (s.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int need = s.Position + bytes;
            if (need > s.MaxCapacity)
                throw new OverflowException($"Writing past the end of the buffer (position {s.Position}, {bytes} byte(s), max {s.MaxCapacity}).");
            Grow(s, need);
            var span = new Span<byte>(s.Buffer, s.Position, bytes);
            s.Position = need;
            if (s.Length < need) s.Length = need;
            return span;
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(S.Buffer, copy, copy.Length);
            return copy;
        }

        // ------------------------------------------------------------ values (Safe: checked)

        public void WriteValueSafe(in bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteValueSafe(in byte value) => Take(1)[0] = value;
        public void WriteValueSafe(in int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(in ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(in float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);

        public void WriteValueSafe(in Vector3 value)
        {
            var span = Take(12);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(8), value.z);
        }

        /// <summary>An int length, then 2 bytes a char (1 byte, the low one, with oneByteChars).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            int per = oneByteChars ? 1 : 2;
            var state = S;
            if (state.Position + 4 + s.Length * per > state.MaxCapacity)
                throw new OverflowException($"Writing a string of {s.Length} char(s) past the end of the buffer (max {state.MaxCapacity}).");
            WriteValueSafe(s.Length);
            var span = Take(s.Length * per);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[i] = unchecked((byte)s[i]);
                else BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(i * 2), s[i]);
            }
        }

        public void WriteByteSafe(byte value) => WriteValueSafe(value);
    }

    /// <summary>Reads a byte buffer. A struct as in Netcode; copies share one position.</summary>
    public struct FastBufferReader
    {
        private sealed class State
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
        }

        private readonly State _s;

        /// <summary>
        /// copyAllocator is ignored; the bytes from offset are always copied into a managed array,
        /// where Netcode allocates the copy with the given allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            var copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            _s = new State { Buffer = copy, Length = length };
        }

        private State S => _s ?? throw new InvalidOperationException("FastBufferReader was not initialized.");

        public int Position => S.Position;
        public int Length => S.Length;

        /// <summary>True when that many bytes are left to read.</summary>
        public bool TryBeginRead(int bytes) => bytes >= 0 && S.Position + bytes <= S.Length;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            var s = S;
            if (bytes < 0 || s.Position + bytes > s.Length)
                throw new OverflowException($"Reading past the end of the buffer (position {s.Position}, {bytes} byte(s), length {s.Length}).");
            var span = new ReadOnlySpan<byte>(s.Buffer, s.Position, bytes);
            s.Position += bytes;
            return span;
        }

        // ------------------------------------------------------------ values (Safe: checked)

        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public void ReadValueSafe(out Vector3 value)
        {
            var span = Take(12);
            value = new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(span),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(8)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int start = S.Position;
            ReadValueSafe(out int length);
            int per = oneByteChars ? 1 : 2;
            if (length < 0 || (long)length * per > S.Length - S.Position)
            {
                S.Position = start;
                throw new OverflowException($"Reading a string of {length} char(s) past the end of the buffer.");
            }
            var span = Take(length * per);
            var chars = new char[length];
            for (int i = 0; i < length; i++)
                chars[i] = oneByteChars ? (char)span[i] : (char)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i * 2));
            s = new string(chars);
        }

        // ------------------------------------------------------------ values (after TryBeginRead; still checked here)

        public void ReadValue(out bool value) => ReadValueSafe(out value);
        public void ReadValue(out int value) => ReadValueSafe(out value);
        public void ReadByte(out byte value) => ReadValueSafe(out value);
    }
}
