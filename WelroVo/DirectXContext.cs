using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelroVo;

/// <summary>
/// The device manager of the 005/006 renderers: the one shared Direct3D/Direct2D device of
/// GraphicsDevice under the names these renderers use, with their shader library.
/// </summary>
internal class DirectXContext : SharpDX.DisposeCollector
{
    private static DirectXContext instance;
    private ShaderLibrary renderer;

    /// <summary>Colour output, as presented on screen.</summary>
    internal static Format OverlayFormat { get { return GraphicsDevice.GetDisplayFormat(); } }
    internal static readonly Format IndexFormat = GraphicsDevice.HalfFloatFormat;
    internal static readonly Format TextureFormat = GraphicsDevice.Unorm16Format;

    /// <summary>Format of the float intermediates that hold the rescaled pixel values.</summary>
    internal static Format SelectTextureFormat()
    {
        return DicomGlobal.Use32BitTexture ? Format.R32_Float : Format.R16_Float;
    }

    internal static DirectXContext GetInstance()
    {
        lock (typeof(DirectXContext))
        {
            if (instance == null)
                instance = new DirectXContext();
            return instance;
        }
    }

    internal static bool IsInitialized()
    {
        return GraphicsDevice.IsInitialized();
    }

    private GraphicsDevice Device { get { return GraphicsDevice.Instance(); } }

    internal SharpDX.Direct3D11.Device1 D3DDevice { get { return Device.D3dDevice; } }
    internal SharpDX.Direct2D1.DeviceContext D2DContext { get { return Device.D2dContext; } }
    public SharpDX.Direct2D1.Factory1 D2DFactory { get { return Device.D2dFactory; } }
    public SharpDX.DirectWrite.Factory WriteFactory { get { return Device.TextFactory; } }
    public SharpDX.WIC.ImagingFactory2 ImagingFactory { get { return Device.WicFactory; } }
    internal BlendState1 BlendState { get { return Device.BlendState; } }

    /// <summary>Built on first use over the current device; a new Initialize builds it again.</summary>
    public ShaderLibrary Renderer
    {
        get
        {
            if (renderer == null)
                renderer = Collect(new ShaderLibrary(this));
            return renderer;
        }
    }

    public void Initialize(float dpi = 96f)
    {
        RemoveAndDispose(ref renderer);
        Device.Initialize(dpi);
    }

    public float GetDpi()
    {
        return Device.GetDpi();
    }

    public RenderContext CreateRenderContext()
    {
        return Device.CreateRenderContexts();
    }

    public RenderContexts CreateDrawingContext()
    {
        return new RenderContexts(Device.GetDeviceContext(), Device.D2dContext);
    }
}
