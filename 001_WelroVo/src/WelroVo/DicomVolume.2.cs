namespace WelroVo {
	public partial class DicomVolume {
		/// <summary>
		/// Run-length encodes the volume along the x axis, after mapping each voxel through the
		/// lookup table A_0. Per line, code bytes come in pairs (zero run, nonzero run), starting
		/// with a zero run that may be 0. Nonzero bytes go to Payload. Example: mapped 0,0,5,7,0
		/// gives codes 2,2,1,0 and payload 5,7.
		/// </summary>
		private void EncodeRleByteSlices(byte[] A_0) {
			byte on = 1, pe = 0;
			bool or = false;
			int im = Dimensions[0];
			// is_ and in_ are running write positions in CodeBuffer and Payload across the whole
			// volume. Both buffers must be large enough for the worst case.
			int add = 0, sz = 0, ahh = 0, ahi = 0, in_, is_;
			in_ = is_ = 0;
			int vr;
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			LineLengthsA = new int[AxisCountsX[2] * 2];
			LineLengthsB = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			byte[] tmpi;

			for (sz = 0; sz < AxisCountsX[2]; ++sz) {
				tmpi = Slices[sz].BytePixels;
				LineLengthsA[sz * 2] = is_;
				LineLengthsA[sz * 2 + 1] = in_;
				for (vr = 0; vr < AxisCountsX[1]; ++vr) {
					or = true;
					// Each line starts in a zero run with count 0. A line beginning with a nonzero
					// voxel therefore emits a leading 0.
					on = 0;
					// Records where this line starts in both streams, so a renderer can jump
					// straight to row vr of slice sz.
					LineLengthsB[(sz * AxisCountsX[1] + vr) * 2] = is_;
					LineLengthsB[(sz * AxisCountsX[1] + vr) * 2 + 1] = in_;
					for (add = 0; add < AxisCountsX[0]; ++add) {
						// The lookup result is a byte, so any nonzero mapped value counts as
						// visible.
						pe = A_0[tmpi[vr * im + add]];
						if (or) {
							if (pe == 0) {
								// A count byte holds at most 255. A longer run is split into 255,
								// then a 0-length run of the other kind, and counting restarts at
								// 1, so the pairs stay aligned.
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
								}
								else {
									++on;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								Payload[in_] = pe;
								++in_;
								or = false;
							}
						}
						else {
							if (pe != 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
									Payload[in_] = pe;
									++in_;
								}
								else {
									++on;
									Payload[in_] = pe;
									++in_;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								or = true;
							}
						}
					}
					// A line ending in a zero run gets a 0 nonzero count, so every line emits an
					// even number of code bytes.
					if (or) {
						CodeBuffer[is_] = on;
						++is_;
						CodeBuffer[is_] = 0;
						++is_;
					}
					else {
						CodeBuffer[is_] = on;
						++is_;
					}
				}
			}
			// Trims the shared scratch buffers to the used length.
			CodeBytesA = new byte[is_];
			PackedPlaneA = new byte[in_];
			for (ahh = 0; ahh < is_; ahh++) {
				CodeBytesA[ahh] = CodeBuffer[ahh];
			}
			for (ahi = 0; ahi < in_; ahi++) {
				PackedPlaneA[ahi] = Payload[ahi];
			}
			// Accumulates across all encodings, so the total covers every axis encoded.
			EncodedSize += in_ + is_;
		}
		/// <summary>
		/// Encodes with runs along the y axis (Dimensions[1]). Each line is one column sz within
		/// slice vr, and the outer loop walks x. The code and payload format is the same as the
		/// x-axis encoding.
		/// </summary>
		private void EncodeRleWordSlicesB(byte[] A_0) {
			byte on = 1, pe = 0;
			bool or = false;
			ushort[] tmpi;
			int im = Dimensions[0];
			int add = 0, sz = 0, ahh = 0, ahi = 0, in_, is_;
			in_ = is_ = 0;
			int vr;
			AxisCountsZ[0] = Dimensions[1];
			AxisCountsZ[1] = Dimensions[2];
			AxisCountsZ[2] = Dimensions[0];
			SegmentOffsetsF = new int[AxisCountsZ[2] * 2];
			BlockOffsetsF = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];

			for (sz = 0; sz < AxisCountsZ[2]; ++sz) {
				SegmentOffsetsF[sz * 2] = is_;
				SegmentOffsetsF[sz * 2 + 1] = in_;
				for (vr = 0; vr < AxisCountsZ[1]; ++vr) {
					// One line visits a single slice, so the pixel array is fetched per line.
					tmpi = Slices[vr].UShortPixels;
					or = true;
					on = 0;
					BlockOffsetsF[(sz * AxisCountsZ[1] + vr) * 2] = is_;
					BlockOffsetsF[(sz * AxisCountsZ[1] + vr) * 2 + 1] = in_;
					for (add = 0; add < AxisCountsZ[0]; ++add) {
						// Row add, column sz of the slice, with row stride Dimensions[0].
						pe = A_0[tmpi[add * im + sz]];
						if (or) {
							if (pe == 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
								}
								else {
									++on;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								Payload[in_] = pe;
								++in_;
								or = false;
							}
						}
						else {
							if (pe != 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
									Payload[in_] = pe;
									++in_;
								}
								else {
									++on;
									Payload[in_] = pe;
									++in_;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								or = true;
							}
						}
					}
					if (or) {
						CodeBuffer[is_] = on;
						++is_;
						CodeBuffer[is_] = 0;
						++is_;
					}
					else {
						CodeBuffer[is_] = on;
						++is_;
					}
				}
			}
			CodeBytesC = new byte[is_];
			PackedPlaneC = new byte[in_];
			for (ahh = 0; ahh < is_; ahh++) {
				CodeBytesC[ahh] = CodeBuffer[ahh];
			}
			for (ahi = 0; ahi < in_; ahi++) {
				PackedPlaneC[ahi] = Payload[ahi];
			}
			EncodedSize += in_ + is_;
		}
		/// <summary>
		/// Encodes with runs across slices (z axis). Each line is the voxel at row sz, column vr
		/// traced through every slice.
		/// </summary>
		private void EncodeRleWordSlicesC(byte[] A_0) {
			byte on = 1, pe = 0;
			bool or = false;
			int im = Dimensions[0];
			int add = 0, sz = 0, ahh = 0, ahi = 0, in_, is_;
			in_ = is_ = 0;
			int vr;
			AxisCountsY[0] = Dimensions[2];
			AxisCountsY[1] = Dimensions[0];
			AxisCountsY[2] = Dimensions[1];
			SegmentOffsetsE = new int[AxisCountsY[2] * 2];
			BlockOffsetsE = new int[AxisCountsY[2] * 2 * AxisCountsY[1]];

			ushort[] tmpi;

			for (sz = 0; sz < AxisCountsY[2]; ++sz) {
				SegmentOffsetsE[sz * 2] = is_;
				SegmentOffsetsE[sz * 2 + 1] = in_;
				for (vr = 0; vr < AxisCountsY[1]; ++vr) {
					or = true;
					on = 0;
					BlockOffsetsE[(sz * AxisCountsY[1] + vr) * 2] = is_;
					BlockOffsetsE[(sz * AxisCountsY[1] + vr) * 2 + 1] = in_;
					for (add = 0; add < AxisCountsY[0]; ++add) {
						// Each step moves to another slice, so the pixel array is fetched per
						// voxel.
						tmpi = Slices[add].UShortPixels;
						pe = A_0[(int)tmpi[sz * im + vr]];
						if (or) {
							if (pe == 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
								}
								else {
									++on;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								Payload[in_] = pe;
								++in_;
								or = false;
							}
						}
						else {
							if (pe != 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
									Payload[in_] = pe;
									++in_;
								}
								else {
									++on;
									Payload[in_] = pe;
									++in_;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								or = true;
							}
						}
					}
					if (or) {
						CodeBuffer[is_] = on;
						++is_;
						CodeBuffer[is_] = 0;
						++is_;
					}
					else {
						CodeBuffer[is_] = on;
						++is_;
					}
				}
			}
			CodeBytesB = new byte[is_];
			PackedPlaneB = new byte[in_];
			for (ahh = 0; ahh < is_; ahh++) {
				CodeBytesB[ahh] = CodeBuffer[ahh];
			}
			for (ahi = 0; ahi < in_; ahi++) {
				PackedPlaneB[ahi] = Payload[ahi];
			}
			EncodedSize += in_ + is_;
		}
		/// <summary>
		/// Same as the byte x-axis encoding, but reads 16-bit pixels. A_0 must therefore cover
		/// every ushort value that occurs.
		/// </summary>
		private void EncodeRleMixedSlices(byte[] A_0) {
			byte on = 1, pe = 0;
			bool or = false;
			int im = Dimensions[0];
			int add = 0, sz = 0, ahh = 0, ahi = 0, in_, is_;
			in_ = is_ = 0;
			int vr;
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			LineLengthsA = new int[AxisCountsX[2] * 2];
			LineLengthsB = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			ushort[] tmpi;
			for (sz = 0; sz < AxisCountsX[2]; ++sz) {
				tmpi = Slices[sz].UShortPixels;
				LineLengthsA[sz * 2] = is_;
				LineLengthsA[sz * 2 + 1] = in_;
				for (vr = 0; vr < AxisCountsX[1]; ++vr) {
					or = true;
					on = 0;
					LineLengthsB[(sz * AxisCountsX[1] + vr) * 2] = is_;
					LineLengthsB[(sz * AxisCountsX[1] + vr) * 2 + 1] = in_;
					for (add = 0; add < AxisCountsX[0]; ++add) {
						pe = A_0[tmpi[vr * im + add]];
						if (or) {
							if (pe == 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
								}
								else {
									++on;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								Payload[in_] = pe;
								++in_;
								or = false;
							}
						}
						else {
							if (pe != 0) {
								if (on > 254) {
									CodeBuffer[is_] = 255;
									++is_;
									CodeBuffer[is_] = 0;
									on = 1;
									++is_;
									Payload[in_] = pe;
									++in_;
								}
								else {
									++on;
									Payload[in_] = pe;
									++in_;
								}
							}
							else {
								CodeBuffer[is_] = on;
								++is_;
								on = 1;
								or = true;
							}
						}
					}
					if (or) {
						CodeBuffer[is_] = on;
						++is_;
						CodeBuffer[is_] = 0;
						++is_;
					}
					else {
						CodeBuffer[is_] = on;
						++is_;
					}
				}
			}
			CodeBytesA = new byte[is_];
			PackedPlaneA = new byte[in_];
			for (ahh = 0; ahh < is_; ahh++) {
				CodeBytesA[ahh] = CodeBuffer[ahh];
			}
			for (ahi = 0; ahi < in_; ahi++) {
				PackedPlaneA[ahi] = Payload[ahi];
			}
			EncodedSize += in_ + is_;
		}
		/// <summary>
		/// AxisCountsY and AxisCountsZ must already hold the permuted dimensions before this is
		/// called. The encoders for the other axes fill them.
		/// </summary>
		internal void BuildPermutedViews() {
			VoxelsB = RawData;
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];
			// fwd and back are inverse permutations of the axes: applying one and then the other
			// restores the order.
			int[] fwd = { 2, 0, 1 };
			PermutedVolumeA = ResampleVolume(VoxelsB, AxisCountsY, fwd);
			int[] back = { 1, 2, 0 };
			PermutedVolumeB = ResampleVolume(VoxelsB, AxisCountsZ, back);
		}
	}
}
