/*
 * Serializes a tile-part header after its Sot marker. When writing, it remembers where the header
 * starts so the tile-part length can be patched in once the data is written. When reading, it
 * works out the stream position where the tile part ends.
 */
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

	public Output(BitPlaneCoder coder)
	{
		codec = coder;
	}

	public uint ComputedIndex
	{
		get
		{
			// The index counts tiles row by row, so with CodeBlockCountX 4, index 9 gives column 1
			// and, through ComputedSlot, row 2.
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

	public void Transfer(BitPlaneCoder coder, BitPlaneCoder.ProcessingMode mode)
	{
		coder.TransferUShort(ref segmentLength, mode);
		coder.TransferUShort(ref index, mode);
		coder.ReadUInt32Into(ref tilePartLength, mode);
		coder.TransferByte(ref layer, mode);
		coder.TransferByte(ref partCount, mode);
		if (mode != BitPlaneCoder.ProcessingMode.Read)
		{
			return;
		}
		if (tilePartLength != 0)
		{
			// The 12 bytes are the two-byte marker plus the 10 field bytes just read, so position
			// becomes the marker's offset plus the tile-part length.
			position = tilePartLength + codec.StreamPosition - 12;
		}
		else
		{
			// A zero length means the tile part runs to the end of the stream.
			position = codec.GetStreamLength();
		}
	}

	public void WriteHeader(BitPlaneCoder coder)
	{
		// Recorded before the marker, so UpdateLength can find the length field from here.
		// UpdateLength must only follow this call.
		startPosition = codec.StreamPosition;
		coder.WriteMarker(ChunkTag.Sot);
		Transfer(coder, BitPlaneCoder.ProcessingMode.Write);
	}

	public void ReadHeader(BitPlaneCoder coder)
	{
		Transfer(coder, BitPlaneCoder.ProcessingMode.Read);
	}

	public void UpdateLength()
	{
		tilePartLength = (uint)(codec.StreamPosition - startPosition);
		// The length field sits after the marker, segmentLength and index, which is 2 + 2 + 2 = 6
		// bytes past the start.
		codec.WriteUInt32At(startPosition + 6, tilePartLength);
	}
}
