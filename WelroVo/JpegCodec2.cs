/*
 * Imports plain JPEG files into DICOM data sets, and compresses and decompresses lossy JPEG pixel
 * data. Import strips APP0 and comment segments and reads the frame header through LossyJpegCodec
 * to fill the image attributes. It then stores the stripped stream as one encapsulated fragment.
 * PrepareFunction rewrites data set attributes and sets offset and scale for the encoder, and
 * Compress then maps the quality to a factor q and encodes. Decompress decodes multi-byte samples
 * through LossyJpegCodec, and 8-bit samples either through it or through a Bitmap loader.
 */
using WelroVo;
using WelroVo.Enums;
using System.IO;
using System;
using System.Drawing;
using DicomUIDs = WelroVo.DicomUIDs;

internal class JpegCodec2 : WelroVo.DicomCodecs.SimpleCodec, WelroVo.DicomCodecs.IImporter, WelroVo.DicomCodecs.ICodecBase
{
    /// <summary>
    /// Only the one-argument constructor sets this; after the default constructor it stays null, so
    /// MaximumBits reports 8.
    /// </summary>
    private readonly string transferSyntax;
    public JpegCodec2(string syntax) : base(0, true) => transferSyntax = syntax;
    public JpegCodec2() : base(0, true) { }

    public override int MaximumBits
    {
        get => transferSyntax == WelroVo.DicomUIDs.TransferSyntaxes.JPEGExtended ? 16 : 8;
    }

    public bool Import(WelroVo.DicomCodecs.ImportArguments args)
    {
        byte[] frame;
        byte[] data;
        int p, len;
        LossyJpegCodec j;

        args.SourceStream.Seek(0, SeekOrigin.Begin);
        data = DicomUtilities.AllocateBytes(args.SourceStream.Length);
        args.SourceStream.Read(data, 0, (int)args.SourceStream.Length);
        // Starts at 2 to step over the two-byte SOI marker at the head of the file.
        p = 2;

        // skip APP0 and comment segments
        while (p + 3 < data.Length && data[p] == 0xFF && (data[p + 1] == 0xE0 || data[p + 1] == 0xFE))
        {
            // The big-endian length counts its own two bytes but not the marker, so the next
            // marker sits at p + len + 2. For example, FF E0 00 10 gives len 16 and moves p from 2
            // to 20.
            len = (data[p + 2] << 8) + data[p + 3];
            // A length below 2, or one that runs past the buffer, stops the skipping and leaves p
            // on that segment.
            if (len < 2 || len + 2 > data.Length - p)
                break;
            p += len + 2;
        }

        // The frame holds the SOI plus everything from p onward. A 1000-byte file with p = 20
        // gives 980 + 2 = 982 bytes.
        frame = DicomUtilities.AllocateBytes(data.Length - p + 2);
        Array.Copy(data, frame, 2);  // soi marker
        Array.Copy(data, p, frame, 2, frame.Length - 2);
        args.LossyType = "ISO_10918_1";
        j = new LossyJpegCodec(new MemoryStream(frame), null, args.DataSet.EffectivePhotometricInterpretation, new ReadBehaviours());
        // The codec has a null destination here, and only its header values (frame marker, size,
        // component count) are used below.
        j.ReadSegments(true);

        // Only baseline and extended frames are accepted unless the AllowProgressiveImport
        // registry word is nonzero. Returning false reports that the import was not done.
        if (j.FrameMarker != JpegCodec.JpegMarker.StartOfFrameBaseline &&
            j.FrameMarker != JpegCodec.JpegMarker.StartOfFrameExtended &&
            DicomGlobal.GetRegWord("AllowProgressiveImport") == 0)
        {
            Logger.LogMessage(null, LogLevel.L_WARN, "Non-standard JPEG - will be decompressed");
            return false;
        }

        args.DataSet.Add(Keyword.Rows, j.Height);
        args.DataSet.Add(Keyword.Columns, j.Width);
        // These are always 8-bit unsigned, whatever the precision of the frame.
        args.DataSet.Add(Keyword.BitsAllocated, 8);
        args.DataSet.Add(Keyword.BitsStored, 8);
        args.DataSet.Add(Keyword.HighBit, 7);
        args.DataSet.Add(Keyword.PixelRepresentation, 0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG Import");

        // One component gives MONOCHROME2. Any other count is recorded as three interleaved
        // YBR_FULL_422 samples.
        if (j.FrameComponentCount == 1)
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

        args.DataSet.SetTransferSyntax(DicomUIDs.TransferSyntaxes.JPEGBaseline);

        // do the pixel data
        if (args.ImportPixelData)
        {
            // The stripped frame, not the source bytes, becomes the single fragment, so the
            // skipped segments do not reach the data set.
            FragmentReaderBase ff = new FragmentReaderBase(DicomUIDs.TransferSyntaxes.JPEGBaseline);
            ff.AddFragmentBytes(frame);
            DicomAttribute pda = new DicomAttribute(Keyword.PixelData, args.DataSet) { pixels = ff };
            args.DataSet.Add(pda);
        }
        return true;
    }

    public override string DecompressedPhotmetricInterpretation(WelroVo.DicomDataSet ds)
    {
        // Three samples decode to RGB; anything else returns an empty string.
        if (ds[Keyword.SamplesPerPixel].Exists && Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
            return "RGB";
        return "";
    }

    public override void Decompress(WelroVo.DicomCodecs.DecompressionArguments args)
    {
        bool reconfigured = false;
        Array data = args.DestinationArray;

        // (BitsAllocated + 7) / 8 is bytes per sample: 8 gives 1, while 12 or 16 give 2. This
        // branch handles two-byte samples.
        if ((args.BitsAllocated + 7) / 8 != 1)
        {
            if (data is byte[])
            {
                // A byte destination is decoded into a ushort buffer of the same byte size, then
                // block-copied back.
                ushort[] args2 = DicomUtilities.AllocateUShorts(data.Length / 2);
                LossyJpegCodec jp = new LossyJpegCodec(args.SourceStream, args2, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                jp.ReadSegments(false);
                Buffer.BlockCopy(args2, 0, data, 0, data.Length);
            }
            else
            {
                LossyJpegCodec jp = new LossyJpegCodec(args.SourceStream, data, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
                jp.ReadSegments(false);
            }
            return;
        }

        // The codec path runs when DecompressionType is default or the data is RGB. Its result
        // says whether it produced the output.
        if (WelroVo.DicomCodecs.JpegLossy.DecompressionType == default || args.DataSet.EffectivePhotometricInterpretation == "RGB")
        {
            LossyJpegCodec jp = new LossyJpegCodec(args.SourceStream, data, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
            reconfigured = jp.ReadSegments(false);
        }

        // Otherwise the Bitmap fallback decodes the stream, treating the destination as a byte
        // array.
        if (!reconfigured)
        {
            using (Bitmap im = DicomUtilities.LoadBitmap(args.SourceStream))
            {
                DicomHelpers.CopyPixelData(im, args.DestinationArray as byte[], args.DataSet.Planes, 1, args.DataSet.Bytes, args.DataSet.Size);
            }
        }
    }

    public override void PrepareFunction(WelroVo.DicomCodecs.ModificationArguments ModificationArgs)
    {
        int min, max;
        WelroVo.DicomDataSet ds = ModificationArgs.DataSet;
        float off, mx;

        // Monochrome ranges are fitted into 0..4095. For min -1000 and max 3000, max exceeds 2047,
        // so f = min(1, 4095/4000) = 1 and offset = 2048 - 2000/2 = 1048, which maps the range to
        // 48..4048. For -5000..5000, f = 0.4095 and offset = 2048.
        if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            ds.GetMinAndMax(out off, out mx, 0f, false);
            min = (int)off;
            max = (int)mx;

            if (min < 0 || max > 4095)
            {
                if (min < -2048 || max > 2047)
                {
                    float f = Math.Min(1.0f, (4095f) / (max - min));
                    ModificationArgs.offset = 2048f - ((max + min) * f) / 2f;
                    ModificationArgs.scale = f;
                }
                else
                {
                    // Data already within -2048..2047 fits 0..4095 after a plain shift of 2048.
                    ModificationArgs.offset = 2048f;
                }
            }
            else if (ds[Keyword.PixelPaddingValue].Exists)
            {
                ModificationArgs.offset = 1E-9f;
                ModificationArgs.scale = 1f;
            }
        }
        else
        {
            // Colour input is requested as RGB and described as 8-bit, three-sample YBR_FULL_422.
            ModificationArgs.RequestedColourSpace = "RGB"; // change request
            ds.Add(Keyword.SamplesPerPixel, 3);
            ds.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
            ds.Add(Keyword.BitsAllocated, 8);
            ds.Add(Keyword.BitsStored, 8);
            ds.Add(Keyword.HighBit, 7);
            ds.Add(Keyword.PixelRepresentation, 0);
        }

        if (ModificationArgs.OutputTransferSyntax.Equals(DicomUIDs.TransferSyntaxes.JPEGExtended))
        {
            // BitsStored is rounded up to 8 or 12. For example, 10 becomes 12 with HighBit 11.
            int bits = Convert.ToInt16(ds[Keyword.BitsStored].Value) <= 8 ? 8 : 12;
            int b = bits;
            ds.Add(Keyword.BitsStored, b);
            ds.Add(Keyword.HighBit, b - 1);
            ds.Add(Keyword.PixelRepresentation, 0);
        }

        ModificationArgs.LossyDescription = "Lossy JPEG";
        ModificationArgs.LossyMethod = "ISO_10918_1";
    }

    public override void Compress(WelroVo.DicomCodecs.CompressionArguments args)
    {
        LossyJpegCodec jp;
        int q;
        Array da = args.SourceArray;
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);

        // The array is used as is when its type matches the sample size. Otherwise its bytes are
        // reinterpreted as ushorts.
        if ((bytesPerSample == 1 && da is byte[]) || (bytesPerSample == 2 && da is ushort[]))
        {
            jp = new LossyJpegCodec(da, args.DestinationStream, args.WriteBehaviour);
        }
        else
        {
            ushort[] da16 = DicomUtilities.AllocateUShorts(da.Length / 2);
            Buffer.BlockCopy(da, 0, da16, 0, da.Length);
            jp = new LossyJpegCodec(da16, args.DestinationStream, args.WriteBehaviour);
        }

        jp.LoadDataSet(args.DataSet);
        jp.Baseline = args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGBaseline;
        // Single-component mode is set only for a non-baseline syntax with one component.
        jp.SingleComponent = jp.Baseline ? false : jp.ComponentCount == 1;

        // Baseline accepts only one-byte samples, so two-byte samples raise error 512 here.
        if (bytesPerSample > 1 && jp.Baseline)
            throw new DicomException(512);

        jp.Comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

        // A quality outside 1..100 falls back to 95.
        int quality = Convert.ToInt16(args.Quality);
        if (quality <= 0 || quality > 100)
            quality = 95;

        // For example, quality 95 gives q = 10, 75 gives 50, 25 gives 200, and 1 gives 5000.
        if (quality > 50)
            q = 200 - 2 * quality;
        else
            q = 5000 / quality;
        jp.Encode(q);

        // keep the output an even length
        if ((args.DestinationStream.Length & 1L) == 1L)
            args.DestinationStream.WriteByte(0);
    }
}
