/*
 * Moves a length-prefixed table of fixed-size entries through a WaveletReconstructor and keeps
 * each entry's six fields in parallel arrays. Both public methods go through Transfer. Mode a
 * allocates the arrays from the transferred Length. Mode b reuses the arrays already present and
 * follows a CodecMode.k marker.
 */
using System;

internal class ChunkCodec
{
    public void WriteBlock(WaveletReconstructor codec)
    {
        this.Transfer(codec, WaveletReconstructor.ReadMode.a);
    }

    public void ReadBlock(WaveletReconstructor codec)
    {
        codec.WriteMarker(CodecMode.k);
        this.Transfer(codec, WaveletReconstructor.ReadMode.b);
    }

    public void Transfer(WaveletReconstructor codec, WaveletReconstructor.ReadMode mode)
    {
        reconstructor = codec;
        reconstructor.ReadUShortConditional(ref Length, mode);

        // The two bytes of Length itself are left out, and integer division drops any leftover
        // bytes. For example, Length 30 with Grid.a below 257 gives 28 / 7 = 4 entries; with
        // Grid.a at 257 or more it gives 28 / 9 = 3, and one byte is ignored. A Length below 2
        // still divides to zero entries.
        int payloadLength = Length - 2;
        int entrySize = 7;
        // 9 is 1+2+2+1+2+1 bytes per entry. The 7-byte case differs only in Secondary and Primary,
        // which then go through WriteUShortOptional.
        if (reconstructor.Grid.a >= 257)
        {
            entrySize = 9;
        }
        int entryCount = payloadLength / entrySize;
        // Only mode a sizes new arrays, so each array then has exactly entryCount slots for the
        // loop to index.
        if (mode == WaveletReconstructor.ReadMode.a)
        {
            Payload = DicomUtilities.CreateByteArray(entryCount);
            Secondary = DicomUtilities.CreateUShortArray(entryCount);
            Tags = DicomUtilities.CreateUShortArray(entryCount);
            Marks = DicomUtilities.CreateByteArray(entryCount);
            Primary = DicomUtilities.CreateUShortArray(entryCount);
            Flags = DicomUtilities.CreateByteArray(entryCount);
        }
        // The field order inside each entry is fixed and has to match the entrySize arithmetic
        // above.
        for (int i = 0; i < entryCount; i++)
        {
            reconstructor.ReadByteConditional(ref Payload[i], mode);
            if (reconstructor.Grid.a >= 257)
            {
                reconstructor.ReadUShortConditional(ref Secondary[i], mode);
            }
            else
            {
                reconstructor.WriteUShortOptional(ref Secondary[i], mode);
            }
            reconstructor.ReadUShortConditional(ref Tags[i], mode);
            reconstructor.ReadByteConditional(ref Marks[i], mode);
            if (reconstructor.Grid.a >= 257)
            {
                reconstructor.ReadUShortConditional(ref Primary[i], mode);
            }
            else
            {
                reconstructor.WriteUShortOptional(ref Primary[i], mode);
            }
            reconstructor.ReadByteConditional(ref Flags[i], mode);
        }
    }

    private WaveletReconstructor reconstructor;
    public ushort Length;
    public ushort[] Primary;
    public ushort[] Secondary;
    public ushort[] Tags;
    public byte[] Flags;
    public byte[] Marks;
    public byte[] Payload;
}
