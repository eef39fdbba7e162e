/*
 * Wraps decoded pixel data of one element type behind a common surface that has a size used for
 * caching. Each constructor stores its buffer into a BufferSet and takes either the given request
 * or a default full-area synchronous one. It then derives Extent from that request and the data
 * set. The accessors read back through the BufferSet, and ComputeSize turns its element count into
 * a byte size.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class PixelSurface : CacheItem2, IDisposable
{
    internal Size Extent;
    internal bool OwnsBuffer;
    internal PixelRequest Request;

    internal PixelSurface(BufferSet buffers, DicomDataSet dataSet)
        : this(buffers, dataSet, null)
    {
    }

    /// <summary>
    /// The initializer supplies an empty set for the constructors that fill one slot, and the
    /// BufferSet constructor replaces it with the caller's set.
    /// </summary>
    private readonly BufferSet buffers = new BufferSet();

    internal PixelSurface(BufferSet buffers, DicomDataSet dataSet, PixelRequest request)
    {
        this.buffers = buffers;
        if (request != null)
        {
            this.Request = request;
        }
        else
        {
            // Without a request, the surface covers the unit area at scale 1, synchronously, for
            // every plane of the data set.
            this.Request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, 1, dataSet.Planes);
        }

        // Extent depends on the request, so it must be computed after Request is chosen.
        this.Extent = this.Request.GetScaledSize(dataSet);
    }

    internal PixelSurface(PooledArray<byte> pixels, DicomDataSet dataSet)
        : this(pixels, dataSet, null)
    {
    }

    internal PixelSurface(PooledArray<byte> pixels, DicomDataSet dataSet, PixelRequest request)
    {
        // Only the byte slot is set, and the other slots of the fresh BufferSet stay empty.
        this.buffers.byteBuffer = pixels;
        if (request != null)
        {
            this.Request = request;
        }
        else
        {
            this.Request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, 1, dataSet.Planes);
        }

        this.Extent = this.Request.GetScaledSize(dataSet);
    }

    internal PixelSurface(Array pixels, DicomDataSet dataSet)
        : this(pixels, dataSet, null)
    {
    }

    internal PixelSurface(Array pixels, DicomDataSet dataSet, PixelRequest request)
    {
        this.buffers.rawArray = pixels;
        if (request != null)
        {
            this.Request = request;
        }
        else
        {
            this.Request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, 1, dataSet.Planes);
        }

        this.Extent = this.Request.GetScaledSize(dataSet);
    }

    internal PixelSurface(PooledArray<ushort> pixels, DicomDataSet dataSet)
        : this(pixels, dataSet, null)
    {
    }

    internal PixelSurface(PooledArray<ushort> pixels, DicomDataSet dataSet, PixelRequest request)
    {
        this.buffers.ushortBuffer = pixels;
        if (request != null)
        {
            this.Request = request;
        }
        else
        {
            this.Request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, 1, dataSet.Planes);
        }

        this.Extent = this.Request.GetScaledSize(dataSet);
    }

    internal PixelSurface(PooledArray<uint> pixels, DicomDataSet dataSet)
        : this(pixels, dataSet, null)
    {
    }

    internal PixelSurface(PooledArray<uint> pixels, DicomDataSet dataSet, PixelRequest request)
    {
        this.buffers.uintBuffer = pixels;
        if (request != null)
        {
            this.Request = request;
        }
        else
        {
            this.Request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, 1, dataSet.Planes);
        }

        this.Extent = this.Request.GetScaledSize(dataSet);
    }

    internal Array Pixels
    {
        get { return this.buffers.ResolveArray(); }
    }

    internal Type PixelType
    {
        get { return this.Pixels.GetType(); }
    }

    internal byte[] BytePixels
    {
        get { return this.buffers.GetByteArray(); }
    }

    internal ushort[] UShortPixels
    {
        get { return this.buffers.GetUShortArray(); }
    }

    internal uint[] UIntPixels
    {
        get { return this.buffers.GetUIntArray(); }
    }

    /// <summary>
    /// Byte size is the resolved length times the element width: 1000 ushort pixels report 2000
    /// bytes and 1000 uint pixels report 4000. Any other array type reports 0.
    /// </summary>
    public override int ComputeSize()
    {
        if (this.Pixels is byte[])
        {
            return this.buffers.ResolveLength();
        }

        if (this.Pixels is ushort[])
        {
            return this.buffers.ResolveLength() * 2;
        }

        if (this.Pixels is uint[])
        {
            return this.buffers.ResolveLength() * 4;
        }

        return 0;
    }

    /// <summary>
    /// Counts elements rather than bytes, unlike ComputeSize.
    /// </summary>
    public int PixelCount
    {
        get { return this.buffers.ResolveLength(); }
    }

    /// <summary>
    /// Buffers are released only when OwnsBuffer is false; a surface with OwnsBuffer set leaves
    /// them untouched.
    /// </summary>
    public void Dispose()
    {
        if (!this.OwnsBuffer)
        {
            this.buffers.ReleaseAll();
        }
    }
}
