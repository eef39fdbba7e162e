/*
 * Turns caller arrays, or element data read through a DicomCodec, into per-frame pixel data by
 * driving abstract hooks in a fixed order. EmitFrames is called once with the frame count, then
 * StoreFrameData once per frame with a zero-based index, then FinishFrames in the native-size or
 * ShouldBe422 cases. StoreFrameArrays takes a whole set of frames at once instead.
 * ConvertArrayToFrames flattens typed arrays for WriteSamples, which checks the total size and
 * splits the input into frames. WriteElement reads frames according to ScanMode, and no frame is
 * ever served from a cache here.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataWriter : PixelDataCodec, IFragmentContainer
{
	protected abstract void EmitFrames(int frameCount, DicomDataSet ds);
	protected abstract void StoreFrameData(Array input, int index, DicomDataSet ds);
	protected abstract void FinishFrames(DicomDataSet ds);
	protected abstract void StoreFrameArrays(Array[] frames, DicomDataSet ds);

	/// <summary>
	/// Always reports a miss with a null frame.
	/// </summary>
	internal override bool TryGetCachedFrame(int index, out DecodedFrame pixels, WelroVo.Internal.PixelRequest pr, DicomDataSet ds)
	{
		pixels = null;
		return false;
	}

	/// <summary>
	/// offset is one-based: offset 1 stores into frame index 0.
	/// </summary>
	internal override void EnsureFrameCache(DecodedFrame pixels, int offset, int numberOfFrames, DicomDataSet ds)
	{
		StoreFrameData(pixels.yd, offset - 1, ds);
	}

	/// <summary>
	/// Chooses the expanded or native layout by matching the input's byte size, rounded up to even,
	/// against all frames. Example: with 2 frames, expanded 300 bytes and native 200, a ushort[200]
	/// is 400 bytes. That misses 600 but matches 400, so each frame is 200 bytes, or 100 elements.
	/// </summary>
	internal virtual void WriteSamples<T>(T[] val, DicomDataSet ds)
		where T : struct
	{
		uint nativeFrameLength = ds.NativeFrameLength;
		uint expandedFrameLength = ds.ExpandedFrameLength;
		int frameCount = ds.FrameCount;
		int sampleSize = Marshal.SizeOf(typeof(T));
		bool flag = (frameCount * (long)expandedFrameLength + 1L & -2L) == (long)(val.Length * sampleSize + 1 & -2);
		uint frameLength;
		bool isNative;
		if (flag)
		{
			frameLength = expandedFrameLength;
			isNative = false;
		}
		else
		{
			// Otherwise the input must match the native size of all frames, with both sides
			// rounded up to even.
			flag = (frameCount * (long)nativeFrameLength + 1L & -2L) == (long)(val.Length * sampleSize + 1 & -2);
			frameLength = nativeFrameLength;
			isNative = true;
		}
		// The input size matches neither layout.
		if (!flag)
			throw new DicomException(501);

		EmitFrames(frameCount, ds);
		// A single frame is stored as the whole input array, without splitting or copying.
		if (frameCount == 1)
		{
			StoreFrameData(val, 0, ds);
		}
		else
		{
			for (int frame = 0; frame < frameCount; frame++)
			{
				// frame*frameLength is multiplied before dividing by sampleSize, giving the
				// element offset; in the example, frame 1 starts at element 100.
				T[] frameData = DicomUtilities.AllocateArray<T>((long)frameLength / sampleSize);
				DicomUtilities.CopyBlock<T>(val, frame * (long)frameLength / sampleSize, frameData, 0, (long)frameLength / sampleSize);
				StoreFrameData(frameData, frame, ds);
			}
		}
		// Only the native layout gets the finishing call; expanded data gets none.
		if (isNative)
			FinishFrames(ds);
	}

	/// <summary>
	/// Returns the sum of the codec transfer results. For 1-bit data, expectedLength is
	/// (bitsPerFrame*frames+15)/8 cleared to even, so 100 bits over 3 frames gives 38. Otherwise it
	/// is the native frames' total, rounded up to even.
	/// </summary>
	internal override uint WriteElement(DicomCodec readfragment, ScanMode mode, DicomDataSet ds, uint length)
	{
		uint result = 0U;
		bool shouldBe422 = ds.ShouldBe422;
		uint nativeFrameLength = ds.NativeFrameLength;
		int frameCount = ds.FrameCount;
		uint expectedLength;
		if (ds.BitsAllocated <= 1)
			expectedLength = (uint)((ds.BasicExpandedFrameLengthInBits * (long)frameCount + 15L) / 8L & -2L);
		else
			expectedLength = (uint)((nativeFrameLength * (long)frameCount + 1L) & -2L);

		// Short data throws only when the ValidatePixelLength setting (default 1) is nonzero and
		// the codec depth is zero or less. Otherwise a warning is logged and the whole length is
		// read as one frame.
		if (length < expectedLength)
		{
			IsActive = true;
			if (WelroVo.DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && readfragment.GetDepth() <= 0)
				throw new DicomException(502);
			Logger.LogMessage((Loggable)readfragment, LogLevel.L_WARN, "Pixel data appears short");
			nativeFrameLength = length;
			frameCount = 1;
		}

		if (mode == ScanMode.Default)
		{
			EmitFrames(frameCount, ds);
			for (int frame = 0; frame < frameCount; frame++)
			{
				// The element width follows BitsAllocated: bytes up to 8, 16-bit words up to 16,
				// and 32-bit words above that.
				if (ds.BitsAllocated <= 8)
				{
					byte[] bytes = null;
					result += readfragment.TransferByteArrayChecked(mode, ref bytes, nativeFrameLength, ReadOptions.a, GetSyntaxCode(ds));
					StoreFrameData(bytes, frame, ds);
				}
				else if (ds.BitsAllocated <= 16)
				{
					ushort[] shorts = null;
					result += readfragment.TransferUInt16Array(mode, ref shorts, nativeFrameLength, ReadOptions.a);
					StoreFrameData(shorts, frame, ds);
				}
				else
				{
					uint[] ints = null;
					result += readfragment.TransferUInt32Array(mode, ref ints, nativeFrameLength, ReadOptions.a);
					StoreFrameData(ints, frame, ds);
				}
			}
			// Anything past frameCount*nativeFrameLength is read as padding, so the total covers
			// the whole element length.
			if (nativeFrameLength * (long)frameCount < length)
			{
				byte[] padding = null;
				result += readfragment.TransferByteArrayChecked(mode, ref padding, (uint)(length - nativeFrameLength * (long)frameCount), ReadOptions.a, 1U);
			}
			// Uses ShouldBe422 as it was read at the start of the method.
			if (shouldBe422)
				FinishFrames(ds);
		}
		else if (mode == ScanMode.Small || mode == ScanMode.Large)
		{
			result += WriteEncapsulatedFrames(readfragment, mode, ds);
		}
		else
		{
			// Other modes read nothing and only count the element length.
			result += length;
		}
		return result;
	}

	/// <summary>
	/// Dispatches on the runtime type of input, and null or any unlisted type throws code 26.
	/// Array[] is checked first and must hold exactly FrameCount frames, or code 503 is thrown.
	/// </summary>
	public void ConvertArrayToFrames(object input, string syntax, DicomDataSet ds, bool fromPixelData)
	{
		byte[] inputBytes = input as byte[];
		if (input is Array[])
		{
			Array[] frames = input as Array[];
			if (frames.Length == ds.FrameCount)
			{
				StoreFrameArrays(frames, ds);
				return;
			}
			throw new DicomException((DicomCodec)null, 503);
		}
		else if (input is byte[] && !fromPixelData)
		{
			WriteSamples<byte>(inputBytes, ds);
		}
		else if (input is byte[])
		{
			// Pixel data input is copied into a new buffer before the frames are stored.
			int length = inputBytes.Length;
			byte[] values = DicomUtilities.AllocateBytes(length);
			Array.Copy((Array)inputBytes, (Array)values, length);
			WriteSamples<byte>(values, ds);
		}
		else if (input is byte[,])
		{
			// Multi-dimensional arrays are flattened with the first index varying fastest, so a
			// [2,3] array yields [0,0], [1,0], [0,1], [1,1] and so on.
			byte[,] variable1 = input as byte[,];
			byte[] values = DicomUtilities.AllocateBytes(variable1.Length);
			uint position = 0U;
			for (int index1 = variable1.GetLowerBound(1); index1 <= variable1.GetUpperBound(1); ++index1)
			{
				for (int index2 = variable1.GetLowerBound(0); index2 <= variable1.GetUpperBound(0); ++index2)
					values[(int)position++] = variable1[index2, index1];
			}
			WriteSamples<byte>(values, ds);
		}
		else if (input is byte[,,])
		{
			byte[,,] variable3 = input as byte[,,];
			byte[] values = DicomUtilities.AllocateBytes(variable3.Length);
			uint position = 0U;
			for (int index1 = variable3.GetLowerBound(2); index1 <= variable3.GetUpperBound(2); ++index1)
			{
				for (int index2 = variable3.GetLowerBound(1); index2 <= variable3.GetUpperBound(1); ++index2)
				{
					for (int index3 = variable3.GetLowerBound(0); index3 <= variable3.GetUpperBound(0); ++index3)
						values[(int)position++] = variable3[index3, index2, index1];
				}
			}
			WriteSamples<byte>(values, ds);
		}
		else if (input is ushort[])
		{
			// One-dimensional ushort and uint arrays are passed on without copying.
			ushort[] values = input as ushort[];
			WriteSamples<ushort>(values, ds);
		}
		else if (input is ushort[,])
		{
			ushort[,] variable1 = input as ushort[,];
			ushort[] values = DicomUtilities.AllocateUShorts((long)variable1.Length);
			uint position = 0U;
			for (int index1 = variable1.GetLowerBound(1); index1 <= variable1.GetUpperBound(1); ++index1)
			{
				for (int index2 = variable1.GetLowerBound(0); index2 <= variable1.GetUpperBound(0); ++index2)
					values[(int)position++] = variable1[index2, index1];
			}
			WriteSamples<ushort>(values, ds);
		}
		else if (input is ushort[,,])
		{
			ushort[,,] variable3 = input as ushort[,,];
			ushort[] values = DicomUtilities.AllocateUShorts((long)variable3.Length);
			uint position = 0U;
			for (int index1 = variable3.GetLowerBound(2); index1 <= variable3.GetUpperBound(2); ++index1)
			{
				for (int index2 = variable3.GetLowerBound(1); index2 <= variable3.GetUpperBound(1); ++index2)
				{
					for (int index3 = variable3.GetLowerBound(0); index3 <= variable3.GetUpperBound(0); ++index3)
						values[(int)position++] = variable3[index3, index2, index1];
				}
			}
			WriteSamples<ushort>(values, ds);
		}
		else if (input is uint[])
		{
			uint[] values = input as uint[];
			WriteSamples<uint>(values, ds);
		}
		else if (input is uint[,])
		{
			uint[,] variable1 = input as uint[,];
			uint[] values = DicomUtilities.AllocateUInts((long)variable1.Length);
			uint position = 0U;
			for (int index1 = variable1.GetLowerBound(1); index1 <= variable1.GetUpperBound(1); ++index1)
			{
				for (int index2 = variable1.GetLowerBound(0); index2 <= variable1.GetUpperBound(0); ++index2)
					values[(int)position++] = variable1[index2, index1];
			}
			WriteSamples<uint>(values, ds);
		}
		else if (input is uint[,,])
		{
			uint[,,] variable3 = input as uint[,,];
			uint[] values = DicomUtilities.AllocateUInts((long)variable3.Length);
			uint position = 0U;
			for (int index1 = variable3.GetLowerBound(2); index1 <= variable3.GetUpperBound(2); ++index1)
			{
				for (int index2 = variable3.GetLowerBound(1); index2 <= variable3.GetUpperBound(1); ++index2)
				{
					for (int index3 = variable3.GetLowerBound(0); index3 <= variable3.GetUpperBound(0); ++index3)
						values[(int)position++] = variable3[index3, index2, index1];
				}
			}
			WriteSamples<uint>(values, ds);
		}
		else
		{
			throw new DicomException((DicomCodec)null, 26);
		}
	}
}
