/// <summary>
/// One piece of received bytes with its offset in the overall data, its byte count, a last-piece
/// flag and an order number.
/// </summary>
internal class DataChunk
{
    public bool IsLast;
    public byte[] Bytes;
    public int Order;
    public long Size;
    public long Offset;

    public DataChunk(byte[] packet, long pos, long length, bool marker, int pass)
    {
        Bytes = packet;
        Offset = pos;
        Size = length;
        IsLast = marker;
        Order = pass;
    }
}
