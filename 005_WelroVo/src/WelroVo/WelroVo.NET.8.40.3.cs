/*
 * Represents a two-character type code packed into a ushort, with the first character in the high
 * byte and the second in the low byte, and answers questions about that code: its length limits,
 * whether it counts as string, text or numeric-string, and which validator applies to it. Codes
 * can be built from a ushort or a two-character string and turned back into text with ToString.
 * RegEx pairs each code with a shared static Validator holding DicomAttribute patterns and an
 * error number. For UI and CS, that choice also depends on whether the dataset is validated for
 * query.
 */
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Windows.Forms;
using WelroVo.IODModules;
using WelroVo.Enums;
using System.Windows;
using System.Web;
using System.Web.Services.Protocols;
using System.Numerics;
using System.Timers;

namespace WelroVo
{
    /// <summary>
    /// Only Value is marked as a data member, so the packed code is the whole serialized state.
    /// </summary>
    [DataContract]
    class CVRType
    {
        /// <summary>
        /// Holds an accept pattern, a reject pattern, an error number and a recurse flag. Either
        /// pattern may be null, as ValidatorText and ValidatorPN show.
        /// </summary>
        internal class Validator
        {
            internal Validator(Regex GoodRegexP, Regex BadRegexP, int errorP, bool RecurseP)
            {
                GoodRegex = GoodRegexP;
                BadRegex = BadRegexP;
                error = errorP;
                Recurse = RecurseP;
            }

            internal Regex BadRegex;
            internal Regex GoodRegex;
            internal int error;
            internal bool Recurse;
        }

        /// <summary>
        /// Most constants pack their own two-letter name, for example US as 0x5553 ('U' in the high
        /// byte, 'S' in the low byte), so they compare directly with values built by the string
        /// conversion.
        /// </summary>
        public const ushort US = 0x5553;
        public const ushort UN = 0x554E;
        public const ushort FD = 0x4644;
        public const ushort SL = 0x534C;
        public const ushort UL = 0x554C;
        public const ushort OL = 0x4F4C;
        public const ushort FL = 0x464C;
        public const ushort SS = 0x5353;
        public const ushort OW = 0x4F57;
        public const ushort AT = 0x4154;
        public const ushort SQ = 0x5351;
        public const ushort OB = 0x4F42;
        public const ushort IS = 0x4953;
        public const ushort AE = 0x4145;
        public const ushort CS = 0x4353;
        public const ushort DS = 0x4453;
        public const ushort SH = 0x5348;
        public const ushort LO = 0x4C4F;
        public const ushort PN = 0x504E;
        public const ushort UI = 0x5549;
        public const ushort ST = 0x5354;
        public const ushort LT = 0x4C54;
        public const ushort UT = 0x5554;
        public const ushort UR = 0x5552;
        public const ushort AS = 0x4153;
        public const ushort DA = 0x4441;
        public const ushort DT = 0x4454;
        public const ushort TM = 0x544D;
        public const ushort ZValueTwo = 0x5A32;
        public const ushort ZValueThree = 0x5A33;
        public const ushort ZValueFour = 0x5A34;
        public const ushort ZValueFive = 0x5A35;
        public const ushort PD = 0x5044;
        public const ushort OF = 0x4F46;
        public const ushort OD = 0x4F44;
        public const ushort NO = 0x4E4F;
        public const ushort UC = 0x5543;
        public const ushort Blank = 0x2020;
        public const ushort QuestionMarks = 0x3F3F;
        public const ushort IU = 0x4955;

        /// <summary>
        /// These validators are static and shared by every instance, so RegEx hands out the same
        /// objects each time. Their fields are internal and writable, so changing one affects every
        /// code that uses it.
        /// </summary>
        static readonly Validator ValidatorUIBasic = new Validator(DicomAttribute.UidPattern, null, 0x01C6, false);
        /// <summary>
        /// The query variants use looser or wildcard patterns and keep the same error number as
        /// their basic counterparts.
        /// </summary>
        static readonly Validator ValidatorUIQuery = new Validator(DicomAttribute.LooseUidPattern, null, 0x01C6, false);
        static readonly Validator ValidatorCSBasic = new Validator(DicomAttribute.CodeStringPattern, null, 0x01C5, false);
        static readonly Validator ValidatorCSQuery = new Validator(DicomAttribute.WildcardCodeStringPattern, null, 0x01C5, false);
        static readonly Validator ValidatorAS = new Validator(DicomAttribute.AgeStringPattern, null, 0x01C7, false);
        static readonly Validator ValidatorAE = new Validator(DicomAttribute.TextPattern, null, 0x01C8, false);
        static readonly Validator ValidatorDS = new Validator(DicomAttribute.DecimalStringPattern, null, 0x01C9, false);
        static readonly Validator ValidatorIS = new Validator(DicomAttribute.IntegerStringPattern, null, 0x01CA, false);
        static readonly Validator ValidatorString = new Validator(DicomAttribute.ControlCharPattern, null, 0x01cb, false);
        static readonly Validator ValidatorDA = new Validator(DicomAttribute.DatePattern, null, 0x01cc, false);
        static readonly Validator ValidatorTM = new Validator(DicomAttribute.TimePattern, null, 0x01cd, false);
        static readonly Validator ValidatorDT = new Validator(DicomAttribute.DateTimePattern, null, 0x01ce, false);
        /// <summary>
        /// Neither text nor PN carries a pattern; PN is the only validator with Recurse set.
        /// </summary>
        static readonly Validator ValidatorText = new Validator(null, null, 0x01E1, false);
        static readonly Validator ValidatorPN = new Validator(null, null, 0x01ce, true);

        ushort _value;

        /// <summary>
        /// Leaves Value at 0, which matches none of the named constants.
        /// </summary>
        public CVRType() { }

        public CVRType(ushort val)
        {
            Value = val;
        }

        [DataMember]
        public ushort Value
        {
            get { return _value; }
            private set { _value = value; }
        }
       
        /// <summary>
        /// Only AS has a nonzero minimum, and its minimum equals its maximum, so an AS value must
        /// be exactly 4 long.
        /// </summary>
        public uint MinLength
        {
            get
            {
                if (Value == AS)
                {
                    return 4;
                }
                return 0;
            }
        }
        /// <summary>
        /// The listed codes have fixed limits, for example PN 192 and LT 10240. UR, UT and every
        /// unlisted code fall through to 0xfffffffe.
        /// </summary>
        public uint MaxLength
        {
            get
            {
                
                if (Value == AS)
                {
                    return 4;
                }
                if (Value == AE)
                {
                    return 16;
                }
                if (Value == CS)
                {
                    return 16;
                }
                if (Value == DA)
                {
                    return 8;
                }
                if (Value == DS)
                {
                    return 16;
                }
                if (Value == DT)
                {
                    return 26;
                }
                if (Value == IS)
                {
                    return 12;
                }
                if (Value == LO)
                {
                    return 64;
                }
                if (Value == LT)
                {
                    return 10240;  
                }
                if (Value == PN)
                {
                    return 192;
                }
                if (Value == SH)
                {
                    return 16;
                }
                if (Value == ST)
                {
                    return 1024;
                }
                if (Value == TM)
                {
                    return 16;
                }
                if (Value == UI)
                {
                    return 64;
                }
                if (Value == UR)
                {
                    return 0xfffffffe;
                }
                if (Value == UT)
                {
                    return 0xfffffffe; // max length of 2^32-2;
                }
                return 0xfffffffe; // max length of 2^32-2;
            }
        }

        /// <summary>
        /// Returns true for seventeen codes. The four isText codes and the two isNumericString
        /// codes are among them, so one value can be true for several of these properties.
        /// </summary>
        public bool isString
        {
            get
            {
                if (Value == AE)
                {
                    return true;
                }
                if (Value == AS)
                {
                    return true;
                }
                if (Value == CS)
                {
                    return true;
                }
                if (Value == DA)
                {
                    return true;
                }
                if (Value == DS)
                {
                    return true;
                }
                if (Value == DT)
                {
                    return true;
                }
                if (Value == IS)
                {
                    return true;
                }
                if (Value == LO)
                {
                    return true;
                }
                if (Value == LT)
                {
                    return true;
                }
                if (Value == PN)
                {
                    return true;
                }
                if (Value == SH)
                {
                    return true;
                }
                if (Value == ST)
                {
                    return true;
                }
                if (Value == TM)
                {
                    return true;
                }
                if (Value == UC)
                {
                    return true;
                }
                if (Value == UI)
                {
                    return true;
                }
                if (Value == UR)
                {
                    return true;
                }
                if (Value == UT)
                {
                    return true;
                }
                return false;
            }
        }

        public bool isText
        {
            get
            {
                if (Value == LT)
                {
                    return true;
                }
                if (Value == ST)
                {
                    return true;
                }
                if (Value == UR)
                {
                    return true;
                }
                if (Value == UT)
                {
                    return true;
                }
                return false;
            }
        }

        public bool isNumericString
        {
            get
            {
                if (Value == DS)
                {
                    return true;
                }
                if (Value == IS)
                {
                    return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// Codes without an entry, such as US, SQ or the Z codes, yield null, so callers must
        /// handle a missing validator.
        /// </summary>
        public Validator RegEx(DicomDataSet dataset)
        {
            if (Value == UI) 
            { 
                // A dataset marked ForQuery gets the loose UID pattern instead of the strict one,
                // so values with query syntax pass.
                if (dataset.HasValidationType(ValidationTypes.ForQuery)) 
                {
                    return ValidatorUIQuery; 
                }
                return ValidatorUIBasic; 
            }
            if (Value == CS)
            {
                if (dataset.HasValidationType(ValidationTypes.ForQuery))
                {
                    return ValidatorCSQuery;
                }
                return ValidatorCSBasic; 
            }
            if (Value == AS) { return ValidatorAS; }
            if (Value == AE) { return ValidatorAE; }
            if (Value == DS) { return ValidatorDS; }
            if (Value == IS) { return ValidatorIS; }

            // LT, ST, UR and UT share ValidatorText, which has no patterns. LO, SH and UC share
            // ValidatorString, which applies the control-character pattern.
            if (Value == LT) { return ValidatorText; }
            if (Value == LO) { return ValidatorString; }
            if (Value == SH) { return ValidatorString; }
            if (Value == UC) { return ValidatorString; }
            if (Value == ST) { return ValidatorText; }
            if (Value == UR) { return ValidatorText; }
            if (Value == UT) { return ValidatorText; }

            if (Value == DA) { return ValidatorDA; }
            if (Value == TM) { return ValidatorTM; }
            if (Value == DT) { return ValidatorDT; }
            if (Value == PN) { return ValidatorPN; }

            return null;
        }
        
        /// <summary>
        /// Compares the packed value with a raw ushort. vr1 is dereferenced, so a null CVRType
        /// throws a NullReferenceException instead of comparing unequal.
        /// </summary>
        public static bool operator ==(CVRType vr1, ushort value) { return (vr1.Value == value); }
        public static bool operator !=(CVRType vr1, ushort value) { return (vr1.Value != value); }
        /// <summary>
        /// Equality holds only between CVRType instances. Equals with a boxed ushort returns false
        /// even when == with that ushort returns true.
        /// </summary>
        public override bool Equals(object obj)
        {
            CVRType other = obj as CVRType;
            return !ReferenceEquals(other, null) && other.Value == this.Value;
        }
        /// <summary>
        /// Uses the packed value itself as the hash, so equal codes hash alike, as Equals needs.
        /// </summary>
        public override int GetHashCode() { return Value; }

        /// <summary>
        /// The object initializer can set Value because the private setter is reachable from inside
        /// the class.
        /// </summary>
        public static implicit operator CVRType(ushort value) { return new CVRType() { Value = value }; }
        /// <summary>
        /// Needs a string of at least two characters, or indexing throws; any characters after the
        /// second are ignored. Example: "PN" gives ('P' 0x50 &lt;&lt; 8) + 'N' 0x4E = 0x504E, which
        /// equals PN. A character above 0xFF carries past the high byte and is lost in the ushort
        /// cast.
        /// </summary>
        public static implicit operator CVRType(string value) { return new CVRType() { Value = (ushort)((value[0] << 8) + value[1]) }; }
        /// <summary>
        /// Lets a CVRType stand wherever a ushort is expected, including comparisons against the
        /// constants.
        /// </summary>
        public static implicit operator ushort(CVRType value) { return value.Value; }

        /// <summary>
        /// Reverses the string conversion by splitting the high byte and the low byte into one
        /// character each. For example, 0x4441 becomes "DA".
        /// </summary>
        public override string ToString()
        {
            return new string((char)(Value >> 8), 1) + new string((char)(Value & 0xff), 1);
        }
    }
}
