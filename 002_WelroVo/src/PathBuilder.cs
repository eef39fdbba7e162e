/*
 * Collects drawing calls into one GraphicsPath, created in the constructor, instead of rendering
 * them. Each shape, arc or string is added to that path, and each transform is applied to it.
 * Callers read the result back through CurrentPath, GetBounds2 or GetPoints, then release the path
 * with Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class PathBuilder : IGraphicsTarget, IDisposable
{
  private readonly GraphicsPath path;

  internal PathBuilder() => this.path = new GraphicsPath();

  internal GraphicsPath CurrentPath() => this.path;

  public void Flush()
  {
  }

  public void SetClip(RectangleF rectangle) => this.CurrentPath().AddRectangle(rectangle);

  public void StrokePolyline(PointF[] points, float tension) => this.CurrentPath().AddClosedCurve(points, tension);

  public void FillPolygon(PointF[] points, float tension) => this.CurrentPath().AddCurve(points, tension);

  public void StrokeCurve(PointF[] points, bool closed)
  {
    // AddLines joins the points as connected segments, and CloseFigure then links the last point
    // back to the first and ends the figure.
    this.CurrentPath().AddLines(points);
    if (closed)
      this.CurrentPath().CloseFigure();
  }

  public void ApplyTransform(System.Drawing.Drawing2D.Matrix matrix) => this.CurrentPath().Transform(matrix);

  public RectangleF GetBounds2() => this.CurrentPath().GetBounds();

  public void DrawText(
    string text,
    FontFamily family,
    int style,
    float emSize,
    Rectangle layoutRect,
    StringFormat format)
  {
    this.CurrentPath().AddString(text, family, style, emSize, layoutRect, format);
  }

  public PointF[] GetPoints()
  {
    // Flatten rewrites the stored path itself into line segments. After this call, bounds and
    // points from this builder describe the flattened path.
    this.CurrentPath().Flatten();
    return this.CurrentPath().PathPoints;
  }

  public void AddAlternateRectangle(RectangleF rectangle)
  {
    // FillMode belongs to the whole path, so it also changes how figures added earlier are filled.
    this.CurrentPath().FillMode = FillMode.Alternate;
    this.SetClip(rectangle);
  }

  public void FillRect(RectangleF rectangle) => this.CurrentPath().AddEllipse(rectangle);

  /// <summary>
  /// Both angles are negated before DicomHelpers.RadiansToDegrees converts them, which reverses
  /// their direction.
  /// </summary>
  public void DrawRoundedRect(RectangleF rectangle, float startAngle, float sweepAngle) => this.CurrentPath().AddArc(rectangle, DicomHelpers.RadiansToDegrees((double) -startAngle), DicomHelpers.RadiansToDegrees((double) -sweepAngle));

  public void Dispose() => this.CurrentPath().Dispose();
}
