/*
 * Splits orientation strings into direction codes, reports pixel spacing, and builds a new
 * printable DicomImage from the current one. The PrinterImage overloads all funnel into the
 * matrix-based overload: the zoom-and-area overload first works out an output rectangle and
 * display matrix. The base overload either renders with a DirectX renderer and reads the result
 * back from a texture, or renders into a byte buffer. On the buffer path it can draw annotations
 * and reorder RGB into planar form, then wraps the buffer in a new image whose window spans the
 * full bit range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>Splits an orientation string into its individual direction codes.</summary>
        internal List<string> SplitValues(string Format)
        {
            List<string> list = new List<string>();
            // Quadruped orientations are parsed greedily against ModalityCodes in array order, so
            // the first code that prefixes the remaining text wins. A one-character code is stored
            // doubled, so "A" becomes "AA". If no code matches, the loop stops and the unmatched
            // tail is dropped. An empty Format gives an empty list.
            if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
            {
                bool delimiter = true;
                while (Format != "" & delimiter)
                {
                    // Cleared on each pass and set again only when a code was consumed, which
                    // keeps the loop from spinning on text that no code matches.
                    delimiter = false;
                    string[] pats = ModalityCodes;
                    for (int p = 0; p < pats.Length; p++)
                    {
                        string s = pats[p];
                        if (Format.StartsWith(s))
                        {
                            list.Add(s.Length == 1 ? s + s : s);
                            Format = Format.Substring(s.Length);
                            delimiter = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Every other orientation type treats each character as one code, so "LPH" gives
                // "L", "P" and "H".
                for (int p = 0; p < Format.Length; p++)
                {
                    list.Add(new string(Format[p], 1));
                }
            }
            return list;
        }

        ///<returns>The current pixel spacing, in mm.</returns>
        public SizeF Spacing()
        {
            return Spacing(Rectangle.Empty);
        }

        ///<returns>The current pixel spacing, in mm.</returns>
        public SizeF Spacing(Rectangle Area)
        {
            float row, column;
            string ps;
            // The returned SizeF holds the row spacing in Width and the column spacing in Height,
            // for the current Frame. The spacing string is discarded.
            DataSet.TryGetPixelSpacing(out row, out column, out ps, Area, Frame);
            return new SizeF(row, column);
        }

        ///<returns>The current pixel spacing, when this image is displayed in a viewer.</returns>
        public virtual SizeF SpacingInViewer(Rectangle Area, DicomViewer Viewer)
        {
            // Returns the same value as Spacing(Area) and ignores Viewer. Derived classes can
            // override this to account for the viewer.
            return Spacing(Area);
        }

        /// <summary>Returns the number of bytes in the image pixel data.</summary>
        internal int Bytes
        {
            get
            {
                return DataSet.Bytes;
            }
        }

        /// <summary>Indicates whether pixel data is signed.</summary>
        internal int PixelRepresentation
        {
            get
            {
                return DataSet.PixelRepresentation;
            }
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels)
        {
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, -1);
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame)
        {
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame, int PlanarConfig)
        {
            // Showing annotations forces square pixels.
            SquarePixels |= ShowAnnotations;
            Area = ImageUtilities.NormalizeRectangle(Area);
            // An area with no right or bottom edge after normalizing takes its size from the
            // displayed image and keeps its location.
            if (Area.Right == 0 || Area.Bottom == 0)
            {
                Area.Size = DisplaySize(CreateScrollMatrix(SquarePixels));
            }
            // A zoom of zero is treated as no zoom.
            if (Zoom == 0)
            {
                Zoom = 1;
            }
            // For example, a 200x100 area at zoom 1.5 gives a 300x150 output, with fractions
            // truncated.
            Rectangle rectangle = new Rectangle(0, 0, (int)(Area.Width * Zoom), (int)(Area.Height * Zoom));
            Matrix matrix = CoreMatrix(rectangle.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, PointF.Empty, true);
            // Prepending the shift maps the area's top-left corner to the origin before the core
            // matrix scales it.
            matrix.Translate(-Area.Left, -Area.Top, MatrixOrder.Prepend);
            return PrinterImage(Bits, Planes, ShowAnnotations, matrix, rectangle, Frame, PlanarConfig);
        }

        /// <summary>
        /// This is the base <see cref="PrinterImage"/> method that does the actual creation of the pixel data array.
        /// It is overloaded and called by others that designate the processing and the resulting pixel data.
        /// </summary>
        /// <param name="Matrix"> is the display transformation, comprising the geometric transformations of scaling (zoom) and rotation.</param>
        /// <param name="FinalArea"> is the size of the image to be created.</param>
        /// <returns>A new <see cref="DicomImage"/> defining the final image.</returns>
        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, Matrix Matrix, Rectangle FinalArea, int Frame, int PlanarConfig)
        {
            bool directX = CaptureMode() == ViewerMode.DirectX;
            // A frame of zero or below selects the image's current frame. The shorter overloads
            // pass -1 for this.
            if (Frame <= 0)
            {
                Frame = this.Frame;
            }
            if (DataSet.Pixels == null)
            {
                throw new DicomException((ErrorContext)null, 488);
            }
            // A bit depth of zero takes its value from BitsStored.
            if (Bits == 0)
            {
                Bits = DataSet.GetAttributeByKeyword(Keyword.BitsStored).GetFirstUInt16();
            }
            if (Planes == 0)
            {
                // When a presentation state is needed, the output becomes 8-bit RGB, overriding
                // any Bits already set.
                if (NeedsPresentationState(false))
                {
                    Planes = 3;
                    Bits = 8;
                }
                else
                {
                    Planes = 1;
                }
            }
            // Checked after the defaults are filled in, so a BitsStored outside 8 to 16 is also
            // rejected.
            if (Bits < 8 || Bits > 16)
            {
                throw new DicomException((ErrorContext)null, 401);
            }

            DicomDataSet attributes = new DicomDataSet(ValidationTypes.Basic);
            byte[] pixelData = null;
            // An inverted image gets a white background so the empty margin matches the inverted
            // black.
            Color bgColor = Invert ? Color.White : Color.Black;

            if (directX)
            {
                using (ImageRenderer renderer = new ImageRenderer())
                using (DeviceScope scope = new DeviceScope(renderer))
                {
                    // The greyscale image is first rendered into a 16-bit single-channel texture.
                    // With annotations off, that texture is copied to a staging texture and read
                    // back. Otherwise the frame is rendered again as visible BGRA annotations,
                    // blended over the image, and then read back.
                    if (Planes == 1)
                    {
                        PageViewport viewport = new PageViewport((IGraphicsContext)scope, Matrix, FinalArea, FinalArea, bgColor, Frame, 0, (DicomViewer)null, 1f, ViewFlags.All);
                        viewport.IsVisible(false);
                        viewport.PixelFormat(SharpDX.DXGI.Format.R16_UNorm);
                        ImageFrame imageFrame = new ImageFrame(this, viewport.BorderWidth(), (PixelRequest)null);
                        using (Texture2DResource image = RenderFrame(renderer, imageFrame, viewport))
                        {
                            if (!ShowAnnotations)
                            {
                                using (Texture2DResource staging = renderer.CreateStagingCopy(image, SharpDX.DXGI.Format.Unknown))
                                {
                                    return ReadFromTexture(staging, Bits, renderer, Matrix);
                                }
                            }
                            viewport.PixelFormat(DirectXContext.Bgra32Format);
                            viewport.IsVisible(true);
                            viewport.IsDirty(false);
                            viewport.Layer(ViewFlags.All);
                            using (Texture2DResource overlay = RenderFrame(renderer, imageFrame, viewport))
                            using (Texture2DResource combined = renderer.CombineSurfaces(FinalArea.Size, image, overlay, 1f, SharpDX.Color4.Black))
                            using (Texture2DResource staging = renderer.CreateStagingCopy(combined, SharpDX.DXGI.Format.Unknown))
                            {
                                return ReadFromTexture(staging, Bits, renderer, Matrix);
                            }
                        }
                    }

                    // Only one or three planes can be rendered here, and colour output is limited
                    // to 8 bits.
                    if (Planes != 3)
                    {
                        throw new DicomException(571, (long)Planes);
                    }
                    if (Bits > 8)
                    {
                        throw new DicomException(570);
                    }

                    PageViewport colourViewport = new PageViewport((IGraphicsContext)scope, Matrix, FinalArea, FinalArea, bgColor, Frame, 0, (DicomViewer)null, 1f, ViewFlags.All);
                    // For colour output, annotations are drawn in the same pass whenever they are
                    // requested.
                    colourViewport.IsVisible(ShowAnnotations);
                    ImageFrame colourFrame = new ImageFrame(this, colourViewport.BorderWidth(), (PixelRequest)null);
                    using (Texture2DResource rendered = RenderFrame(renderer, colourFrame, colourViewport))
                    using (Texture2DResource staging = renderer.CreateStagingCopy(rendered, SharpDX.DXGI.Format.Unknown))
                    {
                        return ReadFromTexture(staging, Bits, renderer, Matrix);
                    }
                }
            }

            DrawType drawType;
            int size1;
            // size1 is the number of bytes per sample: one for RGB and 8-bit mono, and two for 9
            // to 16-bit mono.
            if (Planes == 3)
            {
                drawType = DrawType.RGB;
                size1 = 1;
            }
            else if (Bits == 8)
            {
                drawType = DrawType.MONO8;
                size1 = 1;
            }
            else
            {
                drawType = DrawType.MONO16;
                size1 = 2;
            }

            attributes.ConfigureImageFormat(Bits, Planes, Matrix, FinalArea.Size, GetPixelAspectRatio(false, false, -1));
            // For example, a 300x150 RGB output needs 300*150*1*3 = 135000 bytes.
            pixelData = ImageUtilities.NewByteArray(FinalArea.Height * FinalArea.Width * size1 * Planes);
            // The row stride is Width*size1*Planes and the pixel step is size1*Planes, so samples
            // are interleaved within each row.
            RenderPixels(pixelData, null, FinalArea, drawType, Matrix, FinalArea, FinalArea.Width * size1 * Planes, size1 * Planes, Bits, null, true, DrawOptions.Level1, Frame, true, false, true);
            // BitsAllocated is 8 or 16, whichever matches the sample size that was rendered.
            attributes.AddUInt16(Keyword.BitsAllocated, (ushort)(size1 * 8));

            if (ShowAnnotations)
            {
                // Annotations are added to the already rendered buffer, so they are drawn over the
                // pixels.
                FillPixelBuffer(Bits, Planes, Matrix, FinalArea, Frame, pixelData, size1);
            }

            // Interleaved RGB is regrouped into planes only when planar output is requested and
            // the attributes still show interleaved data. For example, R1G1B1R2G2B2 becomes
            // R1R2G1G2B1B2, with each plane one third of the buffer.
            if (Planes == 3 && (ushort)attributes[Keyword.PlanarConfiguration].Value == 0 && PlanarConfig == 1)
            {
                byte[] bytes = ImageUtilities.NewByteArray(pixelData.Length);
                int length = pixelData.Length / 3;
                int offset = 2 * pixelData.Length / 3;
                for (int index = 0; index < length; index++)
                {
                    bytes[index] = pixelData[index * 3];
                    bytes[index + length] = pixelData[index * 3 + 1];
                    bytes[index + offset] = pixelData[index * 3 + 2];
                }
                pixelData = bytes;
                attributes.SetPlanarConfiguration(1);
            }

            attributes.Add(new DicomAttribute(Keyword.PixelData, pixelData, attributes));
            DicomImage result = new DicomImage(attributes);
            result.ClearCaches();
            // The window spans the whole output range. Shift binds looser than minus, so for Bits
            // 12 this gives Width 4095 and Level 1 << 11 = 2048.
            result.Width = (1 << Bits) - 1;
            result.Level = 1 << Bits - 1;
            return result;
        }
    }
}
