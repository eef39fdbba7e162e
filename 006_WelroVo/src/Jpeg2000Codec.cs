/*
 * Connects JPEG 2000 data with DICOM datasets: it wraps a code stream in a ByteStream for
 * decoding, adjusts dataset attributes and loads integer planes before compression, and imports
 * JPEG 2000 files into a dataset. Compress relies on FillComponents to place the samples in the
 * ByteStream's q field before calling @as(). Export accepts only the J2K and JPC output names and
 * passes them on to Compress. Import copies values from a ByteStream built on the source into
 * image attributes. It then either decodes the pixels (JPP input) or stores the whole file as one
 * encapsulated fragment.
 */
using System;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using WelroVo;

/// <summary>
/// As a decompressor it reports that it cannot decode, that progress is always the whole image, and
/// that there is no decompress state.
/// </summary>
internal class Jpeg2000Codec : PixelDecompressor, ICompressor, ICodecBase, IDecompressor, IImporter, IExporter
{
    /// <summary>
    /// Reads one byte and steps back so the ByteStream sees the stream from its starting position,
    /// which requires a seekable stream; a leading zero byte routes the stream through
    /// Jpeg2000Importer.FindCodestream first.
    /// </summary>
    public Jpeg2000Codec(Stream stream, DicomDataSet dataset)
    {
        byte b = (byte)stream.ReadByte();
        stream.Position--;
        if (b == 0)
            stream = Jpeg2000Importer.FindCodestream(stream);

        this.pixelSource = new ByteStream(stream, ErrorLevel.a, dataset);
        this.pixelSource.y(false);
    }

    /// <summary>
    /// Leaves pixelSource unassigned; Compress, Export and Import each build their own ByteStream,
    /// so they do not use it.
    /// </summary>
    public Jpeg2000Codec()
    {

    }

    /// <summary>
    /// A missing key returns null, because TryGetValue sets the out value to the default on a miss;
    /// dataset is not consulted.
    /// </summary>
    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
    {
        object res;
        qmap.TryGetValue(TransferSyntax, out res);
        return res;
    }

    /// <summary>
    /// Rewrites the dataset to describe what the encoder will produce; cmp is used here only for
    /// its Rate in the lossy description.
    /// </summary>
    public void PrepareFunction(ModificationArguments ModificationArgs)
    {
        Jpeg2000CompressionOptions cmp = ByteStream.v(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);

        DicomDataSet ds = ModificationArgs.DataSet;
        // Any interpretation not starting with MONO is described as 8-bit unsigned three-sample
        // RGB, whatever the input depth.
        if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            ModificationArgs.RequestedColourSpace = "RGB";
            ds.Add(Keyword.SamplesPerPixel, 3);
            ds.Add(Keyword.BitsAllocated, 8);
            ds.Add(Keyword.BitsStored, 8);
            ds.Add(Keyword.HighBit, 7);
            ds.Add(Keyword.PixelRepresentation, 0);
        }
        // Only this UID records a lossy description and method, e.g. Rate 10 gives "Irreversible
        // JPEG 2000: Ratio ~= 10"; three planes become YBR_ICT here and YBR_RCT otherwise.
        if (ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.91"))
        {
            ModificationArgs.LossyDescription = "Irreversible JPEG 2000: Ratio ~= " + cmp.Rate;
            ModificationArgs.LossyMethod = "ISO_15444_1";
            if (ModificationArgs.Planes == 3)
                ds.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
        }
        else
        {
            if (ModificationArgs.Planes == 3)
                ds.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
        }
    }

    public void Compress(CompressionArguments args)
    {
        ByteStream fdu;
        fdu = new ByteStream(args);
        FillComponents(args, fdu);
        fdu.ayu = fdu.d.Lossy || fdu.d.ForJpip;
        if (args.OutputTransferSyntax == "JP2")
        {
            fdu.z(false);
        }
        fdu.@as();
    }

    public object LockObject()
    {
        return this;
    }

    public ProgressiveStatus DownloadStatus(PixelRequest Request)
    {
        return ProgressiveStatus.WholeImage;
    }

    internal override bool CanDecode()
    {
        return false;
    }

    public override DecompressStatus DecompressState(PixelRequest Request)
    {
        return DecompressStatus.None;
    }

    public int CalculatedFrameCount()
    {
        return int.MaxValue;
    }

    /// <summary>
    /// Every other output name throws DicomException 721, including JP2, even though Compress
    /// itself handles JP2.
    /// </summary>
    public void Export(CompressionArguments args)
    {
        switch (args.OutputTransferSyntax)
        {
            case "J2K":
            case "JPC":
                this.Compress(args);
                break;
            default:
                throw new DicomException((FragmentedValueCodec)null, 721);
        }
    }

    public bool Import(ImportArguments args)
    {
        byte[] bytes;
        uint n;
        Array pixels;
        EncapsulatedPixelReader ms;
        DicomAttribute attr;
        ByteStream source = null;
        // JPP input is handed to JpipDecompressor; the as cast passes null for any source that is
        // not a MemoryStream.
        if (args.InputTransferSyntax == "JPP")
        {
            source = new JpipDecompressor(args.DataSet, args.SourceStream as MemoryStream, 1).pixelSource;
        }
        else
        {
            source = new ByteStream(args.SourceStream, ErrorLevel.a, args.DataSet);
            source.y(true);
        }
        args.DataSet.Add(Keyword.SamplesPerPixel, source.e.a);
        args.DataSet.Add(Keyword.Rows, source.e.m);
        args.DataSet.Add(Keyword.Columns, source.e.h);
        // Rounds the precision up to whole bytes: 12 bits gives (12 + 7) / 8 * 8 = 16, and 8 bits
        // stays 8.
        args.DataSet.Add(Keyword.BitsAllocated, ((source.e.z(0) + 7) / 8) * 8);
        args.DataSet.Add(Keyword.BitsStored, source.e.z(0));
        args.DataSet.Add(Keyword.HighBit, source.e.z(0) - 1);
        args.DataSet.Add(Keyword.PixelRepresentation, source.e.aa(0) ? 1 : 0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");
        // Only 8-bit data gets a default window, centre 128 and width 255.
        if (source.e.z(0) == 8)
        {
            args.DataSet.Add(Keyword.WindowCenter, 128);
            args.DataSet.Add(Keyword.WindowWidth, 255);
        }
        if (source.e.a == 1)
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        }
        else
        {
            PlanarMode dr = source.f.aa();
            args.DataSet.Add(Keyword.PhotometricInterpretation, "RGB");
        }

        // Rewinds so the copy below starts at the first byte, whatever position reading left
        // behind.
        args.SourceStream.Seek(0, SeekOrigin.Begin);

        // The buffer size is rounded up to an even count, as DICOM values need even lengths: 1001
        // bytes gives 1002 and 1000 stays 1000; only Length bytes are read into it.
        bytes = ImageUtilities.NewByteArray(args.SourceStream.Length + 1 & ~((long)1));
        args.SourceStream.Read(bytes, 0, (int)args.SourceStream.Length);

        // Import always marks the image as lossy with method ISO_15444_1, whatever the stream's
        // own coding.
        args.DataSet.Add(Keyword.LossyImageCompressionMethod, "ISO_15444_1");
        args.DataSet.Add(Keyword.LossyImageCompression, "01");
        // The ratio is uncompressed bytes over the padded file size: 3 samples of 512 by 512 at 8
        // bits is 786432 bytes, so a 78644-byte buffer gives about 10.
        float ratio = (float)((long)(source.e.a * source.e.m * source.e.h) * ((source.e.z(0) + 7) / 8)) / bytes.Length;

        args.DataSet.Add(Keyword.LossyImageCompressionRatio, ratio);
        DicomUid uid = DicomUid.b(WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value);
        if (args.InputTransferSyntax == "JPP")
        {
            // JPP input is decoded immediately into native pixel data, requesting the unit bounds
            // at scale 1 for all source.e.a components.
            source.w(true, new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, source.e.a));
            // The sample count uses the same h, m and a fields that gave Columns, Rows and
            // SamplesPerPixel, less the f and k fields.
            n = (uint)((source.e.h - source.e.f) * (source.e.m - source.e.k) * source.e.a);
            // (bits - 1) / 8 is 0 for 1 to 8 bits, which selects bytes; 9 to 16 bits gives 1,
            // which selects ushorts.
            if ((source.e.z(0) - 1) / 8 == 0)
                pixels = ImageUtilities.NewByteArray(n);
            else
                pixels = ImageUtilities.NewUShortArray(n);
            this.WriteComponents(source, args, pixels, null);
            args.DataSet.Add(Keyword.PixelData, pixels);
        }
        else if (args.ImportPixelData)
        {
            ms = new EncapsulatedPixelReader(DicomUid.c(uid));
            args.DataSet.SetTransferSyntax(DicomUid.c(uid));
            ms.AppendFragment(bytes);
            attr = new DicomAttribute(args.DataSet, ms);
            args.DataSet.Add(attr);
        }

        return true;
    }

    /// <summary>
    /// Splits interleaved samples into one int[width, height] array per plane, indexed [column,
    /// row], and stores them in target.q. Samples are read in order, with planes interleaved within
    /// each pixel, so SourceArray needs at least width * height * planes values.
    /// </summary>
    internal static void FillComponents(CompressionArguments args, ByteStream target)
    {
        int i = 0;
        target.q = new int[args.Planes][][][,];
        // Keeps the low ayv bits, e.g. 12 gives 0xFFF.
        int mask = (1 << target.ayv) - 1;
        // Centres unsigned data on zero: BitsStored 8 gives -128, so 0 maps to -128 and 255 to
        // 127; signed data gets no offset.
        int offset = args.isSigned ? 0 : -(1 << (args.BitsStored - 1));

        int[][][][,] anInt = new int[args.Planes][][][,];
        int planes = args.Planes;
        Size s = args.Size;
        int height = s.Height;
        int width = s.Width;
        for (int n6 = 0; n6 < planes; n6++)
        {
            anInt[n6] = new int[1][][,];
            anInt[n6][0] = new int[1][,];
            anInt[n6][0][0] = new int[width, height];
        }

        bool colourTransform;

        // Byte samples are not masked; only the offset is added.
        if (args.SourceArray is byte[])
        {
            byte[] bids = (byte[])args.SourceArray;

            if (planes == 1)
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        anInt[0][0][0][c, r] = bids[i++] + offset;
                    }
                }
            }
            else if (colourTransform = (planes == 3 && target.f.aa() == PlanarMode.Planar))
            {
                // With three planar planes and the reversible setting, RGB is replaced by the
                // reversible colour transform; after the offset, red 72, green -28 and blue -78
                // give (-56 + 72 - 78) >> 2 = -16 (the shift floors), then -50 and 100.
                if (target.f.ab() == WaveletTransform.Reversible)
                {
                    for (int r = 0; r < height; r++)
                    {
                        for (int c = 0; c < width; c++)
                        {
                            int red = bids[i++] + offset;
                            int green = bids[i++] + offset;
                            int blue = bids[i++] + offset;
                            anInt[0][0][0][c, r] = (2 * green + red + blue) >> 2;
                            anInt[1][0][0][c, r] = blue - green;
                            anInt[2][0][0][c, r] = red - green;
                        }
                    }
                }
                else if (target.f.ab() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                // Other plane counts, and three non-planar planes, copy each sample into its own
                // plane with only the offset applied.
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        for (int n6 = 0; n6 < planes; n6++)
                        {
                            anInt[n6][0][0][c, r] = bids[i++] + offset;
                        }
                    }
                }
            }
        }
        else if (args.isSigned)
        {
            ushort[] sids = args.SourceArray as ushort[];
            // isncap is the sign bit for ayv bits, and the XOR then subtract sign-extends: with 12
            // bits, 0xFFF becomes 0x7FF - 0x800 = -1, while 0x7FF stays 2047.
            int isncap = 1 << (target.ayv - 1);

            if (planes == 1)
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        anInt[0][0][0][c, r] = ((sids[i++] & mask) ^ isncap) - isncap;
                    }
                }
            }
            else if (colourTransform = (planes == 3 && target.f.aa() == PlanarMode.Planar))
            {
                if (target.f.ab() == WaveletTransform.Reversible)
                {
                    for (int r = 0; r < height; r++)
                    {
                        for (int c = 0; c < width; c++)
                        {
                            int red = sids[i++] & mask;
                            int green = sids[i++] & mask;
                            int blue = sids[i++] & mask;
                            anInt[0][0][0][c, r] = (2 * green + red + blue) >> 2;
                            anInt[1][0][0][c, r] = blue - green;
                            anInt[2][0][0][c, r] = red - green;
                        }
                    }
                }
                else if (target.f.ab() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        for (int n6 = 0; n6 < planes; n6++)
                        {
                            anInt[n6][0][0][c, r] = ((sids[i++] & mask) ^ isncap) - isncap;
                        }
                    }
                }
            }
        }
        else
        {
            // Bits above ayv are dropped before the BitsStored offset: with 12 bits, 0xF123
            // becomes 0x123, then 291 - 2048 = -1757.
            ushort[] sids = args.SourceArray as ushort[];

            if (planes == 1)
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        anInt[0][0][0][c, r] = (sids[i++] & mask) + offset;
                    }
                }
            }
            else if (colourTransform = (planes == 3 && target.f.aa() == PlanarMode.Planar))
            {
                if (target.f.ab() == WaveletTransform.Reversible)
                {
                    for (int r = 0; r < height; r++)
                    {
                        for (int c = 0; c < width; c++)
                        {
                            int red = (sids[i++] & mask) + offset;
                            int green = (sids[i++] & mask) + offset;
                            int blue = (sids[i++] & mask) + offset;
                            anInt[0][0][0][c, r] = (2 * green + red + blue) >> 2;
                            anInt[1][0][0][c, r] = blue - green;
                            anInt[2][0][0][c, r] = red - green;
                        }
                    }
                }
                else if (target.f.ab() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        for (int n6 = 0; n6 < planes; n6++)
                        {
                            anInt[n6][0][0][c, r] = (sids[i++] & mask) + offset;
                        }
                    }
                }
            }
        }

        // Replaces the empty array assigned at the start with the filled planes.
        target.q = anInt;
    }
}
