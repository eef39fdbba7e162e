/*
 * Converts a DicomImage to and from ordinary image and video formats. Every export goes through
 * WriteToStream, which normalizes the format name and then tries four routes in turn: passing
 * stored MPEG pixel data through unchanged, a registered exporter, a registered compressor fed
 * with a rendered copy of the image, and finally System.Drawing's encoders. Import fills DataSet
 * from a System.Drawing.Image by first offering it to a registered importer and, if that fails,
 * extracting raw pixels. When every palette entry or pixel is gray, the result is reduced to one
 * sample per pixel. Import(string) chooses between a registered importer, System.Drawing and a WPF
 * PNG decoder.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using WelroVo.DicomCodecs;
using WelroVo.Internal;
using WelroVo.Enums;
using System.Linq;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {

        /// <summary>
        /// The whole encoded output is buffered in memory and returned as one array; Format takes
        /// the same names WriteToStream accepts, such as "jpg" or ".PNG".
        /// </summary>
        public byte[] Export(string Format, object Quality)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                WriteToStream(Format, Quality, stream);
                return stream.ToArray();
            }
        }

        private void WriteToStream(string Format, object Quality, System.IO.Stream Stream)
        {
            IExporter exporter;
            // Names are matched case-insensitively with leading dots removed, so ".mp4" becomes
            // "MP4" and then "VIDEO/MP4/MPEG4".
            Format = Format.ToUpper().TrimStart('.');
            if ((Format == "MPG") || (Format == "MPEG")) Format = "VIDEO/MPEG/MPEG2VIDEO";
            if (Format == "MP4") Format = "VIDEO/MP4/MPEG4";
            if (Format == "AVI") Format = "VIDEO/AVI/MPEG4";
            // A native MPEG-2 transfer syntax is copied out as stored, with no re-encoding; MP4
            // and MPEG-2 both check the pixel type first.
            if ((Format == "VIDEO/MPEG/MPEG2VIDEO") && ImageUtilities.IsMpeg2Syntax(DataSet.OriginalTS) && (DataSet.Pixels is PixelDataCodec))
            {
                // Only the stream returned for frame 1 is written before returning; no other frame
                // is requested.
                ImageUtilities.CopyStream((DataSet.Pixels as PixelDataCodec).GetFrameStream(1, DataSet), Stream);
                return;
            }
            if ((Format == "VIDEO/MP4/MPEG4") && ImageUtilities.IsMpeg4Syntax(DataSet.OriginalTS) && (DataSet.Pixels is PixelDataCodec))
            {
                ImageUtilities.CopyStream((DataSet.Pixels as PixelDataCodec).GetFrameStream(1, DataSet), Stream);
                return;
            }
            // An exporter receives this DicomImage itself with a null pixel buffer, so it works
            // from the image rather than from pre-rendered pixels.
            exporter = CodecGlobal.CreateExporter(Format, false);
            if (exporter != null)
            {
                exporter.Export(new CompressionArguments(this, null, Stream, Format, Quality, new WriteBehaviours()));
                return;
            }
            ICompressor compressor = CodecGlobal.CreateCompressor(CodecOperation.Export, Format, false);
            if (compressor != null)
            {
                // The type value passed to PrinterImage is 3 when NeedsPresentationState(true)
                // reports true, otherwise 1.
                int type = 1;
                if (NeedsPresentationState(true)) type = 3;
                // The current Frame is rendered into a new image b over a rectangle at the origin,
                // sized by DisplaySize(CreateScrollMatrix(true)); the packed pixels of frame 1 of
                // b are what gets compressed.
                var b = PrinterImage(8, type, true, 1.0f, new Rectangle(new Point(0, 0),
                  DisplaySize(CreateScrollMatrix(true))), true, Frame, 0);
                byte[] pixels = b.DataSet.Pixels.GetPixelData(1, b.DataSet, null, true).Packed();
                var arguments = new CompressionArguments(b, pixels, Stream, Format, Quality, new WriteBehaviours());
                compressor.Compress(arguments);
                return;
            }
            // This is the last fallback: an int Quality goes through the encoder-parameter
            // overload, and anything else uses default settings, so Quality 90 sets JPEG quality
            // but the string "90" or null does not.
            if (Quality is int) Export(Stream, ImageUtilities.ImageFormatOf(Format), (int)Quality);
            else Bitmap().Save(Stream, ImageUtilities.ImageFormatOf(Format));
        }

        public void Export(string Filename, System.Drawing.Imaging.ImageFormat Format, int Quality)
        {
            System.Drawing.Imaging.EncoderParameters myEncoderParameters;
            myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
            // Quality is widened to long because Encoder.Quality takes a 64-bit value.
            myEncoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
            Bitmap().Save(Filename, FindEncoder(Format), myEncoderParameters);
        }

        public void Export(System.IO.Stream Stream, System.Drawing.Imaging.ImageFormat Format, int Quality)
        {
            System.Drawing.Imaging.EncoderParameters myEncoderParameters;
            myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
            myEncoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
            Bitmap().Save(Stream, FindEncoder(Format), myEncoderParameters);
        }

        /// <summary>
        /// Scans the installed GDI+ encoders for one whose FormatID equals the format's Guid,
        /// returning the first match, or null when there is none.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo FindEncoder(System.Drawing.Imaging.ImageFormat format)
        {

            System.Drawing.Imaging.ImageCodecInfo[] encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (int j = 0, loopTo = encoders.Length; j < loopTo; j++)
            {
                if (encoders[j].FormatID.Equals(format.Guid))
                {
                    return encoders[j];
                }
            }

            return null;
        }

        public void Export(string FileName, string Format = null, object Quality = null)
        {
            // When Format is omitted, the file extension is used instead; for example, "scan.jpg"
            // gives ".jpg", which WriteToStream reduces to "JPG".
            if (string.IsNullOrEmpty(Format)) Format = Path.GetExtension(FileName);
            // FileMode.Create replaces any existing file of that name.
            using (FileStream output = new FileStream(FileName, FileMode.Create))
                WriteToStream(Format, Quality, output);
        }

        public void Import(System.Drawing.Image Image)
        {
            byte[] data;
            string lossyType;
            long compressedBytes;
            bool lossy;
            // The frame count comes from the first frame dimension only. Only 48bpp RGB and 64bpp
            // ARGB sources get 16 bits; every other format, including 16bpp grayscale, is set up
            // as 8 bits.
            FrameDimension frameDimension = new FrameDimension(Image.FrameDimensionsList[0]);
            int frameCount = Image.GetFrameCount(frameDimension);
            int bits = 8;
            if ((Image.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb) || (Image.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb)) bits = 16;
            DataSet.InitializeImage(Image.Width, Image.Height, frameCount, bits);
            lossyType = "";
            compressedBytes = 0;
            lossy = false;
            // The importer attempt and the fallback conversion both run under the lock from
            // ImageUtilities.GetImportLock, so imports sharing that lock never overlap.
            lock (ImageUtilities.GetImportLock())
            {
                IImporter importer = CodecGlobal.CreateImporter(Image.RawFormat.Guid.ToString().ToUpper(), false);
                if (importer != null)
                {
                    MemoryStream memoryStream = new MemoryStream();
                    // The importer receives a JPEG re-encoding of the image; its length is later
                    // reported to SetLossyCompression as the compressed size.
                    Image.Save(memoryStream, ImageFormat.Jpeg);

                    ImportArguments e2 = new ImportArguments(DataSet, memoryStream, Image, Image.RawFormat.Guid.ToString());
                    lossy = importer.Import(e2);
                    lossyType = e2.LossyType;
                    compressedBytes = memoryStream.Length;
                }
                // Raw pixels are extracted when there is no importer or it returns false; with one
                // byte per sample they are stored as bytes, otherwise converted to ushorts.
                if (!lossy)
                {
                    data = ConvertToPixels(Image, frameCount);
                    if (Bytes == 1) Pixels = data;
                    else Pixels = ImageUtilities.BytesToUShorts(data);
                }
            }
            // This runs on every path; without an importer it receives an empty type and 0 bytes.
            SetLossyCompression(lossyType, compressedBytes);
        }

        private byte[] ConvertToPixels(System.Drawing.Image image, int frames)
        {
            byte[] output;
            System.Drawing.Color[] palette;
            int index;
            System.Drawing.Color color;
            byte[] data;
            int j, k;
            bool grayscale = false;
            byte[] gray = null;
            // For indexed and 16bpp grayscale formats, the image counts as gray only if every
            // palette entry has R = G = B; an empty palette leaves it gray.
            switch (image.PixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:

                case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:

                case System.Drawing.Imaging.PixelFormat.Format4bppIndexed:

                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:

                    grayscale = true;
                    palette = image.Palette.Entries;
                    for (index = 0; index < palette.Length; index++)
                    {
                        color = palette[index];
                        if ((color.R != color.G) || (color.R != color.B))
                        {
                            grayscale = false;
                            break;
                        }
                    }

                    break;

                default:
                    // Images with more than 8 bits allocated skip the gray test and take the
                    // colour path below.
                    if (DataSet.BitsAllocated > 8) break;
                    grayscale = true;
                    DataSet.SetPhotometricDefaults(false);
                    data = ImageUtilities.NewByteArray(DataSet.ExpandedFrameLength * frames);
                    ImageUtilities.ExtractPixels(image, data, 3, frames, DataSet.Bytes, DataSet.Size);
                    gray = ImageUtilities.NewByteArray(data.Length / 3);
                    k = 0;
                    // The first channel of each pixel is kept as the gray value; for example,
                    // pixels (10,10,10) and (20,20,20) give {10,20}, while a pixel such as (5,6,5)
                    // marks the image as colour and ends the loop.
                    for (j = 0; j < data.Length; j += 3)
                    {
                        gray[k++] = data[j];
                        if ((data[j] != data[j + 1]) || (data[j] != data[j + 2]))
                        {
                            grayscale = false;
                            break;
                        }
                    }

                    break;
            }

            // Colour images are extracted with 3 samples per pixel after the photometric defaults
            // are set for colour.
            if (!grayscale)
            {
                DataSet.SetPhotometricDefaults(grayscale);
                output = ImageUtilities.NewByteArray(DataSet.ExpandedFrameLength * frames);
                ImageUtilities.ExtractPixels(image, output, 3, frames, DataSet.Bytes, DataSet.Size);
                return output;
            }

            DataSet.SetPhotometricDefaults(grayscale);
            // The gray copy is reused only if it exists and has a nonzero byte. An all-black
            // 24-bit image, or an indexed image (where gray stays null), is extracted again with 1
            // sample per pixel.
            if ((gray != null) && gray.Any(b => b > 0))
            {
                output = gray;
            }
            else
            {
                output = ImageUtilities.NewByteArray(DataSet.ExpandedFrameLength * frames);
                ImageUtilities.ExtractPixels(image, output, 1, frames, DataSet.Bytes, DataSet.Size);
            }
            // Every gray result gets a window of width 255 centred on 128, spanning roughly 0 to
            // 255.
            DataSet.Add(Enums.Keyword.WindowWidth, 255);
            DataSet.Add(Enums.Keyword.WindowCenter, 128);
            return output;
        }

        public void Import(string FileName)
        {
            System.Windows.Media.Imaging.BitmapSource source = null;
            string extension = string.Empty;
            // The extension is uppercased and its dot dropped below, so "a.png" gives "PNG"; a
            // name with no extension leaves extension empty.
            var fi = Path.GetExtension(FileName).ToUpper();
            if ((fi != null) && !string.IsNullOrEmpty(fi.Trim()))
            {
                extension = fi.Substring(1);
            }
            if (CodecGlobal.CreateImporter(extension, false) != null)
            {
                // The file is opened read-only, still readable by others, and handed on with the
                // extension.
                FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                Import(stream, extension);
                return;
            }
            // System.Drawing handles every non-PNG file, and PNGs as well unless the WpfPngImport
            // setting is above 0; its default here is 0.
            if ((extension != "PNG") || (DicomGlobal.GetRegWord("WpfPngImport", 0) <= 0))
            {
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(FileName, true))
                    Import(img);
                return;
            }
            // Only the first frame of the PNG is decoded, with its pixel format preserved where
            // possible.
            source = new PngBitmapDecoder(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
            // 64-bit PNGs are reduced to 48-bit RGB, dropping alpha; depths other than 8, 16, 24
            // or 48, and palette images, become 24-bit RGB.
            if (source.Format.BitsPerPixel == 64)
            {
                source = new FormatConvertedBitmap(source, PixelFormats.Rgb48, null, 0);
            }
            else if (((new int[] { 8, 16, 24, 48 }).Contains(source.Format.BitsPerPixel) == false) || (source.Palette != null))
            {
                source = new FormatConvertedBitmap(source, PixelFormats.Rgb24, null, 0);
            }
            // Formats under 20 bits per pixel (8 or 16) are set up as gray, 24 and 48 as colour.
            // Bits per sample is BitsPerPixel divided by DataSet.Planes, so 48 bits over 3 planes
            // gives 16.
            DataSet.SetPhotometricDefaults(source.Format.BitsPerPixel < 20);
            DataSet.InitializeImage(source.PixelWidth, source.PixelHeight, 1, source.Format.BitsPerPixel / DataSet.Planes);
            // Here stride means bytes per pixel; the row stride is that times the width. For
            // example, 1 byte and 3 planes at 300 pixels wide gives 900 bytes per row.
            int stride = (this.Bytes * DataSet.Planes);
            byte[] data = new byte[stride * source.PixelWidth * source.PixelHeight];
            source.CopyPixels(data, stride * source.PixelWidth, 0);
            Pixels = data;
            return;
        }
    }
}
