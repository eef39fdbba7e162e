/*
 * Reads, stores and validates the value bytes of a DicomAttribute. Numeric getters reinterpret
 * RawData2 as packed floats or doubles, and FormatValue decodes it as text through TextEncoding
 * and caches the result. Every constructor first runs Initialize or InitializeWithPixels, which
 * reset the attribute against its data set and resolve Reader through TagDictionary. Constructors
 * given a value then store it through SetRawBytes, SetStringValue or SequenceItems, and for one
 * group/element pair SetRawBytes fills pixels instead of RawData2. Validation enters at
 * ValidateItems, which splits a value into items by Reader kind and passes each to ValidateItem,
 * which reports failures to a ValidationCollector.
 */
using System;
using System.Collections.Generic;
using WelroVo.Enums;

namespace WelroVo
{

    /// <summary>
    /// Represents a DICOM attribute (i.e. a data element of the format group,element pair).
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Reads the float stored at byte offset index * 4, so index 2 reads bytes 8 to 11; data
        /// shorter than one float yields 0.
        /// </summary>
        internal float GetSingle(int index)
        {
            if (RawData2 == null || RawData2.Length < 4)
            {
                return 0f;
            }

            return BitConverter.ToSingle(RawData2, index * 4);
        }

        internal float GetFirstSingle()
        {
            return GetSingle(0);
        }

        /// <summary>
        /// The count is the whole number of 8-byte values in RawData2, so 20 bytes give two doubles
        /// and the trailing 4 bytes are ignored; null data gives an empty array.
        /// </summary>
        internal double[] GetDoubles()
        {
            int count = RawData2 == null ? 0 : RawData2.Length / 8;
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = GetDouble(i);
            }

            return values;
        }

        internal double GetDouble(int index)
        {
            if (RawData2 == null || RawData2.Length < 8)
            {
                return 0d;
            }

            return BitConverter.ToDouble(RawData2, index * 8);
        }

        internal double GetFirstDouble()
        {
            return GetDouble(0);
        }

        /// <summary>
        /// Passing parentDataSet sends FormatValue down its caching path rather than the path for a
        /// different data set.
        /// </summary>
        internal string String
        {
            get
            {
                return FormatValue(parentDataSet);
            }
        }

        /// <summary>
        /// Each string of the multi-valued Value is parsed with int.Parse in order, so a
        /// non-numeric entry throws FormatException.
        /// </summary>
        internal int[] GetIntegers()
        {
            string[] values = Value as string[];
            int[] result = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = int.Parse(values[i]);
            }

            return result;
        }

        /// <summary>
        /// Returns the decoded text with UnwantedCharsRegex matches removed; a data set other than
        /// the parent decodes fresh without touching cachedValue.
        /// </summary>
        internal string FormatValue(DicomDataSet dataSet)
        {
            if (RawData2 == null)
            {
                return "";
            }

            if (dataSet != null && !ReferenceEquals(dataSet, parentDataSet))
            {
                string text = TextEncoding.Decode(dataSet, Reader, RawData2);
                return UnwantedCharsRegex.Replace(text, "");
            }

            // The cached text is reused only when Group is 40; for any other group the value is
            // decoded again and the cache overwritten.
            if (cachedValue != null && Group == 40)
            {
                return cachedValue;
            }

            string decoded = TextEncoding.Decode(dataSet, Reader, RawData2);
            cachedValue = UnwantedCharsRegex.Replace(decoded, "");
            return cachedValue;
        }

        internal uint ValueLength
        {
            get
            {
                if (RawData2 == null)
                {
                    return 0u;
                }

                return (uint)RawData2.Length;
            }
        }

        /// <summary>
        /// Same as Initialize, except that for the group/element pair tested below pixels takes the
        /// supplied source instead of null.
        /// </summary>
        private void InitializeWithPixels(ushort group, ushort element, DicomDataSet dataSet, AttributeValueFactory pixelSource)
        {
            Reset(dataSet);
            Group2 = group;
            Element2 = element;
            Reader = TagDictionary.ResolveEntry(group, element, dataSet);
            if (group == 32736 && element == 16)
            {
                pixels = pixelSource;
                isEmpty = false;
            }
        }

        private void InitializeKeywordWithPixels(WelroVo.Enums.Keyword keyword, DicomDataSet dataSet, AttributeValueFactory pixelSource)
        {
            InitializeWithPixels(DicomTagUtil.GetGroup(keyword), DicomTagUtil.GetElement(keyword), dataSet, pixelSource);
        }

        private void Initialize(ushort group, ushort element, DicomDataSet dataSet)
        {
            Reset(dataSet);
            Group2 = group;
            Element2 = element;
            Reader = TagDictionary.ResolveEntry(group, element, dataSet);
            if (group == 32736 && element == 16)
            {
                pixels = null;
                isEmpty = false;
            }
        }

        private void InitializeKeyword(WelroVo.Enums.Keyword keyword, DicomDataSet dataSet)
        {
            Initialize(DicomTagUtil.GetGroup(keyword), DicomTagUtil.GetElement(keyword), dataSet);
        }

        internal void SetUnsignedLong(uint value)
        {
            SetRawBytes(BitConverter.GetBytes(value), false);
        }

        /// <summary>
        /// For the special group/element pair the bytes become the pixels source, read as
        /// ImplicitVRLittleEndian, and RawData2 is left untouched.
        /// </summary>
        internal void SetRawBytes(byte[] value, bool validate)
        {
            if (Group2 == 32736 && Element2 == 16)
            {
                pixels = AttributeValueFactory.CreateFromSource(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, parentDataSet, validate);
                return;
            }

            int length = value.Length;
            // Rounds the length up to the next even number: 5 becomes 6 and 4 stays 4.
            int paddedLength = length + 1 & -2;
            RawData2 = DicomTagUtil.AllocateBytes(paddedLength);
            // ValueLength now reports the padded length, so this branch runs only for odd input,
            // where the last byte gets a pad value: 0 for one Reader code, 32 for all others.
            if (ValueLength != length)
            {
                byte padding = (byte)(Reader == 21833 ? 0 : 32);
                RawData2[ValueLength - 1] = padding;
            }

            // The copy fills only the first length bytes, so the pad byte written above at the end
            // survives.
            value.CopyTo(RawData2, 0);
        }

        /// <summary>
        /// Upper-cases the text for one Reader code and trims paddingChars for two others; every
        /// other Reader passes through unchanged.
        /// </summary>
        private string NormalizeValue(string value)
        {
            if (Reader == 17235)
            {
                value = value.ToUpper();
            }

            if (Reader == 17491 || Reader == 18771)
            {
                value = value.Trim(paddingChars);
            }

            return value;
        }

        private void SetStringValue(string value, bool validate)
        {
            // Normalizing first means validation and encoding both see the upper-cased or trimmed
            // text.
            value = NormalizeValue(value);
            if (validate)
            {
                ValidateValue(value, parentDataSet.ValidationTypes);
            }

            // Validation already ran here when requested, so SetRawBytes is called with false.
            SetRawBytes(TextEncoding.GetBytes2(parentDataSet, Reader, value), false);
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet)
        {
            this.Initialize(group, element, dataSet);
        }

        internal DicomAttribute(DicomDataSet dataSet, AttributeValueFactory pixelSource)
        {
            this.InitializeKeywordWithPixels(WelroVo.Enums.Keyword.PixelData, dataSet, pixelSource);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet, AttributeValueFactory pixelSource)
        {
            this.InitializeWithPixels(group, element, dataSet, pixelSource);
        }

        /// <summary>
        /// Of the value constructors, only this string one validates its value, using the parent
        /// data set's ValidationTypes.
        /// </summary>
        internal DicomAttribute(WelroVo.Enums.Keyword keyword, string value, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            SetStringValue(value, true);
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, ushort value, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            this.SetRawBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, uint value, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            this.SetRawBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(ushort group, ushort element, byte[] value, DicomDataSet dataSet)
        {
            this.Initialize(group, element, dataSet);
            this.SetRawBytes(value, false);
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, byte[] value, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            this.SetRawBytes(value, false);
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, IEnumerable<DicomDataSet> items, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            this.SequenceItems = items;
        }

        internal DicomAttribute(WelroVo.Enums.Keyword keyword, ushort[] value, DicomDataSet dataSet)
        {
            this.InitializeKeyword(keyword, dataSet);
            this.SetRawBytes(DicomTagUtil.ToByteArray(value), false);
        }

        /// <summary>
        /// The new data set is local and is not kept after the call; it adds the value with Basic
        /// and CharacterSet validation enabled.
        /// </summary>
        internal static void AddToNewDataSet(object value, WelroVo.Enums.Keyword keyword)
        {
            DicomDataSet dataSet = new DicomDataSet();
            dataSet.ValidationTypes = ValidationTypes.Basic | ValidationTypes.CharacterSet;
            dataSet.Add(keyword, value);
        }

        /// <summary>
        /// Checks one item and reports each failed check to the collector; index is the item's
        /// position, 0 for a whole textual value.
        /// </summary>
        internal void ValidateItem(ValidationCollector collector, string value, Stack<ItemLocation> location, int index)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // Applies only when character-set validation is on and SpecificCharacterSet formats as
            // empty text.
            if (parentDataSet.HasValidationType(ValidationTypes.CharacterSet)
                && parentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == ""
                && ValueRegex.IsMatch(value))
            {
                string details = "[" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value;
                DicomLogger.LogHexChars(null, DirectoryKind.None, LogLevel.L_ERROR, "Faulty Attribute:", details);
                collector.Report(new DicomValidationException(478, "Faulty Attribute:", details, this, location, index));
            }

            // In query validation these three Reader codes allow a range: "A-B" validates "A" as
            // item 1 and "B" as item 2 and skips the whole-value checks below, while "A-B-C" falls
            // through and is checked whole.
            if (parentDataSet.HasValidationType(ValidationTypes.ForQuery)
                && (Reader == 17473 || Reader == 21581 || Reader == 17492))
            {
                string[] range = value.Split(new char[] { '-' });
                if (range.Length == 2)
                {
                    ValidateItem(collector, range[0], location, 1);
                    ValidateItem(collector, range[1], location, 2);
                    return;
                }
            }

            // The length limit comes from Reader, independent of the rule resolved below.
            if (value.Length > Reader.MaxLength())
            {
                string message = "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value;
                uint maxLength = Reader.MaxLength();
                collector.Report(new DicomValidationException(518, message, Reader.ToString(), maxLength.ToString(), this, location, index));
            }

            // Without a rule for this Reader and data set, the length check above is the last one
            // made.
            DicomVR.ValueRule rule = Reader.ResolveRule(parentDataSet);
            if (rule == null)
            {
                return;
            }

            // A value fails when it misses ValuePattern or matches AltPattern; either pattern may
            // be absent.
            if ((rule.ValuePattern != null && !rule.ValuePattern.IsMatch(value))
                || (rule.AltPattern != null && rule.AltPattern.IsMatch(value)))
            {
                DicomLogger.LogHexChars(null, DirectoryKind.None, LogLevel.L_ERROR, "Faulty Attribute:", value);
                collector.Report(new DicomValidationException(rule.MaxLength, "Faulty Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, location, index));
            }

            // The '=' splitting below runs only for rules marked IsRequired.
            if (!rule.IsRequired)
            {
                return;
            }

            // "A=B" at index 0 re-validates "A" and "B" each at index 1; a value without '='
            // yields one part and stops here, which ends the recursion.
            string[] parts = value.Split(new char[] { '=' });
            if (parts.Length <= 1)
            {
                return;
            }

            int part = 0;
            while (part < parts.Length)
            {
                ValidateItem(collector, parts[part], location, index + 1);
                part++;
            }
        }

        /// <summary>
        /// Uses a new collector and an empty location stack, so item locations start from the top
        /// level.
        /// </summary>
        internal void ValidateValue(string value, ValidationTypes validationTypes)
        {
            ValidationCollector collector = new ValidationCollector(true, validationTypes);
            this.ValidateItems(collector, value, new Stack<ItemLocation>());
        }

        /// <summary>
        /// Picks the split by Reader kind: textual values are one item, long-length values are
        /// split on backslashes, and other values are counted from their raw bytes.
        /// </summary>
        internal void ValidateItems(ValidationCollector collector, string value, Stack<ItemLocation> location)
        {
            // A ValidationType of 0 means no validation was requested, so nothing is checked.
            if (collector.ValidationType == 0)
            {
                return;
            }

            if (value == null)
            {
                return;
            }

            if (Reader.IsTextual())
            {
                this.ValidateItem(collector, value, location, 0);
                return;
            }

            if (Reader.IsLongLength())
            {
                // "a\b\c" gives a count of 3 and validates the items at indexes 1, 2 and 3.
                string[] values = value.Split(new char[] { '\\' });
                this.Validate(collector, values.Length, value, location);
                for (int i = 0; i < values.Length; i++)
                {
                    this.ValidateItem(collector, values[i], location, i + 1);
                }

                return;
            }

            // Binary values are counted from RawData2, so empty data gives no count check.
            if (RawData2 == null || RawData2.Length == 0)
            {
                return;
            }

            bool isSigned;
            int size;
            TypeCode typeCode;
            // The element size comes from ReadValueType, so 12 bytes with size 4 give a count of
            // 3.
            this.ReadValueType(out isSigned, out size, out typeCode);
            int count = RawData2.Length / size;
            this.Validate(collector, count, value, location);
        }

        /// <summary>
        /// Unlike ValidateItems, the caller supplies the value count directly and no per-item
        /// checks run.
        /// </summary>
        internal void ValidateAtTag(int count, string value, ValidationTypes validationTypes)
        {
            ValidationCollector collector = new ValidationCollector(true, validationTypes);
            this.Validate(collector, count, value, new Stack<ItemLocation>());
        }
    }
}
