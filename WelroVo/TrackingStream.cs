/*
 * In-memory stream that also carries a flag and an integer level, which ChunkWriter.Assemble sets
 * after copying chunks.
 */
using System.IO;

internal class TrackingStream : MemoryStream
{
    private bool marked;
    private int level;

    internal bool Marked
    {
        get
        {
            return marked;
        }
        set
        {
            marked = value;
        }
    }

    internal int Level
    {
        get
        {
            return level;
        }
        set
        {
            level = value;
        }
    }
}
