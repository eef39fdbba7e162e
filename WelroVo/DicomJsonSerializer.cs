/*
 * Converts DICOM data sets to and from the DICOM JSON model, where each attribute becomes an
 * object keyed by its tag or its description. On write, WriteJsonObject turns one data set into a
 * dictionary of JsonAttribute entries, recursing into sequences, and the public writers serialize
 * that dictionary with Newtonsoft.Json. When the "WriteJsonInlineBinaryManually" setting is
 * positive, pixel data is left out of the dictionary and streamed as base64 straight into the
 * output after the other attributes. On read, the JSON is deserialized through
 * DicomJsonAttributeConverter and ParseDataSetObject rebuilds the attributes, again recursing into
 * sequences. The global DescriptionAsSerializationTag flag picks the key format on both sides, so
 * a reader must run with the same setting as the writer for keys to resolve.
 */
using WelroVo;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;
using WelroVo.Internal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// DICOM Json converter
/// </summary>
internal class DicomJsonSerializer
{
    /// <summary>
    /// All members are static, so the protected constructor only keeps outside code from creating
    /// instances.
    /// </summary>
    protected DicomJsonSerializer()
    {
    }

    #region Study Metadata
    /// <summary>
    /// Writes one data set as a JSON object, optionally appending pixel data as a base64
    /// InlineBinary property that is encoded frame by frame instead of being held in the attribute
    /// dictionary.
    /// </summary>
    internal static void WriteJsonWithBulkData(Stream stream, DicomDataSet dataset, ParseOptions options)
    {
        var fields = new Dictionary<string, JsonAttribute>();
        WriteJsonObject(fields, dataset, options);

        // The StreamWriter is created with leaveOpen set to true, so the caller's stream stays
        // open after both writers are disposed.
        using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8, 8192, true))
        using (JsonTextWriter tw = new JsonTextWriter(sw))
        {
            if (DicomGlobal.IndentJson)
                tw.Formatting = Newtonsoft.Json.Formatting.Indented;
            else
                tw.Formatting = Newtonsoft.Json.Formatting.None;
            // The closing brace is written by hand below, after the optional pixel data property;
            // with auto-completion left on, disposing the JSON writer would add a brace of its
            // own.
            tw.AutoCompleteOnClose = false;
            var serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            tw.WriteStartObject();
            // Tracks whether any property was written, so the hand-written pixel data property is
            // preceded by a comma only when it is not the first member of the object.
            bool first = true;
            foreach (var item in fields)
            {
                tw.WritePropertyName(item.Key);
                serializer.Serialize(tw, item.Value);
                first = false;
            }
            // The JSON writer's buffered text must reach the StreamWriter before raw text is
            // written to it directly.
            tw.Flush();

            // WriteJsonObject skipped PixelData under the same setting, so this block is the only
            // place it is emitted; if the attribute has no value, the object simply ends without
            // it.
            if (WelroVo.DicomGlobal.GetRegWord("WriteJsonInlineBinaryManually", 0) > 0 &&
                dataset[Keyword.PixelData].ExistsWithValue)
            {
                if (!first)
                    sw.Write(",");
                sw.Write("\"7FE00010\":{\"InlineBinary\":\"");
                // Flushing pushes all text already written into the base stream, so the base64
                // bytes that the CryptoStream writes directly to BaseStream land after it and not
                // before it.
                sw.Flush();
                // ToBase64Transform encodes every 3 input bytes as 4 characters and carries
                // leftover bytes across writes, so frames whose lengths are not multiples of 3
                // still form one continuous base64 string. For example, two frames of 4 bytes give
                // 8 bytes, which become 12 characters ending in one '=' pad.
                using (CryptoStream cs = new CryptoStream(sw.BaseStream, new ToBase64Transform(), CryptoStreamMode.Write, true))
                {
                    // Frames are numbered from 1 to FrameCount, and their raw bytes are
                    // concatenated in that order into a single value.
                    for (int frame = 1; frame <= dataset.FrameCount; frame++)
                    {
                        byte[] buffer = dataset.GetRawFrame(frame, false);
                        cs.Write(buffer, 0, buffer.Length);
                    }

                    // FlushFinalBlock encodes the last 1 or 2 leftover bytes with padding; without
                    // it the tail of the pixel data would be lost.
                    cs.FlushFinalBlock();
                }
                sw.Write("\",\"vr\":\"OW\"}");
            }

            // Closes the top-level object written by WriteStartObject, since auto-completion is
            // off.
            sw.Write("}");
            sw.Flush();
        }
    }

    /// <summary>
    /// Serializes the whole attribute dictionary in one call. Pixel data is included only when the
    /// manual inline setting is off, because WriteJsonObject drops it otherwise.
    /// </summary>
    internal static void WriteJson(Stream stream, DicomDataSet dataset, ParseOptions options)
    {
        var fields = new Dictionary<string, JsonAttribute>();
        WriteJsonObject(fields, dataset, options);

        // The writer is flushed but never disposed, so the caller's stream is left open and
        // positioned after the JSON.
        var wt = new System.IO.StreamWriter(stream);
        var writer = new JsonTextWriter(wt);
        if (DicomGlobal.IndentJson)
            writer.Formatting = Formatting.Indented;
        var serializer = new JsonSerializer();
        serializer.NullValueHandling = NullValueHandling.Ignore;
        // NullValueHandling.Ignore leaves null members out of each attribute, so an attribute
        // without a value keeps only its VR.
        serializer.Serialize(writer, fields);
        wt.Flush();

    }
    #endregion

    #region Study Metadata - Multiframe
    /// <summary>
    /// Writes a JSON array with one object per data set, streaming as it goes. Each object is first
    /// rendered to a string without pixel data, and then, if the manual inline setting is on, it is
    /// reopened before its final brace so the base64 pixel property can be spliced in.
    /// </summary>
    internal static void WriteCollectionJsonStreaming(Stream stream, DicomDataSetCollection datasets, ParseOptions options)
    {
        using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8, 8192, true))
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            bool isFirst = true;
            sw.Write("[");
            foreach (DicomDataSet dataset in datasets)
            {
                // A comma goes before every element except the first, which keeps the array well
                // formed for any number of data sets, including zero, which yields "[]".
                if (!isFirst)
                {
                    sw.Write(",");
                    sw.Flush();
                }
                isFirst = false;

                var fields = new Dictionary<string, JsonAttribute>();
                WriteJsonObject(fields, dataset, options);

                // Json without the PixelData part
                string jsonPart;
                using (var sb = new StringWriter())
                {
                    var tw = new JsonTextWriter(sb);
                    if (DicomGlobal.IndentJson)
                        tw.Formatting = Formatting.Indented;
                    else
                        tw.Formatting = Formatting.None;

                    using (tw)
                    {
                        tw.WriteStartObject();

                        foreach (var item in fields)
                        {
                            tw.WritePropertyName(item.Key);
                            serializer.Serialize(tw, item.Value);
                        }
                        tw.WriteEndObject();
                        tw.Flush();

                        jsonPart = sb.ToString();
                    }
                }
                // The last '}' in the rendered text is the closing brace of the object; everything
                // before it is written, then the pixel property, then a new closing brace.
                int insertPos = jsonPart.LastIndexOf('}');
                if (WelroVo.DicomGlobal.GetRegWord("WriteJsonInlineBinaryManually", 0) <= 0)
                {
                    sw.Write(jsonPart);
                    sw.Flush();
                }
                else if (insertPos >= 0)
                {
                    sw.Write(jsonPart.Substring(0, insertPos));
                    // The leading comma assumes the rendered object already has at least one
                    // property before the pixel data.
                    sw.Write(", \"7FE00010\":{\"InlineBinary\":\"");
                    sw.Flush();
                    // This property is written whether or not the data set has pixel data; without
                    // pixel data the InlineBinary string is empty.
                    using (CryptoStream cs = new CryptoStream(sw.BaseStream, new ToBase64Transform(), CryptoStreamMode.Write, true))
                    {
                        if (dataset[Keyword.PixelData].ExistsWithValue)
                        {
                            for (int frame = 1; frame <= dataset.FrameCount; frame++)
                            {
                                byte[] buffer = dataset.GetRawFrame(frame, false);
                                cs.Write(buffer, 0, buffer.Length);
                            }

                            cs.FlushFinalBlock();
                        }
                    }

                    sw.Write("\",\"vr\":\"OW\"}");
                    sw.Write("}");
                    sw.Flush();
                }
                else
                    throw new InvalidOperationException("Metadata JSON malformed.");
            }
            sw.Write("]");
            sw.Flush();
        }
    }

    /// <summary>
    /// Builds every data set's dictionary in memory and serializes the list as one JSON array. Each
    /// data set is first passed through ConvertPixels to Explicit VR Little Endian, and the data
    /// set that call returns is what gets serialized, not the one held in the collection.
    /// </summary>
    internal static void WriteCollectionJson(Stream stream, DicomDataSetCollection datasets, ParseOptions options)
    {

        List<Dictionary<string, JsonAttribute>> datasetList = new List<Dictionary<string, JsonAttribute>>();


        foreach (DicomDataSet dataset in datasets)
        {
            var ds = new Dictionary<string, JsonAttribute>();
            var dataForJson = dataset.ConvertPixels(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, true);

            WriteJsonObject(ds, dataForJson, options);

            datasetList.Add(ds);
        }

        var wt = new System.IO.StreamWriter(stream);
        var writer = new JsonTextWriter(wt);
        if (DicomGlobal.IndentJson)
            writer.Formatting = Formatting.Indented;

        var serializer = new JsonSerializer();
        serializer.NullValueHandling = NullValueHandling.Ignore;

        serializer.Serialize(writer, datasetList);
        wt.Flush();
    }

    #endregion

    /// <summary>
    /// Reads one JSON object into an existing data set. Validation is switched off before any
    /// attribute is added, and nested sequence items copy that setting from their parent.
    /// </summary>
    internal static void ReadDataSetJson(Stream stream, DicomDataSet dataset)
    {
        JsonSerializer serializer = new JsonSerializer();
        serializer.Converters.Add(new DicomJsonAttributeConverter());
        var reader = new JsonTextReader(new StreamReader(stream));

        // The converter takes part in deserializing each JsonAttribute. A top-level JSON array
        // instead of an object does not fit this target type.
        var d = serializer.Deserialize(reader, typeof(Dictionary<string, JsonAttribute>)) as Dictionary<string, JsonAttribute>;

        dataset.ValidationTypes = ValidationTypes.None;

        ParseDataSetObject(d, dataset);
    }

    /// <summary>
    /// Reads a top-level JSON array, creating one new data set with validation off for each element
    /// and appending them to the collection in array order.
    /// </summary>
    internal static void ReadCollectionJson(Stream stream, DicomDataSetCollection datasets, string uri = null)
    {
        JsonSerializer serializer = new JsonSerializer();
        serializer.Converters.Add(new DicomJsonAttributeConverter());
        var reader = new JsonTextReader(new StreamReader(stream));

        // The as cast yields null if the deserialized result is not an array of dictionaries, and
        // the loop below then fails on it.
        var downloadedDatasetArray = serializer.Deserialize(reader, typeof(Dictionary<string, JsonAttribute>[])) as Dictionary<string, JsonAttribute>[];

        foreach (Dictionary<string, JsonAttribute> downloadedDataset in downloadedDatasetArray)
        {
            var dataset = new DicomDataSet() { ValidationTypes = ValidationTypes.None };

            ParseDataSetObject(downloadedDataset, dataset);

            if (uri != null) // mark the source from remote server
                dataset.transferSyntax = uri;

            datasets.Add(dataset);
        }
    }

    /// <summary>
    /// Fills the given dictionary with one JsonAttribute per attribute of the data set, recursing
    /// into sequence items. Attributes are visited in the data set's enumeration order, and a
    /// duplicate key throws in Add, which the catch block handles like any other conversion error.
    /// </summary>
    private static void WriteJsonObject(Dictionary<string, JsonAttribute> fields, DicomDataSet dataset, ParseOptions parseOption)
    {
        JsonAttribute att;
        string keytag;

        foreach (var tag in dataset)
        {
            // Pixel data is skipped here when the manual inline setting is on, because the callers
            // stream it themselves as base64.
            if (WelroVo.DicomGlobal.GetRegWord("WriteJsonInlineBinaryManually", 0) > 0 &&
                tag.KeywordCode == Keyword.PixelData)
                continue;

            try
            {
                att = new JsonAttribute();

                // The key is either the dictionary description or the eight hex digits of group
                // and element; group 0x0010 and element 0x0010, for example, give "00100010".
                if (DicomGlobal.DescriptionAsSerializationTag)
                    keytag = tag.Description;
                else
                    keytag = string.Format("{0:X4}{1:X4}", tag._Group, tag._Element);

                att.VR = tag.VR;

                // An attribute with a bulk data URI carries only that URI and its VR; its value is
                // not read at all.
                if (!string.IsNullOrEmpty(tag.BulkDataUri))
                {
                    att.BulkDataURI = tag.BulkDataUri;
                }
                else
                {
                    object value = tag.GetValue(0, dataset, true);
                    if (value != null)
                    {
                        string vr = tag.VR;
                        switch (vr)
                        {
                            case "OB":
                            case "OD":
                            case "OF":
                            case "OW":
                            case "UN":
                                // Binary VRs are written as raw bytes through InlineBinary instead
                                // of the Value array.
                                att.InlineBinary = tag.ByteArrayData;
                                break;

                            case "SQ":
                                {
                                    // Each sequence item becomes its own nested dictionary, built
                                    // by the same method with the same parse option.
                                    var items = new List<Dictionary<string, JsonAttribute>>();
                                    foreach (DicomDataSet item in value as DicomDataSetCollection)
                                    {
                                        var itemFields = new Dictionary<string, JsonAttribute>();
                                        WriteJsonObject(itemFields, item, parseOption);
                                        items.Add(itemFields);
                                    }
                                    att.Value = items;
                                }
                                break;

                            case "PN": // Split '=' into person name component groups
                                {
                                    // A multi-valued name arrives as a string array and a single
                                    // name as one string; both are handled as an array.
                                    string[] names = value as string[] ?? new string[] { value as string };
                                    var personNames = new List<object>();

                                    foreach (string name in names)
                                    {
                                        var personName = new JsonPersonName();
                                        if (name != null)
                                        {
                                            // The '=' separators divide a name into alphabetic,
                                            // ideographic and phonetic groups, so "A^B=C=D" yields
                                            // Alphabetic "A^B", Ideographic "C" and Phonetic "D".
                                            // Groups past the third are dropped, and a null name
                                            // still adds an empty entry so value positions are
                                            // kept.
                                            string[] parts = name.Split('=');
                                            if (parts.Length >= 1)
                                                personName.Alphabetic = parts[0];
                                            if (parts.Length >= 2)
                                                personName.Ideographic = parts[1];
                                            if (parts.Length >= 3)
                                                personName.Phonetic = parts[2];
                                        }
                                        personNames.Add(personName);
                                    }
                                    att.Value = personNames;
                                }
                                break;

                            default:
                                {
                                    object[] values;
                                    var array = value as System.Array;
                                    if (array == null)
                                    {
                                        values = new object[] { value };
                                    }
                                    else
                                    {
                                        // Array values are copied into an object array so elements
                                        // can be swapped for numbers or strings below without
                                        // touching the source.
                                        values = new object[array.Length];
                                        System.Array.Copy(array, values, array.Length);

                                        if (tag.VRType.IsString)
                                        {
                                            for (int i = 0; i < array.Length; i++)
                                            {
                                                // For string VRs, empty entries inside a multi-value
                                                // become null, and the serializer writes them as
                                                // JSON null.
                                                if (values[i] as string == string.Empty)
                                                    values[i] = null;
                                            }
                                        }
                                    }

                                    if (vr == "AT")
                                    {
                                        // Attribute tags are written as eight upper-case hex
                                        // digits, so 0x00100010 becomes "00100010";
                                        // ParseDataSetObject reads them back with a hex parse.
                                        for (int i = 0; i < values.Length; i++)
                                            values[i] = string.Format("{0:X8}", values[i]);
                                    }

                                    if (vr == "IS")
                                    {
                                        for (int i = 0; i < values.Length; i++)
                                        {
                                            if (values[i] == null) continue;
                                            string text;
                                            // The value is truncated at the first '.' or ',' and a
                                            // warning is logged, so "12.7" becomes "12".
                                            string[] parts = values[i].ToString().Split('.', ',');
                                            if (parts.Length > 1)
                                            {
                                                text = parts[0];
                                                Logger.LogMessage(null, LogLevel.L_WARN, string.Format("DICOM to JSON: Invalid IS value {0}, auto-correct to {1}", values[i], text));
                                            }
                                            else
                                            {
                                                text = values[i].ToString();
                                            }

                                            // ParseNoThrowAsString writes a number when the text
                                            // parses and otherwise keeps the text, String always
                                            // keeps the text, and any other option uses int.Parse,
                                            // whose failure goes to the catch block.
                                            if (parseOption == ParseOptions.ParseNoThrowAsString)
                                            {
                                                int number;
                                                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                                                    values[i] = number;
                                                else
                                                    values[i] = text;
                                            }
                                            else if (parseOption == ParseOptions.String)
                                                values[i] = text;
                                            else
                                                values[i] = int.Parse(text, CultureInfo.InvariantCulture);
                                        }
                                    }

                                    if (vr == "DS")
                                    {
                                        for (int i = 0; i < values.Length; i++)
                                        {
                                            if (values[i] == null) continue;
                                            string text = values[i].ToString();

                                            // Decimal strings follow the same three options as IS,
                                            // but parse with NumberStyles.Float and the invariant
                                            // culture, so "1.5e3" becomes 1500.
                                            if (parseOption == ParseOptions.ParseNoThrowAsString)
                                            {
                                                double number;
                                                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                                                    values[i] = number;
                                                else
                                                    values[i] = text;
                                            }
                                            else if (parseOption == ParseOptions.String)
                                                values[i] = text;
                                            else
                                                values[i] = double.Parse(text, CultureInfo.InvariantCulture);
                                        }
                                    }

                                    att.Value = values;
                                }
                                break;
                        }
                    }
                }

                // An attribute whose value is null is still added, with only its VR set.
                fields.Add(keytag, att);
            }
            catch (Exception ex)
            {
                DicomGlobal.Log($"Error converting DICOM to Json: {ex.Message}");
                // A failed attribute is always logged. It is rethrown only under
                // ParseOptions.ParseThrow when the "ThrowJsonConversionError" setting is positive,
                // and that setting defaults to 1. In every other case the attribute is left out
                // and conversion carries on.
                if (parseOption == ParseOptions.ParseThrow && WelroVo.DicomGlobal.GetRegWord("ThrowJsonConversionError", 1) > 0)
                    throw ex;
                else
                    continue;
            }
        }
    }

    /// <summary>
    /// Rebuilds attributes from a deserialized dictionary into the data set, recursing into
    /// sequence items. The entry's fields are checked in a fixed order: InlineBinary first, then
    /// BulkDataURI, then Value.
    /// </summary>
    private static void ParseDataSetObject(Dictionary<string, JsonAttribute> fields, DicomDataSet dataset)
    {
        foreach (var field in fields)
        {
            uint pTag;
            int group, element;
            CDataDict.CDictItem dictionaryEntry = null;

            if (DicomGlobal.DescriptionAsSerializationTag)
            {
                // In description mode, keys are looked up in the data dictionary; a key with no
                // match is logged as a warning and skipped rather than failing the whole read.
                if ((dictionaryEntry = CDataDict.FindGE(field.Key, dataset)) == null)
                {
                    Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_WARN, "No matching attribute found for '" + field.Key + "'");
                    continue;
                }
                group = dictionaryEntry.group;
                element = dictionaryEntry.element;
                pTag = DicomHelpers.CombineWords(dictionaryEntry.group, dictionaryEntry.element);
            }
            else
            {
                // In tag mode, the key is read as hex, so "00100010" gives tag 0x00100010 with
                // group 0x0010 and element 0x0010. A key that is not valid hex throws here.
                pTag = uint.Parse(field.Key, NumberStyles.AllowHexSpecifier);
                group = DicomHelpers.GetGroup((Keyword)pTag);
                element = DicomHelpers.GetElement((Keyword)pTag);
            }

            JsonAttribute item = field.Value;
            string vr = item.VR;
            object value = null;

            if (item.InlineBinary != null)
            {
                dataset.Add(group, element, item.VR, item.InlineBinary);
            }
            else if (item.BulkDataURI != null)
            {
                dataset.Add(new WelroVo.DicomAttribute((Keyword)pTag, dataset) { VR = vr, BulkDataUri = item.BulkDataURI });
            }
            else
            {
                if (item.Value != null)
                {
                    if (vr == "PN") // Join person name component groups with '='
                    {
                        var valList = new List<String>();
                        var value1 = item.Value as IEnumerable<JsonPersonName>;

                        foreach (var val in value1)
                        {
                            string alphabetic = "";
                            string ideographic = "";
                            string phonetic = "";

                            if (val.Alphabetic != null)
                            {
                                alphabetic = val.Alphabetic;
                            }

                            if (val.Ideographic != null)
                            {
                                ideographic = val.Ideographic;
                            }

                            if (val.Phonetic != null)
                            {
                                phonetic = val.Phonetic;
                            }
                            // The three groups are joined with '=' and trailing separators are
                            // trimmed, so a name with only Alphabetic "A" becomes "A", while
                            // Alphabetic "A" with Phonetic "C" keeps the empty middle group as
                            // "A==C".
                            valList.Add((alphabetic + "=" + ideographic + "=" + phonetic).TrimEnd('='));

                        }

                        value = valList;
                    }
                    else if (vr == "SQ")
                    {
                        var nestedDataset = new DicomDataSetCollection();

                        foreach (object it in item.Value)
                        {
                            // Each item data set takes its validation settings from the parent and
                            // is added to the collection before it is filled.
                            var dataForJson = new DicomDataSet() { ValidationTypes = dataset.ValidationTypes, ValidationDataSet = dataset.ValidationDataSet };

                            nestedDataset.Add(dataForJson);

                            ParseDataSetObject(it as Dictionary<string, JsonAttribute>, dataForJson);
                        }
                        value = nestedDataset;
                    }
                    else if (vr == "AT") // each AT contains a collection of AT
                    {
                        List<uint> valList = new List<uint>();
                        // Each entry must be a hex string; it is parsed back into the tag number
                        // that WriteJsonObject formatted with eight hex digits.
                        foreach (string val in item.Value)
                        {
                            valList.Add(uint.Parse(val, NumberStyles.AllowHexSpecifier));
                        }

                        value = valList;
                    }
                    else
                    {
                        value = item.Value;
                    }
                }

                // Used for every entry that has neither inline binary nor a bulk data URI; when no
                // Value was given, the attribute is added with a null value.
                dataset.Add((Keyword)pTag, vr, value);
            }
        }
    }

}
