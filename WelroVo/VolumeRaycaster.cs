/*
 * Renders maximum-intensity projections of a voxel volume in two ways. RenderVolume casts one ray
 * per output pixel, clips it to six box planes and any slabs, and keeps the brightest voxel along
 * it, splitting 8x8 blocks across workers by column. RaycastExecutor, used by RenderAtSlice and
 * RenderMasked, shifts each slice of an axis-reordered copy into a square grid, keeps each cell's
 * maximum within its slice span, then maps the grid back to the image through an inverted 2D
 * matrix. Each parallel phase is awaited through ManualResetEvents before the next starts, and
 * runs inline with one worker.
 */
using WelroVo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

/// <summary>
/// Members not declared here, such as AllocateBuffer, UnprojectPoint, VoxelBuffer, the matrices and
/// CopySliceWithPalette, come from VolumeSliceLoader. This class adds the ray clipping, the
/// per-pixel maximum search and the executor used for slice and mask rendering.
/// </summary>
internal class VolumeRaycaster : VolumeSliceLoader
{
    /// <summary>
    /// Edge length in pixels of the square tiles that RenderAll and RenderInterleaved walk. It is
    /// also the column-block unit by which RenderInterleaved divides the image between workers.
    /// </summary>
    private const int BlockSize = 8;

    /// <summary>
    /// Created once in the constructor and reused by RenderAtSlice and RenderMasked, so its grids
    /// and span table persist from one call to the next.
    /// </summary>
    protected VolumeRaycaster.RaycastExecutor Executor;

    /// <summary>
    /// Hands the executor out through the RaycastBase type that the override declares.
    /// </summary>
    internal override VolumeRaycaster.RaycastBase Processor => this.Executor;

    /// <summary>
    /// Six half-spaces bounding the voxel index box, set up by InitClipPlanes. ClipRay passes every
    /// ray through them before testing any slab.
    /// </summary>
    protected ConvexVolume ClipPlanes;

    /// <summary>
    /// Becomes true at the end of InitClipPlanes, once all six planes are stored.
    /// </summary>
    protected bool PlanesReady;

    /// <summary>
    /// Reset to zero each time StartWorkers begins a render.
    /// </summary>
    internal int ProgressCounter;

    /// <summary>
    /// Two values read by GetDepthRange at construction. Whenever IsDirty reports a change, the
    /// render methods pass them back to SetDepthRange, so a dirty render is reset to the range
    /// captured then.
    /// </summary>
    protected float[] Offset2 = new float[2];

    internal VolumeRaycaster(DicomVolume volume) : base(volume)
    {
        // The planes have to exist before any render call. WorkerCount is set before the Signals
        // array and the executor, which both size their arrays from it.
        this.InitClipPlanes();
        base.WorkerCount = DicomGlobal.ThreadCount;
        this.Signals = new ManualResetEvent[base.WorkerCount];
        // The depth range is captured once here, after the planes and the worker count exist.
        this.GetDepthRange(this.Offset2);
        // The executor is built last because its constructor reads WorkerCount, SliceIndex and the
        // volume's Offset and Spacing from this renderer.
        this.Executor = new VolumeRaycaster.RaycastExecutor(this);
    }

    /// <summary>
    /// Each plane is a point and an outward normal, stored in the order front, left, top, back,
    /// right, bottom. The near three pass through the origin and face the negative axes, so
    /// together the six bound x, y and z to the range 0 to dimension-1.001.
    /// </summary>
    protected void InitClipPlanes()
    {
        float[] frontPoint = new float[3];
        float[] frontNormal = new float[] { 0f, 0f, -1f };
        float[] leftPoint = new float[3];
        float[] leftNormal = new float[] { -1f, 0f, 0f };
        float[] topPoint = new float[3];
        float[] topNormal = new float[] { 0f, -1f, 0f };
        // Far planes sit 1.001 below the dimension, which keeps clipped points under the last
        // voxel index once +0.5 is added and the value truncated.
        float[] backPoint = new float[] { 0f, 0f, base.Volume.Dimensions[2] - 1.001f };
        float[] backNormal = new float[] { 0f, 0f, 1f };
        // For example, with a width of 512 the plane sits at x = 510.999. The largest sample is
        // then 510.999 + 0.5 = 511.499, which truncates to 511, the last valid index.
        float[] rightPoint = new float[] { base.Volume.Dimensions[0] - 1.001f, 0f, 0f };
        float[] rightNormal = new float[] { 1f, 0f, 0f };
        float[] bottomPoint = new float[] { 0f, base.Volume.Dimensions[1] - 1.001f, 0f };
        float[] bottomNormal = new float[] { 0f, 1f, 0f };
        // Room for six planes. Each SetPlane call fills the slot given by its last argument.
        this.ClipPlanes = new ConvexVolume(6);
        this.ClipPlanes.SetPlane(frontPoint, frontNormal, 0);
        this.ClipPlanes.SetPlane(leftPoint, leftNormal, 1);
        this.ClipPlanes.SetPlane(topPoint, topNormal, 2);
        this.ClipPlanes.SetPlane(backPoint, backNormal, 3);
        this.ClipPlanes.SetPlane(rightPoint, rightNormal, 4);
        this.ClipPlanes.SetPlane(bottomPoint, bottomNormal, 5);
        this.PlanesReady = true;
    }

    /// <summary>
    /// Full per-pixel render. size sets the working buffer and scale the sample spacing in voxels.
    /// lookup, colors, stride, pixelSize and expandToRgb go unchanged to the palette conversion of
    /// the result.
    /// </summary>
    public void RenderVolume(byte[] output, int[] size, byte[] lookup, Color[] colors, float scale, int stride, int pixelSize, bool expandToRgb)
    {
        // The buffer is allocated and the depth range refreshed before UpdateMatrices, so the
        // matrices reflect the current size and range.
        base.AllocateBuffer(size);
        base.Scale = scale;
        // The Alpha flag is applied here, whereas RenderAtSlice applies Gamma before its own pass.
        base.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Alpha);
        // The depth range is put back to the values stored in Offset2 only when IsDirty reports a
        // change.
        if (this.IsDirty())
        {
            this.SetDepthRange(this.Offset2[0], this.Offset2[1]);
        }
        this.UpdateMatrices();
        // Rendering has to finish before the buffer is converted through the palette.
        this.StartWorkers();
        this.CopySliceWithPalette(output, lookup, colors, stride, pixelSize, expandToRgb);
    }

    /// <summary>
    /// Runs the per-pixel pass either inline or on the thread pool, and returns only once the whole
    /// buffer is written.
    /// </summary>
    internal void StartWorkers()
    {
        this.ProgressCounter = 0;
        if (base.WorkerCount == 1)
        {
            // With one worker the calling thread renders every block through DispatchByBitType,
            // and no event is created.
            this.DispatchByBitType();
            return;
        }
        for (int i = 0; i < base.WorkerCount; i++)
        {
            // A new unsignalled event is made for each worker on every call. It is created before
            // the item is queued, so the worker always finds it when it calls Set.
            this.Signals[i] = new ManualResetEvent(false);
            // The boxed index tells ProcessSlice which column blocks belong to this worker.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessSlice), i);
        }
        // All events are waited on in order, so the method returns only after every worker has
        // finished.
        ManualResetEvent[] signals = this.Signals;
        for (int j = 0; j < signals.Length; j++)
        {
            signals[j].WaitOne();
        }
    }

    /// <summary>
    /// Renders through the executor into the voxel buffer and then converts that buffer with the
    /// palette. depth is not a slice position. It is the value the executor pre-fills its sample
    /// grid with, so it is the floor of every in-grid maximum.
    /// </summary>
    public void RenderAtSlice(byte[] output, int[] size, byte[] lookup, Color[] colors, int depth, int stride, int pixelSize, bool expandToRgb)
    {
        base.AllocateBuffer(size);
        base.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Gamma);
        if (this.IsDirty())
        {
            this.SetDepthRange(this.Offset2[0], this.Offset2[1]);
        }
        this.UpdateMatrices();
        // RenderSlices writes into VoxelBuffer, and the palette copy on the next line reads that
        // buffer only after RenderSlices returns.
        this.Executor.RenderSlices(depth);
        this.CopySliceWithPalette(output, lookup, colors, stride, pixelSize, expandToRgb);
    }

    /// <summary>
    /// Mask render. pixelData is loaded into the volume, and the executor's run-length path writes
    /// grey bytes straight into output with the given stride and pixel size. There is no palette
    /// step, and no Scale or volume flag is set here.
    /// </summary>
    public void RenderMasked(byte[] output, byte[] pixelData, Color[] colors, int[] size, int stride, int pixelSize, bool expandToRgb)
    {
        // The pixel data is loaded before the buffer is sized and the matrices updated, because
        // the mask path reads from it.
        base.Volume.LoadPixelData(pixelData);
        base.AllocateBuffer(size);
        if (this.IsDirty())
        {
            this.SetDepthRange(this.Offset2[0], this.Offset2[1]);
        }
        this.UpdateMatrices();
        // RenderToBytes keeps output and its layout in executor fields, so one call must finish
        // before another starts on the same executor.
        this.Executor.RenderToBytes(output, size, stride, pixelSize, expandToRgb);
    }

    /// <summary>
    /// Single-thread dispatch on PixelFormat: 0 is sbyte, 1 short, 4 byte and 5 ushort. Each as
    /// cast gives null when VoxelBuffer is a different array type, and the first write into it then
    /// throws.
    /// </summary>
    internal void DispatchByBitType()
    {
        // Formats 2, 3, 6 and 7 throw. Values outside 0..7 fall through and leave the buffer
        // untouched.
        switch (this.PixelFormat)
        {
            case 0:
                this.RenderAll(this.VoxelBuffer as sbyte[]);
                return;
            case 1:
                this.RenderAll(this.VoxelBuffer as short[]);
                return;
            case 2:
            case 3:
            case 6:
            case 7:
                throw new Exception("BitType not supported");
            case 4:
                this.RenderAll(this.VoxelBuffer as byte[]);
                return;
            case 5:
                this.RenderAll(this.VoxelBuffer as ushort[]);
                return;
        }
    }

    /// <summary>
    /// Thread-pool callback for one worker. It uses the same format switch as DispatchByBitType but
    /// gives each renderer its index and the worker count, so the workers split the columns between
    /// them.
    /// </summary>
    internal void ProcessSlice(object state)
    {
        int index = (int)state;
        switch (this.PixelFormat)
        {
            case 0:
                this.RenderInterleaved(this.VoxelBuffer as sbyte[], index, base.WorkerCount);
                break;
            case 1:
                this.RenderInterleaved(this.VoxelBuffer as short[], index, base.WorkerCount);
                break;
            case 2:
            case 3:
            case 6:
            case 7:
                throw new Exception("BitType not supported");
            case 4:
                this.RenderInterleaved(this.VoxelBuffer as byte[], index, base.WorkerCount);
                break;
            case 5:
                this.RenderInterleaved(this.VoxelBuffer as ushort[], index, base.WorkerCount);
                break;
        }
        // Null in the single-worker path, where nobody waits.
        if (this.Signals[index] != null)
        {
            this.Signals[index].Set();
        }
    }

    /// <summary>
    /// Writes one value per pixel into output, for this worker's column blocks only. output is
    /// indexed row-major with width Dimensions[0], so it must hold at least width times height
    /// elements.
    /// </summary>
    private void RenderInterleaved(byte[] output, int workerIndex, int workerCount)
    {
        // The background value comes from SliceIndex, cast to the output element type. Pixels
        // whose ray is clipped away receive it.
        byte background = (byte)this.SliceIndex;
        float scale = base.Scale;
        // The width and height of the image come from the first two Dimensions entries.
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        // ClipRay overwrites this for each pixel. It is the number of samples that
        // MaxIntensityByte takes.
        int steps = 0;
        // Centre and half-extent of the image in pixels, passed along with every unprojection.
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        // Elements 8..10 of the inverse view-projection form the viewing direction. It is
        // normalised and then scaled, so each sample advances by Scale voxels.
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        // For example, with a Scale of 0.5 the samples are half a voxel apart, so a 100-voxel
        // chord through the volume yields 200 samples.
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        // Worker i starts at column i*8 and then strides 8*workerCount columns, so the workers
        // share the image in interleaved column blocks and never write the same pixel. For
        // example, with 3 workers and a width of 40, worker 1 covers columns 8..15 and 32..39.
        workerIndex *= BlockSize;
        // Block rows run from top to bottom. For a height of 20 the bands start at rows 0, 8 and
        // 16, and the last one is only 4 rows tall.
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            // Every worker walks every block row, and only the block columns differ between
            // workers.
            for (int blockX = workerIndex; blockX < size[0]; blockX += BlockSize * workerCount)
            {
                // The last block in a row or column may be narrower than 8 when the size is not a
                // multiple of BlockSize.
                int columns = Math.Min(size[0] - blockX, BlockSize);
                // Offset of the block's top-left pixel in the row-major output; rowStart then
                // advances one full image width per row.
                int rowStart = blockY * size[0] + blockX;
                // Within a block the pixels are visited row by row, left to right.
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        // The same pixel is unprojected at depth -1 and +1 to get the near and far
                        // ends of its ray.
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, 1f, end, center, extent);
                        // ClipRay trims start and end to the kept region and fills steps. A false
                        // result gives the pixel the background value.
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            // The maximum is searched from the clipped start, so samples before
                            // the entry point are never read.
                            output[index] = this.MaxIntensityByte(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Same block interleaving as the byte overload. Only the element type, the background cast and
    /// the sampler differ.
    /// </summary>
    private void RenderInterleaved(sbyte[] output, int workerIndex, int workerCount)
    {
        // The cast keeps only the low byte, read as signed, so a SliceIndex of 200 gives -56.
        sbyte background = (sbyte)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        workerIndex *= BlockSize;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = workerIndex; blockX < size[0]; blockX += BlockSize * workerCount)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensitySByte(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Same block interleaving as the byte overload, for 16-bit signed voxels sampled by
    /// MaxIntensityShort.
    /// </summary>
    private void RenderInterleaved(short[] output, int workerIndex, int workerCount)
    {
        // A SliceIndex above 32767 wraps round. For example, 40000 becomes -25536.
        short background = (short)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        workerIndex *= BlockSize;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = workerIndex; blockX < size[0]; blockX += BlockSize * workerCount)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensityShort(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Same interleaving again, for 16-bit unsigned voxels sampled by MaxIntensityUShort.
    /// </summary>
    private void RenderInterleaved(ushort[] output, int workerIndex, int workerCount)
    {
        // A negative SliceIndex wraps round, so -1 becomes 65535.
        ushort background = (ushort)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        workerIndex *= BlockSize;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = workerIndex; blockX < size[0]; blockX += BlockSize * workerCount)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + (float)column, blockY + (float)row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensityUShort(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Single-thread version of RenderInterleaved. Every 8x8 block is visited in order on the
    /// calling thread, which writes the same pixels as one worker with index 0 would.
    /// </summary>
    private void RenderAll(byte[] output)
    {
        byte background = (byte)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            // The column step is a single block, because no other worker shares the row.
            for (int blockX = 0; blockX < size[0]; blockX += BlockSize)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        // The int pixel coordinates convert to float implicitly. The interleaved
                        // overloads cast the same values explicitly.
                        this.UnprojectPoint(blockX + column, blockY + row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + column, blockY + row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensityByte(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Single-thread pass for sbyte voxels, matching RenderAll(byte[]) step for step.
    /// </summary>
    private void RenderAll(sbyte[] output)
    {
        sbyte background = (sbyte)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = 0; blockX < size[0]; blockX += BlockSize)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + column, blockY + row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + column, blockY + row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensitySByte(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Single-thread pass for short voxels, with the same block order and clipping.
    /// </summary>
    private void RenderAll(short[] output)
    {
        short background = (short)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = 0; blockX < size[0]; blockX += BlockSize)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + column, blockY + row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + column, blockY + row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensityShort(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Single-thread pass for ushort voxels, with the same block order and clipping.
    /// </summary>
    private void RenderAll(ushort[] output)
    {
        ushort background = (ushort)this.SliceIndex;
        float scale = base.Scale;
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] start = new float[3];
        float[] end = new float[3];
        int steps = 0;
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] extent = new float[] { center[0], center[1] };
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        step[0] *= scale;
        step[1] *= scale;
        step[2] *= scale;
        for (int blockY = 0; blockY < size[1]; blockY += BlockSize)
        {
            int rows = Math.Min(size[1] - blockY, BlockSize);
            for (int blockX = 0; blockX < size[0]; blockX += BlockSize)
            {
                int columns = Math.Min(size[0] - blockX, BlockSize);
                int rowStart = blockY * size[0] + blockX;
                for (int row = 0; row < rows; row++)
                {
                    int index = rowStart;
                    for (int column = 0; column < columns; column++)
                    {
                        this.UnprojectPoint(blockX + column, blockY + row, -1f, start, center, extent);
                        this.UnprojectPoint(blockX + column, blockY + row, 1f, end, center, extent);
                        if (!this.ClipRay(start, end, ref steps, step))
                        {
                            output[index] = background;
                        }
                        else
                        {
                            output[index] = this.MaxIntensityUShort(start, step, steps);
                        }
                        index++;
                    }
                    rowStart += size[0];
                }
            }
        }
    }

    /// <summary>
    /// Walks steps samples from start, moving by step each time, and returns the largest byte
    /// found. The caller guarantees that steps is positive and that the clipped ray lies inside the
    /// volume.
    /// </summary>
    private byte MaxIntensityByte(float[] start, float[] step, int steps)
    {
        // RawData is cast to byte[]. With any other element type the cast gives null and the first
        // read throws.
        byte[] voxels = base.Volume.RawData as byte[];
        // For example, with RowStride 256 and ColumnStride 65536, a start of (10.7, 20.2, 3.9)
        // becomes (11.2, 20.7, 4.4) here. The first read is then at index 4*65536 + 20*256 + 11 =
        // 267275.
        float x = start[0] + 0.5f;
        float y = start[1] + 0.5f;
        float z = start[2] + 0.5f;
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        // Starts at the type's minimum, so any sampled voxel replaces it. A ray with zero steps is
        // filtered out by ClipRay before this method is called.
        byte max = 0;
        for (int i = 0; i < steps; i++)
        {
            // Each coordinate already carries +0.5, so the int cast truncates to the nearest
            // voxel. ColumnStride is the stride between slices here and RowStride the stride
            // between rows. The samples stay in bounds only because ClipRay has trimmed the ray to
            // the volume first.
            max = Math.Max(max, voxels[(int)z * sliceStride + (int)y * rowStride + (int)x]);
            x += stepX;
            y += stepY;
            z += stepZ;
        }
        return max;
    }

    /// <summary>
    /// Same walk for signed bytes, reading RawData as sbyte[].
    /// </summary>
    private sbyte MaxIntensitySByte(float[] start, float[] step, int steps)
    {
        sbyte[] voxels = base.Volume.RawData as sbyte[];
        float x = start[0] + 0.5f;
        float y = start[1] + 0.5f;
        float z = start[2] + 0.5f;
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        // -128 is the sbyte minimum, so the first sample always replaces it.
        sbyte max = -128;
        for (int i = 0; i < steps; i++)
        {
            max = Math.Max(max, voxels[(int)z * sliceStride + (int)y * rowStride + (int)x]);
            x += stepX;
            y += stepY;
            z += stepZ;
        }
        return max;
    }

    /// <summary>
    /// Same walk for 16-bit signed voxels, reading RawData as short[].
    /// </summary>
    private short MaxIntensityShort(float[] start, float[] step, int steps)
    {
        short[] voxels = base.Volume.RawData as short[];
        float x = start[0] + 0.5f;
        float y = start[1] + 0.5f;
        float z = start[2] + 0.5f;
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        // -32768 is the short minimum, so the first sample always replaces it.
        short max = -32768;
        for (int i = 0; i < steps; i++)
        {
            max = Math.Max(max, voxels[(int)z * sliceStride + (int)y * rowStride + (int)x]);
            x += stepX;
            y += stepY;
            z += stepZ;
        }
        return max;
    }

    /// <summary>
    /// Same walk for 16-bit unsigned voxels, reading RawData as ushort[].
    /// </summary>
    private ushort MaxIntensityUShort(float[] start, float[] step, int steps)
    {
        ushort[] voxels = base.Volume.RawData as ushort[];
        float x = start[0] + 0.5f;
        float y = start[1] + 0.5f;
        float z = start[2] + 0.5f;
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        // Zero is the smallest ushort, so every sample either replaces it or equals it.
        ushort max = 0;
        for (int i = 0; i < steps; i++)
        {
            max = Math.Max(max, voxels[(int)z * sliceStride + (int)y * rowStride + (int)x]);
            x += stepX;
            y += stepY;
            z += stepZ;
        }
        return max;
    }

    /// <summary>
    /// Decides whether a pixel's ray reaches the rendered region and, if it does, how many samples
    /// fit between the clipped ends. start and end are changed in place. steps is written only when
    /// both the planes and every slab accept the ray.
    /// </summary>
    protected bool ClipRay(float[] start, float[] end, ref int steps, float[] step)
    {
        // The clip planes may shorten start and end in place. A false result means the ray misses
        // the kept region altogether.
        if (!this.ClipPlanes.Validate(start, end))
        {
            return false;
        }
        // Every extra slab has to accept the ray as well, so one rejecting slab is enough to blank
        // the pixel.
        if (this.HasSlices)
        {
            // The slabs are tested in list order, and the loop stops at the first one that rejects
            // the ray.
            for (int i = 0; i < this.slices.Count; i++)
            {
                if (!this.slices[i].Validate(start, end))
                {
                    return false;
                }
            }
        }
        // Picks the axis with the largest absolute step. On a tie the lower axis wins, because
        // only a strictly larger value replaces it.
        int axis = 0;
        float largest = Math.Abs(step[0]);
        if (Math.Abs(step[1]) > largest)
        {
            largest = Math.Abs(step[1]);
            axis = 1;
        }
        if (Math.Abs(step[2]) > largest)
        {
            // largest is not updated here, because no later comparison reads it.
            axis = 2;
        }
        // Number of whole steps along the axis where the step is largest, so the division never
        // uses a tiny component. For example, a start of 10, an end of 74 and a step of 2 on that
        // axis give 32 samples. A result of zero or less means nothing is sampled and the pixel
        // gets the background value.
        steps = (int)Math.Floor((double)((end[axis] - start[axis]) / step[axis]));
        // A backwards ray counts the same way: a start of 74, an end of 10 and a step of -2 give
        // (10-74)/-2 = 32 as well. Only a span that is zero, or runs against the step, returns
        // false.
        return steps > 0;
    }

    /// <summary>
    /// Shared base for the executor. It keeps the per-cell slice spans, the size of the square
    /// grid, the worker events, and a list of cloned cameras whose depth ranges narrow those spans.
    /// </summary>
    internal abstract class RaycastBase
    {
        /// <summary>
        /// Read only by AllocateEvents, for the worker count.
        /// </summary>
        private VolumeSliceLoader owner;

        /// <summary>
        /// Set once the Spans table exists. AllocateBuffers and AllocateTypedBuffer both check it,
        /// so the table is made only once.
        /// </summary>
        protected bool BuffersAllocated;

        /// <summary>
        /// One entry per grid cell, stored row-major with GridSize cells to a row.
        /// </summary>
        protected VolumeRaycaster.RaycastBase.SpanBounds[] Spans;

        /// <summary>
        /// Number of Spans entries that InitSpanBounds resets, equal to GridSize squared.
        /// </summary>
        protected int SpanCount;

        /// <summary>
        /// Side of the square accumulation grid, set by whichever of the two allocation methods
        /// runs first.
        /// </summary>
        protected int GridSize;

        /// <summary>
        /// One event per worker. The Run methods replace every element before they queue any work.
        /// </summary>
        protected ManualResetEvent[] WorkerEvents;

        /// <summary>
        /// Stage i matches slab i of the renderer through InitStages. ComputeSpanBounds passes a
        /// cell through the stages in list order.
        /// </summary>
        protected List<CameraBase> Stages = new List<CameraBase>();

        internal RaycastBase(VolumeSliceLoader owner)
        {
            this.owner = owner;
        }

        public void AllocateEvents(int count)
        {
            this.WorkerEvents = new ManualResetEvent[this.owner.WorkerCount];
        }

        internal void AddStage(CameraBase stage)
        {
            // A clone is stored, so later changes to the caller's camera do not reach the stage.
            this.Stages.Add(stage.Clone());
        }

        internal void ClearStages()
        {
            // Removes from the end so that no elements have to be shifted.
            while (this.Stages.Count > 0)
            {
                this.Stages.RemoveAt(this.Stages.Count - 1);
            }
        }

        /// <summary>
        /// Inclusive slice range that a grid cell accepts during accumulation. A Low above High
        /// lets no slice through.
        /// </summary>
        internal struct SpanBounds
        {
            public int Low;

            public int High;
        }
    }

    /// <summary>
    /// Builds a maximum projection on a square grid by shifting whole slices of a reordered copy of
    /// the volume, then resamples the grid to the image. RenderToBytes reads the run-length-coded
    /// copy into a byte mask. RenderSlices reads an uncompressed copy into a typed grid, which is
    /// then written into the renderer's VoxelBuffer.
    /// </summary>
    internal sealed class RaycastExecutor : VolumeRaycaster.RaycastBase
    {
        /// <summary>
        /// Number of rows that every banded worker claims per lock.
        /// </summary>
        private const int BlockRows = 16;

        /// <summary>
        /// The renderer's VoxelBuffer, captured by RenderSlices and written by the CopyGridTo
        /// methods.
        /// </summary>
        private Array voxelTarget;

        /// <summary>
        /// Size of the image that the copy methods fill. Its width is the row length of
        /// voxelTarget.
        /// </summary>
        private int[] targetSize;

        /// <summary>
        /// Byte grid of GridSize by GridSize cells that holds the running maximum for
        /// RenderToBytes. It is allocated once.
        /// </summary>
        private byte[] maskBuffer;

        /// <summary>
        /// The caller's byte image for RenderToBytes, written by FillOutputRow.
        /// </summary>
        private byte[] output;

        private int[] outputSize;

        /// <summary>
        /// Bytes from the start of one output row to the start of the next.
        /// </summary>
        private int outputRowStride;

        /// <summary>
        /// Bytes between neighbouring output pixels.
        /// </summary>
        private int outputPixelStride;

        /// <summary>
        /// When true, FillOutputRow writes three copies of each grey value.
        /// </summary>
        private bool expandToRgb;

        private int[] segmentOffsets;

        /// <summary>
        /// Voxel values of the coded copy, read one after another as the kept runs are decoded.
        /// </summary>
        private byte[] planeValues;

        /// <summary>
        /// Alternating skip and keep counts. Each is stored in one byte, so a single code is at
        /// most 255.
        /// </summary>
        private byte[] runCodes;

        /// <summary>
        /// Pairs of start positions into runCodes and planeValues, one pair for each slice row.
        /// </summary>
        private int[] lineOffsets;

        /// <summary>
        /// Typed grid of GridSize by GridSize cells for RenderSlices. Its element type is chosen by
        /// PixelFormat.
        /// </summary>
        private Array sampleGrid;

        /// <summary>
        /// Uncompressed copy of the volume in the chosen axis order, stored slice by slice with
        /// axisCounts[0] voxels to a row.
        /// </summary>
        private Array permutedVolume;

        /// <summary>
        /// Depth limit handed from RunBlockWorkers to ProcessBlock.
        /// </summary>
        private int spanDepth;

        /// <summary>
        /// Whether slices are visited from first to last or from last to first.
        /// </summary>
        private bool positiveOrientation;

        /// <summary>
        /// Next row band to hand out. Every Run method resets it to zero, and it is advanced only
        /// under syncRoot.
        /// </summary>
        private int nextRow;

        private VolumeRaycaster renderer;

        /// <summary>
        /// Value written by the CopyGridTo methods for image pixels that map outside the grid.
        /// </summary>
        private int background;

        /// <summary>
        /// Largest volume extent in voxels. It sets the size of the grid.
        /// </summary>
        private int maxExtent;

        /// <summary>
        /// Voxels per row, rows per slice and number of slices of the copy chosen by
        /// SelectDominantAxis.
        /// </summary>
        private int[] axisCounts = new int[3];

        /// <summary>
        /// View-projection reordered for the chosen axis by SelectMatrix.
        /// </summary>
        private float[] axisMatrix = new float[16];

        /// <summary>
        /// 4x4 shear built by BuildViewMatrix. Elements 8 and 9 hold the in-grid shift per slice,
        /// and elements 12 and 13 the constant offset.
        /// </summary>
        private float[] sliceTransform = new float[16];

        /// <summary>
        /// 3x3 map from grid coordinates to normalised screen space, with its translation in
        /// elements 6 and 7.
        /// </summary>
        private float[] screenMatrix = new float[9];

        /// <summary>
        /// Inverse of screenMatrix, used to find the grid cell under each image pixel.
        /// </summary>
        private float[] inverseScreenMatrix = new float[9];

        /// <summary>
        /// Guards nextRow and the compare-and-store on maskBuffer.
        /// </summary>
        private readonly object syncRoot = new object();

        public RaycastExecutor(VolumeRaycaster renderer) : base(renderer)
        {
            this.renderer = renderer;
            // The background is taken once here. Later changes to SliceIndex do not reach this
            // executor.
            this.background = this.renderer.SliceIndex;
            this.WorkerEvents = new ManualResetEvent[this.renderer.WorkerCount];
            // maxExtent is the largest Offset/Spacing ratio over the three axes, rounded up. For
            // example, ratios of 120.2, 80 and 60 give 121.
            this.maxExtent = (int)Math.Ceiling((double)Math.Max(Math.Max(this.renderer.Volume.Offset[0] / this.renderer.Volume.Spacing[0], this.renderer.Volume.Offset[1] / this.renderer.Volume.Spacing[1]), this.renderer.Volume.Offset[2] / this.renderer.Volume.Spacing[2]));
        }

        /// <summary>
        /// Pre-fills the typed grid with value cast to its element type, so 300 becomes 44 as a
        /// byte and -1 becomes 65535 as a ushort. Formats outside 0 to 7 leave the grid untouched.
        /// </summary>
        private void FillSampleGrid(int value)
        {
            switch (this.renderer.PixelFormat)
            {
                case 0:
                    this.FillArray<sbyte>((sbyte)value, this.sampleGrid as sbyte[]);
                    return;
                case 1:
                    this.FillArray<short>((short)value, this.sampleGrid as short[]);
                    return;
                case 2:
                    this.FillArray<int>(value, this.sampleGrid as int[]);
                    return;
                case 3:
                    this.FillArray<long>(value, this.sampleGrid as long[]);
                    return;
                case 4:
                    this.FillArray<byte>((byte)value, this.sampleGrid as byte[]);
                    return;
                case 5:
                    this.FillArray<ushort>((ushort)value, this.sampleGrid as ushort[]);
                    return;
                case 6:
                    this.FillArray<uint>((uint)value, this.sampleGrid as uint[]);
                    return;
                case 7:
                    this.FillArray<ulong>((ulong)value, this.sampleGrid as ulong[]);
                    return;
            }
        }

        internal void FillArray<T>(T value, T[] array)
        {
            // Fills the first GridSize*GridSize elements, which is the whole grid as allocated.
            int count = this.GridSize * this.GridSize;
            for (int i = 0; i < count; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// Sizes the byte mask and span table for RenderToBytes from maxExtent on the first call.
        /// Later calls find both already set and change nothing.
        /// </summary>
        internal void AllocateBuffers()
        {
            if (this.maskBuffer == null)
            {
                // Side of the square accumulation grid. It has to hold any sheared volume, so
                // 2*maxExtent+1. For example, a maxExtent of 100 gives a 201x201 grid.
                this.GridSize = (int)Math.Ceiling((double)(2f * this.maxExtent)) + 1;
                this.maskBuffer = new byte[this.GridSize * this.GridSize];
                // Only the first call allocates and adds to EncodedSize, because later calls find
                // maskBuffer already set. The size is counted once.
                this.renderer.Volume.EncodedSize += this.GridSize * this.GridSize;
            }
            if (!this.BuffersAllocated)
            {
                // Spans is shared with AllocateTypedBuffer. Whichever runs first sizes it from its
                // own GridSize, and BuffersAllocated stops a second allocation.
                this.Spans = new VolumeRaycaster.RaycastBase.SpanBounds[this.GridSize * this.GridSize];
                this.BuffersAllocated = true;
                this.SpanCount = this.GridSize * this.GridSize;
                this.renderer.Volume.EncodedSize += this.GridSize * this.GridSize * 2;
            }
        }

        /// <summary>
        /// Sizes the typed grid for RenderSlices. GridSize is recomputed only when the grid is
        /// first made, so it always matches the grid's side.
        /// </summary>
        internal void AllocateTypedBuffer(int extent)
        {
            if (this.sampleGrid == null)
            {
                // The grid is sized from the extent passed in, and only on the first call. Later
                // calls reuse it whatever extent is given.
                this.GridSize = (int)Math.Ceiling((double)(2f * extent)) + 1;
                // Formats outside 0 to 7 leave sampleGrid null.
                switch (this.renderer.PixelFormat)
                {
                    case 0:
                        this.sampleGrid = new sbyte[this.GridSize * this.GridSize];
                        break;
                    case 1:
                        this.sampleGrid = new short[this.GridSize * this.GridSize];
                        break;
                    case 2:
                        this.sampleGrid = new int[this.GridSize * this.GridSize];
                        break;
                    case 3:
                        this.sampleGrid = new long[this.GridSize * this.GridSize];
                        break;
                    case 4:
                        this.sampleGrid = new byte[this.GridSize * this.GridSize];
                        break;
                    case 5:
                        this.sampleGrid = new ushort[this.GridSize * this.GridSize];
                        break;
                    case 6:
                        this.sampleGrid = new uint[this.GridSize * this.GridSize];
                        break;
                    case 7:
                        this.sampleGrid = new ulong[this.GridSize * this.GridSize];
                        break;
                }
            }
            if (!this.BuffersAllocated)
            {
                this.Spans = new VolumeRaycaster.RaycastBase.SpanBounds[this.GridSize * this.GridSize];
                this.BuffersAllocated = true;
                this.SpanCount = this.GridSize * this.GridSize;
                this.renderer.Volume.EncodedSize += this.GridSize * this.GridSize * 2;
            }
            // This is added on every call, including calls that reuse the grid, so each call
            // raises EncodedSize again.
            this.renderer.Volume.EncodedSize += this.GridSize * this.GridSize * this.renderer.Volume.BitDepth / 8;
        }

        /// <summary>
        /// Without slabs every cell accepts slices 0 to depth. The render methods pass the last
        /// slice index, so every slice counts.
        /// </summary>
        internal void InitSpanBounds(int depth)
        {
            for (int i = 0; i < this.SpanCount; i++)
            {
                this.Spans[i].Low = 0;
                this.Spans[i].High = depth;
            }
        }

        /// <summary>
        /// Fills the whole span table on one thread. Cell (column, row) is stored at row*GridSize +
        /// column.
        /// </summary>
        internal void ComputeSpanGrid(int depth)
        {
            float limit = depth;
            int index = 0;
            for (int row = 0; row < this.GridSize; row++)
            {
                for (int column = 0; column < this.GridSize; column++)
                {
                    this.ComputeSpanBounds(column, row, limit, ref this.Spans[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// Computes rows from firstRow up to but not including lastRow. Starting the index at
        /// firstRow*GridSize means concurrent bands write disjoint parts of Spans. For example,
        /// with GridSize 201 the band 16..32 writes entries 3216 to 6431.
        /// </summary>
        internal void ComputeSpanGridSized(int firstRow, int lastRow, int depth)
        {
            float limit = depth;
            int index = firstRow * this.GridSize;
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = 0; column < this.GridSize; column++)
                {
                    this.ComputeSpanBounds(column, row, limit, ref this.Spans[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// Passes the cell's grid point through every stage in order and stores the slice range
        /// that results. With no stages it stores 0 and depth.
        /// </summary>
        internal void ComputeSpanBounds(float x, float y, float depth, ref VolumeRaycaster.RaycastBase.SpanBounds bounds)
        {
            float[] point = new float[] { x, y, 0f };
            float near = 0f;
            float far = 0f;
            float limit = depth;
            // The stages are applied one after another. Each narrows the [near, far] range found
            // by the stage before it, starting from [0, depth].
            for (int i = 0; i < this.Stages.Count; i++)
            {
                if (!this.Stages[i].ResolveDepth(point, limit, ref near, ref far))
                {
                    // Low is set past the last slice (depth+1), so no slice passes the check slice
                    // >= Low. The whole column is then skipped for this cell, and High is left
                    // unchanged.
                    bounds.Low = (int)depth + 1;
                    return;
                }
                // Each stage's near becomes the point's depth for the next stage, and its far
                // becomes the next stage's limit.
                point[2] = near;
                limit = far;
            }
            // Truncating the floats gives an inclusive integer range of slices.
            bounds.Low = (int)point[2];
            bounds.High = (int)limit;
        }

        /// <summary>
        /// Mask render. It computes the grid geometry, clears the byte mask, fills it from the
        /// coded copy and then resamples it into output. The worker phases run one after another,
        /// and each returns only once its workers are done.
        /// </summary>
        public void RenderToBytes(byte[] output, int[] size, int rowStride, int pixelStride, bool expandToRgb)
        {
            this.output = output;
            this.outputSize = new int[2];
            this.outputSize[0] = size[0];
            this.outputSize[1] = size[1];
            this.outputRowStride = rowStride;
            this.outputPixelStride = pixelStride;
            this.expandToRgb = expandToRgb;
            this.targetSize = this.renderer.Dimensions;
            // The mask and the span table must exist before the clear loop and the worker phases
            // index them by GridSize.
            this.AllocateBuffers();
            float[] direction = new float[2];
            float[] origin = new float[2];
            // Choosing the axis also loads that axis's coded arrays. SelectMatrix then reorders
            // the view matrix and the counts to match.
            int axis = this.SelectDominantAxis();
            this.SelectMatrix(axis);
            // direction receives the in-grid shift per slice, and the sign of the determinant sets
            // the slice order.
            this.ComputeInverseMatrix(direction);
            // The origin is shifted so that every slice offset origin + direction*slice stays at 0
            // or above. For example, a direction of -0.5 over 101 slices gives an origin of 50, so
            // slice 100 lands at 0.
            if (direction[0] >= 0f && direction[1] >= 0f)
            {
                origin[0] = 0f;
                origin[1] = 0f;
            }
            else if (direction[0] >= 0f && direction[1] < 0f)
            {
                origin[0] = 0f;
                origin[1] = -direction[1] * (this.axisCounts[2] - 1);
            }
            else if (direction[0] < 0f && direction[1] >= 0f)
            {
                origin[0] = -direction[0] * (this.axisCounts[2] - 1);
                origin[1] = 0f;
            }
            else if (direction[0] < 0f && direction[1] < 0f)
            {
                origin[0] = -direction[0] * (this.axisCounts[2] - 1);
                origin[1] = -direction[1] * (this.axisCounts[2] - 1);
            }
            // The same origin goes into both matrices, so the slice shear and the screen mapping
            // place the grid origin at the same point.
            this.BuildImageTransform(origin);
            this.BuildViewMatrix(origin, direction);
            // Inverted once here, then read by every FillOutputRow call.
            GeometryMath.Invert3(this.screenMatrix, this.inverseScreenMatrix);
            // The mask is cleared before accumulating, because TraverseRows only ever raises
            // values.
            for (int i = 0; i < this.GridSize * this.GridSize; i++)
            {
                this.maskBuffer[i] = 0;
            }
            // Without slabs every cell spans all slices from 0 to count-1. With slabs the stages
            // have to be loaded, oriented and given the shear before the spans are computed.
            if (this.renderer.HasSlices)
            {
                this.InitStages();
                this.ConfigureStages(axis);
                this.ApplyStageTransforms();
                // The span depth is the last slice index.
                this.RunBlockWorkers(this.axisCounts[2] - 1);
            }
            else
            {
                // The same limit is used when there are no slabs.
                this.InitSpanBounds(this.axisCounts[2] - 1);
            }
            // The mask has to be fully built before it is resampled to the output, so these two
            // phases run strictly in order.
            this.RunOffsetWorkers();
            this.RunStripWorkers();
        }

        /// <summary>
        /// Typed render. It uses the same geometry as RenderToBytes but reads the uncompressed
        /// copy, starts from a grid filled with fillValue, and writes the result into the
        /// renderer's VoxelBuffer at the size given by Dimensions.
        /// </summary>
        public void RenderSlices(int fillValue)
        {
            // maxExtent is passed as the extent, so GridSize comes out the same as in
            // RenderToBytes.
            this.AllocateTypedBuffer(this.maxExtent);
            // The target buffer is captured on each call, so it is whatever array the renderer
            // holds at that moment.
            this.voxelTarget = this.renderer.VoxelBuffer;
            this.targetSize = this.renderer.Dimensions;
            float[] direction = new float[2];
            float[] origin = new float[2];
            int axis = this.SelectDominantAxis();
            this.SelectMatrix(axis);
            this.ComputeInverseMatrix(direction);
            if (direction[0] >= 0f && direction[1] >= 0f)
            {
                origin[0] = 0f;
                origin[1] = 0f;
            }
            else if (direction[0] >= 0f && direction[1] < 0f)
            {
                origin[0] = 0f;
                origin[1] = -direction[1] * (this.axisCounts[2] - 1);
            }
            else if (direction[0] < 0f && direction[1] >= 0f)
            {
                origin[0] = -direction[0] * (this.axisCounts[2] - 1);
                origin[1] = 0f;
            }
            else if (direction[0] < 0f && direction[1] < 0f)
            {
                origin[0] = -direction[0] * (this.axisCounts[2] - 1);
                origin[1] = -direction[1] * (this.axisCounts[2] - 1);
            }
            this.BuildImageTransform(origin);
            this.BuildViewMatrix(origin, direction);
            GeometryMath.Invert3(this.screenMatrix, this.inverseScreenMatrix);
            // The grid is pre-filled with the caller's value, which acts as the floor of the
            // maximum.
            this.FillSampleGrid(fillValue);
            if (this.renderer.HasSlices)
            {
                this.InitStages();
                this.ConfigureStages(axis);
                this.ApplyStageTransforms();
                this.RunBlockWorkers(this.axisCounts[2] - 1);
            }
            else
            {
                this.InitSpanBounds(this.axisCounts[2] - 1);
            }
            // As in RenderToBytes, accumulation has to finish before the grid is copied to the
            // target.
            this.RunTileWorkers();
            this.RunSpanRangeWorkers();
        }

        /// <summary>
        /// Computes the span table for all GridSize rows, either inline or in 16-row bands on the
        /// thread pool.
        /// </summary>
        internal void RunBlockWorkers(int depth)
        {
            this.nextRow = 0;
            // Kept in a field because the pool callback receives only the worker index.
            this.spanDepth = depth;
            // With one worker the work runs on the calling thread, and no events are made.
            if (this.renderer.WorkerCount == 1)
            {
                this.ComputeSpanGrid(depth);
                return;
            }
            for (int i = 0; i < this.renderer.WorkerCount; i++)
            {
                // A fresh event is made for each worker in every phase, and ProcessBlock sets it
                // when its loop ends.
                this.WorkerEvents[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessBlock), i);
            }
            // The call returns only after every queued worker has signalled.
            ManualResetEvent[] events = this.WorkerEvents;
            for (int j = 0; j < events.Length; j++)
            {
                events[j].WaitOne();
            }
        }

        /// <summary>
        /// Builds maskBuffer from the coded copy, split into bands of slice rows, of which there
        /// are axisCounts[1].
        /// </summary>
        public void RunOffsetWorkers()
        {
            this.nextRow = 0;
            if (this.renderer.WorkerCount == 1)
            {
                this.TraverseRows(0, this.axisCounts[1]);
                return;
            }
            for (int i = 0; i < this.renderer.WorkerCount; i++)
            {
                this.WorkerEvents[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessBlockOffset), i);
            }
            ManualResetEvent[] events = this.WorkerEvents;
            for (int j = 0; j < events.Length; j++)
            {
                events[j].WaitOne();
            }
        }

        /// <summary>
        /// Resamples the mask into output in bands of image rows.
        /// </summary>
        public void RunStripWorkers()
        {
            this.nextRow = 0;
            if (this.renderer.WorkerCount == 1)
            {
                this.FillOutputRow(0, this.targetSize[1]);
                return;
            }
            for (int i = 0; i < this.renderer.WorkerCount; i++)
            {
                this.WorkerEvents[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessStrip), i);
            }
            ManualResetEvent[] events = this.WorkerEvents;
            for (int j = 0; j < events.Length; j++)
            {
                events[j].WaitOne();
            }
        }

        /// <summary>
        /// Builds sampleGrid from the uncompressed copy, split into bands of slice rows.
        /// </summary>
        public void RunTileWorkers()
        {
            this.nextRow = 0;
            if (this.renderer.WorkerCount == 1)
            {
                this.DispatchRenderRange(0, this.axisCounts[1]);
                return;
            }
            for (int i = 0; i < this.renderer.WorkerCount; i++)
            {
                this.WorkerEvents[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessTile), i);
            }
            ManualResetEvent[] events = this.WorkerEvents;
            for (int j = 0; j < events.Length; j++)
            {
                events[j].WaitOne();
            }
        }

        /// <summary>
        /// Writes the grid into voxelTarget in bands of target rows.
        /// </summary>
        public void RunSpanRangeWorkers()
        {
            this.nextRow = 0;
            if (this.renderer.WorkerCount == 1)
            {
                this.DispatchRenderSlice(0, this.targetSize[1]);
                return;
            }
            for (int i = 0; i < this.renderer.WorkerCount; i++)
            {
                this.WorkerEvents[i] = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessSpanRange), i);
            }
            ManualResetEvent[] events = this.WorkerEvents;
            for (int j = 0; j < events.Length; j++)
            {
                events[j].WaitOne();
            }
        }

        /// <summary>
        /// Pool callback for span bands. Each worker claims rows until the counter passes GridSize.
        /// For example, with GridSize 201 the bands start at 0, 16, ..., 192, and the band starting
        /// at 192 is cut to rows 192 to 200.
        /// </summary>
        public void ProcessBlock(object state)
        {
            bool working = true;
            int chunk = BlockRows;
            int index = (int)state;
            int depth = this.spanDepth;
            while (working)
            {
                int first;
                lock (this.syncRoot)
                {
                    // The next 16-row band is claimed under the lock. Every worker takes bands
                    // until the shared counter passes the limit.
                    first = this.nextRow;
                    this.nextRow += chunk;
                }
                if (first < this.GridSize)
                {
                    int last = first + BlockRows;
                    // The worker that takes the last, possibly short, band stops. The others stop
                    // on their next claim, which lands past the end.
                    if (last >= this.GridSize)
                    {
                        last = this.GridSize;
                        working = false;
                    }
                    this.ComputeSpanGridSized(first, last, depth);
                }
                else
                {
                    working = false;
                }
            }
            // A null event means the work ran inline with no waiter to release.
            if (this.WorkerEvents[index] != null)
            {
                this.WorkerEvents[index].Set();
            }
        }

        /// <summary>
        /// Pool callback for accumulating from the coded copy. A band covers the same rows in every
        /// slice, so each worker decodes its rows across all slices.
        /// </summary>
        internal void ProcessBlockOffset(object state)
        {
            int index = (int)state;
            bool working = true;
            int chunk = BlockRows;
            int[] counts = new int[] { this.axisCounts[0], this.axisCounts[1], this.axisCounts[2] };
            while (working)
            {
                int first;
                lock (this.syncRoot)
                {
                    first = this.nextRow;
                    this.nextRow += chunk;
                }
                if (first < counts[1])
                {
                    int last = first + BlockRows;
                    if (last >= counts[1])
                    {
                        last = counts[1];
                        working = false;
                    }
                    this.TraverseRows(first, last);
                }
                else
                {
                    working = false;
                }
            }
            if (this.WorkerEvents[index] != null)
            {
                this.WorkerEvents[index].Set();
            }
        }

        /// <summary>
        /// Decodes rows from firstRow up to lastRow of each slice and raises maskBuffer cells to
        /// the stored values. For example, with codes 3 then 2, the skip moves the column to 3,
        /// values land at columns 3 and 4, and once runLength reaches 2 decoding returns to
        /// skipping.
        /// </summary>
        internal void TraverseRows(int firstRow, int lastRow)
        {
            // Counts the stored voxels written so far in the current keep run.
            int runLength = 0;
            int sliceCount = this.axisCounts[2];
            for (int pass = 0; pass < sliceCount; pass++)
            {
                // A negative determinant reverses the slice order. Because only a maximum is kept,
                // the order does not change the result.
                int slice = this.positiveOrientation ? pass : sliceCount - 1 - pass;
                // The slice shears by direction*slice plus origin. The +0.5 makes the int cast
                // round to the nearest grid cell.
                float offsetX = this.sliceTransform[8] * slice + this.sliceTransform[12] + 0.5f;
                float offsetY = this.sliceTransform[9] * slice + this.sliceTransform[13] + 0.5f;
                // Truncation rounds to the nearest cell only because the offsets stay at 0 or
                // above, which the origin chosen in the render methods ensures.
                int originX = (int)offsetX;
                int originY = (int)offsetY;
                bool skipping = true;
                int column = 0;
                int row = firstRow;
                // target indexes maskBuffer at grid row originY+row and grid column
                // originX+column.
                int target = (originY + row) * this.GridSize + originX + column;
                // lineOffsets stores two ints per (slice, row): the start in runCodes and the
                // start in planeValues. Decoding a row band must begin at the entry for firstRow.
                int code = this.lineOffsets[(slice * this.axisCounts[1] + row) * 2];
                int value = this.lineOffsets[(slice * this.axisCounts[1] + row) * 2 + 1];
                // The loop ends when the row counter reaches lastRow, which happens only through
                // the row change below when the column passes the end of a row.
                while (row < lastRow)
                {
                    // When a run crosses the end of a row, decoding moves to the next row and
                    // keeps the overflow as the new column. Runs may therefore span rows.
                    if (column >= this.axisCounts[0])
                    {
                        row++;
                        column %= this.axisCounts[0];
                        target = (originY + row) * this.GridSize + originX + column;
                    }
                    // The codes alternate: a skip count of empty voxels first, then a count of
                    // stored voxels. A skip moves column and target without reading any values.
                    if (skipping)
                    {
                        column += this.runCodes[code];
                        target += this.runCodes[code];
                        code++;
                        skipping = false;
                        runLength = 0;
                    }
                    else if (runLength == this.runCodes[code])
                    {
                        skipping = true;
                        code++;
                    }
                    else
                    {
                        // A voxel counts only if its slice lies inside this grid cell's [Low,
                        // High] span and it is brighter than the value already kept. The mask
                        // therefore keeps the maximum.
                        if (slice >= this.Spans[target].Low && slice <= this.Spans[target].High && this.maskBuffer[target] < this.planeValues[value])
                        {
                            // The unlocked test drops most voxels cheaply. It is repeated under
                            // the lock because sheared slices from different bands can land on the
                            // same cell, and another worker may have raised it in between.
                            lock (this.syncRoot)
                            {
                                if (this.maskBuffer[target] < this.planeValues[value])
                                {
                                    this.maskBuffer[target] = this.planeValues[value];
                                }
                            }
                        }
                        // target, value and column advance together, so the grid cell follows the
                        // voxel along the row.
                        target++;
                        value++;
                        runLength++;
                        column++;
                    }
                }
            }
        }

        /// <summary>
        /// Pool callback for output bands, whose rows run up to outputSize[1].
        /// </summary>
        internal void ProcessStrip(object state)
        {
            int index = (int)state;
            bool working = true;
            int chunk = BlockRows;
            while (working)
            {
                int first;
                lock (this.syncRoot)
                {
                    first = this.nextRow;
                    this.nextRow += chunk;
                }
                if (first < this.outputSize[1])
                {
                    int last = first + BlockRows;
                    if (last >= this.outputSize[1])
                    {
                        last = this.outputSize[1];
                        working = false;
                    }
                    this.FillOutputRow(first, last);
                }
                else
                {
                    working = false;
                }
            }
            if (this.WorkerEvents[index] != null)
            {
                this.WorkerEvents[index].Set();
            }
        }

        /// <summary>
        /// Maps each output pixel in the rows back to a grid cell and copies that cell's mask
        /// value. Pixels that land outside the grid get 0.
        /// </summary>
        internal void FillOutputRow(int firstRow, int lastRow)
        {
            float[] center = new float[] { this.outputSize[0] / 2f, this.outputSize[1] / 2f };
            float[] extent = new float[2];
            float[] sample = new float[2];
            extent[0] = center[0];
            extent[1] = center[1];
            // Each row starts at its row number times the row stride, so concurrent bands write
            // disjoint rows.
            int rowStart = firstRow * this.outputRowStride;
            int target = 0;
            if (this.expandToRgb)
            {
                for (int row = firstRow; row < lastRow; row++)
                {
                    target = rowStart;
                    for (int column = 0; column < this.outputSize[0]; column++)
                    {
                        this.MapPointToSample(sample, column, row, center, extent);
                        // The +0.5 makes the int casts round to the nearest cell.
                        sample[0] += 0.5f;
                        sample[1] += 0.5f;
                        // Testing the float before the cast matters: a value such as -0.5 would
                        // truncate to 0, and the test keeps it from being read as cell 0.
                        if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                        {
                            // The cell index is row times GridSize plus column, the same layout
                            // that TraverseRows writes.
                            this.output[target] = this.maskBuffer[(int)sample[1] * this.GridSize + (int)sample[0]];
                        }
                        else
                        {
                            this.output[target] = 0;
                        }
                        // The grey value is repeated into the next two bytes. outputPixelStride
                        // has to be at least 3 in this mode.
                        this.output[target + 1] = this.output[target];
                        this.output[target + 2] = this.output[target];
                        target += this.outputPixelStride;
                    }
                    rowStart += this.outputRowStride;
                }
                return;
            }
            // Single-channel mode writes one byte per pixel, spaced by outputPixelStride.
            for (int row = firstRow; row < lastRow; row++)
            {
                target = rowStart;
                for (int column = 0; column < this.outputSize[0]; column++)
                {
                    this.MapPointToSample(sample, column, row, center, extent);
                    sample[0] += 0.5f;
                    sample[1] += 0.5f;
                    if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                    {
                        this.output[target] = this.maskBuffer[(int)sample[1] * this.GridSize + (int)sample[0]];
                    }
                    else
                    {
                        this.output[target] = 0;
                    }
                    target += this.outputPixelStride;
                }
                rowStart += this.outputRowStride;
            }
        }

        /// <summary>
        /// Pool callback for typed accumulation, banded over the rows of each slice.
        /// </summary>
        internal void ProcessTile(object state)
        {
            int index = (int)state;
            bool working = true;
            int chunk = BlockRows;
            int[] counts = new int[] { this.axisCounts[0], this.axisCounts[1], this.axisCounts[2] };
            while (working)
            {
                int first;
                lock (this.syncRoot)
                {
                    first = this.nextRow;
                    this.nextRow += chunk;
                }
                if (first < counts[1])
                {
                    int last = first + BlockRows;
                    if (last >= counts[1])
                    {
                        last = counts[1];
                        working = false;
                    }
                    this.DispatchRenderRange(first, last);
                }
                else
                {
                    working = false;
                }
            }
            if (this.WorkerEvents[index] != null)
            {
                this.WorkerEvents[index].Set();
            }
        }

        /// <summary>
        /// Pool callback that writes the typed grid into the target, banded over target rows.
        /// </summary>
        internal void ProcessSpanRange(object state)
        {
            int index = (int)state;
            bool working = true;
            int chunk = BlockRows;
            while (working)
            {
                int first;
                lock (this.syncRoot)
                {
                    first = this.nextRow;
                    this.nextRow += chunk;
                }
                if (first < this.targetSize[1])
                {
                    int last = first + BlockRows;
                    if (last >= this.targetSize[1])
                    {
                        last = this.targetSize[1];
                        working = false;
                    }
                    this.DispatchRenderSlice(first, last);
                }
                else
                {
                    working = false;
                }
            }
            if (this.WorkerEvents[index] != null)
            {
                this.WorkerEvents[index].Set();
            }
        }

        /// <summary>
        /// Identity apart from the shear and the translation, so slice s lands at (direction[0]*s +
        /// origin[0], direction[1]*s + origin[1]) in the grid. For example, a direction of (0.5,
        /// -0.25) and an origin of (0, 25) put slice 40 at (20, 15).
        /// </summary>
        internal void BuildViewMatrix(float[] origin, float[] direction)
        {
            this.sliceTransform[0] = 1f;
            this.sliceTransform[1] = 0f;
            this.sliceTransform[2] = 0f;
            this.sliceTransform[3] = 0f;
            this.sliceTransform[4] = 0f;
            this.sliceTransform[5] = 1f;
            this.sliceTransform[6] = 0f;
            this.sliceTransform[7] = 0f;
            this.sliceTransform[8] = direction[0];
            this.sliceTransform[9] = direction[1];
            this.sliceTransform[10] = 1f;
            this.sliceTransform[11] = 0f;
            this.sliceTransform[12] = origin[0];
            this.sliceTransform[13] = origin[1];
            this.sliceTransform[14] = 0f;
            this.sliceTransform[15] = 1f;
        }

        /// <summary>
        /// Reduces axisMatrix to its 2D part and adds the origin shift. A grid point (u, v) then
        /// maps to the screen as that 2D part applied to (u - origin[0], v - origin[1]), plus the
        /// matrix's own translation.
        /// </summary>
        internal void BuildImageTransform(float[] origin)
        {
            this.screenMatrix[0] = this.axisMatrix[0];
            this.screenMatrix[1] = this.axisMatrix[1];
            this.screenMatrix[2] = 0f;
            this.screenMatrix[3] = this.axisMatrix[4];
            this.screenMatrix[4] = this.axisMatrix[5];
            this.screenMatrix[5] = 0f;
            // This keeps the 2D part of the matrix and folds the origin shift into the
            // translation. Grid coordinates then map straight to normalised screen space.
            this.screenMatrix[6] = this.axisMatrix[12] - origin[0] * this.axisMatrix[0] - origin[1] * this.axisMatrix[4];
            this.screenMatrix[7] = this.axisMatrix[13] - origin[0] * this.axisMatrix[1] - origin[1] * this.axisMatrix[5];
            this.screenMatrix[8] = 1f;
        }

        /// <summary>
        /// For example, in a 400x300 image the pixel (300, 75) becomes (0.5, -0.5) before the
        /// inverse matrix turns it into grid coordinates.
        /// </summary>
        internal void MapPointToSample(float[] result, float x, float y, float[] center, float[] extent)
        {
            // Pixel coordinates are mapped to -1..1 around the image centre before the inverse
            // screen matrix is applied.
            x = (x - center[0]) / extent[0];
            y = (y - center[1]) / extent[1];
            result[0] = this.inverseScreenMatrix[0] * x + this.inverseScreenMatrix[3] * y + this.inverseScreenMatrix[6];
            result[1] = this.inverseScreenMatrix[1] * x + this.inverseScreenMatrix[4] * y + this.inverseScreenMatrix[7];
        }

        /// <summary>
        /// For example, with axisMatrix elements 0 and 5 equal to 1, elements 1 and 4 equal to 0,
        /// element 8 equal to 0.5 and element 9 equal to -0.25, the determinant is 1 and direction
        /// becomes (0.5, -0.25).
        /// </summary>
        internal void ComputeInverseMatrix(float[] direction)
        {
            // Cramer's rule on the 2x2 screen part. It solves for the in-plane shift per slice
            // that keeps a ray in the same grid cell, and the sign of the determinant fixes the
            // traversal order.
            float determinant = this.axisMatrix[0] * this.axisMatrix[5] - this.axisMatrix[1] * this.axisMatrix[4];
            direction[0] = (this.axisMatrix[5] * this.axisMatrix[8] - this.axisMatrix[4] * this.axisMatrix[9]) / determinant;
            direction[1] = (this.axisMatrix[0] * this.axisMatrix[9] - this.axisMatrix[1] * this.axisMatrix[8]) / determinant;
            this.positiveOrientation = determinant > 0f;
        }

        /// <summary>
        /// Loads the matrix and the slice counts for the axis chosen by SelectDominantAxis. It has
        /// to follow that call so that the counts match the coded arrays it picked.
        /// </summary>
        internal void SelectMatrix(int axis)
        {
            switch (axis)
            {
                case 0:
                    this.LoadAxisMatrix();
                    Array.Copy(this.renderer.Volume.AxisCountsZ, this.axisCounts, 3);
                    return;
                case 1:
                    this.LoadAltAxisMatrix();
                    Array.Copy(this.renderer.Volume.AxisCountsY, this.axisCounts, 3);
                    return;
                case 2:
                    this.CopyHostMatrix();
                    Array.Copy(this.renderer.Volume.AxisCountsX, this.axisCounts, 3);
                    return;
            }
        }

        /// <summary>
        /// Each row of the permutation holds a single 1, so the product only reorders the axes.
        /// </summary>
        internal void LoadAxisMatrix()
        {
            // Permutation that reorders the axes to match the X-major encoded data before the
            // view-projection is applied.
            float[] permutation = new float[] { 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f };
            GeometryMath.MultiplyMatrix4(this.axisMatrix, this.renderer.ViewProjection, permutation);
        }

        /// <summary>
        /// The axis order for case 1, the other cyclic order of the three axes.
        /// </summary>
        internal void LoadAltAxisMatrix()
        {
            float[] permutation = new float[] { 0f, 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 1f };
            GeometryMath.MultiplyMatrix4(this.axisMatrix, this.renderer.ViewProjection, permutation);
        }

        /// <summary>
        /// For axis 2 the view-projection is used as it stands.
        /// </summary>
        internal void CopyHostMatrix()
        {
            Array.Copy(this.renderer.ViewProjection, this.axisMatrix, 16);
        }

        /// <summary>
        /// Picks the volume axis to slice along and stores that axis's coded arrays and
        /// uncompressed copy in the executor's fields. The return value is the axis index that
        /// SelectMatrix and ConfigureStages expect.
        /// </summary>
        internal int SelectDominantAxis()
        {
            float[] matrix = this.renderer.ViewProjection;
            // These are the 2x2 minors of the matrix. The largest says which volume axis is
            // closest to the viewing direction, so that axis's encoded copy is used. Ties prefer
            // X, then Y.
            float alongX = Math.Abs(matrix[4] * matrix[9] - matrix[5] * matrix[8]);
            float alongY = Math.Abs(matrix[1] * matrix[8] - matrix[0] * matrix[9]);
            float alongZ = Math.Abs(matrix[0] * matrix[5] - matrix[1] * matrix[4]);
            // The equality tests below can be exact, because largest is always one of the three
            // values.
            float largest = Math.Max(alongX, Math.Max(alongY, alongZ));
            if (largest == alongX)
            {
                this.segmentOffsets = this.renderer.Volume.SegmentOffsetsF;
                this.planeValues = this.renderer.Volume.PackedPlaneC;
                this.runCodes = this.renderer.Volume.CodeBytesC;
                this.lineOffsets = this.renderer.Volume.BlockOffsetsF;
                this.permutedVolume = this.renderer.Volume.PermutedVolumeB;
                return 0;
            }
            if (largest == alongY)
            {
                this.segmentOffsets = this.renderer.Volume.SegmentOffsetsE;
                this.planeValues = this.renderer.Volume.PackedPlaneB;
                this.runCodes = this.renderer.Volume.CodeBytesB;
                this.lineOffsets = this.renderer.Volume.BlockOffsetsE;
                this.permutedVolume = this.renderer.Volume.PermutedVolumeA;
                return 1;
            }
            if (largest == alongZ)
            {
                // For this axis the two offset roles are filled from arrays named LineLengthsA and
                // LineLengthsB.
                this.segmentOffsets = this.renderer.Volume.LineLengthsA;
                this.planeValues = this.renderer.Volume.PackedPlaneA;
                this.runCodes = this.renderer.Volume.CodeBytesA;
                this.lineOffsets = this.renderer.Volume.LineLengthsB;
                this.permutedVolume = this.renderer.Volume.VoxelsB;
                return 2;
            }
            // Reached only when no comparison matches, as happens when the minors are NaN.
            return -1;
        }

        internal void InitStages()
        {
            // Stage i copies slab i. Stages and slices are assumed to have the same length.
            for (int i = 0; i < this.Stages.Count; i++)
            {
                this.Stages[i].CopyFrom(this.renderer.slices[i]);
            }
        }

        /// <summary>
        /// Gives every stage the axis order that matches the chosen copy. Axes 0 and 1 use the two
        /// cyclic orders.
        /// </summary>
        internal void ConfigureStages(int axis)
        {
            int[] axes = new int[3];
            switch (axis)
            {
                case 0:
                    axes[0] = 1;
                    axes[1] = 2;
                    axes[2] = 0;
                    break;
                case 1:
                    axes[0] = 2;
                    axes[1] = 0;
                    axes[2] = 1;
                    break;
                // The Z axis needs no reordering, so the stages keep their current viewport.
                case 2:
                    return;
            }
            for (int i = 0; i < this.Stages.Count; i++)
            {
                this.Stages[i].SetViewport(axes);
            }
        }

        /// <summary>
        /// Every stage receives the same shear, which is why both render methods build
        /// sliceTransform before calling this.
        /// </summary>
        internal void ApplyStageTransforms()
        {
            for (int i = 0; i < this.Stages.Count; i++)
            {
                this.Stages[i].SetMatrix(this.sliceTransform);
            }
        }

        /// <summary>
        /// Typed accumulation dispatch on PixelFormat, reading the uncompressed copy chosen by
        /// SelectDominantAxis.
        /// </summary>
        internal void DispatchRenderRange(int firstRow, int lastRow)
        {
            switch (this.renderer.PixelFormat)
            {
                case 0:
                    this.RenderSByteSlice(firstRow, lastRow, this.permutedVolume as sbyte[]);
                    return;
                case 1:
                    this.RenderShortSlice(firstRow, lastRow, this.permutedVolume as short[]);
                    return;
                case 2:
                case 3:
                case 6:
                case 7:
                    throw new Exception("BitType not supported");
                case 4:
                    this.RenderByteSlice(firstRow, lastRow, this.permutedVolume as byte[]);
                    return;
                case 5:
                    this.RenderUShortSlice(firstRow, lastRow, this.permutedVolume as ushort[]);
                    return;
            }
        }

        /// <summary>
        /// Dispatch on PixelFormat for copying the grid into the target.
        /// </summary>
        internal void DispatchRenderSlice(int firstRow, int lastRow)
        {
            switch (this.renderer.PixelFormat)
            {
                case 0:
                    this.CopyGridToSByte(firstRow, lastRow, this.sampleGrid as sbyte[]);
                    return;
                case 1:
                    this.CopyGridToShort(firstRow, lastRow, this.sampleGrid as short[]);
                    return;
                case 2:
                case 3:
                case 6:
                case 7:
                    throw new Exception("BitType not supported");
                case 4:
                    this.CopyGridToByte(firstRow, lastRow, this.sampleGrid as byte[]);
                    return;
                case 5:
                    this.CopyGridToUShort(firstRow, lastRow, this.sampleGrid as ushort[]);
                    return;
            }
        }

        /// <summary>
        /// Shifts each slice by its offset and raises grid cells to the voxel values of rows
        /// firstRow up to lastRow. A cell takes a voxel only when the voxel is larger than what the
        /// cell holds, so the value from FillSampleGrid acts as a floor.
        /// </summary>
        internal void RenderSByteSlice(int firstRow, int lastRow, sbyte[] voxels)
        {
            sbyte[] grid = (sbyte[])this.sampleGrid;
            int planeSize = this.axisCounts[0] * this.axisCounts[1];
            int sliceCount = this.axisCounts[2];
            for (int pass = 0; pass < sliceCount; pass++)
            {
                int slice = this.positiveOrientation ? pass : sliceCount - 1 - pass;
                int originX = (int)(this.sliceTransform[8] * slice + this.sliceTransform[12] + 0.5f);
                int originY = (int)(this.sliceTransform[9] * slice + this.sliceTransform[13] + 0.5f);
                // A slice is stored as rows of axisCounts[0] voxels in a row, so source just keeps
                // counting across the band.
                int source = slice * planeSize + firstRow * this.axisCounts[0];
                for (int row = firstRow; row < lastRow; row++)
                {
                    // Each row restarts target at its sheared position in the grid.
                    int target = (originY + row) * this.GridSize + originX;
                    for (int column = 0; column < this.axisCounts[0]; column++)
                    {
                        // Same span and maximum rule as TraverseRows, applied to the uncompressed
                        // copy.
                        if (slice >= this.Spans[target].Low && slice <= this.Spans[target].High && voxels[source] > grid[target])
                        {
                            grid[target] = voxels[source];
                        }
                        source++;
                        target++;
                    }
                }
            }
        }

        /// <summary>
        /// Byte version of the same accumulation.
        /// </summary>
        internal void RenderByteSlice(int firstRow, int lastRow, byte[] voxels)
        {
            byte[] grid = (byte[])this.sampleGrid;
            int planeSize = this.axisCounts[0] * this.axisCounts[1];
            int sliceCount = this.axisCounts[2];
            for (int pass = 0; pass < sliceCount; pass++)
            {
                int slice = this.positiveOrientation ? pass : sliceCount - 1 - pass;
                int originX = (int)(this.sliceTransform[8] * slice + this.sliceTransform[12] + 0.5f);
                int originY = (int)(this.sliceTransform[9] * slice + this.sliceTransform[13] + 0.5f);
                int source = slice * planeSize + firstRow * this.axisCounts[0];
                for (int row = firstRow; row < lastRow; row++)
                {
                    int target = (originY + row) * this.GridSize + originX;
                    for (int column = 0; column < this.axisCounts[0]; column++)
                    {
                        if (slice >= this.Spans[target].Low && slice <= this.Spans[target].High && voxels[source] > grid[target])
                        {
                            grid[target] = voxels[source];
                        }
                        source++;
                        target++;
                    }
                }
            }
        }

        /// <summary>
        /// Short version of the same accumulation, with the row width kept in a local.
        /// </summary>
        internal void RenderShortSlice(int firstRow, int lastRow, short[] voxels)
        {
            short[] grid = (short[])this.sampleGrid;
            int planeSize = this.axisCounts[0] * this.axisCounts[1];
            int width = this.axisCounts[0];
            int sliceCount = this.axisCounts[2];
            for (int pass = 0; pass < sliceCount; pass++)
            {
                int slice = this.positiveOrientation ? pass : sliceCount - 1 - pass;
                int originX = (int)(this.sliceTransform[8] * slice + this.sliceTransform[12] + 0.5f);
                int originY = (int)(this.sliceTransform[9] * slice + this.sliceTransform[13] + 0.5f);
                int source = slice * planeSize + firstRow * this.axisCounts[0];
                for (int row = firstRow; row < lastRow; row++)
                {
                    int target = (originY + row) * this.GridSize + originX;
                    for (int column = 0; column < width; column++)
                    {
                        if (slice >= this.Spans[target].Low && slice <= this.Spans[target].High && voxels[source] > grid[target])
                        {
                            grid[target] = voxels[source];
                        }
                        source++;
                        target++;
                    }
                }
            }
        }

        /// <summary>
        /// Ushort version of the same accumulation.
        /// </summary>
        internal void RenderUShortSlice(int firstRow, int lastRow, ushort[] voxels)
        {
            ushort[] grid = (ushort[])this.sampleGrid;
            int planeSize = this.axisCounts[0] * this.axisCounts[1];
            int sliceCount = this.axisCounts[2];
            for (int pass = 0; pass < sliceCount; pass++)
            {
                int slice = this.positiveOrientation ? pass : sliceCount - 1 - pass;
                int originX = (int)(this.sliceTransform[8] * slice + this.sliceTransform[12] + 0.5f);
                int originY = (int)(this.sliceTransform[9] * slice + this.sliceTransform[13] + 0.5f);
                int source = slice * planeSize + firstRow * this.axisCounts[0];
                for (int row = firstRow; row < lastRow; row++)
                {
                    int target = (originY + row) * this.GridSize + originX;
                    for (int column = 0; column < this.axisCounts[0]; column++)
                    {
                        if (slice >= this.Spans[target].Low && slice <= this.Spans[target].High && voxels[source] > grid[target])
                        {
                            grid[target] = voxels[source];
                        }
                        source++;
                        target++;
                    }
                }
            }
        }

        /// <summary>
        /// Resamples the grid into rows firstRow up to lastRow of the target. Each pixel maps to
        /// the nearest grid cell through the inverse screen matrix, and pixels outside the grid
        /// take the background value captured in the constructor.
        /// </summary>
        private void CopyGridToUShort(int firstRow, int lastRow, ushort[] grid)
        {
            ushort[] target = (ushort[])this.voxelTarget;
            ushort fill = (ushort)this.background;
            float[] center = new float[2];
            float[] extent = new float[2];
            float[] sample = new float[2];
            center[0] = this.targetSize[0] / 2f;
            center[1] = this.targetSize[1] / 2f;
            extent[0] = center[0];
            extent[1] = center[1];
            // The target has no row padding, so the index starts at row times width and then just
            // keeps counting.
            int index = firstRow * this.targetSize[0];
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = 0; column < this.targetSize[0]; column++)
                {
                    this.MapPointToSample(sample, column, row, center, extent);
                    sample[0] += 0.5f;
                    sample[1] += 0.5f;
                    if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                    {
                        // The grid is read with the same row-major layout that the accumulation
                        // wrote.
                        target[index] = grid[(int)sample[1] * this.GridSize + (int)sample[0]];
                    }
                    else
                    {
                        target[index] = fill;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Short version of the same resampling.
        /// </summary>
        private void CopyGridToShort(int firstRow, int lastRow, short[] grid)
        {
            short[] target = (short[])this.voxelTarget;
            short fill = (short)this.background;
            float[] center = new float[2];
            float[] extent = new float[2];
            float[] sample = new float[2];
            center[0] = this.targetSize[0] / 2f;
            center[1] = this.targetSize[1] / 2f;
            extent[0] = center[0];
            extent[1] = center[1];
            int index = firstRow * this.targetSize[0];
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = 0; column < this.targetSize[0]; column++)
                {
                    this.MapPointToSample(sample, column, row, center, extent);
                    sample[0] += 0.5f;
                    sample[1] += 0.5f;
                    if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                    {
                        target[index] = grid[(int)sample[1] * this.GridSize + (int)sample[0]];
                    }
                    else
                    {
                        target[index] = fill;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Sbyte version of the same resampling.
        /// </summary>
        private void CopyGridToSByte(int firstRow, int lastRow, sbyte[] grid)
        {
            sbyte[] target = (sbyte[])this.voxelTarget;
            sbyte fill = (sbyte)this.background;
            float[] center = new float[2];
            float[] extent = new float[2];
            float[] sample = new float[2];
            center[0] = this.targetSize[0] / 2f;
            center[1] = this.targetSize[1] / 2f;
            extent[0] = center[0];
            extent[1] = center[1];
            int index = firstRow * this.targetSize[0];
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = 0; column < this.targetSize[0]; column++)
                {
                    this.MapPointToSample(sample, column, row, center, extent);
                    sample[0] += 0.5f;
                    sample[1] += 0.5f;
                    if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                    {
                        target[index] = grid[(int)sample[1] * this.GridSize + (int)sample[0]];
                    }
                    else
                    {
                        target[index] = fill;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Byte version of the same resampling.
        /// </summary>
        private void CopyGridToByte(int firstRow, int lastRow, byte[] grid)
        {
            byte[] target = (byte[])this.voxelTarget;
            byte fill = (byte)this.background;
            float[] center = new float[2];
            float[] extent = new float[2];
            float[] sample = new float[2];
            center[0] = this.targetSize[0] / 2f;
            center[1] = this.targetSize[1] / 2f;
            extent[0] = center[0];
            extent[1] = center[1];
            int index = firstRow * this.targetSize[0];
            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = 0; column < this.targetSize[0]; column++)
                {
                    this.MapPointToSample(sample, column, row, center, extent);
                    sample[0] += 0.5f;
                    sample[1] += 0.5f;
                    if (sample[0] >= 0f && sample[0] < this.GridSize && sample[1] >= 0f && sample[1] < this.GridSize)
                    {
                        target[index] = grid[(int)sample[1] * this.GridSize + (int)sample[0]];
                    }
                    else
                    {
                        target[index] = fill;
                    }
                    index++;
                }
            }
        }
    }
}
