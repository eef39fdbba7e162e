/*
 * Serves one incoming TCP connection as the accepting side of a DICOM association. The constructor
 * registers the worker in the server's shared associations list. NextMessageId then runs
 * RunAssociation, reports any failure, takes the worker back out of that list, closes the
 * transport and disposes it. RunAssociation records both endpoints and can wrap the stream through
 * the TLS callback. It then reads and checks the first PDU type and calls AddToPDU on the request
 * PDU. Next it builds the association object, lets the server accept or reject it, negotiates
 * presentation contexts and passes incoming commands to the server until one reports pending.
 */
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

internal class AssociationWorker : AssociationHandler
{
	#region Fields (4) 

	internal DicomServer Server;
	/// <summary>
	/// Ends the command loop in RunAssociation once a command reports pending; the failure path in
	/// NextMessageId also sets it.
	/// </summary>
	internal bool IsAccepted = false;
	public Thread Worker = null;
	/// <summary>
	/// May be null, in which case the transport stream is used unwrapped.
	/// </summary>
	internal TlsAcceptor TlsCallback;
	#endregion Fields 

	#region Constructors (1) 

	public AssociationWorker(SocketConnection connection, DicomServer server, TlsAcceptor tlsCallback)
	{
		this.Transport = connection;
		this.Worker = null;
		this.Server = server;
		this.TlsCallback = tlsCallback;
		// The worker is removed from this same list under the same lock in NextMessageId, so both
		// sides must lock the list object itself.
		lock (this.Server.associations)
		{
			this.Server.associations.Add(this);
		}
	}

	#endregion Constructors 

	#region Properties (1) 

	internal DicomAssociation GetAbstractSyntaxes
	{
		get
		{
			// Null until RunAssociation builds the association object.
			return this.Association;
		}
	}
	#endregion Properties 

	#region Methods (6) 

	/// <summary>
	/// Thread body for one connection: the cleanup after the first try runs whether or not the
	/// association failed, and Dispose runs even if removal or closing throws.
	/// </summary>
	public void NextMessageId()
	{
		try
		{
			this.RunAssociation();
		}
		catch (Exception ex)
		{
			// On failure the error is logged locally and to the server logger, raised to the
			// server as an info message with code 1 and as an error event, and IsAccepted is
			// forced true.
			Logger.LogMessage(this, LogLevel.L_ERROR, @"Error Location 2: " + ex.Message);
			DicomServer dicomServer = this.CurrentServer();
			if (dicomServer != null && dicomServer.logger != null)
				dicomServer.logger.LogMessage(this, LogLevel.L_ERROR, @"Error Location 2: " + ex.Message);

			DicomServer dicomServer2 = this.CurrentServer();
			if (dicomServer2 != null)
			{
				dicomServer2.RaiseInfoMessage(1, ex.Message, this.Association);
				dicomServer2.RaiseErrorReceived(ex, this.Association);
			}
			if (this.Transport.Socket != null)
			{
				this.EmitPadding(0, 0);
			}
			this.IsAccepted = true;
		}
		try
		{
			List<AssociationHandler> list = this.CurrentServer().associations;
			lock (list)
			{
				list.Remove(this);
			}
			this.GetTransport().Close2();
		}
		catch (Exception ex2)
		{
			Logger.LogException(null, ex2, "Error in ControllingFunction");
			DicomServer dicomServer3 = this.CurrentServer();
			if (dicomServer3 != null)
				if (dicomServer3.logger != null)
					dicomServer3.logger.LogException(null, ex2, "Error in ControllingFunction");
		}
		finally
		{
			this.Dispose();
		}
	}

	/// <summary>
	/// The stream is wrapped before any PDU is read, so the whole exchange uses the TLS stream when
	/// a callback is set.
	/// </summary>
	private void RunAssociation()
	{
		byte pduType = 0;
		try
		{
			Socket socket = this.Transport.Socket;
			if (socket.RemoteEndPoint != null)
			{
				this.AssociationParameters.Title = (socket.RemoteEndPoint as IPEndPoint).Address.ToString();
				this.AssociationParameters.PageCount = (socket.RemoteEndPoint as IPEndPoint).Port;
			}
			if (socket.LocalEndPoint != null)
			{
				this.AssociationParameters.Subtitle = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
				this.AssociationParameters.Flags = (socket.LocalEndPoint as IPEndPoint).Port;
			}
			string message = "TCP connection from " + this.AssociationParameters.Title + string.Format(", Port : {0:D}  to local port : {1:D}", this.AssociationParameters.PageCount, this.AssociationParameters.Flags);
			Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_LOG, message);
			DicomServer dicomServer = this.CurrentServer();
			if (dicomServer != null && dicomServer.logger != null)
			{
				dicomServer.logger.LogDirection(this, ScanMode.Default, LogLevel.L_LOG, message);
			}
			this.Shutdown();
			TlsAcceptor tlsCallback = this.TlsCallback;
			if (tlsCallback != null)
			{
				// The callback receives the current stream, the remote address stored in Title and
				// the local port stored in Flags, and returns the stream used from here on.
				this.Transport.SetStream(tlsCallback(this.Transport.Stream(), this.AssociationParameters.Title, this.AssociationParameters.Flags));
			}
			pduType = 0;

			AssociationRequestPdu requestPdu = new AssociationRequestPdu(1, this.CurrentServer()?.logger);
			AssociationRequestPdu acceptPdu = new AssociationRequestPdu(2, this.CurrentServer()?.logger);
			this.WriteByte(ScanMode.Default, ref pduType, TagKind.Unbuffered);
			// Any first PDU type other than 1 aborts the association before the request is
			// processed.
			if (pduType != 1)
			{
				throw new DicomException(this, 9, pduType);
			}
			requestPdu.AddToPDU(this, ScanMode.Default);

			if (!this.CurrentServer().AllowExtendedNegotiation)
			{
				// Cleared before the association object and the request event see the negotiated
				// items.
				this.PresentationContexts.Registry.ExtendedNegotiations.Clear();
			}
			// newAssociationType needs a public parameterless constructor; otherwise constructor
			// is null and Invoke throws, and the catch below wraps that error.
			ConstructorInfo constructor = this.CurrentServer().newAssociationType.GetConstructor(Type.EmptyTypes);
			this.Association = (constructor.Invoke(null) as DicomAssociation);
			this.Association.Attach(this.CurrentServer(), this);
			this.Association.Identity = this.UserIdentity;
			this.Association.ConnectionDateTime = DateTime.Now;
			AssociationRequestArgs associationRequestArgs = this.CurrentServer().RaiseAssociationRequest(this.Association);
			if (associationRequestArgs.Rejected)
			{
				Logger.LogDirectional(this, ScanMode.Small, LogLevel.L_LOG, "Association Rejected");
				DicomServer dicomServer2 = this.CurrentServer();
				if (dicomServer2 != null)
					if (dicomServer2.logger != null)
						dicomServer2.logger.LogDirection(this, ScanMode.Small, LogLevel.L_LOG, "Association Rejected");
				// The reject PDU carries the result, source and reason chosen by the request event
				// handler, after which the association is disposed and the method returns without
				// negotiating.
				new AssociationRejectPdu(associationRequestArgs.Result, associationRequestArgs.Source, associationRequestArgs.Reason, this.CurrentServer()?.logger).AddToPDU(this, ScanMode.Small);
				this.Association.Dispose();
				this.GetTransport().Close2();
				return;
			}
			// Must run before the accept PDU is sent, because it fills the chosen transfer
			// syntaxes, reject reasons and registry values that the accept carries.
			this.PrepareContexts();
			acceptPdu.AddToPDU(this, ScanMode.Small);
			// Example: commands A and B are not pending and go to HandleIncomingCommand; command C
			// is pending, so it is not handled and the loop ends.
			while (!this.IsAccepted)
			{
				DicomCommand command = this.ReceiveAssociationReply();
				if (!command.IsPending)
				{
					this.CurrentServer().HandleIncomingCommand(this.Association, command);
				}
				this.IsAccepted = command.IsPending;
			}
			this.Terminated = true;
			this.CurrentServer().RaiseAssociationClosed(this.Association);
			this.Association.Dispose();
			this.GetTransport().Close2();
		}
		catch (Exception ex) when (!(ex is DicomException) || (ex as DicomException).Source == null)
		{
			throw new DicomException(this, ex);
		}
	}

	private void PrepareContexts()
	{
		this.AssociationParameters.CurrentValue = this.AssociationParameters.PrimaryValue;
		using (IEnumerator<DicomContext> enumerator = this.PresentationContexts.GetEnumerator())
		{
			DicomContext current;

			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				current.ItemType = 33;
				// Only contexts whose transfer syntax matches the empty UID string and that have
				// no reject reason get one picked here.
				if (UidString.MatchesString(current.TransferSyntax.SyntaxUid, "") && current.RejectReason == 0)
				{
					bool found = false;
					using (List<string>.Enumerator enumerator2 = AssociationHandler.GetAcceptedTransferSyntaxes(current.AbstractSyntaxItem.SyntaxUid, UidString.FromString("")).GetEnumerator())
					{
						// The server's accepted list sets the preference: with accepted [A, B] and
						// offered [B, A], A is tried first, matches, and stops both loops.
						while (!found && enumerator2.MoveNext())
						{
							UidString syntax = UidString.FromString(enumerator2.Current);
							using (List<ConformanceItem>.Enumerator enumerator3 = current.OfferedSyntaxes.GetEnumerator())
							{
								while (enumerator3.MoveNext())
								{
									ConformanceItem current2 = enumerator3.Current;
									if (UidString.IsSameAs(current2.SyntaxUid, syntax))
									{
										current.TransferSyntax = current2;
										found = true;
										break;
									}
								}
							}
						}
					}
				}
				// Leaves exactly one offered syntax, the chosen one, for each context.
				current.OfferedSyntaxes.Clear();
				ConformanceItem item = new ConformanceItem
				{
					SyntaxUid = current.TransferSyntax.SyntaxUid
				};
				current.OfferedSyntaxes.Add(item);
				if (UidString.MatchesString(current.TransferSyntax.SyntaxUid, "") && current.RejectReason == 0)
				{
					// A context that found no common transfer syntax is marked with reject reason
					// 4.
					current.RejectReason = 4;
				}
			}
		}
		this.PresentationContexts.Registry.ImplementationClass.SyntaxUid = UidString.FromString(DicomGlobal.ImplementationUID);
		this.PresentationContexts.Registry.ImplementationVersion.SyntaxUid = UidString.FromString(DicomGlobal.ImplementationName);
		// The registry's maximum length is set from this handler's MaximumPduLength.
		this.PresentationContexts.Registry.MaxLength.MaxLength = this.MaximumPduLength;
	}

	internal override DicomServer CurrentServer()
	{
		return this.Server;
	}

	internal override void SetLength(long length)
	{
		// Calling this always throws NotSupportedException.
		throw new NotSupportedException();
	}

	internal override void ReadDataSet(DicomDataSet dataSet)
	{
		// Only data sets at nesting level 0 raise the pixel-data event; nested data sets do not.
		if (this.GetNestingLevel() == 0)
		{
			this.CurrentServer().RaiseReceivingPixelData(this.Association, dataSet);
		}
	}
	#endregion Methods 
}
