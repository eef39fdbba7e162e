/*
 * Renders one DICOM label onto a render surface and returns the region it covers. DrawLabel first
 * asks TryGetLayout for the label's rectangle, points and angle. It then picks a transform from
 * the matrices array by scale mode and adjusts it for the image's aspect ratio and flips. Text and
 * image labels are measured and auto-sized into a box, while shape labels are built into a path by
 * CreatePath, then filled, shadowed and stroked. Text shadows, text, selection marks and the
 * anchor line follow, each widening the returned bounds; surface.b2 is called once layout succeeds
 * and surface.b3 just before returning.
 */
#region Imports

using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

#endregion

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Returns null when TryGetLayout yields no layout, before anything is drawn. matrices is
        /// indexed by ScaleMode and AnchorScaleMode values cast to int. Index 1 is always read, and
        /// index 3 is read when the effective scale mode is doLabelScaleCell.
        /// </summary>
        internal TransformedBounds DrawLabel(RenderSurface surface, Matrix[] matrices, Rectangle clientRect, DicomImage image, bool interactive, DicomLabel parent)
        {
            RectangleF rect;
            float angle;
            PointF[] points;

            // Returning here happens before surface.b2, so b2 is only reached once a layout
            // exists.
            if (!TryGetLayout(image, clientRect.Size, out rect, out points, out angle))
                return null;

            surface.b2();
            // The effective scale mode's enum value doubles as the index into matrices.
            var labelMatrix = MatrixExtensions.CloneMatrix(matrices[(int)GetEffectiveScaleMode()], true);
            var displayMatrix = matrices[1];

            // Reference lines ignore the laid-out rectangle and span the whole client area from
            // the origin, e.g. a 512x512 client gives (0,0,512,512).
            if (LabelType == LabelType.ReferenceLine)
                rect = new RectangleF(PointF.Empty, clientRect.Size);

            var labelBounds = new TransformedBounds(labelMatrix, rect);
            // layoutMatrix is a separate clone that picks up aspect, rotation and flip
            // adjustments, while labelMatrix is kept as chosen for mapping rotation points and
            // zoom later.
            var layoutMatrix = labelMatrix.Clone();
            // The sign argument is -1 when the image is flipped vertically and 1 otherwise,
            // including when there is no image.
            float rotation = GeometryHelper.a(labelMatrix, (float)(image != null && image.FlipState.HasFlag(FlipState.doFlipVertical) ? -1 : 1));
            bool centreToPoint = IsTextLabel() && image != null && RotationMode == RotationMode.CentreToRotationPoint;

            // Without an image the aspect is 1 and the scale changes nothing; with aspect 2 the
            // vertical axis is scaled by 0.5 around GeometryHelper.d(rect).
            float aspect = image != null ? image.GetAspectRatio(true, false, -1) : 1f;
            MatrixExtensions.ScaleAround(layoutMatrix, 1f, 1f / aspect, GeometryHelper.d(rect));

            // Only text labels centred on their rotation point and scaled with the image get these
            // extra steps, and the rotation's sign depends on GetInverse of labelMatrix.
            if (centreToPoint && ScaleMode == ScaleMode.doLabelScaleImage)
            {
                layoutMatrix.RotateAt(rotation * (MatrixExtensions.GetInverse(labelMatrix) ? 1 : -1), GeometryHelper.d(rect));
                // Scaling by aspect here reverses the earlier 1/aspect scale, so the rotation is
                // applied between the two opposite vertical scalings.
                MatrixExtensions.ScaleAround(layoutMatrix, 1f, aspect, GeometryHelper.d(rect));

                if (image.FlipState.HasFlag(FlipState.doFlipHorizontal))
                    layoutMatrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, rect.Left + rect.Right, 0f));

                if (image.FlipState.HasFlag(FlipState.doFlipVertical))
                    layoutMatrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, rect.Top + rect.Bottom));
            }

            PointF[] layoutPoints = null;

            if (points != null && points.Length != 0)
            {
                // The points are cloned before being passed with layoutMatrix to GeometryHelper.a,
                // so layoutPoints is a separate array from the one TryGetLayout returned.
                layoutPoints = points.Clone() as PointF[];
                GeometryHelper.a(layoutMatrix, layoutPoints);
            }

            var labelRect = MatrixExtensions.TransformRectangleF(layoutMatrix, rect, IsTextLabel());
            var font = Font;
            var pen = Pen;
            string text = "";

            RectangleF textRect = labelRect;
            RectangleF boxRect = labelRect;
            RectangleF measuredRect = labelRect;
            PointF rotationPoint;

            // Cell-scaled labels take their zoom from matrices[3] and every other mode from
            // labelMatrix; this zoom later scales font size and pen width.
            float zoom = GetEffectiveScaleMode() == ScaleMode.doLabelScaleCell ? DicomGlobal.Zoom(matrices[3]) : DicomGlobal.Zoom(labelMatrix);

            if (IsTextLabel())
            {
                text = GetDisplayText(image, displayMatrix, clientRect.Size, parent);

                // Font is replaced from Fonts only when FontIndex is in range and refers to a
                // different object; -1 keeps the current Font.
                if (FontIndex != -1 && Fonts != null && FontIndex < Fonts.Count && !ReferenceEquals(Font, Fonts[FontIndex]))
                    Font = Fonts[FontIndex];

                font = Font;

                // A zero-width label falls back to half the client width, e.g. 256 for a 512-wide
                // client, so measuring has a non-zero width.
                if (labelRect.Width == 0f)
                    labelRect.Width = clientRect.Width / 2;

                if (ScaleFontSize)
                {
                    // Font size follows zoom but never drops below DicomGlobal.MinFontSize; e.g.
                    // size 10 at zoom 0.5 gives 5, which is raised to the minimum if that is
                    // larger.
                    float fontSize = Math.Max(Font.Size * zoom, DicomGlobal.MinFontSize);
                    font = new Font(font.FontFamily, fontSize, font.Style);
                }

                var measure = new CharacterRange[] { new CharacterRange(0, text.Length) };
                StringFormat.SetMeasurableCharacterRanges(measure);

                textRect = labelRect;
                // The text rectangle is stretched by 4095 units in height so its height is
                // unlikely to clip the measured text.
                const float extraHeight = 4095f;
                textRect.Height += extraHeight;

                // The Y shift keeps the edge that matches LineAlignment fixed. Near keeps the top,
                // Center moves up 2047.5 to keep the middle, and Far moves up the full 4095 to
                // keep the bottom.
                switch (StringFormat.LineAlignment)
                {
                    case StringAlignment.Center:

                        textRect.Y -= extraHeight / 2f;
                        break;

                    case StringAlignment.Far:

                        textRect.Y -= extraHeight;
                        break;
                }

                textRect = GeometryHelper.c(textRect);
                // Margin is removed from each side but capped at half the size, so a rect 6 wide
                // with Margin 5 shrinks by 3 per side to width 0 rather than going negative.
                textRect.Inflate(-Math.Min(textRect.Width / 2f, Margin), -Math.Min(textRect.Height / 2f, Margin));

                // Empty text gives a zero-size rect at textRect's location without calling
                // surface.bw.
                measuredRect = text == "" ? new RectangleF(textRect.Location, SizeF.Empty) : surface.bw(text, font, textRect, StringFormat);

                // Each auto-size flag swaps the matching edges of labelRect for the measured text
                // edges padded by Margin; e.g. a measured left of 100 with Margin 4 gives a box
                // left of 96.
                float left = AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeWidth) ? measuredRect.Left - Margin : labelRect.Left;

                boxRect = RectangleF.FromLTRB(left,
                    (AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeHeight) ? measuredRect.Top - Margin : labelRect.Top),
                    (AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeWidth) ? measuredRect.Right + Margin : labelRect.Right),
                    (AutoSizeMode.HasFlag(AutoSizeMode.AutoSizeHeight) ? measuredRect.Bottom + Margin : labelRect.Bottom));

                switch (RotationCentre)
                {
                    case RotationCentre.LabelCentre:

                        rotationPoint = GeometryHelper.d(labelRect);
                        break;

                    case RotationCentre.TextCentre:

                        rotationPoint = GeometryHelper.d(measuredRect);
                        break;

                    case RotationCentre.AutoSizeCentre:

                        rotationPoint = GeometryHelper.d(boxRect);
                        break;

                    case RotationCentre.SpecifiedPoint:

                        rotationPoint = MatrixExtensions.TransformPoint(layoutMatrix, RotationPoint);
                        break;

                    default:

                        // Any RotationCentre value other than the four handled above throws.
                        throw new Exception("Internal Error - RotationCentre");
                }

                // The chosen point is mapped back through the GDI inverse of layoutMatrix and then
                // forward through labelMatrix, leaving it in the space labelMatrix produces.
                rotationPoint = MatrixExtensions.TransformPoint(MatrixExtensions.GetGdiInverse(layoutMatrix), rotationPoint);
                rotationPoint = MatrixExtensions.TransformPoint(labelMatrix, rotationPoint);
            }
            else
            {
                // Non-text labels map a specified point through labelMatrix directly, and
                // otherwise use GeometryHelper.d of labelRect.
                if (RotationCentre == RotationCentre.SpecifiedPoint)
                    rotationPoint = MatrixExtensions.TransformPoint(labelMatrix, RotationPoint);
                else
                    rotationPoint = GeometryHelper.d(labelRect);
            }

            // For centre-to-point text, the translation moves GeometryHelper.d of boxRect onto
            // rotationPoint; e.g. a box point (50,20) and rotation point (200,100) give an offset
            // of (150,80).
            if (centreToPoint)
            {
                var translation = new Matrix();
                PointF boxCentre = GeometryHelper.d(boxRect);
                translation.Translate(-boxCentre.X, -boxCentre.Y);
                translation.Translate(rotationPoint.X, rotationPoint.Y);
                surface.bv(translation);

                // With NoRotate the image rotation is subtracted from the label angle, so angle 30
                // with rotation 90 yields -60; other modes use the angle alone.
                float textRotation = angle - (ResolveRotationMode() == RotationMode.NoRotate ? rotation : 0f);
                surface.bs(textRotation, rotationPoint);
            }
            else
            {
                // Other labels are first turned by rotation about GeometryHelper.d(labelRect), and
                // text labels that rotate get their own angle about rotationPoint as well.
                surface.bs(rotation, GeometryHelper.d(labelRect));

                if (IsTextLabel() && ResolveRotationMode() != RotationMode.NoRotate)
                    surface.bs(angle, rotationPoint);
            }

            if (IsTextLabel())
            {
                // Bounds are rebuilt from the surface's b9 matrix and cover both the box and the
                // measured text, which differ when auto-sizing is off.
                labelBounds = new TransformedBounds(surface.b9(), boxRect);
                labelBounds.Include(surface.b9(), measuredRect);

                if (LabelType == LabelType.Image)
                {
                    if (Image != null && IsVisible(clientRect, boxRect))
                    {
                        // A same-size copy of Image is drawn with alpha scaled by ImageOpacity
                        // through ColorMatrix.Matrix33; e.g. 0.5 halves each pixel's alpha.
                        Bitmap bitmap = new Bitmap(Image.Width, Image.Height);
                        try
                        {
                            using (Graphics graphics = Graphics.FromImage(bitmap))
                            {
                                ColorMatrix imageOpacity = new ColorMatrix();
                                imageOpacity.Matrix33 = ImageOpacity;
                                ImageAttributes attr = new ImageAttributes();
                                attr.SetColorMatrix(imageOpacity);
                                graphics.DrawImage(Image, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attr);
                            }

                            // The copy follows the image's flips. Horizontal flips on X, vertical
                            // uses Rotate180FlipX, which equals a flip on Y, and both uses a
                            // 180-degree turn.
                            if (image != null)
                            switch (image.FlipState)
                            {
                                case FlipState.doFlipHorizontal:

                                    bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                    break;

                                case FlipState.doFlipVertical:

                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                                    break;

                                case FlipState.doFlipBoth:

                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                    break;
                            }

                            surface.b6(bitmap, boxRect);
                        }
                        finally
                        {
                            if (bitmap != null)
                                bitmap.Dispose();
                        }
                    }
                }
                else if (ShowTextBox)
                {
                    surface.bx(Brush, boxRect);
                    surface.bn(Pen, boxRect);
                }
            }
            else
            {
                // Shape labels draw from a path built by CreatePath from the layout matrix and
                // points, and the path is disposed in finally even if drawing throws.
                var path = CreatePath(surface, image, layoutMatrix, displayMatrix, clientRect.Size, labelRect, layoutPoints);

                try
                {
                    // Bitmap labels fill with a brush built from Pen via ColorConverter.c.
                    // Non-linear shapes fill with Brush, and shutters first add the ComputeBounds
                    // rectangle to the path.
                    if (LabelType == LabelType.Bitmap)
                        surface.by(new SolidBrush(ColorConverter.c(Pen)), path);
                    else if (!IsLinear())
                    {
                        if (m_shutter)
                            path.FillRectangle(ComputeBounds(surface, image, displayMatrix));

                        surface.by(Brush, path);
                    }

                    // Pen width follows zoom only for image-scaled labels with ScalePenWidth, and
                    // the pen is cloned so the Pen property keeps its width; e.g. width 2 at zoom
                    // 1.5 draws at 3.
                    if (ScaleMode == ScaleMode.doLabelScaleImage && ScalePenWidth)
                    {
                        pen = pen.Clone() as Pen;
                        pen.Width *= zoom;
                    }

                    // Shadow is a bit mask over eight offsets; e.g. Shadow 5 sets bits 0 and 2.
                    // Each set bit i strokes the path shifted by ShadowH[i] and ShadowV[i], and
                    // the opposite shift puts the path back before the main stroke.
                    if (Shadow > 0)
                    {
                        var shadowPen = new Pen(ShadowColor, pen.Width);

                        for (int shadowIndex = 0; shadowIndex < 8; shadowIndex++)
                        {
                            if ((Shadow & (1 << shadowIndex)) > 0)
                            {
                                var offset = new Matrix();
                                offset.Translate(ShadowH[shadowIndex], ShadowV[shadowIndex]);
                                var restore = new Matrix();
                                restore.Translate(-ShadowH[shadowIndex], -ShadowV[shadowIndex]);

                                path.ApplyTransform(offset);
                                surface.bz(shadowPen, path);
                                path.ApplyTransform(restore);
                            }
                        }
                    }

                    surface.bz(pen, path);

                    // Arrows and rulers are also filled with the pen's colour after stroking.
                    if (LabelType == LabelType.Arrow || LabelType == LabelType.Ruler)
                        surface.by(new SolidBrush(Pen.Color), path);

                    labelBounds = new TransformedBounds(new Matrix(), path.GetBounds2());
                }
                finally
                {
                    if (path != null)
                        path.Dispose();
                }
            }

            // Shutter labels also widen the bounds to cover the ComputeBounds area.
            if (isShutter)
                labelBounds.Include(new Matrix(), ComputeBounds(surface, image, displayMatrix));

            // Text shadows use the same bit mask: each set bit draws the text in ShadowColor at
            // textRect shifted by ShadowH and ShadowV times shadowScale, which is 1.
            int shadowScale = 1;

            if (m_Shadow > 0)
            {
                var shadowBrush = new SolidBrush(ShadowColor);

                for (int shadowIndex = 0; shadowIndex < 8; shadowIndex++)
                {
                    if ((Shadow & (1 << shadowIndex)) > 0)
                    {
                        var shadowRect = new RectangleF(textRect.X + shadowScale * ShadowH[shadowIndex], textRect.Y + shadowScale * ShadowV[shadowIndex], textRect.Width, textRect.Height);

                        surface.bm(text, font, shadowBrush, shadowRect, StringFormat);
                    }
                }
            }

            // The main text is drawn after its shadows so it lands on top of them.
            surface.bm(text, font, TextBrush, textRect, StringFormat);

            // Selection marks appear only in interactive drawing when SelectMode has an outline,
            // arrow or highlight bit. Text labels use boxRect, while shapes rebuild the path to
            // read its bounds.
            if (interactive && SelectMode != 0 && (SelectMode & (SelectMode.doSelectOutline | SelectMode.doSelectArrow | SelectMode.doSelectHighlight)) > 0)
            {
                RectangleF selectionRect;

                if (IsTextLabel())
                    selectionRect = boxRect;
                else
                {
                    var outline = CreatePath(surface, image, layoutMatrix, displayMatrix, clientRect.Size, labelRect, layoutPoints);

                    try
                    {
                        selectionRect = outline.GetBounds2();
                    }
                    finally
                    {
                        if (outline != null)
                            outline.Dispose();
                    }
                }

                if ((SelectMode & SelectMode.doSelectOutline) > 0)
                    surface.bn(SelectPen, selectionRect);

                if ((SelectMode & SelectMode.doSelectArrow) > 0)
                {
                    // The handles object from surface.b7 receives selectionRect through aj, goes
                    // to DrawHandles, and is disposed afterwards.
                    var handles = surface.b7();

                    try
                    {
                        handles.aj(selectionRect);
                        DrawHandles(surface, handles);
                    }
                    finally
                    {
                        if (handles != null)
                            handles.Dispose();
                    }
                }

                // Highlight passes a freshly built shape path to DrawHandles, so text labels never
                // get it.
                if ((SelectMode & SelectMode.doSelectHighlight) > 0 && !IsTextLabel())
                {
                    var highlight = CreatePath(surface, image, layoutMatrix, displayMatrix, clientRect.Size, labelRect, layoutPoints);

                    try
                    {
                        DrawHandles(surface, highlight);
                    }
                    finally
                    {
                        if (highlight != null)
                            highlight.Dispose();
                    }
                }
            }

            if (ShowAnchor)
            {
                float nearestDistance = float.MaxValue;
                PointF nearest = PointF.Empty;
                // Anchor goes through the matrix for AnchorScaleMode and then back through the GDI
                // inverse of the surface's b9 matrix, so it can be compared with measuredRect.
                PointF anchorPoint = MatrixExtensions.TransformPoint(MatrixExtensions.GetGdiInverse(surface.b9()), MatrixExtensions.TransformPoint(matrices[(int)AnchorScaleMode], Anchor));
                RectangleF target = measuredRect;

                if (!target.IsEmpty)
                {
                    float xFraction = 0.0f;

                    // Steps of 0, 0.5 and 1.0 in each direction test nine points: corners, edge
                    // midpoints and the middle. The 1.1 limit lets the float loop reach 1.0, and
                    // the closest point wins, with ties keeping the first found.
                    while (xFraction < 1.1f)
                    {
                        float yFraction = 0.0f;

                        while (yFraction < 1.1f)
                        {
                            var candidate = new PointF(target.Left + (xFraction * target.Width), target.Top + (yFraction * target.Height));

                            if (GeometryHelper.a(candidate, anchorPoint) < nearestDistance)
                            {
                                nearestDistance = GeometryHelper.a(candidate, anchorPoint);
                                nearest = candidate;
                            }

                            yFraction += 0.5f;
                        }

                        xFraction += 0.5f;
                    }
                }
                else
                    nearest = GeometryHelper.d(labelRect);

                // The connecting line is drawn only when interactive, but both of its ends always
                // enter the bounds.
                if (interactive)
                    surface.br(Pen, anchorPoint, nearest);

                labelBounds.IncludePoint(surface.b9(), anchorPoint);
                labelBounds.IncludePoint(surface.b9(), nearest);
            }

            // surface.b3 is the last surface call, paired with the surface.b2 call made after
            // layout.
            surface.b3();
            return labelBounds;
        }
    }
}
