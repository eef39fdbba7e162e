using System;
using System.IO;

using WelroVo;

/// <summary>
/// Wraps a stream shared by several users, closing it when the last reference is released
/// and providing synchronized positioned block reads.
/// </summary>
internal class SynchronizedStream : Stream
{
    /// <summary>
    /// The internal encoded data stream
    /// </summary>
    private Stream encoded_stream;

    /// <summary>
    /// When set, the internal stream is not closed on release of the last reference.
    /// </summary>
    private bool is_closing;

    /// <summary>
    /// The current number of connections to the stream.
    /// </summary>
    private int connection_count;
    
    /// <summary>
    /// Constructs a shared stream around the specified stream.
    /// </summary>
    /// <param name="a_encoded_stream">Encoded representation of DICOM data</param>
    internal SynchronizedStream(Stream a_encoded_stream)
    {
        encoded_stream = a_encoded_stream;
        // The creating user holds the first reference. Each Retain adds one, and each Close
        // releases one.
        connection_count = 1;
        is_closing = false;
    }

    /// <summary>
    /// Replaces a shared stream over a file with a new one opened on the same file by name,
    /// releasing this user's reference to the old one; other streams are kept as they are.
    /// </summary>
    internal static void ReopenFile(ref SynchronizedStream stream)
    {
        Stream reopened = DicomHelpers.ReopenFileStream(stream.encoded_stream);
        if (reopened != stream.encoded_stream)
        {
            stream.Close();
            stream = new SynchronizedStream(reopened);
        }
    }

    /// <summary>
    /// Increments the number of connections to the stream.
    /// </summary>
    private void incrementConnectionCount()
    {
        connection_count++;
    }

    /// <summary>
    /// Releases one connection and closes the internal stream when none remain.
    /// </summary>
    private void internalClose()
    {
        connection_count--;
        // The inner stream closes only on the transition to zero, and only when is_closing is not
        // set.
        if (connection_count == 0 && !is_closing)
            encoded_stream.Close();
    }

    /// <summary>
    /// Adds a reference to the shared stream.
    /// </summary>
    /// <returns> This stream. </returns>
    internal SynchronizedStream Retain()
    {
        // Each call must be matched by exactly one Close, or the inner stream stays open.
        incrementConnectionCount();
        return this;
    }

    /// <summary>
    /// Gets a value indicating whether the current stream supports reading
    /// </summary>
    public override bool CanRead
    {
        get
        {
            return encoded_stream.CanRead;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current stream supports seeking
    /// </summary>
    public override bool CanSeek
    {
        get
        {
            return encoded_stream.CanSeek;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current stream supports writing
    /// </summary>
    public override bool CanWrite
    {
        get
        {
            return encoded_stream.CanWrite;
        }
    }

    /// <summary>
    /// Clears all buffers for this stream and causes any buffered data to be written to the underlying device
    /// </summary>
    public override void Flush()
    {
        encoded_stream.Flush();
    }

    /// <summary>
    /// Gets the length in bytes of the stream
    /// </summary>
    public override long Length
    {
        get
        {
            return encoded_stream.Length;
        }
    }

    /// <summary>
    /// Gets or sets the position within the current stream
    /// </summary>
    public override long Position
    {
        get
        {
            return encoded_stream.Position;
        }
        set
        {
            encoded_stream.Position = value;
        }
    }

    /// <summary>
    /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read
    /// </summary>
    /// <param name="buffer"> An array of bytes. </param>
    /// <param name="offset"> The offset in buffer at which to begin storing the data read from the current stream </param>
    /// <param name="count"> The maximum number of bytes to be read from the current stream </param>
    /// <returns></returns>
    public override int Read(byte[] buffer, int offset, int count)
    {
        return encoded_stream.Read(buffer, offset, count);
    }

    /// <summary>
    /// Sets the position within the current stream.
    /// </summary>
    /// <param name="offset"> A byte offset relative to the origin parameter </param>
    /// <param name="origin"> A value of type SeekOrigin indicating the reference point used to obtain the new position </param>
    public override long Seek(long offset, SeekOrigin origin)
    {
        return encoded_stream.Seek(offset, origin);
    }

    /// <summary>
    /// Sets the length of the current stream
    /// </summary>
    /// <param name="value"> The desired length of the current stream in bytes </param>
    public override void SetLength(long value)
    {
        encoded_stream.SetLength(value);
    }

    /// <summary>
    /// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written
    /// </summary>
    /// <param name="buffer"> An array of bytes </param>
    /// <param name="offset"> The zero-based byte offset in buffer at which to begin copying bytes to the current stream </param>
    /// <param name="count"> The number of bytes to be written to the current stream </param>
    public override void Write(byte[] buffer, int offset, int count)
    {
        encoded_stream.Write(buffer, offset, count);
    }

    /// <summary>
    /// Releases one reference to the stream, closing the internal stream when no references remain
    /// </summary>
    public override void Close()
    {
        lock (encoded_stream)
        {
            // The guard keeps extra Close calls from driving the count below zero. Once it reaches
            // zero, further calls do nothing.
            if (connection_count > 0)
                internalClose();
        }
    }

    /// <summary>
    /// Reads the requested number of bytes in a single read.
    /// </summary>
    /// <param name="streamPosition">
    /// Specifies the the position where the stream should seek to before copying the bytes.
    /// </param>
    /// <param name="bytesrequested">
    /// Specifies the number of bytes requested.
    /// </param>
    /// <returns> 
    /// Returns a byte array containing the bytes read.
    /// </returns>
    internal byte[] ReadBytes(long streamPosition, uint bytesrequested)
    {
        // The range is validated before any buffer is allocated, so a request past the end throws
        // without seeking or allocating.
        checkAvailable(streamPosition, bytesrequested);
        byte[] buf = DicomUtilities.AllocateBytes(bytesrequested);
        // The seek and the read must happen under the same lock. Otherwise another caller could
        // move the shared position between them, and this read would come from the wrong offset.
        lock (this)
        {
            Seek(streamPosition, SeekOrigin.Begin);
            // The count is cast to int for Read, so a request must fit in a single array. A
            // partial read throws rather than returning a short buffer.
            if (Read(buf, 0, (int) bytesrequested) != bytesrequested)
            {
                throw new DicomException(504);
            }
        }
        return buf;
    }

    /// <summary>
    /// Reads the requested number of unsigned short values in chunks of bytes.
    /// </summary>
    /// <param name="streamPosition">
    /// Specifies the the position where the stream should seek to before copying the bytes.
    /// </param>
    /// <param name="bytesrequested">
    /// Specifies the number of unsigned short values requested.
    /// </param>
    /// <returns>
    /// Returns the ushort array containing the values read.
    /// </returns>
    internal ushort[] ReadUInt16Array(long streamPosition, uint bytesrequested)
    {
        // The count is widened to long before doubling, so a large uint count cannot overflow
        // before it is compared against the remaining length.
        checkAvailable(streamPosition, (long) bytesrequested * 2);
        ushort[] bufArray = DicomUtilities.AllocateUShorts(bytesrequested);
        int bufArrayPosition = 0;
        // The lock covers both the seek and every chunk read, so the whole array comes from one
        // contiguous range even when callers share this stream.
        lock (this)
        {
            Seek(streamPosition, SeekOrigin.Begin);
            byte[] buf;
            int chunkSize, bytesToCopy;
            buf = DicomUtilities.AllocateBytes(65536u);
            long byteCount = ((long) bytesrequested * 2); // * 2 because ushorts
            while (byteCount > 0)
            {
                // The stream is read in blocks of at most 64 KiB through one reused buffer. For
                // 80000 bytes this gives chunks of 65536 and then 14464 bytes, after which
                // byteCount reaches zero and the loop ends.
                chunkSize = (int) Math.Min(byteCount, 65536L);
                // A short read of any chunk throws instead of retrying, so the inner stream must
                // return the full count in one call. Values copied before the failure are
                // discarded with the array.
                if (Read(buf, 0, chunkSize) != chunkSize)
                    throw new DicomException(504);

                bytesToCopy = chunkSize;
                // Buffer.BlockCopy takes byte offsets even for a ushort destination, so
                // bufArrayPosition counts bytes written, not array elements. For 40000 values
                // (80000 bytes), the first chunk copies 65536 bytes and the next starts at byte
                // 65536.
                System.Buffer.BlockCopy(buf, 0, bufArray, bufArrayPosition, bytesToCopy);
                bufArrayPosition += bytesToCopy;
                byteCount -= chunkSize;
            }
        }
        return bufArray;
    }

    /// <summary>
    /// Reads chunks of bytes returning an unsigned int array of the requested number of values.    
    /// </summary>
    /// <param name="streamPosition"> 
    /// Specifies the the position where the stream should seek to before copying the bytes.
    /// </param>
    /// <param name="bytesrequested">
    /// Specifies the number of unsigned int values requested.
    /// </param>
    /// <returns>
    /// Returns the unsigned int array containing the values read.
    /// </returns>
    internal uint[] ReadUInt32Array(long streamPosition, uint bytesrequested)
    {
        // The count is widened to long before multiplying by 4, so the byte total cannot wrap
        // around.
        checkAvailable(streamPosition, (long)bytesrequested * 4);
        uint[] bufArray = DicomUtilities.AllocateUInts(bytesrequested);
        int bufArrayPosition = 0;
        lock (this)
        {
            Seek(streamPosition, SeekOrigin.Begin);
            byte[] buf;
            int chunkSize, bytesToCopy;
            buf = DicomUtilities.AllocateBytes(65536u);
            long byteCount = ((long)bytesrequested * 4); // * 4 because uints
            while (byteCount > 0)
            {
                // Chunks are capped at 64 KiB. For 80000 bytes this gives 65536 then 14464.
                chunkSize = (int)Math.Min(byteCount, 65536L);
                if (Read(buf, 0, chunkSize) != chunkSize)
                    throw new DicomException(504);
                bytesToCopy = chunkSize;
                // Offsets here are in bytes. For 20000 uints (80000 bytes), the second chunk lands
                // at byte 65536, which is element 16384.
                System.Buffer.BlockCopy(buf, 0, bufArray, bufArrayPosition, bytesToCopy);
                bufArrayPosition += bytesToCopy;
                byteCount -= chunkSize;
            }
        }
        return bufArray;
    }

    /// <summary>
    /// Ensures the stream holds the given number of bytes from the given position onwards.
    /// </summary>
    private void checkAvailable(long streamPosition, long byteCount)
    {
        // The available length is measured from the given position, not from the current one. With
        // Length 100 and position 90, at most 10 bytes pass this check.
        if (byteCount > Length - streamPosition)
            throw new DicomException(504);
    }
}
