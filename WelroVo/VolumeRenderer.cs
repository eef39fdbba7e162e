/*
 * Renders a volume into a caller-supplied pixel buffer through three entry points: RenderSlices,
 * RenderPlanes and RenderTimed. Each entry point calls PrepareState to refresh the depth range,
 * the matrices and the color and opacity tables, then takes LockHandle before handing the frame
 * over. RenderSlices and RenderPlanes hand it to Reader. RenderTimed goes to ProcessSlices, which
 * shares the frame through fields and queues WorkerCount thread-pool workers. The workers claim
 * blocks of eight rows from the shared Width counter under SyncLock and signal a ManualResetEvent
 * when done. BuildPlanes must run before ComputeSliceCount uses ClipPlanes, and the constructor
 * does this.
 */
using System;
using WelroVo.Enums;
using System.Threading;
using WelroVo;


internal partial class VolumeRenderer : VolumeSliceLoader
{

    /// <summary>
    /// Guards only the Width row counter that the workers share, so no two workers claim the same
    /// block.
    /// </summary>
    private readonly object SyncLock = new object();

    private const int DefaultThreadSlots = 10;
    private const int DefaultSliceCount = 8;
    private float MinSpacing;
    protected RenderWorker Reader;
    /// <summary>
    /// During ProcessSlices, holds the index of the next unclaimed row rather than an image width;
    /// ProcessSlices resets it to 0 before any worker is queued.
    /// </summary>
    internal int Width;
    internal int Height;
    /// <summary>
    /// OutputBuffer, Palette, Dimensions3 and Height hold the current frame for the worker threads;
    /// Height receives the stride.
    /// </summary>
    internal byte[] OutputBuffer;
    internal ColorRgba[] Palette;
    internal int[] Dimensions3;
    protected ConvexVolume ClipPlanes;
    protected bool PlanesReady;
    /// <summary>
    /// An object[1] that serves only as a lock target, so two renders cannot run the frame step at
    /// the same time.
    /// </summary>
    private object LockHandle;
    internal byte[] ColorBuffer = new byte[3];
    internal float[] ViewNormal = new float[] { 0f, 0f, -1f };
    internal float[] ScaleVector = new float[] { 1f, 1f, 1f };
    internal WelroVo.Enums.InterpolationType3D InterpolationX;
    internal WelroVo.Enums.InterpolationType3D InterpolationY;
    internal WelroVo.Enums.InterpolationType3D InterpolationZ;
    /// <summary>
    /// Also passed to Reader as its high threshold by SetZoom2.
    /// </summary>
    internal float OpacityLimit;
    private ChannelScale[] Slabs;
    private float[] ScratchBuffer;
    protected float[] RangeBounds = new float[2];
    public bool Enabled = true;
    private bool IsVisible = true;
    private float Thickness = 4f;
    private float Opacity = 0.5f;

    internal override VolumeRaycaster.RaycastBase Processor => this.Reader;

    public void SetInterpolation(InterpolationType3D mode)
    {
        this.InterpolationX = mode;
        this.InterpolationY = mode;
        this.InterpolationZ = mode;
    }

    public void SetInterpolationX(InterpolationType3D mode)
    {
        this.InterpolationX = mode;
    }

    public void SetInterpolationY(InterpolationType3D mode)
    {
        this.InterpolationY = mode;
    }

    public void SetInterpolationZ(InterpolationType3D mode)
    {
        this.InterpolationZ = mode;
    }

    /// <summary>
    /// Only the first three bytes of color are copied; color must hold at least three.
    /// </summary>
    public void SetColor(byte[] color)
    {
        // Each component is copied, so the renderer never holds a reference to the caller's array;
        // the same holds for the scale and normal setters.
        this.ColorBuffer[0] = color[0];
        this.ColorBuffer[1] = color[1];
        this.ColorBuffer[2] = color[2];
    }

    public void SetScaleVector(float[] scale)
    {
        this.ScaleVector[0] = scale[0];
        this.ScaleVector[1] = scale[1];
        this.ScaleVector[2] = scale[2];
    }

    public void SetViewNormal(float[] normal)
    {
        this.ViewNormal[0] = normal[0];
        this.ViewNormal[1] = normal[1];
        this.ViewNormal[2] = normal[2];
    }

    internal void SetZoom2(float limit)
    {
        this.OpacityLimit = limit;
        this.Reader.SetHighThreshold(limit);
    }

    /// <summary>
    /// Forwards only to Reader's low threshold; the Thickness field is left unchanged.
    /// </summary>
    public void SetWorkerThickness(float threshold)
    {
        this.Reader.SetLowThreshold(threshold);
    }

    public bool GetIsVisible()
    {
        return this.IsVisible;
    }

    public void SetIsVisible(bool visible)
    {
        this.IsVisible = visible;
    }

    public float GetThickness()
    {
        return this.Thickness;
    }

    public void SetThickness(float thickness)
    {
        this.Thickness = thickness;
    }

    public float GetOpacity()
    {
        return this.Opacity;
    }

    public void SetOpacity(float opacity)
    {
        this.Opacity = opacity;
    }

    public bool GetIsEnabled()
    {
        return this.Enabled;
    }

    public void SetIsEnabled(bool enabled)
    {
        this.Enabled = enabled;
    }

    public void ApplyStep(ColorTable colorTable, float level)
    {
        this.Volume.Initialize(colorTable, level);
    }

    public VolumeRenderer(DicomVolume volume)
        : base(volume)
    {
        // BuildPlanes needs Volume and must run before Reader is created, since later renders rely
        // on ClipPlanes.
        this.OpacityLimit = 0.95f;
        BuildPlanes();
        this.LockHandle = new object[1];
        this.WorkerCount = DicomGlobal.ThreadCount;
        // One event slot per worker; ProcessSlices fills and clears these slots on each frame.
        this.Signals = new ManualResetEvent[this.WorkerCount];
        GetDepthRange(this.RangeBounds);
        this.Reader = new RenderWorker(this);
        // Used by ComputeVoxelSize as the unit length. Example: spacing (0.5, 0.5, 2) gives 0.5.
        this.MinSpacing = Math.Min(volume.Spacing[0], Math.Min(volume.Spacing[1], volume.Spacing[2]));
    }

    /// <summary>
    /// Each plane passes through a point on one face of the voxel box and has an outward normal.
    /// The order of indices is min z, min x, min y, max z, max x, max y.
    /// </summary>
    protected void BuildPlanes()
    {
        float[] minZPoint = new float[3]
        {
            0f,
            0f,
            0f
        };
        float[] minZNormal = new float[3]
        {
            0f,
            0f,
            -1f
        };
        float[] minXPoint = new float[3];
        float[] minXNormal = new float[3]
        {
            -1f,
            0f,
            0f
        };
        float[] minYPoint = new float[3];
        float[] minYNormal = new float[3]
        {
            0f,
            -1f,
            0f
        };
        // The max faces sit 1.01 below the dimension, just inside the last voxel index. Example:
        // with 100 slices the top plane lies at z = 98.99.
        float[] maxZPoint = new float[3]
        {
            0f,
            0f,
            this.Volume.Dimensions[2] - 1.01f
        };
        float[] maxZNormal = new float[3]
        {
            0f,
            0f,
            1f
        };
        float[] maxXPoint = new float[3]
        {
            this.Volume.Dimensions[0] - 1.01f,
            0f,
            0f
        };
        float[] maxXNormal = new float[3]
        {
            1f,
            0f,
            0f
        };
        float[] maxYPoint = new float[3]
        {
            0f,
            this.Volume.Dimensions[1] - 1.01f,
            0f
        };
        float[] maxYNormal = new float[3]
        {
            0f,
            1f,
            0f
        };
        this.ClipPlanes = new ConvexVolume(6);
        this.ClipPlanes.SetPlane(minZPoint, minZNormal, 0);
        this.ClipPlanes.SetPlane(minXPoint, minXNormal, 1);
        this.ClipPlanes.SetPlane(minYPoint, minYNormal, 2);
        this.ClipPlanes.SetPlane(maxZPoint, maxZNormal, 3);
        this.ClipPlanes.SetPlane(maxXPoint, maxXNormal, 4);
        this.ClipPlanes.SetPlane(maxYPoint, maxYNormal, 5);
        this.PlanesReady = true;
    }

    /// <summary>
    /// Clips the ray from start to end against the volume box and any extra slices, then counts whole
    /// steps along its dominant axis. Returns false when the ray misses or gives no whole
    /// step.
    /// </summary>
    private bool ComputeSliceCount(float[] start, float[] end, ref int count, float[] step)
    {
        if (!this.ClipPlanes.Validate(start, end))
        {
            return false;
        }
        if (HasSlices)
        {
            for (int i = 0; i < slices.Count; i++)
            {
                if (!slices[i].Validate(start, end))
                {
                    return false;
                }
            }
        }
        // Divides along the component of largest magnitude, so the count never comes from a tiny
        // component. Ties keep the lower axis because the test is strict.
        int index = 0;
        float largest = Math.Abs(step[0]);
        if (Math.Abs(step[1]) > largest)
        {
            largest = Math.Abs(step[1]);
            index = 1;
        }
        if (Math.Abs(step[2]) > largest)
        {
            largest = Math.Abs(step[2]);
            index = 2;
        }
        // Example: step (0.2, 0, -0.9), start z = 10, end z = 1 picks axis 2; (1 - 10) / -0.9 = 10
        // steps.
        count = (int)Math.Floor((double)((end[index] - start[index]) / step[index]));
        return count > 0;
    }

    /// <summary>
    /// Rotates ViewNormal by angle about axis and keeps it unit length.
    /// </summary>
    public void RotateNormal(float angle, float[] axis)
    {
        float[] vector = new float[4];
        GeometryMath.QuaternionFromAxisAngle(axis, angle, vector);
        float[] rotation = new float[9];
        GeometryMath.QuaternionToMatrix3(rotation, vector);
        float[] normal = new float[4]
        {
            this.ViewNormal[0],
            this.ViewNormal[1],
            this.ViewNormal[2],
            0f
        };
        // The 3x3 rotation is embedded in a 4x4 with no translation, and the input has w = 0, so
        // it is rotated as a direction.
        GeometryMath.TransformVector4(new float[16]
        {
            rotation[0],
            rotation[1],
            rotation[2],
            0f,
            rotation[3],
            rotation[4],
            rotation[5],
            0f,
            rotation[6],
            rotation[7],
            rotation[8],
            0f,
            0f,
            0f,
            0f,
            1f
        }, normal, vector);
        // Renormalizing keeps ViewNormal unit length as floating-point error builds up over
        // repeated rotations.
        GeometryMath.Normalize3(vector);
        this.ViewNormal[0] = vector[0];
        this.ViewNormal[1] = vector[1];
        this.ViewNormal[2] = vector[2];
    }

    private void PrepareState()
    {
        // The depth range is reset only when state has changed, but the matrices are updated on
        // every call.
        if (IsDirty())
        {
            SetDepthRange(RangeBounds[0], RangeBounds[1]);
        }
        UpdateMatrices();
        // Enabled chooses between a shaded volume and a plain color table; IsVisible chooses
        // between filling and clearing the opacity table.
        if (this.Enabled)
        {
            this.ShadeVolume();
        }
        else
        {
            this.InitColorTable();
        }
        if (this.IsVisible)
        {
            this.FillOpacityTable();
        }
        else
        {
            this.ClearOpacityTable();
        }
    }

    public void RenderSlices(byte[] pixels, int[] size, ColorTable colorTable, int stride)
    {
        // The gamma flag and the resampled copies are set up before PrepareState builds tables
        // from them.
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Gamma);
        this.Volume.BuildResampledCopies();
        PrepareState();
        ColorTable table = new ColorTable(colorTable);
        lock (this.LockHandle)
        {
            Reader.RenderFrame(pixels, size, stride, table);
        }
    }

    public void RenderPlanes(byte[] pixels, int[] size, ColorTable colorTable, int stride)
    {
        // RenderPlanes only configures Reader with the buffer, size and stride under the lock,
        // after initializing the volume with Reader's alpha cutoff.
        this.Volume.Initialize(colorTable, Reader.AlphaCutoff);
        PrepareState();
        lock (this.LockHandle)
        {
            Reader.Configure(pixels, size, stride);
        }
    }

    /// <summary>
    /// Returns the world length of a step of step voxels along the view direction, in units of the
    /// smallest spacing. Example: spacing (1,1,2), view along z, step=1 gives 2.
    /// </summary>
    internal float ComputeVoxelSize(float step)
    {
        // Elements 8 to 10 of InverseViewProjection are used as the view direction in voxel space,
        // before spacing is applied.
        float[] direction = new float[3]
        {
            this.InverseViewProjection[8],
            this.InverseViewProjection[9],
            this.InverseViewProjection[10]
        };
        GeometryMath.Normalize3(direction);
        direction[0] *= this.Volume.Spacing[0] * step;
        direction[1] *= this.Volume.Spacing[1] * step;
        direction[2] *= this.Volume.Spacing[2] * step;
        return GeometryMath.Magnitude3(direction) / this.MinSpacing;
    }

    public void RenderTimed(byte[] pixels, int[] size, float step, ColorTable colorTable, int stride)
    {
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Alpha);
        ColorTable table = new ColorTable(colorTable);
        // Alpha is adjusted by the world step length, so a longer step through space changes
        // opacity accordingly.
        table.ApplyGammaToA(ComputeVoxelSize(step));
        PrepareState();
        lock (this.LockHandle)
        {
            ProcessSlices(pixels, size, step, table.GetValues(), stride);
        }
    }

    private void ProcessSlices(byte[] pixels, int[] size, float step, ColorRgba[] palette, int stride)
    {
        // Resetting the counter makes the workers start claiming from row 0.
        this.Width = 0;
        OutputBuffer = pixels;
        Palette = palette;
        Dimensions3 = size;
        Height = stride;
        this.Scale = step;
        for (int i = 0; i < WorkerCount; i++)
        {
            Signals[i] = new ManualResetEvent(false);
            // A nonzero InterpolationX selects the row worker and DecodeBlockDispatch; zero
            // selects the column worker and DecodeBlockDispatchAlt.
            if (this.InterpolationX != 0)
            {
                ThreadPool.QueueUserWorkItem(RunRowWorker, i);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(RunColumnWorker, i);
            }
        }
        // Returns only after every worker has signalled, so the pixel buffer is complete when the
        // lock is released.
        for (int i = 0; i < WorkerCount; i++)
        {
            Signals[i].WaitOne();
        }
        // Clearing the slots lets the next frame create fresh events.
        for (int i = 0; i < WorkerCount; i++)
        {
            Signals[i] = null;
        }
    }

    private void RunRowWorker(object state)
    {
        int index = (int)state;
        bool working = true;
        int blockSize = 8;
        while (working)
        {
            int start;
            // The read and the increment must happen together under the lock, or two workers could
            // render the same block.
            lock (SyncLock)
            {
                start = Width;
                Width += blockSize;
            }
            // Example with 20 rows: blocks are 0-8, 8-16 and 16-20. The last block is cut at 20
            // and ends that worker, and a worker that then claims 24 finds it past the end and
            // stops.
            if (start < Dimensions3[1])
            {
                int stop = start + blockSize;
                if (stop >= Dimensions3[1])
                {
                    stop = Dimensions3[1];
                    working = false;
                }
                DecodeBlockDispatch(start, stop);
            }
            else
            {
                working = false;
            }
        }
        // Each worker signals its own slot once it runs out of rows; ProcessSlices waits on every
        // slot.
        if (Signals[index] != null)
        {
            Signals[index].Set();
        }
    }

    private void RunColumnWorker(object state)
    {
        int index = (int)state;
        bool working = true;
        int blockSize = 8;
        while (working)
        {
            int start;
            lock (SyncLock)
            {
                start = Width;
                Width += blockSize;
            }
            if (start < Dimensions3[1])
            {
                int stop = start + blockSize;
                if (stop >= Dimensions3[1])
                {
                    stop = Dimensions3[1];
                    working = false;
                }
                DecodeBlockDispatchAlt(start, stop);
            }
            else
            {
                working = false;
            }
        }
        Signals[index].Set();
    }
}
