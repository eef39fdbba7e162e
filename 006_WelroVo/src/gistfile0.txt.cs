/// <summary>
/// Holds a 64-entry quantization table that is either read from a stream or derived from a base
/// table by percentage scaling. A nonzero precision means 16-bit entries stored as big-endian byte
/// pairs, and zero means one byte per entry. Scaling rounds to nearest: base 16 at scale 50 gives
/// (800+50)/100 = 8, while base 1 at scale 10 gives 0, which is raised to 1. At 8-bit precision,
/// entries above 255 are capped there. ReadFully loops because one Stream.Read may return fewer
/// bytes than asked, and it throws EndOfStreamException if the stream ends early.
/// </summary>
internal class QuantizationTable
{
    public QuantizationTable(System.IO.Stream stream, byte precision)
    {
        this.Precision = precision;
        this.Values = new ushort[80];
        bool flag = precision != 0;
        if (flag)
        {
            byte[] buffer = new byte[128];
            ReadFully(stream, buffer, 128);
            for (int i = 0; i < 64; i++)
            {
                this.Values[i] = (ushort)((int)buffer[i * 2] << 8 | (int)buffer[i * 2 + 1]);
            }
        }
        else
        {
            byte[] buffer = new byte[64];
            ReadFully(stream, buffer, 64);
            for (int j = 0; j < 64; j++)
            {
                this.Values[j] = (ushort)buffer[j];
            }
        }
    }

    public QuantizationTable(int[] baseTable, int scale, byte precision)
    {
        this.Precision = precision;
        this.Values = new ushort[64];
        ushort maxValue = (precision == 0) ? (ushort)255 : (ushort)65535;
        for (int i = 0; i < 64; i++)
        {
            this.Values[i] = (ushort)((baseTable[i] * scale + 50) / 100);
            if (this.Values[i] <= 0)
            {
                this.Values[i] = 1;
            }
            if (this.Values[i] > maxValue)
            {
                this.Values[i] = maxValue;
            }
        }
    }

    private static void ReadFully(System.IO.Stream stream, byte[] buffer, int count)
    {
        int offset = 0;
        while (offset < count)
        {
            int read = stream.Read(buffer, offset, count - offset);
            if (read <= 0)
            {
                throw new System.IO.EndOfStreamException();
            }
            offset += read;
        }
    }

    public byte Precision;

    public ushort[] Values;
}
