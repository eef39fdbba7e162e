using System.IO;
using System.Security.Cryptography;
using System;

// holds information for deferred access need file stream info start and
// length for parts of value
internal class StreamView
{
    readonly Stream _stream;
    public StreamView(byte[] buffer)
    {
        _stream = new MemoryStream(buffer);
    }

    public StreamView(Stream stream, long start, long length)
    {
        _stream = new SubStream(stream, start, length);
    }

    /// <summary>
    /// Reads an item header at start: group at start+2, a 32-bit length at start+4, value after
    /// eight bytes.
    /// </summary>
    public StreamView(Stream stream, ref long start, ref bool implicitL)
    {
        ushort group;
        uint length;

        byte[] bytes = DicomUtilities.ReadBytesAt(stream, start + 2, 2); // there is always at least a group 
        group = BitConverter.ToUInt16(bytes, 0);

        bytes = DicomUtilities.ReadBytesAt(stream, start + 4, 4);
        length = BitConverter.ToUInt32(bytes, 0);
        _stream = new SubStream(stream, start + 8, length);
        // Group 0xe000 means an explicit item; any other group sets implicitL.
        implicitL = !(group == 0xe000);
        // Advances the caller's offset past this item, for example a length of 20 moves start on
        // by 28.
        start += (8 + length);
    }

    public long Length => BaseStream.Length;

    public Stream BaseStream
    {
        get
        {
            return _stream;
        }
    }

    /// <summary>
    /// Shallow copy: the clone shares the same underlying stream and position.
    /// </summary>
    public StreamView Clone()
    {
        return MemberwiseClone() as StreamView;
    }
}
