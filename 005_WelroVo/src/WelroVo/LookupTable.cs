/*
 * Holds a lookup table's first mapped input, bit count, data array and signedness, built either
 * from explicit values or from a data set's LUT descriptor and data attributes.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{
    public class LookupTable
    {
        private readonly int min_value;
        private readonly int bits;
        private readonly Array data;
        private readonly bool signed_input;

        public LookupTable(int MinValue, int Bits, bool SignedInput, Array Data)
        {
            bits = Bits;
            min_value = MinValue;
            data = Data;
            signed_input = SignedInput;
        }

        internal LookupTable(DicomDataSet dataSet)
        {
            DicomAttribute descriptor = dataSet[Keyword.LUTDescriptor];
            ushort[] values = descriptor.AsUInt16Array();
            bits = values[2];
            data = dataSet[Keyword.LUTData].Value as Array;

            // The first mapped value is read as signed 16-bit when the VR is SS or it exceeds
            // 32768, so 65535 becomes -1; signed_input stays false on this path.
            if (descriptor.VR == "SS" | values[1] > 32768)
            {
                min_value = (short)values[1];
                return;
            }

            min_value = values[1];
        }

        public int MinValue => min_value;

        public int Bits => bits;

        public Array Data => data;

        public bool SignedInput => signed_input;
    }
}
