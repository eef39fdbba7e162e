/// <summary>
/// Moves a length-prefixed table of ushort pairs through an Archive; Read and Write both delegate
/// to Serialize, which sizes the two parallel arrays from the stored length when reading.
/// </summary>
internal class PageIndexReader
{
	public void Read(Archive archive)
	{
		this.Serialize(archive, Archive.ReadMode.Read2);
	}

	public void Write(Archive archive)
	{
		archive.x(ChunkType.k);
		this.Serialize(archive, Archive.ReadMode.Write2);
	}

	public void Serialize(Archive archive, Archive.ReadMode mode)
	{
		this.archive = archive;
		this.archive.v(ref this.byteLength, mode);
		// Two bytes are subtracted, then four bytes are counted per pair, so 18 gives 4 pairs.
		int count = (this.byteLength - 2) / 4;
		// Writing reuses the existing arrays, so byteLength must already match them.
		if (mode == Archive.ReadMode.Read2)
		{
			this.firstColumn = ArrayFactory.e((long)count);
			this.secondColumn = ArrayFactory.e((long)count);
		}
		for (int i = 0; i < count; i++)
		{
			this.archive.v(ref this.firstColumn[i], mode);
			this.archive.v(ref this.secondColumn[i], mode);
		}
	}

	private Archive archive;

	private ushort byteLength;

	private ushort[] firstColumn;

	private ushort[] secondColumn;
}
