/*
 * Works out where a label is drawn. It returns the label's stored area, points and angle. For
 * labels in 3-D scale mode it maps them onto the image's first plane instead, and reports failure
 * when the image is not 3-D, has no plane, or shows a different plane.
 */
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
    {
        internal bool TryGetLayout(DicomImage image, Size viewportSize, out RectangleF area, out PointF[] points, out float angle)
        {
            area = GetBoundingBox(Area, Points);
            angle = Angle;
            // The outputs are set before branching because the 3-D path takes them by ref.
            points = Points;

            if (ScaleMode == ScaleMode.Image3D)
                return TryGetLayout3D(image, viewportSize, ref area, ref points, ref angle);

            return true;
        }

        // Kept apart so that 2-D labels lay out where the 3-D (WPF) types cannot load.
        private bool TryGetLayout3D(DicomImage image, Size viewportSize, ref RectangleF area, ref PointF[] points, ref float angle)
        {
            var image3D = image as DicomImage3D;
            if (image3D == null) return false;

            var imagePlane = image3D.ImagePlane(0);
            if (!imagePlane.HasValue) return false;

            var plane = imagePlane.Value;
            if (!plane.IsSamePlane(Plane))
                return false;

            // TransformFields overwrites all three outputs, passing each point through
            // ToImagePoint.
            TransformFields((p) =>
            {
                var p3 = ToImagePoint(p, viewportSize, image3D, plane);
                return p3;
            }, out area, out points, out angle);
            return true;
        }
    }
}
