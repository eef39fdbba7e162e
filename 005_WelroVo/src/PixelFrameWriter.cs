/*
 * Takes pixel data in several array shapes and element types, turns it into a flat buffer, cuts
 * that buffer into frames and hands each frame to the subclass hooks. WritePixelData picks a path
 * from the runtime type of its input and flattens multidimensional arrays. WriteTypedPixels checks
 * the total size against the data set's expanded or native frame length. GetDataLength feeds
 * frames read from a codec through the same hooks. On these paths the hooks run in order:
 * ProcessFrames with the frame count, then StoreFrameData once per zero-based frame, then
 * FinalizeFrames only in particular cases.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelFrameWriter : NativePixelReaderBase, IFrameCache
{
	protected abstract void ProcessFrames(int frameCount, DicomDataSet dataSet);

	protected abstract void StoreFrameData(Array data, int frame, DicomDataSet dataSet);

	protected abstract void FinalizeFrames(DicomDataSet dataSet);

	protected abstract void StoreFrameSet(Array[] frames, DicomDataSet dataSet);

	public void WritePixelData(object data, string format, DicomDataSet dataSet, bool copyData)
	{
		// An array of arrays counts as one array per frame; its length must equal FrameCount
		// exactly or error 503 is thrown, and it goes to StoreFrameSet without ProcessFrames or
		// any size check.
		if (data is Array[])
		{
			Array[] frames = (Array[])data;
			if (frames.Length != dataSet.FrameCount)
			{
				throw new DicomException((DicomElementCodec)null, 503);
			}
			this.StoreFrameSet(frames, dataSet);
		}
		else
		{
			// Without copyData the caller's byte array itself is passed on. copyData is only
			// looked at for byte[]; ushort[] and uint[] are passed as given.
			if (data is byte[] && !copyData)
			{
				this.WriteTypedPixels<byte>((byte[])data, dataSet);
			}
			else
			{
				if (data is byte[])
				{
					byte[] source = (byte[])data;
					int count = source.Length;
					byte[] copy = ArrayFactory.g((long)count);
					Array.Copy(source, copy, count);
					this.WriteTypedPixels<byte>(copy, dataSet);
				}
				else
				{
					if (data is byte[,])
					{
						byte[,] source = (byte[,])data;
						byte[] flat = ArrayFactory.g((long)source.Length);
						uint index = 0u;
						// Dimension 0 varies fastest, so a [2,3] array is read as
						// [0,0],[1,0],[0,1],[1,1],[0,2],[1,2]. Looping from GetLowerBound to
						// GetUpperBound also handles arrays whose bounds do not start at zero.
						for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
						{
							for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
							{
								flat[index++] = source[j, i];
							}
						}
						this.WriteTypedPixels<byte>(flat, dataSet);
					}
					else
					{
						if (data is byte[,,])
						{
							byte[,,] source = (byte[,,])data;
							byte[] flat = ArrayFactory.g((long)source.Length);
							uint index = 0u;
							// Dimension 0 changes fastest, then dimension 1, then dimension 2.
							for (int k = source.GetLowerBound(2); k <= source.GetUpperBound(2); k++)
							{
								for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
								{
									for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
									{
										flat[index++] = source[j, i, k];
									}
								}
							}
							this.WriteTypedPixels<byte>(flat, dataSet);
						}
						else
						{
							if (data is ushort[])
							{
								this.WriteTypedPixels<ushort>((ushort[])data, dataSet);
							}
							else
							{
								if (data is ushort[,])
								{
									ushort[,] source = (ushort[,])data;
									ushort[] flat = ArrayFactory.e((long)source.Length);
									uint index = 0u;
									for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
									{
										for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
										{
											flat[index++] = source[j, i];
										}
									}
									this.WriteTypedPixels<ushort>(flat, dataSet);
								}
								else
								{
									if (data is ushort[,,])
									{
										ushort[,,] source = (ushort[,,])data;
										ushort[] flat = ArrayFactory.e((long)source.Length);
										uint index = 0u;
										for (int k = source.GetLowerBound(2); k <= source.GetUpperBound(2); k++)
										{
											for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
											{
												for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
												{
													flat[index++] = source[j, i, k];
												}
											}
										}
										this.WriteTypedPixels<ushort>(flat, dataSet);
									}
									else
									{
										if (data is uint[])
										{
											this.WriteTypedPixels<uint>((uint[])data, dataSet);
										}
										else
										{
											if (data is uint[,])
											{
												uint[,] source = (uint[,])data;
												uint[] flat = ArrayFactory.c((long)source.Length);
												uint index = 0u;
												for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
												{
													for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
													{
														flat[index++] = source[j, i];
													}
												}
												this.WriteTypedPixels<uint>(flat, dataSet);
											}
											else
											{
												if (data is uint[,,])
												{
													uint[,,] source = (uint[,,])data;
													uint[] flat = ArrayFactory.c((long)source.Length);
													uint index = 0u;
													for (int k = source.GetLowerBound(2); k <= source.GetUpperBound(2); k++)
													{
														for (int i = source.GetLowerBound(1); i <= source.GetUpperBound(1); i++)
														{
															for (int j = source.GetLowerBound(0); j <= source.GetUpperBound(0); j++)
															{
																flat[index++] = source[j, i, k];
															}
														}
													}
													this.WriteTypedPixels<uint>(flat, dataSet);
												}
												else
												{
													// Any other input reaches this throw, including
													// null, because every `is` test fails for null.
													throw new DicomException((DicomElementCodec)null, 26);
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
	}

	/// <summary>
	/// Always reports that no frame is available.
	/// </summary>
	internal override bool TryGetPixelFrame(int frame, out PixelSurface surface, PixelRequest request, DicomDataSet dataSet)
	{
		surface = null;
		return false;
	}

	/// <summary>
	/// The frame argument is one-based here and becomes zero-based for StoreFrameData.
	/// </summary>
	internal virtual void WriteFrame(PixelSurface surface, int frame, int count, DicomDataSet dataSet, PixelRequest request)
	{
		this.StoreFrameData(surface.Pixels(), frame - 1, dataSet);
	}

	internal virtual void WriteTypedPixels<T>(T[] pixels, DicomDataSet dataSet) where T : struct
	{
		uint nativeLength = (uint)dataSet.NativeFrameLength;
		uint expandedLength = (uint)dataSet.ExpandedFrameLength;
		int frameCount = dataSet.FrameCount;
		int elementSize = Marshal.SizeOf(typeof(T));
		uint frameLength;
		bool isNative;
		// Both sides are byte counts rounded up to an even number by (x + 1) & -2. For 3 frames of
		// 5 bytes, 15 becomes 16, so a byte array of 15 or 16 elements matches. The expanded
		// length is tried first, so when both lengths are equal the expanded branch wins and
		// FinalizeFrames is skipped.
		bool matches = (frameCount * (long)(ulong)expandedLength + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
		if (matches)
		{
			frameLength = expandedLength;
			isNative = false;
		}
		else
		{
			// The native check compares against one frame's native length times the frame count.
			matches = (frameCount * (long)(ulong)nativeLength + 1L & -2L) == (pixels.Length * elementSize + 1 & -2);
			frameLength = nativeLength;
			isNative = true;
		}
		if (!matches)
		{
			// This throw happens before any hook is called, so the subclass sees no partial write.
			throw new DicomException(501);
		}
		this.ProcessFrames(frameCount, dataSet);
		// A single frame receives the whole input array, including any padding element. With
		// several frames, each frame gets its own copied slice.
		if (frameCount == 1)
		{
			this.StoreFrameData(pixels, 0, dataSet);
		}
		else
		{
			// Division by elementSize turns the byte length into an element count. For example,
			// 512 bytes of ushort gives 256 elements, and frame 2 starts at element 512.
			long elementsPerFrame = (long)(ulong)frameLength / elementSize;
			for (int frame = 0; frame < frameCount; frame++)
			{
				T[] framePixels = ArrayFactory.h<T>(elementsPerFrame);
				ArrayFactory.a<T>(pixels, frame * (long)(ulong)frameLength / elementSize, framePixels, 0, elementsPerFrame);
				this.StoreFrameData(framePixels, frame, dataSet);
			}
		}
		// Only input that matched the native length is finalized.
		if (isNative)
		{
			this.FinalizeFrames(dataSet);
		}
	}

	/// <summary>
	/// Reads `length` bytes of pixel data from the codec and returns the number of bytes
	/// transferred.
	/// </summary>
	internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
	{
		bool finalize = dataSet.ShouldBe422;
		uint frameLength = (uint)dataSet.NativeFrameLength;
		int frameCount = dataSet.FrameCount;
		uint expectedLength;
		uint total;
		if (dataSet.BitsAllocated <= 1)
		{
			// For 1-bit data the size is counted in bits, converted to bytes and rounded up to
			// even. For example, 100 bits gives (100 + 15) / 8 = 14.
			expectedLength = (uint)(((long)dataSet.BasicExpandedFrameLengthInBits * frameCount + 15L) / 8L & -2L);
		}
		else
		{
			expectedLength = (uint)((long)(ulong)frameLength * frameCount + 1L & -2L);
		}
		// When the data is short it is marked Cached. It throws 502 when the ValidatePixelLength
		// setting (default 1) is nonzero and codec.Depth is 0 or less. Otherwise it logs a warning
		// and treats the whole element as one frame of `length`.
		if (length < expectedLength)
		{
			Cached = true;
			if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && codec.Depth <= 0)
			{
				throw new DicomException(502);
			}
			LogWriter.LogMessage((Loggable)codec, LogLevel.L_WARN, "Pixel data appears short");
			frameLength = length;
			frameCount = 1;
		}
		total = 0u;
		if (alignment == Alignment2.Left)
		{
			this.ProcessFrames(frameCount, dataSet);
			for (int frame = 0; frame < frameCount; frame++)
			{
				// The element type follows BitsAllocated: above 16 gives uint, 9 to 16 gives
				// ushort, and 8 or fewer gives bytes.
				if (dataSet.BitsAllocated > 8)
				{
					if (dataSet.BitsAllocated > 16)
					{
						uint[] words = null;
						total += codec.TransferUInt32ArrayAuto(alignment, ref words, frameLength, ByteOrder.a);
						this.StoreFrameData(words, frame, dataSet);
					}
					else
					{
						ushort[] words = null;
						total += codec.TransferUInt16ArrayAuto(alignment, ref words, frameLength, ByteOrder.a);
						this.StoreFrameData(words, frame, dataSet);
					}
				}
				else
				{
					byte[] bytes = null;
					total += codec.TransferBytesAuto(alignment, ref bytes, frameLength, ByteOrder.a, this.b(dataSet));
					this.StoreFrameData(bytes, frame, dataSet);
				}
			}
			// Bytes past the last frame, such as the even padding byte, are still consumed so the
			// total reaches `length`. For example, 3 frames of 5 bytes with length 16 read 1 extra
			// byte, which is then dropped.
			if ((long)(ulong)frameLength * frameCount < (long)(ulong)length)
			{
				byte[] trailing = null;
				total += codec.TransferBytesAuto(alignment, ref trailing, (uint)((long)(ulong)length - (long)(ulong)frameLength * frameCount), ByteOrder.a, 1u);
			}
			// The ShouldBe422 value read at the start decides finalization, not the input size.
			if (finalize)
			{
				this.FinalizeFrames(dataSet);
			}
			return total;
		}
		// Center and Justify are delegated to ReadPixelData and never reach the frame hooks.
		if (alignment == Alignment2.Center || alignment == Alignment2.Justify)
		{
			total += this.ReadPixelData(codec, alignment, dataSet);
			return total;
		}
		// Any other alignment reads nothing and just reports `length`.
		total += length;
		return total;
	}
}
