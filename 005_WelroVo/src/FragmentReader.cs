/*
 * Indexes the fragments of encapsulated pixel data held in a stream and groups them by frame.
 * GetDataLength runs while the element is read. It records where the data starts after the frame
 * offset table. On a seekable stream with a usable table it stops there; otherwise it walks every
 * fragment at once. GetFragmentIndex later parses frames on demand under a lock, starting from a
 * table offset or from where the last parse stopped, and caches each frame's fragments. Deep
 * clones call Retain on the shared stream instead of opening another one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WelroVo;

internal class FragmentReader : EncapsulatedFrameSource
{
	protected RefCountedFileStream Source;

	private int lastFrame;

	private long lastOffset;

	private long baseOffset;

	internal FragmentReader(string transferSyntax)
				: base(AeTitle.b(transferSyntax))
	{
	}

	internal void Initialize(Stream stream, long offset, long length)
	{
		Source = new RefCountedFileStream(stream);
		baseOffset = offset;
		lastOffset = baseOffset;
	}

	internal override PixelDataSource Clone3(bool deep)
	{
		FragmentReader clone = MemberwiseClone() as FragmentReader;
		if (deep)
		{
			CopyFragmentGroups(clone);
			if (Source != null)
			{
				// Retain lets the deep clone share the stream, while a shallow clone shares the
				// same Source object without it.
				clone.Source = Source.Retain();
			}
			PixelDataSource.b(clone);
		}
		return clone;
	}

	internal override uint GetDataLength(DicomElementCodec codec, Alignment2 direction, DicomDataSet dataSet, uint length)
	{
		bool quickRead = codec.IsSeekableStream() && codec.Depth <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
		uint offsetCount = 0u;
		uint total = ReadFrameOffsets(codec, direction, dataSet, ref offsetCount);
		// With no offsets in the table there is nothing to jump to, so the fragments must be
		// walked now.
		if (offsetCount == 0u)
		{
			quickRead = false;
		}
		if (direction != Alignment2.Left)
		{
			total += CountFragmentBytes(codec, direction, dataSet);
			return total;
		}
		StreamSource source = null;
		if (codec.IsSeekableStream())
		{
			source = codec as StreamSource;
			Initialize(source.OpenStream(), source.Position, 0L);
			if (quickRead)
			{
				baseOffset = source.Position;
				if (offsetCount > 4u)
				{
					// The table is discarded when the second offset is smaller than the uint four
					// bytes past the data start; the fragments are then walked below.
					uint tableLength = BitConverter.ToUInt32(ArrayFactory.c(Source, baseOffset + 4L, 4u), 0);
					if (FrameOffsets[1] < tableLength)
					{
						FrameOffsets = null;
						offsetCount = 0u;
						quickRead = false;
					}
				}
				if (quickRead)
				{
					// Returning 0 leaves all fragment parsing to GetFragmentIndex.
					source.MarkFinished();
					return 0u;
				}
			}
		}
		bool finished = false;
		while (!finished && codec.IsSeekable())
		{
			long position = source.Position;
			ChunkReader fragment = new ChunkReader(Source, ref position, ref finished);
			if (!finished)
			{
				AddFragmentAtOffset(fragment, source.Position - baseOffset);
			}
			source.Position = position;
			source.HandleStage(source.Position, direction);
		}
		return total;
	}

	internal override int GetFragmentIndex(int frameNumber)
	{
		// Frame numbers are 1-based. For example, frame 2 with FrameOffsets {0, 900} and
		// baseOffset 300 parses from 1200 to the stream's end, because no third offset bounds it.
		int frame = frameNumber - 1;
		if (ArrayFactory.f(GetTransferSyntax()))
		{
			frame = 0;
		}
		lock (this)
		{
			if (FragmentGroups.Count > frame && FragmentGroups[frame].Count > 0)
			{
				return frame;
			}
			if (FrameOffsets == null)
			{
				throw new DicomException(708, frameNumber.ToString());
			}
			int startFrame;
			long position;
			if (frame >= 0 && FrameOffsets.Length > frame)
			{
				startFrame = frame;
				position = FrameOffsets[frame] + baseOffset;
			}
			else
			{
				startFrame = lastFrame;
				position = lastOffset;
			}
			for (int current = startFrame; current < frame + 1; current++)
			{
				bool finished = false;
				List<ChunkReader> group = new List<ChunkReader>();
				long end;
				if (FrameOffsets != null && FrameOffsets.Length > current + 1)
				{
					end = FrameOffsets[current + 1] + baseOffset;
				}
				else
				{
					end = long.MaxValue;
				}
				while (!finished && position < end)
				{
					ChunkReader fragment = new ChunkReader(Source, ref position, ref finished);
					if (!finished)
					{
						group.Add(fragment);
					}
				}
				while (FragmentGroups.Count <= current)
				{
					FragmentGroups.Add(new List<ChunkReader>());
				}
				FragmentGroups[current] = group;
			}
			lastOffset = position;
			lastFrame = frameNumber;
			return frame;
		}
	}

	private void CloseSource()
	{
		FragmentReader owner = this;
		bool flag = false;
		try
		{
			// This takes the same lock as GetFragmentIndex, so the stream cannot be closed in the
			// middle of a parse.
			Monitor.Enter(owner, ref flag);
			if (Source != null)
			{
				Source.Close();
				Source = null;
			}
		}
		finally
		{
			if (flag)
			{
				Monitor.Exit(owner);
			}
		}
	}

	protected override void Dispose4(bool disposing)
	{
		if (disposing)
		{
			this.CloseSource();
		}
		base.Dispose4(disposing);
	}

	public void Close()
	{
		Dispose4(true);
	}
}
