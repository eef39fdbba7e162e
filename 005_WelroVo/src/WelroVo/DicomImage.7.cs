/*
 * Most members here pass patient fields, attribute lookups, reading and writing straight through
 * to the image's DataSet, so they always reflect whichever dataset the last Read call installed.
 * Paste and the two cell helpers connect the image to the clipboard and to a DicomViewer layout.
 * CurrentToPresentationState turns the current display (transform, window, inversion, shutters,
 * overlays) into a new grayscale softcopy presentation state dataset, which it stores in
 * PresentationState. SnapToEdge is a small helper that pulls a coordinate onto either of two edges
 * when it lies close enough, with a tolerance that widens as zoom drops.
 */
namespace WelroVo
{
using System;

public partial class DicomImage : IDisposable
{
    /// <summary>
    /// These properties keep no state of their own: each get and set goes to the current DataSet,
    /// so a later Read replaces what they return.
    /// </summary>
    public string Sex
    {
        get
        {
            return this.DataSet.Sex;
        }

        set
        {
            this.DataSet.Sex = value;
        }
    }

    public System.DateTime DateOfBirth
    {
        get
        {
            return this.DataSet.DateOfBirth;
        }

        set
        {
            this.DataSet.DateOfBirth = value;
        }
    }

    /// <summary>
    /// Read-only lookup by group and element; callers in this file test ExistsWithValue on the
    /// result rather than comparing it with null.
    /// </summary>
    public DicomAttribute this[int Group, int Element]
    {
        get
        {
            return this.DataSet[Group, Element];
        }
    }

    public DicomAttribute this[WelroVo.Enums.Keyword Keyword]
    {
        get
        {
            return this.DataSet[Keyword];
        }
    }

    public string PatientID
    {
        get
        {
            return this.DataSet.PatientID;
        }

        set
        {
            this.DataSet.PatientID = value;
        }
    }

    public string AccessionNumber
    {
        get
        {
            return this.DataSet.AccessionNumber;
        }

        set
        {
            this.DataSet.AccessionNumber = value;
        }
    }

    public void Paste()
    {
        System.Drawing.Bitmap bitmap;

        // GetData returns null when the clipboard holds no bitmap, and the cast lets that null
        // pass unchanged into Import.
        bitmap = (System.Drawing.Bitmap)System.Windows.Forms.Clipboard.GetDataObject().GetData(typeof(System.Drawing.Bitmap));
        this.Import(bitmap);
    }

    public System.Drawing.Size CellSize(DicomViewer Viewer)
    {
        int index;

        // IndexOf gives -1 when this image is not in Viewer.Images, and that index is passed on to
        // GetCellRectangle as it is.
        index = Viewer.Images.IndexOf(this);
        return Viewer.GetCellRectangle(index, this).Size;
    }

    public System.Drawing.Point CellLocation(DicomViewer Viewer)
    {
        int index;
        System.Drawing.Rectangle cell;

        index = Viewer.Images.IndexOf(this);
        cell = Viewer.GetCellRectangle(index, this);
        return cell.Location;
    }

    internal string UncompressedPI
    {
        get
        {
            return this.DataSet.UncompressedPI;
        }
    }

    internal bool HasPixelData()
    {
        return this.DataSet.HasPixelData();
    }

    /// <summary>
    /// Each Read overload builds a new DicomDataSet and replaces the old one outright; nothing from
    /// the previous dataset is kept.
    /// </summary>
    public void Read(string FileName)
    {
        this.DataSet = new DicomDataSet(FileName);
    }

    public void Read(System.IO.Stream Stream)
    {
        this.DataSet = new DicomDataSet(Stream);
    }

    public void ReadURL(string URL)
    {
        System.Net.WebClient client;

        // The whole response is downloaded into memory and then parsed by the byte-array overload;
        // the finally block disposes the client even when the download or the parse throws.
        client = new System.Net.WebClient();
        try
        {
            this.Read(client.DownloadData(URL));
        }
        finally
        {
            client.Dispose();
        }
    }

    public void Read(byte[] Array)
    {
        this.DataSet = new DicomDataSet(Array);
    }

    /// <summary>
    /// The Write overloads differ only in the target (file name, stream or new byte array) and in
    /// whether they pass a transfer syntax with optional quality or a Part 10 flag; every one
    /// forwards to DataSet.
    /// </summary>
    public void Write(string FileName, string TransferSyntax, object Quality)
    {
        this.DataSet.Write(FileName, TransferSyntax, Quality);
    }

    public void Write(string FileName, bool isPart10)
    {
        this.DataSet.Write(FileName, isPart10);
    }

    public void Write(string FileName, string TransferSyntax)
    {
        this.DataSet.Write(FileName, TransferSyntax);
    }

    public void Write(string FileName)
    {
        this.DataSet.Write(FileName);
    }

    public void Write(System.IO.Stream Stream, string TransferSyntax, object Quality)
    {
        this.DataSet.Write(Stream, TransferSyntax, Quality);
    }

    public void Write(System.IO.Stream Stream, bool isPart10)
    {
        this.DataSet.Write(Stream, isPart10);
    }

    public void Write(System.IO.Stream Stream, string TransferSyntax)
    {
        this.DataSet.Write(Stream, TransferSyntax);
    }

    public void Write(System.IO.Stream Stream)
    {
        this.DataSet.Write(Stream);
    }

    public void Write(out byte[] Array, string TransferSyntax, object Quality)
    {
        this.DataSet.Write(out Array, TransferSyntax, Quality);
    }

    public void Write(out byte[] Array, bool isPart10)
    {
        this.DataSet.Write(out Array, isPart10);
    }

    public void Write(out byte[] Array, string TransferSyntax)
    {
        this.DataSet.Write(out Array, TransferSyntax);
    }

    public void Write(out byte[] Array)
    {
        this.DataSet.Write(out Array);
    }

    private int SnapToEdge(int value, int firstEdge, int secondEdge, float zoom)
    {
        float tolerance;

        // Tolerance is 2 divided by the zoom, capped so it never falls below 2 when zoomed in. At
        // zoom 0.5 it is 4, so with firstEdge 100 any value from 97 to 103 returns 100; at zoom 2
        // it stays 2, so only 99 to 101 snap. Zero zoom gives infinity, so every value snaps to
        // firstEdge.
        tolerance = 2f / System.Math.Min(zoom, 1f);
        if (value > firstEdge - tolerance && value < firstEdge + tolerance)
        {
            return firstEdge;
        }

        // firstEdge is tested first, so a value within tolerance of both edges snaps to firstEdge.
        if (value > secondEdge - tolerance && value < secondEdge + tolerance)
        {
            return secondEdge;
        }

        return value;
    }

    public void CurrentToPresentationState(System.Drawing.Size DisplaySize, bool usePrivate)
    {
        DicomDataSetCollection annotations;
        DicomDataSet state;
        System.Drawing.Drawing2D.Matrix matrix, inverse;
        System.Drawing.Rectangle displayRect;
        bool inverted;
        System.DateTime now;
        DicomDataSet seriesItem;
        string flip;
        int rotation;
        WelroVo.Enums.Keyword[] keywords;
        int index;
        WelroVo.Enums.Keyword keyword;
        DicomAttribute attribute;
        DicomDataSet areaItem;
        bool swapped;
        int[] topLeft;
        int[] bottomRight;
        string sizeMode;
        System.Drawing.Drawing2D.Matrix baseInverse;
        System.Drawing.Size imageSize;
        System.Drawing.RectangleF bounds;
        System.Drawing.Point topLeftPoint, bottomRightPoint;
        int axis;
        DicomAttribute pixelSpacing;
        DicomAttribute aspectRatio;
        DicomDataSet modalityItem;
        DicomDataSet voiItem;
        DicomDataSet voiLut;
        float windowWidth;
        DicomDataSet presentationLutItem;
        DicomDataSetCollection layers;
        int overlay;
        string layerName;

        // matrix maps image coordinates to display coordinates; its inverse is used below to map
        // display corners back into image pixels.
        matrix = this.Matrix(DisplaySize);
        inverse = MatrixExtensions.GetInverse(matrix);
        displayRect = new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), DisplaySize);
        // Fresh SOP instance and series UIDs are generated, so each call yields a distinct
        // presentation state in its own series.
        state = new DicomDataSet(WelroVo.Enums.ValidationTypes.Basic);
        inverted = false;
        state.AddString(WelroVo.Enums.Keyword.SOPInstanceUID, DicomGlobal.NewUID());
        now = System.DateTime.Now;
        state.Add(WelroVo.Enums.Keyword.PresentationCreationDate, now);
        state.Add(WelroVo.Enums.Keyword.PresentationCreationTime, now);
        state.AddString(WelroVo.Enums.Keyword.ContentCreatorName, "WelroVo");
        annotations = new DicomDataSetCollection();
        state.AddString(WelroVo.Enums.Keyword.SOPClassUID, DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState.Value);
        state.AddString(WelroVo.Enums.Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
        state.AddString(WelroVo.Enums.Keyword.Modality, "PR");
        state.AddString(WelroVo.Enums.Keyword.InstanceNumber, "1");
        state.AddString(WelroVo.Enums.Keyword.SeriesNumber, "1");
        state.AddString(WelroVo.Enums.Keyword.ContentLabel, "WELROVO");
        state.AddString(WelroVo.Enums.Keyword.ContentDescription, "");
        // These study and patient attributes are copied from the image so the state carries the
        // same identity as the image it refers to.
        keywords = new WelroVo.Enums.Keyword[] {
            WelroVo.Enums.Keyword.StudyDate,
            WelroVo.Enums.Keyword.StudyTime,
            WelroVo.Enums.Keyword.AccessionNumber,
            WelroVo.Enums.Keyword.Manufacturer,
            WelroVo.Enums.Keyword.ReferringPhysicianName,
            WelroVo.Enums.Keyword.SeriesDescription,
            WelroVo.Enums.Keyword.PatientName,
            WelroVo.Enums.Keyword.PatientID,
            WelroVo.Enums.Keyword.PatientBirthDate,
            WelroVo.Enums.Keyword.PatientSex,
            WelroVo.Enums.Keyword.StudyInstanceUID,
            WelroVo.Enums.Keyword.StudyID
        };

        // Validation is set to None while the source values are copied as they stand, then set
        // back to Basic for the rest of the build.
        state.ValidationTypes = WelroVo.Enums.ValidationTypes.None;
        index = 0;
        while (index < keywords.Length)
        {
            keyword = keywords[index];
            attribute = this[keyword];
            state.Add(keyword, attribute.Value);
            index++;
        }

        state.ValidationTypes = WelroVo.Enums.ValidationTypes.Basic;
        // The referenced series item, the displayed-area item and the VOI item all name this image
        // by its SOP class and instance UID.
        seriesItem = new DicomDataSet(WelroVo.Enums.ValidationTypes.None);
        seriesItem.AddReferencedUids(WelroVo.Enums.Keyword.ReferencedImageSequence, AeTitle.FromString(this.SOPClass), AeTitle.FromString(this.InstanceUID));
        seriesItem.AddString(WelroVo.Enums.Keyword.SeriesInstanceUID, this[WelroVo.Enums.Keyword.SeriesInstanceUID].String);
        state.AddSequenceItem(WelroVo.Enums.Keyword.ReferencedSeriesSequence, seriesItem);

        areaItem = new DicomDataSet(WelroVo.Enums.ValidationTypes.Basic);
        areaItem.AddReferencedUids(WelroVo.Enums.Keyword.ReferencedImageSequence, AeTitle.FromString(this.SOPClass), AeTitle.FromString(this.InstanceUID));
        BufferAllocator.GetFlipAndRotation(matrix, out flip, out rotation);
        state.Add(WelroVo.Enums.Keyword.ImageHorizontalFlip, flip);
        state.Add(WelroVo.Enums.Keyword.ImageRotation, rotation);
        // A 90 or 270 degree rotation swaps the image's width and height, which the scale branch
        // below accounts for.
        swapped = rotation % 180 != 0;
        topLeft = BufferAllocator.NewIntArray(2);
        bottomRight = BufferAllocator.NewIntArray(2);
        // With StretchCentred, the whole image rectangle (sides swapped when rotated) is mapped
        // through the inverse base matrix. Adding 0.5 before the int cast rounds positive values,
        // e.g. 10.6 becomes 11.
        if (this.StretchMode == WelroVo.Enums.StretchModes.StretchCentred)
        {
            sizeMode = "SCALE TO FIT";
            baseInverse = MatrixExtensions.GetInverse(this.MatrixBase(false));
            imageSize = !swapped ? this.Size : new System.Drawing.Size(this.Size.Height, this.Size.Width);
            bounds = MatrixExtensions.TransformRectangleF(baseInverse, new System.Drawing.RectangleF(System.Drawing.PointF.Empty, imageSize), false);
            topLeft[0] = (int)(bounds.X + 0.5);
            topLeft[1] = (int)(bounds.Y + 0.5);
            bottomRight[0] = (int)(bounds.Right + 0.5);
            bottomRight[1] = (int)(bounds.Bottom + 0.5);
        }
        else
        {
            // Otherwise the displayed area is the part of the image visible in the display: the
            // display corners are mapped back through the inverse and rounded to whole pixels.
            topLeftPoint = System.Drawing.Point.Round(MatrixExtensions.TransformPoint(inverse, new System.Drawing.Point(displayRect.Left, displayRect.Top)));
            bottomRightPoint = System.Drawing.Point.Round(MatrixExtensions.TransformPoint(inverse, new System.Drawing.Point(displayRect.Right, displayRect.Bottom)));
            topLeft[0] = topLeftPoint.X;
            topLeft[1] = topLeftPoint.Y;
            bottomRight[0] = bottomRightPoint.X;
            bottomRight[1] = bottomRightPoint.Y;
            sizeMode = "SCALE TO FIT";
        }

        areaItem.AddString(WelroVo.Enums.Keyword.PresentationSizeMode, sizeMode);
        // Displayed-area corners in DICOM count pixels from 1, so on each axis the smaller
        // coordinate gains 1. For example, (0,0) and (511,511) become (1,1) and (511,511); if a
        // flip makes topLeft 511 and bottomRight 0 on an axis, bottomRight becomes 1 instead.
        axis = 0;
        while (axis < 2)
        {
            if (topLeft[axis] <= bottomRight[axis])
            {
                topLeft[axis]++;
            }
            else
            {
                bottomRight[axis]++;
            }

            axis++;
        }

        areaItem.Add(WelroVo.Enums.Keyword.DisplayedAreaTopLeftHandCorner, topLeft);
        areaItem.Add(WelroVo.Enums.Keyword.DisplayedAreaBottomRightHandCorner, bottomRight);
        // Pixel spacing is preferred, then the image's aspect ratio, then square pixels written as
        // the DICOM multi-value 1\1.
        pixelSpacing = this[WelroVo.Enums.Keyword.PixelSpacing];
        if (pixelSpacing.ExistsWithValue)
        {
            areaItem.AddString(WelroVo.Enums.Keyword.PresentationPixelSpacing, pixelSpacing.String);
        }
        else
        {
            aspectRatio = this[WelroVo.Enums.Keyword.PixelAspectRatio];
            if (aspectRatio.ExistsWithValue)
            {
                areaItem.AddString(WelroVo.Enums.Keyword.PresentationPixelAspectRatio, aspectRatio.String);
            }
            else
            {
                areaItem.AddString(WelroVo.Enums.Keyword.PresentationPixelAspectRatio, "1\\1");
            }
        }

        state.AddSequenceItem(WelroVo.Enums.Keyword.DisplayedAreaSelectionSequence, areaItem);
        // A modality LUT item picked by modalityLut is copied if present; otherwise the rescale
        // values are copied, or an identity rescale (intercept 0, slope 1) is written when the
        // image has none.
        modalityItem = this.DataSet.GetSequenceItem(WelroVo.Enums.Keyword.ModalityLUTSequence, this.modalityLut);
        if (modalityItem != null)
        {
            state.AddSequenceItem(WelroVo.Enums.Keyword.ModalityLUTSequence, modalityItem);
        }
        else
        {
            if (!this[WelroVo.Enums.Keyword.RescaleIntercept].ExistsWithValue)
            {
                state.AddString(WelroVo.Enums.Keyword.RescaleIntercept, "0.0");
                state.AddString(WelroVo.Enums.Keyword.RescaleSlope, "1.0");
                state.AddString(WelroVo.Enums.Keyword.RescaleType, "US");
            }
            else
            {
                state.AddString(WelroVo.Enums.Keyword.RescaleIntercept, this[WelroVo.Enums.Keyword.RescaleIntercept].String);
                state.AddString(WelroVo.Enums.Keyword.RescaleSlope, this[WelroVo.Enums.Keyword.RescaleSlope].String);
                state.AddString(WelroVo.Enums.Keyword.RescaleType, this[WelroVo.Enums.Keyword.RescaleType].String);
            }
        }

        voiItem = new DicomDataSet(WelroVo.Enums.ValidationTypes.Basic);
        voiItem.AddReferencedUids(WelroVo.Enums.Keyword.ReferencedImageSequence, AeTitle.FromString(this.SOPClass), AeTitle.FromString(this.InstanceUID));
        voiLut = this.DataSet.GetSequenceItem(WelroVo.Enums.Keyword.VOILUTSequence, this.cachedLutIndex);
        // A negative window width means the display is inverted: the flag is toggled and the
        // absolute width is used, so -400 is written as 400.
        windowWidth = this.Width;
        if (windowWidth < 0)
        {
            inverted = !inverted;
            windowWidth = -windowWidth;
        }

        // A VOI LUT item picked by cachedLutIndex takes the place of the window centre, width and
        // function.
        if (voiLut != null)
        {
            voiItem.AddSequenceItem(WelroVo.Enums.Keyword.VOILUTSequence, voiLut);
        }
        else
        {
            voiItem.Add(WelroVo.Enums.Keyword.WindowCenter, this.Level);
            voiItem.Add(WelroVo.Enums.Keyword.WindowWidth, windowWidth);
            voiItem.Add(WelroVo.Enums.Keyword.VOILUTFunction, this.VOILUTFunction.ToString().ToUpper());
        }

        state.AddSequenceItem(WelroVo.Enums.Keyword.SoftcopyVOILUTSequence, voiItem);
        presentationLutItem = this.DataSet.GetSequenceItem(WelroVo.Enums.Keyword.PresentationLUTSequence, this.presentationLut);
        if (presentationLutItem != null)
        {
            state.AddSequenceItem(WelroVo.Enums.Keyword.PresentationLUTSequence, presentationLutItem);
        }
        else
        {
            // The shape combines three flags by XOR: negative width, Invert and MONOCHROME1 data.
            // For example, MONOCHROME1 with Invert set and a positive width gives false ^ true ^
            // true, which is IDENTITY.
            inverted = inverted ^ this.Invert;
            inverted = inverted ^ (this.UncompressedPI == "MONOCHROME1");
            state.AddString(WelroVo.Enums.Keyword.PresentationLUTShape, inverted ? "INVERSE" : "IDENTITY");
        }

        layers = new DicomDataSetCollection();
        // ApplyShutters adds to annotations, layers and state, so it runs before the overlay
        // layers are appended and before the two sequences are written below.
        this.Labels.ApplyShutters(annotations, layers, state, usePrivate, this, DisplaySize);
        // Overlays occupy the even groups 0x6000 to 0x601E; overlay 3, for example, is group
        // 0x6006 and gets the layer name OVERLAY3. A group without a value at element 0x100 is
        // skipped, and a present but hidden overlay gets no layer.
        for (overlay = 0; overlay < 16; overlay++)
        {
            if (!this[0x6000 + overlay * 2, 0x100].ExistsWithValue)
            {
                continue;
            }

            layerName = "OVERLAY" + overlay;
            if (this.OverlayVisible[overlay])
            {
                layers.Add(this.CreateGraphicLayer(layerName, overlay, this.OverlayColour[overlay]));

                // The activation layer is written only for a visible overlay, so it always names
                // a layer item added above.
                state.Add((ushort)(0x6000 + overlay * 2), 0x1001, layerName);
            }
        }

        // The annotation and layer sequences are added only after shutters and overlays have
        // filled them, and the finished dataset then replaces PresentationState.
        state.AddSequence(WelroVo.Enums.Keyword.GraphicAnnotationSequence, annotations);
        state.AddSequence(WelroVo.Enums.Keyword.GraphicLayerSequence, layers);
        this.PresentationState = state;
    }
}
}
