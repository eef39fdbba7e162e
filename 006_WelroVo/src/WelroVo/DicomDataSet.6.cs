using System;
using System.Collections.Generic;
using WelroVo.Enums;


namespace WelroVo
{
    /// <summary>
    /// Represents a Dicom DataSet.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Gets the original transfer syntax of the DicomDataSet.
        /// </summary>
        /// This property has been obsoleted.
        /// ReceivedSyntax is a confusing name for the property, instead use OriginalTS
        [Obsolete("Use OriginalTS Instead, Since ReceivedSyntax is a Confusing Name")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public string ReceivedSyntax
        {
            get
            { return OriginalTS; }
        }

        /// <summary>
        /// add an attribute with the corresponding keyword, to this dataSet
        /// </summary>
        /// <param name="Keyword">The keyword to describe Attribute being added</param>
        /// <param name="VR">The type of the value of the attribute</param>
        /// <param name="Value">The Value to be associated with the attribute added</param>
        public void Add(Keyword Keyword, string VR, object Value)
        {
            Add((int)GraphicsHelper.GetGroup(Keyword), (int)GraphicsHelper.GetElement(Keyword), VR, Value);
        }

        /// <summary>
        /// add an attribute with the corresponding Group / Element number, to this dataset.
        ///</summary>
        public void Add(int Group, int Element, string VR, object Value)
        {
            DicomAttribute Att = new DicomAttribute((ushort)Group, (ushort)Element, ResolveVR(Group, Element, ref VR, Value), Value, this);
            if (Att.Exists == false) throw new DicomException((ErrorContext)null, 1);
            Add(Att);
        }

        static CVRType ResolveVR(Keyword keyword, ref string vr, object value)
        {
            return ResolveVR((int)GraphicsHelper.GetGroup(keyword), (int)GraphicsHelper.GetElement(keyword), ref vr, value);
        }

        static CVRType ResolveVR(int group, int element, ref string vr, object value)
        {
            // Private creator elements
            if ((group % 2) != 0 && element <= 0xff)
            {
                if (vr == "") vr = "LO";
                if (vr != "LO") throw new DicomException(505); // No value attribute created with VR != LO
                if (value != null && value.GetType().IsArray && ((Array)value).Length > 1) throw new DicomException(506);
            }

            // An empty VR is returned as the raw code 8224 rather than a parsed string, so the
            // attribute constructor is left to work the type out from the group and element.
            CVRType VR = (CVRType)(ushort)8224;
            if (vr != "") VR = (CVRType)vr;
            return VR;
        }

        /// <summary>
        /// add pixel data to this dataset
        ///</summary>
        public void AddPixelData(object Data, string TransferSyntax)
        {
            DicomAttribute Att = new DicomAttribute(Keyword.PixelData, this);
            Att.pixels = PixelDataDecoder.Create(Data, TransferSyntax, this, true);
            Add(Att);
        }

        /// <summary>
        /// Return a new dataset that's a clone of this one.
        /// </summary>
        /// <param name="Deep">do a deep clone or not.</param>
        ///<returns>the clone</returns>
        public virtual object Clone(bool Deep)
        {
            DicomDataSet other = MemberwiseClone() as DicomDataSet;
            CopyInto(this, other, Deep, true);
            return other;
        }

        internal virtual object Clone(bool Deep, bool includePixels)
        {
            DicomDataSet other = MemberwiseClone() as DicomDataSet;
            CopyInto(this, other, Deep, includePixels);
            return other;
        }

        /// <summary>
        /// The target comes from MemberwiseClone, so it still shares the source's attribute list
        /// until it gets a fresh one here; without that, adding to the clone would change the
        /// source.
        /// </summary>
        static void CopyInto(DicomDataSet source, DicomDataSet target, bool deep, bool includePixels)
        {
            target.attributes = new SortedList<uint, DicomAttribute>();
            foreach (DicomAttribute Attribute in source.attributes.Values)
            {
                // Pixel data is only cloned when requested
                if (!includePixels && Attribute.Group == 0x7fe0 && Attribute.Element == 0x10)
                    continue;

                target.Add(Attribute.CloneAttribute(deep, target));
            }
            // The memberwise copy also shares the Frames array, so it is cleared here instead.
            target.Frames = null; // Don't copy the array
        }

        /// <summary>
        /// Returns a clone of the current dataset.
        /// </summary>
        public virtual object Clone()
        {
            return Clone(false);
        }

        /// <summary>
        /// Set the PlanarConfiguration attribute to the specified value. The PlanarConfiguration
        /// is removed if there is only one plane.
        /// </summary>
        /// <param name="Value">The value</param>
        public void SetPlanarConfiguration(int Value)
        {
            // With a single plane, the planar configuration attribute is removed and the value is
            // ignored.
            if (Planes == 1)
            {
                Remove(Keyword.PlanarConfiguration);
                return;
            }
            AddUInt16(Keyword.PlanarConfiguration, (ushort)Value);
        }

        internal bool IsMonochrome1()
        {
            // Both monochrome interpretations return true here.
            if (EffectivePhotometricInterpretation == "MONOCHROME2") return true;
            return EffectivePhotometricInterpretation == "MONOCHROME1";
        }

        /// <summary>
        /// Gets a value representing an Enums.VoiLUTFunction object
        /// </summary>
        /// <returns>returns the method to be used for the conversion to a standard LUT</returns>
        internal WelroVo.Enums.VoiLUTFunction VoiLUTFunction
        {
            get
            {
                // The match ignores case. Any value other than SIGMOID, or a missing or empty
                // attribute, gives Linear.
                if (this[WelroVo.Enums.Keyword.VOILUTFunction].ExistsWithValue && this[WelroVo.Enums.Keyword.VOILUTFunction].Value.ToString().ToUpper() == "SIGMOID")  
                    return WelroVo.Enums.VoiLUTFunction.Sigmoid;

                return WelroVo.Enums.VoiLUTFunction.Linear;
            }
        }

        internal void LoadDirectoryRecords(ErrorContext context)
        {
            DicomAttribute Att = GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
            if (Att.Exists == false)
            {
                if (context.GetReadBehaviours().ThrowNotDICOMDIRError) throw new DicomException((ErrorContext)null, 52); // DICOMDIR dataset does not exist
                return;
            }

            DicomDataSetCollection C = GetAttributeByKeyword(Keyword.DirectoryRecordSequence).ToDataSetCollection();
            LinkDirectoryRecords(C, Att.GetFirstUInt32(), context);
        }

        internal void LinkDirectoryRecords(DicomDataSetCollection records, uint offset, ErrorContext context)
        {
            LinkDirectoryRecords(records, offset, context, new HashSet<uint>());
        }

        void LinkDirectoryRecords(DicomDataSetCollection records, uint offset, ErrorContext context, HashSet<uint> visited)
        {
            // The visited set stops a record that points back to an offset already linked from
            // looping forever; a repeated offset ends the chain and then counts as a bad offset
            // below.
            while (offset > 0 && records.dataSetByOffset.ContainsKey(offset) == true && visited.Add(offset))
            {
                DicomDataSet DS = records.dataSetByOffset[offset];
                if (Items == null) Items = new DicomDataSetCollection();
                Items.Add(DS);
                // A nonzero child offset links the lower-level records under this record before
                // moving on to its next sibling, so Items follows the same nesting as the
                // directory tree.
                uint ChildOffset = (uint)DS.GetAttributeByKeyword(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity).GetFirstUInt32();
                if (ChildOffset > 0) DS.LinkDirectoryRecords(records, ChildOffset, context, visited);
                offset = (uint)DS.GetAttributeByKeyword(Keyword.OffsetOfTheNextDirectoryRecord).GetFirstUInt32();
            }
            // Reaching here with a nonzero offset means the chain pointed to a missing or already
            // visited record; it throws unless bad offsets are tolerated.
            if (offset > 0)
            {
                if (context.GetReadBehaviours().TolerateBadOffsets == false) throw new DicomException((ErrorContext)null, 53); // DICOMDIR bad offset
            }
        }

        /// <summary>
        /// This flattens the record tree depth first into target, so each record appears only once
        /// whatever its nesting. Old link offsets are removed and set to zero so stale values are
        /// never written.
        /// </summary>
        void ResetRecordOffsets(DicomDataSetCollection source, DicomDataSetCollection target)
        {
            foreach (DicomDataSet o in source)
            {
                o.Remove(Keyword.OffsetOfTheNextDirectoryRecord);
                o.Remove(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity);
                o.Remove(Keyword.MRDRDirectoryRecordOffset);

                o.Add(Keyword.OffsetOfTheNextDirectoryRecord, (object)0);
                o.Add(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity, (object)0);

                long offset = 0L;

                if (!target.offsetByDataSet.ContainsKey(o))
                {
                    target.Add(o);
                    target.offsetByDataSet.Add(o, offset);
                }

                if (o.Items != null) ResetRecordOffsets(o.Items, target);
            }
        }

        uint GetOffset(DicomDataSetCollection records, DicomDataSet record)
        {
            return (uint)records.offsetByDataSet[record];
        }

        /// <summary>
        /// Each record's offset is written into the attribute passed in, which is the parent's
        /// first child offset for the first record and the previous sibling's next offset after
        /// that. The last attribute is then set to zero to end the chain, and an empty parent gets
        /// zero straight away.
        /// </summary>
        void LinkChildRecords(DicomDataSet parent, DicomDataSetCollection records, DicomAttribute offsetAttribute, int depth)
        {
            if (parent.Items != null)
            {
                foreach (DicomDataSet o in parent.Items)
                {
                    if (records.offsetByDataSet.ContainsKey(o))
                    {
                        offsetAttribute.SetUInt32(GetOffset(records, o));
                        // 0x0004,0x1420 is the lower-level entity offset and 0x0004,0x1400 the
                        // next record offset.
                        LinkChildRecords(o, records, o.GetAttribute((ushort)4, (ushort)5152), depth + 1);
                        offsetAttribute = o.GetAttribute((ushort)4, (ushort)5120);
                        continue;
                    }
                    // Every child must already have been placed in the flattened collection by
                    // ResetRecordOffsets.
                    throw new DicomException((ErrorContext)null, 55); // Internal error in graph building
                }
            }
            offsetAttribute.SetUInt32(0U);
        }

        internal void BuildDirectory(string name, DicomDataSet header)
        {
            Remove(Keyword.DirectoryRecordSequence);
            Remove(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
            Remove(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);
            // The root offsets are added as placeholders before the header is read in, then
            // removed and added again afterwards, so their final values are set here and not by
            // the header.
            Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, (object)0);
            Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, (object)0);
            DicomDataSetCollection C = new DicomDataSetCollection();
            AddSequence(Keyword.DirectoryRecordSequence, C);

            if (Items == null) Items = new DicomDataSetCollection();

            ResetRecordOffsets(Items, C);
            new ExplicitLittleEndianStream() { DataSet = header }.ReadElement(this, Phase.Last);
            Remove((ushort)4, (ushort)4608);
            Remove((ushort)4, (ushort)4610);

            uint P = 0;
            // With no records, the last root offset stays 0.
            if (Items.Count > 0)
            {
                DicomDataSet R = Items[Items.Count - 1];
                P = GetOffset(C, R);
            }

            Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, (object)0);
            Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, (object)P);
            LinkChildRecords(this, C, GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity), 0);
        }

        /// <summary>
        /// Gets the directory records contained in this dataset.
        /// </summary>
        public DicomDataSetCollection Children
        {
            // Items is created on first read, so Children never returns null.
            get { if (Items == null) Items = new DicomDataSetCollection(); return Items; }
        }

        /// <summary>
        /// Gets the control-part of a DICOM message (C-Echo, C-Store etc.)
        /// </summary>
        public DicomDataSet Command
        {
            get
            {
                return AnchorDataSet;
            }
        }

        /// <summary>
        /// Gets the identification part of a DICOM message (C-Echo, C-Store etc.)
        /// </summary>
        public DicomDataSet Identifer
        {
            get
            {
                return ParentDataSet;
            }
        }

        internal bool IsDicomDirectory(Phase phase)
        {
            switch (phase)
            {
                case Phase.First:
                    if (Command == null) return false;
                    // Only the command (meta) part can mark a directory before records are loaded;
                    // later phases decide by whether any child records exist.
                    return (string)Command[Keyword.MediaStorageSOPClassUID].Value == (string)DicomUIDs.SOPClasses.MediaStorageDirectory;
                default:
                    return Children.Count > 0;
            }
        }

        /// <summary>
        /// The source image reference uses this dataset's own SOP class and instance UIDs, so it
        /// must run before those UIDs are replaced for the derived image. Any mask subtraction
        /// sequence is removed.
        /// </summary>
        internal void AddSourceImageSequence()
        {
            DicomDataSet DS = new DicomDataSet(ValidationTypes.None);
            DS.AddText(Keyword.ReferencedSOPClassUID, GetAttributeByKeyword(Keyword.SOPClassUID).String);
            DS.AddText(Keyword.ReferencedSOPInstanceUID, GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
            DicomDataSetCollection C = new DicomDataSetCollection();
            C.Add(DS);
            DicomAttribute Att = new DicomAttribute(Keyword.SourceImageSequence, C, this);
            Add(Att);
            Remove(Keyword.MaskSubtractionSequence);
        }
    }
}
