/*
 * Builds, replaces and copies the attributes of a DICOM data set, and links directory records into
 * a tree. Every add path ends in Add(DicomAttribute), which stores the attribute in the sorted
 * attributes list under a writer lock and replaces any attribute with the same tag. The other
 * overloads first turn a keyword or tag and a representation string into an attribute. Cloning
 * makes a memberwise copy and then gives it its own refilled attribute list. Directory reading
 * follows next-record and lower-level offsets to build ChildSets, and ResetOffsets zeroes those
 * offsets while flattening the tree into one collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelroVo.Enums;

namespace WelroVo;

public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
{
	public void ImportPixelData(IEnumerable<byte[]> CompressedData, string TransferSyntax)
	{
		// Fragments are added in enumeration order, so the order of CompressedData is kept in the
		// reader.
		FragmentReaderBase fragments = new FragmentReaderBase(TransferSyntax);
		foreach (byte[] fragment in CompressedData)
		{
			fragments.AddFragmentBytes(fragment);
		}
		// An existing PixelData attribute keeps its entry and only has its pixels swapped;
		// otherwise a new attribute is created from the fragments.
		if (GetAttributeByKeyword(Keyword.PixelData).Exists)
		{
			GetAttributeByKeyword(Keyword.PixelData).pixels = fragments;
		}
		else
		{
			Add(new DicomAttribute(this, fragments));
		}
		// The transfer syntax is set after the pixel data is in place, so it matches the new
		// fragments.
		SetTransferSyntax(TransferSyntax);
	}

	public void AddByReference(Keyword keyword, byte[] Value)
	{
		AddByReference(keyword, "", Value);
	}

	public void AddByReference(Keyword keyword, string VR, byte[] Value)
	{
		DicomAttribute dicomAttribute = new DicomAttribute(keyword, Value, ResolveRepresentation(keyword, ref VR, Value), this);
		// An attribute that reports it does not exist is rejected with error code 1 instead of
		// being stored.
		if (!dicomAttribute.Exists)
		{
			throw new DicomException(null, 1);
		}
		Add(dicomAttribute);
	}

	public void Add(int Group, int Element, object Value)
	{
		Add(Group, Element, "", Value);
	}

	public void Add(DicomAttribute attribute)
	{
		// The lock scope is opened only when this thread does not already hold the writer lock, so
		// callers that hold it can add without taking it a second time.
		if (!SyncLock.IsWriterLockHeld)
		{
			using (new WriterLockScope(this))
			{
				// Removing the tag first makes the add a replacement, because SortedList.Add
				// throws on a duplicate key.
				attributes.Remove(attribute.GetTag());
				attributes.Add(attribute.GetTag(), attribute);
			}
		}
		else
		{
			attributes.Remove(attribute.GetTag());
			attributes.Add(attribute.GetTag(), attribute);
		}
		if (attribute.KeywordCode == Keyword.NumberOfFrames)
		{
			// A new NumberOfFrames value invalidates the cached frame count.
			CachedFrameCount = 0;
		}
	}

	public void Add(Keyword Keyword, object Value)
	{
		Add(Keyword, "", Value);
	}

	public void Add(IEnumerable<DicomAttribute> attributes)
	{
		foreach (DicomAttribute current in attributes)
		{
			Add(current);
		}
	}

	public void Add(string Keyword, object Value)
	{
		// Enum.Parse matches the name without regard to case and throws for a name that is not a
		// Keyword.
		WelroVo.Enums.Keyword keyword = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, ignoreCase: true);
		Add(keyword, Value);
	}

	public void Add(Keyword Keyword, string VR, object Value)
	{
		Add(DicomHelpers.GetGroup(Keyword), DicomHelpers.GetElement(Keyword), VR, Value);
	}

	public void Add(int Group, int Element, string VR, object Value)
	{
		DicomAttribute dicomAttribute = new DicomAttribute((ushort)Group, (ushort)Element, ResolveRepresentationByTag(Group, Element, ref VR, Value), Value, this);
		if (!dicomAttribute.Exists)
		{
			throw new DicomException(null, 1);
		}
		Add(dicomAttribute);
	}

	private static CVRType ResolveRepresentation(Keyword keyword, ref string vr, object value)
	{
		return ResolveRepresentationByTag(DicomHelpers.GetGroup(keyword), DicomHelpers.GetElement(keyword), ref vr, value);
	}

	private static CVRType ResolveRepresentationByTag(int group, int element, ref string vr, object value)
	{
		// For an odd group with element at most 255, an empty VR becomes "LO". Any other VR, or an
		// array value with more than one item, throws. For example, group 9, element 16 with VR ""
		// resolves to "LO".
		if (group % 2 != 0 && element <= 255)
		{
			if (vr == "")
			{
				vr = "LO";
			}
			if (vr != "LO")
			{
				throw new DicomException(505);
			}
			if (value != null && value.GetType().IsArray && ((Array)value).Length > 1)
			{
				throw new DicomException(506);
			}
		}
		// When the VR is still empty, this fixed default representation is returned.
		CVRType result = (CVRType)8224;
		if (vr != "")
		{
			result = (CVRType)vr;
		}
		return result;
	}

	public void AddPixelData(object Data, string TransferSyntax)
	{
		DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
		{
			pixels = PixelDataProvider.CreateFromObject(Data, TransferSyntax, this, true)
		};
		Add(attribute);
	}

	public virtual object Clone(bool Deep)
	{
		// MemberwiseClone shares the attributes field with the source, so CopyAttributes must swap
		// in a new list before adding.
		DicomDataSet dicomDataSet = MemberwiseClone() as DicomDataSet;
		CopyAttributes(this, dicomDataSet, Deep, includePixels: true);
		return dicomDataSet;
	}

	internal virtual object Clone(bool Deep, bool includePixels)
	{
		DicomDataSet dicomDataSet = MemberwiseClone() as DicomDataSet;
		CopyAttributes(this, dicomDataSet, Deep, includePixels);
		return dicomDataSet;
	}

	public virtual object Clone()
	{
		return Clone(Deep: false);
	}

	private static void CopyAttributes(DicomDataSet source, DicomDataSet target, bool deep, bool includePixels)
	{
		target.attributes = new SortedList<uint, DicomAttribute>();
		foreach (DicomAttribute dicomAttribute in source.attributes.Values)
		{
			// With includePixels false, the attribute at group 32736, element 16 is left out of
			// the copy.
			if (!includePixels && dicomAttribute._Group == 32736 && dicomAttribute._Element == 16)
			{
				continue;
			}
			// Each copy is bound to the target data set before it is added.
			DicomAttribute copy = dicomAttribute.CloneFor(deep, target);
			target.Add(copy);
		}
		// DataBlocks is cleared on the clone instead of being shared with the source.
		target.DataBlocks = null;
	}

	public void SetPlanarConfiguration(int Value)
	{
		// A single-plane image keeps no PlanarConfiguration attribute.
		if (Planes == 1)
		{
			Remove(Keyword.PlanarConfiguration);
			return;
		}
		AddUShortAttribute(Keyword.PlanarConfiguration, (ushort)Value);
	}

	internal bool IsMonochrome()
	{
		if (EffectivePhotometricInterpretation == "MONOCHROME2")
		{
			return true;
		}
		return EffectivePhotometricInterpretation == "MONOCHROME1";
	}

	internal void ReadDirectory(DataElementCodec codec)
	{
		DicomAttribute dicomAttribute = GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
		if (!dicomAttribute.Exists)
		{
			// A missing root offset is an error only when the read behaviours ask for one.
			if (codec.GetReadBehaviours().ThrowNotDICOMDIRError)
			{
				throw new DicomException(null, 52);
			}
			return;
		}
		DicomDataSetCollection records = GetAttributeByKeyword(Keyword.DirectoryRecordSequence).ToDataSetCollection();
		ReadDirectoryRecords(records, dicomAttribute.ReadUInt32(), codec);
	}

	internal void ReadDirectoryRecords(DicomDataSetCollection records, uint offset, DataElementCodec codec)
	{
		ReadDirectoryRecords(records, offset, codec, new HashSet<uint>());
	}

	private void ReadDirectoryRecords(DicomDataSetCollection records, uint offset, DataElementCodec codec, HashSet<uint> visited)
	{
		while (offset > 0)
		{
			// The visited set stops cycles: a chain of 100 → 200 → 100 reaches 100 a second time
			// and then either returns or throws error 53.
			if (!records.DataSetsByKey.ContainsKey(offset) || !visited.Add(offset))
			{
				if (codec.GetReadBehaviours().TolerateBadOffsets)
				{
					return;
				}
				throw new DicomException(null, 53);
			}
			DicomDataSet dicomDataSet = records.DataSetsByKey[offset];
			if (ChildSets == null)
			{
				ChildSets = new DicomDataSetCollection();
			}
			ChildSets.Add(dicomDataSet);
			uint lowerOffset = dicomDataSet.GetAttributeByKeyword(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity).ReadUInt32();
			// The lower-level entity is walked fully, with its records added to the child record's
			// ChildSets, before the walk moves on to the next sibling.
			if (lowerOffset > 0)
			{
				dicomDataSet.ReadDirectoryRecords(records, lowerOffset, codec, visited);
			}
			offset = dicomDataSet.GetAttributeByKeyword(Keyword.OffsetOfTheNextDirectoryRecord).ReadUInt32();
		}
	}

	private void ResetOffsets(DicomDataSetCollection sets, DicomDataSetCollection result)
	{
		foreach (DicomDataSet dicomDataSet in sets)
		{
			dicomDataSet.Remove(Keyword.OffsetOfTheNextDirectoryRecord);
			dicomDataSet.Remove(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity);
			dicomDataSet.Remove(Keyword.MRDRDirectoryRecordOffset);
			// The links are rewritten as zero after removal, so every record ends up with both
			// offset attributes present.
			dicomDataSet.Add(Keyword.OffsetOfTheNextDirectoryRecord, 0);
			dicomDataSet.Add(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity, 0);
			// DataSetKeys records the sets already collected, so a set reachable twice is added to
			// result only once.
			if (!result.DataSetKeys.ContainsKey(dicomDataSet))
			{
				result.Add(dicomDataSet);
				result.DataSetKeys.Add(dicomDataSet, 0L);
			}
			if (dicomDataSet.ChildSets != null)
			{
				ResetOffsets(dicomDataSet.ChildSets, result);
			}
		}
	}
}
