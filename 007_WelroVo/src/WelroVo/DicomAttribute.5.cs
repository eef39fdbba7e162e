/*
 * Reads and writes one attribute's raw value bytes in several ways: as fixed-width floats or
 * doubles, as integers parsed from string values, or as decoded text. Text writes go through
 * NormalizeValue, optional validation and character-set encoding, and then SetBytes, which pads
 * the stored buffer to an even length. The SetElement overloads reset the attribute, assign its
 * tag and look up its VR. Group 32736, element 16 is handled apart from the others: its data is
 * held by a PixelDataReader in pixels instead of ValueBytes.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        private const ushort VrCodeCS = 0x4353;
        private const ushort VrCodeDS = 0x4453;
        private const ushort VrCodeIS = 0x4953;
        private const ushort VrCodeUI = 0x5549;

        internal float[] GetFloatValues()
        {
            // The count is the byte length divided by 4, so leftover bytes are dropped: 10 bytes
            // give 2 floats.
            float[] values = DicomUtilities.CreateFloatArray(ValueBytes.Length / 4);

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = GetFloatAt(i);
            }

            return values;
        }

        internal float GetFloatAt(int index)
        {
            if (ValueBytes == null || ValueBytes.Length < 4)
                return 0;
            // The value is read in the platform's byte order, starting at byte index * 4.
            return BitConverter.ToSingle(ValueBytes, index * 4);
        }

        internal float GetFirstFloat()
        {
            return GetFloatAt(0);
        }

        internal double[] GetDoubleValues()
        {
            // The count is the byte length divided by 8, so 20 bytes give 2 doubles and the last 4
            // bytes are ignored.
            double[] values = new double[ValueBytes.Length / 8];

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = GetDoubleAt(i);
            }

            return values;
        }

        internal double GetDoubleAt(int index)
        {
            if (ValueBytes == null || ValueBytes.Length < 8)
                return 0;
            return BitConverter.ToDouble(ValueBytes, index * 8);
        }

        internal double GetFirstDouble()
        {
            return GetDoubleAt(0);
        }

        internal int[] GetIntValues()
        {
            // Value is expected to hold a string array, and each entry is parsed as a decimal
            // integer.
            string[] texts = Value as string[];
            int[] array = new int[texts.Length];

            for (int i = 0; i < array.Length; i++)
            {
                array[i] = int.Parse(texts[i]);
            }

            return array;
        }

        internal string GetStringValue(DicomDataSet dataSet)
        {
            if (ValueBytes == null)
                return "";

            bool numeric = VRType.isNumericString;

            // The cached decodedValue is used only when decoding against this attribute's own data
            // set, no data set, or a numeric-string VR. Any other data set is decoded fresh every
            // time and never cached.
            if (dataSet == null || dataSet == DataSet || numeric)
            {
                // Outside group 40 and numeric VRs, the text is decoded again on every call, so
                // the cache only saves work for those cases.
                if (decodedValue == null || !(Group == 40 || numeric))
                    decodedValue = DicomCharacterSets.DecodeText(dataSet, VRType, ValueBytes).TrimEnd(PaddingChars);

                return decodedValue;
            }

            return DicomCharacterSets.DecodeText(dataSet, VRType, ValueBytes).TrimEnd(PaddingChars);
        }

        private void SetElement(ushort group, ushort element, DicomDataSet dataSet, PixelDataReader pixelData)
        {
            Reset(dataSet);
            Group2 = group;
            Element2 = element;
            VRType = CDataDict.FindVR(group, element, dataSet);

            // The overload that takes a pixelData argument attaches that reader and marks the
            // attribute non-empty.
            if (group == 32736 && element == 16)
            {
                pixels = pixelData;
                IsEmpty = false;
            }
        }

        private void SetKeywordElement(Keyword keyword, DicomDataSet dataSet, PixelDataReader pixelData)
        {
            SetElement(DicomUtilities.GetTagGroup(keyword), DicomUtilities.GetTagElement(keyword), dataSet, pixelData);
        }

        private void SetElement(ushort group, ushort element, DicomDataSet dataSet)
        {
            Reset(dataSet);
            Group2 = group;
            Element2 = element;
            VRType = CDataDict.FindVR(group, element, dataSet);

            if (group == 32736 && element == 16)
            {
                // This overload leaves the pixel tag with no reader, but still marks it non-empty.
                pixels = null;
                IsEmpty = false;
            }
        }

        private void SetKeywordElement(Keyword keyword, DicomDataSet dataSet)
        {
            SetElement(DicomUtilities.GetTagGroup(keyword), DicomUtilities.GetTagElement(keyword), dataSet);
        }

        internal void SetUnsigned(uint value)
        {
            // Stores the four bytes of the uint in the platform's byte order.
            SetBytes(BitConverter.GetBytes(value), false);
        }

        internal void SetBytes(byte[] value, bool owned)
        {
            if (Group2 == 32736 && Element2 == 16)
            {
                // Pixel bytes are wrapped in a reader as implicit VR little endian. The owned flag
                // is passed on, and ValueBytes is left unchanged.
                pixels = PixelDataReader.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, DataSet, owned);
                return;
            }

            int length = value.Length;
            // Rounds the length up to an even number: 5 becomes 6, and 6 stays 6.
            ValueBytes = DicomUtilities.CreateByteArray(length + 1 & -2);

            if (DataLength != length)
            {
                // When the buffer is one byte longer than the input, the last byte is filled with
                // 0 for UI and with a space for other VRs. The copy on the next step does not
                // reach that byte.
                if (VRType == VrCodeUI)
                    ValueBytes[DataLength - 1] = 0;
                else
                    ValueBytes[DataLength - 1] = (byte)' ';
            }

            value.CopyTo(ValueBytes, 0);
        }

        private string NormalizeValue(string value)
        {
            if (VRType == VrCodeCS)
                value = value.ToUpper();

            // DS and IS values lose their padding characters at both ends, while CS values are
            // converted to upper case.
            if (VRType == VrCodeDS || VRType == VrCodeIS)
                value = value.Trim(PaddingChars);

            return value;
        }

        private void ValidateValue(string value, bool validate)
        {
            value = NormalizeValue(value);

            // Validation runs on the normalized text, so upper-casing and trimming happen before
            // the check.
            if (validate)
                Validate(value, DataSet.ValidationTypes);

            byte[] encoded = DicomCharacterSets.EncodeText(DataSet, VRType, value);
            SetBytes(encoded, false);
        }
    }
}
