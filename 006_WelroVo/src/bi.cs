using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Serves one accepted connection: the constructor registers it in the server's shared associations
/// list, and GetSupportedAbstractSyntaxes runs the association's work and then unregisters, closes
/// and disposes it.
/// </summary>
class IncomingAssociation: AssociationProtocol
	{
	internal DicomServer Server;
	/// <summary>
	/// Set to true only when the work in GetSupportedAbstractSyntaxes throws.
	/// </summary>
	internal bool Faulted;
	public Thread WorkerThread;
    internal TlsAcceptor TlsHandler;

    public IncomingAssociation(SocketWrapper connection,DicomServer server,TlsAcceptor tlsHandler)
		{
		Faulted = false;
		Transport= connection;
		WorkerThread= null;
		Server = server;
        TlsHandler = tlsHandler;
		// The associations list is shared with other threads, so it is locked for the add here and
		// for the matching remove on teardown.
		lock(Server.associations)
			{
			Server.associations.Add(this);
			}
		}

	/// <summary>
	/// The work and the teardown run in separate try blocks, so a failure in the work still leads
	/// to unregistering, closing the transport and disposing.
	/// </summary>
	public void GetSupportedAbstractSyntaxes()
		{
		try
			{
			c();
			}
		catch (Exception error)
			{
			Logger.LogMessage(this,LogLevel.L_ERROR, "Error Location 2: " + error.Message);
			DicomServer server=GetServer();
			// Errors are reported to the server's events only when a server is attached, and in
			// every case the state is reset and the association is marked Faulted.
			if(server!=null)
				{
				server.RaiseInfoMessage(1,error.Message,Association);
				server.RaiseErrorReceived(error,Association);
				}
			ResetState(0,0);
			Faulted= true;
			}
		try
			{
			lock(GetServer().associations)
				{
                GetServer().associations.Remove(this);
				}
			GetTransport().Close2();
			}
		catch
			{
			}
		finally
            {
            Dispose();
			}
		}

	/// <summary>
	/// For each context, picks an accepted transfer syntax and cuts the offered list down to that
	/// one value, then fills the reply options with the implementation UID, implementation name and
	/// maximum PDU size.
	/// </summary>
	private void PrepareAcceptedContexts()
		{
		Parameters.Fallback= Parameters.Owner;
		foreach(DicomContext context in Contexts)
			{
			context.ItemType = 33;
			if(DicomUid.c(context.AcceptedSyntax.Value,"") && context.RejectReason==0)
				{
				bool found=false;
				// The outer loop sets the preference, so the list returned by GetOfferedSyntaxes
				// wins over the requester's order. For example, with a returned list of [A, B] and
				// offered items [B, A], A is chosen.
				foreach(string syntax in GetOfferedSyntaxes(context.AbstractSyntaxValue.Value,DicomUid.b("")))
					{
					DicomUid syntaxUid=DicomUid.b(syntax);
					foreach(PresentationContextAcItem offered in context.OfferedSyntaxes)
						{
						if(DicomUid.c(offered.Value,syntaxUid))
							{
							context.AcceptedSyntax= offered;
							found=true;
							break;
							}
						}
					// The inner break only leaves the offered-items loop, and this one stops the
					// search at the first match.
					if(found)
						break;
					}
				}
			// The offered list is rebuilt to hold exactly one item copied from AcceptedSyntax,
			// even when the search found nothing.
			context.OfferedSyntaxes.Clear();
			PresentationContextAcItem item=new PresentationContextAcItem();
			item.Value= context.AcceptedSyntax.Value;
			context.OfferedSyntaxes.Add(item);
			// The same test as before the search is made again, and if it still holds and no
			// reason is set yet, the context gets reject reason 4.
			if(DicomUid.c(context.AcceptedSyntax.Value,"") && context.RejectReason==0)
				{
				context.RejectReason = 4;
				}
			}
        Contexts.Options.e.Value = DicomUid.b(DicomGlobal.ImplementationUID);
        Contexts.Options.d.Value = DicomUid.b(DicomGlobal.ImplementationName);
        Contexts.Options.f.yy = MaximumPduSize;
		}

	internal override DicomServer GetServer()
		{
        return Server;
		}

	internal override void OnDataSetAttached(DicomDataSet dataSet)
		{
		// Pixel data is reported only when the stream offset is 0.
		if (GetStreamOffset() == 0)
			{
            GetServer().RaiseReceivingPixelData(Association, dataSet);
			}
		}
    }

internal sealed class OutgoingAssociation: AssociationProtocol, IDisposable
	{
    internal DicomContextCollection PresentationContexts;

    internal OutgoingAssociation(DicomAssociation association)
		{
        Association = association;
		}

	/// <summary>
	/// If base.Dispose throws, Close2 is skipped and the exception is swallowed.
	/// </summary>
	public override void Dispose()
		{
		try
			{
			base.Dispose();
			GetTransport().Close2();
			}
		catch
			{
			}
		}

	internal DicomContextCollection CreateContextCollection(DicomUid abstractSyntax)
		{
		DicomContextCollection contexts=new DicomContextCollection();
		contexts.AddDefaults(DicomUid.c(abstractSyntax));
		return contexts;
		}

	public bool Connect(string host,int port,string callingAe, string calledAe, DicomUid abstractSyntax)
		{
		// Passes no socket or stream, so ConnectWithSocket resolves the host and opens a new TCP
		// socket with the default address family.
		return ConnectWithSocket(host,port,null,null,callingAe,calledAe,abstractSyntax, DicomGlobal.DefaultIpAddressFamily,new TlsInitiator(Association.InitiateTlsStream));
		}

    /// <summary>
    /// Returns true when the peer's first PDU type is 2 and false for any type other than 2 or 3.
    /// Type 3 throws a DicomException, and any exception closes the transport before it is
    /// rethrown.
    /// </summary>
    public bool ConnectWithSocket(string host, int port, Socket socket, Stream stream, string callingAe, string calledAe, DicomUid abstractSyntax, AddressFamily addressFamily, TlsInitiator tlsInitiator)
        {
            byte pduType;
            // This check sits outside the try, so a failure here is neither logged nor followed by
            // closing anything.
            LicenseGuard.RequireInitiatorLicense();
            try
            {
                Parameters.Label= host;
                Parameters.Description="";
                Parameters.Position=0;
                Logger.LogDirection(this,Phase.Second,LogLevel.L_DETAILED,"About to create socket");
                Logger.LogFormattedInt(this,Phase.Second,LogLevel.L_DETAILED,"Connecting to  " + host + ", Port : {0:D}",port);
                // When a stream is supplied, it is used as is and socket may stay null. Otherwise
                // the socket, given or newly connected, is wrapped and passed through the TLS
                // initiator.
                if (stream == null)
                    {
                    if(socket==null)
                        {
                            socket= new Socket(addressFamily,SocketType.Stream,ProtocolType.Tcp);
                            IPAddress[] addresses = ImageUtilities.ResolveAddresses(host, addressFamily);
                            socket.Connect(addresses, port);
                        }
                    // The true argument makes the NetworkStream own the socket, so closing the
                    // stream also closes the socket.
                    NetworkStream networkStream = new NetworkStream(socket, true);
                    stream = tlsInitiator(networkStream, host, port);
                    }
                Transport = new SocketWrapper(socket,stream);
                lock(activeAssociations)
                    {
                    activeAssociations.Add(Transport);
                    }
                // With only a stream passed in, the transport has no socket and the port logged is 0.
                int localPort = Transport.Socket() != null ? (Transport.Socket().LocalEndPoint as IPEndPoint).Port : 0;
                Logger.LogFormattedInt(this,Phase.Second,LogLevel.L_DETAILED,"Socket connected, outgoing Port : {0:D}",localPort);
                if(Transport.Socket()!=null)
                    {
                    // Timeouts are reset only when a socket exists.
                    ResetTimeouts();
                    }
                PresentationContextNegotiation request=new PresentationContextNegotiation(1);
                // Preset PresentationContexts are used only when they hold at least one context;
                // otherwise defaults are built for abstractSyntax.
                if(PresentationContexts!=null && PresentationContexts.AnyPresent)
                    {
                    Contexts= PresentationContexts;
                    }
                else
                    {
                    Contexts= CreateContextCollection(abstractSyntax);
                    }
                Parameters.Alias= FieldSpec.PaddedText.Create(callingAe);
                Parameters.Owner= FieldSpec.PaddedText.Create(calledAe);
                Contexts.Options.e.Value= DicomUid.b(DicomGlobal.ImplementationUID);
                Contexts.Options.d.Value= DicomUid.b(DicomGlobal.ImplementationName);
                Contexts.Options.f.yy= MaximumPduSize;
                // The request is written in Phase.Second, and the reply is read in Phase.First,
                // starting with a single type byte.
                request.WriteAssociationMessage(this,Phase.Second);
                pduType=0;
                ReadByteValue(Phase.First,ref pduType,TagKind.e);
                if(pduType==2)
                    {
                    PresentationContextNegotiation accept=new PresentationContextNegotiation(pduType);
                    accept.WriteAssociationMessage(this,Phase.First);
                    Connected=true;
                    return true;
                    }
                if(pduType==3)
                    {
                    AssociationRejectPdu reject=new AssociationRejectPdu();
                    reject.WritePdu(this,Phase.First);
                    string message=DescribeRejection(reject.Result,reject.Source,reject.Reason);
                    Transport.Close2();
                    // The transport is closed here and again in the catch below before the
                    // exception is rethrown.
                    throw new DicomException(this,49,message);
                    }
                // For an unexpected PDU type, the transport is left open.
                return false;
                }
            catch (Exception error)
                {
                Logger.LogDirection(this,Phase.Second,LogLevel.L_ERROR,"Connect Failed - message="+error.Message);
                if(Transport!=null)
                    Transport.Close2();
                throw;
                }
        }

    internal override DicomServer GetServer()
		{
        // An outgoing association has no server, so callers of GetServer must handle null.
        return null;
		}
	}
