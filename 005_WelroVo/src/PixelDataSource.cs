/*
 * Abstract base for pixel data sources that decode, convert, cache and write out the image frames
 * of a DicomDataSet. Subclasses supply DecodeFrame and the size and fragment queries. GetFrame
 * picks a byte, ushort or uint path by BitsAllocated; each path checks the 1-based frame number,
 * decodes, converts the array type and passes the result to CacheFrame. Cached surfaces live in
 * frameCaches, one WeakSlotCache per request level, guarded by locking on the instance.
 * ReadPixelData streams every frame through a codec with a bounded window of tasks, and the static
 * Create methods choose a concrete subclass from codec state, length and global settings.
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

internal abstract class PixelDataSource : IDisposable
{
    private static byte[] padBytes;
    /// <summary>
    /// Result remembered by GetColorModel; once it is non-null, later calls return it without
    /// asking a decompressor again.
    /// </summary>
    private string photometricInterpretation;
    internal bool Cached;
    protected string TransferSyntaxName;
    /// <summary>
    /// One cache per request level, with index 0 used for requests that have no level; slots hold
    /// frames by zero-based index. Null until CacheFrame first stores a frame, and set back to null
    /// by DetachDataSet and ClearCache.
    /// </summary>
    protected WeakSlotCache<PixelSurface>[] frameCaches;
    /// <summary>
    /// Reported by GetValueRepresentation until SetValueRepresentation replaces it; GetElementSize
    /// compares it against one code to choose 1 or 2.
    /// </summary>
    private CVRType valueRepresentation = (CVRType)0x2020;
    /// <summary>
    /// Dispose closes and clears these streams before it calls Dispose4.
    /// </summary>
    internal List<Stream> OpenStreams = new List<Stream>();

    /// <summary>
    /// Settings for a derived frame: either a DrawType rendering of another data set, or a linear
    /// rescale of Source's frames with padding values replaced.
    /// </summary>
    internal class RenderOptions
    {
        public DrawType DrawType;

        public uint FrameLimit = 4294967295u;

        public bool UseDrawName;

        public float RescaleSlope = 1f;

        public float RescaleIntercept;

        public PixelDataSource Source;

        public DicomDataSet DataSet;

        /// <summary>
        /// Returns the DrawType name when UseDrawName is set, otherwise Source's colour model for
        /// the DataSet held in these options; the dataSet argument is not consulted.
        /// </summary>
        internal string GetInterpretation(DicomDataSet dataSet)
        {
            if (this.UseDrawName)
            {
                return this.DrawType.ToString();
            }

            return this.Source.GetColorModel(this.DataSet);
        }
    }

    /// <summary>
    /// Implemented by sources that wrap another source; ReleaseDecompressor uses it to pass the
    /// release on to the wrapped source.
    /// </summary>
    internal interface IRenderOptionsProvider
    {
        RenderOptions Options();
    }

    /// <summary>
    /// Allocates the shared two-byte buffer once for the type.
    /// </summary>
    static PixelDataSource()
    {
        padBytes = ArrayFactory.g(2L);
    }

    protected PixelDataSource()
    {
    }

    /// <summary>
    /// Decodes a 1-based frame into a surface whose array type may not match BitsAllocated; the
    /// GetByteFrame, GetUShortFrame and GetUIntFrame wrappers convert it.
    /// </summary>
    internal abstract PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache);

    internal abstract PixelDataSource Clone3(bool deep);

    internal abstract uint GetFragmentCount(DicomDataSet dataSet);

    internal abstract uint GetMaxFrameSize(DicomDataSet dataSet, string transferSyntax);

    internal abstract uint GetDataLength(DicomElementCodec codec, Alignment2 direction, DicomDataSet dataSet, uint length);

    internal abstract PixelDataSource CreateSubset(IEnumerable<uint> frames, DicomDataSet dataSet);

    internal virtual CVRType GetValueRepresentation()
    {
        return this.valueRepresentation;
    }

    internal virtual void SetValueRepresentation(CVRType value)
    {
        this.valueRepresentation = value;
    }

    internal virtual string GetTransferSyntax()
    {
        return this.TransferSyntaxName;
    }

    /// <summary>
    /// Closes every stream in OpenStreams first, then lets Dispose4 release subclass resources, and
    /// finally suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        if (this.OpenStreams != null)
        {
            this.OpenStreams.ForEach(stream => stream.Close());
            this.OpenStreams.Clear();
        }

        this.Dispose4(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Routes by BitsAllocated: up to 8 gives a byte frame, 9 to 16 a ushort frame, above 16 a uint
    /// frame. For example, 12 bits allocated goes to GetUShortFrame.
    /// </summary>
    internal virtual PixelSurface GetFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        int bitsAllocated = dataSet.BitsAllocated;
        if (bitsAllocated > 8)
        {
            if (bitsAllocated > 16)
            {
                return this.GetUIntFrame(frame, dataSet, request, cache);
            }

            return this.GetUShortFrame(frame, dataSet, request, cache);
        }

        return this.GetByteFrame(frame, dataSet, request, cache);
    }

    /// <summary>
    /// Writes an item header through the codec: two fixed 16-bit values, then, when the codec
    /// reports undefined length, a value representation code and a zero 16-bit field, and last the
    /// 32-bit length. Returns the sum of the sizes the codec reports.
    /// </summary>
    protected static uint WriteItemHeader(DicomElementCodec codec, uint length)
    {
        uint result = 0u;
        result += codec.TransferUInt16Value(Alignment2.Center, (ushort)32736, ByteOrder.a);
        result += codec.TransferUInt16Value(Alignment2.Center, (ushort)16, ByteOrder.a);
        if (codec.IsUndefinedLength)
        {
            CVRType vr = (CVRType)0x4F42;
            result += codec.TransferValueRepresentation(Alignment2.Center, ref vr, ByteOrder.a);
            result += codec.TransferUInt16Value(Alignment2.Center, (ushort)0, ByteOrder.a);
        }

        result += codec.TransferUInt32Value(Alignment2.Center, length, ByteOrder.a);
        return result;
    }

    /// <summary>
    /// Clears this frame's slot in the data set's decompressor table, then repeats the release on
    /// the wrapped source when this instance provides RenderOptions, so each level of a chain of
    /// wrapping sources is released. The frame index is used as given.
    /// </summary>
    protected void ReleaseDecompressor(DicomDataSet dataSet, int frame)
    {
        if (dataSet.Decompressors != null)
        {
            dataSet.Decompressors[frame] = null;
        }

        IRenderOptionsProvider provider = this as IRenderOptionsProvider;
        if (provider != null)
        {
            provider.Options().Source.ReleaseDecompressor(provider.Options().DataSet, frame);
        }
    }

    /// <summary>
    /// Produces a frame derived from options: a rendered 8-bit image when DrawType is set, the
    /// source frame itself when slope is 1 and intercept 0, and otherwise a rescaled copy in which
    /// padding values are replaced.
    /// </summary>
    protected PixelSurface GetRenderedFrame(int frame, DicomDataSet dataSet, PixelRequest request, RenderOptions options)
    {
        // Any non-zero DrawType renders the options' data set into a new buffer sized by
        // ExpandedFrameLength, with a stride of width times planes.
        if ((int)options.DrawType != 0)
        {
            PooledArray<byte> rendered = new PooledArray<byte>(dataSet.ExpandedFrameLength);
            DicomImage image = new DicomImage(options.DataSet);
            try
            {
                Rectangle bounds = new Rectangle(new Point(0, 0), image.Size);
                image.RenderPixels(rendered.Items, (ushort[])null, bounds, options.DrawType, new Matrix(), bounds, dataSet.Size.Width * dataSet.Planes, 3, 8, (IList<Color>)null, false, DicomImage.ChannelId.Channel3, frame, true, false, false);
            }
            finally
            {
                if (image != null)
                {
                    ((IDisposable)image).Dispose();
                }
            }

            return new PixelSurface(rendered, dataSet);
        }

        // Identity rescale: the source decodes the frame directly, with caching on.
        if (options.RescaleSlope == 1f && options.RescaleIntercept == 0f)
        {
            return options.Source.DecodeFrame(frame, options.DataSet, request, true);
        }

        DicomAttribute padding = options.DataSet[Keyword.PixelPaddingValue];
        DicomAttribute paddingLimit = options.DataSet[Keyword.PixelPaddingRangeLimit];
        // Intercepts smaller than 1e-6 in magnitude are set to exactly 0; this writes back into
        // the options object, so the change persists for later calls.
        if (Math.Abs(options.RescaleIntercept) < 1e-06)
        {
            options.RescaleIntercept = 0f;
        }

        // For 8-bit data each byte becomes slope*value+intercept, truncated to a byte, with no
        // padding handling. For example, slope 2, intercept 10 and value 50 give 110.
        if (options.DataSet.BitsAllocated <= 8)
        {
            PooledArray<byte> bytes = new PooledArray<byte>(dataSet.ExpandedFrameLength);
            byte[] sourceBytes = options.Source.GetByteFrame(frame, dataSet, request, true).BytePixels();
            for (int index = 0; index < dataSet.ExpandedFrameLength; index++)
            {
                bytes.Items[index] = (byte)(sourceBytes[index] * options.RescaleSlope + options.RescaleIntercept);
            }

            return new PixelSurface(bytes, dataSet);
        }

        ushort[] source = options.Source.GetUShortFrame(frame, dataSet, request, true).UShortPixels();
        PooledArray<ushort> result = new PooledArray<ushort>(source.Length);
        // Number of 16-bit samples in the frame; only this many entries are written, although the
        // result array is sized to the source length.
        uint count = dataSet.ExpandedFrameLength / 2u;

        // When PixelPaddingValue exists, samples in the inclusive range from the padding value to
        // the range limit (or only the padding value when no limit is present) are replaced
        // instead of rescaled.
        if (padding.Exists)
        {
            // Unsigned pixels: the padding bounds are read as ushort. The replacement is the
            // largest stored value for MONOCHROME1, for example 4095 for 12 bits stored, and 0
            // otherwise.
            if (options.DataSet.PixelRepresentation <= 0)
            {
                ushort low = padding.FirstUInt16();
                ushort high = paddingLimit.ExistsWithValue ? paddingLimit.FirstUInt16() : low;
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort)(Math.Pow(2d, (double)options.DataSet.BitsStored) - 1d)
                    : (ushort)0;
                for (uint index = 0u; index < count; index++)
                {
                    ushort value = source[(int)index];
                    if (value < low || value > high)
                    {
                        result.Items[(int)index] = (ushort)(value * options.RescaleSlope + options.RescaleIntercept);
                    }
                    else
                    {
                        result.Items[(int)index] = replacement;
                    }
                }
            }
            else
            {
                // Signed pixels: each sample is reinterpreted as short before it is compared with
                // short padding bounds. MONOCHROME1 is replaced with 2^BitsStored - 1, and the
                // other branch negates 2^BitsStored before the cast.
                short low = padding.FirstInt16();
                short high = paddingLimit.ExistsWithValue ? paddingLimit.FirstInt16() : low;
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort)(Math.Pow(2d, (double)options.DataSet.BitsStored) - 1d)
                    : (ushort)(Math.Pow(2d, (double)options.DataSet.BitsStored) * -1d);
                for (uint index = 0u; index < count; index++)
                {
                    short value = (short)source[(int)index];
                    if (value < low || value > high)
                    {
                        result.Items[(int)index] = (ushort)(value * options.RescaleSlope + options.RescaleIntercept);
                    }
                    else
                    {
                        result.Items[(int)index] = replacement;
                    }
                }
            }

            return new PixelSurface(result, dataSet);
        }

        // Without padding every sample is rescaled; signed data is read as short first, so 0xFFFF
        // counts as -1 and, with slope 1 and intercept 1024, becomes 1023.
        if (options.DataSet.PixelRepresentation <= 0)
        {
            for (uint index = 0u; index < count; index++)
            {
                result.Items[(int)index] = (ushort)(source[(int)index] * options.RescaleSlope + options.RescaleIntercept);
            }
        }
        else
        {
            for (uint index = 0u; index < count; index++)
            {
                result.Items[(int)index] = (ushort)((short)source[(int)index] * options.RescaleSlope + options.RescaleIntercept);
            }
        }

        return new PixelSurface(result, dataSet);
    }

    /// <summary>
    /// Element size passed to the codec's array and byte transfers: 1 when the value representation
    /// equals the one code checked here, 2 otherwise.
    /// </summary>
    internal uint GetElementSize(DicomDataSet dataSet)
    {
        if (this.GetValueRepresentation() == (CVRType)0x4F42)
        {
            return 1u;
        }

        return 2u;
    }

    /// <summary>
    /// Allocates a pooled buffer of the matching element type. The byte length is the whole
    /// expanded frame, or the requested region when a request is given, divided by 2 or 4 for
    /// 16-bit and 32-bit data. For example, 1024 bytes at 16 bits allocated gives 512 ushorts.
    /// </summary>
    protected BufferSet CreateBuffer(DicomDataSet dataSet, PixelRequest request)
    {
        uint length = request == null ? dataSet.ExpandedFrameLength : dataSet.RequestedFrameLength(request);
        if (dataSet.BitsAllocated <= 8)
        {
            return new BufferSet { byteBuffer = new PooledArray<byte>(length) };
        }

        if (dataSet.BitsAllocated <= 16)
        {
            return new BufferSet { ushortBuffer = new PooledArray<ushort>(length / 2u) };
        }

        return new BufferSet { uintBuffer = new PooledArray<uint>(length / 4u) };
    }

    /// <summary>
    /// Throws for frame numbers outside 1..FrameCount, decodes, narrows wider arrays to bytes
    /// through ArrayFactory while disposing the intermediate surface, then offers the result to
    /// CacheFrame.
    /// </summary>
    internal PixelSurface GetByteFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        CheckFrameNumber(frame, dataSet);
        PixelSurface decoded = this.DecodeFrame(frame, dataSet, request, cache);
        PixelSurface result;
        if (decoded.Pixels() is ushort[])
        {
            result = new PixelSurface(ArrayFactory.a(decoded.Pixels() as ushort[]), dataSet);
            decoded.Dispose();
        }
        else if ((object)decoded.Pixels() is int[])
        {
            result = new PixelSurface(ArrayFactory.b((object)decoded.Pixels() as uint[]), dataSet);
            decoded.Dispose();
        }
        else
        {
            result = decoded;
        }

        this.CacheFrame(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Same pattern as GetByteFrame, widening byte arrays or narrowing uint arrays to ushort before
    /// caching.
    /// </summary>
    internal PixelSurface GetUShortFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        CheckFrameNumber(frame, dataSet);
        PixelSurface surface = this.DecodeFrame(frame, dataSet, request, cache);
        if (surface.Pixels() is byte[])
        {
            surface = new PixelSurface(ArrayFactory.b(surface.Pixels() as byte[]), dataSet);
        }

        if (surface.Pixels() is uint[])
        {
            surface = new PixelSurface(ArrayFactory.a(surface.Pixels() as uint[]), dataSet);
        }

        this.CacheFrame(surface, frame, dataSet.FrameCount, dataSet, request, cache);
        return surface;
    }

    /// <summary>
    /// Same pattern again, widening byte or ushort arrays to uint before caching.
    /// </summary>
    internal PixelSurface GetUIntFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        CheckFrameNumber(frame, dataSet);
        PixelSurface surface = this.DecodeFrame(frame, dataSet, request, cache);
        if (surface.Pixels() is byte[])
        {
            surface = new PixelSurface(ArrayFactory.a(surface.Pixels() as byte[]), dataSet);
        }

        if (surface.Pixels() is ushort[])
        {
            surface = new PixelSurface(ArrayFactory.b(surface.Pixels() as ushort[]), dataSet);
        }

        this.CacheFrame(surface, frame, dataSet.FrameCount, dataSet, request, cache);
        return surface;
    }

    /// <summary>
    /// Writes or sizes one chunk as a 32-bit tagged item whose length is rounded up to even. For
    /// example, a 7-byte chunk gets header length 8, then 7 payload bytes and one zero pad byte.
    /// Outside Center direction the payload is only counted, but the pad byte still passes through
    /// the codec.
    /// </summary>
    protected static uint TransferChunk(DicomElementCodec codec, Alignment2 direction, ChunkReader chunk)
    {
        uint result = 0u;
        uint pad = (uint)(chunk.Length % 2L);
        uint length = (uint)chunk.Length;
        uint total = length + pad;
        result += codec.TransferTagHeader32(direction, ref total);
        // The payload stream is rewound so that the transfer starts at the chunk's first byte.
        chunk.Payload.Position = 0L;
        if (direction == Alignment2.Center)
        {
            result += codec.TransferStream(direction, chunk.Payload, length, ByteOrder.a);
        }
        else
        {
            result += length;
        }

        if (pad > 0u)
        {
            byte[] padding = new byte[1];
            result += codec.TransferBytes(direction, ref padding, 1u, ByteOrder.a);
        }

        return result;
    }

    /// <summary>
    /// Writes every frame's pixel data through the codec and returns the byte count; with direction
    /// Right it only returns GetMaxFrameSize. Tasks produce the frames, but the main loop consumes
    /// them strictly in frame order, so the output stays ordered while decoding runs in parallel.
    /// </summary>
    protected virtual uint ReadPixelData(DicomElementCodec codec, Alignment2 direction, DicomDataSet dataSet)
    {
        uint frameLength = dataSet.NativeFrameLength;
        int frameCount = dataSet.FrameCount;
        int position = 0;
        PooledArray<byte> output = null;
        uint totalLength = this.GetMaxFrameSize(dataSet, codec.TransferSyntax);
        if (direction == Alignment2.Right)
        {
            return totalLength;
        }

        uint written = 0u;
        bool shouldBe422 = dataSet.ShouldBe422;
        LogWriter.LogDirection((Loggable)codec, Alignment2.Center, LogLevel.L_DEBUG, "Frame Length = " + frameLength);
        // True only for fragmented codecs when width, height, planes and bytes are all odd; in
        // that mode frames are written with a carried byte so that odd-length frames join across
        // byte boundaries.
        bool oddFrames = dataSet.Size.Width % 2 > 0 && dataSet.Size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.Bytes % 2 > 0
            ? codec.IsFragmented
            : false;
        byte carry = 0;
        bool padded = false;
        // At most ThreadCount frames decode at once, and only one when ArrayFactory.f flags the
        // original transfer syntax.
        int threads = Math.Min(frameCount, DicomGlobal.ThreadCount);
        if (ArrayFactory.f(dataSet.OriginalTS))
        {
            threads = 1;
        }

        // One unstarted task per frame. frameIndex is copied so that each closure keeps its own
        // zero-based index, and the frame numbers passed on are 1-based.
        Task<PixelSurface>[] tasks = new Task<PixelSurface>[frameCount];
        for (int index = 0; index < frameCount; index++)
        {
            int frameIndex = index;
            tasks[frameIndex] = new Task<PixelSurface>(() =>
            {
                if (direction != Alignment2.Center)
                {
                    return null;
                }

                // 4:2:2 output repacks the 8-bit frame with ConvertTo422 and disposes the source
                // surface.
                if (shouldBe422)
                {
                    PixelSurface source = this.GetByteFrame(frameIndex + 1, dataSet, null, true);
                    try
                    {
                        return ConvertTo422(frameLength, source, dataSet);
                    }
                    finally
                    {
                        if (source != null)
                        {
                            source.Dispose();
                        }
                    }
                }

                // Sample sizes that are whole bytes are decoded directly over the full area,
                // without caching.
                if ((dataSet.BitsAllocated & 7) == 0)
                {
                    PixelRequest request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, frameIndex + 1, dataSet.Planes);
                    return this.DecodeFrame(frameIndex + 1, dataSet, request, false);
                }

                // Sub-byte sizes are bit-packed into one shared buffer. position and output are
                // captured by reference, so all tasks fill the same array and only the last to
                // finish returns it.
                PixelSurface frameSurface = this.GetByteFrame(frameIndex + 1, dataSet, null, true);
                try
                {
                    return this.PackFrameBits(frameIndex + 1, totalLength, frameSurface, dataSet, ref position, ref output);
                }
                finally
                {
                    if (frameSurface != null)
                    {
                        frameSurface.Dispose();
                    }
                }
            });
        }

        // Only the first threads tasks start now; each later task starts as an earlier frame is
        // consumed.
        TaskScheduler scheduler = DicomGlobal.CreateTaskScheduler(threads);
        for (int index = 0; index < threads; index++)
        {
            tasks[index].Start(scheduler);
        }

        for (int frame = 0; frame < frameCount; frame++)
        {
            LogWriter.LogDirection((Loggable)codec, Alignment2.Center, LogLevel.L_DEBUG, string.Format("Starting to Transfer Frame {0}", frame + 1));
            tasks[frame].Wait();
            PixelSurface surface = tasks[frame].Result;
            try
            {
                Array pixels = surface.Pixels();
                // frameLength is refreshed from the actual surface, so the final padding check
                // uses the last frame's size.
                frameLength = (uint)surface.ComputeSize();
                // Keeps the window full; with 4 threads, consuming frame 0 starts frame 4.
                if (frame + threads < frameCount)
                {
                    tasks[frame + threads].Start(scheduler);
                }

                if (!oddFrames)
                {
                    written += codec.TransferArray(direction, ref pixels, frameLength, ByteOrder.a, this.GetElementSize(dataSet));
                }
                else if (frameLength % 2u == 0u)
                {
                    byte[] shifted = ArrayFactory.g((long)(frameLength + 1u));
                    shifted[0] = carry;
                    ArrayFactory.a(pixels, 0, shifted, 1, frameLength);
                    written += codec.TransferBytesAuto(direction, ref shifted, frameLength + 1u, ByteOrder.a, this.GetElementSize(dataSet));
                }
                else if ((frame + 1) % 2 != 1)
                {
                    byte[] joined = ArrayFactory.g((long)(frameLength + 1u));
                    joined[0] = carry;
                    ArrayFactory.a(pixels, 0, joined, 1, frameLength);
                    written += codec.TransferBytesAuto(direction, ref joined, frameLength + 1u, ByteOrder.a, this.GetElementSize(dataSet));
                }
                else
                {
                    byte[] trimmed = ArrayFactory.g((long)(frameLength - 1u));
                    ArrayFactory.a(pixels, 0, trimmed, 0, frameLength - 1u);
                    carry = (byte)pixels.GetValue((int)frameLength - 1);
                    written += codec.TransferBytesAuto(direction, ref trimmed, frameLength - 1u, ByteOrder.a, this.GetElementSize(dataSet));
                    if (frame == frameCount - 1)
                    {
                        byte[] tail = new byte[] { carry, 0 };
                        written += codec.TransferBytesAuto(direction, ref tail, 2u, ByteOrder.a, this.GetElementSize(dataSet));
                        padded = true;
                    }
                }

                // Disposing the consumed task and clearing its slot drops the reference to its
                // result before the next frame.
                tasks[frame].Dispose();
                tasks[frame] = null;
            }
            finally
            {
                if (surface != null)
                {
                    surface.Dispose();
                }
            }

            // Releases this frame's decompressor once it is written, using the zero-based loop
            // index.
            this.ReleaseDecompressor(dataSet, frame);
        }

        // When the last frame length and the frame count are both odd and no pad was written yet,
        // one zero byte keeps the total even. For example, 3 frames of 9 bytes give 9&3&1 = 1, so
        // a pad byte follows.
        if (!padded && ((long)frameLength & frameCount & 1L) > 0L)
        {
            byte padByte = 0;
            written += codec.TransferByte(direction, ref padByte, ByteOrder.a);
        }

        return written;
    }

    /// <summary>
    /// Builds a 4:2:2 buffer by taking bytes 0, 3, 1 and 2 from each 6-byte source group; length/4
    /// groups are written, so 12 output bytes read 18 source bytes.
    /// </summary>
    internal static PixelSurface ConvertTo422(uint length, PixelSurface surface, DicomDataSet dataSet)
    {
        byte[] source = surface.BytePixels();
        PooledArray<byte> output = new PooledArray<byte>(length);
        byte[] target = output.Items;
        int sourceIndex = 0;
        int targetIndex = 0;
        for (uint group = 0u; group < length / 4u; group++)
        {
            target[targetIndex++] = source[sourceIndex];
            target[targetIndex++] = source[sourceIndex + 3];
            target[targetIndex++] = source[sourceIndex + 1];
            target[targetIndex++] = source[sourceIndex + 2];
            sourceIndex += 6;
        }

        return new PixelSurface(output, dataSet);
    }

    /// <summary>
    /// Packs the low BitsAllocated bits of each byte pixel into a shared output array, starting at
    /// bit offset (frame-1)*width*height*bits. Writes happen under the instance lock because tasks
    /// for different frames OR into the same array. The counter is incremented atomically; each
    /// call returns an empty surface except the one that brings it to FrameCount, which returns the
    /// whole buffer.
    /// </summary>
    internal PixelSurface PackFrameBits(int frame, uint totalLength, PixelSurface surface, DicomDataSet dataSet, ref int completed, ref PooledArray<byte> output)
    {
        byte[] source = surface.BytePixels();
        byte[] packed;
        byte mask;
        int bits;
        int pixelCount;
        int bitOffset;
        lock (this)
        {
            if (output == null)
            {
                output = new PooledArray<byte>(totalLength);
            }

            packed = output.Items;
            // For example, 1 bit allocated gives mask 1, and 4 bits give 15.
            mask = (byte)((1 << dataSet.BitsAllocated) - 1);
            bits = dataSet.BitsAllocated;
            pixelCount = dataSet.Size.Width * dataSet.Size.Height;
            bitOffset = (frame - 1) * pixelCount * bits;
        }

        for (int index = 0; index < pixelCount; index++)
        {
            int byteIndex = (bitOffset + index) * bits / 8;
            int shift = bitOffset + index - byteIndex * 8;
            lock (this)
            {
                packed[byteIndex] |= (byte)((source[index] & mask) << shift);
            }
        }

        if (Interlocked.Increment(ref completed) != dataSet.FrameCount)
        {
            return new PixelSurface((Array)new byte[0], dataSet);
        }

        return new PixelSurface(output, dataSet);
    }

    /// <summary>
    /// Drops all cached frames; the next CacheFrame call rebuilds the level array.
    /// </summary>
    internal virtual void DetachDataSet(DicomDataSet dataSet)
    {
        lock (this)
        {
            this.frameCaches = null;
        }
    }

    /// <summary>
    /// Empties the given slot in every level's cache, so the next read of that frame cannot be
    /// served from cache.
    /// </summary>
    internal virtual void ApplyFrame(int frame, DicomDataSet dataSet)
    {
        lock (this)
        {
            if (this.frameCaches != null)
            {
                foreach (WeakSlotCache<PixelSurface> cache in this.frameCaches)
                {
                    if (cache != null)
                    {
                        cache.Store(frame, (PixelSurface)null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves and remembers the photometric interpretation. When ArrayFactory.s accepts the
    /// transfer syntax, a decompressor may report the decompressed value. If none is found, or the
    /// result is null or empty, the data set's effective interpretation is used.
    /// </summary>
    internal virtual string GetColorModel(DicomDataSet dataSet)
    {
        if (this.photometricInterpretation != null)
        {
            return this.photometricInterpretation;
        }

        if (ArrayFactory.s(this.GetTransferSyntax()))
        {
            IDecompressor decompressor = dataSet.GetDecompressor(this.GetTransferSyntax(), 1, false);
            if (decompressor != null)
            {
                this.photometricInterpretation = decompressor.DecompressedPhotmetricInterpretation(dataSet);
            }
        }

        if (string.IsNullOrEmpty(this.photometricInterpretation))
        {
            this.photometricInterpretation = dataSet.EffectivePhotometricInterpretation;
        }

        return this.photometricInterpretation;
    }

    /// <summary>
    /// Hook for subclasses; Dispose calls it after OpenStreams are closed.
    /// </summary>
    protected virtual void Dispose4(bool disposing)
    {
    }

    /// <summary>
    /// Stores the surface in the cache for its request level unless this is a
    /// DecompressingFrameReader, the cache mode lacks PixelData, or cache is false. Frames are
    /// stored at zero-based index frame-1 and the surface is marked OwnsBuffer. Exceptions inside
    /// the locked block are swallowed.
    /// </summary>
    internal virtual void CacheFrame(PixelSurface surface, int frame, int frameCount, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        if (this is DecompressingFrameReader)
        {
            return;
        }

        if (!dataSet.CacheMode.HasFlag(CacheTypes.PixelData))
        {
            return;
        }

        if (!cache)
        {
            return;
        }

        int level = surface.Request == null ? 0 : surface.Request.Level;
        try
        {
            lock (this)
            {
                // The level array grows to level+1 on demand, and each new level gets a cache with
                // frameCount slots.
                if (this.frameCaches == null || level >= this.frameCaches.Length)
                {
                    int start = 0;
                    int size = level + 1;
                    if (this.frameCaches == null)
                    {
                        start = 0;
                        this.frameCaches = new WeakSlotCache<PixelSurface>[size];
                    }
                    else
                    {
                        // Growing keeps the existing levels and fills only the new slots. For
                        // example, length 2 and level 4 resize to 5 and create caches at indexes 2
                        // to 4.
                        start = this.frameCaches.Length;
                        size = Math.Max(size, this.frameCaches.Length);
                        Array.Resize<WeakSlotCache<PixelSurface>>(ref this.frameCaches, size);
                    }

                    for (int index = start; index < size; index++)
                    {
                        this.frameCaches[index] = new WeakSlotCache<PixelSurface>(frameCount);
                    }
                }

                if (level < this.frameCaches.Length)
                {
                    this.frameCaches[level].Store(frame - 1, surface);
                    surface.OwnsBuffer = true;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A hit needs a stored surface at level and frame-1 whose request area contains the wanted
    /// area. The wanted area is clipped to the unit area and shrunk by 0.0001 on each side so that
    /// edges computed in floating point still match; a full-frame request against a cached full
    /// frame passes.
    /// </summary>
    internal virtual bool TryGetPixelFrame(int frame, out PixelSurface surface, PixelRequest request, DicomDataSet dataSet)
    {
        lock (this)
        {
            int level = request == null ? 0 : request.Level;
            if (this.frameCaches == null || this.frameCaches.Length <= level || this.frameCaches[level] == null || this.frameCaches[level].Fetch(frame - 1) == null)
            {
                surface = null;
                return false;
            }

            surface = this.frameCaches[level].Fetch(frame - 1);
            RectangleF area = request == null ? PixelRequest.UnitArea : request.Area;
            area.Intersect(PixelRequest.UnitArea);
            area.Inflate(new SizeF(-0.0001f, -0.0001f));
            RectangleF cachedArea = surface.Request.Area;
            if (!cachedArea.Contains(area))
            {
                surface = null;
            }

            return surface != null;
        }
    }

    /// <summary>
    /// Frame numbers are 1-based; 0 or any number above FrameCount throws DicomException.
    /// </summary>
    protected static void CheckFrameNumber(int frame, DicomDataSet dataSet)
    {
        if (frame < 1 || frame > dataSet.FrameCount)
        {
            throw new DicomException((DicomElementCodec)null, 82);
        }
    }

    /// <summary>
    /// Decodes every frame in parallel into an array of pixel arrays; each slot is written only by
    /// its own iteration, and DecodeFrame is asked to cache.
    /// </summary>
    internal virtual Array GetFrames(DicomDataSet dataSet)
    {
        int frameCount = dataSet.FrameCount;
        Array[] frames = new Array[frameCount];
        Parallel.For(0, frameCount, index =>
        {
            frames[index] = this.DecodeFrame(index + 1, dataSet, null, true).Pixels();
        });
        return frames;
    }

    /// <summary>
    /// Decodes each frame in turn over the full area with caching on and discards the arrays, so
    /// its only effect is what DecodeFrame stores or loads.
    /// </summary>
    internal virtual void DecodeAllFrames(DicomDataSet dataSet)
    {
        for (int frame = 1; frame <= dataSet.FrameCount; frame++)
        {
            PixelRequest request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, frame, dataSet.Planes);
            this.DecodeFrame(frame, dataSet, request, true).Pixels();
        }
    }

    /// <summary>
    /// Takes the same per-instance lock that CacheFrame and TryGetPixelFrame use before dropping
    /// the caches.
    /// </summary>
    protected static void ClearCache(PixelDataSource source)
    {
        lock (source)
        {
            source.frameCaches = null;
        }
    }

    /// <summary>
    /// Chooses a concrete source in priority order: a backing file stream, a nested element shorter
    /// than all native frames (unless FailOnBadIcons is set), high-bit-depth data of defined
    /// length, undefined-length encapsulated data, the global single-array settings, an odd
    /// fragmented layout, and finally a frame cache or a stream frame reader.
    /// </summary>
    internal static PixelDataSource Create(DicomElementCodec codec, uint length, DicomDataSet dataSet)
    {
        if (dataSet.FileStream != null)
        {
            if (ArrayFactory.s(dataSet.OriginalTS))
            {
                return new StreamFrameCodec(dataSet.FileStream, dataSet.OriginalTS);
            }

            return new StreamPixelReader(dataSet.FileStream);
        }

        // A length of exactly a third of FrameCount*NativeFrameLength, for one-sample data counted
        // as three planes, relabels the data set as MONOCHROME2. For example, 2 frames of 300
        // bytes with a length of 200.
        if (length == (uint)(dataSet.FrameCount * (long)dataSet.NativeFrameLength) / 3u
            && (dataSet.GetIntOrDefault(Keyword.SamplesPerPixel, 1) & 15) == 1
            && dataSet.Planes == 3)
        {
            dataSet.Add(Keyword.PhotometricInterpretation, (object)"MONOCHROME2");
        }

        if (length < (uint)(dataSet.FrameCount * (long)dataSet.NativeFrameLength)
            && codec.Depth > 0
            && DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
        {
            return new JpegFrameReader((string)DicomUIDs.TransferSyntaxes.JPEGBaseline);
        }

        // Swapped codecs and the all-ones length start as undefined length, but a nested codec
        // whose defined length covers all frames is read as native data.
        bool undefinedLength = codec.IsSwapped || length == uint.MaxValue;
        if (codec.Depth > 0 && length != uint.MaxValue && (long)length >= (long)dataSet.NativeFrameLength * dataSet.FrameCount)
        {
            undefinedLength = false;
        }

        if (dataSet.IsHighBitDepth() && !undefinedLength)
        {
            return new MultiFramePixelData();
        }

        if (undefinedLength)
        {
            // Non-seekable streams, or a set fragment-validation flag, use EncapsulatedPixelCodec;
            // otherwise FragmentReader is used.
            if (!codec.IsSeekableStream() || DicomGlobal.ValidateFragmentsSet)
            {
                return new EncapsulatedPixelCodec(codec.TransferSyntax);
            }

            return new FragmentReader(codec.TransferSyntax);
        }

        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0 || DicomGlobal.UsePixelCache)
        {
            return new SingleArrayPixelData();
        }

        // Odd width, height and planes, with BitsAllocated not a multiple of 16 under a fragmented
        // codec, fall back to one contiguous array.
        Size size = dataSet.Size;
        if (size.Width % 2 > 0 && size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.BitsAllocated % 16 != 0 && codec.IsFragmented)
        {
            return new SingleArrayPixelData();
        }

        if (!codec.IsSeekableStream() || codec.IsFragmented)
        {
            return new FrameCache();
        }

        return new StreamFrameReader();
    }

    /// <summary>
    /// Builds a writable source from a supplied value, using a frame cache unless the
    /// UseSinglePixelDataArray setting is positive; validate is not consulted.
    /// </summary>
    internal static PixelDataSource CreateFromValue(object value, string transferSyntax, DicomDataSet dataSet, bool validate)
    {
        PixelFrameWriter writer;
        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) <= 0)
        {
            writer = new FrameCache();
        }
        else
        {
            writer = new SingleArrayPixelData();
        }

        writer.WritePixelData(value, transferSyntax, dataSet, false);
        return writer;
    }

    internal virtual void ReleaseResources()
    {
    }

    /// <summary>
    /// Uses a DicomPixelCodec when ArrayFactory.s accepts the target syntax; otherwise wraps source
    /// in a ForwardingFrameReader that receives only the source syntax.
    /// </summary>
    internal static PixelDataSource CreateConverter(PixelDataSource source, DicomDataSet dataSet, string sourceSyntax, string targetSyntax)
    {
        if (ArrayFactory.s(targetSyntax))
        {
            return new DicomPixelCodec(source, dataSet, sourceSyntax, targetSyntax);
        }

        return new ForwardingFrameReader(source, dataSet, sourceSyntax);
    }
}
