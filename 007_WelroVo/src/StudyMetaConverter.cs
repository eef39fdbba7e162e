/*
 * Converts a single-study DicomDataSetCollection to and from an XML study description of type
 * StudyMetaType, serialised with XmlSerializer. On write, BuildStudyMeta sorts each public
 * attribute into the study, series or instance level. It lifts instance values that every instance
 * of a series shares into a normalised series block, and moves large binary values out into BidMap
 * entries returned to the caller. On read, FillDataSets rebuilds one dataset per instance by
 * layering the study, series, normalised and instance attributes, and turns externally stored
 * binaries into delayed loads through a lookup callback. Conversion state sits in static fields
 * that each write or read overwrites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.DefaultDictionary;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Mint;

internal class StudyMetaConverter
{
    /// <summary>
    /// Binary values kept outside the XML, one entry per bid; ProcessBinary appends here, so
    /// WriteMetaXml must create the list before BuildStudyMeta runs.
    /// </summary>
    static List<BidMap> _bidMap;
    /// <summary>
    /// Enclosing sequences of the attribute being built, innermost on top; CreateSequenceAttr
    /// pushes and pops around each sequence.
    /// </summary>
    static readonly Stack<BinaryDataAttribute> _binaryDataPatches = new Stack<BinaryDataAttribute>();
    /// <summary>
    /// UID of the instance BuildStudyMeta is walking, read by ProcessBinary to tag each BidMap
    /// entry.
    /// </summary>
    static string _instanceUID;
    static string _studyUID;

    /// <summary>
    /// Returns the binary entries in bid order (bid n sits at index n-1), so the caller can store
    /// each payload under the bid the XML refers to.
    /// </summary>
    internal static List<BidMap> WriteMetaXml(Stream stream, DicomDataSetCollection dataset)
    {
        _bidMap = new List<BidMap>();
        StudyMetaType desc = BuildStudyMeta(dataset);
        XmlSerializer serializer = new XmlSerializer(typeof(StudyMetaType));
        serializer.Serialize(stream, desc);

        return _bidMap;
    }

    internal static void ReadMetaXml(Stream stream, DicomDataSetCollection dataset, Func<string, int, byte[]> lookUp)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(StudyMetaType));
        // The reader refuses DTDs and has no resolver, so the document cannot pull in external
        // entities while it is deserialised.
        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        StudyMetaType desc;
        using (XmlReader reader = XmlReader.Create(stream, settings))
            desc = serializer.Deserialize(reader) as StudyMetaType;
        // lookUp receives a study UID and a bid and must return that binary payload; FillDataSets
        // only stores it for delayed loading.
        FillDataSets(desc, dataset, lookUp);
    }

    static void Warn(string text)
    {
        Logger.Log(null, LogLevel.L_WARN, text);
    }

    static WelroVo.Enums.Keyword ParseKeyword(string txt)
    {
        // Tags are eight hex digits, group then element. A group of 8000 or above parses to a
        // negative int, and the uint cast keeps the same bits.
        return (WelroVo.Enums.Keyword)(uint)int.Parse(txt, System.Globalization.NumberStyles.HexNumber);
    }

    internal static StudyMetaType BuildStudyMeta(DicomDataSetCollection dataset)
    {
        // All datasets must share one study UID, because the result carries a single
        // studyInstanceUID taken from dataset[0].
        if (dataset.GroupBy(x => x.StudyUID).Count() > 1)
            throw new DicomException(565);  // The collection holds more than one study

        StudyMetaType desc = new StudyMetaType(dataset.Select(x => x.SeriesUID).Distinct().ToList());
        desc.studyInstanceUID = dataset[0].StudyUID;
        desc.type = "DICOM";
        desc.version = "1";
        desc.instanceCount = dataset.Count;
        desc.instanceCountSpecified = true;

        int count = 0;

        while (count < dataset.Count)
        {
            DicomDataSet item = dataset[count];

            // Command attributes are merged into the dataset so they are classified and stored
            // like any other attribute.
            if (item.Command != null)
                foreach (DicomAttribute att in item.Command)
                    item.Add(att);

            _instanceUID = item.InstanceUID;

            foreach (DicomAttribute att in item)
            {
                // Tag is set to the 1-based position of the instance; ProcessBinary copies it into
                // the BidMap so the payload can be traced back to its instance.
                att.Tag = count + 1;
                if (att.Group % 2 != 0) // Private tags are not stored
                    continue;
                string tag = FormatTag(att);
                var kInd = att.KeywordCode;

                if (MINTAttributes.PatientAttributes.Contains(kInd) || MINTAttributes.ClinicalTrialSubjectAttributes.Contains(kInd) || MINTAttributes.GeneralStudyAttributes.Contains(kInd) || MINTAttributes.ClinicalTrialStudyAttributes.Contains(kInd) || MINTAttributes.PatientStudyAttributes.Contains(kInd))
                {
                    // Study-level attributes from every instance go to one shared list, where
                    // Process ignores repeats and throws on conflicting text values.
                    Process(desc.Attributes, att, item.InstanceUID, tag, _bidMap);
                    continue;
                    // Attributes are at the study level
                }

                if (MINTAttributes.GeneralSeriesModuleAttributes.Contains(kInd)) // Attributes are at the series level
                {
                    var ser = desc.SeriesList.First(x => x.seriesInstanceUID == item.SeriesUID);
                  if (ser == null)
                    continue;
                  Process(ser.Attributes, att, item.InstanceUID,
                      tag, _bidMap);
                    continue;
                }

                // Here the attributes are at the instance level

                if (att.VR == "UN")
                    continue;

                var series = desc.SeriesList.First(x => x.seriesInstanceUID == item.SeriesUID);

                if (series.NormalizedInstanceAttributes.Attributes == null)
                    series.NormalizedInstanceAttributes.Attributes = new List<AttrType>();

                // For the first instance of a series, this same AttrType object is added to both
                // the normalised list and that instance's list.
                var check = Build(att);

                // Sequences and attributes given a bid are never normalised; they always stay with
                // their instance.
                if (att.VR != "SQ" && !check.bidSpecified)
                {
                    if (series.NormalizedInstanceAttributes.Attributes.Any(x => x.tag == tag))
                    {
                        var search = series.NormalizedInstanceAttributes.Attributes.First(x => x.tag == tag);

                        // A value that differs from the first one seen marks the tag as not
                        // normalisable, e.g. Rows 512 in one instance and 256 in another.
                        if ((search.val != check.val) || (search.bytes != check.bytes))
                            search.normalised = false;
                    }
                    else
                    {
                        series.NormalizedInstanceAttributes.Attributes.Add(check);
                    }
                }

                if (!series.Instances.Any(x => x.sopInstanceUID == item.InstanceUID))
                {
                    InstanceType instance = new InstanceType
                    {
                        transferSyntaxUID = item.OriginalTS,
                        sopInstanceUID = item.InstanceUID
                    };
                    instance.Attributes = new List<AttrType>();
                    instance.Attributes.Add(check);
                    series.Instances.Add(instance);
                }
                else
                {
                    InstanceType instance = series.Instances.First(x => x.sopInstanceUID == item.InstanceUID);
                    if (instance.Attributes == null)
                        instance.Attributes = new List<AttrType>();
                    instance.Attributes.Add(check);
                }
            }

            int sInd = desc.SeriesList.FindIndex(x => x.seriesInstanceUID == item.SeriesUID);
            if (sInd >= 0)
            {
                // instanceCount counts datasets per series and is what the normalisation pass
                // compares against.
                desc.SeriesList[sInd].instanceCount++;
                desc.SeriesList[sInd].instanceCountSpecified = true;
            }

            count++;
        }

        foreach (SeriesType series in desc.SeriesList)
        {
            if (!series.NormalizedInstanceAttributes.Attributes.Any())
                continue;

            // Attributes which differ between instances stay at the instance level
            foreach (AttrType candidate in series.NormalizedInstanceAttributes.Attributes)
                if (series.Instances.Count(i => i.Attributes != null && i.Attributes.Any(x => x.tag == candidate.tag)) < series.instanceCount)
                    candidate.normalised = false;
            series.NormalizedInstanceAttributes.Attributes.RemoveAll(x => !x.normalised);

            // Each surviving tag is removed from every instance. For example, three instances that
            // all carry 00280010 = "512" end up with it only in the normalised block.
            foreach (AttrType normalised in series.NormalizedInstanceAttributes.Attributes)
                foreach (InstanceType instance in series.Instances)
                    instance.Attributes.RemoveAll(x => x.tag == normalised.tag);
        }

        return desc;
    }

    static AttrType Build(DicomAttribute att)
    {
        if (att.VR == "SQ")
            return CreateSequenceAttr(att);

        return ProcessTag(att);
    }

    static void Process(List<AttrType> list, DicomAttribute att, string inUID, string tag,
        List<BidMap> bidMap)
    {
        // existing holds entries with a non-empty text value; it is read later, against the list
        // as it is then.
        var existing = list.Where(x => x.tag == tag && !string.IsNullOrEmpty(x.val));

        if (!list.Any(x => x.tag == tag))
        {
            ProcessItemTag(att, list);
            return;
        }

        if (att.VR == "SQ")
            return;

        AttrType current = ProcessValue(att);

        // A first entry without a text value gives way to a later text value.
        if (!existing.Any() && !string.IsNullOrEmpty(current.val) && att.VR != "OB" && att.VR != "OW")
        {
            // The first entry for this tag had no text, so it is replaced by the later value;
            // binary VRs never replace it.
            list[list.FindIndex(x => x.tag == tag)] = current;
            return;
        }

        var conflicts = existing.Where(x => x.val != current.val);

        // Two instances with different text for the same study- or series-level tag, e.g. two
        // patient names, make the whole write fail.
        if (conflicts.Any())
            throw new DicomException(724, current.tag + ": " + current.val + " VS " + conflicts.First().tag + ": " + conflicts.First().val);
    }

    static AttrType ProcessTag(DicomAttribute att)
    {
        if (att.VR == "OB" || att.VR == "OW")
            return ProcessBinary(att);

        return ProcessValue(att);
    }

    static AttrType ProcessBinary(DicomAttribute att)
    {
        // The bid is one more than the number of entries already registered. The entry is added
        // only at the end, so inline OB values use no bid and the numbering stays contiguous.
        BidMap bid = new BidMap
        {
            bidAttribute = new BinaryDataAttribute(
                att.Group2,
                att.Element2,
                att.Tag),
            bid = (_bidMap.Count) + 1,
            instanceUID = _instanceUID
        };

        if (_binaryDataPatches.Any()) // Binary data inside a sequence
            bid.sequenceMap = new List<BinaryDataAttribute>(_binaryDataPatches);

        AttrType item = new AttrType
        {
            tag = FormatTag(att),
            vr = att.VR
        };

        switch (att.VR)
        {
            case "OB":
                // OB data other than pixel data, or pixel data with no value, is stored inline as
                // base64 when its value is a byte array, and needs no bid.
                if (att.KeywordCode != WelroVo.Enums.Keyword.PixelData || !att.ExistsWithValue)
                {
                    byte[] fullArray = att.Value as byte[];

                    if (fullArray != null)
                    {
                        item.bytes = Convert.ToBase64String(fullArray);
                        item.normalised = true;
                        return item;
                    }
                }
                break;
            case "OW":
            case "UN":
                break;
            default:
                // ProcessTag only calls this for OB and OW, so this branch returns a bare tag and
                // VR.
                return item;
        }

        item.bid = bid.bid;
        long size = att.RawData.Length;

        if (att.KeywordCode == WelroVo.Enums.Keyword.PixelData && size == 1) // Single frame
            size = (att.RawData.GetValue(0) as Array).GetLongLength(0);

        item.bsize = size.ToString();
        item.bidSpecified = true;

        _bidMap.Add(bid);

        return item;
    }

    static AttrType ProcessValue(DicomAttribute att)
    {
        string kw = FormatTag(att);

        if (!att.IsMultiple)
            return new AttrType(kw, att.VR, att.Value); // Strings etc

        StringBuilder sb = new StringBuilder();

        if (att.ExistsWithValue)
        {
            // Assume value is an array

            Array array = att.Value as Array;
            int arrayIndex = 0;

            while (arrayIndex < array.Length) // Rebuild the backslashed value
            {
                object element = array.GetValue(arrayIndex);
                if (element != null)
                    sb.Append(element.ToString().Trim());
                if (arrayIndex < array.Length - 1)
                    sb.Append(@"\");
                arrayIndex++;
            }
        }

        return new AttrType(kw, att.VR, sb);
    }


    /// <summary>
    /// Builds each item's attributes through Build, so nested sequences recurse. Binaries found
    /// inside are registered with the chain of enclosing sequences.
    /// </summary>
    internal static AttrType CreateSequenceAttr(DicomAttribute att)
    {
        AttrType item = new AttrType();

        item.tag = FormatTag(att);
        item.vr = "SQ";
        item.Item = new List<ItemType>();

        // An empty sequence is returned before the push, so it never enters the stack.
        if (att.Value == null)
            return item;

        var value = (DicomDataSetCollection)att.Value;

        // The third argument is the nesting depth, 0 for a top-level sequence.
        _binaryDataPatches.Push(new BinaryDataAttribute(att.Group2, att.Element2, _binaryDataPatches.Count, att.Tag));

        int itemInd = 0;

        while (itemInd < value.Count)
        {
            DicomDataSet dset = value[itemInd];

            var inst = new ItemType();

            inst.Attributes = new List<AttrType>();

            foreach (DicomAttribute subatt in dset)
            {
                // Sub-attributes get their 1-based item index as Tag, the same way top-level
                // attributes get their instance index.
                subatt.Tag = itemInd + 1;
                ProcessItemTag(subatt, inst.Attributes);
            }

            item.Item.Add(inst);

            itemInd++;
        }

        _binaryDataPatches.Pop();

        return item;
    }

    static void ProcessItemTag(DicomAttribute att, List<AttrType> attributes)
    {
        attributes.Add(Build(att));
    }

    internal static string FormatTag(DicomAttribute att)
    {
        // Group then element as eight uppercase hex digits, e.g. group 0x0010 and element 0x0020
        // give "00100020".
        return string.Format("{0:X4}{1:X4}", att.Group, att.Element);
    }

    internal static void FillDataSets(StudyMetaType desc, DicomDataSetCollection dataset, Func<string, int, byte[]> lookUp)
    {
        _studyUID = desc.studyInstanceUID;
        foreach (var series in desc.SeriesList)
        {
            foreach (InstanceType instance in series.Instances)
            {
                DicomDataSet dset = new DicomDataSet();

                // The layers are added in this order, study, series, normalised and then instance,
                // which reverses the split BuildStudyMeta made, so each instance gets its own copy
                // of the shared attributes.
                Build(dset, desc.Attributes, lookUp);
                Build(dset, series.Attributes, lookUp);
                Build(dset, series.NormalizedInstanceAttributes.Attributes, lookUp);
                Build(dset, instance.Attributes, lookUp);
                dataset.Add(dset);
            }
        }
    }


    static void Build(DicomDataSet dset, List<AttrType> attrList, Func<string, int, byte[]> lookUp)
    {
        foreach (AttrType attr in attrList)
        {
            // The first four hex digits are the group; odd groups are private and are skipped.
            if (Convert.ToUInt16((attr.tag.Substring(0, 4)), 16) % 2 != 0) // Do not process private attributes
                continue;

            if (attr.vr == "SQ")
            {
                // A sequence with no Item list is dropped, and one with an empty list becomes an
                // empty collection.
                if (attr.Item != null)
                {
                    DicomDataSetCollection dcol = new DicomDataSetCollection();

                    foreach (ItemType item in attr.Item)
                    {
                        DicomDataSet itemSet = new DicomDataSet();
                        Build(itemSet, item.Attributes, lookUp);
                        dcol.Add(itemSet);
                    }

                    dset.Add(ParseKeyword(attr.tag), attr.vr, dcol);
                }

                continue;
            }

            Build(dset, attr, lookUp);
        }
    }

    static void Build(DicomDataSet dset, AttrType atype, Func<string, int, byte[]> lookUp)
    {
        // Attributes with a bid or inline base64 bytes are binary; everything else is treated as
        // text.
        if (atype.bidSpecified || !string.IsNullOrEmpty(atype.bytes))
        {
            BuildBinary(dset, atype, lookUp);
            return;
        }

        SetupAttribute(dset, atype);
    }

    static void BuildBinary(DicomDataSet dset, AttrType atype, Func<string, int, byte[]> lookUp)
    {
        WelroVo.Enums.Keyword keyword = ParseKeyword(atype.tag);

        switch (atype.vr)
        {
            case "OB":
                // Inline OB bytes are decoded straight away; pixel data always takes the bid path.
                if (keyword != WelroVo.Enums.Keyword.PixelData && !string.IsNullOrEmpty(atype.bytes))
                {
                    byte[] bytes = Convert.FromBase64String(atype.bytes);
                    dset.Add(keyword, bytes);
                    return;
                }
                break;
            case "OW":
            case "UN":
                break;
            default:
                return;
        }

        // Without a bid or a lookup callback, the binary attribute is left out of the dataset.
        if (!atype.bidSpecified || lookUp == null)
            return;

        DicomAttribute att = new DicomAttribute(keyword, dset);
        // Nothing is fetched here; the delegate asks lookUp for the payload by the dataset's study
        // UID and this bid when DelayedData is invoked.
        att.DelayedData = dataset => lookUp(dataset.StudyUID, atype.bid);

        dset.Add(att);
    }

    static void SetupAttribute(DicomDataSet dset, AttrType atype)
    {
        WelroVo.Enums.Keyword keyword = ParseKeyword(atype.tag);

        if (!atype.val.Contains(@"\"))
        {
            dset.Add(keyword, atype.vr, atype.val);
            return;
        }

        // Empty parts are removed, so "1\\3" yields two values, and a value of only backslashes
        // yields none and is dropped with a warning.
        string[] vals = atype.val.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

        if (!vals.Any())
        {
            Warn("NULL value in tag = " + atype.tag);
            return;
        }

        dset.Add(keyword, atype.vr, vals);
    }
}
