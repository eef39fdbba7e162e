using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using WelroVo;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

internal class DicomListener : TcpListener, IDisposable
{
    internal DicomServer HostServer;
    internal TlsAcceptor TlsHandler;
    public volatile bool StopRequested;

    private readonly Thread listenThread;
    public bool IsRunning;


    public DicomListener( IPEndPoint endPoint, DicomServer server, TlsAcceptor tlsHandler) : base(endPoint)
		{
        TlsHandler = tlsHandler;
        // Listening begins before the server is set and the thread starts, so the loop always has
        // a bound socket.
        Start();
		HostServer= server;
		IsRunning = true;
		ThreadStart start=new ThreadStart(ListenLoop);
		listenThread = new Thread(start);
		listenThread.IsBackground = true;
		ImageUtilities.a(listenThread, "DICOM Listen Thread: " + endPoint);
		listenThread.Start();
		}
    public void Dispose()
        {
        RequestStop();
        }

	public void RequestStop()
		{
		StopRequested = true;
		}

    public virtual void HandleConnection(SocketWrapper connection)
		{
        Logger.LogDirection(null,Phase.First, LogLevel.L_DETAILED, "New TCP Connection received");
		IncomingAssociation session=new IncomingAssociation(connection,HostServer, TlsHandler);
		// Each incoming session runs on its own foreground thread, which can keep the process
		// alive after the listener stops.
		Thread thread=new Thread(session.GetSupportedAbstractSyntaxes);
		session.WorkerThread= thread;
		ImageUtilities.a(thread, string.Format("Incoming Association Thread: {0}", session.Id));
		thread.Start();
		}

	private void ListenLoop()
		{
		bool listening= true;
		do
			{
			try
				{
				List<Socket> readList=new List<Socket>();
				List<Socket> errorList=new List<Socket>();
				readList.Add(Server);
				errorList.Add(Server);
				// Waits at most 100000 microseconds (0.1 s) per pass, so StopRequested is checked
				// about ten times a second even when no client connects.
				Socket.Select(readList,null,errorList,100000);
				if(readList.Count>0)
					{
					SocketWrapper connection=new SocketWrapper(AcceptSocket());
					HandleConnection(connection);
					}
				}
			catch
				{
				listening= false;
				}
			}
		while(listening && !StopRequested);
		// Reached both on a stop request and after a failure, so the listening socket is always
		// released once the loop exits.
		Server.Close();
		Stop();
		}
	}

internal class AssociationStream : Stream
	{
	private readonly FragmentedValueCodec codec;
	private readonly Phase direction;

    public AssociationStream(FragmentedValueCodec codec,Phase direction)
		{
		this.codec=codec;
		this.direction=direction;
		}

	/// <summary>
	/// A stream carries one direction only: Phase.First reads and Phase.Second writes.
	/// </summary>
	public override bool CanRead
		{
		get
			{
			return direction==Phase.First;
			}
		}

	public override bool CanSeek
		{
		get
			{
			return false;
			}
		}

	public override bool CanWrite
		{
		get
			{
			return direction==Phase.Second;
			}
		}

	public override long Length
		{
		get
			{
			// No real length is known for a streamed value, so int.MaxValue is reported.
			return 0x7fffffff;
			}
		}

	public override long Position
		{
		set
			{
			throw new NotSupportedException();
			}
		get
			{
			throw new NotSupportedException();
			}
		}

	public override void Flush()
		{
		codec.WriteValue(TagKind.Default2,direction,true);
		}

    public override int Read(byte[] buffer, int offset, int count)
		{
		if(!codec.IsEncapsulatedValue())
			{
			return 0;
			}
		// Reports the bytes actually read, fewer than count when less data remains, or 0 once the
		// value is no longer encapsulated.
		count=(int)codec.ReadBytesChecked(buffer,(uint) count,TagKind.Default2,false);
		return count;
		}

    public override long Seek(long offset, SeekOrigin origin)
		{
		throw new NotSupportedException();
		}

	public override void SetLength(long value)
		{
		throw new NotSupportedException();
		}

    public override void Write(byte[] buffer, int offset, int count)
		{
		codec.WriteBytes(buffer,(uint) count,TagKind.Default2,direction);
		}
	}

internal class OrientationEntry : System.IComparable
	{
	internal string Direction;
	internal double Distance;

    internal OrientationEntry(DicomAttribute attribute,int index,System.Drawing.Drawing2D.Matrix matrix)
		{
		// Reads the components at index+1 and index+4, so the attribute must hold at least index+5
		// values.
		System.Drawing.SizeF size=new System.Drawing.SizeF(ImageUtilities.ParseFloat(attribute.GetValueAt(index+1)),ImageUtilities.ParseFloat(attribute.GetValueAt(index+4)));
		size=MatrixExtensions.TransformSize(matrix,size);
        float width = size.Width;
		// Each index owns two adjacent labels: the even slot for a zero or negative component, the
		// odd slot for a positive one. Index 1 with width 3.0 picks slot 3.
		Direction=DicomGlobal.DirectionStrings[(index*2)+(width>0?1:0)];
		Distance=System.Math.Abs(width);
		}

	internal OrientationEntry(double value,int index)
		{
		Direction=DicomGlobal.DirectionStrings[(index*2)+(value>0?1:0)];
		Distance=System.Math.Abs(value);
		}

	public int CompareTo(object other) 
		{
        double distance=System.Math.Abs(Distance);
		// The gap in distance is scaled by 100000 before truncation, so the larger distance sorts
		// first and gaps under 0.00001 compare as equal; distances 2.5 and 1.0 give
		// (1.0-2.5)*100000 = -150000, putting 2.5 ahead.
		return (int)((System.Math.Abs(((OrientationEntry)other).Distance)-distance)*100000);
		}
    }
