/*
 * Encodes and decodes pixel data with byte-oriented run-length coding, as a codec derived from
 * SimpleCodec. Compress splits each sample into byte segments, most significant byte first. It
 * run-length codes every segment row by row into one buffer, after a 64-byte header that holds the
 * segment count and one offset per segment. Decompress reads that header back and expands each
 * segment into its byte positions in a flat byte buffer. That buffer is then block-copied into the
 * destination array when the destination is not already bytes.
 */
using System;
using System.IO;
using System.Drawing;

using WelroVo;
using WelroVo.DicomCodecs;



// Following classes are for image compression and decompression. Several codecs are
// (de)constructed in this manner

#region RLE 
///////////////////////
// class RleCodec
//
// Compress and decompress an image (as SimpleCodec) 
// using the RLE algorithm.

class RleCodec : SimpleCodec
{
    /// <summary>
    /// States of the per-row encoder: Idle before the first byte of a row, Literal2 while counting
    /// identical bytes, and Repeat while counting differing bytes.
    /// </summary>
    private enum RunState{Literal2, Repeat, Idle}

    #region Constructors

    internal RleCodec() : base(32, false)
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Each row is coded on its own, so no run ever crosses a row boundary. Worked example: the row
    /// A A A B C becomes FE A 01 B C, where FE (-2) repeats A three times and 01 copies the two
    /// bytes B and C.
    /// </summary>
    public override void Compress(CompressionArguments args)
    {
        // Number of bytes per sample, for example 2 when BitsAllocated is 16.
        uint sizebytes = (uint)(args.BitsAllocated + 7) / 8;
        Array source = args.SourceArray;
        byte[] encoding;

        // The source is viewed as little-endian bytes, so the highest byte of a sample sits at the
        // highest offset within that sample.
        if (source is byte[])
        {
            encoding = (byte[])source;
        }
        else if (source is ushort[])
        {
            encoding = DicomHelpers.UShortsToByteCopy(source as ushort[]);
        }
        else
        {
            encoding = DicomHelpers.IntsToByteCopy(source as int[]);
        }

        // The output buffer holds the worst case: two bytes per input byte plus the header and a pad.
        byte[] buffer = DicomHelpers.CreateByteArray((uint)(encoding.Length * 2L + 65));

        var size = args.Size;
        int w = size.Width;
        int h = size.Height;
        // Encoded data starts after the 64-byte header. The header has room for the segment count
        // plus fifteen 4-byte offsets.
        int pos = 64;
        BitConverter.GetBytes((uint)args.Planes * sizebytes).CopyTo(buffer, 0); //nbr of segments

        uint numbytes = (uint)(args.BitsAllocated + 7) / 8;

        uint stride;
        uint planeStride;

        // With interleaved planes (Planarconfig 0), consecutive pixels of one plane are
        // Planes*numbytes bytes apart. Otherwise each plane is a contiguous block of w*h samples.
        if (args.Planarconfig == 0)
        {
            stride = (uint)(args.Planes * numbytes);
            planeStride = numbytes;
        }
        else
        {
            stride = sizebytes;
            planeStride = (uint)(w * h * sizebytes);
        }

        for (uint plane = 0; plane < args.Planes; plane++)
        {
            for (uint nbyte = 0; nbyte < sizebytes; nbyte++)
            {
                // Starts at the last byte of the first sample, so segment 0 of each plane holds
                // the most significant bytes.
                uint index = plane * planeStride + sizebytes - nbyte - 1;

                // Offset of this segment in the header
                BitConverter.GetBytes(pos).CopyTo(buffer, ((int)(plane * sizebytes + nbyte) + 1) * 4);

                for (uint row = 0; row < h; row++)
                {
                    byte repeatByte = 0;
                    int count = 0;
                    // State and count are reset for every row, so the run state never carries over
                    // from one row to the next.
                    RunState state = RunState.Idle;

                    for (uint column = 0; column < w; column++)
                    {
                        byte byteValue = encoding[(int)index];
                        // index is advanced before the switch, so the current byte now sits at
                        // index - stride. The literal copies below subtract from index with this
                        // in mind.
                        index += stride;

                        switch (state)
                        {
                            // Repeat sequence ongoing
                            case RunState.Literal2:
                            {
                                // count is capped so a replicate run never exceeds 128 bytes. That
                                // is the most that -(count-1) can express, as the control byte
                                // 0x81.
                                if (byteValue == repeatByte && count <= 127)
                                {
                                    count++;
                                }
                                else if (count != 1)
                                {
                                    // A different byte ends a run of at least two. The run is
                                    // emitted as the control byte 1-count followed by the value,
                                    // and the new byte starts a fresh count of 1.
                                    buffer[pos++] = (byte)(-(count - 1));
                                    buffer[pos++] = repeatByte;
                                    count = 1;
                                }
                                else
                                {
                                    // A single byte followed by a different one starts a literal
                                    // run covering both bytes, so count becomes 2.
                                    state = RunState.Repeat;
                                    count++;
                                }

                                break;
                            }

                            // Run of differing bytes ongoing
                            case RunState.Repeat:
                            {
                                if (byteValue != repeatByte && count <= 126)
                                {
                                    count++;
                                }
                                else
                                {
                                    int literalCount;
                                    int nextCount;

                                    // A count of 126 or less here means the current byte equals
                                    // the previous one, so a repeat begins. The literal drops
                                    // those two bytes, and they seed the next replicate count of
                                    // 2. Otherwise the literal hit its length limit: all 127
                                    // counted bytes are flushed and the current byte starts a new
                                    // count of 1.
                                    if (count <= 126)
                                    {
                                        literalCount = count - 1;
                                        nextCount = 2;
                                    }
                                    else
                                    {
                                        literalCount = count;
                                        nextCount = 1;
                                    }

                                    state = RunState.Literal2;
                                    buffer[pos++] = (byte)(literalCount - 1);

                                    if (stride == 1)
                                    {
                                        // The first literal byte lies count+1 positions before
                                        // index, because index already points past the current
                                        // byte.
                                        Array.Copy(encoding, (int)(index - count - 1), buffer, pos, literalCount);
                                    }
                                    else
                                    {
                                        for (int i = 0; i < literalCount; i++)
                                        {
                                            buffer[pos + i] = encoding[index + (i - count - 1) * stride];
                                        }
                                    }

                                    pos += literalCount;
                                    count = nextCount;
                                }

                                break;
                            }

                            // Read first byte of the row
                            case RunState.Idle:
                            {
                                count = 1;
                                state = RunState.Literal2;
                                break;
                            }
                        }

                        // Remembers this byte so the next byte can be compared with it.
                        repeatByte = byteValue;
                    }

                    // Terminate sequence at the end of the row
                    if (state == RunState.Literal2)
                    {
                        buffer[pos++] = (byte)(-(count - 1));
                        buffer[pos++] = repeatByte;
                    }
                    else if (state == RunState.Repeat)
                    {
                        // A pending literal run at the end of the row includes the last byte, so
                        // the copy begins count positions before index.
                        buffer[pos++] = (byte)(count - 1);

                        if (stride == 1)
                        {
                            Array.Copy(encoding, (int)(index - count), buffer, pos, count);
                        }
                        else
                        {
                            for (int i = 0; i < count; i++)
                            {
                                buffer[pos + i] = encoding[index + (i - count) * stride];
                            }
                        }

                        pos += count;
                    }
                }
            }
        }

        // Segments must have even length, so an odd total is padded with 128, the no-op control
        // byte that the decoder skips.
        if ((pos & 1) != 0)
        {
            buffer[pos++] = 128;
        }

        // Write encoded data
        args.DestinationStream.Write(buffer, 0, pos);
    }

    public override void Decompress(DecompressionArguments args)
    {
        byte[] encoded;
        byte[] decoded;

        // The whole encoded stream is read into memory, because segment offsets are absolute
        // positions in it.
        if (args.SourceStream is MemoryStream)
        {
            encoded = ((MemoryStream)args.SourceStream).ToArray();
        }

        else
        {
            encoded = DicomHelpers.CreateByteArray(args.SourceStream.Length);
            args.SourceStream.Seek(0, SeekOrigin.Begin);
            args.SourceStream.Read(encoded, 0, (int)args.SourceStream.Length);
        }

        // Non-byte destinations are decoded into a byte buffer 2 or 4 times the element count,
        // then block-copied at the end.
        if (args.DestinationArray is byte[])
        {
            decoded = (byte[])args.DestinationArray;
        }

        else if (args.DestinationArray is ushort[])
        {
            decoded = DicomHelpers.CreateByteArray(args.DestinationArray.Length * 2);
        }
        else
        {
            decoded = DicomHelpers.CreateByteArray(args.DestinationArray.Length * 4);
        }
      
        uint numBytes = (uint)(args.BitsAllocated + 7) / 8;

        // Error 61 is thrown when the header is too short, or when the segment count cannot be
        // matched to Planes*numBytes.
        if (encoded.Length < 4)
            throw new DicomException(61);

        uint numSeg    = BitConverter.ToUInt32(encoded, 0);
        Size size      = args.Size;
        uint sizebytes = (uint)size.Width * (uint)size.Height;

        if (numSeg != args.Planes * numBytes)
        {
            // A single segment for 16-bit data is accepted by treating the data as one byte stream
            // twice as long as the pixel count.
            if (numSeg == 1 && numBytes == 2)
            {
                numBytes = 1;
                sizebytes *= 2;
            }
            else
                throw new DicomException(61);
        }

        // The buffer must hold the count plus one 4-byte offset per segment.
        if (encoded.Length < ((long)numSeg + 1) * 4)
            throw new DicomException(61);

        sizebytes *= numBytes;
        uint numPlanes = numSeg / numBytes;
        uint sampleBytes = numBytes;

        uint val_stride;
        uint planeStride;

        if (args.Planarconfig == 0)
        {
            val_stride = (uint)(args.Planes * sampleBytes);
            planeStride = sampleBytes;
        }
        else
        {
            val_stride = numBytes;
            planeStride = sizebytes;
        }

        // This is the end of one segment's destination positions: samples per plane times
        // val_stride. With interleaved planes it equals the whole decoded image size.
        uint pixelStride = sizebytes * val_stride / numBytes;

        for(uint plane=0; plane<numPlanes; plane++)
        {
            for (int nbyte = 0; nbyte < numBytes; nbyte++)
            {
                uint index = 0;
                int dest_seg_pos = (int)(plane*planeStride + numBytes - nbyte - 1);
                // The offset of segment k is read at byte (k+1)*4, matching what Compress writes.
                uint src_pos = BitConverter.ToUInt32(encoded, (int)(plane*numBytes + nbyte + 1)*4);

                while(index < pixelStride && src_pos < encoded.Length)
                {
                    // The control byte is read as signed. A value 0..127 copies n+1 literal bytes,
                    // -1..-127 repeats the next byte 1-n times, and -128 does nothing.
                    int n = (sbyte)encoded[(int)src_pos++];

                    if (n < 0)
                    {
                        if (n != -128)
                        {
                            // Encoded 
                            n = -n + 1;

                            if (src_pos >= encoded.Length)
                                break;

                            byte val = encoded[src_pos++];

                            for (int i=0; i<n; i++)
                            {
                                // Writes past pixelStride or past the buffer are skipped silently,
                                // so truncated or oversized runs do not throw.
                                if (index < pixelStride && dest_seg_pos + index < decoded.Length)
                                {
                                    decoded[dest_seg_pos + index] = val;
                                    index += val_stride;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Run of bytes
                        n++;
                        for (int i=0; i<n; i++)
                        {
                            if (index < pixelStride && src_pos < encoded.Length && dest_seg_pos + index < decoded.Length)
                            {
                                decoded[dest_seg_pos + index] = encoded[src_pos++];
                                index += val_stride;
                            }
                        }

                    }
            
                } // while(index . . . .
            }

        } // for(plane . . .

        // Copies the little-endian bytes into the ushort or int destination.
        if (!(args.DestinationArray is byte[]))
        {
            Buffer.BlockCopy(decoded, 0, args.DestinationArray, 0, decoded.Length);
        }

    }

    #endregion
}

#endregion
