/*
 * Turns this label into a DICOM presentation-state text or graphic object and appends it to a
 * collection. WriteGraphic starts a layer dataset that references the image's SOP class and
 * instance, plus the label's frames when it has any. It maps the label's Area through the matrix
 * for its scale mode, then through the inverse of the output matrix for the chosen annotation
 * units. It then writes either text with a bounding box and optional anchor, or shape points
 * chosen by label type. GetScaleModeName supplies the PIXEL or DISPLAY unit names, and Bitmap and
 * Arc labels produce nothing and return RectangleF.Empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    ///     Defines a Label, Graphic or Annotation that can be associated with a DICOM Image
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// matrices is indexed by ScaleMode, while outputMatrices is indexed by 1 for PIXEL units
        /// and 2 for DISPLAY units. The return value is the Area after only the first transform
        /// (matrix2), or RectangleF.Empty when nothing is written, in which case collection is left
        /// unchanged.
        /// </summary>
        private RectangleF WriteGraphic(DicomDataSetCollection collection, string layerName, bool export, Matrix[] matrices,
                                        Rectangle bounds, DicomImage image, Size size, DicomLabel parent, Matrix[] outputMatrices)
        {
            // Only the text/special branch and the shape branch set this, and it alone decides
            // whether anything reaches the collection.
            var exported = false;
            // Only the non-circular ellipse and the rectangle set this. They are built
            // axis-aligned from the bounding box, so Angle must be applied afterwards, while
            // lines, polylines and arrows are built from their own points.
            var rotate = false;
            var matrix = new Matrix();
            // Units come from the parent's ScaleMode, not this label's, and an unsupported mode
            // throws here before anything is written.
            var str3 = GetScaleModeName(parent.ScaleMode);
            var dicomDataSet = new DicomDataSet(ValidationTypes.None);
            dicomDataSet.SetString(Keyword.GraphicLayer, layerName);
            dicomDataSet.AddReference(Keyword.ReferencedImageSequence,
                                      DicomUid.b(image.DataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String),
                                      DicomUid.b(image.DataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String));
            // Frame numbers go on the first item of the referenced image sequence that was just
            // added.
            if (FrameList.Count > 0)
            {
                ((DicomDataSetCollection) dicomDataSet[Keyword.ReferencedImageSequence].Value)[0]
                    .Add(Keyword.ReferencedFrameNumber, FrameList.ToArray());
            }
            var matrix2 = matrices[(int) ScaleMode];
            // Rulers and special labels are always written in PIXEL units, whatever the parent's
            // mode.
            if (IsRulerOrSpecial())
            {
                str3 = "PIXEL";
            }
            // mode picks the output matrix (1 for PIXEL, 2 for DISPLAY). sizef is the image size
            // for PIXEL and a unit size for DISPLAY, and it is later handed to WriteAttributes.
            var mode = str3 == "PIXEL" ? 1 : 2;
            SizeF sizef = str3 == "PIXEL" ? (SizeF) image.Size : new SizeF(1f, 1f);
            // Cloned before Invert because Invert changes the matrix in place, which would
            // otherwise alter the shared outputMatrices entry.
            var matrix4 = outputMatrices[mode].Clone();
            matrix4.Invert();
            var flag3 = IsTextLabel();
            // Two stages: Area goes into the space of the label's own scale mode, then back into
            // annotation units through the inverted output matrix. The text flag is passed to both
            // calls.
            var rectangleF = MatrixExtensions.TransformRectangleF(matrix2, Area, flag3);
            var rectangleF2 = MatrixExtensions.TransformRectangleF(matrix4, rectangleF, flag3);
            // These four edges of the transformed box feed every shape below, except polylines and
            // polygons, which use their own points.
            float left = rectangleF2.Left;
            float right = rectangleF2.Right;
            float top = rectangleF2.Top;
            float bottom = rectangleF2.Bottom;
            var graphicDataSet = new DicomDataSet(ValidationTypes.None);
            graphicDataSet.Add(112, IsTextLabel() ? 3 : 5, str3);
            var labelType = LabelType;
            if (labelType == LabelType.Text || labelType == LabelType.Special)
            {
                exported = true;
                // The display text is produced with a fresh identity matrix and a null last
                // argument.
                var unformattedText = GetDisplayText(image, matrix, size, null);
                graphicDataSet.SetString(Keyword.UnformattedTextValue, unformattedText);
                var numArray = DicomUtilities.CreateFloatArray(2L);
                var numArray2 = DicomUtilities.CreateFloatArray(2L);
                DicomUtilities.WritePointAt(numArray, 0, left, top);
                DicomUtilities.WritePointAt(numArray2, 0, right, bottom);
                graphicDataSet.Add(Keyword.BoundingBoxTopLeftHandCorner, numArray);
                graphicDataSet.Add(Keyword.BoundingBoxBottomRightHandCorner, numArray2);
                var text = "";
                // Near, Center and Far map to Align[0], Align[1] and Align[2]. Any other alignment
                // leaves the justification as an empty string.
                var alignment = StringFormat.Alignment;
                if (alignment != StringAlignment.Near)
                {
                    if (alignment != StringAlignment.Center)
                    {
                        if (alignment == StringAlignment.Far)
                        {
                            text = Align[2];
                        }
                    }
                    else
                    {
                        text = Align[1];
                    }
                }
                else
                {
                    text = Align[0];
                }
                graphicDataSet.Add(Keyword.BoundingBoxTextHorizontalJustification, text);
                if (ShowAnchor)
                {
                    // The anchor uses its own AnchorScaleMode. Anchor goes through that mode's
                    // matrix, then through the GDI inverse of the output matrix for its units, and
                    // the unit name is stored next to the point.
                    var text4 = GetScaleModeName(AnchorScaleMode);
                    var matrix3 = matrices[(int) AnchorScaleMode];
                    var mode2 = text4 == "PIXEL" ? 1 : 2;
                    var matrix5 = MatrixExtensions.GetGdiInverse(outputMatrices[mode2]);
                    var point = MatrixExtensions.TransformPoint(matrix3, Anchor);
                    var point2 = MatrixExtensions.TransformPoint(matrix5, point);
                    var numArray3 = DicomUtilities.CreateFloatArray(2L);
                    DicomUtilities.WritePointAt(numArray3, 0, point2.X, point2.Y);
                    graphicDataSet.Add(Keyword.AnchorPointAnnotationUnits, text4);
                    graphicDataSet.Add(Keyword.AnchorPoint, numArray3);
                    graphicDataSet.Add(Keyword.AnchorPointVisibility, "Y");
                }
            }
            else if (labelType != LabelType.Bitmap && labelType != LabelType.Arc)
            {
                exported = true;
                graphicDataSet.Add(Keyword.GraphicDimensions, 2);
                var transparent = false;
                // Only a SolidBrush can mark the graphic unfilled, and only when its colour is
                // Transparent. Any other brush is written as filled "Y".
                if (Brush.GetType() == typeof(SolidBrush))
                {
                    transparent = ((SolidBrush) Brush).Color == Color.Transparent;
                }
                graphicDataSet.Add(Keyword.GraphicFilled, transparent ? "N" : "Y");
                // Default buffer: 2n+2 floats leaves room for n points plus a closing point, with
                // at least 10. For example, 3 points give max(10, 8) = 10. Most cases below
                // replace this buffer.
                var numArray = Points != null
                    ? DicomUtilities.CreateFloatArray(Math.Max(10, Points.Length*2 + 2))
                    : DicomUtilities.CreateFloatArray(4L);
                var count = 0;
                var graphicType = "";
                switch (LabelType)
                {
                    case LabelType.Ellipse:
                        // Equal width and height give a CIRCLE as a centre plus a point on the
                        // left edge. For example, a box 0..10 by 0..10 gives (5,5),(0,5), trimmed
                        // to 4 floats.
                        if (Width == Height)
                        {
                            graphicType = "CIRCLE";
                            DicomUtilities.WritePoint(numArray, ref count, (left + right)/2.0, (top + bottom)/2.0);
                            DicomUtilities.WritePoint(numArray, ref count, left, (top + bottom)/2.0);
                            ResizeFloatArray(ref numArray, 4);
                        }
                        else
                        {
                            graphicType = "ELLIPSE";
                            rotate = true;
                            numArray = DicomUtilities.CreateFloatArray(8L);
                            // The major-axis endpoints are written first, then the minor-axis
                            // endpoints, so a wider box writes the horizontal pair first.
                            if (Width > Height)
                            {
                                DicomUtilities.WritePoint(numArray, ref count, left, (top + bottom)/2.0);
                                DicomUtilities.WritePoint(numArray, ref count, right, (top + bottom)/2.0);
                                DicomUtilities.WritePoint(numArray, ref count, (left + right)/2.0, top);
                                DicomUtilities.WritePoint(numArray, ref count, (left + right)/2.0, bottom);
                            }
                            else
                            {
                                DicomUtilities.WritePoint(numArray, ref count, (left + right)/2.0, top);
                                DicomUtilities.WritePoint(numArray, ref count, (left + right)/2.0, bottom);
                                DicomUtilities.WritePoint(numArray, ref count, left, (top + bottom)/2.0);
                                DicomUtilities.WritePoint(numArray, ref count, right, (top + bottom)/2.0);
                            }
                            ResizeFloatArray(ref numArray, 8);
                        }
                        break;
                    case LabelType.Rectangle:
                        // The rectangle is a closed polyline of 5 points, with the first corner
                        // repeated at the end, filling all 10 floats.
                        graphicType = "POLYLINE";
                        rotate = true;
                        numArray = DicomUtilities.CreateFloatArray(10L);
                        DicomUtilities.WritePoint(numArray, ref count, left, top);
                        DicomUtilities.WritePoint(numArray, ref count, right, top);
                        DicomUtilities.WritePoint(numArray, ref count, right, bottom);
                        DicomUtilities.WritePoint(numArray, ref count, left, bottom);
                        DicomUtilities.WritePoint(numArray, ref count, left, top);
                        break;
                    case LabelType.Line:
                        // A line runs from the box's (left, top) corner to its (right, bottom)
                        // corner.
                        graphicType = "POLYLINE";
                        numArray = DicomUtilities.CreateFloatArray(4L);
                        DicomUtilities.WritePoint(numArray, ref count, left, top);
                        DicomUtilities.WritePoint(numArray, ref count, right, bottom);
                        break;
                    case LabelType.PolyLine:
                    case LabelType.Polygon:
                    {
                        graphicType = isInterpolated ? "INTERPOLATED" : "POLYLINE";
                        // A polyline or polygon with no points returns before anything is added to
                        // the collection.
                        if (Points == null || Points.Length == 0)
                        {
                            return RectangleF.Empty;
                        }
                        var pointCount = Points.Length;
                        PointF[] points;
                        if (matrix2 != matrix4)
                        {
                            // The label's Points array is cloned so the array itself is not handed
                            // to the two calls below.
                            points = Points.Clone() as PointF[];
                            DicomUtilities.a(matrix2, points);
                            DicomUtilities.a(matrix4, points);
                        }
                        else
                        {
                            points = Points;
                        }
                        for (var num2 = 0; num2 < pointCount; num2++)
                        {
                            var point3 = points[num2];
                            DicomUtilities.WritePoint(numArray, ref count, point3.X, point3.Y);
                        }
                        // A polygon is closed by repeating its first point, and the 2n+2 buffer
                        // leaves room for it.
                        if (LabelType == LabelType.Polygon)
                        {
                            DicomUtilities.WritePoint(numArray, ref count, points[0].X, points[0].Y);
                        }
                        // The buffer is trimmed to the floats actually written.
                        ResizeFloatArray(ref numArray, count);
                        break;
                    }
                    case LabelType.Arrow:
                    case LabelType.Ruler:
                    {
                        graphicType = "POLYLINE";
                        // BuildGraphicPoints receives the transformed box, a clone of the output
                        // matrix for the effective scale mode, the PIXEL output matrix, and the
                        // height of a 1x1 size under matrix4. It returns the point count, and each
                        // point is then mapped through matrix4.
                        var matrix6 = MatrixExtensions.CloneMatrix(outputMatrices[(int) GetEffectiveScaleMode()], true);
                        var matrix7 = outputMatrices[1];
                        PointF[] points;
                        long num5 = BuildGraphicPoints(RectangleF.FromLTRB(left, top, right, bottom), out points, image,
                                                       matrix6, matrix7, size, Points,
                                                       MatrixExtensions.TransformAbsoluteSize(matrix4, new Size(1, 1)).Height);
                        // num5 points need num5*2 floats.
                        numArray = DicomUtilities.CreateFloatArray(num5*2L);
                        for (var num6 = 0; num6 < num5; num6++)
                        {
                            var point4 = points[num6];
                            var point5 = MatrixExtensions.TransformPoint(matrix4, point4);
                            DicomUtilities.WritePoint(numArray, ref count, point5.X, point5.Y);
                        }
                        break;
                    }
                }
                // The rotation turns by Angle about the centre of the transformed box, and
                // RotateAt takes degrees. It steps through the x,y pairs two floats at a time up
                // to count.
                if (rotate && Angle != 0f)
                {
                    var rotation = new Matrix();
                    var center = DicomUtilities.GetCenter(RectangleF.FromLTRB(left, top, right, bottom));
                    rotation.RotateAt(Angle, center);
                    for (var i = 0; i < count; i += 2)
                    {
                        var point6 = new PointF(numArray[i], numArray[i + 1]);
                        point6 = MatrixExtensions.TransformPoint(rotation, point6);
                        numArray[i] = point6.X;
                        numArray[i + 1] = point6.Y;
                    }
                }
                // count counts floats, so the point count is half of it; a rectangle's 10 floats
                // give 5 points.
                graphicDataSet.Add(Keyword.NumberOfGraphicPoints, count/2);
                graphicDataSet.Add(Keyword.GraphicData, numArray);
                graphicDataSet.SetString(Keyword.GraphicType, graphicType);
            }
            if (!exported)
            {
                return RectangleF.Empty;
            }
            // WriteAttributes runs only on export, using the cell bounds size for doLabelScaleCell
            // and sizef otherwise. OnExport is called either way with the export flag.
            if (export)
            {
                WriteAttributes(graphicDataSet, ScaleMode == ScaleMode.doLabelScaleCell ? (SizeF) bounds.Size : sizef, image);
            }
            OnExport(graphicDataSet, export);
            // Text labels go into TextObjectSequence and all others into GraphicObjectSequence,
            // and the wrapping layer dataset is then appended to the collection.
            var keyword = IsTextLabel() ? Keyword.TextObjectSequence : Keyword.GraphicObjectSequence;
            dicomDataSet.AddSequenceItem(keyword, graphicDataSet);
            ((Collection<DicomDataSet>) collection).Add(dicomDataSet);
            return rectangleF;
        }

        /// <summary>
        /// Converts a scale mode to DICOM annotation units: the cell, cell1000 and output modes
        /// give DISPLAY, the image mode gives PIXEL, and any other value throws "Bad mode".
        /// </summary>
        private string GetScaleModeName(ScaleMode A_0)
        {
            if (A_0 == ScaleMode.doLabelScaleCell || A_0 == ScaleMode.doLabelScaleCell1000 ||
                A_0 == ScaleMode.doLabelScaleOutput)
            {
                return "DISPLAY";
            }
            if (A_0 != ScaleMode.doLabelScaleImage)
            {
                throw new Exception("Bad mode");
            }
            return "PIXEL";
        }
    }
}
