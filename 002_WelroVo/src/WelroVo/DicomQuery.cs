using System;

namespace WelroVo
{
public class DicomQuery
{
	#region Private fields
	private object tag;
	private int[] simpleFrameList;
	private int[] calculatedFrameList;
	private DateTime[] frameTimes;
	private bool noBulkData;
	private Enums.QueryRoot root;
	private Enums.QueryLevel level;
	private string transferSyntaxes;
	private string callingAE;
	private string calledAE;
	private string node;
	private string dateOfBirth;
	private string studyDate;
	private string sex;
	private string destination;
	private string name;
	private string patientID;
	private string studyUID;
	private string seriesUID;
	private string instanceUID;
	private int port;
	public ushort? CustomMessageID;
	#endregion

	#region Constructors and destructors

	public DicomQuery() {
		FrameTimes = null;
		CalculatedFrameList = null;
		SimpleFrameList = null;
		Tag = null;
		// Every string key starts empty, not null, so the dataset builders always have a value to
		// add.
		InstanceUID = TransferSyntaxes = "";
		Destination = InstanceUID;
		Sex = Destination;
		StudyDate = DateOfBirth = Sex;
		SeriesUID = DateOfBirth;
		StudyUID = SeriesUID;
		PatientID = StudyUID;
		Name = PatientID;
		Node = Name;
		CalledAE = CallingAE = Node;
		Root = Enums.QueryRoot.None;
		Level = Enums.QueryLevel.NONE;
		NoBulkData = false;
		Port = 0;
	}

	#endregion


	#region Public properties

	public object Tag { get { return tag; } set { tag = value; } }

	public int[] SimpleFrameList { get { return simpleFrameList; } set { simpleFrameList = value; } }

	public int[] CalculatedFrameList { get { return calculatedFrameList; } set { calculatedFrameList = value; } }

	public DateTime[] FrameTimes { get { return frameTimes; } set { frameTimes = value; } }

	public bool NoBulkData { get { return noBulkData; } set { noBulkData = value; } }

	public Enums.QueryRoot Root { get { return root; } set { root = value; } }

	public Enums.QueryLevel Level { get { return level; } set { level = value; } }

	public string TransferSyntaxes { get { return transferSyntaxes; } set { transferSyntaxes = value; } }

	public string CallingAE { get { return callingAE; } set { callingAE = value; } }

	public string CalledAE { get { return calledAE; } set { calledAE = value; } }

	public string Node { get { return node; } set { node = value; } }

	public string DateOfBirth { get { return dateOfBirth; } set { dateOfBirth = value; } }

	public string StudyDate { get { return studyDate; } set { studyDate = value; } }

	public string Sex { get { return sex; } set { sex = value; } }

	public string Destination { get { return destination; } set { destination = value; } }

	public string Name { get { return name; } set { name = value; } }

	public string PatientID { get { return patientID; } set { patientID = value; } }

	public string StudyUID { get { return studyUID; } set { studyUID = value; } }

	public string SeriesUID { get { return seriesUID; } set { seriesUID = value; } }

	public string InstanceUID { get { return instanceUID; } set { instanceUID = value; } }

	public int Port { get { return port; } set { port = value; } }

	#endregion


	#region Public methods

	/// <summary>Invokes a Find operation on this query against the network node given by the node, port and AE titles.</summary>
	/// <returns>Collection of response dadasets, one for each match.</returns>
    /// <alias>FIND</alias>
	public DicomDataSetCollection Find() {
		// Worklist and procedure step roots go through Find only with an explicit request dataset,
		// because QueryDataSet builds only patient/study style keys and ValidateRootAndLevel would
		// reject them anyway.
		if (Root == Enums.QueryRoot.GeneralPurposeWorklist || Root == Enums.QueryRoot.ModalityWorklist || Root == Enums.QueryRoot.UnifiedProcedureStep) throw new DicomException((DataElementCodec)null, 16);
		else {
			ValidateRootAndLevel();
			return Find(QueryDataSet());
		}
	}

	/// <summary>Invokes a Find operation to a node on this query.</summary>
	/// <returns>Collection of response dadasets, one for each match.</returns>
	/// <param name="Association">Established DICOM network association.</param>
	/// <param name="Request">The query dataset.</param>
    /// <alias>FIND</alias>
    public DicomDataSetCollection Find(DicomAssociation Association, DicomDataSet Request) {
		// The association is opened here and closed in AcquireNetworkResponses; the caller still
		// owns disposal. ReturnedIdentifiers is read after Close, so the collection must outlive
		// the connection.
		this.AcceptNetworkRequest(Association, Enums.DicomOperation.C_FIND);
		Association.Find(this.Root, Request);
		AcquireNetworkResponses(Association);
		return Association.ReturnedIdentifiers;
	}

	/// <summary>Invokes a Find operation on this query.</summary>
	/// <returns>Collection of response dadasets, one for each match.</returns>
	/// <param name="Request"> The query dataset </param>
    /// <alias>FIND</alias>
    public DicomDataSetCollection Find(DicomDataSet Request) {
		DicomDataSetCollection result = null;
		// Disposing the association frees it after Find returns; the result collection is kept in
		// a local first so it survives the using block.
		using (DicomAssociation a = new DicomAssociation()) {
			a.CustomMessageID = this.CustomMessageID;
			a.InitiateTls += this.InitiateTls;
			result = Find(a, Request);
		}
		return result;
	}

	/// <summary>Invokes a Get operation on this query against the network node given by the node, port and AE titles.</summary>
	/// <returns>Collection of dadasets retrieved.</returns>
	/// <alias>GET</alias>
	public DicomDataSetCollection Get() {
		return Get(RetrieveDataSet());
	}

	/// <summary>Retrieves a collection of WelroVo using the C-GET protocol.</summary>
	/// <returns>Collection of dadasets retrieved.</returns>
	/// <param name="Request"> Query dataset. </param>
	/// <alias>GET</alias>
	public DicomDataSetCollection Get(DicomDataSet Request) {
		DicomDataSetCollection result = null;
		// Validation runs before any association is built, so an invalid root and level never
		// reach the network.
		ValidateRootAndLevel();
		using (DicomAssociation a = new DicomAssociation()) {
			a.CustomMessageID = this.CustomMessageID;
			a.InitiateTls += this.InitiateTls;
			this.AcceptNetworkRequest(a, Enums.DicomOperation.C_GET);
			a.Get(this.Root, Request, this.NoBulkData);
			this.AcquireNetworkResponses(a);
			// Get returns the instances received during the operation, not the identifiers,
			// because C-GET delivers whole datasets.
			result = a.ReturnedInstances;
		}
		return result;
	}

	/// <summary>Invokes a Move operation on this query against the network node given by the node, port and AE titles.</summary>
	/// <returns>The last command dataset received.</returns>
    /// <alias>MOVE</alias>
    public DicomDataSet Move() {
		return Move(RetrieveDataSet());
	}

	/// <summary>Moves WelroVo to the destination using the C-MOVE protocol.</summary>
	/// <returns>The last command dataset received.</returns>
	/// <param name="Request"> A query dataset. </param>
	/// <alias>MOVE</alias>
	public DicomDataSet Move(DicomDataSet Request) {
		DicomDataSet result = null;
		ValidateRootAndLevel();
		using (DicomAssociation a = new DicomAssociation()) {
			a.CustomMessageID = this.CustomMessageID;
			a.InitiateTls += this.InitiateTls;
			this.AcceptNetworkRequest(a, Enums.DicomOperation.C_MOVE);
			a.Move(Root, Destination, Request);
			this.AcquireNetworkResponses(a);
			// A move delivers its instances to Destination rather than to this client, so only the
			// final command dataset, with its status and counts, comes back.
			result = a.LastCommand;
		}
		return result;
	}

	#endregion


	#region Internal methods

	/// <summary>Validates the query to ensure that it is correct.</summary>
	internal void ValidateRootAndLevel() {
		// Root and level are packed as Root*256 + Level, so one integer names each pair; for
		// example root 1 with level 2 gives 258. The accepted pairs are the ones in the array, and
		// anything else throws 5, so a new level or root needs its packed value added here.
		int RootLevel = (int)Root*256 + (int)Level;
		if (Array.IndexOf(new int[] { 257, 258, 259, 260, 514, 515, 516, 2305, 2306, 1028, 1029 }, RootLevel) < 0) {
            throw new DicomException((DataElementCodec)null, 5);
		}
	}

	/// <summary>Raised when TLS is to be initiated on the association.</summary>
	public event Delegates.TlsInitiator InitiateTls;

	[field:NonSerialized()]
	public event Delegates.ResponseReceivedHandler ResponseReceived;

	private void OnResponseReceived(Object sender, EventArguments.ResponseReceivedArgs e) {
		if (ResponseReceived != null) ResponseReceived(this, e);
	}

	#endregion


	#region Private methods

	/// <summary>Requests the presentation contexts for this query operation and opens the association.</summary>
	/// <param name="Association">A DicomAssociation instance.</param>
	/// <param name="Operation">Type of DICOM network operation.</param>
	/// <exception cref="DicomException">409, when no requested context is accepted.</exception>
	private void AcceptNetworkRequest(DicomAssociation Association, Enums.DicomOperation Operation) {
		UidString sopClass = DicomHelpers.GetSopClassUid(this.Root, Operation, this.NoBulkData);
		Association.RequestedContexts.Add(UidString.ToStringValue(DicomHelpers.NormalizeWorklistClass(sopClass)), this.TransferSyntaxes);
		if (Operation == Enums.DicomOperation.C_GET) {
			// C-GET returns instances on the same association, so a context is requested for every
			// abstract syntax the handler knows, not only the query class.
			foreach (string syntax in AssociationHandler.GetAbstractSyntaxes()) {
				UidString A = UidString.FromString(syntax);
				DicomContext DC = Association.RequestedContexts.Add(UidString.ToStringValue(A), TransferSyntaxes);
				// The registry switch (default 1) turns off the reverse role when it is zero or
				// less. The context is still requested either way; only the SCP role flag is
				// skipped.
				if (DicomGlobal.GetRegWord("SetReverseRoleForDicomQueryCGET", 1) <= 0) continue;
				// Service classes stay in the plain SCU role, while storage-type classes take the
				// SCP role so the archive can send instances back over this association during
				// C-GET.
				if (DicomGlobal.SOPClassGroup(Enums.SOPClassGroups.Services).Contains(UidString.ToStringValue(A))) continue;
				DC.RequestorSCPRole = true;
			}
		}
		Association.Open(this.Node, this.Port, this.CallingAE, this.CalledAE, ""); 
		// The handler is attached only after Open succeeds, and AcquireNetworkResponses detaches
		// it again. Each call path must pair them, or responses from a reused association would be
		// raised twice.
		Association.ResponseReceived += OnResponseReceived; 
		// Context 1 is the first one requested, the SOP class for this operation. If it was not
		// agreed, the operation cannot run, so this throws 409 after the association has already
		// been opened.
		if (!Association.AgreedContexts.Exists(1)) throw new DicomException((DataElementCodec)null, 409, Operation.ToString(), Root.ToString());
	}

	/// <summary>Acquires the network responses.</summary>
	/// <param name="association">The DICOM association over which the network response will be returned.</param>
	private void AcquireNetworkResponses(DicomAssociation association) {
		association.ResponseReceived -= OnResponseReceived; 
		association.Close(); 
	}

	/// <summary>Converts QueryLevel to a string.</summary>
	/// <param name="level">Level of a DicomQuery.</param>
	/// <returns>Capitalized string version.</returns>
	internal string LevelToText(Enums.QueryLevel level) {
		switch(level){
			// IMAGE is returned as a literal; other levels use their enum names, which callers
			// then upper-case.
			case Enums.QueryLevel.IMAGE: 
				return "IMAGE"; 
			default: 
				return level.ToString(); 
		}
	}

	/// <summary>Construct the retrieval request dataset given the current state of this query.</summary>
	/// <returns>The retrieval request dataset.</returns>
	/// <exception cref="DicomException">550, when no frame selection is given at frame level.</exception>
	public DicomDataSet RetrieveDataSet() {
		var R = new DicomDataSet(Enums.ValidationTypes.ForQuery);
		R.AddStringAttribute(Enums.Keyword.QueryRetrieveLevel, LevelToText(Level).ToUpper());
		// At the composite instance root only the SOP Instance UID identifies the object, so
		// patient, study and series keys are never sent.
		if (Root == Enums.QueryRoot.CompositeInstance) {
			R.AddStringAttribute(Enums.Keyword.SOPInstanceUID, InstanceUID);
			// At frame level one frame selector is required. Simple frames take priority over
			// calculated frames, then time range, and with none set this throws 550.
			if (Level == Enums.QueryLevel.FRAME) {
				if (SimpleFrameList != null) R.Add(Enums.Keyword.SimpleFrameList, SimpleFrameList);
				else if (CalculatedFrameList != null) R.Add(Enums.Keyword.CalculatedFrameList, CalculatedFrameList);
				else if (FrameTimes != null) R.Add(Enums.Keyword.TimeRange, FrameTimes);				
				else throw new DicomException(550);
			}
			return R;
		}
		// The patient ID is sent only under the patient root; the keys after it are added level by
		// level, stopping at the requested level.
		if (Root == Enums.QueryRoot.Patient) R.AddStringAttribute(Enums.Keyword.PatientID, PatientID);
		if (Level == Enums.QueryLevel.PATIENT) return R;
		R.AddStringAttribute(Enums.Keyword.StudyInstanceUID, StudyUID);
		if (Level == Enums.QueryLevel.STUDY) return R;
		R.AddStringAttribute(Enums.Keyword.SeriesInstanceUID, SeriesUID);
		if (Level == Enums.QueryLevel.SERIES) return R;
		R.AddStringAttribute(Enums.Keyword.SOPInstanceUID, InstanceUID);
		return R;
	}

	/// <summary>Construct the query dataset given the current state of this query.</summary>
	/// <returns>The query dataset.</returns>
	public DicomDataSet QueryDataSet() {
		var R = new DicomDataSet(Enums.ValidationTypes.ForQuery);
		R.AddStringAttribute(Enums.Keyword.QueryRetrieveLevel, LevelToText(Level).ToUpper());
		R.AddStringAttribute(Enums.Keyword.PatientID, PatientID);
		// An empty attribute asks the archive to return that value in each match, while a filled
		// string attribute filters on it.
		R.AddEmptyAttribute(Enums.Keyword.RetrieveAETitle);
		// StudyInstanceUID is left out only for a patient-level query under the patient root;
		// every other combination carries it.
		if (Level != Enums.QueryLevel.PATIENT || Root != Enums.QueryRoot.Patient) R.AddStringAttribute(Enums.Keyword.StudyInstanceUID, StudyUID);
		// This compares the numeric values of two different enums, so patient name, birth date and
		// sex are only added where a level and a root share a number.
		if ((int)Level == (int)Root) {
			R.AddStringAttribute(Enums.Keyword.PatientName, Name);
			// Birth and study dates are formatted as DICOM DA values before sending.
			R.AddStringAttribute(Enums.Keyword.PatientBirthDate, DicomHelpers.FormatValue(DateOfBirth, (CVRType)"DA"));
			R.AddStringAttribute(Enums.Keyword.PatientSex, Sex);
		}
		switch (Level) {
			case Enums.QueryLevel.PATIENT:
				break;
			case Enums.QueryLevel.STUDY:
				R.AddStringAttribute(Enums.Keyword.StudyDate, DicomHelpers.FormatValue(StudyDate, (CVRType)"DA"));
				R.AddEmptyAttribute(Enums.Keyword.StudyTime);
				R.AddEmptyAttribute(Enums.Keyword.AccessionNumber);
				R.AddEmptyAttribute(Enums.Keyword.StudyID);
				R.AddEmptyAttribute(Enums.Keyword.ReferringPhysicianName);
				R.AddEmptyAttribute(Enums.Keyword.StudyDescription);
				R.AddEmptyAttribute(Enums.Keyword.PatientAge);
				R.AddEmptyAttribute(Enums.Keyword.PatientSize);
				R.AddEmptyAttribute(Enums.Keyword.PatientWeight);
				break;
			default:
				R.AddStringAttribute(Enums.Keyword.SeriesInstanceUID, SeriesUID);
				if (Level == Enums.QueryLevel.SERIES) {
					R.AddEmptyAttribute(Enums.Keyword.Modality);
					R.AddEmptyAttribute(Enums.Keyword.SeriesDescription);
					R.AddEmptyAttribute(Enums.Keyword.SeriesNumber);
					R.AddEmptyAttribute(Enums.Keyword.BodyPartExamined);
				}
				else if (Level == Enums.QueryLevel.IMAGE) {
					R.AddStringAttribute(Enums.Keyword.SOPInstanceUID, InstanceUID);
					R.AddEmptyAttribute(Enums.Keyword.SOPClassUID);
					R.AddEmptyAttribute(Enums.Keyword.InstanceNumber);
					R.AddEmptyAttribute(Enums.Keyword.SamplesPerPixel);
					R.AddEmptyAttribute(Enums.Keyword.Rows);
					R.AddEmptyAttribute(Enums.Keyword.Columns);
					R.AddEmptyAttribute(Enums.Keyword.BitsAllocated);
					R.AddEmptyAttribute(Enums.Keyword.BitsStored);
					R.AddEmptyAttribute(Enums.Keyword.PixelRepresentation);
				}
				else if (Level == Enums.QueryLevel.FRAME) {
					// Frame level repeats the SOP, series and study UIDs, and unlike
					// RetrieveDataSet it carries a frame list only when SimpleFrameList is set.
					R.AddStringAttribute(Enums.Keyword.SOPInstanceUID, InstanceUID);
					R.AddStringAttribute(Enums.Keyword.SeriesInstanceUID, SeriesUID);
					R.AddStringAttribute(Enums.Keyword.StudyInstanceUID, StudyUID);
					if (SimpleFrameList != null) R.Add(Enums.Keyword.SimpleFrameList, SimpleFrameList);
				}
				break;
		}
		return R;
	}

	#endregion
}
}
