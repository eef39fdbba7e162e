/*
 * Accepts incoming DICOM associations and hands each received command to user event handlers.
 * Listen binds DicomListener objects, which are kept in a dictionary keyed by address and port.
 * Accept wraps a socket supplied by user code in an IncomingAssociation that runs on its own
 * thread. ProcessCommand reads a command's operation, raises the matching event and passes the
 * resulting args to SendOperationResult; if a handler throws, it builds an error response with
 * BuildResponse instead. Dispose stops the listeners in the dictionary before aborting the
 * associations held in the shared associations list.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using WelroVo;
using WelroVo.Internal;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using WelroVo.Enums;

namespace WelroVo
{
   public class DicomServer  : IDisposable
   {
      internal const int ProtocolVersion = 1;
      private static Random rand = new Random();
      public DicomServer()
      {
         // Extended negotiation starts disabled, so callers opt in by setting the property after
         // construction.
         AllowExtendedNegotiation = false;
      }
      private bool _AllowExtendedNegotiation;
      public bool AllowExtendedNegotiation
      {
         get { return _AllowExtendedNegotiation; }
         set { _AllowExtendedNegotiation = value; }
      }
      private object _Tag;
      public object Tag
      {
         get { return _Tag; }
         set { _Tag = value; }
      }
      public int AssociationCount
      {
         get { return associations.Count; }
      }
      /// <summary>
      /// AbortAssociations takes the lock on this list object while it walks the list.
      /// </summary>
      internal List<AssociationProtocol> associations = new List<AssociationProtocol>();
      /// <summary>
      /// Entries are keyed by ListenerKey, so one address and port pair holds at most one listener.
      /// UnlistenAll and Unlisten take the lock on this dictionary before changing it.
      /// </summary>
      private readonly Dictionary<string, DicomListener> listeners = new Dictionary<string, DicomListener>();
      /// <summary>
      /// This is the starting status that ProcessCommand gives to each operation's args before any
      /// handler sees them.
      /// </summary>
      internal ushort defaultStatus = 0xC000;
      public int DefaultStatus
      {
         get { return defaultStatus; }
         // The int is cast to ushort in an unchecked context, so out-of-range values wrap: 65536
         // becomes 0 and -1 becomes 0xFFFF.
         set { defaultStatus = (ushort)value; }
      }
      internal Type newAssociationType = typeof(DicomAssociation);
      public Type NewAssociationType
      {
         get { return newAssociationType; }
         set
         {
            // IsSubclassOf is strict, so only types derived from DicomAssociation pass.
            // DicomAssociation itself is rejected even though it is the default value.
            if (!value.IsSubclassOf(typeof(DicomAssociation)))
               throw new DicomException(476);
            newAssociationType = value;
         }
      }

      public virtual void Dispose()
      {
         // Disposal and Shutdown do the same work, so disposing stops listening and aborts the
         // open associations.
         Shutdown();
      }
      internal void Shutdown()
      {
         // Listeners are stopped before existing associations are aborted.
         UnlistenAll();
         AbortAssociations();
      }
      public void UnlistenAll()
      {
         lock (listeners)
         {
            // Each listener is asked to stop before the dictionary is cleared, so the server keeps
            // no reference to a listener it has told to stop.
            foreach (var serviceListener in listeners.Values)
            {
               serviceListener.RequestStop();
            }

            Logger.LogMessage(null, LogLevel.L_DETAILED, "Stopping listening on all Ports");
            listeners.Clear();
         }
      }
      public void AbortAssociations()
      {
         lock (associations)
         {
            // The foreach casts each list element to IncomingAssociation.
            foreach (IncomingAssociation incoming in associations)
            {
               // Each association has its own try, so an exception from one reset or abort is
               // discarded and the loop goes on to the next.
               try
               {
                  incoming.ResetState(0, 0);
                  incoming.WorkerThread.Abort();
               }
               catch
               {
               }
            }
         }
      }
      public event N_Event_ReportHandler N_Event_Report;
      public event VerifyReceivedHandler VerifyReceived;
      public event ErrorReceivedHandler ErrorReceived;
      public event InstanceReceivedHandler InstanceReceived;
      public event AssociationRequestHandler AssociationRequest;
      public event AssociationClosedHandler AssociationClosed;
      public event QueryReceivedHandler QueryReceived;
      public event NormalisedReceivedHandler NormalisedReceived;
      public event InfoMessageHandler InfoMessage;
      public event ReceivingPixelDataHandler ReceivingPixelData;

      private string ListenerKey(int PortNo, IPAddress Address)
      {
            return Address + ":" + PortNo;
      }
      public void Listen(int Port)
      {
            // An empty address means no host name is resolved and the wildcard address is bound.
            Listen(Port, "");
      }
      public void Listen(int Port, TlsAcceptor AcceptTls)
      {
            Listen(Port, "", DicomGlobal.DefaultIpAddressFamily, AcceptTls);
      }
      public void Listen(int Port, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls)
      {
            Listen(Port, "", IpAddressFamily, AcceptTls);
      }
      public void Listen(int Port, string Address)
      {
         // The default address family is used and no TLS acceptor is passed, which is the same as
         // calling the full overload with null.
         ListenWithDefaults(Port, Address);
      }
      public void Listen(int Port, string Address, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls)
      {
         // The license check runs first, so an unlicensed call fails before any address lookup or
         // listener is created.
         LicenseGuard.RequireAcceptorLicense();
         // The wildcard address for the requested family is the default bind address.
         IPAddress ipa = ImageUtilities.AnyAddress(IpAddressFamily);
         // A host name is resolved only when that wildcard equals IPAddress.Any. The first
         // resolved address whose family matches is bound, and if none matches, the wildcard is
         // kept.
         if (Address != "" && ipa == IPAddress.Any)
         {
            IPAddress[] addrs = Dns.GetHostAddresses(Address);
            for (int i = 0; i < addrs.Length; i++)
            {
               if (addrs[i].AddressFamily == IpAddressFamily)
               {
                  ipa = addrs[i];
                  break;
               }
            }
         }
         // The listener is built from the resolved endpoint, this server and the optional TLS
         // acceptor, and it is registered only after that.
         DicomListener Listener = new DicomListener(new IPEndPoint(ipa, Port), this, AcceptTls);
         Logger.LogFormattedInt(null, Phase.First, LogLevel.L_DETAILED, "Successful listen request - Port {0:D}", Port);
         // Dictionary.Add throws ArgumentException when the same address and port are already
         // registered.
         listeners.Add(ListenerKey(Port, ipa), Listener);
      }
      private void ListenWithDefaults(int Port, string Address)
      {
         Listen(Port, Address, DicomGlobal.DefaultIpAddressFamily, null);
      }
      public void Unlisten(int Port)
      {
         Unlisten(Port, "");
      }
      /// <summary>
      /// The default address family is always used here, so the key matches only a listener created
      /// with that family and the same address.
      /// </summary>
      public void Unlisten(int Port, string Address)
      {
            IPAddress ipa = null;
            string key;
            DicomListener lsn;
            ipa = ImageUtilities.AnyAddress(DicomGlobal.DefaultIpAddressFamily);
            if (Address != "" && ipa == IPAddress.Any)
            {
                // The address is chosen the same way Listen chooses it, so the key matches.
                IPAddress[] addrs = Dns.GetHostAddresses(Address);
                for (int i = 0; i < addrs.Length; i++)
                {
                    if (addrs[i].AddressFamily == DicomGlobal.DefaultIpAddressFamily)
                    {
                        ipa = addrs[i];
                        break;
                    }
                }
            }
            // The key is built exactly as in Listen, so it finds the listener registered by the
            // matching Listen call.
            key = ListenerKey(Port, ipa);
            Logger.LogFormattedInt(null, Phase.First, LogLevel.L_DETAILED, "Stopping listening on Port {0:D}", Port);
            lock (listeners)
            {
                // The dictionary indexer throws KeyNotFoundException when nothing is registered
                // under the key.
                lsn = listeners[key];
                if (lsn != null)
                {
                    // The listener is asked to stop before its entry is removed, and both happen
                    // under the lock.
                    lsn.RequestStop();
                    listeners.Remove(key);
                }
            }
        }
      /// <summary>
      /// This takes a socket and stream that user code has already accepted, and runs the
      /// association for them on a new thread.
      /// </summary>
      public void Accept(Socket Socket, Stream Stream)
      {
         Logger.LogDirection(null, Phase.First, LogLevel.L_DETAILED, "New TCP Connection accepted from user code");
         // The callback returns the stream it is given unchanged, so the connection uses the
         // caller's stream as supplied.
         IncomingAssociation helper = new IncomingAssociation(new SocketWrapper(Socket, Stream), this, delegate(Stream stream, string host, int timeout)
         {
            return stream;
         });
         // The thread starts at GetSupportedAbstractSyntaxes. The thread is also stored on the
         // helper so AbortAssociations can abort it later.
         Thread thread = new Thread(helper.GetSupportedAbstractSyntaxes);
         helper.WorkerThread = thread;
         ImageUtilities.ConfigureThread(thread, "Incoming Association Thread");
         thread.Start();
      }
      /// <summary>
      /// This handles one received command. It records the message on the association, works out
      /// the operation and the SOP class, raises the matching event and sends the args back through
      /// SendOperationResult. Any exception thrown while handling the command becomes an error
      /// response.
      /// </summary>
      internal void ProcessCommand(DicomAssociation Instance, CommandDescriptor ActualDataSet)
      {
         string SOPClassUID = null;
         ushort status = 0;
         OperationBaseArgs args = null;
         QueryRoot root = QueryRoot.None;
         QueryLevel level = default(QueryLevel);
         RetrieveType retrieveType = RetrieveType.Full;
         List<string> PatientRootOperationSOPClasses, StudyRootOperationSOPClasses, PatientStudyOperationSOPClasses, CompositeOperationSOPClasses;
         string qril;
         DicomDataSet command = ActualDataSet.DataSet;
         // The command field is read as its first UInt16 and cast straight to DicomOperation.
         DicomOperation action = (DicomOperation)command.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
         // Failure state and the incoming message are reset for each command, so nothing carries
         // over from the previous one.
         Instance.HasFailed = false;
         Instance.IncomingMessage = ActualDataSet;
         // The parent data set becomes the request only when the command says a data set is
         // present; otherwise the request is cleared to null.
         if (command.DataSetPresent)
         {
            Instance.SetRequest(command.ParentDataSet);
         }
         else
         {
            Instance.SetRequest(null);
         }
         Instance.MessageId = command.GetAttributeByKeyword(Keyword.MessageID).GetFirstUInt16();
         Logger.LogFormattedString(Instance.Connection, Phase.First, LogLevel.L_DETAILED, "Command = {0:X}", action.ToString());
         SOPClassUID = command.GetAttributeByKeyword(Keyword.AffectedSOPClassUID).String;
         // When the affected SOP class UID is empty, the requested SOP class UID is used, which
         // covers commands that carry either attribute.
         if (SOPClassUID == "")
         {
            SOPClassUID = command.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;
         }
         Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_DETAILED, "SOP Class = " + SOPClassUID);
         // Every operation starts from the server's configured default status.
         status = this.defaultStatus;
         // A C-CANCEL only sets the cancel flag and returns without raising an event or sending a
         // response.
         if (action == DicomOperation.C_CANCEL)
         {
            Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_DETAILED, "Initial C-CANCEL received");
            Instance.CancelPending = true;
            return;
         }
         args = null;
         // Any other command clears the cancel flag, so a cancel applies only until the next
         // command is processed.
         Instance.CancelPending = false;
         try
         {
            switch (action)
            {
               case DicomOperation.C_STORE:
                  // The move-originator message ID is read even when the attribute is absent and
                  // passed to the association before the store event is raised.
                  ushort msgID = command.GetAttributeByKeyword(Keyword.MoveOriginatorMessageID).GetFirstUInt16();
                  Instance.SetMoveOriginator(msgID);
                  Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_DETAILED, "Store request received");
                  args = OnInstanceReceived(Instance, ActualDataSet, status);
                  break;
               case DicomOperation.C_FIND:
               case DicomOperation.C_GET:
               case DicomOperation.C_MOVE:
                  // Query, get and move all need the query license, and a failed check goes to the
                  // catch below.
                  LicenseGuard.RequireQuerySCPLicense();
                  root = QueryRoot.None;
                  level = QueryLevel.NONE;
                  retrieveType = RetrieveType.Full;
                  PatientRootOperationSOPClasses = new List<string>(){DicomUIDs.SOPClasses.PatientRootQR_FIND.Value,
                                        DicomUIDs.SOPClasses.PatientRootQR_GET.Value,
                                        DicomUIDs.SOPClasses.PatientRootQR_MOVE.Value};
                  StudyRootOperationSOPClasses = new List<string>(){DicomUIDs.SOPClasses.StudyRootQR_FIND.Value,
                                        DicomUIDs.SOPClasses.StudyRootQR_GET.Value,
                                        DicomUIDs.SOPClasses.StudyRootQR_MOVE.Value};
                  PatientStudyOperationSOPClasses = new List<string>(){DicomUIDs.SOPClasses.PatientStudyOnlyQR_FIND.Value,
                                        DicomUIDs.SOPClasses.PatientStudyOnlyQR_GET.Value,
                                        DicomUIDs.SOPClasses.PatientStudyOnlyQR_MOVE.Value};
                  CompositeOperationSOPClasses = new List<string>(){DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_GET.Value,
                                        DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE.Value};
                  // Worklist SOP classes set the root directly and skip reading the query level,
                  // so level stays NONE for them.
                  if (SOPClassUID == DicomUIDs.SOPClasses.ModalityWorklistQRFIND)
                  {
                     root = QueryRoot.ModalityWorklist;
                  }
                  else if (SOPClassUID == DicomUIDs.SOPClasses.GeneralPurposeWorklistQRFIND)
                  {
                     root = QueryRoot.GeneralPurposeWorklist;
                  }
                  else
                  {
                     // Each list holds the FIND, GET and MOVE UIDs of one root, so a root is found
                     // whatever the operation. An unknown UID leaves root as None, and the request
                     // is still passed on.
                     if (PatientRootOperationSOPClasses.Contains(SOPClassUID))
                     {
                        root = QueryRoot.Patient;
                     }
                     else if (StudyRootOperationSOPClasses.Contains(SOPClassUID))
                     {
                        root = QueryRoot.Study;
                     }
                     else if (PatientStudyOperationSOPClasses.Contains(SOPClassUID))
                     {
                        root = QueryRoot.PatientStudyOnly;
                     }
                     else if (CompositeOperationSOPClasses.Contains(SOPClassUID))
                     {
                        root = QueryRoot.CompositeInstance;
                     }
                     else if (SOPClassUID.Equals(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET.Value))
                     {
                        root = QueryRoot.CompositeInstance;
                        retrieveType = RetrieveType.NoBulkData;
                     }
                     try
                     {
                        // Level parsing errors are swallowed, so a malformed level leaves NONE
                        // instead of failing the request.
                        if (command.ParentDataSet[Keyword.QueryRetrieveLevel].Exists)
                        {
                           qril = command.ParentDataSet[Keyword.QueryRetrieveLevel].String;
                           // Level text of four characters or fewer is skipped. Longer text must
                           // match a QueryLevel name exactly, because Enum.Parse is case-sensitive
                           // here.
                           if (qril.Length > 4)
                           {
                              level = (QueryLevel)Enum.Parse(typeof(QueryLevel), qril);
                           }
                        }
                     }
                     catch
                     {
                     }
                  }
                  Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_DETAILED, "Q/R request received");
                  args = ReceiveQueryRequest(Instance, root, level, action, retrieveType, ActualDataSet, ref status);
                  break;
               case DicomOperation.C_ECHO:
                  Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_LOG, "Verification request Received");
                  args = OnVerifyReceived(Instance, ActualDataSet, status);
                  break;
               case DicomOperation.N_EVENT_REPORT:
                  Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_LOG, "N-Event-Report received");
                  // For N-EVENT-REPORT, the connection builds the args; no server event is raised
                  // from this point.
                  args = Instance.Connection.CreateEventArgs(ActualDataSet, Instance, true, this);
                  break;
               case DicomOperation.N_ACTION:
               case DicomOperation.N_CREATE:
               case DicomOperation.N_DELETE:
               case DicomOperation.N_GET:
               case DicomOperation.N_SET:
                  // Normalised operations need their own license. The SOP class UID is stored on
                  // the association as a DicomUid before the event is raised.
                  LicenseGuard.RequireNormalisedSCPLicense();
                  Instance.MetaSopClassUid = DicomUid.FromString(SOPClassUID);
                  Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_LOG, "Normalised request received");
                  args = OnNormalisedReceived(Instance, action, ActualDataSet, status);
                  break;
               default:
                  // Any other operation gets plain args with the default status and raises no
                  // event.
                  args = new OperationBaseArgs(Instance, action, ActualDataSet, status);
                  break;
            }
            // The args chosen above, with any status a handler set, are what SendOperationResult
            // turns into the reply.
            Instance.SendOperationResult(args);
         }
         catch (Exception e)
         {
            Logger.LogDirection(Instance.Connection, Phase.First, LogLevel.L_ERROR, "Uncaught Error from User Code in event: " + e.Message);
            // The fixed status 0xCFFF replaces whatever status the args held.
            ushort Status = 0xCFFF;
            // The response echoes the request's identifiers from BuildResponse and adds the data
            // set type, the status and the exception message as the error comment.
            DicomDataSet ds = BuildResponse(command);
            ds.Add(Keyword.CommandDataSetType, 0x0101);
            ds.Add(Keyword.Status, Status);
            ds.AddText(Keyword.ErrorComment, e.Message);
            // Only DicomException carries a code, which is added as ErrorID after a cast to
            // ushort.
            if (e is DicomException)
            {
               ds.Add(Keyword.ErrorID, (ushort)((DicomException)e).Code);
            }
            // The response is given to the connection only while it is active; otherwise the
            // incoming descriptor is marked active instead.
            if (Instance.Connection.IsActive())
            {
               Instance.Connection.ReadElement(ds, Phase.Second);
            }
            else
            {
               ActualDataSet.IsActive = true;
            }
            // Handlers of InfoMessage are told with initiator ID 1 and the exception message.
            RaiseInfoMessage(1, e.Message, Instance);
         }
      }

      /// <summary>
      /// This builds a response command from a request. For example, a command field of 0x0001
      /// becomes 0x8001, and MessageID is copied into MessageIDBeingRespondedTo.
      /// </summary>
      internal static DicomDataSet BuildResponse(DicomDataSet Raw)
      {
         DicomDataSet ds = new DicomDataSet(ValidationTypes.None);
         ushort action = Raw.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
         DicomAttribute attribute1 = Raw.GetAttributeByKeyword(Keyword.AffectedSOPClassUID);
         string SOPClassUID;
         // The affected SOP class is preferred when it has a value; otherwise the requested one is
         // copied, which may be empty.
         if (attribute1.ExistsWithValue)
            SOPClassUID = attribute1.String;
         else
            SOPClassUID = Raw.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;
         ds.AddText(Keyword.AffectedSOPClassUID, SOPClassUID);
         ds.Add(Keyword.CommandField, (UInt16)(action + 0x8000));
         ds.Add(Keyword.MessageIDBeingRespondedTo, Raw.GetAttributeByKeyword(Keyword.MessageID).GetFirstUInt16());
         string SOPInstanceUID = "";
         DicomAttribute attribute2 = Raw.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID);
         DicomAttribute attribute3 = Raw.GetAttributeByKeyword(Keyword.RequestedSOPInstanceUID);
         // The instance UID comes from the affected UID, then the requested UID, and is left out
         // when neither has a value.
         if (attribute2.ExistsWithValue)
            SOPInstanceUID = attribute2.String;
         else if (attribute3.ExistsWithValue)
            SOPInstanceUID = attribute3.String;
         if (SOPInstanceUID != "")
            ds.AddText(Keyword.AffectedSOPInstanceUID, SOPInstanceUID);
         // Only N-ACTION responses carry the ActionTypeID copied from the request.
         if (action == (ushort)DicomOperation.N_ACTION)
         {
            ds.Add(Keyword.ActionTypeID, Raw.GetAttributeByKeyword(Keyword.ActionTypeID).GetFirstUInt16());
         }
         return ds;
      }

      private OperationBaseArgs OnVerifyReceived(DicomAssociation Instance, CommandDescriptor DataSet, ushort Status)
      {
         VerifyReceivedArgs args = new VerifyReceivedArgs(Instance, DataSet, Status);
         // The handler is copied to a local first, so an unsubscribe between the null check and
         // the call cannot leave a null delegate to invoke.
         VerifyReceivedHandler h = VerifyReceived;
         if (h != null)
            h(this, args);
         return args;
      }
      /// <summary>
      /// The args are returned so the caller can read whatever handlers changed on them.
      /// </summary>
      internal ReceivingPixelDataArgs RaiseReceivingPixelData(DicomAssociation Instance, DicomDataSet Raw)
      {
         ReceivingPixelDataArgs args = new ReceivingPixelDataArgs(Instance, Raw);
         ReceivingPixelDataHandler h = ReceivingPixelData;
         if (h != null)
            h(this, args);
         return args;
      }
      private OperationBaseArgs OnInstanceReceived(DicomAssociation Instance, CommandDescriptor DataSet, ushort Status)
      {
         InstanceReceivedArgs args = new InstanceReceivedArgs(Instance, DataSet, Status);
         InstanceReceivedHandler h = InstanceReceived;
         if (h != null)
            h(this, args);
         return args;
      }
      /// <summary>
      /// This raises QueryReceived and copies the status the handler left on the args into the
      /// by-ref Status.
      /// </summary>
      private OperationBaseArgs ReceiveQueryRequest(DicomAssociation Instance, QueryRoot Root, QueryLevel level, DicomOperation Operation, RetrieveType RetrieveType, CommandDescriptor DataSet, ref ushort Status)
      {
         QueryReceivedArgs args = new QueryReceivedArgs(Instance, Root, level, Operation, RetrieveType, DataSet, Status);
         // With no subscriber, the args are returned untouched and the status is unchanged.
         if (QueryReceived != null)
         {
            // The requesting association is linked to the args before the handler runs, so the
            // handler can reach the query from the association.
            args.RequestAssociation.RequestingQuery = args;
            if (Operation == DicomOperation.C_MOVE)
            {
               // A C-MOVE gets a fresh association for sending the instances, linked back to the
               // same query.
               args.InstanceAssociation = new DicomAssociation();
               args.InstanceAssociation.RequestingQuery = args;
            }
            QueryReceived(this, args);
            Status = (ushort)args.Status;
            // A C-MOVE association the handler left open is closed here, after the handler
            // returns.
            if (Operation == DicomOperation.C_MOVE && args.InstanceAssociation.isOpen)
            {
               args.InstanceAssociation.Close();
            }
         }
         return args;
      }

         private OperationBaseArgs OnNormalisedReceived(DicomAssociation Instance, DicomOperation command, CommandDescriptor DataSet, ushort Status)
      {
         // The operation, the data set and the starting status are passed to the args for the
         // handler.
         NormalisedReceivedArgs args = new NormalisedReceivedArgs(Instance, Status, command, DataSet);
         NormalisedReceivedHandler h = NormalisedReceived;
         if (h != null)
         {
            h(this, args);
         }
         return args;
      }
      internal void RaiseNEventReport(N_Event_ReportArgs e)
      {
         N_Event_ReportHandler h = N_Event_Report;
         if (h != null)
            h(this, e);
      }
      /// <summary>
      /// The args are returned so the caller can read the handler's decision on the association
      /// request.
      /// </summary>
      internal AssociationRequestArgs RaiseAssociationRequest(DicomAssociation Instance)
      {
         AssociationRequestArgs args = new AssociationRequestArgs(Instance);
         AssociationRequestHandler h = AssociationRequest;
         if (h != null)
            h(this, args);
         return args;
      }
      internal void RaiseAssociationClosed(DicomAssociation Instance)
      {
         AssociationClosedArgs ac = new AssociationClosedArgs(Instance);
         AssociationClosedHandler h = AssociationClosed;
         if (h != null)
            h(this, ac);
      }

         /// <summary>
         /// Exceptions from InfoMessage handlers are logged and not rethrown, so reporting a
         /// message cannot interrupt the caller.
         /// </summary>
         internal void RaiseInfoMessage(int initiatorID, string message, DicomAssociation instance)
      {
         try
         {
               if (InfoMessage != null)
                 {
                      InfoMessageArgs e = new InfoMessageArgs(initiatorID, message, instance);
                      InfoMessage(this, e);
                 }
         }
         catch (Exception exception)
         {
            Logger.LogMessage(null, LogLevel.L_ERROR, "Error in OnInfoMessage Event - " + exception.Message);
         }
      }

         /// <summary>
         /// Exceptions thrown by ErrorReceived handlers are caught and logged, so an error report
         /// cannot raise a second error in the caller.
         /// </summary>
         internal void RaiseErrorReceived(Exception e, DicomAssociation Instance)
      {
         try
         {
               if (ErrorReceived != null)
                {
                        ErrorReceivedArgs args = new ErrorReceivedArgs(e, Instance);
                        ErrorReceived(this, args);
                }
         }
         catch (Exception exception)
         {
            Logger.LogMessage(null, LogLevel.L_ERROR, "Error in OnErrorReceived Event - " + exception.Message);
         }
      }
    }
}
