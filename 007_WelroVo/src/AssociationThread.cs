/*
 * Runs one accepted DICOM association on the server side. The constructor adds the session to the
 * server's associations list, and LoadAbstractSyntaxes drives its lifetime through RunAssociation
 * before removing it, closing the connection and disposing. RunAssociation records the endpoints
 * and applies optional TLS. It then requires an associate request (PDU type 1), creates the
 * server's configured DicomAssociation type and asks the server whether to accept. An accepted
 * association gets its transfer syntaxes negotiated and an accept PDU, then loops handing commands
 * to the server until an outcome signals closure; a rejected one gets a reject PDU.
 */
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

internal class AssociationThread : AssociationSession
{
	internal DicomServer server;

	/// <summary>
	/// RunAssociation's command loop runs while this is false; it is also set after a failure.
	/// </summary>
	internal bool closed;

	public Thread WorkerThread;

	internal TlsAcceptor tlsAcceptor;

	/// <summary>
	/// The add to server.associations is made under that list's lock and is undone in
	/// LoadAbstractSyntaxes.
	/// </summary>
	public AssociationThread(SocketConnection socketConnection, DicomServer dicomServer, TlsAcceptor acceptor)
	{
		closed = false;
		connection = socketConnection;
		WorkerThread = null;
		server = dicomServer;
		tlsAcceptor = acceptor;
		lock (server.associations)
		{
			server.associations.Add(this);
		}
	}

	/// <summary>
	/// Worker entry point. A failure is logged and reported to the server as an info message and an
	/// error event, then WriteEmptyTag(0, 0) is called; cleanup runs either way, its exceptions are
	/// swallowed, and Dispose always runs last.
	/// </summary>
	public void LoadAbstractSyntaxes()
	{
		try
		{
			RunAssociation();
		}
		catch (Exception ex)
		{
			Logger.Log(this, LogLevel.L_ERROR, "Error Location 2: " + ex.Message);
			DicomServer dicomServer = GetServer();
			if (dicomServer != null)
			{
				dicomServer.RaiseInfoMessage(1, ex.Message, association);
				dicomServer.RaiseErrorReceived(ex, association);
			}
			WriteEmptyTag(0, 0);
			closed = true;
		}
		try
		{
			List<AssociationSession> sessions = GetServer().associations;
			lock (sessions)
			{
				sessions.Remove(this);
			}
			GetConnection().CloseAll();
		}
		catch
		{
		}
		finally
		{
			Dispose();
		}
	}

	private void RunAssociation()
	{
		try
		{
			Socket socket = connection.Connection();
			// Title and PageCount take the remote address and port, Subtitle and Flags the local
			// ones; each pair is set only when its endpoint exists.
			if (socket.RemoteEndPoint != null)
			{
				parameters.Title = (socket.RemoteEndPoint as IPEndPoint).Address.ToString();
				parameters.PageCount = (socket.RemoteEndPoint as IPEndPoint).Port;
			}
			if (socket.LocalEndPoint != null)
			{
				parameters.Subtitle = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
				parameters.Flags = (socket.LocalEndPoint as IPEndPoint).Port;
			}
			string message = "TCP connection from " + parameters.Title + string.Format(", Port : {0:D}  to local port : {1:D}", parameters.PageCount, parameters.Flags);
			Logger.LogDirection(this, Priority2.Lowest, LogLevel.L_LOG, message);
			StartAssociation();
			// TLS replaces the connection's data stream before any PDU is read, using the remote
			// address and local port.
			if (tlsAcceptor != null)
			{
				connection.DataStream(tlsAcceptor.Invoke(connection.DataStream(), parameters.Title, parameters.Flags));
			}
			byte pduType = 0;
			AssociationAcknowledge request = new AssociationAcknowledge(1);
			AssociationAcknowledge accept = new AssociationAcknowledge(2);
			((DicomDataCodec)this).ReadByteValue(Priority2.Lowest, ref pduType, ReadOptions.e);
			// Any first PDU other than an associate request throws a DicomException with code 9
			// and the byte read.
			if (pduType != 1)
			{
				throw new DicomException((DicomDataCodec)this, 9, pduType);
			}
			request.ProcessAssociation(this, Priority2.Lowest);
			if (!GetServer().AllowExtendedNegotiation)
			{
				presentationContexts.registry.b.Clear();
			}
			// newAssociationType needs a public parameterless constructor, since
			// GetConstructor(Type.EmptyTypes) finds only that one.
			ConstructorInfo constructor = GetServer().newAssociationType.GetConstructor(Type.EmptyTypes);
			association = constructor.Invoke(null) as DicomAssociation;
			association.Attach(GetServer(), this);
			association.Identity = userIdentity;
			// The handler's Rejected flag chooses the path; a rejection reply carries its Result,
			// Source and Reason.
			AssociationRequestArgs requestArgs = GetServer().RaiseAssociationRequest(association);
			if (requestArgs.Rejected)
			{
				Logger.LogDirection(this, Priority2.Low, LogLevel.L_LOG, "Association Rejected");
				new AssociationReject
				{
					RejectResult = requestArgs.Result,
					RejectSource = requestArgs.Source,
					RejectReason = requestArgs.Reason
				}.WriteReject(this, Priority2.Low);
			}
			else
			{
				BuildAcceptedContexts();
				accept.ProcessAssociation(this, Priority2.Low);
				while (!closed)
				{
					// An outcome whose flag a is false goes to ProcessCommand; a true flag ends
					// the loop unprocessed.
					AssociationOutcome outcome = NegotiateAssociation(association);
					if (!outcome.a)
					{
						GetServer().ProcessCommand(association, outcome);
					}
					closed = outcome.a;
				}
				hasFailed = true;
				GetServer().RaiseAssociationClosed(association);
			}
			association.Dispose();
			GetConnection().CloseAll();
		}
		catch (Exception ex) when (!(ex is DicomException) || (ex as DicomException).b == null)
		{
			throw new DicomException((DicomDataCodec)this, ex);
		}
	}

	/// <summary>
	/// A context with no accepted syntax and no reject reason takes the first entry of
	/// GetOfferedSyntaxes that the peer also offered. For example, local list [A, B] against peer
	/// offers [B, A] picks A, because the outer loop follows the local order.
	/// </summary>
	private void BuildAcceptedContexts()
	{
		// The reply echoes the called AE title received in the request.
		parameters.CurrentValue = parameters.PrimaryValue;
		foreach (DicomContext context in presentationContexts)
		{
			context.ItemType = 33;
			if (DicomUid.c(context.AcceptedTransferSyntax.Uid, "") && context.RejectReason == 0)
			{
				foreach (string syntax in GetOfferedSyntaxes(context.AbstractSyntaxItem.Uid, DicomUid.b("")))
				{
					DicomUid syntaxUid = DicomUid.b(syntax);
					bool found = false;
					foreach (PresentationContextAcceptItem offered in context.OfferedTransferSyntaxes)
					{
						if (DicomUid.c(offered.Uid, syntaxUid))
						{
							context.AcceptedTransferSyntax = offered;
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
			// The offered list is cut to one item holding the accepted syntax, or an empty UID
			// when none matched.
			context.OfferedTransferSyntaxes.Clear();
			PresentationContextAcceptItem acceptedItem = new PresentationContextAcceptItem();
			acceptedItem.Uid = context.AcceptedTransferSyntax.Uid;
			context.OfferedTransferSyntaxes.Add(acceptedItem);
			// A context still without a syntax gets reject reason 4.
			if (DicomUid.c(context.AcceptedTransferSyntax.Uid, "") && context.RejectReason == 0)
			{
				context.RejectReason = 4;
			}
		}
		presentationContexts.registry.e.Uid = DicomUid.b(DicomGlobal.ImplementationUID);
		presentationContexts.registry.d.Uid = DicomUid.b(DicomGlobal.ImplementationName);
		presentationContexts.registry.f.ui = maxPduLength;
	}

	internal override DicomServer GetServer()
	{
		return server;
	}

	/// <summary>
	/// The server's ReceivingPixelData event fires only when GetReadLimit() returns 0.
	/// </summary>
	internal override void PrepareDataSet(DicomDataSet dataSet)
	{
		if (GetReadLimit() == 0)
		{
			GetServer().RaiseReceivingPixelData(association, dataSet);
		}
	}
}
