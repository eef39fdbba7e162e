/*
 * Builds the 2D matrix that maps this image's pixel grid into an output area, applying
 * pixel-aspect correction, rotation, flips, zoom, translation and screen-pixel aspect correction
 * in that order. CoreMatrix does the work, and GetMatrix, GetMatrixWithAspect and
 * Matrix(DicomViewer) fill its optional arguments from Scroll and the viewer. The file also
 * forwards identity strings to DataSet and checks whether a referencing data set names this
 * instance and its current Frame.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Null Mode and LocalZoom are resolved from the effective data set of the current Frame.
        /// Each step is appended, so the steps apply in the order they appear.
        /// </summary>
        protected virtual Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false)
        {
            // A caller-set UserMatrix replaces the whole computation.
            if (UserMatrix != null)
                return UserMatrix;


            var dataSet = effective(Frame);
            var aspectRatio = DoGetAspectRatio(true, false, Frame, out SizeF pixelSpacing);

            RectangleF imageRect = new RectangleF(PointF.Empty, (SizeF)Size);

            if (!Mode.HasValue)
                Mode = DetermineStretchMode(dataSet);

            if (!LocalZoom.HasValue)
                LocalZoom = ResolveMagnificationZoom(dataSet);

            bool useBoundingBox = ForceBounding || RotationBehaviour == RotationBehaviour.BoundingBox;
            float? screenAspect = null;

            // The output size is shrunk along the screen's short axis, and the final step
            // stretches it back. Screen pixels 2x1 give ratio 2, so height is halved and width
            // kept, and at the end y is scaled by 2 and x by 1.
            if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
            {
                SizeF sizeF = ScreenPixelSize.Value;
                float ratio = sizeF.Width / sizeF.Height;
                OutputSize.Height /= Math.Max(1f, ratio);
                OutputSize.Width /= Math.Max(1f, 1f / ratio);
                screenAspect = ratio;
            }

            Matrix matrix = new Matrix();

            // Each unit of RotateState adds 270 degrees, so a value of 1 adds 270.
            float angle = Angle + ((int)RotateState) * 270;
            FlipState flipState = FlipState;

            // With a spatial-transform presentation state, the data set's rotation and horizontal
            // flip replace Angle, RotateState and FlipState, and any vertical flip is dropped.
            if ((dataSet != null) && this.HasFeature(PresentationStateFeatures.SpatialTransform))
            {
                angle = dataSet.GetAttribute(Keyword.ImageRotation).FirstUInt16();

                if (dataSet.GetAttribute(Keyword.ImageHorizontalFlip).ToString() == "Y")
                    flipState = FlipState.doFlipHorizontal;
                else
                    flipState = FlipState.doFlipNone;
            }

            // This only enlarges. Aspect 2 scales y by 2, and aspect 0.5 scales x by 2. imageRect
            // is updated so the rotation centre and flip offsets use the scaled size.
            if (UseAspect && aspectRatio != 1f)
            {
                matrix.Scale(Math.Max(1f, 1f / aspectRatio), Math.Max(1f, aspectRatio), MatrixOrder.Append);
                imageRect = MatrixExtensions.TransformRectangleF(matrix, imageRect, true);
            }

            // This copy is taken before rotation and flips. Unless bounding-box mode is on, the
            // origin shift later ignores them.
            Matrix boundsMatrix = matrix.Clone();
            matrix.RotateAt(angle, BufferAllocator.GetCentre(imageRect), MatrixOrder.Append);

            if (flipState.HasFlag(FlipState.doFlipHorizontal))
            {
                // This mirrors x and shifts by the width so the image stays in the range 0 to
                // width.
                matrix.Multiply(new Matrix(-1, 0, 0, 1, imageRect.Width, 0), MatrixOrder.Append);
            }

            if (flipState.HasFlag(FlipState.doFlipVertical))
            {
                matrix.Multiply(new Matrix(1, 0, 0, -1, 0, imageRect.Height), MatrixOrder.Append);
            }

            // An empty output size falls back to the transformed image's own display size.
            if (OutputSize.IsEmpty)
                OutputSize = (SizeF)DisplaySize(matrix);

            // The fit modes take the smaller axis ratio as zoom. Output 400x300 and display
            // 200x200 give min(2, 1.5) = 1.5. A zero output or empty display gives 1.
            if (Mode.Value == StretchModes.StretchCentred || Mode.Value == StretchModes.StretchTopLeft)
            {
                var displaySize = (SizeF)DisplaySize(matrix);

                if ((OutputSize.Height != 0 || OutputSize.Width != 0) && !displaySize.IsEmpty)
                    LocalZoom = Math.Min(OutputSize.Width / displaySize.Width, OutputSize.Height / displaySize.Height);
                else
                    LocalZoom = 1;

                useBoundingBox = true;
            }

            if (useBoundingBox)
                boundsMatrix = matrix.Clone();

            // In TrueSize the zoom is multiplied by the smallest pixel spacing over the smallest
            // screen pixel size. Spacing 0.5 on 0.25 screen pixels doubles it.
            if (Mode.Value == StretchModes.TrueSize && ScreenPixelSize.HasValue && pixelSpacing != SizeF.Empty)
            {
                SizeF sizeF = ScreenPixelSize.Value;
                LocalZoom = LocalZoom * Math.Min(pixelSpacing.Height, pixelSpacing.Width) / Math.Min(sizeF.Height, sizeF.Width);
            }

            matrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
            boundsMatrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);

            // This moves the top-left of the transformed bounds to the origin before any mode
            // offset.
            var bounds = BufferAllocator.ToRectangleF(GetTransformedBounds(boundsMatrix));
            matrix.Translate(-bounds.Location.X, -bounds.Location.Y, MatrixOrder.Append);

            switch (Mode.Value)
            {
                case StretchModes.None:
                case StretchModes.TrueSize:
                    // Offset is applied only without a data set or a DisplayArea feature.
                    // StretchTopLeft adds no translation.
                    if (dataSet == null || !this.HasFeature(PresentationStateFeatures.DisplayArea))
                        matrix.Translate(Offset.X, Offset.Y, MatrixOrder.Append);
                    break;
                case StretchModes.StretchCentred:
                    // Centring measures the final matrix, including rotation and zoom.
                    var size = BufferAllocator.ToRectangleF(GetTransformedBounds(matrix)).Size;
                    matrix.Translate((OutputSize.Width - size.Width) / 2, (OutputSize.Height - size.Height) / 2, MatrixOrder.Append);
                    break;
            }

            if (screenAspect.HasValue)
                matrix.Scale(Math.Max(1f, 1f / screenAspect.Value), Math.Max(1f, screenAspect.Value), MatrixOrder.Append);

            return MatrixExtensions.Duplicate(matrix);
        }

        internal Matrix GetMatrix(SizeF OutputSize, StretchModes Mode)
        {
            return CoreMatrix(OutputSize, true, Mode, null, null, Scroll);
        }

        internal Matrix GetMatrixWithAspect(SizeF OutputSize, bool UseAspect, StretchModes Mode)
        {
            return CoreMatrix(OutputSize, UseAspect, Mode, null, null, Scroll);
        }



        public Matrix Matrix(DicomViewer Viewer)
        {

            // An empty Area uses the viewer's whole size, and otherwise the size of the viewer's
            // area for Area.
            var area = (Area == Rectangle.Empty) ? Viewer.GetSize() : Viewer.GetArea(Area).Size;


            return CoreMatrix((SizeF)area, true, null, null, Viewer.PixelSize, Scroll);
        }



        public string StudyUID { get => DataSet.StudyUID; set => DataSet.StudyUID = value; }
        public string SOPClass { get => DataSet.SOPClass; set => DataSet.SOPClass = value; }
        public string SeriesUID { get => DataSet.SeriesUID; set => DataSet.SeriesUID = value; }
        public string StudyDescription { get => DataSet.StudyDescription; set => DataSet.StudyDescription = value; }
        public string SeriesDescription { get => DataSet.SeriesDescription; set => DataSet.SeriesDescription = value; }
        public string InstanceUID { get => DataSet.InstanceUID; set => DataSet.InstanceUID = value; }


        



        /// <summary>
        /// Returns true when the reference has no ReferencedImageSequence, or its sequence is null,
        /// so it applies to every image. Otherwise an item must carry this InstanceUID. Then
        /// instanceOnly, or having no frame numbers, is enough, and if not, frame must be listed.
        /// </summary>
        internal bool MatchesReferencedFrame(DicomDataSet refToSops, int frame, bool instanceOnly)
        {
            DicomAttribute refSeq;

            refSeq = refToSops.GetAttribute(Keyword.ReferencedImageSequence);
            if (refSeq.Exists)
            {
                if (refSeq.sequence != null)
                {
                    var uid = InstanceUID;
                    foreach (DicomDataSet ds in refSeq.ResolveSequence())
                    {
                        if (ds.GetAttribute(Keyword.ReferencedSOPInstanceUID).String == uid)
                        {
                            // refSeq is reused here to hold the item's frame-number list.
                            refSeq = ds.GetAttribute(Keyword.ReferencedFrameNumber);
                            if (refSeq.ExistsWithValue && !instanceOnly)
                            {
                                // Value indices start at 1.
                                for (int i = 1; i <= refSeq.GetValueCount(); i++)
                                {
                                    if (refSeq.GetValueAsInt(i) == frame)
                                    {
                                        return true;
                                    }
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                    }

                    // No item named this instance.
                    return false;
                }
                else
                {
                    return true;
                }

            }

            return true;
        }

        internal bool MatchesFrame(DicomDataSet refToSops, bool instanceOnly)
        {
            // This checks against the current Frame.
            return MatchesReferencedFrame(refToSops, Frame, instanceOnly);
        }

        internal DicomDataSet FindFrameDataSet(DicomAttribute attribute, bool instanceOnly)
        {
            return FindSequenceItem(attribute, Frame, instanceOnly);
        }
    }
}
