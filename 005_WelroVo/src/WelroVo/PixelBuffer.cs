/*
 * Holds a lookup table of int samples covering the input index range startIndex to endIndex,
 * together with a pending linear transform (sample * slope + intercept) and an output range
 * minValue to maxValue. Loaders fill the table from a ushort range, a colour palette channel, a
 * DICOM LUT sequence item, a LookupTable, or a bit-unpacking pattern. Transforms accumulate in
 * slope and intercept through ApplyLinearTransform. FillWindowedSamples bakes them into the table,
 * and CopyFrom composes this table with another. The 16-bit and 8-bit copies are built lazily and
 * dropped whenever SetSamples replaces the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
	internal class PixelBuffer
	{
		private byte[] byteSamples;
		/// <summary>
		/// firstEntry and lastEntry are positions in samples read by GetScaledEndpoints; each
		/// loader sets them.
		/// </summary>
		private int firstEntry;
		private int lastEntry;
		private ushort[] unsignedSamples;
		/// <summary>
		/// A null table means input values pass through unchanged apart from slope and intercept,
		/// as IsIdentityMapping treats it.
		/// </summary>
		private int[] samples;
		/// <summary>
		/// sourceStart and sourceEnd record the range the current table was loaded for;
		/// FillWindowedSamples walks the table by this range.
		/// </summary>
		private int sourceEnd;
		private int sourceStart;
		private int startIndex;
		private int endIndex;
		/// <summary>
		/// Pending transform: output = sample * slope + intercept, applied lazily until
		/// FillWindowedSamples or CopyFrom bakes it in.
		/// </summary>
		private double intercept;
		private double slope;
		private double minValue;
		private double maxValue;

		public PixelBuffer()
		{
			this.ResetDefaults();
		}

		internal int[] GetSamples()
		{
			return this.samples;
		}

		/// <summary>
		/// Both cached copies are cleared here so a replaced table never leaves a stale 16-bit or
		/// 8-bit copy behind.
		/// </summary>
		private void SetSamples(int[] value)
		{
			this.samples = value;
			this.unsignedSamples = null;
			this.byteSamples = null;
		}

		// A 16 bit table for use by all systems that cannot use 32-bit LUTs
		public ushort[] GetUnsignedSamples()
		{
			// Cached after the first call and rebuilt only after SetSamples clears it.
			if (this.unsignedSamples != null)
				return this.unsignedSamples;

			if (this.GetSamples() == null)
				return null;

			this.unsignedSamples = ArrayFactory.c(this.GetSamples());
			return this.unsignedSamples;
		}

		// A 8 bit table for use by all systems that cannot use 32-bit LUTs
		internal byte[] GetByteSamples()
		{
			if (this.byteSamples != null)
				return this.byteSamples;

			if (this.GetSamples() == null)
				return null;

			this.byteSamples = ArrayFactory.d(this.GetSamples());
			return this.byteSamples;
		}

		public int GetSourceEnd()
		{
			return this.sourceEnd;
		}

		public void SetSourceEnd(int value)
		{
			this.sourceEnd = value;
		}

		public int GetSourceStart()
		{
			return this.sourceStart;
		}

		public void SetSourceStart(int value)
		{
			this.sourceStart = value;
		}

		public int GetStartIndex()
		{
			return this.startIndex;
		}

		public void SetStartIndex(int value)
		{
			this.startIndex = value;
		}

		public int GetEndIndex()
		{
			return this.endIndex;
		}

		public void SetEndIndex(int value)
		{
			this.endIndex = value;
		}

		public double GetIntercept()
		{
			return this.intercept;
		}

		public void SetIntercept(double value)
		{
			this.intercept = value;
		}

		public double GetSlope()
		{
			return this.slope;
		}

		public void SetSlope(double value)
		{
			this.slope = value;
		}

		public double GetMinValue()
		{
			return this.minValue;
		}

		public void SetMinValue(double value)
		{
			this.minValue = value;
		}

		public double GetMaxValue()
		{
			return this.maxValue;
		}

		public void SetMaxValue(double value)
		{
			this.maxValue = value;
		}

		/// <summary>
		/// Applies the pending transform to the two endpoint entries, e.g. slope 2, intercept 10
		/// and entry 100 give 210; with no table the array access throws.
		/// </summary>
		internal void GetScaledEndpoints(out float low, out float high)
		{
			low = (float)(this.GetSamples()[this.firstEntry] * this.GetSlope() + this.GetIntercept());
			high = (float)(this.GetSamples()[this.lastEntry] * this.GetSlope() + this.GetIntercept());
		}

		/// <summary>
		/// Resets defaults, then records the range; the table count is end - start + 1, e.g. start
		/// 2, end 5 gives 4 entries filled from source[2] to source[5]. With a null source the
		/// table is left unfilled for the caller.
		/// </summary>
		private void LoadRange(ushort[] source, int start, int end, bool isSigned)
		{
			this.ResetDefaults();
			this.SetSourceEnd(end);
			this.SetSourceStart(start);

			if (source == null)
			{
				this.SetSamples(ArrayFactory.b((long)(end - start + 1)));
				return;
			}

			this.SetSamples(ArrayFactory.b((long)(end - start + 1)));
			for (int n = 0; n < end - start + 1; n++)
				this.GetSamples()[n] = source[start + n];
		}

		/// <summary>
		/// Because ResetDefaults runs first, callers must restore slope, intercept, minValue and
		/// maxValue afterwards, as CopyFrom and FillWindowedSamples do.
		/// </summary>
		private void Assign(int[] table, int start, int end)
		{
			this.ResetDefaults();
			this.SetSourceEnd(end);
			this.SetSourceStart(start);

			if (table != null)
				this.SetSamples(table);
			else
				this.SetSamples(ArrayFactory.b((long)(end - start + 1)));
		}

		/// <summary>
		/// Channel 0, 1 or 2 selects R, G or B; multiplying by 257 stretches 0..255 onto 0..65535
		/// (255 * 257 = 65535). Any other channel throws.
		/// </summary>
		private void LoadChannel(IList<Color> colors, int channel)
		{
			this.ResetDefaults();
			this.SetSourceEnd(colors.Count - 1);
			this.SetSourceStart(0);
			this.SetSamples(ArrayFactory.b((long)(this.GetSourceEnd() - this.GetSourceStart() + 1)));

			switch (channel)
			{
				case 0:
					for (int n = 0; n < this.GetSourceEnd() - this.GetSourceStart() + 1; n++)
						this.GetSamples()[n] = (ushort)(colors[this.GetSourceStart() + n].R * 257);
					break;
				case 1:
					for (int n = 0; n < this.GetSourceEnd() - this.GetSourceStart() + 1; n++)
						this.GetSamples()[n] = (ushort)(colors[this.GetSourceStart() + n].G * 257);
					break;
				case 2:
					for (int n = 0; n < this.GetSourceEnd() - this.GetSourceStart() + 1; n++)
						this.GetSamples()[n] = (ushort)(colors[this.GetSourceStart() + n].B * 257);
					break;
				default:
					throw new DicomException(474);
			}
		}

		internal void ResetIfEmpty()
		{
			if (this.GetSamples() != null)
				this.SetSamples((int[])null);

			this.ResetDefaults();
		}

		public void ResetDefaults()
		{
			this.SetIntercept(0d);
			this.SetSlope(1d);
			this.SetMinValue(-2147483648d);
			this.SetMaxValue(2147483647d);
			this.SetSourceStart(0);
			this.SetSourceEnd(0);
			this.SetSamples((int[])null);
		}

		/// <summary>
		/// MemberwiseClone is shallow, so the clone shares the sample arrays with this instance.
		/// </summary>
		public virtual object Clone()
		{
			return MemberwiseClone() as PixelBuffer;
		}

		/// <summary>
		/// With offset max and scale -1 the mapping becomes max - (slope * x + intercept), e.g. max
		/// 255 sends 0 to 255 and 255 to 0. The range becomes 0..max.
		/// </summary>
		public void InvertWindow()
		{
			this.ApplyLinearTransform(this.GetMaxValue(), -1d, 0d, this.GetMaxValue());
		}

		/// <summary>
		/// True only when there is no table and the transform is exactly slope 1, intercept 0.
		/// </summary>
		public bool IsIdentityMapping()
		{
			if (this.GetSamples() != null)
				return false;

			if (this.GetSlope() != 1d)
				return false;

			return this.GetIntercept() == 0d;
		}

		/// <summary>
		/// Each 16-bit entry is divided by maxValue, e.g. 32768 over 65535 gives about 0.5.
		/// </summary>
		public float[] GetNormalizedFloats()
		{
			float[] result = new float[this.GetUnsignedSamples().Length];

			for (int n = 0; n < result.Length; n++)
				result[n] = (float)(this.GetUnsignedSamples()[n] / this.GetMaxValue());

			return result;
		}

		/// <summary>
		/// Start is clamped to zero and the top value is 2^bits - 1, e.g. 12 bits gives 4095.
		/// </summary>
		public void LoadUnsignedWithBitDepth(ushort[] source, int start, int end, int bits)
		{
			int first = Math.Max(0, start);
			this.LoadRange(source, first, end, false);
			this.SetStartIndex(0);
			this.SetEndIndex(end);
			this.SetMaxValue((double)((1 << bits) - 1));
			this.SetMinValue(0d);
			this.firstEntry = 0;
			this.lastEntry = end;
		}

		public void LoadPalette(IList<Color> colors, int channel)
		{
			int first = 0;
			int last = colors.Count - 1;
			this.LoadChannel(colors, channel);
			this.SetStartIndex(0);
			this.SetEndIndex(last - first);
			this.SetMaxValue(65535d);
			this.SetMinValue(0d);
		}

		/// <summary>
		/// Reads the sequence item at index and needs both LUTDescriptor and LUTData with values.
		/// Descriptor word 0 is the entry count, word 1 the first mapped input value, and word 2
		/// the bit depth. Returns false, leaving this buffer unchanged, when any piece is missing
		/// or the descriptor has fewer than three words.
		/// </summary>
		public bool TryLoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int index)
		{
			DicomDataSet item = dataSet.GetSequenceItem(sequence, index);
			if (item == null)
				return false;

			DicomAttribute descriptorAttribute = item.GetAttribute(Keyword.LUTDescriptor);
			DicomAttribute dataAttribute = item.GetAttribute(Keyword.LUTData);

			if (!descriptorAttribute.ExistsWithValue)
				return false;

			if (!dataAttribute.ExistsWithValue)
				return false;

			ushort[] descriptor = ArrayFactory.e(descriptorAttribute.ByteArrayData);
			bool descriptorSigned = descriptorAttribute.VR == "SS";
			ushort[] unsignedData = ArrayFactory.e(dataAttribute.ByteArrayData);
			short[] signedData = ArrayFactory.c(dataAttribute.ByteArrayData);
			bool dataSigned = dataAttribute.VR == "SS";

			if (descriptor == null || descriptor.Length < 3 || unsignedData == null || signedData == null)
				return false;

			int count = descriptor[0];
			if (count == 0)
				count = 65536;

			// One byte per entry is assumed when the data's byte length equals the entry count and
			// the depth is 8. Otherwise count is capped at the number of 16-bit words actually
			// present.
			bool packedBytes = dataAttribute.ByteLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8;
			if (!packedBytes && count > unsignedData.Length)
				count = unsignedData.Length;

			if (!packedBytes && count > signedData.Length)
				count = signedData.Length;

			// The first mapped value is read unsigned but reinterpreted as signed 16-bit when the
			// descriptor is SS or the value exceeds 32768, e.g. 65436 becomes -100.
			this.SetStartIndex((int)descriptor[1]);
			if (descriptorSigned | this.GetStartIndex() > 32768)
				this.SetStartIndex((int)(short)descriptor[1]);

			// E.g. start -100 and count 256 give endIndex 155.
			this.SetEndIndex(this.GetStartIndex() + count - 1);
			this.LoadRange((ushort[])null, this.GetStartIndex(), this.GetEndIndex(), dataSigned);

			int min = int.MaxValue;
			int max = int.MinValue;

			// Byte-packed data fixes the range at 0..255 instead of scanning the values.
			if (dataAttribute.ByteLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8)
			{
				for (int n = 0; n < count; n++)
					this.GetSamples()[n] = dataAttribute.ByteArrayData[n];

				min = 0;
				max = 255;
			}
			else if (!dataSigned)
			{
				for (int n = 0; n < count; n++)
				{
					this.GetSamples()[n] = unsignedData[n];

					if (unsignedData[n] > max)
						max = unsignedData[n];

					if (unsignedData[n] < min)
						min = unsignedData[n];
				}
			}
			else
			{
				// Entries are stored through a ushort cast, so -1 lands as 65535, while min and
				// max track the signed values.
				for (int n = 0; n < count; n++)
				{
					this.GetSamples()[n] = (ushort)signedData[n];

					if (signedData[n] > max)
						max = signedData[n];

					if (signedData[n] < min)
						min = signedData[n];
				}
			}

			this.SetMaxValue((double)max);
			this.SetMinValue((double)min);
			this.firstEntry = 0;
			this.lastEntry = count - 1;
			return true;
		}

		/// <summary>
		/// Composes scale * (slope * x + intercept) + offset into the existing transform; min and
		/// max are replaced, not composed.
		/// </summary>
		internal void ApplyLinearTransform(double offset, double scale, double min, double max)
		{
			this.SetIntercept(this.GetIntercept() * scale + offset);
			this.SetSlope(this.GetSlope() * scale);
			this.SetMinValue(min);
			this.SetMaxValue(max);
		}

		/// <summary>
		/// Scales the current min..max span to the width high - low, e.g. 0..4095 onto 0..255 uses
		/// scale 255 / 4095.
		/// </summary>
		public void MapRange(int low, int high)
		{
			this.ApplyLinearTransform(0d, (high - low) / (this.GetMaxValue() - this.GetMinValue()), (double)low, (double)high);
		}

		/// <summary>
		/// Replaces each entry with the source's value at the index this entry produces, clamping
		/// to the source's first or last entry. An identity source leaves this buffer unchanged.
		/// Any pending transform is baked in first.
		/// </summary>
		public void CopyFrom(PixelBuffer source)
		{
			if (source.IsIdentityMapping())
				return;

			uint count = (uint)(this.GetEndIndex() - this.GetStartIndex() + 1);
			int[] result = ArrayFactory.b((long)count);

			if (this.GetSlope() != 1d || this.GetIntercept() != 0d)
				this.FillWindowedSamples();

			if (this.GetSamples() == null)
			{
				for (uint n = 0u; n < count; n++)
				{
					// With no table the index comes from the transform, e.g. start 0, slope 2,
					// intercept 0 and source start 0 send n = 3 to source entry 6.
					int sourceIndex = (int)(((long)n + this.GetStartIndex()) * this.GetSlope() + this.GetIntercept()) - source.GetStartIndex();

					if (sourceIndex < 0)
						result[(int)n] = source.GetSamples()[0];
					else if (sourceIndex < source.GetSamples().Length)
						result[(int)n] = source.GetSamples()[sourceIndex];
					else
						result[(int)n] = source.GetSamples()[source.GetSamples().Length - 1];
				}
			}
			else
			{
				for (uint n = 0u; n < count; n++)
				{
					int value = this.GetSamples()[(int)n];

					if (value < source.GetStartIndex())
						result[(int)n] = source.GetSamples()[0];
					else if (value <= source.GetEndIndex())
						result[(int)n] = source.GetSamples()[value - source.GetStartIndex()];
					else
						result[(int)n] = source.GetSamples()[source.GetEndIndex() - source.GetStartIndex()];
				}
			}

			// The result already holds output values, so the transform is reset to identity and
			// the range is taken from the source.
			this.Assign(result, this.GetStartIndex(), this.GetEndIndex());
			this.SetSlope(1d);
			this.SetIntercept(0d);
			this.SetMaxValue(source.GetMaxValue());
			this.SetMinValue(source.GetMinValue());
		}

		/// <summary>
		/// Bakes slope and intercept into a table. With no table, low and high invert the transform
		/// on min and max, e.g. slope 2, intercept 0 and range 0..100 give inputs 0..50. Inputs
		/// below the window get belowValue, inputs above get aboveValue, and those between get n *
		/// scale + offset.
		/// </summary>
		internal void FillWindowedSamples()
		{
			int start = this.GetStartIndex();
			int count = this.GetEndIndex() - this.GetStartIndex() + 1;
			int[] result = ArrayFactory.b((long)(this.GetEndIndex() - this.GetStartIndex() + 1));
			double scale = this.GetSlope();
			double offset = this.GetIntercept();
			double low = (this.GetMinValue() - offset) / scale;
			double high = (this.GetMaxValue() - offset) / scale;

			// A negative slope reverses the bounds, so they are swapped back into order.
			if (low > high)
			{
				double swap = high;
				high = low;
				low = swap;
			}

			// Adding 0.9999 rounds low up so the first index lands inside the window; high is
			// truncated.
			int lowIndex = (int)(low + 0.9999);
			int highIndex = (int)high;

			if (lowIndex < start)
				lowIndex = start;

			if (highIndex < start)
				highIndex = start;

			if (lowIndex > count)
				lowIndex = count;

			if (highIndex > count)
				highIndex = count;

			// A positive slope sends low inputs to min; a negative slope sends them to max.
			int belowValue = (int)(this.GetSlope() > 0d ? this.GetMinValue() : this.GetMaxValue());
			int aboveValue = (int)(this.GetSlope() > 0d ? this.GetMaxValue() : this.GetMinValue());

			if (this.GetSamples() == null)
			{
				for (int n = start; n < lowIndex; n++)
					result[n - this.GetStartIndex()] = (ushort)belowValue;

				for (int n = highIndex; n < count; n++)
					result[n - this.GetStartIndex()] = (ushort)aboveValue;

				for (int n = lowIndex; n < highIndex; n++)
					result[n - this.GetStartIndex()] = (ushort)(n * scale + offset);
			}
			else
			{
				// With a table, each entry is transformed and clamped to min..max.
				for (int n = this.GetSourceStart(); n <= this.GetSourceEnd(); n++)
				{
					double value = this.GetSamples()[n - this.GetSourceStart()] * scale + offset;

					if (value < this.GetMinValue())
						value = this.GetMinValue();

					if (value > this.GetMaxValue())
						value = this.GetMaxValue();

					result[n - this.GetSourceStart()] = (int)value;
				}
			}

			// Saved because Assign's ResetDefaults overwrites them.
			double max = this.GetMaxValue();
			double min = this.GetMinValue();
			this.Assign(result, this.GetStartIndex(), this.GetEndIndex());
			this.SetSlope(1d);
			this.SetIntercept(0d);
			this.SetMaxValue(max);
			this.SetMinValue(min);
		}

		/// <summary>
		/// Builds a table that extracts the stored bits ending at highBit from each input in
		/// start..end. Unsigned data whose stored bits fill the allocation gets no table, so it
		/// behaves as identity.
		/// </summary>
		public void UnpackBits(int start, int end, int bitsAllocated, bool isSigned, int bitsStored, int highBit)
		{
			this.ResetIfEmpty();
			this.SetStartIndex(start);
			this.SetEndIndex(end);
			this.firstEntry = 0;
			this.lastEntry = this.GetEndIndex();

			if (bitsStored == bitsAllocated && !isSigned)
				return;

			this.LoadRange((ushort[])null, this.GetStartIndex(), this.GetEndIndex(), false);
			// leftShift moves highBit to bit 31, mask keeps the top bitsStored bits, and
			// rightShift brings them back down. E.g. 12 stored bits with highBit 11 turn unsigned
			// 0x1234 into 0x234.
			int rightShift = 32 - bitsStored;
			int mask = ((1 << bitsStored) - 1) << rightShift;
			int leftShift = 32 - highBit - 1;

			if (!isSigned)
			{
				for (uint n = 0u; (long)n <= this.GetEndIndex() - this.GetStartIndex(); n++)
					this.GetSamples()[(int)n] = (int)((uint)((((long)n + this.GetStartIndex()) << leftShift) & mask) >> rightShift);

				this.firstEntry = 0;
				this.lastEntry = (1 << (highBit + 1)) - 1;
			}
			else
			{
				// The int right shift is arithmetic and sign-extends, e.g. 12 bits with highBit 11
				// turn 0x800 into -2048.
				for (int n = this.GetStartIndex(); n <= this.GetEndIndex(); n++)
					this.GetSamples()[n - this.GetStartIndex()] = ((n << leftShift) & mask) >> rightShift;

				// Endpoints are the most negative and most positive codes, e.g. highBit 11 gives
				// 2048 and 2047.
				this.firstEntry = 1 << highBit;
				this.lastEntry = (1 << highBit) - 1;
			}
		}

		/// <summary>
		/// Loads the table's signed or unsigned array starting at table.MinValue, scanning min and
		/// max as TryLoadFromDataSet does; it always returns true.
		/// </summary>
		internal bool LoadFromLookupTable(LookupTable table)
		{
			ushort[] unsignedData = (object)table.Data as ushort[];
			short[] signedData = (object)table.Data as short[];
			bool isSigned = table.Data.GetType() == typeof(short[]);
			int count = table.Data.GetLength(0);

			this.SetStartIndex(table.MinValue);
			this.SetEndIndex(this.GetStartIndex() + count - 1);
			this.LoadRange((ushort[])null, this.GetStartIndex(), this.GetEndIndex(), isSigned);

			int min = int.MaxValue;
			int max = int.MinValue;

			if (isSigned)
			{
				for (int n = 0; n < count; n++)
				{
					this.GetSamples()[n] = (ushort)signedData[n];

					if (signedData[n] > max)
						max = signedData[n];

					if (signedData[n] < min)
						min = signedData[n];
				}
			}
			else
			{
				for (int n = 0; n < count; n++)
				{
					this.GetSamples()[n] = unsignedData[n];

					if (unsignedData[n] > max)
						max = unsignedData[n];

					if (unsignedData[n] < min)
						min = unsignedData[n];
				}
			}

			this.SetMaxValue((double)max);
			this.SetMinValue((double)min);
			this.firstEntry = 0;
			this.lastEntry = count - 1;
			return true;
		}
	}
}
