/*
 * Converts raw pixel values through the modality lookup, decides whether a frame can be drawn
 * without any lookup table, and renders a frame into an output buffer with overlays.
 * ConvertPixelArray and RenderImage both get the frame's presentation state from
 * GetPresentationStateFor. ConvertPixelArray maps each sample through a ConversionContext.
 * RenderImage clips the target to the visible image, can replace the source with a mask-subtracted
 * image, builds sampling tables and lookup options, renders rows in parallel through a
 * RenderContext, and then draws the shutter bitmap and the overlay planes onto the same buffer.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// Summary description for DicomImage.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		#region Private

		/// <summary>
		/// Maps every element of a pixel array through the modality lookup for the given frame and
		/// returns a new array of the matching element type, or null when the element type is none
		/// of the six handled.
		/// </summary>
		internal Array ConvertPixelArray(Array pixels, int frame, bool clamp)
		{
			// FrameIndex holds the BitsStored mask and Bias the offset for signed data; with 12
			// bits stored and signed pixels these are 4095 and 2048, and unsigned pixels get a
			// bias of 0.
			ConversionContext context = new ConversionContext(); context.Clamp = clamp; bool signed = PixelRepresentation > 0; context.FrameIndex = (1 << DataSet.BitsStored) - 1; context.Bias = (signed ? 1 << DataSet.BitsStored - 1 : 0); context.Lookup = new PixelWindow(); DicomDataSet presentationState = GetPresentationStateFor(frame);
			// The using block disposes the presentation state when conversion ends; it is entered
			// even when the state is null.
			Array result = null; Type type; Array converted; using (presentationState)
			{
				// The modality lookup comes from the first source that applies: the presentation
				// state when it uses the modality transform, then ExplicitModalityLUT, then the
				// image's own data set; IsLast records whether a table was loaded.
				if (presentationState != null && IsFeatureUsed(PresentationStateFeatures.ModalityTransform))
					context.IsLast = context.Lookup.TryLoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
				else if (ExplicitModalityLUT != null)
					context.IsLast = context.Lookup.LoadLookupTable(ExplicitModalityLUT);
				else
					context.IsLast = context.Lookup.TryLoadFromDataSet(DataSet, Keyword.ModalityLUTSequence, ModalityLUT);

				// Rescale slope and intercept for this frame are written into the context's
				// Position and Duration fields for the per-element mappers.
				DataSet.GetRescaleSlopeAndIntercept(out context.Position, out context.Duration, false, frame);

				type = pixels.GetType();

				// The array's runtime type picks both the mapper and the output element type;
				// float input produces an int array.
				if (type == typeof(byte[]))
					result = Array.ConvertAll<byte, byte>((byte[])pixels, context.MapByte);
				else if (type == typeof(ushort[]))
					result = Array.ConvertAll<ushort, ushort>((ushort[])pixels, context.MapUShort);
				else if (type == typeof(short[]))
					result = Array.ConvertAll<ushort, short>((ushort[])pixels, context.MapShort);
				else if (type == typeof(float[]))
					result = Array.ConvertAll<float, int>((float[])pixels, context.MapFloat);
				else if (type == typeof(uint[]))
					result = Array.ConvertAll<uint, uint>((uint[])pixels, context.MapUInt);
				else if (type == typeof(int[]))
					result = Array.ConvertAll<uint, int>((uint[])pixels, context.MapInt);

				converted = result;
			}
			return converted;
		}

		/// <summary>
		/// Returns true only when the frame can be drawn with no lookup table at all. Any colour
		/// table, palette colour image, active presentation-state transform, loaded LUT, gamma
		/// other than 1, or explicit LUT forces the lookup path.
		/// </summary>
		internal bool PrepareRender(DrawType drawType, int bitDepth, int bytesPerPixel, int frame, IList<Color> colourTable, DrawTarget target, bool skipModality, DicomDataSet presentationState)
		{
			bool applyModality = true, applyVoi = true, applyPresentation = true;
			// Lowest, Low and Medium apply all three stages, High applies none, and Highest
			// applies only the modality stage; skipModality then turns modality off whatever the
			// target.
			switch (target)
			{
				case DrawTarget.Lowest:
				case DrawTarget.Low:
				case DrawTarget.Medium:
					applyModality = true; applyVoi = true; applyPresentation = true;
					break;
				case DrawTarget.High:
					applyModality = false; applyVoi = false; applyPresentation = false;
					break;
				case DrawTarget.Highest:
					applyModality = true; applyVoi = false; applyPresentation = false;
					break;
			}
			if (skipModality) applyModality = false;

			int modalityIndex = ModalityLUT; int voiIndex = VoiLUT; int presentationIndex = PresentationLUT;
			// A supplied colour table always forces the lookup path, before any presentation state
			// is consulted.
			if (colourTable != null) return false;

			bool hasModality = applyModality && modalityIndex > 0;
			bool hasVoi = applyVoi && voiIndex > 0;
			bool hasPresentation = applyPresentation && presentationIndex > 0;
			if (UncompressedPI == "PALETTE COLOR") return false;

			// When the frame has uncompressed data and a presentation state, any of the three
			// transforms in use forces the lookup path, without loading a table.
			bool hasState = HasUncompressedData() && presentationState != null;
			if (hasState && IsFeatureUsed(PresentationStateFeatures.ModalityTransform | PresentationStateFeatures.VoiTransform | PresentationStateFeatures.PresentationTransform))
				return false;

			// Each stage only forces the lookup path when a table with the image's index greater
			// than zero actually loads from the presentation state's sequence.
			DicomDataSet modalityState = ApplyPresentationState(presentationState, PresentationStateFeatures.ModalityTransform); PixelWindow modalityWindow = new PixelWindow();
			hasModality = hasModality && modalityState != null && modalityWindow.TryLoadFromDataSet(modalityState, Keyword.ModalityLUTSequence, modalityIndex);
			if (applyModality && hasModality) return false;

			DicomDataSet voiState = ApplyPresentationState(presentationState, PresentationStateFeatures.VoiTransform); PixelWindow voiWindow = new PixelWindow();
			hasVoi = hasVoi && voiState != null && voiWindow.TryLoadFromDataSet(voiState, Keyword.VOILUTSequence, voiIndex);
			if (applyVoi && hasVoi) return false;

			// Any gamma other than exactly 1 needs a table, whatever the stage results.
			if (Gamma != 1) return false;

			DicomDataSet presentationLutState = ApplyPresentationState(presentationState, PresentationStateFeatures.PresentationTransform); PixelWindow presentationWindow = new PixelWindow();
			hasPresentation = hasPresentation && presentationWindow.TryLoadFromDataSet(presentationLutState, Keyword.PresentationLUTSequence, presentationIndex);
			if (applyPresentation && hasPresentation) return false;

			// Explicit tables are checked last, so the method returns true only if none of the
			// three is set.
			if (ExplicitModalityLUT != null) return false;
			if (ExplicitVOILUT != null) return false;
			return ExplicitPresentationLUT == null;
		}

		/// <summary>
		/// Renders the visible part of one frame into buffer or buffer16 and returns the byte
		/// buffer; context.X and context.Y carry the row stride and the per-pixel step, Width2 the
		/// frame and Flags the bit depth.
		/// </summary>
		internal virtual byte[] RenderImage(byte[] buffer, ushort[] buffer16, Rectangle targetRect, DrawType drawType, System.Drawing.Drawing2D.Matrix matrix, Rectangle clipRect, int stride, int pixelStep, int bitDepth, IList<Color> colourTable, bool smooth, DrawTarget target, int frame, bool applyMask, bool reserved, bool forDisplay, bool drawOverlays = true)
		{
			RenderContext context = new RenderContext();
			// A frame of -1 means the current Frame; the visible rectangle is the target
			// intersected with the image's display bounds and with the clip rectangle.
			context.Owner = this; context.ByteData = buffer; context.UShortData = buffer16; context.SourceType = drawType; context.X = stride; context.Y = pixelStep; context.Width2 = frame; context.Flags = bitDepth; if (context.Width2 == -1) context.Width2 = Frame; System.Drawing.Drawing2D.Matrix imageMatrix = MatrixExtensions.CopyMatrix(matrix, true); Rectangle displayRect = GetRoundedDisplayRect(imageMatrix); Rectangle visibleRect = Rectangle.Intersect(targetRect, displayRect); clipRect = System.Drawing.Rectangle.Intersect(clipRect, MatrixExtensions.TransformRectangle(matrix, new System.Drawing.Rectangle(System.Drawing.Point.Empty, Size), true));
			visibleRect.Intersect(clipRect);
			bool noSmoothing = !smooth;
			// An image with no width, height or bytes per sample yields an empty array instead of
			// the buffer.
			if (Size.Height == 0 || Size.Width == 0 || DataSet.Bytes == 0)
				return new byte[] { };

			// With no buffer supplied, a byte buffer of stride times target height is created.
			if (context.ByteData == null && context.UShortData == null)
				context.ByteData = DicomHelpers.CreateByteArray(context.X * targetRect.Height);

			PixelRequest request = DataSet.CreateZoomedPixelRequest(matrix, context.Width2, forDisplay ? RequestType.Display : RequestType.Synchronous);
			if (request == null) return context.ByteData;
			// Monochrome output asks the request for a single component per pixel.
			if (context.SourceType == DrawType.MONO8 || context.SourceType == DrawType.MONO16 || context.SourceType == DrawType.MONO32)
				request.Components = 1;
			if (!TryGetWindowRange(out float windowLow, out float windowHigh, forDisplay)) return context.ByteData;
			if (colourTable == null) colourTable = GetColourTable();
			// With RenderException set, each listed tag is split into its group and element, and a
			// missing attribute throws before any drawing.
			if (DicomGlobal.RenderException)
			{
				foreach (uint tag in new uint[] { 0x00280010, 0x00280011, 0x00280101, 0x7FE00010 })
				{
					ushort group = (ushort)(tag >> 16); ushort element = (ushort)(tag & 0xFFFF); if (!DataSet[group, element].Exists)
						throw new DicomException(2, group, element);
				}
			}
			int bytesPerSample = DataSet.Bytes; DicomDataSet presentationState = GetPresentationStateFor(context.Width2); int columns = request.GetScaledSize(DataSet).Width;
			int rows = request.GetScaledSize(DataSet).Height; context.Height = DataSet.Bytes * DataSet.Planes; context.TargetType = DataSet.DetermineDrawType(); int top = visibleRect.Top; int bottom = visibleRect.Bottom; int left = visibleRect.Left; int right = visibleRect.Right;
			int height = bottom - top; context.Length = right - left; context.TargetUShorts = null; context.TargetUInts = null; bool masked = false; int rowStride, sampleStride;
			// Planar data steps one sample per pixel and jumps a whole plane between components;
			// interleaved data steps all components per pixel, so an 8-bit RGB image of 512
			// columns gets a row stride of 1536 and a sample stride of 3.
			if (DataSet.PlanarConfig > 0)
			{
				rowStride = columns; sampleStride = 1; context.Stride = columns * rows;
			}
			else
			{
				rowStride = columns * context.Height; sampleStride = context.Height; context.Stride = 1;
			}
			// For any output type but UNCHANGED the strides are divided by bytes per sample,
			// turning byte offsets into element offsets. With a mask range and applyMask set,
			// contrast and mask frames are averaged into 16-bit images the size of the visible
			// rectangle, the mask shifted by MaskShift, and the mask, scaled by MaskFraction when
			// that is not 1, is subtracted pixel by pixel.
			if (context.SourceType != DrawType.UNCHANGED) { rowStride /= DataSet.Bytes; sampleStride /= DataSet.Bytes; } Size scaledSize = request.GetScaledSize(DataSet); DicomMaskRange maskRange = GetMaskRangeForFrame(context.Width2); if (maskRange != null && applyMask) { ushort[] maskPixels = DicomHelpers.CreateUShortArray(context.Length * height); ushort[] contrastPixels = DicomHelpers.CreateUShortArray(context.Length * height); System.Drawing.Rectangle maskRect = new System.Drawing.Rectangle(0, 0, context.Length, height); imageMatrix.Translate(-left, -top, System.Drawing.Drawing2D.MatrixOrder.Append); DrawAveragedFrames(DrawTarget.Highest, maskRect, DrawType.MONO16, contrastPixels, 12, maskRange.ContrastFrames, false, imageMatrix, forDisplay, false); imageMatrix.Translate(maskRange.MaskShift.X, maskRange.MaskShift.Y, System.Drawing.Drawing2D.MatrixOrder.Prepend); DrawAveragedFrames(DrawTarget.Highest, maskRect, DrawType.MONO16, maskPixels, 12, maskRange.MaskFrames, false, imageMatrix, forDisplay, false); context.TargetUShorts = DicomHelpers.CreateUShortArray(context.Length * height); if (maskRange.MaskFraction == 1)
				{
					for (int index = 0; index < context.Length * height; ++index)
						context.TargetUShorts[index] = (ushort)(contrastPixels[index] - maskPixels[index]);
				}
				else
				{
					for (int index = 0; index < contrastPixels.Length; ++index)
						context.TargetUShorts[index] = (ushort)(contrastPixels[index] - (short)(maskPixels[index] * maskRange.MaskFraction));
				}
				// The subtracted image already matches the visible rectangle, so sampling switches
				// to a plain translation to its corner with unit strides and no smoothing.
				context.TargetType = DrawType.MONO16; bytesPerSample = 2; imageMatrix = new System.Drawing.Drawing2D.Matrix(); smooth = false; imageMatrix.Translate(left, top); rowStride = context.Length; sampleStride = 1; context.Stride = 1; masked = true; scaledSize = new Size(context.Length, height); if (context.SourceType == DrawType.UNCHANGED) context.SourceType = DataSet.DetermineDrawType();
			}

			// Smoothing is dropped during cine playback unless CineSmoothing is set.
			System.Drawing.Drawing2D.Matrix inverse = MatrixExtensions.GetInverse(imageMatrix); if (!CineSmoothing && CineMode != CineMode.Static) smooth = false;
			// When filtered drawing succeeds it has already filled the buffer, so the unfiltered
			// path below is skipped.
			if (smooth && DrawFiltered(context.ByteData, context.UShortData, imageMatrix, visibleRect, target, targetRect, context.TargetType, context.SourceType, context.X, context.Y, context.Flags, context.Width2, colourTable, smooth, applyMask, request))
				return context.ByteData;

			if (context.SourceType == DrawType.UNCHANGED) context.TargetType = DrawType.UNCHANGED;
			context.RowOffset = context.Stride * 2; if (context.Length == 0 || height == 0) return context.ByteData;
			// The lookup options depend on whether the source was replaced by the mask-subtracted
			// image.
			context.Options = BuildLut(context.SourceType, context.Flags, colourTable, target, bytesPerSample, presentationState, masked);
			// When the built options do not share one table (UseLutSequence false), mono output is
			// rendered as the matching palette type, so the lookup path is used.
			if (!context.Options.UseLutSequence() && context.TargetType == DrawType.MONO8) context.TargetType = DrawType.PALETTE8; if (!context.Options.UseLutSequence() && context.TargetType == DrawType.MONO16) context.TargetType = DrawType.PALETTE16;
			// The inverse matrix maps output pixels back to source pixels, scaled by the request
			// zoom unless masked; without smoothing a half-pixel offset is prepended.
			System.Drawing.Drawing2D.Matrix sampleMatrix = inverse.Clone(); if (!masked) sampleMatrix.Scale(request.Zoom, request.Zoom, System.Drawing.Drawing2D.MatrixOrder.Append); if (noSmoothing) sampleMatrix.Translate(0.5f, 0.5f, System.Drawing.Drawing2D.MatrixOrder.Prepend);
			// The request area is the visible rectangle grown by one pixel, mapped to source space
			// and normalised to the image size. Start is the buffer offset of the first visible
			// pixel: top 10, left 20, target at the origin, stride 2048 and step 4 give 20480 + 80
			// = 20560.
			TraceCachedLine(out context.Indices, out context.Weights, out Point[] rowPoints, out Point[] columnPoints, left, top, sampleStride, rowStride, context.Length, height, sampleMatrix, false, scaledSize); Rectangle sourceRect = visibleRect; sourceRect.Inflate(1, 1); Rectangle requestRect = MatrixExtensions.TransformRectangle(inverse, sourceRect, true); request.Area = DicomHelpers.NormalizeRectangle(requestRect, Size); context.Start = (top - targetRect.Y) * context.X + (left - targetRect.X) * context.Y;
			// A NoMainRender override returns the buffer before any pixels are fetched or drawn.
			if (DataSet.Overrides.ContainsKey("NoMainRender")) return context.ByteData;
			// Source pixels are fetched in the element width the target type reads; existing
			// mask-subtracted ushorts are kept.
			context.TargetBytes = null; switch (context.TargetType)
			{
				case DrawType.RGB:
				case DrawType.BGR:
				case DrawType.YBR:
				case DrawType.PALETTE8:
				case DrawType.MONO8:
				case DrawType.UNCHANGED:
				case DrawType.YBR_ICT:
				case DrawType.YBR_RCT:
					context.TargetBytes = GetPixelBytes(context.Width2, request); break;
				case DrawType.PALETTE16:
				case DrawType.MONO16:
				case DrawType.RGB16:
					if (context.TargetUShorts == null) context.TargetUShorts = GetPixelUShorts(context.Width2, request); break;
				case DrawType.MONO32:
					if (context.TargetUInts == null) context.TargetUInts = GetPixelUInts(context.Width2, request); break;
			}
			// Rows are independent, so each one is rendered in parallel by the context.
			Parallel.For(0, height, context.RenderFrame);
			// drawn records which of the 16 overlay groups were already painted so none is drawn
			// twice.
			bool[] drawn = new bool[16]; DrawType overlayType = context.SourceType; if (overlayType == DrawType.UNCHANGED) overlayType = DataSet.DetermineDrawType(); if (drawOverlays)
			{
				// valueScale lifts 8-bit overlay values to the output depth; a bit depth of 12
				// gives 16. A bitmap shutter is drawn first, in the grey from the high byte of its
				// presentation value.
				DicomDataSet overlayState = ApplyPresentationState(presentationState, PresentationStateFeatures.Overlays); DicomAttribute shutterShape = overlayState.GetAttributeByKeyword(Keyword.ShutterShape); int valueScale = Math.Max(1, 1 << context.Flags - 8); if (ShowShutter && shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1)
				{
					ushort shutterGroup = overlayState.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).ReadUInt16(); byte shutterValue = (byte)(overlayState.GetAttributeByKeyword(Keyword.ShutterPresentationValue).ReadUInt16() >> 8); DrawOverlay(overlayType, context.ByteData, context.Start, rowPoints, columnPoints, context.Length, height, context.X, context.Y, shutterGroup, overlayState, DataSet, shutterValue * valueScale, Color.FromArgb(255, shutterValue, shutterValue, shutterValue), context.Height, context.Width2); drawn[((shutterGroup - 0x6000) / 2) % 16] = true;
				}
				DataSetReader layerMatcher = new DataSetReader(overlayState);
				// Overlay layers are drawn in the order the reader finds them, each matched to
				// groups 0x6000 to 0x601E by the name in element 0x1001; group 0x6004 maps to slot
				// 2.
				while (layerMatcher.FindTopLayer() != null)
				{
					for (ushort group = 0x6000; group < 0x6020; group += 2)
					{
						DicomAttribute layer = overlayState.GetAttributeByTag(group, 0x1001); if (layer.ExistsWithValue)
						{
							string layerName = layer.String; if (layerName == layerMatcher.Name)
							{
								DrawOverlay(overlayType, context.ByteData, context.Start, rowPoints, columnPoints, context.Length, height, context.X, context.Y, group, overlayState, DataSet, ((byte)(layerMatcher.Order >> 8)) * valueScale, layerMatcher.Color, context.Height, context.Width2); drawn[((group - 0x6000) / 2) % 16] = true;
							}
						}
					}
				}
				// Without a presentation state, overlays flagged visible and not yet drawn are
				// painted in their own colour, with a grey value from that colour.
				if (presentationState == null)
				{
					for (int overlay = 0; overlay < 16; overlay++)
					{
						if (!drawn[overlay] && OverlayVisible[overlay])
						{
							DrawOverlay(overlayType, context.ByteData, context.Start, rowPoints, columnPoints, context.Length, height, context.X, context.Y, (ushort)(0x6000 + overlay * 2), overlayState, DataSet, DicomHelpers.ToGray8(OverlayColour[overlay]) * valueScale, OverlayColour[overlay], context.Height, context.Width2);
						}
					}
				}
			}
			return context.ByteData;
		}
		#endregion
	}
}
