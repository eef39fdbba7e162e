using WelroVo.Enums;
using WelroVo.Mint;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using WelroVo.Exceptions;

namespace WelroVo
{
    /// <summary>
    /// A collection of DICOM data sets.  This is a collection of DicomDataSet objects with many extercise methods and properties.  
    /// </summary>
    public class DicomDataSetCollection : Collection<DicomDataSet>, ICollection, IEnumerable, ICloneable, IDisposable
    {
        internal Dictionary<DicomDataSet, long> DataSetKeys = new Dictionary<DicomDataSet, long>();
        internal Dictionary<long, DicomDataSet> DataSetsByKey = new Dictionary<long, DicomDataSet>();

        /// <summary>
        /// A multi-purpose object available to the developer.  Can be used to associate page numbers, catagories or any other purpose to a collection of WelroVo.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// A read only object that can be used for synchronization locks.  Used to ensure only one thread can access potentially unstable shared resources at the same time. The object implementation is simply a shared pointer to the current collection object.  This is necessary for all cross-thread accesss to properties
        /// and methods of collection objects.
        /// </summary>
        public object SyncRoot { get { return this; } }

        /// <summary>
        /// Retrieves a string array of SOP Class UIDs contained in all the DICOM dats sets in the current collection.
        /// </summary>
        public string[] SopUIDList
        {
            get
            {
                List<string> result = new List<string>();
                // Duplicates are removed with a linear search, while the first-seen order is kept.
                foreach (DicomDataSet item in this)
                    if (!result.Contains(item.SOPClass))
                        result.Add(item.SOPClass);

                return result.ToArray();
            }
        }

        /// <summary>
        /// Initialises a new empty <see cref="DicomDataSetCollection"/>.
        /// </summary>
        public DicomDataSetCollection()
        {
        }

        /// <summary>
        /// Initialises a new <see cref="DicomDataSetCollection"/> from a collection of <see cref="DicomImage"/>.
        /// </summary>
        public DicomDataSetCollection(IEnumerable<DicomImage> images)
        {
            // Only the DataSet of each image is stored. Changes to a stored data set are visible
            // through the image it came from, because both refer to the same object.
            foreach (DicomImage item in images)
                base.Add(item.DataSet);
        }

        /// <summary>
        /// Performs a shallow or deep copy of the collection object.  A Deep copy will duplicate all DICOM data sets (and all the sequences, bulk data items, etc.), including everything in memory, on a buffered network acces or on file.
        /// </summary>
        /// <returns>A new collection object that is a copy of the current instance.</returns>
        /// <param name="Deep">True to perform a deep copy.</param>
        public virtual object Clone(bool Deep)
        {
            DicomDataSetCollection result;
            // The lock covers only the copying. The shallow copy has its own item list and key
            // dictionaries, but refers to the same data sets as this instance.
            lock (this.SyncRoot)
            {
                if (Deep)
                {
                    result = new DicomDataSetCollection();
                    // A deep copy clones each data set in order but starts with new, empty key
                    // dictionaries.
                    foreach (DicomDataSet item in this)
                        result.Add(item.Clone(Deep) as DicomDataSet);
                }
                else
                {
                    result = new DicomDataSetCollection();
                    result.Tag = this.Tag;
                    foreach (DicomDataSet item in this)
                        result.Add(item);
                    result.DataSetKeys = new Dictionary<DicomDataSet, long>(this.DataSetKeys);
                    result.DataSetsByKey = new Dictionary<long, DicomDataSet>(this.DataSetsByKey);
                }
                return result;
            }
        }

        /// <summary>
        /// Makes a shallow copy of the collection object and all the data sets in it.
        /// </summary>
        public virtual object Clone()
        {
            // Clone() performs a shallow copy, which shares the data sets with the original
            // collection.
            return this.Clone(false);
        }


        /// <summary>
        /// Retrieves the data set in the collection that has a DICOM InstanceUID dataelement equal to the supplied parameter value.
        /// </summary>
        /// <param name="InstanceUID">
        /// A DICOM UID string.
        /// </param>
        /// <returns>
        /// The first instance of a DicomDataSet with the InstanceUID dataelement set to the input parameter value.  If no match is found, null is returned.
        /// </returns>
        public DicomDataSet this[string InstanceUID]
        {
            get
            {
                DicomDataSet result = null;
                IEnumerator<DicomDataSet> Enumerator = GetEnumerator();
                try
                {
                    while (Enumerator.MoveNext())
                    {
                        DicomDataSet dataSet = Enumerator.Current;
                        // This returns the first match in collection order, or null. The
                        // comparison is an exact ordinal string equality, so differences in case
                        // or whitespace mean no match.
                        if (dataSet.InstanceUID == InstanceUID)
                        {
                            result = dataSet;
                            break;
                        }
                    }
                }
                finally
                {
                    if (Enumerator != null)
                        Enumerator.Dispose();
                }

                return result;
            }
        }

        /// <summary>
        /// Removes the data set with a DICOM InstanceUID dataelement equal to the supplied parameter value.
        /// </summary>
        /// <param name="InstanceUID">
        /// A DICOM UID string.
        /// </param>
        public void Remove(string InstanceUID)
        {
            IEnumerator<DicomDataSet> Enumerator = GetEnumerator();
            try
            {
                while (Enumerator.MoveNext())
                {
                    var item = Enumerator.Current;
                    // Only the first data set with a matching UID is removed. Further duplicates
                    // stay in the collection, and when nothing matches the collection is left
                    // unchanged without an error.
                    if (item.InstanceUID == InstanceUID)
                    {
                        // base.Remove goes through the RemoveItem override, so it takes the
                        // SyncRoot lock. Breaking out immediately after removing keeps the
                        // enumerator from being advanced over a modified list, which would throw.
                        base.Remove(item);
                        break;
                    }
                }
            }
            finally
            {
                if (Enumerator != null)
                    Enumerator.Dispose();
            }

        }


        internal static DicomDataSetCollection ParseByMediaType(Stream htmlStream, string contentType)
        {
            // The content type must match one of these strings exactly, with no parameters such as
            // charset. Any other value returns an empty collection instead of throwing. The JSON
            // and XML branches read a single data set from the stream.
            switch (contentType)
            {
                case "application/dicom+json":
                    {
                        DicomDataSet ds = new DicomDataSet();
                        ds.ReadJson(htmlStream);
                        var dsCol = new DicomDataSetCollection();
                        dsCol.Add(ds);
                        return dsCol;
                    }
                    case "application/dicom+xml":
                    {
                        DicomDataSet ds = new DicomDataSet();
                        ds.ReadXml(htmlStream);
                        var dsCol = new DicomDataSetCollection();
                        dsCol.Add(ds);
                        return dsCol;
                    }
                    case "application/dicom":
                    {
                        DicomDataSetCollection result = new DicomDataSetCollection();
                        result.Add(new DicomDataSet(htmlStream));
                        return result;
                    }
            }
            return new DicomDataSetCollection();
        }


        /// <summary>
        /// Sends the contents of the current collection to a Service Class Provider.  A DICOM association is created for all data sets in the collection for the unique SOP Classes found amongst the DICOM data sets in the collection.
        /// </summary>
        /// <param name="Node">The host name DNS name to connect to.</param>
        /// <param name="Port">Host port to connect with.</param>
        /// <param name="CallingAE">Calling Application Entity Title.</param>
        /// <param name="CalledAE">Called Application Entity Title the association is made with.</param>
        /// <returns>An array of integers contain the DICOM responce codes for all the data sets in the current collection.</returns>
        public int[] Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            int[] result;
            using (DicomAssociation assoc = new DicomAssociation())
            {
                // Every distinct SOP class found in the collection is proposed as a presentation
                // context before the association opens, because contexts cannot be added after
                // Open. SopUIDList is rebuilt on each access, so this loop walks the collection
                // again on every iteration.
                for (int x = 0; x <= SopUIDList.Length - 1; x++)
                    assoc.RequestedContexts.Add(SopUIDList[x]);
                assoc.Open(Node, Port, CallingAE, CalledAE);
                assoc.SendInstances(this);
                // The result has one entry per returned command, in the order the association
                // recorded them. Its length follows the responses received, not Count, so it may
                // differ from the number of data sets.
                result = new int[assoc.ReturnedCommands.Count];
                for (int x = 0; x <= assoc.ReturnedCommands.Count - 1; x++)
                    result[x] = assoc.ReturnedCommands[x].Status;
            }
            return result;
        }

        #region "IList override methods"

        /// <summary>
        /// Overrides the internal method that inserts elements into the collection.  Please read the documentation for Collection&lt;DicomDataSet&gt;.
        /// </summary>
        protected override void InsertItem(int index, DicomDataSet item)
        {
            // All inserts, removals and replacements go through SyncRoot, which is this object
            // itself. External code that locks on the collection therefore serialises with these
            // mutations. Reads and enumeration do not take this lock.
            lock (this.SyncRoot)
            {
                base.InsertItem(index, item);
            }
        }
        /// <summary>
        /// Overrides the internal method that removes elements from the collection.  Please read the documentation for Collection&lt;DicomDataSet&gt;.
        /// </summary>

        protected override void RemoveItem(int index)
        {
            lock (this.SyncRoot)
            {
                base.RemoveItem(index);
            }
        }
        /// <summary>
        /// Overrides the internal method that updates elements in the collection.  Please read the documentation for Collection&lt;DicomDataSet&gt;.
        /// </summary>

        protected override void SetItem(int index, DicomDataSet item)
        {
            lock (this.SyncRoot)
            {
                base.SetItem(index, item);
            }
        }
        #endregion
        #region "DicomDataSetCollections of methods"

        /// <summary>
        /// Reads a single DICOM file and adds it to the current and returns it to the caller.
        /// </summary>
        /// <param name="FileName">Path and file name of the DICOM file to read.</param>
        /// <param name="ReadBehaviour">For list of possible read behaviours see the <see cref="ReadBehaviours"/> property.</param>
        ///  
        /// <returns>A <see cref="DicomDataSet"/> object that holds the loaded DICOM file.</returns>
        public DicomDataSet Read(string FileName, ReadBehaviours ReadBehaviour = null)
        {
            DicomDataSet result = new DicomDataSet(FileName, ReadBehaviour);
            Add(result);
            return result;
        }

        /// <summary>
        /// Reads a single DICOM file from content in an array and adds it to the current and returns it to the caller.
        /// </summary>
        /// <param name="Array">An array of bytes containing the DICOM file to read and load.</param>
        /// 
        /// <returns>A <see cref="DicomDataSet"/> object that holds the loaded DICOM file.</returns>
        public DicomDataSet Read(byte[] Array)
        {
            DicomDataSet result = new DicomDataSet(Array);
            Add(result);
            return result;
        }

        /// <summary>
        /// Reads a collection of DICOM files from a collection of strings and adds it to the current and returns it to the caller.
        /// </summary>
        /// <param name="FileNames">Paths and file names of the DICOM files to read.</param>
        /// <param name="ReadBehaviour">For list of possible read behaviours see the <see cref="ReadBehaviours"/> property.</param>
        /// 
        /// <returns>A <see cref="DicomDataSetCollection"/> object that holds the loaded DICOM file collection.</returns>
        public DicomDataSetCollection Read(IEnumerable<string> FileNames, ReadBehaviours ReadBehaviour = null)
        {
            DicomDataSetCollection result = new DicomDataSetCollection();
            foreach (string item in FileNames)
                result.Read(item, ReadBehaviour);
            // The newly read data sets are added to this collection as well as being returned in a
            // separate collection. If a file fails to read, the exception leaves this collection
            // unchanged, although earlier files are already loaded into the local result.
            Add(result);
            return result;
        }

        /// <summary>
        /// Reads a single DICOM file from content in an stream and adds it to the current and returns it to the caller.
        /// </summary>
        /// <param name="Stream">Input stream (or buffer) containing a DICOM file.</param>
        /// <param name="ReadBehaviour">For list of possible read behaviours see the <see cref="ReadBehaviours"/> property.</param>
        /// 
        /// <returns>A <see cref="DicomDataSet"/> object that holds the loaded DICOM file.</returns>
        public DicomDataSet Read(Stream Stream, ReadBehaviours ReadBehaviour = null)
        {
            DicomDataSet result = new DicomDataSet(Stream, ReadBehaviour);
            Add(result);
            return result;
        }

        /// <summary>
        /// Adds an iterable class of <see cref="DicomDataSet"/> to the current collection.
        /// </summary>
        /// <param name="value">A collection of <see cref="DicomDataSet"/>.</param>
        public void Add(IEnumerable<DicomDataSet> value)
        {
            // Adding a collection to itself would change the list during enumeration and throw an
            // exception.
            foreach (var item in value)
                Add(item);
        }
        #endregion

        #region "IDisposable"
        /// <summary>
        /// No implementation.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
		#region MINT

		/// <summary>
		/// Writes the current collection to a stream in the MINT format.
		/// </summary>
		/// <param name="MintOutputStream">Output stream to be written to.</param>
		/// <returns>A collection of the BIDs and the correspondence to local assigned MINT file references.</returns>
		public IEnumerable<BidMap> WriteMint(Stream MintOutputStream)
		{
			// Writing an empty collection is rejected rather than producing empty MINT output.
			if (this.Count == 0)
				throw new DicomException(DicomExceptionCode.CollectionContainsZeroDatasets);
			return StudyMetaSerializer.ExportBidMaps(MintOutputStream, this);
		}

		/// <summary>
		/// Simple convenience method for ReadMint(Stream MintInputStream, Func&lt;string, int, byte[]&gt; GetBinaryDataAsStream)
		/// </summary>
		/// <param name="MintInputStream"></param>

		public void ReadMint(Stream MintInputStream)
		{
			this.ReadMint(MintInputStream, null);
		}

		/// <summary>
		/// Loads a DICOM file or files from the MINT format.
		/// </summary>
		/// <param name="MintInputStream">Stream for the MINT file or files.</param>
		/// <param name="GetBinaryDataAsStream">Callback used to retrieve bulk data items.</param>
		public void ReadMint(Stream MintInputStream, Func<string, int, byte[]> GetBinaryDataAsStream)
		{
			// A null or zero-length stream is rejected up front. Reading Length requires a
			// seekable stream, so a non-seekable stream throws NotSupportedException instead of
			// the DICOM exception.
			if (MintInputStream == null || MintInputStream.Length == 0L)
				throw new DicomException(DicomExceptionCode.EmptyMintFile);
			StudyMetaSerializer.ImportStudy(MintInputStream, this, GetBinaryDataAsStream);
		}

		/// <summary>
		/// Loads a DICOM file or files from the MINT format.
		/// </summary>
		/// <param name="Reader">TextReader for the MINT file or files.</param>
		/// <param name="GetBinaryDataAsStream">Callback used to retrieve bulk data items.</param>
		public void ReadMint(StringReader Reader, Func<string, int, byte[]> GetBinaryDataAsStream)
		{
			if (Reader == null)
				throw new DicomException(DicomExceptionCode.EmptyMintFile);
			StudyMetaSerializer.ImportStudy(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Reader.ReadToEnd())), this, GetBinaryDataAsStream);
		}
		#endregion

        #region KOS
        /// <summary>
        /// Generates a KOS from the current set of images
        /// </summary>
        /// <param name="RetrieveLocationUID"></param>
        /// <param name="RetrieveAET"></param>
        public DicomDataSet MakeKOS(string RetrieveLocationUID, string RetrieveAET)
        {
            if (Count == 0)
                return DicomDataSet.Empty;

            // The manifest takes its patient and study attributes from the first data set alone. A
            // missing StudyUID on that item is rejected here, before any output is built. Later
            // items are not checked, and their study and patient values are never compared with
            // the first.
            if (string.IsNullOrEmpty(this[0].StudyUID))
                throw new DicomException(DicomExceptionCode.SourceImageMissingStudyUID);

            DicomDataSet result = new DicomDataSet();
            DicomDataSet ds = this[0];
            result.ValidationTypes = ValidationTypes.None;
            result.SOPClass = DicomUIDs.SOPClasses.KeyObjectSelectionDocument;
            result.StudyUID = ds.StudyUID;
            result.SeriesUID = DicomGlobal.NewUID();
            result.InstanceUID = DicomGlobal.NewUID();
            result.Add(Keyword.PatientName, ds[Keyword.PatientName].Value);
            result.Add(Keyword.PatientID, ds[Keyword.PatientID].Value);
            result.Add(Keyword.PatientBirthDate, ds[Keyword.PatientBirthDate].Value);
            result.Add(Keyword.PatientSex, ds[Keyword.PatientSex].Value);
            result.Add(Keyword.SpecificCharacterSet, "ISO_IR 100");
            result.Add(Keyword.InstanceCreationDate, DateTime.Now);
            result.Add(Keyword.InstanceCreationTime, DateTime.Now);
            result.Add(Keyword.InstitutionName, null);
            result.Add(Keyword.StationName, "");
            result.Add(Keyword.SeriesDescription, ds.SeriesDescription);
            result.Add(Keyword.ManufacturerModelName, "");
            result.Add(Keyword.StudyDate, ds[Keyword.StudyDate].Value);
            result.Add(Keyword.StudyTime, ds[Keyword.StudyTime].Value);
            result.Add(Keyword.AccessionNumber, ds[Keyword.AccessionNumber].Value);
            result.Add(Keyword.StudyDescription, ds[Keyword.StudyDescription].Value);
            string[] RetrieveAETArray = new string[] {RetrieveAET };
            result.Add(Keyword.ReferringPhysicianName, ds[Keyword.ReferringPhysicianName].Value);
            result.Add(Keyword.StudyID, ds[Keyword.StudyID].Value);
            result.Add(Keyword.Manufacturer, "");
            result.Add(Keyword.ValueType, "CONTAINER");
            result.Add(Keyword.ContinuityOfContent, "SEPARATE");

            DicomDataSetCollection container = new DicomDataSetCollection();
            DicomDataSet cnlis = new DicomDataSet
            {
                {Keyword.CodeValue, "113030"},
                {Keyword.CodingSchemeDesignator, "DCM"},
                {Keyword.CodeMeaning, "Manifest"},
            };
            // The sequence is attached while still empty and filled on the next line. This works
            // because the same collection object that Add received is the one being filled; the
            // same pattern appears at 460 and 484.
            result.Add(Keyword.ConceptNameCodeSequence, container);
            container.Add(cnlis);
            result.Add(Keyword.InstanceNumber, 1);
            result.Add(Keyword.SeriesNumber, 1);
            result.Add(Keyword.ContentDate, DateTime.Now.Date);
            result.Add(Keyword.ContentTime, DateTime.Now);

            // References are grouped first by study, then by series within each study inside
            // MakeDicomSeriesDataSetCollection. Each distinct StudyUID produces one evidence item,
            // and each distinct SeriesUID produces one referenced-series item.
            var studiesDictionary = this.GroupDataSetsIntoCollections(this, QueryLevel.STUDY);
            DicomDataSetCollection crpes = new DicomDataSetCollection();
            foreach (var item in studiesDictionary)
                crpes.Add(MakeDicomSeriesDataSetCollection(RetrieveLocationUID, RetrieveAETArray, item.Value));
            result.Add(Keyword.CurrentRequestedProcedureEvidenceSequence, crpes);

            DicomDataSetCollection content = new DicomDataSetCollection();
            // Each image gets its own CONTAINS/IMAGE content item holding one SOP reference. The
            // items follow collection order, and duplicates in the collection produce duplicate
            // items.
            foreach (DicomDataSet item in this)
            {
                var ds2 = new DicomDataSet
                {
                    { Keyword.RelationshipType, "CONTAINS" },
                    { Keyword.ValueType, "IMAGE" }
                };
                content.Add(ds2);
                var imageSeq2 = new DicomDataSetCollection();
                var ds3 = new DicomDataSet
                {
                    { Keyword.ReferencedSOPClassUID, item.SOPClass },
                    { Keyword.ReferencedSOPInstanceUID, item.InstanceUID }
                };
                ds2.Add(Keyword.ReferencedSOPSequence, imageSeq2);
                imageSeq2.Add(ds3);
            }

            result.Add(Keyword.ContentSequence, content);
            result.Add(Keyword.Modality, "KO");
            // This line copies the first data set's performed procedure step reference sequence as
            // it stands.
            result.Add(Keyword.ReferencedPerformedProcedureStepSequence, ds[Keyword.ReferencedPerformedProcedureStepSequence].Value);
            result.Add(Keyword.SeriesDate, DateTime.Now.Date);
            result.Add(Keyword.SeriesTime, DateTime.Now);
            return result;
        }


        private DicomDataSet MakeDicomSeriesDataSetCollection(string RetrieveLocationUID, string[] RetrieveAET, DicomDataSetCollection StudyDataSets)
        {
            // Validation is turned off on each generated item so that the partial data sets used
            // as sequence items can be built without the checks applied to full instances.
            var ds1 = new DicomDataSet
            {
                ValidationTypes = ValidationTypes.None,
                StudyUID = StudyDataSets[0].StudyUID
            };
            var imageSeq = new DicomDataSetCollection();
            foreach (var item in this.GroupDataSetsIntoCollections(StudyDataSets, QueryLevel.SERIES))
            {
                var ds2 = new DicomDataSet();
                imageSeq.Add(ds2);
                ds2.ValidationTypes = ValidationTypes.None;
                ds2.SeriesUID = item.Key;
                // The retrieve AE title is stored as a one-element array holding the caller's
                // value.
                ds2.Add(Keyword.RetrieveAETitle, RetrieveAET);
                ds2.Add(Keyword.RetrieveLocationUID, "UI", RetrieveLocationUID);

                var crpesSeq = new DicomDataSetCollection();
                foreach (DicomDataSet item2 in item.Value)
                {
                    var ds3 = new DicomDataSet();
                    crpesSeq.Add(ds3);

                    ds3.ValidationTypes = ValidationTypes.None;
                    ds3.Add(Keyword.ReferencedSOPClassUID, item2.SOPClass);
                    ds3.Add(Keyword.ReferencedSOPInstanceUID, item2.InstanceUID);
                }
                ds2.Add(Keyword.ReferencedSOPSequence, crpesSeq);
            }
            ds1.Add(Keyword.ReferencedSeriesSequence, imageSeq);
            return ds1;

        }

        /// <summary>
        /// Data sets are grouped by StudyUID or SeriesUID. The groups preserve collection order
        /// within each key. A null UID would throw when used as a dictionary key, while an empty
        /// UID forms a group of its own. Any level other than STUDY or SERIES returns an empty
        /// dictionary.
        /// </summary>
        private Dictionary<string, DicomDataSetCollection> GroupDataSetsIntoCollections(DicomDataSetCollection ds, QueryLevel level)
        {
            Dictionary<string, DicomDataSetCollection> results;

            if (level != QueryLevel.STUDY && level != QueryLevel.SERIES)
            {
                return new Dictionary<string, DicomDataSetCollection>();
            }

            results = new Dictionary<string, DicomDataSetCollection>();
            foreach (DicomDataSet d in ds)
            {
                string uid;
                if (level == QueryLevel.STUDY)
                    uid = d.StudyUID;
                else
                    uid = d.SeriesUID;

                if (results.ContainsKey(uid))
                    results[uid].Add(d);
                else
                {
                    DicomDataSetCollection newDS = new DicomDataSetCollection
                    {
                        d
                    };
                    results.Add(uid, newDS);
                }
            }
            return results;
        }

        #endregion KOS

		#region JSON

		/// <summary>
		/// Writes the collection to a JSON stream.
		/// </summary>
		/// <param name="Stream">Output stream geing written to.</param>
		/// <param name="Options">Options used to read and parse DICOM tags.</param>
		public void WriteJson(Stream Stream, ParseOptions Options = ParseOptions.ParseThrow)
		{
			// A registry setting greater than zero selects the streaming writer instead of the
			// default one. With the default value of 0, the non-streaming serializer is used.
			if (DicomGlobal.GetRegWord("WriteJsonInlineBinaryManually", 0) > 0)
				DicomJsonSerializer.WriteCollectionJsonStreaming(Stream, this, Options);
			else
			{
				DicomJsonSerializer.WriteCollectionJson(Stream, this, Options);
			}

		}

		/// <summary>
		/// Reads a JSON stream into the collection.
		/// </summary>
		/// <param name="Stream">Input stream containing the JSON file.</param>
		/// <param name="TransferSyntax">Transfer syntax of the data to be read.  Must be formatted with DICOM brackets.</param>
		public void ReadJson(Stream Stream, string TransferSyntax = null)
		{
			DicomJsonSerializer.ReadCollectionJson(Stream, this, TransferSyntax);
		}
		#endregion


	}
}
