/*
 * One received piece of a byte stream: its bytes, where they sit in the whole stream, whether it
 * is final, and the index it was received with.
 */
using System;

internal class Fragment
{
    public bool IsFinal;
    public byte[] Data;
    public int Index;
    public long Size;
    public long Offset;

    public Fragment(byte[] bytes, long curoffset, long byteslength, bool decoded, int numLayers)
    {
        Data = bytes;
        Offset = curoffset;
        Size = byteslength;
        IsFinal = decoded;
        Index = numLayers;
    }
}
