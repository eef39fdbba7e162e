internal class Band2
{
	public Band2(Codestream codestream)
	{
		this.codestream = codestream;
	}

	public void Read(BitStream stream)
	{
		this.ReadBody(stream, BitStream.CodestreamEvent.a);
	}

	public void Write(BitStream stream)
	{
		stream.x(this.codestream);
		this.ReadBody(stream, BitStream.CodestreamEvent.b);
	}

	public void ReadBody(BitStream stream, BitStream.CodestreamEvent mode)
	{
		this.stream = stream;
		this.stream.v(ref this.segmentLength, mode);
		int num = this.segmentLength - 3;
		if (this.codestream == Codestream.j)
		{
			if (this.stream.af() >= 257)
			{
				this.stream.v(ref this.Length, mode);
				num -= 2;
			}
			else
			{
				this.stream.w(ref this.Length, mode);
				num--;
			}
		}
		this.stream.v(ref this.style, mode);
		int num2 = this.style & 31;
		int num3;
		switch (num2)
		{
			case 0:
				if (mode == BitStream.CodestreamEvent.a)
				{
					this.values = DicomUtilities.AllocateUShorts((long)num);
				}
				for (int i = 0; i < num; i++)
				{
					this.stream.w(ref this.values[i], mode);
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
		if (mode == BitStream.CodestreamEvent.a)
		{
			this.values = DicomUtilities.AllocateUShorts((long)num3);
		}
		for (int j = 0; j < num3; j++)
		{
			this.stream.v(ref this.values[j], mode);
		}
	}

	public void Encode(BitStream stream, WelroVo.DicomDataSet dataSet, WelroVo.DicomCodecs.Jpeg2000CompressionOptions options)
	{
		int guardBits = 2;
		int quantizationStyle = 0;
		this.style = (byte)((guardBits << 5) + quantizationStyle);
		this.values = DicomUtilities.AllocateUShorts((long)(options.ActualLevels * 3 + 1));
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
				exponent = stream.vi + array[(i - 1) % 3];
			}
			else
			{
				exponent = stream.vi;
			}
			this.values[i] = (ushort)(exponent << 3);
		}
	}

	public int GetMagnitudeBitplanes(TileComponent component, int resolution, int levels, int band)
	{
		return this.GuardBits + this.GetExponent(component, resolution, levels, band) - 1;
	}

	public int GuardBits
	{
		get
		{
			return (int)(this.style >> 5);
		}
	}

	public int GetExponent(TileComponent component, int resolution, int levels, int band)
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
				return (int)(this.values[0] >> 11) - this.stream.v(component, levels) + BitStream.v((int)b);
			case 2:
				return (int)(this.values[(int)b] >> 11);
			default:
				return 0;
		}
	}

	public int GetMantissa(TileComponent component, int resolution, int levels, int band)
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

	private BitStream stream;

	private Codestream codestream;

	public ushort Length;

	private ushort segmentLength;

	private byte style;

	private ushort[] values;
}
