/*
 * Converts a DicomDataSet to and from an XML document shaped by NativeDicomModel, using
 * XmlSerializer in both directions. WriteXml fills the model through WriteAttributes, which walks
 * the data set and recurses into sequence items; ReadXml deserializes the model and ReadAttributes
 * rebuilds the attributes into the supplied data set, recursing the same way. Private tags are
 * written with only the low element byte plus a creator string, and on reading the creators are
 * given fresh blocks starting at 0x10. Multi-valued content is numbered from 1 on write and placed
 * back by that number on read.
 */
using WelroVo;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

    internal class DicomXmlConverter : BulkDataUriRewriter
    {
        /// <summary>
        /// Serializes into the caller's stream; the stream is left open and positioned after the
        /// XML.
        /// </summary>
        internal static void WriteXml(System.IO.Stream A_0, DicomDataSet A_1) {
            WelroVo.DicomWeb.Internal.NativeDicomModel on = new WelroVo.DicomWeb.Internal.NativeDicomModel();
            // The model must be fully populated before Serialize, because XmlSerializer writes
            // only what the object graph holds at that moment.
            WriteAttributes(on.Attributes, A_1);
            System.Xml.Serialization.XmlSerializer sz = new System.Xml.Serialization.XmlSerializer(typeof(WelroVo.DicomWeb.Internal.NativeDicomModel));
            sz.Serialize(A_0, on);
        }
        internal static void ReadXml(System.IO.Stream A_0, DicomDataSet A_1) {
            System.Xml.Serialization.XmlSerializer on = new System.Xml.Serialization.XmlSerializer(typeof(WelroVo.DicomWeb.Internal.NativeDicomModel));
            // If the root element does not deserialize to NativeDicomModel, the as-cast yields
            // null and reading Attributes throws NullReferenceException.
            ReadAttributes((on.Deserialize(A_0) as WelroVo.DicomWeb.Internal.NativeDicomModel).Attributes, A_1);
        }
        /// <summary>
        /// Appends one XML attribute per data set attribute, in the data set's enumeration order,
        /// into A_0, which is either the model root list or an item's list.
        /// </summary>
        private static void WriteAttributes(List<WelroVo.DicomWeb.Internal.DicomAttribute> A_0, DicomDataSet A_1) {
            foreach (DicomAttribute dicomAttribute in A_1)
            {
                WelroVo.DicomWeb.Internal.DicomAttribute att = new WelroVo.DicomWeb.Internal.DicomAttribute();
                // Tag is eight hex digits, group then element, e.g. group 0x0010, element 0x0020
                // gives "00100020".
                string str1 = string.Format("{0:X4}{1:X4}", dicomAttribute.Group, dicomAttribute.Element);
                att.tag = str1;
                att.vr = dicomAttribute.VR;
                att.keyword = dicomAttribute.Keyword;
                if (dicomAttribute.IsPrivate)
                {
                    // Private elements up to 0x00FF hold creator strings; they are not written
                    // themselves, because each data element carries its creator instead.
                    if (dicomAttribute.Element <= (ushort)255)
                        continue;
                    // The block byte is dropped, e.g. (0009,1001) becomes "00090001", and its
                    // creator is looked up at (0009,0010) via Element >> 8.
                    att.tag = string.Format("{0:X4}00{1:X2}", dicomAttribute.Group, dicomAttribute.Element & byte.MaxValue);
                    // Without a stored creator, a placeholder is made only when the registry word
                    // is nonzero; otherwise the whole write stops with error 728.
                    if (A_1[dicomAttribute.Group, dicomAttribute.Element >> 8].ExistsWithValue)
                        att.privateCreator = A_1[dicomAttribute.Group, dicomAttribute.Element >> 8].Value.ToString();
                    else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
                        att.privateCreator = string.Format("AutoCreated {0:X4},{1:X4}", dicomAttribute.Group, dicomAttribute.Element >> 8);
                    else
                        throw new DicomException(728, string.Format("({0:X4},{1:X4}) for attribute {2:X8}", dicomAttribute.Group, dicomAttribute.Element >> 8, dicomAttribute.GetTagValue()));
                }
                // A bulk data URI takes precedence, so no inline value or Value entries are
                // written for that attribute.
                if (!string.IsNullOrEmpty(dicomAttribute.BulkDataUri))
                {
                    att.BulkData = new WelroVo.DicomWeb.Internal.BulkData();
                    att.BulkData.uri = dicomAttribute.BulkDataUri;
                }
                else
                {
                    object value = dicomAttribute.Value;
                    // A null value still produces an attribute element carrying only tag, VR and
                    // keyword.
                    if (value != null)
                    {
                        bool writeValues = false;
                        string vr = dicomAttribute.VR;
                        switch (vr)
                        {
                            case "SQ":
                                {
                                    // Item numbers start at 1 and follow the collection's order.
                                    int num = 1;
                                    foreach (DicomDataSet dataSet in value as DicomDataSetCollection)
                                    {
                                        WelroVo.DicomWeb.Internal.Item item = new WelroVo.DicomWeb.Internal.Item();
                                        item.number = num++;
                                        WriteAttributes(item.Attributes, dataSet);
                                        att.Items.Add(item);
                                    }
                                }
                                break;
                            case "PN":
                                {
                                    // PN may hold one string or an array; a single string is
                                    // wrapped so both cases share the loop.
                                    string[] names = value as string[];
                                    if (names == null)
                                        names = new string[] { value as string };
                                    int num = 1;
                                    for (int index = 0; index < names.Length; index++)
                                    {
                                        string str2 = names[index];
                                        WelroVo.DicomWeb.Internal.PersonName personName = new WelroVo.DicomWeb.Internal.PersonName();
                                        personName.number = num++;
                                        att.PersonNames.Add(personName);
                                        // A null name still gets a numbered, empty PersonName so
                                        // later numbers stay aligned with their positions.
                                        if (str2 == null)
                                            continue;
                                        // Components are separated by '=', e.g. "A^B=C^D" gives
                                        // Alphabetic "A^B" and Ideographic "C^D"; a fourth or
                                        // later group is ignored.
                                        string[] strArray = str2.Split('=');
                                        if (strArray.Length >= 1)
                                            personName.Alphabetic = new WelroVo.DicomWeb.Internal.NamePart(strArray[0]);
                                        if (strArray.Length >= 2)
                                            personName.Ideographic = new WelroVo.DicomWeb.Internal.NamePart(strArray[1]);
                                        if (strArray.Length >= 3)
                                            personName.Phonetic = new WelroVo.DicomWeb.Internal.NamePart(strArray[2]);
                                    }
                                }
                                break;
                            case "OB":
                            case "OD":
                            case "OF":
                            case "OW":
                            case "UN":
                                // Pixel data, any UN, and binary longer than 32 bytes go out as
                                // InlineBinary; shorter OB/OD/OF/OW data is listed as individual
                                // values instead.
                                if (dicomAttribute.KeywordCode == Keyword.PixelData || dicomAttribute.ByteArrayData.Length > 32 || dicomAttribute.VR == "UN")
                                    att.InlineBinary = dicomAttribute.ByteArrayData;
                                else
                                    writeValues = true;
                                break;
                            default:
                                writeValues = true;
                                break;
                        }
                        if (writeValues)
                        {
                            // A scalar is wrapped in a one-element array so it is numbered 1 like
                            // a multi-valued attribute.
                            System.Array array = value as System.Array;
                            if (array == null)
                                array = new object[] { value };
                            int index = 1;
                            foreach (object obj in array)
                            {
                                WelroVo.DicomWeb.Internal.Value item = new WelroVo.DicomWeb.Internal.Value();
                                // Dates and times are fetched through GetValueAt with the 1-based
                                // index rather than the enumerated object; other values use
                                // invariant culture, so decimals use '.'.
                                if (dicomAttribute.VR == "DA" || dicomAttribute.VR == "DT" || dicomAttribute.VR == "TM")
                                    item.content = dicomAttribute.GetValueAt(index);
                                else
                                    item.content = Convert.ToString(obj, CultureInfo.InvariantCulture);
                                item.number = index++;
                                att.Values.Add(item);
                            }
                        }
                    }
                }
                // Private creator elements never reach this line, since they were skipped earlier.
                A_0.Add(att);
            }
        }
        /// <summary>
        /// Rebuilds attributes from the XML list into A_1; called again for each sequence item with
        /// that item's data set.
        /// </summary>
        private static void ReadAttributes(List<WelroVo.DicomWeb.Internal.DicomAttribute> A_0, DicomDataSet A_1) {
            // Maps group hex plus creator string to its assigned block byte; being local, each
            // nested item starts its block numbering again.
            Dictionary<string, byte> dictionary = new Dictionary<string, byte>();
            // Blocks start at 0x10; the byte counter wraps from 255 to 0 after 240 distinct
            // creators in one data set.
            byte num = 16;
            foreach (WelroVo.DicomWeb.Internal.DicomAttribute attribute in A_0)
            {
                // The tag must have at least eight hex characters; shorter text throws from
                // Substring and non-hex text throws from Parse.
                ushort int16_1 = ushort.Parse(attribute.tag.Substring(0, 4), NumberStyles.AllowHexSpecifier);
                ushort int16_2 = ushort.Parse(attribute.tag.Substring(4, 4), NumberStyles.AllowHexSpecifier);
                string vr = attribute.vr;
                object obj = null;
                if (!string.IsNullOrEmpty(attribute.privateCreator))
                {
                    // Key example: group "0009" with creator "X" gives "0009X", so equal creators
                    // in different groups get separate blocks.
                    string key = attribute.tag.Substring(0, 4) + attribute.privateCreator;
                    if (!dictionary.ContainsKey(key))
                    {
                        // The creator is stored as an LO element at (group, block), e.g.
                        // (0009,0010), before any element that uses it.
                        A_1.Add((int)int16_1, (int)num, "LO", (object)attribute.privateCreator);
                        dictionary[key] = num++;
                    }
                    // The block is shifted back into the high byte, e.g. element 0x0001 with block
                    // 0x10 becomes 0x1001.
                    int16_2 |= (ushort)(dictionary[key] << 8);
                }
                // Inline binary is checked first, then a bulk URI, and only then the listed
                // values.
                if (attribute.InlineBinary != null)
                    A_1.Add(new DicomAttribute(int16_1, int16_2, attribute.InlineBinary, A_1));
                else if (attribute.BulkData != null && !string.IsNullOrEmpty(attribute.BulkData.uri))
                {
                    A_1.Add(new DicomAttribute(int16_1, int16_2, A_1)
                    {
                        BulkDataUri = attribute.BulkData.uri
                    });
                }
                else
                {
                    // Person names are checked before the VR, so any attribute that has PersonName
                    // entries is read as names.
                    if (attribute.PersonNames.Count > 0)
                    {
                        // Slots are filled by number minus one, so numbers must run 1..Count; a
                        // duplicate overwrites one slot and leaves another null.
                        string[] array = new string[attribute.PersonNames.Count];
                        foreach (WelroVo.DicomWeb.Internal.PersonName personName in attribute.PersonNames)
                        {
                            string str1 = "";
                            string str2 = "";
                            string str3 = "";
                            if (personName.Alphabetic != null)
                                str1 = personName.Alphabetic.ToDicomString();
                            if (personName.Ideographic != null)
                                str2 = personName.Ideographic.ToDicomString();
                            if (personName.Phonetic != null)
                                str3 = personName.Phonetic.ToDicomString();
                            // Trailing empty components are removed, e.g. only Alphabetic "A^B"
                            // gives "A^B==" and then "A^B".
                            array[personName.number - 1] = (str1 + "=" + str2 + "=" + str3).TrimEnd('=');
                        }
                        obj = array;
                    }
                    else if (vr == "SQ")
                    {
                        DicomDataSetCollection dataSetCollection = new DicomDataSetCollection();
                        foreach (WelroVo.DicomWeb.Internal.Item obj1 in attribute.Items)
                        {
                            // Each item gets its own data set sharing the parent's validation
                            // types, and is added to the collection before it is filled.
                            DicomDataSet dicomDataSet = new DicomDataSet(A_1.ValidationTypes);
                            dataSetCollection.Add(dicomDataSet);
                            ReadAttributes(obj1.Attributes, dicomDataSet);
                        }
                        obj = dataSetCollection;
                    }
                    else if (attribute.Values.Count > 0)
                    {
                        if (vr == "OW")
                        {
                            ushort[] numArray = new ushort[attribute.Values.Count];
                            foreach (WelroVo.DicomWeb.Internal.Value obj1 in attribute.Values)
                                numArray[obj1.number - 1] = ushort.Parse(obj1.content);
                            obj = numArray;
                        }
                        else if (vr == "OB")
                        {
                            byte[] numArray = new byte[attribute.Values.Count];
                            foreach (WelroVo.DicomWeb.Internal.Value obj1 in attribute.Values)
                                numArray[obj1.number - 1] = byte.Parse(obj1.content);
                            obj = numArray;
                        }
                        else
                        {
                            // All other VRs are passed on as strings, placed by their 1-based
                            // number.
                            string[] array = new string[attribute.Values.Count];
                            foreach (WelroVo.DicomWeb.Internal.Value obj1 in attribute.Values)
                                array[obj1.number - 1] = obj1.content;
                            obj = array;
                        }
                    }
                    // When there are no names, items or values and the VR is not SQ, obj stays
                    // null and the attribute is added without a value.
                    A_1.Add((int)int16_1, (int)int16_2, vr, obj);
                }
            }
        }
    }
