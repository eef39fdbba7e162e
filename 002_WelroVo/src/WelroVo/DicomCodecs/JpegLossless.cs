/*
 * Encodes and decodes DICOM pixel data with JPEG lossless, using JpegLosslessDecoder for both
 * directions. Each direction works out the bytes per sample from BitsAllocated and uses the
 * caller's array directly when its element type fits. Otherwise it goes through a temporary ushort
 * array. Compression then picks a predictor, builds one Huffman table per component from that
 * predictor's histograms, and pads the output to an even length.
 */
using WelroVo.Internal;
using WelroVo.DicomValidation;
using System;

namespace WelroVo.DicomCodecs
{
	public class JpegLossless : SimpleCodec
	{
		private static bool checkForBadCompressionBex;

		public static bool CheckForBadCompression
		{
			get
			{
				return checkForBadCompressionBex;
			}
			set
			{
				checkForBadCompressionBex = value;
			}
		}

		internal JpegLossless()
			: base(16, true)
		{
		}

		/// <summary>
		/// True only for samples wider than 8 bits whose data set's effective validation set holds
		/// a validation type; the result seeds the decoder's bufferRewound flag.
		/// </summary>
		private bool UseSlowerDecoding(DecompressionArguments args)
		{
			if (args.BitsAllocated > 8)
			{
				return DicomDataSet.HasValidationType(args.DataSet.EffectiveValidationSet);
			}
			return false;
		}

		public override void Decompress(DecompressionArguments args)
		{
			Array destinationArray = args.DestinationArray;
			// Rounds bits up to whole bytes: 12 bits gives (12+7)/8 = 2, while 8 bits gives 1.
			uint num = (uint)((args.BitsAllocated + 7) / 8);
			JpegLosslessDecoder decoder;
			if ((num == 1 && destinationArray is byte[]) || (num == 2 && destinationArray is ushort[]))
			{
				decoder = new JpegLosslessDecoder(args.SourceStream, destinationArray, args.ReadBehaviour);
				decoder.bufferRewound = UseSlowerDecoding(args);
				decoder.TryDecodeScan();
			}
			else
			{
				// E.g. a 1000-byte byte[] destination gets a 500-element ushort buffer, whose 1000
				// bytes are block-copied back after decoding.
				ushort[] array = DicomHelpers.CreateUShortArray(destinationArray.Length / 2);
				decoder = new JpegLosslessDecoder(args.SourceStream, (Array)array, args.ReadBehaviour);
				decoder.bufferRewound = UseSlowerDecoding(args);
				decoder.TryDecodeScan();
				Buffer.BlockCopy(array, 0, destinationArray, 0, destinationArray.Length);
			}
			if (decoder.bufferRewound)
			{
				(args.DataSet.Pixels as FrameStreamSource).IsLoaded = true;
			}
		}

		public override void Compress(CompressionArguments args)
		{
			Array sourceArray = args.SourceArray;
			uint num = (uint)((args.BitsAllocated + 7) / 8);
			JpegLosslessDecoder codec;
			if ((num == 1 && sourceArray is byte[]) || (num == 2 && sourceArray is ushort[]))
			{
				codec = new JpegLosslessDecoder(sourceArray, args.DestinationStream, args.WriteBehaviour);
			}
			else
			{
				ushort[] array = DicomHelpers.CreateUShortArray(sourceArray.Length / 2);
				Buffer.BlockCopy(sourceArray, 0, array, 0, sourceArray.Length);
				codec = new JpegLosslessDecoder((Array)array, args.DestinationStream, args.WriteBehaviour);
			}
			codec.LoadFromDataSet(args.DataSet);
			codec.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

			// First-order syntax forces predictor 1; a Quality of 1 to 7 is used as given; any
			// other Quality, such as 0 or 9, lets the codec compute one.
			byte predictor;
			if (args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder)
			{
				predictor = 1;
			}
			else if (Convert.ToByte(args.Quality) < 1 || Convert.ToByte(args.Quality) > 7)
			{
				predictor = codec.ComputeOptimalBits();
			}
			else
			{
				predictor = Convert.ToByte(args.Quality);
			}

			codec.SetSampleBits(predictor);
			int[][] histograms = codec.BuildHistograms(predictor);
			for (byte component = 0; component < codec.componentCount; component++)
			{
				byte[] bits;
				byte[] values;
				HuffmanTable.BuildCodeLengths(histograms[component], out bits, out values);
				codec.DefineHuffmanTable(true, component, bits, values);
			}
			codec.PrepareDecode();

			// Pads to an even byte count, since DICOM values must have even length.
			if ((args.DestinationStream.Length & 1L) == 1L)
			{
				args.DestinationStream.WriteByte(0);
			}
		}
	}
}
