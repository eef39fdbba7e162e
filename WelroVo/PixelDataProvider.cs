/*
 * Abstract base for pixel data stores: each subclass supplies the raw frame via CreateFrame plus
 * frame lengths and offsets, and this base turns those frames into the sample width BitsAllocated
 * calls for, caches them, and streams them out. Decoded frames go through DecodeMixedWidth,
 * DecodeNarrow or DecodeUshort, each of which converts the array and passes the result to
 * CacheFrames. FrameSlots keeps one ArrayCache per request level, and TryGetFrame reads from it
 * under the same lock on this instance. TransferFrames decodes frames on a bounded set of tasks
 * but writes them to the codec strictly in frame order. The static factories choose a concrete
 * subclass from the codec state, the length and the data set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Subclasses create frames with 1-based frame numbers, while cache slots and ClearFrame use
/// 0-based indexes; keep that offset in mind when changing either side.
/// </summary>
internal abstract class PixelDataProvider : IDisposable
{
    /// <summary>
    /// Memoised by GetPhotometricInterpretation; null means not resolved yet, and once set it is
    /// never recomputed for this instance.
    /// </summary>
    private string photometricInterpretation;
    internal bool isCached;
    protected string TransferSyntax;
    /// <summary>
    /// One ArrayCache per request level, each indexed by frame number minus one; null until
    /// CacheFrames first stores a frame, and set back to null by ResetCache and ClearSlots.
    /// </summary>
    protected ArrayCache<PixelData2>[] FrameSlots;
    /// <summary>
    /// Every stream listed here is closed and the list emptied by Dispose.
    /// </summary>
    internal List<Stream> Streams = new List<Stream>();
    /// <summary>
    /// Read by GetPixelStride: OB gives a stride of 1, any other value gives 2.
    /// </summary>
    private CVRType cvrType = CVRType.Blank;

    protected PixelDataProvider()
    {
    }

    internal abstract PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache);

    internal abstract PixelDataProvider Wrap(bool copy);

    internal abstract uint GetFrameLength(DicomDataSet dataSet);

    internal abstract uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax);

    internal abstract uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length);

    internal abstract PixelDataProvider Subset(IEnumerable<uint> frames, DicomDataSet dataSet);

    internal abstract long GetFrameSize(DicomDataSet dataSet);

    internal virtual CVRType GetCvrType() => this.cvrType;

    internal virtual void SetCvrType(CVRType value)
    {
        this.cvrType = value;
    }

    internal virtual string GetTransferSyntax() => this.TransferSyntax;

    /// <summary>
    /// Reports zero while nothing has been cached; otherwise the figure comes from the static
    /// CacheBase total rather than from this instance's slots.
    /// </summary>
    internal long GetTotalLength() => this.FrameSlots != null ? CacheBase<PixelData2>.GetTotalSize() : 0L;

    public void Dispose()
    {
        // Streams go first, then each cache slot is cleared, and only then does the subclass hook
        // run, so OnDisposing sees the frames already released.
        if (this.Streams != null)
        {
            this.Streams.ForEach(stream => stream.Close());
            this.Streams.Clear();
        }
        if (this.FrameSlots != null)
        {
            ArrayCache<PixelData2>[] slots = this.FrameSlots;
            for (int index = 0; index < slots.Length; ++index)
                slots[index].Clear2();
        }
        this.OnDisposing(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// BitsAllocated picks the output width: 1 to 8 gives bytes, 9 to 16 gives ushorts, and
    /// anything larger goes to DecodeUshort, which produces uint arrays.
    /// </summary>
    internal virtual PixelData2 DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        int bitsAllocated = dataSet.BitsAllocated;
        if (bitsAllocated <= 8)
            return this.DecodeMixedWidth(frame, dataSet, request, cache);
        if (bitsAllocated <= 16)
            return this.DecodeNarrow(frame, dataSet, request, cache);
        return this.DecodeUshort(frame, dataSet, request, cache);
    }

    /// <summary>
    /// Sums the byte counts the codec reports for the element header and its 4-byte length. Both
    /// loops share `position`, so the encapsulated pass continues from where the first pass stopped
    /// in `header`. `position` is then reset to 0 because the length comes from a separate array.
    /// </summary>
    protected static uint CountBytes(DataElementCodec codec, uint length)
    {
        uint total = 0;
        int position = 0;
        ushort[] header = new ushort[4] { 32736, 16, 20290, 0 };
        // The last argument is nonzero only for big-endian codecs, except in the encapsulated loop
        // below, which always passes 2.
        for (int index = 0; index < 2; ++index)
            total += codec.WriteArray(ScanMode.Small, header, ref position, 2U, TagKind.Default2, codec.isBigEndian ? 2U : 0U);
        if (codec.isEncapsulated)
        {
            for (int index = 0; index < 2; ++index)
                total += codec.WriteArray(ScanMode.Small, header, ref position, 2U, TagKind.Default2, 2U);
        }
        uint[] lengths = new uint[] { length };
        position = 0;
        total += codec.WriteArray(ScanMode.Small, lengths, ref position, 4U, TagKind.Default2, codec.isBigEndian ? 4U : 0U);
        return total;
    }

    /// <summary>
    /// `index` is 0-based (TransferFrames passes its loop counter). When the provider also exposes
    /// FrameOptions, the same frame is cleared on the decoder it wraps, using that decoder's own
    /// data set.
    /// </summary>
    protected void ClearFrame(DicomDataSet dataSet, int index)
    {
        if (dataSet.Decompressors != null && dataSet.Decompressors.Length > index)
            dataSet.Decompressors[index] = null;
        IFrameOptionsProvider provider = this as IFrameOptionsProvider;
        if (provider != null)
            provider.GetOptions().Decoder.ClearFrame(provider.GetOptions().DataSet, index);
    }

    /// <summary>
    /// Three paths. A draw type renders the frame through DicomImage into a byte buffer. A scale of
    /// 1 with an offset of 0 returns the decoder's frame unchanged. Any other scale or offset
    /// rewrites each sample as value * Scale + Offset, with padding samples replaced.
    /// </summary>
    protected PixelData2 ReadPixels(int frame, DicomDataSet dataSet, PixelRequest request, FrameOptions options)
    {
        if (options.Draw != DrawType.NODRAWTYPE)
        {
            // Sized by ExpandedFrameLength, with a row stride of Width * Planes.
            PooledArray<byte> rendered = new PooledArray<byte>(dataSet.ExpandedFrameLength);
            using (DicomImage image = new DicomImage(options.DataSet))
            {
                Rectangle bounds = new Rectangle(new Point(0, 0), image.Size);
                image.RenderImage(rendered.Buffer, null, bounds, options.Draw, new Matrix(), bounds, dataSet.Size.Width * dataSet.Planes, 3, 8, null, false, DicomImage.DrawTarget.High, frame, true, false, false, true);
            }
            return new PixelData2(rendered, dataSet);
        }
        // The identity test runs before the 1e-06 snap below, so an offset such as 1e-07 still
        // takes the rescaling path, where it is then treated as exactly 0.
        if (options.Scale == 1.0 && options.Offset == 0.0)
            return options.Decoder.CreateFrame(frame, options.DataSet, request, true);

        DicomAttribute paddingValue = options.DataSet[Keyword.PixelPaddingValue];
        DicomAttribute paddingLimit = options.DataSet[Keyword.PixelPaddingRangeLimit];
        if (Math.Abs(options.Offset) < 1e-06)
            options.Offset = 0.0f;

        if (options.DataSet.BitsAllocated > 8)
        {
            // Every depth above 8 bits is read through DecodeNarrow as ushorts, so count is the
            // number of 16-bit samples: a 512x512 frame of 524288 bytes gives 262144.
            ushort[] source = options.Decoder.DecodeNarrow(frame, dataSet, request, true).UShorts;
            PooledArray<ushort> values = new PooledArray<ushort>(source.Length);
            uint count = dataSet.ExpandedFrameLength / 2U;
            if (!paddingValue.Exists)
            {
                // For signed data the raw ushort is reinterpreted as short first: 0xFFFF becomes
                // -1, so with Scale 2 and Offset 1000 the output is 998.
                if (options.DataSet.PixelRepresentation > 0)
                {
                    for (uint index = 0; index < count; ++index)
                        values.Buffer[index] = (ushort) ((short) source[index] * options.Scale + options.Offset);
                }
                else
                {
                    for (uint index = 0; index < count; ++index)
                        values.Buffer[index] = (ushort) (source[index] * options.Scale + options.Offset);
                }
            }
            else if (options.DataSet.PixelRepresentation > 0)
            {
                short low = paddingValue.ReadInt16();
                // Without a range limit, only samples exactly equal to the padding value are
                // replaced; with one, the test covers low..high inclusive.
                short high = paddingLimit.ExistsWithValue ? paddingLimit.ReadInt16() : low;
                // The scaled output is unsigned (PixelRepresentation is set to 0), so padding
                // becomes 0, or 2^BitsStored - 1 under MONOCHROME1, as for unsigned data.
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort) (Math.Pow(2.0, options.DataSet.BitsStored) - 1.0)
                    : (ushort) 0;
                for (uint index = 0; index < count; ++index)
                {
                    short value = (short) source[index];
                    if (value < low || value > high)
                        values.Buffer[index] = (ushort) (value * options.Scale + options.Offset);
                    else
                        values.Buffer[index] = replacement;
                }
            }
            else
            {
                // Same inclusive test on unsigned values: with padding 0 and limit 10, samples 0
                // through 10 become the replacement and 11 is scaled. Under MONOCHROME1 with
                // BitsStored 12, the replacement is 4095.
                ushort low = paddingValue.ReadUInt16();
                ushort high = paddingLimit.ExistsWithValue ? paddingLimit.ReadUInt16() : low;
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort) (Math.Pow(2.0, options.DataSet.BitsStored) - 1.0)
                    : (ushort) 0;
                for (uint index = 0; index < count; ++index)
                {
                    ushort value = source[index];
                    if (value < low || value > high)
                        values.Buffer[index] = (ushort) (value * options.Scale + options.Offset);
                    else
                        values.Buffer[index] = replacement;
                }
            }
            return new PixelData2(values, dataSet);
        }

        // Data of 8 bits or fewer is scaled byte by byte over the whole expanded frame.
        PooledArray<byte> bytes = new PooledArray<byte>(dataSet.ExpandedFrameLength);
        byte[] buffer = options.Decoder.DecodeMixedWidth(frame, dataSet, request, true).Bytes;
        for (int index = 0; index < dataSet.ExpandedFrameLength; ++index)
            bytes.Buffer[index] = (byte) (buffer[index] * options.Scale + options.Offset);
        return new PixelData2(bytes, dataSet);
    }

    internal uint GetPixelStride() => this.GetCvrType() == CVRType.OB ? 1U : 2U;

    /// <summary>
    /// The length is in bytes: the full expanded frame when there is no request, otherwise the
    /// requested region's length. Zero is logged and raised as DicomException 741. The array is
    /// sized in elements, so 1000 bytes at 16 bits gives 500 ushorts.
    /// </summary>
    protected PooledBuffers CreateBuffer(DicomDataSet dataSet, PixelRequest request)
    {
        uint length = request == null ? dataSet.ExpandedFrameLength : dataSet.GetRequestedFrameLength(request);
        if (length == 0U)
        {
            Logger.LogMessage(null, LogLevel.L_ERROR, "Frame Length is 0");
            throw new DicomException(741);
        }
        if (dataSet.BitsAllocated <= 8)
            return new PooledBuffers() { ByteBuffer = new PooledArray<byte>(length) };
        if (dataSet.BitsAllocated <= 16)
            return new PooledBuffers() { UShortBuffer = new PooledArray<ushort>(length / 2U) };
        return new PooledBuffers() { UIntBuffer = new PooledArray<uint>(length / 4U) };
    }

    /// <summary>
    /// Narrows ushort or 32-bit arrays to bytes and disposes the wider source once it has been
    /// converted; a byte array is returned as is. Either way the result is offered to CacheFrames.
    /// </summary>
    internal PixelData2 DecodeMixedWidth(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        DicomHelpers.ValidateFrameIndex(frame, dataSet);
        PixelData2 source = this.CreateFrame(frame, dataSet, request, cache);
        PixelData2 result;
        if (source.Pixels is ushort[])
        {
            result = new PixelData2(DicomHelpers.UShortsToByteBuffer(source.Pixels as ushort[]), dataSet);
            source.Dispose();
        }
        else if (source.Pixels is int[])
        {
            result = new PixelData2(DicomHelpers.UIntsToByteBuffer(source.Pixels as uint[]), dataSet);
            source.Dispose();
        }
        else
            result = source;
        this.CacheFrames(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Widens bytes or narrows uints to ushorts; a ushort array passes straight through to caching.
    /// </summary>
    internal PixelData2 DecodeNarrow(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        DicomHelpers.ValidateFrameIndex(frame, dataSet);
        PixelData2 result = this.CreateFrame(frame, dataSet, request, cache);
        if (result.Pixels is byte[])
            result = new PixelData2(DicomHelpers.BytesToUShortBuffer(result.Pixels as byte[]), dataSet);
        else if (result.Pixels is uint[])
            result = new PixelData2(DicomHelpers.UIntsToUShortBuffer(result.Pixels as uint[]), dataSet);
        this.CacheFrames(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Widens byte or ushort arrays to uint, so this path always yields 32-bit samples despite its
    /// name.
    /// </summary>
    internal PixelData2 DecodeUshort(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        DicomHelpers.ValidateFrameIndex(frame, dataSet);
        PixelData2 result = this.CreateFrame(frame, dataSet, request, cache);
        if (result.Pixels is byte[])
            result = new PixelData2(DicomHelpers.BytesToUIntBuffer(result.Pixels as byte[]), dataSet);
        else if (result.Pixels is ushort[])
            result = new PixelData2(DicomHelpers.UShortsToUIntBuffer(result.Pixels as ushort[]), dataSet);
        this.CacheFrames(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Writes the length rounded up to even, then the segment body, then a zero byte when the
    /// length was odd. A 1001-byte segment is announced as 1002 and counts 1001 + 1 body bytes.
    /// Only ScanMode.Small reads the stream, rewound to position 0 first; other modes only add the
    /// length.
    /// </summary>
    protected static uint MeasureBytes(DataElementCodec codec, ScanMode mode, StreamSegment segment)
    {
        uint total = 0;
        uint padding = (uint) (segment.Length % 2L);
        uint length = (uint) segment.Length;
        uint paddedLength = length + padding;
        int position = 0;
        total += codec.WriteUInt32(mode, ref paddedLength);
        segment.BaseStream.Position = 0L;
        if (mode == ScanMode.Small)
            total += codec.ReadFromStream(mode, segment.BaseStream, length, TagKind.Default2);
        else
            total += length;
        if (padding > 0U)
            total += codec.WriteArray(mode, new byte[1], ref position, 1U, TagKind.Default2, 1U);
        return total;
    }

    /// <summary>
    /// ScanMode.Medium only returns the frame offset. Otherwise each frame gets its own unstarted
    /// task, the first `threads` tasks are started, and the write loop waits for frames in order,
    /// starting one more task each time it takes a result. At most `threads` frames are therefore
    /// decoded ahead of the writer.
    /// </summary>
    protected virtual uint TransferFrames(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet)
    {
        uint frameLength = dataSet.NativeFrameLength;
        int frameCount = dataSet.FrameCount;
        int packedCount = 0;
        PooledArray<byte> packedBuffer = null;
        uint frameOffset = this.GetFrameOffset(dataSet, codec.transferSyntaxUid);
        if (mode == ScanMode.Medium)
            return frameOffset;

        uint total = 0U;
        bool shouldBe422 = dataSet.ShouldBe422;
        Logger.LogDirectional(codec, ScanMode.Small, LogLevel.L_DEBUG, "Frame Length = " + frameLength.ToString());
        // True only when width, height, planes and bytes per sample are all odd on a big-endian
        // codec. Frame lengths then become odd, and the writer below shifts one byte between frame
        // pairs.
        bool oddBigEndian = dataSet.Size.Width % 2 > 0 && dataSet.Size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.Bytes % 2 > 0 && codec.isBigEndian;
        byte carry = 0;
        bool padded = false;
        int threads = Math.Min(frameCount, DicomGlobal.ThreadCount);
        // Syntaxes that need pixel transcoding are decoded one frame at a time.
        if (DicomHelpers.NeedsPixelTranscoding(dataSet.OriginalTS))
            threads = 1;

        Task<PixelData2>[] tasks = new Task<PixelData2>[frameCount];
        for (int index = 0; index < frameCount; ++index)
        {
            int frameIndex = index;
            tasks[frameIndex] = new Task<PixelData2>(() =>
            {
                PixelData2 result = null;
                if (mode == ScanMode.Small || mode == ScanMode.Large)
                {
                    // Frame producers in order of precedence: the 4-of-6 byte reorder when
                    // ShouldBe422 is set; an uncached full-area CreateFrame for whole-byte
                    // BitsAllocated; otherwise bit packing into the buffer shared by all frames.
                    if (shouldBe422)
                    {
                        using (PixelData2 source = this.DecodeMixedWidth(frameIndex + 1, dataSet, null, true))
                            result = PixelDataProvider.ReorderPixelBytes(frameLength, source, dataSet);
                    }
                    else if ((dataSet.BitsAllocated & 7) == 0)
                    {
                        PixelRequest request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frameIndex + 1, dataSet.Planes);
                        result = this.CreateFrame(frameIndex + 1, dataSet, request, false);
                    }
                    else
                    {
                        using (PixelData2 source = this.DecodeMixedWidth(frameIndex + 1, dataSet, null, true))
                            result = this.PackBits(frameIndex + 1, frameOffset, source, dataSet, ref packedCount, ref packedBuffer);
                    }
                }
                return result;
            });
        }

        TaskScheduler scheduler = DicomGlobal.ResolveScheduler(threads);
        for (int index = 0; index < threads; ++index)
            tasks[index].Start(scheduler);

        for (int frame = 0; frame < frameCount; ++frame)
        {
            Logger.LogDirectional(codec, ScanMode.Small, LogLevel.L_DEBUG, string.Format("Starting to Transfer Frame {0}", frame + 1));
            tasks[frame].Wait();
            using (PixelData2 pixels = tasks[frame].Result)
            {
                Array data = pixels.Pixels;
                frameLength = (uint) pixels.GetSize();
                // Starting the next task only after this frame's result is taken keeps the window
                // of running decodes at `threads`.
                if (frame + threads < frameCount)
                    tasks[frame + threads].Start(scheduler);
                int position = 0;
                if (oddBigEndian)
                {
                    // Odd-numbered frames of odd length hold back their last byte in `carry`, and
                    // the following frame is written with that byte in front. For 3x3x1
                    // single-byte frames, frame 1 writes 8 bytes, frame 2 writes 10, and so each
                    // write has an even length.
                    if (frameLength % 2U > 0U && (frame + 1) % 2 == 1)
                    {
                        byte[] head = DicomHelpers.CreateByteArray(frameLength - 1U);
                        DicomHelpers.CopyBytes(data, 0, head, 0, frameLength - 1U);
                        carry = (byte) data.GetValue((int) frameLength - 1);
                        total += codec.WriteArray(mode, head, ref position, frameLength - 1U, TagKind.Default2, this.GetPixelStride());
                        // An odd-numbered last frame has no successor to take `carry`, so the byte
                        // is written here with a zero after it, and `padded` stops a second pad at
                        // the end.
                        if (frame == frameCount - 1)
                        {
                            int tailPosition = 0;
                            byte[] tail = new byte[] { carry, 0 };
                            total += codec.WriteArray(mode, tail, ref tailPosition, 2U, TagKind.Default2, this.GetPixelStride());
                            padded = true;
                        }
                    }
                    else
                    {
                        byte[] joined = DicomHelpers.CreateByteArray(frameLength + 1U);
                        joined[0] = carry;
                        DicomHelpers.CopyBytes(data, 0, joined, 1, frameLength);
                        total += codec.WriteArray(mode, joined, ref position, frameLength + 1U, TagKind.Default2, this.GetPixelStride());
                    }
                }
                else
                {
                    total += codec.WriteArray(mode, data, ref position, frameLength, TagKind.Default2, codec.isBigEndian ? this.GetFrameLength(dataSet) : 0U);
                }
                // Dropping the finished task releases its reference to the frame data before the
                // next frame is awaited.
                tasks[frame].Dispose();
                tasks[frame] = null;
            }
            this.ClearFrame(dataSet, frame);
        }

        // `frameLength` now holds the last frame's size. When both it and the frame count are odd,
        // the total is odd and one zero byte is appended.
        if (!padded && (frameLength & frameCount & 1L) > 0L)
        {
            byte pad = 0;
            total += codec.WriteByte(mode, ref pad, TagKind.Default2);
        }
        return total;
    }

    /// <summary>
    /// Builds `length` output bytes, taking 6 source bytes for every 4 written: bytes 0, 3, 1 and 2
    /// of each group are kept in that order, and 4 and 5 are dropped. With length 8, the source
    /// indexes read are 0,3,1,2 and then 6,9,7,8.
    /// </summary>
    internal static PixelData2 ReorderPixelBytes(uint length, PixelData2 source, DicomDataSet dataSet)
    {
        byte[] bytes = source.Bytes;
        PooledArray<byte> result = new PooledArray<byte>(length);
        byte[] target = result.Buffer;
        int sourceIndex = 0;
        int targetIndex = 0;
        for (uint index = 0; index < length / 4U; ++index)
        {
            target[targetIndex++] = bytes[sourceIndex];
            target[targetIndex++] = bytes[sourceIndex + 3];
            target[targetIndex++] = bytes[sourceIndex + 1];
            target[targetIndex++] = bytes[sourceIndex + 2];
            sourceIndex += 6;
        }
        return new PixelData2(result, dataSet);
    }

    /// <summary>
    /// Packs the low bits of each 8-bit sample into one buffer shared by all frames, frame f
    /// starting at bit (f - 1) * pixelCount * bitsAllocated. Tasks call this in parallel; only the
    /// caller that finishes the last frame, counted by packedCount, gets the full buffer, and every
    /// other caller gets an empty array so nothing is written twice.
    /// </summary>
    internal PixelData2 PackBits(int frame, uint length, PixelData2 source, DicomDataSet dataSet, ref int packedCount, ref PooledArray<byte> buffer)
    {
        byte[] bytes = source.Bytes;
        // The shared buffer is created once, under the instance lock, by whichever task arrives
        // first.
        lock (this)
        {
            if (buffer == null)
                buffer = new PooledArray<byte>(length);
        }
        byte[] target = buffer.Buffer;
        // Keeps the low BitsAllocated bits of each 8-bit sample: 1 bit gives mask 1, and 4 bits
        // give 15.
        byte mask = (byte) ((1 << dataSet.BitsAllocated) - 1);
        int bitsAllocated = dataSet.BitsAllocated;
        int pixelCount = dataSet.Size.Width * dataSet.Size.Height;
        int start = (frame - 1) * pixelCount * bitsAllocated;
        // Frames running in parallel can write into the same byte where they meet, so the OR
        // writes are serialised on the array.
        lock (target)
        {
            for (int index = 0; index < pixelCount; ++index)
            {
                int byteIndex = (start + index) * bitsAllocated / 8;
                int shift = start + index - byteIndex * 8;
                target[byteIndex] |= (byte) ((bytes[index] & mask) << shift);
            }
        }
        if (Interlocked.Increment(ref packedCount) != dataSet.FrameCount)
            return new PixelData2(new byte[0], dataSet);
        return new PixelData2(buffer, dataSet);
    }

    /// <summary>
    /// Unlike Dispose, this drops the slots without clearing them.
    /// </summary>
    internal virtual void ResetCache(DicomDataSet dataSet)
    {
        lock (this)
            this.FrameSlots = null;
    }

    /// <summary>
    /// `index` is the 0-based slot position; the frame is removed at every request level.
    /// </summary>
    internal virtual void ReleaseFrame(int index, DicomDataSet dataSet)
    {
        lock (this)
        {
            if (this.FrameSlots == null)
                return;
            foreach (ArrayCache<PixelData2> slot in this.FrameSlots)
            {
                if (slot != null)
                    slot.SetItem(index, null);
            }
        }
    }

    /// <summary>
    /// For non-native syntaxes the decompressor for frame 1 reports the photometric interpretation
    /// after decompression. A null or empty answer falls back to the data set's effective value,
    /// and the result is kept for later calls.
    /// </summary>
    internal virtual string GetPhotometricInterpretation(DicomDataSet dataSet)
    {
        if (this.photometricInterpretation != null)
            return this.photometricInterpretation;
        if (DicomHelpers.IsNonNativeSyntax(this.GetTransferSyntax()))
        {
            IDecompressor decompressor = dataSet.GetFrameDecompressor(this.GetTransferSyntax(), 1, false);
            if (decompressor != null)
                this.photometricInterpretation = decompressor.DecompressedPhotmetricInterpretation(dataSet);
        }
        if (string.IsNullOrEmpty(this.photometricInterpretation))
            this.photometricInterpretation = dataSet.EffectivePhotometricInterpretation;
        return this.photometricInterpretation;
    }

    protected virtual void OnDisposing(bool disposing)
    {
    }

    /// <summary>
    /// Nothing is stored for CompressedPixelData, when CacheMode has neither PixelData nor Display,
    /// or when the caller passes `cache` false. The frame's request level picks the slot array, and
    /// a frame without a request goes to level 0.
    /// </summary>
    internal virtual void CacheFrames(PixelData2 frame, int frameNumber, int frameCount, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        if (this is CompressedPixelData)
            return;
        if ((dataSet.CacheMode & CacheTypes.PixelData) == 0 && (dataSet.CacheMode & CacheTypes.Display) == 0)
            return;
        if (!cache)
            return;
        int level = frame.Request == null ? 0 : frame.Request.Level;
        try
        {
            lock (this)
            {
                // Grows the slot array to level + 1 and gives every new level a cache sized to the
                // frame count. For example, one existing level and a frame at level 2 resize the
                // array to 3 and create levels 1 and 2.
                if (this.FrameSlots == null || level >= this.FrameSlots.Length)
                {
                    int start = 0;
                    int size = level + 1;
                    if (this.FrameSlots == null)
                    {
                        this.FrameSlots = new ArrayCache<PixelData2>[size];
                    }
                    else
                    {
                        start = this.FrameSlots.Length;
                        size = Math.Max(size, this.FrameSlots.Length);
                        Array.Resize<ArrayCache<PixelData2>>(ref this.FrameSlots, size);
                    }
                    for (int index = start; index < size; ++index)
                        this.FrameSlots[index] = new ArrayCache<PixelData2>(frameCount);
                }
                if (level < this.FrameSlots.Length)
                {
                    this.FrameSlots[level].SetItem(frameNumber - 1, frame);
                    // Marks the frame as held by the cache.
                    frame.IsCopied = true;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A hit needs a frame stored at the request's level whose stored area contains the wanted
    /// area. The wanted area is clipped to the unit bounds and shrunk by 0.0001 on each side. A
    /// full-frame request therefore becomes (0.0001, 0.0001, 0.9998, 0.9998), which a cached full
    /// frame contains despite float rounding.
    /// </summary>
    internal virtual bool TryGetFrame(int frameNumber, out PixelData2 frame, PixelRequest request, DicomDataSet dataSet)
    {
        lock (this)
        {
            int level = request == null ? 0 : request.Level;
            if (this.FrameSlots == null || this.FrameSlots.Length <= level || this.FrameSlots[level] == null || this.FrameSlots[level].GetItem(frameNumber - 1) == null)
            {
                frame = null;
                return false;
            }
            frame = this.FrameSlots[level].GetItem(frameNumber - 1);
            RectangleF wanted = request == null ? PixelRequest.UnitBounds : request.Area;
            wanted.Intersect(PixelRequest.UnitBounds);
            wanted.Inflate(new SizeF(-0.0001f, -0.0001f));
            RectangleF available = frame.Request.Area;
            if (!available.Contains(wanted))
                frame = null;
        }
        return frame != null;
    }

    /// <summary>
    /// Returns one array per frame, indexed from 0, while CreateFrame is called with 1-based frame
    /// numbers. The global exact-size reuse switch is on only for the duration of the parallel
    /// decode and is put back to its earlier value afterwards.
    /// </summary>
    internal virtual Array GetFrameArrays(DicomDataSet dataSet)
    {
        bool reuseOnlyExact = DicomGlobal.ReuseOnlyExactArraySize;
        DicomGlobal.ReuseOnlyExactArraySize = true;
        int frameCount = dataSet.FrameCount;
        Array[] frames = new Array[frameCount];
        Parallel.For(0, frameCount, index =>
        {
            DicomHelpers.ValidateFrameIndex(index + 1, dataSet);
            PixelData2 pixels = this.CreateFrame(index + 1, dataSet, null, true);
            frames[index] = pixels.Pixels;
            // A frame cached earlier can sit in a longer pooled array; the frame array holds only
            // its own samples.
            if (frames[index].Length > pixels.SampleCount)
            {
                frames[index] = Array.CreateInstance(pixels.PixelType.GetElementType(), pixels.SampleCount);
                Array.Copy(pixels.Pixels, frames[index], pixels.SampleCount);
            }
        });
        DicomGlobal.ReuseOnlyExactArraySize = reuseOnlyExact;
        return frames;
    }

    /// <summary>
    /// Decodes every frame at full area so that caching can happen as a side effect. A returned
    /// frame is disposed unless CacheMode includes PixelData.
    /// </summary>
    internal virtual void PreloadFrames(DicomDataSet dataSet)
    {
        if (dataSet.FrameCount == 1)
        {
            PixelRequest request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
            PixelData2 pixels = this.CreateFrame(1, dataSet, request, true);
            if (!dataSet.CacheMode.HasFlag(CacheTypes.PixelData) && pixels != null)
                pixels.Dispose();
            return;
        }
        ParallelOptions parallelOptions = new ParallelOptions();
        // MPEG syntaxes are decoded serially; other syntaxes use up to ThreadCount workers, never
        // more than the number of frames.
        if (DicomHelpers.IsMpegSyntax(dataSet.OriginalTS))
            parallelOptions.MaxDegreeOfParallelism = 1;
        else
            parallelOptions.MaxDegreeOfParallelism = Math.Min(DicomGlobal.ThreadCount, dataSet.FrameCount);
        Parallel.For(1, dataSet.FrameCount + 1, parallelOptions, frame =>
        {
            PixelRequest request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frame, dataSet.Planes);
            PixelData2 pixels = this.CreateFrame(frame, dataSet, request, true);
            if (!dataSet.CacheMode.HasFlag(CacheTypes.PixelData) && pixels != null)
                pixels.Dispose();
        });
    }

    protected static void ClearSlots(PixelDataProvider provider)
    {
        lock (provider)
            provider.FrameSlots = null;
    }

    /// <summary>
    /// Checks run in this order and the first match wins. A data set backed by a stream gets a
    /// stream writer. A short nested element becomes a JPEG baseline fragment reader unless the
    /// FailOnBadIcons registry word is set. Fragmented data gets a fragment reader. Everything else
    /// gets a native store.
    /// </summary>
    internal static PixelDataProvider CreateReader(DataElementCodec codec, uint length, DicomDataSet dataSet)
    {
        if (dataSet.DataStream != null)
        {
            if (DicomHelpers.IsNonNativeSyntax(dataSet.OriginalTS))
                return new StreamWriter2(dataSet.DataStream, dataSet.OriginalTS);
            return new StreamPixelWriter(dataSet.DataStream);
        }
        // Example: 2 frames of 3000 native bytes give 6000, and a length of 2000 with one sample
        // per pixel and 3 planes marks the set as MONOCHROME2.
        if (length == (uint) (dataSet.FrameCount * dataSet.NativeFrameLength) / 3U && (dataSet.GetIntOrDefault(Keyword.SamplesPerPixel, 1) & 15) == 1 && dataSet.Planes == 3)
            dataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        if (length < (uint) (dataSet.FrameCount * dataSet.NativeFrameLength) && codec.GetNestingLevel() > 0 && DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
            return new JpegFragmentReader((string) DicomUIDs.TransferSyntaxes.JPEGBaseline);

        // Data counts as fragmented when isExplicitVr is set or the length is undefined
        // (0xFFFFFFFF). A nested element of defined length that covers every frame is then treated
        // as native.
        bool fragmented = codec.isExplicitVr || length == uint.MaxValue;
        if (codec.GetNestingLevel() > 0 && length != uint.MaxValue && length >= dataSet.NativeFrameLength * dataSet.FrameCount)
            fragmented = false;
        if (dataSet.HasValidBitsAllocated() && !fragmented)
            return new UncompressedPixelData();

        if (fragmented)
        {
            if (codec.HasBasicOffsetTable() && !DicomGlobal.ValidateFragmentsSet)
                return new FrameReader(codec.transferSyntaxUid);
            // Because of the check above, this is reached with an offset table only when
            // ValidateFragmentsSet is on.
            if (codec.HasBasicOffsetTable() && !(codec is AssociationWorker) && !(codec is OutgoingConnection) && dataSet.DelayedPixelData && codec.GetNestingLevel() == 0)
                return new FrameIndexReader(UidString.FromString(codec.transferSyntaxUid));
            return new FragmentReaderBase(codec.transferSyntaxUid);
        }

        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0 || DicomGlobal.UsePixelCache)
            return new RawPixelData();
        // RawPixelData is used when width, height and planes are all odd, BitsAllocated is not a
        // multiple of 16, and the codec is big-endian.
        if (dataSet.Size.Width % 2 > 0 && dataSet.Size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.BitsAllocated % 16 != 0 && codec.isBigEndian)
            return new RawPixelData();
        if (codec.HasBasicOffsetTable() && !codec.isBigEndian)
            return new StreamPixelData();
        // Reached with an offset table only for big-endian codecs, since the little-endian case
        // returned just above.
        if (codec.HasBasicOffsetTable() && !(codec is AssociationWorker) && !(codec is OutgoingConnection) && dataSet.DelayedPixelData && codec.GetNestingLevel() == 0)
            return new NativePixelSource(codec);
        return new PixelFrameStore();
    }

    /// <summary>
    /// PixelFrameStore is the default; RawPixelData is chosen when the UseSinglePixelDataArray
    /// registry word is positive. Either store is filled from `source` before it is returned.
    /// </summary>
    internal static PixelDataProvider CreateFromObject(object source, string photometricInterpretation, DicomDataSet dataSet, bool flag)
    {
        PixelDataExtractor provider;
        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) <= 0)
            provider = new PixelFrameStore();
        else
            provider = new RawPixelData();
        provider.Receive(source, photometricInterpretation, dataSet, false);
        return provider;
    }

    internal virtual void Reset()
    {
    }

    /// <summary>
    /// Non-native transfer syntaxes get a transcoding wrapper; native ones get a plain wrapper with
    /// the given photometric interpretation.
    /// </summary>
    internal static PixelDataProvider CreateWrapper(PixelDataProvider inner, DicomDataSet dataSet, string photometricInterpretation, string transferSyntax) => DicomHelpers.IsNonNativeSyntax(transferSyntax) ? new PixelDataTranscoder(inner, dataSet, photometricInterpretation, transferSyntax) : new PixelDataWrapper(inner, dataSet, photometricInterpretation);

    /// <summary>
    /// Settings read by ReadPixels. With the default Scale of 1 and Offset of 0, and no draw type
    /// set, frames come straight from Decoder.
    /// </summary>
    internal class FrameOptions
    {
        public DrawType Draw;
        public uint Limit = uint.MaxValue;
        public bool UseDrawTypeName;
        public float Scale = 1f;
        public float Offset;
        public PixelDataProvider Decoder;
        public DicomDataSet DataSet;

        public FrameOptions()
        {
        }

        /// <summary>
        /// Returns the draw type's name when UseDrawTypeName is set, otherwise the decoder's
        /// photometric interpretation for the options' own DataSet.
        /// </summary>
        internal string GetText(DicomDataSet dataSet)
        {
            return this.UseDrawTypeName ? this.Draw.ToString() : this.Decoder.GetPhotometricInterpretation(this.DataSet);
        }
    }

    /// <summary>
    /// A provider implementing this has ClearFrame also clear the same frame on the decoder named
    /// in its options.
    /// </summary>
    internal interface IFrameOptionsProvider
    {
        FrameOptions GetOptions();
    }
}
