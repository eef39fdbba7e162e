/*
 * Reads pixel frames on demand from a stream instead of holding them in memory. Attach, called
 * from OpenFile or CopyFrameBytes, sets the stream, the offset where pixel data starts and the
 * frame size. ReadFrame first checks the frame cache, then reads, optionally expands and caches
 * the frame.
 */
using System;
using System.IO;

using WelroVo;
using WelroVo.Internal;

internal class PixelFrameStream : FrameReaderBase {
	protected PixelStream stream;
	private long frameSize;
	private long dataOffset;

	internal override PixelDataReader Reopen(bool deep) {
		PixelFrameStream clone = MemberwiseClone() as PixelFrameStream;
		if (deep) {
			if (stream != null)
				clone.stream = stream.Duplicate();
			PixelDataReader.ClearFrameCache(clone);
		}
		return clone;
	}

	internal void OpenFile(string path, long offset, long length, string label) {
		this.Attach(new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read), offset, length);
	}

	internal override long GetExpectedLength(DicomDataSet dataSet) {
		// Integer division counts only the whole frames after the data offset.
		return (stream.Length - dataOffset) / (long)dataSet.NativeFrameLength;
	}

	internal override PixelFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool retain) {
		PixelFrame cached;
		Array buffer;

		DicomUtilities.CheckFrameNumber(frame, dataSet);
		if (TryGetCachedFrame(frame, out cached, request, dataSet))
			return cached;

		// A frame size of zero, as CopyFrameBytes sets, falls back to the native frame length.
		if (frameSize == 0)
			frameSize = dataSet.NativeFrameLength;

		// For example, offset 200 and frame size 1000 put frame 3 at 200 + 2 × 1000 = 2200.
		long position = dataOffset + (frame - 1) * frameSize;
		// Above 16 bits, 32-bit words are read, 9 to 16 gives 16-bit words, and otherwise bytes,
		// so the count is the byte length divided by the width.
		if (dataSet.BitsAllocated > 8) {
			if (dataSet.BitsAllocated > 16)
				buffer = DicomUtilities.ReadUInt32ArrayAt(stream, position, dataSet.NativeFrameLength / 4u);
			else
				buffer = DicomUtilities.ReadUInt16ArrayAt(stream, position, dataSet.NativeFrameLength / 2u);
		} else {
			buffer = DicomUtilities.ReadBytesAt(stream, position, dataSet.NativeFrameLength);
		}

		if (dataSet.ShouldBe422) {
			if (!(buffer is byte[]))
				throw new DicomException(707, dataSet.EffectivePhotometricInterpretation);
			buffer = Expand422(buffer as byte[], dataSet);
		}

		PixelFrame pixelData = new PixelFrame(buffer, dataSet);
		StoreFrame(pixelData, frame, dataSet.FrameCount, dataSet, request, retain);
		return pixelData;
	}

	internal override uint CopyFrameBytes(DicomDataCodec codec, Priority2 priority, DicomDataSet dataSet, uint length) {
		uint count = 0;

		if ((length & 1u) > 0u)
			length++;

		// With default priority, the pixel bytes are skipped rather than read: this object
		// attaches at the reader's position, and the reader resumes just past them if more
		// remains.
		if (priority == default(Priority2)) {
			Part10StreamReader reader = codec as Part10StreamReader;
			this.Attach(reader.GetStream(), reader.BytesRead, 0L);
			uint size = length;
			reader.BytesRead += size;
			if (reader.HasPendingData()) {
				reader.ReadFrom(dataOffset + size, priority);
				reader.FillBuffer(ReadOptions.Default, 16u);
			}
			count += size;
		} else if (priority == Priority2.Low || priority == Priority2.Highest) {
			count += TransferFrames(codec, priority, dataSet);
		} else {
			count += length;
		}

		return count;
	}

	internal void Attach(Stream source, long offset, long length) {
		stream = new PixelStream(source);
		dataOffset = offset;
		frameSize = length;
	}

	private void CloseStream() {
		lock (this) {
			if (stream != null) {
				stream.Close();
				stream = null;
			}
		}
	}

	protected override void DisposeManaged(bool disposing) {
		if (disposing)
			CloseStream();
		base.DisposeManaged(disposing);
	}

	public void Dispose() {
		DisposeManaged(true);
	}
}
