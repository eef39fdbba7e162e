using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using WelroVo.Enums;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
    /// DICOM Network Server
    /// </summary>
	public class DicomServer: IDisposable
	{
        internal const int Unit = 1;

        internal List<AssociationBase> associations = new List<AssociationBase>();
        private readonly Dictionary<String, AssociationListener> m_Sockets = new Dictionary<string, AssociationListener>();
        /// <summary>
        /// Status used for any operation whose handler leaves it unchanged. 0xC000 is in the DICOM
        /// failure range.
        /// </summary>
        internal ushort defaultStatus = 0xC000;
        internal Type associationType = typeof (DicomAssociation);

		private bool b_AllowExtendedNegotiation;
		private object m_Tag;

        /// <summary>
        /// Constructor
        /// </summary>
		public DicomServer()
		{
			AllowExtendedNegotiation = false;
		}
		/// <summary>
		/// Gets or sets flag to allow Extended Negotiation. Default is false
		/// </summary>
		public bool AllowExtendedNegotiation 
		{
			get { return b_AllowExtendedNegotiation;}
			set { b_AllowExtendedNegotiation = value; }
		}
		/// <summary>
		/// Gets or sets a field whose value is available to the receiver of events .
		/// </summary>
		/// <value>User defined, supplied value</value>
		public object Tag 
		{
			get { return m_Tag;}
			set { m_Tag = value; }
		}
		/// <summary>
		/// Gets number of active incoming network sessions
		/// </summary>
		/// <value>number of active associations</value>
		public int AssociationCount 
		{
			get { return  associations.Count; }
		}
		/// <summary>
		/// Gets or sets the status of a received SCU operation if not specifically handled in the event
		/// </summary>
		public int DefaultStatus 
		{
			get { return defaultStatus; }
			// The value is cast to ushort, so only the low 16 bits are kept, e.g. 0x1C000 is
			// stored as 0xC000.
			set { defaultStatus = (ushort)value; }
		}
		/// <summary>
		/// Gets or sets a type used to create new DicomAssociations (or derived classes).  
		/// </summary>
		/// <remarks>This only provides a default impementation for new associations. Use the events provided to 
		/// override this to instantiate a subclassed DicomAssociation).</remarks>
		/// <exception cref="DicomException">value is not DicomAssociation or derived class type</exception>
		/// <example><code>
		/// server.NewAssociationType = typeof(MyAssociation); // where MyAssociation is a subclass of DicomAssociation)</code>
		/// </example>
		public Type NewAssociationType 
		{
			get { return associationType; }
			set 
			{
				// IsSubclassOf is false for the type itself, so typeof(DicomAssociation) is
				// rejected here although it is the default value. A null value throws
				// NullReferenceException.
				if (!value.IsSubclassOf(typeof (DicomAssociation)))
					throw new DicomException(DicomExceptionCode.NotSubclassType);
				associationType = value;
			}
		}

        #region IDisposeable Members
        /// <summary>
        /// Dispose Method. Stops listening and aborts all existing associations
        /// </summary>
		public virtual void Dispose()
		{
			// Listening stops before associations are aborted, so no new association can arrive
			// during the abort.
			Shutdown();
		}
		#endregion

        internal void Shutdown()
        {
              UnlistenAll();
              AbortAssociations();
        }



        /// <summary>
        /// Stops all listening
        /// </summary>
        public void UnlistenAll()
        {
            lock (m_Sockets)
            {
                // Each listener is signalled before the map is cleared, so no listener is dropped
                // while still accepting connections.
                foreach (AssociationListener cl in m_Sockets.Values)
                    cl.SignalStop();
                m_Sockets.Clear();
            }
        }
        /// <summary>
        /// Aborts all existing associations
        /// </summary>
		public void AbortAssociations()
		{
			lock (associations)
			{
				foreach (IncomingAssociation da in associations)
				{
					// Each association is aborted in its own try, so one that fails to report or
					// abort does not stop the rest from being aborted.
					try
                    {
						da.ReportFailure(0, 0);
                        da.WorkerThread.Abort();
					}
					catch
					{}
                }
			}
		}


        /// <summary>
        /// Event raised when a N-Event-Report is received
        /// </summary>
        public event N_Event_ReportHandler N_Event_Report;
		/// <summary>
		/// Event raised when a Verification (ping) is received.
		/// </summary>
		public event VerifyReceivedHandler VerifyReceived;
		/// <summary>
		/// Event raised when a SCU Network error is detected
		/// </summary>
		public event ErrorReceivedHandler ErrorReceived;
		/// <summary>
		/// Event raised when an instance is received from a remote SCU, using an Association request using a Storage presentation context
		/// </summary>
		public event InstanceReceivedHandler InstanceReceived;
        /// <summary>
        /// Event raised when an SCU attempts to negotiate an Association with this server.
        /// </summary>
        public event AssociationRequestHandler AssociationRequest;
        /// <summary>
        /// Event raised when an SCU disconnects from this server.
        /// </summary>
        public event AssociationClosedHandler AssociationClosed;
        /// <summary>
        /// Event raised when an SCU requests a Query or a WorkList Retrieve.
        /// </summary>
        public event QueryReceivedHandler QueryReceived;
        /// <summary>
        /// Event raised when an Action, Get, Create, Delete or Set message is received from an SCU.
        /// </summary>
        public event NormalisedReceivedHandler NormalisedReceived;
		/// <summary>
		/// Event raised when informational messages occur.
		/// </summary>
		public event InfoMessageHandler InfoMessage;
		/// <summary>
		/// Event raised when pixel data is about to be received.
		/// </summary>
		public event ReceivingPixelDataHandler ReceivingPixelData;

        private string CreateDictionaryKey(int Port, IPAddress Address)
		{
            return Address + ":" + Port;
		}
        /// <summary>
        /// Start listening on  the specified port using local IP ADDR_ANY
        /// </summary>
        /// <param name="Port">specify the port to use</param>
		public void Listen(Int32 Port)
		{
            Listen(Port, "");
		}
		/// <summary>
		/// Start listening on the specified port
		/// </summary>
		/// <param name="Port">specify the port to use</param>
		/// <param name="AcceptTls">Callback or method to invoke to accept TLS connections</param>
		public void Listen(int Port, TlsAcceptor AcceptTls)
		{
            Listen(Port, "", DicomGlobal.DefaultIpAddressFamily, AcceptTls);
		}
		/// <summary>
		/// Start listening on  the specified port using local IP ADDR_ANY
		/// </summary>
        /// <param name="Port">specify the port to use</param>
        /// <param name="IpAddressFamily">select Ipv4 or Ipv6</param>
		/// <param name="AcceptTls">Callback or method to invoke to accept TLS connections</param>
		public void Listen(int Port, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls)
        {
            Listen(Port, "", IpAddressFamily, AcceptTls);
        }
		/// <summary>
		/// Start listening on the specified port
		/// </summary>
		/// <param name="Port">specify the port to use</param>
		/// <param name="Address">specify the address ex "127.0.0.1" or "" for IP ADDR_ANY</param>
		public void Listen(int Port, string Address)
		{
            ListenWithDefaults(Port, Address);
		}
		/// <summary>
        /// Start listening on the specified port
        /// </summary>
        /// <param name="Port">specify the port to use</param>
        /// <param name="Address">specify the address ex "127.0.0.1" or "" for IP ADDR_ANY
        /// or "0:0:0:0:0:0:0:1", "0000:0000:0000:0000:0000:0000:0000:0001" or "::" for IPv6
        /// </param>
        /// <param name="IpAddressFamily">Use IpV6 or Ipv6 as required</param>
        /// <param name="AcceptTls">Callback or method to invoke to accept Tls Connection if required</param>
		public void Listen(int Port, string Address, AddressFamily IpAddressFamily, TlsAcceptor AcceptTls)
		{
            LicenseGuard.EnsureAcceptorLicensed();
            IPAddress IpAddress = BufferAllocator.a(IpAddressFamily);

            // A host name is resolved only when the family gives Any. The first address of the
            // requested family wins. If none matches, the listener stays on Any.
            if (Address != "" && IpAddress == System.Net.IPAddress.Any)
            {
                foreach (IPAddress candidate in Dns.GetHostAddresses(Address))
                {
                    if (candidate.AddressFamily == IpAddressFamily)
                    {
                        IpAddress = candidate;
                        break;
                    }
                }
            }

            AssociationListener cl = new AssociationListener(new IPEndPoint(IpAddress, Port), this, AcceptTls);
            LogWriter.LogFormat(null, Alignment2.Left, LogLevel.L_DETAILED, "Successful listen request - Port {0:D}", Port);
            // Keys must be unique. Dictionary.Add throws ArgumentException when the same address
            // and port are listened on twice.
            m_Sockets.Add(CreateDictionaryKey(Port, IpAddress), cl);

		}

        private void ListenWithDefaults(int Port, string Address)
        {
            Listen(Port, Address, DicomGlobal.DefaultIpAddressFamily, null);
        }


		/// <summary>
        /// Stops listening on the specified port.
        /// </summary>
        /// <param name="Port"> Stop listening on the specified port</param>
		public void Unlisten(int Port)
		{
            Unlisten(Port, "");
		}
		/// <summary>
		/// Stops listening on the specified port.
		/// </summary>
		/// <param name="Port">Stop listening on the specified port</param>
        /// <param name="Address">Stop listening this address - "" implies IPAddr.Any</param>
		public void Unlisten(int Port, string Address)
		{
			IPAddress IpAddress;

			if (Address == "")
				IpAddress = System.Net.IPAddress.Any;
			else
			{
				IPAddress[] candidates = Dns.GetHostAddresses(Address);
				IpAddress = candidates[0];
				lock (m_Sockets)
				{
					foreach (IPAddress candidate in candidates)
					{
						if (m_Sockets.ContainsKey(CreateDictionaryKey(Port, candidate)))
						{
							IpAddress = candidate;
							break;
						}
					}
				}
			}

            string key = CreateDictionaryKey(Port, IpAddress);
        	LogWriter.LogFormat(null, Alignment2.Left, LogLevel.L_DETAILED, "Stopping listening on Port {0:D}", Port);

            AssociationListener S;
            lock (m_Sockets)
            {
                // The indexer throws KeyNotFoundException when nothing is listening on this
                // address and port.
                S = m_Sockets[key];
                if (S != null)
                {
                    S.SignalStop();
                    m_Sockets.Remove(key);
                }
            }
		}
		/// <summary>
		///  Accepts an incoming association on a connection established by user code
		/// </summary>
        /// <param name="Socket">Socket of an incoming Association</param>
		/// <param name="Stream">Stream for an incoming association on stream based transport e.g. NamedPipeStream</param>
		public void Accept(Socket Socket, Stream Stream) 
		{
			LogWriter.LogDirection(null, Alignment2.Left, LogLevel.L_DETAILED, "New TCP Connection accepted from user code");

			IncomingAssociation iap = new IncomingAssociation(new SocketStream(Socket, Stream),
                this, (stream, host, port) => stream);
            Thread iapThread = new Thread(new ThreadStart(iap.GetAbstractSyntaxes));
            // WorkerThread is assigned before the thread starts, so AbortAssociations can always
            // find a thread to abort.
            iap.WorkerThread = iapThread;
            BufferAllocator.a(iapThread, "Incoming Association Thread");
            iapThread.Start();
        }

        internal void DispatchCommand(DicomAssociation association, DicomCommand request)
        {
			string sopClass;
			ushort status;
            OperationBaseArgs ev;

			DicomDataSet command = request.DataSet;
            DicomOperation message = (DicomOperation)command.GetAttribute(Keyword.CommandField).FirstUInt16();
			// These per-request fields are reset before any handler runs, so nothing from the
			// previous message on this association leaks into this one.
			association.HasPendingFailure = false;
			association.IncomingMessage = request;

			if (command.DataSetPresent)
				association.AssignRequest(command.Parent);
			else 
				association.AssignRequest(null);

			association.MessageId = command.GetAttribute(Keyword.MessageID).FirstUInt16();
			LogWriter.LogFormatText(association.Connection, Alignment2.Left, LogLevel.L_DETAILED, "Command = {0:X}", message.ToString());
			sopClass = command.GetAttribute(Keyword.AffectedSOPClassUID).String;
			// N-services carry Requested rather than Affected SOP Class UID, so the Requested one
			// is used when the Affected one is empty.
			if (sopClass == "")
				sopClass = command.GetAttribute(Keyword.RequestedSOPClassUID).String;

			LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_DETAILED, 
                "SOP Class = " + sopClass);
			status = defaultStatus;

			// C-CANCEL gets no response of its own. It only raises the flag for the operation
			// already running, and returns before the flag is cleared below.
			if (message == DicomOperation.C_CANCEL)
			{
				LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_DETAILED, "Initial C-CANCEL received");
				association.CancelRequested = true;
				return;
			}

			ev = null;
			// Every message other than C-CANCEL clears the cancel flag, so a cancel aimed at an
			// earlier operation does not carry over to this one.
			association.CancelRequested = false;

			try
			{
				switch (message)
				{
                    case (DicomOperation.C_STORE):
						ushort originatorID = command.GetAttribute(Keyword.MoveOriginatorMessageID).FirstUInt16();
						association.SetMoveOriginator(originatorID);
                        LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_DETAILED, "Store request received");
						ev = RaiseInstanceReceived(association, request, status);
						break;

					case (DicomOperation.C_MOVE): 
					case (DicomOperation.C_GET):
					case (DicomOperation.C_FIND):
						LicenseGuard.EnsureQuerySCPLicensed();
						QueryRoot root = QueryRoot.None;
						QueryLevel level = QueryLevel.NONE;
						RetrieveType retrieveType = RetrieveType.Full;
						List<string> patientRoot = new List<string>() { DicomUIDs.SOPClasses.PatientRootQR_FIND.Value, DicomUIDs.SOPClasses.PatientRootQR_GET.Value, DicomUIDs.SOPClasses.PatientRootQR_MOVE.Value };
						List<string> studyRoot = new List<string>() { DicomUIDs.SOPClasses.StudyRootQR_FIND.Value, DicomUIDs.SOPClasses.StudyRootQR_GET.Value, DicomUIDs.SOPClasses.StudyRootQR_MOVE.Value };
						List<string> patientStudyOnly = new List<string>() { DicomUIDs.SOPClasses.PatientStudyOnlyQR_FIND.Value, DicomUIDs.SOPClasses.PatientStudyOnlyQR_GET.Value, DicomUIDs.SOPClasses.PatientStudyOnlyQR_MOVE.Value };
						List<string> compositeRoot = new List<string>() { DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_GET.Value, DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE.Value };

						if (sopClass == (string)DicomUIDs.SOPClasses.ModalityWorklistQRFIND)
							root = QueryRoot.ModalityWorklist;
						else if (sopClass == (string)DicomUIDs.SOPClasses.GeneralPurposeWorklistQRFIND)
							root = QueryRoot.GeneralPurposeWorklist;
						else
						{
							// A SOP class that matches no list leaves root as None, and the
							// request still goes to QueryReceived.
							if (patientRoot.Contains(sopClass))
								root = QueryRoot.Patient;
							else if (studyRoot.Contains(sopClass))
								root = QueryRoot.Study;
							else if (patientStudyOnly.Contains(sopClass))
								root = QueryRoot.PatientStudyOnly;
							else if (compositeRoot.Contains(sopClass))
								root = QueryRoot.CompositeInstance;
							else if (sopClass.Equals(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET.Value))
							{
								root = QueryRoot.CompositeInstance;
								retrieveType = RetrieveType.NoBulkData;
							}

							// The level is read only for non-worklist roots. A missing, short or
							// unparsable level is ignored and leaves it at NONE rather than
							// failing the request.
							try
							{
								if (command.Parent[Keyword.QueryRetrieveLevel].Exists)
								{
									string levelText = command.Parent[Keyword.QueryRetrieveLevel].String;
									// Text of four characters or fewer is never parsed. Enum.Parse
									// is case-sensitive, so other text that matches no QueryLevel
									// name throws and is swallowed here.
									if (levelText.Length > 4)
										level = (QueryLevel)Enum.Parse(typeof(QueryLevel), levelText);
								}
							}
							catch
							{
							}
						}

                        LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_DETAILED, "Q/R request received");
						ev = RaiseQueryReceived(association, root, level, message, retrieveType, request, ref status);
						break;

					case DicomOperation.C_ECHO :
                        LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_LOG, "Verification request Received");
						ev = RaiseVerifyReceived(association, request, status);
						break;

					case (DicomOperation.N_EVENT_REPORT):
                        LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_LOG, "N-Event-Report received");
						ev = association.Connection.CreateReportArgs(request, association, true, this);
						break;

					case (DicomOperation.N_GET):
					case (DicomOperation.N_SET):
					case (DicomOperation.N_ACTION):
					case (DicomOperation.N_CREATE):
					case (DicomOperation.N_DELETE):
                        LicenseGuard.EnsureNormalisedSCPLicensed();
                        association.MetaSopClassUid = AeTitle.b(sopClass);
                        LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_LOG, "Normalised request received");
						ev = RaiseNormalisedReceived(association, message, request, status);
						break;

					default :
						ev = new OperationBaseArgs(association, message, request, status);
						break;
				}
				// The response is built from the event args after the handler returns, so any
				// status or data the handler set is what gets sent.
				association.RespondWith(ev);
			}
			catch (Exception e)
			{
                LogWriter.LogDirection(association.Connection, Alignment2.Left, LogLevel.L_ERROR, "Uncaught Error from User Code in event: " + e.Message);

                // 0xCFFF is sent whatever the handler's status was, because the handler threw
                // before it could set a status.
                ushort failureStatus = 0xCFFF;
                DicomDataSet current = BuildResponse(command);
				// 0x101 marks the failure response as having no data set after it, so the peer
				// does not wait for one.
				current.Add(Keyword.CommandDataSetType, 0x101);
				current.Add(Keyword.Status, failureStatus);
				current.AddString(Keyword.ErrorComment, e.Message);
				if (e is DicomException)
					current.Add(Keyword.ErrorID, (ushort)(e as DicomException).Code);
            
				// The failure response can only be written while the connection is up. Otherwise
				// the request is only marked as set, so no response is attempted on a dead link.
				if (association.Connection.IsOperational())
					association.Connection.ReadElement(current, Alignment2.Center);
				else
					request.IsSet = true;

				// The handler exception is reported through InfoMessage after the response is
				// handled. RaiseInfoMessage swallows its own handler errors, so this catch block
				// cannot throw again from there.
				RaiseInfoMessage(1, e.Message, association);
			}
		}

        internal static DicomDataSet BuildResponse(DicomDataSet A_0)
        {
            DicomDataSet command = new DicomDataSet(ValidationTypes.None);

            ushort operationID = A_0.GetAttribute(Keyword.CommandField).FirstUInt16();
            DicomAttribute sopClass = A_0.GetAttribute(Keyword.AffectedSOPClassUID);
            string sopClassStr;
            if (sopClass.ExistsWithValue)
                sopClassStr = sopClass.String;
            else
                sopClassStr = A_0.GetAttribute(Keyword.RequestedSOPClassUID).String;

            command.AddString(Keyword.AffectedSOPClassUID, sopClassStr);
            // The response command field is the request's with the high bit set, e.g. a C-ECHO
            // request 0x0030 becomes 0x8030, so the peer can pair it with its request.
            command.Add(Keyword.CommandField, (ushort)(operationID + 0x8000));
			command.Add(Keyword.MessageIDBeingRespondedTo, A_0.GetAttribute(Keyword.MessageID).FirstUInt16());

            string instance = "";
            DicomAttribute d = A_0.GetAttribute(Keyword.AffectedSOPInstanceUID);
            DicomAttribute r = A_0.GetAttribute(Keyword.RequestedSOPInstanceUID);
            if (d.ExistsWithValue)
                instance = d.String;
            else if (r.ExistsWithValue)
                instance = r.String;

            // The Affected SOP Instance UID is added only when the request carried one, either
            // Affected or Requested.
            if (instance != "")
                command.AddString(Keyword.AffectedSOPInstanceUID, instance);

            // For N-ACTION the Action Type ID is copied into the response, because the response
            // must echo it.
            if (operationID == (ushort)DicomOperation.N_ACTION)
                command.Add(Keyword.ActionTypeID, A_0.GetAttribute(Keyword.ActionTypeID).FirstUInt16());

			return command;
		}

        private OperationBaseArgs RaiseVerifyReceived (DicomAssociation A_0, DicomCommand A_1, ushort A_2)
		{
			VerifyReceivedArgs verEv = new VerifyReceivedArgs(A_0, A_1, A_2);
			// The delegate is copied to a local so that a subscriber removed on another thread
			// between the null test and the call cannot cause a null call.
			VerifyReceivedHandler handler = VerifyReceived;
			if (handler != null)
				handler(this, verEv); 
			return verEv;
		}

		internal ReceivingPixelDataArgs RaiseReceivingPixelData(DicomAssociation A_0, DicomDataSet A_1)
		{
			ReceivingPixelDataArgs rpdEv = new ReceivingPixelDataArgs(A_0, A_1);
			ReceivingPixelDataHandler handler = ReceivingPixelData;
			if (handler != null)
				handler(this, rpdEv); 
			return rpdEv;
        }

        private OperationBaseArgs RaiseInstanceReceived (DicomAssociation A_0, DicomCommand A_1, ushort A_2)
		{
			InstanceReceivedArgs verEv = new InstanceReceivedArgs(A_0, A_1, A_2);
			InstanceReceivedHandler handler = InstanceReceived;
			if (handler != null)
				handler(this, verEv); 
			return verEv;
		}

		private OperationBaseArgs RaiseQueryReceived (
			DicomAssociation A_0, 
			QueryRoot A_1, 
			QueryLevel A_2,
			DicomOperation A_3,
			RetrieveType A_4,
			DicomCommand A_5,
			ref ushort A_6)
		{
			QueryReceivedArgs verEv = new QueryReceivedArgs(A_0, A_1, A_2, A_3, A_4, A_5, A_6);

			// With no QueryReceived subscriber, the args are returned without being linked to the
			// association and without a C-MOVE sub-association, and the status keeps its default.
			if (QueryReceived == null)
				return verEv;

			verEv.RequestAssociation.RequestingQuery = verEv;
			if (A_3 == DicomOperation.C_MOVE)
			{
				// For C-MOVE the handler gets a fresh association for sending instances onward. It
				// is closed after the handler returns if the handler left it open.
				verEv.InstanceAssociation = new DicomAssociation();
				verEv.InstanceAssociation.RequestingQuery = verEv;
			}

			QueryReceived(this, verEv); 
			// The handler's status is copied back through the ref parameter so the caller sees
			// what the handler chose.
			A_6 = (ushort)verEv.Status;

			if (A_3 != DicomOperation.C_MOVE)
				return verEv;

			if (verEv.InstanceAssociation.isOpen)
				verEv.InstanceAssociation.Close();

			return verEv;	
		}

        private OperationBaseArgs RaiseNormalisedReceived(DicomAssociation A_0, DicomOperation A_1, DicomCommand A_2, ushort A_3)
		{
		    NormalisedReceivedArgs verEv = new NormalisedReceivedArgs(A_0, A_3, A_1, A_2);
			NormalisedReceivedHandler handler = NormalisedReceived;
			if (handler != null)
				handler(this, verEv); 
			return verEv;
		}

		internal void RaiseNEventReport(N_Event_ReportArgs A_0)
		{
			N_Event_ReportHandler handler = N_Event_Report;
			if (handler != null)
				handler(this, A_0);	
		}

        internal AssociationRequestArgs RaiseAssociationRequest(DicomAssociation A_0)
		{
            AssociationRequestArgs verEv = new AssociationRequestArgs(A_0);
			AssociationRequestHandler handler = AssociationRequest;
			if (handler != null)
				handler(this, verEv); 
			return verEv;
		}

		internal void RaiseAssociationClosed(DicomAssociation A_0)
		{
			AssociationClosedArgs verEv = new AssociationClosedArgs(A_0);
			AssociationClosedHandler handler = AssociationClosed;
			if (handler != null)
				handler(this, verEv); 
		}

        internal void RaiseInfoMessage(int A_0, string A_1, DicomAssociation A_2)
		{
            // Exceptions from InfoMessage subscribers are only logged, because this is called from
            // error paths where a second throw would escape.
            try 
			{
				if (InfoMessage != null)
				{
					InfoMessageArgs ev = new InfoMessageArgs(A_0, A_1, A_2);
					InfoMessage(this, ev); 
				}
			} 
			catch (Exception e)
			{ 
				LogWriter.LogMessage(null, LogLevel.L_ERROR, "Error in OnInfoMessage Event - " + e.Message);
			}
		}

        internal void RaiseErrorReceived(Exception A_0, DicomAssociation A_1)
        {
            // As with InfoMessage, a failing ErrorReceived subscriber is logged and never
            // propagated back into the network code.
            try
            {
                if (ErrorReceived != null)
                {
                    ErrorReceivedArgs ev = new ErrorReceivedArgs(A_0, A_1);
                    ErrorReceived(this, ev);
                }
            }
            catch (Exception e)
            {
                LogWriter.LogMessage(null, LogLevel.L_ERROR, "Error in OnErrorReceived Event - " + e.Message);
            }
        }

    }
}
