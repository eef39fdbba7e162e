/*
 * Presents rendered images to a viewer window through a DXGI swap chain and Direct2D/Direct3D 11
 * resources taken from the shared DirectXContext instance. Construction records the viewer's
 * client area as the dirty area, then calls TryInitialize, which succeeds only when the shared
 * context is already initialized and then builds size-dependent resources. Drawing goes through
 * RenderContext objects that each Owner access creates and the caller disposes. Direct2D drawing
 * is bracketed by Attach and Detach, with the bitmap set as target first.
 * Resize(System.Drawing.Rectangle) presents the swap chain: the whole area the first time, and
 * afterwards only the given rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using Matrix=SharpDX.Matrix;
using Rectangle = SharpDX.Rectangle;
using RectangleF = SharpDX.RectangleF;
using Format = SharpDX.DXGI.Format;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using SharpDX.WIC;

internal partial class ImageRenderer : Component, IViewerRenderer
{
    private const int TileSize = 256;
    private const short MaxWidth = 8192;
    private const short MaxHeight = 8192;

    /// <summary>
    /// Shared by all instances and filled once by the static constructor.
    /// </summary>
    private static ColorMatrixSet ColorMatrices;

    private Texture2DResource outputTexture;
    private SharpDX.Direct2D1.Bitmap1 targetBitmap;
    private RenderTargetView renderTargetView;
    private bool isInitialized;
    private SharpDX.Direct3D11.Buffer constantBuffer;
    private readonly bool canRender;
    private readonly DicomViewer viewer;
    private IntPtr viewerHandle;
    private SharpDX.Direct3D11.Buffer stagingBuffer;
    private SharpDX.DXGI.SwapChain1 swapChain;
    private SharpDX.DXGI.ModeDescription[] displayModes;
    private Rectangle dirtyArea;

    /// <summary>
    /// Builds three 4x4 matrices, then inverts and transposes each one. World is given Projection's
    /// value after Projection has been inverted and transposed.
    /// </summary>
    static ImageRenderer() {
        float scale = 256f;
        ColorMatrices = default(ColorMatrixSet);
        // The fourth-column offsets are multiplied by scale (256), so they are applied in a 0–256
        // range rather than 0–1.
        ColorMatrices.Projection = new Matrix(0.299f, 0.587f, 0.114f, 0f * scale, -0.1687f, -0.3313f, 0.5f, 0.5f * scale, 0.5f, -0.4187f, -0.0813f, 0.5f * scale, 0f, 0f, 0f, 1f);
        ColorMatrices.Projection.Invert();
        ColorMatrices.Projection.Transpose();
        ColorMatrices.World = ColorMatrices.Projection;
        ColorMatrices.Transform = new Matrix(0.299f, 0.587f, 0.114f, 0f, -0.1687f, -0.3313f, 0.5f, 0f, 0.5f, -0.4187f, -0.0813f, 0f, 0f, 0f, 0f, 1f);
        ColorMatrices.Transform.Invert();
        ColorMatrices.Transform.Transpose();
        ColorMatrices.View = new Matrix(0.2568f, 0.5041f, 0.0979f, 0.0625f * scale, -0.1482f, -0.291f, 0.4392f, 0.5f * scale, 0.4392f, -0.3678f, -0.0714f, 0.5f * scale, 0f, 0f, 0f, 1f);
        ColorMatrices.View.Invert();
        ColorMatrices.View.Transpose();
    }

    /// <summary>
    /// Each instance takes the next value of the global sequence counter when it is constructed.
    /// </summary>
    internal int ConfigValue = DicomGlobal.NextSequenceNumber();

    public ImageRenderer(DicomViewer parent ) {
        this.viewer = parent;
        // The dirty area must be set before TryInitialize runs, because TryInitialize resizes to
        // DirtyArea.
        this.SetDirtyArea(GraphicsExtensions.ToRectangle(parent.ClientRectangle));
        this.viewer.SizeChanged += this.OnViewerSizeChanged;
        this.viewerHandle = parent.Handle;
        // canRender is fixed here; later calls to CanRender only add the viewer check.
        this.canRender = this.TryInitialize() ;
    }

    /// <summary>
    /// With no viewer, DirtyArea stays empty (0x0). That size passes Resize's guard because both
    /// sides are zero, so resources are still created.
    /// </summary>
    public ImageRenderer() {
        this.canRender = this.TryInitialize();
    }

    public SharpDX.DXGI.SwapChain1 SwapChain {
        get {
            return this.swapChain;
        }
    }
    private void SetSwapChain(SharpDX.DXGI.SwapChain1 value) {
        this.swapChain = value;
    }
    public SharpDX.DXGI.ModeDescription[] DisplayModes {
        get {
            return this.displayModes;
        }
    }
    private void SetDisplayModes(SharpDX.DXGI.ModeDescription[] value) {
        this.displayModes = value;
    }
    internal SharpDX.Direct3D11.Device1 Device {
        get {
            return this.Graphics.D3DDevice;
        }
    }
    /// <summary>
    /// Exposes the shared context's Renderer object under the name Context.
    /// </summary>
    private ShaderLibrary Context {
        get {
            return this.Graphics.Renderer;
        }
    }
    public RenderTargetView RenderTarget {
        get {
            return this.renderTargetView;
        }
    }
    /// <summary>
    /// Setting the same reference again does nothing; setting a new one disposes the old view
    /// before storing the new one. SetSurface and SetBitmap follow the same rule.
    /// </summary>
    protected void SetRenderTarget(RenderTargetView value) {
        if (this.renderTargetView == value) {
            return;
        }
        this.RemoveAndDispose(ref this.renderTargetView);
        this.renderTargetView = value;
    }
    public Texture2DResource Surface {
        get {
            return this.outputTexture;
        }
    }
    protected void SetSurface(Texture2DResource value) {
        if (this.outputTexture == value) {
            return;
        }
        this.RemoveAndDispose(ref this.outputTexture);
        this.outputTexture = value;
    }
    public SharpDX.Direct2D1.Bitmap1 Bitmap {
        get {
            return this.targetBitmap;
        }
    }
    protected void SetBitmap(SharpDX.Direct2D1.Bitmap1 value) {
        if (this.targetBitmap == value) {
            return;
        }
        this.RemoveAndDispose(ref this.targetBitmap);
        this.targetBitmap = value;
    }
    public SharpDX.Rectangle DirtyArea {
        get {
            return this.dirtyArea;
        }
    }
    private void SetDirtyArea(SharpDX.Rectangle value) {
        this.dirtyArea = value;
    }
    public DirectXContext Graphics {
        get {
            return DirectXContext.GetInstance();
        }
    }
    /// <summary>
    /// Every access creates a new RenderContext, so each caller must dispose what it gets, as the
    /// try/finally blocks below do.
    /// </summary>
    public RenderContext Owner {
        get {
            return this.Graphics.CreateRenderContext();
        }
    }

    /// <summary>
    /// Despite its name, this overload presents the swap chain rather than changing any size.
    /// </summary>
    public void Resize(System.Drawing.Rectangle rawSize) {
        // Without a viewer there is no swap chain to present, so the method only flushes pending
        // Direct3D commands.
        if (this.viewer == null) {
            RenderContext context = this.Owner;
            try
            {
                context.d3dContext.Flush();
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
            return;
        }

        try
        {
            Logger.LogMessage(null, LogLevel.L_DETAILED, string.Format("LastPresentCount : {0}", this.SwapChain.LastPresentCount));
            Logger.LogMessage(null, LogLevel.L_DETAILED, string.Format("SwapChainPreviouslyPresented : {0}", this.isInitialized));

            // The first present after construction always covers the whole window. A registry
            // value AlwaysPresentFullArea greater than 0 forces full presents every time.
            if (!this.isInitialized || DicomGlobal.GetRegWord("AlwaysPresentFullArea", 0) > 0)
            {
                Logger.LogMessage(null, LogLevel.L_DETAILED, "Full Present");
                this.SwapChain.Present(this.viewer.VSync ? 1 : 0, PresentFlags.None);
                this.isInitialized = true;
            }
            else
            {
                Logger.LogMessage(null, LogLevel.L_DETAILED, string.Format("Dirty: {0} = {1} (Dx)", rawSize, GraphicsExtensions.ToRectangle(rawSize)));
                // Later presents pass rawSize as the single dirty rectangle, so only that region
                // is marked as changed.
                PresentParameters parameters = new PresentParameters { DirtyRectangles = new SharpDX.Rectangle[] { GraphicsExtensions.ToRectangle(rawSize) } };
                this.SwapChain.Present(this.viewer.VSync ? 1 : 0, PresentFlags.None, parameters);
            }
        }
        catch (SharpDXException exc)
        {
            // On device removed or reset, the shared context is reinitialized at the current DPI
            // and the exception is swallowed. Any other DirectX error is rethrown.
            if (exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved.Result || exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset.Result)
            {
                this.Graphics.Initialize(this.Graphics.GetDpi());
            }
            else
            {
                throw;
            }
        }
    }

    public void Render(DicomImage image, PageViewport options) {
        // The Save here and the Restore at the end bracket rendering, so changes made to
        // options.Source during rendering are undone.
        options.Source.Save();

        ImageFrame frame = new ImageFrame(image, options.BorderWidth, null);
        // The surface returned here belongs to this method: it is disposed after smoothing, even
        // if ApplySmoothing throws.
        Texture2DResource surface = image.RenderFrame(this, frame, options);
        try {
            this.ApplySmoothing(surface, frame, options);
        }
        finally {
            if (surface != null) {
                surface.Dispose();
            }
        }

        options.Source.Restore();
    }

    public void Attach(RenderContext context) {
        context.d2dContext.BeginDraw();
    }

    public void Detach(RenderContext context) {
        context.d2dContext.EndDraw();
    }

    /// <summary>
    /// The bitmap must become the Direct2D target before BeginDraw. EndDraw runs in finally so a
    /// failed fill does not leave the context mid-draw.
    /// </summary>
    public void PaintBackground(System.Drawing.Color backcolor, PaintEventArgs e, RenderContext c1) {
        this.AttachBitmap(c1);
        this.Attach(c1);

        try {

            // Resetting to identity makes the clip rectangle fill in unscaled device coordinates,
            // whatever transform an earlier draw left behind.
            c1.d2dContext.Transform = SharpDX.Matrix3x2.Identity;

                using (SharpDX.Direct2D1.Brush brush = GraphicsExtensions.ToBrush(new System.Drawing.SolidBrush(backcolor), c1.d2dContext)) {
                    c1.d2dContext.FillRectangle((RectangleF)GraphicsExtensions.ToRectangle(e.ClipRectangle), brush);
                    c1.d2dContext.FillRectangle((RectangleF)GraphicsExtensions.ToRectangle(e.ClipRectangle), brush);

                }

        }
        finally {

            this.Detach(c1);
        }

    }

    /// <summary>
    /// Opaque together with AllPaintingInWmPaint stops WinForms from erasing the background, so all
    /// painting comes from this renderer.
    /// </summary>
    public ControlStyles GetStyles() {
        return ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint;
    }

    public IGraphicsContext BeginPaint(PaintEventArgs e) {
        return new DeviceScope(this);
    }

    public ViewerMode Mode {
        get {
            return ViewerMode.DirectX;
        }
    }

    public bool CanRender(DicomViewer parent) {
        // Requires successful initialization. When the renderer is bound to a viewer, the parent
        // must also share that viewer's ae value.
        return this.canRender && (this.viewer == null || parent.ae == this.viewer.ae);
    }

    public bool IsValid() {
        // The renderer counts as valid only while DirtyArea is empty.
        return this.DirtyArea == Rectangle.Empty;
    }

    public void LoadImages(List<DicomImage> images, PageViewport[] viewports, DicomViewer parent) {
        RenderBatch all = new RenderBatch();
        all.Tiles = viewports;
        all.Images = images;
        all.Viewer = parent;

        // With no parent viewer nothing is rendered, even if images were supplied.
        if (all.Viewer == null) {
            return;
        }

        // RenderImage is called once per image index in parallel, so it may run concurrently on
        // the shared batch.
        Parallel.For(0, all.Images.Count, new Action<int>(all.RenderImage));
    }

    public IGraphicsContext CreateGraphics(DicomViewer parent) {
        return new DeviceScope(this);
    }

    private bool TryInitialize() {
        RenderContext context = this.Owner;
        try {
            // Initialization depends entirely on the shared DirectX context already being ready;
            // this method never initializes that context itself.
            if (DirectXContext.IsInitialized())
            {
                this.Resize(this.DirtyArea, true);
                return true;
            }
            if (this.viewer != null)
            {
                // When initialization fails, size changes are unsubscribed so OnViewerSizeChanged
                // is not raised for a renderer that cannot render.
                this.viewer.SizeChanged -= this.OnViewerSizeChanged;
            }
            return false;
        }
        finally {
            if (context != null) {
                context.Dispose();
            }
        }
    }

    protected void Resize(Rectangle newBounds, bool viewportresize) {
        // Returns when exactly one dimension is zero. For example, 0x300 is ignored, while 0x0 and
        // 400x300 continue.
        if ((newBounds.Width == 0) != (newBounds.Height == 0)) {
            return;
        }
        // Resources are rebuilt when width or height changes, or always when viewportresize is
        // true, even if the size is unchanged.
        if (newBounds.Width != this.DirtyArea.Width || newBounds.Height != this.DirtyArea.Height || viewportresize) {
            this.SetDirtyArea(newBounds);
            this.CreateSizeDependentResources();
        }
    }

    /// <summary>
    /// Makes a CPU-readable copy of a GPU texture. It keeps the source description but switches it
    /// to staging usage with no bind or option flags.
    /// </summary>
    internal Texture2DResource CreateStagingCopy(Texture2DResource source, SharpDX.DXGI.Format format = SharpDX.DXGI.Format.Unknown) {
        Texture2DDescription stagedesc = source.Description;

        stagedesc.CpuAccessFlags = CpuAccessFlags.Read ;
        stagedesc.Usage = ResourceUsage.Staging ;

        stagedesc.BindFlags = BindFlags.None ;
        stagedesc.OptionFlags = ResourceOptionFlags.None;

        // Format.Unknown, the default, keeps the source format. Any other value makes the copy use
        // that format.
        if (format != Format.Unknown)
        {
            stagedesc.Format = format ;
        }

        Texture2DResource textureCopy = new Texture2DResource(this.Graphics.D3DDevice, stagedesc);

        RenderContext graphics = this.Owner;
        try {
            // CopyResource runs on a temporary context that is disposed right after. The returned
            // copy is owned by the caller.
            graphics.d3dContext.CopyResource(Texture2DResource.ToTexture2D(source), Texture2DResource.ToTexture2D(textureCopy));
        }
        finally {
            if (graphics != null) {
                graphics.Dispose();
            }
        }

        return textureCopy;
    }

    internal void AttachBitmap(RenderContext c1) {
        // Uses the current Bitmap as the draw target; it must be called before Attach starts
        // drawing.
        c1.d2dContext.Target = this.Bitmap;
    }
}
