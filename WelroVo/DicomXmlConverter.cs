/*
 * Converts a DICOM data set to and from the native DICOM XML model by building a NativeDicomModel
 * attribute list and running it through XmlSerializer. WriteXml fills the model through
 * attributesToXML, which walks each attribute, recursing into sequence items, and emits person
 * names, inline binary, a bulk data URI or numbered values, with ParseOptions deciding how IS and
 * DS text is normalised and whether errors propagate. ReadXml deserializes the model and passes
 * its list to ConvertFromAttributes, which rebuilds tags, assigns private creator blocks and adds
 * each value to the target data set. DicomGlobal.DescriptionAsSerializationTag selects hex tags or
 * descriptions in both directions, so both sides must use the same setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.DicomWeb.Formatters;
using WelroVo.Enums;
using DicomAttribute = WelroVo.DicomWeb.Formatters.DicomAttribute;

/// <summary>
/// Methods to convert and from DICOM part 10 to XML
/// </summary>
internal class DicomXmlConverter
{
  /// <summary>
  /// The class has only static members; the protected constructor stops instances being created
  /// except by subclasses.
  /// </summary>
  protected DicomXmlConverter()
  {
  }

  /// <summary>
  /// Save the contents of a data set to an XML output stream
  /// </summary>
  /// <param name="stream">The output stream for the XML data</param>
  /// <param name="dds">The data set to be transferred</param>
  /// <param name="options">How values are parsed while converting</param>
  internal static void WriteXml(Stream stream, DicomDataSet dds, ParseOptions options)
  {
    NativeDicomModel ndm = new NativeDicomModel();
    // The model's attribute list is filled completely before serialization starts.
    attributesToXML(ndm.Attributes, dds, options);
    XmlSerializer serializer = new XmlSerializer(typeof(NativeDicomModel));
    serializer.Serialize(stream, ndm);
  } // save

  internal static void ReadXml(Stream stream, DicomDataSet dds)
  {
    XmlTextReader reader = new XmlTextReader(stream);
    // Normalization off means attribute values are not whitespace-normalised and character range
    // checks are skipped, and the null resolver stops external resources such as DTDs from being
    // resolved.
    reader.Normalization = false;
    reader.XmlResolver = null;
    XmlSerializer serializer = new XmlSerializer(typeof(NativeDicomModel));
    NativeDicomModel ndm = serializer.Deserialize(reader) as NativeDicomModel;
    ConvertFromAttributes(ndm.Attributes, dds);
  }

  private static void attributesToXML(List<DicomAttribute> attributes, DicomDataSet dds, ParseOptions options)
  {
    string vr, value, temp, use;
    object oValue;

    DicomAttribute attribute;

    foreach (WelroVo.DicomAttribute API in dds)
    {
      try
      {
        attribute = new DicomAttribute();

        // The tag is either the attribute's description or eight hex digits, e.g. group 0x0010 and
        // element 0x0020 give "00100020".
        attribute.tag = (DicomGlobal.DescriptionAsSerializationTag) ?
            API.Description : "" + API._Group.ToString("X4") + API._Element.ToString("X4");

        attribute.vr = API.VR;
        attribute.keyword = API.Keyword;

        if (API.IsPrivate)
        {
          // private creator elements are written with the elements they reserve
          if (API._Element <= 255)
            continue;

          // The block byte is dropped from the tag, e.g. (0009,1001) becomes "00090001" with its
          // creator read from (0009,0010); the reader then gives the creator a block of its own.
          attribute.tag = string.Format("{0:X4}00{1:X2}", API._Group, API._Element & 255);

          if (dds[API._Group, API._Element >> 8].ExistsWithValue)
            attribute.privateCreator = dds[API._Group, API._Element >> 8].Value.ToString();
          else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
            attribute.privateCreator = string.Format("AutoCreated {0:X4},{1:X4}", API._Group, (API._Element >> 8));
          else
            throw new DicomException(728,
                string.Format("({0:X4},{1:X4}) for attribute {2:X8}", API._Group, API._Element >> 8, API.GetTag()));
        }

        // A bulk data URI replaces the value entirely.
        if (!string.IsNullOrEmpty(API.BulkDataUri))
        {
          attribute.BulkData = new BulkData();
          attribute.BulkData.uri = API.BulkDataUri;
        }
        else
        {
          oValue = API.GetValue(0, dds, true);

          if (oValue != null)
          {
            vr = API.VR;

            // Person names are numbered from 1, and a null value still adds an empty PersonName so
            // numbering stays aligned with value positions; each value splits on '=' into
            // alphabetic, ideographic and phonetic groups, e.g. "A^B=C^D" fills only the first
            // two.
            if (vr == "PN")
            {
              string[] pnValue = oValue as string[];
              if (pnValue == null)
                pnValue = new string[] { oValue as string };
              PersonName pn;
              int i = 1;
              for (int j = 0; j < pnValue.Length; j++)
              {
                string s = pnValue[j];
                pn = new PersonName();
                pn.number = i++;
                attribute.PersonNames.Add(pn);

                if (s == null)
                  continue;

                string[] parts = s.Split(new char[] { '=' });
                if (parts.Length >= 1)
                  pn.Alphabetic = new NamePart(parts[0]);
                if (parts.Length >= 2)
                  pn.Ideographic = new NamePart(parts[1]);
                if (parts.Length >= 3)
                  pn.Phonetic = new NamePart(parts[2]);
              }
            }
            else if (vr == "SQ")
            {
              // Items are numbered from 1 and each is converted recursively with the same options.
              int a = 1;

              DicomDataSetCollection ddc = (oValue as DicomDataSetCollection);

              foreach (DicomDataSet dds2 in ddc) // for each item in sequence
              {
                Item item = new Item();
                item.number = a++;
                attributesToXML(item.Attributes, dds2, options);
                attribute.Items.Add(item);
              }
            }
            else if ((vr == "OB" || vr == "OD" || vr == "OF" || vr == "OW" || vr == "UN") &&
                     (API.KeywordCode == Keyword.PixelData ||
                      API.ByteArrayData.Length > 32 ||
                      API.VR == "UN"))
            {
              // Binary VRs go inline only for pixel data, data over 32 bytes, or UN; shorter OB,
              // OD, OF and OW data fall through to the numbered values branch below.
              attribute.InlineBinary = API.ByteArrayData;
            }
            else
            {
              // A single value is wrapped in a one-element array so single and multiple values
              // share one loop.
              Array values = oValue as Array;
              if (values == null)
                values = new object[] { oValue };

              int number = 1;
              foreach (object item in values)
              {
                Value value2 = new Value();

                if (API.VR == "DA" || API.VR == "DT" || API.VR == "TM")
                  value2.content = API.GetValueAt(number);
                else if (API.VR == "AT")
                {
                  string[] us = API.Value as string[];
                  if (us != null)
                    value2.content = string.Format("{0:X8}", string.Format("{0:X8}", uint.Parse(us[number - 1])));
                  else
                  {
                    uint[] v1 = API.Value as uint[];
                    // Tags held as uint are written as eight hex digits, e.g. 0x00100020 gives
                    // "00100020", which ConvertFromAttributes parses back as hex.
                    if (v1 != null)
                      value2.content = string.Format("{0:X8}", v1[number - 1]);
                    else
                      value2.content = string.Format("{0:X8}", string.Format("{0:X8}", uint.Parse(API.Value.ToString())));
                  }
                }
                else if (API.VR == "IS")
                {
                  // An IS value with a '.' or ',' is cut to the part before the first one, e.g.
                  // "12.7" becomes "12" with a warning.
                  string[] isValue = API.GetValueAt(number).Split(new Char[] { '.', ',' });
                  if (isValue.Length > 1)
                  {
                    value = isValue[0];
                    Logger.LogMessage(null, LogLevel.L_WARN, "DICOM to XML: Invalid IS value " + API.GetValueAt(number) + ", auto-correct to " + value);
                  }
                  else
                    value = API.GetValueAt(number);

                  // ParseNoThrowAsString reformats a parsable integer and otherwise keeps the
                  // text, String keeps the text, and any other option uses int.Parse, whose
                  // failure lands in the catch below.
                  if (options == ParseOptions.ParseNoThrowAsString)
                  {
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int val2))
                      temp = Convert.ToString(val2, CultureInfo.InvariantCulture);
                    else
                      temp = value;
                    value2.content = temp;
                  }
                  else if (options == ParseOptions.String)
                  {
                    value2.content = value;
                  }
                  else
                  {
                    value2.content = Convert.ToString(int.Parse(value, CultureInfo.InvariantCulture));
                  }
                }
                else if (API.VR == "DS")
                {
                  use = API.GetValueAt(number);
                  // Same three modes as IS, parsed as a double with invariant culture, so "1.50"
                  // becomes "1.5" in the parsing modes.
                  if (options == ParseOptions.ParseNoThrowAsString)
                  {
                    double val3;
                    if (double.TryParse(use, NumberStyles.Float, CultureInfo.InvariantCulture, out val3))
                      temp = Convert.ToString(val3, CultureInfo.InvariantCulture);
                    else
                      temp = use;
                    value2.content = temp;
                  }
                  else if (options == ParseOptions.String)
                  {
                    value2.content = use;
                  }
                  else
                  {
                    value2.content = Convert.ToString(Double.Parse(use, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                  }
                }
                else
                {
                  // Every other VR is the item formatted with invariant culture.
                  value2.content = Convert.ToString(item, CultureInfo.InvariantCulture);
                }

                // The number follows each value's position, so GetValueAt and the AT array index
                // stay in step with it.
                value2.number = number++;
                attribute.Values.Add(value2);
              }
            }
          }
        }

        // An attribute is added only when its conversion finished without an exception.
        attributes.Add(attribute);
      }
      catch (Exception e)
      {
        DicomGlobal.Log("Error converting DICOM to XML: " + e.Message);

        // Errors are rethrown only under ParseThrow with ThrowXMLConversionError nonzero (default
        // 1); otherwise the attribute is skipped and the loop goes on.
        if (options == ParseOptions.ParseThrow && DicomGlobal.GetRegWord("ThrowXMLConversionError", 1) > 0)
          throw (e);
      }
    }
  } // attributesToXML

  /// <summary>
  /// Rebuilds data set attributes from the XML model, recursing for sequence items into new child
  /// data sets.
  /// </summary>
  internal static void ConvertFromAttributes(List<DicomAttribute> attributes, DicomDataSet dds)
  {
    string vr;
    ushort group = 0, element = 0;
    object oValue;
    CDataDict.CDictItem API;
    // plist maps group text plus creator text to its assigned block; blocks start at 0x10 and one
    // counter serves all groups within this call, while each sequence item's recursive call starts
    // its own.
    Dictionary<string, byte> plist = new Dictionary<string, byte>();
    byte privelement = 16;
    string[] pnValue = null;
    foreach (DicomAttribute attribute in attributes)
    {
      if (!DicomGlobal.DescriptionAsSerializationTag)
      {
        // Hex tags carry the group in the first four digits and the element in the next four; for
        // private tags the element holds only the low byte until the block is added below.
        group = ushort.Parse(attribute.tag.Substring(0, 4), NumberStyles.AllowHexSpecifier);
        element = ushort.Parse(attribute.tag.Substring(4, 4), NumberStyles.AllowHexSpecifier);
      }
      else
      { // look the tag up by its description
        API = CDataDict.FindGE(attribute.tag, dds);
        // Descriptions that the dictionary cannot match are skipped with a warning.
        if (API == null)
        {
          Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_WARN, "No matching attribute found for '" + attribute.tag + "'");
          continue;
        }
        group = API.group;
        element = API.element;
      }

      vr = attribute.vr;
      oValue = null;

      if (!string.IsNullOrEmpty(attribute.privateCreator))
      {
        // The first new creator, e.g. in group 0009, is added at (0009,0010) as LO, and its
        // element 0x0001 becomes 0x1001; the next distinct creator gets 0x11.
        string temp = attribute.tag.Substring(0, 4) + attribute.privateCreator;
        if (!plist.ContainsKey(temp))
        {
          dds.Add(group, privelement, "LO", attribute.privateCreator);
          plist[temp] = privelement++;
        }
        element |= (ushort)(plist[temp] << 8);
      }

      // Inline binary wins over a bulk data URI, which wins over values.
      if (attribute.InlineBinary != null)
      {
        dds.Add(new WelroVo.DicomAttribute(group, element, attribute.InlineBinary, dds));
      }
      else if (attribute.BulkData != null && !string.IsNullOrEmpty(attribute.BulkData.uri))
      {
        dds.Add(new WelroVo.DicomAttribute(group, element, dds) { BulkDataUri = attribute.BulkData.uri });
      }
      else
      {
        if (attribute.PersonNames.Count > 0)
        {
          pnValue = new string[attribute.PersonNames.Count];
          foreach (PersonName person in attribute.PersonNames)
          {
            string Alpha = "", Ideo = "", Phone = "";
            if (person.Alphabetic != null)
              Alpha = person.Alphabetic.ToDicomString();
            if (person.Ideographic != null)
              Ideo = person.Ideographic.ToDicomString();
            if (person.Phonetic != null)
              Phone = person.Phonetic.ToDicomString();
            // Each name lands at its number minus one, and trailing '=' are trimmed, so a name
            // with only an alphabetic group stays "A^B".
            pnValue[person.number - 1] = (Alpha + "=" + Ideo + "=" + Phone).TrimEnd(new char[] { '=' });
          }
          oValue = pnValue;
        }
        else if (vr == "SQ")
        {
          DicomDataSetCollection ddscollection = new DicomDataSetCollection();
          foreach (Item item in attribute.Items)
          {
            // Each item gets a new data set with the parent's validation types, added to the
            // collection before it is filled.
            DicomDataSet iddset = new DicomDataSet(dds.ValidationTypes);
            ddscollection.Add(iddset);
            ConvertFromAttributes(item.Attributes, iddset);
          }
          oValue = ddscollection;
        }
        else if (attribute.Values.Count > 0)
        {
          // OW and OB values are read as decimal numbers per element, AT values as hex, and every
          // other VR as raw strings.
          if (vr == "OW")
          {
            ushort[] words = new ushort[attribute.Values.Count];
            foreach (Value gv in attribute.Values)
            {
              words[gv.number - 1] = UInt16.Parse(gv.content);
            }
            oValue = words;
          }
          else if (vr == "OB")
          {
            byte[] hexPixelData = new byte[attribute.Values.Count];
            foreach (Value gv in attribute.Values)
            {
              hexPixelData[gv.number - 1] = byte.Parse(gv.content);
            }
            oValue = hexPixelData;
          }
          else if (vr == "AT")
          {
            uint[] tags = new uint[attribute.Values.Count];
            foreach (Value gv in attribute.Values)
            {
              tags[gv.number - 1] = uint.Parse(gv.content, NumberStyles.AllowHexSpecifier);
            }
            oValue = tags;
          }
          else // strings to return as is
          {
            string[] values = new string[attribute.Values.Count];
            foreach (Value gv in attribute.Values)
            {
              values[gv.number - 1] = gv.content;
            }
            oValue = values;
          }
        }
        // With no names, items or values, oValue stays null and the attribute is added with no
        // value.
        dds.Add(group, element, vr, oValue);
      }
    } // next attribute
  } // ConvertFromAttributes

} // DicomXmlConverter
