/*
 * Reads and writes big-endian base-128 integers, in which each byte carries seven value bits and a
 * set top bit means more bytes follow. It also builds length-delimited records from them: a header
 * of such integers followed by the raw payload bytes.
 */
using System.IO;

internal class VarintCodec
{
    public int BitCount;

    public long Value;

    public static VarintCodec ReadVarint(Stream stream)
    {
        VarintCodec codec = new VarintCodec();
        codec.BitCount = 0;
        bool flag;
        do
        {
            // ReadByte returns -1 at end of stream, which has bit 7 set, so the end of the stream
            // is rejected before decoding.
            long num = (long)stream.ReadByte();
            if (num < 0L)
            {
                throw new EndOfStreamException();
            }
            // Groups arrive most significant first, so bytes 0x81 0x00 give 128 with BitCount 14.
            codec.Value = (codec.Value << 7) + (num & 127L);
            codec.BitCount += 7;
            flag = (num & 128L) == 0L;
        }
        while (!flag);
        return codec;
    }

    internal static void WriteFrame(MemoryStream stream, SortMode sortMode, MemoryStream payload)
    {
        int length = (int)payload.Length;
        VarintCodec.WriteLengthDelimited(stream, sortMode, 0, true, 0, length, payload.ToArray(), 0, null);
    }

    public static void WriteLengthDelimited(Stream stream, SortMode sortMode, int key, bool keyFlag, int reserved, int length, byte[] data, int dataOffset, int? extra)
    {
        bool hasExtra = extra.HasValue;
        VarintCodec.WriteSignedVarint(stream, keyFlag, (long)key);
        // The low bit records whether extra follows the length.
        VarintCodec.WriteVarint(stream, (long)((int)sortMode * 2 + (hasExtra ? 1 : 0)));
        VarintCodec.WriteVarint(stream, 0L);
        VarintCodec.WriteVarint(stream, (long)reserved);
        VarintCodec.WriteVarint(stream, (long)length);
        if (hasExtra)
        {
            VarintCodec.WriteVarint(stream, (long)extra.Value);
        }
        stream.Write(data, dataOffset, length);
    }

    public static void WriteVarint(Stream stream, long value)
    {
        int num = ImageUtilities.Log2Long(value) + 1;
        // num2 is the shift of the leading seven-bit group. If Log2Long(300) is 8, num is 9 and
        // num2 is 7, so the bytes written are 0x82 then 0x2C.
        int num2 = ((num + 6) / 7 - 1) * 7;
        while (num > 7)
        {
            stream.WriteByte((byte)(128L | (value >> num2) & 127L));
            num -= 7;
            num2 -= 7;
        }
        stream.WriteByte((byte)((value >> num2) & 127L));
    }

    public static void WriteSignedVarint(Stream stream, bool highFlag, long value)
    {
        // The marker 6, or 7 when highFlag is set, lands in the three bits starting at shift.
        // Because shift plus 3 is a multiple of seven, the marker fills the top of the leading
        // group.
        int shift = (ImageUtilities.Log2Long(value) + 10) / 7 * 7 - 3;
        value += (6 + (highFlag ? 1 : 0)) << shift;
        VarintCodec.WriteVarint(stream, value);
    }
}
