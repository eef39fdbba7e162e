/*
 * Draws DICOM images and backgrounds through a shared DirectX renderer and presents the result to
 * a viewer's swap chain. A constructor records the viewer's client area and subscribes to its size
 * changes, then runs Initialize, whose result decides IsCompatible. Painting goes through a
 * DeviceContextPair from GetRenderContext. Present2 then shows either the whole frame or only the
 * changed area. When the device is lost during present, the shared renderer is re-initialized
 * rather than the error being thrown.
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
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Buffer = SharpDX.Direct3D11.Buffer;

using Color = System.Drawing.Color;

internal partial class DicomPixelRenderer : DisposeCollector, IRenderTarget
{
    private const int ByteRange = 256;

    private const short MaxBufferSize = 8192;
    private const short MaxTextureBytes = 8192;
    /// <summary>
    /// Static, so all instances share one set of three matrices, built once by the static
    /// constructor.
    /// </summary>
    private static ColorMatrixSet colorMatrices;

    private Texture2DWrapper renderTarget;
    private SharpDX.Direct2D1.Bitmap1 bitmap;
    private RenderTargetView renderTargetView;
    /// <summary>
    /// Starts false, so the first Present2 presents the full frame. It is set true afterwards, so
    /// later calls pass only the dirty rectangle. The log names it SwapChainPreviouslyPresented.
    /// </summary>
    private bool needsRebuild;
    private Buffer constantBuffer;
    /// <summary>
    /// Holds the result of Initialize; IsCompatible returns false whenever it is false.
    /// </summary>
    private readonly bool initialized;
    private readonly DicomViewer viewer;
    private IntPtr windowHandle;
    private Buffer constantBuffer2;
    private SwapChain1 swapChain;
    private ModeDescription[] displayModes;
    private SharpDX.Rectangle dirtyRectangle;

    /// <summary>
    /// Each matrix is written row by row, inverted in place, then transposed. In Projection and
    /// World the fourth column holds offsets multiplied by scale, for example 0.5f * 256 = 128 and
    /// 0.0625f * 256 = 16. Transform uses the same 3x3 part as Projection but with zero offsets.
    /// </summary>
    static DicomPixelRenderer()
    {
        float scale;

        scale = 256;

        colorMatrices = default(ColorMatrixSet);

        colorMatrices.Projection = new Matrix(0.299f, 0.587f, 0.114f, 0f * scale,

        -0.1687f, -0.3313f, 0.5f, 0.5f * scale,

        0.5f, -0.4187f, -0.0813f, 0.5f * scale,

        0f, 0f, 0f, 1f);

        colorMatrices.Projection.Invert();

        colorMatrices.Projection.Transpose();
        // Runs after Invert and Transpose, so View gets a copy of the already inverted and
        // transposed Projection.
        colorMatrices.View = colorMatrices.Projection;

        colorMatrices.Transform = new Matrix(0.299f, 0.587f, 0.114f, 0f, -0.1687f, -0.3313f, 0.5f, 0f, 0.5f, -0.4187f, -0.0813f, 0f, 0f, 0f, 0f, 1f);

        colorMatrices.Transform.Invert();

        colorMatrices.Transform.Transpose();
        colorMatrices.World = new Matrix(0.2568f, 0.5041f, 0.0979f, 0.0625f * scale,

        -0.1482f, -0.291f, 0.4392f, 0.5f * scale,

        0.4392f, -0.3678f, -0.0714f, 0.5f * scale
        , 0f, 0f, 0f, 1f);
        colorMatrices.World.Invert();

        colorMatrices.World.Transpose();
    }


    /// <summary>
    /// Each instance takes the next value from DicomGlobal.NextSequence when it is created.
    /// </summary>
    internal int globalSetting = DicomGlobal.NextSequence();


    public DicomPixelRenderer(DicomViewer targetViewer)
    {
        viewer = targetViewer;

        // Must be set before Initialize, which passes DirtyRegion to ResizeIfChanged.
        this.DirtyRegion = VectorConverter.b(targetViewer.ClientRectangle);

        viewer.SizeChanged += this.OnViewerSizeChanged;

        windowHandle = viewer.Handle;

        // If Initialize fails, it removes the SizeChanged handler that was added above.
        this.initialized = this.Initialize();
    }


    /// <summary>
    /// With no viewer, DirtyRegion keeps its default value, and Present2 only flushes the 3D
    /// context.
    /// </summary>
    public DicomPixelRenderer()
    {
        this.initialized = this.Initialize();
    }


    public SwapChain1 SwapChain
    {
        get
        {
            return this.swapChain;
        }
        private set
        {
            this.swapChain = value;
        }
    }

    public ModeDescription[] DisplayModes
    {
        get
        {
            return this.displayModes;
        }
        private set
        {
            this.displayModes = value;
        }
    }


    internal SharpDX.Direct3D11.Device1 Device
    {
        get
        {
            return this.Resources.D3DDevice;
        }
    }


    internal ShaderSet Config
    {
        get
        {
            return this.Resources.Resources;
        }
    }

    public RenderTargetView RenderTarget
    {
        get
        {
            return this.renderTargetView;
        }
        protected set
        {
            // A new object is stored only after the old one has been released through Resources.
            // Assigning the same object again is skipped, so the live resource is never released.
            if (!ReferenceEquals(this.renderTargetView, value))
            {
                this.Resources.ReleaseResource(ref this.renderTargetView);

                this.renderTargetView = value;
            }
        }
    }

    public Texture2DWrapper FrameSource
    {
        get
        {
            return this.renderTarget;
        }
        protected set
        {
            if (!ReferenceEquals(this.renderTarget, value))
            {
                this.Resources.ReleaseResource(ref this.renderTarget);

                this.renderTarget = value;
            }
        }
    }

    public SharpDX.Direct2D1.Bitmap1 Bitmap
    {
        get
        {
            return this.bitmap;
        }
        protected set
        {
            if (!ReferenceEquals(this.bitmap, value))
            {
                this.Resources.ReleaseResource(ref this.bitmap);

                this.bitmap = value;
            }
        }
    }

    internal SharpDX.Rectangle DirtyRegion
    {
        get
        {
            return this.dirtyRectangle;
        }
        private set
        {
            this.dirtyRectangle = value;
        }
    }

    /// <summary>
    /// Each access fetches the shared DirectXRenderer instance, so Device and Config read from that
    /// same object.
    /// </summary>
    public DirectXRenderer Resources
    {
        get
        {
            return DirectXRenderer.GetInstance();
        }
    }

    /// <summary>
    /// Each access creates a new context pair, which callers wrap in using so it is disposed.
    /// </summary>
    public DeviceContextPair GetRenderContext
    {
        get
        {
            return this.Resources.CreateRenderContext();
        }
    }

    /// <summary>
    /// The viewer's VSync setting selects sync interval 1 or 0. Only DeviceRemoved, DeviceReset and
    /// AccessLost are handled: the shared renderer is re-initialized with its current DPI and the
    /// method returns. Any other SharpDXException is rethrown.
    /// </summary>
    public void Present2(System.Drawing.Rectangle area)
    {
        if (viewer == null)
        {
            using (DeviceContextPair context = this.GetRenderContext)
            {
                context.Context3D.Flush();
            }
            return;
        }

        try
        {

            Logger.Log(null, LogLevel.L_DETAILED, string.Format("LastPresentCount : {0}", this.SwapChain.LastPresentCount));

            Logger.Log(null, LogLevel.L_DETAILED, string.Format("SwapChainPreviouslyPresented : {0}", this.needsRebuild));
            // A full present is used on the first call, or whenever the registry value
            // AlwaysPresentFullArea is above 0. Otherwise only area is handed to the swap chain as
            // a dirty rectangle.
            if (!this.needsRebuild || DicomGlobal.GetRegWord("AlwaysPresentFullArea", 0) > 0)
            {


                Logger.Log(null, LogLevel.L_DETAILED, "Full Present");

                this.SwapChain.Present(viewer.VSync ? 1 : 0, PresentFlags.None);

                this.needsRebuild = true;
            }
            else
            {

                Logger.Log(null, LogLevel.L_DETAILED, string.Format("Dirty: {0} = {1} (Dx)", area, VectorConverter.b(area)));

                PresentParameters presentParameters = new PresentParameters
                {

                    DirtyRectangles = new SharpDX.Mathematics.Interop.RawRectangle[]
                        {
                            VectorConverter.c(area)
                        }
                };


                this.SwapChain.Present(viewer.VSync ? 1 : 0, PresentFlags.None, presentParameters);
            }
        }
        catch (SharpDXException ex)
        {

            if (ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved
                || ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset
                || ex.ResultCode == SharpDX.DXGI.ResultCode.AccessLost)
            {
                Logger.LogException(null, ex, string.Format("Dx exception occurred in Display [{0}\t{1}], re-initializing \t{2}", ex.ResultCode, this.Device.DeviceRemovedReason, ex.Message));
                this.Resources.Initialize(this.Resources.GetDpi());
                return;
            }

            throw;
        }
    }

    /// <summary>
    /// Builds a frame from the viewport grid size and has the image render it to a texture, then
    /// draws that texture smoothed. The finally block disposes the texture even if drawing throws.
    /// </summary>
    public void RenderImage(DicomImage image, ViewportState viewport)
    {
        ImageFrame frame;
        Texture2DWrapper texture;

        viewport.Source.b2();

        frame = new ImageFrame(image, viewport.GridSize, null);

        texture = image.RenderToSurface(this, frame, viewport);

        try
        {

            this.DrawSmoothedImage(texture, frame, viewport);
        }
        finally
        {

            if (texture != null)
            {

                ((IDisposable)texture).Dispose();
            }
        }
        viewport.Source.b3();
    }

    public void BeginDraw2(DeviceContextPair context)
    {
        context.Context2D.BeginDraw();
    }

    public void EndDraw2(DeviceContextPair context)
    {

        context.Context2D.EndDraw();
    }



    public void FillBackground(Color colour, PaintEventArgs e, DeviceContextPair context)
    {
        // The back buffer is attached as target before BeginDraw, so the fill lands on the surface
        // that gets presented.
        this.AttachBackBufferTarget(context);

        this.BeginDraw2(context);
        try
        {
            // Resets any transform left by earlier drawing, so the clip rectangle is filled in
            // plain control coordinates.
            context.Context2D.Transform = Matrix3x2.Identity;

            SharpDX.Direct2D1.Brush brush = VectorConverter.a(new SolidBrush(colour), context.Context2D);

            try
            {

                context.Context2D.FillRectangle(VectorConverter.d(e.ClipRectangle), brush);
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
            // Runs in finally so every BeginDraw is matched by an EndDraw, even when the fill
            // throws.
            this.EndDraw2(context);
        }
    }

    public ControlStyles GetControlStyles()
    {

        return ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint;
    }

    /// <summary>
    /// Ignores e and returns a new BltSession bound to this renderer, just as CreateViewerRenderer
    /// does.
    /// </summary>
    public RenderSurface CreateRenderer(PaintEventArgs e)
    {

        return new BltSession(this);
    }



    public ViewerMode Mode
    {
        get
        {
            return ViewerMode.DirectX;
        }
    }

    /// <summary>
    /// A renderer with no bound viewer accepts any viewer. One with a viewer matches only when both
    /// viewers have the same ae value.
    /// </summary>
    public bool IsCompatible(DicomViewer otherViewer)
    {
        if (!this.initialized)
        {
            return false;
        }

        if (viewer == null)
        {
            return true;
        }

        return otherViewer.ae == viewer.ae;
    }

    public bool HasNoDirtyRegion()
    {

        return this.DirtyRegion == SharpDX.Rectangle.Empty;
    }

    /// <summary>
    /// If targetViewer is null, nothing is drawn. Otherwise RenderTile runs once per image index,
    /// with the calls spread across threads by Parallel.For.
    /// </summary>
    public void RenderImagesParallel(List<DicomImage> images, ViewportState[] viewports, DicomViewer targetViewer)
    {
        ParallelRenderJob job = new ParallelRenderJob();
        job.Layers = viewports;
        job.Images = images;
        job.Viewer = targetViewer;
        if (job.Viewer == null)
        {

            return;
        }

        Parallel.For(0, job.Images.Count, new Action<int>(job.RenderTile));
    }

    public RenderSurface CreateViewerRenderer(DicomViewer targetViewer)
    {

        return new BltSession(this);
    }

    /// <summary>
    /// When the shared DirectXRenderer is ready, the render targets are sized to DirtyRegion and
    /// true is returned. When it is not, the viewer's SizeChanged handler is removed so the
    /// unusable renderer stops reacting to resizes.
    /// </summary>
    private bool Initialize()
    {
        bool result;

        using (DeviceContextPair context = this.GetRenderContext)
        {
            if (DirectXRenderer.IsInitialized())
            {
                this.ResizeIfChanged(this.DirtyRegion, true);
                result = true;
            }
            else
            {
                if (viewer != null)
                {
                    viewer.SizeChanged -= this.OnViewerSizeChanged;
                }
                result = false;
            }
        }

        return result;
    }
}
