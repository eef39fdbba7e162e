using System.IO;

internal class SegmentHeader
{
	public Direction Kind;
	public long Payload;
	public bool IsTerminal;
	public bool HasExtension;


	public static SegmentHeader Read(Stream s)
	{
		var result = new SegmentHeader();
		VarInt cha;
		cha = VarInt.ReadVarint(s);

		// The top two bits of the varint give the kind, and the third bit flags an extension.
		result.Kind = (Direction)(int)(cha.Value >> cha.BitCount - 2);
		result.HasExtension = ((cha.Value >> cha.BitCount - 3) & 0x01) == 1;
		// A single zero byte (the end-of-response message) marks the last segment.
		result.IsTerminal = (cha.Value == 0) && (cha.BitCount == 7);
		result.Payload = cha.Value & ~(7L << cha.BitCount - 3);	// clear the kind and extension bits

		return result;
	}

}
