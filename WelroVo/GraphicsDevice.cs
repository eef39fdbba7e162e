/*
 * Creates and owns one shared Direct3D 11 device, with the Direct2D, DirectWrite, WIC and DXGI
 * objects built on it, so 3D shaders and 2D drawing use the same GPU device. Instance builds the
 * singleton on first use. Initialize then creates the devices, applies the DPI, and sets fixed
 * sampler, rasterizer, topology and blend state on the immediate context. Most COM objects are
 * registered with the inherited collector through Collect, and CreateDevices releases earlier ones
 * first so it can run again. Setup failures are logged and leave the device marked as not
 * initialized.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelroVo;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SharpDX.WIC;
using Device = SharpDX.Direct3D11.Device;
using Device1 = SharpDX.Direct3D11.Device1;
using Factory4 = SharpDX.DXGI.Factory4;
using FactoryType = SharpDX.Direct2D1.FactoryType;

internal class GraphicsDevice : DisposeCollector
{
    internal static readonly SharpDX.DXGI.Format Unorm16Format = SharpDX.DXGI.Format.R16_UNorm;
    /// <summary>
    /// Static, so the format the constructor picks from the 10-bit setting is visible to every
    /// caller until SetDisplayFormat replaces it.
    /// </summary>
    private static SharpDX.DXGI.Format displayFormat;
    /// <summary>
    /// Levels are passed to device creation in list order; a registry switch in CreateDevices can
    /// append Level_11_1 at the end.
    /// </summary>
    public List<SharpDX.Direct3D.FeatureLevel> FeatureLevels = new List<SharpDX.Direct3D.FeatureLevel>(new SharpDX.Direct3D.FeatureLevel[]
    {
        SharpDX.Direct3D.FeatureLevel.Level_11_0,
        SharpDX.Direct3D.FeatureLevel.Level_10_1,
        SharpDX.Direct3D.FeatureLevel.Level_10_0
    });
    internal static readonly SharpDX.DXGI.Format HalfFloatFormat = SharpDX.DXGI.Format.R16G16B16A16_Float;
    private static GraphicsDevice instance;
    internal BlendState1 BlendState;
    internal SharpDX.Direct2D1.DeviceContext D2dContext;
    public SharpDX.Direct2D1.Device D2dDevice;
    public SharpDX.Direct2D1.Factory1 D2dFactory;
    private SharpDX.Direct3D11.DeviceContext1 immediateContext;
    internal Device1 D3dDevice;
    public SharpDX.DirectWrite.Factory TextFactory;
    internal float dpi;
    public SharpDX.DXGI.Device DxgiDevice;
    private bool initialized;
    public ShaderSet Renderer;
    public ImagingFactory2 WicFactory;
    /// <summary>
    /// Records the thread that ran the constructor, which is the first caller of Instance.
    /// </summary>
    internal int OwnerThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

    internal static SharpDX.DXGI.Format GetDisplayFormat()
    {
        return displayFormat;
    }

    internal static void SetDisplayFormat(SharpDX.DXGI.Format format)
    {
        displayFormat = format;
    }

    /// <summary>
    /// Private, so Instance is the only way to obtain a device; chooses R10G10B10A2 when 10-bit
    /// display is enabled and B8G8R8A8 otherwise.
    /// </summary>
    private GraphicsDevice()
    {
        if (DicomGlobal.Enable10BitDisplay)
            SetDisplayFormat(SharpDX.DXGI.Format.R10G10B10A2_UNorm);
        else
            SetDisplayFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm);
    }

    internal static GraphicsDevice Instance()
    {
        // Locking on the type makes the null check and the creation one step, so concurrent first
        // callers get the same object and Initialize runs once.
        lock (typeof(GraphicsDevice))
        {
            if (instance == null)
            {
                SharpDX.Configuration.EnableReleaseOnFinalizer = true;
                instance = new GraphicsDevice();
                instance.Initialize();
                // Each of the three shutdown events disposes the singleton, so disposal can be
                // requested more than once during exit.
                AppDomain.CurrentDomain.DomainUnload += (s, e) => Dispose(instance);
                Application.ApplicationExit += (s, e) => Dispose(instance);
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose(instance);
            }

        }

        return instance;
    }

    public RenderContext CreateRenderContexts()
    {
        return new RenderContext(immediateContext, D2dContext);
    }

    /// <summary>
    /// Goes through Instance, so asking creates and initializes the device if it does not exist
    /// yet.
    /// </summary>
    internal static bool IsInitialized()
    {
        return Instance().initialized;
    }

    public virtual float GetDpi()
    {
        return dpi;
    }

    public virtual void SetDpi(float value)
    {
        // Because dpi starts at 0, the first call always applies. The Direct2D context must
        // already exist, so this only works after CreateDevices.
        if (dpi != value)
        {
            dpi = value;
            D2dContext.DotsPerInch = new Size2F(dpi, dpi);
        }
    }

    ~GraphicsDevice()
    {
        this.Dispose(true);
    }

    private static void Dispose(GraphicsDevice device)
    {
        device.Dispose(true);
    }

    /// <summary>
    /// Devices must exist before SetDpi reaches D2dContext and before CreateStates binds states.
    /// Any exception is logged and leaves initialized false instead of reaching the caller.
    /// </summary>
    public void Initialize(float value = 96f)
    {
        try
        {
            this.CreateDevices();
            this.SetDpi(value);
            this.CreateStates();
            initialized = true;
        }
        catch (Exception exception)
        {
            Logger.LogException(null, exception, "DirectX Initialization Failed");
            initialized = false;
        }
    }

    /// <summary>
    /// Binds a sampler built from the description to the given pixel shader slot of the immediate
    /// context, then disposes the local reference.
    /// </summary>
    private void CreateSampler(SamplerStateDescription description, int slot, string debugName)
    {
        SamplerState sampler_state = new SamplerState(D3dDevice, description);
        try
        {
            sampler_state.DebugName = debugName;
            immediateContext.PixelShader.SetSampler(slot, sampler_state);
        }
        finally
        {
            if (sampler_state != null)
                ((System.IDisposable)sampler_state).Dispose();
        }
    }
    /// <summary>
    /// One description is mutated and reused for four samplers, so each sampler inherits every
    /// field that a later step does not reset.
    /// </summary>
    protected void CreateStates()
    {
        SamplerStateDescription defaultSstateDescription = SamplerStateDescription.Default();
        BlendStateDescription1 description;
        this.SetCullMode(SharpDX.Direct3D11.CullMode.None);
        defaultSstateDescription.AddressU = TextureAddressMode.Border;
        defaultSstateDescription.AddressV = TextureAddressMode.Border;
        defaultSstateDescription.AddressW = TextureAddressMode.Border;
        // Slot 2 uses border addressing, so reads outside the texture return NaN colour channels
        // with alpha 1.
        defaultSstateDescription.BorderColor = (RawColor4)new Color4(float.NaN, float.NaN, float.NaN, 1f);
        this.CreateSampler(defaultSstateDescription, 2, "samplerState3D");
        // Slot 0 gets mirrored addressing and mip levels 0 to 10. The black border set here stays
        // in the description for the next samplers.
        defaultSstateDescription.BorderColor =(RawColor4) Color4.Black;
        defaultSstateDescription.MaximumLod = 10f;
        defaultSstateDescription.MinimumLod = 0f;
        defaultSstateDescription.AddressU = TextureAddressMode.Mirror;
        defaultSstateDescription.AddressV = TextureAddressMode.Mirror;
        defaultSstateDescription.AddressW = TextureAddressMode.Mirror;
        this.CreateSampler(defaultSstateDescription, 0, "samplerState");
        // Slot 1 limits sampling to mip level 0 and goes back to border addressing with the black
        // border.
        defaultSstateDescription.MaximumLod = 0f;
        defaultSstateDescription.MinimumLod = 0f;
        defaultSstateDescription.AddressU = TextureAddressMode.Border;
        defaultSstateDescription.AddressV = TextureAddressMode.Border;
        defaultSstateDescription.AddressW = TextureAddressMode.Border;
        this.CreateSampler(defaultSstateDescription, 1, "samplerStatePoint");
        // Slot 10 switches only U to mirror, so V and W keep border addressing from slot 1.
        defaultSstateDescription.MaximumLod = -1f;
        defaultSstateDescription.MinimumLod = -1f;
        defaultSstateDescription.AddressU = TextureAddressMode.Mirror;
        this.CreateSampler(defaultSstateDescription, 10, "TransferFunctionSampler");
        immediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
        description = new BlendStateDescription1
        {
            AlphaToCoverageEnable = false
        };
        // Colour is source times its alpha plus destination times one minus that alpha. For
        // example, source red 1 at alpha 0.25 over destination red 0.8 gives 0.25 + 0.6 = 0.85.
        description.RenderTarget[0].IsBlendEnabled =true;
        description.RenderTarget[0].SourceBlend = SharpDX.Direct3D11.BlendOption.SourceAlpha;
        description.RenderTarget[0].DestinationBlend = SharpDX.Direct3D11.BlendOption.InverseSourceAlpha;
        description.RenderTarget[0].BlendOperation =  SharpDX.Direct3D11.BlendOperation.Add;
        // With both alpha factors Zero and an Add operation, the alpha written to the target is
        // always 0.
        description.RenderTarget[0].SourceAlphaBlend = SharpDX.Direct3D11.BlendOption.Zero;
        description.RenderTarget[0].DestinationAlphaBlend =  SharpDX.Direct3D11.BlendOption.Zero;
        description.RenderTarget[0].AlphaBlendOperation = SharpDX.Direct3D11.BlendOperation.Add;
        description.RenderTarget[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
        BlendState = new BlendState1(D3dDevice, description);
    }
    /// <summary>
    /// Each call creates a new rasterizer state with scissor testing on and hands it to the
    /// collector for disposal.
    /// </summary>
    internal void SetCullMode(SharpDX.Direct3D11.CullMode cullMode)
    {
        RasterizerStateDescription rasterizerStateDescription = RasterizerStateDescription.Default();
        rasterizerStateDescription.CullMode = cullMode;
        rasterizerStateDescription.IsScissorEnabled =true;
        RasterizerState rasterizerState = base.Collect<RasterizerState>(new RasterizerState(D3dDevice, rasterizerStateDescription));
        D3dDevice.ImmediateContext.Rasterizer.State = rasterizerState;
    }
    /// <summary>
    /// Releases previous objects, then builds the chain: the Direct3D device, its Device1 and
    /// DeviceContext1 interfaces, the factories, the DXGI device, and a Direct2D device and context
    /// on that DXGI device.
    /// </summary>
    private void CreateDevices()
    {
        SharpDX.Direct2D1.DebugLevel debugLevel;
        Factory4 factory4;
        float fontScaling;
        this.ReleaseResource<Device1>(ref D3dDevice);
        this.ReleaseResource<SharpDX.Direct3D11.DeviceContext1>(ref immediateContext);
        this.ReleaseResource<SharpDX.Direct2D1.Device>(ref D2dDevice);
        this.ReleaseResource<SharpDX.Direct2D1.DeviceContext>(ref D2dContext);
        this.ReleaseResource<SharpDX.Direct2D1.Factory1>(ref D2dFactory);
        this.ReleaseResource<SharpDX.DirectWrite.Factory>(ref TextFactory);
        this.ReleaseResource<ImagingFactory2>(ref WicFactory);
        this.ReleaseResource<SharpDX.DXGI.Device>(ref DxgiDevice);
        // BgraSupport is required for Direct2D to draw on surfaces of this Direct3D device.
        DeviceCreationFlags deviceCreationFlags = DeviceCreationFlags.BgraSupport;
        factory4 = new Factory4();
        try
        {
            Adapter[] adapters = factory4.Adapters;
            for (int index = 0; index < adapters.Length; ++index)
                DicomGlobal.Log("DX Adapter #" + index.ToString() + " : " + adapters[index].Description.Description);
            // A non-negative DXAdapter registry value selects an adapter by index. The default of
            // -1 selects by driver type instead.
            int adapterIndex = DicomGlobal.GetRegWord("DXAdapter", -1);
            if (DicomGlobal.GetRegWord("UseD3DFeatureLevel_11_1", 0) > 0)
                FeatureLevels.Add(SharpDX.Direct3D.FeatureLevel.Level_11_1);
            Device device;
            if (adapterIndex >= 0)
            {
                // An index past the end falls back to the first adapter; with two adapters, a
                // value of 5 uses adapter 0.
                if (adapterIndex > adapters.Length - 1)
                    adapterIndex = 0;
                device = new Device(adapters[adapterIndex], deviceCreationFlags, FeatureLevels.ToArray());
            }
            else
            {
                // The driver type name comes from DXDriverType and defaults to Hardware. A name
                // that is not a DriverType member makes Enum.Parse throw, and Initialize logs the
                // exception.
                device = new Device((DriverType)Enum.Parse(typeof(DriverType), DicomGlobal.GetRegString("DXDriverType", "Hardware")), deviceCreationFlags, FeatureLevels.ToArray());
            }
            try
            {
                // Only the queried Device1 is kept; it holds its own reference, so the base Device
                // is disposed in the finally block.
                D3dDevice = base.Collect<Device1>(device.QueryInterface<Device1>());
            }
            finally
            {
                if (device != null)
                    ((System.IDisposable)device).Dispose();
            }
        }
        finally
        {
            if (factory4 != null)
                ((System.IDisposable)factory4).Dispose();
        }

        immediateContext = base.Collect<SharpDX.Direct3D11.DeviceContext1>(D3dDevice.ImmediateContext.QueryInterface<SharpDX.Direct3D11.DeviceContext1>());
        debugLevel = SharpDX.Direct2D1.DebugLevel.None;
        // The factory is single-threaded, so Direct2D adds no locking of its own.
        D2dFactory = base.Collect<SharpDX.Direct2D1.Factory1>(new SharpDX.Direct2D1.Factory1(FactoryType.SingleThreaded, debugLevel));
        TextFactory = base.Collect<SharpDX.DirectWrite.Factory>(new SharpDX.DirectWrite.Factory(SharpDX.DirectWrite.FactoryType.Shared));
        WicFactory = base.Collect<ImagingFactory2>(new ImagingFactory2());
        DxgiDevice = base.Collect<SharpDX.DXGI.Device>(D3dDevice.QueryInterface<SharpDX.DXGI.Device>());
        // The desktop horizontal DPI sets a global font scale: 96 DPI gives 96 / 96 * 1.4 = 1.4,
        // and 144 DPI gives 2.1. A zero result becomes 1.
        fontScaling = this.D2dFactory.DesktopDpi.Width / 96f * 1.4f;
        if (fontScaling == 0f)
            fontScaling = 1f;
        DicomGlobal.FontScaling = fontScaling;
        // Building the Direct2D device from the DXGI device of D3dDevice ties 2D drawing to the
        // same GPU device.
        D2dDevice = base.Collect<SharpDX.Direct2D1.Device>(new SharpDX.Direct2D1.Device(D2dFactory, DxgiDevice));
        D2dContext = base.Collect<SharpDX.Direct2D1.DeviceContext>(new SharpDX.Direct2D1.DeviceContext(D2dDevice, DeviceContextOptions.None));
        Renderer = base.Collect<ShaderSet>(new ShaderSet(this));
        D3dDevice.DebugName = "Device " + DicomGlobal.NextSequenceText();
        immediateContext.DebugName = "Context " + DicomGlobal.NextSequenceText();
    }
    /// <summary>
    /// Null fields are skipped, so the first run of CreateDevices has nothing to release. Otherwise
    /// the collector removes and disposes the object.
    /// </summary>
    internal void ReleaseResource<T>(ref T resource)
    {
        if (resource == null)
            return;
        base.RemoveAndDispose<T>(ref resource);
    }

    internal SharpDX.Direct3D11.DeviceContext1 GetDeviceContext()
    {
        return immediateContext;
    }

    /// <summary>
    /// Releases only BlendState; the null-conditional call covers a device whose CreateStates never
    /// ran.
    /// </summary>
    protected override void Dispose(bool disposeManagedResources)
    {
        ((SharpDX.DisposeBase)this.BlendState)?.Dispose();
    }
}
