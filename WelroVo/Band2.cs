/// <summary>
/// Reads, writes and builds a JPEG 2000 quantization marker segment, with an extra field when the
/// marker is Qcc, and answers per-subband exponent, mantissa and magnitude bit-plane queries from
/// its values. Read and Write share ReadBody through the processing mode, so the field order is the
/// same in both directions.
/// </summary>
internal class Band2
{
	public Band2(ChunkTag marker)
	{
		this.marker = marker;
	}

	public void Read(BitPlaneCoder stream)
	{
		this.ReadBody(stream, BitPlaneCoder.ProcessingMode.Read);
	}

	public void Write(BitPlaneCoder stream)
	{
		stream.WriteMarker(this.marker);
		this.ReadBody(stream, BitPlaneCoder.ProcessingMode.Write);
	}

	public void ReadBody(BitPlaneCoder stream, BitPlaneCoder.ProcessingMode mode)
	{
		this.stream = stream;
		this.stream.TransferUShort(ref this.segmentLength, mode);
		// Payload bytes left after the two-byte length field and the style byte.
		int valueCount = this.segmentLength - 3;
		if (this.marker == ChunkTag.Qcc)
		{
			// The extra field takes two bytes with 257 or more components and one byte otherwise,
			// and that size is subtracted from the payload.
			if (this.stream.ComponentCount >= 257)
			{
				this.stream.TransferUShort(ref this.Length, mode);
				valueCount -= 2;
			}
			else
			{
				this.stream.TransferUShortAsByte(ref this.Length, mode);
				valueCount--;
			}
		}
		this.stream.TransferByte(ref this.style, mode);
		int count;
		// The low five bits select the quantization style and the top three bits hold the guard
		// bits; any style other than 0, 1 or 2 reads nothing more and leaves values unset.
		switch (this.style & 31)
		{
			case 0:
				if (mode == BitPlaneCoder.ProcessingMode.Read)
				{
					this.values = DicomHelpers.CreateUShortArray(valueCount);
				}
				for (int i = 0; i < valueCount; i++)
				{
					this.stream.TransferUShortAsByte(ref this.values[i], mode);
				}
				return;
			case 1:
				count = 1;
				break;
			case 2:
				count = valueCount / 2;
				break;
			default:
				return;
		}
		if (mode == BitPlaneCoder.ProcessingMode.Read)
		{
			this.values = DicomHelpers.CreateUShortArray(count);
		}
		for (int j = 0; j < count; j++)
		{
			this.stream.TransferUShort(ref this.values[j], mode);
		}
	}

	/// <summary>
	/// Builds a style 0 segment with 2 guard bits, giving a style byte of 64, and one value per
	/// subband: 3 per level plus the lowest band, so the length is 2 + 1 + (3L + 1). With
	/// bitsStored 12 and one level, the exponents 12, 13, 13 and 14 are stored shifted left by 3 as
	/// 96, 104, 104 and 112.
	/// </summary>
	public void Encode(BitPlaneCoder stream, WelroVo.DicomDataSet dataSet, WelroVo.DicomCodecs.Jpeg2000CompressionOptions options)
	{
		int guardBits = 2;
		int quantizationStyle = 0;
		this.style = (byte)((guardBits << 5) + quantizationStyle);
		this.values = DicomHelpers.CreateUShortArray(options.ActualLevels * 3 + 1);
		this.segmentLength = (ushort)(4 + options.ActualLevels * 3);
		for (int i = 0; i < this.values.Length; i++)
		{
			int[] bandGains = new int[]
			{
				1,
				1,
				2
			};
			int exponent;
			if (i != 0)
			{
				exponent = stream.bitsStored + bandGains[(i - 1) % 3];
			}
			else
			{
				exponent = stream.bitsStored;
			}
			this.values[i] = (ushort)(exponent << 3);
		}
	}

	/// <summary>
	/// With 2 guard bits and exponent 13 this gives 14.
	/// </summary>
	public int GetMagnitudeBitplanes(Resolution tile, int resolution, int component, int band)
	{
		return this.GuardBits + this.GetExponent(tile, resolution, component, band) - 1;
	}

	public int GuardBits
	{
		get
		{
			return this.style >> 5;
		}
	}

	public int GetExponent(Resolution tile, int resolution, int component, int band)
	{
		int bandOffset;
		if (resolution == 0)
		{
			bandOffset = 0;
		}
		else
		{
			bandOffset = 3;
		}
		// Resolution 0 with band 0 maps to index 0; above that the index is 3(resolution - 1) +
		// band, so resolution 1, band 1 reads index 1.
		byte index = (byte)(resolution * 3 + band - bandOffset);
		switch (this.style & 31)
		{
			case 0:
				return this.values[index] >> 3;
			case 1:
				// Scalar derived: the exponent drops by one for each level above resolution 1.
				return (this.values[0] >> 11) - (resolution == 0 ? 0 : resolution - 1);
			case 2:
				return this.values[index] >> 11;
			default:
				return 0;
		}
	}

	public int GetMantissa(Resolution tile, int resolution, int component, int band)
	{
		int bandOffset;
		if (resolution == 0)
		{
			bandOffset = 0;
		}
		else
		{
			bandOffset = 3;
		}
		byte index = (byte)(resolution * 3 + band - bandOffset);
		switch (this.style & 31)
		{
			case 0:
				return 0;
			case 1:
				// Style 1 keeps a single value whose low 11 bits are the mantissa and whose top 5
				// bits are the exponent read by GetExponent.
				return this.values[0] & 2047;
			case 2:
				return this.values[index] & 2047;
			default:
				return 0;
		}
	}

	private BitPlaneCoder stream;

	private ChunkTag marker;

	public ushort Length;

	private ushort segmentLength;

	private byte style;

	private ushort[] values;
}
