/*
 * Runs a DICOM acceptor: it keeps TCP listeners keyed by "address:port", takes connections from
 * them or from a socket the caller supplies, and turns each incoming command into a user event
 * whose args become the response. HandleIncomingCommand handles one command at a time. It reads
 * the command field, message ID and SOP class, records them on the association, and passes the
 * command to the virtual ReceiveCommand. ReceiveCommand sends it on to the store, query,
 * verification, normalised or event-report path according to the operation. Each Trigger or Raise
 * method builds an args object, calls the subscribed event and returns the args, so handlers
 * answer by changing fields such as Status. Exceptions from handlers are turned into an error
 * response, and Dispose stops all listeners before aborting open associations.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public class DicomServer : IDisposable
    {
        internal const int ProtocolVersion = 1;

        private bool _allowExtendedNegotiation;
        private object _tag;

        // fields
        internal List<AssociationHandler> associations = new List<AssociationHandler>();
        private readonly Dictionary<string, DicomListener> _listenThreads = new Dictionary<string, DicomListener>();
        /// <summary>
        /// Starting status handed to the args of every command through HandleIncomingCommand. A
        /// handler that does not change it answers with this value.
        /// </summary>
        internal ushort defaultStatus = 0xc000;
        /// <summary>
        /// Starts as DicomAssociation itself, a value the NewAssociationType setter would refuse,
        /// because the setter accepts only a strict subclass.
        /// </summary>
        internal Type newAssociationType = typeof(DicomAssociation);
        /// <summary>
        /// Per-server logger. Every log call in this class writes to it as well as to the shared
        /// static Logger.
        /// </summary>
        internal readonly FileLogger logger = new FileLogger();

        public DicomServer()
        {
            AllowExtendedNegotiation = false;
        }

        /// <summary>
        /// Client, or server can request use of Extended negotiation. Set before calling Connect()
        /// </summary>
        /// <value><c>true</c> if allow extended negotiation; otherwise, <c>false</c>.</value>
        public bool AllowExtendedNegotiation
        {
            get => _allowExtendedNegotiation;

            set => _allowExtendedNegotiation = value;
        }

        /// <summary>
        /// Get or Set a tag of any type. Available for user code
        /// </summary>
        /// <value>Tag of any type to be used by User code</value>
        public object Tag
        {
            get => _tag;

            set => _tag = value;
        }

        /// <summary>
        /// Returns the current total number of open Associations for logging/statistics
        /// </summary>
        /// <value>Current Association count</value>
        public int AssociationCount => associations.Count;

        public int DefaultStatus
        {
            get => defaultStatus;

            // The int is narrowed to ushort, so outside a checked context only the low 16 bits are
            // kept; for example, 0x1C000 is stored as 0xC000.
            set => defaultStatus = (ushort)value;
        }

        public Type NewAssociationType
        {
            get => newAssociationType;

            set
            {
                // Type.IsSubclassOf is false for the type itself, so assigning
                // typeof(DicomAssociation) back throws here; only derived types are accepted.
                if (!value.IsSubclassOf(typeof(DicomAssociation)))
                    throw new DicomException(476);

                newAssociationType = value;
            }
        }

        /// <summary>
        /// Call Dispose to deallocate server resources.
        /// </summary>
        public virtual void Dispose()
        {
            ShutdownResources();
        }

        internal void ShutdownResources()
        {
            // Turns off the per-server logger first, then requests every listener to stop, then
            // aborts the association threads.
            logger?.SetEnabled(false);
            UnlistenAll();
            AbortAssociations();
        }

        public void UnlistenAll()
        {
            lock (_listenThreads)
            {
                // Stop is only requested. Nothing here waits for listeners to end before the table
                // is cleared.
                foreach (DicomListener thread in _listenThreads.Values)
                    thread.RequestStop();

                Logger.LogMessage(null, LogLevel.L_DETAILED, "Stopping listening on all Ports");
                logger?.LogMessage(null, LogLevel.L_DETAILED, "Stopping listening on all Ports");
                _listenThreads.Clear();
            }
        }

        public void AbortAssociations()
        {
            lock (associations)
            {
                // Each entry is cast to AssociationWorker. An entry of another type gives null,
                // and the resulting exception is caught and logged like any other, so one failing
                // entry does not keep the rest from being aborted.
                foreach (AssociationHandler association in associations)
                    try
                    {
                        (association as AssociationWorker).EmitPadding(0, 0);
                        (association as AssociationWorker).Worker.Abort();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(null, ex, "Error aborting Association: " + ex.Message);
                        logger?.LogException(null, ex, "Error aborting Association: " + ex.Message);
                    }
            }
        }

        // events

        public event N_Event_ReportHandler N_Event_Report;

        public event VerifyReceivedHandler VerifyReceived;

        public event ErrorReceivedHandler ErrorReceived;

        public event InstanceReceivedHandler InstanceReceived;

        public event AssociationRequestHandler AssociationRequest;

        public event CStoreRequestHandler CStoreRequest;

        public event InstanceFrameReceivedHandler InstanceFrameReceived;

        public event AssociationClosedHandler AssociationClosed;

        public event QueryReceivedHandler QueryReceived;

        public event NormalisedReceivedHandler NormalisedReceived;

        public event InfoMessageHandler InfoMessage;

        private string GetAddressString(int port, IPAddress address)
        {
            return (address == null ? null : address.ToString()) + ":" + port.ToString();
        }

        /// <summary>
        /// Listen for incoming Associations on the given Port.
        /// </summary>
        /// <param name="Port">Port number</param>
        public void Listen(int Port)
        {
            // An empty address means StartListening skips the DNS lookup and binds to the
            // any-address of the default family.
            Listen(Port, "");
        }
        public void Listen(int port, ThreadPriority threadPriority)
        {
            Listen(port, "", DicomGlobal.DefaultIpAddressFamily, null, threadPriority);
        }

        /// <summary>
        /// Listen for incoming associations with TLS/SSL on the given port
        /// </summary>
        /// <param name="Port">Port number</param>
        public void Listen(int Port, TlsAcceptor AcceptTls)
        {
            Listen(Port, "", DicomGlobal.DefaultIpAddressFamily, AcceptTls, ThreadPriority.Normal);
        }

        /// <summary>
        /// Listen for incoming associations with TLS/SSL on the given port and address family
        /// </summary>
        public void Listen(int Port, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls)
        {
            Listen(Port, "", IpAddressFamily, AcceptTls, ThreadPriority.Normal);
        }

        /// <summary>
        /// Listen for incoming Associations on the given port and interface
        /// </summary>
        /// <param name="Port">Port number</param>
        /// <param name="Address">Address string</param>
        public void Listen(int Port, string Address)
        {
            ListenOnAddress(Port, Address);
        }

        /// <summary>
        /// Listen for incoming associations with TLS/SSL on the given port and interface
        /// </summary>
        public void Listen(int Port, string Address, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls, ThreadPriority threadPriority = ThreadPriority.Normal)
        {
            // The check runs before anything is bound, so if it throws, no listener is created or
            // recorded.
            LicenseEnforcer.EnsureAcceptorLicensed();
            StartListening(Port, Address, IpAddressFamily, AcceptTls, threadPriority);
        }

        internal void StartListening(int Port, string Address, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls, ThreadPriority threadPriority)
        {
            // Binding starts from the any-address of the requested family, so with no Address the
            // listener accepts on every interface of that family.
            IPAddress ipAddress = DicomHelpers.GetAnyAddress(IpAddressFamily);

            // A host name or address text is resolved only when Address is non-empty and the
            // any-address is IPAddress.Any or IPAddress.IPv6Any.
            if (!string.IsNullOrEmpty(Address) && (ipAddress == IPAddress.Any || ipAddress == IPAddress.IPv6Any))
                ipAddress = Dns.GetHostAddresses(Address).FirstOrDefault(ip => ip.AddressFamily == IpAddressFamily);

            DicomListener listenThread = new DicomListener(new IPEndPoint(ipAddress, Port), this, AcceptTls, threadPriority);
            Logger.LogFormatted(null, ScanMode.Default, LogLevel.L_DETAILED, "Successful listen request - Port {0:D}", Port);
            logger?.LogFormatInt(null, ScanMode.Default, LogLevel.L_DETAILED, "Successful listen request - Port {0:D}", Port);

            // Dictionary.Add throws ArgumentException when the key is already present, so a second
            // Listen on the same address and port fails; Unlisten must run first to rebind.
            _listenThreads.Add(GetAddressString(Port, ipAddress), listenThread);
        }

        private void ListenOnAddress(int port, string address)
        {
            Listen(port, address, DicomGlobal.DefaultIpAddressFamily, null, ThreadPriority.Normal);
        }

        /// <summary>
        /// The family defaults to InterNetwork, not DicomGlobal.DefaultIpAddressFamily as Listen
        /// uses. The family must match the one used to listen, or the key differs and nothing is
        /// stopped.
        /// </summary>
        public void Unlisten(int Port, AddressFamily IpAddressFamily = AddressFamily.InterNetwork)
        {
            Unlisten(Port, "", IpAddressFamily);
        }

        public void Unlisten(int Port, string Address, AddressFamily IpAddressFamily = AddressFamily.InterNetwork)
        {
            IPAddress ipAddress = DicomHelpers.GetAnyAddress(IpAddressFamily);

            // Unlike StartListening, the address is resolved whenever it is not blank, whatever
            // the any-address is.
            if (!string.IsNullOrWhiteSpace(Address))
                ipAddress = Dns.GetHostAddresses(Address).FirstOrDefault(ip => ip.AddressFamily == IpAddressFamily);

            string key = GetAddressString(Port, ipAddress);
            Logger.LogFormatted(null, ScanMode.Default, LogLevel.L_DETAILED, "Stopping listening on Port {0:D}", Port);
            logger?.LogFormatInt(null, ScanMode.Default, LogLevel.L_DETAILED, "Stopping listening on Port {0:D}", Port);

            lock (_listenThreads)
            {
                // A key that is not in the table is ignored without error. A match is stopped and
                // removed while the lock is held.
                if (_listenThreads.TryGetValue(key, out DicomListener listener) && listener != null)
                {
                    listener.RequestStop();
                    _listenThreads.Remove(key);
                }
            }
        }

        /// <summary>
        /// Accepts a TCP Connection delivered from user code, rather than listening directly through DicomServer
        /// </summary>
        /// <param name="Socket">TCP Socket from user code</param>
        /// <param name="Stream">TCP Stream from user code</param>
        public void Accept(Socket Socket, Stream Stream)
        {
            Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_DETAILED, "New TCP Connection accepted from user code");
            logger?.LogDirection(null, ScanMode.Default, LogLevel.L_DETAILED, "New TCP Connection accepted from user code");

            // The stream factory returns the stream it is given unchanged, so the connection uses
            // the caller's stream as it is.
            var worker = new AssociationWorker(new SocketConnection(Socket, Stream), this, (stream, host, port) => stream);
            // The worker runs on its own thread, starting at NextMessageId. Worker is assigned
            // before Start, so the thread reference is set before the worker's code runs.
            var thread = new Thread(worker.NextMessageId);
            worker.Worker = thread;
            DicomHelpers.SetThreadName(thread, "Incoming Association Thread");
            thread.Start();
        }

        internal void HandleIncomingCommand(DicomAssociation association, DicomCommand command)
        {
            string sopClass;
            ushort status;
            OperationBaseArgs args;

            DicomDataSet commandSet = command.DataSet;
            // The command field is read as UInt16 and cast to DicomOperation; this value decides
            // the C-CANCEL check and the dispatch in ReceiveCommand.
            DicomOperation operation = (DicomOperation)commandSet.GetAttributeByKeyword(Keyword.CommandField).ReadUInt16();
            // Per-command state is reset, so flags and the command left by the previous message
            // are not seen by this one.
            association.ShouldAbort = false;
            association.CurrentCommand = command;

            // The identifier data set is attached only when the command says one is present.
            // Otherwise the request is set to null, so the previous request does not remain.
            if (commandSet.DataSetPresent)
                association.SetRequest(commandSet.IdentifierDataSet);
            else
                association.SetRequest(null);

            association.MessageId = commandSet.GetAttributeByKeyword(Keyword.MessageID).ReadUInt16();
            Logger.LogFormattedString(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Command = {0:X}", operation.ToString());
            logger?.LogFormatString(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Command = {0:X}", operation.ToString());

            sopClass = commandSet.GetAttributeByKeyword(Keyword.AffectedSOPClassUID).String;
            // An empty Affected SOP Class UID falls back to the Requested SOP Class UID, the one
            // normalised requests carry.
            if (sopClass == "")
                sopClass = commandSet.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;

            Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "SOP Class = " + sopClass);
            logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "SOP Class = " + sopClass);

            status = defaultStatus;

            // C-CANCEL only sets CancelRequested and returns. No event is raised and no response
            // is sent for it.
            if (operation == DicomOperation.C_CANCEL)
            {
                Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Initial C-CANCEL received");
                logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Initial C-CANCEL received");
                association.CancelRequested = true;
                return;
            }

            // Any other command clears the cancel flag before its handler runs.
            association.CancelRequested = false;

            try
            {
                // The handler runs synchronously on this thread, and its args are sent as the
                // response only after it returns.
                args = ReceiveCommand(association, operation, command, sopClass, status);

                association.SendOperationResponse(args);
            }
            catch (Exception ex)
            {
                Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_ERROR, "Uncaught Error from User Code in event: " + ex.Message);
                logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_ERROR, "Uncaught Error from User Code in event: " + ex.Message);

                // Error path: a response is built from the request's identifiers, with this status
                // and the exception message as the error comment.
                ushort statusCode = 0xCFFF;
                DicomDataSet response = CreateResponse(commandSet);
                response.Add(Keyword.CommandDataSetType, 257);
                response.Add(Keyword.Status, statusCode);
                response.AddStringAttribute(Keyword.ErrorComment, ex.Message);

                // Only a DicomException adds an ErrorID, taken from its Code.
                if (ex is DicomException de)
                    response.Add(Keyword.ErrorID, (ushort)de.Code);

                // If the socket reports CanRelease, the error response is passed to ReadFrom.
                // Otherwise the command is marked pending.
                if (association.socket.CanRelease())
                    association.socket.ReadFrom(response, ScanMode.Small);
                else
                    command.IsPending = true;

                // User code is also told through InfoMessage, with code 1.
                RaiseInfoMessage(1, ex.Message, association);
            }
        }

        /// <summary>
        /// Hands the command to the handler of its operation and returns the args the response is
        /// made from.
        /// </summary>
        internal virtual OperationBaseArgs ReceiveCommand(DicomAssociation association, DicomOperation operation, DicomCommand command, string sopClass, ushort status)
        {
            DicomDataSet commandSet = command.DataSet;
            OperationBaseArgs args;
            switch (operation)
            {
                case DicomOperation.C_STORE:
                    // The Move Originator Message ID is stored on the association before the store
                    // handler runs, so it is in place while the instance is handled.
                    ushort moveOriginatorId = commandSet.GetAttributeByKeyword(Keyword.MoveOriginatorMessageID).ReadUInt16();
                    association.SetMoveOriginator(moveOriginatorId);
                    Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Store request received");
                    logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Store request received");
                    args = TriggerCStoreReceived(association, command, status);
                    break;

                case DicomOperation.C_FIND:
                case DicomOperation.C_GET:
                case DicomOperation.C_MOVE:
                    // If this check throws, HandleIncomingCommand catches the exception and
                    // answers with an error response, so no query handler runs.
                    LicenseEnforcer.EnsureQuerySCPLicensed();
                    args = ReceiveQuery(association, operation, command, sopClass, status);
                    break;

                case DicomOperation.C_ECHO:
                    Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_LOG, "Verification request Received");
                    logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_LOG, "Verification request Received");
                    args = TriggerVerificationReceived(association, command, status);
                    break;

                case DicomOperation.N_GET:
                case DicomOperation.N_SET:
                case DicomOperation.N_ACTION:
                case DicomOperation.N_CREATE:
                case DicomOperation.N_DELETE:
                    LicenseEnforcer.EnsureNormalisedSCPLicensed();
                    args = ReceiveNormalised(association, operation, command, sopClass, status);
                    break;

                case DicomOperation.N_EVENT_REPORT:
                    Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_LOG, "N-Event-Report received");
                    logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_LOG, "N-Event-Report received");
                    // The socket builds the args for an event report. The N_Event_Report event is
                    // not raised here; that is done by RaiseNEventReport.
                    args = association.socket.CreateEventArgs(command, association, this);
                    break;

                default:
                    // Operations not listed get plain args carrying the default status, and no
                    // event is raised.
                    args = new OperationBaseArgs(association, operation, command, status);
                    break;
            }
            return args;
        }

        internal OperationBaseArgs ReceiveQuery(DicomAssociation association, DicomOperation operation, DicomCommand command, string sopClass, ushort status)
        {
            DicomDataSet commandSet = command.DataSet;
            QueryRoot root;
            QueryLevel level;
            RetrieveType retrieveType;
            List<string> patientRootClasses, studyRootClasses, patientStudyOnlyClasses, compositeInstanceClasses;

            root = QueryRoot.None;
            level = QueryLevel.NONE;
            retrieveType = RetrieveType.Full;
            // Lists of SOP Class UIDs that identify each query root. They are built on every call.
            patientRootClasses = new List<string> { DicomUIDs.SOPClasses.PatientRootQR_FIND.Value, DicomUIDs.SOPClasses.PatientRootQR_GET.Value, DicomUIDs.SOPClasses.PatientRootQR_MOVE.Value };
            studyRootClasses = new List<string> { DicomUIDs.SOPClasses.StudyRootQR_FIND.Value, DicomUIDs.SOPClasses.StudyRootQR_GET.Value, DicomUIDs.SOPClasses.StudyRootQR_MOVE.Value };
            patientStudyOnlyClasses = new List<string> { DicomUIDs.SOPClasses.PatientStudyOnlyQR_FIND.Value, DicomUIDs.SOPClasses.PatientStudyOnlyQR_GET.Value, DicomUIDs.SOPClasses.PatientStudyOnlyQR_MOVE.Value };
            compositeInstanceClasses = new List<string> { DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_GET.Value, DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE.Value };

            // The worklist and procedure step roots are set here. Level parsing happens only in
            // the else branch, so for these the level stays NONE.
            if (sopClass == (string)DicomUIDs.SOPClasses.ModalityWorklistQRFIND)
                root = QueryRoot.ModalityWorklist;
            else if (sopClass == (string)DicomUIDs.SOPClasses.GeneralPurposeWorklistQRFIND)
                root = QueryRoot.GeneralPurposeWorklist;
            else if (sopClass == (string)DicomUIDs.SOPClasses.UnifiedProcedureStepPull)
                root = QueryRoot.UnifiedProcedureStep;
            else
            {
                // An unknown SOP class leaves the root as None, but the level is still parsed
                // below.
                if (patientRootClasses.Contains(sopClass))
                    root = QueryRoot.Patient;
                else if (studyRootClasses.Contains(sopClass))
                    root = QueryRoot.Study;
                else if (patientStudyOnlyClasses.Contains(sopClass))
                    root = QueryRoot.PatientStudyOnly;
                else if (compositeInstanceClasses.Contains(sopClass))
                    root = QueryRoot.CompositeInstance;
                else if (sopClass.Equals(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET.Value))
                {
                    root = QueryRoot.CompositeInstance;
                    retrieveType = RetrieveType.NoBulkData;
                }

                try
                {
                    if (commandSet.IdentifierDataSet[Keyword.QueryRetrieveLevel].Exists)
                    {
                        string levelText = commandSet.IdentifierDataSet[Keyword.QueryRetrieveLevel].String;
                        // Only values longer than four characters are parsed; for example "STUDY"
                        // (5) is parsed, while "PAT" leaves NONE.
                        if (levelText.Length > 4)
                            level = (QueryLevel)Enum.Parse(typeof(QueryLevel), levelText);
                    }
                }
                catch
                {
                }
            }

            Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Q/R request received");
            logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_DETAILED, "Q/R request received");
            // The status is passed by ref, so TriggerQueryReceived can write the handler's status
            // back to this parameter.
            return TriggerQueryReceived(association, root, level, operation, retrieveType, command, ref status);
        }

        internal OperationBaseArgs ReceiveNormalised(DicomAssociation association, DicomOperation operation, DicomCommand command, string sopClass, ushort status)
        {
            // The SOP class is stored on the association as a UID before the normalised handler
            // runs.
            association.metaSopUid = UidString.FromString(sopClass);
            Logger.LogDirectional(association.socket, ScanMode.Default, LogLevel.L_LOG, "Normalised request received");
            logger?.LogDirection(association.socket, ScanMode.Default, LogLevel.L_LOG, "Normalised request received");
            return TriggerNormalisedReceived(association, operation, command, status);
        }

        internal static DicomDataSet CreateResponse(DicomDataSet commandSet)
        {
            // The response has no validation. It copies only the identifying fields of the
            // request.
            DicomDataSet response = new DicomDataSet(ValidationTypes.None);
            ushort commandField = commandSet.GetAttributeByKeyword(Keyword.CommandField).ReadUInt16();
            DicomAttribute affectedClass = commandSet.GetAttributeByKeyword(Keyword.AffectedSOPClassUID);
            string sopClass;

            // Unlike HandleIncomingCommand, the fallback here tests ExistsWithValue rather than an
            // empty string.
            if (affectedClass.ExistsWithValue)
                sopClass = affectedClass.String;
            else
                sopClass = commandSet.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;

            response.AddStringAttribute(Keyword.AffectedSOPClassUID, sopClass);
            // Per the DICOM standard, a response's command field is the request's value plus
            // 0x8000; for example, C-FIND-RQ 0x0020 gives 0x8020.
            response.Add(Keyword.CommandField, (ushort)(commandField + 0x8000));
            response.Add(Keyword.MessageIDBeingRespondedTo, commandSet.GetAttributeByKeyword(Keyword.MessageID).ReadUInt16());

            string instance = "";
            DicomAttribute affectedInstance = commandSet.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID);
            DicomAttribute requestedInstance = commandSet.GetAttributeByKeyword(Keyword.RequestedSOPInstanceUID);

            // The Affected SOP Instance UID wins over the Requested one. Either is written back as
            // Affected.
            if (affectedInstance.ExistsWithValue)
                instance = affectedInstance.String;
            else if (requestedInstance.ExistsWithValue)
                instance = requestedInstance.String;

            // When neither instance UID has a value, the attribute is left out.
            if (instance != "")
                response.AddStringAttribute(Keyword.AffectedSOPInstanceUID, instance);

            // For 0x130, the DICOM N-ACTION request, the Action Type ID is copied into the
            // response.
            if (commandField == 0x130)
                response.Add(Keyword.ActionTypeID, commandSet.GetAttributeByKeyword(Keyword.ActionTypeID).ReadUInt16());

            return response;
        }

        private OperationBaseArgs TriggerVerificationReceived(DicomAssociation association, DicomCommand command, ushort status)
        {
            var args = new VerifyReceivedArgs(association, command, status);
            // The delegate is copied to a local before the null check, so an unsubscribe on
            // another thread cannot empty it between the check and the call.
            VerifyReceivedHandler handler = VerifyReceived;

            if (handler != null)
                handler(this, args);

            return args;
        }

        internal ReceivingPixelDataArgs RaiseReceivingPixelData(DicomAssociation association, DicomDataSet commandDataSet)
        {
            var args = new ReceivingPixelDataArgs(association, commandDataSet);
            // Handlers may change the args before pixel data arrives. The caller receives the same
            // object to read those changes.
            ReceivingPixelDataHandler handler = ReceivingPixelData;

            if (handler != null)
                handler(this, args);

            return args;
        }

        private OperationBaseArgs TriggerCStoreReceived(DicomAssociation association, DicomCommand command, ushort status)
        {
            // The store handler sets the status and other results on these args, which
            // HandleIncomingCommand then sends as the response.
            var args = new InstanceReceivedArgs(association, command, status);
            InstanceReceivedHandler handler = InstanceReceived;

            if (handler != null)
                handler(this, args);

            return args;
        }

        internal void RaiseFrameReceived(DicomAssociation association, int frameNumber, DicomDataSet instance)
        {
            var args = new FrameReceivedArgs()
            {
                FrameNumber = frameNumber,
                Instance = instance,
                Association = association
            };
            // Called once per frame. It does nothing when no handler is subscribed.
            InstanceFrameReceived?.Invoke(this, args);
        }

        internal void RaiseCStoreRequest(DicomAssociation association, string affectedSopClassUid, ushort commandField, ushort messageId, ushort priority, ushort dataSetType, string affectedSopInstanceUid, string moveOriginatorAet, ushort moveOriginatorMessageId)
        {
            // Each parameter of the store request is copied into its matching property before the
            // event is raised.
            var args = new CStoreRequestArgs(association);
            args.AffectedSOPClassUID = affectedSopClassUid;
            args.Command = commandField;
            args.MessageID = messageId;
            args.Priority = priority;
            args.CommondDataSetType = dataSetType;
            args.AffectedSOPInstanceUID = affectedSopInstanceUid;
            args.MoveOriginatorAET = moveOriginatorAet;
            args.MoveOriginatorMessageID = moveOriginatorMessageId;
            CStoreRequest?.Invoke(this, args);
        }

        private OperationBaseArgs TriggerQueryReceived(DicomAssociation association, QueryRoot root, QueryLevel level, DicomOperation operation, RetrieveType retrieveType, DicomCommand command, ref ushort status)
        {
            var args = new QueryReceivedArgs(association, root, level, operation, retrieveType, command, status);

            // With no subscriber, the args are returned with the status they were given. No back
            // reference or move association is set up.
            if (QueryReceived != null)
            {
                // Links the request association back to these args, so code working from the
                // association can reach the query.
                args.RequestAssociation.RequestingQuery = args;

                // For C-MOVE, a new, separate association is created, linked back to the query,
                // for sending instances to the move destination.
                if (operation == DicomOperation.C_MOVE)
                    args.InstanceAssociation = new DicomAssociation()
                    {
                        RequestingQuery = args
                    };

                QueryReceived(this, args);
                // The handler's status is copied out through the ref parameter.
                status = (ushort)args.Status;

                // If the handler leaves the move association open, it is closed here, after the
                // handler returns.
                if (operation == DicomOperation.C_MOVE && args.InstanceAssociation.IsOpen)
                    args.InstanceAssociation.Close();
            }

            return args;
        }

        private OperationBaseArgs TriggerNormalisedReceived(DicomAssociation association, DicomOperation operation, DicomCommand command, ushort status)
        {
            // The operation and command travel on the args, so one handler serves N-GET, N-SET,
            // N-ACTION, N-CREATE and N-DELETE.
            var args = new NormalisedReceivedArgs(association, status, operation, command);
            NormalisedReceivedHandler handler = NormalisedReceived;

            if (handler != null)
                handler(this, args);

            return args;
        }

        internal void RaiseNEventReport(N_Event_ReportArgs args)
        {
            N_Event_Report?.Invoke(this, args);
        }

        internal AssociationRequestArgs RaiseAssociationRequest(DicomAssociation association)
        {
            // The args are returned so the caller can read the handler's decision about the
            // association.
            var args = new AssociationRequestArgs(association);
            AssociationRequestHandler handler = AssociationRequest;

            if (handler != null)
                handler(this, args);

            return args;
        }

        internal void RaiseAssociationClosed(DicomAssociation association)
        {
            var args = new AssociationClosedArgs(association);
            AssociationClosed?.Invoke(this, args);
        }

        internal void RaiseInfoMessage(int code, string message, DicomAssociation association)
        {
            // An exception from an InfoMessage handler is caught and logged, so it never reaches
            // the code that raised the message.
            try
            {
                if (InfoMessage != null)
                {
                    var args = new InfoMessageArgs(code, message, association);
                    InfoMessage(this, args);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in OnInfoMessage Event - " + ex.Message);
                logger?.LogMessage(null, LogLevel.L_ERROR, "Error in OnInfoMessage Event - " + ex.Message);
            }
        }

        internal void RaiseErrorReceived(Exception error, DicomAssociation association)
        {
            // Handler exceptions are caught and logged, in the same way as in RaiseInfoMessage.
            try
            {
                if (ErrorReceived != null)
                {
                    var args = new ErrorReceivedArgs(error, association);
                    ErrorReceived(this, args);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in OnErrorReceived Event - " + ex.Message);
                logger?.LogMessage(null, LogLevel.L_ERROR, "Error in OnErrorReceived Event - " + ex.Message);
            }
        }

        /// <summary>
        /// Notification that pixel data is about to be received. Use the opportunity to alter the properties of the incoming store. For example change the
        /// transfer encoding.
        /// </summary>
        public event ReceivingPixelDataHandler ReceivingPixelData;

        public void LogToFile(string path, int logLevel, string logFileNamePrefix = "DicomServer", int restartMinutes = 0)
        {
            // The int level is cast to LogLevel without a range check. Files get the given prefix,
            // and restartMinutes is passed through as is, 0 by default.
            logger?.StartLog(path, null, (LogLevel)logLevel, restartMinutes, false, logFileNamePrefix);
        }

        public void LogToFileStop()
        {
            // Only the per-server logger is disabled; the shared static Logger is not changed.
            logger?.SetEnabled(false);
        }
    }
}
