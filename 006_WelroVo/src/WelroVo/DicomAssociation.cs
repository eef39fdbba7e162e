using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Delegates;

namespace WelroVo
{
    /// <summary>
    /// Represents a single DICOM Association between a Client and a Server
    /// </summary>
    /// <remarks> An association is created as a result of a <see cref="Open(string, int, string, string)">Open</see>, or a <see cref="DicomServer.ClientConnecting">DicomServer.ClientConnecting</see> event
    /// </remarks>
    public class DicomAssociation : IDisposable
    {
        /// <summary>
        /// A list of in-progress DICOM operations referenced by their respective DICOM MessageIDs
        /// </summary>
        private static readonly Dictionary<ushort, DicomAssociation> activeOperations = new Dictionary<ushort, DicomAssociation>();
        internal AssociationRole State = AssociationRole.Requester;
        internal bool HasFailed = false;
        internal CommandDescriptor IncomingMessage = null;
        internal ushort MessageId = 0;
        internal volatile bool CancelPending = false;
        internal volatile bool CancelFlag = false;
        internal bool ReleaseRequested;

        private ushort currentMessageId;
        private DicomContextCollection requestedContexts = new DicomContextCollection();
        internal DicomUid MetaSopClassUid = null;
        internal WeakReference ServerReference;
        internal AssociationProtocol Connection;
        private object tag = null;
        private DicomUserIdentity identity = null;
        private static bool defaultThrowStatusException = false;
        private bool throwStatusException = DefaultThrowStatusException;
        private bool checkForCancel = true;
        private QueryReceivedArgs requestingQuery = null;
        private DicomDataSet request;
        private string coercionSop = null;
        private DicomAssociation moveOriginator = null;
        private string preferredTS;
        private IEnumerable<string> preferredTSList;
        private byte preferredPcid;
        private ReadBehaviours readBehaviour;
        private WriteBehaviours writeBehaviour;
        private readonly DicomDataSetCollection returnedCommands = new DicomDataSetCollection();
        private readonly DicomDataSetCollection returnedIdentifiers = new DicomDataSetCollection();
        private readonly DicomDataSetCollection returnedInstances = new DicomDataSetCollection();
        private readonly List<Int32> statuses = new List<Int32>();
        private ResponseReceivedHandler responseReceived = null;
        private N_Event_ReportHandler nEventReport = null;
        private TlsInitiator initiateTls = null;

        /// <summary>
        /// Creates an instance of the DicomAssociation class
        /// </summary>
        public DicomAssociation()
        {
            ServerReference = null;
            State = AssociationRole.Requester;
        }


        /// <summary>
        /// An object that can be used to keep track of association data
        /// Maintained for compatibility with previous implementations, but better to associate your own data with the DicomAssociation object
        /// </summary>
        public object Tag { get { return tag; } set { tag = value; } }
        /// <summary>
        /// The dataset-present value comes from a registry setting and defaults to 258; 257 is used
        /// elsewhere to mean that no dataset follows.
        /// </summary>
        internal ushort DatasetPresentValue { get { return (ushort)DicomGlobal.GetRegWord("DatasetPresentValue", 258); } }
        /// <summary>
        /// An object that can be used to establish a user's identity to a DICOM Server when the DICOM Server supports the DICOM User Identity (X.1)
        /// </summary>
        public WelroVo.DicomUserIdentity Identity { get => identity; set => identity = value; }
        /// <summary>
        /// Specifies whether a DICOM status that is either a warning or an error should throw an exception
        /// </summary>
        public static bool DefaultThrowStatusException { get { return defaultThrowStatusException; } set { defaultThrowStatusException = value; } }
        /// <summary>
        /// Specifies whether an exception should be thrown if a DICOM operation returns a warning or error
        /// </summary>
        /// <remarks>Exceptions will only be thrown if the DICOM service returns a Status, and will be of Class <see cref="DicomException">DicomException</see>
        /// <para>The status can be retrieved with GetLastStatus and GetLastError</para>
        /// </remarks>
        public bool ThrowStatusException { get => throwStatusException; set => throwStatusException = value; }
        public bool isOpen { get { if (Connection == null) return false; else return Connection.IsActive(); } }
        /// <summary>
        /// Specifies the level of logging that should be used by this association
        /// </summary>
        public LogLevel LogLevel { get { return Connection.FileLogLevel; } set { ((FragmentedValueCodec)Connection).SetLogLevel(value); } }
        public string ImplementationName
        {
            get
            {
                if (AgreedContexts == null || AgreedContexts.Count == 0 || AgreedContexts.Options.ImplementationNameItem == null)
                    return "";
                return DicomUid.ToText(AgreedContexts.Options.ImplementationNameItem.Uid);
            }
        }
        public string ImplementationUID
        {
            get
            {
                if (AgreedContexts == null || AgreedContexts.Count == 0 || AgreedContexts.Options.ImplementationUidItem == null)
                    return "";
                return DicomUid.ToText(AgreedContexts.Options.ImplementationUidItem.Uid);
            }
        }

        /// <summary>
        /// Relates to NEMA PS 3.4. When a move (and some other operations) are confirmed, the server makes periodic checks to see if the conmected client is still attached.
        /// The DicomServer.ClientMoveCancelling event is used by this association to allow the move to be cancelled should a DICOM 'move cancel' command be received
        /// </summary>
        public bool CheckForCancel { get => checkForCancel; set => checkForCancel = value; }
        private AssociationProtocol NonNullSocket { get { if (Connection == null) throw new DicomException((FragmentedValueCodec)null, 93); return Connection; } }
        private AssociationProtocol CheckedSocket { get { if (Connection != null) { if (Connection.IsActive()) return Connection; else throw new DicomException((FragmentedValueCodec)null, 93); } throw new DicomException((FragmentedValueCodec)null, 93); } }

        /// <summary>
        /// Gets the DICOM Association number
        /// </summary>
        public int AssociationNumber { get { AssociationProtocol on = this.Connection; if (on == null) return 0; else return ((FragmentedValueCodec)on).Id; } }
        /***
		 * Properties
		 ***/
        /// <summary>
        /// If a query has been completed (the QueryReceived event is about to be triggered), this proprty will contain a <see cref="WelroVo.EventArguments.QueryReceivedArgs">WelroVo.EventArguments.QueryReceivedArgs</see> object that represents the request
        /// </summary>
        /// <remarks>This is intended within the QueryReceived event of a DicomServer, and can extract information such as the Requesting Called AE Title, IP Address, Calling AE Title, etc</remarks>
        public QueryReceivedArgs RequestingQuery { get { return requestingQuery; } set => requestingQuery = value; }
        /// <summary>
        /// Gets the connection's managed ssl stream
        /// </summary>
        /// <remarks> If an ssl stream is in use this property exposes it. There shouldn't be a normal need for
        /// user code to use or refer to this property.</remarks>
        public Stream SslStream { get => Connection.InputStream; }
        public DicomDataSet Request { get => request; private set => request = value; }
        /// <summary>
        /// A collection of the command datasets that were received on the last operation
        /// </summary>
        /// <remarks>Each of these datasets defines what happened, what the operation was, what the affected SOP Instance UID was, and what the status was.
        /// <para>You can use this as a log of what happened, or to detect asynchronous transfer status</para>
        /// <para>Note: Association instances are reuseable</para> and this collection is cleaned-down (but not re-allocated) at the start of each DICOM operation
        /// </remarks>
        public DicomDataSetCollection ReturnedCommands { get { return returnedCommands; } }
        /// <summary>
        /// A copy of the status list is returned, so callers cannot change the recorded statuses.
        /// </summary>
        public Int32[] Status { get { Int32[] on = ImageUtilities.NewIntArray((long)statuses.Count); statuses.CopyTo(on); return on; } }
        /// <summary>
        /// Returns the most recently received SOP Class
        /// </summary>
        /// <remarks>Note that this implementation will return only images received as Datasets.  
        /// Encapsulated PDF, for example, which is returned as an InstanceInfo will not be returned.
        /// </remarks>
        public string MetaSOPClass { get { return DicomUid.ToText(MetaSopClassUid); } set { MetaSopClassUid = DicomUid.Parse(value); } }
        /// <summary>
        /// Returns the InstanceUID of the image just received
        /// </summary>
        /// <remarks>Useful for correlating transfered objects from client to server</remarks>
        public string LastInstanceUID { get { if (LastCommand != null) return LastCommand.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID).String; return ""; } }
        /// <summary>
        /// Returns the most recent received Command DicomDataSet
        /// </summary>
        /// <remarks>Useful for understanding what the DICOM Service returned to a specific operation</remarks>
        public DicomDataSet LastCommand { get { if (ReturnedCommands.Count > 0) return ReturnedCommands[ReturnedCommands.Count - 1]; return null; } }
        /// <summary>
        /// Specifies the operation of the current (or last) operation
        /// </summary>
        public DicomOperation LastOperation { get { if (LastCommand != null) return (DicomOperation)LastCommand.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16(); return DicomOperation.NONE; } }
        /// <summary>
        /// Returns information derived from ErrorComment Attributes associated with the last or current operation. For communicating errors and status information
        /// </summary>
        public string LastError { get { if (LastCommand != null) return LastCommand.GetAttributeByKeyword(Keyword.ErrorComment).String; return ""; } }
        public DicomContextCollection RequestedContexts { get { if (State == AssociationRole.Acceptor) throw new DicomException(509); return requestedContexts; } }
        public DicomContextCollection AgreedContexts { get { return Connection.Contexts; } }
        /// <summary>
        /// Reports true when either CancelPending or CancelFlag is set.
        /// </summary>
        public bool Cancelled { get { if (CancelPending) return true; return CancelFlag; } }

        [Obsolete("This property should be replaced by OperationBaseArgs.Command (e.Command) which also handles DICOM Asynchronous operations")]
        public DicomDataSet Command { get { return IncomingMessage.DataSet; } }
        /// <summary>
        /// Returns a string containing the IP Address of the current association
        /// </summary>
        public string LocalIP { get { return GetParameters().Description; } }
        /// <summary>
        /// Returns the Port number that the local end of the association is connected to
        /// </summary>
        public long LocalPort { get { return GetParameters().Position; } }
        /// <summary>
        /// Returns the number of bytes received on the association
        /// </summary>
        public long BytesReceived { get { if (this.Connection != null) return ((FragmentedValueCodec)Connection).ByteCount; return 0; } }
        /// <summary>
        /// Returns the number of bytes sent on the association
        /// </summary>
        public long BytesSent { get { if (this.Connection != null) return ((FragmentedValueCodec)Connection).ValueLength; return 0; } }
        /// <summary>
        /// Used to change the received SOP Class to a different SOP Class on instances returned by a Move operation
        /// </summary>
        /// <remarks>Useful to change CT Image Storage (1.2.840.10008.5.1.4.1.1.2) to Enhanced CT Image Storage (1.2.840.10008.5.1.4.1.1.1.2.1)</remarks>
        public string CoercionSOP { get { return this.coercionSop; } set { this.coercionSop = value; } }
        /// <summary>
        /// Relates to NEMA PS 3.7  9.1.4.1.9. When used, the property is set to the DICOM Association from which the move request was received.
        /// </summary>
        public WelroVo.DicomAssociation MoveOriginator { get { return this.moveOriginator; } private set { this.moveOriginator = value; } }
        /// <summary>
        /// Returns a string containing the Network Application Title of the requesting DICOM node
        /// </summary>
        public string CallingAET { get { return FieldSpec.PaddedText.ToTrimmedString(GetParameters().Alias); } }
        /// <summary>
        /// Returns a string containing the Network Application Title of the called DICOM node (i.e. this service's AE)
        /// </summary>
        public string CalledAET { get { return FieldSpec.PaddedText.ToTrimmedString(GetParameters().Owner); } }
        /// <summary>
        /// Returns a string containing the IP Address of the remote end of the association
        /// </summary>
        public string RemoteIP { get { return GetParameters().Label; } }
        /// <summary>
        /// Returns the operation status of the most recent DICOM operation
        /// </summary>
        public Int32 LastStatus { get { if (statuses.Count == 0) return -1; return statuses[statuses.Count - 1]; } }
        [Obsolete("This method should be replaced by QueryReceivedArgs.Destination (e.Destination) which also handles DICOM Asynchronous operations")]
        public string Destination { get { return IncomingMessage.DataSet.GetAttributeByKeyword(Keyword.MoveDestination).String; } }
        public DicomDataSet ReturnedIdentifier { get { if (ReturnedIdentifiers.Count > 0 && ReturnedIdentifiers[0] != null) return ReturnedIdentifiers[0]; return new DicomDataSet(); } }
        public DicomDataSetCollection ReturnedIdentifiers { get { if (returnedIdentifiers != null) return returnedIdentifiers; return new DicomDataSetCollection(); } }

        /// <summary>
        /// Returns the instances received on a DICOM query
        /// <remarks>Useful to understand what instances were received (e.g. if implementing C-GET SCU behaviour)</remarks>
        /// </summary>
        public DicomDataSetCollection ReturnedInstances { get { if (returnedInstances != null) return returnedInstances; return new DicomDataSetCollection(); } }
        /// <summary>
        /// Controls whether lossy image IUDs should be replaced (true - default) or retained (false). 
        /// </summary>
        /// <remarks>In DICOM the SOP specifies with a given instance's SOP instance UID refers to an exact field of data, and doesn't vary over time.Hence, if 
        /// a lossy SOP Class (such as JPEG baseline) is used, any lossy algorithm that elements in the image data set will cause the SOP Instance UID 
        /// in the Media Storage and SOP Instance UID attributes to differ from that referred to by the original SOP Instance UID.
        /// If the SOP instance UID does not match the value in the Media Storage and SOP Instance UID attributes, then the standard says these values must be replaced.
        /// replaced. 
        /// <para>
        /// WelroVo.NET always checks for inconsistent UIDs before writing or sending a DICOM Dataset. 
        /// If the SOP Instance UID does not match the Media Storage and SOP Instance UID then, by default, the UIDs are randomly generated (so that lossy
        /// lossy instance can be distributed without risking corrupting PACS which may not accept multiple versions of the same SOP Instance UID)            
        /// </para>
        /// </remarks>
        [Obsolete("This property has been superceded by WriteBehaviours.ChangeLossyUIDs, which is more flexible, including use when writing files")]
        public bool ChangeLossyUIDs { get { AssociationProtocol on = this.Connection; if (on != null) return on.GetWriteBehaviours().ChangeLossyUIDs; return false; } set { AssociationProtocol on = this.Connection; if (on != null) on.GetWriteBehaviours().ChangeLossyUIDs = value; } }
        /// <summary>
        /// The Transfer Syntax used for the first Presentation Context. Normally left blank, but must be set for C-store service class providers who only accept 1.2.840.10008.1.2
        /// See also: <seealso cref="ReadBehaviour"/> for managing data encoding
        /// </summary>
        public string PreferredTS { get { return preferredTS; } set { preferredTS = value; } }
        /// <summary>
        /// The Transfer Syntaxes used for the additional Presentation Contexts. Normally left blank, but must be set for C-store service class providers who only accept 1.2.840.10008.1.2
        /// See also: <seealso cref="ReadBehaviour"/> for managing data encoding
        /// </summary>
        public IEnumerable<string> PreferredTSList { get { return preferredTSList; } set { preferredTSList = value; } }
        public byte PreferredPCID { get { return preferredPcid; } set { preferredPcid = value; } }
        /// <summary>
        /// Allows behaviours associated with reading of a DICOM dataset to be defined
        /// </summary>
        /// <remarks>Useful when performing Send, Get or Find operations
        /// </remarks>
        public ReadBehaviours ReadBehaviour { get => readBehaviour; set => readBehaviour = value; }
        /// <summary>
        /// Allows behaviours associated with encoding of a DICOM dataset and writing of files to be defined
        /// </summary>
        /// <remarks>Useful when receiving (store SCP)
        /// </remarks>
        public WriteBehaviours WriteBehaviour { get { return writeBehaviour; } set { writeBehaviour = value; } }

        public virtual void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        internal System.IO.Stream InitiateTlsStream(System.IO.Stream A_0, string A_1, int A_2) { TlsInitiator on = initiateTls; if (on == null) return A_0; return on(A_0, A_1, A_2); }


        /// <summary>
        /// Raised when a response is received to an asynchronous DICOM operation
        /// </summary>
        public event ResponseReceivedHandler ResponseReceived
        {
            // Subscriptions use a compare-exchange loop so handlers added or removed from
            // different threads are not lost. The loop retries whenever another thread changed the
            // delegate between the read and the swap.
            add { ResponseReceivedHandler on, x; do { on = this.responseReceived; x = (ResponseReceivedHandler)Delegate.Combine(on, value); } while (Interlocked.CompareExchange(ref this.responseReceived, x, on) != on); }
            remove { ResponseReceivedHandler on, x; do { on = this.responseReceived; x = (ResponseReceivedHandler)Delegate.Remove(on, value); } while (Interlocked.CompareExchange(ref this.responseReceived, x, on) != on); }
        }
        /// <summary>
        /// Relates to the N-EVENT-REPORT DICOM message. Raised whenever a N-EVENT-REPORT is receive and processed by this DICOM service (client or server)
        /// </summary>
        public event N_Event_ReportHandler N_Event_Report
        {
            add { N_Event_ReportHandler on, z; do { on = this.nEventReport; z = (N_Event_ReportHandler)Delegate.Combine(on, value); } while (Interlocked.CompareExchange(ref this.nEventReport, z, on) != on); }
            remove { N_Event_ReportHandler on, vr; do { on = this.nEventReport; vr = (N_Event_ReportHandler)Delegate.Remove(on, value); } while (Interlocked.CompareExchange(ref this.nEventReport, vr, on) != on); }
        }
        public event TlsInitiator InitiateTls
        {
            add { TlsInitiator on, x; do { on = this.initiateTls; x = (TlsInitiator)Delegate.Combine(on, value); } while (Interlocked.CompareExchange(ref this.initiateTls, x, on) != on); }
            remove { TlsInitiator on, x; do { on = this.initiateTls; x = (TlsInitiator)Delegate.Remove(on, value); } while (Interlocked.CompareExchange(ref this.initiateTls, x, on) != on); }
        }
        /// <summary>
        /// Locates the Presentation Context to use for an operation that involves a SOP Class
        /// </summary>
        /// <param name="SOPClass">A string containing the SOP UID (e.g. "1.2.840.10008.5.1.4.1.1.2")</param>
        /// <returns>A byte containing the Presentation Context ID</returns>
        public byte PcidFor(string SOPClass) { return CheckedSocket.NegotiatePresentationContext(DicomUid.Parse(SOPClass), PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList); }

        private void SendNormalisedRequest(DicomOperation operation, DicomUid instanceUid, DicomUid sopClassUid, DicomDataSet dataSet, int id)
        {
            ResetResults();
            // MetaSopClassUid, when set, overrides the SOP class used to pick the presentation
            // context; the command itself still carries sopClassUid.
            string sopClass = DicomUid.IsNullOrEmpty(MetaSopClassUid) ? DicomUid.ToText(sopClassUid) : DicomUid.ToText(MetaSopClassUid);
            CheckedSocket.SetPresentationContext(DicomUid.Parse(sopClass), PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList);
            DicomDataSet command = new DicomDataSet(ValidationTypes.None);
            DicomDataSet response = new DicomDataSet(ValidationTypes.None);
            command.AddUInt16(Keyword.CommandField, (ushort)(int)operation);
            command.AddUInt16(Keyword.MessageID, AssociationProtocol.NextMessageId());
            if (operation == DicomOperation.N_ACTION)
                command.AddUInt16(Keyword.ActionTypeID, (ushort)id);
            if (operation == DicomOperation.N_EVENT_REPORT)
                command.AddUInt16(Keyword.EventTypeID, (ushort)id);
            if (operation == DicomOperation.N_EVENT_REPORT || operation == DicomOperation.N_CREATE)
            {
                command.AddText(Keyword.AffectedSOPClassUID, DicomUid.ToText(sopClassUid));
                if (DicomUid.DiffersFrom(instanceUid, ""))
                    command.AddText(Keyword.AffectedSOPInstanceUID, DicomUid.ToText(instanceUid));
            }
            else
            {
                command.AddText(Keyword.RequestedSOPClassUID, DicomUid.ToText(sopClassUid));
                command.AddText(Keyword.RequestedSOPInstanceUID, DicomUid.ToText(instanceUid));
            }
            // N-GET never carries a dataset. Its dataset only names the attributes wanted, and
            // those names travel in the command's attribute identifier list instead.
            if (operation != DicomOperation.N_GET && dataSet != null && dataSet.Count > 0)
            {
                command.AddUInt16(Keyword.CommandDataSetType, DatasetPresentValue);
                command.ParentDataSet = dataSet;
            }
            else
            {
                // The value 257 marks the command as having no dataset following it.
                command.AddUInt16(Keyword.CommandDataSetType, (ushort)257);
                command.ParentDataSet = null;
                if (operation == DicomOperation.N_GET)
                {
                    // Each attribute contributes two words, its group and its element, to the
                    // attribute identifier list. Two attributes give a size of 8, which is halved
                    // to 4 ushort slots.
                    long size = dataSet == null ? 0 : dataSet.Count * 4;
                    if (size > 0)
                    {
                        ushort[] tags = ImageUtilities.NewUShortArray(size / 2);
                        int index = 0;
                        foreach (DicomAttribute attribute in dataSet)
                        {
                            tags[index++] = attribute.GroupNumber;
                            tags[index++] = attribute.ElementNumber;
                        }
                        command.Add(new DicomAttribute(Keyword.AttributeIdentifierList, tags, command));
                    }
                }
            }
            Connection.ReadElement(command, Phase.Second);
            Connection.ReadElement(response, Phase.First);
            ProcessResponse(response);
            // A response command field is the request command field with the high bit (0x8000)
            // set. For example, an N-ACTION of 0x0130 must be answered with 0x8130, and anything
            // else raises error 404.
            if (response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16() != (ushort)(int)operation + 32768)
                throw new DicomException((FragmentedValueCodec)Connection, 404, (int)response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16());
        }

        private void SendFiles(IEnumerable<string> filenames)
        {
            ResetResults();
            int count = filenames.Count();
            // Counters are reset only when the number of new files exceeds the remaining count, so
            // a follow-on batch that fits inside the announced total keeps the progress counts.
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
            {
                RequestingQuery.NumberRemaining = count;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }
            foreach (string filename in filenames)
            {
                // Cancellation is checked between files, so a file that is already being sent
                // finishes before the loop stops.
                if (CancelPending) return;
                using (DicomDataSet dataSet = new DicomDataSet(filename))
                {
                    DicomDataSetCollection single = new DicomDataSetCollection();
                    single.Add(dataSet);
                    SendInstances(single, null);
                }
            }
        }

        internal void SendOperationResult(OperationBaseArgs args)
        {
            SendStatusResponse((ushort)args.Status, args.Incoming, args.Errors, args.ResultDataSet);
        }

        internal void SendStatusResponse(ushort status, CommandDescriptor incoming, DicomDataSet errors, DicomDataSet result)
        {
            if (CancelPending) return;
            DicomDataSet command = incoming.DataSet;
            DicomOperation operation = incoming.Operation();
            DicomDataSet response = DicomServer.BuildResponse(command);
            if (result != null && result.Count != 0)
            {
                response.ParentDataSet = result;
                response.AddUInt16(Keyword.CommandDataSetType, DatasetPresentValue);
            }
            else
            {
                response.ParentDataSet = null;
                response.AddUInt16(Keyword.CommandDataSetType, (ushort)257);
            }
            if (operation == DicomOperation.C_GET || operation == DicomOperation.C_MOVE)
            {
                // Success, pending, cancel and warning responses to C-GET or C-MOVE carry the
                // sub-operation counts; the failure statuses listed below carry error details
                // instead.
                if (status == 0 || status == 0xA702 || status == 0xFE00 || status == 0xB000 || status == 0xFF00)
                {
                    response.AddUInt16(Keyword.NumberOfRemainingSuboperations, (ushort)RequestingQuery.NumberRemaining);
                    response.AddUInt16(Keyword.NumberOfCompletedSuboperations, (ushort)RequestingQuery.NumberCompleted);
                    response.AddUInt16(Keyword.NumberOfFailedSuboperations, (ushort)RequestingQuery.NumberFailed);
                    response.AddUInt16(Keyword.NumberOfWarningSuboperations, (ushort)RequestingQuery.NumberWarning);
                }
                else if (status == 0xA701 || status == 0xA801 || status == 0xA900 || status >> 12 == 12)
                {
                    DicomAttribute comment = RequestingQuery.Errors.GetAttributeByKeyword(Keyword.ErrorComment);
                    DicomAttribute offending = RequestingQuery.Errors.GetAttributeByKeyword(Keyword.OffendingElement);
                    if (comment.ExistsWithValue)
                        response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Keyword.ErrorComment));
                    if ((status >> 8 == 169 || status >> 12 == 12) && offending.ExistsWithValue)
                        response.Add(RequestingQuery.Errors.GetAttributeByKeyword(Keyword.OffendingElement));
                }
            }
            else if (operation == DicomOperation.N_CREATE)
            {
                // For N-CREATE, when the request carried no instance UID, the UID from the result
                // dataset is echoed back.
                if (command.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID).String == "" && result != null && result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String != "")
                    response.AddText(Keyword.AffectedSOPInstanceUID, result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
            }
            if ((status >> 8 == 167 || status >> 8 == 169 || status >> 12 == 12) && errors != null)
            {
                if (errors.GetAttributeByKeyword(Keyword.ErrorComment).ExistsWithValue)
                    response.Add(errors.GetAttributeByKeyword(Keyword.ErrorComment));
                if ((status >> 8 == 169 || status >> 12 == 12) && errors.GetAttributeByKeyword(Keyword.OffendingElement).ExistsWithValue)
                    response.Add(errors.GetAttributeByKeyword(Keyword.OffendingElement));
            }
            // A normalised operation has a single response, so the association is marked finished
            // before it is sent.
            if (IsNormalisedOperation(incoming)) HasFailed = true;
            try
            {
                // Before a non-final C-FIND, C-GET or C-MOVE response is sent, any waiting
                // incoming message must be a C-CANCEL (command field 0x0FFF); anything else raises
                // error 517.
                if ((operation == DicomOperation.C_FIND || operation == DicomOperation.C_GET || operation == DicomOperation.C_MOVE)
                    && CheckForCancel && status != 0xFE00 && Connection.HasIncomingData())
                {
                    DicomDataSet cancel = new DicomDataSet();
                    Connection.ReadElement(cancel, Phase.First);
                    if (cancel[Keyword.CommandField].GetFirstUInt16() != 4095)
                        throw new DicomException((FragmentedValueCodec)Connection, 517);
                    CancelQuery(incoming, Connection);
                }
                response.AddUInt16(Keyword.Status, status);
                // CancelQuery may already have sent the cancel status, so no second response is
                // sent after it.
                if (CancelPending) return;
                Connection.SetPresentationContext(DicomUid.Parse("REPLY"), incoming.Status, DicomUid.Parse(""), null);
                Connection.ReadElement(response, Phase.Second);
            }
            finally
            {
                // Any status other than pending (0xFF00 or 0xFF01), and any normalised response,
                // ends the operation. Callers such as SendQueryResponses stop once this flag is
                // set.
                if ((status != 0xFF00 && status != 0xFF01) || IsNormalisedOperation(incoming)) HasFailed = true;
            }
        }

        private void SendQuery(DicomOperation operation, DicomUid sopClassUid, DicomDataSet dataSet, string destination)
        {
            try
            {
                ResetResults();
                CheckedSocket.SetPresentationContext(sopClassUid, PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList);
                currentMessageId = AssociationProtocol.NextMessageId();
                // The message ID is registered so that an incoming C-STORE naming this message as
                // its move originator can be linked back to this association. It is removed in the
                // finally block even if the query fails.
                lock (activeOperations) { activeOperations.Add(currentMessageId, this); }
                DicomDataSet command = new DicomDataSet(ValidationTypes.None);
                command.AddText(Keyword.AffectedSOPClassUID, DicomUid.ToText(sopClassUid));
                command.AddUInt16(Keyword.CommandField, (ushort)(int)operation);
                command.AddUInt16(Keyword.MessageID, currentMessageId);
                command.AddUInt16(Keyword.Priority, (ushort)0);
                command.AddUInt16(Keyword.CommandDataSetType, DatasetPresentValue);
                if (operation == DicomOperation.C_MOVE)
                    command.AddText(Keyword.MoveDestination, destination);
                command.ParentDataSet = dataSet;
                Connection.ReadElement(command, Phase.Second);
                // Results are cleared again after the request is written, so that only the
                // responses to it are recorded.
                ResetResults();
                if (operation == DicomOperation.C_GET)
                {
                    int commandField;
                    ushort status;
                    do
                    {
                        DicomDataSet received = new DicomDataSet(ValidationTypes.None);
                        Connection.ReadElement(received, Phase.First);
                        commandField = received.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
                        status = received.Status;
                        // During C-GET the peer sends C-STORE requests (command field 1) on this
                        // same association. Each one is answered here with the status returned by
                        // the ResponseReceived handler, and the loop carries on while stores keep
                        // arriving or the status is still pending.
                        if (commandField == 1)
                        {
                            ushort storeStatus = ProcessResponse(received);
                            DicomDataSet storeResponse = DicomServer.BuildResponse(received);
                            storeResponse.AddUInt16(Keyword.CommandDataSetType, (ushort)257);
                            storeResponse.AddUInt16(Keyword.Status, storeStatus);
                            Connection.ReadElement(storeResponse, Phase.Second);
                        }
                        else
                            ProcessResponse(received);
                    } while (commandField == 1 || status == 65280 || status == 65281);
                }
                else if (operation == DicomOperation.C_FIND || operation == DicomOperation.C_MOVE)
                {
                    // A C-MOVE can take a long time to finish, so the read timeout is disabled
                    // unless the global MoveTimesOut setting is on.
                    if (operation == DicomOperation.C_MOVE && !DicomGlobal.MoveTimesOut)
                        Connection.ConfigureTimeouts(false, true);
                    bool pending;
                    do
                    {
                        DicomDataSet received = new DicomDataSet(ValidationTypes.None);
                        Connection.ReadElement(received, Phase.First);
                        ushort status = received.Status;
                        // 0xFF00 and 0xFF01 are pending statuses; reading stops at the first final
                        // status.
                        pending = status == 65280 || status == 65281;
                        ProcessResponse(received);
                    } while (pending);
                }
            }
            catch (Exception on) { Logger.LogMessage((Loggable)null, LogLevel.L_ERROR | LogLevel.L_WARN | LogLevel.L_LOG | LogLevel.L_DETAILED | LogLevel.L_ELEMENTSIN | LogLevel.L_ELEMENTSOUT, on.Message); throw; }
            finally { lock (activeOperations) { if (activeOperations.ContainsKey(currentMessageId)) activeOperations.Remove(currentMessageId); } }
        }

        /// <summary>
        /// Sends a C-ECHO request to the connected DICOM node
        /// </summary>
        /// <returns>A integer containing the DICOM status of the operation</returns>
        public int Echo()
        {
            Logger.LogDirection((Loggable)CheckedSocket, Phase.Second, LogLevel.L_DETAILED, "Echo");
            ResetResults();
            DicomDataSet @on = new DicomDataSet(ValidationTypes.None), o = new DicomDataSet(ValidationTypes.None);
            @on.AddText(Keyword.AffectedSOPClassUID, "1.2.840.10008.1.1"); @on.AddUInt16(Keyword.CommandField, (ushort)48);
            @on.AddUInt16(Keyword.MessageID, AssociationProtocol.NextMessageId());
            @on.AddUInt16(Keyword.CommandDataSetType, (ushort)257); @on.ParentDataSet = null;
            Connection.SetPresentationContext(DicomUid.Parse("1.2.840.10008.1.1"), PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList);
            Connection.ReadElement(@on, Phase.Second);
            Connection.ReadElement(o, Phase.First); ProcessResponse(o);
            return LastStatus;
        }

        private void CloseConnection()
        {
            // Only the requesting side releases the association here; an accepted association is
            // closed by its server. Failures during release are ignored.
            if (Connection != null && State == AssociationRole.Requester) { try { Connection.RunAssociation(); } catch { } HasFailed = true; }
        }

        /// <summary>
        /// Normalised (N-) operation codes are numbered from 0x0100 upward, while composite (C-)
        /// codes are lower.
        /// </summary>
        private bool IsNormalisedOperation(CommandDescriptor A_0) { return (int)A_0.Operation() >= 256; }

        private UInt16 ProcessResponse(DicomDataSet A_0)
        {
            UInt16 commandField = A_0.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16(); ReturnedCommands.Add(A_0);
            if (A_0.ParentDataSet != null)
            {
                if (commandField == 1) ReturnedInstances.Add(A_0.ParentDataSet);
                else ReturnedIdentifiers.Add(A_0.ParentDataSet);
            }
            UInt16 status = 0;
            if (A_0.GetAttributeByKeyword(Keyword.Status).Exists)
            {
                status = A_0.GetAttributeByKeyword(Keyword.Status).GetFirstUInt16();
                statuses.Add((Int32)status);
            }
            UInt16 result = 0;
            // The handler's return value becomes the status used when answering an incoming
            // C-STORE during C-GET. Once the association has been marked failed, the handler is no
            // longer raised and zero is returned.
            if (!HasFailed) result = NotifyResponseReceived(this);
            // The response is recorded before any exception is thrown, so ReturnedCommands and
            // Status still show the failing reply.
            if (ImageUtilities.IsErrorStatus((int)status) && ThrowStatusException)
            {
                UInt16 responseStatus = A_0.Status; String message = responseStatus.ToString("X4");
                if (A_0.GetAttributeByKeyword(Keyword.OffendingElement).Exists)
                {
                    message += " : Offending elements: ";
                    // Offending elements are read as 32-bit tags with their words swapped, ready
                    // to be formatted as group and element.
                    uint[] tags = A_0.GetAttributeByKeyword(Keyword.OffendingElement).GetUInt32ArrayWordSwapped();
                    for (int index = 0; index < tags.Length; index++) { uint tag = tags[index]; message += DicomAttribute.FormatTag(tag) + " "; }
                }
                if (A_0.GetAttributeByKeyword(Keyword.ErrorComment).Exists) message += " : Error Message: " + A_0.GetAttributeByKeyword(Keyword.ErrorComment);
                throw new DicomException((FragmentedValueCodec)Connection, 508, message);
            }
            return result;
        }

        private void ResetResults()
        {
            statuses.Clear(); ReturnedCommands.Clear(); returnedIdentifiers.Clear(); returnedInstances.Clear();
        }

        private FieldSpec GetParameters()
        {
            return NonNullSocket.Parameters;
        }
        /***
         * Internal methods
         ***/
        internal void Attach(DicomServer A_0, IncomingAssociation A_1)
        {
            State = AssociationRole.Acceptor;
            this.Connection = A_1;
            // On the acceptor side the requested contexts are a copy of the agreed ones, taken
            // when the association is attached.
            this.requestedContexts = AgreedContexts.Clone();
            // A weak reference keeps the association from holding its server in memory.
            ServerReference = new WeakReference(A_0);
        }

        internal void SetRequest(DicomDataSet A_0)
        {
            if (A_0 == null) { Request = new DicomDataSet(ValidationTypes.None); return; }
            Request = A_0;
        }

        internal UInt16 NotifyResponseReceived(DicomAssociation A_0)
        {
            ResponseReceivedArgs objA = new ResponseReceivedArgs(A_0); ResponseReceivedHandler handler = responseReceived;
            if (handler != null) handler(this, objA);
            return (UInt16)objA.ReturnStatus;
        }

        internal void RaiseNEventReport(N_Event_ReportArgs A_0) { N_Event_ReportHandler eh = nEventReport; if (eh != null) eh(this, A_0); }

        internal void SetMoveOriginator(UInt16 A_0)
        {
            // This looks up the association whose outgoing C-MOVE used the given message ID. When
            // no such move is active, the result is null.
            MoveOriginator = activeOperations.ContainsKey(A_0) ? activeOperations[A_0] : null;
        }
        /// <summary>
        /// Informs a requesting service (i.e. a DICOM service requesting that another reemote service holds and returns a stream of information e.g. C-GET, C-FIND, C-MOVE, N-GET) that the move has completed
        /// </summary>
        /// <param name="Data">The requested information</param>
        /// <param name="Status">The status of operation</param>
        /// <remarks>A pending response can be used if more than one dataset is required to respond to a service request. This method will not send a response
        /// if the originating client has gone away.</remarks>
        [Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
        public void SendResponse(IEnumerable<DicomDataSet> Data, int Status) { SendQueryResponses(IncomingMessage, Data, Status); }

        internal void SendQueryResponses(CommandDescriptor A_0, IEnumerable<DicomDataSet> A_1, int A_2)
        {
            // Query responses may only be sent for C-FIND and only with a pending status (0xFFxx);
            // final statuses go through the operation result path instead.
            if (A_0.Operation() != DicomOperation.C_FIND || (A_2 & 65280) != 65280)
                throw new DicomException(482);
            ResetResults();
            foreach (DicomDataSet on in A_1)
            {
                SendStatusResponse((UInt16)A_2, A_0, null, on);
                // The loop stops once a response has ended the operation, for example after a
                // cancel.
                if (HasFailed) return;
            }
        }
        /// <summary>
        /// Informs a requesting DICOM service (i.e. a DICOM service requesting that another reemote service holds and returns a stream of information e.g. C-GET, C-FIND, C-MOVE, N-GET) that the move has completed
        /// </summary>
        /// <param name="Data">The requested information</param>
        /// <param name="Status">The status of operation</param>
        /// <remarks>A pending response can be used if more than one dataset is required to respond to a service request. This method will not send a response
        /// if the originating client has gone away.</remarks>
        [Obsolete("This method should be replaced by QueryReceivedArgs.SendResponse (e.SendResponse) which also handles DICOM Asynchronous operations")]
        public void SendResponse(DicomDataSet Data, int Status) { SendQueryResponse(IncomingMessage, Data, Status); }

        internal void SendQueryResponse(CommandDescriptor A_0, DicomDataSet A_1, int A_2)
        {
            if (A_0.Operation() != DicomOperation.C_FIND || (A_2 & 65280) != 65280)
                throw new DicomException(482);
            SendStatusResponse((UInt16)A_2, A_0, null, A_1);
        }

        /// <summary>
        /// Informs a DICOM service that expects to receive intermediate responses to a service request that the response is still pending
        /// </summary>
        /// <remarks>In accordance with the DICOM standard, if a service has nothing to return, it should supply an empty dataset (images and structured reports) or an empty dataset with appropriate status (queries)
        /// to confirm that the service request was received.</remarks>
        [Obsolete("This method should be replaced by QueryReceivedArgs.SendPending (e.SendPending) which also handles DICOM Asynchronous operations")]
        public void SendPending() { SendStatusResponse(65280, IncomingMessage, null, null); }
        /// <summary>
        /// Configures this association ready for use with a Server
        /// </summary>
        /// <param name="Node">Specifies the IP address or the host name of remote DICOM node</param>
        /// <param name="Port">The port number on the remote node (e.g. 11114)</param>
        /// <param name="CallingAE">The Network application title of the calling DICOM Node</param>
        /// <param name="CalledAE">The Network application title of the called DICOM node</param>
        [Obsolete("Please use 'Open' Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetDestination(string Node, Int32 Port, string CallingAE, string CalledAE) { Open(Node, Port, CallingAE, CalledAE); }
        public void Open(string Node, Int32 Port, string CallingAE, string CalledAE)
        {
            OutgoingAssociation objA = CreateConnection();
            try
            {
                // Names and AE titles are trimmed before connecting. The TLS callback passes the
                // stream through unchanged when no InitiateTls handler is attached.
                objA.ConnectWithSocket(Node.Trim(), Port, (Socket)null, (Stream)null, CallingAE.Trim(), CalledAE.Trim(), DicomUid.Parse(""), DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(this.InitiateTlsStream));
                if (Identity != null)
                {
                    if (objA.UserIdentity != null) if (objA.UserIdentity.ServerResponse != null) Identity.ServerResponse = objA.UserIdentity.ServerResponse;
                }
            }
            catch { this.Connection = null; throw; }
        }

        /// <summary>
        /// Configures the association to work with an accepted DICOM connection
        /// </summary>
        /// <param name="Socket">The socket associated with the DICOM connection</param>
        /// <param name="Stream">The network stream within the socket</param>
        /// <param name="CallingAE">The application entity for the calling (sending) entity.  This is the service that has initiated the connection</param>
        /// <param name="CalledAE">The application entity for the called (receiving) DICOM node. This is the service that has accepted the connection</param>
        /// <remarks> This method is only meant to be used in especial cases. Normally, use <see cref="Open(string, Int32, string, string)">SetDestination</see> 
        /// to configure this DICOM association.</remarks>
        public void Open(Socket Socket, Stream Stream, string CallingAE, string CalledAE)
        {
            OutgoingAssociation objA = CreateConnection();
            try { objA.ConnectWithSocket("", 0, Socket, Stream, CallingAE.Trim(), CalledAE.Trim(), DicomUid.Parse(""), DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(this.InitiateTlsStream)); }
            catch { Socket = null; throw; }
        }

        private OutgoingAssociation CreateConnection()
        {
            // The new connection object is created before the role check. An acceptor association
            // therefore raises error 485 without replacing its connection.
            OutgoingAssociation objA = new OutgoingAssociation(this);
            if (State == AssociationRole.Acceptor) throw new DicomException(485);
            // An existing connection is closed first, and errors while closing are ignored so that
            // the new open can go ahead.
            if (this.Connection != null) { try { Close(); } catch { } }
            this.Connection = objA; objA.PresentationContexts = this.requestedContexts.Clone(); objA.UserIdentity = Identity;
            // Cancel flags are reset for each new connection, so a cancel on a previous connection
            // does not stop the new one.
            this.CancelPending = (this.CancelFlag = false);
            return objA;
        }
        /// <summary>
        /// Closes the currently configured association between two DICOM nodes
        /// </summary>
        public void Close() { CloseConnection(); }
        /***
		 * Next level methods
		 ***/
        /// <summary>
        /// Sends a N-GET request to retrieve attributes of a DICOM instance
        /// </summary>
        /// <param name="SOPClassUID">The SOP Class of the instance</param>
        /// <param name="InstanceUID">The UID of the instance</param>
        /// <param name="DataSet">A DICOM dataset whose attributes identify the values to be returned</param>
        public void NGet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet) { SendNormalisedRequest(DicomOperation.N_GET, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), DataSet, 0); }
        /// <summary>
        /// Sends a N-CREATE request
        /// </summary>
        /// <param name="SOPClassUID">N-CREATE request. PS3.4 p117</param>
        /// <param name="InstanceUID">The UID of the instance to be created</param>
        /// <param name="DataSet">A DICOM dataset to send to the Service Provider</param>
        public void NCreate(string SOPClassUID, string InstanceUID, DicomDataSet DataSet) { SendNormalisedRequest(DicomOperation.N_CREATE, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), DataSet, 0); }
        /// <summary>
        /// Sends a N-ACTION request
        /// </summary>
        /// <param name="SOPClassUID">Shall contained the SOP Class UID of the DIMSE that was passed in this association's <see cref="RequestingQuery">query</see></param>
        /// <param name="InstanceUID">The string containing the UID of the instance being acted upon</param>
        /// <param name="ActionID">Action Identifier is a value which is defined for the MappingResource SOP Classes DIMSE</param>
        /// <param name="DataSet">A DICOM dataset containing any related information</param>
        public void NAction(string SOPClassUID, string InstanceUID, int ActionID, DicomDataSet DataSet) { SendNormalisedRequest(DicomOperation.N_ACTION, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), DataSet, ActionID); }
        /// <summary>
        /// Sends a N-EVENT-REPORT request
        /// </summary>
        /// <param name="SOPClassUID">Shall contained the SOP Class UID of the DIMSE that was passed in this association's <see cref="RequestingQuery">query</see></param>
        /// <param name="InstanceUID">The string containing the UID of the (typically local) instance being acted upon</param>
        /// <param name="EventID">Event Identifier is a value which is defined for the MappingResource SOP Classes DIMSE</param>
        /// <param name="DataSet">A DICOM dataset containing any related information</param>
        public void NEventReport(string SOPClassUID, string InstanceUID, int EventID, DicomDataSet DataSet) { SendNormalisedRequest(DicomOperation.N_EVENT_REPORT, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), DataSet, EventID); }
        /// <summary>
        /// Relates to NEMA PS 3.7 - Message Exchange N-SET
        /// </summary>
        /// <remarks>For Detached Patient Management Service Class - PS 3.3 .NET Annex L. for how to build a DCIOM Dataset containing the fields associated with the Detached Patient Management Service Class.
        /// <para>The DICOM association is simply the link over which the DIMSE message is communicated</para>
        /// <para>For example, the Attributes of the dynamically modifiable Detached Patient Managment Service Class are listed in DICOM Part3 - 2012 N.1.2.4 Table N.1-2</para>
        /// </remarks>
        public void NSet(string SOPClassUID, string InstanceUID, DicomDataSet DataSet) { SendNormalisedRequest(DicomOperation.N_SET, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), DataSet, 0); }
        /// <summary>
        /// Relates to NEMA PS 3.7 - Message Exchange N-DELETE
        /// </summary>
        /// <param name="SOPClassUID">The SOP Class of the instance</param>
        /// <param name="InstanceUID">The UID of the instance being deleted</param>
        public void NDelete(string SOPClassUID, string InstanceUID) { SendNormalisedRequest(DicomOperation.N_DELETE, DicomUid.Parse(InstanceUID), DicomUid.Parse(SOPClassUID), null, 0); }
        /// <summary>
        /// Sends a C-FIND request to locate DICOM information held at a remote DICOM service
        /// </summary>
        /// <param name="Root">The root of the C-FIND (either <see cref="WelroVo.Enums.QueryRoot.PatientRoot">PatientRoot</see> or <see cref="WelroVo.Enums.QueryRoot.StudyRoot">StudyRoot</see></param>
        /// <param name="DataSet">A DICOM dataset representing the criteria by which information should be searched, and the type of information to return</param>
        public void Find(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet) { SendQuery(WelroVo.Enums.DicomOperation.C_FIND, ImageUtilities.QueryUidFor(Root, WelroVo.Enums.DicomOperation.C_FIND, false), DataSet, ""); }

		/// <summary>
		/// Sends a C-FIND request to query remote DICOM service(s) that can hold DICOM modality worklist information. 
		/// </summary>
		/// <param name="SopClassUID">The SOP class to use for the request</param>
		/// <param name="DataSet">A DICOM dataset representing the criteria by which information should be searched, and the type of information to return (necessarily a modality worklist).</param>
		public void Find(string SopClassUID, DicomDataSet DataSet) { ImageUtilities.ValidateUid(SopClassUID); SendQuery(DicomOperation.C_FIND, DicomUid.Parse(SopClassUID), DataSet, ""); }

		/// <summary>
		/// Sends an individual dataset or a collection of datasets from the within the DicomAssociation (e.g. results of a C-FIND)
		/// </summary>
		/// <param name="DataSets">Specifies a collection of one or more datasets to be sent</param>
		public void SendInstances(IEnumerable<DicomDataSet> DataSets) {
            ResetResults();
            SendInstances(DataSets, null);
        }
        private void SendInstances(IEnumerable<DicomDataSet> A_0, String A_1)
        {
            CommandDescriptor incoming = RequestingQuery == null ? null : RequestingQuery.Incoming;
            if (CancelPending) return;
            // When sending inside a server query, only C-GET and C-MOVE may trigger C-STORE
            // sub-operations; anything else raises error 41.
            if (incoming != null && incoming.Operation() != DicomOperation.C_GET && incoming.Operation() != DicomOperation.C_MOVE)
                throw new DicomException((FragmentedValueCodec)Connection, 41);
            AssociationProtocol connection = CheckedSocket;
            int count = A_0.Count();
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < count)
            {
                RequestingQuery.NumberRemaining = count;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }
            foreach (DicomDataSet item in A_0)
            {
                DicomDataSet dataSet = ApplyRetrieveOptions(item);
                if (CancelPending) return;
                DicomDataSet command = new DicomDataSet(ValidationTypes.None);
                string sopClass = A_1 ?? dataSet.SOPClass;
                // If the instance's SOP class was not negotiated, a C-GET may reuse its own
                // context when the AllowBadC-GET setting is 1. Otherwise the instance is coerced
                // to CoercionSOP, or error 15 is raised if no coercion class is set.
                if (AgreedContexts.CanUse(sopClass))
                    connection.SetPresentationContext(DicomUid.Parse(sopClass), PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList);
                else if (DicomGlobal.GetRegWord("AllowBadC-GET") == 1 && incoming != null && incoming.Operation() == DicomOperation.C_GET)
                    Logger.LogMessage((Loggable)Connection, LogLevel.L_WARN, "Sending Instances on C-GET Presentation Context");
                else
                {
                    if (string.IsNullOrEmpty(CoercionSOP)) throw new DicomException((FragmentedValueCodec)Connection, 15, sopClass);
                    dataSet.SOPClass = CoercionSOP;
                    sopClass = CoercionSOP;
                    DicomGlobal.RaiseChangeUid(dataSet, ChangeUidReason.SopClassCoersion, null, null);
                    connection.SetPresentationContext(DicomUid.Parse(dataSet.SOPClass), PreferredPCID, DicomUid.Parse(PreferredTS), PreferredTSList);
                }
                connection.Label = dataSet.InstanceUID;
                string transferSyntax = DicomUid.ToText(connection.Contexts[connection.PresentationContextId].TransferSyntaxItem.Uid);
                object quality;
                connection.UserData.TryGetValue(transferSyntax, out quality);
                // Sending with a lossy transfer syntax the data did not already have may give the
                // instance a new UID. The changed UID, or the existing one if none is returned, is
                // used as the Affected SOP Instance UID.
                if (ImageUtilities.IsLossySyntax(transferSyntax) && !ImageUtilities.SyntaxMatches(dataSet.OriginalTS, transferSyntax))
                    connection.Label = DicomGlobal.RaiseChangeUid(dataSet, ChangeUidReason.LossyCompression, transferSyntax, quality) ?? dataSet.InstanceUID;
                command.AddText(Keyword.AffectedSOPClassUID, sopClass);
                command.AddUInt16(Keyword.CommandField, (ushort)1);
                command.AddUInt16(Keyword.MessageID, AssociationProtocol.NextMessageId());
                command.AddUInt16(Keyword.Priority, (ushort)0);
                command.AddUInt16(Keyword.CommandDataSetType, DatasetPresentValue);
                command.AddText(Keyword.AffectedSOPInstanceUID, connection.Label);
                // Sub-operations of a C-MOVE carry the originator's AE title and message ID, so
                // the receiver can link them to the move request.
                if (incoming != null && incoming.Operation() == DicomOperation.C_MOVE)
                {
                    command.AddText(Keyword.MoveOriginatorApplicationEntityTitle, FieldSpec.PaddedText.ToTrimmedString(RequestingQuery.RequestAssociation.GetParameters().Alias));
                    command.AddUInt16(Keyword.MoveOriginatorMessageID, RequestingQuery.RequestAssociation.MessageId);
                }
                command.ParentDataSet = dataSet;
                connection.ReadElement(command, Phase.Second);  //Send the Dataset
                DicomDataSet response;
                ushort commandField;
                do
                {
                    response = new DicomDataSet(ValidationTypes.None);
                    connection.ReadElement(response, Phase.First);
                    commandField = response.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
                    // A C-CANCEL may arrive while waiting for the store response. It is handled
                    // there, and reading continues until the real response comes in.
                    if (commandField == 4095) CancelQuery(incoming, connection);
                } while (commandField == 4095);
                if (commandField != command.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16() + 32768)
                    throw new DicomException(711, commandField.ToString("X4"));
                ProcessResponse(response);
                if (RequestingQuery != null)
                {
                    lock (RequestingQuery)
                    {
                        // The remaining count never goes below zero. Every store result triggers a
                        // pending response to the requester carrying the updated counts.
                        if (RequestingQuery.NumberRemaining > 0) RequestingQuery.NumberRemaining--;
                        ushort status = response.Status;
                        if (status == 0) RequestingQuery.NumberCompleted++;
                        else if (ImageUtilities.IsWarningStatus((int)status)) RequestingQuery.NumberWarning++;
                        else
                        {
                            RequestingQuery.NumberFailed++;
                            RequestingQuery.AddFailedInstance(DicomUid.Parse(dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String));
                        }
                        RequestingQuery.RequestAssociation.SendStatusResponse((ushort)65280, RequestingQuery.Incoming, null, null);
                    }
                }
            }
        }

        private DicomDataSet ApplyRetrieveOptions(DicomDataSet dataSet)
        {
            // Once ModificationsDone is set on the query, datasets are sent unchanged, so frame
            // selection and bulk-data stripping are not applied twice.
            if (RequestingQuery == null || RequestingQuery.ModificationsDone) return dataSet;
            if (RequestingQuery.Level == QueryLevel.FRAME)
            {
                DicomDataSet frameInfo = new DicomDataSet();
                List<uint> frames = new List<uint>();
                if (RequestingQuery.Request[Keyword.SimpleFrameList].Exists)
                {
                    frames.AddRange(RequestingQuery.Request[Keyword.SimpleFrameList].Value as uint[]);
                    frameInfo.Add(RequestingQuery.Request[Keyword.SimpleFrameList]);
                }
                else if (RequestingQuery.Request[Keyword.CalculatedFrameList].Exists)
                {
                    // The calculated frame list is read as triples of first frame, last frame and
                    // step. For example 1, 10, 3 yields frames 1, 4, 7 and 10; trailing values
                    // that do not form a full triple are ignored.
                    uint[] ranges = RequestingQuery.Request[Keyword.CalculatedFrameList].Value as uint[];
                    for (uint range = 0; range < ranges.Length / 3; ++range)
                    {
                        uint step = ranges[(int)range * 3 + 2];
                        // A zero step would never advance the frame counter, so such a triple is
                        // skipped rather than looping forever.
                        if (step == 0) continue;
                        // The last frame is clamped to the dataset's frame count, so a range of 1
                        // to 100 on a 20-frame dataset stops at frame 20.
                        uint last = (uint)Math.Min((long)dataSet.FrameCount, (long)ranges[(int)range * 3 + 1]);
                        // The counter is a long so that adding the step cannot wrap around when
                        // the last frame is close to the top of the uint range.
                        long frame = ranges[(int)range * 3];
                        while (frame <= last) { frames.Add((uint)frame); frame += step; }
                    }
                    frameInfo.Add(RequestingQuery.Request[Keyword.CalculatedFrameList]);
                }
                else if (RequestingQuery.Request[Keyword.TimeRange].Exists)
                {
                    frameInfo.Add(RequestingQuery.Request[Keyword.TimeRange]);
                    throw new NotImplementedException("Time ranges not yet supported");
                }
                else
                    throw new DicomException(538);
                // Frame numbers are 1-based, so zero and anything beyond the frame count are
                // dropped. Duplicates from overlapping ranges are kept, and the result is sorted
                // ascending before extraction.
                IEnumerable<uint> selected = frames.Where(frame => frame > 0u && frame <= dataSet.FrameCount);
                return dataSet.ExtractFrames(selected.OrderBy(frame => frame), frameInfo);
            }
            // Bulk data is stripped only for a NoBulkData retrieve; any other retrieve type sends
            // the dataset as it was supplied.
            if (RequestingQuery.RetrieveType != RetrieveType.NoBulkData) return dataSet;
            bool hasWaveforms = dataSet[Keyword.WaveformSequence].ExistsWithValue;
            // The dataset is cloned before anything is removed, so the caller's dataset keeps its
            // pixel and overlay data.
            DicomDataSet result = dataSet.Clone(hasWaveforms) as DicomDataSet;
            Keyword[] bulkData = new Keyword[] { Keyword.PixelData, Keyword.FloatPixelData, Keyword.DoubleFloatPixelData, (Keyword)0x7FE00120, Keyword.SpectroscopyData };
            foreach (Keyword keyword in bulkData)
                result.Remove(keyword);
            // Overlay and curve groups repeat in even steps from 0x6000 and 0x5000 up to 0x601E
            // and 0x501E, so sixteen offsets cover every repeating group.
            for (int offset = 0; offset < 32; offset += 2)
            {
                result.Remove(0x6000 + offset, 0x3000);
                result.Remove(0x5000 + offset, 0x3000);
                result.Remove(0x6000 + offset, 0x200C);
            }
            if (hasWaveforms)
            {
                foreach (DicomDataSet item in result[Keyword.WaveformSequence].Value as DicomDataSetCollection)
                    item.Remove(Keyword.WaveformData);
            }
            result.RemovePrivateAttributes();
            return result;
        }

        internal void CancelQuery(CommandDescriptor A_0, AssociationProtocol A_1)
        {
            Logger.LogDirection((Loggable)A_1, Phase.First, LogLevel.L_LOG, "Query Cancelled - caught in C-STORE response");
            // A Cancel status (0xFE00) is sent to the requester, and CancelPending then stops any
            // further sub-operations and responses.
            RequestingQuery.RequestAssociation.SendStatusResponse((ushort)65024, A_0, null, null);
            CancelPending = true;
        }
        /// <summary>
        /// Sends an individual dataset using the DICOM C-STORE operation
        /// </summary>
        /// <param name="DataSet">The dataset to be sent</param>
        public void SendInstances(DicomDataSet DataSet) { DicomDataSetCollection A = new DicomDataSetCollection(); A.Add(DataSet); SendInstances(A); }
        /// <summary>
        /// Sends an individual dataset or a collection of datasets from the within the DicomAssociation (e.g. results of a C-FIND)
        /// </summary>
        /// <param name="Stream">A stream from which bytes can be read that contain one or more datasets</param>
        public void SendInstances(Stream Stream)
        {
            DicomDataSetCollection @out = new DicomDataSetCollection();
            // A stream is counted as one instance for the progress counters, whatever number of
            // datasets it actually holds.
            int Bytes = 1;
            if (RequestingQuery != null && RequestingQuery.NumberRemaining < Bytes)
            {
                RequestingQuery.NumberRemaining = Bytes;
                RequestingQuery.NumberCompleted = 0;
                RequestingQuery.NumberWarning = 0;
                RequestingQuery.NumberFailed = 0;
            }
            @out.Read(Stream);
            SendInstances(@out);
        }
        /// <summary>
        /// Sends a file of DICOM datasets (images or structured reports)
        /// </summary>
        /// <param name="Filename">The entirety of the DICOM datasets in the file will be sent</param>
        public void SendInstances(string Filename) { SendFiles(new string[] { Filename }); }
        /// <summary>
        /// Sends a collection of DICOM file names
        /// </summary>
        /// <param name="Filenames">The collection of DICOM filenames to send</param>
        public void SendInstances(IEnumerable<string> Filenames) { SendFiles(Filenames); }
        /// <summary>
        /// Sends a C-GET request to retrieve and receive DICOM information
        /// </summary>
        /// <param name="Root">The root of the C-GET (either <see cref="WelroVo.Enums.QueryRoot.PatientRoot">PatientRoot</see> or <see cref="WelroVo.Enums.QueryRoot.StudyRoot">StudyRoot</see></param>
        /// <param name="DataSet">A DICOM dataset representing the criteria by which information should be retrieved, and the type of information to return</param>
        public void Get(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet) { Get(Root, DataSet, false); }
        public void Get(WelroVo.Enums.QueryRoot Root, DicomDataSet DataSet, bool NoBulkData) { SendQuery(WelroVo.Enums.DicomOperation.C_GET, ImageUtilities.QueryUidFor(Root, WelroVo.Enums.DicomOperation.C_GET, NoBulkData), DataSet, ""); }
		/// <summary>
		/// Sends a C-GET request to retrieve and receive DICOM information
		/// </summary>
		/// <param name="SopClassUID">The SOP class to use for the request</param>
		/// <param name="DataSet">A DICOM dataset representing the criteria by which information should be retrieved</param>
		public void Get(string SopClassUID, DicomDataSet DataSet) { ImageUtilities.ValidateUid(SopClassUID); SendQuery(DicomOperation.C_GET, DicomUid.Parse(SopClassUID), DataSet, ""); }
        /// <summary>
        /// Sends a C-MOVE request to move DICOM information held at a remote DICOM service
        /// </summary>
        /// <param name="Root">The root of the C-MOVE (either <see cref="WelroVo.Enums.QueryRoot.PatientRoot">PatientRoot</see> or <see cref="WelroVo.Enums.QueryRoot.StudyRoot">StudyRoot</see></param>
        /// <param name="Destination">The DICOM AE title of the node where the moved information should be sent</param>
        /// <param name="DataSet">A DICOM dataset representing the criteria by which information should be moved, and the type of information to move</param>
        public void Move(WelroVo.Enums.QueryRoot Root, string Destination, DicomDataSet DataSet) { SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, ImageUtilities.QueryUidFor(Root, WelroVo.Enums.DicomOperation.C_MOVE, false), DataSet, Destination); }
		/// <summary>
		/// Sends a C-MOVE request to move DICOM information held at a remote DICOM service
		/// </summary>
		/// <param name="SopClassUID">The SOP class validated for use</param>
		/// <param name="DataSet">A dataset containing the Query Retrieve Level attribute (this uses the <see cref="Keyword.QueryRetrieveLevel">Keyword.QueryRetrieveLevel</see> and an enumeration of type <see cref="QueryLevel">QueryLevel</see>></param>
		public void Move(string SopClassUID, DicomDataSet DataSet) { ImageUtilities.ValidateUid(SopClassUID); SendQuery(WelroVo.Enums.DicomOperation.C_MOVE, DicomUid.Parse(SopClassUID), DataSet, CallingAET); }
		/// <summary>
		/// Cancels a pending query and hence stops queue queued sub-operations
		/// </summary>
		/// <remarks>Relates only to operations (such as C-GET) that the underlying host service class implements</remarks>
		public void Cancel() {
            // This sends a cancel for the message ID of the query currently in progress.
            if (!CancelFlag) this.Connection.SendCommandResponse(currentMessageId);
        }

        /// <summary>
        /// Sets the lossy compression quality setting for the selected transfer syntax
        /// </summary>
        /// <param name="TransferSyntax">Must be a valid DICOM Transfer Syntax (e.g. "1.2.840.10008.1.2")</param>
        /// <param name="Quality">An object that was returned from a call to <see cref="DicomGlobal.NewCompressionQuality" /> </param>
        /// <remarks>Images which have been received and which have a transfer syntax that matches the TransferSyntax parameter will be written with the Quality factor contained by the Quality object</remarks>
        public void SetQuality(string TransferSyntax, object Quality) { Connection.UserData.Remove(TransferSyntax); Connection.UserData.Add(TransferSyntax, Quality); }
        /// <summary>
        /// Closes a DICOM Association and aborts it with the ACSE service
        /// </summary>
        /// <param name="Reason">A enumeration of the AbortReason values in <see cref="DicomGlobal">DicomGlobal</see> which determines the abort reason presented with this operation. 
        /// This value will likely be relayed to the DICOM service that the association was connected to</param>
        /// <param name="Source">A enumeration of the AbortSource. Most often <see cref="WelroVo.Enums.AbortSource.DICOM_UL_SERVICE_USER">DicomGlobal.DICOM_UL_SERVICE_USER</see>  or <see cref="WelroVo.Enums.AbortSource.DICOM_UL_SERVICE_PROVIDER">DicomGlobal.DICOM_UL_SERVICE_PROVIDER</see> </param>
        public void Abort(byte Reason, byte Source) {
            // The loop runs at most once; it only aborts when the association is open.
            while (isOpen) { this.Connection.ResetState(Reason, Source); break; }
            return;
        }
        /// <summary>
        /// Looks for any inbound N-EVENT dicom operation messages
        /// </summary>
        [Obsolete("This method is no longer needed, and does nothing")]
        public void CheckForNEventReports() { }

        /// <summary>
        /// Sends an individual dataset using the given abstract syntax
        /// </summary>
        /// <param name="DataSet">The dataset to be sent</param>
        /// <param name="AbstractSyntax">The SOP class to send the dataset as</param>
        public void SendInstances(DicomDataSet DataSet, string AbstractSyntax) { DicomDataSetCollection A = new DicomDataSetCollection(); A.Add(DataSet); ResetResults(); SendInstances(A, AbstractSyntax); }
        /// <summary>
        /// Sends an individual DicomImage using the DICOM C-STORE operation
        /// </summary>
        /// <param name="Image">A <see cref="DicomDataSet">WelroVo.DicomImage</see> which will be sent using the DICOM C-STORE operation</param>
        public void SendInstances(DicomImage Image) {
            DicomDataSetCollection A = new DicomDataSetCollection();
            A.Add(Image.DataSet);
            SendInstances(A);
        }
        /// <summary>
        /// Sends a collection of <see cref="WelroVo.DicomImage">WelroVo.DicomImage</see> objects to the remote service
        /// </summary>
        /// <param name="Images">A collection of one or more <see cref="WelroVo.DicomImage">WelroVo.DicomImage</see> objects</param>
        public void SendInstances(IEnumerable<DicomImage> Images) { SendInstances(new DicomDataSetCollection(Images)); }
        internal enum AssociationRole { Acceptor = 0, Requester = 1 }
    }

}
