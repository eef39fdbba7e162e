/*
 * Extends DicomImage with subtraction-mask lookup, stream import, cropping and scaling into a new
 * single-frame image, cine playback, and disposal. Import tries a codec importer first, falls back
 * to loading a bitmap, and then records lossy-compression attributes. SubImage clones the data
 * set, builds a transform matrix and output region, allocates a pixel buffer and renders the
 * chosen frame into it. Cine playback is driven by a millisecond event: UpdateCineTimer decides
 * when a frame is due and calls CineTimer, which works out the next index from the cine mode and
 * detaches the handler once the mode becomes static.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns a per-frame copy of the first mask range whose mode is AverageSubtraction or
        /// TimeDifference and that applies to frame, or null if none matches. Cached MaskRanges are
        /// used if present; otherwise it falls back to ResolveMaskRanges.
        /// </summary>
        internal DicomMaskRange FindMaskRange(Int32 frame)
        {
            Int32 index;
            DicomMaskRange[] ranges;
            DicomMaskRange result;
            DicomMaskRange range;
            Int32 maskIndex;
            if (MaskRanges != null) ranges = MaskRanges;
            else ranges = ResolveMaskRanges();
            if (ranges == null) return null;
            for (index = 0; index < ranges.Length; index++)
            {
                range = ranges[index];
                if (range.Mode != MaskMode.AverageSubtraction && range.Mode != MaskMode.TimeDifference) continue;
                // A null ApplicableFrames list means the range applies to every frame.
                if (range.ApplicableFrames != null && Array.IndexOf(range.ApplicableFrames, frame, 0) == -1) continue;
                result = range.Clone() as DicomMaskRange;
                // TimeDifference masks are made relative to the requested frame. For example,
                // MaskFrames {2,3} with frame 5 become {-3,-2}.
                if (range.Mode == MaskMode.TimeDifference)
                {
                    // A fresh array is assigned before writing, so the offsets land in the copy's
                    // own array and not in range.MaskFrames.
                    result.MaskFrames = ImageUtilities.NewIntArray(range.MaskFrames.Length);
                    for (maskIndex = 0; maskIndex < range.MaskFrames.Length; maskIndex++) result.MaskFrames[maskIndex] = range.MaskFrames[maskIndex] - frame;
                }
                // The returned range always names the requested frame as its only contrast frame.
                result.ContrastFrames = ImageUtilities.NewIntArray(1);
                result.ContrastFrames[0] = frame;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns null, so FindMaskRange finds nothing whenever MaskRanges is null.
        /// </summary>
        private DicomMaskRange[] ResolveMaskRanges()
        {
            return null;
        }

        /// <summary>
        /// Replace the contents of this DICOM image with those of an image held in a stream.
        /// </summary>
        /// <param name="Stream">The input stream</param>
        /// <param name="Format">
        /// A string identifying the file format, used to select an importer.
        /// If no importer accepts the data, the stream is loaded as a bitmap.
        /// </param>
        public void Import(Stream Stream, String Format)
        {
            DicomCodecs.ImportArguments arguments = null;
            DicomCodecs.IImporter importer;
            Bitmap bitmap = null;
            String lossyMethod; Int64 compressedLength;
            Boolean imported;
            lossyMethod = ""; compressedLength = 0L; imported = false;
            // A null importer means no codec handles this format, which sends control to the
            // bitmap fallback below.
            importer = DicomCodecs.CodecGlobal.CreateImporter(Format, false);
            if (importer != null)
            {
                arguments = new DicomCodecs.ImportArguments(DataSet, Stream, null, Format);
                imported = importer.Import(arguments);
                // The stream is registered with the pixel data only when the importer succeeded
                // and produced pixels. Its full length is then taken as the compressed size.
                if (imported && DataSet.Pixels != null)
                {
                    DataSet.Pixels.i.Add(Stream);
                    lossyMethod = arguments.LossyType;
                    compressedLength = Stream.Length;
                }
            }
            // Reached when there is no importer or when the importer returned false.
            if (!imported)
            {
                bitmap = ImageUtilities.LoadBitmap(Stream);
                // The finally block disposes the temporary bitmap even if the Image overload
                // throws.
                try { Import((Image)bitmap); }
                finally { if (bitmap != null) bitmap.Dispose(); }
            }
            // Runs on both paths. On the bitmap path the method stays "" and the length stays 0,
            // so no lossy attributes are added.
            SetLossyCompression(lossyMethod, compressedLength);
        }

        private void SetLossyCompression(String method, Int64 compressedLength)
        {
            // Both conditions must hold. The length check also keeps the ratio below finite.
            if (method != "" && compressedLength != 0)
            {
                DataSet.Add(Keyword.LossyImageCompressionMethod, method);
                DataSet.Add(Keyword.LossyImageCompression, "01");
                // The ratio is the uncompressed frame size over the stream size. For example,
                // 524288 / 65536 gives 8.
                DataSet.Add(Keyword.LossyImageCompressionRatio, (Single)DataSet.ExpandedFrameLength / compressedLength);
            }
        }

        /// <summary>
        /// Creates a new uncompressed single-frame image from part of this image, using the default scaling.
        /// </summary>
        /// <param name="Offset">Position of the first corner of the sub-image</param>
        /// <param name="Size">Size of the sub-image</param>
        /// <param name="Magnification">Magnification to apply to the original image to produce the sub-image</param>
        /// <param name="Frame">The frame from which the sub-image is taken</param>
        /// <returns></returns>
        public DicomImage SubImage(Point Offset, Size Size, Single Magnification, Int32 Frame)
        {
            return SubImage(Offset, Size, Magnification, Frame, ScaleMode.Unspecified);
        }

        /// <summary>
        /// Use this method to perform a cropping or scaling operation on a DICOM image.  The result is a new uncompressed single-frame image.
        /// </summary>
        /// <param name="Offset">Position of the first corner of the sub-image</param>
        /// <param name="Size">Size of the sub-image</param>
        /// <param name="Magnification">Magnification to apply to the original image to produce the sub-image</param>
        /// <param name="Frame">The frame from which the sub-image is taken</param>
        /// <param name="Scaling">Determines how the magnification is applied as part of the cropping operation.</param>
        /// <returns></returns>
        public virtual DicomImage SubImage(Point Offset, Size Size, Single Magnification, Int32 Frame, ScaleMode Scaling)
        {
            // Builds a new data set holding one uncompressed frame, cropped and/or magnified from
            // Frame, in Explicit VR Little Endian.
            Matrix matrix;
            Rectangle region;
            DicomDataSet result;
            Size sourceSize, regionSize;
            Int32 bytesPerPixel, bitsAllocated;
            Int64 length;
            Byte[] pixels;
            Rectangle area;

            // Rotated images are rejected with error 568 before any work is done.
            if (Angle != 0f) throw new DicomException(568);
            result = DataSet.Clone(true, false) as DicomDataSet;
            result.RemoveAttributesWhere(false);
            result.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            result.CachedFrameCount = 0;
            sourceSize = result.Size;
            // A zero width or height in Size means "use the full source dimension".
            if (Size.Width == 0) Size.Width = sourceSize.Width;
            if (Size.Height == 0) Size.Height = sourceSize.Height;
            // NoScale passes the magnification and offset straight into CoreMatrix and takes
            // Offset and Size as the output region unchanged.
            if (Scaling == ScaleMode.NoScale)
            {
                matrix = CoreMatrix(Size, false, StretchModes.NoStretch, Magnification, null, Offset, false);
                region = new Rectangle(Offset, Size);
            }
            else if (Scaling == ScaleMode.doLabelScaleImage || Scaling == ScaleMode.Unspecified)
            {
                // In label or unspecified scaling, the matrix is built at unit magnification and
                // scaled afterwards. The region is then the target rectangle mapped through that
                // matrix.
                matrix = CoreMatrix(Size, false, StretchModes.NoStretch, 1f, null, Point.Empty, false);
                Rectangle target = new Rectangle(Offset, Size);
                matrix.Scale(Magnification, Magnification);
                region = MatrixExtensions.TransformRectangle(matrix, target, true);
            }
            else
            {
                // Any other scaling mode fails with error 521 and the mode's name.
                throw new DicomException(521, Scaling.ToString());
            }

            regionSize = region.Size;
            // Appending this translation moves the region's top-left corner to (0,0), so rendering
            // writes from the start of the buffer.
            matrix.Translate(-region.X, -region.Y, MatrixOrder.Append);
            result.AddText(Keyword.NumberOfFrames, "1");
            result.SetPlanarConfiguration(PlanarConfigurations.RGB);
            result.AddUInt16(Keyword.Rows, (UInt16)region.Height);
            result.AddUInt16(Keyword.Columns, (UInt16)region.Width);
            result.AddText(Keyword.PhotometricInterpretation, UncompressedPI);
            // Example: 1 byte per sample with 3 planes gives 3 bytes per pixel.
            bytesPerPixel = Bytes * result.Planes;
            // Example: a 100×50 region at 3 bytes per pixel needs 15000 bytes.
            length = regionSize.Width * regionSize.Height * bytesPerPixel;
            pixels = ImageUtilities.NewByteArray(length);
            // For YBR data other than the RCT variants, Cb and Cr are preset to 128 in each 3-byte
            // group, so pixels the render leaves untouched carry neutral chroma rather than zero.
            if (DataSet.EffectivePhotometricInterpretation.StartsWith("YBR") && !DataSet.EffectivePhotometricInterpretation.EndsWith("RCT"))
            {
                for (Int32 index = 0; index < length; index += 3)
                {
                    pixels[index + 1] = 128;
                    pixels[index + 2] = 128;
                }
            }

            DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, pixels, result);
            result.Add(attribute);
            result.AddSourceImageSequence();
            result.AddText(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            // Shutters are applied through the same matrix, so they land in the new image's
            // coordinates.
            result.ApplyShutters(matrix, this);
            result.ApplyFrameGeometry(Frame);
            area = new Rectangle(new Point(0, 0), regionSize);
            bitsAllocated = Convert.ToInt32(DataSet[Keyword.BitsAllocated].Value);
            // The row stride is the region width times bytes per pixel, matching the buffer
            // allocated above.
            RenderPixels(pixels, null, area, DrawType.UNCHANGED, matrix, area, region.Width * bytesPerPixel, bytesPerPixel, bitsAllocated, null, true, DrawOptions.Level3, Frame, true, false, false);
            // When a subtraction mask applies to this frame, PixelRepresentation is set to 1,
            // which DICOM defines as signed pixel values.
            if (FindMaskRange(Frame) != null)
            {
                result.AddUInt16(Keyword.PixelRepresentation, (UInt16)1);
            }
            return new DicomImage(result);
        }

        private void HandleLabelsChanged(Object sender, DicomLabel label)
        {
            // Label changes are forwarded only while labels are both shown and visible.
            if (this.showLabels && this.labelsVisible)
            {
                this.HandleLabelChanged(label);
            }
        }

        /// <summary>
        ///     This property sets or gets the current colour table
        /// </summary>
        public IList<Color> ColourTable
        {
            get { return this.colourTable; }
            set
            {
                this.colourTable = value;
                // Lookup tables are invalidated so the next render rebuilds them from the new
                // colour table.
                InvalidateLookupTables();
            }
        }
        /// <summary>
        /// The collection of frames which shall be displayed when in cine mode.  This may be null, in which case all frames are displayed.
        /// </summary>
        public Int32[] CineFramesToDisplay
        {
            get { return this.cineFrames; }
            set { this.cineFrames = value; }
        }

        /// <summary>
        /// The timer callback function.
        /// </summary>
        /// <param name="state"></param>
        private void CineTimer(Object state)
        {
            Boolean reverse;
            Int32 count, index;
            // Without an explicit frame list, CineIndex is resynced from the 1-based Frame and
            // every frame takes part.
            if (CineFramesToDisplay == null)
            {
                CineIndex = Frame - 1; count = FrameCount;
            }
            else count = CineFramesToDisplay.Length;
            if (this.ColourConverter == null) return;
            if (this.cineMode == CineMode.doCineStatic) return;
            // In Oscillate mode, cineEnabled set to true means the sequence is currently running
            // backwards.
            reverse = this.cineMode == CineMode.doCineReverse || this.cineMode == CineMode.doCineRepeatReverse || (this.cineMode == CineMode.doCineOscillate && this.cineEnabled);
            if (RealTimeCine)
            {
                // Real-time mode derives the index from wall-clock time. For example, 1250 ms at a
                // 100 ms interval gives 12 elapsed frames.
                Int32 elapsedFrames = (Int32)((DateTime.Now - this.cineStartTime).TotalMilliseconds / CurrentCineInterval);
                if (this.cineMode == CineMode.doCineOscillate)
                {
                    // Odd passes run backwards. With count 5: elapsed 7 gives 5-2-1 = 2, while
                    // elapsed 12 (an even pass) stays 12 and wraps to 2 below.
                    if ((elapsedFrames / count) % 2 == 1) index = count - elapsedFrames % count - 1;
                    else index = elapsedFrames;
                }
                else if (this.cineMode == CineMode.doCineForward) index = Math.Min(elapsedFrames, count - 1);
                else if (this.cineMode == CineMode.doCineReverse) index = Math.Max(count - elapsedFrames, 0);
                else if (reverse) index = count - elapsedFrames;
                else index = elapsedFrames;
                // In C#, % keeps the sign of its left operand, so a negative value from the
                // reverse branch stays negative here and is wrapped in the switch below.
                index = index % count;
            }
            else
            {
                // Without real-time mode, each tick moves exactly one position.
                Int32 step = reverse ? -1 : 1;
                index = CineIndex + step;
            }
            switch (this.cineMode)
            {
                // Forward play clamps at the last position and switches the mode to static, which
                // ends playback below.
                case CineMode.doCineForward: if (index >= count - 1)
                    {
                        index = count - 1; CineMode = CineMode.doCineStatic;
                    }
                    break;
                case CineMode.doCineReverse: if (index <= 0)
                    {
                        index = 0; CineMode = CineMode.doCineStatic;
                    }
                    break;
                case CineMode.doCineRepeat:
                // Repeating modes wrap negative indices back into 0..count-1.
                case CineMode.doCineRepeatReverse: while (index < 0) index += count;
                    break;
                // Oscillate turns around at either end by flipping cineEnabled and clamping the
                // index.
                case CineMode.doCineOscillate: if (this.cineEnabled && index <= 0)
                    {
                        index = 0; this.cineEnabled = false;
                    }
                    if (!this.cineEnabled && index >= count - 1)
                    {
                        index = count - 1; this.cineEnabled = true;
                    }
                    break;
            }
            // With no frame list, frames are numbered from 1, hence CineIndex + 1. Otherwise the
            // list entry itself is the frame number.
            CineIndex = index % count; if (CineFramesToDisplay == null)
            {
                AdvanceFrame(CineIndex + 1, true, !RealTimeCine);
            }
            else
            {
                AdvanceFrame(CineFramesToDisplay[CineIndex], true, !RealTimeCine);
            }
            // Detaching the handler ends playback, so UpdateCineTimer is not called again once the
            // mode is static.
            if (this.cineMode == CineMode.doCineStatic) DicomGlobal.MilliSecondEvent -= this.UpdateCineTimer;
        }

        /// <summary>
        ///     Gets or Sets the image frame which is currently being cine'd upto or where the cine shall stop if started.
        /// </summary>
        public Int32 CineIndex
        {
            get { return this.cineIndex; }
            set { this.cineIndex = value; }
        }

        /// <summary>
        /// Fires at most one frame per event. Example: with cineElapsed 300 and a 100 ms interval,
        /// the frame fires only when milliseconds exceeds 400, and cineElapsed then becomes 400.
        /// </summary>
        private void UpdateCineTimer(Int32 milliseconds)
        {
            Single due = CurrentCineInterval + this.cineElapsed;
            if (milliseconds > due)
            {
                this.cineElapsed += CurrentCineInterval;
                CineTimer(null);
            }
        }

        /// <summary>
        /// Uses the interval for the current CineIndex if one exists, else the first interval. It
        /// returns 100 ms when no intervals are set or the chosen one is not positive.
        /// </summary>
        internal Single CurrentCineInterval
        {
            get
            {
                Single interval = 0f;
                if (this.frameIntervals != null && this.frameIntervals.Count<Single>() > 0)
                {
                    if (this.frameIntervals.Count<Single>() > CineIndex)
                        interval = this.frameIntervals.ElementAt(CineIndex);
                    else
                        interval = this.frameIntervals.FirstOrDefault<Single>();
                }
                if (interval > 0f) return interval;
                return 100f;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~DicomImage()
        {
            Dispose(false);
        }

        /// <summary>
        /// Managed cleanup (label handler, label list, viewer controls) runs only when disposing is
        /// true. ClearCaches runs on both the Dispose and finalizer paths.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                try
                {
                    if (disposing)
                    {
                        if (Labels != null)
                        {
                            Labels.LabelsChanged -= this.HandleLabelsChanged;
                            Labels.Clear();
                        }
                        // The lock is held while each viewer control is disposed and the
                        // dictionary cleared.
                        lock (viewerControls)
                        {
                            foreach (Control c in viewerControls.Values) c.Dispose();
                            viewerControls.Clear();
                        }
                    }
                    ClearCaches();
                }
                catch
                {
                }
                // Any exception during cleanup is swallowed, and the flag is still set, so later
                // calls do nothing.
                this.disposed = true;
            }
        }
    }
}
