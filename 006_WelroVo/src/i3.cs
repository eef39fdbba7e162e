/*
 * Holds the rendering state of one page in a DicomViewer. That state is the graphics source, view
 * and image rectangles, transform, overlay transform, background, border, scale and pixel format,
 * plus visible, dirty, selected and enabled flags. The full constructor starts a page visible,
 * dirty and in the overlay pixel format. ViewSize and NormalizedBounds divide the view size by the
 * scale, and OffsetBy moves both rectangles and the transform together. DefaultHost has no
 * members.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using SharpDX.DXGI;

internal class DefaultHost
{
}

internal class PageViewport
{
	private bool isEnabled;

	private DrawList context;

	private bool isVisible;

	private readonly int pageIndex;

	private IGraphicsContext source;

	private ViewFlags layer;

	/// <summary>
	/// Readonly only fixes the reference: Matrix is a class, so OffsetBy changes it in place, and
	/// callers holding the object from Transform() see the change.
	/// </summary>
	private readonly Matrix transform;

	/// <summary>
	/// Stays null until the public setter is called, because neither constructor assigns it.
	/// </summary>
	private System.Nullable<SharpDX.Matrix> overlayTransform;

	private Rectangle viewBounds;

	private Rectangle imageBounds;

	private readonly Color background;

	private readonly int borderWidth;

	private readonly DicomViewer viewer;

	private readonly float scale;

	private Format pixelFormat;

	private bool isDirty;

	private bool isSelected;

	internal PageViewport(IGraphicsContext source, Matrix transform, Rectangle viewBounds, Rectangle imageBounds, Color background, int borderWidth, int pageIndex, DicomViewer viewer, float scale, ViewFlags layer) {
		Source(source);
		this.transform = transform;
		ViewBounds(viewBounds);
		ImageBounds(imageBounds);
		this.background = background;
		this.borderWidth = borderWidth;
		this.viewer = viewer;
		this.pageIndex = pageIndex;
		this.scale = scale;
		Layer(layer);
		IsVisible(true);
		PixelFormat(DirectXContext.OverlayFormat);
		IsDirty(true);
	}

	/// <summary>
	/// Sets only the draw list, so every other field keeps its default: scale 0, transform null and
	/// all flags false.
	/// </summary>
	internal PageViewport(DrawList context) {
		Context(context);
	}

	internal bool IsEnabled() {
		return isEnabled;
	}

	internal void IsEnabled(bool value) {
		isEnabled = value;
	}

	internal DrawList Context() {
		return context;
	}

	internal void Context(DrawList value) {
		context = value;
	}

	internal bool IsVisible() {
		return isVisible;
	}

	internal void IsVisible(bool value) {
		isVisible = value;
	}

	internal int PageIndex() {
		return pageIndex;
	}

	internal IGraphicsContext Source() {
		return source;
	}

	internal void Source(IGraphicsContext value) {
		source = value;
	}

	internal ViewFlags Layer() {
		return layer;
	}

	internal void Layer(ViewFlags value) {
		layer = value;
	}

	public Matrix Transform() {
		return transform;
	}

	public System.Nullable<SharpDX.Matrix> OverlayTransform() {
		return overlayTransform;
	}

    public void OverlayTransform(System.Nullable<SharpDX.Matrix> value)
    {
        overlayTransform = value;
    }

	public Rectangle ViewBounds() {
		return viewBounds;
	}

	private void ViewBounds(Rectangle value) {
		viewBounds = value;
	}

	public Size ViewSize() {
		// The float division is truncated toward zero by the cast. For example, a 801x600 view at
		// scale 2 gives 400x300.
		return new Size((int)(ViewBounds().Width / Scale()), (int)(ViewBounds().Height / Scale()));
	}

	public Rectangle NormalizedBounds() {
		// Has the same size as ViewSize but is anchored at the origin, so the view's position is
		// dropped.
		return new Rectangle(0, 0, (int)(ViewBounds().Width / Scale()), (int)(ViewBounds().Height / Scale()));
	}

	public Rectangle ImageBounds() {
		return imageBounds;
	}

	private void ImageBounds(Rectangle value) {
		imageBounds = value;
	}

	public Color Background() {
		return background;
	}

	public int BorderWidth() {
		return borderWidth;
	}

	public DicomViewer Viewer() {
		return viewer;
	}

	public float Scale() {
		return scale;
	}

	public Format PixelFormat() {
		return pixelFormat;
	}

	public void PixelFormat(Format value) {
		pixelFormat = value;
	}

	public bool IsDirty() {
		return isDirty;
	}

	public void IsDirty(bool value) {
		isDirty = value;
	}

	public bool IsSelected() {
		return isSelected;
	}

	public void IsSelected(bool value) {
		isSelected = value;
	}

	internal void OffsetBy(int dx, int dy) {
		// Rectangle is a struct, so each one is rebuilt with a shifted position and the same size.
		// For example, dx=10, dy=-5 moves (20,30) to (30,25).
		ImageBounds(new Rectangle(ImageBounds().X + dx, ImageBounds().Y + dy, ImageBounds().Width, ImageBounds().Height));
		ViewBounds(new Rectangle(ViewBounds().X + dx, ViewBounds().Y + dy, ViewBounds().Width, ViewBounds().Height));
		// Append applies the shift after the existing transform, in the same units as the
		// rectangle offsets.
		Transform().Translate(dx, dy, MatrixOrder.Append);
	}
}
