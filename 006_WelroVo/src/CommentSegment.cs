/*
 * Holds a comment segment as a two-byte length, a two-byte registration value and ASCII text, with
 * one Process routine used for both reading and writing.
 */
using System.Windows;

internal class CommentSegment
{
    private byte[] data;

    private ushort length;

    private ushort registration;

    public CommentSegment()
    {
    }

    public CommentSegment(string text)
    {
        this.data = System.Text.Encoding.ASCII.GetBytes(text);
        this.registration = 1;
        // The length counts its own two bytes plus the two registration bytes, so "abc" gives 7.
        this.length = (ushort) unchecked(this.data.Length + 4);
    }

    public void Read(ByteStream stream)
    {
        this.Process(stream, ByteStream.AccessMode.Read);
    }

    public void Write(ByteStream stream)
    {
        stream.WriteMarker(ImageFlag.Comment);
        this.Process(stream, ByteStream.AccessMode.Write);
    }

    public void Process(ByteStream stream, ByteStream.AccessMode mode)
    {
        stream.Transfer(ref this.length, mode);
        stream.Transfer(ref this.registration, mode);
        // The check comes after both header fields are transferred, so a short length fails before
        // the data size, length minus 4, can go negative.
        if (this.length < 4)
        {
            throw new System.IO.InvalidDataException("Invalid comment segment length.");
        }
        stream.Transfer(ref this.data, this.length - 4, mode);
    }
}
