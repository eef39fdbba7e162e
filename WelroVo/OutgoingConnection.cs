/*
 * Opens an outgoing DICOM association and reports whether the peer accepted it. ConnectTo goes
 * through ConnectUsing, which checks the initiator license, to Connect. Connect builds a transport
 * from a supplied stream, a supplied socket or a new socket, and adds it to the shared list of
 * active associations. It then sends the association request and reads the reply's PDU type.
 * CurrentServer returns the host server, whose logger, when present, receives a copy of each log
 * line.
 */
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;



internal sealed class OutgoingConnection : AssociationHandler, IDisposable
{
	internal DicomContextCollection DefaultContexts;

	internal DicomServer HostServer;

	internal OutgoingConnection(DicomAssociation association, DicomServer server)
	{
		Association = association;
		HostServer = server;
	}

	/// <summary>
	/// Exceptions from base disposal or from closing the transport are logged to both loggers
	/// rather than rethrown.
	/// </summary>
	public override void Dispose()
	{
		try
		{
			base.Dispose();
			GetTransport().Close2();
		}
		catch (Exception ex)
		{
			Logger.LogException(null, ex, "Error Disposing Socket");
			CurrentServer()?.logger?.LogException(null, ex, "Error Disposing Socket");
		}
	}

	internal DicomContextCollection BuildContexts(UidString contexts)
	{
		DicomContextCollection dicomContextCollection = new DicomContextCollection();
		dicomContextCollection.AddDefaults(UidString.ToStringValue(contexts));

		return dicomContextCollection;
	}

	public bool ConnectTo(string host, int port, string callingAeTitle, string calledAeTitle, UidString contexts)
	{
		// Uses the default address family, no local bind, and the association's own TLS callback
		// to wrap the network stream.
		return ConnectUsing(host, port, null, null, callingAeTitle, calledAeTitle, contexts, DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(Association.OnInitiateTls), "");
	}

	public bool ConnectUsing(string host, int port, Socket socket, Stream stream, string callingAeTitle, string calledAeTitle, UidString contexts, AddressFamily addressFamily, TlsInitiator tlsInitiator, string localAddress = "")
	{
		LicenseEnforcer.EnsureInitiatorLicensed();
		return Connect(host, port, socket, stream, callingAeTitle, calledAeTitle, contexts, addressFamily, tlsInitiator, localAddress);
	}

	internal bool Connect(string host, int port, Socket socket, Stream stream, string callingAeTitle, string calledAeTitle, UidString contexts, AddressFamily addressFamily, TlsInitiator tlsInitiator, string localAddress)
	{
		bool result = false;
		try
		{
			AssociationParameters.Title = host;
			AssociationParameters.Subtitle = "";
			AssociationParameters.Flags = 0;
			Logger.LogDirectional(this, ScanMode.Small, LogLevel.L_DETAILED, "About to create socket");
			Logger.LogFormatted(this, ScanMode.Small, LogLevel.L_DETAILED, "Connecting to  " + host + ", Port : {0:D}", port);
			CurrentServer()?.logger?.LogDirection(this, ScanMode.Small, LogLevel.L_DETAILED, "About to create socket");
			CurrentServer()?.logger?.LogFormatInt(this, ScanMode.Small, LogLevel.L_DETAILED, "Connecting to  " + host + ", Port : {0:D}", port);

			// A supplied stream is used as it is, with no connect step; otherwise a supplied
			// socket, or a new one, is connected and wrapped.
			if (stream == null)
			{
				if (socket == null)
				{
					socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
					if (!string.IsNullOrEmpty(localAddress))
					{
						try
						{
							// Port 0 lets the operating system choose the local port; a bind
							// failure is only logged, and the connect proceeds unbound.
							socket.Bind(new IPEndPoint(IPAddress.Parse(localAddress), 0));
						}
						catch (Exception ex)
						{
							Logger.LogMessage(null, LogLevel.L_ERROR, "Failed to bind ougoing DICOM connection to local IP " + localAddress + ": " + ex.Message);
							CurrentServer()?.logger?.LogMessage(null, LogLevel.L_ERROR, "Failed to bind ougoing DICOM connection to local IP " + localAddress + ": " + ex.Message);
						}
					}
					socket.Connect(DicomHelpers.ResolveHostAddresses(host, addressFamily), port);
				}
				// The NetworkStream owns the socket, so closing the stream closes it; the TLS
				// callback receives it with the host and port, and its return value becomes the
				// transport stream.
				stream = tlsInitiator(new NetworkStream(socket, true), host, port);
			}

			Transport = new SocketConnection(socket, stream);
			List<SocketConnection> associations = GetActiveAssociations();
			// The list is shared across associations, so additions happen under a lock on it.
			lock (associations)
			{
				GetActiveAssociations().Add(Transport);
			}
			// With only a stream passed in, the transport has no socket and the port logged is 0.
			int localPort = Transport.Socket != null ? ((IPEndPoint)Transport.Socket.LocalEndPoint).Port : 0;
			Logger.LogFormatted(this, ScanMode.Small, LogLevel.L_DETAILED, "Socket connected, outgoing Port : {0:D}", localPort);
			CurrentServer()?.logger?.LogFormatInt(this, ScanMode.Small, LogLevel.L_DETAILED, "Socket connected, outgoing Port : {0:D}", localPort);

			// Stream-only transports have no socket and skip this step.
			if (Transport.Socket != null)
			{
				Shutdown();
			}

			AssociationHandler.AssociationRequestPdu request = new AssociationHandler.AssociationRequestPdu(1, CurrentServer()?.logger);
			// Preset DefaultContexts win when any are present; otherwise the contexts come from
			// the UID string argument.
			if (DefaultContexts != null && DefaultContexts.AnyPresent)
			{
				PresentationContexts = DefaultContexts;
			}
			else
			{
				PresentationContexts = BuildContexts(contexts);
			}
			AssociationParameters.BackupValue = ViewerState.TrimmedText.FromString(callingAeTitle);
			AssociationParameters.PrimaryValue = ViewerState.TrimmedText.FromString(calledAeTitle);
			PresentationContexts.Registry.ImplementationClass.SyntaxUid = UidString.FromString(DicomGlobal.ImplementationUID);
			PresentationContexts.Registry.ImplementationVersion.SyntaxUid = UidString.FromString(DicomGlobal.ImplementationName);
			PresentationContexts.Registry.MaxLength.MaxLength = MaximumPduLength;
			request.AddToPDU(this, ScanMode.Small);
			byte b = 0;
			// The reply's PDU type is read into b; in DICOM, 2 is an association accept and 3 is a
			// reject.
			WriteByte(ScanMode.Default, ref b, TagKind.Unbuffered);

			if (b == 2)
			{
				// Handles the accept with the request PDU class, built from the received type byte
				// and run in ScanMode.Default rather than the sending ScanMode.Small, then marks
				// the association open.
				new AssociationHandler.AssociationRequestPdu(b, CurrentServer()?.logger).AddToPDU(this, ScanMode.Default);
				IsOpen = true;
				result = true;
			}
			else if (b == 3)
			{
				AssociationHandler.AssociationRejectPdu reject = new AssociationHandler.AssociationRejectPdu(0, 0, 0, CurrentServer()?.logger);
				reject.AddToPDU(this, ScanMode.Default);
				// The reject's result, source and reason become the message of a DicomException
				// with code 49, which is thrown after the transport is closed.
				string message = DescribeAssociationResult(reject.result, reject.source, reject.Reason);
				Transport.Close2();
				throw new DicomException(this, 49, message);
			}
			else
			{
				result = false;
			}
		}
		catch (Exception ex)
		{
			Logger.LogDirectional(this, ScanMode.Small, LogLevel.L_ERROR, "Connect Failed - message=" + ex.Message);
			CurrentServer()?.logger?.LogDirection(this, ScanMode.Small, LogLevel.L_ERROR, "Connect Failed - message=" + ex.Message);
			// Transport is null when the failure came before it was created, such as a failed
			// connect; otherwise it is closed before the exception is rethrown unchanged.
			if (Transport != null)
			{
				Transport.Close2();
			}
			throw;
		}
		return result;
	}

	internal override DicomServer CurrentServer()
	{
		return HostServer;
	}

	internal override void SetLength(long length)
	{
		throw new NotSupportedException();
	}
}
