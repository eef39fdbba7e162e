/*
 * Maps integer keys to chunk writers and creates an empty writer the first time a key is
 * requested.
 */
using System.Collections.Generic;

internal class SegmentTable
{
    public Dictionary<int, ChunkWriter> Segments = new Dictionary<int, ChunkWriter>();

    public void EnsureSegment(int i)
    {
        while (!Segments.ContainsKey(i))
        {
            Segments[i] = new ChunkWriter();
        }
    }
}
