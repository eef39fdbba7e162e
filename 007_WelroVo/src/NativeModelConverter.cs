/*
 * Converts a DicomDataSet to and from XML in the native DICOM model shape, using XmlSerializer
 * over NativeDicomModel. WriteXml fills the model through the recursive Serialize, which writes
 * one exported attribute per element with a hex tag, VR and keyword, plus one of a bulk-data URI,
 * inline binary, person names, nested items or numbered values. ReadXml deserializes the model and
 * Deserialize rebuilds the elements, recursing into sequence items. Private elements lose their
 * block byte on export and carry their creator text instead. On import, each distinct creator is
 * given a fresh block byte and a new creator element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal.Web;
using System.Xml.Serialization;
using DicomAttribute = WelroVo.Internal.Web.DicomAttribute;

internal class NativeModelConverter
{
	internal static void WriteXml(Stream stream, DicomDataSet dataSet)
	{
    var nativeDicomModel = new NativeDicomModel();
    // The model's attribute list must be filled before the serializer writes it, because the XML
    // is produced from that list alone.
    Serialize(nativeDicomModel.Attributes, dataSet);

    var xmlSerializer = new XmlSerializer(typeof(NativeDicomModel));
		xmlSerializer.Serialize(stream, nativeDicomModel);
	}

  internal static void ReadXml(Stream stream, DicomDataSet dataSet)
	{
    var xmlSerializer = new XmlSerializer(typeof(NativeDicomModel));
    // With DTD processing prohibited, an input that contains a DTD makes the reader throw, and no
    // external resources are resolved.
    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
    using (var reader = XmlReader.Create(stream, settings))
    {
      var nativeDicomModel = xmlSerializer.Deserialize(reader) as NativeDicomModel;
      Deserialize(nativeDicomModel.Attributes, dataSet);
    }
	}
  
  private static void Serialize(List<DicomAttribute> attibutes, DicomDataSet dataSet)
  {
    foreach (var attribute in dataSet)
    {
      var attributeExport = new DicomAttribute();

      attributeExport.tag = string.Format("{0:X4}{1:X4}", attribute.Group, attribute.Element);
      attributeExport.vr = attribute.VR;
      attributeExport.keyword = attribute.Keyword;

      // Write private creator for reserved block
      if (attribute.IsPrivate)
      {
        // Elements 0x00 to 0xFF in a private group are the creator elements themselves; they are
        // not exported, since their text travels as privateCreator on the data elements.
        if (attribute.Element <= 0xFF)
        {
          continue;
        }

        // The high byte of the element names the reserved block. For example, (0009,1005) is
        // written as tag "00090005", and its creator is read from (0009,0010), because 0x1005 >> 8
        // & 0xFF is 0x10.
        attributeExport.tag = string.Format("{0:X4}00{1:X2}", attribute.Group, attribute.Element & 0xFF);
        if (dataSet[attribute.Group, (attribute.Element >> 8) & 0xFF].ExistsWithValue)
        {
          attributeExport.privateCreator = dataSet[attribute.Group, (attribute.Element >> 8) & 0xFF].Value.ToString();
        }
        else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
        {
          // When the data set has no creator element, a placeholder creator is written only if the
          // CreatePrivateCreatorForXML setting is nonzero; otherwise the export throws.
          attributeExport.privateCreator = string.Format("AutoCreated {0:X4},{1:X4}", attribute.Group, attribute.Element >> 8);
        }
        else
        {
          throw new DicomException(728, string.Format("({0:X4},{1:X4}) for attribute {2:X8}", attribute.Group, attribute.Element >> 8, attribute.GetTagValue()));
        }
      }

      if (!string.IsNullOrEmpty(attribute.BulkDataUri))
      {
        attributeExport.BulkData = new BulkData();
        attributeExport.BulkData.uri = attribute.BulkDataUri;
      }
      else
      {
        var content = attribute.Value;
        if (content != null)
        {
          switch (attribute.VR)
          {
            case "OB":
            case "OD":
            case "OF":
            case "OW":
            case "UN":
              // Binary VRs go inline when the element is Pixel Data, holds more than 32 bytes, or
              // has VR UN. A shorter OB, OD, OF or OW value is written as numbered values instead.
              if (attribute.KeywordCode == Keyword.PixelData || attribute.ByteArrayData.Length > 32 || attribute.VR == "UN")
              {
                attributeExport.InlineBinary = attribute.ByteArrayData;
              }
              else
              {
                AddValues(attributeExport, attribute, content);
              }
              break;

            case "PN":
              // A PN value may be a single string or an array, so it is normalized to an array
              // first.
              string[] personNames = (content is string[]) ? content as string[] : new string[] { content as string };
              int count1 = 1;
              foreach (string personName in personNames)
              {
                PersonName personNameExport = new PersonName();
                personNameExport.number = count1++;
                attributeExport.PersonNames.Add(personNameExport);

                // A null name still adds a numbered PersonName entry, but that entry has no parts.
                if (personName == null)
                {
                  continue;
                }

                // The '=' separators split a name into its alphabetic, ideographic and phonetic
                // groups in that order. Groups that are missing are left unset.
                string[] components = personName.Split(new char[] { '=' });
                if (components.Length >= 1)
                {
                  personNameExport.Alphabetic = new NamePart(components[0]);
                }
                if (components.Length >= 2)
                {
                  personNameExport.Ideographic = new NamePart(components[1]);
                }
                if (components.Length >= 3)
                {
                  personNameExport.Phonetic = new NamePart(components[2]);
                }
              }
              break;

            case "SQ":
              {
                // Each sequence item becomes an Item numbered from 1 and is serialized recursively
                // into that item's own attribute list.
                var collection = content as DicomDataSetCollection;
                int count = 1;
                foreach (var ds in collection)
                {
                  var item = new Item();
                  item.number = count++;
                  Serialize(item.Attributes, ds);
                  attributeExport.Items.Add(item);
                }
              }
              break;

            default:
              AddValues(attributeExport, attribute, content);
              break;
          }
        }
      }

      attibutes.Add(attributeExport);
    }
  }

  private static void AddValues(DicomAttribute attributeExport, WelroVo.DicomAttribute attribute, object content)
  {
    // An array value is enumerated element by element, while a scalar is wrapped so that it yields
    // exactly one Value.
    var values = (content is Array) ? content as Array : new object[] { content };

    int i = 1;
    foreach (var value in values)
    {
      var valueExport = new Value();

      if (attribute.VR == "DA" || attribute.VR == "DT" || attribute.VR == "TM")
      {
        // Date and time VRs take the attribute's own value at the 1-based index i rather than
        // converting the raw object.
        valueExport.content = attribute.GetValueAt(i);
      }
      else
      {
        // Invariant culture keeps number formatting independent of the machine's locale, so for
        // example 1.5 is never written as "1,5".
        valueExport.content = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
      }

      valueExport.number = i++;
      attributeExport.Values.Add(valueExport);
    }
  }

  private static void Deserialize(List<DicomAttribute> attributes, DicomDataSet dataSet)
	{
    // The key is the group's hex text plus the creator string. nextPrefix is shared by every group
    // in this call, so the first new creator gets 0x10, the next new one 0x11, and so on.
    Dictionary<string, byte> prefixes = new Dictionary<string, byte>();
    byte nextPrefix = 0x10;
    ushort group;
    ushort element;
    string vr;
    object content;
    string privateCreator;
    
    foreach (DicomAttribute attribute in attributes)
    {
      // The tag is read as 8 hex digits: the first four give the group and the last four give the
      // element.
      group = ushort.Parse(attribute.tag.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
      element = ushort.Parse(attribute.tag.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
      vr = attribute.vr;
      content = null;

      privateCreator = attribute.privateCreator;

      if (!string.IsNullOrEmpty(privateCreator))
      {
        string prefixKey = attribute.tag.Substring(0, 4) + privateCreator;
        if (!prefixes.ContainsKey(prefixKey))
        {
          // A new creator gets an LO creator element at (group, block byte) before any data
          // element that uses it. Later elements with the same key reuse that block.
          dataSet.Add((int)group, (int)nextPrefix, "LO", privateCreator);
          prefixes[prefixKey] = nextPrefix++;
        }
        // Example: tag "00290005" with the first creator seen becomes element 0x1005.
        element |= (ushort)(prefixes[prefixKey] << 8);
      }

      // Is there content at all?
      if (attribute.InlineBinary != null)
      {
        // Inline binary and bulk-data elements are added as constructed attributes, and continue
        // skips the generic Add at the end.
        dataSet.Add(new WelroVo.DicomAttribute(group, element, attribute.InlineBinary, dataSet));
        continue;
      }
      else if (attribute.BulkData != null && !string.IsNullOrEmpty(attribute.BulkData.uri))
      {
        dataSet.Add(new WelroVo.DicomAttribute(group, element, dataSet)
        {
          BulkDataUri = attribute.BulkData.uri
        });
        continue;
      }
      else if (attribute.PersonNames.Count > 0)
      {
        // Names are placed by number - 1, so the numbers are expected to run from 1 to Count.
        string[] personNames = new string[attribute.PersonNames.Count];
        foreach (PersonName personName in attribute.PersonNames)
        {
          string alphabetic = "";
          string ideographic = "";
          string phonetic = "";
          if (personName.Alphabetic != null)
          {
            alphabetic = personName.Alphabetic.a();
          }
          if (personName.Ideographic != null)
          {
            ideographic = personName.Ideographic.a();
          }
          if (personName.Phonetic != null)
          {
            phonetic = personName.Phonetic.a();
          }
          // Trailing '=' are trimmed so that missing groups do not leave separators behind. For
          // example, alphabetic "Doe^John" with the other two parts empty gives "Doe^John".
          personNames[personName.number - 1] = (alphabetic + "=" + ideographic + "=" + phonetic).TrimEnd(new char[] { '=' });
        }
        content = personNames;
      }
      else if (vr == "SQ")
      {
        var dataSetCollection = new DicomDataSetCollection();
        foreach (Item item in attribute.Items)
        {
          // Each item's data set takes the parent's ValidationTypes and is added to the collection
          // before it is filled recursively.
          DicomDataSet ds = new DicomDataSet(dataSet.ValidationTypes);
          dataSetCollection.Add(ds);
          Deserialize(item.Attributes, ds);
        }
        content = dataSetCollection;
      }
      else if (attribute.Values.Count > 0)
      {
        switch (attribute.vr)
        {
          case "OW":
            // OW and OB values are parsed from decimal text, one number per Value, and placed by
            // their 1-based number.
            ushort[] ushortValues = new ushort[attribute.Values.Count];
            foreach (Value value in attribute.Values)
            {
              ushortValues[value.number - 1] = ushort.Parse(value.content);
            }
            content = ushortValues;
            break;

          case "OB":
            byte[] byteValues = new byte[attribute.Values.Count];
            foreach (Value value in attribute.Values)
            {
              byteValues[value.number - 1] = byte.Parse(value.content);
            }
            content = byteValues;
            break;

          default:
            string[] stringValues = new string[attribute.Values.Count];
            foreach (Value value in attribute.Values)
            {
              stringValues[value.number - 1] = value.content;
            }
            content = stringValues;
            break;
        }
      }

      // If no branch set content, the element is added with a null value, which covers an
      // attribute that has a VR but no values.
      dataSet.Add((int)group, (int)element, vr, content);
    }
	}
}
