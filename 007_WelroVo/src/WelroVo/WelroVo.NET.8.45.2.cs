/*
 * Fills a raw pixel buffer with the capture background colour in the layout of a given draw type,
 * and finds the mask-subtraction settings for a frame. GetMaskRange builds and caches MaskRanges
 * on first use and picks the first active range that covers the frame. It works on a clone of that
 * range, then sets its mask frames, sub-pixel shift and contrast-frame window for that frame. Two
 * global registry words change its behaviour: one turns subtraction off and one selects a centred
 * contrast window.
 */
namespace WelroVo {
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Representation in 2D of DICOM image
    /// </summary>
    public partial class DicomImage : System.IDisposable
    {
        /// <summary>
        /// The caller owns the buffer; palette and unchanged draw types leave it as it is.
        /// </summary>
        private void FillBackground(byte[] outbyte, DrawType toDrawtype)
        {
            int idx = 0;
            byte bt = 0;
            int bdx = 0;
            byte[] short_bytes = null;
            int idx16 = 0;
            byte ushort_true_b = 0;
            int idx32 = 0;
            int idxYbr = 0;

            switch (toDrawtype)
            {
                case DrawType.YBR:
                case DrawType.YBR_ICT:
                    {
                        idxYbr = 0;
                        // The buffer length must be a multiple of 3. Offset 0 (luma) keeps its
                        // value, while both chroma bytes are set to the neutral value 128.
                        while (idxYbr < outbyte.Length)
                        {
                            outbyte[idxYbr + 1] = 128;
                            outbyte[idxYbr + 2] = 128;
                            idxYbr += 3;
                        }

                        break;
                    }

                case DrawType.MONO32:
                    {
                        ushort_true_b = DicomUtilities.ToGrayByte(CaptureBackColour);
                        idx32 = 0;
                        while (idx32 < outbyte.Length)
                        {
                            outbyte[idx32] = ushort_true_b;
                            ++idx32;
                        }

                        break;
                    }

                case DrawType.MONO16:
                    {
                        // The two bytes are written in the reverse of the order BitConverter
                        // returns them, so byte 1 of each pair lands first in the buffer.
                        short_bytes = BitConverter.GetBytes(DicomUtilities.ToGrayUShort(CaptureBackColour));
                        idx16 = 0;
                        while (idx16 < outbyte.Length)
                        {
                            outbyte[idx16] = short_bytes[1];
                            outbyte[idx16 + 1] = short_bytes[0];
                            idx16 += 2;
                        }

                        break;
                    }

                case DrawType.MONO8:
                    {
                        bt = DicomUtilities.ToGrayByte(CaptureBackColour);
                        idx = 0;
                        while (idx < outbyte.Length)
                        {
                            outbyte[idx] = bt;
                            ++idx;
                        }

                        break;
                    }

                case DrawType.RGB:
                case DrawType.BGR:
                    {
                        bdx = 0;
                        // The length must be a multiple of 3, since each step writes three bytes.
                        while (bdx < outbyte.Length)
                        {
                            outbyte[bdx] = CaptureBackColour.R;
                            outbyte[bdx + 1] = CaptureBackColour.G;
                            outbyte[bdx + 2] = CaptureBackColour.B;
                            bdx += 3;
                        }

                        break;
                    }

                case DrawType.PALETTE8:
                    break;
                case DrawType.PALETTE16:
                    break;
                case DrawType.UNCHANGED:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when subtraction is disabled, when there are no mask ranges, or when no
        /// active range covers the frame.
        /// </summary>
        internal DicomMaskRange GetMaskRange(int frame)
        {
            DicomMaskRange[] mranges = null;
            int mindex = 0;
            DicomMaskRange candidate = null;
            DicomMaskRange mrm = null;
            DicomDataSet ds = null;
            int maskCount = 0;
            int start = 0;
            int frameIndex = 0;
            object o = null;
            float[] mask_shift = null;

            if (DicomGlobal.GetRegWord("DisableMaskSubtraction", 0) > 0)
            {
                return null;
            }

            // Caches the ranges so that later calls skip rebuilding them.
            if (MaskRanges == null)
            {
                MaskRanges = BuildMaskRanges();
            }

            if (MaskRanges == null)
            {
                return null;
            }

            mranges = this.MaskRanges;
            mindex = 0;
            // The first match wins. A range with no ApplicableFrames matches every frame;
            // otherwise the frame must lie between their minimum and maximum, inclusive.
            while (mindex < mranges.Length)
            {
                candidate = mranges[mindex];

                if (candidate.Mode != WelroVo.Enums.MaskMode.None)
                {
                    if (candidate.ApplicableFrames == null)
                    {
                        break;
                    }

                    if (frame >= candidate.ApplicableFrames.Min() && frame <= candidate.ApplicableFrames.Max())
                    {
                        break;
                    }
                }

                ++mindex;
            }

            // This check matters because candidate still holds the last range examined even when
            // nothing matched.
            if (mindex >= mranges.Length)
            {
                return null;
            }

            // Works on a clone so that the per-frame edits below never change the cached
            // MaskRanges.
            mrm = candidate.Clone() as DicomMaskRange;

            switch (mrm.Mode)
            {
                case WelroVo.Enums.MaskMode.TimeDifference:
                    {
                        // For example, frame 10 with TIDOffset 3 gives mask frame 7.
                        mrm.MaskFrames[0] = frame - mrm.TIDOffset;
                        break;
                    }

                case WelroVo.Enums.MaskMode.ReverseTimeDifference:
                    {
                        frameIndex = 0;
                        while (frameIndex < mrm.MaskFrames.Length)
                        {
                            // Mask frame i steps back 2 more for each index. For example,
                            // applicable frames [10, 11] with offset 3 give mask frames [7, 6].
                            // ApplicableFrames needs at least as many entries as MaskFrames.
                            mrm.MaskFrames[frameIndex] = mrm.ApplicableFrames[frameIndex] - (mrm.TIDOffset + (frameIndex * 2));
                            ++frameIndex;
                        }
                        break;
                    }
            }

            // The sub-pixel shift comes from this frame's functional group.
            ds = DataSet.FunctionalGroupDataSet(WelroVo.Enums.Keyword.FramePixelShiftSequence, frame);

            if (ds != null && ds[WelroVo.Enums.Keyword.MaskSubPixelShift].ExistsWithValue)
            {
                o = ds.Value(WelroVo.Enums.Keyword.SubtractionItemID);
                mask_shift = ds[WelroVo.Enums.Keyword.MaskSubPixelShift].Value as float[];

                if (mask_shift.Count() == 2)
                {
                    // The shift is applied only when the data set has exactly two components and
                    // either has no SubtractionItemID or its ID matches this range.
                    if (o == null || Int32.Parse(o.ToString()) == mrm.SubtractionItemId)
                    {
                        mrm.MaskShift = new System.Drawing.PointF(mask_shift[0], mask_shift[1]);
                    }
                }
            }

            if (DicomGlobal.GetRegWord("UseNonStandardContrastFrames", 0) > 0)
            {
                // Centres the contrast window on the frame. For example, 5 contrast frames
                // rounds 2.5 up to 3, so the range is frame-3 to frame+1. With 4 frames the range
                // is frame-2 to frame+1.
                maskCount = mrm.NumberOfContrastFrames;
                start = frame - (int)Math.Round(maskCount / 2d, MidpointRounding.AwayFromZero);
            }
            else
            {
                maskCount = mrm.NumberOfContrastFrames;
                // The standard window starts at the frame itself. For example, frame 10 with 3
                // contrast frames gives 10, 11, 12.
                start = frame;
            }

            // Each frame number is passed through ClampFrame. A count of zero gives an empty
            // array.
            mrm.ContrastFrames = Enumerable.Range(start, maskCount).Select(ClampFrame).ToArray();

            return mrm;
        }
    }
}
