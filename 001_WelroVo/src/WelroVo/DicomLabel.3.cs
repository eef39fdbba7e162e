/*
 * Draws one label onto a cell's Graphics, or only measures it when draw is false, and returns the
 * area the label covers. The label's transform is picked from the transforms array by its
 * effective scale mode. The graphics state is saved and optionally rotated, then one of three
 * branches runs: reversible shapes become guide lines, annotated text is measured and drawn with
 * scaling, shadows, box and anchor line, and other labels are drawn as an image, a filled bitmap
 * path or a filled and stroked shape. Selection outlines and handles follow, and the saved state
 * is restored before returning. IsRectInsideArea decides whether a shutter shape is drawn for the
 * cell.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    /// <summary>
    /// DicomLabel class. Creates a text or bitmap object to overlay on a DicomImage.
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// Vertical offsets for shadow copies; DrawLabel indexes this with bits 0 to 7 of Shadow,
        /// so it needs eight entries whenever any shadow bit is set.
        /// </summary>
        private int[] ShadowV;
        /// <summary>
        /// Horizontal offsets paired by index with ShadowV; the same eight-entry requirement
        /// applies.
        /// </summary>
        private int[] ShadowH;

        /// <summary>
        /// With draw false the same measuring and transforms run without painting, so the returned
        /// bounds match what a draw would cover.
        /// </summary>
        internal RectangleF DrawLabel(Graphics graphics, Matrix[] transforms, Rectangle cellBounds, DicomImage image, bool draw)
        {
            // The scale mode's integer value indexes transforms, so the array needs an entry for
            // every mode value; index 1 serves as the image transform and index 3 gives the cell
            // zoom.
            Matrix labelMatrix = transforms[(int)GetEffectiveScaleMode()];
            Matrix imageMatrix = transforms[1];
            // This area is what the shape branches return; the text branch replaces it with its
            // measured box.
            RectangleF area = MatrixExtensions.TransformRectangleFInternal(labelMatrix, Area, false);
            // Saving first lets every exit, including the early return for empty text, undo the
            // rotation and scaling applied below.
            GraphicsState state = graphics.Save();

            // Rotating the graphics about the transformed Area's center before drawing makes text,
            // shapes and selection marks all turn together.
            if (Angle != 0f)
            {
                Matrix rotated = graphics.Transform;
                rotated.RotateAt(Angle, DicomUtilities.Center(MatrixExtensions.TransformRectangleF(labelMatrix, Area)));
                graphics.Transform = rotated;
            }

            if (Reversible)
            {
                RectangleF clip = MatrixExtensions.TransformRectangleF(transforms[DicomImage.ActiveCount], graphics.VisibleClipBounds);
                // The clone keeps the in-place TransformPoints below from altering the array that
                // GetShapePoints returned.
                PointF[] points = GetShapePoints(Area).Clone() as PointF[];
                if (points != null && points.Length != 0)
                {
                    transforms[DicomImage.ActiveCount].TransformPoints(points);
                    // Consecutive points are joined, so n points give n-1 segments with no closing
                    // segment.
                    for (int i = 0; i < points.Length - 1; i++)
                    {
                        if (draw)
                            DrawGuideLine(points[i], points[i + 1], clip);
                    }
                }
            }
            else if (IsAnnotated())
            {
                string text = GetDisplayText(image, imageMatrix, cellBounds.Size);
                // Fixed width needs both the FixedAutoWidth registry word above zero and
                // m_AutoSize.
                bool fixedWidth = DicomGlobal.GetRegWord("FixedAutoWidth", 0) > 0 && m_AutoSize;
                if (text == "")
                {
                    graphics.Restore(state);
                    return area;
                }

                if (FontIndex != -1 && Fonts != null && FontIndex < Fonts.Count && Font != Fonts[FontIndex])
                    Font = Fonts[FontIndex];

                RectangleF textArea = area;
                Pen boxPen = Pen.Clone() as Pen;
                Matrix inverse = new Matrix();
                float scale = 1f;
                float rotation = 0f;

                // Example: a 10 pt font at zoom 0.5 with MinFontSize 8 gives 5 < 8, so scale
                // becomes 0.8 and the text renders at 8.
                if (ScaleFontSize)
                {
                    if (ScaleMode == Enums.ScaleMode.doLabelScaleCell || ScaleMode == Enums.ScaleMode.doLabelScaleCell1000)
                        scale = DicomGlobal.Zoom(transforms[3]);
                    if (ScaleMode == Enums.ScaleMode.doLabelScaleImage)
                        scale = DicomGlobal.Zoom(transforms[1]);
                    if (scale * Font.Size < DicomGlobal.MinFontSize)
                        scale = DicomGlobal.MinFontSize / Font.Size;
                }

                if (image != null && RotateTextWithImage)
                    rotation = DicomUtilities.GetRotationAngle(imageMatrix);

                Matrix scaleMatrix = new Matrix(scale, 0f, 0f, scale, 0f, 0f);
                // The scaled graphics would grow textArea, so textArea is mapped through the
                // inverted matrix and lands back on its original place once drawn; inverse is kept
                // for the anchor.
                if (scale != 1f || rotation != 0f)
                {
                    scaleMatrix.RotateAt(rotation, DicomUtilities.Center(textArea), MatrixOrder.Prepend);
                    graphics.MultiplyTransform(scaleMatrix);
                    textArea = MatrixExtensions.TransformRectangleF(MatrixExtensions.InvertedCopy(scaleMatrix), textArea);
                    inverse = MatrixExtensions.CloneMatrix(scaleMatrix, true);
                    inverse.Invert();
                }

                StringFormat format = StringFormat.Clone() as StringFormat;
                if (RotateAlignmentWithImage && ScaleMode == Enums.ScaleMode.doLabelScaleImage && image != null)
                {
                    // Near, Center and Far are 0, 1 and 2, so subtracting 1 gives a direction of
                    // -1, 0 or 1. After the image transform, adding 1.5 and truncating maps it
                    // back; a horizontal flip turns Near (-1) into 1, and 2.5 truncates to Far.
                    SizeF direction = new Size((int)format.Alignment - 1, (int)format.LineAlignment - 1);
                    direction = MatrixExtensions.TransformSize(image.Matrix(false), direction);
                    format.Alignment = (StringAlignment)(int)(direction.Width + 1.5);
                    format.LineAlignment = (StringAlignment)(int)(direction.Height + 1.5);
                }

                // One range over the whole text makes regions[0] the bounds of all of it.
                format.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, text.Length) });
                textArea = DicomUtilities.Normalize(textArea);
                RectangleF layout = textArea;
                // The layout is made 4095 units taller so text is never clipped vertically. Y is
                // shifted so the alignment point stays put: Center moves up by half, so the middle
                // is unchanged, and Far moves up by all of it, so the bottom stays at textArea's
                // bottom.
                float extraHeight = 4095f;
                layout.Height += extraHeight;
                switch (format.LineAlignment)
                {
                    case StringAlignment.Center:
                        layout.Y -= extraHeight / 2f;
                        break;
                    case StringAlignment.Far:
                        layout.Y -= extraHeight;
                        break;
                }

                Region[] regions = graphics.MeasureCharacterRanges(text, Font, layout, format);
                if (Angle != 0f)
                {
                    Matrix unrotate = new Matrix();
                    unrotate.RotateAt(-Angle, DicomUtilities.Center(textArea), MatrixOrder.Prepend);
                    regions[0].Transform(unrotate);
                }

                RectangleF textBounds = regions[0].GetBounds(graphics);
                // Padding is a sixth of the font size on each side; a 12 pt font adds 2 units per
                // side.
                if (!textBounds.IsEmpty)
                    textBounds.Inflate(Font.Size / 6f, Font.Size / 6f);

                if (fixedWidth)
                {
                    // Alignment gives fraction 0, 0.5 or 1. Example: Center with measured Left 40
                    // and textArea Left 20 gives X = 40 + (20 - 40) * 0.5 = 30, and the width
                    // becomes textArea's.
                    float fraction = ((int)format.Alignment & 3) / 2f;
                    textBounds.X = textBounds.Left + (textArea.Left - textBounds.Left) * fraction;
                    textBounds.Width = (int)Math.Ceiling(textArea.Width - 1f);
                }

                RectangleF box;
                // Without AutoSize, or when nothing was measured, the box is textArea with its
                // size reduced by one and rounded up.
                if (AutoSize && !textBounds.IsEmpty)
                    box = DicomUtilities.Normalize(textBounds);
                else
                    box = new RectangleF(textArea.Left, textArea.Top, (int)Math.Ceiling(textArea.Width - 1f), (int)Math.Ceiling(textArea.Height - 1f));
                area = box;

                if (draw)
                {
                    graphics.FillRectangle(Brush, box);
                    // The graphics are already scaled, so offsets are divided by scale; at scale 2
                    // an offset of 1 becomes 0.5 units, still one pixel on screen.
                    float shadowScale = 1f / scale;
                    if (m_Shadow > 0)
                    {
                        Brush shadowBrush = new SolidBrush(ShadowColor);
                        // Each set bit i of Shadow draws one copy at ShadowH[i], ShadowV[i],
                        // beneath the main text drawn afterwards.
                        for (int i = 0; i < 8; i++)
                        {
                            if ((Shadow & (1 << i)) > 0)
                            {
                                RectangleF shadowLayout = new RectangleF(layout.X + shadowScale * ShadowH[i], layout.Y + shadowScale * ShadowV[i], layout.Width, layout.Height);
                                graphics.DrawString(text, Font, shadowBrush, shadowLayout, format);
                            }
                        }
                    }
                    graphics.DrawString(text, Font, TextBrush, layout, format);
                    if (ShowTextBox)
                        graphics.DrawRectangle(boxPen, box.Left, box.Top, box.Width, box.Height);
                }

                if (m_ShowAnchor && draw)
                {
                    float nearest = float.MaxValue;
                    PointF target = new PointF(0f, 0f);
                    // The anchor is placed by its own scale mode's transform, then moved by
                    // inverse into the scaled space the box lives in.
                    PointF anchor = MatrixExtensions.TransformPoint(transforms[(int)AnchorScaleMode], Anchor);
                    anchor = MatrixExtensions.TransformPoint(inverse, anchor);
                    if (!box.IsEmpty)
                    {
                        // Steps of 0 and 0.5 up to 1 give nine candidates: the corners, edge
                        // midpoints and center; the line goes to whichever is nearest the anchor.
                        for (float x = 0f; x < 1.1f; x += 0.5f)
                        {
                            for (float y = 0f; y < 1.1f; y += 0.5f)
                            {
                                PointF candidate = new PointF(box.Left + x * box.Width, box.Top + y * box.Height);
                                if (DicomUtilities.Distance(candidate, anchor) < nearest)
                                {
                                    nearest = DicomUtilities.Distance(candidate, anchor);
                                    target = candidate;
                                }
                            }
                        }
                    }
                    else
                    {
                        target = MatrixExtensions.TransformPoint(inverse, DicomUtilities.Center(area));
                    }
                    graphics.DrawLine(Pen, anchor, target);
                }

                // The box is mapped back out of the scaled space, so the returned area and
                // selection bounds are in cell coordinates.
                area = MatrixExtensions.TransformRectangleFInternal(scaleMatrix, box, false);
            }
            else if (draw)
            {
                if (LabelType == Enums.LabelType.Image)
                {
                    if (Image != null)
                    {
                        RectangleF imageArea = MatrixExtensions.TransformRectangleF(labelMatrix, Area);
                        // The smaller ratio keeps the aspect ratio: a 200x100 area with a 400x400
                        // image gives 0.5 and 0.25, so the image draws at 100x100 from the
                        // top-left.
                        float heightRatio = imageArea.Height / Image.Height;
                        float widthRatio = imageArea.Width / Image.Width;
                        float ratio = Math.Min(heightRatio, widthRatio);
                        graphics.DrawImage(Image, new RectangleF(imageArea.Location, new SizeF(Image.Width * ratio, Image.Height * ratio)));
                    }
                }
                else if (IsRectInsideArea(cellBounds))
                {
                    GraphicsPath path = BuildPath(image, labelMatrix, imageMatrix, cellBounds.Size);
                    path.Transform(labelMatrix);
                    if (LabelType == Enums.LabelType.Bitmap)
                    {
                        graphics.FillPath(new SolidBrush(Pen.Color), path);
                    }
                    else
                    {
                        if (!IsLinearShape())
                        {
                            if (m_shutter)
                            {
                                // With alternate fill, adding the cell rectangle fills the cell
                                // outside the shape and leaves the shape's interior unfilled.
                                path.FillMode = FillMode.Alternate;
                                path.AddRectangle(cellBounds);
                            }
                            graphics.FillPath(Brush, path);
                        }

                        Pen pen = Pen.Clone() as Pen;
                        // In image scale mode the pen width grows with the image zoom, keeping the
                        // stroke's size fixed relative to the image.
                        if (ScalePenWidth && ScaleMode == Enums.ScaleMode.doLabelScaleImage)
                            pen.Width *= DicomGlobal.Zoom(labelMatrix);

                        if (Shadow > 0)
                        {
                            Pen shadowPen = new Pen(ShadowColor, pen.Width);
                            for (int i = 0; i < 8; i++)
                            {
                                if ((Shadow & (1 << i)) > 0)
                                {
                                    // These offsets are applied after labelMatrix, so unlike text
                                    // shadows they are plain cell units, not divided by any scale.
                                    Matrix offset = new Matrix();
                                    offset.Translate(ShadowH[i], ShadowV[i]);
                                    GraphicsPath shadowPath = path.Clone() as GraphicsPath;
                                    shadowPath.Transform(offset);
                                    graphics.DrawPath(shadowPen, shadowPath);
                                }
                            }
                        }
                        graphics.DrawPath(pen, path);
                    }
                }
            }

            if (SelectMode != Enums.SelectMode.sm_doNone && draw
                && (SelectMode & (Enums.SelectMode.sm_doSelected | Enums.SelectMode.sm_doClicked | Enums.SelectMode.sm_doPoints)) != Enums.SelectMode.sm_doNone)
            {
                GraphicsPath shapePath = null;
                RectangleF selectionBounds;
                // Shapes take bounds from their transformed path; annotations use area, already
                // mapped back to cell coordinates.
                if (!IsAnnotated())
                {
                    shapePath = BuildPath(image, labelMatrix, imageMatrix, cellBounds.Size);
                    shapePath.Transform(labelMatrix);
                    selectionBounds = shapePath.GetBounds();
                }
                else
                {
                    selectionBounds = area;
                }

                if ((SelectMode & Enums.SelectMode.sm_doSelected) != Enums.SelectMode.sm_doNone)
                    graphics.DrawRectangle(SelectPen, selectionBounds.X, selectionBounds.Y, selectionBounds.Width, selectionBounds.Height);

                if ((SelectMode & Enums.SelectMode.sm_doClicked) != Enums.SelectMode.sm_doNone)
                {
                    GraphicsPath boxPath = new GraphicsPath();
                    boxPath.AddRectangle(selectionBounds);
                    DrawHandles(graphics, boxPath);
                }

                // Point handles need shapePath, which is built only for non-annotated labels.
                if ((SelectMode & Enums.SelectMode.sm_doPoints) != Enums.SelectMode.sm_doNone && !IsAnnotated())
                    DrawHandles(graphics, shapePath);
            }

            graphics.Restore(state);
            return area;
        }

        /// <summary>
        /// Only a shutter whose untransformed Area fully contains the cell bounds is reported as
        /// not inside, so that shape is skipped; everything else is drawn.
        /// </summary>
        private bool IsRectInsideArea(Rectangle rect)
        {
            if (m_shutter)
            {
                RectangleF area = Area;
                if (area.Contains(rect))
                    return false;
            }
            return true;
        }
    }
}
