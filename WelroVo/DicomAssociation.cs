using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Net.Sockets;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelroVo
{
	/// <summary>
	/// Class used to establishing an association with an Application Entity and
	/// exchange DICOM information.
	/// </summary>

	public class DicomAssociation : IDisposable
	{

		private static readonly Dictionary<ushort, DicomAssociation> moveOriginators = new Dictionary<ushort, DicomAssociation>();
		internal DicomAssociation.ConnectionState connectionState = DicomAssociation.ConnectionState.Idle;
		internal bool ShouldAbort = false;
		internal DicomCommand CurrentCommand;
		internal ushort MessageId;
		internal volatile bool CancelRequested = false;
		internal volatile bool CancelCompleted = false;

		public DicomAssociation()
		{
			serverReference = null;
			connectionState = DicomAssociation.ConnectionState.Idle;
		}

		private ushort currentMessageId;
		public ushort? CustomMessageID = null;
		private DicomContextCollection requestedContexts = new DicomContextCollection();
		internal UidString metaSopUid;
		internal System.WeakReference serverReference;
		internal AssociationHandler socket;
		private WriteBehaviours writeBehaviour;
		private ReadBehaviours readBehaviour;
		private object tag;
		private DicomUserIdentity identity;
		private DateTime connectionDateTime;
		private static bool defaultThrowStatusException;
		private readonly DicomDataSetCollection returnedIdentifiers = new DicomDataSetCollection();
		private readonly DicomDataSetCollection returnedInstances = new DicomDataSetCollection();
		private readonly List<int> statuses = new List<int>();
		private bool throwStatusException = DefaultThrowStatusException;
		private bool checkForCancel = true;
		private WelroVo.EventArguments.QueryReceivedArgs requestingQuery;
		private DicomDataSet request;
		private readonly DicomDataSetCollection returnedCommands = new DicomDataSetCollection();

		/// <summary>
		/// The class used to store a user defined object 
		/// </summary>

		public Object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}

		internal ushort DatasetPresentValue
		{
			get { return (ushort)DicomGlobal.GetRegWord("DatasetPresentValue", 258); }
		}

		/// <summary>
		/// The user identity (DicomUserIdentity ) provided when requested
		/// by the remote Application Entity.
		/// </summary>

		public DicomUserIdentity Identity
		{
			get
			{
				return this.identity;
			}
			set
			{
				this.identity = value;
			}
		}

		/// <summary>
		/// The time stamp when this connection is set.
		/// </summary>

		public DateTime ConnectionDateTime
		{
			get
			{
				return connectionDateTime;
			}
			internal set
			{
				connectionDateTime = value;
			}
		}

		/// <summary>
		/// The global default for the Throw Exception on Status property. 
		/// If this property is set to true, an exception will be thrown when the association
		/// receives a status that is not deemed successful. 
		/// </summary>

		public static bool DefaultThrowStatusException
		{
			get { return DicomAssociation.defaultThrowStatusException; }
			set { DicomAssociation.defaultThrowStatusException = value; }
		}

		public bool ThrowStatusException
		{
			get { return throwStatusException; }
			set { throwStatusException = value; }
		}

		public bool IsOpen
		{
			get
			{
				if (socket != null)
				{
					return socket.CanRelease();
				}
				return false;
			}
		}

		/// <summary>
		/// The log level for the file logging (in WelroVo.Enums.LogLevel)
		/// </summary>

		public WelroVo.Enums.LogLevel LogLevel
		{
			get
			{
				return socket.FileLogLevel;
			}
			set
			{
				socket.SetFileLogLevel(value);
			}
		}

		/// <summary>
		/// REads the Implementation Name when connected only
		/// </summary>

		public string ImplementationName
		{
			get
			{
				if (AgreedContexts == null)
				{
					return "";
				}
				if (AgreedContexts.Count == 0)
				{
					return "";
				}
				if (AgreedContexts.Registry.ImplementationVersion == null)
				{
					return "";
				}
				return UidString.ToStringValue(AgreedContexts.Registry.ImplementationVersion.SyntaxUid);
			}
		}

		/// <summary>
		/// REads the Implementation UId when connected only
		/// </summary>

		public string ImplementationUID
		{
			get
			{
				if (AgreedContexts == null)
				{
					return "";
				}
				if (AgreedContexts.Count == 0)
				{
					return "";
				}
				if (AgreedContexts.Registry.ImplementationClass == null)
				{
					return "";
				}
				return UidString.ToStringValue(AgreedContexts.Registry.ImplementationClass.SyntaxUid);
			}
		}

		/// <summary>
		/// Used only in a query is in progress to determine whether the query has been cancelled by
		/// the remote machine
		/// </summary>

		public bool CheckForCancel
		{
			get { return checkForCancel; }
			set { checkForCancel = value; }
		}

		private AssociationHandler NonNullSocket
		{
			get
			{
				if (socket == null)
				{
					// Error 93 is raised when there is no socket.
					throw new DicomException(null, 93);
				}
				return socket;
			}
		}

		private AssociationHandler CheckedSocket
		{
			get
			{
				if (socket == null)
				{
					throw new DicomException(null, 93);
				}
				// CheckedSocket also requires a socket that can still be released, meaning the
				// association is open.
				if (!socket.CanRelease())
				{
					throw new DicomException(null, 93);
				}
				return socket;
			}
		}

		/// <summary>
		/// The number identifying this association.
		/// </summary>

		public int AssociationNumber
		{
			get
			{
				AssociationHandler handler = socket;
				if (handler == null)
				{
					return 0;
				}
				return handler.id;
			}
		}

		/// <summary>
		/// In a C-MOVE or C-GET this returns the query that started the move/get.
		/// </summary>

		public WelroVo.EventArguments.QueryReceivedArgs RequestingQuery
		{
			get { return requestingQuery; }
			set { requestingQuery = value; }
		}

		/// <summary>
		/// The stream used as the communications channel. 
		/// </summary>

		public System.IO.Stream SslStream
		{
			get { return socket.GetTransport().Stream(); }
		}

		/// <summary>
		/// The request data set (DicomDataSet) received from the client.
		/// </summary>

		public DicomDataSet Request
		{
			get
			{
				return request;
			}
			private set
			{
				request = value;
			}
		}

		/// <summary>
		/// The returned commands (DicomDataSetCollection) from the Application Entity.
		/// </summary>

		public DicomDataSetCollection ReturnedCommands
		{
			get { return returnedCommands; }
		}

		/// <summary>
		/// The returned statuses of the operations
		/// </summary>

		public int[] Status
		{
			get
			{
				// Returns a copy, so callers cannot alter the recorded statuses.
				int[] result = DicomHelpers.CreateIntArray(this.statuses.Count);
				this.statuses.CopyTo(result);
				return result;
			}
		}

		private string coercionSop;

		/// <summary>
		/// This property should be set if you want to return a different SOP Class than that
		/// requested. This should only be set in the SendInstances methods
		/// </summary>

		public string CoercionSOP
		{
            get
            {
                return coercionSop;
            }
            set
            {
                coercionSop = value;
            }
        }

		private DicomAssociation moveOriginator;

		/// <summary>
		/// This property is set internally when a C-MOVE request is received, so that the MovingAE 
		/// can send back status updates after receiving each c-store
		/// </summary>

		public DicomAssociation MoveOriginator
		{
			get
			{
				return moveOriginator;
			}
			private set
			{
				moveOriginator = value;
			}
        }

        /// <summary>
        /// The SOP Class passed in the meta-part of the DICOM file, when 
        /// received/read by one of the ReceivedFile or Read events
        /// </summary>

        public string MetaSOPClass
		{
			get { return UidString.ToStringValue(this.metaSopUid); }
			set { this.metaSopUid = UidString.FromString(value); }
		}

		/// <summary>
		/// The SOP InstanceUD of the last image (C-STORE) received by the remote AE
		/// </summary>

		public string LastInstanceUID
		{
			get
			{
				if (LastCommand != null)
				{
					return LastCommand.GetAttributeByKeyword(Enums.Keyword.AffectedSOPInstanceUID).String;
				}
				return "";
			}
		}

		/// <summary>
		/// The last command received form remote AE
		/// </summary>

		public DicomDataSet LastCommand
		{
			get
			{
				if (ReturnedCommands.Count > 0)
				{
					return ReturnedCommands[ReturnedCommands.Count - 1];
				}
				return DicomDataSet.Empty;
			}
		}

		/// <summary>
		/// Returns the last operation requested. If none have been requested, returns NONE
		/// </summary>
		public WelroVo.Enums.DicomOperation LastOperation
		{
			get
			{
				if (LastCommand != null)
				{
					return (WelroVo.Enums.DicomOperation)LastCommand.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16();
				}
				return WelroVo.Enums.DicomOperation.NONE;
			}
		}

		/// <summary>
		/// The error comment in an error report e.g.
		/// (normally related to the Failed status of an operation
		/// </summary>
		public string LastError
		{
			get
			{
				if (LastCommand != null)
				{
					return LastCommand.GetAttributeByKeyword(WelroVo.Enums.Keyword.ErrorComment).String;
				}
				return "";
			}
		}

		/// <summary>
		/// The list of (presentation) requested contexts for negotiation
		/// </summary>

		public DicomContextCollection RequestedContexts
		{
			get
			{
				// Requested contexts are negotiation input, so they are not available once the
				// association is connected, and reading them then raises error 509.
				if (connectionState == DicomAssociation.ConnectionState.Connected)
				{
					throw new DicomException(509);
				}
				return requestedContexts;
			}
		}

		/// <summary>
		/// The agreed presentation contexts
		/// </summary>

		public DicomContextCollection AgreedContexts
		{
			get
			{
				return socket.PresentationContexts;
			}
		}

		/// <summary>
		/// Whether the operation has been cancelled (set through the Cancel member)
		/// </summary>

		public bool Cancelled
		{
			get
			{
				if (CancelRequested)
				{
					return true;
				}
				return CancelCompleted;
			}
		}

		/// <summary>
		/// The command in the current association. e.command should be used from the
		/// event handler, and association.command for DICOM async operations
		/// </summary>

		[Obsolete("This property should be replaced by OperationBaseArgs.Command (e.Command) which also handles DICOM Asynchronous operations")]
		public DicomDataSet Command
		{
			get
			{
				return CurrentCommand.DataSet;
			}
		}

		/// <summary>
		/// The local IP for the association
		/// </summary>

		public string LocalIP
		{
			get { return GetParameters().Subtitle; }
		}

		/// <summary>
		/// The local port for the association
		/// </summary>

		public long LocalPort
		{
			get { return GetParameters().Flags; }
		}

		/// <summary>
		/// The number of bytes received
		/// </summary>

		public long BytesReceived
		{
			get
			{
				AssociationHandler handler = socket;
				if (handler != null)
				{
					return handler.bytesRead;
				}
				return 0L;
			}
		}

		/// <summary>
		/// The number of bytes sent
		/// </summary>

		public long BytesSent
		{
			get
			{
				AssociationHandler handler = socket;
				if (handler != null)
				{
					return handler.bytesWritten;
				}
				return 0L;
			}
		}

		/// <summary>
		/// The calling application entity title of the association
		/// </summary>

		public string CallingAET
		{
			get
			{
				return global::ViewerState.TrimmedText.ToText(GetParameters().BackupValue);
			}
		}

		/// <summary>
		/// The called application entity title of the association
		/// </summary>

		public string CalledAET
		{
			get
			{
				return global::ViewerState.TrimmedText.ToText(GetParameters().PrimaryValue);
			}
		}

		/// <summary>
		/// The remote IP address for the association
		/// </summary>

		public string RemoteIP
		{
			get { return GetParameters().Title; }
		}

		/// <summary>
		/// The last DICOM status returned by the Application Entity. Used to determine whether an
		/// operation has succeeded.
		/// </summary>

		public int LastStatus
		{
			get
			{
				if (statuses.Count == 0)
				{
					// Returns -1 when no status has been received since the last reset.
					return -1;
				}
				return statuses[statuses.Count - 1];
			}
		}

		/// <summary>
		/// The destination application antity title for some operations.
		/// </summary>

		[Obsolete("This method should be replaced by QueryReceivedArgs.Destination (e.Destination) which also handles DICOM Asynchronous operations")]
		public string Destination
		{
			get
			{
				return CurrentCommand.DataSet.GetAttributeByKeyword(WelroVo.Enums.Keyword.MoveDestination).String;
			}
		}

		/// <summary>
		/// The returned identifier from a C-FIND request
		/// </summary>

		public DicomDataSet ReturnedIdentifier
		{
			get
			{
				if (ReturnedIdentifiers.Count > 0)
				{
					if (ReturnedIdentifiers[0] != null)
					{
						return ReturnedIdentifiers[0];
					}
					return new DicomDataSet();
				}
				return new DicomDataSet();
			}
		}

		/// <summary>
		/// The returned identifiers from a C-FIND request
		/// </summary>

		public DicomDataSetCollection ReturnedIdentifiers
		{
			get
			{
				if (returnedIdentifiers != null)
				{
					return returnedIdentifiers;
				}
				return new DicomDataSetCollection();
			}
		}

		/// <summary>
		/// The C-MOVE Instances from a move request
		/// </summary>

		public DicomDataSetCollection ReturnedInstances
		{
			get
			{
				if (returnedInstances != null)
				{
					return returnedInstances;
				}
				return new DicomDataSetCollection();
			}
		}

		/// <summary>
		/// Whether the UIDs of instances are changed when they are sent with lossy compression.
		/// </summary>

		[Obsolete("This property has been superceded by WriteBehaviours.ChangeLossyUIDs, which is more flexible, including use when writing files")]
		public bool ChangeLossyUIDs
		{
			get
			{
				AssociationHandler handler = socket;
				if (handler != null)
				{
					return handler.GetWriteBehaviours().ChangeLossyUIDs;
				}
				return false;
			}
			set
			{
				AssociationHandler handler = socket;
				if (handler != null)
				{
					handler.GetWriteBehaviours().ChangeLossyUIDs = value;
				}
			}
		}

		/// <summary>
		/// The preferred (presentation context) transfer syntax
		/// </summary>

		public string PreferredTS
		{
			get
			{
				return preferredTs;
			}
			set
			{
				this.preferredTs = value;
			}
		}

		private string preferredTs;

		/// <summary>
		/// The preferred (presentation context) transfer syntax list
		/// </summary>

		public IEnumerable<string> PreferredTSList
		{
			get
			{
				return preferredTsList;
			}
			set
			{
				this.preferredTsList = value;
			}
		}

		private IEnumerable<String> preferredTsList;

		/// <summary>
		/// The preferred presentation context ID
		/// </summary>

		public byte PreferredPCID
		{
			get
			{
				return this.preferredPcid;
			}
			set
			{
				this.preferredPcid = value;
			}
		}

		private byte preferredPcid;

		/// <summary>
		/// The read behaviours used by this association
		/// </summary>

		public ReadBehaviours ReadBehaviour
		{
            get
            {
                if (this.readBehaviour == null)
                {
                    // Each association gets its own lazily made copy of the global default, so
                    // changes here do not affect other associations.
                    this.readBehaviour = ReadBehaviours.CloneBehaviours(DicomGlobal.DefaultReadBehaviour);
                }
                return this.readBehaviour;
            }
            set
            {
                this.readBehaviour = value;
            }
        }
		

		/// <summary>
		/// The write behaviours used by this association
		/// </summary>

		public WriteBehaviours WriteBehaviour
		{
			get
			{
				if (this.writeBehaviour == null)
				{
					this.writeBehaviour = WriteBehaviours.Copy(DicomGlobal.DefaultWriteBehaviour);
				}
				return this.writeBehaviour;
			}
			set
			{
				this.writeBehaviour = value;
			}
		}

		/// <summary>
		/// Disposes of the resources
		/// </summary>

		public virtual void Dispose()
		{
			Close();
			System.GC.SuppressFinalize(this);
		}

		internal Stream OnInitiateTls(Stream stream, string host, int port)
		{
			Delegates.TlsInitiator handler = this.InitiateTls;
			if (handler == null)
			{
				return stream;
			}
			return handler(stream, host, port);
		}

		/// <summary>
		/// The event which fires when a TLS stream is to be set up on an outgoing connection
		/// </summary>

		public event Delegates.TlsInitiator InitiateTls;

		/// <summary>
		/// The event which fires when a response is received from the remote Application Entity
		/// </summary>

		public event Delegates.ResponseReceivedHandler ResponseReceived;

		/// <summary>
		/// The event which fires when an N-EVENT-Report is received by this Application Entity
		/// </summary>

		public event Delegates.N_Event_ReportHandler N_Event_Report;

		/// <summary>
		/// The presentation context associated with this SOP Class and Preferred TS values
		/// </summary>

		public byte PcidFor(string SOPClass)
		{
			return CheckedSocket.NegotiatePresentationContext(UidString.FromString(SOPClass), PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
		}

		private void SendNormalisedRequest(WelroVo.Enums.DicomOperation operation, UidString instanceUid, UidString sopClassUid, DicomDataSet dataSet, int typeId)
		{
			this.ClearResults();
			string sopClass;
			// A MetaSOPClass set on the association overrides the SOP class when choosing the
			// presentation context. The command itself still carries the sopClassUid argument.
			if (UidString.IsNull(this.metaSopUid))
			{
				sopClass = UidString.ToStringValue(sopClassUid);
			}
			else
			{
				sopClass = UidString.ToStringValue(this.metaSopUid);
			}
			CheckedSocket.SelectPresentationContext(UidString.FromString(sopClass), PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
			DicomDataSet command = new DicomDataSet(Enums.ValidationTypes.None);
			DicomDataSet response = new DicomDataSet(Enums.ValidationTypes.None);
			DicomDataSet data = null;
			if (dataSet != null)
			{
				data = dataSet;
			}
			command.AddUShortAttribute(Enums.Keyword.CommandField, (ushort)operation);
			// A custom message ID applies only while the CustomMessageID registry word is
			// positive. Otherwise, or when CustomMessageID is null, IDs come from the shared
			// counter.
			if (DicomGlobal.GetRegWord("CustomMessageID", 0) > 0)
			{
				this.currentMessageId = CustomMessageID ?? AssociationHandler.NextMessageId();
			}
			else
			{
				this.currentMessageId = AssociationHandler.NextMessageId();
			}
			command.AddUShortAttribute(Enums.Keyword.MessageID, this.currentMessageId);
			if (operation == WelroVo.Enums.DicomOperation.N_ACTION)
			{
				command.AddUShortAttribute(Enums.Keyword.ActionTypeID, (ushort)typeId);
			}
			if (operation == WelroVo.Enums.DicomOperation.N_EVENT_REPORT)
			{
				command.AddUShortAttribute(Enums.Keyword.EventTypeID, (ushort)typeId);
			}
			// N-EVENT-REPORT and N-CREATE use the Affected UIDs. The instance UID is left out when
			// empty so the peer can assign one. All other N-operations always send the Requested
			// pair.
			if (operation == WelroVo.Enums.DicomOperation.N_EVENT_REPORT || operation == WelroVo.Enums.DicomOperation.N_CREATE)
			{
				command.AddStringAttribute(Enums.Keyword.AffectedSOPClassUID, UidString.ToStringValue(sopClassUid));
				if (UidString.DiffersFromString(instanceUid, ""))
				{
					command.AddStringAttribute(Enums.Keyword.AffectedSOPInstanceUID, UidString.ToStringValue(instanceUid));
				}
			}
			else
			{
				command.AddStringAttribute(Enums.Keyword.RequestedSOPClassUID, UidString.ToStringValue(sopClassUid));
				command.AddStringAttribute(Enums.Keyword.RequestedSOPInstanceUID, UidString.ToStringValue(instanceUid));
			}
			// N-GET never carries a data set. Its attributes only name the tags to be fetched,
			// through the Attribute Identifier List. Other operations send the data set only when
			// it is non-null and non-empty.
			if (operation != WelroVo.Enums.DicomOperation.N_GET && data != null && data.Count > 0)
			{
				command.AddUShortAttribute(Enums.Keyword.CommandDataSetType, DatasetPresentValue);
				command.IdentifierDataSet = data;
			}
			else
			{
				command.AddUShortAttribute(Enums.Keyword.CommandDataSetType, 0x101);
				command.IdentifierDataSet = null;
				if (operation == WelroVo.Enums.DicomOperation.N_GET)
				{
					// Each attribute contributes one group word and one element word, which is 4
					// bytes, so halving the byte length gives the word count. For example, three
					// attributes give 12, which becomes a 6-entry ushort array.
					long identifierLength = data != null ? data.Count * 4 : 0;
					if (identifierLength > 0)
					{
						ushort[] tags = DicomHelpers.CreateUShortArray(identifierLength / 2L);
						int index = 0;
						foreach (DicomAttribute attribute in data)
						{
							tags[index++] = attribute._Group;
							tags[index++] = attribute._Element;
						}
						DicomAttribute identifierList = new DicomAttribute(Enums.Keyword.AttributeIdentifierList, tags, command);
						command.Add(identifierList);
					}
				}
			}
			// Sends the command and then blocks for exactly one reply. The reply is recorded and
			// may raise ResponseReceived before its command field is checked. A status exception
			// therefore takes precedence over a mismatched reply type.
			this.socket.ReadFrom(command, ScanMode.Small);
			this.socket.ReadFrom(response, ScanMode.Default);
			this.ProcessResponse(response);
			// A reply's command field is the request's field with bit 0x8000 set. For example,
			// N-GET 0x0110 expects 0x8110. Any other field raises error 404 carrying the received
			// value.
			if (response.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16() != (ushort)operation + 0x8000)
			{
				throw new DicomException(this.socket, 404, response.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16());
			}
		}

		private void SendFiles(IEnumerable<String> fileNames)
		{
			this.ClearResults();
			// The file names are enumerated once to count them and again to send. Each file is
			// loaded, sent alone and disposed. A cancel stops the loop between files.
			int currentCount = Enumerable.Count(fileNames);
			try
			{
				if (RequestingQuery != null && RequestingQuery.NumberRemaining < currentCount)
				{
					RequestingQuery.NumberRemaining = currentCount;
					RequestingQuery.NumberCompleted = 0;
					RequestingQuery.NumberWarning = 0;
					RequestingQuery.NumberFailed = 0;
				}
				using (IEnumerator<string> enumerator = fileNames.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						string fileName = enumerator.Current;
						if (CancelRequested)
						{
							return;
						}
						DicomDataSet dataSet = new DicomDataSet(fileName, null);
						try
						{
							DicomDataSetCollection dataSets = new DicomDataSetCollection();
							dataSets.Add(dataSet);
							this.SendInstancesCore(dataSets, null);
						}
						finally
						{
							if (dataSet != null)
							{
								((IDisposable)dataSet).Dispose();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogException(null, e, "Error Hanlding File");
				throw;
			}
		}

		internal void SendOperationResponse(WelroVo.EventArguments.OperationBaseArgs args)
		{
			this.SendStatus((ushort)args.Status, args.Incoming, args.Errors, args.ResultDataSet);
		}

		internal void SendStatus(ushort statusValue, DicomCommand command, DicomDataSet errors, DicomDataSet result)
		{
			// After a cancel, no further responses are sent, so the peer never sees replies
			// following the cancel status.
			if (CancelRequested)
			{
				return;
			}
			DicomDataSet commandSet = command.DataSet;
			WelroVo.Enums.DicomOperation oper = command.Operation;
			DicomDataSet response = DicomServer.CreateResponse(commandSet);
			if (result != null && result.Count != 0)
			{
				response.IdentifierDataSet = result;
				response.AddUShortAttribute(Enums.Keyword.CommandDataSetType, DatasetPresentValue);
			}
			else
			{
				response.IdentifierDataSet = null;
				response.AddUShortAttribute(Enums.Keyword.CommandDataSetType, 0x101);
			}
			if (oper == WelroVo.Enums.DicomOperation.C_GET || oper == WelroVo.Enums.DicomOperation.C_MOVE)
			{
				// For C-GET and C-MOVE, the sub-operation counters are attached only for these
				// statuses: success, 0xA702, cancel (0xFE00), warning 0xB000 and pending 0xFF00.
				// Each counter is truncated to 16 bits. RequestingQuery is dereferenced here
				// without a null check.
				if (statusValue == 0 || statusValue == 0xA702 || statusValue == 0xFE00 || statusValue == 0xB000 || statusValue == 0xFF00)
				{
					response.AddUShortAttribute(Enums.Keyword.NumberOfRemainingSuboperations, (ushort)RequestingQuery.NumberRemaining);
					response.AddUShortAttribute(Enums.Keyword.NumberOfCompletedSuboperations, (ushort)RequestingQuery.NumberCompleted);
					response.AddUShortAttribute(Enums.Keyword.NumberOfFailedSuboperations, (ushort)RequestingQuery.NumberFailed);
					response.AddUShortAttribute(Enums.Keyword.NumberOfWarningSuboperations, (ushort)RequestingQuery.NumberWarning);
				}
				else if ((statusValue == 0xA701 || statusValue == 0xA801 || statusValue == 0xA900 || statusValue >> 12 == 12) && RequestingQuery != null)
				{
					DicomAttribute errorComment = RequestingQuery.Errors.GetAttributeByKeyword(Enums.Keyword.ErrorComment);
					DicomAttribute offendingElement = RequestingQuery.Errors.GetAttributeByKeyword(Enums.Keyword.OffendingElement);
					if (errorComment.ExistsWithValue)
					{
						response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Enums.Keyword.ErrorComment));
					}
					if ((statusValue >> 8 == 169 || statusValue >> 12 == 12) && offendingElement.ExistsWithValue)
					{
						response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Enums.Keyword.OffendingElement));
					}
				}
			}
			else if (oper == WelroVo.Enums.DicomOperation.N_CREATE && commandSet.GetAttributeByKeyword(Enums.Keyword.AffectedSOPInstanceUID).String == "")
			{
				string instanceUid = result != null ? result.GetAttributeByKeyword(Enums.Keyword.SOPInstanceUID).String : null;
				if (instanceUid != "")
				{
					response.AddStringAttribute(Enums.Keyword.AffectedSOPInstanceUID, instanceUid);
				}
			}
			// For 0xA7xx, 0xA9xx and 0xCxxx statuses, the caller's errors data set supplies the
			// Error Comment. Offending Element is added only for 0xA9xx and 0xCxxx.
			if ((statusValue >> 8 == 167 || statusValue >> 8 == 169 || statusValue >> 12 == 12) && errors != null)
			{
				if (errors.GetAttributeByKeyword(Enums.Keyword.ErrorComment).ExistsWithValue)
				{
					response.Add(errors.GetAttributeByKeyword(Enums.Keyword.ErrorComment));
				}
				if ((statusValue >> 8 == 169 || statusValue >> 12 == 12) && errors.GetAttributeByKeyword(Enums.Keyword.OffendingElement).ExistsWithValue)
				{
					response.Add(errors.GetAttributeByKeyword(Enums.Keyword.OffendingElement));
				}
			}
			// A response to a normalised (N-) operation is final, so further ResponseReceived
			// events are suppressed from this point on.
			if (IsNormalisedOperation(command))
			{
				ShouldAbort = true;
			}
			try
			{
				// Before replying to C-FIND, C-GET or C-MOVE, any data already waiting is read. It
				// must be a C-CANCEL (0x0FFF); anything else is a protocol error (517). The check
				// is skipped when the outgoing status is already cancel (0xFE00).
				if ((oper == WelroVo.Enums.DicomOperation.C_FIND || oper == WelroVo.Enums.DicomOperation.C_GET || oper == WelroVo.Enums.DicomOperation.C_MOVE)
					&& CheckForCancel && statusValue != 0xFE00 && this.socket.HasPendingData())
				{
					DicomDataSet incoming = new DicomDataSet();
					this.socket.ReadFrom(incoming, ScanMode.Default);
					if (incoming[Enums.Keyword.CommandField].ReadUInt16() != 0x0FFF)
					{
						throw new DicomException(this.socket, 517);
					}
					this.OnQueryCancelled(command, this.socket);
				}
				response.AddUShortAttribute(Enums.Keyword.Status, statusValue);
				// OnQueryCancelled may have set CancelRequested. In that case the cancel status
				// has already been sent, and this response is dropped.
				if (!CancelRequested)
				{
					this.socket.SelectPresentationContext(UidString.FromString("REPLY"), command.Priority, UidString.FromString(""), null);
					this.socket.ReadFrom(response, ScanMode.Small);
				}
			}
			finally
			{
				// Any final status, meaning anything other than pending 0xFF00 or 0xFF01, ends the
				// exchange, even when the send throws. The calling loops in SendResponses check
				// this flag to stop.
				if ((statusValue != 0xFF00 && statusValue != 0xFF01) || IsNormalisedOperation(command))
				{
					ShouldAbort = true;
				}
			}
		}

		private void SendQuery(WelroVo.Enums.DicomOperation operation, UidString sopClassUid, DicomDataSet identifier, string destination)
		{
			try
			{
				this.ClearResults();
				CheckedSocket.SelectPresentationContext(sopClassUid, PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
				if (DicomGlobal.GetRegWord("CustomMessageID", 0) > 0)
				{
					this.currentMessageId = CustomMessageID ?? AssociationHandler.NextMessageId();
				}
				else
				{
					this.currentMessageId = AssociationHandler.NextMessageId();
				}
				// While a query is in flight, its message ID is registered globally. This lets an
				// incoming C-STORE on another association that carries this ID as Move Originator
				// Message ID find this association through SetMoveOriginator. Add throws if the ID
				// is already registered, for example when a repeated CustomMessageID is used
				// concurrently.
				lock (moveOriginators)
				{
					moveOriginators.Add(this.currentMessageId, this);
				}

				DicomDataSet command = new DicomDataSet(Enums.ValidationTypes.None);
				command.AddStringAttribute(Enums.Keyword.AffectedSOPClassUID, UidString.ToStringValue(sopClassUid));
				command.AddUShortAttribute(Enums.Keyword.CommandField, (ushort)operation);
				command.AddUShortAttribute(Enums.Keyword.MessageID, this.currentMessageId);
				command.AddUShortAttribute(Enums.Keyword.Priority, 0);
				command.AddUShortAttribute(Enums.Keyword.CommandDataSetType, DatasetPresentValue);
				if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
				{
					command.AddStringAttribute(Enums.Keyword.MoveDestination, destination);
				}
				command.IdentifierDataSet = identifier;
				this.socket.ReadFrom(command, ScanMode.Small);
				// Clears the results a second time after the request is sent, so that only the
				// peer's replies are counted.
				this.ClearResults();

				if (operation == WelroVo.Enums.DicomOperation.C_GET)
				{
					int commandField;
					ushort status;
					do
					{
						DicomDataSet received = new DicomDataSet(Enums.ValidationTypes.None);
						this.socket.ReadFrom(received, ScanMode.Default);
						commandField = received.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16();
						status = received.Status;
						// Command field 1 is a C-STORE arriving on the same association during a
						// C-GET. Each one is answered with the status returned from the
						// ResponseReceived handlers, and the loop keeps reading.
						if (commandField == 1)
						{
							ushort storeStatus = this.ProcessResponse(received);
							DicomDataSet storeResponse = DicomServer.CreateResponse(received);
							storeResponse.AddUShortAttribute(Enums.Keyword.CommandDataSetType, 0x101);
							storeResponse.AddUShortAttribute(Enums.Keyword.Status, storeStatus);
							this.socket.ReadFrom(storeResponse, ScanMode.Small);
						}
						else
						{
							this.ProcessResponse(received);
						}
					}
					while (commandField == 1 || status == 0xFF00 || status == 0xFF01);
				}
				else if (operation == WelroVo.Enums.DicomOperation.C_FIND || operation == WelroVo.Enums.DicomOperation.C_MOVE)
				{
					// When MoveTimesOut is false, the read timeout is changed before waiting,
					// because a C-MOVE can run a long time between pending replies.
					if (operation == WelroVo.Enums.DicomOperation.C_MOVE && !DicomGlobal.MoveTimesOut)
					{
						this.socket.SetTimeout(false, true);
					}
					bool pending;
					do
					{
						DicomDataSet response = new DicomDataSet(Enums.ValidationTypes.None);
						this.socket.ReadFrom(response, ScanMode.Default);
						ushort status = response.Status;
						pending = status == 0xFF00 || status == 0xFF01;
						this.ProcessResponse(response);
					}
					while (pending);
				}
			}
			catch (Exception e)
			{
				// All log level flags are combined so that the message is written whatever level
				// is configured. The exception is then rethrown unchanged.
				Logger.LogMessage(null, Enums.LogLevel.L_ERROR | Enums.LogLevel.L_WARN | Enums.LogLevel.L_LOG | Enums.LogLevel.L_DETAILED | Enums.LogLevel.L_ELEMENTSIN | Enums.LogLevel.L_ELEMENTSOUT, e.Message);
				throw;
			}
			finally
			{
				// Unregisters on every exit path, including exceptions, so stale IDs never route
				// later stores. The ContainsKey check is needed because Add may itself have thrown
				// before any registration.
				lock (moveOriginators)
				{
					if (moveOriginators.ContainsKey(this.currentMessageId))
					{
						moveOriginators.Remove(this.currentMessageId);
					}
				}
			}
		}

		/// <summary>
		/// Perform a C-Echo action
		/// </summary>

		public int Echo()
		{
			DicomDataSet command, response;
			Logger.LogDirectional(CheckedSocket, ScanMode.Small, Enums.LogLevel.L_DETAILED, "Echo");
			this.ClearResults();
	
			command = new DicomDataSet(Enums.ValidationTypes.None);

			response = new DicomDataSet(Enums.ValidationTypes.None);
			command.AddStringAttribute(Enums.Keyword.AffectedSOPClassUID, (string)DicomUIDs.SOPClasses.Verification);
			command.AddUShortAttribute(Enums.Keyword.CommandField, 0x30);
			command.AddUShortAttribute(Enums.Keyword.MessageID, AssociationHandler.NextMessageId());
			command.AddUShortAttribute(Enums.Keyword.CommandDataSetType, 0x101);
			command.IdentifierDataSet = null;
			this.socket.SelectPresentationContext(UidString.FromString(DicomUIDs.SOPClasses.Verification), PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
			this.socket.ReadFrom(command, ScanMode.Small);
			this.socket.ReadFrom(response, ScanMode.Default);
			this.ProcessResponse(response);
			return LastStatus;
		}

		private void CloseConnection()
		{
			// Only an association started by this object (Idle state) is released from here.
			// Connections attached by a server are left to the server. Release errors are
			// swallowed so that Close never throws.
			if (connectionState != ConnectionState.Idle)
			{
				return;
			}
			if (this.socket == null)
			{
				return;
			}
			try
			{
				this.socket.RunAssociation();
			}
			catch
			{
			}
			ShouldAbort = true;
		}

		private bool IsNormalisedOperation(DicomCommand command)
		{
			// Normalised operations have command field values of 0x100 and above. C-operations are
			// below that.
			return (int)command.Operation >= 256;
		}

		private ushort ProcessResponse(DicomDataSet response)
		{
			ushort commandField = response.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16();
			this.ReturnedCommands.Add(response);
			if (response.IdentifierDataSet != null)
			{
				// Data arriving with a C-STORE (command field 1) is an instance. Any other data is
				// a query identifier.
				if (commandField == 1)
				{
					ReturnedInstances.Add(response.IdentifierDataSet);
				}
				else
				{
					ReturnedIdentifiers.Add(response.IdentifierDataSet);
				}
			}
			ushort status = 0;
			if (response.GetAttributeByKeyword(Enums.Keyword.Status).Exists)
			{
				status = response.GetAttributeByKeyword(Enums.Keyword.Status).ReadUInt16();
				this.statuses.Add(status);
			}
			ushort result = 0;
			// Handlers are not raised once the exchange is marked finished. The return value is
			// then 0, which is used as the C-STORE reply status in a C-GET.
			if (!ShouldAbort)
			{
				result = this.RaiseResponseReceived(this);
			}
			// Statuses that the helper classifies as unknown or failure throw error 508 only when
			// ThrowStatusException is set. The message has the form "XXXX : Offending elements:
			// ... : Error Message: ...". The status has already been added to Status before the
			// throw.
			if (DicomHelpers.IsUnknownCode(status) && ThrowStatusException)
			{
				StringBuilder message = new StringBuilder();
				message.Append(response.Status.ToString("X4"));
				if (response.GetAttributeByKeyword(Enums.Keyword.OffendingElement).Exists)
				{
					message.Append(" : Offending elements: ");
					uint[] tags = response.GetAttributeByKeyword(Enums.Keyword.OffendingElement).ReadBigEndianUInt32Array();
					int index = 0;
					while (index < tags.Length)
					{
						uint tagValue = tags[index];
						message.Append(DicomAttribute.FormatTag(tagValue) + " ");
						index++;
					}
				}
				if (response.GetAttributeByKeyword(Enums.Keyword.ErrorComment).Exists)
				{
					DicomAttribute comment = response.GetAttributeByKeyword(Enums.Keyword.ErrorComment);
					message.Append(" : Error Message: " + (comment != null ? comment.ToString() : null));
				}
				throw new DicomException(this.socket, 508, message.ToString());
			}
			return result;
		}

		/// <summary>
		/// returnedInstances is cleared too, so instances received during a C-GET belong to that
		/// operation only.
		/// </summary>
		private void ClearResults()
		{
			this.statuses.Clear();
			this.ReturnedCommands.Clear();
			this.returnedIdentifiers.Clear();
			this.returnedInstances.Clear();
		}

		private global::ViewerState GetParameters()
		{
			return this.NonNullSocket.AssociationParameters;
		}

		internal void Attach(DicomServer server, AssociationWorker worker)
		{
			this.connectionState = DicomAssociation.ConnectionState.Connected;
			this.socket = worker;
			// For an accepted association, the requested contexts are snapshotted from the agreed
			// ones. Only a weak reference to the server is kept, so this object does not keep the
			// server alive.
			this.requestedContexts = this.AgreedContexts.Copy();
			this.serverReference = new System.WeakReference(server);
		}

		internal void SetRequest(DicomDataSet dataSet)
		{
			if (dataSet == null)
				this.Request = new DicomDataSet(Enums.ValidationTypes.None);
			else
				this.Request = dataSet;
		}

		internal ushort RaiseResponseReceived(DicomAssociation association)
		{
			WelroVo.EventArguments.ResponseReceivedArgs args = new WelroVo.EventArguments.ResponseReceivedArgs(association);
			this.ResponseReceived?.Invoke(this, args);
			return (ushort)args.ReturnStatus;
		}

		internal void RaiseNEventReport(WelroVo.EventArguments.N_Event_ReportArgs args)
		{
			this.N_Event_Report?.Invoke(this, args);
		}

		internal void SetMoveOriginator(ushort messageId)
		{
			// This lookup takes the same moveOriginators lock that SendQuery uses.
			lock (moveOriginators)
			{
				if (moveOriginators.ContainsKey(messageId))
					this.MoveOriginator = moveOriginators[messageId];
				else
					this.MoveOriginator = null;
			}
		}

		/// <summary>
		/// Sends responses to a C-FIND request.
		/// </summary>

		[Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
		public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
		{
			this.SendResponses(CurrentCommand, Data, Status);
		}

		internal void SendResponses(DicomCommand command, IEnumerable<DicomDataSet> data, int status)
		{
			// Only C-FIND responses with a pending status (0xFF00 or 0xFF01) can be streamed here.
			// The final status has to be sent separately. Anything else raises error 482.
			if (command.Operation != WelroVo.Enums.DicomOperation.C_FIND || (status & 65280) != 65280)
			{
				throw new DicomException(482);
			}
			this.ClearResults();
			using (IEnumerator<DicomDataSet> enumerator = data.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DicomDataSet dataSet = enumerator.Current;
					// Each data set goes out as its own pending response. The loop stops early
					// once a status marks the exchange as finished.
					this.SendStatus((ushort)status, command, null, dataSet);
					if (this.ShouldAbort)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Sends a response to a C-FIND request.
		/// </summary>

		[Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
		public void SendResponse(DicomDataSet Data, int Status)
		{
			this.SendSingleResponse(CurrentCommand, Data, Status);
		}

		internal void SendSingleResponse(DicomCommand command, DicomDataSet data, int status)
		{
			if (command.Operation != WelroVo.Enums.DicomOperation.C_FIND || (status & 65280) != 65280)
			{
				throw new DicomException(482);
			}
			this.SendStatus((ushort)status, command, null, data);
		}

		/// <summary>
		/// Sends a pending message. This should not be used with asynchronous operators. e.SendPending is
		/// the way forward.
		/// </summary>

		[Obsolete("This method should be replaced by QueryReceivedArgs.SendPending (e.SendPending) which also handles DICOM Asynchronous operations")]
		public void SendPending()
		{
			this.SendStatus(65280, CurrentCommand, null, null);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Please use 'Open' Instead")]
		public void SetDestination(string Node, int Port, string CallingAE, string CalledAE)
		{
			Open(Node, Port, CallingAE, CalledAE, "");
		}

		/// <summary>
		/// Opens a connection to a specific Application Entity respresented by the Node (Host name/IP address), Port,
		/// CallingAE, CalledAE and LocalIP. localIP can be an empty string. The localIP is the local NIC card to use.
		/// </summary>

		public void Open(string Node, int Port, string CallingAE, string CalledAE, string LocalIP = "")
		{
			OutgoingConnection connection = this.PrepareConnection();
			try
			{
				connection.ConnectUsing(Node.Trim(), Port, null, null, CallingAE.Trim(), CalledAE.Trim(), UidString.FromString(""), DicomGlobal.DefaultIpAddressFamily, new Delegates.TlsInitiator(OnInitiateTls), LocalIP);
				if (Identity != null && connection.UserIdentity != null && connection.UserIdentity.ServerResponse != null)
				{
					Identity.ServerResponse = connection.UserIdentity.ServerResponse;
				}
			}
			catch
			{
				socket = null;
				throw;
			}
		}

		/// <summary>
		/// Opens a connection to an Application Entity over an already connected Socket and Stream,
		/// using the CallingAE and CalledAE.
		/// </summary>

		public void Open(Socket Socket, Stream Stream, string CallingAE, string CalledAE)
		{
			OutgoingConnection connection = this.PrepareConnection();
			try
			{
				connection.ConnectUsing("", 0, Socket, Stream, CallingAE.Trim(), CalledAE.Trim(), UidString.FromString(""), DicomGlobal.DefaultIpAddressFamily, new Delegates.TlsInitiator(OnInitiateTls), "");
			}
			catch
			{
				Socket.Dispose();
				throw;
			}
		}

		internal OutgoingConnection PrepareConnection()
		{
			WeakReference reference = this.serverReference;
			object server = reference != null ? reference.Target : null;
			OutgoingConnection connection = new OutgoingConnection(this, server as DicomServer);
			// A server-attached association cannot be reopened as a client, which raises error
			// 485. Any previous outgoing socket is closed, with its errors ignored. The cancel
			// flags are then reset for the new connection.
			if (this.connectionState == DicomAssociation.ConnectionState.Connected)
			{
				throw new DicomException(485);
			}
			if (socket != null)
			{
				try
				{
					Close();
				}
				catch
				{
				}
			}
			socket = connection;
			connection.DefaultContexts = requestedContexts.Copy();
			connection.UserIdentity = Identity;
			CancelCompleted = CancelRequested = false;
			return connection;
		}

		/// <summary>
		/// Closes the association with the remote Application Entity.
		/// </summary>

		public void Close()
		{
			CloseConnection();
		}

		/// <summary>
		/// Perform the named DICOM N-GET operation
		/// </summary>

		public void NGet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_GET, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), DataSet, 0);
		}

		/// <summary>
		/// Perform a named DICOM NCreate operation
		/// </summary>

		public void NCreate(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_CREATE, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), DataSet, 0);
		}

		/// <summary>
		/// Perform the named DICOM NAction operation
		/// </summary>

		public void NAction(string SOPClassUID, string InstanceUID, int ActionID, DicomDataSet DataSet)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_ACTION, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), DataSet, ActionID);
		}

		/// <summary>
		/// Perform the named DICOM N-Event-Report operation (usually from the SCP to the SCU)
		/// </summary>

		public void NEventReport(string SOPClassUID, string InstanceUID, int EventID, DicomDataSet DataSet)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_EVENT_REPORT, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), DataSet, EventID);
		}

		/// <summary>
		/// Perform the named DICOM NSet operation
		/// </summary>

		public void NSet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_SET, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), DataSet, 0);
		}

		/// <summary>
		/// Perform the named DICOM NDelete operation
		/// </summary>

		public void NDelete(string SOPClassUID, string InstanceUID)
		{
			SendNormalisedRequest(WelroVo.Enums.DicomOperation.N_DELETE, UidString.FromString(InstanceUID), UidString.FromString(SOPClassUID), null, 0);
		}

		/// <summary>
		/// Perform the C-FIND (e.g. QUERY) operation 
		/// </summary>

		public void Find(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet)
		{
			SendQuery(WelroVo.Enums.DicomOperation.C_FIND, DicomHelpers.GetSopClassUid(Root, WelroVo.Enums.DicomOperation.C_FIND, false), DataSet, "");
		}

		/// <summary>
		/// Perform the C-FIND (e.g. QUERY) operation 
		/// </summary>

		public void Find(string SopClassUID, DicomDataSet DataSet)
		{
			DicomHelpers.ValidateDataSet(SopClassUID);
			this.SendQuery(WelroVo.Enums.DicomOperation.C_FIND, UidString.FromString(SopClassUID), DataSet, "");
		}

		/// <summary>
		/// Sends multiple DICOM instances to the requesting application entity (during a C-MOVE or C-GET request). The
		/// DataSets leaving the toolkit will be transmitted with the same transfer syntax as they were read by the toolkit.
		/// </summary>

		public void SendInstances(IEnumerable<DicomDataSet> DataSets)
		{
			this.ClearResults();
			this.SendInstancesCore(DataSets, null);
		}

		private void SendInstancesCore(IEnumerable<DicomDataSet> dataSets, string abstractSyntax)
		{
			// When RequestingQuery is set, instances may only be sent in answer to a C-GET or
			// C-MOVE, otherwise error 41 is raised. Without a query, the instances are sent as
			// plain stores.
			DicomCommand command = this.RequestingQuery != null ? this.RequestingQuery.Incoming : null;
			if (this.CancelRequested)
			{
				return;
			}
			if (command != null
				&& command.Operation != WelroVo.Enums.DicomOperation.C_GET
				&& command.Operation != WelroVo.Enums.DicomOperation.C_MOVE)
			{
				throw new DicomException(this.socket, 41);
			}
			AssociationHandler handler = CheckedSocket;
			int count = dataSets.Count();
			// The remaining count is only ever raised, never lowered. Raising it resets the
			// completed, warning and failed counters. For example, remaining 0 with 5 data sets
			// gives 5 remaining and all other counters 0.
			if (this.RequestingQuery != null && this.RequestingQuery.NumberRemaining < count)
			{
				this.RequestingQuery.NumberRemaining = count;
				this.RequestingQuery.NumberCompleted = 0;
				this.RequestingQuery.NumberWarning = 0;
				this.RequestingQuery.NumberFailed = 0;
			}
			using (IEnumerator<DicomDataSet> enumerator = dataSets.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DicomDataSet dataSet = this.FilterForRetrieve(enumerator.Current);
					// The filtered result is checked for null here. An empty frame selection comes
					// back as an empty data set and is still sent.
					if (dataSet == null)
					{
						continue;
					}
					if (this.CancelRequested)
					{
						return;
					}
					DicomDataSet storeCommand = new DicomDataSet(Enums.ValidationTypes.None);
					string sopClass = abstractSyntax ?? dataSet.SOPClass;
					// The first choice is a context agreed for the instance's own SOP class. Next,
					// when the AllowBadC-GET registry word is 1, a C-GET may reuse the current
					// context. Last, the class is rewritten to CoercionSOP, and with no coercion
					// class set, error 15 is raised.
					if (this.AgreedContexts.CanUse(sopClass))
					{
						handler.SelectPresentationContext(UidString.FromString(sopClass), PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
					}
					else if (DicomGlobal.GetRegWord("AllowBadC-GET") == 1 && command != null && command.Operation == WelroVo.Enums.DicomOperation.C_GET)
					{
						Logger.LogMessage(this.socket, Enums.LogLevel.L_WARN, "Sending Instances on C-GET Presentation Context");
					}
					else
					{
						if (string.IsNullOrEmpty(CoercionSOP))
						{
							throw new DicomException(this.socket, 15, sopClass);
						}
						dataSet.SOPClass = CoercionSOP;
						sopClass = CoercionSOP;
						DicomGlobal.ApplyUidChange(dataSet, WelroVo.Enums.ChangeUidReason.SopClassCoersion, null, null, "");
						handler.SelectPresentationContext(UidString.FromString(dataSet.SOPClass), PreferredPCID, UidString.FromString(PreferredTS), PreferredTSList);
					}

					handler.label = dataSet.InstanceUID;
					string transferSyntax = UidString.ToStringValue(handler.PresentationContexts[handler.PresentationContextId].TransferSyntax.SyntaxUid);
					object quality;
					handler.properties.TryGetValue(transferSyntax, out quality);
					// Sending over a JPEG syntax that differs from the one the instance was read
					// with changes its UID when ChangeLossyUIDs is set. The command then announces
					// the new UID.
					if (DicomHelpers.IsJpegSyntax(transferSyntax)
						&& !DicomHelpers.IsCompatibleSyntax(dataSet.OriginalTS, transferSyntax)
						&& WriteBehaviour.ChangeLossyUIDs)
					{
						string newUid = DicomGlobal.ApplyUidChange(dataSet, WelroVo.Enums.ChangeUidReason.LossyCompression, transferSyntax, quality, "");
						handler.label = newUid ?? dataSet.InstanceUID;
					}

					storeCommand.AddStringAttribute(Enums.Keyword.AffectedSOPClassUID, sopClass);
					storeCommand.AddUShortAttribute(Enums.Keyword.CommandField, 1);
					if (DicomGlobal.GetRegWord("CustomMessageID", 0) > 0)
					{
						this.currentMessageId = CustomMessageID ?? AssociationHandler.NextMessageId();
					}
					else
					{
						this.currentMessageId = AssociationHandler.NextMessageId();
					}
					storeCommand.AddUShortAttribute(Enums.Keyword.MessageID, this.currentMessageId);
					storeCommand.AddUShortAttribute(Enums.Keyword.Priority, 0);
					storeCommand.AddUShortAttribute(Enums.Keyword.CommandDataSetType, DatasetPresentValue);
					storeCommand.AddStringAttribute(Enums.Keyword.AffectedSOPInstanceUID, handler.label);
					// Stores made for a C-MOVE carry the calling AE title and message ID of the
					// original request, so the receiver can link each store back to that move.
					if (command != null && command.Operation == WelroVo.Enums.DicomOperation.C_MOVE)
					{
						storeCommand.AddStringAttribute(Enums.Keyword.MoveOriginatorApplicationEntityTitle, global::ViewerState.TrimmedText.ToText(this.RequestingQuery.RequestAssociation.GetParameters().BackupValue));
						storeCommand.AddUShortAttribute(Enums.Keyword.MoveOriginatorMessageID, this.RequestingQuery.RequestAssociation.MessageId);
					}
					storeCommand.IdentifierDataSet = dataSet;
					handler.ReadFrom(storeCommand, ScanMode.Small);

					DicomDataSet response;
					ushort commandField;
					// A C-CANCEL (0x0FFF) may arrive in place of the store response. It is
					// handled, and the real response is then read.
					while (true)
					{
						response = new DicomDataSet(Enums.ValidationTypes.None);
						handler.ReadFrom(response, ScanMode.Default);
						commandField = response.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16();
						if (commandField != 0x0FFF)
						{
							break;
						}
						this.OnQueryCancelled(command, handler);
					}
					// The reply must be a C-STORE response (0x8001), otherwise error 711 is raised
					// with the field in hex.
					if (commandField != storeCommand.GetAttributeByKeyword(Enums.Keyword.CommandField).ReadUInt16() + 0x8000)
					{
						throw new DicomException(711, commandField.ToString("X4"));
					}
					this.ProcessResponse(response);

					if (this.RequestingQuery != null)
					{
						// Counters are updated under a lock on the query, since several
						// associations may share one query. Success 0 counts as completed, other
						// known codes count as warnings, and anything else counts as failed and is
						// recorded. After each store, a pending status with the counters is sent
						// to the requester.
						lock (this.RequestingQuery)
						{
							if (this.RequestingQuery.NumberRemaining > 0)
							{
								this.RequestingQuery.NumberRemaining--;
							}
							ushort storeStatus = response.Status;
							if (storeStatus == 0)
							{
								this.RequestingQuery.NumberCompleted++;
							}
							else if (DicomHelpers.IsKnownStatusCode(storeStatus))
							{
								this.RequestingQuery.NumberWarning++;
							}
							else
							{
								this.RequestingQuery.NumberFailed++;
								this.RequestingQuery.AddFailedInstance(UidString.FromString(dataSet.GetAttributeByKeyword(Enums.Keyword.SOPInstanceUID).String));
							}
							this.RequestingQuery.RequestAssociation.SendStatus(65280, this.RequestingQuery.Incoming, null, null);
						}
					}
				}
			}
		}

		private DicomDataSet FilterForRetrieve(DicomDataSet dataSet)
		{
			// Filtering happens only when the application has not already adapted the data itself,
			// as signalled by ModificationsDone.
			if (RequestingQuery == null || RequestingQuery.ModificationsDone)
			{
				return dataSet;
			}
			if (RequestingQuery.Level == WelroVo.Enums.QueryLevel.FRAME)
			{
				DicomDataSet frameRequest = new DicomDataSet();
				List<uint> frames = new List<uint>();
				if (RequestingQuery.Request[Enums.Keyword.SimpleFrameList].Exists)
				{
					uint[] simpleFrames = RequestingQuery.Request[Enums.Keyword.SimpleFrameList].Value as uint[];
					if (simpleFrames != null)
					{
						frames.AddRange(simpleFrames);
					}
					frameRequest.Add(RequestingQuery.Request[Enums.Keyword.SimpleFrameList]);
				}
				else if (RequestingQuery.Request[Enums.Keyword.CalculatedFrameList].Exists)
				{
					uint[] ranges = RequestingQuery.Request[Enums.Keyword.CalculatedFrameList].Value as uint[];
					// The calculated list is made of triplets of start, end and step. The end is
					// clipped to FrameCount. For example, with 10 frames, (2, 20, 3) gives frames
					// 2, 5 and 8. A zero step adds only the start frame.
					int rangeCount = ranges != null ? ranges.Length / 3 : 0;
					for (int range = 0; range < rangeCount; range++)
					{
						long last = Math.Min(dataSet.FrameCount, ranges[range * 3 + 1]);
						uint step = ranges[range * 3 + 2];
						for (long frame = ranges[range * 3]; frame <= last; frame += step)
						{
							frames.Add((uint)frame);
							if (step == 0u)
							{
								break;
							}
						}
					}
					frameRequest.Add(RequestingQuery.Request[Enums.Keyword.CalculatedFrameList]);
				}
				else if (RequestingQuery.Request[Enums.Keyword.TimeRange].Exists)
				{
					frameRequest.Add(RequestingQuery.Request[Enums.Keyword.TimeRange]);
					throw new NotSupportedException("Time ranges not yet supported");
				}
				else
				{
					throw new DicomException(538);
				}
				// Frame numbers start at 1. Numbers out of range are dropped and the rest are
				// sorted ascending. If nothing remains, an empty data set is returned instead of a
				// subset.
				IOrderedEnumerable<uint> selected = frames
					.Where(frame => frame > 0u && frame <= dataSet.FrameCount)
					.OrderBy(frame => frame);
				if (selected.Any())
				{
					return dataSet.BuildFrameSubSet(selected, frameRequest);
				}
				return DicomDataSet.Empty;
			}
			if (RequestingQuery.RetrieveType != WelroVo.Enums.RetrieveType.NoBulkData)
			{
				return dataSet;
			}
			Enums.Keyword[] bulkKeywords = new Enums.Keyword[]
			{
				Enums.Keyword.PixelData,
				Enums.Keyword.FloatPixelData,
				Enums.Keyword.DoubleFloatPixelData,
				(Enums.Keyword)2145386784u,
				Enums.Keyword.SpectroscopyData
			};
			bool hasWaveform = dataSet[Enums.Keyword.WaveformSequence].ExistsWithValue;
			// The waveform flag is passed to Clone, which decides how the copy is made when
			// waveform data is present. After that, each waveform item loses its Waveform
			// Data.
			DicomDataSet copy = dataSet.Clone(hasWaveform) as DicomDataSet;
			foreach (Enums.Keyword keyword in bulkKeywords)
			{
				copy.Remove(keyword);
			}
			// The repeating overlay and curve groups run over even offsets from 0 to 30, that is
			// 0x6000 to 0x601E and 0x5000 to 0x501E. Their bulk elements are removed from each
			// group.
			for (int offset = 0; offset < 32; offset += 2)
			{
				copy.Remove(0x6000 + offset, 0x3000);
				copy.Remove(0x5000 + offset, 0x3000);
				copy.Remove(0x6000 + offset, 0x200C);
			}
			if (hasWaveform)
			{
				foreach (DicomDataSet item in copy[Enums.Keyword.WaveformSequence].Value as DicomDataSetCollection)
				{
					item.Remove(Enums.Keyword.WaveformData);
				}
			}
			copy.RemovePrivateAttributes(false);
			return copy;
		}

		internal void OnQueryCancelled(DicomCommand command, AssociationHandler handler)
		{
			Logger.LogDirectional(handler, ScanMode.Default, Enums.LogLevel.L_LOG, "Query Cancelled - caught in C-STORE response");
			// A cancel status (0xFE00) is sent to the originating requester before the flag is
			// set. If the flag were set first, SendStatus would suppress the cancel status itself.
			RequestingQuery.RequestAssociation.SendStatus(65024, command, null, null);
			CancelRequested = true;
		}

		#region initiate send

		/// <summary>
		/// Sends a single DICOM instances to the requesting application entity (during a C-MOVE or C-GET request). The
		/// DataSets leaving the toolkit will be transmitted with the same transfer syntax as they were read by the toolkit.
		/// </summary>

		public void SendInstances(DicomDataSet DataSet)
		{
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection { DataSet, };
			SendInstances(dicomDataSetCollection);
		}

		/// <summary>
		/// Sends one or more DICOM instances to the requesting application entity (during a C-MOVE or C-GET request) using the Stream as the source data. The
		/// stream will all be sent as one - use with caution if you have large amounts of data to send.
		/// </summary>

		public void SendInstances(Stream Stream)
		{
			DicomDataSetCollection dds = new DicomDataSetCollection();
			int numDds = 1;
			// The counters are raised to at least one before reading the stream. The stream may
			// hold more data sets than that, and the later count check then raises the total.
			if (RequestingQuery != null && RequestingQuery.NumberRemaining < numDds)
			{
				RequestingQuery.NumberRemaining = numDds;
				RequestingQuery.NumberCompleted = 0;
				RequestingQuery.NumberWarning = 0;
				RequestingQuery.NumberFailed = 0;
			}
			dds.Read(Stream, null);
			SendInstances(dds);
		}

		/// <summary>
		/// Sends a DICOM instance to the requesting application entity (during a C-MOVE or C-GET request) using the Filename as the source DICOM file. The
		/// instance will be fully decoded and loaded
		/// </summary>

		public void SendInstances(string Filename)
		{
			SendFiles(new string[] { Filename });
			return;
		}

		/// <summary>
		/// Sends multiple DICOM instances to the requesting application entity (during a C-MOVE or C-GET request) using the FileNames as the source DICOM files. The
		/// instances will be fully decoded and loaded
		/// </summary>

		public void SendInstances(IEnumerable<string> Filenames)
		{
			this.SendFiles(Filenames);
		}

		/// <summary>
		/// Perform a C-GET operation for the named Root using a Query Data Set
		/// </summary>

		public void Get(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet)
		{
			Get(Root, DataSet, false);
		}

		/// <summary>
		/// Perform a C-GET operation for the named Root using a Query Data Set. If NoBulkData is true, the instances are
		/// requested without their bulk data (pixel data, float pixel data, double pixel data, waveforms, etc)
		/// </summary>

		public void Get(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet, bool NoBulkData)
		{
			this.SendQuery(WelroVo.Enums.DicomOperation.C_GET, DicomHelpers.GetSopClassUid(Root, WelroVo.Enums.DicomOperation.C_GET, NoBulkData), DataSet, "");
		}

		/// <summary>
		/// Perform a C-GET operation for the named Root using a Query Data Set
		/// </summary>

		public void Get(string SopClassUID, DicomDataSet DataSet)
		{
			DicomHelpers.ValidateDataSet(SopClassUID);
			this.SendQuery(WelroVo.Enums.DicomOperation.C_GET, UidString.FromString(SopClassUID), DataSet, "");
		}

		/// <summary>
		/// Perform a C-MOVE operation for the named Root using a Query Data Set
		/// </summary>

		public void Move(WelroVo.Enums.QueryRoot Root, string Destination, DicomDataSet DataSet)
		{
			this.SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, DicomHelpers.GetSopClassUid(Root, WelroVo.Enums.DicomOperation.C_MOVE, false), DataSet, Destination);
		}

		/// <summary>
		/// Perform a C-MOVE operation for the named Root using a Query Data Set
		/// </summary>

		public void Move(string SopClassUID, DicomDataSet DataSet)
		{
			DicomHelpers.ValidateDataSet(SopClassUID);
			// With no destination given, the matches are moved to this association's own AE title.
			this.SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, UidString.FromString(SopClassUID), DataSet, this.CallingAET);
		}

		/// <summary>
		/// Initiates the canceling of the in-progress action on the remote Application Entity.
		/// </summary>

		public void Cancel()
		{
			// The cancel request is addressed to the most recently sent message ID. After the
			// cancel has completed, further calls do nothing.
			if (!CancelCompleted)
			{
				socket.SendCommandResponse(currentMessageId);
			}
		}

		public void SetQuality(string TransferSyntax, object Quality)
		{
			// The entry is removed and then re-added, so an existing quality for the transfer
			// syntax is replaced instead of raising a duplicate key error.
			socket.properties.Remove(TransferSyntax);
			socket.properties.Add(TransferSyntax, Quality);
		}

		/// <summary>
		/// Aborts the network connection to the remote Application Entity, and sends an Abort PDU if possible.
		/// </summary>

		public void Abort(byte Reason, byte Source)
		{
			if (IsOpen)
			{
				socket.EmitPadding(Reason, Source);
			}
		}

		[Obsolete("This method is no longer needed, and does nothing")]
		public void CheckForNEventReports()
		{
		}

		#endregion

		#region send var

		public void SendInstances(DicomDataSet DataSet, string AbstractSyntax)
		{
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection
			{
				DataSet
			};

			// This overload sends under the given abstract syntax in place of each instance's own
			// SOP class.
			this.ClearResults();
			this.SendInstancesCore(dicomDataSetCollection, AbstractSyntax);
		}

		#endregion

		#region send dds

		public void SendInstances(DicomImage Image)
		{
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection
			{
				Image.DataSet
			};

			SendInstances(dicomDataSetCollection);
		}

		public void SendInstances(IEnumerable<DicomImage> Images)
		{
			SendInstances(new DicomDataSetCollection(Images));
		}

		#endregion

		internal enum ConnectionState : int
		{
			Connected = 0,
			Idle = 1,
		}
	}
}
