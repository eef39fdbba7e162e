/*
 * Keeps one buffer that is either a plain array or one of three pooled arrays, and hands it back
 * by resolution order or by element type.
 */
using System;

internal class BufferSet
{
    internal PooledArray<byte> byteBuffer;
    internal PooledArray<ushort> ushortBuffer;
    internal PooledArray<uint> uintBuffer;
    internal Array rawArray;

    /// <summary>
    /// The order is rawArray, then the byte, ushort and uint wrappers; a wrapper with null Items is
    /// skipped, except the uint one, whose Items is returned even when null.
    /// </summary>
    internal Array ResolveArray()
    {
        if (rawArray != null)
            return rawArray;
        if (byteBuffer != null && byteBuffer.Items != null)
            return byteBuffer.Items;
        if (ushortBuffer != null && ushortBuffer.Items != null)
            return ushortBuffer.Items;
        if (uintBuffer != null)
            return uintBuffer.Items;
        return null;
    }

    /// <summary>
    /// Uses the same order, but checks only that a wrapper exists and reports its Capacity(), not
    /// an array length.
    /// </summary>
    internal int ResolveLength()
    {
        if (rawArray != null)
            return rawArray.Length;
        if (byteBuffer != null)
            return byteBuffer.Capacity();
        if (ushortBuffer != null)
            return ushortBuffer.Capacity();
        if (uintBuffer != null)
            return uintBuffer.Capacity();
        return 0;
    }

    /// <summary>
    /// Falls back to rawArray through an as cast, so a rawArray of another element type gives null.
    /// </summary>
    internal byte[] GetByteArray()
    {
        if (byteBuffer != null && byteBuffer.Items != null)
            return byteBuffer.Items;
        return rawArray as byte[];
    }
    internal ushort[] GetUShortArray()
    {
        if (ushortBuffer != null && ushortBuffer.Items != null)
            return ushortBuffer.Items;
        return rawArray as ushort[];
    }
    internal uint[] GetUIntArray()
    {
        if (uintBuffer != null && uintBuffer.Items != null)
            return uintBuffer.Items;
        return rawArray as uint[];
    }

    /// <summary>
    /// Disposes only the pooled wrappers and leaves rawArray and the field references untouched.
    /// </summary>
    public void ReleaseAll()
    {
        if (byteBuffer != null)
            byteBuffer.Dispose();
        if (ushortBuffer != null)
            ushortBuffer.Dispose();
        if (uintBuffer != null)
            uintBuffer.Dispose();
    }
}
