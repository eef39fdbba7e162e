/*
 * Encodes and decodes lossless JPEG predictive scans over interleaved 8-bit or 16-bit sample
 * buffers, taking the word routines whenever dataWords or bufferWords is set. On the write side
 * Initialize fills the component arrays, writes the headers and calls EncodeComponent, which codes
 * row 0 with predictor 1 and later rows with Selection. CreateHistograms and SelectBestTable
 * replay that same walk to count differences and pick the cheapest predictor. On the read side
 * DecodeSamples runs DecodeFrame and the per-row decoders, then moves scan components into frame
 * order and undoes the point transform. The row decoders share avq and awf across rows, and
 * Selection shifts predictors 5 and up by 10 once DecodeScan sets IsSecondPass.
 */
using System;
using System.IO;

internal class JpegLosslessCodec : ImageCodecBase
{
	public JpegLosslessCodec(Stream stream, Array pixels, WelroVo.ReadBehaviours behaviours) : base(stream, pixels, behaviours) {}
	public JpegLosslessCodec(Array pixels, Stream stream, WelroVo.WriteBehaviours behaviours) : base(pixels, stream, behaviours) {}

	/// <summary>
	/// Set by DecodeScan before its second decode; while true, Selection adds 10 to any predictor
	/// of 5 or more, which sends 5, 6 and 7 to DecodeWordRow's signed cases 15, 16 and 17.
	/// </summary>
	internal bool IsSecondPass = false;

	public byte Selection
	{
		// Example: spectralStart 6 reads as 6 normally and as 16 once IsSecondPass is set, while
		// values below 5 never change; the setter stores the raw value, so a value set and read
		// back can differ.
		get { return (byte)(spectralStart + (IsSecondPass && spectralStart >= (byte)5 ? 10 : 0)); }
		set { spectralStart = value; }
	}

	/// <summary>
	/// Without the check flag, or once IsSecondPass is set, the scan is decoded once by the final
	/// ParseNextMarker(false). With the flag, the stream is first parsed with true as a probe and
	/// rewound. If the predictor is 5 or more and precision exceeds 8, the scan is decoded twice,
	/// plainly and then with the signed predictors, and the result with the narrower sample range
	/// is kept; otherwise the final call decodes it once.
	/// </summary>
	public bool DecodeScan()
	{
		if (WelroVo.DicomCodecs.JpegLossless.CheckForBadCompression && !IsSecondPass)
		{
			ParseNextMarker(true);
			inputStream.Position = 0;

			// Selection is read while IsSecondPass is still false, so this is the raw predictor.
			if (Selection >= 5 && precision > 8)
			{
				ParseNextMarker(false);
				// The first decode's spread is the yardstick; samples running from 100 to 4000
				// give 3900.
				int range = GetSampleRange();

				inputStream.Position = 0;
				hasRestartMarkers = false;
				IsSecondPass = true;

				// The first result stays in firstPass while the second decode writes into a fresh
				// array of the same length.
				ushort[] firstPass = bufferWords;
				bufferWords = new ushort[firstPass.Length];

				ParseNextMarker(false);

				// Only a strictly smaller range wins, so a tie keeps the first result; the winner
				// is copied into the firstPass array, and bufferWords stays the second-pass array
				// either way.
				if (GetSampleRange() < range)
				{
					System.Buffer.BlockCopy(bufferWords, 0, firstPass, 0, bufferWords.Length * sizeof(ushort));
				}
				// Returns true without looking at what either ParseNextMarker call returned.
				return true;
			}
		}
		return ParseNextMarker(false);
	}

	private int GetSampleRange()
	{
		// Returns max minus min over bufferWords; 100, 4000 and 65000 give 64900. On an empty
		// buffer both sentinels survive and the unchecked subtraction wraps to 1.
		int max = Int32.MinValue;
		int min = Int32.MaxValue;

		foreach (ushort value in bufferWords)
		{
			max = Math.Max(max, value);
			min = Math.Min(min, value);
		}

		return max - min;
	}

	/// <summary>
	/// InitializeTables must run first because EncodeComponent reads scanDcTableIds, which it
	/// allocates and fills; the comments, frame header and scan data follow in that order, then the
	/// samples and a closing WriteMarkerPrefix(true).
	/// </summary>
	public void Initialize()
	{
		this.InitializeTables();

		this.WriteComments();
		this.WriteFrameHeader();
		this.WriteScanData();

		// Passes 0 and the index of the last scan component, so three components give 2.
		this.b(0, (byte)(scanComponentCount - 1));

		EncodeComponent(0);
		this.WriteMarkerPrefix(true);
	}

	protected override void EncodeComponent(byte component)
	{
		// Samples are interleaved, so pixelStride is the component count and rowStride a whole
		// row; 3 components at width 100 give 3 and 300. The tables array holds at most four
		// components.
		int pixelStride = scanComponentCount, rowStride = scanComponentCount * frameWidth;
		ushort[] initial = ImageUtilities.NewUShortArray(scanComponentCount);
		HuffmanTable[] tables = new HuffmanTable[4];

		for (int i = 0; i < scanComponentCount; i++)
		{
			tables[i] = acTables[scanDcTableIds[i]];
			// 1 << precision - 1 parses as 1 << (precision - 1), the midpoint start: precision 12
			// gives 2048, precision 8 gives 128.
			initial[i] = (ushort)(1 << precision - 1);
		}

		if (dataWords != null)
		{
			EncodeWordRow(tables, rowStride, 0, pixelStride, rowStride, (byte)1, initial);

			for (int row = 1; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					// Each later row's first pixel is predicted from the first pixel of the row
					// above, which is the sample directly above it.
					initial[i] = dataWords[(row - 1) * rowStride + i];
				}
				EncodeWordRow(tables, rowStride, row * rowStride, pixelStride, rowStride, Selection, initial);
			}
		}
		else
		{
			EncodeByteRow(tables, rowStride, 0, pixelStride, rowStride, (byte)1, initial);

			for (int row = 1; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					initial[i] = dataBytes[(row - 1) * rowStride + i];
				}
				EncodeByteRow(tables, rowStride, row * rowStride, pixelStride, rowStride, Selection, initial);
			}
		}

		b(ushort.MaxValue);
	}

	/// <summary>
	/// Replays EncodeComponent's walk with the given predictor in place of Selection, counting
	/// differences instead of writing them. Each scan component gets a 257-entry histogram, and
	/// every difference increments the bin that HuffmanTable.ReverseLookup gives for it.
	/// </summary>
	internal int[][] CreateHistograms(byte predictor)
	{
		int pixelStride = scanComponentCount, rowStride = scanComponentCount * frameWidth;
		ushort[] initial = ImageUtilities.NewUShortArray(scanComponentCount);
		int[][] histograms = new int[scanComponentCount][];

		for (int i = 0; i < scanComponentCount; i++)
		{
			histograms[i] = ImageUtilities.NewIntArray(257);
			initial[i] = (ushort)(1 << precision - 1);
		}

		if (dataWords != null)
		{
			CountWordRow(histograms, rowStride, 0, pixelStride, rowStride, (byte)1, initial);

			for (int row = 1; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					initial[i] = dataWords[(row - 1) * rowStride + i];
				}
				CountWordRow(histograms, rowStride, row * rowStride, pixelStride, rowStride, predictor, initial);
			}
		}
		else
		{
			CountByteRow(histograms, rowStride, 0, pixelStride, rowStride, (byte)1, initial);

			for (int row = 1; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					initial[i] = dataBytes[(row - 1) * rowStride + i];
				}
				CountByteRow(histograms, rowStride, row * rowStride, pixelStride, rowStride, predictor, initial);
			}
		}

		return histograms;
	}

	/// <summary>
	/// Gives frame component k the id k, 1x1 sampling and quantisation table 0, and scan component
	/// k the id k, DC table id k and AC table id 0. Every array is freshly allocated, so earlier
	/// values are dropped.
	/// </summary>
	protected void InitializeTables()
	{
		byte index;

		currentMarker = ImageCodecBase.JpegMarker.w;
		componentIds = ImageUtilities.NewByteArray(frameComponentCount);
		horizontalSampling = ImageUtilities.NewByteArray(frameComponentCount);
		verticalSampling = ImageUtilities.NewByteArray(frameComponentCount);
		quantTableIndexes = ImageUtilities.NewByteArray(frameComponentCount);

		for (index = 0; index < frameComponentCount; index++)
		{
			componentIds[index] = index;
			horizontalSampling[index] = 1;
			verticalSampling[index] = 1;
			quantTableIndexes[index] = 0;
		}

		scanComponentIds = ImageUtilities.NewByteArray(scanComponentCount);
		scanDcTableIds = ImageUtilities.NewByteArray(scanComponentCount);
		scanAcTableIds = ImageUtilities.NewByteArray(scanComponentCount);

		for (index = 0; index < frameComponentCount; index++)
		{
			scanComponentIds[index] = index;
			scanDcTableIds[index] = index;
			scanAcTableIds[index] = 0;
		}
	}

	/// <summary>
	/// Tries predictors 1 to 4 only. BuildCodes and BuildLookup turn each component's histogram
	/// into per-bin lengths, and bin j is charged lengths[j] plus j, the extra bits a lossless JPEG
	/// difference of category j carries. A later predictor wins only if strictly smaller, so ties
	/// keep the lower number; 0 is returned only if no total falls below Int32.MaxValue.
	/// </summary>
	public byte SelectBestTable()
	{
		int bestSize = Int32.MaxValue;
		byte best = 0;

		for (byte selection = 1; selection <= 4; selection++)
		{
			int size = 0;
			int[][] histograms = this.CreateHistograms(selection);

			for (byte component = 0; component < scanComponentCount; component++)
			{
				byte[] bits, values;
				// Clone hands BuildCodes its own copy, so the sum below uses the counts exactly as
				// CreateHistograms produced them.
				HuffmanTable.BuildCodes(histograms[component].Clone() as int[], out bits, out values);
				byte[] lengths = HuffmanTable.BuildLookup(bits, values);

				for (int j = 0; j <= 16; j++)
				{
					// Example: 50 differences in bin 3 with lengths[3] = 4 add 50 * (4 + 3) = 350.
					size += histograms[component][j] * (lengths[j] + j);
				}
			}

			if (size >= bestSize) continue;

			bestSize = size;
			best = selection;
		}

		return best;
	}

	protected override void DecodeSamples()
	{
		// Decoding goes straight into the frame buffers when the scan has at least as many
		// components as the frame and, for a multi-component frame, every scan id equals the frame
		// id at the same index. A single-component frame is direct whenever the scan has any
		// component.
		bool direct = true;

		if (scanComponentCount >= frameComponentCount)
		{
			if (frameComponentCount > 1)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					if (scanComponentIds[i] != componentIds[i]) direct = false;
				}
			}
		}
		else direct = false;

		byte[] bytes = null;
		ushort[] words = null;

		if (direct)
		{
			bytes = bufferBytes;
			words = bufferWords;
		}
		else if (bufferWords != null) words = ImageUtilities.NewUShortArray(frameWidth * frameHeight * scanComponentCount);
		else bytes = ImageUtilities.NewByteArray(frameWidth * frameHeight * scanComponentCount);

		DecodeFrame(bytes, words);

		if (!direct)
		{
			for (int scanIndex = 0; scanIndex < scanComponentCount; scanIndex++)
			{
				int frameIndex = -1;

				for (int i = 0; i < frameComponentCount; i++)
				{
					// Matches by component id; with duplicate ids the last frame index wins, and a
					// scan component whose id is absent from the frame is skipped.
					if (componentIds[i] == scanComponentIds[scanIndex]) frameIndex = i;
				}

				if (frameIndex == -1) continue;

				if (bufferWords != null)
				{
					for (int p = 0; p < frameWidth * frameHeight; p++)
					{
						// Example: a 3-component frame and a 1-component scan matching frame index
						// 2 copy words[p] to bufferWords[p * 3 + 2], leaving the other slots
						// untouched.
						bufferWords[p * frameComponentCount + frameIndex] = words[p * scanComponentCount + scanIndex];
					}
				}
				else
				{
					for (int p = 0; p < frameWidth * frameHeight; p++)
					{
						bufferBytes[p * frameComponentCount + frameIndex] = bytes[p * scanComponentCount + scanIndex];
					}
				}
			}
		}

		// Undoes the point transform by shifting each sample left; with successiveLow 2 a decoded
		// 300 becomes 1200. In the byte loop the compound shift truncates back to 8 bits.
		if (successiveLow != 0)
		{
			if (bufferWords != null)
			{
				for (int i = 0; i < frameWidth * frameHeight * scanComponentCount; i++)
				{
					bufferWords[i] <<= successiveLow;
				}
			}
			else
			{
				for (int i = 0; i < frameWidth * frameHeight * scanComponentCount; i++)
				{
					bufferBytes[i] <<= successiveLow;
				}
			}
		}
	}

	protected void DecodeFrame(byte[] bytes, ushort[] words)
	{
		// Uses the same strides as EncodeComponent. awf starts true so row 0 takes the midpoint
		// start, and each row decoder recomputes awf after its row.
		int pixelStride = scanComponentCount, rowStride = scanComponentCount * frameWidth;
		ushort[] initial = ImageUtilities.NewUShortArray(scanComponentCount);
		HuffmanTable[] tables = new HuffmanTable[4];
		awf = true;

		for (int i = 0; i < scanComponentCount; i++)
		{
			tables[i] = acTables[scanDcTableIds[i]];
		}

		this.SkipBits(0);
		// The first row, and the first row after each restart, is decoded with predictor 1. Every
		// other row uses Selection.
		byte predictor = 1;

		if (words == null)
		{
			for (int row = 0; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					// The midpoint is reduced by the point transform: precision 12 with
					// successiveLow 2 gives 1 << 9 = 512. Because awf is true before row 0, the
					// row-1 index is only read once a previous row exists.
					initial[i] = awf ? (ushort)(1 << precision - successiveLow - 1) : bytes[(row - 1) * rowStride + i];
				}

				// lastRow keeps the final row from triggering restart handling.
				this.DecodeByteRow(bytes, tables, rowStride, row * rowStride, pixelStride, rowStride, predictor, initial, (row == frameHeight - 1));
				predictor = awf ? (byte)1 : this.Selection;
			}
		}
		else
		{
			for (int row = 0; row < frameHeight; row++)
			{
				for (int i = 0; i < scanComponentCount; i++)
				{
					initial[i] = awf ? (ushort)(1 << precision - successiveLow - 1) : words[(row - 1) * rowStride + i];
				}

				this.DecodeWordRow(words, tables, rowStride, row * rowStride, pixelStride, rowStride, predictor, initial, (row == frameHeight - 1));
				predictor = awf ? (byte)1 : this.Selection;
			}
		}
	}

	/// <summary>
	/// Each sample is its prediction plus a difference, in byte arithmetic that wraps mod 256. The
	/// single-component path keeps the left neighbour in left and chooses between c and b by
	/// table.TableSize, the two halves differing only in that call. Other component counts use b
	/// with each component's table.
	/// </summary>
	private void DecodeByteRow(byte[] output, HuffmanTable[] tables, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial, bool lastRow)
	{
		HuffmanTable table = tables[0];

		if (scanComponentCount == 1 && pixelStride == 1)
		{
			if (table.TableSize <= 16)
			{
				// The row's first sample is initial plus the first difference, truncated to a
				// byte.
				byte left = (byte)(initial[0] + this.c(table));
				output[position++] = left;

				avq++;

				switch (predictor)
				{
					case (byte)1:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							// Example: left 100 and difference 0xFFFE give (byte)0xFFFE = 254, and
							// 100 + 254 wraps to 98, the same as subtracting 2.
							output[position] = (byte)(left += (byte)diff);
							position++;
						}
						break;
					case (byte)2:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							output[position] = (byte)(output[position-rowStride]+diff);
							position++;
						}
					break;
					case (byte)3:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							output[position] = (byte)(output[position-pixelStride-rowStride]+diff);
							position++;
						}
					break;
					case (byte)4:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							output[position] = (byte)(left += (byte)(output[position-rowStride]-output[position-1-rowStride]+diff));
							position++;
						}
					break;
					case (byte)5:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							// above - upperLeft >> 1 parses as (above - upperLeft) >> 1, and that
							// half-difference is added to left.
							output[position] = (byte)(left += (byte)((output[position-rowStride]-output[position-1-rowStride]>>1)+diff));
							position++;
						}
					break;
					case (byte)6:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							output[position] = (byte)(output[position-rowStride]+((left-output[position-1-rowStride])>>1)+diff);
							left = output[position];
							position++;
						}
					break;
					case (byte)7:
						for (int i = 1; i < length; i++) {
							ushort diff = this.c(table);
							// left + above >> 1 parses as (left + above) >> 1, so left 10 and
							// above 20 predict 15.
							output[position] = (byte)(left = (byte)((left+output[position-rowStride]>>1)+diff));
							position++;
						}
					break;
					default:
					break;
				}
			}
			else
			{
				byte left = (byte)(initial[0] + this.b(table));
				output[position++] = left;

				avq++;

				switch (predictor)
				{
					case (byte)1:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(left += (byte)diff);
							position++;
						}
						break;
					case (byte)2:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(output[position-rowStride]+diff);
							position++;
						}
					break;
					case (byte)3:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(output[position-pixelStride-rowStride]+diff);
							position++;
						}
					break;
					case (byte)4:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(left += (byte)(output[position-rowStride]-output[position-1-rowStride]+diff));
							position++;
						}
					break;
					case (byte)5:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(left += (byte)((output[position-rowStride]-output[position-1-rowStride]>>1)+diff));
							position++;
						}
					break;
					case (byte)6:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(output[position-rowStride]+((left-output[position-1-rowStride])>>1)+diff);
							left = output[position];
							position++;
						}
					break;
					case (byte)7:
						for (int i = 1; i < length; i++) {
							ushort diff = this.b(table);
							output[position] = (byte)(left = (byte)((left+output[position-rowStride]>>1)+diff));
							position++;
						}
					break;
					default:
					break;
				}
			}
		}
		else
		{
			// Each component's first sample uses its own table and initial value, in interleaved
			// order.
			for (int i = 0; i < scanComponentCount; i++) output[position++] = (byte)(initial[i] + this.b(tables[i]));

			avq++;

			switch (predictor)
			{
				case (byte)1:
					for (int i = scanComponentCount; i < length; i++) {
						// i % scanComponentCount picks the current component's table; with 3
						// components, i = 3, 4, 5 use tables 0, 1, 2. Stepping back by pixelStride
						// reaches the same component one pixel to the left.
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-pixelStride]+diff);
						position++;
					}
					break;
				case (byte)2:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-rowStride]+diff);
						position++;
					}
					break;
				case (byte)3:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-pixelStride-rowStride]+diff);
						position++;
					}
					break;
				case (byte)4:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-pixelStride]+output[position-rowStride]-output[position-pixelStride-rowStride]+diff);
						position++;
					}
					break;
				case (byte)5:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-pixelStride]+((output[position-rowStride]-output[position-pixelStride-rowStride])>>1)+diff);
						position++;
					}
					break;
				case (byte)6:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(output[position-rowStride]+((output[position-pixelStride]-output[position-pixelStride-rowStride])>>1)+diff);
						position++;
					}
					break;
				case (byte)7:
					for (int i = scanComponentCount; i < length; i++) {
						ushort diff = this.b(tables[i % scanComponentCount]);
						output[position] = (byte)(((output[position-pixelStride]+output[position-rowStride])>>1)+diff);
						position++;
					}
					break;
			}
		}

		// avq counts the pixels decoded so far. A restart is therefore only detected at the end
		// of a row, so the restart interval has to be a whole number of rows to line up.
		avq += (length / pixelStride - 1);

		// Example: width 512 and restartInterval 512 make avq 512 after row 0, so awf turns true
		// and f receives (1 - 1) % 8 = 0; after row 2 avq is 1536 and f receives 2. With
		// restartInterval 0, awf stays false, so every row after the first uses Selection.
		awf = (restartInterval != 0 && avq % restartInterval == 0 && !(lastRow));

		if (awf)
		{
			this.f(((avq / restartInterval) - 1) % 8);
		}
	}

	/// <summary>
	/// 16-bit counterpart of DecodeByteRow's multi-component path, using b for every difference.
	/// Cases 1 to 7 promote neighbours to int, an unsigned prediction. Cases 15 to 17 are reachable
	/// only through Selection with IsSecondPass set and read each neighbour as a signed short. All
	/// results wrap mod 65536 in the ushort cast.
	/// </summary>
	private void DecodeWordRow(ushort[] output, HuffmanTable[] tables, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial, bool lastRow)
	{
		for (int i = 0; i < scanComponentCount; i++)
		{
			ushort diff = this.b(tables[i]);
			output[position++] = (ushort)(initial[i] + diff);
		}

		avq++;

		switch (predictor)
		{
			case (byte)1:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(output[position-pixelStride]+diff);
					position++;
				}
				break;
			case (byte)2:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(output[position-rowStride]+diff);
					position++;
				}
				break;
			case (byte)3:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(output[position-pixelStride-rowStride]+diff);
					position++;
				}
				break;
			case (byte)4:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(output[position-pixelStride]+output[position-rowStride]-output[position-pixelStride-rowStride]+diff);
					position++;
				}
				break;
			case (byte)5:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					// On ints the shift keeps the sign: above 10 and upper-left 14 give (10 - 14)
					// >> 1 = -2.
					output[position] = (ushort)(output[position-pixelStride]+((output[position-rowStride]-output[position-pixelStride-rowStride])>>1)+diff);
					position++;
				}
				break;
			case (byte)6:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(output[position-rowStride]+((output[position-pixelStride]-output[position-pixelStride-rowStride])>>1)+diff);
					position++;
				}
				break;
			case (byte)7:
				for (int i = scanComponentCount; i < length; i++) {
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)(((output[position-pixelStride]+output[position-rowStride])>>1)+diff);
					position++;
				}
				break;
			case (byte)15:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = this.b(tables[i % scanComponentCount]);
					// Like case 5, but neighbours are read as shorts, so 65535 counts as -1 and a
					// neighbour near the top of the range sits close to one near zero.
					output[position] = (ushort)((short)output[position - pixelStride] + (((short)output[position - rowStride] - (short)output[position - pixelStride - rowStride]) >> 1) + diff);
					position++;
				}
				break;
			case (byte)16:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = this.b(tables[i % scanComponentCount]);
					output[position] = (ushort)((short)output[position - rowStride] + (((short)output[position - pixelStride] - (short)output[position - pixelStride - rowStride]) >> 1) + diff);
					position++;
				}
				break;
			case (byte)17:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = this.b(tables[i % scanComponentCount]);
					short left = (short)output[position - pixelStride];
					short above = (short)output[position - rowStride];
					// Example: left 65534 and above 2 are -2 and 2 as shorts and average 0, where
					// case 7 gives (65534 + 2) >> 1 = 32768.
					short average = (short)((left + above) >> 1);
					output[position] = (ushort)(average + diff);
					position++;
				}
				break;
		}

		avq += (length / pixelStride - 1);

		awf = (restartInterval != 0 && avq % restartInterval == 0 && !(lastRow));

		if (awf)
		{
			this.f(((avq / restartInterval) - 1) % 8);
		}
	}

	/// <summary>
	/// Each difference is the sample minus its prediction, cast to ushort so negatives wrap (5 - 7
	/// becomes 65534), and is passed with its component's table to b. The first pixel is coded
	/// against initial, and predictors outside 1 to 7 code only that first pixel.
	/// </summary>
	private void EncodeByteRow(HuffmanTable[] tables, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial)
	{
		for (int j = 0; j < scanComponentCount; j++)
		{
			b(tables[j], (ushort)(dataBytes[position++] - initial[j]));
		}

		switch (predictor)
		{
			case (byte)1:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - dataBytes[position - pixelStride]));
					position++;
				}
				break;

			case (byte)2:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - dataBytes[position - rowStride]));
					position++;
				}
				break;

			case (byte)3:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - dataBytes[position - pixelStride - rowStride]));
					position++;
				}
				break;

			case (byte)4:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + dataBytes[position - rowStride] - dataBytes[position - pixelStride - rowStride])));
					position++;
				}
				break;

			case (byte)5:
				for (int i = scanComponentCount; i < length; i++)
				{
					// Parses as left + ((above - upperLeft) >> 1), the prediction DecodeByteRow's
					// multi-component case 5 adds back.
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + (dataBytes[position - rowStride] - dataBytes[position - pixelStride - rowStride] >> 1))));
					position++;
				}
				break;

			case (byte)6:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - (dataBytes[position - rowStride] + (dataBytes[position - pixelStride] - dataBytes[position - pixelStride - rowStride] >> 1))));
					position++;
				}
				break;

			case (byte)7:
				for (int i = scanComponentCount; i < length; i++)
				{
					// Bytes are summed as int before the shift, so 200 and 100 predict 150 instead
					// of a wrapped value.
					b(tables[i % scanComponentCount], (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + dataBytes[position - rowStride] >> 1)));
					position++;
				}
				break;

			default:
				break;
		}
	}

	/// <summary>
	/// Same walk as EncodeByteRow over dataWords, using the unsigned predictions that
	/// DecodeWordRow's cases 1 to 7 invert; there are no signed cases here.
	/// </summary>
	private void EncodeWordRow(HuffmanTable[] tables, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial)
	{
		for (int j = 0; j < scanComponentCount; j++)
		{
			b(tables[j], (ushort)(dataWords[position++] - initial[j]));
		}

		switch (predictor)
		{
			case (byte)1:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - dataWords[position - pixelStride]));
					position++;
				}
				break;

			case (byte)2:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - dataWords[position - rowStride]));
					position++;
				}
				break;

			case (byte)3:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - dataWords[position - pixelStride - rowStride]));
					position++;
				}
				break;

			case (byte)4:
				for (int i = scanComponentCount; i < length; i++)
				{
					// The int prediction can exceed 65535 or go negative; the ushort cast on the
					// difference wraps it mod 65536, as the decoder's ushort result does.
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - (dataWords[position - pixelStride] + dataWords[position - rowStride] - dataWords[position - pixelStride - rowStride])));
					position++;
				}
				break;

			case (byte)5:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - (dataWords[position - pixelStride] + (dataWords[position - rowStride] - dataWords[position - pixelStride - rowStride] >> 1))));
					position++;
				}
				break;

			case (byte)6:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - (dataWords[position - rowStride] + (dataWords[position - pixelStride] - dataWords[position - pixelStride - rowStride] >> 1))));
					position++;
				}
				break;

			case (byte)7:
				for (int i = scanComponentCount; i < length; i++)
				{
					b(tables[i % scanComponentCount], (ushort)(dataWords[position] - (dataWords[position - pixelStride] + dataWords[position - rowStride] >> 1)));
					position++;
				}
				break;

			default:
				break;
		}
	}

	/// <summary>
	/// Mirrors EncodeByteRow prediction for prediction but increments a histogram bin in place of
	/// writing, so HuffmanTable.ReverseLookup has to accept any ushort index. Bins are kept per
	/// component, chosen by i % scanComponentCount as the tables are.
	/// </summary>
	private void CountByteRow(int[][] histograms, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial)
	{
		for (int j = 0; j < scanComponentCount; j++)
		{
			histograms[j][HuffmanTable.ReverseLookup[(ushort)(dataBytes[position++] - initial[j])]]++;
		}

		switch (predictor)
		{
			case (byte)1:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - dataBytes[position - pixelStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)2:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - dataBytes[position - rowStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)3:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - dataBytes[position - pixelStride - rowStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)4:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + dataBytes[position - rowStride] - dataBytes[position - pixelStride - rowStride]));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)5:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + (dataBytes[position - rowStride] - dataBytes[position - pixelStride - rowStride] >> 1)));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)6:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - (dataBytes[position - rowStride] + (dataBytes[position - pixelStride] - dataBytes[position - pixelStride - rowStride] >> 1)));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)7:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataBytes[position] - (dataBytes[position - pixelStride] + dataBytes[position - rowStride] >> 1));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			default:
				break;
		}
	}

	/// <summary>
	/// 16-bit twin of CountByteRow over dataWords; its differences equal those EncodeWordRow would
	/// code for the same predictor, so SelectBestTable scores what EncodeComponent would write.
	/// </summary>
	private void CountWordRow(int[][] histograms, int length, int position, int pixelStride, int rowStride, byte predictor, ushort[] initial)
	{
		for (int j = 0; j < scanComponentCount; j++)
		{
			histograms[j][HuffmanTable.ReverseLookup[(ushort)(dataWords[position++] - initial[j])]]++;
		}

		switch (predictor)
		{
			case (byte)1:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - dataWords[position - pixelStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)2:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - dataWords[position - rowStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)3:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - dataWords[position - pixelStride - rowStride]);
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)4:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - (dataWords[position - pixelStride] + dataWords[position - rowStride] - dataWords[position - pixelStride - rowStride]));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)5:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - (dataWords[position - pixelStride] + (dataWords[position - rowStride] - dataWords[position - pixelStride - rowStride] >> 1)));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)6:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - (dataWords[position - rowStride] + (dataWords[position - pixelStride] - dataWords[position - pixelStride - rowStride] >> 1)));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			case (byte)7:
				for (int i = scanComponentCount; i < length; i++)
				{
					ushort diff = (ushort)(dataWords[position] - (dataWords[position - pixelStride] + dataWords[position - rowStride] >> 1));
					histograms[i % scanComponentCount][HuffmanTable.ReverseLookup[diff]]++;
					position++;
				}
				break;

			default:
				break;
		}
	}
}
