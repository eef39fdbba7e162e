/*
 * Computes a label's drawing bounds, points and angle for an image, returning the stored geometry
 * unless the label scales with a 3D volume.
 */
using WelroVo.Enums;
using WelroVo.Interop;
using System.Drawing;
using System;

namespace WelroVo
{
	public partial class DicomLabel
	{
		internal bool TryGetLayout(DicomImage image,System.Drawing.Size size,out System.Drawing.RectangleF area,out System.Drawing.PointF[] points,out float angle)
		{
			LabelSizeContext context=new LabelSizeContext();
			context.Owner=this;
			context.Size=size;
			area=this.GetBounds(Area,Points);
			angle=Angle;
			points=Points;
			// The outputs are already set here, so a false return below still leaves the stored
			// geometry in them.
			if (ScaleMode!=ScaleMode.Image3D)
			{
				return true;
			}
			LayoutState layout=new LayoutState();
			layout.Context=context;
			layout.Volume=(image as DicomImage3D);
			if (layout.Volume==null)
			{
				return false;
			}
			Plane3D? plane=layout.Volume.ImagePlane(0);
			if (!plane.HasValue)
			{
				return false;
			}
			layout.Plane2=plane.Value;
			if (!layout.Plane2.IsCoincidentWith(Plane))
			{
				return false;
			}
			// Remaps the geometry through layout.MapPoint, replacing the outputs set above.
			this.TransformGeometry(new Func<PointF,PointF>(layout.MapPoint),out area,out points,out angle);
			return true;
		}
	}
}
