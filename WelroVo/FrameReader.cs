using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// Resolves the pixel-data fragments of each frame from a shared stream, either by scanning all
/// fragments up front or, when an offset table is usable, lazily per frame from the table's
/// offsets.
/// </summary>
internal class FrameReader : FragmentedFrames
{
	protected SynchronizedStream dataStream;

	/// <summary>
	/// Together with lastPosition, this is where a lazy scan resumes when a frame index lies
	/// outside the offset table.
	/// </summary>
	private int lastFrame;

	private long lastPosition;

	/// <summary>
	/// Stream position that the offset-table entries are added to.
	/// </summary>
	protected long basePosition;

	internal FrameReader(string transferSyntax)
		: base(UidString.FromString(transferSyntax))
	{
	}

	/// <summary>
	/// Resets the resume position to the new base, so later lazy scans start from the first
	/// fragment.
	/// </summary>
	internal void Initialize(Stream stream, long position, long unused)
	{
		this.dataStream = new SynchronizedStream(stream);
		this.basePosition = position;
		this.lastPosition = this.basePosition;
	}

	/// <summary>
	/// Without copy, the clone shares this instance's stream and state; with copy, it gets its own
	/// handle from dataStream.Retain() and cleared slots.
	/// </summary>
	internal override PixelDataProvider Wrap(bool copy)
	{
		FrameReader clone = MemberwiseClone() as FrameReader;
		if (!copy)
		{
			return clone;
		}
		CopyFrom(clone);
		if (dataStream != null && clone != null)
		{
			clone.dataStream = dataStream.Retain();
		}
		PixelDataProvider.ClearSlots(clone);
		return clone;
	}

	/// <summary>
	/// Returns a length without reading fragments in any non-default mode; otherwise either stops
	/// early for lazy access or walks every fragment into the fragment list.
	/// </summary>
	internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
	{
		// Quick read needs an offset table, top-level nesting and a registry switch left at zero.
		bool quickRead = codec.HasBasicOffsetTable() && codec.GetNestingLevel() <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
		uint offsetTableLength = 0u;
		uint totalLength = ComputeFragmentLength(codec, mode, dataSet, ref offsetTableLength);
		// An empty offset table gives no frame starts, so lazy access is impossible.
		if (offsetTableLength == 0u)
		{
			quickRead = false;
		}
		if (mode != ScanMode.Default)
		{
			totalLength += ComputeDataLength(codec, mode, dataSet);
			return totalLength;
		}
		StreamSourceEntry source = null;
		if (codec.HasBasicOffsetTable())
		{
			source = codec as StreamSourceEntry;
			Stream stream = dataSet.OurFileStream;
			if (stream == null)
			{
				stream = source.OpenStream();
			}
			this.Initialize(stream, source.bytesRead, 0L);
			if (quickRead)
			{
				this.basePosition = source.bytesRead;
				// More than 4 bytes means the table holds more than one 4-byte offset.
				if (offsetTableLength > 4u)
				{
					if (DicomGlobal.GetRegWord("AutoCorrectNumberOfFrames", 0) > 0)
					{
						int frameCount = dataSet.FrameCount;
						List<uint> missingOffsets = new List<uint>();
						for (uint index = 0u; index < Offsets.Length; index++)
						{
							// A frame counts as missing if its 8-byte item header runs past the
							// stream end or its length field reads zero; for example, 10 frames
							// with 2 such offsets store NumberOfFrames 8.
							if (dataStream.Length < this.basePosition + Offsets[(int)index] + 8L
								|| BitConverter.ToUInt32(DicomHelpers.ReadBytes(dataStream, this.basePosition + Offsets[(int)index] + 4L, 4u), 0) == 0u)
							{
								frameCount--;
								missingOffsets.Add(Offsets[(int)index]);
							}
						}
						if (frameCount < dataSet.FrameCount)
						{
							List<uint> offsets = Offsets.ToList();
							Offsets = offsets.Except(missingOffsets).ToArray();
							dataSet.Add(Keyword.NumberOfFrames, frameCount);
						}
					}
					else
					{
						// If the second offset falls inside the item starting at basePosition, the
						// table is discarded and the full scan below runs.
						uint tableLength = BitConverter.ToUInt32(DicomHelpers.ReadBytes(dataStream, this.basePosition + 4L, 4u), 0);
						if (Offsets != null && Offsets.Length > 1 && Offsets[1] < tableLength)
						{
							Offsets = null;
							quickRead = false;
						}
					}
				}
				if (quickRead)
				{
					source.MarkComplete();
					return 0u;
				}
			}
		}
		bool finished = false;
		// Each segment advances position; the fragment is recorded relative to basePosition before
		// the source moves on.
		while (!finished && codec.HasMoreData() && source != null)
		{
			long position = source.bytesRead;
			StreamSegment segment = new StreamSegment(dataStream, ref position, ref finished);
			if (!finished)
			{
				AddFragment(segment, source.bytesRead - this.basePosition);
			}
			source.bytesRead = position;
			source.ReadFrom(source.bytesRead, mode);
		}
		return totalLength;
	}

	/// <summary>
	/// Maps a 1-based frame to its fragment index, reading that frame's fragments on demand;
	/// transcoded syntaxes always use index 0.
	/// </summary>
	internal override int GetFrameIndex(int frame)
	{
		int index = frame - 1;
		if (DicomHelpers.NeedsPixelTranscoding(this.GetTransferSyntax()))
		{
			index = 0;
		}
		lock (this)
		{
			if (Fragments.Count > index && Fragments[index].Count > 0)
			{
				return index;
			}
			if (Offsets == null)
			{
				// Without an offset table, unread frames cannot be located.
				throw new DicomException(708, frame.ToString());
			}
			int current;
			long position;
			if (index >= 0 && Offsets.Length > index)
			{
				// Frames are appended in order, so the scan starts at the first frame not yet read
				// (frames decoded in parallel may ask for frame 3 before frame 2).
				current = Math.Min(index, Fragments.Count);
				position = Offsets[current] + this.basePosition;
			}
			else
			{
				current = this.lastFrame;
				position = this.lastPosition;
			}
			// For frame 3 with one frame stored, index is 2 and current starts at 1, so frames 1
			// and 2 are scanned.
			for (; current < index + 1; current++)
			{
				bool finished = false;
				List<StreamSegment> segments = new List<StreamSegment>();
				// A frame's fragments end at the next frame's offset; the last frame reads until
				// the segment reader reports finished.
				long limit = (Offsets != null && Offsets.Length > current + 1) ? Offsets[current + 1] + this.basePosition : long.MaxValue;
				while (!finished && position < limit)
				{
					StreamSegment segment = new StreamSegment(dataStream, ref position, ref finished);
					if (!finished)
					{
						if (segment.Length != 0L)
						{
							segments.Add(segment);
						}
						else
						{
							// A zero-length fragment is kept in the frame's segment list so
							// that an empty frame still occupies an index.
							segments.Add(segment);
						}
					}
				}
				// A frame with no fragments adds no entry.
				if (segments.Any())
				{
					while (Fragments.Count <= current)
					{
						Fragments.Add(new List<StreamSegment>());
					}
					Fragments[current] = segments;
				}
			}
			this.lastPosition = position;
			this.lastFrame = frame;
			return index;
		}
	}

	private void CloseStream()
	{
		lock (this)
		{
			if (this.dataStream != null)
			{
				this.dataStream.Close();
				this.dataStream = null;
			}
		}
	}

	/// <summary>
	/// The stream is closed only on explicit disposal, not from a finalizer.
	/// </summary>
	protected override void OnDisposing(bool disposing)
	{
		if (disposing)
		{
			this.CloseStream();
		}
		base.OnDisposing(disposing);
	}

	public void Close()
	{
		this.OnDisposing(true);
	}
}
