/*
 * Holds the state of one rendered view: its source surface, a 2D transform, the output and visible
 * rectangles, zoom, background colour, grid size, tool flags and pixel format. The full
 * constructor fills these in once and marks the state locked and dirty. Most values stay fixed
 * after that, while the flag and format properties stay writable. Pan is the only way to move the
 * rectangles, and it shifts them together with the transform.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using SharpDX.DXGI;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

internal class ViewportState
{
    private bool isActive;
    private AttributeBuffer options;
    private bool isLocked;
    private readonly int quality;
    private RenderSurface source;
    private RenderFlags tool;

    /// <summary>
    /// Pan translates this stored object in place, so the caller's Matrix passed to the constructor
    /// changes as well.
    /// </summary>
    private readonly System.Drawing.Drawing2D.Matrix transform;
    private SharpDX.Matrix? overlayTransform;
    private Rectangle bounds;
    private Rectangle viewport;
    private readonly Color backColor;
    private readonly int gridSize;
    private readonly DicomViewer viewer;
    private readonly float zoom;
    private Format pixelFormat;
    private bool isDirty;

    /// <summary>
    /// Sets IsLocked and IsDirty to true and takes PixelFormat from DirectXRenderer.DisplayFormat.
    /// </summary>
    internal ViewportState(RenderSurface source, System.Drawing.Drawing2D.Matrix transform, Rectangle bounds, Rectangle viewport, Color backColor, int gridSize, int quality, DicomViewer viewer, float zoom, RenderFlags tool)
    {
        Source = source;
        this.transform = transform;
        this.bounds = bounds;
        this.viewport = viewport;
        this.backColor = backColor;
        this.gridSize = gridSize;
        this.viewer = viewer;
        this.quality = quality;
        this.zoom = zoom;
        Tool = tool;
        IsLocked = true;
        PixelFormat = DirectXRenderer.DisplayFormat;
        IsDirty = true;
    }

    /// <summary>
    /// Sets only Options, so the transform stays null and Pan would throw a NullReferenceException.
    /// </summary>
    internal ViewportState(AttributeBuffer options)
    {
        Options = options;
    }

    internal bool IsActive
    {
        get
        {
            return this.isActive;
        }
        set
        {
            this.isActive = value;
        }
    }

    internal AttributeBuffer Options
    {
        get
        {
            return this.options;
        }
        set
        {
            this.options = value;
        }
    }

    internal bool IsLocked
    {
        get
        {
            return this.isLocked;
        }
        set
        {
            this.isLocked = value;
        }
    }

    internal int Quality
    {
        get
        {
            return this.quality;
        }
    }

    internal RenderSurface Source
    {
        get
        {
            return this.source;
        }
        set
        {
            this.source = value;
        }
    }

    internal RenderFlags Tool
    {
        get
        {
            return this.tool;
        }
        set
        {
            this.tool = value;
        }
    }

    public System.Drawing.Drawing2D.Matrix Transform
    {
        get
        {
            return this.transform;
        }
    }

    public SharpDX.Matrix? OverlayTransform
    {
        get
        {
            return this.overlayTransform;
        }
        set
        {
            this.overlayTransform = value;
        }
    }

    public Rectangle Bounds
    {
        get
        {
            return this.bounds;
        }
        // Only Pan replaces the rectangle after construction.
        private set
        {
            this.bounds = value;
        }
    }

    /// <summary>
    /// Divides the Bounds size by Zoom and truncates the result to int: with Bounds 800x600 and
    /// Zoom 2 this gives 400x300, and with Zoom 0.3 and width 100 it gives 333.
    /// </summary>
    public Size ScaledSize
    {
        get
        {
            return new Size((int)(this.Bounds.Width / this.Zoom), (int)(this.Bounds.Height / this.Zoom));
        }
    }

    /// <summary>
    /// Has the same size as ScaledSize, but placed at the origin; the X and Y of Bounds are
    /// ignored.
    /// </summary>
    public Rectangle ScaledBounds
    {
        get
        {
            int x = 0;
            return new Rectangle(x, 0, (int)(this.Bounds.Width / this.Zoom), (int)(this.Bounds.Height / this.Zoom));
        }
    }

    public Rectangle Viewport
    {
        get
        {
            return this.viewport;
        }
        private set
        {
            this.viewport = value;
        }
    }

    public Color BackColor
    {
        get
        {
            return this.backColor;
        }
    }

    public int GridSize
    {
        get
        {
            return this.gridSize;
        }
    }

    public DicomViewer Viewer
    {
        get
        {
            return this.viewer;
        }
    }

    public float Zoom
    {
        get
        {
            return this.zoom;
        }
    }

    public Format PixelFormat
    {
        get
        {
            return this.pixelFormat;
        }
        set
        {
            this.pixelFormat = value;
        }
    }

    public bool IsDirty
    {
        get
        {
            return this.isDirty;
        }
        set
        {
            this.isDirty = value;
        }
    }

    /// <summary>
    /// Moves Viewport and Bounds by the same offset and keeps their sizes. For example, Pan(5, -3)
    /// turns a Viewport at (10, 20) into one at (15, 17).
    /// </summary>
    internal void Pan(int dx, int dy)
    {
        Rectangle viewport = this.Viewport;
        this.Viewport = new Rectangle(viewport.X + dx, viewport.Y + dy, viewport.Width, viewport.Height);
        Rectangle bounds = this.Bounds;
        this.Bounds = new Rectangle(bounds.X + dx, bounds.Y + dy, bounds.Width, bounds.Height);
        // MatrixOrder.Append applies the shift after the existing transform, so it acts in output
        // pixels and is not scaled by the transform.
        this.Transform.Translate(dx, dy, MatrixOrder.Append);
    }
}
