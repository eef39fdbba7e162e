/*
 * Presents a read-only window of another stream, from start for length bytes, with its own
 * position. Each Read first seeks the shared base stream to start plus position, so several
 * windows can read one base stream in turn.
 */
using System;
using System.IO;
using System.Linq;

internal class SubStream : Stream
{
    private readonly Stream baseStream;
    private readonly long start;
    private long position;
    private readonly long length;

    public SubStream(Stream stream, long start, long length)
    {
        this.baseStream = stream;
        this.start = start;
        this.length = length;
        // Rejects windows that overrun the base stream: a base length of 100 with start 90 and
        // length 20 leaves only 10 bytes, so it throws.
        if (this.baseStream.Length - this.start < length)
            throw new Exception("Data is shorter than expected");
    }

    public override bool CanWrite { get { return false; } }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return true; } }
    public override long Length { get { return this.length; } }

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
        // Clamps reads to the window end; at or past the end count becomes zero.
        count = (int)Math.Max(0, Math.Min(count, Length - Position));
        // Locking the base stream stops one caller's seek and read from interleaving with another
        // window's seek on the same stream.
        lock (this.baseStream)
        {
            this.baseStream.Seek(Position + this.start, SeekOrigin.Begin);
            var result = this.baseStream.Read(buffer, offset, count);
            Position += result;
            return result;
        }
    }

    public override void Flush()
    {
        this.baseStream.Flush();
    }

    /// <summary>
    /// Positions are not range-checked here; the base stream is only touched when Read runs.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Current:
                this.position += offset;
                break;
            case SeekOrigin.Begin:
                this.position = offset;
                break;
            case SeekOrigin.End:
                // Offset is added to the end: Length 100 and offset -10 give position 90.
                this.position = Length + offset;
                break;
        }
        return this.position;
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Closes the base stream itself, which ends it for every other window and reader that shares
    /// it.
    /// </summary>
    public override void Close()
    {
        this.baseStream.Close();
    }
}
