/*
 * Holds the static setup and construction paths for DICOM attributes. The static constructor
 * builds shared regular expressions, padding characters, the character encoding, date and time
 * format lists and an empty data set. Every instance constructor first binds the attribute to a
 * data set and tag, by keyword or by group and element. It then stores a value as a string, raw
 * bytes, sequence items or pixel data. GetValidators picks the checks to run on a value from the
 * attribute's VR.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroVo
{
    /// <summary>
    /// Object that holds information about DICOM attributes and the pixel data 
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        #region Static members definition
        static DicomAttribute()
        {
            // Matches dot-separated numeric components where each component is either a lone 0 or
            // a number with no leading zero, and at least one dot is required.
            UidPattern = new Regex("^(0\\.|[1-9][0-9]*\\.)+(0|[1-9][0-9]*)$");
            LooseUidPattern = new Regex("^([0-9]*.)+([0-9]*)$");
            CodeStringPattern = new Regex("^[0-9A-Z _]*$");
            ValidationPatternFour = new Regex("^[0-9A-Z _\\*\\?]*$");
            // Rejects control characters 0x00–0x1A and 0x1C–0x1F, so escape (0x1B) and all
            // printable characters pass.
            PrintableTextPattern = new Regex("^[^\\x00-\\x1A\\x1C-\\x1F]*$");
            // Finds any character at or above 0x80, which the ASCII encoding set below cannot
            // represent.
            NonAsciiPattern = new Regex("[\\x80-\\uFFFF]");
            // Accepts only text without carriage return, line feed, escape or form feed.
            NoLineBreakPattern = new Regex("^[^\\r\\n\\e\\f]*$");
            // Exactly three digits followed by a unit letter, for example "045Y" or "012W".
            AgePattern = new Regex("^[0-9]{3}[DWMY]$");
            // Allows surrounding spaces, an optional sign, optional fraction and an exponent of at
            // most three digits, so "-1.5E+03" passes; an all-blank or empty string also matches.
            DecimalStringPattern = new Regex("^ *[\\+-]?[0-9]*(\\.[0-9]*)?([Ee][\\+-]?[0-9]{1,3})? *$");
            // Unlike the decimal pattern, at least one digit is required here.
            IntegerStringPattern = new Regex("^ *[\\+-]?[0-9]+ *$");
            // Accepts a single YYYYMMDD value with optional dots, a range "YYYYMMDD-YYYYMMDD", an
            // open-ended "YYYYMMDD-", a "-YYYYMMDD", or an empty string.
            DatePattern = new Regex("^([0-9]{4}(\\.)?[0-9]{2}(\\.)?[0-9]{2}(-)?([0-9]{4}(\\.)?[0-9]{2}(\\.)?[0-9]{2})?|((-)?[0-9]{4}(\\.)?[0-9]{2}(\\.)?[0-9]{2})?)$");
            TimePattern = new Regex("^([\\d]{2}(:?[\\d]{2})?(:?[\\d]{2})?(\\.\\d{1,6})?(-?([\\d]{2}(:?[\\d]{2})?(:?[\\d]{2})?(\\.\\d{1,6})?)?)?|(-?[\\d]{2}(:?[\\d]{2})?(:?[\\d]{2})?(\\.\\d{1,6})?))$");
            DateTimePattern = new Regex("^(\\d{4,14}(\\.\\d{1,6})?([+-]\\d{1,4})?(-?(\\d{4,14}(\\.\\d{1,6})?([+-]\\d{1,4})?)?)?|-?\\d{4,14}(\\.\\d{1,6})?([+-]\\d{1,4})?)$");
            LeadingOrTrailingDotPattern = new Regex("^\\.|\\.$");
            RepeatedDotPattern = new Regex("\\.{2,}");
            NoDotPattern = new Regex("^((?!\\.).)*$");
            // Flags a value that begins with 0 or contains ".0" followed by another digit, as in
            // "1.02".
            LeadingZeroPattern = new Regex("(^0|\\.0\\d)");
            // Any character other than a digit or dot.
            NonNumericPattern = new Regex("[^\\d\\.]");
            NonCodeCharPattern = new Regex("[^0-9A-Z _]");
            // The C# literal becomes the regex \\, which matches one literal backslash.
            BackslashPattern = new Regex("\\\\");
            ReservedCharacters = new char[1] { ' ' };
            // Trailing spaces and NUL bytes are both treated as padding.
            PaddingChars = new char[2] { ' ', '\0' };
            CharacterEncoding = DicomUtilities.AsciiEncoding();
            // Runs in declaration order, so fields assigned above already hold values here, while
            // DateFormats and the fields after it are still null.
            CachedAttribute = CreatePlaceholder();
            // One date layout with no separator and three with hyphen, dot or slash separators.
            DateFormats = new string[4] { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };
            // Time layouts in compact, colon-separated and dot-separated forms, with up to six
            // fraction digits and optional offsets.
            DateFormats2 = new string[45]
            {
                "HHmmss", "HHmm", "HH", "HHmmss.f", "HHmmss.ff", "HHmmss.fff", "HHmmss.ffff", "HHmmss.fffff", "HHmmss.ffffff", "HHmmssz",
                "HHmmss.fz", "HHmmss.ffz", "HHmmss.fffz", "HHmmss.ffffz", "HHmmss.fffffz", "HHmmss.ffffffz", "HHmmsszz", "HHmmss.fzz", "HHmmss.ffzz", "HHmmss.fffzz",
                "HHmmss.ffffzz", "HHmmss.fffffzz", "HHmmss.ffffffzz", "HHmmsszzz", "HHmmss.fzzz", "HHmmss.ffzzz", "HHmmss.fffzzz", "HHmmss.ffffzzz", "HHmmss.fffffzzz", "HHmmss.ffffffzzz",
                "HH:mm:ss", "HH:mm:ssz", "HH:mm:ss.f", "HH:mm:ss.ff", "HH:mm:ss.fff", "HH:mm:ss.ffff", "HH:mm:ss.fffff", "HH:mm:ss.ffffff", "HH.mm.ss", "HH.mm.ssz",
                "HH.mm.ss.f", "HH.mm.ss.ff", "HH.mm.ss.fff", "HH.mm.ss.ffff", "HH.mm.ss.fffff"
            };
            // Compact date-time layouts from year alone down to seconds with up to six fraction
            // digits and optional offsets.
            CompactDateFormats = new string[33]
            {
                "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff",
                "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff", "yyyyMMddHHmmssz", "yyyyMMddHHmmss.fz", "yyyyMMddHHmmss.ffz", "yyyyMMddHHmmss.fffz", "yyyyMMddHHmmss.ffffz", "yyyyMMddHHmmss.fffffz", "yyyyMMddHHmmss.ffffffz", "yyyyMMddHHmmsszz",
                "yyyyMMddHHmmss.fzz", "yyyyMMddHHmmss.ffzz", "yyyyMMddHHmmss.fffzz", "yyyyMMddHHmmss.ffffzz", "yyyyMMddHHmmss.fffffzz", "yyyyMMddHHmmss.ffffffzz", "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.fzzz", "yyyyMMddHHmmss.ffzzz", "yyyyMMddHHmmss.fffzzz",
                "yyyyMMddHHmmss.ffffzzz", "yyyyMMddHHmmss.fffffzzz", "yyyyMMddHHmmss.ffffffzzz"
            };
            EmptyDataSet = DicomDataSet.CreateBasic();
        }
        #endregion

        internal DicomAttribute(DicomDataSet dataSet)
        {
            // Reset receives the owning data set; no tag is set by this constructor.
            Reset(dataSet);
        }

        internal DicomAttribute(Keyword keyword, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet)
        {
            SetElement(group, element, dataSet);
        }

        internal DicomAttribute(DicomDataSet dataSet, PixelDataReader pixelData)
        {
            // Fixes the keyword to PixelData and hands the reader to SetKeywordElement instead of
            // storing bytes.
            SetKeywordElement(WelroVo.Enums.Keyword.PixelData, dataSet, pixelData);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet dataSet, PixelDataReader pixelData)
        {
            SetElement(group, element, dataSet, pixelData);
        }

        internal DicomAttribute(Keyword keyword, string value, DicomDataSet dataSet)
        {
            // The keyword and data set are bound before the string is given to ValidateValue.
            SetKeywordElement(keyword, dataSet);
            ValidateValue(value, true);
        }

        internal DicomAttribute(Keyword keyword, ushort value, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            // BitConverter uses the machine's byte order and gives 2 bytes for a ushort.
            SetBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(Keyword keyword, uint value, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            // Same path as the ushort overload, but with 4 bytes.
            SetBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(ushort group, ushort element, byte[] value, DicomDataSet dataSet)
        {
            SetElement(group, element, dataSet);
            SetBytes(value, false);
        }

        internal DicomAttribute(Keyword keyword, byte[] value, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            SetBytes(value, false);
        }

        internal DicomAttribute(Keyword keyword, IEnumerable<DicomDataSet> items, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            // Keeps the caller's enumerable reference directly; no value bytes are set for a
            // sequence.
            sequence = items;
        }

        internal DicomAttribute(Keyword keyword, ushort[] values, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            // The array is turned into bytes and stored through the same SetBytes path as the
            // scalar overloads.
            SetBytes(DicomUtilities.CopyUShortsToBytes(values), false);
        }

        internal DicomAttribute(Keyword keyword, byte[] value, CVRType vr, DicomDataSet dataSet)
        {
            SetKeywordElement(keyword, dataSet);
            // Sets the given VR for the keyword in place of the one chosen by SetKeywordElement.
            SetVR(keyword, vr);
            if (keyword == WelroVo.Enums.Keyword.PixelData)
            {
                // Pixel data is wrapped in a reader that treats the bytes as implicit VR little
                // endian, and the early return leaves ValueBytes unset.
                pixels = PixelDataReader.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, DataSet, false);
                return;
            }
            ValueBytes = value;
        }

        /// <summary>
        /// Builds a new list on each read, so callers can iterate without sharing state between
        /// calls.
        /// </summary>
        private IEnumerable<Validator> GetValidators
        {
            get
            {
                List<Validator> list = new List<Validator>();
                // VRs with an empty case, and any VR not named in the switch, yield an empty list,
                // so no checks run on their values.
                switch (VRType)
                {
                    case CVRType.AE:
                        list.Add(ValidatorAE);
                        break;
                    case CVRType.AT:
                        break;
                    case CVRType.AS:
                        list.Add(ValidatorAS);
                        break;
                    case CVRType.CS:
                        list.Add(ValidatorCS);
                        break;
                    case CVRType.DA:
                        list.Add(ValidatorDA);
                        break;
                    case CVRType.DS:
                        list.Add(ValidatorDS);
                        break;
                    case CVRType.DT:
                        list.Add(ValidatorDT);
                        break;
                    case CVRType.FD:
                    case CVRType.FL:
                        break;
                    case CVRType.IS:
                        list.Add(ValidatorIS);
                        break;
                    case CVRType.LO:
                        list.Add(Validator_NoBackslash);
                        break;
                    case CVRType.LT:
                        break;
                    case CVRType.OB:
                    case CVRType.OD:
                    case CVRType.OF:
                    case CVRType.OS:
                        break;
                    case CVRType.OW:
                        break;
                    case CVRType.PN:
                        // Person names get both the backslash check and the component-delimiter
                        // count check.
                        list.AddRange(new Validator[2] { Validator_NoBackslash, ValidatorPN_ExceedingComponentDelimeters });
                        break;
                    case CVRType.SH:
                        list.Add(Validator_NoBackslash);
                        break;
                    case CVRType.SL:
                    case CVRType.SS:
                    case CVRType.UL:
                    case CVRType.UN:
                    case CVRType.US:
                        break;
                    case CVRType.UI:
                        // UID values are checked for leading or trailing dots, doubled dots,
                        // missing dots, leading zeros and non-numeric characters, in that order.
                        list.AddRange(new Validator[5] { ValidatorUI_DOTStartEnd, ValidatorUI_DOTDouble, ValidatorUI_DOTMissing, ValidatorUI_Leading0, ValidatorUI_NonNumeric });
                        break;
                    case CVRType.SQ:
                        break;
                    case CVRType.ST:
                        break;
                    case CVRType.UR:
                        list.Add(ValidatorUR);
                        break;
                    case CVRType.TM:
                        list.Add(ValidatorTM);
                        break;
                    case CVRType.UC:
                        list.Add(Validator_NoBackslash);
                        break;
                    case CVRType.UT:
                        break;
                }
                // The list order is the order in which checks are returned to the caller.
                return list;
            }
        }
    }
}
