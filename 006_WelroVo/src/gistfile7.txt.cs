/*
 * A memory stream carrying two values set by the assembler: whether the last fragment was written,
 * and the index of the fragment last reached.
 */
using System.IO;

internal class SegmentStream : MemoryStream
{
    internal bool IsLocked()
    {
        return this.isLocked;
    }

    internal void IsLocked(bool value)
    {
        this.isLocked = value;
    }

    internal int Cursor()
    {
        return this.cursor;
    }

    internal void Cursor(int value)
    {
        this.cursor = value;
    }

    private bool isLocked;

    private int cursor;
}
