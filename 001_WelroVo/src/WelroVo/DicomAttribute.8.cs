using System;

using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
  /// <summary>
  /// Represents a single DICOM attribute that is stored somewhere within a data set.
  /// </summary>
  public partial class DicomAttribute
  {
    #region Attribute information
    /// <summary>
    /// Determines whether the attribute may hold more than one value, given its VR and the related data set.
    /// </summary>
    /// <param name="vr">Attribute VR</param>
    /// <param name="dataSet">Related data set</param>
    /// <returns>True if the attribute may hold several values, false if not</returns>
    private bool IsValueRequired(ValueRepresentation vr, DicomDataSet dataSet)
    {
      // Odd (private) group with element below 0x0100: the private creator range, which holds a
      // single value.
      if ((Group2 & 1) > 0 && (Element2 & 65280) == 0)
      {
        return false;
      }
      // Element 0 is the group length, which always holds a single value.
      if (Element2 == 0)
      {
        return false;
      }
      // ST, LT, UT and UR values may contain backslashes as text, so they are never split into
      // several values.
      if (IsExtendedLengthVr(vr))
      {
        return false;
      }
      ValueRepresentation dictionaryVr = TagDictionary.ResolveEntry(Group2, Element2, dataSet);
      // Any dictionary multiplicity other than "1" (for example "1-n" or "2") means several values
      // may be present.
      if (TagDictionary.GetMultiplicity(Group2, Element2, dataSet) != "1")
      {
        return true;
      }
      // 21329 = SQ
      if ((IsBinaryVr(vr) || IsBinaryVr(dictionaryVr)) && vr != 21329)
      {
        return true;
      }
      // 21833 = UI
      if (vr == 21833 && dataSet != null)
      {
        return dataSet.ValidationTypes == ValidationTypes.ForQuery;
      }
      return false;
    }

    /// <summary>
    /// Determines whether the VR is one of the text VRs ST, LT, UT or UR
    /// </summary>
    /// <param name="vr">Attribute VR</param>
    /// <returns>True if the VR is ST, LT, UT or UR, false if not</returns>
    private static bool IsExtendedLengthVr(ValueRepresentation vr)
    {
      return vr == 21332
        || vr == 19540
        || vr == 21844
        || vr == 21842;
    }
    #endregion Attribute information

    #region VR lookup
    /// <summary>
    /// Retrieves the correct VR for this attribute instance when encoded as implicit VR (may differ from the standard VR)
    /// </summary>
    /// <param name="dataSet">The data set that "owns" this attribute</param>
    /// <returns>The correct VR for this attribute</returns>
    private ValueRepresentation GetImplicitVr(DicomDataSet dataSet)
    {
      ValueRepresentation vr;
      // The value is read as if encoded in implicit VR little endian, so the VR it yields is
      // derived the way an implicit stream would derive it.
      vr = ReadValue(dataSet, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
      vr = DeriveVr(ValueRepresentation.ToCode(vr), dataSet);
      return vr;
    }

    /// <summary>
    /// Retrieves the correct VR for this attribute instance (may differ from the standard VR)
    /// </summary>
    /// <param name="vrCode">Stored VR of attribute (found in stream or data dictionary)</param>
    /// <param name="dataSet">The data set that "owns" this attribute, and thus holds the curve data value representation</param>
    /// <returns>The correct VR for this attribute (may differ from its standard)</returns>
    private ValueRepresentation DeriveVr(ushort vrCode, DicomDataSet dataSet)
    {
      // Only groups whose high byte matches 20480 (0x5000 to 0x50FF) are remapped; every other tag
      // keeps the VR it came with.
      if ((Group2 & 65280) != 20480)
      {
        return ValueRepresentation.Create(vrCode);
      }
      // Within that group range only elements 274, 276 and 12288 take a VR from the data set;
      // other elements keep their stored VR.
      if (Element2 != 274 && Element2 != 276 && Element2 != 12288)
      {
        return ValueRepresentation.Create(vrCode);
      }
      // Without a data set there is nothing to look up, so the fallback VR is used, the same one
      // as the default case.
      if (dataSet == null)
      {
        return ValueRepresentation.Create(20290);
      }
      // Element 259 in the same group selects the VR of elements 274, 276 and 12288, for example a
      // stored 1 gives 21331 and any value above 4 gives the fallback.
      int dataVr = dataSet.FindAttribute2(Group2, 259).GetUInt16Value();
      switch (dataVr)
      {
        case 0:
          return ValueRepresentation.Create(21843);
        case 1:
          return ValueRepresentation.Create(21331);
        case 2:
          return ValueRepresentation.Create(17996);
        case 3:
          return ValueRepresentation.Create(17988);
        case 4:
          return ValueRepresentation.Create(21324);
        default:
          return ValueRepresentation.Create(20290);
      }
    }

    /// <summary>
    /// Determines whether this attribute is an item, item delimitation or sequence delimitation tag
    /// </summary>
    /// <returns>True if this attribute is one of those tags, false otherwise</returns>
    private bool IsItemDelimiter()
    {
      if (Group2 != 65534)
      {
        return false;
      }
      // Matches 57344, 57357 and 57565, i.e. 0xE000, 0xE00D and 0xE0DD, within group 0xFFFE.
      return Element2 == 57344
        || Element2 == 57357
        || Element2 == 57565;
    }

    /// <summary>
    /// Determines whether a VR read from a stream is followed by a 4-byte value length
    /// </summary>
    /// <param name="vr">VR specified in stream for an attribute</param>
    /// <returns>True if the value length takes 4 bytes, false if it takes 2 bytes</returns>
    private bool HasFourByteLength(ValueRepresentation vr)
    {
      ushort code = ValueRepresentation.ToCode(vr);
      // The first list returns false (2-byte length), the second true (4-byte length), and
      // anything else is logged as a warning.
      switch (code)
      {
        case 16709:
        case 16723:
        case 16724:
        case 17235:
        case 17473:
        case 17491:
        case 17492:
        case 17988:
        case 17996:
        case 18771:
        case 19535:
        case 19540:
        case 20558:
        case 21320:
        case 21324:
        case 21331:
        case 21332:
        case 21581:
        case 21833:
        case 21836:
        case 21843:
        case 23090:
        case 23091:
          return false;
        case 20047:
        case 20290:
        case 20294:
        case 20300:
        case 20311:
        case 21329:
        case 21838:
        case 21842:
        case 21844:
          return true;
        // 8224 and 16191 are logged and treated as 2-byte; all other unknown codes are logged and
        // treated as 4-byte.
        case 8224:
        case 16191:
          Logger.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 2 byte - '" + vr.ToString() + "'");
          return false;
        default:
          Logger.LogMessage(null, LogLevel.L_WARN, "Invalid VR detected - treated as 4 byte - '" + vr.ToString() + "'");
          return true;
      }
    }

    /// <summary>
    /// Gets the combined tag (group and element) of this attribute
    /// </summary>
    /// <returns>The tag as an unsigned 32-bit integer</returns>
    internal uint GetTag()
    {
      return CombineTag(Group2, Element2);
    }

    /// <summary>
    /// Combines two unsigned short integers into one unsigned 32-bit integer
    /// </summary>
    /// <param name="group">Attribute group number</param>
    /// <param name="element">Attribute element number</param>
    /// <returns>The combined unsigned tag value</returns>
    internal static uint CombineTag(ushort group, ushort element)
    {
      // Group goes in the high 16 bits and element in the low 16, e.g. group 0x0028 and element
      // 0x0010 give 0x00280010. The sum cannot carry because element is at most 0xFFFF.
      return ((uint)group << 16) + element;
    }

    /// <summary>
    /// Determines whether the VR is a date or time VR (DA, DT or TM)
    /// </summary>
    /// <param name="vr">VR of an attribute</param>
    /// <returns>True if the VR is DA, DT or TM, false otherwise</returns>
    private bool IsShortLengthVr(ValueRepresentation vr)
    {
      ushort code = ValueRepresentation.ToCode(vr);
      return code == 17473
        || code == 17492
        || code == 21581;
    }

    /// <summary>
    /// Determines whether the VR is DS or IS and such values are to be treated as numbers
    /// </summary>
    /// <param name="vr">VR of an attribute</param>
    /// <returns>True if the VR is DS or IS and the "DSandISAsStrings" setting is off, false otherwise</returns>
    private bool IsNumericStringVr(ValueRepresentation vr)
    {
      // The setting defaults to 1, so DS and IS stay strings unless it is explicitly set to 0.
      if (DicomGlobal.GetRegWord("DSandISAsStrings", 1) > 0)
      {
        return false;
      }
      ushort code = ValueRepresentation.ToCode(vr);
      return code == 17491 || code == 18771;
    }

    /// <summary>
    /// Determines whether a value length read or written for this attribute may be accepted
    /// </summary>
    /// <param name="codec">Codec in use</param>
    /// <param name="length">Value length</param>
    /// <param name="direction">Direction of the transfer</param>
    /// <returns>True if the value length is acceptable, false otherwise</returns>
    private bool IsValueLengthAcceptable(DicomCodec codec, uint length, LogCategory direction)
    {
      // Any direction other than 0 is decided only by whether pixel data is held.
      if (direction != 0)
      {
        return pixels != null;
      }
      // Only tag 32736/16, i.e. (7FE0,0010), can pass in direction 0.
      if (Group2 != 32736 || Element2 != 16)
      {
        return false;
      }
      if (hasCachedValue)
      {
        return false;
      }
      // At depth 0 (top-level data set) the length is accepted; nested (icon) pixel data is
      // accepted only if icon lengths are not ignored or the length is undefined (0xFFFFFFFF).
      if (codec.GetDepth() == 0)
      {
        return true;
      }
      if (!codec.readBehaviours.IgnoreIconLengths)
      {
        return true;
      }
      return length == uint.MaxValue;
    }
    #endregion VR lookup

    /// <summary>
    /// Reveals how many multi-values this attribute has associated with it. It does not mean
    /// that there has to be more than one value, since one or all of the multi-values can
    /// still have zero lengths.
    /// </summary>
    internal int Count
    {
      get
      {
        // An empty attribute has 0 values, although splitting an empty string would give 1.
        if (isEmpty)
        {
          return 0;
        }
        // Each backslash adds one value, so "a\\b\\" gives 3 values, the last of zero length.
        return String.Trim().Split(new char[] { '\\' }).Length;
      }
    }

    /// <summary>
    /// Returns the value of a specific multi-value attribute instance
    /// </summary>
    /// <param name="index">1-based value index of multi-value attribute</param>
    /// <returns>Value as a string</returns>
    internal string GetValueAt(int index)
    {
      if (isEmpty)
      {
        return "";
      }
      // Index is 1-based; 0, negative or past-the-end indexes return an empty string instead of
      // throwing.
      string[] values = String.Trim().Split(new char[] { '\\' });
      if (index <= 0 || index > values.Length)
      {
        return "";
      }
      return values[index - 1];
    }

    /// <summary>
    /// Returns the value of this attribute data, regardless of the VR type or value multiplicity
    /// </summary>
    public object Value
    {
      get
      {
        // Index 0 asks for the whole value rather than a single entry.
        return GetValue(0, parentDataSet);
      }
    }

    /// <summary>
    /// Returns a specific value of this attribute instance (for multi-value attributes only)
    /// </summary>
    /// <param name="Index">1-based value index</param>
    /// <returns>Value at specified index</returns>
    public object this[int Index]
    {
      get
      {
        return GetValue(Index, parentDataSet);
      }
    }

    /// <summary>
    /// Returns the value of this attribute data, according to the specified data set context
    /// </summary>
    /// <param name="ds">Data set context to use to retrieve value.</param>
    /// <returns>Value of attribute as an object type.</returns>
    public object ValueInContext(DicomDataSet ds)
    {
      return GetValue(0, ds);
    }

    /// <summary>
    /// Returns the sub-value count for this attribute (for multi-value attributes only)
    /// </summary>
    /// <returns>Value count</returns>
    internal int GetValueCount()
    {
      // Unlike Count this neither trims nor checks for empty, so an empty value still counts as 1.
      return String.Split(new char[] { '\\' }).Length;
    }

    /// <summary>
    /// Returns the specified value as an integer
    /// </summary>
    /// <param name="index">1-based index of value to get</param>
    /// <returns>The value as an integer</returns>
    internal int GetIntValue(int index)
    {
      // int.Parse throws on an empty or non-numeric entry, which includes an index out of range.
      return int.Parse(GetValueAt(index));
    }

    /// <summary>
    /// Determines whether the attribute length can be longer than one value - i.e. whether it is a
    /// multi-value attribute or not.
    /// </summary>
    public bool IsMultiple
    {
      get
      {
        return IsValueRequired(Reader, parentDataSet);
      }
    }

    /// <summary>
    /// Gets whether this attribute is private (from its group number)
    /// </summary>
    public bool IsPrivate
    {
      get
      {
        // An odd group number marks a private tag.
        return (Group & 1) > 0;
      }
    }

    /// <summary>
    /// Gets the description for this attribute ("Group Length" for group length elements).
    /// </summary>
    public string Description
    {
      get
      {
        if (Element2 == 0)
        {
          return "Group Length";
        }
        return TagDictionary.GetElementName(Group2, Element2, parentDataSet);
      }
    }

    /// <summary>
    /// Gets the Value Multiplicity (or VM) of this attribute
    /// </summary>
    public int VM
    {
      get
      {
        // Index -1 makes GetValue return the value count instead of a value.
        return System.Convert.ToInt32(GetValue(-1, null));
      }
    }
  }
}
