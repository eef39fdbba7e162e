using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;
using File = System.IO.File;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using PointF = System.Drawing.PointF;
using Vector4 = SharpDX.Vector4;


namespace WelroVo
{
    /// <summary>
     /// Represents an image with curved multiplanar reformation properties
     /// </summary>
    public class DicomImageCurvedMPR : DicomImage
    {
        #region fields
        /// <summary>
        /// Output size supplied alongside the curve; RenderedSize truncates it, so 511.9 x 300.4
        /// reports as 511 x 300.
        /// </summary>
        private SizeF curveSize;
        readonly DicomVolume m_volume;
        /// <summary>
        /// Curve samples in homogeneous form, one per grid point, with W fixed at 1 so they can be
        /// transformed as positions.
        /// </summary>
        Vector4[,] m_curve;
        #endregion

        /// <summary>
        /// Initializes a new instance of the DicomImageCurvedMPR class
        /// </summary>
        public DicomImageCurvedMPR(DicomVolume volume)
        {
            // The constructor reads volume.PrimaryImage.DataSet, so volume must be non-null with a
            // primary image.
            m_volume = volume;

            //We need a dataset to supply the required tags - use the one in the volume
            DataSet = volume.PrimaryImage.DataSet;
        }

        /// <summary>
        /// Gets the volume associated with this image
        /// </summary>
        public DicomVolume Volume { get { return m_volume; } }

        /// <summary>
        /// Retrieve the device independent output size of this image.
        /// </summary>
        public override Size RenderedSize { get { return Size.Truncate(curveSize); } }

        internal Vector4[,] Curve
        {
            get { return m_curve; }
            set { m_curve = value; }
        }

        /// <summary>
        /// Replaces the whole curve grid; the array keeps the dimensions of Points, and Size is
        /// stored as given.
        /// </summary>
        public void SetCurve(Point3D[,] Points, SizeF Size)
        {
            Curve = new Vector4[Points.GetLength(0), Points.GetLength(1)];
            for (int i=0; i<Points.GetLength(0); i++)
                for (int j=0; j<Points.GetLength(1); j++)
                {
                    Point3D loc = Points[i, j];
                    // Coordinates are narrowed from double to float for the GPU-side vectors.
                    Curve[i, j] = new Vector4((float)loc.X, (float)loc.Y, (float)loc.Z, 1f);
                }
            curveSize = Size;
        }

        /// <summary>
        /// Signals a position change and clears the display cache
        /// </summary>
        protected virtual void ChangeView()
        {
            // Listeners are notified before the display cache is cleared.
            OnPositionChanged();
            ClearCaches(CacheTypes.Display);
        }

        internal override void DrawGdi(ViewState DrawParams, IViewerSurface Renderer)
		{
			// This image can only be drawn through DirectX, so the GDI path always throws.
			throw new DicomException(557);
		}
        
        internal override TextureWrapper MainDxRender(CurvedMprRenderer Renderer, ImageFrame iaf, ViewState DrawParams)
        {
            return Renderer.RenderCurvedMpr(iaf, DrawParams);
        }

        internal override float EffectiveDownSample()
        {
            // No down-sampling is ever applied.
            return 1f;
        }

        /// <summary>
        /// Labels scaled to the image are not rendered on this image
        /// </summary>
        /// <param name="Label">The label to test</param>
        /// <returns>True if the label is valid</returns>
        protected internal override bool IsLabelValid(DicomLabel Label)
        {
            // Labels scaled to the image are rejected because there is no single image plane to
            // map them onto.
            return Label.ScaleMode != ScaleMode.doLabelScaleImage;
        }

        /// <summary>
        /// A curved surface has no single plane, so this always throws.
        /// </summary>
        public override Plane3D? ImagePlane(int Frame1)
        {
            throw new DicomException(null, 716);
        }


        protected override Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false, bool allowRotation = true)
        {
            // The base transform is identity; orientation is applied by BuildMatrix instead.
            return new Matrix();
        }

        internal Matrix BuildMatrix(SizeF OutputSize, bool UseAspect, SizeF? ScreenPixelSize)
        {
            // A user-supplied matrix overrides all computed zoom, rotation and flips.
            if (UserMatrix != null)
                return UserMatrix;
            SizeF imageSize;
            float zoom = ComputeAspectScale(true, false, Frame, out imageSize);
            if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
            {
                // Shrinks the longer screen-pixel axis. For pixels 2 wide by 1 high, aspect is 2,
                // so Height is halved and Width is unchanged.
                float aspect = ScreenPixelSize.Value.Width / ScreenPixelSize.Value.Height;
                OutputSize.Height /= Math.Max(1f, aspect);
                OutputSize.Width /= Math.Max(1f, 1.0f / aspect);
            }
            var matrix = new Matrix();
            // RotateState is scaled by 270 degrees per step, so each step is a quarter turn
            // clockwise written as three anticlockwise ones; Angle is added on top.
            float angle = Angle + (int)RotateState * 270;
            var flipState = FlipState;
            if (UseAspect && zoom != 1f)
            {
                // Only enlarges, never shrinks. A zoom of 0.5 scales X by 2 and leaves Y at 1.
                matrix.Scale(Math.Max(1f, 1f / zoom), Math.Max(1f, zoom), MatrixOrder.Append);
            }
            // Steps are appended in order: aspect scale, then rotation about the output centre,
            // then horizontal flip, then vertical flip. Reordering them changes the result.
            matrix.RotateAt(angle, new PointF(OutputSize.Width / 2, OutputSize.Height / 2), MatrixOrder.Append);
            if ((flipState & FlipState.doFlipHorizontal) != 0)
            {
                // Mirrors X across the output width: x becomes Width - x.
                matrix.Multiply(new Matrix(-1, 0, 0, 1, OutputSize.Width, 0), MatrixOrder.Append);
            }
            if ((flipState & FlipState.doFlipVertical) != 0)
            {
                // Mirrors Y across the output height: y becomes Height - y.
                matrix.Multiply(new Matrix(1, 0, 0, -1, 0, OutputSize.Height), MatrixOrder.Append);
            }
            return MatrixExtensions.CleanMatrix(matrix);
        }

        /// <summary>
        /// Mapping between world and image coordinates is unsupported on a curved surface, so these
        /// always throw.
        /// </summary>
        internal override System.Drawing.PointF WorldToImage(System.Windows.Media.Media3D.Point3D WorldLocation, System.Drawing.Size Size, int Frame) { throw new DicomException(null, 716); }
        /// <summary>
        /// This relies on WorldToImage, so it always throws as well.
        /// </summary>
        internal override PointF WorldToScreen(System.Windows.Media.Media3D.Point3D WorldLocation, Size Size) { return WorldToImage(WorldLocation, Size, Frame); }

        internal override System.Windows.Media.Media3D.Point3D? ScreenToWorld(System.Drawing.PointF ScreenLocation, Size Size)
        {
            // This relies on PixelToWorld, so it always throws as well.
            return PixelToWorld(ScreenLocation, Size);
        }

        internal static PointF ScreenToImage2(PointF location, Size size) { throw new DicomException(null, 716); }
        public Point3D PixelToWorld(System.Drawing.PointF Point, Size DisplaySize) { throw new DicomException(null, 716); }

        internal override DicomImage.ImageGeometry CalculatePosInfo(System.Drawing.Size sz, int Frame1)
        {
            // There is no planar geometry for this image, so callers receive null.
            return null;
        }

        #region ps2
        /// <summary>
        /// Gets the current pixel scale
        /// </summary>
        /// <param name="DisplaySize">An optional display size</param>
        /// <returns>
        /// A scaling factor that relates a distance in X and Y 
        /// display space into distances in the patient in millimeters.
        /// </returns>
        public SizeF CurrentPixelScale(Size DisplaySize)
        {
            // Measures the world distance covered by one pixel step in X and uses it for both
            // axes. With PixelToWorld throwing as shown, this method throws too.
            Point3D location = PixelToWorld(new PointF(0f, 0f), DisplaySize);
            var step = (PixelToWorld(new PointF(1f, 0f), DisplaySize) - location);
            var scale = (float)step.Length;
            return new SizeF(scale, scale);
        }
        #endregion

        #region ps4
        /// <summary>
        /// Retrieves a DicomImage, a sub-region of the image data in the pixel buffer
        /// </summary>
        /// <param name="Offset">X and Y offset to retrieve the data</param>
        /// <param name="Size">X and Y extent of the data to retrieve</param>
        /// <param name="Magnification">An optional magnification to be applied to the data before retrieval</param>
        /// <param name="Frame">zero based source frame number</param>
        /// <param name="Scaling">How the data is scaled</param>
        /// <returns>The new image is retrieved.</returns>
        public override DicomImage SubImage(System.Drawing.Point Offset, Size Size, float Magnification, int Frame, ScaleMode Scaling)
        {
            throw new DicomException(566);
        }
        #endregion

        #region ps3
        internal override ViewerMode CaptureMode()
        {
            // Capture goes through DirectX to match the GPU-only rendering.
            return ViewerMode.DirectX;
        }
        #endregion
    }
}
