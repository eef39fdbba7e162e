/*
 * Reads and writes big-endian base-128 integers, seven bits per byte with the high bit set while
 * more bytes follow, and frames a block as a header of such integers followed by its raw bytes.
 */
using System.IO;

internal class VarIntCodec
{
    public int BitCount;
    public long Value;

    public static VarIntCodec ReadVarInt(Stream stream)
    {
        VarIntCodec obj1 = new VarIntCodec();
        obj1.BitCount = 0;
        bool flag = false;
        while (!flag)
        {
            long num = stream.ReadByte();
            if (num < 0)
                throw new EndOfStreamException();
            // Earlier bits shift up, so the bytes 0x81 0x05 give (1<<7)+5 = 133 with BitCount 14.
            obj1.Value = ((obj1.Value << 7) + (num & (long)sbyte.MaxValue));
            obj1.BitCount += 7;
            flag = (num & 128L) == 0L;
        }
        return obj1;
    }

    internal static void WriteRecord(MemoryStream output, BlockKind kind, MemoryStream content)
    {
        int num = (int)content.Length;
        VarIntCodec.WriteBlock((Stream)output, kind, 0, true, 0, num, content.ToArray(), 0, new int?());
    }

    public static void WriteBlock(Stream output, BlockKind kind, int optVr, bool compressed, int reserved, int length, byte[] data, int offset, int? extra)
    {
        bool flag = extra.HasValue;
        VarIntCodec.WriteSignedVarInt(output, compressed, (long)optVr);
        // Kind is doubled so the low bit can record whether the extra value follows the length.
        VarIntCodec.WriteVarInt(output, (long)((int)kind * 2 + (flag ? 1 : 0)));
        VarIntCodec.WriteVarInt(output, 0L);
        VarIntCodec.WriteVarInt(output, (long)reserved);
        VarIntCodec.WriteVarInt(output, (long)length);
        if (flag)
            VarIntCodec.WriteVarInt(output, (long)extra.Value);
        output.Write(data, offset, length);
    }

    public static void WriteVarInt(Stream optOut, long value)
    {
        int num1 = ArrayFactory.i(value) + 1;
        // This rounds num1 up to a multiple of seven and subtracts seven, giving the shift of the
        // leading group; e.g. num1 = 10 gives 7, so two bytes are written.
        int num2 = (num1 + 6) / 7 * 7 - 7;
        while (num1 > 7)
        {
            optOut.WriteByte((byte)(128L | value >> num2 & sbyte.MaxValue));
            num1 -= 7;
            num2 -= 7;
        }
        optOut.WriteByte((byte)(value >> num2 & sbyte.MaxValue));
    }

    public static void WriteSignedVarInt(Stream optOut, bool optCompress, long optCounter)
    {
        int num = (ArrayFactory.i(optCounter) + 10) / 7 * 7 - 3;
        optCounter += ((optCompress ? 1 : 0) + 6) << num;
        VarIntCodec.WriteVarInt(optOut, optCounter);
    }
}
