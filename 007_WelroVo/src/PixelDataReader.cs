/*
 * Reads, converts, caches and writes DICOM pixel data for one data set. The abstract reader
 * declares per-frame operations that subclasses implement; the shared code routes a frame to a
 * byte, ushort or uint buffer according to BitsAllocated, applies slope, intercept and padding
 * replacement, and stores results in a per-level frame cache guarded by lock(this). TransferFrames
 * writes every frame to a DicomDataCodec, decoding frames on a bounded set of tasks while writing
 * them strictly in frame order. Static factories choose the concrete reader from the input stream,
 * transfer syntax, byte count and global settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataReader : IDisposable
{
    /// <summary>
    /// Two-byte array created once in the static constructor and shared by every instance.
    /// </summary>
    private static byte[] paddingBytes;

    private string photometricInterpretation;
    internal bool isCached;
    protected string transferSyntaxUid;
    /// <summary>
    /// One entry per resolution level, each created with room for FrameCount frames; every read or
    /// write of this field takes lock(this), and ClearFrameCache takes the same lock on another
    /// instance.
    /// </summary>
    protected gf<PixelFrame>[] frameCache;
    /// <summary>
    /// Starts as Unknown; GetPlanarFlag reads it through the virtual getter, so an override of
    /// GetVrType also changes the flag passed to the writer.
    /// </summary>
    private CVRType vrType = CVRType.Unknown;
    /// <summary>
    /// Streams owned by this reader; Dispose closes and removes each of them.
    /// </summary>
    internal List<Stream> pendingStreams = new List<Stream>();

    static PixelDataReader()
    {
        paddingBytes = DicomUtilities.CreateByteArray(2L);
    }

    protected PixelDataReader()
    {
    }

    internal abstract PixelFrame ReadFrame(int frame, DicomDataSet ds, PixelRequest pr, bool skipIcc);

    internal abstract PixelDataReader Reopen(bool copy);

    internal abstract uint GetFrameLength(DicomDataSet ds);

    internal abstract uint GetEncodedLength(DicomDataSet ds, string transferSyntax);

    internal abstract uint CopyFrameBytes(DicomDataCodec writer, Priority2 mode, DicomDataSet ds, uint length);

    internal abstract PixelDataReader WithFrameIndexes(IEnumerable<uint> frames, DicomDataSet ds);

    internal abstract long GetExpectedLength(DicomDataSet ds);

    internal virtual CVRType GetVrType()
    {
        return vrType;
    }

    internal virtual void SetVrType(CVRType value)
    {
        vrType = value;
    }

    internal virtual string GetTransferSyntaxUid()
    {
        return transferSyntaxUid;
    }

    /// <summary>
    /// Pending streams are closed before DisposeManaged runs, so a subclass override sees them
    /// already closed and the list empty.
    /// </summary>
    public void Dispose()
    {
        if (pendingStreams != null)
        {
            pendingStreams.ForEach(delegate (Stream stream)
            {
                stream.Close();
            });
            pendingStreams.Clear();
        }

        DisposeManaged(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Chooses the output element type from BitsAllocated: 8 or less gives a byte frame, 17 or more
    /// a uint frame, and 9 to 16 a ushort frame. For example, BitsAllocated 12 falls through both
    /// tests and goes to ReadByteFrame.
    /// </summary>
    internal virtual PixelFrame DispatchFrame(int frame, DicomDataSet ds, PixelRequest pr, bool skipIcc)
    {
        int bitsAllocated = ds.BitsAllocated;
        if (bitsAllocated <= 8)
        {
            return ReadSignedFrame(frame, ds, pr, skipIcc);
        }

        if (bitsAllocated > 16)
        {
            return ReadWordFrame(frame, ds, pr, skipIcc);
        }

        return ReadByteFrame(frame, ds, pr, skipIcc);
    }

    /// <summary>
    /// Sums the byte counts returned by the writer for the Pixel Data tag (7FE0,0010), then, when
    /// IsDeflated, an OB VR and a two-byte zero field, and finally the 32-bit length lastPos. With
    /// the writer returning each field's size this is 8 bytes normally and 12 in the IsDeflated
    /// case.
    /// </summary>
    protected static uint GetHeaderSize(DicomDataCodec binWriter, uint lastPos)
    {
        uint total = 0u;
        total += binWriter.WriteUInt16Value(Priority2.Low, (ushort)0x7FE0, ReadOptions.a);
        total += binWriter.WriteUInt16Value(Priority2.Low, (ushort)0x0010, ReadOptions.a);
        if (binWriter.IsDeflated)
        {
            CVRType vr = CVRType.OB;
            total += binWriter.ReadVrValue(Priority2.Low, ref vr, ReadOptions.a);
            total += binWriter.WriteUInt16Value(Priority2.Low, (ushort)0, ReadOptions.a);
        }

        total += binWriter.WriteUInt32Value(Priority2.Low, lastPos, ReadOptions.a);
        return total;
    }

    /// <summary>
    /// Drops the decompressor for slot index when the list is long enough, then repeats the call on
    /// the reader and data set held in this reader's options, so a chain of wrapped readers
    /// releases the same slot at every level.
    /// </summary>
    protected void ReleaseDecompressor(DicomDataSet ds, int index)
    {
        if (ds.Decompressors != null && ds.Decompressors.Count() > index)
        {
            ds.Decompressors[index] = null;
        }

        var provider = this as IPixelOptionsProvider;
        if (provider != null)
        {
            provider.GetOptions().Reader.ReleaseDecompressor(provider.GetOptions().DataSet, index);
        }
    }

    /// <summary>
    /// With a DrawMode set, the frame is rendered through DicomImage into an 8-bit buffer of
    /// ExpandedFrameLength bytes and no rescaling is applied. With slope 1 and intercept 0 the
    /// wrapped reader's frame is returned unchanged. Otherwise each stored value v becomes v *
    /// Slope + Intercept cast to the buffer type; for example, stored 100 with slope 2 and
    /// intercept 10 gives 210.
    /// </summary>
    protected PixelFrame ConvertFrame(int frame, DicomDataSet ds, PixelRequest pr, PixelOptions options)
    {
        if (options.DrawMode != default(DrawType))
        {
            var buffer = new ArrayHandle<byte>(ds.ExpandedFrameLength);
            using (var image = new DicomImage(options.DataSet))
            {
                var rect = new Rectangle(new Point(0, 0), image.Size);
                image.RenderPixels(buffer.c, null, rect, options.DrawMode, new Matrix(), rect,
                    ds.Size.Width * ds.Planes, 3, 8, null, false,
                    DicomImage.RenderSource.Lanczos, frame, true, false, false);
            }

            return new PixelFrame(buffer, ds);
        }

        if (options.Slope == 1d && options.Intercept == 0d)
        {
            return options.Reader.ReadFrame(frame, options.DataSet, pr, true);
        }

        DicomAttribute paddingValue = options.DataSet[Keyword.PixelPaddingValue];
        DicomAttribute paddingLimit = options.DataSet[Keyword.PixelPaddingRangeLimit];
        // An intercept within one millionth of zero is snapped to exactly zero before it is used
        // in the per-pixel formula.
        if (Math.Abs(options.Intercept) < 1e-06)
        {
            options.Intercept = 0f;
        }

        // Frames of 8 bits or less are rescaled byte by byte over ExpandedFrameLength bytes,
        // without any padding check.
        if (options.DataSet.BitsAllocated <= 8)
        {
            var bytes = new ArrayHandle<byte>(ds.ExpandedFrameLength);
            byte[] source = options.Reader.ReadSignedFrame(frame, ds, pr, true).x();
            for (int i = 0; i < ds.ExpandedFrameLength; i++)
            {
                bytes.c[i] = (byte)(source[i] * options.Slope + options.Intercept);
            }

            return new PixelFrame(bytes, ds);
        }

        ushort[] words = options.Reader.ReadByteFrame(frame, ds, pr, true).y();
        var result = new ArrayHandle<ushort>(words.Length);
        // The loop count is half the expanded byte length because each ushort holds two bytes; a
        // 512 by 512 16-bit frame gives 524288 bytes and 262144 values.
        uint count = ds.ExpandedFrameLength / 2u;

        // Without Pixel Padding Value every value is rescaled; when PixelRepresentation is above
        // zero the word is reinterpreted as a signed short first, so 0xFFFF is treated as -1
        // before scaling.
        if (!paddingValue.Exists)
        {
            if (options.DataSet.PixelRepresentation > 0)
            {
                for (uint i = 0u; i < count; i++)
                {
                    result.c[(int)i] = (ushort)((short)words[(int)i] * options.Slope + options.Intercept);
                }
            }
            else
            {
                for (uint i = 0u; i < count; i++)
                {
                    result.c[(int)i] = (ushort)(words[(int)i] * options.Slope + options.Intercept);
                }
            }

            return new PixelFrame(result, ds);
        }

        // Values inside the inclusive range from PixelPaddingValue to PixelPaddingRangeLimit are
        // replaced by a fill value instead of being rescaled; without a range limit only values
        // equal to the padding value are replaced.
        bool monochrome1 = ds.EffectivePhotometricInterpretation == "MONOCHROME1";
        if (options.DataSet.PixelRepresentation > 0)
        {
            short paddingLow = paddingValue.GetFirstInt16();
            short paddingHigh = paddingLimit.ExistsWithValue ? paddingLimit.GetFirstInt16() : paddingLow;
            ushort fill = monochrome1
                ? (ushort)(Math.Pow(2d, options.DataSet.BitsStored) - 1d)
                : (ushort)(Math.Pow(2d, options.DataSet.BitsStored) * -1d);
            for (uint i = 0u; i < count; i++)
            {
                short value = (short)words[(int)i];
                if (value < paddingLow || value > paddingHigh)
                {
                    result.c[(int)i] = (ushort)(value * options.Slope + options.Intercept);
                }
                else
                {
                    result.c[(int)i] = fill;
                }
            }
        }
        else
        {
            ushort paddingLow = paddingValue.GetFirstUInt16();
            ushort paddingHigh = paddingLimit.ExistsWithValue ? paddingLimit.GetFirstUInt16() : paddingLow;
            // For unsigned data the fill is the largest stored value for MONOCHROME1, for example
            // 4095 when BitsStored is 12, and 0 otherwise.
            ushort fill = monochrome1
                ? (ushort)(Math.Pow(2d, options.DataSet.BitsStored) - 1d)
                : (ushort)0;
            for (uint i = 0u; i < count; i++)
            {
                ushort value = words[(int)i];
                if (value < paddingLow || value > paddingHigh)
                {
                    result.c[(int)i] = (ushort)(value * options.Slope + options.Intercept);
                }
                else
                {
                    result.c[(int)i] = fill;
                }
            }
        }

        return new PixelFrame(result, ds);
    }

    /// <summary>
    /// Returns 1 when the VR is OB and 2 for any other VR; the value is passed unchanged to the
    /// writer's array calls in TransferFrames.
    /// </summary>
    internal uint GetPlanarFlag(DicomDataSet ds)
    {
        if (GetVrType() == CVRType.OB)
        {
            return 1u;
        }

        return 2u;
    }

    /// <summary>
    /// Without a request the whole expanded frame length is used, otherwise only the length for
    /// that request. A zero length is logged and raises DicomException 741. The byte length is
    /// divided by the element size, so 1000 bytes give 500 ushorts or 250 uints.
    /// </summary>
    protected ArrayBuffers AllocateBuffer(DicomDataSet ds, PixelRequest request)
    {
        uint length = request == null ? ds.ExpandedFrameLength : ds.ExpandedLengthFor(request);
        if (length == 0u)
        {
            Logger.Log(null, LogLevel.L_ERROR, "Frame Length is 0");
            throw new DicomException(741);
        }

        if (ds.BitsAllocated <= 8)
        {
            return new ArrayBuffers
            {
                ByteBuffer = new ArrayHandle<byte>(length)
            };
        }

        if (ds.BitsAllocated <= 16)
        {
            return new ArrayBuffers
            {
                UShortBuffer = new ArrayHandle<ushort>(length / 2u)
            };
        }

        return new ArrayBuffers
        {
            UIntBuffer = new ArrayHandle<uint>(length / 4u)
        };
    }

    /// <summary>
    /// Always yields a frame whose data is bytes: ushort or int arrays returned by ReadFrame are
    /// converted, the intermediate frame is disposed, and byte data is passed through unchanged.
    /// The result goes to StoreFrame with skipIcc as its final argument.
    /// </summary>
    internal PixelFrame ReadSignedFrame(int frame, DicomDataSet ds, PixelRequest pr, bool skipIcc)
    {
        DicomUtilities.a(frame, ds);
        PixelFrame source = ReadFrame(frame, ds, pr, skipIcc);
        PixelFrame result;
        if (source.v() is ushort[])
        {
            result = new PixelFrame(DicomUtilities.UShortsToByteBuffer(source.v() as ushort[]), ds);
            source.Dispose();
        }
        else if (source.v() is int[])
        {
            result = new PixelFrame(DicomUtilities.UIntsToByteBuffer(source.v() as uint[]), ds);
            source.Dispose();
        }
        else
        {
            result = source;
        }

        StoreFrame(result, frame, ds.FrameCount, ds, pr, skipIcc);
        return result;
    }

    /// <summary>
    /// Always yields ushort data: byte arrays are widened first and uint arrays narrowed; ushort
    /// data is kept as returned.
    /// </summary>
    internal PixelFrame ReadByteFrame(int frame, DicomDataSet ds, PixelRequest pr, bool skipIcc)
    {
        DicomUtilities.a(frame, ds);
        PixelFrame result = ReadFrame(frame, ds, pr, skipIcc);
        if (result.v() is byte[])
        {
            result = new PixelFrame(DicomUtilities.BytesToUShortBuffer(result.v() as byte[]), ds);
        }

        if (result.v() is uint[])
        {
            result = new PixelFrame(DicomUtilities.UIntsToUShortBuffer(result.v() as uint[]), ds);
        }

        StoreFrame(result, frame, ds.FrameCount, ds, pr, skipIcc);
        return result;
    }

    /// <summary>
    /// Counterpart of ReadByteFrame for 32-bit elements: byte and ushort data are converted to a
    /// uint buffer before the frame is stored.
    /// </summary>
    internal PixelFrame ReadWordFrame(int frame, DicomDataSet ds, PixelRequest pr, bool skipIcc)
    {
        DicomUtilities.a(frame, ds);
        PixelFrame result = ReadFrame(frame, ds, pr, skipIcc);
        if (result.v() is byte[])
        {
            result = new PixelFrame(DicomUtilities.BytesToUIntBuffer(result.v() as byte[]), ds);
        }

        if (result.v() is ushort[])
        {
            result = new PixelFrame(DicomUtilities.UShortsToUIntBuffer(result.v() as ushort[]), ds);
        }

        StoreFrame(result, frame, ds.FrameCount, ds, pr, skipIcc);
        return result;
    }

    /// <summary>
    /// Writes a 32-bit length rounded up to even, then the stream's bytes, then one zero byte when
    /// the length is odd. For a 9-byte source the length field is 10 and 4 + 9 + 1 bytes are
    /// counted. In any mode other than Low the stream is not read and only its length is added.
    /// </summary>
    protected static uint CopyRange(DicomDataCodec binWriter, Priority2 mode, StreamView source)
    {
        uint total = 0u;
        uint padding = (uint)(source.Length % 2L);
        uint length = (uint)source.Length;
        uint paddedLength = length + padding;
        total += binWriter.ReadUInt32Direct(mode, ref paddedLength);
        source.BaseStream.Position = 0L;
        if (mode == Priority2.Low)
        {
            total += binWriter.ReadStreamValue(mode, source.BaseStream, length, ReadOptions.a);
        }
        else
        {
            total += length;
        }

        if (padding > 0u)
        {
            var pad = new byte[1];
            total += binWriter.ReadByteArrayFixed(mode, ref pad, 1u, ReadOptions.a);
        }

        return total;
    }

    /// <summary>
    /// In High mode only the encoded length is returned and nothing is written. Otherwise one task
    /// is created per frame but only the first `threads` are started; each time frame N is taken
    /// for writing, the task for frame N + threads starts, so at most `threads` decoded frames are
    /// held at once while the output stays in frame order.
    /// </summary>
    protected virtual uint TransferFrames(DicomDataCodec binWriter, Priority2 mode, DicomDataSet ds)
    {
        uint frameLength = ds.NativeFrameLength;
        int frameCount = ds.FrameCount;
        int counter = 0;
        ArrayHandle<byte> buffer = null;
        uint total = GetEncodedLength(ds, binWriter.TransferSyntax);
        if (mode == Priority2.High)
        {
            return total;
        }

        uint written = 0u;
        bool use422 = ds.ShouldBe422;
        Logger.LogDirection(binWriter, Priority2.Low, LogLevel.L_DEBUG, "Frame Length = " + frameLength.ToString());
        Size size = ds.Size;
        // When width, height, planes and bytes per sample are all odd and the writer is
        // encapsulated, frames are written with a one-byte carry so that chunks have even lengths.
        bool oddAlignment = size.Width % 2 > 0 && size.Height % 2 > 0 && ds.Planes % 2 > 0 && ds.Bytes % 2 > 0
                            && binWriter.IsEncapsulated;
        byte carry = 0;
        bool padWritten = false;
        int threads = Math.Min(frameCount, DicomGlobal.ThreadCount);
        // Special transfer syntaxes are decoded one frame at a time.
        if (DicomUtilities.IsSpecialTransferSyntax(ds.OriginalTS))
        {
            threads = 1;
        }

        var tasks = new Task<PixelFrame>[frameCount];
        for (int i = 0; i < frameCount; i++)
        {
            int frameIndex = i;
            tasks[frameIndex] = new Task<PixelFrame>(() =>
            {
                PixelFrame produced = null;
                if (mode == Priority2.Low || mode == Priority2.Highest)
                {
                    // Frames marked for 4:2:2 are reordered from a byte frame, whole-byte depths
                    // are read directly with a full-area request, and other depths are bit-packed
                    // into one buffer shared by all frames.
                    if (use422)
                    {
                        using (PixelFrame source = ReadSignedFrame(frameIndex + 1, ds, null, true))
                        {
                            produced = ReorderPlanes(frameLength, source, ds);
                        }
                    }
                    else if ((ds.BitsAllocated & 7) == 0)
                    {
                        var request = new PixelRequest(PixelRequest.asl, 1f, RequestType.Synchronous, frameIndex + 1, ds.Planes);
                        produced = ReadFrame(frameIndex + 1, ds, request, false);
                    }
                    else
                    {
                        using (PixelFrame source = ReadSignedFrame(frameIndex + 1, ds, null, true))
                        {
                            produced = PackBits(frameIndex + 1, total, source, ds, ref counter, ref buffer);
                        }
                    }
                }

                return produced;
            });
        }

        TaskScheduler scheduler = DicomGlobal.CreateScheduler(threads);
        for (int i = 0; i < threads; i++)
        {
            tasks[i].Start(scheduler);
        }

        for (int index = 0; index < frameCount; index++)
        {
            Logger.LogDirection(binWriter, Priority2.Low, LogLevel.L_DEBUG, string.Format("Starting to Transfer Frame {0}", index + 1));
            tasks[index].Wait();
            using (PixelFrame frame = tasks[index].Result)
            {
                Array data = frame.v();
                frameLength = (uint)frame.a7();
                // The next task is started before this frame is written so that decoding overlaps
                // with output.
                if (index + threads < frameCount)
                {
                    tasks[index + threads].Start(scheduler);
                }

                if (!oddAlignment)
                {
                    written += binWriter.ReadArrayValue(mode, ref data, frameLength, ReadOptions.a, GetPlanarFlag(ds));
                }
                else if (frameLength % 2u == 0u || (index + 1) % 2 != 1)
                {
                    byte[] shifted = DicomUtilities.CreateByteArray((long)(frameLength + 1u));
                    shifted[0] = carry;
                    DicomUtilities.CopyRawArray(data, 0, shifted, 1, frameLength);
                    written += binWriter.ReadByteArrayValue(mode, ref shifted, frameLength + 1u, ReadOptions.a, GetPlanarFlag(ds));
                }
                else
                {
                    byte[] head = DicomUtilities.CreateByteArray((long)(frameLength - 1u));
                    DicomUtilities.CopyRawArray(data, 0, head, 0, frameLength - 1u);
                    carry = (byte)data.GetValue((int)frameLength - 1);
                    written += binWriter.ReadByteArrayValue(mode, ref head, frameLength - 1u, ReadOptions.a, GetPlanarFlag(ds));
                    if (index == frameCount - 1)
                    {
                        byte[] tail = new byte[] { carry, 0 };
                        written += binWriter.ReadByteArrayValue(mode, ref tail, 2u, ReadOptions.a, GetPlanarFlag(ds));
                        padWritten = true;
                    }
                }

                // The task and its reference are dropped as soon as the frame has been written so
                // that completed frames can be collected.
                tasks[index].Dispose();
                tasks[index] = null;
            }

            ReleaseDecompressor(ds, index);
        }

        if (padWritten)
        {
            return written;
        }

        // A zero byte is added only when both the frame length and the frame count are odd, so the
        // total is even; 3 frames of 9 bytes give 27 bytes plus 1.
        if (((long)frameLength & frameCount & 1L) > 0L)
        {
            byte pad = 0;
            written += binWriter.ReadByteValue(mode, ref pad, ReadOptions.a);
        }

        return written;
    }

    /// <summary>
    /// For each 6-byte input group, copies bytes 0, 3, 1 and 2 into 4 output bytes, running length
    /// / 4 groups. With length 8 the input bytes 0 to 11 are read and bytes 0, 3, 1, 2, 6, 9, 7, 8
    /// are written.
    /// </summary>
    internal static PixelFrame ReorderPlanes(uint length, PixelFrame source, DicomDataSet ds)
    {
        byte[] input = source.x();
        var result = new ArrayHandle<byte>(length);
        byte[] output = result.c;
        int readPos = 0;
        int writePos = 0;
        for (uint group = 0u; group < length / 4u; group++)
        {
            output[writePos++] = input[readPos];
            output[writePos++] = input[readPos + 3];
            output[writePos++] = input[readPos + 1];
            output[writePos++] = input[readPos + 2];
            readPos += 6;
        }

        return new PixelFrame(result, ds);
    }

    /// <summary>
    /// Puts each frame's bits into one buffer shared through the ref parameters, which is allocated
    /// by whichever frame arrives first. With BitsAllocated 1 and 100 pixels per frame, frame 2
    /// starts at bit 100, so pixel 5 lands in byte 13 at shift 1.
    /// </summary>
    internal PixelFrame PackBits(int frame, uint size, PixelFrame source, DicomDataSet ds, ref int counter, ref ArrayHandle<byte> buffer)
    {
        byte[] input = source.x();
        // The allocation and the ORing are both locked. Frames write disjoint bit ranges, but a
        // byte shared by two frames must not be ORed concurrently.
        lock (this)
        {
            if (buffer == null)
            {
                buffer = new ArrayHandle<byte>(size);
            }
        }

        byte[] output = buffer.c;
        var mask = (byte)(1 << (ds.BitsAllocated - 1));
        int bitsAllocated = ds.BitsAllocated;
        int pixelCount = ds.Size.Width * ds.Size.Height;
        int start = (frame - 1) * pixelCount * bitsAllocated;
        lock (this)
        {
            for (int i = 0; i < pixelCount; i++)
            {
                int byteIndex = (start + i) * bitsAllocated / 8;
                int shift = start + i - byteIndex * 8;
                output[byteIndex] |= (byte)((input[i] & mask) << shift);
            }
        }

        // Only the call that completes the last frame returns the filled buffer; every earlier
        // call returns an empty frame, so TransferFrames writes all the packed bits when the final
        // frame is consumed.
        if (Interlocked.Increment(ref counter) != ds.FrameCount)
        {
            return new PixelFrame(new byte[0], ds);
        }

        return new PixelFrame(buffer, ds);
    }

    /// <summary>
    /// Dropping the whole array discards every level; later StoreFrame calls rebuild it.
    /// </summary>
    internal virtual void ResetFrameCache(DicomDataSet ds)
    {
        lock (this)
        {
            frameCache = null;
        }
    }

    /// <summary>
    /// Calls a(frame, null) on each non-null level entry under the cache lock; nothing happens when
    /// no cache exists.
    /// </summary>
    internal virtual void DisposeCachedFrame(int frame, DicomDataSet ds)
    {
        lock (this)
        {
            if (frameCache == null)
            {
                return;
            }

            foreach (gf<PixelFrame> entry in frameCache)
            {
                if (entry != null)
                {
                    entry.a(frame, null);
                }
            }
        }
    }

    /// <summary>
    /// The result is computed once and memoized. For non-standard transfer syntaxes the
    /// decompressor for frame 1 is asked first; a null or empty answer falls back to the data set's
    /// effective interpretation.
    /// </summary>
    internal virtual string GetPhotometricInterpretation(DicomDataSet ds)
    {
        if (photometricInterpretation != null)
        {
            return photometricInterpretation;
        }

        if (DicomUtilities.IsNonStandardSyntax(GetTransferSyntaxUid()))
        {
            IDecompressor decompressor = ds.GetDecompressor(GetTransferSyntaxUid(), 1, false);
            if (decompressor != null)
            {
                photometricInterpretation = decompressor.DecompressedPhotmetricInterpretation(ds);
            }
        }

        if (string.IsNullOrEmpty(photometricInterpretation))
        {
            photometricInterpretation = ds.EffectivePhotometricInterpretation;
        }

        return photometricInterpretation;
    }

    protected virtual void DisposeManaged(bool disposing)
    {
    }

    /// <summary>
    /// Nothing is stored for FrameSource readers, when the data set's cache mode lacks PixelData,
    /// or when the last argument is false. The level comes from frame.d and is 0 when it is null;
    /// the array grows to level + 1 entries, each new one sized for frameCount frames, and the
    /// frame is passed with frameNumber - 1 to that level's entry before b is set.
    /// </summary>
    internal virtual void StoreFrame(PixelFrame frame, int frameNumber, int frameCount, DicomDataSet ds, PixelRequest pr, bool cache)
    {
        if (this is FrameSource)
        {
            return;
        }

        if (!ds.CacheMode.HasFlag(CacheTypes.PixelData))
        {
            return;
        }

        if (!cache)
        {
            return;
        }

        int level = frame.d != null ? frame.d.Level : 0;
        try
        {
            lock (this)
            {
                if (frameCache == null || level >= frameCache.Length)
                {
                    int start = 0;
                    int newSize = level + 1;
                    if (frameCache == null)
                    {
                        frameCache = new gf<PixelFrame>[newSize];
                    }
                    else
                    {
                        start = frameCache.Length;
                        newSize = Math.Max(newSize, frameCache.Length);
                        Array.Resize(ref frameCache, newSize);
                    }

                    for (int i = start; i < newSize; i++)
                    {
                        frameCache[i] = new gf<PixelFrame>(frameCount);
                    }
                }

                if (level < frameCache.Length)
                {
                    frameCache[level].a(frameNumber - 1, frame);
                    frame.b = true;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns a cached frame only when it exists at the requested level and its area contains the
    /// requested area clipped to PixelRequest.asl. The requested area is shrunk by 0.0001 on each
    /// side, so an area that matches the cached one up to that margin still counts as contained.
    /// </summary>
    internal virtual bool TryGetCachedFrame(int frame, out PixelFrame im, PixelRequest pr, DicomDataSet ds)
    {
        lock (this)
        {
            int level = pr != null ? pr.Level : 0;
            if (frameCache == null || frameCache.Length <= level || frameCache[level] == null
                || frameCache[level].a(frame - 1) == null)
            {
                im = null;
                return false;
            }

            im = frameCache[level].a(frame - 1);
            RectangleF areaToFrame = pr != null ? pr.Area : PixelRequest.asl;
            areaToFrame.Intersect(PixelRequest.asl);
            areaToFrame.Inflate(new SizeF(-0.0001f, -0.0001f));
            RectangleF cachedArea = im.d != null ? im.d.Area : PixelRequest.asl;
            if (!cachedArea.Contains(areaToFrame))
            {
                im = null;
            }

            return im != null;
        }
    }

    /// <summary>
    /// Frames are read in parallel with 1-based frame numbers and stored at 0-based positions, so
    /// results[0] holds frame 1.
    /// </summary>
    internal virtual Array ReadAllFrames(DicomDataSet ds)
    {
        int count = ds.FrameCount;
        var results = new Array[count];
        Parallel.For(0, count, index =>
        {
            DicomUtilities.a(index + 1, ds);
            results[index] = ReadFrame(index + 1, ds, null, true).v();
        });
        return results;
    }

    /// <summary>
    /// Reads every frame in order with a full-area request, passing true as the last argument.
    /// </summary>
    internal virtual void PreloadFrames(DicomDataSet ds)
    {
        for (int frame = 1; frame <= ds.FrameCount; frame++)
        {
            var request = new PixelRequest(PixelRequest.asl, 1f, RequestType.Synchronous, frame, ds.Planes);
            ReadFrame(frame, ds, request, true).v();
        }
    }

    /// <summary>
    /// Takes the lock on the given instance, the same lock its own cache methods use, before
    /// clearing its cache.
    /// </summary>
    protected static void ClearFrameCache(PixelDataReader thatPixels)
    {
        lock (thatPixels)
        {
            thatPixels.frameCache = null;
        }
    }

    /// <summary>
    /// Readers built on an input stream are chosen by transfer syntax alone. For in-memory data, a
    /// byte count of one third of the expected size with one sample per pixel and three planes
    /// marks the set MONOCHROME2; for example, 100 by 100 8-bit data with 3 planes expects 30000
    /// bytes and would have 10000. Data shorter than expected under a read limit is read as JPEG
    /// Baseline unless FailOnBadIcons is set.
    /// </summary>
    internal static PixelDataReader CreateReader(DicomDataCodec binWriter, uint byteCount, DicomDataSet ds)
    {
        if (ds.InputStream != null)
        {
            if (DicomUtilities.IsNonStandardSyntax(ds.OriginalTS))
            {
                return new StreamFragmentReader(ds.InputStream, ds.OriginalTS);
            }

            return new y(ds.InputStream);
        }

        uint expected = (uint)(ds.FrameCount * (long)ds.NativeFrameLength);
        if (byteCount == expected / 3u
            && (ds.GetAttributeValueOr(Keyword.SamplesPerPixel, 1) & 15) == 1
            && ds.Planes == 3)
        {
            ds.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        }

        if (byteCount < expected && binWriter.GetReadLimit() > 0
            && DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
        {
            return new JpegFragmentReader((string)DicomUIDs.TransferSyntaxes.JPEGBaseline);
        }

        // A length of 0xFFFFFFFF is DICOM's undefined length; such data, or any explicit writer,
        // is treated as fragmented unless a read limit applies and a defined length covers every
        // frame.
        bool fragmented = binWriter.IsExplicit || byteCount == uint.MaxValue;
        if (binWriter.GetReadLimit() > 0 && byteCount != uint.MaxValue
            && (long)byteCount >= (long)ds.NativeFrameLength * ds.FrameCount)
        {
            fragmented = false;
        }

        if (ds.UsesWideSamples() && !fragmented)
        {
            return new FrameArrayPixelData();
        }

        if (fragmented)
        {
            if (binWriter.HasTrailingPadding() && !DicomGlobal.ValidateFragmentsSet)
            {
                return new FragmentStreamReader(binWriter.TransferSyntax);
            }

            return new FragmentedPixelData(binWriter.TransferSyntax);
        }

        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0 || DicomGlobal.UsePixelCache)
        {
            return new TypedArrayPixelData();
        }

        // Odd width, height and plane count with a depth that is not a multiple of 16 in an
        // encapsulated writer uses the typed-array reader, matching the odd-alignment handling in
        // TransferFrames.
        Size size = ds.Size;
        if (size.Width % 2 > 0 && size.Height % 2 > 0 && ds.Planes % 2 > 0
            && ds.BitsAllocated % 16 != 0 && binWriter.IsEncapsulated)
        {
            return new TypedArrayPixelData();
        }

        if (binWriter.HasTrailingPadding() && !binWriter.IsEncapsulated)
        {
            return new PixelFrameStream();
        }

        return new ArrayPixelFrames();
    }

    /// <summary>
    /// The UseSinglePixelDataArray setting selects the typed-array copier; either copier is filled
    /// through OnChange with false as its last argument.
    /// </summary>
    internal static PixelDataReader CreateFromObject(
        object content,
        string path,
        DicomDataSet attributes,
        bool skipMinMax)
    {
        PixelDataCopier pixels;
        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) <= 0)
        {
            pixels = new ArrayPixelFrames();
        }
        else
        {
            pixels = new TypedArrayPixelData();
        }

        pixels.OnChange(content, path, attributes, false);
        return pixels;
    }

    internal virtual void Initialize()
    {
    }

    /// <summary>
    /// A non-standard syntax in tempFile wraps the reader in a PixelDataEncoder; otherwise it is
    /// wrapped in s.
    /// </summary>
    internal static PixelDataReader WrapReader(PixelDataReader pixels, DicomDataSet attributes, string fileName, string tempFile)
    {
        if (DicomUtilities.IsNonStandardSyntax(tempFile))
        {
            return new PixelDataEncoder(pixels, attributes, fileName, tempFile);
        }

        return new s(pixels, attributes, fileName);
    }

    /// <summary>
    /// Settings read by ConvertFrame: a DrawMode other than the default renders the frame, and
    /// Slope and Intercept rescale it through Reader and DataSet.
    /// </summary>
    internal class PixelOptions
    {
        public DrawType DrawMode;
        public uint FrameLimit = uint.MaxValue;
        public bool UseDrawMode;
        public float Slope = 1f;
        public float Intercept;
        public PixelDataReader Reader;
        public DicomDataSet DataSet;

        /// <summary>
        /// Returns the DrawMode name when UseDrawMode is set, otherwise the photometric
        /// interpretation reported by the wrapped reader for DataSet.
        /// </summary>
        internal string Describe(DicomDataSet ds)
        {
            if (UseDrawMode)
            {
                return DrawMode.ToString();
            }

            return Reader.GetPhotometricInterpretation(DataSet);
        }
    }

    /// <summary>
    /// Implemented by readers that wrap another reader; ReleaseDecompressor uses it to pass the
    /// call on to the wrapped reader.
    /// </summary>
    internal interface IPixelOptionsProvider
    {
        PixelOptions GetOptions();
    }
}
