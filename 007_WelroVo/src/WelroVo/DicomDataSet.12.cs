/*
 * Builds the offset links of a DICOM directory data set and offers helpers for the command set,
 * directory detection, source image references and VOI LUTs. InitializeDirectory rebuilds the root
 * offset attributes and the record sequence and runs a visitor with the source data set. It then
 * calls AppendSequenceItems, which walks the ChildRecords tree depth first. That walk writes each
 * record's offset into the previous link attribute and ends every chain with zero.
 * BuildLutSequence resamples each VOI LUT item through a slope and intercept into a table of
 * 2^bits entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
	{
		/// <summary>
		/// offsetAttribute starts as the link that should hold the first child's offset. Each
		/// child's offset goes into it, and then the child's element 5120 becomes the next link.
		/// For children A and B the result is first = offset(A), A's 5120 = offset(B) and B's 5120
		/// = 0.
		/// </summary>
		private void AppendSequenceItems(DicomDataSet parent, DicomDataSetCollection records, DicomAttribute offsetAttribute, int depth)
		{
			if (parent.ChildRecords != null)
			{
				using (IEnumerator<DicomDataSet> enumerator = parent.ChildRecords.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						DicomDataSet child = enumerator.Current;
						// A child that is not a key of records.b has no offset, so the walk stops
						// with DicomException code 55.
						if (!records.b.ContainsKey(child))
						{
							throw new DicomException((DicomDataCodec)null, 55);
						}
						offsetAttribute.SetUnsigned(GetRecordOffset(records, child));
						// Recursing first fills the child's element 5152 with its own first
						// child's offset, or with zero when it has none.
						AppendSequenceItems(child, records, child.GetAttributeByTag((ushort)4, (ushort)5152), depth + 1);
						offsetAttribute = child.GetAttributeByTag((ushort)4, (ushort)5120);
					}
				}
			}
			// This zeroes the last sibling's link, or the incoming link when parent has no
			// children.
			offsetAttribute.SetUnsigned(0u);
		}

		internal void InitializeDirectory(string path, DicomDataSet source)
		{
			uint lastOffset;
			Remove(WelroVo.Enums.Keyword.DirectoryRecordSequence);
			Remove(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
			Remove(WelroVo.Enums.Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);
			// Both offsets start as zero placeholders while the sequence is indexed and visited.
			Add(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
			Add(WelroVo.Enums.Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, 0);
			DicomDataSetCollection records = new DicomDataSetCollection();
			AddSequence(WelroVo.Enums.Keyword.DirectoryRecordSequence, records);
			if (ChildRecords == null)
			{
				ChildRecords = new DicomDataSetCollection();
			}
			IndexRecords(ChildRecords, records);
			new DataSetVisitor
			{
				l = source
			}.be(this, Priority2.Highest);
			// Group 4 elements 4608 and 4610 are removed before the two root offset keywords are
			// added again.
			Remove(4, 4608);
			Remove(4, 4610);
			if (ChildRecords.Count > 0)
			{
				// The last root entry's offset, or zero for an empty directory.
				lastOffset = GetRecordOffset(records, ChildRecords[ChildRecords.Count - 1]);
			}
			else
			{
				lastOffset = 0u;
			}
			Add(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
			Add(WelroVo.Enums.Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, lastOffset);
			// This replaces the zero first offset with the first child's offset, if there is one.
			AppendSequenceItems(this, records, GetAttributeByKeyword(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity), 0);
		}

		public DicomDataSetCollection Children
		{
			get
			{
				// The collection is created lazily, so callers never see null.
				if (ChildRecords == null)
				{
					ChildRecords = new DicomDataSetCollection();
				}
				return ChildRecords;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use OriginalTS Instead, Since ReceivedSyntax is a Confusing Name")]
		public string ReceivedSyntax
		{
			get
			{
				return OriginalTS;
			}
		}

		public DicomDataSet Command
		{
			get
			{
				return CommandSet;
			}
		}

		public DicomDataSet Identifer
		{
			get
			{
				return IdentifierParent;
			}
		}

		internal bool IsDirectory(Priority2 priority)
		{
			// With any non-default priority, only the presence of children counts. Otherwise the
			// Media Storage SOP Class UID must equal the directory UID.
			if (priority != default(Priority2))
			{
				return Children.Count > 0;
			}
			if (Command == null)
			{
				return false;
			}
			return (string)Command[WelroVo.Enums.Keyword.MediaStorageSOPClassUID].Value == WelroVo.DicomUIDs.SOPClasses.MediaStorageDirectory;
		}

		/// <summary>
		/// The new one-item SourceImageSequence points back to this data set's own SOP class and
		/// instance UIDs.
		/// </summary>
		internal void AddReferencedImageSequence()
		{
			DicomDataSet dicomDataSet = new DicomDataSet(ValidationTypes.None);
			dicomDataSet.SetString(WelroVo.Enums.Keyword.ReferencedSOPClassUID, this.GetAttributeByKeyword(WelroVo.Enums.Keyword.SOPClassUID).String);
			dicomDataSet.SetString(WelroVo.Enums.Keyword.ReferencedSOPInstanceUID, this.GetAttributeByKeyword(WelroVo.Enums.Keyword.SOPInstanceUID).String);
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
			dicomDataSetCollection.Add(dicomDataSet);
			DicomAttribute dicomAttribute = new DicomAttribute(WelroVo.Enums.Keyword.SourceImageSequence, dicomDataSetCollection, this);
			this.Add(dicomAttribute);
			Remove(WelroVo.Enums.Keyword.MaskSubtractionSequence);
		}

		internal WelroVo.Enums.VoiLUTFunction VoiLUTFunction
		{
			get
			{
				// A missing or empty value defaults to Linear, and only a case-insensitive
				// "SIGMOID" selects Sigmoid.
				if (!this[WelroVo.Enums.Keyword.VOILUTFunction].ExistsWithValue)
				{
					return WelroVo.Enums.VoiLUTFunction.Linear;
				}
				if (this[WelroVo.Enums.Keyword.VOILUTFunction].Value.ToString().ToUpper() == "SIGMOID")
				{
					return WelroVo.Enums.VoiLUTFunction.Sigmoid;
				}
				return WelroVo.Enums.VoiLUTFunction.Linear;
			}
		}

		internal long ActualFrameCount
		{
			get
			{
				return this.Pixels.GetExpectedLength(this);
			}
		}

		private void BuildLutSequence(int bits, float slope, float intercept)
		{
			DicomDataSetCollection dicomDataSetCollection = this[WelroVo.Enums.Keyword.VOILUTSequence].Value as DicomDataSetCollection;
			if (dicomDataSetCollection == null)
			{
				return;
			}
			DicomDataSetCollection dicomDataSetCollection2 = new DicomDataSetCollection();
			// For example, bits = 12 gives 4096 output entries.
			int num2 = 1 << bits;
			using (IEnumerator<DicomDataSet> enumerator = dicomDataSetCollection.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DicomDataSet current = enumerator.Current;
					if (current == null)
					{
						// Processing stops at the first null item, or at an item lacking
						// descriptor or data, and keeps the items already built.
						break;
					}
					DicomDataSet dataSet = current.Clone(true) as DicomDataSet;
					DicomAttribute dicomAttribute = current[WelroVo.Enums.Keyword.LUTDescriptor];
					DicomAttribute dicomAttribute2 = current[WelroVo.Enums.Keyword.LUTData];
					if (!dicomAttribute.Exists || !dicomAttribute2.Exists)
					{
						break;
					}
					ushort[] descriptor = (ushort[])dicomAttribute.Value;
					ushort[] newDescriptor = DicomUtilities.CreateUShortArray(3L);
					ushort[] newData = DicomUtilities.CreateUShortArray((long)num2);
					ushort[] lutData = (ushort[])dicomAttribute2.Value;
					ushort firstMapped = descriptor[1];
					for (int i = 0; i < num2; i++)
					{
						// Output i maps to (i - intercept) / slope, rounded with +0.5 and shifted
						// by the first mapped value. For example, slope 2, intercept 100, i 300
						// and firstMapped 10 give index 90.
						int index = (int)((i - intercept) / slope + 0.5) - firstMapped;
						if (index < 0)
						{
							index = 0;
						}
						if (index >= lutData.Length)
						{
							index = lutData.Length - 1;
						}
						newData[i] = lutData[index];
					}
					// The entry count comes from num2, and descriptor element 2 is copied from the
					// original.
					newDescriptor[0] = (ushort)num2;
					newDescriptor[2] = descriptor[2];
					dataSet.Add(WelroVo.Enums.Keyword.LUTDescriptor, newDescriptor);
					dataSet.Add(WelroVo.Enums.Keyword.LUTData, newData);
					dicomDataSetCollection2.Add(dataSet);
				}
			}
			Add(WelroVo.Enums.Keyword.VOILUTSequence, dicomDataSetCollection2);
		}
	}
}
