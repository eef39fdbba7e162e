/*
 * Holds the state for drawing one view: graphics context, layout, transform, bounds, clip area,
 * colors and display flags. The full constructor fills everything, mostly through the setter
 * methods, and fixes defaults of locked, overlay on and editable, and a pixel format taken from
 * the display. Later code reads the values through getters. Bounds and clip bounds have private
 * setters, so outside code can move them only through Translate2. The second constructor sets only
 * the render item list and leaves every other field at its default, including a null transform.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using SharpDX.DXGI;

internal class ViewState
{
    private bool active;
    private RenderItemList renderItems;
    private bool isLocked;
    private readonly int frameCount;
    private IGraphicsContext imageSource;
    private RenderOptions viewLayout;
    /// <summary>
    /// The field is readonly but the Matrix object is mutable, so Translate2 changes it in place
    /// and every holder of this reference sees the shift.
    /// </summary>
    private readonly Matrix transform;
    private SharpDX.Matrix? clipMatrix;
    private Rectangle bounds;
    private Rectangle clipBounds;
    private readonly Color backColor;
    private readonly int borderWidth;
    private readonly DicomViewer viewer;
    private readonly float scale;
    private Format pixelFormat;
    private bool hasOverlay;
    private bool isHighlighted;
    private bool isEditable;

    internal ViewState(IGraphicsContext imageSource, Matrix transform, Rectangle bounds, Rectangle clipBounds, Color backColor, int borderWidth, int frameCount, DicomViewer viewer, float scale, RenderOptions viewLayout, bool isHighlighted)
    {
        SetImageSource(imageSource);
        this.transform = transform;
        SetBounds(bounds);
        SetClipBounds(clipBounds);
        this.backColor = backColor;
        this.borderWidth = borderWidth;
        this.viewer = viewer;
        this.frameCount = frameCount;
        this.scale = scale;
        SetViewLayout(viewLayout);
        // Starts locked, with the overlay shown and editing allowed; callers change these through
        // the setters.
        SetIsLocked(true);
        SetPixelFormat(GraphicsDevice.GetDisplayFormat());
        SetHasOverlay(true);
        SetIsHighlighted(isHighlighted);
        SetIsEditable(true);
    }

    /// <summary>
    /// Leaves the transform, viewer and all other fields at their defaults, so GetTransform returns
    /// null and Translate2 would fail on a state built this way.
    /// </summary>
    internal ViewState(RenderItemList renderItems)
    {
        SetRenderOptions(renderItems);
    }

    internal bool GetActive()
    {
        return active;
    }

    internal void SetActive(bool value)
    {
        active = value;
    }

    internal RenderItemList GetRenderOptions()
    {
        return renderItems;
    }

    internal void SetRenderOptions(RenderItemList value)
    {
        renderItems = value;
    }

    internal bool GetIsLocked()
    {
        return isLocked;
    }

    internal void SetIsLocked(bool value)
    {
        isLocked = value;
    }

    internal int GetFrameCount()
    {
        return frameCount;
    }

    internal IGraphicsContext GetImageSource()
    {
        return imageSource;
    }

    internal void SetImageSource(IGraphicsContext value)
    {
        imageSource = value;
    }

    internal RenderOptions GetViewLayout()
    {
        return viewLayout;
    }

    internal void SetViewLayout(RenderOptions value)
    {
        viewLayout = value;
    }

    public Matrix GetTransform()
    {
        return transform;
    }

    public SharpDX.Matrix? GetClipMatrix()
    {
        return clipMatrix;
    }

    public void SetClipMatrix(SharpDX.Matrix? value)
    {
        clipMatrix = value;
    }

    public Rectangle GetBounds()
    {
        return bounds;
    }

    private void SetBounds(Rectangle value)
    {
        bounds = value;
    }

    /// <summary>
    /// Takes only width and height from the bounds; their position is dropped.
    /// </summary>
    public Size GetSize()
    {
        return new Size(GetBounds().Width, GetBounds().Height);
    }

    /// <summary>
    /// Same size as the bounds but placed at the origin, for drawing in the view's own coordinates.
    /// </summary>
    public Rectangle GetLocalBounds()
    {
        return new Rectangle(0, 0, GetBounds().Width, GetBounds().Height);
    }

    public Rectangle GetClipBounds()
    {
        return clipBounds;
    }

    private void SetClipBounds(Rectangle value)
    {
        clipBounds = value;
    }

    public Color GetBackColor()
    {
        return backColor;
    }

    public int GetBorderWidth()
    {
        return borderWidth;
    }

    public DicomViewer GetViewer()
    {
        return viewer;
    }

    public float GetScale()
    {
        return scale;
    }

    public Format GetPixelFormat()
    {
        return pixelFormat;
    }

    public void SetPixelFormat(Format value)
    {
        pixelFormat = value;
    }

    public bool GetHasOverlay()
    {
        return hasOverlay;
    }

    public void SetHasOverlay(bool value)
    {
        hasOverlay = value;
    }

    public bool GetIsHighlighted()
    {
        return isHighlighted;
    }

    public void SetIsHighlighted(bool value)
    {
        isHighlighted = value;
    }

    public bool GetIsEditable()
    {
        return isEditable;
    }

    public void SetIsEditable(bool value)
    {
        isEditable = value;
    }

    /// <summary>
    /// Shifts clip bounds, bounds and transform by the same offset so they stay aligned; for
    /// example, bounds (10,20,100,50) with dx 5 and dy -3 become (15,17,100,50).
    /// </summary>
    internal void Translate2(int dx, int dy)
    {
        // Rectangle is a struct, so each rectangle is copied, shifted and stored back through its
        // setter; changing the copy alone would have no effect.
        Rectangle clip = GetClipBounds();
        clip.X += dx;
        clip.Y += dy;
        SetClipBounds(clip);

        Rectangle area = GetBounds();
        area.X += dx;
        area.Y += dy;
        SetBounds(area);

        // Append applies the shift after the existing transform, so points already mapped into
        // view space move by exactly dx and dy.
        GetTransform().Translate(dx, dy, MatrixOrder.Append);
    }
}
