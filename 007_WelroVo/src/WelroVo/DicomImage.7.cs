/*
 * Turns rendered pixel buffers into GDI+ bitmaps, draws a shutter border and overlays onto a
 * viewport, builds a set of coordinate transforms, and builds labels that project another image's
 * plane onto this one. Both bitmap builders choose the format the same way: monochrome gives 8-bit
 * indexed pixels with a grey palette, and colour uses 3 or 4 bytes per pixel. Both pass the target
 * stride to RenderPixels, so the buffer's rows must match the bitmap's layout. Palette work and
 * wrapping happen under the shared GDI lock.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        private Bitmap BuildPinnedBitmap(bool bUseDicomPalette, Matrix gdiMatrix, Rectangle gdiRectEntityBoundary, int index)
        {
            int pixelWidthUsed;
            PixelFormat pixelFormatUsed;
            DrawType drawType;
            GCHandle handle = default(GCHandle);
            Bitmap bitmap;

            bool mono = DisplayModeUsed == DisplayMode.Monochrome;
            // Colour width defaults to 4 on a Bgra platform and 3 otherwise, and the
            // "ColourPixelWidth" registry word can override it; any value other than 3 then
            // selects 32bpp.
            pixelWidthUsed = mono ? 1 : DicomGlobal.GetRegWord("ColourPixelWidth", DicomGlobal.RunningPlatform == ColourSpace.Bgra ? 4 : 3);
            pixelFormatUsed = mono ? PixelFormat.Format8bppIndexed : (pixelWidthUsed == 3 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
            drawType = mono ? DrawType.MONO8 : DrawType.RGB;
            // Rounds each row up to a multiple of 4 bytes: (width * pixelWidth + 3) & ~3. For
            // example, width 101 at 3 bytes gives 303 + 3 = 306, which becomes 304.
            int stride = gdiRectEntityBoundary.Width * pixelWidthUsed+3 & ~(4-1);
            try
            {
                // The buffer is pinned so its address stays fixed while GDI+ reads it through the
                // wrapping bitmap below.
                handle = GCHandle.Alloc(RenderPixels(null, null, gdiRectEntityBoundary, drawType, gdiMatrix, gdiRectEntityBoundary, stride, pixelWidthUsed, 8, null, true, RenderSource.Nearest, index, true, true, bUseDicomPalette), GCHandleType.Pinned);
                IntPtr ptr = handle.AddrOfPinnedObject();

                lock (/*Global thread lock*/DicomUtilities.GetGdiLock())
                {
                    // A bitmap built from a scan0 pointer uses the caller's memory rather than
                    // owning it, so it is only valid while the handle stays pinned.
                    Bitmap raw = new Bitmap(gdiRectEntityBoundary.Width, gdiRectEntityBoundary.Height, stride, pixelFormatUsed, ptr);
                    if (drawType == DrawType.MONO8)
                    {
                        // Palette returns a copy, so the edited palette has to be assigned back to
                        // take effect.
                        raw.Palette = BuildGreyPalette(raw.Palette);
                    }
                    // Copying into a new bitmap gives pixel memory owned by GDI+, which makes the
                    // returned bitmap outlive the unpinning in the finally block.
                    bitmap = new Bitmap(raw);
                }
            }
            finally
            {
                // If Alloc itself throws, the handle is still default and unallocated, so nothing
                // is freed.
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
            return bitmap;
        }

        private ColorPalette BuildGreyPalette(ColorPalette cp)
        {
            for (int i = 0; i < cp.Entries.Length; i++)
            {
                // Entry i becomes opaque grey of level i, so the 8-bit pixel values display
                // directly as intensities.
                cp.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            return cp;
        }

        /// <summary>
        /// Instead of pinning, this renders straight into the locked bits of a fresh bitmap, using
        /// the stride GDI+ reports so the rendered rows line up with the bitmap's.
        /// </summary>
        private Bitmap CreateBitmap(bool bUseDicomPalette, Matrix gdiMatrix, Rectangle gdiRectEntityBoundary, int index)
        {
            bool mono = DisplayModeUsed == DisplayMode.Monochrome;
            int pixelWidthUsed = mono ? 1 : DicomGlobal.GetRegWord("ColourPixelWidth", DicomGlobal.RunningPlatform == ColourSpace.Bgra ? 4 : 3);
            PixelFormat pixelFormatUsed = mono ? PixelFormat.Format8bppIndexed : (pixelWidthUsed == 3 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
            DrawType drawType = mono ? DrawType.MONO8 : DrawType.RGB;
            Bitmap bitmap = new Bitmap(gdiRectEntityBoundary.Width, gdiRectEntityBoundary.Height, pixelFormatUsed);
            BitmapData data1 = bitmap.LockBits(new Rectangle(0, 0, gdiRectEntityBoundary.Width, gdiRectEntityBoundary.Height), ImageLockMode.ReadWrite, pixelFormatUsed);
            int stride = data1.Stride;
            byte[] src = RenderPixels(null, null, gdiRectEntityBoundary, drawType, gdiMatrix, gdiRectEntityBoundary, stride, pixelWidthUsed, 8, null, true, RenderSource.Nearest, index, true, true, bUseDicomPalette);
            // The whole rendered array is copied, so RenderPixels must return no more than stride
            // times height bytes.
            Marshal.Copy(src, 0, data1.Scan0, src.Length);
            bitmap.UnlockBits(data1);

            lock (/*Global thread lock*/DicomUtilities.GetGdiLock())
            {
                if (drawType == DrawType.MONO8)
                {
                    bitmap.Palette = BuildGreyPalette(bitmap.Palette);
                }
                return bitmap;
            }
        }

        internal void DrawShutterOutline(ViewportState app, Rectangle gdiRectViewPort)
        {
            // The border is drawn only when the pen is visible, has a positive width, and is
            // narrower than the viewport in both directions.
            if (borderPen.Color != Color.Transparent
                && borderPen.Width > 0
                && borderPen.Width < gdiRectViewPort.Width
                && borderPen.Width < gdiRectViewPort.Height)
            {
                RectangleF rectangle = app.Bounds();
                // The rectangle is moved inward by half the pen width so the centred stroke stays
                // inside the bounds. A pen 4 wide is inset by 2 on each side.
                rectangle.Inflate(-borderPen.Width / 2, -borderPen.Width / 2);
                app.Source().DrawRectangle(borderPen, rectangle);
            }
        }

        /// <summary>
        /// Renders the overlays when they are visible.
        /// </summary>
        /// <param name="app">The viewport.</param>
        /// <param name="surface">The surface to render to.</param>
        /// <param name="gdiMatrix">The GDI matrix.</param>
        internal void RenderOverlays(ViewportState app, RenderSurface surface, Matrix gdiMatrix)
        {
            if (overlayVisible)
            {
                // Rendering uses the viewport bounds and grid size and is skipped entirely while
                // overlays are hidden.
                Render(surface, app.Bounds(), gdiMatrix, app.GridSize());
            }
        }

        internal Matrix[] CreateTransforms(Rectangle rect, Matrix gdiMatrix)
        {
            // The four transforms are: a translation to the rectangle's origin, a clone of the
            // caller's matrix so consumers cannot change the original, a unit square scaled to the
            // rectangle, and a 0–1000 space scaled to it. For a 200×100 rectangle at (10,20), the
            // point (500,500) in the last space maps to (110,70).
            return new Matrix[] {
                new Matrix (1f, 0f, 0f, 1f, (float)rect.X, (float)rect.Y),
                gdiMatrix.Clone(),
                new Matrix ((float)rect.Width, 0f, 0f, (float)rect.Height, (float)rect.X, (float)rect.Y),
                new Matrix ((float)rect.Width / 1000f, 0f, 0f, (float)rect.Height / 1000f, (float)rect.X, (float)rect.Y)
            };
        }

        private static float CalculateLabelOffset(DicomAttribute element, int index, EdgeAxis axis)
        {
            // Subtracts half of the axis's numeric value from the integer at the index. For
            // example, a value of 10 with an axis value of 4 gives 8.
            return element.GetIntValue(index) - ((float)axis / 2f);
        }

        private DicomLabel AddShutterLabel(DicomLabelCollection labels, Brush brush)
        {
            // The label has a transparent outline, is flagged as a shutter, scales with the image,
            // and is returned so the caller can set its geometry.
            DicomLabel label = new DicomLabel
            {
                Brush = brush,
                Pen = Pens.Transparent,
                isShutter = true,
                ScaleMode = ScaleMode.doLabelScaleImage
            };
            ((Collection<DicomLabel>)labels).Add(label);
            return label;
        }

        /// <summary>
        /// Reference the line for a given intersection
        /// </summary>
        /// <param name="Intersection">whether or not the line is an intersection</param>
        public DicomLabel ReferenceLine(DicomImage Image, bool Intersection)
        {
            // The two images must share a frame of reference; otherwise exception 449 is thrown.
            if (DataSet[Keyword.FrameOfReferenceUID].String != Image[Keyword.FrameOfReferenceUID].String)
            {
                throw new DicomException((DicomDataCodec)null, 449);
            }

            var plane = GetPositionInfo(Size.Empty, Frame);
            var im = Image.GetPositionInfo(Size.Empty, Image.Frame);

            if (!plane.IsFlipped || !im.IsFlipped)
            {
                throw new DicomException((DicomDataCodec)null, 450);
            }

            double width = im.PlaneSize.Width;
            double height = im.PlaneSize.Height;

            var normal = plane.SurfaceNormal();
            // Together with the normal, d gives this image's plane as n·x + d = 0.
            var d = -Vector3D.DotProduct(normal, (Vector3D)plane.Origin);
            PointF[] points = new PointF[4];
            DicomLabel line = new DicomLabel
            {
                ScaleMode = ScaleMode.doLabelScaleImage
            };

            if (Intersection)
            {
                var pp = im.Origin - plane.Origin;
                var q = new Vector3D[2];
                var dd = Vector3D.DotProduct(normal, im.Axis1);
                var e = Vector3D.DotProduct(normal, im.Axis2);

                // When both of the other image's axes are nearly perpendicular to the normal, the
                // planes are treated as parallel, and the method returns a text label at 0,0
                // instead of a line.
                if (Math.Abs(dd) < 0.01 && Math.Abs(e) < 0.01)
                {
                    line.LabelType = LabelType.Text;
                    line.Text = "Images are parallel";
                    line.Left = 0;
                    line.Top = 0;
                    return line;
                }

                // The method solves along the axis with the larger dot product so it does not
                // divide by a near-zero value.
                if (Math.Abs(dd) > Math.Abs(e))
                {
                    // This solves n·(pp + a·axis) = 0 for a, which gives where one edge of the
                    // other image crosses this plane. The second point uses the opposite edge,
                    // offset by height or width.
                    var a = -Vector3D.DotProduct(normal, pp) / Vector3D.DotProduct(normal, im.Axis1);
                    q[0] = im.Axis1 * a + pp;
                    var c = pp + im.Axis2 * height;
                    a = -Vector3D.DotProduct(normal, c) / Vector3D.DotProduct(normal, im.Axis1);
                    q[1] = im.Axis1 * a + c;
                }
                else
                {
                    var a = -Vector3D.DotProduct(normal, pp) / Vector3D.DotProduct(normal, im.Axis2);
                    q[0] = im.Axis2 * a + pp;
                    var c = pp + im.Axis1 * width;
                    a = -Vector3D.DotProduct(normal, c) / Vector3D.DotProduct(normal, im.Axis2);
                    q[1] = im.Axis2 * a + c;
                }

                for (int i = 0; i < 2; i++)
                {
                    // The points are relative to this plane's origin and are expressed in its
                    // axes, then divided by Angle2 and Distance to get label coordinates.
                    var b = Vector3D.DotProduct(q[i], plane.Axis1);
                    var c = Vector3D.DotProduct(q[i], plane.Axis2);
                    points[i] = new PointF((float)(b / plane.Angle2), (float)(c / plane.Distance));
                }

                line.LabelType = LabelType.Line;
                line.Area = RectangleF.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);
                return line;
            }

            for (int i1 = 0; i1 < 4; i1++)
            {
                // i1 % 2 picks the width offset and i1 / 2 picks the height offset, so the corners
                // are 0=(0,0), 1=(w,0), 2=(0,h) and 3=(w,h).
                var v = (Vector3D)(im.Origin + (im.Axis1 * (i1 % 2) * width) + (im.Axis2 * (i1 / 2) * height));
                var d1 = d + Vector3D.DotProduct(normal, v);
                // Each corner is moved along the normal by its plane-equation value, which puts it
                // on the plane when the normal has unit length, and is then made relative to the
                // plane's origin.
                var v1 = (Vector3D)(v - (normal * d1) - plane.Origin);
                var d2 = Vector3D.DotProduct(v1, plane.Axis1);
                var e1 = Vector3D.DotProduct(v1, plane.Axis2);
                points[i1] = new Point((int)(d2 / plane.Angle2), (int)(e1 / plane.Distance));
            }

            // When corner 0 coincides with corner 1 or corner 2, the image collapses to a line, so
            // only the span from corner 0 to corner 3 is stored.
            if (points[0] == points[1] || points[0] == points[2])
            {
                line.LabelType = LabelType.Line;
                line.Left = (short)points[0].X;
                line.Top = (short)points[0].Y;
                line.Width = (short)(points[3].X - points[0].X);
                line.Height = (short)(points[3].Y - points[0].Y);
            }
            else
            {
                line.LabelType = LabelType.Polygon;
                int b = 0;
                // Swapping indices 2 and 3 visits the corners in the order 0, 1, 3, 2, which
                // traces around the rectangle instead of across its diagonal.
                while (b < 4)
                {
                    int c;
                    switch (b)
                    {
                        case 3:
                            c = 2;
                            break;
                        case 2:
                            c = 3;
                            break;
                        default:
                            c = b;
                            break;
                    }
                    line.AddPoint(new PointF(points[c].X, points[c].Y));
                    ++b;
                }
            }

            return line;
        }
    }
}
