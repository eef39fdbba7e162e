using System;
using System.Drawing;

/// <summary>
/// Tier-1 decoder of the JPEG 2000 code blocks: runs the coding passes of one code block through
/// the MQ decoder and writes its coefficients into the subband.
/// </summary>
internal class CodeBlockDecoder : BlockDecoderBase, IVisitor
{
	private readonly BitPlaneCoder coder;

	internal CodeBlockDecoder(BitPlaneCoder coder) {
		this.coder = coder;
	}

	public void Visit(RegionSlice block) {
		TrellisBlock lattice = block.Owner;
		Resolution tile = lattice.Parameters;
		this.bandType = lattice.Variant;
		int layer = lattice.Row;
		int component = lattice.Column;
		int phase = lattice.Depth;
		if (block.Sum() == 0) {
			return;
		}
		Rectangle bounds = tile.GetBlockRegion(layer, component, phase, block.X, block.Y, this.bandType);
		int width = bounds.Width;
		int height = bounds.Height;
		BitContext runLengthContext = null;
		BitContext uniformContext = null;
		BitContext[] contexts = null;
		int shift = 0;
		if (tile.CodingStyleFor(component) != null) {
			shift = tile.CodingStyleFor(component).Kind;
		}
		this.ClearBuffers(width, height);
		// With no data, the buffers are cleared but no coefficients are written for this block.
		if (block.Streams == null || block.Streams.Length == 0) {
			return;
		}
		ArithmeticDecoder decoder = new ArithmeticDecoder(block);
		for (int pass = 0; pass < block.Sum(); pass++) {
			bool bypass = tile.Bands[component].MatchesPattern((uint)pass);
			bool restart = tile.Bands[component].IsEligibleLevel(pass - 1);
			// Probability models start fresh at pass 0, and again for every pass when the band resets
			// the contexts.
			if (pass == 0 || tile.Bands[component].UsesSopMarkers()) {
				CreateContexts(out runLengthContext, out uniformContext, out contexts);
			}
			// When the stream must restart and the switch fails, the pass is skipped entirely.
			// bitPlane is then not updated for it.
			if (pass != 0 && restart && !decoder.LoadNextStream(bypass)) {
				continue;
			}
			// (pass + 2) / 3 is 0 for pass 0 and 1 for passes 1..3, so one cleanup pass starts a
			// plane and the following significance, refinement and cleanup passes share the next
			// plane. With 12 magnitude bit-planes, shift 0 and Cursor 2, pass 0 is plane 9 and passes
			// 1..3 are plane 8.
			this.bitPlane = shift + (tile.Precincts[component].GetMagnitudeBitplanes(tile, layer, component, this.bandType) - 1 - block.Cursor - (pass + 2) / 3);
			// Planes below zero are clamped, so every further pass works at bitValue 1.
			if (this.bitPlane < 0) {
				this.bitPlane = 0;
			}
			this.bitValue = 1u << this.bitPlane;
			// A magnitude of at least 4 * bitValue has been refined in an earlier plane, which
			// selects refinement context 16.
			this.refinementThreshold = this.bitValue << 2;
			uint halfValue = this.bitValue / 2u;
			// Rows are grouped in stripes of four, rounded up. A height of 10 gives 3 stripes.
			int stripeCount = (height + 3) / 4;
			switch (pass % 3) {
				case 0:
					for (int stripe = 0; stripe < stripeCount; stripe++) {
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < width; column++, index++) {
							uint state = this.states[index];
							// When all four rows of this column are already significant, none of
							// them can be coded in this pass, so the whole column is skipped.
							if ((state & SignificantRows) == SignificantRows) {
								continue;
							}
							int startRow = 0;
							bool knownSignificant = false;
							// Run-length mode applies only when every bit in this mask is clear. A
							// false run bit means no row in the column becomes significant here;
							// startRow = 4 then skips the row loop.
							if ((state & 306970623u) == 0u) {
								if (!decoder.DecodeDecision(runLengthContext)) {
									startRow = 4;
								}
								else {
									// A true run bit is followed by two uniform bits giving the
									// first significant row (0..3). That row's significance is
									// implied, so no zero-context bit is decoded for it.
									startRow = decoder.DecodeBits(uniformContext, 2);
									knownSignificant = true;
								}
							}
							// Every state word covers four samples, so a sample's position is
							// index * 4 + row. 1156 state words hold 4624 samples.
							int sample = (index << 2) + startRow;
							for (int row = startRow; row < 4; row++, sample++) {
								// Each state word packs four rows at 3 bits apart, so a row's
								// flags are read by shifting right by row * 3.
								uint rowState = this.states[index] >> row * 3;
								// Rows that are significant, signed or already visited in an
								// earlier pass of this plane are not coded again.
								if ((rowState & (SignificantFlag | SignFlag | VisitedFlag)) != 0u) {
									continue;
								}
								bool significant;
								if (knownSignificant) {
									significant = true;
									// Only the first row after a run hit is implied significant;
									// the following rows decode their own bit.
									knownSignificant = false;
								}
								else {
									significant = decoder.DecodeDecision(contexts[this.GetZeroContext(rowState)]);
								}
								if (!significant) {
									continue;
								}
								// The entry's low 7 bits select the probability model, and bit 7
								// says the decoded sign bit must be inverted. For example, 138
								// uses context 10 with inversion.
								byte signContext = SignContexts[(int)this.GetSignContext(rowState, index, row)];
								bool negative = decoder.DecodeDecision(contexts[signContext & 127]) ^ (signContext >= 128);
								this.SetSignificant(row, index, negative);
								// A newly significant sample starts at the current plane value.
								// Signs holds half of it, which is added on output as a midpoint.
								// At bitPlane 3 this gives 8 + 4 = 12 if no later pass refines it.
								this.Magnitudes[sample] = this.bitValue;
								this.Signs[sample] = halfValue;
							}
						}
					}
					// With segmentation symbols, each cleanup pass ends with a 4-bit uniform marker that
					// must equal 10. Any other value aborts with error 524.
					if (tile.Bands[component].UsesTermination() && decoder.DecodeBits(uniformContext, 4) != 10) {
						throw new WelroVo.DicomException(524);
					}
					break;
				case 1:
					// The buffers are swapped so previousStates keeps the flags from before this
					// pass. Refinement later compares against them.
					uint[] swap = this.states;
					this.states = this.previousStates;
					this.previousStates = swap;
					// This covers all 16 stripes by 64 columns, not just the block's size. The
					// bits outside the block therefore stay consistent with the copy.
					for (int stripe = 0; stripe < 16; stripe++) {
						int index = this.StateIndex(0, stripe);
						for (int column = 0; column < MaxBlockSize; column++) {
							uint previous = this.previousStates[index];
							// Visited bits are cleared for the new plane, and each significant-row
							// bit is copied 16 bits higher into its refined position.
							this.states[index++] = (previous & ~VisitedRows) | (previous & SignificantRows) << 16;
						}
					}
					// In bypass mode, significance and sign are raw bits read through contexts[0],
					// with no context modelling.
					if (bypass) {
						for (int stripe = 0; stripe < stripeCount; stripe++) {
							int index = this.StateIndex(0, stripe);
							for (int column = 0; column < width; column++, index++) {
								if ((this.states[index] & SignificantRows) == SignificantRows) {
									continue;
								}
								int sample = index << 2;
								for (int row = 0; row < 4; row++, sample++) {
									int rowShift = row * 3;
									uint rowState = this.states[index] >> rowShift;
									if ((rowState & (SignificantFlag | SignFlag)) != 0u) {
										continue;
									}
									// Samples with none of these state bits set are left for the
									// cleanup pass and are not visited here.
									if ((rowState & 495u) == 0u) {
										continue;
									}
									// The visited mark is set before decoding, so cleanup skips
									// this sample whether or not it became significant.
									this.states[index] |= VisitedFlag << rowShift;
									if (!decoder.DecodeDecision(contexts[0])) {
										continue;
									}
									bool negative = decoder.DecodeDecision(contexts[0]);
									this.SetSignificant(row, index, negative);
									this.Magnitudes[sample] = this.bitValue;
									this.Signs[sample] = halfValue;
								}
							}
						}
					}
					else {
						for (int stripe = 0; stripe < stripeCount; stripe++) {
							int index = this.StateIndex(0, stripe);
							for (int column = 0; column < width; column++, index++) {
								if ((this.states[index] & SignificantRows) == SignificantRows) {
									continue;
								}
								int sample = index << 2;
								for (int row = 0; row < 4; row++, sample++) {
									int rowShift = row * 3;
									uint rowState = this.states[index] >> rowShift;
									if ((rowState & (SignificantFlag | SignFlag)) != 0u) {
										continue;
									}
									if ((rowState & 495u) == 0u) {
										continue;
									}
									byte zeroContext = this.GetZeroContext(rowState);
									// The zero context is taken before the visited bit is set and
									// uses the unshifted row state.
									this.states[index] |= VisitedFlag << rowShift;
									if (!decoder.DecodeDecision(contexts[zeroContext])) {
										continue;
									}
									byte signContext = SignContexts[(int)this.GetSignContext(rowState, index, row)];
									bool negative = decoder.DecodeDecision(contexts[signContext & 127]) ^ (signContext >= 128);
									this.SetSignificant(row, index, negative);
									this.Magnitudes[sample] = this.bitValue;
									this.Signs[sample] = halfValue;
								}
							}
						}
					}
					break;
				case 2:
					for (int stripe = 0; stripe < stripeCount; stripe++) {
						int index = this.StateIndex(0, stripe);
						int sample = index << 2;
						for (int column = 0; column < width; column++, index++) {
							uint state = this.states[index];
							// Columns with no refined rows advance sample by four so it stays
							// aligned with index.
							if ((state & RefinedRows) == 0u) {
								sample += 4;
								continue;
							}
							// If the state before the last swap already had every row refined, the
							// fixed context 16 is used for the whole column.
							if ((this.previousStates[index] & RefinedRows) == RefinedRows) {
								for (int row = 0; row < 4; row++, sample++, state >>= 3) {
									if ((state & RefinedFlag) == 0u) {
										continue;
									}
									if (decoder.DecodeDecision(contexts[16])) {
										this.Magnitudes[sample] += this.bitValue;
									}
									// Refinement replaces the midpoint with half of the current
									// plane. For example, 12 refined at plane 2 with bit 1 becomes
									// 8 + 4 + 2.
									this.Signs[sample] = halfValue;
								}
							}
							else {
								for (int row = 0; row < 4; row++, sample++, state >>= 3) {
									if ((state & RefinedFlag) == 0u) {
										continue;
									}
									uint magnitude = this.Magnitudes[sample];
									if (decoder.DecodeDecision(contexts[this.GetRefinementContext(state, magnitude)])) {
										this.Magnitudes[sample] = magnitude + this.bitValue;
									}
									this.Signs[sample] = halfValue;
								}
							}
						}
					}
					break;
			}
		}
		if (tile.CodingStyleFor(component) != null) {
			int precision = tile.Precincts[component].GetMagnitudeBitplanes(tile, layer, component, this.bandType);
			// limit is 2^(precision - 1). Only magnitudes at or above it are shifted down by
			// shift; Signs are left unchanged.
			int limit = 1 << precision - 1;
			for (int sample = 0; sample < this.Magnitudes.Length; sample++) {
				if (this.Magnitudes[sample] >= limit) {
					this.Magnitudes[sample] >>= shift;
				}
			}
		}
		this.WriteCoefficients(component, layer, width, height, bounds.Left, bounds.Top, this.bandType, tile);
	}

	private void WriteCoefficients(int component, int level, int width, int height, int left, int top, int band, Resolution tile) {
		// For bands above 0, the resolution index is one higher than for band 0 at the same level.
		int resolution = BitPlaneCoder.GetBandLength(tile, component) - level;
		if (band > 0) {
			resolution++;
		}
		this.coder.AllocateSubbands<int>(component, resolution, BitPlaneCoder.GetBandLength(tile, component), this.coder.Coefficients);
		int[,] target = this.coder.Coefficients[component][resolution][band];
		int stripeCount = (height + 3) / 4;
		for (int stripe = 0; stripe < stripeCount; stripe++) {
			int index = this.StateIndex(0, stripe);
			int firstRow = stripe << 2;
			int lastRow = Math.Min(height, firstRow + 4);
			for (int column = 0; column < width; column++) {
				int sample = index << 2;
				uint state = this.states[index++];
				for (int row = firstRow; row < lastRow; row++) {
					// The output value is the magnitude plus the stored half, negated when the
					// row's sign flag is set.
					ulong magnitude = this.Magnitudes[sample] + this.Signs[sample];
					int sign = (state & SignFlag) != 0u ? -1 : 1;
					// The target is indexed by column first, offset by the block's position in the
					// band.
					target[column + left, row + top] = (int)((long)magnitude * sign);
					sample++;
					state >>= 3;
				}
			}
		}
		// Marks that this block's coefficients now exist in the target band.
		tile.BlockFlags[component][resolution][band] = true;
	}
}
