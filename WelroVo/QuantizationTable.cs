/*
 * Builds a 64-entry quantization table, either read from a stream (8-bit entries when precision is
 * zero, otherwise 16-bit) or derived by scaling a base table by a quality percentage.
 */
using System.IO;

internal class QuantizationTable
{
	public QuantizationTable(Stream stream, byte precision)
	{
		this.Precision = precision;
		this.Values = DicomUtilities.AllocateUShorts(80L);
		if (precision != 0)
		{
			byte[] entries = DicomUtilities.AllocateBytes(128L);
			ReadFully(stream, entries, 128);
			for (int i = 0; i < 64; i++)
			{
				// Each 16-bit entry is stored high byte first.
				this.Values[i] = (ushort)((entries[i * 2] << 8) + entries[i * 2 + 1]);
			}
		}
		else
		{
			byte[] entries = DicomUtilities.AllocateBytes(64L);
			ReadFully(stream, entries, 64);
			for (int j = 0; j < 64; j++)
			{
				this.Values[j] = entries[j];
			}
		}
	}

	public QuantizationTable(int[] baseTable, int quality, byte precision)
	{
		this.Precision = precision;
		this.Values = DicomUtilities.AllocateUShorts(64L);
		ushort maxValue;
		if (precision == 0)
		{
			maxValue = byte.MaxValue;
		}
		else
		{
			maxValue = ushort.MaxValue;
		}
		for (int i = 0; i < 64; i++)
		{
			// Scales by quality as a percentage, rounded to nearest; e.g. base 16 at quality 50
			// gives (800+50)/100 = 8. A zero result becomes 1, and for precision zero anything
			// above 255 becomes 255.
			this.Values[i] = (ushort)((baseTable[i] * quality + 50) / 100);
			if (this.Values[i] == 0)
			{
				this.Values[i] = 1;
			}
			if (this.Values[i] > maxValue)
			{
				this.Values[i] = maxValue;
			}
		}
	}

	private static void ReadFully(Stream stream, byte[] buffer, int count)
	{
		int offset = 0;
		// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive
		// and throws if the stream ends first.
		while (offset < count)
		{
			int read = stream.Read(buffer, offset, count - offset);
			if (read <= 0)
			{
				throw new EndOfStreamException();
			}
			offset += read;
		}
	}

	public byte Precision;

	public ushort[] Values;
}
