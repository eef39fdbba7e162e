using System;
using System.Drawing.Imaging;
using Microsoft.Win32;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Checks whether the given VR may be used for this attribute
        /// </summary>
        /// <param name="vr">The VR to check</param>
        /// <param name="dataSet">The owning data set, may be null</param>
        /// <returns>true if the VR is acceptable.</returns>
        private bool ValidateVr(CVRType vr, DicomDataSet dataSet)
        {
            // Odd groups are rejected when the element number is below 0x0100.
            if ((group & 1) > 0 && (Element2 & 0xFF00) == 0)
                return false;

            // Element 0 of any group is rejected.
            if (Element2 == 0)
                return false;

            if (IsLongFormVr(vr))
                return false;

            CVRType dictionaryVr = CDataDict.FindVR(group, Element2, dataSet);
            // When the dictionary VM is anything other than "1", every VR is accepted from this
            // point on.
            if (CDataDict.FindVM(group, Element2, dataSet) != "1")
                return true;

            // SQ is excluded here even when the dictionary VR passes IsLongVr.
            if ((IsLongVr(vr) || IsLongVr(dictionaryVr)) && vr != CVRType.SQ)
                return true;

            // UI is accepted only for a data set whose validation type is ForQuery, and never when
            // there is no data set.
            if (vr != CVRType.UI || dataSet == null)
                return false;

            return dataSet.ValidationTypes == ValidationTypes.ForQuery;
        }

        /// <summary>
        /// Determines if the VR is one of the long text VRs (ST, LT, UT, UR)
        /// </summary>
        private static bool IsLongFormVr(CVRType vr)
        {
            return vr == CVRType.ST || vr == CVRType.LT || vr == CVRType.UT || vr == CVRType.UR;
        }

        /// <summary>
        /// Determines the VR of this attribute as if it were read with implicit VR
        /// </summary>
        private CVRType DetermineVr(DicomDataSet dataSet)
        {
            // The implicit VR little endian result goes through the curve data resolution, so
            // curve elements get the VR named in their group.
            CVRType Result = ResolveVr(dataSet, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            Result = ResolveVr((ushort)Result, dataSet);
            return Result;
        }

        /// <summary>
        /// Resolves the VR of curve data attributes from the data value representation
        /// held in the same group; other attributes keep the passed VR.
        /// </summary>
        private CVRType ResolveVr(ushort vr, DicomDataSet dataSet)
        {
            // Tags (50xx,0112), (50xx,0114) and (50xx,3000) in repeating curve groups take their
            // VR from (50xx,0103) in the same group, so the same group must be read from the data
            // set.
            if ((group & 0xFF00) == 0x5000 && (Element2 == 0x0112 || Element2 == 0x0114 || Element2 == 0x3000))
            {
                // Without a data set the data value representation cannot be read, so OB is
                // returned.
                if (dataSet == null)
                    return CVRType.OB;

                // 0 maps to US, 1 to SS, 2 to FL, 3 to FD and 4 to SL; any other value falls back
                // to OB.
                switch (dataSet.GetAttributeByTag(group, 0x0103).FirstUInt16())
                {
                    case 0:
                        return CVRType.US;
                    case 1:
                        return CVRType.SS;
                    case 2:
                        return CVRType.FL;
                    case 3:
                        return CVRType.FD;
                    case 4:
                        return CVRType.SL;
                    default:
                        return CVRType.OB;
                }
            }
            return (CVRType)vr;
        }

        /// <summary>
        /// Determines if the element is an item, item delimiter or sequence delimiter
        /// </summary>
        private bool IsItemTag()
        {
            if (group != 0xFFFE)
                return false;

            return Element2 == 0xE000 || Element2 == 0xE00D || Element2 == 0xE0DD;
        }

        /// <summary>
        /// Determines if the VR uses a 4 byte length in explicit VR encodings
        /// </summary>
        /// <param name="vr">The VR to check</param>
        /// <returns>true if the VR uses a 4 byte length.</returns>
        private bool UsesFourByteLength(CVRType vr)
        {
            switch ((ushort)vr)
            {
                // Each case packs two VR characters into one ushort, first character in the high
                // byte; for example 'O' << 8 | 'B' gives 0x4F42.
                case ' ' << 8 | ' ':
                // Blank, "??" and "IU" are logged and given a 2 byte length; unknown VRs further
                // down are logged and given a 4 byte length.
                case '?' << 8 | '?':
                case 'I' << 8 | 'U':
                    LogWriter.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 2 byte - '" + vr + "'");
                    return false;

                case 'A' << 8 | 'E':
                case 'A' << 8 | 'S':
                case 'A' << 8 | 'T':
                case 'C' << 8 | 'S':
                case 'D' << 8 | 'A':
                case 'D' << 8 | 'S':
                case 'D' << 8 | 'T':
                case 'F' << 8 | 'D':
                case 'F' << 8 | 'L':
                case 'I' << 8 | 'S':
                case 'L' << 8 | 'O':
                case 'L' << 8 | 'T':
                case 'P' << 8 | 'N':
                case 'S' << 8 | 'H':
                case 'S' << 8 | 'L':
                case 'S' << 8 | 'S':
                case 'S' << 8 | 'T':
                case 'T' << 8 | 'M':
                case 'U' << 8 | 'I':
                case 'U' << 8 | 'L':
                case 'U' << 8 | 'S':
                case 'Z' << 8 | '2':
                case 'Z' << 8 | '3':
                    return false;

                case 'N' << 8 | 'O':
                case 'O' << 8 | 'B':
                case 'O' << 8 | 'F':
                case 'O' << 8 | 'L':
                case 'O' << 8 | 'W':
                case 'S' << 8 | 'Q':
                case 'U' << 8 | 'N':
                case 'U' << 8 | 'R':
                case 'U' << 8 | 'T':
                    return true;

                default:
                    LogWriter.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 4 byte - '" + vr + "'");
                    return true;
            }
        }

        internal uint GetTagValue()
        {
            return MakeTag(group, Element2);
        }

        internal static uint MakeTag(ushort uGroup, ushort uElement)
        {
            // The group goes in the upper 16 bits and the element in the lower 16; for example
            // (0028,0010) gives 0x00280010.
            return ((uint)uGroup << 16) + uElement;
        }

        /// <summary>
        /// Determines if the VR is a date or time VR (DA, DT, TM)
        /// </summary>
        private bool IsShortLengthVr(CVRType vr)
        {
            return vr == CVRType.DA || vr == CVRType.DT || vr == CVRType.TM;
        }

        /// <summary>
        /// Determines if the VR is DS or IS, unless these are handled as strings
        /// </summary>
        private bool IsSpecialVr(CVRType vr)
        {
            if (DicomGlobal.DsAndIsAsStrings)
                return false;

            return vr == CVRType.DS || vr == CVRType.IS;
        }

        /// <summary>
        /// Checks whether the pixel data of this attribute is valid
        /// </summary>
        /// <param name="codec">The element codec in use.</param>
        /// <param name="length">The data element length.</param>
        /// <param name="direction">The transfer direction.</param>
        private bool HasValidPixelData(DicomElementCodec codec, uint length, Alignment2 direction)
        {
            // For any direction other than Left, the data counts as valid only when pixels are
            // held.
            if (direction != Alignment2.Left)
                return pixels != null;

            // Only (7FE0,0010) counts, and only when the attribute is not read-only.
            if (group != 0x7FE0 || Element2 != 0x10 || isReadOnly)
                return false;

            if (codec.Depth == 0 || !codec.GetReadBehaviours().IgnoreIconLengths)
                return true;

            // With nested depth and IgnoreIconLengths, only an undefined length (0xFFFFFFFF) is
            // accepted.
            return length == uint.MaxValue;
        }

        /// <summary>
        /// Returns the value at the given 1-based position of a multi-valued string
        /// </summary>
        internal string GetValueAt(int index)
        {
            if (IsEmptyValue)
                return "";

            // Values are split on backslash after trimming, so an index counts from 1.
            string[] array = String.Trim().Split(new char[] { '\\' });
            // Indexes outside 1 to the value count return an empty string instead of throwing.
            if (index <= 0)
                return "";

            if (index > array.Length)
                return "";

            return array[index - 1];
        }

        /// <summary>
        /// Gets the value of the representation according to the current context
        /// </summary>
        /// <param name="ds">Passed dataset</param>
        public object ValueInContext(DicomDataSet ds)
        {
            return GetValue(0, ds, false);
        }

        /// <summary>
        /// Returns the number of values stored
        /// </summary>
        internal int GetValueCount()
        {
            // The string is not trimmed here, unlike in GetValueAt; a value with no backslash
            // counts as 1.
            return String.Split(new char[] { '\\' }).Length;
        }

        /// <summary>
        /// Returns the value at the given 1-based position as an integer
        /// </summary>
        internal int GetValueAsInt(int index)
        {
            // An out of range index yields an empty string, and int.Parse throws a FormatException
            // on it.
            return int.Parse(GetValueAt(index));
        }

        /// <summary>
        /// Formats a tag as (gggg,eeee)
        /// </summary>
        internal static string FormatTag(uint tag)
        {
            // For example 0x00100010 formats as "(0010,0010)".
            return string.Format("({0:X4},{1:X4})", tag >> 16, tag & 65535u);
        }

        /// <summary>
        /// Converts the value to a string for logging, de-identified where required
        /// </summary>
        /// <returns>The converted string</returns>
        internal string GetLogSafeString()
        {
            // Keywords in the de-identification list are replaced by the registry text, or
            // "{De-identified}" when that is not set, so their values never reach the log.
            if (DicomGlobal.DeidentifyInLog.Contains(KeywordCode))
                return DicomGlobal.GetRegString("DeIdentifyText", "{De-identified}");

            // Numbers are logged in general and hex form, and dates and times together with a
            // second argument.
            return FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
        }

        /// <summary>
        /// Converts dicom values to a string using the default formats
        /// </summary>
        /// <returns>The converted string</returns>
        public override string ToString()
        {
            return FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
        }

        /// <summary>
        /// Converts dicom values to a string using a custom format
        /// </summary>
        /// <returns>The converted string</returns>
        public string ToString(string Format)
        {
            return FormatValue(Format, "{0:d}", "{0:t}");
        }
    }
}
