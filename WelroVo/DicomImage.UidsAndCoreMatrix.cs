/*
 * Exposes the dataset's study, series and instance identifiers and descriptions as pass-through
 * properties, and builds the matrix that maps image pixels onto an output area. CoreMatrix returns
 * a copy of the user matrix if one is set. Otherwise it applies these steps in order: aspect
 * correction, rotation, flips, zoom, a shift that puts the display area's top-left at the origin,
 * placement for the stretch mode, and a final screen-pixel aspect scale. When the
 * spatial-transform feature is in use, the frame's presentation state supplies the rotation and
 * flip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
/// <summary>
/// Class for loading, processing and displaying DICOM images
/// </summary>
public partial class DicomImage : IDisposable
{
#region Properties

    /// <summary>
    /// The Study Instance UID of the underlying dataset
    /// </summary>
    public string StudyUID
    {
        // Nothing is stored here; reads and writes go straight to DataSet, so a change appears on
        // the dataset at once.
        get { return DataSet.StudyUID; }
        set { DataSet.StudyUID = value; }
    }

    /// <summary>
    /// The SOP Class UID of the underlying dataset
    /// </summary>
    public string SOPClass
    {
        get { return DataSet.SOPClass; }
        set { DataSet.SOPClass = value; }
    }

    /// <summary>
    /// The Series Instance UID of the underlying dataset
    /// </summary>
    public string SeriesUID
    {
        get { return DataSet.SeriesUID; }
        set { DataSet.SeriesUID = value; }
    }

    /// <summary>
    /// The study description of the underlying dataset
    /// </summary>
    public string StudyDescription
    {
        get { return DataSet.StudyDescription; }
        set { DataSet.StudyDescription = value; }
    }

    /// <summary>
    /// The series description of the underlying dataset
    /// </summary>
    public string SeriesDescription
    {
        get { return DataSet.SeriesDescription; }
        set { DataSet.SeriesDescription = value; }
    }

    /// <summary>
    /// The SOP Instance UID of the underlying dataset
    /// </summary>
    public string InstanceUID
    {
        get { return DataSet.InstanceUID; }
        set { DataSet.InstanceUID = value; }
    }
#endregion

#region Style Matrix calculations

    /// <summary>
    /// Calculates the display matrix for the current frame, unless a user matrix is set
    /// </summary>
    protected virtual Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom,
        SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false, bool allowRotation = true)
    {
        // The clone lets the caller transform or dispose the result without altering UserMatrix;
        // every other argument is ignored on this path.
        if (UserMatrix != null)
            return UserMatrix.Clone();

        var ds = GetPresentationStateFor(Frame);

        var aspect = ComputeAspectScale(true, false, Frame, out var basicSize);

        var bounds = new RectangleF(PointF.Empty, (SizeF)Size);

        if (!Mode.HasValue)
            Mode = DetermineStretchMode(ds);

        if (!LocalZoom.HasValue)
            LocalZoom = ComputeZoom(ds);

        var useBounding = ForceBounding || RotationBehaviour == RotationBehaviour.BoundingBox;

        float? pixelAspect = null;

        // The output area is shrunk along the wider screen-pixel axis, and the final scale
        // restores it. Example: a 2x1 pixel gives ratio 2, so Height is halved, Width is
        // unchanged, and at the end y is scaled by 2.
        if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
        {
            var ratio = ScreenPixelSize.Value.Width / ScreenPixelSize.Value.Height;

            OutputSize.Height /= System.Math.Max(1f, ratio);

            OutputSize.Width /= System.Math.Max(1f, 1f / ratio);

            pixelAspect = ratio;
        }

        var resultMatrix = new Matrix();

        // Each RotateState step adds 270 degrees, which is a quarter turn in the other direction;
        // a value of 2 adds 540, which is the same as 180.
        var angle = Angle + (int)RotateState * 270;
        var flipState = FlipState;

        // Presentation-state values replace Angle, RotateState and FlipState entirely, and they
        // can only set a horizontal flip.
        if (ds != null && IsFeatureUsed(PresentationStateFeatures.SpatialTransform))
        {
            angle = ds.GetAttributeByKeyword(Keyword.ImageRotation).AsInt();
            flipState = ds.GetAttributeByKeyword(Keyword.ImageHorizontalFlip).ToString() == "Y"
                ? FlipState.doFlipHorizontal
                : FlipState.doFlipNormal;
        }

        // The scale only ever enlarges, so aspect 0.5 doubles x and leaves y alone. Bounds is
        // updated so that rotation and flips use the scaled box.
        if (UseAspect && aspect != 1f)
        {
            resultMatrix.Scale(System.Math.Max(1f, 1f / aspect), System.Math.Max(1f, aspect), MatrixOrder.Append);
            bounds = MatrixExtensions.TransformRectangleF(resultMatrix, bounds, true);
        }

        // This copy, taken before rotation and flips, gives the display rectangle unless
        // bounding-box behaviour replaces it further down.
        var resultMatrixWithoutFlips = resultMatrix.Clone();

        if (allowRotation)
            resultMatrix.RotateAt(angle, DicomHelpers.GetCenter(bounds), MatrixOrder.Append);

        // The mirror reverses x, and the shift by bounds.Width keeps the image in the positive x
        // range.
        if ((flipState & FlipState.doFlipHorizontal) != 0)
            resultMatrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, bounds.Width, 0f), MatrixOrder.Append);

        if ((flipState & FlipState.doFlipVertical) != 0)
            resultMatrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, bounds.Height), MatrixOrder.Append);

        // With no output size given, the stretch modes fit the image at its natural display size,
        // giving zoom 1.
        if (OutputSize.IsEmpty)
            OutputSize = (SizeF)DisplaySize(resultMatrix);

        switch (Mode.Value)
        {
            case StretchModes.StretchCentred:
            case StretchModes.StretchTopLeft:
            case StretchModes.StretchTopRight:
                {
                    // The fit zoom is the smaller of the two ratios. For example, an 800x600
                    // output and a 400x400 image give min(2, 1.5) = 1.5.
                    var displaySize = (SizeF)DisplaySize(resultMatrix);

                    if ((OutputSize.Height == 0f && OutputSize.Width == 0f) || displaySize.IsEmpty)
                        LocalZoom = 1f;
                    else
                        LocalZoom = System.Math.Min(OutputSize.Width / displaySize.Width, OutputSize.Height / displaySize.Height);

                    useBounding = true;
                }
                break;
        }

        if (useBounding)
            resultMatrixWithoutFlips = resultMatrix.Clone();

        // The zoom is scaled by the ratio of the smallest image size to the smallest screen-pixel
        // size. For example, 0.5 over 0.25 doubles it.
        if (Mode.Value == StretchModes.TrueSize && ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty && basicSize != SizeF.Empty)
        {
            LocalZoom = LocalZoom * System.Math.Min(basicSize.Height, basicSize.Width) /
                        System.Math.Min(ScreenPixelSize.Value.Height, ScreenPixelSize.Value.Width);
        }

        // Both matrices get the same zoom, so the display rectangle taken from the flip-free copy
        // matches the final image.
        resultMatrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
        resultMatrixWithoutFlips.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
        var displayArea = DicomHelpers.Normalize(GetDisplayRect(resultMatrixWithoutFlips));
        var location = displayArea.Location;
        // Moving the normalized top-left to the origin makes the mode offsets below relative to
        // the output area. StretchTopLeft adds nothing further.
        resultMatrix.Translate(-location.X, -location.Y, MatrixOrder.Append);

        switch (Mode.Value)
        {
            case StretchModes.None:
            case StretchModes.TrueSize:
                // The caller's Offset is dropped when the presentation state's display-area
                // feature controls placement.
                if (ds == null || !IsFeatureUsed(PresentationStateFeatures.DisplayArea))
                    resultMatrix.Translate(Offset.X, Offset.Y, MatrixOrder.Append);
                break;

            case StretchModes.StretchCentred:
                {
                    var localDisplaySize = DicomHelpers.Normalize(GetDisplayRect(resultMatrix));

                    var displaySize = localDisplaySize.Size;
                    // Centres the rendered image by splitting the leftover width and height
                    // equally between the two sides.
                    resultMatrix.Translate((OutputSize.Width - displaySize.Width) / 2,
                        (OutputSize.Height - displaySize.Height) / 2, MatrixOrder.Append);
                }
                break;
            case StretchModes.StretchTopRight:
                {
                    var localDisplaySize = DicomHelpers.Normalize(GetDisplayRect(resultMatrix));

                    var displaySize = localDisplaySize.Size;

                    // Right-aligns the image and keeps it at the top edge.
                    resultMatrix.Translate(OutputSize.Width - displaySize.Width, 0, MatrixOrder.Append);
                }
                break;
        }

        // Reverses the earlier output shrink, so the image comes out in real screen pixels.
        if (pixelAspect.HasValue)
            resultMatrix.Scale(System.Math.Max(1f, 1f / pixelAspect.Value), System.Math.Max(1f, pixelAspect.Value), MatrixOrder.Append);

        return MatrixExtensions.CleanMatrix(resultMatrix);
    }

    #endregion
}
}
