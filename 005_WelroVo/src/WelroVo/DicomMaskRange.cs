/*
 * Holds the frame lists, pixel shift and weighting for combining mask frames with contrast frames,
 * and turns them into a sequence of weighted frame entries. Contrast frames get equal positive
 * weights and mask frames get negative weights scaled by MaskFraction, so with MaskFraction 1 the
 * weights sum to zero.
 */
using System.Collections.Generic;
using System.Drawing;
using SharpDX;
using WelroVo.Enums;

namespace WelroVo
{
    public class DicomMaskRange
    {
        MaskMode mask_mode;
        int[] applicable_frames;
        int[] mask_frames;
        int[] m_contrast_frames;
        /// <summary>
        /// Defaults are one contrast frame, a TID offset of one, a full mask fraction and no pixel
        /// shift.
        /// </summary>
        int number_mask_for_contrast_frames = 1;
        PointF mask_pixel_shift = new PointF(0.0f, 0.0f);
        int tid_offset = 1;
        float mask_fraction = 1;

        public MaskMode Mode
        {
            get => mask_mode;
            set => mask_mode = value;
        }

        public int[] ApplicableFrames
        {
            get => applicable_frames;
            set => applicable_frames = value;
        }

        public int[] MaskFrames
        {
            get => mask_frames;
            set => mask_frames = value;
        }

        internal int[] ContrastFrames
        {
            get => m_contrast_frames;
            set => m_contrast_frames = value;
        }

        public int NumberOfContrastFrames
        {
            get => number_mask_for_contrast_frames;
            set => number_mask_for_contrast_frames = value;
        }

        public PointF MaskShift
        {
            get => mask_pixel_shift;
            set => mask_pixel_shift = value;
        }

        public int TIDOffset
        {
            get => tid_offset;
            set => tid_offset = value;
        }

        public float MaskFraction
        {
            get => mask_fraction;
            set => mask_fraction = value;
        }

        internal object Clone()
        {
            // MemberwiseClone copies array references, so only MaskFrames gets its own array here;
            // ApplicableFrames and ContrastFrames stay shared with the source.
            DicomMaskRange pe = this.MemberwiseClone() as DicomMaskRange;
            pe.MaskFrames = (int[])MaskFrames.Clone();
            return pe;
        }

        internal IEnumerable<MaskRangeEntry> EnumerateFrameRanges()
        {

            // Contrast frames come first, each weighted by one over their count, so two frames
            // give 0.5 each.
            foreach (int pe in ContrastFrames)
            {
                yield return new MaskRangeEntry {
                    FrameIndex = pe,
                    Weight = 1f / ContrastFrames.Length,
                    Shift = Vector2.Zero
                };
            }

            foreach (int pe in MaskFrames)
            {
                // Mask weights split MaskFraction evenly and negatively: four frames with fraction
                // 1 give -0.25 each.
                float delta = -MaskFraction / MaskFrames.Length;

                yield return new MaskRangeEntry {
                    FrameIndex = pe,
                    Weight = delta,
                    Shift = DrawingExtensions.ToVector2(mask_pixel_shift),
                };
            }
        }

        /// <summary>
        /// One weighted frame reference from EnumerateFrameRanges; Shift is zero for contrast
        /// frames and the mask shift for mask frames.
        /// </summary>
        internal struct MaskRangeEntry
        {
            internal int FrameIndex;
            internal float Weight;
            public Vector2 Shift;
        }
    }
}
