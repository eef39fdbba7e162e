/*
 * Answers per-attribute questions about a DICOM element's value representation (VR) and its text
 * value. ShouldSkipVr, ResolveVr and UsesLongLength decide from the group and element numbers, the
 * data dictionary and the owning data set. MakeTag and FormatTag pack and print the 32-bit tag.
 * GetValueAt, GetValueCount and GetIntValueAt split the String property on backslashes.
 * GetLogValue and the ToString overloads all go through FormatValue, each with its own number,
 * date and time formats.
 */
using System;

using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.DicomUIDs;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM element-VR pair
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Odd groups with element below 0x0100, group-length elements (element 0) and ST/LT/UT/UR
        /// always return false. Otherwise the result is true when the dictionary VM is anything but
        /// "1", or when either VR is a text VR other than SQ. A UI VR with a data set is true only
        /// for query validation.
        /// </summary>
        private bool ShouldSkipVr(CVRType vr, DicomDataSet dataSet)
        {
            if ((GroupNumber & 1) > 0 && (ElementNumber & 0xFF00) == 0)
                return false;

            if (ElementNumber == 0)
                return false;

            if (IsLongFormVr(vr))
                return false;

            CVRType dictionaryVr = CDataDict.FindVR(GroupNumber, ElementNumber, dataSet);

            if (CDataDict.FindVM(GroupNumber, ElementNumber, dataSet) != "1")
                return true;

            if (this.IsTextVr(vr) || this.IsTextVr(dictionaryVr))
            {
                if (vr != CVRType.SQ)
                    return true;
            }

            if (vr == CVRType.UI && dataSet != null)
                return dataSet.ValidationTypes == ValidationTypes.ForQuery;

            return false;

        }

        private static bool IsLongFormVr(CVRType vr)
        {
            return (vr == CVRType.ST) || (vr == CVRType.LT) || (vr == CVRType.UT) || (vr == CVRType.UR);
        }

        /// <summary>
        /// The ushort cast on the second call selects the overload below, so the
        /// implicit-little-endian result is then checked against the repeating 50xx group rules.
        /// </summary>
        private CVRType GetVrForDataSet(DicomDataSet dataSet)
        {
            CVRType vr;

            vr = ResolveVr(dataSet, TransferSyntaxes.ImplicitVRLittleEndian);

            vr = ResolveVr((ushort)vr, dataSet);

            return vr;

        }


        /// <summary>
        /// Only elements 0x0112, 0x0114 and 0x3000 in groups 0x50xx are remapped; every other tag
        /// keeps the VR passed in. Without a data set these three become OB.
        /// </summary>
        private CVRType ResolveVr(ushort vr, DicomDataSet dataSet)
        {
            if ((GroupNumber & 0xFF00) != 0x5000)
                return (CVRType)vr;

            if (ElementNumber != 0x0112 && ElementNumber != 0x0114 && ElementNumber != 0x3000)
                return (CVRType)vr;

            if (dataSet == null)
                return CVRType.OB;

            // The representation code is read from element 0x0103 of the same group, for example
            // (5002,0103) for group 0x5002. A code of 2 yields FL, and codes above 4 fall back to
            // OB.
            int representation = dataSet.GetAttribute(GroupNumber, 0x0103).GetFirstUInt16();
            switch (representation)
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

        private bool IsItemTag()
        {
            return (GroupNumber == 0xFFFE) && ((ElementNumber == 0xE000) || (ElementNumber == 0xE00D) || (ElementNumber == 0xE0DD));
        }



        /// <summary>
        /// True means the explicit-VR encoding carries a 4-byte length after two reserved bytes;
        /// false means a 2-byte length. Blank, "??" and "IU" codes are logged and treated as short.
        /// Any other unlisted code is logged and treated as long.
        /// </summary>
        private bool UsesLongLength(CVRType vr)
        {
            ushort code = (ushort)vr;

            switch (code)
            {
                case (ushort)CVRType.AE:
                case (ushort)CVRType.AS:
                case (ushort)CVRType.AT:
                case (ushort)CVRType.CS:
                case (ushort)CVRType.DA:
                case (ushort)CVRType.DS:
                case (ushort)CVRType.DT:
                case (ushort)CVRType.FD:
                case (ushort)CVRType.FL:
                case (ushort)CVRType.IS:
                case (ushort)CVRType.LO:
                case (ushort)CVRType.LT:
                case (ushort)CVRType.PN:
                case (ushort)CVRType.SH:
                case (ushort)CVRType.SL:
                case (ushort)CVRType.SS:
                case (ushort)CVRType.ST:
                case (ushort)CVRType.TM:
                case (ushort)CVRType.UI:
                case (ushort)CVRType.UL:
                case (ushort)CVRType.US:
                case 0x5A32: // "Z2"
                case 0x5A33: // "Z3"
                    return false;

                case 0x4E4F: // "NO"
                case (ushort)CVRType.OB:
                case (ushort)CVRType.OF:
                case (ushort)CVRType.OL:
                case (ushort)CVRType.OW:
                case (ushort)CVRType.SQ:
                case (ushort)CVRType.UN:
                case (ushort)CVRType.UR:
                case (ushort)CVRType.UT:
                    return true;

                case 0x2020: // "  "
                case 0x3F3F: // "??"
                case 0x4955: // "IU"
                    Logger.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 2 byte - '" + vr + "'");
                    return false;

                default:
                    Logger.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 4 byte - '" + vr + "'");
                    return true;
            }

        }

        internal uint GetTag()
        {
            return MakeTag(GroupNumber, ElementNumber);
        }

        /// <summary>
        /// The group fills the high 16 bits: group 0x0010 with element 0x0020 gives 0x00100020. The
        /// shift produces an int, and the uint cast keeps high groups intact, so 0xFFFE with 0xE000
        /// gives 0xFFFEE000.
        /// </summary>
        internal static uint MakeTag(ushort group, ushort element)
        {
            return ((uint)(group << 16)) + element;
        }

        private bool IsUnknownOrShortVr(CVRType vr)
        {
            return (vr == CVRType.DA) || (vr == CVRType.DT) || (vr == CVRType.TM);
        }

        /// <summary>
        /// DS and IS qualify only while the global DsAndIsAsStrings setting is off.
        /// </summary>
        private bool IsSkippedVr(CVRType vr)
        {
            if (DicomGlobal.DsAndIsAsStrings)
                return false;

            return (vr == CVRType.DS) || (vr == CVRType.IS);
        }

        /// <summary>
        /// After the first phase the result only reflects whether a pixel buffer exists. In the
        /// first phase only non-deferred (7FE0,0010) qualifies: always at stream offset 0 or when
        /// icon lengths are not ignored, otherwise only with undefined length uint.MaxValue.
        /// </summary>
        private bool IsPixelDataValid(FragmentedValueCodec codec, uint length, Phase phase)
        {
            if (phase != Phase.First)
                return pixels != null;

            if (GroupNumber != 0x7FE0 || ElementNumber != 0x0010 || isDeferredPixel)
                return false;

            if (codec.GetStreamOffset() == 0)
                return true;

            if (!codec.GetReadBehaviours().IgnoreIconLengths)
                return true;

            return length == uint.MaxValue;
        }

        /// <summary>
        /// Returns a string value representing the value of the Nth value of a multi-value attribute
        /// </summary>
        /// <param name="index">Index within. Value is 1 based</param>
        internal string GetValueAt(int index)
        {
            string[] values;

            if (HasNoValue)
                return "";

            // Trim removes outer spaces of the whole string, not of each value: "A\B " with index
            // 2 gives "B".
            values = String.Trim().Split(new char[] { '\\' });

            if (index <= 0 || index > values.Length)
                return "";

            return values[index - 1];
        }



        /// <summary>
        /// Return the value interpreted in the context of a data set
        /// </summary>
        public object ValueInContext(DicomDataSet ds)
        {
            return GetValue(0, ds, false);
        }

        /// <summary>
        /// Returns the number of values within the attribute
        /// </summary>
        internal int GetValueCount()
        {
            // An empty String still splits into one element, so it counts as one value.
            return this.String.Split(new char[] { '\\' }).Length;

        }




        internal int GetIntValueAt(int index)
        {
            // An out-of-range index returns an empty string, which int.Parse rejects with a
            // FormatException.
            return int.Parse(this.GetValueAt(index));
        }

        internal static string FormatTag(uint tag)
        {
            // For example, 0x00100020 formats as "(0010,0020)".
            return "(" + (tag >> 16).ToString("X4") + "," + (tag & 0xFFFF).ToString("X4") + ")";
        }

        internal string GetLogValue()
        {
            // Keywords listed in DeidentifyInLog are replaced by the configured text, which
            // defaults to "{De-identified}".
            if (DicomGlobal.DeidentifyInLog.Contains(this.KeywordCode))
                return DicomGlobal.GetRegString("DeIdentifyText", "{De-identified}");

            // Numbers appear in general and hex form, so 16 prints as "16 (10H)". Dates and times
            // add a second argument in parentheses.
            return this.FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
        }

        /// <summary>
        /// String representation of the data value in machine-neutral format
        /// </summary>
        public override string ToString()
        {
            return this.FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
        }

        /// <summary>
        /// String representation of the data value with specific format
        /// </summary>
        public string ToString(string Format)
        {
            // The caller's format applies to numbers only; dates use the short date pattern and
            // times the short time pattern.
            return this.FormatValue(Format, "{0:d}", "{0:t}");
        }



    }



}
