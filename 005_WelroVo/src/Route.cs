/*
 * Reads or writes one slot's packet for every Lattice from Parent.a[bap] through Parent.a[bao].
 * Advance works in two passes. The first decodes a header: an include flag, then for each cell an
 * inclusion decision, a length, extra mark bits and per-segment lengths. Only after checking that
 * the reader holds enough bytes does the second pass append payload to each cell's MemoryStreams.
 * Emit mirrors the header writing, then copies payload bytes out of each cell's i stream. Both
 * passes share the tiles' Marks and Visited state: a cell's first encounter is coded through a
 * pyramid, and later encounters through a single value.
 */
using System;
using System.IO;
using System.Linq;

class Route
{
    private bool advanced;

    public CodeBlock Parent;

    public int Slot;

    internal int Span;
    internal bool IsLast;

    public int Unreached = int.MaxValue;

    internal int BaseCost;

    internal int Stage;

    internal int StartRow;

    internal int EndRow;

    internal double Weight;

    internal int Bound;

    public Route(CodeBlock parent,
        int slot)
    {
        Parent = parent;
        Slot = slot;
        // The parent's values are copied once here, so later changes to the parent do not reach
        // this route.
        BaseCost = Parent.bar;
        Stage = Parent.j;
        StartRow = Parent.e();
        EndRow = Parent.f();
    }

    public bool Advance()
    {
        // Repeat calls return true without consuming any further input.
        if (advanced)
            return true;
        advanced = true;
        Tile codeStream = Parent.l;
        Archive reader = Parent.d;
        byte[] utilityArray = codeStream.Buffer;
        reader.w(true);
        IsLast = reader.ar() == 1;
        long totalLength = 0;
        // When the packet flag is not set, nothing more is read and the method reports success.
        if (!IsLast)
            return true;

        for (int index = Parent.bap; index <= Parent.bao; index++)
        {
            Lattice tile = Parent.a[index];
            for (int j = 0; j < tile.Height; j++)
            {
                for (int i = 0; i < tile.Width; i++)
                {
                    Block codeBlock = tile.Cells[i, j];
                    // Cells with an empty area are never included. A first-seen cell's inclusion
                    // comes from Scores.Exceeds against Slot. An already visited cell's inclusion
                    // is one read value equal to 1.
                    if (codeBlock.c.Height == 0 || codeBlock.c.Width == 0)
                        codeBlock.d[Slot] = false;
                    else if (!tile.Visited[i, j])
                        codeBlock.d[Slot] = !tile.Scores.Exceeds(i, j, Slot);
                    else
                        codeBlock.d[Slot] = reader.ar() == 1;
                    if (!codeBlock.d[Slot])
                        continue;
                    // q is taken from Backups only on the first visit and is kept for later slots.
                    if (!tile.Visited[i, j])
                        codeBlock.q = tile.Backups.Evaluate(i, j);

                    int seekPosition = codeBlock.s();
                    codeBlock.a[Slot] = reader.af();
                    // The segment count is one more than the t result for the range that starts at
                    // seekPosition.
                    int segmentCount =
                        codeStream.Components[Stage].t(seekPosition, codeBlock.a[Slot] - 1) + 1;
                    codeBlock.f[Slot] = ArrayFactory.b((long)segmentCount);
                    tile.Visited[i, j] = true;
                    // The added value persists, so each later slot for this cell starts from the
                    // grown Marks.
                    tile.Marks[i, j] = (byte)(tile.Marks[i, j] + (byte)reader.x((byte)0));
                    int endPosition = seekPosition + codeBlock.a[Slot];
                    for (int blockNumber = 0; blockNumber < segmentCount; blockNumber++)
                    {
                        int passes = codeStream.Components[Stage].u(seekPosition, endPosition);
                        // The width of each segment length is Marks plus g(passes). For example,
                        // Marks 3 and g equal to 2 give a width of 5.
                        int bits = tile.Marks[i, j] + ArrayFactory.g(passes);
                        codeBlock.f[Slot][blockNumber] = reader.y(bits);
                        totalLength += codeBlock.f[Slot][blockNumber];
                        seekPosition += passes;
                    }
                    codeBlock.p[Slot] = codeStream.Components[Stage].t(seekPosition - 1) ||
                                        Slot == codeBlock.p.Length - 1;
                }
            }
        }

        if (codeStream.DefaultComponent.z() && reader.aw() != ChunkType.r)
            throw new WelroVo.DicomException(526);
        // Both early exits happen before any bytes are copied into cell streams. However, the
        // flags, lengths, Marks and Visited set in the first pass remain changed.
        if (reader.aq())
            return false;
        // Returns false when fewer than totalLength bytes remain past the reader's current
        // position.
        if (reader.ax() < reader.aj() + totalLength)
            return false;

        for (int index = Parent.bap; index <= Parent.bao; index++)
        {
            Lattice tile = Parent.a[index];
            for (int j = 0; j < tile.Height; j++)
            {
                for (int i = 0; i < tile.Width; i++)
                {
                    Block codeBlock = tile.Cells[i, j];
                    if (!codeBlock.d[Slot])
                        continue;
                    int streamIndex = codeStream.j(Stage, codeBlock.s(Slot) + 1) - 1;
                    // Streams are created lazily, the first time a cell is included, and are
                    // reused for later slots.
                    if (codeBlock.e == null)
                    {
                        int streamCount = codeStream.j(Stage,
                            (codeStream.DefaultResolutions[Stage].c(codeStream, BaseCost, Stage, index) -
                             codeBlock.q) * 3 - 2);
                        codeBlock.e = new MemoryStream[streamCount];
                        for (int n = 0; n < streamCount; n++)
                            codeBlock.e[n] = new MemoryStream();
                    }
                    for (int segment = 0; segment < codeBlock.f[Slot].Length; segment++)
                    {
                        int length = codeBlock.f[Slot][segment];
                        // On a bad length or stream index, only this segment's length and the
                        // slot's entries are cleared. Segments and cells that were already
                        // appended stay in place.
                        if (length < 0 || streamIndex < 0 || streamIndex >= codeBlock.e.Length ||
                            reader.aj() > reader.ax() - length)
                        {
                            codeBlock.d[Slot] = false;
                            codeBlock.f[Slot][segment] = 0;
                            codeBlock.a[Slot] = 0;
                            return false;
                        }
                        // The shared buffer only grows. It is stored back into codeStream.Buffer
                        // on success so later routes reuse it.
                        if (utilityArray.Length < length)
                            utilityArray = new byte[length];
                        reader.v(utilityArray, length);
                        // Data is always appended to the end of the target stream.
                        codeBlock.e[streamIndex].Position = codeBlock.e[streamIndex].Length;
                        codeBlock.e[streamIndex].Write(utilityArray, 0, length);
                        // The index moves on after every segment except the last. After the last,
                        // it moves on only when p[Slot] is set, so otherwise the next slot
                        // continues in the same stream.
                        if (segment < codeBlock.f[Slot].Length - 1 || codeBlock.p[Slot])
                            streamIndex++;
                    }
                }
            }
        }
        codeStream.Buffer = utilityArray;
        return true;
    }

    public void Emit()
    {
        Archive writer = Parent.d;
        // This header mirrors Advance. With IsLast false, only the flag is written.
        writer.w(false);
        writer.v(IsLast);
        if (!IsLast)
            return;

        for (int index = Parent.bap; index <= Parent.bao; index++)
        {
            Lattice tile = Parent.a[index];
            for (int j = 0; j < tile.Height; j++)
            {
                for (int i = 0; i < tile.Width; i++)
                {
                    Block codeBlock = tile.Cells[i, j];
                    if (codeBlock.c.Height == 0 || codeBlock.c.Width == 0)
                        continue;
                    // First-visit cells are coded through Distances, which Relax builds. Later
                    // cells write d[Slot] directly, matching the single value Advance reads.
                    if (!tile.Visited[i, j])
                        tile.Distances.TestLevel(i, j, Slot);
                    else
                        writer.v(codeBlock.d[Slot]);
                    if (!codeBlock.d[Slot])
                        continue;
                    // Mirrors Backups.Evaluate in Advance, coding the cell's Predecessors entry on
                    // its first visit.
                    if (!tile.Visited[i, j])
                        tile.Predecessors.TestLevel(i, j, int.MaxValue);
                    writer.w(codeBlock.a[Slot]);
                    // Only the first segment's length is written. For example, g(f[0]) equal to 6
                    // and g(a) equal to 1 give neededBits 6. With Marks at 3, extraBits is 3,
                    // Marks becomes 6, and the length field width is 6 + g(a) = 7.
                    int neededBits = ArrayFactory.g(codeBlock.f[Slot][0]) + 1 -
                                     ArrayFactory.g(codeBlock.a[Slot]);
                    byte extraBits = (byte)Math.Max(0, neededBits - tile.Marks[i, j]);
                    tile.Marks[i, j] = (byte)(tile.Marks[i, j] + extraBits);
                    writer.v((int)extraBits, (byte)0);
                    writer.y(codeBlock.f[Slot][0], tile.Marks[i, j] + ArrayFactory.g(codeBlock.a[Slot]));
                    tile.Visited[i, j] = true;
                }
            }
        }

        // The call to writer.ap() separates the header from the payload bytes.
        writer.ap();

        for (int index = Parent.bap; index <= Parent.bao; index++)
        {
            Lattice tile = Parent.a[index];
            for (int j = 0; j < tile.Height; j++)
            {
                for (int i = 0; i < tile.Width; i++)
                {
                    Block codeBlock = tile.Cells[i, j];
                    if (!codeBlock.d[Slot])
                        continue;
                    int length = codeBlock.f[Slot][0];
                    byte[] data = new byte[length];
                    // Reads continue from wherever the previous Emit left codeBlock.i. Relax with
                    // reset sets it to the start of the first stream.
                    codeBlock.i.Read(data, 0, length);
                    writer.w(data, length);
                }
            }
        }
    }
}
