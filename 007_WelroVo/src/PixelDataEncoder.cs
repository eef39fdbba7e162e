/*
 * Transcodes pixel data frame by frame into fragment-based encapsulated data for a target transfer
 * syntax, compressing each frame with the compressor held by a transcode state. CopyFrameBytes
 * drives a write: depending on the codec's basic offset table handling, it may encode every frame
 * once in advance, then writes the offset table either before the fragments or, by seeking back,
 * after them. EncodeFrames runs one task per frame on a limited scheduler and records each frame's
 * offset. CreateFrameStream produces one compressed frame and keeps the latest result in a
 * single-entry cache guarded by cacheLock. Raw frame reads go to the wrapped reader.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DicomCodecs;

internal class PixelDataEncoder : FragmentCodec, PixelDataReader.IPixelOptionsProvider
{
    /// <summary>
    /// Shared by every frame task of one EncodeFrames call; tasks fill the Frames slots, and
    /// Quality2 is computed once for all of them.
    /// </summary>
    private sealed class EncodeState
    {
        public StreamView[] Frames;

        public PixelDataEncoder Owner;

        public DicomDataCodec Source;

        public object Quality2;

        public DicomDataSet DataSet;
    }

    private sealed class FrameEncodeTask
    {
        public int FrameIndex;

        public EncodeState State;

        /// <summary>
        /// Compresses the frame only when its slot is empty, so a slot kept from an earlier
        /// cache-mode pass is reused. Returns the release action from CreateFrameStream, which the
        /// caller runs after consuming the frame.
        /// </summary>
        internal Action EncodeFrame()
        {
            Action release = null;
            StreamView[] frames = this.State.Frames;
            StreamView frame = frames != null ? frames[this.FrameIndex] : null;
            if (frame == null)
            {
                Stream stream = this.State.Owner.CreateFrameStream(this.State.Source.Tracker, this.FrameIndex, this.State.Quality2, this.State.DataSet, false, out release);
                // The view spans the whole stream, measured after CreateFrameStream has padded it
                // to an even length.
                frame = new StreamView(stream, 0L, stream.Length);
                this.State.Frames[this.FrameIndex] = frame;
            }
            return release;
        }
    }

    /// <summary>
    /// Holds the decoded frame so that disposing it can wait until the compressed output has been
    /// consumed.
    /// </summary>
    private sealed class FrameReleaser
    {
        public PixelFrame Frame;

        internal void Release()
        {
            this.Frame.Dispose();
        }
    }

    /// <summary>
    /// Most recently produced encoded stream; together with CachedFrame it forms a one-entry cache,
    /// read and written only under cacheLock.
    /// </summary>
    internal Stream OutputStream;

    private readonly object cacheLock = new object();

    public PixelDataReader.PixelOptions GetOptions()
    {
        return this.Options;
    }

    internal PixelDataReader.PixelOptions Options = new PixelDataReader.PixelOptions();

    /// <summary>
    /// -1 matches no frame, because cached indices are zero-based.
    /// </summary>
    internal int CachedFrame = -1;

    internal PixelDataEncoder(PixelDataReader reader, DicomDataSet dataSet, string transferSyntax, string targetSyntax) : base(DicomUid.b(targetSyntax))
    {
        this.Options.Reader = reader;
        this.Options.DataSet = dataSet;
        this.transferSyntaxUid = transferSyntax;
        // Any value other than uint.MaxValue makes CreateFrameStream mask every sample with it.
        this.Options.FrameLimit = DicomUtilities.GetJpegMaximumValue(targetSyntax);
    }

    internal override PixelDataReader Reopen(bool writable)
    {
        throw new DicomException(109);
    }

    /// <summary>
    /// Masks samples on a clone, so the caller's array is left unchanged. For example, a FrameLimit
    /// of 0x0FFF turns the ushort 0xF123 into 0x0123; for bytes, only the limit's low 8 bits are
    /// used. Arrays of any other element type are returned as the same instance.
    /// </summary>
    internal Array ApplyMask(Array pixels)
    {
        if (pixels is byte[])
        {
            byte[] bytes = pixels.Clone() as byte[];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] &= (byte)this.Options.FrameLimit;
            }
            return bytes;
        }
        if (pixels is ushort[])
        {
            ushort[] words = pixels.Clone() as ushort[];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] &= (ushort)this.Options.FrameLimit;
            }
            return words;
        }
        if (pixels is uint[])
        {
            uint[] values = pixels.Clone() as uint[];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] &= this.Options.FrameLimit;
            }
            return values;
        }
        return pixels;
    }

    internal override CVRType GetVrType()
    {
        return CVRType.OB;
    }

    /// <summary>
    /// Converts a 1-based frame number to a 0-based index.
    /// </summary>
    internal override int GetGroupIndex(int frame)
    {
        return frame - 1;
    }

    /// <summary>
    /// Returns the sum of bytes counted for the offset table, the frame fragments and the final
    /// ReadUInt16Default call. The offset handling decides whether frames are encoded once or twice
    /// and where the table goes.
    /// </summary>
    internal override uint CopyFrameBytes(DicomDataCodec codec, Priority2 mode, DicomDataSet dataSet, uint length)
    {
        uint total = 0u;
        StreamView[] frames = new StreamView[dataSet.FrameCount];
        uint[] offsets = null;
        uint tableLength = 0u;
        uint tablePosition = 0u;
        long resumePosition = 0L;
        BasicOffsetTableHandling handling = codec.GetBasicOffsetTableHandling();
        if (handling != BasicOffsetTableHandling.NoAction)
        {
            // One 4-byte entry per frame; for example, 10 frames give a 40-byte table with 10
            // entries.
            tableLength = (uint)(dataSet.FrameCount * 4);
            offsets = new uint[tableLength / 4u];
        }
        if (handling == BasicOffsetTableHandling.CompressAndCache || handling == BasicOffsetTableHandling.CompressTwice)
        {
            // A counting pass with writeDirect false fills offsets so the table can be written
            // before the fragments. In CompressAndCache mode the encoded frames stay in their
            // slots for the second pass.
            this.EncodeFrames(codec, dataSet, frames, offsets, false);
        }
        if (handling == BasicOffsetTableHandling.Seek)
        {
            // Records the table position, then skips past the space reserved for it: with 10
            // frames, (10 + 2) * 4 = 48 bytes.
            if (mode != Priority2.High)
            {
                Part10StreamReader reader = codec as Part10StreamReader;
                tablePosition = (uint)reader.GetValueLength(mode);
                reader.ReadFrom(tablePosition + (dataSet.FrameCount + 2) * 4, mode);
            }
        }
        else
        {
            total += FragmentCodec.SumTableLengths(codec, mode, offsets, tableLength);
        }
        // The pass that actually writes fragments uses writeDirect only in Low mode.
        if (codec.GetReadLimit() > 0 || mode == Priority2.Low)
        {
            total += (uint)this.EncodeFrames(codec, dataSet, frames, offsets, mode == Priority2.Low);
        }
        // The offsets are known only after the fragments are written, so this seeks back to the
        // table, writes it, and returns to the saved position.
        if (handling == BasicOffsetTableHandling.Seek)
        {
            resumePosition = (uint)codec.GetValueLength(mode);
            (codec as Part10StreamReader).ReadFrom(tablePosition, mode);
            total += FragmentCodec.SumTableLengths(codec, mode, offsets, tableLength);
            (codec as Part10StreamReader).ReadFrom(resumePosition, mode);
        }
        total += codec.ReadUInt16Default(mode, 57565);
        return total;
    }

    private long EncodeFrames(DicomDataCodec codec, DicomDataSet dataSet, StreamView[] frames, uint[] offsets, bool writeDirect)
    {
        EncodeState state = new EncodeState();
        state.Frames = frames;
        state.Owner = this;
        state.Source = codec;
        state.DataSet = dataSet;
        string sourceSyntax = state.Source.Tracker.SourceTransferSyntax;
        // A special source syntax is encoded as a single item.
        int count = DicomUtilities.IsSpecialTransferSyntax(sourceSyntax) ? 1 : state.DataSet.FrameCount;
        state.Quality2 = state.Source.Tracker.Compressor?.Quality(sourceSyntax, state.Source.Attributes, state.DataSet);
        // The default of 4096 MB is 4,294,967,296 bytes, one more than the largest value a uint
        // offset entry can hold.
        long limit = DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
        // For example, 10 frames with 4 threads gives 4 concurrent tasks; a special target syntax
        // forces 1.
        int concurrency = DicomUtilities.IsSpecialTransferSyntax(this.GetTransferSyntaxUid()) ? 1 : Math.Min(count, DicomGlobal.ThreadCount);
        Task<Action>[] tasks = new Task<Action>[count];
        for (int i = 0; i < count; i++)
        {
            FrameEncodeTask task = new FrameEncodeTask();
            task.State = state;
            task.FrameIndex = i;
            tasks[task.FrameIndex] = new Task<Action>(new Func<Action>(task.EncodeFrame), TaskCreationOptions.PreferFairness);
        }
        TaskScheduler scheduler = DicomGlobal.CreateScheduler(concurrency);
        // Only the first batch is started here; each later task starts when an earlier one is
        // consumed.
        for (int i = 0; i < concurrency; i++)
        {
            tasks[i].Start(scheduler);
        }
        long total = 0L;
        // Results are consumed in frame order. Waiting on task i and then starting task i +
        // concurrency keeps at most concurrency tasks in flight; with 4, finishing frame 0 starts
        // frame 4.
        for (int i = 0; i < count; i++)
        {
            tasks[i].Wait();
            if (i + concurrency < count)
            {
                tasks[i + concurrency].Start(scheduler);
            }
            if (writeDirect)
            {
                PixelDataReader.CopyRange(state.Source, Priority2.Low, state.Frames[i]);
            }
            if (state.Source.GetBasicOffsetTableHandling() != BasicOffsetTableHandling.NoAction)
            {
                // Each offset is the running total of earlier frames, each counted as its length
                // plus 8. Frames of 100 and 200 bytes get offsets 0 and 108, leaving a total of
                // 316.
                offsets[i] = (uint)total;
                total += state.Frames[i].Length + 8L;
                if (total >= limit)
                {
                    throw new DicomException(561, limit);
                }
            }
            // Encoded frames are kept only for the cache-based table mode on its first pass. A
            // later pass then finds the slot filled and writes it without compressing the frame
            // again.
            if (writeDirect || state.Source.GetBasicOffsetTableHandling() != BasicOffsetTableHandling.CompressAndCache)
            {
                state.Frames[i].BaseStream.Close();
                state.Frames[i] = null;
            }
            // The decoded source frame is released only after its compressed stream has been
            // handled.
            Action release = tasks[i].Result;
            if (release != null)
            {
                release();
            }
            tasks[i].Dispose();
            tasks[i] = null;
            this.ReleaseDecompressor(state.DataSet, i);
        }
        return total;
    }

    /// <summary>
    /// Takes a 1-based frame number; forcing RequiresTranscode rules out the pass-through branch in
    /// CreateFrameStream.
    /// </summary>
    internal Stream OpenFrameStream(int frame, DicomDataSet dataSet, string transferSyntax)
    {
        TranscodeState state = new TranscodeState
        {
            RequiresTranscode = true
        };
        state.ConfigureFromSyntax(this, transferSyntax);
        Action release;
        return this.CreateFrameStream(state, frame - 1, null, dataSet, false, out release);
    }

    /// <summary>
    /// Returns the cached stream on a hit. Otherwise it either passes through the reader's
    /// fragments or decodes, masks and compresses the frame, pads the result, and caches it.
    /// </summary>
    internal virtual Stream CreateFrameStream(TranscodeState state, int frameIndex, object quality, DicomDataSet dataSet, bool flag, out Action release)
    {
        Array pixels = null;
        release = null;
        Stream cached = null;
        lock (this.cacheLock)
        {
            // A hit needs the same index and a stream that is still readable.
            if (this.OutputStream != null && frameIndex == this.CachedFrame && this.OutputStream.CanRead)
            {
                cached = this.OutputStream;
            }
        }
        if (cached != null)
        {
            return cached;
        }
        // Syntaxes match and no transcode was requested, so the reader's existing fragment is
        // returned without recompression.
        if (state.TargetTransferSyntax == state.SourceTransferSyntax && this.Options.Reader is FragmentCodec && !state.RequiresTranscode)
        {
            return (this.Options.Reader as FragmentCodec).OpenFrameStream(frameIndex + 1, this.Options.DataSet);
        }
        DicomDataSet source;
        // MPEG sources take their frames from the options dataset instead of the dataSet argument.
        if (DicomUtilities.IsMpeg2Syntax(state.SourceTransferSyntax) || DicomUtilities.IsMpeg4Syntax(state.SourceTransferSyntax))
        {
            source = this.Options.DataSet;
        }
        else
        {
            source = dataSet;
        }
        // Converts planar data to interleaved order. With 4 pixels, RRRRGGGGBBBB becomes
        // RGBRGBRGBRGB. This path leaves release null.
        if (dataSet.Planes > 1 && dataSet.PlanarConfig == 1 && state.Compressor.NeedsPlanarConfigTransform)
        {
            byte[] planar = this.ReadSignedFrame(frameIndex + 1, source, null, true).x();
            int pixelCount = dataSet.Size.Width * dataSet.Size.Height;
            byte[] interleaved = DicomUtilities.CreateByteArray((long)(pixelCount * 3));
            for (int i = 0; i < pixelCount; i++)
            {
                interleaved[i * 3] = planar[i];
                interleaved[i * 3 + 1] = planar[pixelCount + i];
                interleaved[i * 3 + 2] = planar[pixelCount * 2 + i];
            }
            pixels = interleaved;
        }
        else
        {
            // The decoded frame stays alive until the returned release action disposes it.
            FrameReleaser releaser = new FrameReleaser();
            releaser.Frame = this.DispatchFrame(frameIndex + 1, source, null, flag);
            pixels = releaser.Frame.v();
            release = new Action(releaser.Release);
        }
        if (this.Options.FrameLimit != uint.MaxValue)
        {
            pixels = this.ApplyMask(pixels);
        }
        Stream stream = null;
        if (state.StreamFactory == null)
        {
            stream = new MemoryStream();
        }
        else
        {
            stream = state.StreamFactory(frameIndex + 1);
        }
        using (DicomImage image = new DicomImage(source))
        {
            WriteBehaviours writeBehaviours = state.SourceFile == null ? new WriteBehaviours() : state.SourceFile.GetWriteBehaviours();
            CompressionArguments arguments = new CompressionArguments(image, pixels, stream, state.SourceTransferSyntax, quality, writeBehaviours);
            state.Compressor.Compress(arguments);
        }
        // Appends a zero byte when the length is odd, so 1001 bytes become 1002.
        if (stream.CanSeek)
        {
            stream.Seek(0L, SeekOrigin.End);
            if ((stream.Position & 1L) > 0L)
            {
                stream.WriteByte(0);
            }
        }
        // The stream is published as the cache only after compression and padding are complete.
        lock (this.cacheLock)
        {
            this.OutputStream = stream;
            this.CachedFrame = frameIndex;
        }
        return stream;
    }

    /// <summary>
    /// Returns 1 when the options dataset allocates 8 or fewer bits, otherwise 2; the dataSet
    /// argument is not consulted.
    /// </summary>
    internal override uint GetFrameLength(DicomDataSet dataSet)
    {
        if (this.Options.DataSet.BitsAllocated <= 8)
        {
            return 1u;
        }
        return 2u;
    }

    internal override void DisposeCachedFrame(int frame, DicomDataSet dataSet)
    {
        this.Options.Reader.DisposeCachedFrame(frame, dataSet);
    }

    internal override uint GetEncodedLength(DicomDataSet dataSet, string transferSyntax)
    {
        // Always uint.MaxValue, so the encoded length is never given in advance.
        return uint.MaxValue;
    }

    internal override string GetPhotometricInterpretation(DicomDataSet dataSet)
    {
        return this.Options.Describe(dataSet);
    }

    /// <summary>
    /// Draw mode converts the frame; otherwise the call goes to the wrapped reader with the options
    /// dataset in place of the dataSet argument.
    /// </summary>
    internal override PixelFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool flag)
    {
        if (this.Options.UseDrawMode)
        {
            return this.ConvertFrame(frame, dataSet, request, this.Options);
        }
        return this.Options.Reader.ReadFrame(frame, this.Options.DataSet, request, flag);
    }
}
