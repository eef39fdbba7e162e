/*
 * Writes the image's data set to a file, stream or byte array, and captures how the image is
 * currently displayed as a new Grayscale Softcopy Presentation State data set.
 * CurrentToPresentationState reads the display matrix, stretch mode, zoom, windowing, inversion,
 * LUTs and overlays, builds the state item by item, and stores it in PresentationState. The viewer
 * overload works out the display size first. SetScrollAndZoom turns a viewer's matrix into
 * explicit Zoom and Scroll values. PresentationStateToCurrent applies the stored state and then
 * discards it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using WelroVo.Enums;

namespace WelroVo;

public partial class DicomImage : IDisposable
{
    /// <summary>
    /// Each of the twelve Write overloads passes its arguments unchanged to the matching
    /// DataSet.Write overload, so transfer syntax, Part 10 and quality handling all happen there.
    /// </summary>
    public void Write(
        string FileName,
        string TransferSyntax,
        object Quality
    )
    {
        DataSet.Write(FileName, TransferSyntax, Quality);
    }

    public void Write(string FileName, bool isPart10)
    {
        DataSet.Write(FileName, isPart10);
    }

    public void Write(string FileName, string TransferSyntax)
    {
        DataSet.Write(FileName, TransferSyntax);
    }

    public void Write(string FileName)
    {
        DataSet.Write(FileName);
    }

    public void Write(
        Stream Stream,
        string TransferSyntax,
        object Quality
    )
    {
        DataSet.Write(Stream, TransferSyntax, Quality);
    }

    public void Write(Stream Stream, bool isPart10)
    {
        DataSet.Write(Stream, isPart10);
    }

    public void Write(Stream Stream, string TransferSyntax)
    {
        DataSet.Write(Stream, TransferSyntax);
    }

    public void Write(Stream Stream)
    {
        DataSet.Write(Stream);
    }

    public void Write(
        out byte[] Array,
        string TransferSyntax,
        object Quality
    )
    {
        DataSet.Write(out Array, TransferSyntax, Quality);
    }

    public void Write(out byte[] Array, bool isPart10)
    {
        DataSet.Write(out Array, isPart10);
    }

    public void Write(out byte[] Array, string TransferSyntax)
    {
        DataSet.Write(out Array, TransferSyntax);
    }

    public void Write(out byte[] Array)
    {
        DataSet.Write(out Array);
    }

    /// <summary>
    /// Snaps a value onto lower or upper when it lies strictly within 2 / min(zoom, 1) of it. At
    /// zoom 0.5 the tolerance is 4, so 103 with upper 100 becomes 100. At zoom 2 the tolerance is
    /// 2, so 101 snaps but 102 does not.
    /// </summary>
    private int ClampToBounds(int value, int lower, int upper, float zoom)
    {
        float tolerance = 2f / Math.Min(zoom, 1f);
        if (value > lower - tolerance && value < lower + tolerance)
        {
            return lower;
        }

        if (value > upper - tolerance && value < upper + tolerance)
        {
            return upper;
        }

        return value;
    }

    public void CurrentToPresentationState(Size DisplaySize, bool usePrivate)
    {
        // The matrix maps image pixels to the display, and its inverse maps display points back to
        // image pixels.
        Matrix matrix = Matrix((SizeF)DisplaySize);
        Matrix inverse = MatrixExtensions.GetGdiInverse(matrix);
        Rectangle displayRectangle = new Rectangle(new Point(0, 0), DisplaySize);
        DicomDataSet presentationState = DicomDataSet.CreateBasic();
        // Collects inversion from a negative window width, Invert and MONOCHROME1 by toggling. It
        // decides the LUT shape only when no presentation LUT item exists.
        bool inverted = false;
        presentationState.SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
        DateTime now = DateTime.Now;
        presentationState.Add(Keyword.PresentationCreationDate, now);
        presentationState.Add(Keyword.PresentationCreationTime, now);
        presentationState.SetString(Keyword.ContentCreatorName, "WelroVo");
        // Filled by Labels.AddShutterAttributes and written out at the end as the graphic
        // annotation sequence.
        DicomDataSetCollection annotations = new DicomDataSetCollection();
        presentationState.SetString(Keyword.SOPClassUID, DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState.Value);
        presentationState.SetString(Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
        presentationState.SetString(Keyword.Modality, "PR");
        presentationState.SetString(Keyword.InstanceNumber, "1");
        presentationState.SetString(Keyword.SeriesNumber, "1");
        presentationState.SetString(Keyword.ContentLabel, "WELROVO");
        presentationState.SetString(Keyword.ContentDescription, "");
        Keyword[] copiedKeywords = new Keyword[12]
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
        // Validation is turned off while patient and study attributes are copied from this image,
        // then set back to Basic.
        presentationState.ValidationTypes = ValidationTypes.None;
        foreach (Keyword key in copiedKeywords)
        {
            DicomAttribute attribute = this[key];
            presentationState.Add(key, attribute.Value);
        }

        presentationState.ValidationTypes = ValidationTypes.Basic;
        // Ties the state to this image's SOP class and instance within its own series.
        DicomDataSet referencedSeries = new DicomDataSet(ValidationTypes.None);
        referencedSeries.AddReference(Keyword.ReferencedImageSequence, DicomUid.Parse(SOPClass), DicomUid.Parse(InstanceUID));
        referencedSeries.SetString(Keyword.SeriesInstanceUID, this[Keyword.SeriesInstanceUID].String);
        presentationState.AddSequenceItem(Keyword.ReferencedSeriesSequence, referencedSeries);

        DicomDataSet displayedArea = DicomDataSet.CreateBasic();
        displayedArea.AddReference(Keyword.ReferencedImageSequence, DicomUid.Parse(SOPClass), DicomUid.Parse(InstanceUID));
        // Flip and rotation come from the matrix. A rotation of 90 or 270 marks the image as
        // rotated, which swaps width and height below.
        DicomUtilities.ResolveRotationFlags(matrix, out string FlipH, out int iR);
        presentationState.Add(Keyword.ImageHorizontalFlip, FlipH);
        presentationState.Add(Keyword.ImageRotation, iR);
        bool rotated = iR % 180 != 0;
        int[] topLeft = DicomUtilities.CreateIntArray(2L);
        int[] bottomRight = DicomUtilities.CreateIntArray(2L);
        string sizeMode;
        if (StretchMode != StretchModes.StretchCentred)
        {
            // The display rectangle's corners are mapped back into image pixels. Under a flip or
            // rotation the first corner can end up with the larger coordinate.
            Point firstCorner = Point.Round(MatrixExtensions.TransformPoint(inverse, new Point(displayRectangle.Left, displayRectangle.Top)));
            Point secondCorner = Point.Round(MatrixExtensions.TransformPoint(inverse, new Point(displayRectangle.Right, displayRectangle.Bottom)));
            topLeft[0] = firstCorner.X;
            topLeft[1] = firstCorner.Y;
            bottomRight[0] = secondCorner.X;
            bottomRight[1] = secondCorner.Y;
            sizeMode = "TRUE SIZE";
        }
        else
        {
            sizeMode = "SCALE TO FIT";
            // For centred stretching, the area comes from the base matrix's inverse applied to the
            // image size, with the size swapped when rotated. Adding 0.5 before truncation rounds
            // positive values, so 3.6 becomes 4.
            Matrix baseInverse = MatrixExtensions.GetGdiInverse(MatrixBase(false));
            Size imageSize = rotated ? new Size(Size.Height, Size.Width) : Size;
            RectangleF bounds = MatrixExtensions.TransformRectangleF(baseInverse, new RectangleF(PointF.Empty, (SizeF)imageSize), false);
            topLeft[0] = (int)(bounds.X + 0.5);
            topLeft[1] = (int)(bounds.Y + 0.5);
            bottomRight[0] = (int)(bounds.Right + 0.5);
            bottomRight[1] = (int)(bounds.Bottom + 0.5);
        }

        displayedArea.SetString(Keyword.PresentationSizeMode, sizeMode);
        // On each axis the end with the smaller value is raised by one, and on a tie the top-left
        // end is. So 0..512 becomes 1..512, and a reversed 512..0 becomes 512..1.
        for (int k = 0; k < 2; k++)
        {
            if (topLeft[k] > bottomRight[k])
            {
                bottomRight[k]++;
            }
            else
            {
                topLeft[k]++;
            }
        }

        displayedArea.Add(Keyword.DisplayedAreaTopLeftHandCorner, topLeft);
        displayedArea.Add(Keyword.DisplayedAreaBottomRightHandCorner, bottomRight);
        // Pixel spacing is preferred. Without it the image's aspect ratio is used, and without
        // that "1\1".
        DicomAttribute pixelSpacing = this[Keyword.PixelSpacing];
        if (pixelSpacing.ExistsWithValue)
        {
            displayedArea.SetString(Keyword.PresentationPixelSpacing, pixelSpacing.String);
        }
        else
        {
            DicomAttribute aspectRatio = this[Keyword.PixelAspectRatio];
            if (aspectRatio.ExistsWithValue)
            {
                displayedArea.SetString(Keyword.PresentationPixelAspectRatio, aspectRatio.String);
            }
            else
            {
                displayedArea.SetString(Keyword.PresentationPixelAspectRatio, "1\\1");
            }
        }

        // A magnification ratio is written only when the zoom differs from 1.
        if (Zoom != 1f)
        {
            displayedArea.Add(Keyword.PresentationPixelMagnificationRatio, Zoom);
        }

        presentationState.AddSequenceItem(Keyword.DisplayedAreaSelectionSequence, displayedArea);

        // Uses the image's modality LUT item if present. Otherwise its rescale values are copied,
        // or else intercept 0 and slope 1 are written.
        DicomDataSet modalityLutItem = DataSet.GetSequenceItem(Keyword.ModalityLUTSequence, modalityLut);
        if (modalityLutItem != null)
        {
            presentationState.AddSequenceItem(Keyword.ModalityLUTSequence, modalityLutItem);
        }
        else if (this[Keyword.RescaleIntercept].ExistsWithValue)
        {
            presentationState.SetString(Keyword.RescaleIntercept, this[Keyword.RescaleIntercept].String);
            presentationState.SetString(Keyword.RescaleSlope, this[Keyword.RescaleSlope].String);
            presentationState.SetString(Keyword.RescaleType, this[Keyword.RescaleType].String);
        }
        else
        {
            presentationState.SetString(Keyword.RescaleIntercept, "0.0");
            presentationState.SetString(Keyword.RescaleSlope, "1.0");
            presentationState.SetString(Keyword.RescaleType, "US");
        }

        DicomDataSet voiLut = DicomDataSet.CreateBasic();
        voiLut.AddReference(Keyword.ReferencedImageSequence, DicomUid.Parse(SOPClass), DicomUid.Parse(InstanceUID));
        DicomDataSet voiLutItem = DataSet.GetSequenceItem(Keyword.VOILUTSequence, renderFlags);
        // A negative width means an inverted display. Its absolute value is written and the
        // inversion flag is toggled.
        float windowWidth = Width;
        if (windowWidth < 0f)
        {
            inverted = !inverted;
            windowWidth = -windowWidth;
        }

        // A VOI LUT item from the image takes the place of the window centre, width and function.
        if (voiLutItem != null)
        {
            voiLut.AddSequenceItem(Keyword.VOILUTSequence, voiLutItem);
        }
        else
        {
            voiLut.Add(Keyword.WindowCenter, Level);
            voiLut.Add(Keyword.WindowWidth, windowWidth);
            voiLut.Add(Keyword.VOILUTFunction, VOILUTFunction.ToString().ToUpper());
        }

        presentationState.AddSequenceItem(Keyword.SoftcopyVOILUTSequence, voiLut);

        // An explicit presentation LUT wins. Otherwise the three inversion sources are XORed, so a
        // negative width on a MONOCHROME1 image cancels out to IDENTITY.
        DicomDataSet presentationLutItem = DataSet.GetSequenceItem(Keyword.PresentationLUTSequence, presentationLut);
        if (presentationLutItem != null)
        {
            presentationState.AddSequenceItem(Keyword.PresentationLUTSequence, presentationLutItem);
        }
        else
        {
            inverted ^= Invert;
            inverted ^= UncompressedPI == "MONOCHROME1";
            presentationState.SetString(Keyword.PresentationLUTShape, inverted ? "INVERSE" : "IDENTITY");
        }

        DicomDataSetCollection layers = new DicomDataSetCollection();
        // Shutters and label annotations are added to the state, the annotation list and the layer
        // list before the overlays are handled.
        Labels.AddShutterAttributes(annotations, layers, presentationState, usePrivate, this, DisplaySize);
        // Checks the 16 overlay groups from 0x6000 to 0x601E in steps of 2. For example j = 3
        // gives group 0x6006. Groups without a value in element 0x0100 are skipped.
        for (int j = 0; j < 16; j++)
        {
            if (!this[0x6000 + j * 2, 0x0100].ExistsWithValue)
            {
                continue;
            }

            string layerName = "OVERLAY" + j;
            // Only visible overlays are given an activation layer name and a graphic layer.
            if (OverlayVisible[j])
            {
                layers.Add(CreateGraphicLayer(layerName, j, OverlayColour[j]));
                // Element 0x1001 of the overlay group links the overlay to the graphic layer
                // created just above.
                presentationState.Add(0x6000 + j * 2, 0x1001, layerName);
            }
        }

        presentationState.AddSequence(Keyword.GraphicAnnotationSequence, annotations);
        presentationState.AddSequence(Keyword.GraphicLayerSequence, layers);
        // The new state replaces any earlier PresentationState.
        PresentationState = presentationState;
    }

    /// <summary>
    /// The display size comes from the whole viewer when Area is empty, or else from Area converted
    /// to client coordinates. An empty size throws a DicomException before anything is built.
    /// </summary>
    public void CurrentToPresentationState(DicomViewer Viewer, bool UsePrivate)
    {
        Size displaySize;
        if (Area == RectangleF.Empty)
        {
            displaySize = Viewer.GetDisplaySize();
        }
        else
        {
            Rectangle rectangle = Viewer.ToClientRectangle(Area);
            displaySize = rectangle.Size;
        }

        if (displaySize == Size.Empty)
        {
            throw new DicomException(544);
        }

        CurrentToPresentationState(displaySize, UsePrivate);
    }

    /// <summary>
    /// Zoom is read from the viewer's matrix. The image's two corners are transformed and their
    /// smaller X and Y values become Scroll, which still gives the top-left when the image is
    /// flipped. Stretching is then switched off.
    /// </summary>
    public void SetScrollAndZoom(DicomViewer Viewer)
    {
        Matrix matrix = Matrix(Viewer);
        Zoom = DicomGlobal.Zoom(matrix);
        Point[] array = new Point[2]
        {
            Point.Empty,
            new Point(Size)
        };
        matrix.TransformPoints(array);
        Scroll = new Point(Math.Min(array[0].X, array[1].X), Math.Min(array[0].Y, array[1].Y));
        StretchMode = StretchModes.NoStretch;
    }

    [Obsolete("Best use of this method needs to know the viewer it is being displayed in - please use PresentationStateToCurrent(DicomViewer) instead")]
    public void PresentationStateToCurrent()
    {
        // Passes a null viewer, so all features are applied without viewer information.
        PresentationStateToCurrent((DicomViewer)null);
    }

    /// <summary>
    /// Applies every feature first and only then clears PresentationState and PresentationStates.
    /// Clearing them earlier would leave nothing to apply.
    /// </summary>
    public void PresentationStateToCurrent(DicomViewer Viewer)
    {
        PresentationStateToCurrent(Viewer, PresentationStateFeatures.All);
        PresentationState = null;
        PresentationStates.Clear();
    }
}
