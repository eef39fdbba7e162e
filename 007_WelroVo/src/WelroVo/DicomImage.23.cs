/*
 * Encodes the image's pixels into byte arrays, streams or files, and imports pixels from a
 * System.Drawing image. Every string-format export goes through WriteEncoded. It maps format
 * aliases, copies stored MPEG fragments through unchanged when their transfer syntax already
 * matches, and otherwise tries a registered exporter, then a registered compressor fed an 8-bit
 * rendered copy, and lastly GDI+ encoding. Import sets the image attributes first, then uses a
 * registered importer or a raw pixel copy, and records lossy compression at the end.
 */
using System.IO;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
namespace WelroVo;

public partial class DicomImage : IDisposable
{
    /// <summary>
    /// Export the pixel data as a series of bytes using the specified image format and quality.
    /// </summary>
    /// <param name="Format">The output image format</param>
    /// <param name="Quality">The desired image quality</param> /// <returns>A byte array containing the image data</returns>
    public byte[] Export(string Format, object Quality)
    {
        byte[] B;
        // ToArray copies the buffered bytes out, so disposing the stream afterwards leaves B
        // intact.
        using (var objStream = new MemoryStream())
        {
            WriteEncoded(Format, Quality, objStream);
            B = objStream.ToArray();
        }
        return B;
    }
    /// <summary>
    /// Exports the specified pixel data to the specified stream using the specified format and quality.
    /// </summary>
    /// <param name="Stream">The stream to export to</param>
    /// <param name="Format">The output image format</param>
    /// <param name="Quality">The desired image quality</param>
    public void Export(Stream Stream, string Format, object Quality)
    {
        WriteEncoded(Format, Quality, Stream);
    }
    private void WriteEncoded(string Format, object Quality, Stream S)
    {
        // Uppercasing and trimming leading dots lets ".mp4" and "mp4" map alike; unknown names
        // pass through uppercased, e.g. ".png" becomes "PNG".
        var X = Format.ToUpper().TrimStart('.') switch
        {
            "MPEG" or "MPG" => "VIDEO/MPEG/MPEG2VIDEO",
            "MP4" => "VIDEO/MP4/MPEG4",
            "AVI" => "VIDEO/AVI/MPEG4",
            var other => other
        };
        // When the stored transfer syntax already matches the requested video format, the first
        // frame stream of the fragment codec is copied to S as-is, with no re-encoding.
        if ((X == "VIDEO/MPEG/MPEG2VIDEO" && DicomUtilities.IsMpeg2Syntax(DataSet.OriginalTS))
            || (X == "VIDEO/MP4/MPEG4" && DicomUtilities.IsMpeg4Syntax(DataSet.OriginalTS) && DataSet.Pixels is FragmentCodec))
        {
            DicomUtilities.CopyStream((DataSet.Pixels as FragmentCodec).OpenFrameStream(1, DataSet), S);
            return;
        }
        // An exporter gets this image itself and a null pixel buffer, unlike the compressor path
        // below, which renders first.
        IExporter Xp = CodecGlobal.GetExporter(X, false);
        if (Xp != null)
        {
            var CA = new CompressionArguments(this, null, S, X, Quality, new WriteBehaviours());
            Xp.Export(CA);
            return;
        }
        ICompressor Xc = CodecGlobal.GetCompressor(CodecOperation.Export, X, false);
        if (Xc != null)
        {
            // Three samples per pixel when an overlay can be rendered in colour, otherwise one
            // greyscale sample.
            var samples = CanRenderOverlay(true) ? 3 : 1;
            // Renders the current Frame into a new 8-bit image whose rectangle runs from the
            // origin to the display size.
            var I = PrinterImage(8, samples, true, 1f, new Rectangle(new Point(0, 0), DisplaySize(CreateScrollMatrix(true))), true, Frame, 0);
            // Frame 1 of the rendered image supplies the pixel buffer handed to the compressor.
            var B = I.DataSet.Pixels.ReadSignedFrame(1, DataSet, null, true).x();
            var CA = new CompressionArguments(I, B, S, X, Quality, new WriteBehaviours());
            Xc.Compress(CA);
            return;
        }
        // An int Quality goes through the ImageFormat overload, which sets Encoder.Quality. Any
        // other value, null included, saves the bitmap with GDI+ defaults.
        if (Quality is int)
            Export(S, DicomUtilities.GetImageFormat(X), (int)Quality);
        else
            Bitmap().Save(S, DicomUtilities.GetImageFormat(X));
    }

    /// <summary>
    /// Exports the image to a bitmap and saves the result to a file.
    /// </summary>
    /// <param name="Filename">The filename.</param>
    /// <param name="Format">The format.</param>
    /// <param name="Quality">The quality.</param>
    public void Export(string Filename, ImageFormat Format, Int32 Quality)
    {
        // The parameterless EncoderParameters holds a one-slot Param array, so index 0 is the only
        // slot.
        var EP = new EncoderParameters();
        EP.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
        // FindEncoder returns null when no installed encoder matches the format.
        Bitmap().Save(Filename, FindEncoder(Format), EP);
    }

    /// <summary>
    /// Exports the bitmap image to a stream.
    /// </summary>
    /// <param name="Stream">The stream.</param>
    /// <param name="Format">The format.</param>
    /// <param name="Quality">The quality.</param>
    public void Export(Stream Stream, ImageFormat Format, Int32 Quality)
    {
        var EP = new EncoderParameters();
        EP.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
        Bitmap().Save(Stream, FindEncoder(Format), EP);
    }

    /// <summary>
    /// Linear scan of the installed GDI+ encoders. It returns the first whose FormatID equals the
    /// format's Guid, or null.
    /// </summary>
    private static ImageCodecInfo FindEncoder(ImageFormat format)
    {
        var Encoders = ImageCodecInfo.GetImageEncoders();
        for (var J = 0; J < Encoders.Length; ++J)
        {
            if (Encoders[J].FormatID.Equals(format.Guid))
            {
                return Encoders[J];
            }
        }
        return null;
    }

    /// <summary>
    /// Exports the pixel data to a file.
    /// If no format is given, it is inferred from the extension of the file name.
    /// </summary>
    /// <param name="FileName">Name of the file.</param>
    /// <param name="Format">The output format.</param>
    /// <param name="Quality">The quality.</param>
    public void Export(string FileName, string Format = null, object Quality = null)
    {
        // E.g. "scan.jpg" gives ".jpg", which WriteEncoded trims and uppercases to "JPG".
        if (string.IsNullOrEmpty(Format))
        {
            Format = Path.GetExtension(FileName);
        }
        // FileMode.Create replaces any existing file of that name.
        using (var F = new FileStream(FileName, FileMode.Create))
        {
            WriteEncoded(Format, Quality, F);
        }
    }

    /// <summary>
    /// Imports the pixel data of the specified image.
    /// </summary>
    /// <param name="Image">The image to import.</param>
    public void Import(Image Image)
    {
        // Only the first frame dimension is used, and the frame count comes from it.
        var Dimension = new FrameDimension(Image.FrameDimensionsList[0]);
        var FrameCount = Image.GetFrameCount(Dimension);
        // 48bpp RGB and 64bpp ARGB sources import at 16 bits; every other pixel format imports at
        // 8.
        var Bits = Image.PixelFormat == PixelFormat.Format48bppRgb || Image.PixelFormat == PixelFormat.Format64bppArgb ? 16 : 8;
        // Attributes must be set before conversion, because the copy helpers size their buffers
        // from DataSet.ExpandedFrameLength, Bytes and Size.
        DataSet.AddImageAttributes(Image.Width, Image.Height, FrameCount, Bits);
        var LossyType = "";
        long Length = 0;
        var Imported = false;
        lock (DicomUtilities.GetGdiLock())
        {
            // The importer is looked up by the uppercased string form of the image's raw format
            // Guid.
            var Importer = CodecGlobal.GetImporter(Image.RawFormat.Guid.ToString().ToUpper(), false);
            if (Importer != null)
            {
                // The image is re-encoded as JPEG in memory, and that stream's length is later
                // recorded as the compressed length.
                var JpegStream = new MemoryStream();
                Image.Save(JpegStream, ImageFormat.Jpeg);
                var Arguments = new ImportArguments(DataSet, JpegStream, Image, Image.RawFormat.Guid.ToString());
                Imported = Importer.Import(Arguments);
                LossyType = Arguments.LossyType;
                Length = JpegStream.Length;
            }
            if (!Imported)
            {
                // A positive ForceRGBForBitmapImport setting skips greyscale detection and always
                // copies three-sample RGB.
                var PixelBytes = DicomGlobal.GetRegWord("ForceRGBForBitmapImport", 0) > 0 ? CopyRgbFrame(Image, FrameCount) : ConvertBitmapPixels(Image, FrameCount);
                // One-byte samples are stored directly; otherwise the byte buffer is converted to
                // ushorts.
                if (Bytes == 1)
                    Pixels = PixelBytes;
                else
                    Pixels = DicomUtilities.CopyBytesToUShorts(PixelBytes);
            }
        }
        // Also runs when no importer handled the image; then LossyType is empty and Length is 0.
        SetLossyCompression(LossyType, Length);
    }

    private byte[] ConvertBitmapPixels(System.Drawing.Image image, int frameCount)
    {
        byte[] PixelBytes;
        byte[] PixelValues = null;
        bool IsGreyscale = false;
        // Indexed and 16bpp grey formats count as greyscale only if every palette entry has equal
        // R, G and B.
        if (image.PixelFormat == PixelFormat.Format16bppGrayScale || image.PixelFormat == PixelFormat.Format1bppIndexed
            || image.PixelFormat == PixelFormat.Format8bppIndexed || image.PixelFormat == PixelFormat.Format4bppIndexed)
        {
            IsGreyscale = true;
            foreach (var C in image.Palette.Entries)
            {
                if (C.R != C.B || C.R != C.G)
                {
                    IsGreyscale = false;
                    break;
                }
            }
        }
        else if (DataSet.BitsAllocated <= 8)
        {
            IsGreyscale = true;
            DataSet.SetPhotometric(false);
            var RgbBytes = DicomUtilities.CreateByteArray(DataSet.ExpandedFrameLength * frameCount);
            DicomUtilities.CopyImagePixels(image, RgbBytes, 3, frameCount, DataSet.Bytes, DataSet.Size);
            PixelValues = DicomUtilities.CreateByteArray(RgbBytes.Length / 3);
            var Target = 0;
            for (var Index = 0; Index < RgbBytes.Length; Index += 3)
            {
                PixelValues[Target++] = RgbBytes[Index];
                if (RgbBytes[Index] != RgbBytes[Index + 1] || RgbBytes[Index] != RgbBytes[Index + 2])
                {
                    IsGreyscale = false;
                    break;
                }
            }
        }

        // A colour result discards any collected values and recopies the image as RGB.
        if (!IsGreyscale)
        {
            return CopyRgbFrame(image, frameCount);
        }

        DataSet.SetPhotometric(true);
        // The collected first-channel values are reused only if any passes
        // CineFilterCache.Instance.Convert; otherwise the image is recopied with one sample per
        // pixel.
        if (PixelValues != null && PixelValues.Any(CineFilterCache.Instance.Convert))
        {
            PixelBytes = PixelValues;
        }
        else
        {
            PixelBytes = DicomUtilities.CreateByteArray(DataSet.ExpandedFrameLength * frameCount);
            DicomUtilities.CopyImagePixels(image, PixelBytes, 1, frameCount, DataSet.Bytes, DataSet.Size);
        }
        // Width 255 around centre 128 spans the full 0 to 255 range of 8-bit greyscale.
        DataSet.Add(Keyword.WindowWidth, 255);
        DataSet.Add(Keyword.WindowCenter, 128);
        return PixelBytes;
    }
    /// <summary>
    /// Marks the data set as colour and copies three samples per pixel for all frames.
    /// </summary>
    private byte[] CopyRgbFrame(System.Drawing.Image image, int frameCount)
    {
        byte[] PixelBytes;
        DataSet.SetPhotometric(false);
        PixelBytes = DicomUtilities.CreateByteArray(DataSet.ExpandedFrameLength * frameCount);
        DicomUtilities.CopyImagePixels(image, PixelBytes, 3, frameCount, DataSet.Bytes, DataSet.Size);
        return PixelBytes;
    }
}
