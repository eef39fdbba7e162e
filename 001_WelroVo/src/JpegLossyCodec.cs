/*
 * Encodes and decodes lossy JPEG pixel data for DICOM data sets, and imports standalone JPEG files
 * without re-encoding them. Import strips leading APP0 and comment segments, stores the rest as a
 * single Baseline fragment, and fills in the image attributes from the parsed header.
 * PrepareFunction sets the attributes, pixel offset and scale that go with lossy encoding, and
 * Compress encodes the pixels at a level derived from the quality. Decompress decodes into the
 * destination array and falls back to a bitmap loader for 8-bit data.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
using WelroVo.DicomCodecs;

class JpegLossyCodec : SimpleCodec, IImporter, ICodecBase
{
    private string transferSyntax;
    public JpegLossyCodec(string syntax)
      : base(0, true)
    {
        transferSyntax = syntax;
    }
    public JpegLossyCodec()
      : base(0, true)
    {

    }
    /// <summary>
    /// Sixteen bits apply only to the JPEG Extended transfer syntax; the parameterless constructor
    /// leaves the syntax null, which gives 8.
    /// </summary>
    public override int MaximumBits
    {
        get
        {
            if (transferSyntax == (string)TransferSyntaxes.JPEGExtended)
                return 16;
            return 8;
        }
    }

    /// <summary>
    /// Returns RGB only when SamplesPerPixel exists and equals 3; every other case yields an empty
    /// string.
    /// </summary>
    public override string DecompressedPhotmetricInterpretation(DicomDataSet ds)
    {
        if (ds[Keyword.SamplesPerPixel].Exists && System.Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
            return "RGB";
        return "";
    }

    public override void Decompress(DecompressionArguments args)
    {
        Array array = args.DestinationArray;
        // More than 8 bits allocated, for example 12 or 16, means two-byte samples.
        if ((args.BitsAllocated + 7) / 8 != 1)
        {
            if (array is byte[])
            {
                // A byte destination is decoded into a ushort array of half its length, and the
                // bytes are then copied across.
                ushort[] words = DicomUtilities.AllocateUShorts((long)(array.Length / 2));
                JpegCodecStream wordDecoder = new JpegCodecStream(args.SourceStream, words, args.DataSet.EffectivePhotometricInterpretation);
                ((JpegCodecBase)wordDecoder).b(false);
                Buffer.BlockCopy(words, 0, array, 0, array.Length);
            }
            else
            {
                JpegCodecStream decoder = new JpegCodecStream(args.SourceStream, array, args.DataSet.EffectivePhotometricInterpretation);
                ((JpegCodecBase)decoder).b(false);
            }
            return;
        }

        bool decoded = false;
        // For 8-bit data the internal decoder runs only when it is selected globally or the data
        // is RGB. Otherwise, or when it reports failure, the source is loaded as a bitmap and
        // copied into the byte destination.
        if (JpegLossy.DecompressionType == JpegDecompressionType.Internal || args.DataSet.EffectivePhotometricInterpretation == "RGB")
        {
            JpegCodecStream decoder = new JpegCodecStream(args.SourceStream, array, args.DataSet.EffectivePhotometricInterpretation);
            decoded = ((JpegCodecBase)decoder).b(false);
        }
        if (!decoded)
            DicomDataSet.CopyBitmapToBuffer(DicomUtilities.LoadBitmap(args.SourceStream), args.DestinationArray as byte[], args.DataSet.Planes);
    }

    public bool Import(ImportArguments args)
    {
        args.SourceStream.Seek(0L, SeekOrigin.Begin);
        byte[] array = DicomUtilities.AllocateBytes(args.SourceStream.Length);
        args.SourceStream.Read(array, 0, (int)args.SourceStream.Length);
        // Scanning starts after the first two bytes (the start-of-image marker) and skips
        // consecutive APP0 (FF E0) and comment (FF FE) segments.
        int markerOffset = 2;
        while (markerOffset + 3 < array.Length && array[markerOffset] == 0xFF && (array[markerOffset + 1] == 0xE0 || array[markerOffset + 1] == 0xFE))
        {
            int segmentLength = (array[markerOffset + 2] << 8) + array[markerOffset + 3];
            // A segment length counts its own two bytes but not the marker, so a 16-byte APP0 at
            // offset 2 moves the scan to offset 20.
            markerOffset = markerOffset + segmentLength + 2;
        }

        // A segment length that runs past the end of the data rejects the file.
        if (markerOffset > array.Length)
            return false;

        // The kept buffer is the original first two bytes followed by everything from the first
        // marker that was not skipped. For example, a 1000-byte file whose scan ends at 20 gives
        // 982 bytes.
        int num3 = array.Length - markerOffset + 2;
        byte[] buffer = DicomUtilities.AllocateBytes((long)num3);
        Array.Copy((Array)array, (Array)buffer, 2);
        Array.Copy((Array)array, markerOffset, (Array)buffer, 2, num3 - 2);
        args.LossyType = "ISO_10918_1";
        args.OriginalLength = array.Length;
        JpegCodecStream JPC = new JpegCodecStream((Stream)new MemoryStream(buffer), (Array)null, args.DataSet.EffectivePhotometricInterpretation);
        ((JpegCodecBase)JPC).b(true);

        // Unless the AllowProgressiveImport setting is nonzero, a stream in neither of the two
        // accepted modes is refused with a warning.
        if (((JpegCodecBase)JPC).i != JpegCodecBase.ColourMode.t
            && ((JpegCodecBase)JPC).i != JpegCodecBase.ColourMode.u
            && DicomGlobal.GetRegWord("AllowProgressiveImport") == 0)
        {
            Logger.LogMessage(null, LogLevel.L_WARN, "Non-standard JPEG - will be decompressed");
            return false;
        }

        args.DataSet.Add(Keyword.Rows, (object)JPC.td);
        args.DataSet.Add(Keyword.Columns, (object)JPC.te);
        args.DataSet.Add(Keyword.BitsAllocated, (object)8);
        args.DataSet.Add(Keyword.BitsStored, (object)8);
        args.DataSet.Add(Keyword.HighBit, (object)7);
        args.DataSet.Add(Keyword.PixelRepresentation, (object)0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, (object)"JPEG Import");

        // One component is stored as MONOCHROME2; anything else is recorded as interleaved
        // YBR_FULL_422 with three samples.
        if (JPC.tm == 1)
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, (object)"MONOCHROME2");
            args.DataSet.Add(Keyword.SamplesPerPixel, (object)1);
        }
        else
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, (object)"YBR_FULL_422");
            args.DataSet.Add(Keyword.SamplesPerPixel, (object)3);
            args.DataSet.SetPlanarConfiguration(0);
        }

        // The stripped buffer becomes the only fragment of the encapsulated pixel data, under the
        // JPEG Baseline transfer syntax.
        EncapsulatedFrames2 frames = new EncapsulatedFrames2((string)TransferSyntaxes.JPEGBaseline);
        args.DataSet.SetTransferSyntax((string)TransferSyntaxes.JPEGBaseline);
        frames.AddFragment(buffer);
        DicomAttribute pixelData = new DicomAttribute(Keyword.PixelData, args.DataSet);
        pixelData.pixels = frames;
        args.DataSet.Add(pixelData);
        return true;
    }

    public override void PrepareFunction(ModificationArguments ModificationArgs)
    {
        DicomDataSet dataSet = ModificationArgs.DataSet;
        // Any non-monochrome input is declared as 8-bit unsigned three-sample YBR_FULL_422 data,
        // with RGB requested as the colour space.
        if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            ModificationArgs.RequestedColourSpace = "RGB";
            dataSet.Add(Keyword.SamplesPerPixel, (object)3);
            dataSet.Add(Keyword.PhotometricInterpretation, (object)"YBR_FULL_422");
            dataSet.Add(Keyword.BitsAllocated, (object)8);
            dataSet.Add(Keyword.BitsStored, (object)8);
            dataSet.Add(Keyword.HighBit, (object)7);
            dataSet.Add(Keyword.PixelRepresentation, (object)0);
        }
        else
        {
            float minimum = 0.0f;
            float maximum = 0.0f;
            dataSet.GetMinAndMax(out minimum, out maximum, 0.0f, false);
            int minValue = (int)minimum;
            int maxValue = (int)maximum;
            // Monochrome ranges that cannot be brought into 0 to 4095 by adding 2048 alone are
            // rescaled to a 4096 span.
            if (minValue < -2048 || maxValue > 4095 || (minValue < 0 && maxValue > 2047))
            {
                float scale = 4096f / (maxValue - minValue);
                // The offset places the scaled midpoint at 2048. For min -1000 and max 3000, scale
                // is 1.024 and offset is 2048 - 2000 * 1.024 / 2 = 1024.
                ModificationArgs.offset = 2048f - (maxValue + minValue) * scale / 2f;
                ModificationArgs.scale = scale;
            }
            else if (minValue < 0)
            {
                // Negative ranges that already fit, for example -500 to 1500, only get an offset
                // of 2048.
                ModificationArgs.offset = 2048f;
            }
            else if (dataSet[Keyword.PixelPaddingValue].Exists)
            {
                // When a PixelPaddingValue is present, non-negative data gets unit scale and a
                // tiny nonzero offset.
                ModificationArgs.offset = 1f / 1000000000f;
                ModificationArgs.scale = 1f;
            }
        }

        // For the JPEG Extended syntax, BitsStored is rounded up to 8 or 12, so 10 becomes 12 with
        // HighBit 11.
        if (ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.51"))
        {
            int bitsStored = Convert.ToInt16(dataSet[Keyword.BitsStored].Value) <= 8 ? 8 : 12;
            dataSet.Add(Keyword.BitsStored, (object)bitsStored);
            dataSet.Add(Keyword.HighBit, (object)(bitsStored - 1));
            dataSet.Add(Keyword.PixelRepresentation, (object)0);
        }

        ModificationArgs.LossyDescription = "Lossy JPEG";
        ModificationArgs.LossyMethod = "ISO_10918_1";
    }

    public override void Compress(CompressionArguments args)
    {
        Array Pixels = args.SourceArray;
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
        JpegCodecStream JPC;
        // Arrays whose element size matches the allocated sample size go to the encoder directly;
        // any other array has its bytes reinterpreted as ushorts.
        if ((bytesPerSample == 1 && Pixels is byte[]) || (bytesPerSample == 2 && Pixels is ushort[]))
        {
            JPC = new JpegCodecStream(Pixels, args.DestinationStream);
        }
        else
        {
            ushort[] words = DicomUtilities.AllocateUShorts((long)(Pixels.Length / 2));
            Buffer.BlockCopy(Pixels, 0, words, 0, Pixels.Length);
            JPC = new JpegCodecStream(words, args.DestinationStream);
        }

        ((JpegCodecBase)JPC).b(args.DataSet);
        // 1.2.840.10008.1.2.4.50 is JPEG Baseline, which takes only one-byte samples, so wider
        // samples throw below.
        JPC.ue = args.OutputTransferSyntax == "1.2.840.10008.1.2.4.50";
        JPC.uf = !JPC.ue && JPC.th == 1;

        if (bytesPerSample > 1 && JPC.ue)
            throw new DicomException(512);

        JPC.h.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
        int lossyQuality = (int)Convert.ToInt16(args.Quality);
        // Quality outside 1 to 100 falls back to 95.
        if (lossyQuality <= 0 || lossyQuality > 100)
            lossyQuality = 95;
        // Quality maps to a value that shrinks as quality rises: 95 gives 10, 50 gives 100 and 10
        // gives 500.
        JPC.b(lossyQuality > 50 ? 200 - lossyQuality * 2 : 5000 / lossyQuality);

        // An odd-length output is padded with one zero byte so the encoded value has even length,
        // as DICOM requires.
        if ((args.DestinationStream.Length & 1L) == 1L)
            args.DestinationStream.WriteByte((byte)0);
    }
}
