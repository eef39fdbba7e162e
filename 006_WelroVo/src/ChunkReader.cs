/// <summary>
/// Gives read access to a byte array, a window of a stream, or one header-prefixed chunk of a
/// stream.
/// </summary>
internal class ChunkReader
{
	public ChunkReader(byte[] data)
	{
		stream = new System.IO.MemoryStream(data);
	}

	public ChunkReader(System.IO.Stream source, long start, long length)
	{
		stream = new SubStream(source, start, length);
	}

	public ChunkReader(System.IO.Stream source, ref long position, ref bool hasMore)
	{
		// Header layout is a 16-bit marker at offset 2 and a 32-bit payload length at offset 4;
		// for example a chunk at 0 with length 100 yields a view of bytes 8 to 107 and moves
		// position to 108.
		ushort num = System.BitConverter.ToUInt16(ImageUtilities.ReadBytesLocked(source, position + 2L, 2u), 0);
		uint num2 = System.BitConverter.ToUInt32(ImageUtilities.ReadBytesLocked(source, position + 4L, 4u), 0);
		stream = new SubStream(source, position + 8L, (long)((ulong)num2));
		hasMore = (num != 57344);
		position += (long)((ulong)(8U + num2));
	}

	public long Length
	{
		get
		{
			return this.BaseStream.Length;
		}
	}

	public System.IO.Stream BaseStream
	{
		get
		{
			return this.stream;
		}
	}

	public ChunkReader Clone()
	{
		return this.MemberwiseClone() as ChunkReader;
	}

	private readonly System.IO.Stream stream;
}
