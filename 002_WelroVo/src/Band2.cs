internal class Band2
{
	public Band2(ChunkTag codestream)
	{
		this.codestream = codestream;
	}

	public void Read(BitPlaneCoder stream)
	{
		this.ReadBody(stream, BitPlaneCoder.ProcessingMode.Read);
	}

	public void Write(BitPlaneCoder stream)
	{
		stream.WriteMarker(this.codestream);
		this.ReadBody(stream, BitPlaneCoder.ProcessingMode.Write);
	}

	public void ReadBody(BitPlaneCoder stream, BitPlaneCoder.ProcessingMode mode)
	{
		this.stream = stream;
		this.stream.TransferUShort(ref this.segmentLength, mode);
		int num = this.segmentLength - 3;
		if (this.codestream == ChunkTag.Qcc)
		{
			if (this.stream.ComponentCount >= 257)
			{
				this.stream.TransferUShort(ref this.Length, mode);
				num -= 2;
			}
			else
			{
				this.stream.TransferUShortAsByte(ref this.Length, mode);
				num--;
			}
		}
		this.stream.TransferByte(ref this.style, mode);
		int num2 = this.style & 31;
		int num3;
		switch (num2)
		{
			case 0:
				if (mode == BitPlaneCoder.ProcessingMode.Read)
				{
					this.values = DicomHelpers.CreateUShortArray((long)num);
				}
				for (int i = 0; i < num; i++)
				{
					this.stream.TransferUShortAsByte(ref this.values[i], mode);
				}
				return;
			case 1:
				num3 = 1;
				break;
			case 2:
				num3 = num / 2;
				break;
			default:
				return;
		}
		if (mode == BitPlaneCoder.ProcessingMode.Read)
		{
			this.values = DicomHelpers.CreateUShortArray((long)num3);
		}
		for (int j = 0; j < num3; j++)
		{
			this.stream.TransferUShort(ref this.values[j], mode);
		}
	}

	public void Encode(BitPlaneCoder stream, WelroVo.DicomDataSet dataSet, WelroVo.DicomCodecs.Jpeg2000CompressionOptions options)
	{
		int guardBits = 2;
		int quantizationStyle = 0;
		this.style = (byte)((guardBits << 5) + quantizationStyle);
		this.values = DicomHelpers.CreateUShortArray((long)(options.ActualLevels * 3 + 1));
		this.segmentLength = (ushort)(4 + options.ActualLevels * 3);
		for (int i = 0; i < this.values.Length; i++)
		{
			int[] array = new int[]
			{
				1,
				1,
				2
			};
			int exponent;
			if (i != 0)
			{
				exponent = stream.bitsStored + array[(i - 1) % 3];
			}
			else
			{
				exponent = stream.bitsStored;
			}
			this.values[i] = (ushort)(exponent << 3);
		}
	}

	public int GetMagnitudeBitplanes(Resolution tile, int resolution, int component, int band)
	{
		return this.GuardBits + this.GetExponent(tile, resolution, component, band) - 1;
	}

	public int GuardBits
	{
		get
		{
			return (int)(this.style >> 5);
		}
	}

	public int GetExponent(Resolution tile, int resolution, int component, int band)
	{
		int num;
		if (resolution == 0)
		{
			num = 0;
		}
		else
		{
			num = 3;
		}
		byte b = (byte)(resolution * 3 + band - num);
		int num3 = (int)(this.style & 31);
		switch (num3)
		{
			case 0:
				return (int)(this.values[(int)b] >> 3);
			case 1:
				// Scalar derived: the exponent drops by one for each level above resolution 1.
				return (int)(this.values[0] >> 11) - (resolution == 0 ? 0 : resolution - 1);
			case 2:
				return (int)(this.values[(int)b] >> 11);
			default:
				return 0;
		}
	}

	public int GetMantissa(Resolution tile, int resolution, int component, int band)
	{
		int num;
		if (resolution == 0)
		{
			num = 0;
		}
		else
		{
			num = 3;
		}
		byte b = (byte)(resolution * 3 + band - num);
		int num2 = (int)(this.style & 31);
		switch (num2)
		{
			case 0:
				return 0;
			case 1:
				return (int)(this.values[0] & 2047);
			case 2:
				return (int)(this.values[(int)b] & 2047);
			default:
				return 0;
		}
	}

	private BitPlaneCoder stream;

	private ChunkTag codestream;

	public ushort Length;

	private ushort segmentLength;

	private byte style;

	private ushort[] values;
}
