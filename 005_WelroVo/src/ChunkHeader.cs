/*
 * Reads or writes a chunk header through the archive and, when reading, derives the chunk's
 * Address from its stored size. WriteHeader records the start position so that UpdateSize, called
 * after the chunk body, can measure the length and patch it into the header.
 */
using System;
internal class ChunkHeader
{
    public long Address;
    public ushort Slot;
    private readonly Archive archive;
    private ushort tag = 10;
    private long start;
    private uint size;
    private byte version = 1;
    public byte Flags;
    public ChunkHeader(Archive owner)
    {
        this.archive = owner;
    }
    /// <summary>
    /// Slot 7 with archive.e.t() returning 3 gives Quotient 2 and Remainder 1.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public uint Remainder()
    {
        return (uint)this.Slot % this.archive.e.t();
    }
    [System.Runtime.CompilerServices.SpecialName]
    public uint Quotient()
    {
        return (uint)(this.Slot / this.archive.e.t());
    }
    public void Serialize(Archive stream, Archive.ReadMode mode)
    {
        stream.v(ref this.tag, mode);
        stream.v(ref this.Slot, mode);
        stream.v(ref this.size, mode);
        stream.v(ref this.Flags, mode);
        stream.v(ref this.version, mode);
        if (mode != Archive.ReadMode.Read2)
        {
            return;
        }
        if (this.size == 0u)
        {
            this.Address = this.archive.ax();
            return;
        }
        // A size of 100 read at position 500 gives Address 588.
        this.Address = this.size + this.archive.aj() - 12L;
    }

    public void WriteHeader(Archive stream)
    {
        this.start = this.archive.aj();
        stream.x(ChunkType.Header2);
        this.Serialize(stream, Archive.ReadMode.Write2);
    }
    public void ReadHeader(Archive stream)
    {
        this.Serialize(stream, Archive.ReadMode.Read2);
    }
    public void UpdateSize()
    {
        this.size = (uint)(this.archive.aj() - this.start);
        // Overwrites the size field in place, six bytes past the recorded start.
        this.archive.v(this.start + 6L, this.size);
    }
}
