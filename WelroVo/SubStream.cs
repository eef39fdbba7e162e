using System;
using System.IO;
using System.Linq;
using WelroVo;

// Wrapper over stream to provide a substream of a longer one (without copying)
class SubStream : Stream
{
    private readonly Stream stream;
    private readonly long offset;
    private long pos;
    private readonly long length;

    /// <summary>
    /// Reads map position 0 to offset in the underlying stream; maxLength is the expected size of
    /// the stretch.
    /// </summary>
    public SubStream(Stream strm, long offset, long maxLength)
    {
        this.stream = strm;
        this.offset = offset;
        this.length = maxLength;

        var maxLengthTest = strm.Length - offset;

        // Only checked when the stream ends early but still has data past offset; an empty or
        // past-end tail keeps maxLength unchanged.
        if (maxLengthTest > 0 && maxLengthTest < maxLength)
        {
            // Stream is shorter than expected - accept it only if it ends with a sequence delimiter
            var startpos = strm.Position;
            var bytes = new byte[8];
            // Inspects the last 8 bytes of the available data for the sequence delimiter marker
            // with a zero length.
            var pos = startpos + maxLengthTest - 8;
            strm.Position = pos;
            strm.Read(bytes, 0, 8);
            // Restores the caller's position so building the view does not move the underlying
            // stream.
            strm.Position = startpos;
            var testBytes = new byte[] { 0xfe, 0xff, 0xdd, 0xe0, 0, 0, 0, 0 };
            if (!bytes.SequenceEqual(testBytes))
            {
                throw new DicomException(999, "Data is shorter than expected");
            }
            // The view is shortened to the data that actually exists, so reads stop at the real
            // end.
            this.length = maxLengthTest;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return false;
        }
    }

    public override bool CanRead
    {
        get
        {
            return true;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return true;
        }


    }

    public override long Length
    {
        get
        {
            return length;
        }
    }

    public override long Position
    {
        get
        {
            return pos;
        }
        set
        {
            pos = value;
        }
    }

    /// <summary>
    /// Clamping count keeps reads from running past this view into data that follows it.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int result;

        // Stream can be read-only, but Decompress may not be able to deal exact length (even if it's limited itself within)
        // and we hence need to adapt.. This was the issue with the SampleType2GrayCharLS image
        count = (int)Math.Max(0, Math.Min(count, Length - Position));
        // A predictable way to support multithreaded accesses - Streams can e.g be FileStreams, which is not threadsafe
        lock(stream)
        {
            // The underlying position is reset on every read under the lock because other views
            // may share the same stream.
            stream.Position = Position + this.offset;
            result = stream.Read(buffer, offset, count);
        }
        Position = Position + result;
        return result;
    }

    public override void Flush()
    {
        stream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Begin:
                pos = offset;
                break;
            case SeekOrigin.Current:
                pos += offset;
                break;
            case SeekOrigin.End:
                // The offset is added to Length here, so a negative value moves backwards
                // from the end.
                pos = Length + offset;
                break;
        }
        return pos;
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override void Close()
    {
        stream.Close();
    }




}
