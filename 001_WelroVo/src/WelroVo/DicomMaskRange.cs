/*
 * Holds the settings for one mask range: a mode, lists of applicable, mask and contrast frames, a
 * point shift, a fraction and two integer counters that both start at 1. Clone returns a copy with
 * its own MaskFrames array. The other arrays stay shared with the original, because
 * MemberwiseClone copies only their references.
 */
namespace WelroVo
{
    public class DicomMaskRange
    {
        private Enums.MaskMode _Mode;
        private int[] _ApplicableFrames;
        private int[] _MaskFrames;
        private int[] _contrastFrames;
        private int _NumberOfContrastFrames = 1;
        private System.Drawing.PointF _MaskShift = new System.Drawing.PointF(0, 0);
        private int _TIDOffset = 1;
        private float _MaskFraction = 1;
        /// <summary>
        /// Makes a shallow copy with MemberwiseClone, then replaces MaskFrames with a fresh copy so
        /// edits to the clone's mask list don't reach this instance. MaskFrames must be non-null
        /// here, or the Clone call on it throws.
        /// </summary>
        internal object Clone()
        {
            DicomMaskRange result = this.MemberwiseClone() as DicomMaskRange;
            result.MaskFrames = MaskFrames.Clone() as int[];
            return result;
        }
        public Enums.MaskMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                _Mode = value;
            }
        }

        public int[] ApplicableFrames
        {
            get
            {
                return _ApplicableFrames;
            }
            set
            {
                _ApplicableFrames = value;
            }
        }
        public int[] MaskFrames
        {
            get
            {
                return _MaskFrames;
            }
            set
            {
                _MaskFrames = value;
            }
        }
        /// <summary>
        /// Unlike the other frame lists this one is internal, and Clone does not copy it, so a
        /// clone and its source share the same contrast array.
        /// </summary>
        internal int[] ContrastFrames
        {
            get
            {
                return _contrastFrames;
            }
            set
            {
                _contrastFrames = value;
            }
        }
        public int NumberOfContrastFrames
        {
            get
            {
                return _NumberOfContrastFrames;
            }
            set
            {
                _NumberOfContrastFrames = value;
            }
        }
        public System.Drawing.PointF MaskShift
        {
            get
            {
                return _MaskShift;
            }
            set
            {
                _MaskShift = value;
            }
        }
        public int TIDOffset
        {
            get
            {
                return _TIDOffset;
            }
            set
            {
                _TIDOffset = value;
            }
        }
        public float MaskFraction
        {
            get
            {
                return _MaskFraction;
            }
            set
            {
                _MaskFraction = value;
            }
        }
    }
}
