using WelroVo;
using WelroVo.Enums;

internal class SampleBuffer
{
	public SampleBuffer() // Constructor
	{
		Reset();
	}

	public int[] Values; // The lut data
	public int FirstIndex; // Stored value of first lut entry
	public int LastIndex; // Stored value of last lut entry
	public int Minimum; // Smallest value held in the lut
	public int Maximum; // Largest value held in the lut
	public bool HasSignedSamples, HasSignedLut; // For 16 bits before storing may need to be treated as signed

	internal int[] Data()
	{
		return Values;
	}

	/// <summary>
	/// Entries are copied from A_0 starting at index A_1, so A_0 must hold at least A_2 + 1 values
	/// when given; a null A_0 leaves every entry at zero.
	/// </summary>
	private void Allocate(ushort[] A_0, int A_1, int A_2)
	{
		int iz;

		Reset();
		LastIndex = A_2;
		FirstIndex = A_1;

		Values = DicomHelpers.CreateIntArray((long)(A_2 - A_1 + 1));

		if (A_0 != null)
		{
			for (iz = 0; iz < A_2 - A_1 + 1; iz++)
			{
				Values[iz] = A_0[A_1 + iz];
			}
		}
	}

	internal void Release()
	{
		if (Values != null)
		{
			Values = null;
		}

		Reset();
	}

	public void Reset()
	{
		Values = null;
	}

	public float[] GetNormalizedValues()
	{
		float[] returnData;

		returnData = new float[Values.Length];

		for (int i = 0; i < returnData.Length; i++)
		{
			// Each entry is divided by Maximum, so a table whose largest value is 0 gives NaN or
			// infinity, and signed entries stored as large ushort values can exceed 1.
			returnData[i] = (float)Values[i] / (float)Maximum;
		}

		return returnData;
	}

	/// <summary>
	/// Loads the table from item A_2 of sequence A_1. It returns false, leaving earlier fields as
	/// they were, when the item, descriptor or data is missing, or when the descriptor has fewer
	/// than three values.
	/// </summary>
	public bool TryLoadElement(DicomDataSet A_0, Keyword A_1, int A_2)
	{
		int iA, iC, iE, iF;
		DicomDataSet dicomDataSetToUse;
		DicomAttribute rVA, tTE;
		ushort[] descriptorData, unsignedData;
		short[] signedData;

		dicomDataSetToUse = A_0.GetSequenceItem(A_1, A_2);
		if (dicomDataSetToUse == null)
		{
			return false;
		}

		rVA = dicomDataSetToUse.GetAttributeByKeyword(Keyword.LUTDescriptor);
		tTE = dicomDataSetToUse.GetAttributeByKeyword(Keyword.LUTData);

		if (!rVA.ExistsWithValue || !tTE.ExistsWithValue)
		{
			return false;
		}

		descriptorData = rVA.Value as ushort[];

		if (descriptorData == null || descriptorData.Length < 3)
		{
			return false;
		}

		this.HasSignedSamples = rVA.VR == "SS";
		unsignedData = tTE.Value as ushort[];
		signedData = tTE.Value as short[];
		this.HasSignedLut = tTE.VR == "SS";

		// The data must match the declared VR; a signed table stored as unsigned, or the reverse,
		// is rejected.
		if (this.HasSignedLut ? signedData == null : unsignedData == null)
		{
			return false;
		}

		// A descriptor value of 0 stands for 65536 entries; the count is then clipped to the data
		// actually present so the copy loops never read past the array.
		iA = descriptorData[0]; // First element gives the number of entries - may be 0 meaning a full 2^16

		if (iA == 0)
		{
			iA = 65536;
		}

		if (tTE.DataLength == iA && descriptorData[2] == 8)
		{
			if (iA > tTE.ByteArrayData.Length)
			{
				iA = tTE.ByteArrayData.Length;
			}
		}
		else if (this.HasSignedLut)
		{
			if (iA > signedData.Length)
			{
				iA = signedData.Length;
			}
		}
		else if (iA > unsignedData.Length)
		{
			iA = unsignedData.Length;
		}

		this.FirstIndex = descriptorData[1];

		// A first stored value above 32768 cannot come from an unsigned range starting at 0, so it
		// is read as signed; for example a raw 65024 becomes -512 once cast to short.
		this.HasSignedSamples |= this.FirstIndex > 32768; // If stored as signed, the first entry value is treated as signed

		if (this.HasSignedSamples)
		{
			this.FirstIndex = (short)descriptorData[1];
		}

		this.LastIndex = FirstIndex + iA - 1;

		// Values gets LastIndex - FirstIndex + 1 slots, which equals the clipped entry count, so
		// the loops below index it from 0, not from FirstIndex.
		Allocate(null, FirstIndex, LastIndex);

		iE = int.MaxValue;
		iF = int.MinValue;

		// When the data length equals the entry count and the descriptor gives 8 bits, each entry
		// is taken as one byte, and the range is fixed at 0 to 255 rather than scanned.
		if (tTE.DataLength == iA && descriptorData[2] == 8)
		{
			int byteCount = System.Math.Min(iA, tTE.ByteArrayData.Length);

			for (iC = 0; iC < byteCount; iC++)
			{
				Values[iC] = tTE.ByteArrayData[iC];
			}

			iE = 0;
			iF = 255;
		}
		else if (this.HasSignedLut)
		{
			for (iC = 0; iC < iA; iC++)
			{
				// Signed entries are stored through a ushort cast, so -1 is held as 65535, while
				// Minimum and Maximum are tracked from the signed values.
				Values[iC] = (ushort)signedData[iC];

				if (signedData[iC] > iF)
				{
					iF = signedData[iC];
				}

				if (signedData[iC] < iE)
				{
					iE = signedData[iC];
				}
			}
		}
		else
		{
			for (iC = 0; iC < iA; iC++)
			{
				Values[iC] = unsignedData[iC];

				if (unsignedData[iC] > iF)
				{
					iF = unsignedData[iC];
				}

				if (unsignedData[iC] < iE)
				{
					iE = unsignedData[iC];
				}
			}
		}

		Maximum = iF;
		Minimum = iE;

		return true;
	}

	/// <summary>
	/// Loads from a table object whose data must be ushort[] or short[]; any other type throws.
	/// </summary>
	internal bool TryLoadLookupTable(LookupTable A_0)
	{
		int iA, iB, iD, iE;
		bool isSigned;
		ushort[] unsignedData;
		short[] signedData;

		unsignedData = A_0.Data as ushort[];
		signedData = A_0.Data as short[];

		if (unsignedData == null && signedData == null)
		{
			throw new DicomException(569);
		}

		// Checked by the runtime type so that a short[] is never treated as unsigned data.
		isSigned = A_0.Data.GetType() == typeof(short[]);

		iA = A_0.Data.GetLength(0);

		this.FirstIndex = A_0.MinValue;

		this.LastIndex = FirstIndex + iA - 1;

		Allocate(null, FirstIndex, LastIndex);

		iD = int.MaxValue;
		iE = int.MinValue;

		if (isSigned)
		{
			for (iB = 0; iB < iA; iB++)
			{
				Values[iB] = (ushort)signedData[iB];

				if (signedData[iB] > iE)
				{
					iE = signedData[iB];
				}

				if (signedData[iB] < iD)
				{
					iD = signedData[iB];
				}
			}
		}
		else
		{
			for (iB = 0; iB < iA; iB++)
			{
				Values[iB] = unsignedData[iB];

				if (unsignedData[iB] > iE)
				{
					iE = unsignedData[iB];
				}

				if (unsignedData[iB] < iD)
				{
					iD = unsignedData[iB];
				}
			}
		}

		this.Maximum = iE;
		this.Minimum = iD;

		return true;
	}
}
internal class ShaderSet : SharpDX.DisposeCollector
{
	private readonly GraphicsDevice graphicsDevice; // Parent renderer object
	internal SharpDX.Direct3D11.InputLayout Layout2D, Layout3D, Layout3DLabel;

	public SharpDX.Direct3D11.VertexShader vertexShader2D, vertexShader3D, vertexShader3DLabel;
	public SharpDX.Direct3D11.PixelShader ps2DExplicitSmoothing, ps2DExplicitSmoothingColourClamping, ps2DGPUSmoothing, ps2DGPUSmoothingFloat, psFloatColourCombine;
	public SharpDX.Direct3D11.PixelShader psMPR, psFloatToRGBA, psRGBAToFloat, psFloatToPalette;
	public SharpDX.Direct3D11.PixelShader psMaximum, psMinimum, psAverage, psVR, psCurvedMPR, psMonoOverlaysData, psMonoOverlaysPixel;
	public SharpDX.Direct3D11.PixelShader psFilterXColour, psFilterYColour, psFilterXMono, psFilterYMono;
	public SharpDX.Direct3D11.PixelShader psVoiLut, psWindowing, psSigmoidWindowing, psGamma, psGammaColour;
	public SharpDX.Direct3D11.PixelShader psFloatRescale, psMaskOnly, psMaskMinMax, psModLut, psInvert, psPresLut, psOverlayStandAlone, psOverlayPixelUint, psOverlayPixelSint, psColourPalette, psPixelPadding, psR8_ByColour, psR8_ByPlane;
	public SharpDX.Direct3D11.PixelShader psColourWindowing, psColourTable, psUintToFloat, psSintToFloat, psMaskFloat, psMaskColour;
	public SharpDX.Direct3D11.PixelShader psColourAdd, psFloatToBackground, psColourToBackground;
	public SharpDX.Direct3D11.PixelShader psYBR_FULLToRGB, psYBR_FULL_422ToRGB, psYBR_PARTIAL_422ToRGB, psYBR_PARTIAL_420ToRGB, psYBR_ICTToRGB, psYBR_RCTToRGB;
	public SharpDX.Direct3D11.PixelShader psGrid, ps3DLabelGrey, psExternalShader, psBltCombine;

	internal ShaderSet(GraphicsDevice A_0) // Constructor
	{
		this.graphicsDevice = A_0;
		CreateShaders();
	}

	/// <summary>
	/// Every public shader field is filled by reflection from an embedded resource with exactly the
	/// field's name, so a new field needs a matching resource, and renaming one breaks loading.
	/// </summary>
	private void CreateShaders()
	{
		System.Reflection.FieldInfo[] fis;

		fis = this.GetType().GetFields();

		foreach (System.Reflection.FieldInfo fi in fis)
		{
			if (fi.FieldType == typeof(SharpDX.Direct3D11.VertexShader))
			{
				fi.SetValue(this, this.CreateVertexShader(this.LoadResource(fi.Name)));
				(fi.GetValue(this) as SharpDX.Direct3D11.VertexShader).DebugName = fi.Name;
			}
			else if (fi.FieldType == typeof(SharpDX.Direct3D11.PixelShader))
			{
				fi.SetValue(this, this.CreatePixelShader(this.LoadResource(fi.Name)));
				(fi.GetValue(this) as SharpDX.Direct3D11.PixelShader).DebugName = fi.Name;
			}
		}

		// The layouts are checked against the input signature of the named vertex shader bytecode,
		// so element formats and offsets must match that shader; position takes 16 bytes, giving
		// TEXCOORD offset 16 and NORMAL offset 32.
		this.Layout2D = base.Collect<SharpDX.Direct3D11.InputLayout>(new SharpDX.Direct3D11.InputLayout(this.graphicsDevice.D3dDevice, this.LoadResource("vertexShader2D"),
				new[]
				{
					new SharpDX.Direct3D11.InputElement
					{
						  SemanticName = "SV_Position",
						  Slot = 0,
						  Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						  InstanceDataStepRate = 0,
						  Format = SharpDX.DXGI.Format.R32G32B32A32_Float
					},
					new SharpDX.Direct3D11.InputElement
					{
						  SemanticName = "TEXCOORD",
						  Slot = 0,
						  Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						  InstanceDataStepRate = 0,
						  Format = SharpDX.DXGI.Format.R32G32_Float,
						  AlignedByteOffset = 16
					}
				}));

		this.Layout3D = base.Collect<SharpDX.Direct3D11.InputLayout>(new SharpDX.Direct3D11.InputLayout(this.graphicsDevice.D3dDevice, this.LoadResource("vertexShader3D"),
				new[]
				{
					new SharpDX.Direct3D11.InputElement
					{
						  SemanticName = "SV_Position",
						  Slot = 0,
						  Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						  InstanceDataStepRate = 0,
						  Format = SharpDX.DXGI.Format.R32G32B32A32_Float
					},
					new SharpDX.Direct3D11.InputElement
					{
						  SemanticName = "TEXCOORD",
						  Slot = 0,
						  Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						  InstanceDataStepRate = 0,
						  Format = SharpDX.DXGI.Format.R32G32B32A32_Float,
						  AlignedByteOffset = 16
					},
					new SharpDX.Direct3D11.InputElement
					{
						  SemanticName = "NORMAL",
						  Slot = 0,
						  Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						  InstanceDataStepRate = 0,
						  Format = SharpDX.DXGI.Format.R32G32B32A32_Float,
						  AlignedByteOffset = 32
					}
				}));

		this.Layout3DLabel = base.Collect<SharpDX.Direct3D11.InputLayout>(new SharpDX.Direct3D11.InputLayout(this.graphicsDevice.D3dDevice, this.LoadResource("vertexShader3DLabel"),
				new[]
				{
					new SharpDX.Direct3D11.InputElement
					{
						   SemanticName = "SV_Position",
						   Slot = 0,
						   Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						   InstanceDataStepRate = 0,
						   Format = SharpDX.DXGI.Format.R32G32B32A32_Float
					},
					new SharpDX.Direct3D11.InputElement
					{
						   SemanticName = "TEXCOORD",
						   Slot = 0,
						   Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						   InstanceDataStepRate = 0,
						   Format = SharpDX.DXGI.Format.R32G32B32A32_Float,
						   AlignedByteOffset = 16
					},
					new SharpDX.Direct3D11.InputElement
					{
						   SemanticName = "NORMAL",
						   Slot = 0,
						   Classification = SharpDX.Direct3D11.InputClassification.PerVertexData,
						   InstanceDataStepRate = 0,
						   Format = SharpDX.DXGI.Format.R32G32B32A32_Float,
						   AlignedByteOffset = 32
					}
				}));
	}

	private byte[] LoadResource(string A_0)
	{
		System.IO.Stream st;
		byte[] returnData;

		// The resource name is looked up as given, with no namespace prefix, and a missing
		// resource yields a null stream.
		st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(A_0);

		returnData = new byte[st.Length];
		st.Read(returnData, 0, (int)st.Length);

		return returnData;
	}

	private SharpDX.Direct3D11.PixelShader CreatePixelShader(byte[] A_0)
	{
		// Collected objects are disposed along with this set, so callers must not dispose them
		// separately.
		return base.Collect<SharpDX.Direct3D11.PixelShader>(new SharpDX.Direct3D11.PixelShader(this.graphicsDevice.D3dDevice, A_0));
	}

	private SharpDX.Direct3D11.VertexShader CreateVertexShader(byte[] A_0)
	{
		return base.Collect<SharpDX.Direct3D11.VertexShader>(new SharpDX.Direct3D11.VertexShader(this.graphicsDevice.D3dDevice, A_0));
	}
}
