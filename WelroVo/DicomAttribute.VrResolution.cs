/*
 * Converts attribute values to strings, settles an attribute's value representation, parses a
 * value from raw bytes, and maps the value representation to an element type and width.
 * FormatDecimalString is static and uses only its arguments and DicomGlobal settings.
 * ResolveValueRepresentation sets VRType, and GetVRTypeInfo later reads it. LoadFromBytes depends
 * on TransferSyntaxUID and SourceOffset already being set on the attribute, or on the data set's
 * OriginalTS.
 */
namespace WelroVo
{
  using System;
  using System.Globalization;
  using System.IO;
  using WelroVo.DicomUIDs;
  using WelroVo.Enums;
  #nullable enable annotations

  /// <summary>
  /// Represents a DICOM attribute as defined in the DICOM standard.
  /// </summary>
  public partial class DicomAttribute : IDisposable
  {
    /// <summary>
    /// Doubles get special handling: NaN becomes empty, and the extremes and infinities become
    /// fixed 16-character strings. Other doubles are either printed at full precision or narrowed
    /// to float. Every other value goes through invariant-culture conversion.
    /// </summary>
    private static string FormatDecimalString(
      object attribute_value,
      CVRType vr,
      WelroVo.Enums.Keyword keyword)
    {
      if (attribute_value is double)
      {
        double d = (double) attribute_value;
        if (double.IsNaN(d))
          return string.Empty;
        if (d == double.MaxValue || d == double.PositiveInfinity)
          return "9999999999999999";
        if (d == double.MinValue || d == double.NegativeInfinity)
          return "-999999999999999";
        // Full precision needs the global flag. An empty keyword list turns it on for every
        // keyword, and a non-empty list turns it on only for the keywords it holds.
        bool fullPrecision = DicomGlobal.PreserveDoublePrecision && (DicomGlobal.DoublePrecisionDSAttributes.Count == 0 || DicomGlobal.DoublePrecisionDSAttributes.Contains(keyword));
        if (fullPrecision)
        {
          string previous = "";
          int precision = 17;
          string s1;
          // Starting at G17, precision goes up until the output stops changing or carries no
          // exponent. So a value that prints as plain digits at G17 leaves the loop after one pass
          // with precision 18.
          while (true)
          {
            s1 = Convert.ToDouble(attribute_value).ToString(string.Format("G{0}", precision), NumberFormatInfo.InvariantInfo);
            if (s1 == previous)
              break;
            previous = s1;
            precision++;
            if (!s1.ToUpper().Contains("E"))
              break;
          }
          int length = Convert.ToDouble(attribute_value).ToString(string.Format("G{0}", precision - 1), NumberFormatInfo.InvariantInfo).Length;
          // Output with a decimal point is reformatted with a fixed-point pattern. Output without
          // one uses a G width equal to the length of the last G string.
          string format = s1.Contains(".") ? "0.0###########################" : string.Format("G{0}", length);
          s1 = Convert.ToDouble(attribute_value).ToString(format, NumberFormatInfo.InvariantInfo);
          // Output is capped at 16 characters. Trailing zeros are trimmed only when there is a
          // separator, so integer zeros are never stripped.
          if (s1.Contains(".") || s1.Contains(","))
            return s1.Substring(0, Math.Min(16, s1.Length)).TrimEnd('0');
          return s1.Substring(0, Math.Min(16, s1.Length));
        }
        // Outside full-precision mode, the double is narrowed to float and then falls through to
        // the general conversion below.
        attribute_value = Convert.ToSingle(attribute_value);
      }
      if (attribute_value is QueryLevel && (QueryLevel) attribute_value == QueryLevel.IMAGE)
        return "IMAGE";
      // Text value representations lose only trailing SpaceChars. All others are trimmed at both
      // ends.
      if (vr.IsText)
        return Convert.ToString(attribute_value, NumberFormatInfo.InvariantInfo).TrimEnd(DicomAttribute.SpaceChars);
      return Convert.ToString(attribute_value, NumberFormatInfo.InvariantInfo).Trim();
    }

    private void SetValueByKeyword(WelroVo.Enums.Keyword keyword, CVRType vr) => this.ResolveValueRepresentation(DicomHelpers.GetGroup(keyword), DicomHelpers.GetElement(keyword), vr);

    private void ResolveValueRepresentation(ushort group, ushort element, CVRType vr)
    {
      // 8224 means the value representation comes from the data dictionary, looked up by this
      // attribute's own _Group and _Element rather than the arguments.
      if (vr == 8224)
      {
        this.VRType = CDataDict.FindVR(this._Group, this._Element, this.DataSet);
        this.VRType = this.LookUpVR((ushort) this.VRType, null);
      }
      else
        this.VRType = vr;
      // This check runs before the next one, so the forced 20548 is then kept only when the
      // attribute's own _Group is 32736.
      if (group == 32736 && element == 16)
        this.VRType = (CVRType) 20548;
      if (this.VRType == 20548 && this._Group != 32736)
        this.VRType = (CVRType) 20311;
    }

    private void LoadFromBytes(byte[] bytes, DicomDataSet dataSet)
    {
      // The reader is given the transfer syntax, a nesting level of 1, and a starting byte count
      // equal to SourceOffset. Sequence loading is forced to be immediate, and all bytes are read
      // in one ReadValue call.
      StreamSourceEntry reader = new StreamSourceEntry(new MemoryStream(bytes), true, ScanMode.Default, true, null, 0L);
      UID uid = this.TransferSyntaxUID;
      if (uid == null)
        uid = (UID) dataSet.OriginalTS;
      reader.SetTransferSyntax((string) uid);
      reader.ReadOptionsCache = DicomGlobal.DefaultReadBehaviour;
      if (reader.ReadOptionsCache == null)
        reader.ReadOptionsCache = new ReadBehaviours();
      reader.ReadOptionsCache.DelayedSequenceLoad = false;
      reader.SetNestingLevel(1);
      reader.bytesRead = this.SourceOffset;
      this.ReadValue(reader, ScanMode.Default, dataSet, (uint) bytes.Length, false, out bool _, null);
    }

    /// <summary>
    /// Maps each value-representation code to a CLR type code and a per-value byte width. Only
    /// 16724 sets isTag, and unmatched codes fall back to String with a width of 1.
    /// </summary>
    private void GetVRTypeInfo(out bool isTag, out int size, out TypeCode typeCode)
    {
      isTag = false;
      switch ((ushort) this.VRType)
      {
        case 16724:
          typeCode = TypeCode.UInt32;
          size = 4;
          isTag = true;
          break;
        case 17988:
        case 20292:
          typeCode = TypeCode.Double;
          size = 8;
          break;
        case 17996:
        case 20294:
          typeCode = TypeCode.Single;
          size = 4;
          break;
        case 20290:
        case 21838:
          typeCode = TypeCode.Byte;
          size = 1;
          break;
        case 20300:
        case 21836:
          typeCode = TypeCode.UInt32;
          size = 4;
          break;
        case 20311:
        case 21843:
        case 23091:
          typeCode = TypeCode.UInt16;
          size = 2;
          break;
        case 21324:
          typeCode = TypeCode.Int32;
          size = 4;
          break;
        case 21331:
        case 23090:
        case 23093:
          typeCode = TypeCode.Int16;
          size = 2;
          break;
        default:
          typeCode = TypeCode.String;
          size = 1;
          break;
      }
    }
  }
}
