/*
 * Turns the presentation state for the current frame into a collection of drawable labels, one
 * graphic layer at a time. For each layer, graphic annotation items whose layer name matches and
 * which reference this frame are converted: text objects become text labels and graphic objects
 * become point, polyline, polygon or ellipse labels. After that, repeating curve groups naming the
 * same layer become polylines. The features flags decide whether text and graphic objects are
 * converted; curves are not gated by them. Each label raises RaisePSLabelCreated before it is
 * added to the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage
    {
        /// <summary>
        /// Builds the labels for the graphic annotations and curves of the presentation state applied to the current frame,
        /// one graphic layer at a time.
        /// </summary>
        /// <returns></returns>
        private DicomLabelCollection BuildLabels(PresentationStateFeatures features)
        {
            // Accumulates labels from every layer; stays empty if nothing matches.
            DicomLabelCollection DLC = new DicomLabelCollection();
            // All lookups below read from this dataset, which is the frame's presentation state
            // after features have been applied.
            DicomDataSet gpsDS = ApplyPresentationState(GetPresentationStateFor(Frame), features);
            DataSetReader layers = new DataSetReader(gpsDS);

            // The loop runs while FindTopLayer returns non-null; layers.Name and layers.Color then
            // describe the current layer and drive both matching and pen and brush colours.
            while (layers.FindTopLayer() != null)
            {
                //
                // Check graphic annotations belonging to this layer.
                //
                DicomDataSetCollection gpsGAS = gpsDS.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).ToDataSetCollection();

                // The sequence may be absent, in which case this layer can still yield curves.
                if (gpsGAS != null)
                {
                    foreach (DicomDataSet ds1 in gpsGAS)
                    {
                        // The whole annotation sequence is rescanned for each layer, and only
                        // items naming the current layer are used.
                        if (ds1[Keyword.GraphicLayer].String != layers.Name)
                            continue;

                        if (!IsFrameReferenced(ds1, true))
                            continue;

                        DicomDataSetCollection gFSs = ds1.GetAttributeByKeyword(Keyword.ReferencedImageSequence).ToDataSetCollection();
                        // Collects frame numbers from referenced-image entries for this instance;
                        // if there are none, labels get no frame list entries.
                        List<int> giL = new List<int>();

                        if (gFSs != null && gFSs.Count > 0)
                        {
                            foreach (DicomDataSet ds2 in gFSs)
                            {
                                // Entries for another SOP instance, or with no frame number value,
                                // add nothing; the null test must run before ExistsWithValue is
                                // read.
                                if ((ds2[Keyword.ReferencedSOPInstanceUID].String != InstanceUID)
                                || (ds2[Keyword.ReferencedFrameNumber] == null)
                                || (!ds2[Keyword.ReferencedFrameNumber].ExistsWithValue))
                                    continue;

                                // Every value of a multi-valued frame number is appended.
                                giL.AddRange(ds2[Keyword.ReferencedFrameNumber].ParseInt32Values());
                            }
                        }

                        DicomDataSetCollection gawps1 = ds1.GetAttributeByKeyword(Keyword.TextObjectSequence).ToDataSetCollection();

                        // Text objects are converted only when the TextAnnotations flag is set.
                        if (gawps1 != null && features.HasFlag(PresentationStateFeatures.TextAnnotations))
                        {
                            foreach (DicomDataSet ds3 in gawps1)
                            {
                                DicomLabel labelT = this.CreateImportedLabel();
                                labelT.Visible = true;
                                labelT.ScaleFontSize = false;
                                labelT.RotationMode = RotationMode.NoRotate;
                                labelT.Pen = DicomHelpers.CreatePen(layers.Color, 0);
                                labelT.TextBrush = new SolidBrush(layers.Color);
                                labelT.Font = DicomGlobal.PresentationStateFont;
                                labelT.FrameList.AddRange(giL);

                                string anns;

                                anns = ds3.GetAttributeByKeyword(Keyword.BoundingBoxAnnotationUnits).String;
                                // Only the exact value PIXEL gives image scaling; any other value,
                                // including an empty one, gives cell scaling.
                                if (anns == "PIXEL")
                                {
                                    labelT.ScaleMode = ScaleMode.doLabelScaleImage;
                                }
                                else
                                {
                                    labelT.ScaleMode = ScaleMode.doLabelScaleCell;
                                }

                                labelT.Text = ds3.GetAttributeByKeyword(Keyword.UnformattedTextValue).String;
                                string hj = ds3.GetAttributeByKeyword(Keyword.BoundingBoxTextHorizontalJustification).String;

                                // An unrecognised or missing justification leaves the alignment as
                                // it was.
                                if (hj == "RIGHT")
                                {
                                    labelT.StringFormat.Alignment = StringAlignment.Far;
                                }
                                else if (hj == "CENTER")
                                {
                                    labelT.StringFormat.Alignment = StringAlignment.Center;
                                }
                                else if (hj == "LEFT")
                                {
                                    labelT.StringFormat.Alignment = StringAlignment.Near;
                                }

                                // This default holds only for text without an anchor point;
                                // anchored text turns the box off below.
                                labelT.ShowTextBox = DicomGlobal.ShowTextBoxForPresentationStates;

                                // The returned size is the multiplier for cell-relative bounding
                                // box coordinates in the bounding box branch.
                                SizeF sizeC = labelT.LoadSettings(ds3);
                                DicomAttribute DA = ds3.GetAttributeByKeyword(Keyword.AnchorPoint);
                                DicomAttribute DA2 = ds3.GetAttributeByKeyword(Keyword.AnchorPointVisibility);     // 'Y' => Visible

                                if (DA.ExistsWithValue)
                                {
                                    anns = ds3.GetAttributeByKeyword(Keyword.AnchorPointAnnotationUnits).String;
                                    if (anns == "PIXEL")
                                    {
                                        labelT.AnchorScaleMode = ScaleMode.doLabelScaleImage;
                                    }
                                    else
                                    {
                                        labelT.AnchorScaleMode = ScaleMode.doLabelScaleCell;
                                    }

                                    // The anchor is set only when the value is a float array with
                                    // at least two entries; otherwise Anchor keeps its earlier
                                    // value.
                                    float[] fA = DA.Value as float[];
                                    if (fA != null && fA.Length >= 2)
                                    {
                                        labelT.Anchor = new PointF(fA[0], fA[1]);
                                    }
                                    // The anchor is shown only for the exact value Y.
                                    labelT.ShowAnchor = (DA2.String == "Y");
                                    labelT.ShowTextBox = false;
                                }

                                DicomAttribute DA3 = ds3.GetAttributeByKeyword(Keyword.BoundingBoxTopLeftHandCorner);
                                DicomAttribute DA4 = ds3.GetAttributeByKeyword(Keyword.BoundingBoxBottomRightHandCorner);

                                if (DA3.ExistsWithValue && DA4.ExistsWithValue)
                                {
                                    SizeF sizeD;

                                    // PIXEL boxes are used as given; others are scaled by sizeC,
                                    // e.g. sizeC 512x512 with corners (0.1,0.2) and (0.5,0.3)
                                    // gives Left 51.2, Top 102.4, Width 204.8, Height 51.2.
                                    if (labelT.ScaleMode == ScaleMode.doLabelScaleImage)
                                    {
                                        sizeD = new SizeF(1f, 1f);
                                    }
                                    else
                                    {
                                        sizeD = sizeC;
                                    }

                                    labelT.Left = DA3.GetFloatAt(0) * sizeD.Width;
                                    labelT.Top = DA3.GetFloatAt(1) * sizeD.Height;
                                    labelT.Width = (DA4.GetFloatAt(0) - DA3.GetFloatAt(0)) * sizeD.Width;
                                    labelT.Height = (DA4.GetFloatAt(1) - DA3.GetFloatAt(1)) * sizeD.Height;
                                    // A negative width or height means the corners were given
                                    // reversed; horizontal is true when exactly one of them is
                                    // negative.
                                    bool right = labelT.Width < 0;
                                    bool bottom = labelT.Height < 0;
                                    bool horizontal = (bottom != right);

                                    // The angle is derived from corner order only when this
                                    // attribute has no value.
                                    if (!ds3.GetAttributeByKeyword(DicomKeywordTable.KeywordTag6E157A23).ExistsWithValue)
                                    {
                                        // Could have been anchored on either side.
                                        labelT.Angle = (horizontal ? 90 : 0) + (bottom ? 180 : 0);

                                        // Examples of the angle above: width negative only gives
                                        // 90, height negative only gives 270, both negative gives
                                        // 180. Image-scaled labels then subtract the scroll matrix
                                        // rotation so the check below uses the on-screen angle.
                                        float angle = DicomHelpers.NormalizeDegrees(labelT.Angle - (labelT.ScaleMode == ScaleMode.doLabelScaleImage ? DicomHelpers.GetRotationAngle(this.CreateScrollMatrix(false), 1f) : 0f));
                                        RectangleF RF = labelT.Area;

                                        // When the effective angle is 90 or 270 (both leave 90
                                        // after % 180), the area is passed through CenterRectangle
                                        // before normalising.
                                        if (Math.Round(angle % 180f) == 90d)
                                        {
                                            RF = DicomHelpers.CenterRectangle(RF);
                                        }

                                        RF = DicomHelpers.Normalize(RF);
                                        labelT.Area = RF;
                                    }
                                }
                                else
                                {
                                    // Without a bounding box the text is placed around the anchor,
                                    // sized from the image Size for pixel anchors or from a unit
                                    // size otherwise.
                                    SizeF sizeP;

                                    if (labelT.AnchorScaleMode == ScaleMode.doLabelScaleImage)
                                    {
                                        sizeP = DicomHelpers.ToSizeF(Size);
                                    }
                                    else
                                    {
                                        sizeP = new SizeF(1f, 1f);
                                    }

                                    // The offset applies only when the anchor is drawn. Example:
                                    // image 500x400, shown pixel anchor (100,100) gives Left 0,
                                    // Top 20, Width 250, Height 40.
                                    SizeF off = labelT.ShowAnchor ? sizeP : SizeF.Empty;

                                    labelT.Left = labelT.Anchor.X - off.Width / 5f;
                                    labelT.Top = labelT.Anchor.Y - off.Height / 5f;
                                    labelT.Width = sizeP.Width / 2f;
                                    labelT.Height = sizeP.Height / 10f;

                                    // With the setting at its default of 1, the box is pulled left
                                    // and up so its right and bottom edges do not pass sizeP, e.g.
                                    // Left 300 with width 250 on a 500-wide image moves to 250.
                                    if (DicomGlobal.GetRegWord("AutoAdjustPSAnchorPointAnnotation", 1) > 0)
                                    {
                                        labelT.Left = labelT.Left - Math.Max(0f, labelT.Area.Right - sizeP.Width);
                                        labelT.Top = labelT.Top - Math.Max(0f, labelT.Area.Bottom - sizeP.Height);
                                    }

                                    // The placed text then uses the anchor's units for its own
                                    // scaling.
                                    labelT.ScaleMode = labelT.AnchorScaleMode;
                                }

                                labelT.RaisePSLabelCreated(this, gpsDS, ds3);
                                DLC.Add(labelT);
                            }
                        }

                        DicomDataSetCollection gawps2 = ds1.GetAttributeByKeyword(Keyword.GraphicObjectSequence).ToDataSetCollection();

                        // This continue moves to the next annotation item, so text labels already
                        // added for it are kept.
                        if (gawps2 == null || !features.HasFlag(PresentationStateFeatures.GraphicAnnotations))
                            continue;

                        foreach (DicomDataSet gFDS in gawps2)
                        {
                            DicomLabel gFS = this.CreateImportedLabel();
                            gFS.Visible = true;
                            // The pen width comes from CustomLabelPenWidth when non-zero,
                            // otherwise 1.
                            gFS.Pen = DicomHelpers.CreatePen(layers.Color,
                                DicomGlobal.GetRegWord("CustomLabelPenWidth", 0) != 0 ? DicomGlobal.GetRegWord("CustomLabelPenWidth", 0) : 1);

                            // Frame numbers are added only when some were found.
                            if (giL.Count > 0)
                            {
                                gFS.FrameList.AddRange(giL);
                            }

                            string ft = gFDS.GetAttributeByKeyword(Keyword.GraphicType).String;

                            if (gFDS[Keyword.GraphicAnnotationUnits].String == "PIXEL")
                            {
                                gFS.ScaleMode = ScaleMode.doLabelScaleImage;
                            }
                            else
                            {
                                gFS.ScaleMode = ScaleMode.doLabelScaleCell;
                            }

                            // Only the exact value Y fills the shape with the layer colour.
                            if (gFDS[Keyword.GraphicFilled].String == "Y")
                            {
                                gFS.Brush = new SolidBrush(layers.Color);
                            }

                            SizeF gRC = gFS.LoadSettings(gFDS);
                            DicomAttribute gDA0 = gFDS.GetAttributeByKeyword(Keyword.GraphicData);

                            // Each point is two 4-byte floats, so 32 bytes of graphic data give 4
                            // points.
                            int gnp = (int)(gDA0.DataLength / 8);

                            // Points are reset here because the loop adds to them with AddPoint.
                            gFS.Points = new PointF[0];

                            for (int gpi = 0; gpi < gnp; gpi++)
                            {
                                // Non-PIXEL coordinates are scaled by the size returned from
                                // LoadSettings; PIXEL coordinates are used as given.
                                if (gFS.ScaleMode != ScaleMode.doLabelScaleImage)
                                {
                                    gFS.AddPoint(new PointF(
                                        gDA0.GetFloatAt(gpi * 2) * gRC.Width,
                                        gDA0.GetFloatAt(gpi * 2 + 1) * gRC.Height));
                                }
                                else
                                {
                                    gFS.AddPoint(new PointF(
                                        gDA0.GetFloatAt(gpi * 2),
                                        gDA0.GetFloatAt(gpi * 2 + 1)));
                                }
                            }

                            if (ft == "POINT")
                            {
                                gFS.LabelType = LabelType.Bitmap;
                            }
                            else if ((ft == "POLYLINE" || ft == "INTERPOLATED") && gFS.LabelType != LabelType.Arrow)
                            {
                                // A label already of Arrow type keeps that type. Otherwise, when
                                // the first point equals the last, the shape is treated as closed
                                // and becomes a Polygon; if not, it stays a PolyLine.
                                bool fg = gnp > 0 && gFS.Points.Length >= 2 && gFS.Points[0] == gFS.Points[gnp - 1];

                                gFS.LabelType = fg ? LabelType.Polygon : LabelType.PolyLine;

                                if (ft == "INTERPOLATED")
                                {
                                    gFS.isInterpolated = true;
                                }
                            }
                            else if (ft == "CIRCLE" && gFS.Points.Length >= 2)
                            {
                                // Point 0 is the centre and point 1 lies on the circle; e.g.
                                // centre (10,10) and point (13,14) give radius 5 and a 10x10 box
                                // at Left 5, Top 5.
                                gFS.LabelType = LabelType.Ellipse;
                                PointF gPP = gFS.Points[0];
                                PointF gPF1 = gFS.Points[1];
                                float DF1 = (float)Math.Sqrt((gPP.X - gPF1.X) * (gPP.X - gPF1.X) + (gPP.Y - gPF1.Y) * (gPP.Y - gPF1.Y));
                                gFS.Top = gPP.Y - DF1;
                                gFS.Left = gPP.X - DF1;
                                gFS.Height = DF1 * 2f;
                                gFS.Width = DF1 * 2f;
                            }
                            else if (ft == "ELLIPSE" && gFS.Points.Length >= 4)
                            {
                                // Points 0 and 1 are the ends of one axis and points 2 and 3 the
                                // ends of the other; the centre is the midpoint of the first axis.
                                PointF gPP = new PointF((gFS.Points[0].X + gFS.Points[1].X) / 2f, (gFS.Points[0].Y + gFS.Points[1].Y) / 2f);
                                gFS.Width = DicomHelpers.Distance(gFS.Points[0], gFS.Points[1]);
                                gFS.Height = DicomHelpers.Distance(gFS.Points[2], gFS.Points[3]);
                                gFS.Angle = -DicomHelpers.RadiansToDegrees(Math.Atan2(gFS.Points[1].Y - gFS.Points[0].Y, gFS.Points[1].X - gFS.Points[0].X));

                                // A first axis running straight up or down is stored as angle 0
                                // with width and height swapped; e.g. from (0,10) to (0,0), atan2
                                // gives -90 degrees, so the angle is 90 and the swap happens.
                                if (gFS.Angle == 90f || gFS.Angle == -270f)
                                {
                                    gFS.Angle = 0f;
                                    float DF2 = gFS.Width;
                                    gFS.Width = gFS.Height;
                                    gFS.Height = DF2;
                                }

                                gFS.LabelType = LabelType.Ellipse;
                                // Left and Top are computed from the centre after any swap, so
                                // they match the final width and height.
                                gFS.Left = gPP.X - gFS.Width / 2f;
                                gFS.Top = gPP.Y - gFS.Height / 2f;
                            }

                            // Handlers are notified with the item dataset before the label is
                            // added.
                            gFS.RaisePSLabelCreated(this, gpsDS, gFDS);
                            DLC.Add(gFS);
                        }
                    }
                }

                //
                // Check curves belonging to this layer.
                //
                for (int gai = 0x5000; gai < 0x5020; gai += 2)
                {
                    // Sixteen even groups from 0x5000 to 0x501E are checked; element 0x1001 of
                    // each group holds the text compared against the layer name.
                    DicomAttribute gpDA1 = gpsDS[gai, 0x1001];
                    if (!gpDA1.ExistsWithValue)
                        continue;

                    if (gpDA1.String != layers.Name)
                        continue;

                    // Curves use a plain new DicomLabel rather than CreateImportedLabel, and
                    // always use image scaling with a 1-pixel pen.
                    DicomLabel labelD = new DicomLabel();

                    labelD.Visible = true;
                    labelD.Pen = DicomHelpers.CreatePen(layers.Color, 1);
                    labelD.ScaleMode = ScaleMode.doLabelScaleImage;

                    DicomAttribute gpDA2 = gpsDS[gai, 0x3000];
                    // Each point is two 16-bit values, 4 bytes in all, so 40 bytes of data give 10
                    // points.
                    uint gnp = gpDA2.DataLength / 4u;

                    for (int gpi = 0; gpi < gnp; gpi++)
                    {
                        labelD.AddPoint(new PointF(gpDA2.ReadUInt16At(gpi * 2), gpDA2.ReadUInt16At(gpi * 2 + 1)));
                    }

                    labelD.LabelType = LabelType.PolyLine;
                    // No item dataset exists for a curve, so the presentation state dataset is
                    // passed in both places.
                    labelD.RaisePSLabelCreated(this, gpsDS, gpsDS);
                    DLC.Add(labelD);
                }
            }

            // The collection may be empty when no layer matches anything.
            return DLC;
        }
    }
}
