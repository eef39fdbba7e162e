/*
 * Wraps a JPEG 2000 wavelet codec for the DICOM toolkit's compressor, decompressor, importer and
 * exporter interfaces. On the writing side, PrepareFunction adjusts the data set's image
 * attributes and lossy metadata. Compress, which Export reaches for J2K and JPC output, then fills
 * per-component integer planes through FillComponentBuffers and runs a WaveletReconstructor over
 * them. On the reading side, the stream constructor and Import each build a WaveletReconstructor
 * and read its markers. Import then copies the decoder's header values into DICOM attributes and
 * stores either decoded pixels or the raw file bytes as one fragment.
 */
using System;
using System.Drawing;
using System.IO;

using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

// ReSharper disable InconsistentNaming

internal class Jpeg2000Codec : PixelDecoderBase, ICompressor, ICodecBase, IDecompressor, IImporter, IExporter
{
    public Jpeg2000Codec(Stream stream, DicomDataSet dataSet)
    {
        // Peeks at the first byte and steps the position back, so the stream must be seekable. A
        // raw JPEG 2000 codestream starts with the 0xFF of its SOC marker, while a JP2 file starts
        // with a box length whose first byte is zero. At end of stream ReadByte gives -1, which
        // casts to 255 and so is not treated as zero.
        byte firstByte = (byte)stream.ReadByte();
        stream.Position--;
        if (firstByte == 0)
        {
            // Decoding continues on whatever stream FindCodestream returns, not on the caller's
            // stream.
            stream = Jpeg2000Importer.FindCodestream(stream);
        }
        tile = new WaveletReconstructor(stream, CodecDefaults.a, dataSet);
        tile.ReadMarkers(false);
    }

    public Jpeg2000Codec()
    {
    }

    public Object Quality(String TransferSyntax, System.Collections.Generic.Dictionary<String, Object> qmap, DicomDataSet dataset)
    {
        Object value;
        // When the syntax is absent, TryGetValue leaves value null, so callers get null rather
        // than an exception. A null TransferSyntax key still throws ArgumentNullException.
        qmap.TryGetValue(TransferSyntax, out value);
        return value;
    }

    public void PrepareFunction(ModificationArguments ModificationArgs)
    {
        // Options are built from the arguments before any attribute below changes. Only their Rate
        // is used here, in the lossy description.
        Jpeg2000CompressionOptions options = WaveletReconstructor.CreateOptions(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);
        DicomDataSet dataSet = ModificationArgs.DataSet;

        // Any non-MONO input is forced to 8-bit unsigned three-sample RGB attributes, whatever its
        // original depth.
        if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO"))
        {
            ModificationArgs.RequestedColourSpace = "RGB";
            dataSet.Add(Keyword.SamplesPerPixel, 3);
            dataSet.Add(Keyword.BitsAllocated, 8);
            dataSet.Add(Keyword.BitsStored, 8);
            dataSet.Add(Keyword.HighBit, 7);
            dataSet.Add(Keyword.PixelRepresentation, 0);
        }

        if (ModificationArgs.OutputTransferSyntax.Equals(DicomUIDs.TransferSyntaxes.JPEG2000Lossy))
        {
            ModificationArgs.LossyDescription = "Irreversible JPEG 2000: Ratio ~= " + options.Rate;
            ModificationArgs.LossyMethod = "ISO_15444_1";

            // The colour-transform photometric value depends on ModificationArgs.Planes, not on
            // the SamplesPerPixel value just written. ICT is used for lossy output and RCT for
            // every other syntax.
            if (ModificationArgs.Planes == 3)
            {
                dataSet.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
            }
        }
        else if (ModificationArgs.Planes == 3)
        {
            dataSet.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
        }
    }

    public void Compress(CompressionArguments args)
    {
        var encoder = new WaveletReconstructor(args);
        FillComponentBuffers(args, encoder);

        // Finished is set only for lossy or JPIP output. It is read by the encoder, not by this
        // class.
        encoder.Finished = encoder.Options.Lossy || encoder.Options.ForJpip;

        // Export never passes JP2, so this branch runs only when Compress is called directly with
        // that syntax.
        if (args.OutputTransferSyntax == "JP2")
        {
            encoder.WriteFlag(false);
        }

        encoder.DecodeCodestream();
    }

    public Object LockObject()
    {
        // Callers that synchronise on this codec lock the instance itself.
        return this;
    }

    public ProgressiveStatus DownloadStatus(PixelRequest Request)
    {
        return ProgressiveStatus.WholeImage;
    }

    public override DecompressStatus DecompressState(PixelRequest Request)
    {
        return DecompressStatus.None;
    }

    public Int32 CalculatedFrameCount()
    {
        // Returns Int32.MaxValue on every call, without looking at any stream.
        return Int32.MaxValue;
    }

    public void Export(CompressionArguments args)
    {
        switch (args.OutputTransferSyntax)
        {
            case "J2K":
            case "JPC":
                Compress(args);
                return;

            default:
                // Any output syntax other than J2K or JPC is rejected with error 721.
                throw new DicomException((DicomDataCodec)null, 721);
        }
    }

    public Boolean Import(ImportArguments args)
    {
        WaveletReconstructor DecompressorContext;

        if (args.InputTransferSyntax == "JPP")
        {
            // JPP input goes through a JpipDecompressor over the source as a MemoryStream, and its
            // tile becomes the decoder context.
            DecompressorContext = new JpipDecompressor(args.DataSet, args.SourceStream as MemoryStream, 1).tile;
        }
        else
        {
            DecompressorContext = new WaveletReconstructor(args.SourceStream, CodecDefaults.a, args.DataSet);
            DecompressorContext.ReadMarkers(true);
        }

        args.DataSet.Add(Keyword.SamplesPerPixel, DecompressorContext.Grid.a);
        args.DataSet.Add(Keyword.Rows, DecompressorContext.Grid.m);
        args.DataSet.Add(Keyword.Columns, DecompressorContext.Grid.h);
        // Rounds the bit depth up to a whole number of bytes, so 12 bits gives (12+7)/8*8 = 16 and
        // 8 bits stays 8.
        args.DataSet.Add(Keyword.BitsAllocated, ((DecompressorContext.Grid.z(0) + 7) / 8) * 8);
        args.DataSet.Add(Keyword.BitsStored, DecompressorContext.Grid.z(0));
        args.DataSet.Add(Keyword.HighBit, DecompressorContext.Grid.z(0) - 1);
        args.DataSet.Add(Keyword.PixelRepresentation, DecompressorContext.Grid.aa(0) ? 1 : 0);
        args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");

        // Only 8-bit images get a default window, covering 0..255 with centre 128.
        if (DecompressorContext.Grid.z(0) == 8)
        {
            args.DataSet.Add(Keyword.WindowCenter, 128);
            args.DataSet.Add(Keyword.WindowWidth, 255);
        }

        if (DecompressorContext.Grid.a == 1)
        {
            args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        }
        else
        {
            // The return value of this call is discarded before RGB is recorded.
            DecompressorContext.Component.aa();
            args.DataSet.Add(Keyword.PhotometricInterpretation, "RGB");
        }

        // The decoder has already read from the source, so the stream is rewound before copying
        // all of it.
        args.SourceStream.Seek(0, SeekOrigin.Begin);
        // The buffer length is rounded up to an even count, because + binds before &. A 1001-byte
        // file gets 1002 bytes and a 1000-byte file stays at 1000. Only Length bytes are read into
        // it.
        byte[] Buffer = DicomUtilities.CreateByteArray(args.SourceStream.Length + 1 & ~1L);
        args.SourceStream.Read(Buffer, 0, (int)args.SourceStream.Length);

        // Lossy compression is recorded as "01" for every import, reversible or not.
        args.DataSet.Add(Keyword.LossyImageCompressionMethod, "ISO_15444_1");
        args.DataSet.Add(Keyword.LossyImageCompression, "01");

        // Uncompressed size divided by file size. For 1 sample, 512 rows, 512 columns and 12 bits,
        // (12+7)/8 = 2 bytes per sample gives 524288 bytes. Against a 65536-byte buffer that is a
        // ratio of 8.0.
        Single Ratio = (float)((Int64)(DecompressorContext.Grid.a * DecompressorContext.Grid.m * DecompressorContext.Grid.h) * ((DecompressorContext.Grid.z(0) + 7) / 8)) / Buffer.Length;

        args.DataSet.Add(Keyword.LossyImageCompressionRatio, Ratio);

        DicomUid SyntaxUid = DicomUid.b(DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value);

        // JPP input is fully decoded into native pixels, while other input keeps its compressed
        // bytes. When ImportPixelData is false, no PixelData is added at all.
        if (args.InputTransferSyntax == "JPP")
        {
            DecompressorContext.DecodeImage(true, new PixelRequest(PixelRequest.asl, 1.0F, RequestType.Synchronous, 1, DecompressorContext.Grid.a));
            // The sample count is the product of the two grid differences and Grid.a.
            UInt32 TotalPixels = (DecompressorContext.Grid.h - DecompressorContext.Grid.f) * (DecompressorContext.Grid.m - DecompressorContext.Grid.k) * DecompressorContext.Grid.a;

            Array Pixels;
            // Depths of 1 to 8 bits give (bits-1)/8 = 0 and a byte array. Depths of 9 to 16, such
            // as 12, give 1 and a ushort array.
            if ((DecompressorContext.Grid.z(0) - 1) / 8 == 0)
            {
                Pixels = DicomUtilities.CreateByteArray(TotalPixels);
            }
            else
            {
                Pixels = DicomUtilities.CreateUShortArray(TotalPixels);
            }

            RenderToPixels(DecompressorContext, args, Pixels, null);
            args.DataSet.Add(Keyword.PixelData, Pixels);
        }
        else if (args.ImportPixelData)
        {
            // The whole source file, padding included, becomes a single fragment under the JPEG
            // 2000 lossy transfer syntax. The data set is switched to the same syntax.
            FragmentedPixelData Fragments = new FragmentedPixelData(DicomUid.c(SyntaxUid));
            args.DataSet.SetTransferSyntax(DicomUid.c(SyntaxUid));
            Fragments.AddBytes(Buffer);
            DicomAttribute PixelData = new DicomAttribute(args.DataSet, Fragments);
            args.DataSet.Add(PixelData);
        }

        return true;
    }

    /// <summary>
    /// Converts the interleaved source samples into one Width x Height Int32 plane per component,
    /// indexed [X, Y]. Rk walks the source row by row and pixel by pixel, with components adjacent.
    /// The planes are published to codec.BlockCounts only at the end.
    /// </summary>
    internal static void FillComponentBuffers(CompressionArguments args, WaveletReconstructor codec)
    {
        // Until the end of the method, BlockCounts holds an array of null entries. That is also
        // what stays if an irreversible transform throws below.
        codec.BlockCounts = new Int32[args.Planes][][][,];
        // The mask comes from codec.BitsStored, while the DC shift below uses args.BitsStored. For
        // 12 bits the mask is 0xFFF.
        Int32 theMask = (1 << codec.BitsStored) - 1;

        Int32 Dc;
        if (args.isSigned)
        {
            Dc = 0;
        }
        else
        {
            // Unsigned samples are level-shifted to be centred on zero. For 8 bits Dc is -128, so
            // 0..255 becomes -128..127.
            Dc = -(1 << (args.BitsStored - 1));
        }

        Int32 Rk = 0;
        Int32[][][][,] Buffers = new Int32[args.Planes][][][,];
        Int32 Planes = args.Planes;
        Size Size = args.Size;
        Int32 Height = Size.Height;
        Int32 Width = Size.Width;

        for (Int32 Comp = 0; Comp < Planes; Comp++)
        {
            Buffers[Comp] = new Int32[1][][,];
            Buffers[Comp][0] = new Int32[1][,];
            Buffers[Comp][0][0] = new Int32[Width, Height];
        }

        // A byte source selects this branch. Any other source is read through as UInt16[].
        if (args.SourceArray is Byte[])
        {
            Byte[] Ibuf = args.SourceArray as Byte[];

            if (Planes == 1)
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        Buffers[0][0][0][X, Y] = Ibuf[Rk++] + Dc;
                    }
                }
            }
            else if (Planes == 3 && codec.Component.aa() == PixelMode.Enabled)
            {
                if (codec.Component.ab() == WaveletTransform.Reversible)
                {
                    for (Int32 Y = 0; Y < Height; Y++)
                    {
                        for (Int32 X = 0; X < Width; X++)
                        {
                            Int32 R = Ibuf[Rk++] + Dc;
                            Int32 G = Ibuf[Rk++] + Dc;
                            Int32 B = Ibuf[Rk++] + Dc;
                            // Reversible colour transform: Y = floor((R+2G+B)/4), U = B-G and V =
                            // R-G. C# >> on negative Int32 is arithmetic, so it floors. For R=100,
                            // G=50, B=20 it gives Y=55, U=-30 and V=50.
                            Buffers[0][0][0][X, Y] = (R + (G * 2) + B) >> 2;
                            Buffers[1][0][0][X, Y] = B - G;
                            Buffers[2][0][0][X, Y] = R - G;
                        }
                    }
                }
                else if (codec.Component.ab() == WaveletTransform.Irreversible)
                {
                    // If Component.ab() is neither value, no branch runs and the planes keep the
                    // zeros that new Int32[,] gives them.
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        for (Int32 Comp = 0; Comp < Planes; Comp++)
                        {
                            Buffers[Comp][0][0][X, Y] = Ibuf[Rk++] + Dc;
                        }
                    }
                }
            }
        }
        else if (!args.isSigned)
        {
            UInt16[] Ubuf = args.SourceArray as UInt16[];

            if (Planes == 1)
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        // Bits above the stored depth are masked off before the level shift.
                        Buffers[0][0][0][X, Y] = (Ubuf[Rk++] & theMask) + Dc;
                    }
                }
            }
            else if (Planes == 3 && codec.Component.aa() == PixelMode.Enabled)
            {
                if (codec.Component.ab() == WaveletTransform.Reversible)
                {
                    for (Int32 Y = 0; Y < Height; Y++)
                    {
                        for (Int32 X = 0; X < Width; X++)
                        {
                            Int32 R = (Ubuf[Rk++] & theMask) + Dc;
                            Int32 G = (Ubuf[Rk++] & theMask) + Dc;
                            Int32 B = (Ubuf[Rk++] & theMask) + Dc;
                            Buffers[0][0][0][X, Y] = (R + (G * 2) + B) >> 2;
                            Buffers[1][0][0][X, Y] = B - G;
                            Buffers[2][0][0][X, Y] = R - G;
                        }
                    }
                }
                else if (codec.Component.ab() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        for (Int32 Comp = 0; Comp < Planes; Comp++)
                        {
                            Buffers[Comp][0][0][X, Y] = (Ubuf[Rk++] & theMask) + Dc;
                        }
                    }
                }
            }
        }
        else
        {
            UInt16[] Sbuf = args.SourceArray as UInt16[];
            // Sign-extends the masked value. For 12 bits SignBit is 0x800, so 0xFFF becomes
            // (0xFFF^0x800)-0x800 = -1 and 0x7FF becomes 2047. No DC shift is applied, since
            // signed samples are already centred.
            Int32 SignBit = 1 << (codec.BitsStored - 1);

            if (Planes == 1)
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        Buffers[0][0][0][X, Y] = ((Sbuf[Rk++] & theMask) ^ SignBit) - SignBit;
                    }
                }
            }
            else if (Planes == 3 && codec.Component.aa() == PixelMode.Enabled)
            {
                if (codec.Component.ab() == WaveletTransform.Reversible)
                {
                    for (Int32 Y = 0; Y < Height; Y++)
                    {
                        for (Int32 X = 0; X < Width; X++)
                        {
                            // The signed reversible colour branch masks and sign-extends the
                            // samples, like the single-plane and per-component signed
                            // branches.
                            Int32 R = ((Sbuf[Rk++] & theMask) ^ SignBit) - SignBit;
                            Int32 G = ((Sbuf[Rk++] & theMask) ^ SignBit) - SignBit;
                            Int32 B = ((Sbuf[Rk++] & theMask) ^ SignBit) - SignBit;
                            Buffers[0][0][0][X, Y] = (R + (G * 2) + B) >> 2;
                            Buffers[1][0][0][X, Y] = B - G;
                            Buffers[2][0][0][X, Y] = R - G;
                        }
                    }
                }
                else if (codec.Component.ab() == WaveletTransform.Irreversible)
                {
                    throw new NotImplementedException("Irreversible tramsform not yet implemented");
                }
            }
            else
            {
                for (Int32 Y = 0; Y < Height; Y++)
                {
                    for (Int32 X = 0; X < Width; X++)
                    {
                        for (Int32 Comp = 0; Comp < Planes; Comp++)
                        {
                            Buffers[Comp][0][0][X, Y] = ((Sbuf[Rk++] & theMask) ^ SignBit) - SignBit;
                        }
                    }
                }
            }
        }

        // Replaces the placeholder array only after every plane is filled.
        codec.BlockCounts = Buffers;
    }

    internal override Boolean HasPendingData()
    {
        // Always reports no pending data.
        return false;
    }
}

// ReSharper restore InconsistentNaming
