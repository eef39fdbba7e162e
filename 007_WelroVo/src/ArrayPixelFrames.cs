/*
 * Keeps pixel data in memory as one array per frame. BeginFrames sizes the slot array, StoreFrame
 * fills slots by zero-based index, and ReadFrame serves them by one-based frame number.
 */
using System;

using WelroVo;
using WelroVo.Internal;

internal class ArrayPixelFrames : PixelDataCopier, ISetObserver {
	internal System.Array[] frameArrays;

	internal override PixelFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool retain) {
		// Frame 1 is slot 0.
		return new PixelFrame(frameArrays[frame - 1], dataSet);
	}

	protected override void BeginFrames(int count, DicomDataSet dataSet) {
		frameArrays = new System.Array[count];
	}

	protected override void StoreFrame(System.Array data, int index, DicomDataSet dataSet) {
		frameArrays[index] = data;
	}

	protected override void CopyRaw(DicomDataSet dataSet) {
		System.Array[] converted = new System.Array[dataSet.FrameCount];
		for (int i = 0; i < dataSet.FrameCount; i++)
			converted[i] = Expand422(frameArrays[i] as byte[], dataSet);
		frameArrays = converted;
	}

	protected override void StoreFrameArrays(System.Array[] arrays, DicomDataSet dataSet) {
		frameArrays = arrays;
	}

	internal override PixelDataReader Reopen(bool deep) {
		ArrayPixelFrames clone = MemberwiseClone() as ArrayPixelFrames;
		// A deep copy gives the clone its own copy of each non-null frame and clears its cache;
		// otherwise both share the same arrays.
		if (deep) {
			if (frameArrays != null) {
				clone.frameArrays = new System.Array[frameArrays.Length];
				for (int i = 0; i < frameArrays.Length; i++) {
					if (frameArrays[i] != null)
						clone.frameArrays[i] = frameArrays[i].Clone() as System.Array;
				}
			}
			PixelDataReader.ClearFrameCache(clone);
		}
		return clone;
	}

	internal override System.Array ReadAllFrames(DicomDataSet dataSet) {
		return frameArrays;
	}

	internal override long GetExpectedLength(DicomDataSet dataSet) {
		// This is the number of frame slots, not a byte count.
		return frameArrays.Length;
	}
}
