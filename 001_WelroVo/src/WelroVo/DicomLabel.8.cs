/*
 * Converts one label into a DICOM presentation-state annotation item and appends it to a sequence
 * the caller supplies. GetScaleUnits turns the label's scale mode into DISPLAY or PIXEL units, and
 * those units pick the viewport matrix whose inverse carries the label's area out of screen space.
 * ExportGraphic then builds either a text object, with bounding box, justification and an optional
 * anchor, or a graphic object with typed point data, which may be rotated about the centre of its
 * bounds. The finished object goes to OnExport and is nested under a layer item that references
 * the image and any frames. Labels with nothing to export leave the sequence untouched and yield
 * an empty rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Any mode other than the four listed cases throws. The output and cell modes all become
        /// DISPLAY, and image mode becomes PIXEL.
        /// </summary>
        String GetScaleUnits(ScaleMode sm)
        {
            switch (sm) {
                case ScaleMode.doLabelScaleOutput:
                case ScaleMode.doLabelScaleCell:
                case ScaleMode.doLabelScaleCell1000:
                    return "DISPLAY";
                case ScaleMode.doLabelScaleImage:
                    return "PIXEL";
                default:
                    throw new Exception("Bad mode");
            }
        }

        /// <summary>
        /// Returns the label area mapped through the label's own text matrix only, before the
        /// inverse viewport, or RectangleF.Empty when nothing was exported. textMatrix and viewPort
        /// are indexed by a ScaleMode cast to Int32, so both arrays must cover every mode used
        /// here.
        /// </summary>
        private RectangleF ExportGraphic(DicomDataSetCollection psSeq, String annoLayer,
            bool isAnnotation, Matrix[] textMatrix, Rectangle viewArea,
            DicomImage image, Size winExt, DicomLabel label, Matrix[] viewPort)
        {
            Boolean fillIt = false;
            Boolean rotatable = false;
            Matrix viewHere = new Matrix();
            String modality = GetScaleUnits(label.ScaleMode);
            DicomDataSet psGraphicSeq = new DicomDataSet(ValidationTypes.None);
            psGraphicSeq.AddString(Keyword.GraphicLayer, annoLayer);
            // The SOP class and instance UIDs are read from the image's data set, so that data set
            // must hold both attributes.
            psGraphicSeq.AddReferencedImage(Keyword.ReferencedImageSequence, DicomUid.FromText(image.DataSet.LookupAttribute(Keyword.SOPClassUID).String),
                DicomUid.FromText(image.DataSet.LookupAttribute(Keyword.SOPInstanceUID).String));
            // Frame numbers go into the first item of the referenced image sequence, which is the
            // one just created.
            if ((FrameList.Count > 0)) {
                ((DicomDataSetCollection)psGraphicSeq[Keyword.ReferencedImageSequence].Value)[0].Add(Keyword.ReferencedFrameNumber, FrameList.ToArray());
            }
            Matrix rMatrix = textMatrix[(Int32)ScaleMode];
            // Labels that need pixel units override the DISPLAY result that came from the label's
            // own mode.
            if (this.RequiresPixelUnits()) {
                modality = "PIXEL";
            }
            // newMode only selects which viewport to invert: cell for DISPLAY, image for PIXEL.
            ScaleMode newMode = ScaleMode.doLabelScaleCell;
            if (modality == "PIXEL") {
                newMode = ScaleMode.doLabelScaleImage;
            }
            // With DISPLAY units the size stays 1. With PIXEL units it is the image size.
            SizeF winSiz = new SizeF(1f, 1f);
            if (modality == "PIXEL") {
                winSiz = (SizeF)image.Size;
            }
            // The matrix is cloned before Invert so the caller's viewport matrix stays unchanged.
            Matrix invViewPort = viewPort[(Int32)newMode].Clone();
            invViewPort.Invert();
            bool annotated = this.IsAnnotated();
            // This takes two steps. Area first goes through the label's matrix into screen space,
            // giving partial, which is also the return value. partial then goes through the
            // inverse viewport into annotation units, and the edges read below come from this
            // second rectangle.
            RectangleF partial = DicomUtilities.TransformRectangle(rMatrix, Area, annotated);
            RectangleF bounds = DicomUtilities.TransformRectangle(invViewPort, partial, annotated);
            Single left = bounds.Left;
            Single right = bounds.Right;
            Single top = bounds.Top;
            Single bottom = bounds.Bottom;
            DicomDataSet psTextSeq = new DicomDataSet(ValidationTypes.None);
            // In group 0070, element 3 is Bounding Box Annotation Units for text objects and
            // element 5 is Graphic Annotation Units for graphic objects. The same IsAnnotated
            // choice later picks the sequence element.
            psTextSeq.Add(0x0070, this.IsAnnotated() ? 3 : 5, modality);
            LabelType labelType = this.LabelType;
            // Text and Special labels become text objects. Bitmap and Arc labels fall through both
            // branches, leave fillIt false and export nothing.
            if (labelType == LabelType.Text || labelType == LabelType.Special) {
                fillIt = true;
                String txt = this.GetDisplayText(image, viewHere, winExt);
                psTextSeq.AddString(Keyword.UnformattedTextValue, txt);
                Single[] tl = DicomUtilities.AllocateFloats(2L);
                Single[] br = DicomUtilities.AllocateFloats(2L);
                DicomUtilities.WritePointAt(tl, 0, left, top);
                DicomUtilities.WritePointAt(br, 0, right, bottom);
                psTextSeq.Add(Keyword.BoundingBoxTopLeftHandCorner, tl);
                psTextSeq.Add(Keyword.BoundingBoxBottomRightHandCorner, br);
                String q = "";
                // Near, Center and Far map to Align entries 0, 1 and 2. Any other value leaves q
                // empty.
                StringAlignment sa = this.StringFormat.Alignment;
                switch (sa) {
                    case StringAlignment.Near:
                        q = Align[0];
                        break;
                    case StringAlignment.Center:
                        q = Align[1];
                        break;
                    case StringAlignment.Far:
                        q = Align[2];
                        break;
                }
                psTextSeq.Add(Keyword.BoundingBoxTextHorizontalJustification, q);
                // The anchor is converted with its own scale mode, independent of the label's.
                // AnchorScaleMode picks both the matrix into screen space and which inverse
                // viewport brings the point into DISPLAY or PIXEL units.
                if ((ShowAnchor)) {
                    String anchorMode = GetScaleUnits(AnchorScaleMode);
                    var anchorMatrix = textMatrix[(int)AnchorScaleMode];
                    ScaleMode anchorScale = ScaleMode.doLabelScaleCell;
                    if (anchorMode == "PIXEL") {
                        anchorScale = ScaleMode.doLabelScaleImage;
                    }
                    Matrix invData = viewPort[(Int32)anchorScale].Clone();
                    invData.Invert();
                    var pt1 = DicomUtilities.TransformPoint(anchorMatrix, Anchor);
                    var pt2 = DicomUtilities.TransformPoint(invData, pt1);
                    Single[] ptArr = DicomUtilities.AllocateFloats(2L);
                    DicomUtilities.WritePointAt(ptArr, 0, pt2.X, pt2.Y);
                    psTextSeq.Add(Keyword.BoundingBoxTopLeftHandCorner, tl);
                    psTextSeq.Add(Keyword.AnchorPointAnnotationUnits, anchorMode);
                    psTextSeq.Add(Keyword.AnchorPoint, ptArr);
                    psTextSeq.Add(Keyword.AnchorPointVisibility, "Y");
                }
            }
            else if (labelType != LabelType.Bitmap && labelType != LabelType.Arc) {
                fillIt = true;
                psTextSeq.Add(Keyword.GraphicDimensions, 2);
                // Only a SolidBrush whose colour is Transparent counts as unfilled; any other
                // brush type is written as filled.
                Boolean unfilled = (Brush.GetType() == typeof(SolidBrush))
                    && (((SolidBrush)Brush).Color == Color.Transparent);

                psTextSeq.Add(Keyword.GraphicFilled, unfilled ? "N" : "Y");
                Single[] data;
                // The default buffer holds two floats per point plus two for a closing point, with
                // a minimum of 10; for example, 3 points give max(10, 8) = 10 floats. Shape cases
                // below may replace it with an exact-size buffer.
                if (Points != null) {
                    data = DicomUtilities.AllocateFloats(Math.Max(10, (Points.Length * 2) + 2));
                } else {
                    data = DicomUtilities.AllocateFloats(4L);
                }
                int size = 0;
                String gt = "";

                switch (labelType) {
                    case LabelType.Ellipse:
                        // Equal sides give a circle, written as the centre followed by one point
                        // on the rim at the left middle. For bounds 0..10 by 0..10 that is (5,5)
                        // and then (0,5).
                        if ((Width == Height)) {
                            gt = "CIRCLE";
                            DicomUtilities.WritePoint(data, ref size, (left + right) / 2.0, (top + bottom) / 2.0);
                            DicomUtilities.WritePoint(data, ref size, (Double)left, (top + bottom) / 2.0);
                            this.ResizeFloatArray(ref data, 4);
                            break;
                        }
                        gt = "ELLIPSE";
                        rotatable = true;
                        data = DicomUtilities.AllocateFloats(8L);
                        // The endpoints of the longer axis come first, then those of the shorter
                        // one, so a 20 by 10 ellipse writes its horizontal axis first.
                        if ((Width > Height)) {
                            DicomUtilities.WritePoint(data, ref size, (Double)left, (top + bottom) / 2.0);
                            DicomUtilities.WritePoint(data, ref size, (Double)right, (top + bottom) / 2.0);
                            DicomUtilities.WritePoint(data, ref size, (left + right) / 2.0, (Double)top);
                            DicomUtilities.WritePoint(data, ref size, (left + right) / 2.0, (Double)bottom);
                        }
                        else {
                            DicomUtilities.WritePoint(data, ref size, (left + right) / 2.0, (Double)top);
                            DicomUtilities.WritePoint(data, ref size, (left + right) / 2.0, (Double)bottom);
                            DicomUtilities.WritePoint(data, ref size, (Double)left, (top + bottom) / 2.0);
                            DicomUtilities.WritePoint(data, ref size, (Double)right, (top + bottom) / 2.0);
                        }
                        this.ResizeFloatArray(ref data, 8);
                        break;
                    case LabelType.Rectangle:
                        gt = "POLYLINE";
                        rotatable = true;
                        // Five points close the outline by repeating the top-left corner.
                        data = DicomUtilities.AllocateFloats(10L);
                        DicomUtilities.WritePoint(data, ref size, (Double)left, (Double)top);
                        DicomUtilities.WritePoint(data, ref size, (Double)right, (Double)top);
                        DicomUtilities.WritePoint(data, ref size, (Double)right, (Double)bottom);
                        DicomUtilities.WritePoint(data, ref size, (Double)left, (Double)bottom);
                        DicomUtilities.WritePoint(data, ref size, (Double)left, (Double)top);
                        break;
                    case LabelType.Line:
                        gt = "POLYLINE";
                        data = DicomUtilities.AllocateFloats(4L);
                        DicomUtilities.WritePoint(data, ref size, (Double)left, (Double)top);
                        DicomUtilities.WritePoint(data, ref size, (Double)right, (Double)bottom);
                        break;
                    case LabelType.PolyLine:
                    case LabelType.Polygon:
                        if (!isInterpolated) {
                            gt = "POLYLINE";
                        }
                        else {
                            gt = "INTERPOLATED";
                        }
                        // A poly label with no points returns here, before anything is added to
                        // psSeq.
                        if (Points == null) {
                            return RectangleF.Empty;
                        }
                        if (Points.Length == 0) {
                            return RectangleF.Empty;
                        }
                        long nPnts = Points.Length;
                        PointF[] pntArr;
                        // The points are cloned before transforming so that Points itself keeps
                        // its screen coordinates.
                        if (rMatrix != invViewPort) {
                            pntArr = Points.Clone() as PointF[];
                            rMatrix.TransformPoints(pntArr);
                            invViewPort.TransformPoints(pntArr);
                        } else {
                            pntArr = Points;
                        }
                        for (int i = 0; i < nPnts; i++) {
                            PointF lp = pntArr[i];
                            DicomUtilities.WritePoint(data, ref size, lp.X, lp.Y);
                        }
                        // A polygon repeats its first point to close the shape. This extra pair is
                        // why the buffer reserves two floats beyond 2n.
                        if (LabelType == LabelType.Polygon) {
                            DicomUtilities.WritePoint(data, ref size, pntArr[0].X, pntArr[0].Y);
                        }
                        // Trims the buffer to the floats actually written, so the length of
                        // GraphicData matches size.
                        this.ResizeFloatArray(ref data, size);
                        break;
                    case LabelType.Arrow:
                    case LabelType.Ruler:
                        gt = "POLYLINE";
                        RectangleF rf = RectangleF.FromLTRB(left, top, right, bottom);

                        // MakePath builds the arrow or ruler outline within the bounds. Its last
                        // argument is the height that a 1 by 1 size has after the inverse
                        // viewport, which is one screen unit expressed in annotation units.
                        long nPathPnts = this.MakePath(rf, out PointF[] ret, image, viewHere, viewHere
                            , true, winExt, MatrixExtensions.TransformAbsoluteSize(invViewPort, (SizeF)new Size(1, 1)).Height);
                        data = DicomUtilities.AllocateFloats(nPathPnts * 2);
                        for (int i = 0; i < nPathPnts; i++) {
                            PointF lp = ret[i];
                            DicomUtilities.WritePoint(data, ref size, lp.X, lp.Y);
                        }
                        break;
                    default:
                        break;
                } // switch

                // Only ellipses and rectangles rotate. Circles, lines, polylines and path shapes
                // keep their points as written.
                if (rotatable) {
                    if (this.Angle != 0) {
                        double cs = Math.Cos(DicomUtilities.DegreesToRadians(Angle));
                        double sn = Math.Sin(DicomUtilities.DegreesToRadians(this.Angle));
                        for (int i = 0; i < size; i = i + 2) {
                            // The centre is in the same units the coordinates are in. The
                            // points turn about that centre by Angle degrees.
                            PointF cntr = DicomUtilities.Center(RectangleF.FromLTRB(left, top, right, bottom));
                            double ownX = data[i];
                            double ownY = data[i + 1];
                            double dX = cntr.X;
                            double dY = cntr.Y;
                            // This is the usual 2D rotation about the centre: with Angle 90 and
                            // centre (0,0), the point (1,0) becomes (0,1).
                            double outX = (ownX - dX) * cs - (ownY - dY) * sn + dX;
                            double outY = (ownX - dX) * sn + (ownY - dY) * cs + dY;
                            data[i] = (Single)outX;
                            data[i + 1] = (Single)outY;
                        }
                    }
                }
                // size counts floats, so halving it gives the number of points.
                psTextSeq.Add(Keyword.NumberOfGraphicPoints, size / 2);
                psTextSeq.Add(Keyword.GraphicData, data);
                psTextSeq.AddString(Keyword.GraphicType, gt);
            }
            // This is reached with fillIt false only for Bitmap and Arc labels.
            if (!fillIt) {
                return RectangleF.Empty;
            }
            if ((isAnnotation)) {
                // Style sequences are sized by the view area for output-scaled labels, and
                // otherwise by winSiz, which is either 1 by 1 or the image size.
                this.AddStyleSequences(psTextSeq, ScaleMode == ScaleMode.doLabelScaleOutput ? (SizeF)viewArea.Size : winSiz, image);
            }
            // OnExport runs before the item is attached, so it can still change psTextSeq.
            OnExport(psTextSeq, isAnnotation);
            // In group 0070, element 8 is Text Object Sequence and element 9 is Graphic Object
            // Sequence, matching the units tag chosen earlier.
            ushort uint16 = (ushort)(this.IsAnnotated() ? 8 : 9);
            psGraphicSeq.AddItem(DicomUtilities.MakeKeyword(0x0070, uint16), psTextSeq);
            // The layer item is appended only once its object is complete, so every early return
            // above leaves psSeq as it was.
            psSeq.Add(psGraphicSeq);
            return partial;
        }
    }
}
