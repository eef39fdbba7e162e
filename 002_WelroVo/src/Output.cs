using WelroVo;

internal class Output
{
	public long position;

	public ushort index;

	private readonly BitPlaneCoder codec;

	private long startPosition;

	private uint tilePartLength = 0u;

	private ushort segmentLength = 10;

	public byte layer = 0;

	private byte partCount = 1;

	public Output(BitPlaneCoder A_0)
	{
		codec = A_0;
	}

	public uint ComputedIndex
	{
		get
		{
			// Tiles are numbered row by row, so index modulo the column count is the column.
			return index % codec.Layout.CodeBlockCountX;
		}
	}

	public uint ComputedSlot
	{
		get
		{
			return index / codec.Layout.CodeBlockCountX;
		}
	}

	public void Transfer(BitPlaneCoder A_0, BitPlaneCoder.ProcessingMode A_1)
	{
		A_0.TransferUShort(ref segmentLength, A_1);
		A_0.TransferUShort(ref index, A_1);
		A_0.ReadUInt32Into(ref tilePartLength, A_1);
		A_0.TransferByte(ref layer, A_1);
		A_0.TransferByte(ref partCount, A_1);
		if (A_1 != BitPlaneCoder.ProcessingMode.Read)
		{
			return;
		}
		if (tilePartLength != 0)
		{
			// The stored length counts from the marker, which sits 12 bytes before the position
			// reached after this header. Zero means the part runs to the end of the stream.
			position = tilePartLength + codec.StreamPosition - 12;
		}
		else
		{
			position = codec.GetStreamLength();
		}
	}

	public void Read(BitPlaneCoder A_0)
	{
		startPosition = codec.StreamPosition;
		A_0.WriteMarker(ChunkTag.Sot);
		Transfer(A_0, BitPlaneCoder.ProcessingMode.Write);
	}

	public void Write(BitPlaneCoder A_0)
	{
		Transfer(A_0, BitPlaneCoder.ProcessingMode.Read);
	}

	public void UpdateLength()
	{
		tilePartLength = (uint)(codec.StreamPosition - startPosition);
		// Patches the length field, 6 bytes past the marker start, once the tile-part has been
		// written.
		codec.WriteUInt32At(startPosition + 6, tilePartLength);
	}
}
