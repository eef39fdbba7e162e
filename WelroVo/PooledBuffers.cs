/*
 * Holds one buffer in one of several forms: a plain Array, or a pooled byte, ushort or uint
 * buffer. The getters check these forms in a fixed order, starting with RawArray. Release disposes
 * the pooled buffers but leaves RawArray set.
 */
using System;

class PooledBuffers
{
    internal PooledArray<byte> ByteBuffer;
    internal PooledArray<ushort> UShortBuffer;
    internal PooledArray<uint> UIntBuffer;
    internal Array RawArray;

    internal Array GetArray()
    {
        if (RawArray != null)
            return RawArray;
        if (ByteBuffer?.Buffer != null)
            return ByteBuffer.Buffer;
        if (UShortBuffer?.Buffer != null)
            return UShortBuffer.Buffer;
        return UIntBuffer?.Buffer;
    }

    /// <summary>
    /// Returns the length of the first form that is set, or zero when none is.
    /// </summary>
    internal int GetLength()
    {
        if (RawArray != null)
            return RawArray.Length;
        if (ByteBuffer != null)
            return ByteBuffer.GetLength();
        if (UShortBuffer != null)
            return UShortBuffer.GetLength();
        if (UIntBuffer != null)
            return UIntBuffer.GetLength();
        return 0;
    }

    /// <summary>
    /// Falls back to RawArray only when its element type matches, and gives null otherwise.
    /// </summary>
    internal byte[] GetByteArray() => ByteBuffer?.Buffer ?? RawArray as byte[];

    internal ushort[] GetUShortArray() => UShortBuffer?.Buffer ?? RawArray as ushort[];

    internal uint[] GetUIntArray() => UIntBuffer?.Buffer ?? RawArray as uint[];

    /// <summary>
    /// Each disposed pooled buffer returns its array to the shared cache when reuse is enabled,
    /// while RawArray is left untouched.
    /// </summary>
    public void Release()
    {
        if (ByteBuffer != null)
            ByteBuffer.Dispose();
        if (UShortBuffer != null)
            UShortBuffer.Dispose();
        if (UIntBuffer != null)
            UIntBuffer.Dispose();
    }
}
