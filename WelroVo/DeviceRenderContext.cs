/*
 * Implements a GDI+-style drawing interface on top of a Direct2D render target and DirectWrite
 * factory, both taken from the graphics device of a CurvedMprRenderer. Each drawing call converts
 * System.Drawing pens, brushes, fonts, rectangles and matrices into Direct2D or DirectWrite
 * objects, creates them per call and disposes them right after drawing. The render target's
 * transform, its clip stack and a stack of saved drawing-state blocks are the shared state.
 * Drawing calls belong between BeginDraw and EndDraw, Save pairs with Restore and BufferFactory
 * pairs with ResetClip. Paths come from CreateTarget as GeometryPathBuilder instances and are
 * filled or stroked through FillWith and DrawWith.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using WelroVo;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using Brush = System.Drawing.Brush;
using Image = System.Drawing.Image;
using Matrix3x2 = SharpDX.Matrix3x2;
using PixelFormat = SharpDX.Direct2D1.PixelFormat;

#pragma warning disable 1591

namespace WelroVo
{
    /// <summary>
    /// Represents a Hardware Accelearted graphics Device Renderer
    /// </summary>
    internal class DeviceRenderContext : IGraphicsContext, IDisposable
    {
        /// <summary>
        /// These handles are copied from the renderer's graphics device in the constructor.
        /// WriteFactory creates every TextFormat and TextLayout, and D2DFactory creates the state
        /// blocks that Save pushes.
        /// </summary>
        internal SharpDX.Direct3D11.Device Device;
        internal GraphicsDevice Context;
        internal SharpDX.Direct2D1.Factory D2DFactory;
        internal SharpDX.DirectWrite.Factory WriteFactory;
        /// <summary>
        /// The device's Direct2D context. Every draw, transform and clip call in this class goes
        /// through it via RenderTarget().
        /// </summary>
        private readonly RenderTarget renderTarget;
        /// <summary>
        /// LIFO store for Save and Restore, so each Restore undoes the most recent Save; calling
        /// Restore with the stack empty makes Stack.Pop throw InvalidOperationException.
        /// </summary>
        private readonly Stack<DrawingStateBlock> stateStack = new Stack<DrawingStateBlock>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceRenderContext"/> class.
        /// </summary>
        /// <param name="renderer">Renderer supplying the graphics device to use for rendering</param>
        public DeviceRenderContext(CurvedMprRenderer renderer)
        {
            // GetRenderer is called once, so all four fields and the render target come from the
            // same device.
            Context = renderer.GetRenderer();
            renderTarget = Context.D2dContext;
            D2DFactory = Context.D2dFactory;
            Device = Context.D3dDevice;
            WriteFactory = Context.TextFactory;
        }

        internal RenderTarget RenderTarget()
        {
            return renderTarget;
        }

        public void BeginDraw()
        {
            renderTarget.BeginDraw();
        }

        public void EndDraw()
        {
            renderTarget.EndDraw();
        }

        /// <inheritdoc />
        public void DrawString(string text, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format)
        {
            // The brush, text format and layout exist only for this call; the layout box's width
            // and height bound where DirectWrite wraps the text.
            using (var d2brush = GraphicsExtensions.ToBrush(brush, RenderTarget()))
            using (var textFormat = this.TextToTextFormat(font, format))
            using (var layout = new SharpDX.DirectWrite.TextLayout(this.WriteFactory, text, textFormat,
                layoutRectangle.Width, layoutRectangle.Height))
            {
                // Underline and strikeout are not part of a DirectWrite TextFormat, so these two
                // GDI+ style flags are applied to the layout instead.
                if ((font.Style & FontStyle.Underline) > 0)
                {
                    layout.SetUnderline(true, new SharpDX.DirectWrite.TextRange(0, (int)layoutRectangle.Width));
                }
                if ((font.Style & FontStyle.Strikeout) > 0)
                {
                    layout.SetStrikethrough(true, new SharpDX.DirectWrite.TextRange(0, (int)layoutRectangle.Width));
                }
                RenderTarget().DrawTextLayout(GraphicsExtensions.ToRawVector2(layoutRectangle), layout, d2brush);
            }
        }

        /// <inheritdoc />
        public void DrawRectangle(Pen pen, RectangleF rect)
        {
            // PenStrokeBrush pairs a Direct2D brush with a stroke style built from the GDI+ pen;
            // the width is passed separately from PenWidth, and both resources are released when
            // the using block ends.
            using (var d2pen = new PenStrokeBrush(pen, RenderTarget()))
            {
                RenderTarget().DrawRectangle(GraphicsExtensions.ToRawRectangleF(rect), d2pen.Brush, GraphicsExtensions.PenWidth(pen), d2pen.Stroke);
            }
        }

        /// <inheritdoc />
        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            using (var d2pen = new PenStrokeBrush(pen, RenderTarget()))
            {
                RenderTarget().DrawLine(new SharpDX.Vector2(x1, y1), new SharpDX.Vector2(x2, y2),
                    d2pen.Brush, GraphicsExtensions.PenWidth(pen), d2pen.Stroke);
            }
        }

        /// <inheritdoc />
        public void DrawSegment(Pen pen, PointF pt1, PointF pt2)
        {
            using (var d2pen = new PenStrokeBrush(pen, RenderTarget()))
            {
                RenderTarget().DrawLine(new SharpDX.Vector2(pt1.X, pt1.Y), new SharpDX.Vector2(pt2.X, pt2.Y), 
                    d2pen.Brush, GraphicsExtensions.PenWidth(pen), d2pen.Stroke);
            }
        }

        /// <inheritdoc />
        public void DrawPolyline(Pen pen, List<PointF> pointFs)
        {
            var points = GeometryPathBuilder.ToRawVectors(pointFs.ToArray());
            using (var d2pen = new PenStrokeBrush(pen, RenderTarget()))
            {
                for (int i = 0; i < points.Length; i++)
                {
                    // Stops at the last index, because it has no following point to draw a line
                    // to.
                    if (i >= points.Length - 1) break;
                    RenderTarget().DrawLine(points[i], points[i + 1], d2pen.Brush, GraphicsExtensions.PenWidth(pen), d2pen.Stroke);
                }
            }
        }

        /// <inheritdoc />
        public RectangleF GetRegionBounds(Region region)
        {
            throw new NotImplementedException("GetBounds");
        }

        /// <inheritdoc />
        public void RotateAbout(float angle, PointF point)
        {
            // Multiplying the rotation on the right applies it after the existing transform. With
            // a current translation of (5,0) and a 90 degree rotation about (0,0), point (1,0)
            // goes to (6,0) and then to (0,6).
            RenderTarget().Transform *= Matrix3x2.Rotation(DicomHelpers.DegreesToRadians(angle),
                 GraphicsExtensions.ToVector2(point));
        }

        /// <inheritdoc />
        public RectangleF GetVisibleClipBounds()
        {
            throw new NotImplementedException("VisibleClipBounds");
        }

        /// <inheritdoc />
        public void ConcatenateTransform(System.Drawing.Drawing2D.Matrix transform)
        {
            // Matrix.Elements gives the six values m11, m12, m21, m22, dx, dy, which this
            // Matrix3x2 constructor takes in the same order.
            var matrix = new Matrix3x2(transform.Elements);
            // The new matrix goes on the left, so it acts on points before the existing transform.
            // With a current translation of (5,0) and a new scale of 2, point (1,0) becomes (2,0)
            // and then (7,0).
            RenderTarget().Transform =
                Matrix3x2.Multiply(matrix, RenderTarget().Transform);
        }

        /// <inheritdoc />
        public void SetTransform(System.Drawing.Drawing2D.Matrix transform)
        {
            // With a current translation of (5,0) and a new scale of 2, point (1,0) becomes (6,0)
            // and then (12,0).
            var matrix = new Matrix3x2(transform.Elements);
            // Composes the current transform with the new one, in the order current then matrix.
            // This is the reverse of the order used by ConcatenateTransform.
            RenderTarget().Transform =
                Matrix3x2.Multiply(RenderTarget().Transform, matrix);
        }

        /// <inheritdoc />
        public RectangleF MeasureString(string text, Font font, RectangleF layoutRectangle, StringFormat format)
        {
            // DirectWrite reports Metrics.Left and Top relative to the layout box, so they are
            // shifted by the box origin. For a box at (100,50) with metrics Left 3, Top 0, Width
            // 40 and Height 12, the result is (103,50,40,12).
            var result = new RectangleF();
            using (var textFormat = this.TextToTextFormat(font, format))
            using (var layout = new SharpDX.DirectWrite.TextLayout(this.WriteFactory, text, textFormat,
                layoutRectangle.Width, layoutRectangle.Height))
            {
                // the layout spits out TIGHT fitting rectangles but we need the extended
                // bounds which we can fake with our passed in layout rectangle. 
                result = new RectangleF(layout.Metrics.Left + layoutRectangle.Left,
                    layout.Metrics.Top + layoutRectangle.Top, layout.Metrics.Width, layout.Metrics.Height);
            }
            return result;
        }

        /// <inheritdoc />
        public void FillRegion(Brush brush, RectangleF rect)
        {
            // Fills only the axis-aligned rectangle, using the converted brush, which is disposed
            // after the fill.
            using (var d2brush = GraphicsExtensions.ToBrush(brush, RenderTarget()))
            {
                RenderTarget().FillRectangle(GraphicsExtensions.ToRawRectangleF(rect), d2brush);
            }
        }

        /// <inheritdoc />
        public void FillWith(Brush brush, IRenderTarget path)
        {
            (path as GeometryPathBuilder).BuildGeometry();
            // The geometry is built from the path's points just before this. The path must be a
            // GeometryPathBuilder, such as CreateTarget returns, because for any other type the
            // as-cast gives null and the call throws NullReferenceException.
            using (var d2brush = GraphicsExtensions.ToBrush(brush, RenderTarget()))
            {
                RenderTarget().FillGeometry((path as GeometryPathBuilder).GetGeometry(), d2brush);
            }
        }

        /// <inheritdoc />
        public void DrawWith(Pen pen, IRenderTarget path)
        {
            // A path with no points returns here, before any pen resources are created.
            if (path.GetPoints().Any())
            {
                using (var d2pen = new PenStrokeBrush(pen, RenderTarget()))
                {
                    RenderTarget().DrawGeometry((path as GeometryPathBuilder).GetGeometry(), d2pen.Brush, GraphicsExtensions.PenWidth(pen), d2pen.Stroke);
                }
            }
        }

        /// <inheritdoc />
        public void BufferFactory(Rectangle rect)
        {
            // Every BufferFactory pushes a clip that must be popped by exactly one ResetClip.
            // Direct2D requires pushes and pops to balance, and nested pushes intersect with each
            // other.
            RenderTarget().PushAxisAlignedClip(GraphicsExtensions.ToRawRectangleF(new RectangleF(rect.Location, rect.Size)),
                AntialiasMode.Aliased);
        }

        /// <inheritdoc />
        public void ResetClip()
        {
            // Pops only the most recent clip, so earlier BufferFactory calls stay in effect.
            RenderTarget().PopAxisAlignedClip();
        }

        /// <inheritdoc />
        public void Save()
        {
            // The block captures the render target's drawing state, including its transform.
            // Axis-aligned clips from BufferFactory are not part of a Direct2D state block, so
            // they must be balanced separately with ResetClip.
            var state = new DrawingStateBlock(D2DFactory);
            RenderTarget().SaveDrawingState(state);
            stateStack.Push(state);
        }

        /// <inheritdoc />
        public void Restore()
        {
            // Pops the most recent Save, applies it and then disposes the block, since nothing
            // else refers to it once it leaves the stack.
            var state = stateStack.Pop();
            RenderTarget().RestoreDrawingState(state);
            this.RenderTarget().Transform = state.Description.Transform;
            state.Dispose();
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }

        public void SetCompositingMode(CompositingMode graphicsCompositingMode)
        {
            throw new NotImplementedException("SetCompositingMode");
        }

        /// <inheritdoc />
        public void DrawImage(Image image,
            PointF destinationPoint, PointF sourcePoint)
        {
            throw new NotImplementedException("DrawImage");
        }

        /// <inheritdoc />
        public void DrawImageRect(Image image, RectangleF rect)
        {
            // Images that are not bitmaps, such as metafiles, are rasterized into a new Bitmap so
            // that LockBits can read their pixels.
            if (!(image is System.Drawing.Bitmap))
            {
                image = new System.Drawing.Bitmap(image);
            }
            // A new Direct2D bitmap is built on every call in the display format with
            // premultiplied alpha. It is stretched into rect at full opacity with linear filtering
            // and disposed after the draw.
            using (var d2bitmap = CreateDrawingBitmap(RenderTarget(), image as System.Drawing.Bitmap,
                new PixelFormat(GraphicsDevice.GetDisplayFormat(), AlphaMode.Premultiplied)))
            {
                RenderTarget().DrawBitmap(d2bitmap, GraphicsExtensions.ToRawRectangleF(rect), 1f,
                    BitmapInterpolationMode.Linear);
            }
        }

        /// <inheritdoc />
        public IRenderTarget CreateTarget()
        {
            // Each call returns a fresh, empty path builder bound to this context. Its geometry is
            // then used by FillWith and DrawWith.
            return new GeometryPathBuilder(this);
        }

        /// <inheritdoc />
        public void Clear(Color color)
        {
        }

        /// <inheritdoc />
        public System.Drawing.Drawing2D.Matrix GetTransform()
        {
            // Copies the six affine values; M31 and M32 are the translation. The returned GDI+
            // Matrix is a new object, and the caller owns and disposes it.
            var transform = RenderTarget().Transform;
            return new System.Drawing.Drawing2D.Matrix(transform.M11, transform.M12, transform.M21, transform.M22, transform.M31, transform.M32);
        }

        /// <summary>
        /// Maps Near to Leading, Far to Trailing and Center to Center; any other value throws.
        /// TextToTextFormat also uses it for line alignment.
        /// </summary>
        SharpDX.DirectWrite.TextAlignment ToTextAlignment(StringAlignment alignment)
        {
            switch (alignment)
            {
                case StringAlignment.Center:
                    return SharpDX.DirectWrite.TextAlignment.Center;

                case StringAlignment.Near:
                    return SharpDX.DirectWrite.TextAlignment.Leading;

                case StringAlignment.Far:
                    return SharpDX.DirectWrite.TextAlignment.Trailing;
            }

            throw new ArgumentOutOfRangeException($"Unsupported Alignment {alignment}");
        }

        // Builds a DirectWrite TextFormat from a gdi+ Font and StringFormat
        SharpDX.DirectWrite.TextFormat TextToTextFormat(Font font, StringFormat format)
        {
            // Only the Bold and Italic style flags are mapped here, and underline and strikeout
            // are handled by DrawString. The size is the font size times DicomGlobal.FontScaling,
            // so 10 with a scaling of 1.5 gives 15.
            SharpDX.DirectWrite.FontWeight fontWeight;
            SharpDX.DirectWrite.FontStyle fontStyle;
            if ((font.Style & FontStyle.Bold) > 0)
                fontWeight = SharpDX.DirectWrite.FontWeight.Bold;
            else
                fontWeight = SharpDX.DirectWrite.FontWeight.Normal;

            if ((font.Style & FontStyle.Italic) > 0)
                fontStyle = SharpDX.DirectWrite.FontStyle.Italic;
            else
                fontStyle = SharpDX.DirectWrite.FontStyle.Normal;

            // DirectWrite numbers Leading/Near as 0, Trailing/Far as 1 and Center as 2 in both
            // alignment enums, so the cast turns the mapped TextAlignment into the matching
            // ParagraphAlignment.
            return new SharpDX.DirectWrite.TextFormat(this.WriteFactory, font.FontFamily.Name, fontWeight, fontStyle,
                SharpDX.DirectWrite.FontStretch.Normal, (float)(font.Size * DicomGlobal.FontScaling))
            { TextAlignment = this.ToTextAlignment(format.Alignment), ParagraphAlignment = (SharpDX.DirectWrite.ParagraphAlignment)this.ToTextAlignment(format.LineAlignment) };
        }

        /// <summary>
        /// Bitmap image buffer bytes to SharpDX bitmap converter
        /// </summary>
        internal Bitmap CreateBitmap(int width, int height, int bytes,
            PixelFormat format, byte[] buffer)
        {
            // The buffer is read as tightly packed rows of 4 bytes per pixel, and bytes sets how
            // many are copied. For width 3 and height 2, the pitch is 12 and the stream holds 24
            // bytes.
            var Startv = new SharpDX.Direct2D1.BitmapProperties(format);
            var size = new SharpDX.Size2(width, height);
            var pitch = width * 4;
            var myds = new SharpDX.DataStream(height * pitch, canRead: true, canWrite: true);
            try
            {
                myds.Write(buffer, 0, bytes);
                // The write moved the position to the end of the data, so it is rewound for the
                // Bitmap constructor to read from the start.
                myds.Position = 0;
                return new Bitmap(this.RenderTarget(), size, myds, pitch, Startv);
            }
            finally
            {
                // The finally block releases the stream whether or not the bitmap is created.
                myds?.Dispose();
            }

        }

        /// <summary>
        /// Bitmap image GDI+ to SharpDX bitmap converter
        /// </summary>
        Bitmap CreateDrawingBitmap(RenderTarget target, System.Drawing.Bitmap bitmap, PixelFormat pixelFormat)
        {
            // size => Size2
            int width = bitmap.Width;
            int height = bitmap.Height;
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, width, height);
            var properties = new BitmapProperties(pixelFormat);
            SharpDX.Size2 size = new SharpDX.Size2(bitmap.Width, bitmap.Height);

            // pitch => int
            int pitch = width * 4;
            // The stream holds rows packed at width*4 bytes, with no GDI+ stride padding. LockBits
            // with Format32bppPArgb supplies premultiplied pixels, which matches the premultiplied
            // alpha mode that DrawImageRect asks for.
            using (var dataStream = new SharpDX.DataStream(height * pitch, true, true))
            {
                // Lock System.Drawing.Bitmap
                var bitmapData = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                // Write pixels line by line
                for (var y = 0; y < height; y++)
                {
                    // Copy a single line 
                    var offset = bitmapData.Stride * y;
                    // Each row starts at Stride*y because GDI+ rows can be padded beyond width*4
                    // bytes, while the stream is written contiguously.
                    for (var x = 0; x < width; x++)
                    {
                        byte B = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, offset++);
                        byte G = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, offset++);
                        byte R = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, offset++);
                        byte A = System.Runtime.InteropServices.Marshal.ReadByte(bitmapData.Scan0, offset++);
                        // Bytes read in memory order B,G,R,A are packed so that a little-endian
                        // write reproduces that order, copying each pixel unchanged. For example,
                        // B=0x10, G=0x20, R=0x30 and A=0xFF give 0xFF302010, which is written as
                        // 10 20 30 FF.
                        int rgba = B | (G << 8) | (R << 16) | (A << 24);
                        dataStream.Write(rgba);
                    }
                }

                // Unlock System.Drawing.Bitmap
                bitmap.UnlockBits(bitmapData);

                // Create DirectX.Bitmap
                dataStream.Position = 0;
                // The stream is rewound so that the Bitmap reads the pixels from the first byte.
                return new Bitmap(target, size, dataStream, pitch, properties);
            }
        }

        /// <summary>
        /// Draws a bitmap onto the render target
        /// </summary>
        internal void DrawBitmap2(Bitmap bitmap, RawRectangleF destination, float opacity, BitmapInterpolationMode interpolationMode)
        {
            // Passes straight through to the render target, for callers that already hold a
            // Direct2D bitmap, such as one from CreateBitmap.
            RenderTarget().DrawBitmap(bitmap, destination, opacity, interpolationMode);
        }
    }
}
