using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace WelroVo
{
    /// <summary>
    /// Provides a high level imaging interface to dicom images.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region Presentation

        #region ResizeRatio

        /// <summary>
        /// Returns the on-screen height-to-width stretch for a frame, and through pixelSize the
        /// physical pixel size as (width, height) when one is known. A result of 1 means square
        /// pixels, and pixelSize stays empty whenever no size could be found.
        /// </summary>
        internal float ComputeAspectScale(bool anyFrame, bool forDisplay, int frame, out SizeF pixelSize)
        {
            pixelSize = SizeF.Empty;
            if (frame <= 0)
                frame = Frame;

            DicomDataSet state = GetPresentationStateFor(frame);
            if (state == null)
            {
                float ratio;
                try
                {
                    // Pixel spacing is stored row spacing first, so a spacing of 0.5\0.25 mm gives
                    // a width of 0.25, a height of 0.5 and a ratio of 0.5 / 0.25 = 2. Only
                    // millimetre units count here; any other unit falls through to the aspect
                    // ratio attribute.
                    if (DataSet.TryGetPixelSpacing(out float firstSpacing, out float secondSpacing, out string units, RectangleF.Empty, frame) && units.Contains("mm"))
                    {
                        pixelSize = new SizeF(secondSpacing, firstSpacing);
                        ratio = secondSpacing / firstSpacing;
                    }
                    else
                    {
                        DicomAttribute aspect = DataSet.GetAttributeByKeyword(Keyword.PixelAspectRatio);
                        if (aspect.ExistsWithValue)
                        {
                            // Pixel Aspect Ratio holds vertical then horizontal, so 4\3 gives
                            // about 1.333. A zero in either value would give an infinite or zero
                            // ratio, so square pixels are used instead.
                            float vertical = DicomHelpers.ParseFloatInvariant(aspect.GetValueAt(1));
                            float horizontal = DicomHelpers.ParseFloatInvariant(aspect.GetValueAt(2));
                            if (vertical == 0f || horizontal == 0f)
                                ratio = 1f;
                            else
                                ratio = vertical / horizontal;
                        }
                        else
                        {
                            ratio = 1f;
                        }
                    }
                }
                catch
                {
                    ratio = 1f;
                }
                return ratio;
            }

            // This fills in missing defaults, or throws if a required value is absent, before the
            // displayed area is read. It changes the state dataset itself.
            ApplyDefaultPresentation(state);
            DicomAttribute selection = state.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence);
            // When anyFrame is false, only an area entry that references this frame is accepted.
            DicomDataSet area = FindReferencedFrame(selection, !anyFrame);
            if (area == null)
                return 1f;

            float rows;
            float columns;
            DicomAttribute spacing = area.GetAttributeByKeyword(Keyword.PresentationPixelSpacing);
            if (spacing.ExistsWithValue)
            {
                rows = DicomHelpers.ParseFloatInvariant(spacing.GetValueAt(1));
                columns = DicomHelpers.ParseFloatInvariant(spacing.GetValueAt(2));
                // If either spacing value is zero or negative, it is ignored and the presentation
                // aspect ratio is tried next.
                if (columns > 0f && rows > 0f)
                {
                    pixelSize = new SizeF(columns, rows);
                    return rows / columns;
                }
            }

            DicomAttribute presentationAspect = area.GetAttributeByKeyword(Keyword.PresentationPixelAspectRatio);
            if (!presentationAspect.ExistsWithValue)
                return 1f;

            rows = DicomHelpers.ParseFloatInvariant(presentationAspect.GetValueAt(1));
            columns = DicomHelpers.ParseFloatInvariant(presentationAspect.GetValueAt(2));
            // Ratios more extreme than 10:1 either way, such as 1\20, are treated as bad data and
            // give square pixels.
            if (columns <= 0f || rows <= 0f || rows / columns > 10f || columns / rows > 10f)
                return 1f;

            // This value is only a ratio, not millimetres, but it is still returned as the pixel
            // size.
            pixelSize = new SizeF(columns, rows);
            return rows / columns;
        }

        /// <summary>
        /// The first area entry is edited in place. A missing sequence or corner throws through
        /// SetPresentationValue. A missing size mode becomes SCALE TO FIT. MAGNIFY needs a
        /// magnification ratio, TRUE SIZE gets a default spacing of 1\1, and without a spacing an
        /// aspect ratio is required. A nonzero SkipPSCheck setting skips these last three checks.
        /// </summary>
        private static void ApplyDefaultPresentation(DicomDataSet state)
        {
            SetPresentationValue(state, Keyword.DisplayedAreaSelectionSequence);
            var area = (state[Keyword.DisplayedAreaSelectionSequence].Value as DicomDataSetCollection).FirstOrDefault();
            SetPresentationValue(area, Keyword.DisplayedAreaTopLeftHandCorner);
            SetPresentationValue(area, Keyword.DisplayedAreaBottomRightHandCorner);
            SetPresentationValue(area, Keyword.PresentationSizeMode, "SCALE TO FIT");

            if (area[Keyword.PresentationSizeMode].Value.ToString() == "MAGNIFY" && DicomGlobal.GetRegWord("SkipPSCheck", 0) == 0)
                SetPresentationValue(area, Keyword.PresentationPixelMagnificationRatio);

            if (area[Keyword.PresentationSizeMode].Value.ToString() == "TRUE SIZE" && DicomGlobal.GetRegWord("SkipPSCheck", 0) == 0)
                SetPresentationValue(area, Keyword.PresentationPixelSpacing, "1\\1");

            if (!area[Keyword.PresentationPixelSpacing].ExistsWithValue && DicomGlobal.GetRegWord("SkipPSCheck", 0) == 0)
                SetPresentationValue(area, Keyword.PresentationPixelAspectRatio);
        }

        /// <summary>
        /// An attribute that already has a value is never overwritten. With no default value
        /// supplied, a missing attribute is an error rather than being left empty.
        /// </summary>
        private static void SetPresentationValue(DicomDataSet dataSet, Keyword keyword, string value = null)
        {
            if (dataSet[keyword].ExistsWithValue)
                return;
            if (string.IsNullOrEmpty(value))
                throw new DicomException(743, DicomHelpers.GetGroup(keyword), DicomHelpers.GetElement(keyword));
            dataSet.Add(keyword, value);
        }

        #endregion

        #region State

        /// <summary>
        /// Gets or sets the presentation state of the image. If the value is null, the first matching presentation state (if any) is provide by <see cref="PresentationStates"/>, which is the preferred location to set presentation states.
        /// </summary>
        /// <remarks>
        /// A presentation state must be a matching presentation state with the Image. The preferred way of setting a state is to set a matched state into the <see cref="PresentationStates"/> collection on this object.
        /// </remarks>
        public DicomDataSet PresentationState
        {
            get
            {
                return presentationStateSet;
            }
            // Assigning even the same instance clears the caches. The PresentationStates setter,
            // by contrast, ignores an identical reference.
            set
            {
                this.presentationStateSet = value;
                this.ClearAllCaches();
            }
        }

        /// <summary>
        /// Gets a list of compatible presentation states for this dataset. Multiple matches are permitted providing each presentation state represents either a fixed view or a different frame.
        /// </summary>
        /// <remarks>
        /// This collection gets populated with presentation states that can be used to render images. Add additional states to this collection to provide a nunber of viewing modes.
        /// </remarks>
        public DicomDataSetCollection PresentationStates
        {
            get
            {
                return dataSetCollection;
            }
            set
            {
                if (ReferenceEquals(dataSetCollection, value))
                    return;
                dataSetCollection = value;
                ClearAllCaches();
            }
        }

        internal DicomDataSetCollection GetStatesForFrame(int frame)
        {
            DicomDataSetCollection states = new DicomDataSetCollection();
            foreach (DicomDataSet current in PresentationStates)
            {
                if (current.IsPresentationStateFor(this, frame))
                    states.Add(current);
            }
            return states;
        }

        internal DicomDataSetCollection GetStatesForCurrentFrame()
        {
            return this.GetStatesForFrame(Frame);
        }

        internal DicomDataSet GetPresentationStateFor(int frame)
        {
            // An explicitly set state takes priority over the collection, but only if it matches
            // this frame.
            if (presentationStateSet != null && presentationStateSet.IsPresentationStateFor(this, frame))
                return presentationStateSet;

            DicomDataSetCollection states = GetStatesForFrame(frame);
            if (states.Count == 0)
                return null;
            return states[0];
        }

        #endregion

        #endregion

        #region BITMAP

        /// <summary>
        ///  Gets a a WIndows gdi+ bitmap equivalent of a frame of the dataset defined by the Frame property, with square pixels and at the recommended render size.
        /// </summary>
        /// <returns>A System.Drawing.Bitmap</returns>
        public Bitmap Bitmap()
        {
            return Bitmap(Frame);
        }

        /// <summary>
        ///  Gets a Windows gdi+ bitmap equivalent of this image, with square pixels and the default render size.
        /// </summary>
        /// <returns>A System.Drawing.Bitmap</returns>
        public Bitmap Bitmap(int frame)
        {
            Size size;
            size = RenderedSize;
            return Bitmap(size, PixelFormat.Format32bppArgb, Matrix((SizeF)size), frame);
        }

        /// <summary>
        ///  Gets a Windows gdi+ bitmap equivalent of this image, taking into consideration the size and pixel format. This overload allows to clip and scale, mirror, flip, rotate and translate the image.
        /// </summary>
        /// <param name="Size">The bitmap size</param>
        /// <param name="Format">The bitmap pixel format</param>
        /// <param name="Matrix">A matrix, for example obtained with the Matrix function.</param>
        /// <returns>A System.Drawing.Bitmap</returns>
        public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix)
        {
            return Bitmap(Size, Format, Matrix, Frame);
        }
        /// <summary>
        ///  Gets a Windows gdi+ bitmap equivalent of this image, taking into consideration the size and pixel format. This overload allows to clip and scale, mirror, flip, rotate and translate the image.
        /// </summary>
        /// <param name="Size">The bitmap size</param>
        /// <param name="Format">The bitmap pixel format</param>
        /// <param name="Matrix">A matrix, for example obtained with the Matrix function.</param>
        /// <param name="frame">The 1-based frame number</param>
        /// <returns>A System.Drawing.Bitmap</returns>
        public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix, int frame)
        {
            // This checks the Frame property, not the frame argument, so a zero frame argument
            // gets past this check.
            if (Frame == 0)
                throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
            if (DataSet.Pixels == null)
                throw new DicomException(520);
            if (Size == Size.Empty)
                Size = this.Size;

            // The request is null-checked here but then passed on to both render paths unchanged.
            PixelRequest pixelRequest = DataSet.CreateZoomedPixelRequest(Matrix, frame, RequestType.Synchronous);
            if (pixelRequest != null)
                pixelRequest.ApplyTransform(this.Size, Size, Matrix);

            ViewerMode mode = CaptureMode();
            // Any capture mode other than Gdi or DirectX produces no bitmap. DirectX without
            // an initialised device falls back to drawing with GDI+.
            if (mode != ViewerMode.Gdi)
            {
                if (mode != ViewerMode.DirectX)
                    return null;

                if (GraphicsDevice.IsInitialized())
                {
                    RenderItemList renderItems;
                    // The render items are cloned because the texture list is disposed at the end
                    // of the using block.
                    using (RenderItemList texture = CurvedMprRenderer.CreateTexture(new ImageFrame(this, frame, null), false, null))
                    {
                        renderItems = texture.Clone();
                    }

                    // WIC encoding is only used when the UseWicForBitmaps setting is positive.
                    // Note that the WIC path ignores the requested pixel format.
                    if (DicomGlobal.GetRegWord("UseWicForBitmaps", 0) <= 0)
                        return this.CopyPixelsToBitmap(Size, Matrix, frame, pixelRequest, Format, renderItems);
                    return this.EncodeFrameBitmap(Size, Matrix, frame, pixelRequest, renderItems);
                }
            }

            Rectangle rectangle = new Rectangle(new Point(0, 0), Size);
            // The caller owns the returned bitmap and must dispose it.
            Bitmap bitmap = new Bitmap(rectangle.Width, rectangle.Height, Format);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                GdiViewerPanel panel = new GdiViewerPanel();
                DrawGdi(new ViewState(new GdiRenderer(graphics), Matrix, rectangle, rectangle, CaptureBackColour, frame, 0, null, 1f, RenderOptions.All, false), panel);
            }
            return bitmap;
        }

        #endregion
    }
}
