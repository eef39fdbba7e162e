/*
 * Transfers a four-field record through one Process routine for both directions; writing emits a
 * ProgressionOrderChange marker before the fields.
 */
using System.Windows;

internal class PrecinctInfo
{
    public ushort Width;

    private ByteStream byteStream;

    public ushort Height;

    public byte Level;

    public byte Band;

    public void Read(ByteStream stream)
    {
        this.Process(stream, ByteStream.AccessMode.Read);
    }

    public void Write(ByteStream stream)
    {
        stream.WriteMarker(ImageFlag.ProgressionOrderChange);
        this.Process(stream, ByteStream.AccessMode.Write);
    }

    public void Process(ByteStream stream, ByteStream.AccessMode mode)
    {
        this.byteStream = stream;
        // Height always takes two bytes. Width takes two only when the header reports 257 or more
        // components, and one otherwise. Band and Level then follow as single bytes, in that
        // order.
        this.byteStream.Transfer(ref this.Height, mode);
        if (this.byteStream.Header.Components >= 257)
        {
            this.byteStream.Transfer(ref this.Width, mode);
        }
        else
        {
            this.byteStream.TransferAsByte(ref this.Width, mode);
        }
        this.byteStream.Transfer(ref this.Band, mode);
        this.byteStream.Transfer(ref this.Level, mode);
    }
}
