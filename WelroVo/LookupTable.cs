/*
 * Stores a lookup table as its first input value, bit count, signedness and raw data. It is built
 * either from explicit values or from a dataset's LUT descriptor and data elements. All four
 * properties have private setters and are fixed once constructed.
 */
using System;

namespace WelroVo
{
    public class LookupTable
    {
        private int _minValue;
        public int MinValue
        {
            get
            {
                return _minValue;
            }
            private set
            {
                _minValue = value;
            }
        }

        private int _bits;
        public int Bits
        {
            get
            {
                return _bits;
            }
            private set
            {
                _bits = value;
            }
        }

        private System.Array _data;
        public System.Array Data
        {
            get
            {
                return _data;
            }
            private set
            {
                _data = value;
            }
        }

        private bool _isSigned;
        public bool SignedInput
        {
            get
            {
                return _isSigned;
            }
            private set
            {
                _isSigned = value;
            }
        }

        public LookupTable(int MinValue, int Bits, bool SignedInput, System.Array Data)
        {
            this.Bits = Bits;
            this.MinValue = MinValue;
            this.Data = Data;
            this.SignedInput = SignedInput;
        }

        internal LookupTable(DicomDataSet dataset)
        {
            var v = dataset[Enums.Keyword.LUTDescriptor];
            var da = v.ReadUInt16Array();
            // Only descriptor entries 1 and 2 are used, and entry 2 gives Bits.
            Bits = da[2];
            // Data ends up null when the LUTData value is not an Array.
            Data = dataset[Enums.Keyword.LUTData].Value as Array;

            // The first value is reread as signed when the descriptor's VR is SS or the value
            // exceeds 32768. For example, 65535 becomes -1, while 32768 itself stays unsigned.
            if (v.VR == "SS" || da[1] > short.MaxValue + 1)
            {
                MinValue = (short)da[1];
                SignedInput = true;
            }
            else
            {
                MinValue = da[1];
            }
        }
    }
}
