/*
 * Runs both ends of a DICOM association over TCP, with optional TLS. AcceptedConnection handles
 * one inbound connection: it joins its server's shared session list, reads the first PDU (which
 * must be type 1, the association request), builds an association object from a type the server
 * supplies, and lets the server accept or reject it. On accept it loops over incoming commands
 * until one is flagged as a response. ClientConnection is the outbound side: it connects, or wraps
 * a socket or stream it is given, sends the request, and reads back type 2 (accept) or type 3
 * (reject). SocketTransport holds the socket and the stream both sides use, and closes them.
 */
#pragma warning disable CS8618
#pragma warning disable CS8622
#pragma warning disable CS0649
using WelroVo;
using WelroVo.EventArguments;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using ValreTix.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

// --- Top-level types ---

internal class AcceptedConnection : AssociationSession
{
    public System.Threading.Thread WorkerThread;
    /// <summary>
    /// Ends the command loop in RunAssociation once true. DefaultAbstractSyntaxes also sets it when
    /// an error escapes.
    /// </summary>
    internal bool Aborted;
    /// <summary>
    /// Null until RunAssociation creates it by reflection, so an early failure passes null to the
    /// server's error callbacks.
    /// </summary>
    private WelroVo.DicomAssociation association;
    internal WelroVo.DicomServer Server;
    internal ValreTix.Security.ITlsServerSecurity TlsSecurity;

    /// <summary>
    /// Takes the server and TLS settings from the config, then adds this session to the server's
    /// List&lt;AssociationSession&gt;. The lock is taken on that list itself, the same object
    /// DefaultAbstractSyntaxes locks when it removes the session.
    /// </summary>
    public AcceptedConnection(SocketTransport connection, ServerConfig config)
    {
        this.Aborted = false;
        this.Connection = connection;
        this.WorkerThread = null;
        this.Server = config.nw;
        this.TlsSecurity = config.e;
        System.Collections.Generic.List<AssociationSession> sessions = this.GetServer().afm;
        lock (sessions)
        {
            sessions.Add(this);
        }
    }

    /// <summary>
    /// Does the same registration as the config constructor, with server and TLS given directly.
    /// The server must not be null, because GetServer() is dereferenced at once.
    /// </summary>
    public AcceptedConnection(SocketTransport connection, WelroVo.DicomServer server, ValreTix.Security.ITlsServerSecurity tlsSecurity)
    {
        this.Aborted = false;
        this.Connection = connection;
        this.WorkerThread = null;
        this.Server = server;
        this.TlsSecurity = tlsSecurity;
        System.Collections.Generic.List<AssociationSession> sessions = this.GetServer().afm;
        lock (sessions)
        {
            sessions.Add(this);
        }
    }

    /// <summary>
    /// Entry point for the whole inbound session. No exception leaves it: a failure in
    /// RunAssociation is logged, reported to the server if there is one, zeroes the status bytes
    /// and marks the session aborted. Cleanup then unregisters and closes the transport, ignoring
    /// errors, so base.Dispose in finally still runs.
    /// </summary>
    public void DefaultAbstractSyntaxes()
    {
        try
        {
            this.RunAssociation();
        }
        catch (System.Exception ex)
        {
            Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_ERROR, "Error Location 2: " + ex.Message);
            WelroVo.DicomServer server = this.GetServer();
            if (server != null)
            {
                server.a(1, ex.Message, this.association);
                server.a(ex, this.association);
            }
            this.SetStatusBytes(0, 0);
            this.Aborted = true;
        }
        try
        {
            System.Collections.Generic.List<AssociationSession> sessions = this.GetServer().afm;
            lock (sessions)
            {
                sessions.Remove(this);
            }
            this.GetConnection().Close2();
        }
        catch
        {
        }
        finally
        {
            base.Dispose();
        }
    }

    /// <summary>
    /// Drives one association from the first byte to close, on the caller's thread. Every failure
    /// comes out as a DicomException.
    /// </summary>
    private void RunAssociation()
    {
        try
        {
            System.Net.Sockets.Socket socket = this.Connection.Socket();
            // The casts assume an IP socket. Title and Index get the remote address text and port,
            // and Label and Total get the local ones.
            if (socket.RemoteEndPoint != null)
            {
                this.Parameters.Title = (socket.RemoteEndPoint as System.Net.IPEndPoint).Address.ToString();
                this.Parameters.Index = (socket.RemoteEndPoint as System.Net.IPEndPoint).Port;
            }
            if (socket.LocalEndPoint != null)
            {
                this.Parameters.Label = (socket.LocalEndPoint as System.Net.IPEndPoint).Address.ToString();
                this.Parameters.Total = (socket.LocalEndPoint as System.Net.IPEndPoint).Port;
            }
            string message = "TCP connection from " + this.Parameters.Title + string.Format(", Port : {0:D}  to local port : {1:D}", this.Parameters.Index, this.Parameters.Total);
            Logger.LogDirectional(this, ScanMode.Default, WelroVo.Enums.LogLevel.L_LOG, message);
            // Timeouts and TLS are set before the first byte is read, so the PDU type below comes
            // through the TLS stream when one is configured.
            this.ConfigureTimeouts();
            this.Connection.EnableTls(this.TlsSecurity);
            byte pduType = 0;
            // ScanMode.Default is passed on every receive in this file and ScanMode.Small on every
            // send. The type-1 negotiator reads the request here, and the type-2 one is only used
            // to write the accept.
            AssociationSession.AssociationNegotiator requestNegotiator = new AssociationSession.AssociationNegotiator(1);
            AssociationSession.AssociationNegotiator acceptNegotiator = new AssociationSession.AssociationNegotiator(2);
            this.TransferByte(ScanMode.Default, ref pduType, ReadOptions.e);
            // If the first PDU is not an association request, the session fails with error code 9
            // and the byte that was received.
            if (pduType != 1)
            {
                throw new WelroVo.DicomException(this, 9, pduType);
            }
            requestNegotiator.Negotiate(this, ScanMode.Default);
            // When the server disallows extended negotiation, syntaxLookup.e is cleared before any
            // reply is built.
            if (!this.GetServer().AllowExtendedNegotiation)
            {
                this.PresentationContexts.syntaxLookup.e.Clear();
            }
            // The server's d type needs a public parameterless constructor. Without one,
            // GetConstructor returns null and Invoke throws; a type that is not a DicomAssociation
            // yields null and fails on the next line. Both errors are wrapped by the catch below.
            System.Reflection.ConstructorInfo constructor = this.GetServer().d.GetConstructor(System.Type.EmptyTypes);
            this.association = constructor.Invoke(null) as WelroVo.DicomAssociation;
            this.association.a(this.GetServer(), this);
            this.association.Identity = this.UserIdentity;
            WelroVo.EventArguments.AssociationRequestArgs args = this.GetServer().a(this.association);
            if (args.Rejected)
            {
                Logger.LogDirectional(this, ScanMode.Small, WelroVo.Enums.LogLevel.L_LOG, "Association Rejected");
                // The reject carries the result, source and reason the server placed in the args.
                // The command loop is skipped and the association is disposed.
                new AssociationSession.RejectItem { Result = args.Result, Source = args.Source, Reason = args.Reason }.WriteReject(this, ScanMode.Small);
            }
            else
            {
                // Contexts are settled before the accept is written, because the accept negotiator
                // sends what AcceptPresentationContexts leaves behind.
                this.AcceptPresentationContexts();
                acceptNegotiator.Negotiate(this, ScanMode.Small);
                // Each non-response command goes to the server. The first command with IsResponse
                // set ends the loop, because Aborted takes that value.
                while (!this.Aborted)
                {
                    CommandMessage command = this.NegotiateAssociation(this.association);
                    if (!command.IsResponse)
                    {
                        this.GetServer().a(this.association, command);
                    }
                    this.Aborted = command.IsResponse;
                }
                this.Faulted = true;
                this.GetServer().b(this.association);
            }
            this.association.Dispose();
            this.GetConnection().Close2();
        }
        catch (System.Exception ex)
        {
            // A DicomException that already has a logSource is rethrown as it is. Any other
            // exception, including a DicomException without one, is wrapped with this session as
            // its source.
            if (ex is WelroVo.DicomException)
            {
                if ((ex as WelroVo.DicomException).logSource != null)
                {
                    throw ex;
                }
            }
            throw new WelroVo.DicomException(this, ex);
        }
    }

    /// <summary>
    /// Prepares every requested context for the accept reply: it picks at most one transfer syntax
    /// per context and marks contexts with no match as rejected. It also copies FirstText to
    /// ThirdText and stamps the implementation UID, name and MaxPduLength.
    /// </summary>
    private void AcceptPresentationContexts()
    {
        this.Parameters.ThirdText = this.Parameters.FirstText;
        foreach (WelroVo.DicomContext context in this.PresentationContexts)
        {
            context.ItemType = 33;
            if (DicomUid.IsEqualToText(context.AcceptedSyntax.Uid, "") && context.RejectReason == 0)
            {
                // The outer loop follows the order of GetAcceptedTransferSyntaxes, so that order
                // beats the requester's. For example, with acceptable [A, B] and offered [B, A], A
                // is chosen.
                foreach (string syntax in AssociationSession.GetAcceptedTransferSyntaxes(context.AbstractSyntaxValue.Uid, DicomUid.FromText("")))
                {
                    DicomUid syntaxUid = DicomUid.FromText(syntax);
                    bool found = false;
                    foreach (AssociationSession.TransferSyntaxItem offered in context.OfferedSyntaxes)
                    {
                        if (DicomUid.IsEqual(offered.Uid, syntaxUid))
                        {
                            context.AcceptedSyntax = offered;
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
            // Whatever the outcome, the offered list shrinks to one item holding AcceptedSyntax.
            // Later code therefore sees exactly one syntax per context.
            context.OfferedSyntaxes.Clear();
            AssociationSession.TransferSyntaxItem accepted = new AssociationSession.TransferSyntaxItem();
            accepted.Uid = context.AcceptedSyntax.Uid;
            context.OfferedSyntaxes.Add(accepted);
            // If the search matched nothing, the same check still holds and the context gets
            // reject reason 4. A reason set earlier is left unchanged.
            if (DicomUid.IsEqualToText(context.AcceptedSyntax.Uid, "") && context.RejectReason == 0)
            {
                context.RejectReason = 4;
            }
        }
        // These three assignments match those in ClientConnection.ConnectSocket, so both sides
        // describe themselves the same way.
        this.PresentationContexts.syntaxLookup.b.Uid = DicomUid.FromText(WelroVo.DicomGlobal.ImplementationUID);
        this.PresentationContexts.syntaxLookup.c.Uid = DicomUid.FromText(WelroVo.DicomGlobal.ImplementationName);
        this.PresentationContexts.syntaxLookup.nh.ng = this.MaxPduLength;
    }

    internal override WelroVo.DicomServer GetServer()
    {
        return this.Server;
    }

    /// <summary>
    /// Only data sets at depth 0 are passed to the server; nested ones produce no callback.
    /// </summary>
    internal override void OnDataSetAttached(WelroVo.DicomDataSet dataSet)
    {
        if (this.GetDepth() == 0)
        {
            this.GetServer().a(this.association, dataSet);
        }
    }
}
/// <summary>
/// Pairs a socket with the stream used for I/O. The stream can be replaced by EnableTls or
/// SetStream while the socket stays the same. The socket is null when a caller passed only a
/// stream.
/// </summary>
internal class SocketTransport
{
    private System.IO.Stream stream;

    private System.Net.Sockets.Socket socket;

    internal SocketTransport(System.Net.Sockets.Socket socket)
    {
        this.socket = socket;
        // The NetworkStream owns the socket, so closing the stream also closes the socket.
        this.stream = new System.Net.Sockets.NetworkStream(this.socket, true);
    }

    internal SocketTransport(System.Net.Sockets.Socket socket, System.IO.Stream stream)
    {
        this.stream = stream;
        this.socket = socket;
    }

    /// <summary>
    /// Replaces the plain stream with the one tlsSecurity.Connect returns. A null tlsSecurity
    /// leaves the stream as it is.
    /// </summary>
    internal void EnableTls(ValreTix.Security.ITlsServerSecurity tlsSecurity)
    {
        if (tlsSecurity != null)
        {
            this.stream = tlsSecurity.Connect(this.stream);
        }
    }

    internal System.IO.Stream GetStream()
    {
        return this.stream;
    }

    internal void SetStream(System.IO.Stream value)
    {
        this.stream = value;
    }

    /// <summary>
    /// Closes the stream first, then the socket if there is one. A socket the stream owns is closed
    /// twice; Socket.Close tolerates that.
    /// </summary>
    public void Close2()
    {
        this.stream.Close();
        if (this.Socket() != null)
        {
            this.Socket().Close();
        }
    }

    public bool IsDisconnected()
    {
        bool disconnected;
        try
        {
            disconnected = false;
        }
        catch
        {
            disconnected = true;
        }
        return disconnected;
    }

    /// <summary>
    /// Requires a socket: Socket() is dereferenced without a null check.
    /// </summary>
    public void ShutdownSocket()
    {
        this.Socket().Blocking = false;
        this.Close2();
    }

    internal System.Net.Sockets.Socket Socket()
    {
        return this.socket;
    }

    /// <summary>
    /// Socket-level timeout options come back boxed as int milliseconds. In .NET, 0 means no
    /// timeout.
    /// </summary>
    private int GetIntOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName name)
    {
        return (int)this.Socket().GetSocketOption(level, name);
    }

    public int ReceiveTimeout()
    {
        return this.GetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout);
    }

    public void SetReceiveTimeout(int value)
    {
        this.Socket().SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, value);
    }

    public int SendTimeout()
    {
        return this.GetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout);
    }

    public void SetSendTimeout(int value)
    {
        this.Socket().SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, value);
    }
}
/// <summary>
/// The outbound session. It has no server, and its presentation contexts come from DefaultContexts
/// or from a default set built for one transfer syntax.
/// </summary>
internal sealed class ClientConnection : AssociationSession, System.IDisposable
{
    /// <summary>
    /// Used only when it is non-null and AnyPresent is true. Otherwise ConnectSocket builds
    /// defaults with CreateContexts.
    /// </summary>
    internal WelroVo.DicomContextCollection DefaultContexts;

    internal WelroVo.DicomContextCollection CreateContexts(DicomUid defaultSyntax)
    {
        WelroVo.DicomContextCollection contexts = new WelroVo.DicomContextCollection();
        contexts.AddDefaults(DicomUid.ToText(defaultSyntax));
        return contexts;
    }
    internal ClientConnection()
    {
    }

    /// <summary>
    /// Plain TCP connection with no preset socket, stream or TLS, using the global default address
    /// family.
    /// </summary>
    public bool Connect(string host, int port, string callingAeTitle, string calledAeTitle, DicomUid defaultSyntax)
    {
        return this.ConnectSocket(host, port, null, null, callingAeTitle, calledAeTitle, defaultSyntax, WelroVo.DicomGlobal.DefaultIpAddressFamily, null);
    }

    /// <summary>
    /// Errors are ignored. Before any connect, Connection is null and Close2 throws, and that
    /// exception is ignored too.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            base.Dispose();
            this.GetConnection().Close2();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A given stream is used as it is, together with the given socket, which may be null, and
    /// tlsSecurity is ignored. A given socket without a stream is wrapped. With neither, a new
    /// socket is connected to the addresses resolved for host. The license check sits outside the
    /// try, so its failure is not logged here.
    /// </summary>
    public bool ConnectSocket(string host, int port, System.Net.Sockets.Socket socket, System.IO.Stream stream, string callingAeTitle, string calledAeTitle, DicomUid defaultSyntax, System.Net.Sockets.AddressFamily addressFamily, ValreTix.Security.ITlsClientSecurity tlsSecurity)
    {
        LicenseGuard.RequireInitiatorLicense();
        try
        {
            this.Parameters.Title = host;
            this.Parameters.Label = "";
            this.Parameters.Total = 0;
            Logger.LogDirectional(this, ScanMode.Small, WelroVo.Enums.LogLevel.L_DETAILED, "About to create socket");
            Logger.LogFormattedInt(this, ScanMode.Small, WelroVo.Enums.LogLevel.L_DETAILED, "Connecting to  " + host + ", Port : {0:D}", port);
            if (stream == null)
            {
                if (socket == null)
                {
                    socket = new System.Net.Sockets.Socket(addressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    System.Net.IPAddress[] addresses = DicomUtilities.ResolveAddresses(host, addressFamily);
                    socket.Connect(addresses, port);
                }
                System.Net.Sockets.NetworkStream networkStream = new System.Net.Sockets.NetworkStream(socket, true);
                if (tlsSecurity != null)
                {
                    this.DataStream = tlsSecurity.TlsStream(host, networkStream);
                    stream = this.DataStream;
                }
                else
                {
                    stream = networkStream;
                }
            }
            this.Connection = new SocketTransport(socket, stream);
            // Every transport is added to the static ActiveConnections list under a lock on that
            // list.
            System.Collections.Generic.List<SocketTransport> connections = AssociationSession.ActiveConnections;
            lock (connections)
            {
                AssociationSession.ActiveConnections.Add(this.Connection);
            }
            // With only a stream passed in, the transport has no socket and the port logged is 0.
            int localPort = this.Connection.Socket() != null ? ((System.Net.IPEndPoint)this.Connection.Socket().LocalEndPoint).Port : 0;
            Logger.LogFormattedInt(this, ScanMode.Small, WelroVo.Enums.LogLevel.L_DETAILED, "Socket connected, outgoing Port : {0:D}", localPort);
            if (this.Connection.Socket() != null)
            {
                // Timeouts are only set when there is a socket to set them on.
                this.ConfigureTimeouts();
            }
            AssociationSession.AssociationNegotiator requestNegotiator = new AssociationSession.AssociationNegotiator(1);
            if (this.DefaultContexts == null)
            {
                this.PresentationContexts = this.CreateContexts(defaultSyntax);
            }
            else
            {
                if (this.DefaultContexts.AnyPresent)
                {
                    this.PresentationContexts = this.DefaultContexts;
                }
                else
                {
                    this.PresentationContexts = this.CreateContexts(defaultSyntax);
                }
            }
            // The calling title goes in SecondText and the called title in FirstText. On the
            // accepting side FirstText is copied to ThirdText.
            this.Parameters.SecondText = TextRecord.TrimmedText.FromText(callingAeTitle);
            this.Parameters.FirstText = TextRecord.TrimmedText.FromText(calledAeTitle);
            this.PresentationContexts.syntaxLookup.b.Uid = DicomUid.FromText(WelroVo.DicomGlobal.ImplementationUID);
            this.PresentationContexts.syntaxLookup.c.Uid = DicomUid.FromText(WelroVo.DicomGlobal.ImplementationName);
            this.PresentationContexts.syntaxLookup.nh.ng = this.MaxPduLength;
            requestNegotiator.Negotiate(this, ScanMode.Small);
            byte pduType = 0;
            // Reads the reply's PDU type. Type 2 is read in full and marks the session open.
            this.TransferByte(ScanMode.Default, ref pduType, ReadOptions.e);
            if (pduType == 2)
            {
                AssociationSession.AssociationNegotiator acceptNegotiator = new AssociationSession.AssociationNegotiator(pduType);
                acceptNegotiator.Negotiate(this, ScanMode.Default);
                this.IsOpen = true;
                return true;
            }
            if (pduType == 3)
            {
                // The reject fields are read from the stream, turned into text, and thrown as
                // error 49 after the transport is closed. The catch below closes it a second time.
                AssociationSession.RejectItem reject = new AssociationSession.RejectItem();
                reject.WriteReject(this, ScanMode.Default);
                string reason = this.DescribeRejectReason(reject.Result, reject.Source, reject.Reason);
                this.Connection.Close2();
                throw new WelroVo.DicomException(this, 49, reason);
            }
            // Any other reply type returns false, and the transport is not closed here.
            return false;
        }
        catch (System.Exception ex)
        {
            // On failure the error is logged, the transport is closed if one exists, and the
            // original exception is rethrown.
            Logger.LogDirectional(this, ScanMode.Small, WelroVo.Enums.LogLevel.L_ERROR, "Connect Failed - message=" + ex.Message);
            if (this.Connection != null)
            {
                this.Connection.Close2();
            }
            throw;
        }
    }

    /// <summary>
    /// A client session has no server, so code that calls GetServer on a session must handle null.
    /// </summary>
    internal override WelroVo.DicomServer GetServer()
    {
        return null;
    }
}
