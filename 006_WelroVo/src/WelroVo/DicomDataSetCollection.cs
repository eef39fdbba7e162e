using WelroVo.Enums;
using WelroVo.Mint;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace WelroVo
{
  /// <summary>
  /// This class contains a collection of DICOM data sets.
  /// It is derived from the Collection type.
  /// </summary>
  /// <seealso href="http://msdn.microsoft.com/en-us/library/ms132395.aspx">
  /// http://msdn.microsoft.com/en-us/library/ms132395.aspx
  /// </seealso>
	public class DicomDataSetCollection : Collection<DicomDataSet>, ICollection, ICloneable, IDisposable
	{
    #region Filter methods

    internal Dictionary<DicomDataSet, long> offsetByDataSet = new Dictionary<DicomDataSet, long>();
    internal Dictionary<long, DicomDataSet> dataSetByOffset = new Dictionary<long, DicomDataSet>();

    #endregion

    /// <summary>
    /// This constructor returns an empty DicomDataSetCollection.
    /// Datasets can be added directly to the Collection by using
    /// the Add method.
    /// </summary>
    public DicomDataSetCollection() { }

    /// <summary>
    /// This constructor returns a collection holding the data sets of the
    /// given images.
    /// </summary>
    /// <param name="images">images whose data sets are added</param>
    public DicomDataSetCollection(IEnumerable<DicomImage> images)
    {
      // Each image contributes its own DataSet object rather than a copy.
      foreach (DicomImage image in images)
        this.Add(image.DataSet);
    }

    private object tag;
    /// <summary>
    /// This property returns or sets a user defined object that can be used to tag
    /// a collection.
    /// </summary>
    public object Tag { get { return tag; } set { tag = value; } }

    /// <summary>
    /// This property returns a list of SOP Classes represented in a collection
    /// </summary>
    public string[] SopUIDList
    {
      get
      {
        // Distinct SOP classes are kept in first-seen order, and each item is checked with a
        // linear search through the list.
        List<string> list = new List<string>();
        foreach (var dataset in this)
          if (!list.Contains(dataset.SOPClass))
            list.Add(dataset.SOPClass);
        return list.ToArray();
      }
    }

    /// <summary>
    /// This property returns a DicomDataSet from the collection with a specified
    /// InstanceUID, or it returns null if the InstanceUID is not in the collection.
    /// </summary>
    /// <param name="InstanceUID">string, UID value</param>
    /// <returns>DicomDataSet object, requested data set</returns>
    public DicomDataSet this[string InstanceUID]
    {
      get
      {
        // This is a linear search that returns the first data set whose InstanceUID matches, so
        // when duplicates exist the later ones are not reachable through this indexer.
        foreach (DicomDataSet dataset in this)
          if (dataset.InstanceUID == InstanceUID)
            return dataset;
        return null;
      }
    }

    /// <summary>
    /// This method creates a shallow copy of the DicomDataSetCollection object, by
    /// calling Clone( false )
    /// </summary>
    /// <returns>object, shallow copy of the collection</returns>
    public virtual object Clone() { return this.Clone(false); }

    #region Member methods

    /// <summary>
    /// This property returns the collection object. This property should be used
    /// by all client code to obtain a reference that should be lock()'ed whenever
    /// using the collection object.
    /// </summary>
    public object SyncRoot
    {
      // The collection itself is the lock object, so code outside this class that locks the
      // collection shares one lock with the overrides below.
      get { return (object)this; }
    }

    /// <summary>
    /// This method content to conform to IDisposable.  This method doesn't do
    /// anything currently, so there is no need to call it.
    /// </summary>
    public void Dispose()
		{
    }

    /// <summary>
    /// This method creates a deep/shallow copy of the DicomDataSetCollection object.
    /// In a deep copy the data sets are also copies copies, not the same object references.
    /// </summary>
    /// <param name="Deep">bool, if true cloned collection is deep</param>
    /// <returns>object, copy of the datasets</returns>
    public virtual object Clone(bool Deep)
    {
      // The clone is made under the same lock that guards inserts, removals and replacements, so
      // items do not change while it runs.
      lock (SyncRoot)
			{
        object result;
				if (Deep)
				{
          DicomDataSetCollection destination = new DicomDataSetCollection();
          IEnumerator<DicomDataSet> enumerator = this.GetEnumerator();
          try
          {
            while (enumerator.MoveNext())
            {
              DicomDataSet current = enumerator.Current;
              // A deep clone gives a new collection with its own copies, so its offset
              // dictionaries start empty.
              destination.Add(current.Clone(Deep) as DicomDataSet);
            }
            result = destination;
            return result;
          }
          finally
          {
            enumerator.Dispose();
          }
        }
        // The shallow copy has its own item list and offset dictionaries, but shares the data
        // sets and Tag with this collection.
        DicomDataSetCollection copy = new DicomDataSetCollection();
        copy.Tag = this.Tag;
        foreach (DicomDataSet item in this)
          copy.Add(item);
        copy.offsetByDataSet = new Dictionary<DicomDataSet, long>(this.offsetByDataSet);
        copy.dataSetByOffset = new Dictionary<long, DicomDataSet>(this.dataSetByOffset);
        result = copy;
        return result;
      }
    }

    /// <summary>
    /// This method removes the DicomDataSet out of the collection that has
    /// the specified InstnceUID. If the InstanceUID is not found in the
    /// collection, nothing is removed.
    /// </summary>
    /// <param name="InstanceUID">string, UID value of dataset to remove</param>
    public void Remove(string InstanceUID)
    {
      // Only the first match is removed, and returning at once avoids continuing the enumeration
      // after the collection has changed.
      foreach (DicomDataSet dataset in this)
        if (dataset.InstanceUID == InstanceUID)
        {
          base.Remove(dataset);
          return;
        }
    }

    /// <summary>
    /// This method sends the images in the collection to the specified
    /// SCP. All instances are sent over a single association.
    /// </summary>
    /// <param name="Node">string, network address of SCP</param>
    /// <param name="Port">integer, network port of SCP</param>
    /// <param name="CallingAE">string, AET of SCU sending data</param>
    /// <param name="CalledAE">string, AET of SCP receiving data</param>
    /// <returns>integer array, storage status of the data sets</returns>
    public int[] Send(string Node, int Port, string CallingAE, string CalledAE)
    {
      int[] result = null;
      using (DicomAssociation Scu = new DicomAssociation())
			{
        // The property builds a new array on every access, so this loop rebuilds the SOP class
        // list on each pass; one context is requested per distinct SOP class.
        for (int i = 0; i < SopUIDList.Length; i++)
          Scu.RequestedContexts.Add(SopUIDList[i]);
        Scu.Open(Node, Port, CallingAE, CalledAE);
        Scu.SendInstances(this);
        // The result length follows the commands the association returned, not the number of data
        // sets, so the two counts need not match.
        result = new int[Scu.ReturnedCommands.Count];
        for (int i = 0; i < Scu.ReturnedCommands.Count; i++)
          result[i] = Scu.ReturnedCommands[i].Status;
      }
      return result;
    }

    #endregion
    #region Collection overrides

    /// <summary>
    /// This method overrides the base Collection class, by locking the
    /// collection property before calling the base method.
    /// </summary>
    /// <param name="index">integer, index of the insertion</param>
    /// <param name="item">DicomDataSet, object to insert</param>
		protected override void InsertItem(int index, DicomDataSet item)
		{
			// Every add, including Add(IEnumerable) and the Read methods, goes through here, so
			// each single insert is locked, but a multi-item add is not atomic as a whole.
			lock (SyncRoot)
			{
				base.InsertItem(index, item);
			}
    }

    /// <summary>
    /// This method overrides the base Collection class, by locking the
    /// collection property before calling the base method.
    /// </summary>
    /// <param name="index">integer, index of item to remove</param>
		protected override void RemoveItem(int index)
		{
			lock (SyncRoot)
			{
				base.RemoveItem(index);
			}
    }

    /// <summary>
    /// This method overrides the base Collection class, by locking the
    /// collection property before calling the base method.
    /// </summary>
    /// <param name="index">integer, index of item to modify</param>
    /// <param name="item">DicomDataSet, new item</param>
		protected override void SetItem(int index, DicomDataSet item)
		{
			lock (SyncRoot)
			{
				base.SetItem(index, item);
			}
    }

    #endregion

    /// <summary>
    /// This method reads a data set from a file, adds it to the collection
    /// and returns it.
    /// </summary>
    /// <param name="FileName">string, file name of a DICOM file</param>
    /// <returns>DicomDataSet read</returns>
    public DicomDataSet Read(string FileName)
    {
      DicomDataSet temp;

      temp = new DicomDataSet(FileName);
      Add(temp);
      return temp;
    }

    /// <summary>
    /// This method reads a data set from a byte array, adds it to the collection
    /// and returns it.
    /// </summary>
    /// <param name="Array">byte array, in memory data set</param>
    /// <returns>DicomDataSet read</returns>
    public DicomDataSet Read(byte[] Array)
    {
      DicomDataSet temp;

      temp = new DicomDataSet(Array);
      Add(temp);
      return temp;
    }

    /// <summary>
    /// This method reads each of the given files, adds the data sets to the
    /// collection and returns them as a new collection.
    /// </summary>
    /// <param name="FileNames">collection of strings</param>
    /// <returns>collection of the data sets read</returns>
    public DicomDataSetCollection Read(IEnumerable<string> FileNames)
    {
      DicomDataSetCollection result = new DicomDataSetCollection();
      foreach (string file in FileNames)
      {
        // Each file is read into the new collection, and then the whole result is added here as
        // well, so both collections hold the same data set objects and a file that fails to read
        // stops the loop before anything is added to this collection.
        result.Read(file);
      }
      Add(result);
      return result;
    }

    /// <summary>
    /// This method reads a data set from a stream, adds it to the collection
    /// and returns it.
    /// </summary>
    /// <param name="Stream">Stream, any stream object</param>
    /// <returns>DicomDataSet read</returns>
    public DicomDataSet Read(Stream Stream)
    {
      DicomDataSet temp;

      temp = new DicomDataSet(Stream);
      Add(temp);
      return temp;
    }

    /// <summary>
    /// This method adds the contents of an IEnumerable other collections to this collection
    /// </summary>
    /// <param name="value"></param>
    public void Add(IEnumerable<DicomDataSet> value)
    {
      // base.Add goes through InsertItem, so each data set is locked and appended in turn.
      foreach (DicomDataSet d in value)
        base.Add(d);
    }

    #region MAKE KOS methods

    /// <summary>
    /// This method makes a Key Object Selection Document with the current contents of this
    /// collection.  Since new data sets are made and not copies, if you add, remove or modify
    /// the datasets you must make a new object selection document to reflect those changes.
    /// The retrieve location UID and AE are needed for the references in the document.
    /// </summary>
    /// <param name="RetrieveLocationUID">string, UID of the server where data can be located</param>
    /// <param name="RetrieveAET">string, retrieve AET</param>
    /// <returns>the manifest, or null if the collection is empty</returns>
    public DicomDataSet MakeKOS(string RetrieveLocationUID, string RetrieveAET)
    {
      DicomDataSet temp;
      DicomDataSet manifest;
      string[] retrieveAETs;
      DicomDataSetCollection procedure;
      DicomDataSetCollection manSeriesSeq;

      // An empty collection yields null rather than an exception, but a first data set with no
      // StudyUID throws, because every reference in the document is keyed by study.
      if (Count == 0)
        return null;

      manifest = new DicomDataSet();
      // The first data set supplies all patient and study attributes, so data sets from other
      // patients or studies are still referenced but do not affect these header values.
      temp = this[0];
      manifest.ValidationTypes = ValidationTypes.None;
      manifest.SOPClass = "1.2.840.10008.5.1.4.1.1.88.59";

      if (String.IsNullOrEmpty(temp.StudyUID))
        throw new DicomException(DicomExceptionType.NoImagesInCollection);

      manifest.StudyUID = this[0].StudyUID;
      manifest.SeriesUID = DicomGlobal.NewUID();
      manifest.InstanceUID = DicomGlobal.NewUID();
      // Each value is copied from the first data set's element as it stands, so an absent or empty
      // element carries over unchanged.
      manifest.Add(Keyword.PatientName, this[0][Keyword.PatientName].Value);
      manifest.Add(Keyword.PatientID, this[0][Keyword.PatientID].Value);
      manifest.Add(Keyword.PatientBirthDate, this[0][Keyword.PatientBirthDate].Value);
      manifest.Add(Keyword.PatientSex, this[0][Keyword.PatientSex].Value);
      manifest.Add(Keyword.SpecificCharacterSet, "ISO_IR 100");
      manifest.Add(Keyword.InstanceCreationDate, DateTime.Now);
      manifest.Add(Keyword.InstanceCreationTime, DateTime.Now);
      manifest.Add(Keyword.InstitutionName, null);
      manifest.Add(Keyword.StationName, "");
      manifest.Add(Keyword.SeriesDescription, this[0].SeriesDescription);
      manifest.Add(Keyword.ManufacturerModelName, "");
      manifest.Add(Keyword.StudyDate, this[0][Keyword.StudyDate].Value);
      manifest.Add(Keyword.StudyTime, this[0][Keyword.StudyTime].Value);
      manifest.Add(Keyword.AccessionNumber, this[0][Keyword.AccessionNumber].Value);
      manifest.Add(Keyword.StudyDescription, this[0][Keyword.StudyDescription].Value);
      retrieveAETs = new string[] { RetrieveAET };
      manifest.Add(Keyword.ReferringPhysicianName, this[0][Keyword.ReferringPhysicianName].Value);
      manifest.Add(Keyword.StudyID, this[0][Keyword.StudyID].Value);
      manifest.Add(Keyword.Manufacturer, "");
      manifest.Add(Keyword.ValueType, "CONTAINER");
      manifest.Add(Keyword.ContinuityOfContent, "SEPARATE");
      var conceptNameCodeSeq = new DicomDataSetCollection();
      var conceptNameCodeSeqItem = new DicomDataSet();
      conceptNameCodeSeqItem.Add(Keyword.CodeValue, "113030");
      conceptNameCodeSeqItem.Add(Keyword.CodingSchemeDesignator, "DCM");
      conceptNameCodeSeqItem.Add(Keyword.CodeMeaning, "Manifest");
      // The sequence is attached before its item is added, so the document sees the item through
      // the attached collection.
      manifest.Add(Keyword.ConceptNameCodeSequence, conceptNameCodeSeq);
      conceptNameCodeSeq.Add(conceptNameCodeSeqItem);
      manifest.Add(Keyword.InstanceNumber, 1);
      manifest.Add(Keyword.SeriesNumber, 1);
      manifest.Add(Keyword.ContentDate, DateTime.Now.Date);
      manifest.Add(Keyword.ContentTime, DateTime.Now.Date);

      // The evidence sequence is built as study, then series, then instance, so a collection
      // spanning several studies gets one evidence item per distinct StudyUID.
      var group = MakeReferences(this, QueryLevel.STUDY);

      procedure = new DicomDataSetCollection();

      foreach (var study in group)
        procedure.Add(MakeRefStudy(RetrieveLocationUID, retrieveAETs, study.Value));

      manifest.Add(Keyword.CurrentRequestedProcedureEvidenceSequence, procedure);

      manSeriesSeq = new DicomDataSetCollection();

      // The content sequence gets one CONTAINS/IMAGE item per data set, in collection order, and
      // each holds a single SOP reference. For example, three images give three content items.
      foreach (DicomDataSet sSeries in this)
      {
        DicomDataSet manSeriesRef;
        DicomDataSetCollection manSOPSeq;
        DicomDataSet manSopRef;

        manSeriesRef = new DicomDataSet();
        manSeriesRef.Add(Keyword.RelationshipType, "CONTAINS");
        manSeriesRef.Add(Keyword.ValueType, "IMAGE");
        manSeriesSeq.Add(manSeriesRef);

        manSOPSeq = new DicomDataSetCollection();
        manSopRef = new DicomDataSet();
        manSopRef.Add(Keyword.ReferencedSOPClassUID, sSeries.SOPClass);
        manSopRef.Add(Keyword.ReferencedSOPInstanceUID, sSeries.InstanceUID);
        // The SOP sequence is attached while still empty and filled afterwards, so the reference
        // is added through the attached collection.
        manSeriesRef.Add(Keyword.ReferencedSOPSequence, manSOPSeq);


        manSOPSeq.Add(manSopRef);
      }
      manifest.Add(Keyword.ContentSequence, manSeriesSeq);
      manifest.Add(Keyword.Modality, "KO");
      // This is copied from the first data set only.
      manifest.Add(Keyword.ReferencedPerformedProcedureStepSequence, temp[Keyword.ReferencedPerformedProcedureStepSequence].Value);
      manifest.Add(Keyword.SeriesDate, DateTime.Now.Date);
      manifest.Add(Keyword.SeriesTime, DateTime.Now.Date);

      return manifest;
    }

    /// <summary>
    /// StudySearch always holds at least one data set here, because MakeReferences creates each
    /// group with its first member, so indexing element 0 is in range.
    /// </summary>
    private DicomDataSet MakeRefStudy(string LocationUID, string[] AETitle, DicomDataSetCollection StudySearch)
    {
      DicomDataSet result;
      DicomDataSetCollection serSearch;

      result = new DicomDataSet();
      result.ValidationTypes = ValidationTypes.None;
      result.StudyUID = StudySearch[0].StudyUID;
      serSearch = new DicomDataSetCollection();

      // Series are grouped within this study only, so the same SeriesUID appearing in two studies
      // gives a separate entry under each.
      var group = MakeReferences(StudySearch, QueryLevel.SERIES);

      foreach (var series in group)
      {
        DicomDataSet temp;
        DicomDataSetCollection instanceSearch;

        temp = new DicomDataSet();
        temp.ValidationTypes = ValidationTypes.None;
        temp.SeriesUID = series.Key;
        // Every series item carries the same retrieve AE titles and location UID passed into
        // MakeKOS.
        temp.Add(Keyword.RetrieveAETitle, AETitle);
        temp.Add(Keyword.RetrieveLocationUID, "UI", LocationUID);

        instanceSearch = new DicomDataSetCollection();
        foreach (var instance in series.Value)
        {
          DicomDataSet secTemp;

          secTemp = new DicomDataSet();
          secTemp.ValidationTypes = ValidationTypes.None;
          secTemp.Add(Keyword.ReferencedSOPClassUID, instance.SOPClass);
          secTemp.Add(Keyword.ReferencedSOPInstanceUID, instance.InstanceUID);
          instanceSearch.Add(secTemp);
        }
        temp.Add(Keyword.ReferencedSOPSequence, instanceSearch);

        serSearch.Add(temp);
      }

      result.Add(Keyword.ReferencedSeriesSequence, serSearch);
      return result;
    }

    /// <summary>
    /// Groups data sets by StudyUID or SeriesUID and keeps the collection order within each group.
    /// Any level other than STUDY or SERIES returns null, so callers must pass one of those two.
    /// </summary>
    private Dictionary<string, DicomDataSetCollection> MakeReferences(DicomDataSetCollection from, QueryLevel level)
    {
      Dictionary<string, DicomDataSetCollection> returnValue = null;

      if (level != QueryLevel.STUDY && level != QueryLevel.SERIES)
        return null;

      returnValue = new Dictionary<string, DicomDataSetCollection>();
      foreach (var instance in from)
      {
        string key;
        if (level == QueryLevel.STUDY)
          key = instance.StudyUID;
        else
          key = instance.SeriesUID;

        // Data sets with equal keys share a group, and a null key would make the dictionary throw.
        if (returnValue.ContainsKey(key))
          returnValue[key].Add(instance);
        else
        {
          DicomDataSetCollection temp = new DicomDataSetCollection();
          temp.Add(instance);
          returnValue.Add(key, temp);

        }
      }

      return returnValue;
    }

    #endregion

    #region JSON methods

    /// <summary>
    /// This method writes a JavaScript Object Notation representation of the collection
    /// to the provided stream.
    /// </summary>
    /// <param name="Stream"></param>
    public void WriteJson(Stream Stream)
    {
      DicomJsonStreams.WriteJson(Stream, this);
    }

    /// <summary>
    /// This method reads a JavaScript Object Notation representation of this collection
    /// from the provided stream.
    /// </summary>
    /// <param name="Stream"></param>
    public void ReadJson(Stream Stream)
    {
      // Data sets read from JSON are added to this collection, which is passed in as the target.
      DicomJsonStreams.ReadJson(Stream, this);
    }

    #endregion

    #region MINT methods

    /// <summary>
    /// This method writes the dataset collection as MINT data to the output stream
    /// and returns the resulting bid maps.
    /// </summary>
    /// <param name="MintOutputStream"></param>
    /// <returns>IEnumerable of bid maps</returns>
    public IEnumerable<BidMap> WriteMINT(Stream MintOutputStream)
    {
      // An empty collection throws instead of writing empty metadata.
      if (this.Count == 0)
        throw new DicomException(DicomExceptionType.NoDataSetsInCollection);

      return StudyMetaSerializer.ExportBidMaps(MintOutputStream, this);
    }

    /// <summary>
    /// This method reads data sets from a MINT stream into this collection.
    /// </summary>
    /// <param name="MintInputStream"></param>
    public void ReadMINT(Stream MintInputStream)
    {
      // With no function supplied, binary data that is not held locally cannot be fetched.
      ReadMINT(MintInputStream, null);
    }

    /// <summary>
    /// This method reads data sets from a MINT stream into this collection.
    /// Binary data that is not held locally is obtained through the supplied function.
    /// </summary>
    /// <param name="MintInputStream"></param>
    /// <param name="GetBinaryDataAsStream">user function that returns the binary data if the data is not local</param>
    public void ReadMINT(Stream MintInputStream, Func<string, int, byte[]> GetBinaryDataAsStream)
    {
      // Reading Length needs a seekable stream, so a stream that cannot seek throws from the
      // Length call before the import runs; an empty stream throws NullObject.
      if (MintInputStream == null || MintInputStream.Length == 0)
        throw new DicomException(DicomExceptionType.NullObject);

      StudyMetaSerializer.ImportStudy(MintInputStream, this, GetBinaryDataAsStream);      
    }

    #endregion
  }
}
