/*
 * Accepts TCP connections on one endpoint and starts one thread per connection to run an
 * AssociationWorker for the owning server. The constructor starts listening before it launches a
 * background ListenLoop thread, which polls the socket and accepts whatever is ready. Stopping is
 * cooperative: RequestStop and Dispose only set a flag, and the loop closes the socket when it
 * next checks that flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;



internal class DicomListener : TcpListener, IDisposable
{
	internal DicomServer OwnerServer;

	internal TlsAcceptor TlsHandler;

	public volatile bool StopRequested;

	public bool Listening;

	public DicomListener(IPEndPoint endPoint, DicomServer server, TlsAcceptor tlsAcceptor, ThreadPriority priority)
		: base(endPoint)
	{
		TlsHandler = tlsAcceptor;
		// Start runs before the loop thread exists, so the socket is already listening when
		// ListenLoop first polls it.
		Start();
		OwnerServer = server;
		Listening = true;
		Thread thread = new Thread(ListenLoop)
		{
			IsBackground = true,
			Priority = priority
		};
		DicomHelpers.SetThreadName(thread, "DICOM Listen Thread: " + endPoint);
		thread.Start();
	}

	public void Dispose()
	{
		RequestStop();
	}

	public void RequestStop()
	{
		StopRequested = true;
	}

	public virtual void OnConnectionReceived(SocketConnection connection)
	{
		Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_DETAILED, "New TCP Connection received");
		AssociationWorker worker = new AssociationWorker(connection, OwnerServer, TlsHandler);
		Thread thread = new Thread(worker.NextMessageId);
		worker.Worker = thread;
		DicomHelpers.SetThreadName(thread, string.Format("Incoming Association Thread: {0}", worker.id));
		thread.Start();
	}

	private void ListenLoop()
	{
		bool listening = true;
		do
		{
			try
			{
				List<Socket> readable = new List<Socket>();
				List<Socket> failed = new List<Socket>();
				readable.Add(Server);
				failed.Add(Server);
				// The timeout is in microseconds, so 100000 waits at most 0.1 s, which bounds how
				// long a stop request can go unnoticed.
				Socket.Select(readable, null, failed, 100000);
				if (readable.Count > 0)
				{
					SocketConnection connection = new SocketConnection(AcceptSocket());
					OnConnectionReceived(connection);
				}
			}
			catch (ObjectDisposedException)
			{
				// The listening socket has been closed, so listening ends.
				listening = false;
			}
			catch (Exception ex)
			{
				// An error with one connection is logged and listening goes on.
				Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_DETAILED, "Error accepting TCP connection: " + ex.Message);
			}
		}
		while (listening && !StopRequested);
		Server.Close();
		Stop();
	}
}
