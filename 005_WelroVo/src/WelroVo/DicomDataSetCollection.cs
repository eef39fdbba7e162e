/*
 * Keeps an ordered list of DICOM data sets that can be looked up or removed by instance UID,
 * cloned, filled from files, byte arrays, streams, JSON or MINT, and sent to a remote node over
 * one association. Add, insert, remove and replace all lock the collection itself, and Clone takes
 * the same lock, so a clone does not interleave with those edits. MakeKOS builds a new data set
 * that references every held instance. It takes patient and study attributes from the first item
 * and groups the instances by study, then by series, through MakeCollectionBySeries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using WelroVo.Enums;
using WelroVo.Mint;

namespace WelroVo
{
    public class DicomDataSetCollection : Collection<DicomDataSet>, ICollection, IEnumerable, ICloneable, IDisposable
    {
        /// <summary>
        /// Pairs each data set with a long position; dataSetsByPosition below holds the reverse
        /// mapping. A shallow Clone copies both maps into fresh dictionaries, so the clone's maps
        /// can change without touching this collection's maps.
        /// </summary>
        internal Dictionary<DicomDataSet, long> dataSetPositions = new Dictionary<DicomDataSet, long>();
        internal Dictionary<long, DicomDataSet> dataSetsByPosition = new Dictionary<long, DicomDataSet>();

        public DicomDataSetCollection()
        {
        }

        /// <summary>
        /// Each image contributes its DataSet, appended in the order the sequence yields them.
        /// </summary>
        public DicomDataSetCollection(IEnumerable<DicomImage> images)
        {
            foreach (DicomImage image in images)
                this.Add(image.DataSet);
        }

        /// <summary>
        /// Free-form caller value. A shallow Clone copies this reference, but a deep Clone leaves
        /// it null.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Despite the name, the result holds the distinct SOPClass values in order of first
        /// appearance. For example, sets with classes A, B, A give [A, B].
        /// </summary>
        public string[] SopUIDList
        {
            get
            {
                List<string> source = new List<string>();
                foreach (DicomDataSet ods in this)
                {
                    if (!source.Contains(ods.SOPClass))
                        source.Add(ods.SOPClass);
                }
                return source.ToArray();
            }
        }

        /// <summary>
        /// Scans in list order and returns the first set whose InstanceUID matches, or null if none
        /// does.
        /// </summary>
        public DicomDataSet this[string InstanceUID]
        {
            get
            {
                foreach (DicomDataSet ods in this)
                {
                    if (ods.InstanceUID == InstanceUID)
                        return ods;
                }
                return (DicomDataSet)null;
            }
        }

        public virtual object Clone()
        {
            return this.Clone(false);
        }

        /// <summary>
        /// The collection itself is the lock object, shared by Clone and the item overrides below.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return (object)this;
            }
        }

        /// <summary>
        /// No resources are held, so disposing does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A deep clone builds its list from Clone(true) of each item and copies neither Tag nor
        /// the position maps. A shallow clone shares the same DicomDataSet objects but gets its own
        /// copies of both maps.
        /// </summary>
        public virtual object Clone(bool Deep)
        {
            object syncRoot = this.SyncRoot;
            lock (syncRoot)
            {
                DicomDataSetCollection setCollection;
                if (Deep)
                {
                    setCollection = new DicomDataSetCollection();
                    IEnumerator<DicomDataSet> enumerator = this.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            DicomDataSet current = enumerator.Current;
                            setCollection.Add(current.Clone(Deep) as DicomDataSet);
                        }
                    }
                    finally
                    {
                        if (enumerator != null)
                            enumerator.Dispose();
                    }
                }
                else
                {
                    setCollection = new DicomDataSetCollection();
                    setCollection.Tag = this.Tag;
                    foreach (DicomDataSet item in this)
                        setCollection.Add(item);
                    setCollection.dataSetPositions = new Dictionary<DicomDataSet, long>(this.dataSetPositions);
                    setCollection.dataSetsByPosition = new Dictionary<long, DicomDataSet>(this.dataSetsByPosition);
                }
                return (object)setCollection;
            }
        }

        /// <summary>
        /// Only the first set with a matching InstanceUID is removed.
        /// </summary>
        public void Remove(string InstanceUID)
        {
            IEnumerator<DicomDataSet> enumerator = this.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    DicomDataSet current = enumerator.Current;
                    if (current.InstanceUID == InstanceUID)
                    {
                        this.Remove(current);
                        // Leaving right after Remove matters because the list has just changed,
                        // and calling MoveNext on a List-backed enumerator after a change throws.
                        break;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
        }

        /// <summary>
        /// Returns one status per command the association reports back, in the order they were
        /// returned.
        /// </summary>
        public int[] Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            // The using block disposes the association even if Open or SendInstances throws.
            using (DicomAssociation dicomAssociation = new DicomAssociation())
            {
                // Each distinct SOP class becomes a requested presentation context before Open.
                // Reading SopUIDList rebuilds the array on every access in this loop.
                for (int index = 0; index < this.SopUIDList.Length; ++index)
                    dicomAssociation.RequestedContexts.Add(this.SopUIDList[index]);
                dicomAssociation.Open(Node, Port, CallingAE, CalledAE);
                dicomAssociation.SendInstances((IEnumerable<DicomDataSet>)this);
                int[] numArray = new int[dicomAssociation.ReturnedCommands.Count];
                for (int index = 0; index < dicomAssociation.ReturnedCommands.Count; ++index)
                    numArray[index] = dicomAssociation.ReturnedCommands[index].Status;
                return numArray;
            }
        }

        /// <summary>
        /// Insert, remove and set all lock SyncRoot, so edits coming through Add, Insert, Remove or
        /// the setter are serialised with each other and with Clone.
        /// </summary>
        protected override void InsertItem(int index, DicomDataSet item)
        {
            lock (this.SyncRoot)
                base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (this.SyncRoot)
                base.RemoveItem(index);
        }

        protected override void SetItem(int index, DicomDataSet item)
        {
            lock (this.SyncRoot)
                base.SetItem(index, item);
        }

        /// <summary>
        /// Each single-source Read parses one data set, appends it to this collection and returns
        /// it.
        /// </summary>
        public DicomDataSet Read(string FileName)
        {
            DicomDataSet dicomDataSet = new DicomDataSet(FileName);
            this.Add(dicomDataSet);
            return dicomDataSet;
        }

        public DicomDataSet Read(byte[] Array)
        {
            DicomDataSet dicomDataSet = new DicomDataSet(Array);
            this.Add(dicomDataSet);
            return dicomDataSet;
        }

        /// <summary>
        /// Files are read into a separate collection first and appended here only after all of them
        /// parse. If one file fails, the exception propagates and none of this batch is added. The
        /// call below resolves to Add(IEnumerable&lt;DicomDataSet&gt;), so this collection gains
        /// every new set, while the returned collection holds only the sets from this batch.
        /// </summary>
        public DicomDataSetCollection Read(IEnumerable<string> FileNames)
        {
            DicomDataSetCollection ods = new DicomDataSetCollection();
            IEnumerator<string> enumerator = FileNames.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    ods.Read(current);
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
            this.Add(ods);
            return ods;
        }

        public DicomDataSet Read(Stream Stream)
        {
            DicomDataSet dicomDataSet = new DicomDataSet(Stream);
            this.Add(dicomDataSet);
            return dicomDataSet;
        }

        /// <summary>
        /// Appends the items one by one through the base Add, so each goes through the locked
        /// InsertItem.
        /// </summary>
        public void Add(IEnumerable<DicomDataSet> value)
        {
            IEnumerator<DicomDataSet> enumerator = value.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    DicomDataSet current = enumerator.Current;
                    this.Add(current);
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
        }

        /// <summary>
        /// Returns null when empty. Only the first item is checked for a StudyUID and used as the
        /// source of the patient and study attributes. The result gets new series and instance UIDs
        /// and a fixed SOP class UID. Validation is switched off, and some tags are set to empty or
        /// null values.
        /// </summary>
        public DicomDataSet MakeKOS(string RetrieveLocationUID, string RetrieveAET)
        {
            if (this.Count == 0)
                return (DicomDataSet)null;
            DicomDataSet DicomDataSet = new DicomDataSet();
            DicomDataSet instance = this[0];
            DicomDataSet.ValidationTypes = ValidationTypes.None;
            DicomDataSet.SOPClass = "1.2.840.10008.5.1.4.1.1.88.59";
            if (string.IsNullOrEmpty(instance.StudyUID))
                throw new DicomException(560);
            DicomDataSet.StudyUID = instance.StudyUID;
            DicomDataSet.SeriesUID = DicomGlobal.NewUID();
            DicomDataSet.InstanceUID = DicomGlobal.NewUID();
            DicomDataSet.Add(Keyword.PatientName, instance[Keyword.PatientName].Value);
            DicomDataSet.Add(Keyword.PatientID, instance[Keyword.PatientID].Value);
            DicomDataSet.Add(Keyword.PatientBirthDate, instance[Keyword.PatientBirthDate].Value);
            DicomDataSet.Add(Keyword.PatientSex, instance[Keyword.PatientSex].Value);
            DicomDataSet.Add(Keyword.SpecificCharacterSet, "ISO_IR 100");
            DicomDataSet.Add(Keyword.InstanceCreationDate, DateTime.Now);
            DicomDataSet.Add(Keyword.InstanceCreationTime, DateTime.Now);
            DicomDataSet.Add(Keyword.InstitutionName, (object)null);
            DicomDataSet.Add(Keyword.StationName, "");
            DicomDataSet.Add(Keyword.SeriesDescription, instance.SeriesDescription);
            DicomDataSet.Add(Keyword.ManufacturerModelName, "");
            DicomDataSet.Add(Keyword.StudyDate, instance[Keyword.StudyDate].Value);
            DicomDataSet.Add(Keyword.StudyTime, instance[Keyword.StudyTime].Value);
            DicomDataSet.Add(Keyword.AccessionNumber, instance[Keyword.AccessionNumber].Value);
            DicomDataSet.Add(Keyword.StudyDescription, instance[Keyword.StudyDescription].Value);
            // RetrieveAET is wrapped in a one-element array because the per-study helper writes
            // RetrieveAETitle from a string array.
            string[] strArray = new string[1] { RetrieveAET };
            DicomDataSet.Add(Keyword.ReferringPhysicianName, instance[Keyword.ReferringPhysicianName].Value);
            DicomDataSet.Add(Keyword.StudyID, instance[Keyword.StudyID].Value);
            DicomDataSet.Add(Keyword.Manufacturer, "");
            DicomDataSet.Add(Keyword.ValueType, "CONTAINER");
            DicomDataSet.Add(Keyword.ContinuityOfContent, "SEPARATE");
            // The concept name sequence holds a single code item, built from the fixed code value,
            // scheme and meaning below.
            DicomDataSetCollection ods1 = new DicomDataSetCollection();
            DicomDataSet ods2 = new DicomDataSet();
            ods2.Add(Keyword.CodeValue, "113030");
            ods2.Add(Keyword.CodingSchemeDesignator, "DCM");
            ods2.Add(Keyword.CodeMeaning, "Manifest");
            DicomDataSet.Add(Keyword.ConceptNameCodeSequence, ods1);
            ods1.Add(ods2);
            DicomDataSet.Add(Keyword.InstanceNumber, 1);
            DicomDataSet.Add(Keyword.SeriesNumber, 1);
            DicomDataSet.Add(Keyword.ContentDate, DateTime.Now.Date);
            DicomDataSet.Add(Keyword.ContentTime, DateTime.Now);
            // The evidence sequence gets one item per StudyUID. For example, instances in studies
            // S1, S1, S2 give two evidence items, one built from two instances and one from a
            // single instance.
            var dictionary = MakeCollectionBySeries(this, QueryLevel.STUDY);
            DicomDataSetCollection ods3 = new DicomDataSetCollection();
            foreach (KeyValuePair<string, DicomDataSetCollection> keyValuePair in dictionary)
                ods3.Add(this.MakeKOS(RetrieveLocationUID, strArray, keyValuePair.Value));
            DicomDataSet.Add(Keyword.CurrentRequestedProcedureEvidenceSequence, ods3);
            DicomDataSetCollection ods4 = new DicomDataSetCollection();
            // The content sequence gets one CONTAINS/IMAGE item per held instance, in list order.
            // Each item carries a one-item reference giving that instance's SOP class and instance
            // UID. For the example above, this yields three content items.
            IEnumerator<DicomDataSet> enumerator1 = this.GetEnumerator();
            try
            {
                while (enumerator1.MoveNext())
                {
                    DicomDataSet current = enumerator1.Current;
                    DicomDataSet ods5 = new DicomDataSet();
                    ods4.Add(ods5);
                    ods5.Add(Keyword.RelationshipType, "CONTAINS");
                    ods5.Add(Keyword.ValueType, "IMAGE");
                    DicomDataSetCollection ods6 = new DicomDataSetCollection();
                    DicomDataSet ods7 = new DicomDataSet();
                    ods7.Add(Keyword.ReferencedSOPClassUID, current.SOPClass);
                    ods7.Add(Keyword.ReferencedSOPInstanceUID, current.InstanceUID);
                    ods5.Add(Keyword.ReferencedSOPSequence, ods6);
                    ods6.Add(ods7);
                }
            }
            finally
            {
                if (enumerator1 != null)
                    enumerator1.Dispose();
            }
            DicomDataSet.Add(Keyword.ContentSequence, ods4);
            DicomDataSet.Add(Keyword.Modality, "KO");
            // Referenced performed procedure step values also come from the first instance only.
            DicomDataSet.Add(Keyword.ReferencedPerformedProcedureStepSequence, instance[Keyword.ReferencedPerformedProcedureStepSequence].Value);
            DicomDataSet.Add(Keyword.SeriesDate, DateTime.Now.Date);
            DicomDataSet.Add(Keyword.SeriesTime, DateTime.Now);
            return DicomDataSet;
        }

        /// <summary>
        /// Builds one evidence item for a study. Index 0 is always present here, because
        /// MakeCollectionBySeries creates a group only when adding that group's first member. Under
        /// the item there is one referenced-series entry per SeriesUID, each carrying the retrieve
        /// AE titles, the retrieve location UID written with VR "UI", and one SOP class/instance
        /// reference per instance in that series.
        /// </summary>
        private DicomDataSet MakeKOS(string retrieveLocationUid, string[] retrieveAets, DicomDataSetCollection studyInstances)
        {
            DicomDataSet DicomDataSet1 = new DicomDataSet();
            DicomDataSet1.ValidationTypes = ValidationTypes.None;
            DicomDataSet1.StudyUID = studyInstances[0].StudyUID;
            DicomDataSetCollection ods1 = new DicomDataSetCollection();
            foreach (KeyValuePair<string, DicomDataSetCollection> keyValuePair in (IEnumerable<KeyValuePair<string, DicomDataSetCollection>>)this.MakeCollectionBySeries(studyInstances, QueryLevel.SERIES))
            {
                DicomDataSet DicomDataSet2 = new DicomDataSet();
                ods1.Add(DicomDataSet2);
                DicomDataSet2.ValidationTypes = ValidationTypes.None;
                DicomDataSet2.SeriesUID = keyValuePair.Key;
                DicomDataSet2.Add(Keyword.RetrieveAETitle, (object)retrieveAets);
                DicomDataSet2.Add(Keyword.RetrieveLocationUID, "UI", (object)retrieveLocationUid);
                DicomDataSetCollection ods2 = new DicomDataSetCollection();
                IEnumerator<DicomDataSet> enumerator = keyValuePair.Value.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        DicomDataSet current = enumerator.Current;
                        DicomDataSet ods3 = new DicomDataSet();
                        ods2.Add(ods3);
                        ods3.ValidationTypes = ValidationTypes.None;
                        ods3.Add(Keyword.ReferencedSOPClassUID, current.SOPClass);
                        ods3.Add(Keyword.ReferencedSOPInstanceUID, current.InstanceUID);
                    }
                }
                finally
                {
                    if (enumerator != null)
                        enumerator.Dispose();
                }
                DicomDataSet2.Add(Keyword.ReferencedSOPSequence, ods2);
            }
            DicomDataSet1.Add(Keyword.ReferencedSeriesSequence, ods1);
            return DicomDataSet1;
        }

        /// <summary>
        /// Groups the sets by StudyUID or SeriesUID, keeping each group in the input order. Any
        /// level other than STUDY or SERIES returns null. For example, at SERIES level, sets in
        /// series A, B, A give A → [first, third] and B → [second].
        /// </summary>
        private Dictionary<string, DicomDataSetCollection> MakeCollectionBySeries(
            DicomDataSetCollection dataSets,
            QueryLevel level)
        {
            if (level != QueryLevel.STUDY && level != QueryLevel.SERIES)
                return null;
            Dictionary<string, DicomDataSetCollection> dictionary = new Dictionary<string, DicomDataSetCollection>();
            foreach (DicomDataSet DicomDataSet in dataSets)
            {
                string key = level == QueryLevel.STUDY ? DicomDataSet.StudyUID : DicomDataSet.SeriesUID;
                if (dictionary.ContainsKey(key))
                {
                    dictionary[key].Add(DicomDataSet);
                }
                else
                {
                    DicomDataSetCollection ods = new DicomDataSetCollection();
                    ods.Add(DicomDataSet);
                    dictionary.Add(key, ods);
                }
            }
            return dictionary;
        }

        public void WriteJson(Stream Stream)
        {
            // Serialisation to and from JSON is delegated to DicomJsonFormatter. ReadJson fills
            // this collection in place.
            DicomJsonFormatter.WriteJson(Stream, this);
        }

        public void ReadJson(Stream Stream)
        {
            DicomJsonFormatter.ReadJson(Stream, this);
        }

        /// <summary>
        /// An empty collection is rejected with an exception before anything is written. The result
        /// is the sequence of BidMap values returned by the MINT study export.
        /// </summary>
        public IEnumerable<BidMap> WriteMINT(Stream MintOutputStream)
        {
            if (this.Count == 0)
                throw new DicomException(563);
            return DicomMintConverter.ExportStudyMeta(MintOutputStream, this);
        }

        public void ReadMINT(Stream MintInputStream)
        {
            // Reads without a binary-data callback, passing null to the full overload.
            this.ReadMINT(MintInputStream, (Func<string, int, byte[]>)null);
        }

        /// <summary>
        /// A null or zero-length stream is rejected before import. Reading Length requires a stream
        /// that supports it, so a non-seekable stream throws NotSupportedException here. The
        /// callback is handed to the importer as given.
        /// </summary>
        public void ReadMINT(Stream MintInputStream, Func<string, int, byte[]> GetBinaryDataAsStream)
        {
            if (MintInputStream == null || MintInputStream.Length == 0L)
                throw new DicomException(564);
            DicomMintConverter.ImportStudyMeta(MintInputStream, this, GetBinaryDataAsStream);
        }
    }
}
