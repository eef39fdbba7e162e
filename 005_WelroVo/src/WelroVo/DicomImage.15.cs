using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.IO;
using WelroVo.Internal;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using System.Security.Policy;

namespace WelroVo
{
    public partial class DicomImage :  IDisposable
    {
        /// <summary>
        /// Setting a mode equal to the current one returns at once, so the timer subscription and
        /// the displayed frame stay as they are.
        /// </summary>
        public Enums.CineMode CineMode
        {
            get
            {
                return cineMode;
            }
            set
            {
                if (cineMode == value)
                {
                    return;
                }

                // The frame is read before the mode changes, because the wrap-around checks below
                // may replace it and setImage needs the value shown now.
                var frame = Frame;
                
                cineMode = value;

                // The handler is removed whenever a sequence exists, so a timer subscription is
                // dropped whenever a previous start could have added one.
                if (cineSequence != null)
                {
                    DicomGlobal.MilliSecondEvent -= new DicomGlobal.TimerTickHandler(this.CineTick);
                }

                // A new sequence is built and the tick handler added only for a moving mode with a
                // positive rate; stopping or a zero rate leaves the handler off.
                if (cineMode != Enums.CineMode.doCineStop && GraphicsContext > 0.0f)
                {
                    cineSequence = DataSet.GetFrameRates().Select<float, float>(ScaleByZoom);

                    DicomGlobal.MilliSecondEvent += new DicomGlobal.TimerTickHandler(this.CineTick);
                    // The start time is recorded right after subscribing so elapsed time for the
                    // first tick is measured from this moment.
                    cineStartMillis = (float)DicomGlobal.ElapsedMillseconds;
                }

                // Forward play from the last frame restarts at frame 1 instead of stopping
                // straight away at the end.
                if (cineMode == Enums.CineMode.doCineForward && frameIndex == FrameCount)
                {
                    frame = 1;
                }
                // Reverse play from frame 1 starts again at the last frame for the same reason.
                if (cineMode == Enums.CineMode.doCineReverse && frameIndex == 1)
                {
                    frame = FrameCount;
                }

                lastFrameTime = DateTime.Now;

                // Value and cineMode are equal here; for a moving mode the starting frame is shown
                // now, and the cine cache flag is cleared from CacheMode.
                if (value != Enums.CineMode.doCineStop)
                {
                    setImage(frame, true, RealTimeCine == false);
                    CacheMode &= ~Enums.CacheTypes.CineCache;
                }
            }
        }

        /// <summary>
        /// Returns or sets the cine rate in frames per second.
        /// </summary>
        public float CineRate
        {
            get
            {
                return GraphicsContext;
            }
            set
            {
                // The rate is stored in GraphicsContext, which CineMode also reads as the rate.
                GraphicsContext = value;
                // The current mode is stopped and set again so a running cine picks up the new rate
                // at once.
                var mode = CineMode;
                CineMode = Enums.CineMode.doCineStop;
                CineMode = mode;
            }
        }


        /// <summary>
        /// Returns or sets the unsharp enhancement to be applied to the image. Range[0 1
        /// </summary>
        public float UnsharpEnhancement
        {
            get
            {
                return cachedLevel;
            }
            set
            {
                // Each enhancement and filter setter clears the caches so the next render uses the
                // new value instead of an image built with the old one.
                cachedLevel = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Returns or sets the enhance mode to be applied when magnifying the image.
        /// </summary>
        public Enums.FilterMode MagnificationMode
        {
            get
            {
                return magnificationFilter;
            }
            set
            {
                magnificationFilter = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Returns or sets the enhance mode to be applied when minifying the image.
        /// </summary>
        public Enums.FilterMode MinificationMode
        {
            get
            {
                return filterMode;
            }
            set
            {
                filterMode = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Returns or sets the filter length of the enhance mode to be applied.
        /// </summary>
        public int FilterLength
        {
            get
            {
                return cachedFrame;
            }
            set
            {
                // FilterLength is stored in cachedFrame; the setter clears caches like the other
                // filter settings.
                cachedFrame = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Returns or sets the unsharp filter length to used in unsharp enhancements
        /// </summary>
        public int UnsharpLength
        {
            get
            {
                return unsharpLength;
            }
            set
            {
                unsharpLength = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Returns or sets the image array of masking settings
        /// </summary>
        public DicomMaskRange[] MaskRanges 
        {
            get
            {
                return MaskRangeStore;
            }
            // Assigning a new array clears caches; changing elements of the array that is already
            // stored does not go through this setter.
            set
            {
                MaskRangeStore = value;
                ClearCaches();
            }
        }

        /// <summary>
        /// Sets a simple mask on the listed frame
        /// </summary>
        /// <param name="Frames">Frames to apply the settings on. If mode is MaskFramesNotInArray, this is the sub tracted frame</param>
        /// <param name="mode">MaskFramesInArray, MaskFramesNotInArray</param>
        public void SetSimpleMasking(int[] Frames, Enums.MaskMode mode)
        {
            // Any existing mask ranges are replaced by one range holding these frames and this
            // mode.
            var msk = new DicomMaskRange();
            msk.MaskFrames = Frames;
            // The property setter runs here and clears caches; the element is filled in after
            // that, into the same array.
            MaskRanges = new DicomMaskRange[1];
            msk.Mode = mode;
            MaskRanges[0] = msk;
        }

        /// <summary>
        /// Sets a simple mask on the listed frame
        /// </summary>
        /// <param name="Frame">Frame to apply the settings on</param>
        /// <param name="mode">MaskFramesInArray, MaskFramesNotInArray</param>
        public void SetSimpleMasking(int Frame, Enums.MaskMode mode)
        {
            SetSimpleMasking(new int[] { Frame }, mode);
        }
        
        /// <summary>
        /// Transform from image coordinates to world coordinates, i.e. the 3D coordinate space in which the image plane of each image in the viewer exists. Results are only valid for images with
        /// whom world planes are considered related to each other. If Viewer is supplied, resulting coordinates are valid for the images in the supplied viewer; otherwise, coordinates are valid
        /// for the full source image.
        /// </summary>
        /// <param name="ImageLocation">The image coordinates to be transformed.</param>
        /// <param name="Viewer">An optional DicomViewer param indicating that the resulting coordinates should be valid for the images in the supplied viewer</param>
        /// <returns>A Nullable Point3D in world coordinates; null if transformation not possible.</returns>
        public virtual Point3D? ImageToWorld(PointF ImageLocation, DicomViewer Viewer = null)
        {
            var result = ImageToWorld(ImageLocation, Viewer is null ? Size : CellSize(Viewer));
            return result;
        }
        internal virtual Point3D? ImageToWorld(PointF ImageLocation, Size Size)
        {
            // This returns null unless the sizing reports IsFlipped as true.
            var S = Sizing(Size, Frame);
            if (S.IsFlipped == false)
            {
                return default(Point3D?);
            }
            // The world point is origin + row direction × Depth × X + column direction × Thickness
            // × Y. For example, with Depth 0.5, Thickness 0.5 and image point (10, 4), it lies 5
            // units along the row direction and 2 along the column direction.
            var result = S.Origin + S.RowDirection * S.Depth * ImageLocation.X + S.ColumnDirection * S.Thickness * ImageLocation.Y;
            return result;
        }

        /// <summary>
        /// Transform from screen coordinates to world coordinates, i.e. the 3D coordinate space in which the image plane of each image in the viewer exists. Results are only valid for images with
        /// whom world planes are considered related to each other. Matrices of viewers are considered; therefore coordinates are valid for the images in the supplied viewer
        /// </summary>
        /// <param name="ScreenLocation">The screen coordinates to be transformed.</param>
        /// <param name="Viewer">An DicomViewer param indicating that the resulting coordinates should be valid for the images in the supplied viewer</param>
        /// <returns>A Nullable Point3D in world coordinates; null if transformation not possible.</returns>
        public Point3D? ScreenToWorld(PointF ScreenLocation, DicomViewer Viewer)
        {
            // The screen point is moved so it is relative to the image's cell in the viewer before
            // the cell matrix is inverted.
            ScreenLocation -= new Size(CellLocation(Viewer));
            var result = ScreenToWorld(ScreenLocation, CellSize(Viewer));
            return result;
        }
        internal virtual Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
        {
                // Inverting the display matrix maps screen points back to image coordinates; it
                // uses the matrix of this image alone, not the viewer's matrix.
                var invMatrix = MatrixExtensions.GetInverse(Matrix((SizeF)Size));

                var imageLocation = MatrixExtensions.TransformPoint(invMatrix, ScreenLocation);

                var result = ImageToWorld(imageLocation, Size);
            return result;
        }

        /// <summary>
        /// Transform from screen coordinates to image coordinates. This method considers the viewers matrix
        /// </summary>
        /// <param name="ScreenLocation">the screen coordinate to be transformed.</param>
        /// <param name="Viewer">An DicomViewer param indicating that the resulting coordinates should be valid for the images in the supplied viewer</param>
        /// <returns>A Nullable Point in image coordinates; null if transformation not possible.</returns>
        public virtual PointF? ScreenToImage(PointF ScreenLocation, DicomViewer Viewer)
        {
            // The viewer matrix is looked up by this image's index in Viewer.Images.
            var invMatrix = MatrixExtensions.GetInverse(Viewer.Matrix(Viewer.Images.IndexOf(this)));

            var result = MatrixExtensions.TransformPoint(invMatrix, ScreenLocation);
            return result;
        }

        /// <summary>
        /// Transforms from image coordnates to screen coordinates.
        /// </summary>
        /// <param name="ImageCoordinates">The image coordinates to be transformed</param>
        /// <returns>A Nullable PointF in screen coordinates; null if transformation not possible.</returns>
        public virtual PointF? ImageToScreen(PointF ImageCoordinates, DicomViewer Viewer)
        {
            var matrix = Viewer.Matrix(Viewer.Images.IndexOf(this));

            var result = MatrixExtensions.TransformPoint(matrix, ImageCoordinates);
            return result;
        }

        /// <summary>
        /// Returns the distance from a point in world coordinates to a frame of the image, unsigned
        /// </summary>
        /// <param name="Point">the point</param>
        /// <param name="Frame">the frame</param>
        /// <returns>A Nullable Float; null if transformation not possible</returns>
        public virtual float? DistanceFromPoint(Point3D Point, int Frame)
        {
            var plane = ImagePlane(Frame);
            if (plane == null)
            {
                return default(float?); 
            }
            else if (Frame <= 0 || Frame > FrameCount)
            {
                return null;
            }
            {
                var planeValue = plane.Value;
                // The distance is the value GetDistance returns for the plane and point, cast to
                // float.
                var result = (float?)(float)planeValue.GetDistance(Point);
                return result;
            }
        }

        /// <summary>
        /// Transforms from world coordinates to image coordinates. This method considers the Viewers matrix
        /// </summary>
        /// <param name="WorldLocation">the world coordinates</param>
        /// <param name="Viewer">the viewer</param>
        /// <param name="Frame">the image frame</param>
        /// <returns>A PointF in the coordinate system of the image</returns>
        public PointF WorldToImage(Point3D WorldLocation, DicomViewer Viewer, int Frame)
        {
            var result = WorldToImage(WorldLocation, CellSize(Viewer), Frame);
            return result;
        }
        internal virtual PointF WorldToImage(Point3D WorldLocation, Size Size, int Frame)
        {
            var S = Sizing(Size, Frame);
            // This reverses ImageToWorld: projecting onto the row direction and dividing by Depth
            // gives X, and projecting onto the column direction and dividing by Thickness gives Y.
            // The result is exact only when the two directions are unit vectors at right angles.
            var result = new PointF() { X = (float)(Vector3D.DotProduct(WorldLocation - S.Origin, S.RowDirection) / S.Depth), Y = (float)(Vector3D.DotProduct(WorldLocation - S.Origin, S.ColumnDirection) / S.Thickness) };
            return result;
        }

        /// <summary>
        /// Transforms from world coordinates to screen coordinates. Uses the matrix of the DicomViewer passed in.
        /// </summary>
        /// <param name="Viewer">the viewer</param>
        /// <returns>A PointF in screen coordinates</returns>
        public PointF WorldToScreen(Point3D WorldLocation, DicomViewer Viewer)
        {
            var result = WorldToScreen(WorldLocation, CellSize(Viewer));
            return result;
        }
        internal virtual PointF WorldToScreen(Point3D WorldLocation, Size Size)
        {
                // The current Frame is used, not a frame passed in, so the result depends on the
                // frame now displayed.
                var s = Sizing(Size, Frame);

                var ImagePoint = new PointF();
                ImagePoint.X = (float)(Vector3D.DotProduct(WorldLocation - s.Origin, s.RowDirection) / s.Depth);
                ImagePoint.Y = (float)(Vector3D.DotProduct(WorldLocation - s.Origin, s.ColumnDirection) / s.Thickness);

                var m = Matrix((SizeF)Size);
                var result = MatrixExtensions.TransformPoint(m, ImagePoint);
            return result;
        }

        internal bool HasFeature(Enums.PresentationStateFeatures feature)
        {
            // True if any bit of feature is set in PresentationStateFeaturesUsed.
            var result = (feature & PresentationStateFeaturesUsed) != 0;
            return result;
        }

        /// <summary>
        /// Generates the BitmapImage that represents the current frame of the DicomImage.
        /// </summary>
        /// <returns>The bitmap image on success, otherwise null</returns>
        public BitmapImage BitmapImage(bool ForceRender)
        {
            try
            {
                if (ForceRender)
                {
                    // ForceRender throws away the cached result so a new bitmap is built from the
                    // current state.
                    this.cachedBitmap = null;
                }
                if (this.cachedBitmap is null)
                {
                    var bmp = this.Bitmap();
                    using (var ms = new MemoryStream())
                    {
                        // Saving as BMP keeps the pixels unchanged on the way into WPF.
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

                        this.cachedBitmap = new BitmapImage();
                        this.cachedBitmap.BeginInit();
                        // With OnLoad, the data is read during EndInit, so the MemoryStream can be
                        // disposed when the using block ends.
                        this.cachedBitmap.CacheOption = BitmapCacheOption.OnLoad;
                        this.cachedBitmap.StreamSource = ms;
                        this.cachedBitmap.EndInit();
                    }
                }
                return cachedBitmap;
            }
            catch (Exception ex)
            {
                // Errors are logged and null is returned, so callers must handle a null result
                // instead of an exception.
                LogWriter.LogMessage((Loggable)null, Enums.LogLevel.L_ERROR, "Error while rendering BitmapImage: " + ex.Message);
                return null;
            }
        }


        internal virtual float EffectiveDownSample()
        {
            return 1.0f;
        }

        internal Texture2DHandle RenderToTarget(CurvedMprRenderer renderer, ImageFrame frame, ViewportState viewport)
        {
            Texture2DHandle result;

            // Full rendering happens only when the viewport is dirty and pixel data exists;
            // otherwise a transparent layer of the image size is returned.
            if (viewport.IsDirty() && DataSet.Pixels != null)
            {
                result = MainDxRender(renderer, frame, viewport);

                if (viewport.Zoom() != 1f || viewport.IsSelected())
                {
                    var rotRect = new Matrix();
                    rotRect.Scale(viewport.Zoom(), viewport.Zoom());
                    // A half-pixel offset is prepended to the zoom matrix.
                    rotRect.Translate(0.5f, 0.5f, MatrixOrder.Prepend);

                    var x1 = viewport.ScreenBounds();

                    var Orientation = ImageLayout.FromSize(x1.Size);

                    result = renderer.RenderCurvedMpr(result, frame, x1.Size, Orientation, rotRect, viewport.IsActive());
                }
            }
            else
            {
                result = renderer.CreateColourLayer(viewport.ImageSize(), viewport.PixelFormat(), true, new SharpDX.Vector4(0.0f, 0.0f, 0.0f, 0.0f), false);
            }

            // For a locked viewport, extra drawing is done onto the texture through a Direct2D
            // bitmap that wraps its surface.
            if (viewport.IsLocked())
            {
                using (RenderContexts renderState = renderer.CreateRenderContext())
                {
                    using (var target = renderState.Context2D.Target)
                    {
                        using (var dxSurface = ((SharpDX.ComObject)Texture2DHandle.ToTexture(result)).QueryInterface<SharpDX.DXGI.Surface>())
                        {
                            using (var dxBitmap = new SharpDX.Direct2D1.Bitmap1(renderState.Context2D, dxSurface, renderer.CreateBitmapProperties()))
                            {
                                renderState.Context2D.Target = dxBitmap;

                                var x = viewport.ScreenBounds();
                                var p = x.Location;

                                // The pan is moved by minus the screen origin so drawing uses
                                // coordinates relative to the texture, then restored afterward. An
                                // exception between these two calls would leave the pan moved.
                                viewport.Pan(-p.X, -p.Y);

                                this.RenderTransformed(viewport, renderer, viewport.ClipBounds(), new Matrix());

                                viewport.Pan(p.X, p.Y);
                            }
                        }

                        // The original Direct2D target is put back before the context is disposed.
                        renderState.Context2D.Target = target;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the image Scroll and Zoom such that if displayed in a cell of the same size as the viewer the image will appear as the viewer matrix does
        /// </summary>
        public void CurrentToNoStretch(DicomViewer Viewer)
        {
            // The viewer matrix is captured before the stretch mode, zoom and scroll change.
            var rectm = Matrix(Viewer);

            StretchMode = Enums.StretchModes.NoStretch;

            Zoom = DicomGlobal.Zoom(rectm);
            // The scroll is reset to zero so the new matrix m0 reflects only the zoom; the offset
            // difference then becomes the scroll.
            Scroll = Point.Empty;

            var m0 = Matrix(Viewer);

            Scroll = new PointF(rectm.OffsetX - m0.OffsetX, rectm.OffsetY - m0.OffsetY);
        }

        public void SetExternalShader(byte[] code)
        {
            if (code == null)
            {
                Logger = null;
            }
            else
            {
                // A null code removes the external shader; any other value is compiled into a
                // pixel shader on the shared device. Caches are cleared in both cases.
                Logger = new SharpDX.Direct3D11.PixelShader(DirectXContext.GetInstance().D3DDevice, code, null);
            }
            ClearCaches();
        }
    }
}
