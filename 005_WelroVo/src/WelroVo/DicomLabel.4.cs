/*
 * Draws one label onto an IDrawingSurface and returns the transformed rectangle it covers, or null
 * when no layout can be found. DrawLabel picks a transform from the supplied matrix array by scale
 * mode and, in image-scale mode, builds a second transform that counter-rotates the label against
 * the image. It then measures and positions formatted text, or builds a path for graphic labels.
 * It rotates the surface, paints the label, selection trackers and anchor line, and collects
 * bounds. When draw is false the same layout and bounds are computed but nothing is painted, so
 * callers can use it for hit areas.
 */
namespace WelroVo
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;

    public partial class DicomLabel
    {
        #region Drawing

        internal TransformedRect DrawLabel(IDrawingSurface G, Matrix[] mat, Rectangle Surface, DicomImage image, bool draw, DicomLabel anchor)
        {
            RectangleF rect;
            PointF[] points;
            float angle;
            Matrix m;
            Matrix ma;
            float rotation;
            TransformedRect ret;
            Matrix add;
            bool doRotate;
            PointF[] rulerPoints;
            RectangleF posn;
            RectangleF textBox;
            Font f;
            Pen p;
            String s;
            RectangleF msArea;
            RectangleF border;
            float scale;
            float zoom;
            PointF rotateAt;
            float h;
            StringAlignment oldAlign;
            int shadowScale;

            // A failed layout returns before G.Save, so no surface state is pushed that would need
            // restoring.
            if (!TryGetLayout(image, Surface.Size, out rect, out points, out angle)) return null;

            G.Save();
            // The effective scale mode is cast to an index into mat; mat[1] is kept as ma and
            // mat[3] is read for cell scaling, so callers must supply at least four matrices.
            m = MatrixExtensions.CloneMatrix(mat[(int)GetEffectiveScaleMode()], true);
            ma = mat[1];

            // Reference lines ignore their own layout and span the whole surface starting at the
            // origin.
            if (LabelType == Enums.LabelType.ReferenceLine)
                rect = new RectangleF(PointF.Empty, Surface.Size);

            rotation = 0f;
            ret = new TransformedRect(m, rect);
            add = m.Clone();
            doRotate = false;

            // In image-scale mode, add is m plus a rotation by m's own angle about the rect
            // centre. The sign depends on vertical flip and on InvertMatrix(m). The rotation sits
            // between a vertical scale by 1/zoom and one by zoom, so it is applied in unzoomed
            // proportions.
            if (ScaleMode == Enums.ScaleMode.doLabelScaleImage)
            {
                if (image != null && IsFormatted())
                    doRotate = RotationMode == Enums.RotationMode.CentreToRotationPoint;

                rotation = PointRotator.GetAngle(m, (image != null && image.FlipState.HasFlag(Enums.FlipState.doFlipVertical)) ? -1 : 1);

                if (image != null)
                    zoom = image.CurrentImageZoom(true, false, -1);
                else
                    zoom = 1;

                MatrixExtensions.ScaleAround(add, 1f, 1 / zoom, PointRotator.Centre(rect));
                add.RotateAt(rotation * (MatrixExtensions.InvertMatrix(m) ? 1 : -1), PointRotator.Centre(rect));
                MatrixExtensions.ScaleAround(add, 1f, zoom, PointRotator.Centre(rect));

                // Each flip matrix mirrors about the rect centre, not the origin. For example,
                // with Left=10 and Right=50, x maps to 60-x, so 10 becomes 50 and 30 stays at 30.
                if (doRotate)
                {
                    if (image.FlipState.HasFlag(Enums.FlipState.doFlipHorizontal))
                        add.Multiply(new Matrix(-1, 0, 0, 1, rect.Left + rect.Right, 0));

                    if (image.FlipState.HasFlag(Enums.FlipState.doFlipVertical))
                        add.Multiply(new Matrix(1, 0, 0, -1, 0, rect.Top + rect.Bottom));
                }
            }

            rulerPoints = null;

            if (points != null)
                if (points.Length > 0)
                {
                    // The points are cloned so that transforming them through add leaves the
                    // layout's own points untouched.
                    rulerPoints = points.Clone() as PointF[];

                    PointRotator.Transform(add, rulerPoints);
                }

            // posn is the label rectangle in add's space; the text box, border and measured area
            // all start from it.
            posn = MatrixExtensions.TransformRectangleF(add, rect, IsFormatted());

            f = this.Font;
            p = Pen;
            s = "";
            textBox = posn;
            border = posn;
            msArea = posn;

            // Cell-scaled labels take their zoom from mat[3]; every other mode uses the chosen
            // matrix m. The result scales font size and pen width below.
            if (GetEffectiveScaleMode() == Enums.ScaleMode.doLabelScaleCell)
            {
                scale = DicomGlobal.Zoom(mat[3]);
            }
            else
            {
                scale = DicomGlobal.Zoom(m);
            }

            if (IsFormatted())
            {
                // SetDetails produces the text to draw.
                s = SetDetails(image, ma, Surface.Size, anchor);

                // A font from Fonts replaces Font only when FontIndex is a valid index and names a
                // different font.
                if (FontIndex != -1)
                    if (Fonts != null)
                        if (FontIndex < Fonts.Count)
                            if (Font != Fonts[FontIndex])
                                Font = Fonts[FontIndex];

                // A zero-width rectangle is given half the surface width, so text still has room
                // to wrap.
                if (posn.Width == 0)
                    posn.Width = Surface.Width / 2;

                if (ScaleFontSize)
                    f = new Font(f.FontFamily, Math.Max(this.Font.Size * scale, DicomGlobal.MinFontSize), f.Style);

                CharacterRange[] ranges = new CharacterRange[] {
                        new CharacterRange(0, s.Length),   // mark everything
                    };

                // One character range covers the whole string, so the measurement returns a single
                // region around all the text.
                StringFormat.SetMeasurableCharacterRanges(ranges);

                textBox = posn;

                // The text box is stretched 4095 units taller so text is never clipped vertically.
                // It is shifted so the edge matching LineAlignment stays put. For example, with
                // Y=100, Height=20 and Far alignment, Y becomes -3995 and the bottom stays at 120.
                h = 4095;

                textBox.Height += h;

                oldAlign = this.StringFormat.LineAlignment;

                switch (oldAlign)
                {
                    case StringAlignment.Far:
                        textBox.Y -= h;
                        break;

                    case StringAlignment.Center:
                        textBox.Y -= h / 2;
                        break;
                }

                textBox = PointRotator.Normalise(textBox);
                // The margin shrink is capped at half of each dimension, so a box 10 wide with
                // Margin 8 shrinks by 5 per side to width 0 rather than going negative.
                textBox.Inflate(-Math.Min(textBox.Width / 2, Margin), -Math.Min(textBox.Height / 2, Margin));

                // Empty text skips measuring and yields a zero-size area at the text box corner,
                // which the anchor code later treats as empty.
                if (s != "")
                    msArea = G.MeasureString(s, f, textBox, StringFormat);
                else
                    msArea = new RectangleF(textBox.Location, Size.Empty);

                // Each axis of the border follows the measured text plus Margin when that axis is
                // auto-sized; otherwise it keeps posn's edges.
                border = RectangleF.FromLTRB(
                                        AutoSizeMode.HasFlag(Enums.AutoSizeMode.AutoSizeWidth) ? msArea.Left - Margin : posn.Left,
                                        AutoSizeMode.HasFlag(Enums.AutoSizeMode.AutoSizeHeight) ? msArea.Top - Margin : posn.Top,
                                        AutoSizeMode.HasFlag(Enums.AutoSizeMode.AutoSizeWidth) ? msArea.Right + Margin : posn.Right,
                                        AutoSizeMode.HasFlag(Enums.AutoSizeMode.AutoSizeHeight) ? msArea.Bottom + Margin : posn.Bottom
                        );

                // The rotation centre is picked from the label rectangle, the measured text, the
                // border, or RotationPoint mapped through add; any other value throws.
                switch (RotationCentre)
                {
                    case Enums.RotationCentre.LabelCentre:
                        rotateAt = PointRotator.Centre(posn);
                        break;

                    case Enums.RotationCentre.TextCentre:
                        rotateAt = PointRotator.Centre(msArea);
                        break;

                    case Enums.RotationCentre.AutoSizeCentre:
                        rotateAt = PointRotator.Centre(border);
                        break;

                    case Enums.RotationCentre.SpecifiedPoint:
                        rotateAt = MatrixExtensions.TransformPoint(add, RotationPoint);
                        break;

                    default:
                        throw new Exception("Internal Error - RotationCentre");
                }

                // The centre is taken back out of add's space and into m's space. For
                // SpecifiedPoint the net effect is RotationPoint transformed by m alone.
                rotateAt = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(add), rotateAt);

                rotateAt = MatrixExtensions.TransformPoint(m, rotateAt);
            }
            else if (RotationCentre == Enums.RotationCentre.SpecifiedPoint)
            {
                rotateAt = MatrixExtensions.TransformPoint(m, RotationPoint);
            }
            else
            {
                rotateAt = PointRotator.Centre(posn);
            }

            if (doRotate)
            {
                // With doRotate, the surface is only translated so that the border centre lands on
                // rotateAt; no rotation is added here.
                Matrix moveToC = new Matrix();
                moveToC.Translate(-PointRotator.Centre(border).X, -PointRotator.Centre(border).Y);
                moveToC.Translate(rotateAt.X, rotateAt.Y);
                G.MultiplyTransform(moveToC);
            }
            else
            {
                // Otherwise, G.Scale is applied with the counter-rotation about posn's centre,
                // then with the layout angle about rotateAt. In NoRotate mode the counter-rotation
                // is subtracted from that angle.
                G.Scale(rotation, PointRotator.Centre(posn));
                G.Scale(angle - (ResolveRotationMode() == Enums.RotationMode.NoRotate ? rotation : 0f), rotateAt);
            }

            // The returned bounds are read after the surface transform is set, so they cover both
            // the border and the measured text as finally placed.
            ret = new TransformedRect(G.GetTransform(), border);
            ret.Include(G.GetTransform(), msArea);

            if (isShutter)
            {
                // Shutters also include their unbounded rectangle under an identity matrix.
                ret.Include(new Matrix(), UnboundedRect(G, image, ma));
            }

            shadowScale = 1;

            if (draw)
            {
                if (IsFormatted())
                {
                    // The background is filled before the shadows and text so that both paint over
                    // it.
                    G.FillRectangle(Brush, border);

                    if (m_Shadow > 0)
                    {
                        Brush shadowBrush = new SolidBrush(ShadowColor);

                        // Each set bit among the low eight of Shadow draws one copy of the text,
                        // offset by that bit's ShadowH and ShadowV entries, before the main text
                        // is drawn on top.
                        for (int j = 0; j < 8; j++)
                        {
                            if ((Shadow & (1 << j)) > 0)
                            {
                                RectangleF pos1 = new RectangleF(textBox.X + shadowScale * ShadowH[j], textBox.Y + shadowScale * ShadowV[j], textBox.Width, textBox.Height);

                                G.DrawString(s, f, shadowBrush, pos1, this.StringFormat);
                            }
                        }
                    }

                    G.DrawString(s, f, TextBrush, textBox, this.StringFormat);

                    if (ShowTextBox)
                        G.DrawRectangle(Pen, border);
                }
                else if (LabelType == Enums.LabelType.Image)
                {
                    if (Image != null)
                    {
                        // The image is fitted inside posn by the smaller of the two ratios,
                        // keeping its aspect. For example, posn 100x50 and a 200x200 image give
                        // ratios 0.25 and 0.5; 0.25 is used, so it draws at 50x50.
                        var scale1 = posn.Height / Image.Height;

                        float scalex = posn.Width / Image.Width;
                        float scaley = Math.Min(scale1, scalex);

                        G.DrawImageRect(Image, new RectangleF(posn.Location, new SizeF(Image.Width * scaley, Image.Height * scaley)));
                    }
                }
                else if (IsVisibleIn(Surface))
                {
                    using (GraphicsPath2 path = BuildGraphics(G, image, add, ma, Surface.Size, posn, rulerPoints))
                    {
                        if (LabelType == Enums.LabelType.Bitmap)
                        {
                            // Bitmap labels are filled with the pen colour and get no outline.
                            G.FillPath(new SolidBrush(PenAttributes.GetColor(Pen)), path);
                        }
                        else
                        {
                            if (!IsLinear())
                            {
                                // For shutters the unbounded rectangle is added to the path before
                                // it is filled with Brush.
                                if (m_shutter)
                                    path.AddOuterRectangle(UnboundedRect(G, image, ma));

                                G.FillPath(Brush, path);
                            }

                            if (LabelType == Enums.LabelType.Arrow)
                                G.FillPath(new SolidBrush(Pen.Color), path);

                            if (ScalePenWidth || ScaleMode != Enums.ScaleMode.doLabelScaleImage)
                            {
                                // The pen is cloned before its width is scaled, so the shared Pen
                                // keeps its width for later draws.
                                p = p.Clone() as Pen;
                                p.Width *= scale;
                            }

                            if (Shadow > 0)
                            {
                                Pen shadowPen = new Pen(ShadowColor, p.Width);

                                for (int j = 0; j < 8; j++)
                                {
                                    if ((Shadow & (1 << j)) > 0)
                                    {
                                        Matrix shadow = new Matrix();
                                        shadow.Translate(ShadowH[j], ShadowV[j]);
                                        Matrix shadowb = new Matrix();
                                        shadowb.Translate(-ShadowH[j], -ShadowV[j]);

                                        // The shared path is shifted for each shadow and shifted
                                        // back straight away, so the final stroke uses the
                                        // unshifted path.
                                        path.Transform(shadow);
                                        G.BufferFactory(shadowPen, path);
                                        path.Transform(shadowb);
                                    }
                                }
                            }

                            G.BufferFactory(p, path);
                        }

                        // Rulers replace the returned bounds with the path's bounds under an
                        // identity matrix, dropping the earlier border and text bounds.
                        if (LabelType == Enums.LabelType.Ruler)
                            ret = new TransformedRect(new Matrix(), path.GetBounds());
                    }
                }

                ///////////////
                //
                // Selection Tracker
                //

                if (((int)SelectMode != 0) && ((SelectMode & (Enums.SelectMode.TrackerBounds | Enums.SelectMode.ParentBounds | Enums.SelectMode.TrackerAnchors)) > 0))
                {
                    // The selection rectangle is the border for text labels and the rebuilt path's
                    // bounds for graphic labels. Tracker anchors are only drawn for graphic
                    // labels.
                    RectangleF pr;

                    if (IsFormatted())
                    {
                        pr = border;
                    }
                    else
                    {
                        using (GraphicsPath2 path = BuildGraphics(G, image, add, ma, Surface.Size, posn, rulerPoints))
                        {
                            pr = path.GetBounds();
                        }
                    }

                    if ((SelectMode & Enums.SelectMode.ParentBounds) > 0)
                    {
                        G.DrawRectangle(SelectPen, pr);
                    }

                    if ((SelectMode & Enums.SelectMode.TrackerBounds) > 0)
                    {
                        using (var tracker = G.GetPath())
                        {
                            tracker.AddRectangle(pr);
                            DrawHandles(G, tracker);
                        }
                    }

                    if ((SelectMode & Enums.SelectMode.TrackerAnchors) > 0)
                    {
                        if (!IsFormatted())
                        {
                            using (var tracker = BuildGraphics(G, image, add, ma, Surface.Size, posn, rulerPoints))
                            {
                                DrawHandles(G, tracker);
                            }
                        }
                    }
                }
            }

            ///////////////
            //
            // Anchor
            //

            if (ShowAnchor)
            {
                float mina = float.MaxValue;
                PointF anch = System.Drawing.PointF.Empty;

                // The anchor point is mapped through its own scale-mode matrix, then through the
                // inverse of the current surface transform, so it shares the label's local drawing
                // space.
                var anchor1 = MatrixExtensions.TransformPoint(
                                                  MatrixExtensions.GetInverse(G.GetTransform()),
                                                  MatrixExtensions.TransformPoint(
                                                          mat[(int)AnchorScaleMode],
                                                          this.Anchor
                                                  )
                                      );

                var bounds1 = msArea;

                if (bounds1.IsEmpty)
                {
                    anch = PointRotator.Centre(posn);
                }
                else
                {
                    // c and d each take 0, 0.5 and 1; the 1.1 bound keeps 1 in the loop. This
                    // tests the nine corners, edge midpoints and centre of the text area. The
                    // strict comparison keeps the first of equally near points.
                    for (float c = 0; c < 1.1f; c += 0.5f)
                    {
                        for (float d = 0; d < 1.1f; d += 0.5f)
                        {
                            var p2 = new PointF(bounds1.Left + c * bounds1.Width, bounds1.Top + d * bounds1.Height);

                            if (PointRotator.Distance(p2, anchor1) < mina)
                            {
                                mina = PointRotator.Distance(p2, anchor1);
                                anch = p2;
                            }
                        }
                    }
                }

                // The connector is drawn only when painting, but both of its ends are always added
                // to the returned bounds.
                if (draw)
                    G.DrawCurve(Pen, anchor1, anch);

                ret.IncludePoint(G.GetTransform(), anchor1);
                ret.IncludePoint(G.GetTransform(), anch);
            }

            // This restores the surface state saved at the start.
            G.Restore();

            return ret;
        }

        #endregion
    }
}
