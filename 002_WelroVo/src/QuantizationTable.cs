/*
 * Holds one 64-entry quantization table, filled either by reading raw entries from a stream or by
 * scaling a base table by a quality percentage. In both constructors Precision keeps the type
 * byte: zero means 8-bit entries and any other value means 16-bit entries, which sets how many
 * bytes are read and how large an entry may be.
 */
using WelroVo.Enums;
using System.Drawing.Imaging;
using System.IO;

internal class QuantizationTable
{
    public byte Precision;   // 0 = 8-bit entries, otherwise 16-bit entries
    public ushort[] Values;

    public QuantizationTable(Stream s, byte type)
    {
        this.Precision = type;
        Values = DicomHelpers.CreateUShortArray(80L);
        if (type != 0)
        {
            var B = DicomHelpers.CreateByteArray(128L);

            s.Read(B, 0, 128);
            // Each 16-bit entry is read high byte first, so the bytes 0x01, 0x02 give 1 * 256 + 2
            // = 258.
            for (var i = 0; i < 64; i++)
                Values[i] = (ushort)((B[i << 1] << 8) + B[(i << 1) + 1]);
        }
        else
        {
            var B = DicomHelpers.CreateByteArray(64L);

            s.Read(B, 0, 64);
            for (var i = 0; i < 64; i++)
                Values[i] = B[i];
        }

    }

    public QuantizationTable(int[] jpegQualityTable, int quality, byte type)
    {
        this.Precision = type;
        Values = DicomHelpers.CreateUShortArray(64L);

        ushort lowerlimit;
        // Despite its name, lowerlimit is the largest allowed entry: 255 for 8-bit tables and
        // 65535 for 16-bit ones.
        if (type == 0)
        {
            lowerlimit = 255;
        }
        else
        {
            lowerlimit = 65535;
        }
        for (var i = 0; i < 64; i++)
        {
            // Scales by the quality percentage with rounding: a base entry of 16 at quality 50
            // gives (800 + 50) / 100 = 8; a result of 0 is raised to 1.
            Values[i] = (ushort) ((jpegQualityTable[i]*quality + 50)/100);
            if (Values[i] == 0)
            {
                Values[i] = 1;
            }
            if (Values[i] > lowerlimit)
            {
                Values[i] = lowerlimit;
            }
        }
    }
}
