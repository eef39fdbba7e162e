/*
 * Turns one frame of a DICOM image into display pixels for a destination buffer, and builds the
 * lookup tables used on the way. RenderPixels clips the target to the visible area and fetches
 * source samples through a pixel request. It can replace those samples with a mask-subtracted
 * frame, then fills each clipped row in parallel through a shared RenderState before drawing
 * shutter and overlay bitmaps on top. The lookup table comes from AcquireCache, which reuses
 * lutCache when its description matches and returns a blank state for unchanged output. Otherwise
 * it asks the pool for a shared table only when ValidateRenderState finds no supplied colour
 * table, palette, gamma, explicit table or image-specific modality, VOI or presentation LUT.
 * ScreenLUT reads the same kind of table for a grey ramp of a given depth.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Threading.Tasks;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Reports whether the lookup table for this image may come from the shared pool. It
        /// returns false as soon as any stage would make the table depend on this image, and true
        /// only when none does. The source colour space picks which of the modality, VOI and
        /// presentation stages are checked. A stage counts only if the image reports a LUT count
        /// above zero and that LUT loads from the presentation state.
        /// </summary>
        internal bool ValidateRenderState(DrawType OutputMode, int MinValue, int MaxValue, int Bits, IList<System.Drawing.Color> SuppliedColorTable,
            RenderSource SourceColorspace, bool UserPresentationState, DicomDataSet PresentationState)
        {
            bool useModality = true;
            bool useVoi = true;
            bool usePresentation = true;
            // Nearest, Bilinear and Bicubic check all three stages, Lanczos checks none, and Box
            // checks only the modality stage; any other value keeps all three switched on.
            switch (SourceColorspace)
            {
                case RenderSource.Nearest:
                case RenderSource.Bilinear:
                case RenderSource.Bicubic:
                    useModality = true;
                    useVoi = true;
                    usePresentation = true;
                    break;
                case RenderSource.Lanczos:
                    useModality = false;
                    useVoi = false;
                    usePresentation = false;
                    break;
                case RenderSource.Box:
                    useModality = true;
                    useVoi = false;
                    usePresentation = false;
                    break;
            }

            // A true UserPresentationState drops the modality stage whatever the colour space
            // chose.
            if (UserPresentationState)
            {
                useModality = false;
            }

            int num = ModalityLUT;
            int num2 = VoiLUT;
            int num3 = PresentationLUT;
            // A caller-supplied colour table always needs a private table.
            if (SuppliedColorTable != null)
            {
                return false;
            }

            bool flag2 = useModality && num > 0;
            bool flag3 = useVoi && num2 > 0;
            bool flag4 = usePresentation && num3 > 0;
            // Palette colour images are never given a shared table.
            if (UncompressedPI == "PALETTE COLOR")
            {
                return false;
            }

            // With uncompressed data and a presentation state, using any of the three transforms
            // from that state rules sharing out before any LUT is loaded.
            bool flag5 = IsUncompressed() && PresentationState != null;
            if (flag5 && IsPresentationFeatureUsed(PresentationStateFeatures.ModalityTransform | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform))
            {
                return false;
            }

            DicomDataSet value = GetPresentationState(PresentationState, PresentationStateFeatures.ModalityTransform);
            LookupMapper bx = new LookupMapper();
            // The modality flag survives only if the stage is on, the image reports a LUT, the
            // presentation state supplies one and it loads; a loaded LUT ends the check with
            // false.
            flag2 = flag2 && value != null && bx.LoadFromDataSet(value, Keyword.ModalityLUTSequence, num);
            if (useModality && flag2)
            {
                return false;
            }

            DicomDataSet value2 = GetPresentationState(PresentationState, PresentationStateFeatures.VoiTransform);
            LookupMapper bx2 = new LookupMapper();
            // The VOI stage follows the same rule with the VOI LUT sequence and count.
            flag3 = flag3 && value2 != null && bx2.LoadFromDataSet(value2, Keyword.VOILUTSequence, num2);
            if (useVoi && flag3)
            {
                return false;
            }

            // Gamma other than 1 changes the table per image.
            if (Gamma != 1f)
            {
                return false;
            }

            DicomDataSet value3 = GetPresentationState(PresentationState, PresentationStateFeatures.PresentationTransform);
            LookupMapper bx3 = new LookupMapper();
            // The presentation stage is tested only after the gamma check has passed.
            flag4 = flag4 && bx3.LoadFromDataSet(value3, Keyword.PresentationLUTSequence, num3);
            if (usePresentation && flag4)
            {
                return false;
            }

            // Explicitly assigned tables of any stage force a private table, even when the stages
            // above were switched off by the colour space.
            if (ExplicitModalityLUT != null)
            {
                return false;
            }
            if (ExplicitVOILUT != null)
            {
                return false;
            }
            if (ExplicitPresentationLUT != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the destination buffer with the frame's display pixels and returns it; null means
        /// the image has no size or no bytes per sample. DestPitchBytes is the destination row
        /// pitch and PixelStep the byte distance between destination pixels, both kept on the
        /// RenderState that the row workers read.
        /// </summary>
        internal byte[] RenderPixels(byte[] Pixels, ushort[] WordPixels, Rectangle ScaledBounds,
            DrawType TargetColorspace, Matrix TransformationMatrix, Rectangle ClientRectangle,
            int DestPitchBytes, int PixelStep, int Bits, IList<System.Drawing.Color> SuppliedColorTable,
            bool Interpolate, RenderSource SourceColorspace, int FrameIndex, bool MaskVisible, bool SmoothContours,
            bool PreferD3D = false)
        {
            RenderState helper = new RenderState();
            helper.Owner = this;
            helper.Bytes4 = Pixels;
            helper.Shorts = WordPixels;
            helper.Kind = TargetColorspace;
            helper.Width2 = DestPitchBytes;
            helper.Height = PixelStep;
            // A FrameIndex of -1 selects the image's current frame.
            helper.Stride = FrameIndex;
            if (helper.Stride == -1)
            {
                helper.Stride = Frame;
            }

            Matrix matrix = MatrixExtensions.CloneMatrix(TransformationMatrix, true);
            // The area to draw is the part of ScaledBounds inside both the image's display
            // rectangle and the client area, where the client area is first cut to the transformed
            // image bounds.
            Rectangle rectangle = GetDisplayRectangle(matrix);
            Rectangle rect = Rectangle.Intersect(ScaledBounds, rectangle);
            ClientRectangle = Rectangle.Intersect(ClientRectangle,
                MatrixExtensions.TransformRectangle(TransformationMatrix, new Rectangle(Point.Empty, Size), true));
            rect.Intersect(ClientRectangle);
            // The caller's choice is recorded here, before Interpolate may be switched off for
            // masks or cine, and later decides the half-pixel offset.
            bool flag = !Interpolate;
            if (Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0)
            {
                return null;
            }

            // When the caller gives no buffer, one of pitch times ScaledBounds height bytes is
            // allocated, e.g. 2048 × 512 = 1,048,576 bytes.
            if (helper.Bytes4 == null && helper.Shorts == null)
            {
                helper.Bytes4 = DicomUtilities.CreateByteArray((long)helper.Width2 * (long)ScaledBounds.Height);
            }

            PixelRequest pixelRequest = DataSet.CreatePixelRequest(TransformationMatrix, helper.Stride,
                PreferD3D ? RequestType.D3D : RequestType.GDI);
            // Without a pixel request, or later without a window, the buffer is returned as
            // supplied or allocated, with nothing drawn.
            if (pixelRequest == null)
            {
                return helper.Bytes4;
            }

            if (helper.Kind == DrawType.MONO8 || helper.Kind == DrawType.MONO16 ||
                helper.Kind == DrawType.MONO32)
            {
                pixelRequest.Components = 1;
            }

            float slope;
            float num3;
            if (!TryGetWindow(out slope, out num3, PreferD3D))
            {
                return helper.Bytes4;
            }

            if (SuppliedColorTable == null)
            {
                SuppliedColorTable = ColourTable;
            }

            // With DicomGlobal.RenderException set, a missing required attribute throws instead of
            // rendering. Each tag packs the group into its high 16 bits and the element into its
            // low 16, so 0x00280010 splits into group 0x0028 and element 0x0010.
            if (DicomGlobal.RenderException)
            {
                foreach (uint tag in new uint[] { 0x00280010u, 0x00280011u, 0x00280101u, 0x7FE00010u })
                {
                    ushort group = (ushort)(tag >> 16);
                    ushort element = (ushort)(tag & 0xFFFFu);
                    if (!DataSet[(int)group, (int)element].Exists)
                    {
                        throw new DicomException(2, (long)group, (long)element);
                    }
                }
            }

            int byteAllocation = DataSet.Bytes;
            DicomDataSet presentationState = GetPresentationStateFor(helper.Stride);
            if (presentationState == null || !IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
            {
                pixelRequest.GetDrawSize(DataSet);
            }
            else
            {
                _ = ApplyStretch(presentationState).Size;
            }

            int num4 = pixelRequest.GetDrawSize(DataSet).Width;
            int num5 = pixelRequest.GetDrawSize(DataSet).Height;

            // Pitch is the bytes per pixel over all samples, e.g. 2 bytes × 3 planes = 6.
            helper.Pitch = DataSet.Bytes * DataSet.Planes;
            helper.Mode = DataSet.GetDrawType();
            int top = rect.Top;
            int bottom = rect.Bottom;
            int left = rect.Left;
            int right = rect.Right;
            int num12 = bottom - top;
            helper.Gain = right - left;
            helper.ShortRows = null;
            helper.UIntRows = null;
            bool flagVar24 = false;
            int num15;
            int num16;
            // num15 is the source row step and num16 the step between pixels. Planar data keeps
            // each sample in its own plane, so pixels are one apart and StartRow gets a whole
            // plane (width × height). Interleaved data steps by Pitch and its samples sit one
            // apart.
            if (DataSet.PlanarConfig > 0)
            {
                num15 = num4;
                num16 = 1;
                helper.StartRow = num4 * num5;
            }
            else
            {
                num15 = num4 * helper.Pitch;
                num16 = helper.Pitch;
                helper.StartRow = 1;
            }

            // Except for unchanged output, steps are turned from bytes into samples: 16-bit
            // interleaved RGB 512 wide gives 3072 and 6 bytes, then 1536 and 3 samples.
            if (helper.Kind != DrawType.UNCHANGED)
            {
                num15 /= DataSet.Bytes;
                num16 /= DataSet.Bytes;
            }

            Size destSize = pixelRequest.GetDrawSize(DataSet);
            DicomMaskRange maskRange = GetMaskRange(helper.Stride);
            // With a visible mask range, the contrast frames and the mask frames are each averaged
            // into a 12-bit Gain × num12 buffer that covers only the clipped rectangle. Their
            // difference becomes the 16-bit source for the rest of the render.
            if (maskRange != null && MaskVisible)
            {
                ushort[] array = DicomUtilities.CreateUShortArray((long)helper.Gain * (long)num12);
                ushort[] array2 = DicomUtilities.CreateUShortArray((long)helper.Gain * (long)num12);
                Rectangle destinationBounds = new Rectangle(0, 0, helper.Gain, num12);
                // Moving the clip's top-left corner to the origin makes the averaged frames fit
                // the small buffers.
                matrix.Translate(-left, -top, MatrixOrder.Append);
                AverageFramePixels(RenderSource.Box, destinationBounds, DrawType.MONO16, array2,
                    12, maskRange.ContrastFrames, false, matrix, PreferD3D);
                // Prepending the shift moves only where the mask frames are sampled in source
                // coordinates.
                matrix.Translate(maskRange.MaskShift.X, maskRange.MaskShift.Y, MatrixOrder.Prepend);
                AverageFramePixels(RenderSource.Box, destinationBounds, DrawType.MONO16, array, 12,
                    maskRange.MaskFrames, false, matrix, PreferD3D);
                helper.ShortRows = DicomUtilities.CreateUShortArray((long)helper.Gain * (long)num12);
                // A fraction of 1 subtracts the mask fully; otherwise only that share is taken
                // off, e.g. contrast 1000, mask 400 and fraction 0.5 give 1000 − 200 = 800.
                if (maskRange.MaskFraction == 1f)
                {
                    for (int i = 0; i < helper.Gain * num12; i++)
                    {
                        helper.ShortRows[i] = (ushort)(array2[i] - array[i]);
                    }
                }
                else
                {
                    for (int j = 0; j < array2.Length; j++)
                    {
                        helper.ShortRows[j] =
                            (ushort)(array2[j] - (short)((float)(int)array[j] * maskRange.MaskFraction));
                    }
                }

                // From here the subtracted buffer is the source. Samples are 16-bit, a plain
                // translation back to the clip corner replaces the view transform, smoothing is
                // off, pixels are one sample apart with Gain samples per row, and flagVar24 is
                // passed on to the table lookup.
                helper.Mode = DrawType.MONO16;
                byteAllocation = 2;
                matrix = new Matrix();
                Interpolate = false;
                matrix.Translate(left, top);
                num15 = helper.Gain;
                num16 = 1;
                helper.StartRow = 1;
                flagVar24 = true;
                destSize = new Size(helper.Gain, num12);
            }

            // Destination positions are taken back into the source with this inverse, both for
            // sampling and for the source area requested below.
            Matrix matrix2 = MatrixExtensions.GetGdiInverse(matrix);
            // Cine playback turns smoothing off unless CineSmoothing is set.
            if (!CineSmoothing && CineMode != 0)
            {
                Interpolate = false;
            }

            // If the smoothed draw succeeds, it has filled the buffer and the per-row path below
            // is skipped.
            if (Interpolate && TrySmoothDraw(helper.Bytes4, helper.Shorts, matrix, rect, SourceColorspace, ScaledBounds,
                    helper.Mode, helper.Kind, helper.Width2, helper.Height, Bits, helper.Stride,
                    SuppliedColorTable, Interpolate, MaskVisible, pixelRequest))
            {
                return helper.Bytes4;
            }

            if (helper.Kind == DrawType.UNCHANGED)
            {
                helper.Mode = DrawType.UNCHANGED;
            }

            helper.EndRow = helper.StartRow * 2;
            // An empty clip leaves the buffer as it is.
            if (helper.Gain == 0 || num12 == 0)
            {
                return helper.Bytes4;
            }

            // Grey output with a non-default window switches to the palette modes, so each sample
            // goes through the table.
            helper.LookupSource = AcquireCache(helper.Kind, Bits, SuppliedColorTable, SourceColorspace, byteAllocation,
                presentationState, flagVar24);
            if (!helper.LookupSource.IsDefaultWindow() && helper.Mode == DrawType.MONO8)
            {
                helper.Mode = DrawType.PALETTE8;
            }

            if (!helper.LookupSource.IsDefaultWindow() && helper.Mode == DrawType.MONO16)
            {
                helper.Mode = DrawType.PALETTE16;
            }

            // Source coordinates are scaled by the pixel request's zoom. Without interpolation, a
            // half-pixel offset is prepended so each destination pixel samples at its centre.
            Matrix matrix3 = matrix2.Clone();
            matrix3.Scale(pixelRequest.Zoom, pixelRequest.Zoom, MatrixOrder.Append);
            if (flag)
            {
                matrix3.Translate(0.5f, 0.5f, MatrixOrder.Prepend);
            }

            Point[] array3;
            Point[] array4;
            // The per-row offsets and strides go into the RenderState for the row workers, and the
            // two point arrays are kept for overlay drawing.
            ResolveCachedGeometry(out helper.Offsets, out helper.Strides, out array3, out array4, left, top, num16,
                num15, helper.Gain, num12, matrix3, false, destSize);
            // The source area fetched is the clip grown by one pixel on each side, mapped back to
            // the source and kept within the image size; it must be set before the pixels are read
            // below.
            Rectangle rc = rect;
            rc.Inflate(1, 1);
            Rectangle rectangle2 = MatrixExtensions.TransformRectangle(matrix2, rc, true);
            pixelRequest.Area = DicomUtilities.NormalizeRectangle(rectangle2, Size);
            // Flags is the byte offset of the clip's corner in the destination, e.g. a clip at
            // (10, 5) inside bounds at (0, 0) with pitch 2048 and step 4 gives 5 × 2048 + 10 × 4 =
            // 10280.
            helper.Flags = (top - ScaledBounds.Y) * helper.Width2 +
                           (left - ScaledBounds.X) * helper.Height;
            // The NoMainRender override stops before any pixels are read or drawn.
            if (DataSet.Overrides.ContainsKey("NoMainRender"))
            {
                return helper.Bytes4;
            }

            helper.ByteRows = null;
            // Source samples are read at the width the mode needs, and the 16-bit modes keep the
            // mask-subtracted rows when present.
            switch (helper.Mode)
            {
                case DrawType.RGB:
                case DrawType.BGR:
                case DrawType.YBR:
                case DrawType.PALETTE8:
                case DrawType.MONO8:
                case DrawType.UNCHANGED:
                case DrawType.YBR_ICT:
                case DrawType.YBR_RCT:
                    helper.ByteRows = GetBytePixels(helper.Stride, pixelRequest);
                    break;
                case DrawType.PALETTE16:
                case DrawType.MONO16:
                case DrawType.RGB16:
                    if (helper.ShortRows == null)
                    {
                        helper.ShortRows = GetUShortPixels(helper.Stride, pixelRequest);
                    }
                    break;
                case DrawType.MONO32:
                    if (helper.UIntRows == null)
                    {
                        helper.UIntRows = GetUIntPixels(helper.Stride, pixelRequest);
                    }
                    break;
            }

            // Each clipped row is rendered in parallel from the shared RenderState, which is fully
            // set up at this point.
            System.Threading.Tasks.Parallel.For(0, num12, line => helper.RenderSlice(line));

            // Marks which of the 16 overlay groups have been drawn, so the visible-overlay pass
            // below skips them.
            bool[] flagVar25 = new bool[16];
            DicomDataSet overlays = GetPresentationState(presentationState, PresentationStateFeatures.Overlays);
            DicomAttribute dicomAttribute = overlays.GetAttributeByKeyword(Keyword.ShutterShape);
            // Scales an 8-bit grey up to the output depth, e.g. 12 bits gives 1 << 4 = 16 and 8
            // bits gives 1.
            int num18 = Math.Max(1, 1 << Bits - 8);
            // A bitmap shutter is drawn from its overlay group, in grey at the high byte of the
            // shutter presentation value; group 24578 marks slot (24578 − 24576) / 2 = 1.
            if (ShowShutter && dicomAttribute.ExistsWithValue && dicomAttribute.String.IndexOf("BITMAP") > -1)
            {
                ushort num19 = overlays.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).GetFirstUInt16();
                byte b = (byte)(overlays.GetAttributeByKeyword(Keyword.ShutterPresentationValue).GetFirstUInt16() >> 8);
                RenderOverlay(helper.Kind, helper.Bytes4, helper.Flags, helper.Offsets, helper.Strides, array3, array4, helper.Gain, num12, helper.Width2, helper.Height, num19, overlays,
                    DataSet, b * num18, Color.FromArgb(255, b, b, b), helper.Pitch, helper.Stride);
                flagVar25[(num19 - 24576) / 2 % 16] = true;
            }

            // Each entry is matched by label against the 16 even overlay groups from 24576 to
            // 24606 at element 4097, and every match is drawn with that entry's value and colour.
            DataSetWrapper enumerator = new DataSetWrapper(overlays);
            while (enumerator.Next() != null)
            {
                for (ushort num20 = 24576; num20 < 24608; num20 += 2)
                {
                    DicomAttribute dicomAttribute2 = overlays.GetAttributeByTag(num20, (ushort)4097);
                    if (dicomAttribute2.ExistsWithValue && dicomAttribute2.String == enumerator.Label)
                    {
                        RenderOverlay(helper.Kind, helper.Bytes4, helper.Flags, helper.Offsets, helper.Strides, array3, array4, helper.Gain, num12, helper.Width2, helper.Height, num20, overlays,
                            DataSet, (byte)(enumerator.Value >> 8) * num18, enumerator.ShutterColor, helper.Pitch, helper.Stride);
                        flagVar25[(num20 - 24576) / 2 % 16] = true;
                    }
                }
            }

            // Without a presentation state, overlays switched on in OverlayVisible and not yet
            // drawn use OverlayColour, with its grey level scaled to the output depth.
            if (presentationState == null)
            {
                for (int k = 0; k < 16; k++)
                {
                    if (!flagVar25[k] && OverlayVisible[k])
                    {
                        RenderOverlay(helper.Kind, helper.Bytes4, helper.Flags, helper.Offsets, helper.Strides, array3, array4, helper.Gain, num12, helper.Width2, helper.Height, (ushort)(24576 + k * 2),
                            overlays, DataSet, DicomUtilities.ToGrayByte(OverlayColour[k]) * num18, OverlayColour[k],
                            helper.Pitch, helper.Stride);
                    }
                }
            }

            return helper.Bytes4;
        }

        /// <summary>
        /// Returns the green channel of the grey lookup table for the given depth: bytes up to 8
        /// bits and 16-bit words above. It is built with no colour table, nearest sampling and no
        /// presentation state.
        /// </summary>
        protected Array ScreenLUT(int Bits)
        {
            DrawType drawType;
            DisplayState bw;
            if (Bits <= 8)
            {
                drawType = DrawType.MONO8;
            }
            else
            {
                drawType = DrawType.MONO16;
            }

            bw = AcquireCache(drawType, Bits, null, RenderSource.Nearest, DataSet.Bytes,
                null, false);
            if (drawType == DrawType.MONO8)
            {
                return bw.GetGreenBytes();
            }
            return bw.GetGreenWords();
        }

        /// <summary>
        /// Finds the display lookup state for a render. A fresh state describing the request is
        /// built first and serves as the key: an equal lutCache is returned as it is, otherwise the
        /// cache is dropped.
        /// </summary>
        private DisplayState AcquireCache(DrawType OutputMode, int Bits, IList<System.Drawing.Color> SupplementaryLUT, RenderSource SourceColorspace, int Bytes, DicomDataSet PresentationState, bool InvertLUT = false)
        {
            DisplayState bw = new DisplayState();
            bw.LoadFromImage(this, OutputMode, Bits, SourceColorspace, InvertLUT, PresentationState);
            DisplayState bw2 = null;
            if (lutCache != null && lutCache.CompareTo(bw) == 0)
            {
                return lutCache;
            }
            lutCache = null;
            // Unchanged output needs no table, so an empty state is returned.
            if (OutputMode == DrawType.UNCHANGED)
            {
                return new DisplayState();
            }
            // The full sample range runs from 0 to 2^(8 × Bytes) − 1, e.g. 65535 for two bytes;
            // when the state may be shared, the pool is asked first.
            bool valid = ValidateRenderState(OutputMode, 0, (1 << Bytes * 8) - 1, Bits, SupplementaryLUT, SourceColorspace, InvertLUT, PresentationState);
            if (valid)
            {
                bw2 = DisplayState.AcquireFromPool(bw);
            }
            // Without a shareable or pooled table, the request state itself is filled from the
            // image and returned.
            if (bw2 == null)
            {
                bw2 = bw;
                bw2.ApplyImage(this, OutputMode, 0, (1 << Bytes * 8) - 1, Bits, SupplementaryLUT, SourceColorspace, InvertLUT, PresentationState, valid);
            }
            return bw2;
        }
    }
}
