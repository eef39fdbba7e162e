/// <summary>
/// Reads or writes a table of paired 16-bit entries through a BitPlaneCoder, with one routine
/// serving both directions by passing a mode; the pair count is derived from the stored length
/// field.
/// </summary>
internal class TableReader
{
	private BitPlaneCoder coder;

	private ushort tableLength;

	private ushort[] firstEntries;

	private ushort[] secondEntries;

	public void ReadTable(BitPlaneCoder codec)
	{
		TransferTable(codec, BitPlaneCoder.ProcessingMode.Read);
	}

	public void WriteTable(BitPlaneCoder codec)
	{
		// ReadTable emits no marker, so reading starts straight at the length field.
		codec.WriteMarker(ChunkTag.Crg);
		TransferTable(codec, BitPlaneCoder.ProcessingMode.Write);
	}

	public void TransferTable(BitPlaneCoder codec, BitPlaneCoder.ProcessingMode mode)
	{
		coder = codec;
		coder.TransferUShort(ref tableLength, mode);
		// Example: length 18 gives (18 - 2) / 4 = 4 pairs; integer division drops any remainder,
		// and lengths below 6 give zero pairs.
		int pairCount = (tableLength - 2) / 4;
		// Arrays are allocated only in Read mode, so other modes need them already filled.
		if (mode == BitPlaneCoder.ProcessingMode.Read)
		{
			firstEntries = DicomHelpers.CreateUShortArray(pairCount);
			secondEntries = DicomHelpers.CreateUShortArray(pairCount);
		}
		for (int pair = 0; pair < pairCount; pair++)
		{
			// Each pair is transferred first entry then second, both arrays sharing one index.
			coder.TransferUShort(ref firstEntries[pair], mode);
			coder.TransferUShort(ref secondEntries[pair], mode);
		}
	}

	public TableReader()
	{
	}
}
