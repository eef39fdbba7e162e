/*
 * Holds the settings of a DICOM query/retrieve request and runs it as C-FIND, C-GET or C-MOVE over
 * a new or supplied association. Callers set the root, level, addressing and match values through
 * properties. Find, Get and Move check the root/level pair, build an identifier data set from
 * those properties, then open an association, send the request and close it. OpenAssociation and
 * CloseAssociation surround each operation, and while the association is open its responses are
 * passed on through this object's ResponseReceived event. TLS handlers registered here are
 * attached to each association the class creates.
 */
using System;
using WelroVo.Enums;
using WelroVo.EventArguments;
using Delegates = WelroVo.Delegates;

namespace WelroVo
{
	public class DicomQuery
	{
		private object m_Tag;

		/// <summary>
		/// Explicit frame numbers. RetrieveDataSet sends them only for a composite-instance root at
		/// FRAME level, and they take precedence over the other two frame selectors.
		/// </summary>
		private int[] m_SimpleFrameList;

		/// <summary>
		/// Second choice of frame selector, used only when SimpleFrameList is null.
		/// </summary>
		private int[] m_CalculatedFrameList;

		/// <summary>
		/// Last choice of frame selector; if it and both frame lists are null at FRAME level,
		/// RetrieveDataSet throws.
		/// </summary>
		private DateTime[] m_FrameTimes;

		/// <summary>
		/// Passed to the SOP class lookup and to the association's Get call.
		/// </summary>
		private bool m_NoBulkData;

		private QueryRoot m_Root;

		private QueryLevel m_Level;

		/// <summary>
		/// Sent as the transfer syntax list for every presentation context requested in
		/// OpenAssociation.
		/// </summary>
		private string m_TransferSyntaxes;

		private string m_CallingAE;

		private string m_CalledAE;

		private string m_Node;

		private string m_Name;

		private string m_PatientID;

		private string m_DateOfBirth;

		private string m_StudyDate;

		private string m_Sex;

		/// <summary>
		/// Only Move reads this value.
		/// </summary>
		private string m_Destination;

		private string m_StudyUID;

		private string m_SeriesUID;

		private string m_InstanceUID;

		private int m_Port;

		/// <summary>
		/// Handlers stored here are attached to each association this class creates; the class
		/// never raises them itself.
		/// </summary>
		private Delegates.TlsInitiator InitiateTlsEvent;

		[NonSerialized]
		private Delegates.ResponseReceivedHandler ResponseReceivedEvent;

		public object Tag
		{
			get
			{
				return m_Tag;
			}
			set
			{
				m_Tag = value;
			}
		}

		public int[] SimpleFrameList
		{
			get
			{
				return m_SimpleFrameList;
			}
			set
			{
				m_SimpleFrameList = value;
			}
		}

		public int[] CalculatedFrameList
		{
			get
			{
				return m_CalculatedFrameList;
			}
			set
			{
				m_CalculatedFrameList = value;
			}
		}

		public DateTime[] FrameTimes
		{
			get
			{
				return m_FrameTimes;
			}
			set
			{
				m_FrameTimes = value;
			}
		}

		public bool NoBulkData
		{
			get
			{
				return m_NoBulkData;
			}
			set
			{
				m_NoBulkData = value;
			}
		}

		public QueryRoot Root
		{
			get
			{
				return m_Root;
			}
			set
			{
				m_Root = value;
			}
		}

		public QueryLevel Level
		{
			get
			{
				return m_Level;
			}
			set
			{
				m_Level = value;
			}
		}

		public string TransferSyntaxes
		{
			get
			{
				return m_TransferSyntaxes;
			}
			set
			{
				m_TransferSyntaxes = value;
			}
		}

		public string CallingAE
		{
			get
			{
				return m_CallingAE;
			}
			set
			{
				m_CallingAE = value;
			}
		}

		public string CalledAE
		{
			get
			{
				return m_CalledAE;
			}
			set
			{
				m_CalledAE = value;
			}
		}

		public string Node
		{
			get
			{
				return m_Node;
			}
			set
			{
				m_Node = value;
			}
		}

		public string DateOfBirth
		{
			get
			{
				return m_DateOfBirth;
			}
			set
			{
				m_DateOfBirth = value;
			}
		}

		public string StudyDate
		{
			get
			{
				return m_StudyDate;
			}
			set
			{
				m_StudyDate = value;
			}
		}

		public string Sex
		{
			get
			{
				return m_Sex;
			}
			set
			{
				m_Sex = value;
			}
		}

		public string Destination
		{
			get
			{
				return m_Destination;
			}
			set
			{
				m_Destination = value;
			}
		}

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		public string PatientID
		{
			get
			{
				return m_PatientID;
			}
			set
			{
				m_PatientID = value;
			}
		}

		public string StudyUID
		{
			get
			{
				return m_StudyUID;
			}
			set
			{
				m_StudyUID = value;
			}
		}

		public string SeriesUID
		{
			get
			{
				return m_SeriesUID;
			}
			set
			{
				m_SeriesUID = value;
			}
		}

		public string InstanceUID
		{
			get
			{
				return m_InstanceUID;
			}
			set
			{
				m_InstanceUID = value;
			}
		}

		public int Port
		{
			get
			{
				return m_Port;
			}
			set
			{
				m_Port = value;
			}
		}

		/// <summary>
		/// Starts every string property as empty rather than null, so building a data set never
		/// receives null from an unset property; root and level start as None and NONE.
		/// </summary>
		public DicomQuery()
		{
			m_FrameTimes = null;
			m_CalculatedFrameList = null;
			m_SimpleFrameList = null;
			Tag = null;
			InstanceUID = (TransferSyntaxes = "");
			Destination = (CalledAE = (Node = (Name = (PatientID = (StudyUID = (SeriesUID = (DateOfBirth = (StudyDate = (Sex = (CallingAE = ""))))))))));
			Root = QueryRoot.None;
			Level = QueryLevel.NONE;
			NoBulkData = false;
			Port = 0;
		}

		internal void ValidateQuery()
		{
			// Packs root and level into one key, the root value times 256 plus the level value;
			// for example, root 9 and level 1 give 2305. Only pairs in the list below pass, and
			// any other pair throws error 5 before any network work starts.
			int num = (int)Root * 256 + (int)Level;
			if (Array.IndexOf(new int[11]
			{
				257,
				258,
				259,
				260,
				514,
				515,
				516,
				2305,
				2306,
				1028,
				1029
			}, num) < 0)
			{
				throw new DicomException((DicomErrorSource)null, 5);
			}
		}

		public event Delegates.TlsInitiator InitiateTls
		{
			add
			{
				// Lock-free subscribe: read the current delegate, build the combined one, and swap
				// it in only if the field still holds what was read. If another thread changed it
				// in the meantime, the loop retries with that newer value.
				Delegates.TlsInitiator tlsInitiator = InitiateTlsEvent;
				Delegates.TlsInitiator tlsInitiator2;
				do
				{
					tlsInitiator2 = tlsInitiator;
					Delegates.TlsInitiator value2 = (Delegates.TlsInitiator)Delegate.Combine(tlsInitiator2, value);
					tlsInitiator = System.Threading.Interlocked.CompareExchange(ref InitiateTlsEvent, value2, tlsInitiator2);
				}
				while ((object)tlsInitiator != tlsInitiator2);
			}
			remove
			{
				// Same compare-and-swap loop as add, removing the handler instead of combining it.
				Delegates.TlsInitiator tlsInitiator = InitiateTlsEvent;
				Delegates.TlsInitiator tlsInitiator2;
				do
				{
					tlsInitiator2 = tlsInitiator;
					Delegates.TlsInitiator value2 = (Delegates.TlsInitiator)Delegate.Remove(tlsInitiator2, value);
					tlsInitiator = System.Threading.Interlocked.CompareExchange(ref InitiateTlsEvent, value2, tlsInitiator2);
				}
				while ((object)tlsInitiator != tlsInitiator2);
			}
		}

		public DicomDataSetCollection Find()
		{
			// Worklist roots are rejected with error 16 before the root/level check runs.
			if (Root == QueryRoot.ModalityWorklist)
			{
				throw new DicomException((DicomErrorSource)null, 16);
			}
			if (Root == QueryRoot.GeneralPurposeWorklist)
			{
				throw new DicomException((DicomErrorSource)null, 16);
			}
			ValidateQuery();
			// The identifier comes from QueryDataSet, so matching uses the current property
			// values.
			return Find(QueryDataSet());
		}

		public event Delegates.ResponseReceivedHandler ResponseReceived
		{
			add
			{
				Delegates.ResponseReceivedHandler responseReceivedHandler = ResponseReceivedEvent;
				Delegates.ResponseReceivedHandler responseReceivedHandler2;
				do
				{
					responseReceivedHandler2 = responseReceivedHandler;
					Delegates.ResponseReceivedHandler value2 = (Delegates.ResponseReceivedHandler)Delegate.Combine(responseReceivedHandler2, value);
					responseReceivedHandler = System.Threading.Interlocked.CompareExchange(ref ResponseReceivedEvent, value2, responseReceivedHandler2);
				}
				while ((object)responseReceivedHandler != responseReceivedHandler2);
			}
			remove
			{
				Delegates.ResponseReceivedHandler responseReceivedHandler = ResponseReceivedEvent;
				Delegates.ResponseReceivedHandler responseReceivedHandler2;
				do
				{
					responseReceivedHandler2 = responseReceivedHandler;
					Delegates.ResponseReceivedHandler value2 = (Delegates.ResponseReceivedHandler)Delegate.Remove(responseReceivedHandler2, value);
					responseReceivedHandler = System.Threading.Interlocked.CompareExchange(ref ResponseReceivedEvent, value2, responseReceivedHandler2);
				}
				while ((object)responseReceivedHandler != responseReceivedHandler2);
			}
		}

		private void OnResponseReceived(object sender, ResponseReceivedArgs e)
		{
			// Copying to a local means an unsubscribe on another thread between the null check and
			// the call cannot leave a null delegate to invoke.
			Delegates.ResponseReceivedHandler responseReceivedEvent = ResponseReceivedEvent;
			if (responseReceivedEvent != null)
			{
				// Re-raises the event with this query, not the association, as the sender.
				responseReceivedEvent(this, e);
			}
		}

		/// <summary>
		/// Only this overload validates nothing itself. It attaches the TLS handlers to the new
		/// association. The association is disposed on return.
		/// </summary>
		public DicomDataSetCollection Find(DicomDataSet Request)
		{
			using (DicomAssociation dicomAssociation = new DicomAssociation())
			{
				// Combines the currently stored handlers into the association's event; handlers
				// added here later do not reach this association.
				dicomAssociation.InitiateTls += InitiateTlsEvent;
				return Find(dicomAssociation, Request);
			}
		}

		public DicomDataSetCollection Find(DicomAssociation Association, DicomDataSet Request)
		{
			// The caller owns and disposes the supplied association; this method only opens, uses
			// and closes it.
			OpenAssociation(Association, DicomOperation.C_FIND);
			Association.Find(Root, Request);
			CloseAssociation(Association);
			// Read after closing; the collection holds the identifiers gathered during the find.
			return Association.ReturnedIdentifiers;
		}

		private void OpenAssociation(DicomAssociation association, DicomOperation operation)
		{
			// The primary context uses the SOP class chosen for this root and operation, and
			// NoBulkData is part of that lookup.
			AeTitle sopClass = BufferAllocator.SopClassFor(Root, operation, NoBulkData);
			association.RequestedContexts.Add(AeTitle.ToText(BufferAllocator.ResolveSopClass(sopClass)), TransferSyntaxes);
			if (operation == DicomOperation.C_GET)
			{
				// C-GET returns instances over the same association, so a context is also
				// requested for each abstract syntax that AssociationBase lists.
				foreach (string abstractSyntax in AssociationBase.GetAbstractSyntaxes())
				{
					AeTitle syntax = AeTitle.FromText(abstractSyntax);
					DicomContext item = association.RequestedContexts.Add(AeTitle.ToText(syntax), TransferSyntaxes);
					// When the registry value (default argument 1) is positive, every syntax
					// outside the Services group gets the requestor SCP role, so the peer may send
					// storage requests back on this association.
					if (DicomGlobal.GetRegWord("SetReverseRoleForDicomQueryCGET", 1) > 0 && !DicomGlobal.SOPClassGroup(SOPClassGroups.Services).Contains(AeTitle.ToText(syntax)))
					{
						item.RequestorSCPRole = true;
					}
				}
			}
			association.Open(Node, Port, CallingAE, CalledAE);
			// Subscribed only after Open returns, so responses during negotiation are not
			// forwarded; CloseAssociation removes this subscription again.
			association.ResponseReceived += OnResponseReceived;
			// A successful open is not enough: if no agreed context exists under key 1, error 409
			// is thrown naming the operation and root.
			if (!association.AgreedContexts.Exists(1))
			{
				throw new DicomException((DicomErrorSource)null, 409, operation.ToString(), Root.ToString());
			}
		}

		private void CloseAssociation(DicomAssociation association)
		{
			// Unsubscribing before Close means nothing raised during closing reaches this object's
			// event.
			association.ResponseReceived -= OnResponseReceived;
			association.Close();
		}

		public DicomDataSetCollection Get()
		{
			// Builds the identifier with RetrieveDataSet, not QueryDataSet, so only identifying
			// keys down to the level are sent.
			return Get(RetrieveDataSet());
		}

		public DicomDataSetCollection Get(DicomDataSet Request)
		{
			// Validation happens before the association is created.
			ValidateQuery();
			using (DicomAssociation dicomAssociation = new DicomAssociation())
			{
				dicomAssociation.InitiateTls += InitiateTlsEvent;
				OpenAssociation(dicomAssociation, DicomOperation.C_GET);
				dicomAssociation.Get(Root, Request, NoBulkData);
				CloseAssociation(dicomAssociation);
				// Returns the instances received during the get, read after closing.
				return dicomAssociation.ReturnedInstances;
			}
		}

		public DicomDataSet Move()
		{
			return Move(RetrieveDataSet());
		}

		public DicomDataSet Move(DicomDataSet Request)
		{
			ValidateQuery();
			using (DicomAssociation dicomAssociation = new DicomAssociation())
			{
				dicomAssociation.InitiateTls += InitiateTlsEvent;
				OpenAssociation(dicomAssociation, DicomOperation.C_MOVE);
				// The returned data set is the association's LastCommand rather than any
				// instances.
				dicomAssociation.Move(Root, Destination, Request);
				CloseAssociation(dicomAssociation);
				return dicomAssociation.LastCommand;
			}
		}

		internal string LevelName(QueryLevel level)
		{
			// IMAGE maps to a fixed literal; every other level uses its enum name, which callers
			// convert to upper case.
			if (level == QueryLevel.IMAGE)
			{
				return "IMAGE";
			}
			return level.ToString();
		}

		public DicomDataSet RetrieveDataSet()
		{
			DicomDataSet result = new DicomDataSet(ValidationTypes.ForQuery);
			result.AddString(Keyword.QueryRetrieveLevel, LevelName(Level).ToUpper());
			// A composite-instance retrieval identifies the target by SOP instance alone; no
			// patient, study or series keys are sent.
			if (Root == QueryRoot.CompositeInstance)
			{
				result.AddString(Keyword.SOPInstanceUID, InstanceUID);
				if (Level == QueryLevel.FRAME)
				{
					// Frame selectors are tried in a fixed order and only the first non-null one
					// is sent. For example, when both lists are set, CalculatedFrameList is
					// ignored.
					if (SimpleFrameList != null)
					{
						result.Add(Keyword.SimpleFrameList, SimpleFrameList);
					}
					else if (CalculatedFrameList != null)
					{
						result.Add(Keyword.CalculatedFrameList, CalculatedFrameList);
					}
					else
					{
						if (FrameTimes == null)
						{
							throw new DicomException(550);
						}
						result.Add(Keyword.TimeRange, FrameTimes);
					}
				}
			}
			else
			{
				// Hierarchical roots send keys from patient down to the level. PATIENT sends only
				// PatientID, STUDY adds the study UID, SERIES adds the series UID, and any other
				// level also adds the instance UID.
				result.AddString(Keyword.PatientID, PatientID);
				if (Level != QueryLevel.PATIENT)
				{
					result.AddString(Keyword.StudyInstanceUID, StudyUID);
					if (Level != QueryLevel.STUDY)
					{
						result.AddString(Keyword.SeriesInstanceUID, SeriesUID);
						if (Level != QueryLevel.SERIES)
						{
							result.AddString(Keyword.SOPInstanceUID, InstanceUID);
						}
					}
				}
			}
			return result;
		}

		public DicomDataSet QueryDataSet()
		{
			DicomDataSet dicomDataSet = new DicomDataSet(ValidationTypes.ForQuery);
			// Every level carries the level name, the patient ID and an empty retrieve AE title
			// for the peer to fill in.
			dicomDataSet.AddString(Keyword.QueryRetrieveLevel, LevelName(Level).ToUpper());
			dicomDataSet.AddString(Keyword.PatientID, PatientID);
			dicomDataSet.AddEmpty(Keyword.RetrieveAETitle);
			// Only a patient-root query at PATIENT level leaves out the study UID.
			if (Level != QueryLevel.PATIENT || Root != QueryRoot.Patient)
			{
				dicomDataSet.AddString(Keyword.StudyInstanceUID, StudyUID);
			}
			// Compares the raw integer values of two different enums; patient name, birth date and
			// sex are added only when those values are equal.
			if ((int)Level == (int)Root)
			{
				dicomDataSet.AddString(Keyword.PatientName, Name);
				// Dates pass through FormatAs with the DA type before they are added.
				dicomDataSet.AddString(Keyword.PatientBirthDate, BufferAllocator.FormatAs(DateOfBirth, (CVRType)"DA"));
				dicomDataSet.AddString(Keyword.PatientSex, Sex);
			}
			if (Level == QueryLevel.PATIENT)
			{
				return dicomDataSet;
			}
			// Empty elements ask the peer to return those attributes for each match.
			if (Level == QueryLevel.STUDY)
			{
				dicomDataSet.AddString(Keyword.StudyDate, BufferAllocator.FormatAs(StudyDate, (CVRType)"DA"));
				dicomDataSet.AddEmpty(Keyword.StudyTime);
				dicomDataSet.AddEmpty(Keyword.AccessionNumber);
				dicomDataSet.AddEmpty(Keyword.StudyID);
				dicomDataSet.AddEmpty(Keyword.ReferringPhysicianName);
				dicomDataSet.AddEmpty(Keyword.StudyDescription);
				dicomDataSet.AddEmpty(Keyword.PatientAge);
				dicomDataSet.AddEmpty(Keyword.PatientSize);
				dicomDataSet.AddEmpty(Keyword.PatientWeight);
				return dicomDataSet;
			}
			// Every level below STUDY carries the series UID; levels other than SERIES and IMAGE
			// get nothing further.
			dicomDataSet.AddString(Keyword.SeriesInstanceUID, SeriesUID);
			if (Level == QueryLevel.SERIES)
			{
				dicomDataSet.AddEmpty(Keyword.Modality);
				dicomDataSet.AddEmpty(Keyword.SeriesDescription);
				dicomDataSet.AddEmpty(Keyword.SeriesNumber);
				dicomDataSet.AddEmpty(Keyword.BodyPartExamined);
			}
			else if (Level == QueryLevel.IMAGE)
			{
				// Image level matches on the instance UID and asks for class, number and pixel
				// layout attributes.
				dicomDataSet.AddString(Keyword.SOPInstanceUID, InstanceUID);
				dicomDataSet.AddEmpty(Keyword.SOPClassUID);
				dicomDataSet.AddEmpty(Keyword.InstanceNumber);
				dicomDataSet.AddEmpty(Keyword.SamplesPerPixel);
				dicomDataSet.AddEmpty(Keyword.Rows);
				dicomDataSet.AddEmpty(Keyword.Columns);
				dicomDataSet.AddEmpty(Keyword.BitsAllocated);
				dicomDataSet.AddEmpty(Keyword.BitsStored);
				dicomDataSet.AddEmpty(Keyword.PixelRepresentation);
			}
			return dicomDataSet;
		}
	}
}
