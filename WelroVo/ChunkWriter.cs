/*
 * Collects data chunks keyed by an integer and copies them into one reused stream. Only chunks
 * that continue directly from the bytes already written are copied.
 */
using System.Collections.Generic;

internal class ChunkWriter
{
    private readonly TrackingStream output = new TrackingStream();
    public int Priority;
    public SortedList<int, DataChunk> Chunks = new SortedList<int, DataChunk>();
    private long position;

    public TrackingStream Assemble()
    {
        var isLast = false;
        var lastOrder = 0;
        // Chunks are visited in key order, and the write position persists between calls. A chunk
        // starting before the position is skipped, and the first one starting after it ends the
        // pass. For example, with the position at 0 and chunks at 0 (size 100) and 150, only the
        // first chunk is written.
        foreach (var item in Chunks.Values)
        {
            if (item.Offset > position)
            {
                isLast = false;
                break;
            }
            if (item.Offset < position)
            {
                isLast = false;
                continue;
            }
            output.Position = position;
            output.Write(item.Bytes, 0, (int)item.Size);
            position += item.Size;
            isLast = item.IsLast;
            lastOrder = item.Order;
        }
        // The stream is rewound for reading. Marked is true only when the last chunk visited was
        // written and flagged as last.
        output.Position = 0L;
        output.Marked = isLast;
        output.Level = lastOrder;
        return output;
    }
}
