/*
 * Accepts incoming TCP connections for a DicomServer on a background thread. The constructor
 * starts listening and launches ListenLoop, which polls the listening socket and passes each
 * accepted socket, wrapped in a SocketTransport, to OnConnectionReceived, which runs an
 * AcceptedConnection on its own thread. Stopping is cooperative: RequestStop and Dispose only set
 * a flag, which the loop checks after each poll before closing the listener.
 */
using WelroVo;
using WelroVo.Enums;
using ValreTix.Security;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
internal class ServerConfig : TcpListener, IDisposable
{
	internal DicomServer Owner;
	private Thread listenThread;
	/// <summary>
	/// Volatile so that a write from another thread is seen by the listen thread's loop condition.
	/// </summary>
	public volatile bool StopRequested;
	public bool IsListening;
	internal ITlsServerSecurity TlsSecurity;
	public ServerConfig(IPEndPoint endPoint, DicomServer owner, ITlsServerSecurity tlsSecurity) : base(endPoint)
	{
		this.TlsSecurity = tlsSecurity;
		// The listener must be started before ListenLoop runs, because the loop selects on
		// base.Server and calls AcceptSocket.
		this.Start();
		this.Owner = owner;
		this.IsListening = true;
		ThreadStart start = new ThreadStart(this.ListenLoop);
		this.listenThread = new Thread(start);
		this.listenThread.IsBackground = true;
		DicomUtilities.SetThreadName(this.listenThread, "DICOM Listen Thread: " + endPoint.ToString());
		this.listenThread.Start();
	}
	public void RequestStop()
	{
		this.StopRequested = true;
	}
	public void Dispose()
	{
		this.RequestStop();
	}
	public virtual void OnConnectionReceived(SocketTransport transport)
	{
		Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_DETAILED, "New TCP Connection received");
		AcceptedConnection connection = new AcceptedConnection(transport, this);
		// The worker thread is stored on the connection before it starts.
		Thread thread = new Thread(new ThreadStart(connection.DefaultAbstractSyntaxes));
		connection.WorkerThread = thread;
		DicomUtilities.SetThreadName(thread, "Incoming Association Thread");
		thread.Start();
	}
	private void ListenLoop()
	{
		bool running = true;
		do
		{
			try
			{
				List<Socket> list = new List<Socket>();
				List<Socket> list2 = new List<Socket>();
				list.Add(base.Server);
				list2.Add(base.Server);
				// The timeout is in microseconds, so 100000 is 0.1 s; this bounds how long a stop
				// request waits. After Select, list is emptied unless a connection is pending.
				Socket.Select(list, null, list2, 100000);
				if (list.Count > 0)
				{
					this.OnConnectionReceived(new SocketTransport(base.AcceptSocket()));
				}
			}
			catch (ObjectDisposedException)
			{
				// The listening socket is gone, so the loop ends and the listener is then closed.
				running = false;
			}
			catch (Exception ex)
			{
				// Any other exception, including one thrown from OnConnectionReceived, is logged and
				// the loop keeps listening.
				Logger.LogDirectional(null, LogCategory.Incoming, LogLevel.L_DETAILED, "Error accepting TCP connection: " + ex.ToString());
			}
		}
		while (running && !this.StopRequested);
		base.Server.Close();
		this.Stop();
	}
}
