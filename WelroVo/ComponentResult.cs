using System;
using System.Drawing;
using System.IO;

/// <summary>
/// Tier-1 encoder of the JPEG 2000 code blocks: codes the bit-planes of one code block through the
/// MQ coder, pass by pass in the order CodeBlockDecoder reads them, and records for each pass the
/// bytes written so far and the distortion it removes, for the rate allocation.
/// </summary>
internal class ComponentResult : BlockDecoderBase, IVisitor
{
	private readonly BitPlaneCoder coder;
	private readonly bool[] negative = new bool[4624];

	internal ComponentResult(BitPlaneCoder coder)
	{
		this.coder = coder;
	}

	public void Visit(RegionSlice block)
	{
		TrellisBlock lattice = block.Owner;
		Resolution tile = lattice.Parameters;
		this.bandType = lattice.Variant;
		int layer = lattice.Row;
		int component = lattice.Column;
		Rectangle bounds = tile.GetBlockRegion(layer, component, lattice.Depth, block.X, block.Y, this.bandType);
		int width = bounds.Width;
		int height = bounds.Height;
		this.ClearBuffers(width, height);
		block.Source = new MemoryStream();
		block.Step = 0;
		block.Index = 0;
		if (width == 0 || height == 0)
		{
			return;
		}

		// Band 0 of level 0 is the last low band; the bands of a higher level sit one index up.
		int resolution = BitPlaneCoder.GetBandLength(tile, component) - layer;
		if (this.bandType > 0)
		{
			resolution++;
		}
		int[,] source = this.coder.Coefficients[component][resolution][this.bandType];
		uint maximum = 0;
		int stripeCount = (height + 3) / 4;
		for (int stripe = 0; stripe < stripeCount; stripe++)
		{
			int index = this.StateIndex(0, stripe);
			for (int column = 0; column < width; column++, index++)
			{
				for (int row = stripe * 4; row < Math.Min(height, stripe * 4 + 4); row++)
				{
					int value = source[column + bounds.Left, row + bounds.Top];
					int sample = (index << 2) + row - stripe * 4;
					this.Magnitudes[sample] = (uint)Math.Abs(value);
					this.negative[sample] = value < 0;
					maximum = Math.Max(maximum, this.Magnitudes[sample]);
				}
			}
		}
		block.Step = (int)maximum;
		if (maximum == 0)
		{
			return;
		}

		// One cleanup pass for the top bit-plane and three passes for each plane below it.
		int planes = DicomHelpers.Log2Int((int)maximum) + 1;
		block.Index = 3 * planes - 2;
		block.Totals = new int[block.Index];
		block.Weights = new double[block.Index];
		double norm = this.GetBandNorm(layer, component, this.bandType, tile);
		RangeEncoder encoder = new RangeEncoder(block.Source);
		BitContext runLengthContext;
		BitContext uniformContext;
		BitContext[] contexts;
		CreateContexts(out runLengthContext, out uniformContext, out contexts);
		for (int pass = 0; pass < block.Index; pass++)
		{
			this.bitPlane = planes - 1 - (pass + 2) / 3;
			this.bitValue = 1u << this.bitPlane;
			this.refinementThreshold = this.bitValue << 2;
			double gain = 0;
			switch (pass % 3)
			{
				case 0:
					for (int stripe = 0; stripe < stripeCount; stripe++)
					{
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < width; column++, index++)
						{
							uint state = this.states[index];
							if ((state & SignificantRows) == SignificantRows)
							{
								continue;
							}
							int startRow = 0;
							bool knownSignificant = false;
							if ((state & 306970623u) == 0u)
							{
								// Run mode: one bit says whether any of the four rows becomes
								// significant, and two uniform bits give the first that does.
								int first = 0;
								while (first < 4 && (this.Magnitudes[(index << 2) + first] & this.bitValue) == 0)
								{
									first++;
								}
								encoder.EncodeBit(runLengthContext, first < 4);
								if (first < 4)
								{
									encoder.EncodeDirectBits(uniformContext, (uint)first, 2);
									knownSignificant = true;
								}
								startRow = first;
							}
							int sample = (index << 2) + startRow;
							for (int row = startRow; row < 4; row++, sample++)
							{
								uint rowState = this.states[index] >> row * 3;
								if ((rowState & (SignificantFlag | SignFlag | VisitedFlag)) != 0u)
								{
									continue;
								}
								bool significant = (this.Magnitudes[sample] & this.bitValue) != 0;
								if (knownSignificant)
								{
									knownSignificant = false;
								}
								else
								{
									encoder.EncodeBit(contexts[this.GetZeroContext(rowState)], significant);
								}
								if (significant)
								{
									gain += this.CodeSign(encoder, contexts, rowState, index, row, sample);
								}
							}
						}
					}
					if (tile.Bands[component].UsesTermination())
					{
						encoder.EncodeDirectBits(uniformContext, 10, 4);
					}
					break;
				case 1:
					// The flags before this plane are kept for the refinement contexts, as the
					// decoder keeps them.
					uint[] swap = this.states;
					this.states = this.previousStates;
					this.previousStates = swap;
					for (int stripe = 0; stripe < 16; stripe++)
					{
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < MaxBlockSize; column++)
						{
							uint previous = this.previousStates[index];
							this.states[index++] = (previous & ~VisitedRows) | (previous & SignificantRows) << 16;
						}
					}
					for (int stripe = 0; stripe < stripeCount; stripe++)
					{
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < width; column++, index++)
						{
							if ((this.states[index] & SignificantRows) == SignificantRows)
							{
								continue;
							}
							int sample = index << 2;
							for (int row = 0; row < 4; row++, sample++)
							{
								int rowShift = row * 3;
								uint rowState = this.states[index] >> rowShift;
								// Only samples with a significant neighbour are coded in this pass.
								if ((rowState & (SignificantFlag | SignFlag)) != 0u || (rowState & 495u) == 0u)
								{
									continue;
								}
								byte zeroContext = this.GetZeroContext(rowState);
								this.states[index] |= VisitedFlag << rowShift;
								bool significant = (this.Magnitudes[sample] & this.bitValue) != 0;
								encoder.EncodeBit(contexts[zeroContext], significant);
								if (significant)
								{
									gain += this.CodeSign(encoder, contexts, rowState, index, row, sample);
								}
							}
						}
					}
					break;
				case 2:
					for (int stripe = 0; stripe < stripeCount; stripe++)
					{
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < width; column++, index++)
						{
							uint state = this.states[index];
							int sample = index << 2;
							for (int row = 0; row < 4; row++, sample++, state >>= 3)
							{
								if ((state & RefinedFlag) == 0u)
								{
									continue;
								}
								uint magnitude = this.Magnitudes[sample];
								// The context sees only the bits above this plane, as decoded so far.
								uint known = magnitude & ~(this.bitValue * 2 - 1);
								encoder.EncodeBit(contexts[this.GetRefinementContext(state, known)], (magnitude & this.bitValue) != 0);
								gain += Improvement(magnitude, known + this.bitValue, (magnitude & ~(this.bitValue - 1)) + this.bitValue / 2);
							}
						}
					}
					break;
			}
			block.Weights[pass] = gain * norm;
			block.Totals[pass] = (int)block.Source.Length;
		}
		encoder.Flush();
		block.Totals[block.Index - 1] = (int)block.Source.Length;
		block.Source.Position = 0;
	}

	/// <summary>
	/// Codes the sign of a sample that became significant at this plane and marks it; returns the
	/// distortion removed.
	/// </summary>
	private double CodeSign(RangeEncoder encoder, BitContext[] contexts, uint rowState, int index, int row, int sample)
	{
		byte signContext = SignContexts[(int)this.GetSignContext(rowState, index, row)];
		encoder.EncodeBit(contexts[signContext & 127], this.negative[sample] ^ (signContext >= 128));
		this.SetSignificant(row, index, this.negative[sample]);
		return Improvement(this.Magnitudes[sample], 0, (this.Magnitudes[sample] & ~(this.bitValue - 1)) + this.bitValue / 2);
	}

	/// <summary>
	/// Squared error removed when the reconstruction of magnitude moves from before to after.
	/// </summary>
	private static double Improvement(uint magnitude, uint before, uint after)
	{
		double oldError = (double)magnitude - before;
		double newError = (double)magnitude - after;
		return oldError * oldError - newError * newError;
	}

	/// <summary>
	/// At a nonzero level, a clear bit 0 of band + 1 lowers the horizontal level and a clear bit 1
	/// lowers the vertical level. The band norm is the product of the two level norms.
	/// </summary>
	private double GetBandNorm(int level, int component, int band, Resolution tile)
	{
		int horizontalLevel = level;
		int verticalLevel = level;
		if (level != 0)
		{
			if ((band + 1 & 1) == 0)
			{
				horizontalLevel--;
			}
			if ((band + 1 & 2) == 0)
			{
				verticalLevel--;
			}
		}
		return this.GetLevelNorm(horizontalLevel, component, tile) * this.GetLevelNorm(verticalLevel, component, tile);
	}

	/// <summary>
	/// Level 0 uses a closed form in size = 2^v. Other levels sum squared terms over count = 2^(v -
	/// level + 1) steps, double the sum and add 0.5625.
	/// </summary>
	private double GetLevelNorm(int level, int component, Resolution tile)
	{
		double size = 1 << BitPlaneCoder.GetBandLength(tile, component);
		if (level == 0)
		{
			return size * (size + 1d) * (2d * size + 1d) / (3d * size * size) - 1d;
		}
		double result = 0d;
		int count = 2 << BitPlaneCoder.GetBandLength(tile, component) - level;
		for (int i = 1; i <= count; i++)
		{
			double term = -0.25 * i / count;
			result += term * term;
		}
		for (int i = 1; i < count / 2; i++)
		{
			double term = -0.25 + 2d * i / count;
			result += term * term;
		}
		result *= 2d;
		result += 0.5625;
		return result;
	}
}
