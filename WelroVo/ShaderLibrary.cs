/*
 * Loads the shaders once for each DirectXContext. The constructor stores the context before
 * calling LoadShaders, because every shader and layout is created on its D3DDevice. LoadShaders
 * walks the public fields by reflection. Adding a public VertexShader or PixelShader field is
 * therefore enough to load the resource with the same name, or with the name GetResourceName maps
 * it to. Disposing the library releases everything it created.
 */
using System.IO;
using System.Reflection;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

/// <summary>
/// Loads every shader held by this class from embedded resources and builds the 2D and 3D input
/// layouts; all are registered with Collect.
/// </summary>
class ShaderLibrary : DisposeCollector
{
    /// <summary>
    /// Private, so the reflection pass in LoadShaders skips it.
    /// </summary>
    private readonly DirectXContext context;

    /// <summary>
    /// Internal, so it lies outside the public fields GetFields returns; it is assigned explicitly
    /// at the end of LoadShaders.
    /// </summary>
    internal InputLayout Layout2D;

    internal InputLayout Layout3D;

    public VertexShader vertexShader2D;

    public VertexShader vertexShader3D;

    public PixelShader ps2DExplicitSmoothing;

    public PixelShader ps2DGPUSmoothing;

    public PixelShader ps2DGPUSmoothingFloat;

    public PixelShader psFloatColourCombine;

    public PixelShader Mpr;

    public PixelShader psFloatToRGBA;

    public PixelShader psRGBAToFloat;

    public PixelShader psFloatToPalette;

    public PixelShader psMaximum;

    public PixelShader psMinimum;

    public PixelShader psAverage;

    public PixelShader VolumeRender;

    public PixelShader psCurvedMPR;

    public PixelShader psMonoOverlaysData;

    public PixelShader psMonoOverlaysPixel;

    public PixelShader psFilterXColour;

    public PixelShader psFilterYColour;

    public PixelShader psFilterXMono;

    public PixelShader psFilterYMono;

    public PixelShader VoiLut;

    public PixelShader psWindowing;

    public PixelShader psSigmoidWindowing;

    public PixelShader psGamma;

    public PixelShader psGammaColour;

    public PixelShader psFloatRescale;

    public PixelShader psMaskOnly;

    public PixelShader psMaskMinMax;

    public PixelShader psModLut;

    public PixelShader psInvert;

    public PixelShader psPresLut;

    public PixelShader psOverlayStandAlone;

    public PixelShader psOverlayPixelUint;

    public PixelShader psOverlayPixelSint;

    public PixelShader psColourPalette;

    public PixelShader psPixelPadding;

    public PixelShader psR8_ByColour;

    public PixelShader psR8_ByPlane;

    public PixelShader psColourWindowing;

    public PixelShader psColourTable;

    public PixelShader psUintToFloat;

    public PixelShader psSintToFloat;

    public PixelShader psFloatAdd;

    public PixelShader psColourAdd;

    public PixelShader psFloatToBackground;

    public PixelShader psColourToBackground;

    public PixelShader psYBR_FULLToRGB;

    public PixelShader psYBR_FULL_422ToRGB;

    public PixelShader psYBR_PARTIAL_422ToRGB;

    public PixelShader psYBR_PARTIAL_420ToRGB;

    public PixelShader psYBR_ICTToRGB;

    public PixelShader psYBR_RCTToRGB;

    public PixelShader psGrid;

    internal ShaderLibrary(DirectXContext directXContext)
    {
        this.context = directXContext;
        this.LoadShaders();
    }

    /// <summary>
    /// Only three field names differ from their resource names; every other name passes through
    /// unchanged, e.g. psGrid loads the resource psGrid.
    /// </summary>
    private static string GetResourceName(string fieldName)
    {
        switch (fieldName)
        {
            case "Mpr":
                return "psMPR";
            case "VolumeRender":
                return "psVR";
            case "VoiLut":
                return "psVoiLut";
            default:
                return fieldName;
        }
    }

    private void LoadShaders()
    {
        FieldInfo field;
        string name;

        // GetFields with no arguments returns only public fields, which is why the shaders are
        // public; each field is handled on its own, so their order does not matter.
        FieldInfo[] fields = this.GetType().GetFields();

        for (int i = 0; i < fields.Length; i++)
        {
            field = fields[i];
            name = GetResourceName(field.Name);

            if (field.FieldType == typeof(VertexShader))
            {
                // Stores the new shader, then reads it back to set DebugName to the resource name
                // shown in graphics debuggers.
                field.SetValue(this, this.CreateVertexShader(this.ReadResource(name)));

                (field.GetValue(this) as VertexShader).DebugName = name;

                continue;
            }

            if (field.FieldType == typeof(PixelShader))
            {
                field.SetValue(this, this.CreatePixelShader(this.ReadResource(name)));

                (field.GetValue(this) as PixelShader).DebugName = name;
            }
        }

        // Each vertex is a float4 position at byte 0 and a float2 texture coordinate at byte 16,
        // 24 bytes in slot 0; these elements must match the vertex shader's input signature or
        // creation fails.
        this.Layout2D = base.Collect<InputLayout>(new InputLayout(this.context.D3DDevice, this.ReadResource("vertexShader2D"), new InputElement[]
        {
            new InputElement("SV_Position", 0, Format.R32G32B32A32_Float, 0, 0),
            new InputElement("TEXCOORD", 0, Format.R32G32_Float, 16, 0)
        }));

        // Adds a float4 texture coordinate at 16 and a float4 normal at 32, giving 48 bytes per 3D
        // vertex.
        this.Layout3D = base.Collect<InputLayout>(new InputLayout(this.context.D3DDevice, this.ReadResource("vertexShader3D"), new InputElement[]
        {
            new InputElement("SV_Position", 0, Format.R32G32B32A32_Float, 0, 0),
            new InputElement("TEXCOORD", 0, Format.R32G32B32A32_Float, 16, 0),
            new InputElement("NORMAL", 0, Format.R32G32B32A32_Float, 32, 0)
        }));
    }

    private byte[] ReadResource(string name)
    {
        // Searches the assembly that defines DirectXContext; an unknown name gives a null stream,
        // and reading Length then throws.
        Stream manifestResourceStream = Assembly.GetAssembly(typeof(DirectXContext)).GetManifestResourceStream(name);

        byte[] array = new byte[manifestResourceStream.Length];

        manifestResourceStream.Read(array, 0, (int)manifestResourceStream.Length);

        return array;
    }

    /// <summary>
    /// Collect registers the shader with the DisposeCollector base, which then disposes it along
    /// with the library.
    /// </summary>
    private PixelShader CreatePixelShader(byte[] bytecode)
    {
        return base.Collect<PixelShader>(new PixelShader(this.context.D3DDevice, bytecode, null));
    }

    private VertexShader CreateVertexShader(byte[] bytecode)
    {
        return base.Collect<VertexShader>(new VertexShader(this.context.D3DDevice, bytecode, null));
    }
}
