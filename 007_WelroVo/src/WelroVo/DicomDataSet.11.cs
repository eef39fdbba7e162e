using WelroVo.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WelroVo
{
    /// <summary>
    /// The DicomDataSet class represents a collection of DICOM attributes.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Populate pixel data from DICOM-encapsulated data.
        /// </summary>
        /// <param name="CompressedData">Pixel data in DICOM format, as found in a message. This normally comes in
        /// as a series of JPEG blocks.</param>
        /// <param name="TransferSyntax">Type as defined by DICOM TransferSyntax convention.</param>
        public void ImportPixelData(IEnumerable<byte[]> CompressedData, string TransferSyntax)
        {
            // Each block becomes one fragment, in the order the enumeration yields them.
            FragmentedPixelData pixdata = new FragmentedPixelData(TransferSyntax);
            foreach (byte[] itm in CompressedData)
                pixdata.AddBytes(itm);
            // An existing Pixel Data attribute has its pixels replaced in place, which keeps its
            // position and attribute object. Otherwise a new one is added.
            if (GetAttributeByKeyword(Keyword.PixelData).Exists)
                GetAttributeByKeyword(Keyword.PixelData).pixels = pixdata;
            else
                Add(new DicomAttribute(this, pixdata));
        }

        /// <summary>
        /// Adds an attribute to a dataset giving a keyword descriptor, where the value
        /// is interpreted as an array of bytes that is passed by reference to be stored in the attribute.  This can
        /// be much more efficient if a very large array of bytes is to be added to the dataset.
        /// </summary>
        /// <param name="keyword">A valid DICOM Keyword enumeration value</param>
        /// <param name="Value">Attribute value as an array of bytes.</param>
        public void AddByReference(Keyword keyword, byte[] Value)
        {
            AddByReference(keyword, "", Value);
        }

        /// <summary>
        /// Adds an attribute to a dataset giving a keyword descriptor,
        /// where the value is interpreted as an array of bytes that is passed by reference to
        /// be stored in the attribute. This can be much more efficient if a very large
        /// array of bytes is to be added to the dataset.
        /// </summary>
        /// <param name="keyword">A valid DICOM Keyword enumeration value</param>
        /// <param name="VR">A valid DICOM VR string</param>
        /// <param name="Value">Attribute value as an array of bytes</param>
        public void AddByReference(Keyword keyword, string VR, byte[] Value)
        {
            DicomAttribute aLoc = new DicomAttribute(keyword,
                Value, ResolveVR(keyword, ref VR, Value), this);

            // Exists is false when construction could not produce a usable attribute; that case
            // throws error 1 rather than adding an empty entry.
            if (!aLoc.Exists)
                throw new DicomException((DicomDataCodec)null, 1);
            Add(aLoc);
        }

        /// <summary>
        /// Adds an attribute to a dataset giving a group and element descriptor.
        /// </summary>
        /// <param name="Group">16-bit unsigned group ID</param>
        /// <param name="Element">16-bit unsigned element ID</param>
        /// <param name="Value">Attribute value</param>
        public void Add(int Group, int Element, Object Value)
        {
            Add(Group, Element, "", Value);
        }

        /// <summary>
        /// Adds an attribute to a dataset giving a keyword descriptor.
        /// </summary>
        /// <param name="Keyword">A valid DICOM Keyword enumeration value</param>
        /// <param name="Value">Attribute value</param>
        public void Add(Keyword Keyword, object Value)
        {
            Add(Keyword, "", Value);
        }

        /// <summary>
        /// Adds a collection of attributes to a dataset.
        /// </summary>
        /// <param name="attributes">A collection of DicomAttribute objects.</param>
        public void Add(IEnumerable<DicomAttribute> attributes)
        {
            foreach(DicomAttribute itm in attributes)
                Add(itm);
        }

        /// <summary>
        /// Adds an attribute to a dataset giving a keyword descriptor.
        /// </summary>
        /// <param name="Keyword">A valid DICOM Keyword string value</param>
        /// <param name="Value">Attribute value</param>
        public void Add(string Keyword, object Value)
        {
            // The parse ignores case, so "patientname" matches PatientName. An unknown name throws
            // from Enum.Parse before anything is added.
            WelroVo.Enums.Keyword astr = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true);
            Add(astr, Value);
        }

        /// <summary>
        /// Adds an attribute to a dataset using a keyword, VR and value
        /// as parameters.
        /// </summary>
        /// <param name="Keyword">A valid DICOM Keyword enumeration value</param>
        /// <param name="VR">One of the serial DICOM VR designations</param>
        /// <param name="Value">Attribute value</param>
        public void Add(Keyword Keyword, string VR, object Value)
        {
            Add((int)DicomUtilities.GetTagGroup(Keyword), (int)DicomUtilities.GetTagElement(Keyword), VR, Value);
        }

        /// <summary>
        /// Adds an attribute to a dataset using a group and element number,
        /// VR and value as parameters.
        /// </summary>
        /// <param name="Group">16-bit unsigned group ID</param>
        /// <param name="Element">16-bit unsigned element ID</param>
        /// <param name="VR">One of the serial DICOM VR designations</param>
        /// <param name="Value">Attribute value</param>
        public void Add(int Group, int Element, string VR, Object Value)
        {
            // Group and element are cut to 16 bits, so values outside 0..65535 wrap and do not
            // throw.
            DicomAttribute aLoc = new DicomAttribute((ushort)Group, (ushort)Element,
                ResolveVRByTag(Group, Element, ref VR, Value), Value, this);
            if (!aLoc.Exists)
                throw new DicomException((DicomDataCodec)null, 1);
            Add(aLoc);
        }

        static private CVRType ResolveVR(Keyword keyword, ref string vr, object value)
        {
            return ResolveVRByTag((int)DicomUtilities.GetTagGroup(keyword), (int)DicomUtilities.GetTagElement(keyword), ref vr, value);
        }

        /// <summary>
        /// Resolves the VR for a tag. An odd group with element 0..255 is a private creator and may
        /// only be LO with at most one value; LO is filled in when no VR was given. Any other empty
        /// VR yields the code 0x2020, which is passed on to the attribute constructor.
        /// </summary>
        static private CVRType ResolveVRByTag(int group, int element, ref string vr, object value)
        {
            // Private creator elements are LO and single valued
            if (group % 2 != 0 && element <= 255)
            {
                if (vr == "")
                    vr = "LO";
                if (vr != "LO")
                    throw new DicomException(505);
                // Only arrays longer than one are refused, so a single value or a one-element
                // array is accepted.
                if (value != null && value.GetType().IsArray && ((Array)value).Length > 1)
                    throw new DicomException(506);
            }
            if (vr != "")
                return (CVRType)vr;
            return (CVRType)(ushort)0x2020;
        }

        /// <summary>
        /// Add a stream of pixel data to the dataset
        /// </summary>
        /// <param name="Data">Pixel data as an array of bytes, shorts, ints or floats or an IP3PixelData object</param>
        /// <param name="TransferSyntax">A valid DICOM TransferSyntax</param>
        public void AddPixelData(object Data, string TransferSyntax)
        {
            DicomAttribute aLoc = new DicomAttribute(Keyword.PixelData, this);
            aLoc.pixels = PixelDataReader.CreateFromObject(Data, TransferSyntax, this, true);
            Add(aLoc);
        }

        /// <summary>
        /// Creates a clone of this dataset
        /// </summary>
        /// <param name="Deep">Indicate whether its a deep copy (copies all attribute values into the new item).</param>
        /// <returns>A clone of this dataset.</returns>
        public virtual object Clone(bool Deep)
        {
            // A shallow copy first keeps all the other fields; CopyAttributes then gives the clone
            // its own attributes.
            DicomDataSet newDataSet = MemberwiseClone() as DicomDataSet;
            DicomDataSet.CopyAttributes(this, newDataSet, Deep, true);
            return newDataSet;
        }

        // For internal use only
        internal virtual object Clone(bool Deep, bool includePixels)
        {
            DicomDataSet newDataSet = MemberwiseClone() as DicomDataSet;
            DicomDataSet.CopyAttributes(this, newDataSet, Deep, includePixels);
            return newDataSet;
        }

        /// <summary>
        /// Rebuilds the attribute list from scratch because MemberwiseClone left the target sharing
        /// the source's list. Adding to that shared list would change the source too.
        /// </summary>
        private static void CopyAttributes(DicomDataSet source, DicomDataSet target, bool deep, bool includePixels)
        {
            target.attributes = new SortedList<uint, DicomAttribute>();
            foreach (DicomAttribute item in source.attributes.Values)
                if (includePixels || item.Group != 0x7FE0 || item.Element != 0x0010)
                {
                    DicomAttribute newAtt = item.CloneAttribute(deep, target);
                    target.Add(newAtt);
                }
            // The frame cache copied by MemberwiseClone belongs to the source's pixels, so it is
            // cleared to be rebuilt for the clone.
            target.Frames = null;
        }

        /// <summary>
        /// Creates a clone of this dataset.
        /// </summary>
        /// <returns>A clone of this dataset.</returns>
        public virtual object Clone()
        {
            // The parameterless clone is shallow, passing Deep as false, and keeps pixels.
            return Clone(false);
        }

        public void SetPlanarConfiguration(int Value)
        {
            // Planar Configuration applies only to multi-plane images, so for a single plane it is
            // removed and Value is ignored.
            if (Planes == 1)
                Remove(Keyword.PlanarConfiguration);
            else
                SetUShort(Keyword.PlanarConfiguration, (ushort)Value);
        }

        internal Boolean IsMonochrome()
        {
            return (EffectivePhotometricInterpretation == "MONOCHROME2" ||
                EffectivePhotometricInterpretation == "MONOCHROME1");
        }

        internal void LoadDirectoryRecords(DicomDataCodec codec)
        {
            // Only a data set holding the root offset is treated as a directory. Without it, error
            // 52 is thrown only if ThrowNotDICOMDIRError is set, and otherwise nothing is loaded.
            DicomAttribute aLoc = GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
            DicomDataSetCollection dsc;
            if (aLoc.Exists)
            {
                dsc = GetAttributeByKeyword(Keyword.DirectoryRecordSequence).ToSequenceCollection();
                LoadDirectoryChildren(dsc, aLoc.GetFirstUInt32(), codec);
            }
            else if (codec.GetReadBehaviours().ThrowNotDICOMDIRError)
                throw new DicomException((DicomDataCodec)null, 52);
        }

        internal void LoadDirectoryChildren(DicomDataSetCollection records, UInt32 offset, DicomDataCodec codec)
        {
            LoadDirectoryChildren(records, offset, codec, new HashSet<long>());
        }

        /// <summary>
        /// Walks one sibling chain of directory records starting at offset, appending each record
        /// to ChildRecords and recursing into its lower-level chain. A zero offset ends the chain,
        /// so an offset of 0 loads nothing. The shared visited set stops a cycle or a record
        /// reachable twice from looping forever or being attached twice.
        /// </summary>
        private void LoadDirectoryChildren(DicomDataSetCollection records, UInt32 offset, DicomDataCodec codec, HashSet<long> visited)
        {
            DicomDataSet aLoc;
            while (offset > 0)
            {
                // An offset missing from the index, or already visited, throws error 53 unless
                // TolerateBadOffsets is set; in that case only the rest of this chain is dropped
                // and the records already attached stay.
                if (!records.RecordsByOffset.ContainsKey((long)offset) || !visited.Add((long)offset))
                {
                    if (!codec.GetReadBehaviours().TolerateBadOffsets)
                        throw new DicomException((DicomDataCodec)null, 53);
                    break;
                }
                aLoc = records.RecordsByOffset[(long)offset];
                if (ChildRecords == null)
                    ChildRecords = new DicomDataSetCollection();
                ((Collection<DicomDataSet>)ChildRecords).Add(aLoc);
                UInt32 aLoc2 = aLoc.GetAttributeByKeyword(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity).GetFirstUInt32();
                // Recursion runs on the child record, so its children go into its own ChildRecords
                // while this record's chain carries on afterwards.
                if (aLoc2 > 0)
                    aLoc.LoadDirectoryChildren(records, aLoc2, codec, visited);
                offset = aLoc.GetAttributeByKeyword(Keyword.OffsetOfTheNextDirectoryRecord).GetFirstUInt32();
            }
        }

        /// <summary>
        /// Flattens a record tree depth-first into target, each parent before its children. The
        /// offset links are reset to 0 and MRDR offsets removed, since the values read from the
        /// source file would be stale. Every record is given offset 0 here.
        /// </summary>
        void IndexRecords(DicomDataSetCollection source, DicomDataSetCollection target)
        {
            foreach (DicomDataSet item in source)
            {
                item.Remove(Keyword.OffsetOfTheNextDirectoryRecord);
                item.Remove(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity);
                item.Remove(Keyword.MRDRDirectoryRecordOffset);
                // Re-added after Remove so that both link attributes always exist, even though
                // their value is 0 for now.
                item.Add(Keyword.OffsetOfTheNextDirectoryRecord, 0);
                item.Add(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity, 0);
                long offset = 0;
                // A record already present is not added again, but its children are still walked.
                if (!target.OffsetsByRecord.ContainsKey(item))
                {
                    ((Collection<DicomDataSet>)target).Add(item);
                    target.OffsetsByRecord.Add(item, offset);
                }
                if (item.ChildRecords != null)
                    IndexRecords(item.ChildRecords, target);
            }
        }

        UInt32 GetRecordOffset(DicomDataSetCollection records, DicomDataSet record)
        {
            // Throws if record was never indexed by IndexRecords into records.
            return (UInt32)records.OffsetsByRecord[record];
        }

    }

}
