/*
 * Adapts System.Drawing-style drawing calls (pens, brushes, fonts, GDI matrices and images) onto a
 * Direct2D render target taken from a DicomPixelRenderer's resources. Most draw calls build
 * short-lived Direct2D or DirectWrite objects (brush, stroke, text format, layout, bitmap) and
 * dispose them in finally blocks before returning. Transform and clip state live on the shared
 * render target. Save and Restore keep a stack of state blocks and must be called in matched,
 * last-in-first-out pairs, as must PushClip and PopClip. Paths come from CreatePath and must be
 * DirectXPath instances when filled or drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;
using AntialiasMode = SharpDX.Direct2D1.AntialiasMode;
using Bitmap2D = SharpDX.Direct2D1.Bitmap;
using BitmapInterpolationMode = SharpDX.Direct2D1.BitmapInterpolationMode;
using BitmapProperties = SharpDX.Direct2D1.BitmapProperties;
using D2DBrush = SharpDX.Direct2D1.Brush;
using D2DFactory = SharpDX.Direct2D1.Factory;
using D2DPixelFormat = SharpDX.Direct2D1.PixelFormat;
using D3DDevice = SharpDX.Direct3D11.Device;
using DataStream = SharpDX.DataStream;
using DrawingFactory = SharpDX.DirectWrite.Factory;
using DrawingStateBlock = SharpDX.Direct2D1.DrawingStateBlock;
using DWriteFontStyle = SharpDX.DirectWrite.FontStyle;
using FontStretch = SharpDX.DirectWrite.FontStretch;
using FontWeight = SharpDX.DirectWrite.FontWeight;
using Matrix3x2 = SharpDX.Matrix3x2;
using ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment;
using RawMatrix3x2 = SharpDX.Mathematics.Interop.RawMatrix3x2;
using RawRectangleF = SharpDX.Mathematics.Interop.RawRectangleF;
using RawVector2 = SharpDX.Mathematics.Interop.RawVector2;
using RenderTarget = SharpDX.Direct2D1.RenderTarget;
using Size2 = SharpDX.Size2;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;
using TextFormat = SharpDX.DirectWrite.TextFormat;
using TextLayout = SharpDX.DirectWrite.TextLayout;
using TextRange = SharpDX.DirectWrite.TextRange;
using Vector2 = SharpDX.Vector2;

internal class BltSession : RenderSurface, IDisposable
{
    /// <summary>
    /// Device, factories and context are copied from the renderer's resources in the constructor;
    /// this class shares them rather than creating its own.
    /// </summary>
    internal D3DDevice Device;
    internal DirectXRenderer Resources;
    internal D2DFactory Factory2D;
    internal DrawingFactory FactoryDWrite;
    /// <summary>
    /// Every draw, transform and clip call goes to this context, so state changes here are seen by
    /// anything else drawing through the same resources.
    /// </summary>
    private readonly RenderTarget renderTarget;
    /// <summary>
    /// Each entry is a state block pushed by Save; Restore pops the most recent one, applies it and
    /// disposes it.
    /// </summary>
    private readonly Stack<DrawingStateBlock> drawingStates = new Stack<DrawingStateBlock>();

    /// <summary>
    /// Reads renderer.Resources() once; later calls keep using these captured references.
    /// </summary>
    public BltSession(DicomPixelRenderer renderer)
    {
        Resources = renderer.Resources();
        renderTarget = Resources.D2DContext;
        Factory2D = Resources.D2DFactory;
        Device = Resources.D3DDevice;
        FactoryDWrite = Resources.TextFactory;
    }

    private RenderTarget Target
    {
        get { return renderTarget; }
    }

    /// <summary>
    /// Lays the text out within the rectangle's width and height, applies underline and strikeout
    /// from the font style, then draws at the rectangle's top-left corner. The brush, format and
    /// layout are disposed in reverse order of creation, even if drawing throws.
    /// </summary>
    public void DrawString(string text, System.Drawing.Font font, Brush brush, RectangleF layoutRectangle,
        StringFormat format)
    {
        D2DBrush d2DBrush = VectorConverter.CreateBrush(brush, Target);
        try
        {
            var textFormat = CreateTextFormat(font, brush, format);
            try
            {
                var textLayout = new TextLayout(FactoryDWrite, text, textFormat, layoutRectangle.Width, layoutRectangle.Height);
                try
                {
                    // The decoration range starts at character 0, and its length is the layout
                    // width truncated to an int; for example, a width of 120.7 gives a length of
                    // 120.
                    var range = new TextRange(0, (int) layoutRectangle.Width);

                    if ((font.Style & FontStyle.Underline) != 0)
                    {
                        textLayout.SetUnderline(true, range);
                    }

                    if ((font.Style & FontStyle.Strikeout) != 0)
                    {
                        textLayout.SetStrikethrough(true, range);
                    }

                    Target.DrawTextLayout(VectorConverter.ToOrigin(layoutRectangle), textLayout, d2DBrush);
                }
                finally
                {
                    textLayout?.Dispose();
                }
            }
            finally
            {
                textFormat?.Dispose();
            }
        }
        finally
        {
            d2DBrush?.Dispose();
        }
    }

    /// <summary>
    /// PenResources turns the GDI pen into a Direct2D brush and stroke style; the width comes
    /// separately from VectorConverter.GetStrokeWidth.
    /// </summary>
    public void DrawRectangle2(Pen pen, RectangleF rectangle)
    {
        PenResources penResources = new PenResources(pen, Target);
        try
        {
            Target.DrawRectangle(VectorConverter.ToRawRectangle(rectangle), penResources.Brush, VectorConverter.GetStrokeWidth(pen), penResources.Stroke);
        }
        finally
        {
            penResources?.Dispose();
        }
    }

    public void DrawLine2(Pen pen, float x1, float y1, float x2, float y2)
    {
        PenResources penResources = new PenResources(pen, Target);
        try
        {
            Target.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2),
                penResources.Brush, VectorConverter.GetStrokeWidth(pen), penResources.Stroke);
        }
        finally
        {
            penResources?.Dispose();
        }
    }

    /// <summary>
    /// Draws each consecutive pair of points as its own segment, so n points give n-1 segments.
    /// With zero or one point the loop does not run, but pen resources are still created and
    /// disposed.
    /// </summary>
    public void DrawLines(Pen pen, List<PointF> points)
    {
        RawVector2[] array = DirectXPath.ToRawVectors(points.ToArray());
        PenResources penResources = new PenResources(pen, Target);
        try
        {
            for (int i = 0; i < array.Length - 1; i++)
            {
                Target.DrawLine(array[i], array[i + 1], penResources.Brush, VectorConverter.GetStrokeWidth(pen),
                    penResources.Stroke);
            }
        }
        finally
        {
            penResources?.Dispose();
        }
    }

    public RectangleF GetClipBounds(Region region)
    {
        throw new NotImplementedException("GetBounds");
    }

    public void DrawLinePoints(Pen pen, PointF start, PointF end)
    {
        PenResources penResources = new PenResources(pen, Target);
        try
        {
            Target.DrawLine(new Vector2(start.X, start.Y), new Vector2(end.X, end.Y),
                penResources.Brush, VectorConverter.GetStrokeWidth(pen), penResources.Stroke);
        }
        finally
        {
            penResources?.Dispose();
        }
    }

    /// <summary>
    /// The angle is in degrees and is converted to radians before use. SharpDX matrices use row
    /// vectors, so multiplying the current transform by the rotation applies the rotation about the
    /// given center after the existing transform.
    /// </summary>
    public void RotateTransform(float angle, PointF center)
    {
        Target.Transform = Matrix3x2.Multiply(Target.Transform, Matrix3x2.Rotation(DicomUtilities.DegreesToRadians((double) angle), VectorConverter.ToVector2(center)));
    }

    public RectangleF GetVisibleClipBounds()
    {
        throw new NotImplementedException("VisibleClipBounds");
    }

    /// <summary>
    /// Matrix.Elements yields the six values m11, m12, m21, m22, dx, dy, which match the Matrix3x2
    /// array order. With the new matrix on the left, it acts on points before the existing
    /// transform.
    /// </summary>
    public void PrependTransform(Matrix matrix)
    {
        var a = new Matrix3x2(matrix.Elements);
        Target.Transform = Matrix3x2.Multiply(a, Target.Transform);
    }

    /// <summary>
    /// With the new matrix on the right, it acts on points after the existing transform.
    /// </summary>
    public void AppendTransform(Matrix matrix)
    {
        var a = new Matrix3x2(matrix.Elements);
        Target.Transform = Matrix3x2.Multiply(Target.Transform, a);
    }

    /// <summary>
    /// Lays out the text as DrawString would, but applies no underline or strikeout; the white
    /// brush only fills the parameter. The metrics are relative to the layout box, so the box's
    /// left and top are added to place the result in the caller's space.
    /// </summary>
    public RectangleF MeasureString(string text, System.Drawing.Font font, RectangleF layoutRectangle, StringFormat format)
    {
        var textFormat = CreateTextFormat(font, Brushes.White, format);
        try
        {
            var a = new TextLayout(FactoryDWrite, text, textFormat, layoutRectangle.Width, layoutRectangle.Height);
            try
            {
                return new RectangleF(
                    a.Metrics.Left + layoutRectangle.Left,
                    a.Metrics.Top + layoutRectangle.Top,
                    a.Metrics.Width,
                    a.Metrics.Height);
            }
            finally
            {
                a?.Dispose();
            }
        }
        finally
        {
            textFormat?.Dispose();
        }
    }

    public void FillRectangle2(Brush brush, RectangleF rectangle)
    {
        D2DBrush d2DParams = VectorConverter.CreateBrush(brush, Target);
        try
        {
            Target.FillRectangle(VectorConverter.ToRawRectangle(rectangle), d2DParams);
        }
        finally
        {
            d2DParams?.Dispose();
        }
    }

    /// <summary>
    /// The current figure is closed first so that an open outline still fills as a closed shape.
    /// The path must be a DirectXPath for the cast and GetGeometry call.
    /// </summary>
    public void FillPath(Brush brush, IGraphicsCanvas path)
    {
        (path as DirectXPath).CloseFigure();
        D2DBrush d2DParams = VectorConverter.CreateBrush(brush, Target);
        try
        {
            Target.FillGeometry((path as DirectXPath).GetGeometry(), d2DParams);
        }
        finally
        {
            d2DParams?.Dispose();
        }
    }

    /// <summary>
    /// An empty path returns before any pen resources are created.
    /// </summary>
    public void DrawPath(Pen pen, IGraphicsCanvas path)
    {
        PenResources d2DBrush;
        if (path.GetPoints().Count() <= 0)
        {
            return;
        }
        d2DBrush = new PenResources(pen, Target);
        try
        {
            Target.DrawGeometry((path as DirectXPath).GetGeometry(), d2DBrush.Brush, VectorConverter.GetStrokeWidth(pen), d2DBrush.Stroke);
        }
        finally
        {
            d2DBrush?.Dispose();
        }
    }

    /// <summary>
    /// The clip is aliased, giving hard pixel edges, and Direct2D applies the current transform to
    /// it. Each push must be matched by PopClip.
    /// </summary>
    public void PushClip(Rectangle clip)
    {
        Target.PushAxisAlignedClip(VectorConverter.ToRawRectangle(new RectangleF(clip.Location, clip.Size)), AntialiasMode.Aliased);
    }

    public void PopClip()
    {
        Target.PopAxisAlignedClip();
    }

    /// <summary>
    /// Captures the target's current drawing state, transform included, into a new block kept on
    /// the stack until Restore.
    /// </summary>
    public void Save()
    {
        var a = new DrawingStateBlock(Factory2D);
        Target.SaveDrawingState(a);
        drawingStates.Push(a);
    }

    /// <summary>
    /// Also reassigns the transform from the block's description after restoring. Calling this with
    /// no matching Save pops an empty Stack, which throws InvalidOperationException.
    /// </summary>
    public void Restore()
    {
        var a = drawingStates.Pop();
        Target.RestoreDrawingState(a);
        Target.Transform = a.Description.Transform;
        a.Dispose();
    }

    public void Dispose()
    {
    }

    public void SetCompositingMode(CompositingMode mode)
    {
        throw new NotImplementedException("SetCompositingMode");
    }

    public void DrawImage(Image image, PointF start, PointF end)
    {
        throw new NotImplementedException("DrawImage");
    }

    /// <summary>
    /// Any Image that is not already a Bitmap is copied into one so its pixels can be locked. It is
    /// then uploaded in the display format with premultiplied alpha and drawn stretched to the
    /// rectangle at full opacity with linear filtering.
    /// </summary>
    public void DrawImageInRect(Image image, RectangleF rectangle)
    {
        if (!(image is System.Drawing.Bitmap))
        {
            image = new System.Drawing.Bitmap(image);
        }

        Bitmap2D bitmap2D = CreateBitmapFromGdi(Target, image as System.Drawing.Bitmap,
            new D2DPixelFormat(DirectXRenderer.DisplayFormat, AlphaMode.Premultiplied));
        try
        {
            Target.DrawBitmap(bitmap2D, VectorConverter.ToRawRectangle(rectangle), 1f, BitmapInterpolationMode.Linear);
        }
        finally
        {
            bitmap2D?.Dispose();
        }
    }

    public IGraphicsCanvas CreatePath()
    {
        return new DirectXPath(this);
    }

    public void Clear(Color colour)
    {
    }

    /// <summary>
    /// Copies the Direct2D matrix into a GDI Matrix in the same element order; M31 and M32 are the
    /// translation.
    /// </summary>
    public Matrix GetTransform()
    {
        RawMatrix3x2 a = Target.Transform;
        return new Matrix(a.M11, a.M12, a.M21, a.M22, a.M31, a.M32);
    }

    /// <summary>
    /// Maps Near to Leading, Center to Center and Far to Trailing; any other value throws.
    /// </summary>
    private TextAlignment ToTextAlignment(StringAlignment alignment)
    {
        switch (alignment)
        {
            case StringAlignment.Near:
                return TextAlignment.Leading;
            case StringAlignment.Center:
                return TextAlignment.Center;
            case StringAlignment.Far:
                return TextAlignment.Trailing;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Bold and italic become DirectWrite weight and style; underline and strikeout are applied
    /// later on the layout. The size is scaled by DicomGlobal.FontScaling, so 10 with a factor of
    /// 1.5 gives 15.
    /// </summary>
    private TextFormat CreateTextFormat(System.Drawing.Font font, Brush brush, StringFormat format)
    {
        FontWeight fontWeight = (font.Style & FontStyle.Bold) != 0 ? FontWeight.Bold : FontWeight.Normal;
        DWriteFontStyle fontStyle = (font.Style & FontStyle.Italic) != 0 ? DWriteFontStyle.Italic : DWriteFontStyle.Normal;

        return new TextFormat(FactoryDWrite, font.FontFamily.Name, fontWeight, fontStyle, FontStretch.Normal,
            font.Size * WelroVo.DicomGlobal.FontScaling)
        {
            TextAlignment = ToTextAlignment(format.Alignment),
            ParagraphAlignment = (ParagraphAlignment) ToTextAlignment(format.LineAlignment)
        };
    }

    /// <summary>
    /// Builds a bitmap from raw 4-byte-per-pixel data with stride width*4. For example, width 256
    /// and height 2 give a stride of 1024 and a 2048-byte stream. Only the first length bytes of
    /// data are written, and the stream is rewound before the bitmap reads it.
    /// </summary>
    internal Bitmap2D CreateBitmap(int width, int height, int length, D2DPixelFormat pixelFormat, byte[] data)
    {
        Bitmap2D result;

        var bitmapProperties = new BitmapProperties(pixelFormat);
        var size = new Size2(width, height);
        int num = width * 4;
        var dataStream = new DataStream(height * num, true, true);
        try
        {
            dataStream.Write(data, 0, length);
            dataStream.Position = 0L;
            result = new Bitmap2D(Target, size, dataStream, num, bitmapProperties);
        }
        finally
        {
            dataStream?.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Locks the GDI bitmap as premultiplied 32bpp ARGB and copies it row by row into a tightly
    /// packed stream.
    /// </summary>
    private Bitmap2D CreateBitmapFromGdi(RenderTarget target, System.Drawing.Bitmap bitmap, D2DPixelFormat pixelFormat)
    {
        Bitmap2D result;
        int width = bitmap.Width;
        int height = bitmap.Height;
        var sourceRect = new System.Drawing.Rectangle(0, 0, width, height);
        var bitmapProperties = new BitmapProperties(pixelFormat);
        var size = new Size2(bitmap.Width, bitmap.Height);
        int num3 = width * 4;
        var dataStream = new DataStream(height * num3, true, true);
        try
        {
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(sourceRect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            for (var i = 0; i < height; ++i)
            {
                // Each row starts at its stride offset, so any GDI row padding is skipped. The
                // destination rows are exactly width*4 bytes, so a 3x2 image fills 24 bytes.
                int offset = bitmapData.Stride * i;
                for (var j = 0; j < width; ++j)
                {
                    var blue = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var green = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var red = Marshal.ReadByte(bitmapData.Scan0, offset++);
                    var alpha = Marshal.ReadByte(bitmapData.Scan0, offset++);

                    // In memory the bytes are read as blue, green, red, alpha and packed into one
                    // int. On a little-endian machine, writing that int puts them back in the same
                    // B, G, R, A byte order.
                    int num4 = blue | (green << 8) | (red << 16) | (alpha << 24);

                    dataStream.Write(num4);
                }
            }

            bitmap.UnlockBits(bitmapData);
            // Rewinding is required because the bitmap reads the stream from its current position.
            dataStream.Position = 0L;

            result = new Bitmap2D(target, size, dataStream, num3, bitmapProperties);
        }
        finally
        {
            dataStream?.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Passes an already created Direct2D bitmap straight to the target without converting it.
    /// </summary>
    internal void DrawBitmap2(Bitmap2D bitmap, RawRectangleF destination, float opacity, BitmapInterpolationMode interpolationMode)
    {
        Target.DrawBitmap(bitmap, destination, opacity, interpolationMode);
    }
}
