/*
 * Turns the pixel data of a dataset's frames into display samples or numeric values. RenderToArray
 * picks a draw type and stride for the requested depth and hands the array to RenderPixels.
 * RenderPixels clips the output area, fetches source samples through a PixelRequest and may swap
 * them for a mask-subtracted 16-bit image. It then builds lookup buffers and a
 * destination-to-source mapping, renders rows in parallel through one shared RenderState, and
 * paints shutter and overlay bitmaps last. PixelValuesByFrame reads stored samples and passes them
 * through a modality LUT or a linear rescale, and RequiresLutPass reports whether any LUT,
 * palette, presentation-state or gamma stage applies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Presentation of pixel data of a main dataset
    /// </summary>
    public partial class DicomImage: IDisposable
    {
        /// <summary>
        /// Size of the image (in pixels) as currently rendered, without stretching.
        /// </summary>
        public virtual Size RenderedSize
        {
            get
            {
                // The matrix is built from the image Size and the current Scroll with stretching
                // turned off, so the result is the zoomed size without any fit-to-window scaling.
                var xform = CoreMatrix(Size, true, StretchModes.NoStretch, null, null, Scroll, false);
                return DisplaySize(xform);
            }
        }
        /// <summary>
        /// Renders the current frame into the supplied array, as colour or monochrome with the given bits per sample.
        /// </summary>
        public void RenderToArray(Array destination, bool Colour, int BitsPerSample)
        {
            // Uses the current Frame; the overload below does all the work.
            RenderToArray(destination, Colour, BitsPerSample, Frame);
        }
        /// <summary>
        /// Renders the given frame into the supplied array, as colour or monochrome with the given bits per sample.
        /// The array must be a byte array for 8 bits or less, otherwise an array of unsigned 16-bit values.
        /// </summary>
        public void RenderToArray(Array destination, bool Colour, int BitsPerSample, int frame)
        {
            Matrix matrix = CreateScrollMatrix(true);
            Rectangle targetBounds = GetRoundedBounds(matrix);
            // Rounds bits up to whole bytes, e.g. 12 bits gives (12 + 7) / 8 = 2 and 8 bits gives
            // 1.
            int bytes = (BitsPerSample + 7) / 8;
            // Colour output is only possible at one byte per sample; any depth above 8 bits yields
            // MONO16 whatever Colour says.
            DrawType drawType = (bytes == 1 ? (Colour ? DrawType.RGB : DrawType.MONO8) : DrawType.MONO16);
            int destComponents = bytes * (drawType == DrawType.RGB ? 3 : 1);
            // Row stride in bytes, e.g. 8-bit RGB on a 512-pixel-wide target gives 3 * 512 = 1536,
            // and 12-bit mono gives 2 * 512 = 1024.
            int destStride = destComponents * targetBounds.Width;
            // The array is offered both as byte[] and ushort[] and RenderPixels writes to
            // whichever cast succeeds; if neither does, RenderPixels allocates its own byte
            // buffer, which this method does not return.
            RenderPixels(destination as byte[], destination as ushort[], targetBounds, drawType, matrix, 
                targetBounds, destStride, destComponents, BitsPerSample, null, true, ChannelId.Channel1, frame, false, 
                false, false);
        }
        /// <summary>
        /// Returns the pixel values of the selected frame as floating point values, optionally
        /// passed through the modality transform.
        /// </summary>
        public float[] PixelValuesByFrame(int Frame, bool ModalityTransform)
        {
            var rawArray = RawPixelValuesByFrame(Frame);
            return ConvertPixelValues(rawArray, Frame, ModalityTransform);
        }
        /// <summary>
        /// Returns the stored pixel values of the selected frame.
        /// </summary>
        public Array RawPixelValuesByFrame(int Frame)
        {
            // The element type of the returned array follows the stored data, and
            // ConvertPixelValues below branches on it.
            return DataSet.Pixels.GetPixelData(Frame, DataSet, null, true).ToArray();
        }
        // Modality LUT
        internal float[] ConvertPixelValues(Array rawpix, int frame, bool ModalityTransform)
        {
            var opts = new RenderContext();
            bool SignedInput = PixelRepresentation > 0;
            // Mask keeps only the stored bits, e.g. BitsStored 12 gives 4095.
            opts.Mask = (1 << DataSet.BitsStored) - 1;
            // Shift binds looser than subtraction, so this is 1 << (BitsStored - 1), e.g. 2048 for
            // 12 stored bits; unsigned data uses no offset.
            opts.Offset = SignedInput ? 1 << DataSet.BitsStored - 1 : 0;
            opts.Lookup = new PixelBuffer();
            DicomDataSet presentationState = GetPresentationState(frame);
            bool modality;
            // LUT precedence: a presentation state that carries a modality transform wins, then an
            // explicitly set modality LUT, then the LUT sequence in the dataset itself; modality
            // records whether any LUT loaded.
            if (presentationState != null && HasFeature(PresentationStateFeatures.ModalityTransform))
                modality = opts.Lookup.TryLoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
            else if (ExplicitModalityLUT != null)
                modality = opts.Lookup.LoadFromLookupTable(ExplicitModalityLUT);
            else
                modality = opts.Lookup.TryLoadFromDataSet(DataSet, Keyword.ModalityLUTSequence, ModalityLUT);

            int[] array = null;
            // Any element type other than byte, ushort or uint leaves array null, and the
            // ConvertAll calls that follow then throw ArgumentNullException.
            if (rawpix is byte[])
                array = Array.ConvertAll(rawpix as byte[], new Converter<byte, int>(opts.MapByte));
            else if (rawpix is ushort[]) // 16-bit signed or unsigned
                array = Array.ConvertAll(rawpix as ushort[], new Converter<ushort, int>(opts.MapUShort));
            else if (rawpix is uint[])
                array = Array.ConvertAll(rawpix as uint[], new Converter<uint, int>(opts.MapUInt));

            float[] destination;
            // Without the modality transform the masked integer values are returned as plain
            // floats.
            if (!ModalityTransform)
                destination = Array.ConvertAll(array, v => (float)v);
            else if (modality)
                destination = Array.ConvertAll(array, new Converter<int, float>(opts.LookupFloat));
            else
            {
                // No LUT was found, so the frame's rescale slope and intercept are applied
                // instead, e.g. slope 1 and intercept -1024 turn a stored 1024 into 0.
                var scale = new LinearScale();
                DataSet.GetRescaleParameters(out scale.Slope, out scale.Intercept, false, frame);
                destination = Array.ConvertAll(array, new Converter<int, float>(scale.ApplyLinear));
            }
            return destination;
        }
        /// <summary>
        /// Returns true only when none of the modality, VOI or presentation LUTs, palette colour,
        /// binary colours, presentation-state transforms, gamma or explicit LUTs applies to this
        /// render; each check that finds one returns false at once.
        /// </summary>
        internal bool RequiresLutPass(DrawType drawType, int bits, int destBits, int BytesPerSample, 
            IList<Color> BinaryColours, ChannelId RenderLevel, bool SkipModality, DicomDataSet PreLUT)
        {
            bool modEnable = true;
            bool voiEnable = true;
            bool prEnable = true;

            // Channel3 turns every LUT stage off and Channel4 keeps only the modality stage;
            // Channel0 to Channel2 and any other value leave all three on.
            switch (RenderLevel)
            {
                case ChannelId.Channel0:
                case ChannelId.Channel1:
                case ChannelId.Channel2:
                    modEnable = true;
                    voiEnable = true;
                    prEnable = true;
                    break;
                case ChannelId.Channel3:
                    modEnable = false;
                    voiEnable = false;
                    prEnable = false;
                    break;
                case ChannelId.Channel4:
                    modEnable = true;
                    voiEnable = false;
                    prEnable = false;
                    break;
            }
            if (SkipModality)
                modEnable = false;

            int modalityIndex = ModalityLUT;
            int voiIndex = VoiLUT;
            int presentationIndex = PresentationLUT;
            // Binary colours take precedence over the whole check, whatever the indexes are.
            if (BinaryColours != null)
                return false;

            // A stage counts only when it is enabled and its LUT index is above zero.
            bool ML = modEnable && modalityIndex > 0;
            bool VL = voiEnable && voiIndex > 0;
            bool PRL = prEnable && presentationIndex > 0;
            if (UncompressedPI == "PALETTE COLOR")
                return false;

            bool hasState = HasPixelData() && PreLUT != null;
            // Any one of the three transforms supplied by a presentation state is enough to need
            // the LUT pass.
            if (hasState && HasFeature(PresentationStateFeatures.ModalityTransform | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform))
                return false;

            // Modality LUT steps
            DicomDataSet modalitySource = GetFeatureSource(PreLUT, PresentationStateFeatures.ModalityTransform);
            var modalityBuffer = new PixelBuffer();
            // A modality stage is in use only if a source dataset exists and its LUT sequence
            // entry actually loads.
            ML = ML && modalitySource != null && modalityBuffer.TryLoadFromDataSet(modalitySource, Keyword.ModalityLUTSequence, modalityIndex);
            if (modEnable & ML)
                return false;

            // VOI LUT steps
            DicomDataSet voiSource = GetFeatureSource(PreLUT, PresentationStateFeatures.VoiTransform);
            var voiBuffer = new PixelBuffer();
            VL = VL && voiSource != null && voiBuffer.TryLoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex);
            if (voiEnable & VL)
                return false;

            // Gamma is tested only without a presentation state, so a gamma other than 1 with no
            // presentation state needs the LUT pass.
            if (!hasState && Gamma != 1f)
                return false;

            // Presentation LUT steps
            DicomDataSet presentationSource = GetFeatureSource(PreLUT, PresentationStateFeatures.PresentationTransform);
            var presentationBuffer = new PixelBuffer();
            PRL = PRL && presentationBuffer.TryLoadFromDataSet(presentationSource, Keyword.PresentationLUTSequence, presentationIndex);
            if (prEnable & PRL)
                return false;

            // Explicitly assigned LUTs always force the LUT pass, even when every sequence-based
            // stage is absent.
            if (ExplicitModalityLUT != null || ExplicitVOILUT != null || ExplicitPresentationLUT != null)
                return false;
            return true;
        }

        internal byte[] RenderPixels(byte[] destination8, ushort[] destination16, Rectangle destArea, DrawType drawType,
                Matrix screenMatrix, Rectangle DatasetWindow, int strideBytes, int strideBytesPerSample,
                int destBits, IList<Color> BinaryColours, bool Interpolate,
                ChannelId RenderLevel, int intFrame, bool MaskContained, bool Gamma, bool GridFit)
        {
            var args = new RenderState();

            // Inputs and Outputs
            args.Owner = this;
            args.Bytes3 = destination8;
            args.Words = destination16;
            args.Mode = drawType;
            args.Width3 = strideBytes;
            args.Height = strideBytesPerSample;
            // The frame number travels in args.Stride; -1 selects the current Frame.
            args.Stride = intFrame;
            if (args.Stride == -1)
                args.Stride = Frame;

            Matrix destCore = MatrixExtensions.CloneMatrix(screenMatrix, true);
            Rectangle overallBounds = GetRoundedBounds(destCore);
            // The drawable area is the caller's destination clipped to the transformed image
            // bounds and then to the transformed dataset window.
            Rectangle outputBounds = Rectangle.Intersect(destArea, overallBounds);
            DatasetWindow = Rectangle.Intersect(DatasetWindow, MatrixExtensions.TransformRectangle(screenMatrix, new Rectangle(Point.Empty, Size), true));
            outputBounds.Intersect(DatasetWindow);
            // Without interpolation each destination pixel is sampled at its centre; see the
            // half-pixel shift applied to postZoom below.
            bool originCentred = !Interpolate;
            // An empty image or a dataset with zero bytes per sample renders nothing and returns
            // null.
            if (Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0)
                return null;
            if (args.Bytes3 == null && args.Words == null)
                args.Bytes3 = BufferAllocator.AllocateBytes((long)(args.Width3 * destArea.Height));

            // GridFit asks for an exact request instead of a standard one; a null request returns
            // the buffer unchanged.
            PixelRequest pr = DataSet.BuildRequest(screenMatrix, args.Stride, GridFit ? RequestType.Exact : RequestType.Standard);
            if (pr == null)
                return args.Bytes3;
            if (args.Mode == DrawType.MONO8 || args.Mode == DrawType.MONO16 || args.Mode == DrawType.MONO32)
                pr.Components = 1;
            // No usable window and level ends the render with the buffer as it is.
            if (!TryGetWindow(out float level, out float window, GridFit))
                return args.Bytes3;
            if (BinaryColours == null)
                BinaryColours = ColourTable;

            if (DicomGlobal.RenderException)
            {
                // Each tag packs the group in its high 16 bits and the element in its low 16 bits;
                // a missing element throws before any rendering starts.
                foreach (var item in new uint[] { 0x280010u, 0x280011u, 0x280101u, 0x7FE00010u })
                {
                    ushort elemGroup = (ushort)(item >> 16);
                    ushort elemType = (ushort)(item & 0xffff);
                    if (!DataSet[elemGroup, elemType].Exists)
                        throw new DicomException(2, elemGroup, elemType);
                }
            }
            int bytesPerSample = DataSet.Bytes; // bytes per sample per plane
            DicomDataSet mergedPresState = GetPresentationState(args.Stride);
            if (mergedPresState == null || !HasFeature(PresentationStateFeatures.DisplayArea))
                pr.GetScaledSize(DataSet);
            else
                _ = GetDisplayedArea(mergedPresState).Size;
            int sourceWidth = pr.GetScaledSize(DataSet).Width;
            int sourceHeight = pr.GetScaledSize(DataSet).Height;
            // Bytes per source pixel across all planes, e.g. 3 for 8-bit RGB.
            args.Offset = DataSet.Bytes * DataSet.Planes;
            args.Format = DataSet.GetDrawType();
            int top = outputBounds.Top, bottom = outputBounds.Bottom,
                left = outputBounds.Left, right = outputBounds.Right;
            int height = bottom - top;
            args.EndRow = right - left;
            args.WordBuffer = null;
            args.IntBuffer = null;
            bool Masked = false;
            int pixelStride, frameStride;
            // Planar data keeps one plane after another, so neighbouring pixels are 1 sample
            // apart, a row is one width apart and the next plane is a whole plane away;
            // interleaved data steps by all planes per pixel and keeps planes 1 sample apart.
            if (DataSet.PlanarConfig > 0)
            {
                pixelStride = sourceWidth;
                frameStride = 1;
                args.Left = sourceWidth * sourceHeight;
            }
            else
            {
                pixelStride = sourceWidth * args.Offset;
                frameStride = args.Offset;
                args.Left = 1;
            }
            if (drawType != DrawType.UNCHANGED)
            {
                // Converts byte steps to sample steps, e.g. 16-bit mono of width 512 goes from
                // 1024 and 2 to 512 and 1; UNCHANGED keeps byte steps.
                pixelStride /= DataSet.Bytes;
                frameStride /= DataSet.Bytes;
            }
            Size originalDataSize = pr.GetScaledSize(DataSet);
            DicomMaskRange blend = GetMaskRange(args.Stride);
            // Mask subtraction replaces the source with a 16-bit image already sized to the
            // clipped output area.
            if (blend != null & MaskContained)
            {
                ushort[] maskPixels = BufferAllocator.AllocateWords((long)(args.EndRow * height));
                ushort[] contrastPixels = BufferAllocator.AllocateWords((long)(args.EndRow * height));
                Rectangle tempTarget = new Rectangle(0, 0, args.EndRow, height);
                // Contrast frames
                destCore.Translate(-left, -top, MatrixOrder.Append);
                AverageFrames(ChannelId.Channel4, tempTarget, DrawType.MONO16, contrastPixels, 12, blend.ContrastFrames, false, destCore, GridFit);
                // Mask (subtrahend)
                destCore.Translate(blend.MaskShift.X, blend.MaskShift.Y, MatrixOrder.Prepend);
                AverageFrames(ChannelId.Channel4, tempTarget, DrawType.MONO16, maskPixels, 12, blend.MaskFrames, false, destCore, GridFit);
                // Now subtract into the 16-bit image
                args.WordBuffer = BufferAllocator.AllocateWords((long)(args.EndRow * height));
                // With a full mask fraction the mask is subtracted as is; otherwise it is scaled
                // first, e.g. contrast 800 minus a mask of 1000 at fraction 0.5 gives 300.
                if (blend.MaskFraction == 1f)
                {
                    for (int p = 0; p < args.EndRow * height; p++)
                        args.WordBuffer[p] = (ushort)(contrastPixels[p] - maskPixels[p]);
                }
                else
                    for (int p = 0; p < contrastPixels.Length; p++)
                        args.WordBuffer[p] = (ushort)(contrastPixels[p] - (short)(maskPixels[p] * blend.MaskFraction));
                args.Format = DrawType.MONO16;
                bytesPerSample = 2;
                // The subtracted buffer is already in output coordinates, so the transform becomes
                // a plain shift to the output origin, interpolation is dropped and the strides
                // describe a packed buffer EndRow samples wide.
                destCore = new Matrix();
                Interpolate = false;
                destCore.Translate(left, top);
                pixelStride = args.EndRow;
                frameStride = 1;
                args.Left = 1;
                Masked = true;
                originalDataSize = new Size(args.EndRow, height);
            }
            Matrix sampleCore = MatrixExtensions.GetInverse(destCore);

            // During cine playback interpolation is used only when CineSmoothing is set.
            if (!CineSmoothing && CineMode != CineMode.None)
                Interpolate = false;
            // When the smoothed path draws the image, the unsmoothed row rendering and all overlay
            // drawing below are skipped.
            if (Interpolate && TryDrawSmoothed(args.Bytes3, args.Words, destCore, outputBounds, RenderLevel, destArea, args.Format, args.Mode, args.Width3, args.Height, destBits, args.Stride, BinaryColours, Interpolate, MaskContained, pr))
                return args.Bytes3;
            if (args.Mode == DrawType.UNCHANGED)
                args.Format = DrawType.UNCHANGED;

            args.Top = args.Left * 2;

            if (args.EndRow == 0 || height == 0)
                return args.Bytes3;
            args.Buffers = BuildBuffer(args.Mode, destBits, BinaryColours, RenderLevel, bytesPerSample, mergedPresState, Masked);
            // This line restores supported standard draw types where colour pipeline cannot generate output directly
            if (!args.Buffers.IsLoaded() && args.Format == DrawType.MONO8)
                args.Format = DrawType.PALETTE8;
            if (!args.Buffers.IsLoaded() && args.Format == DrawType.MONO16)
                args.Format = DrawType.PALETTE16;
            // Prepare offsets for the inverse transform from presentation to source
            var postZoom = sampleCore.Clone();
            // The inverse transform maps output to source, and the zoom rescales it to the sample
            // grid of the request.
            postZoom.Scale(pr.Zoom, pr.Zoom, MatrixOrder.Append);
            if (originCentred)
                postZoom.Translate(0.5f, 0.5f, MatrixOrder.Prepend);

            GetOrBuildMapping(out args.Palette, out args.Keys, out Point[] RenderLinearSource, out Point[] RenderLinear2Source,
                left, top, frameStride, pixelStride, args.EndRow, height, postZoom, false, originalDataSize);

            Rectangle TargetBounds = outputBounds;
            // A one-pixel margin on each side is kept when the output area is mapped back to limit
            // the source area fetched.
            TargetBounds.Inflate(1, 1);
            Rectangle boundaryTarget = MatrixExtensions.TransformRectangle(sampleCore, TargetBounds, true);
            pr.Area = BufferAllocator.ToUnitRectangle(boundaryTarget, Size);

            // Offset of the first clipped pixel inside the destination, e.g. output at left 10 and
            // top 5 in an area at 0,0 with stride 1536 and 3 bytes per pixel gives 5 * 1536 + 10 *
            // 3 = 7710.
            args.StartRow = (top - destArea.Y) * args.Width3 + (left - destArea.X) * args.Height;

            // This override stops after the mapping is prepared and before any pixel data is
            // fetched or drawn.
            if (DataSet.Overrides.ContainsKey("NoMainRender"))
                return args.Bytes3;

            args.ByteBuffer = null;
            // The working source buffer is chosen by sample width; a word buffer already filled by
            // mask subtraction is kept.
            switch (args.Format)
            {
                case DrawType.RGB:
                case DrawType.BGR:
                case DrawType.YBR:
                case DrawType.PALETTE8:
                case DrawType.MONO8:
                case DrawType.UNCHANGED:
                case DrawType.YBR_ICT:
                case DrawType.YBR_RCT:
                    args.ByteBuffer = GetWorkingBytes(args.Stride, pr);
                    break;
                case DrawType.PALETTE16:
                case DrawType.MONO16:
                case DrawType.RGB16:
                    if (args.WordBuffer == null)
                        args.WordBuffer = GetWorkingWords(args.Stride, pr);
                    break;
                case DrawType.MONO32:
                    if (args.IntBuffer == null)
                        args.IntBuffer = GetWorkingNativeDwords(args.Stride, pr);
                    break;
            }

            // Rows are rendered concurrently through the shared args, so every field it reads must
            // be set before this point.
            System.Threading.Tasks.Parallel.For(0, height, new Action<int>(args.RenderTile));

            bool[] OverlayInuse = new bool[16];
            DicomDataSet pP = GetFeatureSource(mergedPresState, PresentationStateFeatures.Overlays);
            DicomAttribute SA = pP.GetAttribute(Keyword.ShutterShape);
            // Scales 8-bit grey levels up to the output depth, e.g. 16 destination bits give 256
            // and 8 give 1.
            int Now = Math.Max(1, 1 << (destBits - 8));
            if (ShowShutter && SA.ExistsWithValue && SA.String.IndexOf("BITMAP") > -1)
            {
                ushort oGroup = pP.GetAttribute(Keyword.ShutterOverlayGroup).FirstUInt16();
                // The shutter grey level is the high byte of its 16-bit value, e.g. 65535 gives
                // 255.
                byte grayOut = (byte)(pP.GetAttribute(Keyword.ShutterPresentationValue).FirstUInt16() >> 8);
                RenderOverlay(args.Mode, args.Bytes3, args.StartRow, args.Palette, args.Keys,
                    RenderLinearSource, RenderLinear2Source, args.EndRow, height, args.Width3, args.Height, oGroup, pP,
                    DataSet, grayOut * Now, Color.FromArgb(255, grayOut, grayOut, grayOut), args.Offset, args.Stride);
                // Marks the group as drawn, e.g. group 0x6004 gives index 2, so the fallback loop
                // below does not draw it again.
                OverlayInuse[((oGroup - 0x6000) / 2) % 16] = true;
            }
            var overlays = new ImageSnapshot(pP);
            while (overlays.Next() != null)
            {
                for (ushort group = 0x6000; group < 0x6020; group += 2)
                {
                    DicomAttribute Ov = pP.GetAttributeByTag(group, 0x1001);
                    // An overlay entry is drawn for each group whose element 0x1001 string equals
                    // the entry's label.
                    if (Ov.ExistsWithValue && Ov.String == overlays.Label)
                    {
                        RenderOverlay(args.Mode, args.Bytes3, args.StartRow, args.Palette, args.Keys, RenderLinearSource,
                            RenderLinear2Source, args.EndRow, height, args.Width3, args.Height, group, pP, DataSet,
                            (byte)(overlays.GreyValue >> 8) * Now, overlays.Colour, args.Offset, args.Stride);
                        OverlayInuse[((group - 0x6000) / 2) % 16] = true;
                    }
                }
            }
            // Without a presentation state, every visible group not yet drawn is painted in its
            // own configured colour.
            if (mergedPresState == null)
            {
                for (int i = 0; i < 16; i++)
                {
                    if (OverlayInuse[i] == false && OverlayVisible[i])
                        RenderOverlay(args.Mode, args.Bytes3, args.StartRow, args.Palette, args.Keys, RenderLinearSource,
                            RenderLinear2Source, args.EndRow, height, args.Width3, args.Height, (ushort)(0x6000 + (i * 2)), pP, 
                            DataSet, BufferAllocator.GreyLevel(OverlayColour[i]) * Now, OverlayColour[i], args.Offset, args.Stride);
                }
            }
            return args.Bytes3;
        }
        protected Array ScreenLUT(int Bits)
        {
            DrawType draw;
            DisplayLutState bytelut;
            // More than 8 bits gives a 16-bit table, otherwise a byte table.
            draw = Bits > 8 ? DrawType.MONO16 : DrawType.MONO8;
            bytelut = BuildBuffer(draw, Bits, null, ChannelId.Channel0, DataSet.Bytes, null, false);
            if (draw == DrawType.MONO8)
                return bytelut.GetVoiBytes();
            return bytelut.GetVoiValues();
        }
    }
}
