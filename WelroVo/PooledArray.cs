/*
 * Provides small resource helpers for Direct2D drawing and DICOM image data. RefCounted keeps a
 * disposable value with a manual count and disposes it when releases bring the count to zero, and
 * SharedHandle wraps one counter so several handles can share the value. PenResource turns a GDI+
 * pen into a Direct2D brush and stroke style, ImageParameters fills a parameter block from the
 * image size and bit depth, and ReadLockScope holds a dataset reader lock until it is disposed.
 * PooledArray hands out arrays, reusing disposed buffers that are still alive through a static
 * list of weak references.
 */
using System;
using System.Linq;

internal class SharedHandle<T> : IDisposable where T : class, IDisposable
{
  protected RefCounted<T> reference;

  public SharedHandle(T value)
  {
    // A new counter starts at 1, so this handle holds the only reference.
    reference = new RefCounted<T>(value);
  }

  public SharedHandle(RefCounted<T> counted)
  {
    // The borrowed counter is raised first, so this handle's own Dispose later balances it and
    // does not dispose the value while the other holder still uses it.
    counted.AddRef();
    reference = counted;
  }

  /// <summary>
  /// Clearing reference makes a second Dispose do nothing, so one handle never releases the shared
  /// count twice.
  /// </summary>
  public void Dispose() { reference?.Release(); reference = null; }

  public void CopyFrom(SharedHandle<T> other)
  {
    // AddRef comes before Release, so copying a handle onto one that shares its counter never drops
    // it to zero and disposes the value first. other must not be null, because its reference is
    // read after the null-conditional calls.
    other?.reference?.AddRef(); reference?.Release(); reference = other.reference;
  }
}

internal class PenResource : IDisposable
{
  internal SharpDX.Direct2D1.SolidColorBrush Brush;
  internal SharpDX.Direct2D1.StrokeStyle Stroke;

  internal PenResource(System.Drawing.Pen pen, SharpDX.Direct2D1.RenderTarget target)
  {
    SharpDX.Color4 color = GraphicsExtensions.ToColor4(pen.Color); Brush = new SharpDX.Direct2D1.SolidColorBrush(target, color);
    SharpDX.Direct2D1.StrokeStyleProperties properties;
    properties = default; properties.DashOffset = pen.DashOffset; properties.DashStyle = (SharpDX.Direct2D1.DashStyle)pen.DashStyle;
    // Masking with 3 keeps only the low two bits of the GDI+ cap, for example an anchor cap of
    // 0x11 becomes 1 before the cast.
    properties.EndCap = (SharpDX.Direct2D1.CapStyle)(pen.EndCap & (System.Drawing.Drawing2D.LineCap)3);
    // Miter is mapped by name, and every other join is cast by its numeric value.
    if (pen.LineJoin == System.Drawing.Drawing2D.LineJoin.Miter)
      properties.LineJoin = SharpDX.Direct2D1.LineJoin.MiterOrBevel;
    else
      properties.LineJoin = (SharpDX.Direct2D1.LineJoin)pen.LineJoin;
    properties.MiterLimit = pen.MiterLimit;
    properties.StartCap = (SharpDX.Direct2D1.CapStyle)(pen.StartCap & (System.Drawing.Drawing2D.LineCap)3);
    // A DashCap outside these cases keeps the zero value set by default above.
    switch (pen.DashCap)
    {
      case System.Drawing.Drawing2D.DashCap.Flat:
        properties.DashCap = SharpDX.Direct2D1.CapStyle.Flat; break;
      case System.Drawing.Drawing2D.DashCap.Round:
        properties.DashCap = SharpDX.Direct2D1.CapStyle.Round; break;
      case System.Drawing.Drawing2D.DashCap.Triangle:
        properties.DashCap = SharpDX.Direct2D1.CapStyle.Triangle; break;
    }
    // The pen's dash pattern is read only for a custom style.
    if (properties.DashStyle == SharpDX.Direct2D1.DashStyle.Custom)
      this.Stroke = new SharpDX.Direct2D1.StrokeStyle(DirectXContext.GetInstance().D2DFactory, properties, pen.DashPattern);
    else
      this.Stroke = new SharpDX.Direct2D1.StrokeStyle(DirectXContext.GetInstance().D2DFactory, properties);
  }

  /// <summary>
  /// Because the interface is implemented explicitly, this Dispose can be reached only through an
  /// IDisposable reference.
  /// </summary>
  void IDisposable.Dispose() { this.Stroke?.Dispose(); Brush?.Dispose(); }
}

internal struct ImageParameters
{
  public float Gain;
  public float Offset;
  public float Width;
  public float Height;
  public SharpDX.Matrix Transform;
  public int BitMask;
  public int HalfRange;
  public int MinValue;
  public int MaxValue;
  public int ColorMode;
  public int Interpolation;
  public int InvertMask;
  public float Scale;
  public int Planes;
  public int Samples;
  public int Orientation;
  public int Mirror;
  public SharpDX.Vector3 Origin;
  public float ReferenceLevel;
  public SharpDX.Vector3 Normal;
  public float Elevation;
  public SharpDX.Vector3 Direction;
  public int Mode;
  public float Brightness;
  public float Contrast;
  public float Gamma;
  public float Threshold;
  public SharpDX.Vector2 Center;
  public SharpDX.Vector2 Range;
  public SharpDX.Vector4 Background;
  public SharpDX.Vector4 Clip;

  /// <summary>
  /// NaN in ReferenceLevel and Clip marks them as unset, and the background is opaque black.
  /// </summary>
  public static ImageParameters Create(System.Drawing.Size size)
  { return new ImageParameters() { Width = size.Width, Height = size.Height, Background = new SharpDX.Vector4(0, 0, 0, 1), ReferenceLevel = float.NaN, Clip = new SharpDX.Vector4(float.NaN, float.NaN, float.NaN, float.NaN), Gain = 1, Offset = 0, Mode = 0 }; }

  public static ImageParameters Create(WelroVo.DicomImage image, ViewState viewport = null)
  {
    ImageParameters parameters = new ImageParameters { ReferenceLevel = float.NaN, Clip = new SharpDX.Vector4(float.NaN, float.NaN, float.NaN, float.NaN), Gain = 1, Offset = 0 };
    // An empty image size falls back to the viewport bounds, but only when a viewport is given.
    if (image.Size == System.Drawing.Size.Empty && viewport != null) { parameters.Width = viewport.GetBounds().Width; parameters.Height = viewport.GetBounds().Height; }
    else { parameters.Width = image.Size.Width; parameters.Height = image.Size.Height; }
    // With BitsStored 12, BitMask is 4095. When signed, HalfRange is 2048 and the range is -2048
    // to 2047. When unsigned, the range is 0 to 4095.
    parameters.BitMask = (1 << image.DataSet.BitsStored) - 1;
    parameters.InvertMask = ~parameters.BitMask; parameters.Scale = 1;
    if (image.DataSet.PixelRepresentation != 0)
    { parameters.HalfRange = 1 << (image.DataSet.BitsStored - 1); parameters.MinValue = -parameters.HalfRange; parameters.MaxValue = parameters.HalfRange - 1; }
    else
    { parameters.HalfRange = 0; parameters.MinValue = 0; parameters.MaxValue = parameters.BitMask; }
    parameters.Center = new SharpDX.Vector2(0, 0);
    return parameters;
  }
}

internal class ReadLockScope : IDisposable
{
  private readonly System.Threading.ReaderWriterLock readerLock;

  /// <summary>
  /// A timeout of -1 waits without limit, and each scope must be disposed exactly once to release
  /// its reader lock.
  /// </summary>
  internal ReadLockScope(WelroVo.DicomDataSet dataSet)
  { readerLock = dataSet.SyncLock; this.readerLock.AcquireReaderLock(-1); }

  public void Dispose() { this.readerLock.ReleaseReaderLock(); }
}

internal class CommandDescriptor
{
  public bool IsActive;
  public WelroVo.DicomDataSet DataSet;
  public byte Status;
  /// <summary>
  /// The command field is read as a UInt16 and cast directly to the operation enum.
  /// </summary>
  public WelroVo.Enums.DicomOperation Operation() { return (WelroVo.Enums.DicomOperation)this.DataSet[WelroVo.Enums.Keyword.CommandField].ReadUInt16(); }
}

internal class RefCounted<T> where T : class, System.IDisposable
{
  private bool disposed;
  internal T Value;
  private int count;

  public RefCounted(T value)
  {
    Value = value; this.count = 1;
  }

  public void AddRef() { this.count++; }

  public void Release()
  {
    // After the value has been disposed, later releases are ignored instead of pushing the count
    // below zero.
    if (disposed) return;
    this.count--;
    if (this.count == 0) { Value.Dispose(); Value = null; disposed = true; }
  }
}

internal class PooledArray<T> : IDisposable
{
  /// <summary>
  /// One list exists for each closed type T, and it is shared by all instances of that type under
  /// lock(pool).
  /// </summary>
  private static readonly System.Collections.Generic.List<System.WeakReference> pool = new System.Collections.Generic.List<System.WeakReference>();
  private readonly int allocationCount;
  internal T[] Buffer;
  private readonly int length;
  private bool disposed;
  /// <summary>
  /// A wrapped buffer is not taken from the pool. A null buffer gives a length of 0.
  /// </summary>
  internal PooledArray(T[] buffer)
  {
    this.Buffer = buffer;
    this.length = buffer?.Length ?? 0;
  }

  internal PooledArray(int requestedLength)
  {
    lock (pool)
    {
      pool.ConvertAll(weak => weak.Target); System.WeakReference candidate;
      // The smallest array that fits is chosen, so for a request of 100 with pooled lengths 120
      // and 200, the array of 120 is reused unless exact sizes are required.
      if (WelroVo.DicomGlobal.ReuseOnlyExactArraySize)
        candidate = pool.Where(weak => weak.IsAlive && ((weak.Target as T[])?.Length == requestedLength)).OrderBy(weak => (weak.Target as T[])?.Length ?? 0).FirstOrDefault();
      else
        candidate = pool.Where(weak => weak.IsAlive && ((weak.Target as T[])?.Length >= requestedLength)).OrderBy(weak => (weak.Target as T[])?.Length ?? 0).FirstOrDefault();
      // When nothing fits, a request of 100 allocates 125 if over-allocation is on. A reused entry
      // whose target has been collected also falls back to a new array.
      if (candidate == null)
      {
        if (WelroVo.DicomGlobal.GetRegWord("OverallocateArrays", 0) > 0)
          this.Buffer = new T[requestedLength * 5 / 4];
        else
          this.Buffer = new T[requestedLength];
      }
      else { pool.Remove(candidate); this.Buffer = candidate.Target as T[] ?? new T[requestedLength]; }

      // length keeps the requested size even when Buffer is larger, and GetLength reports this
      // value.
      this.length = requestedLength;
      // allocationCount is a per-instance field at zero, so this check passes on each
      // construction, and pruning runs whenever the pool holds more than ten entries.
      if (this.allocationCount++ % 100 == 0)
        if (pool.Count > 10)
        {
          // Only entries whose arrays have not been collected are kept.
          System.Collections.Generic.List<System.WeakReference> alive = pool.Where(weak => weak.IsAlive).ToList();
          pool.Clear(); pool.AddRange(alive);
        }
    }
  }

  internal PooledArray(uint requestedLength) : this((int)requestedLength) { }

  internal int GetLength() { return this.length; }

  /// <summary>
  /// The disposed flag makes repeated calls do nothing. The buffer returns to the pool only on an
  /// explicit dispose when ReUseArrays is set, and the weak reference still lets the garbage
  /// collector reclaim it.
  /// </summary>
  protected virtual void DisposeCore(bool disposing)
  {
    if (this.disposed) return;
    if (disposing)
    {
      if (WelroVo.DicomGlobal.ReUseArrays)
        lock (pool) pool.Add(new System.WeakReference(this.Buffer));
      // Nulling Buffer stops this instance from touching an array that may now be handed to
      // another PooledArray.
      this.Buffer = null;
    }
    this.disposed = true;
  }

  public void Dispose() { this.DisposeCore(true); }
}
