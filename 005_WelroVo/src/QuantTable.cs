/*
 * Builds a quantization table in one of two ways: by reading 64 entries from a stream, or by
 * scaling a base table by a quality percentage.
 */
using System.IO;

internal class QuantTable
{
    public byte Precision;
    public ushort[] Table;

    public QuantTable(Stream stream, byte flag)
    {
        Precision = flag;
        Table = new ushort[80];
        // A nonzero precision flag reads 128 bytes as 64 big-endian 16-bit entries; otherwise 64
        // single bytes are read.
        if (flag != 0)
        {
            var y = new byte[128];
            stream.Read(y, 0, 128);
            for (var i = 0; i < 64; i++)
            {
                Table[i] = (ushort)((y[i * 2] << 8) + y[i * 2 + 1]);
            }
            return;
        }
        var y2 = new byte[64];
        stream.Read(y2, 0, 64);
        for (var x = 0; x < 64; x++)
        {
            Table[x] = y2[x];
        }
    }

    public QuantTable(int[] x, int quality, byte flag)
    {
        Precision = flag;
        Table = new ushort[64];
        var max = (ushort)(flag == 0 ? 255 : 65535);
        for (var i = 0; i < 64; i++)
        {
            // The +50 rounds to the nearest whole number. For example, a base entry of 3 at
            // quality 10 gives (30+50)/100 = 0, which the next check raises to 1.
            Table[i] = (ushort)((x[i] * quality + 50) / 100);
            if (Table[i] == 0)
            {
                Table[i] = 1;
            }
            while (Table[i] > max)
            {
                Table[i] = max;
            }
        }
    }
}
