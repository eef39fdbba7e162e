/*
 * Renders a band of output rows by casting one ray per pixel through the volume. Two dispatchers
 * map PixelFormat to one of eight per-pixel loops: DecodeBlockDispatch picks the loops whose
 * marchers have Interpolated in their names, and DecodeBlockDispatchAlt picks the Sampled ones.
 * Each loop unprojects the pixel at depths -1 and 1, asks ComputeSliceCount whether and how far to
 * step, and hands the start point, step vector and step count to a marching method that writes the
 * pixel into OutputBuffer. Pixels that ComputeSliceCount declines get the three ColorBuffer
 * entries in reverse order. Dimensions3, Height, InverseViewProjection, Scale, ColorBuffer and
 * OutputBuffer are read as fields and must be set up before either dispatcher is called.
 */
using System;


internal partial class VolumeRenderer : VolumeSliceLoader
{
    /// <summary>
    /// Selects the loop for rows firstRow to lastRow - 1 from PixelFormat: 0 runs DecodeTileA, 1
    /// runs DecodeTileC, 4 runs DecodeTileE and 5 runs DecodeTileG. Formats 2, 3, 6 and 7 throw
    /// before any pixel is written. A value outside 0 to 7 matches no case, so the call returns and
    /// OutputBuffer is left untouched.
    /// </summary>
    void DecodeBlockDispatch(int firstRow, int lastRow)
    {
        switch (PixelFormat)
        {
            case 4:
                {
                    DecodeTileE(firstRow, lastRow);
                    break;
                }
            case 3:
                {
                    // The exception is a plain System.Exception, so a caller can only catch it by
                    // that general type.
                    throw new Exception("BitType not supported");
                }
            case 0:
                {
                    DecodeTileA(firstRow, lastRow);
                    break;
                }
            case 6:
                {
                    throw new Exception("BitType not supported");
                }
            case 5:
                {
                    DecodeTileG(firstRow, lastRow);
                    break;
                }
            case 2:
                {
                    throw new Exception("BitType not supported");
                }
            case 1:
                {
                    DecodeTileC(firstRow, lastRow);
                    break;
                }
            case 7:
                {
                    throw new Exception("BitType not supported");
                }
        }
    }
    /// <summary>
    /// Uses the same format mapping as DecodeBlockDispatch but picks the other loop of each pair: 0
    /// runs DecodeTileB, 1 runs DecodeTileD, 4 runs DecodeTileF and 5 runs DecodeTileH. The same
    /// four formats throw, and unlisted values do nothing.
    /// </summary>
    void DecodeBlockDispatchAlt(int firstRow, int lastRow)
    {
        switch (PixelFormat)
        {
            case 4:
                {
                    DecodeTileF(firstRow, lastRow);
                    break;
                }
            case 3:
                {
                    throw new Exception("BitType not supported");
                }
            case 0:
                {
                    DecodeTileB(firstRow, lastRow);
                    break;
                }
            case 6:
                {
                    throw new Exception("BitType not supported");
                }
            case 5:
                {
                    DecodeTileH(firstRow, lastRow);
                    break;
                }
            case 2:
                {
                    throw new Exception("BitType not supported");
                }
            case 1:
                {
                    DecodeTileD(firstRow, lastRow);
                    break;
                }
            case 7:
                {
                    throw new Exception("BitType not supported");
                }
        }
    }
    /// <summary>
    /// Fills rows firstRow to lastRow - 1 for format 0 when reached through DecodeBlockDispatch,
    /// marching each accepted ray with MarchInterpolatedPrimary. The scratch arrays are allocated
    /// once per call and reused for every pixel, so separate calls do not share them.
    /// </summary>
    void DecodeTileA(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        // ComputeSliceCount receives this by ref, and whatever it leaves there is what the marcher
        // gets. It is never reset inside the loops, so a value can carry from one pixel to the
        // next.
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        // These are half the width and half the height from Dimensions3; for example, 640 by 480
        // gives 320 and 240. The same values go into both ed and ox, which UnprojectPoint takes as
        // separate arguments.
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        // Elements 8, 9 and 10 of InverseViewProjection form the vector px that ComputeSliceCount
        // and the marcher both receive as the step.
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        // The code reads the result back from px itself, so Normalize3 has to update the array in
        // place. The multiplication by Scale that follows sets the step length; for example, with
        // Scale 0.5 a unit-length vector becomes a half-unit step.
        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        // Columns are walked in strips of eight, and each strip is finished for every row in the
        // band before the loop moves right. If Dimensions3[0] is zero, nothing is written.
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            // tileColumn is always a multiple of eight here, so tileColumn / 8 * 8 equals
            // tileColumn. The width is therefore the remaining column count capped at 8; for 20
            // columns, the strips start at 0, 8 and 16 with widths 8, 8 and 4.
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            // Each pixel takes three entries and each row is Height entries long, so the strip
            // starts tileColumn * 3 entries into row firstRow. For example, at tileColumn 8 and
            // column 3 the pixel lands 33 entries past the row start, which is pixel 11 times
            // three.
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                // The index restarts at the strip's left edge for every row.
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    // The same pixel is unprojected at depth -1 into p1 and at depth 1 into p2.
                    // These two points are the ends of the ray that ComputeSliceCount measures
                    // against px. Both arrays are overwritten for every pixel.
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    // On a true result, the marcher starts at p1, takes sliceCount steps of px,
                    // and writes the three entries at outputIndex itself.
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchInterpolatedPrimary(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        // Declined rays are filled with ColorBuffer entries in the order 2, 1, 0,
                        // so the buffer's first entry lands in the pixel's last slot. ColorBuffer
                        // needs at least three entries.
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                // Moves to the same strip position in the next row, Height entries further on.
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Runs the same loop as DecodeTileA and is reached through DecodeBlockDispatchAlt for format
    /// 0. Only the marcher differs: it uses MarchSampledPrimary.
    /// </summary>
    void DecodeTileB(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        // Gets the same start point, step vector, step count and output offset
                        // that DecodeTileA passes to its marcher. A change to the shared loop has
                        // to be copied into all eight methods to keep both dispatch paths in step.
                        MarchSampledPrimary(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 1 through DecodeBlockDispatch and marches with MarchInterpolated. Otherwise
    /// it repeats DecodeTileA step for step, including the reversed ColorBuffer fill.
    /// </summary>
    void DecodeTileC(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchInterpolated(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 1 through DecodeBlockDispatchAlt, as the counterpart of DecodeTileC, and
    /// marches with MarchSampled.
    /// </summary>
    void DecodeTileD(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            // When the column count is a multiple of eight, every strip is full width; for
            // example, 16 columns give two strips of 8.
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchSampled(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 4 through DecodeBlockDispatch and marches with MarchInterpolatedSecondary.
    /// </summary>
    void DecodeTileE(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        // A band with firstRow at or above lastRow still walks the strips but writes no pixels.
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchInterpolatedSecondary(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 4 through DecodeBlockDispatchAlt, as the counterpart of DecodeTileE, and
    /// marches with MarchSampledSecondary.
    /// </summary>
    void DecodeTileF(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            // The starting position depends only on the strip and firstRow, so bands with disjoint
            // row ranges write disjoint parts of OutputBuffer.
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchSampledSecondary(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 5 through DecodeBlockDispatch and marches with MarchInterpolatedChecked.
    /// </summary>
    void DecodeTileG(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    // Pixel coordinates are whole numbers passed as floats; vy is the row itself,
                    // and vx is the strip start plus the column within the strip.
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchInterpolatedChecked(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
    /// <summary>
    /// Handles format 5 through DecodeBlockDispatchAlt, as the counterpart of DecodeTileG, and
    /// marches with MarchSampledChecked.
    /// </summary>
    void DecodeTileH(int firstRow, int lastRow)
    {
        int outputIndex;
        int outputBasePosition;
        int tileWidth;
        int tileColumn;
        int row;
        int column;
        int sliceCount = 0;
        float vx;
        float vy;

        float[] p1 = new float[3];
        float[] p2 = new float[3];
        float[] ed = new float[2];
        float[] ox = new float[2];
        ed[0] = this.Dimensions3[0] / 2.0f;
        ed[1] = this.Dimensions3[1] / 2.0f;
        ox[0] = ed[0];
        ox[1] = ed[1];
        float[] px = new float[3];
        px[0] = this.InverseViewProjection[8];
        px[1] = this.InverseViewProjection[9];
        px[2] = this.InverseViewProjection[10];

        GeometryMath.Normalize3(px);

        px[0] = px[0] * this.Scale;
        px[1] = px[1] * this.Scale;
        px[2] = px[2] * this.Scale;
        for (tileColumn = 0; tileColumn < this.Dimensions3[0]; tileColumn += 8)
        {
            tileWidth = System.Math.Min(this.Dimensions3[0] - tileColumn / 8 * 8, 8);
            outputBasePosition = firstRow * this.Height + tileColumn * 3;
            // lastRow is exclusive, so a band from 10 to 20 writes rows 10 through 19.
            for (row = firstRow; row < lastRow; row++)
            {
                outputIndex = outputBasePosition;
                for (column = 0; column < tileWidth; column++)
                {
                    vx = tileColumn + column;
                    vy = row;
                    UnprojectPoint(vx, vy, -1.0f, p1, ed, ox);
                    UnprojectPoint(vx, vy, 1.0f, p2, ed, ox);
                    if (ComputeSliceCount(p1, p2, ref sliceCount, px))
                    {
                        MarchSampledChecked(p1, px, sliceCount, outputIndex);
                    }
                    else
                    {
                        // This is the same reversed background fill used by every other loop.
                        this.OutputBuffer[outputIndex] = this.ColorBuffer[2];
                        this.OutputBuffer[outputIndex + 1] = this.ColorBuffer[1];
                        this.OutputBuffer[outputIndex + 2] = this.ColorBuffer[0];
                    }
                    outputIndex += 3;
                }
                outputBasePosition += this.Height;
            }
        }
    }
}
