/*
 * Builds a single-frame MONOCHROME2 DICOM image from a raw pixel file. The file starts with one
 * ASCII text header line whose tokens give a sign, the bit depth, the columns and the rows. The
 * image attributes are always added. Pixel bytes are read and added only when ImportPixelData is
 * set.
 */
using System;
using System.IO;
using System.Text;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class RawPixelImporter : IImporter
{
	public object LockObject()
	{
		return this;
	}

	public bool Import(ImportArguments args)
	{
		StringBuilder stringBuilder = new StringBuilder();
		int value;
		// The header ends at the first newline byte. End of stream before that throws.
		while ((value = args.SourceStream.ReadByte()) != 10)
		{
			if (value < 0)
			{
				throw new InvalidDataException("Unexpected end of header");
			}
			stringBuilder.Append(Encoding.ASCII.GetString(new byte[1] { (byte)value }));
		}
		string[] array = stringBuilder.ToString().Split(' ', '\t');
		int index = 0;
		if (array[index++] != "PG")
		{
			throw new DicomException(522);
		}
		if (array[index++] != "ML")
		{
			throw new DicomException(523);
		}
		bool isSigned = false;
		// A "+" or an empty token, such as one left by a double space, is skipped once. A "-"
		// token or a negative bit count marks the samples as signed.
		if (array[index] == "+" || array[index] == "")
		{
			index++;
		}
		if (array[index] == "-")
		{
			isSigned = true;
			index++;
		}
		int bits = int.Parse(array[index++]);
		if (bits < 0)
		{
			bits = -bits;
			isSigned = true;
		}
		int columns = int.Parse(array[index++]);
		int high = int.Parse(array[index++]);
		if (columns < 0 || high < 0)
		{
			throw new InvalidDataException("Invalid image dimensions");
		}
		args.DataSet.Add(Keyword.SamplesPerPixel, 1);
		args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
		args.DataSet.Add(Keyword.Rows, high);
		args.DataSet.Add(Keyword.Columns, columns);
		// Bytes per sample: 12 bits gives wide 2, BitsAllocated 16 and HighBit 11. It also gives
		// WindowWidth 4095, and WindowCenter 2048 when unsigned or 0 when signed.
		int wide = (bits + 7) / 8;
		args.DataSet.Add(Keyword.BitsAllocated, wide * 8);
		args.DataSet.Add(Keyword.BitsStored, bits);
		args.DataSet.Add(Keyword.HighBit, bits - 1);
		args.DataSet.Add(Keyword.PixelRepresentation, isSigned ? 1 : 0);
		args.DataSet.Add(Keyword.WindowWidth, (1 << bits) - 1);
		args.DataSet.Add(Keyword.WindowCenter, isSigned ? 0 : (1 << bits - 1));
		if (!args.ImportPixelData)
		{
			return true;
		}
		// checked makes an oversized width times height times wide throw OverflowException instead
		// of wrapping.
		int count = checked(columns * high * wide);
		Stream source = args.SourceStream;
		if (source.CanSeek && count > source.Length - source.Position)
		{
			throw new InvalidDataException("Pixel data size exceeds the available data");
		}
		// Rounds the buffer up to an even length, so a count of 7 allocates 8 bytes.
		byte[] pixels = DicomHelpers.CreateByteArray(((long)count + 1) & -2L);
		int offset = 0;
		// Read may return fewer bytes than asked, so the loop keeps reading until count bytes have
		// arrived. A zero return before then throws.
		while (offset < count)
		{
			int read = args.SourceStream.Read(pixels, offset, count - offset);
			if (read <= 0)
			{
				throw new InvalidDataException("Pixel data size exceeds the available data");
			}
			offset += read;
		}
		// Reverses the byte order within each multi-byte sample. Single-byte samples are left as
		// they are.
		if (wide == 2)
		{
			for (int i = 0; i < count / 2; i++)
			{
				byte swap = pixels[i * 2];
				pixels[i * 2] = pixels[i * 2 + 1];
				pixels[i * 2 + 1] = swap;
			}
		}
		else if (wide > 2)
		{
			for (int i = 0; i < count / wide; i++)
			{
				Array.Reverse(pixels, i * wide, wide);
			}
		}
		args.DataSet.Add(Keyword.PixelData, pixels);
		return true;
	}

	public RawPixelImporter()
	{
	}
}
