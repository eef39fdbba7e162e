/*
 * Holds the drawing state of one viewport: its drawing surface, a GDI+ transform, screen and clip
 * rectangles, a fixed zoom, colours and flags such as dirty, locked and selected. Most members are
 * plain accessors. The image sizes are derived by dividing the screen rectangle by the zoom. Pan
 * is the only method that moves the rectangles and the transform after construction, and it moves
 * them together.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

internal class ViewportState
{
	private bool isActive;

	private FrameList source;

	private bool isLocked;

	private readonly int channel;

	private IDrawingSurface frame;

	private ComponentFlags overlay;

	private readonly Matrix transform;

	private SharpDX.Matrix? pendingTransform;

	private Rectangle screenBounds;

	private Rectangle clipBounds;

	private readonly Color backColor;

	private readonly int padding;

	private readonly WelroVo.DicomViewer viewer;

	private readonly float zoom;

	private SharpDX.DXGI.Format pixelFormat;

	private bool isDirty;

	private bool isSelected;

	/// <summary>
	/// Builds a full state that starts locked and dirty, with its pixel format taken from
	/// DirectXContext.OverlayFormat rather than from an argument.
	/// </summary>
	internal ViewportState(IDrawingSurface frame, Matrix transform, Rectangle screenBounds, Rectangle clipBounds, Color backColor, int padding, int channel, WelroVo.DicomViewer viewer, float zoom, ComponentFlags overlay)
	{
		Frame = frame;
		this.transform = transform;
		ScreenBounds = screenBounds;
		ClipBounds = clipBounds;
		this.backColor = backColor;
		this.padding = padding;
		this.viewer = viewer;
		this.channel = channel;
		this.zoom = zoom;
		Overlay = overlay;
		IsLocked = true;
		PixelFormat = DirectXContext.OverlayFormat;
		IsDirty = true;
	}

	/// <summary>
	/// Sets only Source, so every other field keeps its default: Transform and Frame are null and
	/// the zoom is zero.
	/// </summary>
	internal ViewportState(FrameList source)
	{
		Source = source;
	}

	internal bool IsActive
	{
		get { return isActive; }
		set { isActive = value; }
	}

	internal FrameList Source
	{
		get { return source; }
		set { source = value; }
	}

	internal bool IsLocked
	{
		get { return isLocked; }
		set { isLocked = value; }
	}

	internal int Channel
	{
		get { return channel; }
	}

	internal IDrawingSurface Frame
	{
		get { return frame; }
		set { frame = value; }
	}

	internal ComponentFlags Overlay
	{
		get { return overlay; }
		set { overlay = value; }
	}

	public Matrix Transform
	{
		get { return transform; }
	}

	public SharpDX.Matrix? PendingTransform
	{
		get { return pendingTransform; }
		set { pendingTransform = value; }
	}

	public Rectangle ScreenBounds
	{
		get { return screenBounds; }
		private set { screenBounds = value; }
	}

	public Size ImageSize
	{
		get
		{
			// The screen size is divided by the zoom and truncated to int, so a 400 by 300 screen
			// rectangle at zoom 2 gives 200 by 150; ImageBounds is the same size placed at the
			// origin.
			return new Size((int)(ScreenBounds.Width / Zoom), (int)(ScreenBounds.Height / Zoom));
		}
	}

	public Rectangle ImageBounds
	{
		get
		{
			return new Rectangle(0, 0, (int)(ScreenBounds.Width / Zoom), (int)(ScreenBounds.Height / Zoom));
		}
	}

	public Rectangle ClipBounds
	{
		get { return clipBounds; }
		private set { clipBounds = value; }
	}

	public Color BackColor
	{
		get { return backColor; }
	}

	public int Padding
	{
		get { return padding; }
	}

	public WelroVo.DicomViewer Viewer
	{
		get { return viewer; }
	}

	public float Zoom
	{
		get { return zoom; }
	}

	public SharpDX.DXGI.Format PixelFormat
	{
		get { return pixelFormat; }
		set { pixelFormat = value; }
	}

	public bool IsDirty
	{
		get { return isDirty; }
		set { isDirty = value; }
	}

	public bool IsSelected
	{
		get { return isSelected; }
		set { isSelected = value; }
	}

	/// <summary>
	/// Shifts both rectangles by the same offset and appends the same translation to the Matrix
	/// object, which is changed in place even though its field is readonly, so all three stay in
	/// step; for example, ScreenBounds at (10, 20) panned by (5, -3) ends at (15, 17) with its size
	/// unchanged.
	/// </summary>
	internal void Pan(int dx, int dy)
	{
		ClipBounds = new Rectangle(ClipBounds.X + dx, ClipBounds.Y + dy, ClipBounds.Width, ClipBounds.Height);
		ScreenBounds = new Rectangle(ScreenBounds.X + dx, ScreenBounds.Y + dy, ScreenBounds.Width, ScreenBounds.Height);
		Transform.Translate(dx, dy, MatrixOrder.Append);
	}
}
