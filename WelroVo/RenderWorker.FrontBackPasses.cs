/*
 * Runs the two render passes of a volume raycaster, either inline when there is one worker or
 * spread over thread-pool workers that each get an index. StartFront and StartBack reset
 * CompletedCount, queue ProcessFront or ProcessBack per index, block until every worker's
 * ManualResetEvent is set, then rethrow a recorded worker exception. The process methods pick a
 * rendering routine from Owner.PixelFormat. RenderScanline composites 16-bit voxels slice by slice
 * into shared Accumulators, with rows interleaved across workers.
 */
using System;
using System.Threading;

internal partial class VolumeRenderer : VolumeSliceLoader
{
	internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
	{
		/// <summary>
		/// Written by any pooled worker that fails, so with several failures the last write wins;
		/// cleared before being rethrown so a later pass starts clean.
		/// </summary>
		private Exception workerError;

		/// <summary>
		/// Scales only the first two components, keeps the third, and divides the length by
		/// Owner.MinSpacing: vector (1,0,0) with scale (2,1) and MinSpacing 0.5 gives 2 / 0.5 = 4.
		/// </summary>
		private float ShadeSample(float[] vector, float[] scale)
		{
			return GeometryMath.Magnitude3(new float[3]
			{
				scale[0] * vector[0],
				scale[1] * vector[1],
				vector[2]
			}) / Owner.MinSpacing;
		}

		internal void StartFront()
		{
			CompletedCount = 0;
			// One worker runs on the calling thread, so its exceptions reach the caller directly
			// and no events are created.
			if (Owner.WorkerCount == 1)
			{
				ProcessFront(0);
				return;
			}
			for (int i = 0; i < Owner.WorkerCount; i++)
			{
				WorkerEvents[i] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessFront), i);
			}
			ManualResetEvent[] events = WorkerEvents;
			// Waits on every event, so the error check below only runs once all workers have
			// finished.
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
			if (workerError != null)
			{
				Exception error = workerError;
				workerError = null;
				throw error;
			}
		}

		internal void StartBack()
		{
			CompletedCount = 0;
			if (Owner.WorkerCount == 1)
			{
				ProcessBack(0);
				return;
			}
			for (int i = 0; i < Owner.WorkerCount; i++)
			{
				WorkerEvents[i] = new ManualResetEvent(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessBack), i);
			}
			ManualResetEvent[] events = WorkerEvents;
			for (int i = 0; i < events.Length; i++)
			{
				events[i].WaitOne();
			}
			if (workerError != null)
			{
				Exception error = workerError;
				workerError = null;
				throw error;
			}
		}

		public void ProcessFront(object state)
		{
			int index = (int)state;
			int format = Owner.PixelFormat;
			try
			{
			switch (format)
			{
			case 1:
			case 5:
				RenderMesh(index);
				break;
			case 0:
			case 4:
				RenderScanline2(index);
				break;
			case 2:
			case 3:
			case 6:
			case 7:
				// An unsupported format throws; a pooled worker records the error for the caller
				// and still signals its event.
				throw new Exception("BitType not supported");
			}
			}
			catch (Exception ex)
			{
				// The inline single-worker case rethrows because no waiting caller would read
				// workerError.
				if (Owner.WorkerCount == 1)
				{
					throw;
				}
				workerError = ex;
			}
			// Set after the catch so a failed worker still releases the waiting caller.
			if (WorkerEvents[index] != null)
				WorkerEvents[index].Set();
		}

		public void ProcessBack(object state)
		{
			int index = (int)state;
			int format = Owner.PixelFormat;
			try
			{
			switch (format)
			{
			case 1:
			case 5:
				RenderScanline(index);
				break;
			case 0:
			case 4:
				CastRays(index);
				break;
			case 2:
			case 3:
			case 6:
			case 7:
				throw new Exception("BitType not supported");
			}
			}
			catch (Exception ex)
			{
				if (Owner.WorkerCount == 1)
				{
					throw;
				}
				workerError = ex;
			}
			if (WorkerEvents[index] != null)
				WorkerEvents[index].Set();
		}

		internal void RenderScanline(int index)
		{
			int width = Dimensions2[0];
			int depth = Dimensions2[2];
			int height = Dimensions2[1];
			ushort[] voxels = Source as ushort[];
			int workerCount = Owner.WorkerCount;
			int sliceSize = Dimensions2[0] * Dimensions2[1];
			// IsInvertible picks ascending or descending slice order; the loop condition stops at
			// whichever end is reached.
			int first = IsInvertible ? 0 : depth - 1;
			int step = IsInvertible ? 1 : -1;
			for (int slice = first; slice >= 0 && slice < depth; slice += step)
			{
				// The slice's screen offset comes from the view matrix, rounded by adding 0.5
				// before truncating.
				int column = (int)(ViewMatrix[8] * slice + ViewMatrix[12] + 0.5f);
				int rowOffset = (int)(ViewMatrix[9] * slice + ViewMatrix[13] + 0.5f);
				int voxel = slice * sliceSize;
				for (int y = 0; y < height; y++)
				{
					int row = rowOffset + y;
					// With 3 workers, index 1 takes rows 2, 5, 8 and so on; skipped rows still
					// advance voxel by width to keep it aligned with y.
					if ((row + index) % workerCount != 0)
					{
						voxel += width;
						continue;
					}
					int cell = row * GridSize + column;
					for (int x = 0; x < width; x++, voxel++, cell++)
					{
						int colorIndex = voxels[voxel];
						float alpha = Colors[colorIndex].Alpha;
						if (alpha > AlphaCutoff && Accumulators[cell].Opacity < EarlyStopOpacity && slice >= Spans[cell].Low && slice <= Spans[cell].High)
						{
							// Front-to-back weight: opacity 0.25 and alpha 0.4 give weight 0.3,
							// and opacity rises to 0.55.
							float weight = (1f - Accumulators[cell].Opacity) * alpha;
							ushort normal = Indices[voxel];
							float bias = Biases[normal];
							Accumulators[cell].Red += weight * (Colors[colorIndex].Red * ColorLut[normal].Red + bias);
							Accumulators[cell].Green += weight * (Colors[colorIndex].Green * ColorLut[normal].Green + bias);
							Accumulators[cell].Blue += weight * (Colors[colorIndex].Blue * ColorLut[normal].Blue + bias);
							Accumulators[cell].Opacity += weight;
						}
					}
				}
			}
		}
	}
}
