/*
 * Turns the DICOM image into GDI bitmaps, draws it into a viewer page and supplies helpers for the
 * border, label overlay and coordinate transforms. DrawGdi is the main path. It clips to the
 * visible area, holds a read lock on DataSet, and builds a bitmap by one of three routes. Then,
 * under the global GraphicsHelper lock, it draws the bitmap and the state overlay and disposes the
 * bitmap. CreatePinnedBitmap and CreateBitmap share the pixel-width and format rules: monochrome
 * becomes 8-bit indexed with a gray palette, and colour becomes 24- or 32-bit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using System.Windows.Forms;
namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Renders the given frame at RenderedSize as 24bpp RGB, using the matrix that Matrix
        /// builds for that size.
        /// </summary>
        public Bitmap Bitmap(int frame)
        {
            Size size = RenderedSize;
            return Bitmap(size, PixelFormat.Format24bppRgb, Matrix(size), frame);
        }

        public void Copy()
        {
            Clipboard.SetDataObject(Bitmap());
        }

        /// <summary>
        /// Locks the viewer's image collection so the index lookup and the layout query see the
        /// same list. An image that is not in the viewer yields 0x0.
        /// </summary>
        public Size DisplaySize(DicomViewer Viewer)
        {
            Size result = default; 
            DicomImageCollection images = Viewer.Images;
            lock (images)
            {
                int num = Viewer.Images.IndexOf(this);
                if (num >= 0)
                {
                    Rectangle one_image = Viewer.GetOneImage(num, this);
                    result = one_image.Size;
                }
                else
                {
                    result = new Size(0, 0);
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves Default to Monochrome when HasValidData is true and to RGB otherwise. Any other
        /// mode is returned unchanged.
        /// </summary>
        internal DisplayMode DisplayModeUsed
        {
            get
            {
                switch (DisplayMode)
                {
                    case DisplayMode.Default:
                        if (HasValidData())
                        {
                            return DisplayMode.Monochrome;
                        }
                        return DisplayMode.RGB;
                }
                return DisplayMode;
            }
        }

        /// <summary>
        /// The setter calls Update after storing the matrix, so every assignment triggers it.
        /// </summary>
        public System.Drawing.Drawing2D.Matrix UserMatrix
        {
            get
            {
                return this.transformMatrix;
            }
            set
            {
                this.transformMatrix = value;
                this.Update();
            }
        }

        internal virtual void DrawGdi(PageViewport DrawParams, IViewerRenderer Renderer)
        {
            Bitmap bitmap = null;
            bool flag;
            bool flag2;
            Rectangle rectangle;
            Rectangle rectangle2;
            Rectangle rectangle3;
            // This is the part of the image that lies inside the view. An empty intersection means
            // nothing is visible.
            rectangle = Rectangle.Intersect(DrawParams.ImageBounds(), DrawParams.ViewBounds());

            if (rectangle.Width == 0 || rectangle.Height == 0)
            {
                return;
            }
            // True when there is no viewer. It is passed as the offscreen argument on the per-view
            // rendering path.
            flag = DrawParams.Viewer() == null;
            // The read lock stays held through rendering and drawing, so the pixel data cannot
            // change between the two.
            using (new ReadLockScope(DataSet))
            {
                rectangle2 = this.GetDisplayRectangle(DrawParams.Transform());
                rectangle2.Intersect(DrawParams.ImageBounds());
                if (rectangle2.Height * rectangle2.Width <= 0)
                {
                    return;
                }
                float zoom = DicomGlobal.Zoom(DrawParams.Transform());
                // When GPU filtering is chosen or the transform rotates or shears, the whole image
                // is rendered untransformed at its native Size, and the graphics transform maps
                // it.
                flag2 = this.SelectFilterMode(zoom, zoom) == FilterMode.Gpu || !MatrixExtensions.IsAxisAligned(DrawParams.Transform());
                if (flag2)
                {
                    rectangle3 = new Rectangle(Point.Empty, Size);
                    bitmap = this.CreatePinnedBitmap(true, new System.Drawing.Drawing2D.Matrix(), rectangle3, DrawParams.BorderWidth());
                }
                else if (DataSet.Pixels == null)
                {
                    // With no pixel data, a blank bitmap the size of the view bounds is drawn in
                    // place of the image.
                    rectangle3 = DrawParams.ViewBounds();
                    bitmap = new Bitmap(rectangle3.Width, rectangle3.Height);
                }
                else
                {
                    // On the axis-aligned CPU path, only the clipped display rectangle is
                    // rendered, already transformed, and it is drawn at that rectangle's location.
                    bitmap = this.CreatePinnedBitmap(flag, DrawParams.Transform(), rectangle2, DrawParams.BorderWidth());
                }
                // Graphics calls are serialized through the shared SyncRoot lock. The outer
                // Save/Restore pair undoes the buffer and compositing changes made for this draw.
                lock (GraphicsHelper.SyncRoot())
                {
                    DrawParams.Source().Save();
                    DrawParams.Source().BufferFactory(DrawParams.ImageBounds());
                    if (DicomGlobal.platform == CacheMode2.Direct2D)
                    {
                        // Under Direct2D, SourceCopy makes image pixels replace the destination
                        // instead of blending with it.
                        DrawParams.Source().SetCompositingMode(CompositingMode.SourceCopy);
                    }
                    if (flag2)
                    {
                        DrawParams.Source().Save();
                        DrawParams.Source().SetTransform(DrawParams.Transform());
                        DrawParams.Source().DrawImage(bitmap, PointF.Empty, new PointF(-0.5f, -0.5f));
                        DrawParams.Source().Restore();
                    }
                    else
                    {
                        DrawParams.Source().DrawImage(bitmap, rectangle2.Location, PointF.Empty);
                    }
                    // State overlays are drawn after the image with an identity matrix, clipped to
                    // the visible rectangle.
                    this.DrawWithState(DrawParams, Renderer, rectangle, new System.Drawing.Drawing2D.Matrix());
                    DrawParams.Source().ResetClip();
                    DrawParams.Source().Restore();
                    bitmap.Dispose();
                }
            }
        }

        private Bitmap CreatePinnedBitmap(bool offscreen, Matrix transform, Rectangle area, int borderWidth)
        {
            Bitmap result;
            GCHandle gchandle = default;
            try
            {
                // This is bytes per pixel: 1 for monochrome, otherwise the ColourPixelWidth
                // registry word, defaulting to 4 under Direct2D and 3 elsewhere.
                int num = (this.DisplayModeUsed == DisplayMode.Monochrome) ? 1 : DicomGlobal.GetRegWord("ColourPixelWidth", (DicomGlobal.platform == CacheMode2.Direct2D) ? 4 : 3);
                PixelFormat pixelFormat = (this.DisplayModeUsed == DisplayMode.Monochrome) ? PixelFormat.Format8bppIndexed : ((num == 3) ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
                DrawType destType = (this.DisplayModeUsed == DisplayMode.Monochrome) ? DrawType.MONO8 : DrawType.RGB32;
                // The stride rounds the row bytes up to a multiple of 4, because + binds tighter
                // than &. For example, width 101 at 3 bytes gives 303+3=306, and 306&~3 gives 304.
                gchandle = GCHandle.Alloc(this.RenderPixels(null, null, area, destType, transform, area, area.Width * num + 3 & ~3, num, 8, null, true, DicomImage.DrawOptions.Level0, borderWidth, true, true, offscreen), GCHandleType.Pinned);
                // The buffer is pinned so its address stays fixed while the GDI bitmap wraps it.
                IntPtr scan0 = gchandle.AddrOfPinnedObject();
                lock (GraphicsHelper.SyncRoot())
                {
                    // The stride here must equal the one given to RenderPixels: 4*((303+3)/4)=304
                    // for the same example.
                    Bitmap bitmap = new System.Drawing.Bitmap(area.Width, area.Height, 4 * ((area.Width * num + 3) / 4), pixelFormat, scan0);
                    if (destType == DrawType.MONO8)
                    {
                        bitmap.Palette = this.BuildGrayPalette(bitmap.Palette);
                    }
                    // Copying into a new Bitmap gives a result that does not depend on the pinned
                    // buffer, which is freed in finally.
                    result = new Bitmap(bitmap);
                }
            }
            finally
            {
                if (gchandle.IsAllocated)
                {
                    gchandle.Free();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes an opaque gray ramp where entry i is (i,i,i). This relies on the palette having
        /// at most 256 entries, which holds for 8bpp.
        /// </summary>
        private ColorPalette BuildGrayPalette(ColorPalette palette)
        {
            for (int num2 = 0; num2 < palette.Entries.Length; num2++)
            {
                palette.Entries[num2] = Color.FromArgb(255, num2, num2, num2);
            }
            return palette;
        }

        /// <summary>
        /// Uses the same format rules as CreatePinnedBitmap, but renders straight into locked
        /// bitmap bits with the stride GDI reports instead of pinning a managed buffer.
        /// </summary>
        private Bitmap CreateBitmap(bool offscreen, Matrix transform, Rectangle area, int borderWidth)
        {
            bool flag = this.DisplayModeUsed == DisplayMode.Monochrome;
            int num = flag ? 1 : DicomGlobal.GetRegWord("ColourPixelWidth", (DicomGlobal.platform == CacheMode2.Direct2D) ? 4 : 3);
            PixelFormat pixelFormat = flag ? PixelFormat.Format8bppIndexed : ((num == 3) ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
            byte[] scan0;

            Bitmap bitmap ;
            DrawType num3 =  flag ? DrawType.MONO8 : DrawType.RGB32;
            bitmap = new Bitmap(area.Width, area.Height, pixelFormat);
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadWrite, pixelFormat);
            int stride = bitmapData.Stride;
            scan0 = this.RenderPixels(null, null, area, num3, transform, area, stride, num, 8, null, true, DicomImage.DrawOptions.Level0, borderWidth, true, true, offscreen);
            // Copies the whole rendered buffer, so its length must not exceed stride times height
            // of the locked region.
            Marshal.Copy(scan0, 0, bitmapData.Scan0, scan0.Length);
            bitmap.UnlockBits(bitmapData);
            lock (GraphicsHelper.SyncRoot())
            {
                if (num3 == DrawType.MONO8)
                {
                    // Image.Palette returns a copy, so the edited palette must be assigned back to
                    // take effect.
                    bitmap.Palette = this.BuildGrayPalette(bitmap.Palette);
                }
            }
            return bitmap;
        }

        internal void DrawBorder(PageViewport viewport, Rectangle area)
        {
            // The border is drawn only with a visible colour and a positive pen width narrower
            // than the area in both directions.
            if (this.borderPen.Color != Color.Transparent
                && this.borderPen.Width > 0f
                && this.borderPen.Width < area.Width
                && this.borderPen.Width < area.Height)
            {
                RectangleF rectangleF = viewport.ViewBounds();
                // Insetting by half the pen width keeps the centred stroke inside the view bounds.
                // A 4-pixel pen insets by 2 on each side.
                rectangleF.Inflate(-this.borderPen.Width / 2f, -this.borderPen.Width / 2f);
                viewport.Source().DrawRectangle(this.borderPen, rectangleF);
            }
        }

        internal void DrawOverlay(PageViewport viewport, RenderTarget2 target, System.Drawing.Drawing2D.Matrix transform)
        {
            // Labels are rendered only when showLabels is set, into the view bounds with the
            // caller's transform.
            if (this.showLabels)
            {
                this.Render(target, viewport.ViewBounds(), transform, viewport.BorderWidth());
            }
        }

        private static float ComputeOffset(DicomAttribute attribute, int index, DicomImage.Alignment2 alignment)
        {
            // Subtracts half the alignment's numeric value from the integer at index. A value of
            // 10 with alignment 1 gives 9.5.
            return (float)attribute.GetIntValueAt(index) - (int)alignment / 2f;
        }

        private DicomLabel AddLabel(DicomLabelCollection collection, Brush brush)
        {
            // Builds a shutter label filled by the brush with a transparent outline that scales
            // with the image, then adds it to the collection.
            var label = new DicomLabel
            {
                Brush = brush,
                Pen = Pens.Transparent,
                isShutter = true,
                ScaleMode = ScaleMode.doLabelScaleImage
            };
            collection.Add(label);
            return label;
        }

        /// <summary>
        /// Returns four matrices: a translation to the area origin, a clone of the transform, a
        /// unit-square mapping onto the area, and a 1000-unit mapping. For a 200x100 area at
        /// (10,20), the point (1,1) maps to (210,120) under the third, and the fourth scales by 0.2
        /// and 0.1 per unit.
        /// </summary>
        internal Matrix[] BuildTransforms(Rectangle area, Matrix transform)
        {
            return new Matrix[]
            {
        new Matrix(1f, 0f, 0f, 1f, (float)area.X, (float)area.Y),
        transform.Clone(),
        new Matrix((float)area.Width, 0f, 0f, (float)area.Height, (float)area.X, (float)area.Y),
        new Matrix((float)area.Width / 1000f, 0f, 0f, (float)area.Height / 1000f, (float)area.X, (float)area.Y)
            };
        }
    }
}
