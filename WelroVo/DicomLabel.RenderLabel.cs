/*
 * Lays out one label, builds a transform for it, then draws it on the canvas or only measures it,
 * and returns the bounds it covers. The layout comes first. Next a label matrix is derived from
 * the display matrix, and it can cancel the image's rotation and mirroring. Text labels are then
 * measured into a box, or a graphic is built from the transformed points. The canvas is rotated or
 * shifted about a chosen centre before anything is drawn. Last come selection marks and an anchor
 * line. All canvas changes sit between a Save and a Restore, and a layout failure returns null
 * before the canvas is touched.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
	{
		/// <summary>
		/// The matrix array is indexed by the cast scale mode, with index 1 used as the cell matrix
		/// and index 3 for cell zoom. When draw is false the bounds are still computed and the
		/// anchor line is skipped.
		/// </summary>
		internal TransformedBounds RenderLabel(IGraphicsContext canvas, Matrix[] matrix, Rectangle sourceRect, DicomImage image, bool draw, DicomLabel hitLabel)
		{
            RectangleF area;
            PointF[] points;
            float rotation;
            // Returning here, before Save, means no Restore is owed.
            if (!TryGetLayout(image, sourceRect.Size, out area, out points, out rotation))
            {
                return null;
            }

            // Paired with the Restore at the end, so every transform change below is undone before
            // returning.
            canvas.Save();
            Matrix displayMatrix = MatrixExtensions.CopyMatrix(matrix[(int)GetEffectiveScaleMode()], true);
            Matrix cellMatrix = matrix[1];
            if (LabelType == LabelType.ReferenceLine)
            {
                // Reference lines ignore the layout area and span the whole source rectangle from
                // the origin.
                area = new RectangleF(PointF.Empty, sourceRect.Size);
            }

            float imageAngle = 0f;
            Matrix labelMatrix = displayMatrix.Clone();
            bool flip = false;
            // In image-scaled mode the label is turned against the image rotation so it keeps its
            // own orientation. The angle sign depends on vertical flip and on whether the display
            // matrix is inverted.
            if (ScaleMode == ScaleMode.doLabelScaleImage)
            {
                flip = image != null && HasText() && RotationMode == RotationMode.CentreToRotationPoint;
                imageAngle = DicomHelpers.GetRotationAngle(displayMatrix, (image != null && EnumHelper.HasAllFlags(image.FlipState, FlipState.doFlipVertical)) ? -1 : 1);
                float aspect = image != null ? image.ComputeScaledSize(true, false, -1) : 1f;
                // Squashing Y by 1/aspect, rotating, then stretching back makes the rotation
                // happen in square pixel space around the area centre.
                MatrixExtensions.ScaleAroundPoint(labelMatrix, 1f, 1f / aspect, DicomHelpers.GetCenter(area));
                labelMatrix.RotateAt(imageAngle * (MatrixExtensions.Inverted(displayMatrix) ? 1 : -1), DicomHelpers.GetCenter(area));
                MatrixExtensions.ScaleAroundPoint(labelMatrix, 1f, aspect, DicomHelpers.GetCenter(area));
                // Flip applies only to text labels over an image that rotate about the centre. It
                // mirrors the label back so text is not shown reversed.
                if (flip)
                {
                    if (EnumHelper.HasAllFlags(image.FlipState, FlipState.doFlipHorizontal))
                    {
                        // This maps x to (Left+Right)-x, a reflection about the area's vertical
                        // centre line; with Left 10 and Right 30, x=10 becomes 30.
                        labelMatrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, area.Left + area.Right, 0f));
                    }
                    if (EnumHelper.HasAllFlags(image.FlipState, FlipState.doFlipVertical))
                    {
                        labelMatrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, area.Top + area.Bottom));
                    }
                }
            }

            PointF[] transformedPoints = null;
            if (points != null && points.Length != 0)
            {
                // Working on a copy of the array leaves the layout points in label space.
                transformedPoints = points.Clone() as PointF[];
                DicomHelpers.TransformPoints(labelMatrix, transformedPoints);
            }

            RectangleF labelRect = MatrixExtensions.TransformRectangleF(labelMatrix, area, HasText());
            Font font = Font;
            Pen pen = Pen;
            string text = "";
            RectangleF layoutRect = labelRect;
            RectangleF boxRect = labelRect;
            RectangleF textRect = labelRect;

            float zoom;
            // Cell scaling takes its zoom from matrix[3], while other modes take it from the
            // display matrix; the zoom later scales font size and pen width.
            if (GetEffectiveScaleMode() == ScaleMode.doLabelScaleCell)
            {
                zoom = DicomGlobal.Zoom(matrix[3]);
            }
            else
            {
                zoom = DicomGlobal.Zoom(displayMatrix);
            }

            PointF centrePoint;
            if (HasText())
            {
                text = GetDisplayText(image, cellMatrix, sourceRect.Size, hitLabel);
                // This assigns the label's own Font property when FontIndex points to a different
                // entry in Fonts.
                if (FontIndex != -1 && Fonts != null && FontIndex < Fonts.Count && !ReferenceEquals(Font, Fonts[FontIndex]))
                {
                    Font = Fonts[FontIndex];
                    font = Font;
                }
                // A zero-width label would leave no room to lay out text, so it gets half the
                // source width.
                if (labelRect.Width == 0f)
                {
                    labelRect.Width = sourceRect.Width / 2;
                }
                if (ScaleFontSize)
                {
                    // Font size follows zoom but is floored at MinFontSize; with size 12 and zoom
                    // 0.25 the result is 3 unless the minimum is larger.
                    float fontSize = Math.Max(Font.Size * zoom, DicomGlobal.MinFontSize);
                    font = new Font(font.FontFamily, fontSize, font.Style);
                }

                // One range over the whole text, so the measurement covers all of it.
                CharacterRange[] characterRange = new CharacterRange[]
                {
                    new CharacterRange(0, text.Length)
                };
                StringFormat.SetMeasurableCharacterRanges(characterRange);
                layoutRect = labelRect;
                // The layout rect is made 4095 taller so text is not cut off vertically, and it is
                // shifted so the original alignment holds. For a centred rect with Y 100 and
                // height 20, Y becomes -1947.5 and height 4115, and the centre stays at 110.
                float textExpandBy = 4095f;
                layoutRect.Height += textExpandBy;
                StringAlignment lineAlignment = StringFormat.LineAlignment;
                if (lineAlignment == StringAlignment.Center)
                {
                    layoutRect.Y -= textExpandBy / 2f;
                }
                else if (lineAlignment == StringAlignment.Far)
                {
                    layoutRect.Y -= textExpandBy;
                }
                layoutRect = DicomHelpers.Normalize(layoutRect);
                // Inflating by the negative margin is capped at half of each side, so the rect can
                // shrink to zero but never invert.
                layoutRect.Inflate(-Math.Min(layoutRect.Width / 2f, Margin), -Math.Min(layoutRect.Height / 2f, Margin));
                if (text != "")
                {
                    textRect = canvas.MeasureString(text, font, layoutRect, StringFormat);
                }
                else
                {
                    // Empty text gives a zero-size text rect at the layout origin, so auto-sizing
                    // collapses to the margins.
                    textRect = new RectangleF(layoutRect.Location, SizeF.Empty);
                }

                float left;
                if (EnumHelper.HasAllFlags(AutoSizeMode, AutoSizeMode.AutoSizeWidth))
                {
                    left = textRect.Left - Margin;
                }
                else
                {
                    left = labelRect.Left;
                }
                // Each auto-sized axis hugs the measured text plus Margin; other axes keep the
                // label rect edges.
                boxRect = RectangleF.FromLTRB(left,
                    EnumHelper.HasAllFlags(AutoSizeMode, AutoSizeMode.AutoSizeHeight) ? (textRect.Top - Margin) : labelRect.Top,
                    EnumHelper.HasAllFlags(AutoSizeMode, AutoSizeMode.AutoSizeWidth) ? (textRect.Right + Margin) : labelRect.Right,
                    EnumHelper.HasAllFlags(AutoSizeMode, AutoSizeMode.AutoSizeHeight) ? (textRect.Bottom + Margin) : labelRect.Bottom);

                // Chooses the rotation centre in label space. An unlisted RotationCentre value
                // throws.
                switch (RotationCentre)
                {
                    case RotationCentre.LabelCentre:
                        centrePoint = DicomHelpers.GetCenter(labelRect);
                        break;
                    case RotationCentre.TextCentre:
                        centrePoint = DicomHelpers.GetCenter(textRect);
                        break;
                    case RotationCentre.AutoSizeCentre:
                        centrePoint = DicomHelpers.GetCenter(boxRect);
                        break;
                    case RotationCentre.SpecifiedPoint:
                        centrePoint = MatrixExtensions.TransformPoint(labelMatrix, RotationPoint);
                        break;
                    default:
                        throw new Exception("Internal Error - RotationCentre");
                }
                // Maps the centre out of label space and into display space, so the canvas
                // rotation below uses display coordinates.
                centrePoint = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(labelMatrix), centrePoint);
                centrePoint = MatrixExtensions.TransformPoint(displayMatrix, centrePoint);
            }
            else if (RotationCentre == RotationCentre.SpecifiedPoint)
            {
                // Without text, a specified point goes straight through the display matrix.
                centrePoint = MatrixExtensions.TransformPoint(displayMatrix, RotationPoint);
            }
            else
            {
                centrePoint = DicomHelpers.GetCenter(labelRect);
            }

            // A flipped label is not rotated; instead the canvas is translated so the box centre
            // lands on centrePoint. A box centre of (50,40) and a centre of (60,40) shift the
            // label by +10 in X.
            if (flip)
            {
                Matrix shift = new Matrix();
                PointF boxCentre = DicomHelpers.GetCenter(boxRect);
                shift.Translate(-boxCentre.X, -boxCentre.Y);
                shift.Translate(centrePoint.X, centrePoint.Y);
                canvas.SetTransform(shift);
            }
            else
            {
                canvas.RotateAbout(imageAngle, DicomHelpers.GetCenter(labelRect));
                // Under NoRotate, subtracting imageAngle cancels the first rotation's angle,
                // though the two rotations turn about different centres.
                float angle = rotation - ((ResolveRotationMode() == RotationMode.NoRotate) ? imageAngle : 0f);
                canvas.RotateAbout(angle, centrePoint);
            }

            // Bounds combine box and text under the current canvas transform, and shutters also
            // take in the infinite bounds with an identity matrix.
            TransformedBounds rect = new TransformedBounds(canvas.GetTransform(), boxRect);
            rect.Include(canvas.GetTransform(), textRect);
            if (isShutter)
            {
                rect.Include(new Matrix(), InfiniteBounds(canvas, image, cellMatrix));
            }

            int shadowDistance = 1;
            if (draw)
            {
                if (HasText())
                {
                    canvas.FillRegion(Brush, boxRect);
                    // Each set bit among the low eight of the shadow mask picks an offset from
                    // ShadowH and ShadowV. The text is drawn in ShadowColor at each offset before
                    // the main text, so the main text sits on top.
                    if (m_Shadow > 0)
                    {
                        Brush shadowBrush = new SolidBrush(ShadowColor);
                        for (int shadowIndex = 0; shadowIndex < 8; shadowIndex++)
                        {
                            if ((Shadow & (1 << shadowIndex)) > 0)
                            {
                                RectangleF shadowRect = new RectangleF(layoutRect.X + shadowDistance * ShadowH[shadowIndex], layoutRect.Y + shadowDistance * ShadowV[shadowIndex], layoutRect.Width, layoutRect.Height);
                                canvas.DrawString(text, font, shadowBrush, shadowRect, StringFormat);
                            }
                        }
                    }
                    canvas.DrawString(text, font, TextBrush, layoutRect, StringFormat);
                    if (ShowTextBox)
                    {
                        canvas.DrawRectangle(Pen, boxRect);
                    }
                }
                else if (LabelType == LabelType.Image)
                {
                    if (Image != null)
                    {
                        // The image is scaled to fit inside labelRect at its own aspect ratio,
                        // anchored top-left. A 100x50 rect and a 200x200 image give ratios 0.25
                        // and 0.5, so it is drawn at 50x50.
                        float heightRatio = labelRect.Height / Image.Height;
                        float widthRatio = labelRect.Width / Image.Width;
                        float ratio = Math.Min(heightRatio, widthRatio);
                        canvas.DrawImageRect(Image, new RectangleF(labelRect.Location, new SizeF(Image.Width * ratio, Image.Height * ratio)));
                    }
                }
                else if (IsClipped(sourceRect))
                {
                    // The graphic is built only when IsClipped passes, and it is disposed after
                    // drawing.
                    using (IRenderTarget graphic = BuildGraphic(canvas, image, labelMatrix, cellMatrix, sourceRect.Size, labelRect, transformedPoints))
                    {
                        if (LabelType == LabelType.Bitmap)
                        {
                            canvas.FillWith(new SolidBrush(GraphicsExtensions.PenColor(Pen)), graphic);
                        }
                        else
                        {
                            if (!IsLinear())
                            {
                                // A shutter clips its fill to the infinite bounds before filling;
                                // linear shapes are never filled.
                                if (m_shutter)
                                {
                                    graphic.SetClip(InfiniteBounds(canvas, image, cellMatrix));
                                }
                                canvas.FillWith(Brush, graphic);
                            }
                            if (LabelType == LabelType.Arrow)
                            {
                                canvas.FillWith(new SolidBrush(Pen.Color), graphic);
                            }
                            if (ScalePenWidth || ScaleMode != ScaleMode.doLabelScaleImage)
                            {
                                // Cloning before scaling the width keeps the label's own Pen
                                // unchanged.
                                pen = pen.Clone() as Pen;
                                pen.Width *= zoom;
                            }
                            if (Shadow > 0)
                            {
                                Pen shadowPen = new Pen(ShadowColor, pen.Width);
                                for (int shadowIndex = 0; shadowIndex < 8; shadowIndex++)
                                {
                                    if ((Shadow & (1 << shadowIndex)) > 0)
                                    {
                                        // The graphic is shifted by the shadow offset, stroked,
                                        // then shifted back, so the main stroke below uses the
                                        // unshifted transform.
                                        Matrix shadowMatrix = new Matrix();
                                        shadowMatrix.Translate(ShadowH[shadowIndex], ShadowV[shadowIndex]);
                                        Matrix restoreMatrix = new Matrix();
                                        restoreMatrix.Translate(-ShadowH[shadowIndex], -ShadowV[shadowIndex]);
                                        graphic.MultiplyTransform(shadowMatrix);
                                        canvas.DrawWith(shadowPen, graphic);
                                        graphic.MultiplyTransform(restoreMatrix);
                                    }
                                }
                            }
                            canvas.DrawWith(pen, graphic);
                        }
                        if (LabelType == LabelType.Ruler)
                        {
                            // For rulers the returned bounds become the graphic's clip bounds with
                            // an identity transform, replacing the box and text bounds.
                            rect = new TransformedBounds(new Matrix(), graphic.GetClipBounds());
                        }
                    }
                }
            }

            // Selection marks are drawn whether or not draw is set. Text labels use the box, and
            // other labels use the bounds of a freshly built graphic.
            if (SelectMode != SelectMode.None && (SelectMode & (SelectMode.Box | SelectMode.BoxHandles | SelectMode.AllHandles)) > SelectMode.None)
            {
                RectangleF bounds;
                if (HasText())
                {
                    bounds = boxRect;
                }
                else
                {
                    using (IRenderTarget path = BuildGraphic(canvas, image, labelMatrix, cellMatrix, sourceRect.Size, labelRect, transformedPoints))
                    {
                        bounds = path.GetClipBounds();
                    }
                }
                if ((SelectMode & SelectMode.Box) > SelectMode.None)
                {
                    canvas.DrawRectangle(SelectPen, bounds);
                }
                if ((SelectMode & SelectMode.BoxHandles) > SelectMode.None)
                {
                    using (IRenderTarget handles = canvas.CreateTarget())
                    {
                        handles.FillRectangle(bounds);
                        DrawHandles(canvas, handles);
                    }
                }
                // Per-point handles apply only to non-text labels.
                if ((SelectMode & SelectMode.AllHandles) > SelectMode.None && !HasText())
                {
                    using (IRenderTarget path = BuildGraphic(canvas, image, labelMatrix, cellMatrix, sourceRect.Size, labelRect, transformedPoints))
                    {
                        DrawHandles(canvas, path);
                    }
                }
            }

            if (ShowAnchor)
            {
                float minDistance = float.MaxValue;
                PointF closestPoint = PointF.Empty;
                // The anchor goes through the matrix for AnchorScaleMode, then into the rotated
                // canvas space by the inverse canvas transform.
                PointF anchorPoint = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(canvas.GetTransform()), MatrixExtensions.TransformPoint(matrix[(int)AnchorScaleMode], Anchor));
                RectangleF anchorRect = textRect;
                if (anchorRect.IsEmpty)
                {
                    closestPoint = DicomHelpers.GetCenter(labelRect);
                }
                else
                {
                    // x and y take the values 0, 0.5 and 1, testing the four corners, edge
                    // midpoints and centre of the text rect; the nearest of these nine becomes the
                    // line end.
                    for (float x = 0f; x < 1.1f; x += 0.5f)
                    {
                        for (float y = 0f; y < 1.1f; y += 0.5f)
                        {
                            PointF candidate = new PointF(anchorRect.Left + x * anchorRect.Width, anchorRect.Top + y * anchorRect.Height);
                            if (DicomHelpers.Distance(candidate, anchorPoint) < minDistance)
                            {
                                minDistance = DicomHelpers.Distance(candidate, anchorPoint);
                                closestPoint = candidate;
                            }
                        }
                    }
                }
                if (draw)
                {
                    canvas.DrawSegment(Pen, anchorPoint, closestPoint);
                }
                // Both line ends count in the bounds even when nothing is drawn.
                rect.IncludePoint(canvas.GetTransform(), anchorPoint);
                rect.IncludePoint(canvas.GetTransform(), closestPoint);
            }

            // Restore undoes the canvas rotation or shift. The returned bounds already hold the
            // transforms they need.
            canvas.Restore();
            return rect;
		}
    }
}
