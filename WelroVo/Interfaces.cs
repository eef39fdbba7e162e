/*
 * Declares the internal contracts for the viewer's drawing stack plus a few small helpers. A
 * viewer surface hands out graphics contexts through BeginPaint or CreateContext. A graphics
 * context can create render targets through CreateTarget and later fill or stroke them with
 * FillWith and DrawWith. Surfaces, contexts and render targets all implement IDisposable, so
 * whoever obtains one is the one who disposes it. The remaining interfaces cover status
 * notification, chunked array storage and frame dimensions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;

internal interface IStatusSink
{
    void Notify(object sender, string message, DicomDataSet dataSet, bool flag);
}

/// <summary>
/// Calls such as DrawPolygon, DrawLines and DrawEllipse build up the target's content; the target
/// is then passed to IGraphicsContext.FillWith or DrawWith to be painted.
/// </summary>
internal interface IRenderTarget : IDisposable
{
    void Reset();
    void FillRectangle(RectangleF rectangle);
    void DrawPolygon(PointF[] points, float width);
    void DrawLines(PointF[] points, float width);
    void DrawClosedCurve(PointF[] points, bool fill);
    RectangleF GetClipBounds();
    void DrawText(string text, FontFamily family, int style, float size, Rectangle layout, StringFormat format);
    PointF[] GetPoints();
    void SetClip(RectangleF rectangle);
    void IntersectClip(RectangleF rectangle);
    void DrawEllipse(RectangleF rectangle, float startAngle, float sweepAngle);
    void MultiplyTransform(Matrix matrix);
}

internal interface IViewerSurface : IDisposable
{
    RenderContext State { get; }
    ViewerMode Mode { get; }
    void LoadImage(DicomImage image, ViewState state);
    ControlStyles Styles();
    void ApplyState(RenderContext context);
    void PaintBackground(Color color, PaintEventArgs e, RenderContext context);
    void SaveState(RenderContext context);
    void Invalidate(Rectangle area);
    /// <summary>
    /// Returns a disposable context tied to the paint event arguments it receives.
    /// </summary>
    IGraphicsContext BeginPaint(PaintEventArgs e);
    bool IsAttached(DicomViewer viewer);
    bool IsReady();
    void SetImages(List<DicomImage> images, ViewState[] states, DicomViewer viewer);
    IGraphicsContext CreateContext(DicomViewer viewer);
}

internal interface IGraphicsContext : IDisposable
{
    void BeginDraw();
    void EndDraw();
    void Clear(Color color);
    void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format);
    void DrawRectangle(Pen pen, RectangleF rectangle);
    void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
    void DrawPolyline(Pen pen, List<PointF> points);
    RectangleF GetRegionBounds(Region region);
    void DrawSegment(Pen pen, PointF start, PointF end);
    Matrix GetTransform();
    void RotateAbout(float angle, PointF centre);
    RectangleF GetVisibleClipBounds();
    void SetTransform(Matrix matrix);
    void ConcatenateTransform(Matrix matrix);
    RectangleF MeasureString(string text, Font font, RectangleF layout, StringFormat format);
    void FillRegion(Brush brush, RectangleF rectangle);
    void FillWith(Brush brush, IRenderTarget target);
    void DrawWith(Pen pen, IRenderTarget target);
    void BufferFactory(Rectangle bounds);
    void ResetClip();
    void SetCompositingMode(CompositingMode mode);
    void DrawImage(Image image, PointF topLeft, PointF bottomRight);
    void DrawImageRect(Image image, RectangleF destination);
    /// <summary>
    /// Save and Restore take no token, so the calls must be paired in order.
    /// </summary>
    void Save();
    void Restore();
    IRenderTarget CreateTarget();
}

/// <summary>
/// Reads return a whole chunk by index, while writes take only the chunk.
/// </summary>
internal interface IArrayStore<T>
{
    T[] ReadChunk(int index);
    void WriteChunk(T[] chunk);
}

internal interface IFrameInfo
{
    bool HasData();
    int Columns { get; }
    int Rows { get; }
}
