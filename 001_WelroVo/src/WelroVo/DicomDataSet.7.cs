/*
 * Adds accessors, cloning, checks on private-tag VRs, and reading and building of DICOMDIR record
 * trees to DicomDataSet. Reading starts at the root's first-record offset and follows next-record
 * and lower-level offsets through records indexed by file position, building a ChildSets tree.
 * Building empties the root offsets and record sequence, flattens the tree into a new sequence,
 * runs a DirectoryWriter in Write mode, and then writes every first, next and lower-level offset
 * from positionByDataSet. Cloning shares reference fields through MemberwiseClone but gives the
 * copy its own attribute list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo
{public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
{
	[Obsolete("Use OriginalTS Instead, Since ReceivedSyntax is a Confusing Name")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public string ReceivedSyntax
	{
		get
		{
			return this.OriginalTS;
		}
	}
	public DicomDataSet Command
	{
		get
		{
			return this.CommandSet;
		}
	}
	public DicomDataSet Identifer
	{
		get
		{
			return this.IdentifierSet;
		}
	}
	internal bool IsDirectory(DirectoryKind direction)
	{
		// For Read, a directory is one whose command set names the Media Storage Directory SOP
		// class; for any other direction it is any dataset with children, and Children creates an
		// empty collection if none exists.
		return (direction != DirectoryKind.Read) ? (this.Children.Count > 0) : (this.Command != null && (string)this.Command[Keyword.MediaStorageSOPClassUID].Value == (string)DicomUIDs.SOPClasses.MediaStorageDirectory);
	}
	internal void AddSourceImageSequence()
	{
		// Builds one sequence item that points back at this dataset's own SOP class and instance
		// UIDs, then drops any MaskSubtractionSequence.
		DicomDataSet dicomDataSet = new DicomDataSet(ValidationTypes.None);
		dicomDataSet.AddString(Keyword.ReferencedSOPClassUID, this.LookupAttribute(Keyword.SOPClassUID).String);
		dicomDataSet.AddString(Keyword.ReferencedSOPInstanceUID, this.LookupAttribute(Keyword.SOPInstanceUID).String);
		DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
		dicomDataSetCollection.Add(dicomDataSet);
		DicomAttribute value = new DicomAttribute(Keyword.SourceImageSequence, dicomDataSetCollection, this);
		this.Add(value);
		this.Remove(Keyword.MaskSubtractionSequence);
	}
	internal VoiLUTFunction VoiLUTFunction
	{
		get
		{
			// The match ignores case; an absent, empty or unrecognised value gives Linear.
			if (this[Keyword.VOILUTFunction].ExistsWithValue && this[Keyword.VOILUTFunction].Value.ToString().ToUpper() == "SIGMOID")
			{
				return VoiLUTFunction.Sigmoid;
			}
			return VoiLUTFunction.Linear;
		}
	}
	/// <summary>
	/// In an odd (private) group, elements up to 255 must be LO and single-valued; an empty VR
	/// becomes LO through the ref parameter. For example, group 9, element 16, vr "" leaves with vr
	/// "LO", while group 9, element 4097 is not checked.
	/// </summary>
	private static DicomVR ValidateVR(int group, int element, ref string vr, object value)
	{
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
		// This default is returned only when vr is still empty.
		DicomVR result = DicomVR.Create(8224);
		if (vr != "")
		{
			result = DicomVR.Parse(vr);
		}
		return result;
	}
	public void AddPixelData(object Data, string TransferSyntax)
	{
		DicomAttribute dicomAttribute = new DicomAttribute(Keyword.PixelData, this);
		dicomAttribute.pixels = AttributeValueFactory.CreateFromSource(Data, TransferSyntax, this, true);
		this.Add(dicomAttribute);
	}
	public virtual object Clone(bool Deep)
	{
		// MemberwiseClone copies field references, so CopyAttributes must replace the attribute
		// list before the copy is changed.
		DicomDataSet dicomDataSet = base.MemberwiseClone() as DicomDataSet;
		DicomDataSet.CopyAttributes(this, dicomDataSet, Deep, true);
		return dicomDataSet;
	}
	internal virtual object Clone(bool Deep, bool includePixels)
	{
		DicomDataSet dicomDataSet = base.MemberwiseClone() as DicomDataSet;
		DicomDataSet.CopyAttributes(this, dicomDataSet, Deep, includePixels);
		return dicomDataSet;
	}
	private static void CopyAttributes(DicomDataSet source, DicomDataSet target, bool deep, bool includePixels)
	{
		// A fresh list stops target.Add from changing the source's attributes; deep is passed on
		// to each attribute's CloneFor.
		target.attributes = new SortedList<uint, DicomAttribute>();
		using (IEnumerator<DicomAttribute> enumerator = source.attributes.Values.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				DicomAttribute current = enumerator.Current;
				// Without pixels, element 16 of the pixel data group is skipped and every other
				// attribute is copied.
				if (includePixels || current.Group != 32736 || current.Element != 16)
				{
					DicomAttribute dicomAttribute = current.CloneFor(deep, target);
					target.Add(dicomAttribute);
				}
			}
		}
	}
	public virtual object Clone()
	{
		// The parameterless clone is shallow and keeps pixel data.
		return this.Clone(false);
	}
	public void SetPlanarConfiguration(int Value)
	{
		// With a single plane the attribute is removed and Value is ignored.
		if (this.Planes == 1)
		{
			this.Remove(Keyword.PlanarConfiguration);
			return;
		}
		this.AddUShort(Keyword.PlanarConfiguration, (ushort)Value);
	}
	internal bool IsMonochrome()
	{
		// Only these two exact strings count as monochrome.
		return this.EffectivePhotometricInterpretation == "MONOCHROME2" || this.EffectivePhotometricInterpretation == "MONOCHROME1";
	}
	internal void ReadDirectoryRecords(ReadOptions options)
	{
		DicomAttribute dicomAttribute = this.LookupAttribute(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
		// Without a root offset the dataset is not read as a DICOMDIR: it throws error 52 when
		// ThrowNotDICOMDIRError is set, and otherwise returns with no children.
		if (!dicomAttribute.Exists)
		{
			if (options.readBehaviours.ThrowNotDICOMDIRError)
			{
				throw new DicomException((ReadOptions)null, 52);
			}
			return;
		}
		else
		{
			DicomDataSetCollection records = this.LookupAttribute(Keyword.DirectoryRecordSequence).GetSequenceItems();
			this.AddDirectoryRecords(records, dicomAttribute.GetUInt32Value(), options);
			return;
		}
	}
	internal void AddDirectoryRecords(DicomDataSetCollection records, uint offset, ReadOptions options)
	{
		this.AddDirectoryRecords(records, offset, options, new HashSet<long>());
	}
	/// <summary>
	/// Walks one sibling chain; offset 0 ends it. The visited set is shared across the recursion,
	/// so an offset that is unknown or seen before (100 -&gt; 250 -&gt; 100) ends the chain under
	/// TolerateBadOffsets and throws error 53 otherwise.
	/// </summary>
	private void AddDirectoryRecords(DicomDataSetCollection records, uint offset, ReadOptions options, HashSet<long> visited)
	{
		while (offset > 0u)
		{
			if (!records.dataSetByPosition.ContainsKey((long)((ulong)offset)) || !visited.Add((long)((ulong)offset)))
			{
				if (options.readBehaviours.TolerateBadOffsets)
				{
					break;
				}
				throw new DicomException((ReadOptions)null, 53);
			}
			else
			{
				DicomDataSet dicomDataSet = records.dataSetByPosition[(long)((ulong)offset)];
				if (this.ChildSets == null)
				{
					this.ChildSets = new DicomDataSetCollection();
				}
				this.ChildSets.Add(dicomDataSet);
				uint num = dicomDataSet.LookupAttribute(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity).GetUInt32Value();
				if (num > 0u)
				{
					// Lower-level records become children of this record, so the tree follows the
					// directory's nesting.
					dicomDataSet.AddDirectoryRecords(records, num, options, visited);
				}
				offset = dicomDataSet.LookupAttribute(Keyword.OffsetOfTheNextDirectoryRecord).GetUInt32Value();
			}
		}
	}
	/// <summary>
	/// Zeroes each record's next and lower-level offsets and removes its MRDR offset. It then adds
	/// the record to target depth-first, parent before children, with position 0; the ContainsKey
	/// check keeps a record that is reached twice from being added twice.
	/// </summary>
	private void RelinkRecords(DicomDataSetCollection source, DicomDataSetCollection target)
	{
		using (IEnumerator<DicomDataSet> enumerator = source.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				DicomDataSet current = enumerator.Current;
				current.Remove(Keyword.OffsetOfTheNextDirectoryRecord);
				current.Remove(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity);
				current.Remove(Keyword.MRDRDirectoryRecordOffset);
				current.Add(Keyword.OffsetOfTheNextDirectoryRecord, 0);
				current.Add(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity, 0);
				long value = 0L;
				if (!target.positionByDataSet.ContainsKey(current))
				{
					target.Add(current);
					target.positionByDataSet.Add(current, value);
				}
				if (current.ChildSets != null)
				{
					this.RelinkRecords(current.ChildSets, target);
				}
			}
		}
	}
	private uint GetOffset(DicomDataSetCollection records, DicomDataSet record)
	{
		return(uint)records.positionByDataSet[record];
	}
	/// <summary>
	/// offsetAttribute is the slot that must point at parent's first child. Each child writes its
	/// position into that slot and recurses with its own lower-level offset (0004,1420). The slot
	/// then moves to the child's next-record offset (0004,1400), and error 55 is thrown for a child
	/// not in records.
	/// </summary>
	private void WalkRecordTree(DicomDataSet parent, DicomDataSetCollection records, DicomAttribute offsetAttribute, int depth)
	{
		if (parent.ChildSets != null)
		{
			using (IEnumerator<DicomDataSet> enumerator = parent.ChildSets.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DicomDataSet current = enumerator.Current;
					if (!records.positionByDataSet.ContainsKey(current))
					{
						throw new DicomException((ReadOptions)null, 55);
					}
					offsetAttribute.SetUnsignedLong(this.GetOffset(records, current));
					this.WalkRecordTree(current, records, current.FindAttribute2((ushort)4, (ushort)5152), depth + 1);
					offsetAttribute = current.FindAttribute2((ushort)4, (ushort)5120);
				}
			}
		}
		// Ends the chain: the last child's next offset becomes 0, or the incoming slot if parent
		// had no children.
		offsetAttribute.SetUnsignedLong(0u);
	}
	internal void BuildDirectory(string path, DicomDataSet header)
	{
		// Clears the old record sequence and root offsets so that stale offsets cannot survive a
		// rebuild.
		this.Remove(Keyword.DirectoryRecordSequence);
		this.Remove(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
		this.Remove(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);
		this.Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
		this.Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, 0);
		DicomDataSetCollection value = new DicomDataSetCollection();
		this.AddSequence(Keyword.DirectoryRecordSequence, value);
		if (this.ChildSets == null)
		{
			this.ChildSets = new DicomDataSetCollection();
		}
		this.RelinkRecords(this.ChildSets, value);
		// RelinkRecords has set every position to 0 just before this writer runs in Write mode.
		new DirectoryWriter { Attributes = header }.ReadFromDataSet(this, DirectoryKind.Write);
		// Removes the root first and last offsets (0004,1200) and (0004,1202) again, so they can
		// be re-added below.
		this.Remove(4, 4608);
		this.Remove(4, 4610);
		uint lastOffset = 0u;
		// The last root offset is the position of the last top-level record, or 0 if there is
		// none.
		if (this.ChildSets.Count > 0)
		{
			DicomDataSet dicomDataSet = this.ChildSets[this.ChildSets.Count - 1];
			lastOffset = this.GetOffset(value, dicomDataSet);
		}
		this.Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
		this.Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, lastOffset);
		// The walk starts at the root's first-record slot, so the whole tree is linked from there.
		this.WalkRecordTree(this, value, this.LookupAttribute(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity), 0);
	}
	public DicomDataSetCollection Children
	{
		get
		{
			// Created on first access, so Children never returns null.
			if (this.ChildSets == null)
			{
				this.ChildSets = new DicomDataSetCollection();
			}
			return this.ChildSets;
		}
	}
}}
