internal partial class VolumeRenderer : VolumeSliceLoader
{
	internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
	{
		/// <summary>
		/// Composites one worker's share of the slices into the shared Accumulators grid, front to
		/// back. Grid rows are dealt out round-robin, and a row r belongs to this worker when (r +
		/// index) % workerCount == 0. With 3 workers, worker 0 takes rows 0, 3, 6 and so on, and
		/// worker 1 takes rows 2, 5, 8.
		/// </summary>
		internal void RenderBand(object workerIndex)
		{
			int width = this.Dimensions2[0];
			int depth = this.Dimensions2[2];
			int height = this.Dimensions2[1];
			int index = (int)workerIndex;
			// Each worker has two scratch regions of maxDimension entries in VectorMath, so
			// workers never share a buffer. Worker 1, for example, uses offsets 2*maxDimension and
			// 3*maxDimension.
			int firstBuffer = index * 2 * maxDimension;
			int secondBuffer = (2 * index + 1) * maxDimension;
			int workerCount = this.Owner.WorkerCount;
			// fraction[0] holds the horizontal interpolation weight and fraction[1] the vertical
			// one, both derived from the slice's sub-pixel offset.
			float[] fraction = new float[2];

			// These are scratch colours that are overwritten for every interior pixel.
			ColorRgba nearLeft = new ColorRgba();
			ColorRgba farLeft = nearLeft;
			ColorRgba nearRight = nearLeft;
			ColorRgba farRight = nearLeft;
			ColorRgba nearLerp = nearLeft;
			ColorRgba farLerp = nearLeft;
			ColorRgba sample = nearLeft;

			// Slices are visited front to back: ascending when the view is invertible, descending otherwise.
			int firstSlice = this.IsInvertible ? 0 : depth - 1;
			int sliceStep = this.IsInvertible ? 1 : -1;

			// The bounds test on both ends lets the same loop run in either direction.
			for (int slice = firstSlice; slice >= 0 && slice < depth; slice += sliceStep)
			{
				// The slice's origin on the grid comes from ViewMatrix entries 8, 9, 12 and 13,
				// and adding 0.5 before truncation rounds to the nearest cell. With x = 3.3,
				// column is 3 and columnBelow is true, so fraction[0] is 0.7. With x = 3.7, column
				// is 4, so fraction[0] is 0.3.
				float x = this.ViewMatrix[8] * slice + this.ViewMatrix[12];
				float y = this.ViewMatrix[9] * slice + this.ViewMatrix[13];
				int column = (int)(x + 0.5);
				int row = (int)(y + 0.5);

				bool columnBelow;
				if (column < x)
				{
					columnBelow = true;
					fraction[0] = column + 1 - x;
				}
				else
				{
					columnBelow = false;
					fraction[0] = column - x;
				}

				int rowOffset;
				// When the row was rounded down, the interior rows land one grid row lower, which
				// is why rowOffset is 1.
				if (row < y)
				{
					fraction[1] = row + 1 - y;
					rowOffset = 1;
				}
				else
				{
					fraction[1] = row - y;
					rowOffset = 0;
				}

				int sliceRow = slice * height;
				Cell cell;
				ChannelScale scale;
				float bias;
				float opacity;
				float remaining;
				float weight;

				// First row of the slice
				if ((row + index) % workerCount == 0)
				{
					// GridSize is the row stride of the accumulator grid, and the slice's left
					// edge sits at column.
					int target = row * GridSize + column;
					this.CopySlice(sliceRow, firstBuffer);
					int source = firstBuffer;
					for (int i = 0; i < width; i++, source++, target++)
					{
						cell = this.VectorMath[source];
						opacity = cell.Blue;
						// A sample is added only if it passes the alpha cutoff, the pixel is not
						// yet near-opaque, and the slice lies within that pixel's Low..High span.
						if (opacity > AlphaCutoff && this.Accumulators[target].Opacity < EarlyStopOpacity
							&& slice >= Spans[target].Low && slice <= Spans[target].High)
						{
							// This is front-to-back over-compositing. With accumulated opacity 0.4
							// and sample opacity 0.5, weight is 0.6 * 0.5 = 0.3, so opacity
							// becomes 0.7.
							remaining = 1f - this.Accumulators[target].Opacity;
							weight = remaining * opacity;
							scale = ColorLut[cell.ColorIndex];
							bias = Biases[cell.ColorIndex];
							this.Accumulators[target].Red += weight * (cell.Weight * scale.Red + bias);
							this.Accumulators[target].Green += weight * (cell.Red * scale.Green + bias);
							this.Accumulators[target].Blue += weight * (cell.Green * scale.Blue + bias);
							this.Accumulators[target].Opacity += weight;
						}
					}
				}

				// Interior rows, interpolated between two neighbouring source rows
				for (int line = 0; line < height - 2; line++)
				{
					int gridRow = row + line + rowOffset;
					if ((gridRow + index) % workerCount != 0)
						continue;

					int target = gridRow * GridSize + column;
					// Two adjacent source rows are loaded so that each output pixel can blend a
					// near and a far row.
					this.CopySlice(sliceRow + line, firstBuffer);
					int near = firstBuffer;
					this.CopySlice(sliceRow + line + 1, secondBuffer);
					int far = secondBuffer;

					// The left edge column has no left neighbour, so it is composited unblended.
					cell = this.VectorMath[near];
					opacity = cell.Blue;
					if (opacity > AlphaCutoff && this.Accumulators[target].Opacity < EarlyStopOpacity
						&& slice >= Spans[target].Low && slice <= Spans[target].High)
					{
						remaining = 1f - this.Accumulators[target].Opacity;
						weight = remaining * opacity;
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						this.Accumulators[target].Red += weight * (cell.Weight * scale.Red + bias);
						this.Accumulators[target].Green += weight * (cell.Red * scale.Green + bias);
						this.Accumulators[target].Blue += weight * (cell.Green * scale.Blue + bias);
						this.Accumulators[target].Opacity += weight;
					}
					target++;

					// When the column was rounded up, both pointers advance before the loop.
					// Otherwise they advance after it, so after width - 2 steps near ends at
					// firstBuffer + width - 1 either way.
					if (!columnBelow)
					{
						near++;
						far++;
					}

					// Interior pixels bilinearly blend four neighbouring samples: near, near + 1,
					// far and far + 1.
					for (int i = 0; i < width - 2; i++, near++, far++, target++)
					{
						if (!(this.Accumulators[target].Opacity < EarlyStopOpacity)
							|| slice < Spans[target].Low || slice > Spans[target].High)
							continue;

						cell = this.VectorMath[near];
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						// Colours are premultiplied by their own alpha so that interpolation
						// weights colour by opacity.
						nearLeft.Alpha = cell.Blue;
						nearLeft.Red = (cell.Weight * scale.Red + bias) * nearLeft.Alpha;
						nearLeft.Green = (cell.Red * scale.Green + bias) * nearLeft.Alpha;
						nearLeft.Blue = (cell.Green * scale.Blue + bias) * nearLeft.Alpha;

						cell = this.VectorMath[near + 1];
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						nearRight.Alpha = cell.Blue;
						nearRight.Red = (cell.Weight * scale.Red + bias) * nearRight.Alpha;
						nearRight.Green = (cell.Red * scale.Green + bias) * nearRight.Alpha;
						nearRight.Blue = (cell.Green * scale.Blue + bias) * nearRight.Alpha;

						cell = this.VectorMath[far];
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						farLeft.Alpha = cell.Blue;
						farLeft.Red = (cell.Weight * scale.Red + bias) * farLeft.Alpha;
						farLeft.Green = (cell.Red * scale.Green + bias) * farLeft.Alpha;
						farLeft.Blue = (cell.Green * scale.Blue + bias) * farLeft.Alpha;

						cell = this.VectorMath[far + 1];
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						farRight.Alpha = cell.Blue;
						farRight.Red = (cell.Weight * scale.Red + bias) * farRight.Alpha;
						farRight.Green = (cell.Red * scale.Green + bias) * farRight.Alpha;
						farRight.Blue = (cell.Green * scale.Blue + bias) * farRight.Alpha;

						// The near and far pairs are first blended horizontally with fraction[0],
						// and the two results are then blended vertically with fraction[1].
						VolumeRenderer.Lerp(ref nearLerp, fraction[0], ref nearLeft, ref nearRight);
						VolumeRenderer.Lerp(ref farLerp, fraction[0], ref farLeft, ref farRight);
						VolumeRenderer.Lerp(ref sample, fraction[1], ref nearLerp, ref farLerp);

						remaining = 1f - this.Accumulators[target].Opacity;
						weight = remaining * sample.Alpha;
						// The colour is already premultiplied, so it is scaled only by the
						// remaining transparency and not by weight.
						this.Accumulators[target].Blue += remaining * sample.Blue;
						this.Accumulators[target].Green += remaining * sample.Green;
						this.Accumulators[target].Red += remaining * sample.Red;
						this.Accumulators[target].Opacity += weight;
					}

					if (columnBelow)
					{
						near++;
						far++;
					}

					// The right edge column has no right neighbour, so it is composited unblended
					// from the near row.
					cell = this.VectorMath[near];
					opacity = cell.Blue;
					if (opacity > AlphaCutoff && this.Accumulators[target].Opacity < EarlyStopOpacity
						&& slice >= Spans[target].Low && slice <= Spans[target].High)
					{
						remaining = 1f - this.Accumulators[target].Opacity;
						weight = remaining * opacity;
						scale = ColorLut[cell.ColorIndex];
						bias = Biases[cell.ColorIndex];
						this.Accumulators[target].Red += weight * (cell.Weight * scale.Red + bias);
						this.Accumulators[target].Green += weight * (cell.Red * scale.Green + bias);
						this.Accumulators[target].Blue += weight * (cell.Green * scale.Blue + bias);
						this.Accumulators[target].Opacity += weight;
					}
				}

				// Last row of the slice
				int lastRow = row + height - 1;
				if ((lastRow + index) % workerCount == 0)
				{
					int target = lastRow * GridSize + column;
					// The last source row is composited directly, with no vertical blending.
					this.CopySlice(sliceRow + (height - 1), firstBuffer);
					int source = firstBuffer;
					for (int i = 0; i < width; i++, source++, target++)
					{
						cell = this.VectorMath[source];
						opacity = cell.Blue;
						if (opacity > AlphaCutoff && this.Accumulators[target].Opacity < EarlyStopOpacity
							&& slice >= Spans[target].Low && slice <= Spans[target].High)
						{
							remaining = 1f - this.Accumulators[target].Opacity;
							weight = remaining * opacity;
							scale = ColorLut[cell.ColorIndex];
							bias = Biases[cell.ColorIndex];
							this.Accumulators[target].Red += weight * (cell.Weight * scale.Red + bias);
							this.Accumulators[target].Green += weight * (cell.Red * scale.Green + bias);
							this.Accumulators[target].Blue += weight * (cell.Green * scale.Blue + bias);
							this.Accumulators[target].Opacity += weight;
						}
					}
				}
			}

			// Signalled only after every slice has been composited, so a waiter sees this worker's
			// rows complete. The null check covers the single-worker inline call.
			if (WorkerEvents[index] != null)
				WorkerEvents[index].Set();
		}
	}
}
