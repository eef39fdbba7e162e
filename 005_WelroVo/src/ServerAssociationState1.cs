/*
 * Runs the two ends of a DICOM association over TCP, plus the listener that accepts incoming
 * connections. AssociationListener polls its bound socket on a background thread and hands each
 * accepted socket to a new IncomingAssociation, which runs on its own worker thread. That worker
 * reads the peer's association request, lets the server accept or reject it, then dispatches
 * commands until the association ends. OutgoingAssociation goes the other way: it opens or adopts
 * a socket or stream, sends a request built from the presentation contexts and reads the accept or
 * reject reply. Across both directions, Alignment2.Left is passed when handling data from the peer
 * and Alignment2.Center when sending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;

#region IncomingAssociation
internal class IncomingAssociation : AssociationBase
{
    // This internal class manages connection to an incoming PDU stream
    internal DicomServer Server;
    /// <summary>
    /// Set when processing fails or when a command ends the association; the command loop in
    /// ProcessAssociation stops once it is true.
    /// </summary>
    internal bool Faulted;

    /// <summary>
    /// Thread running GetAbstractSyntaxes, assigned by AssociationListener.AcceptConnection just
    /// before the thread starts.
    /// </summary>
    public Thread WorkerThread;

    /// <summary>
    /// Optional TLS upgrade applied to the raw stream before any PDU is read; null leaves the
    /// connection unencrypted.
    /// </summary>
    internal TlsAcceptor TlsHandler;

    // Constructor
    public IncomingAssociation(SocketStream connection, DicomServer server, TlsAcceptor tlsHandler)
    {
        Faulted = false;
        Connection = connection;
        WorkerThread = null;

        // Set up reference to server
        Server = server;
        TlsHandler = tlsHandler;

        // Add to managed list
        List<AssociationBase> list = Server.associations;
        // The server's association list is shared with other worker threads, so it is changed only
        // under its own lock; GetAbstractSyntaxes removes the entry again when the association
        // finishes.
        lock (list)
        { list.Add(this); }
    }

    /// <summary>
    /// Thread entry point that covers the association's whole life: it processes the association,
    /// reports any failure to the server, then always unregisters, closes the connection and
    /// disposes.
    /// </summary>
    public void GetAbstractSyntaxes()
    {
        try
        { ProcessAssociation(); }
        catch (Exception x)
        {
            LogWriter.LogMessage(this, LogLevel.L_ERROR, "Error Location 2: " + x.Message);
            // GetServer can return null, as OutgoingAssociation's version does, so events are
            // raised only when a server exists.
            DicomServer server = GetServer();
            if (server != null)
            {
                server.RaiseInfoMessage(1, x.Message, Association);
                server.RaiseErrorReceived(x, Association);
            }

            ReportFailure(0, 0);
            Faulted = true;
        }

        // Cleanup errors are swallowed so that a connection which is already closed cannot stop
        // Dispose from running.
        try
        {
            // Remove from managed list
            List<AssociationBase> list = GetServer().associations;
            lock (list)
            { list.Remove(this); }
            GetConnection().Close2();
        }
        catch { }
        finally
        {
            Dispose();
        }
    }

    /// <summary>
    /// Reads and answers one incoming association. The first byte from the peer must be PDU type 1,
    /// the association request, or DicomException code 9 is thrown.
    /// </summary>
    private void ProcessAssociation()
    {
        byte pduType;
        try
        {
            Socket socket = Connection.Socket;
            // The remote address and port and the local address and port are copied into
            // Parameters, and the log line below reads them back from those same fields.
            if (socket.RemoteEndPoint != null)
            {
                IPEndPoint remoteIP = (IPEndPoint)socket.RemoteEndPoint;
                Parameters.HostName = remoteIP.Address.ToString();
                Parameters.ConnectTimeout = remoteIP.Port;
            }

            if (socket.LocalEndPoint != null)
            {
                IPEndPoint localIP = (IPEndPoint)socket.LocalEndPoint;
                Parameters.ServerPort = localIP.Address.ToString();
                Parameters.ReadTimeout = localIP.Port;
            }

            string message = "TCP connection from " + Parameters.HostName + string.Format(", Port : {0:D}  to local port : {1:D}", Parameters.ConnectTimeout, Parameters.ReadTimeout);
            LogWriter.LogDirection(this, Alignment2.Left, LogLevel.L_LOG, message);
            ApplyTimeouts();

            // The TLS upgrade has to happen before the first PDU byte is read, because from here
            // on all reads and writes go through Connection.Stream.
            if (TlsHandler != null)
            {
                // replace (upgrade to TLS) the current stream and use that for packet management from now on
                Connection.Stream = TlsHandler(Connection.Stream, Parameters.HostName, Parameters.ReadTimeout);
            }

            pduType = 0;
            AssociationPdu request = new AssociationPdu(1);
            AssociationPdu accept = new AssociationPdu(2);
            TransferByte(Alignment2.Left, ref pduType, ByteOrder.e);
            if (pduType != 1)
            {
                throw new DicomException(this, 9, pduType);
            }

            request.WriteAssociation(this, Alignment2.Left);

            // Extended negotiation items from the peer are dropped before the association object
            // and the request event see them, so none are negotiated.
            if (!GetServer().AllowExtendedNegotiation)
            {
                PresentationContexts.UserInformation.ExtendedItems.Clear();
            }

            // Build the association object of the server's chosen type
            ConstructorInfo constructor = GetServer().associationType.GetConstructor(Type.EmptyTypes);
            // associationType needs a public parameterless constructor and must derive from
            // DicomAssociation.
            Association = constructor.Invoke(null) as DicomAssociation;
            Association.Accept(GetServer(), this);
            Association.Identity = UserIdentity;
            AssociationRequestArgs args = GetServer().RaiseAssociationRequest(Association);

            // If a handler rejects the request, the result, source and reason it set are sent back
            // in a reject PDU, and no command loop runs.
            if (args.Rejected)
            {
                LogWriter.LogDirection(this, Alignment2.Center, LogLevel.L_LOG, "Association Rejected");
                new AssociationRejectPdu { Result = args.Result, Source = args.Source, Reason = args.Reason }.WriteReject(this, Alignment2.Center);
            }
            else
            {
                // Send back negotiated stuff
                BuildAcceptResponse();
                accept.WriteAssociation(this, Alignment2.Center);

                // Each command read is dispatched only while its IsSet is false. A command with
                // IsSet true ends the loop without being dispatched.
                while (!Faulted)
                {
                    DicomCommand command = NegotiateAssociation(Association);
                    if (!command.IsSet)
                    {
                        GetServer().DispatchCommand(Association, command);
                    }
                    Faulted = command.IsSet;
                }

                IsFaulted = true;
                GetServer().RaiseAssociationClosed(Association);
            }

            // Runs after both the reject and the accept paths, so the association object and the
            // connection are released in either case.
            Association.Dispose();
            GetConnection().Close2();
        }
        catch (Exception x) when (!(x is DicomException) || ((DicomException)x).Source == null)
        {
            throw new DicomException(this, x);
        }
    }

    /// <summary>
    /// Turns the received presentation contexts into the accept reply. Each context ends up with
    /// exactly one transfer syntax, which may be empty, and a context without a match gets reject
    /// reason 4.
    /// </summary>
    private void BuildAcceptResponse()
    {
        Parameters.PeerAeTitle = Parameters.CalledAeTitle;

        foreach (DicomContext context in PresentationContexts)
        {
            context.itemType = 33;

            // The server's preference order wins, not the peer's. If the accepted list for the
            // abstract syntax is [A, B] and the peer offered [B, A], the outer loop tries A first,
            // finds it, and the context gets A.
            if (AeTitle.AreEqual(context.transferSyntax.Uid, "") && context.rejectReason == 0)
            {
                // Pick the first acceptable transfer syntax that was offered
                bool found = false;
                foreach (string syntax in GetAcceptedTransferSyntaxes(context.abstractSyntax.Uid, AeTitle.FromString("")))
                {
                    AeTitle uid = AeTitle.FromString(syntax);
                    foreach (TransferSyntaxItem item in context.offeredTransferSyntaxes)
                    {
                        if (AeTitle.AreEqual(item.Uid, uid))
                        {
                            context.transferSyntax = item;
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
            }

            // The offered list is replaced by a single item holding the chosen UID, because the
            // reply carries only that one syntax back to the peer.
            context.offeredTransferSyntaxes.Clear();
            TransferSyntaxItem selected = new TransferSyntaxItem();
            selected.Uid = context.transferSyntax.Uid;
            context.offeredTransferSyntaxes.Add(selected);

            // This check runs after the search, so it catches contexts whose search found nothing.
            // A context that was already rejected keeps its original reason.
            if (AeTitle.AreEqual(context.transferSyntax.Uid, "") && context.rejectReason == 0)
            {
                context.rejectReason = 4;
            }
        }

        // The accept reply advertises this library's implementation UID and name and the local
        // maximum PDU length, just as the outgoing request does.
        PresentationContexts.UserInformation.ImplementationClassUid.Uid = AeTitle.FromString(DicomGlobal.ImplementationUID);
        PresentationContexts.UserInformation.ImplementationVersion.Uid = AeTitle.FromString(DicomGlobal.ImplementationName);
        PresentationContexts.UserInformation.MaxLength.MaximumLength = MaxPduLength;
    }

    internal override DicomServer GetServer()
    {
        return Server;
    }

    /// <summary>
    /// Raises the pixel data event only for data sets attached when Depth is 0. At any other depth
    /// it returns without raising anything.
    /// </summary>
    internal override void OnDataSetAttached(DicomDataSet dataSet)
    {
        if (Depth != 0)
        {
            return;
        }
        GetServer().RaiseReceivingPixelData(Association, dataSet);
    }
}
#endregion

#region OutgoingAssociation
/// <summary>
/// Client side of an association. It has no server, so GetServer returns null.
/// </summary>
internal sealed class OutgoingAssociation : AssociationBase, IDisposable
{
    /// <summary>
    /// Contexts set by the caller before connecting; when the collection is null or has nothing
    /// present, ConnectSocket builds defaults instead.
    /// </summary>
    internal DicomContextCollection Contexts;

    // Constructor
    internal OutgoingAssociation(DicomAssociation ac)
    {
        Association = ac;
    }

    /// <summary>
    /// Any error from base disposal or from closing is swallowed, so Dispose never throws.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            base.Dispose();
            GetConnection().Close2();
        }
        catch { }
    }

    internal DicomContextCollection CreateContexts(AeTitle abstractSyntax)
    {
        DicomContextCollection ContextCollection = new DicomContextCollection();
        ContextCollection.AddDefaults(AeTitle.ToText(abstractSyntax));
        return ContextCollection;
    }

    /// <summary>
    /// Convenience overload: with no socket and no stream supplied, ConnectSocket creates and
    /// connects a new socket and passes it through Association.WrapWithTls.
    /// </summary>
    public bool Connect(
        string address,
        int port,
        string aTitle,
        string aCalled,
        AeTitle allSyntaxes)
    {
        return ConnectSocket(address, port, null, null, aTitle, aCalled, allSyntaxes, DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(Association.WrapWithTls));
    }

    /// <summary>
    /// Returns true only after an accept PDU (type 2) has been read. A reject (type 3) closes the
    /// connection and throws code 49 with a readable description. Any other reply byte returns
    /// false.
    /// </summary>
    public bool ConnectSocket(
        string address,
        int port,
        Socket localSocket,
        Stream localStream,
        string aTitle,
        string aCalled,
        AeTitle allSyntaxes,
        AddressFamily addressFamily,
        TlsInitiator streamConstructor
        )
    {
        bool retval = false;
        byte reason;

        // Called before the try block, so a failure here is not logged or followed by a close in
        // the catch below.
        LicenseGuard.EnsureInitiatorLicensed();
        try
        {
            Parameters.HostName = address;
            Parameters.ServerPort = "";
            Parameters.ReadTimeout = 0;

            LogWriter.LogDirection(this, Alignment2.Center, LogLevel.L_DETAILED, "About to create socket");
            LogWriter.LogFormat(this, Alignment2.Center, LogLevel.L_DETAILED, "Connecting to  " + address + ", Port : {0:D}", port);

            // There are three ways to get a connection. A supplied stream is used as it is, with
            // the socket possibly null. A supplied socket alone is wrapped in a NetworkStream that
            // owns it. With neither, a new socket is created and connected to every address
            // resolved for the host.
            if (localStream == null)
            {
                if (localSocket == null)
                {
                    localSocket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
                    IPAddress[] ip = ArrayFactory.GetIPAddresses(address, addressFamily);
                    localSocket.Connect(ip, port);
                }

                localStream = streamConstructor(new NetworkStream(localSocket, true), address, port);
            }

            Connection = new SocketStream(localSocket, localStream);
            lock (ActiveAssociations)
            { ActiveAssociations.Add(Connection); }

            // Connection.Socket can be null when only a stream was supplied. In that case the
            // local port is logged as 0 and no socket timeouts are applied.
            int localPort = Connection.Socket != null ? ((IPEndPoint)Connection.Socket.LocalEndPoint).Port : 0;
            LogWriter.LogFormat(this, Alignment2.Center, LogLevel.L_DETAILED, "Socket connected, outgoing Port : {0:D}", localPort);

            if (Connection.Socket != null)
            {
                ApplyTimeouts();
            }

            AssociationPdu request = new AssociationPdu(1);
            if (Contexts != null && Contexts.AnyPresent)
            {
                PresentationContexts = Contexts;
            }
            else
            {
                PresentationContexts = CreateContexts(allSyntaxes);
            }

            // Send PDU to provider
            Parameters.CallingAeTitle = aTitle;
            Parameters.CalledAeTitle = aCalled;
            PresentationContexts.UserInformation.ImplementationClassUid.Uid = AeTitle.FromString(DicomGlobal.ImplementationUID);
            PresentationContexts.UserInformation.ImplementationVersion.Uid = AeTitle.FromString(DicomGlobal.ImplementationName);
            PresentationContexts.UserInformation.MaxLength.MaximumLength = MaxPduLength;
            request.WriteAssociation(this, Alignment2.Center);

            // The first byte of the reply gives its PDU type, and that type decides which PDU
            // parser reads the rest.
            reason = 0;
            TransferByte(Alignment2.Left, ref reason, ByteOrder.e);
            if (reason == 2)
            {
                AssociationPdu accept = new AssociationPdu(reason);
                accept.WriteAssociation(this, Alignment2.Left);
                IsConnected = true;
                retval = true;
            }
            else if (reason == 3)
            {
                AssociationRejectPdu reject = new AssociationRejectPdu();
                reject.WriteReject(this, Alignment2.Left);
                string description = DescribeRejection(reject.Result, reject.Source, reject.Reason);
                Connection.Close2();
                throw new DicomException(this, 49, description);
            }
        }
        catch (Exception x)
        {
            // On any failure the connection, if one was made, is closed before the exception is
            // rethrown unchanged.
            LogWriter.LogDirection(this, Alignment2.Center, LogLevel.L_ERROR, "Connect Failed - message=" + x.Message);
            if (Connection != null)
            { Connection.Close2(); }
            throw;
        }
        return retval;
    }

    internal override DicomServer GetServer()
    {
        return null;
    }
}
#endregion

#region AssociationListener
/// <summary>
/// Accepting TCP listener that starts listening and begins its background accept loop as soon as it
/// is constructed.
/// </summary>
internal class AssociationListener : TcpListener, IDisposable
{
    /// <summary>
    /// The server that incoming associations are handed to. It hides TcpListener.Server, so the
    /// listening socket itself is reached through base.Server.
    /// </summary>
    internal DicomServer Server;
    internal TlsAcceptor TlsHandler;

    /// <summary>
    /// Volatile because it is written by the caller and read by the listen thread. It is checked
    /// once per loop pass, so stopping can take up to one 100 ms poll or one accept.
    /// </summary>
    public volatile bool StopRequested;

    private readonly Thread listenThread;

    public bool IsListening;

    // Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="T:System.Net.Sockets.TcpListener"></see> class with the specified local endpoint.
    /// </summary>
    /// <param name="localEP">An <see cref="T:System.Net.IPEndPoint"></see> that represents the local endpoint to which to bind the listener <see cref="T:System.Net.Sockets.Socket"></see>.</param>
    /// <exception cref="T:System.ArgumentNullException">The <paramref name="localEP"></paramref> parameter is null. </exception>

    public AssociationListener(IPEndPoint localEP, DicomServer server, TlsAcceptor acceptor)
        : base(localEP)
    {
        // used for integrated encryption/decryption
        TlsHandler = acceptor;

        // Start binds the socket before the thread exists, and Server is assigned before the
        // thread starts, so ListenProcess never sees it unset.
        Start();
        Server = server;
        IsListening = true;

        ThreadStart start = new ThreadStart(ListenProcess);
        listenThread = new Thread(start);
        listenThread.IsBackground = true;
        ArrayFactory.SetThreadName(listenThread, "DICOM Listen Thread: " + localEP);
        listenThread.Start();
    }

    #region IDisposable Members

    /// <summary>
    /// Requests the listening thread to stop.
    /// </summary>

    public void Dispose()
    {
        SignalStop();
    }

    #endregion
    /// <summary>
    /// Requests the listening thread to stop.
    /// </summary>

    public void SignalStop()
    {
        StopRequested = true;
    }

    /// <summary>
    /// Virtual so a subclass can change how accepted connections are handled. The base version
    /// gives each connection its own thread, and the IncomingAssociation constructor has already
    /// registered it with the server.
    /// </summary>
    public virtual void AcceptConnection(SocketStream connection)
    {
        LogWriter.LogDirection(null, Alignment2.Left, LogLevel.L_DETAILED, "New TCP Connection received");
        IncomingAssociation s = new IncomingAssociation(connection, Server, TlsHandler);
        Thread thread = new Thread(new ThreadStart(s.GetAbstractSyntaxes));
        s.WorkerThread = thread;
        ArrayFactory.SetThreadName(thread, string.Format("Incoming Association Thread: {0}", s.Id));
        thread.Start();
    }

    private void ListenProcess()
    {
        bool runflag = true;

        while (runflag)
        {
            try
            {
                // build up socket list
                List<Socket> sockList = new List<Socket>();
                List<Socket> failList = new List<Socket>();

                sockList.Add(base.Server);
                failList.Add(base.Server);

                // Socket.Select waits up to 100,000 microseconds (100 ms) and removes sockets that
                // are not ready. If the list is still non-empty, a connection is pending, so
                // AcceptSocket will not block.
                Socket.Select(sockList, null, failList, 100000);
                if (sockList.Count > 0)
                {
                    AcceptConnection(new SocketStream(AcceptSocket()));
                }
            }
            catch (ObjectDisposedException)
            {
                runflag = false;
            }
            catch (Exception x)
            {
                LogWriter.LogDirection(null, Alignment2.Left, LogLevel.L_ERROR, "Accept failed - message=" + x.Message);
            }

            if (StopRequested)
            {
                break;
            }
        }
        // Reached either through StopRequested or through disposal. The socket is closed and the
        // listener stopped on this thread, after accepting has ended.
        base.Server.Close();
        Stop();
    }
}
#endregion
