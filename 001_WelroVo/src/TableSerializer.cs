/// <summary>
/// Passes a table through a BitStream: HeaderSize comes first, then (HeaderSize - 2) / entrySize
/// entries, where entrySize is 9 when stream.e.l is at least 257 and 7 otherwise; HeaderSize 30 at
/// size 7 gives 4 entries, and any remainder is ignored. Six parallel arrays hold the entry fields
/// and are allocated only in mode a, so other modes need them already present. Each entry passes
/// LowBytes, LowWords, HighWords, HighBytes, MidWords and TailBytes in that order, and the two word
/// fields use v or w by the same threshold. ProcessTagged first calls x with Codestream.k.
/// </summary>
internal class TableSerializer
{
	private BitStream bitStream;

	public ushort HeaderSize;

	public byte[] LowBytes;

	public ushort[] LowWords;

	public ushort[] HighWords;

	public byte[] HighBytes;

	public ushort[] MidWords;

	public byte[] TailBytes;

	public TableSerializer()
	{
	}

	public void ProcessFirst(BitStream stream)
	{
		this.ProcessMode(stream, BitStream.CodestreamEvent.a);
	}

	public void ProcessTagged(BitStream stream)
	{
		stream.x(Codestream.k);
		this.ProcessMode(stream, BitStream.CodestreamEvent.b);
	}

	public void ProcessMode(BitStream stream, BitStream.CodestreamEvent mode)
	{
		bitStream = stream;
		bitStream.v(ref this.HeaderSize, mode);
		int num = this.HeaderSize - 2;
		int entrySize = (stream.e.l >= 257) ? 9 : 7;
		int count = num / entrySize;
		if (mode == BitStream.CodestreamEvent.a)
		{
			this.LowBytes = DicomUtilities.AllocateBytes(count);
			this.LowWords = DicomUtilities.AllocateUShorts(count);
			this.HighWords = DicomUtilities.AllocateUShorts(count);
			this.HighBytes = DicomUtilities.AllocateBytes(count);
			this.MidWords = DicomUtilities.AllocateUShorts(count);
			this.TailBytes = DicomUtilities.AllocateBytes(count);
		}
		for (int i = 0; i < count; i++)
		{
			bitStream.v(ref this.LowBytes[i], mode);
			if (stream.e.l >= 257)
			{
				bitStream.v(ref this.LowWords[i], mode);
			}
			else
			{
				bitStream.w(ref this.LowWords[i], mode);
			}
			bitStream.v(ref this.HighWords[i], mode);
			bitStream.v(ref this.HighBytes[i], mode);
			if (stream.e.l >= 257)
			{
				bitStream.v(ref this.MidWords[i], mode);
			}
			else
			{
				bitStream.w(ref this.MidWords[i], mode);
			}
			bitStream.v(ref this.TailBytes[i], mode);
		}
	}
}
