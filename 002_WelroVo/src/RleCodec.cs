/*
 * Decodes and encodes RLE pixel data with a 64-byte header: a segment count followed by the start
 * offset of each segment. Each segment holds one byte position of one color plane as signed
 * control-byte packets. Decompress reads the offsets and scatters each segment's bytes into the
 * output at a fixed stride, so one loop serves both interleaved and planar layouts. Compress walks
 * planes and byte positions in the same order, records each segment's offset as it begins, and
 * packs every row on its own with a small state machine. Both methods put the byte at the highest
 * offset within a sample into the first segment of its plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;

// RLE Codec

class RleCodec : SimpleCodec
{
    internal RleCodec() : base(32, false) { }

    public override void Decompress(DecompressionArguments args)
    {
        byte[] inp; byte[] outp;
        uint outputBytesPerVector, bytesPerSample;
        uint segmentLength, numSegments, numPlanes;
        uint outputStride, planeStride, outputLimit;
        uint outOffset, inpOffset;
        int outBase;
        sbyte count, runLength; byte b;

        // The whole encoded stream is loaded into one array because the header offsets are
        // absolute positions within it.
        if (args.SourceStream is MemoryStream)
            inp = ((MemoryStream)args.SourceStream).ToArray();
        else
        {
            inp = DicomHelpers.CreateByteArray(args.SourceStream.Length);
            args.SourceStream.Position = 0;
            args.SourceStream.Read(inp, 0, (int)args.SourceStream.Length);
        }

        // Decoding always writes bytes; for ushort or int destinations it fills a scratch buffer
        // of 2 or 4 bytes per element and copies it across at the end.
        if (args.DestinationArray is byte[])
            outp = (byte[])args.DestinationArray;
        else if (args.DestinationArray is ushort[])
            outp = DicomHelpers.CreateByteArray((long)(args.DestinationArray.Length * 2));
        else
            outp = DicomHelpers.CreateByteArray((long)(args.DestinationArray.Length * 4));

        // Bits are rounded up to whole bytes, e.g. 12 bits allocated gives 2.
        outputBytesPerVector = (uint)((args.BitsAllocated + 7) / 8);

        // The RLE header holds the segment count followed by up to 15 segment offsets
        if (inp.Length < 64)
            throw new DicomException(61);

        // The first 32-bit word is the segment count, and the next 15 words are the segment start
        // offsets.
        numSegments = BitConverter.ToUInt32(inp, 0);

        if (numSegments > 15)
            throw new DicomException(61);
        segmentLength = (uint)(args.Size.Width * args.Size.Height);

        // The count must equal planes times bytes per sample. The one other accepted layout is a
        // single segment for 2-byte data, read as one byte stream twice as long: for 10x10 mono,
        // segmentLength becomes 200 with stride 1, so the bytes land in order.
        if (numSegments != args.Planes * (long)outputBytesPerVector)
        {
            if (numSegments != 1 || outputBytesPerVector != 2)
                throw new DicomException(61);

            outputBytesPerVector = 1;
            segmentLength *= 2;
        }

        segmentLength *= outputBytesPerVector;
        numPlanes = numSegments / outputBytesPerVector;
        bytesPerSample = outputBytesPerVector;

        // Example: 8-bit RGB, interleaved, 10x10 gives outputStride 3, planeStride 1 and
        // outputLimit 300, so plane 1 writes offsets 1, 4, 7 and so on.
        if (args.Planarconfig != 0)
        {
            outputStride = outputBytesPerVector;
            planeStride = segmentLength;
        }
        else
        {
            outputStride = (uint)(args.Planes * (long)bytesPerSample);
            planeStride = bytesPerSample;
        }

        // The limit is measured in output offsets, not in decoded bytes, so each segment fills
        // exactly one byte per sample.
        outputLimit = segmentLength * outputStride / outputBytesPerVector;

        for (int plane = 0; plane < numPlanes; plane++)
        {
            for (int byteIndex = 0; byteIndex < outputBytesPerVector; byteIndex++)
            {
                outOffset = 0;
                // Byte index 0 goes to the last byte of each sample, e.g. for 2-byte samples
                // segment 0 writes offset 1 and segment 1 writes offset 0.
                outBase = (int)(plane * (long)planeStride + outputBytesPerVector - byteIndex - 1);
                // The offset of segment k is read from byte (k+1)*4, e.g. plane 1, byte 0 of
                // 2-byte data reads byte 12.
                inpOffset = BitConverter.ToUInt32(inp, (int)(plane * (long)outputBytesPerVector + byteIndex + 1) * 4);

                // A segment ends when its share of the output is full or the input runs out; the
                // next segment's offset is not consulted.
                while (outOffset < outputLimit && inpOffset < inp.Length)
                {
                    // The control byte is signed: 0 to 127 copies the next count+1 bytes, -1 to
                    // -127 repeats the next byte 1-count times, and -128 is skipped with nothing
                    // else consumed.
                    count = (sbyte)inp[inpOffset++];

                    if (count >= 0)
                    {
                        // literal packet
                        for (int i = 0; i <= count; i++)
                        {
                            // Each byte is checked so that a truncated or overlong packet stops
                            // short instead of indexing past either array.
                            if (outOffset < outputLimit && inpOffset < inp.Length)
                            {
                                outp[outBase + outOffset] = inp[inpOffset++];
                                outOffset += outputStride;
                            }
                        }
                    }
                    else if (count != -128)
                    {
                        // replicate packet
                        runLength = (sbyte)(-count);
                        // A repeat control byte with no value byte after it ends the segment.
                        if (inpOffset >= inp.Length)
                            break;
                        b = inp[inpOffset++];
                        // The loop is inclusive, so a count of -3 writes 4 copies.
                        for (int j = 0; j <= runLength; j++)
                        {
                            if (outOffset < outputLimit)
                            {
                                outp[outBase + outOffset] = b;
                                outOffset += outputStride;
                            }
                        }
                    }
                }
            }
        }

        // BlockCopy moves raw bytes, so samples are assembled in the platform's memory byte order.
        if (!(args.DestinationArray is byte[]))
            System.Buffer.BlockCopy(outp, 0, args.DestinationArray, 0, outp.Length);
    }

    public override void Compress(CompressionArguments args)
    {
        uint bytesPerSample, sampleBytes, inputStride, planeStride;
        byte[] inp; byte[] outp;
        Array source;
        int width, height, segmentOffset;
        uint inpOffset;
        byte prevByte, thisByte;
        int count, copyLength, nextCount;
        RunState state;

        bytesPerSample = (uint)(args.BitsAllocated + 7) / 8;
        source = args.SourceArray;

        if (source is byte[])
            inp = (byte[])source;
        else if (source is ushort[])
            inp = DicomHelpers.UShortsToByteCopy((ushort[])source);
        else
            inp = DicomHelpers.IntsToByteCopy(source as int[]);

        // In the worst case every input byte becomes a 2-byte repeat packet (e.g. one-pixel rows),
        // plus the 64-byte header and one pad byte, hence length*2+65.
        outp = DicomHelpers.RentBytes((uint)(inp.Length * 2L + 65));
        width = args.Size.Width;
        height = args.Size.Height;
        // Packets start right after the 16-word header.
        segmentOffset = 64;
        BitConverter.GetBytes((uint)args.Planes * bytesPerSample).CopyTo(outp, 0);
        sampleBytes = (uint)((args.BitsAllocated + 7) / 8);

        if (args.Planarconfig != 0)
        {
            inputStride = bytesPerSample;
            planeStride = (uint)(width * height * (long)bytesPerSample);
        }
        else
        {
            inputStride = (uint)(args.Planes * (long)sampleBytes);
            planeStride = sampleBytes;
        }

        for (uint plane = 0; plane < args.Planes; plane++)
        {
            for (uint byteIndex = 0; byteIndex < bytesPerSample; byteIndex++)
            {
                // Starts at the highest-offset byte of the plane's first sample and is not reset
                // per row, since rows follow each other in the input.
                inpOffset = plane * planeStride + bytesPerSample - byteIndex - 1;
                BitConverter.GetBytes(segmentOffset).CopyTo(outp, ((int)(plane * bytesPerSample + byteIndex) + 1) * 4);

                // Per Line
                for (uint row = 0; row < height; row++)
                {
                    // Per-row reset, so no packet ever spans two rows.
                    prevByte = 0;
                    count = 0;
                    state = RunState.Initial;

                    for (uint column = 0; column < width; column++)
                    {
                        thisByte = inp[(int)inpOffset];
                        inpOffset += inputStride;

                        // Literal2 counts a run of equal bytes; Repeat counts differing bytes
                        // pending for a literal packet.
                        switch (state)
                        {
                        case RunState.Initial:
                            count = 1;
                            state = RunState.Literal2;
                            break;

                        case RunState.Literal2:
                            // A run grows to at most 128 bytes. A differing byte after a single
                            // byte switches to literal collection; otherwise the run is written as
                            // -(count-1) and the value, e.g. four equal bytes give -3 then the
                            // byte.
                            if (prevByte == thisByte && count <= 127)
                                count++;
                            else if (count == 1)
                            {
                                state = RunState.Repeat;
                                count++;
                            }
                            else
                            {
                                outp[segmentOffset++] = (byte)(-(count - 1));
                                outp[segmentOffset++] = prevByte;
                                count = 1;
                            }
                            break;

                        case RunState.Repeat:
                            // Literals grow to at most 127 bytes. When two equal bytes appear, the
                            // last pending byte joins the current one as a new run of 2, so
                            // count-1 bytes are copied; at 127 all pending bytes are copied and
                            // the current byte starts a count of 1.
                            if (prevByte != thisByte && count <= 126)
                                count++;
                            else
                            {
                                if (count <= 126)
                                {
                                    copyLength = count - 1;
                                    nextCount = 2;
                                }
                                else
                                {
                                    copyLength = count;
                                    nextCount = 1;
                                }
                                state = RunState.Literal2;

                                outp[segmentOffset++] = (byte)(copyLength - 1);
                                if (inputStride == 1)
                                    Array.Copy(inp, (int)(inpOffset - count - 1), outp, segmentOffset, copyLength);
                                else
                                {
                                    for (int i = 0; i < copyLength; i++)
                                        outp[segmentOffset + i] = inp[inpOffset + (i - count - 1) * (long)inputStride];
                                }
                                segmentOffset += copyLength;
                                count = nextCount;
                            }
                            break;
                        }

                        prevByte = thisByte;
                    }

                    // Flush the packet still open at the end of the row
                    if (state == RunState.Literal2)
                    {
                        // At row end an open run is written as a repeat packet.
                        outp[segmentOffset++] = (byte)(-(count - 1));
                        outp[segmentOffset++] = prevByte;
                    }
                    else if (state == RunState.Repeat)
                    {
                        // An open literal is written in full; its count bytes end just before
                        // inpOffset.
                        outp[segmentOffset++] = (byte)(count - 1);
                        if (inputStride == 1)
                            Array.Copy(inp, (int)(inpOffset - count), outp, segmentOffset, count);
                        else
                        {
                            for (int i = 0; i < count; i++)
                                outp[segmentOffset + i] = inp[inpOffset + (i - count) * (long)inputStride];
                        }
                        segmentOffset += count;
                    }
                }
            }
        }

        // An odd length is padded with 128, which the decoder skips as a no-op control byte.
        if ((segmentOffset & 1) != 0)
            outp[segmentOffset++] = 128;

        args.DestinationStream.Write(outp, 0, segmentOffset);

        DicomHelpers.ReturnArray(outp);
    }

    private enum RunState
    {
        Literal2 = 0,
        Repeat = 1,
        Initial = 2,
    }
}
