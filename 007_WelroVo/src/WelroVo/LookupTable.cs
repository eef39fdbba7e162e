/*
 * Holds lookup table entries together with the first input value they map, the bits per entry and
 * whether input is signed. One constructor takes these values directly; the internal one reads
 * them from a dataset's LUT descriptor and LUT data, leaving SignedInput false.
 */
using WelroVo.Enums;
using System;

namespace WelroVo {
    /// <summary>Class that encapsulates actual values in the Look-up tables.</summary>
    public class LookupTable {
        private readonly int minimumValue;
        private readonly int bits;
        private readonly Array lutData;
        private readonly bool signedInput;

       public LookupTable(int MinValue, int Bits, bool SignedInput, System.Array Data) {
            this.bits = Bits;
            this.minimumValue = MinValue;
            this.lutData = Data;
            this.signedInput = SignedInput;
        }

        internal LookupTable(DicomDataSet dataSet) {
            DicomAttribute lutDescriptor = dataSet[Keyword.LUTDescriptor];
            // Only elements 1 and 2 are used; the entry count in element 0 is not stored.
            ushort[] ldvals = lutDescriptor.GetUInt16Array();
            // 3 element ushort array with lut length, first pixel values, number of bits for each entry
            this.bits = ldvals[2];
            this.lutData = dataSet[Keyword.LUTData].Value as Array;
            // The first mapped value is reinterpreted as a signed 16-bit number when the VR is SS
            // or it exceeds 32768, so 65535 becomes -1.
            if (lutDescriptor.VR == "SS" || ldvals[1] > 32768) {
                this.minimumValue = (short)ldvals[1];
            } else {
                this.minimumValue = ldvals[1];
            }
        }

        public int MinValue {
            get { return minimumValue; }
        }

        public int Bits {
            get { return bits; }
        }

        public Array Data {
            get { return this.lutData; }
        }

        public bool SignedInput {
            get { return signedInput; }
        }
    }
}
