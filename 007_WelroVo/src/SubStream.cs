using System;
using System.IO;
using System.Linq;
using System.Threading;

internal class SubStream : Stream
{
    private readonly Stream _baseStream;
    private readonly long _start;
    private long _position;
    private readonly long _length;

    // cases: there is no undefined length bot there are 6 extra bytes for the end marker
    // or there is undefined length with whatever came after it. This is the case we have to calculate
    public SubStream(Stream baseStream, long start, long length)
    {
        _baseStream = baseStream;
        _start = start;

        _length = length;
        // data can't exceed the underlying stream size
        long ll = _baseStream.Length - _start;
        // The requested length runs past the end of the base stream, which is accepted only when
        // the stream ends in the eight-byte end marker.
        if (ll < length)
        {
            // search for the marker
            byte[] marker = {0xfe,0xff,0xdd,0xe0,0,0,0,0};
            // The search reads relative to the base stream's current position, not to start, and
            // restores that position afterwards.
            long pos = baseStream.Position;
            byte[] bytes = new byte[8];
            // Example: 100 bytes available from position 500 puts the marker check at 592.
            long marker_start = pos + ll - 8;
            baseStream.Position = marker_start;
            baseStream.Read(bytes, 0, 8);
            baseStream.Position = pos;

            if (!bytes.SequenceEqual(marker))
                throw new Exception("Data is shorter than expected");
            // Clamp to what the base stream really holds.
            _length = ll;
            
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
            return _length;
        }
    }

    public override long Position
    {
        get
        {
            return _position;
        }

        set
        {
            _position = value;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            // Never reads past the view's end; a position at or beyond Length gives a count of
            // zero.
            count = (int)Math.Max(0, Math.Min(count,Length - Position));
            // Views share one base stream, so seek and read must happen under the same lock or
            // another view could move it in between.
            Monitor.Enter(_baseStream);
            _baseStream.Seek(Position + _start, SeekOrigin.Begin);
            int retVal = _baseStream.Read(buffer, offset, count);
            Position += retVal;
            return retVal;
        }
        finally
        {
            Monitor.Exit(_baseStream);
        }
    }

    public override void Flush()
    {
        _baseStream.Flush();
    }
 
    public override long Seek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {

            case SeekOrigin.Current:
                _position += offset;
                break;
            case SeekOrigin.Begin:
                _position = offset;
                break;
            case SeekOrigin.End:
                // The offset is added, so a negative offset counts back from the end.
                _position = Length + offset;
                break;
            default:
                break;
        }
        return _position;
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
        // Closing the view closes the shared base stream too.
        _baseStream.Close();
    }
}
