/*
 * Exports a DICOM image's pixels to still-image or video formats, and imports a System.Drawing
 * image into the data set. The string-format Export overloads all go through ExportToStream. It
 * normalises the format name and tries four routes in order: a raw pass-through of MPEG-2 or
 * MPEG-4 fragments, a registered exporter, a compressor fed with a rendered 8-bit copy, and
 * finally a GDI+ save of the Bitmap. Import holds a shared GDI lock while it tries a registered
 * importer or falls back to copying pixels as grayscale or RGB. After the lock is released it sets
 * the pixel VR and records lossy compression.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Buffers the output in memory through ExportToStream and returns its bytes; Format may
        /// carry a leading dot, so ".jpg" and "JPG" behave alike.
        /// </summary>
        public byte[] Export(string Format, object Quality)
        {

            using (MemoryStream memoryStream = new MemoryStream())
            {
                this.ExportToStream(Format, Quality, memoryStream);
                return memoryStream.ToArray();
            }
        }

        public void Export(Stream Stream, string Format, object Quality)
        {
            this.ExportToStream(Format, Quality, Stream);
        }

        /// <summary>
        /// Saves the Bitmap through the GDI+ encoder that FindEncoder picks for Format, passing
        /// Quality as the only encoder parameter.
        /// </summary>
        public void Export(string Filename, ImageFormat Format, int Quality)
        {
            EncoderParameters encoderParameters = new EncoderParameters();
            encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
            Bitmap().Save(Filename, DicomImage.FindEncoder(Format), encoderParameters);
        }

        public void Export(Stream Stream, ImageFormat Format, int Quality)
        {
            EncoderParameters encoderParameters = new EncoderParameters();
            encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
            Bitmap().Save(Stream, DicomImage.FindEncoder(Format), encoderParameters);
        }

        /// <summary>
        /// With no Format the file extension is used, e.g. "scan.png" gives ".png", which
        /// ExportToStream reduces to "PNG"; FileMode.Create overwrites any existing file.
        /// </summary>
        public void Export(string FileName, string Format = null, object Quality = null)
        {
            if (string.IsNullOrEmpty(Format))
            {
                Format = Path.GetExtension(FileName);
            }
            using (FileStream fileStream = new FileStream(FileName, FileMode.Create))
            {
                this.ExportToStream(Format, Quality, fileStream);
            }
        }

        private void ExportToStream(string format, object quality, Stream stream)
        {
            IExporter exporter = null;
            ICompressor compressor = null;
            // Upper-cases and strips leading dots, so ".mp4" and "mp4" both become "MP4"; format
            // must not be null here.
            format = format.ToUpper().TrimStart(new char[]
            {
                '.'
            });
            // Short video names are rewritten to the full container/codec names used by the checks
            // and lookups below, e.g. "AVI" becomes "VIDEO/AVI/MPEG4".
            if (format == "MPG" || format == "MPEG")
            {
                format = "VIDEO/MPEG/MPEG2VIDEO";
            }

            if (format == "MP4")
            {
                format = "VIDEO/MP4/MPEG4";
            }

            if (format == "AVI")
            {
                format = "VIDEO/AVI/MPEG4";
            }

            // When the original transfer syntax is already MPEG-2 and the pixels are fragments,
            // frame 1's stream is copied out unchanged and no codec lookup happens.
            if (format == "VIDEO/MPEG/MPEG2VIDEO" && DicomHelpers.IsMpeg2Syntax(this.DataSet.OriginalTS) && this.DataSet.Pixels is FragmentedFrames)
            {
                DicomHelpers.CopyStream((this.DataSet.Pixels as FragmentedFrames).OpenFrameStream(1, this.DataSet), stream);
                return;
            }

            // Like the MPEG-2 branch, this pass-through also checks that Pixels is
            // FragmentedFrames, so MPEG-4 data held any other way falls through to re-encoding.
            if (format == "VIDEO/MP4/MPEG4" && DicomHelpers.IsMpeg4Syntax(this.DataSet.OriginalTS) && this.DataSet.Pixels is FragmentedFrames)
            {
                DicomHelpers.CopyStream((this.DataSet.Pixels as FragmentedFrames).OpenFrameStream(1, this.DataSet), stream);
                return;
            }

            // A registered exporter takes priority and receives this image with no pre-decoded
            // pixel array.
            exporter = CodecGlobal.GetExporter(format, false);
            if (exporter != null)
            {
                exporter.Export(new CompressionArguments(this, null, stream, format, quality, new WriteBehaviours
                {
                }));
                return;
            }

            compressor = CodecGlobal.GetCompressor(CodecOperation.Export, format, false);
            // Video formats have no GDI+ fallback here, so a missing compressor ends in an
            // exception instead of falling through to Bitmap saving.
            if (DicomHelpers.IsVideoFileName(format) && compressor == null)
            {
                throw new DicomException(999, "Video export failed, ensure codec is present");
            }

            if (compressor != null)
            {
                // Renders at 8 bits per sample: one sample by default, three when
                // ShouldRender(true) is true.
                int samplesPerPixel = 1;
                if (this.ShouldRender(true))
                {
                    samplesPerPixel = 3;
                }
                // The rendered copy covers the DisplaySize of the scroll matrix at scale 1f, for
                // the current Frame.
                DicomImage rendered = this.PrinterImage(8, samplesPerPixel, true, 1f, new Rectangle(new Point(0, 0), DisplaySize(this.CreateScrollMatrix(true))), true, this.Frame, 0);
                // Frame 1 of the rendered copy is decoded to bytes, which the compressor receives
                // together with the rendered image.
                byte[] pixels = rendered.DataSet.Pixels.DecodeMixedWidth(1, rendered.DataSet, null, true).Bytes;
                compressor.Compress(new CompressionArguments(rendered, pixels, stream, format, quality, new WriteBehaviours
                {
                }));
                return;
            }

            // Only a boxed int selects the quality overload; null or any other type, such as a
            // long, saves with GDI+ default settings.
            if (quality is int)
            {
                this.Export(stream, DicomHelpers.ImageFormatFromExtension(format), (int)quality);
                return;
            }
            this.Bitmap().Save(stream, DicomHelpers.ImageFormatFromExtension(format));
        }

        /// <summary>
        /// Returns the first installed GDI+ encoder that CodecFinder matches to format, or null
        /// when none matches.
        /// </summary>
        private static ImageCodecInfo FindEncoder(ImageFormat format)
        {
            DicomImage.CodecFinder codecFinder = new DicomImage.CodecFinder();
            codecFinder.Format = format;
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(new Func<ImageCodecInfo, bool>(codecFinder.IsMatchingCodec));
        }

        /// <summary>
        /// Returns one-sample bytes when the image is judged gray, otherwise three-sample RGB from
        /// CopyBitmapBytes, and sets the data set's colour model to match.
        /// </summary>
        private byte[] ConvertPixels(System.Drawing.Image image, int frameCount)
        {
            bool isGray = false;
            byte[] grayBytes = null;
            // For these formats gray means every palette entry has R == G == B; an empty palette
            // leaves isGray true.
            if (image.PixelFormat == PixelFormat.Format16bppGrayScale || image.PixelFormat == PixelFormat.Format1bppIndexed || image.PixelFormat == PixelFormat.Format8bppIndexed || image.PixelFormat == PixelFormat.Format4bppIndexed)
            {
                isGray = true;
                Color[] entries = image.Palette.Entries;
                int index = 0;
                while (index < entries.Length)
                {
                    Color color = entries[index];
                    if (color.R != color.B)
                    {
                        isGray = false;
                        break;
                    }
                    if (color.R != color.G)
                    {
                        isGray = false;
                        break;
                    }
                    index++;
                }
            }
            else if (this.DataSet.BitsAllocated <= 8)
            {
                // Other images with at most 8 bits allocated are copied as RGB and scanned, e.g.
                // pixel (40,40,40) adds 40 to grayBytes while (40,41,40) ends the scan; above 8
                // bits isGray stays false.
                isGray = true;
                this.DataSet.SetColorModel(false);
                byte[] rgb = DicomHelpers.CreateByteArray(this.DataSet.ExpandedFrameLength * frameCount);
                DicomHelpers.CopyPixelData(image, rgb, 3, frameCount, this.DataSet.Bytes, this.DataSet.Size);
                grayBytes = DicomHelpers.CreateByteArray(rgb.Length / 3);
                int grayIndex = 0;
                int i = 0;
                while (i < rgb.Length)
                {
                    grayBytes[grayIndex++] = rgb[i];
                    // The loop stops at the first non-gray pixel, leaving grayBytes only partly
                    // filled, but that array is then discarded because isGray is false.
                    if (rgb[i] != rgb[i + 1] || rgb[i] != rgb[i + 2])
                    {
                        isGray = false;
                        break;
                    }
                    i += 3;
                }
            }
            // Every image not judged gray, including any non-indexed one above 8 bits allocated,
            // is copied as RGB.
            if (!isGray)
            {
                return this.CopyBitmapBytes(image, frameCount);
            }
            this.DataSet.SetColorModel(true);
            // Indexed images never fill grayBytes, and an all-zero result is also recopied, so
            // grayscale pixels come from a fresh one-sample copy in both cases.
            if (grayBytes == null || !grayBytes.Any((byte b) => b != 0))
            {
                grayBytes = DicomHelpers.CreateByteArray(this.DataSet.ExpandedFrameLength * frameCount);
                DicomHelpers.CopyPixelData(image, grayBytes, 1, frameCount, this.DataSet.Bytes, this.DataSet.Size);
            }
            // A fixed window of width 255 centred on 128 covers roughly the 0–255 range of the
            // 8-bit gray output.
            this.DataSet.Add(Keyword.WindowWidth, 255);
            this.DataSet.Add(Keyword.WindowCenter, 128);
            return grayBytes;
        }

        /// <summary>
        /// SetColorModel(false) runs before the buffer is sized, so ExpandedFrameLength is read
        /// after the data set is switched to the non-gray model.
        /// </summary>
        private byte[] CopyBitmapBytes(System.Drawing.Image image, int frameCount)
        {
            this.DataSet.SetColorModel(false);
            byte[] bytes = DicomHelpers.CreateByteArray(this.DataSet.ExpandedFrameLength * frameCount);
            DicomHelpers.CopyPixelData(image, bytes, 3, frameCount, this.DataSet.Bytes, this.DataSet.Size);
            return bytes;
        }

        public void Import(System.Drawing.Image Image)
        {
            // The frame count comes from the first frame dimension; 48-bit RGB and 64-bit ARGB
            // images get 16 bits allocated, all others 8.
            FrameDimension frameDimension = new FrameDimension(Image.FrameDimensionsList[0]);
            int frameCount = Image.GetFrameCount(frameDimension);
            int bitsAllocated = 8;
            if (Image.PixelFormat == PixelFormat.Format48bppRgb || Image.PixelFormat == PixelFormat.Format64bppArgb)
            {
                bitsAllocated = 16;
            }
            this.DataSet.AddBitmapAttributes(Image.Width, Image.Height, frameCount, bitsAllocated);
            string lossyType = "";
            long length = 0L;
            bool imported = false;
            object gdiLock = DicomHelpers.GdiSyncRoot;
            bool lockTaken = false;
            try
            {
                // GDI+ work is serialised on a shared lock; lockTaken ensures Monitor.Exit runs only
                // if the lock was actually taken.
                Monitor.Enter(gdiLock, ref lockTaken);
                // The importer is looked up by the image's raw format GUID in upper case.
                IImporter importer = CodecGlobal.GetImporter(Image.RawFormat.Guid.ToString().ToUpper(), false);
                if (importer != null)
                {
                    MemoryStream memoryStream = new MemoryStream();
                    // The image is re-saved as JPEG into memory for the importer, and that
                    // stream's length is later passed to AddLossyCompression.
                    Image.Save(memoryStream, ImageFormat.Jpeg);
                    ImportArguments importArguments = new ImportArguments(this.DataSet, memoryStream, null, Image.RawFormat.Guid.ToString());
                    imported = importer.Import(importArguments);
                    lossyType = importArguments.LossyType;
                    length = memoryStream.Length;
                }
                // Raw pixel copying runs when there is no importer or the importer declines, in
                // which case lossyType stays empty and length stays zero.
                if (!imported)
                {
                    byte[] pixels;
                    // A registry word above zero forces RGB import and skips gray detection.
                    if (DicomGlobal.GetRegWord("ForceRGBForBitmapImport", 0) > 0)
                    {
                        pixels = this.CopyBitmapBytes(Image, frameCount);
                    }
                    else
                    {
                        pixels = this.ConvertPixels(Image, frameCount);
                    }
                    // With one byte per sample the bytes are stored as they are; otherwise they
                    // are converted to a ushort copy.
                    if (this.Bytes == 1)
                    {
                        this.Pixels = pixels;
                    }
                    else
                    {
                        this.Pixels = DicomHelpers.BytesToUShortCopy(pixels);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(gdiLock);
                }
            }
            // Pixel data of at most 8 bits allocated is tagged with VR OB.
            if (this.DataSet.Pixels != null && this.DataSet.BitsAllocated <= 8)
            {
                this.DataSet.Pixels.SetCvrType(CVRType.OB);
            }
            // Also runs after a raw copy, in which case it receives an empty type and zero length.
            this.AddLossyCompression(lossyType, length);
        }
    }
}
