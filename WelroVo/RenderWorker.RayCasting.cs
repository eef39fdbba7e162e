/*
 * Renders a labelled volume by compositing its slices front to back into a square grid of colour
 * accumulators, then resamples that grid into a 3-byte-per-pixel output image. Configure sets up
 * the buffers, matrices and lookup tables for one frame, clears the accumulators and dispatches
 * the work. CastRays does the compositing for one interleaved share of grid rows, chosen by its
 * phase. The row-block workers share CompletedCount under SyncLock to claim output rows, and
 * ShadePixels interpolates each output pixel from four neighbouring accumulator cells.
 */
using System;
using System.Threading;
using WelroVo.Enums;

internal partial class VolumeRenderer : VolumeSliceLoader
{
	internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
	{
		internal void CastRays(int phase)
		{
			int width = Dimensions2[0];
			int depth = Dimensions2[2];
			int height = Dimensions2[1];
			byte[] labels = Source as byte[];
			int workers = Owner.WorkerCount;
			int sliceSize = Dimensions2[0] * Dimensions2[1];
			// IsInvertible picks the slice order: it runs 0 upward when set and depth-1 downward
			// otherwise, so compositing always starts from the slice that should count as front.
			int first = IsInvertible ? 0 : depth - 1;
			int step = IsInvertible ? 1 : -1;

			for (int slice = first; slice >= 0 && slice < depth; slice += step)
			{
				// Each slice is placed at a rounded offset in the grid that grows linearly with
				// the slice number; adding 0.5 before the int cast rounds non-negative offsets to
				// the nearest cell.
				int left = (int)(ViewMatrix[8] * slice + ViewMatrix[12] + 0.5f);
				int top = (int)(ViewMatrix[9] * slice + ViewMatrix[13] + 0.5f);
				int voxel = slice * sliceSize;

				for (int row = 0; row < height; row++)
				{
					int line = top + row;
					// Grid rows are interleaved among workers by phase, so two workers never write
					// the same accumulator cell.
					if ((line + phase) % workers != 0)
					{
						// A skipped row still advances voxel, which keeps the voxel index lined up
						// with slice, row and column.
						voxel += width;
						continue;
					}

					int cell = line * GridSize + left;
					for (int column = 0; column < width; column++, voxel++, cell++)
					{
						int colorIndex = labels[voxel];
						float alpha = Colors[colorIndex].Alpha;
						// A sample counts only if it is visible enough, the cell is not yet
						// near-opaque, and the slice lies inside the cell's inclusive Low..High
						// span.
						if (alpha > AlphaCutoff
							&& Accumulators[cell].Opacity < EarlyStopOpacity
							&& slice >= Spans[cell].Low
							&& slice <= Spans[cell].High)
						{
							// Front-to-back blending: with opacity 0.4 and alpha 0.5, weight is
							// 0.6*0.5 = 0.3 and opacity becomes 0.7.
							float weight = (1f - Accumulators[cell].Opacity) * alpha;
							ushort index = Indices[voxel];
							float bias = Biases[index];
							Accumulators[cell].Red += weight * (Colors[colorIndex].Red * ColorLut[index].Red + bias);
							Accumulators[cell].Green += weight * (Colors[colorIndex].Green * ColorLut[index].Green + bias);
							Accumulators[cell].Blue += weight * (Colors[colorIndex].Blue * ColorLut[index].Blue + bias);
							Accumulators[cell].Opacity += weight;
						}
					}
				}
			}
		}

		internal void Configure(byte[] pixels, int[] size, int stride)
		{
			// Buffers are allocated only on the first call, sized from the largest
			// offset-to-spacing ratio over the three axes, rounded up.
			if (Accumulators == null)
			{
				int gridSize = (int)Math.Ceiling(
					Math.Max(
					 Math.Max(
					  Owner.Volume.Offset[0] / Owner.Volume.Spacing[0],
					  Owner.Volume.Offset[1] / Owner.Volume.Spacing[1]),
					  Owner.Volume.Offset[2] / Owner.Volume.Spacing[2]));

				this.AllocateBuffers(gridSize, Owner.Volume.Depth, Owner.Volume.StoredBits);
			}

			ColorLut = Owner.Slabs;
			Biases = Owner.ScratchBuffer;
			Colors = Owner.Palette;
			RowStride = stride;
			Dimensions[0] = size[0];
			Dimensions[1] = size[1];
			OutputPixels = pixels;
			float[] direction = new float[2];
			float[] shift = new float[2];
			int axis = this.PrepareVolume();
			this.LoadMatrix(axis);
			this.ComputeInverse(direction);

			// A negative direction component would push later slices to negative grid positions.
			// The shift moves them back: with direction[0] = -0.5 and 101 slices, shift[0] =
			// 0.5*100 = 50.
			if (direction[0] >= 0 && direction[1] >= 0)
			{
				shift[0] = 0;
				shift[1] = 0;
			}
			else if (direction[0] >= 0 && direction[1] < 0)
			{
				shift[0] = 0;
				shift[1] = -direction[1] * (Dimensions2[2] - 1);
			}
			else if (direction[0] < 0 && direction[1] >= 0)
			{
				shift[0] = -direction[0] * (Dimensions2[2] - 1);
				shift[1] = 0;
			}
			else if (direction[0] < 0 && direction[1] < 0)
			{
				shift[0] = -direction[0] * (Dimensions2[2] - 1);
				shift[1] = -direction[1] * (Dimensions2[2] - 1);
			}

			this.ComputeTransform(shift);
			this.SetScaleTranslation(shift, direction);
			GeometryMath.Invert3(TransformMatrix, InverseMatrix);
			float[] scales = this.GetAxisScales(axis);
			float gamma = this.ShadeSample(scales, direction);
			this.BuildGammaTable(gamma);

			// Accumulators must start at zero because CastRays only adds into them.
			Array.Clear(Accumulators, 0, GridSize * GridSize);

			if (Owner.HasSlices)
			{
				this.ApplyPlanes();
				this.BuildIndexTable(axis);
				this.ApplyTransferFunctions();
				this.StartWorkers(Dimensions2[2] - 1);
			}
			else
			{
				this.FillIndices(Dimensions2[2] - 1);
			}

			if (Owner.InterpolationY != InterpolationType3D.NearestNeighbour)
				this.PrepareWorkers();
			else
				this.DispatchSlices();

			if (Owner.InterpolationZ != InterpolationType3D.NearestNeighbour)
				this.DispatchChunkWorkers();
			else
				this.DispatchRowWorkers();
		}

		public void DispatchChunkWorkers()
		{
			// CompletedCount is the next unclaimed output row and must be reset before any worker
			// starts claiming.
			CompletedCount = 0;
			// With one worker the work runs inline on this thread, so no event is created or
			// waited on.
			if (Owner.WorkerCount == 1)
			{
				this.RenderChunk(0);
				return;
			}

			for (int worker = 0; worker < Owner.WorkerCount; worker++)
			{
				WorkerEvents[worker] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.RenderChunk), worker);
			}

			ManualResetEvent[] events = WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
		}

		public void DispatchRowWorkers()
		{
			CompletedCount = 0;
			if (Owner.WorkerCount == 1)
			{
				this.RenderRow(0);
				return;
			}

			for (int worker = 0; worker < Owner.WorkerCount; worker++)
			{
				WorkerEvents[worker] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.RenderRow), worker);
			}

			ManualResetEvent[] events = WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
		}

		internal void RenderChunk(object state)
		{
			int worker = (int)state;
			bool more = true;
			while (more)
			{
				int start;
				lock (SyncLock)
				{
					// Claims the next block of rows atomically. With 100 rows and BlockSize2 32,
					// the claims are 0, 32, 64 and 96, and the last is clipped to end at 100.
					start = CompletedCount;
					CompletedCount += BlockSize2;
				}

				// Workers that arrive after all rows are taken get a start past the end and stop
				// here.
				if (start >= Dimensions[1])
					break;

				int end = start + BlockSize2;
				if (end >= Dimensions[1])
				{
					end = Dimensions[1];
					more = false;
				}
				this.ShadePixels(start, end);
			}
			// Set is signalled even when the worker claimed no rows, so the dispatcher's wait
			// never blocks on it. The null check covers the single-worker inline call.
			if (WorkerEvents[worker] != null)
				WorkerEvents[worker].Set();
		}

		internal void RenderRow(object state)
		{
			int worker = (int)state;
			bool more = true;
			while (more)
			{
				int start;
				lock (SyncLock)
				{
					start = CompletedCount;
					CompletedCount += BlockSize2;
				}

				if (start >= Dimensions[1])
					break;

				int end = start + BlockSize2;
				if (end >= Dimensions[1])
				{
					end = Dimensions[1];
					more = false;
				}
				// Same claiming scheme as RenderChunk, but each block is drawn with RenderImage
				// instead of ShadePixels.
				this.RenderImage(start, end);
			}
			if (WorkerEvents[worker] != null)
				WorkerEvents[worker].Set();
		}

		private void ShadePixels(int firstRow, int endRow)
		{
			float[] center = new float[2];
			float[] origin = new float[2];
			float[] mapped = new float[2];
			center[0] = Dimensions[0] / 2f;
			center[1] = Dimensions[1] / 2f;
			origin[0] = center[0];
			origin[1] = center[1];

			ColorRgba topLeft;
			topLeft.Alpha = 0f;
			topLeft.Blue = 0f;
			topLeft.Green = 0f;
			topLeft.Red = 0f;
			ColorRgba bottomLeft = topLeft;
			ColorRgba topRight = topLeft;
			ColorRgba bottomRight = topLeft;
			ColorRgba top = topLeft;
			ColorRgba bottom = topLeft;
			ColorRgba result = topLeft;

			float[] fraction = new float[2];
			// The starting values are far outside any grid cell, so the first in-range pixel
			// always loads its four corner cells.
			int[] loaded = new int[] { -150000, 150000 };
			int[] cell = new int[2];

			for (int y = firstRow; y < endRow; y++)
			{
				int offset = y * RowStride;
				for (int x = 0; x < Dimensions[0]; x++, offset += 3)
				{
					this.MapPoint(mapped, x, y, center, origin);
					cell[0] = (int)mapped[0];
					cell[1] = (int)mapped[1];

					// The negated comparisons also send NaN coordinates to the background, and the
					// GridSize-1 limit keeps the +1 neighbours inside the grid.
					if (!(mapped[0] > 0f) || cell[0] >= GridSize - 1 || !(mapped[1] > 0f) || cell[1] >= GridSize - 1)
					{
						// Pixels are written in blue, green, red order, so the background colour
						// is stored reversed.
						OutputPixels[offset] = BackgroundColor[2];
						OutputPixels[offset + 1] = BackgroundColor[1];
						OutputPixels[offset + 2] = BackgroundColor[0];
						continue;
					}

					// Neighbouring pixels often map into the same cell, so the four corners are
					// reloaded only when the cell changes.
					if (cell[0] != loaded[0] || cell[1] != loaded[1])
					{
						int upper = cell[1] * GridSize + cell[0];
						int lower = (cell[1] + 1) * GridSize + cell[0];
						topLeft.Red = Accumulators[upper].Red;
						topLeft.Green = Accumulators[upper].Green;
						topLeft.Blue = Accumulators[upper].Blue;
						topRight.Red = Accumulators[upper + 1].Red;
						topRight.Green = Accumulators[upper + 1].Green;
						topRight.Blue = Accumulators[upper + 1].Blue;
						bottomLeft.Red = Accumulators[lower].Red;
						bottomLeft.Green = Accumulators[lower].Green;
						bottomLeft.Blue = Accumulators[lower].Blue;
						bottomRight.Red = Accumulators[lower + 1].Red;
						bottomRight.Green = Accumulators[lower + 1].Green;
						bottomRight.Blue = Accumulators[lower + 1].Blue;
						loaded[0] = cell[0];
						loaded[1] = cell[1];
					}

					fraction[0] = mapped[0] - cell[0];
					fraction[1] = mapped[1] - cell[1];
					// Blends along x on the top and bottom edges, then along y between those two
					// results.
					VolumeRenderer.Lerp(ref top, fraction[0], ref topLeft, ref topRight);
					VolumeRenderer.Lerp(ref bottom, fraction[0], ref bottomLeft, ref bottomRight);
					VolumeRenderer.Lerp(ref result, fraction[1], ref top, ref bottom);
					// Each channel is scaled to 0..255 and capped at 255, so 0.5 gives
					// floor(127.5) = 127.
					OutputPixels[offset] = (byte)Math.Min(Math.Floor((double)(result.Blue * 255f)), 255d);
					OutputPixels[offset + 1] = (byte)Math.Min(Math.Floor((double)(result.Green * 255f)), 255d);
					OutputPixels[offset + 2] = (byte)Math.Min(Math.Floor((double)(result.Red * 255f)), 255d);
				}
			}
		}
	}
}
