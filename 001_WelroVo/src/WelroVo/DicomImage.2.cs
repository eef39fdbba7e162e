/*
 * Renders one image frame into a caller-supplied or newly allocated pixel buffer, and builds the
 * lookup state that maps stored sample values to output values. Render first narrows the requested
 * area to the displayed part of the image and tries to satisfy it from the pixel cache. Otherwise
 * it builds a pixel request, works out source strides and optional mask subtraction, and tries a
 * smoothed render. If that is not done, it maps output pixels back to source offsets and converts
 * them on one or more worker threads. Shutter and overlay planes are then drawn over the result.
 * CreateBuffer and ScreenLUT both obtain their conversion state the same way, reusing a cached or
 * interned instance when the settings match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Internal;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;

namespace WelroVo
{
  public partial class DicomImage : IDisposable
  {
    /// <summary>
    /// Gets internal rendered buffer for an image frame.
    /// </summary>
    /// <param name="dest">Byte[] destination to write picture into or null</param>
    /// <param name="dest16">UInt16[] destination for 16 bit version of image if neccessary</param>
    /// <param name="area">The area within the rendered image that you require</param>
    /// <param name="outType">What you want each 4 byte piel in dest to contain</param>
    /// <param name="matrix">The matrix used top appky translate/rotate/zoom to the image</param>
    /// <param name="clip">THe area of the image to actually apply the matrix to, usually the
    /// whole image regardless if you want to get help outside of an existing cache.</param>
    /// <param name="pixelSpacing">The pixel spcing in the x axis, used for smoothing</param>
    /// <param name="bytesPerRow">the number of bytes in each dest row</param>
    /// <param name="bytesPerPixel">The number of bytes per pixel in dest</param>
    /// <param name="x16">For Int16 dest whether to get sign or unsigned semantics</param>
    /// <param name="frameToDraw">The index of the frame to extract</param>
    internal PixelBuffer Render(byte[] dest, ushort[] dest16, Rectangle area, DrawType outType, Matrix matrix, Rectangle clip, int bytesPerRow, int bytesPerPixel, int pixelSpacing,
        Color[] colourTable, bool doSmooth, LookupTables2 x16, int frameToDraw, bool doMask, List<Array> list, bool doCache, bool overlaysOverride)
        {
            string text = "Rendering: "; string internalID = this.DataSet.InternalID;
            string text2 = " FrameToDraw "; int frame = this.Frame;
            // The profile label uses the image's current Frame even when a different frameToDraw
            // is requested.
            ProfileTimer key = ProfileTimer.BeginProfile(text + internalID + text2 + frame.ToString());
            if (frameToDraw == -1)
                frameToDraw = this.Frame;
            // The working copy is changed below by mask translation, while the caller's matrix is
            // still passed unchanged to CreatePixelRequest.
            Matrix matrix2 = MatrixExtensions.CloneMatrix(matrix, true);
            Rectangle rectangle = this.GetDisplayArea(matrix2);
            // srcRect is the part of the requested area that the transformed image covers, further
            // limited by clip; everything later works in this rectangle.
            Rectangle srcRect = Rectangle.Intersect(area, rectangle);
            srcRect.Intersect(clip);
            // The descriptor doubles as the cache lookup key and as the value returned, so it is
            // filled in before any early return.
            PixelBuffer buffer = new PixelBuffer
            {
                Transform = matrix2.Clone(),
                Kind = frameToDraw,
                Region = srcRect,
                Extent = area,
                Pixels = dest,
                Depth = bytesPerPixel,
                Stride = bytesPerRow
            };
            if (Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0)
            {
                ProfileTimer.EndProfileWithNote(key, "NULL");
                return buffer;
            }
            // A 16-bit destination bypasses the cache entirely and never gets an allocated byte
            // buffer.
            if (dest16 == null)
            {
                if (doCache)
                {
                    PixelBuffer cached = this.pixelQueue.Find(buffer);
                    if (cached != null)
                    {
                        // A cached buffer can be handed back unchanged only when the caller
                        // supplied no buffer and the region and extent match exactly.
                        if (dest == null && cached.Region == srcRect && cached.Extent == area)
                        {
                            ProfileTimer.EndProfileWithNote(key, "Using Cached version directly");
                            return cached;
                        }
                        if (dest == null)
                        {
                            buffer.AllocatePixels();
                            dest = buffer.Pixels;
                        }
                        // Copies srcRect row by row, addressing each side by its own extent, depth
                        // and stride. For example, a cached extent at (0,0) with depth 4 and
                        // stride 2048 and srcRect at (10,5) starts row 0 at 10*4 + 5*2048 = 10280.
                        for (int i = 0; i < srcRect.Height; i++)
                        {
                            int sourceIndex = (srcRect.Left - cached.Extent.Left) * cached.Depth + (srcRect.Top - cached.Extent.Top + i) * cached.Stride;
                            int destinationIndex = (srcRect.Left - area.Left) * bytesPerPixel + (srcRect.Top - area.Top + i) * bytesPerRow;
                            Array.Copy(cached.Pixels, sourceIndex, dest, destinationIndex, srcRect.Width * bytesPerPixel);
                        }
                        ProfileTimer.EndProfileWithNote(key, "Using duplicated data from Cached copy");
                        return buffer;
                    }
                }
                if (dest == null)
                {
                    buffer.AllocatePixels();
                    dest = buffer.Pixels;
                }
            }
            // The original matrix is passed here, not the clone, and overlaysOverride selects the
            // mask-influence request type.
            PixelRequest pixelRequest = DataSet.CreatePixelRequest(matrix, frameToDraw, overlaysOverride ? RequestType.MaskInfluence : RequestType.NORMAL);
            if (pixelRequest == null)
            {
                return buffer;
            }
            // Monochrome outputs need only one component per sample from the request.
            if (outType == DrawType.MONO8 || outType == DrawType.MONO16 || outType == DrawType.MONO32)
            {
                pixelRequest.Components = 1;
            }
            float description; float displayAreaScale;
            if (!this.TryGetWindow(out displayAreaScale, out description, overlaysOverride))
            {
                return buffer;
            }
            if (colourTable == null)
            {
                colourTable = this.ColourTable;
            }
            // When the global flag is set, a missing required attribute raises an exception
            // instead of rendering silently. Each packed tag holds its group in the high 16 bits
            // and its element in the low 16 bits.
            if (DicomGlobal.RenderException)
            {
                uint[] array = new uint[]
                {
0x00280010,
0x00280011,
0x00280101,
0x7FE00010
};
                foreach (uint tag in array)
                {
                    ushort g = (ushort)(tag >> 16);
                    ushort e = (ushort)(tag & 65535u);
                    if (!this.DataSet[(int)g, (int)e].Exists)
                    {
                        throw new DicomException(ExceptionType.MISSING_ATTRIBUTE, (int)g, (int)e);
                    }
                }
            }
            int bytes = this.DataSet.Bytes; DicomDataSet ddsDA = this.GetFramePresentationState(frameToDraw);
            // Without a presentation state, or with its display-area feature unused, the request's
            // frame size is queried. The displayed-area size from the other branch is computed but
            // discarded.
            if (ddsDA == null || !this.IsFeatureUsed(PresentationStateFeatures.DisplayArea))
            {
                pixelRequest.GetFrameSize(this.DataSet);
            }
            else
            {
                _ = this.GetDisplayedArea(ddsDA).Size;
            }
            int columns = pixelRequest.GetFrameSize(DataSet).Width; int rows = pixelRequest.GetFrameSize(DataSet).Height; int sampleBytes = DataSet.Bytes * DataSet.Planes;
            DrawType outputInType = DataSet.GetDrawType(); int top = srcRect.Top; int bottom = srcRect.Bottom;
            int left = srcRect.Left; int right = srcRect.Right;
            int height = bottom - top; int width = right - left;
            ushort[] subtracted = null; uint[] packed = null;
            bool divVal = false;
            int rowStride; int pixelStride; int planeStride;
            // Planar data stores each plane as a whole block, so neighbouring pixels of one plane
            // are adjacent. Interleaved data stores all samples of a pixel together. For 512
            // interleaved columns of 3 one-byte samples, rowStride is 1536 and pixelStride is 3.
            if (DataSet.PlanarConfig > 0)
            {
                rowStride = columns;
                pixelStride = 1;
                planeStride = columns * rows;
            }
            else
            {
                rowStride = columns * sampleBytes;
                pixelStride = sampleBytes;
                planeStride = 1;
            }
            // Converted output reads the source as an array of samples rather than bytes, so byte
            // strides are divided by the sample size. For example, 1024 bytes per row of 2-byte
            // samples becomes 512.
            if (outType != DrawType.UNCHANGED)
            {
                rowStride /= DataSet.Bytes;
                pixelStride /= DataSet.Bytes;
            }
            Size oneFrameSize = pixelRequest.GetFrameSize(this.DataSet);
            DicomMaskRange dicomMaskRange = this.FindMaskRangeForFrame(frameToDraw);
            // Mask subtraction renders the contrast frames and the mask frames into two
            // width-by-height 16-bit buffers in area-local coordinates and subtracts them. The
            // mask matrix gets MaskShift prepended, so the shift is applied in source coordinates
            // before the display transform.
            if (dicomMaskRange != null && doMask)
            {
                ushort[] mask = DicomUtilities.AllocateUShorts((long)(width * height));
                ushort[] contrast = DicomUtilities.AllocateUShorts((long)(width * height));
                Rectangle maskArea = new Rectangle(0, 0, width, height);
                matrix2.Translate((float)(-left), (float)(-top), MatrixOrder.Append);
                this.RenderFrames(LookupTables2.Highest, maskArea, DrawType.MONO16, contrast, 12, dicomMaskRange.ContrastFrames, false, matrix2, list, overlaysOverride);
                matrix2.Translate(dicomMaskRange.MaskShift.X, dicomMaskRange.MaskShift.Y, MatrixOrder.Prepend);
                this.RenderFrames(LookupTables2.Highest, maskArea, DrawType.MONO16, mask, 12, dicomMaskRange.MaskFrames, false, matrix2, list, overlaysOverride);
                subtracted = DicomUtilities.AllocateUShorts((long)(width * height));
                if (dicomMaskRange.MaskFraction == 1f)
                {
                    // The unsigned cast wraps any negative difference. For example, contrast 100
                    // minus mask 150 stores 65486.
                    for (int j = 0; j < width * height; j++)
                    {
                        subtracted[j] = (ushort)(contrast[j] - mask[j]);
                    }

                }
                else
                {
                    for (int k = 0; k < contrast.Length; k++)
                    {
                        // With a fraction, the mask value is scaled first. For example, with 0.5
                        // and mask 300, 150 is subtracted.
                        subtracted[k] = (ushort)(contrast[k] - (short)(mask[k] * dicomMaskRange.MaskFraction));
                    }

                }
                // From here the subtracted buffer is the source: 16-bit, one sample per pixel,
                // width samples per row. An identity matrix shifted back to (left, top) maps
                // output pixels straight onto it. divVal marks the lookup state as built for
                // subtracted data.
                outputInType = DrawType.MONO16;
                bytes = 2;
                matrix2 = new Matrix();
                doSmooth = false;
                matrix2.Translate((float)left, (float)top);
                rowStride = width;
                pixelStride = 1;
                planeStride = 1;
                divVal = true;
                oneFrameSize = new Size(width, height);
            }
            // The inverse maps destination pixels back to source positions.
            Matrix matrix3 = MatrixExtensions.InvertedCopy(matrix2);
            // In cine mode, smoothing is turned off unless CineSmoothing allows it.
            if (!this.CineSmoothing && this.CineMode != CineMode.DoesNotExist)
            {
                doSmooth = false;
            }
            // When RenderSmoothed reports success, the unsmoothed path below is skipped entirely.
            if (doSmooth && this.RenderSmoothed(dest, dest16, matrix2, srcRect, x16, area, outputInType, outType, bytesPerRow, bytesPerPixel, pixelSpacing, frameToDraw, colourTable, doSmooth, doMask, list, pixelRequest))
            {
                // Bit 1 of CacheMode, together with doCache, decides whether the finished buffer
                // goes through RunPipeline.
                if (((int)this.CacheMode & 1) > 0 && doCache)
                {
                    this.RunPipeline(buffer);
                }
                ProfileTimer.EndProfileWithNote(key, "Smoothed");
                return buffer;
            }
            if (outType == DrawType.UNCHANGED)
            {
                outputInType = DrawType.UNCHANGED;
            }
            int planeStride2 = planeStride * 2;
            if (width == 0 || height == 0)
            {
                ProfileTimer.EndProfileWithNote(key, "Empty area");
                return buffer;
            }
            // If the lookup state is not combined, 8- and 16-bit monochrome input is read as
            // palette data.
            PixelRenderState lut = this.CreateBuffer(outType, pixelSpacing, colourTable, x16, bytes, ddsDA, divVal); if (lut.IsCombined() == false && outputInType == DrawType.MONO8) outputInType = DrawType.PALETTE8;
            if (lut.IsCombined() == false && outputInType == DrawType.MONO16) outputInType = DrawType.PALETTE16;



            Matrix m2 = matrix3.Clone();
            // The inverse is scaled by the request's Zoom so that coordinates match the resolution
            // at which the request delivers pixels.
            m2.Scale(pixelRequest.Zoom, pixelRequest.Zoom, MatrixOrder.Append);
            this.BuildCoordinateMaps(out int[] controlA_x, out int[] controlA_y, out Point[] controlF,
                out Point[] controlF_divided, left, top, pixelStride, rowStride, width, height, m2, false, oneFrameSize);
            Rectangle rectangle3 = srcRect;
            // The source area is grown by one pixel on each side before being mapped back and
            // normalised against the image size to limit what the request fetches.
            rectangle3.Inflate(1, 1);
            Rectangle area2 = MatrixExtensions.TransformRectangle(matrix3, rectangle3);
            pixelRequest.Area = DicomUtilities.ToNormalizedRectangle(area2, this.Size);
            // This is the byte offset in dest of srcRect's top-left corner relative to area. For
            // area at (100,50) and srcRect at (110,60), with 4096 bytes per row and 4 per pixel,
            // it is 10*4096 + 10*4 = 41000.
            int frameOffset = (top - area.Y) * bytesPerRow + (left - area.X) * bytesPerPixel;
            // The NoMainRender override skips pixel conversion and overlays and returns the buffer
            // as built so far.
            if (this.DataSet.Overrides.ContainsKey("NoMainRender"))
            {
                return buffer;
            }

            int threadCount = global::WelroVo.DicomGlobal.ThreadCount;
            RenderBuffers job = new RenderBuffers();
            job.Bytes2 = dest;
            job.Words = dest16;
            job.Mode = outType;
            job.FrameWidth = bytesPerRow;
            job.FrameHeight = bytesPerPixel;
            job.FrameCount2 = frameToDraw;
            job.Buffers = list;
            job.Version = sampleBytes;
            job.PreviousMode = outputInType;
            job.Alignment = planeStride;
            job.Padding = planeStride2;
            job.Palette = lut;
            job.LookupTable = controlA_x;
            job.ColumnMap = controlA_y;
            job.Threshold = frameOffset;
            job.Bias = 0;
            job.Flags = width;
            job.Origin = 0;
            job.Extent = height;
            // The source array type follows the input draw type: byte-based layouts read frame
            // bytes, 16-bit layouts read words or the subtracted buffer, and MONO32 reads double
            // words.
            switch (outputInType)
            {
                case DrawType.RGB:
                case DrawType.BGR:
                case DrawType.YBR:
                case DrawType.PALETTE8:
                case DrawType.MONO8:
                case DrawType.UNCHANGED:
                case DrawType.YBR_ICT:
                case DrawType.YBR_RCT:

                    job.PreviousBytes = this.GetFrameBytes(frameToDraw, pixelRequest);
                    break;
                case DrawType.PALETTE16:
                case DrawType.MONO16:
                case DrawType.RGB16:
                    if (subtracted == null)
                    {
                        job.PreviousWords = this.GetFrameWords(frameToDraw, list, pixelRequest);
                    }
                    else
                    {
                        job.PreviousWords = subtracted;
                    }
                    break;
                case DrawType.MONO32:
                    if (packed == null)
                    {
                        job.PackedValues = this.GetFrameDoubleWords(frameToDraw, list, pixelRequest);
                    }
                    else
                    {
                        job.PackedValues = packed;
                    }
                    break;
            }
            // Rows are split into contiguous bands, one per thread. For height 100 and 3 threads
            // the bands are 0–33, 33–66 and 66–100. Each band runs on a clone with its own
            // completion event, and the call blocks until all are signalled.
            if (threadCount > 1)
            {
                DicomUtilities.EnsureMinThreads(threadCount);
                ManualResetEvent[] events = new ManualResetEvent[threadCount];
                RenderBuffers[] jobs = new RenderBuffers[threadCount];
                for (int l = 0; l < threadCount; l++)
                {
                    jobs[l] = (RenderBuffers)job.Clone();
                    jobs[l].Origin = height * l / threadCount;
                    jobs[l].Extent = height * (l + 1) / threadCount;
                    jobs[l].CompletionHandle = (events[l] = new ManualResetEvent(false));
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RenderPixels), jobs[l]);
                }
                DicomUtilities.WaitAllHandles(events);
            }
            else
            {
                RenderPixels(job);
            }
            // Runs after every band has finished, for both the threaded and the single-thread
            // path.
            job.ThrowIfFailed();
            // There is one flag per overlay slot. The slot index is (group - 24576) / 2, so group
            // 24578 is slot 1, and a flag stops a slot being drawn twice.
            bool[] drawnOverlays = new bool[16];
            DicomDataSet pps = this.GetFeatureSource(ddsDA, PresentationStateFeatures.Overlays);
            DicomAttribute dicomAttribute = pps.LookupAttribute(Keyword.ShutterShape);
            // A bitmap shutter is drawn as an overlay from its named group. The high byte of the
            // presentation value is used as a grey level.
            if (this.ShowShutter && dicomAttribute.ExistsWithValue && dicomAttribute.String.IndexOf("BITMAP") > -1)
            {
                ushort shutterGroup = pps.LookupAttribute(Keyword.ShutterOverlayGroup).GetUInt16Value();
                byte value = (byte)(pps.LookupAttribute(Keyword.ShutterPresentationValue).GetUInt16Value() >> 8);
                this.DrawOverlay(outType, dest, frameOffset, controlA_x, controlA_y, controlF, controlF_divided, width, height, bytesPerRow, bytesPerPixel, shutterGroup, pps, this.DataSet, value, Color.FromArgb(255, (int)value, (int)value, (int)value), sampleBytes, frameToDraw);
                drawnOverlays[(shutterGroup - 24576) / 2 % 16] = true;
            }
              
            DataSetReader OverlayColors = new DataSetReader(pps);
            // For each label from the reader, all 16 even groups from 24576 to 24606 are checked.
            // Any group whose element 4097 text matches that label is drawn in the reader's
            // colour.
            while (OverlayColors.Next() != null)
            {
                for (ushort group = 24576; group < 24608; group += 2)
                {
                    DicomAttribute dicomAttribute2 = pps.FindAttribute2(group, (ushort)4097);
                    if (dicomAttribute2.ExistsWithValue && dicomAttribute2.String == OverlayColors.Label)
                    {
                        this.DrawOverlay(outType, dest, frameOffset, controlA_x, controlA_y, controlF, controlF_divided, width, height, bytesPerRow, bytesPerPixel, group, pps, this.DataSet, (byte)(OverlayColors.Value >> 8), OverlayColors.Colour, sampleBytes, frameToDraw);
                        drawnOverlays[(group - 24576) / 2 % 16] = true;
                    }
                }

            }
            // Only without a presentation state are the locally enabled overlays drawn, using
            // their configured colour and its brightness scaled to 0–255.
            if (ddsDA == null)
            {
                for (int i = 0; i < 16; i++)
                {
                    if (!drawnOverlays[i] && this.overlayEnabled[i])
                    {
                        this.DrawOverlay(outType, dest, frameOffset, controlA_x, controlA_y, controlF, controlF_divided, width, height, bytesPerRow, bytesPerPixel, (ushort)(24576 + i * 2), pps, this.DataSet, (byte)(this.overlayColors[i].GetBrightness() * 255f), this.overlayColors[i], sampleBytes, frameToDraw);

                    }
                }

            }
            if (((int)this.CacheMode & 1) > 0 && doCache)
            {
                this.RunPipeline(buffer);
            }
            ProfileTimer.EndProfile(key);
            return buffer;

      }

    /// <summary>
    /// Returns the green channel of a monochrome lookup built for the given bit depth: bytes for up
    /// to 8 bits, words above that.
    /// </summary>
    protected Array ScreenLUT(int Bits)
    {
        DrawType drawType = Bits <= 8 ? DrawType.MONO8 : DrawType.MONO16;
        PixelRenderState lut = this.CreateBuffer(drawType, Bits, null, LookupTables2.Lowest, DataSet.Bytes, null, false);
        if (drawType == DrawType.MONO8)
        {
            return lut.GreenBytes();
        }
        return lut.GreenWords();
    }

    /// <summary>
    /// Returns conversion state for the given settings, reusing the per-image cached state or a
    /// shared interned one where possible. Only a new candidate is configured.
    /// </summary>
    private PixelRenderState CreateBuffer(DrawType outType, int bits, Color[] colourTable, LookupTables2 x16, int bytes, DicomDataSet presentationState, bool subtracted)
    {
        PixelRenderState candidate = new PixelRenderState();
        candidate.LoadFromImage(this, outType, bits, x16, subtracted, presentationState);
        PixelRenderState lut = null;
        // Reuse is allowed only without an explicit colour table, since the comparison here covers
        // the loaded settings.
        if (colourTable == null && this.cachedBuffer != null && this.cachedBuffer.CompareTo(candidate) == 0)
        {
            return this.cachedBuffer;
        }
        if (outType == DrawType.UNCHANGED)
        {
            // Unchanged output needs no conversion, so an empty state is returned.
            lut = new PixelRenderState();
        }
        else
        {
            // This is the largest stored value for the sample size, capped at int.MaxValue. It is
            // 255 for 1 byte and 65535 for 2 bytes, and 4 bytes give 4294967295, capped to
            // 2147483647.
            int maximum = (int)Math.Min((1L << bytes * 8) - 1, int.MaxValue);
            bool shareable = this.CanShareLookup(outType, 0, maximum, bits, colourTable, x16, subtracted, presentationState);
            if (shareable)
            {
                // Intern may return an existing equivalent state. A null result falls through to
                // configuring the candidate itself.
                lut = PixelRenderState.Intern(candidate);
            }
            if (lut == null)
            {
                lut = candidate;
                lut.ConfigureRendering(this, outType, 0, maximum, bits, colourTable, x16, subtracted, presentationState, shareable);
            }
        }
        // Bit 4 of CacheMode enables keeping the result for the next call, again only when no
        // colour table was given.
        if (colourTable == null && ((int)this.CacheMode & 4) > 0)
        {
            this.cachedBuffer = lut;
        }
        return lut;
    }

    }
}
