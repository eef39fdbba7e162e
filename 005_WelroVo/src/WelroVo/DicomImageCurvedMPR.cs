/*
 * Represents an image sampled along a curved surface through a volume. SetCurve stores a grid of
 * world-space points as homogeneous vectors together with the output size, and MainDxRender hands
 * rendering to a CurvedMprRenderer. The image takes its data set from the volume's primary image
 * when it is constructed. It reports DirectX as its capture mode, a downsample factor of 1 and an
 * identity core matrix, and it answers GDI drawing and sub-image requests by throwing
 * DicomException.
 */
using WelroVo.Enums;
using SharpDX;
using System.Drawing;
using System.Drawing.Drawing2D;
using Matrix = System.Drawing.Drawing2D.Matrix;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    public class DicomImageCurvedMPR: DicomImage
    {
        /// <summary>
        /// Size passed to SetCurve; RenderedSize truncates it, so 300.7 by 200.2 becomes 300 by
        /// 200.
        /// </summary>
        private SizeF _originalSize;

        private readonly DicomVolume _volume;
        /// <summary>
        /// One world-space point per sample of the curved surface, stored as a homogeneous vector
        /// with W set to 1.
        /// </summary>
        private Vector4[,] _curve;

        public DicomImageCurvedMPR(DicomVolume volume)
        {
            _volume = volume;
            // Shares the primary image's data set rather than building one for the curved view.
            DataSet = volume.PrimaryImage.DataSet;
        }

        #region Properties

        public DicomVolume Volume
        {
            get
            {
                return _volume;
            }
        }

        public override Size RenderedSize
        {
            get
            {
                return Size.Truncate(_originalSize);
            }
        }

        internal Vector4[,] Curve
        {
            get
            {
                return _curve;
            }

            set
            {
                _curve = value;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Replaces the whole curve: the new grid takes the same two dimensions as Points, each
        /// coordinate is narrowed from double to float, and Size becomes the source for
        /// RenderedSize.
        /// </summary>
        public void SetCurve(Point3D[,] Points, SizeF Size)
        {
            Curve = new Vector4[Points.GetLength(0), Points.GetLength(1)];
            for (int i = 0; i < Points.GetLength(0); i++)
            {
                for (int j = 0; j < Points.GetLength(1); j++)
                {
                    Point3D point3D = default;
                    point3D = Points[i, j];
                    Curve[i, j] = new Vector4((float)point3D.X, (float)point3D.Y, (float)point3D.Z, 1f);
                }
            }
            _originalSize = Size;
        }

        #endregion

        #region Protected

        /// <summary>
        /// Raises the position-changed notification first, then drops only the display caches.
        /// </summary>
        protected virtual void ChangeView()
        {
            OnPositionChanged();
            ClearCaches(CacheTypes.Display);
        }

        internal override void DrawGdi(ViewportState DrawParams, IRenderer Renderer)
        {
            throw new DicomException(557);
        }

        /// <summary>
        /// The renderer receives the frame and viewport state; the stored Curve grid is not passed
        /// here.
        /// </summary>
        internal override Texture2DHandle MainDxRender(CurvedMprRenderer Renderer, ImageFrame iaf, ViewportState DrawParams)
        {
            return Renderer.RenderCurvedSlice(iaf, DrawParams);
        }

        /// <summary>
        /// Curved slices are rendered at full resolution, a factor of 1.
        /// </summary>
        internal override float EffectiveDownSample()
        {
            return 1f;
        }

        /// <summary>
        /// Accepts every label except one whose ScaleMode is doLabelScaleImage.
        /// </summary>
        protected internal override bool IsLabelValid(DicomLabel Label)
        {
            return Label.ScaleMode != ScaleMode.doLabelScaleImage;
        }

        public override Plane3D? ImagePlane(int Frame1)
        {
            throw new DicomException(null, 716);
        }

        private static PointF Conv(Vector4 vector, Size size)
        {
            throw new DicomException(null, 716);
        }

        /// <summary>
        /// Ignores every argument and returns an identity matrix, so no zoom, aspect or offset is
        /// applied at this level.
        /// </summary>
        protected override Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding)
        {
            return new Matrix();
        }

        internal override PointF WorldToImage(Point3D WorldLocation, Size DisplaySize, int Frame)
        {
            throw new DicomException(null, 716);
        }

        /// <summary>
        /// Screen coordinates are taken to be image coordinates for the current Frame.
        /// </summary>
        internal override PointF WorldToScreen(Point3D WorldLocation, Size DisplaySize)
        {
            return WorldToImage(WorldLocation, DisplaySize, Frame);
        }

        internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
        {
            return new Point3D?(PixelToWorld(ScreenLocation, Size));
        }

        internal static PointF PointToPixel(PointF point, Size size)
        {
            throw new DicomException(null, 716);
        }

        public Point3D PixelToWorld(PointF Point, Size DisplaySize)
        {
            throw new DicomException(null, 716);
        }

        internal override SliceGeometry CalculatePosInfo(Size sz, int Frame)
        {
            return null;
        }

        public SizeF CurrentPixelScale(Size DisplaySize)
        {
            Point3D point = PixelToWorld(new PointF(0f, 0f), DisplaySize);
            Vector3D vector3D = PixelToWorld(new PointF(1f, 0f), DisplaySize) - point;
            float val = (float)vector3D.Length;
            return new SizeF(val, val);
        }

        public override DicomImage SubImage(Point Offset, Size Size, float Magnification, int Frame, ScaleMode Scaling)
        {
            throw new DicomException(566);
        }

        /// <summary>
        /// Reports DirectX as the capture mode, matching the DirectX-only rendering path.
        /// </summary>
        internal override ViewerMode CaptureMode()
        {
            return ViewerMode.DirectX;
        }

        #endregion
    }
}
