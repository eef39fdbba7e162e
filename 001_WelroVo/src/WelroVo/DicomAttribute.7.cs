/*
 * Reads an attribute's value as a .NET object, with one index argument choosing the result: -1
 * asks for a count, 0 for all values and a positive number for one 1-based value. GetValue first
 * settles the data set and whether all values are wanted, then takes one of three paths: a
 * pixel-array tag, a text path that splits the formatted value on backslashes and converts the
 * parts, or a switch on the value representation code that hands off to typed array and element
 * readers. ConvertValue turns text into a DateTime, Int32 or Double by code and falls back to the
 * text when parsing fails.
 */
using System;
using System.Globalization;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM attribute.
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Index -1 returns a count, 0 returns all values when they are required, and n &gt; 0
        /// returns the n-th value, mapped to the zero-based position n - 1 for the typed readers.
        /// </summary>
        internal object GetValue(Int32 index, DicomDataSet dataSet)
        {
            if (dataSet == null)
            {
                dataSet = defaultDataSet;
            }
            // A null attribute reports a count of 0, boxed as a long rather than an int, and null
            // for any other index.
            if (IsNull)
            {
                if (index == -1)
                {
                    return 0L;
                }
                return null;
            }
            // When not all values are required, index 0 is treated as 1 and a count is reported as
            // 1, so callers get a single value; Reader 21329 is excluded, so its index reaches the
            // switch unchanged.
            Boolean allValues = IsValueRequired(Reader, dataSet);
            if (!allValues && index == 0 && Reader != (UInt16)21329)
            {
                index = 1;
            }
            if (!allValues && index == -1 && Reader != (UInt16)21329)
            {
                return 1;
            }
            // This one tag bypasses VR handling and is built by CreatePixelArray, counting as one
            // value.
            if (Group2 == 32736 && Element2 == 16)
            {
                if (index == -1)
                {
                    return 1;
                }
                return CreatePixelArray(dataSet);
            }
            ValueRepresentation vr = GetImplicitVr(dataSet);
            if (vr.IsLongLength())
            {
                String text = FormatValue(dataSet);
                // With a single value wanted, the whole formatted text is converted once instead
                // of being split.
                if (!allValues)
                {
                    if (IsShortLengthVr(vr) || IsNumericStringVr(vr))
                    {
                        if (index == -1)
                        {
                            return 1;
                        }
                        return ConvertValue(text, vr);
                    }
                    return text;
                }
                // For example, the text "1.5\2\3" splits into three parts, so index -1 gives 3 and
                // index 2 converts "2".
                String[] values = text.Split(new char[] { '\\' });
                if (index == -1)
                {
                    return values.Length;
                }
                if (IsShortLengthVr(vr) || IsNumericStringVr(vr))
                {
                    // Index 0, or an index past the last part, falls through and returns every
                    // part parsed into a typed array.
                    if (index > 0 && index <= values.Length)
                    {
                        return ConvertValue(values[index - 1], vr);
                    }
                    if (IsShortLengthVr(vr))
                    {
                        // ParseValues stores default(T) for any part ConvertValue leaves as text,
                        // so an unparsable date becomes DateTime.MinValue.
                        return ParseValues<DateTime>(vr, values);
                    }
                    if (vr == (UInt16)18771)
                    {
                        return ParseValues<Int32>(vr, values);
                    }
                    return ParseValues<Double>(vr, values);
                }
                if (index > 0 && index <= values.Length)
                {
                    return values[index - 1];
                }
                return values;
            }
            // The remaining codes read binary data; in each, -1 gives the element count, 0 with
            // all values gives the array, and otherwise one element is read at index - 1.
            UInt16 code = ValueRepresentation.ToCode(GetImplicitVr(dataSet));
            switch (code)
            {
                case 16724:
                    if (index == -1)
                    {
                        return GetUInt32Array().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetUInt32Array();
                    }
                    return GetUInt32(index - 1);
                case 17988:
                    if (index == -1)
                    {
                        return GetDoubles().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetDoubles();
                    }
                    return GetDouble(index - 1);
                case 17996:
                case 20294:
                    if (index == -1)
                    {
                        return GetFloat32Array().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetFloat32Array();
                    }
                    return GetSingle(index - 1);
                case 20290:
                    // The whole byte array is cloned for any index other than -1, so callers
                    // cannot change RawData2 through the result.
                    if (index == -1)
                    {
                        return RawData2.Length;
                    }
                    return RawData2.Clone() as byte[];
                case 20300:
                case 21836:
                    if (index == -1)
                    {
                        return GetUInt32Values().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetUInt32Values();
                    }
                    return GetUInt32At(index - 1);
                case 20311:
                    if (index == -1)
                    {
                        // The count is in two-byte units, so 10 bytes report 5, while any other
                        // index returns the whole UInt16 array.
                        return RawData2.Length / 2;
                    }
                    return GetUInt16Array();
                case 21324:
                    if (index == -1)
                    {
                        return GetInt32Array().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetInt32Array();
                    }
                    return GetInt32(index - 1);
                case 21329:
                    // This case does not check allValues: index 0 always returns SequenceItems and
                    // n > 0 returns element n - 1 of y().
                    if (index == -1)
                    {
                        return y().Count;
                    }
                    if (index == 0)
                    {
                        return SequenceItems;
                    }
                    return y()[index - 1];
                case 21331:
                    if (index == -1)
                    {
                        return GetInt16Array().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetInt16Array();
                    }
                    return GetInt16(index - 1);
                case 21843:
                    if (index == -1)
                    {
                        return GetUInt16Array().Length;
                    }
                    if (allValues && index == 0)
                    {
                        return GetUInt16Array();
                    }
                    return GetUInt16(index - 1);
                case 23090:
                case 23091:
                    // These two codes return null even when a count is requested.
                    return null;
                default:
                    // Codes not listed report one value whose content is the fixed text "Unknown
                    // Data Type".
                    if (index == -1)
                    {
                        return 1;
                    }
                    return "Unknown Data Type";
            }
        }

        /// <summary>
        /// Converts each part in order; parts that do not convert to T become default(T), so the
        /// result always has values.Length elements.
        /// </summary>
        private T[] ParseValues<T>(ValueRepresentation vr, String[] values)
        {
            T[] result = new T[values.Length];
            Int32 i = 0;
            while (i < values.Length)
            {
                object converted = ConvertValue(values[i], vr);
                result[i] = converted is T ? (T)converted : default(T);
                i++;
            }
            return result;
        }

        /// <summary>
        /// Returns null when isEmpty is set, the text unchanged when it is empty, otherwise the
        /// parsed value or the original text if parsing fails.
        /// </summary>
        private object ConvertValue(String text, ValueRepresentation vr)
        {
            if (isEmpty)
            {
                return null;
            }
            if (text.Length == 0)
            {
                return text;
            }
            // AllowTrailingWhite accepts trailing spaces; NoCurrentDateDefault gives a time-only
            // parse the date 1 January 0001 rather than today's date.
            DateTimeStyles styles = DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault;
            DateTime dateValue;
            Int32 intValue;
            Double doubleValue;
            Object result;
            try
            {
                // All parsing uses the invariant culture, so results do not depend on the
                // machine's regional settings.
                switch (ValueRepresentation.ToCode(vr))
                {
                    case 17473:
                        if (DateTime.TryParseExact(text, dateFormats, DateTimeFormatInfo.InvariantInfo, styles, out dateValue))
                        {
                            result = dateValue;
                        }
                        else
                        {
                            result = text;
                        }
                        break;
                    case 17491:
                        if (Double.TryParse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out doubleValue))
                        {
                            result = doubleValue;
                        }
                        else
                        {
                            result = text;
                        }
                        break;
                    case 17492:
                        // Parses against the format list in TagNames.
                        if (DateTime.TryParseExact(text, TagNames, DateTimeFormatInfo.InvariantInfo, styles, out dateValue))
                        {
                            result = dateValue;
                        }
                        else
                        {
                            result = text;
                        }
                        break;
                    case 18771:
                        if (Int32.TryParse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intValue))
                        {
                            result = intValue;
                        }
                        else
                        {
                            result = text;
                        }
                        break;
                    case 21581:
                        if (DateTime.TryParseExact(text, timeFormats, DateTimeFormatInfo.InvariantInfo, styles, out dateValue))
                        {
                            result = dateValue;
                        }
                        else
                        {
                            result = text;
                        }
                        break;
                    default:
                        // Any code not handled here throws DicomException with code 106 instead of
                        // returning the text.
                        throw new DicomException((DicomCodec)null, 106);
                }
            }
            catch (FormatException)
            {
                result = text;
            }
            return result;
        }

        private Boolean IsBinaryVr(ValueRepresentation vr)
        {
            // True for exactly seven codes; codes 20290, 20311 and 20294 are also read as raw
            // binary in GetValue's switch.
            return vr == (UInt16)20290
                || vr == (UInt16)20548
                || vr == (UInt16)21838
                || vr == (UInt16)23093
                || vr == (UInt16)20311
                || vr == (UInt16)20294
                || vr == (UInt16)20292;
        }
    }
}
