/*
 * Records drawing calls as figures in a single GraphicsPath instead of painting them. ImageFrame
 * bundles an image with a frame index and an optional pixel request. TransformedBounds keeps a
 * cloned matrix, the original bounds and a running union of transformed bounds.
 */
using WelroVo;
using WelroVo.Internal;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class PathBuilder : IGraphicsCanvas, IDisposable {
	private readonly GraphicsPath gp;

	internal PathBuilder() {
		gp = new GraphicsPath();
	}

	internal GraphicsPath GetPath() => gp;

	/// <summary>
	/// Disposing the builder also disposes the path returned by GetPath, so that path must not be
	/// used afterwards.
	/// </summary>
	public void Dispose() => GetPath().Dispose();

	public void Flush() { }

	public void AddRectangle2(RectangleF rect) => GetPath().AddRectangle(rect);

	/// <summary>
	/// Polygons are added as cardinal curves; a tension of 0 gives straight segments.
	/// </summary>
	public void FillPolygon(PointF[] points, float tension)
		=> GetPath().AddClosedCurve(points, tension);

	public void DrawPolygon(PointF[] points, float tension) => GetPath().AddCurve(points, tension);

	public void DrawPolyline(PointF[] points, bool closed) {
		GetPath().AddLines(points);
		if (closed) {
			GetPath().CloseFigure();
		}
	}

	public void ApplyTransform(Matrix matrix) => GetPath().Transform(matrix);

	public RectangleF GetBounds2() => GetPath().GetBounds();

	public void DrawString(
		string s,
		FontFamily family,
		int style,
		float emSize,
		Rectangle layoutRect,
		StringFormat format
	) => GetPath().AddString(s, family, style, emSize, layoutRect, format);

	public PointF[] GetPoints() {
		// Flatten turns curves into line segments in place, so later calls also see the flattened
		// path.
		GetPath().Flatten();
		return GetPath().PathPoints;
	}

	public void FillRectangle(RectangleF rect) {
		// The fill mode applies to the whole path, not only to this rectangle.
		GetPath().FillMode = FillMode.Alternate;
		AddRectangle2(rect);
	}

	public void DrawRectangle(RectangleF rect) => GetPath().AddEllipse(rect);

	public void DrawRoundedRect(RectangleF rect, float start, float sweep) {
		// The angles arrive in radians and are negated, then converted to degrees because GDI+
		// arcs take degrees.
		var startAngle = DicomUtilities.RadiansToDegrees(-start);
		var sweepAngle = DicomUtilities.RadiansToDegrees(-sweep);
		GetPath().AddArc(rect, startAngle, sweepAngle);
	}
}

internal struct ImageFrame {
	public DicomImage Image;
	public int FrameIndex;
	public PixelRequest Request;

	/// <summary>
	/// Uses the image's current frame and no pixel request.
	/// </summary>
	public ImageFrame(
		DicomImage image
	) : this(
		image,
		image.Frame,
		null
	) { }

	public ImageFrame(
		DicomImage image,
		int frame,
		PixelRequest pixelRequest = null
	) {
		Image = image;
		FrameIndex = frame;
		Request = pixelRequest;
	}

	public DicomImage3D GetImage3D() => Image as DicomImage3D;
}

internal class TransformedBounds {
	private RectangleF originalBounds;
	private readonly Matrix matrix;
	private RectangleF converted;

	public TransformedBounds(Matrix matrix, RectangleF bounds) {
		// The matrix is cloned so that later changes to the caller's matrix do not affect the
		// stored bounds.
		this.matrix = matrix.Clone();
		originalBounds = bounds;
		converted = DicomHelpers.TransformBounds(this.matrix, originalBounds);
	}

	public void Include(Matrix worldWithTransform, RectangleF bounds) {
		converted = DicomHelpers.UnionNonEmpty(
			converted,
			DicomHelpers.TransformBounds(matrix, bounds)
		);
	}

	public void IncludePoint(Matrix worldWithTransform, PointF p) {
		// The point becomes a 1x1 rectangle at its transformed position before it is unioned in.
		converted = DicomHelpers.UnionNonEmpty(
			converted,
			new RectangleF(
				matrix.TransformPoint(p),
				new SizeF(1, 1)
			)
		);
	}

	internal PointF GetAnchorPoint(ContentAlignment alignment) {
		var box = DicomHelpers.GetAlignedPoint(originalBounds, alignment);
		return matrix.TransformPoint(box);
	}

	/// <summary>
	/// This is recomputed from originalBounds on every call and ignores anything added through
	/// Include or IncludePoint.
	/// </summary>
	internal RectangleF GetTransformedBounds() => matrix.TransformRectangleF(
		originalBounds,
		true
	);

	internal RectangleF GetBoundsValue() => converted;
}
