/*
 * Wraps another pixel source so its frames can be re-encoded into a target transfer syntax and
 * emitted as encapsulated fragments. GetDataLength drives a write: the codec's basic-offset-table
 * handling decides whether offsets are gathered in an earlier compression pass, reserved and
 * patched afterwards by seeking, or written before the frames. It then calls CompressFrames.
 * CompressFrames runs FrameWorker tasks on a concurrency-limited scheduler, and each worker calls
 * EncodeFrame unless its frame slot already holds a reader. EncodeFrame decodes, optionally masks
 * or interleaves, compresses to a memory stream and caches the result under cacheLock, since
 * workers run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using WelroVo;

internal class DicomPixelCodec : EncapsulatedFrameSource, PixelDataSource.IRenderOptionsProvider
{
  /// <summary>
  /// Together with CurrentFrame this caches the last encoded frame; both are written under
  /// cacheLock, so a repeat request for the same zero-based frame returns the same stream.
  /// </summary>
  internal System.IO.Stream CachedStream;
  private readonly object cacheLock = new object();

  public PixelDataSource.RenderOptions Options()
  {
    return this.Context;
  }

  internal PixelDataSource.RenderOptions Context = new PixelDataSource.RenderOptions();
  /// <summary>
  /// -1 marks the cache as empty.
  /// </summary>
  internal int CurrentFrame = -1;

  internal DicomPixelCodec(PixelDataSource source, WelroVo.DicomDataSet dataSet, string transferSyntaxName, string syntax)
    : base(AeTitle.b(syntax))
  {
    this.Context.Source = source;
    this.Context.DataSet = dataSet;
    this.TransferSyntaxName = transferSyntaxName;
    // Used as a bit mask by ApplyMask; uint.MaxValue makes EncodeFrame skip masking.
    this.Context.FrameLimit = ArrayFactory.b(syntax);
  }

  internal override PixelDataSource Clone3(bool deep)
  {
    // Cloning is not supported and always throws.
    throw new WelroVo.DicomException(109);
  }

  /// <summary>
  /// Returns a masked copy, leaving the caller's array unchanged; with FrameLimit 0x0FFF a ushort
  /// 0xF123 becomes 0x0123, and byte arrays see only the mask's low 8 bits. Other element types
  /// come back uncopied and unmasked.
  /// </summary>
  internal Array ApplyMask(Array pixels)
  {
    if (pixels is byte[])
    {
      byte[] bytes = pixels.Clone() as byte[];
      for (int index = 0; index < bytes.Length; ++index)
        bytes[index] &= (byte) this.Context.FrameLimit;
      return bytes;
    }
    if (pixels is ushort[])
    {
      ushort[] words = pixels.Clone() as ushort[];
      for (int index = 0; index < words.Length; ++index)
        words[index] &= (ushort) this.Context.FrameLimit;
      return words;
    }
    if (pixels is uint[])
    {
      uint[] values = pixels.Clone() as uint[];
      for (int index = 0; index < values.Length; ++index)
        values[index] &= this.Context.FrameLimit;
      return values;
    }
    return pixels;
  }

  internal override CVRType GetValueRepresentation()
  {
    return CVRType.OB;
  }

  internal override int GetFragmentIndex(int frame)
  {
    // Frames are numbered from 1 and fragments from 0, so frame 1 maps to fragment 0.
    return frame - 1;
  }

  internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, WelroVo.DicomDataSet dataSet, uint length)
  {
    uint result = 0;
    ChunkReader[] frames = new ChunkReader[dataSet.FrameCount];
    uint[] basicOffsetTable = null;
    uint tableLength = 0;
    uint tablePosition = 0;
    long endPosition = 0;
    WelroVo.Enums.BasicOffsetTableHandling basicOffsetTableHandling = codec.GetBasicOffsetTableHandling();
    if (basicOffsetTableHandling != default(WelroVo.Enums.BasicOffsetTableHandling))
    {
      // Four bytes per frame: 10 frames give a 40-byte, 10-entry table. With default handling the
      // table stays null and its length 0.
      tableLength = (uint) (dataSet.FrameCount * 4);
      basicOffsetTable = new uint[(int) (tableLength / 4U)];
    }
    // These modes compress every frame once without writing, only to fill the offset table before
    // it is emitted.
    if (basicOffsetTableHandling == WelroVo.Enums.BasicOffsetTableHandling.CompressAndCache || basicOffsetTableHandling == WelroVo.Enums.BasicOffsetTableHandling.CompressTwice)
      this.CompressFrames(codec, dataSet, frames, basicOffsetTable, false);
    if (basicOffsetTableHandling == WelroVo.Enums.BasicOffsetTableHandling.Seek)
    {
      // Seek reserves (FrameCount + 2) * 4 bytes after the current position (20 bytes for 3
      // frames), so the table can be patched once the real offsets are known.
      if (alignment != Alignment2.Right)
      {
        StoreWriterBase writer = codec as StoreWriterBase;
        tablePosition = (uint) writer.GetDataLength(alignment);
        writer.HandleStage(tablePosition + (dataSet.FrameCount + 2) * 4, alignment);
      }
    }
    else
      result += EncapsulatedFrameSource.ReadBasicOffsets(codec, alignment, basicOffsetTable, tableLength);
    // With Center the compressed fragments are also written; otherwise they are only measured.
    if (codec.Depth > 0 || alignment == Alignment2.Center)
      result += (uint) this.CompressFrames(codec, dataSet, frames, basicOffsetTable, alignment == Alignment2.Center);
    // Returns to the reserved position, writes the now-filled offsets, then moves back to the end
    // of the frames.
    if (basicOffsetTableHandling == WelroVo.Enums.BasicOffsetTableHandling.Seek)
    {
      endPosition = (uint) codec.GetDataLength(alignment);
      (codec as StoreWriterBase).HandleStage(tablePosition, alignment);
      result += EncapsulatedFrameSource.ReadBasicOffsets(codec, alignment, basicOffsetTable, tableLength);
      (codec as StoreWriterBase).HandleStage(endPosition, alignment);
    }
    result += codec.TransferUInt16Default(alignment, (ushort) 57565);
    return result;
  }

  private long CompressFrames(DicomElementCodec codec, WelroVo.DicomDataSet dataSet, ChunkReader[] frames, uint[] offsets, bool write)
  {
    DicomPixelCodec.CompressionJob job = new DicomPixelCodec.CompressionJob();
    job.Owner = this;
    job.Frames = frames;
    job.Source = codec;
    job.DataSet = dataSet;
    string targetSyntax = job.Source.Tracker.TargetSyntax;
    // When this test holds, a single task handles only frame slot 0.
    int taskCount = ArrayFactory.f(targetSyntax) ? 1 : job.DataSet.FrameCount;
    job.Parameter = job.Source.Tracker.Compressor?.Quality(targetSyntax, job.Source.Properties, job.DataSet);
    // The default of 4096 MB gives 4096 * 1048576 = 4,294,967,296 bytes.
    long limit = WelroVo.DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
    int concurrency = ArrayFactory.f(this.GetTransferSyntax()) ? 1 : Math.Min(taskCount, WelroVo.DicomGlobal.ThreadCount);
    // Every task is created here, but only the first `concurrency` start now; each one awaited in
    // frame order starts the next unstarted task. With 5 frames and concurrency 2, tasks 0 and 1
    // start, waiting on 0 starts 2, and waiting on 1 starts 3.
    Task<Action>[] taskArray = new Task<Action>[taskCount];
    for (int index = 0; index < taskCount; ++index)
    {
      DicomPixelCodec.FrameWorker worker = new DicomPixelCodec.FrameWorker();
      worker.Job = job;
      worker.Index = index;
      taskArray[worker.Index] = new Task<Action>(new Func<Action>(worker.CompressFrame), TaskCreationOptions.PreferFairness);
    }
    TaskScheduler taskScheduler = WelroVo.DicomGlobal.CreateTaskScheduler(concurrency);
    for (int index = 0; index < concurrency; ++index)
      taskArray[index].Start(taskScheduler);
    long total = 0;
    for (int index = 0; index < taskCount; ++index)
    {
      taskArray[index].Wait();
      if (index + concurrency < taskCount)
        taskArray[index + concurrency].Start(taskScheduler);
      if (write)
        PixelDataSource.b(job.Source, Alignment2.Center, job.Frames[index]);
      if (job.Source.GetBasicOffsetTableHandling() != default(WelroVo.Enums.BasicOffsetTableHandling))
      {
        // Each offset is the running total before its frame, and each fragment adds its length
        // plus 8 bytes: lengths 100 and 200 give offsets 0 and 108 and a total of 316.
        offsets[index] = (uint) total;
        total += job.Frames[index].Length + 8L;
        if (total >= limit)
          throw new WelroVo.DicomException(561, limit);
      }
      // Readers are kept only in a non-writing CompressAndCache pass, so the later writing pass
      // reuses them instead of encoding again.
      if (write || job.Source.GetBasicOffsetTableHandling() != WelroVo.Enums.BasicOffsetTableHandling.CompressAndCache)
        job.Frames[index] = null;
      // The action releases the decoded surface and must run only after the frame has been
      // consumed.
      Action action = taskArray[index].Result;
      if (action != null)
        action();
      taskArray[index].Dispose();
      taskArray[index] = null;
      this.DebugFrame(job.DataSet, index);
    }
    return total;
  }

  internal virtual Stream EncodeFrame(
    CodecSelector selector,
    int frame,
    object parameter,
    WelroVo.DicomDataSet dataSet,
    bool keepFrame,
    out Action release)
  {
    release = null;
    lock (this.cacheLock)
    {
      if (this.CachedStream != null && frame == this.CurrentFrame)
        return this.CachedStream;
    }
    // Pass-through case: the source's own fragment for frame + 1 is returned, bypassing the cache
    // and leaving release null.
    if (selector.SourceSyntax == selector.TargetSyntax && this.Context.Source is EncapsulatedFrameSource && !selector.NeedsRecompression)
      return (this.Context.Source as EncapsulatedFrameSource).OpenFrameStream(frame + 1, this.Context.DataSet);
    WelroVo.DicomDataSet sourceDataSet;
    if (ArrayFactory.e(selector.TargetSyntax) || ArrayFactory.d(selector.TargetSyntax))
      sourceDataSet = this.Context.DataSet;
    else
      sourceDataSet = dataSet;
    Array pixels;
    // Converts planar samples (all of plane 0, then plane 1, then plane 2) to interleaved triples.
    // For a 2x2 image, num1 is 4 and y[0..2] take element 0 of each plane. This branch sets no
    // release action.
    if (dataSet.Planes > 1 && dataSet.PlanarConfig == 1 && selector.Compressor.NeedsPlanarConfigTransform)
    {
      byte[] numArray = this.d(frame + 1, sourceDataSet, (WelroVo.Internal.PixelRequest) null, true).BytePixels();
      int num1 = dataSet.Size.Width * dataSet.Size.Height;
      byte[] y = ArrayFactory.g((long) (num1 * 3));
      for (int index = 0; index < num1; ++index)
      {
        y[index * 3] = numArray[index];
        y[index * 3 + 1] = numArray[num1 + index];
        y[index * 3 + 2] = numArray[num1 * 2 + index];
      }
      pixels = y;
    }
    else
    {
      // The holder keeps the decoded surface alive until the caller invokes release.
      DicomPixelCodec.FrameHolder holder = new DicomPixelCodec.FrameHolder();
      holder.Frame = this.d(frame + 1, sourceDataSet, (WelroVo.Internal.PixelRequest) null, keepFrame);
      pixels = holder.Frame.Pixels();
      release = new Action(holder.Release);
    }
    if (this.Context.FrameLimit != uint.MaxValue)
      pixels = this.ApplyMask(pixels);
    MemoryStream memoryStream = new MemoryStream();
    using (WelroVo.DicomImage image = new WelroVo.DicomImage(sourceDataSet))
    {
      WriteBehaviours writeBehaviours = selector.sourceFile?.GetWriteBehaviours() ?? new WriteBehaviours();
      WelroVo.DicomCodecs.CompressionArguments compressionArguments = new WelroVo.DicomCodecs.CompressionArguments(image, pixels, memoryStream, selector.TargetSyntax, parameter, writeBehaviours);
      selector.Compressor.Compress(compressionArguments);
    }
    // Pads the fragment to an even length: 101 bytes become 102. The stream is returned positioned
    // at its end.
    memoryStream.Seek(0L, SeekOrigin.End);
    if ((memoryStream.Position & 1L) > 0L)
      memoryStream.WriteByte((byte) 0);
    lock (this.cacheLock)
    {
      this.CachedStream = memoryStream;
      this.CurrentFrame = frame;
    }
    return memoryStream;
  }

  internal override uint GetFragmentCount(WelroVo.DicomDataSet dataSet)
  {
    // One fragment when samples take 8 bits or fewer, otherwise two.
    if (this.Context.DataSet.BitsAllocated <= 8)
      return 1;
    return 2;
  }

  internal override void ApplyFrame(int frame, WelroVo.DicomDataSet dataSet)
  {
    this.Context.Source.ApplyFrame(frame, dataSet);
  }

  /// <summary>
  /// Calls to this method are removed unless DEBUGCODECS is defined.
  /// </summary>
  [Conditional("DEBUGCODECS")]
  private void DebugFrame(WelroVo.DicomDataSet dataSet, int frame)
  {
  }

  internal override uint GetMaxFrameSize(WelroVo.DicomDataSet dataSet, string syntax)
  {
    return uint.MaxValue;
  }

  internal override string GetColorModel(WelroVo.DicomDataSet dataSet)
  {
    return this.Context.GetInterpretation(dataSet);
  }

  internal override PixelSurface DecodeFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request, bool keepFrame)
  {
    // With UseDrawName the frame is produced through the render options instead of the wrapped
    // source.
    if (this.Context.UseDrawName)
      return this.b(frame, dataSet, request, this.Context);
    return this.Context.Source.DecodeFrame(frame, this.Context.DataSet, request, keepFrame);
  }

  /// <summary>
  /// Shared by every worker of one CompressFrames call; each worker writes only its own slot of
  /// Frames.
  /// </summary>
  private sealed class CompressionJob
  {
    public ChunkReader[] Frames;
    public DicomElementCodec Source;
    public object Parameter;
    public WelroVo.DicomDataSet DataSet;
    public DicomPixelCodec Owner;
  }

  private sealed class FrameWorker
  {
    public int Index;
    public DicomPixelCodec.CompressionJob Job;

    /// <summary>
    /// When the slot is already filled from a caching pass, that reader is reused and no release
    /// action is returned.
    /// </summary>
    internal Action CompressFrame()
    {
      Action action = (Action) null;
      ChunkReader reader;
      if (this.Job.Frames[this.Index] == null)
      {
        Stream stream = this.Job.Owner.EncodeFrame(this.Job.Source.Tracker, this.Index, this.Job.Parameter, this.Job.DataSet, false, out action);
        reader = new ChunkReader(stream, 0L, stream.Length);
      }
      else
        reader = this.Job.Frames[this.Index];
      this.Job.Frames[this.Index] = reader;
      return action;
    }
  }

  private sealed class FrameHolder
  {
    public PixelSurface Frame;

    internal void Release()
    {
      this.Frame.Dispose();
    }
  }
}
