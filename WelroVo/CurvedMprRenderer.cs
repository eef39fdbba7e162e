/*
 * Draws DICOM images for a viewer through a shared Direct3D/Direct2D device and shows them through
 * a swap chain. The device, shader set and render contexts all come from
 * GraphicsDevice.Instance(). Each renderer holds its own swap chain, render target view,
 * back-buffer texture and target bitmap, and every setter hands the old object back to the device
 * before replacing it. The constructor stores the viewer's client area as the clip rectangle and
 * hooks size changes before Initialize sizes the targets. Drawing runs inside BeginDraw/EndDraw
 * pairs, and Invalidate presents the frame and rebuilds the device after it is lost.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device1 = SharpDX.Direct3D11.Device1;
using Rectangle = SharpDX.Rectangle;

internal partial class CurvedMprRenderer : DisposeCollector, IViewerSurface, IDisposable
{
    private const int PaletteSize = 256;
    private const short MaxTextureWidth = 8192;
    private const short MaxTextureHeight = 8192;
    private static TransformMatrices ColorMatrices;
    private TextureWrapper backBufferTexture;
    private Bitmap1 targetBitmap;
    private RenderTargetView renderTargetView;
    private bool resourcesCreated;
    private Buffer vertexBuffer;
    private readonly bool initialized;
    private readonly DicomViewer viewer;
    private Buffer constantBuffer;
    private SwapChain1 swapChain;
    private ModeDescription[] modeDescriptions;
    private Rectangle clipRectangle;

    /// <summary>
    /// Builds three colour-conversion matrices once for all instances; each one is inverted in
    /// place and then transposed. The fourth-column offsets are multiplied by scale, so 0.5f * 256
    /// gives 128 and 0.0625f * 256 gives 16. ProjectionMatrix is a copy of the finished ViewMatrix.
    /// </summary>
    static CurvedMprRenderer()
    {
        float scale = 256f;
        ColorMatrices = new TransformMatrices()
        {
            ViewMatrix = new Matrix(0.299f, 0.587f, 0.114f, 0.0f * scale, -0.1687f, -0.3313f, 0.5f, 0.5f * scale, 0.5f, -0.4187f, -0.0813f, 0.5f * scale, 0.0f, 0.0f, 0.0f, 1f)
        };
        ColorMatrices.ViewMatrix.Invert();
        ColorMatrices.ViewMatrix.Transpose();
        ColorMatrices.ProjectionMatrix = ColorMatrices.ViewMatrix;
        ColorMatrices.TextureMatrix = new Matrix(0.299f, 0.587f, 0.114f, 0.0f, -0.1687f, -0.3313f, 0.5f, 0.0f, 0.5f, -0.4187f, -0.0813f, 0.0f, 0.0f, 0.0f, 0.0f, 1f);
        ColorMatrices.TextureMatrix.Invert();
        ColorMatrices.TextureMatrix.Transpose();
        ColorMatrices.WorldMatrix = new Matrix(0.2568f, 0.5041f, 0.0979f, 0.0625f * scale, -0.1482f, -0.291f, 0.4392f, 0.5f * scale, 0.4392f, -0.3678f, -0.0714f, 0.5f * scale, 0.0f, 0.0f, 0.0f, 1f);
        ColorMatrices.WorldMatrix.Invert();
        ColorMatrices.WorldMatrix.Transpose();
    }

    /// <summary>
    /// Each instance takes a fresh identifier from DicomGlobal.NextIdentifier when it is
    /// constructed.
    /// </summary>
    internal int InstanceId = DicomGlobal.NextIdentifier();

    /// <summary>
    /// The clip rectangle is set and SizeChanged is subscribed before Initialize runs, because
    /// Initialize reads that rectangle and may unsubscribe the handler again.
    /// </summary>
    public CurvedMprRenderer(DicomViewer dicomViewer)
    {
        viewer = dicomViewer;
        SetClipRectangle(GraphicsExtensions.ToRectangle(dicomViewer.ClientRectangle));
        viewer.SizeChanged += new EventHandler(OnViewerSizeChanged);
        initialized = Initialize();
    }

    /// <summary>
    /// Without a viewer the renderer stays headless: Invalidate only flushes, and IsAttached
    /// accepts any viewer once initialized.
    /// </summary>
    public CurvedMprRenderer()
    {
        initialized = Initialize();
    }

    public SwapChain1 GetSwapChain()
    {
        return swapChain;
    }

    private void SetSwapChain(SwapChain1 value)
    {
        swapChain = value;
    }

    public ModeDescription[] GetDisplayModes()
    {
        return modeDescriptions;
    }

    private void SetDisplayModes(ModeDescription[] value)
    {
        modeDescriptions = value;
    }

    internal Device1 GetDevice()
    {
        return GetRenderer().D3dDevice;
    }

    internal ShaderSet GetDeviceState()
    {
        return GetRenderer().Renderer;
    }

    public RenderTargetView GetRenderTargetView()
    {
        return renderTargetView;
    }

    /// <summary>
    /// The old view is released only when a different instance is assigned, so setting the current
    /// value again never frees it while it is still in use.
    /// </summary>
    protected void SetRenderTargetView(RenderTargetView value)
    {
        if (renderTargetView != value)
        {
            GetRenderer().ReleaseResource<RenderTargetView>(ref renderTargetView);
            renderTargetView = value;
        }
    }

    public TextureWrapper GetSurface()
    {
        return backBufferTexture;
    }

    protected void SetSurface(TextureWrapper value)
    {
        if (backBufferTexture != value)
        {
            GetRenderer().ReleaseResource<TextureWrapper>(ref backBufferTexture);
            backBufferTexture = value;
        }
    }

    public Bitmap1 GetTargetBitmap()
    {
        return targetBitmap;
    }

    protected void SetTargetBitmap(Bitmap1 value)
    {
        if (targetBitmap != value)
        {
            GetRenderer().ReleaseResource<Bitmap1>(ref targetBitmap);
            targetBitmap = value;
        }
    }

    internal Rectangle GetClipRectangle()
    {
        return clipRectangle;
    }

    private void SetClipRectangle(Rectangle value)
    {
        clipRectangle = value;
    }

    public GraphicsDevice GetRenderer()
    {
        return GraphicsDevice.Instance();
    }

    /// <summary>
    /// Every read asks the device for new render contexts, so callers wrap each read in using to
    /// dispose it.
    /// </summary>
    public RenderContext State
    {
        get
        {
            return GetRenderer().CreateRenderContexts();
        }
    }

    /// <summary>
    /// The first present, and every present when the registry word AlwaysPresentFullArea is above
    /// 0, updates the whole area and sets resourcesCreated. Later presents pass only area as a
    /// dirty rectangle. The sync interval is 1 when the viewer has VSync on and 0 otherwise.
    /// </summary>
    public void Invalidate(System.Drawing.Rectangle area)
    {
        if (viewer == null)
        {
            using (RenderContext state = State)
            {
                state.d3dContext.Flush();
            }
            return;
        }

        try
        {
            Logger.LogMessage(null, LogLevel.L_DEBUG, string.Format("LastPresentCount : {0}", GetSwapChain().LastPresentCount));
            Logger.LogMessage(null, LogLevel.L_DEBUG, string.Format("SwapChainPreviouslyPresented : {0}", resourcesCreated));
            if (resourcesCreated && DicomGlobal.GetRegWord("AlwaysPresentFullArea", 0) <= 0)
            {
                Logger.LogMessage(null, LogLevel.L_DEBUG, string.Format("Dirty: {0} = {1} (Dx)", area, GraphicsExtensions.ToRectangle(area)));
                PresentParameters parameters = new PresentParameters()
                {
                    DirtyRectangles = new RawRectangle[] { GraphicsExtensions.ToRawRectangle(area) }
                };
                GetSwapChain().Present(viewer.VSync ? 1 : 0, PresentFlags.None, parameters);
            }
            else
            {
                Logger.LogMessage(null, LogLevel.L_DEBUG, "Full Present");
                GetSwapChain().Present(viewer.VSync ? 1 : 0, PresentFlags.None);
                resourcesCreated = true;
            }
        }
        catch (SharpDXException exception)
        {
            // On device removed, reset or access lost, the shared device is reinitialized at its
            // current DPI and this frame is dropped. Any other DirectX error is rethrown.
            if (exception.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved.Result
                || exception.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset.Result
                || exception.ResultCode == SharpDX.DXGI.ResultCode.AccessLost.Result)
            {
                Logger.LogException(null, exception, string.Format("Dx exception occurred in Display [{0}\t{1}], re-initializing \t{2}", exception.ResultCode, GetDevice().DeviceRemovedReason, exception.Message));
                GetRenderer().Initialize(GetRenderer().GetDpi());
                return;
            }
            throw;
        }
    }

    /// <summary>
    /// The image source state is saved before rendering and restored afterwards. The pixels go into
    /// a temporary texture that is smoothed and then disposed once the using block ends.
    /// </summary>
    public void LoadImage(DicomImage image, ViewState view)
    {
        view.GetImageSource().Save();
        ImageFrame request = new ImageFrame(image, view.GetBorderWidth(), null);
        using (TextureWrapper texture = image.RenderPixels(this, request, view))
        {
            ApplySmoothing(texture, request, view);
        }
        view.GetImageSource().Restore();
    }

    public void ApplyState(RenderContext context)
    {
        context.d2dContext.BeginDraw();
    }

    public void SaveState(RenderContext context)
    {
        context.d2dContext.EndDraw();
    }

    /// <summary>
    /// The identity transform makes the fill use device coordinates, so it covers exactly
    /// e.ClipRectangle. EndDraw sits in finally so the draw is closed even when the fill throws.
    /// </summary>
    public void PaintBackground(System.Drawing.Color colour, PaintEventArgs e, RenderContext context)
    {
        PrepareContext(context);
        ApplyState(context);
        try
        {
            context.d2dContext.Transform = Matrix3x2.Identity;
            SharpDX.Direct2D1.Brush brush = GraphicsExtensions.ToBrush(new System.Drawing.SolidBrush(colour), context.d2dContext);
            using (brush)
            {
                context.d2dContext.FillRectangle(GraphicsExtensions.ToRawRectangleF(e.ClipRectangle), brush);
                return;
            }
        }
        finally
        {
            SaveState(context);
        }
    }

    public ControlStyles Styles()
    {
        return ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint;
    }

    public IGraphicsContext BeginPaint(PaintEventArgs e)
    {
        return new DeviceRenderContext(this);
    }

    public ViewerMode Mode
    {
        get
        {
            return ViewerMode.DirectX;
        }
    }

    /// <summary>
    /// A failed Initialize rejects every viewer. Otherwise a headless renderer accepts any viewer,
    /// and a viewer-bound one accepts only viewers on the same display adapter.
    /// </summary>
    public bool IsAttached(DicomViewer other)
    {
        if (!initialized)
        {
            return false;
        }
        if (viewer == null)
        {
            return true;
        }
        return other.DisplayAdapter == viewer.DisplayAdapter;
    }

    public bool IsReady()
    {
        return GetClipRectangle() == Rectangle.Empty;
    }

    /// <summary>
    /// Images are rendered by index with Parallel.For, so RenderImage runs for several images at
    /// once. With a null target nothing is rendered.
    /// </summary>
    public void SetImages(List<DicomImage> images, ViewState[] tiles, DicomViewer target)
    {
        ImageRenderContext context = new ImageRenderContext()
        {
            Tiles = tiles,
            Images = images,
            Viewer = target
        };
        if (context.Viewer == null)
        {
            return;
        }
        Parallel.For(0, context.Images.Count, new Action<int>(context.RenderImage));
    }

    public IGraphicsContext CreateContext(DicomViewer target)
    {
        return new DeviceRenderContext(this);
    }

    /// <summary>
    /// When the shared device is already set up, the targets are resized to the clip rectangle and
    /// the renderer counts as initialized. Otherwise it drops its size-change handler so resizes
    /// reach no half-built renderer, and returns false. The temporary render context is disposed
    /// either way.
    /// </summary>
    private bool Initialize()
    {
        using (RenderContext state = State)
        {
            if (GraphicsDevice.IsInitialized())
            {
                ResizeTargets(GetClipRectangle(), true);
                return true;
            }
            if (viewer != null)
            {
                viewer.SizeChanged -= new EventHandler(OnViewerSizeChanged);
            }
            return false;
        }
    }
}
