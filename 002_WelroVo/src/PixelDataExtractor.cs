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

	public void Receive(object pixels, string syntax, WelroVo.DicomDataSet dataSet, bool copy)
	{
		Array[] array = pixels as Array[];
		if (array != null)
		{
			// A frame array must hold exactly one entry per frame; any other count raises error
			// 503.
			if (array.Length == dataSet.FrameCount)
			{
				this.ProcessFrameArrays(array, dataSet);
				return;
			}
			throw new DicomException((DataElementCodec)null, 503);
		}
		byte[] array14 = pixels as byte[];
		if (array14 != null)
		{
			// A byte buffer is copied only when copy is set; ushort and uint buffers are passed on
			// as they are.
			if (!copy)
			{
				this.ProcessTypedFrames<byte>(array14, dataSet);
				return;
			}
			int num16 = array14.Length;
			byte[] array15 = DicomHelpers.CreateByteArray((long)num16);
			Array.Copy(array14, array15, num16);
			this.ProcessTypedFrames<byte>(array15, dataSet);
			return;
		}
		byte[,] array2 = pixels as byte[,];
		if (array2 != null)
		{
			byte[] array3 = DicomHelpers.CreateByteArray((long)array2.Length);
			uint num = 0u;
			// The first index varies fastest, so the buffer is filled in column-major order rather
			// than the row-major order of a C# array.
			for (int i = array2.GetLowerBound(1); i <= array2.GetUpperBound(1); i++)
			{
				for (int j = array2.GetLowerBound(0); j <= array2.GetUpperBound(0); j++)
				{
					array3[num] = array2[j, i];
					num += 1u;
				}
			}
			this.ProcessTypedFrames<byte>(array3, dataSet);
			return;
		}
		byte[,,] array4 = pixels as byte[,,];
		if (array4 != null)
		{
			byte[] array5 = DicomHelpers.CreateByteArray((long)array4.Length);
			uint num2 = 0u;
			// For three dimensions the last index is the outermost and the first is the innermost,
			// matching the two-dimensional case.
			for (int k = array4.GetLowerBound(2); k <= array4.GetUpperBound(2); k++)
			{
				for (int l = array4.GetLowerBound(1); l <= array4.GetUpperBound(1); l++)
				{
					for (int m = array4.GetLowerBound(0); m <= array4.GetUpperBound(0); m++)
					{
						array5[num2] = array4[m, l, k];
						num2 += 1u;
					}
				}
			}
			this.ProcessTypedFrames<byte>(array5, dataSet);
			return;
		}
		ushort[] array16 = pixels as ushort[];
		if (array16 != null)
		{
			this.ProcessTypedFrames<ushort>(array16, dataSet);
			return;
		}
		ushort[,] array8 = pixels as ushort[,];
		if (array8 != null)
		{
			ushort[] array9 = DicomHelpers.CreateUShortArray((long)array8.Length);
			uint num6 = 0u;
			for (int num7 = array8.GetLowerBound(1); num7 <= array8.GetUpperBound(1); num7++)
			{
				for (int num8 = array8.GetLowerBound(0); num8 <= array8.GetUpperBound(0); num8++)
				{
					array9[num6] = array8[num8, num7];
					num6 += 1u;
				}
			}
			this.ProcessTypedFrames<ushort>(array9, dataSet);
			return;
		}
		ushort[,,] array6 = pixels as ushort[,,];
		if (array6 != null)
		{
			ushort[] array7 = DicomHelpers.CreateUShortArray((long)array6.Length);
			uint num3 = 0u;
			for (int n = array6.GetLowerBound(2); n <= array6.GetUpperBound(2); n++)
			{
				for (int num4 = array6.GetLowerBound(1); num4 <= array6.GetUpperBound(1); num4++)
				{
					for (int num5 = array6.GetLowerBound(0); num5 <= array6.GetUpperBound(0); num5++)
					{
						array7[num3] = array6[num5, num4, n];
						num3 += 1u;
					}
				}
			}
			this.ProcessTypedFrames<ushort>(array7, dataSet);
			return;
		}
		uint[] array17 = pixels as uint[];
		if (array17 != null)
		{
			this.ProcessTypedFrames<uint>(array17, dataSet);
			return;
		}
		uint[,] array12 = pixels as uint[,];
		if (array12 != null)
		{
			uint[] array13 = DicomHelpers.CreateUIntArray((long)array12.Length);
			uint num13 = 0u;
			for (int num14 = array12.GetLowerBound(1); num14 <= array12.GetUpperBound(1); num14++)
			{
				for (int num15 = array12.GetLowerBound(0); num15 <= array12.GetUpperBound(0); num15++)
				{
					array13[num13] = array12[num15, num14];
					num13 += 1u;
				}
			}
			this.ProcessTypedFrames<uint>(array13, dataSet);
			return;
		}
		uint[,,] array10 = pixels as uint[,,];
		if (array10 != null)
		{
			uint[] array11 = DicomHelpers.CreateUIntArray((long)array10.Length);
			uint num9 = 0u;
			for (int num10 = array10.GetLowerBound(2); num10 <= array10.GetUpperBound(2); num10++)
			{
				for (int num11 = array10.GetLowerBound(1); num11 <= array10.GetUpperBound(1); num11++)
				{
					for (int num12 = array10.GetLowerBound(0); num12 <= array10.GetUpperBound(0); num12++)
					{
						array11[num9] = array10[num12, num11, num10];
						num9 += 1u;
					}
				}
			}
			this.ProcessTypedFrames<uint>(array11, dataSet);
			return;
		}
		// Only byte, ushort and uint arrays of rank 1 to 3, or an Array[] of frames, are accepted.
		throw new DicomException((DataElementCodec)null, 26);
	}

	internal override bool TryGetFrame(int frame, out PixelData2 data, PixelRequest request, WelroVo.DicomDataSet dataSet)
	{
		data = null;
		return false;
	}

	internal virtual void ProcessFrameAt(PixelData2 data, int frame, int count, WelroVo.DicomDataSet dataSet, PixelRequest request)
	{
		this.ProcessFrame(data.Pixels, frame - 1, dataSet);
	}

	internal virtual void ProcessTypedFrames<T>(T[] pixels, WelroVo.DicomDataSet dataSet) where T : struct
	{
		uint num = dataSet.NativeFrameLength;
		uint expandedFrameLength = dataSet.ExpandedFrameLength;
		int frameCount = dataSet.FrameCount;
		int elementSize = Marshal.SizeOf(typeof(T));
		// The length check compares byte counts rounded up to even, because pixel data is padded
		// to an even length; for example 3 frames of 5 bytes (15) match a 16-byte buffer.
		bool flag = ((long)frameCount * expandedFrameLength + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
		uint num2;
		bool flag2;
		if (flag)
		{
			num2 = expandedFrameLength;
			flag2 = false;
		}
		else
		{
			// The fallback accepts a buffer sized for all native frames, and the frames are then
			// split by native length, after which ProcessUncompressed is called.
			flag = ((long)frameCount * num + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
			num2 = num;
			flag2 = true;
		}
		if (!flag)
		{
			// This is raised only when the buffer matches neither the expanded size of all frames
			// nor the native frame length.
			throw new DicomException(501);
		}
		this.ProcessFrames(frameCount, dataSet);
		if (frameCount == 1)
		{
			// A single frame is passed without copying, so the handler receives the caller's array
			// itself, unless Receive copied it first.
			this.ProcessFrame(pixels, 0, dataSet);
		}
		else
		{
			for (int i = 0; i < frameCount; i++)
			{
				// Each frame gets its own array of num2 / elementSize elements; for example a
				// 512-byte frame of ushort gives 256 elements, starting at element i * 256.
				// The frame keeps the caller's element type, so short[] data read as ushort[] stays short[].
				T[] array = (T[])Array.CreateInstance(pixels.GetType().GetElementType(), (long)num2 / elementSize);
				DicomHelpers.CopyElements<T>(pixels, i * (long)num2 / elementSize, array, 0, (long)num2 / elementSize);
				this.ProcessFrame(array, i, dataSet);
			}
		}
		if (flag2)
		{
			this.ProcessUncompressed(dataSet);
		}
	}

	internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, WelroVo.DicomDataSet dataSet, uint length)
	{
		bool shouldBe = dataSet.ShouldBe422;
		uint num2 = dataSet.NativeFrameLength;
		// A zero native length is replaced by the stated element length only when the
		// "UseStatedPixelLength" setting is enabled.
		if (num2 == 0u && DicomGlobal.GetRegWord("UseStatedPixelLength") > 0)
		{
			num2 = length;
		}
		int frameCount = dataSet.FrameCount;
		uint expectedLength;
		if (dataSet.BitsAllocated <= 1)
		{
			// For 1-bit data the bit count is rounded up to whole bytes and then down to even; for
			// example 100 bits over 1 frame give (100+15)/8 = 14 bytes.
			expectedLength = (uint)(((long)dataSet.BasicExpandedFrameLengthInBits * frameCount + 15L) / 8L & -2L);
		}
		else
		{
			expectedLength = (uint)((long)num2 * frameCount + 1L & -2L);
		}
		if (length < expectedLength)
		{
			this.isCached = true;
			// Short data is rejected only at the top nesting level while validation is enabled;
			// otherwise the whole stated length is read as one frame.
			if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && codec.GetNestingLevel() <= 0)
			{
				throw new DicomException(502);
			}
			Logger.LogMessage((ILoggable)codec, LogLevel.L_WARN, "Pixel data appears short");
			num2 = length;
			frameCount = 1;
		}
		uint num = 0u;
		// Any mode other than Default reads the data without building per-frame arrays, so
		// ProcessFrames and ProcessFrame are not called.
		if (mode != ScanMode.Default)
		{
			if (mode == ScanMode.Small || mode == ScanMode.Large)
			{
				num += this.TransferFrames(codec, mode, dataSet);
			}
			else
			{
				num += length;
			}
			return num;
		}
		this.ProcessFrames(frameCount, dataSet);
		// PixelRepresentation 0 marks unsigned samples, so the buffers use unsigned element types.
		bool flag = dataSet.PixelRepresentation == 0;
		for (int i = 0; i < frameCount; i++)
		{
			Array array;
			if (dataSet.BitsAllocated <= 8)
			{
				array = DicomHelpers.CreateArray<byte>((long)num2);
			}
			else if (dataSet.BitsAllocated <= 16)
			{
				if (flag)
				{
					array = DicomHelpers.CreateArray<ushort>((long)(num2 / 2u));
				}
				else
				{
					array = DicomHelpers.CreateArray<short>((long)(num2 / 2u));
				}
			}
			else if (flag)
			{
				array = DicomHelpers.CreateArray<uint>((long)(num2 / 4u));
			}
			else
			{
				array = DicomHelpers.CreateArray<int>((long)(num2 / 4u));
			}
			int position = 0;
			uint frameOffset = codec.isBigEndian ? (uint)this.GetFrameLength(dataSet) : 0u;
			num += codec.WriteArray(mode, array, ref position, num2, TagKind.Default2, frameOffset);
			this.ProcessFrame(array, i, dataSet);
			AssociationWorker worker = codec as AssociationWorker;
			// Frame events are raised only for the outer data set, and numbering starts at 1.
			if (worker != null && codec.GetNestingLevel() == 0)
			{
				DicomServer server = worker.CurrentServer();
				if (server != null)
				{
					server.RaiseFrameReceived(worker.GetAbstractSyntaxes, i + 1, dataSet);
				}
			}
		}
		// Bytes left beyond the frames, such as padding, are still read so that the stream stays
		// aligned with the next element.
		if ((long)num2 * frameCount < (long)length)
		{
			long remaining = (long)length - (long)num2 * frameCount;
			byte[] buffer = DicomHelpers.CreateArray<byte>(remaining);
			int bufferPosition = 0;
			num += codec.WriteArray(mode, buffer, ref bufferPosition, (uint)remaining, TagKind.Default2, 0u);
		}
		if (shouldBe)
		{
			this.ProcessUncompressed(dataSet);
		}
		return num;
	}
}
