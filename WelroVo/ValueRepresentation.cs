/*
 * Models a two-character value-representation code packed into one ushort and maps it to
 * validation data. Parse and ToString convert between the two-letter text and the packed number,
 * and Create and the constructors wrap a raw number. PrefixLength, MaxLength, IsLongLength,
 * IsTextual and ResolveRule each switch on that single code field. ResolveRule hands out one of a
 * set of static ValueRule objects that the static constructor builds once and every instance
 * shares, and it uses the data set only to choose the query variants.
 */
using System.Text.RegularExpressions;

internal class ValueRepresentation
{
    /// <summary>
    /// The only instance state. It stays 0 when the parameterless constructor is used, and 0
    /// matches no constant below, so every switch then takes its default branch.
    /// </summary>
    private ushort code;

    /// <summary>
    /// Each constant holds two 8-bit characters, the first in the high byte, which is the layout
    /// Parse builds and ToString reads back.
    /// </summary>
    public const ushort UnsignedShortCode = 0x5553;

    public const ushort UnknownCode = 0x554E;

    public const ushort FloatDoubleCode = 0x4644;

    public const ushort SignedLongCode = 0x534C;

    public const ushort UnsignedLongCode = 0x554C;

    public const ushort OtherLongCode = 0x4F4C;

    public const ushort FloatCode = 0x464C;

    public const ushort SignedShortCode = 0x5353;

    public const ushort OtherWordCode = 0x4F57;

    public const ushort AttributeTagCode = 0x4154;

    public const ushort SequenceCode = 0x5351;

    public const ushort OtherByteCode = 0x4F42;

    public const ushort IntegerStringCode = 0x4953;

    public const ushort ApplicationEntityCode = 0x4145;

    public const ushort CodeStringCode = 0x4353;

    public const ushort DecimalStringCode = 0x4453;

    public const ushort ShortStringCode = 0x5348;

    public const ushort LongStringCode = 0x4C4F;

    public const ushort PersonNameCode = 0x504E;

    public const ushort UniqueIdCode = 0x5549;

    public const ushort ShortTextCode = 0x5354;

    public const ushort LongTextCode = 0x4C54;

    public const ushort UnlimitedTextCode = 0x5554;

    public const ushort UniversalResourceCode = 0x5552;

    public const ushort AgeStringCode = 0x4153;

    public const ushort DateCode = 0x4441;

    public const ushort DateTimeCode = 0x4454;

    public const ushort TimeCode = 0x544D;

    public const ushort ExtraCodeOne = 0x5A32;

    public const ushort ExtraCodeTwo = 0x5A33;

    public const ushort ExtraCodeThree = 0x5A34;

    public const ushort ExtraCodeFour = 0x5A35;

    public const ushort PdCode = 0x5044;

    public const ushort OtherFloatCode = 0x4F46;

    public const ushort OtherDoubleCode = 0x4F44;

    public const ushort NoCode = 0x4E4F;

    public const ushort SpaceCode = 0x2020;

    public const ushort UnreadableCode = 0x3F3F;

    /// <summary>
    /// These rule fields are shared by all instances and are assigned only in the static
    /// constructor at the end of the class.
    /// </summary>
    private static ValueRule uidRule;

    private static ValueRule queryUidRule;

    private static ValueRule codeStringRule;

    private static ValueRule queryCodeStringRule;

    private static ValueRule ageRule;

    private static ValueRule applicationEntityRule;

    private static ValueRule decimalStringRule;

    private static ValueRule integerStringRule;

    private static ValueRule stringRule;

    private static ValueRule dateRule;

    private static ValueRule timeRule;

    private static ValueRule dateTimeRule;

    private static ValueRule textRule;

    private static ValueRule personNameRule;

    /// <summary>
    /// Only the age-string code has a non-zero prefix length, 4; every other code, including
    /// unknown ones, gives 0.
    /// </summary>
    public uint PrefixLength()
    {
        if (code == AgeStringCode)
        {
            return 4;
        }

        return 0;
    }

    /// <summary>
    /// Returns null for any code without a case here, such as the binary, numeric and sequence
    /// codes, so callers must handle a missing rule. The data set is read only in the unique-id and
    /// code-string cases, which means a null data set fails only for those two codes.
    /// </summary>
    public ValueRule ResolveRule(WelroVo.DicomDataSet dataSet)
    {
        switch (code)
        {
            case UniqueIdCode:
                // A data set flagged for query validation gets the looser pattern, so query values
                // that the strict pattern would reject can still pass.
                if (dataSet.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery))
                {
                    return queryUidRule;
                }

                return uidRule;
            case CodeStringCode:
                if (dataSet.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery))
                {
                    return queryCodeStringRule;
                }

                return codeStringRule;
            case AgeStringCode:
                return ageRule;
            case ApplicationEntityCode:
                return applicationEntityRule;
            case DecimalStringCode:
                return decimalStringRule;
            case IntegerStringCode:
                return integerStringRule;
            // Both string codes share one rule object, so changing stringRule changes validation
            // for both.
            case LongStringCode:
            case ShortStringCode:
                return stringRule;
            case DateCode:
                return dateRule;
            case TimeCode:
                return timeRule;
            case DateTimeCode:
                return dateTimeRule;
            case LongTextCode:
            case ShortTextCode:
            case UniversalResourceCode:
            case UnlimitedTextCode:
                return textRule;
            case PersonNameCode:
                return personNameRule;
            default:
                return null;
        }
    }

    /// <summary>
    /// The default branch covers every unlisted code as well as the two labelled ones, and returns
    /// one less than uint.MaxValue (4294967294).
    /// </summary>
    public uint MaxLength()
    {
        switch (code)
        {
            case ApplicationEntityCode:
                return 16;
            case AgeStringCode:
                return 4;
            case CodeStringCode:
                return 16;
            case DateCode:
                return 8;
            case DecimalStringCode:
                return 16;
            case DateTimeCode:
                return 26;
            case IntegerStringCode:
                return 12;
            case LongStringCode:
                return 64;
            case LongTextCode:
                return 10240;
            case PersonNameCode:
                return 192;
            case ShortStringCode:
                return 16;
            case ShortTextCode:
                return 1024;
            case TimeCode:
                return 16;
            case UniqueIdCode:
                return 64;
            case UniversalResourceCode:
            case UnlimitedTextCode:
            default:
                return 4294967294U;
        }
    }

    /// <summary>
    /// Only the codes listed here return true; every other code, including 0 from the parameterless
    /// constructor, returns false.
    /// </summary>
    public bool IsLongLength()
    {
        switch (code)
        {
            case ApplicationEntityCode:
            case AgeStringCode:
            case CodeStringCode:
            case DateCode:
            case DecimalStringCode:
            case DateTimeCode:
            case IntegerStringCode:
            case LongStringCode:
            case LongTextCode:
            case PersonNameCode:
            case ShortStringCode:
            case ShortTextCode:
            case TimeCode:
            case UniqueIdCode:
            case UniversalResourceCode:
            case UnlimitedTextCode:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// These are the same four codes that ResolveRule maps to textRule.
    /// </summary>
    public bool IsTextual()
    {
        switch (code)
        {
            case LongTextCode:
            case ShortTextCode:
            case UniversalResourceCode:
            case UnlimitedTextCode:
                return true;
            default:
                return false;
        }
    }

    public ValueRepresentation()
    {
    }

    public ValueRepresentation(ushort value)
    {
        code = value;
    }

    /// <summary>
    /// Compares the packed code with a raw number. The operand vr is dereferenced, so a null
    /// reference on the left throws NullReferenceException.
    /// </summary>
    public static bool operator ==(ValueRepresentation vr, ushort value)
    {
        return vr.code == value;
    }

    public static bool operator !=(ValueRepresentation vr, ushort value)
    {
        return !(vr.code == value);
    }

    #region Equality Testers

    /// <summary>
    /// Equality depends only on the code, so two separate instances built from the same number are
    /// equal.
    /// </summary>
    public override bool Equals(object a)
    {
        ValueRepresentation other = a as ValueRepresentation;
        return other != null && other.code == code;
    }

    /// <summary>
    /// The hash is the code itself, which keeps it consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return code;
    }
    #endregion

    /// <summary>
    /// Has the same effect as the ushort constructor and sets the code through an object
    /// initializer.
    /// </summary>
    public static ValueRepresentation Create(ushort value)
    {
        return new ValueRepresentation
        {
            code = value
        };
    }

    /// <summary>
    /// The first character becomes the high byte and the second the low byte; for example, "AB"
    /// gives (0x41 &lt;&lt; 8) + 0x42 = 0x4142. A string shorter than two characters throws
    /// IndexOutOfRangeException, and any characters after the first two are ignored.
    /// </summary>
    public static ValueRepresentation Parse(string text)
    {
        return new ValueRepresentation
        {
            code = (ushort)((text[0] << 8) + text[1])
        };
    }


    public static ushort ToCode(ValueRepresentation vr)
    {
        return vr.code;
    }

    /// <summary>
    /// Reverses Parse by turning the high byte and the low byte back into characters, so 0x4142
    /// gives "AB".
    /// </summary>
    public override string ToString()
    {
        return new string((char)(code >> 8), 1) + new string((char)(code & 0xFF), 1);
    }

    /// <summary>
    /// Groups the regex check, the length bound and the required flag that ResolveRule returns for
    /// a code.
    /// </summary>
    internal class ValueRule
    {
        internal Regex ValuePattern;

        /// <summary>
        /// No rule built in this class sets this pattern, so it is null in all of them.
        /// </summary>
        internal Regex AltPattern;

        /// <summary>
        /// This value is separate from the outer MaxLength() and is set per rule in the static
        /// constructor.
        /// </summary>
        internal int MaxLength;

        /// <summary>
        /// Among the rules built here, only personNameRule sets this to true.
        /// </summary>
        internal bool IsRequired;

        internal ValueRule(Regex valuePattern, Regex altPattern, int maxLength, bool isRequired)
        {
            ValuePattern = valuePattern;
            AltPattern = altPattern;
            MaxLength = maxLength;
            IsRequired = isRequired;
        }
    }

    /// <summary>
    /// Runs once, before the first use of the class, and reads static patterns from DicomAttribute.
    /// Those patterns must therefore already be set when it runs, or the rules would hold null
    /// patterns.
    /// </summary>
    static ValueRepresentation()
    {
        uidRule = new ValueRule(WelroVo.DicomAttribute.OidPattern, null, 454, false);
        queryUidRule = new ValueRule(WelroVo.DicomAttribute.LooseOidPattern, null, 454, false);
        codeStringRule = new ValueRule(WelroVo.DicomAttribute.CodeStringPattern, null, 453, false);
        queryCodeStringRule = new ValueRule(WelroVo.DicomAttribute.ValuePatternFour, null, 453, false);

        ageRule = new ValueRule(WelroVo.DicomAttribute.AgePattern, null, 455, false);
        applicationEntityRule = new ValueRule(WelroVo.DicomAttribute.NoLineBreaksPattern, null, 456, false);
        decimalStringRule = new ValueRule(WelroVo.DicomAttribute.DecimalStringPattern, null, 457, false);
        integerStringRule = new ValueRule(WelroVo.DicomAttribute.IntegerStringPattern, null, 458, false);
        stringRule = new ValueRule(WelroVo.DicomAttribute.NoControlCharsPattern, null, 459, false);
        dateRule = new ValueRule(WelroVo.DicomAttribute.DatePattern, null, 460, false);
        timeRule = new ValueRule(WelroVo.DicomAttribute.TimePattern, null, 461, false);
        dateTimeRule = new ValueRule(WelroVo.DicomAttribute.DateTimePattern, null, 462, false);
        // The text and person-name rules carry no value pattern, so any check for them can rest
        // only on the length and required fields.
        textRule = new ValueRule(null, null, 481, false);
        personNameRule = new ValueRule(null, null, 462, true);
    }
}
