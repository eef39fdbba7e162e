/*
 * Stores and reads an attribute's raw value bytes in `data`. The numeric getters treat `data` as
 * 4-byte int/float or 8-byte double slots picked by index, and return zero when the buffer is
 * missing or too short. GetString decodes the bytes through DicomCharacterSets and caches the
 * trimmed text in keywordText. Writers normalize a string for its VR, encode it and pass it to
 * SetBytes, which clears that cache and pads the buffer to an even length. Pixel data (7FE0,0010)
 * is held in a PixelDataProvider in `pixels` rather than in `data`, both when the element is set
 * up and when bytes are written.
 */
using System;
using System.Text;
using System.Web;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{
  /// <summary>
  /// Class representing information about a specific
  /// attribute from a DICOM dataset.
  /// </summary>
  public partial class DicomAttribute : IDisposable
  {
    /// <summary>
    /// Reads the index-th 4-byte slot, so index 2 reads bytes 8 to 11; a null buffer or one shorter
    /// than 4 bytes gives 0.
    /// </summary>
    internal int GetInt32At(int index)
    {
      if (data != null && data.Length >= 4)
        return BitConverter.ToInt32(data, index * 4);
      return 0;
    }

    internal int GetInt32()
    {
      return GetInt32At(0);
    }

    internal float[] GetFloats()
    {
      // The slot count drops any remainder: a 10-byte buffer yields 2 floats.
      int count = data.Length / 4;
      float[] result = DicomHelpers.CreateFloatArray(count);
      for (int i = 0; i < count; i++)
        result[i] = GetFloatAt(i);
      return result;
    }

    internal float GetFloatAt(int index)
    {
      if (data != null && data.Length >= 4)
        return BitConverter.ToSingle(data, index * 4);
      return 0f;
    }

    internal float GetFloat()
    {
      return GetFloatAt(0);
    }

    internal double[] GetDoubles()
    {
      // A null buffer gives an empty array; otherwise each full 8-byte slot becomes one double, so
      // 20 bytes yield 2.
      int count = data == null ? 0 : data.Length / 8;
      double[] result = new double[count];
      for (int i = 0; i < count; i++)
        result[i] = GetDoubleAt(i);
      return result;
    }

    internal double GetDoubleAt(int index)
    {
      if (data != null && data.Length >= 8)
        return BitConverter.ToDouble(data, index * 8);
      return 0.0;
    }

    internal double GetDouble()
    {
      return GetDoubleAt(0);
    }

    internal int[] ParseInt32Values()
    {
      // Requires Value to be a string array, and each entry must parse as an int or int.Parse
      // throws.
      string[] values = Value as string[];
      int[] result = new int[values.Length];
      for (int i = 0; i < values.Length; i++)
        result[i] = int.Parse(values[i]);
      return result;
    }

    internal string GetString(DicomDataSet dataSet)
    {
      if (data == null)
        return "";

      CVRType vr = CDataDict.FindVR(_Group, _Element, dataSet);
      // an unknown (UN) dictionary entry falls back to the attribute's own VR
      if (vr != (ushort)VRType && vr == 0x554E)
        vr = VRType;

      bool numeric = VRType.IsNumericString;
      bool ownDataSet = dataSet == null || dataSet == DataSet;
      // The cached keywordText is used only when decoding with the attribute's own data set (or
      // none), or for a numeric-string VR; for any other data set the text is decoded afresh each
      // time and is not cached.
      if (ownDataSet | numeric)
      {
        if (keywordText == null)
        {
          string decoded = DicomCharacterSets.DecodeText(dataSet, vr, data);
          keywordText = decoded.TrimEnd(TrimChars);
        }
        return keywordText;
      }

      string result = DicomCharacterSets.DecodeText(dataSet, vr, data);
      // DS, IS, LO, SH
      if (vr == 0x4453 || vr == 0x4953 || vr == 0x4C4F || vr == 0x5348)
        return result.TrimEnd(new char[1]);
      return result.TrimEnd(TrimChars);
    }

    private void SetElement(ushort group, ushort element, DicomDataSet dataSet, PixelDataProvider pixelData)
    {
      Initialize(dataSet);
      _Group = group;
      _Element = element;
      // The VR comes from the dictionary for this tag within the given data set.
      VRType = CDataDict.FindVR(group, element, dataSet);
      // pixel data (7FE0,0010)
      if (group == 0x7FE0 && element == 0x0010)
      {
        pixels = pixelData;
        IsDirty = false;
      }
    }

    private void SetElementByKeyword(Keyword keyword, DicomDataSet dataSet, PixelDataProvider pixelData)
    {
      SetElement(DicomHelpers.GetGroup(keyword), DicomHelpers.GetElement(keyword), dataSet, pixelData);
    }

    private void SetElement(ushort group, ushort element, DicomDataSet dataSet)
    {
      Initialize(dataSet);
      _Group = group;
      _Element = element;
      VRType = CDataDict.FindVR(group, element, dataSet);
      // pixel data (7FE0,0010)
      if (group == 0x7FE0 && element == 0x0010)
      {
        // Unlike the overload that takes a provider, this one leaves pixel data with no provider.
        pixels = null;
        IsDirty = false;
      }
    }

    private void SetElementByKeyword(Keyword keyword, DicomDataSet dataSet)
    {
      SetElement(DicomHelpers.GetGroup(keyword), DicomHelpers.GetElement(keyword), dataSet);
    }

    internal void SetUInt32(uint value)
    {
      SetBytes(BitConverter.GetBytes(value), false);
    }

    internal void SetBytes(byte[] value, bool flag)
    {
      // Pixel data bypasses `data`: the bytes are wrapped in a provider as implicit VR little
      // endian, and flag is passed through to it.
      if (_Group == 0x7FE0 && _Element == 0x0010)
      {
        pixels = PixelDataProvider.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, DataSet, flag);
        return;
      }

      // Clearing the cache makes the next GetString decode the new bytes.
      keywordText = null;
      int length = value.Length;
      // Rounds up to an even length: 5 becomes 6, while 6 stays 6.
      int paddedLength = (length + 1) & (-2);
      data = DicomHelpers.CreateByteArray(paddedLength);
      // When DataLength differs from the input length, the byte at DataLength - 1 gets a pad byte;
      // the copy below writes only the first `length` bytes.
      if (DataLength != length)
      {
        // UI values are padded with a null byte, all others with a space
        data[DataLength - 1] = (byte)((VRType == 0x5549) ? 0 : 32);
      }
      value.CopyTo(data, 0);
    }

    private string NormalizeString(string value)
    {
      switch ((ushort)VRType)
      {
        case 0x4145: // AE
        case 0x4453: // DS
        case 0x4953: // IS
        case 0x4C4F: // LO
        case 0x5348: // SH
          return value.Trim();
        case 0x4353: // CS
          return value.ToUpper().Trim();
        case 0x4441: // DA
        case 0x4454: // DT
        case 0x504E: // PN
        case 0x544D: // TM
          return value.TrimStart();
        case 0x4C54: // LT
        case 0x5354: // ST
        case 0x5554: // UT
          return value.TrimEnd();
        default:
          return value;
      }
    }

    private void SetStringValue(string value, bool validate)
    {
      // Normalizing first means that both encoding and validation see the trimmed text, which is
      // also upper-cased for CS.
      value = NormalizeString(value);
      SetBytes(DicomCharacterSets.EncodeText(DataSet, VRType, value), false);
      if (validate)
        ValidateText(value, DataSet.ValidationTypes, DataSet.ValidationOptions);
    }

    internal void ValidateVRPair(CVRType vr, CVRType otherVr)
    {
      // nothing to check when either side is UN
      if (vr == 0x554E || otherVr == 0x554E)
        return;
      ValidateVrPair(vr, otherVr);
    }
  }
}
