using System;
using System.Collections.Generic;
using WelroVo.Enums;

namespace WelroVo {
  /// <summary>
  ///  This class implements a collection of DicomDataSets. This is useful when using the network commands 
  ///  which normally have several datasets as the input.
  /// </summary>
  public class DicomDataSetCollection: SortableCollection<DicomDataSet>, System.Collections.ICollection, System.Collections.IEnumerable, System.ICloneable, IDisposable {

    object m_Tag;
    public object Tag {
      get {
        return m_Tag;
      }
      set {
        m_Tag = value;
      }
    }

    public object SyncRoot { get {return this;} }

    /// <summary> Returns a list of unique SOP Class IDs in this collection </summary>
    public string[] SopUIDList {
      get {
        List<string> List = new List<string>();
        // Order of first appearance is kept, and each SOP class is listed once even if many
        // datasets share it.
        foreach (DicomDataSet DS in this )
          if ( ! List.Contains( DS.SOPClass ) )
            List.Add( DS.SOPClass );
        return List.ToArray();
      }
    }

    internal Dictionary<DicomDataSet, long> positionByDataSet = new Dictionary<DicomDataSet, long>();
    internal Dictionary<long, DicomDataSet> dataSetByPosition = new Dictionary<long, DicomDataSet>();

    public DicomDataSetCollection() : base() { }

    /// <summary>  This constructor takes a <see cref="DicomImageCollection" /> such that that a data set can be obtained from the image collection. </summary>
    public DicomDataSetCollection( DicomImageCollection images ) {
      foreach ( DicomImage im in images )
        this.Add( im.DataSet );
    }

    public virtual object Clone( bool Deep ) {
      DicomDataSetCollection Result;
      lock ( SyncRoot ) {
        if ( ! Deep ) {
          // A shallow clone has its own item list and lookup dictionaries, but refers to the same
          // data sets as this collection.
          Result = new DicomDataSetCollection();
          Result.Tag = this.Tag;
          foreach ( DicomDataSet DS in this )
            Result.Add( DS );
          Result.positionByDataSet = new Dictionary<DicomDataSet, long>( this.positionByDataSet );
          Result.dataSetByPosition = new Dictionary<long, DicomDataSet>( this.dataSetByPosition );
        } else {
          Result = new DicomDataSetCollection();
          // A deep clone builds a new collection and clones each dataset, so changes to the copy
          // do not reach the originals.
          foreach ( DicomDataSet DS in this )
            Result.Add( DS.Clone( Deep ) as DicomDataSet );
        }
      }
      return Result;
    }

    public virtual object Clone() { return this.Clone( false ); }


    /// <summary> This method gets the dataset with the matching SOP instance uid </summary>
    public DicomDataSet this[string InstanceUID] {
      get {
        // Returns the first match in collection order, or null when no dataset has that instance
        // UID.
        foreach ( DicomDataSet DS in this )
          if ( DS.InstanceUID == InstanceUID )
            return DS;
        return null;
      }
    }

    /// <summary> This method removes the dataset with the matching SOP instance uid </summary>
    public void Remove( string InstanceUID ) {
      // Only the first dataset with a matching instance UID is removed; returning straight away
      // also avoids changing the collection while it is being enumerated.
      foreach ( DicomDataSet DS in this )
        if ( DS.InstanceUID == InstanceUID ) {
          base.Remove( DS );
          return;
        }
    }

    /// <summary> This method sends the data sets in this collection to the specified network node and port using the two AE titles. It returns an
    /// array of integers from the status command of cstore. </summary>
    public int[] Send( string Node, int Port, string CallingAE, string CalledAE ) {
      int[] Result = null;
      using ( DicomAssociation A = new DicomAssociation() ) {
        // One presentation context is requested per distinct SOP class, so each dataset can be
        // sent under a context matching its class.
        for ( int I = 0; I < SopUIDList.Length; I++ )
          A.RequestedContexts.Add( SopUIDList[I] );        
        A.Open( Node, Port, CallingAE, CalledAE );
        A.SendInstances( this );
        // One status is returned per command reply received, in the order the replies arrive, so
        // the array length matches the number of replies rather than necessarily the number of
        // datasets.
        Result = new int[A.ReturnedCommands.Count];
        for ( int Index = 0; Index < Result.Length; Index++ )
          Result[Index] = A.ReturnedCommands[Index].Status;
        A.Close();
      }
      return Result;
    }

    protected override void InsertItem( int index, DicomDataSet item ) {
      // Insert, remove and replace all lock on the collection itself, the same object exposed as
      // SyncRoot.
      lock ( SyncRoot ) { base.InsertItem( index, item ); }
    }
    protected override void RemoveItem( int index ) {
      lock ( SyncRoot ) { base.RemoveItem( index ); }
    }
    protected override void SetItem( int index, DicomDataSet item ) {
      lock ( SyncRoot ) { base.SetItem( index, item ); }
    }

    /// <summary> This method generates an empty dataset and adds it to the collection</summary>
    public DicomDataSet AddNew() {
      DicomDataSet DS = new DicomDataSet();
      Add( DS );
      return DS;
    }

    /// <summary> This method reads the named file into a DataSet and adds it to the collection</summary>
    public DicomDataSet Read( string FileName ) {
      DicomDataSet DS = new DicomDataSet( FileName );
      Add( DS );
      return DS;
    }
    /// <summary> This method reads the encrypted named file into a DataSet and adds it to the collection</summary>
    public DicomDataSet ReadEncrypted( string FileName, string Password ) {
      DicomDataSet DS = new DicomDataSet( FileName, Password );
      Add( DS );
      return DS;
    }
    /// <summary> This method reads the pixel data in the byte array into a DataSet and adds it to the collection</summary>
    public DicomDataSet Read( byte[] Array ) {
      DicomDataSet DS = new DicomDataSet( Array );
      Add( DS );
      return DS;
    }
    /// <summary> This method reads the encrypted pixel data in the byte array into a DataSet and adds it to the collection</summary>
    public DicomDataSet ReadEncrypted( byte[] Array, string Password ) {
      DicomDataSet DS = new DicomDataSet( Array, Password );
      Add( DS );
      return DS;
    }
    /// <summary> This method reads the named files into a DataSetCollection and adds it to this collection</summary>
    public DicomDataSetCollection Read( string[] FileNames ) {
      // The files are read into a separate collection first, so the caller gets back just the
      // newly read datasets while this collection also gains them.
      DicomDataSetCollection Result = new DicomDataSetCollection();
      foreach ( string FileName in FileNames )
        Result.Read( FileName );
      // If any file fails to read, the exception leaves this collection unchanged, because nothing
      // is added until every file has been read.
      Add( Result );
      return Result;
    }
    /// <summary> This method reads the encrypted named files into a DataSetCollection and adds it to this collection</summary>
    public DicomDataSetCollection ReadEncrypted( string[] FileNames, string Password ) {
      DicomDataSetCollection Result = new DicomDataSetCollection();
      foreach ( string FileName in FileNames )
        Result.ReadEncrypted( FileName, Password );
      Add( Result );
      return Result;
    }
    /// <summary> This method reads the stream into a DataSet and adds it to the collection</summary>
    public DicomDataSet Read( System.IO.Stream Stream ) {
      DicomDataSet DS = new DicomDataSet( Stream );
      Add( DS );
      return DS;
    }
    /// <summary> This method reads the encrypted stream into a DataSet and adds it to the collection</summary>
    public DicomDataSet ReadEncrypted( System.IO.Stream Stream, string Password ) {
      DicomDataSet DS = new DicomDataSet( Stream, Password );
      Add( DS );
      return DS;
    }
    /// <summary> This method adds the datasets in the collection argument into this collection</summary>
    public void Add( DicomDataSetCollection value ) {
      foreach ( DicomDataSet DS in value )
        Add( DS );
    }
    /// <summary> This method does nothing! </summary>
    public void Dispose() { }

    /// <summary> This method builds a Key Object document from this DicomDataSetCollection. </summary>
    /// <param name="RetrieveLocationUID"> This is a string containing the retrieve location UID for the image set. </param>
    /// <param name="RetrieveAET"> This is a string containing the location for retrieving these images. </param>
    /// <returns> This method returns a DicomDataSet object containing the key object. </returns>
    public DicomDataSet MakeKOS( string RetrieveLocationUID, string RetrieveAET ) {
      // An empty collection yields null rather than a manifest, so callers must check the result
      // before using it.
      if ( this.Count == 0 )
        return null;
      DicomDataSet KOS = new DicomDataSet();
      // Patient, study and referring details below are all copied from this first dataset only.
      DicomDataSet DS0 = this[0];
      // Validation is switched off so that empty or null values copied from the source dataset can
      // be added without rejection.
      KOS.ValidationTypes = Enums.ValidationTypes.None;
      KOS.SOPClass = "1.2.840.10008.5.1.4.1.1.88.59";
      // The manifest takes its study from the first dataset, so that dataset must carry a Study
      // Instance UID; other datasets may belong to different studies and still appear in the
      // evidence sequence.
      if ( string.IsNullOrEmpty( DS0.StudyUID ) )
        throw new DicomException( 999, new Exception( "Study Instance UID cannot be null" ) );
      KOS.StudyUID = DS0.StudyUID;
      // The manifest is placed in a freshly generated series and given its own instance UID, so
      // each call produces a new, distinct object.
      KOS.SeriesUID = DicomGlobal.NewUID();
      KOS.InstanceUID = DicomGlobal.NewUID();
      KOS.Add( Keyword.PatientName, DS0[Keyword.PatientName].Value );
      KOS.Add( Keyword.PatientID, DS0[Keyword.PatientID].Value );
      KOS.Add( Keyword.PatientBirthDate, DS0[Keyword.PatientBirthDate].Value );
      KOS.Add( Keyword.PatientSex, DS0[Keyword.PatientSex].Value );
      KOS.Add( Keyword.SpecificCharacterSet, "ISO_IR 100" );
      KOS.Add( Keyword.InstanceCreationDate, DateTime.Now );
      KOS.Add( Keyword.InstanceCreationTime, DateTime.Now );
      KOS.Add( Keyword.InstitutionName, null );
      KOS.Add( Keyword.StationName, "" );
      KOS.Add( Keyword.SeriesDescription, DS0.SeriesDescription );
      KOS.Add( Keyword.ManufacturerModelName, "" );
      KOS.Add( Keyword.StudyDate, DS0[Keyword.StudyDate].Value );
      KOS.Add( Keyword.StudyTime, DS0[Keyword.StudyTime].Value );
      KOS.Add( Keyword.AccessionNumber, DS0[Keyword.AccessionNumber].Value );
      KOS.Add( Keyword.StudyDescription, DS0[Keyword.StudyDescription].Value );
      string[] RetrieveAETs = new string[] { RetrieveAET };
      KOS.Add( Keyword.ReferringPhysicianName, DS0[Keyword.ReferringPhysicianName].Value );
      KOS.Add( Keyword.StudyID, DS0[Keyword.StudyID].Value );
      KOS.Add( Keyword.Manufacturer, "" );
      KOS.Add( Keyword.ValueType, "CONTAINER" );
      KOS.Add( Keyword.ContinuityOfContent, "SEPARATE" );
      DicomDataSetCollection Concept = new DicomDataSetCollection();
      DicomDataSet Item = Concept.AddNew();
      Item.Add( Keyword.CodeValue, "113030" );
      Item.Add( Keyword.CodingSchemeDesignator, "DCM" );
      Item.Add( Keyword.CodeMeaning, "Manifest" );
      KOS.Add( Keyword.ConceptNameCodeSequence, Concept );
      KOS.Add( Keyword.InstanceNumber, 1 );
      KOS.Add( Keyword.SeriesNumber, 1 );
      KOS.Add( Keyword.ContentDate, DateTime.Now.Date );
      KOS.Add( Keyword.ContentTime, DateTime.Now.Date );
      // Datasets are grouped first by study and then, inside MakeKOSSeries, by series, giving one
      // evidence item per study that lists each of its series and instances. With datasets from
      // two studies holding three series in all, the sequence has two items containing three
      // series entries.
      Dictionary<string, DicomDataSetCollection> Hierarchy = this.MakeHierarchyList( this, QueryLevel.STUDY );
      DicomDataSetCollection SeriesList = new DicomDataSetCollection();
      foreach ( KeyValuePair<string, DicomDataSetCollection> Item0 in Hierarchy )
        SeriesList.Add( this.MakeKOSSeries( RetrieveLocationUID, RetrieveAETs, Item0.Value ) );
      KOS.Add( Keyword.CurrentRequestedProcedureEvidenceSequence, SeriesList );
      DicomDataSetCollection Content = new DicomDataSetCollection();
      // Every dataset gets its own content item, in collection order, so a duplicate instance
      // appears twice here while the evidence sequence also lists it twice within its series.
      foreach ( DicomDataSet DS in this ) {
        DicomDataSet Child = Content.AddNew();
        Child.Add( Keyword.RelationshipType, "CONTAINS" );
        Child.Add( Keyword.ValueType, "IMAGE" );
        DicomDataSetCollection ReferencedOne = new DicomDataSetCollection();
        DicomDataSet Referenced = ReferencedOne.AddNew();
        Referenced.Add( Keyword.ReferencedSOPClassUID, DS.SOPClass );
        Referenced.Add( Keyword.ReferencedSOPInstanceUID, DS.InstanceUID );
        Child.Add( Keyword.ReferencedSOPSequence, ReferencedOne );
      }
      KOS.Add( Keyword.ContentSequence, Content );
      KOS.Add( Keyword.Modality, "KO" );
      KOS.Add( Keyword.ReferencedPerformedProcedureStepSequence, DS0[Keyword.ReferencedPerformedProcedureStepSequence].Value );
      KOS.Add( Keyword.SeriesDate, DateTime.Now.Date );
      KOS.Add( Keyword.SeriesTime, DateTime.Now.Date );
      return KOS;
    }

    private DicomDataSet MakeKOSSeries( string RetrieveLocationUID, string[] RetrieveAET, DicomDataSetCollection DataSets ) {
      DicomDataSet Result = new DicomDataSet();
      Result.ValidationTypes = Enums.ValidationTypes.None;
      // Every dataset passed here shares one study UID because MakeHierarchyList grouped them by
      // study, so the first one stands for the group; the group is never empty since a key is only
      // created when a dataset is added.
      Result.StudyUID = DataSets[0].StudyUID;
      DicomDataSetCollection SeriesSequence = new DicomDataSetCollection();
      foreach ( var Series in this.MakeHierarchyList( DataSets, QueryLevel.SERIES ) ) {
        DicomDataSet Item0 = SeriesSequence.AddNew();
        Item0.ValidationTypes = Enums.ValidationTypes.None;
        Item0.SeriesUID = Series.Key;
        Item0.Add( Keyword.RetrieveAETitle, RetrieveAET );
        // The value representation is given explicitly for the retrieve location UID.
        Item0.Add( Keyword.RetrieveLocationUID, "UI", RetrieveLocationUID );
        DicomDataSetCollection SOPSequence = new DicomDataSetCollection();
        foreach ( DicomDataSet DS in Series.Value ) {
          DicomDataSet Child = SOPSequence.AddNew();
          Child.ValidationTypes = Enums.ValidationTypes.None;
          Child.Add( Keyword.ReferencedSOPClassUID, DS.SOPClass );
          Child.Add( Keyword.ReferencedSOPInstanceUID, DS.InstanceUID );
        }
        Item0.Add( Keyword.ReferencedSOPSequence, SOPSequence );
      }
      Result.Add( Keyword.ReferencedSeriesSequence, SeriesSequence );
      return Result;
    }

    private Dictionary<string, DicomDataSetCollection> MakeHierarchyList( DicomDataSetCollection DataSets, QueryLevel Level ) {
      Dictionary<string, DicomDataSetCollection> Result = null;
      // Only study and series levels are supported; any other level returns null.
      if ( Level != QueryLevel.SERIES && Level != QueryLevel.STUDY )
        return null;
      Result = new Dictionary<string, DicomDataSetCollection>();
      foreach ( DicomDataSet DS in DataSets ) {
        string UID;
        if ( Level == QueryLevel.STUDY )
          UID = DS.StudyUID;
        else 
          UID = DS.SeriesUID;
        // A dataset with a null UID would make the dictionary throw, so grouping relies on every
        // dataset having the UID for the chosen level.
        if ( Result.ContainsKey( UID ) )
          Result[UID].Add( DS );
        else {
            DicomDataSetCollection Item0 = new DicomDataSetCollection();
          Item0.Add( DS );
          Result.Add( UID, Item0 );
        }
      }
      return Result;
    }
  }
}
