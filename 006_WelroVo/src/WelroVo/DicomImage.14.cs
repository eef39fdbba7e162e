/*
 * Converts between the image's current display settings and a Grayscale Softcopy Presentation
 * State dataset, and derives scroll and zoom from a viewer's transform. The Size-based
 * CurrentToPresentationState builds the dataset from the display matrix, windowing, LUT sequences,
 * shutters and overlays, and stores it in PresentationState. The viewer overload only picks the
 * display size before delegating to it. The PresentationStateToCurrent overloads each reduce their
 * arguments to a Matrix and a feature set and hand off to the overload that takes them.
 */
namespace WelroVo {
   using System;
   using System.Web.Services;
   using System.Drawing;
   using System.Drawing.Imaging;
   using System.Drawing.Drawing2D;   
   using System.IO.Compression;
   using System.Xml.Schema;
   using Microsoft.Win32;
      
   public partial class DicomImage : IDisposable {
      
      /// <summary>
      /// Builds a new presentation state for the image as shown at DisplaySize, with fresh SOP and
      /// series UIDs and patient and study attributes copied from the image, then replaces
      /// PresentationState with it.
      /// </summary>
      public void CurrentToPresentationState(
         Size DisplaySize, 
         bool usePrivate
      ) {
         Matrix displayMatrix = Matrix((SizeF)DisplaySize);
         // The inverse maps display coordinates back to image pixel coordinates, for the displayed
         // area corners below.
         Matrix inverseMatrix = MatrixExtensions.InvertMatrix(displayMatrix);
         Rectangle displayRectangle = new Rectangle(new Point(0, 0), DisplaySize);
         DicomDataSet presentation = new DicomDataSet(Enums.ValidationTypes.Basic);
         bool inverted = false;
         presentation.AddText(Enums.Keyword.SOPInstanceUID, DicomGlobal.NewUID());
         DateTime now = DateTime.Now;
         presentation.Add(Enums.Keyword.PresentationCreationDate, now);
         presentation.Add(Enums.Keyword.PresentationCreationTime, now);
         presentation.AddText(Enums.Keyword.ContentCreatorName, "WelroVo");
         DicomDataSetCollection annotations = new DicomDataSetCollection();
         presentation.AddText(Enums.Keyword.SOPClassUID, DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState.Value);
         presentation.AddText(Enums.Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
         presentation.AddText(Enums.Keyword.Modality, "PR");
         presentation.AddText(Enums.Keyword.InstanceNumber, "1");
         presentation.AddText(Enums.Keyword.SeriesNumber, "1");
         presentation.AddText(Enums.Keyword.ContentLabel, "WELROVO");
         presentation.AddText(Enums.Keyword.ContentDescription, "");
         Enums.Keyword[] copiedKeywords = new Enums.Keyword[] { Enums.Keyword.StudyDate, Enums.Keyword.StudyTime,  Enums.Keyword.AccessionNumber, Enums.Keyword.Manufacturer, Enums.Keyword.ReferringPhysicianName, Enums.Keyword.SeriesDescription, Enums.Keyword.PatientName, Enums.Keyword.PatientID, Enums.Keyword.PatientBirthDate, Enums.Keyword.PatientSex, Enums.Keyword.StudyInstanceUID, Enums.Keyword.StudyID };
         // Basic validation is switched off only around the copy loop and restored straight after
         // it.
         presentation.ValidationTypes = Enums.ValidationTypes.None;
         foreach (Enums.Keyword keyword in copiedKeywords) {
            DicomAttribute attribute = this[keyword];
            presentation.Add(keyword, attribute.Value);
         }
         presentation.ValidationTypes = Enums.ValidationTypes.Basic;
         
         DicomDataSet referencedSeries = new DicomDataSet(Enums.ValidationTypes.None);
         referencedSeries.AddReferencedSop(Enums.Keyword.ReferencedImageSequence, DicomUid.FromString(SOPClass), DicomUid.FromString(InstanceUID));
         referencedSeries.AddText(Enums.Keyword.SeriesInstanceUID, this[Enums.Keyword.SeriesInstanceUID].String);
         presentation.AddSequenceItem(Enums.Keyword.ReferencedSeriesSequence, referencedSeries);
         
         DicomDataSet displayedArea = new DicomDataSet(Enums.ValidationTypes.Basic);
         displayedArea.AddReferencedSop(Enums.Keyword.ReferencedImageSequence, DicomUid.FromString(SOPClass), DicomUid.FromString(InstanceUID));
         string horizontalFlip;
         int rotation;
         // The display matrix is split into a flip flag and a rotation, which go on the top-level
         // dataset rather than on the displayed area item.
         ImageUtilities.MatrixToDisplay(displayMatrix, out horizontalFlip, out rotation);
         presentation.Add(Enums.Keyword.ImageHorizontalFlip, horizontalFlip);
         presentation.Add(Enums.Keyword.ImageRotation, rotation);
         // A rotation of 90 or 270 gives true and one of 0 or 180 gives false, so rotated images
         // swap width and height below.
         bool rotated = rotation % 180 != 0;
         int[] topLeftHandCorner = ImageUtilities.NewIntArray(2L);
         int[] bottomRightHandCorner = ImageUtilities.NewIntArray(2L);
         string presentationSizeMode;
         
         // The display rectangle's corners are mapped back through the inverse matrix and rounded.
         // For example, with a plain 2x scale on a 200x100 display, (200,100) maps to image point
         // (100,50).
         if (StretchMode != Enums.StretchModes.StretchCentred) {
            Point topLeft = Point.Round(MatrixExtensions.TransformPoint(inverseMatrix, new Point(displayRectangle.Left, displayRectangle.Top)));
            Point bottomRight = Point.Round(MatrixExtensions.TransformPoint(inverseMatrix, new Point(displayRectangle.Right, displayRectangle.Bottom)));
            topLeftHandCorner[0] = topLeft.X;
            topLeftHandCorner[1] = topLeft.Y;
            bottomRightHandCorner[0] = bottomRight.X;
            bottomRightHandCorner[1] = bottomRight.Y;
            presentationSizeMode = "SCALE TO FIT";
         }
         else {
            // Both branches record SCALE TO FIT. Here the corners come from the image bounds under
            // the inverse of MatrixBase(false), not from the display rectangle.
            presentationSizeMode = "SCALE TO FIT";
            Matrix baseInverse = MatrixExtensions.InvertMatrix(MatrixBase(false));
            Size imageSize;
            // For a rotated image, height and width are swapped before the mapping. The +0.5
            // before each int cast rounds non-negative values to the nearest integer.
            if (!rotated) {
               imageSize = Size;
            }
            else {
               imageSize = new Size(Size.Height, Size.Width);
            }
            RectangleF bounds = MatrixExtensions.TransformRectangleF(baseInverse, new RectangleF(PointF.Empty, imageSize), false);
            topLeftHandCorner[0] = (int)(bounds.X + 0.5);
            topLeftHandCorner[1] = (int)(bounds.Y + 0.5);
            bottomRightHandCorner[0] = (int)(bounds.Right + 0.5);
            bottomRightHandCorner[1] = (int)(bounds.Bottom + 0.5);
         }
         
         displayedArea.AddText(Enums.Keyword.PresentationSizeMode, presentationSizeMode);
         // On each axis, the lesser of the two corner values is incremented. Corners 0 and 512
         // become 1 and 512. When a flip makes the top-left value larger, the bottom-right value
         // is incremented instead.
         for (int i = 0; i < 2; i++) {
            if (topLeftHandCorner[i] <= bottomRightHandCorner[i]) {
               topLeftHandCorner[i]++;
            }
            else {
               bottomRightHandCorner[i]++;
            }
         }
         displayedArea.Add(Enums.Keyword.DisplayedAreaTopLeftHandCorner, topLeftHandCorner);
         displayedArea.Add(Enums.Keyword.DisplayedAreaBottomRightHandCorner, bottomRightHandCorner);
         // Pixel spacing is used first, then pixel aspect ratio, and square pixels ("1\1") when
         // neither has a value.
         DicomAttribute pixelSpacing = this[Enums.Keyword.PixelSpacing];
         if (pixelSpacing.ExistsWithValue) {
            displayedArea.AddText(Enums.Keyword.PresentationPixelSpacing, pixelSpacing.String);
         }
         else {
            DicomAttribute pixelAspectRatio = this[Enums.Keyword.PixelAspectRatio];
            if (pixelAspectRatio.ExistsWithValue) {
               displayedArea.AddText(Enums.Keyword.PresentationPixelAspectRatio, pixelAspectRatio.String);
            }
            else {
               displayedArea.AddText(Enums.Keyword.PresentationPixelAspectRatio, "1\\1");
            }
         }
         presentation.AddSequenceItem(Enums.Keyword.DisplayedAreaSelectionSequence, displayedArea);
         
         // A modality LUT item from the image, chosen by modalityLut, takes priority. Otherwise
         // the rescale values are copied when an intercept exists, else an identity rescale
         // (intercept 0, slope 1) is written.
         DicomDataSet modalityLutItem = DataSet.GetSequenceItem(Enums.Keyword.ModalityLUTSequence, modalityLut);
         if (modalityLutItem != null) {
            presentation.AddSequenceItem(Enums.Keyword.ModalityLUTSequence, modalityLutItem);
         }
         else if (this[Enums.Keyword.RescaleIntercept].ExistsWithValue) {
            presentation.AddText(Enums.Keyword.RescaleIntercept, this[Enums.Keyword.RescaleIntercept].String);
            presentation.AddText(Enums.Keyword.RescaleSlope, this[Enums.Keyword.RescaleSlope].String);
            presentation.AddText(Enums.Keyword.RescaleType, this[Enums.Keyword.RescaleType].String);
         }
         else {
            presentation.AddText(Enums.Keyword.RescaleIntercept, "0.0");
            presentation.AddText(Enums.Keyword.RescaleSlope, "1.0");
            presentation.AddText(Enums.Keyword.RescaleType, "US");
         }
         
         DicomDataSet softcopyVoi = new DicomDataSet(Enums.ValidationTypes.Basic);
         softcopyVoi.AddReferencedSop(Enums.Keyword.ReferencedImageSequence, DicomUid.FromString(SOPClass), DicomUid.FromString(InstanceUID));
         DicomDataSet voiLutItem = DataSet.GetSequenceItem(Enums.Keyword.VOILUTSequence, modalityLutIndex);
         // A negative Width marks an inverted display. The sign goes into the inverted flag and
         // only the magnitude is written as WindowWidth.
         float windowWidth = Width;
         if (windowWidth < 0f) {
            inverted = !inverted;
            windowWidth = -windowWidth;
         }
         // An existing VOI LUT item replaces the window centre, width and function entirely.
         if (voiLutItem != null) {
            softcopyVoi.AddSequenceItem(Enums.Keyword.VOILUTSequence, voiLutItem);
         }
         else {
            softcopyVoi.Add(Enums.Keyword.WindowCenter, Level);
            softcopyVoi.Add(Enums.Keyword.WindowWidth, windowWidth);
            softcopyVoi.Add(Enums.Keyword.VOILUTFunction, VOILUTFunction.ToString().ToUpper());
         }
         presentation.AddSequenceItem(Enums.Keyword.SoftcopyVOILUTSequence, softcopyVoi);
         
         DicomDataSet presentationLutItem = DataSet.GetSequenceItem(Enums.Keyword.PresentationLUTSequence, presentationLut);
         if (presentationLutItem != null) {
            presentation.AddSequenceItem(Enums.Keyword.PresentationLUTSequence, presentationLutItem);
         }
         else {
            // Without a presentation LUT item, inversion is toggled by the negative width, by
            // Invert and by a MONOCHROME1 source. For example, a negative width on a MONOCHROME1
            // image with Invert false toggles twice and gives IDENTITY.
            inverted ^= Invert;
            inverted ^= UncompressedPI == "MONOCHROME1";
            presentation.AddText(Enums.Keyword.PresentationLUTShape, inverted ? "INVERSE" : "IDENTITY");
         }
         
         DicomDataSetCollection graphicLayers = new DicomDataSetCollection();
         // Shutter and label output goes into the same annotation and layer collections, which are
         // only attached to the dataset after the overlay loop.
         Labels.WriteShutterAttributes(annotations, graphicLayers, presentation, usePrivate, this, DisplaySize);
         // Each of the 16 overlay groups sits at an even group number from 0x6000 to 0x601E, and
         // its presence is tested through element 0x0100. Overlay 3 uses group 0x6006 and layer
         // name OVERLAY3. A graphic layer is created only for a visible overlay, but element
         // 0x1001 is set for every present one.
         for (int overlay = 0; overlay < 16; overlay++) {
            if (!this[0x6000 + overlay * 2, 0x0100].ExistsWithValue) {
               continue;
            }
            string layerName = "OVERLAY" + overlay;
            if (OverlayVisible[overlay]) {
               graphicLayers.Add(CreateGraphicLayer(layerName, overlay, OverlayColour[overlay]));
            }
            presentation.Add((ushort)(0x6000 + overlay * 2), 0x1001, layerName);
         }
         presentation.AddSequence(Enums.Keyword.GraphicAnnotationSequence, annotations);
         presentation.AddSequence(Enums.Keyword.GraphicLayerSequence, graphicLayers);
         PresentationState = presentation;
      }
      
      /// <summary>
      /// The whole viewer's display size is used when Area is empty, otherwise the size of Area's
      /// rectangle in the viewer. An empty result throws DicomException 544 before any dataset is
      /// built.
      /// </summary>
      public void CurrentToPresentationState(DicomViewer Viewer, bool UsePrivate) {
         Size displaySize;
         if (Area == RectangleF.Empty) {
            displaySize = Viewer.GetDisplaySize();
         }
         else {
            Rectangle area = Viewer.GetAreaRectangle(Area);
            displaySize = area.Size;
         }
         if (displaySize == Size.Empty) {
            throw new DicomException(544);
         }
         CurrentToPresentationState(displaySize, UsePrivate);
      }
      
      /// <summary>
      /// Scroll is the smaller corner of the image bounds after transformation, so it holds under
      /// flips. For example, scale 2 with offset (10,20) on a 512x512 image maps the corners to
      /// (10,20) and (1034,1044), giving Scroll (10,20). StretchMode is then set to NoStretch.
      /// </summary>
      public void SetScrollAndZoom(DicomViewer Viewer) {
         Matrix transform = Matrix(Viewer);
         Zoom = DicomGlobal.Zoom(transform);
         Point[] points = new Point[]{Point.Empty, new Point(Size)};
         transform.TransformPoints(points);
         Scroll = new Point(Math.Min(points[0].X, points[1].X), Math.Min(points[0].Y, points[1].Y));
         StretchMode = Enums.StretchModes.NoStretch;
      }
      
      [Obsolete("Best use of this method needs to know the viewer it is being displayed in - please use PresentationStateToCurrent(DicomViewer) instead")]
      public void PresentationStateToCurrent() {
         // A null viewer makes the next overload build the matrix from the image's own Size.
         PresentationStateToCurrent((DicomViewer)null);
      }
      
      public void PresentationStateToCurrent(DicomViewer Viewer) {
         // All features are applied, then the stored presentation state and the PresentationStates
         // collection are discarded.
         PresentationStateToCurrent(Viewer, Enums.PresentationStateFeatures.All);
         PresentationState = null;
         PresentationStates.Clear();
      }
      
      /// <summary>
      /// With no viewer, the transform comes from the image's own Size instead of the viewer's
      /// display.
      /// </summary>
      public void PresentationStateToCurrent(DicomViewer Viewer, Enums.PresentationStateFeatures Features) {
         Matrix transform;
         if (Viewer == null) {
            transform = Matrix((SizeF)Size);
         }
         else {
            transform = Matrix(Viewer);
         }
         PresentationStateToCurrent(transform, Features);
      }
   }
}
