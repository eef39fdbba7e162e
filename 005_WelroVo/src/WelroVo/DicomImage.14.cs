/*
 * Builds the drawable labels for the current frame from the image's grayscale presentation state:
 * text annotations, graphic objects and curve polylines. A snapshot of the presentation state
 * module is walked one graphic layer at a time, and each pass collects only the items tagged with
 * that layer's name and draws them in that layer's colour. The features flags decide whether text
 * annotations and graphic objects are included; curve polylines are not filtered by them. Each
 * label is tied back to this image and to the item it was read from before it is added to the
 * returned collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Keyword = WelroVo.Enums.Keyword;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        #region Internal Implementation

        /// <summary>
        /// Returns a new collection on every call, and it is empty when there are no layers or no
        /// items match. The annotate argument does not affect the result here.
        /// </summary>
        DicomLabelCollection BuildPresentationLabels(bool annotate, Enums.PresentationStateFeatures features)
        {
            DicomLabelCollection labels = new DicomLabelCollection();
            // The module is always fetched with every feature enabled. The features argument only
            // filters what gets turned into labels further down.
            DicomDataSet GrayscalePresentationStateModule = GetGrayscalePresentationStateModule(GetCurrentFrame(Frame), Enums.PresentationStateFeatures.All);
            ImageSnapshot polymorphinc_overlay = new ImageSnapshot(GrayscalePresentationStateModule);

            // Each pass moves the snapshot to its next layer, so MyName and MyColor below refer to
            // the current layer. Labels therefore come out grouped in layer order.
            while (polymorphinc_overlay.NextLayer() != null)
            {
                #region GRAPHIC ANNOTATION SEQUENCE
                // The sequence is resolved again on each layer pass and then filtered by layer
                // name, so an item becomes a label only in the pass for its own layer.
                DicomDataSetCollection GraphicAnnotationSequence = GrayscalePresentationStateModule.GetAttribute(Keyword.GraphicAnnotationSequence).ResolveSequence();
                if (GraphicAnnotationSequence != null)
                {
                    foreach (DicomDataSet group in GraphicAnnotationSequence)
                    {
                        if (group[Keyword.GraphicLayer].String != polymorphinc_overlay.MyName) continue;
                        // Groups that do not apply to the current frame are skipped before any
                        // label is built.
                        if (!MatchesFrame(group, true)) continue;

                        DicomDataSetCollection ReferencedImageSequence = group.GetAttribute(Keyword.ReferencedImageSequence).ResolveSequence();

                        // Gathers frame numbers only from referenced images whose SOP instance UID
                        // matches this image. If nothing matches, the list stays empty and each
                        // label gets an empty frame list.
                        List<int> FrameList = new List<int>();
                        if (ReferencedImageSequence != null && ReferencedImageSequence.Count > 0)
                        {
                            foreach (DicomDataSet image in ReferencedImageSequence)
                            {
                                if (image[Keyword.ReferencedFrameNumber] == null) continue;
                                if (image[Keyword.ReferencedSOPInstanceUID].String != InstanceUID) continue;
                                if (!image[Keyword.ReferencedFrameNumber].ExistsWithValue) continue;
                                FrameList.AddRange(image[Keyword.ReferencedFrameNumber].ToIntArray());
                            }
                        }

                        #region TEXT ANNOTATIONS
                        DicomDataSetCollection TextObjectSequence = group.GetAttribute(Keyword.TextObjectSequence).ResolveSequence();
                        // Bitwise test on the feature flags. Text objects are skipped entirely
                        // unless TextAnnotations is set.
                        if (TextObjectSequence != null && (features & Enums.PresentationStateFeatures.TextAnnotations) > 0)
                        {
                            foreach (DicomDataSet annotation in TextObjectSequence)
                            {
                                DicomLabel label = CreateLabel(true);
                                label.Visible = true;
                                label.ScaleFontSize = false;
                                label.RotationMode = Enums.RotationMode.NoRotate;
                                // Text labels get a pen of width 0, while graphic objects below
                                // get width 1.
                                label.Pen = BufferAllocator.CreatePen(polymorphinc_overlay.MyColor, 0);
                                label.TextBrush = new SolidBrush(polymorphinc_overlay.MyColor);
                                label.Font = DicomGlobal.PresentationStateFont;
                                if (FrameList != null) label.FrameList.AddRange(FrameList);

                                // Only the literal PIXEL selects image scaling. Any other unit, or
                                // a missing one, falls back to cell scaling.
                                if (annotation.GetAttribute(Keyword.BoundingBoxAnnotationUnits).String == "PIXEL")
                                {
                                    label.ScaleMode = Enums.ScaleMode.doLabelScaleImage;
                                }
                                else label.ScaleMode = Enums.ScaleMode.doLabelScaleCell;

                                label.Text = annotation.GetAttribute(Keyword.UnformattedTextValue).String;
                                string HorzJust = annotation.GetAttribute(Keyword.BoundingBoxTextHorizontalJustification).String;
                                // An unrecognised or missing justification leaves the label's
                                // default alignment unchanged.
                                if (HorzJust == "LEFT") label.StringFormat.Alignment = StringAlignment.Near;
                                else if (HorzJust == "CENTER") label.StringFormat.Alignment = StringAlignment.Center;
                                else if (HorzJust == "RIGHT") label.StringFormat.Alignment = StringAlignment.Far;

                                label.ShowTextBox = DicomGlobal.ShowTextBoxForPresentationStates;

                                // The size returned here is used to scale bounding box corners
                                // that are in cell units.
                                SizeF BoundingBoxSize = label.ReadSettings(annotation);

                                DicomAttribute AnchorPoint = annotation.GetAttribute(Keyword.AnchorPoint);
                                DicomAttribute AnchorPointVisibility = annotation.GetAttribute(Keyword.AnchorPointVisibility);
                                if (AnchorPoint.ExistsWithValue)
                                {
                                    if (annotation.GetAttribute(Keyword.AnchorPointAnnotationUnits).String == "PIXEL")
                                    {
                                        label.AnchorScaleMode = Enums.ScaleMode.doLabelScaleImage;
                                    }
                                    else label.AnchorScaleMode = Enums.ScaleMode.doLabelScaleCell;

                                    // The anchor value is read as a float pair, with X at index 0
                                    // and Y at index 1.
                                    float[] AnchorPointXY = AnchorPoint.Value as float[];
                                    label.Anchor = new PointF(AnchorPointXY[0], AnchorPointXY[1]);
                                    label.ShowAnchor = (AnchorPointVisibility.String == "Y");
                                    // An anchored label never shows its text box, which overrides
                                    // the global setting applied above.
                                    label.ShowTextBox = false;
                                }

                                DicomAttribute CornerTop = annotation.GetAttribute(Keyword.BoundingBoxTopLeftHandCorner);
                                DicomAttribute CornerBottom = annotation.GetAttribute(Keyword.BoundingBoxBottomRightHandCorner);
                                // A bounding box needs both corners. Otherwise the label is sized
                                // from the anchor in the else branch.
                                if (CornerTop.ExistsWithValue && CornerBottom.ExistsWithValue)
                                {
                                    SizeF BoundingBoxScale;
                                    if (label.ScaleMode != Enums.ScaleMode.doLabelScaleImage)
                                    {
                                        // In cell units the corners are fractions, so they are
                                        // multiplied by the size from ReadSettings. For example,
                                        // corners (0.1,0.2) and (0.5,0.3) with size 500x400 give
                                        // Left 50, Top 80, Width 200 and Height 40.
                                        BoundingBoxScale = BoundingBoxSize;
                                    }
                                    else
                                    {
                                        BoundingBoxScale = new SizeF(1, 1);
                                    }
                                    label.Left = CornerTop.GetFloat(0) * BoundingBoxScale.Width;
                                    label.Top = CornerTop.GetFloat(1) * BoundingBoxScale.Height;
                                    label.Width = (CornerBottom.GetFloat(0) - CornerTop.GetFloat(0)) * BoundingBoxScale.Width;
                                    label.Height = (CornerBottom.GetFloat(1) - CornerTop.GetFloat(1)) * BoundingBoxScale.Height;

                                    // A bottom-right corner lying left of or above the top-left
                                    // corner gives a negative width or height, and the angle below
                                    // is derived from that.
                                    bool Horz = label.Width < 0;
                                    bool Vert = label.Height < 0;

                                    bool FlipHV = Vert ^ Horz;

                                    if (!annotation.GetAttributeByTag(0x6E15, 0x7A23).ExistsWithValue)
                                    {
                                        // Resulting angles: neither negative gives 0, width only
                                        // gives 90, height only gives 90+180=270, and both give
                                        // 180.
                                        label.Angle = (FlipHV ? 90 : 0) + (Vert ? 180 : 0);

                                        // For image-scaled labels, the rotation of the scroll
                                        // matrix is subtracted so the remaining angle is relative
                                        // to the display.
                                        float LabelAngle = BufferAllocator.NormaliseAngle(label.Angle - (label.ScaleMode == Enums.ScaleMode.doLabelScaleImage ? BufferAllocator.GetAngle(CreateScrollMatrix(false), 1f) : 0f));
                                        RectangleF LabelArea = label.Area;

                                        // When the remaining angle is about 90 or 270 degrees, the
                                        // area is passed through FlipRectangle before it is
                                        // normalised.
                                        if (Math.Round(LabelAngle % 180) == 90)
                                        {
                                            LabelArea = BufferAllocator.FlipRectangle(LabelArea);
                                        }

                                        LabelArea = BufferAllocator.NormaliseRectangle(LabelArea);
                                        label.Area = LabelArea;
                                    }
                                }
                                else
                                {
                                    SizeF AnchorScale;
                                    if (label.AnchorScaleMode == Enums.ScaleMode.doLabelScaleImage)
                                    {
                                        // An image-scaled anchor is sized against the full image
                                        // size; a cell-scaled one against a unit size.
                                        AnchorScale = BufferAllocator.ToSizeF(Size);
                                    }
                                    else
                                    {
                                        AnchorScale = new SizeF(1, 1);
                                    }
                                    // The offset is applied only when the anchor is visible, so a
                                    // hidden anchor puts the label's top-left exactly on the
                                    // anchor.
                                    SizeF AnchorOffset = label.ShowAnchor ? AnchorScale : SizeF.Empty;

                                    // The label starts a fifth of the scale up and left of the
                                    // anchor, half the scale wide and a tenth high. For example,
                                    // with a 512x512 image and a visible anchor at (500,100), Left
                                    // is 397.6, Top is -2.4, Width 256 and Height 51.2.
                                    label.Left = label.Anchor.X - AnchorOffset.Width / 5f;
                                    label.Top = label.Anchor.Y - AnchorOffset.Height / 5f;
                                    label.Width = AnchorScale.Width / 2;
                                    label.Height = AnchorScale.Height / 10;
                                    // The label is pulled back so it does not pass the right or
                                    // bottom edge. In the example, Right is 653.6, so Left moves
                                    // back by 141.6 to 256, and Top is unchanged because Bottom is
                                    // 48.8.
                                    label.Left -= Math.Max(0, label.Area.Right - AnchorScale.Width);
                                    label.Top -= Math.Max(0, label.Area.Bottom - AnchorScale.Height);
                                    // The label ends up in the anchor's units, since its position
                                    // was computed in them.
                                    label.ScaleMode = label.AnchorScaleMode;
                                }

                                // Links the label to this image, the presentation state module and
                                // the text object it was read from.
                                label.AttachPresentationState(this, GrayscalePresentationStateModule, annotation);
                                labels.Add(label);
                            }
                        }
                        #endregion


                        #region GRAPHIC OBJECTS
                        DicomDataSetCollection GraphicObjectSequence = group.GetAttribute(Keyword.GraphicObjectSequence).ResolveSequence();
                        // Graphic objects are skipped unless the GraphicAnnotations flag is set.
                        if (GraphicObjectSequence != null && (features & Enums.PresentationStateFeatures.GraphicAnnotations) > 0)
                        {
                            foreach (DicomDataSet annotation in GraphicObjectSequence)
                            {
                                DicomLabel label = CreateLabel(false);
                                label.Visible = true;
                                label.Pen = BufferAllocator.CreatePen(polymorphinc_overlay.MyColor, 1);
                                if (FrameList != null) label.FrameList.AddRange(FrameList);

                                string GraphicType = annotation.GetAttribute(Keyword.GraphicType).String;

                                if (annotation[Keyword.GraphicAnnotationUnits].String == "PIXEL")
                                {
                                    label.ScaleMode = Enums.ScaleMode.doLabelScaleImage;
                                }
                                else label.ScaleMode = Enums.ScaleMode.doLabelScaleCell;

                                if (annotation[Keyword.GraphicFilled].String == "Y")
                                {
                                    label.Brush = new SolidBrush(polymorphinc_overlay.MyColor);
                                }

                                SizeF scale = label.ReadSettings(annotation);
                                DicomAttribute control_points = annotation.GetAttribute(Keyword.GraphicData);
                                // Each point is an X,Y pair of 4-byte floats, so 8 bytes make one
                                // point. For example, 32 bytes give 4 points.
                                int nPoints = (int)(control_points.ByteLength / 8);
                                label.Points = new PointF[] { }; // clear existing points... //
                                for (int i = 0; i < nPoints; i++)
                                {
                                    // Pixel coordinates are used unchanged. Cell coordinates are
                                    // multiplied by the size returned from ReadSettings.
                                    if (label.ScaleMode == Enums.ScaleMode.doLabelScaleImage) label.AddPoint(new PointF(control_points.GetFloat(i * 2), control_points.GetFloat(i * 2 + 1)));
                                    else label.AddPoint(new PointF(control_points.GetFloat(i * 2) * scale.Width, control_points.GetFloat(i * 2 + 1) * scale.Height));
                                }

                                if (GraphicType == "POINT")
                                {
                                    label.LabelType = Enums.LabelType.Bitmap;
                                }
                                else if ((GraphicType == "POLYLINE" || GraphicType == "INTERPOLATED") && label.Area == RectangleF.Empty)
                                {
                                    // A polyline whose first and last points are equal is treated
                                    // as a closed polygon. For example, (0,0),(5,0),(5,5),(0,0)
                                    // becomes a polygon.
                                    if (nPoints > 0 && label.Points.Length >= 2 && label.Points[0] == label.Points[nPoints - 1])
                                    {
                                        label.LabelType = Enums.LabelType.Polygon;
                                    }
                                    else label.LabelType = Enums.LabelType.PolyLine;

                                    if (GraphicType == "INTERPOLATED")
                                    {
                                        label.isInterpolated = true;
                                    }
                                }
                                else if (GraphicType == "CIRCLE")
                                {
                                    label.LabelType = Enums.LabelType.Ellipse;
                                    // The first point is the centre and the second lies on the
                                    // circle, so the radius is the distance between them. For
                                    // example, (10,10) and (13,14) give r=5, so Left and Top are 5
                                    // and the size is 10x10.
                                    PointF p0 = label.Points[0]; PointF p1 = label.Points[1];
                                    float r = (float)Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
                                    label.Top = p0.Y - r;
                                    label.Left = p0.X - r;
                                    label.Height = r * 2;
                                    label.Width = r * 2;
                                }
                                else if (GraphicType == "ELLIPSE")
                                {
                                    // Points 0 and 1 give the major axis and points 2 and 3 the
                                    // minor axis. For example, (0,0),(10,0),(5,-2),(5,2) give
                                    // centre (5,0), width 10, height 4, angle 0, Left 0 and Top
                                    // -2.
                                    PointF mid_point = new PointF((label.Points[0].X + label.Points[1].X) / 2, (label.Points[0].Y + label.Points[1].Y) / 2);
                                    label.Width = BufferAllocator.Distance(label.Points[0], label.Points[1]);
                                    label.Height = BufferAllocator.Distance(label.Points[2], label.Points[3]);
                                    label.Angle = -BufferAllocator.RadToDeg(Math.Atan2(label.Points[1].Y - label.Points[0].Y, label.Points[1].X - label.Points[0].X));
                                    // A major axis pointing straight up gives an angle of 90. It
                                    // is stored unrotated instead, with width and height swapped.
                                    if (label.Angle == 90)
                                    {
                                        label.Angle = 0;
                                        float temp = label.Width; label.Width = label.Height; label.Height = temp;
                                    }
                                    label.LabelType = Enums.LabelType.Ellipse;
                                    label.Left = mid_point.X - label.Width / 2;
                                    label.Top = mid_point.Y - label.Height / 2;
                                }

                                // Links the graphic label to its source object in the same way as
                                // text labels.
                                label.AttachPresentationState(this, GrayscalePresentationStateModule, annotation);
                                labels.Add(label);
                            }
                        }
                        #endregion
                    }
                }
                #endregion


                #region Curved Lines
                // Visits 16 even-numbered groups, from 0x5000 up to 0x501E, and keeps only those
                // whose layer element names the current layer.
                for (int curveGroup = 0x5000; curveGroup < 0x5020; curveGroup += 2)
                {
                    DicomAttribute CurveLayer = GrayscalePresentationStateModule[curveGroup, 0x1001];
                    if (!CurveLayer.ExistsWithValue) continue;
                    if (CurveLayer.String != polymorphinc_overlay.MyName) continue;

                    DicomLabel polyline_label = new DicomLabel();
                    polyline_label.Visible = true;
                    polyline_label.Pen = BufferAllocator.CreatePen(polymorphinc_overlay.MyColor, 1);
                    // Curve points are always treated as image pixel coordinates.
                    polyline_label.ScaleMode = Enums.ScaleMode.doLabelScaleImage;

                    DicomAttribute GraphicData = this[curveGroup, 0x3000];
                    // For example, 16 bytes give 4 points.
                    uint n_points = GraphicData.ByteLength / 4; // x and y pairs, each a short (2 bytes)... //
                    for (int p = 0; p < n_points; p++)
                    {
                        polyline_label.AddPoint(new PointF(
                            GraphicData.GetUInt16At(p * 2),
                            GraphicData.GetUInt16At((p * 2) + 1)));
                    }

                    polyline_label.LabelType = Enums.LabelType.PolyLine;
                    // No separate source item is passed here, so the module itself is given as the
                    // annotation.
                    polyline_label.AttachPresentationState(this, GrayscalePresentationStateModule, GrayscalePresentationStateModule);
                    labels.Add(polyline_label);
                }
                #endregion
            }

            return labels;
        }

        #endregion
    }
}
