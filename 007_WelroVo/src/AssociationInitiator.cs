/*
 * Opens the requesting side of a DICOM association. It builds or reuses a socket and stream, lets
 * the TLS callback wrap a fresh network stream, and registers the connection in the shared
 * openConnections list. It then sends an associate request (PDU type 1) carrying the AE titles and
 * presentation contexts, and reads one PDU type byte from the reply. Type 2 marks the session open
 * and returns true, type 3 is turned into a thrown DicomException, and any other type returns
 * false.
 */
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

internal sealed class AssociationInitiator : AssociationSession, IDisposable
{
	/// <summary>
	/// Proposed contexts; Connect uses them only when non-null and AnyPresent, otherwise it builds
	/// defaults for the SOP class.
	/// </summary>
	internal DicomContextCollection requestedContexts;

	internal AssociationInitiator(DicomAssociation owner)
	{
		association = owner;
	}

	/// <summary>
	/// Exceptions from either step are swallowed, so Dispose never throws; if base.Dispose throws,
	/// CloseAll is skipped.
	/// </summary>
	public override void Dispose()
	{
		try
		{
			base.Dispose();
			GetConnection().CloseAll();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns a new collection filled by AddDefaults from the value DicomUid.c derives from the
	/// SOP class.
	/// </summary>
	internal DicomContextCollection CreateDefaultContexts(DicomUid sopClass)
	{
		DicomContextCollection contexts = new DicomContextCollection();
		contexts.AddDefaults(DicomUid.c(sopClass));
		return contexts;
	}

	/// <summary>
	/// No existing socket or stream, the global default address family, and a TLS callback bound to
	/// the owner's WrapWithTls.
	/// </summary>
	public bool Connect(string host, int port, string callingAE, string calledAE, DicomUid sopClass)
	{
		return Connect(host, port, null, null, callingAE, calledAE, sopClass, DicomGlobal.DefaultIpAddressFamily, new TlsInitiator(association.WrapWithTls));
	}

	/// <summary>
	/// Transport precedence: a supplied stream is used as is, with no TLS step; otherwise a
	/// supplied socket is wrapped; otherwise a new TCP socket tries each resolved address of host
	/// until one connects.
	/// </summary>
	public bool Connect(string host, int port, Socket socket, Stream stream, string callingAE, string calledAE, DicomUid sopClass, AddressFamily addressFamily, TlsInitiator tlsInitiator)
	{
		bool accepted = false;
		LicenseGuard.EnsureInitiatorLicensed();
		try
		{
			parameters.Title = host;
			parameters.Subtitle = "";
			parameters.Flags = 0;
			Logger.LogDirection(this, Priority2.Low, LogLevel.L_DETAILED, "About to create socket");
			Logger.LogFormatInt(this, Priority2.Low, LogLevel.L_DETAILED, "Connecting to  " + host + ", Port : {0:D}", port);
			if (stream == null)
			{
				if (socket == null)
				{
					socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
					IPAddress[] addresses = DicomUtilities.ResolveHostAddresses(host, addressFamily);
					socket.Connect(addresses, port);
				}
				// Passing true makes the network stream own the socket, so closing the stream
				// closes the socket too.
				NetworkStream networkStream = new NetworkStream(socket, true);
				stream = tlsInitiator.Invoke(networkStream, host, port);
			}
			connection = new SocketConnection(socket, stream);
			// openConnections is shared, so additions happen under its lock.
			lock (openConnections)
			{
				openConnections.Add(connection);
			}
			// In the stream-only case there is no socket, so the logged port is 0 and
			// StartAssociation is skipped.
			int localPort = connection.Connection() != null ? (connection.Connection().LocalEndPoint as IPEndPoint).Port : 0;
			Logger.LogFormatInt(this, Priority2.Low, LogLevel.L_DETAILED, "Socket connected, outgoing Port : {0:D}", localPort);
			if (connection.Connection() != null)
			{
				StartAssociation();
			}
			AssociationAcknowledge request = new AssociationAcknowledge(1);
			if (requestedContexts != null && requestedContexts.AnyPresent)
			{
				presentationContexts = requestedContexts;
			}
			else
			{
				presentationContexts = CreateDefaultContexts(sopClass);
			}
			// The calling AE goes into BackupValue and the called AE into PrimaryValue; the
			// acceptor copies PrimaryValue into CurrentValue for its reply.
			parameters.BackupValue = ViewerState.TrimmedText.FromString(callingAE);
			parameters.PrimaryValue = ViewerState.TrimmedText.FromString(calledAE);
			presentationContexts.registry.e.Uid = DicomUid.b(DicomGlobal.ImplementationUID);
			presentationContexts.registry.d.Uid = DicomUid.b(DicomGlobal.ImplementationName);
			presentationContexts.registry.f.ui = maxPduLength;
			request.ProcessAssociation(this, Priority2.Low);
			// Blocks until the first byte of the peer's reply, its PDU type, arrives.
			byte pduType = 0;
			((DicomDataCodec)this).ReadByteValue(Priority2.Lowest, ref pduType, ReadOptions.e);
			if (pduType == 2)
			{
				AssociationAcknowledge response = new AssociationAcknowledge(pduType);
				response.ProcessAssociation(this, Priority2.Lowest);
				isOpen = true;
				accepted = true;
			}
			else if (pduType == 3)
			{
				// WriteReject reads the reject body here. Its result, source and reason become the
				// message of a code 49 DicomException, which the outer catch logs and rethrows.
				AssociationReject reject = new AssociationReject();
				reject.WriteReject(this, Priority2.Lowest);
				string reason = DescribeRejection((int)reject.RejectResult, (int)reject.RejectSource, (int)reject.RejectReason);
				connection.CloseAll();
				throw new DicomException((DicomDataCodec)this, 49, reason);
			}
			else
			{
				// The connection stays open in this case.
				accepted = false;
			}
		}
		catch (Exception ex)
		{
			Logger.LogDirection(this, Priority2.Low, LogLevel.L_ERROR, "Connect Failed - message=" + ex.Message);
			if (connection != null)
			{
				connection.CloseAll();
			}
			throw;
		}
		return accepted;
	}

	/// <summary>
	/// An initiator has no server.
	/// </summary>
	internal override DicomServer GetServer()
	{
		return null;
	}
}
