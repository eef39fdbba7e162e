/*
 * Adapts a System.Drawing-style drawing interface onto a Direct2D render target taken from the
 * renderer's device manager. Each draw call turns the GDI+ pen, brush, font or image into a
 * short-lived Direct2D or DirectWrite resource, uses it once and disposes it. Transforms live on
 * the render target and are combined by matrix multiplication. Save and Restore keep a stack of
 * drawing-state blocks, and IntersectClip and ResetClip push and pop clips, so both pairs must be
 * called in balance.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct2D1;
using Rectangle = System.Drawing.Rectangle;

internal class OverlayPainter : IDrawingSurface, IDisposable
{
    /// <summary>
    /// All drawing goes to this target, which is the device context's D2D context, so the painter
    /// draws into whatever that context currently targets.
    /// </summary>
    private readonly SharpDX.Direct2D1.RenderTarget renderTarget;
    internal SharpDX.Direct3D11.Device Device;
    internal DirectXContext Context;
    internal SharpDX.Direct2D1.Factory D2dFactory;
    /// <summary>
    /// Saved states with the most recent on top; Save pushes and Restore pops, so a Restore with no
    /// matching Save makes Pop throw on the empty stack.
    /// </summary>
    private readonly System.Collections.Generic.Stack<DrawingStateBlock> stateStack = new System.Collections.Generic.Stack<DrawingStateBlock>();
    internal SharpDX.DirectWrite.Factory WriteFactory;

    /// <summary>
    /// The context, factories and device are read once here; if the manager later swaps in other
    /// objects, these fields keep the old references.
    /// </summary>
    public OverlayPainter(CurvedMprRenderer renderer)
    {
        Context = renderer.GetDeviceManager();
        renderTarget = Context.D2DContext;
        D2dFactory = Context.D2DFactory;
        Device = Context.D3DDevice;
        WriteFactory = Context.WriteFactory;
    }

    private SharpDX.Direct2D1.RenderTarget GetTarget() => renderTarget;

    public void DrawString(string text, System.Drawing.Font font, System.Drawing.Brush brush, System.Drawing.RectangleF layoutRect, System.Drawing.StringFormat format)
    {
        // The brush and text format are built per call and disposed right after drawing, so
        // nothing is cached between strings.
        using (var d2dBrush = DrawingExtensions.ToDirect2DBrush(brush, GetTarget()))
        using (var textFormat = CreateTextFormat(font, brush, format))
        {
            GetTarget().DrawText(text, textFormat, DrawingExtensions.ToRectangleF(layoutRect), d2dBrush);
        }
    }

    public void DrawRectangle(System.Drawing.Pen pen, System.Drawing.RectangleF rect)
    {
        using (var d2dPen = new D2DPen(pen, GetTarget()))
        {
            // D2DPen supplies both the fill brush and the stroke style, while the width is read
            // separately from the GDI+ pen.
            GetTarget().DrawRectangle(DrawingExtensions.ToRectangleF(rect), d2dPen.Fill, DrawingExtensions.GetPenWidth(pen), d2dPen.Stroke);
        }
    }

    public void DrawLine(System.Drawing.Pen pen, float x1, float y1, float x2, float y2)
    {
        using (var d2dPen = new D2DPen(pen, GetTarget()))
        {
            GetTarget().DrawLine(new SharpDX.Vector2(x1, y1), new SharpDX.Vector2(x2, y2), d2dPen.Fill, DrawingExtensions.GetPenWidth(pen), d2dPen.Stroke);
        }
    }

    public void DrawPolyline(System.Drawing.Pen pen, System.Collections.Generic.List<System.Drawing.PointF> points)
    {
        // Points become vectors drawn as consecutive segments: 3 points give 2 lines, and fewer
        // than 2 points draw nothing because the loop runs Length - 1 times.
        var val = PathGeometryBuilder.ToVectors(points.ToArray());

        using (var d2dPen = new D2DPen(pen, GetTarget()))
        {
            for (var i = 0; i < val.Length - 1; i++)
            {
                GetTarget().DrawLine(val[i], val[i + 1], d2dPen.Fill, DrawingExtensions.GetPenWidth(pen), d2dPen.Stroke);
            }
        }
    }

    public System.Drawing.RectangleF MeasureRegion(System.Drawing.Region region) => throw new NotImplementedException("GetBounds");

    public void DrawCurve(System.Drawing.Pen pen, System.Drawing.PointF start, System.Drawing.PointF end)
    {
        using (var d2dPen = new D2DPen(pen, GetTarget()))
        {
            // Only start and end are used, so this strokes a single straight segment between them.
            GetTarget().DrawLine(new SharpDX.Vector2(start.X, start.Y), new SharpDX.Vector2(end.X, end.Y), d2dPen.Fill, DrawingExtensions.GetPenWidth(pen), d2dPen.Stroke);
        }
    }

    /// <summary>
    /// The angle is in degrees and converted to radians, and the rotation is about centre; it is
    /// multiplied after the current transform, in the same order as MultiplyTransform.
    /// </summary>
    public void Scale(float angle, System.Drawing.PointF centre) => GetTarget().Transform = SharpDX.Matrix3x2.Multiply(GetTarget().Transform, SharpDX.Matrix3x2.Rotation(ArrayFactory.DegreesToRadians(angle), DrawingExtensions.ToVector2(centre)));

    public System.Drawing.RectangleF GetClipBounds() => throw new NotImplementedException("VisibleClipBounds");

    public void MultiplyTransformPrepend(System.Drawing.Drawing2D.Matrix matrix)
    {
        // Matrix.Elements yields m11, m12, m21, m22, dx, dy, the same order as Matrix3x2's six
        // fields.
        var mat = new SharpDX.Matrix3x2(matrix.Elements);
        // Putting the new matrix first makes it act on local coordinates before the existing
        // transform.
        this.GetTarget().Transform = SharpDX.Matrix3x2.Multiply(mat, this.GetTarget().Transform);
    }

    public void MultiplyTransform(System.Drawing.Drawing2D.Matrix matrix)
    {
        var mat = new SharpDX.Matrix3x2(matrix.Elements);
        // Putting the new matrix second makes it act after the existing transform.
        this.GetTarget().Transform = SharpDX.Matrix3x2.Multiply(this.GetTarget().Transform, mat);
    }

    public System.Drawing.RectangleF MeasureString(string text, System.Drawing.Font font, System.Drawing.RectangleF layoutRect, System.Drawing.StringFormat format)
    {
        // The brush plays no part in layout, so a fixed white brush only satisfies
        // CreateTextFormat.
        using (var textFormat = this.CreateTextFormat(font, System.Drawing.Brushes.White, format))
        using (var textLayout = new SharpDX.DirectWrite.TextLayout(this.WriteFactory, text, textFormat, layoutRect.Width, layoutRect.Height))
        {
            // Layout metrics are relative to the layout box, so the box origin is added: a metrics
            // left of 2 in a box at left 10 gives 12.
            return new System.Drawing.RectangleF(
                textLayout.Metrics.Left + layoutRect.Left,
                textLayout.Metrics.Top + layoutRect.Top,
                textLayout.Metrics.Width,
                textLayout.Metrics.Height
            );
        }
    }

    public void FillRectangle(System.Drawing.Brush brush, System.Drawing.RectangleF rect)
    {
        using (var d2dBrush = DrawingExtensions.ToDirect2DBrush(brush, this.GetTarget()))
        {
            this.GetTarget().FillRectangle(DrawingExtensions.ToRectangleF(rect), d2dBrush);
        }
    }

    public void FillPath(System.Drawing.Brush brush, GraphicsPath2 path)
    {
        ((PathGeometryBuilder)path).ApplyClip();
        using (var d2dBrush = DrawingExtensions.ToDirect2DBrush(brush, this.GetTarget()))
        {
            this.GetTarget().FillGeometry(((PathGeometryBuilder)path).GetGeometry(), d2dBrush);
        }
    }

    public void BufferFactory(System.Drawing.Pen pen, GraphicsPath2 path)
    {
        // Paths with no points are skipped, so an empty geometry is never stroked.
        if (System.Linq.Enumerable.Count(path.GetPoints()) > 0)
        {
            using (var d2dPen = new D2DPen(pen, this.GetTarget()))
            {
                this.GetTarget().DrawGeometry(((PathGeometryBuilder)path).GetGeometry(), d2dPen.Fill, DrawingExtensions.GetPenWidth(pen), d2dPen.Stroke);
            }
        }
    }

    /// <summary>
    /// Direct2D intersects each pushed clip with those already active, and ResetClip pops only the
    /// latest, so every push needs a pop before drawing ends.
    /// </summary>
    public void IntersectClip(Rectangle rect) => GetTarget().PushAxisAlignedClip((SharpDX.RectangleF)DrawingExtensions.ToRectangle(rect), SharpDX.Direct2D1.AntialiasMode.Aliased);

    public void ResetClip() => GetTarget().PopAxisAlignedClip();

    public void Save()
    {
        // A fresh block per Save; the target copies its transform, antialias mode and tags into
        // it.
        var drawingStateBlock = new DrawingStateBlock(D2dFactory);
        GetTarget().SaveDrawingState(drawingStateBlock);
        stateStack.Push(drawingStateBlock);
    }

    public void Restore()
    {
        var stateBlock = stateStack.Pop();
        GetTarget().RestoreDrawingState(stateBlock);
        GetTarget().Transform = stateBlock.Description.Transform;
        // The block was popped off the stack, so nothing else refers to it and it is released
        // here.
        stateBlock.Dispose();
    }

    public void Dispose()
    {
    }

    public void SetCompositingMode(System.Drawing.Drawing2D.CompositingMode mode) => throw new NotImplementedException("SetCompositingMode");

    public void DrawImagePoints(System.Drawing.Image image, System.Drawing.PointF point1, System.Drawing.PointF point2) => throw new NotImplementedException("DrawImage");

    public void DrawImageRect(System.Drawing.Image image, System.Drawing.RectangleF rect)
    {
        // Images that are not bitmaps are first rasterised into a new Bitmap so their pixels can
        // be locked and read.
        if (!(image is System.Drawing.Bitmap))
        {
            image = new System.Drawing.Bitmap(image);
        }

        // Premultiplied BGRA matches the 32bppPArgb layout that ToDirect2DBitmap copies.
        using (Bitmap bitmap = ToDirect2DBitmap(GetTarget(), (System.Drawing.Bitmap)image, new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied)))
        {
            GetTarget().DrawBitmap(bitmap, DrawingExtensions.ToRectangleF(rect), 1f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
        }
    }

    public GraphicsPath2 GetPath() => new PathGeometryBuilder(this);

    public System.Drawing.Drawing2D.Matrix GetTransform()
    {
        var transform = GetTarget().Transform;
        // Matrix3x2's M31 and M32 hold the translation and map onto the GDI+ dx and dy arguments.
        return new System.Drawing.Drawing2D.Matrix(transform.M11, transform.M12, transform.M21, transform.M22, transform.M31, transform.M32);
    }

    private SharpDX.DirectWrite.TextAlignment ToTextAlignment(System.Drawing.StringAlignment alignment)
    {
        // Near maps to Leading, Far to Trailing and Center to Center; any other value throws.
        switch (alignment)
        {
            case System.Drawing.StringAlignment.Center:
                return SharpDX.DirectWrite.TextAlignment.Center;
            case System.Drawing.StringAlignment.Near:
                return SharpDX.DirectWrite.TextAlignment.Leading;
            case System.Drawing.StringAlignment.Far:
                return SharpDX.DirectWrite.TextAlignment.Trailing;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The font size is multiplied by the global FontScaling factor, so 10 with a factor of 1.5
    /// gives 15.
    /// </summary>
    private SharpDX.DirectWrite.TextFormat CreateTextFormat(System.Drawing.Font font, System.Drawing.Brush brush, System.Drawing.StringFormat format) =>
        new SharpDX.DirectWrite.TextFormat(WriteFactory, font.FontFamily.Name, font.Size * WelroVo.DicomGlobal.FontScaling) {
            TextAlignment = this.ToTextAlignment(format.Alignment),
            ParagraphAlignment = (SharpDX.DirectWrite.ParagraphAlignment)this.ToTextAlignment(format.LineAlignment)
        };

    internal Bitmap CreateBitmap(int width, int height, int byteCount, SharpDX.Direct2D1.PixelFormat pixelFormat, byte[] data)
    {
        var bitmapProperties = new BitmapProperties(pixelFormat);
        var size = new SharpDX.Size2(width, height);
        // The pitch assumes 4 bytes per pixel: width 100 gives 400 bytes per row and a stream of
        // height * 400 bytes, into which byteCount bytes of data are copied.
        var num = width * 4;
        Bitmap result;
        using (var dataStream = new SharpDX.DataStream(height * num, true, true))
        {
            dataStream.Write(data, 0, byteCount);
            // The stream is rewound so the bitmap constructor reads the pixels from the start.
            dataStream.Position = 0L;
            result = new Bitmap(GetTarget(), size, dataStream, num, bitmapProperties);
        }

        return result;
    }

    private Bitmap ToDirect2DBitmap(RenderTarget target, System.Drawing.Bitmap source, SharpDX.Direct2D1.PixelFormat pixelFormat)
    {
        var width = source.Width;
        var height = source.Height;
        var rect = new System.Drawing.Rectangle(0, 0, width, height);
        var bitmapProps = new BitmapProperties(pixelFormat);
        var size = new SharpDX.Size2(source.Width, source.Height);

        var pitch = width * 4;
        Bitmap result;
        using (var dataStream = new SharpDX.DataStream(height * pitch, true, true))
        {
            // Locking as 32bppPArgb makes GDI+ present premultiplied BGRA bytes whatever the
            // source format is.
            var bitmapData = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            for (var row = 0; row < height; row++)
            {
                // Each row starts at Stride, which can exceed width * 4 because of padding, while
                // the output is packed at exactly width * 4.
                var offset = bitmapData.Stride * row;
                for (var column = 0; column < width; column++)
                {
                    var blue = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var green = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var red = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var alpha = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    // Blue goes in the lowest byte and alpha in the highest, so on a little-endian
                    // machine the written int comes out as B, G, R, A in memory, matching
                    // B8G8R8A8.
                    var value = blue | (green << 8) | (red << 16) | (alpha << 24);
                    dataStream.Write(value);
                }
            }

            // The pixels are already copied into the stream, so the lock is released before the
            // Direct2D bitmap is built.
            source.UnlockBits(bitmapData);
            dataStream.Position = 0;

            result = new Bitmap(target, size, dataStream, pitch, bitmapProps);
        }

        return result;
    }

    /// <summary>
    /// The integer destination rectangle is cast to floats for DrawBitmap.
    /// </summary>
    internal void DrawBitmap2(SharpDX.Direct2D1.Bitmap bitmap, SharpDX.Rectangle destination, float opacity, SharpDX.Direct2D1.BitmapInterpolationMode interpolationMode) =>
        GetTarget().DrawBitmap(bitmap, (SharpDX.RectangleF)destination, opacity, interpolationMode);
}
