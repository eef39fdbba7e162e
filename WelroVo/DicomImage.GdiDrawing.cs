/*
 * Renders a DICOM image into GDI+ and WIC bitmaps and draws it onto a viewer surface. DrawGdi
 * picks one of two paths. When the zoom selects GPU filtering or the view transform is not axis
 * aligned, it renders the whole image at identity and lets the surface apply the transform.
 * Otherwise it renders only the visible scaled rectangle, already transformed. RenderBitmap wraps
 * the byte buffer from RenderImage in a GDI+ Bitmap and returns a copy. Pixel reads run inside a
 * ReadLockScope on DataSet, and GDI+ work runs under DicomHelpers.GdiSyncRoot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX.Direct3D11;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using DataBox = SharpDX.DataBox;
using DataRectangle = SharpDX.DataRectangle;
using Point = System.Drawing.Point;
using Point2 = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Vector2 = SharpDX.Vector2;
using System.Windows.Forms;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM image.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Renders a frame to a texture through a temporary CurvedMprRenderer, maps that texture
        /// for reading and builds a premultiplied BGRA WIC bitmap of the requested size from the
        /// mapped memory.
        /// </summary>
        internal SharpDX.WIC.Bitmap CreateWicBitmap(Size Size, Matrix UserMatrix, int N, PixelRequest Request, RenderItemList DrawParams)
        {
            SharpDX.WIC.Bitmap Snapshot;

            using (CurvedMprRenderer Renderer = new CurvedMprRenderer())
            {
                using (TextureWrapper Output = RenderFrame(Size, UserMatrix, N, Request, Renderer, DrawParams))
                {
                    using (global::RenderContext Context = Renderer.State)
                    {
                        // Get image data from shared texture
                        // (not super efficient but for the purposes of this class it shouldn't matter)
                        DataBox SourceBox = Context.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(Output), 0, MapMode.Read, MapFlags.None);
                        // The mapped row pitch is passed along because GPU rows may be wider than
                        // Width * 4 bytes.
                        DataRectangle DestinationBox = new DataRectangle(SourceBox.DataPointer, SourceBox.RowPitch);
                        Snapshot = new SharpDX.WIC.Bitmap(GraphicsDevice.Instance().WicFactory, Size.Width, Size.Height, SharpDX.WIC.PixelFormat.Format32bppPBGRA, DestinationBox, 0);
                        // Unmapping must come after the WIC bitmap is built, since DataPointer is
                        // only valid while the subresource is mapped.
                        Context.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(Output), 0);
                    }
                }
            }

            return Snapshot;
        }

        /// <summary>
        /// Holds a ReadLockScope on DataSet for the whole ConvertImage call and returns the texture
        /// after the scope is released.
        /// </summary>
        internal virtual TextureWrapper MainDxRender(CurvedMprRenderer Renderer, ImageFrame iaf, ViewState DrawParams)
        {
            TextureWrapper Result = null;
            using (ReadLockScope CommonFramePixelReader = new ReadLockScope(DataSet))
            {
                Result = Renderer.ConvertImage(iaf, DrawParams);
            }
            return Result;
        }

        /// <summary>
        /// Copies the current image to a <see cref="Clipboard"/>.
        /// </summary>
        public void Copy()
        {
            // Wrapped as .NET does itself; Mono's clipboard keeps only an IDataObject's formats.
            Clipboard.SetDataObject(new DataObject(Bitmap()));
        }

        /// <summary>
        /// Gets the size of image as it would appear on screen, without you having to call ConvertPoint in DicomImage class.
        /// </summary>
        /// <param name="Viewer">The <see cref="DicomViewer"/> object that is displaying the image.</param>
        /// <returns></returns>
        public Size DisplaySize(DicomViewer Viewer)
        {
            // Returns 0x0 when this image is not in the viewer's collection.
            Size result = new Size();
            DicomImageCollection images = Viewer.Images;

            // The collection is locked so the index found stays valid while the cell rectangle is
            // computed from it.
            lock (images)
            {
                int index = Viewer.Images.IndexOf(this);
                if (index < 0)
                {
                    result = new Size(0, 0);
                }
                else
                {
                    Rectangle Rect = Viewer.GetCellRectangle(index, this);
                    result = Rect.Size;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the image dimenssion after applying the matrix being passed as a parameter, without having to calling DicomImage.ConvertPoint.
        /// </summary>
        /// <param name="Matrix">Matrix that need to be applied to get the correct view.</param>
        /// <returns></returns>
        public Size DisplaySize(Matrix Matrix)
        {
            // Same result as the rounded display rectangle under the given matrix, without its
            // location.
            Rectangle Rect = GetRoundedDisplayRect(Matrix);
            return Rect.Size;
        }

        /// <summary>
        /// An explicit mode always wins. Auto resolves to Monochrome when HasUncompressedData is
        /// true and to RGB otherwise.
        /// </summary>
        internal DisplayMode DisplayModeUsed
        {
            get
            {
                if (DisplayMode != DisplayMode.Auto) { return DisplayMode; }
                if (HasUncompressedData()) { return DisplayMode.Monochrome; }
                return DisplayMode.RGB;
            }
        }

        /// <summary>
        /// Gets or sets the UserMatrix - a matrix that is directly applied to the image. This may affect the zoom, rotation, skew etc.
        /// </summary>
        public Matrix UserMatrix
        {
            get
            {
                return transform;
            }
            set
            {
                // Update is called so a new matrix takes effect without a separate refresh.
                transform = value;
                this.Update();
            }
        }

        /// <summary>
        /// Clears the clip area to the back colour, draws the rendered image, then draws overlays
        /// through RenderWithTransform. The surface state is saved and restored around all of it.
        /// </summary>
        internal virtual void DrawGdi(ViewState DrawParams, IViewerSurface Renderer)
        {
            Bitmap Drawing = null;
            // An empty intersection means nothing is visible, so the method returns before taking
            // any lock.
            Rectangle ClipRectangle = Rectangle.Intersect(DrawParams.GetClipBounds(), DrawParams.GetBounds());

            if (ClipRectangle.Width == 0 || ClipRectangle.Height == 0)
            {
                return;
            }

            bool NoViewer = DrawParams.GetViewer() == null;

            using (ReadLockScope CommonFramePixelReader = new ReadLockScope(DataSet))
            {
                // The image's rounded extent under the view transform, cut to the clip bounds. In
                // the axis-aligned path only this part is rendered.
                Rectangle ScaledRectangle = GetRoundedDisplayRect(DrawParams.GetTransform());
                ScaledRectangle.Intersect(DrawParams.GetClipBounds());

                // A product of zero or less catches an empty or inverted rectangle after the
                // intersection.
                if ((ScaledRectangle.Height * ScaledRectangle.Width) <= 0)
                {
                    return;
                }

                float ViewZoom = DicomGlobal.Zoom(DrawParams.GetTransform());
                // For example, a 30-degree rotation is not axis aligned, so the image is rendered
                // unrotated and the surface rotates it while drawing.
                bool Transformed = SelectFilterMode(ViewZoom, ViewZoom) == FilterMode.Gpu || !MatrixExtensions.IsAxisAligned(DrawParams.GetTransform());

                if (Transformed)
                {
                    Rectangle rectangle1 = new Rectangle(Point.Empty, Size);
                    // Renders at native Size with an identity matrix and interpolation on. Scaling
                    // is left to the transform set on the surface below.
                    Drawing = RenderBitmap(true, new Matrix(), rectangle1, DrawParams.GetBorderWidth());
                }
                else if (DataSet.Pixels == null)
                {
                    // With no pixel data a blank bitmap the size of the bounds is drawn, so only
                    // the cleared background shows.
                    Drawing = new Bitmap(DrawParams.GetBounds().Width, DrawParams.GetBounds().Height);
                }
                else
                {
                    // Interpolation is requested only when no viewer is attached.
                    Drawing = RenderBitmap(NoViewer, DrawParams.GetTransform(), ScaledRectangle, DrawParams.GetBorderWidth());
                }

                lock (DicomHelpers.GdiSyncRoot)
                {
                    // Paired with the Restore at the end of the lock, so clip and mode changes do
                    // not leak to later drawing.
                    DrawParams.GetImageSource().Save();
                    DrawParams.GetImageSource().BufferFactory(DrawParams.GetClipBounds());

                    // With this setting colour renders default to 4 bytes per pixel, and
                    // SourceCopy makes the clear and image replace the target instead of blending
                    // with it.
                    if (DicomGlobal.MultimediaTimer == Corner.West)
                    {
                        DrawParams.GetImageSource().SetCompositingMode(CompositingMode.SourceCopy);
                    }

                    DrawParams.GetImageSource().Clear(DrawParams.GetBackColor());

                    if (Transformed)
                    {
                        // A nested Save/Restore confines the view transform to the image draw.
                        // Overlays below are drawn with their own identity matrix.
                        DrawParams.GetImageSource().Save();
                        DrawParams.GetImageSource().SetTransform(DrawParams.GetTransform());
                        DrawParams.GetImageSource().DrawImage(Drawing, PointF.Empty, new PointF(-0.5f, -0.5f));
                        DrawParams.GetImageSource().Restore();
                    }
                    else
                    {
                        // The bitmap is already scaled, so it is placed at the rectangle's
                        // location without a transform.
                        DrawParams.GetImageSource().DrawImage(Drawing, ScaledRectangle.Location, PointF.Empty);
                    }

                    // Labels blend over the image: SourceCopy is for the clear and the image only
                    // (Mono's GDI+ also keeps the last mode set past Restore).
                    DrawParams.GetImageSource().SetCompositingMode(CompositingMode.SourceOver);
                    // Overlays are limited to the visible clip rectangle.
                    RenderWithTransform(DrawParams, Renderer, ClipRectangle, new Matrix());
                    DrawParams.GetImageSource().ResetClip();
                    DrawParams.GetImageSource().Restore();
                }
            }

            // Disposed after the locks are released. The early returns happen before Drawing is
            // assigned.
            if (Drawing != null)
            {
                Drawing.Dispose();
            }
        }

        /// <summary>
        /// Returns an 8bpp grey-palette bitmap for monochrome, or a 24bpp or 32bpp colour bitmap.
        /// The colour depth comes from the ColourPixelWidth registry word.
        /// </summary>
        private Bitmap RenderBitmap(bool Interpolate, Matrix ViewMatrix, Rectangle ScaledRectangle, int DisplayCapability)
        {
            bool Monochrome = DisplayModeUsed == DisplayMode.Monochrome;
            int ColourPixelWidth = DicomGlobal.GetRegWord("ColourPixelWidth", DicomGlobal.MultimediaTimer == Corner.West ? 4 : 3);
            int BytesPerPixel = Monochrome ? 1 : ColourPixelWidth;
            PixelFormat ColourFormat = PixelFormat.Format32bppArgb;
            // Only a width of 3 gives 24bpp RGB. Any other colour width is treated as 32bpp ARGB.
            if (BytesPerPixel == 3)
            {
                ColourFormat = PixelFormat.Format24bppRgb;
            }
            PixelFormat Format = Monochrome ? PixelFormat.Format8bppIndexed : ColourFormat;

            // GDI+ keeps colour rows in blue, green, red order.
            DrawType DrawType = Monochrome ? DrawType.MONO8 : DrawType.BGR;

            int rawStride = ScaledRectangle.Width * BytesPerPixel;
            // GDI+ needs the stride to be a multiple of four. For example, width 101 at 3 bytes
            // per pixel gives 303, and (303 + 3) & ~3 gives 304.
            rawStride = (rawStride + 3) & ~3;

            GCHandle renderedPinned = default(GCHandle);
            try
            {
                byte[] rendered = RenderImage(null, null, ScaledRectangle, DrawType, ViewMatrix, ScaledRectangle, rawStride, BytesPerPixel,
                    8, null, true, DrawTarget.Lowest, DisplayCapability, true, true, Interpolate, true);
                // The render writes colour bytes only, so 4-byte rows get an opaque alpha here.
                if (BytesPerPixel == 4)
                    for (int i = 3; i < rendered.Length; i += 4) rendered[i] = 255;
                // Pinned so the garbage collector cannot move the array while the Bitmap below
                // points at it.
                renderedPinned = GCHandle.Alloc(rendered, GCHandleType.Pinned);
                IntPtr renderedIntPtr = renderedPinned.AddrOfPinnedObject();
                lock (DicomHelpers.GdiSyncRoot)
                {
                    // This Bitmap only refers to the pinned buffer and does not own it.
                    using (Bitmap drawing = new Bitmap(ScaledRectangle.Width, ScaledRectangle.Height, rawStride, Format, renderedIntPtr))
                    {
                        // SetResolution sets both axes, so either zero resolution resets both to
                        // 96 dpi.
                        if (drawing.VerticalResolution == 0)
                        {
                            drawing.SetResolution(96, 96);
                        }
                        if (drawing.HorizontalResolution == 0)
                        {
                            drawing.SetResolution(96, 96);
                        }

                        if (DrawType == DrawType.MONO8)
                        {
                            // Palette returns a copy in GDI+, so the edited palette has to be
                            // assigned back to take effect.
                            drawing.Palette = ApplyGrayPalette(drawing.Palette);
                        }

                        // The copy owns its own pixel memory, so the pinned buffer can be freed in
                        // finally while the returned bitmap stays valid.
                        return new Bitmap(drawing);
                    }
                }
            }
            finally
            {
                // The handle is not allocated if RenderImage throws, so Free is only called when
                // it is.
                if (renderedPinned.IsAllocated)
                {
                    renderedPinned.Free();
                }
            }
        }

        /// <summary>
        /// Sets each entry i to the opaque grey (i, i, i). With 256 entries, index 0 is black and
        /// 255 is white, so 8-bit values show as linear grey.
        /// </summary>
        private ColorPalette ApplyGrayPalette(ColorPalette Palette)
        {
            // If we are using a GDI DrawType, we must remap the palette for grayscale
            int colour = 0;
            while (true)
            {
                if (colour >= Palette.Entries.Length)
                {
                    break;
                }

                Palette.Entries[colour] = Color.FromArgb(255, colour, colour, colour);
                ++colour;
            }

            return Palette;
        }

        internal void DrawBorder(ViewState DrawParams, Rectangle DestinationRectangle)
        {
            // The border is drawn only when the pen is visible, has positive width and is narrower
            // than the destination in both dimensions.
            if (borderPen.Color != Color.Transparent &&
                borderPen.Width > 0 &&
                borderPen.Width < DestinationRectangle.Width &&
                borderPen.Width < DestinationRectangle.Height)
            {
                RectangleF Rectangle = DrawParams.GetBounds();
                // The stroke is centred on the path, so insetting by half the width keeps it
                // inside the bounds. For example, a 4-pixel pen insets each side by 2.
                Rectangle.Inflate(-borderPen.Width / 2, -borderPen.Width / 2);
                DrawParams.GetImageSource().DrawRectangle(borderPen, Rectangle);
            }
        }
    }
}
