/*
 * Turns the graphic annotations of the presentation state for the current frame into a collection
 * of DicomLabel objects for drawing over the image. BuildLabels goes through the state one graphic
 * layer at a time and gives each label that layer's colour. For each layer it reads the text
 * objects and graphic objects of the matching annotation items, and also the curve groups
 * activated on that layer. Bounding boxes, anchors and point data are converted into label
 * positions in either image-pixel or cell coordinates. RaisePSLabelCreated is called on every
 * label just before it is added, so listeners see each label after its geometry is set.
 */
namespace WelroVo
{
	using System;
	using System.Collections.Generic;
	using System.Resources;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Security.Permissions;
	using System.Windows.Forms;
    
	using WelroVo.Enums;
	using SharpDX;
	using SharpDX.Direct2D1;
	using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    
    //To make the difference clearer
    using Point = System.Drawing.Point;
    using PointF = System.Drawing.PointF;
    using Rectangle = System.Drawing.Rectangle;
    using RectangleF = System.Drawing.RectangleF;
    using Size = System.Drawing.Size;
    using SizeF = System.Drawing.SizeF;
    using Color = System.Drawing.Color;
    using Font = System.Drawing.Font;

	public partial class DicomImage : IDisposable
	{
        /// <summary>
        /// Only presentationStateFeatures affects which objects become labels here: the
        /// TextAnnotation flag gates text objects and the GraphicAnnotation flag gates graphic
        /// objects, while curves are added regardless of the flags.
        /// </summary>
        DicomLabelCollection BuildLabels(bool useNewPresentationState, WelroVo.Enums.PresentationStateFeatures presentationStateFeatures)
        {
            // Returned list
            DicomLabelCollection returnLabels = new DicomLabelCollection();
            // The state is applied with all features, whatever flags the caller passed; the flags
            // only filter which labels are built further down.
            DicomDataSet presentationState = ApplyPresentationState(GetPresentationStateFor(Frame), WelroVo.Enums.PresentationStateFeatures.All);
            DataSetHolder layer = new DataSetHolder(presentationState);

            // Each pass handles one graphic layer, and the loop stops when NextLayer returns null.
            // layer.Name selects which annotation items and curves belong to the pass, and
            // layer.Colour colours them, so annotations on a layer the holder does not yield are
            // never built.
            while (layer.NextLayer() != null)
            {
                // The whole annotation sequence is read again on every layer pass, and items from
                // other layers are skipped by name below.
                DicomDataSetCollection pnSeq = presentationState.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).ToDataSetCollection();	// Graphic Annotation Sequence
                if (pnSeq != null)
                {
                    foreach (DicomDataSet item in pnSeq)
                    {
                        // Graphic Layer
                        if (item[Keyword.GraphicLayer].String != layer.Name)
                            continue;
                        // Items whose frame references do not cover the current frame are skipped.
                        if (!HasFrameReference(item, true))
                            continue;

                        DicomDataSetCollection rvsSeq = item.GetAttributeByKeyword(Keyword.ReferencedImageSequence).ToDataSetCollection();	// Referenced Image Sequence
                        // Frame numbers are collected only from references whose SOP Instance UID
                        // equals this image's InstanceUID and whose Referenced Frame Number has a
                        // value. If no reference qualifies, the list stays empty and the labels
                        // get no frame entries.
                        List<int> referencedFrameList = new List<int>();
                        if (rvsSeq != null && rvsSeq.Count > 0)
                        {
                            foreach (DicomDataSet reference in rvsSeq)
                            {
                                if (reference[Keyword.ReferencedSOPInstanceUID].String == InstanceUID
                                    && reference[Keyword.ReferencedFrameNumber] != null
                                    && reference[Keyword.ReferencedFrameNumber].ExistsWithValue)
                                    referencedFrameList.AddRange((IEnumerable<int>)reference[Keyword.ReferencedFrameNumber].ToIntArray());
                            }
                        }

                        DicomDataSetCollection tosSeq = item.GetAttributeByKeyword(Keyword.TextObjectSequence).ToDataSetCollection();	// Text Object Sequence
                        if (tosSeq != null && (presentationStateFeatures & WelroVo.Enums.PresentationStateFeatures.TextAnnotation) != 0)
                        {
                            foreach (DicomDataSet textObject in tosSeq)
                            {
                                // Text labels get a hairline pen (width 0), a fixed
                                // presentation-state font, no font scaling and no rotation, so
                                // they keep the same size and orientation on screen.
                                DicomLabel label = CreateLabel(true);
                                label.Visible = true;
                                label.ScaleFontSize = false;
                                label.RotationMode = RotationMode.NoRotate;
                                label.Pen = ImageUtilities.GetPen(layer.Colour, 0);
                                label.TextBrush = new SolidBrush(layer.Colour);
                                label.Font = DicomGlobal.PresentationStateFont;
                                if (referencedFrameList != null)
                                    label.FrameList.AddRange(referencedFrameList);

                                // Bounding box units of PIXEL tie the label to image pixels. Any
                                // other value makes it scale with the display cell.
                                label.ScaleMode = textObject.GetAttributeByKeyword(Keyword.BoundingBoxAnnotationUnits).String == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell;

                                label.Text = textObject.GetAttributeByKeyword(Keyword.UnformattedTextValue).String;
                                string horizontalJustification = textObject.GetAttributeByKeyword(Keyword.BoundingBoxTextHorizontalJustification).String;
                                // Any justification other than RIGHT, CENTER or LEFT leaves the
                                // label's default StringFormat alignment unchanged.
                                switch (horizontalJustification)
                                {
                                    case "RIGHT":
                                        label.StringFormat.Alignment = StringAlignment.Far;
                                        break;
                                    case "CENTER":
                                        label.StringFormat.Alignment = StringAlignment.Center;
                                        break;
                                    case "LEFT":
                                        label.StringFormat.Alignment = StringAlignment.Near;
                                        break;
                                }

                                label.ShowTextBox = DicomGlobal.ShowTextBoxForPresentationStates;

                                // The size returned here is used as the multiplier for
                                // bounding-box coordinates that are not in PIXEL units.
                                SizeF pixelSize = label.LoadSettings(textObject);
                                DicomAttribute anchor = textObject.GetAttributeByKeyword(Keyword.AnchorPoint);
                                DicomAttribute visibility = textObject.GetAttributeByKeyword(Keyword.AnchorPointVisibility);
                                // When an anchor point exists, the global text-box setting is
                                // overridden and the box is hidden. Only the first two values of
                                // the anchor array are used, as X and Y.
                                if (anchor.ExistsWithValue)
                                {
                                    if (textObject.GetAttributeByKeyword(Keyword.AnchorPointAnnotationUnits).String == "PIXEL")
                                        label.AnchorScaleMode = ScaleMode.doLabelScaleImage;
                                    else
                                        label.AnchorScaleMode = ScaleMode.doLabelScaleCell;

                                    float[] anchorPoints = anchor.Value as float[];
                                    label.Anchor = new PointF(anchorPoints[0], anchorPoints[1]);
                                    label.ShowAnchor = (visibility.String == "Y");
                                    label.ShowTextBox = false;
                                }

                                DicomAttribute boundingBoxTopLeft = textObject.GetAttributeByKeyword(Keyword.BoundingBoxTopLeftHandCorner);
                                DicomAttribute boundingBoxBottomRight = textObject.GetAttributeByKeyword(Keyword.BoundingBoxBottomRightHandCorner);

                                // Both corners must have values to use the bounding box. Otherwise
                                // the box is placed around the anchor in the else branch.
                                if (boundingBoxTopLeft.ExistsWithValue && boundingBoxBottomRight.ExistsWithValue)
                                {
                                    SizeF scaleFactor;
                                    if (label.ScaleMode == ScaleMode.doLabelScaleImage)
                                        scaleFactor = new SizeF(1, 1);
                                    else
                                        scaleFactor = pixelSize;

                                    // Example in cell units with pixelSize (1000,800): top-left
                                    // (0.1,0.2) and bottom-right (0.5,0.3) give Left 100, Top 160,
                                    // Width 400 and Height 80.
                                    label.Left = boundingBoxTopLeft.GetFloat(0) * scaleFactor.Width;
                                    label.Top = boundingBoxTopLeft.GetFloat(1) * scaleFactor.Height;
                                    label.Width = (boundingBoxBottomRight.GetFloat(0) - boundingBoxTopLeft.GetFloat(0)) * scaleFactor.Width;
                                    label.Height = (boundingBoxBottomRight.GetFloat(1) - boundingBoxTopLeft.GetFloat(1)) * scaleFactor.Height;

                                    // Negative width or height means the corners were given
                                    // swapped on that axis. Exactly one swapped axis is treated as
                                    // a rotation.
                                    bool xAxisFlipped = label.Width < 0;
                                    bool yAxisFlipped = label.Height < 0;
                                    bool rotated = (yAxisFlipped ^ xAxisFlipped);

                                    // The angle is derived only when this private attribute has no
                                    // value.
                                    if (!textObject.GetAttribute(0x6E15, 0x7A23).ExistsWithValue)
                                    {
                                        // The swaps map to angles as follows: none gives 0, X only
                                        // gives 90, Y only gives 270, and both give 180.
                                        label.Angle = (rotated ? 90 : 0) + (yAxisFlipped ? 180 : 0);

                                        // For image-scaled labels, the scroll matrix rotation is
                                        // removed first. If what is left is a quarter turn (90 or
                                        // 270 after the modulo), the area is transposed so that
                                        // width and height match the rotated text.
                                        float normalizedAngle = ImageUtilities.NormalizedAngle(label.Angle - (label.ScaleMode == ScaleMode.doLabelScaleImage ? ImageUtilities.MatrixAngle(CreateScrollMatrix(false), 1f) : 0f));
                                        RectangleF area = label.Area;
                                        if (Math.Round(normalizedAngle % 180) == 90) area = ImageUtilities.Transpose(area);
                                        label.Area = ImageUtilities.Normalize(area);
                                    }
                                }
                                else
                                {
                                    // Without a bounding box, a default box is built around the
                                    // anchor. It is half the reference width and one tenth of its
                                    // height, where the reference is the image size for
                                    // image-scaled anchors and 1×1 otherwise.
                                    SizeF referenceSize;
                                    if (label.AnchorScaleMode == ScaleMode.doLabelScaleImage)
                                        referenceSize = ImageUtilities.SizeFToSize(Size);
                                    else
                                        referenceSize = new SizeF(1, 1);

                                    // The box is offset up and left by a fifth of the reference
                                    // size only when the anchor is shown.
                                    SizeF textBoxSize = label.ShowAnchor ? referenceSize : SizeF.Empty;
                                    label.Left = label.Anchor.X - textBoxSize.Width / 5;
                                    label.Top = label.Anchor.Y - textBoxSize.Height / 5;

                                    label.Width = referenceSize.Width / 2;
                                    label.Height = referenceSize.Height / 10;

                                    // The box is then pushed back inside the reference area.
                                    // Example with a 500×400 image and a shown anchor at
                                    // (450,380): Left 350, Top 300, Width 250, Height 40. The
                                    // right edge of 600 overshoots by 100, so Left becomes 250,
                                    // and the bottom edge of 340 fits, so Top stays.
                                    label.Left -= Math.Max(0f, label.Area.Right - referenceSize.Width);
                                    label.Top -= Math.Max(0f, label.Area.Bottom - referenceSize.Height);

                                    // The box was computed in anchor units, so the label takes the
                                    // anchor's scale mode.
                                    label.ScaleMode = label.AnchorScaleMode;
                                }

                                label.RaisePSLabelCreated(this, presentationState, textObject);
                                returnLabels.Add(label);
                            }
                        }

                        DicomDataSetCollection gosSeq = item.GetAttributeByKeyword(Keyword.GraphicObjectSequence).ToDataSetCollection();	// Graphic Object Sequence
                        if (gosSeq != null && (presentationStateFeatures & WelroVo.Enums.PresentationStateFeatures.GraphicAnnotation) != 0)
                        {
                            foreach (DicomDataSet graphicObject in gosSeq)
                            {
                                DicomLabel label = CreateLabel(false);
                                label.Visible = true;
                                // Graphic labels use a pen of width 1 in the layer colour, and a
                                // fill brush only when Graphic Filled is Y.
                                label.Pen = ImageUtilities.GetPen(layer.Colour, 1);
                                if (referencedFrameList != null)
                                    label.FrameList.AddRange(referencedFrameList);

                                string graphicType = graphicObject.GetAttributeByKeyword(Keyword.GraphicType).String;

                                if (graphicObject[Keyword.GraphicAnnotationUnits].String == "PIXEL")
                                    label.ScaleMode = ScaleMode.doLabelScaleImage;
                                else
                                    label.ScaleMode = ScaleMode.doLabelScaleCell;

                                if (graphicObject[Keyword.GraphicFilled].String == "Y")
                                    label.Brush = new SolidBrush(layer.Colour);

                                SizeF graphicCellSize = label.LoadSettings(graphicObject);
                                DicomAttribute graphicData = graphicObject.GetAttributeByKeyword(Keyword.GraphicData);
                                // Each point is two 4-byte floats, so the point count is
                                // ByteLength / 8; for example, 24 bytes give 3 points. The point
                                // list is cleared first, and non-PIXEL coordinates are multiplied
                                // by the size returned from LoadSettings.
                                int points = (int)(graphicData.ByteLength / 8);
                                label.Points = new PointF[0];

                                for (int i = 0; i < points; ++i)
                                {
                                    if (label.ScaleMode == ScaleMode.doLabelScaleImage)
                                        label.AddPoint(new PointF(graphicData.GetFloat(i * 2), graphicData.GetFloat(i * 2 + 1)));
                                    else
                                        label.AddPoint(new PointF(graphicData.GetFloat(i * 2) * graphicCellSize.Width, graphicData.GetFloat(i * 2 + 1) * graphicCellSize.Height));
                                }

                                // Only POINT, POLYLINE, INTERPOLATED, CIRCLE and ELLIPSE set a
                                // label type here. Any other graphic type keeps its loaded points
                                // and settings with the label's existing type.
                                if (graphicType == "POINT")
                                {
                                    label.LabelType = LabelType.Bitmap;
                                }
                                else if ((graphicType == "POLYLINE" || graphicType == "INTERPOLATED") && label.Area == RectangleF.Empty)
                                {
                                    // A polyline whose last point repeats its first point becomes
                                    // a closed polygon. This branch runs only if LoadSettings left
                                    // the area empty.
                                    if (points > 0 && label.Points.Length >= 2 && label.Points[0] == label.Points[points - 1])
                                        label.LabelType = LabelType.Polygon;
                                    else
                                        label.LabelType = LabelType.PolyLine;

                                    if (graphicType == "INTERPOLATED")
                                        label.isInterpolated = true;
                                }
                                else if (graphicType == "CIRCLE")
                                {
                                    label.LabelType = LabelType.Ellipse;
                                    // CIRCLE data is a centre point and a point on the
                                    // circumference. For example, centre (10,10) and edge (13,14)
                                    // give radius 5, so the label gets Left 5, Top 5 and a 10×10
                                    // box.
                                    PointF center = label.Points[0];
                                    PointF edge = label.Points[1];
                                    float radius = (float)Math.Sqrt((center.X - edge.X) * (center.X - edge.X) + (center.Y - edge.Y) * (center.Y - edge.Y));
                                    label.Top = center.Y - radius;
                                    label.Left = center.X - radius;
                                    label.Height = radius * 2;
                                    label.Width = radius * 2;
                                }
                                else if (graphicType == "ELLIPSE")
                                {
                                    // ELLIPSE data is the two ends of one axis followed by the two
                                    // ends of the other. The centre is the midpoint of the first
                                    // pair, the width and height are the two axis lengths, and the
                                    // angle comes from the first axis with its sign inverted.
                                    PointF center = new PointF((label.Points[0].X + label.Points[1].X) / 2, (label.Points[0].Y + label.Points[1].Y) / 2);

                                    label.Width = ImageUtilities.Distance(label.Points[0], label.Points[1]);
                                    label.Height = ImageUtilities.Distance(label.Points[2], label.Points[3]);
                                    label.Angle = -ImageUtilities.ToDeg(System.Math.Atan2(label.Points[1].Y - label.Points[0].Y, label.Points[1].X - label.Points[0].X));

                                    // An angle of exactly 90 is turned into an unrotated ellipse
                                    // by swapping width and height. For example, axis ends (0,10)
                                    // then (0,0) give atan2(-10,0) = -90°, which becomes an angle
                                    // of 90.
                                    if (label.Angle == 90)
                                    {
                                        label.Angle = 0;
                                        float tempF = label.Width;
                                        label.Width = label.Height;
                                        label.Height = tempF;
                                    }

                                    label.LabelType = LabelType.Ellipse;
                                    label.Left = center.X - label.Width / 2;
                                    label.Top = center.Y - label.Height / 2;
                                }

                                label.RaisePSLabelCreated(this, presentationState, graphicObject);
                                returnLabels.Add(label);
                            }
                        }
                    }
                }

                #region Curve processing
                // Curves
                for (int i = 0x5000; i < 0x5020; i += 2)
                {
                    // The 16 curve groups from 0x5000 to 0x501E are checked. A curve is drawn on
                    // this layer only if the Activation Layer in the presentation state names it.
                    DicomAttribute activationLayer = presentationState[i, 0x1001];	// Curve Activation Layer
                    if (!activationLayer.ExistsWithValue)
                        continue;
                    if (activationLayer.String != layer.Name)
                        continue;

                    DicomLabel curve = new DicomLabel();
                    curve.Visible = true;
                    curve.Pen = ImageUtilities.GetPen(layer.Colour, 1);
                    curve.ScaleMode = ScaleMode.doLabelScaleImage;

                    // The curve points are read from this image's own dataset in the same group,
                    // not from the presentation state. Each point is two UInt16 values, so the
                    // count is ByteLength / 4; for example, 12 bytes give 3 points, always in
                    // image pixels.
                    DicomAttribute oda = this[i, 0x3000];	// Curve Data
                    uint curvePointCount = oda.ByteLength / 4;
                    for (int j = 0; j < curvePointCount; j++)
                        curve.AddPoint(new PointF((float)oda.GetUInt16(j * 2), (float)oda.GetUInt16(j * 2 + 1)));

                    curve.LabelType = LabelType.PolyLine;
                    // Curves have no object item of their own, so the presentation state is passed
                    // as both the state and the source dataset.
                    curve.RaisePSLabelCreated(this, presentationState, presentationState);
                    returnLabels.Add(curve);
                }
                #endregion
            }
            // Labels are returned in layer order, and within each layer text objects come before
            // graphic objects and curves come last.
            return returnLabels;
        }
    }

}
