using System;
using WelroVo.Enums;
using System.Threading;
using WelroVo;


internal partial class VolumeRenderer : VolumeSliceLoader
{

    private readonly object SyncLock = new object();

    private const int DefaultThreadSlots = 10;
    private const int DefaultSliceCount = 8;
    private float MinSpacing;
    protected RenderWorker Reader;
    internal int Width;
    internal int Height;
    internal byte[] OutputBuffer;
    internal ColorRgba[] Palette;
    internal int[] Dimensions3;
    protected ConvexVolume ClipPlanes;
    protected bool PlanesReady;
    private object LockHandle;
    internal byte[] ColorBuffer = new byte[3];
    internal float[] ViewNormal = new float[] { 0f, 0f, -1f };
    internal float[] ScaleVector = new float[] { 1f, 1f, 1f };
    internal WelroVo.Enums.InterpolationType3D InterpolationX;
    internal WelroVo.Enums.InterpolationType3D InterpolationY;
    internal WelroVo.Enums.InterpolationType3D InterpolationZ;
    internal float OpacityLimit;
    private ChannelScale[] Slabs;
    private float[] ScratchBuffer;
    protected float[] RangeBounds = new float[2];
    public bool Enabled = true;
    private bool IsVisible = true;
    private float Thickness = 4f;
    private float Opacity = 0.5f;

    internal override VolumeRaycaster.RaycastBase Processor => this.Reader;

    /// <summary>
    /// Sets all three axes to one interpolation mode.
    /// </summary>
    public void SetInterpolation(InterpolationType3D A)
    {
        this.InterpolationX = A;
        this.InterpolationY = A;
        this.InterpolationZ = A;
    }

    public void SetInterpolationX(InterpolationType3D A)
    {
        this.InterpolationX = A;
    }

    public void SetInterpolationY(InterpolationType3D A)
    {
        this.InterpolationY = A;
    }

    public void SetInterpolationZ(InterpolationType3D A)
    {
        this.InterpolationZ = A;
    }

    /// <summary>
    /// Only the first three bytes of A are copied; A must hold at least three.
    /// </summary>
    public void SetColor(byte[] A)
    {
        this.ColorBuffer[0] = A[0];
        this.ColorBuffer[1] = A[1];
        this.ColorBuffer[2] = A[2];
    }

    public void SetScaleVector(float[] A)
    {
        this.ScaleVector[0] = A[0];
        this.ScaleVector[1] = A[1];
        this.ScaleVector[2] = A[2];
    }

    public void SetViewNormal(float[] A)
    {
        this.ViewNormal[0] = A[0];
        this.ViewNormal[1] = A[1];
        this.ViewNormal[2] = A[2];
    }

    /// <summary>
    /// OpacityLimit and the worker's high threshold are set together so they always hold the same
    /// value.
    /// </summary>
    internal void SetZoom2(float A)
    {
        this.OpacityLimit = A;
        this.Reader.SetHighThreshold(A);
    }

    public void SetWorkerThickness(float A)
    {
        this.Reader.SetLowThreshold(A);
    }

    public bool GetIsVisible()
    {
        return this.IsVisible;
    }

    public void SetIsVisible(bool A)
    {
        this.IsVisible = A;
    }

    public float GetThickness()
    {
        return this.Thickness;
    }

    public void SetThickness(float A)
    {
        this.Thickness = A;
    }

    public float GetOpacity()
    {
        return this.Opacity;
    }

    public void SetOpacity(float A)
    {
        this.Opacity = A;
    }

    public bool GetIsEnabled()
    {
        return this.Enabled;
    }

    public void SetIsEnabled(bool A)
    {
        this.Enabled = A;
    }

    public void ApplyStep(ColorTable A, float A_8)
    {
        this.Volume.Initialize(A, A_8);
    }

    /// <summary>
    /// The worker is built last, because it reads the state set up before it.
    /// </summary>
    public VolumeRenderer(DicomVolume A)
        : base(A)
    {
        this.OpacityLimit = 0.95f;
        BuildPlanes();
        // LockHandle serialises whole renders, because the per-render fields are shared with the
        // workers.
        this.LockHandle = new object[1];
        this.WorkerCount = DicomGlobal.ThreadCount;
        this.Signals = new ManualResetEvent[this.WorkerCount];
        GetDepthRange(this.RangeBounds);
        this.Reader = new RenderWorker(this);
        // The smallest spacing is the unit that ComputeVoxelSize divides by.
        this.MinSpacing = (float)Math.Min(A.Spacing[0], Math.Min(A.Spacing[1], A.Spacing[2]));
    }

    /// <summary>
    /// Six planes, each a point and an outward normal, bound the box from 0 to Dimensions-1.01 on
    /// every axis. The 0.01 margin keeps samples inside the last voxel, where interpolation can
    /// still read a neighbour.
    /// </summary>
    protected void BuildPlanes()
    {
        float[] pe = new float[3]
        {
            0f,
            0f,
            0f
        };
        float[] A = new float[3]
        {
            0f,
            0f,
            -1f
        };
        float[] A_0 = new float[3];
        float[] A_1 = new float[3]
        {
            -1f,
            0f,
            0f
        };
        float[] A_2 = new float[3];
        float[] A_3 = new float[3]
        {
            0f,
            -1f,
            0f
        };
        float[] A_4 = new float[3]
        {
            0f,
            0f,
            this.Volume.Dimensions[2] - 1.01f
        };
        float[] A_5 = new float[3]
        {
            0f,
            0f,
            1f
        };
        float[] A_6 = new float[3]
        {
            this.Volume.Dimensions[0] - 1.01f,
            0f,
            0f
        };
        float[] A_7 = new float[3]
        {
            1f,
            0f,
            0f
        };
        float[] A_8 = new float[3]
        {
            0f,
            this.Volume.Dimensions[1] - 1.01f,
            0f
        };
        float[] _A_ = new float[3]
        {
            0f,
            1f,
            0f
        };
        this.ClipPlanes = new ConvexVolume(6);
        this.ClipPlanes.SetPlane(pe, A, 0);
        this.ClipPlanes.SetPlane(A_0, A_1, 1);
        this.ClipPlanes.SetPlane(A_2, A_3, 2);
        this.ClipPlanes.SetPlane(A_4, A_5, 3);
        this.ClipPlanes.SetPlane(A_6, A_7, 4);
        this.ClipPlanes.SetPlane(A_8, _A_, 5);
        this.PlanesReady = true;
    }

    /// <summary>
    /// Clips the ray from A to A_1 against the volume box and any extra slices, then counts whole
    /// steps of A_3 along its dominant axis. Returns false when the ray misses or gives no whole
    /// step.
    /// </summary>
    private bool ComputeSliceCount(float[] A, float[] A_1, ref int A_2, float[] A_3)
    {
        if (!this.ClipPlanes.Validate(A, A_1))
        {
            return false;
        }
        if (HasSlices)
        {
            for (int num2 = 0; num2 < slices.Count; num2++)
            {
                if (!slices[num2].Validate(A, A_1))
                {
                    return false;
                }
            }
        }
        // The axis with the largest step component is used so the division is never by the
        // smallest component.
        int index = 0;
        float num = Math.Abs(A_3[0]);
        if (Math.Abs(A_3[1]) > num)
        {
            num = Math.Abs(A_3[1]);
            index = 1;
        }
        if (Math.Abs(A_3[2]) > num)
        {
            num = Math.Abs(A_3[2]);
            index = 2;
        }
        // Example: start 2, end 12, step 3 on that axis gives floor(10/3) = 3 steps.
        A_2 = (int)Math.Floor((double)((A_1[index] - A[index]) / A_3[index]));
        return A_2 > 0;
    }

    /// <summary>
    /// Rotates ViewNormal by angle A about axis A_1 and keeps it unit length.
    /// </summary>
    public void RotateNormal(float A, float[] A_1)
    {
        float[] array = new float[4];
        GeometryMath.QuaternionFromAxisAngle(A_1, A, array);
        float[] array2 = new float[9];
        GeometryMath.QuaternionToMatrix3(array2, array);
        float[] array3 = new float[4]
        {
            this.ViewNormal[0],
            this.ViewNormal[1],
            this.ViewNormal[2],
            0f
        };
        // The 3x3 rotation is placed in a 4x4 matrix with w=0, so only the direction is rotated.
        GeometryMath.TransformVector4(new float[16]
        {
            array2[0],
            array2[1],
            array2[2],
            0f,
            array2[3],
            array2[4],
            array2[5],
            0f,
            array2[6],
            array2[7],
            array2[8],
            0f,
            0f,
            0f,
            0f,
            1f
        }, array3, array);
        // Normalizing removes the drift that builds up over repeated rotations.
        GeometryMath.Normalize3(array);
        this.ViewNormal[0] = array[0];
        this.ViewNormal[1] = array[1];
        this.ViewNormal[2] = array[2];
    }

    /// <summary>
    /// Must run before a render: the depth range is reset only when the state is dirty, the
    /// matrices are refreshed, and the colour and opacity tables are chosen from Enabled and
    /// IsVisible.
    /// </summary>
    private void PrepareState()
    {
        if (IsDirty())
        {
            SetDepthRange(RangeBounds[0], RangeBounds[1]);
        }
        UpdateMatrices();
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

    public void RenderSlices(byte[] A, int[] A_1, ColorTable A_2, int A_3)
    {
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Gamma);
        this.Volume.BuildResampledCopies();
        PrepareState();
        // The render works on a copy, so the caller's table is not changed.
        ColorTable w2 = new ColorTable(A_2);
        lock (this.LockHandle)
        {
            Reader.RenderFrame(A, A_1, A_3, w2);
        }
    }

    public void RenderPlanes(byte[] A, int[] A_1, ColorTable A_2, int A_3)
    {
        this.Volume.Initialize(A_2, Reader.AlphaCutoff);
        PrepareState();
        lock (this.LockHandle)
        {
            Reader.Configure(A, A_1, A_3);
        }
    }

    /// <summary>
    /// Returns the world length of a step of A voxels along the view direction, in units of the
    /// smallest spacing. Example: spacing (1,1,2), view along z, A=1 gives 2.
    /// </summary>
    internal float ComputeVoxelSize(float A)
    {
        float[] array = new float[3]
        {
            this.InverseViewProjection[8],
            this.InverseViewProjection[9],
            this.InverseViewProjection[10]
        };
        GeometryMath.Normalize3(array);
        array[0] *= this.Volume.Spacing[0] * A;
        array[1] *= this.Volume.Spacing[1] * A;
        array[2] *= this.Volume.Spacing[2] * A;
        // Dividing by MinSpacing makes the result 1 when the step equals the finest voxel size.
        return GeometryMath.Magnitude3(array) / this.MinSpacing;
    }

    public void RenderTimed(byte[] A, int[] A_1, float A_2, ColorTable A_3, int A_4)
    {
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Alpha);
        ColorTable table = new ColorTable(A_3);
        // Opacity is corrected for the step length, so a longer step gives each sample more
        // opacity.
        float scale = ComputeVoxelSize(A_2);
        table.ApplyGammaToA(scale);
        PrepareState();
        lock (this.LockHandle)
        {
            ProcessSlices(A, A_1, A_2, table.GetValues(), A_4);
        }
    }

    private void ProcessSlices(byte[] A, int[] A_1, float A_2, ColorRgba[] A_3, int A_4)
    {
        // Width is the shared row cursor, so it must be 0 before any worker is queued or rows
        // would be skipped.
        this.Width = 0;
        OutputBuffer = A;
        Palette = A_3;
        Dimensions3 = A_1;
        Height = A_4;
        this.Scale = A_2;
        // Each event is created before its worker is queued, because the worker sets
        // Signals[index] when it finishes.
        for (int num4 = 0; num4 < WorkerCount; num4++)
        {
            Signals[num4] = new ManualResetEvent(false);
            // The worker kind depends only on InterpolationX: a nonzero value takes the row
            // decoder, zero the alternate decoder.
            if (this.InterpolationX != 0)
            {
                ThreadPool.QueueUserWorkItem(RunRowWorker, num4);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(RunColumnWorker, num4);
            }
        }
        // Blocks until every worker has finished, so the output buffer is complete when this
        // method returns.
        for (int num2 = 0; num2 < WorkerCount; num2++)
        {
            Signals[num2].WaitOne();
        }
        for (int num3 = 0; num3 < WorkerCount; num3++)
        {
            Signals[num3] = null;
        }
    }

    private void RunRowWorker(object A_0)
    {
        int num4 = (int)A_0;
        // Each worker claims rows in blocks of 8 under SyncLock, so every row range is taken by
        // exactly one worker; Width doubles as the shared next-row cursor and must be reset before
        // workers start.
        bool num5 = true;
        int num6 = 8;
        while (num5)
        {
            int num2;
            lock (SyncLock)
            {
                num2 = Width;
                Width += num6;
            }
            // A claim past Dimensions3[1] means every row is taken. Example with 20 rows: blocks
            // 0-8, 8-16, 16-20; the next claim gets 24 and the worker stops.
            if (num2 < Dimensions3[1])
            {
                int num3 = num2 + num6;
                // The last block is cut to the row count, and the worker that takes it stops
                // without claiming again.
                if (num3 >= Dimensions3[1])
                {
                    num3 = Dimensions3[1];
                    num5 = false;
                }
                DecodeBlockDispatch(num2, num3);
            }
            else
            {
                num5 = false;
            }
        }
        // ProcessSlices waits on this event, so it must be set on every exit path or the render
        // never returns.
        if (Signals[num4] != null)
        {
            Signals[num4].Set();
        }
    }

    private void RunColumnWorker(object A_0)
    {
        int num5 = (int)A_0;
        bool num4 = true;
        int num2 = 8;
        while (num4)
        {
            int num;
            lock (SyncLock)
            {
                num = Width;
                Width += num2;
            }
            if (num < Dimensions3[1])
            {
                int num3 = num + num2;
                if (num3 >= Dimensions3[1])
                {
                    num3 = Dimensions3[1];
                    num4 = false;
                }
                DecodeBlockDispatchAlt(num, num3);
            }
            else
            {
                num4 = false;
            }
        }
        Signals[num5].Set();
    }
}
