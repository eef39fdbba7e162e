/*
 * Converts collections of DICOM data sets to and from a JSON array in which each data set becomes
 * one object keyed by an eight-digit hex tag. WriteJson turns every data set into a dictionary
 * through the recursive WriteDataSet and serializes the whole list in one pass. ReadJson
 * deserializes that array with JsonAttributeConverter registered and rebuilds each data set
 * through the recursive ReadDataSet. Sequences nest in both directions, with each item becoming
 * its own dictionary or data set. Person names, attribute tags, integer strings and decimal
 * strings change shape on the way out, and the first three are reshaped again on the way in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelroVo;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;

/// <summary>
/// Both entry points are static and keep no state between calls, so one call handles a whole
/// collection.
/// </summary>
internal class DicomJsonFormatter : BulkDataUriRewriter
{
    internal static void WriteJson(Stream stream, DicomDataSetCollection dataSets)
    {
        // All dictionaries are built before any JSON is written, so a failure while converting an
        // attribute leaves the stream untouched.
        List<Dictionary<string, JsonAttribute>> items = new List<Dictionary<string, JsonAttribute>>();
        foreach (DicomDataSet dataSet in dataSets)
        {
            Dictionary<string, JsonAttribute> item = new Dictionary<string, JsonAttribute>();
            WriteDataSet(item, dataSet);
            items.Add(item);
        }

        // The StreamWriter is flushed but never disposed, which leaves the caller's stream open
        // after writing.
        StreamWriter textWriter = new StreamWriter(stream);
        JsonTextWriter jsonTextWriter = new JsonTextWriter(textWriter);
        // Output formatting is changed only when the global IndentJson flag is set; otherwise the
        // serializer's own default applies.
        if (DicomGlobal.IndentJson)
        {
            jsonTextWriter.SetFormatting(Direction.Backward);
        }

        JsonSerializer serializer = new JsonSerializer();
        serializer.SetGate(Gate.GateOpen);
        serializer.Serialize(jsonTextWriter, items);
        // Without this flush, text still buffered in the StreamWriter would never reach the
        // stream.
        textWriter.Flush();
    }

    internal static void ReadJson(Stream stream, DicomDataSetCollection dataSets)
    {
        JsonSerializer serializer = new JsonSerializer();
        // ReadDataSet reads PN values as JsonPersonName items and SQ items as dictionaries, so the
        // shapes it receives depend on this converter; WriteJson does not register it.
        serializer.GetConverters().Add(new JsonAttributeConverter());
        JsonTextReader reader = new JsonTextReader(new StreamReader(stream));
        Dictionary<string, JsonAttribute>[] items = serializer.Deserialize(reader, typeof(Dictionary<string, JsonAttribute>[])) as Dictionary<string, JsonAttribute>[];

        for (int i = 0; i < items.Length; i++)
        {
            Dictionary<string, JsonAttribute> item = items[i];
            // Top-level data sets are created with validation turned off, and ReadDataSet copies
            // that setting onto every nested sequence item.
            DicomDataSet dataSet = new DicomDataSet { ValidationTypes = ValidationTypes.None };
            ReadDataSet(item, dataSet);
            dataSets.Add(dataSet);
        }
    }

    private static void WriteDataSet(Dictionary<string, JsonAttribute> target, DicomDataSet dataSet)
    {
        foreach (DicomAttribute attribute in dataSet)
        {
            JsonAttribute jsonAttribute = new JsonAttribute();
            // The key is group then element, each as four uppercase hex digits, so group 0x0010
            // with element 0x0020 gives "00100020".
            string key = string.Format("{0:X4}{1:X4}", attribute.Group, attribute.Element);
            jsonAttribute.vr = attribute.VR;

            // A bulk data URI takes priority, so an attribute that has one is written with that
            // reference and never with its value.
            if (!string.IsNullOrEmpty(attribute.BulkDataUri))
            {
                jsonAttribute.BulkDataURI = attribute.BulkDataUri;
            }
            else
            {
                object value = attribute.GetValue(0, dataSet, true);
                // When there is no value, the attribute is still added below, with only its VR
                // set.
                if (value != null)
                {
                    switch (attribute.VR)
                    {
                        case "OW":
                        case "OB":
                        case "OD":
                        case "UN":
                        case "OF":
                            // Binary VRs take their bytes from ByteArrayData and not from the
                            // value fetched above.
                            jsonAttribute.InlineBinary = attribute.ByteArrayData;
                            break;

                        case "PN":
                            {
                                string[] names = value as string[];
                                // A single name arrives as a plain string and is wrapped, so both
                                // shapes share one loop.
                                if (!(value is string[]))
                                {
                                    names = new string[] { value as string };
                                }

                                List<object> personNames = new List<object>();
                                for (int i = 0; i < names.Length; i++)
                                {
                                    string name = names[i];
                                    JsonPersonName personName = new JsonPersonName();
                                    if (name != null)
                                    {
                                        // Components are split on '=' into alphabetic, ideographic
                                        // and phonetic groups, so "Doe^John=山田=やまだ" fills all
                                        // three, while any fourth part is dropped.
                                        string[] parts = name.Split(new char[] { '=' });
                                        if (parts.Length >= 1)
                                        {
                                            personName.Alphabetic = parts[0];
                                        }
                                        if (parts.Length >= 2)
                                        {
                                            personName.Ideographic = parts[1];
                                        }
                                        if (parts.Length >= 3)
                                        {
                                            personName.Phonetic = parts[2];
                                        }
                                    }
                                    personNames.Add(personName);
                                }
                                jsonAttribute.Value = personNames;
                                break;
                            }

                        case "SQ":
                            {
                                List<Dictionary<string, JsonAttribute>> items = new List<Dictionary<string, JsonAttribute>>();
                                // Each sequence item becomes its own dictionary through the same
                                // recursion, so nesting depth is limited only by the data.
                                foreach (DicomDataSet item in value as DicomDataSetCollection)
                                {
                                    Dictionary<string, JsonAttribute> itemDictionary = new Dictionary<string, JsonAttribute>();
                                    WriteDataSet(itemDictionary, item);
                                    items.Add(itemDictionary);
                                }
                                jsonAttribute.Value = items;
                                break;
                            }

                        default:
                            {
                                object[] values;
                                Array array = value as Array;
                                if (array == null)
                                {
                                    values = new object[] { value };
                                }
                                else
                                {
                                    // Arrays are copied into an object[] so that later steps can
                                    // replace elements with values of a different type, such as a
                                    // hex string or an int.
                                    values = new object[array.Length];
                                    Array.Copy(array, values, array.Length);
                                    if (attribute.ValueRepresentation.isString)
                                    {
                                        for (int i = 0; i < array.Length; i++)
                                        {
                                            // In string VRs an empty element becomes null, so "A",
                                            // "", "B" is written as "A", null, "B".
                                            if (values[i] as string == string.Empty)
                                            {
                                                values[i] = null;
                                            }
                                        }
                                    }
                                }

                                if (attribute.VR == "AT")
                                {
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        // Each tag becomes eight uppercase hex digits, so
                                        // 0x00100010 is written as "00100010", the form
                                        // ReadDataSet parses back.
                                        values[i] = string.Format("{0:X8}", values[i]);
                                    }
                                }
                                if (attribute.VR == "IS")
                                {
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        // Integer strings are written as JSON numbers, so "42"
                                        // becomes 42.
                                        values[i] = int.Parse(values[i].ToString());
                                    }
                                }
                                if (attribute.VR == "DS")
                                {
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        // DS values go through double, parsed with the invariant
                                        // culture, so a decimal string like "0.1234567891" keeps
                                        // its digits when written.
                                        values[i] = double.Parse(Convert.ToString(values[i], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                                    }
                                }
                                jsonAttribute.Value = values;
                                break;
                            }
                    }
                }
            }

            // Dictionary.Add throws if two attributes in one data set produce the same key.
            target.Add(key, jsonAttribute);
        }
    }

    private static void ReadDataSet(Dictionary<string, JsonAttribute> source, DicomDataSet dataSet)
    {
        foreach (KeyValuePair<string, JsonAttribute> entry in source)
        {
            // The key is read back as hex, so "00100020" gives 0x00100020, which is then cast to
            // Keyword.
            uint tag = uint.Parse(entry.Key, NumberStyles.AllowHexSpecifier);
            JsonAttribute jsonAttribute = entry.Value;
            string vr = jsonAttribute.vr;

            // The order of these checks means inline binary wins over a bulk data URI when both
            // are present.
            if (jsonAttribute.InlineBinary != null)
            {
                dataSet.Add(new DicomAttribute((Keyword)tag, jsonAttribute.InlineBinary, dataSet));
                continue;
            }

            if (jsonAttribute.BulkDataURI != null)
            {
                dataSet.Add(new DicomAttribute((Keyword)tag, dataSet) { BulkDataUri = jsonAttribute.BulkDataURI });
                continue;
            }

            // Attributes written without a value are skipped here, so they do not reappear in the
            // rebuilt data set.
            if (jsonAttribute.Value == null)
            {
                continue;
            }

            object value = null;
            if (vr == "PN")
            {
                List<string> names = new List<string>();
                foreach (JsonPersonName personName in (object)jsonAttribute.Value as IEnumerable<JsonPersonName>)
                {
                    string alphabetic = "";
                    string ideographic = "";
                    string phonetic = "";
                    if (personName.Alphabetic != null)
                    {
                        alphabetic = personName.Alphabetic;
                    }
                    if (personName.Ideographic != null)
                    {
                        ideographic = personName.Ideographic;
                    }
                    if (personName.Phonetic != null)
                    {
                        phonetic = personName.Phonetic;
                    }
                    // Components are joined with '=' and trailing separators are trimmed, so an
                    // alphabetic-only "Doe^John" comes back without separators, while an empty
                    // alphabetic part keeps its leading '='.
                    names.Add((alphabetic + "=" + ideographic + "=" + phonetic).TrimEnd(new char[] { '=' }));
                }
                value = names;
            }
            else if (vr == "SQ")
            {
                DicomDataSetCollection items = new DicomDataSetCollection();
                foreach (object item in jsonAttribute.Value)
                {
                    DicomDataSet itemDataSet = new DicomDataSet { ValidationTypes = dataSet.ValidationTypes };
                    // The item is added to the collection before being filled, and it inherits the
                    // parent's validation setting.
                    items.Add(itemDataSet);
                    ReadDataSet(item as Dictionary<string, JsonAttribute>, itemDataSet);
                }
                value = items;
            }
            else if (vr == "AT")
            {
                List<uint> tags = new List<uint>();
                foreach (object item in jsonAttribute.Value)
                {
                    string text = (string)item;
                    // AT values are parsed back from the hex strings written by WriteDataSet, so
                    // "00100010" gives 0x00100010.
                    tags.Add(uint.Parse(text, NumberStyles.AllowHexSpecifier));
                }
                value = tags;
            }
            else
            {
                // Every other VR, including IS and DS numbers, is passed to Add in the form the
                // deserializer produced.
                value = jsonAttribute.Value;
            }

            dataSet.Add((Keyword)tag, vr, value);
        }
    }
}
