/*
 * Turns one label into DICOM graphic-annotation data and appends it to a collection. ExportGraphic
 * builds an outer data set that names the graphic layer and references the image's SOP class and
 * instance, plus frames when FrameList is not empty. It maps the label's Area through the label's
 * own scale-mode matrix and then an inverted export matrix, giving bounds in image pixels or in
 * unit-sized display space. Text and special labels get text, a bounding box, justification and an
 * optional anchor; other shapes get point data; bitmap and arc labels add nothing.
 * GetScaleModeName supplies the unit name that chooses which export matrix is used.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// labelMatrices and exportMatrices are both indexed by casting a ScaleMode to int. The
        /// method adds nothing to graphicSets for bitmap or arc labels, or for a polyline or
        /// polygon without points.
        /// </summary>
        private void ExportGraphic(DicomDataSetCollection graphicSets, string layerName, bool includeAttributes,
            Matrix[] labelMatrices,
            Rectangle cellBounds,
            DicomImage image,
            Size displaySize,
            DicomLabel parent,
            Matrix[] exportMatrices)
        {
            // exported stays false only for Bitmap and Arc, and the check near the end then
            // returns before anything is appended.
            bool exported = false;
            // Set only for ellipses and rectangles, whose points are built from the axis-aligned
            // area, so Angle has to be applied to them afterwards.
            bool rotatable = false;

            // An identity matrix, passed unchanged to GetLabelText.
            Matrix textMatrix = new Matrix();

            // The units come from the parent's scale mode, and GetScaleModeName throws for any
            // other mode, which aborts the whole export.
            string units = GetScaleModeName(parent.ScaleMode);

            DicomDataSet graphicSet = new DicomDataSet(ValidationTypes.None);
            graphicSet.AddStringAttribute(Keyword.GraphicLayer, layerName);
            graphicSet.AddReferencePair(Keyword.ReferencedImageSequence,
                UidString.FromString(image.DataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String),
                UidString.FromString(image.DataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String));

            // Frame numbers go into the first item of the referenced image sequence that
            // AddReferencePair has just created.
            if (FrameList.Count > 0)
                ((DicomDataSetCollection)graphicSet[Keyword.ReferencedImageSequence].Value)[0].Add(Keyword.ReferencedFrameNumber, FrameList.ToArray());

            Matrix labelMatrix = labelMatrices[(int)ScaleMode];

            // Special and ruler labels always export in pixels, whatever the parent's scale mode
            // is.
            if (IsSpecialOrRuler())
                units = "PIXEL";

            // PIXEL selects the image export matrix and the image size; DISPLAY selects the output
            // matrix with a 1 by 1 size. exportSize is only read when attributes are written for a
            // label not in cell mode.
            ScaleMode exportMode = units == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleOutput;
            SizeF exportSize = units == "PIXEL" ? (SizeF)image.Size : new SizeF(1f, 1f);

            // matrix converting normalised coordinates into the exported units
            Matrix exportMatrix = exportMatrices[(int)exportMode].Clone();
            if (exportMatrix.IsInvertible)
                exportMatrix.Invert();

            bool formatted = IsFormatted();
            // Two steps: the label's own matrix first, then the inverted export matrix. If that
            // inverse scales by 512 on each axis, a left edge of 0.25 becomes 128.
            RectangleF labelArea = MatrixExtensions.TransformRectangleF(labelMatrix, Area, formatted);
            RectangleF exportArea = MatrixExtensions.TransformRectangleF(exportMatrix, labelArea, formatted);

            // These four edges feed every shape case below, and the rotation step.
            float left = exportArea.Left;
            float right = exportArea.Right;
            float top = exportArea.Top;
            float bottom = exportArea.Bottom;

            // The data set starts with a units attribute. Its element number depends on
            // IsFormatted, the same test that later picks the text or graphic object sequence.
            DicomDataSet labelSet = new DicomDataSet(ValidationTypes.None) { { 0x0070, IsFormatted() ? 0x0003 : 0x0005, units } };

            switch (LabelType)
            {
                case LabelType.Text:
                case LabelType.Special:
                    exported = true;

                    // The text is evaluated against the image and display size with the identity
                    // matrix from above.
                    string text = GetLabelText(image, textMatrix, displaySize, null);
                    labelSet.AddStringAttribute(Keyword.UnformattedTextValue, text);

                    // Build bounding box attributes
                    float[] topLeft = DicomHelpers.CreateFloatArray(2L);
                    float[] bottomRight = DicomHelpers.CreateFloatArray(2L);

                    // Each corner array holds a single x,y pair written at index 0.
                    DicomHelpers.SetPoint(topLeft, 0, left, top);
                    DicomHelpers.SetPoint(bottomRight, 0, right, bottom);

                    labelSet.Add(Keyword.BoundingBoxTopLeftHandCorner, topLeft);
                    labelSet.Add(Keyword.BoundingBoxBottomRightHandCorner, bottomRight);

                    string justification = "";

                    // Near, Center and Far map to entries 0, 1 and 2 of Align.
                    StringAlignment alignment = StringFormat.Alignment;

                    switch (alignment)
                    {
                        case StringAlignment.Near:
                            justification = Align[0];
                            break;
                        case StringAlignment.Center:
                            justification = Align[1];
                            break;
                        case StringAlignment.Far:
                            justification = Align[2];
                            break;
                    }

                    labelSet.Add(Keyword.BoundingBoxTextHorizontalJustification, justification);

                    // The anchor uses its own AnchorScaleMode, so its units can differ from those
                    // of the bounding box.
                    if (ShowAnchor)
                    {
                        string anchorUnits = GetScaleModeName(AnchorScaleMode);
                        Matrix anchorMatrix = labelMatrices[(int)AnchorScaleMode];

                        ScaleMode anchorMode = anchorUnits == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleOutput;
                        Matrix inverse = MatrixExtensions.GetInverse(exportMatrices[(int)anchorMode]);

                        // The anchor is first mapped through its mode's label matrix, then through
                        // the inverse of the matching export matrix, the same two steps as the
                        // area.
                        PointF normalised = MatrixExtensions.TransformPoint(anchorMatrix, Anchor);
                        PointF anchorPoint = MatrixExtensions.TransformPoint(inverse, normalised);

                        float[] anchorData = DicomHelpers.CreateFloatArray(2L);
                        DicomHelpers.SetPoint(anchorData, 0, anchorPoint.X, anchorPoint.Y);

                        labelSet.Add(Keyword.AnchorPointAnnotationUnits, anchorUnits);
                        labelSet.Add(Keyword.AnchorPoint, anchorData);
                        labelSet.Add(Keyword.AnchorPointVisibility, "Y");
                    }
                    break;

                // Nothing is built here, so exported stays false and the method returns without
                // adding to graphicSets.
                case LabelType.Bitmap:
                case LabelType.Arc:
                    // No graphic data required.
                    break;

                // Every other label type becomes a two-dimensional graphic object.
                default:
                    exported = true;
                    labelSet.Add(Keyword.GraphicDimensions, 2);

                    // The graphic counts as filled unless the brush is a SolidBrush whose colour
                    // is Transparent; any non-solid brush counts as filled.
                    bool transparent = Brush is SolidBrush ? (Brush as SolidBrush).Color == Color.Transparent : false;
                    labelSet.Add(Keyword.GraphicFilled, transparent ? "N" : "Y");

                    // Starting buffer: 4 floats with no Points, otherwise the larger of 10 and
                    // 2n+2. For example, 3 points give max(10, 8) = 10. Several cases below
                    // replace it.
                    float[] data = Points == null
                        ? DicomHelpers.CreateFloatArray(4L)
                        : DicomHelpers.CreateFloatArray((long)Math.Max(10, Points.Length * 2 + 2));

                    int count = 0;
                    string graphicType = "";

                    switch (LabelType)
                    {
                        case LabelType.Ellipse:
                            // Only an area with equal width and height is exported as a circle.
                            if (Width == Height)
                            {
                                graphicType = "CIRCLE";

                                if (CircleWithPerpendicularBiSector)
                                {
                                    // Copies the first three stored points. With fewer than three,
                                    // none are added and count stays zero.
                                    if (Points != null && Points.Length >= 3)
                                    {
                                        for (int i = 0; i < 3; i++)
                                            DicomHelpers.AppendPoint(data, ref count, Points[i].X, Points[i].Y);
                                    }
                                    ResizeValues(ref data, 6);
                                }
                                else
                                {
                                    // A circle is written as its centre and a point on its left
                                    // edge. For left 100, right 200, top 50 and bottom 150 this
                                    // gives (150,100) and (100,100), a radius of 50.
                                    DicomHelpers.AppendPoint(data, ref count, (left + right) / 2.0, (top + bottom) / 2.0);
                                    DicomHelpers.AppendPoint(data, ref count, left, (top + bottom) / 2.0);
                                    ResizeValues(ref data, 4);
                                }
                            }
                            else
                            {
                                // An ellipse is written as two axis end-point pairs.
                                graphicType = "ELLIPSE";
                                rotatable = true;
                                data = DicomHelpers.CreateFloatArray(8L);

                                // major axis first
                                if (Width > Height)
                                {
                                    // With bounds 0 to 200 wide and 0 to 100 high: (0,50),
                                    // (200,50), (100,0), (100,100).
                                    DicomHelpers.AppendPoint(data, ref count, left, (top + bottom) / 2.0);
                                    DicomHelpers.AppendPoint(data, ref count, right, (top + bottom) / 2.0);
                                    DicomHelpers.AppendPoint(data, ref count, (left + right) / 2.0, top);
                                    DicomHelpers.AppendPoint(data, ref count, (left + right) / 2.0, bottom);
                                }
                                else
                                {
                                    DicomHelpers.AppendPoint(data, ref count, (left + right) / 2.0, top);
                                    DicomHelpers.AppendPoint(data, ref count, (left + right) / 2.0, bottom);
                                    DicomHelpers.AppendPoint(data, ref count, left, (top + bottom) / 2.0);
                                    DicomHelpers.AppendPoint(data, ref count, right, (top + bottom) / 2.0);
                                }
                                ResizeValues(ref data, 8);
                            }
                            break;

                        case LabelType.Rectangle:
                            // A rectangle is a closed polyline of five points, the first corner
                            // repeated, filling all 10 floats.
                            graphicType = "POLYLINE";
                            rotatable = true;
                            data = DicomHelpers.CreateFloatArray(10L);
                            DicomHelpers.AppendPoint(data, ref count, left, top);
                            DicomHelpers.AppendPoint(data, ref count, right, top);
                            DicomHelpers.AppendPoint(data, ref count, right, bottom);
                            DicomHelpers.AppendPoint(data, ref count, left, bottom);
                            DicomHelpers.AppendPoint(data, ref count, left, top);
                            break;

                        case LabelType.Line:
                            graphicType = "POLYLINE";
                            data = DicomHelpers.CreateFloatArray(4L);
                            // The line runs from the top-left to the bottom-right corner of the
                            // mapped area.
                            DicomHelpers.AppendPoint(data, ref count, left, top);
                            DicomHelpers.AppendPoint(data, ref count, right, bottom);
                            break;

                        case LabelType.PolyLine:
                        case LabelType.Polygon:
                            graphicType = IsInterpolated ? "INTERPOLATED" : "POLYLINE";

                            // This returns before the exported check, so nothing is appended even
                            // though exported is already true.
                            if (Points == null || Points.Length == 0)
                                return;

                            long pointCount = Points.Length;
                            PointF[] points;

                            if (labelMatrix != exportMatrix)
                            {
                                // The cloned points are transformed along the same two-matrix path
                                // as Area, leaving the label's Points unchanged.
                                points = Points.Clone() as PointF[];
                                DicomHelpers.TransformPoints(labelMatrix, points);
                                DicomHelpers.TransformPoints(exportMatrix, points);
                            }
                            else
                                points = Points;

                            // With 2n+2 floats there is room for every point plus the closing
                            // point. A 4-point polygon fills all 10 floats, while a 4-point
                            // polyline uses 8.
                            for (int i = 0; i < pointCount; i++)
                            {
                                PointF point = points[i];
                                DicomHelpers.AppendPoint(data, ref count, point.X, point.Y);
                            }

                            // close the polygon
                            if (LabelType == LabelType.Polygon)
                                DicomHelpers.AppendPoint(data, ref count, points[0].X, points[0].Y);

                            // Trims the buffer to the floats actually written, so GraphicData has
                            // no trailing zeros.
                            ResizeValues(ref data, count);
                            break;

                        case LabelType.Arrow:
                        case LabelType.Ruler:
                            graphicType = "POLYLINE";

                            // modeMatrix is a copy of the export matrix for the label's resolved
                            // scale mode. unitSize is the absolute size of a 1 by 1 square after
                            // exportMatrix, and its height goes to BuildLabelPoints.
                            Matrix modeMatrix = MatrixExtensions.CopyMatrix(exportMatrices[(int)ResolveScaleMode()], true);
                            Matrix imageMatrix = exportMatrices[(int)ScaleMode.doLabelScaleImage];
                            SizeF unitSize = MatrixExtensions.AbsoluteTransformSize(exportMatrix, new SizeF(1f, 1f));

                            PointF[] labelPoints;
                            // BuildLabelPoints fills labelPoints and returns how many to use. Each
                            // one is then mapped through exportMatrix, as the area was.
                            long pointTotal = BuildLabelPoints(RectangleF.FromLTRB(left, top, right, bottom), out labelPoints, image, modeMatrix, imageMatrix, displaySize, Points, unitSize.Height);

                            data = DicomHelpers.CreateFloatArray(pointTotal * 2L);
                            for (int i = 0; i < pointTotal; i++)
                            {
                                PointF point = MatrixExtensions.TransformPoint(exportMatrix, labelPoints[i]);
                                DicomHelpers.AppendPoint(data, ref count, point.X, point.Y);
                            }
                            break;
                    }

                    // The rotation is applied in export units about the centre of the exported
                    // area. Matrix.RotateAt takes Angle in degrees.
                    if (rotatable && Angle != 0f)
                    {
                        // rotate around the centre of the area
                        Matrix rotation = new Matrix();
                        PointF centre = DicomHelpers.GetCenter(RectangleF.FromLTRB(left, top, right, bottom));
                        rotation.RotateAt(Angle, centre);

                        // data holds x,y pairs, so the loop steps by two and stops at count,
                        // ignoring unused trailing floats.
                        for (int i = 0; i < count; i += 2)
                        {
                            PointF point = new PointF(data[i], data[i + 1]);
                            point = MatrixExtensions.TransformPoint(rotation, point);
                            data[i] = point.X;
                            data[i + 1] = point.Y;
                        }
                    }

                    // count counts floats, so the number of points is half of it.
                    labelSet.Add(Keyword.NumberOfGraphicPoints, count / 2);
                    labelSet.Add(Keyword.GraphicData, data);
                    labelSet.AddStringAttribute(Keyword.GraphicType, graphicType);
                    break;
            }

            if (!exported)
                return;

            // Cell-mode labels write their attributes against the cell bounds size; all others use
            // exportSize.
            if (includeAttributes)
                WriteAttributes(labelSet, ScaleMode == ScaleMode.doLabelScaleCell ? (SizeF)cellBounds.Size : exportSize, image);

            // OnExport receives labelSet before it is inserted, so any change made there appears
            // in the output.
            OnExport(labelSet, includeAttributes);

            // IsFormatted chooses the text or graphic object sequence; the outer set is then
            // appended to the caller's collection.
            graphicSet.AddSequenceItem(IsFormatted() ? Keyword.TextObjectSequence : Keyword.GraphicObjectSequence, labelSet);
            ((Collection<DicomDataSet>)graphicSets).Add(graphicSet);
        }

        /// <summary>
        /// Cell, cell-1000 and output modes map to DISPLAY and image mode maps to PIXEL. Any other
        /// value throws a DicomException with code 999.
        /// </summary>
        private string GetScaleModeName(ScaleMode mode)
        {
            switch (mode)
            {
                case ScaleMode.doLabelScaleCell:
                case ScaleMode.doLabelScaleCell1000:
                case ScaleMode.doLabelScaleOutput:
                    return "DISPLAY";
                case ScaleMode.doLabelScaleImage:
                    return "PIXEL";
                default:
                    throw new DicomException(999, string.Format("Bad Scale Mode: {0}", mode));
            }
        }
    }
}
