/*
 * Holds a lookup table: the first mapped input value, the bit count, the entry array and a
 * signed-input flag. The dataset constructor takes the first value and the bit count from
 * LUTDescriptor and takes the entries from LUTData.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{
	public class LookupTable
	{
		private readonly int minValue;
		
		private readonly int bits;
		
		private readonly Array data;
		
		private readonly bool signedInput;
		
		public int MinValue
		{
			get
			{
				return minValue;
			}
		}
		
		public int Bits
		{
			get
			{
				return bits;
			}
		}
		
		public Array Data
		{
			get
			{
				return data;
			}
		}
		
		public bool SignedInput
		{
			get
			{
				return signedInput;
			}
		}
		
		public LookupTable(int MinValue, int Bits, bool SignedInput, Array Data)
		{
			bits = Bits;
			minValue = MinValue;
			data = Data;
			signedInput = SignedInput;
		}
		
		internal LookupTable(DicomDataSet dataSet)
		{
			DicomAttribute dicomAttribute = dataSet[Keyword.LUTDescriptor];
			ushort[] array = dicomAttribute.GetUInt16Array();
			bits = array[2];
			data = dataSet[Keyword.LUTData].Value as Array;
			// An SS descriptor, or a value above 32768, is read as signed; for example, 65436
			// becomes -100, while exactly 32768 stays positive.
			if (dicomAttribute.VR == "SS" || array[1] > 32768)
			{
				minValue = (short)array[1];
			}
			else
			{
				minValue = array[1];
			}
		}
	}
}
