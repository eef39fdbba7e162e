/*
 * Applies one level of the integer 5/3 lifting wavelet, forward and inverse, to a component's
 * arrays in BlockCounts. The forward method lifts the plane at bands[depth - 1][0] vertically into
 * two column buffers, then lifts each buffer horizontally into the four arrays at bands[depth].
 * The inverse runs these steps in reverse order, horizontal first and update before predict, and
 * rebuilds bands[depth - 1][0]. Both derive depth the same way and index buffers from the same
 * tile start values, so each inverse step subtracts exactly what its forward step added, computed
 * from the same inputs.
 */
using System;

internal partial class WaveletReconstructor
{
    /// <summary>
    /// Forward transform of one level; at level 0 nothing is lifted and the method returns early.
    /// </summary>
    public void CountLevels(int component, Tile2 tile, int level) {
        var bands = BlockCounts[component];

        tile.l(component, level);
        var region = tile.l(component, level + 1);

        var columns = new int[2][,];
        // Depth counts down as level rises, so the input plane sits one slot below the output
        // slot.
        var depth = GetBlockSize(tile, component) - level + 1;

        LogTiming("Start of FDWT - r=" + level);

        if (level == 0) {
            return;
        }

        // Makes sure the output slot at depth exists before its four arrays are written.
        EnsureBlockArray<int>(component, depth, GetBlockSize(tile, component), BlockCounts);

        var lowStart = tile.k(component, level, 0);
        var lowEnd = tile.l(component, level, 0);
        var highStart = tile.k(component, level, 2);
        var highEnd = tile.l(component, level, 2);

        // Column buffers hold vertical low and high rows and are indexed from lowStart and
        // highStart, not from zero.
        columns[0] = new int[region.Width, lowEnd - lowStart];
        columns[1] = new int[region.Width, highEnd - highStart];

        var source = bands[depth - 1][0];
        var low = columns[0];
        var high = columns[1];

        // A single row cannot be lifted: an odd row is doubled into the high buffer and an even
        // row is copied to the low buffer, and the inverse halves or copies it back.
        if (region.Height == 1) {
            for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                if (region.Top % 2 == 1) {
                    high[x, 0] = source[column, region.Top] * 2;
                }
                else {
                    low[x, 0] = source[column, region.Top];
                }
            }
        }
        else {
            // Predict step over rows whose odd position lies inside the region; for example, Top 3
            // and Bottom 8 give rows 1 to 3, that is positions 3, 5 and 7. With even neighbours 10
            // and 14 and an odd value of 13, high = 13 - (24 >> 1) = 1.
            for (var row = region.Top / 2; row < region.Bottom / 2; ++row) {
                var above = ReflectIndex(row * 2, lowStart * 2, lowEnd * 2);
                var below = ReflectIndex(row * 2 + 2, lowStart * 2, lowEnd * 2);
                for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                    high[x, row - highStart] = source[column, row * 2 + 1] - ((source[column, above] + source[column, below]) >> 1);
                }
            }

            // Update step over rows whose even position lies inside the region. It needs the high
            // values from the predict loop, so it must run second; with both neighbours 1 and an
            // even value of 10, low = 10 + ((1 + 1 + 2) >> 2) = 11.
            for (var row = (region.Top + 1) / 2; row < (region.Bottom + 1) / 2; ++row) {
                var current = ReflectIndex(row * 2, region.Top, region.Bottom) / 2;
                var previous = ReflectIndex(row * 2 - 1, region.Top, region.Bottom) / 2;
                var next = ReflectIndex(row * 2 + 1, region.Top, region.Bottom) / 2;
                for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                    low[x, current - lowStart] = source[column, row * 2] + ((high[x, previous - highStart] + high[x, next - highStart] + 2) >> 2);
                }
            }
        }

        LogTiming("Middle of FDWT");

        // Horizontal pass: buffer 0 fills slots 0 and 1 and buffer 1 fills slots 2 and 3, with
        // even slots taking horizontal low and odd slots horizontal high.
        for (var band = 0; band < 2; ++band) {
            var rowStart = tile.k(component, level, band * 2);
            var rowEnd = tile.l(component, level, band * 2);
            var lowFrom = tile.i(component, level, band * 2);
            var lowTo = tile.j(component, level, band * 2);
            var highFrom = tile.i(component, level, band * 2 + 1);
            var highTo = tile.j(component, level, band * 2 + 1);
            var input = columns[band];
            var lowBand = bands[depth][band * 2];
            var highBand = bands[depth][band * 2 + 1];
            // Offset is the first interleaved column, so subtracting it maps full coordinates onto
            // the buffer's zero-based first index; for example, lowFrom 3 and highFrom 2 give
            // min(6, 5) = 5.
            var offset = Math.Min(lowFrom * 2, highFrom * 2 + 1);

            // A one-column region uses the same double-or-copy rule as the one-row case, chosen by
            // the parity of Left.
            if (region.Width == 1) {
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    if (region.Left % 2 == 1) {
                        highBand[0, row] = input[0, y] * 2;
                    }
                    else {
                        lowBand[0, row] = input[0, y];
                    }
                }
                continue;
            }

            for (var column = highFrom; column < highTo; ++column) {
                var left = ReflectIndex(column * 2, lowFrom * 2, lowTo * 2);
                var right = ReflectIndex(column * 2 + 2, lowFrom * 2, lowTo * 2);
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    highBand[column, row] = input[column * 2 + 1 - offset, y] - ((input[left - offset, y] + input[right - offset, y]) >> 1);
                }
            }

            // Update reads highBand entries that this band's predict loop has just written.
            for (var column = lowFrom; column < lowTo; ++column) {
                var target = ReflectIndex(column * 2, region.Left, region.Right) / 2;
                var previous = ReflectIndex(column * 2 - 1, region.Left, region.Right) / 2;
                var next = ReflectIndex(column * 2 + 1, region.Left, region.Right) / 2;
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    lowBand[target, row] = input[column * 2 - offset, y] + ((highBand[previous, row] + highBand[next, row] + 2) >> 2);
                }
            }
        }

        LogTiming("End of FDWT");
    }

    /// <summary>
    /// Inverse of one level; it returns false at level 0 or when none of the four flags for this
    /// depth are set, and otherwise returns true after rebuilding the plane.
    /// </summary>
    public bool TryInverseTransform(int component, Tile2 tile, int level) {
        var bands = BlockCounts[component];

        tile.l(component, level);
        var region = tile.l(component, level + 1);

        var columns = new int[2][,];
        var depth = GetBlockSize(tile, component) - level + 1;

        if (level == 0) {
            return false;
        }

        if (!tile.ac[component][depth][0] && !tile.ac[component][depth][1] && !tile.ac[component][depth][2] && !tile.ac[component][depth][3]) {
            return false;
        }

        // Clears the four flags at this depth and sets the flag for slot 0 one level down, which
        // marks the rebuilt plane.
        for (var index = 0; index < 4; ++index) {
            tile.ac[component][depth][index] = false;
        }

        tile.ac[component][depth - 1][0] = true;
        // Makes sure the target slot one level down exists before the vertical pass writes into
        // it.
        EnsureBlockArray<int>(component, depth - 1, GetBlockSize(tile, component), BlockCounts);

        for (var band = 0; band < 2; ++band) {
            var rowStart = tile.k(component, level, band * 2);
            var rowEnd = tile.l(component, level, band * 2);
            var lowFrom = tile.i(component, level, band * 2);
            var lowTo = tile.j(component, level, band * 2);
            var highFrom = tile.i(component, level, band * 2 + 1);
            var highTo = tile.j(component, level, band * 2 + 1);
            // Each buffer spans the region's width and this band's rows, the shape that the
            // forward vertical pass produced.
            columns[band] = new int[region.Width, rowEnd - rowStart];
            var output = columns[band];
            var lowBand = bands[depth][band * 2];
            var highBand = bands[depth][band * 2 + 1];
            var offset = Math.Min(lowFrom * 2, highFrom * 2 + 1);

            if (region.Width == 1) {
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    output[0, y] = region.Left % 2 == 1 ? highBand[0, row] / 2 : lowBand[0, row];
                }
                continue;
            }

            // Undoes the update first, restoring even columns from the unchanged high values,
            // because the predict undo below reads those even columns; 11 - ((1 + 1 + 2) >> 2)
            // gives back 10.
            for (var column = lowFrom; column < lowTo; ++column) {
                var source = ReflectIndex(column * 2, region.Left, region.Right) / 2;
                var previous = ReflectIndex(column * 2 - 1, region.Left, region.Right) / 2;
                var next = ReflectIndex(column * 2 + 1, region.Left, region.Right) / 2;
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    output[column * 2 - offset, y] = lowBand[source, row] - ((highBand[previous, row] + highBand[next, row] + 2) >> 2);
                }
            }

            // Undoes the predict using the restored even columns: 1 + ((10 + 14) >> 1) = 13.
            for (var column = highFrom; column < highTo; ++column) {
                var left = ReflectIndex(column * 2, lowFrom * 2, lowTo * 2);
                var right = ReflectIndex(column * 2 + 2, lowFrom * 2, lowTo * 2);
                for (int y = 0, row = rowStart; row < rowEnd; y++, row++) {
                    output[column * 2 + 1 - offset, y] = highBand[column, row] + ((output[left - offset, y] + output[right - offset, y]) >> 1);
                }
            }
        }

        var lowStart = tile.k(component, level, 0);
        var lowEnd = tile.l(component, level, 0);
        var highStart = tile.k(component, level, 2);
        tile.l(component, level, 2);

        var target = bands[depth - 1][0];
        var low = columns[0];
        var high = columns[1];

        // A single row is rebuilt by halving the high value or copying the low value, reversing
        // the forward doubling.
        if (region.Height == 1) {
            for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                target[column, region.Top] = region.Top % 2 == 1 ? high[x, 0] / 2 : low[x, 0];
            }
            return true;
        }

        // Restores even rows first, since the odd-row pass below reads target at even positions.
        for (var row = (region.Top + 1) / 2; row < (region.Bottom + 1) / 2; ++row) {
            var current = ReflectIndex(row * 2, region.Top, region.Bottom) / 2;
            var previous = ReflectIndex(row * 2 - 1, region.Top, region.Bottom) / 2;
            var next = ReflectIndex(row * 2 + 1, region.Top, region.Bottom) / 2;
            for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                target[column, row * 2] = low[x, current - lowStart] - ((high[x, previous - highStart] + high[x, next - highStart] + 2) >> 2);
            }
        }

        // Restores odd rows from the high buffer and the even rows already written into target.
        for (var row = region.Top / 2; row < region.Bottom / 2; ++row) {
            var above = ReflectIndex(row * 2, lowStart * 2, lowEnd * 2);
            var below = ReflectIndex(row * 2 + 2, lowStart * 2, lowEnd * 2);
            for (int x = 0, column = region.Left; column < region.Right; x++, column++) {
                target[column, row * 2 + 1] = high[x, row - highStart] + ((target[column, above] + target[column, below]) >> 1);
            }
        }

        return true;
    }
}
