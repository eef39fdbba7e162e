/*
 * Implements a DICOM association that works in two ways: as a requester that opens a connection
 * and sends C-ECHO, C-FIND, C-GET, C-MOVE, C-STORE and N-service requests, and as a responder,
 * once a server attaches it, that sends status replies. Each outgoing request clears the earlier
 * results, ensures a presentation context on the session, sends a command data set and passes each
 * reply through ProcessResponse. ProcessResponse records the commands, identifiers, instances and
 * statuses and raises ResponseReceived. When serving a C-GET or C-MOVE, SendDataSets stores the
 * instances, updates the sub-operation counts in RequestingQuery and reports pending statuses
 * through the requesting association. A static table keyed by message id ties outgoing queries to
 * their associations, and cancellation is tracked in the CancelPending and CancelCompleted flags.
 */
namespace WelroVo
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using WelroVo.Delegates;
    using WelroVo.Enums;
    using WelroVo.EventArguments;

    public class DicomAssociation : IDisposable
    {
        /// <summary>
        /// Shared by every instance and keyed by the message id of each query that SendQuery has in
        /// flight. SetMoveOriginator uses it to find the association that issued a given C-MOVE.
        /// SendQuery adds and removes entries under a lock on the dictionary.
        /// </summary>
        private static readonly Dictionary<ushort, DicomAssociation> outstandingRequests = new Dictionary<ushort, DicomAssociation>();
        /// <summary>
        /// Closed after construction, Open2 once Attach binds the association to a server thread.
        /// Open2 blocks Open (CreateSession) and the RequestedContexts getter. Shutdown only runs
        /// in the Closed state.
        /// </summary>
        internal AssociationState state;
        /// <summary>
        /// While true, ProcessResponse skips raising ResponseReceived. SendResponseSet also stops
        /// sending its remaining data sets. SendStatusResponse and Shutdown set it.
        /// </summary>
        internal bool IsAborted;
        /// <summary>
        /// The incoming operation that the obsolete members Command, Destination, SendResponse and
        /// SendPending act on.
        /// </summary>
        internal AssociationOutcome CurrentOperation;
        /// <summary>
        /// The message id that other associations copy into MoveOriginatorMessageID when they send
        /// C-STORE sub-operations on behalf of this one.
        /// </summary>
        internal ushort MessageId;
        /// <summary>
        /// Marked volatile so that a flag set while one operation runs is seen by the loops in
        /// SendFiles and SendDataSets that poll it between instances. HandleQueryCancelled sets it,
        /// and CreateSession clears it.
        /// </summary>
        internal volatile bool CancelPending;
        internal volatile bool CancelCompleted;
        internal bool IsClosing;
        /// <summary>
        /// Message id of the most recent query sent by SendQuery. It keys outstandingRequests and
        /// is the id passed on by Cancel.
        /// </summary>
        private ushort lastMessageId;
        internal DicomUid MetaSopClassUid;
        /// <summary>
        /// Held as a WeakReference, so the association does not keep the server that attached it
        /// alive.
        /// </summary>
        internal WeakReference OwnerReference;
        internal AssociationSession Connection;
        private object tag;
        private DicomUserIdentity identity;
        private static bool defaultThrowStatusException;
        private QueryReceivedArgs requestingQuery;
        private DicomDataSet request;
        private string coercionSop;
        private DicomAssociation moveOriginator;
        private string preferredTs;
        private IEnumerable<string> preferredTsList;
        private byte preferredPcid;
        private ReadBehaviours readBehaviour;
        private WriteBehaviours writeBehaviour;
        private DicomContextCollection requestedContexts = new DicomContextCollection();
        private readonly DicomDataSetCollection returnedIdentifiers = new DicomDataSetCollection();
        private readonly DicomDataSetCollection returnedInstances = new DicomDataSetCollection();
        private readonly List<int> statuses = new List<int>();
        /// <summary>
        /// Copied from the static default when the instance is built. Changing
        /// DefaultThrowStatusException later affects only associations created afterwards.
        /// </summary>
        private bool throwStatusException = DefaultThrowStatusException;
        private bool checkForCancel = true;
        private readonly DicomDataSetCollection returnedCommands = new DicomDataSetCollection();

        public event ResponseReceivedHandler ResponseReceived;

        public event N_Event_ReportHandler N_Event_Report;

        public event TlsInitiator InitiateTls;

        public DicomAssociation()
        {
            OwnerReference = null;
            state = AssociationState.Closed;
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Read from the registry word "DatasetPresentValue", with 258 as the default, each time a
        /// command carrying a data set is built. Commands without a data set use 257 (0x0101), the
        /// DICOM value for no data set.
        /// </summary>
        internal ushort DatasetPresentValue
        {
            get { return (ushort)DicomGlobal.GetRegWord("DatasetPresentValue", 258); }
        }

        public DicomUserIdentity Identity
        {
            get { return identity; }
            set { identity = value; }
        }

        public static bool DefaultThrowStatusException
        {
            get { return defaultThrowStatusException; }
            set { defaultThrowStatusException = value; }
        }

        public bool ThrowStatusException
        {
            get { return throwStatusException; }
            set { throwStatusException = value; }
        }

        /// <summary>
        /// Is false when there is no session, and otherwise whatever the session reports as ready
        /// to send. Abort only acts when this is true.
        /// </summary>
        public bool isOpen
        {
            get
            {
                if (Connection != null)
                    return Connection.IsReadyToSend();
                return false;
            }
        }

        /// <summary>
        /// Both accessors dereference Connection, so on an association that was never opened they
        /// throw NullReferenceException.
        /// </summary>
        public WelroVo.Enums.LogLevel LogLevel
        {
            get { return Connection.FileLogLevel; }
            set { ((DicomDataCodec)Connection).SetFileLogLevel(value); }
        }

        /// <summary>
        /// Returns "" when no contexts were agreed or the peer sent no implementation name item.
        /// AgreedContexts itself dereferences Connection, so this still needs a session.
        /// </summary>
        public string ImplementationName
        {
            get
            {
                if (AgreedContexts == null || AgreedContexts.Count == 0)
                    return "";
                if (AgreedContexts.registry.ImplementationNameItem == null)
                    return "";
                return DicomUid.ToText(AgreedContexts.registry.ImplementationNameItem.Value);
            }
        }

        public string ImplementationUID
        {
            get
            {
                if (AgreedContexts == null || AgreedContexts.Count == 0)
                    return "";
                if (AgreedContexts.registry.ImplementationUidItem == null)
                    return "";
                return DicomUid.ToText(AgreedContexts.registry.ImplementationUidItem.Value);
            }
        }

        public bool CheckForCancel
        {
            get { return checkForCancel; }
            set { checkForCancel = value; }
        }

        /// <summary>
        /// Throws DicomException 93 when there is no session, whether or not the session is ready.
        /// GetParameters relies on it.
        /// </summary>
        private AssociationSession NonNullSocket
        {
            get
            {
                if (Connection == null)
                    throw new DicomException((DicomDataCodec)null, 93);
                return Connection;
            }
        }

        /// <summary>
        /// Stricter than NonNullSocket: it also throws DicomException 93 when the session exists
        /// but is not ready to send. Request methods use it so that they fail before building any
        /// command.
        /// </summary>
        private AssociationSession CheckedSocket
        {
            get
            {
                if (Connection == null || !Connection.IsReadyToSend())
                    throw new DicomException((DicomDataCodec)null, 93);
                return Connection;
            }
        }

        /// <summary>
        /// Reads Connection once into a local, so the null check and the read see the same session.
        /// Returns 0 when there is none.
        /// </summary>
        public int AssociationNumber
        {
            get
            {
                AssociationSession session = Connection;
                if (session == null)
                    return 0;
                return session.InstanceId;
            }
        }

        public QueryReceivedArgs RequestingQuery
        {
            get { return requestingQuery; }
            set { requestingQuery = value; }
        }

        public Stream SslStream
        {
            get { return Connection.stream; }
        }

        public DicomDataSet Request
        {
            get { return request; }
            private set { request = value; }
        }

        public DicomDataSetCollection ReturnedCommands
        {
            get { return returnedCommands; }
        }

        /// <summary>
        /// Builds a fresh array from the statuses recorded by ProcessResponse since the last
        /// ClearResults. Callers get a snapshot that later replies do not change.
        /// </summary>
        public int[] Status
        {
            get
            {
                int[] result = DicomUtilities.CreateIntArray((long)statuses.Count);
                statuses.CopyTo(result);
                return result;
            }
        }

        public string MetaSOPClass
        {
            get { return DicomUid.ToText(MetaSopClassUid); }
            set { MetaSopClassUid = DicomUid.Create(value); }
        }

        /// <summary>
        /// Taken from the last reply in ReturnedCommands. Returns "" when no reply has been
        /// recorded yet.
        /// </summary>
        public string LastInstanceUID
        {
            get
            {
                if (LastCommand != null)
                    return LastCommand.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID).String;
                return "";
            }
        }

        public DicomDataSet LastCommand
        {
            get
            {
                if (ReturnedCommands.Count > 0)
                    return ReturnedCommands[ReturnedCommands.Count - 1];
                return null;
            }
        }

        /// <summary>
        /// Casts the CommandField of the last recorded reply to DicomOperation. Returns NONE when
        /// nothing has been received.
        /// </summary>
        public DicomOperation LastOperation
        {
            get
            {
                if (LastCommand != null)
                    return (DicomOperation)LastCommand.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
                return DicomOperation.NONE;
            }
        }

        public string LastError
        {
            get
            {
                if (LastCommand != null)
                    return LastCommand.GetAttributeByKeyword(Keyword.ErrorComment).String;
                return "";
            }
        }

        /// <summary>
        /// Throws DicomException 509 on a server-attached (Open2) association. There the contexts
        /// were already negotiated, and Attach replaced this collection with a clone of the agreed
        /// ones.
        /// </summary>
        public DicomContextCollection RequestedContexts
        {
            get
            {
                if (state == AssociationState.Open2)
                    throw new DicomException(509);
                return requestedContexts;
            }
        }

        public DicomContextCollection AgreedContexts
        {
            // Dereferences Connection, so it throws NullReferenceException before any session
            // exists.
            get { return Connection.presentationContexts; }
        }

        public bool Cancelled
        {
            // Counts as cancelled as soon as a cancel is pending, not only once it has completed.
            get
            {
                if (!CancelPending)
                    return CancelCompleted;
                return true;
            }
        }

        [Obsolete("This property should be replaced by OperationBaseArgs.Command (e.Command) which also handles DICOM Asynchronous operations")]
        public DicomDataSet Command
        {
            get { return CurrentOperation.Command; }
        }

        public string LocalIP
        {
            // LocalIP, LocalPort, CallingAET, CalledAET and RemoteIP all read the session
            // parameters through GetParameters. They throw DicomException 93 when there is no
            // session.
            get { return GetParameters().Subtitle; }
        }

        public long LocalPort
        {
            get { return GetParameters().Flags; }
        }

        public long BytesReceived
        {
            get
            {
                if (Connection != null)
                    return ((DicomDataCodec)Connection).BytesRead;
                return 0L;
            }
        }

        public long BytesSent
        {
            get
            {
                if (Connection != null)
                    return ((DicomDataCodec)Connection).BytesWritten;
                return 0L;
            }
        }

        public string CoercionSOP
        {
            get { return coercionSop; }
            set { coercionSop = value; }
        }

        public DicomAssociation MoveOriginator
        {
            get { return moveOriginator; }
            private set { moveOriginator = value; }
        }

        public string CallingAET
        {
            // BackupValue holds the calling AE title here, and it is converted through
            // TrimmedText. SendDataSets reads the same field of the requesting association to fill
            // MoveOriginatorApplicationEntityTitle.
            get { return global::ViewerState.TrimmedText.ToText(GetParameters().BackupValue); }
        }

        public string CalledAET
        {
            get { return global::ViewerState.TrimmedText.ToText(GetParameters().PrimaryValue); }
        }

        public string RemoteIP
        {
            get { return GetParameters().Title; }
        }

        public int LastStatus
        {
            // Returns -1 when no reply carried a Status attribute since the last ClearResults.
            // Otherwise it returns the most recent status, so Echo returns -1 if its reply had no
            // status.
            get
            {
                if (statuses.Count == 0)
                    return -1;
                return statuses[statuses.Count - 1];
            }
        }

        [Obsolete("This method should be replaced by QueryReceivedArgs.Destination (e.Destination) which also handles DICOM Asynchronous operations")]
        public string Destination
        {
            get { return CurrentOperation.Command.GetAttributeByKeyword(Keyword.MoveDestination).String; }
        }

        public DicomDataSet ReturnedIdentifier
        {
            // Returns a new empty data set rather than null when the first identifier is missing,
            // so callers can read attributes without a null check.
            get
            {
                if (ReturnedIdentifiers.Count > 0 && ReturnedIdentifiers[0] != null)
                    return ReturnedIdentifiers[0];
                return new DicomDataSet();
            }
        }

        public DicomDataSetCollection ReturnedIdentifiers
        {
            get
            {
                if (returnedIdentifiers != null)
                    return returnedIdentifiers;
                return new DicomDataSetCollection();
            }
        }

        public DicomDataSetCollection ReturnedInstances
        {
            get
            {
                if (returnedInstances != null)
                    return returnedInstances;
                return new DicomDataSetCollection();
            }
        }

        [Obsolete("This property has been superceded by WriteBehaviours.ChangeLossyUIDs, which is more flexible, including use when writing files")]
        public bool ChangeLossyUIDs
        {
            // Reads and writes through the session's write behaviours. With no session the getter
            // returns false and the setter silently does nothing.
            get
            {
                AssociationSession session = Connection;
                if (session != null)
                    return session.GetWriteBehaviours().ChangeLossyUIDs;
                return false;
            }
            set
            {
                AssociationSession session = Connection;
                if (session != null)
                    session.GetWriteBehaviours().ChangeLossyUIDs = value;
            }
        }

        public string PreferredTS
        {
            get { return preferredTs; }
            set { preferredTs = value; }
        }

        public IEnumerable<string> PreferredTSList
        {
            get { return preferredTsList; }
            set { preferredTsList = value; }
        }

        public byte PreferredPCID
        {
            get { return preferredPcid; }
            set { preferredPcid = value; }
        }

        public ReadBehaviours ReadBehaviour
        {
            get { return readBehaviour; }
            set { readBehaviour = value; }
        }

        public WriteBehaviours WriteBehaviour
        {
            get { return writeBehaviour; }
            set { writeBehaviour = value; }
        }

        /// <summary>
        /// Dispose closes the association through the same path as Close, so it only takes effect
        /// when Shutdown's conditions hold.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passed as the TlsInitiator to Connect. With no InitiateTls subscriber the plain stream
        /// is used unchanged; otherwise the handler's returned stream replaces it.
        /// </summary>
        internal Stream WrapWithTls(Stream stream, string host, int port)
        {
            TlsInitiator handler = InitiateTls;
            if (handler == null)
                return stream;
            return handler(stream, host, port);
        }

        /// <summary>
        /// Negotiates a presentation context for the given SOP class using the preferred context id
        /// and transfer syntaxes. Throws when the association is not ready to send.
        /// </summary>
        public byte PcidFor(string SOPClass)
        {
            return CheckedSocket.NegotiatePresentationContext(DicomUid.Create(SOPClass), PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
        }

        /// <summary>
        /// Sends one N-service request and waits for its single reply. The operation's typeId fills
        /// ActionTypeID for N-ACTION and EventTypeID for N-EVENT-REPORT, and is ignored otherwise.
        /// The reply goes through ProcessResponse before its command field is checked, so results
        /// and events are recorded even when the method then throws.
        /// </summary>
        private void SendNormalized(DicomOperation operation, DicomUid instanceUid, DicomUid sopClassUid, DicomDataSet dataSet, int typeId)
        {
            ClearResults();
            string abstractSyntax;
            // A Meta SOP Class, when set, replaces the SOP class only for presentation-context
            // selection. The command still names sopClassUid.
            if (DicomUid.IsEmpty(MetaSopClassUid))
                abstractSyntax = DicomUid.ToText(sopClassUid);
            else
                abstractSyntax = DicomUid.ToText(MetaSopClassUid);

            CheckedSocket.EnsurePresentationContext(DicomUid.Create(abstractSyntax), PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
            DicomDataSet command = new DicomDataSet(ValidationTypes.None);
            DicomDataSet response = new DicomDataSet(ValidationTypes.None);
            DicomDataSet data = dataSet;

            command.SetUShort(Keyword.CommandField, (ushort)operation);
            command.SetUShort(Keyword.MessageID, AssociationSession.NextMessageId());
            if (operation == DicomOperation.N_ACTION)
                command.SetUShort(Keyword.ActionTypeID, (ushort)typeId);
            if (operation == DicomOperation.N_EVENT_REPORT)
                command.SetUShort(Keyword.EventTypeID, (ushort)typeId);

            // N-EVENT-REPORT and N-CREATE use the Affected UID attributes, and the instance UID is
            // left out when empty. That lets an N-CREATE leave the instance UID to the peer. The
            // other N-services always send Requested UIDs.
            if (operation == DicomOperation.N_EVENT_REPORT || operation == DicomOperation.N_CREATE)
            {
                command.SetString(Keyword.AffectedSOPClassUID, DicomUid.ToText(sopClassUid));
                if (DicomUid.DiffersFrom(instanceUid, ""))
                    command.SetString(Keyword.AffectedSOPInstanceUID, DicomUid.ToText(instanceUid));
            }
            else
            {
                command.SetString(Keyword.RequestedSOPClassUID, DicomUid.ToText(sopClassUid));
                command.SetString(Keyword.RequestedSOPInstanceUID, DicomUid.ToText(instanceUid));
            }

            // For N-GET the data set is never sent. Its attributes only list which tags to
            // request.
            if (operation != DicomOperation.N_GET && data != null && data.Count > 0)
            {
                command.SetUShort(Keyword.CommandDataSetType, DatasetPresentValue);
                command.IdentifierParent = data;
            }
            else
            {
                command.SetUShort(Keyword.CommandDataSetType, (ushort)257);
                command.IdentifierParent = null;
                if (operation == DicomOperation.N_GET)
                {
                    // Each attribute yields a group and an element word. Three attributes give
                    // length 12, then an array of 12 / 2 = 6 ushorts filled as group, element,
                    // group, element, group, element.
                    long length = data != null ? data.Count * 4 : 0;
                    if (length > 0L)
                    {
                        ushort[] tags = DicomUtilities.CreateUShortArray(length / 2L);
                        int index = 0;
                        foreach (DicomAttribute attribute in data)
                        {
                            tags[index++] = attribute.Group2;
                            tags[index++] = attribute.Element2;
                        }
                        DicomAttribute identifierList = new DicomAttribute(Keyword.AttributeIdentifierList, tags, command);
                        command.Add(identifierList);
                    }
                }
            }

            // The Low-priority call carries the outgoing command, and the Lowest-priority call
            // fills the empty response set that is then inspected. Every request method in this
            // class uses this pairing.
            Connection.ReadSequenceItem(command, Priority2.Low);
            Connection.ReadSequenceItem(response, Priority2.Lowest);
            ProcessResponse(response);
            // A reply's command field is the request's plus 0x8000. For a request whose command
            // field is 0x0110, the reply must carry 0x8110, and any other value throws
            // DicomException 404 with the received field.
            if (response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16() != (int)operation + 32768)
                throw new DicomException((DicomDataCodec)Connection, 404, (int)response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16());
        }

        /// <summary>
        /// Loads each file and sends it alone through SendDataSets, so only one file's data set is
        /// held at a time and each is disposed after its store completes. A pending cancel stops
        /// the loop before the next file is opened.
        /// </summary>
        private void SendFiles(IEnumerable<string> filenames)
        {
            ClearResults();
            int count = filenames.Count();
            // Resets the sub-operation counters for the whole batch. SendDataSets only resets when
            // the remaining count is below its own per-call count of 1, so it leaves these totals
            // alone.
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
            {
                RequestingQuery.NumberRemaining = count;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }

            foreach (string filename in filenames)
            {
                if (CancelPending)
                    break;
                using (DicomDataSet dataSet = new DicomDataSet(filename, (ReadBehaviours)null))
                {
                    DicomDataSetCollection single = new DicomDataSetCollection();
                    single.Add(dataSet);
                    SendDataSets(single, null);
                }
            }
        }

        internal void SendStatusFromArgs(OperationBaseArgs args)
        {
            SendStatusResponse((ushort)args.Status, args.Incoming, args.Errors, args.ResultDataSet);
        }

        /// <summary>
        /// Builds and sends one reply to an incoming request on this association. Nothing is sent
        /// once a cancel is pending. A reply with a non-empty result data set is marked as carrying
        /// a data set; otherwise it uses 257.
        /// </summary>
        internal void SendStatusResponse(ushort status, AssociationOutcome incoming, DicomDataSet errors, DicomDataSet result)
        {
            if (CancelPending)
                return;

            DicomDataSet requestCommand = incoming.Command;
            DicomOperation operation = incoming.GetOperation();
            DicomDataSet response = DicomServer.BuildResponseDataSet(requestCommand);

            if (result != null && result.Count != 0)
            {
                response.IdentifierParent = result;
                response.SetUShort(Keyword.CommandDataSetType, DatasetPresentValue);
            }
            else
            {
                response.IdentifierParent = null;
                response.SetUShort(Keyword.CommandDataSetType, (ushort)257);
            }

            if (operation == DicomOperation.C_GET || operation == DicomOperation.C_MOVE)
            {
                // Success, the warning 0xA702 and 0xB000, cancel 0xFE00 and pending 0xFF00 all
                // carry the four sub-operation counts from RequestingQuery. The failure statuses
                // tested next carry error details instead.
                if (status == 0 || status == 0xA702 || status == 0xFE00 || status == 0xB000 || status == 0xFF00)
                {
                    response.SetUShort(Keyword.NumberOfRemainingSuboperations, (ushort)RequestingQuery.NumberRemaining);
                    response.SetUShort(Keyword.NumberOfCompletedSuboperations, (ushort)RequestingQuery.NumberCompleted);
                    response.SetUShort(Keyword.NumberOfFailedSuboperations, (ushort)RequestingQuery.NumberFailed);
                    response.SetUShort(Keyword.NumberOfWarningSuboperations, (ushort)RequestingQuery.NumberWarning);
                }
                else if (status == 0xA701 || status == 0xA801 || status == 0xA900 || status >> 12 == 0xC)
                {
                    DicomAttribute comment = RequestingQuery.Errors.GetAttributeByKeyword(Keyword.ErrorComment);
                    DicomAttribute offending = RequestingQuery.Errors.GetAttributeByKeyword(Keyword.OffendingElement);
                    if (comment.ExistsWithValue)
                        response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Keyword.ErrorComment));
                    if ((status >> 8 == 0xA9 || status >> 12 == 0xC) && offending.ExistsWithValue)
                        response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Keyword.OffendingElement));
                }
            }
            else if (operation == DicomOperation.N_CREATE
                && requestCommand.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID).String == ""
                && result != null
                && result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String != "")
            {
                response.SetString(Keyword.AffectedSOPInstanceUID, result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
            }

            // Errors from the caller are attached only for 0xA7xx, 0xA9xx and 0xCxxx statuses. A
            // 0xA7xx status gets only the comment.
            if ((status >> 8 == 0xA7 || status >> 8 == 0xA9 || status >> 12 == 0xC) && errors != null)
            {
                if (errors.GetAttributeByKeyword(Keyword.ErrorComment).ExistsWithValue)
                    response.Add(errors.GetAttributeByKeyword(Keyword.ErrorComment));
                if ((status >> 8 == 0xA9 || status >> 12 == 0xC) && errors.GetAttributeByKeyword(Keyword.OffendingElement).ExistsWithValue)
                    response.Add(errors.GetAttributeByKeyword(Keyword.OffendingElement));
            }

            // Set before sending, so that for N-services ProcessResponse on this association no
            // longer raises ResponseReceived.
            if (IsNormalizedOperation(incoming))
                IsAborted = true;

            try
            {
                // Before answering a C-FIND, C-GET or C-MOVE, any message already waiting on the
                // socket is read; it must be a C-CANCEL (0x0FFF), otherwise DicomException 517 is
                // thrown. HandleQueryCancelled sends the 0xFE00 reply through a nested call before
                // it sets CancelPending, so the check below then skips the reply that was prepared
                // here.
                if ((operation == DicomOperation.C_FIND || operation == DicomOperation.C_GET || operation == DicomOperation.C_MOVE)
                    && CheckForCancel && status != 0xFE00 && Connection.IsSocketReadable())
                {
                    DicomDataSet received = new DicomDataSet();
                    Connection.ReadSequenceItem(received, Priority2.Lowest);
                    if (received[Keyword.CommandField].GetFirstUInt16() != 0x0FFF)
                        throw new DicomException((DicomDataCodec)Connection, 517);
                    HandleQueryCancelled(incoming, Connection);
                }

                response.SetUShort(Keyword.Status, status);
                if (!CancelPending)
                {
                    // "REPLY" with the incoming context id selects the presentation context the
                    // request arrived on, so the reply goes back on that same context.
                    Connection.EnsurePresentationContext(DicomUid.Create("REPLY"), incoming.PresentationContextId, DicomUid.Create(""), (IEnumerable<string>)null);
                    Connection.ReadSequenceItem(response, Priority2.Low);
                }
            }
            finally
            {
                // Runs even when sending throws. Any final (non-pending) status, and every
                // N-service reply, marks the exchange finished, which ends SendResponseSet's loop
                // and stops ResponseReceived forwarding.
                if ((status != 0xFF00 && status != 0xFF01) || IsNormalizedOperation(incoming))
                    IsAborted = true;
            }
        }

        /// <summary>
        /// Sends a C-FIND, C-GET or C-MOVE and consumes replies until one is not pending (0xFF00 or
        /// 0xFF01). The message id is registered in outstandingRequests for the duration, so that a
        /// C-MOVE destination served in the same process can look up this association. Failures are
        /// logged at every level and rethrown, and the finally block removes the entry again.
        /// </summary>
        private void SendQuery(DicomOperation operation, DicomUid sopClassUid, DicomDataSet dataSet, string destination)
        {
            try
            {
                ClearResults();
                CheckedSocket.EnsurePresentationContext(sopClassUid, PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
                lastMessageId = AssociationSession.NextMessageId();
                lock (outstandingRequests)
                {
                    // Dictionary.Add throws ArgumentException if the id is already registered. The
                    // catch below logs and rethrows it.
                    outstandingRequests.Add(lastMessageId, this);
                }

                DicomDataSet command = new DicomDataSet(ValidationTypes.None);
                command.SetString(Keyword.AffectedSOPClassUID, DicomUid.ToText(sopClassUid));
                command.SetUShort(Keyword.CommandField, (ushort)operation);
                command.SetUShort(Keyword.MessageID, lastMessageId);
                command.SetUShort(Keyword.Priority, (ushort)0);
                command.SetUShort(Keyword.CommandDataSetType, DatasetPresentValue);
                if (operation == DicomOperation.C_MOVE)
                    command.SetString(Keyword.MoveDestination, destination);

                command.IdentifierParent = dataSet;
                Connection.ReadSequenceItem(command, Priority2.Low);
                // Cleared again after the request is sent, so the recorded results hold only the
                // replies.
                ClearResults();

                if (operation == DicomOperation.C_GET)
                {
                    while (true)
                    {
                        DicomDataSet received = new DicomDataSet(ValidationTypes.None);
                        Connection.ReadSequenceItem(received, Priority2.Lowest);
                        int commandField = received.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
                        ushort status = received.Status;
                        // A command field of 1 is a C-STORE request arriving on this association
                        // during a C-GET. It is recorded as an instance, and the status returned
                        // by the ResponseReceived handler is sent back in a C-STORE reply. The
                        // loop then waits for the next message, because store requests never end a
                        // C-GET.
                        if (commandField == 1)
                        {
                            ushort storeStatus = ProcessResponse(received);
                            DicomDataSet reply = DicomServer.BuildResponseDataSet(received);
                            reply.SetUShort(Keyword.CommandDataSetType, (ushort)257);
                            reply.SetUShort(Keyword.Status, storeStatus);
                            Connection.ReadSequenceItem(reply, Priority2.Low);
                            continue;
                        }

                        ProcessResponse(received);
                        if (status != 0xFF00 && status != 0xFF01)
                            break;
                    }
                }
                else if (operation == DicomOperation.C_FIND || operation == DicomOperation.C_MOVE)
                {
                    // Unless DicomGlobal.MoveTimesOut is set, ApplyTimeouts(false, true) is called
                    // before waiting, since a C-MOVE's replies can take as long as all its
                    // sub-operations.
                    if (operation == DicomOperation.C_MOVE && !DicomGlobal.MoveTimesOut)
                        Connection.ApplyTimeouts(false, true);

                    bool pending;
                    do
                    {
                        DicomDataSet response = new DicomDataSet(ValidationTypes.None);
                        Connection.ReadSequenceItem(response, Priority2.Lowest);
                        ushort status = response.Status;
                        // The status is read before ProcessResponse, so when ThrowStatusException
                        // makes ProcessResponse throw, the loop is left through the catch block.
                        pending = status == 0xFF00 || status == 0xFF01;
                        ProcessResponse(response);
                    }
                    while (pending);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(null, WelroVo.Enums.LogLevel.L_ERROR | WelroVo.Enums.LogLevel.L_WARN | WelroVo.Enums.LogLevel.L_LOG | WelroVo.Enums.LogLevel.L_DETAILED | WelroVo.Enums.LogLevel.L_ELEMENTSIN | WelroVo.Enums.LogLevel.L_ELEMENTSOUT, ex.Message);
                throw;
            }
            finally
            {
                lock (outstandingRequests)
                {
                    if (outstandingRequests.ContainsKey(lastMessageId))
                        outstandingRequests.Remove(lastMessageId);
                }
            }
        }

        /// <summary>
        /// Sends a C-ECHO request (command field 0x0030) on the Verification SOP class and returns
        /// its status, or -1 if the reply had no status. The logging call goes through
        /// CheckedSocket, so an association that is not ready throws before anything is built.
        /// </summary>
        public int Echo()
        {
            Logger.LogDirection(CheckedSocket, Priority2.Low, WelroVo.Enums.LogLevel.L_DETAILED, "Echo");
            ClearResults();
            DicomDataSet command = new DicomDataSet(ValidationTypes.None);
            DicomDataSet response = new DicomDataSet(ValidationTypes.None);
            command.SetString(Keyword.AffectedSOPClassUID, DicomUIDs.SOPClasses.Verification);
            command.SetUShort(Keyword.CommandField, (ushort)48);
            command.SetUShort(Keyword.MessageID, AssociationSession.NextMessageId());
            command.SetUShort(Keyword.CommandDataSetType, (ushort)257);
            command.IdentifierParent = null;
            Connection.EnsurePresentationContext(DicomUid.Create(DicomUIDs.SOPClasses.Verification), PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
            Connection.ReadSequenceItem(command, Priority2.Low);
            Connection.ReadSequenceItem(response, Priority2.Lowest);
            ProcessResponse(response);
            return LastStatus;
        }

        /// <summary>
        /// Does nothing unless the state is Closed and a session exists, so a server-attached
        /// (Open2) association is not shut down here. Any exception from RunSession is swallowed,
        /// and the association is then marked aborted.
        /// </summary>
        private void Shutdown()
        {
            if (state != AssociationState.Closed)
                return;
            if (Connection == null)
                return;
            try
            {
                Connection.RunSession();
            }
            catch
            {
            }
            IsAborted = true;
        }

        private bool IsNormalizedOperation(AssociationOutcome outcome)
        {
            // Relies on the DicomOperation values of N-services being 256 or more. Every other
            // operation counts as composite.
            return (int)outcome.GetOperation() >= 256;
        }

        /// <summary>
        /// Records one received message and returns the status produced by the ResponseReceived
        /// handler, or 0 when IsAborted suppresses forwarding. A C-STORE request (command field 1)
        /// stores its data set in ReturnedInstances; every other message stores it in
        /// ReturnedIdentifiers. A missing Status attribute leaves the status at 0 and adds nothing
        /// to statuses.
        /// </summary>
        private ushort ProcessResponse(DicomDataSet response)
        {
            ushort commandField = response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
            ReturnedCommands.Add(response);
            if (response.IdentifierParent != null)
            {
                if (commandField == 1)
                    ReturnedInstances.Add(response.IdentifierParent);
                else
                    ReturnedIdentifiers.Add(response.IdentifierParent);
            }

            ushort status = 0;
            if (response.GetAttributeByKeyword(Keyword.Status).Exists)
            {
                status = response.GetAttributeByKeyword(Keyword.Status).GetFirstUInt16();
                statuses.Add((int)status);
            }

            ushort result = 0;
            if (!IsAborted)
                result = ForwardResponse(this);

            // When ThrowStatusException is set and IsValidStatus accepts the status,
            // DicomException 508 is thrown after recording and forwarding. The message starts with
            // the status in four hex digits, 0xA700 giving "A700", followed by any offending tags
            // and error comment.
            if (DicomUtilities.IsValidStatus((int)status) && ThrowStatusException)
            {
                ushort responseStatus = response.Status;
                string message = responseStatus.ToString("X4");
                if (response.GetAttributeByKeyword(Keyword.OffendingElement).Exists)
                {
                    message += " : Offending elements: ";
                    uint[] tags = response.GetAttributeByKeyword(Keyword.OffendingElement).GetUInt32Array();
                    for (int i = 0; i < tags.Length; i++)
                    {
                        message = message + DicomAttribute.FormatTag(tags[i]) + " ";
                    }
                }
                if (response.GetAttributeByKeyword(Keyword.ErrorComment).Exists)
                {
                    DicomAttribute comment = response.GetAttributeByKeyword(Keyword.ErrorComment);
                    message = message + " : Error Message: " + (comment != null ? comment.ToString() : null);
                }
                throw new DicomException((DicomDataCodec)Connection, 508, message);
            }
            return result;
        }

        /// <summary>
        /// Every request method calls this first, so the results always describe only the latest
        /// operation.
        /// </summary>
        private void ClearResults()
        {
            statuses.Clear();
            ReturnedCommands.Clear();
            returnedIdentifiers.Clear();
            returnedInstances.Clear();
        }

        private ViewerState GetParameters()
        {
            return NonNullSocket.parameters;
        }

        /// <summary>
        /// Binds the association to a server thread as a responder. The requested contexts become a
        /// clone of the ones already agreed, and the server is held only weakly.
        /// </summary>
        internal void Attach(DicomServer server, AssociationThread thread)
        {
            state = AssociationState.Open2;
            Connection = thread;
            requestedContexts = AgreedContexts.Clone();
            OwnerReference = new WeakReference(server);
        }

        /// <summary>
        /// Guarantees that Request is never null after a call, using an empty data set when none is
        /// given.
        /// </summary>
        internal void SetRequest(DicomDataSet dataSet)
        {
            if (dataSet != null)
            {
                Request = dataSet;
                return;
            }
            Request = new DicomDataSet(ValidationTypes.None);
        }

        /// <summary>
        /// Raises ResponseReceived and returns whatever ReturnStatus the handler left in the args.
        /// With no subscriber, the value the args were constructed with is returned.
        /// </summary>
        internal ushort ForwardResponse(DicomAssociation association)
        {
            ResponseReceivedArgs args = new ResponseReceivedArgs(association);
            ResponseReceivedHandler handler = ResponseReceived;
            if (handler != null)
                handler(this, args);
            return (ushort)args.ReturnStatus;
        }

        internal void RaiseNEventReport(N_Event_ReportArgs args)
        {
            N_Event_Report?.Invoke(this, args);
        }

        /// <summary>
        /// Finds the association that sent the C-MOVE with this message id through
        /// outstandingRequests. MoveOriginator becomes null when no such query is in flight in this
        /// process.
        /// </summary>
        internal void SetMoveOriginator(ushort messageId)
        {
            DicomAssociation originator;
            if (outstandingRequests.ContainsKey(messageId))
                originator = outstandingRequests[messageId];
            else
                originator = null;
            MoveOriginator = originator;
        }

        [Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
        public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
        {
            SendResponseSet(CurrentOperation, Data, Status);
        }

        /// <summary>
        /// Only accepted for C-FIND with a status whose high byte is 0xFF. For example, 0xFF01
        /// &amp; 0xFF00 gives 0xFF00 and passes, while 0x0000 throws DicomException 482, so the
        /// final status must be sent some other way. Each data set goes out as its own pending
        /// reply, and the loop stops early once IsAborted is set.
        /// </summary>
        internal void SendResponseSet(AssociationOutcome outcome, IEnumerable<DicomDataSet> data, int status)
        {
            if (outcome.GetOperation() != DicomOperation.C_FIND || (status & 0xFF00) != 0xFF00)
                throw new DicomException(482);

            ClearResults();
            foreach (DicomDataSet dataSet in data)
            {
                SendStatusResponse((ushort)status, outcome, null, dataSet);
                if (IsAborted)
                    break;
            }
        }

        [Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
        public void SendResponse(DicomDataSet Data, int Status)
        {
            SendSingleResponse(CurrentOperation, Data, Status);
        }

        /// <summary>
        /// Same check as SendResponseSet, but only one reply is sent and the recorded results are
        /// left as they are.
        /// </summary>
        internal void SendSingleResponse(AssociationOutcome outcome, DicomDataSet data, int status)
        {
            if (outcome.GetOperation() != DicomOperation.C_FIND || (status & 0xFF00) != 0xFF00)
                throw new DicomException(482);
            SendStatusResponse((ushort)status, outcome, null, data);
        }

        [Obsolete("This method should be replaced by QueryReceivedArgs.SendPending (e.SendPending) which also handles DICOM Asynchronous operations")]
        public void SendPending()
        {
            // Sends a pending reply without data. For C-GET or C-MOVE it carries the current
            // sub-operation counts.
            SendStatusResponse(0xFF00, CurrentOperation, null, null);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Please use 'Open' Instead")]
        public void SetDestination(string Node, int Port, string CallingAE, string CalledAE)
        {
            Open(Node, Port, CallingAE, CalledAE);
        }

        /// <summary>
        /// The node and AE titles are trimmed, so a null argument throws NullReferenceException. On
        /// any failure Connection is reset to null before rethrowing, leaving isOpen false. After a
        /// successful connect, the server's user-identity response is copied onto Identity.
        /// </summary>
        public void Open(string Node, int Port, string CallingAE, string CalledAE)
        {
            RequestorSession session = CreateSession();
            try
            {
                session.Connect(Node.Trim(), Port, (Socket)null, (Stream)null, CallingAE.Trim(), CalledAE.Trim(), DicomUid.Create(""), DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(WrapWithTls));
                if (Identity != null && session.userIdentity != null && session.userIdentity.ServerResponse != null)
                    Identity.ServerResponse = session.userIdentity.ServerResponse;
            }
            catch
            {
                Connection = null;
                throw;
            }
        }

        public void Open(Socket Socket, Stream Stream, string CallingAE, string CalledAE)
        {
            RequestorSession session = CreateSession();
            try
            {
                // Connects over a socket or stream the caller supplies, with an empty host and
                // port 0. Unlike the other overload, it does not copy the identity response back.
                session.Connect("", 0, Socket, Stream, CallingAE.Trim(), CalledAE.Trim(), DicomUid.Create(""), DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(WrapWithTls));
            }
            catch
            {
                Connection = null;
                throw;
            }
        }

        /// <summary>
        /// Makes a fresh requester session the current Connection. It first refuses a
        /// server-attached association with DicomException 485, then closes any previous session
        /// while ignoring errors from it. The proposed contexts are a clone of RequestedContexts,
        /// so later edits to that collection do not reach this session. The cancel flags are reset,
        /// so a cancel on an earlier session does not block the new one.
        /// </summary>
        private RequestorSession CreateSession()
        {
            RequestorSession session = new RequestorSession(this);
            if (state == AssociationState.Open2)
                throw new DicomException(485);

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

            Connection = session;
            session.ProposedContexts = requestedContexts.Clone();
            session.userIdentity = Identity;
            CancelCompleted = false;
            CancelPending = false;
            return session;
        }

        public void Close()
        {
            Shutdown();
        }

        public void NGet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
        {
            SendNormalized(DicomOperation.N_GET, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), DataSet, 0);
        }

        public void NCreate(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
        {
            SendNormalized(DicomOperation.N_CREATE, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), DataSet, 0);
        }

        public void NAction(string SOPClassUID, string InstanceUID, int ActionID, DicomDataSet DataSet)
        {
            SendNormalized(DicomOperation.N_ACTION, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), DataSet, ActionID);
        }

        public void NEventReport(string SOPClassUID, string InstanceUID, int EventID, DicomDataSet DataSet)
        {
            SendNormalized(DicomOperation.N_EVENT_REPORT, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), DataSet, EventID);
        }

        public void NSet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet)
        {
            SendNormalized(DicomOperation.N_SET, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), DataSet, 0);
        }

        public void NDelete(string SOPClassUID, string InstanceUID)
        {
            // N-DELETE sends no data set, so the command marks none.
            SendNormalized(DicomOperation.N_DELETE, DicomUid.Create(InstanceUID), DicomUid.Create(SOPClassUID), (DicomDataSet)null, 0);
        }

        public void Find(QueryRoot Root, DicomDataSet DataSet)
        {
            // The SOP class comes from the query root through DicomUtilities.ResolveSopClassUid,
            // with the bulk-data flag false.
            SendQuery(DicomOperation.C_FIND, DicomUtilities.ResolveSopClassUid(Root, DicomOperation.C_FIND, false), DataSet, "");
        }

        public void Find(string SopClassUID, DicomDataSet DataSet)
        {
            // The SOP class string is checked through ValidateTagName before it is turned into a
            // UID.
            DicomUtilities.ValidateTagName(SopClassUID);
            SendQuery(DicomOperation.C_FIND, DicomUid.Create(SopClassUID), DataSet, "");
        }

        public void SendInstances(IEnumerable<DicomDataSet> DataSets)
        {
            ClearResults();
            SendDataSets(DataSets, null);
        }

        /// <summary>
        /// Sends C-STORE requests for each data set, either for a plain store or as sub-operations
        /// of a C-GET or C-MOVE being served through RequestingQuery. While serving any other
        /// incoming operation it throws DicomException 41. The abstractSyntax argument, when given,
        /// overrides each data set's own SOP class for context selection and the command.
        /// </summary>
        private void SendDataSets(IEnumerable<DicomDataSet> dataSets, string abstractSyntax)
        {
            AssociationOutcome incoming = RequestingQuery != null ? RequestingQuery.Incoming : null;
            if (CancelPending)
                return;
            if (incoming != null && incoming.GetOperation() != DicomOperation.C_GET && incoming.GetOperation() != DicomOperation.C_MOVE)
                throw new DicomException((DicomDataCodec)Connection, 41);

            AssociationSession session = CheckedSocket;
            int count = dataSets.Count();
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
            {
                RequestingQuery.NumberRemaining = count;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }

            foreach (DicomDataSet original in dataSets)
            {
                // PrepareForSending may return null, when none of the requested frames exist. Such
                // an instance is skipped without touching any counter.
                DicomDataSet dataSet = PrepareForSending(original);
                if (dataSet == null)
                    continue;
                if (CancelPending)
                    return;

                DicomDataSet command = new DicomDataSet(ValidationTypes.None);
                string sopClass = abstractSyntax ?? dataSet.SOPClass;
                // The presentation context is chosen in three ways. If an agreed context fits the
                // SOP class, it is used. Otherwise, when the registry word AllowBadC-GET is 1 and
                // a C-GET is being served, the instance goes out on the current context with a
                // warning. Otherwise the SOP class is coerced to CoercionSOP, and DicomException
                // 15 is thrown if none is set.
                if (AgreedContexts.CanUse(sopClass))
                {
                    session.EnsurePresentationContext(DicomUid.Create(sopClass), PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
                }
                else if (DicomGlobal.GetRegWord("AllowBadC-GET") == 1 && incoming != null && incoming.GetOperation() == DicomOperation.C_GET)
                {
                    Logger.Log(Connection, WelroVo.Enums.LogLevel.L_WARN, "Sending Instances on C-GET Presentation Context");
                }
                else
                {
                    if (string.IsNullOrEmpty(CoercionSOP))
                        throw new DicomException((DicomDataCodec)Connection, 15, sopClass);
                    dataSet.SOPClass = CoercionSOP;
                    sopClass = CoercionSOP;
                    DicomGlobal.RaiseChangeUid(dataSet, ChangeUidReason.SopClassCoersion, (string)null, (object)null);
                    session.EnsurePresentationContext(DicomUid.Create(dataSet.SOPClass), PreferredPCID, DicomUid.Create(PreferredTS), PreferredTSList);
                }

                ((DicomDataCodec)session).Description = dataSet.InstanceUID;
                // Reads the transfer syntax of the session's current presentation context. Any
                // quality set through SetQuality for that syntax is passed along.
                string transferSyntax = DicomUid.ToText(session.presentationContexts[session.presentationContextId].TransferSyntaxItem.Value);
                object quality;
                session.Attributes.TryGetValue(transferSyntax, out quality);
                // When that syntax is a JPEG one that does not match the data set's original
                // transfer syntax, a ChangeUid event may provide a new instance UID. If it returns
                // null, the original UID is kept. The result is the Affected SOP Instance UID in
                // the command.
                if (DicomUtilities.IsJpegSyntax(transferSyntax) && !DicomUtilities.AreCompatibleSyntaxes(dataSet.OriginalTS, transferSyntax))
                    ((DicomDataCodec)session).Description = DicomGlobal.RaiseChangeUid(dataSet, ChangeUidReason.LossyCompression, transferSyntax, quality) ?? dataSet.InstanceUID;

                command.SetString(Keyword.AffectedSOPClassUID, sopClass);
                command.SetUShort(Keyword.CommandField, (ushort)1);
                command.SetUShort(Keyword.MessageID, AssociationSession.NextMessageId());
                command.SetUShort(Keyword.Priority, (ushort)0);
                command.SetUShort(Keyword.CommandDataSetType, DatasetPresentValue);
                command.SetString(Keyword.AffectedSOPInstanceUID, ((DicomDataCodec)session).Description);
                // For a C-MOVE the store names the originating AE title and message id, taken from
                // the association that received the move.
                if (incoming != null && incoming.GetOperation() == DicomOperation.C_MOVE)
                {
                    command.SetString(Keyword.MoveOriginatorApplicationEntityTitle, global::ViewerState.TrimmedText.ToText(RequestingQuery.RequestAssociation.GetParameters().BackupValue));
                    command.SetUShort(Keyword.MoveOriginatorMessageID, RequestingQuery.RequestAssociation.MessageId);
                }

                command.IdentifierParent = dataSet;
                session.ReadSequenceItem(command, Priority2.Low);

                DicomDataSet response;
                ushort commandField;
                while (true)
                {
                    response = new DicomDataSet(ValidationTypes.None);
                    session.ReadSequenceItem(response, Priority2.Lowest);
                    commandField = response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
                    // A C-CANCEL (0x0FFF) can arrive in place of the store reply. It is answered
                    // through HandleQueryCancelled, and reading continues until the actual reply
                    // comes.
                    if (commandField != 0x0FFF)
                        break;
                    HandleQueryCancelled(incoming, session);
                }

                // The reply must be a C-STORE response, 0x0001 + 0x8000 = 0x8001. Otherwise
                // DicomException 711 is thrown with the received field in hex.
                if (commandField != command.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16() + 32768)
                    throw new DicomException(711, commandField.ToString("X4"));

                ProcessResponse(response);
                if (RequestingQuery != null)
                {
                    QueryReceivedArgs query = RequestingQuery;
                    // Locks the query object because its counters are shared with the association
                    // that reports them. Remaining never drops below zero.
                    lock (query)
                    {
                        if (RequestingQuery.NumberRemaining > 0)
                            RequestingQuery.NumberRemaining--;
                        ushort status = response.Status;
                        // Status 0 counts as completed, a code that IsTransientCode accepts counts
                        // as a warning, and anything else counts as failed, with the instance UID
                        // recorded.
                        if (status == 0)
                        {
                            RequestingQuery.NumberCompleted++;
                        }
                        else if (DicomUtilities.IsTransientCode((int)status))
                        {
                            RequestingQuery.NumberWarning++;
                        }
                        else
                        {
                            RequestingQuery.NumberFailed++;
                            RequestingQuery.RecordFailedInstance(DicomUid.Create(dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String));
                        }
                        // After each store, a pending reply with the updated counts goes back to
                        // the requester on the association that received the C-GET or C-MOVE.
                        RequestingQuery.RequestAssociation.SendStatusResponse(0xFF00, RequestingQuery.Incoming, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Shapes a data set for a retrieve. With no requesting query, or once ModificationsDone is
        /// set, it returns the data set unchanged. At FRAME level it extracts the requested frames.
        /// For a NoBulkData retrieve it returns a copy without bulk data; any other retrieve type
        /// passes through.
        /// </summary>
        private DicomDataSet PrepareForSending(DicomDataSet dataSet)
        {
            if (RequestingQuery == null || RequestingQuery.ModificationsDone)
                return dataSet;

            if (RequestingQuery.Level == QueryLevel.FRAME)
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
                    // Calculated frame lists come as (first, last, step) triplets, and any
                    // trailing partial triplet is ignored. The last frame is clipped to FrameCount
                    // and a zero step skips the triplet. For example, (2, 10, 3) on an 8-frame
                    // image clips last to 8 and adds frames 2, 5 and 8.
                    uint[] triplets = RequestingQuery.Request[Keyword.CalculatedFrameList].Value as uint[];
                    for (int i = 0; i < triplets.Length / 3; i++)
                    {
                        uint last = (uint)Math.Min((long)dataSet.FrameCount, (long)triplets[i * 3 + 1]);
                        uint step = triplets[i * 3 + 2];
                        if (step == 0u)
                            continue;
                        // The counter is a long, so adding the step to a value near uint.MaxValue
                        // cannot wrap around before the comparison.
                        for (long frame = triplets[i * 3]; frame <= last; frame += step)
                        {
                            frames.Add((uint)frame);
                        }
                    }
                    frameRequest.Add(RequestingQuery.Request[Keyword.CalculatedFrameList]);
                }
                else if (RequestingQuery.Request[Keyword.TimeRange].Exists)
                {
                    frameRequest.Add(RequestingQuery.Request[Keyword.TimeRange]);
                    throw new NotSupportedException("Time ranges not yet supported");
                }
                else
                {
                    // A FRAME-level request without a simple frame list, calculated frame list or
                    // time range throws DicomException 538.
                    throw new DicomException(538);
                }

                // Only frames numbered from 1 to FrameCount are kept, in ascending order. When
                // none remain, null is returned and the caller skips the instance.
                IOrderedEnumerable<uint> selected = frames.Where(frame => frame > 0u && frame <= dataSet.FrameCount).OrderBy(frame => frame);
                if (selected.Any())
                    return dataSet.ExtractFrames(selected, frameRequest);
                return null;
            }

            if (RequestingQuery.RetrieveType != RetrieveType.NoBulkData)
                return dataSet;

            Keyword[] bulkDataKeywords = new Keyword[] { Keyword.PixelData, Keyword.FloatPixelData, Keyword.DoubleFloatPixelData, (Keyword)0x7FE00120u, Keyword.SpectroscopyData };
            bool hasWaveform = dataSet[Keyword.WaveformData].ExistsWithValue;
            DicomDataSet copy = dataSet.Clone(hasWaveform) as DicomDataSet;
            foreach (Keyword keyword in bulkDataKeywords)
            {
                copy.Remove(keyword);
            }
            // Walks 16 repeating groups, 0x6000 to 0x601E and 0x5000 to 0x501E in steps of 2. It
            // removes element 0x3000 from both ranges and element 0x200C from the 0x60xx groups.
            for (int offset = 0; offset < 32; offset += 2)
            {
                copy.Remove(0x6000 + offset, 0x3000);
                copy.Remove(0x5000 + offset, 0x3000);
                copy.Remove(0x6000 + offset, 0x200C);
            }
            if (hasWaveform)
            {
                foreach (DicomDataSet item in copy[Keyword.WaveformData].Value as DicomDataSetCollection)
                {
                    item.Remove(Keyword.WaveformSequence);
                }
            }
            copy.RemovePrivateAttributes();
            return copy;
        }

        /// <summary>
        /// Called when a C-CANCEL arrives while a query is being served. It sends the 0xFE00 reply
        /// on the requesting association, then sets CancelPending so that the send loops stop.
        /// Requires RequestingQuery to be set.
        /// </summary>
        internal void HandleQueryCancelled(AssociationOutcome outcome, AssociationSession session)
        {
            Logger.LogDirection(session, Priority2.Lowest, WelroVo.Enums.LogLevel.L_LOG, "Query Cancelled - caught in C-STORE response");
            RequestingQuery.RequestAssociation.SendStatusResponse(0xFE00, outcome, null, null);
            CancelPending = true;
        }

        public void SendInstances(DicomDataSet DataSet)
        {
            DicomDataSetCollection collection = new DicomDataSetCollection();
            collection.Add(DataSet);
            SendInstances((IEnumerable<DicomDataSet>)collection);
        }

        public void SendInstances(Stream Stream)
        {
            DicomDataSetCollection collection = new DicomDataSetCollection();
            int count = 1;
            // Resets the counters for a single instance before the stream is read. The stream may
            // hold several data sets, and the call below sends them all.
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
            {
                RequestingQuery.NumberRemaining = count;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }
            collection.Read(Stream, (ReadBehaviours)null);
            SendInstances((IEnumerable<DicomDataSet>)collection);
        }

        /// <summary>
        /// A single file goes through the same one-file-at-a-time path as a list of files.
        /// </summary>
        public void SendInstances(string Filename)
        {
            string[] filenames = new string[1];
            filenames[0] = Filename;
            SendFiles(filenames);
        }

        public void SendInstances(IEnumerable<string> Filenames)
        {
            SendFiles(Filenames);
        }

        public void Get(QueryRoot Root, DicomDataSet DataSet)
        {
            Get(Root, DataSet, false);
        }

        public void Get(QueryRoot Root, DicomDataSet DataSet, bool NoBulkData)
        {
            // NoBulkData is forwarded to ResolveSopClassUid, which picks the SOP class for the
            // chosen query root.
            SendQuery(DicomOperation.C_GET, DicomUtilities.ResolveSopClassUid(Root, DicomOperation.C_GET, NoBulkData), DataSet, "");
        }

        public void Get(string SopClassUID, DicomDataSet DataSet)
        {
            DicomUtilities.ValidateTagName(SopClassUID);
            SendQuery(DicomOperation.C_GET, DicomUid.Create(SopClassUID), DataSet, "");
        }

        public void Move(QueryRoot Root, string Destination, DicomDataSet DataSet)
        {
            SendQuery(DicomOperation.C_MOVE, DicomUtilities.ResolveSopClassUid(Root, DicomOperation.C_MOVE, false), DataSet, Destination);
        }

        public void Move(string SopClassUID, DicomDataSet DataSet)
        {
            DicomUtilities.ValidateTagName(SopClassUID);
            // With no destination given, the matches are moved to this association's own AE title.
            SendQuery(DicomOperation.C_MOVE, DicomUid.Create(SopClassUID), DataSet, CallingAET);
        }

        /// <summary>
        /// Does nothing once a cancel has completed. Otherwise it passes lastMessageId, the id of
        /// the most recent SendQuery request, to the session, and dereferences Connection without a
        /// null check.
        /// </summary>
        public void Cancel()
        {
            if (CancelCompleted)
                return;
            Connection.SendCommandResponse(lastMessageId);
        }

        /// <summary>
        /// Stores a quality value per transfer syntax in the session attributes. SendDataSets reads
        /// it when lossy compression changes an instance UID. The earlier entry is removed first,
        /// so the Add holds a single value for that syntax.
        /// </summary>
        public void SetQuality(string TransferSyntax, object Quality)
        {
            Connection.Attributes.Remove(TransferSyntax);
            Connection.Attributes.Add(TransferSyntax, Quality);
        }

        public void Abort(byte Reason, byte Source)
        {
            // Only acts on an open association, so aborting one that is closed or was never opened
            // is silently ignored.
            if (isOpen)
                Connection.WriteEmptyTag(Reason, Source);
        }

        [Obsolete("This method is no longer needed, and does nothing")]
        public void CheckForNEventReports()
        {
        }

        /// <summary>
        /// Sends one data set under the given abstract syntax instead of its own SOP class. The
        /// data set must still fit an agreed context, or be coerced through CoercionSOP.
        /// </summary>
        public void SendInstances(DicomDataSet DataSet, string AbstractSyntax)
        {
            DicomDataSetCollection collection = new DicomDataSetCollection();
            collection.Add(DataSet);
            ClearResults();
            SendDataSets(collection, AbstractSyntax);
        }

        public void SendInstances(DicomImage Image)
        {
            DicomDataSetCollection collection = new DicomDataSetCollection();
            collection.Add(Image.DataSet);
            SendInstances((IEnumerable<DicomDataSet>)collection);
        }

        public void SendInstances(IEnumerable<DicomImage> Images)
        {
            SendInstances((IEnumerable<DicomDataSet>)new DicomDataSetCollection(Images));
        }

        /// <summary>
        /// Open2 marks an association attached to a server thread and Closed marks one that is not.
        /// A requester keeps Closed even while connected.
        /// </summary>
        internal enum AssociationState : int
        {
            Open2 = 0,
            Closed = 1,
        }
    }
}
