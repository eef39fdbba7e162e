/*
 * Maps GDI+-style drawing calls, with System.Drawing pens, brushes, fonts, matrices and images,
 * onto one Direct2D render target taken from the renderer's graphics context. Each draw call
 * builds short-lived Direct2D brush or pen resources in a using block, so they are released right
 * after that one call. Transforms are composed directly on the target's Transform. Save/Restore
 * and BufferFactory/ResetClip each push and pop state, so each pair must balance in last-in,
 * first-out order. Text is laid out through DirectWrite text formats, and images are copied pixel
 * by pixel into Direct2D bitmaps.
 */
using WelroVo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DirectWrite;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;
using Bitmap = System.Drawing.Bitmap;
using Brush = System.Drawing.Brush;
using Device = SharpDX.Direct3D11.Device;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Region = System.Drawing.Region;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;

internal class DeviceScope : IGraphicsContext, IDisposable {
	internal Device Direct3DDevice;

	internal DirectXContext Resources;

	internal SharpDX.Direct2D1.Factory Direct2DFactory;

	internal SharpDX.DirectWrite.Factory DirectWriteFactory;

	/// <summary>
	/// Save pushes one block and Restore pops it, so calls must pair up. A Restore with no matching
	/// Save makes Stack.Pop throw InvalidOperationException.
	/// </summary>
	private readonly Stack<DrawingStateBlock> drawingStates;

	private readonly RenderTarget renderTarget;

	/// <summary>
	/// Every drawing call goes to the single Direct2D context captured here, along with the
	/// factories and device from the same renderer resources.
	/// </summary>
	public DeviceScope(ImageRenderer A_0) {
		this.drawingStates = new Stack<DrawingStateBlock>();
		this.Resources = A_0.Graphics;
		this.renderTarget = this.Resources.D2DContext;
		this.Direct2DFactory = this.Resources.D2DFactory;
		this.Direct3DDevice = this.Resources.D3DDevice;
		this.DirectWriteFactory = this.Resources.WriteFactory;
	}

	private RenderTarget GetRenderTarget() {
		return this.renderTarget;
	}

	/// <summary>
	/// The rectangle is the layout box, and the StringFormat alignments position the text inside
	/// it.
	/// </summary>
	public void DrawString(string A_0, Font A_1, Brush A_2, RectangleF A_3, StringFormat A_4) {
		using (SharpDX.Direct2D1.Brush brush = GraphicsExtensions.ToBrush(A_2, GetRenderTarget())) {
			using (TextFormat textFormat = CreateTextFormat(A_1, A_2, A_4))
			{
				GetRenderTarget().DrawText(A_0, textFormat, GraphicsExtensions.ToRectangleF(A_3), brush);
			}
		}
	}

	public void DrawRectangle(Pen A_0, RectangleF A_1) {
		using (PenResource pen = new PenResource(A_0, GetRenderTarget())) {
			GetRenderTarget().DrawRectangle(GraphicsExtensions.ToRectangleF(A_1), pen.Brush, GraphicsExtensions.GetPenWidth(A_0), pen.Stroke);
		}
	}

	public void DrawLine(Pen A_0, float A_1, float A_2, float A_3, float A_4) {
		using (PenResource pen = new PenResource(A_0, GetRenderTarget())) {
			GetRenderTarget().DrawLine(new Vector2(A_1, A_2), new Vector2(A_3, A_4), pen.Brush, GraphicsExtensions.GetPenWidth(A_0), pen.Stroke);
		}
	}

	/// <summary>
	/// Each consecutive pair of points becomes a separate line, so 4 points draw 3 segments, and 0
	/// or 1 point draws nothing. The segments are stroked one by one rather than as one joined
	/// path.
	/// </summary>
	public void DrawPolyline(Pen A_0, List<PointF> A_1) {
		Vector2[] array = PathGeometryBuilder.ToVector2Array(A_1.ToArray());
		using (PenResource pen = new PenResource(A_0, GetRenderTarget()))
		{
			for (int i = 0; i < array.Length - 1; i++)
			{
				GetRenderTarget().DrawLine(array[i], array[i + 1], pen.Brush, GraphicsExtensions.GetPenWidth(A_0), pen.Stroke);
			}
		}
	}

	public RectangleF GetRegionBounds(Region A_0) {
		throw new NotImplementedException("GetBounds");
	}

	public void DrawSegment(Pen A_0, PointF A_1, PointF A_2) {
		using (PenResource pen = new PenResource(A_0, GetRenderTarget())) {
			GetRenderTarget().DrawLine(new Vector2(A_1.X, A_1.Y), new Vector2(A_2.X, A_2.Y), pen.Brush, GraphicsExtensions.GetPenWidth(A_0), pen.Stroke);
		}
	}

	/// <summary>
	/// The angle is given in degrees and converted to radians, and the rotation is centred on the
	/// given point. With Direct2D's row-vector convention, Multiply(current, rotation) applies the
	/// rotation after the existing transform.
	/// </summary>
	public void RotateAbout(float A_0, PointF A_1) {
		GetRenderTarget().Transform = Matrix3x2.Multiply(GetRenderTarget().Transform, Matrix3x2.Rotation(ImageUtilities.DegreesToRadians((double)A_0), GraphicsExtensions.ToVector2(A_1)));
	}

	public RectangleF GetVisibleClipBounds() {
		throw new NotImplementedException("VisibleClipBounds");
	}

	public void PrependTransform(Matrix A_0) {
		// Matrix.Elements yields m11, m12, m21, m22, dx, dy, which is the same order that
		// Matrix3x2 takes. Placing the new matrix on the left applies it before the current
		// transform.
		Matrix3x2 matrix3x = new Matrix3x2(A_0.Elements);
		GetRenderTarget().Transform = Matrix3x2.Multiply(matrix3x, GetRenderTarget().Transform);
	}

	public void ConcatenateTransform(Matrix A_0) {
		Matrix3x2 other = new Matrix3x2(A_0.Elements);
		GetRenderTarget().Transform = Matrix3x2.Multiply(GetRenderTarget().Transform, other);
	}

	/// <summary>
	/// The layout uses the box's width and height. Its metrics are then shifted by the box's
	/// top-left corner, so the result lies in the same coordinates as the box. White is passed only
	/// because CreateTextFormat needs a brush, and that method ignores it.
	/// </summary>
	public RectangleF MeasureString(string A_0, Font A_1, RectangleF A_2, StringFormat A_3) {
		using (TextFormat textFormat = CreateTextFormat(A_1, Brushes.White, A_3))
		{
			using (TextLayout textLayout = new TextLayout(DirectWriteFactory, A_0, textFormat, A_2.Width, A_2.Height))
			{
				return new RectangleF(textLayout.Metrics.Left + A_2.Left, textLayout.Metrics.Top + A_2.Top, textLayout.Metrics.Width, textLayout.Metrics.Height);
			}
		}
	}

	public void FillRegion(Brush A_0, RectangleF A_1) {
		using (SharpDX.Direct2D1.Brush brush = GraphicsExtensions.ToBrush(A_0, GetRenderTarget())) {
			GetRenderTarget().FillRectangle(GraphicsExtensions.ToRectangleF(A_1), brush);
		}
	}

	/// <summary>
	/// The target is cast to PathGeometryBuilder, as returned by CreateTarget. GroupWithBounds runs
	/// before the geometry is read.
	/// </summary>
	public void FillWith(Brush A_0, IRenderTarget A_1) {
		(A_1 as PathGeometryBuilder).GroupWithBounds();
		using (SharpDX.Direct2D1.Brush brush = GraphicsExtensions.ToBrush(A_0, GetRenderTarget())) {
			GetRenderTarget().FillGeometry((A_1 as PathGeometryBuilder).GetGeometry(), brush);
		}
	}

	public void DrawWith(Pen A_0, IRenderTarget A_1) {
		// A target with no points is skipped, so no pen resources are created for it.
		if (A_1.GetPoints().Count() > 0)
		{
			using (PenResource pen = new PenResource(A_0, GetRenderTarget())) {
				GetRenderTarget().DrawGeometry((A_1 as PathGeometryBuilder).GetGeometry(), pen.Brush, GraphicsExtensions.GetPenWidth(A_0), pen.Stroke);
			}
		}
	}

	/// <summary>
	/// This pushes an aliased axis-aligned clip. Direct2D needs every push to be matched by a pop,
	/// which ResetClip supplies.
	/// </summary>
	public void BufferFactory(Rectangle A_0) {
		GetRenderTarget().PushAxisAlignedClip((SharpDX.RectangleF)GraphicsExtensions.ToRectangle(A_0), AntialiasMode.Aliased);
	}

	public void ResetClip() {
		GetRenderTarget().PopAxisAlignedClip();
	}

	public void Save() {
		DrawingStateBlock drawingStateBlock = new DrawingStateBlock(Direct2DFactory);
		GetRenderTarget().SaveDrawingState(drawingStateBlock);
		drawingStates.Push(drawingStateBlock);
	}

	public void Restore() {
		DrawingStateBlock drawingStateBlock = drawingStates.Pop();
		GetRenderTarget().RestoreDrawingState(drawingStateBlock);
		// The transform is assigned again from the block's stored description after the state is
		// restored. The block belongs to this one Save, so it is disposed here.
		GetRenderTarget().Transform = drawingStateBlock.Description.Transform;
		drawingStateBlock.Dispose();
	}

	public void Dispose() {
	}

	public void SetCompositingMode(CompositingMode A_0) {
		throw new NotImplementedException("SetCompositingMode");
	}

	public void DrawImage(Image A_0, PointF A_1, PointF A_2) {
		throw new NotImplementedException("DrawImage");
	}

	/// <summary>
	/// Images that are not Bitmaps are first copied into a new Bitmap. The result is converted to
	/// premultiplied BGRA, drawn at full opacity with linear interpolation, and released after the
	/// draw.
	/// </summary>
	public void DrawImageRect(Image A_0, RectangleF A_1) {
		if (!(A_0 is Bitmap))
		{
			A_0 = new Bitmap(A_0);
		}
		using (SharpDX.Direct2D1.Bitmap bitmap = ConvertBitmap(GetRenderTarget(), A_0 as Bitmap, new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied)))
		{
			GetRenderTarget().DrawBitmap(bitmap, GraphicsExtensions.ToRectangleF(A_1), 1f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
		}
	}

	public IRenderTarget CreateTarget() {
		return new PathGeometryBuilder(this);
	}

	/// <summary>
	/// This reverses the Elements mapping used by PrependTransform and ConcatenateTransform,
	/// turning the six Matrix3x2 values back into a GDI+ matrix.
	/// </summary>
	public Matrix GetTransform() {
		Matrix3x2 transform = GetRenderTarget().Transform;
		return new Matrix(transform.M11, transform.M12, transform.M21, transform.M22, transform.M31, transform.M32);
	}

	/// <summary>
	/// Near maps to Leading, Center to Center and Far to Trailing, and any other value throws.
	/// CreateTextFormat also reuses this mapping for line alignment by casting the result to
	/// ParagraphAlignment by its numeric value.
	/// </summary>
	private TextAlignment ToTextAlignment(StringAlignment A_0) {
		switch (A_0)
		{
		case StringAlignment.Center:
			return TextAlignment.Center;
		default:
			throw new ArgumentOutOfRangeException();
		case StringAlignment.Near:
			return TextAlignment.Leading;
		case StringAlignment.Far:
			return TextAlignment.Trailing;
		}
	}

	private TextFormat CreateTextFormat(Font A_0, Brush A_1, StringFormat A_2) {
		// The GDI+ font size is multiplied by DicomGlobal.FontScaling. Only the font family name
		// and size are taken from the Font.
		return new TextFormat(DirectWriteFactory, A_0.FontFamily.Name, A_0.Size * DicomGlobal.FontScaling)
		{
			TextAlignment = ToTextAlignment(A_2.Alignment),
			ParagraphAlignment = (ParagraphAlignment)ToTextAlignment(A_2.LineAlignment)
		};
	}

	/// <summary>
	/// The parameters are width, height, byte count to copy, pixel format and source bytes. Rows
	/// are packed at 4 bytes per pixel, so a 10x5 bitmap has a stride of 40 and a 200-byte buffer.
	/// The stream is rewound so the bitmap reads from its start.
	/// </summary>
	internal SharpDX.Direct2D1.Bitmap CreateBitmap(int A_0, int A_1, int A_2, SharpDX.Direct2D1.PixelFormat A_3, byte[] A_4) {
		BitmapProperties properties = new BitmapProperties(A_3);
		Size2 size = new Size2(A_0, A_1);
		int stride = A_0 * 4;
		using (DataStream dataStream = new DataStream(A_1 * stride, true, true))
		{
			dataStream.Write(A_4, 0, A_2);
			dataStream.Position = 0L;
			return new SharpDX.Direct2D1.Bitmap(GetRenderTarget(), size, (DataPointer)dataStream, stride, properties);
		}
	}

	private SharpDX.Direct2D1.Bitmap ConvertBitmap(RenderTarget A_0, Bitmap A_1, SharpDX.Direct2D1.PixelFormat A_2) {
		int width = A_1.Width;
		int height = A_1.Height;
		Rectangle rect = new Rectangle(0, 0, width, height);
		BitmapProperties properties = new BitmapProperties(A_2);
		Size2 size = new Size2(A_1.Width, A_1.Height);
		int stride = width * 4;
		using (DataStream dataStream = new DataStream(height * stride, true, true))
		{
			// Locking as Format32bppPArgb makes GDI+ supply premultiplied pixels, matching the
			// premultiplied Direct2D format passed in by DrawImageRect.
			System.Drawing.Imaging.BitmapData bitmapData = A_1.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			for (int y = 0; y < height; y++)
			{
				// Source rows start at bitmapData.Stride, which may include padding, while the
				// destination is tightly packed at width*4.
				int offset = bitmapData.Stride * y;
				for (int x = 0; x < width; x++)
				{
					byte blue = Marshal.ReadByte(bitmapData.Scan0, offset++);
					byte green = Marshal.ReadByte(bitmapData.Scan0, offset++);
					byte red = Marshal.ReadByte(bitmapData.Scan0, offset++);
					byte alpha = Marshal.ReadByte(bitmapData.Scan0, offset++);
					// The bytes are packed back into an int, for example B=0x10, G=0x20, R=0x30,
					// A=0xFF giving 0xFF302010. Written little-endian, this again stores B,G,R,A
					// in memory, which is the order B8G8R8A8 expects.
					int pixel = blue | (green << 8) | (red << 16) | (alpha << 24);
					dataStream.Write(pixel);
				}
			}
			// The bits are unlocked once the copy is complete, and the stream is rewound so the
			// bitmap constructor reads from the first pixel.
			A_1.UnlockBits(bitmapData);
			dataStream.Position = 0L;
			return new SharpDX.Direct2D1.Bitmap(A_0, size, (DataPointer)dataStream, stride, properties);
		}
	}

	internal void DrawBitmap2(SharpDX.Direct2D1.Bitmap A_0, SharpDX.Rectangle A_1, float A_2, SharpDX.Direct2D1.BitmapInterpolationMode A_3) {
		// The integer rectangle is converted to floats for Direct2D. A_2 is the opacity.
		GetRenderTarget().DrawBitmap(A_0, (SharpDX.RectangleF)A_1, A_2, A_3);
	}

}
