using System;
using System.Linq;


/// <summary>
/// Holds pixels in one byte, ushort or uint buffer, or in a plain array; GetSize gives the cache
/// rank in bytes.
/// </summary>
internal class PixelImageData : CacheItem, IDisposable
{
  internal System.Drawing.Size DisplaySize;
  internal bool OwnsPixels;
  internal WelroVo.Internal.PixelRequest Request;
  internal PixelImageData(BufferSet buffers, WelroVo.DicomDataSet dataSet) : this(buffers, dataSet, null) { }
  /// <summary>
  /// Every constructor except the BufferSet one fills one slot of this fresh set; the BufferSet
  /// constructor replaces the set with the caller's.
  /// </summary>
  private readonly BufferSet buffers = new BufferSet();
  internal PixelImageData(BufferSet buffers, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
  {
    // Without a request, the full unit bounds are asked for at scale one, synchronously, with
    // every plane of the data set.
    this.buffers = buffers; if (request != null) this.Request = request; else this.Request = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1, WelroVo.Enums.RequestType.Synchronous, 1, dataSet.Planes); this.DisplaySize = this.Request.GetScaledSize(dataSet);
  }
  internal PixelImageData(PooledArray<byte> pixels, WelroVo.DicomDataSet dataSet) : this(pixels, dataSet, null) { }
  internal PixelImageData(PooledArray<byte> pixels, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
  {
    this.buffers.ByteBuffer = pixels; if (request != null) this.Request = request; else this.Request = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1, WelroVo.Enums.RequestType.Synchronous, 1, dataSet.Planes); this.DisplaySize = this.Request.GetScaledSize(dataSet);
  }
  internal PixelImageData(System.Array pixels, WelroVo.DicomDataSet dataSet) : this(pixels, dataSet, null) { }
  internal PixelImageData(System.Array pixels, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
  {
    this.buffers.Data = pixels; if (request != null) this.Request = request; else this.Request = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1, WelroVo.Enums.RequestType.Synchronous, 1, dataSet.Planes); this.DisplaySize = this.Request.GetScaledSize(dataSet);
  }
  internal PixelImageData(PooledArray<ushort> pixels, WelroVo.DicomDataSet dataSet) : this(pixels, dataSet, null) { }
  internal PixelImageData(PooledArray<ushort> pixels, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
  {
    this.buffers.UShortBuffer = pixels; if (request != null) this.Request = request; else this.Request = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1, WelroVo.Enums.RequestType.Synchronous, 1, dataSet.Planes); this.DisplaySize = this.Request.GetScaledSize(dataSet);
  }
  internal PixelImageData(PooledArray<uint> pixels, WelroVo.DicomDataSet dataSet) : this(pixels, dataSet, null) { }
  internal PixelImageData(PooledArray<uint> pixels, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
  {
    this.buffers.UIntBuffer = pixels; if (request != null) this.Request = request; else this.Request = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1, WelroVo.Enums.RequestType.Synchronous, 1, dataSet.Planes); this.DisplaySize = this.Request.GetScaledSize(dataSet);
  }

  internal System.Array RawArray() { return buffers.GetArray(); }
  /// <summary>
  /// Returns the type of the whole array, such as ushort[], rather than the element type.
  /// </summary>
  internal System.Type ElementType() { return RawArray().GetType(); }
  internal byte[] ByteData() { return buffers.GetBytes(); }
  internal ushort[] UShortData() { return buffers.GetUShorts(); }
  internal uint[] UIntData() { return buffers.GetUInts(); }
  /// <summary>
  /// For example, 1000 ushort elements give 2000; an array of any other element type gives 0.
  /// </summary>
  public override int GetSize()
  {
    // The rank is the buffer size in bytes: element count times 4 for uint, 2 for ushort and 1 for
    // byte.
    if (this.RawArray() is uint[]) return buffers.GetLength() * 4;
    else if (this.RawArray() is ushort[]) return buffers.GetLength() * 2;
    else if (this.RawArray() is byte[]) return buffers.GetLength();
    else return 0;
  }
  public int ElementCount() { return buffers.GetLength(); }
  /// <summary>
  /// The buffers are released only while OwnsPixels is false.
  /// </summary>
  public void Dispose() { if (!OwnsPixels) this.buffers.Release(); }
}
