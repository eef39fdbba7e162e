using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Used to encapsulate a dicom image dataset.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        // For internal use only
        private bool ShouldRefreshOverlays(bool checkCurrentLabels)
        {
            // Anything that cannot be judged from valid data is treated as needing colour
            // rendering. The checks below run cheapest first and stop at the first reason found.
            if (!HasValidData())
                return true;

            if (ColourTable != null)
                return true;

            if (checkCurrentLabels && Labels.HasSolidLabels(false))
                return true;

            // A fresh collection is built so that labels coming from presentation-state settings
            // are checked too, not only those already on the image.
            DicomLabelCollection labels = new DicomLabelCollection();
            BuildLabels(labels, true, PresentationStateFeaturesUsed);
            if (labels.HasSolidLabels(true))
                return true;

            // Sixteen overlay planes are checked, matching the sixteen even overlay groups scanned
            // below.
            for (int index = 0; index < 16; index++)
            {
                if (OverlayVisible[index] && DicomUtilities.IsChromatic(OverlayColour[index]))
                    return true;
            }

            // Every layer in the feature dataset is read, and each is compared with the activation
            // layer of every overlay group.
            DicomDataSet dataSet = GetFeatureDataSet(GetPresentationState(Frame), PresentationStateFeatures.All);
            DataSetReader reader = new DataSetReader(dataSet);
            while (reader.Next() != null)
            {
                // Overlay groups are the even groups from 0x6000 to 0x601E, which gives 16 groups
                // in steps of 2.
                for (ushort group = 0x6000; group < 0x6020; group += 2)
                {
                    DicomAttribute activationLayer = dataSet.FindAttribute2(group, 0x1001);
                    if (activationLayer.ExistsWithValue
                        && activationLayer.String == reader.LayerName
                        && DicomUtilities.IsChromatic(reader.Colour))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the transform matrix that will be applied to this image at
        /// its current zoom/pan level. This will incorporate the size of the region of
        /// the output canvas defined by Area, any rotation or aspect ratio correction.
        /// </summary>
        /// <returns>The transform matrix.</returns>
        public Matrix Matrix() => this.Matrix(true);

        /// <summary>
        /// Returns the transform matrix that will be applied to this image at
        /// its current zoom/pan level. This will incorporate the size of the region of
        /// the output canvas defined by Area, rotation and aspect ratio correction.
        /// </summary>
        /// <param name="useAspect">Whether to incorporate aspect ratio correction.</param>
        /// <returns>The transform matrix.</returns>
        public virtual Matrix Matrix(bool useAspect)
        {
            // These are the elements of the identity matrix; flips are made by negating the X
            // scale (index 0) or the Y scale (index 3).
            float[] initial = new float[] { 1f, 0f, 0f, 1f, 0f, 0f };
            float angle = 0f;
            Rectangle bounds = Rectangle.Empty;
            DicomDataSet presentationState = GetPresentationState(Frame);

            // When a presentation state drives the spatial transform, the image's own flip and
            // rotate settings are ignored. A presentation state only gives a horizontal flip here.
            if (presentationState != null && IsFeatureUsed(PresentationStateFeatures.SpatialTransform))
            {
                angle = presentationState.LookupAttribute(Keyword.ImageRotation).GetUInt16Value();
                if (presentationState.LookupAttribute(Keyword.ImageHorizontalFlip).String == "Y")
                    initial[0] = -1f;
                bounds = GetDisplayedArea(presentationState);
            }
            else
            {
                if ((flipState & FlipState.Horizontal) != 0)
                    initial[0] = -1f;
                if ((flipState & FlipState.Vertical) != 0)
                    initial[3] = -1f;
                // The rotate state's low two bits select 0, 270, 540 or 810 degrees. For example,
                // state 1 gives 270, and state 2 gives 540, which is the same as 180.
                angle = 270 * ((int)rotateState & 3);
            }

            // With no displayed area, the whole image from (0,0) to Size is used.
            if (bounds.IsEmpty)
                bounds = DicomUtilities.CreateRectangle(new Point(0, 0), Size);

            Matrix matrix = new Matrix(initial[0], initial[1], initial[2], initial[3], initial[4], initial[5]);
            if (angle != 0f)
                matrix.Rotate(angle);

            float aspect = useAspect ? GetAspectRatio(true, false, Frame) : 1f;
            // The image is only ever stretched along one axis, never shrunk. An aspect of 2 gives
            // Scale(1, 2), and an aspect of 0.5 gives Scale(2, 1).
            if (aspect != 1f)
                matrix.Scale(Math.Max(1f, 1f / aspect), Math.Max(1f, aspect));

            // Flipping and rotating can move the image into negative coordinates. Shifting the
            // transformed bounds' top-left to the origin puts the image back on the canvas. The
            // translation is appended so that it acts after the rotation and scale.
            Rectangle transformed = MatrixExtensions.TransformRectangle(matrix, bounds);
            matrix.Translate(-transformed.Left, -transformed.Top, MatrixOrder.Append);

            // Elements within 0.0001 of 0 or ±1 are snapped to exact values, which removes
            // rounding noise from the rotation. For example, a cosine of about -4.4e-8 at 90
            // degrees becomes 0, and 0.99999 becomes 1.
            float[] elements = matrix.Elements;
            for (int index = 0; index < 6; index++)
            {
                if (Math.Abs(elements[index]) < 0.0001)
                    elements[index] = 0f;
                if (Math.Abs(Math.Abs(elements[index]) - 1f) < 0.0001)
                    elements[index] = Math.Sign(elements[index]);
            }
            return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
        }

        /// <summary>
        /// Returns the transform matrix that will be applied to this image at
        /// its current zoom/pan level to display the image at the given size.
        /// This will incorporate the size of the region of the output canvas defined
        /// by Area, rotation and aspect ratio correction.
        /// </summary>
        /// <param name="Size">The display size for which to calculate the matrix.</param>
        /// <returns>The transform matrix.</returns>
        public virtual Matrix Matrix(Size Size) => this.BuildStretchMatrix(Size, true, StretchModeUsingPS);

        /// <summary>
        /// Returns the transform matrix that will be applied to this image at
        /// its current zoom/pan level to display the image at the given size.
        /// This will incorporate the size of the region of
        /// the output canvas defined by Area, rotation and aspect ratio correction.
        /// </summary>
        /// <param name="Size">The display size for which to calculate the matrix. This
        /// can be smaller than the actual source image, in which case the transform
        /// will be such that the displayed image is shrunk down to the requested size.</param>
        /// <param name="StretchMode">The zoom mode to use.</param>
        /// <returns>The transform matrix.</returns>
        public virtual Matrix Matrix(Size Size, StretchModes StretchMode)
        {
            return this.BuildStretchMatrix(Size, true, StretchMode);
        }

        // For internal use only
        internal Matrix BuildStretchMatrix(Size size, bool useAspect, StretchModes mode)
        {
            return this.BuildStretchMatrix(size, useAspect, mode, this.brightness, this.brightness, true);
        }

        // For internal use only
        internal Matrix BuildStretchMatrix(Size size, bool useAspect, StretchModes mode, float scaleX, float scaleY, bool applyPan)
        {
            // The base matrix already has the origin at the top-left of the transformed image, so
            // the scale and translations below are appended after it.
            Matrix matrix = this.Matrix(useAspect);
            SizeF imageSize = DicomUtilities.ToSizeF(this.DisplaySize(matrix));
            SizeF scaledSize;

            // In None and TrueSize modes the explicit X and Y scales are used. In every other mode
            // the image is fitted to the given size.
            if (mode == StretchModes.None || mode == StretchModes.TrueSize)
            {
                matrix.Scale(scaleX, scaleY, MatrixOrder.Append);
                scaledSize = new SizeF(imageSize.Width * scaleX, imageSize.Height * scaleY);
            }
            else
            {
                float factor;
                if (imageSize.Height != 0f || imageSize.Width != 0f)
                    factor = Math.Min(size.Width / imageSize.Width, size.Height / imageSize.Height);
                else
                    factor = 1f;
                matrix.Scale(factor, factor, MatrixOrder.Append);
                scaledSize = new SizeF(imageSize.Width * factor, imageSize.Height * factor);
            }

            if (!applyPan)
                return matrix;

            // Only StretchCentred is centred here, and only None and TrueSize go on to receive the
            // pan offset. All other modes return unpanned.
            if ((int)mode > 16)
            {
                if (mode == StretchModes.StretchCentred)
                {
                    // The leftover space is split evenly on each side. For example, a width of 500
                    // with a scaled width of 300 is shifted by 100. Abs is used because a flip can
                    // make the scaled size negative.
                    matrix.Translate((size.Width - Math.Abs(scaledSize.Width)) / 2f, (size.Height - Math.Abs(scaledSize.Height)) / 2f, MatrixOrder.Append);
                    return matrix;
                }
                if (mode != StretchModes.TrueSize)
                    return matrix;
            }
            else if (mode != StretchModes.None)
            {
                return matrix;
            }

            // When a presentation state's display area is in use, it fixes the position, and the
            // image's own pan offset is not applied.
            if (GetPresentationState(Frame) != null && IsFeatureUsed(PresentationStateFeatures.DisplayArea))
                return matrix;

            matrix.Translate(this.panOffset.X, this.panOffset.Y, MatrixOrder.Append);
            return matrix;
        }

        /// <summary>
        /// Returns the transform matrix that will be applied to this image at
        /// its current zoom/pan level to display the image within the given viewer control.
        /// This will incorporate the size of the region of
        /// the output canvas defined by Area, rotation and aspect ratio correction.
        /// </summary>
        /// <param name="Viewer">The viewer control for which to calculate the matrix.</param>
        /// <returns>The transform matrix.</returns>
        public virtual Matrix Matrix(DicomViewer Viewer)
        {
            Size displaySize;
            // An empty Area means the image fills the whole client area of the viewer.
            if (Area == RectangleF.Empty)
                displaySize = Viewer.GetClientSize();
            else
                displaySize = Viewer.ToClientRectangle(Area).Size;

            // TrueSize scales by the ratio of image pixel spacing to screen pixel spacing. For
            // example, 0.2 mm image pixels shown on 0.25 mm screen pixels give a scale of 0.8.
            if (StretchModeUsingPS == StretchModes.TrueSize)
            {
                SizeF pixelSize = this.GetPixelSize(true, false, Viewer.PixelSize, Frame);
                // With no known pixel size, TrueSize falls back to the ordinary size-based matrix.
                if (pixelSize != SizeF.Empty)
                {
                    float scaleY = pixelSize.Height / Viewer.PixelSize.Height;
                    float scaleX = pixelSize.Width / Viewer.PixelSize.Width;
                    return this.BuildStretchMatrix(displaySize, true, StretchModeUsingPS, scaleX, scaleY, true);
                }
            }
            return Matrix(displaySize);
        }

        /// <summary>
        /// Gets or sets the Study Instance UID of this image.
        /// </summary>
        public string StudyUID
        {
            get { return DataSet.StudyUID; }
            set { DataSet.StudyUID = value; }
        }

        /// <summary>
        /// Gets or sets the SOP Class UID of this image.
        /// </summary>
        public string SOPClass
        {
            get { return DataSet.SOPClass; }
            set { DataSet.SOPClass = value; }
        }

        /// <summary>
        /// Gets or sets the Series Instance UID of this image.
        /// </summary>
        public string SeriesUID
        {
            get { return DataSet.SeriesUID; }
            set { DataSet.SeriesUID = value; }
        }

        /// <summary>
        /// Gets or sets the Study Description of this image.
        /// </summary>
        public string StudyDescription
        {
            get { return DataSet.StudyDescription; }
            set { DataSet.StudyDescription = value; }
        }

        /// <summary>
        /// Gets or sets the Series Description of this image.
        /// </summary>
        public string SeriesDescription
        {
            get { return DataSet.SeriesDescription; }
            set { DataSet.SeriesDescription = value; }
        }

        /// <summary>
        /// Gets or sets the SOP Instance UID of this image.
        /// </summary>
        public string InstanceUID
        {
            get { return DataSet.InstanceUID; }
            set { DataSet.InstanceUID = value; }
        }

        // For internal use only
        internal bool HasReferenceToFrame(DicomDataSet dataSet, int frame, bool ignoreFrames)
        {
            // A dataset with no referenced image sequence is taken to apply to every image and
            // frame.
            DicomAttribute sequence = dataSet.LookupAttribute(Keyword.ReferencedImageSequence);
            if (!sequence.Exists || sequence.SequenceItems == null)
                return true;

            string instanceUid = InstanceUID;
            using (IEnumerator<DicomDataSet> items = sequence.GetSequenceItems().GetEnumerator())
            {
                while (items.MoveNext())
                {
                    DicomDataSet item = items.Current;
                    // Items are matched on SOP Instance UID only; items for other instances are
                    // skipped.
                    if (item.LookupAttribute(Keyword.ReferencedSOPInstanceUID).String != instanceUid)
                        continue;

                    DicomAttribute frames = item.LookupAttribute(Keyword.ReferencedFrameNumber);
                    // The non-short-circuit | evaluates both operands. The item matches if it
                    // lists no frames or if frames are being ignored.
                    if (!frames.ExistsWithValue | ignoreFrames)
                        return true;

                    // Frame values are read with 1-based indices, from 1 up to the value count.
                    for (int index = 1; index <= frames.GetValueCount(); index++)
                    {
                        if (frames.GetIntValue(index) == frame)
                            return true;
                    }
                }
            }
            return false;
        }

        // For internal use only
        internal bool HasReferenceToFrame(DicomDataSet dataSet, bool ignoreFrames)
        {
            return this.HasReferenceToFrame(dataSet, Frame, ignoreFrames);
        }

        // For internal use only
        internal DicomDataSet ResolveDataSet(DicomAttribute attribute, bool flag)
        {
            return this.ResolveDataSet(attribute, Frame, flag);
        }
    }
}
