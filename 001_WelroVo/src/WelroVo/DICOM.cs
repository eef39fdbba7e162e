/*
 * Turns an attribute's value into display text and reads range bounds out of its text. RawData,
 * DateTimeFrom and DateTimeTo read the stored bytes or text. FormatValue picks one rendering by
 * checking, in order: null, the pixel-data tag pair, the Reader code, and whether the value is
 * multiple. ToString and ToLongString only pass it different format strings. AsDataSetCollection
 * turns SequenceItems into a DicomDataSetCollection and writes it back to the field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace WelroVo
{
  public partial class DicomAttribute
  {
    public Array RawData
    {
      get
      {
        // This is the same group/element pair that FormatValue reports as "Pixel data". Its bytes
        // come from parentDataSet.Pixels when that is set, and from RawData2 otherwise.
        if (Group2 == (ushort) 32736 && Element2 == (ushort) 16 && parentDataSet.Pixels != null)
          return parentDataSet.Pixels.ar(parentDataSet);
        return RawData2;
      }
    }

    public System.DateTime DateTimeFrom
    {
      get
      {
        // The text is read before the isEmpty check, so an empty attribute still returns the open
        // lower bound.
        string text = String;
        if (isEmpty)
          return DicomGlobal.MinimumDateTime;
        // A leading dash means the range has no start. For "A-B" only "A" is converted; a text
        // with no dash is converted whole, so From and To give the same value.
        if (text.StartsWith("-"))
          return DicomGlobal.MinimumDateTime;
        int dash = text.IndexOf("-");
        object value;
        if (dash == -1)
          value = ConvertValue(text, Reader);
        else
          value = ConvertValue(text.Substring(0, dash), Reader);
        // If conversion yields anything other than a DateTime, the open bound is returned instead
        // of an exception.
        if (!(value is System.DateTime))
          return DicomGlobal.MinimumDateTime;
        return (System.DateTime) value;
      }
    }

    public System.DateTime DateTimeTo
    {
      get
      {
        string text = String;
        if (isEmpty)
          return DicomGlobal.MaximumDateTime;
        // A trailing dash means the range has no end, so the upper bound stays open at
        // MaximumDateTime.
        if (text.EndsWith("-"))
          return DicomGlobal.MaximumDateTime;
        int dash = text.IndexOf("-");
        object value;
        if (dash == -1)
          value = ConvertValue(text, Reader);
        else
          value = ConvertValue(text.Substring(dash + 1), Reader);
        if (!(value is System.DateTime))
          return DicomGlobal.MaximumDateTime;
        return (System.DateTime) value;
      }
    }

    internal string Tags
    {
      get
      {
        return "(" + this.Group2.ToString("X4") + "," + this.Element2.ToString("X4") + ")";
      }
    }

    internal static string FormatTag(uint tag)
    {
      // The high 16 bits are the group and the low 16 bits the element; tag 0x00100020 gives
      // "(0010,0020)".
      return string.Format("({0:X4},{1:X4})", (object) (tag >> 16), (object) (tag & 65535u));
    }

    internal string ToLongString()
    {
      return this.FormatValue("{0:G} ({0:X}H)", "{0:d} ({1})", "{0:HH:mm:ss} ({1})");
    }

    public override string ToString()
    {
      return this.FormatValue("{0:g}", "{0:d}", "{0:HH:mm:ss}");
    }

    public string ToString(string Format)
    {
      return this.FormatValue(Format, "d", "t");
    }

    internal string FormatValue(string format, string dateFormat, string timeFormat)
    {
      // Null is checked first, so none of the type-specific branches below ever see a null
      // attribute.
      if (IsNull)
        return "{null}";

      if (Group2 == (ushort) 32736 && Element2 == (ushort) 16)
        return "Pixel data";

      if (Reader == (ushort) 21329)
      {
        if (SequenceItems == null)
          return "Sequence";
        if (!(SequenceItems is DicomDataSetCollection))
          return "Sequence of datasets";
        return string.Format("Sequence of {0} datasets", (object) (SequenceItems as DicomDataSetCollection).Count);
      }

      if (Reader == (ushort) 21838)
      {
        int length = RawData2.Length;
        StringBuilder bytesText = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", (object) length));
        if (length <= 0)
          return bytesText.ToString();
        // At most 10 bytes are listed. For 12 bytes, indexes 0 to 9 each get ", " (none equals
        // 11), then "..." follows.
        int shownBytes = Math.Min(length, 10);
        bytesText.Append(" (");
        for (int index = 0; index < shownBytes; index++)
        {
          bytesText.Append(RawData2[index].ToString("X2"));
          if (index != length - 1)
            bytesText.Append(", ");
        }
        if (length != shownBytes)
          bytesText.Append("...");
        bytesText.Append(")");
        return bytesText.ToString();
      }

      if (IsMultiple)
      {
        Array values = Value as Array;
        if (values == null)
          return Value.ToString();
        int count = values.Length;
        StringBuilder arrayText = new StringBuilder(string.Format("Array of {0} elements", (object) count));
        if (count <= 0)
          return arrayText.ToString();
        // At most 5 values are listed. The separator test uses the full count, so a truncated list
        // ends in ", ...".
        int shownValues = Math.Min(count, 5);
        arrayText.Append(" (");
        for (int index = 0; index < shownValues; index++)
        {
          object item = values.GetValue(index);
          if (item == null)
            arrayText.Append("{null}");
          else if (Reader == (ushort) 16724)
            arrayText.Append(FormatTag((uint) item));
          else
            arrayText.Append(item.ToString());
          if (index != count - 1)
            arrayText.Append(", ");
        }
        if (count != shownValues)
          arrayText.Append("...");
        arrayText.Append(")");
        return arrayText.ToString();
      }

      // A single value under this code is written as a tag, the same way as in the array branch.
      if (Reader == (ushort) 16724)
        return FormatTag((uint) Value);

      // Date and time formats get the converted value as {0} and the raw text as {1}; ToLongString
      // shows both.
      if (Reader == (ushort) 17473)
        return string.Format(dateFormat, Value, (object) String);

      if (Reader == (ushort) 21581)
        return string.Format(timeFormat, Value, (object) String);

      // When the value's text is a key in DicomGlobal.m, the matching entry is appended in
      // parentheses.
      if (Reader == (ushort) 21833 && Value != null && DicomGlobal.m.ContainsKey(Value.ToString()))
        return string.Concat(new object[] { Value, " (", DicomGlobal.m[Value.ToString()], ")" });

      if (Value == null)
        return "";

      // For this code, the format is applied only when it is non-empty; the codes checked next
      // always get it.
      if (format != "" && Reader == (ushort) 21843)
        return string.Format(format, Value);

      if (Reader == (ushort) 21836 || Reader == (ushort) 20300 || Reader == (ushort) 21331 || Reader == (ushort) 21324)
        return string.Format(format, Value);

      return Value.ToString();
    }

    internal DicomDataSetCollection AsDataSetCollection()
    {
      if (SequenceItems == null)
        return SequenceItems as DicomDataSetCollection;
      if (SequenceItems is DicomDataSetCollection)
        return SequenceItems as DicomDataSetCollection;
      DicomDataSetCollection collection = new DicomDataSetCollection();
      foreach (DicomDataSet dataSet in SequenceItems)
        collection.Add(dataSet);
      // The converted collection replaces SequenceItems, so later calls return that same instance
      // without copying again.
      SequenceItems = collection;
      return SequenceItems as DicomDataSetCollection;
    }
  }

}
