/*
 * Wraps one DICOM association, used either as an initiator that opens a connection and sends echo,
 * query, retrieve, store and normalized requests, or as an acceptor bound to a server connection
 * that sends responses. Outgoing requests build a command data set, choose a presentation context
 * on Connection, and pass it to ReadElement with Alignment2.Center, with any data set attached as
 * Parent. Incoming messages are read into a data set by ReadElement with Alignment2.Left. Each
 * reply goes through ProcessResponse, which collects commands, statuses, identifiers and instances
 * and raises ResponseReceived. Request operations start with ClearResults, so the result
 * properties describe only the latest one. When instances are sent for a received C-GET or C-MOVE,
 * RequestingQuery holds the sub-operation counters, and pending responses go back on the
 * requesting association.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Linq;

#nullable disable

namespace WelroVo;

public class DicomAssociation : IDisposable
{
	/// <summary>
	/// Shared by every instance and guarded by locking on itself. It maps the message ID of each
	/// query in progress to the association that sent it. SendQuery adds the entry before writing
	/// the request and removes it in its finally block. SetMoveOriginator looks entries up so that
	/// another association can find the one that issued a move. Dictionary.Add throws if the ID is
	/// already present.
	/// </summary>
	private static readonly Dictionary<ushort, DicomAssociation> pendingOperations;

	internal AssociationRole Role;

	/// <summary>
	/// Once set, ProcessResponse stops raising ResponseReceived and SendResponses stops sending
	/// further items. It is set after a final or normalized response has been sent, and when an
	/// initiator closes.
	/// </summary>
	internal bool HasPendingFailure;

	internal DicomCommand IncomingMessage;

	/// <summary>
	/// Message ID of the request this association is serving. SendDataSets writes it as
	/// MoveOriginatorMessageID on stores sent for a C-MOVE.
	/// </summary>
	internal ushort MessageId;

	/// <summary>
	/// Volatile because it can be set by a cancel caught while stores or responses are being sent.
	/// The send loops check it before each item and stop early when it is set.
	/// </summary>
	internal volatile bool CancelRequested;

	internal volatile bool IsCancelled;

	internal bool IsClosing;

	/// <summary>
	/// ID of the most recent query sent by SendQuery. It is the key in pendingOperations and the ID
	/// that Cancel passes to the connection.
	/// </summary>
	private ushort currentMessageId;

	internal AeTitle MetaSopClassUid;

	internal WeakReference ServerReference;

	internal AssociationBase Connection;

	private object tag;

	private DicomUserIdentity identity;

	private DicomContextCollection requestedContexts = new DicomContextCollection();

	private readonly DicomDataSetCollection returnedIdentifiers = new DicomDataSetCollection();

	private readonly DicomDataSetCollection returnedInstances = new DicomDataSetCollection();

	private readonly List<int> statuses = new List<int>();

	private static bool defaultThrowStatusException;

	/// <summary>
	/// Copied from the static default when the instance is built, so changing
	/// DefaultThrowStatusException later does not affect associations that already exist.
	/// </summary>
	private bool throwStatusException = DefaultThrowStatusException;

	private bool checkForCancel = true;

	private QueryReceivedArgs requestingQuery;

	private DicomDataSet request;

	private readonly DicomDataSetCollection returnedCommands = new DicomDataSetCollection();

	private string coercionSop;

	private DicomAssociation moveOriginator;

	private string preferredTs;

	private IEnumerable<string> preferredTsList;

	private byte preferredPcid;

	private ReadBehaviours readBehaviour;

	private WriteBehaviours writeBehaviour;

	private ResponseReceivedHandler responseReceived;

	private N_Event_ReportHandler nEventReport;

	public object Tag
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

	/// <summary>
	/// Registry word with a default of 258. It is written as CommandDataSetType whenever a data set
	/// follows a command; the fixed value 257 is written when none does.
	/// </summary>
	internal ushort DatasetPresentValue => (ushort)DicomGlobal.GetRegWord("DatasetPresentValue", 258);

	public DicomUserIdentity Identity
	{
		get
		{
			return identity;
		}
		set
		{
			identity = value;
		}
	}

	public static bool DefaultThrowStatusException
	{
		get
		{
			return defaultThrowStatusException;
		}
		set
		{
			defaultThrowStatusException = value;
		}
	}

	public bool ThrowStatusException
	{
		get
		{
			return throwStatusException;
		}
		set
		{
			throwStatusException = value;
		}
	}

	/// <summary>
	/// False when there is no connection, so it never throws. This differs from CheckedSocket,
	/// which throws in the same case.
	/// </summary>
	public bool isOpen
	{
		get
		{
			if (Connection != null)
			{
				return Connection.IsOperational();
			}
			return false;
		}
	}

	public WelroVo.Enums.LogLevel LogLevel
	{
		get
		{
			return Connection.get_FileLogLevel();
		}
		// The setter casts Connection to DicomElementCodec, so it relies on the connection being
		// of that kind. AssociationNumber, BytesReceived and BytesSent use the same cast.
		set
		{
			((DicomElementCodec)Connection).set_FileLogLevel(value);
		}
	}

	public string ImplementationName
	{
		get
		{
			// Returns "" when there are no agreed contexts, when the collection is empty, or when
			// its b.d member is null; otherwise it converts b.d.l with AeTitle.c.
			// ImplementationUID follows the same steps with b.e.
			if (AgreedContexts == null)
			{
				return "";
			}
			if (AgreedContexts.Count == 0)
			{
				return "";
			}
			if (AgreedContexts.b.d == null)
			{
				return "";
			}
			return AeTitle.c(AgreedContexts.b.d.l);
		}
	}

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
			if (AgreedContexts.b.e == null)
			{
				return "";
			}
			return AeTitle.c(AgreedContexts.b.e.l);
		}
	}

	public bool CheckForCancel
	{
		get
		{
			return checkForCancel;
		}
		set
		{
			checkForCancel = value;
		}
	}

	/// <summary>
	/// Throws DicomException 93 only when there is no connection at all. CheckedSocket also throws
	/// when the connection is not operational.
	/// </summary>
	private AssociationBase NonNullSocket
	{
		get
		{
			if (Connection == null)
			{
				throw new DicomException(null, 93);
			}
			return Connection;
		}
	}

	private AssociationBase CheckedSocket
	{
		get
		{
			if (Connection == null || !Connection.IsOperational())
			{
				throw new DicomException(null, 93);
			}
			return Connection;
		}
	}

	public int AssociationNumber
	{
		get
		{
			if (Connection == null)
			{
				return 0;
			}
			return ((DicomElementCodec)Connection).Id;
		}
	}

	public WelroVo.EventArguments.QueryReceivedArgs RequestingQuery
	{
		get
		{
			return requestingQuery;
		}
		set
		{
			requestingQuery = value;
		}
	}

	public System.IO.Stream SslStream => Connection.DataStream;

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

	public DicomDataSetCollection ReturnedCommands => returnedCommands;

	public int[] Status
	{
		get
		{
			// The counts match, so CopyTo fills the whole array. Callers receive a separate array
			// rather than the internal list.
			int[] array = BufferAllocator.b((long)statuses.Count);
			statuses.CopyTo(array);
			return array;
		}
	}

	public string MetaSOPClass
	{
		get
		{
			return AeTitle.c(MetaSopClassUid);
		}
		set
		{
			MetaSopClassUid = AeTitle.b(value);
		}
	}

	public string LastInstanceUID
	{
		get
		{
			if (LastCommand == null)
			{
				return "";
			}
			// Taken from the last entry of ReturnedCommands, which is the last response processed.
			// Returns "" when the operation produced no responses.
			return LastCommand.GetAttribute(Keyword.AffectedSOPInstanceUID).String;
		}
	}

	public DicomDataSet LastCommand
	{
		get
		{
			if (ReturnedCommands.Count <= 0)
			{
				return null;
			}
			return ReturnedCommands[ReturnedCommands.Count - 1];
		}
	}

	public WelroVo.Enums.DicomOperation LastOperation
	{
		get
		{
			if (LastCommand == null)
			{
				return WelroVo.Enums.DicomOperation.NONE;
			}
			// The CommandField value of the last response is cast straight to DicomOperation. The
			// result is NONE when nothing has been received since ClearResults.
			return (WelroVo.Enums.DicomOperation)LastCommand.GetAttribute(Keyword.CommandField).FirstUInt16();
		}
	}

	public string LastError
	{
		get
		{
			if (LastCommand == null)
			{
				return "";
			}
			return LastCommand.GetAttribute(Keyword.ErrorComment).String;
		}
	}

	public DicomContextCollection RequestedContexts
	{
		get
		{
			// Acceptors throw DicomException 509 here. For an acceptor, Accept fills the field
			// with a copy of the agreed contexts.
			if (Role == AssociationRole.Acceptor)
			{
				throw new DicomException(509);
			}
			return requestedContexts;
		}
	}

	public DicomContextCollection AgreedContexts => Connection.PresentationContexts;

	public bool Cancelled
	{
		get
		{
			if (!CancelRequested)
			{
				return IsCancelled;
			}
			return true;
		}
	}

	[Obsolete("This property should be replaced by OperationBaseArgs.Command (e.Command) which also handles DICOM Asynchronous operations")]
	public DicomDataSet Command => IncomingMessage.DataSet;

	/// <summary>
	/// LocalIP, LocalPort, CallingAET, CalledAET and RemoteIP all read the connection settings
	/// through GetParameters, which throws DicomException 93 when there is no connection.
	/// </summary>
	public string LocalIP => GetParameters().ServerPort;

	public long LocalPort => GetParameters().ReadTimeout;

	public long BytesReceived
	{
		get
		{
			if (Connection == null)
			{
				return 0L;
			}
			return ((DicomElementCodec)Connection).Position;
		}
	}

	public long BytesSent
	{
		get
		{
			if (Connection == null)
			{
				return 0L;
			}
			return ((DicomElementCodec)Connection).Length;
		}
	}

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

	public string CallingAET => (string)GetParameters().CallingAeTitle;

	public string CalledAET => (string)GetParameters().CalledAeTitle;

	public string RemoteIP => GetParameters().HostName;

	public int LastStatus
	{
		get
		{
			// Returns -1 when no response since the last ClearResults carried a Status attribute.
			if (statuses.Count == 0)
			{
				return -1;
			}
			return statuses[statuses.Count - 1];
		}
	}

	[Obsolete("This method should be replaced by QueryReceivedArgs.Destination (e.Destination) which also handles DICOM Asynchronous operations")]
	public string Destination => IncomingMessage.DataSet.GetAttribute(Keyword.MoveDestination).String;

	public DicomDataSet ReturnedIdentifier
	{
		get
		{
			// Never returns null. An empty new data set stands in when there are no identifiers or
			// the first one is null.
			if (ReturnedIdentifiers.Count <= 0 || ReturnedIdentifiers[0] == null)
			{
				return new DicomDataSet();
			}
			return ReturnedIdentifiers[0];
		}
	}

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

	[Obsolete("This property has been superceded by WriteBehaviours.ChangeLossyUIDs, which is more flexible, including use when writing files")]
	public bool ChangeLossyUIDs
	{
		get
		{
			// Reads false and ignores writes while there is no connection.
			return Connection?.GetWriteBehaviours().ChangeLossyUIDs ?? false;
		}
		set
		{
			if (Connection != null)
			{
				Connection.GetWriteBehaviours().ChangeLossyUIDs = value;
			}
		}
	}

	public string PreferredTS
	{
		get
		{
			return preferredTs;
		}
		set
		{
			preferredTs = value;
		}
	}

	public IEnumerable<string> PreferredTSList
	{
		get
		{
			return preferredTsList;
		}
		set
		{
			preferredTsList = value;
		}
	}

	public byte PreferredPCID
	{
		get
		{
			return preferredPcid;
		}
		set
		{
			preferredPcid = value;
		}
	}

	public ReadBehaviours ReadBehaviour
	{
		get
		{
			return readBehaviour;
		}
		set
		{
			readBehaviour = value;
		}
	}

	public WriteBehaviours WriteBehaviour
	{
		get
		{
			return writeBehaviour;
		}
		set
		{
			writeBehaviour = value;
		}
	}

	public DicomAssociation()
	{
		// New instances start as initiators. Only Accept switches the role to Acceptor, and that
		// role blocks Open and RequestedContexts.
		ServerReference = null;
		Role = AssociationRole.Initiator;
	}

	public virtual void Dispose()
	{
		Close();
		GC.SuppressFinalize(this);
	}

	internal System.IO.Stream WrapWithTls(System.IO.Stream stream, string host, int port)
	{
		// The delegate is copied to a local so that a handler removed on another thread cannot
		// make the null check and the call disagree. With no handler, the plain stream is used
		// unchanged.
		TlsInitiator handler = InitiateTls;
		if (handler == null)
		{
			return stream;
		}
		return handler(stream, host, port);
	}

	public event ResponseReceivedHandler ResponseReceived
	{
		add
		{
			// Lock-free add: the combined delegate is stored only if the field still holds the
			// value read. Otherwise the loop retries with the value another thread wrote. The
			// remove accessor and N_Event_Report follow the same pattern.
			ResponseReceivedHandler responseReceivedHandler = responseReceived;
			ResponseReceivedHandler previous;
			do
			{
				previous = responseReceivedHandler;
				ResponseReceivedHandler comparand = (ResponseReceivedHandler)Delegate.Combine(previous, value);
				responseReceivedHandler = Interlocked.CompareExchange(ref responseReceived, comparand, previous);
			}
			while ((object)responseReceivedHandler != previous);
		}
		remove
		{
			ResponseReceivedHandler responseReceivedHandler = responseReceived;
			ResponseReceivedHandler previous;
			do
			{
				previous = responseReceivedHandler;
				ResponseReceivedHandler comparand = (ResponseReceivedHandler)Delegate.Remove(previous, value);
				responseReceivedHandler = Interlocked.CompareExchange(ref responseReceived, comparand, previous);
			}
			while ((object)responseReceivedHandler != previous);
		}
	}

	public event N_Event_ReportHandler N_Event_Report
	{
		add
		{
			N_Event_ReportHandler n_Event_ReportHandler = nEventReport;
			N_Event_ReportHandler previous;
			do
			{
				previous = n_Event_ReportHandler;
				N_Event_ReportHandler comparand = (N_Event_ReportHandler)Delegate.Combine(previous, value);
				n_Event_ReportHandler = Interlocked.CompareExchange(ref nEventReport, comparand, previous);
			}
			while ((object)n_Event_ReportHandler != previous);
		}
		remove
		{
			N_Event_ReportHandler n_Event_ReportHandler = nEventReport;
			N_Event_ReportHandler previous;
			do
			{
				previous = n_Event_ReportHandler;
				N_Event_ReportHandler comparand = (N_Event_ReportHandler)Delegate.Remove(previous, value);
				n_Event_ReportHandler = Interlocked.CompareExchange(ref nEventReport, comparand, previous);
			}
			while ((object)n_Event_ReportHandler != previous);
		}
	}

	public byte PcidFor(string SOPClass)
	{
		// Needs an operational connection. The preferred PCID and transfer syntax settings are
		// passed along to NegotiatePresentationContext.
		return CheckedSocket.NegotiatePresentationContext(AeTitle.b(SOPClass), PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
	}

	/// <summary>
	/// Sends one N-service request and reads exactly one reply. That reply must carry the request's
	/// command field plus 32768, otherwise DicomException 404 is thrown with the received value.
	/// </summary>
	private void SendNormalized(WelroVo.Enums.DicomOperation operation, AeTitle instanceUid, AeTitle sopClassUid, DicomDataSet dataSet, int typeId)
	{
		ClearResults();
		string sopClass;
		// The presentation context is chosen from either sopClassUid or the meta SOP class,
		// depending on AeTitle.b(MetaSopClassUid). The command itself always carries sopClassUid.
		if (AeTitle.b(MetaSopClassUid))
		{
			sopClass = AeTitle.c(sopClassUid);
		}
		else
		{
			sopClass = AeTitle.c(MetaSopClassUid);
		}
		CheckedSocket.SetPresentationContext(AeTitle.b(sopClass), PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
		DicomDataSet command = new DicomDataSet(ValidationTypes.None);
		DicomDataSet response = new DicomDataSet(ValidationTypes.None);
		DicomDataSet data = dataSet;
		command.AddUShort(Keyword.CommandField, (ushort)operation);
		command.AddUShort(Keyword.MessageID, AssociationBase.NextMessageId());
		if (operation == WelroVo.Enums.DicomOperation.N_ACTION)
		{
			command.AddUShort(Keyword.ActionTypeID, (ushort)typeId);
		}
		if (operation == WelroVo.Enums.DicomOperation.N_EVENT_REPORT)
		{
			command.AddUShort(Keyword.EventTypeID, (ushort)typeId);
		}
		// N-EVENT-REPORT and N-CREATE use the Affected UID attributes, and the instance UID is
		// added only when AeTitle.b(instanceUid, "") holds. All other operations always send both
		// Requested UIDs.
		if (operation == WelroVo.Enums.DicomOperation.N_EVENT_REPORT || operation == WelroVo.Enums.DicomOperation.N_CREATE)
		{
			command.AddString(Keyword.AffectedSOPClassUID, AeTitle.c(sopClassUid));
			if (AeTitle.b(instanceUid, ""))
			{
				command.AddString(Keyword.AffectedSOPInstanceUID, AeTitle.c(instanceUid));
			}
		}
		else
		{
			command.AddString(Keyword.RequestedSOPClassUID, AeTitle.c(sopClassUid));
			command.AddString(Keyword.RequestedSOPInstanceUID, AeTitle.c(instanceUid));
		}
		// For N-GET the data set is never sent. Its attribute tags become the
		// AttributeIdentifierList instead, as group and element pairs. For example, 3 attributes
		// give size 12 and a 6-value ushort list.
		if (operation != WelroVo.Enums.DicomOperation.N_GET && data != null && data.Count > 0)
		{
			command.AddUShort(Keyword.CommandDataSetType, DatasetPresentValue);
			command.Parent = data;
		}
		else
		{
			command.AddUShort(Keyword.CommandDataSetType, (ushort)257);
			command.Parent = null;
			if (operation == WelroVo.Enums.DicomOperation.N_GET)
			{
				long size = data == null ? 0L : data.Count * 4;
				if (size > 0)
				{
					ushort[] tags = BufferAllocator.e(size / 2L);
					int index = 0;
					foreach (DicomAttribute item in data)
					{
						tags[index++] = item.group;
						tags[index++] = item.Element2;
					}
					command.Add(new DicomAttribute(Keyword.AttributeIdentifierList, tags, command));
				}
			}
		}
		Connection.ReadElement(command, Alignment2.Center);
		Connection.ReadElement(response, Alignment2.Left);
		ProcessResponse(response);
		// Replies echo the request's command field with the 32768 bit added. For example, a
		// request field f must come back as f + 32768.
		if (response.GetAttribute(Keyword.CommandField).FirstUInt16() != (ushort)operation + 32768)
		{
			throw new DicomException(Connection, 404, (int)response.GetAttribute(Keyword.CommandField).FirstUInt16());
		}
	}

	/// <summary>
	/// Results are cleared once here and not again per file, so ReturnedCommands and Status
	/// accumulate across every file.
	/// </summary>
	private void SendFiles(IEnumerable<string> fileNames)
	{
		ClearResults();
		int num = fileNames.Count();
		if (RequestingQuery != null)
		{
			// The counters are set to the total number of files up front. This way each
			// SendDataSets call, which sees a count of only 1, does not reset them. For example, 5
			// files with 0 remaining set NumberRemaining to 5.
			if (RequestingQuery.NumberRemaining < num)
			{
				RequestingQuery.NumberRemaining = num;
				RequestingQuery.NumberCompleted = 0;
				RequestingQuery.NumberWarning = 0;
				RequestingQuery.NumberFailed = 0;
			}
		}
		foreach (string item in fileNames)
		{
			if (CancelRequested)
			{
				break;
			}
			// Each file is loaded, sent on its own, and disposed in the finally block even when
			// sending throws.
			DicomDataSet dicomDataSet = new DicomDataSet(item);
			try
			{
				DicomDataSetCollection single = new DicomDataSetCollection { dicomDataSet };
				SendDataSets(single, null);
			}
			finally
			{
				((IDisposable)dicomDataSet)?.Dispose();
			}
		}
	}

	internal void RespondWith(WelroVo.EventArguments.OperationBaseArgs args)
	{
		SendResponseMessage((ushort)args.Status, args.Incoming, args.Errors, args.ResultDataSet);
	}

	/// <summary>
	/// Builds and sends one reply to an incoming command. Status-dependent attributes are added
	/// first, then any cancel request already waiting is checked, and only then is the reply
	/// written. Nothing is sent once CancelRequested is set.
	/// </summary>
	internal void SendResponseMessage(ushort status, DicomCommand incoming, DicomDataSet errors, DicomDataSet result)
	{
		if (CancelRequested)
		{
			return;
		}
		DicomDataSet command = incoming.DataSet;
		WelroVo.Enums.DicomOperation operation = incoming.Operation();
		DicomDataSet response = DicomServer.BuildResponse(command);
		if (result == null || result.Count == 0)
		{
			response.Parent = null;
			response.AddUShort(Keyword.CommandDataSetType, (ushort)257);
		}
		else
		{
			response.Parent = result;
			response.AddUShort(Keyword.CommandDataSetType, DatasetPresentValue);
		}
		if (operation == WelroVo.Enums.DicomOperation.C_GET || operation == WelroVo.Enums.DicomOperation.C_MOVE)
		{
			// These statuses, in hex 0000, A702, FE00, B000 and FF00, carry the sub-operation
			// counters from RequestingQuery, which must be set. Each counter is truncated to
			// ushort, so 70000 would be sent as 4464.
			if (status == 0 || status == 42754 || status == 65024 || status == 45056 || status == 65280)
			{
				response.AddUShort(Keyword.NumberOfRemainingSuboperations, (ushort)RequestingQuery.NumberRemaining);
				response.AddUShort(Keyword.NumberOfCompletedSuboperations, (ushort)RequestingQuery.NumberCompleted);
				response.AddUShort(Keyword.NumberOfFailedSuboperations, (ushort)RequestingQuery.NumberFailed);
				response.AddUShort(Keyword.NumberOfWarningSuboperations, (ushort)RequestingQuery.NumberWarning);
			}
			else if (status == 42753 || status == 43009 || status == 43264 || status >> 12 == 12)
			{
				DicomAttribute errorComment = RequestingQuery.Errors.GetAttribute(Keyword.ErrorComment);
				DicomAttribute offendingElement = RequestingQuery.Errors.GetAttribute(Keyword.OffendingElement);
				if (errorComment.ExistsWithValue)
				{
					response.Add(RequestingQuery.Errors.GetAttribute(Keyword.ErrorComment));
				}
				if ((status >> 8 == 169 || status >> 12 == 12) && offendingElement.ExistsWithValue)
				{
					response.Add(RequestingQuery.Errors.GetAttribute(Keyword.OffendingElement));
				}
			}
		}
		else if (operation == WelroVo.Enums.DicomOperation.N_CREATE)
		{
			// When the N-CREATE request had no instance UID and the result supplies one, the reply
			// returns it as AffectedSOPInstanceUID.
			if (command.GetAttribute(Keyword.AffectedSOPInstanceUID).String == "" && result != null && result.GetAttribute(Keyword.SOPInstanceUID).String != "")
			{
				response.AddString(Keyword.AffectedSOPInstanceUID, result.GetAttribute(Keyword.SOPInstanceUID).String);
			}
		}
		// Statuses A7xx, A9xx and Cxxx take ErrorComment from the errors argument when it is
		// present. OffendingElement is added only for A9xx and Cxxx.
		if ((status >> 8 == 167 || status >> 8 == 169 || status >> 12 == 12) && errors != null)
		{
			if (errors.GetAttribute(Keyword.ErrorComment).ExistsWithValue)
			{
				response.Add(errors.GetAttribute(Keyword.ErrorComment));
			}
			if ((status >> 8 == 169 || status >> 12 == 12) && errors.GetAttribute(Keyword.OffendingElement).ExistsWithValue)
			{
				response.Add(errors.GetAttribute(Keyword.OffendingElement));
			}
		}
		if (IsNormalizedOperation(incoming))
		{
			HasPendingFailure = true;
		}
		try
		{
			// For C-FIND, C-GET and C-MOVE, a message already waiting before a non-FE00 reply must
			// be a cancel (command field 4095), otherwise DicomException 517 is thrown.
			// HandleCStoreCancel then sends the FE00 reply through RequestingQuery and sets
			// CancelRequested, so the reply built here is skipped.
			if ((operation == WelroVo.Enums.DicomOperation.C_FIND || operation == WelroVo.Enums.DicomOperation.C_GET || operation == WelroVo.Enums.DicomOperation.C_MOVE) && CheckForCancel && status != 65024 && Connection.HasPendingData())
			{
				DicomDataSet cancelRequest = new DicomDataSet();
				Connection.ReadElement(cancelRequest, Alignment2.Left);
				if (cancelRequest[Keyword.CommandField].FirstUInt16() != 4095)
				{
					throw new DicomException(Connection, 517);
				}
				HandleCStoreCancel(incoming, Connection);
			}
			response.AddUShort(Keyword.Status, status);
			if (!CancelRequested)
			{
				Connection.SetPresentationContext(AeTitle.b("REPLY"), incoming.Flags, AeTitle.b(""), null);
				Connection.ReadElement(response, Alignment2.Center);
			}
		}
		finally
		{
			// Only pending statuses 65280 and 65281 on a non-normalized command leave the flag
			// unchanged. Any final reply, and any normalized one, sets it.
			if ((status != 65280 && status != 65281) || IsNormalizedOperation(incoming))
			{
				HasPendingFailure = true;
			}
		}
	}

	/// <summary>
	/// Sends one C-FIND, C-GET or C-MOVE request and keeps reading replies until a non-pending one
	/// arrives. The message ID is registered in pendingOperations for the whole exchange. Any
	/// failure is logged and rethrown, and the registration is removed in every case.
	/// </summary>
	private void SendQuery(WelroVo.Enums.DicomOperation operation, AeTitle sopClassUid, DicomDataSet dataSet, string destination)
	{
		try
		{
			ClearResults();
			CheckedSocket.SetPresentationContext(sopClassUid, PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
			currentMessageId = AssociationBase.NextMessageId();
			lock (pendingOperations)
			{
				pendingOperations.Add(currentMessageId, this);
			}
			DicomDataSet dicomDataSet = new DicomDataSet(ValidationTypes.None);
			dicomDataSet.AddString(Keyword.AffectedSOPClassUID, AeTitle.c(sopClassUid));
			dicomDataSet.AddUShort(Keyword.CommandField, (ushort)operation);
			dicomDataSet.AddUShort(Keyword.MessageID, currentMessageId);
			dicomDataSet.AddUShort(Keyword.Priority, (ushort)0);
			dicomDataSet.AddUShort(Keyword.CommandDataSetType, DatasetPresentValue);
			if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
			{
				dicomDataSet.AddString(Keyword.MoveDestination, destination);
			}
			dicomDataSet.Parent = dataSet;
			Connection.ReadElement(dicomDataSet, Alignment2.Center);
			ClearResults();
			if (operation == WelroVo.Enums.DicomOperation.C_GET)
			{
				int commandField;
				ushort status;
				// During C-GET the peer sends store requests (command field 1) on this
				// association. Each one is processed and answered with the status returned from
				// the ResponseReceived handler. The loop runs while stores keep coming or the
				// status is 65280 or 65281.
				do
				{
					DicomDataSet received = new DicomDataSet(ValidationTypes.None);
					Connection.ReadElement(received, Alignment2.Left);
					commandField = received.GetAttribute(Keyword.CommandField).FirstUInt16();
					status = received.Status;
					if (commandField == 1)
					{
						ushort storeStatus = ProcessResponse(received);
						DicomDataSet storeResponse = DicomServer.BuildResponse(received);
						storeResponse.AddUShort(Keyword.CommandDataSetType, (ushort)257);
						storeResponse.AddUShort(Keyword.Status, storeStatus);
						Connection.ReadElement(storeResponse, Alignment2.Center);
					}
					else
					{
						ProcessResponse(received);
					}
				}
				while (commandField == 1 || status == 65280 || status == 65281);
			}
			else if (operation == WelroVo.Enums.DicomOperation.C_FIND || operation == WelroVo.Enums.DicomOperation.C_MOVE)
			{
				// Unless DicomGlobal.MoveTimesOut is set, a C-MOVE reconfigures the connection
				// timeouts with ConfigureTimeouts(false, true) before waiting for replies.
				if (operation == WelroVo.Enums.DicomOperation.C_MOVE && !DicomGlobal.MoveTimesOut)
				{
					Connection.ConfigureTimeouts(false, true);
				}
				bool pending;
				do
				{
					DicomDataSet response = new DicomDataSet(ValidationTypes.None);
					Connection.ReadElement(response, Alignment2.Left);
					ushort status = response.Status;
					// Pending is decided before ProcessResponse runs. So even when a handler or a
					// status exception interrupts processing, the loop condition reflects the
					// reply that was read.
					pending = status == 65280 || status == 65281;
					ProcessResponse(response);
				}
				while (pending);
			}
		}
		catch (Exception ex)
		{
			LogWriter.LogMessage(null, WelroVo.Enums.LogLevel.L_ERROR | WelroVo.Enums.LogLevel.L_WARN | WelroVo.Enums.LogLevel.L_LOG | WelroVo.Enums.LogLevel.L_DETAILED | WelroVo.Enums.LogLevel.L_ELEMENTSIN | WelroVo.Enums.LogLevel.L_ELEMENTSOUT, ex.Message);
			throw;
		}
		finally
		{
			lock (pendingOperations)
			{
				if (pendingOperations.ContainsKey(currentMessageId))
				{
					pendingOperations.Remove(currentMessageId);
				}
			}
		}
	}

	public int Echo()
	{
		LogWriter.LogDirection(CheckedSocket, Alignment2.Center, WelroVo.Enums.LogLevel.L_DETAILED, "Echo");
		ClearResults();
		DicomDataSet dicomDataSet = new DicomDataSet(ValidationTypes.None);
		DicomDataSet destination = new DicomDataSet(ValidationTypes.None);
		dicomDataSet.AddString(Keyword.AffectedSOPClassUID, "1.2.840.10008.1.1");
		dicomDataSet.AddUShort(Keyword.CommandField, (ushort)48);
		dicomDataSet.AddUShort(Keyword.MessageID, AssociationBase.NextMessageId());
		dicomDataSet.AddUShort(Keyword.CommandDataSetType, (ushort)257);
		dicomDataSet.Parent = null;
		Connection.SetPresentationContext(AeTitle.b("1.2.840.10008.1.1"), PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
		Connection.ReadElement(dicomDataSet, Alignment2.Center);
		Connection.ReadElement(destination, Alignment2.Left);
		ProcessResponse(destination);
		// The echo command carries no data set. The value returned is the status of the single
		// reply, or -1 when that reply had no Status attribute.
		return LastStatus;
	}

	private void CloseAssociation()
	{
		// Only an initiator releases the association. Errors during release are swallowed, so
		// Close does not throw. For an acceptor, Close does nothing.
		if (Role == AssociationRole.Initiator && Connection != null)
		{
			try
			{
				Connection.ReleaseAssociation();
			}
			catch
			{
			}
			HasPendingFailure = true;
		}
	}

	private bool IsNormalizedOperation(DicomCommand command)
	{
		// Commands whose operation value is 256 or more are treated as normalized.
		return (int)command.Operation() >= 256;
	}

	/// <summary>
	/// Records one received message: it goes into ReturnedCommands, and its attached data set goes
	/// into ReturnedInstances for a store (field 1) or ReturnedIdentifiers otherwise. A missing
	/// Status counts as 0 and is not recorded. The return value is the handler's ReturnStatus, not
	/// the wire status, and is 0 when no handler runs.
	/// </summary>
	private ushort ProcessResponse(DicomDataSet response)
	{
		ushort commandField = response.GetAttribute(Keyword.CommandField).FirstUInt16();
		ReturnedCommands.Add(response);
		if (response.Parent != null)
		{
			if (commandField == 1)
			{
				ReturnedInstances.Add(response.Parent);
			}
			else
			{
				ReturnedIdentifiers.Add(response.Parent);
			}
		}
		ushort status = 0;
		if (response.GetAttribute(Keyword.Status).Exists)
		{
			status = response.GetAttribute(Keyword.Status).FirstUInt16();
			statuses.Add(status);
		}
		ushort returnStatus = 0;
		if (!HasPendingFailure)
		{
			returnStatus = RaiseResponseReceived(this);
		}
		// When the status qualifies under BufferAllocator.c and exceptions are enabled,
		// DicomException 508 is thrown after recording. Its text starts with the status in hex,
		// for example 43264 becomes "A900", followed by any offending tags and error comment.
		if (BufferAllocator.c((int)status) && ThrowStatusException)
		{
			string text = response.Status.ToString("X4");
			if (response.GetAttribute(Keyword.OffendingElement).Exists)
			{
				text += " : Offending elements: ";
				uint[] tags = response.GetAttribute(Keyword.OffendingElement).AsBigEndianUInt32Array();
				for (int i = 0; i < tags.Length; i++)
				{
					text = text + DicomAttribute.FormatTag(tags[i]) + " ";
				}
			}
			if (response.GetAttribute(Keyword.ErrorComment).Exists)
			{
				text = text + " : Error Message: " + response.GetAttribute(Keyword.ErrorComment);
			}
			throw new DicomException(Connection, 508, text);
		}
		return returnStatus;
	}

	private void ClearResults()
	{
		statuses.Clear();
		ReturnedCommands.Clear();
		returnedIdentifiers.Clear();
		returnedInstances.Clear();
	}

	private AssociationSettings GetParameters()
	{
		return NonNullSocket.Parameters;
	}

	/// <summary>
	/// Turns this instance into the acceptor side of a server connection. The server is held only
	/// through a WeakReference, so this association does not keep the server alive.
	/// </summary>
	internal void Accept(DicomServer server, IncomingAssociation association)
	{
		Role = AssociationRole.Acceptor;
		Connection = association;
		requestedContexts = AgreedContexts.Clone();
		ServerReference = new WeakReference(server);
	}

	internal void AssignRequest(DicomDataSet dataSet)
	{
		if (dataSet != null)
		{
			Request = dataSet;
			return;
		}
		Request = new DicomDataSet(ValidationTypes.None);
	}

	internal ushort RaiseResponseReceived(DicomAssociation association)
	{
		ResponseReceivedArgs responseReceivedArgs = new ResponseReceivedArgs(association);
		ResponseReceivedHandler responseReceivedHandler = responseReceived;
		if (responseReceivedHandler != null)
		{
			responseReceivedHandler(this, responseReceivedArgs);
		}
		// Handlers may set ReturnStatus on the shared args object. That value becomes the status
		// SendQuery writes back for a store received during C-GET.
		return (ushort)responseReceivedArgs.ReturnStatus;
	}

	internal void RaiseNEventReport(WelroVo.EventArguments.N_Event_ReportArgs args)
	{
		nEventReport?.Invoke(this, args);
	}

	internal void SetMoveOriginator(ushort messageId)
	{
		DicomAssociation dicomAssociation;
		lock (pendingOperations)
		{
			if (pendingOperations.ContainsKey(messageId))
			{
				// Returns null when no query with this ID is in progress on any association.
				dicomAssociation = pendingOperations[messageId];
			}
			else
			{
				dicomAssociation = null;
			}
		}
		MoveOriginator = dicomAssociation;
	}

	public event TlsInitiator InitiateTls;

	[Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
	public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
	{
		SendResponses(IncomingMessage, Data, Status);
	}

	internal void SendResponses(DicomCommand incoming, IEnumerable<DicomDataSet> data, int status)
	{
		// Only pending replies to a C-FIND are allowed, meaning any status whose high byte is FF.
		// Anything else throws DicomException 482.
		if (incoming.Operation() != WelroVo.Enums.DicomOperation.C_FIND || (status & 0xFF00) != 65280)
		{
			throw new DicomException(482);
		}
		ClearResults();
		foreach (DicomDataSet item in data)
		{
			SendResponseMessage((ushort)status, incoming, null, item);
			// Stops after the item whose reply set HasPendingFailure, so no further results follow
			// a final or normalized reply.
			if (HasPendingFailure)
			{
				break;
			}
		}
	}

	[Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
	public void SendResponse(DicomDataSet Data, int Status)
	{
		SendSingleResponse(IncomingMessage, Data, Status);
	}

	internal void SendSingleResponse(DicomCommand incoming, DicomDataSet data, int status)
	{
		if (incoming.Operation() != WelroVo.Enums.DicomOperation.C_FIND || (status & 0xFF00) != 65280)
		{
			throw new DicomException(482);
		}
		SendResponseMessage((ushort)status, incoming, null, data);
	}

	[Obsolete("This method should be replaced by QueryReceivedArgs.SendPending (e.SendPending) which also handles DICOM Asynchronous operations")]
	public void SendPending()
	{
		SendResponseMessage(65280, IncomingMessage, null, null);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("Please use 'Open' Instead")]
	public void SetDestination(string Node, int Port, string CallingAE, string CalledAE)
	{
		Open(Node, Port, CallingAE, CalledAE);
	}

	/// <summary>
	/// On any failure Connection is cleared, so isOpen reads false before the exception is
	/// rethrown. Node and AE titles are trimmed first. A server response to the user identity is
	/// copied back into Identity.
	/// </summary>
	public void Open(string Node, int Port, string CallingAE, string CalledAE)
	{
		OutgoingAssociation association = CreateOutgoingAssociation();
		try
		{
			association.ConnectSocket(Node.Trim(), Port, null, null, CallingAE.Trim(), CalledAE.Trim(), AeTitle.b(""), DicomGlobal.DefaultIpAddressFamily, WrapWithTls);
			if (Identity != null && association.UserIdentity != null && association.UserIdentity.ServerResponse != null)
			{
				Identity.ServerResponse = association.UserIdentity.ServerResponse;
			}
		}
		catch
		{
			Connection = null;
			throw;
		}
	}

	/// <summary>
	/// Connects over a socket and stream the caller already holds. There is no catch here, so
	/// Connection stays set to the new association if connecting fails.
	/// </summary>
	public void Open(System.Net.Sockets.Socket Socket, System.IO.Stream Stream, string CallingAE, string CalledAE)
	{
		OutgoingAssociation association = CreateOutgoingAssociation();
		association.ConnectSocket("", 0, Socket, Stream, CallingAE.Trim(), CalledAE.Trim(), AeTitle.b(""), DicomGlobal.DefaultIpAddressFamily, WrapWithTls);
	}

	private OutgoingAssociation CreateOutgoingAssociation()
	{
		// The association is created before the role check. An acceptor throws DicomException 485,
		// and any existing connection is closed, with errors ignored, before being replaced.
		OutgoingAssociation association = new OutgoingAssociation(this);
		if (Role == AssociationRole.Acceptor)
		{
			throw new DicomException(485);
		}
		if (Connection != null)
		{
			try
			{
				Close();
			}
			catch
			{
			}
		}
		Connection = association;
		// The contexts are cloned, so later changes to RequestedContexts do not alter the
		// association being opened. Both cancel flags are cleared for the new connection.
		association.Contexts = requestedContexts.Clone();
		association.UserIdentity = Identity;
		IsCancelled = CancelRequested = false;
		return association;
	}

	public void Close()
	{
		CloseAssociation();
	}

	public void NGet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_GET, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), DataSet, 0);
	}

	public void NCreate(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_CREATE, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), DataSet, 0);
	}

	public void NAction(string SOPClassUID, string InstanceUID, int ActionID, DicomDataSet DataSet)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_ACTION, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), DataSet, ActionID);
	}

	public void NEventReport(string SOPClassUID, string InstanceUID, int EventID, DicomDataSet DataSet)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_EVENT_REPORT, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), DataSet, EventID);
	}

	public void NSet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_SET, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), DataSet, 0);
	}

	public void NDelete(string SOPClassUID, string InstanceUID)
	{
		SendNormalized(WelroVo.Enums.DicomOperation.N_DELETE, AeTitle.b(InstanceUID), AeTitle.b(SOPClassUID), null, 0);
	}

	public void Find(QueryRoot Root, DicomDataSet DataSet)
	{
		SendQuery(WelroVo.Enums.DicomOperation.C_FIND, BufferAllocator.a(Root, WelroVo.Enums.DicomOperation.C_FIND, false), DataSet, "");
	}

	public void Find(string SopClassUID, DicomDataSet DataSet)
	{
		BufferAllocator.t(SopClassUID);
		SendQuery(WelroVo.Enums.DicomOperation.C_FIND, AeTitle.b(SopClassUID), DataSet, "");
	}

	public void SendInstances(IEnumerable<DicomDataSet> DataSets)
	{
		ClearResults();
		SendDataSets(DataSets, null);
	}

	/// <summary>
	/// Sends each data set as a C-STORE and reads its reply. When serving a C-GET or C-MOVE through
	/// RequestingQuery, it also updates the counters and sends a pending reply after every store.
	/// Any other served operation throws DicomException 41.
	/// </summary>
	private void SendDataSets(IEnumerable<DicomDataSet> dataSets, string abstractSyntax)
	{
		DicomCommand incoming = RequestingQuery == null ? null : RequestingQuery.Incoming;
		if (CancelRequested)
		{
			return;
		}
		if (incoming != null && incoming.Operation() != WelroVo.Enums.DicomOperation.C_GET && incoming.Operation() != WelroVo.Enums.DicomOperation.C_MOVE)
		{
			throw new DicomException(Connection, 41);
		}
		AssociationBase connection = CheckedSocket;
		int count = dataSets.Count();
		// The counters are raised to the batch size only when it exceeds what remains. For
		// example, 3 data sets with 0 remaining give NumberRemaining 3 and the other counters 0.
		if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
		{
			RequestingQuery.NumberRemaining = count;
			RequestingQuery.NumberCompleted = 0;
			RequestingQuery.NumberWarning = 0;
			RequestingQuery.NumberFailed = 0;
		}
		foreach (DicomDataSet item in dataSets)
		{
			DicomDataSet dataSet = ApplyFrameSelection(item);
			if (CancelRequested)
			{
				return;
			}
			DicomDataSet storeRequest = new DicomDataSet(ValidationTypes.None);
			string sopClass = abstractSyntax ?? dataSet.SOPClass;
			// If no agreed context fits, there are two outcomes. When AllowBadC-GET is 1 and a
			// C-GET is being served, the current context is kept with a warning. Otherwise the
			// data set is coerced to CoercionSOP and gets new UIDs, or DicomException 15 is thrown
			// when no coercion class is set.
			if (AgreedContexts.CanUse(sopClass))
			{
				connection.SetPresentationContext(AeTitle.b(sopClass), PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
			}
			else if (DicomGlobal.GetRegWord("AllowBadC-GET") == 1 && incoming != null && incoming.Operation() == WelroVo.Enums.DicomOperation.C_GET)
			{
				LogWriter.LogMessage(Connection, WelroVo.Enums.LogLevel.L_WARN, "Sending Instances on C-GET Presentation Context");
			}
			else
			{
				if (string.IsNullOrEmpty(CoercionSOP))
				{
					throw new DicomException(Connection, 15, sopClass);
				}
				dataSet.SOPClass = CoercionSOP;
				sopClass = CoercionSOP;
				DicomGlobal.ChangeUid(dataSet, ChangeUidReason.SopClassCoersion, null, null);
				connection.SetPresentationContext(AeTitle.b(dataSet.SOPClass), PreferredPCID, AeTitle.b(PreferredTS), PreferredTSList);
			}
			connection.Label = dataSet.InstanceUID;
			// The transfer syntax of the chosen context, together with any quality set through
			// SetQuality, decides the next step. Depending on BufferAllocator.c and
			// BufferAllocator.a, ChangeUid may give the instance a new UID, and the old UID is
			// kept if it returns null.
			string transferSyntax = AeTitle.c(connection.PresentationContexts[connection.PresentationContextId].e.l);
			connection.Properties.TryGetValue(transferSyntax, out object quality);
			if (BufferAllocator.c(transferSyntax) && !BufferAllocator.a(dataSet.OriginalTS, transferSyntax))
			{
				connection.Label = DicomGlobal.ChangeUid(dataSet, ChangeUidReason.LossyCompression, transferSyntax, quality) ?? dataSet.InstanceUID;
			}
			storeRequest.AddString(Keyword.AffectedSOPClassUID, sopClass);
			storeRequest.AddUShort(Keyword.CommandField, (ushort)1);
			storeRequest.AddUShort(Keyword.MessageID, AssociationBase.NextMessageId());
			storeRequest.AddUShort(Keyword.Priority, (ushort)0);
			storeRequest.AddUShort(Keyword.CommandDataSetType, DatasetPresentValue);
			storeRequest.AddString(Keyword.AffectedSOPInstanceUID, connection.Label);
			// A store made for a C-MOVE names the requester's calling AE title and the message ID
			// of the move being served.
			if (incoming != null && incoming.Operation() == WelroVo.Enums.DicomOperation.C_MOVE)
			{
				storeRequest.AddString(Keyword.MoveOriginatorApplicationEntityTitle, (string)RequestingQuery.RequestAssociation.GetParameters().CallingAeTitle);
				storeRequest.AddUShort(Keyword.MoveOriginatorMessageID, RequestingQuery.RequestAssociation.MessageId);
			}
			storeRequest.Parent = dataSet;
			connection.ReadElement(storeRequest, Alignment2.Center);
			DicomDataSet response;
			ushort commandField;
			// Cancel requests (command field 4095) that arrive instead of the store reply are
			// handled and skipped. The first other message must be the store reply, 32769, or
			// DicomException 711 is thrown.
			while (true)
			{
				response = new DicomDataSet(ValidationTypes.None);
				connection.ReadElement(response, Alignment2.Left);
				commandField = response.GetAttribute(Keyword.CommandField).FirstUInt16();
				if (commandField != 4095)
				{
					break;
				}
				HandleCStoreCancel(incoming, connection);
			}
			if (commandField != storeRequest.GetAttribute(Keyword.CommandField).FirstUInt16() + 32768)
			{
				throw new DicomException(711, commandField.ToString("X4"));
			}
			ProcessResponse(response);
			if (RequestingQuery == null)
			{
				continue;
			}
			QueryReceivedArgs query = RequestingQuery;
			// Locked on the query object because several stores can update the same counters.
			// Remaining never drops below 0. Status 0 counts as completed and BufferAllocator.d
			// statuses as warnings; all others count as failed and record the instance UID.
			lock (query)
			{
				if (RequestingQuery.NumberRemaining > 0)
				{
					RequestingQuery.NumberRemaining--;
				}
				ushort status = response.Status;
				if (status == 0)
				{
					RequestingQuery.NumberCompleted++;
				}
				else if (BufferAllocator.d((int)status))
				{
					RequestingQuery.NumberWarning++;
				}
				else
				{
					RequestingQuery.NumberFailed++;
					RequestingQuery.AddFailedInstance(AeTitle.b(dataSet.GetAttribute(Keyword.SOPInstanceUID).String));
				}
				RequestingQuery.RequestAssociation.SendResponseMessage(65280, RequestingQuery.Incoming, null, null);
			}
		}
	}

	/// <summary>
	/// Returns the data set unchanged unless a C-GET or C-MOVE is being served and
	/// RequestingQuery.ModificationsDone is false. Frame-level requests extract frames; NoBulkData
	/// requests get a copy without bulk attributes.
	/// </summary>
	private DicomDataSet ApplyFrameSelection(DicomDataSet source)
	{
		if (RequestingQuery == null || RequestingQuery.ModificationsDone)
		{
			return source;
		}
		if (RequestingQuery.Level == WelroVo.Enums.QueryLevel.FRAME)
		{
			DicomDataSet frameRequest = new DicomDataSet();
			List<uint> frames = new List<uint>();
			if (RequestingQuery.Request[Keyword.SimpleFrameList].Exists)
			{
				frames.AddRange(RequestingQuery.Request[Keyword.SimpleFrameList].Value as uint[]);
				frameRequest.Add(RequestingQuery.Request[Keyword.SimpleFrameList]);
			}
			else if (RequestingQuery.Request[Keyword.CalculatedFrameList].Exists)
			{
				uint[] array = RequestingQuery.Request[Keyword.CalculatedFrameList].Value as uint[];
				// The calculated list is read as triplets of start, end and step. End is capped at
				// FrameCount, a step of 0 skips the triplet, and leftover values are ignored. For
				// example, (1, 10, 3) with 8 frames gives frames 1, 4 and 7.
				for (uint num = 0u; num < array.Length / 3; num++)
				{
					uint last = (uint)Math.Min((long)source.FrameCount, (long)array[(int)num * 3 + 1]);
					uint step = array[(int)num * 3 + 2];
					if (step == 0)
					{
						continue;
					}
					long frame = array[(int)num * 3];
					while (frame <= last)
					{
						frames.Add((uint)frame);
						frame += step;
					}
				}
				frameRequest.Add(RequestingQuery.Request[Keyword.CalculatedFrameList]);
			}
			else if (RequestingQuery.Request[Keyword.TimeRange].Exists)
			{
				frameRequest.Add(RequestingQuery.Request[Keyword.TimeRange]);
				// The TimeRange attribute is added before the throw, but time ranges always end in
				// NotImplementedException. A request with none of the three lists throws
				// DicomException 538.
				throw new NotImplementedException("Time ranges not yet supported");
			}
			else
			{
				throw new DicomException(538);
			}
			// Frame numbers outside 1..FrameCount are dropped and the rest are sorted. Duplicates
			// from overlapping triplets are kept.
			IOrderedEnumerable<uint> selected = frames.Where(frame => frame > 0 && (long)frame <= source.FrameCount).OrderBy(frame => frame);
			return source.ExtractFrames(selected, frameRequest);
		}
		if (RequestingQuery.RetrieveType != WelroVo.Enums.RetrieveType.NoBulkData)
		{
			return source;
		}
		Keyword[] bulkKeywords = new Keyword[5]
		{
			Keyword.PixelData,
			Keyword.FloatPixelData,
			Keyword.DoubleFloatPixelData,
			Keyword.OtherByteVRPixelData,
			Keyword.SpectroscopyData
		};
		bool hasWaveform = source[Keyword.WaveformSequence].ExistsWithValue;
		// The data set is cloned, deep only when a waveform sequence exists, so the caller's data
		// set keeps its bulk data.
		DicomDataSet copy = source.Clone(hasWaveform) as DicomDataSet;
		foreach (Keyword keyword in bulkKeywords)
		{
			copy.Remove(keyword);
		}
		// The offsets run from 0 to 30 in steps of 2. This removes the listed elements in the 16
		// even groups from 0x6000 to 0x601E and from 0x5000 to 0x501E.
		for (int offset = 0; offset < 32; offset += 2)
		{
			copy.Remove(0x6000 + offset, 0x3000);
			copy.Remove(0x5000 + offset, 0x3000);
			copy.Remove(0x6000 + offset, 0x200C);
		}
		// Inside each waveform item, only the WaveformData is removed. The rest of the
		// waveform description is kept.
		if (hasWaveform)
		{
			foreach (DicomDataSet waveform in copy[Keyword.WaveformSequence].Value as DicomDataSetCollection)
			{
				waveform.Remove(Keyword.WaveformData);
			}
		}
		copy.RemovePrivateAttributes();
		return copy;
	}

	/// <summary>
	/// Replies FE00 on the requesting association and then sets CancelRequested, which stops the
	/// current send loop at its next check. It relies on RequestingQuery being set.
	/// </summary>
	internal void HandleCStoreCancel(DicomCommand incoming, AssociationBase association)
	{
		LogWriter.LogDirection(association, Alignment2.Left, WelroVo.Enums.LogLevel.L_LOG, "Query Cancelled - caught in C-STORE response");
		RequestingQuery.RequestAssociation.SendResponseMessage(65024, incoming, null, null);
		CancelRequested = true;
	}

	public void SendInstances(DicomDataSet DataSet)
	{
		DicomDataSetCollection value = new DicomDataSetCollection { DataSet };
		SendInstances(value);
	}

	public void SendInstances(System.IO.Stream Stream)
	{
		DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
		int num = 1;
		// The remaining counter is preset to 1 before the stream is read. SendDataSets raises it
		// further if the stream holds more data sets.
		if (RequestingQuery != null)
		{
			if (RequestingQuery.NumberRemaining < num)
			{
				RequestingQuery.NumberRemaining = num;
				RequestingQuery.NumberCompleted = 0;
				RequestingQuery.NumberWarning = 0;
				RequestingQuery.NumberFailed = 0;
			}
		}
		dicomDataSetCollection.Read(Stream);
		SendInstances(dicomDataSetCollection);
	}

	public void SendInstances(string Filename)
	{
		string[] Filenames = new string[1] { Filename };
		SendFiles(Filenames);
	}

	public void SendInstances(IEnumerable<string> Filenames)
	{
		SendFiles(Filenames);
	}

	public void Get(QueryRoot Root, DicomDataSet DataSet)
	{
		Get(Root, DataSet, NoBulkData: false);
	}

	public void Get(QueryRoot Root, DicomDataSet DataSet, bool NoBulkData)
	{
		SendQuery(WelroVo.Enums.DicomOperation.C_GET, BufferAllocator.a(Root, WelroVo.Enums.DicomOperation.C_GET, NoBulkData), DataSet, "");
	}

	public void Get(string SopClassUID, DicomDataSet DataSet)
	{
		BufferAllocator.t(SopClassUID);
		SendQuery(WelroVo.Enums.DicomOperation.C_GET, AeTitle.b(SopClassUID), DataSet, "");
	}

	public void Move(QueryRoot Root, string Destination, DicomDataSet DataSet)
	{
		SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, BufferAllocator.a(Root, WelroVo.Enums.DicomOperation.C_MOVE, false), DataSet, Destination);
	}

	public void Move(string SopClassUID, DicomDataSet DataSet)
	{
		BufferAllocator.t(SopClassUID);
		// With no destination given, the matches are moved to this association's own AE title.
		SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, AeTitle.b(SopClassUID), DataSet, CallingAET);
	}

	public void Cancel()
	{
		if (!IsCancelled)
		{
			// Acts on the ID of the most recent SendQuery from this association. It does nothing
			// once IsCancelled is set.
			Connection.SendMessageResponse(currentMessageId);
		}
	}

	public void SetQuality(string TransferSyntax, object Quality)
	{
		// The old entry is removed first, so that Add does not meet an existing key when a quality
		// is replaced. The stored value is read back in SendDataSets for the matching transfer
		// syntax.
		Connection.Properties.Remove(TransferSyntax);
		Connection.Properties.Add(TransferSyntax, Quality);
	}

	public void Abort(byte Reason, byte Source)
	{
		// Reports the abort only while the connection is operational. Otherwise the call is
		// silently ignored.
		if (isOpen)
		{
			Connection.ReportFailure(Reason, Source);
		}
	}

	[Obsolete("This method is no longer needed, and does nothing")]
	public void CheckForNEventReports()
	{
	}

	/// <summary>
	/// AbstractSyntax replaces the data set's own SOP class when choosing the presentation context
	/// and filling AffectedSOPClassUID.
	/// </summary>
	public void SendInstances(DicomDataSet DataSet, string AbstractSyntax)
	{
		DicomDataSetCollection value = new DicomDataSetCollection { DataSet };
		ClearResults();
		SendDataSets(value, AbstractSyntax);
	}

	public void SendInstances(DicomImage Image)
	{
		DicomDataSetCollection value = new DicomDataSetCollection { Image.DataSet };
		SendInstances(value);
	}

	public void SendInstances(IEnumerable<DicomImage> Images)
	{
		SendInstances(new DicomDataSetCollection(Images));
	}

	static DicomAssociation()
	{
		pendingOperations = new Dictionary<ushort, DicomAssociation>();
	}

	/// <summary>
	/// Initiator is set by the constructor. Accept switches to Acceptor, after which Open and
	/// RequestedContexts throw and Close does not release.
	/// </summary>
	internal enum AssociationRole
	{
		Acceptor = 0,
		Initiator = 1
	}
}
