/*
 * Smooths and resamples a region of a DICOM image for drawing, and averages several frames into
 * one buffer. DrawFiltered picks a filter mode from the matrix scale and zoom. It renders the
 * source through RenderImage into a padded intermediate buffer, or hands that buffer to a
 * registered UserSmoothing handler. Otherwise it builds per-column and per-row weight tables, with
 * an optional unsharp kernel folded in, stores them in a BlitState, and runs two Parallel.For
 * passes over it. ComputeFilteredSums and WriteFilteredPixels are the horizontal and vertical
 * weighted-sum steps for such tables: the first fills a float buffer from source bytes, and the
 * second clamps that buffer's sums into the destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using WelroVo.Enums;
using WelroVo.Internal;
using Rectangle = System.Drawing.Rectangle;

namespace WelroVo
{
	/// <summary>
	/// Class for rendering DICOM using the GDI
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		#region Public Properties

		/// <summary>
		/// Allows the user to specify a custom smoothing function
		/// </summary>
		public CustomSmoothingFunctionDelegate CustomSmoothingFunction
		{
			get { return customSmoothingFunction; }
			set { customSmoothingFunction = value; }
		}

		public event UserSmoothingHandler UserSmoothing
		{
			// Lock-free subscribe: the combined delegate is stored only if the field still holds
			// the value just read; otherwise another thread changed it and the loop retries.
			add
			{
				UserSmoothingHandler handler;
				do
				{
					handler = smoothingHandler;
					var handler2 = (UserSmoothingHandler)Delegate.Combine(handler, value);
					if(Interlocked.CompareExchange(ref smoothingHandler, handler2, handler) == handler)
						return;
				} while(true);
			}
			// Same compare-and-swap retry as add, using Delegate.Remove.
			remove
			{
				UserSmoothingHandler handler;
				do
				{
					handler = smoothingHandler;
					var handler2 = (UserSmoothingHandler)Delegate.Remove(handler, value);
					if(Interlocked.CompareExchange(ref smoothingHandler, handler2, handler) == handler)
						return;
				} while(true);
			}
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Returns false when no filtering applies, so the image is drawn some other way. Returns
		/// true when the work is done here, by a user handler, or by one of the NoSmooth overrides.
		/// </summary>
		internal bool DrawFiltered(byte[] pixels, ushort[] words, Matrix matrix, Rectangle areaToDraw, DrawTarget map, Rectangle mapArea, DrawType requestedDrawType, DrawType drawType, int destinationHeight, int destinationWidth, int bitsStored, int frame, IList<Color> palette, bool drawUsingWord, bool inverted, PixelRequest request)
		{
			BlitState t = new BlitState();
			t.Kind = drawType;
			t.Bytes2 = pixels;
			t.Words = words;
			t.SourceRect = areaToDraw;
			t.TargetRect = mapArea;
			t.Stride = destinationHeight;
			t.BitDepth = destinationWidth;
			t.Channel = bitsStored;

			// With the "NoSmooth" override the method reports success before anything is rendered.
			if(DataSet.Overrides.ContainsKey("NoSmooth"))
				return true;

			int magification = 1;

			// Size of a unit square after the matrix gives the current per-axis scale.
			SizeF scale = MatrixExtensions.AbsoluteTransformSize(matrix, new SizeF(1, 1));
			float yscale = scale.Height;
			float xscale = scale.Width;
			if(request.Zoom != 1)
			{
				// When zoomed out, magnification is the whole-number reduction factor; for example
				// Zoom 0.25 gives 4. For Zoom > 1 it stays 1.
				magification = Math.Max(1, (int)(1 / request.Zoom));
				// Dividing by the zoom turns, for example, a matrix scale of 0.5 at Zoom 0.5 into
				// a scale of 1.
				yscale /= request.Zoom;
				xscale /= request.Zoom;
			}

			// The caller's matrix is cloned so the magnification scaling does not alter it.
			Matrix matrix2 = matrix.Clone();
			matrix2.Scale(magification, magification);
			t.Columns = t.SourceRect.Width;
			int sourceHeight = t.SourceRect.Height;
			// At exactly 1:1 with no unsharp masking there is nothing to resample.
			if(xscale == 1 && yscale == 1 && !IsUnsharpActive())
				return false;
			bool doSmoothing;
			FilterMode actualMode = SelectFilterMode(yscale, xscale);
			switch(actualMode)
			{
				case FilterMode.MovingAverage:
				case FilterMode.BSpline:
				case FilterMode.BSpline2:
				case FilterMode.CubicSpline:
				case FilterMode.BiLinear:
					doSmoothing = true;
					break;
				default:
					doSmoothing = false;
					break;
			}

			// Unsharp masking needs the weight tables, so it forces smoothing: BiLinear when
			// either axis is magnified, Replicate otherwise.
			if(!doSmoothing && IsUnsharpActive())
			{
				doSmoothing = true;
				actualMode = (xscale > 1 || yscale > 1) ? FilterMode.BiLinear : FilterMode.Replicate;
			}

			// For UNCHANGED data, smoothing is kept only when the requested output is MONO8, BGR
			// or RGB.
			if(t.Kind == DrawType.UNCHANGED)
				if(requestedDrawType != DrawType.MONO8 && requestedDrawType != DrawType.BGR && requestedDrawType != DrawType.RGB)
					doSmoothing = false;

			if(!doSmoothing)
				return false;

			// When unset, FilterLength is derived from zoom; for example Zoom 0.3 gives ceil(3.33)
			// = 4, and any zoom of 1 or more gives 1.
			if(FilterLength == 0)
			{
				if(request.Zoom < 1)
					FilterLength = (int)Math.Ceiling(1f / request.Zoom);
				else if(request.Zoom >= 1)
					FilterLength = 1;
			}

			int windowWidth;
			// Taps per output sample: MovingAverage uses twice FilterLength (4 gives 8), or 1/min
			// scale + 1 for a negative FilterLength (0.25 gives 5). BiLinear uses 2 and the other
			// modes use 4.
			if(actualMode == FilterMode.MovingAverage)
			{
				if(FilterLength > 0)
					windowWidth = FilterLength * 2;
				else
					windowWidth = (int)(1f / Math.Min(yscale, xscale)) + 1;
			}
			else if(actualMode == FilterMode.BiLinear)
				windowWidth = 2;
			else
				windowWidth = 4;


			int leftGap, rightGap;
			// Padding around the intermediate window; windowWidth 4 gives 4, and UnsharpLength 2
			// raises it to 6. The same value pads both axes.
			leftGap = rightGap = ((windowWidth + 5) / 2);
			leftGap = rightGap += UnsharpLength;
			// Rows is the tap count per output sample; unsharp masking widens it by UnsharpLength
			// on each side.
			t.Rows = windowWidth;
			if(IsUnsharpActive())
				t.Rows += UnsharpLength * 2;

			Matrix scaleMatrix = MatrixExtensions.GetInverse(new Matrix((float) xscale, 0, 0, (float) yscale, 0, 0)); 
			// Maps the source into the padded intermediate buffer: it undoes magnification, moves
			// the source rectangle's corner to the origin, divides by the scale and shifts by the
			// padding. MovingAverage adds a half-pixel shift.
			Matrix backMatrix = MatrixExtensions.CopyMatrix(matrix2, true);
			backMatrix.Scale(1f / magification, 1f / magification);
			backMatrix.Translate(-t.SourceRect.X, -t.SourceRect.Y, MatrixOrder.Append);
			backMatrix.Multiply(scaleMatrix, MatrixOrder.Append);
			backMatrix.Translate(leftGap, rightGap, MatrixOrder.Append);
			if(actualMode == FilterMode.MovingAverage)
				backMatrix.Translate(0.5f, 0.5f, MatrixOrder.Append);
			Matrix correctedForwardMatrix = DicomHelpers.RoundMatrixElements(backMatrix, -1, magification);
			// gx and gy hold the offset lost by rounding the matrix; they are added to the sample
			// positions below so the taps stay aligned with the rendered buffer.
			float gx = correctedForwardMatrix.OffsetX - backMatrix.OffsetX;
			float gy = correctedForwardMatrix.OffsetY - backMatrix.OffsetY;
			SizeF newSize = MatrixExtensions.AbsoluteTransformSize(scaleMatrix, t.SourceRect.Size) + new SizeF(leftGap * 2, rightGap * 2);
			int sourceWindowWidth = (int)(newSize.Width);
			int sourceWindowHeight = (int)(newSize.Height);
			// The height is raised so that the taps of the last source row still fall inside the
			// buffer.
			var val = (int)((sourceHeight + 1 + 0.5f) / yscale + t.Rows + 1);
			if(sourceWindowHeight < val)
				sourceWindowHeight = val;
			// Bytes per sample rounded up, so bitsStored 12 gives 2 and 8 gives 1.
			int bytesPerWord = (bitsStored + 7) / 8;
			t.SampleCount = 1;
			DrawType sourceDrawType = t.Kind;
			if(t.Kind != DrawType.MONO16 && !ShouldRender(false))
				sourceDrawType = DrawType.MONO8;
			if(t.Kind == DrawType.UNCHANGED)
				sourceDrawType = requestedDrawType;
			if((sourceDrawType == DrawType.RGB) || (sourceDrawType == DrawType.BGR))
				t.SampleCount = 3;
			// Depth is the intermediate buffer's row stride in bytes.
			t.Depth = sourceWindowWidth * bytesPerWord * t.SampleCount;
			t.Pixels2 = DicomHelpers.CreateByteArray(t.Depth * sourceWindowHeight);
			Rectangle sourceArea = new Rectangle(0, 0, sourceWindowWidth, sourceWindowHeight);
			RenderImage(t.Pixels2, null, sourceArea, sourceDrawType, correctedForwardMatrix, sourceArea, t.Depth, bytesPerWord * t.SampleCount, bitsStored, null, false, map, frame, inverted, false, request.Synchronous == RequestType.Synchronous, true);
			// "NoSmooth2" stops after the intermediate buffer is rendered.
			if(DataSet.Overrides.ContainsKey("NoSmooth2"))
				return true;

			// A handler that returns true has written the destination itself, and the built-in
			// filter is skipped.
			if(smoothingHandler != null)
			{
				var arg = new UserSmoothingArgs
				{
					Destination = t.Bytes2 == null ? t.Words : t.Bytes2,
					AreaToDraw = t.SourceRect,
					DestinationSize = new Size(t.BitDepth, t.Stride),
					Source = t.Pixels2,
					SourceArea = sourceArea,
					Matrix = matrix,
					MapArea = t.TargetRect
				};
				if(smoothingHandler(arg))
					return true;
			}

			int outputSize = (sourceWindowHeight + 2) * t.Columns * t.SampleCount;
			t.Scales = BuildLut(outputSize);
			t.Flags = t.Columns * t.SampleCount;
			// IsSigned marks an RGB or BGR target whose source was rendered as MONO8.
			t.IsSigned = (t.Kind == DrawType.RGB || t.Kind == DrawType.BGR) && sourceDrawType == DrawType.MONO8;
			t.Offsets = DicomHelpers.CreateFloatArray(t.Columns * t.Rows);
			t.Lookup = DicomHelpers.CreateIntArray(t.Columns);
			float[] oneRowOfWeights = DicomHelpers.CreateFloatArray(t.Rows);
			for(int i = 0; i < t.Columns; i++)
			{
				int startForRow = i * t.Rows;
				// Fractional source position of output column i, split into integer start and
				// fraction. Example: gx 0, xscale 0.5, leftGap 4, windowWidth 4 gives 1 + 4 − 2 +
				// 0.5 = 3.5, so start 3 and fraction 0.5.
				float xp = gx + (i + 0.5f) / xscale + leftGap - (windowWidth / 2F) + 0.5f;
				int start = (int)xp;
				xp -= start;
				ComputeFilterWeights(xp, t.Offsets, startForRow, windowWidth, actualMode, brightnessLevel);
				// Convolves the filter taps with a kernel of length 2·UnsharpLength+1 whose centre
				// is cp and whose other entries are lp. That kernel sums to 1: for Enhancement 0.5
				// and Length 1, lp = −1/6, cp = 4/3, and 4/3 − 2/6 = 1. Start moves left by
				// UnsharpLength because the kernel is wider.
				if(IsUnsharpActive())
				{
					const int repeats = 1;
					float lp = -UnsharpEnhancement / (UnsharpLength * 2 + 1);
					float cp = 1 + UnsharpEnhancement + lp;
					start -= UnsharpLength;
					for(int j = 0; j < t.Rows; j++)
						oneRowOfWeights[j] = 0;
					for(int repeat = 0; repeat < repeats; repeat++)
						for(int index = 0; index < UnsharpLength * 2 + 1; index++)
							for(int j = 0; j < windowWidth; j++)
							{
								if(index == UnsharpLength)
									oneRowOfWeights[j + index] += t.Offsets[j + startForRow] * cp;
								else
									oneRowOfWeights[j + index] += t.Offsets[j + startForRow] * lp;
							}
					Array.Copy(oneRowOfWeights, 0, t.Offsets, startForRow, t.Rows);
				}
				t.Lookup[i] = start;
			}
			// Same weight construction for each source row, using yscale and gy.
			t.Ratios = DicomHelpers.CreateFloatArray(sourceHeight * t.Rows);
			float[] oneColOfWeights = DicomHelpers.CreateFloatArray(t.Rows);
			t.Indexes = DicomHelpers.CreateIntArray(sourceHeight);
			for(int i = 0; i < sourceHeight; i++)
			{
				int startForCol = i * t.Rows;
				float yp = gy + (i + 0.5f) / yscale + leftGap - (windowWidth / 2F) + 0.5f;
				int start = (int)yp;
				yp -= start;
				ComputeFilterWeights(yp, t.Ratios, startForCol, windowWidth, actualMode, brightnessLevel);
				if(IsUnsharpActive())
				{
					const int repeats = 1;
					float lp = -UnsharpEnhancement / (UnsharpLength * 2 + 1);
					float cp = 1 + UnsharpEnhancement + lp;
					start -= UnsharpLength;
					for(int j = 0; j < t.Rows; j++)
						oneColOfWeights[j] = 0;
					for(int repeat = 0; repeat < repeats; repeat++)
						for(int index = 0; index < UnsharpLength * 2 + 1; index++)
							for(int j = 0; j < windowWidth; j++)
							{
								if(index == UnsharpLength)
									oneColOfWeights[j + index] += t.Ratios[j + startForCol] * cp;
								else
									oneColOfWeights[j + index] += t.Ratios[j + startForCol] * lp;
							}
					Array.Copy(oneColOfWeights, 0, t.Ratios, startForCol, t.Rows);
				}
				t.Indexes[i] = start;
			}

			int syy = 0;
			int eyy = sourceHeight;
			t.StartRow = 0;
			t.EndRow = sourceWindowHeight;
			t.Minimum = 0;
			t.Maximum = t.Columns;
			// Parallel.For returns only when every iteration is done, so all DrawRow calls over
			// the columns finish before DrawRegion runs over the rows.
			Parallel.For(t.Minimum, t.Maximum, t.DrawRow);
			Parallel.For(syy, eyy, t.DrawRegion);
			return true;
		}

		/// <summary>
		/// Work out which method to use, depending on stuff
		/// </summary>
		FilterMode SelectFilterMode(float yscale, float xscale)
		{
			FilterMode actualMode;
			// Magnification is assumed if either axis is enlarged. An unset mode, meaning the enum
			// default, falls back to Replicate or MovingAverage.
			if(xscale > 1 || yscale > 1)
			{
				actualMode = MagnificationMode;
				if(actualMode == default(FilterMode))
					actualMode = FilterMode.Replicate;
			}
			else
			{
				actualMode = MinificationMode;
				if(actualMode == default(FilterMode))
					actualMode = FilterMode.MovingAverage;
			}
			return actualMode;
		}

		/// <summary>
		/// Vertical pass: for each output row z1 it sums destinationHeight weights from weightsY,
		/// starting at z1·destinationHeight, against values rows spaced i apart from startsY[z1].
		/// The result is clamped and written at the drawn area's offset inside mapArea.
		/// </summary>
		static void WriteFilteredPixels(byte[] pixels, ushort[] words, Rectangle areaToDraw, Rectangle mapArea, DrawType drawType, int destinationWidth, int bytesPerRow, int bitsStored, int destinationHeight, int bytesPerWord, float[] values, int i, bool doWires, float[] weightsY, int[] startsY, int startY, int endY, int startX, int endX)
		{
			for(int z1 = startY; z1 < endY; z1++)
			{
				int y1 = z1 * destinationHeight;
				int y2 = (z1 + 1) * destinationHeight;
				if(drawType == DrawType.MONO16)
				{
					// MONO16 clamps to the stored bit range, for example 12 bits gives 0–4095; the
					// byte paths clamp to 0–255.
					float maxGrey = (1 << bitsStored) - 1;
					for(int j = startX; j < endX * bytesPerWord; j++)
					{
						int p = startsY[z1] * i + j;
						float sum = 0;
						for(int y = y1; y < y2; y++)
						{
							sum += weightsY[y] * values[p];
							p += i;
						}
						if(sum < 0)
							sum = 0;
						if(sum > maxGrey)
							sum = maxGrey;
						var s = (ushort)sum;
						if(pixels != null)
							Array.Copy(BitConverter.GetBytes(s), 0, pixels, (z1 + areaToDraw.Y - mapArea.Y) * destinationWidth + (areaToDraw.X - mapArea.X + j) * bytesPerRow, 2);
						else
							words[((z1 + areaToDraw.Y - mapArea.Y) * destinationWidth + (areaToDraw.X - mapArea.X + j) * bytesPerRow) / 2] = s;
					}
				}
				else
				{
					// Output is addressed in the full destination buffer, so the row and column
					// are shifted by the offset of the drawn area inside the map area, as for
					// MONO16 above.
					int q = (z1 + areaToDraw.Y - mapArea.Y) * destinationWidth + (areaToDraw.X - mapArea.X + startX) * bytesPerRow;
					// doWires writes one grey value into three consecutive bytes.
					if(doWires)
					{
						for(int j = startX; j < endX * bytesPerWord; j++)
						{
							int p = startsY[z1] * i + j;
							float sum = 0;
							for(int y = y1; y < y2; y++)
							{
								sum += weightsY[y] * values[p];
								p += i;
							}
							if(sum < 0)
								sum = 0;
							if(sum > 255)
								sum = 255;
							pixels[q] = pixels[q + 1] = pixels[q + 2] = (byte)sum;
							q += bytesPerRow;
						}
					}
					else
					{
						// When a pixel occupies more bytes than its samples, a 255 byte follows
						// each group; bytesPerWord 3 with bytesPerRow 4 gives B,G,R,255.
						if(bytesPerRow > bytesPerWord)
						{
							for(int j = startX; j < endX * bytesPerWord; j++)
							{
								int p = startsY[z1] * i + j;
								float sum = 0;
								for(int y = y1; y < y2; y++)
								{
									sum += weightsY[y] * values[p];
									p += i;
								}
								if(sum < 0)
									sum = 0;
								if(sum > 255)
									sum = 255;
								pixels[q++] = (byte)sum;
								if(j % bytesPerWord == bytesPerWord - 1)
									pixels[q++] = 255;
							}
						}
						else
						{
							for(int j = startX; j < endX * bytesPerWord; j++)
							{
								int p = startsY[z1] * i + j;
								float sum = 0;
								for(int y = y1; y < y2; y++)
								{
									sum += weightsY[y] * values[p];
									p += i;
								}
								if(sum < 0)
									sum = 0;
								if(sum > 255)
									sum = 255;
								pixels[q++] = (byte)sum;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Horizontal pass: for rows firstRow to lastRow, each column sums k weights from weightsX
		/// against source samples starting at startsX[z1]. Results are stored in values with a row
		/// stride of destinationHeight columns, times elements.
		/// </summary>
		static void ComputeFilteredSums(DrawType sourceDrawType, int destinationHeight, byte[] pixels, int k, int elements, int bytesPerRowX, float[] values, int firstCol, int lastCol, int firstRow, int lastRow, float[] weightsX, int[] startsX)
		{
			for(int j = firstRow; j < lastRow; j++)
				if(sourceDrawType == DrawType.MONO16)
				{
					int q = j * bytesPerRowX;
					int s = j * destinationHeight + firstCol;
					int l = firstCol * k;
					for(int z1 = firstCol; z1 < lastCol; z1++)
					{
						int ss = q + startsX[z1] * 2;
						float sum = 0;
						for(int z = 0; z < k; z++)
							sum += weightsX[l++] * (pixels[ss++] + (pixels[ss++] << 8));
						values[s++] = sum;
					}
				}
				else
				{
					int z = j * bytesPerRowX;
					int s = (j * destinationHeight + firstCol) * elements;
					if(elements == 1)
					{
						int y = firstCol * k;
						for(int z1 = firstCol; z1 < lastCol; z1++)
						{
							int start = z + startsX[z1];
							float sum = 0;
							for(int z2 = 0; z2 < k; z2++)
								sum += weightsX[y++] * pixels[start++];
							values[s++] = sum;
						}
					}
					else
					{
						// Channels are interleaved, so each channel steps by elements bytes from
						// tap to tap.
						for(int z1 = firstCol; z1 < lastCol; z1++)
							for(int z2 = 0; z2 < elements; z2++)
							{
								int offsetX = z + startsX[z1] * elements + z2;
								float sum = 0;
								int l = z1 * k;
								for(int z3 = 0; z3 < k; z3++)
								{
									sum += weightsX[l++] * pixels[offsetX];
									offsetX += elements;
								}
								values[s++] = sum;
							}
					}
				}
		}

		/// <summary>
		/// Averages the given frames into otherPixels; null or empty frames leave it untouched, and
		/// a single frame is rendered directly.
		/// </summary>
		void DrawAveragedFrames(DrawTarget map, Rectangle areaToDraw, DrawType drawType, ushort[] otherPixels, int bitsStored, int[] frames, bool allowNonMono, Matrix matrix, bool synchronous, bool invert)
		{
			if(frames == null || frames.Length == 0)
				return;
			if(frames.Length == 1)
			{
				RenderImage(null, otherPixels, areaToDraw, drawType, matrix, areaToDraw, areaToDraw.Width * 2, 2, bitsStored, null, true, map, frames[0], false, false, synchronous, invert);
				return;
			}
			int nn = areaToDraw.Width * areaToDraw.Height;
			// Sums are kept in ints so adding several 16-bit values cannot wrap around.
			int[] otherWords = DicomHelpers.CreateIntArray(nn);
			foreach(int frame in frames)
			{
				RenderImage(null, otherPixels, areaToDraw, drawType, matrix, areaToDraw, areaToDraw.Width * 2, 2, bitsStored, null, true, map, frame, false, false, synchronous, invert);
				for(int j = 0; j < nn; j++)
					otherWords[j] += otherPixels[j];
			}
			int faa = frames.Length;
			// Integer division truncates; frames 100, 101 and 103 sum to 304, giving 101.
			for(int j = 0; j < nn; j++)
				otherPixels[j] = (ushort)(otherWords[j] / faa);
		}

#endregion

	}
}
