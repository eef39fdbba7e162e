/*
 * Builds the affine matrix that maps image pixels to display coordinates, and also exposes dataset
 * identifiers and presentation-state frame lookups. CoreMatrix does the whole computation. It
 * returns UserMatrix when one is set. Otherwise it reads any missing stretch mode and zoom, plus
 * rotation and flip, from the presentation state for the current Frame. It then appends
 * pixel-aspect scaling, rotation, flips, zoom, translation and screen-aspect correction in that
 * order. The BuildMatrix overloads and Matrix(DicomViewer) are the entry points, all passing
 * Scroll as the offset. HasFrameReference tests whether a presentation state refers to this
 * instance and frame.
 */
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Calculates a transform matrix based off the parameters provided
        /// </summary>
        /// <param name="OutputSize">The size of the destination window. If empty, the display size of the transformed image is used</param>
        /// <param name="UseAspect">If true, maintains the correct aspect ratio</param>
        /// <param name="Mode">Zooming behaviour. If null, it is determined from the presentation state</param>
        /// <param name="LocalZoom">Imagewise zoom. If null, it is determined from the presentation state. It is recalculated for StretchCentred and StretchTopLeft, and adjusted by the pixel sizes for TrueSize when ScreenPixelSize is specified</param>
        /// <param name="ScreenPixelSize">The physical size of a screen pixel - used for screen aspect correction and for Mode = TrueSize.</param>
        /// <param name="Offset">Final screen offset of the image top left</param>
        /// <param name="ForceBounding">If true, the rotated bounding box is used as if RotationBehaviour were BoundingBox</param>
        /// <returns>An affine transformation matrix</returns>
        protected virtual Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false)
        {
            // A set UserMatrix overrides every parameter, and the caller receives that same
            // object.
            if (UserMatrix != null)
            {
                return UserMatrix;
            }

            DicomDataSet dicomDataSet = GetPresentationStateFor(Frame);
            SizeF pixelSize;
            // pixelSize is kept for the TrueSize zoom adjustment further down.
            float aspectRatio = GetPixelAspectRatio(true, false, Frame, out pixelSize);
            RectangleF area = new RectangleF(PointF.Empty, Size);

            if (!Mode.HasValue)
            {
                Mode = GetStretchMode(dicomDataSet);
            }
            if (!LocalZoom.HasValue)
            {
                LocalZoom = ResolveZoom(dicomDataSet);
            }

            bool bounding = ForceBounding || RotationBehaviour == RotationBehaviour.BoundingBox;
            float? screenAspect = null;
            // Example: a 0.3 by 0.2 screen pixel gives a ratio of 1.5, so the height is divided by
            // 1.5 and the width by max(1, 0.667) = 1. The final scale by (1, 1.5) expands the
            // result back.
            if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
            {
                float screenRatio = ScreenPixelSize.Value.Width / ScreenPixelSize.Value.Height;
                OutputSize.Height /= Math.Max(1f, screenRatio);
                OutputSize.Width /= Math.Max(1f, 1f / screenRatio);
                screenAspect = screenRatio;
            }

            Matrix matrix = new Matrix();
            // Each RotateState step adds 270 degrees, so state 2 adds 540, which is the same as
            // 180.
            float angle = Angle + (int)RotateState * 270;
            FlipState flipState = FlipState;
            // The presentation-state spatial transform replaces both the rotation and the flip.
            // Only a horizontal flip of "Y" is read, so any vertical flip from FlipState is
            // dropped here.
            if (dicomDataSet != null && HasFeature(PresentationStateFeatures.SpatialTransform))
            {
                angle = dicomDataSet.GetAttributeByKeyword(Keyword.ImageRotation).GetFirstUInt16();
                flipState = dicomDataSet.GetAttributeByKeyword(Keyword.ImageHorizontalFlip).ToString() == "Y" ? FlipState.doFlipHorizontal : FlipState.doFlipNone;
            }

            // The image is only ever stretched, never shrunk. An aspect ratio of 2 scales x by 1
            // and y by 2. The area is re-measured so that the rotation centre and the flip offsets
            // use the stretched extents.
            if (UseAspect && aspectRatio != 1f)
            {
                matrix.Scale(Math.Max(1f, 1f / aspectRatio), Math.Max(1f, aspectRatio), MatrixOrder.Append);
                area = MatrixExtensions.TransformRectangleF(matrix, area, true);
            }

            // Unless bounding is set, positioning uses this aspect-only box, so rotation turns the
            // image about its centre without re-anchoring its top-left.
            Matrix boundsMatrix = matrix.Clone();
            matrix.RotateAt(angle, GraphicsHelper.Center(area), MatrixOrder.Append);
            if (EnumHelper.HasFlag(flipState, FlipState.doFlipHorizontal))
            {
                // The mapping x' = -x + width mirrors the range [0, width] onto itself, so the
                // image stays in place.
                matrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, area.Width, 0f), MatrixOrder.Append);
            }
            if (EnumHelper.HasFlag(flipState, FlipState.doFlipVertical))
            {
                matrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, area.Height), MatrixOrder.Append);
            }

            // When no window size is given, the image's own rotated display size is used, and the
            // stretch modes then fit at zoom 1.
            if (OutputSize.IsEmpty)
            {
                OutputSize = DisplaySize(matrix);
            }

            // The fit zoom is the smaller axis ratio. For example, a 400x200 display in an 800x800
            // window gives min(2, 4) = 2. Stretch modes always position by the rotated bounding
            // box.
            if (Mode.Value == StretchModes.StretchCentred || Mode.Value == StretchModes.StretchTopLeft)
            {
                SizeF displaySize = DisplaySize(matrix);
                // If both output dimensions are zero or the display size is empty, the zoom falls
                // back to 1 to avoid dividing by zero.
                if ((OutputSize.Height != 0f || OutputSize.Width != 0f) && !displaySize.IsEmpty)
                {
                    LocalZoom = Math.Min(OutputSize.Width / displaySize.Width, OutputSize.Height / displaySize.Height);
                }
                else
                {
                    LocalZoom = 1f;
                }
                bounding = true;
            }

            if (bounding)
            {
                boundsMatrix = matrix.Clone();
            }

            // TrueSize multiplies the zoom by the smaller image pixel spacing over the smaller
            // screen pixel size. For example, 0.5 over 0.25 doubles the zoom.
            if (Mode.Value == StretchModes.TrueSize && ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty && pixelSize != SizeF.Empty)
            {
                LocalZoom = LocalZoom * Math.Min(pixelSize.Height, pixelSize.Width) / Math.Min(ScreenPixelSize.Value.Height, ScreenPixelSize.Value.Width);
            }

            matrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
            boundsMatrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
            // Moving the normalized top-left of the chosen box to the origin makes later offsets
            // relative to the visible image corner.
            PointF location = GraphicsHelper.NormalizeRectangle(GetDisplayRectangleF(boundsMatrix)).Location;
            matrix.Translate(0f - location.X, 0f - location.Y, MatrixOrder.Append);

            StretchModes value = Mode.Value;
            if (value == StretchModes.StretchCentred)
            {
                // Centring uses the size of the fully transformed image, so any slack in the
                // window is split evenly on both sides.
                SizeF size = GraphicsHelper.NormalizeRectangle(GetDisplayRectangleF(matrix)).Size;
                matrix.Translate((OutputSize.Width - size.Width) / 2f, (OutputSize.Height - size.Height) / 2f, MatrixOrder.Append);
            }
            else if (value == StretchModes.TrueSize || value == default(StretchModes))
            {
                // Scroll is applied only for TrueSize or the default mode, and only when no
                // presentation-state display area is active. StretchTopLeft ignores the offset.
                if (dicomDataSet == null || !HasFeature(PresentationStateFeatures.DisplayArea))
                {
                    matrix.Translate(Offset.X, Offset.Y, MatrixOrder.Append);
                }
            }

            // This undoes the OutputSize shrink made earlier, so the image appears undistorted on
            // non-square screen pixels.
            if (screenAspect.HasValue)
            {
                matrix.Scale(Math.Max(1f, 1f / screenAspect.Value), Math.Max(1f, screenAspect.Value), MatrixOrder.Append);
            }
            return MatrixExtensions.RoundSmallElements(matrix);
        }

        /// <summary>
        /// No screen pixel size is passed, so neither screen-aspect correction nor the TrueSize
        /// pixel adjustment takes place, and the zoom comes from the presentation state.
        /// </summary>
        internal Matrix BuildMatrix(SizeF outputSize, StretchModes mode)
        {
            return CoreMatrix(outputSize, true, mode, null, null, Scroll);
        }

        internal Matrix BuildMatrix(SizeF outputSize, bool useAspect, StretchModes mode)
        {
            return CoreMatrix(outputSize, useAspect, mode, null, null, Scroll);
        }

        /// <summary>
        /// An empty Area fills the whole viewer display. Otherwise Area is mapped into viewer
        /// coordinates and its size is used. The viewer's PixelSize supplies the screen aspect.
        /// </summary>
        public Matrix Matrix(DicomViewer Viewer)
        {
            Size size;
            if (Area == RectangleF.Empty)
            {
                size = Viewer.GetDisplaySize();
            }
            else
            {
                Rectangle rectangle2 = Viewer.TransformRect(Area);
                size = rectangle2.Size;
            }
            return CoreMatrix(size, UseAspect: true, null, null, Viewer.PixelSize, Scroll);
        }

        /// <summary>
        /// These identifier properties store nothing locally; they read and write DataSet directly.
        /// </summary>
        public string StudyUID
        {
            get
            {
                return DataSet.StudyUID;
            }
            set
            {
                DataSet.StudyUID = value;
            }
        }

        public string SOPClass
        {
            get
            {
                return DataSet.SOPClass;
            }
            set
            {
                DataSet.SOPClass = value;
            }
        }

        public string SeriesUID
        {
            get
            {
                return DataSet.SeriesUID;
            }
            set
            {
                DataSet.SeriesUID = value;
            }
        }

        public string StudyDescription
        {
            get
            {
                return DataSet.StudyDescription;
            }
            set
            {
                DataSet.StudyDescription = value;
            }
        }

        public string SeriesDescription
        {
            get
            {
                return DataSet.SeriesDescription;
            }
            set
            {
                DataSet.SeriesDescription = value;
            }
        }

        public string InstanceUID
        {
            get
            {
                return DataSet.InstanceUID;
            }
            set
            {
                DataSet.InstanceUID = value;
            }
        }

        internal bool HasFrameReference(DicomDataSet presentationState, int frame, bool anyFrame)
        {
            // A presentation state without a referenced image sequence is treated as applying to
            // every image and frame.
            DicomAttribute references = presentationState.GetAttributeByKeyword(Keyword.ReferencedImageSequence);
            if (!references.Exists || references.sequence == null)
            {
                return true;
            }
            string instanceUID = InstanceUID;
            foreach (DicomDataSet item in references.ToDataSetCollection())
            {
                // Items that reference other instances are skipped. If no item matches, the result
                // is false.
                if (item.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String != instanceUID)
                {
                    continue;
                }
                DicomAttribute dicomAttribute = item.GetAttributeByKeyword(Keyword.ReferencedFrameNumber);
                // A matching item with no frame numbers covers all frames, as does the anyFrame
                // flag.
                if (!dicomAttribute.ExistsWithValue | anyFrame)
                {
                    return true;
                }
                // Frame numbers are read by value index from 1 to the value count inclusive.
                for (int num = 1; num <= dicomAttribute.GetValueCount(); num++)
                {
                    if (dicomAttribute.GetIntValueAt(num) == frame)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The current Frame is used, so the answer changes as the displayed frame changes.
        /// </summary>
        internal bool HasFrameReference(DicomDataSet presentationState, bool anyFrame)
        {
            return HasFrameReference(presentationState, Frame, anyFrame);
        }

        /// <summary>
        /// The sequence lookup is delegated to FindSequenceItem with the current Frame.
        /// </summary>
        internal DicomDataSet FindDataSet(DicomAttribute attribute, bool anyFrame)
        {
            return FindSequenceItem(attribute, Frame, anyFrame);
        }
    }
}
