/*
 * Reads and writes unsigned integers as big-endian 7-bit groups, where the high bit of each byte
 * marks that another byte follows, and builds block headers from them. WriteSignedVarint puts a
 * three-bit prefix above the value, which BlockHeader.Parse splits back into a type and an
 * extended flag.
 */
using System.IO;

internal class VarInt
{
	public long Value;

	public int BitCount;

	public static VarInt ReadVarint(Stream stream)
	{
		VarInt varInt = new VarInt();
		varInt.BitCount = 0;
		varInt.Value = 0L;
		bool flag = false;
		while (!flag)
		{
			long num = stream.ReadByte();
			if (num < 0)
			{
				throw new EndOfStreamException();
			}
			varInt.Value = (varInt.Value << 7) + (num & 0x7F);
			varInt.BitCount += 7;
			flag = ((num & 0x80) == 0L);
		}
		return varInt;
	}

	internal static void WriteRecord(MemoryStream output, ChunkKind kind, MemoryStream content)
	{
		int num = (int)content.Length;
		WriteBlock(output, kind, 0, true, 0, num, content.ToArray(), 0, null);
	}

	public static void WriteBlock(Stream stream, ChunkKind kind, int value, bool flag, int position, int length, byte[] buffer, int offset, int? extra)
	{
		bool hasValue = extra.HasValue;
		WriteSignedVarint(stream, flag, value);
		int num = (int)kind * 2;
		int num2 = 0;
		if (hasValue)
		{
			num2 = 1;
		}
		// Kind is doubled, and its low bit records whether extra follows.
		WriteVarint(stream, (long)(num + num2));
		WriteVarint(stream, 0L);
		WriteVarint(stream, position);
		WriteVarint(stream, length);
		if (hasValue)
		{
			WriteVarint(stream, extra.Value);
		}
		stream.Write(buffer, offset, length);
	}

	public static void WriteVarint(Stream stream, long value)
	{
		int num = DicomUtilities.FloorLog2(value) + 1;
		// For 300, which has nine bits, the first shift is 7, so the bytes written are 0x82 and
		// then 0x2C.
		int num2 = ((num + 6) / 7 - 1) * 7;
		while (true)
		{
			if (num <= 7)
			{
				stream.WriteByte((byte)(value >> num2 & 0x7F));
				break;
			}
			stream.WriteByte((byte)(0x80 | (int)(value >> num2 & 0x7F)));
			num -= 7;
			num2 -= 7;
		}
	}

	public static void WriteSignedVarint(Stream stream, bool flag, long value)
	{
		int num = (DicomUtilities.FloorLog2(value) + 10) / 7 * 7 - 3;
		// Adds (6 + flag) shifted to sit just above the value; 5 with flag false gets shift 4, so
		// it becomes 101 and is written as the single byte 0x65.
		value += 6 + (flag ? 1 : 0) << num;
		WriteVarint(stream, value);
	}

	public VarInt()
	{
	}
}
