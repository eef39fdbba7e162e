/*
 * Holds a text record made of a length, a registration value and raw ASCII bytes, moved through a
 * WaveletReconstructor in that order. ReadRecord puts a CodecMode.s marker ahead of it.
 */
using System.IO;
using System.Text;

internal class NameRecord
{
    public NameRecord()
    {
    }

    public NameRecord(string text)
    {
        textBytes = System.Text.Encoding.ASCII.GetBytes(text);
        registration = 1;
        // The extra four bytes cover the length and registration fields themselves, so "abc" gives
        // a length of 7.
        length = (ushort)(textBytes.Length + 4);
    }

    public void WriteRecord(WaveletReconstructor codec)
    {
        this.Transfer(codec, WaveletReconstructor.ReadMode.a);
    }

    public void ReadRecord(WaveletReconstructor codec)
    {
        codec.WriteMarker(CodecMode.s);
        this.Transfer(codec, WaveletReconstructor.ReadMode.b);
    }

    public void Transfer(WaveletReconstructor codec, WaveletReconstructor.ReadMode mode)
    {
        codec.ReadUShortConditional(ref length, mode);
        // This check runs before the text is moved, so length - 4 below can never be negative.
        if (length < 4)
        {
            throw new InvalidDataException("Comment segment length is too small.");
        }
        codec.ReadUShortConditional(ref registration, mode);
        codec.ReadBytesConditional(ref textBytes, (int)(length - 4), mode);
    }

    ushort registration;

    ushort length;

    byte[] textBytes;
}
