using System;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// This class provides JPEG lossless decompression and compression. It derives from <see cref="SimpleCodec"/>.
    /// Normally WelroVo automatically creates an instance of this when the a file with a JPEG lossless file is read.
    /// </summary>
    /// <remarks><para>Not all images were encoded to the JPEG standard, when decompressing a DICOM image this isn't an issue.
    /// However when reading raw JPEG lossless images one sometimes needs to take special action. At the moment we don't know
    /// of a general way of determining which images were incorrectly encoded, to work arround this problem one can set the
    /// <see cref="CheckForBadCompression"/>. If this is set to <see langword="true"/> the least significant bit of each pixel is
    /// checked to see if it is set on every single pixel. If that is the case then the entire line is shifted by one. This
    /// corrects problems like this, often sub 8 bit images that are encoded incompletely. It shouldn't be
    /// a problem with 8 bit images or with DICOM images.
    /// </para></remarks>
    public class JpegLossless : SimpleCodec
    {
        /// <summary/>
        public static bool CheckForBadCompression;
        /// <summary/>
        internal JpegLossless() : base(16, true)
        {

        }
        private bool UsesExtendedRange(DecompressionArguments args)
        {
            // Eight-bit samples never use the extended range, whatever the validation set says.
            if (args.BitsAllocated <= 8)
                return false;
            return DicomDataSet.IsMatchingImplementationClass(args.DataSet.EffectiveValidationSet);
        }

        /// <summary>
        /// Decompresses JPEG lossless compressed data into the frame array in the arguments.
        /// </summary>
        /// <param name="args"><see cref="DecompressionArguments"/> that contain inter alia the source stream, 
        /// the destination array and other properties needed for decompression.</param>
        public override void Decompress(DecompressionArguments args)
        {
            Array destinationArray = args.DestinationArray;
            // Rounds bits up to whole bytes, e.g. 12 bits allocated gives (12 + 7) / 8 = 2.
            uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
            JpegLosslessCodec codec;
            // The codec writes directly into the destination only when its element type matches
            // the sample width, byte[] for 1 byte and ushort[] for 2 bytes; any other pairing
            // decodes into a temporary ushort buffer.
            if ((bytesPerSample == 1u && destinationArray is byte[]) || (bytesPerSample == 2u && destinationArray is ushort[]))
            {
                codec = new JpegLosslessCodec(args.SourceStream, destinationArray, args.ReadBehaviour);
                codec.HasExtendedRange = UsesExtendedRange(args);
                codec.DecodeFrame();
            }
            else
            {
                // Length / 2 assumes the destination length is in bytes; the block copy then moves
                // exactly that many bytes back, so an odd length loses its last byte.
                ushort[] buffer = global::DicomUtilities.AllocateUShorts(destinationArray.Length / 2);
                codec = new JpegLosslessCodec(args.SourceStream, buffer, args.ReadBehaviour);
                codec.HasExtendedRange = UsesExtendedRange(args);
                codec.DecodeFrame();
                Buffer.BlockCopy(buffer, 0, destinationArray, 0, destinationArray.Length);
            }
            // When extended range was used, the data set's pixel holder is marked loaded; this
            // assumes Pixels is a FragmentedFrames, otherwise the cast gives null and this throws.
            if (codec.HasExtendedRange)
                (args.DataSet.Pixels as FragmentedFrames).IsLoaded = true;
        }
        /// <summary>
        /// Compress to JPEG lossless into the destination stream in the arguments.
        /// </summary>
        /// <param name="args"><see cref="CompressionArguments"/> that are used to guide compression.</param>
        public override void Compress(CompressionArguments args)
        {
            JpegLosslessCodec codec;
            Array sourceArray = args.SourceArray;
            uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
            if ((bytesPerSample == 1u && sourceArray is byte[]) || (bytesPerSample == 2u && sourceArray is ushort[]))
            {
                codec = new JpegLosslessCodec(sourceArray, args.DestinationStream, args.WriteBehaviour);
            }
            else
            {
                // Same element-type rule as decoding: mismatched source arrays are copied
                // byte-for-byte into a ushort buffer first.
                ushort[] data = global::DicomUtilities.AllocateUShorts(sourceArray.Length / 2);
                Buffer.BlockCopy(sourceArray, 0, data, 0, sourceArray.Length);
                codec = new JpegLosslessCodec(data, args.DestinationStream, args.WriteBehaviour);
            }
            codec.LoadDataSet(args.DataSet);
            codec.Comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
            byte pointValue = 0;
            // First-order transfer syntax forces point value 1; otherwise Quality 1 to 7 is used
            // directly and anything outside that range falls back to the computed bit length.
            // Convert.ToByte throws if Quality is outside 0 to 255.
            if (args.OutputTransferSyntax == WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder)
                pointValue = 1;
            else if (Convert.ToByte(args.Quality) < 1 || Convert.ToByte(args.Quality) > 7)
                pointValue = codec.ComputeBitLength();
            else
                pointValue = Convert.ToByte(args.Quality);
            codec.Precision = pointValue;
            // Code tables depend on the point value, so Precision must be set first.
            int[][] frequencies = codec.CreateCodeTables(pointValue);
            for (byte component = 0; component < codec.ComponentCount; component++)
            {
                byte[] buffer;
                byte[] buffer2;
                HuffmanTable.BuildCodes(frequencies[component], out buffer, out buffer2);
                codec.SetHuffmanTable(true, component, buffer, buffer2);
            }
            codec.Initialize();
            // Pads the encoded stream to an even length, as DICOM fragments require, e.g. 1001
            // bytes becomes 1002.
            if ((args.DestinationStream.Length & 1L) == 1L)
                args.DestinationStream.WriteByte(0);
        }
    }
}
