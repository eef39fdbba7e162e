using System;

using WelroVo.Internal;

namespace WelroVo
{ 
    public partial class DicomAttribute: IDisposable
    {
        /// <summary>
        /// Decides from the two-character VR code whether the element is treated as having a 4-byte
        /// length (true) or a 2-byte one (false), as the warning texts say. Each code packs its
        /// first character into the high byte, so ' ' &lt;&lt; 8 | ' ' is 0x2020. Unrecognised
        /// codes are logged and taken as 4-byte; blank, '??' and 'IU' are logged and taken as
        /// 2-byte.
        /// </summary>
        private bool ValidateVr(CVRType vr)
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
                case 'Z' << 8 | '2':
                case 'Z' << 8 | '3':
                    return false;
                case CVRType.OB:
                case CVRType.OF:
                case CVRType.OL:
                case CVRType.OW:
                case CVRType.SQ:
                case CVRType.UN:
                case CVRType.UR:
                case CVRType.UT:
                case 'N' << 8 | 'O':
                    return true;
                case ' ' << 8 | ' ':
                case '?' << 8 | '?':
                case 'I' << 8 | 'U':
                    Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Invalid VR detected - treated as 2 byte - '" + vr + "'");
                    return false;
                default:
                    Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Invalid VR detected - treated as 4 byte - '" + vr + "'");
                    return true;
            }
        }

        internal uint GetTag()
        {
            return DicomAttribute.MakeTag(_Group, _Element);
        }

        /// <summary>
        /// Puts the group in the high 16 bits and the element in the low 16, so group 0x0028 with
        /// element 0x0010 gives 0x00280010; FormatTag turns that back into "(0028,0010)".
        /// </summary>
        internal static uint MakeTag(ushort group, ushort element)
        {
            return (((uint)group) << 16) + element;
        }

        /// <summary>
        /// True only for DA, DT and TM; every other VR, DS and IS included, gives false.
        /// </summary>
        private bool IsStringVr(CVRType vr)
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

        /// <summary>
        /// When DicomGlobal.DsAndIsAsStrings is set the answer is always false; otherwise only DS
        /// and IS give true.
        /// </summary>
        private bool IsUndefinedLength(CVRType vr)
        {
            if (DicomGlobal.DsAndIsAsStrings)
            {
                return false;
            }
            if (vr == CVRType.DS)
            {
                return true;
            }
            return vr == CVRType.IS;
        }

        /// <summary>
        /// Outside Default (read) scan mode only the presence of pixels matters. In Default mode only a clean
        /// (7FE0,0010) element qualifies. At nesting level 0 or with an undefined length
        /// (uint.MaxValue), the length is trusted. When nested, a zero length or IgnoreIconLengths
        /// rejects it.
        /// </summary>
        private bool ValidateValue(DataElementCodec codec, uint length, ScanMode mode)
        {
            if (mode != ScanMode.Default)
            {
                return pixels != null;
            }
            if (_Group != 32736 || _Element != 16)
            {
                return false;
            }
            if (this.isDirty)
            {
                return false;
            }
            if (codec.GetNestingLevel() == 0 || length == uint.MaxValue)
            {
                return true;
            }
            if (codec.GetNestingLevel() <= 0 || codec.GetReadBehaviours().IgnoreIconLengths)
            {
                return false;
            }
            return length != 0u;
        }

        /// <summary>
        /// The index is 1-based over the backslash-separated values, after trimming the whole
        /// string. For "A\B " index 2 gives "B". A dirty element, index 0 and an index past the
        /// last value all give "" rather than throwing.
        /// </summary>
        internal string GetValueAt(int index)
        {
            if (IsDirty)
            {
                return "";
            }
            string[] array = String.Trim().Split('\\');
            if (index > 0 && index <= array.Length)
            {
                return array[index - 1];
            }
            return "";
        }

        /// <summary>
        /// Reads the first value, index 0, with the given data set as context.
        /// </summary>
        public object ValueInContext(DicomDataSet ds)
        {
            return GetValue(0, ds, false);
        }

        /// <summary>
        /// The string is not trimmed here, unlike in GetValueAt. An empty string still counts as
        /// one value, because Split returns a single empty entry.
        /// </summary>
        internal int GetValueCount()
        {
            return String.Split('\\').Length;
        }

        /// <summary>
        /// A missing or out-of-range value comes back from GetValueAt as "", and int.Parse throws a
        /// FormatException on it.
        /// </summary>
        internal int GetInt(int index)
        {
            return int.Parse(this.GetValueAt(index));
        }

        /// <summary>
        /// The first value as an integer; a missing value gives 0 and a non-numeric one throws.
        /// </summary>
        internal int AsInt()
        {
            return Convert.ToInt32(Value);
        }

        internal static string FormatTag(uint tag)
        {
            return string.Format("({0:X4},{1:X4})", tag >> 16, tag & 0xFFFFu);
        }

        /// <summary>
        /// Keywords listed in DicomGlobal.DeidentifyInLog are logged only as the "DeIdentifyText"
        /// setting, defaulting to "{De-identified}". Other values are logged with numbers in both
        /// general and hex form, for example 255 as "255 (FFH)".
        /// </summary>
        internal string GetLogText()
        {
            if (DicomGlobal.DeidentifyInLog.Contains(KeywordCode))
                return DicomGlobal.GetRegString("DeIdentifyText", "{De-identified}");

            return FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
        }

        public override string ToString()
        {
            return FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
        }

        /// <summary>
        /// The caller's format takes the first of the three slots, and the short-date and
        /// short-time patterns fill the other two.
        /// </summary>
        public string ToString(string Format)
        {
            return FormatValue(Format, "{0:d}", "{0:t}");
        }
    }
}
