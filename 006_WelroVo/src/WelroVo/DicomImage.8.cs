/*
 * Turns a frame's stored pixels into floats, optionally through the modality transform, and
 * renders a frame into a caller's display buffer. ConvertToFloats picks the modality step:
 * presentation-state LUT, then explicit LUT, then the data set's own LUT, then linear rescale.
 * NeedsRenderPass returns true only when no check finds a colour list, palette, presentation-state
 * transform, gamma or lookup table. RenderPixels clips the target, may build a mask-subtracted
 * frame, builds a sampling map, fills rows in parallel, then draws the shutter and overlays over
 * the result. ScreenLUT reuses ResolveFrame to expose the VOI table used for display.
 */
namespace WelroVo {
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Threading.Tasks;
  using Enums;
  using Internal;
  
  public partial class DicomImage : IDisposable {
  	/// <summary>
  	/// Fetches the raw frame array and hands it to ConvertToFloats, so the modality choice made
  	/// there applies here as well.
  	/// </summary>
  	public float[] PixelValuesByFrame(int Frame, bool ModalityTransform) {
  		return(ConvertToFloats(RawPixelValuesByFrame(Frame), Frame, ModalityTransform));
  	}
  	public Array RawPixelValuesByFrame(int Frame) {
  		return(DataSet.Pixels.b(Frame, DataSet, null, true).v());
  	}
  	internal float[] ConvertToFloats(Array values, int frame, bool modalityTransform) {
  		DicomImage.PixelConversion conversion = new DicomImage.PixelConversion();
  		Boolean signed = PixelRepresentation > 0;
  		// BitsStored 12 gives a Mask of 4095; subtraction binds tighter than the shift, so the
  		// signed Offset below is 1 << 11 = 2048.
  		conversion.Mask = (1 << DataSet.BitsStored) - 1;
  		conversion.Offset = signed ? 1 << DataSet.BitsStored - 1 : 0;
  		conversion.Buffer = new LutBuilder();
  		bool hasModalityLut = false;
  		DicomDataSet presentationState = this.GetPresentationStateFor(frame);
  		// The modality LUT source is chosen in priority order, and only the first matching source
  		// is tried; hasModalityLut is true only if that source actually loaded.
  		if(presentationState != null && this.HasFeature(PresentationStateFeatures.ModalityTransform)) hasModalityLut = conversion.Buffer.LoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
  		else if(ExplicitModalityLUT != null) hasModalityLut = conversion.Buffer.LoadLookupTable(ExplicitModalityLUT);
  		else hasModalityLut = conversion.Buffer.LoadFromDataSet(DataSet, Keyword.ModalityLUTSequence, ModalityLUT);

  		Int32[] integers = null;
  		// Only byte, UInt16 and UInt32 arrays are mapped to integers here.
  		if(values is Byte[]) integers = Array.ConvertAll<byte, Int32>(values as byte[], conversion.MapByte);
  		else if(values is UInt16[]) integers = Array.ConvertAll<UInt16, Int32>(values as UInt16[], conversion.MapUshort);
  		else if(values is UInt32[]) integers = Array.ConvertAll<UInt32, Int32>(values as UInt32[], conversion.MapUint);

  		float[] result;
  		// With modalityTransform off, the masked integers pass through unchanged; otherwise a
  		// loaded LUT wins and linear rescale with this frame's slope and intercept is the
  		// fallback.
  		if(modalityTransform == false) result = Array.ConvertAll<Int32, float>(integers, DicomImage.CharFilter.Instance.Identity);
  		else if(hasModalityLut == true) result = Array.ConvertAll<Int32, float>(integers, conversion.MapInt);
  		else {
  			DicomImage.LinearScale scale = new DicomImage.LinearScale();
  			DataSet.GetRescale(out scale.Slope, out scale.Intercept, false, frame);
  			result = Array.ConvertAll<Int32, float>(integers, scale.Scale);
  		}
  		return(result);
  	}
  	
  	internal bool NeedsRenderPass(DrawType drawType, int bits, int frame, int pixelBytes, IList<Color> colours, DicomImage.DrawOptions options, bool smooth, DicomDataSet presentationState) {
  		Boolean useModality = true;
  		Boolean useVoi = true;
  		Boolean usePresentation = true;
  		// Level0 to Level2 keep all three stages, Level3 drops all, Level4 keeps only modality;
  		// any other option leaves all three enabled.
  		switch(options) {
  			case DicomImage.DrawOptions.Level0:
  			case DicomImage.DrawOptions.Level1:
  			case DicomImage.DrawOptions.Level2:
  			useModality = true;
  			useVoi = true;
  			usePresentation = true;
  			break;
  			case DicomImage.DrawOptions.Level3:
  			useModality = false;
  			useVoi = false;
  			usePresentation = false;
  			break;
  			case DicomImage.DrawOptions.Level4:
  			useModality = true;
  			useVoi = false;
  			usePresentation = false;
  			break;
  		}
  		// Smoothing disables the modality stage whatever the option says.
  		if(smooth) useModality = false;

  		Int32 modalityIndex = ModalityLUT, voiIndex = VoiLUT, presentationIndex = PresentationLUT;
  		if(colours != null) return(false);
  		Boolean hasModality = useModality ? modalityIndex > 0 : false;
  		Boolean hasVoi = useVoi ? voiIndex > 0 : false;
  		Boolean hasPresentation = usePresentation ? presentationIndex > 0 : false;
  		if(UncompressedPI == "PALETTE COLOR") return(false);
  		// A presentation state counts only when this image also has valid data.
  		Boolean usesState = this.HasValidData() ? presentationState != null : false;
  		if(usesState && this.HasFeature(PresentationStateFeatures.ModalityTransform | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform)) return(false);

  		DicomDataSet modalitySource = this.ApplyPresentationState(presentationState, PresentationStateFeatures.ModalityTransform);
  		LutBuilder modalityLut = new LutBuilder();
  		hasModality = hasModality && modalitySource != null ? modalityLut.LoadFromDataSet(modalitySource, Keyword.ModalityLUTSequence, modalityIndex) : false;
  		// Each stage returns false as soon as it is enabled and its LUT loads; the later stages
  		// are checked only if the earlier ones found nothing.
  		if(useModality && hasModality) return(false);

  		DicomDataSet voiSource = this.ApplyPresentationState(presentationState, PresentationStateFeatures.VoiTransform);
  		LutBuilder voiLut = new LutBuilder();
  		hasVoi = hasVoi && voiSource != null ? voiLut.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex) : false;
  		if(useVoi && hasVoi) return(false);

  		// A gamma other than 1.0 blocks the plain path only when no presentation state is in use.
  		if(usesState == false && Gamma != 1.0f) return(false);

  		DicomDataSet presentationSource = this.ApplyPresentationState(presentationState, PresentationStateFeatures.PresentationTransform);
  		LutBuilder presentationLut = new LutBuilder();
  		hasPresentation = hasPresentation ? presentationLut.LoadFromDataSet(presentationSource, Keyword.PresentationLUTSequence, presentationIndex) : false;
  		if(usePresentation && hasPresentation) return(false);

  		// Explicitly set LUTs block the plain path regardless of the option and smoothing flags
  		// above.
  		if(ExplicitModalityLUT != null) return(false);
  		if(ExplicitVOILUT != null) return(false);
  		if(ExplicitPresentationLUT != null) return(false);
  		return(true);
  	}
  	internal byte[] RenderPixels(byte[] buffer, ushort[] shortBuffer, System.Drawing.Rectangle target, DrawType drawType, Matrix transform, Rectangle clip, Int32 stride, Int32 pixelBytes, Int32 bits, IList<Color> colours, Boolean smooth, DicomImage.DrawOptions options, Int32 frame, Boolean subtractMask, Boolean preview, Boolean forPrint) {
  		DicomImage.ImageDrawRequest request = new DicomImage.ImageDrawRequest();
  		request.Owner = this;
  		request.Bytes4 = buffer;
  		request.Shorts = shortBuffer;
  		request.Kind = drawType;
  		request.Width3 = stride;
  		request.Height = pixelBytes;
  		// Stride holds the frame number here, and -1 selects the current Frame.
  		request.Stride = frame;
  		if(request.Stride == -1) request.Stride = Frame;

  		Matrix matrix = MatrixExtensions.CloneMatrix(transform, true);
  		Rectangle displayArea = this.GetDisplayRectangle(matrix);
  		Rectangle drawArea = Rectangle.Intersect(target, displayArea);
  		// The clip is narrowed to the image bounds mapped through the transform, so drawArea ends
  		// up inside the target, the display rectangle and the image.
  		clip = Rectangle.Intersect(clip, MatrixExtensions.TransformRectangle(transform, new Rectangle(Point.Empty, Size), true));
  		drawArea.Intersect(clip);
  		Boolean centrePixels = !smooth;
  		// An empty image yields null, while later early exits return the buffer unchanged.
  		if(Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0) return(null);
  		// When the caller supplies neither buffer, a byte buffer of Width3 times target height is
  		// allocated.
  		if(request.Bytes4 == null && request.Shorts == null) request.Bytes4 = ImageUtilities.NewByteArray(request.Width3 * target.Height);

  		PixelRequest pixelRequest = DataSet.CreateZoomedPixelRequest(transform, request.Stride, forPrint ? RequestType.Print : RequestType.Display);
  		if(pixelRequest == null) return(request.Bytes4);
  		if(request.Kind == DrawType.MONO8 || request.Kind == DrawType.MONO16 || request.Kind == DrawType.MONO32) pixelRequest.Components = 1;
  		float level, window;
  		// Without a usable window and level nothing is drawn, and the buffer is returned as it is.
  		if(this.TryGetWindow(out level, out window, forPrint) == false) return(request.Bytes4);
  		if(colours == null) colours = ColourTable;

  		if(DicomGlobal.RenderException == true) {
  			UInt32[] required = new UInt32[] {0x00280010U, 0x00280011U, 0x00280101U, 0x7fe00010U};
  			foreach(UInt32 tag in required) {
  				// Each tag splits into a 16-bit group and element, e.g. 0x00280010 gives group
  				// 0x0028 and element 0x0010; a missing one throws.
  				UInt16 group = (UInt16)(tag >> 16);
  				UInt16 element = (UInt16)(tag & 65535);
  				if(DataSet[(Int32)group, (Int32)element].Exists == false) throw new DicomException(2, (long)group, (long)element);
  			}
  		}
  		Int32 bytes = DataSet.Bytes;
  		DicomDataSet presentationState = this.GetPresentationStateFor(request.Stride);
  		Int32 width = pixelRequest.GetScaledSize(DataSet).Width;
  		Int32 height = pixelRequest.GetScaledSize(DataSet).Height;
  		request.Depth = DataSet.Bytes * DataSet.Planes;
  		request.SecondaryKind = DataSet.GetDrawType();
  		Int32 top = drawArea.Top;
  		Int32 bottom = drawArea.Bottom;
  		Int32 left = drawArea.Left;
  		Int32 right = drawArea.Right;
  		Int32 rows = bottom - top;
  		request.Gain = right - left;
  		request.SecondaryShorts = null;
  		request.Words = null;
  		Boolean masked = false;
  		Int32 rowStride;
  		Int32 pixelStride;
  		// For planar data the components sit a whole plane apart (Left = width*height); for
  		// interleaved data they are adjacent and a pixel spans Depth bytes.
  		if(DataSet.PlanarConfig > 0) {
  			rowStride = width;
  			pixelStride = 1;
  			request.Left = width * height;
  		}
  		else {
  			rowStride = width * request.Depth;
  			pixelStride = request.Depth;
  			request.Left = 1;
  		}
  		if(request.Kind != DrawType.UNCHANGED) {
  			// Strides become element counts rather than bytes, e.g. 16-bit mono at width 512 has
  			// rowStride 1024 bytes, giving 512.
  			rowStride = rowStride / DataSet.Bytes;
  			pixelStride = pixelStride / DataSet.Bytes;
  		}
  		Size sourceSize = pixelRequest.GetScaledSize(DataSet);
  		DicomMaskRange maskRange = this.FindMaskRange(request.Stride);
  		// Contrast and mask frames are averaged into 16-bit buffers sized to the draw area; the
  		// matrix is moved so the draw area starts at 0,0, and the mask is drawn again with
  		// MaskShift applied.
  		if(maskRange != null && subtractMask) {
  			UInt16[] mask = ImageUtilities.NewUShortArray(request.Gain * rows);
  			UInt16[] contrast = ImageUtilities.NewUShortArray(request.Gain * rows);
  			Rectangle area = new Rectangle(0, 0, request.Gain, rows);
  			matrix.Translate(-left, -top, MatrixOrder.Append);
  			this.RenderAveragedFrames(DicomImage.DrawOptions.Level4, area, DrawType.MONO16, contrast, 12, maskRange.ContrastFrames, false, matrix, forPrint);
  			matrix.Translate(maskRange.MaskShift.X, maskRange.MaskShift.Y, MatrixOrder.Prepend);
  			this.RenderAveragedFrames(DicomImage.DrawOptions.Level4, area, DrawType.MONO16, mask, 12, maskRange.MaskFrames, false, matrix, forPrint);
  			request.SecondaryShorts = ImageUtilities.NewUShortArray(request.Gain * rows);
  			// The difference is cast to UInt16, so a negative result wraps, e.g. 100 minus 150
  			// becomes 65486.
  			if(maskRange.MaskFraction == 1.0f) for(int i = 0; i < request.Gain * rows; i++) request.SecondaryShorts[i] = (UInt16)(contrast[i] - mask[i]);
  			else for(int i = 0; i < contrast.Length; i++) request.SecondaryShorts[i] = (UInt16)(contrast[i] - (Int16)(mask[i] * maskRange.MaskFraction));
  			request.SecondaryKind = DrawType.MONO16;
  			bytes = 2;
  			// After subtraction the source is already in draw-area pixels, so the matrix becomes a
  			// plain translation, smoothing is off and the row stride is the area width.
  			matrix = new Matrix();
  			smooth = false;
  			matrix.Translate(left, top);
  			rowStride = request.Gain;
  			pixelStride = 1;
  			request.Left = 1;
  			masked = true;
  			sourceSize = new Size(request.Gain, rows);
  		}
  		Matrix inverse = MatrixExtensions.InvertMatrix(matrix);
  		if(CineSmoothing == false && CineMode != Enums.CineMode.Off) smooth = false;
  		// If the smoothed renderer reports success its output is final and the nearest-sample path
  		// below is skipped.
  		if(smooth == true && this.RenderSmoothed(request.Bytes4, request.Shorts, matrix, drawArea, options, target, request.SecondaryKind, request.Kind, request.Width3, request.Height, bits, request.Stride, colours, smooth, subtractMask, pixelRequest) == true) return(request.Bytes4);
  		if(request.Kind == DrawType.UNCHANGED) request.SecondaryKind = DrawType.UNCHANGED;
  		// Top is twice Left, e.g. 2*width*height for planar data and 2 for interleaved data.
  		request.Top = request.Left * 2;
  		if(request.Gain == 0 || rows == 0) return(request.Bytes4);
  		request.Buffer = this.ResolveFrame(request.Kind, bits, colours, options, bytes, presentationState, masked);
  		// When the resolved LUT state is not dirty, mono kinds are switched to their palette
  		// kinds.
  		if(request.Buffer.IsDirty() == false && request.SecondaryKind == DrawType.MONO8) request.SecondaryKind = DrawType.PALETTE8;
  		if(request.Buffer.IsDirty() == false && request.SecondaryKind == DrawType.MONO16) request.SecondaryKind = DrawType.PALETTE16;
  		Matrix sampling = inverse.Clone();
  		sampling.Scale(pixelRequest.Zoom, pixelRequest.Zoom, MatrixOrder.Append);
  		// The sampling matrix maps screen points into the zoomed source; without smoothing, the
  		// half-pixel shift samples at pixel centres.
  		if(centrePixels == true) sampling.Translate(0.5f, 0.5f, MatrixOrder.Prepend);
  		Point[] startPoints, endPoints;
  		this.BuildSamplingMap(out request.Indexes, out request.Offsets, out startPoints, out endPoints, left, top, pixelStride, rowStride, request.Gain, rows, sampling, false, sourceSize);
  		Rectangle inflated = drawArea;
  		inflated.Inflate(1, 1);
  		// The draw area is inflated by one pixel before being mapped back, so the pixel request
  		// also covers source pixels at its edges.
  		Rectangle sourceArea = MatrixExtensions.TransformRectangle(inverse, inflated, true);
  		pixelRequest.Area = ImageUtilities.a(sourceArea, Size);
  		// Target at 0,0, draw area at 10,20, Width3 1024 and Height 4 give Bias 20*1024 + 10*4 =
  		// 20520.
  		request.Bias = (top - target.Y) * request.Width3 + (left - target.X) * request.Height;
  		// The NoMainRender override stops here, so neither pixels nor overlays are drawn.
  		if(DataSet.Overrides.ContainsKey("NoMainRender")) return(request.Bytes4);
  		request.SecondaryBytes = null;
  		switch(request.SecondaryKind) {
  			case DrawType.RGB:
  			case DrawType.BGR:
  			case DrawType.YBR:
  			case DrawType.PALETTE8:
  			case DrawType.MONO8:
  			case DrawType.UNCHANGED:
  			case DrawType.YBR_ICT:
  			case DrawType.YBR_RCT:
  			request.SecondaryBytes = this.GetPixelBytes(request.Stride, pixelRequest);
  			break;
  			case DrawType.PALETTE16:
  			case DrawType.MONO16:
  			case DrawType.RGB16:
  			// A mask-subtracted result already sits in SecondaryShorts and is kept rather than
  			// refetched.
  			if(request.SecondaryShorts == null) request.SecondaryShorts = this.GetPixelUShorts(request.Stride, pixelRequest);
  			break;
  			case DrawType.MONO32:
  			if(request.Words == null) request.Words = this.GetPixelUInts(request.Stride, pixelRequest);
  			break;
  		}

  		// Rows may run concurrently and in any order; Parallel.For returns only after every row is
  		// done, so overlays below draw on finished pixels.
  		Parallel.For(0, rows, new Action<Int32>(request.Execute));
  		// One flag per overlay group 0x6000 to 0x601E, e.g. group 0x6004 maps to index 2.
  		Boolean[] drawn = new Boolean[16];
  		DicomDataSet overlaySource = this.ApplyPresentationState(presentationState, PresentationStateFeatures.Overlays);
  		DicomAttribute shutterShape = overlaySource.GetAttributeByKeyword(Keyword.ShutterShape);
  		// Subtraction binds before the shift, so bits 8 gives scale 1 and bits 12 gives 16,
  		// stretching 8-bit overlay values to the output depth.
  		Int32 scale = Math.Max(1, 1 << bits - 8);
  		if(ShowShutter && shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1) {
  			UInt16 shutterGroup = overlaySource.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).GetFirstUInt16();
  			// The presentation value keeps its high byte, e.g. 0xFFFF gives 255, then is
  			// multiplied by scale.
  			Byte shutterValue = (Byte)(overlaySource.GetAttributeByKeyword(Keyword.ShutterPresentationValue).GetFirstUInt16() >> 8);
  			this.RenderPixels(request.Kind, request.Bytes4, request.Bias, request.Indexes, request.Offsets, startPoints, endPoints, request.Gain, rows, request.Width3, request.Height, shutterGroup, overlaySource, DataSet, shutterValue * scale, Color.FromArgb(255, shutterValue, shutterValue, shutterValue), request.Depth, request.Stride);
  			drawn[(shutterGroup - 0x6000) / 2 % 16] = true;
  		}

  		DataSetHolder layers = new DataSetHolder(overlaySource);
  		while(layers.b() != null) {
  			// Each overlay group whose activation layer (element 0x1001) equals the current
  			// layer's f string is drawn in that layer's colour; a group that matches several
  			// layers is drawn once per layer.
  			for(UInt16 group = 0x6000; group < 0x6020; group += 2) {
  				DicomAttribute activationLayer = overlaySource.GetAttribute(group, 0x1001);
  				if(activationLayer.ExistsWithValue && activationLayer.String == layers.f) {
  					this.RenderPixels(request.Kind, request.Bytes4, request.Bias, request.Indexes, request.Offsets, startPoints, endPoints, request.Gain, rows, request.Width3, request.Height, group, overlaySource, DataSet, (Byte)(layers.e >> 8) * scale, layers.a, request.Depth, request.Stride);
  					drawn[(group - 0x6000) / 2 % 16] = true;
  				}
  			}
  		}

  		// Without a presentation state, visible overlays not already drawn use OverlayColour, with
  		// the grey byte scaled like the shutter value.
  		if(presentationState == null) {
  			for(Int32 i = 0; i < 16; i++) {
  				if(drawn[i] == false && OverlayVisible[i] == true) {
  					this.RenderPixels(request.Kind, request.Bytes4, request.Bias, request.Indexes, request.Offsets, startPoints, endPoints, request.Gain, rows, request.Width3, request.Height, (UInt16)(0x6000 + i * 2), overlaySource, DataSet, ImageUtilities.ToGrayByte(OverlayColour[i]) * scale, OverlayColour[i], request.Depth, request.Stride);
  				}
  			}
  		}

  		return(request.Bytes4);
  	}
  	
  	protected Array ScreenLUT(int Bits) {
  		// Bits up to 8 select an 8-bit table and anything above selects 16-bit; the table is
  		// resolved with Level0, no colours, no presentation state and no mask.
  		DrawType drawType = Bits <= 8 ? DrawType.MONO8 : DrawType.MONO16;
  		LutState lut = this.ResolveFrame(drawType, Bits, null, DicomImage.DrawOptions.Level0, DataSet.Bytes, null, false);
  		if(drawType == DrawType.MONO8) return(lut.GetVoiLutBytes());
  		return(lut.GetVoiLutValues());
  	}
  }
}
