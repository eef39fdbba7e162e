/*
 * Reads an attribute's value as an object, with the index argument choosing the result: -1 asks
 * for the number of values, 0 for all of them, and a positive n for the n-th value counted from
 * one. The data set falls back to EmptyDataSet, null and multi-valued (array) mode are checked,
 * and then the VR is resolved against that data set. String VRs are split on backslashes and
 * optionally parsed, binary VRs go through a switch of typed readers, and sequences return their
 * items. Any exception is logged with the attribute's tags and rethrown.
 */
using System;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        internal object GetValue(int index, DicomDataSet dataSet, bool keepStrings)
        {
            try
            {
                if (dataSet == null)
                    dataSet = EmptyDataSet;

                // A null attribute reports a count of 0 (as a long) and null for any other index.
                if (IsNull)
                {
                    if (index == -1)
                        return 0L;
                    return null;
                }

                // Without array mode only one value is exposed: index 0 becomes 1 and a count
                // request yields 1, except for SQ, whose items are still counted and indexed.
                bool arrayMode = NeedsValidation(VRType, dataSet);

                // SQ
                if (!arrayMode && index == 0 && VRType != 0x5351)
                    index = 1;

                if (!arrayMode && index == -1 && VRType != 0x5351)
                    return 1;

                // When pixels is loaded for the 7FE0,0010 tag, the array is built from the data
                // set and counts as a single value.
                if (_Group == 0x7FE0 && _Element == 0x0010 && pixels != null)
                {
                    if (index == -1)
                        return 1;
                    return BuildPixelArray(dataSet);
                }

                CVRType vr = ResolveImplicitVR(dataSet);
                // keepStrings only matters for VRs that IsStringVr accepts; when it is false,
                // those values are parsed into typed values instead of returned as text.
                bool convert = IsStringVr(vr) ? !keepStrings : false;

                if (vr.IsString)
                {
                    string text = GetString(dataSet);
                    if (arrayMode)
                    {
                        // Example: text "1\2\3" gives three parts, so index -1 returns 3 and index
                        // 2 returns "2".
                        string[] parts = text.Split(new char[] { '\\' });
                        if (index == -1)
                            return parts.Length;

                        // With no parsing needed, the parts come back as strings; an index outside
                        // 1..parts.Length returns the whole string array instead of throwing.
                        if (!convert && !IsUndefinedLength(vr))
                        {
                            if (index <= 0 || index > parts.Length)
                                return parts;
                            return parts[index - 1];
                        }

                        if (index > 0 && index <= parts.Length)
                            return ParseValue(parts[index - 1], vr);

                        // The element type for a whole-array parse is DateTime when converting,
                        // int for IS, and double otherwise.
                        if (convert)
                            return ParseAll<DateTime>(vr, parts);

                        // IS
                        if (vr == 0x4953)
                            return ParseAll<int>(vr, parts);

                        return ParseAll<double>(vr, parts);
                    }

                    // Single-value mode parses the whole text as one value when conversion or
                    // IsUndefinedLength applies, otherwise returns it unchanged.
                    if (convert || IsUndefinedLength(vr))
                    {
                        if (index == -1)
                            return 1;
                        return ParseValue(text, vr);
                    }

                    return text;
                }

                // For very large values held in a ValueBuffer, a text summary with the
                // element count is returned instead of the data.
                if (_WriteLength > 0x0FFFFFFFu && arrayMode)
                {
                    // If storedValue is not a ValueBuffer the summary is skipped and the typed
                    // readers below run as usual.
                    ValueBuffer buffer = storedValue as ValueBuffer;
                    if (buffer != null)
                    {
                        long count = buffer.Length;
                        return "[Data contains " + count.ToString() + " elements]";
                    }
                }

                ushort vrCode = (ushort)ResolveImplicitVR(dataSet);
                // Most typed cases share one pattern: -1 counts the decoded elements, 0 in array
                // mode returns the whole array, and any other index reads element index - 1; AT
                // values are read as big-endian 32-bit integers.
                switch (vrCode)
                {
                    case 0x4154: // AT
                        if (index == -1)
                            return ReadBigEndianUInt32Array().Length;
                        if (arrayMode && index == 0)
                            return ReadBigEndianUInt32Array();
                        return ReadBigEndianUInt32(index - 1);

                    case 0x4644: // FD
                        if (index == -1)
                            return GetDoubles().Length;
                        if (arrayMode && index == 0)
                            return GetDoubles();
                        return GetDoubleAt(index - 1);

                    case 0x464C: // FL
                    case 0x4F46: // OF
                        if (index == -1)
                            return GetFloats().Length;
                        if (arrayMode && index == 0)
                            return GetFloats();
                        return GetFloatAt(index - 1);

                    case 0x4F42: // OB
                        // OB and OW ignore the index beyond -1: OB returns a clone of the bytes,
                        // while OW counts bytes halved (10 bytes give 5) and otherwise returns the
                        // full 16-bit array.
                        if (index == -1)
                            return data.Length;
                        return data.Clone() as byte[];

                    case 0x4F4C: // OL
                    case 0x554C: // UL
                        if (index == -1)
                            return ReadUInt32Array().Length;
                        if (arrayMode && index == 0)
                            return ReadUInt32Array();
                        return ReadUInt32At(index - 1);

                    case 0x4F57: // OW
                        if (index == -1)
                            return data.Length / 2;
                        return ReadUInt16Array();

                    case 0x534C: // SL
                        if (index == -1)
                            return ReadInt32Array().Length;
                        if (arrayMode && index == 0)
                            return ReadInt32Array();
                        return GetInt32At(index - 1);

                    // Index 0 returns the sequence itself regardless of array mode, and items are
                    // addressed from one.
                    case 0x5351: // SQ
                        if (index == -1)
                            return sequence.Count<DicomDataSet>();
                        if (index == 0)
                            return sequence;
                        return sequence.ElementAt<DicomDataSet>(index - 1);

                    case 0x5353: // SS
                        if (index == -1)
                            return ReadInt16Array().Length;
                        if (arrayMode && index == 0)
                            return ReadInt16Array();
                        return ReadInt16At(index - 1);

                    case 0x5553: // US
                        if (index == -1)
                            return ReadUInt16Array().Length;
                        if (arrayMode && index == 0)
                            return ReadUInt16Array();
                        return ReadUInt16At(index - 1);

                    // These two codes yield null for every index, counts included.
                    case 0x5A32:
                    case 0x5A33:
                        return null;
                }

                // Any VR not matched above yields a placeholder text for value requests and a
                // count of 1.
                if (index != -1)
                    return "Unknown Data Type";
                return 1;
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the same exception after logging, so callers still see
                // the original stack trace.
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error parsing attribute " + Tags + ":" + Environment.NewLine + ex.Message);
                throw;
            }
        }
    }
}
