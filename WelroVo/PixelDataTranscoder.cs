/*
 * Re-encodes pixel data one frame at a time: each frame is decoded through the parent provider,
 * its samples are optionally masked to a limit, and it is compressed into a stream by the writer's
 * codec. ReadFrame drives the write and picks a path from the codec's BasicOffsetTableHandling.
 * Depending on that mode, it compresses frames up front, writes the offset table, or seeks back to
 * fill the table in afterwards. FramesToStreams compresses frames in parallel batches on a
 * background thread, which puts the results in compressedFragments. The calling thread takes those
 * results in frame order and records each frame's running offset.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Encoding = System.Text.Encoding;

internal class PixelDataTranscoder : FragmentedFrames, PixelDataProvider.IFrameOptionsProvider
{
	/// <summary>
	/// Filled by the batch thread in FramesToStreams and keyed by zero-based frame index. A null
	/// value marks a frame whose batch failed.
	/// </summary>
	private ConcurrentDictionary<int, StreamSegment> compressedFragments;

	[System.Runtime.CompilerServices.SpecialName]
	public PixelDataProvider.FrameOptions GetOptions()
	{
		return options;
	}

	/// <summary>
	/// Holds the parent decoder, the source data set and the sample mask limit, all set by the
	/// constructor.
	/// </summary>
	private PixelDataProvider.FrameOptions options = new PixelDataProvider.FrameOptions();

	/// <summary>Initialization constructor</summary>
	/// <param name="parent">The <see cref="PixelDataProvider"/> handling this image.</param>
	/// <param name="data">The <see cref="T:WelroVo.DicomDataSet"/> containing the image data.</param>
	/// <param name="transferSyntax">The transfer syntax of the pixel data.</param>
	/// <param name="photomet">The photometric interpretation supplied in the data set.</param>
	internal PixelDataTranscoder(PixelDataProvider parent, DicomDataSet data, string transferSyntax, string photomet)
	  : base(UidString.FromString(photomet))
	{
		options.Decoder = parent;
		options.DataSet = data;
		TransferSyntax = transferSyntax;
		// A limit of uint.MaxValue means no masking, because CreateFrameStream skips SetMask in
		// that case.
		options.Limit = DicomHelpers.GetJpegSampleMax(photomet);
	}

	internal override PixelDataProvider Wrap(bool forceNew)
	{
		throw new DicomException(109);
	}

	/// <summary>
	/// ANDs every sample in place with Limit, cut down to the element width. Null and other array
	/// types are left unchanged. For example, a Limit of 0x0FFF turns the ushort 0xF123 into
	/// 0x0123.
	/// </summary>
	private void SetMask(Array array)
	{
		switch (array)
		{
			case null:
				break;
			case byte[] bytes:
				for (int i = 0; i < bytes.Length; i++)
				{
					bytes[i] &= (byte)options.Limit;
				}
				break;
			case ushort[] ushorts:
				for (int i = 0; i < ushorts.Length; i++)
				{
					ushorts[i] &= (ushort)options.Limit;
				}
				break;
			case uint[] uints:
				for (int i = 0; i < uints.Length; i++)
				{
					uints[i] &= options.Limit;
				}
				break;
		}
	}

	/// <summary>Gets the value representation of the pixel data</summary>
	/// <returns>A <see cref="CVRType"/> representing the value.</returns>
	[System.Runtime.CompilerServices.SpecialName]
	internal override CVRType GetCvrType()
	{
		return CVRType.OB;
	}

	/// <summary>Returns the frame number to use instead of the originally supplied frame number in the associated DICOM Part 10 file.
	/// </summary>
	/// <param name="frame">Supplied frame number.</param>
	internal override int GetFrameIndex(int frame)
	{
		// Frame numbers start at 1, so frame 1 maps to index 0.
		return frame - 1;
	}

	internal override uint ReadFrame(DataElementCodec dataset, ScanMode processMode, DicomDataSet header, uint size)
	{
		uint result = 0U;
		StreamSegment[] imageBytes = new StreamSegment[header.FrameCount];
		uint[] imageSizes = null;
		uint ptrPos = 0U, imageSize = 0U;
		BasicOffsetTableHandling basicOffsetTableHandling = dataset.GetBasicOffsetTableHandling();
		DicomReaderBase cacher = null;

		// imageSize is the byte length of the offset table, at 4 bytes per frame. For example, 10
		// frames give 40 bytes and 10 entries in imageSizes.
		if (basicOffsetTableHandling != BasicOffsetTableHandling.Omit)
		{
			imageSize = (uint)(header.FrameCount * 4);
			imageSizes = new uint[imageSize / 4];
		}

		// In these two modes the frames are compressed first, so their offsets are known before
		// ReadOffsets writes the table; the byte count is not added to result.
		if ((basicOffsetTableHandling == BasicOffsetTableHandling.CompressAndCache) || (basicOffsetTableHandling == BasicOffsetTableHandling.CompressTwice))
		{
			FramesToStreams(dataset, header, imageBytes, imageSizes, false);
		}

		if (basicOffsetTableHandling == BasicOffsetTableHandling.Seek)
		{
			// Seek mode records the current position in ptrPos, then moves (FrameCount + 2) * 4
			// bytes past it, which is 48 bytes for 10 frames. This step is skipped in Medium mode.
			if (processMode != ScanMode.Medium)
			{
				cacher = dataset as DicomReaderBase;
				ptrPos = (uint)cacher.GetEncodedLength(processMode);
				cacher.ReadFrom(ptrPos + (header.FrameCount + 2) * 4, processMode);
			}
		}
		else
		{
			result += ReadOffsets(dataset, processMode, imageSizes, imageSize);
		}

		// Small mode passes forJoin as true, so each frame is also measured with MeasureBytes.
		if ((dataset.GetNestingLevel() > 0) || (processMode == ScanMode.Small))
		{
			result += (uint)FramesToStreams(dataset, header, imageBytes, imageSizes, processMode == ScanMode.Small);
		}

		if (basicOffsetTableHandling == BasicOffsetTableHandling.Seek)
		{
			// Saves the current position, goes back to ptrPos to write offsets now that imageSizes
			// is filled, then returns to the saved position.
			long position = (uint)dataset.GetEncodedLength(processMode);

			(dataset as DicomReaderBase).ReadFrom(ptrPos, processMode);
			result += ReadOffsets(dataset, processMode, imageSizes, imageSize);
			(dataset as DicomReaderBase).ReadFrom(position, processMode);
		}

		result += dataset.WriteUInt16(processMode, 0xE0DD);
		return result;
	}

	private long FramesToStreams(DataElementCodec dataset, DicomDataSet header, StreamSegment[] imageBytes, uint[] imageSizes, bool forJoin)
	{
		string sourceSyntax = dataset.writer.SourceTransferSyntax;
		// A source syntax that needs pixel transcoding produces a single frame.
		int frameCount = DicomHelpers.NeedsPixelTranscoding(sourceSyntax) ? 1 : header.FrameCount;
		object scaler = dataset.writer.Codec?.Quality(sourceSyntax, dataset.properties, header);
		// The default cap is 4096 * 1048576 bytes, which is 4 GiB. Crossing it throws error 561.
		long result = 0, togo = DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
		Thread waiter = null;
		ManualResetEvent done = null;
		StreamSegment segment = null;
		int i;

		// For several frames, the worker runs batches of up to ThreadCount tasks and waits on each
		// batch. It then sets done so the consumer checks the dictionary again. With ThreadCount 4
		// and 10 frames, the batches hold 4, 4 and 2 frames.
		if (frameCount != 1)
		{
			done = new ManualResetEvent(false);
			compressedFragments = new ConcurrentDictionary<int, StreamSegment>(DicomGlobal.ThreadCount, frameCount);
			waiter = new Thread(() =>
			{
				int j = 0, limit, k;
				Task[] tasks;

				while (j < frameCount)
				{
					limit = Math.Min(DicomGlobal.ThreadCount, frameCount - j);
					tasks = new Task[limit];
					done.Reset();
					for (k = 0; k < limit; k++)
					{
						int frame = j + k;

						// The worker stops completely at the first frame whose slot already holds
						// a segment.
						if (imageBytes[frame] != null)
						{
							return;
						}
						try
						{
							tasks[k] = Task.Run(() =>
							{
								Stream fragment = CreateFrameStream(dataset.writer, frame, scaler, header, true);
								compressedFragments.TryAdd(frame, new StreamSegment(fragment, 0L, fragment.Length));
							});
						}
						catch (Exception ex)
						{
							Logger.LogMessage(null, LogLevel.L_ERROR, string.Format("Error compressing fragment #{0}\t{1}", frame, ex.Message));
							throw;
						}
					}
					try
					{
						Task.WaitAll(tasks);
					}
					catch (AggregateException ex)
					{
						Logger.LogMessage(null, LogLevel.L_ERROR, string.Format("Error compressing fragment batch from #{0}\t{1}", j, ex.InnerException?.Message));
						// TryAdd does not overwrite frames that succeeded, so only the missing
						// frames of the batch get null. Setting done wakes the consumer, which
						// then throws for them.
						for (k = 0; k < limit; k++)
						{
							compressedFragments.TryAdd(j + k, null);
						}
						done.Set();
						return;
					}
					j += limit;
					done.Set();
				}
			});
			waiter.Start();
		}
		else if (imageBytes[0] == null)
		{
			// A single frame is compressed on this thread, unless its slot is already filled.
			Stream stream = CreateFrameStream(dataset.writer, 0, scaler, header, false);
			imageBytes[0] = new StreamSegment(stream, 0L, stream.Length);
		}

		for (i = 0; i < frameCount; i++)
		{
			if (imageBytes[i] == null)
			{
				if (compressedFragments != null)
				{
					// Each failed lookup blocks on done until a batch finishes; the worker resets
					// done when a batch starts.
					while (!compressedFragments.TryGetValue(i, out segment))
					{
						done?.WaitOne();
					}
				}
				if (segment == null)
				{
					// The message shows the frame number counted from 1.
					throw new Exception(string.Format("Failed to compress fragment #{0}", i + 1));
				}
				imageBytes[i] = segment;
			}
			if (forJoin)
			{
				PixelDataProvider.MeasureBytes(dataset, ScanMode.Small, imageBytes[i]);
			}
			if (dataset.GetBasicOffsetTableHandling() != BasicOffsetTableHandling.Omit)
			{
				// Each entry is the sum of the earlier lengths plus 8 bytes per frame. Frames of
				// 100 and 200 bytes give offsets 0 and 108, leaving result at 316.
				imageSizes[i] = (uint)result;
				result += imageBytes[i].Length + 8;
				if (result >= togo)
				{
					throw new DicomException(561, togo);
				}
			}
			// Pieces are kept only in the CompressAndCache mode, unless they are being joined. In
			// every other case the stream is closed and its slot is cleared as soon as it has been
			// measured.
			if (forJoin || (dataset.GetBasicOffsetTableHandling() != BasicOffsetTableHandling.CompressAndCache))
			{
				imageBytes[i].BaseStream.Close();
				imageBytes[i] = null;
			}
			ClearFrame(header, i);
		}

		if (waiter != null)
		{
			// Joining makes sure the worker has finished before the total is returned.
			waiter.Join();
		}
		return result;
	}

	internal virtual Stream CreateFrameStream(CodecState arguments, int frame, object scaler, DicomDataSet header, bool parallel)
	{
		Array scaled;
		DicomDataSet source;
		Stream propDataset;
		byte[] pixelBytes;
		byte[] bytes;
		int pixelsPerPlane, i;
		DicomImage dataset;

		// When the syntax is unchanged, the provider holds fragmented frames and no recompression
		// is needed, the stored frame stream is returned without decoding.
		if ((arguments.TargetTransferSyntax == arguments.SourceTransferSyntax) && (options.Decoder is FragmentedFrames fragmented) && !arguments.NeedsRecompression)
		{
			return fragmented.OpenFrameStream(frame + 1, options.DataSet);
		}

		source = DicomHelpers.IsMpegSyntax(arguments.SourceTransferSyntax) ? options.DataSet : header;

		// Plane-ordered data (planar configuration 1) is rearranged to pixel-interleaved order for
		// codecs that need it. Output pixel i takes bytes i, P+i and 2P+i, where P is
		// pixelsPerPlane; the output array holds three planes.
		if ((header.Planes > 1) && (header.PlanarConfig == 1) && arguments.Codec.NeedsPlanarConfigTransform)
		{
			bytes = DecodeMixedWidth(frame + 1, source, null, true).Bytes;
			pixelsPerPlane = header.Size.Width * header.Size.Height;
			pixelBytes = DicomHelpers.CreateByteArray(pixelsPerPlane * 3);

			for (i = 0; i < pixelsPerPlane; i++)
			{
				pixelBytes[i * 3] = bytes[i];
				pixelBytes[i * 3 + 1] = bytes[pixelsPerPlane + i];
				pixelBytes[i * 3 + 2] = bytes[2 * pixelsPerPlane + i];
			}
			scaled = pixelBytes;
		}
		else
		{
			using (PixelData2 pixels = DecodeFrame(frame + 1, source, null, parallel))
			{
				// The array is copied so it stays usable after pixels is disposed, and so SetMask
				// changes only the copy.
				scaled = pixels.Pixels.Clone() as Array;
			}
		}

		if (options.Limit != uint.MaxValue)
		{
			SetMask(scaled);
		}

		if (arguments.GetStreamFactory() != null)
		{
			// The factory gets the frame number counted from 1. Otherwise a MemoryStream is used,
			// with an initial capacity of a third of the sample count.
			propDataset = arguments.GetStreamFactory().Invoke(frame + 1);
		}
		else
		{
			propDataset = new MemoryStream(scaled.Length / 3);
		}

		using (dataset = new DicomImage(source))
		{
			WriteBehaviours behaviours = arguments.SourceFile != null ? arguments.SourceFile.GetWriteBehaviours() : new WriteBehaviours();
			CompressionArguments args = new CompressionArguments(dataset, scaled, propDataset, arguments.SourceTransferSyntax, scaler, behaviours);

			arguments.Codec.Compress(args);
		}

		if (propDataset.CanSeek)
		{
			// A stream of odd length gets one zero byte, making it even, and is then rewound so
			// the caller reads from the start. Streams that cannot seek are returned as they are.
			if ((propDataset.Length & 1L) > 0L)
			{
				propDataset.Position = propDataset.Length;
				propDataset.WriteByte(0);
			}
			propDataset.Position = 0L;
		}
		return propDataset;
	}

	internal override uint GetFrameLength(DicomDataSet header)
	{
		// Gives the bytes per sample: 1 for 8 bits or fewer, 2 for more.
		if (options.DataSet.BitsAllocated <= 8)
		{
			return 1;
		}
		else
		{
			return 2;
		}
	}

	internal override void ReleaseFrame(int frame, DicomDataSet header)
	{
		options.Decoder.ReleaseFrame(frame, header);
	}

	internal override uint GetFrameOffset(DicomDataSet data, string transferSyntax)
	{
		return uint.MaxValue;
	}

	internal override string GetPhotometricInterpretation(DicomDataSet data)
	{
		return options.GetText(data);
	}

	internal override PixelData2 CreateFrame(int frame, DicomDataSet data, PixelRequest preq, bool useLut)
	{
		// With UseDrawTypeName set, pixels are read with these options. Otherwise the call goes to
		// the parent with the stored data set, and the data argument is ignored.
		if (options.UseDrawTypeName)
		{
			return ReadPixels(frame, data, preq, options);
		}
		else
		{
			return options.Decoder.CreateFrame(frame, options.DataSet, preq, useLut);
		}
	}
}
