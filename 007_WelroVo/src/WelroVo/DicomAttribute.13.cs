/*
 * Helper logic for a data set element: it sorts value representation codes by length-field width,
 * packs and prints group/element tags, and decides when a value length is accepted for pixel data.
 * It also reads backslash-separated multi-values from String by 1-based position and renders the
 * value as text, masking keywords listed for de-identification. GetTagValue relies on CombineTag,
 * GetIntValue relies on GetValueAt, and the display and ToString methods share FormatValue with
 * different format strings.
 */
using System;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Represents an element in a DICOM data set.
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Returns true where the log text calls the VR 4-byte and false where it calls it 2-byte.
        /// Known codes are settled by the first switch. Other codes are matched on their raw
        /// two-character value, and any code matched by neither switch logs a warning and counts as
        /// 4-byte.
        /// </summary>
        private bool ValidateVR(CVRType vr)
        {
            switch (vr)
            {
                case CVRType.AE:
                case CVRType.AS:
                case CVRType.AT:
                case CVRType.CS:
                case CVRType.DA:
                case CVRType.DS:
                case CVRType.DT:
                case CVRType.FD:
                case CVRType.FL:
                case CVRType.IS:
                case CVRType.LO:
                case CVRType.LT:
                case CVRType.PN:
                case CVRType.SH:
                case CVRType.SL:
                case CVRType.SS:
                case CVRType.ST:
                case CVRType.TM:
                case CVRType.UI:
                case CVRType.UL:
                case CVRType.US:

                    return false;

                case CVRType.OB:
                case CVRType.OF:
                case CVRType.OL:
                case CVRType.OW:
                case CVRType.SQ:
                case CVRType.UN:
                case CVRType.UR:
                case CVRType.UT:

                    return true;
            }

            switch ((ushort)vr)
            {
                case ('N' << 8) | 'O':

                    return true;

                case ('Z' << 8) | '2':
                case ('Z' << 8) | '3':

                    return false;

                // Blank, "??" and "IU" codes are logged as invalid but still read with the 2-byte
                // rule.
                case (' ' << 8) | ' ':
                case ('?' << 8) | '?':
                case ('I' << 8) | 'U':

                    Logger.Log(null, LogLevel.Warning, "Invalid VR detected - treated as 2 byte - '" + vr + "'");
                    return false;
            }

            Logger.Log(null, LogLevel.Warning, "Invalid VR detected - treated as 4 byte - '" + vr + "'");
            return true;
        }

        internal uint GetTagValue()
        {
            return CombineTag(Group2, Element2);
        }

        internal static uint CombineTag(ushort group, ushort element)
        {
            // The group fills the high 16 bits and the element the low 16, so group 0x0028 with
            // element 0x0010 gives 0x00280010.
            return ((uint)group << 0x10) + (uint)element;
        }

        private bool UsesLongLength(CVRType vr)
        {
            switch (vr)
            {
                case CVRType.DA:
                case CVRType.DT:
                case CVRType.TM:

                    return true;

                default:

                    return false;
            }
        }

        private bool UsesTwoByteLength(CVRType vr)
        {
            // When the global DsAndIsAsStrings setting is on, DS and IS never take this path.
            if (DicomGlobal.DsAndIsAsStrings)
            {
                return false;
            }

            switch (vr)
            {
                case CVRType.DS:
                case CVRType.IS:

                    return true;

                default:

                    return false;
            }
        }

        private bool CheckValueLength(DicomDataCodec codec, uint length, Priority2 priority)
        {
            // For any priority other than Low, the result depends only on whether pixel data is
            // already held.
            if (priority != Priority2.Low)
            {
                return pixels != null;
            }

            // Only tag (7FE0,0010) with a defined length goes on to the reader checks.
            if (Group2 != 0x7FE0 || Element2 != 0x0010 || IsUndefinedLength)
            {
                return false;
            }

            if (codec.GetReadLimit() == 0 || !codec.GetReadBehaviours().IgnoreIconLengths)
            {
                return true;
            }

            // With a read limit set and icon lengths ignored, only an all-ones length of
            // 0xFFFFFFFF passes.
            return length == uint.MaxValue;
        }

        internal string GetValueAt(int index)
        {
            if (IsEmpty)
            {
                return "";
            }

            // Index is 1-based after trimming: for "A\B\C", index 2 gives "B", while 0 or 4 gives
            // "".
            string[] parts = String.Trim().Split('\\');

            if (index <= 0 || index > parts.Length)
                return "";

            return parts[index - 1];
        }

        public object ValueInContext(DicomDataSet ds)
        {
            return this.ReadValue(0, ds, false);
        }

        internal int ValueCount()
        {
            // Unlike GetValueAt, this does not trim, and a string with no backslash counts as one
            // value.
            return String.Split('\\').Length;
        }

        internal int GetIntValue(int index)
        {
            // An out-of-range index yields "", which int.Parse rejects with a FormatException.
            return int.Parse(this.GetValueAt(index));
        }

        internal static string FormatTag(uint tag)
        {
            return string.Format("({0:X4},{1:X4})", (tag >> 0x10), (tag & 0xffff));
        }

        internal string GetDisplayValue()
        {
            // Keywords listed in DeidentifyInLog show a configured placeholder, "{De-identified}"
            // by default, instead of the value.
            if (DicomGlobal.DeidentifyInLog.Contains(KeywordCode))
            {
                return DicomGlobal.GetRegString("DeIdentifyText", "{De-identified}");
            }

            return this.FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
        }

        public override string ToString()
        {
            return this.FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
        }

        public string ToString(string Format)
        {
            return this.FormatValue(Format, "{0:d}", "{0:t}");
        }
    }
}
