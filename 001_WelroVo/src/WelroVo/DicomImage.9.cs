using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WelroVo.Enums;

namespace WelroVo
{
    #region DicomImage

    public partial class DicomImage : IDisposable
    {
        // Splits an orientation string into its parts. For quadruped orientation the known
        // prefixes are matched in turn, otherwise every character is a part of its own.
        internal List<string> SplitByPrefixes(string A_0)
        {
            List<string> parts = new List<string>();

            // Prefix matching applies only when the orientation type exists and is exactly
            // "QUADRUPED".
            if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
            {
                bool found = true;
                // The loop stops once the string is empty or no prefix matched on a full pass. Any
                // unmatched remainder is dropped.
                while (A_0 != "" & found)
                {
                    found = false;
                    string[] prefixes = FrameLabels;
                    for (int index = 0; index < prefixes.Length; index++)
                    {
                        string prefix = prefixes[index];
                        // After a match the string is shortened and the scan starts again from
                        // the first prefix, so longer codes are tried first on the remainder.
                        if (A_0.StartsWith(prefix))
                        {
                            string part;
                            // A single-character prefix is recorded doubled, so "X" becomes "XX".
                            // Longer prefixes are kept as they are.
                            if (prefix.Length == 1)
                            {
                                part = prefix + prefix;
                            }
                            else
                            {
                                part = prefix;
                            }
                            parts.Add(part);
                            A_0 = A_0.Substring(prefix.Length);
                            found = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                string text = A_0;
                for (int index = 0; index < text.Length; index++)
                {
                    char character = text[index];
                    parts.Add(new string(character, 1));
                }
            }

            return parts;
        }

        // Spacing
        //   Reports the value of the pixel spacing of the whole image
        // Returns
        //       The pixel spacing in both X and Y directions in millimetres
        public SizeF Spacing()
        {
            // An empty rectangle asks for the spacing of the whole image.
            return Spacing(new Rectangle());
        }

        // Spacing
        //   Reports the value of the pixel spacing throughout the region of interest. If the region of
        //   interest is specified as empty then this method reports the spacing of the whole image
        // Arguments
        //       Area - The region of interest
        // Returns
        //       The pixel spacing in both X and Y directions in millimetres
        public SizeF Spacing(Rectangle Area)
        {
            float fX; float fY; string strUnits;

            // Returns the spacing for the current frame. The units reported alongside it are
            // ignored here.
            DataSet.TryGetPixelSpacing(out fX, out fY, out strUnits, Area, Frame);


            return new SizeF(fX, fY);
        }

        // SpacingInViewer
        //   Reports the value of the pixel spacing throughout the region of interest as displayed in a viewer control.
        // Arguments
        //       Area - The region of interest
        // Returns
        //       The pixel spacing in both X and Y directions in millimetres
        public virtual SizeF SpacingInViewer(Rectangle Area, DicomViewer Viewer)
        {
            // The base implementation ignores the viewer and reports the image spacing. Overrides
            // may take the viewer into account.
            return Spacing(Area);

        }

        internal int Bytes
        {
            get { return DataSet.Bytes; }
        }

        internal int PixelRepresentation
        {
            get { return DataSet.PixelRepresentation; }
        }

        // PrinterImage
        //   Returns a printer image based on this image
        // Arguments
        //       Bits - Number of bits per pixel to print
        //       Planes - Number of colour planes per pixel (1 or 3)
        //       ShowAnnotations -Whether to include the annotations
        //       Zoom - The Magnification to be used for drawing
        //       Area - The rectangle source region to be returned from the source image
        //       SquarePixels - Whether to create square pixels when writing the image
        // Returns
        //       The print image object
        public DicomImage PrinterImage(
            int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels )
        {
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, -1);
        }

        // PrinterImage
        //   The same as Printer image but takes a specific frame that you want clipped to
        public DicomImage PrinterImage( int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame)
        {
            return PrinterImage( Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
        }

        // PrinterImage
        //   The same as Printer image but takes a specific frame that you want clipped to and the value of interleaved
        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame, int PlanarConfig)
        {
            Area = DicomUtilities.Normalize(Area);

            // An area with a zero right or bottom edge is treated as "whole image" and takes the
            // displayed size. Its left and top are kept.
            if (Area.Right == 0 || Area.Bottom == 0)
            {
                Area.Size = DisplaySize(Matrix(SquarePixels));
            }

            // A Zoom of 0 is treated as no magnification.
            if (Zoom == 0)
            {
                Zoom = 1f;
            }

            Rectangle rectangle = new Rectangle(0, 0, (int)(Area.Width * Zoom), (int)(Area.Height * Zoom));
            Matrix matrix = BuildStretchMatrix(rectangle.Size, SquarePixels, StretchModes.None, Zoom, Zoom, false);
            // Prepended so the source area's top-left is moved to the origin before stretching.
            // This makes Area the region that lands on the output rectangle.
            matrix.Translate((float)( - Area.Left), (float)( - Area.Top), MatrixOrder.Prepend);
            DicomImage image = PrinterImage(Bits, Planes, ShowAnnotations, matrix, rectangle, Frame, PlanarConfig);

            // When pixels are not squared, the source aspect ratio is copied to the result. This
            // can overwrite any value that the inner overload derived from the matrix.
            if (!SquarePixels && DataSet[Keyword.PixelAspectRatio].ExistsWithValue)
            {
                image.DataSet.Add(Keyword.PixelAspectRatio, DataSet[Keyword.PixelAspectRatio].Value);
            }

            return image;
        }

        // PrinterImage
        //       Bits - Number of bits per pixel to print
        //       Planes -Number of colour planes per pixel (1 or 3)
        //       ShowAnnotations - Whether to include annotations in the printer image
        //       Matrix - A drawing Matrix object that contains the windowing, flip, zoom and rotation parameters It's created
        //         with other constructor variant.
        //       FinalArea - The area that the matrix will apply too (presumably the size of the PictureBox we're drawing
        //         in)
        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, Matrix Matrix, Rectangle FinalArea, int Frame, int PlanarConfig)
        {
            if (DataSet.Pixels == null)
            {
                throw new DicomException((DicomCodec)null, 488);
            }

            if (Bits == 0)
            {
                Bits = DataSet.LookupAttribute(Keyword.BitsStored).GetUInt16Value();
            }

            // A Planes value of 0 means choose automatically. If overlays need refreshing, 8-bit
            // RGB is forced so they can be shown in colour. Otherwise a single grey plane is used.
            if (Planes == 0)
            {
                if (ShouldRefreshOverlays(false))
                {
                    Planes = 3;
                    Bits = 8;
                }
                else
                {
                    Planes = 1;
                }
            }

            // Only 8 to 16 bits per sample can be produced. A Bits value of 0 is replaced by
            // BitsStored before this check is made.
            if (Bits < 8 || Bits > 16)
            {
                throw new DicomException((DicomCodec)null, 401);
            }

            DicomDataSet printDataSet = new DicomDataSet(ValidationTypes.Basic);
            DrawType drawType;
            int bytesPerSample;

            // RGB output always uses one byte per sample, so Bits is set to 8. Grey output uses two
            // bytes once Bits is above 8.
            if (Planes == 3)
            {
                drawType = DrawType.RGB;
                bytesPerSample = 1;
                Bits = 8;
            }
            else if (Bits == 8)
            {
                drawType = DrawType.MONO8;
                bytesPerSample = 1;
            }
            else
            {
                drawType = DrawType.MONO16;
                bytesPerSample = 2;
            }

            byte[] pixels = DicomUtilities.AllocateBytes((long)(FinalArea.Height * FinalArea.Width * bytesPerSample * Planes));
            // Renders the image straight into the raw buffer, with FinalArea acting as both
            // destination and clip. The row stride is Width * bytesPerSample * Planes, with no
            // padding.
            Render(pixels, null, FinalArea, drawType, Matrix, FinalArea, FinalArea.Width * bytesPerSample * Planes, bytesPerSample * Planes, Bits, null, true, LookupTables2.Low, Frame, true, null, false, true);
            printDataSet.AddUShort(Keyword.BitsAllocated, (ushort)(bytesPerSample * 8));

            if (ShowAnnotations)
            {
                Bitmap overlay = new Bitmap(FinalArea.Width, FinalArea.Height, PixelFormat.Format32bppArgb);
                Graphics graphics = Graphics.FromImage(overlay);
                DrawAnnotations(graphics, FinalArea, Matrix, new Point(0, 0), Frame);
                int startRow = 0;
                int endRow = FinalArea.Height;
                int startColumn = 0;
                int endColumn = FinalArea.Width;
                int rowLength = FinalArea.Width * bytesPerSample * Planes;
                BitmapData overlayData = overlay.LockBits(FinalArea, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] overlayBytes = DicomUtilities.AllocateBytes((long)(overlayData.Stride * overlayData.Height));
                Marshal.Copy(overlayData.Scan0, overlayBytes, 0, overlayData.Stride * overlayData.Height);

                if (Planes == 3)
                {
                    for (int row = startRow; row < endRow; row++)
                    {
                        int target = row * rowLength;
                        // Each bitmap row is addressed by Stride, not by Width * 4, because the
                        // locked rows may be padded.
                        int source = row * overlayData.Stride;
                        for (int column = startColumn; column < endColumn; column++)
                        {
                            // Only pixels the annotations actually painted have non-zero alpha.
                            // All other pixels keep their rendered value.
                            byte alpha = overlayBytes[source + column * 4 + 3];
                            if (alpha > 0)
                            {
                                // The annotation bitmap is 32bpp ARGB, stored in memory as B, G,
                                // R, A. The red output is therefore taken from byte offset 2 and
                                // blue from offset 0. Each channel is alpha-blended: out = (old *
                                // (255 - a) + new * a) / 255.
                                pixels[target + column * 3] = (byte)((pixels[target + column * 3] * (255 - alpha) + overlayBytes[source + column * 4 + 2] * alpha) / 255);
                                pixels[target + column * 3 + 1] = (byte)((pixels[target + column * 3 + 1] * (255 - alpha) + overlayBytes[source + column * 4 + 1] * alpha) / 255);
                                pixels[target + column * 3 + 2] = (byte)((pixels[target + column * 3 + 2] * (255 - alpha) + overlayBytes[source + column * 4] * alpha) / 255);
                            }
                        }
                    }
                }
                else if (bytesPerSample == 1)
                {
                    for (int row = startRow; row < endRow; row++)
                    {
                        int target = row * rowLength;
                        int source = row * overlayData.Stride;
                        for (int column = startColumn; column < endColumn; column++)
                        {
                            byte alpha = overlayBytes[source + column * 4 + 3];
                            if (alpha > 0)
                            {
                                byte grey = DicomUtilities.GrayscaleByte(overlayBytes[source + column * 4 + 2], overlayBytes[source + column * 4 + 1], overlayBytes[source + column * 4]);
                                pixels[target + column] = (byte)((pixels[target + column] * (0xFF - alpha) + grey * alpha) / 0xFF);
                            }
                        }
                    }
                }
                else if (bytesPerSample == 2)
                {
                    // Multiplier that brings an 8-bit grey value up toward the output bit depth:
                    // (1 << (Bits - 8)) - 1. For Bits = 16 this is 255, and for Bits = 9 it is 1.
                    int scale = (1 << Bits - 8) - 1;
                    for (int row = startRow; row < endRow; row++)
                    {
                        int target = row * rowLength;
                        int source = row * overlayData.Stride;
                        for (int column = startColumn; column < endColumn; column++)
                        {
                            byte alpha = overlayBytes[source + column * 4 + 3];
                            if (alpha > 0)
                            {
                                byte grey = DicomUtilities.GrayscaleByte(overlayBytes[source + column * 4 + 2], overlayBytes[source + column * 4 + 1], overlayBytes[source + column * 4]);
                                // Reassembles the little-endian 16-bit sample, blends it with the
                                // grey value scaled up to the output depth, and writes it back low
                                // byte first. For example, with Bits = 12 the scale is 15, so a
                                // grey of 255 maps to 3825, close to the 12-bit maximum of 4095.
                                Array.Copy(BitConverter.GetBytes((ushort)(((pixels[target + column * 2] + pixels[target + column * 2 + 1] * 256) * (255 - alpha) + grey * scale * alpha) / 255)), 0, pixels, target + column * 2, 2);
                            }
                        }
                    }
                }

                overlay.UnlockBits(overlayData);
            }

            printDataSet.Add(Keyword.SamplesPerPixel, (object)Planes);

            if (Planes != 1)
            {
                printDataSet.AddString(Keyword.PhotometricInterpretation, "RGB");
            }
            else
            {
                printDataSet.AddString(Keyword.PhotometricInterpretation, "MONOCHROME2");
            }

            // Transforming a (1,1) vector shows how differently the matrix scales X and Y. If the
            // ratio falls outside 0.99 to 1.01, the output pixels are not square, so an aspect
            // ratio is recorded.
            var points = new[] { new PointF(1f, 1f) };
            Matrix.TransformVectors(points);
            float scaleRatio = Math.Abs(points[0].X / points[0].Y);

            if (scaleRatio < 0.99 || scaleRatio > 1.01)
            {
                float aspectRatio = GetAspectRatio(false, false, Frame) * scaleRatio;
                if (aspectRatio != 1f)
                {
                    // The aspect ratio is written as an integer ratio over 1000, rounded to the
                    // nearest value. For example, 1.2345 becomes "1235\1000".
                    int aspectValue = (int)(aspectRatio * 1000f + 0.5f);
                    string aspectText = aspectValue.ToString() + "\\1000";
                    printDataSet.AddString(Keyword.PixelAspectRatio, aspectText);
                }
            }

            printDataSet.AddUShort(Keyword.SamplesPerPixel, (ushort) Planes);
            printDataSet.AddUShort(Keyword.Rows, (ushort) FinalArea.Height);
            printDataSet.AddUShort(Keyword.Columns, (ushort) FinalArea.Width);
            printDataSet.AddUShort(Keyword.BitsStored, (ushort) Bits);
            printDataSet.AddUShort(Keyword.HighBit, (ushort) (Bits - 1));
            printDataSet.AddUShort(Keyword.PixelRepresentation, (ushort) 0);
            printDataSet.SetPlanarConfiguration(0);

            // Converts interleaved RGBRGB… data into three consecutive planes (RRR…GGG…BBB…) only
            // when the caller asked for PlanarConfig 1. The planar configuration is then updated
            // to match the new layout.
            if (Planes == 3 && (ushort)printDataSet[Keyword.PlanarConfiguration].Value == 0 && PlanarConfig == 1)
            {
                byte[] planar = DicomUtilities.AllocateBytes((long)pixels.Length);
                int planeLength = pixels.Length / 3;
                int secondPlaneStart = 2 * pixels.Length / 3;
                for (int index = 0; index < planeLength; index++)
                {
                    planar[index] = pixels[index * 3];
                    planar[index + planeLength] = pixels[index * 3 + 1];
                    planar[index + secondPlaneStart] = pixels[index * 3 + 2];
                }
                pixels = planar;
                printDataSet.SetPlanarConfiguration(1);
            }

            printDataSet.Add(new DicomAttribute(Keyword.PixelData, pixels, printDataSet));
            DicomImage result = new DicomImage(printDataSet);
            result.ClearCaches();
            // The default window covers the full output range. For Bits = 8 that is width 255 and
            // level 128.
            result.Width = (1 << Bits) - 1;
            result.Level = 1 << (Bits - 1);
            return result;
        }

        internal static ushort[] RgbToCielabWords(int[] A_0)
        {
            float[] lab;
            lab = DicomGlobal.ColourConverter.RGBToCIELab(A_0);
            ushort[] words = DicomUtilities.AllocateUShorts(3L);
            words[0] = (ushort)(lab[0] * 655.35);
            // a* and b* are mapped into unsigned 16-bit values with 32896 as zero. For example, a*
            // = 0 gives 32896 and a* = -128 gives 0. L* from 0 to 100 maps onto 0 to 65535.
            words[1] = (ushort)(lab[1] * 32896f / 128.0 + 32896.0);
            words[2] = (ushort)(lab[2] * 32896f / 128.0 + 32896.0);
            return words;
        }

        internal static DicomDataSet CreateGraphicLayer(string A_0, int A_1, System.Drawing.Color A_2)
        {
            DicomDataSet layer = new DicomDataSet(ValidationTypes.Basic);
            layer.AddString(Keyword.GraphicLayer, A_0);
            layer.AddString(Keyword.GraphicLayerOrder, A_1.ToString());
            ushort[] rgb = DicomUtilities.AllocateUShorts(3L);
            // Multiplying by 257 widens 8-bit colour to 16 bits exactly, so 255 becomes 65535 and
            // 0 stays 0.
            rgb[2] = (ushort)(A_2.B * 257);
            rgb[1] = (ushort)(A_2.G * 257);
            rgb[0] = (ushort)(A_2.R * 257);
            layer.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", (object)rgb);
            // Brightness is scaled to the full 0 to 65535 grey range.
            layer.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, (object)(ushort)(DicomUtilities.BrightnessOf(A_2) * 65535f));
            // The CIELab conversion is given the same 16-bit widened components as the RGB value
            // above.
            layer.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US", (object)RgbToCielabWords(new int[] { (ushort)(A_2.R * 257), (ushort)(A_2.G * 257), (ushort)(A_2.B * 257) }));
            return layer;
        }
    }
    #endregion
}
