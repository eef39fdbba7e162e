/*
 * Encodes and decodes image frames in the DICOM RLE layout: a 64-byte header with a segment count
 * and segment offsets, followed by PackBits-style segments, one per byte of each sample of each
 * plane. Compress flattens the source array to bytes, encodes every row of every byte lane
 * separately and writes the result to a stream. Decompress loads the whole source, checks the
 * header against the frame geometry and scatters each segment's bytes into a byte buffer. That
 * buffer is copied into a wider destination array at the end. In both directions segment 0 of a
 * sample maps to its highest-order byte.
 */
using System;
using System.IO;
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;

/// <summary>
/// Implements RLE codec
/// </summary>
internal class RleCodec : SimpleCodec
{
    /// <summary>
    /// Encoder state within one row: Initial before the first byte, then whether the bytes not yet
    /// emitted form a repeat run or a literal run.
    /// </summary>
    private enum RunKind
    {
        Replicate,
        Literal,
        Initial
    }

    internal RleCodec() : base(32, false)
    {
    }

    /// <summary>
    /// Decompresses RLE frame
    /// </summary>
    /// <param name="args">Arguments</param>
    public override void Decompress(DecompressionArguments args)
    {
        byte[] source;
        byte[] destination;
        uint bytesPerSample;
        uint segments;
        uint bytesPerPlane;
        uint planes;
        uint sampleSize;
        uint pixelStride;
        uint planeLength;
        uint segmentLimit;

        // The whole compressed frame is held in memory because segment offsets are absolute
        // positions within it.
        if (args.SourceStream is MemoryStream)
            source = ((MemoryStream)args.SourceStream).ToArray();
        else
        {
            source = ImageUtilities.NewByteArray(args.SourceStream.Length);
            args.SourceStream.Seek(0, SeekOrigin.Begin);
            args.SourceStream.Read(source, 0, (int)args.SourceStream.Length);
        }

        // For ushort and int destinations, decoding goes into a byte buffer of the same byte size,
        // which is copied over at the end.
        if (args.DestinationArray is byte[])
            destination = (byte[])args.DestinationArray;
        else if (args.DestinationArray is ushort[])
            destination = ImageUtilities.NewByteArray(args.DestinationArray.Length * 2);
        else
            destination = ImageUtilities.NewByteArray(args.DestinationArray.Length * 4);

        // Rounds up, so 12 bits allocated gives 2 bytes.
        bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
        if (source.Length < 4)
            throw new DicomException(61);
        segments = BitConverter.ToUInt32(source, 0);
        Size size = args.Size;
        bytesPerPlane = (uint)(size.Width * size.Height * (long)bytesPerSample);

        // Expects one segment per byte of each sample per plane, so 3 planes of 8-bit data need 3
        // segments.
        if (segments != args.Planes * (long)bytesPerSample)
        {
            // a single segment holding 16 bit data is read as 8 bit data of twice the length
            if (segments != 1 || bytesPerSample != 2)
                throw new DicomException(61);
            // Treating the data as bytes doubles the plane length and leaves one segment for the
            // plane.
            bytesPerSample = 1;
            bytesPerPlane *= 2;
        }

        // The header must hold the count plus one 4-byte offset per segment.
        if ((segments + 1L) * 4L > source.Length)
            throw new DicomException(61);

        planes = segments / bytesPerSample;
        sampleSize = bytesPerSample;
        // With planar config 0 the samples are interleaved, so successive bytes of one lane lie
        // Planes*sampleSize apart and planes start sampleSize apart; otherwise each plane is a
        // contiguous block.
        if (args.Planarconfig == 0)
        {
            pixelStride = (uint)(args.Planes * (long)sampleSize);
            planeLength = sampleSize;
        }
        else
        {
            pixelStride = bytesPerSample;
            planeLength = bytesPerPlane;
        }
        // Byte span a segment may cover; for interleaved 8-bit RGB this is W*H*1*3/1 = 3WH,
        // written at offsets p, p+3, p+6 and so on.
        segmentLimit = bytesPerPlane * pixelStride / bytesPerSample;

        for (int plane = 0; plane < planes; plane++)
        {
            for (int sampleByte = 0; sampleByte < bytesPerSample; sampleByte++)
            {
                uint written = 0;
                // For 16-bit data, sampleByte 0 writes byte 1 and sampleByte 1 writes byte 0 of
                // each little-endian sample.
                int start = (int)(plane * (long)planeLength + bytesPerSample - sampleByte - 1);
                // Reads the offset of segment plane*bytesPerSample+sampleByte from header slot
                // index+1, just after the count.
                uint position = BitConverter.ToUInt32(source, (int)(plane * (long)bytesPerSample + sampleByte + 1) * 4);

                // A segment stops once its span is filled or the source ends, so overlong or
                // truncated segments are cut off.
                while (written < segmentLimit && position < source.Length)
                {
                    sbyte rleToken = (sbyte)source[position++];
                    // A token n from 0 to 127 copies the next n+1 bytes literally.
                    if (rleToken >= 0)
                    {
                        for (int n = 0; n <= rleToken; n++)
                        {
                            if (written < segmentLimit && position < source.Length && start + (long)written < destination.Length)
                            {
                                destination[start + (long)written] = source[position++];
                                written += pixelStride;
                            }
                        }
                    }
                    else if (rleToken != -128)
                    {
                        // A repeat token with no value byte after it ends the segment.
                        if (position >= source.Length)
                            break;
                        // A token from -1 to -127 repeats the next byte 1-n times, so -3 gives
                        // four copies; -128 is skipped as a no-op.
                        int repeatCount = -rleToken;
                        byte repeatByte = source[position++];
                        for (int n = 0; n <= repeatCount; n++)
                        {
                            if (written < segmentLimit && start + (long)written < destination.Length)
                            {
                                destination[start + (long)written] = repeatByte;
                                written += pixelStride;
                            }
                        }
                    }
                }
            }
        }

        // BlockCopy moves the raw bytes into the ushort or int array in memory order.
        if (!(args.DestinationArray is byte[]))
            Buffer.BlockCopy(destination, 0, args.DestinationArray, 0, destination.Length);
    }

    /// <summary>
    /// Compresses frame to RLE format
    /// </summary>
    /// <param name="args">Arguments</param>
    public override void Compress(CompressionArguments args)
    {
        byte[] source;
        byte[] writer;
        uint bytesPerPixel = (uint)(args.BitsAllocated + 7) / 8u;
        Array o = args.SourceArray;

        // Wider arrays are flattened to a byte copy so every lane can be addressed by byte offset.
        if (o is byte[])
            source = (byte[])o;
        else if (o is ushort[])
            source = ImageUtilities.UShortsToBytesCopy((ushort[])o);
        else
            source = ImageUtilities.IntsToBytesCopy((int[])o); // default image type Int32

        // max size of compressed segments is twice the input, plus the segment header
        writer = ImageUtilities.NewByteArray((long)source.Length * 2 + 64);
        Size s = args.Size;
        int width = s.Width;
        s = args.Size;
        int height = s.Height;
        // stride is the output cursor, and its value is also stored as each segment's offset.
        int stride = 64; // offset in bytes to first compressed segment

        // Write the number of segments for this frame in the first 4 bytes
        BitConverter.GetBytes((uint)args.Planes * bytesPerPixel).CopyTo(writer, 0);
        uint sampleSize = (uint)((args.BitsAllocated + 7) / 8);

        uint step;
        uint planeLength;
        // Same layout rules as Decompress: step is the distance between successive bytes of a
        // lane, and planeLength is the distance between planes.
        if (args.Planarconfig == 0)
        {
            step = (uint)(args.Planes * (long)sampleSize);
            planeLength = sampleSize;
        }
        else
        {
            // individual color bands are stored separately
            step = bytesPerPixel;
            planeLength = (uint)(width * height * bytesPerPixel);
        }

        for (uint plane = 0; plane < args.Planes; plane++)
        {
            for (uint sampleByte = 0; sampleByte < bytesPerPixel; sampleByte++)
            {
                // sampleByte 0 starts at the sample's highest-order byte, matching the decoder.
                uint position = plane * planeLength + bytesPerPixel - sampleByte - 1;
                // Records where this segment begins before it is encoded.
                BitConverter.GetBytes(stride).CopyTo(writer, ((int)(plane * bytesPerPixel + sampleByte) + 1) * 4);

                // Run state resets for each row, so no run spans two rows.
                for (uint row = 0; row < height; row++)
                {
                    byte previous = 0;
                    int count = 0;
                    RunKind kind = RunKind.Initial;

                    for (uint column = 0; column < width; column++)
                    {
                        byte current = source[position];
                        position += step;

                        switch (kind)
                        {
                            case RunKind.Replicate:
                                // A repeat run grows to at most 128 bytes, the most that token
                                // -127 can express.
                                if (current == previous && count <= 127)
                                    count++;
                                else if (count != 1)
                                {
                                    // Emits the repeat run, and current starts a new one.
                                    writer[stride++] = (byte)(-(count - 1));
                                    writer[stride++] = previous;
                                    count = 1;
                                }
                                else
                                {
                                    // A lone byte followed by a different one starts a literal run
                                    // of two.
                                    kind = RunKind.Literal;
                                    count++;
                                }
                                break;

                            case RunKind.Literal:
                                // Literal runs grow while bytes keep differing, up to 127 here.
                                if (current != previous && count <= 126)
                                    count++;
                                else
                                {
                                    int literalLength;
                                    int nextCount;
                                    // When the new byte repeats the last literal byte, that byte
                                    // leaves the literal and starts a repeat pair; for a row A B C
                                    // C this emits 01 A B, then FF C at the row end.
                                    if (current == previous && count <= 126)
                                    {
                                        literalLength = count - 1;
                                        nextCount = 2;
                                    }
                                    else
                                    {
                                        literalLength = count;
                                        nextCount = 1;
                                    }
                                    kind = RunKind.Replicate;

                                    writer[stride++] = (byte)(literalLength - 1);
                                    // position already points past current, so the literal's first
                                    // byte lies count+1 steps back.
                                    if (step == 1)
                                        Array.Copy(source, (int)((long)position - count - 1), writer, stride, literalLength);
                                    else
                                    {
                                        for (int n = 0; n < literalLength; n++)
                                            writer[stride + n] = source[(long)position + (n - count - 1) * (long)step];
                                    }
                                    stride += literalLength;
                                    count = nextCount;
                                }
                                break;

                            case RunKind.Initial:
                                count = 1;
                                kind = RunKind.Replicate;
                                break;
                        }

                        previous = current;
                    }

                    // Flushes the run still open at the row end; here the literal includes
                    // current, so it starts count steps back.
                    if (kind == RunKind.Replicate)
                    {
                        writer[stride++] = (byte)(-(count - 1));
                        writer[stride++] = previous;
                    }
                    else if (kind == RunKind.Literal)
                    {
                        writer[stride++] = (byte)(count - 1);
                        if (step == 1)
                            Array.Copy(source, (int)((long)position - count), writer, stride, count);
                        else
                        {
                            for (int n = 0; n < count; n++)
                                writer[stride + n] = source[(long)position + (n - count) * (long)step];
                        }
                        stride += count;
                    }
                }
            }
        }

        // Pads odd output with one 128 byte, which the decoder skips, so the length stays even.
        if ((stride & 1) != 0)
            writer[stride++] = 128;
        args.DestinationStream.Write(writer, 0, stride);
    }
}
