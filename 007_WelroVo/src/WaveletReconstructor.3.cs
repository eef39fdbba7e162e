/*
 * Rebuilds one resolution level of a tile component by undoing a two-dimensional lifting wavelet
 * transform; the file also holds a small clamping helper and a variable-length bit encoder.
 * TryInverseTransform2 checks the tile's band flags, then calls ApplyLiftingPass twice, once per
 * band pair, to rebuild the data horizontally into two temporary arrays. It then interleaves and
 * lifts those arrays vertically into band 0 of the next lower resolution in Weights. The tile's ac
 * flags are shared state: the four flags at the source resolution are cleared, so a repeated call
 * on the same level returns false.
 */
using System;
using System.Drawing;

///<summary>Represents an inverse discrete wavelet transform (IDWT).</summary>
internal partial class WaveletReconstructor
{
	public bool TryInverseTransform2(int component, Tile2 tile, int level)
	{
		LogTiming("Start of I-IDWT");
		// The resolution index falls as level rises; for example, block size 5 and level 2 give
		// resolution 4, and the result is written into resolution 3.
		int resolution = GetBlockSize(tile, component) - level + 1;
		// Level 0 is rejected before any array is prepared or any flag is touched.
		if (level == 0)
		{
			return false;
		}
		EnsureBlockArray<float>(component, resolution - 1, GetBlockSize(tile, component), Weights);
		// There is nothing to reconstruct when none of the four bands at this resolution is
		// flagged.
		if (!tile.ac[component][resolution][0] && !tile.ac[component][resolution][1] && !tile.ac[component][resolution][2] && !tile.ac[component][resolution][3])
		{
			return false;
		}
		// Clearing these flags and marking band 0 one resolution down records that the data has
		// moved to the lower resolution.
		for (int band = 0; band < 4; band++)
		{
			tile.ac[component][resolution][band] = false;
		}
		tile.ac[component][resolution - 1][0] = true;
		float[][][,] target = Weights[component];
		Rectangle region = tile.l(component, level + 1);
		float[][,] columns = new float[2][,];
		// Pass 0 merges bands 0 and 1 into columns[0], and pass 1 merges bands 2 and 3 into
		// columns[1]; the vertical step below needs both arrays.
		for (int pass = 0; pass < 2; pass++)
		{
			ApplyLiftingPass(component, tile, level, -1.5861343f, -0.052980117f, 0.8829111f, 0.44350687f, 1.2301741f, 0.8128931f, resolution, target, region, columns, pass);
		}
		LogTiming("Middle of I-IDWT");
		int lowStart = tile.k(component, level, 0);
		int lowEnd = tile.l(component, level, 0);
		int highStart = tile.k(component, level, 2);
		float[,] output = target[resolution - 1][0];
		float[,] low = columns[0];
		float[,] high = columns[1];
		int left = region.Left;
		int right = region.Right;
		int oddStart = region.Top / 2;
		int oddEnd = region.Bottom / 2;
		int evenStart = (region.Top + 1) / 2;
		int evenEnd = (region.Bottom + 1) / 2;
		// A single row has no neighbours to lift against, so a row at an odd position, which comes
		// only from the high band, is halved and an even one is copied.
		if (region.Height == 1)
		{
			for (int index = 0, x = left; x < right; index++, x++)
			{
				output[x, region.Top] = (region.Top % 2 == 1) ? high[index, 0] / 2f : low[index, 0];
			}
		}
		else
		{
			// Even rows get scaled low-pass rows and odd rows get scaled high-pass rows; the
			// columns arrays start at lowStart and highStart, hence the subtractions.
			for (int row = evenStart; row < evenEnd; row++)
			{
				int source = ReflectIndex(row * 2, region.Top, region.Bottom) / 2;
				for (int index = 0, x = left; x < right; index++, x++)
				{
					output[x, 2 * row] = 1.2301741f * low[index, source - lowStart];
				}
			}
			for (int row = oddStart; row < oddEnd; row++)
			{
				for (int index = 0, x = left; x < right; index++, x++)
				{
					output[x, 2 * row + 1] = 0.8128931f * high[index, row - highStart];
				}
			}
			// The four lifting steps use weights 0.4435, 0.8829, -0.05298 and -1.5861 in that
			// order, and each step reads rows finished by the one before, so the order cannot
			// change. Even rows take odd neighbours; odd rows take even neighbours reflected
			// against twice the low band's row range, not the region.
			for (int row = evenStart; row < evenEnd; row++)
			{
				int previous = ReflectIndex(row * 2 - 1, region.Top, region.Bottom);
				int next = ReflectIndex(row * 2 + 1, region.Top, region.Bottom);
				for (int x = left; x < right; x++)
				{
					output[x, 2 * row] = output[x, 2 * row] - 0.44350687f * (output[x, previous] + output[x, next]);
				}
			}
			for (int row = oddStart; row < oddEnd; row++)
			{
				int previous = ReflectIndex(row * 2, lowStart * 2, lowEnd * 2);
				int next = ReflectIndex(row * 2 + 2, lowStart * 2, lowEnd * 2);
				for (int x = left; x < right; x++)
				{
					output[x, 2 * row + 1] = output[x, 2 * row + 1] - 0.8829111f * (output[x, previous] + output[x, next]);
				}
			}
			for (int row = evenStart; row < evenEnd; row++)
			{
				int previous = ReflectIndex(row * 2 - 1, region.Top, region.Bottom);
				int next = ReflectIndex(row * 2 + 1, region.Top, region.Bottom);
				for (int x = left; x < right; x++)
				{
					output[x, 2 * row] = output[x, 2 * row] - -0.052980117f * (output[x, previous] + output[x, next]);
				}
			}
			for (int row = oddStart; row < oddEnd; row++)
			{
				int previous = ReflectIndex(row * 2, lowStart * 2, lowEnd * 2);
				int next = ReflectIndex(row * 2 + 2, lowStart * 2, lowEnd * 2);
				for (int x = left; x < right; x++)
				{
					output[x, 2 * row + 1] = output[x, 2 * row + 1] - -1.5861343f * (output[x, previous] + output[x, next]);
				}
			}
		}
		LogTiming("End of I-IDWT");
		return true;
	}

	/// <summary>
	/// This is the horizontal counterpart of the vertical step. It interleaves one low/high band
	/// pair column by column into output[pass], which is sized region width by the pair's row span,
	/// then applies the same four lifting steps with the passed weights. The band arrays use
	/// absolute coordinates, while the output columns are local.
	/// </summary>
	private void ApplyLiftingPass(int component, Tile2 tile, int level, float alpha, float beta, float gamma, float delta,
		float lowScale, float highScale, int resolution, float[][][,] bands, Rectangle region, float[][,] output, int pass)
	{
		int lowBlockStart = tile.i(component, level, pass * 2);
		int lowBlockEnd = tile.j(component, level, pass * 2);
		int highBlockStart = tile.i(component, level, pass * 2 + 1);
		tile.j(component, level, pass * 2 + 1);
		int rowStart = tile.k(component, level, pass * 2);
		int rowEnd = tile.l(component, level, pass * 2);
		int oddStart = region.Left / 2;
		int oddEnd = region.Right / 2;
		int evenStart = (region.Left + 1) / 2;
		int evenEnd = (region.Right + 1) / 2;
		output[pass] = new float[region.Width, rowEnd - rowStart];
		float[,] samples = output[pass];
		float[,] low = bands[resolution][pass * 2];
		float[,] high = bands[resolution][pass * 2 + 1];
		// The offset turns absolute columns into local indices; for example, low start 3 and high
		// start 2 give min(6, 5) = 5, so column 5 lands at index 0.
		int offset = Math.Min(lowBlockStart * 2, highBlockStart * 2 + 1);
		if (region.Width == 1)
		{
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[0, index] = (region.Left % 2 == 1) ? high[0, row] / 2f : low[0, row];
			}
			return;
		}
		for (int column = evenStart; column < evenEnd; column++)
		{
			int source = ReflectIndex(column * 2, region.Left, region.Right) / 2;
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[2 * column - offset, index] = lowScale * low[source, row];
			}
		}
		for (int column = oddStart; column < oddEnd; column++)
		{
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[column * 2 + 1 - offset, index] = highScale * high[column, row];
			}
		}
		for (int column = evenStart; column < evenEnd; column++)
		{
			// Neighbour positions are reduced by the offset so that they index the local array.
			int previous = ReflectIndex(column * 2 - 1, region.Left, region.Right) - offset;
			int next = ReflectIndex(column * 2 + 1, region.Left, region.Right) - offset;
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[2 * column - offset, index] = samples[2 * column - offset, index] - delta * (samples[previous, index] + samples[next, index]);
			}
		}
		for (int column = oddStart; column < oddEnd; column++)
		{
			int previous = ReflectIndex(column * 2, lowBlockStart * 2, lowBlockEnd * 2) - offset;
			int next = ReflectIndex(column * 2 + 2, lowBlockStart * 2, lowBlockEnd * 2) - offset;
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[2 * column + 1 - offset, index] = samples[2 * column + 1 - offset, index] - gamma * (samples[previous, index] + samples[next, index]);
			}
		}
		for (int column = evenStart; column < evenEnd; column++)
		{
			int previous = ReflectIndex(column * 2 - 1, region.Left, region.Right) - offset;
			int next = ReflectIndex(column * 2 + 1, region.Left, region.Right) - offset;
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[2 * column - offset, index] = samples[2 * column - offset, index] - beta * (samples[previous, index] + samples[next, index]);
			}
		}
		for (int column = oddStart; column < oddEnd; column++)
		{
			int previous = ReflectIndex(column * 2, lowBlockStart * 2, lowBlockEnd * 2) - offset;
			int next = ReflectIndex(column * 2 + 2, lowBlockStart * 2, lowBlockEnd * 2) - offset;
			for (int index = 0, row = rowStart; row < rowEnd; index++, row++)
			{
				samples[2 * column + 1 - offset, index] = samples[2 * column + 1 - offset, index] - alpha * (samples[previous, index] + samples[next, index]);
			}
		}
	}

	/// <summary>
	/// Zero stays zero; any other value, negatives included, is lowered by one.
	/// </summary>
	public static int DecrementNonNegative(int value)
	{
		if (value == 0)
		{
			return 0;
		}

		return value - 1;
	}

	/// <summary>
	/// Writes a prefix code: 1 becomes "0", 2 becomes "10", and 3 to 5 become "11" followed by
	/// value-3 in 2 bits.
	/// </summary>
	public void WriteEncodedValue(int value)
	{
		if (value == 1)
		{
			WriteBit(0);
			return;
		}
		if (value == 2)
		{
			WriteBit(1);
			WriteBit(0);
			return;
		}
		WriteBit(1);
		WriteBit(1);
		if (value <= 5)
		{
			WriteBits(value - 3, 2);
			return;
		}
		// Because value-3 is at most 2, the 2-bit field never holds 3, so these two extra ones
		// mark values above 5; values 6 to 36 then store value-6 (0 to 30) in 5 bits.
		WriteBit(1);
		WriteBit(1);
		if (value <= 36)
		{
			WriteBits(value - 6, 5);
			return;
		}
		// Five ones, a pattern that the 5-bit field never holds, introduce value-37 in 7 bits,
		// which fits values up to 164; for example, 40 writes nine ones and then 3.
		WriteBit(1);
		WriteBit(1);
		WriteBit(1);
		WriteBit(1);
		WriteBit(1);
		WriteBits(value - 37, 7);
	}
}
