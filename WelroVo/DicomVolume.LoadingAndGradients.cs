/*
 * Turns the raw samples in RawData into a ushort volume of packed surface normals and builds
 * derived copies of it. LoadVolume allocates Intensities and picks a gradient pass by Depth and
 * BitDepth. Each pass takes central differences at interior voxels, normalizes the result and
 * packs it with EncodeNormal. BuildResampledCopies reads Intensities, so it depends on that buffer
 * being filled first, and it makes two copies with the axes reordered. All passes index voxels as
 * slice * ColumnStride + row * RowStride + column, with Dimensions ordered columns, rows, slices.
 * LoadPixels runs three colour encoders that share scratch buffers, which exist only during that
 * call.
 */
using System;
using System.Linq;

namespace WelroVo
{
    public partial class DicomVolume
    {
        /// <summary>
        /// Writes the packed (0, 0, -1) normal into every voxel of the last slice and leaves every
        /// other slice unchanged.
        /// </summary>
        void FillNegativeZNormals()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            int columns = this.Dimensions[0];
            ushort code = this.EncodeNormal(new float[3] { 0f, 0f, -1f });
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    this.Intensities[(slices - 1) * this.ColumnStride + row * this.RowStride + column] = code;
                }
            }
        }

        /// <summary>
        /// Writes the packed (0, 1, 0) normal into row 0 of every slice; row 0 has no row offset,
        /// so the index is the slice start plus the column.
        /// </summary>
        void FillPositiveYNormals()
        {
            int slices = this.Dimensions[2];
            int columns = this.Dimensions[0];
            ushort code = this.EncodeNormal(new float[3] { 0f, 1f, 0f });
            for (int slice = 0; slice < slices; slice++)
            {
                for (int column = 0; column < columns; column++)
                {
                    this.Intensities[slice * this.ColumnStride + column] = code;
                }
            }
        }

        /// <summary>
        /// Writes the packed (0, -1, 0) normal into the last row of every slice.
        /// </summary>
        void FillNegativeYNormals()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            int columns = this.Dimensions[0];
            ushort code = this.EncodeNormal(new float[3] { 0f, -1f, 0f });
            for (int slice = 0; slice < slices; slice++)
            {
                for (int column = 0; column < columns; column++)
                {
                    this.Intensities[slice * this.ColumnStride + (rows - 1) * this.RowStride + column] = code;
                }
            }
        }

        /// <summary>
        /// Writes the packed (1, 0, 0) normal into column 0 of every row in every slice.
        /// </summary>
        void FillPositiveXNormals()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            ushort code = this.EncodeNormal(new float[3] { 1f, 0f, 0f });
            for (int slice = 0; slice < slices; slice++)
            {
                for (int row = 0; row < rows; row++)
                {
                    this.Intensities[slice * this.ColumnStride + row * this.RowStride] = code;
                }
            }
        }

        void FillNegativeXNormals()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            ushort code = this.EncodeNormal(new float[3] { -1f, 0f, 0f });
            for (int slice = 0; slice < slices; slice++)
            {
                for (int row = 0; row < rows; row++)
                {
                    // (row + 1) * RowStride - 1 is the element just before the next row begins,
                    // which is the last column of this row when RowStride equals the column count.
                    this.Intensities[slice * this.ColumnStride + (row + 1) * this.RowStride - 1] = code;
                }
            }
        }

        /// <summary>
        /// Builds Intensities from RawData and then finalizes the volume; throws for any BitDepth
        /// other than 8 or 16.
        /// </summary>
        internal void LoadVolume()
        {
            int bitDepth;
            // The HasFlag checks mean each flag is applied only if it is not already set.
            if (!this.Flags.HasFlag(ImageFlags.Delta))
            {
                this.ApplyVolumeFlags(ImageFlags.Delta);
            }
            if (!this.Flags.HasFlag(ImageFlags.Alpha))
            {
                this.ApplyVolumeFlags(ImageFlags.Alpha);
            }
            // The new array starts as all zeros. The gradient passes in this file write only
            // interior voxels, so border entries stay 0 unless later code writes them.
            this.Intensities = new ushort[this.BufferLength];
            // Depth chooses how 8-bit samples are read: as byte when it is not 1 and as sbyte when
            // it is 1.
            if (this.Depth != 1)
            {
                bitDepth = BitDepth;
                if (bitDepth == 8)
                {
                    this.ComputeByteGradients();
                }
                else if (bitDepth == 16)
                {
                    this.ComputeUShortGradients();
                }
                else
                {
                    throw new Exception("BitType not supported");
                }
            }
            else
            {
                bitDepth = BitDepth;
                if (bitDepth == 8)
                {
                    this.ComputeSByteGradients();
                }
                else if (bitDepth == 16)
                {
                    this.ComputeNormals();
                }
                else
                {
                    throw new Exception("BitType not supported");
                }
            }
            // HasData becomes true only after FinalizeVolume returns; an exception at any earlier
            // step leaves it unchanged.
            this.FinalizeVolume();
            this.HasData = true;
        }

        /// <summary>
        /// Applies the Alpha flag and then encodes RawData against the colour table's values at the
        /// given level.
        /// </summary>
        internal void Initialize(ColorTable colorTable, float level)
        {
            this.ApplyVolumeFlags(ImageFlags.Alpha);
            this.LoadPixels(colorTable.GetValues(), level);
        }

        void LoadPixels(ColorRgba[] samples, float level)
        {
            // Both scratch arrays are fields sized to BufferLength, so the three encoders below
            // can share them; they are cleared after the encoders finish.
            this.EncodeBuffer = new byte[this.BufferLength];
            this.ColorSamples = new ColorEntry[this.BufferLength];
            int bitDepth = BitDepth;
            if (bitDepth == 8)
            {
                // The three encoders run in a fixed order. If RawData is not a byte[], "as" passes
                // null to each of them.
                this.EncodeBytes2(this.RawData as byte[], samples, level);
                this.EncodeBytes(this.RawData as byte[], samples, level);
                this.EncodeByteVolume(this.RawData as byte[], samples, level);
            }
            else if (bitDepth == 16)
            {
                // If RawData is not a ushort[], "as" passes null to each of these encoders.
                this.EncodeRuns(this.RawData as ushort[], samples, level);
                this.EncodeUnsigned(this.RawData as ushort[], samples, level);
                this.EncodeUnsigned16(this.RawData as ushort[], samples, level);
            }
            else
            {
                throw new Exception("BitType not supported");
            }
            // Clearing the fields drops the scratch arrays once encoding is done, so they are not
            // kept with the volume.
            this.EncodeBuffer = null;
            this.ColorSamples = null;
        }

        /// <summary>
        /// Runs only once: a non-null LookupD means the copies already exist.
        /// </summary>
        internal void BuildResampledCopies()
        {
            if (this.LookupD != null)
            {
                return;
            }
            // LookupD refers to the same array as Intensities, not a copy, so later writes to one
            // show in the other.
            this.LookupD = this.Intensities;
            // With Dimensions (4, 3, 2), order {2, 0, 1} gives AxisCountsY = (2, 4, 3): slices
            // vary fastest, then columns, then rows.
            int[] firstOrder = new int[3] { 2, 0, 1 };
            this.LookupC = (ushort[])this.ResampleVolume(this.LookupD, this.AxisCountsY, firstOrder);
            int[] secondOrder = new int[3] { 1, 2, 0 };
            // Order {1, 2, 0} gives AxisCountsZ = (D1, D2, D0): rows vary fastest, then slices,
            // then columns.
            this.LookupB = (ushort[])this.ResampleVolume(this.LookupD, this.AxisCountsZ, secondOrder);
        }

        /// <summary>
        /// Fills the caller's counts array with the permuted dimensions, so AxisCountsY and
        /// AxisCountsZ are overwritten on every call. The result has the same BufferLength as the
        /// source because it only reorders voxels. The result has the element type of the source.
        /// </summary>
        Array ResampleVolume(Array source, int[] counts, int[] axes)
        {
            // Bytes per element, for example 2 for a ushort[]; Buffer.BlockCopy works in bytes, so
            // both offsets are scaled by it.
            int size = Buffer.ByteLength(source) / source.Length;
            Array result = Array.CreateInstance(source.GetType().GetElementType(), this.BufferLength);
            counts[0] = this.Dimensions[axes[0]];
            counts[1] = this.Dimensions[axes[1]];
            counts[2] = this.Dimensions[axes[2]];
            int[] position = new int[3];
            int target = 0;
            // The loops walk the output in order while position tracks the source coordinates. For
            // order {2, 0, 1}, the inner loop counts slices, the middle loop counts columns and
            // the outer loop counts rows. Each source term then lands on its own stride, so output
            // index t = slice + D2 * (column + D0 * row).
            for (int outer = 0; outer < counts[2]; outer++)
            {
                position[2] = outer;
                for (int middle = 0; middle < counts[1]; middle++)
                {
                    position[0] = middle;
                    for (int inner = 0; inner < counts[0]; inner++)
                    {
                        position[1] = inner;
                        Buffer.BlockCopy(source, (position[axes[2]] * this.ColumnStride + position[axes[0]] * this.RowStride + position[axes[1]]) * size, result, target * size, size);
                        target++;
                    }
                }
            }
            // Each copy holds BufferLength voxels of the source's element size.
            this.EncodedSize += this.BufferLength * size;
            return result;
        }

        /// <summary>
        /// Packs a normal into 15 bits: bits 0-6 hold the quantized negated x, bits 7-13 the
        /// quantized negated y, and bit 14 is set when z is positive. The size of z is not stored.
        /// </summary>
        ushort EncodeNormal(float[] normal)
        {
            float size = 128f;
            float half = 64f;
            ushort code = 0;
            // For x in [-1, 1], (-x + 1) * 64 lies in [0, 128]; the cap at 127 keeps it within 7
            // bits. So x = 1 gives 0, x = 0 gives 64 and x = -1 gives 127.
            ushort first = (ushort)Math.Min(Math.Floor((double)((-normal[0] + 1f) * half)), (double)(size - 1f));
            ushort second = (ushort)Math.Min(Math.Floor((double)((-normal[1] + 1f) * half)), (double)(size - 1f));
            // The sign test is on -z, so bit 14 is set when z > 0. For example (0, 0, 1) packs to
            // 16384 + 64 + 64 * 128 = 24640, and (0, 0, -1) to 8256.
            if (Math.Sign(-normal[2]) == -1)
            {
                code = 16384;
            }
            second <<= 7;
            code = (ushort)(code + first + second);
            return code;
        }

        /// <summary>
        /// Central-difference gradients for unsigned 8-bit data. First and last slices, rows and
        /// columns are skipped because they lack a neighbour on one side, so with Dimensions (4, 3,
        /// 3) only voxels (1,1,1) and (2,1,1) are written.
        /// </summary>
        void ComputeByteGradients()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            int columns = this.Dimensions[0];
            float[] gradient = new float[3];
            byte[] data = this.RawData as byte[];
            for (int slice = 1; slice < slices - 1; slice++)
            {
                for (int row = 1; row < rows - 1; row++)
                {
                    // The seven indices start at column 1 of the current row and move one voxel
                    // per inner step. left and right sit one column either side of center, up and
                    // down one RowStride away, and back and front one ColumnStride away.
                    int left = slice * this.ColumnStride + row * this.RowStride;
                    int right = slice * this.ColumnStride + row * this.RowStride + 2;
                    int up = slice * this.ColumnStride + (row - 1) * this.RowStride + 1;
                    int down = slice * this.ColumnStride + (row + 1) * this.RowStride + 1;
                    int back = (slice - 1) * this.ColumnStride + row * this.RowStride + 1;
                    int front = (slice + 1) * this.ColumnStride + row * this.RowStride + 1;
                    int center = slice * this.ColumnStride + row * this.RowStride + 1;
                    for (int column = 1; column < columns - 1; column++)
                    {
                        // Byte subtraction widens to int, so each difference lies in [-255, 255]
                        // without wrapping; the vector is normalized before EncodeNormal quantizes
                        // it.
                        gradient[0] = data[right] - data[left];
                        gradient[1] = data[down] - data[up];
                        gradient[2] = data[front] - data[back];
                        GeometryMath.SafeNormalize3(gradient);
                        this.Intensities[center] = this.EncodeNormal(gradient);
                        center++;
                        left++;
                        right++;
                        up++;
                        down++;
                        back++;
                        front++;
                    }
                }
            }
        }

        /// <summary>
        /// Same interior walk as the byte pass, but samples are read as sbyte, so each difference
        /// lies in [-255, 255] on signed values.
        /// </summary>
        void ComputeSByteGradients()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            int columns = this.Dimensions[0];
            float[] gradient = new float[3];
            sbyte[] data = this.RawData as sbyte[];
            for (int slice = 1; slice < slices - 1; slice++)
            {
                for (int row = 1; row < rows - 1; row++)
                {
                    int left = slice * this.ColumnStride + row * this.RowStride;
                    int right = slice * this.ColumnStride + row * this.RowStride + 2;
                    int up = slice * this.ColumnStride + (row - 1) * this.RowStride + 1;
                    int down = slice * this.ColumnStride + (row + 1) * this.RowStride + 1;
                    int back = (slice - 1) * this.ColumnStride + row * this.RowStride + 1;
                    int front = (slice + 1) * this.ColumnStride + row * this.RowStride + 1;
                    int center = slice * this.ColumnStride + row * this.RowStride + 1;
                    for (int column = 1; column < columns - 1; column++)
                    {
                        gradient[0] = data[right] - data[left];
                        gradient[1] = data[down] - data[up];
                        gradient[2] = data[front] - data[back];
                        GeometryMath.SafeNormalize3(gradient);
                        this.Intensities[center] = this.EncodeNormal(gradient);
                        center++;
                        left++;
                        right++;
                        up++;
                        down++;
                        back++;
                        front++;
                    }
                }
            }
        }

        /// <summary>
        /// Same interior walk for 16-bit unsigned samples; each difference is computed as int in
        /// [-65535, 65535] before normalizing.
        /// </summary>
        void ComputeUShortGradients()
        {
            int slices = this.Dimensions[2];
            int rows = this.Dimensions[1];
            int columns = this.Dimensions[0];
            float[] gradient = new float[3];
            ushort[] data = this.RawData as ushort[];
            for (int slice = 1; slice < slices - 1; slice++)
            {
                for (int row = 1; row < rows - 1; row++)
                {
                    int left = slice * this.ColumnStride + row * this.RowStride;
                    int right = slice * this.ColumnStride + row * this.RowStride + 2;
                    int up = slice * this.ColumnStride + (row - 1) * this.RowStride + 1;
                    int down = slice * this.ColumnStride + (row + 1) * this.RowStride + 1;
                    int back = (slice - 1) * this.ColumnStride + row * this.RowStride + 1;
                    int front = (slice + 1) * this.ColumnStride + row * this.RowStride + 1;
                    int center = slice * this.ColumnStride + row * this.RowStride + 1;
                    for (int column = 1; column < columns - 1; column++)
                    {
                        gradient[0] = data[right] - data[left];
                        gradient[1] = data[down] - data[up];
                        gradient[2] = data[front] - data[back];
                        GeometryMath.SafeNormalize3(gradient);
                        this.Intensities[center] = this.EncodeNormal(gradient);
                        center++;
                        left++;
                        right++;
                        up++;
                        down++;
                        back++;
                        front++;
                    }
                }
            }
        }
    }
}
