/*
 * Keeps decoded pixel data as one array per frame: ProcessFrames allocates the slots, then
 * ProcessFrame or ProcessFrameArrays fills them, and ProcessUncompressed rewrites each with its
 * color bytes reordered. CreateFrame wraps a stored frame for callers, and Wrap clones the store.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal class PixelFrameStore : PixelDataExtractor
{
	internal Array[] Frames;

	internal override PixelData2 CreateFrame(int frame, DicomDataSet rootDs, PixelRequest preq, bool codecSingle)
	{
		// The frame number is 1-based here, so frame 1 reads Frames[0].
		PixelData2 pixelData = new PixelData2(Frames[frame - 1], rootDs);
		CacheFrames(pixelData, frame, rootDs.FrameCount, rootDs, preq, codecSingle);
		return pixelData;
	}

	protected override void ProcessFrames(int frameCount, DicomDataSet model)
	{
		Frames = new Array[frameCount];
	}

	protected override void ProcessFrame(Array srcPixelData, int frame, DicomDataSet rootDs)
	{
		// The index is 0-based here and relies on ProcessFrames having sized the array first.
		Frames[frame] = srcPixelData;
	}

	protected override void ProcessUncompressed(DicomDataSet source)
	{
		Array[] array = new Array[source.FrameCount];
		for (int i = 0; i < source.FrameCount; i++)
		{
			array[i] = ReorderColorBytes(Frames[i] as byte[], source);
		}
		Frames = array;
	}

	protected override void ProcessFrameArrays(Array[] pixelData, DicomDataSet rootDs)
	{
		Frames = pixelData;
	}

	internal override PixelDataProvider Wrap(bool copyPixelData)
	{
		// Without copyPixelData the clone shares the same Frames arrays as this store.
		PixelFrameStore clone = MemberwiseClone() as PixelFrameStore;
		if (copyPixelData)
		{
			if (Frames == null)
			{
				PixelDataProvider.ClearSlots(clone);
			}
			else
			{
				clone.Frames = new Array[Frames.Length];
				for (int i = 0; i < Frames.Length; i++)
				{
					if (Frames[i] != null)
					{
						// Null slots stay null in the copy.
						clone.Frames[i] = Frames[i].Clone() as Array;
					}
				}
			}
		}
		return clone;
	}

	internal override Array GetFrameArrays(DicomDataSet rootDs)
	{
		return Frames;
	}

	internal override long GetFrameSize(DicomDataSet rootDs)
	{
		// This is the count of frame arrays, not a byte size.
		return Frames.Length;
	}
}
