/*
 * Converts between DICOM datasets and JPEG 2000 codestreams through an Archive object. The stream
 * constructor wraps existing compressed data for decoding. For compression, PrepareFunction first
 * rewrites the dataset's pixel-description attributes to match what the encoder will produce.
 * Compress then loads raw samples into the Archive with LoadComponents before running it. Export
 * only accepts raw codestream outputs, and Import reads a JPEG 2000 source (or JPIP data via
 * JpipDecompressor) to fill image attributes and either decoded pixels or a single encapsulated
 * fragment.
 */
using System.IO;

class Jpeg2000Codec : PixelDecompressor, WelroVo.DicomCodecs.ICompressor, WelroVo.DicomCodecs.ICodecBase, WelroVo.DicomCodecs.IDecompressor, WelroVo.DicomCodecs.IImporter, WelroVo.DicomCodecs.IExporter
{
	public Jpeg2000Codec(Stream stream, WelroVo.DicomDataSet dataSet)
	{
		// The byte is peeked and the position stepped back so the Archive still sees the stream
		// from its start. A bare JPEG 2000 codestream begins with 0xFF, so a zero first byte means
		// the codestream is wrapped and FindCodestream is used to reach it.
		byte firstByte = (byte)stream.ReadByte();
		stream.Position--;
		if (firstByte == 0)
		{
			stream = Jpeg2000Importer.FindCodestream(stream);
		}
		CodecContext = new Archive(stream, CodecSettings.a, dataSet);
		CodecContext.y(false);
	}
	public Jpeg2000Codec()
	{
	}
	public object Quality(string TransferSyntax, System.Collections.Generic.Dictionary<string, object> qmap, WelroVo.DicomDataSet dataset)
	{
		object value;
		// TryGetValue leaves value null when the transfer syntax has no entry, so callers get null
		// rather than an exception.
		qmap.TryGetValue(TransferSyntax, out value);
		return value;
	}
	public void PrepareFunction(WelroVo.DicomCodecs.ModificationArguments ModificationArgs)
	{
		// The options are built before the dataset is changed because their Rate feeds the lossy
		// description below.
		WelroVo.DicomCodecs.Jpeg2000CompressionOptions jpeg2000CompressionOptions = Archive.v(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);
		WelroVo.DicomDataSet dataSet = ModificationArgs.DataSet;
		// Any non-monochrome input is declared as 8-bit unsigned three-sample RGB, whatever its
		// original layout.
		if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
		{
			ModificationArgs.RequestedColourSpace = "RGB";
			dataSet.Add(WelroVo.Enums.Keyword.SamplesPerPixel, 3);
			dataSet.Add(WelroVo.Enums.Keyword.BitsAllocated, 8);
			dataSet.Add(WelroVo.Enums.Keyword.BitsStored, 8);
			dataSet.Add(WelroVo.Enums.Keyword.HighBit, 7);
			dataSet.Add(WelroVo.Enums.Keyword.PixelRepresentation, 0);
		}
		// This UID is the lossy JPEG 2000 transfer syntax, so three-plane output is labelled
		// YBR_ICT; every other syntax with three planes gets YBR_RCT.
		if (ModificationArgs.OutputTransferSyntax == "1.2.840.10008.1.2.4.91")
		{
			ModificationArgs.LossyDescription = "Irreversible JPEG 2000: Ratio ~= " + jpeg2000CompressionOptions.Rate;
			ModificationArgs.LossyMethod = "ISO_15444_1";
			if (ModificationArgs.Planes == 3)
			{
				dataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, "YBR_ICT");
			}
		}
		else if (ModificationArgs.Planes == 3)
		{
			dataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, "YBR_RCT");
		}
	}
	public void Compress(WelroVo.DicomCodecs.CompressionArguments args)
	{
		// The Archive must hold the component planes from LoadComponents before the final call
		// runs the encoder.
		Archive archive = new Archive(args);
		LoadComponents(args, archive);
		archive.bab = archive.d.Lossy || archive.d.ForJpip;
		if (args.OutputTransferSyntax == "JP2")
		{
			archive.z(false);
		}
		archive.@as();
	}
	public object LockObject()
	{
		return this;
	}
	public WelroVo.Enums.ProgressiveStatus DownloadStatus(WelroVo.Internal.PixelRequest Request)
	{
		return WelroVo.Enums.ProgressiveStatus.WholeImage;
	}
	public override WelroVo.Enums.DecompressStatus DecompressState(WelroVo.Internal.PixelRequest Request)
	{
		return WelroVo.Enums.DecompressStatus.None;
	}
	public int CalculatedFrameCount()
	{
		return int.MaxValue;
	}
	public void Export(WelroVo.DicomCodecs.CompressionArguments args)
	{
		// Only the bare codestream formats are exported; anything else raises DicomException code
		// 721.
		if (args.OutputTransferSyntax == "J2K" || args.OutputTransferSyntax == "JPC")
		{
			Compress(args);
			return;
		}
		throw new WelroVo.DicomException((DicomElementCodec)null, 721);
	}
	public bool Import(WelroVo.DicomCodecs.ImportArguments args)
	{
		Archive archive = null;
		if (args.InputTransferSyntax == "JPP")
		{
			archive = new JpipDecompressor(args.DataSet, args.SourceStream as MemoryStream, 1).CodecContext;
		}
		else
		{
			archive = new Archive(args.SourceStream, CodecSettings.a, args.DataSet);
			// The source stream is read by the Archive here, which is why it is rewound before its
			// bytes are copied below.
			archive.y(true);
		}
		args.DataSet.Add(WelroVo.Enums.Keyword.SamplesPerPixel, archive.e.a);
		args.DataSet.Add(WelroVo.Enums.Keyword.Rows, archive.e.m);
		args.DataSet.Add(WelroVo.Enums.Keyword.Columns, archive.e.h);
		// Bits are rounded up to whole bytes, for example 12 stored bits gives (12 + 7) / 8 * 8 =
		// 16 allocated.
		args.DataSet.Add(WelroVo.Enums.Keyword.BitsAllocated, (archive.e.z(0) + 7) / 8 * 8);
		args.DataSet.Add(WelroVo.Enums.Keyword.BitsStored, archive.e.z(0));
		args.DataSet.Add(WelroVo.Enums.Keyword.HighBit, archive.e.z(0) - 1);
		args.DataSet.Add(WelroVo.Enums.Keyword.PixelRepresentation, archive.e.aa(0) ? 1 : 0);
		args.DataSet.Add(WelroVo.Enums.Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");
		if (archive.e.z(0) == 8)
		{
			// Only 8-bit images get a default window, centred on the middle of the 0 to 255 range.
			args.DataSet.Add(WelroVo.Enums.Keyword.WindowCenter, 128);
			args.DataSet.Add(WelroVo.Enums.Keyword.WindowWidth, 255);
		}
		if (archive.e.a == 1)
		{
			args.DataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, "MONOCHROME2");
		}
		else
		{
			args.DataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, "RGB");
		}
		args.SourceStream.Seek(0L, SeekOrigin.Begin);
		// The buffer length is rounded up to an even number (a 1001-byte stream gives 1002)
		// because DICOM values must have even length; the extra byte is left zero since only
		// Length bytes are read.
		byte[] array = ArrayFactory.g(args.SourceStream.Length + 1L & -2L);
		args.SourceStream.Read(array, 0, (int)args.SourceStream.Length);
		args.DataSet.Add(WelroVo.Enums.Keyword.LossyImageCompressionMethod, "ISO_15444_1");
		args.DataSet.Add(WelroVo.Enums.Keyword.LossyImageCompression, "01");
		// The ratio is uncompressed size over the padded compressed size, for example 1 sample ×
		// 512 × 512 × 2 bytes over 52,430 bytes gives about 10.
		float value = (float)((long)(archive.e.a * archive.e.m * archive.e.h) * ((archive.e.z(0) + 7) / 8)) / array.Length;
		args.DataSet.Add(WelroVo.Enums.Keyword.LossyImageCompressionRatio, value);
		AeTitle transferSyntax = AeTitle.b(WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value);
		if (args.InputTransferSyntax == "JPP")
		{
			archive.w(true, new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, archive.e.a));
			uint length = (archive.e.h - archive.e.f) * (archive.e.m - archive.e.k) * archive.e.a;
			System.Array pixels;
			// More than 8 stored bits selects ArrayFactory.e, for example 12 bits gives 11 / 8 =
			// 1; 8 bits gives 0 and a byte array.
			if ((archive.e.z(0) - 1) / 8 != 0)
			{
				pixels = ArrayFactory.e(length);
			}
			else
			{
				pixels = ArrayFactory.g(length);
			}
			CopyJ2kToPixels(archive, args, pixels, null);
			args.DataSet.Add(WelroVo.Enums.Keyword.PixelData, pixels);
			return true;
		}
		// Without ImportPixelData only the attributes are added; otherwise the whole source, as
		// read, becomes one fragment under the lossy JPEG 2000 transfer syntax.
		if (args.ImportPixelData)
		{
			EncapsulatedPixelCodec codec = new EncapsulatedPixelCodec(AeTitle.c(transferSyntax));
			args.DataSet.SetTransferSyntax(AeTitle.c(transferSyntax));
			codec.AddFragment(array);
			WelroVo.DicomAttribute dicomAttribute = new WelroVo.DicomAttribute(args.DataSet, codec);
			args.DataSet.Add(dicomAttribute);
		}
		return true;
	}
	internal static void LoadComponents(WelroVo.DicomCodecs.CompressionArguments args, Archive archive)
	{
		// Each plane gets one [width, height] array indexed [x, y]; the source is read row by row
		// with the samples of each pixel interleaved.
		archive.q = new int[args.Planes][][][,];
		int mask = (1 << archive.bac) - 1;
		// Unsigned data is shifted to centre on zero, so 8-bit values 0 to 255 become −128 to 127;
		// signed data is not shifted. The shift is 1 << (BitsStored − 1) because subtraction binds
		// tighter than the shift.
		int offset = args.isSigned ? 0 : -(1 << args.BitsStored - 1);
		int index = 0;
		int[][][][,] components = new int[args.Planes][][][,];
		int planes = args.Planes;
		System.Drawing.Size size = args.Size;
		int height = size.Height;
		int width = size.Width;
		for (int plane = 0; plane < planes; plane++)
		{
			components[plane] = new int[1][][,];
			components[plane][0] = new int[1][,];
			components[plane][0][0] = new int[width, height];
		}
		if (args.SourceArray is byte[])
		{
			byte[] source = args.SourceArray as byte[];
			if (planes == 1)
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						components[0][0][0][x, y] = source[index++] + offset;
					}
				}
			}
			else if (planes == 3 && archive.f.aa() == PixelDecompressor.BinaryFlag.Enabled)
			{
				if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Reversible)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = source[index++] + offset;
							int g = source[index++] + offset;
							int b = source[index++] + offset;
							// This is the reversible colour transform; since the shift binds last,
							// Y = (2G + R + B) >> 2. For R = 10, G = 20, B = 30 it gives Y = 20, U
							// = 10, V = −10, which stays exactly invertible in integers.
							components[0][0][0][x, y] = 2 * g + r + b >> 2;
							components[1][0][0][x, y] = b - g;
							components[2][0][0][x, y] = r - g;
						}
					}
				}
				else if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Irreversible)
				{
					// Throwing here leaves archive.q as the empty plane array set at the start,
					// because components is only assigned at the end.
					throw new System.NotSupportedException("Irreversible tramsform not yet implemented");
				}
			}
			else
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						for (int plane = 0; plane < planes; plane++)
						{
							components[plane][0][0][x, y] = source[index++] + offset;
						}
					}
				}
			}
		}
		else if (!args.isSigned)
		{
			ushort[] source = args.SourceArray as ushort[];
			if (planes == 1)
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						// The mask keeps only the low archive.bac bits of each 16-bit sample
						// before the level shift.
						components[0][0][0][x, y] = (source[index++] & mask) + offset;
					}
				}
			}
			else if (planes == 3 && archive.f.aa() == PixelDecompressor.BinaryFlag.Enabled)
			{
				if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Reversible)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = (source[index++] & mask) + offset;
							int g = (source[index++] & mask) + offset;
							int b = (source[index++] & mask) + offset;
							components[0][0][0][x, y] = 2 * g + r + b >> 2;
							components[1][0][0][x, y] = b - g;
							components[2][0][0][x, y] = r - g;
						}
					}
				}
				else if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Irreversible)
				{
					throw new System.NotSupportedException("Irreversible tramsform not yet implemented");
				}
			}
			else
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						for (int plane = 0; plane < planes; plane++)
						{
							components[plane][0][0][x, y] = (source[index++] & mask) + offset;
						}
					}
				}
			}
		}
		else
		{
			ushort[] source = args.SourceArray as ushort[];
			// XOR with the sign bit then subtracting it sign-extends a masked value; with
			// archive.bac = 12, raw 4095 gives (4095 ^ 2048) − 2048 = −1 and raw 5 stays 5.
			int signBit = 1 << archive.bac - 1;
			if (planes == 1)
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						components[0][0][0][x, y] = ((source[index++] & mask) ^ signBit) - signBit;
					}
				}
			}
			else if (planes == 3 && archive.f.aa() == PixelDecompressor.BinaryFlag.Enabled)
			{
				if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Reversible)
				{
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							int r = source[index++] & mask;
							int g = source[index++] & mask;
							int b = source[index++] & mask;
							components[0][0][0][x, y] = 2 * g + r + b >> 2;
							components[1][0][0][x, y] = b - g;
							components[2][0][0][x, y] = r - g;
						}
					}
				}
				else if (archive.f.ab() == WelroVo.Enums.WaveletTransform.Irreversible)
				{
					throw new System.NotSupportedException("Irreversible tramsform not yet implemented");
				}
			}
			else
			{
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						for (int plane = 0; plane < planes; plane++)
						{
							// Signed interleaved samples are sign-extended per plane without a
							// colour transform, in the same pixel-by-pixel order as the other
							// branches.
							components[plane][0][0][x, y] = ((source[index++] & mask) ^ signBit) - signBit;
						}
					}
				}
			}
		}
		archive.q = components;
	}
	internal override bool IsAvailable()
	{
		return false;
	}
}
