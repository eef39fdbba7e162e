/*
 * Paints overlay pixels into a caller-supplied output buffer over an already rendered image. The
 * overlay origin is read from the data set, and each output sample is mapped back to an image
 * coordinate through per-row origins and per-column offsets. Set overlay bits are then written in
 * the buffer's pixel format, taken either from a bit plane inside 16-bit pixel words or from a
 * packed bit array. CreateLabel builds a label object by reflection.
 */
using System;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Walks rowCount rows of columnCount samples, starting each row at offset + rowStride *
        /// row and stepping pixelStride bytes per sample. A sample is written only if its image
        /// coordinate lies inside the overlay rectangle and its overlay bit is set; all other bytes
        /// keep their value.
        /// </summary>
        void RenderPixels(DrawType drawType, byte[] output, int offset, int[] xIndices, int[] yIndices, System.Drawing.Point[] rowOrigins, System.Drawing.Point[] columnOffsets, int columnCount, int rowCount, int rowStride, int pixelStride, byte[] overlayData, ushort[] overlayWords, int value, System.Drawing.Color color, int value8, bool embedded, int bitPosition, int overlayColumns, int overlayRows, int overlayGroup, DicomDataSet dataSet)
        {
            int originColumn = 0;
            int originRow = 0;
            // The origin element holds row then column, counted from 1. If it is absent or has
            // fewer than two short values, the overlay starts at the image's top-left corner.
            if (dataSet[overlayGroup, 0x0050].Exists && dataSet[overlayGroup, 0x0050].VM >= 2 && dataSet[overlayGroup, 0x0050].Value is short[])
            {
                short[] origin = dataSet[overlayGroup, 0x0050].Value as short[];
                originColumn = origin[1] - 1;
                originRow = origin[0] - 1;
            }

            // Both ends are exclusive, so an overlay at origin 0 with 512 columns covers x from 0
            // through 511.
            int columnEnd = originColumn + overlayColumns;
            int rowEnd = originRow + overlayRows;
            byte red = 0;
            byte green = 0;
            byte blue = 0;
            // Splits the value for MONO16 output; for example 0x1234 gives high 0x12 and low 0x34.
            byte high = (byte)(value >> 8);
            byte low = (byte)(value & 255);

            if (drawType == DrawType.RGB || drawType == DrawType.BGR)
            {
                red = color.R;
                green = color.G;
                blue = color.B;
                // For BGR the first byte of each pixel gets the blue component, so red and blue
                // trade places.
                if (drawType == DrawType.BGR)
                {
                    byte swap = red;
                    red = blue;
                    blue = swap;
                }
            }

            if (embedded)
            {
                // The row width used for bit indexing is clamped to the image size, but the bounds
                // computed above keep the unclamped sizes.
                overlayColumns = Math.Min(overlayColumns, this.Size.Width);
                overlayRows = Math.Min(overlayRows, this.Size.Height);
                for (int row = 0; row < rowCount; row++)
                {
                    int index = offset + rowStride * row;
                    // The read is discarded, but xIndices must hold at least rowCount entries or
                    // it throws.
                    _ = xIndices[row];
                    for (int column = 0; column < columnCount; column++)
                    {
                        // Example: row origin (10,5), first column offset (2,0) and this column
                        // offset (5,0) give image point (13,5).
                        System.Drawing.Point point = columnOffsets[column] + new System.Drawing.Size(rowOrigins[row]) - new System.Drawing.Size(columnOffsets[0]);
                        if (point.X >= originColumn && point.X < columnEnd && point.Y >= originRow && point.Y < rowEnd)
                        {
                            int bitIndex = (point.Y - originRow) * overlayColumns + point.X - originColumn;
                            // Embedded overlays keep one word per pixel, and the overlay bit sits
                            // at bitPosition inside that word.
                            if (bitIndex >= 0 && bitIndex < overlayWords.Length && ((overlayWords[bitIndex] >> bitPosition) & 1) > 0)
                            {
                                switch (drawType)
                                {
                                    case DrawType.RGB:
                                    case DrawType.BGR:
                                        output[index] = red;
                                        output[index + 1] = green;
                                        output[index + 2] = blue;
                                        break;
                                    case DrawType.PALETTE8:
                                    case DrawType.MONO8:
                                        output[index] = (byte)value;
                                        break;
                                    case DrawType.MONO16:
                                        // The 16-bit value is stored low byte first.
                                        output[index] = low;
                                        output[index + 1] = high;
                                        break;
                                }
                            }
                        }
                        index += pixelStride;
                    }
                }
            }
            else
            {
                for (int row = 0; row < rowCount; row++)
                {
                    int index = offset + rowStride * row;
                    _ = xIndices[row];
                    // The row shift is computed once per row here, instead of once per sample as
                    // in the embedded branch.
                    System.Drawing.Size shift = new System.Drawing.Size(rowOrigins[row]) - new System.Drawing.Size(columnOffsets[0]);
                    for (int column = 0; column < columnCount; column++)
                    {
                        System.Drawing.Point point = columnOffsets[column];
                        int x = point.X + shift.Width;
                        int y = point.Y + shift.Height;
                        if (x >= originColumn && x < columnEnd && y >= originRow && y < rowEnd)
                        {
                            int bitIndex = (y - originRow) * overlayColumns + x - originColumn;
                            // Packed bits: with origin 0,0 and 512 columns, point (13,5) gives
                            // bitIndex 5*512+13 = 2573, which is byte 321, and the mask comes from
                            // emptyBytes entry 5.
                            if (bitIndex >= 0 && bitIndex / 8 < overlayData.Length && (overlayData[bitIndex / 8] & emptyBytes[bitIndex & 7]) > 0)
                            {
                                switch (drawType)
                                {
                                    case DrawType.RGB:
                                    case DrawType.BGR:
                                        output[index] = red;
                                        output[index + 1] = green;
                                        output[index + 2] = blue;
                                        break;
                                    case DrawType.PALETTE8:
                                    case DrawType.MONO8:
                                        output[index] = (byte)value;
                                        break;
                                    case DrawType.MONO16:
                                        output[index] = low;
                                        output[index + 1] = high;
                                        break;
                                }
                            }
                        }
                        index += pixelStride;
                    }
                }
            }
        }

        DicomLabel CreateLabel(bool importedLabel)
        {
            // The label type comes from DicomLabel.ImportedLabelType, whatever the argument. The
            // result is null if the created object is not a DicomLabel.
            return Activator.CreateInstance(DicomLabel.ImportedLabelType) as DicomLabel;
        }
    }
}
