/*
 * Builds the per-direction lighting tables that a volume renderer samples, and sets up the worker
 * that casts rays through the volume. Both tables cover a 128 by 128 grid of directions: the first
 * 16384 entries hold normals with positive z and the next 16384 hold the same x,y with negative z.
 * FillOpacityTable writes specular terms into ScratchBuffer and ShadeVolume writes diffuse colour
 * multipliers into Slabs, both using the light from ComputeLightVector. RenderWorker.RenderFrame
 * takes references to both tables, so they must be filled before a frame is rendered. It then
 * builds transforms and per-ray depth spans and passes the work to the worker dispatch methods.
 */
using System;
using System.Threading;
using WelroVo;

internal partial class VolumeRenderer : VolumeSliceLoader {
    /// <summary>
    /// Stores pow(max(0, R·V), Thickness) * Opacity for each grid normal N. R = 2(N·L)N − L is the
    /// light reflected about N, and V is the normalised view direction. Entry row*128+col holds +z
    /// and 16384 + row*128+col holds −z.
    /// </summary>
    private void FillOpacityTable() {
        if (ScratchBuffer == null) {
            ScratchBuffer = new float[32768];
        }
        // 1/64, so 128 steps span the range −1..1.
        float step = 0.015625f;
        float[] direction = new float[] { 0f, -1f, 0f };
        float[] light = new float[4];
        ComputeLightVector(light);
        float[] transposed = new float[16];
        GeometryMath.Transpose4(GetViewProjection(), transposed);
        float[] forward = new float[] { 0f, 0f, -1f, 0f };
        float[] view = new float[4];
        // w = 0 makes this a pure direction, so only the rotational part of the transposed
        // view-projection applies.
        GeometryMath.TransformVector4(transposed, forward, view);
        GeometryMath.Normalize3(view);
        int front = 0;
        int back = 16384;
        float[] reflected = new float[3];
        for (int row = 0; row < 128; row++) {
            // y is stepped before each row, so row 0 uses y = −0.984375 and row 127 uses y = 1.0.
            // x restarts at −1 and ends at 0.984375.
            direction[1] += step;
            direction[0] = -1f;
            for (int col = 0; col < 128; col++) {
                // Near the corners x²+y² exceeds 1, so the absolute value keeps the square root
                // real. At (−1, 1), for example, z = sqrt(|1−1−1|) = 1.
                direction[2] = Math.Abs(1f - direction[0] * direction[0] - direction[1] * direction[1]);
                direction[2] = (float)Math.Sqrt(direction[2]);
                float specular = 2f * GeometryMath.Dot3(direction, light);
                reflected[0] = specular * direction[0] - light[0];
                reflected[1] = specular * direction[1] - light[1];
                reflected[2] = specular * direction[2] - light[2];
                specular = GeometryMath.Dot3(reflected, view);
                // A reflection pointing away from the viewer adds no highlight, and this check
                // also keeps Math.Pow away from negative bases.
                if (specular < 0f) {
                    ScratchBuffer[front] = 0f;
                } else {
                    ScratchBuffer[front] = (float)Math.Pow(specular, Thickness) * Opacity;
                }
                // The back half is the same x,y mirrored to the −z hemisphere.
                direction[2] = -direction[2];
                specular = 2f * GeometryMath.Dot3(direction, light);
                reflected[0] = specular * direction[0] - light[0];
                reflected[1] = specular * direction[1] - light[1];
                reflected[2] = specular * direction[2] - light[2];
                specular = GeometryMath.Dot3(reflected, view);
                if (specular < 0f) {
                    ScratchBuffer[back] = 0f;
                } else {
                    ScratchBuffer[back] = (float)Math.Pow(specular, Thickness) * Opacity;
                }
                direction[0] += step;
                front++;
                back++;
            }
        }
    }

    /// <summary>
    /// Sets all 32768 multipliers to 1, which leaves sampled colours unlit.
    /// </summary>
    private void InitColorTable() {
        if (Slabs == null) {
            Slabs = new ChannelScale[32768];
        }
        for (int i = 0; i < 32768; i++) {
            Slabs[i].Red = 1f;
            Slabs[i].Green = 1f;
            Slabs[i].Blue = 1f;
        }
    }

    private void ClearOpacityTable() {
        if (ScratchBuffer == null) {
            ScratchBuffer = new float[32768];
            // A new float array is already all zeros, so the clearing loop is only needed for an
            // existing buffer.
            return;
        }
        for (int i = 0; i < 32768; i++) {
            ScratchBuffer[i] = 0f;
        }
    }

    /// <summary>
    /// Each entry is (N·L) * ScaleVector + 1 per channel, using the same grid and layout as
    /// FillOpacityTable. For example, N·L = 0.5 with ScaleVector[0] = 0.4 gives Red = 1.2.
    /// </summary>
    private void ShadeVolume() {
        if (Slabs == null) {
            Slabs = new ChannelScale[32768];
        }
        float step = 0.015625f;
        float[] direction = new float[] { 0f, -1f, 0f };
        float[] light = new float[4];
        ComputeLightVector(light);
        int front = 0;
        int back = 16384;
        for (int row = 0; row < 128; row++) {
            direction[1] += step;
            direction[0] = -1f;
            for (int col = 0; col < 128; col++) {
                direction[2] = Math.Abs(1f - direction[0] * direction[0] - direction[1] * direction[1]);
                direction[2] = (float)Math.Sqrt(direction[2]);
                float diffuse = GeometryMath.Dot3(direction, light);
                Slabs[front].Red = diffuse * ScaleVector[0] + 1f;
                Slabs[front].Green = diffuse * ScaleVector[1] + 1f;
                Slabs[front].Blue = diffuse * ScaleVector[2] + 1f;
                direction[2] = -direction[2];
                diffuse = GeometryMath.Dot3(direction, light);
                Slabs[back].Red = diffuse * ScaleVector[0] + 1f;
                Slabs[back].Green = diffuse * ScaleVector[1] + 1f;
                Slabs[back].Blue = diffuse * ScaleVector[2] + 1f;
                direction[0] += step;
                front++;
                back++;
            }
        }
        // Only Red is tested, but all three channels are reset, so an entry whose red term fell
        // below 1 becomes a neutral multiplier instead of a darkened one.
        for (int i = 0; i < 32768; i++) {
            if (Slabs[i].Red < 1f) {
                Slabs[i].Red = 1f;
                Slabs[i].Green = 1f;
                Slabs[i].Blue = 1f;
            }
        }
    }

    /// <summary>
    /// ViewNormal is mapped back through the inverse view-projection with w = 0, so only its
    /// direction is kept, and the result is then normalised.
    /// </summary>
    private void ComputeLightVector(float[] result) {
        float[] normal = new float[] { ViewNormal[0], ViewNormal[1], ViewNormal[2], 0f };
        GeometryMath.TransformVector4(InverseViewProjection, normal, result);
        GeometryMath.Normalize3(result);
    }

    internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase {
        private ChannelScale[] ColorLut;
        private float[] Biases;
        private ColorRgba[] Colors;
        private int RowStride;
        private int slotCount;
        private int bitDepth;
        private int imageHeight;
        private int maxDimension;
        private Cell[] VectorMath;
        private int Pass;
        private DicomVolume.RunRange[] SliceVoxels;
        private DicomVolume.ColorEntry[] ColorSamples;
        private byte[] RunLengths;
        private DicomVolume.RunRange[] RunIndex;
        private Array Source;
        private ushort[] Indices;
        private AccumCell[] Accumulators;
        private byte[] OutputPixels;
        private int BlockSize;
        private bool IsInvertible;
        /// <summary>
        /// Multiplier per grid cell when AllocateBuffers computes its returned size.
        /// </summary>
        private const int BlockSize2 = 16;
        private int CompletedCount;
        private VolumeRenderer Owner;

        public void SetLowThreshold(float value) {
            AlphaCutoff = value;
        }

        public void SetHighThreshold(float value) {
            EarlyStopOpacity = value;
        }

        /// <summary>
        /// Defaults for the values that SetLowThreshold and SetHighThreshold replace.
        /// </summary>
        internal float AlphaCutoff = 0.05f;
        internal float EarlyStopOpacity = 0.95f;
        private byte[] BackgroundColor = new byte[3];
        private float[] LookupTable = new float[256];
        private int[] Dimensions = new int[2];
        private int[] Dimensions2 = new int[3];
        private float[] SourceMatrix = new float[16];
        private float[] ViewMatrix = new float[16];
        private float[] TransformMatrix = new float[9];
        private float[] InverseMatrix = new float[9];
        private readonly object SyncLock = new object();

        /// <summary>
        /// Sizes the grid from the largest volume dimension and allocates one event per owner
        /// worker.
        /// </summary>
        public RenderWorker(VolumeRenderer owner) : base(owner) {
            Owner = owner;
            WorkerEvents = new ManualResetEvent[Owner.WorkerCount];
            maxDimension = Math.Max(Owner.Volume.Dimensions[0], Math.Max(Owner.Volume.Dimensions[1], Owner.Volume.Dimensions[2]));
            AllocateBuffers(maxDimension, Owner.Volume.Depth, Owner.Volume.BitDepth);
        }

        /// <summary>
        /// GridSize = ceil(2·radius) + 1; a radius of 256 gives 513, so there are 263169
        /// accumulators. The size is GridSize²·16, doubled on the first call, when Spans is also
        /// allocated. The size is added to slotCount and returned. The second and third arguments
        /// are stored in bitDepth and imageHeight as written.
        /// </summary>
        private int AllocateBuffers(int radius, int depth, int bits) {
            GridSize = (int)Math.Ceiling(2f * radius) + 1;
            Accumulators = new AccumCell[GridSize * GridSize];
            int size = GridSize * GridSize * BlockSize2;
            bitDepth = depth;
            imageHeight = bits;
            // Spans and SpanCount are set only once, so later calls with a larger radius keep the
            // first Spans array.
            if (!BuffersAllocated) {
                SpanCount = GridSize * GridSize;
                Spans = new VolumeRaycaster.RaycastBase.SpanBounds[GridSize * GridSize];
                size += GridSize * GridSize * BlockSize2;
                BuffersAllocated = true;
            }
            slotCount += size;
            return size;
        }

        private void AllocateCells() {
            // Reallocates only when the worker count changes, giving each worker 2·maxDimension
            // cells.
            if (VectorMath == null || Pass != Owner.WorkerCount) {
                VectorMath = new Cell[Owner.WorkerCount * 2 * maxDimension];
                Pass = Owner.WorkerCount;
            }
        }

        /// <summary>
        /// Gives every ray span the full depth range 0..high; RenderFrame uses this when the owner
        /// has no slices.
        /// </summary>
        internal void FillIndices(int high) {
            for (int i = 0; i < SpanCount; i++) {
                Spans[i].Low = 0;
                Spans[i].High = high;
            }
        }

        /// <summary>
        /// Walks Spans in row-major order, so entry row*GridSize+col belongs to grid point (col,
        /// row).
        /// </summary>
        internal void ProcessSlice(int depth) {
            float limit = depth;
            int index = 0;
            for (int row = 0; row < GridSize; row++) {
                for (int col = 0; col < GridSize; col++) {
                    TraceSample(col, row, limit, ref Spans[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// Handles only rows firstRow up to endRow − 1, starting at the matching row-major offset,
        /// so several callers can split the grid by rows without sharing entries.
        /// </summary>
        internal void ProcessGrid(int firstRow, int endRow, int depth) {
            float limit = depth;
            int index = firstRow * GridSize;
            for (int row = firstRow; row < endRow; row++) {
                for (int col = 0; col < GridSize; col++) {
                    TraceSample(col, row, limit, ref Spans[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// Each stage narrows the ray's depth interval in turn: the near value becomes the next
        /// start and the far value the next limit. The final interval is truncated to ints in
        /// bounds.
        /// </summary>
        internal void TraceSample(float x, float y, float depth, ref VolumeRaycaster.RaycastBase.SpanBounds bounds) {
            float[] point = new float[] { x, y, 0f };
            float near = 0f;
            float far = 0f;
            float limit = depth;
            for (int i = 0; i < Stages.Count; i++) {
                if (!Stages[i].ResolveDepth(point, limit, ref near, ref far)) {
                    // A rejecting stage sets Low one past depth and leaves High untouched, so Low
                    // lies beyond the last slice.
                    bounds.Low = (int)depth + 1;
                    return;
                }
                point[2] = near;
                limit = far;
            }
            bounds.Low = (int)point[2];
            bounds.High = (int)limit;
        }

        public void RenderFrame(byte[] pixels, int[] size, int stride, ColorTable colorTable) {
            // Sizes the grid from the largest Offset/Spacing ratio when no accumulators exist yet.
            if (Accumulators == null) {
                int radius = (int)Math.Ceiling(Math.Max(Math.Max(Owner.Volume.Offset[0] / Owner.Volume.Spacing[0], Owner.Volume.Offset[1] / Owner.Volume.Spacing[1]), Owner.Volume.Offset[2] / Owner.Volume.Spacing[2]));
                AllocateBuffers(radius, Owner.Volume.Depth, Owner.Volume.StoredBits);
            }
            // These are references to the owner's tables, so later calls to ShadeVolume or
            // FillOpacityTable change what this worker reads.
            ColorLut = Owner.Slabs;
            Biases = Owner.ScratchBuffer;
            RowStride = stride;
            Dimensions[0] = size[0];
            Dimensions[1] = size[1];
            OutputPixels = pixels;
            float[] direction = new float[2];
            float[] origin = new float[2];
            int axis = PrepareVolume();
            LoadMatrix(axis);
            float[] scales = GetAxisScales(axis);
            ComputeInverse(direction);
            // The four sign cases cover every non-NaN direction. When a component is negative, the
            // origin is shifted by the offset the last slice would reach. For example, direction
            // (−0.5, 0.25) with Dimensions2[2] = 101 gives origin (50, 0), so shifted slice
            // coordinates stay non-negative.
            if (direction[0] >= 0f && direction[1] >= 0f) {
                origin[0] = 0f;
                origin[1] = 0f;
            }
            if (direction[0] >= 0f && direction[1] < 0f) {
                origin[0] = 0f;
                origin[1] = -direction[1] * (Dimensions2[2] - 1);
            }
            if (direction[0] < 0f && direction[1] >= 0f) {
                origin[0] = -direction[0] * (Dimensions2[2] - 1);
                origin[1] = 0f;
            }
            if (direction[0] < 0f && direction[1] < 0f) {
                origin[0] = -direction[0] * (Dimensions2[2] - 1);
                origin[1] = -direction[1] * (Dimensions2[2] - 1);
            }
            ComputeTransform(origin);
            SetScaleTranslation(origin, direction);
            GeometryMath.Invert3(TransformMatrix, InverseMatrix);
            // Colors is read after ApplyGammaToA, so the values it returns already carry the gamma
            // from ShadeSample.
            float gamma = ShadeSample(scales, direction);
            colorTable.ApplyGammaToA(gamma);
            Colors = colorTable.GetValues();
            // Accumulators are cleared every frame so results do not build up across frames.
            Array.Clear(Accumulators, 0, GridSize * GridSize);
            // Without slices, FillIndices replaces the transfer and worker steps by giving each
            // ray the whole depth range.
            if (Owner.HasSlices) {
                ApplyPlanes();
                BuildIndexTable(axis);
                ApplyTransferFunctions();
                StartWorkers(Dimensions2[2] - 1);
            } else {
                FillIndices(Dimensions2[2] - 1);
            }
            // InterpolationY selects the start routine and InterpolationZ selects chunk-based or
            // row-based dispatch; the two choices are independent.
            if (Owner.InterpolationY != 0) {
                StartFront();
            } else {
                StartBack();
            }
            if (Owner.InterpolationZ != 0) {
                DispatchChunkWorkers();
            } else {
                DispatchRowWorkers();
            }
        }

        /// <summary>
        /// Permutes the voxel spacing so the chosen axis comes last. For example, spacing (0.5,
        /// 0.5, 2) with axis 0 gives (0.5, 2, 0.5). Any axis other than 0 or 1 keeps the natural
        /// order.
        /// </summary>
        private float[] GetAxisScales(int axis) {
            int[] order = new int[] { 0, 1, 2 };
            if (axis == 0) {
                order[0] = 1;
                order[1] = 2;
                order[2] = 0;
            } else if (axis == 1) {
                order[0] = 2;
                order[1] = 0;
                order[2] = 1;
            }
            return new float[] { Owner.Volume.Spacing[order[0]], Owner.Volume.Spacing[order[1]], Owner.Volume.Spacing[order[2]] };
        }

        /// <summary>
        /// Maps each byte level to 1 − (1 − i/255)^exponent, so 0 maps to 0 and 255 to 1. With
        /// exponent 2, level 128 (≈0.502) maps to about 0.752.
        /// </summary>
        internal void BuildGammaTable(float exponent) {
            for (int i = 0; i < 256; i++) {
                double level = i / 255f;
                LookupTable[i] = (float)(1d - Math.Pow(1d - level, exponent));
            }
        }
    }
}
