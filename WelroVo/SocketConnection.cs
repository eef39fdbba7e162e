using System.Net.Sockets;
using System.IO;

/// <summary>
/// Pairs a socket with the stream used for its I/O; the stream may wrap another layer over the
/// socket.
/// </summary>
internal class SocketConnection
{
	private Stream stream;
	private readonly Socket socket;

	internal SocketConnection(Socket socket)
	{
		this.socket = socket;
		// The stream owns the socket, so closing the stream closes the socket too.
		SetStream(new NetworkStream(Socket, true));
	}

	internal SocketConnection(Socket socket, Stream stream)
	{
		SetStream(stream);
		this.socket = socket;
	}

	internal Stream Stream()
	{
		return stream;
	}

	internal void SetStream(Stream value)
	{
		stream = value;
	}

	internal Socket Socket
	{
		get
		{
			return socket;
		}
	}

	/// <summary>
	/// Gets the receive timeout of the socket.
	/// </summary>
	public int ReceiveTimeout
	{
		get
		{
			return this.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
		}
	}

	/// <summary>
	/// Sets the receive timeout of the socket.
	/// </summary>
	public void SetReceiveTimeout(int timeout)
	{
		this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
	}

	/// <summary>
	/// Gets the send timeout of the socket.
	/// </summary>
	public int SendTimeout
	{
		get
		{
			return this.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
		}
	}

	/// <summary>
	/// Sets the send timeout of the socket.
	/// </summary>
	public void SetSendTimeout(int timeout)
	{
		this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
	}

	/// <summary>
	/// Closes the stream and then the socket.
	/// </summary>
	public void Close2()
	{
		// The stream is closed before the socket so that buffered data is handled first; a null
		// stream throws here.
		this.Stream().Close();
		if (this.Socket != null)
			this.Socket.Close();
	}

	#region Impl

	public bool IsFaulted()
	{
		bool faulted;
		try
		{
			faulted = false;
		}
		catch
		{
			faulted = true;
		}
		return faulted;
	}

	public void Disconnect()
	{
		try
		{
			// Switching to non-blocking keeps the close from waiting; any failure is swallowed, so
			// this never throws.
			if (this.Socket != null)
				this.Socket.Blocking = false;
			this.Close2();
		}
		catch
		{
		}
	}

	private int GetSocketOption(SocketOptionLevel level, SocketOptionName name)
	{
		return (int)this.Socket.GetSocketOption(level, name);
	}

	#endregion
}
