/*
 * Chooses the mask range for one frame and returns a copy with its mask frames, sub-pixel shift
 * and contrast frames set for that frame. MaskRanges is filled on the first call, and a registry
 * switch turns the lookup off.
 */
using System;
using System.Linq;
using System.Drawing;

using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomImage : System.IDisposable
	{
		internal DicomMaskRange GetMaskRangeForFrame(int identityFrame)
		{
			if (DicomGlobal.GetRegWord("DisableMaskSubtraction", 0) > 0)
				return null;

			if (MaskRanges == null)
				MaskRanges = GetMaskRanges();

			if (MaskRanges == null)
				return null;

			// The first range whose mode is not None and whose applicable frames bracket the frame
			// is used; a range with no applicable frames matches any frame.
			foreach (var mask in MaskRanges)
			{
				if (mask.Mode == MaskMode.None)
					continue;

				if (mask.ApplicableFrames != null)
				{
					if (identityFrame < mask.ApplicableFrames.Min())
						continue;

					if (identityFrame > mask.ApplicableFrames.Max())
						continue;
				}

				var workMask = mask.Duplicate() as DicomMaskRange;

				if (workMask.Mode == MaskMode.TimeDifference)
				{
					// E.g. frame 10 with offset 3 masks against frame 7.
					workMask.MaskFrames[0] = identityFrame - workMask.TIDOffset;
				}
				else if (workMask.Mode == MaskMode.ReverseTimeDifference)
				{
					for (var index = 0; index < workMask.MaskFrames.Length; index++)
					{
						// With offset 1 and applicable frames 5 and 6, the mask frames become 4
						// and 3.
						workMask.MaskFrames[index] = workMask.ApplicableFrames[index] - (workMask.TIDOffset + index * 2);
					}
				}

				var fun = DataSet.FunctionalGroupDataSet(Keyword.FramePixelShiftSequence, identityFrame);

				if ((fun != null) && fun[Keyword.MaskSubPixelShift].ExistsWithValue)
				{
					var subtractionId = fun.Value(Keyword.SubtractionItemID);

					var pointF = fun[Keyword.MaskSubPixelShift].Value as float[];

					if (pointF.Count() == 2)
					{
						// The shift is used only when the item has no subtraction ID or its ID
						// matches this range's.
						if ((subtractionId == null) || (int.Parse(subtractionId.ToString()) == workMask.SubtractionItemId))
							workMask.MaskShift = new System.Drawing.PointF(pointF[0], pointF[1]);
					}
				}

				int numberOfContrastFrames;
				int firstFrame;

				if (DicomGlobal.GetRegWord("UseNonStandardContrastFrames", 0) > 0)
				{
					// E.g. 5 contrast frames start 3 frames before this one (2.5 rounds away from
					// zero), giving frame-3 to frame+1.
					numberOfContrastFrames = workMask.NumberOfContrastFrames;
					firstFrame = identityFrame - (int)Math.Round(numberOfContrastFrames / 2.0, MidpointRounding.AwayFromZero);
				}
				else
				{
					numberOfContrastFrames = workMask.NumberOfContrastFrames;
					firstFrame = identityFrame;
				}

				// Each consecutive frame from firstFrame goes through ClampFrameIndex.
				workMask.ContrastFrames = Enumerable.Range(firstFrame, numberOfContrastFrames).Select(ClampFrameIndex).ToArray();

				return workMask;
			}

			return null;
		}
	}
}
