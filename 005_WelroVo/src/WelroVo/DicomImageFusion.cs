using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Media.Media3D;

using WelroVo.Enums;


namespace WelroVo
{
    /// <summary>
    /// For merging 2D and 3D images
    /// </summary>
    public class DicomImageFusion : DicomImage, IProjection
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DICOMImageFusion class.  The Main image source is the FirstImage, main sets the viewing plane etc.
        /// </summary>
        /// <param name="DataSet">The first dataset to display</param>
        public DicomImageFusion(DicomDataSet DataSet)
            : base(DataSet) 
        { 
            ImageCollection = new DicomImageCollection();
            ImageCollection.DisplayChanged += OnImageCollectionDisplayChanged;
        }
       
        /// <summary>
        /// Initializes a new instance of the DICOMImageFusion class.  The Main image source is the FirstImage, main sets the viewing plane etc.
        /// </summary>
        /// <param name="ImageCollection">Collection of images to display</param>
        public DicomImageFusion(DicomImageCollection ImageCollection)
            : this((DicomDataSet)ImageCollection[0])
        {
            // This replaces the collection created by the chained constructor, whose handler stays
            // attached to that discarded collection.
            this.ImageCollection = ImageCollection;
            ImageCollection.DisplayChanged += OnImageCollectionDisplayChanged;
            
            // keep all 3D images in step with the main one
            if(ImageCollection.Count>1 && ImageCollection[0] is IProjection)
              Matrix3D = (ImageCollection[0] as IProjection).Matrix3D;

        }


        #endregion


        #region Properties
        /// <summary>
        /// Set/Get the image collection to be fused
        /// </summary>
        public DicomImageCollection ImageCollection
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the opacities of the fused planes
        /// </summary>
        public IEnumerable<float> OpacityValues
        {
            get;
            set;
        }

        /// <summary>
        /// Whether to synchonise the individual planes rendering or let them have independant controls
        /// </summary>
        public bool SynchonisePlanes
        {
            get; set;
        }

        /// <summary>
        /// Tranformation matrix for 3D rendering from its current location in 3D space.
        /// Getting returns the Main image 3D matrix, setting applies it to all 3D img sources in the image collection
        /// </summary>
        public SharpDX.Matrix Matrix3D
        {
            get
            {
                // just return the Main img 3D matrix if any
                if (ImageCollection.Count > 0 && ImageCollection[0] is IProjection)
                    return (ImageCollection[0] as IProjection).Matrix3D;

                // With no 3D main image this returns an all-zero matrix, not the identity.
                return new SharpDX.Matrix();
            }
            // Only IProjection images are updated. Flat images ignore the matrix and are drawn
            // without it.
            set
            {
                // goes through all images and sets the Matrix, if only the Main is a 3D img then all other 2D images rendered on top of it without being translated by the Matrix
                foreach(var im in ImageCollection)
                    if(im is IProjection)
                        (im as IProjection).Matrix3D = value;
            }
        }
        #endregion

        #region IProjection Methods
        /// <summary>
        /// Apply translation to X and Y based on provided viewer XY zoom
        /// </summary>
        /// <param name="Offset">Offset</param>
        /// <param name="Size">Display Size</param>
        public void TranslatePixels(SizeF Offset, Size Size)
        {
            // apply to all images
            foreach (var im in ImageCollection)
                if (im is IProjection)
                    (im as IProjection).TranslatePixels(Offset, Size);
        }

        /// <summary>
        /// Rotate the specified angle around the given axis
        /// </summary>
        /// <param name="Angle">Angle</param>
        /// <param name="Axis">Axis angle is around</param>
        /// <param name="Viewer">Viewer object</param>
        public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null)
        {
            // The axis is normalised once here, and that normalised vector is what the 3D images
            // receive.
            Axis.Normalize();
            // goes through all images
            foreach (DicomImage im in ImageCollection)
            {
                
                if (im is IProjection)
                    // apply to 3D
                    (im as IProjection).Rotate(Angle, Axis);
                else
                {
                    // keep the image point at the centre of the display where it is
                    Size displaySize = DisplaySize(Viewer);
                    PointF centre = new PointF(displaySize.Width / 2, displaySize.Height / 2);
                    // The inverse maps the display centre back into image coordinates before the
                    // image changes. After rotation or flip, that image point is pushed back under
                    // the centre by adjusting Scroll.
                    PointF anchor = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(im.Matrix((SizeF)displaySize)), centre);

                    // The exact axis comparisons work because Axis has already been normalised. An
                    // axis of (0, 0, 5) becomes (0, 0, 1) and is treated as an in-plane rotate.
                    if (Axis == new Vector3D(0, 0, 1))
                    {
                        // Angle % 180 == 0 lets 360 degrees through as a no-op. Only an odd
                        // multiple of 180, where Math.Abs(Angle % 360) == 180, toggles the flip, so a 360 or
                        // a 0 turn changes nothing. A negative -180 flips as well.
                        im.Angle += Angle;   // just a 2D rotate
                    }
                    else if (Axis == new Vector3D(1, 0, 0) && Angle % 180 == 0)
                    {
                        // a half turn around X is a vertical flip
                        if (Math.Abs(Angle % 360) == 180)
                            im.FlipState ^= WelroVo.Enums.FlipState.doFlipVertical;
                    }
                    else if (Axis == new Vector3D(0, 1, 0) && Angle % 180 == 0)
                    {
                        // a half turn around Y is a horizontal flip
                        if (Math.Abs(Angle % 360) == 180)
                            im.FlipState ^= WelroVo.Enums.FlipState.doFlipHorizontal;
                    }
                    else
                    {
                        // else only rotation in plane or a flip is sensible for 2D.  No tilt etc.
                        LogWriter.LogMessage(null, LogLevel.L_WARN, "Rotation only in plane for 2D");
                        // Unsupported tilts skip the scroll correction too, so the 2D image is
                        // left exactly as it was.
                        continue;
                    }

                    PointF moved = MatrixExtensions.TransformPoint(im.Matrix((SizeF)displaySize), anchor);
                    im.Scroll += new SizeF(centre - new SizeF(moved));
                }
            }
        }

        /// <summary>
        /// Apply a zoom to the main image 3D viewing plane source.  >1 zooms in, < 1 zooms out
        /// </summary>
        /// <param name="Scale">Scale value</param>
        public void Scale(float Scale)
        {
            // apply to all images
            foreach (var im in ImageCollection)
                if (im is IProjection)
                    (im as IProjection).Scale(Scale);
        }

        /// <summary>
        /// Apply a translation in world units for all of the in image 3D sources
        /// </summary>
        /// <param name="Offset">Offset values</param>
        public void TranslateMm(Vector3D Offset)
        {
            // apply to all images
            foreach (var im in ImageCollection)
                if (im is IProjection)
                    (im as IProjection).TranslateMm(Offset);
        }

        /// <summary>
        /// Apply a translation in the Normal vector direction in world units for all of the in image 3D sources
        /// </summary>
        /// <param name="Offset">Offset amount in the Normal Vector direction</param>
        public void TranslateNormal(float Offset)
        {
            // apply to all images
            foreach (var im in ImageCollection)
                if (im is IProjection)
                    (im as IProjection).TranslateNormal(Offset);
        }

        /// <summary>
        /// Set the view plane for 2D rendering of a 3D image
        /// </summary>
        /// <param name="Centre">Centre of 2D plane</param>
        /// <param name="Normal">Normal to plane</param>
        /// <param name="Up">Up vector (in image space)</param>
        /// <param name="Zoom">Output pixel Zoom</param>
        public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom)
        {
            DicomImage3D img = null;

            // apply to all images
            foreach (var im in ImageCollection)
            {
                // Only the first DicomImage3D computes the new plane. Later 3D images copy its
                // matrix so every volume shows the same plane. Non-3D images are left untouched.
                if (im is DicomImage3D)
                {
                    // only set the first 3D img
                    if (img == null)
                    {
                        (im as DicomImage3D).SetViewPlane(Centre, Normal, Up, Zoom);
                        img = im as DicomImage3D;
                    }
                    else
                        // and keep the others in sync with it
                        (im as DicomImage3D).Matrix3D = img.Matrix3D;
                }
            }
        }


        /// <summary>
        /// Set n image viewing plane in weird and wonderful ways or all the side views
        /// </summary>
        /// <param name="Plane">Plane base plane for set view</param>
        /// <param name="Recentre">Recenter</param>
        /// <param name="Zoom">Zoom</param>
        public void SetViewPlane(Plane Plane, bool Recentre, float Zoom)
        {
            DicomImage3D img = null;

            // apply to all images
            foreach (var im in ImageCollection)
            {
                // This follows the same rule as the other overload: the first 3D image decides,
                // and the rest copy its Matrix3D.
                if (im is DicomImage3D)
                {
                    // only set the first 3D img
                    if (img == null)
                    {
                        (im as DicomImage3D).SetViewPlane(Plane, Recentre, Zoom);
                        img = im as DicomImage3D;
                    }
                    else
                        // and keep the others in sync with it
                        (im as DicomImage3D).Matrix3D = img.Matrix3D;
                }
            }
        }

        #endregion

        #region Private Routines

        /// <summary>
        /// Any display change in a member image triggers a redraw of the whole fused view.
        /// </summary>
        private void OnImageCollectionDisplayChanged(object Sender, DicomImage Changed, RectangleF Area, DicomLabel Label, bool Resize, bool ClearRender)
        {
          // something changed in a constituent image
          Update();
        }
       


    #endregion

    #region Protected Internal Routines
    /// <summary>
    /// Whether the label belongs to any of the fused images
    /// </summary>
    /// <param name="Label">Label object to be checked</param>
    /// <returns>Boolean result</returns>
    protected internal override bool IsLabelValid(DicomLabel Label)
        {
            // A label counts as valid when any fused image accepts it.
            return LabelImage(Label) != null;
        }

        #endregion

        #region Internal Routines

        /// <summary>
        /// Gets the image plane in LPS coordinates, the Normal vector is the direction of propagation, not the ImageOrientation
        /// </summary>
        /// <param name="Frame1">Frame number</param>
        /// <returns>Image plane</returns>
        public override Plane3D? ImagePlane(int Frame1)
        {
            // This is an imaginary one as there is no DICOM equivalent, so we just use the first image plane
            return ImageCollection?[0]?.ImagePlane(Frame1);
        }


        /// <summary>
        /// Does a label relate to any of the images - return that first found image
        /// </summary>
        /// <param name="l">Label</param>
        /// <returns>The image holding the label, or null</returns>
        internal override DicomImage LabelImage(DicomLabel l)
        {
          // test to see if label exists in image
          foreach(DicomImage img in ImageCollection)
            if (img.IsLabelValid(l))
              return img;

          // Images are tested in collection order, so a label valid in several images is reported
          // against the first.
          return null;
        }

        /// <summary>
        /// Draw the image on the viewer surface (DirectX main image render)
        /// </summary>
        /// <param name="Renderer">DirectX Renderer</param>
        /// <param name="_iaf">Image and frames</param>
        /// <param name="DrawParams">Draw params</param>
        /// <returns>bitmap</returns>
        internal override Texture2DHandle MainDxRender(CurvedMprRenderer Renderer, ImageFrame _iaf, ViewportState DrawParams)
        {
            // when synchronised, the 3D images follow the viewing plane of a 2D main image
            if (SynchonisePlanes && ImageCollection.Count > 0 && !(ImageCollection[0] is IProjection))
            {
                var main = ImageCollection[0];
                Rectangle clientArea = DrawParams.ScreenBounds();
                var position = main.CalculatePosInfo(clientArea.Size, _iaf.Frame);
                PointF drawPos = BufferAllocator.GetCentre(clientArea);

                // inverse for projecting the 2d into 3d space based on the main image - this gets applied to the rest of the ImageCollection

                float centerRad = Math.Min(clientArea.Width, clientArea.Height) / 2f;
                // The main image is 2D here, so ScreenToWorld is expected to return a world point.
                // A null result throws at .Value before any later image is touched.
                Point3D c = main.ScreenToWorld(drawPos, clientArea.Size).Value;
                Point3D x0 = main.ScreenToWorld(drawPos + new SizeF(centerRad, 0), clientArea.Size).Value;
                Point3D y0 = main.ScreenToWorld(drawPos + new SizeF(0, centerRad), clientArea.Size).Value;

                // X and Y are in world space, they are coincident with the uv 2d values, Z is along
                // the normal with the magnitude of X
                Vector3D X = x0 - c;
                Vector3D Y = y0 - c;
                Vector3D Z = position.NormalDirection() * X.Length;

                // invert the matrix mapping world coords into 2d coord system
                SharpDX.Matrix world2plane = new SharpDX.Matrix(
                    (float)X.X, (float)X.Y, (float)X.Z, 0,
                    (float)Y.X, (float)Y.Y, (float)Y.Z, 0,
                    (float)Z.X, (float)Z.Y, (float)Z.Z, 0,
                    (float)c.X, (float)c.Y, (float)c.Z, 1
                );

                // Inverting turns the plane-to-world basis into world-to-plane. X and Y each span
                // half the shorter client side, and Z follows the main image normal scaled to the
                // length of X, so the three axes have equal magnitude and the inverse keeps
                // proportions. A degenerate basis, where X is zero or parallel to the normal, has
                // no proper inverse.
                world2plane.Invert();

                // Starts at 1 because index 0 is the 2D main image that defines the plane. Only
                // IProjection images receive the matrix, and flat images keep their own 2D
                // placement.
                for (int N = 1; N < ImageCollection.Count; N++)
                {
                    IProjection projection = ImageCollection[N] as IProjection;
                    if (projection != null)
                        projection.Matrix3D = world2plane;
                }
            }

            // equal weighting unless there is an opacity for every image
            if (OpacityValues == null || OpacityValues.Count() < ImageCollection.Count)
                OpacityValues = FullScaleOpacity();

            // we always accumulate the rendering
            Texture2DHandle img = null;
            // The enumerator is advanced once per image in collection order, so opacity n pairs
            // with image n. Opacity values beyond the collection count are ignored.
            IEnumerator<float> os = OpacityValues.GetEnumerator();

            foreach (var image in ImageCollection)
            {
                // these can vary per img because their underlying resolution may differ
                ImageFrame l0_dat = new ImageFrame(image);
                // Every layer is rendered at the same image size so CombineLayers can blend them
                // pixel for pixel.
                var drawSize = DrawParams.ImageSize();
                os.MoveNext();
                var matrix = image.Matrix((SizeF)drawSize);

                // X, Y, Z in new 2d space
                matrix.Scale(1f / DrawParams.Zoom(), 1f / DrawParams.Zoom());

                // The per-image index passed here comes from IndexOf. If the same image appears
                // twice, both copies get the index of its first occurrence.
                ViewportState dp2 = new ViewportState(DrawParams.Frame(), matrix, new Rectangle(Point.Empty, drawSize), DrawParams.ClipBounds(), DrawParams.BackColor(), image.Frame, 
                    ImageCollection.IndexOf(image), DrawParams.Viewer(), 1f, ComponentFlags.All);

                // The constituent texture is disposed once CombineLayers has blended it. The
                // accumulated texture img is returned to the caller, which owns it.
                using (Texture2DHandle tst = image.MainDxRender(Renderer, l0_dat, dp2))
                {
                    // the first image configures the accumulated image
                    if (img == null)
                      img = Renderer.CreateColourLayer(drawSize, DirectXContext.OverlayFormat, true, (SharpDX.Vector4)SharpDX.Color4.Black, false);

                    // blend of this with the previous image stack 
                    img = Renderer.CombineLayers(drawSize, img, tst, os.Current, DrawingExtensions.ToColor4(DrawParams.BackColor()));
                }
            }

            return img;
        }

        /// <summary>
        /// Core display matrix, the identity for the fused image as each constituent image uses its own
        /// </summary>
        /// <param name="OutputSize">Output size</param>
        /// <param name="UseAspect">Use aspect</param>
        /// <param name="Mode">Scale mode</param>
        /// <param name="LocalZoom">Local zoom</param>
        /// <param name="ScreenPixelSize">ScreenPixel size</param>
        /// <param name="Offset">Offset</param>
        /// <param name="ForceBounding">Whether to force bounding</param>
        /// <returns>Aggregated matrix</returns>
        protected override Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding){
          // The identity is returned here because each constituent image supplies its own matrix
          // during MainDxRender.
          return new Matrix();
        }

        #endregion
        #region Private Routines

        /// <summary>
        /// Equal opacity for each of the images
        /// </summary>
        /// <returns>Proportions</returns>
        private IEnumerable<float> FullScaleOpacity()
        {
            // make total coverage 100% for equal weighting of all passed images
            float opp = 1.0f / (float)ImageCollection.Count;

            // The weights sum to 1 so the blend keeps the overall brightness. For example, four
            // images each get 0.25. An empty collection gives an empty array.
            float[] weightings = new float[ImageCollection.Count];

            for (int n = 0; n < ImageCollection.Count; n++)
                weightings[n] = opp;

            return weightings;
        }
        #endregion
        #region Override Declarations
        /// <summary>
        /// Gets the viewing mode.
        /// </summary>
        /// <returns>Viewer mode</returns>
        internal override ViewerMode CaptureMode()
        {
          // Fusion blending is done with Direct3D textures, so this image is always captured in
          // DirectX mode.
          return ViewerMode.DirectX;
        }
        #endregion

        /// <summary>
        /// Get screen coords from world given a display size
        /// </summary>
        /// <param name="WorldLocation">World location</param>
        /// <param name="Size">Image size</param>
        /// <returns>Screen location</returns>
        internal override PointF WorldToScreen(Point3D WorldLocation, Size Size)
        {
            // Always look to the main
             return ImageCollection[0].WorldToScreen(WorldLocation, Size);

        }

        /// <summary>
        /// Get the world location coords given a screen location
        /// </summary>
        /// <param name="ScreenLocation">Screen location</param>
        /// <param name="Size">Display size</param>
        /// <returns>World location</returns>
        internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
        {
            // Always look to the main
            return ImageCollection[0].ScreenToWorld(ScreenLocation, Size);
        }

    }
}
