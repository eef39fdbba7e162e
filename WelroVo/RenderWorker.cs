internal partial class VolumeRenderer : VolumeSliceLoader
{
    internal sealed partial class RenderWorker : VolumeRaycaster.RaycastBase
    {
        /// <summary>
        /// Composites every slice into the Accumulators grid, touching only grid rows whose index
        /// plus rowOffset is a multiple of Owner.WorkerCount, so calls with offsets that differ
        /// modulo WorkerCount write disjoint rows. The first and last source rows and the two edge
        /// cells of each inner row get single voxels, and the other cells get a bilinear blend of
        /// four neighbouring voxels.
        /// </summary>
        internal void RenderScanline2(int rowOffset)
        {
            int width = Dimensions2[0];
            int depth = Dimensions2[2];
            int height = Dimensions2[1];
            byte[] source = Source as byte[];
            int workerCount = Owner.WorkerCount;
            // Slot 0 holds the column weight and slot 1 holds the row weight.
            float[] weights = new float[2];
            int sliceSize = width * height;
            bool frontToBack = IsInvertible;

            ColorRgba topLeft = default(ColorRgba);
            ColorRgba topRight = default(ColorRgba);
            ColorRgba bottomLeft = default(ColorRgba);
            ColorRgba bottomRight = default(ColorRgba);
            ColorRgba top = default(ColorRgba);
            ColorRgba bottom = default(ColorRgba);
            ColorRgba blended = default(ColorRgba);

            for (int step = 0; step < depth; step++)
            {
                // With IsInvertible the slices run from 0 upward, otherwise from depth - 1 down.
                // Order matters because each cell's opacity only grows, and later samples are
                // scaled by what transparency remains.
                int slice = frontToBack ? step : depth - 1 - step;

                // ViewMatrix entries 8, 9, 12 and 13 give a linear per-slice offset, which places
                // the slice's first sample at (x, y) on the grid.
                float x = ViewMatrix[8] * slice + ViewMatrix[12];
                float y = ViewMatrix[9] * slice + ViewMatrix[13];
                // Adding 0.5 and truncating rounds a non-negative value to the nearest integer, so
                // 3.3 becomes 3 and 3.6 becomes 4.
                int column = (int)(x + 0.5);
                int row = (int)(y + 0.5);

                bool shifted;
                // A column below x means x was rounded down. For x = 3.3 the weight is 4 - 3.3 =
                // 0.7 and shifted is set. For x = 3.6 the column is 4 and the weight is 4 - 3.6 =
                // 0.4.
                if (column < x)
                {
                    shifted = true;
                    weights[0] = column + 1 - x;
                }
                else
                {
                    shifted = false;
                    weights[0] = column - x;
                }

                int rowShift;
                // The row is handled the same way as the column. rowShift is 1 when y was rounded
                // down; otherwise the inner rows read from one source row further on.
                if (row < y)
                {
                    weights[1] = row + 1 - y;
                    rowShift = 1;
                }
                else
                {
                    weights[1] = row - y;
                    rowShift = 0;
                }

                int index = slice * sliceSize;
                int nextIndex;
                int cell;
                int gridRow = row;

                // First row of the slice: single samples.
                if ((gridRow + rowOffset) % workerCount == 0)
                {
                    cell = gridRow * GridSize + column;
                    for (int i = 0; i < width; i++)
                    {
                        CompositeVoxel(source, cell, index, slice);
                        index++;
                        cell++;
                    }
                }

                // Inner rows: edge samples plus bilinear blends.
                index = slice * sliceSize + (1 - rowShift) * width;
                // index starts at source row 0 when y was rounded down and at row 1 otherwise, and
                // nextIndex points one row further, so each blend reads a 2x2 block from two
                // adjacent rows.
                nextIndex = index + width;
                for (int r = 0; r < height - 2; r++)
                {
                    gridRow = row + r + 1;
                    // Rows owned by other workers still advance both indices by a full row, which
                    // keeps them aligned with gridRow.
                    if ((gridRow + rowOffset) % workerCount != 0)
                    {
                        index = nextIndex;
                        nextIndex += width;
                        continue;
                    }

                    // The leftmost cell takes the row's first voxel directly. index then steps one
                    // voxel right here if x was rounded up, or after the loop if it was rounded
                    // down.
                    cell = gridRow * GridSize + column;
                    CompositeVoxel(source, cell, index, slice);
                    cell++;
                    if (!shifted)
                    {
                        index++;
                        nextIndex++;
                    }

                    for (int i = 0; i < width - 2; i++)
                    {
                        // This uses the same early-stop and span tests as CompositeVoxel, but the
                        // blended sample has no AlphaCutoff test.
                        if (Accumulators[cell].Opacity < EarlyStopOpacity && slice >= Spans[cell].Low && slice <= Spans[cell].High)
                        {
                            LoadSample(ref topLeft, source, index);
                            LoadSample(ref topRight, source, index + 1);
                            LoadSample(ref bottomLeft, source, nextIndex);
                            LoadSample(ref bottomRight, source, nextIndex + 1);
                            // The two horizontal lerps use the column weight and the vertical lerp
                            // uses the row weight.
                            VolumeRenderer.Lerp(ref top, weights[0], ref topLeft, ref topRight);
                            VolumeRenderer.Lerp(ref bottom, weights[0], ref bottomLeft, ref bottomRight);
                            VolumeRenderer.Lerp(ref blended, weights[1], ref top, ref bottom);

                            // LoadSample has already multiplied the colour by alpha, so colour is
                            // scaled only by the remaining transparency. For example, opacity 0.5
                            // and alpha 0.2 add 0.1 to opacity.
                            float alpha = blended.Alpha;
                            float remaining = 1f - Accumulators[cell].Opacity;
                            float contribution = remaining * alpha;
                            Accumulators[cell].Blue += remaining * blended.Blue;
                            Accumulators[cell].Green += remaining * blended.Green;
                            Accumulators[cell].Red += remaining * blended.Red;
                            Accumulators[cell].Opacity += contribution;
                        }
                        index++;
                        nextIndex++;
                        cell++;
                    }

                    // Together with the earlier step and the one after the edge voxel, a processed
                    // row moves both indices by exactly width, the same as a skipped row.
                    if (shifted)
                    {
                        index++;
                        nextIndex++;
                    }
                    // The rightmost cell reads the voxel width - 1 past the row start.
                    CompositeVoxel(source, cell, index, slice);
                    index++;
                    nextIndex++;
                }

                // Last row of the slice: single samples.
                gridRow = row + height - 1;
                if ((gridRow + rowOffset) % workerCount == 0)
                {
                    cell = gridRow * GridSize + column;
                    // The last source row maps to grid row row + height - 1.
                    index = slice * sliceSize + (height - 1) * width;
                    for (int i = 0; i < width; i++)
                    {
                        CompositeVoxel(source, cell, index, slice);
                        index++;
                        cell++;
                    }
                }
            }
        }

        /// <summary>
        /// Skips the voxel if its palette alpha is at or below AlphaCutoff, if the cell has reached
        /// EarlyStopOpacity, or if the slice lies outside the cell's Spans range.
        /// </summary>
        private void CompositeVoxel(byte[] source, int cell, int index, int slice)
        {
            int colorIndex = source[index];
            float alpha = Colors[colorIndex].Alpha;
            if (alpha > AlphaCutoff && Accumulators[cell].Opacity < EarlyStopOpacity && slice >= Spans[cell].Low && slice <= Spans[cell].High)
            {
                // With opacity 0.25 and alpha 0.4, remaining is 0.75, contribution is 0.3 and
                // opacity becomes 0.55.
                float remaining = 1f - Accumulators[cell].Opacity;
                float contribution = remaining * alpha;
                // Indices, read at the voxel's own position, selects a per-channel ColorLut scale
                // and a Biases term.
                ushort lutIndex = Indices[index];
                float bias = Biases[lutIndex];
                Accumulators[cell].Red += contribution * (Colors[colorIndex].Red * ColorLut[lutIndex].Red + bias);
                Accumulators[cell].Green += contribution * (Colors[colorIndex].Green * ColorLut[lutIndex].Green + bias);
                Accumulators[cell].Blue += contribution * (Colors[colorIndex].Blue * ColorLut[lutIndex].Blue + bias);
                Accumulators[cell].Opacity += contribution;
            }
        }

        /// <summary>
        /// Produces the palette alpha and the LUT-adjusted colour premultiplied by that alpha,
        /// which the blend in RenderScanline2 expects.
        /// </summary>
        private void LoadSample(ref ColorRgba target, byte[] source, int index)
        {
            int colorIndex = source[index];
            ushort lutIndex = Indices[index];
            ChannelScale scale = ColorLut[lutIndex];
            float bias = Biases[lutIndex];
            target.Alpha = Colors[colorIndex].Alpha;
            target.Red = (Colors[colorIndex].Red * scale.Red + bias) * target.Alpha;
            target.Green = (Colors[colorIndex].Green * scale.Green + bias) * target.Alpha;
            target.Blue = (Colors[colorIndex].Blue * scale.Blue + bias) * target.Alpha;
        }
    }
}
