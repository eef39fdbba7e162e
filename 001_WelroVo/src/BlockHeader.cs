/*
 * Splits one varint read from the stream into fields: the top two bits are Type, the next bit is
 * IsExtended, and the remaining low bits are Payload.
 */
using System;
using System.IO;

internal class BlockHeader
{
	public bool IsExtended;

	public FrameType Type;

	public long Payload;

	public bool IsTerminal;

	public static BlockHeader Parse(Stream stream)
	{
		VarInt varInt = VarInt.ReadVarint(stream);
		// A single byte 0x45 gives Type 2, IsExtended false and Payload 5, while a single zero
		// byte sets IsTerminal.
		return new BlockHeader
		{
			Type = (FrameType)(int)(varInt.Value >> varInt.BitCount - 2),
			IsExtended = ((varInt.Value >> varInt.BitCount - 3 & 1L) == 1L),
			IsTerminal = (varInt.Value == 0L && varInt.BitCount == 7),
			Payload = varInt.Value & ~(7L << varInt.BitCount - 3)
		};
	}
}
