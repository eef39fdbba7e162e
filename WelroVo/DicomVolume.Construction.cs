using System;

namespace WelroVo
{
    public partial class DicomVolume
    {
        /// <summary>
        /// Reads the slices from the frames of one image or from a collection of images, sorts them
        /// along the slice normal and, when asked, resamples them to even spacing. A decimation
        /// factor above 1 keeps every n-th slice and every n-th pixel of each slice.
        /// </summary>
        private void Construct(int count, bool multiFrame, DicomImage image, DicomImageCollection images, int decimate, bool evenSpacing, float spacing)
        {
            Sampler sampler = new Sampler { Step = Math.Max(decimate, 1) };
            for (int i = 0; i < count; i++)
            {
                Slice slice = new Slice(multiFrame ? image : images[i], multiFrame, i);
                Slices.Add(slice);
            }
            Slices.Sort();
            if (sampler.Step > 1)
            {
                var sampled = new System.Collections.Generic.List<Slice>();
                for (int i = 0; i < Slices.Count; i++)
                {
                    if (sampler.IsSampled(Slices[i], i))
                    {
                        Slices[i].Downsample(sampler.Step);
                        sampled.Add(Slices[i]);
                    }
                }
                Slices = sampled;
            }

            if (evenSpacing && Slices.Count > 1)
            {
                // A spacing of 0 means the smallest non-zero gap between neighbouring slices.
                if (spacing == 0)
                {
                    spacing = float.MaxValue;
                    for (int i = 1; i < Slices.Count; i++)
                    {
                        float gap = Math.Abs(Slices[i].Score - Slices[i - 1].Score);
                        if (gap != 0)
                            spacing = Math.Min(spacing, gap);
                    }
                }
                var evenSlices = new System.Collections.Generic.List<Slice>();
                float last = Slices[Slices.Count - 1].Score;
                // Each evenly spaced position takes the nearest slice, moved to that position.
                for (float position = Slices[0].Score; position <= last + spacing / 2; position += spacing)
                {
                    Slice nearest = Slices[0];
                    foreach (Slice slice in Slices)
                        if (Math.Abs(slice.Score - position) < Math.Abs(nearest.Score - position))
                            nearest = slice;
                    evenSlices.Add(nearest.Interpolate(Slices[0], position));
                }
                Slices = evenSlices;
            }
            VerifyDataConsistency();
        }

        /// <summary>
        /// All slices must share orientation, pixel spacing, bits stored and size, and lie on the
        /// line from the first slice to the last.
        /// </summary>
        private void VerifyDataConsistency()
        {
            int count = Slices.Count;
            for (int i = 1; i < count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (DicomHelpers.FloatsDiffer(Slices[i].RowDirection[k], Slices[0].RowDirection[k])
                        || DicomHelpers.FloatsDiffer(Slices[i].ColumnDirection[k], Slices[0].ColumnDirection[k]))
                        throw new DicomException(532);
                    if (Math.Abs((Slices[0].ImagePosition[k] * (count - i - 1) + Slices[count - 1].ImagePosition[k] * i) / (count - 1) - Slices[i].ImagePosition[k]) > 1)
                        throw new DicomException(533);
                }
                if (DicomHelpers.FloatsDiffer(Slices[i].RowSpacing, Slices[0].RowSpacing) || DicomHelpers.FloatsDiffer(Slices[i].ColumnSpacing, Slices[0].ColumnSpacing))
                    throw new DicomException(534);
                if (Slices[i].Index != Slices[0].Index)
                    throw new DicomException(535);
                if (Slices[i].Width != Slices[0].Width || Slices[i].Height != Slices[0].Height)
                    throw new DicomException(536);
            }
        }

        /// <summary>
        /// Sets the sizes, strides, spacing and extent of the volume and the matrices between voxel
        /// indices and patient coordinates (column-major, voxel to patient in OrientationMatrix).
        /// </summary>
        private void CreateDataTransformationMatrices()
        {
            Slice first = Slices[0];
            Slice lastSlice = Slices[Slices.Count - 1];
            Dimensions[0] = first.Width;
            Dimensions[1] = first.Height;
            Dimensions[2] = Slices.Count;
            RowStride = Dimensions[0];
            ColumnStride = Dimensions[0] * Dimensions[1];
            BufferLength = ColumnStride * Dimensions[2];
            StoredBits = first.Index;
            Depth = first.PixelRepresentation;

            float[] normal = new float[3];
            GeometryMath.Cross3(first.RowDirection, first.ColumnDirection, normal);
            GeometryMath.SafeNormalize3(normal);
            float[] step = new float[3];
            // A single slice has no neighbour, so one step along the normal of the row spacing is
            // assumed.
            for (int k = 0; k < 3; k++)
                step[k] = Slices.Count > 1 ? (lastSlice.ImagePosition[k] - first.ImagePosition[k]) / (Slices.Count - 1) : normal[k] * first.RowSpacing;

            Spacing[0] = first.ColumnSpacing;
            Spacing[1] = first.RowSpacing;
            Spacing[2] = Math.Abs(GeometryMath.Dot3(step, normal));
            EvenSpacing = true;
            for (int i = 1; i < Slices.Count; i++)
            {
                if (Math.Abs(Math.Abs(Slices[i].Score - Slices[i - 1].Score) - Spacing[2]) > 0.01f * Spacing[2])
                    EvenSpacing = false;
            }
            for (int k = 0; k < 3; k++)
            {
                Offset[k] = Dimensions[k] * Spacing[k];
                Origin[k] = first.ImagePosition[k];
                OrientationMatrix[k] = first.RowDirection[k] * Spacing[0];
                OrientationMatrix[4 + k] = first.ColumnDirection[k] * Spacing[1];
                OrientationMatrix[8 + k] = step[k];
                OrientationMatrix[12 + k] = first.ImagePosition[k];
            }
            OrientationMatrix[3] = OrientationMatrix[7] = OrientationMatrix[11] = 0f;
            OrientationMatrix[15] = 1f;
            GeometryMath.Invert4(OrientationMatrix, InverseMatrix);
        }

        /// <summary>
        /// Copies the slice pixels into one voxel array, slice after slice. Signed data gets a
        /// signed array of the same bits.
        /// </summary>
        private void LoadSlicePixels()
        {
            int bytes = BitDepth / 8;
            bool signed = Depth == 1;
            if (bytes == 1)
                RawData = signed ? (Array)new sbyte[BufferLength] : new byte[BufferLength];
            else if (bytes == 2)
                RawData = signed ? (Array)new short[BufferLength] : new ushort[BufferLength];
            else
                throw new Exception("BitType not supported");
            for (int slice = 0; slice < Slices.Count; slice++)
            {
                Array pixels = bytes == 1 ? Slices[slice].BytePixels : Slices[slice].UShortPixels;
                Buffer.BlockCopy(pixels, 0, RawData, slice * ColumnStride * bytes, ColumnStride * bytes);
            }
        }

        /// <summary>
        /// The gradient passes skip the outer faces of the volume; each face gets the normal that
        /// points into the volume.
        /// </summary>
        private void FinalizeVolume()
        {
            ushort code = EncodeNormal(new float[3] { 0f, 0f, 1f });
            for (int index = 0; index < ColumnStride; index++)
                Intensities[index] = code;
            FillNegativeZNormals();
            FillPositiveYNormals();
            FillNegativeYNormals();
            FillPositiveXNormals();
            FillNegativeXNormals();
        }
    }
}
