/*
 * Holds decoded pixel samples in pooled byte, ushort or uint buffers, or in a raw array, together
 * with the PixelRequest they answer and the size that request scales the data set to. When no
 * request is passed, each constructor builds a synchronous one over UnitBounds at scale 1 with the
 * data set's planes. As a cache item it reports its size in bytes from the element type. Dispose
 * hands the buffers back through Release unless IsCopied is set.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class PixelData2 : CacheItem, IDisposable
{
	internal PixelData2(PooledBuffers buffers, DicomDataSet dataSet) : this(buffers, dataSet, null)
	{
	}

	/// <summary>
	/// Replaces the PooledBuffers made by the field initializer with the caller's, so disposing
	/// this object releases the caller's buffers.
	/// </summary>
	internal PixelData2(PooledBuffers buffers, DicomDataSet dataSet, PixelRequest request)
	{
		this.buffers = buffers;
		if (request == null)
		{
			this.Request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
		}
		else
		{
			this.Request = request;
		}
		this.Dimensions = this.Request.GetScaledSize(dataSet);
	}

	internal PixelData2(PooledArray<byte> data, DicomDataSet dataSet) : this(data, dataSet, null)
	{
	}

	internal PixelData2(PooledArray<byte> data, DicomDataSet dataSet, PixelRequest request)
	{
		// The typed and raw-array constructors store the data in this object's own PooledBuffers,
		// which the field initializer has already created.
		this.buffers.ByteBuffer = data;
		if (request == null)
		{
			this.Request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
		}
		else
		{
			this.Request = request;
		}
		this.Dimensions = this.Request.GetScaledSize(dataSet);
	}

	internal PixelData2(Array data, DicomDataSet dataSet) : this(data, dataSet, null)
	{
	}

	internal PixelData2(Array data, DicomDataSet dataSet, PixelRequest request)
	{
		this.buffers.RawArray = data;
		if (request == null)
		{
			this.Request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
		}
		else
		{
			this.Request = request;
		}
		this.Dimensions = this.Request.GetScaledSize(dataSet);
	}

	internal PixelData2(PooledArray<ushort> data, DicomDataSet dataSet) : this(data, dataSet, null)
	{
	}

	internal PixelData2(PooledArray<ushort> data, DicomDataSet dataSet, PixelRequest request)
	{
		this.buffers.UShortBuffer = data;
		if (request == null)
		{
			this.Request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
		}
		else
		{
			this.Request = request;
		}
		this.Dimensions = this.Request.GetScaledSize(dataSet);
	}

	internal PixelData2(PooledArray<uint> data, DicomDataSet dataSet) : this(data, dataSet, null)
	{
	}

	internal PixelData2(PooledArray<uint> data, DicomDataSet dataSet, PixelRequest request)
	{
		this.buffers.UIntBuffer = data;
		if (request == null)
		{
			this.Request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, dataSet.Planes);
		}
		else
		{
			this.Request = request;
		}
		this.Dimensions = this.Request.GetScaledSize(dataSet);
	}

	internal Array Pixels
	{
		get
		{
			return this.buffers.GetArray();
		}
	}

	internal Type PixelType
	{
		get
		{
			return this.Pixels.GetType();
		}
	}

	internal byte[] Bytes
	{
		get
		{
			return this.buffers.GetByteArray();
		}
	}

	internal ushort[] UShorts
	{
		get
		{
			return this.buffers.GetUShortArray();
		}
	}

	internal uint[] UInts
	{
		get
		{
			return this.buffers.GetUIntArray();
		}
	}

	/// <summary>
	/// GetLength counts samples, as SampleCount shows, so a ushort buffer of 512 × 512 = 262144
	/// samples reports 524288 bytes; a raw array of any other element type reports 0.
	/// </summary>
	public override int GetSize()
	{
		if (this.Pixels is byte[])
		{
			return this.buffers.GetLength();
		}
		if (this.Pixels is ushort[])
		{
			return this.buffers.GetLength() * 2;
		}
		if (this.Pixels is uint[])
		{
			return this.buffers.GetLength() * 4;
		}
		return 0;
	}

	public int SampleCount
	{
		get
		{
			return this.buffers.GetLength();
		}
	}

	/// <summary>
	/// With IsCopied set the buffers are left unreleased.
	/// </summary>
	public void Dispose()
	{
		if (!this.IsCopied)
		{
			this.buffers.Release();
		}
	}

	internal System.Drawing.Size Dimensions;

	internal bool IsCopied;

	internal PixelRequest Request;

	private readonly PooledBuffers buffers = new PooledBuffers();
}
