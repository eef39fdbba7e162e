/*
 * Lays out and paints one label: it gets the layout rectangle, points and angle, builds a label
 * matrix that can counter-rotate and mirror with the image, measures formatted text, and picks a
 * rotation centre. It then sets the graphics rotation or translation and records the resulting
 * geometry in a DrawResult. When draw is true it also paints the text box, picture or shape, any
 * shadows and selection marks. An anchor line can be added last. The graphics state is saved after
 * layout succeeds and restored just before the result is returned.
 */
using WelroVo;
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WelroVo
{
	public partial class DicomLabel
	{
        /// <summary>
        /// Returns null when TryGetLayout fails; otherwise it returns a DrawResult seeded with the
        /// final graphics transform and box area. When draw is false the same geometry is still
        /// computed and returned, but nothing is painted. keepTextSize turns off the
        /// _rescaleTextZoom scaling for text labels.
        /// </summary>
        internal DrawResult Render(IGraphicsContext graphics, Matrix[] transforms, Rectangle bounds, DicomImage image, bool draw, DicomLabel parent, bool keepTextSize)
        {
            RectangleF layoutArea;
            PointF[] points;
            float angle;
            // A failed layout returns before graphics.Save, so this path needs no Restore.
            if (!TryGetLayout(image, bounds.Size, out layoutArea, out points, out angle))
            {
                return null;
            }
            // Every rotation or transform set on graphics below is undone by the Restore before
            // the return, so any new return added after this point must also call Restore.
            graphics.Save();
            // transforms is indexed by the resolved scale mode here, by AnchorScaleMode for the
            // anchor, and directly at 1 and 3, so the array must be long enough for all of these
            // indices.
            Matrix matrix = MatrixExtensions.CopyMatrix(transforms[(int)ResolveScaleMode()], true);
            Matrix imageMatrix = transforms[1];
            if (LabelType == LabelType.ReferenceLine)
            {
                // Reference lines ignore the computed layout and cover the whole bounds, starting
                // at the origin.
                layoutArea = new RectangleF(PointF.Empty, bounds.Size);
            }
            float rotation = 0f;
            // labelMatrix is a Clone, so the scaling, rotating and mirroring below leave matrix
            // itself unchanged.
            Matrix labelMatrix = matrix.Clone();
            bool followImage = false;
            if (ScaleMode == ScaleMode.doLabelScaleImage)
            {
                followImage = image != null && IsFormatted() && RotationMode == RotationMode.CentreToRotationPoint;
                // rotation is the image turn read from matrix, with the sign flipped when the
                // image is flipped vertically.
                rotation = DicomHelpers.GetRotationAngle(matrix, (image != null && image.FlipState.HasFlag(FlipState.doFlipVertical)) ? -1f : 1f);
                // With no image the aspect is 1, and both scale steps around the rotate leave
                // labelMatrix unchanged.
                float aspect = image != null ? image.ComputeScaledSize(true, false, -1) : 1f;
                // Y is scaled by 1/aspect, then the label is turned, then y is scaled back by
                // aspect, all about the layout centre, so the turn takes place in unstretched
                // space; for example, aspect 2 halves y, rotates, then doubles y.
                MatrixExtensions.ScaleAroundPoint(labelMatrix, 1f, 1f / aspect, DicomHelpers.GetCenter(layoutArea));
                labelMatrix.RotateAt(rotation * (MatrixExtensions.Inverted(matrix) ? 1 : -1), DicomHelpers.GetCenter(layoutArea));
                MatrixExtensions.ScaleAroundPoint(labelMatrix, 1f, aspect, DicomHelpers.GetCenter(layoutArea));
                if (followImage)
                {
                    if (image.FlipState.HasFlag(FlipState.doFlipHorizontal))
                    {
                        // Matrix(-1,0,0,1,L+R,0) maps x to L+R-x, which mirrors about the layout's
                        // vertical centre line; with L=10 and R=30, x=10 maps to 30.
                        labelMatrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, layoutArea.Left + layoutArea.Right, 0f));
                    }
                    if (image.FlipState.HasFlag(FlipState.doFlipVertical))
                    {
                        // In the same way, y maps to Top+Bottom-y, which mirrors about the
                        // horizontal centre line.
                        labelMatrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, layoutArea.Top + layoutArea.Bottom));
                    }
                }
            }
            PointF[] transformedPoints = null;
            if (points != null && points.Length != 0)
            {
                // The points are cloned, so the transform does not change the array returned by
                // TryGetLayout.
                transformedPoints = points.Clone() as PointF[];
                DicomHelpers.TransformPoints(labelMatrix, transformedPoints);
            }
            RectangleF area = MatrixExtensions.TransformRectangleF(labelMatrix, layoutArea, IsFormatted());
            Font font = this.Font;
            Pen pen = this.Pen;
            string text = "";
            RectangleF textArea = area;
            RectangleF boxArea = area;
            RectangleF textBounds = area;
            PointF centre;
            // The zoom used for font and pen scaling comes from transforms[3] in cell-scale mode,
            // and from the base matrix otherwise.
            float zoom = ResolveScaleMode() == ScaleMode.doLabelScaleCell ? DicomGlobal.Zoom(transforms[3]) : DicomGlobal.Zoom(matrix);
            if (IsFormatted())
            {
                text = GetLabelText(image, imageMatrix, bounds.Size, parent);
                // A FontIndex of -1, a null Fonts list or an out-of-range index leaves the Font
                // property as it is.
                if (FontIndex != -1 && Fonts != null && FontIndex < Fonts.Count && !ReferenceEquals(Font, Fonts[FontIndex]))
                {
                    Font = Fonts[FontIndex];
                }
                // A zero-width area falls back to half the bounds width, so the text has width to
                // be laid out in.
                if (area.Width == 0f)
                {
                    area.Width = bounds.Width / 2f;
                }
                if (ScaleFontSize)
                {
                    // The new size is the Font size times zoom, floored at MinFontSize; for
                    // example, 10 at zoom 0.5 gives 5 unless the minimum is larger.
                    float size = Math.Max(Font.Size * zoom, DicomGlobal.MinFontSize);
                    font = new Font(font.FontFamily, size, font.Style);
                }
                // Applies only to Text labels when keepTextSize is false and the factor differs
                // from 1 by more than 0.01; it multiplies whatever size font already has,
                // including a size scaled by zoom.
                if (!keepTextSize && LabelType == LabelType.Text && Math.Abs(_rescaleTextZoom - 1f) > 0.01)
                {
                    float size = Math.Max(font.Size * _rescaleTextZoom, DicomGlobal.MinFontSize);
                    font = new Font(font.FontFamily, size, font.Style);
                }
                CharacterRange[] ranges = new CharacterRange[] { new CharacterRange(0, text.Length) };
                StringFormat.SetMeasurableCharacterRanges(ranges);
                textArea = area;
                // The height grows by extra while Y moves up by none, half or all of it for Near,
                // Center or Far, so the top, middle or bottom edge that the alignment anchors
                // stays where it was.
                float extra = 4095f;
                textArea.Height += extra;
                switch (StringFormat.LineAlignment)
                {
                    case StringAlignment.Center:
                        textArea.Y -= extra / 2f;
                        break;
                    case StringAlignment.Far:
                        textArea.Y -= extra;
                        break;
                }
                textArea = DicomHelpers.Normalize(textArea);
                // Margin is inset on each side but capped at half the width or height, so the size
                // cannot go negative; width 10 with margin 8 insets by 5 and leaves width 0.
                textArea.Inflate(-Math.Min(textArea.Width / 2f, (float)Margin), -Math.Min(textArea.Height / 2f, (float)Margin));
                // Empty text is not measured; it gets zero-size bounds at the text area's
                // location.
                textBounds = text == "" ? new RectangleF(textArea.Location, SizeF.Empty) : graphics.MeasureString(text, font, textArea, StringFormat);
                // Each AutoSize flag independently swaps that axis of area for the measured text
                // extent plus Margin; without a flag the axis keeps the label's own edges.
                boxArea = RectangleF.FromLTRB(
                    AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeWidth) ? textBounds.Left - Margin : area.Left,
                    AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeHeight) ? textBounds.Top - Margin : area.Top,
                    AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeWidth) ? textBounds.Right + Margin : area.Right,
                    AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeHeight) ? textBounds.Bottom + Margin : area.Bottom);
                // The centre is chosen in label space and converted afterwards.
                switch (RotationCentre)
                {
                    case RotationCentre.LabelCentre:
                        centre = DicomHelpers.GetCenter(area);
                        break;
                    case RotationCentre.TextCentre:
                        centre = DicomHelpers.GetCenter(textBounds);
                        break;
                    case RotationCentre.AutoSizeCentre:
                        centre = DicomHelpers.GetCenter(boxArea);
                        break;
                    case RotationCentre.SpecifiedPoint:
                        centre = MatrixExtensions.TransformPoint(labelMatrix, RotationPoint);
                        break;
                    default:
                        // Any RotationCentre value outside these four throws.
                        throw new DicomException(999, "Internal Error - RotationCentre");
                }
                // The centre is mapped back out of label space through the inverse of labelMatrix
                // and then through matrix, so it is expressed in the base matrix's space.
                centre = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(labelMatrix), centre);
                centre = MatrixExtensions.TransformPoint(matrix, centre);
            }
            else if (RotationCentre == RotationCentre.SpecifiedPoint)
            {
                // Unformatted labels map the specified point through the base matrix only.
                centre = MatrixExtensions.TransformPoint(matrix, RotationPoint);
            }
            else
            {
                centre = DicomHelpers.GetCenter(area);
            }
            // Following the image, the transform is set to a pure translation that moves the box
            // centre onto centre, and no rotation is applied.
            if (followImage)
            {
                Matrix shift = new Matrix();
                shift.Translate(-DicomHelpers.GetCenter(boxArea).X, -DicomHelpers.GetCenter(boxArea).Y);
                shift.Translate(centre.X, centre.Y);
                graphics.SetTransform(shift);
            }
            else
            {
                // Otherwise the image rotation is applied about the area centre first, and the
                // label angle follows.
                graphics.RotateAt(rotation, DicomHelpers.GetCenter(area));
                // For formatted labels that rotate, the angle is applied here instead of in the
                // next step.
                if (IsFormatted() && GetEffectiveRotationMode() != RotationMode.NoRotate)
                {
                    graphics.RotateAt(angle, centre);
                }
                else
                {
                    // For NoRotate, subtracting rotation cancels the earlier turn by rotation,
                    // leaving only angle; because the two centres can differ, a shift may remain.
                    graphics.RotateAt(angle - (GetEffectiveRotationMode() == RotationMode.NoRotate ? rotation : 0f), centre);
                }
            }
            DrawResult result = new DrawResult(graphics.GetTransform(), boxArea);
            result.a(graphics.GetTransform(), textBounds);
            // Shutters also record GetInfiniteBounds under an identity matrix.
            if (IsShutter)
            {
                result.a(new Matrix(), GetInfiniteBounds());
            }
            int shadowWidth = DicomGlobal.ShadowWidthForPresentationStates;
            // Shadows are drawn when this label's m_Shadow is positive or when the global flag is
            // set.
            bool drawShadow = m_Shadow > 0 || DicomGlobal.ShowShadowForPresentationStates;
            if (draw)
            {
                if (IsFormatted())
                {
                    // The layers are painted in order: background fill, shadows, text, then the
                    // optional border, each one over the last.
                    graphics.FillRectangle(Brush, boxArea);
                    if (drawShadow)
                    {
                        Brush shadowBrush = new SolidBrush(ShadowColor);
                        // The text is drawn at eight offsets taken from ShadowH and ShadowV and
                        // scaled by shadowWidth, all before the main text so that it lies on top.
                        for (int i = 0; i < 8; i++)
                        {
                            if ((1 << i) > 0)
                            {
                                RectangleF shadowArea = new RectangleF(textArea.X + shadowWidth * ShadowH[i], textArea.Y + shadowWidth * ShadowV[i], textArea.Width, textArea.Height);
                                graphics.DrawString(text, font, shadowBrush, shadowArea, StringFormat, TextLabelRendering);
                            }
                        }
                    }
                    graphics.DrawString(text, font, TextBrush, textArea, StringFormat, TextLabelRendering);
                    if (ShowTextBox)
                    {
                        graphics.DrawRectangle(Pen, boxArea);
                    }
                }
                else if (LabelType == LabelType.Image)
                {
                    if (Image != null)
                    {
                        // The picture is copied into a bitmap of the same size with alpha scaled
                        // by ImageOpacity (Matrix33 of the color matrix).
                        using (Bitmap bitmap = new Bitmap(Image.Width, Image.Height))
                        {
                            using (Graphics bitmapGraphics = Graphics.FromImage(bitmap))
                            {
                                ColorMatrix colorMatrix = new ColorMatrix { Matrix33 = ImageOpacity };
                                ImageAttributes attributes = new ImageAttributes();
                                attributes.SetColorMatrix(colorMatrix);
                                bitmapGraphics.DrawImage(Image, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attributes);
                            }
                            // image is checked for null here, as in the earlier checks.
                            // A vertical flip of the picture is done as a 180-degree turn plus an
                            // X flip.
                            if (image != null)
                            switch (image.FlipState)
                            {
                                case FlipState.doFlipHorizontal:
                                    bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                    break;
                                case FlipState.doFlipVertical:
                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                                    break;
                                // Only exact FlipState values match; both flips together are a
                                // 180-degree turn with no mirror.
                                case FlipState.doFlipBoth:
                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                    break;
                            }
                            graphics.b8(bitmap, boxArea);
                        }
                    }
                }
                else if (IsLabelVisible(bounds, boxArea))
                {
                    // Unformatted, non-image labels are drawn only when IsLabelVisible accepts the
                    // box area, and the shape built for them is disposed after use.
                    using (IGraphicsTarget shape = CreateShape(graphics, image, labelMatrix, imageMatrix, bounds.Size, area, transformedPoints))
                    {
                        if (LabelType == LabelType.Bitmap)
                        {
                            // Bitmap labels are filled with the pen colour rather than Brush.
                            graphics.FillShape(new SolidBrush(GraphicsExtensions.PenColor(Pen)), shape);
                        }
                        else
                        {
                            // Only non-line types get a Brush fill.
                            if (!IsLineType())
                            {
                                if (m_shutter)
                                {
                                    shape.ar(GetInfiniteBounds());
                                }
                                graphics.FillShape(Brush, shape);
                            }
                            if (LabelType == LabelType.Arrow)
                            {
                                // Arrows are also filled with the pen colour, which gives a solid
                                // head.
                                graphics.FillShape(new SolidBrush(Pen.Color), shape);
                            }
                            // The pen is cloned before its width is scaled by zoom, so the label's
                            // Pen property keeps its width; this happens when ScalePenWidth is set
                            // or in any mode other than image scaling.
                            if (ScalePenWidth || ScaleMode != ScaleMode.doLabelScaleImage)
                            {
                                pen = pen.Clone() as Pen;
                                pen.Width *= zoom;
                            }
                            if (drawShadow)
                            {
                                Pen shadowPen = new Pen(ShadowColor, pen.Width);
                                for (int i = 0; i < 8; i++)
                                {
                                    if ((1 << i) > 0)
                                    {
                                        // For each shadow the shape is translated by the offset,
                                        // stroked, then translated back, so it is in its original
                                        // place for the main stroke.
                                        Matrix forward = new Matrix();
                                        forward.Translate((float)(shadowWidth * ShadowH[i]), (float)(shadowWidth * ShadowV[i]));
                                        Matrix back = new Matrix();
                                        back.Translate((float)(shadowWidth * -ShadowH[i]), (float)(shadowWidth * -ShadowV[i]));
                                        shape.ApplyTransform(forward);
                                        graphics.DrawShape(shadowPen, shape);
                                        shape.ApplyTransform(back);
                                    }
                                }
                            }
                            graphics.DrawShape(pen, shape);
                        }
                        if (LabelType == LabelType.Ruler)
                        {
                            // Rulers replace the result with an identity matrix and the shape's
                            // bounds, which drops the entries recorded earlier.
                            result = new DrawResult(new Matrix(), shape.GetBounds2());
                        }
                    }
                }
                // Selection marks are drawn only when at least one of Box, Handles or Outline is
                // set.
                if (SelectMode != SelectMode.None && (SelectMode & (SelectMode.Box | SelectMode.Handles | SelectMode.Outline)) != 0)
                {
                    RectangleF selectionBounds;
                    if (IsFormatted())
                    {
                        selectionBounds = boxArea;
                    }
                    else
                    {
                        // Unformatted labels build a fresh shape just to read its bounds.
                        using (IGraphicsTarget outline = CreateShape(graphics, image, labelMatrix, imageMatrix, bounds.Size, area, transformedPoints))
                        {
                            selectionBounds = outline.GetBounds2();
                        }
                    }
                    if ((SelectMode & SelectMode.Box) != 0)
                    {
                        graphics.DrawRectangle(SelectPen, selectionBounds);
                    }
                    if ((SelectMode & SelectMode.Handles) != 0)
                    {
                        using (IGraphicsTarget target = graphics.CreateTarget())
                        {
                            target.SetClip(selectionBounds);
                            DrawHandles(graphics, target);
                        }
                    }
                    // Outline handles apply only to unformatted labels, which have a shape to
                    // outline.
                    if ((SelectMode & SelectMode.Outline) != 0 && !IsFormatted())
                    {
                        using (IGraphicsTarget outline = CreateShape(graphics, image, labelMatrix, imageMatrix, bounds.Size, area, transformedPoints))
                        {
                            DrawHandles(graphics, outline);
                        }
                    }
                }
            }
            if (ShowAnchor)
            {
                float bestDistance = float.MaxValue;
                PointF target = PointF.Empty;
                // Anchor is mapped through the transform chosen by AnchorScaleMode, then through
                // the inverse of the current graphics transform, so it lands in the same space as
                // the text bounds.
                PointF anchorPoint = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(graphics.GetTransform()), MatrixExtensions.TransformPoint(transforms[(int)AnchorScaleMode], Anchor));
                RectangleF targetArea = textBounds;
                if (targetArea.IsEmpty)
                {
                    target = DicomHelpers.GetCenter(area);
                }
                else
                {
                    // Both loops take 0, 0.5 and 1.0 (the next step, 1.5, fails < 1.1), giving
                    // nine candidates: the corners, edge midpoints and centre of the text bounds;
                    // the strict < keeps the first of equally near points.
                    for (float column = 0f; column < 1.1f; column += 0.5f)
                    {
                        for (float row = 0f; row < 1.1f; row += 0.5f)
                        {
                            PointF candidate = new PointF(targetArea.Left + column * targetArea.Width, targetArea.Top + row * targetArea.Height);
                            if (DicomHelpers.Distance(candidate, anchorPoint) < bestDistance)
                            {
                                bestDistance = DicomHelpers.Distance(candidate, anchorPoint);
                                target = candidate;
                            }
                        }
                    }
                }
                if (draw)
                {
                    graphics.DrawLineSegment(Pen, anchorPoint, target);
                    if (DicomGlobal.DrawArrowForPSAnchor)
                    {
                        // The direction from target to anchor is normalised, and the arrow head is
                        // one fifth of the line length.
                        float dx = anchorPoint.X - target.X;
                        float dy = anchorPoint.Y - target.Y;
                        float length = (float)Math.Sqrt((double)(dx * dx + dy * dy));
                        dx /= length;
                        dy /= length;
                        DrawArrowHead(graphics, Pen, anchorPoint, dx, dy, length / 5f);
                    }
                }
                // Both endpoints are recorded even when draw is false.
                result.a(graphics.GetTransform(), anchorPoint);
                result.a(graphics.GetTransform(), target);
            }
            // This Restore pairs with the Save taken after layout.
            graphics.Restore();
            return result;
        }
    }
}
