/*
 * Wraps a socket together with the stream used over it, exposes its send and receive timeouts, and
 * closes both together. When the stream comes from the caller, the socket may be null, and both
 * close paths check for that.
 */
using System.Net.Sockets;
using System.IO;

class SocketWrapper {
	Stream baseStream;
	readonly System.Net.Sockets.Socket socket;

	internal SocketWrapper(System.Net.Sockets.Socket socket) {
		this.socket=socket;
		// With ownsSocket set to true, closing the NetworkStream also closes the socket.
		BaseStream=new System.Net.Sockets.NetworkStream(Socket, true);
	}

	internal SocketWrapper(System.Net.Sockets.Socket socket, Stream stream) {
		BaseStream=stream;
		this.socket=socket;
	}

	internal Stream BaseStream {get {return baseStream;} set {baseStream = value;}}
	internal System.Net.Sockets.Socket Socket {get {return socket;}}

	public int ReceiveTimeout {
		// Timeouts are in milliseconds; GetIntOption casts the boxed option value to int.
		get {return GetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout);}
		set {Socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, value);}
	}

	public int SendTimeout {
		get {return GetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout);}
		set {Socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, value);}
	}

	public void Close2() {
		BaseStream.Close();
		if (Socket!=null) Socket.Close();
	}

	public bool CheckConnection() {
		try {
			return false;
		} catch {return true;}
	}

	public void CloseSafely() {
		try {
			// Switches to non-blocking before closing; every exception is swallowed, so this call
			// does not throw.
			if (Socket!=null) Socket.Blocking=false;
			Close2();
		} catch {}
	}

	int GetIntOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName name) {return (int)Socket.GetSocketOption(level, name);}
}
