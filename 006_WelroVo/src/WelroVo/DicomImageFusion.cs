/*
 * Shows several DICOM images as one fused picture. Each projection call (matrix, translate, scale,
 * rotate, view plane) is forwarded to the images in the collection, and rendering draws each image
 * on its own and blends the results using per-image opacities. The first image in the collection
 * is the reference: its 3D matrix, image plane and screen/world mapping stand for the whole
 * fusion. When plane synchronisation is on and the first image is not a projection, a world matrix
 * built from the first image's view is pushed to the later projection images before drawing. Any
 * display change raised by the collection triggers Update.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    public class DicomImageFusion : DicomImage, IProjection
    {
        /// <summary>
        /// Starts with an empty collection whose display-changed event is already subscribed, so
        /// the property is not null after construction.
        /// </summary>
        public DicomImageFusion(DicomDataSet DataSet)
            : base(DataSet)
        {
            ImageCollection = new DicomImageCollection();
            ImageCollection.DisplayChanged += ImageCollection_DisplayChanged;
        }

        /// <summary>
        /// The first image is cast to DicomDataSet to serve as the base data, so the collection
        /// needs at least one element and that element must be a data set.
        /// </summary>
        public DicomImageFusion(DicomImageCollection ImageCollection)
            : this((DicomDataSet)ImageCollection[0])
        {
            this.ImageCollection = ImageCollection;
            this.ImageCollection.DisplayChanged += ImageCollection_DisplayChanged;
            // With more than one image, assigning the first projection's matrix through the
            // Matrix3D setter copies it to every projection image, so all start aligned.
            if (ImageCollection.Count > 1)
            {
                if (ImageCollection[0] is IProjection)
                {
                    Matrix3D = (ImageCollection[0] as IProjection).Matrix3D;
                }
            }
        }

        private DicomImageCollection bcl;
        public DicomImageCollection ImageCollection
        {
            get { return bcl; }
            set { bcl = value; }
        }

        /// <summary>
        /// Opacity weights, one per image in collection order.
        /// </summary>
        private IEnumerable<float> b;

        public IEnumerable<float> OpacityValues
        {
            get { return b; }
            set { b = value; }
        }
        /// <summary>
        /// When true, MainDxRender aligns the later projection images to the first image's view
        /// before drawing.
        /// </summary>
        private bool c;
        public bool SynchonisePlanes
        {
            get { return c; }
            set { c = value; }
        }

        public SharpDX.Matrix Matrix3D
        {
            get
            {
                // The getter reads the first image only; it returns a default matrix when the
                // collection is empty or the first image is not a projection.
                if (ImageCollection.Count > 0 && ImageCollection[0] is IProjection)
                    return (ImageCollection[0] as IProjection).Matrix3D;
                return default(SharpDX.Matrix);
            }
            set
            {
                // The setter writes the same matrix to every projection image; other images keep
                // their state.
                foreach (DicomImage image in ImageCollection)
                {
                    if(image is IProjection)
                    (image as IProjection).Matrix3D = value;
                }
            }
        }

        public void TranslatePixels(SizeF Offset, Size Size)
        {
            // Only projection images move; plain 2D images are left as they are.
            foreach (DicomImage image in ImageCollection)
            {
                if (image is IProjection)
                    (image as IProjection).TranslatePixels(Offset, Size);
            }
        }

        public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null)
        {
            // The axis is normalised first, because the exact equality tests below compare against
            // unit axes.
            Axis.Normalize();
            foreach (DicomImage image in ImageCollection)
            {
                if (image is IProjection)
                {
                    (image as IProjection).Rotate(Angle, Axis, null);
                    // Projection images rotate themselves; the remaining steps handle 2D images
                    // only.
                    continue;
                }

                Size size = DisplaySize(Viewer);
                PointF screenCentre = new PointF(size.Width / 2, size.Height / 2);
                // Finds the image point that now lies at the screen centre by inverting the
                // image's current matrix.
                PointF imageCentre = MatrixExtensions.TransformPoint(MatrixExtensions.InvertMatrix(image.Matrix(size)), screenCentre);

                // Rotation about the z axis becomes an in-plane angle change.
                if (Axis == new Vector3D(0, 0, 1))
                {
                    image.Angle += Angle;
                }
                else if (Axis == new Vector3D(1, 0, 0) && Angle % 180 == 0)
                {
                    // Odd multiples of 180 toggle the vertical flip (for example, 540: 540 % 180 =
                    // 0 and 540 % 360 = 180); multiples of 360 change nothing.
                    if (Math.Abs(Angle % 360) == 180)
                        image.FlipState ^= FlipState.doFlipVertical;
                }
                else if (Axis == new Vector3D(0, 1, 0) && Angle % 180 == 0)
                {
                    // Same rule about the y axis, toggling the horizontal flip.
                    if (Math.Abs(Angle % 360) == 180)
                        image.FlipState ^= FlipState.doFlipHorizontal;
                }
                else
                {
                    // Any other axis or angle only logs a warning and skips the re-centring.
                    Logger.LogMessage(null, LogLevel.L_WARN, "Rotation only in plane for 2D");
                    continue;
                }

                // Maps the saved image point through the new matrix and scrolls by the difference
                // so it stays at screen centre; if it moved to (120, 80) with centre (100, 100),
                // the scroll changes by (-20, 20).
                PointF movedCentre = MatrixExtensions.TransformPoint(image.Matrix(size), imageCentre);
                image.Scroll += new SizeF(screenCentre - new SizeF(movedCentre));
            }
        }

        public void Scale(float Scale)
        {
            foreach (DicomImage image in ImageCollection)
            {
                if (image is IProjection)
                    (image as IProjection).Scale(Scale);
            }
        }

        public void TranslateMm(Vector3D Offset)
        {
            foreach (DicomImage image in ImageCollection)
            {
                if (image is IProjection)
                {
                    (image as IProjection).TranslateMm(Offset);
                }
            }
        }
        public void TranslateNormal(float Offset)
        {
            foreach (DicomImage image in ImageCollection)
            {
                if (image is IProjection)
                {
                    (image as IProjection).TranslateNormal(Offset);
                }
            }
        }

        public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom)
        {
            // Only the first DicomImage3D computes the plane; later 3D images copy its resulting
            // matrix, so every 3D image shows an identical plane.
            DicomImage3D t2 = null;
            foreach (DicomImage image in ImageCollection)
            {
                if (image is DicomImage3D)
                {
                    if (t2 != null)
                        (image as DicomImage3D).Matrix3D = t2.Matrix3D;
                    else
                    {
                        (image as DicomImage3D).SetViewPlane(Centre, Normal, Up, Zoom);
                        t2 = image as DicomImage3D;
                    }
                }
            }
        }


        public void SetViewPlane(Plane Plane, bool Recentre, float Zoom)
        {
            // Same pattern as the overload above, using a Plane.
            DicomImage3D t2 = null;
            foreach (DicomImage image in ImageCollection)
            {
                if (image is DicomImage3D)
                {
                    if (t2 != null)
                        (image as DicomImage3D).Matrix3D = t2.Matrix3D;
                    else
                    {
                        (image as DicomImage3D).SetViewPlane(Plane, Recentre, Zoom);
                        t2 = image as DicomImage3D;
                    }
                }
            }
        }
        /// <summary>
        /// Every collection change re-renders the fusion; the event arguments are not used.
        /// </summary>
        private void ImageCollection_DisplayChanged(object sender, DicomImage source, RectangleF location, DicomLabel label, bool synchronise, bool fireOnly)
        {
            Update();
        }

        protected internal override bool IsLabelValid(DicomLabel Label)
        {
            // A label is valid if any image in the collection accepts it.
            return LabelImage(Label) != null;
        }

        public override Plane3D? ImagePlane(int Frame1)
        {
            return ImageCollection?[0]?.ImagePlane(Frame1);
        }
        /// <summary>
        /// Returns the first image, in collection order, that accepts the label, or null if none
        /// does.
        /// </summary>
        internal override DicomImage LabelImage(DicomLabel l)
        {

            foreach (DicomImage image in ImageCollection)
            {
                if (image.IsLabelValid(l))
                    return image;

            }
            return null;
        }

        internal override Texture2DResource MainDxRender(ImageRenderer Renderer, ImageFrame _iaf, PageViewport DrawParams)
        {
            // Synchronisation runs only when the first image is not a projection; otherwise the
            // projections already share matrices through Matrix3D.
            if (SynchonisePlanes && !(ImageCollection.Count > 0 && ImageCollection[0] is IProjection))
            {
                SharpDX.Matrix image;
                Point3D t, t2, t3;
                DicomImage bookmarked = ImageCollection[0];
                var pp = bookmarked.CalculatePosInfo(DrawParams.ViewBounds().Size, _iaf.frame);
                var screen = GraphicsHelper.Center((RectangleF)DrawParams.ViewBounds());
                // World position under the centre of the view.
                t = (Point3D)bookmarked.ScreenToWorld(screen, DrawParams.ViewBounds().Size);
                // Half the shorter view side, so both probe points stay inside the view.
                var minDim = Math.Min(DrawParams.ViewBounds().Width, DrawParams.ViewBounds().Height) / 2f;

                // Screen steps of minDim along x and y, mapped to world space, give the in-plane
                // axis vectors v1 and v2.
                t2 = (Point3D)bookmarked.ScreenToWorld(screen + new SizeF(minDim, 0), DrawParams.ViewBounds().Size);
                t3 = (Point3D)bookmarked.ScreenToWorld(screen + new SizeF(0, minDim), DrawParams.ViewBounds().Size);
                var v1 = t2 - t;
                var v2 = t3 - t;
                // The plane normal is scaled to v1's length so the third axis matches the x scale.
                var v3 = pp.ComputeNormal() * v1.Length;
                // Rows hold the three axes and the origin; once inverted, the matrix maps world
                // coordinates into this view-centred frame.
                image = new SharpDX.Matrix((float)v1.X, (float)v1.Y, (float)v1.Z, 0,
                                    (float)v2.X, (float)v2.Y, (float)v2.Z, 0,
                                    (float)v3.X, (float)v3.Y, (float)v3.Z, 0,
                                    (float)t.X, (float)t.Y, (float)t.Z, 1);

                image.Invert();

                // Starts at 1 because the first image is the reference that the matrix was built
                // from.
                for (int i = 1; i < ImageCollection.Count; i++)
                {
                    IProjection projection = ImageCollection[i] as IProjection;
                    if (projection != null)
                        projection.Matrix3D = image;
                }
            }

            // Missing or too few opacities are replaced by equal weights; four images give 0.25
            // each.
            if (OpacityValues == null || OpacityValues.Count() < ImageCollection.Count)
                OpacityValues = DefaultOpacityValues();

            Texture2DResource result = null;
            // The enumerator moves once per image, so the nth weight pairs with the nth image and
            // any extra weights are ignored.
            var transparentEnum = OpacityValues.GetEnumerator();

            foreach (DicomImage i in ImageCollection)
            {
                var currentProcImage = new ImageFrame(i);
                var size = DrawParams.ViewSize();
                transparentEnum.MoveNext();
                var matrix = i.Matrix(size);
                // Each image uses its own matrix, scaled down by the viewport scale.
                matrix.Scale(1f / DrawParams.Scale(), 1f / DrawParams.Scale());

                var tileDrawOffset = new PageViewport(DrawParams.Source(), matrix, new Rectangle(Point.Empty, size), DrawParams.ImageBounds(),
                   DrawParams.Background(), i.Frame, ImageCollection.IndexOf(i), DrawParams.Viewer(), 1f, ViewFlags.All);

                // Each image's texture is disposed once it has been blended into the result.
                using (var currentResult = i.MainDxRender(Renderer, currentProcImage, tileDrawOffset))
                {
                    // The black target surface is created lazily on the first image; an empty
                    // collection returns null.
                    if (result == null)
                        result = Renderer.CreateBackgroundSurface(size, DirectXContext.Bgra32Format, true, (SharpDX.Vector4)SharpDX.Color4.Black, false);

                    result = Renderer.CombineSurfaces(size, result, currentResult, transparentEnum.Current, GraphicsExtensions.ToColor4(DrawParams.Background()));
                }
            }

            return result;
        }

        protected override System.Drawing.Drawing2D.Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom,
        SizeF? ScreenPixelSize, PointF Offset,
        bool ForceBounding)
        {
            // Returns an identity matrix; the fusion adds no 2D transform of its own, since each
            // image applies its own matrix during rendering.
            return new System.Drawing.Drawing2D.Matrix();
        }



        /// <summary>
        /// Equal weights that sum to 1; three images give about 0.333 each, and an empty collection
        /// yields an empty array.
        /// </summary>
        IEnumerable<float> DefaultOpacityValues()
        {
            float breakeven = 1f / ImageCollection.Count;
            float[] t = new float[ImageCollection.Count];
            int n = 0;
            while (n < ImageCollection.Count)
            {
                t[n] = breakeven;
                n++;
            }
            return t;
        }

        internal override ViewerMode CaptureMode()
        {
            return ViewerMode.DirectX;
        }

        internal override PointF WorldToScreen(Point3D WorldLocation, System.Drawing.Size Size)
        {
            // Screen/world mapping is taken from the first image.
            return ImageCollection[0].WorldToScreen(WorldLocation, Size);

        }

        internal override Point3D? ScreenToWorld(PointF ScreenLocation, System.Drawing.Size Size)
        {
            return ImageCollection[0].ScreenToWorld(ScreenLocation, Size);
        }

    }
}
