namespace WelroVo
{
    using System.Linq;
    using System.Collections.Generic;
    using System.Drawing;
    using Enums;

    /// <remarks>
    /// This class specifies the DICOM group 0028, which defines a range of masks.
    /// </remarks>
    public class DicomMaskRange
    {
        // Private variables.
        private MaskMode mode;
        private int[] applicableFrames;
        private int[] maskFrames;
        private int[] contrastFrames;
        /// <summary>
        /// Defaults to 1 so a range with no explicit count still describes a single contrast frame.
        /// </summary>
        private int numberOfContrastFrames = 1;
        private int subtractionItemId;
        private PointF maskShift = new PointF(0, 0);
        private int tidOffset = 1;
        /// <summary>
        /// Defaults to 1, meaning the full averaged mask is subtracted unless set lower.
        /// </summary>
        private float maskFraction = 1f;

        /// <summary>
        /// Gets or sets the <see cref="MaskMode"/>.
        /// MaskMode also known as subtraction mode (tag 0028,6100).
        /// </summary>
        public MaskMode Mode
        {
            get => mode;
            set => mode = value;
        }
        /// <summary>
        /// Gets or sets the applicable frames. Applicable Frames (tag 0028,6110).
        /// </summary>
        public int[] ApplicableFrames
        {
            get => applicableFrames;
            set => applicableFrames = value;
        }
        /// <summary>
        /// Gets or sets the mask frames. Mask Frame Numbers (tag 0028,6140).
        /// </summary>
        /// <value>
        /// The mask frames.
        /// </value>
        public int[] MaskFrames
        {
            get => maskFrames;
            set => maskFrames = value;
        }
        /// <summary>
        /// Gets or sets the contrast frames. Contrast Frame Numbers (tag 0028,6150).
        /// </summary>
        /// <value>
        /// The contrast frames.
        /// </value>
        internal int[] ContrastFrames
        {
            get => contrastFrames;
            set => contrastFrames = value;
        }
        /// <summary>
        /// Gets or sets the id of the item that is subtracted from the mask in subtraction mode.
        /// </summary>
        internal int SubtractionItemId
        {
            get => subtractionItemId;
            set => subtractionItemId = value;
        }
        /// <summary>
        /// Gets or sets the number of allocated contrast frames.
        /// </summary>
        /// <value>
        /// The number of allocated contrast frames.
        /// </value>
        public int NumberOfContrastFrames
        {
            get => numberOfContrastFrames;
            set => numberOfContrastFrames = value;
        }
        /// <summary>
        /// Gets or sets the mask shift horizontal and vertical pixel offset.
        /// </summary>
        public PointF MaskShift
        {
            get => maskShift;
            set => maskShift = value;
        }
        /// <summary>
        /// Gets or sets the TID offset.
        /// </summary>
        public int TIDOffset
        {
            get => tidOffset;
            set => tidOffset = value;
        }
        /// <summary>
        /// Gets or sets the mask fraction the fraction, between 0.0 and 1.0, by which each mask,
        /// referenced by the Mask Frames Numbers (0028,6140) attribute,
        /// will be subtracted from the combined pixel images that
        /// correspond to the frame specified in Contrast Frame Numbers (0028,6150).
        /// </summary>
        public float MaskFraction
        {
            get => maskFraction;
            set => maskFraction = value;
        }

        /// <summary>
        /// Clones a mask range from this one.
        /// </summary>
        /// <returns>A new instance.</returns>
        internal object Duplicate()
        {
            // MemberwiseClone copies every field, including the value-type MaskShift and
            // MaskFraction.
            DicomMaskRange range3 = base.MemberwiseClone() as DicomMaskRange;
            // Only MaskFrames gets a fresh array here; the other array fields still refer to the
            // same arrays as the source after MemberwiseClone. This line throws if MaskFrames is
            // null.
            range3.MaskFrames = (int[])MaskFrames.Clone();
            return range3;
        }
        /// <summary>
        /// Gets a collection of parameters for each mask.
        /// </summary>
        internal IEnumerable<MaskFrameSample> GetMaskSamples()
        {
            // Samples are produced lazily, so nulls and later changes to the frame arrays take
            // effect only when the caller enumerates.
            foreach (int item in ContrastFrames)
            {
                // Each contrast frame gets an equal positive share, so the contrast weights always
                // sum to 1. Example: 4 contrast frames give 0.25 each. An empty array yields no
                // contrast samples; a null array throws only when enumeration reaches this loop.
                yield return new MaskFrameSample { FrameIndex = item, Weight = 1f / ContrastFrames.Length, Shift = SharpDX.Vector2.Zero };
            }
            foreach (int item in MaskFrames)
            {
                // Mask weights are negative and sum to -MaskFraction, so the result is contrast
                // minus that fraction of the averaged mask. Example: MaskFraction 0.5 and 2 mask
                // frames give -0.25 each. Only mask samples carry MaskShift; contrast samples are
                // never shifted.
                yield return new MaskFrameSample { FrameIndex = item, Weight = (-MaskFraction / MaskFrames.Length), Shift = global::GraphicsExtensions.ToVector2(MaskShift) };
            }
            yield break;
        }
        /// <summary>
        /// One weighted frame read used when composing the subtracted image; the weights of all
        /// samples from one range add up to 1 - MaskFraction.
        /// </summary>
        internal struct MaskFrameSample
        {
            internal int FrameIndex;

            internal float Weight;

            public SharpDX.Vector2 Shift;
        }
    }
}
