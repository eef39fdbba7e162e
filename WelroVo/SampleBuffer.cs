/*
 * Turns DICOM lookup tables into an int table indexed from a first stored value, and builds the
 * Direct3D 11 shaders and input layouts for a graphics device. SampleBuffer either reads LUT
 * Descriptor and LUT Data from a sequence item or copies a LookupTable's array, then records the
 * index range and the smallest and largest entries. ShaderSet loads every public shader field by
 * reflection from the embedded resource with the same name as the field. All shaders and layouts
 * are registered with the DisposeCollector base, so they are released together with the set.
 */
using WelroVo;
using WelroVo.Enums;

internal class SampleBuffer
{
	/// <summary>
	/// Starts with no table, so Values is null until one of the load methods runs.
	/// </summary>
	public SampleBuffer() // Constructor
	{
		Reset();
	}

	/// <summary>
	/// Position 0 holds the entry for FirstIndex, so the entry for stored value v sits at v -
	/// FirstIndex.
	/// </summary>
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
	/// Entries are copied from source starting at index firstIndex, so source must hold at least lastIndex + 1 values
	/// when given; a null source leaves every entry at zero.
	/// </summary>
	private void Allocate(ushort[] source, int firstIndex, int lastIndex)
	{
		int index;

		Reset();
		LastIndex = lastIndex;
		FirstIndex = firstIndex;

		// The array holds one slot per value in the inclusive range: FirstIndex 10 and LastIndex
		// 13 give 4 entries.
		Values = DicomHelpers.CreateIntArray(lastIndex - firstIndex + 1);

		if (source != null)
		{
			for (index = 0; index < lastIndex - firstIndex + 1; index++)
			{
				Values[index] = source[firstIndex + index];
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

	/// <summary>
	/// Scales each entry by Maximum: with Maximum 4095, an entry of 2048 becomes about 0.5. Values
	/// must already be loaded.
	/// </summary>
	public float[] GetNormalizedValues()
	{
		float[] returnData;

		returnData = new float[Values.Length];

		for (int i = 0; i < returnData.Length; i++)
		{
			returnData[i] = Values[i] / (float)Maximum;
		}

		return returnData;
	}

	/// <summary>
	/// Loads the table from item itemIndex of sequence sequenceKeyword. It returns false, leaving earlier fields as
	/// they were, when the item, descriptor or data is missing, or when the descriptor has fewer
	/// than three values.
	/// </summary>
	public bool TryLoadElement(DicomDataSet dataSet, Keyword sequenceKeyword, int itemIndex)
	{
		int entryCount, index, minimum, maximum;
		DicomDataSet dicomDataSetToUse;
		DicomAttribute descriptor, lutData;
		ushort[] descriptorData, unsignedData;
		short[] signedData;

		dicomDataSetToUse = dataSet.GetSequenceItem(sequenceKeyword, itemIndex);
		if (dicomDataSetToUse == null)
		{
			return false;
		}

		// Descriptor values are entry count, first stored value mapped and bits per entry, read
		// from positions 0, 1 and 2 below.
		descriptor = dicomDataSetToUse.GetAttributeByKeyword(Keyword.LUTDescriptor);
		lutData = dicomDataSetToUse.GetAttributeByKeyword(Keyword.LUTData);

		if (!descriptor.ExistsWithValue || !lutData.ExistsWithValue)
		{
			return false;
		}

		descriptorData = descriptor.Value as ushort[];

		if (descriptorData == null || descriptorData.Length < 3)
		{
			return false;
		}

		// An SS descriptor means the first mapped value is read as signed.
		this.HasSignedSamples = descriptor.VR == "SS";
		unsignedData = lutData.Value as ushort[];
		signedData = lutData.Value as short[];
		this.HasSignedLut = lutData.VR == "SS";

		// The data array must match the declared VR, because each copy branch below reads only one
		// of the two typed views.
		if (this.HasSignedLut ? signedData == null : unsignedData == null)
		{
			return false;
		}

		entryCount = descriptorData[0]; // First element gives the number of entries - may be 0 meaning a full 2^16

		if (entryCount == 0)
		{
			entryCount = 65536;
		}

		// When the data length equals the entry count and entries are 8 bits, the data is read as
		// one byte per entry. Each branch clamps the count to the data actually present, so the
		// copy loops cannot read past its end.
		if (lutData.DataLength == entryCount && descriptorData[2] == 8)
		{
			if (entryCount > lutData.ByteArrayData.Length)
			{
				entryCount = lutData.ByteArrayData.Length;
			}
		}
		else if (this.HasSignedLut)
		{
			if (entryCount > signedData.Length)
			{
				entryCount = signedData.Length;
			}
		}
		else if (entryCount > unsignedData.Length)
		{
			entryCount = unsignedData.Length;
		}

		this.FirstIndex = descriptorData[1];

		// A first value above 32768 is reinterpreted as a 16-bit signed number: 65024 becomes
		// -512.
		this.HasSignedSamples |= this.FirstIndex > 32768; // If stored as signed, the first entry value is treated as signed

		if (this.HasSignedSamples)
		{
			this.FirstIndex = (short)descriptorData[1];
		}

		// The range is inclusive: first value -512 with 1024 entries gives LastIndex 511.
		this.LastIndex = FirstIndex + entryCount - 1;

		// Sizes Values for the new range before the copy loops fill it.
		Allocate(null, FirstIndex, LastIndex);

		minimum = int.MaxValue;
		maximum = int.MinValue;

		if (lutData.DataLength == entryCount && descriptorData[2] == 8)
		{
			int byteCount = System.Math.Min(entryCount, lutData.ByteArrayData.Length);

			for (index = 0; index < byteCount; index++)
			{
				Values[index] = lutData.ByteArrayData[index];
			}

			// Byte tables take fixed bounds of 0 and 255 rather than a scan of the data.
			minimum = 0;
			maximum = 255;
		}
		else if (this.HasSignedLut)
		{
			for (index = 0; index < entryCount; index++)
			{
				// Negative entries are stored as their 16-bit pattern (-1 becomes 65535), while
				// minimum and maximum track the signed values.
				Values[index] = (ushort)signedData[index];

				if (signedData[index] > maximum)
				{
					maximum = signedData[index];
				}

				if (signedData[index] < minimum)
				{
					minimum = signedData[index];
				}
			}
		}
		else
		{
			for (index = 0; index < entryCount; index++)
			{
				Values[index] = unsignedData[index];

				if (unsignedData[index] > maximum)
				{
					maximum = unsignedData[index];
				}

				if (unsignedData[index] < minimum)
				{
					minimum = unsignedData[index];
				}
			}
		}

		// Bounds are written only on success, so an early false return keeps the previous Minimum
		// and Maximum.
		Maximum = maximum;
		Minimum = minimum;

		return true;
	}

	internal bool TryLoadLookupTable(LookupTable table)
	{
		int entryCount, index, minimum, maximum;
		bool isSigned;
		ushort[] unsignedData;
		short[] signedData;

		unsignedData = table.Data as ushort[];
		signedData = table.Data as short[];

		if (unsignedData == null && signedData == null)
		{
			// Only ushort[] and short[] tables are accepted; any other array type throws instead
			// of returning false.
			throw new DicomException(569);
		}

		// The exact runtime type selects the signed branch, which casts each entry to ushort as in
		// TryLoadElement.
		isSigned = table.Data.GetType() == typeof(short[]);

		// Every element of the table's array becomes an entry, starting at the table's MinValue.
		entryCount = table.Data.GetLength(0);

		this.FirstIndex = table.MinValue;

		this.LastIndex = FirstIndex + entryCount - 1;

		Allocate(null, FirstIndex, LastIndex);

		minimum = int.MaxValue;
		maximum = int.MinValue;

		if (isSigned)
		{
			for (index = 0; index < entryCount; index++)
			{
				Values[index] = (ushort)signedData[index];

				if (signedData[index] > maximum)
				{
					maximum = signedData[index];
				}

				if (signedData[index] < minimum)
				{
					minimum = signedData[index];
				}
			}
		}
		else
		{
			for (index = 0; index < entryCount; index++)
			{
				Values[index] = unsignedData[index];

				if (unsignedData[index] > maximum)
				{
					maximum = unsignedData[index];
				}

				if (unsignedData[index] < minimum)
				{
					minimum = unsignedData[index];
				}
			}
		}

		this.Maximum = maximum;
		this.Minimum = minimum;

		// Every path that does not throw ends here, so the result is true whenever the method
		// returns.
		return true;
	}
}
/// <summary>
/// Objects passed to Collect are held by the base class and disposed together with this set.
/// </summary>
internal class ShaderSet : SharpDX.DisposeCollector
{
	/// <summary>
	/// Supplies the D3D device that every shader and input layout is created on.
	/// </summary>
	private readonly GraphicsDevice graphicsDevice; // Parent renderer object
	internal SharpDX.Direct3D11.InputLayout Layout2D, Layout3D, Layout3DLabel;

	/// <summary>
	/// Field names double as resource names: each public shader field must have an embedded
	/// resource of exactly that name.
	/// </summary>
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

	internal ShaderSet(GraphicsDevice device) // Constructor
	{
		this.graphicsDevice = device;
		CreateShaders();
	}

	private void CreateShaders()
	{
		System.Reflection.FieldInfo[] fis;

		// GetFields without binding flags returns public fields only, so only the public shader
		// fields below are filled; the internal layouts are created separately.
		fis = this.GetType().GetFields();

		foreach (System.Reflection.FieldInfo fi in fis)
		{
			if (fi.FieldType == typeof(SharpDX.Direct3D11.VertexShader))
			{
				// The field name is also set as DebugName, so graphics debugging tools show the
				// same name.
				fi.SetValue(this, this.CreateVertexShader(this.LoadResource(fi.Name)));
				(fi.GetValue(this) as SharpDX.Direct3D11.VertexShader).DebugName = fi.Name;
			}
			else if (fi.FieldType == typeof(SharpDX.Direct3D11.PixelShader))
			{
				fi.SetValue(this, this.CreatePixelShader(this.LoadResource(fi.Name)));
				(fi.GetValue(this) as SharpDX.Direct3D11.PixelShader).DebugName = fi.Name;
			}
		}

		// The layout is checked against the vertex shader's input signature, so the same bytecode
		// is loaded again here. Each vertex is a float4 position at byte 0 and a float2 texture
		// coordinate at byte 16, 24 bytes in all.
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

		// 3D vertices are three float4 values (position, texture coordinate at byte 16, normal at
		// byte 32), 48 bytes in all.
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

		// The label shader reads the same 48-byte vertex as the 3D layout, checked against its own
		// bytecode.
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

	private byte[] LoadResource(string resourceName)
	{
		System.IO.Stream st;
		byte[] returnData;

		// The resource must exist under exactly this name; the whole stream is read into one array
		// holding the compiled bytecode.
		st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

		returnData = new byte[st.Length];
		st.Read(returnData, 0, (int)st.Length);

		return returnData;
	}

	private SharpDX.Direct3D11.PixelShader CreatePixelShader(byte[] bytecode)
	{
		// Collect registers the new shader for disposal and returns it, so callers can store the
		// result directly.
		return base.Collect<SharpDX.Direct3D11.PixelShader>(new SharpDX.Direct3D11.PixelShader(this.graphicsDevice.D3dDevice, bytecode));
	}

	private SharpDX.Direct3D11.VertexShader CreateVertexShader(byte[] bytecode)
	{
		return base.Collect<SharpDX.Direct3D11.VertexShader>(new SharpDX.Direct3D11.VertexShader(this.graphicsDevice.D3dDevice, bytecode));
	}
}
