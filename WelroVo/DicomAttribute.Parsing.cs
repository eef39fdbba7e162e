/*
 * Turns an attribute's text values into typed values according to a numeric VR code, and answers
 * VR questions about the attribute's group and element. ParseAll runs ParseValue over every value
 * and replaces anything that is not of the requested type with that type's default. ParseValue
 * returns null while the attribute is dirty, and returns the raw string when a value is empty or
 * fails to parse. NeedsValidation combines IsTextVR, HasLongLength and dictionary lookups.
 * ResolveImplicitVR passes the resolved VR through LookUpVR, which can swap in a VR chosen from a
 * sibling attribute.
 */
using System;
using System.Globalization;
using WelroVo.Enums;

namespace WelroVo
{
  public partial class DicomAttribute : IDisposable
  {
    private VR_Base[] ParseAll<VR_Base>(CVRType vr, string[] values)
    {
      VR_Base[] results;
      int i;
      // Results keep the order and count of the input values. Each one is the parsed value, or the
      // type's default where a part is empty or does not parse.
      for (results = new VR_Base[values.Length], i = 0; i < values.Length; ++i)
      {
        // The DicomException for an unlisted code is not caught here, so it aborts the whole
        // array. A null from a dirty attribute becomes the default value.
        object parsed = this.ParseValue(values[i], vr);
        results[i] = parsed is VR_Base ? (VR_Base) parsed : default (VR_Base);
      }
      return results;
    }

    private object ParseValue(string value, CVRType vr)
    {
      DateTime parsedDate;
      double parsedDouble;
      int parsedInt;
      if (this.IsDirty)
        return null;
      if (value.Length == 0)
        return value;
      try
      {
        // Each listed code tries one invariant-culture parse and falls back to the original
        // string.
        switch ((ushort) vr)
        {
          case 17473:
            if (DateTime.TryParseExact(value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AllowTrailingWhite, out parsedDate))
              return parsedDate;
            return value;
          case 17491:
            if (double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out parsedDouble))
              return parsedDouble;
            return value;
          case 17492:
            if (DateTime.TryParseExact(value, DateFormatsFull, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AllowTrailingWhite, out parsedDate))
              return parsedDate;
            return value;
          case 18771:
            if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out parsedInt))
              return parsedInt;
            return value;
          case 21581:
            if (DateTime.TryParseExact(value, DateFormatsCompact, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AllowTrailingWhite, out parsedDate))
              return parsedDate;
            return value;
          default:
            throw new DicomException(null, 106);
        }
      }
      catch (FormatException)
      {
        return value;
      }
    }

    private bool HasLongLength(CVRType vr)
    {
      switch ((ushort) vr)
      {
        case 20290:
        case 20292:
        case 20294:
        case 20311:
        case 20548:
        case 21838:
        case 23093:
          return true;
        default:
          return false;
      }
    }

    private bool NeedsValidation(CVRType vr, DicomDataSet dataSet)
    {
      // An odd group whose element high byte is zero is skipped. For example, group 9 with element
      // 16 gives 16 & 65280 = 0.
      if ((_Group & 1) > 0 && (_Element & 65280) == 0)
        return false;
      if (_Element == 0)
        return false;
      if (IsTextVR(vr))
        return false;
      CVRType dictionaryVr = CDataDict.FindVR(_Group, _Element, dataSet);
      // Any multiplicity string other than exactly "1" needs validation.
      if (CDataDict.FindVM(_Group, _Element, dataSet) != "1")
        return true;
      // Either this VR or the dictionary VR being long-length is enough, except when this VR is
      // 21329.
      if ((this.HasLongLength(vr) || this.HasLongLength(dictionaryVr)) && vr != 21329)
        return true;
      if (vr == 21833 && dataSet != null)
        return dataSet.ValidationTypes == ValidationTypes.ForQuery;
      return false;
    }

    private static bool IsTextVR(CVRType vr)
    {
      switch ((ushort) vr)
      {
        case 19540:
        case 21332:
        case 21842:
        case 21844:
          return true;
        default:
          return false;
      }
    }

    private CVRType ResolveImplicitVR(DicomDataSet dataSet)
    {
      return this.LookUpVR((ushort) this.ResolveVR(dataSet, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian), dataSet);
    }

    private CVRType LookUpVR(ushort vr, DicomDataSet dataSet)
    {
      // Only groups whose high byte matches 20480 qualify, e.g. 20482 & 65280 = 20480.
      if ((_Group & 65280) != 20480)
        return (CVRType) vr;
      if (_Element != 274 && _Element != 276 && _Element != 12288)
        return (CVRType) vr;
      if (dataSet == null)
        return (CVRType) 20290;
      // Element 259 of the same group selects the VR. Values 0 to 4 map to specific codes, and
      // anything else falls back to 20290.
      switch (dataSet.GetAttributeByTag(_Group, 259).ReadUInt16())
      {
        case 0:
          return (CVRType) 21843;
        case 1:
          return (CVRType) 21331;
        case 2:
          return (CVRType) 17996;
        case 3:
          return (CVRType) 17988;
        case 4:
          return (CVRType) 21324;
        default:
          return (CVRType) 20290;
      }
    }

    private bool IsItemDelimiter()
    {
      if (_Group != 65534)
        return false;
      // Only these three elements in group 65534 count as delimiters.
      return _Element == 57344 || _Element == 57357 || _Element == 57565;
    }
  }
}
