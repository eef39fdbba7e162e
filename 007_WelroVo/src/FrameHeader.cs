/*
 * Moves a frame header's Count, Index, Level and Kind through a WaveletReconstructor in that fixed
 * order. WriteFrame uses mode a, and ReadFrame sends a CodecMode.k marker first and then uses mode
 * b; both share Transfer.
 */
using System;

internal class FrameHeader
{
    public void WriteFrame(WaveletReconstructor codec)
    {
        this.Transfer(codec, WaveletReconstructor.ReadMode.a);
    }

    public void ReadFrame(WaveletReconstructor codec)
    {
        codec.WriteMarker(CodecMode.k);
        this.Transfer(codec, WaveletReconstructor.ReadMode.b);
    }

    public void Transfer(WaveletReconstructor codec, WaveletReconstructor.ReadMode mode)
    {
        reconstructor = codec;
        reconstructor.ReadUShortConditional(ref Count, mode);
        // The width of Index follows the same Grid.a >= 257 rule as ChunkCodec's entries, so both
        // depend on the same Grid value.
        if (reconstructor.Grid.a >= 257)
        {
            reconstructor.ReadUShortConditional(ref Index, mode);
        }
        else
        {
            reconstructor.WriteUShortOptional(ref Index, mode);
        }
        reconstructor.ReadByteConditional(ref Level, mode);
        reconstructor.ReadByteConditional(ref Kind, mode);
    }

    public ushort Index;
    private WaveletReconstructor reconstructor;
    public ushort Count;
    public byte Kind;
    public byte Level;
}
