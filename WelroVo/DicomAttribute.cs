/*
 * Validates one DICOM attribute's value text against the validation options and reports each
 * problem as a warning on the validation context, also logging it. ValidateValues is the entry
 * point: it filters out cases that need no checking, checks value counts, and hands text and
 * string values to ValidateAttribute. ValidateAttribute checks query ranges for date and time
 * values and the length of each value against ValidateValueLength. It also runs the pattern
 * validators and applies a character-set check. Problems are recorded rather than thrown, so
 * validation goes on after the first error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Linq;
using WelroVo.DicomUIDs;
using System.Security.Cryptography;

namespace WelroVo
{
  /// <summary>
  /// Single DICOM attribute
  /// </summary>
  public partial class DicomAttribute : IDisposable
  {
    /// <summary>
    /// Prefix passed to the logger ahead of every validation message written in this code.
    /// </summary>
    private const string OffendingAttributeText = "Offending attribute! ";

    private const ushort DateVr = 0x4441;          // "DA"
    private const ushort TimeVr = 0x544D;          // "TM"
    private const ushort DateTimeVr = 0x4454;      // "DT"
    private const ushort PersonNameVr = 0x504E;    // "PN"
    private const ushort LongTextVr = 0x4C54;      // "LT"
    private const ushort ShortTextVr = 0x5354;     // "ST"
    private const ushort UnlimitedTextVr = 0x5554; // "UT"

    internal static readonly Regex OidPattern;
    internal static readonly Regex LooseOidPattern;
    internal static readonly Regex CodeStringPattern;
    internal static readonly Regex ValuePatternFour;
    internal static readonly Regex NoControlCharsPattern;
    internal static readonly Regex AttributeNamePattern;
    internal static readonly Regex NoLineBreaksPattern;
    internal static readonly Regex AgePattern;
    internal static readonly Regex DecimalStringPattern;
    internal static readonly Regex IntegerStringPattern;
    internal static readonly Regex DatePattern;
    internal static readonly Regex TimePattern;
    internal static readonly Regex DateTimePattern;
    internal static readonly Regex LeadingTrailingDotPattern;
    internal static readonly Regex RepeatedDotPattern;
    internal static readonly Regex NoDotPattern;
    internal static readonly Regex LeadingZeroPattern;
    internal static readonly Regex NonNumericPattern;
    internal static readonly Regex InvalidCodeStringCharPattern;
    internal static readonly Regex BackslashPattern;
    internal static readonly char[] SpaceChars;
    internal static readonly char[] TrimChars;
    internal static DicomAttribute DefaultAttribute;
    internal static readonly string[] DateFormatsFull;
    internal static readonly string[] DateFormats;
    internal static readonly string[] DateFormatsCompact;
    private static readonly DicomDataSet EmptyDataSet;
    private string keywordText;

    internal DicomDataSet DataSet;

    private DicomAttribute.DelayedDataRoutine delayedData;

    private ushort[] HeaderWords;
    private uint[] Lengths;
    internal bool IsDirty;
    internal bool CoreEncoding;
    private bool isDirty;
    private object storedValue;
    private CVRType representation;
    private long SourceOffset;
    private UID TransferSyntaxUID;
    private string bulkDataUri;
    private object pendingValue;

    internal void ValidateAttribute(ValidationContext context, string value, Stack<ItemLocation> location)
    {
      ValidationOptions options = context.Options;

      // In query mode a date, time or date-time value containing a hyphen is treated as a range.
      // The whole string is length-checked first. A validator whose pattern matches the whole
      // range raises one warning and ends validation of this value.
      if(options.ForQuery && (VRType == DateVr || VRType == TimeVr || VRType == DateTimeVr) && value.Contains("-"))
      {
        ValidateValueLength(context, location, 0, value, VRType.MaxLength(options));
        foreach(Validator validator in GetValidators)
        {
          if(validator.MatchesPattern(value))
          {
            DicomValidationException rangeError = new DicomValidationException(validator.Position, value, this, location, 0);
            context.AddWarning(rangeError);
            Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, OffendingAttributeText, rangeError.Message);
            return;
          }
        }
        // Empty pieces are removed, so "20200101-20201231" gives two parts and "-20201231" gives
        // one. Each part has no hyphen, so the recursive call goes down the normal path and does
        // not recurse again.
        string[] parts = value.Split(new char[]{ '-' }, StringSplitOptions.RemoveEmptyEntries);
        for(int part = 0; part < parts.Length; part++)
        {
          this.ValidateAttribute(context, parts[part], location);
        }
        return;
      }

      if(options.DataLength)
      {
        string[] values = new string[]{ value };
        if(VRType == PersonNameVr)
        {
          // A person name with more than two '=' signs gets warning 810. For example, "A=B=C=D"
          // has three signs, so it warns and still splits into four groups that are checked below.
          if(value.Count(ch => ch == '=') > 2)
          {
            DicomValidationException groupError = new DicomValidationException(810, value, this, location, 0);
            context.AddWarning(groupError);
            Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, OffendingAttributeText, groupError.Message);
          }
          values = value.Split(new char[]{ '=' });
        }
        else if(VRType != LongTextVr && VRType != ShortTextVr && VRType != UnlimitedTextVr)
        {
          values = value.Split(new char[]{ '\\' });
        }

        for(int index = 0; index < values.Length; index++)
        {
          string item = values[index];
          uint maxLength = VRType.MaxLength(options);
          this.ValidateValueLength(context, location, index, item, maxLength);
          // Unlike the range branch, this loop does not stop at the first match. With Detailed
          // set, every matching validator adds its own warning for the item.
          foreach(Validator validator in GetValidators)
          {
            if(options.Detailed && validator.Matches(item))
            {
              DicomValidationException valueError = new DicomValidationException(validator.Position, item, this, location, index);
              context.AddWarning(valueError);
              Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, OffendingAttributeText, valueError.Message);
            }
          }
        }
      }

      if(!options.CharacterSet)
      {
        return;
      }
      // The character-set check runs only when the validation data set has no Specific Character
      // Set value. A value matching AttributeNamePattern then gets warning 801.
      if(!string.IsNullOrEmpty(DataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String))
      {
        return;
      }
      if(AttributeNamePattern.IsMatch(value))
      {
        DicomValidationException charsetError = new DicomValidationException(801, value, this, location, 0);
        context.AddWarning(charsetError);
        Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, OffendingAttributeText, charsetError.Message);
      }
    }

    private void ValidateValueLength(ValidationContext context, Stack<ItemLocation> location, int index, string value, uint maxLength)
    {
      // A value exactly as long as the maximum passes. Only longer values get warning 802, which
      // carries the VR name and the limit.
      if(value.Length <= maxLength)
      {
        return;
      }
      DicomValidationException error = new DicomValidationException(802, value, VRType.ToString(), maxLength.ToString(), this, location, index);
      context.AddWarning(error);
      Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, OffendingAttributeText, error.Message);
    }

    internal void ValidateValues(ValidationContext context, string value, Stack<ItemLocation> location)
    {
      ValidationOptions options = context.Options;
      // With no options enabled, nothing is checked and no warnings are added.
      if(options.Equals(ValidationOptions.None))
      {
        return;
      }
      if(this.data == null)
      {
        return;
      }
      if(!options.PrivateAttributes && IsPrivate)
      {
        return;
      }
      // Text VRs skip the value-count check, since their content is not split into multiple
      // values.
      if(VRType.IsText)
      {
        this.ValidateAttribute(context, value, location);
        return;
      }
      if(VRType.IsString)
      {
        // The value count for string VRs is the number of backslash-separated pieces, so "A\B\C"
        // counts as three.
        this.ValidateValueCount(context, value.Split(new char[]{ '\\' }).Length, value, location);
        this.ValidateAttribute(context, value, location);
        return;
      }
      if(this.data == null || this.data.Length == 0)
      {
        return;
      }
      this.GetVRTypeInfo(out _, out int valueSize, out _);
      // For binary VRs the count comes from the byte length divided by the size of one value. For
      // example, 12 bytes with a 4-byte value size gives 3 values.
      int valueCount = this.data.Length / valueSize;
      this.ValidateValueCount(context, valueCount, value, location);
    }
  }
}
