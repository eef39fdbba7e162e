/*
 * Resolves a label's effective scale mode and derives its drawing geometry. ComputeTransform
 * builds a matrix from the label plane's centre, normal and vertical, rotated by the label angle,
 * and returns scaled corner bounds. TryGetLayout hands back the label's stored bounds, points and
 * angle, remapping them into image space only for Image3D labels on a coplanar 3D volume.
 */
using System;
using System.Drawing;
using System.Linq;

namespace WelroVo
{
	public partial class DicomLabel
	{
		internal Enums.ScaleMode ResolveScaleMode()
		{
			// Image3D labels and reference lines both resolve to doLabelScaleOutput; every other
			// label keeps its own mode.
			if (ScaleMode == Enums.ScaleMode.Image3D)
				return Enums.ScaleMode.doLabelScaleOutput;
			else if (LabelType == Enums.LabelType.ReferenceLine)
				return Enums.ScaleMode.doLabelScaleOutput;
			else
				return ScaleMode;
		}


		internal SharpDX.Matrix ComputeTransform(out RectangleF transformed, float scale)
		{
			var area = GetBounds(Area, Points);
			var points = DicomHelpers.Corners(area);
			var ctr = DicomHelpers.GetCenter(area);
			Array.ConvertAll(points, pt => Plane.From2D(ctr.X + pt.X, ctr.Y + pt.Y));
			var p = GraphicsExtensions.ToVector3(Plane.To3D(ctr));
			var n = GraphicsExtensions.ToVector3(Plane.Normal);
			var v = GraphicsExtensions.ToVector3(Plane.Vertical2D());

			// The plane basis matrix is multiplied by a Z rotation of minus the label angle,
			// converted from degrees.
			var m = MatrixExtensions.CreateBasisMatrix(p, n, v, scale) * SharpDX.Matrix.RotationZ(-DicomHelpers.DegreesToRadians((double)Angle));

			// Each bound is the corners' minimum or maximum times scale, so corners spanning 10 to
			// 30 with scale 2 give 20 to 60.
			transformed = RectangleF.FromLTRB(points.Min(pt => pt.X) * scale, points.Min(pt => pt.Y) * scale, points.Max(pt => pt.X) * scale, points.Max(pt => pt.Y) * scale);
			return m;
		}

		internal bool TryGetLayout(DicomImage orth, System.Drawing.Size output, out RectangleF transformed, out PointF[] points, out float angle)
		{
			transformed = GetBounds(Area, Points);
			angle = Angle;
			points = Points;
			// Labels not in Image3D mode succeed with their stored geometry unchanged.
			if (ScaleMode != Enums.ScaleMode.Image3D)
				return true;

			// Fails when orth is not a 3D image, has no plane at index 0, or that plane is not
			// coplanar with the label's.
			var volume = orth as DicomImage3D;
			if (volume == null)
				return false;

			var plane = volume.ImagePlane(0);
			if (!plane.HasValue)
				return false;

			var imagePlane = plane.Value;
			if (!imagePlane.IsCoplanarWith(Plane))
				return false;

			// A nonzero registry value skips remapping, so the stored geometry is returned and the
			// call still succeeds.
			if (DicomGlobal.GetRegWord("CustomLabelTransformationFor3D", 0) == 0)
				TransformGeometry(pt => PlaneToImagePoint(pt, output, volume, imagePlane), out transformed, out points, out angle);
			return true;
		}
	}
}
