/*
 * Implements IRenderTarget by recording drawing calls as figures in one GDI+ GraphicsPath instead
 * of painting them, so the shapes can later be read back as bounds or points. Drawing calls append
 * geometry, while MultiplyTransform, SetClip and GetPoints also change the path's existing
 * contents or settings.
 */
using System;
using System.Net.Sockets;
using System.IO;

class GraphicsPathWrapper : IRenderTarget, IDisposable {
	readonly System.Drawing.Drawing2D.GraphicsPath path;

	internal GraphicsPathWrapper() {
		path = new System.Drawing.Drawing2D.GraphicsPath();
	}

	internal System.Drawing.Drawing2D.GraphicsPath Path {get {return path;}}

	public void Reset() {
	}

	public void FillRectangle(System.Drawing.RectangleF rectangle) {
		Path.AddRectangle(rectangle);
	}

	public void DrawPolygon(System.Drawing.PointF[] points, float tension) {
		// Adds a closed cardinal spline through the points; a tension of 0 gives straight
		// segments.
		Path.AddClosedCurve( points, tension);
	}

	public void DrawLines(System.Drawing.PointF[] points, float tension) {
		Path.AddCurve(points, tension);
	}

	public void DrawClosedCurve(System.Drawing.PointF[] points, bool close) {
		// Adds straight segments, and closes the figure only when close is set.
		Path.AddLines(points);
		if (close) Path.CloseFigure();
	}

	public void MultiplyTransform(System.Drawing.Drawing2D.Matrix matrix) {
		// Transform moves the points already in the path, and geometry added later is not
		// transformed, so the order of calls matters.
		Path.Transform(matrix);
	}

	public System.Drawing.RectangleF GetClipBounds() {return Path.GetBounds();}

	public void DrawText(string text, System.Drawing.FontFamily family, int style, float emSize, System.Drawing.Rectangle layout, System.Drawing.StringFormat format) {
		Path.AddString(text, family, style, emSize, layout, format);
	}

	public System.Drawing.PointF[] GetPoints() {
		// Flatten replaces curves with line segments in the path itself, so every later reader
		// sees the flattened form.
		Path.Flatten();
		return Path.PathPoints;
	}

	public void SetClip(System.Drawing.RectangleF rectangle) {
		// Alternate fill mode makes overlapping figures cancel out, e.g. a rectangle inside
		// another one forms a hole.
		Path.FillMode = System.Drawing.Drawing2D.FillMode.Alternate;
		FillRectangle(rectangle);
	}

	public void IntersectClip(System.Drawing.RectangleF rectangle) {
		Path.AddEllipse(rectangle);
	}

	public void DrawEllipse(System.Drawing.RectangleF rectangle, float startAngle, float sweepAngle) {
		// Angles come in radians and are turned into the degrees AddArc takes. They are negated,
		// so positive angles run counter-clockwise here, against the GDI+ clockwise default.
		var start=DicomHelpers.RadiansToDegrees(-startAngle);
		var sweep=DicomHelpers.RadiansToDegrees(-sweepAngle);
		Path.AddArc(rectangle, start, sweep);
	}

	#region IDisposable Members
	public void Dispose() {Path.Dispose();}
	#endregion
}
