/// <summary>
/// Exposes a read-only, seekable window of length bytes starting at start within another stream,
/// tracking its own position so several windows can share one base stream.
/// </summary>
internal class SubStream : System.IO.Stream
{
	public SubStream(System.IO.Stream stream, long start, long length)
	{
		this.baseStream = stream;
		this.start = start;
		this.length = length;
	}

	public override bool CanWrite => false;

	public override bool CanRead => true;

	public override bool CanSeek => true;

	public override long Length => this.length;

	public override long Position
	{
		get
		{
			return this.position;
		}
		set
		{
			this.position = value;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Clamps to the bytes left in the window: length 10, position 8, count 5 reads 2; a
		// position past the end reads 0.
		count = (int)System.Math.Max(0L, System.Math.Min((long)count, Length - Position));
		// Locking the shared base stream keeps the seek and the read together when other windows
		// use it concurrently.
		lock (this.baseStream)
		{
			this.baseStream.Seek(Position + this.start, System.IO.SeekOrigin.Begin);
			int num = this.baseStream.Read(buffer, offset, count);
			Position += num;
			return num;
		}
	}

	public override void Flush()
	{
		this.baseStream.Flush();
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		switch (origin)
		{
		case System.IO.SeekOrigin.Begin:
			this.position = offset;
			break;
		case System.IO.SeekOrigin.Current:
			this.position += offset;
			break;
		case System.IO.SeekOrigin.End:
			// Offset is added to Length, so a negative value moves back from the end.
			this.position = Length + offset;
			break;
		}
		return this.position;
	}

	public override void SetLength(long value)
	{
		throw new System.NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new System.NotSupportedException();
	}

	public override void Close()
	{
		// Closing the window closes the shared base stream as well.
		this.baseStream.Close();
	}

	private readonly System.IO.Stream baseStream;

	private readonly long start;

	private long position;

	private readonly long length;
}
