/*
 * Converts between standalone JPEG files, DICOM datasets and JPEG-compressed pixel data. Import
 * removes leading APP0, APP1 and comment segments from a JPEG stream and reads its frame header.
 * It then fills the image attributes and can store the stripped stream as pixel data.
 * PrepareFunction sets the output attributes and offset and scale before Compress passes pixels to
 * JpegImage. Decompress also uses JpegImage, falling back to a Bitmap load for 8-bit data. The
 * private helpers detect a JFIF header and convert interleaved YCbCr bytes to RGB in place.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

class JpegCodec2: SimpleCodec, IImporter {
    readonly string transferSyntax;
    public JpegCodec2(string ts) : base(0, true) {
        transferSyntax = ts;
    }
    public JpegCodec2() : base(0, true) {
    }
    public override int MaximumBits {
        get {
            // The parameterless constructor leaves transferSyntax null, so only the extended
            // syntax reports 16; every other case, including null, reports 8.
            if (transferSyntax == DicomUIDs.TransferSyntaxes.JPEGExtended) return 16;
            return 8;
        }
    }
    public bool Import(ImportArguments args) {
        // The whole source is read into memory from its start, whatever position the caller left
        // it at.
        args.SourceStream.Position = 0;
        byte[] rawinput = DicomHelpers.CreateByteArray(args.SourceStream.Length);
        args.SourceStream.Read(rawinput, 0, (int)args.SourceStream.Length);

        // Scanning begins after the two-byte start-of-image marker. A segment's big-endian length
        // counts its own two length bytes but not the marker, hence the +2. An APP0 at offset 2
        // with length 16 moves position to 20.
        int position = 2;
        while (position + 3 < rawinput.Length &&
               rawinput[position] == 0xFF &&
               (rawinput[position + 1] == 0xE0 || rawinput[position + 1] == 0xFE || rawinput[position + 1] == 0xE1)) {
            int segmentLength = (rawinput[position + 2] << 8) + rawinput[position + 3];
            position += segmentLength + 2;
        }

        // Inputs shorter than two bytes are rejected, as are inputs whose segment lengths run past
        // the end.
        if (rawinput.Length < 2 || position > rawinput.Length)
            return false;

        // Inserting 2 bytes at the start of the JPEG array, this simulates a DICOM
        // pixel data element, that makes it easier to workout the image information

        int remaining = rawinput.Length - position + 2;
        // The two start-of-image bytes plus everything from position onward: a 1000-byte input
        // with position 20 gives 982.
        byte[] jp = DicomHelpers.CreateByteArray(remaining);
        Array.Copy(rawinput, jp, 2);
        Array.Copy(rawinput, position, jp, 2, remaining - 2);

        args.LossyType = "ISO_10918_1";

        // Get the JPEG information

        var jd = new JpegImage(new MemoryStream(jp), null, args.DataSet.EffectivePhotometricInterpretation, new ReadBehaviours());
        // After this read, the code takes the frame type, size, plane count and colour space from
        // jd's fields.
        jd.ReadNextMarker(true);

        // Baseline and progressive frames are accepted, and a nonzero AllowProgressiveImport
        // registry word accepts any other frame type too. Rejected frames reach the warning and
        // return false.
        if ((jd.currentMarker == JpegCodec.JpegMarker.Baseline) ||
            (jd.currentMarker == JpegCodec.JpegMarker.Progressive) ||
            (DicomGlobal.GetRegWord("AllowProgressiveImport") != 0)
           ) {
            args.DataSet.Add(Keyword.Rows, jd.imageHeight);
            args.DataSet.Add(Keyword.Columns, jd.imageWidth);
            args.DataSet.Add(Keyword.BitsAllocated, 8);
            args.DataSet.Add(Keyword.BitsStored, 8);
            args.DataSet.Add(Keyword.HighBit, 7);
            args.DataSet.Add(Keyword.PixelRepresentation, 0);
            args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG Import");

            if (jd.planeCount == 1) {
                args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                args.DataSet.Add(Keyword.SamplesPerPixel, 1);
            } else {
                // Three-plane images take the decoder's colour space, or YBR_FULL_422 when it
                // reports none, with interleaved samples.
                args.DataSet.Add(Keyword.PhotometricInterpretation, string.IsNullOrEmpty(jd.colorSpace) ? "YBR_FULL_422" : jd.colorSpace);
                args.DataSet.Add(Keyword.SamplesPerPixel, 3);
                args.DataSet.SetPlanarConfiguration(0);
            }

            args.DataSet.SetTransferSyntax(DicomUIDs.TransferSyntaxes.JPEGBaseline);

            if (args.ImportPixelData) {
                var pixda = new FragmentReaderBase(DicomUIDs.TransferSyntaxes.JPEGBaseline);
                // The stripped stream, without the skipped segments, becomes the only fragment of
                // the pixel data.
                pixda.AddFragmentBytes(jp);

                var pa = new DicomAttribute(Keyword.PixelData, args.DataSet) { pixels = pixda };
                args.DataSet.Add(pa);
            }
            return true;
        }
        Logger.LogMessage(null, LogLevel.L_WARN, "Non-standard JPEG - will be decompressed");
        return false;
    }
    public override string DecompressedPhotmetricInterpretation(DicomDataSet parent) {
        // Returns RGB only when SamplesPerPixel exists and equals 3. An absent attribute or any
        // other count gives an empty string.
        if (parent[Keyword.SamplesPerPixel].Exists) {
            switch (Convert.ToInt32(parent[Keyword.SamplesPerPixel].Value)) {
            case 3: return "RGB";
            }
        }
        return "";
    }
    public override void Decompress(DecompressionArguments args) {
        var Destination = args.DestinationArray;

        // BitsAllocated from 1 to 8 takes this one-byte path.
        if ((args.BitsAllocated + 7) / 8 == 1) {
            bool decoded = false;
            // For 3-plane RGB data with a JFIF header, the decoded bytes are converted from YCbCr
            // afterwards. IsJfif restores the stream position, so the decoder still starts at the
            // header.
            if (JpegLossy.DecompressionType == 0 || args.DataSet.EffectivePhotometricInterpretation == "RGB") {
                var t = false;
                if (args.DataSet.EffectivePhotometricInterpretation == "RGB" && args.DataSet.Planes == 3) t = IsJfif(args.SourceStream);
                decoded = new JpegImage(args.SourceStream, Destination, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour).ReadNextMarker(false);
                if (decoded && t && Destination is byte[] rgb) YbrToRgb(rgb);
            }
            // When the built-in decoder was skipped or returned false, System.Drawing decodes the
            // stream instead.
            if (!decoded) {
                using (Bitmap bmp = DicomHelpers.LoadBitmap(args.SourceStream)) {
                    DicomHelpers.CopyPixelData(bmp, args.DestinationArray as byte[], args.DataSet.Planes, 1, args.DataSet.Bytes, args.DataSet.Size);
                }
            }
            return;
        }

        // A byte destination for wider samples is filled by decoding into ushort words of half its
        // length, then copying the raw bytes across.
        if (Destination is byte[]) {
            ushort[] output = DicomHelpers.CreateUShortArray(Destination.Length / 2);
            var ip = new JpegImage(args.SourceStream, output, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
            ip.ReadNextMarker(false);

            System.Buffer.BlockCopy(output, 0, Destination, 0, Destination.Length);
        } else {
            var ip = new JpegImage(args.SourceStream, Destination, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
            ip.ReadNextMarker(false);
        }
    }
    public override void PrepareFunction(ModificationArguments ModificationArgs) {
        DicomDataSet D = ModificationArgs.DataSet;
        if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO")) {
            ModificationArgs.RequestedColourSpace = "RGB";
            D.Add(Keyword.SamplesPerPixel, 3);
            D.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
            D.Add(Keyword.BitsAllocated, 8);
            D.Add(Keyword.BitsStored, 8);
            D.Add(Keyword.HighBit, 7);
            D.Add(Keyword.PixelRepresentation, 0);
        } else {
            int minimal, maximal;
            float Min = 0, Max = 0;
            D.GetMinAndMax(out Min, out Max, 0, false);
            minimal = (int)Min; maximal = (int)Max;

            // A monochrome range inside -2048..2047 gets offset 2048, so -1000..1500 becomes
            // 1048..3548. A wider range is scaled by at most 1 to fit 4095. Its offset places the
            // scaled midpoint at 2048: min -3000 and max 5000 give Factor about 0.512 and Offset
            // about 1536. Data already within 0..4095 changes only when a pixel padding value
            // exists.
            if (minimal < 0 || maximal > 4095) {
                if (minimal < -2048 || maximal > 2047) {
                    float Factor = Math.Min(1, 4095f / (maximal - minimal));
                    ModificationArgs.Offset = 2048 - (maximal + minimal) * Factor / 2;
                    ModificationArgs.Scale = Factor;
                } else
                    ModificationArgs.Offset = 2048;
            } else if (D[Keyword.PixelPaddingValue].Exists) {
                ModificationArgs.Offset = 0.000000001f;
                ModificationArgs.Scale = 1;
            }
        }

        if (ModificationArgs.OutputTransferSyntax.Equals(DicomUIDs.TransferSyntaxes.JPEGExtended)) {
            // When BitsStored exceeds 8 the extended syntax stores 12 bits, otherwise 8, always
            // unsigned with HighBit one below.
            int bitsStored = Convert.ToInt16(D[Keyword.BitsStored].Value) > 8 ? 12 : 8;
            D.Add(Keyword.BitsStored, bitsStored);
            D.Add(Keyword.HighBit, bitsStored - 1);
            D.Add(Keyword.PixelRepresentation, 0);
        }

        ModificationArgs.LossyDescription = "Lossy JPEG";
        ModificationArgs.LossyMethod = "ISO_10918_1";
    }
    public override void Compress(CompressionArguments args) {
        Array input = args.SourceArray;
        int BytesAllocated = (args.BitsAllocated + 7) / 8;

        JpegImage jpeg;
        // An array whose element type matches BytesAllocated is passed as is. Otherwise its bytes
        // become ushort words: 1000 bytes give 500 words.
        if ((BytesAllocated == 1 && input is byte[]) || (BytesAllocated == 2 && input is ushort[])) {
            jpeg = new JpegImage(input, args.DestinationStream, args.WriteBehaviour);
        } else {
            ushort[] words = DicomHelpers.CreateUShortArray(input.Length / 2);
            System.Buffer.BlockCopy(input, 0, words, 0, input.Length);
            jpeg = new JpegImage(words, args.DestinationStream, args.WriteBehaviour);
        }

        jpeg.LoadFromDataSet(args.DataSet);
        jpeg.isBaseline = args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGBaseline;
        // Extended monochrome is set only for non-baseline output with one component.
        jpeg.extendedMonochrome = jpeg.isBaseline ? false : jpeg.componentCount == 1;

        // Baseline output takes only one-byte samples, so wider data raises error 512.
        if (BytesAllocated > 1 && jpeg.isBaseline) {
            throw new DicomException(512);
        }

        jpeg.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

        // Quality outside 1..100 falls back to 95. Above 50 the scale is 200 minus twice the
        // quality, so 95 gives 10. At 50 or below it is 5000 divided by quality, so 25 gives 200.
        int quality = Convert.ToInt16(args.Quality);
        if (quality <= 0 || quality > 100) {
            quality = 95;
        }

        jpeg.SetQuality(quality > 50 ? 200 - (quality * 2) : 5000 / quality);

        // An odd-length result is padded with one zero byte so the encoded value has even length.
        if ((args.DestinationStream.Length & 1) == 1) // i.e. Not even 
            args.DestinationStream.WriteByte(0);
    }

    private static bool IsJfif(Stream stream) {
        // The finally block restores the starting position, so the check never moves the stream,
        // even after a short read.
        long position = stream.Position;
        try {
            byte[] header = new byte[11];
            if (stream.Read(header, 0, 11) < 11) return false;
            // Bytes 0-3 must be the start-of-image and APP0 markers. The segment length in bytes
            // 4-5 is not checked. Bytes 6-10 must be JFIF followed by a zero byte.
            return header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF && header[3] == 0xE0 &&
                   header[6] == 'J' && header[7] == 'F' && header[8] == 'I' && header[9] == 'F' && header[10] == 0;
        } finally {
            stream.Position = position;
        }
    }

    private static void YbrToRgb(byte[] pixels) {
        // Any one or two bytes after the last full triple are left unchanged.
        int limit = pixels.Length - pixels.Length % 3;
        for (int i = 0; i < limit; i += 3) {
            byte y = pixels[i];
            int cb = pixels[i + 1] - 128;
            int cr = pixels[i + 2] - 128;
            // Coefficients are fixed-point with 16 fractional bits, and multiplication and
            // addition bind tighter than the shift. For Y 100, Cb 128, Cr 228 (cr 100), r = 100 +
            // 140 = 240, g = 100 - 71 = 29 and b = 100. Each result is clamped to 0..255.
            int r = y + (91881 * cr >> 16);
            int g = y - (22554 * cb + 46802 * cr >> 16);
            int b = y + (116130 * cb >> 16);
            pixels[i] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
            pixels[i + 1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
            pixels[i + 2] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
        }
    }
}
