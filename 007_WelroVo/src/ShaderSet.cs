/*
 * Creates and holds the Direct3D 11 shaders the renderer uses, along with three input layouts that
 * describe its vertex formats. Init walks the public fields by reflection, and for each field of
 * PixelShader or VertexShader type it reads the embedded resource whose name equals the field
 * name. It then creates the shader from that precompiled bytecode. Every created object is passed
 * to Collect, so disposing the set releases them all. The renderer's device must be ready before
 * construction, because Init runs from the constructor.
 */
using System.Reflection;
using SharpDX;
using SharpDX.Direct3D11;

internal class ShaderSet : DisposeCollector
{
    private readonly DirectXRenderer container;
    /// <summary>
    /// Internal, so the reflection loop in Init skips these; they are built explicitly after the
    /// shaders.
    /// </summary>
    internal InputLayout InputLayout2D;
    internal InputLayout InputLayout3D;
    internal InputLayout InputLayout3DLabel;

    /// <summary>
    /// Shader fields must stay public and keep names matching their resources: GetFields without
    /// binding flags sees only public fields, so a non-public shader field stays null, and a
    /// renamed one looks up a different resource.
    /// </summary>
    public VertexShader vertexShader2D;

    public VertexShader vertexShader3D;

    public VertexShader vertexShader3DLabel;

    public PixelShader ps2DExplicitSmoothing;

    public PixelShader ps2DGPUSmoothing;

    public PixelShader ps2DGPUSmoothingFloat;

    public PixelShader psFloatColourCombine;

    public PixelShader psMPR;

    public PixelShader psFloatToRGBA;

    public PixelShader psRGBAToFloat;

    public PixelShader psFloatToPalette;

    public PixelShader psMaximum;

    public PixelShader psMinimum;

    public PixelShader psAverage;

    public PixelShader psVR;

    public PixelShader psCurvedMPR;

    public PixelShader psMonoOverlaysData;

    public PixelShader psMonoOverlaysPixel;

    public PixelShader psFilterXColour;

    public PixelShader psFilterYColour;

    public PixelShader psFilterXMono;

    public PixelShader psFilterYMono;

    public PixelShader psVoiLut;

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

    public PixelShader psMaskFloat;

    public PixelShader psMaskColour;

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

    public PixelShader ps3DLabelGrey;

    public PixelShader psExternalShader;

    public PixelShader psBltCombine;

    internal ShaderSet(DirectXRenderer renderer)
    {
        container = renderer;
        Init();
    }

    private void Init()
    {
        FieldInfo[] fields = GetType().GetFields();
        FieldInfo[] array = fields;
        foreach (FieldInfo fieldInfo in array)
        {
            if (fieldInfo.FieldType == typeof(PixelShader))
            {
                // SetValue stores the shader, then GetValue reads it back so DebugName can be set
                // to the field name, which labels it in graphics debugging tools.
                fieldInfo.SetValue(this, compilePixelShader(readResource(fieldInfo.Name)));
                (fieldInfo.GetValue(this) as PixelShader).DebugName = fieldInfo.Name;
            }
            else
            {
                if (!(fieldInfo.FieldType == typeof(VertexShader)))
                {
                    continue;
                }
                fieldInfo.SetValue(this, compileVertexShader(readResource(fieldInfo.Name)));
                (fieldInfo.GetValue(this) as VertexShader).DebugName = fieldInfo.Name;
            }
        }

        // The layout is checked against the vertex shader's input signature, so that shader's
        // bytecode is read again from its resource. Position is a float4 at offset 0 and texture
        // coordinates a float2 at offset 16, giving 24 bytes per vertex.
        this.InputLayout2D = Collect<InputLayout>(new InputLayout(container.D3DDevice, this.readResource(nameof(this.vertexShader2D)), new[] {
                    new InputElement("SV_Position", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, 16, 0)
        }));
        // 3D vertices carry position, texture coordinates and normal as three float4 values at
        // offsets 0, 16 and 32, 48 bytes per vertex.
        this.InputLayout3D = Collect<InputLayout>(new InputLayout(container.D3DDevice, this.readResource(nameof(this.vertexShader3D)), new[] {
                    new InputElement("SV_Position", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 16, 0),
                    new InputElement("NORMAL", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 32, 0)
        }));
        // Same element layout as InputLayout3D, checked against the label vertex shader's
        // signature.
        this.InputLayout3DLabel = Collect<InputLayout>(new InputLayout(container.D3DDevice, this.readResource(nameof(this.vertexShader3DLabel)), new[] {
                    new InputElement("SV_Position", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 16, 0),
                    new InputElement("NORMAL", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 32, 0)
        }));
    }

    /// <summary>
    /// Reads the whole manifest resource of the given name into a byte array; an unknown name gives
    /// a null stream, and the Length access then throws.
    /// </summary>
    private byte[] readResource(string name)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        byte[] array = new byte[stream.Length];
        stream.Read(array, 0, (int)stream.Length);
        return array;
    }

    private PixelShader compilePixelShader(byte[] bytecode)
    {
        // Creates the shader from precompiled bytecode without class linkage and registers it for
        // disposal with the set.
        return Collect<PixelShader>(new PixelShader(container.D3DDevice, bytecode, null));
    }

    private VertexShader compileVertexShader(byte[] bytecode)
    {
        return Collect<VertexShader>(new VertexShader(container.D3DDevice, bytecode, null));
    }
}
