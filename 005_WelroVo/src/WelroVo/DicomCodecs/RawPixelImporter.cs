/*
 * Imports a raw image with a single text header line and raw big-endian samples. The header, split
 * on spaces and tabs, holds "PG ML", an optional sign, bits per sample, columns and rows, and it
 * fills the monochrome image attributes and a default window. When ImportPixelData is set, the
 * samples are read, padded to even length, byte-swapped for two-byte samples and stored as
 * PixelData.
 */
using System;
using System.Text;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
using WelroVo.Exceptions;

namespace WelroVo.DicomCodecs
{
	// PGM import
	internal class RawPixelImporter : IImporter, ICodecBase
	{
		public object LockObject()
		{
			return this;
		}

		public bool Import(ImportArguments args)
		{
			StringBuilder ht = new StringBuilder();

			// Collects the header up to the first newline or the end of the stream; the newline is
			// consumed but not kept.
			while (true)
			{
				int value = args.SourceStream.ReadByte();
				if (value == '\n' || value < 0)
					break;

				ht.Append(Encoding.ASCII.GetString(new byte[] { (byte)value }));
			}

			string[] line = ht.ToString().Split(new[] { ' ', '\t' });
			int ptr = 0;
			if (line[ptr++] != "PG")
				throw new DicomException(DicomExceptionType.UnrecognizedPPM);
			if (line[ptr++] != "ML")
				throw new DicomException(DicomExceptionType.UnrecognizedPGM);

			bool negative = false;

			// An empty token appears where two separators follow each other, e.g. "PG ML  12"
			// yields "" before "12".
			if (line[ptr] == "+" || line[ptr] == "")
			{
				negative = false;
				ptr++;
			}

			if (line[ptr] == "-")
			{
				negative = true;
				ptr++;
			}

			// A negative bit count also marks signed data, so "-12" and "- 12" both give 12 signed
			// bits.
			int bits = Int32.Parse(line[ptr++]);

			if (bits < 0)
			{
				bits = -bits;
				negative = true;
			}

			int columns = Int32.Parse(line[ptr++]);
			int rows = Int32.Parse(line[ptr++]);

			if (bits < 1 || bits > 31 || columns < 0 || rows < 0)
				throw new DicomException(DicomExceptionType.UnrecognizedPGM);

			args.DataSet.Add(Keyword.SamplesPerPixel, (1));
			args.DataSet.Add(Keyword.PhotometricInterpretation, ("MONOCHROME2"));
			args.DataSet.Add(Keyword.Rows, (rows));
			args.DataSet.Add(Keyword.Columns, (columns));
			int bytesPerSample = (bits + 7) / 8;
			args.DataSet.Add(Keyword.BitsAllocated, (bytesPerSample * 8));
			args.DataSet.Add(Keyword.BitsStored, (bits));
			args.DataSet.Add(Keyword.HighBit, (bits - 1));

			args.DataSet.Add(Keyword.PixelRepresentation, negative == true ? 1 : 0);
			// With 12 bits the window width is 4095, and the centre is 2048 for unsigned data or 0
			// for signed.
			args.DataSet.Add(Keyword.WindowWidth, (1 << bits) - 1);
			args.DataSet.Add(Keyword.WindowCenter, negative == true ? 0 : (1 << (bits - 1)));

			if (args.ImportPixelData)
			{
				// Computed in long so that rows times columns cannot overflow before the size
				// checks.
				long requiredLength = (long)rows * columns * bytesPerSample;
				if (requiredLength > int.MaxValue - 1 ||
					(args.SourceStream.CanSeek && requiredLength > args.SourceStream.Length - args.SourceStream.Position))
					throw new DicomException(DicomExceptionType.UnrecognizedPGM);

				int length = (int)requiredLength;

				// Rounds up to even, so 15 bytes of samples get a 16-byte buffer whose last byte
				// stays zero.
				byte[] pixels = new byte[(length + 1) & (~1)];
				int offset = 0;
				while (offset < length)
				{
					// Read may return fewer bytes than asked, so the loop continues until the
					// samples are complete and throws on an early end.
					int read = args.SourceStream.Read(pixels, offset, length - offset);
					if (read <= 0)
						throw new DicomException(DicomExceptionType.UnrecognizedPGM);
					offset += read;
				}

				if (bytesPerSample == 2)
				{
					// byte flipping
					for (int index = 0; index < length / 2; index++)
					{
						// Swaps each pair, so stored bytes 0x01 0x02 become 0x02 0x01; the padding
						// byte lies outside the loop.
						byte tmp = pixels[index * 2];
						pixels[index * 2] = pixels[index * 2 + 1];
						pixels[index * 2 + 1] = tmp;
					}
				}

				args.DataSet.Add(Keyword.PixelData, pixels);
			}

			return true;
		}
	}
}
