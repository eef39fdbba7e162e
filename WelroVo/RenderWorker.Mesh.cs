internal partial class VolumeRenderer : VolumeSliceLoader
{
	internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
	{
		/// <summary>
		/// Renders the whole volume for one worker by compositing each slice into the shared
		/// Accumulators grid. Slices are visited in ascending order when IsInvertible is true and
		/// descending otherwise. The order matters because every contribution is scaled by the
		/// cell's remaining transparency. Workers split the image by row: this worker handles only
		/// rows where (imageRow + workerOffset) % workerCount is 0. The fractions buffer is reused
		/// and overwritten for every slice.
		/// </summary>
		internal void RenderMesh(int workerOffset)
		{
			int width = Dimensions2[0];
			int depth = Dimensions2[2];
			int height = Dimensions2[1];
			ushort[] colorIndices = Source as ushort[];
			int workerCount = Owner.WorkerCount;
			float[] fractions = new float[2];
			int sliceSize = Dimensions2[0] * Dimensions2[1];

			if (IsInvertible)
			{
				for (int slice = 0; slice < depth; slice++)
				{
					RenderMeshSlice(slice, width, height, sliceSize, workerOffset, workerCount, colorIndices, fractions);
				}
			}
			else
			{
				for (int slice = depth - 1; slice > -1; slice--)
				{
					RenderMeshSlice(slice, width, height, sliceSize, workerOffset, workerCount, colorIndices, fractions);
				}
			}
		}

		private void RenderMeshSlice(int slice, int width, int height, int sliceSize, int workerOffset, int workerCount, ushort[] colorIndices, float[] fractions)
		{
			// Projects the slice origin into the image using the slice-depth terms (8, 9) and the
			// translation terms (12, 13) of ViewMatrix. For example, x = 11.3 gives column 11, so
			// roundedUp is true and fractions[0] = 0.7. With x = 11.5, column is 12, so roundedUp
			// is false and fractions[0] = 0.5.
			float x = ViewMatrix[8] * slice + ViewMatrix[12];
			float y = ViewMatrix[9] * slice + ViewMatrix[13];
			int column = (int)(x + 0.5);
			int row = (int)(y + 0.5);

			bool roundedUp;
			if (column < x)
			{
				roundedUp = true;
				fractions[0] = column + 1 - x;
			}
			else
			{
				roundedUp = false;
				fractions[0] = column - x;
			}

			int rowShift;
			if (row < y)
			{
				fractions[1] = row + 1 - y;
				rowShift = 1;
			}
			else
			{
				fractions[1] = row - y;
				rowShift = 0;
			}

			// First row of the slice
			int voxel = slice * sliceSize;
			int imageRow = row;
			// The first and last image rows of a slice are composited without filtering, one voxel
			// per cell.
			if ((imageRow + workerOffset) % workerCount == 0)
			{
				int cell = imageRow * GridSize + column;
				for (int i = 0; i < width; i++)
				{
					CompositeVoxel(cell, voxel, colorIndices[voxel], slice);
					voxel++;
					cell++;
				}
			}

			// Inner rows, smoothed between neighbouring voxels
			voxel = slice * sliceSize + (1 - rowShift) * width;
			// The starting voxel row depends on rowShift, and nextVoxel is always one row below
			// voxel. The two serve as the upper and lower pair of samples for the filtered blend.
			int nextVoxel = voxel + width;
			for (int r = 0; r < height - 2; r++)
			{
				imageRow = row + r + 1;
				// Skipped rows still advance both pointers by a full row. A processed row also
				// advances them by exactly width in total, counting the conditional steps before
				// and after the inner loop. This keeps the pointers aligned with imageRow.
				if ((imageRow + workerOffset) % workerCount != 0)
				{
					voxel = nextVoxel;
					nextVoxel += width;
					continue;
				}

				int cell = imageRow * GridSize + column;
				CompositeVoxel(cell, voxel, colorIndices[voxel], slice);
				cell++;
				if (!roundedUp)
				{
					voxel++;
					nextVoxel++;
				}

				for (int i = 0; i < width - 2; i++)
				{
					// Same opacity and span checks as in CompositeVoxel, but with no AlphaCutoff
					// test here.
					if (Accumulators[cell].Opacity < EarlyStopOpacity && slice >= Spans[cell].Low && slice <= Spans[cell].High)
					{
						CompositeFiltered(cell, voxel, nextVoxel, colorIndices, fractions);
					}
					voxel++;
					nextVoxel++;
					cell++;
				}

				if (roundedUp)
				{
					voxel++;
					nextVoxel++;
				}
				CompositeVoxel(cell, voxel, colorIndices[voxel], slice);
				voxel++;
				nextVoxel++;
			}

			// Last row of the slice
			imageRow = row + height - 1;
			if ((imageRow + workerOffset) % workerCount == 0)
			{
				int cell = imageRow * GridSize + column;
				// The last row is addressed absolutely at voxel row height - 1, independent of
				// rowShift.
				voxel = slice * sliceSize + (height - 1) * width;
				for (int i = 0; i < width; i++)
				{
					CompositeVoxel(cell, voxel, colorIndices[voxel], slice);
					voxel++;
					cell++;
				}
			}
		}

		/// <summary>
		/// Front-to-back compositing of a single voxel. The voxel's color is scaled per channel by
		/// its ColorLut entry and offset by its bias. It is then weighted by the cell's remaining
		/// transparency times the alpha. For example, opacity 0.25 with alpha 0.4 gives weight 0.3,
		/// and the opacity rises to 0.55. The voxel is ignored if alpha is at or below AlphaCutoff,
		/// if the cell reached EarlyStopOpacity, or if the slice lies outside the cell's span.
		/// </summary>
		private void CompositeVoxel(int cell, int voxel, int colorIndex, int slice)
		{
			float alpha = Colors[colorIndex].Alpha;
			if (alpha > AlphaCutoff && Accumulators[cell].Opacity < EarlyStopOpacity && slice >= Spans[cell].Low && slice <= Spans[cell].High)
			{
				float transparency = 1f - Accumulators[cell].Opacity;
				float weight = transparency * alpha;
				int lutIndex = Indices[voxel];
				float bias = Biases[lutIndex];
				Accumulators[cell].Red += weight * (Colors[colorIndex].Red * ColorLut[lutIndex].Red + bias);
				Accumulators[cell].Green += weight * (Colors[colorIndex].Green * ColorLut[lutIndex].Green + bias);
				Accumulators[cell].Blue += weight * (Colors[colorIndex].Blue * ColorLut[lutIndex].Blue + bias);
				Accumulators[cell].Opacity += weight;
			}
		}

		/// <summary>
		/// Blends four neighbouring voxels: first across each row pair with fractions[0], then
		/// between the two results with fractions[1]. Since samples arrive already multiplied by
		/// alpha, the colors are scaled only by the remaining transparency.
		/// </summary>
		private void CompositeFiltered(int cell, int voxel, int nextVoxel, ushort[] colorIndices, float[] fractions)
		{
			ColorRgba topLeft = LoadWeightedColor(voxel, colorIndices);
			ColorRgba topRight = LoadWeightedColor(voxel + 1, colorIndices);
			ColorRgba bottomLeft = LoadWeightedColor(nextVoxel, colorIndices);
			ColorRgba bottomRight = LoadWeightedColor(nextVoxel + 1, colorIndices);
			ColorRgba top = default(ColorRgba);
			ColorRgba bottom = default(ColorRgba);
			ColorRgba blended = default(ColorRgba);
			VolumeRenderer.Lerp(ref top, fractions[0], ref topLeft, ref topRight);
			VolumeRenderer.Lerp(ref bottom, fractions[0], ref bottomLeft, ref bottomRight);
			VolumeRenderer.Lerp(ref blended, fractions[1], ref top, ref bottom);

			float transparency = 1f - Accumulators[cell].Opacity;
			float weight = transparency * blended.Alpha;
			Accumulators[cell].Blue += transparency * blended.Blue;
			Accumulators[cell].Green += transparency * blended.Green;
			Accumulators[cell].Red += transparency * blended.Red;
			Accumulators[cell].Opacity += weight;
		}

		/// <summary>
		/// Returns the voxel's LUT-scaled, biased color multiplied by its own alpha, with the alpha
		/// kept as is.
		/// </summary>
		private ColorRgba LoadWeightedColor(int voxel, ushort[] colorIndices)
		{
			int colorIndex = colorIndices[voxel];
			int lutIndex = Indices[voxel];
			ChannelScale scale = ColorLut[lutIndex];
			float bias = Biases[lutIndex];
			ColorRgba sample = default(ColorRgba);
			sample.Alpha = Colors[colorIndex].Alpha;
			sample.Red = (Colors[colorIndex].Red * scale.Red + bias) * sample.Alpha;
			sample.Green = (Colors[colorIndex].Green * scale.Green + bias) * sample.Alpha;
			sample.Blue = (Colors[colorIndex].Blue * scale.Blue + bias) * sample.Alpha;
			return sample;
		}
	}
}
