using System;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo
{
	/// <summary>
	/// Queries a DICOM Server for a list of matching data sets.
	/// </summary>
	/// <remarks>
	/// When you instantiate a DicomQuery object you must set the Root, Level, Destination,
	/// Node and Port. The actions of the query can be modified by specifying CalledAE, CallingAE, 
	/// InstanceUID, SeriesUID, StudyUID, PatientID, Name, DateOfBirth, Sex, StudyDate
	/// </remarks>
	public class DicomQuery
	{
		#region Declarations

			object
				tag;

			int
				[] simpleFrameList;

			int
				[] calculatedFrameList;

			System.DateTime[]
				frameTimes;

			bool
				noBulkData;

			QueryRoot
				root;

			QueryLevel
				level;

			string
				transferSyntaxes;

			string
				callingAE;

			string
				calledAE;

			string
				node;

			string
				dateOfBirth;

			string
				studyDate;

			string
				sex;

			string
				destination;

			string
				name;

			string
				patientID;

			string
				studyUID;

			string
				seriesUID;

			string
				instanceUID;

			int
				port;

		#endregion

		#region Constructors

			/// <summary>
			/// Initializes a new instance of the DicomQuery object.
			/// </summary>
			public DicomQuery()
			{
				this.FrameTimes			=	null;
				this.CalculatedFrameList =	null;
				this.SimpleFrameList	=	null;
				this.Tag				=	null;
				// Strings start empty rather than null. An empty value is sent in the request,
				// which typically matches any value.
				this.InstanceUID		=	this.TransferSyntaxes =	"";
				this.Destination		=	this.Sex =	this.DateOfBirth   = this.StudyDate = this.SeriesUID =
												this.StudyUID =	this.PatientID = this.Name	=	
													this.Node =	this.CalledAE = this.CallingAE  = "";
				// None/NONE is not in the allowed combination list, so Root and Level must be set
				// before Find, Get or Move.
				this.Root				=	QueryRoot.None;
				this.Level				=	QueryLevel.NONE;
				this.NoBulkData			=	false;
				this.Port				=	0;
			}

		#endregion

		#region Properties

			public object Tag
			{
				get
				{
					return this.tag; 
				}
				set
				{
					this.tag	=	value;
				}
			}

			public int[] SimpleFrameList
			{
				get
				{
					return	this.simpleFrameList;
				}
				set
				{
					this.simpleFrameList	=	value;
				}
			}
			public int[] CalculatedFrameList 
			{ 
				get 
				{
					return	this.calculatedFrameList;
				} 
				set 
				{
					this.calculatedFrameList	=	value;
				}
			}
			public System.DateTime[] FrameTimes 
			{
				get 
				{
					return	this.frameTimes;
				} 
				set 
				{
					this.frameTimes	=	value;
				}
			}
			public bool NoBulkData 
			{ 
				get 
				{
					return	this.noBulkData;
				} 
				set 
				{
					this.noBulkData	=	value;
				}
			}
			public QueryRoot Root 
			{ 
				set 
				{
					this.root	=	value;
				}
				get
				{
					return this.root; 
				}
			}
			public QueryLevel Level 
			{ 
				get 
				{
					return	this.level;
				} 
				set 
				{
					this.level	=	value;
				}
			}
			public string TransferSyntaxes 
			{ 
				set 
				{
					this.transferSyntaxes	=	value;
				}
				get
				{
					return this.transferSyntaxes; 
				}
			}
			public string CallingAE 
			{ 
				get 
				{
					return	this.callingAE;
				} 
				set 
				{
					this.callingAE	=	value;
				}
			}
			public string CalledAE 
			{ 
				get 
				{
					return	this.calledAE;
				} 
				set 
				{
					this.calledAE	=	value;
				}
			}
			public string Node 
			{ 
				set 
				{
					this.node	=	value;
				}
				get
				{
					return this.node; 
				}
			}
			public string DateOfBirth 
			{ 
				get 
				{
					return	this.dateOfBirth;
				} 
				set 
				{
					this.dateOfBirth	=	value;
				}
			}
			public string StudyDate 
			{ 
				get 
				{
					return	this.studyDate;
				} 
				set 
				{
					this.studyDate	=	value;
				}   
			}
			public string Sex 
			{ 
				get 
				{
					return	this.sex;
				} 
				set 
				{
					this.sex	=	value;
				}   
			}
			public string Destination 
			{ 
				set 
				{
					this.destination	=	value;
				}
				get
				{
					return this.destination; 
				}
			}            
			public string Name 
			{ 
				get 
				{
					return	this.name;
				} 
				set 
				{
					this.name	=	value;
				}
			}
			public string PatientID 
			{ 
				get 
				{
					return	this.patientID;
				} 
				set 
				{
					this.patientID	=	value;
				}
			}
			public string StudyUID 
			{ 
				set 
				{
					this.studyUID	=	value;
				}
				get
				{
					return this.studyUID; 
				}
			}
			public string SeriesUID 
			{ 
				get 
				{
					return	this.seriesUID;
				} 
				set 
				{
					this.seriesUID	=	value;
				}
			}
			public string InstanceUID 
			{ 
				get 
				{
					return	this.instanceUID;
				} 
				set 
				{
					this.instanceUID	=	value;
				}
			}
			public int Port 
			{ 
				get 
				{
					return	this.port;
				} 
				set 
				{
					this.port	=	value;
				}
			}

		#endregion

		#region Methods

			internal void ValidateQueryCombination()
			{
				// Packs Root into the high byte and Level into the low byte. For example, Root 1
				// with Level 2 gives 1*256+2 = 258. Only the listed pairs pass, so a new valid
				// root or level pairing has to be added to this list, or every Find, Get and Move
				// using it will throw.
				if (Array.IndexOf(new int[] {257, 258, 259, 260, 514, 515, 516, 2305, 2306, 1028, 1029}, ((int)this.Root * 256 + (int)this.Level)) < 0)
				{
					// Throws with cause 5 when the root and level pair is not in the list,
					// including the default None/NONE state set by the constructor.
					throw new DicomException(null, 5);
				}
			}

			/// <summary>
			/// Occurs after a TLS connection is requested.
			/// </summary>
			/// <remarks>
			/// See the InitiateTls event of the DicomAssociation object for details.
			/// </remarks>
			public event TlsInitiator InitiateTls;

			/// <summary>
			/// Finds matching data sets.
			/// </summary>
			/// <returns>The matching data sets</returns>
			/// <exception cref="DicomException">
			/// DicomException are thrown by the DicomQuery and DicomAssociation objects. The 
			/// exception's Cause property is set to the nature of the error.
			/// </exception>
			public DicomDataSetCollection Find()
			{
				// Worklist roots are rejected with cause 16 before validation because QueryDataSet
				// builds only patient, study, series and image identifiers.
				if (this.Root == QueryRoot.ModalityWorklist)
				{
					throw new DicomException(null, 16);
				}
				if (this.Root == QueryRoot.GeneralPurposeWorklist)
				{
					throw new DicomException(null, 16);
				} 
				this.ValidateQueryCombination();
				// QueryDataSet runs after validation, so an invalid combination never builds a
				// request.
				return this.Find(this.QueryDataSet());
			}
		
			/// <summary>
			/// Occurs when a query response is received.
			/// </summary>
			[field: NonSerialized]
			public event ResponseReceivedHandler ResponseReceived;

			/// <summary>
			/// The sender is replaced with this query, so subscribers see the DicomQuery and not
			/// the association.
			/// </summary>
			void OnResponseReceived(object sender, ResponseReceivedArgs args)
			{
				ResponseReceivedHandler
					handler			=	this.ResponseReceived;
				if (handler != null)
				{
					handler(this, args);
				}
			}

		#endregion
		
		#region Find Methods

			/// <summary>
			/// Finds matching data sets.
			/// </summary>
			/// <param name="Request">The query request</param>
			public DicomDataSetCollection Find(DicomDataSet Request)
			{
				using (DicomAssociation ass = new DicomAssociation())
				{
					ass.InitiateTls += this.InitiateTls;
					// The association is disposed when Find returns. The returned collection is
					// read before disposal.
					return this.Find(ass,Request);
				}
			}

			/// <summary>
			/// Finds matching data sets using the specified association.
			/// </summary>
			/// <param name="Association">Association used for find</param>
			/// <param name="Request">The query request</param>
			public DicomDataSetCollection Find(DicomAssociation Association, DicomDataSet Request)
			{
				// Unlike the parameterless Find, this overload does not validate the root and
				// level, so a caller-built request is sent as is.
				this.Association_Open(Association, DicomOperation.C_FIND);
				Association.Find(this.Root, Request);
				this.Association_Close(Association);
				// The results are read after Close, so they must stay valid on a closed
				// association.
				return Association.ReturnedIdentifiers;
			}
			/// <summary>
			/// Opens a connection.
			/// </summary>
			void Association_Open(DicomAssociation association, DicomOperation operation)
			{
				UidString
					queryUid		=	DicomHelpers.GetSopClassUid(this.Root, operation, this.NoBulkData);

				// The query context is added before Open so that it is part of the negotiation.
				// Contexts added after Open are never proposed.
				association.RequestedContexts.Add(UidString.ToStringValue(DicomHelpers.NormalizeWorklistClass(queryUid)), this.TransferSyntaxes);
				if (operation == DicomOperation.C_GET)
				{
					// C-GET delivers images over the association that asked for them, so a context
					// is proposed for every supported abstract syntax. Without these contexts the
					// archive would have no context on which to return instances.
					foreach (string sopClass in AssociationHandler.GetAbstractSyntaxes())
					{
						UidString
							sopClassUid		=	UidString.FromString(sopClass);

						DicomContext
							dicomContext	=	association.RequestedContexts.Add(UidString.ToStringValue(sopClassUid), this.TransferSyntaxes);

						// A registry word of 0 turns off the reverse role. With the default of 1,
						// every storage-type context gets RequestorSCPRole so the archive can send
						// the retrieved instances back on this same association. Service classes
						// are skipped because they are not sent back this way.
						if ((DicomGlobal.GetRegWord("SetReverseRoleForDicomQueryCGET", 1) > 0)
							&&	!DicomGlobal.SOPClassGroup(SOPClassGroups.Services).Contains(UidString.ToStringValue(sopClassUid)))
						{
							dicomContext.RequestorSCPRole = true;
						}
					}
				}
				association.Open(this.Node, this.Port, this.CallingAE, this.CalledAE);
				// The handler is attached only after Open succeeds. If Open or the context check
				// throws, Association_Close is not reached, and the using block in the caller
				// disposes the association.
				association.ResponseReceived += new ResponseReceivedHandler(this.OnResponseReceived);
				// Context 1 is the query context added first. If it was not agreed, the operation
				// cannot run, so this throws cause 409 with the operation and root names.
				if (!association.AgreedContexts.Exists(1))
				{
					throw new DicomException(null, 409, operation.ToString(), this.Root.ToString());
				}
			}

			/// <summary>
			/// Closes a connection.
			/// </summary>
			void Association_Close(DicomAssociation association)
			{
				association.ResponseReceived -= new ResponseReceivedHandler(this.OnResponseReceived);
				association.Close();
			}

		#endregion

		#region Retrieve Methods

			/// <summary>
			/// Gets matching data sets specified by the object's properties.
			/// </summary>
			/// <returns>The fully populated data sets</returns>
			/// <exception cref="DicomException">
			/// DicomException are thrown by the DicomQuery and DicomAssociation objects. The 
			/// exception's Cause property is set to the nature of the error.
			/// </exception>
			public DicomDataSetCollection Get()
			{
				return this.Get(this.RetrieveDataSet());
			}

			/// <summary>
			/// Gets matching data sets.
			/// </summary>
			/// <param name="Request">The retrieve request</param>
			/// <exception cref="DicomException">
			/// DicomException are thrown by the DicomQuery and DicomAssociation objects. The 
			/// exception's Cause property is set to the nature of the error.
			/// </exception>
			public DicomDataSetCollection Get(DicomDataSet Request)
			{
				DicomDataSetCollection
					returnedInstances	=	default(DicomDataSetCollection);

					this.ValidateQueryCombination();
					using (DicomAssociation dicomAssociation = new DicomAssociation())
					{
						dicomAssociation.InitiateTls += this.InitiateTls;
						this.Association_Open(dicomAssociation, DicomOperation.C_GET);
						dicomAssociation.Get(this.Root, Request, this.NoBulkData);
						this.Association_Close(dicomAssociation);
						// Read after Close but inside the using block, before the association is
						// disposed.
						returnedInstances = dicomAssociation.ReturnedInstances;
					}
					return returnedInstances;
			}

			/// <summary>
			/// Moves the data sets specified by the object's properties to the Destination.
			/// </summary>
			/// <returns>The last command received</returns>
			/// <exception cref="DicomException">
			/// DicomException are thrown by the DicomQuery and DicomAssociation objects. The 
			/// exception's Cause property is set to the nature of the error.
			/// </exception>
			public DicomDataSet Move()
			{
				return this.Move(this.RetrieveDataSet());
			}

			/// <summary>
			/// Moves matching data sets to the Destination.
			/// </summary>
			/// <param name="Request">The retrieve request</param>
			/// <exception cref="DicomException">
			/// DicomException are thrown by the DicomQuery and DicomAssociation objects. The 
			/// exception's Cause property is set to the nature of the error.
			/// </exception>
			public DicomDataSet Move(DicomDataSet Request)
			{
				DicomDataSet
					lastCommand	=	default(DicomDataSet);

					this.ValidateQueryCombination();
					using (DicomAssociation dicomAssociation = new DicomAssociation())
					{
						dicomAssociation.InitiateTls += this.InitiateTls;
						this.Association_Open(dicomAssociation, DicomOperation.C_MOVE);
						dicomAssociation.Move(this.Root, this.Destination, Request);
						this.Association_Close(dicomAssociation);
						// The last command received is kept so the caller can inspect the final
						// status of the move.
						lastCommand = dicomAssociation.LastCommand;
					}
					return lastCommand;
			}

		#endregion

		#region Methods

			internal string GetLevelName(QueryLevel level)
			{
				// IMAGE is returned explicitly rather than taken from ToString. The result is
				// upper-cased by its callers.
				if (level == QueryLevel.IMAGE)
				{
					return "IMAGE";
				} 
				return level.ToString();
			}

			/// <summary>
			/// Gets the actual dataset used when performing a Get action.
			/// </summary>
			public DicomDataSet RetrieveDataSet()
			{
				DicomDataSet
					dataset	=	new DicomDataSet(ValidationTypes.ForQuery);

				dataset.AddStringAttribute(Keyword.QueryRetrieveLevel, this.GetLevelName(this.Level).ToUpper());
				// Composite-instance retrieve identifies the object only by its SOP Instance UID
				// and skips the patient, study and series keys.
				if (this.Root == QueryRoot.CompositeInstance)
				{
					dataset.AddStringAttribute(Keyword.SOPInstanceUID, this.InstanceUID);
					if (this.Level == QueryLevel.FRAME)
					{
						if (this.SimpleFrameList != null)
						{
							dataset.Add(Keyword.SimpleFrameList, this.SimpleFrameList);
						}
						else if (this.CalculatedFrameList != null)
						{
							dataset.Add(Keyword.CalculatedFrameList, this.CalculatedFrameList);
						}
						else if (this.FrameTimes != null)
						{
							dataset.Add(Keyword.TimeRange, this.FrameTimes);
						}
						else
						{
							// A frame-level retrieve needs a frame list. Simple frames take
							// priority over calculated frames, and calculated frames over frame
							// times. If all three are null, this throws cause 550.
							throw new DicomException(550);
						}
					}
					return dataset;
				}

				// Each level adds its own key and the keys of every level above it, stopping at
				// the requested level. For example, SERIES sends Patient ID, Study Instance UID
				// and Series Instance UID.
				dataset.AddStringAttribute(Keyword.PatientID, this.PatientID);
				if (this.Level == QueryLevel.PATIENT)
				{
					return dataset;
				}

				dataset.AddStringAttribute(Keyword.StudyInstanceUID, this.StudyUID);
				if (this.Level == QueryLevel.STUDY)
				{
					return dataset;
				}

				dataset.AddStringAttribute(Keyword.SeriesInstanceUID, this.SeriesUID);
				if (this.Level == QueryLevel.SERIES)
				{
					return dataset;
				}

				dataset.AddStringAttribute(Keyword.SOPInstanceUID, this.InstanceUID);
				return dataset;
			}

			/// <summary>
			/// Gets the identifier dataset that should be used when performing a Find action
			/// based on the properties of the DicomQuery object.
			/// </summary>
			public DicomDataSet QueryDataSet()
			{
				DicomDataSet
					dataset	=	new DicomDataSet(ValidationTypes.ForQuery);

				dataset.AddStringAttribute(Keyword.QueryRetrieveLevel, this.GetLevelName(this.Level).ToUpper());
				dataset.AddStringAttribute(Keyword.PatientID, this.PatientID);
				// Empty attributes ask the archive to return those values in each response.
				dataset.AddEmptyAttribute(Keyword.RetrieveAETitle);

				// Study Instance UID is left out only for a patient-level query under the patient
				// root. Every other pairing sends it, even when it is empty.
				if (this.Level != QueryLevel.PATIENT || this.Root != QueryRoot.Patient)
				{
					dataset.AddStringAttribute(Keyword.StudyInstanceUID, this.StudyUID);
				}

				// This compares the numeric values of two different enums. Patient name, birth
				// date and sex go into the request only when the level's number equals the root's
				// number, so renumbering either enum changes which requests carry these fields.
				if ((int)this.Level == (int)this.Root)
				{
					dataset.AddStringAttribute(Keyword.PatientName, this.Name);
					dataset.AddStringAttribute(Keyword.PatientBirthDate, DicomHelpers.FormatValue(this.DateOfBirth, (CVRType)"DA"));
					dataset.AddStringAttribute(Keyword.PatientSex, this.Sex);
				}

				if (this.Level == QueryLevel.PATIENT)
				{
					return dataset;
				}

				if (this.Level == QueryLevel.STUDY)
				{
					dataset.AddStringAttribute(Keyword.StudyDate, DicomHelpers.FormatValue(this.StudyDate, (CVRType)"DA"));
					dataset.AddEmptyAttribute(Keyword.StudyTime);
					dataset.AddEmptyAttribute(Keyword.AccessionNumber);
					dataset.AddEmptyAttribute(Keyword.StudyID);
					dataset.AddEmptyAttribute(Keyword.ReferringPhysicianName);
					dataset.AddEmptyAttribute(Keyword.StudyDescription);
					dataset.AddEmptyAttribute(Keyword.PatientAge);
					dataset.AddEmptyAttribute(Keyword.PatientSize);
					dataset.AddEmptyAttribute(Keyword.PatientWeight);
					return dataset;
				}

				dataset.AddStringAttribute(Keyword.SeriesInstanceUID, this.SeriesUID);
				if (this.Level == QueryLevel.SERIES)
				{
					dataset.AddEmptyAttribute(Keyword.Modality);
					dataset.AddEmptyAttribute(Keyword.SeriesDescription);
					dataset.AddEmptyAttribute(Keyword.SeriesNumber);
					dataset.AddEmptyAttribute(Keyword.BodyPartExamined);
					return dataset;
				}

				if (this.Level == QueryLevel.IMAGE)
				{
					dataset.AddStringAttribute(Keyword.SOPInstanceUID, this.InstanceUID);
					dataset.AddEmptyAttribute(Keyword.SOPClassUID);
					dataset.AddEmptyAttribute(Keyword.InstanceNumber);
					dataset.AddEmptyAttribute(Keyword.SamplesPerPixel);
					dataset.AddEmptyAttribute(Keyword.Rows);
					dataset.AddEmptyAttribute(Keyword.Columns);
					dataset.AddEmptyAttribute(Keyword.BitsAllocated);
					dataset.AddEmptyAttribute(Keyword.BitsStored);
					dataset.AddEmptyAttribute(Keyword.PixelRepresentation);
				}
				return dataset;
			}

		#endregion
	}
}
