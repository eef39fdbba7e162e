/*
 * Converts between the image's current display settings and a DICOM Grayscale Softcopy
 * Presentation State. CurrentToPresentationState builds a new state dataset and stores it in
 * PresentationState. It draws on the viewer-to-image mapping from the Matrix methods, the window
 * settings, inversion, overlays and shutter labels. Its viewer overload first works out the
 * display size. PresentationStateToCurrent goes the other way: it picks a matrix from the viewer,
 * or from the image alone, and hands it to the overload that applies the state. SetScrollAndZoom
 * turns the current viewer mapping into explicit Zoom and Scroll values.
 */
using System;
using WelroVo.Enums;
using bx = System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Creates a new presentation state from the current display settings, according to the specified size of the viewer in which the image is being displayed.
        /// </summary>
        /// <param name="DisplaySize">The size of the viewer in which the image is displayed.</param>
        /// <param name="usePrivate">Passed on when the labels are written into the presentation state.</param>
        public void CurrentToPresentationState(bx.Size DisplaySize, bool usePrivate)
        {
            // The inverse maps viewer pixels back to image pixels, so it is used below to find
            // which part of the image the viewer rectangle covers.
            Matrix matrix = MatrixExtensions.InvertedCopy(Matrix(DisplaySize));
            bx.Rectangle rectangle = new bx.Rectangle(new bx.Point(0, 0), DisplaySize);
            DicomDataSet state = new DicomDataSet(ValidationTypes.Basic);
            bool invert = false;
            state.AddString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            // A single DateTime.Now value feeds both the creation date and time, so the two always
            // describe the same instant.
            DateTime now = DateTime.Now;
            state.Add(Keyword.PresentationCreationDate, now);
            state.Add(Keyword.PresentationCreationTime, now);
            state.AddString(Keyword.ContentCreatorName, "WelroVo");
            // Collects graphic annotation items, which Labels.AddShutterAttributes fills; the
            // collection is written into the state near the end.
            DicomDataSetCollection annotations = new DicomDataSetCollection();
            state.AddString(Keyword.SOPClassUID, DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState.Value);
            state.AddString(Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
            state.AddString(Keyword.Modality, "PR");
            state.AddString(Keyword.InstanceNumber, "1");
            state.AddString(Keyword.SeriesNumber, "1");
            state.AddString(Keyword.ContentLabel, "WELROVO");
            state.AddString(Keyword.ContentDescription, "");
            // Patient and study attributes are copied from this image so that the state carries
            // the same patient and study identity.
            Keyword[] array = new Keyword[]
			{
				Keyword.StudyDate,
				Keyword.StudyTime,
				Keyword.AccessionNumber,
				Keyword.Manufacturer,
				Keyword.ReferringPhysicianName,
				Keyword.SeriesDescription,
				Keyword.PatientName,
				Keyword.PatientID,
				Keyword.PatientBirthDate,
				Keyword.PatientSex,
				Keyword.StudyInstanceUID,
				Keyword.StudyID
			};
            // Validation is switched off only while these values are copied, and is set back to
            // Basic straight after the loop.
            state.ValidationTypes = ValidationTypes.None;
            for (int index = 0; index < array.Length; index++)
            {
                Keyword keyword = array[index];
                state.Add(keyword, this[keyword].Value);
            }
            state.ValidationTypes = ValidationTypes.Basic;

            // The referenced series item ties the state to this image's SOP class, instance UID
            // and series UID.
            DicomDataSet referencedSeries = new DicomDataSet(ValidationTypes.None);
            referencedSeries.AddReferencedImage(Keyword.ReferencedImageSequence, DicomUid.FromText(this.SOPClass), DicomUid.FromText(this.InstanceUID));
            referencedSeries.AddString(Keyword.SeriesInstanceUID, this[Keyword.SeriesInstanceUID].String);
            state.AddItem(Keyword.ReferencedSeriesSequence, referencedSeries);

            DicomDataSet displayedArea = new DicomDataSet(ValidationTypes.Basic);
            displayedArea.AddReferencedImage(Keyword.ReferencedImageSequence, DicomUid.FromText(this.SOPClass), DicomUid.FromText(this.InstanceUID));
            string text;
            int rotation;
            // Flip and rotation come from the parameterless Matrix(), not from the display-size
            // matrix used for the corners in the else branch.
            DicomUtilities.GetOrientation(Matrix(), out text, out rotation);
            state.Add(Keyword.ImageHorizontalFlip, text);
            state.Add(Keyword.ImageRotation, rotation);
            int[] topLeft = DicomUtilities.AllocateInts(2L);
            int[] bottomRight = DicomUtilities.AllocateInts(2L);
            string PresentationSizeMode;
            // In stretch-centred mode the corners are placed symmetrically. For example, an
            // inverse offset of 12.6 gives topLeft 13, and a width of 512 then gives bottomRight
            // 499. The +0.5 and cast round positive offsets to nearest but truncate negative ones
            // toward zero.
            if (this.StretchMode == StretchModes.StretchCentred)
            {
                PresentationSizeMode = "SCALE TO FIT";
                Matrix inverse = MatrixExtensions.InvertedCopy(Matrix());
                topLeft[0] = (int)(inverse.OffsetX + 0.5);
                topLeft[1] = (int)(inverse.OffsetY + 0.5);
                bottomRight[0] = this.Size.Width - topLeft[0];
                bottomRight[1] = this.Size.Height - topLeft[1];
            }
            else
            {
                // The viewer's own corners are mapped into image coordinates. With a flip or
                // rotation, the "top-left" result can hold larger coordinates than the
                // "bottom-right".
                bx.Point thisPosition = bx.Point.Round(MatrixExtensions.TransformPoint(matrix, new bx.Point(rectangle.Left, rectangle.Top)));
                bx.Point otherPosition = bx.Point.Round(MatrixExtensions.TransformPoint(matrix, new bx.Point(rectangle.Right, rectangle.Bottom)));
                topLeft[0] = thisPosition.X;
                topLeft[1] = thisPosition.Y;
                bottomRight[0] = otherPosition.X;
                bottomRight[1] = otherPosition.Y;
                PresentationSizeMode = "SCALE TO FIT";
            }
            displayedArea.AddString(Keyword.PresentationSizeMode, PresentationSizeMode);
            // On each axis the lower of the two coordinates is raised by one, whichever corner
            // holds it. So 0 and 512 become 1 and 512, and a flipped 512 and 0 become 512 and 1.
            for (int axis = 0; axis < 2; axis++)
            {
                if (topLeft[axis] <= bottomRight[axis])
                {
                    topLeft[axis]++;
                }
                else
                {
                    bottomRight[axis]++;
                }
            }
            displayedArea.Add(Keyword.DisplayedAreaTopLeftHandCorner, topLeft);
            displayedArea.Add(Keyword.DisplayedAreaBottomRightHandCorner, bottomRight);
            // Pixel spacing is preferred. Without it the image's aspect ratio is used, and failing
            // that a square 1\1 ratio.
            DicomAttribute attribute = this[Keyword.PixelSpacing];
            if (attribute.ExistsWithValue)
            {
                displayedArea.AddString(Keyword.PresentationPixelSpacing, attribute.String);
            }
            else
            {
                DicomAttribute attribute2 = this[Keyword.PixelAspectRatio];
                if (attribute2.ExistsWithValue)
                {
                    displayedArea.AddString(Keyword.PresentationPixelAspectRatio, attribute2.String);
                }
                else
                {
                    displayedArea.AddString(Keyword.PresentationPixelAspectRatio, "1\\1");
                }
            }
            state.AddItem(Keyword.DisplayedAreaSelectionSequence, displayedArea);

            // The image's modality LUT sequence item is copied if present. Otherwise its rescale
            // values are copied, or, when it has no rescale intercept, an identity rescale of
            // intercept 0 and slope 1.
            DicomDataSet modalityLUTSequence = DataSet.GetSequenceItem(Keyword.ModalityLUTSequence, modalityLut);
            if (modalityLUTSequence != null)
            {
                state.AddItem(Keyword.ModalityLUTSequence, modalityLUTSequence);
            }
            else if (this[Keyword.RescaleIntercept].ExistsWithValue)
            {
                state.AddString(Keyword.RescaleIntercept, this[Keyword.RescaleIntercept].String);
                state.AddString(Keyword.RescaleSlope, this[Keyword.RescaleSlope].String);
                state.AddString(Keyword.RescaleType, this[Keyword.RescaleType].String);
            }
            else
            {
                state.AddString(Keyword.RescaleIntercept, "0.0");
                state.AddString(Keyword.RescaleSlope, "1.0");
                state.AddString(Keyword.RescaleType, "US");
            }

            DicomDataSet softcopyVoiLut = new DicomDataSet(ValidationTypes.Basic);
            softcopyVoiLut.AddReferencedImage(Keyword.ReferencedImageSequence, DicomUid.FromText(this.SOPClass), DicomUid.FromText(this.InstanceUID));
            DicomDataSet voiLutItem = DataSet.GetSequenceItem(Keyword.VOILUTSequence, greenShift);
            // A negative width marks an inverted window. Its sign moves into the invert flag and
            // the absolute width is written, so -400 becomes a width of 400 with invert true.
            float num = this.Width;
            if (num < 0f)
            {
                invert = !invert;
                num = -num;
            }
            if (voiLutItem != null)
            {
                softcopyVoiLut.AddItem(Keyword.VOILUTSequence, voiLutItem);
            }
            else
            {
                // Window centre, width and VOI LUT function are written only when the image has no
                // VOI LUT sequence item.
                softcopyVoiLut.Add(Keyword.WindowCenter, this.Level);
                softcopyVoiLut.Add(Keyword.WindowWidth, num);
                softcopyVoiLut.Add(Keyword.VOILUTFunction, this.VOILUTFunction.ToString().ToUpper());
            }
            state.AddItem(Keyword.SoftcopyVOILUTSequence, softcopyVoiLut);

            DicomDataSet presentationLut = DataSet.GetSequenceItem(Keyword.PresentationLUTSequence, blueShift);
            if (presentationLut != null)
            {
                DicomDataSet lutItem = new DicomDataSet(ValidationTypes.Basic);
                lutItem.AddItem(Keyword.LUTDescriptor, presentationLut);
                state.AddItem(Keyword.PresentationLUTSequence, presentationLut);
            }
            else
            {
                // The three inversion sources cancel in pairs: negative width, the Invert property
                // and MONOCHROME1 pixels. A negative width with MONOCHROME1 gives IDENTITY, and
                // all three together give INVERSE.
                invert ^= this.Invert;
                invert ^= UncompressedPI == "MONOCHROME1";
                state.AddString(Keyword.PresentationLUTShape, invert ? "INVERSE" : "IDENTITY");
            }

            DicomDataSetCollection layers = new DicomDataSetCollection();
            // Shutter and label attributes are added to the state and to both collections before
            // any overlay layers are appended.
            Labels.AddShutterAttributes(annotations, layers, state, usePrivate, this, DisplaySize);
            // Each of the 16 even groups from 24576 to 24606 is checked at element 256, and groups
            // without a value there are skipped.
            for (int i = 0; i < 16; i++)
            {
                if (!this[24576 + i * 2, 256].ExistsWithValue)
                {
                    continue;
                }
                string description = "OVERLAY" + i.ToString();
                // Only enabled overlays get a graphic layer, but every present overlay gets its
                // layer name written into element 4097 of its group.
                if (overlayEnabled[i])
                {
                    layers.Add(CreateGraphicLayer(description, i, overlayColors[i]));
                }
                state.Add(24576 + i * 2, 4097, description);
            }
            // Both sequences are written only after the label and overlay steps have finished
            // adding to them.
            state.AddSequence(Keyword.GraphicAnnotationSequence, annotations);
            state.AddSequence(Keyword.GraphicLayerSequence, layers);
            // The finished dataset replaces whatever PresentationState held before.
            PresentationState = state;
        }

        /// <summary>
        /// Sets the zoom and scroll position to match the current display in the given viewer, and switches off stretching.
        /// </summary>
        /// <param name="Viewer">The viewer in which the image is displayed.</param>
        public void SetScrollAndZoom(DicomViewer Viewer)
        {
            Matrix matrix = Matrix(Viewer);
            Zoom = DicomGlobal.Zoom(matrix);
            // The image's two opposite corners, (0,0) and its full size, are mapped into viewer
            // coordinates.
            bx.Point[] corners = new bx.Point[] { bx.Point.Empty, new bx.Point(Size) };
            matrix.TransformPoints(corners);
            // Taking the minimum on each axis finds the displayed image's upper-left even when it
            // is flipped or rotated. For example, corners (300,20) and (44,276) give a scroll of
            // (44,20).
            Scroll = new bx.Point(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[0].Y, corners[1].Y));
            // Stretching is turned off so that later displays use the Zoom and Scroll just
            // computed.
            StretchMode = StretchModes.None;
        }

        #region Public members
        /// <summary>
        /// The display size is the whole viewer when Area is empty, otherwise the viewer rectangle
        /// that Area occupies. An empty size raises DicomException before any dataset is built.
        /// </summary>
        public void CurrentToPresentationState(DicomViewer Viewer, bool UsePrivate)
        {
            bx.Size CurrentSize;
            if (this.Area == bx.RectangleF.Empty)
            {
                CurrentSize = Viewer.GetDisplaySize();
            }
            else
            {
                CurrentSize = Viewer.GetDisplayRectangle(this.Area).Size;
            }
            if (CurrentSize == bx.Size.Empty)
            {
                throw new DicomException(544);
            }
            this.CurrentToPresentationState(CurrentSize, UsePrivate);
        }

        [Obsolete("Best use of this method needs to know the viewer it is being displayed in - please use PresentationStateToCurrent(DicomViewer) instead")]
        public void PresentationStateToCurrent()
        {
            // Passing a null viewer makes the overload fall back to the parameterless Matrix().
            this.PresentationStateToCurrent((DicomViewer)null);
        }

        /// <summary>
        /// Changes the display to match any current presentation state.
        /// This will retain the Area required, so that any forthcoming display in a viewer will be to that area.
        /// </summary>
        /// <param name="Viewer">The viewer in which to include the PresentationState</param>
        public void PresentationStateToCurrent(DicomViewer Viewer)
        {
            // All features are applied first, and only afterwards are PresentationState and
            // PresentationStates cleared.
            this.PresentationStateToCurrent(Viewer, PresentationStateFeatures.All);
            this.PresentationState = null;
            this.PresentationStates.Clear();
        }

        /// <summary>
        /// Changes the display to match any current presentation state.
        /// </summary>
        /// <param name="Viewer">The viewer in which to include the PresentationState</param>
        /// <param name="Features">The features of the PresentationState to use</param>
        public void PresentationStateToCurrent(DicomViewer Viewer, PresentationStateFeatures Features)
        {
            // A viewer-aware matrix is used when a viewer is given, otherwise the image's own.
            // Both lead to the same Matrix-based overload.
            Matrix Matrix;
            if (Viewer == null)
            {
                Matrix = this.Matrix();
            }
            else
            {
                Matrix = this.Matrix(Viewer);
            }
            this.PresentationStateToCurrent(Matrix, Features);
        }
        #endregion
    }
}
