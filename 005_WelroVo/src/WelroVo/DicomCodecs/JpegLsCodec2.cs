/*
 * Wraps JpegLsCodec to compress and decompress DICOM pixel data as JPEG-LS. ApplyOptions turns the
 * caller's quality value into the Options field and must run before encoding. PrepareFunction and
 * Compress each call it, and PrepareFunction then uses the resulting NEAR value and adjusts the
 * data set and modification arguments for near-lossless output. Both directions give JpegLsCodec
 * either the caller's array or a ushort[] copy, depending on whether the array's element size
 * matches the bytes per sample.
 */
using System;
using WelroVo.DicomUIDs;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// This class provides the pixel data compression/de-compression services for
    /// JPEG-LS (ISO-14495-1),Transfer Syntaxes and its derived classes:
    /// <para />
    /// TransferSyntaxes.JPEGLSLossless
    /// <para />
    /// TransferSyntaxes.JPEGLSNearLossless
    /// </summary>
    internal class JpegLsCodec2 : SimpleCodec  // JPEG-LS
    {
        /// <summary>
        /// Rebuilt on every ApplyOptions call; NEAR is the allowed per-sample error, zero for
        /// lossless.
        /// </summary>
        internal JpegLSCompressionOptions Options;

        internal JpegLsCodec2()
            : base(16, true)
        {
        }

        internal void ApplyOptions(object options, string transferSyntax)
        {
            // fixed process variables
            if (options is JpegLSCompressionOptions)
            {
                // Cloned so that later changes, such as forcing NEAR to 0, do not alter the
                // caller's options object.
                Options = (options as JpegLSCompressionOptions).Clone() as JpegLSCompressionOptions;
            }
            else
            {
                Options = new JpegLSCompressionOptions();

                if (options == null)
                {
                    // With no options the default NEAR is 2; any other value goes through
                    // Convert.ToByte, so a number above 255 throws.
                    Options.Near = 2;
                }
                else
                    Options.Near = Convert.ToByte(options);
            }

            // The lossless transfer syntax overrides any requested NEAR, so a requested 5 still
            // becomes 0.
            if (transferSyntax == DicomUIDs.TransferSyntaxes.JPEGLSLossless)
            {
                Options.Near = 0;
            }
        }

        #region Decompress

        public override void Decompress(DecompressionArguments args)
        {
            Array outputBytes = args.DestinationArray;
            // Rounds bits up to whole bytes, e.g. 12 bits allocated gives 2 and 8 gives 1.
            uint bytesAllocated = (uint)(((int)args.BitsAllocated + 7) / 8);
            if ((bytesAllocated == 1 && outputBytes is byte[]) || (bytesAllocated == 2 && outputBytes is ushort[]))
            {
                JpegLsCodec look = new JpegLsCodec(args.SourceStream, outputBytes, args.ReadBehaviour);
                look.ReadImageData(false);
            }
            else
            {
                // convert array to ushort[]
                ushort[] o = new ushort[outputBytes.Length / 2];
                // When the array type does not match the sample size, e.g. a byte[] holding 16-bit
                // samples, decoding goes into a ushort[] of half the length and the bytes are then
                // copied back.
                JpegLsCodec look = new JpegLsCodec(args.SourceStream, o, args.ReadBehaviour);
                look.ReadImageData(false);
                Buffer.BlockCopy(o, 0, outputBytes, 0, outputBytes.Length);
            }

            DicomDataSet dataSet = args.DataSet;
            object versionName = null;
            // Walks from the data set to its Command meta header and then to
            // ImplementationVersionName, leaving versionName null if any of them is missing.
            if (dataSet != null)
            {
                DicomDataSet metaHeader = dataSet.Command;
                if (metaHeader != null)
                {
                    DicomAttribute attr = metaHeader[Keyword.ImplementationVersionName];
                    if (attr != null)
                    {
                        versionName = attr.Value;
                    }
                }
            }

            // Sign
            if ((string)versionName == "ITLDICOM3R1" && outputBytes is ushort[])
            {
                ushort[] outputWords = (ushort[])outputBytes;
                // Only the first word is tested; if its top bit is set, every word has 32768
                // subtracted, so 0x8005 becomes 0x0005.
                if ((outputWords[0] & 0x8000) > 0)
                {
                    for (int i = 0; i < outputWords.Length; i++)
                    {
                        outputWords[i] = (ushort)(outputWords[i] - 32768);
                    }
                }
            }
        }

        #endregion

        #region Compress

        public override void PrepareFunction(ModificationArguments ModificationArgs)
        {
            DicomDataSet dataSet = ModificationArgs.DataSet;

            ApplyOptions(ModificationArgs.Quality, ModificationArgs.OutputTransferSyntax);

            // only near lossless output needs preparation
            if (ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.81"))
            {
                // For signed monochrome images with a negative minimum, offset becomes minus the
                // minimum and scale becomes 1; a minimum of -1024 gives offset 1024.
                if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO") && ModificationArgs.isSigned)
                {
                    float minValue = 0;
                    float maxValue = 0;
                    dataSet.GetMinAndMax(out minValue, out maxValue, 0, false);

                    if (minValue < 0)
                    {
                        ModificationArgs.offset = (-minValue);
                        ModificationArgs.scale = 1;
                    }
                }

                // Options was just refreshed by ApplyOptions, so with no quality given this reads
                // "JPEG-LS Near Lossless - NEAR = 2".
                ModificationArgs.LossyDescription = "JPEG-LS Near Lossless - NEAR = " + Options.Near;
                ModificationArgs.LossyMethod = "ISO_14495_1";

                // Palette images are requested as RGB, and the data set attributes are rewritten
                // to describe three 8-bit unsigned samples per pixel.
                if (ModificationArgs.PhotometricInterpretation == "PALETTE COLOR") // Palette colour to RGB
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
        }
        public override void Compress(CompressionArguments args)
        {
            ApplyOptions(args.Quality, args.OutputTransferSyntax);

            Array currentBytes = args.SourceArray;
            uint bytesAllocated = (uint)(((int)args.BitsAllocated + 7) / 8);
            JpegLsCodec inputImage;
            if ((bytesAllocated == 1 && currentBytes is byte[]) || (bytesAllocated == 2 && currentBytes is ushort[]))
            {
                inputImage = new JpegLsCodec(currentBytes, args.DestinationStream, Options, args.WriteBehaviour);
            }
            else
            {
                // convert array to ushort[]
                ushort[] words = new ushort[currentBytes.Length / 2];
                // Copies the raw bytes into a ushort[] of half the byte length, so in this branch
                // the codec always receives 16-bit words.
                Buffer.BlockCopy(currentBytes, 0, words, 0, currentBytes.Length);
                inputImage = new JpegLsCodec(words, args.DestinationStream, Options, args.WriteBehaviour);
            }

            // The codec reads the image attributes from the data set and takes a comment before
            // EncodeImage writes the stream.
            inputImage.LoadFromDataSet(args.DataSet);
            inputImage.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
            inputImage.EncodeImage();

            // even the data
            if ((args.DestinationStream.Length & 1) == 1)
            {
                // DICOM values must have even length, so one zero byte follows an odd-length
                // stream.
                args.DestinationStream.WriteByte(0);
            }
        }

        #endregion
    }
}
