/// <summary>
/// Pairs a socket with a Stream used for I/O. The one-argument constructor creates a NetworkStream
/// that owns the socket, so closing the stream also closes the socket. The two-argument form
/// accepts any stream, and the socket may be null, which Close2 and Disconnect check for. The
/// timeout properties read and write socket-level options in milliseconds. Close2 closes the stream
/// first and then the socket. Disconnect switches the socket to non-blocking before closing and
/// swallows any exception.
/// </summary>
internal class SocketStream
{
    readonly System.Net.Sockets.Socket socket;
    internal SocketStream(System.Net.Sockets.Socket socket)
    {
        this.socket = socket;
        this.Stream = new System.Net.Sockets.NetworkStream(this.Socket, true);
    }
    internal SocketStream(System.Net.Sockets.Socket socket, System.IO.Stream stream)
    {
        this.Stream = stream;
        this.socket = socket;
    }

    internal System.IO.Stream Stream { get; set; }
    internal System.Net.Sockets.Socket Socket
    {
        get { return this.socket; }
    }
    public int ReceiveTimeout
    {
        get { return this.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout); }
        set { this.Socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, value); }
    }
    public int SendTimeout
    {
        get { return this.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout); }
        set { this.Socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, value); }
    }

    public void Close2()
    {
        this.Stream.Close();
        if (this.Socket != null)
            this.Socket.Close();
    }
    public bool TryDisconnect()
    {
        try
        {
            return false;
        }
        catch { }

        return true;
    }
    public void Disconnect()
    {
        try
        {
            if (this.Socket != null)
                this.Socket.Blocking = false;
            this.Close2();
        }
        catch { }
    }

    int GetSocketOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName option)
    {
        return (int)this.Socket.GetSocketOption(level, option);
    }
}
