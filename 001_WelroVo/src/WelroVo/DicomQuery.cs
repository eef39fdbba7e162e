using System;
using System.Threading;
using System.Collections.Generic;

using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using ValreTix.Security;

namespace WelroVo
{
  /// <summary>
  /// Performs query, get and move operations.
  /// </summary>
  /// <remarks>
  /// <para>DicomQuery is a general purpose query/retrieve interface.</para>
  /// <para>It is used to search for studies, series and images that meet 
  /// certain criteria on a remote Dicom server and to manage the retrieval of
  /// either sets of information or individual objects.</para>
  /// <para>Results or response are returned as collections of DicomDataSet 
  /// objects.</para>
  /// </remarks>
  public class DicomQuery
  {
    /// <summary>
    /// Provides a user defined associated memory for this DicomQuery object.
    /// </summary>
    public object Tag { get; set; }
    /// <summary>
    /// An array of integers with the simple frames to be retrieved.
    /// </summary>
    /// <remarks>The contents of the return result depend on the 
    /// implementation and could be the entire image pixel data set or the 
    /// requested data sets.
    /// </remarks>
    /// <example>
    /// <code>
    /// int[] frameList = new int[3];
    /// <para>frameList[0] = 1;</para>
    /// <para>frameList[1] = 3;</para>
    /// <para>frameList[2] = 6;</para>
    /// this.SimpleFrameList = frameList;
    /// </code>
    /// </example>
    public int[] SimpleFrameList { get; set; }
    public int[] CalculatedFrameList { get; set; }
    public DateTime[] FrameTimes { get; set; }
    public bool NoBulkData { get; set; }

    public DicomQuery()
    {
      ClientSecurity = null;
      FrameTimes = null;
      CalculatedFrameList = null;
      SimpleFrameList = null;
      Tag = null;
      this.TransferSyntaxes = this.InstanceUID = this.Destination = 
        this.Sex = this.DateOfBirth = this.SeriesUID = this.StudyUID = 
        this.PatientID = this.Name = this.Node = this.CalledAE = 
        this.CallingAE = "";
      this.Root = QueryRoot.None;
      this.Level = QueryLevel.NONE;
      this.NoBulkData = false;
      this.Port = 0; 
    }
    internal void ValidateRootLevel()
    {
      // Packs the pair into one number as Root * 256 + Level, so each accepted combination is a
      // single entry in the table below; for example Root 1 with Level 2 gives 258. This holds
      // only while every Level value stays below 256.
      int i = (int)Root * 256 + (int)Level;
      if (System.Array.IndexOf(
          new int[] {
          257, 258, 259, 260, 
          514, 515, 516, 
          2305, 2306, 
          1028, 1029
        }, 
        i) >= 0) return;
      // Any Root/Level pair not in the table is rejected here, before an association is opened.
      throw new DicomException((DicomCodec)null, 5);
    }

    /// <exclude />
    public ITlsClientSecurity ClientSecurity { get; set; }
    /// <summary>
    /// Finds a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <returns>
    /// A set of DicomDataSet objects.
    /// </returns>
    public DicomDataSetCollection Find()
    {
      // Worklist roots are refused by this overload before validation; they can still reach the
      // other Find overload, which skips ValidateRootLevel.
      switch (Root)
      {
        case QueryRoot.GeneralPurposeWorklist:
        case QueryRoot.ModalityWorklist:
          throw new DicomException((DicomCodec)null, 16);
      }
      this.ValidateRootLevel();
      return Find(QueryDataSet());
    }

    [NonSerialized]
    WelroVo.Delegates.ResponseReceivedHandler responseReceivedHandler;
    public event WelroVo.Delegates.ResponseReceivedHandler ResponseReceived
    {
      add
      {
        WelroVo.Delegates.ResponseReceivedHandler h2;
        WelroVo.Delegates.ResponseReceivedHandler h1 = this.responseReceivedHandler;
        // Lock-free subscribe: combine the handler with the current list, then publish it only if
        // no other thread changed the field in the meantime; otherwise retry with the newer value.
        do
        {
          h2 = h1;
          WelroVo.Delegates.ResponseReceivedHandler h3 = (WelroVo.Delegates.ResponseReceivedHandler)
            System.Delegate.Combine(h2, value);
          h1 = System.Threading.Interlocked.CompareExchange<WelroVo.Delegates.ResponseReceivedHandler>(ref responseReceivedHandler, h3, h2);
        } while (h1 != h2);
      }
      remove
      {
        WelroVo.Delegates.ResponseReceivedHandler h2;
        WelroVo.Delegates.ResponseReceivedHandler h1 = this.responseReceivedHandler;
        // Same compare-and-retry loop as add, so concurrent add and remove calls cannot lose each
        // other's changes.
        do
        {
          h2 = h1;
          WelroVo.Delegates.ResponseReceivedHandler h3 = (WelroVo.Delegates.ResponseReceivedHandler)
            System.Delegate.Remove(h2, value);
          h1 = System.Threading.Interlocked.CompareExchange<WelroVo.Delegates.ResponseReceivedHandler>(ref responseReceivedHandler, h3, h2);
        } while (h1 != h2);
      }
    }
    private void OnResponseReceived(
      object sender, WelroVo.EventArguments.ResponseReceivedArgs args)
    {
      // Raised with this DicomQuery as sender rather than the association, so listeners see the
      // object they subscribed to.
      if (responseReceivedHandler != null)
      {
        this.responseReceivedHandler(this, args);
      }
    }
    /// <summary>
    /// Finds a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <param name="Request">The modifications to the Request
    /// may not be effective.</param>
    /// <returns>
    /// A set of DicomDataSet objects.
    /// </returns>
    public DicomDataSetCollection Find(DicomDataSet Request)
    {
      DicomDataSetCollection rv = null;

      // The association is disposed even when Open or the operation throws; in that case
      // CloseAssociation is skipped and nothing is returned.
      using (DicomAssociation da = new DicomAssociation())
      {
        PrepareAssociation(da, DicomOperation.C_FIND);
        da.Find(this.Root, Request);
        this.CloseAssociation(da);
        // Read after Close; this depends on the association keeping its results once it has been
        // closed.
        rv = da.ReturnedIdentifiers;
      }
      return rv;
    }
    private void PrepareAssociation(DicomAssociation association, WelroVo.Enums.DicomOperation operation)
    {
      // The first requested context is the query/retrieve SOP class for this root and operation.
      // The check after Open expects it to be agreed as context 1.
      DicomUid sopClass = DicomUtilities.SelectQueryUid(this.Root, operation, this.NoBulkData);
      association.RequestedContexts.Add(
        DicomUid.ToText(DicomUtilities.NormalizeWorklistUid(sopClass)), this.TransferSyntaxes);

      // C-GET delivers instances on the same association, so every default storage syntax is
      // proposed as well.
      if (operation == DicomOperation.C_GET)
      {
        foreach (string s in AssociationSession.DefaultAbstractSyntaxes())
        {
          DicomUid uid = DicomUid.FromText(s);
          DicomContext context = association.RequestedContexts.Add(
            DicomUid.ToText(uid), this.TransferSyntaxes);
          // For storage classes, the requestor takes the SCP role so it can accept the returned
          // instances. Service classes are left out. A registry value of 0 turns this off; the
          // default is 1, which keeps it on.
          if (DicomGlobal.GetRegWord(
              @"SetReverseRoleForDicomQueryCGET", 1) > 0 &&
            !DicomGlobal.SOPClassGroup(
              SOPClassGroups.Services).Contains(
            DicomUid.ToText(uid)))
          {
            context.RequestorSCPRole = true;
          }
        }
      }

      association.Open(this.Node, this.Port, this.CallingAE, this.CalledAE, this.ClientSecurity);
      // Subscribed only after Open succeeds, so a failed connection leaves no handler attached.
      // The matching unsubscribe is in CloseAssociation.
      association.ResponseReceived += new ResponseReceivedHandler(OnResponseReceived);
      // If the main query context was not accepted, the operation cannot run, so it fails here
      // with the operation and root in the message.
      if (association.AgreedContexts.Exists(1)) return;
      throw new DicomException((DicomCodec)null,
        409, operation.ToString(), this.Root.ToString());
    }
    private void CloseAssociation(DicomAssociation association)
    {
      // A new delegate for the same target and method compares equal, so this removes the handler
      // added in PrepareAssociation.
      association.ResponseReceived -= new ResponseReceivedHandler(OnResponseReceived);
      association.Close();
    }
    /// <summary>
    /// Gets a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <returns>
    /// A set of DicomDataSet objects.
    /// </returns>
    public DicomDataSetCollection Get()
    {
      return Get(RetrieveDataSet());
    }
    /// <summary>
    /// Gets a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <param name="Request">The modifications to the Request
    /// may not be effective.</param>
    /// <returns>
    /// A set of DicomDataSet objects.
    /// </returns>
    public DicomDataSetCollection Get(DicomDataSet Request)
    {
      // Get and Move validate Root and Level even when given a caller-built Request. The
      // Find(DicomDataSet) overload does not.
      this.ValidateRootLevel();
      DicomDataSetCollection rv = null;

      using (DicomAssociation da = new DicomAssociation())
      {
        PrepareAssociation(da, DicomOperation.C_GET);
        da.Get(this.Root, Request, this.NoBulkData);
        CloseAssociation(da);
        rv = da.ReturnedInstances;
      }
      return rv;
    }

    public QueryRoot Root { get; set; }
    public QueryLevel Level { get; set; }
    /// <summary>
    /// Moves a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <returns>
    /// A DicomDataSet object.
    /// </returns>
    public DicomDataSet Move()
    {
      return Move(RetrieveDataSet());
    }
    /// <summary>
    /// Moves a set of data sets using a matching.
    /// </summary>
    /// <remarks>
    /// The function prepares the data set based on the characteristics of the
    /// this DicomQuery object and interacts with a DicomAssociation object to
    /// perform the operation.
    /// </remarks>
    /// <param name="Request">The modifications to the Request
    /// may not be effective.</param>
    /// <returns>
    /// A DicomDataSet object.
    /// </returns>
    public DicomDataSet Move(DicomDataSet Request)
    {
      this.ValidateRootLevel();
      DicomDataSet rv = null;
      using (DicomAssociation da = new DicomAssociation())
      {
        PrepareAssociation(da, DicomOperation.C_MOVE);
        da.Move(this.Root, this.Destination, Request);
        CloseAssociation(da);
        // Move returns only the last command response, not the moved instances; those are sent to
        // Destination.
        rv = da.LastCommand;
      }
      return rv;
    }
    internal string GetLevelName(QueryLevel level)
    {
      // IMAGE is spelled out explicitly; every other level uses its enum name, which is then
      // upper-cased by the callers.
      if (level == QueryLevel.IMAGE)
        return "IMAGE";
      else
        return level.ToString();
    }
    /// <summary>
    /// Constructs an empty data set with tags that should be returned as 
    /// empty.
    /// </summary>
    /// <remarks>
    /// This method creates a basic data set with tags that will return
    /// exam-specific data based on the level of the retrieval.
    /// </remarks>
    /// <returns>
    /// A DicomDataSet object populated with the returned empty set of
    /// tags.
    /// </returns>
    public DicomDataSet RetrieveDataSet()
    {
      DicomDataSet rv = new DicomDataSet(ValidationTypes.ForQuery);
      rv.AddString(WelroVo.Enums.Keyword.QueryRetrieveLevel, this.GetLevelName(Level).ToUpper());
      // Composite-instance retrieval identifies the object only by SOP Instance UID, so no
      // patient, study or series keys are added.
      if (Root == QueryRoot.CompositeInstance)
      {
        rv.AddString(Keyword.SOPInstanceUID, this.InstanceUID);
        if (Level == QueryLevel.FRAME)
        {
          // Only one frame selector is sent, in this order of preference: simple list, calculated
          // list, then time range. At FRAME level, having none of them is an error.
          if (this.SimpleFrameList != null)
            rv.Add(Keyword.SimpleFrameList, this.SimpleFrameList);
          else if (this.CalculatedFrameList != null)
            rv.Add(Keyword.CalculatedFrameList, this.CalculatedFrameList);
          else if (this.FrameTimes != null)
            rv.Add(Keyword.TimeRange, this.FrameTimes);
          else
            throw new DicomException(550);
        }
        return rv;
      }
      // Keys build up the hierarchy: each level adds one more unique key and stops at the
      // requested level, so STUDY sends PatientID and StudyUID only.
      rv.AddString(Keyword.PatientID, this.PatientID);
      if (Level == QueryLevel.PATIENT) return rv;
      rv.AddString(Keyword.StudyInstanceUID, this.StudyUID);
      if (Level == QueryLevel.STUDY) return rv;
      rv.AddString(Keyword.SeriesInstanceUID, this.SeriesUID);
      if (Level == QueryLevel.SERIES) return rv;
      rv.AddString(Keyword.SOPInstanceUID, this.InstanceUID);
      return rv;
    }
    /// <summary>
    /// Constructs an empty data set with tags that should be returned as 
    /// empty.
    /// </summary>
    /// <remarks>
    /// This method create a basic data set with common tags that should be
    /// returned from query.
    /// </remarks>
    /// <returns>
    /// A DicomDataSet object populated with the returned empty set of
    /// tags.
    /// </returns>
    public DicomDataSet QueryDataSet()
    {
      DicomDataSet rv = new DicomDataSet(ValidationTypes.ForQuery);
      rv.AddString(WelroVo.Enums.Keyword.QueryRetrieveLevel, this.GetLevelName(Level).ToUpper());
      rv.AddString(Keyword.PatientID, this.PatientID);
      rv.AddEmpty(Keyword.RetrieveAETitle);
      // StudyInstanceUID is left out only for a patient-level query under the Patient root.
      if (Level != QueryLevel.PATIENT || Root != QueryRoot.Patient)
      {
        rv.AddString(Keyword.StudyInstanceUID, this.StudyUID);
      }
      // Patient demographics are requested only when the query level equals the root, compared as
      // integers. This relies on matching numeric values in the two enums.
      if ((int)Level == (int)Root)
      {
        rv.AddString(Keyword.PatientName, this.Name);
        // The birth date is normalised to the DA (date) format before sending. The study date
        // below is handled the same way.
        rv.AddString(Keyword.PatientBirthDate, 
          DicomUtilities.FormatValue(this.DateOfBirth, ValueRepresentation.Parse("DA")));
        rv.AddString(Keyword.PatientSex, this.Sex);
      }
      // A patient-level query returns here, before any study or series keys are added.
      if (Level == QueryLevel.PATIENT) return rv;
      if (Level == QueryLevel.STUDY)
      {
        rv.AddString(Keyword.StudyDate, 
          DicomUtilities.FormatValue(this.StudyDate, ValueRepresentation.Parse("DA")));
        rv.AddEmpty(Keyword.StudyTime);
        rv.AddEmpty(Keyword.AccessionNumber);
        rv.AddEmpty(Keyword.StudyID);
        rv.AddEmpty(Keyword.ReferringPhysicianName);
        rv.AddEmpty(Keyword.StudyDescription);
        rv.AddEmpty(Keyword.PatientAge);
        rv.AddEmpty(Keyword.PatientSize);
        rv.AddEmpty(Keyword.PatientWeight);
        return rv;
      }
      // From series level down, SeriesInstanceUID is sent as a match key.
      rv.AddString(Keyword.SeriesInstanceUID, this.SeriesUID);
      if (Level == QueryLevel.SERIES)
      {
        rv.AddEmpty(Keyword.Modality);
        rv.AddEmpty(Keyword.SeriesDescription);
        rv.AddEmpty(Keyword.SeriesNumber);
        rv.AddEmpty(Keyword.BodyPartExamined);
      }
      else if (Level == QueryLevel.IMAGE)
      {
        rv.AddString(Keyword.SOPInstanceUID, this.InstanceUID);
        rv.AddEmpty(Keyword.SOPClassUID);
        rv.AddEmpty(Keyword.InstanceNumber);
        rv.AddEmpty(Keyword.SamplesPerPixel);
        rv.AddEmpty(Keyword.Rows);
        rv.AddEmpty(Keyword.Columns);
        rv.AddEmpty(Keyword.BitsAllocated);
        rv.AddEmpty(Keyword.BitsStored);
        rv.AddEmpty(Keyword.PixelRepresentation);
      }
      return rv;
    }

    string transferSyntaxes;
    public string TransferSyntaxes
    {
      get
      {
        return this.transferSyntaxes;
      }
      set
      {
        this.transferSyntaxes = value;
      }
    }
    string callingAE;
    /// <summary>
    /// The ApplicationEntityTitle for the calling node.
    /// </summary>
    public string CallingAE
    {
      get
      {
        return this.callingAE;
      }
      set
      {
        this.callingAE = value;
      }
    }
    string calledAE;
    /// <summary>
    /// The AppliationEntityTitle for the called node.
    /// </summary>
    public string CalledAE
    {
      get
      {
        return this.calledAE;
      }
      set
      {
        this.calledAE = value;
      }
    }
    string node;
    public string Node
    {
      get
      {
        return this.node;
      }
      set
      {
        this.node = value;
      }
    }
    string dateOfBirth;
    public string DateOfBirth
    {
      get
      {
        return this.dateOfBirth;
      }
      set
      {
        this.dateOfBirth = value;
      }
    }
    string studyDate;
    public string StudyDate
    {
      get
      {
        return this.studyDate;
      }
      set
      {
        this.studyDate = value;
      }
    }
    string sex;
    public string Sex
    {
      get
      {
        return this.sex;
      }
      set
      {
        this.sex = value;
      }
    }
    string destination;
    public string Destination
    {
      get
      {
        return this.destination;
      }
      set
      {
        this.destination = value;
      }
    }
    string name;
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
    string patientID;
    public string PatientID
    {
      get
      {
        return this.patientID;
      }
      set
      {
        this.patientID = value;
      }
    }
    string studyUID;
    public string StudyUID
    {
      get
      {
        return this.studyUID;
      }
      set
      {
        this.studyUID = value;
      }
    }
    string seriesUID;
    public string SeriesUID
    {
      get
      {
        return this.seriesUID;
      }
      set
      {
        this.seriesUID = value;
      }
    }
    string instanceUID;
    public string InstanceUID
    {
      get
      {
        return this.instanceUID;
      }
      set
      {
        this.instanceUID = value;
      }
    }
    int port;
    public int Port
    {
      get
      {
        return this.port;
      }
      set
      {
        this.port = value;
      }
    }
  }
}
