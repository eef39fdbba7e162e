/*
 * Loads compiled Direct3D 11 shaders from embedded resources and exposes them as fields for the
 * rendering code. The constructor stores the DirectX context and calls LoadShaders. LoadShaders
 * walks this class's public fields by reflection, reads the manifest resource whose name equals
 * each shader field's name, creates that shader on context.Device3D and sets its debug name. It
 * then builds two input layouts against the 2D and 3D vertex shader bytecode. Each created object
 * is registered through ToDispose, so disposing the library also disposes the shaders and layouts.
 */
using System.IO;
using System.Reflection;
using SharpDX.DXGI;
using Format = SharpDX.DXGI.Format;

internal class ShaderLibrary : SharpDX.Component
{
    /// <summary>
    /// Supplies the Device3D on which every shader and input layout is created.
    /// </summary>
    private readonly DirectXContext context;

    /// <summary>
    /// These are internal, so GetFields() in LoadShaders does not return them; LoadShaders assigns
    /// them explicitly after the shader loop.
    /// </summary>
    internal SharpDX.Direct3D11.InputLayout InputLayout2D;

    internal SharpDX.Direct3D11.InputLayout InputLayout3D;

    /// <summary>
    /// Each public shader field is filled by name, so renaming one requires renaming its embedded
    /// resource to match, and adding a field adds a resource that must exist.
    /// </summary>
    public SharpDX.Direct3D11.VertexShader vertexShader2D;

    public SharpDX.Direct3D11.VertexShader vertexShader3D;

    public SharpDX.Direct3D11.PixelShader ps2DExplicitSmoothing;

    public SharpDX.Direct3D11.PixelShader ps2DGPUSmoothing;

    public SharpDX.Direct3D11.PixelShader ps2DGPUSmoothingFloat;

    public SharpDX.Direct3D11.PixelShader psFloatColourCombine;

    public SharpDX.Direct3D11.PixelShader psMPR;

    public SharpDX.Direct3D11.PixelShader psFloatToRGBA;

    public SharpDX.Direct3D11.PixelShader psRGBAToFloat;

    public SharpDX.Direct3D11.PixelShader psFloatToPalette;

    public SharpDX.Direct3D11.PixelShader psMaximum;

    public SharpDX.Direct3D11.PixelShader psMinimum;

    public SharpDX.Direct3D11.PixelShader psAverage;

    public SharpDX.Direct3D11.PixelShader psVR;

    public SharpDX.Direct3D11.PixelShader psCurvedMPR;

    public SharpDX.Direct3D11.PixelShader psMonoOverlaysData;

    public SharpDX.Direct3D11.PixelShader psMonoOverlaysPixel;

    public SharpDX.Direct3D11.PixelShader psFilterXColour;

    public SharpDX.Direct3D11.PixelShader psFilterYColour;

    public SharpDX.Direct3D11.PixelShader psFilterXMono;

    public SharpDX.Direct3D11.PixelShader psFilterYMono;

    public SharpDX.Direct3D11.PixelShader psVoiLut;

    public SharpDX.Direct3D11.PixelShader psWindowing;

    public SharpDX.Direct3D11.PixelShader psSigmoidWindowing;

    public SharpDX.Direct3D11.PixelShader psGamma;

    public SharpDX.Direct3D11.PixelShader psGammaColour;

    public SharpDX.Direct3D11.PixelShader psFloatRescale;

    public SharpDX.Direct3D11.PixelShader psMaskOnly;

    public SharpDX.Direct3D11.PixelShader psModLut;

    public SharpDX.Direct3D11.PixelShader psInvert;

    public SharpDX.Direct3D11.PixelShader psPresLut;

    public SharpDX.Direct3D11.PixelShader psOverlayStandAlone;

    public SharpDX.Direct3D11.PixelShader psOverlayPixelUint;

    public SharpDX.Direct3D11.PixelShader psOverlayPixelSint;

    public SharpDX.Direct3D11.PixelShader psColourPalette;

    public SharpDX.Direct3D11.PixelShader psPixelPadding;

    public SharpDX.Direct3D11.PixelShader psR8_ByColour;

    public SharpDX.Direct3D11.PixelShader psR8_ByPlane;

    public SharpDX.Direct3D11.PixelShader psColourWindowing;

    public SharpDX.Direct3D11.PixelShader psColourTable;

    public SharpDX.Direct3D11.PixelShader psUintToFloat;

    public SharpDX.Direct3D11.PixelShader psSintToFloat;

    public SharpDX.Direct3D11.PixelShader psFloatAdd;

    public SharpDX.Direct3D11.PixelShader psColourAdd;

    public SharpDX.Direct3D11.PixelShader psFloatToBackground;

    public SharpDX.Direct3D11.PixelShader psColourToBackground;

    public SharpDX.Direct3D11.PixelShader psYBR_FULLToRGB;

    public SharpDX.Direct3D11.PixelShader psYBR_FULL_422ToRGB;

    public SharpDX.Direct3D11.PixelShader psYBR_PARTIAL_422ToRGB;

    public SharpDX.Direct3D11.PixelShader psYBR_PARTIAL_420ToRGB;

    public SharpDX.Direct3D11.PixelShader psYBR_ICTToRGB;

    public SharpDX.Direct3D11.PixelShader psYBR_RCTToRGB;

    public SharpDX.Direct3D11.PixelShader psGrid;

    internal ShaderLibrary(DirectXContext directXContext)
    {
        context = directXContext;
        LoadShaders();
    }

    private void LoadShaders()
    {
        // GetFields() with no flags returns only public fields, so only the public shader fields
        // are matched by type below.
        FieldInfo[] fields = GetType().GetFields();
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            if (field.FieldType == typeof(SharpDX.Direct3D11.PixelShader))
            {
                // Resource name and field name must match exactly; if no resource has that name,
                // GetManifestResourceStream returns null and ReadResource fails on the Length
                // access.
                field.SetValue(this, CreatePixelShader(ReadResource(field.Name)));
                (field.GetValue(this) as SharpDX.Direct3D11.PixelShader).DebugName = field.Name;
            }
            if (field.FieldType == typeof(SharpDX.Direct3D11.VertexShader))
            {
                field.SetValue(this, CreateVertexShader(ReadResource(field.Name)));
                (field.GetValue(this) as SharpDX.Direct3D11.VertexShader).DebugName = field.Name;
            }
        }
        // A 2D vertex is a float4 position at offset 0 and a float2 texture coordinate at offset
        // 16, giving 24 bytes; the layout is checked against the vertex shader's bytecode, which
        // is why that resource is read again.
        InputLayout2D = ToDispose(new SharpDX.Direct3D11.InputLayout(context.Device3D, ReadResource("vertexShader2D"), new[]
        {
            new SharpDX.Direct3D11.InputElement("SV_Position", 0, Format.R32G32B32A32_Float, 0, 0),
            new SharpDX.Direct3D11.InputElement("TEXCOORD", 0, Format.R32G32_Float, 16, 0)
        }));
        // A 3D vertex holds three float4 elements at offsets 0, 16 and 32, so each vertex is 48
        // bytes, and the order must match the input signature of vertexShader3D.
        InputLayout3D = ToDispose(new SharpDX.Direct3D11.InputLayout(context.Device3D, ReadResource("vertexShader3D"), new[]
        {
            new SharpDX.Direct3D11.InputElement("SV_Position", 0, Format.R32G32B32A32_Float, 0, 0),
            new SharpDX.Direct3D11.InputElement("TEXCOORD", 0, Format.R32G32B32A32_Float, 16, 0),
            new SharpDX.Direct3D11.InputElement("NORMAL", 0, Format.R32G32B32A32_Float, 32, 0)
        }));
    }

    /// <summary>
    /// Reads the whole named manifest resource from this assembly into a byte array sized from the
    /// stream length.
    /// </summary>
    private byte[] ReadResource(string name)
    {
        Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        byte[] array = new byte[manifestResourceStream.Length];
        manifestResourceStream.Read(array, 0, (int)manifestResourceStream.Length);
        return array;
    }

    private SharpDX.Direct3D11.PixelShader CreatePixelShader(byte[] bytecode)
    {
        // ToDispose ties the shader's lifetime to this component, so callers must not dispose it
        // themselves; the null argument means no class linkage is used.
        return ToDispose(new SharpDX.Direct3D11.PixelShader(context.Device3D, bytecode, null));
    }

    private SharpDX.Direct3D11.VertexShader CreateVertexShader(byte[] bytecode)
    {
        return ToDispose(new SharpDX.Direct3D11.VertexShader(context.Device3D, bytecode, null));
    }
}
