/*
 * Casts rays front to back through a 16-bit voxel volume and writes one blended pixel per ray into
 * OutputBuffer. Each marcher takes sampleCount steps from start by step and maps voxel values
 * through Palette to a color and opacity. It then tints each color by the per-label Slabs scale
 * and ScratchBuffer offset, and composites until opacity passes OpacityLimit. MarchInterpolated
 * blends the eight surrounding voxels with TrilinearBlend, while MarchSampled reads the single
 * nearest voxel. Both cache the current cell, so palette lookups happen only when a ray enters a
 * new cell.
 */
using System;

internal partial class VolumeRenderer : VolumeSliceLoader
{
    /// <summary>
    /// Corner reads reach +1 along each axis, so positions must stay at least one voxel inside the
    /// far edges of the volume.
    /// </summary>
    private void MarchInterpolated(float[] start, float[] step, int sampleCount, int outputIndex)
    {
        ushort[] voxels = base.Volume.RawData as ushort[];
        ushort[] labels = base.Volume.Intensities;
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        float limit = this.OpacityLimit;
        float posX = start[0];
        float posY = start[1];
        float posZ = start[2];
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        // A cell of -2 is never produced by a nonnegative position, so the first sample always
        // loads its corners.
        int cachedX = -2;
        int cachedY = -2;
        int cachedZ = -2;
        float accumulated = 0f;
        float red = 0f;
        float green = 0f;
        float blue = 0f;
        // Corner slots use the layout TrilinearBlend expects: adding 1 moves along x, adding 2
        // moves along y, and adding 4 moves along z.
        int[] cornerIndex = new int[8];
        ColorRgba[] cornerColor = new ColorRgba[8];
        float[] cornerAlpha = new float[8];
        float[] cornerRed = new float[8];
        float[] cornerGreen = new float[8];
        float[] cornerBlue = new float[8];

        for (int sample = 0; sample < sampleCount; sample++)
        {
            // For nonnegative positions, truncation gives the lower corner of the cell, and the
            // leftover fractions become the blend weights.
            int x = (int)posX;
            int y = (int)posY;
            int z = (int)posZ;

            if (cachedX != x || cachedY != y || cachedZ != z)
            {
                int baseIndex = z * sliceStride + y * rowStride + x;
                cornerIndex[0] = baseIndex;
                cornerIndex[1] = baseIndex + 1;
                cornerIndex[2] = baseIndex + rowStride;
                cornerIndex[3] = baseIndex + rowStride + 1;
                cornerIndex[4] = baseIndex + sliceStride;
                cornerIndex[5] = baseIndex + sliceStride + 1;
                cornerIndex[6] = baseIndex + sliceStride + rowStride;
                cornerIndex[7] = baseIndex + sliceStride + rowStride + 1;
                for (int k = 0; k < 8; k++)
                {
                    cornerColor[k] = this.Palette[voxels[cornerIndex[k]]];
                    cornerAlpha[k] = cornerColor[k].Alpha;
                }
                cachedX = x;
                cachedY = y;
                cachedZ = z;
            }

            // For example, a posX of 3.25 gives an x of 3 and an fx of 0.25, so the corners at x+1
            // carry a quarter of the weight along x.
            float fx = posX - x;
            float fy = posY - y;
            float fz = posZ - z;
            float alpha = TrilinearBlend(cornerAlpha, fx, fy, fz);

            // A blended opacity of zero adds nothing, so the color work is skipped, but the ray
            // still advances.
            if (alpha > 0f)
            {
                for (int k = 0; k < 8; k++)
                {
                    int label = labels[cornerIndex[k]];
                    ChannelScale scale = this.Slabs[label];
                    float offset = this.ScratchBuffer[label];
                    // Each corner color is multiplied by its own alpha before blending, so fully
                    // transparent corners add no color to the sample.
                    cornerRed[k] = (cornerColor[k].Red * scale.Red + offset) * cornerAlpha[k];
                    cornerGreen[k] = (cornerColor[k].Green * scale.Green + offset) * cornerAlpha[k];
                    cornerBlue[k] = (cornerColor[k].Blue * scale.Blue + offset) * cornerAlpha[k];
                }
                float sampleRed = TrilinearBlend(cornerRed, fx, fy, fz);
                float sampleGreen = TrilinearBlend(cornerGreen, fx, fy, fz);
                float sampleBlue = TrilinearBlend(cornerBlue, fx, fy, fz);
                // Each sample is weighted by the transparency still left. For example, with
                // accumulated at 0.6 and alpha at 0.5, the sample adds 0.4 × 0.5 = 0.2, and
                // accumulated becomes 0.8.
                float remaining = 1f - accumulated;
                blue += remaining * sampleBlue;
                green += remaining * sampleGreen;
                red += remaining * sampleRed;
                accumulated += remaining * alpha;
                // The ray stops once opacity passes the limit, because later samples could add at
                // most 1 - accumulated.
                if (accumulated > limit)
                {
                    break;
                }
            }

            posX += stepX;
            posY += stepY;
            posZ += stepZ;
        }

        // Channels are capped at 1, scaled to 0–255 and written in blue, green, red order. For
        // example, 0.5 becomes floor(127.5) = 127.
        this.OutputBuffer[outputIndex] = (byte)Math.Floor((double)(Math.Min(blue, 1f) * 255f));
        this.OutputBuffer[outputIndex + 1] = (byte)Math.Floor((double)(Math.Min(green, 1f) * 255f));
        this.OutputBuffer[outputIndex + 2] = (byte)Math.Floor((double)(Math.Min(red, 1f) * 255f));
    }

    /// <summary>
    /// This nearest-voxel variant reads one voxel per sample and no neighbors.
    /// </summary>
    private void MarchSampled(float[] start, float[] step, int sampleCount, int outputIndex)
    {
        ushort[] voxels = base.Volume.RawData as ushort[];
        ushort[] labels = base.Volume.Intensities;
        int rowStride = base.Volume.RowStride;
        int sliceStride = base.Volume.ColumnStride;
        float limit = this.OpacityLimit;
        // Adding 0.5 makes truncation pick the nearest voxel center: a position of 2.6 becomes
        // 3.1, which selects voxel 3.
        float posX = start[0] + 0.5f;
        float posY = start[1] + 0.5f;
        float posZ = start[2] + 0.5f;
        float stepX = step[0];
        float stepY = step[1];
        float stepZ = step[2];
        int cachedX = -2;
        int cachedY = -2;
        int cachedZ = -2;
        float accumulated = 0f;
        float red = 0f;
        float green = 0f;
        float blue = 0f;
        float alpha = 0f;
        int voxelIndex = 0;
        ColorRgba voxel = default(ColorRgba);

        for (int sample = 0; sample < sampleCount; sample++)
        {
            int x = (int)posX;
            int y = (int)posY;
            int z = (int)posZ;

            if (cachedX != x || cachedY != y || cachedZ != z)
            {
                voxelIndex = z * sliceStride + y * rowStride + x;
                voxel = this.Palette[voxels[voxelIndex]];
                alpha = voxel.Alpha;
                cachedX = x;
                cachedY = y;
                cachedZ = z;
            }

            // The compositing matches the interpolated path, but uses the single voxel's alpha,
            // which is cached along with the color.
            if (alpha > 0f)
            {
                int label = labels[voxelIndex];
                ChannelScale scale = this.Slabs[label];
                float offset = this.ScratchBuffer[label];
                float sampleRed = (voxel.Red * scale.Red + offset) * alpha;
                float sampleGreen = (voxel.Green * scale.Green + offset) * alpha;
                float sampleBlue = (voxel.Blue * scale.Blue + offset) * alpha;
                float remaining = 1f - accumulated;
                blue += remaining * sampleBlue;
                green += remaining * sampleGreen;
                red += remaining * sampleRed;
                accumulated += remaining * alpha;
                if (accumulated > limit)
                {
                    break;
                }
            }

            posX += stepX;
            posY += stepY;
            posZ += stepZ;
        }

        this.OutputBuffer[outputIndex] = (byte)Math.Floor((double)(Math.Min(blue, 1f) * 255f));
        this.OutputBuffer[outputIndex + 1] = (byte)Math.Floor((double)(Math.Min(green, 1f) * 255f));
        this.OutputBuffer[outputIndex + 2] = (byte)Math.Floor((double)(Math.Min(red, 1f) * 255f));
    }

    /// <summary>
    /// Forwards its arguments unchanged to MarchInterpolated.
    /// </summary>
    private void MarchInterpolatedChecked(float[] start, float[] step, int sampleCount, int outputIndex)
    {
        MarchInterpolated(start, step, sampleCount, outputIndex);
    }

    /// <summary>
    /// Forwards its arguments unchanged to MarchSampled.
    /// </summary>
    private void MarchSampledChecked(float[] start, float[] step, int sampleCount, int outputIndex)
    {
        MarchSampled(start, step, sampleCount, outputIndex);
    }

    /// <summary>
    /// Blends along x on four edges, then along y, then along z. With all fractions at 0 it returns
    /// corners[0], and with all at 1 it returns corners[7].
    /// </summary>
    private static float TrilinearBlend(float[] corners, float fx, float fy, float fz)
    {
        float y0z0 = corners[0] + fx * (corners[1] - corners[0]);
        float y0z1 = corners[4] + fx * (corners[5] - corners[4]);
        float y1z0 = corners[2] + fx * (corners[3] - corners[2]);
        float y1z1 = corners[6] + fx * (corners[7] - corners[6]);
        float z0 = y0z0 + fy * (y1z0 - y0z0);
        float z1 = y0z1 + fy * (y1z1 - y0z1);
        return z0 + fz * (z1 - z0);
    }
}
