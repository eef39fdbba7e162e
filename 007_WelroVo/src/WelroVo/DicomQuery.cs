using WelroVo;
using System;

namespace WelroVo
{
	public class DicomQuery
	{
		object tag;
		int[] simpleFramelist;
		int[] calculatedFramelist;
		DateTime[] frameTimes;
		bool noBulkData;
		Enums.QueryRoot queryRoot;
		Enums.QueryLevel queryLevel;
		string transferSyntaxes;
		string callingAETitle;
		string calledAETitle;
		string node;
		string dateOfBirth;
		string studyDate;
		string sex;
		string destination;
		string name;
		string patientID;
		string studyUID;
		string seriesUID;
		string instanceUID;
		int port;
		public DicomQuery()
		{
			FrameTimes = null;
			CalculatedFrameList = null;
			SimpleFrameList = null;
			Tag = null;
			InstanceUID = TransferSyntaxes = "";
			Destination = 
			Sex = 
			DateOfBirth = 
			SeriesUID = 
			StudyUID = 
			PatientID = 
			Name = 
			Node = 
			CalledAE =
			CallingAE = "";
			Root = Enums.QueryRoot.None;
			Level = Enums.QueryLevel.NONE;
			NoBulkData = false;
			Port = 0;

		}
		/// <summary> 
		/// Gets or sets an object that can be set to any value. This is useful when you want to pass state 
		/// information through an asynchronous operation.
		/// </summary>
		public object Tag { get { return tag; } set { tag = value; } }

		/// <summary>
		/// SimpleFrameList is an integer array specifying the frame numbers to include in a FRAME level retrieval.
		/// </summary>
		public int[] SimpleFrameList { get { return simpleFramelist; } set { simpleFramelist = value; } }

		/// <summary>
		/// CalculatedFrameList is an integer array used in a FRAME level retrieval when no SimpleFrameList is set.
		/// </summary>
		public int[] CalculatedFrameList { get { return calculatedFramelist; } set { calculatedFramelist = value; } }

		/// <summary>
		/// FrameTimes is an array of DateTime values used as the time range of a FRAME level retrieval 
		/// when no frame list is set.
		/// </summary>
		public DateTime[] FrameTimes { get { return frameTimes; } set { frameTimes = value; } }

		/// <summary>
		/// Specifies whether retrievals should request instances without bulk data.
		/// </summary>
		public bool NoBulkData { get { return noBulkData; } set { noBulkData = value; } }

		/// <summary>
		/// The root model for the Query.
		/// </summary>
		public Enums.QueryRoot Root { get { return queryRoot; } set { queryRoot = value; } }

		/// <summary>
		/// The level of the model that the Query has to return.
		/// </summary>
		public Enums.QueryLevel Level { get { return queryLevel; } set { queryLevel = value; } }

		/// <summary>
		/// Transfer syntaxes offered for each requested presentation context.
		/// </summary>
		public string TransferSyntaxes { get { return transferSyntaxes; } set { transferSyntaxes = value; } }

		/// <summary>
		/// AE title of the application using this DicomQuery object.
		/// </summary>
		public string CallingAE { get { return callingAETitle; } set { callingAETitle = value; } }

		/// <summary>
		/// AE title of service class provider application to which queries are being sent
		/// </summary>
		public string CalledAE { get { return calledAETitle; } set { calledAETitle = value; } }

		/// <summary>
		/// Internet name/address of service class provider to which queries are being sent
		/// </summary>
		public string Node { get { return node; } set { node = value; } }

		/// <summary>
		/// Patient's birth date used as a matching key.
		/// </summary>
		public string DateOfBirth { get { return dateOfBirth; } set { dateOfBirth = value; } }

		/// <summary>
		/// Study date used as a matching key at STUDY level.
		/// </summary>
		public string StudyDate { get { return studyDate; } set { studyDate = value; } }

		/// <summary>
		/// Sex or gender of patient.
		/// </summary>
		public string Sex { get { return sex; } set { sex = value; } }

		/// <summary>
		/// Destination is Application Entity Title of system to which retrieval requests should be sent.
		/// </summary>
		public string Destination { get { return destination; } set { destination = value; } }

		/// <summary>
		/// Name of patient.
		/// </summary>
		public string Name { get { return name; } set { name = value; } }

		/// <summary>
		/// Patient ID used as a matching key.
		/// </summary>
		public string PatientID { get { return patientID; } set { patientID = value; } }

		/// <summary>
		/// Study Instance UID used as a matching key.
		/// </summary>
		public string StudyUID { get { return studyUID; } set { studyUID = value; } }

		/// <summary>
		/// Series Instance UID used as a matching key.
		/// </summary>
		public string SeriesUID { get { return seriesUID; } set { seriesUID = value; } }

		/// <summary>
		/// SOP Instance UID used as a matching key.
		/// </summary>
		public string InstanceUID { get { return instanceUID; } set { instanceUID = value; } }

		/// <summary>
		/// Port the port on which the requested node is listening.
		/// </summary>
		public int Port { get { return port; } set { port = value; } }

		internal void ValidateQuery()
		{
			// Packs root and level into one number, the root in the high byte and the level in the
			// low byte; for example, root 1 with level 2 gives 1 * 256 + 2 = 258. Each root needs
			// its own 256 block, so both enums must stay below 256 for the packing to hold.
			int selector = ((int)Root) * 256 + (int)Level;

			// Only the combinations in this list are accepted. Adding a root or level means adding
			// its packed value here, or every Find, Get and Move using it will throw.
			if (Array.IndexOf(new int[] { 257, 258, 259, 260, 514, 515, 516, 2305, 2306, 1028, 1029 }, selector) >= 0)
				return;

			throw new DicomException((DicomDataCodec)null, 5);
		}

		public event Delegates.TlsInitiator InitiateTls;

		/// <summary>
		/// Initiates the query to the node specified by the Node/Port/CallingAE/CalledAE properties.
		/// </summary>
		/// <returns>Collection of DicomDataSets each receiving the matching responses from the node. </returns>
		public DicomDataSetCollection Find()
		{
			// Worklist roots are rejected before the root and level check, so they fail with their
			// own error code even when the level is set.
			if (Root == Enums.QueryRoot.ModalityWorklist || Root == Enums.QueryRoot.GeneralPurposeWorklist)
				throw new DicomException((DicomDataCodec)null, 16);

			ValidateQuery();
			return Find(QueryDataSet());
		}

		/// <summary>
		/// Event fired when a response is received from the remote service provider
		/// </summary>
		[field: NonSerialized]
		public event Delegates.ResponseReceivedHandler ResponseReceived;
		void ResponseReceivedHandler(object sender, EventArguments.ResponseReceivedArgs args)
		{
			ResponseReceived?.Invoke(this, args);
		}

		/// <summary>
		/// Initiates the query to the node specified by the Node/Port/CallingAE/CalledAE properties.
		/// </summary>
		/// <param name="Request">
		/// Queryable DicomDataSet containing the tags that the query should return in the ReturnedIdentifiers 
		/// collection as results from the SCP. Normally you would use QueryDataSet method of this class to 
		/// generate this data set with all required search tags and then specify additional tags to satisfy the extent.
		/// </param>
		/// <returns>Collection of DicomDataSets each receiving the matching responses from the node. </returns>
		public DicomDataSetCollection Find(DicomDataSet Request)
		{
			DicomAssociation association;
			// The association is disposed when Find returns or throws, so the returned collection
			// is taken from it before disposal.
			using (association = new DicomAssociation())
			{
				association.InitiateTls += this.InitiateTls;
				return Find(association, Request);
			}
		}
		/// <summary>
		/// Initiates the query on the remote service provider using the given association.
		/// </summary>
		/// <param name="Association">
		/// The association the Query should use for communications with the service provider
		/// </param>
		/// <param name="Request">
		/// Queryable DicomDataSet containing the tags that the query should return in the ReturnedIdentifiers 
		/// collection as results from the SCP. Normally you would use QueryDataSet method of this class to 
		/// generate this data set with all required search tags and then specify additional tags to satisfy the extent.
		/// </param>
		/// <returns>Collection of DicomDataSets each receiving the matching responses from the node. </returns>
		public DicomDataSetCollection Find(DicomAssociation Association, DicomDataSet Request)
		{
			AssociationOpen(Association, Enums.DicomOperation.C_FIND);
			Association.Find(Root, Request);
			AssociationClose(Association);
			return Association.ReturnedIdentifiers;
		}

		void AssociationOpen(DicomAssociation Association, Enums.DicomOperation Operation)
		{
			DicomContext localContext;
			// The root context is always requested first, whatever the operation, using the SOP
			// class resolved from the root, the operation and NoBulkData.
			DicomUid rootAbstract = DicomUtilities.ResolveSopClassUid(Root, Operation, NoBulkData);
			Association.RequestedContexts.Add(DicomUid.ToText(DicomUtilities.NormalizeSopClass(rootAbstract)), TransferSyntaxes);

			// C-GET sends the instances back over the same association, so a context is also
			// requested for every loaded abstract syntax.
			if (Operation == Enums.DicomOperation.C_GET)
			{
				foreach (string abstractSyntax in AssociationSession.LoadAbstractSyntaxes())
				{
					DicomUid sopClass = DicomUid.FromText(abstractSyntax);
					localContext = Association.RequestedContexts.Add(DicomUid.ToText(sopClass), TransferSyntaxes);
					// A registry word of zero or below turns off the reverse role for every loaded
					// syntax. The contexts are still requested either way.
					if (DicomGlobal.GetRegWord("SetReverseRoleForDicomQueryCGET", 1) <= 0)
						continue;
					// Service classes keep the normal role. Only the remaining classes ask for
					// this side to act as SCP, so the remote can store instances here.
					if (DicomGlobal.SOPClassGroup(Enums.SOPClassGroups.Services).Contains(DicomUid.ToText(sopClass)))
						continue;
					localContext.RequestorSCPRole = true;
				}
			}

			Association.Open(Node, Port, CallingAE, CalledAE);
			// The handler is attached only after Open succeeds. AssociationClose detaches it
			// again, so responses from later use of a shared association are not forwarded.
			Association.ResponseReceived += new Delegates.ResponseReceivedHandler(this.ResponseReceivedHandler);
			// Only the context with ID 1 is checked. If it was not agreed, the operation is
			// aborted with the operation and root named in the error.
			if (!Association.AgreedContexts.Exists(1))
				throw new DicomException((DicomDataCodec)null, 409,
					Operation.ToString(),
					Root.ToString());
		}
		void AssociationClose(DicomAssociation Association)
		{
			// Removing a new delegate instance works because delegate equality compares the target
			// and the method.
			Association.ResponseReceived -= new Delegates.ResponseReceivedHandler(this.ResponseReceivedHandler);
			Association.Close();
		}

		/// <summary>
		/// Initiates the retrieval on the remote service provider.
		/// </summary>
		/// <returns>Collection of DicomDataSets each receiving the collection return from the SCU. </returns>
		public DicomDataSetCollection Get()
		{
			return Get(RetrieveDataSet());
		}

		/// <summary>
		/// Initiates the retrieval on the remote service provider.
		/// </summary>
		/// <param name="Request">
		/// Retrieve capable DicomDataSet containing the tags that the query should return in the ReturnedInstances 
		/// collection as results from the SCP. Normally you would use RetrieveDataSet method of this class to 
		/// generate this data set with all required search tags and then specify additional tags to satisfy the extent.
		/// </param>
		/// <returns>Collection of DicomDataSets each receiving the collection return from the SCU. </returns>
		public DicomDataSetCollection Get(DicomDataSet Request)
		{
			// The root and level check runs before any connection is made, so an invalid
			// combination never opens an association.
			ValidateQuery();
			using (DicomAssociation association = new DicomAssociation())
			{
				association.InitiateTls += this.InitiateTls;
				AssociationOpen(association, Enums.DicomOperation.C_GET);
				association.Get(Root, Request, NoBulkData);
				AssociationClose(association);
				return association.ReturnedInstances;
			}
		}

		/// <summary>
		/// Initiates a Move request on the remote service provider.
		/// </summary>
		/// <returns>DicomDataSet containing the last response received.</returns>
		public DicomDataSet Move()
		{
			return Move(RetrieveDataSet());
		}

		/// <summary>Initiates the a Move request on the remote service provider and returns the last response received.
		/// </summary>
		/// <param name="Request">
		/// Retrieve capable DicomDataSet containing the tags identifying the instances to be moved. 
		/// Normally you would use RetrieveDataSet method of this class to generate this data set with all 
		/// required search tags and then specify additional tags to satisfy the extent.
		/// </param>
		/// <returns>DicomDataSet containing the last response received.</returns>
		public DicomDataSet Move(DicomDataSet Request)
		{
			DicomAssociation association;
			DicomDataSet returnValue;
			ValidateQuery();
			using (association = new DicomAssociation())
			{
				association.InitiateTls += InitiateTls;
				AssociationOpen(association, Enums.DicomOperation.C_MOVE);
				association.Move(Root, Destination, Request);
				AssociationClose(association);
				// LastCommand is read inside the using block, before the association is disposed.
				returnValue = association.LastCommand;
			}
			return returnValue;
		}

		/// <summary>
		/// IMAGE is spelled out explicitly, while every other level uses its enum name. Callers
		/// upper-case the result before writing it as the Query/Retrieve Level.
		/// </summary>
		internal string LevelToText(Enums.QueryLevel level) { return level switch { Enums.QueryLevel.IMAGE => "IMAGE", _ => level.ToString() }; }
		/// <summary>
		/// Generates a dataset identifying the instances to retrieve, based on the settings of this DicomQuery.
		/// </summary>
		/// <returns>Retrieve capable DicomDataSet</returns>
		public DicomDataSet RetrieveDataSet()
		{
			DicomDataSet _return = new DicomDataSet(Enums.ValidationTypes.ForQuery);
			_return.SetString(Enums.Keyword.QueryRetrieveLevel, LevelToText(Level).ToUpper());
			// A composite instance root identifies instances only by SOP Instance UID, so no
			// patient, study or series keys are added.
			if (Root == Enums.QueryRoot.CompositeInstance)
			{
				_return.SetString(Enums.Keyword.SOPInstanceUID, InstanceUID);
				// A FRAME level retrieval needs exactly one frame selector. SimpleFrameList wins
				// over CalculatedFrameList, which wins over FrameTimes. If all three are null, the
				// request throws instead of asking for the whole instance.
				if (Level == Enums.QueryLevel.FRAME)
				{
					if (SimpleFrameList != null)
						_return.Add(Enums.Keyword.SimpleFrameList, (object)SimpleFrameList);
					else if (CalculatedFrameList != null)
						_return.Add(Enums.Keyword.CalculatedFrameList, (object)CalculatedFrameList);
					else if (FrameTimes != null)
						_return.Add(Enums.Keyword.TimeRange, (object)FrameTimes);
					else
						throw new DicomException(550);
				}
				return _return;
			}
			// Hierarchical keys are added from the top down, and the method stops at the requested
			// level. For example, a SERIES request carries the patient, study and series keys but
			// no instance UID.
			_return.SetString(Enums.Keyword.PatientID, PatientID);
			if (Level == Enums.QueryLevel.PATIENT)
				return _return;
			_return.SetString(Enums.Keyword.StudyInstanceUID, StudyUID);
			if (Level == Enums.QueryLevel.STUDY)
				return _return;
			_return.SetString(Enums.Keyword.SeriesInstanceUID, SeriesUID);
			if (Level == Enums.QueryLevel.SERIES)
				return _return;
			_return.SetString(Enums.Keyword.SOPInstanceUID, InstanceUID);
			return _return;
		}
		/// <summary> Generates a dataset for a query at any model level. </summary>
		/// <returns>Queryable DicomDataSet</returns>
		public DicomDataSet QueryDataSet()
		{
			DicomDataSet _return = new DicomDataSet(Enums.ValidationTypes.ForQuery);
			_return.SetString(Enums.Keyword.QueryRetrieveLevel, LevelToText(Level).ToUpper());
			// The Patient ID is always sent, even when empty. An empty value asks the remote to
			// return the attribute without matching on it.
			_return.SetString(Enums.Keyword.PatientID, PatientID);
			// An empty Retrieve AE Title is requested so that each response says where the match
			// can be retrieved from.
			_return.AddEmpty(Enums.Keyword.RetrieveAETitle);
			// The Study Instance UID is left out only for a PATIENT level query under the patient
			// root, where no study key applies.
			if (Level != Enums.QueryLevel.PATIENT || Root != Enums.QueryRoot.Patient)
				_return.SetString(Enums.Keyword.StudyInstanceUID, StudyUID);
			// This compares the numeric values of the two enums. The patient demographic keys are
			// sent only when the level's value equals the root's value.
			if ((int)Level == (int)Root)
			{
				_return.SetString(Enums.Keyword.PatientName, Name);
				// Birth date and study date are formatted as DA values before being sent, so
				// callers may supply them in other forms.
				_return.SetString(Enums.Keyword.PatientBirthDate, DicomUtilities.FormatValue(DateOfBirth, (CVRType)"DA"));
				_return.SetString(Enums.Keyword.PatientSex, Sex);
			}
			if (Level == Enums.QueryLevel.PATIENT)
				return _return;
			if (Level == Enums.QueryLevel.STUDY)
			{
				// At STUDY level, the empty attributes below ask the remote to return these fields
				// with each match.
				_return.SetString(Enums.Keyword.StudyDate, DicomUtilities.FormatValue(StudyDate, (CVRType)"DA"));
				_return.AddEmpty(Enums.Keyword.StudyTime);
				_return.AddEmpty(Enums.Keyword.AccessionNumber);
				_return.AddEmpty(Enums.Keyword.StudyID);
				_return.AddEmpty(Enums.Keyword.ReferringPhysicianName);
				_return.AddEmpty(Enums.Keyword.StudyDescription);
				_return.AddEmpty(Enums.Keyword.PatientAge);
				_return.AddEmpty(Enums.Keyword.PatientSize);
				_return.AddEmpty(Enums.Keyword.PatientWeight);
				return _return;
			}
			_return.SetString(Enums.Keyword.SeriesInstanceUID, SeriesUID);
			if (Level == Enums.QueryLevel.SERIES)
			{
				_return.AddEmpty(Enums.Keyword.Modality);
				_return.AddEmpty(Enums.Keyword.SeriesDescription);
				_return.AddEmpty(Enums.Keyword.SeriesNumber);
				_return.AddEmpty(Enums.Keyword.BodyPartExamined);
				return _return;
			}
			// Levels below SERIES other than IMAGE get no instance keys; the dataset built so far
			// is returned as it is.
			if (Level != Enums.QueryLevel.IMAGE)
				return _return;
			// At IMAGE level, the instance UID becomes a matching key. The empty pixel description
			// attributes ask the remote to return image geometry with each match.
			_return.SetString(Enums.Keyword.SOPInstanceUID, InstanceUID);
			_return.AddEmpty(Enums.Keyword.SOPClassUID);
			_return.AddEmpty(Enums.Keyword.InstanceNumber);
			_return.AddEmpty(Enums.Keyword.SamplesPerPixel);
			_return.AddEmpty(Enums.Keyword.Rows);
			_return.AddEmpty(Enums.Keyword.Columns);
			_return.AddEmpty(Enums.Keyword.BitsAllocated);
			_return.AddEmpty(Enums.Keyword.BitsStored);
			_return.AddEmpty(Enums.Keyword.PixelRepresentation);
			return _return;
		}
	}


}
