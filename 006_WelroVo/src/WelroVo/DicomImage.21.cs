using System;
using SD = System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Sub class of the Image class that is specific to DICOM images
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Determines how the image acts in cine mode
        /// </summary>
        public CineMode CineMode
        {
            get
            {
                return cineMode;
            }

            set
            {
                if (value == cineMode)
                    return;

                // The frame is captured before the mode changes so that it can be adjusted below
                // and passed to AdvanceFrame as the starting frame.
                int CurFrame = Frame;
                cineMode = value;

                // stop any timing driven cine that is currently running
                {
                    // Unsubscribes the handler added below when cine starts with a positive
                    // CineRate; removing a handler that is not subscribed has no effect.
                    DicomGlobal.MilliSecondEvent -= UpdateCineTimer;
                }

                if (cineMode != CineMode.noCine && CineRate > 0)
                {
                    // Frame intervals are recomputed from the data set each time cine starts, so
                    // timing follows the current data.
                    frameIntervals = DataSet.GetFrameRates().Select(t => ScaleToPixels(t));

                    // start the clock EVENT for getting milliseconds
                    DicomGlobal.MilliSecondEvent += UpdateCineTimer;
                    // Sets the baseline that UpdateCineTimer measures elapsed milliseconds from.
                    cineElapsed = DicomGlobal.ElapsedMillseconds;
                }

                if (cineMode == CineMode.doCineForward)
                {
                    // at the last frame, so start again from the first one
                    if (currentFrame == FrameCount)
                    {
                        // Forward cine sitting on the last frame wraps to frame 1, so playback
                        // does not stop at once.
                        CurFrame = 1;
                    }
                }

                if (cineMode == CineMode.doCineReverse)
                {
                    if (currentFrame == 1)
                    {
                        // Reverse cine sitting on frame 1 wraps to the last frame.
                        CurFrame = FrameCount;
                    }
                }

                cineStartTime = DateTime.Now;

                if (value != CineMode.noCine)
                {
                    // The frame is set with the third argument as the inverse of RealTimeCine.
                    AdvanceFrame(CurFrame, true, !RealTimeCine);
                    // Clears only the CineLoop bit of CacheMode and leaves the other cache flags
                    // unchanged.
                    CacheMode &= ~CacheTypes.CineLoop;
                }
            }
        }

        /// <summary>
        /// Gets or sets the interval in milliseconds during cine loop that an image should change when in cine loop mode.
        /// </summary>
        public float CineRate
        {
            get
            {
                return ColorPresets;
            }

            set
            {
                ColorPresets = value;
                var mode = CineMode;
                if (mode != CineMode.noCine)
                {
                    CineMode = CineMode.noCine;
                    CineMode = mode;
                }
            }
        }

        /// <summary>
        /// Turns on unsharp enhancement for DicomImages only
        /// If an UnsharpEnhancment of > 0 is used, this will turn on UnsharpMask for the image.
        /// </summary>
        public float UnsharpEnhancement
        {
            get
            {
                return zoomFactor;
            }

            set
            {
                zoomFactor = value;
                InvalidateDisplayB();
            }
        }

        /// <summary>
        /// Gets or sets the filter mode to use when magnifying an image.
        /// </summary>
        public FilterMode MagnificationMode
        {
            set
            {
                magnificationFilter = value;

                InvalidateDisplayB();
            }

            get
            {
                return magnificationFilter;
            }
        }

        /// <summary>
        /// Gets or sets the filter mode to use when minifying an image.
        /// </summary>
        public FilterMode MinificationMode
        {
            set
            {
                filterMode = value;

                InvalidateDisplayB();
            }

            get
            {
                return filterMode;
            }
        }

        /// <summary>
        /// Gets or sets the amount of pixels to involve in the filtering operation when magnification or minification takes place.
        /// A larger number will result in a less crisp image, while a smaller number will result in more a crisp but with a risk of
        /// too much anti-aliasing and flickering.
        /// </summary>
        public int FilterLength
        {
            get
            {
                return extraFlags;
            }

            set
            {
                extraFlags = value;

                InvalidateDisplayB();
            }
        }

        /// <summary>
        /// UnsharpMaskLength indicates how many iterations of unsharp masking to apply to the image before presentation.
        /// Set this property to 0 to switch off unsharp masking.
        /// </summary>
        public int UnsharpLength
        {
            get
            {
                return overlayCount;
            }

            set
            {
                overlayCount = value;

                InvalidateDisplayB();
            }
        }

        /// <summary>
        /// Array of DicomMaskRange objects contains numerous DicomMaskRange objects which can be used to create complex
        /// masking of the image to be placed at certain frame ranges and to stand in different levels of priority
        /// </summary>
        public DicomMaskRange[] MaskRanges
        {
            get
            {
                return maskRangeArray;
            }

            set
            {
                maskRangeArray = value;
                InvalidateDisplayB();
            }
        }

        /// <summary>
        /// Applies a simple Mask or array of Masks to the image frames
        /// <param name="Frames">an array containing the frames to apply the mask to</param>
        /// <param name="mode">the mode of the mask which can be doSubtraction, doAddition or doDivision</param>
        /// </summary>
        public void SetSimpleMasking(int[] Frames, MaskMode mode)
        {
            var m = new DicomMaskRange() { MaskFrames = Frames };
            // Replaces any existing mask ranges with a single range.
            MaskRanges = new DicomMaskRange[1];
            m.Mode = mode;
            MaskRanges[0] = m;
        }

        /// <summary>
        /// Applies a simple Mask or array of Masks to the image frames
        /// <param name="Frame">a frame to apply the simple mask to</param>
        /// <param name="mode">the mode of the mask which can be doSubtraction, doAddition or doDivision</param>
        /// </summary>
        public void SetSimpleMasking(int Frame, MaskMode mode)
        {
            // A single frame is wrapped in a one-element array and handled as the array overload.
            SetSimpleMasking(new int[] { Frame }, mode);
        }

        /// <summary>
        /// Converts image coordinates of a DicomViewer to World coordinates
        /// </summary>
        /// <param name="ImageLocation"></param>
        /// <param name="Viewer"></param>
        /// <returns></returns>
        public virtual Point3D? ImageToWorld(SD.PointF ImageLocation, DicomViewer Viewer = null)
        {
            // Without a viewer, the image's own Size is used in place of the viewer cell size.
            return ImageToWorld(ImageLocation, Viewer == null ? Size : CellSize(Viewer));
        }

        /// <summary>
        /// Converts pixel coordinates on a DicomImage to World coordinates
        /// </summary>
        internal virtual Point3D? ImageToWorld(SD.PointF ImageLocation, SD.Size Size)
        {
            var ip = ResolvePositionInfo(Size, Frame);
            if (!ip.IsVisible)
                return null;

            // X runs along Axis scaled by Spacing2, and Y runs along Direction scaled by
            // Thickness. For example, with Spacing2 = 0.5, an X of 10 lies 5 units along Axis from
            // Origin.
            return ip.Origin + ip.Axis * ip.Spacing2 * ImageLocation.X + ip.Direction * ip.Thickness * ImageLocation.Y;
        }


        /// <summary>
        /// Converts screen coordinates of a DicomViewer to World coordinates
        /// </summary>
        /// <param name="ScreenLocation"></param>
        /// <param name="Viewer"></param>
        /// <returns></returns>
        public Point3D? ScreenToWorld(SD.PointF ScreenLocation, DicomViewer Viewer)
        {
            // Removes the cell's offset within the viewer so the location becomes relative to this
            // image's cell.
            ScreenLocation -= (SD.Size)CellLocation(Viewer);
            return ScreenToWorld(ScreenLocation, CellSize(Viewer));
        }

        /// <summary>
        /// Converts screen coordinates a DicomImage to World coordinates
        /// This is not cell location adjusted
        /// </summary>
        internal virtual Point3D? ScreenToWorld(SD.PointF ScreenLocation, SD.Size Size)
        {
            // The inverse of the display matrix maps a cell-relative screen point back to image
            // pixel coordinates.
            var ImagePosition = MatrixExtensions.TransformPoint(MatrixExtensions.InvertMatrix(Matrix((SD.SizeF)Size)), ScreenLocation);
            return ImageToWorld(ImagePosition, Size);
        }

        /// <summary>
        /// Converts screen coordinates on a DicomViewer to image pixel coordinates
        /// </summary>
        public virtual SD.PointF? ScreenToImage(SD.PointF ScreenLocation, DicomViewer Viewer)
        {
            // Uses the viewer's matrix for this image's index in Viewer.Images, so the image must
            // be in that collection.
            return MatrixExtensions.TransformPoint(MatrixExtensions.InvertMatrix(Viewer.Matrix(Viewer.Images.IndexOf(this))), ScreenLocation);
        }

        /// <summary>
        /// Converts image pixel coordinates on a DicomViewer to screen coordinates
        /// </summary>
        public virtual SD.PointF? ImageToScreen(SD.PointF ImageCoordinates, DicomViewer Viewer)
        {
            return MatrixExtensions.TransformPoint(Viewer.Matrix(Viewer.Images.IndexOf(this)), ImageCoordinates);
        }

        /// <summary>
        /// Returns the distance from a point to the Frame's plane
        /// </summary>
        public virtual float? DistanceFromPoint(Point3D Point, int Frame)
        {
            var ip = ImagePlane(Frame);

            if (!ip.HasValue)
                return null;

            // Frames are numbered from 1 to FrameCount, so any value outside that range gives
            // null.
            if (Frame <= 0 || Frame > FrameCount)
                return null;

            var r = ip.Value;
            return (float)r.GetDistance(Point);
        }

        /// <summary>
        ///  Converts World coordinates to a DicomViewer's image pixel coordinates
        /// </summary>
        public SD.PointF WorldToImage(Point3D WorldLocation, DicomViewer Viewer, int Frame)
        {
            return WorldToImage(WorldLocation, CellSize(Viewer), Frame);
        }

        /// <summary>
        /// Converts World coordinates to the image pixel coordinates on a DicomImage
        /// </summary>
        internal virtual SD.PointF WorldToImage(Point3D WorldLocation, SD.Size Size, int Frame)
        {
            var ip = ResolvePositionInfo(Size, Frame);
            // This is the inverse of ImageToWorld: the offset from Origin is projected onto each
            // axis and divided by its spacing. For example, an offset of 5 along Axis with
            // Spacing2 = 0.5 gives X = 10.
            return new SD.PointF() { X = (float)(Vector3D.DotProduct(WorldLocation - ip.Origin, ip.Axis) / ip.Spacing2),
                                     Y = (float)(Vector3D.DotProduct(WorldLocation - ip.Origin, ip.Direction) / ip.Thickness)};
        }

        /// <summary>
        /// Converts World coordinates to a DicomViewer's screen coordinates
        /// </summary>
        public SD.PointF WorldToScreen(Point3D WorldLocation, DicomViewer Viewer)
        {
            return WorldToScreen(WorldLocation, CellSize(Viewer));
        }

        /// <summary>
        /// Converts World coordinates to a DicomImage's screen coordinates
        /// </summary>
        internal virtual SD.PointF WorldToScreen(Point3D WorldLocation, SD.Size Size)
        {
            var ip = ResolvePositionInfo(Size, Frame);
            var ip2 = new SD.PointF();
            ip2.X = (float)(Vector3D.DotProduct(WorldLocation - ip.Origin, ip.Axis) / ip.Spacing2);
            ip2.Y = (float)(Vector3D.DotProduct(WorldLocation - ip.Origin, ip.Direction) / ip.Thickness);
            // The image-space projection is then passed through the display matrix to give screen
            // coordinates.
            return MatrixExtensions.TransformPoint(Matrix((SD.SizeF)Size), ip2);
        }

        internal bool HasFeature(PresentationStateFeatures psf)
        {
            // True when any flag in psf is among the features in use.
            return (psf & PresentationStateFeaturesUsed) != 0;
        }

        /// <summary>
        /// Returns the image rendering as a BitmapImage object, within which is exists as a streamed BMP format image
        /// </summary>
        /// <param name="ForceRender"></param>
        /// <returns></returns>
        public BitmapImage BitmapImage(bool ForceRender)
        {
            try
            {
                if (ForceRender)
                    bitmapCache = null;

                if (bitmapCache == null)
                {
                    var bmp = Bitmap();
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                        bitmapCache = new BitmapImage();
                        bitmapCache.BeginInit();
                        // OnLoad reads the whole stream during EndInit, which is needed because
                        // the MemoryStream is disposed when the using block ends.
                        bitmapCache.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapCache.StreamSource = ms;
                        bitmapCache.EndInit();
                    }
                }
                return bitmapCache;
            } catch (Exception ex)
            {
                // Any rendering failure is logged and null is returned instead of throwing.
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error while rendering BitmapImage: " + ex.Message);
                return null;
            }
        }

        internal virtual float EffectiveDownSample()
        {
            return 1f;
        }

        internal Texture2DResource RenderFrame(ImageRenderer renderer, ImageFrame frame, PageViewport viewport)
        {
            Texture2DResource result;

            // A full render happens only when the viewport is dirty and pixel data exists.
            // Otherwise a transparent background surface is returned.
            if (viewport.IsDirty() && DataSet.Pixels != null)
            {
                result = MainDxRender(renderer, frame, viewport);

                // A second pass is needed only when the image is scaled or the viewport is
                // selected.
                if (viewport.Scale() != 1f || viewport.IsSelected())
                {
                    var transform = new SD.Drawing2D.Matrix();
                    transform.Scale(viewport.Scale(), viewport.Scale());
                    // Prepending the half-pixel translation applies it before the scale.
                    transform.Translate(0.5f, 0.5f, SD.Drawing2D.MatrixOrder.Prepend);
                    var parameters = ImageParameters.FromSize(viewport.ViewBounds().Size);
                    result = renderer.RenderToTarget(result, frame, viewport.ViewBounds().Size, parameters, transform, viewport.IsEnabled());
                }
            }
            else
            {
                // The background is cleared to transparent black.
                result = renderer.CreateBackgroundSurface(viewport.ViewSize(), viewport.PixelFormat(), true, new SharpDX.Vector4(0f, 0f, 0f, 0f), false);
            }

            if (viewport.IsVisible())
            {
                using (var context = renderer.Owner())
                {
                    // The current Direct2D target is kept so that it can be restored after drawing
                    // into this frame's surface.
                    var previousTarget = context.d2dContext.Target;
                    try
                    {
                        using (var surface = Texture2DResource.ToTexture2D(result).QueryInterface<SharpDX.DXGI.Surface>())
                        using (var bitmap = new SharpDX.Direct2D1.Bitmap1(context.d2dContext, surface, renderer.CreateBitmapProperties()))
                        {
                            context.d2dContext.Target = bitmap;
                            var location = viewport.ViewBounds().Location;
                            // The viewport is shifted so drawing is relative to the surface
                            // origin. It is shifted back afterwards so the caller sees the
                            // viewport unchanged.
                            viewport.OffsetBy(-location.X, -location.Y);
                            DrawWithState(viewport, renderer, viewport.ImageBounds(), new SD.Drawing2D.Matrix());
                            viewport.OffsetBy(location.X, location.Y);
                        }
                        // Restores the target on the normal path. If drawing throws, the target is
                        // not restored here.
                        context.d2dContext.Target = previousTarget;
                    }
                    finally
                    {
                        // Releases the reference obtained when the Target property was read.
                        if (previousTarget != null)
                            previousTarget.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the viewer to show an image in as large as possible without stretching
        /// </summary>
        /// <param name="Viewer">The viewer</param>
        public void CurrentToNoStretch(DicomViewer Viewer)
        {
            // The matrix is taken before switching to NoStretch so the image's current screen
            // placement can be preserved.
            var m = Matrix(Viewer);
            StretchMode = StretchModes.NoStretch;
            // Zoom is set from the old matrix so the displayed size stays the same under
            // NoStretch.
            Zoom = DicomGlobal.Zoom(m);
            Scroll = SD.Point.Empty;
            var m2 = Matrix(Viewer);
            // Scroll is first reset to zero, and the matrices are compared. The difference in
            // offsets becomes the scroll, which keeps the image at the same screen position.
            Scroll = new SD.PointF(m.OffsetX - m2.OffsetX, m.OffsetY - m2.OffsetY);
        }

        /// <summary>
        /// Applies externally supplied and compiled Direct3D pixel-shaders to an image.
        /// To remove shaders, call this method with a null code value.
        /// </summary>
        /// <param name="code">Compiled pixel-shader</param>
        public void SetExternalShader(byte[] code)
        {
            if (code == null)
            {
                pixelShader = null;
            }
            else
            {
                // The shader is created on the shared DirectXContext device from already compiled
                // bytecode.
                pixelShader = new SharpDX.Direct3D11.PixelShader(DirectXContext.GetInstance().Device3D, code);
            }

            InvalidateDisplayB();
        }
    }
}
