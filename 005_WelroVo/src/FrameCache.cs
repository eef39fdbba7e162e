/*
 * Keeps decoded pixel arrays in memory, one per frame, and serves them back as surfaces.
 * ProcessFrames sizes the store first; frames then arrive singly through StoreFrameData or all
 * together through StoreFrameSet, and FinalizeFrames swaps each for a color-order-converted copy.
 */
using System;
using WelroVo;
using WelroVo.Internal;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using WelroVo.Internal.Imaging;

internal class FrameCache : PixelFrameWriter, IFrameCache
{
	/// <summary>
	/// Indexed from zero and replaced whole by StoreFrameSet and FinalizeFrames.
	/// </summary>
	internal System.Array[] Frames;

	internal override PixelSurface DecodeFrame(int frameNumber, DicomDataSet dataSet, PixelRequest request, bool flag)
	{
		// Frame numbers here start at one, so frame 1 reads Frames[0].
		return new PixelSurface(this.Frames[frameNumber - 1], dataSet);
	}

	protected override void ProcessFrames(int numberOfFrames, DicomDataSet dataSet)
	{
		this.Frames = new System.Array[numberOfFrames];
	}

	protected override void StoreFrameData(Array pixels, int frameNumber, DicomDataSet dataSet)
	{
		this.Frames[frameNumber] = pixels;
	}

	protected override void FinalizeFrames(DicomDataSet dataSet)
	{
		Array[] converted = new Array[dataSet.FrameCount];

		for (int frameNumber = 0; frameNumber < dataSet.FrameCount; frameNumber++)
		{
			// The as cast yields null for any frame that is not a byte array.
			converted[frameNumber] = this.ConvertColorOrder(this.Frames[frameNumber] as byte[], dataSet);
		}

		this.Frames = converted;
	}

	protected override void StoreFrameSet(Array[] pixelsPerFrame, DicomDataSet dataSet)
	{
		this.Frames = pixelsPerFrame;
	}

	internal override PixelDataSource Clone3(bool newFlips)
	{
		// This shallow copy shares Frames with this instance unless newFlips requests per-frame
		// copies.
		FrameCache clone = this.MemberwiseClone() as FrameCache;

		if (newFlips)
		{
			if (this.Frames != null)
			{
				clone.Frames = new System.Array[this.Frames.Length];
				for (int i = 0; i < this.Frames.Length; i++)
				{
					if (this.Frames[i] != null)
					{
						clone.Frames[i] = this.Frames[i].Clone() as Array;
					}
				}
			}

			PixelDataSource.b(clone);
		}

		return clone;
	}

	internal override Array GetFrames(DicomDataSet dataSet)
	{
		return this.Frames;
	}

	public FrameCache()
	{
	}
}
