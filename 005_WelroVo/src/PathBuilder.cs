/*
 * Owns a GDI+ GraphicsPath and forwards shape, transform, bounds and flattening calls to it.
 * Dispose releases that path, so the object returned by GetPath becomes unusable after disposal.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class PathBuilder : GraphicsPath2, IDisposable
{
    readonly GraphicsPath graphicsPath;
    internal PathBuilder()
    {
        this.graphicsPath = new GraphicsPath();
    }
    internal GraphicsPath GetPath
    {
        get { return this.graphicsPath; }
    }
    public void Reset()
    {
    }
    public void AddRectangle2(RectangleF rect)
    {
        this.GetPath.AddRectangle(rect);
    }
    public void AddClosedCurve2(PointF[] points, float tension)
    {
        this.GetPath.AddClosedCurve(points, tension);
    }
    public void AddCurve2(PointF[] points, float tension)
    {
        this.GetPath.AddCurve(points, tension);
    }
    public void AddPolygon(PointF[] points, bool closeFigure)
    {
        // AddLines leaves the figure open unless closeFigure is set.
        this.GetPath.AddLines(points);
        if (closeFigure)
            this.GetPath.CloseFigure();
    }
    public void Transform4(Matrix matrix)
    {
        this.GetPath.Transform(matrix);
    }
    public RectangleF GetBounds2()
    {
        return this.GetPath.GetBounds();
    }
    public void AddString2(string s, FontFamily family, int style, float emSize, Rectangle layoutRect, StringFormat format)
    {
        GetPath.AddString(s, family, style, emSize, layoutRect, format);
    }
    public PointF[] GetFlattenedPoints()
    {
        // Flatten rewrites the path in place into line segments, so any later call sees the
        // flattened path.
        GetPath.Flatten();
        return GetPath.PathPoints;
    }
    public void AddFilledRectangle(RectangleF rect)
    {
        // FillMode applies to the whole path, not just this rectangle; with Alternate, overlapping
        // areas fill as holes.
        this.GetPath.FillMode = FillMode.Alternate;
        this.AddRectangle2(rect);
    }
    public void AddEllipse2(RectangleF ellipseRect)
    {
        GetPath.AddEllipse(ellipseRect);

    }
    public void AddArc2(RectangleF rect, float angle, float sweepLenght)
    {
        // Both angles are negated before AddArc, which measures degrees clockwise in y-down space,
        // so a positive sweep goes counter-clockwise on screen.
        float startAngle = ArrayFactory.ToSingle(-angle);
        float sweepAngle = ArrayFactory.ToSingle(-sweepLenght);
        GetPath.AddArc(rect, startAngle, sweepAngle);
    }

    public void Dispose()
    {
        GetPath.Dispose();
    }
}
