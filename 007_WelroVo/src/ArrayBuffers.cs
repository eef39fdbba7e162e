/*
 * Wraps one array of element data that may be held as a plain RawData array or as a byte, ushort
 * or uint handle, and gives uniform read access to it. Payload and Count check RawData first, then
 * the byte, ushort and uint handles in that order, so the first one set wins.
 */
using System;

internal class ArrayBuffers
{
    internal ArrayHandle<byte> ByteBuffer = null;
    internal ArrayHandle<ushort> UShortBuffer = null;
    internal ArrayHandle<uint> UIntBuffer = null;
    internal Array RawData = null;

    internal Array Payload
    {
        get
        {
            if (RawData != null)
                return RawData;
            if (ByteBuffer?.Data != null)
                return ByteBuffer.Data;
            if (UShortBuffer?.Data != null)
                return UShortBuffer.Data;
            else return UIntBuffer?.Data;
        }
    }

    internal int Count 
    {
        get
        {
            if (RawData != null)
                return RawData.Length;
            // This tests the handle itself, not its Data, so a handle whose Data is null still
            // reports its own Count.
            if (ByteBuffer != null)
                return ByteBuffer.Count;
            if (UShortBuffer != null)
                return UShortBuffer.Count;
            if (UIntBuffer != null)
                return UIntBuffer.Count;
            return 0;
        }
    }

    internal byte[] Bytes
    {
        get
        {
            if (ByteBuffer?.Data != null)
                return ByteBuffer.Data;
            else return RawData as byte[];
        }
    }

    internal ushort[] UShorts
    {
        get
        {
            if (UShortBuffer?.Data != null)
                return UShortBuffer.Data;
            else return RawData as ushort[];
        }
    }

    internal uint[] UInts
    {
        get
        {
            if (UIntBuffer?.Data != null)
                return UIntBuffer.Data;
            else return RawData as uint[];
        }
    }

    /// <summary>
    /// Disposes only the first non-null handle in byte, ushort, uint order, and RawData is left
    /// untouched.
    /// </summary>
    public void Release()
    {
        if (ByteBuffer != null)
            ByteBuffer.Dispose();
        else if (UShortBuffer != null)
            UShortBuffer.Dispose();
        else if (UIntBuffer != null)
            UIntBuffer.Dispose();
    }
}
