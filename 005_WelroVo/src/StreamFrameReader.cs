/*
 * Reads uncompressed frames straight from a stream at a base offset plus a fixed stride per frame.
 * The stream is set either by opening a file or, while pixel data is being read, from the codec's
 * own stream at its current position. Decoded frames are converted for 4:2:2 data when needed and
 * passed to b. Disposing closes the stream once.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

internal class StreamFrameReader : NativePixelReaderBase
{
	protected RefCountedFileStream stream;
	/// <summary>
	/// A stride of 0 means frames are contiguous: DecodeFrame replaces it with NativeFrameLength on
	/// first use.
	/// </summary>
	private long frameStride;
	private long dataOffset;

	internal override PixelDataSource Clone3(bool deep)
	{
		StreamFrameReader clone = this.MemberwiseClone() as StreamFrameReader;
		if (deep)
		{
			// A shallow clone shares the same stream object, while a deep clone takes a Retain on
			// it before b is called.
			if (this.stream != null)
				clone.stream = this.stream.Retain();
			PixelDataSource.b(clone);
		}
		return clone;
	}

	internal void OpenFile(string path, long offset, long stride, string extra)
	{
		// The file is opened read-only and shared for reading. Offset and stride are passed
		// straight to SetStream.
		this.SetStream((Stream)new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), offset, stride);
	}

	internal override PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool standalone)
	{
		PixelSurface surface;
		PixelDataSource.b(frame, dataSet);
		if (this.TryGetPixelFrame(frame, out surface, request, dataSet))
			return surface;
		if (this.frameStride == 0L)
			this.frameStride = dataSet.NativeFrameLength;
		Array pixels;
		if (dataSet.BitsAllocated <= 8)
		{
			// Frames are 1-based. With offset 1000, stride 262144 and frame 3, reading starts at
			// 1000 + 2*262144 = 525288.
			pixels = ArrayFactory.c((Stream)this.stream, this.dataOffset + (frame - 1) * this.frameStride, dataSet.NativeFrameLength);
		}
		else if (dataSet.BitsAllocated <= 16)
		{
			// The count is in elements, not bytes: half the byte length for 16-bit data and a
			// quarter for wider data.
			pixels = ArrayFactory.b((Stream)this.stream, this.dataOffset + (frame - 1) * this.frameStride, dataSet.NativeFrameLength / 2U);
		}
		else
		{
			pixels = ArrayFactory.a((Stream)this.stream, this.dataOffset + (frame - 1) * this.frameStride, dataSet.NativeFrameLength / 4U);
		}
		if (dataSet.ShouldBe422)
		{
			// The 4:2:2 expansion works only on byte arrays, so wider samples throw 707.
			if (!(pixels is byte[]))
				throw new DicomException(707, dataSet.EffectivePhotometricInterpretation);
			pixels = this.ConvertColorOrder(pixels as byte[], dataSet);
		}
		surface = new PixelSurface(pixels, dataSet);
		this.b(surface, frame, dataSet.FrameCount, dataSet, request, standalone);
		return surface;
	}

	internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
	{
		uint num = 0U;
		// Odd lengths are padded to even before any position arithmetic.
		if ((length & 1U) > 0U)
			++length;
		if (alignment == Alignment2.Left)
		{
			StoreWriterBase lhVar = codec as StoreWriterBase;
			// The writer's current position becomes the data offset, with stride 0. The writer is
			// then advanced past the pixel data so later elements are read after it.
			this.SetStream(lhVar.OpenStream(), lhVar.Position, 0L);
			uint lengthInFile1 = length;
			lhVar.Position += lengthInFile1;
			if (lhVar.IsSeekable())
			{
				// These calls run only on seekable writers. They use the end offset of the pixel
				// data.
				lhVar.HandleStage(this.dataOffset + lengthInFile1, alignment);
				lhVar.WriteBlock(ByteOrder.a, 16U);
			}
			num += lengthInFile1;
		}
		else if (alignment == Alignment2.Center || alignment == Alignment2.Justify)
		{
			num += this.ReadPixelData(codec, alignment, dataSet);
		}
		else
		{
			// Other alignments report the padded length without touching the stream.
			num += length;
		}
		return num;
	}

	internal void SetStream(Stream source, long offset, long stride)
	{
		this.stream = new RefCountedFileStream(source);
		this.dataOffset = offset;
		this.frameStride = stride;
	}

	private void CloseStream()
	{
		// Locking and nulling the field make repeated calls harmless, because later calls return
		// at the null check.
		lock (this)
		{
			if (this.stream == null)
				return;
			this.stream.Close();
			this.stream = null;
		}
	}

	protected override void Dispose4(bool disposing)
	{
		// The stream is closed only on explicit disposal. Base disposal runs in both cases.
		if (disposing)
			this.CloseStream();
		base.Dispose4(disposing);
	}

	public void Dispose5()
	{
		this.Dispose4(true);
	}
}
