/*
 * Renders a 2-D slice of a voxel volume by walking a plane through volume space and sampling it
 * one output pixel at a time. RenderSlice and RenderColorSlice allocate the base's VoxelBuffer and
 * use the volume's flags to pick one of two paths. ResampleVolume reads per-slice pixel arrays
 * from Volume.Slices, while ResampleVolumeWithFill reads the flat Volume.RawData array. Each path
 * calls UpdateMatrices, then dispatches on Interpolation and PixelFormat to a nearest-neighbour or
 * trilinear sampler for the element type. Every sampler builds column and row steps from
 * InverseViewProjection, advances a position across a row-major output, and writes SliceIndex,
 * cast to the element type, wherever the position lies outside the Offset–Extent box.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// Keeps no fields of its own. Every method reads base state (Volume, VoxelBuffer,
/// InverseViewProjection, Offset, Extent, PixelFormat, Interpolation, SliceIndex), and all per-call
/// working data lives in locals, so nothing carries over from one call to the next.
/// </summary>
internal class VolumeResampler : VolumeSlicer
{
    public VolumeResampler(DicomVolume volume)
        : base(volume)
    {
        // Passes 0 to the base's SetSliceIndex before any render call. The samplers read
        // SliceIndex back and write it to every output pixel that falls outside the volume.
        this.SetSliceIndex(0);
    }

    /// <summary>
    /// Resamples into VoxelBuffer and then converts that buffer to output through
    /// CopySliceWithPalette. palette, value1, value2 and option are passed through unchanged and
    /// are not read here.
    /// </summary>
    public void RenderColorSlice(byte[] output, int[] size, byte[] source, Color[] palette, int value1, int value2, bool option)
    {
        // Must come before resampling, because both resample paths write into VoxelBuffer. The
        // buffer needs at least size[0]*size[1] elements of the type that matches PixelFormat.
        this.AllocateBuffer(size);
        // This method tests the Alpha flag, while RenderSlice tests Delta. A volume with neither
        // flag therefore takes the per-slice path here and the flat RawData path in RenderSlice.
        if (this.Volume.HasOption(DicomVolume.ImageFlags.Alpha))
        {
            this.ResampleVolumeWithFill(this.VoxelBuffer, size);
        }
        else
        {
            // Sets Delta before the call. ResampleVolume sets the same flag again as its first
            // step.
            this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Delta);
            this.ResampleVolume(this.VoxelBuffer, size);
        }
        // Runs only after VoxelBuffer holds the full resampled slice. If the resample dispatch
        // threw for an unsupported PixelFormat, this line is never reached.
        this.CopySliceWithPalette(output, source, palette, value1, value2, option);
    }

    /// <summary>
    /// Resamples into VoxelBuffer and copies it to output through the base's CopyPixels, with no
    /// palette step.
    /// </summary>
    public void RenderSlice(byte[] output, int[] size, byte[] source)
    {
        this.AllocateBuffer(size);
        // The Delta flag selects the per-slice sampler; otherwise the flat RawData sampler is
        // used.
        if (this.Volume.HasOption(DicomVolume.ImageFlags.Delta))
        {
            this.ResampleVolume(this.VoxelBuffer, size);
        }
        else
        {
            this.ResampleVolumeWithFill(this.VoxelBuffer, size);
        }
        // Called through base explicitly. It reads the VoxelBuffer that the branch above just
        // filled.
        base.CopyPixels(output, source);
    }

    /// <summary>
    /// Fills volume, which is an output buffer despite its name, with one resampled slice read from
    /// the per-slice arrays in Volume.Slices. The array's runtime element type must match
    /// PixelFormat: because of the as casts, a mismatch hands the sampler null.
    /// </summary>
    public void ResampleVolume(Array volume, int[] size)
    {
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Delta);
        // Runs before dispatch, so the samplers read InverseViewProjection, Offset and Extent
        // after this update rather than values left from an earlier call.
        this.UpdateMatrices();
        // Any Interpolation other than Trilinear falls through to nearest-neighbour sampling.
        if (this.Interpolation != InterpolationType3D.Trilinear)
        {
            // PixelFormat codes map to element types as follows: 0 sbyte, 1 short, 4 byte, 5
            // ushort. Codes 2, 3, 6 and 7 (int, long, uint, ulong) have no per-slice sampler.
            switch (this.PixelFormat)
            {
                case 0: this.SampleNearest(volume as sbyte[], size); return;
                case 1: this.SampleNearest(volume as short[], size); return;
                // Throws before any pixel is written, so the buffer keeps its previous contents.
                case 2: throw new Exception("BitType not supported");
                case 3: throw new Exception("BitType not supported");
                case 4: this.SampleNearest(volume as byte[], size); return;
                case 5: this.SampleNearest(volume as ushort[], size); return;
                case 6: throw new Exception("BitType not supported");
                case 7: throw new Exception("BitType not supported");
                // A PixelFormat outside 0–7 returns silently and leaves the buffer as it was.
                default: return;
            }
        }
        // The trilinear path supports the same four element types as the nearest path and rejects
        // the same four.
        switch (this.PixelFormat)
        {
            case 0: this.InterpolateSlices(volume as sbyte[], size); return;
            case 1: this.InterpolateSlices(volume as short[], size); return;
            case 2: throw new Exception("BitType not supported");
            case 3: throw new Exception("BitType not supported");
            case 4: this.InterpolateSlices(volume as byte[], size); return;
            case 5: this.InterpolateSlices(volume as ushort[], size); return;
            case 6: throw new Exception("BitType not supported");
            case 7: throw new Exception("BitType not supported");
            default: return;
        }
    }

    /// <summary>
    /// Same dispatch shape as ResampleVolume, but every sampler here reads the single flat array
    /// Volume.RawData instead of the per-slice arrays. Nearest sampling covers all eight
    /// PixelFormat codes.
    /// </summary>
    public void ResampleVolumeWithFill(Array volume, int[] size)
    {
        // Sets Alpha where ResampleVolume sets Delta. Otherwise the flag step, UpdateMatrices and
        // dispatch run in the same order.
        this.Volume.ApplyVolumeFlags(DicomVolume.ImageFlags.Alpha);
        this.UpdateMatrices();
        if (this.Interpolation != InterpolationType3D.Trilinear)
        {
            switch (this.PixelFormat)
            {
                // The output buffer and RawData are both cast to the PixelFormat's type, and
                // SliceIndex is cast to that type to serve as the fill value.
                case 0: this.ResampleSlice<sbyte>(volume as sbyte[], size, this.Volume.RawData as sbyte[], (sbyte)this.SliceIndex); return;
                // Uses direct casts where the other cases use as. A type mismatch here throws
                // InvalidCastException rather than passing null.
                case 1: this.ResampleSlice<short>((short[])volume, size, (short[])this.Volume.RawData, (short)this.SliceIndex); return;
                // int and long work on this path because ResampleSlice only copies elements and
                // does no arithmetic on them.
                case 2: this.ResampleSlice<int>(volume as int[], size, this.Volume.RawData as int[], this.SliceIndex); return;
                case 3: this.ResampleSlice<long>(volume as long[], size, this.Volume.RawData as long[], this.SliceIndex); return;
                case 4: this.ResampleSlice<byte>(volume as byte[], size, this.Volume.RawData as byte[], (byte)this.SliceIndex); return;
                case 5: this.ResampleSlice<ushort>(volume as ushort[], size, this.Volume.RawData as ushort[], (ushort)this.SliceIndex); return;
                case 6: this.ResampleSlice<uint>(volume as uint[], size, this.Volume.RawData as uint[], (uint)this.SliceIndex); return;
                case 7: this.ResampleSlice<ulong>(volume as ulong[], size, this.Volume.RawData as ulong[], (ulong)this.SliceIndex); return;
                default: return;
            }
        }
        // Trilinear sampling on RawData needs arithmetic per element type, so only the four types
        // that have an InterpolateRawData overload are accepted.
        switch (this.PixelFormat)
        {
            case 0: this.InterpolateRawData(volume as sbyte[], size); return;
            case 1: this.InterpolateRawData(volume as short[], size); return;
            // The int, long, uint and ulong formats throw in trilinear mode even though the
            // nearest branch above handles them.
            case 2: throw new Exception("BitType not supported");
            case 3: throw new Exception("BitType not supported");
            case 4: this.InterpolateRawData(volume as byte[], size); return;
            case 5: this.InterpolateRawData(volume as ushort[], size); return;
            case 6: throw new Exception("BitType not supported");
            case 7: throw new Exception("BitType not supported");
            default: return;
        }
    }

    /// <summary>
    /// Nearest-neighbour sampler for any element type, reading the flat array source at
    /// z*ColumnStride + y*RowStride + x. Writes size[0]*size[1] values to output in row-major
    /// order, using fill for any position outside the bounds.
    /// </summary>
    public void ResampleSlice<T>(T[] output, int[] size, T[] source, T fill)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        float[] rowStart = new float[3];
        // halfSize and scale hold the same values: half the output width and height.
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        // Dividing the second matrix row by half the height means that stepping down all size[1]
        // rows moves the position by twice that row. For example, with size[1]=512 and
        // InverseViewProjection[5]=128, rowStep[1] is 0.5, and 512 rows advance y by 256.
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        // Same scaling along a row. Each column adds the first matrix row divided by size[0]/2, so
        // the full width spans twice that row.
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        // UnprojectPoint fills position with the start point for output pixel (0,0). Every other
        // pixel is reached from it by adding steps.
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        int outputIndex = 0;
        // rowStart keeps the start of the current row, so each row begins from an exact row offset
        // instead of from wherever the previous row ended.
        Array.Copy(position, rowStart, 3);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                // Strict comparisons on all three axes: a position exactly on Offset or Extent
                // counts as outside and gets fill.
                if (position[0] > this.Offset[0] && position[0] < this.Extent[0]
                    && position[1] > this.Offset[1] && position[1] < this.Extent[1]
                    && position[2] > this.Offset[2] && position[2] < this.Extent[2])
                {
                    // Rounds to the nearest voxel by adding 0.5 and truncating, so 2.4 maps to 2
                    // and 2.6 maps to 3.
                    voxel[0] = (int)(position[0] + 0.5);
                    voxel[1] = (int)(position[1] + 0.5);
                    voxel[2] = (int)(position[2] + 0.5);
                    // In the flat layout, ColumnStride is the distance between consecutive z
                    // planes and RowStride the distance between consecutive rows within a plane.
                    int index = voxel[2] * this.Volume.ColumnStride + voxel[1] * this.Volume.RowStride + voxel[0];
                    output[outputIndex] = source[index];
                }
                else
                {
                    // Out-of-bounds pixels still consume an output slot, so outputIndex stays
                    // equal to row*size[0] + column.
                    output[outputIndex] = fill;
                }
                // Moves along the row by adding the step, so pixel (c, r) sits at start +
                // r*rowStep + c*columnStep, apart from float rounding.
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            // Moves to the next row start and resets position from it. Rounding error from one
            // row's column steps therefore never carries into the next row.
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// Nearest-neighbour sampler for byte data. It reads the 2-D pixel array of the slice chosen by
    /// the rounded z, instead of a flat array, and uses the same stepping and bounds test as
    /// ResampleSlice.
    /// </summary>
    public void SampleNearest(byte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        int outputIndex = 0;
        // The fill is SliceIndex cast to byte. In the default unchecked context a value above 255
        // wraps; for example, 300 becomes 44.
        byte fill = (byte)this.SliceIndex;
        Array.Copy(position, rowStart, 3);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                // Same strict Offset/Extent box as ResampleSlice.
                if (position[0] > this.Offset[0] && position[0] < this.Extent[0]
                    && position[1] > this.Offset[1] && position[1] < this.Extent[1]
                    && position[2] > this.Offset[2] && position[2] < this.Extent[2])
                {
                    voxel[0] = (int)(position[0] + 0.5);
                    voxel[1] = (int)(position[1] + 0.5);
                    voxel[2] = (int)(position[2] + 0.5);
                    // The rounded z selects the whole slice, so z never enters the index below.
                    byte[] slice = this.Volume.Slices[voxel[2]].BytePixels;
                    // Index within one slice: row times RowStride plus column. ColumnStride is not
                    // used on this path.
                    int index = voxel[1] * this.Volume.RowStride + voxel[0];
                    output[outputIndex] = slice[index];
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// sbyte version of the byte sampler above, reading the same BytePixels arrays.
    /// </summary>
    public void SampleNearest(sbyte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        int outputIndex = 0;
        // The fill wraps into the sbyte range -128 to 127; for example, SliceIndex 200 becomes
        // -56.
        sbyte fill = (sbyte)this.SliceIndex;
        Array.Copy(position, rowStart, 3);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] > this.Offset[0] && position[0] < this.Extent[0]
                    && position[1] > this.Offset[1] && position[1] < this.Extent[1]
                    && position[2] > this.Offset[2] && position[2] < this.Extent[2])
                {
                    voxel[0] = (int)(position[0] + 0.5);
                    voxel[1] = (int)(position[1] + 0.5);
                    voxel[2] = (int)(position[2] + 0.5);
                    // Reinterprets the slice's byte array as sbyte through object, so stored bytes
                    // 128–255 read as -128 to -1.
                    sbyte[] slice = (sbyte[])(object)this.Volume.Slices[voxel[2]].BytePixels;
                    int index = voxel[1] * this.Volume.RowStride + voxel[0];
                    output[outputIndex] = slice[index];
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// short version of the nearest sampler. It reads each slice's UShortPixels through the
    /// reinterpreting cast commented below.
    /// </summary>
    public void SampleNearest(short[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        int outputIndex = 0;
        // The fill wraps into the short range; for example, 40000 becomes -25536.
        short fill = (short)this.SliceIndex;
        Array.Copy(position, rowStart, 3);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] > this.Offset[0] && position[0] < this.Extent[0]
                    && position[1] > this.Offset[1] && position[1] < this.Extent[1]
                    && position[2] > this.Offset[2] && position[2] < this.Extent[2])
                {
                    voxel[0] = (int)(position[0] + 0.5);
                    voxel[1] = (int)(position[1] + 0.5);
                    voxel[2] = (int)(position[2] + 0.5);
                    // Signed 16-bit data is read from the same UShortPixels member as unsigned, reinterpreted
                    // through the object cast.
                    short[] slice = (short[])(object)this.Volume.Slices[voxel[2]].UShortPixels;
                    int index = voxel[1] * this.Volume.RowStride + voxel[0];
                    output[outputIndex] = slice[index];
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// ushort version of the nearest sampler, reading UShortPixels directly with no
    /// reinterpretation.
    /// </summary>
    public void SampleNearest(ushort[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        int outputIndex = 0;
        // The fill is SliceIndex cast to ushort; values above 65535 wrap.
        ushort fill = (ushort)this.SliceIndex;
        Array.Copy(position, rowStart, 3);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] > this.Offset[0] && position[0] < this.Extent[0]
                    && position[1] > this.Offset[1] && position[1] < this.Extent[1]
                    && position[2] > this.Offset[2] && position[2] < this.Extent[2])
                {
                    voxel[0] = (int)(position[0] + 0.5);
                    voxel[1] = (int)(position[1] + 0.5);
                    voxel[2] = (int)(position[2] + 0.5);
                    // Indexed by the rounded z. Like the other per-slice samplers, it needs
                    // Volume.Slices to hold a slice at every z that passes the bounds test.
                    ushort[] slice = this.Volume.Slices[voxel[2]].UShortPixels;
                    int index = voxel[1] * this.Volume.RowStride + voxel[0];
                    output[outputIndex] = slice[index];
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// Trilinear sampler for byte data held in per-slice arrays. For each in-bounds pixel it blends
    /// the eight voxels around the position, taken from slice z and slice z+1, and writes the
    /// result truncated to byte.
    /// </summary>
    private void InterpolateSlices(byte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        // Starts at a cell index that no real voxel will match, so the first in-bounds pixel
        // always loads its corners. After that, the cache is kept across rows, because the corner
        // values depend only on the cell.
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        // Corner names give the offsets in x, y and z: c000 is the base voxel, c100 is one to the
        // right, c010 is one row down, and c001 is in the next slice.
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        byte fill = (byte)this.SliceIndex;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                // Tighter than the nearest test, so that all eight corners exist. position <
                // Extent-1 keeps voxel+1 below Extent; with Extent 100, positions up to 98.99 are
                // allowed, giving voxel 98 and neighbour 99. The lower bound also shifts inward by
                // 0.5.
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    // Truncation acts as floor here, because the bounds test keeps positions at
                    // least Offset+0.5.
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    // Reloads the eight corners only when the position enters a different cell.
                    // Neighbouring pixels often share a cell when the volume is magnified.
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        // Two adjacent slices supply the z and z+1 faces of the cell.
                        byte[] lower = this.Volume.Slices[voxel[2]].BytePixels;
                        byte[] upper = this.Volume.Slices[voxel[2] + 1].BytePixels;
                        // The same in-slice index serves both slices, since every slice uses
                        // RowStride.
                        int index = voxel[1] * this.Volume.RowStride + voxel[0];
                        // Adding 1 moves one voxel in x, and adding RowStride moves one row in y.
                        c000 = lower[index];
                        c100 = lower[index + 1];
                        c010 = lower[index + this.Volume.RowStride];
                        c110 = lower[index + this.Volume.RowStride + 1];
                        c001 = upper[index];
                        c101 = upper[index + 1];
                        c011 = upper[index + this.Volume.RowStride];
                        c111 = upper[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    // Each fraction lies between 0 and 1 because voxel is the floor of position.
                    // For example, x=12.25 gives voxel 12 and fraction 0.25.
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    // First interpolates along x on the four cell edges. With c000=10, c100=30 and
                    // fraction 0.25, y0z0 is 15.
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    // Then along y within each face, and then along z between the two faces. If
                    // every lower corner is 100, every upper corner is 200 and the z fraction is
                    // 0.5, the result is 150.
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Casting float to byte truncates toward zero, so 149.9 is written as 149.
                    output[outputIndex] = (byte)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// sbyte version of the per-slice trilinear sampler, with the same bounds, cache and blend as
    /// the byte overload.
    /// </summary>
    private void InterpolateSlices(sbyte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        sbyte fill = (sbyte)this.SliceIndex;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        // Both slices are reinterpreted from byte arrays, so corner values fall
                        // between -128 and 127 before blending.
                        sbyte[] lower = (sbyte[])(object)this.Volume.Slices[voxel[2]].BytePixels;
                        sbyte[] upper = (sbyte[])(object)this.Volume.Slices[voxel[2] + 1].BytePixels;
                        int index = voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = lower[index];
                        c100 = lower[index + 1];
                        c010 = lower[index + this.Volume.RowStride];
                        c110 = lower[index + this.Volume.RowStride + 1];
                        c001 = upper[index];
                        c101 = upper[index + 1];
                        c011 = upper[index + this.Volume.RowStride];
                        c111 = upper[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Truncation is toward zero for negative results too; for example, -3.7
                    // becomes -3.
                    output[outputIndex] = (sbyte)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// ushort version of the per-slice trilinear sampler. It reads UShortPixels from slices z and
    /// z+1.
    /// </summary>
    private void InterpolateSlices(ushort[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        ushort fill = (ushort)this.SliceIndex;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        // Reads UShortPixels directly. The short overload below reads the same
                        // member through a reinterpreting cast.
                        ushort[] lower = this.Volume.Slices[voxel[2]].UShortPixels;
                        ushort[] upper = this.Volume.Slices[voxel[2] + 1].UShortPixels;
                        int index = voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = lower[index];
                        c100 = lower[index + 1];
                        c010 = lower[index + this.Volume.RowStride];
                        c110 = lower[index + this.Volume.RowStride + 1];
                        c001 = upper[index];
                        c101 = upper[index + 1];
                        c011 = upper[index + this.Volume.RowStride];
                        c111 = upper[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Truncated to ushort after blending in float, so fractional results round
                    // down.
                    output[outputIndex] = (ushort)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// short version of the per-slice trilinear sampler, reading UShortPixels reinterpreted as
    /// short.
    /// </summary>
    private void InterpolateSlices(short[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        short fill = (short)this.SliceIndex;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        // The object cast turns stored values 32768–65535 into negatives before
                        // they are blended.
                        short[] lower = (short[])(object)this.Volume.Slices[voxel[2]].UShortPixels;
                        short[] upper = (short[])(object)this.Volume.Slices[voxel[2] + 1].UShortPixels;
                        int index = voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = lower[index];
                        c100 = lower[index + 1];
                        c010 = lower[index + this.Volume.RowStride];
                        c110 = lower[index + this.Volume.RowStride + 1];
                        c001 = upper[index];
                        c101 = upper[index + 1];
                        c011 = upper[index + this.Volume.RowStride];
                        c111 = upper[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // The float blend of two short corners always lies between them, so truncation
                    // stays within the short range.
                    output[outputIndex] = (short)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// Trilinear sampler for byte data in the flat RawData array. It matches InterpolateSlices,
    /// except that the corners come from one array using ColumnStride as the plane offset.
    /// </summary>
    private void InterpolateRawData(byte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        // Declared outside the loops, but it is always recomputed before use whenever the cache
        // misses.
        int index = 0;
        byte fill = (byte)this.SliceIndex;
        // A direct cast: RawData must be a byte[] here, otherwise InvalidCastException is thrown
        // before any pixel is written.
        byte[] raw = (byte[])this.Volume.RawData;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        // Flat index of the base corner c000 in plane z.
                        index = voxel[2] * this.Volume.ColumnStride + voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = raw[index];
                        c100 = raw[index + 1];
                        c010 = raw[index + this.Volume.RowStride];
                        c110 = raw[index + this.Volume.RowStride + 1];
                        // Adding one ColumnStride moves the same x, y to plane z+1, where the four
                        // upper corners are read.
                        index += this.Volume.ColumnStride;
                        c001 = raw[index];
                        c101 = raw[index + 1];
                        c011 = raw[index + this.Volume.RowStride];
                        c111 = raw[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Same x, then y, then z blend as in InterpolateSlices, truncated to byte.
                    output[outputIndex] = (byte)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// sbyte version of the flat trilinear sampler.
    /// </summary>
    private void InterpolateRawData(sbyte[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        int index = 0;
        sbyte fill = (sbyte)this.SliceIndex;
        // RawData must be an sbyte[]; a byte[] here would throw InvalidCastException, since this
        // cast is not routed through object.
        sbyte[] raw = (sbyte[])this.Volume.RawData;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        index = voxel[2] * this.Volume.ColumnStride + voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = raw[index];
                        c100 = raw[index + 1];
                        c010 = raw[index + this.Volume.RowStride];
                        c110 = raw[index + this.Volume.RowStride + 1];
                        index += this.Volume.ColumnStride;
                        c001 = raw[index];
                        c101 = raw[index + 1];
                        c011 = raw[index + this.Volume.RowStride];
                        c111 = raw[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Result truncated toward zero into the sbyte range.
                    output[outputIndex] = (sbyte)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// short version of the flat trilinear sampler.
    /// </summary>
    private void InterpolateRawData(short[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        int index = 0;
        short fill = (short)this.SliceIndex;
        // RawData must already be a short[]. This path does not reinterpret a ushort array the way
        // the per-slice short samplers do.
        short[] raw = (short[])this.Volume.RawData;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        index = voxel[2] * this.Volume.ColumnStride + voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = raw[index];
                        c100 = raw[index + 1];
                        c010 = raw[index + this.Volume.RowStride];
                        c110 = raw[index + this.Volume.RowStride + 1];
                        index += this.Volume.ColumnStride;
                        c001 = raw[index];
                        c101 = raw[index + 1];
                        c011 = raw[index + this.Volume.RowStride];
                        c111 = raw[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Truncated toward zero after blending.
                    output[outputIndex] = (short)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }

    /// <summary>
    /// ushort version of the flat trilinear sampler.
    /// </summary>
    private void InterpolateRawData(ushort[] output, int[] size)
    {
        float[] position = new float[3];
        int[] voxel = new int[3];
        int[] cached = new int[] { 1000000, 1000000, 1000000 };
        float c000 = 0f, c100 = 0f, c110 = 0f, c010 = 0f, c001 = 0f, c101 = 0f, c111 = 0f, c011 = 0f;
        float[] fraction = new float[3];
        float[] rowStart = new float[3];
        float[] halfSize = new float[] { size[0] / 2f, size[1] / 2f };
        float[] scale = new float[] { halfSize[0], halfSize[1] };
        float[] rowStep = new float[] { this.InverseViewProjection[4], this.InverseViewProjection[5], this.InverseViewProjection[6] };
        rowStep[0] = rowStep[0] / scale[1];
        rowStep[1] = rowStep[1] / scale[1];
        rowStep[2] = rowStep[2] / scale[1];
        float[] columnStep = new float[] { this.InverseViewProjection[0], this.InverseViewProjection[1], this.InverseViewProjection[2] };
        columnStep[0] = columnStep[0] / scale[0];
        columnStep[1] = columnStep[1] / scale[0];
        columnStep[2] = columnStep[2] / scale[0];
        this.UnprojectPoint(0f, 0f, 0f, position, halfSize, scale);
        Array.Copy(position, rowStart, 3);
        int outputIndex = 0;
        int index = 0;
        ushort fill = (ushort)this.SliceIndex;
        // RawData must be a ushort[] for this direct cast to succeed.
        ushort[] raw = (ushort[])this.Volume.RawData;
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                if (position[0] >= this.Offset[0] + 0.5 && position[0] < this.Extent[0] - 1f
                    && position[1] >= this.Offset[1] + 0.5 && position[1] < this.Extent[1] - 1f
                    && position[2] >= this.Offset[2] + 0.5 && position[2] < this.Extent[2] - 1f)
                {
                    voxel[0] = (int)position[0];
                    voxel[1] = (int)position[1];
                    voxel[2] = (int)position[2];
                    if (voxel[0] != cached[0] || voxel[1] != cached[1] || voxel[2] != cached[2])
                    {
                        index = voxel[2] * this.Volume.ColumnStride + voxel[1] * this.Volume.RowStride + voxel[0];
                        c000 = raw[index];
                        c100 = raw[index + 1];
                        c010 = raw[index + this.Volume.RowStride];
                        c110 = raw[index + this.Volume.RowStride + 1];
                        index += this.Volume.ColumnStride;
                        c001 = raw[index];
                        c101 = raw[index + 1];
                        c011 = raw[index + this.Volume.RowStride];
                        c111 = raw[index + this.Volume.RowStride + 1];
                        Array.Copy(voxel, cached, 3);
                    }
                    fraction[0] = position[0] - voxel[0];
                    fraction[1] = position[1] - voxel[1];
                    fraction[2] = position[2] - voxel[2];
                    float y0z0 = c000 + fraction[0] * (c100 - c000);
                    float y0z1 = c001 + fraction[0] * (c101 - c001);
                    float y1z0 = c010 + fraction[0] * (c110 - c010);
                    float y1z1 = c011 + fraction[0] * (c111 - c011);
                    float z0 = y0z0 + fraction[1] * (y1z0 - y0z0);
                    float z1 = y0z1 + fraction[1] * (y1z1 - y0z1);
                    // Written as ushort after truncation; a blend of non-negative corners stays
                    // within 0 to 65535.
                    output[outputIndex] = (ushort)(z0 + fraction[2] * (z1 - z0));
                }
                else
                {
                    output[outputIndex] = fill;
                }
                position[0] += columnStep[0];
                position[1] += columnStep[1];
                position[2] += columnStep[2];
                outputIndex++;
            }
            rowStart[0] += rowStep[0];
            rowStart[1] += rowStep[1];
            rowStart[2] += rowStep[2];
            Array.Copy(rowStart, position, 3);
        }
    }
}
