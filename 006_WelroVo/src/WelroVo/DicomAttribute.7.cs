/*
 * Reads an attribute's value in the form a caller asks for, using one index convention: -1 asks
 * for the number of values, 0 for all values, and n for the n-th value counting from one. GetValue
 * picks the data set (falling back to BasicValidationDataSet), works out the VR for it and
 * branches. String VRs are split on backslashes and may be turned into DateTime, int or double by
 * ParseValue, keeping the original text when parsing fails. Binary VRs go to the matching array or
 * element getters.
 */
using System;
using System.Globalization;
using System.Linq;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        internal object GetValue(int index, DicomDataSet dataSet, bool raw)
        {
            if (dataSet == null)
                dataSet = BasicValidationDataSet;

            // For a null attribute the count comes back boxed as a long zero, not an int, and
            // every value request gives null.
            if (IsNull)
                return index == -1 ? (object)0L : null;

            // When ShouldSkipVr is false, the attribute acts as single-valued: index 0 becomes 1
            // and the count is always 1. SQ is left out of this, so its whole sequence and real
            // item count stay reachable.
            bool whole = ShouldSkipVr(this.ValueRepresentation, dataSet);
            if (!whole && index == 0 && this.ValueRepresentation != (ushort)21329)
                index = 1;
            if (!whole && index == -1 && this.ValueRepresentation != (ushort)21329)
                return 1;

            // pixel data (7FE0,0010)
            if (GroupNumber == 32736 && ElementNumber == 16)
                return index == -1 ? (object)1 : CreatePixelArray(dataSet);

            CVRType vr = GetVrForDataSet(dataSet);
            // Values are parsed into typed objects only when IsUnknownOrShortVr is true and the
            // caller did not ask for raw values.
            bool typed = IsUnknownOrShortVr(vr) & !raw;

            if (vr.isString)
            {
                string text = GetTrimmedString(dataSet);
                if (whole)
                {
                    // For example, "1.5\2" gives ["1.5","2"], so index -1 returns 2 and index 2
                    // returns "2", or its parsed form when parsing applies.
                    string[] parts = text.Split(new char[] { '\\' });
                    if (index == -1)
                        return parts.Length;
                    if (typed || IsSkippedVr(vr))
                    {
                        // An index outside 1..parts.Length, including 0, does not throw; it falls
                        // through and returns every value.
                        if (index > 0 && index <= parts.Length)
                            return ParseValue(parts[index - 1], vr);
                        if (typed)
                            return GetValues<DateTime>(vr, parts);
                        // IS values become ints and the remaining VRs become doubles; any element
                        // that fails to parse becomes 0.
                        if (vr == (ushort)18771)
                            return GetValues<int>(vr, parts);
                        return GetValues<double>(vr, parts);
                    }
                    if (index > 0 && index <= parts.Length)
                        return parts[index - 1];
                    return parts;
                }
                // In single-value mode the whole trimmed text is parsed as one value, without
                // splitting.
                if (typed || IsSkippedVr(vr))
                    return index == -1 ? (object)1 : ParseValue(text, vr);
                return text;
            }

            // Each numeric case below uses the same convention: element n maps to zero-based
            // position n-1 in the typed getter.
            switch ((ushort)GetVrForDataSet(dataSet))
            {
                case 16724: // AT
                    if (index == -1)
                        return GetUInt32ArrayWordSwapped().Length;
                    if (whole && index == 0)
                        return GetUInt32ArrayWordSwapped();
                    return GetUInt32Swapped(index - 1);
                case 17988: // FD
                    if (index == -1)
                        return ToDoubleArray().Length;
                    if (whole && index == 0)
                        return ToDoubleArray();
                    return GetDouble(index - 1);
                case 17996: // FL
                case 20294: // OF
                    if (index == -1)
                        return ToFloatArray().Length;
                    if (whole && index == 0)
                        return ToFloatArray();
                    return GetFloat(index - 1);
                // OB ignores the index and always returns a clone, so callers cannot change
                // RawBytes through the result.
                case 20290: // OB
                    if (index == -1)
                        return RawBytes.Length;
                    return RawBytes.Clone() as byte[];
                case 20300: // OL
                case 21836: // UL
                    if (index == -1)
                        return GetUInt32Array().Length;
                    if (whole && index == 0)
                        return GetUInt32Array();
                    return GetUInt32(index - 1);
                case 20311: // OW
                    // The count is the number of 16-bit words, so 6 bytes give 3; the full array
                    // is returned for any other index.
                    if (index == -1)
                        return RawBytes.Length / 2;
                    return GetUInt16Array();
                case 21324: // SL
                    if (index == -1)
                        return GetInt32Array().Length;
                    if (whole && index == 0)
                        return GetInt32Array();
                    return GetInt32(index - 1);
                case 21329: // SQ
                    if (index == -1)
                        return Enumerable.Count<DicomDataSet>(sequence);
                    // Index 0 hands back the sequence object itself, and ElementAt throws when n
                    // is past the last item.
                    if (index == 0)
                        return sequence;
                    return Enumerable.ElementAt<DicomDataSet>(sequence, index - 1);
                case 21331: // SS
                    if (index == -1)
                        return GetInt16Array().Length;
                    if (whole && index == 0)
                        return GetInt16Array();
                    return GetInt16(index - 1);
                case 21843: // US
                    if (index == -1)
                        return GetUInt16Array().Length;
                    if (whole && index == 0)
                        return GetUInt16Array();
                    return GetUInt16(index - 1);
                case 23090:
                case 23091:
                    return null;
                default:
                    // Unrecognised VRs claim one value and return a placeholder text instead of
                    // data.
                    return index == -1 ? (object)1 : "Unknown Data Type";
            }
        }

        /// <summary>
        /// An element that is empty or cannot be parsed to T gives the default of T.
        /// </summary>
        private T[] GetValues<T>(CVRType vr, string[] texts)
        {
            T[] values = new T[texts.Length];
            for (int index = 0; index < texts.Length; index++)
            {
                object parsed = ParseValue(texts[index], vr);
                // A result that is not a T, such as unparsed text kept as a string, null or an
                // empty string, becomes default(T). For example, "abc" under IS gives 0.
                values[index] = parsed is T ? (T)parsed : default(T);
            }
            return values;
        }

        private object ParseValue(string text, CVRType vr)
        {
            // HasNoValue takes priority over any text passed in.
            if (HasNoValue)
                return null;
            // Empty text is returned unchanged rather than parsed.
            if (text.Length == 0)
                return text;

            object result;
            try
            {
                DateTime date;
                double number;
                int integer;
                switch ((ushort)vr)
                {
                    case 17473: // DA
                        // DA, DT and TM each match against their own format list.
                        // AllowTrailingWhite accepts trailing spaces, and NoCurrentDateDefault
                        // leaves a time-only result on 1 January of year 1 instead of today.
                        result = DateTime.TryParseExact(text, DateFormats2, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date) ? (object)date : text;
                        break;
                    case 17491: // DS
                        result = double.TryParse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out number) ? (object)number : text;
                        break;
                    case 17492: // DT
                        result = DateTime.TryParseExact(text, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date) ? (object)date : text;
                        break;
                    case 18771: // IS
                        result = int.TryParse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out integer) ? (object)integer : text;
                        break;
                    case 21581: // TM
                        result = DateTime.TryParseExact(text, DateTimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date) ? (object)date : text;
                        break;
                    default:
                        // Any other VR throws error 106. It is not caught below, because only
                        // FormatException is handled.
                        throw new DicomException((ErrorContext)null, 106);
                }
            }
            catch (FormatException)
            {
                // A FormatException also falls back to the original text.
                result = text;
            }
            return result;
        }

        private bool IsTextVr(CVRType vr)
        {
            // Returns true only for these seven VR codes, among them OB, OW and OF.
            return vr == (ushort)20290
                || vr == (ushort)20548
                || vr == (ushort)21838
                || vr == (ushort)23093
                || vr == (ushort)20311
                || vr == (ushort)20294
                || vr == (ushort)20292;
        }
    }
}
