/*
 * Pairs a socket with the stream used for its data and exposes the socket's timeouts through
 * socket options. CloseAll closes the stream and then the socket. Shutdown does the same after
 * turning off blocking, and ignores any exception.
 */
using System.IO;
using System.Net.Sockets;

internal class SocketConnection
{
    internal SocketConnection(Socket socket)
    {
        connection = socket;
        // The field must be set first, because Connection reads it; ownsSocket true makes closing
        // this stream also close the socket.
        this.DataStream = new NetworkStream(this.Connection, true);
    }

    internal SocketConnection(Socket socket, Stream stream)
    {
        this.DataStream = stream;
        connection = socket;
    }

    internal Stream DataStream
    {
        get
        {
            return dataStream;
        }
        set
        {
            dataStream = value;
        }
    }

    internal Socket Connection
    {
        get
        {
            return connection;
        }
    }

    /// <summary>
    /// Values are in milliseconds, as the socket option defines them, and 0 means no timeout.
    /// </summary>
    public int ReceiveTimeout
    {
        get
        {
            return this.GetIntOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
        }
        set
        {
            this.Connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, value);
        }
    }

    public int SendTimeout
    {
        get
        {
            return this.GetIntOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
        }
        set
        {
            this.Connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, value);
        }
    }

    public void CloseAll()
    {
        // The stream is closed regardless of the socket, so DataStream must be non-null here; the
        // socket is closed only when present.
        this.DataStream.Close();
        if (this.Connection != null)
        {
            this.Connection.Close();
        }
    }

    public bool HasFailed()
    {
        return false;
    }

    public void Shutdown()
    {
        try
        {
            if (this.Connection != null)
            {
                // Any exception from this step or from CloseAll is swallowed, so Shutdown never
                // throws.
                this.Connection.Blocking = false;
            }
            this.CloseAll();
        }
        catch
        {
        }
    }

    private int GetIntOption(SocketOptionLevel level, SocketOptionName name)
    {
        return (int)this.Connection.GetSocketOption(level, name);
    }

    private Stream dataStream;

    private readonly Socket connection;
}
