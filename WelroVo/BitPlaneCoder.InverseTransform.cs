using System;
using WelroVo.Internal;

/// <summary>
/// Inverse wavelet transform of the decoded code blocks.
/// </summary>
internal partial class BitPlaneCoder
{
	/// <summary>
	/// Runs the inverse transform of every tile and component down to the requested zoom; true
	/// when any level changed.
	/// </summary>
	private bool InverseTransform(bool prepare, PixelRequest request)
	{
		bool changed = false;
		int minimumLength = GetMinimumCodeLength(request.Zoom);
		foreach (Resolution tile in tiles)
		{
			for (int component = 0; component < Layout.ComponentCount; component++)
			{
				int levels = GetBandLength(tile, component) + 1 - minimumLength;
				// The reversible 5/3 transform stays in integers; the 9/7 one goes through the
				// scaled float coefficients.
				if (tile.Bands[component].WaveletKind == 1)
				{
					for (int level = 0; level < levels; level++)
					{
						if (prepare)
						{
							AllocateSubbands(component, levels - level - 1, levels - 1, Coefficients);
						}
						// The non-short-circuit OR runs every level even after a change is found.
						changed = changed | TransformRows(component, tile, level);
					}
				}
				else
				{
					for (int level = 0; level < levels; level++)
					{
						CopyIntToFloat(component, level, tile);
						changed = changed | TryReconstructLevel(component, tile, level);
					}
					CopyFloatToInt(component, levels - 1, tile);
				}
			}
		}
		return changed;
	}

	/// <summary>
	/// Places the subbands of each level side by side in the level above without transforming
	/// them (the "NoIDWT" override).
	/// </summary>
	private void CopyWithoutTransform(PixelRequest request)
	{
		int minimumLength = GetMinimumCodeLength(request.Zoom);
		foreach (Resolution tile in tiles)
		{
			for (int component = 0; component < Layout.ComponentCount; component++)
			{
				int levels = GetBandLength(tile, component) + 1 - minimumLength;
				for (int level = 1; level < levels; level++)
				{
					int target = GetBandLength(tile, component) - level + 1;
					AllocateSubbands(component, target - 1, GetBandLength(tile, component), Coefficients);
					for (int band = 0; band < 4; band++)
					{
						int width = tile.GetBlockRight(component, level, 0);
						int height = tile.GetBlockBottom(component, level, 0);
						// Odd bands go to the right half and bands 2 and 3 to the lower half.
						int offsetX = (band & 1) > 0 ? width : 0;
						int offsetY = (band & 2) > 0 ? height : 0;
						for (int x = tile.GetBlockLeft(component, level, band); x < tile.GetBlockRight(component, level, band); x++)
						{
							for (int y = tile.GetBlockTop(component, level, band); y < tile.GetBlockBottom(component, level, band); y++)
							{
								Coefficients[component][target - 1][0][x + offsetX, y + offsetY] = Coefficients[component][target][band][x, y];
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Dequantizes the subbands of one level into the float coefficients.
	/// </summary>
	internal void CopyIntToFloat(int component, int level, Resolution tile)
	{
		LogTiming("Start of CopyIntToFloat");
		// Extra exponent bits of bands 0 to 3; band 3 is high-pass in both directions.
		int[] bandGains = { 0, 1, 1, 2 };
		// Level 0 holds only band 0; every other level holds bands 1 to 3.
		int lastBand = level == 0 ? 0 : 3;
		int baseExponent = Layout.GetBitDepth(component);
		int depth = GetBandLength(tile, component) - level;
		if (level != 0)
		{
			depth++;
		}
		AllocateSubbands(component, depth, GetBandLength(tile, component), Coefficients2);
		for (int band = level == 0 ? 0 : 1; band <= lastBand; band++)
		{
			if (!tile.BlockFlags[component][depth][band])
			{
				continue;
			}
			int exponent = baseExponent + bandGains[band];
			Band2 quantization = tile.Precincts[component];
			// Step size 2^(exponent - quantExponent) * (1 + mantissa / 2048).
			float scale = (float)Math.Pow(2.0, exponent - quantization.GetExponent(tile, level, component, band)) * (1 + quantization.GetMantissa(tile, level, component, band) / 2048.0f);
			float[,] target = Coefficients2[component][depth][band];
			int[,] source = Coefficients[component][depth][band];
			for (int x = tile.GetBlockLeft(component, level, band); x < tile.GetBlockRight(component, level, band); x++)
			{
				for (int y = tile.GetBlockTop(component, level, band); y < tile.GetBlockBottom(component, level, band); y++)
				{
					target[x, y] = source[x, y] * scale;
				}
			}
		}
		LogTiming("End of CopyIntToFloat");
	}

	internal void CopyFloatToInt(int component, int level, Resolution tile)
	{
		LogTiming("Start of CopyFloatToInt");
		int depth = GetBandLength(tile, component) - level;
		AllocateSubbands(component, depth, GetBandLength(tile, component), Coefficients);
		for (int x = tile.PrecinctLeftAt(component, level + 1); x < tile.PrecinctRightAt(component, level + 1); x++)
		{
			for (int y = tile.PrecinctTopAt(component, level + 1); y < tile.PrecinctBottomAt(component, level + 1); y++)
			{
				// The cast truncates toward zero.
				Coefficients[component][depth][0][x, y] = (int)Coefficients2[component][depth][0][x, y];
			}
		}
		// Band 0 at this depth is converted, so CopyIntToFloat skips it.
		tile.BlockFlags[component][depth][0] = false;
		LogTiming("End of CopyFloatToInt");
	}
}
