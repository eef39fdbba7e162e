/*
 * Converts a collection of DICOM data sets to a MINT study metadata XML document and back. Export
 * first checks that all data sets share one study. It then sorts each attribute into the study,
 * series, shared (normalised) instance or per-instance level, and replaces large binary values
 * with numbered bid references collected in a list returned to the caller. Import deserializes the
 * XML and rebuilds one data set per instance by layering the levels, with bid values fetched
 * through a caller-supplied loader. Export works through static state (the bid list, the sequence
 * stack and the current instance UID), so BuildStudyMeta needs bidMaps set first, which
 * ExportStudyMeta does.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Mint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal class DicomMintConverter {
    /// <summary>
    /// One entry per binary value moved out of the XML; an entry's bid is its 1-based position in
    /// this list at the time it was added.
    /// </summary>
    private static List<BidMap> bidMaps;
    /// <summary>
    /// Path of enclosing sequence attributes while a sequence is being converted; a copy is stored
    /// with each bid so a nested binary value can be located again.
    /// </summary>
    private static readonly Stack<BinaryDataAttribute> sequenceStack;
    /// <summary>
    /// Set for each data set before its attributes are converted, and read by
    /// ConvertBinaryAttribute to tag each BidMap with its instance.
    /// </summary>
    private static string currentInstanceUid;
    private static string studyInstanceUid;

    /// <summary>
    /// Resets bidMaps so bid numbering restarts at 1 for each export. The returned list pairs each
    /// bid written into the XML with the data set position, tag and instance UID it came from.
    /// </summary>
    internal static List<BidMap> ExportStudyMeta(Stream stream, DicomDataSetCollection dataSets) {
        bidMaps = new List<BidMap>();
        StudyMetaType studyMetaType = BuildStudyMeta(dataSets);
        var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(StudyMetaType));
        xmlSerializer.Serialize(stream, studyMetaType);
        return bidMaps;
    }

    /// <summary>
    /// The loader receives a study UID and a bid. If it is null, attributes that reference a bid
    /// are left out of the rebuilt data sets.
    /// </summary>
    internal static void ImportStudyMeta(Stream stream, DicomDataSetCollection dataSets, Func<string, int, byte[]> loader) {
        var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(StudyMetaType));
        var studyMetaType = xmlSerializer.Deserialize(stream) as StudyMetaType;
        FillDataSets(studyMetaType, dataSets, loader);
    }

    private static void LogWarning(string message) {
        LogWriter.LogMessage(null, LogLevel.L_WARN, message);
    }

    /// <summary>
    /// Inverse of FormatTag: the eight hex digits are read as one 32-bit number and cast to
    /// Keyword, so "00100010" becomes 0x00100010.
    /// </summary>
    private static Keyword ParseKeyword(string tag) {
        return (Keyword)uint.Parse(tag, System.Globalization.NumberStyles.HexNumber);
    }

    internal static StudyMetaType BuildStudyMeta(DicomDataSetCollection dataSets) {
        // Mixing studies is rejected, because every level below is keyed by a single study UID
        // taken from the first data set, which also requires the collection to be non-empty.
        if (dataSets.GroupBy((ds) => ds.StudyUID).Count() > 1) {
            throw new DicomException(565);
        }

        var metaType = new StudyMetaType(dataSets.Select((ds) => ds.SeriesUID).Distinct().ToList());
        metaType.studyInstanceUID = dataSets[0].StudyUID;
        metaType.type = "DICOM";
        metaType.version = "1";
        metaType.instanceCount = dataSets.Count;
        metaType.instanceCountSpecified = true;

        for (int index = 0; index < dataSets.Count; ++index) {
            DicomDataSet dataSet = dataSets[index];

            // Command attributes are merged into the data set so they are exported like any other
            // attribute.
            if (dataSet.Command != null) {
                foreach (DicomAttribute mAttributes in dataSet.Command) {
                    dataSet.Add(mAttributes);
                }
            }

            currentInstanceUid = dataSet.InstanceUID;

            foreach (DicomAttribute dicomAttribute in dataSet) {
                // The attribute's Tag is overwritten with the 1-based data set position.
                // ConvertBinaryAttribute records this number in the BidMap.
                dicomAttribute.Tag = index + 1;

                // Odd group numbers are private tags and are not exported at all.
                if (dicomAttribute.Group % 2 != 0) {
                    continue;
                }

                string tag = FormatTag(dicomAttribute);
                Keyword keyword = dicomAttribute.KeywordCode;

                // Patient and study level attributes are stored once for the whole study.
                // AddNormalisedAttribute throws if two instances disagree on a value.
                if (WelroVo.Mint.MINTAttributes.PatientAttributes.Contains(keyword) || WelroVo.Mint.MINTAttributes.ClinicalTrialSubjectAttributes.Contains(keyword) ||
                    WelroVo.Mint.MINTAttributes.GeneralStudyAttributes.Contains(keyword) || WelroVo.Mint.MINTAttributes.ClinicalTrialStudyAttributes.Contains(keyword) ||
                    WelroVo.Mint.MINTAttributes.PatientStudyAttributes.Contains(keyword)) {
                    AddNormalisedAttribute(metaType.Attributes, dicomAttribute, dataSet.InstanceUID, tag, bidMaps);
                    continue;
                }

                if (WelroVo.Mint.MINTAttributes.GeneralSeriesModuleAttributes.Contains(keyword)) {
                    SeriesType arg = metaType.SeriesList.First((s) => s.seriesInstanceUID == dataSet.SeriesUID);
                    if (arg != null) {
                        AddNormalisedAttribute(arg.Attributes, dicomAttribute, dataSet.InstanceUID, tag, bidMaps);
                    }
                    continue;
                }

                // Once past the study and series checks, UN values are dropped.
                if (dicomAttribute.VR == "UN") {
                    continue;
                }

                SeriesType seriesType = metaType.SeriesList.First((s) => s.seriesInstanceUID == dataSet.SeriesUID);
                if (seriesType.NormalizedInstanceAttributes.Attributes == null) {
                    seriesType.NormalizedInstanceAttributes.Attributes = new List<AttrType>();
                }
                AttrType converted = ConvertAttribute(dicomAttribute);
                // Only non-sequence values kept inline are candidates for sharing across the
                // series. A differing val or bytes marks the shared candidate as not normalised.
                if (dicomAttribute.VR != "SQ" && !converted.bidSpecified) {
                    if (!seriesType.NormalizedInstanceAttributes.Attributes.Any((x) => x.tag == tag)) {
                        seriesType.NormalizedInstanceAttributes.Attributes.Add(converted);
                    } else {
                        AttrType existing = seriesType.NormalizedInstanceAttributes.Attributes.First((x) => x.tag == tag);
                        if (existing.val != converted.val || existing.bytes != converted.bytes) {
                            existing.normalised = false;
                        }
                    }
                }

                // The converted attribute is always also stored on its instance. The cleanup pass
                // after the loop decides which copy survives.
                if (!seriesType.Instances.Any((i) => i.sopInstanceUID == dataSet.InstanceUID)) {
                    InstanceType instanceAttrType = new InstanceType { transferSyntaxUID = dataSet.OriginalTS, sopInstanceUID = dataSet.InstanceUID };
                    instanceAttrType.Attributes = new List<AttrType>();
                    instanceAttrType.Attributes.Add(converted);
                    seriesType.Instances.Add(instanceAttrType);
                } else {
                    InstanceType instanceType = seriesType.Instances.First((i) => i.sopInstanceUID == dataSet.InstanceUID);
                    if (instanceType.Attributes == null) {
                        instanceType.Attributes = new List<AttrType>();
                    }
                    instanceType.Attributes.Add(converted);
                }
            }

            // Counts instances per series, one increment per data set.
            int seriesIndex = metaType.SeriesList.FindIndex((s) => s.seriesInstanceUID == dataSet.SeriesUID);
            if (seriesIndex >= 0) {
                metaType.SeriesList[seriesIndex].instanceCount++;
                metaType.SeriesList[seriesIndex].instanceCountSpecified = true;
            }
        }

        foreach (var series in metaType.SeriesList) {
            if (!series.NormalizedInstanceAttributes.Attributes.Any()) {
                continue;
            }
            // A candidate stays shared only if it is still normalised and every instance has the
            // tag. For example, if three instances all carry 00180050 with the same value, it
            // stays here and is removed from each instance. If one value differs, it is dropped
            // here and each instance keeps its own copy.
            series.NormalizedInstanceAttributes.Attributes.RemoveAll((x) => !x.normalised ||
                series.Instances.Any((i) => i.Attributes == null || !i.Attributes.Any((a) => a.tag == x.tag)));
            // If any instance had null Attributes, every candidate was removed above, so this loop
            // never reaches a null list.
            foreach (var attrType in series.NormalizedInstanceAttributes.Attributes) {
                foreach (var instance in series.Instances) {
                    instance.Attributes.RemoveAll((x) => x.tag == attrType.tag);
                }
            }
        }

        return metaType;
    }

    private static AttrType ConvertAttribute(DicomAttribute attribute) {
        // Sequences become nested items, and every other VR is handled as a single value.
        while (attribute.VR == "SQ") {
           return ConvertSequenceAttribute(attribute);
        }
        return ConvertValueAttribute(attribute); 
    }

    private static void AddAttribute(DicomAttribute attribute, List<AttrType> attributes) {
        attributes.Add(ConvertAttribute(attribute));
    }

    /// <summary>
    /// OB and OW go to the binary path, and all other VRs are converted as text.
    /// </summary>
    private static AttrType ConvertValueAttribute(DicomAttribute attribute) {
        AttrType attrType = null;
        while (true) {
            switch (attribute.VR) {
                case "OB":
                attrType = ConvertBinaryAttribute(attribute);
                break;
                case "OW":
                attrType = ConvertBinaryAttribute(attribute);
                break;
                default:
                attrType = ConvertTextAttribute(attribute);
                break;
            }
            break;
        }
        return attrType;
    }

    private static void AddNormalisedAttribute(List<AttrType> attributes, DicomAttribute attribute, string instanceUid, string tag, List<BidMap> maps) {
        // Any existing entry for the same tag blocks adding another copy. Only entries with a
        // non-empty val take part in the conflict check, and an entry that so far holds only an
        // empty text value is replaced by the first non-empty one.
        var attrTypes = attributes.Where((x) => x.tag == tag);

        if (!attrTypes.Any()) {
            AddAttribute(attribute, attributes);
            return;
        }

        // A repeated sequence is ignored, so the first sequence seen for a tag is the one
        // exported.
        if (attribute.VR == "SQ") {
            return;
        }

        // The new value is converted as text even for OB/OW, only so that it can be compared with
        // the stored entries.
        AttrType converted = ConvertTextAttribute(attribute);
        if (attribute.VR != "OB" && attribute.VR != "OW" && !string.IsNullOrEmpty(converted.val) && !attrTypes.Any((x) => !string.IsNullOrEmpty(x.val))) {
            attributes[attributes.IndexOf(attrTypes.First())] = converted;
            return;
        }
        var conflicts = attrTypes.Where((x) => !string.IsNullOrEmpty(x.val) && x.val != converted.val);

        // For example, PatientID "A" in one instance and "B" in another throws with both values in
        // the message.
        if (conflicts.Any()) {
            throw new DicomException(724, converted.tag + ": " + converted.val + " VS " + conflicts.First().tag + ": " + conflicts.First().val);
        }
    }

    private static AttrType ConvertBinaryAttribute(DicomAttribute attribute) {
        // The bid is taken from the list size but only committed when the map is added below, so
        // values kept inline do not use up a number.
        BidMap map = new BidMap() {
            bidAttribute = new BinaryDataAttribute(attribute.group, attribute.Element2, attribute.Tag), bid = bidMaps.Count + 1, instanceUID = currentInstanceUid
        };
        // Stack<T> enumerates from the top, so the copy lists the innermost sequence first.
        if (sequenceStack.Any()) {
            map.sequenceMap = new List<BinaryDataAttribute>(sequenceStack);
        }

        AttrType result = new AttrType { tag = FormatTag(attribute), vr = attribute.VR };
        string bigVR = attribute.VR;

        bool external;
        // OB goes out of line only for PixelData that has a value. OW and UN always go out of
        // line, and other VRs get an entry with only a tag and VR.
        if (bigVR == "OB") {
            external = attribute.KeywordCode == Keyword.PixelData && attribute.ExistsWithValue;
        } else if (bigVR == "OW" || bigVR == "UN") {
            external = true;
        } else {
            return result;
        }

        // An inline OB value is written as base64 and counts as normalised. A non-byte[] value
        // falls through and gets a bid.
        if (!external) {
            byte[] byteAttr = attribute.Value as byte[];
            if (byteAttr != null) {
                result.bytes = System.Convert.ToBase64String(byteAttr);
                result.normalised = true;
                return result;
            }
        }

        result.bid = map.bid;
        long long_size = attribute.RawData.Length;
        // When PixelData holds a single raw element that is itself an array, bsize is that inner
        // array's length rather than 1.
        if (attribute.KeywordCode == Keyword.PixelData && long_size == 1) {
            long_size = (attribute.RawData.GetValue(0) as Array).GetLongLength(0);
        }

        result.bsize = long_size.ToString();
        result.bidSpecified = true;
        bidMaps.Add(map);

        return result;
    }

    private static AttrType ConvertTextAttribute(DicomAttribute attribute) {
        string tag = FormatTag(attribute);

        // Multi-valued attributes are joined with backslash separators. For example, "1 " and "2"
        // give 1\2, and a null element leaves an empty slot between separators.
        if (!attribute.IsMultiple) {
            return new AttrType(tag, attribute.VR, (attribute.Value));
        }

        StringBuilder stringBuilder = new StringBuilder();

        if (attribute.ExistsWithValue) {
            Array arr = attribute.Value as Array;
            for (int index1 = 0; index1 < arr.Length; ++index1) {
                object s = arr.GetValue(index1);
                if (s != null) {
                    string str = s.ToString().Trim();
                    stringBuilder.Append(str);
                }
                if (index1 != arr.Length - 1) {
                    stringBuilder.Append("\\");
                }
            }
        }

        return new AttrType(tag, attribute.VR, stringBuilder);
    }

    internal static AttrType ConvertSequenceAttribute(DicomAttribute attribute) {
        AttrType attrType = new AttrType();

        attrType.tag = FormatTag(attribute);
        attrType.vr = "SQ";
        attrType.Item = new List<ItemType>();

        // An absent sequence value still yields an SQ entry with an empty item list.
        if (attribute.Value == null) {
            return attrType;
        }

        DicomDataSetCollection value = (DicomDataSetCollection)attribute.Value;
        if (value == null) {
            return attrType;
        }

        // The pushed entry holds the current depth, so binary values inside these items record the
        // full path of enclosing sequences.
        sequenceStack.Push(new BinaryDataAttribute(attribute.group, attribute.Element2, sequenceStack.Count, attribute.Tag));
        for (int index = 0; index < value.Count; ++index) {
            DicomDataSet item = value[index];
            ItemType itemType = new ItemType();
            itemType.Attributes = new List<AttrType>();
            foreach (DicomAttribute itemAttribute in item) {
                // Item attributes get their 1-based item index as Tag, which nested BidMaps record
                // as their position.
                itemAttribute.Tag = (index + 1);
                AddAttribute(itemAttribute, itemType.Attributes);
            }

            attrType.Item.Add(itemType);
        }

        // Popping restores the enclosing path before sibling attributes are converted.
        sequenceStack.Pop();

        return attrType;
    }

    /// <summary>
    /// Produces eight uppercase hex digits, group then element. For example, group 0x0010 and
    /// element 0x0020 give "00100020".
    /// </summary>
    internal static string FormatTag(DicomAttribute attribute) {
        return string.Format("{0:X4}{1:X4}", attribute.Group, attribute.Element);
    }

    internal static void FillDataSets(StudyMetaType studyMeta, DicomDataSetCollection dataSets, Func<string, int, byte[]> loader) {
        studyInstanceUid = studyMeta.studyInstanceUID;
        foreach (SeriesType series in studyMeta.SeriesList) {
            foreach (InstanceType instanceType in series.Instances) {
                // Each instance's data set is built from study, then series, then shared instance
                // attributes, then its own attributes, in that order.
                DicomDataSet dataSet = new DicomDataSet();
                AddAttributes(dataSet, studyMeta.Attributes, loader);
                AddAttributes(dataSet, series.Attributes, loader);
                AddAttributes(dataSet, series.NormalizedInstanceAttributes.Attributes, loader);
                AddAttributes(dataSet, instanceType.Attributes, loader);
                dataSets.Add(dataSet);
            }
        }
    }

    private static void AddAttributes(DicomDataSet dataSet, List<AttrType> attributes, Func<string, int, byte[]> loader) {
        foreach (AttrType attrType in attributes) {
            // The first four hex digits are the group. Odd (private) groups are skipped, matching
            // the export.
            if (Convert.ToUInt16(attrType.tag.Substring(0, 4), 0x10) % 2 == 0) {
                // Sequences without an item list are skipped. Otherwise each item is rebuilt
                // recursively into its own data set.
                if (attrType.vr == "SQ") {
                    if (attrType.Item != null) {
                        DicomDataSetCollection items = new DicomDataSetCollection();
                        foreach (ItemType itemType in attrType.Item) {
                            DicomDataSet item = new DicomDataSet();
                            AddAttributes(item, itemType.Attributes, loader);
                            items.Add(item);
                        }
                        dataSet.Add(ParseKeyword(attrType.tag), attrType.vr, items);
                    }
                    else {
                        continue;
                    }
                }
                else {
                    AddAttribute(dataSet, attrType, loader);
                }
            }
        }
    }

    /// <summary>
    /// A bid means the value lives outside the XML. Inline base64 bytes also go to the binary path,
    /// and anything else is text.
    /// </summary>
    private static void AddAttribute(DicomDataSet dcmDataset, WelroVo.Mint.AttrType mintAttr, Func<string, int, byte[]> loader) {
        if (mintAttr.bidSpecified) {
            AddBinaryAttribute(dcmDataset, mintAttr, loader);
            return;
        }

        if (string.IsNullOrEmpty(mintAttr.bytes)) {
            AddTextAttribute(dcmDataset, mintAttr);
        } else {
            AddBinaryAttribute(dcmDataset, mintAttr, loader);
        }
    }

    private static void AddBinaryAttribute(
      DicomDataSet dataSet,
      AttrType mintAttr,
      Func<string, int, byte[]> loader) {
        Keyword keyword = ParseKeyword(mintAttr.tag);
        string vr = mintAttr.vr;

        // A non-PixelData OB with inline bytes is decoded directly. PixelData and OB without bytes
        // fall through to the bid path.
        if (vr == "OB") {
            if (keyword != Keyword.PixelData && !string.IsNullOrEmpty(mintAttr.bytes)) {
                byte[] numArray = Convert.FromBase64String(mintAttr.bytes);
                dataSet.Add(keyword, numArray);
                return;
            }
        } else if (vr != "OW" && vr != "UN") {
            return;
        }

        // Without a bid or a loader, the binary attribute is not added.
        if (!mintAttr.bidSpecified || loader == null) {
            return;
        }

        DicomAttribute binaryAttribute = new DicomAttribute(keyword, dataSet);
        // The loader is called only when this delegate is invoked. It receives the owning data
        // set's study UID and the bid written at export.
        binaryAttribute.DelayedData = (owner => loader(owner.StudyUID, mintAttr.bid));
        dataSet.Add(binaryAttribute);
    }

    private static void AddTextAttribute(DicomDataSet dataSet, AttrType mintAttr) {
        Keyword keyword = ParseKeyword(mintAttr.tag);
        char ch = '\\';
        // Empty slots are removed when splitting, so three exported values with a null middle come
        // back as two.
        if (mintAttr.val.Contains(ch)) {
            String[] tokens = mintAttr.val.Split(new char[]
            {
                ch
            }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens. Any()) {
                dataSet.Add(keyword, mintAttr.vr, (tokens));
            } else {
                // A value made only of separators yields no tokens, and the attribute is not
                // added.
                LogWarning(("NULL value in tag = " + mintAttr.tag));
            }
        }
        else
            dataSet.Add(keyword, mintAttr.vr, mintAttr.val);
    }

    /// <summary>
    /// The stack is created once and shared by every conversion in the process.
    /// </summary>
    static DicomMintConverter() {
        sequenceStack = new Stack<BinaryDataAttribute>();
    }
}
