/*
 * Converts an attribute's raw bytes or stored values into floats, doubles, integers or trimmed
 * text, and writes new values back as bytes. Typed getters read RawBytes directly. Text goes
 * through DicomCharacterSets, with the decoded string cached in cachedText. On the write path,
 * SetValue normalizes the string, optionally validates it, encodes it with the parent data set's
 * character set and hands the bytes to SetBytes. ValidateValue applies the parent data set's
 * ValidationTypes and reports every problem it finds to a collector, recursing into range halves
 * and '='-separated components.
 */
using System;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// RawBytes must be non-null here. The float count uses integer division, so trailing bytes
        /// that don't fill a whole float are dropped; 10 bytes give 2 floats.
        /// </summary>
        internal float[] ToFloatArray()
        {
            float[] numArray = ImageUtilities.NewFloatArray((long) (this.RawBytes.Length / 4));
            int index = 0;
            while (index < numArray.Length)
            {
                numArray[index] = this.GetFloat(index);
                ++index;
            }
            return numArray;
        }

        /// <summary>
        /// Reads four bytes at index * 4 in the machine's byte order. It returns 0 when there are
        /// no bytes or fewer than four, rather than throwing.
        /// </summary>
        internal float GetFloat(int index)
        {
            if (this.RawBytes != null && this.RawBytes.Length >= 4)
                return BitConverter.ToSingle(this.RawBytes, index * 4);
            return 0f;
        }

        internal float GetFirstFloat()
        {
            return this.GetFloat(0);
        }

        /// <summary>
        /// RawBytes must be non-null. Whole doubles only: 20 bytes give 2 values and the last 4
        /// bytes are ignored.
        /// </summary>
        internal double[] ToDoubleArray()
        {
            double[] numArray = new double[this.RawBytes.Length / 8];
            int index = 0;
            while (index < numArray.Length)
            {
                numArray[index] = this.GetDouble(index);
                ++index;
            }
            return numArray;
        }

        /// <summary>
        /// Reads eight bytes at index * 8 and falls back to 0 when RawBytes is null or shorter than
        /// eight bytes.
        /// </summary>
        internal double GetDouble(int index)
        {
            if (this.RawBytes != null && this.RawBytes.Length >= 8)
                return BitConverter.ToDouble(this.RawBytes, index * 8);
            return 0d;
        }

        internal double GetFirstDouble()
        {
            return this.GetDouble(0);
        }

        /// <summary>
        /// Value must be a string array, or the cast yields null and Length throws. Each entry is
        /// parsed with int.Parse, which throws on text that isn't an integer.
        /// </summary>
        internal int[] ToIntArray()
        {
            string[] strArray = this.Value as string[];
            int[] numArray = new int[strArray.Length];
            int index = 0;
            while (index < strArray.Length)
            {
                numArray[index] = int.Parse(strArray[index]);
                ++index;
            }
            return numArray;
        }

        /// <summary>
        /// A missing RawBytes gives an empty string. A data set that is non-null and not the parent
        /// can carry a different character set. For non-numeric VRs the text is then decoded fresh
        /// and not cached, so the cache keeps the parent's decoding.
        /// </summary>
        internal string GetTrimmedString(DicomDataSet dataSet)
        {
            if (this.RawBytes == null)
                return "";
            bool isNumeric = this.ValueRepresentation.isNumericString;
            bool sameDataSet = dataSet == null || (object) dataSet == (object) this.ParentDataSet;
            if (!(sameDataSet | isNumeric))
                return DicomCharacterSets.DecodeText(dataSet, this.ValueRepresentation, this.RawBytes).TrimEnd(DicomAttribute.PaddingTrimChars);
            // The cache is reused only for numeric-string VRs or Group 40. Every other attribute
            // is decoded again on each call and the cache is overwritten.
            if (this.cachedText == null || (this.Group != 40 && !isNumeric))
                this.cachedText = DicomCharacterSets.DecodeText(dataSet, this.ValueRepresentation, this.RawBytes).TrimEnd(DicomAttribute.PaddingTrimChars);
            return this.cachedText;
        }

        /// <summary>
        /// Reset clears the attribute for the data set before the tag and VR are assigned. FindVR
        /// receives the data set so the VR lookup can depend on it.
        /// </summary>
        private void SetElement(ushort group, ushort element, DicomDataSet dataSet, PixelDataDecoder pixelData)
        {
            this.Reset(dataSet);
            this.GroupNumber = group;
            this.ElementNumber = element;
            this.ValueRepresentation = CDataDict.FindVR(group, element, dataSet);
            // Only the tag (32736,16) takes the supplied decoder, and it is marked as having a
            // value even when the decoder is null.
            if (group == (ushort) 32736 && element == (ushort) 16)
            {
                this.pixels = pixelData;
                this.HasNoValue = false;
            }
        }

        /// <summary>
        /// Maps the keyword to its group and element, then reuses the numeric overload.
        /// </summary>
        private void SetElement(WelroVo.Enums.Keyword keyword, DicomDataSet dataSet, PixelDataDecoder pixelData)
        {
            this.SetElement(ImageUtilities.GetGroup(keyword), ImageUtilities.GetElement(keyword), dataSet, pixelData);
        }

        /// <summary>
        /// Same as the decoder overload, but the (32736,16) tag is left with a null decoder while
        /// still marked as having a value.
        /// </summary>
        private void SetElement(ushort group, ushort element, DicomDataSet dataSet)
        {
            this.Reset(dataSet);
            this.GroupNumber = group;
            this.ElementNumber = element;
            this.ValueRepresentation = CDataDict.FindVR(group, element, dataSet);
            if (group == (ushort) 32736 && element == (ushort) 16)
            {
                this.pixels = (PixelDataDecoder) null;
                this.HasNoValue = false;
            }
        }

        private void SetElement(WelroVo.Enums.Keyword keyword, DicomDataSet dataSet)
        {
            this.SetElement(ImageUtilities.GetGroup(keyword), ImageUtilities.GetElement(keyword), dataSet);
        }

        /// <summary>
        /// Stores the four bytes in machine order. The copy flag is false because the array is
        /// freshly made.
        /// </summary>
        internal void SetUInt32(uint value)
        {
            this.SetBytes(BitConverter.GetBytes(value), false);
        }

        /// <summary>
        /// For tag (32736,16) the bytes become a decoder built with the implicit VR little endian
        /// syntax, and copy is passed through. RawBytes is not touched in that case. For every
        /// other tag the copy flag is ignored.
        /// </summary>
        internal void SetBytes(byte[] bytes, bool copy)
        {
            if (this.GroupNumber == (ushort) 32736 && this.ElementNumber == (ushort) 16)
            {
                this.pixels = PixelDataDecoder.Create((object) bytes, (string) DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this.ParentDataSet, copy);
                return;
            }
            // Rounds the buffer up to an even length: 5 bytes give 6, and 4 stay 4.
            this.RawBytes = ImageUtilities.NewByteArray((long) (bytes.Length + 1 & -2));
            // When ByteLength differs from the input length, the byte at ByteLength - 1 is preset
            // as a pad. It is 0 for VR code 21833 and 32 otherwise. The copy that follows
            // overwrites only the input's range, so only a trailing pad byte keeps this value.
            if ((long) this.ByteLength != (long) bytes.Length)
            {
                byte[] data = this.RawBytes;
                uint lastIndex = this.ByteLength - 1U;
                int padding = this.ValueRepresentation != (ushort) 21833 ? 32 : 0;
                data[(int) lastIndex] = (byte) padding;
            }
            bytes.CopyTo((Array) this.RawBytes, 0);
        }

        /// <summary>
        /// Upper-cases values of VR 17235 and trims padding characters from both ends for VRs 17491
        /// and 18771. Other VRs pass through unchanged.
        /// </summary>
        private string NormalizeValue(string value)
        {
            if (this.ValueRepresentation == (ushort) 17235)
                value = value.ToUpper();
            if (this.ValueRepresentation == (ushort) 17491 || this.ValueRepresentation == (ushort) 18771)
                value = value.Trim(DicomAttribute.PaddingTrimChars);
            return value;
        }

        /// <summary>
        /// Normalization runs first, so validation and encoding both see the upper-cased or trimmed
        /// string. ParentDataSet must be set, since its validation types and character set are
        /// used.
        /// </summary>
        private void SetValue(string value, bool validate)
        {
            value = this.NormalizeValue(value);
            if (validate)
                this.Validate(value, this.ParentDataSet.ValidationTypes);
            this.SetBytes(DicomCharacterSets.EncodeText(this.ParentDataSet, this.ValueRepresentation, value), false);
        }

        /// <summary>
        /// Builds a throwaway data set with basic and character-set validation and adds the value
        /// to it. Its only effect is whatever checks Add performs; the data set is then discarded.
        /// </summary>
        internal static void ValidateAndAdd(object value, WelroVo.Enums.Keyword keyword)
        {
            new DicomDataSet()
            {
                ValidationTypes = ValidationTypes.Basic | ValidationTypes.CharacterSet
            }.Add(keyword, value);
        }

        internal void ValidateValue(ValidationErrorCollector collector, string value, Stack<ItemLocation> location, int position)
        {
            // Null or empty values are accepted without any check.
            if (string.IsNullOrEmpty(value))
                return;
            // When character-set validation is on and the validation data set has an empty
            // SpecificCharacterSet, a value matching CharacterPattern is logged and reported with
            // code 478.
            if (this.ParentDataSet.HasValidationType(ValidationTypes.CharacterSet)
                && this.ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == ""
                && DicomAttribute.CharacterPattern.IsMatch(value))
            {
                string detail = "[" + this.GroupNumber.ToString("X4") + "," + this.ElementNumber.ToString("X4") + "]. Value:  " + value;
                Logger.LogHexText((Loggable) null, Phase.First, LogLevel.L_ERROR, "Faulty Attribute:", detail);
                collector.Report(new DicomValidationException(478, "Faulty Attribute:", detail, this, location, position));
            }
            // In query mode, values of these three VRs split on '-'. For example "A-B" validates
            // "A" at position 1 and "B" at position 2, then returns, so the whole string skips the
            // later checks. Any other part count falls through and validates the whole string.
            if (this.ParentDataSet.HasValidationType(ValidationTypes.ForQuery)
                && (this.ValueRepresentation == (ushort) 17473 || this.ValueRepresentation == (ushort) 21581 || this.ValueRepresentation == (ushort) 17492))
            {
                string[] range = value.Split(new char[1]
                {
                    '-'
                });
                if (range.Length == 2)
                {
                    this.ValidateValue(collector, range[0], location, 1);
                    this.ValidateValue(collector, range[1], location, 2);
                    return;
                }
            }
            // The length is compared against the VR's MaxLength; an overlong value is reported
            // with code 518 along with the VR and its limit, and checking continues.
            if ((long) value.Length > (long) this.ValueRepresentation.MaxLength)
                collector.Report(new DicomValidationException(518, string.Format("Offending Attribute: [{0:X4}, {1:X4}]. Value:  {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this.ValueRepresentation.ToString(), this.ValueRepresentation.MaxLength.ToString(), this, location, position));
            // Each VR has its own format list and error codes. VR 17473 reports 464 on a parse
            // failure and 451 when outside ValidDateMin..ValidDateMax. VR 17492 reports 452 and
            // 448. VR 21581 only reports 463 on a parse failure.
            if (this.ParentDataSet.HasValidationType(ValidationTypes.DateRange))
            {
                ushort vrCode = (ushort) this.ValueRepresentation;
                DateTime parsed;
                if (vrCode == (ushort) 17473)
                {
                    if (DateTime.TryParseExact(value, DicomAttribute.DateFormats2, (IFormatProvider) System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out parsed))
                    {
                        if (parsed < DicomGlobal.ValidDateMin || parsed > DicomGlobal.ValidDateMax)
                            collector.Report(new DicomValidationException(451, string.Format("Offending Attribute: [{0:x4},{1:x4}].Value: {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this, location, position));
                    }
                    else
                        collector.Report(new DicomValidationException(464, string.Format("Offending Attribute: [{0:x4},{1:x4}].Value: {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this, location, position));
                }
                else if (vrCode == (ushort) 17492)
                {
                    if (DateTime.TryParseExact(value, DicomAttribute.DateFormats, (IFormatProvider) System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out parsed))
                    {
                        if (parsed < DicomGlobal.ValidDateMin || parsed > DicomGlobal.ValidDateMax)
                            collector.Report(new DicomValidationException(448, string.Format("Offending Attribute: [{0:x4},{1:x4}].Value: {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this, location, position));
                    }
                    else
                        collector.Report(new DicomValidationException(452, string.Format("Offending Attribute: [{0:x4},{1:x4}].Value: {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this, location, position));
                }
                else if (vrCode == (ushort) 21581)
                {
                    if (!DateTime.TryParseExact(value, DicomAttribute.DateTimeFormats, (IFormatProvider) System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out parsed))
                        collector.Report(new DicomValidationException(463, string.Format("Offending Attribute: [{0:x4},{1:x4}].Value: {2}", (object) this.GroupNumber, (object) this.ElementNumber, (object) value), this, location, position));
                }
            }
            // The VR's validator may depend on the parent data set. A null validator ends
            // checking.
            CVRType.Validator validator = this.ValueRepresentation.RegEx(this.ParentDataSet);
            if (validator == null)
                return;
            // A value fails when it misses GoodRegex or matches BadRegex; either regex may be
            // absent and is then skipped.
            if ((validator.GoodRegex != null && !validator.GoodRegex.IsMatch(value)) || (validator.BadRegex != null && validator.BadRegex.IsMatch(value)))
            {
                Logger.LogHexText((Loggable) null, Phase.First, LogLevel.L_ERROR, "Faulty Attribute:", value);
                collector.Report(new DicomValidationException(validator.error, "Faulty Attribute: [" + this.GroupNumber.ToString("X4") + "," + this.ElementNumber.ToString("X4") + "]. Value:  " + value, this, location, position));
            }
            // Recursion is opt-in per validator, and a value without '=' stops here.
            if (!validator.Recurse)
                return;
            string[] components = value.Split(new char[1]
            {
                '='
            });
            if (components.Length <= 1)
                return;
            int index = 0;
            // The loop runs while position is below the component count, advancing index and
            // position together. Each recursive call is given position + 1.
            while (position < components.Length)
            {
                this.ValidateValue(collector, components[index], location, position + 1);
                ++index;
                ++position;
            }
        }

        /// <summary>
        /// Starts with a new collector constructed with true and the given validation types, plus
        /// an empty location stack, and validates a single value.
        /// </summary>
        internal void Validate(string value, ValidationTypes validationTypes)
        {
            this.ValidateValue(new ValidationErrorCollector(true, validationTypes), value, new Stack<ItemLocation>());
        }
    }
}
