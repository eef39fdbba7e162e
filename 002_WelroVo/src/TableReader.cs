internal class TableReader
{
	private BitPlaneCoder coder;

	private ushort tableLength;

	private ushort[] firstEntries;

	private ushort[] secondEntries;

	public void ReadTable(BitPlaneCoder A_0)
	{
		TransferTable(A_0, BitPlaneCoder.ProcessingMode.Read);
	}

	public void ResetAndReadTable(BitPlaneCoder A_0)
	{
		// The marker is written before the length and the pairs.
		A_0.WriteMarker(ChunkTag.Crg);
		TransferTable(A_0, BitPlaneCoder.ProcessingMode.Write);
	}

	public void TransferTable(BitPlaneCoder A_0, BitPlaneCoder.ProcessingMode A_1)
	{
		coder = A_0;
		coder.TransferUShort(ref tableLength, A_1);
		// Stored length counts its own 2 bytes plus 4 per pair: a length of 18 gives 4 pairs; a
		// length below 6 gives zero pairs.
		int num2 = (tableLength - 2) / 4;
		// Arrays are allocated only in mode a, so other modes need them already filled.
		if (A_1 == BitPlaneCoder.ProcessingMode.Read)
		{
			firstEntries = DicomHelpers.CreateUShortArray((long)num2);
			secondEntries = DicomHelpers.CreateUShortArray((long)num2);
		}
		for (int num = 0; num < num2; num++)
		{
			coder.TransferUShort(ref firstEntries[num], A_1);
			coder.TransferUShort(ref secondEntries[num], A_1);
		}
	}

	public TableReader()
	{
	}
}
