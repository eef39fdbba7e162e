/*
 * Imports standalone JPEG files into a DICOM dataset and decompresses and compresses JPEG pixel
 * data, with each path going through JpegProcessor. Import drops APP0 and COM segments after the
 * SOI marker and parses the remaining stream for size and frame type. It then writes image
 * attributes and, if asked, stores that stream as one encapsulated fragment. PrepareFunction sets
 * the offset, scale and attribute changes on the modification arguments and dataset. Compress
 * turns the requested quality into an encoder scale and pads the output to an even length.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;

using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Internal;
using WelroVo.Enums;

/// <summary>
/// JPEG Codec - creates a JpegProcessor object to actually perform 
/// the (de)compression and wraps it in appropriate calls.
/// </summary>
class JpegCodec : SimpleCodec , IImporter
{
    /// <summary>
    /// Only the one-argument constructor sets this; after the parameterless constructor it is null,
    /// so MaximumBits reports 8.
    /// </summary>
    readonly string transferSyntax;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="ZTransferSyntax"></param>
    public JpegCodec(string ZTransferSyntax): base (0, true)
    {
        transferSyntax = ZTransferSyntax;
    }

    /// <summary>
    /// Parameterless Constructor
    /// </summary>
    public JpegCodec():base(0, true)
    {
    }

    /// <summary>
    /// Max Bits per pixel
    /// </summary>
    public override int MaximumBits
    {
        get
        {
            // Only the JPEGExtended syntax allows samples wider than 8 bits; every other syntax,
            // or none, gives 8.
            return transferSyntax == TransferSyntaxes.JPEGExtended ? 16 : 8;
        }
    }


    #region Import
    /// <summary>
    /// Import a JPEG file into DataSet object
    /// </summary>
    /// <param name="args">Arguments</param>
    /// <returns>True if the JPEG data is kept compressed</returns>
    public bool Import(ImportArguments args)
    {
        #region Read File

        byte[] buf;
        // The whole stream is read from its start in a single call, whatever its position was
        // before.
        args.SourceStream.Seek(0, SeekOrigin.Begin);
        buf = ArrayFactory.NewByteArray(args.SourceStream.Length);
        args.SourceStream.Read(buf, 0, (int)args.SourceStream.Length);
        #endregion
        #region Skip APP0 and COM segments

        // Skip APP0 and COM segments following the SOI
        int i = 2;
        // Skipping starts at offset 2, just past SOI, and each pass needs four bytes for marker
        // and length. The segment length is big-endian and counts its own two bytes, so with
        // length 16 at offset 2 the next marker is at 20.
        while (i + 3 < buf.Length)
        {
            if (buf[i] != 255)
            {
                break;
            }
            // 224 is the APP0 marker byte and 254 the COM marker byte; any other marker ends the
            // skipping.
            if (buf[i + 1] == 224 || buf[i + 1] == 254)
            {
                int segmentLength = buf[i + 2] * 256 + buf[i + 3];
                // A segment running past the end of the buffer stops the skipping instead of
                // reading out of range.
                if (i + segmentLength + 2 > buf.Length)
                {
                    break;
                }
                i += segmentLength + 2;
            }
            else
            {
                break;
            }
        }

        #endregion

        // Chop off the start
        int sourceLength = buf.Length - i + 2;
        // The new stream is the two SOI bytes followed by everything from offset i. A 1000-byte
        // file with i = 20 gives 2 + 980 = 982 bytes.
        byte[] source = ArrayFactory.NewByteArray(sourceLength);
        Array.Copy(buf, source, 2);
        Array.Copy(buf, i, source, 2, sourceLength - 2);

        args.LossyType = "ISO_10918_1";
        // The processor has no destination array, so it is used only to read frame information
        // from the stripped stream.
        JpegProcessor le = new JpegProcessor(new MemoryStream(source), 
             null, args.DataSet.EffectivePhotometricInterpretation,
              new ReadBehaviours());
        le.ReadImageData(true);

        // Only baseline or extended sequential frames are kept compressed unless the
        // AllowProgressiveImport setting is non-zero. Returning false leaves the caller to treat
        // the image as decompressed.
        if (le.currentMarker != DicomPixelCodec2.ColourSpace.BaselineFrame
            && le.currentMarker != DicomPixelCodec2.ColourSpace.ExtendedSequentialFrame
            && DicomGlobal.GetRegWord("AllowProgressiveImport") == 0)
        {
            LogWriter.LogMessage(null, LogLevel.L_WARN, "Non-standard JPEG - will be decompressed");
            return false;
        }

        args.DataSet.Add(Keyword.Rows, le.height);
        args.DataSet.Add(Keyword.Columns, le.width);
        // These attributes are always written as 8-bit unsigned, whatever the frame precision.
        args.DataSet.Add(Keyword.BitsAllocated, 8);
        args.DataSet.Add(Keyword.BitsStored, 8);
        args.DataSet.Add(Keyword.HighBit, 7);
        args.DataSet.Add(Keyword.PixelRepresentation, 0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG Import");

        // One component is recorded as MONOCHROME2; any other count is recorded as three
        // interleaved YBR_FULL_422 samples.
        if (le.frameComponentCount == 1)
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            args.DataSet.Add(Keyword.SamplesPerPixel, 1);
        }
        else
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
            args.DataSet.Add(Keyword.SamplesPerPixel, 3);
            args.DataSet.SetPlanarConfiguration(0);
        }
        // The transfer syntax is set to baseline even when a progressive frame was let through.
        args.DataSet.SetTransferSyntax(TransferSyntaxes.JPEGBaseline);
        if (args.ImportPixelData)
        {
            EncapsulatedPixelCodec de = new EncapsulatedPixelCodec(TransferSyntaxes.JPEGBaseline);
            // The fragment is the stripped stream, so skipped APP0 and COM segments are not
            // stored.
            de.AddFragment(source);
            DicomAttribute a = new DicomAttribute(Keyword.PixelData, args.DataSet);
            a.pixels = de;
            args.DataSet.Add(a);
        }
        return true;
    }
    #endregion

    #region ICompressor Members

    /// <summary>
    /// Return Photometric Interpretation of decompressed data.
    /// </summary>
    /// <param name="ds"></param>
    /// <returns></returns>
    public override string DecompressedPhotmetricInterpretation(DicomDataSet ds)
    {
        // Three-sample data decodes to RGB; any other case returns an empty string rather than the
        // base class's effective interpretation.
        if (ds[Keyword.SamplesPerPixel].Exists && Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
        {
            return "RGB";
        }
        else
            return "";
    }

    #endregion

    #region IDecompressor Members

    /// <summary>
    /// Perform decompression
    /// </summary>
    /// <param name="args"></param>
    public override void Decompress(DecompressionArguments args)
    {
        #region Decompress into byte array

        var destination = args.DestinationArray;
        // Rounding bits up to whole bytes: 1 to 8 bits gives 1 byte, and 12 or 16 bits gives 2.
        if ((args.BitsAllocated + 7) / 8 == 1)
        {
            bool decoded = false;
            // The built-in decoder runs when configured or for RGB data; otherwise, or if it
            // reports failure, the stream is loaded as a bitmap and copied out.
            if (JpegLossy.DecompressionType == JpegDecompressionType.Internal
                || args.DataSet.EffectivePhotometricInterpretation == "RGB")
            {
                JpegProcessor processor = new JpegProcessor(args.SourceStream,
                    destination,
                    args.DataSet.EffectivePhotometricInterpretation,
                    args.ReadBehaviour);
                decoded = processor.ReadImageData(false);
            }
            if (!decoded)
            {
                using (Bitmap bitmap = ArrayFactory.LoadBitmap(args.SourceStream))
                {
                    ArrayFactory.CopyImageToBytes(bitmap, args.DestinationArray as byte[], args.DataSet.Planes, 1, args.DataSet.Bytes, args.DataSet.Size);
                }
            }
        }

        #endregion

        #region Decompress into 16 bit array

        else if (destination is byte[])
        {
            // Samples of two bytes requested into a byte array are decoded into a ushort array of
            // half the length and copied across as raw bytes. For example, 524288 bytes becomes
            // 262144 ushorts.
            ushort[] a = ArrayFactory.NewUShortArray((destination.Length / 2));
            JpegProcessor mb = new JpegProcessor(args.SourceStream,
                (Array)a,
                args.DataSet.EffectivePhotometricInterpretation,
                args.ReadBehaviour);
            mb.ReadImageData(false);
            Buffer.BlockCopy(a, 0, destination, 0, destination.Length);
        }
        else
        {
            JpegProcessor mb = new JpegProcessor(args.SourceStream,
                destination,
                args.DataSet.EffectivePhotometricInterpretation,
                args.ReadBehaviour);
            mb.ReadImageData(false);
        }

        #endregion
    }
    #endregion

    public override void PrepareFunction(ModificationArguments ModificationArgs)
    {
        DicomDataSet dataset = ModificationArgs.DataSet;

        #region Find Range

        // Monochrome data is offset and scaled so that values fit in 12 bits. Colour data is
        // forced to 8-bit YBR_FULL_422.
        if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            float fMin, fMax;
            fMin = fMax = 0;
            dataset.GetMinAndMax(out fMin, out fMax, 0, false);
            int Min = (int)fMin;
            int Max = (int)fMax;

            #region calculate offset and scale

            // Offset and scale so that data fits into 12 bits
            if (Min >= 0 && Max <= 4095)
            {
                // Data already in 0..4095 is left unchanged, except that when a padding value
                // exists a near-zero offset with unit scale is set.
                if (dataset[Keyword.PixelPaddingValue].Exists)
                {
                    ModificationArgs.offset = 1e-09f;
                    ModificationArgs.scale = 1;
                }
            }
            else if (Min < -2048 || Max > 2047)
            {
                // Scale is capped at 1, so ranges are only shrunk, never stretched. For example,
                // Min -3000 and Max 5000 give scale 4095/8000 ≈ 0.512 and offset 2048 −
                // 2000·0.512/2 ≈ 1536.
                float Scale = Math.Min(1.0f,
                4095 / (float)(Max - Min));
                ModificationArgs.offset = (2048) - ((Max + Min) * Scale) / 2;
                ModificationArgs.scale = Scale;
            }
            else
            {
                // Ranges inside −2048..2047 that go below zero get only an offset of 2048, and
                // scale is left as it was.
                ModificationArgs.offset = 2048;
            }
            #endregion
        }
        else
        {
            #region colour images
            ModificationArgs.RequestedColourSpace = "RGB";
            dataset.Add(Keyword.SamplesPerPixel, 3);
            dataset.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
            dataset.Add(Keyword.BitsAllocated, 8);
            dataset.Add(Keyword.BitsStored, 8);
            dataset.Add(Keyword.HighBit, 7);
            dataset.Add(Keyword.PixelRepresentation, 0);
            #endregion
        }

        #endregion

        #region calculate elements for JPEG - bit allocated etc.
        // For the JPEG Extended transfer syntax, stored bits are rounded up to 8 or 12: 8 stays 8,
        // while 10 and 16 both become 12.
        if (ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.51"))
        {
            int iBitStored = Convert.ToInt16(dataset[Keyword.BitsStored].Value);
            int bits = iBitStored <= 8 ? 8 : 12;
            dataset.Add(Keyword.BitsStored, bits);
            dataset.Add(Keyword.HighBit, bits - 1);
            dataset.Add(Keyword.PixelRepresentation, 0);
        }
        #endregion

        ModificationArgs.LossyDescription = "Lossy JPEG";
        ModificationArgs.LossyMethod = "ISO_10918_1";
    }

    #region ICompressor Members
    /// <summary>
    /// Perform compression
    /// </summary>
    /// <param name="args"></param>
    public override void Compress(CompressionArguments args)
    {
        JpegProcessor mb;
        int iQuality;

        #region Use the source directly if it already has the right type

        Array g = args.SourceArray;
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
        // A source whose element type matches the sample width is passed directly; anything else
        // is block-copied into a ushort array of half its element count.
        if ((bytesPerSample == 1 && g is byte[]) || (bytesPerSample == 2 && g is ushort[]))
        {
            mb = new JpegProcessor(g,
                args.DestinationStream,
                args.WriteBehaviour);
        }
        else
        {
            #region create ushort copy of input
            ushort[] g1 = ArrayFactory.NewUShortArray((g.Length / 2));
            Buffer.BlockCopy(g, 0, g1, 0, g.Length);
            mb = new JpegProcessor(g1,
                args.DestinationStream,
                args.WriteBehaviour);
            #endregion
        }
        #endregion

        // Dataset attributes are loaded before the baseline and scan flags are set.
        // Single-component scans are only used outside baseline.
        mb.LoadFromDataSet(args.DataSet);
        mb.IsBaseline = args.OutputTransferSyntax == TransferSyntaxes.JPEGBaseline;
        mb.SingleComponentScan = mb.IsBaseline ? false : mb.scanComponentCount == 1;

        // Baseline accepts only one-byte samples, so wider data raises an exception here.
        if (bytesPerSample > 1 && mb.IsBaseline)
        {
            throw new DicomException(512);
        }

        #region Add a comment

        mb.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

        #endregion

        #region decide quality

        iQuality = Convert.ToInt16(args.Quality);
        if (iQuality <= 0 || iQuality > 100)
        {
            // A quality outside 1..100, including 0, falls back to 95.
            iQuality = 95;
        }
        // Qualities above 50 map linearly and lower ones inversely, so 95 gives 10, 75 gives 50,
        // 50 gives 100 and 25 gives 200.
        int scale = iQuality > 50 ? 200 - iQuality * 2 : 5000 / iQuality;

        #endregion

        #region Compress

        mb.Encode(scale);

        // DICOM values must have even length, so an odd-length output gets one zero byte appended.
        if ((args.DestinationStream.Length & 1L) == 1L)
        {
            args.DestinationStream.WriteByte(0);
        }

        #endregion
    }
    #endregion
}
