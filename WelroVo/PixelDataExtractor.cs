/*
 * Takes uncompressed pixel data, either handed over whole through Receive or read through a codec
 * in ReadFrame, and splits it into per-frame arrays that the abstract Process methods consume.
 * Receive turns two- and three-dimensional arrays into flat arrays, then ProcessTypedFrames checks
 * the total size against the data set's expanded or native frame length. Both paths call
 * ProcessFrames once with the frame count, then ProcessFrame for each zero-based frame in order.
 * ProcessUncompressed runs last, and only after a native-length split or when ShouldBe422 held at
 * the start of ReadFrame.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataExtractor : UncompressedPixelData2, IImageReceiver
{
	protected abstract void ProcessFrames(int frameCount, WelroVo.DicomDataSet dataSet);

	protected abstract void ProcessFrame(Array pixels, int frame, WelroVo.DicomDataSet dataSet);

	protected abstract void ProcessUncompressed(WelroVo.DicomDataSet dataSet);

	protected abstract void ProcessFrameArrays(Array[] frames, WelroVo.DicomDataSet dataSet);

	/// <summary>
	/// Picks a path from the runtime type of pixels; the syntax argument is not used here.
	/// </summary>
	public void Receive(object pixels, string syntax, WelroVo.DicomDataSet dataSet, bool copy)
	{
		Array[] frames = pixels as Array[];
		if (frames != null)
		{
			// Per-frame arrays go to ProcessFrameArrays unchanged, but only when there is exactly
			// one per frame; any other count throws error 503.
			if (frames.Length == dataSet.FrameCount)
			{
				this.ProcessFrameArrays(frames, dataSet);
				return;
			}
			throw new DicomException(null, 503);
		}
		byte[] bytes = pixels as byte[];
		if (bytes != null)
		{
			// The copy flag is honoured only for byte[]; ushort[] and uint[] buffers reach
			// ProcessTypedFrames as the caller's own arrays.
			if (!copy)
			{
				this.ProcessTypedFrames<byte>(bytes, dataSet);
				return;
			}
			int length = bytes.Length;
			byte[] duplicate = DicomHelpers.CreateByteArray(length);
			Array.Copy(bytes, duplicate, length);
			this.ProcessTypedFrames<byte>(duplicate, dataSet);
			return;
		}
		byte[,] byteMatrix = pixels as byte[,];
		if (byteMatrix != null)
		{
			byte[] flatBytes = DicomHelpers.CreateByteArray(byteMatrix.Length);
			uint position = 0u;
			// Dimension 0 varies fastest, so a byte[2,3] is laid out as
			// [0,0],[1,0],[0,1],[1,1],[0,2],[1,2].
			for (int i = byteMatrix.GetLowerBound(1); i <= byteMatrix.GetUpperBound(1); i++)
			{
				for (int j = byteMatrix.GetLowerBound(0); j <= byteMatrix.GetUpperBound(0); j++)
				{
					flatBytes[position] = byteMatrix[j, i];
					position += 1u;
				}
			}
			this.ProcessTypedFrames<byte>(flatBytes, dataSet);
			return;
		}
		byte[,,] byteCube = pixels as byte[,,];
		if (byteCube != null)
		{
			byte[] flatBytes = DicomHelpers.CreateByteArray(byteCube.Length);
			uint position = 0u;
			// Same order in three dimensions: dimension 0 fastest, then 1, then 2.
			for (int k = byteCube.GetLowerBound(2); k <= byteCube.GetUpperBound(2); k++)
			{
				for (int l = byteCube.GetLowerBound(1); l <= byteCube.GetUpperBound(1); l++)
				{
					for (int m = byteCube.GetLowerBound(0); m <= byteCube.GetUpperBound(0); m++)
					{
						flatBytes[position] = byteCube[m, l, k];
						position += 1u;
					}
				}
			}
			this.ProcessTypedFrames<byte>(flatBytes, dataSet);
			return;
		}
		ushort[] words = pixels as ushort[];
		if (words != null)
		{
			this.ProcessTypedFrames<ushort>(words, dataSet);
			return;
		}
		ushort[,] wordMatrix = pixels as ushort[,];
		if (wordMatrix != null)
		{
			ushort[] flatWords = DicomHelpers.CreateUShortArray(wordMatrix.Length);
			uint position = 0u;
			for (int i = wordMatrix.GetLowerBound(1); i <= wordMatrix.GetUpperBound(1); i++)
			{
				for (int j = wordMatrix.GetLowerBound(0); j <= wordMatrix.GetUpperBound(0); j++)
				{
					flatWords[position] = wordMatrix[j, i];
					position += 1u;
				}
			}
			this.ProcessTypedFrames<ushort>(flatWords, dataSet);
			return;
		}
		ushort[,,] wordCube = pixels as ushort[,,];
		if (wordCube != null)
		{
			ushort[] flatWords = DicomHelpers.CreateUShortArray(wordCube.Length);
			uint position = 0u;
			for (int k = wordCube.GetLowerBound(2); k <= wordCube.GetUpperBound(2); k++)
			{
				for (int l = wordCube.GetLowerBound(1); l <= wordCube.GetUpperBound(1); l++)
				{
					for (int m = wordCube.GetLowerBound(0); m <= wordCube.GetUpperBound(0); m++)
					{
						flatWords[position] = wordCube[m, l, k];
						position += 1u;
					}
				}
			}
			this.ProcessTypedFrames<ushort>(flatWords, dataSet);
			return;
		}
		uint[] ints = pixels as uint[];
		if (ints != null)
		{
			this.ProcessTypedFrames<uint>(ints, dataSet);
			return;
		}
		uint[,] intMatrix = pixels as uint[,];
		if (intMatrix != null)
		{
			uint[] flatInts = DicomHelpers.CreateUIntArray(intMatrix.Length);
			uint position = 0u;
			for (int i = intMatrix.GetLowerBound(1); i <= intMatrix.GetUpperBound(1); i++)
			{
				for (int j = intMatrix.GetLowerBound(0); j <= intMatrix.GetUpperBound(0); j++)
				{
					flatInts[position] = intMatrix[j, i];
					position += 1u;
				}
			}
			this.ProcessTypedFrames<uint>(flatInts, dataSet);
			return;
		}
		uint[,,] intCube = pixels as uint[,,];
		if (intCube != null)
		{
			uint[] flatInts = DicomHelpers.CreateUIntArray(intCube.Length);
			uint position = 0u;
			for (int k = intCube.GetLowerBound(2); k <= intCube.GetUpperBound(2); k++)
			{
				for (int l = intCube.GetLowerBound(1); l <= intCube.GetUpperBound(1); l++)
				{
					for (int m = intCube.GetLowerBound(0); m <= intCube.GetUpperBound(0); m++)
					{
						flatInts[position] = intCube[m, l, k];
						position += 1u;
					}
				}
			}
			this.ProcessTypedFrames<uint>(flatInts, dataSet);
			return;
		}
		// Any element type or rank not matched above, such as a jagged array or float[], throws
		// error 26.
		throw new DicomException(null, 26);
	}

	/// <summary>
	/// This extractor never supplies a cached frame, so callers always get false and null.
	/// </summary>
	internal override bool TryGetFrame(int frame, out PixelData2 data, PixelRequest request, WelroVo.DicomDataSet dataSet)
	{
		data = null;
		return false;
	}

	internal virtual void ProcessFrameAt(PixelData2 data, int frame, int count, WelroVo.DicomDataSet dataSet, PixelRequest request)
	{
		// The incoming frame number is one-based; ProcessFrame takes zero-based numbers.
		this.ProcessFrame(data.Pixels, frame - 1, dataSet);
	}

	internal virtual void ProcessTypedFrames<T>(T[] pixels, WelroVo.DicomDataSet dataSet) where T : struct
	{
		uint nativeFrameLength = dataSet.NativeFrameLength;
		uint expandedFrameLength = dataSet.ExpandedFrameLength;
		int frameCount = dataSet.FrameCount;
		int elementSize = Marshal.SizeOf(typeof(T));
		// Both sides are rounded up to an even byte count, so a 999-byte single-frame buffer
		// matches an expanded length of 1000; three 1000-byte frames match a ushort[1500].
		bool matches = (frameCount * expandedFrameLength + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
		uint frameLength;
		bool isNative;
		if (matches)
		{
			frameLength = expandedFrameLength;
			isNative = false;
		}
		else
		{
			// The fallback accepts a buffer sized for all native frames, and the frames are then
			// split by native length, after which ProcessUncompressed is called.
			matches = (frameCount * nativeFrameLength + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
			frameLength = nativeFrameLength;
			isNative = true;
		}
		if (!matches)
		{
			// Neither expanded nor native sizing fits, so the buffer is rejected with error 501
			// before any Process call.
			throw new DicomException(501);
		}
		this.ProcessFrames(frameCount, dataSet);
		if (frameCount == 1)
		{
			// A single frame is passed as the received array itself, with no copy.
			this.ProcessFrame(pixels, 0, dataSet);
		}
		else
		{
			for (int i = 0; i < frameCount; i++)
			{
				// Each frame gets its own array of frameLength / elementSize elements; for example a
				// 512-byte frame of ushort gives 256 elements, starting at element i * 256.
				// The frame keeps the caller's element type, so short[] data read as ushort[] stays short[].
				T[] frame = (T[])Array.CreateInstance(pixels.GetType().GetElementType(), frameLength / elementSize);
				DicomHelpers.CopyElements<T>(pixels, i * frameLength / elementSize, frame, 0, frameLength / elementSize);
				this.ProcessFrame(frame, i, dataSet);
			}
		}
		if (isNative)
		{
			this.ProcessUncompressed(dataSet);
		}
	}

	internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, WelroVo.DicomDataSet dataSet, uint length)
	{
		bool shouldBe = dataSet.ShouldBe422;
		uint frameLength = dataSet.NativeFrameLength;
		// A zero native length would size every frame as empty; with UseStatedPixelLength set, the
		// stated element length is used instead.
		if (frameLength == 0u && DicomGlobal.GetRegWord("UseStatedPixelLength") > 0)
		{
			frameLength = length;
		}
		int frameCount = dataSet.FrameCount;
		uint expectedLength;
		if (dataSet.BitsAllocated <= 1)
		{
			// One-bit data is sized in bits and rounded up to an even byte count, for example 10
			// frames of 64 bits give 640 bits and 80 bytes.
			expectedLength = (uint)((dataSet.BasicExpandedFrameLengthInBits * frameCount + 15L) / 8L & -2L);
		}
		else
		{
			expectedLength = (uint)(frameLength * frameCount + 1L & -2L);
		}
		// Short data marks the instance as cached. Outside nested data sets it throws 502 unless
		// ValidatePixelLength is zero; otherwise the whole element is read as one frame.
		if (length < expectedLength)
		{
			this.isCached = true;
			if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && codec.GetNestingLevel() <= 0)
			{
				throw new DicomException(502);
			}
			Logger.LogMessage(codec, LogLevel.L_WARN, "Pixel data appears short");
			frameLength = length;
			frameCount = 1;
		}
		uint total = 0u;
		// Small and Large modes hand the work to TransferFrames; other non-default modes only
		// count the length. Neither calls any Process method.
		if (mode != ScanMode.Default)
		{
			if (mode == ScanMode.Small || mode == ScanMode.Large)
			{
				total += this.TransferFrames(codec, mode, dataSet);
			}
			else
			{
				total += length;
			}
			return total;
		}
		this.ProcessFrames(frameCount, dataSet);
		bool unsigned = dataSet.PixelRepresentation == 0;
		for (int i = 0; i < frameCount; i++)
		{
			Array frame;
			// The array type follows BitsAllocated and PixelRepresentation: up to 8 bits gives
			// byte, up to 16 gives ushort or short, and wider gives uint or int, each holding
			// frameLength bytes.
			if (dataSet.BitsAllocated <= 8)
			{
				frame = DicomHelpers.CreateArray<byte>(frameLength);
			}
			else if (dataSet.BitsAllocated <= 16)
			{
				if (unsigned)
				{
					frame = DicomHelpers.CreateArray<ushort>(frameLength / 2u);
				}
				else
				{
					frame = DicomHelpers.CreateArray<short>(frameLength / 2u);
				}
			}
			else if (unsigned)
			{
				frame = DicomHelpers.CreateArray<uint>(frameLength / 4u);
			}
			else
			{
				frame = DicomHelpers.CreateArray<int>(frameLength / 4u);
			}
			int position = 0;
			// For big-endian codecs the frame length from GetFrameLength is passed to WriteArray
			// as an offset; little-endian uses zero.
			uint frameOffset = codec.isBigEndian ? this.GetFrameLength(dataSet) : 0u;
			total += codec.WriteArray(mode, frame, ref position, frameLength, TagKind.Default2, frameOffset);
			this.ProcessFrame(frame, i, dataSet);
			AssociationWorker worker = codec as AssociationWorker;
			// Only top-level reads on an association raise FrameReceived, and the frame number
			// given is one-based.
			if (worker != null && codec.GetNestingLevel() == 0)
			{
				DicomServer server = worker.CurrentServer();
				if (server != null)
				{
					server.RaiseFrameReceived(worker.GetAbstractSyntaxes, i + 1, dataSet);
				}
			}
		}
		// Bytes past the last whole frame, such as a pad byte, go through WriteArray into a buffer
		// that is then dropped, so they are counted in total but never processed.
		if (frameLength * frameCount < length)
		{
			long remaining = length - frameLength * frameCount;
			byte[] buffer = DicomHelpers.CreateArray<byte>(remaining);
			int bufferPosition = 0;
			total += codec.WriteArray(mode, buffer, ref bufferPosition, (uint)remaining, TagKind.Default2, 0u);
		}
		// The ShouldBe422 value was read before any frame was processed.
		if (shouldBe)
		{
			this.ProcessUncompressed(dataSet);
		}
		return total;
	}
}
