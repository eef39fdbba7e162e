/*
 * Turns pixel values into per-frame arrays that derived classes store. The values come either as
 * managed arrays passed to OnChange or as bytes read from a codec in ReadPixelBytes. OnChange
 * turns each accepted array shape into one flat typed array, or a set of per-frame arrays, and
 * hands it on. StoreFrames checks the total size against the data set's frame lengths, calls
 * BeginFrames once, then StoreFrame for each frame, and finally CopyRaw when the native frame
 * length was used. ReadPixelBytes follows the same BeginFrames-then-StoreFrame order while pulling
 * each frame from the codec.
 */
using System;
using System.Runtime.InteropServices;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataCopier : FrameReaderBase, ISetObserver
{
	#region Protected Abstract Methods
	/// <summary>
	/// Called once, before any StoreFrame call, with the number of frames about to be stored.
	/// </summary>
	protected abstract void BeginFrames(int frameCount, DicomDataSet dataSet);

	/// <summary>
	/// frameIndex is zero-based here, even where the caller counts frames from one.
	/// </summary>
	protected abstract void StoreFrame(Array frame, int frameIndex, DicomDataSet dataSet);

	/// <summary>
	/// Runs after all frames are stored, either when StoreFrames fell back to native frame lengths
	/// or when ReadPixelBytes finds ShouldBe422 set.
	/// </summary>
	protected abstract void CopyRaw(DicomDataSet dataSet);

	protected abstract void StoreFrameArrays(Array[] frames, DicomDataSet dataSet);
	#endregion

	#region Public Methods
	public void OnChange(object value, string name, DicomDataSet dataSet, bool copy)
	{
		// Per-frame arrays are checked first; their count must equal FrameCount exactly, or
		// exception 503 is raised.
		if (value is Array[])
		{
			Array[] frames = (value as Array[]);
			if (frames.Length != dataSet.FrameCount)
			{
				throw new DicomException((DicomDataCodec)null, 503);
			}
			StoreFrameArrays(frames, dataSet);
		}
		else 
		{
			if (value is byte[,])
			{
				byte[,] byteMatrix = (value as byte[,]);
				byte[] byteOutput = DicomUtilities.CreateByteArray(byteMatrix.Length);
				uint index = 0u;
				// Flattens the matrix with the row index varying fastest. A 2x3 matrix comes out
				// as [0,0],[1,0],[0,1],[1,1],[0,2],[1,2]. Bounds come from GetLowerBound and
				// GetUpperBound, so non-zero-based arrays work too.
				for (int column = byteMatrix.GetLowerBound(1); column <= byteMatrix.GetUpperBound(1); column++)
				{
					for (int row = byteMatrix.GetLowerBound(0); row <= byteMatrix.GetUpperBound(0); row++)
					{
						byteOutput[index++] = byteMatrix[row, column];
					}
				}
				StoreFrames<byte>(byteOutput, dataSet);
			}
			else 
			{
				if (value is byte[,,])
				{
					byte[,,] byteVolume = (value as byte[,,]);
					byte[] byteOutput = DicomUtilities.CreateByteArray(byteVolume.Length);
					uint index = 0u;
					// Row varies fastest, then column, then plane, so each plane ends up
					// contiguous in the output.
					for (int plane = byteVolume.GetLowerBound(2); plane <= byteVolume.GetUpperBound(2); plane++)
					{
						for (int column = byteVolume.GetLowerBound(1); column <= byteVolume.GetUpperBound(1); column++)
						{
							for (int row = byteVolume.GetLowerBound(0); row <= byteVolume.GetUpperBound(0); row++)
							{
								byteOutput[index++] = byteVolume[row, column, plane];
							}
						}
					}
					StoreFrames<byte>(byteOutput, dataSet);
				}
				else 
				{
					if (value is ushort[,])
					{
						ushort[,] ushortMatrix = (value as ushort[,]);
						ushort[] ushortOutput = DicomUtilities.CreateUShortArray(ushortMatrix.Length);
						uint index = 0u;
						for (int column = ushortMatrix.GetLowerBound(1); column <= ushortMatrix.GetUpperBound(1); column++)
						{
							for (int row = ushortMatrix.GetLowerBound(0); row <= ushortMatrix.GetUpperBound(0); row++)
							{
								ushortOutput[index++] = ushortMatrix[row, column];
							}
						}
						StoreFrames<ushort>(ushortOutput, dataSet);
					}
					else 
					{
						if (value is ushort[,,])
						{
							ushort[,,] ushortVolume = (value as ushort[,,]);
							ushort[] ushortOutput = DicomUtilities.CreateUShortArray(ushortVolume.Length);
							uint index = 0u;
							for (int plane = ushortVolume.GetLowerBound(2); plane <= ushortVolume.GetUpperBound(2); plane++)
							{
								for (int column = ushortVolume.GetLowerBound(1); column <= ushortVolume.GetUpperBound(1); column++)
								{
									for (int row = ushortVolume.GetLowerBound(0); row <= ushortVolume.GetUpperBound(0); row++)
									{
										ushortOutput[index++] = ushortVolume[row, column, plane];
									}
								}
							}
							StoreFrames<ushort>(ushortOutput, dataSet);
						}
						else 
						{
							if (value is uint[,])
							{
								uint[,] uintMatrix = (value as uint[,]);
								uint[] output = DicomUtilities.CreateUIntArray(uintMatrix.Length);
								uint index = 0u;
								for (int column = uintMatrix.GetLowerBound(1); column <= uintMatrix.GetUpperBound(1); column++)
								{
									for (int row = uintMatrix.GetLowerBound(0); row <= uintMatrix.GetUpperBound(0); row++)
									{
										output[index++] = uintMatrix[row, column];
									}
								}
								StoreFrames<uint>(output, dataSet);
							}
							else 
							{
								if (value is uint[,,])
								{
									uint[,,] uintVolume = (value as uint[,,]);
									uint[] output2 = DicomUtilities.CreateUIntArray(uintVolume.Length);
									uint index = 0u;
									for (int plane = uintVolume.GetLowerBound(2); plane <= uintVolume.GetUpperBound(2); plane++)
									{
										for (int column = uintVolume.GetLowerBound(1); column <= uintVolume.GetUpperBound(1); column++)
										{
											for (int row = uintVolume.GetLowerBound(0); row <= uintVolume.GetUpperBound(0); row++)
											{
												output2[index++] = uintVolume[row, column, plane];
											}
										}
									}
									StoreFrames<uint>(output2, dataSet);
								}
								else
								{
									if (value is byte[])
									{
										// The copy flag is honoured only for byte[]; ushort[] and
										// uint[] are passed on as the caller's own array.
										if (copy)
										{
											byte[] sourceArray = (byte[])value;
											int length = sourceArray.Length;
											byte[] destinationArray = DicomUtilities.CreateByteArray(length);
											Array.Copy(sourceArray, destinationArray, length);
											StoreFrames<byte>(destinationArray, dataSet);
										}
										else
										{
											StoreFrames<byte>((byte[])value, dataSet);
										}									
									}
									else
									{
										if (value is ushort[])
										{
											ushort[] ushortArray = (ushort[])value;
											StoreFrames<ushort>(ushortArray, dataSet);
										}
										else
										{
											if (value is uint[])
											{
												uint[] input = (uint[])value;
												StoreFrames<uint>(input, dataSet);
											}
											else
											{
												// Any other value type raises exception 26.
												throw new DicomException((DicomDataCodec)null, 26);
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}
	#endregion

	#region Internal Methods

	internal override bool TryResolveRequest(int frameNumber, out PixelFrame frame, PixelRequest request, DicomDataSet dataSet)
	{
		frame = null;
		return false;
	}

	internal virtual void StoreFrameAt(PixelFrame frame, int frameNumber, int index, DicomDataSet dataSet, PixelRequest request)
	{
		// Converts the one-based frameNumber into the zero-based index StoreFrame expects.
		StoreFrame(frame.v(), frameNumber - 1, dataSet);
	}

	internal virtual void StoreFrames<T>(T[] data, DicomDataSet dataSet) where T : struct
	{
		uint nativeFrameLength = dataSet.NativeFrameLength;
		uint expandedFrameLength = dataSet.ExpandedFrameLength;
		int frameCount = dataSet.FrameCount;
		int elementSize = Marshal.SizeOf(typeof(T));
		// Both byte counts are rounded up to even with +1 and &-2 before comparing. With 3 frames
		// of 5 bytes, 15 becomes 16, so a 15- or 16-byte array matches.
		bool lengthMatches = (frameCount * (long)expandedFrameLength + 1L & -2L) == (data.Length * elementSize + 1 & -2);
		uint frameLength;
		bool isNative;
		if (lengthMatches)
		{
			frameLength = expandedFrameLength;
			isNative = false;
		}
		else
		{
			// This is the fallback when the data does not fit frameCount expanded frames. The
			// whole array must then equal frameCount native frame lengths, rounded up to even, and the
			// frames are cut at nativeFrameLength.
			lengthMatches = (frameCount * (long)nativeFrameLength + 1L & -2L) == (data.Length * elementSize + 1 & -2);
			frameLength = nativeFrameLength;
			isNative = true;
		}
		if (!lengthMatches)
		{
			// Neither the expanded nor the native layout fits, so exception 501 is raised before
			// BeginFrames runs.
			throw new DicomException(501);
		}
		BeginFrames(frameCount, dataSet);
		// A single frame gets the whole input array, including any trailing pad element.
		if (frameCount == 1)
		{
			StoreFrame(data, 0, dataSet);
		}
		else
		{
			for (int i = 0; i < frameCount; i++)
			{
				// Each frame holds frameLength/elementSize elements starting at
				// i*frameLength/elementSize. For ushort frames of 512 bytes, that is 256 elements,
				// and frame 2 starts at element 512.
				T[] frame = DicomUtilities.CreateArray<T>((long)frameLength / elementSize);
				DicomUtilities.CopyTypedArray<T>(data, i * (long)frameLength / elementSize, frame, 0, (long)frameLength / elementSize);
				StoreFrame(frame, i, dataSet);
			}
		}
		if (isNative)
		{
			CopyRaw(dataSet);
		}
	}

	internal override uint ReadPixelBytes(DicomDataCodec codec, Priority2 mode, DicomDataSet dataSet, uint length)
	{
		bool shouldBe = dataSet.ShouldBe422;
		uint nativeFrameLength = dataSet.NativeFrameLength;
		int frameCount = dataSet.FrameCount;
		uint expectedLength;
		if (dataSet.BitsAllocated <= 1)
		{
			// At one bit or less per sample, the size comes from the total bit count, rounded up
			// to whole bytes and then down to even. For 3 frames of 100 bits: (300+15)/8 = 39,
			// then &-2 gives 38.
			expectedLength = (uint)(((long)dataSet.BasicExpandedFrameLengthInBits * frameCount + 15L) / 8L & -2L);
		}
		else
		{
			// Otherwise the size is the native frame length times frame count, rounded up to an
			// even number of bytes.
			expectedLength = (uint)((long)nativeFrameLength * frameCount + 1L & -2L);
		}
		// Short data raises 502 when the ValidatePixelLength setting (default 1) is non-zero and
		// the codec has no positive read limit. Otherwise it logs a warning and reads everything
		// available as a single frame of that length.
		if (length < expectedLength)
		{
			pu = true;
			if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && codec.GetReadLimit() <= 0)
			{
				throw new DicomException(502);
			}
			Logger.Log(codec, LogLevel.L_WARN, "Pixel data appears short");
			nativeFrameLength = length;
			frameCount = 1;
		}
		uint bytesRead = 0u;
		// In Lowest mode, frames are read one by one. BitsAllocated picks the element type: uint
		// above 16, ushort from 9 to 16, byte at 8 or less.
		if (mode == Priority2.Lowest)
		{
			BeginFrames(frameCount, dataSet);
			for (int i = 0; i < frameCount; i++)
			{
				if (dataSet.BitsAllocated > 8)
				{
					if (dataSet.BitsAllocated > 16)
					{
						uint[] array = null;
						bytesRead += codec.ReadUIntArrayValue(mode, ref array, nativeFrameLength, ReadOptions.a);
						StoreFrame(array, i, dataSet);
					}
					else
					{
						ushort[] array2 = null;
						bytesRead += codec.ReadUShortArrayValue(mode, ref array2, nativeFrameLength, ReadOptions.a);
						StoreFrame(array2, i, dataSet);
					}
				}
				else
				{
					byte[] array3 = null;
					bytesRead += codec.ReadByteArrayValue(mode, ref array3, nativeFrameLength, ReadOptions.a, b(dataSet));
					StoreFrame(array3, i, dataSet);
				}
			}
			// Consumes any bytes left beyond the frames and counts them in the result. With one
			// 15-byte frame and length 16, one extra byte is read.
			if ((long)nativeFrameLength * frameCount < length)
			{
				byte[] padding = null;
				bytesRead += codec.ReadByteArrayValue(mode, ref padding, (uint)(length - (long)nativeFrameLength * frameCount), ReadOptions.a, 1u);
			}
			if (shouldBe)
			{
				CopyRaw(dataSet);
			}
		}
		else
		{
			// Low and Highest delegate reading to af. Any other mode reads nothing here and
			// reports the full length as consumed.
			if (mode == Priority2.Low || mode == Priority2.Highest)
			{
				bytesRead += af(codec, mode, dataSet);
			}
			else
			{
				bytesRead += length;
			}
		}
		return bytesRead;
	}
	#endregion
}
