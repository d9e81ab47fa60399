// Stand-in for Unity Netcode's FastBufferWriter / FastBufferReader and Unity.Collections' Allocator
// (see README): a real little-endian byte buffer. bool 1 byte, byte 1, short/ushort 2, int/uint/float 4,
// long/ulong/double 8, Vector3 12, Quaternion 16, string = int length then 2 bytes a char (1 byte a
// char with oneByteChars). The writer grows up to its max size and throws OverflowException past it;
// the reader throws OverflowException when reading past its end.
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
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

        public bool IsInitialized => _s != null && !_s.Disposed;
        public int Position => S.Position;
        public int Length => Math.Max(S.Length, S.Position);
        public int Capacity => S.Buffer.Length;
        public int MaxCapacity => S.MaxCapacity;

        public void Dispose()
        {
            if (_s != null) _s.Disposed = true;
        }

        public void Seek(int where)
        {
            var s = S;
            if (where < 0 || where > Length) throw new ArgumentOutOfRangeException(nameof(where));
            s.Length = Math.Max(s.Length, s.Position);
            s.Position = where;
        }

        public void Truncate(int where = -1)
        {
            var s = S;
            if (where < 0) where = s.Position;
            s.Length = Math.Min(Length, where);
            if (s.Position > s.Length) s.Position = s.Length;
        }

        /// <summary>True when bytes more fit (growing the buffer up to the max size).</summary>
        public bool TryBeginWrite(int bytes)
        {
            var s = S;
            int need = s.Position + bytes;
            if (bytes < 0 || need > s.MaxCapacity) return false;
            Grow(s, need);
            return true;
        }

        public bool TryBeginWriteValue<T>(in T value) where T : unmanaged
            => TryBeginWrite(System.Runtime.CompilerServices.Unsafe.SizeOf<T>());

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
        public void WriteValueSafe(in sbyte value) => Take(1)[0] = unchecked((byte)value);
        public void WriteValueSafe(in char value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(in short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(in ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(in int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(in uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(in long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(in ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(in float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
        public void WriteValueSafe(in double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);

        public void WriteValueSafe(in Vector3 value)
        {
            var span = Take(12);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(8), value.z);
        }

        public void WriteValueSafe(in Vector2 value)
        {
            var span = Take(8);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
        }

        public void WriteValueSafe(in Quaternion value)
        {
            var span = Take(16);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(8), value.z);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(12), value.w);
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

        public void WriteValueSafe(int[] array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            WriteValueSafe(array.Length);
            foreach (var v in array) WriteValueSafe(v);
        }

        public void WriteByteSafe(byte value) => WriteValueSafe(value);
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            new ReadOnlySpan<byte>(value, offset, size).CopyTo(Take(size));
        }

        // ------------------------------------------------------------ values (after TryBeginWrite)

        public void WriteValue(in bool value) => WriteValueSafe(value);
        public void WriteValue(in byte value) => WriteValueSafe(value);
        public void WriteValue(in short value) => WriteValueSafe(value);
        public void WriteValue(in ushort value) => WriteValueSafe(value);
        public void WriteValue(in int value) => WriteValueSafe(value);
        public void WriteValue(in uint value) => WriteValueSafe(value);
        public void WriteValue(in long value) => WriteValueSafe(value);
        public void WriteValue(in ulong value) => WriteValueSafe(value);
        public void WriteValue(in float value) => WriteValueSafe(value);
        public void WriteValue(in double value) => WriteValueSafe(value);
        public void WriteValue(in Vector3 value) => WriteValueSafe(value);
        public void WriteValue(in Quaternion value) => WriteValueSafe(value);
        public void WriteValue(string s, bool oneByteChars = false) => WriteValueSafe(s, oneByteChars);
        public void WriteByte(byte value) => WriteValueSafe(value);
    }

    /// <summary>Reads a byte buffer. A struct as in Netcode; copies share one position.</summary>
    public struct FastBufferReader : IDisposable
    {
        private sealed class State
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
        }

        private readonly State _s;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            var copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            _s = new State { Buffer = copy, Length = length };
        }

        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(buffer.ToArray(), copyAllocator, length, offset) { }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        public FastBufferReader(FastBufferReader reader, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(reader.ToArray(), copyAllocator, length, offset) { }

        private State S => _s ?? throw new InvalidOperationException("FastBufferReader was not initialized.");

        public bool IsInitialized => _s != null;
        public int Position => S.Position;
        public int Length => S.Length;

        public void Dispose() { }

        public void Seek(int where)
        {
            if (where < 0 || where > S.Length) throw new ArgumentOutOfRangeException(nameof(where));
            S.Position = where;
        }

        public byte[] ToArray()
        {
            var copy = new byte[S.Length];
            Array.Copy(S.Buffer, copy, copy.Length);
            return copy;
        }

        /// <summary>True when that many bytes are left to read.</summary>
        public bool TryBeginRead(int bytes) => bytes >= 0 && S.Position + bytes <= S.Length;

        public bool TryBeginReadValue<T>(in T value) where T : unmanaged
            => TryBeginRead(System.Runtime.CompilerServices.Unsafe.SizeOf<T>());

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
        public void ReadValueSafe(out sbyte value) => value = unchecked((sbyte)Take(1)[0]);
        public void ReadValueSafe(out char value) => value = (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out short value) => value = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public void ReadValueSafe(out ushort value) => value = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void ReadValueSafe(out long value) => value = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void ReadValueSafe(out double value) => value = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public void ReadValueSafe(out Vector3 value)
        {
            var span = Take(12);
            value = new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(span),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(8)));
        }

        public void ReadValueSafe(out Vector2 value)
        {
            var span = Take(8);
            value = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(span), BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)));
        }

        public void ReadValueSafe(out Quaternion value)
        {
            var span = Take(16);
            value = new Quaternion(
                BinaryPrimitives.ReadSingleLittleEndian(span),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(8)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(12)));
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

        public void ReadValueSafe(out int[] array)
        {
            ReadValueSafe(out int n);
            if (n < 0 || (long)n * 4 > S.Length - S.Position) throw new OverflowException("Reading an array past the end of the buffer.");
            array = new int[n];
            for (int i = 0; i < n; i++) ReadValueSafe(out array[i]);
        }

        public void ReadByteSafe(out byte value) => ReadValueSafe(out value);
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(new Span<byte>(value, offset, size));

        // ------------------------------------------------------------ values (after TryBeginRead; still checked here)

        public void ReadValue(out bool value) => ReadValueSafe(out value);
        public void ReadValue(out byte value) => ReadValueSafe(out value);
        public void ReadValue(out short value) => ReadValueSafe(out value);
        public void ReadValue(out ushort value) => ReadValueSafe(out value);
        public void ReadValue(out int value) => ReadValueSafe(out value);
        public void ReadValue(out uint value) => ReadValueSafe(out value);
        public void ReadValue(out long value) => ReadValueSafe(out value);
        public void ReadValue(out ulong value) => ReadValueSafe(out value);
        public void ReadValue(out float value) => ReadValueSafe(out value);
        public void ReadValue(out double value) => ReadValueSafe(out value);
        public void ReadValue(out Vector3 value) => ReadValueSafe(out value);
        public void ReadValue(out Quaternion value) => ReadValueSafe(out value);
        public void ReadValue(out string s, bool oneByteChars = false) => ReadValueSafe(out s, oneByteChars);
        public void ReadByte(out byte value) => ReadValueSafe(out value);
    }
}
