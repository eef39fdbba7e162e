/*
 * Run-length encodes a stack of slices along three different line orders (runs along x, y or z)
 * after mapping each voxel through a lookup table. Each encoder writes codes and nonzero payload
 * bytes into the shared CodeBuffer and Payload from position 0, records (code, payload) start
 * offsets per block and per line, then copies the used prefixes into its own exact-size arrays.
 * Because the scratch buffers are reused, each encoding must finish its copy before the next one
 * starts. The byte and 16-bit x-axis encoders fill the same output fields, so whichever runs later
 * replaces the other. BuildPermutedViews asks ResampleVolume for two axis-permuted copies of
 * RawData.
 */
namespace WelroVo {
	public partial class DicomVolume {
		/// <summary>
		/// Run-length encodes the volume along the x axis, after mapping each voxel through the
		/// lookup table. Per line, code bytes come in pairs (zero run, nonzero run), starting
		/// with a zero run that may be 0. Nonzero bytes go to Payload. Example: mapped 0,0,5,7,0
		/// gives codes 2,2,1,0 and payload 5,7.
		/// </summary>
		private void EncodeRleByteSlices(byte[] lookup) {
			// runLength is a byte, so a run can count at most 255; the > 254 checks below split
			// longer runs before the counter would wrap to 0.
			byte runLength = 1, mapped = 0;
			bool inZeroRun = false;
			int width = Dimensions[0];
			// codePos and payloadPos are running write positions in CodeBuffer and Payload across the whole
			// volume. Both buffers must be large enough for the worst case.
			int column = 0, slice = 0, codeIndex = 0, payloadIndex = 0, payloadPos, codePos;
			payloadPos = codePos = 0;
			int row;
			// AxisCountsX keeps line length, lines per slice and slice count in this encoding's
			// order; for x runs that is Dimensions unchanged.
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			// LineLengthsA holds one interleaved (code, payload) start pair per slice;
			// LineLengthsB holds one pair per row of every slice, indexed by slice * rows + row.
			LineLengthsA = new int[AxisCountsX[2] * 2];
			LineLengthsB = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			byte[] pixels;

			for (slice = 0; slice < AxisCountsX[2]; ++slice) {
				pixels = Slices[slice].BytePixels;
				// Taken before any row is coded, so the pair points at this slice's first code and
				// payload byte. An all-zero slice still advances codePos but leaves payloadPos
				// unchanged.
				LineLengthsA[slice * 2] = codePos;
				LineLengthsA[slice * 2 + 1] = payloadPos;
				for (row = 0; row < AxisCountsX[1]; ++row) {
					// Every line opens in a zero run of length 0, so a line starting with a
					// nonzero voxel still begins with code 0 and the zero/nonzero alternation is
					// fixed at each line start.
					inZeroRun = true;
					runLength = 0;
					// Records where this line starts in both streams, so a renderer can jump
					// straight to this row of this slice.
					LineLengthsB[(slice * AxisCountsX[1] + row) * 2] = codePos;
					LineLengthsB[(slice * AxisCountsX[1] + row) * 2 + 1] = payloadPos;
					for (column = 0; column < AxisCountsX[0]; ++column) {
						// The byte pixel indexes the lookup, so lookup needs 256 entries here; a
						// mapped 0 counts as empty and is never stored in Payload.
						mapped = lookup[pixels[row * width + column]];
						if (inZeroRun) {
							if (mapped == 0) {
								// A zero run already at 255 is closed as 255 plus an empty nonzero
								// run 0, and the current voxel starts a new zero run of 1.
								// Example: 300 zeros code as 255,0,45,0.
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
								}
								else {
									++runLength;
								}
							}
							else {
								// Closes the zero run; the current voxel opens the nonzero run at
								// 1 and its value goes straight to Payload.
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								Payload[payloadPos] = mapped;
								++payloadPos;
								inZeroRun = false;
							}
						}
						else {
							if (mapped != 0) {
								// A full nonzero run of 255 is closed with 255 and an empty zero
								// run 0; the voxel that overflowed it still goes to Payload as the
								// first of a new nonzero run.
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
								else {
									++runLength;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
							}
							else {
								// The payload bytes of the nonzero run are already written, so
								// only its count is emitted.
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								inZeroRun = true;
							}
						}
					}
					// Closes the line so its codes form whole pairs: a trailing zero run gets a
					// nonzero run of 0 after it, while a trailing nonzero run completes its pair.
					// The run lengths of a line therefore sum to the line length, and an empty
					// line gives 0,0.
					if (inZeroRun) {
						CodeBuffer[codePos] = runLength;
						++codePos;
						CodeBuffer[codePos] = 0;
						++codePos;
					}
					else {
						CodeBuffer[codePos] = runLength;
						++codePos;
					}
				}
			}
			// CodeBuffer and Payload are reused by every encoder from position 0, so only the used
			// prefixes are copied out before another encoding overwrites them.
			CodeBytesA = new byte[codePos];
			PackedPlaneA = new byte[payloadPos];
			for (codeIndex = 0; codeIndex < codePos; codeIndex++) {
				CodeBytesA[codeIndex] = CodeBuffer[codeIndex];
			}
			for (payloadIndex = 0; payloadIndex < payloadPos; payloadIndex++) {
				PackedPlaneA[payloadIndex] = Payload[payloadIndex];
			}
			// EncodedSize is added to rather than set, so it totals the sizes of every encoding
			// run on this volume.
			EncodedSize += payloadPos + codePos;
		}
		/// <summary>
		/// Encodes with runs along the y axis (Dimensions[1]). Each line is one column within
		/// a slice, and the outer loop walks x. The code and payload format is the same as the
		/// x-axis encoding.
		/// </summary>
		private void EncodeRleWordSlicesB(byte[] lookup) {
			byte runLength = 1, mapped = 0;
			bool inZeroRun = false;
			ushort[] pixels;
			int width = Dimensions[0];
			int row = 0, column = 0, codeIndex = 0, payloadIndex = 0, payloadPos, codePos;
			payloadPos = codePos = 0;
			int slice;
			// AxisCountsZ lists line length (Dimensions[1]), lines per block (Dimensions[2]) and
			// block count (Dimensions[0]), so each block is one x column across all slices.
			AxisCountsZ[0] = Dimensions[1];
			AxisCountsZ[1] = Dimensions[2];
			AxisCountsZ[2] = Dimensions[0];
			// SegmentOffsetsF has a (code, payload) start pair per column; BlockOffsetsF one per
			// column and slice, indexed by column * slices + slice.
			SegmentOffsetsF = new int[AxisCountsZ[2] * 2];
			BlockOffsetsF = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];

			for (column = 0; column < AxisCountsZ[2]; ++column) {
				SegmentOffsetsF[column * 2] = codePos;
				SegmentOffsetsF[column * 2 + 1] = payloadPos;
				for (slice = 0; slice < AxisCountsZ[1]; ++slice) {
					// Each line runs down one column of this slice, so consecutive voxels sit a
					// whole row stride apart; the 16-bit value indexes the lookup, which must
					// cover every value present.
					pixels = Slices[slice].UShortPixels;
					inZeroRun = true;
					runLength = 0;
					BlockOffsetsF[(column * AxisCountsZ[1] + slice) * 2] = codePos;
					BlockOffsetsF[(column * AxisCountsZ[1] + slice) * 2 + 1] = payloadPos;
					for (row = 0; row < AxisCountsZ[0]; ++row) {
						// Element (row, column) of the slice, with row stride Dimensions[0].
						mapped = lookup[pixels[row * width + column]];
						if (inZeroRun) {
							if (mapped == 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
								}
								else {
									++runLength;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								Payload[payloadPos] = mapped;
								++payloadPos;
								inZeroRun = false;
							}
						}
						else {
							if (mapped != 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
								else {
									++runLength;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								inZeroRun = true;
							}
						}
					}
					if (inZeroRun) {
						CodeBuffer[codePos] = runLength;
						++codePos;
						CodeBuffer[codePos] = 0;
						++codePos;
					}
					else {
						CodeBuffer[codePos] = runLength;
						++codePos;
					}
				}
			}
			// Results of the y-run encoding go to CodeBytesC and PackedPlaneC.
			CodeBytesC = new byte[codePos];
			PackedPlaneC = new byte[payloadPos];
			for (codeIndex = 0; codeIndex < codePos; codeIndex++) {
				CodeBytesC[codeIndex] = CodeBuffer[codeIndex];
			}
			for (payloadIndex = 0; payloadIndex < payloadPos; payloadIndex++) {
				PackedPlaneC[payloadIndex] = Payload[payloadIndex];
			}
			EncodedSize += payloadPos + codePos;
		}
		/// <summary>
		/// Encodes with runs across slices (z axis). Each line is the voxel at one row and column
		/// traced through every slice.
		/// </summary>
		private void EncodeRleWordSlicesC(byte[] lookup) {
			byte runLength = 1, mapped = 0;
			bool inZeroRun = false;
			int width = Dimensions[0];
			int slice = 0, row = 0, codeIndex = 0, payloadIndex = 0, payloadPos, codePos;
			payloadPos = codePos = 0;
			int column;
			// Line length is the slice count, lines per block are columns and blocks are rows, so
			// each block is one image row traced through the whole stack.
			AxisCountsY[0] = Dimensions[2];
			AxisCountsY[1] = Dimensions[0];
			AxisCountsY[2] = Dimensions[1];
			// SegmentOffsetsE has a start pair per row; BlockOffsetsE one per row and column,
			// indexed by row * columns + column.
			SegmentOffsetsE = new int[AxisCountsY[2] * 2];
			BlockOffsetsE = new int[AxisCountsY[2] * 2 * AxisCountsY[1]];

			ushort[] pixels;

			for (row = 0; row < AxisCountsY[2]; ++row) {
				SegmentOffsetsE[row * 2] = codePos;
				SegmentOffsetsE[row * 2 + 1] = payloadPos;
				for (column = 0; column < AxisCountsY[1]; ++column) {
					inZeroRun = true;
					runLength = 0;
					BlockOffsetsE[(row * AxisCountsY[1] + column) * 2] = codePos;
					BlockOffsetsE[(row * AxisCountsY[1] + column) * 2 + 1] = payloadPos;
					for (slice = 0; slice < AxisCountsY[0]; ++slice) {
						// The slice array is fetched for every voxel because consecutive voxels of
						// a z line lie in different slices.
						pixels = Slices[slice].UShortPixels;
						mapped = lookup[pixels[row * width + column]];
						if (inZeroRun) {
							if (mapped == 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
								}
								else {
									++runLength;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								Payload[payloadPos] = mapped;
								++payloadPos;
								inZeroRun = false;
							}
						}
						else {
							if (mapped != 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
								else {
									++runLength;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								inZeroRun = true;
							}
						}
					}
					if (inZeroRun) {
						CodeBuffer[codePos] = runLength;
						++codePos;
						CodeBuffer[codePos] = 0;
						++codePos;
					}
					else {
						CodeBuffer[codePos] = runLength;
						++codePos;
					}
				}
			}
			// Results of the z-run encoding go to CodeBytesB and PackedPlaneB.
			CodeBytesB = new byte[codePos];
			PackedPlaneB = new byte[payloadPos];
			for (codeIndex = 0; codeIndex < codePos; codeIndex++) {
				CodeBytesB[codeIndex] = CodeBuffer[codeIndex];
			}
			for (payloadIndex = 0; payloadIndex < payloadPos; payloadIndex++) {
				PackedPlaneB[payloadIndex] = Payload[payloadIndex];
			}
			EncodedSize += payloadPos + codePos;
		}
		/// <summary>
		/// Same as the byte x-axis encoding, but reads 16-bit pixels. lookup must therefore cover
		/// every ushort value that occurs.
		/// </summary>
		private void EncodeRleMixedSlices(byte[] lookup) {
			byte runLength = 1, mapped = 0;
			bool inZeroRun = false;
			int width = Dimensions[0];
			int column = 0, slice = 0, codeIndex = 0, payloadIndex = 0, payloadPos, codePos;
			payloadPos = codePos = 0;
			int row;
			// Sets the same AxisCountsX, line offset tables and A output arrays as the byte x-axis
			// encoding, so only the later of the two results survives.
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			LineLengthsA = new int[AxisCountsX[2] * 2];
			LineLengthsB = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			ushort[] pixels;
			for (slice = 0; slice < AxisCountsX[2]; ++slice) {
				pixels = Slices[slice].UShortPixels;
				LineLengthsA[slice * 2] = codePos;
				LineLengthsA[slice * 2 + 1] = payloadPos;
				for (row = 0; row < AxisCountsX[1]; ++row) {
					inZeroRun = true;
					runLength = 0;
					LineLengthsB[(slice * AxisCountsX[1] + row) * 2] = codePos;
					LineLengthsB[(slice * AxisCountsX[1] + row) * 2 + 1] = payloadPos;
					for (column = 0; column < AxisCountsX[0]; ++column) {
						// Unlike the byte variant, the index can exceed 255, so a short lookup
						// fails at the first larger pixel.
						mapped = lookup[pixels[row * width + column]];
						if (inZeroRun) {
							if (mapped == 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
								}
								else {
									++runLength;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								Payload[payloadPos] = mapped;
								++payloadPos;
								inZeroRun = false;
							}
						}
						else {
							if (mapped != 0) {
								if (runLength > 254) {
									CodeBuffer[codePos] = 255;
									++codePos;
									CodeBuffer[codePos] = 0;
									runLength = 1;
									++codePos;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
								else {
									++runLength;
									Payload[payloadPos] = mapped;
									++payloadPos;
								}
							}
							else {
								CodeBuffer[codePos] = runLength;
								++codePos;
								runLength = 1;
								inZeroRun = true;
							}
						}
					}
					if (inZeroRun) {
						CodeBuffer[codePos] = runLength;
						++codePos;
						CodeBuffer[codePos] = 0;
						++codePos;
					}
					else {
						CodeBuffer[codePos] = runLength;
						++codePos;
					}
				}
			}
			CodeBytesA = new byte[codePos];
			PackedPlaneA = new byte[payloadPos];
			for (codeIndex = 0; codeIndex < codePos; codeIndex++) {
				CodeBytesA[codeIndex] = CodeBuffer[codeIndex];
			}
			for (payloadIndex = 0; payloadIndex < payloadPos; payloadIndex++) {
				PackedPlaneA[payloadIndex] = Payload[payloadIndex];
			}
			EncodedSize += payloadPos + codePos;
		}
		/// <summary>
		/// Points VoxelsB at RawData, resets AxisCountsX to Dimensions and builds two axis-permuted
		/// volumes through ResampleVolume.
		/// </summary>
		internal void BuildPermutedViews() {
			VoxelsB = RawData;
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			// fwd {2,0,1} picks Dimensions in the order the z-run encoding stores in AxisCountsY,
			// and back {1,2,0} the order the y-run encoding stores in AxisCountsZ; the two are
			// inverse permutations, since applying one after the other returns 0,1,2.
			int[] fwd = { 2, 0, 1 };
			PermutedVolumeA = ResampleVolume(VoxelsB, AxisCountsY, fwd);
			int[] back = { 1, 2, 0 };
			PermutedVolumeB = ResampleVolume(VoxelsB, AxisCountsZ, back);
		}
	}
}
