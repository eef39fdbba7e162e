/*
 * Describes a curved multiplanar view of a volume as a 2D grid of world points. SetCurve stores
 * the grid as homogeneous vectors together with an output size. Drawing goes only through the
 * DirectX renderer's curved-MPR path, and conversions between screen, image and world coordinates
 * throw code 716.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using SharpDX;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;

namespace WelroVo
{
    public class DicomImageCurvedMPR : DicomImage
    {
        private SizeF _pixelSpacing;
        private readonly DicomVolume _volume;
        private Vector4[,] _curve;

        public DicomImageCurvedMPR(DicomVolume volume)
        {
            _volume = volume;
            // Shares the primary image's data set, so tags read from this image come from that
            // image.
            DataSet = volume.PrimaryImage.DataSet;
        }

        public DicomVolume Volume
        {
            get
            {
                return _volume;
            }
        }

        /// <summary>
        /// Takes the size passed to SetCurve and truncates it toward zero: 512.7 x 300.2 gives 512
        /// x 300.
        /// </summary>
        public override Size RenderedSize
        {
            get
            {
                return Size.Truncate(_pixelSpacing);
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

        /// <summary>
        /// Rebuilds the grid with the same dimensions as Points, with k as the first index and u as
        /// the second. Each point becomes (X, Y, Z, 1) in single precision, where the w of 1 marks
        /// it as a position for 4x4 transforms.
        /// </summary>
        public void SetCurve(Point3D[,] Points, SizeF Size)
        {
            Curve =new Vector4[Points.GetLength(0),Points.GetLength(1)];
            for (int k = 0; k < Points.GetLength(0); k++)
            {
                for (int u = 0; u < Points.GetLength(1); u++)
                {
                    Point3D point = Points[k, u];
                    this.Curve[k, u] = new Vector4((float)point.X, (float)point.Y, (float)point.Z, 1);
                }
            }
            this._pixelSpacing = Size;
        }

        /// <summary>
        /// Raises the position change before dropping the display caches.
        /// </summary>
        protected virtual void ChangeView()
        {
            OnPositionChanged();
            ClearCaches(CacheTypes.Display);
        }

        /// <summary>
        /// GDI drawing is not available for this image type and throws code 557, matching the
        /// DirectX mode reported by CaptureMode.
        /// </summary>
        internal override void DrawGdi(PageViewport DrawParams, IViewerRenderer Renderer)
        {
            throw new DicomException(557);
        }

        internal override Texture2DResource MainDxRender(ImageRenderer Renderer, ImageFrame frame, PageViewport DrawParams)
        {
            return Renderer.RenderCurvedMpr(frame, DrawParams);
        }

        /// <summary>
        /// The curve is rendered at full resolution, with no downsampling.
        /// </summary>
        internal override float EffectiveDownSample()
        {
            return 1.0f;
        }

        protected internal override bool IsLabelValid(DicomLabel Label)
        {
            // Refuses labels whose ScaleMode is doLabelScaleImage and accepts every other mode.
            return Label.ScaleMode != ScaleMode.doLabelScaleImage;
        }

        public override Plane3D? ImagePlane(int Frame1)
        {
            throw new DicomException(716);
        }
        private static PointF ProjectCurvePoint(Vector4 point, Size displaySize)
        {

            throw new DicomException(716);

        }
        /// <summary>
        /// Returns an identity matrix whatever the arguments, so no zoom, offset or stretch is
        /// applied through it.
        /// </summary>
        protected override Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding)
        {
            return new Matrix();
        }
        internal override PointF WorldToImage(Point3D WorldLocation, Size DisplaySize, int Frame)
        {
            throw new DicomException(716);
        }

        /// <summary>
        /// Uses the image's current Frame and ends in WorldToImage, which throws code 716.
        /// </summary>
        internal override PointF WorldToScreen(Point3D WorldLocation, Size DisplaySize)
        {
            return WorldToImage(WorldLocation, DisplaySize, Frame);
        }

        internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
        {
            return new Point3D?(PixelToWorld(ScreenLocation, Size));
        }

        internal static PointF ScreenToImage2(PointF point, Size _)
        {
            throw new DicomException(716);
        }

        public Point3D PixelToWorld(PointF Point, Size DisplaySize)
        {
            throw new DicomException(716);
        }

        internal override ImageGeometry CalculatePosInfo(Size sz, int Frame)
        {
            return null;
        }

        /// <summary>
        /// Takes the world distance between pixels (0,0) and (1,0) and uses it for both width and
        /// height. It depends on PixelToWorld, which throws code 716 as shown.
        /// </summary>
        public SizeF CurrentPixelScale(Size DisplaySize)
        {
            Point3D p1 = PixelToWorld(new PointF(0, 0), DisplaySize);
            Vector3D vv = PixelToWorld(new PointF(1, 0), DisplaySize) - p1;
            return new SizeF((float)vv.Length, (float)vv.Length);
        }

        public override DicomImage SubImage(Point Offset, Size Size, float Magnification, int Frame, ScaleMode Scaling)
        {
            // Extracting a sub-image is not supported and throws code 566.
            throw new DicomException(566);
        }

        internal override ViewerMode CaptureMode()
        {
            return ViewerMode.DirectX;
        }

    }


}
