/*
 * Encodes and decodes pixel data in a segmented run-length layout. A 64-byte header holds a
 * segment count of at most 15 and each segment's start offset, and each segment holds one byte
 * position of one plane. Segments put the most significant byte of each sample first, and
 * Planarconfig sets the stride between successive bytes of a segment. Compress restarts runs at
 * every row, while Decompress fills a byte buffer that is copied into wider arrays at the end.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.Drawing;
using System.IO;

internal class RleCodec : SimpleCodec {

    internal RleCodec()
        : base(32, false) {
    }


    public override void Decompress(DecompressionArguments args) {
        byte[] source;
        // A memory stream is copied whole with ToArray; any other stream is rewound and read from
        // the start, so it must support Seek and Length.
        MemoryStream memoryStream = args.SourceStream as MemoryStream;
        if (memoryStream != null) {
            source = memoryStream.ToArray();
        } else {
            source = DicomUtilities.AllocateBytes(args.SourceStream.Length);
            args.SourceStream.Seek(0L, SeekOrigin.Begin);
            args.SourceStream.Read(source, 0, (int)args.SourceStream.Length);
        }
        // Input shorter than the 64-byte header cannot hold the segment table.
        if (source.Length < 64) {
            throw new DicomException(61);
        }

        byte[] destination;
        // Byte arrays are decoded in place, while ushort and other arrays get a temporary byte
        // buffer of two or four bytes per element.
        if (args.DestinationArray is byte[]) {
            destination = args.DestinationArray as byte[];
        } else if (args.DestinationArray is ushort[]) {
            destination = DicomUtilities.AllocateBytes((long)(args.DestinationArray.Length * 2));
        } else {
            destination = DicomUtilities.AllocateBytes((long)(args.DestinationArray.Length * 4));
        }

        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
        uint segmentCount = BitConverter.ToUInt32(source, 0);
        if (segmentCount == 0u || segmentCount > 15u) {
            throw new DicomException(61);
        }
        Size size = args.Size;
        uint frameBytes = (uint)(size.Width * size.Height * (long)bytesPerSample);
        // A segment count that differs from planes times bytes per sample is accepted only for one
        // segment with two-byte samples; that segment is then decoded as a single byte stream with
        // the limit doubled.
        if (segmentCount != args.Planes * (long)bytesPerSample) {
            if (segmentCount != 1u || bytesPerSample != 2u) {
                throw new DicomException(61);
            }
            bytesPerSample = 1u;
            frameBytes *= 2u;
        }
        uint planeCount = segmentCount / bytesPerSample;

        uint step;
        uint planeOffset;
        // Interleaved data (Planarconfig 0) steps over all segments between writes and offsets
        // planes by one sample, while planar data steps one sample and offsets planes by a whole
        // frame. For example, 8-bit RGB at 4x4 interleaved gives step 3, plane offsets 0, 1 and 2,
        // and limit 48, so each segment writes 16 bytes.
        if (args.Planarconfig == 0) {
            step = segmentCount;
            planeOffset = bytesPerSample;
        } else {
            step = bytesPerSample;
            planeOffset = frameBytes;
        }
        uint limit = frameBytes * step / bytesPerSample;

        for (int plane = 0; plane < planeCount; plane++) {
            for (int byteIndex = 0; byteIndex < bytesPerSample; byteIndex++) {
                uint position = 0u;
                // Segment byteIndex 0 lands on the highest byte of the little-endian sample, so
                // with two-byte samples segment 0 writes offset 1 and segment 1 writes offset 0.
                int baseOffset = (int)(plane * (long)planeOffset + bytesPerSample - byteIndex - 1L);
                // Header entry plane*bytesPerSample+byteIndex+1, after the count word, gives this
                // segment's start; decoding stops at the limit or the end of the source, not at
                // the next segment's offset.
                uint readPosition = BitConverter.ToUInt32(source, (int)(plane * (long)bytesPerSample + byteIndex + 1L) * 4);
                while (position < limit && readPosition < source.Length) {
                    sbyte control = (sbyte)source[(int)readPosition++];
                    // A control byte of 0..127 copies control+1 literal bytes, so 2 copies three
                    // bytes; -1..-127 repeats the next byte -control+1 times, so -3 writes it four
                    // times; -128 writes nothing.
                    if (control >= 0) {
                        for (int n = 0; n <= control; n++) {
                            // Each write happens only while the limit, source end and destination
                            // length allow it; otherwise that iteration writes nothing.
                            if (position < limit && readPosition < source.Length && baseOffset + position < destination.Length) {
                                destination[baseOffset + position] = source[(int)readPosition++];
                                position += step;
                            }
                        }
                    } else if (control > -128) {
                        if (readPosition >= source.Length) {
                            break;
                        }
                        int repeat = -control;
                        byte value = source[(int)readPosition++];
                        for (int n = 0; n <= repeat; n++) {
                            if (position < limit && baseOffset + position < destination.Length) {
                                destination[baseOffset + position] = value;
                                position += step;
                            }
                        }
                    }
                }
            }
        }

        if (!(args.DestinationArray is byte[])) {
            // Buffer.BlockCopy moves the decoded raw bytes into the ushort or int array.
            Buffer.BlockCopy(destination, 0, args.DestinationArray, 0, destination.Length);
        }
    }


    public override void Compress(CompressionArguments args) {
        uint bytesPerSample = (uint)(args.BitsAllocated + 7) / 8u;
        Array sourceArray = args.SourceArray;
        byte[] source;
        if (sourceArray is byte[]) {
            source = sourceArray as byte[];
        } else if (sourceArray is ushort[]) {
            source = DicomUtilities.ToByteArray(sourceArray as ushort[]);
        } else {
            source = DicomUtilities.ToByteArray(sourceArray as int[]);
        }

        // The output buffer is sized at 1.2 times the input plus the 64-byte header.
        byte[] output = DicomUtilities.AllocateBytes((long)(uint)(source.Length * 1.2) + 64L);
        Size size = args.Size;
        int width = size.Width;
        int height = size.Height;

        int outputLength = 64;
        // There is one segment per plane per sample byte; the count fills the first header word,
        // and the segment offsets follow at (index+1)*4.
        uint segmentCount = (uint)args.Planes * bytesPerSample;
        BitConverter.GetBytes(segmentCount).CopyTo(output, 0);

        uint stride;
        uint planeOffset;
        if (args.Planarconfig == 0) {
            stride = segmentCount;
            planeOffset = bytesPerSample;
        } else {
            stride = bytesPerSample;
            planeOffset = (uint)(width * height) * bytesPerSample;
        }

        for (uint plane = 0u; plane < args.Planes; plane++) {
            for (uint byteIndex = 0u; byteIndex < bytesPerSample; byteIndex++) {
                // Starts at the most significant byte of this plane's first sample, mirroring the
                // decoder's baseOffset.
                uint readPosition = plane * planeOffset + bytesPerSample - byteIndex - 1u;
                BitConverter.GetBytes(outputLength).CopyTo(output, ((int)(plane * bytesPerSample + byteIndex) + 1) * 4);
                // Run state resets on each row, so no run crosses a row boundary, while
                // readPosition carries on across rows.
                for (uint row = 0u; row < height; row++) {
                    byte previous = 0;
                    int count = 0;
                    RunState state = RunState.Idle;
                    for (uint column = 0u; column < width; column++) {
                        byte current = source[(int)readPosition];
                        readPosition += stride;
                        // In Literal state, a byte equal to the previous one extends a replicate
                        // run of up to 128 bytes, emitted as -(count-1) followed by the byte. A
                        // differing byte after a one-byte run switches to Repeat, which gathers
                        // differing bytes.
                        switch (state) {
                        case RunState.Literal:
                            if (previous == current && count <= 127) {
                                count++;
                            } else if (count != 1) {
                                output[outputLength++] = (byte)(-(count - 1));
                                output[outputLength++] = previous;
                                count = 1;
                            } else {
                                state = RunState.Repeat;
                                count++;
                            }
                            break;
                        case RunState.Repeat:
                            // When a byte matches the previous one, that previous byte leaves the
                            // gathered bytes and forms a two-byte replicate run with it. At 127
                            // gathered bytes, all of them are emitted and the current byte starts
                            // a count of one. For A B C C, Repeat gathers A, B, C; the second C
                            // emits control 1 plus A and B, and the row end emits -1 and C.
                            if (previous != current && count <= 126) {
                                count++;
                            } else {
                                int literalLength;
                                int nextCount;
                                if (count <= 126) {
                                    literalLength = count - 1;
                                    nextCount = 2;
                                } else {
                                    literalLength = count;
                                    nextCount = 1;
                                }
                                state = RunState.Literal;
                                output[outputLength++] = (byte)(literalLength - 1);
                                if (stride == 1u) {
                                    // readPosition is already past the current byte, so
                                    // readPosition-count-1 is the first gathered byte; the strided
                                    // loop scales the same offsets by stride.
                                    Array.Copy(source, (int)((long)readPosition - count - 1L), output, outputLength, literalLength);
                                } else {
                                    for (int i = 0; i < literalLength; i++) {
                                        output[outputLength + i] = source[readPosition + (i - count - 1) * (long)stride];
                                    }
                                }
                                outputLength += literalLength;
                                count = nextCount;
                            }
                            break;
                        case RunState.Idle:
                            count = 1;
                            state = RunState.Literal;
                            break;
                        }
                        previous = current;
                    }

                    // The row's pending run is flushed here; in the Repeat case no current byte is
                    // pending, so its bytes start at readPosition-count.
                    if (state == RunState.Literal) {
                        output[outputLength++] = (byte)(-(count - 1));
                        output[outputLength++] = previous;
                    } else if (state == RunState.Repeat) {
                        output[outputLength++] = (byte)(count - 1);
                        if (stride == 1u) {
                            Array.Copy(source, (int)((long)readPosition - count), output, outputLength, count);
                        } else {
                            for (int i = 0; i < count; i++) {
                                output[outputLength + i] = source[readPosition + (i - count) * (long)stride];
                            }
                        }
                        outputLength += count;
                    }
                }
            }
        }

        // An odd output length is padded with 128, a control byte the decoder skips, so the stream
        // length stays even.
        if ((outputLength & 1) != 0) {
            output[outputLength++] = 128;
        }
        args.DestinationStream.Write(output, 0, outputLength);
    }

    /// <summary>
    /// Idle marks a row before its first byte has been read.
    /// </summary>
    private enum RunState {
        Literal,
        Repeat,
        Idle
    }
}
