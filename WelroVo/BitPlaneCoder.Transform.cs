/*
 * Runs one level of a reversible integer lifting wavelet on a component's coefficient planes:
 * TransformLevel goes forward and TransformRows goes back. Both pick planes in
 * Coefficients[component] by index = band length − level + 1. The forward pass reads plane
 * [index−1][0] and writes the four subbands of [index]; the inverse reads [index] and rebuilds
 * [index−1][0]. Forward filters columns into two temporary band buffers, then rows. The inverse
 * undoes rows first, then columns, so each step reverses one forward step exactly.
 */
using System;
using System.Drawing;

internal partial class BitPlaneCoder
{
	/// <summary>
	/// Subband slots 0 and 1 are built from the vertically low rows and slots 2 and 3 from the
	/// vertically high rows; odd slots hold the horizontally high half.
	/// </summary>
	public void TransformLevel(int component, Resolution resolution, int level)
	{
		int[][][,] levels = Coefficients[component];
		resolution.GetPrecinctBounds(component, level);
		Rectangle bounds = resolution.GetPrecinctBounds(component, level + 1);
		int[][,] bands = new int[2][,];
		// Example: with a band length of 5 and level 2, index is 4, so plane [3][0] is split into
		// the subbands of [4].
		int index = GetBandLength(resolution, component) - level + 1;
		LogTiming("Start of FDWT - r=" + level.ToString());
		// Level 0 gets no split, so the method returns before allocating anything.
		if (level == 0)
		{
			return;
		}

		AllocateSubbands<int>(component, index, GetBandLength(resolution, component), Coefficients);
		int lowTop = resolution.GetBlockTop(component, level, 0);
		int lowBottom = resolution.GetBlockBottom(component, level, 0);
		int highTop = resolution.GetBlockTop(component, level, 2);
		int highBottom = resolution.GetBlockBottom(component, level, 2);
		// Each band buffer spans the full precinct width, and its rows count from lowTop or
		// highTop, which is why later reads subtract those tops.
		bands[0] = new int[bounds.Width, lowBottom - lowTop];
		bands[1] = new int[bounds.Width, highBottom - highTop];
		int[,] source = levels[index - 1][0];
		int[,] low = bands[0];
		int[,] high = bands[1];

		if (bounds.Height != 1)
		{
			// Predict step: each odd row becomes source minus the floored mean of its two even
			// neighbours. The + is applied before >>, and for negative sums the shift floors, so
			// (−3) >> 1 gives −2.
			for (int row = bounds.Top / 2; row < bounds.Bottom / 2; row++)
			{
				// Neighbour rows that fall outside the precinct are mirrored back inside it by
				// MirrorIndex.
				int above = MirrorIndex(row * 2, bounds.Top, bounds.Bottom);
				int below = MirrorIndex(row * 2 + 2, bounds.Top, bounds.Bottom);
				for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
				{
					high[x, row - highTop] = source[column, row * 2 + 1] - (source[column, above] + source[column, below] >> 1);
				}
			}

			// Update step must follow predict because it reads the finished high rows. For row 3,
			// previous is 5/2 = 2 and next is 7/2 = 3, so the low row uses high rows 2 and 3,
			// offset by highTop.
			for (int row = (bounds.Top + 1) / 2; row < (bounds.Bottom + 1) / 2; row++)
			{
				int target = MirrorIndex(row * 2, bounds.Top, bounds.Bottom) / 2;
				int previous = MirrorIndex(row * 2 - 1, bounds.Top, bounds.Bottom) / 2;
				int next = MirrorIndex(row * 2 + 1, bounds.Top, bounds.Bottom) / 2;
				for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
				{
					low[x, target - lowTop] = source[column, row * 2] + (high[x, previous - highTop] + high[x, next - highTop] + 2 >> 2);
				}
			}
		}
		else
		{
			// A one-row precinct has no neighbours to filter with. An odd position goes to high,
			// doubled, and an even one is copied to low; TransformRows halves the doubled value.
			for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
			{
				if (bounds.Top % 2 == 1)
				{
					high[x, 0] = source[column, bounds.Top] * 2;
				}
				else
				{
					low[x, 0] = source[column, bounds.Top];
				}
			}
		}

		LogTiming("Middle of FDWT");
		for (int band = 0; band < 2; band++)
		{
			int rowStart = resolution.GetBlockTop(component, level, band * 2);
			int rowEnd = resolution.GetBlockBottom(component, level, band * 2);
			int lowLeft = resolution.GetBlockLeft(component, level, band * 2);
			int lowRight = resolution.GetBlockRight(component, level, band * 2);
			int highLeft = resolution.GetBlockLeft(component, level, band * 2 + 1);
			int highRight = resolution.GetBlockRight(component, level, band * 2 + 1);
			int[,] input = bands[band];
			int[,] lowOut = levels[index][band * 2];
			int[,] highOut = levels[index][band * 2 + 1];
			// Offset turns absolute interleaved columns into buffer columns. For example, lowLeft
			// 3 and highLeft 2 give min(6, 5) = 5, so column 5 lands at index 0.
			int offset = Math.Min(lowLeft * 2, highLeft * 2 + 1);

			if (bounds.Width != 1)
			{
				// Horizontal predict writes straight into highOut; the update loop below then
				// reads those values.
				for (int column = highLeft; column < highRight; column++)
				{
					int left = MirrorIndex(column * 2, bounds.Left, bounds.Right);
					int right = MirrorIndex(column * 2 + 2, bounds.Left, bounds.Right);
					for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
					{
						highOut[column, row] = input[column * 2 + 1 - offset, y] - (input[left - offset, y] + input[right - offset, y] >> 1);
					}
				}

				for (int column = lowLeft; column < lowRight; column++)
				{
					int target = MirrorIndex(column * 2, bounds.Left, bounds.Right) / 2;
					int previous = MirrorIndex(column * 2 - 1, bounds.Left, bounds.Right) / 2;
					int next = MirrorIndex(column * 2 + 1, bounds.Left, bounds.Right) / 2;
					for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
					{
						lowOut[target, row] = input[column * 2 - offset, y] + (highOut[previous, row] + highOut[next, row] + 2 >> 2);
					}
				}
			}
			else
			{
				// A one-column precinct uses the same parity rule as the one-row case.
				for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
				{
					if (bounds.Left % 2 == 1)
					{
						highOut[highLeft, row] = input[0, y] * 2;
					}
					else
					{
						lowOut[lowLeft, row] = input[0, y];
					}
				}
			}
		}

		LogTiming("End of FDWT");
	}

	/// <summary>
	/// Inverse of TransformLevel for one level. It returns false when the level is 0 or no subband
	/// of this level is flagged, and true once plane [index−1][0] has been rebuilt.
	/// </summary>
	public bool TransformRows(int component, Resolution resolution, int level)
	{
		int[][][,] levels = Coefficients[component];
		resolution.GetPrecinctBounds(component, level);
		Rectangle bounds = resolution.GetPrecinctBounds(component, level + 1);
		int[][,] bands = new int[2][,];
		int index = GetBandLength(resolution, component) - level + 1;
		if (level == 0)
		{
			return false;
		}

		if (!resolution.BlockFlags[component][index][0]
			&& !resolution.BlockFlags[component][index][1]
			&& !resolution.BlockFlags[component][index][2]
			&& !resolution.BlockFlags[component][index][3])
		{
			return false;
		}

		// The flags of this level are cleared and the rebuilt plane is flagged, so a call for the
		// next level finds its input marked.
		for (int subband = 0; subband < 4; subband++)
		{
			resolution.BlockFlags[component][index][subband] = false;
		}

		resolution.BlockFlags[component][index - 1][0] = true;
		AllocateSubbands<int>(component, index - 1, GetBandLength(resolution, component), Coefficients);

		for (int band = 0; band < 2; band++)
		{
			int rowStart = resolution.GetBlockTop(component, level, band * 2);
			int rowEnd = resolution.GetBlockBottom(component, level, band * 2);
			int lowLeft = resolution.GetBlockLeft(component, level, band * 2);
			int lowRight = resolution.GetBlockRight(component, level, band * 2);
			int highLeft = resolution.GetBlockLeft(component, level, band * 2 + 1);
			int highRight = resolution.GetBlockRight(component, level, band * 2 + 1);
			bands[band] = new int[bounds.Width, rowEnd - rowStart];
			int[,] output = bands[band];
			int[,] lowIn = levels[index][band * 2];
			int[,] highIn = levels[index][band * 2 + 1];
			int offset = Math.Min(lowLeft * 2, highLeft * 2 + 1);

			if (bounds.Width != 1)
			{
				// The update is undone first. Each even sample gets back the exact rounded term
				// the forward pass added, which needs only highIn.
				for (int column = lowLeft; column < lowRight; column++)
				{
					int source = MirrorIndex(column * 2, bounds.Left, bounds.Right) / 2;
					int previous = MirrorIndex(column * 2 - 1, bounds.Left, bounds.Right) / 2;
					int next = MirrorIndex(column * 2 + 1, bounds.Left, bounds.Right) / 2;
					for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
					{
						output[column * 2 - offset, y] = lowIn[source, row] - (highIn[previous, row] + highIn[next, row] + 2 >> 2);
					}
				}

				// The predict is undone second, because it reads the even samples that the loop
				// above has just written into output.
				for (int column = highLeft; column < highRight; column++)
				{
					int left = MirrorIndex(column * 2, bounds.Left, bounds.Right);
					int right = MirrorIndex(column * 2 + 2, bounds.Left, bounds.Right);
					for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
					{
						output[column * 2 + 1 - offset, y] = highIn[column, row] + (output[left - offset, y] + output[right - offset, y] >> 1);
					}
				}
			}
			else
			{
				for (int y = 0, row = rowStart; row < rowEnd; y++, row++)
				{
					// Halving reverses the doubling that the forward pass applies to a lone odd
					// sample.
					output[0, y] = bounds.Left % 2 == 1 ? highIn[highLeft, row] / 2 : lowIn[lowLeft, row];
				}
			}
		}

		int lowTop = resolution.GetBlockTop(component, level, 0);
		int lowBottom = resolution.GetBlockBottom(component, level, 0);
		int highTop = resolution.GetBlockTop(component, level, 2);
		resolution.GetBlockBottom(component, level, 2);
		int[,] target = levels[index - 1][0];
		int[,] low = bands[0];
		int[,] high = bands[1];

		if (bounds.Height != 1)
		{
			// The vertical inverse keeps the same order: first even rows from low and high, then
			// odd rows from the rebuilt even rows.
			for (int row = (bounds.Top + 1) / 2; row < (bounds.Bottom + 1) / 2; row++)
			{
				int source = MirrorIndex(row * 2, bounds.Top, bounds.Bottom) / 2;
				int previous = MirrorIndex(row * 2 - 1, bounds.Top, bounds.Bottom) / 2;
				int next = MirrorIndex(row * 2 + 1, bounds.Top, bounds.Bottom) / 2;
				for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
				{
					target[column, row * 2] = low[x, source - lowTop] - (high[x, previous - highTop] + high[x, next - highTop] + 2 >> 2);
				}
			}

			for (int row = bounds.Top / 2; row < bounds.Bottom / 2; row++)
			{
				int above = MirrorIndex(row * 2, bounds.Top, bounds.Bottom);
				int below = MirrorIndex(row * 2 + 2, bounds.Top, bounds.Bottom);
				for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
				{
					target[column, row * 2 + 1] = high[x, row - highTop] + (target[column, above] + target[column, below] >> 1);
				}
			}
		}
		else
		{
			for (int x = 0, column = bounds.Left; column < bounds.Right; x++, column++)
			{
				// A one-row precinct restores its single row by the same parity rule.
				target[column, bounds.Top] = bounds.Top % 2 == 1 ? high[x, 0] / 2 : low[x, 0];
			}
		}

		return true;
	}
}
