/*
 * Wraps a two-character type code packed into a ushort, high byte first, and maps each code to
 * length limits, string and text groupings and the validator used to check its values. A static
 * constructor builds the shared validators once. The date, time and date-time validators call Func
 * fields, and those Funcs share one helper that parses each hyphen-separated part against a format
 * list. Instances convert implicitly to and from ushort and two-character strings, compare against
 * raw ushort codes, and are serialized through the Value data member.
 */
using WelroVo.Enums;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace WelroVo
{
    [DataContract]
    internal class CVRType
    {
        /// <summary>
        /// Each code holds its first character in the high byte and its second in the low byte, the
        /// same layout that ToString and the string conversion use.
        /// </summary>
        public const ushort AE = 0x4145;
        public const ushort AS = 0x4153;
        public const ushort AT = 0x4154;
        public const ushort CS = 0x4353;
        public const ushort DA = 0x4441;
        public const ushort DS = 0x4453;
        public const ushort DT = 0x4454;
        public const ushort FL = 0x464C;
        public const ushort FD = 0x4644;
        public const ushort IS = 0x4953;
        public const ushort LO = 0x4C4F;
        public const ushort LT = 0x4C54;
        public const ushort OB = 0x4F42;
        public const ushort OD = 0x4F44;
        public const ushort OF = 0x4F46;
        public const ushort OL = 0x4F4C;
        public const ushort OV = 0x4F56;
        public const ushort OW = 0x4F57;
        public const ushort PN = 0x504E;
        public const ushort SH = 0x5348;
        public const ushort SL = 0x534C;
        public const ushort SQ = 0x5351;
        public const ushort SS = 0x5353;
        public const ushort ST = 0x5354;
        public const ushort SV = 0x5356;
        public const ushort TM = 0x544D;
        public const ushort UC = 0x5543;
        public const ushort UI = 0x5549;
        public const ushort UL = 0x554C;
        public const ushort UN = 0x554E;
        public const ushort UR = 0x5552;
        public const ushort US = 0x5553;
        public const ushort UT = 0x5554;
        public const ushort UV = 0x5556;
        public const ushort Z2 = 0x5A32;
        public const ushort Z3 = 0x5A33;
        public const ushort Z4 = 0x5A34;
        public const ushort Z5 = 0x5A35;
        public const ushort PD = 0x5044;

        public const ushort NO = 0x4E4F;
        public const ushort Blank = (ushort)' ' << 8 | (ushort)' ';
        public const ushort QuQu = (ushort)'?' << 8 | (ushort)'?';
        public const ushort IU = (ushort)'I' << 8 | (ushort)'U';

        /// <summary>
        /// Returns true when any part fails to parse. Every part is parsed even after a failure,
        /// because &amp;= does not short-circuit. Value is overwritten on each pass, so it ends as
        /// the last part's result. For 1987.08.09-1987.08.10 both halves must match a format, and
        /// Value holds the second date.
        /// </summary>
        private static bool FailureParseAgainstFormats(out DateTime Value, string s, string[] Formats)
        {
            bool valid = true;
            Value = default(DateTime);
            var parts = s.Split('-'); //e.g. 1987.08.09-1987.08.10
            int part = 0;
            while (part < parts.Length)
            {
                var p = parts[part];
                // NoCurrentDateDefault keeps a time-only format from taking today's date, and
                // AllowTrailingWhite accepts trailing padding spaces.
                valid &= DateTime.TryParseExact(p, Formats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out Value);
                part++;
            }
            return !valid;
        }

        /// <summary>
        /// Each validator pairs a pattern or parse check with a number passed on as its code. The
        /// Func fields are set further down this constructor, so the validators that take them
        /// call them through a lambda that reads the field when a value is checked.
        /// </summary>
        static CVRType()
        {
            Validator_NoBackslash = new DicomAttribute.Validator(DicomAttribute.BackslashPattern, 800, false);
            ValidatorAE = new DicomAttribute.Validator(DicomAttribute.NoLineBreakPattern, 803, true);
            ValidatorAS = new DicomAttribute.Validator(DicomAttribute.AgePattern, 804, true);
            ValidatorCS = new DicomAttribute.Validator(DicomAttribute.NonCodeCharPattern, 805, false);
            ValidatorDA = new DicomAttribute.Validator(s => IllegalTryParseDate(s), DicomAttribute.DatePattern, 806, true);
            ValidatorDS = new DicomAttribute.Validator(DicomAttribute.DecimalStringPattern, 807, true);
            ValidatorDT = new DicomAttribute.Validator(s => IllegalTryParseDateTime(s), DicomAttribute.DateTimePattern, 808, true);
            ValidatorIS = new DicomAttribute.Validator(DicomAttribute.IntegerStringPattern, 809, true);
            // The check returns true when a value has more than four '^' separators. A^B^C^D^E has
            // four and is not flagged; A^B^C^D^E^F has five and is. Unlike most validators here,
            // it takes only a check and a code, with no pattern.
            ValidatorPN_ExceedingComponentDelimeters = new DicomAttribute.Validator(new Func<string, bool>(s => (from x in s where x == '^' select true).Count() > 4), 811);
            ValidatorTM = new DicomAttribute.Validator(s => IllegalTryParseTime(s), DicomAttribute.TimePattern, 812, true);
            // The check returns true when Uri.IsWellFormedUriString rejects the value as both a
            // relative and an absolute URI. It is paired with the backslash pattern.
            ValidatorUR = new DicomAttribute.Validator(new Func<string, bool>(s => !Uri.IsWellFormedUriString(s, UriKind.RelativeOrAbsolute)), DicomAttribute.BackslashPattern, 813, false);
            ValidatorUI_DOTStartEnd = new DicomAttribute.Validator(DicomAttribute.LeadingOrTrailingDotPattern, 814, false);
            ValidatorUI_DOTDouble = new DicomAttribute.Validator(DicomAttribute.RepeatedDotPattern, 815, false);
            ValidatorUI_DOTMissing = new DicomAttribute.Validator(DicomAttribute.NoDotPattern, 816, false);
            ValidatorUI_Leading0 = new DicomAttribute.Validator(DicomAttribute.LeadingZeroPattern, 817, false);
            ValidatorUI_NonNumeric = new DicomAttribute.Validator(DicomAttribute.NonNumericPattern, 818, false);

            // Time values use DateFormats2 and, unlike the date checks below, get no range check.
            // The out value only satisfies the helper's signature.
            IllegalTryParseTime = s => { DateTime Value;/*dummy*/ return FailureParseAgainstFormats(out Value, s, DicomAttribute.DateFormats2); };

            IllegalTryParseDate = s =>
            {
                DateTime Value;
                bool invalid = FailureParseAgainstFormats(out Value, s, DicomAttribute.DateFormats);
                if (!invalid) //format o.k.
                    invalid = Value < DicomGlobal.ValidDateMin || Value > DicomGlobal.ValidDateMax; //year out of range
                return invalid;
            };

            IllegalTryParseDateTime = s =>
            {
                DateTime Value;
                // Follows the same flow as the date check, but against CompactDateFormats.
                bool invalid = FailureParseAgainstFormats(out Value, s, DicomAttribute.CompactDateFormats); //same year range
                if (!invalid)
                    invalid = Value < DicomGlobal.ValidDateMin || Value > DicomGlobal.ValidDateMax; //year out of range
                return invalid;
            };
            ValidatorString = new DicomAttribute.Validator(DicomAttribute.PrintableTextPattern, 459, false);
            // The UI pair share code 454 and the CS pair share 453, so the code alone does not
            // tell the query variant from the basic one. RegEx picks between them.
            ValidatorUIBasic = new DicomAttribute.Validator(DicomAttribute.UidPattern, 454, false);
            ValidatorUIQuery = new DicomAttribute.Validator(DicomAttribute.LooseUidPattern, 454, false);
            ValidatorCSBasic = new DicomAttribute.Validator(DicomAttribute.CodeStringPattern, 453, false);
            ValidatorCSQuery = new DicomAttribute.Validator(DicomAttribute.ValidationPatternFour, 453, false);
            // The check always returns false, so this validator never flags a value by its
            // content.
            ValidatorText = new DicomAttribute.Validator(s => false, 481); //a text can contain almost everything
        }

        /// <summary>
        /// Leaves Value at zero, which matches none of the codes. MaxLength then falls to its
        /// default, and RegEx returns null.
        /// </summary>
        public CVRType() { }
        public CVRType(ushort val)
        {
            Value = val;
        }

        ushort _value;
        /// <summary>
        /// The setter is private, but the data contract serializer can still set it through the
        /// DataMember attribute. The conversion operators set it with object initializers from
        /// inside the class.
        /// </summary>
        [DataMember]
        public ushort Value
        {
            get { return _value; }
            private set { _value = value; }
        }

        public uint MinLength
        {
            get
            {
                // Only AS has a nonzero minimum, and it equals AS's maximum of 4 in MaxLength,
                // which fixes the length.
                return Value == AS ? 0x4u : 0x0u;
            }
        }

        /// <summary>
        /// Returns the largest length allowed for the code. DA, DT and TM widen when VO.ForQuery is
        /// set: DA grows from 8 to 18, DT from 26 to 54 and TM from 16 to 28. Codes not listed,
        /// including the default 0, fall back to 0xFFFFFFFE.
        /// </summary>
        public uint MaxLength(ValidationOptions VO)
        {
            switch (Value)
            {
                case OB: return 0xFFFFFFFEu; //undefined possibly up to 4GB
                case OW: return 0xFFFFFFFEu;
                case OF: return 0xFFFFFFFBu;
                case OV: return 0xFFFFFFFEu;
                case OL: return 0xFFFFFFFEu;
                case OD: return 0xFFFFFFF7u;
                case UN: return 0xFFFFFFFEu;

                case CS: return 0x10u;
                case DA: return VO.ForQuery ? 0x12u : 0x8u;
                case DS: return 0x10u;
                case DT: return VO.ForQuery ? 0x36u : 0x1Au;
                case FD: return 0x8u;
                case FL: return 0x4u;
                case IS: return 0xCu;
                case LO: return 0x40u;
                case LT: return 0x2800u;
                case PN: return 0x40u;
                case SH: return 0x10u;
                case SL: return 0x4u;
                case SS: return 0x2u;
                case ST: return 0x400u;
                case TM: return VO.ForQuery ? 0x1Cu : 0x10u;
                case UI: return 0x40u;
                case UL: return 0x4u;
                case US: return 0x2u;
                case UT: return 0xFFFFFFFDu;

                case AE: return 0x10u;
                case AS: return 0x4u;
                case AT: return 0x4u;


                default:
                    return 0xFFFFFFFEu; //undefined
            }
        }


        /// <summary>
        /// True for the codes grouped here, which include the numeric strings DS and IS and the AS
        /// code. Binary codes, SQ and unlisted codes return false.
        /// </summary>
        public bool isString
        {
            get
            {
                switch (Value)
                {
                    #region strings
                    case AE:
                    case CS:
                    case DA:
                    case DS:
                    case DT:
                    case IS:
                    case LO:

                    case LT:
                    case PN:
                    case SH:
                    case ST:
                    case TM:

                    case UC:
                    case UI:
                    case UR:
                    case UT:
                    case AS:

                        return true;

                    default: return false;
                        #endregion
                }
            }
        }

        /// <summary>
        /// A subset of isString: every code that returns true here also returns true there.
        /// </summary>
        public bool isText
        {
            get
            {
                switch (Value)
                {
                    #region texts
                    case LT:
                    case ST:
                    case UT:

                    case UR:
                        return true;

                    default: return false;
                        #endregion
                }
            }
        }

        #region validators

        static internal readonly DicomAttribute.Validator Validator_NoBackslash;
        static internal readonly DicomAttribute.Validator ValidatorAE;
        static internal readonly DicomAttribute.Validator ValidatorAS;
        static internal readonly DicomAttribute.Validator ValidatorCS;
        static internal readonly DicomAttribute.Validator ValidatorDA;
        static internal readonly DicomAttribute.Validator ValidatorDS;
        static internal readonly DicomAttribute.Validator ValidatorDT;
        static internal readonly DicomAttribute.Validator ValidatorIS;
        static internal Func<string, bool> IllegalTryParseTime;
        static internal Func<string, bool> IllegalTryParseDate;
        static internal Func<string, bool> IllegalTryParseDateTime;

        static internal readonly DicomAttribute.Validator ValidatorPN_ExceedingComponentDelimeters;
        static internal readonly DicomAttribute.Validator ValidatorString;
        static internal readonly DicomAttribute.Validator ValidatorTM;
        static internal readonly DicomAttribute.Validator ValidatorUR;
        static internal readonly DicomAttribute.Validator ValidatorUI_DOTStartEnd;
        static internal readonly DicomAttribute.Validator ValidatorUI_DOTDouble;
        static internal readonly DicomAttribute.Validator ValidatorUI_DOTMissing;
        static internal readonly DicomAttribute.Validator ValidatorUI_Leading0;
        static internal readonly DicomAttribute.Validator ValidatorUI_NonNumeric;

        private static readonly DicomAttribute.Validator ValidatorUIBasic;
        private static readonly DicomAttribute.Validator ValidatorUIQuery;
        private static readonly DicomAttribute.Validator ValidatorCSBasic;
        private static readonly DicomAttribute.Validator ValidatorCSQuery;
        private static readonly DicomAttribute.Validator ValidatorText;

        /// <summary>
        /// DS and IS also return true from isString, so both properties hold for them.
        /// </summary>
        public bool isNumericString
        {
            get { return Value == DS || Value == IS; }
        }

        /// <summary>
        /// Returns the validator for the code, or null for any code not listed, such as PN or the
        /// binary codes, so callers must check for null. The dataset is read only for UI and CS,
        /// where a ForQuery validation type selects the query validator. For every other code it is
        /// never touched.
        /// </summary>
        public DicomAttribute.Validator RegEx(DicomDataSet dataset)
        {
            switch (Value)
            {
                case UI: return dataset.HasValidationType(ValidationTypes.ForQuery) ? ValidatorUIQuery : ValidatorUIBasic;
                case AS: return ValidatorAS;
                case DA: return ValidatorDA;
                case IS: return ValidatorIS;

                case AE: return ValidatorAE;
                case TM: return ValidatorTM;
                case DT: return ValidatorDT;

                case DS: return ValidatorDS;
                case LT:
                case ST:
                case UR:
                case UT: return ValidatorText;
                case SH:
                case LO:
                case UC: return ValidatorString;
                case CS: return dataset.HasValidationType(ValidationTypes.ForQuery) ? ValidatorCSQuery : ValidatorCSBasic;

                default: return null;
            }
        }

        #endregion

        #region overloads
        public static bool operator ==(CVRType vr1, ushort value)
        {
            // A null vr1 throws here, because Value is read without a check.
            return vr1.Value == value;
        }

        public static bool operator !=(CVRType vr1, ushort value)
        {
            return !(vr1.Value == value);
        }

        /// <summary>
        /// Only another CVRType with the same Value counts as equal. A boxed ushort does not, even
        /// though == accepts a ushort.
        /// </summary>
        public override bool Equals(object a)
        {
            var other = a as CVRType;
            return !ReferenceEquals(other, null) && other.Value == Value;
        }

        public override int GetHashCode()
        {
            // The ushort code widens to int, so equal instances get the same hash, consistent with
            // Equals.
            return Value;
        }

        public static implicit operator CVRType(ushort value)
        {
            return new CVRType { Value = value };
        }

        public static implicit operator CVRType(string value)
        {
            // Takes the first character as the high byte and the second as the low byte, so "XY"
            // becomes ('X' << 8) + 'Y'. Any further characters are ignored, and a null or
            // one-character string throws.
            return new CVRType { Value = (ushort)((value[0] << 8) + value[1]) };
        }

        public static implicit operator ushort(CVRType value)
        {
            // A null CVRType throws here, because Value is read directly.
            return value.Value;
        }

        public override string ToString()
        {
            // Reverses the packing, high byte first and then low byte. A code built from a
            // two-character string therefore converts back to that string when both characters fit
            // in a byte.
            return new string((char)(Value >> 8), 1) + new string((char)(Value & 0xFF), 1);
        }
        #endregion
    }
}
