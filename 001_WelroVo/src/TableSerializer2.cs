/// <summary>
/// Reads or writes a length-prefixed table of paired ushort values through one shared routine.
/// ProcessHeader reads it, while ProcessPrefixed calls x on the stream before writing.
/// </summary>
internal class TableSerializer2
{
	private ushort length;

	private ushort[] firstValues;

	private ushort[] secondValues;

	private BitStream stream;

	public TableSerializer2()
	{
	}

	public void ProcessHeader(BitStream bitStream)
	{
		this.SerializeFields(bitStream, BitStream.CodestreamEvent.Read);
	}

	public void ProcessPrefixed(BitStream bitStream)
	{
		bitStream.x(Codestream.k);
		this.SerializeFields(bitStream, BitStream.CodestreamEvent.Write);
	}

	public void SerializeFields(BitStream bitStream, BitStream.CodestreamEvent mode)
	{
		this.stream = bitStream;
		this.stream.v(ref this.length, mode);
		// Each entry is two 2-byte values, so length 18 gives (18 - 2) / 4 = 4 pairs.
		int num = (int)((this.length - 2) / 4);
		// Arrays are allocated only when reading, so writing uses the arrays already held.
		if (mode == BitStream.CodestreamEvent.Read)
		{
			this.firstValues = DicomUtilities.AllocateUShorts((long)num);
			this.secondValues = DicomUtilities.AllocateUShorts((long)num);
		}
		for (int i = 0; i < num; i++)
		{
			this.stream.v(ref this.firstValues[i], mode);
			this.stream.v(ref this.secondValues[i], mode);
		}
	}
}
