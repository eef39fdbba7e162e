/*
 * Turns per-cell color accumulators into a three-byte-per-pixel image, fans three kinds of
 * per-frame work out over thread-pool workers, and expands a run-length coded slice row into
 * cells. Each dispatch method resets CompletedCount. With one worker it runs its callback inline
 * and returns. Otherwise it creates a fresh ManualResetEvent per worker, queues the callback with
 * the worker index, then waits on each event in WorkerEvents in turn.
 */
using System;
using System.Threading;
using WelroVo;

internal partial class VolumeRenderer : VolumeSliceLoader
{
	internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
	{
		/// <summary>
		/// Fills rows startRow up to but excluding endRow. Each row starts at row * RowStride, so
		/// rows may be padded beyond three bytes per column.
		/// </summary>
		private void RenderImage(int startRow, int endRow)
		{
			float[] center = new float[2];
			float[] offset = new float[2];
			float[] point = new float[2];
			center[0] = this.Dimensions[0] / 2f;
			center[1] = this.Dimensions[1] / 2f;
			offset[0] = center[0];
			offset[1] = center[1];
			for (int row = startRow; row < endRow; row++)
			{
				int pixel = row * this.RowStride;
				for (int column = 0; column < this.Dimensions[0]; column++)
				{
					this.MapPoint(point, column, row, center, offset);
					// Adding 0.5 before the int casts rounds non-negative mapped coordinates to
					// the nearest cell, e.g. 3.6 becomes 4.1 and then cell 4.
					point[0] += 0.5f;
					point[1] += 0.5f;
					if (point[0] >= 0f && point[0] < GridSize && point[1] >= 0f && point[1] < GridSize)
					{
						int cell = (int)point[1] * GridSize + (int)point[0];
						// Bytes are written blue, green, red. Channels are floored and capped, so
						// 1.2 * 255 = 306 becomes 255.
						this.OutputPixels[pixel] = (byte)System.Math.Min(System.Math.Floor((double)(this.Accumulators[cell].Blue * 255f)), 255.0);
						this.OutputPixels[pixel + 1] = (byte)System.Math.Min(System.Math.Floor((double)(this.Accumulators[cell].Green * 255f)), 255.0);
						this.OutputPixels[pixel + 2] = (byte)System.Math.Min(System.Math.Floor((double)(this.Accumulators[cell].Red * 255f)), 255.0);
					}
					else
					{
						// BackgroundColor is read in reverse index order to keep the same blue,
						// green, red byte order.
						this.OutputPixels[pixel] = this.BackgroundColor[2];
						this.OutputPixels[pixel + 1] = this.BackgroundColor[1];
						this.OutputPixels[pixel + 2] = this.BackgroundColor[0];
					}
					pixel += 3;
				}
			}
		}

		internal void StartWorkers(int blockSize)
		{
			this.CompletedCount = 0;
			// BlockSize is stored because queued workers receive only their index. The inline path
			// gets blockSize directly.
			this.BlockSize = blockSize;
			if (this.Owner.WorkerCount == 1)
			{
				this.ProcessSlice(blockSize);
				return;
			}
			for (int i = 0; i < this.Owner.WorkerCount; i++)
			{
				this.WorkerEvents[i] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorker), i);
			}
			ManualResetEvent[] events = this.WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
		}

		public void DispatchSlices()
		{
			this.CompletedCount = 0;
			if (this.Owner.WorkerCount == 1)
			{
				this.RenderRays(0);
				return;
			}
			for (int i = 0; i < this.Owner.WorkerCount; i++)
			{
				this.WorkerEvents[i] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.RenderRays), i);
			}
			ManualResetEvent[] events = this.WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
		}

		public void PrepareWorkers()
		{
			// Cells are allocated before any band runs, on both the inline and threaded paths.
			this.AllocateCells();
			this.CompletedCount = 0;
			if (this.Owner.WorkerCount == 1)
			{
				this.RenderBand(0);
				return;
			}
			for (int i = 0; i < this.Owner.WorkerCount; i++)
			{
				this.WorkerEvents[i] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.RenderBand), i);
			}
			ManualResetEvent[] events = this.WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
		}

		/// <summary>
		/// Alternates between a run of cells to zero and a run of cells copied from consecutive
		/// samples until Dimensions2[0] cells are covered. For example, RunLengths 2,3 with width 5
		/// zeroes two cells, then copies three samples.
		/// </summary>
		private void CopySlice(int run, int start)
		{
			bool skipping = true;
			int count = 0;
			int position = 0;
			int cell = start;
			int runIndex = this.RunIndex[run].Row;
			int sample = this.RunIndex[run].Column;
			while (position < this.Dimensions2[0])
			{
				if (skipping)
				{
					position += this.RunLengths[runIndex];
					for (int i = 0; i < this.RunLengths[runIndex]; i++)
					{
						this.VectorMath[cell].Blue = 0f;
						this.VectorMath[cell].Weight = 0f;
						this.VectorMath[cell].Red = 0f;
						this.VectorMath[cell].Green = 0f;
						this.VectorMath[cell].ColorIndex = 0;
						cell++;
					}
					runIndex++;
					skipping = false;
					count = 0;
				}
				else if (count == this.RunLengths[runIndex])
				{
					skipping = true;
					runIndex++;
				}
				else
				{
					this.VectorMath[cell].Blue = this.LookupTable[this.ColorSamples[sample].Red];
					this.VectorMath[cell].Weight = this.ColorSamples[sample].Green / 255f;
					this.VectorMath[cell].Red = this.ColorSamples[sample].Blue / 255f;
					this.VectorMath[cell].Green = this.ColorSamples[sample].Alpha / 255f;
					this.VectorMath[cell].ColorIndex = this.ColorSamples[sample].Index;
					cell++;
					sample++;
					count++;
					position++;
				}
			}
		}
	}
}
