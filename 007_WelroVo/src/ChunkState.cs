/*
 * Reads or writes a chunk header through one routine and works out where the chunk ends. Write
 * records the start position and emits the header. Refresh must be called after the body is
 * written, to patch in the real length. Read fills the fields and derives Offset.
 */
using System;

internal class ChunkState
{
    public long Offset;

    public ushort Count;

    private readonly WaveletReconstructor reconstructor;

    private long startPosition;

    private uint length;

    public byte Flags;

    private ushort chunkType = 10;

    private byte revision = 1;

    public ChunkState(WaveletReconstructor reconstructor)
    {
        this.reconstructor = reconstructor;
    }

    public uint GetRemainder()
    {
        return this.Count % this.reconstructor.Grid.t();
    }

    public uint GetQuotient()
    {
        return this.Count / this.reconstructor.Grid.t();
    }

    public void SyncState(WaveletReconstructor stream, WaveletReconstructor.ReadMode mode)
    {
        stream.ReadUShortConditional(ref this.chunkType, mode);
        stream.ReadUShortConditional(ref this.Count, mode);
        stream.ReadUInt32Conditional(ref this.length, mode);
        stream.ReadByteConditional(ref this.Flags, mode);
        stream.ReadByteConditional(ref this.revision, mode);
        if (mode != WaveletReconstructor.ReadMode.Read)
        {
            return;
        }
        // Offset marks the chunk's end: the position after the header, minus 12, plus length. For
        // example, position 1012 and length 100 give 1100. A zero length means the chunk runs to
        // the end of the stream.
        if (this.length != 0)
        {
            this.Offset = this.length + this.reconstructor.StreamPosition() - 12;
        }
        else
        {
            this.Offset = this.reconstructor.StreamLength();
        }
    }

    public void Write(WaveletReconstructor stream)
    {
        this.startPosition = this.reconstructor.StreamPosition();
        stream.WriteMarker(CodecMode.Chunk);
        this.SyncState(stream, WaveletReconstructor.ReadMode.Write);
    }

    public void Read(WaveletReconstructor stream)
    {
        this.SyncState(stream, WaveletReconstructor.ReadMode.Read);
    }

    public void Refresh()
    {
        // Length counts from the start position recorded by Write to the current position, and
        // overwrites the value Write emitted at startPosition + 6.
        this.length = (uint)(this.reconstructor.StreamPosition() - this.startPosition);
        this.reconstructor.WriteAt(this.startPosition + 6, this.length);
    }
}
