/*
 * Adapts JpegLSCodec to the SimpleCodec pipeline for DICOM pixel data. ApplyOptions turns the
 * caller's quality value into CompressionOptions, and both PrepareFunction and Compress call it
 * before that value is used. PrepareFunction adjusts the data set and modification arguments for
 * lossy output. Compress and Decompress pass pixel arrays through JpegLSCodec, going through a
 * ushort buffer when the array type does not match the sample size.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using DicomUIDs = WelroVo.DicomUIDs;

internal class JpegLSCodec2 : SimpleCodec
{
    internal JpegLSCompressionOptions CompressionOptions;

    internal JpegLSCodec2()
        : base(16, true)
    {
    }

    /// <summary>
    /// A JpegLSCompressionOptions value is cloned so later changes stay local; null gives NEAR 2,
    /// and any other value goes through Convert.ToByte, which throws for values outside 0 to 255.
    /// The lossless transfer syntax then forces NEAR 0 whatever was passed.
    /// </summary>
    internal void ApplyOptions(object options, string transferSyntax)
    {
        if (options is JpegLSCompressionOptions)
        {
            CompressionOptions = (options as JpegLSCompressionOptions).Clone() as JpegLSCompressionOptions;
        }
        else
        {
            CompressionOptions = new JpegLSCompressionOptions();
            if (options == null)
            {
                CompressionOptions.Near = 2;
            }
            else
            {
                CompressionOptions.Near = System.Convert.ToByte(options);
            }
        }

        if (transferSyntax == DicomUIDs.TransferSyntaxes.JPEGLSLossless)
        {
            CompressionOptions.Near = 0;
        }
    }

    public override void PrepareFunction(ModificationArguments ModificationArgs)
    {
        DicomDataSet dataSet = ModificationArgs.DataSet;
        ApplyOptions(ModificationArgs.Quality, ModificationArgs.OutputTransferSyntax);

        if (!ModificationArgs.OutputTransferSyntax.Equals(DicomUIDs.TransferSyntaxes.JPEGLSLossy))
        {
            return;
        }

        if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO") && ModificationArgs.isSigned)
        {
            float min = 0f;
            float max = 0f;
            dataSet.GetMinAndMax(out min, out max, 0f, false);
            // Only a negative minimum shifts the range: a minimum of -1024 sets offset 1024 with
            // scale 1, so stored values start at 0.
            if (min < 0f)
            {
                ModificationArgs.offset = -min;
                ModificationArgs.scale = 1f;
            }
        }

        byte near = CompressionOptions.Near;
        ModificationArgs.LossyDescription = "JPEG-LS Near Lossless - NEAR = " + near.ToString();
        ModificationArgs.LossyMethod = "ISO_14495_1";

        if (ModificationArgs.PhotometricInterpretation == "PALETTE COLOR")
        {
            // Palette images are written as 8-bit unsigned three-sample RGB, so the data set's
            // pixel description is replaced to match the converted pixels.
            ModificationArgs.RequestedColourSpace = "RGB";
            dataSet.Add(Keyword.SamplesPerPixel, 3);
            dataSet.Add(Keyword.BitsAllocated, 8);
            dataSet.Add(Keyword.BitsStored, 8);
            dataSet.Add(Keyword.HighBit, 7);
            dataSet.Add(Keyword.PixelRepresentation, 0);
            dataSet.Add(Keyword.PhotometricInterpretation, "RGB");
        }
    }

    public override void Decompress(DecompressionArguments args)
    {
        Array destination = args.DestinationArray;
        // Rounds bits up to whole bytes: 12 bits allocated gives 2, and 8 gives 1.
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);

        if ((bytesPerSample == 1u && destination is byte[]) || (bytesPerSample == 2u && destination is ushort[]))
        {
            JpegLSCodec codec = new JpegLSCodec(args.SourceStream, destination, args.ReadBehaviour);
            codec.ReadSegments(false);
        }
        else
        {
            // The decoder writes into a ushort buffer with half as many elements as the
            // destination has, and destination.Length bytes of it are then copied across.
            ushort[] buffer = DicomUtilities.AllocateUShorts(destination.Length / 2);
            JpegLSCodec codec = new JpegLSCodec(args.SourceStream, buffer, args.ReadBehaviour);
            codec.ReadSegments(false);
            Buffer.BlockCopy(buffer, 0, destination, 0, destination.Length);
        }

        DicomDataSet dataSet = args.DataSet;
        object versionName = null;
        if (dataSet != null)
        {
            DicomDataSet command = dataSet.Command;
            if (command != null)
            {
                DicomAttribute attribute = command[Keyword.ImplementationVersionName];
                if (attribute != null)
                {
                    versionName = attribute.Value;
                }
            }
        }

        // When the command set names this implementation version, the result is ushort, and its
        // first sample has the top bit set, 32768 is subtracted from every sample with unsigned
        // wrapping: 32770 becomes 2 and 5 becomes 32773.
        if ((string)versionName == "ITLDICOM3R1" && destination is ushort[] && ((ushort)destination.GetValue(0) & 32768) > 0)
        {
            ushort[] samples = (ushort[])destination;
            for (int index = 0; index < samples.Length; index++)
            {
                samples[index] = (ushort)(samples[index] - 32768);
            }
        }
    }

    public override void Compress(CompressionArguments args)
    {
        ApplyOptions(args.Quality, args.OutputTransferSyntax);
        Array source = args.SourceArray;
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);

        JpegLSCodec codec;
        if ((bytesPerSample == 1u && source is byte[]) || (bytesPerSample == 2u && source is ushort[]))
        {
            codec = new JpegLSCodec(source, args.DestinationStream, CompressionOptions, args.WriteBehaviour);
        }
        else
        {
            // Mirrors Decompress: the source bytes are copied into a ushort buffer of half the
            // element count before encoding.
            ushort[] buffer = DicomUtilities.AllocateUShorts(source.Length / 2);
            Buffer.BlockCopy(source, 0, buffer, 0, source.Length);
            codec = new JpegLSCodec(buffer, args.DestinationStream, CompressionOptions, args.WriteBehaviour);
        }

        codec.LoadDataSet(args.DataSet);
        codec.Comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
        codec.WriteScan();

        // Pads the encoded stream to an even length with one zero byte, as DICOM values require.
        if ((args.DestinationStream.Length & 1L) == 1L)
        {
            args.DestinationStream.WriteByte(0);
        }
    }
}
