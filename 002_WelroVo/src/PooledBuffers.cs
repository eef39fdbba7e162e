using System;

/// <summary>
/// Holds whichever buffer is in use; normally only one of these fields is set.
/// </summary>
class PooledBuffers
{
    internal PooledArray<byte> ByteBuffer;
    internal PooledArray<ushort> UShortBuffer;
    internal PooledArray<uint> UIntBuffer;
    internal Array RawArray;

    /// <summary>
    /// RawArray takes priority, then byte, ushort and uint buffers in that order; null when none is
    /// set.
    /// </summary>
    internal Array GetArray()
    {
        if (RawArray != null)
            return RawArray;
        if (ByteBuffer?.Data != null)
            return ByteBuffer.Data;
        if (UShortBuffer?.Data != null)
            return UShortBuffer.Data;
        return UIntBuffer?.Data;
    }

    /// <summary>
    /// Pooled buffers report the requested length, not Data.Length, because a reused array can be
    /// larger than asked for.
    /// </summary>
    internal int GetLength()
    {
        if (RawArray != null)
            return RawArray.Length;
        if (ByteBuffer != null)
            return ByteBuffer.GetRequestedLength();
        if (UShortBuffer != null)
            return UShortBuffer.GetRequestedLength();
        if (UIntBuffer != null)
            return UIntBuffer.GetRequestedLength();
        return 0;
    }

    internal byte[] GetByteArray() => ByteBuffer?.Data ?? RawArray as byte[];

    internal ushort[] GetUShortArray() => UShortBuffer?.Data ?? RawArray as ushort[];

    internal uint[] GetUIntArray() => UIntBuffer?.Data ?? RawArray as uint[];

    /// <summary>
    /// RawArray is not pooled, so it is left untouched.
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
