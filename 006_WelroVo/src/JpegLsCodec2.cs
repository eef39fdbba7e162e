/*
 * Adapts a JpegLsCodec encoder and decoder to the SimpleCodec interface for DICOM pixel data.
 * ConfigureOptions sets the shared Options field from the caller's quality value and the transfer
 * syntax, and both PrepareFunction and Compress call it before Options is read. Decompress and
 * Compress hand the pixel array straight to JpegLsCodec when its element type matches the sample
 * width, and otherwise go through a ushort buffer. Decompress then shifts back output that carries
 * one implementation's sign offset.
 */
using System;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

internal class JpegLsCodec2 : SimpleCodec
{
	internal JpegLSCompressionOptions Options;

	internal JpegLsCodec2() : base(16, true)
	{
	}

	internal void ConfigureOptions(object quality, string transferSyntax)
	{
		if (quality is JpegLSCompressionOptions)
		{
			Options = (quality as JpegLSCompressionOptions).Clone() as JpegLSCompressionOptions;
		}
		else
		{
			Options = new JpegLSCompressionOptions();
			if (quality == null)
			{
				Options.Near = 2;
			}
			else
			{
				Options.Near = Convert.ToByte(quality);
			}
		}
		// The lossless transfer syntax forces Near to 0, even over a cloned options object that
		// asked for more.
		if (transferSyntax == DicomUIDs.TransferSyntaxes.JPEGLSLossless)
		{
			Options.Near = 0;
		}
	}

	public override void Decompress(DecompressionArguments args)
	{
		Array destinationArray = args.DestinationArray;
		// Bytes per sample, rounded up: 12 bits allocated gives (12 + 7) / 8 = 1 by integer
		// division only for 8 or fewer bits, so 12 gives 2.
		uint bitsAllocated = (uint)((args.BitsAllocated + 7) / 8);
		if ((bitsAllocated == 1 && destinationArray is byte[]) || (bitsAllocated == 2 && destinationArray is ushort[]))
		{
			JpegLsCodec decoder = new JpegLsCodec(args.SourceStream, destinationArray, args.ReadBehaviour);
			decoder.ParseNextMarker(false);
		}
		else
		{
			// When the array type differs from the sample width, decoding goes into a ushort
			// buffer with the same total byte size, and BlockCopy then moves those raw bytes into
			// the destination.
			ushort[] buffer = ImageUtilities.NewUShortArray((long)(destinationArray.Length / 2));
			JpegLsCodec decoder = new JpegLsCodec(args.SourceStream, buffer, args.ReadBehaviour);
			decoder.ParseNextMarker(false);
			Buffer.BlockCopy(buffer, 0, destinationArray, 0, destinationArray.Length);
		}
		object value = null;
		DicomDataSet dataSet = args.DataSet;
		if (dataSet != null)
		{
			DicomDataSet command = dataSet.Command;
			if (command != null)
			{
				DicomAttribute dicomAttribute = command[Keyword.ImplementationVersionName];
				if (dicomAttribute != null)
				{
					value = dicomAttribute.Value;
				}
			}
		}
		// Only data whose command set names this implementation version, and only ushort output,
		// gets the correction below.
		if ((string)value != "ITLDICOM3R1")
		{
			return;
		}
		if (!(destinationArray is ushort[]))
		{
			return;
		}
		// The first pixel alone decides: if its top bit is set, every pixel has 32768 subtracted
		// with ushort wraparound, so 32868 becomes 100 and 50 becomes 65506.
		if (((ushort)destinationArray.GetValue(0) & 32768) <= 0)
		{
			return;
		}
		ushort[] pixels = (ushort[])destinationArray;
		for (int i = 0; i < pixels.Length; i++)
		{
			pixels[i] = (ushort)(pixels[i] - 32768);
		}
	}

	public override void PrepareFunction(ModificationArguments ModificationArgs)
	{
		DicomDataSet dataSet = ModificationArgs.DataSet;
		ConfigureOptions(ModificationArgs.Quality, ModificationArgs.OutputTransferSyntax);
		// The remaining setup applies only to the JPEG-LS near-lossless transfer syntax.
		if (!ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.81"))
		{
			return;
		}
		if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO") && ModificationArgs.isSigned)
		{
			float min = 0f;
			float max = 0f;
			dataSet.GetMinAndMax(out min, out max, 0f, false);
			// A negative minimum becomes a positive offset, so -1024 gives offset 1024 and the
			// lowest value maps to 0 before lossy encoding.
			if (min < 0f)
			{
				ModificationArgs.offset = -min;
				ModificationArgs.scale = 1f;
			}
		}
		ModificationArgs.LossyDescription = "JPEG-LS Near Lossless - NEAR = " + Options.Near;
		ModificationArgs.LossyMethod = "ISO_14495_1";
		// Palette images are requested as RGB, and the data set is rewritten to describe 3
		// unsigned 8-bit samples per pixel.
		if (ModificationArgs.PhotometricInterpretation == "PALETTE COLOR")
		{
			ModificationArgs.RequestedColourSpace = "RGB";
			dataSet.Add(Keyword.SamplesPerPixel, 3);
			dataSet.Add(Keyword.BitsAllocated, 8);
			dataSet.Add(Keyword.BitsStored, 8);
			dataSet.Add(Keyword.HighBit, 7);
			dataSet.Add(Keyword.PixelRepresentation, 0);
			dataSet.Add(Keyword.PhotometricInterpretation, "RGB");
		}
	}

	public override void Compress(CompressionArguments args)
	{
		ConfigureOptions(args.Quality, args.OutputTransferSyntax);
		Array sourceArray = args.SourceArray;
		uint bitsAllocated = (uint)((args.BitsAllocated + 7) / 8);
		JpegLsCodec encoder;
		if ((bitsAllocated == 1 && sourceArray is byte[]) || (bitsAllocated == 2 && sourceArray is ushort[]))
		{
			encoder = new JpegLsCodec(sourceArray, args.DestinationStream, Options, args.WriteBehaviour);
		}
		else
		{
			ushort[] buffer = ImageUtilities.NewUShortArray((long)(sourceArray.Length / 2));
			Buffer.BlockCopy(sourceArray, 0, buffer, 0, sourceArray.Length);
			encoder = new JpegLsCodec(buffer, args.DestinationStream, Options, args.WriteBehaviour);
		}
		encoder.ApplyDataSet(args.DataSet);
		encoder.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
		encoder.WriteScan();
		// Pads the encoded output to an even length, as DICOM requires for value lengths.
		if ((args.DestinationStream.Length & 1) == 1)
		{
			args.DestinationStream.WriteByte(0);
		}
	}
}
