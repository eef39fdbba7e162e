using System;
using System.Drawing;
using WelroVo;
using WelroVo.Internal;
using System.Resources;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM image that is able to be displayed and manipulated
    /// </summary>
    public partial class DicomImage : IDisposable
    {

        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {

            // A null final argument is passed to ComputeMinAndMax, and the results come only from
            // the dataset, Centile and the two scaling flags.
            DataSet.ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }


        /// <summary>
        /// Gets or sets the image pixel data referenced by Frame
        /// </summary>
        public object Pixels
        {
            get { return DataSet[Keyword.PixelData].ValueInContext(DataSet); }
            // Assigning pixel data replaces the PixelData attribute through DataSet.Add.
            set { DataSet.Add(Keyword.PixelData, value); }
        }

        /// <summary>
        /// Returns the uncompressed image pixel data for all frames
        /// </summary>
        public System.Array RawPixels
        {
            get { return DataSet.RawPixels; }
            set { DataSet.RawPixels = value; }
        }



        /// <summary>
        /// Ensures all frames are decompressed, which may be useful to free memory being used by any associated codec.
        /// </summary>
        public void DecompressAll()
        {
            // Decompress is called once for the pixel store; without pixel data nothing happens.
            if (DataSet.Pixels != null)
            {
                DataSet.Pixels.Decompress(DataSet);
            }
        }


        /// <summary>
        /// Changes the associated DICOM stream to the decompressed form (call to avoid continual decompression)
        /// </summary>
        public void ChangeToDecompressed()
        {
            DataSet.ChangeToDecompressed();
        }
        /// <summary>
        /// Returns/sets current mono-chrome modality LUT being used
        /// </summary>
        public Int16 ModalityLUT
        {
            get { return modalityLut; }
            set { modalityLut = value; Invalidate(); }
        }

        /// <summary>
        /// Returns/sets current mono-chrome VOILUT being used
        /// </summary>
        public Int16 VoiLUT
        {
            get { return cachedLutIndex; }
            set { cachedLutIndex = value; Invalidate(); }
        }

        /// <summary>
        /// Returns the LUT actually in use (or 0 if none in use)
        /// </summary>
        public Int16 VoiLUTInUse
        {
            // This falls back to 0 when the chosen index has no item in the VOI LUT sequence, so
            // it reports 0 instead of a stale selection.
            get { return (DataSet.GetSequenceItem(WelroVo.Enums.Keyword.VOILUTSequence, cachedLutIndex) != null) ? cachedLutIndex : Convert.ToInt16(0); }
        }


        /// <summary>
        /// Returns/sets the default image cache mode
        /// </summary>
        public static CacheTypes DefaultCacheMode
        {
            get { return defaultCacheType; }
            // Each change to the default cache mode is written to the cache log before it is
            // stored.
            set { LogWriter.LogMessage(null, LogLevel.L_CACHE, "DefaultCacheMode = " + value); defaultCacheType = value; }
        }

        /// <summary>
        /// Returns/sets the default VOI LUT
        /// </summary>
        public static Int16 DefaultVoiLUT
        {
            get { return defaultModalityLut; }
            set { defaultModalityLut = value; }
        }

        /// <summary>
        /// Returns/sets the default modality LUT
        /// </summary>
        public static Int16 DefaultModalityLUT
        {
            get { return defaultModalityLut2; }
            set { defaultModalityLut2 = value; }
        }

        /// <summary>
        /// Returns/sets the default presentation LUT
        /// </summary>
        public static Int16 DefaultPresentationLUT
        {
            get { return defaultPresentationLut; }
            set { defaultPresentationLut = value; }
        }

        /// <summary>
        /// Returns/sets the current presentation LUT
        /// </summary>
        public Int16 PresentationLUT
        {
            get { return presentationLut; }
            set { presentationLut = value; Invalidate(); }
        }

        /// <summary>
        /// Returns/sets the current window width multiplier
        /// </summary>
        public float WidthMultiplier
        {
            get { return widthMultiplier; }
            // Window-related setters call Invalidate so the rendered pixels are rebuilt. Geometry
            // setters such as FlipState and Scroll only call Redraw.
            set { if (widthMultiplier != value) { widthMultiplier = value; Invalidate(); } }
        }


        /// <summary>
        /// Returns/sets the level shift of the image display
        /// </summary>
        public float LevelShift
        {
            get { return levelShift; }
            set { if (levelShift != value) { levelShift = value; Invalidate(); }; }
        }

        /// <summary>
        /// Returns/sets the level of the image display
        /// </summary>
        public float Level
        {
            // Until Level is set explicitly, every read applies the default window again, so the
            // value follows the dataset and presentation state. Any set, even to the same value,
            // fixes it from then on.
            get { if (!levelOverridden) { ApplyDefaultWindow(true); } return level; }
            set { levelOverridden = true; if (level != value) { level = value; Invalidate(); } }
        }

        /// <summary>
        /// Returns/sets whether to show display labels
        /// </summary>
        public bool ShowLabels
        {
            get { return showLabels; }
            // Labels are drawn on top of the image, so changing them needs only a redraw and no
            // pixel rebuild.
            set { if (showLabels != value) { showLabels = value; Redraw(); } }
        }

        /// <summary>
        /// Returns/sets the width of the image display
        /// </summary>
        public float Width
        {
            // Width has its own flag, separate from Level, so setting one of them leaves the other
            // on the default window.
            get { if (!levelChecked) { ApplyDefaultWindow(true); } return savedWidth; }
            // The flag is set before the comparison, so assigning the current value still stops
            // further default-window updates.
            set { levelChecked = true; if (savedWidth != value) { savedWidth = value; Invalidate(); } }
        }

        /// <summary>
        /// Returns the size (in pixels) of the displayed image
        /// </summary>
        public Size Size
        {
            get { return DataSet.Size; }
        }


        /// <summary>
        /// Returns an estimate of the displayed size of the image
        /// </summary>
        /// <param name="Matrix">The image transformation matrix being used</param>
        /// <returns>A Size representing the displayed image</returns>
        public Size DisplaySize(System.Drawing.Drawing2D.Matrix Matrix)
        {
            return GetRoundedBounds(Matrix).Size;
        }


        /// <summary>
        /// Estimates the size of the displayed image
        /// </summary>
        /// <param name="Matrix">The transformation matrix being used to apply zoom/flip etc</param>
        /// <returns>A Rectangle structure representing the size of the image</returns>
        internal Rectangle GetRoundedBounds(System.Drawing.Drawing2D.Matrix Matrix)
        {
            // Rounding to whole pixels can change a fractional edge by up to half a pixel, so
            // callers that need exact bounds use GetTransformedBounds.
            return Rectangle.Round(GetTransformedBounds(Matrix));
        }

        /// <summary>
        /// Estimates the size of the displayed image in floating point
        /// </summary>
        /// <param name="Matrix">The transformation matrix being used to apply zoom/flip etc</param>
        /// <returns>A RectangleF structure representing the size of the image in floating point</returns>
        internal RectangleF GetTransformedBounds(System.Drawing.Drawing2D.Matrix Matrix)
        {

            DicomDataSet context = this.GetPresentationState(Frame);
            // The full image size is the fallback whenever the presentation state gives no
            // displayed area, so the bounds always cover something.
            RectangleF rect = new Rectangle(Point.Empty, Size);
            if (context != null)
            {
                if (this.HasFeature(PresentationStateFeatures.DisplayArea))
                {
                    Rectangle area = GetDisplayedArea(context);
                    if (!area.IsEmpty)
                    {
                        rect = area;
                    }
                }
            }
            // Matrix applies zoom, rotation and flip, so the result can have a different width and
            // height than rect.
            return BufferAllocator.TransformBounds(Matrix, rect);
        }

        /// <summary>
        /// Returns the displayed area selected by the presentation state, expanded to include the border
        /// </summary>
        /// <param name="context">The presentation state to use</param>
        internal Rectangle GetDisplayedArea(DicomDataSet context)
        {
            // Rectangle.Empty is returned when there is no presentation state, when the
            // display-area feature is off, or when no displayed-area item matches this frame.
            Rectangle ret = Rectangle.Empty;
            if (context != null && this.HasFeature(PresentationStateFeatures.DisplayArea))
            {
                DicomAttribute vsa = context.GetAttribute(Keyword.DisplayedAreaSelectionSequence);
                DicomDataSet ti = this.FindFrameDataSet(vsa, false);
                if (ti != null)
                {
                    // Both corner attributes are taken as present and holding at least two values;
                    // a missing attribute or a non-int[] value fails here instead of giving an
                    // empty area.
                    int[] topLeft = ti.GetAttribute(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
                    int[] bottomRight = ti.GetAttribute(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];
                    ret = Rectangle.FromLTRB(topLeft[0], topLeft[1], bottomRight[0], bottomRight[1]);
                    // Normalize runs before the border is added, so the one-pixel grow always
                    // applies to a rectangle that starts from its smaller corner.
                    ret = BufferAllocator.Normalize(ret);
                    // The corners from the presentation state are 1-based pixel positions and both
                    // are inclusive. Moving left and top back by one and growing by one gives the
                    // 0-based area. For example, corners (1,1) and (512,512) give X=0, Y=0,
                    // Width=512, Height=512.
                    ret.X -= 1;
                    ret.Y -= 1;
                    ret.Width += 1;
                    ret.Height += 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns/sets the current rotation state
        /// </summary>
        public RotateState RotateState
        {
            get { return rotateState; }
            set { if (value != rotateState) { rotateState &= RotateState.doRotateRight; rotateState = value; Redraw(); } }
        }

        /// <summary>
        /// Returns/sets the current flip state (horizontal and/or vertical)
        /// </summary>
        public FlipState FlipState
        {
            get { return flipState; }
            set { if (value != flipState) { flipState = value; Redraw(); } }
        }

        /// <summary>
        /// Returns/sets the current scroll offset of the image
        /// </summary>
        public PointF Scroll
        {
            get { return scrollOffset; }
            set { if (scrollOffset != value) { scrollOffset = value; Redraw(); } }
        }

        /// <summary>
        /// Returns/sets whether to show updates in the image display
        /// </summary>
        public bool ShowUpdates
        {
            get { return showUpdates; }
            set { if (value != showUpdates) { showUpdates = value; Update(); } }
        }


        internal void SetScrollPosition(System.Drawing.Point A_0)
        {
            Scroll = A_0;
        }

        /// <summary>
        /// Returns/sets the current zoom factor
        /// </summary>
        public float Zoom
        {
            get { return zoom; }
            set
            {
                value = Math.Abs(value);
                // The sign is dropped and the value is kept at 0.01 or more, so zoom is never zero
                // or negative. For example, -0.005 becomes 0.01.
                if (value < 0.01f)
                {
                    value = 0.01f;
                }
                // Unlike most setters here, this one redraws even when the value has not changed.
                zoom = value; Redraw();
            }
        }


        /// <summary>
        /// Returns/sets the currently applied angle of the image
        /// </summary>
        public float Angle
        {
            get { return angle; }
            set { angle = value; Redraw(); }
        }


        /// <summary>
        /// Returns/sets the stretch mode associated with this image
        /// </summary>
        public StretchModes StretchMode
        {
            get { return stretchMode; }
            // A new stretch mode changes the layout, so RefreshLayout is called instead of only
            // Redraw.
            set { if (stretchMode != value) { stretchMode = value; RefreshLayout(); } }
        }

        internal StretchModes StretchModeUsingPS
        {
            // A presentation state that uses the display-area feature decides the stretch mode. In
            // that case the value set through StretchMode is ignored.
            get
            {
                DicomDataSet context = this.GetPresentationState(Frame);
                if (context != null && this.HasFeature(PresentationStateFeatures.DisplayArea))
                {
                    return DetermineStretchMode(context);
                }
                return stretchMode;
            }
        }


        /// <summary>
        /// Returns file name
        /// </summary>
        public string Name
        {
            get { return DataSet.Name; }
            set { DataSet.Name = value; }
        }

    }
}
