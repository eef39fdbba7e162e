/*
 * Draws DICOM images for a viewer control with Direct3D 11 and Direct2D and shows the result
 * through a DXGI swap chain, using device objects from the shared DirectXContext instance.
 * Construction records the viewer's client bounds, subscribes to its size changes and, when the
 * shared context is already initialized, builds the size-dependent resources through
 * UpdateViewport. A frame goes through FillBackground, which attaches the bitmap as the Direct2D
 * target, then RenderImage or RenderImages, then Present2. The protected setters take ownership of
 * the texture, bitmap and target view, disposing whichever object they replace.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;

using Bitmap1 = SharpDX.Direct2D1.Bitmap1;
using Brush = SharpDX.Direct2D1.Brush;
using Device1 = SharpDX.Direct3D11.Device1;
using Rectangle = SharpDX.Rectangle;
using RenderTarget = SharpDX.Direct2D1.RenderTarget;

internal partial class CurvedMprRenderer : SharpDX.Component, IRenderer
{
    /// <summary>
    /// Number of levels per colour channel; the static constructor scales the colour matrix offsets
    /// by it.
    /// </summary>
    private const int ColorRange = 256;

    private const short MaxTextureWidth = 8192;

    private const short MaxTextureHeight = 8192;

    /// <summary>
    /// Shared by every instance and built once by the static constructor.
    /// </summary>
    private static ColorMatrices colorMatrices;

    private Texture2DHandle backBufferTexture;

    private Bitmap1 bitmap;

    private RenderTargetView renderTargetView;

    /// <summary>
    /// Present2 reads and sets this as its "already presented" flag: it is false until the first
    /// full present succeeds.
    /// </summary>
    private bool disposed;

    private SharpDX.Direct3D11.Buffer transformBuffer;

    /// <summary>
    /// Result of Initialize; false when the shared DirectX context was not initialized, which makes
    /// CanRender refuse every viewer.
    /// </summary>
    private readonly bool highQuality;

    private readonly DicomViewer viewer;

    private IntPtr viewerHandle;

    private SharpDX.Direct3D11.Buffer constantBuffer;

    private SwapChain1 swapChain;

    private ModeDescription[] displayModes;

    private Rectangle viewBounds;

    static CurvedMprRenderer()
    {
        // Each matrix below is an RGB-to-YCbCr matrix with BT.601 coefficients, inverted to give
        // the reverse conversion and then transposed. Offsets are scaled by the channel range,
        // e.g. 0.5f * 256 = 128.
        float range = ColorRange;
        colorMatrices = default(ColorMatrices);
        colorMatrices.WorldMatrix = new SharpDX.Matrix(0.299f, 0.587f, 0.114f, 0f * range, -0.1687f, -0.3313f, 0.5f, 0.5f * range, 0.5f, -0.4187f, -0.0813f, 0.5f * range, 0f, 0f, 0f, 1f);
        colorMatrices.WorldMatrix.Invert();
        colorMatrices.WorldMatrix.Transpose();
        // ViewMatrix is a copy of WorldMatrix, since Matrix is a value type.
        colorMatrices.ViewMatrix = colorMatrices.WorldMatrix;
        // Same coefficients as WorldMatrix but with zero offsets.
        colorMatrices.OrthoMatrix = new SharpDX.Matrix(0.299f, 0.587f, 0.114f, 0f, -0.1687f, -0.3313f, 0.5f, 0f, 0.5f, -0.4187f, -0.0813f, 0f, 0f, 0f, 0f, 1f);
        colorMatrices.OrthoMatrix.Invert();
        colorMatrices.OrthoMatrix.Transpose();
        // Uses the reduced-range coefficient set, whose luma offset is 0.0625f * 256 = 16.
        colorMatrices.ProjectionMatrix = new SharpDX.Matrix(0.2568f, 0.5041f, 0.0979f, 0.0625f * range, -0.1482f, -0.291f, 0.4392f, 0.5f * range, 0.4392f, -0.3678f, -0.0714f, 0.5f * range, 0f, 0f, 0f, 1f);
        colorMatrices.ProjectionMatrix.Invert();
        colorMatrices.ProjectionMatrix.Transpose();
    }

    /// <summary>
    /// Each instance takes the next value of DicomGlobal's sequence when it is constructed.
    /// </summary>
    internal int renderFlags = DicomGlobal.NextSequence();

    public CurvedMprRenderer(DicomViewer owner)
    {
        viewer = owner;
        // Bounds must be set before Initialize, which sizes resources from ViewBounds().
        SetViewBounds(DrawingExtensions.ToRectangle(owner.ClientRectangle));
        viewer.SizeChanged += OnViewerSizeChanged;
        viewerHandle = viewer.Handle;
        highQuality = Initialize();
    }

    /// <summary>
    /// Without a viewer, the view bounds stay empty, and Present2 only flushes the device context.
    /// </summary>
    public CurvedMprRenderer()
    {
        highQuality = Initialize();
    }

    public SwapChain1 SwapChain()
    {
        return swapChain;
    }

    private void SetSwapChain(SwapChain1 value)
    {
        swapChain = value;
    }

    public ModeDescription[] DisplayModes()
    {
        return displayModes;
    }

    private void SetDisplayModes(ModeDescription[] value)
    {
        displayModes = value;
    }

    internal Device1 Device()
    {
        return GetDeviceManager().D3DDevice;
    }

    private ShaderLibrary Backend()
    {
        return GetDeviceManager().Renderer;
    }

    public RenderTargetView Target()
    {
        return renderTargetView;
    }

    /// <summary>
    /// Disposes the old view only when a different one arrives, so passing the current view again
    /// does not dispose the view in use.
    /// </summary>
    protected void SetTarget(RenderTargetView value)
    {
        if (renderTargetView != value)
        {
            RemoveAndDispose(ref renderTargetView);
            renderTargetView = value;
        }
    }

    public Texture2DHandle ImageTexture()
    {
        return backBufferTexture;
    }

    protected void SetImageTexture(Texture2DHandle value)
    {
        if (backBufferTexture != value)
        {
            RemoveAndDispose(ref backBufferTexture);
            backBufferTexture = value;
        }
    }

    public Bitmap1 Bitmap()
    {
        return bitmap;
    }

    protected void SetBitmap(Bitmap1 value)
    {
        if (bitmap != value)
        {
            RemoveAndDispose(ref bitmap);
            bitmap = value;
        }
    }

    public Rectangle ViewBounds()
    {
        return viewBounds;
    }

    private void SetViewBounds(Rectangle value)
    {
        viewBounds = value;
    }

    public DirectXContext GetDeviceManager()
    {
        return DirectXContext.GetInstance();
    }

    public RenderContexts CreateRenderContext()
    {
        return GetDeviceManager().CreateDrawingContext();
    }

    public void Present2(System.Drawing.Rectangle dirtyArea)
    {
        if (viewer == null)
        {
            // Without a viewer there is no swap chain to present, so the queued commands are only
            // flushed.
            RenderContexts contexts = CreateRenderContext();
            try
            {
                ((DeviceContext)contexts.Context3D).Flush();
            }
            finally
            {
                if (contexts != null)
                {
                    ((IDisposable)contexts).Dispose();
                }
            }
            return;
        }

        try
        {
            LogWriter.LogMessage(null, LogLevel.L_DETAILED, string.Format("LastPresentCount : {0}", SwapChain().LastPresentCount));
            LogWriter.LogMessage(null, LogLevel.L_DETAILED, $"SwapChainPreviouslyPresented : {disposed}");
            // The first present is always full. Later presents send only the dirty rectangle,
            // unless the AlwaysPresentFullArea registry word is above 0.
            if (disposed && DicomGlobal.GetRegWord("AlwaysPresentFullArea", 0) <= 0)
            {
                LogWriter.LogMessage(null, LogLevel.L_DETAILED, $"Dirty: {dirtyArea} = {DrawingExtensions.ToRectangle(dirtyArea)} (Dx)");
                PresentParameters parameters = new PresentParameters
                {
                    DirtyRectangles = new Rectangle[1] { DrawingExtensions.ToRectangle(dirtyArea) }
                };
                // The sync interval is 1 when the viewer asks for VSync, otherwise 0, which
                // presents immediately.
                SwapChain().Present(viewer.VSync ? 1 : 0, PresentFlags.None, parameters);
                return;
            }
            LogWriter.LogMessage(null, LogLevel.L_DETAILED, "Full Present");
            SwapChain().Present(viewer.VSync ? 1 : 0, PresentFlags.None);
            // Only set after a full present completes, so a failed first present is retried as a
            // full present.
            disposed = true;
        }
        catch (SharpDXException ex)
        {
            // After a removed or reset device, the shared context is re-created at its current DPI
            // and this present is skipped; any other DirectX error propagates.
            if (ex.ResultCode == (Result)SharpDX.DXGI.ResultCode.DeviceRemoved || ex.ResultCode == (Result)SharpDX.DXGI.ResultCode.DeviceReset)
            {
                GetDeviceManager().Initialize(GetDeviceManager().GetDpi());
                return;
            }
            throw;
        }
    }

    public void RenderImage(DicomImage image, ViewportState viewport)
    {
        // The frame state is saved so that changes made while rendering are undone by Restore
        // below.
        viewport.Frame().Save();
        ImageFrame frame = new ImageFrame(image, viewport.Padding(), null);
        // The image renders itself into a texture owned here, which is disposed once it has been
        // drawn.
        Texture2DHandle texture = image.RenderToTarget(this, frame, viewport);
        try
        {
            RenderSmoothed(texture, frame, viewport);
        }
        finally
        {
            if (texture != null)
            {
                ((IDisposable)texture).Dispose();
            }
        }
        viewport.Frame().Restore();
    }

    public void BeginFrame(RenderContexts contexts)
    {
        ((RenderTarget)contexts.Context2D).BeginDraw();
    }

    public void EndFrame(RenderContexts contexts)
    {
        ((RenderTarget)contexts.Context2D).EndDraw();
    }

    public void FillBackground(System.Drawing.Color colour, PaintEventArgs args, RenderContexts contexts)
    {
        // The bitmap must be the Direct2D target before BeginDraw, otherwise the fill goes to
        // whatever target the context held.
        AttachBitmap(contexts);
        BeginFrame(contexts);
        try
        {
            ((RenderTarget)contexts.Context2D).Transform = Matrix3x2.Identity;
            Brush brush = DrawingExtensions.ToDirect2DBrush(new System.Drawing.SolidBrush(colour), (RenderTarget)contexts.Context2D);
            try
            {
                ((RenderTarget)contexts.Context2D).FillRectangle((RectangleF)DrawingExtensions.ToRectangle(args.ClipRectangle), brush);
                ((RenderTarget)contexts.Context2D).FillRectangle((RectangleF)DrawingExtensions.ToRectangle(args.ClipRectangle), brush);
                // The inner finally disposes the brush, then the outer finally ends the frame,
                // even if a fill throws.
                return;
            }
            finally
            {
                if (brush != null)
                {
                    ((IDisposable)brush).Dispose();
                }
            }
        }
        finally
        {
            EndFrame(contexts);
        }
    }

    public ControlStyles GetControlStyles()
    {
        return ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint;
    }

    public IDrawingSurface CreatePainter(PaintEventArgs args)
    {
        return new OverlayPainter(this);
    }

    public ViewerMode DxConvert()
    {
        return ViewerMode.DirectX;
    }

    public bool CanRender(DicomViewer other)
    {
        // Accepts a viewer only when this renderer initialized successfully and either has no
        // viewer of its own or shares the same ae value.
        if (highQuality && (viewer == null || other.ae == viewer.ae))
        {
            return true;
        }
        return false;
    }

    public bool HasEmptyBounds()
    {
        return ViewBounds() == Rectangle.Empty;
    }

    public void RenderImages(List<DicomImage> images, ViewportState[] viewports, DicomViewer owner)
    {
        // Bundles the inputs so that each parallel iteration reads them from one object.
        ImageRenderState state = new ImageRenderState();
        state.Tiles = viewports;
        state.Images = images;
        state.Viewer = owner;
        if (state.Viewer == null)
        {
            return;
        }
        // One iteration per image index, run concurrently, so RenderTile may be called on several
        // threads at once.
        Parallel.For(0, state.Images.Count, state.RenderTile);
    }

    public IDrawingSurface CreateOverlayPainter(DicomViewer owner)
    {
        return new OverlayPainter(this);
    }

    private bool Initialize()
    {
        RenderContexts contexts = CreateRenderContext();
        try
        {
            // Once the shared context exists, resources are built for the current bounds, with
            // force set so they are created even if the bounds are unchanged.
            if (DirectXContext.IsInitialized())
            {
                UpdateViewport(ViewBounds(), true);
                return true;
            }
            if (viewer != null)
            {
                // The renderer is unusable, so it stops reacting to size changes of the viewer.
                viewer.SizeChanged -= OnViewerSizeChanged;
            }
            return false;
        }
        finally
        {
            if (contexts != null)
            {
                ((IDisposable)contexts).Dispose();
            }
        }
    }

    protected void UpdateViewport(Rectangle bounds, bool force)
    {
        // Width and height must be both zero or both non-zero: 0x300 is ignored, while 0x0 and
        // 400x300 proceed.
        bool widthEmpty = bounds.Width == 0;
        bool heightEmpty = bounds.Height == 0;
        if (widthEmpty != heightEmpty)
        {
            return;
        }
        // Only the size is compared, so a move with the same width and height rebuilds nothing
        // unless force is set.
        bool changed = bounds.Width != ViewBounds().Width || bounds.Height != ViewBounds().Height;
        if (changed | force)
        {
            SetViewBounds(bounds);
            CreateSizeDependentResources();
        }
    }

    internal Texture2DHandle CopyTexture(Texture2DHandle source, Format format = Format.Unknown)
    {
        // Builds a CPU-readable staging copy with no bind or option flags, because staging
        // textures cannot be bound to the pipeline.
        Texture2DDescription description = source.Description();
        description.CpuAccessFlags = CpuAccessFlags.Read;
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.OptionFlags = ResourceOptionFlags.None;
        // An explicit format replaces the source's format; CopyResource requires it to be
        // compatible with the source and the size to match.
        if (format != Format.Unknown)
        {
            description.Format = format;
        }
        Texture2DHandle copy = new Texture2DHandle((SharpDX.Direct3D11.Device)GetDeviceManager().D3DDevice, description);
        RenderContexts contexts = CreateRenderContext();
        try
        {
            ((DeviceContext)contexts.Context3D).CopyResource((SharpDX.Direct3D11.Resource)Texture2DHandle.ToTexture(source), (SharpDX.Direct3D11.Resource)Texture2DHandle.ToTexture(copy));
        }
        finally
        {
            if (contexts != null)
            {
                ((IDisposable)contexts).Dispose();
            }
        }
        // The caller owns the returned copy and must dispose it.
        return copy;
    }

    internal void AttachBitmap(RenderContexts contexts)
    {
        // Sets the render bitmap as the target of the given Direct2D context.
        contexts.Context2D.Target = Bitmap();
    }
}
