/*
 * Converts the data sets of one DICOM study into an XML study-metadata tree and back. On export,
 * each attribute goes to a study, series, shared-instance or per-instance layer. Large binary
 * values are replaced by numbered references, which are returned as BidMap entries so the caller
 * can store the bytes elsewhere. On import, the XML is read back and every instance is rebuilt
 * layer by layer, with referenced bytes fetched later through a loader keyed by study UID and
 * reference number. Static fields carry one export's state through the recursive converters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Mint;

internal class StudyMetaSerializer
{
	/// <summary>
	/// Reference entries for the export in progress; a new list is made per ExportBidMaps call, and
	/// each reference number is the list count plus one, so numbers run 1, 2, 3 in creation order.
	/// </summary>
	private static List<BidMap> bidMaps;
	/// <summary>
	/// Path of the sequences enclosing the attribute being converted, innermost on top; a binary
	/// reference copies it so its location inside nested items is recorded.
	/// </summary>
	private static readonly Stack<BinaryDataAttribute> sequenceStack = new Stack<BinaryDataAttribute>();
	/// <summary>
	/// UID of the data set whose attributes are being converted, written into each reference
	/// created meanwhile.
	/// </summary>
	private static string currentInstanceUid;
	private static string studyInstanceUid;
	/// <summary>
	/// The list must be reset before BuildStudyMeta, because the binary converter appends to it
	/// while the tree is built.
	/// </summary>
	internal static List<BidMap> ExportBidMaps(Stream stream, DicomDataSetCollection dataSets)
	{
		bidMaps = new List<BidMap>();
		StudyMetaType studyMeta = BuildStudyMeta(dataSets);
		XmlSerializer xmlSerializer = new XmlSerializer(typeof(StudyMetaType));
		xmlSerializer.Serialize(stream, studyMeta);
		return bidMaps;
	}
	/// <summary>
	/// The loader is kept inside delayed-data callbacks, so it is called only when a binary value
	/// is later read, not during this call.
	/// </summary>
	internal static void ImportStudy(Stream stream, DicomDataSetCollection dataSets, Func<string, int, byte[]> loader)
	{
		XmlSerializer xmlSerializer = new XmlSerializer(typeof(StudyMetaType));
		ExportStudy(xmlSerializer.Deserialize(stream) as StudyMetaType, dataSets, loader);
	}
	private static void LogWarning(string message)
	{
		Logger.LogMessage(null, LogLevel.L_WARN, message);
	}
	private static Keyword ParseKeyword(string tag)
	{
		// Hex parsing into int accepts all eight digits as two's-complement bits, and the uint
		// cast restores them, e.g. "FFFEE000" gives -73728 and then 0xFFFEE000.
		return (Keyword)(uint)int.Parse(tag, System.Globalization.NumberStyles.HexNumber);
	}
	internal static StudyMetaType BuildStudyMeta(DicomDataSetCollection dataSets)
	{
		// Only one study UID may appear across all data sets; a second one raises error 565.
		int studyCount = dataSets.GroupBy((DicomDataSet ds) => ds.StudyUID).Count();
		if (studyCount > 1)
		{
			throw new DicomException(565);
		}

		// One series entry is made per distinct series UID, in order of first appearance.
		StudyMetaType studyMetaType = new StudyMetaType((from ds in dataSets
		                                                 select ds.SeriesUID).Distinct().ToList()
			);
		studyMetaType.studyInstanceUID = dataSets[0].StudyUID;
		studyMetaType.type = "DICOM";
		studyMetaType.version = "1";
		studyMetaType.instanceCount = dataSets.Count;
		studyMetaType.instanceCountSpecified = true;

		for (int index = 0; index < dataSets.Count; index++)
		{
			DicomDataSet current = dataSets[index];
			// Command attributes are appended to the data set itself so they are converted like
			// any other attribute.
			if (current.Command != null)
			{
				foreach (DicomAttribute item in current.Command)
				{
					current.Add(item);
				}
			}
			currentInstanceUid = current.InstanceUID;
			foreach (DicomAttribute cur in current)
			{
				// Tag is overwritten with the data set's 1-based position, which
				// ConvertBinaryAttribute records in each reference.
				cur.Tag = index + 1;
				// Odd groups are private attributes and are not exported.
				if (cur.Group % 2 != 0)
				{
					continue;
				}
				string tag = FormatTag(cur);
				Keyword keywordCode = cur.KeywordCode;
				// Patient and study-level attributes are merged into one study list; a differing
				// non-empty value from another instance throws.
				if (MINTAttributes.PatientAttributes.Contains(keywordCode) ||
				    MINTAttributes.ClinicalTrialSubjectAttributes.Contains(keywordCode) ||
				    MINTAttributes.GeneralStudyAttributes.Contains(keywordCode) ||
				    MINTAttributes.ClinicalTrialStudyAttributes.Contains(keywordCode))
				{
					MergeStudyAttribute(studyMetaType.Attributes, cur, current.InstanceUID, tag, bidMaps);
					continue;
				}
				if (MINTAttributes.PatientStudyAttributes.Contains(keywordCode))
				{
					MergeStudyAttribute(studyMetaType.Attributes, cur, current.InstanceUID, tag, bidMaps);
					continue;
				}
				if (MINTAttributes.GeneralSeriesModuleAttributes.Contains(keywordCode))
				{
					SeriesType seriesType = studyMetaType.SeriesList.First((SeriesType series) => series.seriesInstanceUID == current.SeriesUID);
					if (seriesType != null)
					{
						MergeStudyAttribute(seriesType.Attributes, cur, current.InstanceUID, tag, bidMaps);
					}
					continue;
				}
				// UN values are dropped only at the instance layer; study and series attributes
				// never reach this test.
				if (cur.VR == "UN")
				{
					continue;
				}
				SeriesType instanceSeries = studyMetaType.SeriesList.First((SeriesType series) => series.seriesInstanceUID == current.SeriesUID);
				if (instanceSeries.NormalizedInstanceAttributes.Attributes == null)
				{
					instanceSeries.NormalizedInstanceAttributes.Attributes = new List<AttrType>();
				}
				AttrType attrType = ConvertAttribute(cur);
				// Every plain attribute is offered to the series' shared list; the first
				// instance's value is kept, and a later different value or bytes string clears its
				// normalised flag.
				if (cur.VR != "SQ" && !attrType.bidSpecified)
				{
					if (!instanceSeries.NormalizedInstanceAttributes.Attributes.Any((AttrType attr) => attr.tag == tag))
					{
						instanceSeries.NormalizedInstanceAttributes.Attributes.Add(attrType);
					}
					else
					{
						AttrType sharedAttr = instanceSeries.NormalizedInstanceAttributes.Attributes.First((AttrType attr) => attr.tag == tag);
						if (sharedAttr.val != attrType.val || sharedAttr.bytes != attrType.bytes)
						{
							sharedAttr.normalised = false;
						}
					}
				}
				// The first kept attribute of a data set creates its instance entry; later ones
				// are appended to it.
				if (!instanceSeries.Instances.Any((InstanceType instance) => instance.sopInstanceUID == current.InstanceUID))
				{
					InstanceType instanceType = new InstanceType
					{
						transferSyntaxUID = current.OriginalTS,
						sopInstanceUID = current.InstanceUID
					};
					instanceType.Attributes = new List<AttrType>();
					instanceType.Attributes.Add(attrType);
					instanceSeries.Instances.Add(instanceType);
					continue;
				}
				InstanceType existingInstance = instanceSeries.Instances.First((InstanceType instance) => instance.sopInstanceUID == current.InstanceUID);
				if (existingInstance.Attributes == null)
				{
					existingInstance.Attributes = new List<AttrType>();
				}
				existingInstance.Attributes.Add(attrType);
			}
			// Counts instances per series as each data set finishes.
			int seriesIndex = studyMetaType.SeriesList.FindIndex((SeriesType series) => series.seriesInstanceUID == current.SeriesUID);
			if (seriesIndex >= 0)
			{
				studyMetaType.SeriesList[seriesIndex].instanceCount++;
				studyMetaType.SeriesList[seriesIndex].instanceCountSpecified = true;
			}
		}

		// A shared entry survives only if it is still normalised and present in every instance;
		// survivors are then removed from each instance. E.g. rows "512" in both instances of a
		// series are kept once at series level, while "512" against "256" stays per instance.
		foreach (SeriesType series in studyMetaType.SeriesList)
		{
			if (!series.NormalizedInstanceAttributes.Attributes.Any())
			{
				continue;
			}
			series.NormalizedInstanceAttributes.Attributes.RemoveAll((AttrType attr) => !attr.normalised || series.Instances.Any((InstanceType instance) => instance.Attributes == null || !instance.Attributes.Any((AttrType a) => a.tag == attr.tag)));
			foreach (AttrType normalized in series.NormalizedInstanceAttributes.Attributes)
			{
				foreach (InstanceType instance in series.Instances)
				{
					instance.Attributes.RemoveAll((AttrType attr) => attr.tag == normalized.tag);
				}
			}
		}
		return studyMetaType;
	}
	private static AttrType ConvertAttribute(DicomAttribute attribute)
	{
		if (attribute.VR == "SQ")
		{
			return ConvertSequenceAttribute(attribute);
		}
		return ConvertElement(attribute);
	}
	private static void AddConverted(DicomAttribute attribute, List<AttrType> attributes)
	{
		attributes.Add(ConvertAttribute(attribute));
	}
	private static AttrType ConvertElement(DicomAttribute attribute)
	{
		AttrType result = null;
		if (attribute.VR == "OB" || attribute.VR == "OW")
		{
			result = ConvertBinaryAttribute(attribute);
		}
		else
		{
			result = ConvertPrimitiveAttribute(attribute);
		}
		return result;
	}
	/// <summary>
	/// Adds the attribute if the tag is new; otherwise an empty incoming value is ignored, an
	/// all-empty existing entry is replaced, and a differing non-empty value throws error 724.
	/// Repeated sequences are left as first stored.
	/// </summary>
	private static void MergeStudyAttribute(List<AttrType> attributes, DicomAttribute attribute, string instanceUid, string tag, List<BidMap> maps)
	{
		IEnumerable<AttrType> tagMatches = from attr in attributes
		                                   where attr.tag == tag
		                                   select attr;
		if (!tagMatches.Any())
		{
			AddConverted(attribute, attributes);
		}
		else if (attribute.VR != "SQ")
		{
			AttrType converted = ConvertPrimitiveAttribute(attribute);
			if (string.IsNullOrEmpty(converted.val))
			{
				return;
			}
			if (!tagMatches.Any((AttrType attr) => !string.IsNullOrEmpty(attr.val)))
			{
				attributes[attributes.IndexOf(tagMatches.First())] = converted;
				return;
			}
			IEnumerable<AttrType> conflicting = from attr in tagMatches
			                                    where !string.IsNullOrEmpty(attr.val) && attr.val != converted.val
			                                    select attr;
			if (conflicting.Any())
			{
				throw new DicomException(724, converted.tag + ": " + converted.val + " VS " + conflicting.First().tag + ": " + conflicting.First().val);
			}
		}
	}
	private static AttrType ConvertBinaryAttribute(DicomAttribute attribute)
	{
		// The reference is prepared up front but is added to bidMaps only when the value is not
		// inlined below.
		BidMap bidMap = new BidMap {
			bidAttribute = new BinaryDataAttribute((ushort)attribute.Group, (ushort)attribute.Element, attribute.Tag),
			bid = bidMaps.Count + 1,
			instanceUID = currentInstanceUid
		};
		if (sequenceStack.Any())
		{
			bidMap.sequenceMap = new List<BinaryDataAttribute>(sequenceStack);
		}

		AttrType attrType = new AttrType {
			tag = FormatTag(attribute),
			vr = attribute.VR
		};
		string vr = attribute.VR;
		if (vr != "OB" && vr != "OW" && vr != "UN")
		{
			return attrType;
		}
		// OB values other than non-empty pixel data are inlined as base64 when they are a byte
		// array, so they need no reference.
		if (vr == "OB" && (attribute.KeywordCode != Keyword.PixelData || !attribute.ExistsWithValue))
		{
			byte[] array = attribute.Value as byte[];
			if (array != null)
			{
				attrType.bytes = Convert.ToBase64String(array);
				attrType.normalised = true;
				return attrType;
			}
		}

		attrType.bid = bidMap.bid;
		long size = attribute.RawData.Length;
		// Pixel data held as a single element is sized by that element's array, e.g. one entry
		// holding 1024 bytes gives bsize "1024".
		if (attribute.KeywordCode == Keyword.PixelData && size == 1L)
		{
			size = (attribute.RawData.GetValue(0) as Array).GetLongLength(0);
		}
		attrType.bsize = size.ToString();
		attrType.bidSpecified = true;
		bidMaps.Add(bidMap);
		return attrType;
	}
	private static AttrType ConvertPrimitiveAttribute(DicomAttribute attribute)
	{
		string tag = FormatTag(attribute);
		if (!attribute.IsMultiple)
		{
			return new AttrType(tag, attribute.VR, attribute.Value);
		}
		StringBuilder stringBuilder = new StringBuilder();
		// Values are trimmed and joined with backslashes; a null value keeps its slot empty, e.g.
		// "1 ", null, "3" gives "1\\3".
		if (attribute.ExistsWithValue)
		{
			Array array = attribute.Value as Array;
			for (int i = 0; i < array.Length; i++)
			{
				object value = array.GetValue(i);
				if (value != null)
				{
					stringBuilder.Append(value.ToString().Trim());
				}
				else
				{
					stringBuilder.Append("");
				}
				if (i != array.Length - 1)
				{
					stringBuilder.Append("\\");
				}
			}
		}
		return new AttrType(tag, attribute.VR, stringBuilder);
	}
	internal static AttrType ConvertSequenceAttribute(DicomAttribute attribute)
	{
		AttrType attrType = new AttrType();
		attrType.tag = FormatTag(attribute);
		attrType.vr = "SQ";
		attrType.Item = new List<ItemType>();
		if (attribute.Value == null)
		{
			return attrType;
		}
		DicomDataSetCollection dicomDataSetCollection = (DicomDataSetCollection)attribute.Value;
		if (dicomDataSetCollection != null)
		{
			// The pushed entry records the sequence's tag, its nesting depth and its Tag position,
			// and is popped once all items are converted.
			sequenceStack.Push(new BinaryDataAttribute((ushort)attribute.Group, (ushort)attribute.Element, sequenceStack.Count, attribute.Tag));
			int itemIndex = 0;
			while (itemIndex < dicomDataSetCollection.Count)
			{
				DicomDataSet itemDataSet = dicomDataSetCollection[itemIndex];
				ItemType itemType = new ItemType();
				itemType.Attributes = new List<AttrType>();
				foreach (DicomAttribute item in itemDataSet)
				{
					// Each item attribute's Tag is set to its 1-based item number, so references
					// inside items record their item position.
					item.Tag = itemIndex + 1;
					AddConverted(item, itemType.Attributes);
				}
				attrType.Item.Add(itemType);
				itemIndex++;
			}
			sequenceStack.Pop();
		}
		return attrType;
	}
	internal static string FormatTag(DicomAttribute attribute)
	{
		// Group and element are written as four hex digits each, e.g. group 0x0008, element 0x0005
		// gives "00080005", which ParseKeyword reads back.
		return $"{attribute.Group:X4}{attribute.Element:X4}";
	}
	/// <summary>
	/// Each instance is rebuilt by laying down its Specific Character Set (stored at the shared or
	/// instance level), so that text values are encoded and checked in it, and then study, series,
	/// shared and instance attributes in that order.
	/// </summary>
	internal static void ExportStudy(StudyMetaType studyMeta, DicomDataSetCollection dataSets, Func<string, int, byte[]> loader)
	{
		studyInstanceUid = studyMeta.studyInstanceUID;
		foreach (SeriesType series in studyMeta.SeriesList)
		{
			foreach (InstanceType instance in series.Instances)
			{
				// A fresh data set per instance, so study and series values are copied into every
				// instance.
				DicomDataSet dicomDataSet = new DicomDataSet();

				AddAttributes(dicomDataSet, series.NormalizedInstanceAttributes.Attributes.Concat(instance.Attributes).Where((AttrType attr) => attr.tag == "00080005").ToList(), loader);
				AddAttributes(dicomDataSet, studyMeta.Attributes, loader);
				AddAttributes(dicomDataSet, series.Attributes, loader);
				AddAttributes(dicomDataSet, series.NormalizedInstanceAttributes.Attributes, loader);
				AddAttributes(dicomDataSet, instance.Attributes, loader);
				dataSets.Add(dicomDataSet);
			}
		}
	}
	private static void AddAttributes(DicomDataSet dataSet, List<AttrType> attributes, Func<string, int, byte[]> loader)
	{
		foreach (AttrType item in attributes)
		{
			// The group is the first four hex digits of the tag; private odd groups are skipped,
			// as on export.
			if (Convert.ToUInt16(item.tag.Substring(0, 4), 16) % 2 != 0)
			{
				continue;
			}
			if (item.vr == "SQ")
			{
				// A sequence without an item list adds nothing; each item becomes its own data
				// set, built recursively.
				if (item.Item != null)
				{
					DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
					foreach (ItemType item2 in item.Item)
					{
						DicomDataSet dicomDataSet = new DicomDataSet();
						AddAttributes(dicomDataSet, item2.Attributes, loader);
						dicomDataSetCollection.Add(dicomDataSet);
					}
					dataSet.Add(ParseKeyword(item.tag), item.vr, dicomDataSetCollection);
				}
				continue;
			}
			AddAttribute(dataSet, item, loader);
		}
	}
	private static void AddAttribute(DicomDataSet dataSet, AttrType attr, Func<string, int, byte[]> loader)
	{
		// Inline base64 or a reference number marks a binary value; everything else goes back as
		// text.
		if (attr.bidSpecified || !string.IsNullOrEmpty(attr.bytes))
		{
			AddBinaryAttribute(dataSet, attr, loader);
		}
		else
		{
			AddStringAttribute(dataSet, attr);
		}
	}
	private static void AddBinaryAttribute(DicomDataSet dataSet, AttrType attr, Func<string, int, byte[]> loader)
	{
		Keyword keyword = ParseKeyword(attr.tag);
		string vr = attr.vr;

		// Inline OB bytes are decoded and added directly.
		if (vr == "OB" && keyword != Keyword.PixelData && !string.IsNullOrEmpty(attr.bytes))
		{
			dataSet.Add(keyword, Convert.FromBase64String(attr.bytes));
			return;
		}
		if (vr != "OB" && vr != "OW" && vr != "UN")
		{
			return;
		}
		// Without a reference number or a loader, the value is left out.
		if (!attr.bidSpecified || loader == null)
		{
			return;
		}

		DicomAttribute cur = new DicomAttribute(keyword, dataSet);
		// The bytes are requested only when read, by the owner's study UID and the reference
		// number given at export.
		cur.DelayedData = owner => loader(owner.StudyUID, attr.bid);
		dataSet.Add(cur);
	}
	private static void AddStringAttribute(DicomDataSet dataSet, AttrType attr)
	{
		Keyword keyword = ParseKeyword(attr.tag);
		// Text without a backslash is stored as one value.
		if (!attr.val.Contains('\\'))
		{
			dataSet.Add(keyword, attr.vr, attr.val);
			return;
		}
		// Empty parts between backslashes are kept, so each value stays at its position; a value made
		// only of separators gives nothing and is logged.
		string[] values = attr.val.Split(new char[] { '\\' }, StringSplitOptions.None);
		if (!values.Any((string v) => v.Length > 0))
		{
			LogWarning("NULL value in tag = " + attr.tag);
			return;
		}
		dataSet.Add(keyword, attr.vr, values);
	}
}
