/*
 * Turns the graphic annotations of a presentation-state dataset into DicomLabel objects and
 * appends them to the caller's collection, alongside any labels already in it. BuildLabels fetches
 * a dataset for the current Frame and wraps it in a DataSetReader. Annotations are kept only if
 * their layer matches the reader and they reference the frame. Each kept annotation yields text
 * labels and graphic labels, each half gated by its own flag in features, and each label is tagged
 * with the frame numbers that annotation references for this instance. Last, a fixed range of
 * repeating groups is scanned for point lists in the same layer, and each one becomes a polyline
 * label; the features flags do not gate this step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        void BuildLabels(DicomLabelCollection labels, bool option, WelroVo.Enums.PresentationStateFeatures features)
        {
            // The dataset is always requested with PresentationStateFeatures.All; the features
            // argument only filters which kinds of labels are built below.
            DicomDataSet ds = this.a(this.e(Frame), WelroVo.Enums.PresentationStateFeatures.All);
            DataSetReader reader = new DataSetReader(ds);
            // When reader.d() returns null, nothing is added and labels is returned to the caller
            // unchanged.
            if (reader.d() != null)
            {
                DicomDataSetCollection annotations = ds.LookupAttribute(WelroVo.Enums.Keyword.GraphicAnnotationSequence).y();
                if (annotations != null)
                {
                    foreach (DicomDataSet annotation in annotations)
                    {
                        // Annotations whose GraphicLayer string differs from reader.c belong to
                        // another layer and are skipped.
                        if (annotation[WelroVo.Enums.Keyword.GraphicLayer].String != reader.c)
                        {
                            continue;
                        }
                        if (!HasReferenceToFrame(annotation, true))
                        {
                            continue;
                        }
                        // Collects the frame numbers listed for this image's InstanceUID in the
                        // referenced image items; items for other instances are ignored. If
                        // nothing matches, the list stays empty, and the labels get no frame
                        // entries from it.
                        DicomDataSetCollection references = annotation.LookupAttribute(WelroVo.Enums.Keyword.ReferencedImageSequence).y();
                        List<int> frames = new List<int>();
                        if (references != null && references.Count > 0)
                        {
                            foreach (DicomDataSet reference in references)
                            {
                                if (reference[WelroVo.Enums.Keyword.ReferencedSOPInstanceUID].String == InstanceUID)
                                {
                                    if (reference[WelroVo.Enums.Keyword.ReferencedFrameNumber] != null)
                                    {
                                        if (reference[WelroVo.Enums.Keyword.ReferencedFrameNumber].ExistsWithValue)
                                        {
                                            frames.AddRange(reference[WelroVo.Enums.Keyword.ReferencedFrameNumber].GetIntegers());
                                        }
                                    }
                                }
                            }
                        }

                        DicomDataSetCollection textObjects = annotation.LookupAttribute(WelroVo.Enums.Keyword.TextObjectSequence).y();
                        // Text labels are built only when the PixelLevelAnnotations bit is set in
                        // features.
                        if (textObjects != null && (features & WelroVo.Enums.PresentationStateFeatures.PixelLevelAnnotations) > 0)
                        {
                            foreach (DicomDataSet textObject in textObjects)
                            {
                                DicomLabel lb = a(true);
                                lb.Visible = true;
                                lb.ScaleFontSize = false;
                                lb.Pen = DicomUtilities.CreatePen(reader.a, 0);
                                lb.TextBrush = new System.Drawing.SolidBrush(reader.a);
                                lb.Font = DicomGlobal.PresentationStateFont;
                                if (frames != null)
                                {
                                    lb.FrameList.AddRange(frames);
                                }
                                // Only the exact string "PIXEL" selects image scaling; any other
                                // value, including an absent attribute, falls back to cell
                                // scaling.
                                if (textObject.LookupAttribute(WelroVo.Enums.Keyword.BoundingBoxAnnotationUnits).String == "PIXEL")
                                {
                                    lb.ScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleImage;
                                }
                                else
                                {
                                    lb.ScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleCell;
                                }
                                lb.Text = textObject.LookupAttribute(WelroVo.Enums.Keyword.UnformattedTextValue).String;
                                String dcs = textObject.LookupAttribute(WelroVo.Enums.Keyword.BoundingBoxTextHorizontalJustification).String;
                                // Justification values other than RIGHT, CENTER and LEFT leave the
                                // StringFormat alignment as the label already had it.
                                if (dcs == "RIGHT")
                                {
                                    lb.StringFormat.Alignment = System.Drawing.StringAlignment.Far;
                                }
                                else if (dcs == "CENTER")
                                {
                                    lb.StringFormat.Alignment = System.Drawing.StringAlignment.Center;
                                }
                                else if (dcs == "LEFT")
                                {
                                    lb.StringFormat.Alignment = System.Drawing.StringAlignment.Near;
                                }
                                lb.RotateTextWithImage = false;
                                lb.ShowTextBox = DicomGlobal.ShowTextBoxForPresentationStates;
                                // Everything assigned after this import, such as anchor and
                                // geometry, replaces what the import may have set in those
                                // properties.
                                lb.ImportDataSet(textObject);
                                DicomAttribute anchorPoint = textObject.LookupAttribute(WelroVo.Enums.Keyword.AnchorPoint);
                                DicomAttribute anchorVisibility = textObject.LookupAttribute(WelroVo.Enums.Keyword.AnchorPointVisibility);
                                // The anchor units are chosen separately from the bounding box
                                // units, so a label can place its box in one system and its anchor
                                // in the other.
                                if (anchorPoint.ExistsWithValue)
                                {
                                    if (textObject.LookupAttribute(WelroVo.Enums.Keyword.AnchorPointAnnotationUnits).String == "PIXEL")
                                    {
                                        lb.AnchorScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleImage;
                                    }
                                    else
                                    {
                                        lb.AnchorScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleCell;
                                    }
                                    // The first two values of AnchorPoint are taken as x and y.
                                    Single[] points = anchorPoint.Value as Single[];
                                    lb.Anchor = new System.Drawing.PointF(points[0], points[1]);
                                    lb.ShowAnchor = anchorVisibility.String == "Y";
                                }
                                DicomAttribute topLeft = textObject.LookupAttribute(WelroVo.Enums.Keyword.BoundingBoxTopLeftHandCorner);
                                DicomAttribute bottomRight = textObject.LookupAttribute(WelroVo.Enums.Keyword.BoundingBoxBottomRightHandCorner);
                                // With both corners present, the box is the corner difference,
                                // which can come out negative when a corner pair is stored
                                // reversed.
                                if (topLeft.ExistsWithValue && bottomRight.ExistsWithValue)
                                {
                                    lb.Left = topLeft.GetSingle(0);
                                    lb.Top = topLeft.GetSingle(1);
                                    lb.Width = bottomRight.GetSingle(0) - topLeft.GetSingle(0);
                                    lb.Height = bottomRight.GetSingle(1) - topLeft.GetSingle(1);
                                    bool flippedX = lb.Width < 0f;
                                    bool flippedY = lb.Height < 0f;
                                    bool flippedOnce = flippedY ^ flippedX;
                                    // The signs of width and height choose the rotation: only X
                                    // reversed gives 90, only Y reversed gives 90+180=270, both
                                    // reversed give 180, neither gives 0. For example, top-left
                                    // (10,10) with bottom-right (4,30) gives width -6 and height
                                    // 20, so Angle is 90 and the area is mirrored below.
                                    lb.Angle = (flippedOnce ? 90 : 0) + (flippedY ? 180 : 0);
                                    RectangleF bounds = lb.Area;
                                    // The area is mirrored about its centre only when exactly one
                                    // axis is reversed; the both-reversed case is handled by the
                                    // 180 degree angle alone.
                                    if (flippedOnce)
                                    {
                                        bounds = DicomUtilities.MirrorAboutCenter(bounds);
                                    }
                                    bounds = DicomUtilities.Normalize(bounds);
                                    lb.Area = bounds;
                                }
                                else
                                {
                                    // Without a bounding box, the label is sized from the anchor.
                                    // bc is the image Size in image units or 1x1 in cell units.
                                    // With a 500x400 image and a visible anchor, the box starts
                                    // 100 left and 80 above the anchor and is 250 wide and 40
                                    // high.
                                    SizeF bc;
                                    if (lb.AnchorScaleMode == WelroVo.Enums.ScaleMode.doLabelScaleImage)
                                    {
                                        bc = DicomUtilities.ToSizeF(Size);
                                    }
                                    else
                                    {
                                        bc = new System.Drawing.SizeF(1f, 1f);
                                    }
                                    SizeF offset;
                                    if (lb.ShowAnchor)
                                    {
                                        offset = bc;
                                    }
                                    else
                                    {
                                        // A hidden anchor means no offset, so the box starts
                                        // exactly at the anchor point.
                                        offset = new System.Drawing.SizeF(0f, 0f);
                                    }
                                    lb.Left = lb.Anchor.X - offset.Width / 5f;
                                    lb.Top = lb.Anchor.Y - offset.Height / 5f;
                                    lb.Width = bc.Width / 2f;
                                    lb.Height = bc.Height / 10f;
                                    // The label takes the anchor's scale mode here, so the box
                                    // derived from the anchor is measured in the same units as the
                                    // anchor.
                                    lb.ScaleMode = lb.AnchorScaleMode;
                                }
                                labels.Add(lb);
                            }
                        }

                        DicomDataSetCollection graphicObjects = annotation.LookupAttribute(WelroVo.Enums.Keyword.GraphicObjectSequence).y();
                        // Graphic labels are built only when the GraphicAnnotation bit is set in
                        // features.
                        if (graphicObjects != null && (features & WelroVo.Enums.PresentationStateFeatures.GraphicAnnotation) > 0)
                        {
                            foreach (DicomDataSet fe in graphicObjects)
                            {
                                DicomLabel lb = a(false);
                                lb.Visible = true;
                                lb.Pen = DicomUtilities.CreatePen(reader.a, 1);
                                if (frames != null)
                                {
                                    lb.FrameList.AddRange(frames);
                                }
                                String graphicType = fe.LookupAttribute(WelroVo.Enums.Keyword.GraphicType).String;
                                if (fe[WelroVo.Enums.Keyword.GraphicAnnotationUnits].String == "PIXEL")
                                {
                                    lb.ScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleImage;
                                }
                                else
                                {
                                    lb.ScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleCell;
                                }
                                if (fe[WelroVo.Enums.Keyword.GraphicFilled].String == "Y")
                                {
                                    lb.Brush = new System.Drawing.SolidBrush(reader.a);
                                }
                                // ImportDataSet returns a size that is used below to scale
                                // cell-unit coordinates.
                                SizeF sz = lb.ImportDataSet(fe);
                                DicomAttribute graphicData = fe.LookupAttribute(WelroVo.Enums.Keyword.GraphicData);
                                // Each point is two 4-byte Singles, so eight bytes per point; a
                                // ValueLength of 32 gives 4 points.
                                int p = (int)(graphicData.ValueLength / 8);
                                for (int i = 0; i < p; i++)
                                {
                                    // Pixel-unit coordinates are added as stored. Cell-unit ones
                                    // are multiplied by the size from ImportDataSet, so x = 0.5
                                    // with sz.Width 512 becomes 256.
                                    if (lb.ScaleMode == WelroVo.Enums.ScaleMode.doLabelScaleImage)
                                    {
                                        lb.AddPoint(graphicData.GetSingle(i * 2), graphicData.GetSingle(i * 2 + 1));
                                    }
                                    else
                                    {
                                        lb.AddPoint(graphicData.GetSingle(i * 2) * sz.Width, graphicData.GetSingle(i * 2 + 1) * sz.Height);
                                    }
                                }
                                // Graphic types other than those handled below keep whatever
                                // LabelType the new label had.
                                if (graphicType == "POINT")
                                {
                                    lb.LabelType = WelroVo.Enums.LabelType.Bitmap;
                                }
                                else if (graphicType == "POLYLINE" || graphicType == "INTERPOLATED")
                                {
                                    // A polyline whose last point repeats its first point is
                                    // closed, so it becomes a Polygon; otherwise it stays an open
                                    // PolyLine. INTERPOLATED follows the same rule and is also
                                    // marked as interpolated.
                                    if (p > 0 && lb.Points.Length >= 2 && lb.Points[0] == lb.Points[p - 1])
                                    {
                                        lb.LabelType = WelroVo.Enums.LabelType.Polygon;
                                    }
                                    else
                                    {
                                        lb.LabelType = WelroVo.Enums.LabelType.PolyLine;
                                    }
                                    if (graphicType == "INTERPOLATED")
                                    {
                                        lb.isInterpolated = true;
                                    }
                                }
                                else if (graphicType == "CIRCLE")
                                {
                                    // The first point is the centre and the second lies on the
                                    // circle. With centre (100,100) and edge point (103,104), the
                                    // radius is 5, so the box is at (95,95) with size 10x10.
                                    lb.LabelType = WelroVo.Enums.LabelType.Ellipse;
                                    PointF ptOrig = lb.Points[0];
                                    PointF ptMax = lb.Points[1];
                                    Single ga = (float)Math.Sqrt(((ptOrig.X - ptMax.X) * (ptOrig.X - ptMax.X)) + ((ptOrig.Y - ptMax.Y) * (ptOrig.Y - ptMax.Y)));
                                    lb.Top = ptOrig.Y - ga;
                                    lb.Left = ptOrig.X - ga;
                                    lb.Height = ga * 2f;
                                    lb.Width = ga * 2f;
                                }
                                else if (graphicType == "ELLIPSE")
                                {
                                    // The first two points are taken as the ends of one axis and
                                    // the next two as the ends of the other. The centre is the
                                    // midpoint of the first pair, and the angle follows the
                                    // direction from point 0 to point 1.
                                    PointF ptCenter = new System.Drawing.PointF((lb.Points[0].X + lb.Points[1].X) / 2f, (lb.Points[0].Y + lb.Points[1].Y) / 2f);
                                    lb.Width = DicomUtilities.Distance(lb.Points[0], lb.Points[1]);
                                    lb.Height = DicomUtilities.Distance(lb.Points[2], lb.Points[3]);
                                    lb.Angle = DicomUtilities.RadiansToDegrees(Math.Atan2((lb.Points[1].Y - lb.Points[0].Y), (lb.Points[1].X - lb.Points[0].X)));
                                    // An axis at exactly 90 degrees is stored as an unrotated
                                    // ellipse with width and height swapped. For example, (50,40)
                                    // to (50,60) gives atan2(20,0) = 90, so the 20-long axis
                                    // becomes the height.
                                    if (lb.Angle == 90f)
                                    {
                                        lb.Angle = 0;
                                        Single r1 = lb.Width;
                                        lb.Width = lb.Height;
                                        lb.Height = r1;
                                    }
                                    lb.LabelType = WelroVo.Enums.LabelType.Ellipse;
                                    // Left and Top are set last so that they use the final width
                                    // and height, including after any swap.
                                    lb.Left = ptCenter.X - lb.Width / 2f;
                                    lb.Top = ptCenter.Y - lb.Height / 2f;
                                }
                                labels.Add(lb);
                            }
                        }
                    }
                }

                // Steps through the even groups from 20480 (0x5000) to 20510 (0x501E), 16 groups
                // in all. A group is used when its element 0x1001 in ds is present with a value
                // and equals the reader's layer.
                for (int i = 20480; i < 20512; i += 2)
                {
                    DicomAttribute layer = ds[i, 0x1001];
                    if (layer.ExistsWithValue && layer.String == reader.c)
                    {
                        DicomLabel tp = new DicomLabel();
                        tp.Visible = true;
                        tp.Pen = DicomUtilities.CreatePen(reader.a, 1);
                        tp.ScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleImage;
                        // The point list comes from element 12288 (0x3000) of the same group, read
                        // from this image rather than from ds.
                        DicomAttribute po = this[i, 12288];
                        // Each point is two 2-byte UInt16 values, so four bytes per point; a
                        // ValueLength of 12 gives 3 points.
                        uint al = po.ValueLength / 4;
                        for (int p = 0; p < al; p++)
                        {
                            tp.AddPoint(po.GetUInt16(p * 2), po.GetUInt16(p * 2 + 1));
                        }
                        // These labels are always open polylines in image units, with no frame
                        // list and no check for a closing point.
                        tp.LabelType = WelroVo.Enums.LabelType.PolyLine;
                        labels.Add(tp);
                    }
                }
            }
        }
    }
}
