/*
 * Holds the settings for one subtraction mask range: the frames it applies to, the mask and
 * contrast frame sets, a mask shift and a mask fraction. EnumerateSamples turns the two frame
 * lists into weighted samples. Contrast weights add up to +1 and mask weights add up to minus
 * MaskFraction, so summing the weighted frames gives contrast minus scaled mask. ContrastFrames
 * must be set before enumerating.
 */
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;
using SharpDX;

namespace WelroVo
{
	public class DicomMaskRange
	{
		private MaskMode mode;
		
		private int[] applicableFrames;
		
		private int[] maskFrames;
		
		private int[] contrastFrames;
		
		private int numberOfContrastFrames = 1;
		
		private PointF maskShift = new PointF(0f, 0f);
		
		private int tidOffset = 1;
		
		private float maskFraction = 1f;
		
		public MaskMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}
		
		public int[] ApplicableFrames
		{
			get
			{
				return applicableFrames;
			}
			set
			{
				applicableFrames = value;
			}
		}
		
		public int[] MaskFrames
		{
			get
			{
				return maskFrames;
			}
			set
			{
				maskFrames = value;
			}
		}
		
		internal int[] ContrastFrames
		{
			get
			{
				return contrastFrames;
			}
			set
			{
				contrastFrames = value;
			}
		}
		
		public int NumberOfContrastFrames
		{
			get
			{
				return numberOfContrastFrames;
			}
			set
			{
				numberOfContrastFrames = value;
			}
		}
		
		public PointF MaskShift
		{
			get
			{
				return maskShift;
			}
			set
			{
				maskShift = value;
			}
		}
		
		public int TIDOffset
		{
			get
			{
				return tidOffset;
			}
			set
			{
				tidOffset = value;
			}
		}
		
		public float MaskFraction
		{
			get
			{
				return maskFraction;
			}
			set
			{
				maskFraction = value;
			}
		}
		
		internal object Clone()
		{
			// MemberwiseClone shares every array reference, so only MaskFrames is copied next;
			// ApplicableFrames and ContrastFrames stay shared with the original.
			DicomMaskRange dicomMaskRange = MemberwiseClone() as DicomMaskRange;
			dicomMaskRange.MaskFrames = MaskFrames.Clone() as int[];
			return dicomMaskRange;
		}
		
		internal IEnumerable<MaskSample> EnumerateSamples()
		{
			foreach (int num in ContrastFrames)
			{
				MaskSample dst = default(MaskSample);
				dst.FrameIndex = num;
				// Contrast frames are averaged with no shift; for example, two contrast frames get
				// 0.5 each.
				dst.Weight = 1f / (float)ContrastFrames.Length;
				dst.Shift = Vector2.Zero;
				yield return dst;
			}
			foreach (int num2 in MaskFrames)
			{
				MaskSample dst = default(MaskSample);
				dst.FrameIndex = num2;
				// Negative weight spread evenly over the mask frames; for example, four mask
				// frames with MaskFraction 1 get -0.25 each, and each is moved by MaskShift.
				dst.Weight = 0f - MaskFraction / (float)MaskFrames.Length;
				dst.Shift = GraphicsExtensions.ToVector2(MaskShift);
				yield return dst;
			}
		}
		
		internal struct MaskSample
		{
			internal int FrameIndex;
			
			internal float Weight;
			
			public Vector2 Shift;
		}
	}
}
