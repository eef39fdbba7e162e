/*
 * Composites run-length encoded volume slices into per-pixel color and opacity accumulators, and
 * builds the matrices that place each slice on the image grid. PrepareVolume picks one of three
 * axis-ordered data sets by the largest projected 2x2 minor of the owner's ViewProjection and
 * returns 0, 1 or 2, the same values that LoadMatrix and BuildIndexTable switch on.
 * SetScaleTranslation fills the per-slice shift and offset that RenderRays reads. RenderRays
 * splits image rows across workers, while RunWorker hands out grid blocks through a shared counter
 * under SyncLock. Both raise the worker's event when they finish.
 */
using System;

internal partial class VolumeRenderer : VolumeSliceLoader
{
    internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
    {
        public struct Cell
        {
            public float Weight;
            public float Red;
            public float Green;
            public float Blue;
            public ushort ColorIndex;
        }
        public struct AccumCell
        {
            public float Red;
            public float Green;
            public float Blue;
            public float Opacity;
        }

        /// <summary>
        /// state is the boxed worker index. The worker takes only rows where (row + offsetY +
        /// index) % WorkerCount is 0, so each image row always belongs to the same worker across
        /// slices and no two workers write the same accumulator. With 2 workers, worker 0 gets even
        /// image rows and worker 1 gets odd ones.
        /// </summary>
        internal void RenderRays(Object state)
        {
            int index = (int)state;
            int sliceCount = this.Dimensions2[2];

            for (int step = 0; step < sliceCount; step++)
            {
                // front to back when the view is not mirrored, otherwise back to front
                int slice = this.IsInvertible ? step : sliceCount - 1 - step;

                // Adding 0.5 before truncating to int rounds non-negative positions to the nearest
                // pixel. With shift 0.25, offset 10 and slice 4, px is 11.5, so offsetX is 11.
                float px = this.ViewMatrix[8] * slice + this.ViewMatrix[12] + 0.5f;
                float py = this.ViewMatrix[9] * slice + this.ViewMatrix[13] + 0.5f;
                int offsetX = (int)px;
                int offsetY = (int)py;

                for (int row = 0; row < this.Dimensions2[1]; row++)
                {
                    if ((row + offsetY + index) % this.Owner.WorkerCount != 0)
                        continue;

                    // Row-major index into the accumulator grid, with rows GridSize wide.
                    int pixel = (offsetY + row) * GridSize + offsetX;
                    int column = 0;
                    // RunIndex for this slice and row gives the first entry in RunLengths (read
                    // from Row) and the first stored sample in ColorSamples (read from Column).
                    int run = this.RunIndex[slice * this.Dimensions2[1] + row].Row;
                    int sample = this.RunIndex[slice * this.Dimensions2[1] + row].Column;
                    // Runs alternate, starting with a skip run. A skip run advances column and
                    // pixel but not sample, because it has no stored samples.
                    bool skipping = true;
                    int position = 0;

                    while (column < this.Dimensions2[0])
                    {
                        if (skipping)
                        {
                            column += this.RunLengths[run];
                            pixel += this.RunLengths[run];
                            run++;
                            skipping = false;
                            position = 0;
                            continue;
                        }
                        // Once position reaches the length of the current sample run, the next run
                        // is read as a skip run.
                        if (position == this.RunLengths[run])
                        {
                            skipping = true;
                            run++;
                            continue;
                        }

                        // A sample is composited only while the pixel's opacity is below
                        // EarlyStopOpacity and the slice lies inside that pixel's Low..High span.
                        // Otherwise the indices still advance.
                        if (this.Accumulators[pixel].Opacity < EarlyStopOpacity
                            && slice >= Spans[pixel].Low
                            && slice <= Spans[pixel].High)
                        {
                            // Front-to-back blending: the weight is the remaining transparency
                            // times the sample opacity. With accumulated opacity 0.6 and sample
                            // opacity 0.5, the weight is 0.2 and opacity rises to 0.8.
                            float transparency = 1.0f - this.Accumulators[pixel].Opacity;
                            // Opacity comes from the sample's Red byte. The Green, Blue and Alpha
                            // bytes feed the red, green and blue channels, each scaled by ColorLut
                            // and offset by the bias at the sample's Index.
                            float opacity = this.LookupTable[this.ColorSamples[sample].Red];
                            float weight = transparency * opacity;
                            ChannelScale scale = this.ColorLut[this.ColorSamples[sample].Index];
                            float bias = this.Biases[this.ColorSamples[sample].Index];

                            this.Accumulators[pixel].Red += weight * (this.ColorSamples[sample].Green / 255f * scale.Red + bias);
                            this.Accumulators[pixel].Green += weight * (this.ColorSamples[sample].Blue / 255f * scale.Green + bias);
                            this.Accumulators[pixel].Blue += weight * (this.ColorSamples[sample].Alpha / 255f * scale.Blue + bias);
                            this.Accumulators[pixel].Opacity += weight;
                        }

                        pixel++;
                        sample++;
                        position++;
                        column++;
                    }
                }
            }

            if (WorkerEvents[index] != null)
                WorkerEvents[index].Set();
        }

        /// <summary>
        /// Workers claim blocks by reading and advancing CompletedCount under SyncLock, so each
        /// start value goes to exactly one worker. CompletedCount must hold the first grid index
        /// before the workers run, or they stop at once.
        /// </summary>
        public void RunWorker(object state)
        {
            bool working = true;
            int step = RenderWorker.BlockSize2;
            int index = (int)state; // signals which worker event to raise when done
            int size = this.BlockSize;

            while (working)
            {
                int start;
                lock (this.SyncLock)
                {
                    start = this.CompletedCount;
                    this.CompletedCount += step;
                }
                if (start < GridSize)
                {
                    // The block end uses the same BlockSize2 as the claim step, so claimed ranges
                    // never overlap. The last block is clamped to GridSize.
                    int stop = start + RenderWorker.BlockSize2;
                    if (stop >= GridSize)
                    {
                        stop = GridSize;
                        working = false;
                    }
                    this.ProcessGrid(start, stop, size);
                }
                else
                {
                    working = false;
                }
            }

            if (WorkerEvents[index] != null)
                WorkerEvents[index].Set();
        }

        /// <summary>
        /// shift gives the per-slice shift and offset the constant offset that RenderRays reads from
        /// elements 8, 9, 12 and 13.
        /// </summary>
        internal void SetScaleTranslation(float[] offset, float[] shift)
        {
            // Apart from elements 8, 9, 12 and 13, the matrix is identity. A point at slice s
            // therefore lands at x + shift[0]*s + offset[0], the same sum RenderRays computes.
            this.ViewMatrix[0] = 1.0f;
            this.ViewMatrix[1] = 0;
            this.ViewMatrix[2] = 0;
            this.ViewMatrix[3] = 0;
            this.ViewMatrix[4] = 0;
            this.ViewMatrix[5] = 1.0f;
            this.ViewMatrix[6] = 0;
            this.ViewMatrix[7] = 0;
            this.ViewMatrix[8] = shift[0];
            this.ViewMatrix[9] = shift[1];

            this.ViewMatrix[10] = 1;
            this.ViewMatrix[11]=0;
            this.ViewMatrix[12]=offset[0];
            this.ViewMatrix[13]=offset[1];

            this.ViewMatrix[14] = 0;
            this.ViewMatrix[15] = 1.0f;
        }

        internal void ComputeTransform(float [] translation)
        {
            // TransformMatrix is a 3x3 affine: elements 0–1 and 3–4 hold the in-plane 2x2 columns
            // taken from SourceMatrix, and elements 6–7 hold the translation.
            this.TransformMatrix[0]=this.SourceMatrix[0];
            this.TransformMatrix[1]=this.SourceMatrix[1];
            this.TransformMatrix[2]=0;
            this.TransformMatrix[3]=this.SourceMatrix[4];
            this.TransformMatrix[4]=this.SourceMatrix[5];
            this.TransformMatrix[5]=0;
            // Folds the translation into the 3x3 affine, so the result matches SourceMatrix
            // applied after moving by minus translation.
            this.TransformMatrix[6]=this.SourceMatrix[12]-translation[0]*this.SourceMatrix[0]-translation[1]*this.SourceMatrix[4];
            // With an identity SourceMatrix and a translation of (2,3), elements 6 and 7 become -2
            // and -3.
            this.TransformMatrix[7]=this.SourceMatrix[13]-translation[0]*this.SourceMatrix[1]-translation[1]*this.SourceMatrix[5];
            this.TransformMatrix[8]=1.0f;
        }
        
        internal void MapPoint(float [] result, float x, float y, float [] origin, float [] scale)  // Dealing with transforming coords
        {
            // The point is first shifted by origin and divided by scale. With origin 10, scale 2
            // and x=14, x becomes 2. InverseMatrix is then applied in the same layout as
            // TransformMatrix.
            x -= origin[0];
            x /= scale[0];
            y -= origin[1];
            y /= scale[1];
            
            result[0]=this.InverseMatrix[0]*x+this.InverseMatrix[3]*y+this.InverseMatrix[6];
            result[1]=this.InverseMatrix[1]*x+this.InverseMatrix[4]*y+this.InverseMatrix[7];
        }

        /// <summary>
        /// The result solves the in-plane 2x2 part times result = (SourceMatrix[8],
        /// SourceMatrix[9]), by Cramer's rule.
        /// </summary>
        internal void ComputeInverse(float[] result)
        {
            // The determinant is that of the in-plane 2x2 part. When it is zero, both outputs divide
            // by zero.
            float determinant = SourceMatrix[0]*SourceMatrix[5]-SourceMatrix[1]*SourceMatrix[4];
            result[0] = (SourceMatrix[5]*SourceMatrix[8]-SourceMatrix[4]*SourceMatrix[9])/determinant;
            result[1] = (SourceMatrix[0]*SourceMatrix[9]-SourceMatrix[1]*SourceMatrix[8])/determinant;

            // IsInvertible records only the sign of the determinant: true when it is positive,
            // false when it is zero or negative. RenderRays uses it to choose the slice order.
            if (determinant>0)
            {
                this.IsInvertible=true;
            }
            else
            {
                this.IsInvertible=false;
            }
        }

        /// <summary>
        /// Orientations 0 and 1 permute ViewProjection's axes, and 2 copies it directly.
        /// Dimensions2 gets the first three axis counts that match. Any other value leaves
        /// SourceMatrix and Dimensions2 unchanged.
        /// </summary>
        internal void LoadMatrix(int orientation)
        {            
            switch (orientation)
            {
            case 0:
                ReadOrientationA();
                System.Array.Copy(Owner.Volume.AxisCountsZ, this.Dimensions2, 3);
                break;
            case 2:
                CopyHardwareMatrix();
                System.Array.Copy(Owner.Volume.AxisCountsX, this.Dimensions2, 3);
                break;
            case 1:
                ReadOrientationB();
                System.Array.Copy(Owner.Volume.AxisCountsY, this.Dimensions2, 3);
                break;
            }
        }

        internal void ReadOrientationA()
        {
            // This permutation differs from ReadOrientationB's, so each orientation presents
            // ViewProjection's axes in a different order.
            float[] permutation = { 0, 1, 0, 0,
                           0, 0, 1, 0,
                           1, 0, 0, 0,
                           0, 0, 0, 1 };
            
            GeometryMath.MultiplyMatrix4(this.SourceMatrix, this.Owner.ViewProjection, permutation);
        }

        internal void ReadOrientationB()
        {
            float[] permutation = { 0, 0, 1, 0,
                           1, 0, 0, 0,
                           0, 1, 0, 0,
                           0, 0, 0, 1 };

            GeometryMath.MultiplyMatrix4(SourceMatrix, this.Owner.ViewProjection, permutation);
        }

        internal void CopyHardwareMatrix()
        {
            // BlockSize2 is used here as an element count, so both arrays must hold at least that
            // many entries.
            Array.Copy(Owner.ViewProjection, SourceMatrix, BlockSize2);
        }

        internal int PrepareVolume()
        {
            float minorA,minorB,minorC,largest;

            // Each minor is the absolute 2x2 determinant of ViewProjection elements 0, 1, 4, 5, 8
            // and 9 for one pair of axes. The largest decides which data set is used. For an
            // identity ViewProjection, only minorC is 1, so the method returns 2.
            minorA=Math.Abs(Owner.ViewProjection[4]*Owner.ViewProjection[9]-Owner.ViewProjection[5]*Owner.ViewProjection[8]);
            minorB=Math.Abs(Owner.ViewProjection[1]*Owner.ViewProjection[8]-Owner.ViewProjection[0]*Owner.ViewProjection[9]);
            minorC=Math.Abs(Owner.ViewProjection[0]*Owner.ViewProjection[5]-Owner.ViewProjection[1]*Owner.ViewProjection[4]);
            largest=Math.Max(minorA,Math.Max(minorB,minorC));

            // Ties resolve in the order A, B, C.
            if (largest==minorA)
            {
                this.SliceVoxels = Owner.Volume.FrameSetC;
                this.ColorSamples = Owner.Volume.ColorTable;
                this.RunLengths = Owner.Volume.PackedBytes;
                this.RunIndex = Owner.Volume.ColumnRanges2;
                this.Source = Owner.Volume.PermutedVolumeB;
                this.Indices = Owner.Volume.LookupB;
                return 0;
            }
            if (largest==minorB)
            {
                this.SliceVoxels = Owner.Volume.SliceRanges;
                this.ColorSamples = Owner.Volume.ColumnSlices;
                this.RunLengths = Owner.Volume.Mask;
                this.RunIndex = Owner.Volume.FrameSetE;
                this.Source = Owner.Volume.PermutedVolumeA;
                this.Indices = Owner.Volume.LookupC;
                return 1;
            }
            if (largest==minorC)
            {
                this.SliceVoxels = Owner.Volume.FrameSetA;
                this.ColorSamples = Owner.Volume.CompactVoxelsByte;
                this.RunLengths = Owner.Volume.PackedData;
                this.RunIndex = Owner.Volume.ColumnRanges;
                this.Source = Owner.Volume.VoxelsB;
                this.Indices = Owner.Volume.LookupD;
                return 2;
            }
            // This is reached only when a minor is NaN, because otherwise largest equals one of
            // the three minors.
            return -1;
        }

        internal void ApplyPlanes()
        {
            // Owner.slices must hold at least Stages.Count entries.
            for (int i=0; i<Stages.Count; i++)
                Stages[i].CopyFrom(Owner.slices[i]);
        }

        internal void BuildIndexTable(int orientation)
        {
            // Orientations 0 and 1 give cyclic axis orders. Any value other than 0, 1 or 2 passes
            // the all-zero default array to every stage.
            int[] axisOrder = new int[3];
            switch (orientation)
            {
            case 0:
                axisOrder[0] = 1;
                axisOrder[1] = 2;
                axisOrder[2] = 0;
                break;
            case 1:
                axisOrder[0] = 2;
                axisOrder[1] = 0;
                axisOrder[2] = 1;
                break;
            case 2:
                // Orientation 2 returns without touching the stages' viewports.
                return;
            }

            for (int i = 0; i < Stages.Count; i++)
                Stages[i].SetViewport(axisOrder);
        }

        internal void ApplyTransferFunctions()
        {
            // Every stage is handed the same ViewMatrix array, so this runs meaningfully only
            // after SetScaleTranslation has filled it.
            for (int i=0; i<Stages.Count; i++)
                Stages[i].SetMatrix(this.ViewMatrix);
        }
    }
}
