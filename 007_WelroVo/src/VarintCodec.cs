/*
 * Reads and writes big-endian base-128 varints, in which each byte carries seven value bits and a
 * set high bit means more bytes follow. Elements are written as a flagged header varint, a type
 * varint, a zero, start and count varints, an optional extra varint, and then count raw bytes.
 */
using System.IO;

class VarintCodec
{
    public int BitCount;
    public long Value;

    public static VarintCodec ReadVarint(Stream stream)
    {
        VarintCodec result = new VarintCodec();
        result.BitCount = 0;
        bool done = false;
        while (!done)
        {
        	long next = stream.ReadByte();
        	// At end of stream the loop returns the bits gathered so far.
        	if (next < 0)
        	    break;
        	result.Value = (result.Value << 7) + (int)(next & 127);
        	result.BitCount += 7;
        	done = (next & 128) == 0;
        }
        return result;
    }

    internal static void WriteEncapsulated(MemoryStream stream, BoxType type, MemoryStream content)
    {
        int length = (int)content.Length;
        VarintCodec.WriteElement(stream, type, 0, true, 0, length, content.ToArray(), 0, default(int?));
    }

    public static void WriteElement(Stream stream, BoxType type, int header, bool flag, int start, int count, byte[] data, int offset, int? extra)
    {
        bool hasExtra = extra.HasValue;
        VarintCodec.WriteFlaggedVarint(stream, flag, (long)header);
        int typeFlag = 0;
        if (hasExtra)
            typeFlag = 1;
        // The type is doubled and its low bit records whether an extra varint follows, e.g. type 3
        // with an extra writes 7.
        VarintCodec.WriteVarint(stream, (int)type*2 + typeFlag);
        VarintCodec.WriteVarint(stream, 0);
        VarintCodec.WriteVarint(stream, (long)start);
        VarintCodec.WriteVarint(stream, (long)count);
        if (hasExtra)
            VarintCodec.WriteVarint(stream, (long)extra.Value);
        stream.Write(data, offset, count);
    }

    public static void WriteVarint(Stream stream, long value)
    {
        int bits = DicomUtilities.Log2Long(value) + 1;
        // Shift is the offset of the top 7-bit group; with bits 10 it is 7, so bits 7 to 9 go out
        // with the continuation bit and then bits 0 to 6.
        var shift = ((bits + 6)/7 - 1)*7;
        while (bits > 7)
        {
            stream.WriteByte((byte)(128L | value >> shift & 127L));
            bits -= 7;
            shift = shift - 7;
        }
        stream.WriteByte((byte)(value >> shift & 127L));
    }

    public static void WriteFlaggedVarint(Stream stream, bool flag, long value)
    {
        // A marker of 6, or 7 when flag is set, is added above the value at a shift that is three
        // less than a multiple of 7, e.g. shift 4 when Log2Long returns 0 to 3.
        int shift = (DicomUtilities.Log2Long(value) + 10)/7*7 - 3;
        value = value + (6 + (flag ? 1 : 0) << shift);
        VarintCodec.WriteVarint(stream, value);
    }
}
