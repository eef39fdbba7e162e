/// <summary>
/// One piece of a byte stream: its bytes, start offset, byte count to use, an index and whether it
/// ends the stream.
/// </summary>
internal class Fragment
{
    public Fragment(byte[] data, long offset, long length, bool isLast, int index)
    {
        this.Data = data;
        this.Offset = offset;
        this.Length = length;
        this.IsLast = isLast;
        this.Index = index;
    }

    public bool IsLast;

    public byte[] Data;

    public int Index;

    public long Length;

    public long Offset;
}
