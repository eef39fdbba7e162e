using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using WelroVo;
using SharpDX.Mathematics.Interop;

/// <summary>
/// Holds one shared Direct3D 11.1 device with its immediate context, a Direct2D device and context
/// built on the same DXGI device, and the DirectWrite and WIC factories; most objects are
/// registered with Collect so the collector owns their disposal.
/// </summary>
internal class DirectXRenderer : DisposeCollector
{
    internal static Format DepthFormat = Format.R16_UNorm;
    internal static Format DisplayFormat;
    internal static Format FloatFormat = Format.R16G16B16A16_Float;
    /// <summary>
    /// The single instance, created lazily under the type lock in GetInstance.
    /// </summary>
    static DirectXRenderer context;
    internal SharpDX.Direct3D11.BlendState1 BlendState;
    internal SharpDX.Direct2D1.DeviceContext D2DContext;
    public SharpDX.Direct2D1.Device D2DDevice;
    public SharpDX.Direct2D1.Factory1 D2DFactory;
    private DeviceContext1 d3dContext;
    internal SharpDX.Direct3D11.Device1 D3DDevice;
    public SharpDX.DirectWrite.Factory TextFactory;
    internal float Dpi;
    public SharpDX.DXGI.Device DxgiDevice;
    private bool initialized;
    public ShaderSet Resources;
    public SharpDX.WIC.ImagingFactory2 ImagingFactory;

    /// <summary>
    /// Passed to device creation in list order; when the registry value UseD3DFeatureLevel_11_1 is
    /// set, Create appends Level_11_1 at the end, so it comes after the three levels listed here.
    /// </summary>
    public List<FeatureLevel> FeatureLevels = new List<FeatureLevel>
    {
        FeatureLevel.Level_11_0,
        FeatureLevel.Level_10_1,
        FeatureLevel.Level_10_0
    };

    /// <summary>
    /// Captured when the instance is constructed, so it records the thread that first called
    /// GetInstance.
    /// </summary>
    internal int OwnerThreadId = Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// DisplayFormat is static, so every reader sees the format chosen here from
    /// DicomGlobal.Enable10BitDisplay.
    /// </summary>
    private DirectXRenderer()
    {
        if (DicomGlobal.Enable10BitDisplay)
            DisplayFormat = Format.R10G10B10A2_UNorm;
        else
            DisplayFormat = Format.B8G8R8A8_UNorm;
    }

    /// <summary>
    /// The first caller creates the instance and hooks disposal to domain unload, application exit
    /// and process exit, then initializes it; Initialize catches its own exceptions, so the
    /// returned instance may be uninitialized, which IsInitialized reports.
    /// </summary>
    internal static DirectXRenderer GetInstance()
    {
        lock (typeof(DirectXRenderer))
        {
            if (context == null)
            {
                Configuration.EnableReleaseOnFinalizer = true;
                context = new DirectXRenderer();
                EventHandler eventHandler;
                AppDomain.CurrentDomain.DomainUnload += delegate(object sender, EventArgs _)
                {
                    Dispose(context);
                };
                eventHandler = delegate(object sender, EventArgs _)
                {
                    Dispose(context);
                };
                Application.ApplicationExit += eventHandler;
                AppDomain.CurrentDomain.ProcessExit += delegate(object sender, EventArgs _)
                {
                    Dispose(context);
                };
                context.Initialize();
            }
            return context;
        }
    }

    /// <summary>
    /// Wraps the existing shared immediate Direct3D context and Direct2D context; no new device
    /// context is created.
    /// </summary>
    public DeviceContextPair CreateRenderContext()
    {
        return new DeviceContextPair(d3dContext, D2DContext);
    }

    /// <summary>
    /// Goes through GetInstance, so calling it can trigger creation and initialization.
    /// </summary>
    internal static bool IsInitialized()
    {
        return GetInstance().initialized;
    }

    public virtual float GetDpi()
    {
        return Dpi;
    }

    /// <summary>
    /// Dpi starts at zero, so the first call from Initialize always pushes the value to the
    /// Direct2D context; later calls with the same value do nothing.
    /// </summary>
    public virtual void SetDpi(float value)
    {
        if (Dpi != value)
        {
            Dpi = value;
            ((SharpDX.Direct2D1.RenderTarget) D2DContext).DotsPerInch = new SharpDX.Size2F(Dpi, Dpi);
        }
    }

    static void Dispose(DirectXRenderer context)
    {
        context.Dispose(true);
    }

    /// <summary>
    /// Create must run first because SetDpi dereferences D2DContext and CreateStates needs
    /// D3DDevice and d3dContext.
    /// </summary>
    public void Initialize(float dpi = 96f)
    {
        try
        {
            Create();
            SetDpi(dpi);
            CreateStates();
            initialized = true;
        }
        catch (Exception e)
        {
            Logger.LogException(null, e, "DirectX Initialization Failed");
            initialized = false;
        }
    }

    /// <summary>
    /// Creates the sampler, names it, binds it to the given pixel shader slot and disposes the
    /// wrapper when the using block ends.
    /// </summary>
    void SetupSampler(SamplerStateDescription samplerStateDescription, int slot, string name)
    {
        using(var samplerState = new SamplerState(D3DDevice, samplerStateDescription))
        {
            samplerState.DebugName = name;
            d3dContext.PixelShader.SetSampler(slot, samplerState);
        }

    }

    /// <summary>
    /// One description is mutated step by step, so each sampler inherits whatever earlier steps
    /// set; for example, slot 10 keeps the black border colour and the Border mode on V and W from
    /// slot 1, and only U switches to Clamp.
    /// </summary>
    protected void CreateStates()
    {
        ApplyCullMode(CullMode.None);
        var defaultSampler = SamplerStateDescription.Default();
        defaultSampler.AddressU = TextureAddressMode.Border;
        defaultSampler.AddressV = TextureAddressMode.Border;
        defaultSampler.AddressW = TextureAddressMode.Border;
        defaultSampler.BorderColor = new Color4(float.NaN, float.NaN, float.NaN, 1);
        SetupSampler(defaultSampler, 2, "samplerState3D");
        defaultSampler.BorderColor = SharpDX.Color4.Black;
        defaultSampler.MaximumLod = 10;
        defaultSampler.MinimumLod = 0;
        defaultSampler.AddressU = TextureAddressMode.Clamp;
        defaultSampler.AddressV = TextureAddressMode.Clamp;
        defaultSampler.AddressW = TextureAddressMode.Clamp;
        SetupSampler(defaultSampler, 0, "samplerState");
        defaultSampler.MaximumLod = 0;
        defaultSampler.MinimumLod = 0;
        defaultSampler.AddressU = TextureAddressMode.Border;
        defaultSampler.AddressV = TextureAddressMode.Border;
        defaultSampler.AddressW = TextureAddressMode.Border;
        SetupSampler(defaultSampler, 1, "samplerStatePoint");
        defaultSampler.MaximumLod = -1;
        defaultSampler.MinimumLod = -1;
        defaultSampler.AddressU = TextureAddressMode.Clamp;
        SetupSampler(defaultSampler, 10, "TransferFunctionSampler");
        // Sets triangle strips as the default topology on the immediate context.
        d3dContext.InputAssembler.PrimitiveTopology =
            SharpDX.Direct3D.PrimitiveTopology.TriangleStrip;
        // Colour becomes src times srcAlpha plus dst times one minus srcAlpha; for example, red at
        // alpha 0.25 over blue gives 0.25 red plus 0.75 blue. Both alpha factors are Zero, so the
        // alpha written is 0. The state is only stored here, not bound.
        var blendDesc = new BlendStateDescription1();
        blendDesc.AlphaToCoverageEnable = false;
        blendDesc.RenderTarget[0].IsBlendEnabled = true;
        blendDesc.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
        blendDesc.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
        blendDesc.RenderTarget[0].BlendOperation = BlendOperation.Add;
        blendDesc.RenderTarget[0].SourceAlphaBlend = BlendOption.Zero;
        blendDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.Zero;
        blendDesc.RenderTarget[0].AlphaBlendOperation = BlendOperation.Add;
        blendDesc.RenderTarget[0].RenderTargetWriteMask = SharpDX.Direct3D11.ColorWriteMaskFlags.All;
        BlendState = new BlendState1(D3DDevice, blendDesc);
    }

    /// <summary>
    /// Builds a new rasterizer state on each call and registers it with the collector; scissor
    /// testing is on, so drawing is limited to the scissor rectangles bound on the context.
    /// </summary>
    internal void ApplyCullMode(SharpDX.Direct3D11.CullMode cullMode)
    {
        var rs = SharpDX.Direct3D11.RasterizerStateDescription.Default();
        rs.CullMode = cullMode;
        rs.IsScissorEnabled = true;
        var rasterizerState = Collect(new SharpDX.Direct3D11.RasterizerState(D3DDevice, rs));
        D3DDevice.ImmediateContext.Rasterizer.State = rasterizerState;
    }

    /// <summary>
    /// Releases any objects from an earlier run, then picks an adapter and builds the device chain:
    /// Direct3D device, immediate context, factories, DXGI device, then the Direct2D device and
    /// context.
    /// </summary>
    void Create()
    {
        var deviceCreationFlags = DeviceCreationFlags.BgraSupport;

        ReleaseResource(ref D3DDevice);
        ReleaseResource(ref d3dContext);
        ReleaseResource(ref D2DDevice);
        ReleaseResource(ref D2DContext);
        ReleaseResource(ref D2DFactory);
        ReleaseResource(ref TextFactory);
        ReleaseResource(ref ImagingFactory);
        ReleaseResource(ref DxgiDevice);
        var debugLevel = SharpDX.Direct2D1.DebugLevel.None;

        using (Factory4 factory1 = new Factory4())
        {
            var adapters = factory1.Adapters;

            for (var x = 0; x < adapters.Length; x++)
                DicomGlobal.Log("DX Adapter #" + x.ToString() + " : " + adapters[x].Description.Description);

            // A negative value (the default is -1) takes the driver-type branch; an index past the
            // end falls back to adapter 0, so with two adapters a setting of 5 uses adapter 0.
            var adapterNum = DicomGlobal.GetRegWord("DXAdapter", -1);

            if (DicomGlobal.GetRegWord("UseD3DFeatureLevel_11_1", 0) > 0)
                FeatureLevels.Add(FeatureLevel.Level_11_1);

            SharpDX.Direct3D11.Device device;
            if (adapterNum >= 0)
            {
                if (adapterNum > adapters.Length - 1)
                    adapterNum = 0;
                device = new SharpDX.Direct3D11.Device(adapters[adapterNum], deviceCreationFlags, FeatureLevels.ToArray());
            }
            else
            {
                // Enum.Parse throws on an unknown name; Initialize catches the exception and
                // leaves initialized false.
                device = new SharpDX.Direct3D11.Device(
                    (DriverType)
                    Enum.Parse(typeof(DriverType), DicomGlobal.GetRegString("DXDriverType", "Hardware")),
                    deviceCreationFlags,
                    FeatureLevels.ToArray()
                );
            }

            // The Device1 interface obtained by QueryInterface holds its own reference, so the
            // base device wrapper can be disposed here.
            using (device)
            {
                D3DDevice = Collect(device.QueryInterface<SharpDX.Direct3D11.Device1>());
            }
        }

        d3dContext = Collect(D3DDevice.ImmediateContext.QueryInterface<DeviceContext1>());
        D2DFactory = Collect(new SharpDX.Direct2D1.Factory1(SharpDX.Direct2D1.FactoryType.SingleThreaded, debugLevel));
        TextFactory = Collect(new SharpDX.DirectWrite.Factory(SharpDX.DirectWrite.FactoryType.Shared));
        ImagingFactory = Collect(new SharpDX.WIC.ImagingFactory2());
        DxgiDevice = Collect(D3DDevice.QueryInterface<SharpDX.DXGI.Device>());
        // At a desktop DPI of 96 this gives 96 / 96 * 1.4 = 1.4; at 144 DPI it gives 2.1.
        float fontScaling = D2DFactory.DesktopDpi.Width / 96.0f * 1.4f;
        // A zero DesktopDpi width would make the scale zero, so it falls back to 1.
        DicomGlobal.FontScaling = fontScaling != 0f ? fontScaling : 1f;

        // Built from the DXGI device of the Direct3D device, so Direct2D drawing shares that
        // device.
        D2DDevice = Collect(new SharpDX.Direct2D1.Device(D2DFactory, DxgiDevice));
        D2DContext = Collect(new SharpDX.Direct2D1.DeviceContext(D2DDevice, SharpDX.Direct2D1.DeviceContextOptions.None));
        Resources = Collect(new ShaderSet(this));
        D3DDevice.DebugName = "Device " + DicomGlobal.NextIdString();
        d3dContext.DebugName = "Context " + DicomGlobal.NextIdString();
    }

    /// <summary>
    /// Skips null fields, which is the state of every field on the first run of Create; otherwise
    /// it removes the object from the collector and disposes it.
    /// </summary>
    internal void ReleaseResource<T>(ref T resource)
    {
        if (resource != null)
            RemoveAndDispose(ref resource);
    }

    internal DeviceContext1 GetD3DContext()
    {
        return d3dContext;
    }

    /// <summary>
    /// BlendState is created without Collect, so it is disposed explicitly here.
    /// </summary>
    protected override void Dispose(bool disposeManagedResources)
    {
        BlendState?.Dispose();
    }
}
