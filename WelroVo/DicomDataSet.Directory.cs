/*
 * Builds the linked record structure of a DICOM directory data set and adds several accessors and
 * helpers to the data set class. InitializeDirectory rebuilds the root offset attributes and the
 * directory record sequence, then has ResetOffsets and an ExplicitVrStream read fill in the
 * records. After that, AddChildSequences walks the ChildSets tree and writes each record's key
 * from the record collection into the offset attributes, so a parent points at its first child,
 * each child at its next sibling, and every chain ends in 0. Other members test for directory
 * records, add a source image reference, choose the VOI LUT function and resample VOI LUT tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WelroVo.Enums;



namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {

        #region Directory Stuff

        /// <summary>
        /// Returns the key stored for the data set in the collection's DataSetKeys map, not a
        /// position found by searching, so the data set must already be registered there.
        /// </summary>
        uint IndexOfSet(DicomDataSetCollection collection, DicomDataSet dataSet)
        {
            return (uint)collection.DataSetKeys[dataSet];
        }

        /// <summary>
        /// Walks the tree depth first. The offset passed in receives the first child's key; each
        /// child's own lower-level link (group 4, element 5152) is filled by the recursive call,
        /// and that child's next link (group 4, element 5120) becomes the target for the following
        /// sibling. For children A and B, the parent's link gets key(A), A's next link gets key(B),
        /// and B's next link gets 0.
        /// </summary>
        void AddChildSequences(DicomDataSet parent, DicomDataSetCollection records, DicomAttribute offset, int depth)
        {
            if (parent.ChildSets != null)
            {
                foreach (DicomDataSet child in parent.ChildSets)
                {
                    if (records.DataSetKeys.ContainsKey(child))
                    {
                        offset.SetUInt32(IndexOfSet(records, child));
                        AddChildSequences(child, records, child.GetAttributeByTag(4, 5152), depth + 1);
                        offset = child.GetAttributeByTag(4, 5120);
                    }
                    else
                    {
                        // Every child must already be in the record collection; a child missing
                        // from it aborts the walk with DicomException code 55.
                        throw new DicomException(null, 55);
                    }
                }
            }
            // Ends the chain. With no children, the offset handed in (the parent's lower-level
            // link) is set to 0; otherwise the last child's next link is.
            offset.SetUInt32(0);
        }

        internal void InitializeDirectory(string name, DicomDataSet header)
        {
            uint lastOffset;
            // Clears any earlier directory structure so that only the records gathered below are
            // linked.
            Remove(Keyword.DirectoryRecordSequence);
            Remove(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
            Remove(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);
            Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
            Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, 0);
            DicomDataSetCollection records = new DicomDataSetCollection();
            AddSequence(Keyword.DirectoryRecordSequence, records);
            if (ChildSets == null)
            {
                ChildSets = new DicomDataSetCollection();
            }
            // This step, with the stream read, must run before any IndexOfSet call, because those
            // lookups need records.DataSetKeys to contain every child.
            ResetOffsets(ChildSets, records);
            new ExplicitVrStream
            {
                DataSet = header
            }.ReadFrom(this, ScanMode.Large);
            Remove(4, 4608);
            Remove(4, 4610);
            if (ChildSets.Count > 0)
            {
                lastOffset = IndexOfSet(records, ChildSets[ChildSets.Count - 1]);
            }
            else
            {
                lastOffset = 0;
            }
            // The first offset starts at 0 here and is overwritten by AddChildSequences with the
            // key of the first root record, or left at 0 when there are no root records.
            Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
            // Holds the key of the last root record, or 0 for an empty directory. With three root
            // records, this is the key of ChildSets[2].
            Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, lastOffset);
            AddChildSequences(this, records, GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity), 0);
        }

        /// <summary>
        /// Child records of the current directory.
        /// </summary>
        public DicomDataSetCollection Children
        {
            // Creates the collection on first access, so callers never get null and
            // HasDirectoryRecords can count it at once.
            get
            {
                if (ChildSets == null)
                {
                    ChildSets = new DicomDataSetCollection();
                }
                return ChildSets;
            }
        }
        #endregion
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), Obsolete("Use OriginalTS Instead, Since ReceivedSyntax is a Confusing Name")]
        public string ReceivedSyntax
        {
            get
            {
                return OriginalTS;
            }
        }


        /// <summary>
        /// The command dataset.
        /// </summary>
        public DicomDataSet Command
        {
            get
            {
                return CommandSet;
            }
        }


        /// <summary>
        /// The identifer dataset.
        /// </summary>
        public DicomDataSet Identifer
        {
            get
            {
                return IdentifierDataSet;
            }
        }







        internal bool HasDirectoryRecords(ScanMode mode)
        {
            // In a non-default scan mode the test is whether any child records are loaded; in the
            // default mode it checks the media storage SOP class in the Command set instead.
            if (mode != ScanMode.Default)
            {
                return Children.Count > 0;
            }
            // No Command set means no SOP class to compare, so the data set is not treated as a
            // directory.
            if (Command == null)
            {
                return false;
            }
            return Command[Keyword.MediaStorageSOPClassUID].String == (string)DicomUIDs.SOPClasses.MediaStorageDirectory;
        }

        /// <summary>
        /// Adds a one-item sequence that refers back to this data set's own SOP class and instance
        /// UIDs. It then removes the mask subtraction and shutter attributes.
        /// </summary>
        internal void AddSourceImageSequence()
        {
            DicomDataSet item = new DicomDataSet(ValidationTypes.None);
            item.AddStringAttribute(Keyword.ReferencedSOPClassUID, GetAttributeByKeyword(Keyword.SOPClassUID).String);
            item.AddStringAttribute(Keyword.ReferencedSOPInstanceUID, GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
            DicomDataSetCollection sequence = new DicomDataSetCollection
            {
                item
            };
            Add(new DicomAttribute(Keyword.SourceImageSequence, sequence, this));
            Remove(Keyword.MaskSubtractionSequence);
            Remove(Keyword.ShutterShape);
            Remove(Keyword.ShutterLeftVerticalEdge);
            Remove(Keyword.ShutterRightVerticalEdge);
            Remove(Keyword.ShutterUpperHorizontalEdge);
            Remove(Keyword.ShutterLowerHorizontalEdge);
            Remove(Keyword.CenterOfCircularShutter);
            Remove(Keyword.RadiusOfCircularShutter);
            Remove(Keyword.VerticesOfThePolygonalShutter);
            Remove(Keyword.ShutterPresentationValue);
            Remove(Keyword.ShutterOverlayGroup);
            Remove(Keyword.CenterOfCircularShutter);
        }


        internal VoiLUTFunction VoiLUTFunction
        {
            get
            {
                // An absent or empty attribute falls through to Linear. The comparison ignores
                // case, so "sigmoid" also selects Sigmoid.
                if (this[Keyword.VOILUTFunction].ExistsWithValue)
                {
                    if (this[Keyword.VOILUTFunction].Value.ToString().ToUpper() == "SIGMOID")
                    {
                        return VoiLUTFunction.Sigmoid;
                    }
                }
                return VoiLUTFunction.Linear;
            }
        }


        internal long ActualFrameCount
        {
            get
            {
                // The frame count comes from Pixels.GetFrameSize for this data set and is cast to
                // int before being widened to long.
                return (int)Pixels.GetFrameSize(this);
            }
        }

        /// <summary>
        /// Whether the loading of the pixel data is delayed.
        /// </summary>
        internal bool DelayedPixelData
        {
            get
            {
                return delayedFlag;
            }
            set
            {
                delayedFlag = value;
            }
        }


        internal FileStream OurFileStream
        {
            get
            {
                return fileStream;
            }
            set
            {
                fileStream = value;
            }
        }


        internal bool IsMeta
        {
            get
            {
                // Reads and writes the isCompressed field.
                return isCompressed;
            }
            set
            {
                isCompressed = value;
            }
        }


        internal long MaxAdjustedPixelValue
        {
            get
            {
                return cachedValue;
            }
            set
            {
                cachedValue = value;
            }
        }

        internal long MinAdjustedPixelValue
        {
            get
            {
                return cachedSource;
            }
            set
            {
                cachedSource = value;
            }
        }
        /// <summary>
        /// Rebuilds each VOI LUT item so its table has exactly 2^bits entries, mapping each input
        /// value back through offset and scale. If there is no VOI LUT sequence, the data set is
        /// left unchanged.
        /// </summary>
        void BuildVoiLut(int bits, float scale, float offset)
        {
            DicomDataSetCollection sequence = this[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
            if (sequence == null)
            {
                return;
            }
            DicomDataSetCollection rebuilt = new DicomDataSetCollection();
            int entryCount = 1 << bits;
            foreach (DicomDataSet item in sequence)
            {
                // Stops at the first null item or the first item missing a descriptor or data.
                // Items after that point are left out of the rebuilt sequence that replaces the
                // original.
                if (item == null)
                {
                    break;
                }
                DicomDataSet clone = item.Clone(true) as DicomDataSet;
                DicomAttribute descriptorAttribute = item[Keyword.LUTDescriptor];
                DicomAttribute dataAttribute = item[Keyword.LUTData];
                if (!descriptorAttribute.Exists || !dataAttribute.Exists)
                {
                    break;
                }
                ushort[] descriptor = (ushort[])descriptorAttribute.Value;
                ushort[] newDescriptor = DicomHelpers.CreateUShortArray(3L);
                ushort[] newData = DicomHelpers.CreateUShortArray(entryCount);
                ushort[] data = (ushort[])dataAttribute.Value;
                ushort firstMapped = descriptor[1];
                for (int i = 0; i < entryCount; i++)
                {
                    // Adds 0.5 and truncates toward zero, then subtracts the first mapped value
                    // from the descriptor. With offset 10, scale 2 and first mapped 0, i = 15
                    // gives (int)(2.5 + 0.5) = 3; i = 0 gives (int)(-4.5) = -4, which is clamped
                    // to 0.
                    int index = (int)((i - offset) / scale + 0.5) - firstMapped;
                    if (index < 0)
                    {
                        index = 0;
                    }
                    // Inputs past the end of the table reuse its last entry, so data must hold at
                    // least one entry.
                    if (index >= data.Length)
                    {
                        index = data.Length - 1;
                    }
                    newData[i] = data[index];
                }

                // The entry count of the new descriptor is 2^bits; element 2 is copied from the
                // source descriptor, and element 1 is not set.
                newDescriptor[0] = (ushort)entryCount;
                newDescriptor[2] = descriptor[2];
                clone.Add(Keyword.LUTDescriptor, newDescriptor);
                clone.Add(Keyword.LUTData, newData);
                rebuilt.Add(clone);
            }
            // Replaces the original sequence with the clones that carry the resampled tables.
            Add(Keyword.VOILUTSequence, rebuilt);
        }
    }
}
