/*
 * Exposes a byte array or a stream window as a payload; the third constructor reads an 8-byte
 * chunk header and moves the caller's position past the chunk.
 */
using System;
using System.IO;

internal class ChunkReader
{
    private readonly Stream stream;

    public ChunkReader(byte[] data)
    {
        this.stream = new MemoryStream(data);
    }

    public ChunkReader(Stream stream, long start, long length)
    {
        this.stream = new SubStream(stream, start, length);
    }

    /// <summary>
    /// The marker is at +2, the size at +4 and the payload starts at +8; position 0 with size 16
    /// gives payload bytes 8 to 24 and a next position of 24.
    /// </summary>
    public ChunkReader(Stream stream, ref long position, ref bool bigEndian)
    {
        var marker = BitConverter.ToUInt16(ArrayFactory.ReadBytes(stream, position + 2, 2u), 0);
        var dataSize = BitConverter.ToUInt32(ArrayFactory.ReadBytes(stream, position + 4, 4u), 0);
        this.stream = new SubStream(stream, position + 8, dataSize);
        bigEndian = marker != 0xE000;
        position += 8u + dataSize;
    }

    public long Length { get { return this.Payload.Length; } }
    public Stream Payload { get { return this.stream; } }

    public ChunkReader Duplicate()
    {
        return this.MemberwiseClone() as ChunkReader;
    }
}
