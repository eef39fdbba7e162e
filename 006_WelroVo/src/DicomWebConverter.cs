/*
 * Converts between a DicomDataSet and the XML Native DICOM Model. WriteDataSet maps each attribute
 * into a NativeDicomModel and serializes it. ReadDataSet deserializes the XML and adds the rebuilt
 * attributes to a data set supplied by the caller. Both directions recurse into sequence items.
 * Private tags are written with only their low element byte plus a private creator string, and on
 * reading each new group-and-creator pair gets a block number of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;
using DicomAttribute = WelroVo.DicomAttribute;
using WebAttribute = WelroVo.DicomWeb.Internal.DicomAttribute;

internal class DicomWebConverter : BulkDataUriLinker
{
  internal static void WriteDataSet(Stream stream, DicomDataSet dataSet)
  {
    NativeDicomModel nativeDicomModel = new NativeDicomModel();
    DicomWebConverter.WriteAttributes(nativeDicomModel.Attributes, dataSet);
    new XmlSerializer(typeof (NativeDicomModel)).Serialize(stream, (object) nativeDicomModel);
  }

  internal static void ReadDataSet(Stream stream, DicomDataSet dataSet)
  {
    DicomWebConverter.ReadAttributes((new XmlSerializer(typeof (NativeDicomModel)).Deserialize(stream) as NativeDicomModel).Attributes, dataSet);
  }

  private static void WriteAttributes(List<WebAttribute> attributes, DicomDataSet dataSet)
  {
    foreach (DicomAttribute attribute1 in (IEnumerable<DicomAttribute>) dataSet)
    {
      WebAttribute attribute2 = new WebAttribute();
      // Writes the tag as eight hex digits, so group 0x0010 and element 0x0020 become "00100020".
      attribute2.tag = string.Format("{0:X4}{1:X4}", (object) attribute1.Group, (object) attribute1.Element);
      attribute2.vr = attribute1.VR;
      attribute2.keyword = attribute1.Keyword;
      if (attribute1.IsPrivate)
      {
        // Private elements at or below 0xFF, including the creator elements, are not written.
        // Reading recreates the creators from the privateCreator strings instead.
        if (attribute1.Element <= 255)
          continue;
        // Keeps only the low element byte. For example, (0009,1005) is written as "00090005", and
        // its creator is looked up at (0009,0010) because Element >> 8 is 0x10.
        attribute2.tag = string.Format("{0:X4}00{1:X2}", (object) attribute1.Group, (object) (attribute1.Element & 255));
        // If the creator element has no value, a placeholder creator is made only when the
        // CreatePrivateCreatorForXML registry word is non-zero. Otherwise error 728 is thrown.
        if (dataSet[attribute1.Group, attribute1.Element >> 8].ExistsWithValue)
          attribute2.privateCreator = dataSet[attribute1.Group, attribute1.Element >> 8].Value.ToString();
        else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
          attribute2.privateCreator = string.Format("AutoCreated {0:X4},{1:X4}", (object) attribute1.Group, (object) (attribute1.Element >> 8));
        else
          throw new DicomException(728, string.Format("({0:X4},{1:X4}) for attribute {2:X8}", (object) attribute1.Group, (object) (attribute1.Element >> 8), (object) attribute1.GetTag()));
      }
      // A bulk-data URI takes precedence, and the attribute's value is then not written at all.
      if (!string.IsNullOrEmpty(attribute1.BulkDataUri))
      {
        attribute2.BulkData = new BulkData();
        attribute2.BulkData.uri = attribute1.BulkDataUri;
      }
      else
      {
        object value = attribute1.Value;
        if (value != null)
        {
          string vr = attribute1.VR;
          bool writeValues = true;
          switch (vr)
          {
            case "SQ":
              // Items are numbered from 1 and recurse with the same rules.
              int number = 1;
              foreach (DicomDataSet current in value as DicomDataSetCollection)
              {
                Item item = new Item();
                item.number = number++;
                DicomWebConverter.WriteAttributes(item.Attributes, current);
                attribute2.Items.Add(item);
              }
              writeValues = false;
              break;
            case "PN":
              // A single string is wrapped as a one-element array. Each name is split on '=' into
              // alphabetic, ideographic and phonetic groups, so "A^B=C^D" fills the first two.
              string[] strArray = value as string[] ?? new string[1] { value as string };
              int num4 = 1;
              foreach (string str in strArray)
              {
                PersonName personName = new PersonName();
                personName.number = num4++;
                attribute2.PersonNames.Add(personName);
                if (str != null)
                {
                  string[] parts = str.Split('=');
                  if (parts.Length >= 1)
                    personName.Alphabetic = new NamePart(parts[0]);
                  if (parts.Length >= 2)
                    personName.Ideographic = new NamePart(parts[1]);
                  if (parts.Length >= 3)
                    personName.Phonetic = new NamePart(parts[2]);
                }
              }
              writeValues = false;
              break;
            case "OB":
            case "OD":
            case "OF":
            case "OW":
            case "UN":
              // Binary VRs are written inline when the attribute is pixel data, is longer than 32
              // bytes, or is UN. Shorter data of the other binary VRs falls through and is written
              // as individual values.
              if (attribute1.KeywordCode == Keyword.PixelData || attribute1.ByteArrayData.Length > 32 || attribute1.VR == "UN")
              {
                attribute2.InlineBinary = attribute1.ByteArrayData;
                writeValues = false;
              }
              break;
          }
          if (writeValues)
          {
            // A scalar is wrapped in a one-element array, so single and multiple values share one
            // loop with 1-based numbering.
            Array array = value as Array ?? new object[1] { value };
            int index2 = 1;
            foreach (object element in array)
            {
              Value item = new Value();
              // Dates and times are taken from GetValueAt using the current 1-based index, not
              // from Convert.ToString.
              if (attribute1.VR == "DA" || attribute1.VR == "DT" || attribute1.VR == "TM")
                item.content = attribute1.GetValueAt(index2);
              else
                item.content = Convert.ToString(element, CultureInfo.InvariantCulture);
              item.number = index2++;
              attribute2.Values.Add(item);
            }
          }
        }
      }
      attributes.Add(attribute2);
    }
  }

  private static void ReadAttributes(List<WebAttribute> attributes, DicomDataSet dataSet)
  {
    // Maps a group's hex text plus creator string to the block byte assigned to it. The map is
    // local to each call, so every sequence item starts again at 0x10.
    Dictionary<string, byte> dictionary = new Dictionary<string, byte>();
    // Blocks count up across all groups. If two groups each have one creator, they receive 0x10
    // and 0x11.
    byte nextBlock = 16;
    foreach (WebAttribute attribute in attributes)
    {
      ushort group = ushort.Parse(attribute.tag.Substring(0, 4), NumberStyles.AllowHexSpecifier);
      ushort element = ushort.Parse(attribute.tag.Substring(4, 4), NumberStyles.AllowHexSpecifier);
      string vr = attribute.vr;
      object obj = (object) null;
      if (!string.IsNullOrEmpty(attribute.privateCreator))
      {
        string key = attribute.tag.Substring(0, 4) + attribute.privateCreator;
        if (!dictionary.ContainsKey(key))
        {
          // The creator is stored as LO at (group, block). Block 0x10 therefore becomes element
          // 0x0010.
          dataSet.Add((int) group, (int) nextBlock, "LO", (object) attribute.privateCreator);
          dictionary[key] = nextBlock++;
        }
        // Moves the block into the high byte, so element 0x0005 in block 0x10 becomes 0x1005.
        element |= (ushort) ((uint) dictionary[key] << 8);
      }
      if (attribute.InlineBinary != null)
      {
        // The checks run in this order: inline binary first, then bulk-data URI, then person
        // names, sequence items and plain values.
        dataSet.Add(new DicomAttribute(group, element, attribute.InlineBinary, dataSet));
      }
      else if (attribute.BulkData != null && !string.IsNullOrEmpty(attribute.BulkData.uri))
      {
        dataSet.Add(new DicomAttribute(group, element, dataSet){BulkDataUri = attribute.BulkData.uri});
      }
      else
      {
        if (attribute.PersonNames.Count > 0)
        {
          string[] strArray = new string[attribute.PersonNames.Count];
          foreach (PersonName personName in attribute.PersonNames)
          {
            string alphabetic = "";
            string ideographic = "";
            string phonetic = "";
            if (personName.Alphabetic != null)
              alphabetic = personName.Alphabetic.ToDicomString();
            if (personName.Ideographic != null)
              ideographic = personName.Ideographic.ToDicomString();
            if (personName.Phonetic != null)
              phonetic = personName.Phonetic.ToDicomString();
            // Each name is placed at its 1-based number. Trailing separators are trimmed, so a
            // name with only an alphabetic part comes back without "==".
            strArray[personName.number - 1] = (alphabetic + "=" + ideographic + "=" + phonetic).TrimEnd('=');
          }
          obj = (object) strArray;
        }
        else if (vr == "SQ")
        {
          DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
          foreach (Item item in attribute.Items)
          {
            // Each item inherits the parent's ValidationTypes and is added to the collection
            // before its attributes are read into it.
            DicomDataSet dicomDataSet = new DicomDataSet(dataSet.ValidationTypes);
            ((Collection<DicomDataSet>) dicomDataSetCollection).Add(dicomDataSet);
            DicomWebConverter.ReadAttributes(item.Attributes, dicomDataSet);
          }
          obj = (object) dicomDataSetCollection;
        }
        else if (attribute.Values.Count > 0)
        {
          if (vr == "OW")
          {
            // OW and OB values are parsed as decimal numbers, one per numbered value.
            ushort[] numArray = new ushort[attribute.Values.Count];
            foreach (Value value in attribute.Values)
              numArray[value.number - 1] = ushort.Parse(value.content);
            obj = (object) numArray;
          }
          else if (vr == "OB")
          {
            byte[] buffer = new byte[attribute.Values.Count];
            foreach (Value value in attribute.Values)
              buffer[value.number - 1] = byte.Parse(value.content);
            obj = (object) buffer;
          }
          else
          {
            // All other VRs keep their text content. With no values, obj stays null and the
            // attribute is added without a value.
            string[] strArray = new string[attribute.Values.Count];
            foreach (Value value in attribute.Values)
              strArray[value.number - 1] = value.content;
            obj = (object) strArray;
          }
        }
        dataSet.Add((int) group, (int) element, vr, obj);
      }
    }
  }
}
