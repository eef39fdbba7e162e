using System;
using System.Drawing;
using WelroVo;

/// <summary>
/// The renderer of DicomImageSlab: each pixel is the average of the voxels sampled along its ray
/// (clipped to the volume like the MIP rays of VolumeRaycaster) inside a slab of the given
/// thickness centred on the view plane, or along the whole depth when the thickness is 0.
/// </summary>
internal class SlabRenderer : VolumeRaycaster
{
    private readonly float[] fullRange = new float[2];

    internal SlabRenderer(DicomVolume volume) : base(volume)
    {
        Array.Copy(this.Offset2, this.fullRange, 2);
    }

    public void RenderSlab(byte[] output, int[] size, byte[] lookup, Color[] colors, float scale, int stride, int pixelSize, bool expandToRgb, float thickness)
    {
        if (thickness > 0f)
        {
            this.Offset2[0] = -thickness / 2f;
            this.Offset2[1] = thickness / 2f;
        }
        else
        {
            Array.Copy(this.fullRange, this.Offset2, 2);
        }
        this.SetDepthRange(this.Offset2[0], this.Offset2[1]);
        base.AllocateBuffer(size);
        base.Scale = scale;
        base.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Alpha);
        this.UpdateMatrices();
        this.AverageRays();
        this.CopySliceWithPalette(output, lookup, colors, stride, pixelSize, expandToRgb);
    }

    private void AverageRays()
    {
        int[] size = new int[] { this.Dimensions[0], this.Dimensions[1] };
        float[] center = new float[] { size[0] / 2f, size[1] / 2f };
        float[] start = new float[3];
        float[] end = new float[3];
        float[] step = new float[] { this.InverseViewProjection[8], this.InverseViewProjection[9], this.InverseViewProjection[10] };
        GeometryMath.Normalize3(step);
        for (int k = 0; k < 3; k++)
        {
            step[k] *= base.Scale;
        }
        float squared = GeometryMath.Dot3(step, step);
        Array voxels = base.Volume.RawData;
        Type element = this.VoxelBuffer.GetType().GetElementType();
        int steps = 0;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                this.UnprojectPoint(column, row, -1f, start, center, center);
                this.UnprojectPoint(column, row, 1f, end, center, center);
                // Rays that miss the volume or the clips get the background value, as in the MIP:
                // ClipRay leaves steps at -1 for them, and at 0 for a slab thinner than a step.
                double mean = this.SliceIndex;
                steps = -1;
                this.ClipRay(start, end, ref steps, step);
                // The samples sit on the whole steps from the volume's origin that lie inside the
                // slab (+0.5 rounds to the nearest voxel), so it takes the slices whose centres
                // it holds, however thick it is.
                float from = GeometryMath.Dot3(start, step) / squared, lead = (float)Math.Ceiling(from) - from;
                if (steps >= 0)
                {
                    steps = (int)Math.Floor(GeometryMath.Dot3(end, step) / squared) - (int)Math.Ceiling(from) + 1;
                }
                if (steps > 0)
                {
                    double sum = 0;
                    float x = start[0] + step[0] * lead + 0.5f, y = start[1] + step[1] * lead + 0.5f, z = start[2] + step[2] * lead + 0.5f;
                    for (int i = 0; i < steps; i++)
                    {
                        sum += Convert.ToDouble(voxels.GetValue((int)z * base.Volume.ColumnStride + (int)y * base.Volume.RowStride + (int)x));
                        x += step[0];
                        y += step[1];
                        z += step[2];
                    }
                    mean = sum / steps;
                }
                this.VoxelBuffer.SetValue(Convert.ChangeType(mean, element), row * size[0] + column);
            }
        }
    }
}
