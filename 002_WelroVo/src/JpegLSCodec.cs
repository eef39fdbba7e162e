/*
 * Implements a JPEG-LS encoder and decoder over an image array of bytes or 16-bit words. Each
 * sample is predicted from its left, upper and upper-left neighbours, and the prediction error is
 * coded with an adaptive Golomb code. The contexts for that code come from three quantized local
 * gradients, and a run mode covers flat areas. The encoder writes each component as its own scan
 * through EncodeLinesParallel. The decoder path starts in ProcessEntropyData, which picks one of
 * three decoders by the interleave value held in spectralEnd and takes the near-lossless tolerance
 * from spectralStart. Bits move through the bit buffer shared with the base class, with a zero bit
 * stuffed after every 0xFF byte. maxVal, the three thresholds and reset can be set by the preset
 * segment or by the options, and they persist across calls. Each coder recomputes near, step,
 * range, qbpp and limit from them before it touches any sample.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.DicomCodecs;

/// <summary>
/// Provides JPEG-LS encoding and decoding
/// </summary>
internal class JpegLSCodec : JpegCodec
{
	/// <summary>
	/// Lower and upper bounds for ContextModel.BiasCorrection; UpdateModel stops decrementing at
	/// -128 and incrementing at 127.
	/// </summary>
	private const int MIN_C = -128;
	private const int MAX_C = 127;
	/// <summary>
	/// Run-length exponents, 32 entries, indexed by runIndex, which is capped at 31: a full run
	/// segment at index i covers 1 &lt;&lt; J[i] samples, and a shortened run writes its remainder
	/// in J[i] bits. For example, index 8 gives J = 2, so each 1 bit stands for four repeated
	/// samples.
	/// </summary>
	private static readonly int[] J = { 0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,
		4,4,5,5,6,6,7,7,8,9,10,11,12,13,14,15};
	private static readonly int UNKNOWN = 99;
	/// <summary>
	/// Read only by CountLeadingZeros with a six-bit index, so it holds 64 entries; the positions
	/// filled with UNKNOWN hold 99.
	/// </summary>
	private static readonly int[] BIT_COUNT =
	{
		32,31,UNKNOWN,16,UNKNOWN,30,3,UNKNOWN,
		15,UNKNOWN,UNKNOWN,UNKNOWN,29,10,2,UNKNOWN,
		UNKNOWN,UNKNOWN,12,14,21,UNKNOWN,19,UNKNOWN,
		UNKNOWN,28,UNKNOWN,25,UNKNOWN,9,1,UNKNOWN,
		17,UNKNOWN,4,UNKNOWN,UNKNOWN,UNKNOWN,11,UNKNOWN,
		13,22,20,UNKNOWN,26,UNKNOWN,UNKNOWN,18,
		5,UNKNOWN,UNKNOWN,23,UNKNOWN,27,UNKNOWN,6,
		UNKNOWN,24,7,UNKNOWN,8,UNKNOWN,0,UNKNOWN,
	};
	/// <summary>
	/// Cleared as soon as that following byte has been consumed, so the rule applies to exactly one
	/// byte after each 0xFF.
	/// </summary>
	private bool stuffedZero;  //true if the next byte read carries a stuffed zero bit
	/// <summary>
	/// Zero means not given. Every coder then replaces it with (1 &lt;&lt; precision) - 1, and the
	/// value stays in the field for later calls.
	/// </summary>
	private int maxVal;
	/// <summary>
	/// Number of distinct quantized error values; prediction errors are reduced modulo this so they
	/// lie roughly in -range/2 to range/2.
	/// </summary>
	private int range;
	/// <summary>
	/// Maximum Golomb code length in bits; for 8-bit samples (bpp 8) it is 2 * (8 + 8) = 32.
	/// </summary>
	private int limit;
	/// <summary>
	/// Near-lossless tolerance: every reconstructed sample differs from the source by at most this
	/// amount, and zero means lossless.
	/// </summary>
	private byte near;
	private int step;
	/// <summary>
	/// Number of bits used for the value in an escape-coded Golomb word.
	/// </summary>
	private int qbpp;
	private int bpp;
	/// <summary>
	/// Count of leading zeros at which ReadGolomb switches to the escape form for regular-mode
	/// samples.
	/// </summary>
	private int golombLimit;
	/// <summary>
	/// Adaptive run index into J, shared by the encoder and decoder so that both sides step it
	/// identically.
	/// </summary>
	private int runIndex;
	/// <summary>
	/// Gradient quantization thresholds in ascending order; a zero is replaced by
	/// SetDefaultThresholds, and any non-zero value is kept.
	/// </summary>
	private ushort t1;
	private ushort t2;
	private ushort t3;
	/// <summary>
	/// When a context's SampleCount reaches this value, its counters are halved; the preset segment
	/// may override it, and zero falls back to 64.
	/// </summary>
	private int reset = 64;
	/// <summary>
	/// One-byte scratch buffer, so FillBitBuffer2 allocates nothing per byte read.
	/// </summary>
	private readonly byte[] readBuffer = new byte[1];

	protected override JpegMarker[] ByteArrayFactory()
	{
		return new JpegMarker[] { JpegMarker.StartOfFrameLS };
	}

	public JpegLSCodec(Stream encodedStream, Array image, ReadBehaviours behaviours) : base(encodedStream, image, behaviours)
	{
	}

	/// <summary>
	/// The tolerance is also stored in spectralStart, because every coder reloads near from
	/// spectralStart before starting.
	/// </summary>
	public JpegLSCodec(Array image, Stream encodedStream, JpegLSCompressionOptions options, WriteBehaviours behaviours) : base(image, encodedStream, behaviours)
	{
		near = spectralStart = options.Near;
		t1 = (ushort)options.Threshold1;
		t2 = (ushort)options.Threshold2;
		t3 = (ushort)options.Threshold3;
	}

	/// <summary>
	/// Reads the JPEG-LS preset parameters segment
	/// </summary>
	protected override void DetectChromaSubsampling()
	{
		// Segment length, including its own two bytes; it is used only to size the table that is
		// skipped for id 2.
		ushort length = ReadUInt16();
		int id = dataStream.ReadByte();
		// Id 1 carries the maximum sample value, the three thresholds and the reset value, in that
		// order.
		if (id == 1)
		{
			maxVal = ReadUInt16();
			t1 = ReadUInt16();
			t2 = ReadUInt16();
			t3 = ReadUInt16();
			reset = ReadUInt16();
			// A zero reset would keep SampleCount from ever matching it, so the default 64 is used
			// instead.
			if (reset == 0)
				reset = 64;
			return;
		}
		// Id 2 carries a table of length - 3 bytes, which is read past and discarded; for any
		// other id only the length and id bytes are consumed.
		if (id == 2)
		{
			int size = length - 3;
			byte[] table = new byte[size];
			dataStream.Read(table, 0, size);
		}
	}

	/// <summary>
	/// Writes the JPEG LS preset parameters segment
	/// </summary>
	internal void WriteHeader()
	{
		// The length of 13 covers the 2 length bytes, the id byte and five 16-bit words. MAXVAL
		// and RESET are written as 0, which the reading side turns into (1 << precision) - 1 and
		// 64.
		WriteMarkerHeader(currentMarker, 13);
		WriteByte((byte)1);
		WriteWord((ushort)0);
		WriteWord(t1);
		WriteWord(t2);
		WriteWord(t3);
		WriteWord((ushort)0);
	}

	/// <summary>
	/// Tables must be set before the frame header is written; each component is then written as its
	/// own scan, followed by one end-of-scan marker.
	/// </summary>
	public void EncodeImage()
	{
		InitializeTables();
		WriteComments();
		WriteFrameHeader();
		for (byte component = 0; component < componentCount; component++)
		{
			WriteScanHeader(component, component);
			ProcessEntropyByte(component);
		}
		WriteEndOfScan(true);
	}

	protected override void ProcessEntropyByte(byte component)
	{
		// Encodes the whole component, then passes 0 to EmitBits after the last codeword.
		EncodeLinesParallel(inputBytes, inputWords, component);
		EmitBits((ushort)0);
	}

	/// <summary>
	/// Plane i gets id i, 1x1 sampling and quantization table 0; scan component i refers to id i
	/// and uses selector i.
	/// </summary>
	protected void InitializeTables()
	{
		currentMarker = JpegMarker.StartOfFrameLS;
		componentIds = DicomHelpers.CreateByteArray((long)planeCount);
		horizontalFactors = DicomHelpers.CreateByteArray((long)planeCount);
		verticalFactors = DicomHelpers.CreateByteArray((long)planeCount);
		quantSelectors = DicomHelpers.CreateByteArray((long)planeCount);
		for (byte plane = 0; plane < planeCount; plane++)
		{
			componentIds[plane] = plane;
			horizontalFactors[plane] = 1;
			verticalFactors[plane] = 1;
			quantSelectors[plane] = 0;
		}
		scanComponentIds = DicomHelpers.CreateByteArray((long)componentCount);
		dcTableSelectors = DicomHelpers.CreateByteArray((long)componentCount);
		acTableSelectors = DicomHelpers.CreateByteArray((long)componentCount);
		for (byte component = 0; component < planeCount; component++)
		{
			scanComponentIds[component] = component;
			dcTableSelectors[component] = component;
			acTableSelectors[component] = 0;
		}
	}

	protected override void ProcessEntropyData()
	{
		// The scan can be decoded straight into the source arrays only when it covers every plane
		// in frame order; otherwise a scratch buffer is decoded and scattered afterwards.
		bool sameComponents = true;
		if (componentCount < planeCount)
			sameComponents = false;
		else if (planeCount > 1)
		{
			for (int index = 0; index < componentCount; index++)
			{
				if (scanComponentIds[index] != componentIds[index])
					sameComponents = false;
			}
		}

		byte[] bytes = null;
		ushort[] words = null;
		// Only one of bytes and words is non-null, matching whichever source array the image uses.
		if (sameComponents)
		{
			bytes = sourceBytes;
			words = sourceWords;
		}
		else if (sourceWords != null)
			words = DicomHelpers.CreateUShortArray((long)(imageWidth * imageHeight * componentCount));
		else
			bytes = DicomHelpers.CreateByteArray((long)(imageWidth * imageHeight * componentCount));

		// spectralEnd carries the interleave mode: 0 with no subsampling goes to TransformLines, 1
		// to DecodeLines and 2 to DecodeInterleaved. Mode 0 with subsampling falls through to the
		// exception.
		if (spectralEnd == 0 && maxHorizontalFactor == 1 && maxVerticalFactor == 1)
			TransformLines(bytes, words, spectralStart != 0);
		else if (spectralEnd == 1)
			DecodeLines(bytes, words);
		else if (spectralEnd == 2)
			DecodeInterleaved(bytes, words);
		else
			throw new DicomException(558, (long)spectralEnd);

		// Each scan component goes to the plane with the same id, and the last match wins. For
		// example, with 3 planes and a one-component scan of id 2, sample i lands at index i * 3 +
		// 2.
		if (!sameComponents)
		{
			for (int scan = 0; scan < componentCount; scan++)
			{
				int target = -1;
				for (int plane = 0; plane < planeCount; plane++)
				{
					if (componentIds[plane] == scanComponentIds[scan])
						target = plane;
				}
				// A scan id with no matching plane is skipped, so its samples are dropped.
				if (target == -1)
					continue;
				if (sourceWords != null)
				{
					for (int index = 0; index < imageWidth * imageHeight; index++)
						sourceWords[index * planeCount + target] = words[index * componentCount + scan];
				}
				else
				{
					for (int index = 0; index < imageWidth * imageHeight; index++)
						sourceBytes[index * planeCount + target] = bytes[index * componentCount + scan];
				}
			}
		}

		// Undoes the point transform by multiplying every sample by 2^successiveLow; for example,
		// successiveLow 2 turns a decoded 5 into 20.
		if (successiveLow != 0)
		{
			byte scale = (byte)(1 << successiveLow);
			if (sourceWords != null)
			{
				for (int index = 0; index < imageWidth * imageHeight * componentCount; index++)
					sourceWords[index] *= scale;
			}
			else
			{
				for (int index = 0; index < imageWidth * imageHeight * componentCount; index++)
					sourceBytes[index] *= scale;
			}
		}
	}

	internal override void FillBitBuffer(int count)
	{
		FillBitBuffer2(count);
	}

	/// <summary>
	/// bitBuffer holds pending bits from its most significant end. It first shifts out count
	/// consumed bits, then reads bytes while bitPosition, the shift for the next byte, is positive.
	/// </summary>
	internal void FillBitBuffer2(int count)
	{
		bitBuffer <<= count;
		bitPosition += count;
		while (bitPosition > 0)
		{
			dataStream.Read(readBuffer, 0, 1);
			int value = readBuffer[0];
			int bits = 8;
			// The byte after a 0xFF has a stuffed zero as its top bit, so that bit is shifted out
			// and only 7 bits count.
			if (stuffedZero)
			{
				bits = 7;
				value <<= 1;
			}
			stuffedZero = false;
			// 0xFF followed by a byte of 0x80 or more is a marker, not data, so both bytes are put
			// back for the marker reader.
			if (value == 255)
			{
				dataStream.Read(readBuffer, 0, 1);
				if (readBuffer[0] >= 128)
				{
					dataStream.Position -= 2L;
					// Stopping is tolerated only while bitPosition is at most 24; beyond that, the
					// bits already consumed were never loaded, so exception 723 is thrown.
					if (bitPosition > 24)
						throw new DicomException((DataElementCodec)null, 723);
					return;
				}
				// The next byte is rewound so that it is read again on the following pass with
				// stuffedZero set.
				dataStream.Position--;
				stuffedZero = true;
			}
			bitBuffer += (uint)(value << bitPosition);
			bitPosition -= bits;
		}
	}

	private uint ReadBits(int count)
	{
		// A zero count returns early because a uint shift by 32 is masked to a shift by 0 and
		// would return the whole buffer.
		if (count == 0)
			return 0u;
		// The top count bits are taken first; FillBitBuffer then shifts them out and refills.
		uint value = bitBuffer >> (32 - count);
		FillBitBuffer(count);
		return value;
	}

	/// <summary>
	/// Encodes one component line by line
	/// </summary>
	protected void EncodeLinesParallel(byte[] sourceData, ushort[] sourceData16, byte component)
	{
		// Byte input is widened into a pooled ushort array in parallel. A rented array can be
		// longer than requested, but only the first sourceData.Length entries are filled and read.
		ushort[] pixels = null;
		bool rented = false;
		if (sourceData != null)
		{
			rented = true;
			pixels = ArrayPool<ushort>.Shared.Rent(sourceData.Length);
			Parallel.For(0, sourceData.Length, index => pixels[index] = sourceData[index]);
		}
		else if (sourceData16 != null)
			pixels = sourceData16;

		// Each row has one padding sample at each end, so the neighbours of column 1 and of the
		// last column need no bounds checks; sample x lives at index x + 1.
		ushort[] previousRow = new ushort[imageWidth + 2];
		ushort[] currentRow = new ushort[imageWidth + 2];

		if (maxVal == 0)
			maxVal = (1 << precision) - 1;

		near = spectralStart;
		step = 2 * near + 1;
		// For example, maxVal 255 and near 2 give step 5 and range 259 / 5 + 1 = 52.
		range = (maxVal + 2 * near) / step + 1; //Ceiling((MAXVAL + 2*near) / (2*near + 1)
		qbpp = DicomHelpers.Log2Int(range - 1) + 1;
		bpp = Math.Max(2, DicomHelpers.Log2Int(maxVal + 1));
		// With bpp 8 this gives 32.
		limit = 2 * (bpp + Math.Max(8, bpp));

		SetDefaultThresholds();

		// For example, range 256 gives (256 + 32) / 64 = 4; small ranges are raised to 2.
		int initialSum = Math.Max(2, (range + 32) / 64);

		// Entries 0 to 364 are created, but index 364 signals run mode, so only 0 to 363 are ever
		// read as regular contexts.
		ContextModel[] contexts = DicomHelpers.RentArray<ContextModel>(367);
		for (ushort index = 0; index < 365; index++)
			contexts[index] = new ContextModel(initialSum);
		// runContext0 serves run interruptions where Ra and Rb differ by more than near, and
		// runContext1 serves those where they are within near.
		RunContextModel runContext0 = new RunContextModel(initialSum);
		RunContextModel runContext1 = new RunContextModel(initialSum);

		runIndex = 0;
		int Ra = 0, Rb = 0, Rc = 0;
		ushort rows = imageHeight;
		ushort cols = imageWidth;
		ushort maxSample = (ushort)maxVal;
		ushort mask = (ushort)((1 << precision) - 1);

		for (uint row = 0; row < rows; row++)
		{
			// Sample (row, column) of this component is read at (row * width + column) * stride +
			// offset inside the interleaved input.
			ushort stride = (ushort)(component != 0 || componentCount != 1 ? componentCount : 1);
			ushort offset = (ushort)(component != 0 || componentCount != 1 ? component : 0);
			for (int column = 0; column < cols; column++)
				currentRow[column + 1] = Math.Min((ushort)(pixels[(row * imageWidth + column) * stride + offset] & mask), maxSample);

			uint col = 1;
			// The first column's left neighbour is the sample above it, and the last column's
			// upper-right neighbour repeats the last upper sample; the first row sees zeros.
			currentRow[0] = previousRow[1];
			previousRow[imageWidth + 1] = previousRow[imageWidth];
			while (col <= cols)
			{
				Ra = currentRow[col - 1];
				Rc = previousRow[col - 1];
				Rb = previousRow[col];
				int D1 = previousRow[col + 1] - Rb;
				int D2 = Rb - Rc;
				int D3 = Rc - Ra;
				bool IsSignReverted;
				int Context = GetContext(D1, D2, D3, out IsSignReverted);

				// All three gradients quantized to zero: samples equal to Ra within near are coded
				// as a run.
				if (Context == 364)
				{
					uint Breakpos = col;
					// Each run sample is overwritten with Ra, so the encoder keeps predicting from
					// the same values the decoder reconstructs.
					while (Math.Abs(currentRow[col] - (ushort)Ra) <= near && col <= cols)
						currentRow[col++] = (ushort)Ra;
					int RUNcnt = (int)(col - Breakpos);
					// The second argument tells EncodeRun that the run reached the end of the row,
					// in which case no interruption sample follows.
					EncodeRun(RUNcnt, col == cols + 1);
					if (col != cols + 1)
					{
						Rb = previousRow[col];
						int runType = 0;
						if (Math.Abs(Ra - Rb) <= near)
							runType = 1;
						int prediction = Rb;
						if (runType == 1)
							prediction = Ra;
						int Errval = currentRow[col] - prediction;
						int sign = 1;
						// With runType 0, the error is negated when Ra > Rb, and sign remembers
						// this so the reconstruction can undo it.
						if (runType == 0 && Ra > Rb)
						{
							Errval *= -1;
							sign = -1;
						}
						int ERRFIXEDval = 0;
						// Quantizes the error to multiples of step, rounding to nearest. With near
						// 2: 7 becomes 9 / 5 = 1, -7 becomes -1, and 2 becomes 0.
						if (near > 0)
						{
							if (Errval > 0)
								Errval = (Errval + near) / (2 * near + 1);
							else
								Errval = -(near - Errval) / (2 * near + 1);

							ERRFIXEDval = prediction + sign * Errval * (2 * near + 1);
							if (ERRFIXEDval < 0)
								ERRFIXEDval = 0;
							else if (ERRFIXEDval > maxVal)
								ERRFIXEDval = maxVal;
						}
						else
							ERRFIXEDval = currentRow[col];
						// Modulo reduction into about -range/2 to range/2. For example, with range
						// 256, sample 4 and prediction 250: -246 + 256 = 10, which stays below
						// 128, so 10 is coded.
						if (Errval < 0)
							Errval += range;
						if (Errval >= (range + 1) / 2)
							Errval -= range;

						int sum;
						RunContextModel Cont;
						if (runType == 0)
						{
							sum = runContext0.AbsoluteSum;
							Cont = runContext0;
						}
						else
						{
							// Run type 1 adds half the sample count to the sum before computing k,
							// which the decoders repeat exactly.
							sum = runContext1.AbsoluteSum + (runContext1.SampleCount >> 1);
							Cont = runContext1;
						}

						int k = Cont.ComputeShiftFor(sum);
						// map picks which of the two mapped values a given magnitude uses,
						// according to k and whether negative errors have been the majority so
						// far.
						int map = 0;
						if (k == 0 && Errval > 0 && 2 * Cont.NegativeCount < Cont.SampleCount)
							map = 1;
						else if (Errval < 0 && 2 * Cont.NegativeCount >= Cont.SampleCount)
							map = 1;
						else if (Errval < 0 && k != 0)
							map = 1;
						// For example, with runType 0, k 0, error 2 and fewer than half of the
						// errors negative, map is 1 and the mapped error is 2 * 2 - 0 - 1 = 3.
						uint mappedError = (uint)(2 * Math.Abs(Errval) - runType - map);
						// EncodeRun has already decremented runIndex, so J[runIndex + 1] reads the
						// index in force before that. This gives the same escape point as the
						// decoders' limit - J[runIndex] - qbpp - 2.
						EncodeGolomb(k, (int)mappedError, limit - J[runIndex + 1] - 1);
						Cont.UpdateExtended(Errval, mappedError, runType, reset);
						// The reconstructed value, not the source sample, is stored so that later
						// predictions match the decoder's.
						currentRow[col++] = (ushort)ERRFIXEDval;
					}
				}
				else
				{
					ContextModel B = contexts[Context];

					int Predictedvalue;
					// Predicts from the left (Ra), above (Rb) and upper-left (Rc) samples. For Ra
					// 10 and Rb 20: Rc 25 gives 10, Rc 5 gives 20, and Rc 15 gives 10 + 20 - 15 =
					// 15.
					if (Rc >= Math.Max(Ra, Rb))
						Predictedvalue = Math.Min(Ra, Rb);
					else if (Rc <= Math.Min(Ra, Rb))
						Predictedvalue = Math.Max(Ra, Rb);
					else
						Predictedvalue = Ra + Rb - Rc;
					// The context's learned bias correction is applied with the context's sign,
					// and the result is clamped to 0..maxVal.
					if (IsSignReverted)
						Predictedvalue -= B.BiasCorrection;
					else
						Predictedvalue += B.BiasCorrection;

					if (Predictedvalue > maxVal)
						Predictedvalue = maxVal;
					else if (Predictedvalue < 0)
						Predictedvalue = 0;

					// The error is negated for sign-reverted contexts, so the two mirrored
					// gradient patterns share one context's statistics.
					int Errval = currentRow[col] - Predictedvalue;
					if (IsSignReverted)
						Errval = -Errval;

					int ERRFIXEDval;
					if (near == 0)
						ERRFIXEDval = currentRow[col];
					else
					{
						if (Errval > 0)
							Errval = (Errval + near) / (2 * near + 1);
						else
							Errval = -(near - Errval) / (2 * near + 1);

						ERRFIXEDval = Predictedvalue + Errval * (2 * near + 1) * (IsSignReverted ? -1 : 1);
						if (ERRFIXEDval < 0)
							ERRFIXEDval = 0;
						else if (ERRFIXEDval > maxVal)
							ERRFIXEDval = maxVal;
					}
					if (Errval < 0)
						Errval += range;
					if (Errval >= (range + 1) / 2)
						Errval -= range;

					int k = B.ComputeShift();
					int MErrval;
					// When lossless, k is 0 and the bias is strongly negative, the mapping is
					// swapped: errors 0 and -1 map to 1 and 0 instead of 0 and 1.
					if (near == 0 && k == 0 && 2 * B.Bias <= -B.SampleCount)
					{
						if (Errval >= 0)
							MErrval = 2 * Errval + 1;
						else
							MErrval = -2 * (Errval + 1);
					}
					else if (Errval >= 0)
						MErrval = 2 * Errval;
					else
						MErrval = -2 * Errval - 1;

					// Regular samples escape at the full limit.
					EncodeGolomb(k, MErrval, limit);
					// The model is updated with the quantized error, which the decoders also have
					// before they scale it back by step.
					B.UpdateModel(Errval, step, reset);
					currentRow[col++] = (ushort)ERRFIXEDval;
				}
			}

			// The finished row becomes the upper row for the next pass, and the old upper row is
			// reused as scratch.
			ushort[] swap = currentRow;
			currentRow = previousRow;
			previousRow = swap;
		}
		// Only the pooled copy made from byte input is returned; caller-owned 16-bit input is left
		// alone.
		if (rented)
			ArrayPool<ushort>.Shared.Return(pixels, false);
		DicomHelpers.ReturnArray<ContextModel>(contexts);
	}

	/// <summary>
	/// Encoding of runs of repeated pixels
	/// </summary>
	private void EncodeRun(int runLength, bool endOfLine)
	{
		// Each full segment writes a 1 bit and moves runIndex up. For example, at runIndex 0 a run
		// of 3 writes three 1 bits (J is 0 for the first four indices), then 0 and zero remainder
		// bits, and runIndex drops back to 2.
		while (runLength >= 1 << J[runIndex])
		{
			WriteBits(1u, 1);
			runLength -= 1 << J[runIndex];
			if (runIndex < 31)
				runIndex++;
		}
		// At the end of a row, a leftover partial segment is marked by a single 1 bit, which the
		// decoders read as filling up to the row end. runIndex is not decremented in this case.
		if (endOfLine)
		{
			if (runLength > 0)
				WriteBits(1u, 1);
			return;
		}
		// A 0 bit ends the run; the remainder follows in J[runIndex] bits, and then an
		// interruption sample is always coded.
		WriteBits(0u, 1);
		WriteBits((uint)runLength, J[runIndex]);
		if (runIndex > 0)
			runIndex--;
	}

	/// <summary>
	/// Encode a Golomb codeword, using the escape code when the unary part exceeds the limit
	/// </summary>
	private void EncodeGolomb(int parameter, int value, int codeLimit)
	{
		// The high part is sent in unary as highValue zeros and a 1, followed by the low parameter
		// bits. For example, with parameter 2, value 14 writes 0001 then 10.
		int highValue = value >> parameter;
		if (highValue < codeLimit - qbpp - 1)
		{
			// WriteBits takes at most 31 bits at a time, so a long run of zeros is written in two
			// pieces.
			if (highValue + 1 > 31)
			{
				WriteBits(0u, highValue / 2);
				highValue -= highValue / 2;
			}
			WriteBits(1u, highValue + 1);
			WriteBits((uint)value & ((1u << parameter) - 1u), parameter);
			return;
		}
		// Escape form: codeLimit - qbpp - 1 zeros in total, ending with a 1, then value - 1 in
		// qbpp bits. ReadGolomb adds the 1 back.
		int zeros = codeLimit - qbpp;
		while (zeros > 8)
		{
			WriteBits(0u, 8);
			zeros -= 8;
		}
		WriteBits(1u, zeros);
		WriteBits((uint)(value - 1), qbpp);
	}

	/// <summary>
	/// Writes numBits bits to the output in a stuffed format
	/// </summary>
	private void WriteBits(uint bits, int numBits)
	{
		// bitCount counts pending bits at the top of bitBuffer; this branch handles words that
		// would not fit in the 32-bit buffer.
		if (32 - bitCount - numBits < 0)
		{   // Have to byte stuff
			numBits -= 8 - bitCount;
			bitCount = 8;
			byte data = (byte)(bitBuffer >> 24);
			AppendByte(data);
			bitBuffer <<= 8;
			bitCount -= 8;
			if (data == 0xff)
			{
				bitBuffer >>= 1;
				bitCount++;
			}
		}
		bitBuffer |= bits << (32 - bitCount - numBits);
		bitCount += numBits;
		// Whole bytes are emitted as they fill. After 0xFF the buffer is shifted right one bit, so
		// the next byte starts with a stuffed zero, which FillBitBuffer2 drops.
		while (bitCount >= 8)
		{
			byte data = (byte)(bitBuffer >> 24);
			AppendByte(data);
			bitBuffer <<= 8;
			bitCount -= 8;
			if (data == 0xff)
			{
				bitBuffer >>= 1;
				bitCount++;
			}
		}
	}

	/// <summary>
	/// Decodes a line interleaved scan
	/// </summary>
	protected void DecodeLines(byte[] destination, ushort[] destination16)
	{
		// Each component keeps its own runIndex and upper row, while the 365 regular contexts and
		// the two run contexts are shared by all components.
		int[] runIndices = new int[componentCount];
		ushort[] output = null;
		if (destination16 != null)
			output = destination16;
		else if (destination != null)
			output = DicomHelpers.RentArray<ushort>(destination.Length);

		ushort[][] previousRows = new ushort[componentCount][];
		for (int component = 0; component < componentCount; component++)
			previousRows[component] = new ushort[imageWidth + 2];
		ushort[] currentRow = new ushort[imageWidth + 2];

		if (maxVal == 0)
			maxVal = (1 << precision) - 1;

		near = spectralStart;
		step = 2 * near + 1;
		range = (maxVal + 2 * near) / step + 1;
		int modulus = range * step;
		qbpp = DicomHelpers.Log2Int(range - 1) + 1;
		bpp = Math.Max(2, DicomHelpers.Log2Int(maxVal + 1));
		limit = 2 * (bpp + Math.Max(8, bpp));
		golombLimit = limit - qbpp - 1;

		SetDefaultThresholds();

		int initialSum = Math.Max(2, (range + 32) / 64);
		ContextModel[] contexts = DicomHelpers.RentArray<ContextModel>(367);
		for (int index = 0; index < 365; index++)
			contexts[index] = new ContextModel(initialSum);
		RunContextModel runContext0 = new RunContextModel(initialSum);
		RunContextModel runContext1 = new RunContextModel(initialSum);

		int Ra = 0, Rb = 0, Rc = 0;
		// Number of line groups, rounded up. For example, height 5 with a maximum vertical factor
		// of 2 gives 4 / 2 + 1 = 3.
		int lineGroups = (imageHeight - 1) / maxVerticalFactor + 1;
		for (int group = 0; group < lineGroups; group++)
		{
			for (int component = 0; component < componentCount; component++)
			{
				int lines = verticalFactors[component];
				int componentWidth = imageWidth * horizontalFactors[component] / maxHorizontalFactor;
				for (int line = 0; line < lines; line++)
				{
					// runIndex is loaded per component line and saved back after it, so components
					// in the same group do not disturb each other's run state.
					runIndex = runIndices[component];
					ushort[] previousRow = previousRows[component];
					uint col = 1;
					currentRow[0] = previousRow[1];
					previousRow[componentWidth + 1] = previousRow[componentWidth];
					while (col <= componentWidth)
					{
						Ra = currentRow[col - 1];
						Rc = previousRow[col - 1];
						Rb = previousRow[col];
						int D1 = previousRow[col + 1] - Rb;
						int D2 = Rb - Rc;
						int D3 = Rc - Ra;
						bool IsSignReverted;
						int Context = GetContext(D1, D2, D3, out IsSignReverted);
						if (Context == 364)
						{
							bool lineComplete = false;
							// Each 1 bit fills a full segment, or whatever remains of the line. A
							// segment cut short by the line end leaves runIndex unchanged and ends
							// the line with no interruption sample.
							while (ReadBits(1) == 1u)
							{
								uint runSize = 1u << J[runIndex];
								uint count = (uint)Math.Min((long)runSize, componentWidth - col + 1L);
								for (int index = 0; index < count; index++)
									currentRow[col++] = (ushort)Ra;
								if (runSize == count && runIndex < 31)
									runIndex++;
								if (col > componentWidth)
								{
									lineComplete = true;
									break;
								}
							}
							if (lineComplete)
								continue;

							// The remainder is capped one short of the line end, so a position is
							// always left for the interruption sample.
							uint remainder = ReadBits(J[runIndex]);
							remainder = (uint)Math.Min((long)remainder, componentWidth - col);
							for (int index = 0; index < remainder; index++)
								currentRow[col++] = (ushort)Ra;

							Rb = previousRow[col];
							int runType;
							int prediction;
							int sum;
							RunContextModel Cont;
							// Mirrors the encoder: within near predicts from Ra with run type 1,
							// otherwise predicts from Rb with run type 0.
							if (Math.Abs(Ra - Rb) <= near)
							{
								runType = 1;
								prediction = Ra;
								sum = runContext1.AbsoluteSum + (runContext1.SampleCount >> 1);
								Cont = runContext1;
							}
							else
							{
								runType = 0;
								prediction = Rb;
								sum = runContext0.AbsoluteSum;
								Cont = runContext0;
							}
							int k = Cont.ComputeShiftFor(sum);
							uint mapped = ReadGolomb(k, limit - J[runIndex] - qbpp - 2);
							// Inverts the encoder's mapping. With k 0 and negatives in the
							// minority, code 3 gives 2 and code 2 gives -1, matching the encoder's
							// mapped values.
							uint code = (uint)(mapped + runType);
							int Errval;
							if (code == 0u)
								Errval = 0;
							else if (k == 0)
							{
								if (2 * Cont.NegativeCount < Cont.SampleCount)
								{
									if (code % 2u == 0u)
										Errval = -(int)(code >> 1);
									else
										Errval = (int)((code + 1u) >> 1);
								}
								else if (code % 2u == 0u)
									Errval = (int)(code >> 1);
								else
									Errval = -(int)((code + 1u) >> 1);
							}
							else if (code % 2u == 0u)
								Errval = (int)(code >> 1);
							else
								Errval = -(int)((code + 1u) >> 1);

							// The model update needs the error before the Ra > Rb sign flip, as
							// the encoder used it.
							int errorValue = Errval;
							if (runType == 0 && Ra > Rb)
								Errval = -Errval;
							// Undoes the encoder's modulo reduction. For example, with prediction
							// 250, error 10 and modulus 256, (250 + 10 + 256) % 256 = 4. Values
							// outside -near..maxVal + near are wrapped once, then clamped.
							int sample = (prediction + Errval * step + modulus) % modulus;
							if (sample < -near)
								sample += modulus;
							else if (sample > maxVal + near)
								sample -= modulus;
							if (sample < 0)
								sample = 0;
							else if (sample > maxVal)
								sample = maxVal;
							currentRow[col++] = (ushort)sample;
							Cont.UpdateExtended(errorValue, mapped, runType, reset);
							if (runIndex > 0)
								runIndex--;
						}
						else
						{
							ContextModel B = contexts[Context];
							int Predictedvalue;
							if (Rc >= Math.Max(Ra, Rb))
								Predictedvalue = Math.Min(Ra, Rb);
							else if (Rc <= Math.Min(Ra, Rb))
								Predictedvalue = Math.Max(Ra, Rb);
							else
								Predictedvalue = Ra + Rb - Rc;
							if (IsSignReverted)
								Predictedvalue -= B.BiasCorrection;
							else
								Predictedvalue += B.BiasCorrection;
							if (Predictedvalue > maxVal)
								Predictedvalue = maxVal;
							else if (Predictedvalue < 0)
								Predictedvalue = 0;

							int k = B.ComputeShift();
							int MErrval = (int)ReadGolomb(k, golombLimit);
							int Errval;
							if (near == 0 && k == 0 && 2 * B.Bias <= -B.SampleCount)
							{
								if ((MErrval & 1) > 0)
									Errval = (MErrval - 1) / 2;
								else
									Errval = -MErrval / 2 - 1;
							}
							else if ((MErrval & 1) == 0)
								Errval = MErrval / 2;
							else
								Errval = -(MErrval + 1) / 2;
							// The context is updated with the quantized error before it is scaled
							// by step, matching the encoder's order.
							B.UpdateModel(Errval, step, reset);
							Errval *= near * 2 + 1;
							if (IsSignReverted)
								Errval = -Errval;
							int sample = (Predictedvalue + Errval + modulus) % modulus;
							if (sample < -near)
								sample += modulus;
							else if (sample > maxVal + near)
								sample -= modulus;
							if (sample < 0)
								sample = 0;
							else if (sample > maxVal)
								sample = maxVal;
							currentRow[col++] = (ushort)sample;
						}
					}

					// Subsampled components are replicated to full size. For example, with a ratio
					// of 2 horizontally, output x reads decoded sample x / 2, and with a ratio of
					// 2 vertically each decoded line fills two output rows.
					int horizontalRatio = maxHorizontalFactor / horizontalFactors[component];
					int verticalRatio = maxVerticalFactor / verticalFactors[component];
					for (int repeat = 0; repeat < verticalRatio; repeat++)
					{
						for (uint x = 0; x < imageWidth; x++)
							output[((group * maxVerticalFactor + line * verticalRatio + repeat) * imageWidth + x) * componentCount + component] = currentRow[x / horizontalRatio + 1];
					}
					// The decoded line becomes this component's upper row, and that component's
					// old upper row becomes the scratch line for whichever component is decoded
					// next.
					previousRows[component] = currentRow;
					currentRow = previousRow;
					runIndices[component] = runIndex;
				}
			}
		}
		// Byte output takes the low byte of each decoded value; the pooled array is returned
		// unless it is the caller's 16-bit array.
		if (destination != null)
			Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, destination, 0, destination.Length);
		if (output != destination16)
			DicomHelpers.ReturnArray<ushort>(output);
		DicomHelpers.ReturnArray<ContextModel>(contexts);
	}

	/// <summary>
	/// Decodes a sample interleaved scan
	/// </summary>
	protected void DecodeInterleaved(byte[] destination, ushort[] destination16)
	{
		ushort[] output = null;
		if (destination16 != null)
			output = destination16;
		else if (destination != null)
			output = DicomHelpers.RentArray<ushort>(destination.Length);

		// Pixels are stored whole: sample c of column x sits at x * componentCount + c, with one
		// padding pixel at each end of the row.
		ushort[] previousRow = new ushort[(imageWidth + 2) * componentCount];
		ushort[] currentRow = new ushort[(imageWidth + 2) * componentCount];

		if (maxVal == 0)
			maxVal = (1 << precision) - 1;

		near = spectralStart;
		step = 2 * near + 1;
		range = (maxVal + 2 * near) / step + 1;
		int modulus = range * step;
		qbpp = DicomHelpers.Log2Int(range - 1) + 1;
		bpp = Math.Max(2, DicomHelpers.Log2Int(maxVal + 1));
		limit = 2 * (bpp + Math.Max(8, bpp));
		golombLimit = limit - qbpp - 1;

		SetDefaultThresholds();

		int initialSum = Math.Max(2, (range + 32) / 64);
		ContextModel[] contexts = DicomHelpers.RentArray<ContextModel>(367);
		for (int index = 0; index < 365; index++)
			contexts[index] = new ContextModel(initialSum);
		RunContextModel runContext = new RunContextModel(initialSum);

		runIndex = 0;
		int rows = imageHeight;
		int cols = imageWidth;
		int[] contextIds = new int[componentCount];
		bool[] signReverted = new bool[componentCount];

		for (uint row = 0; row < rows; row++)
		{
			uint col = 1;
			for (int component = 0; component < componentCount; component++)
			{
				// Edge padding is set per component, the same way as in the single-component
				// decoders.
				currentRow[component] = previousRow[componentCount + component];
				previousRow[(imageWidth + 1) * componentCount + component] = previousRow[imageWidth * componentCount + component];
			}
			while (col <= cols)
			{
				// Run mode applies only when every component's context is 364; otherwise every
				// component of the pixel is coded regularly.
				bool runMode = true;
				for (int component = 0; component < componentCount; component++)
				{
					int Ra = currentRow[col * componentCount + component - componentCount];
					int Rc = previousRow[col * componentCount + component - componentCount];
					int Rb = previousRow[col * componentCount + component];
					int D1 = previousRow[col * componentCount + component + componentCount] - Rb;
					int D2 = Rb - Rc;
					int D3 = Rc - Ra;
					bool IsSignReverted;
					contextIds[component] = GetContext(D1, D2, D3, out IsSignReverted);
					signReverted[component] = IsSignReverted;
					if (contextIds[component] != 364)
						runMode = false;
				}

				if (runMode)
				{
					bool lineComplete = false;
					// Runs copy whole pixels from the left, so all components repeat together.
					while (ReadBits(1) == 1u)
					{
						uint runSize = 1u << J[runIndex];
						uint count = (uint)Math.Min((long)runSize, cols - col + 1L);
						for (int index = 0; index < count * componentCount; index++)
							currentRow[col * componentCount + index] = currentRow[col * componentCount + index - componentCount];
						col += count;
						if (runSize == count && runIndex < 31)
							runIndex++;
						if (col > imageWidth)
						{
							lineComplete = true;
							break;
						}
					}
					if (lineComplete)
						continue;

					uint remainder = ReadBits(J[runIndex]);
					remainder = (uint)Math.Min((long)remainder, cols - col);
					for (int index = 0; index < remainder * componentCount; index++)
						currentRow[col * componentCount + index] = currentRow[(col - 1) * componentCount + index];
					col += remainder;

					// The pixel that ends a run is decoded component by component through the
					// single run context, always with run type 0, predicting from Rb and flipping
					// the sign when Ra > Rb.
					for (int component = 0; component < componentCount; component++)
					{
						int Ra = currentRow[col * componentCount + component - componentCount];
						int Rb = previousRow[col * componentCount + component];
						int prediction = Rb;
						int sum = runContext.AbsoluteSum;
						int k = runContext.ComputeShiftFor(sum);
						uint mapped = ReadGolomb(k, limit - J[runIndex] - qbpp - 2);
						uint code = mapped;
						int Errval;
						if (code == 0u)
							Errval = 0;
						else if (k == 0)
						{
							if (2 * runContext.NegativeCount < runContext.SampleCount)
							{
								if (code % 2u == 0u)
									Errval = -(int)(code >> 1);
								else
									Errval = (int)((code + 1u) >> 1);
							}
							else if (code % 2u == 0u)
								Errval = (int)(code >> 1);
							else
								Errval = -(int)((code + 1u) >> 1);
						}
						else if (code % 2u == 0u)
							Errval = (int)(code >> 1);
						else
							Errval = -(int)((code + 1u) >> 1);

						int errorValue = Errval;
						if (Ra > Rb)
							Errval = -Errval;
						int sample = (prediction + Errval * step + modulus) % modulus;
						if (sample < -near)
							sample += modulus;
						else if (sample > maxVal + near)
							sample -= modulus;
						if (sample < 0)
							sample = 0;
						else if (sample > maxVal)
							sample = maxVal;
						currentRow[col * componentCount + component] = (ushort)sample;
						runContext.UpdateExtended(errorValue, mapped, 0, reset);
					}
					col++;
					if (runIndex > 0)
						runIndex--;
				}
				else
				{
					for (int component = 0; component < componentCount; component++)
					{
						int Ra = currentRow[col * componentCount + component - componentCount];
						int Rc = previousRow[col * componentCount + component - componentCount];
						int Rb = previousRow[col * componentCount + component];
						ContextModel B = contexts[contextIds[component]];
						int Predictedvalue;
						if (Rc >= Math.Max(Ra, Rb))
							Predictedvalue = Math.Min(Ra, Rb);
						else if (Rc <= Math.Min(Ra, Rb))
							Predictedvalue = Math.Max(Ra, Rb);
						else
							Predictedvalue = Ra + Rb - Rc;
						if (signReverted[component])
							Predictedvalue -= B.BiasCorrection;
						else
							Predictedvalue += B.BiasCorrection;
						if (Predictedvalue > maxVal)
							Predictedvalue = maxVal;
						else if (Predictedvalue < 0)
							Predictedvalue = 0;

						int k = B.ComputeShift();
						int MErrval = (int)ReadGolomb(k, golombLimit);
						int Errval;
						if (near == 0 && k == 0 && 2 * B.Bias <= -B.SampleCount)
						{
							if ((MErrval & 1) > 0)
								Errval = (MErrval - 1) / 2;
							else
								Errval = -MErrval / 2 - 1;
						}
						else if ((MErrval & 1) == 0)
							Errval = MErrval / 2;
						else
							Errval = -(MErrval + 1) / 2;
						B.UpdateModel(Errval, step, reset);
						Errval *= near * 2 + 1;
						if (signReverted[component])
							Errval = -Errval;
						int sample = (Predictedvalue + Errval + modulus) % modulus;
						if (sample < -near)
							sample += modulus;
						else if (sample > maxVal + near)
							sample -= modulus;
						if (sample < 0)
							sample = 0;
						else if (sample > maxVal)
							sample = maxVal;
						currentRow[col * componentCount + component] = (ushort)sample;
					}
					col++;
				}
			}
			// Copying starts after the left padding pixel.
			Array.Copy(currentRow, (long)componentCount, output, (long)(row * imageWidth * componentCount), (long)(imageWidth * componentCount));
			ushort[] swap = currentRow;
			currentRow = previousRow;
			previousRow = swap;
		}
		if (destination != null)
			Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, destination, 0, destination.Length);
		if (output != destination16)
			DicomHelpers.ReturnArray<ushort>(output);
		DicomHelpers.ReturnArray<ContextModel>(contexts);
	}

	/// <summary>
	/// Decodes a non interleaved scan, either lossless or near lossless
	/// </summary>
	protected void TransformLines(byte[] destination, ushort[] destination16, bool nearLossless)
	{
		// Non-interleaved scans decode a single component; the output index is row * width + x.
		ushort[] output = null;
		if (destination16 != null)
			output = destination16;
		else if (destination != null)
			output = DicomHelpers.RentArray<ushort>(destination.Length);

		ushort[] previousRow = new ushort[imageWidth + 2];
		ushort[] currentRow = new ushort[imageWidth + 2];

		if (maxVal == 0)
			maxVal = (1 << precision) - 1;

		near = spectralStart;
		// With near 0, the formulas reduce to step 1 and range maxVal + 1, so both branches agree
		// in that case.
		if (nearLossless)
		{
			step = 2 * near + 1;
			range = (maxVal + 2 * near) / step + 1;
		}
		else
		{
			step = 1;
			range = maxVal + 1;
		}
		int modulus = range * step;
		qbpp = DicomHelpers.Log2Int(range - 1) + 1;
		bpp = Math.Max(2, DicomHelpers.Log2Int(maxVal + 1));
		limit = 2 * (bpp + Math.Max(8, bpp));
		golombLimit = limit - qbpp - 1;

		SetDefaultThresholds();

		int initialSum = Math.Max(2, (range + 32) / 64);
		ContextModel[] contexts = DicomHelpers.RentArray<ContextModel>(367);
		for (ushort index = 0; index < 365; index++)
			contexts[index] = new ContextModel(initialSum);
		RunContextModel runContext0 = new RunContextModel(initialSum);
		RunContextModel runContext1 = new RunContextModel(initialSum);

		runIndex = 0;
		int Ra = 0, Rb = 0, Rc = 0;
		int rows = imageHeight;
		int cols = imageWidth;
		for (uint row = 0; row < rows; row++)
		{
			uint col = 1;
			currentRow[0] = previousRow[1];
			previousRow[imageWidth + 1] = previousRow[imageWidth];
			while (col <= cols)
			{
				Ra = currentRow[col - 1];
				Rc = previousRow[col - 1];
				Rb = previousRow[col];
				int D1 = previousRow[col + 1] - Rb;
				int D2 = Rb - Rc;
				int D3 = Rc - Ra;
				bool IsSignReverted;
				// When lossless, QuantizeLossless is used, which places no dead zone of width near
				// around zero.
				int Context = nearLossless ? GetContext(D1, D2, D3, out IsSignReverted) : GetLosslessContext(D1, D2, D3, out IsSignReverted);
				if (Context == 364)
				{
					bool lineComplete = false;
					while (ReadBits(1) == 1u)
					{
						uint runSize = 1u << J[runIndex];
						uint count = (uint)Math.Min((long)runSize, cols - col + 1L);
						for (int index = 0; index < count; index++)
							currentRow[col++] = (ushort)Ra;
						if (runSize == count && runIndex < 31)
							runIndex++;
						if (col > imageWidth)
						{
							lineComplete = true;
							break;
						}
					}
					if (lineComplete)
						continue;

					uint remainder = ReadBits(J[runIndex]);
					remainder = (uint)Math.Min((long)remainder, cols - col);
					for (int index = 0; index < remainder; index++)
						currentRow[col++] = (ushort)Ra;

					Rb = previousRow[col];
					int runType;
					int prediction;
					int sum;
					RunContextModel Cont;
					if (Math.Abs(Ra - Rb) <= near)
					{
						runType = 1;
						prediction = Ra;
						sum = runContext1.AbsoluteSum + (runContext1.SampleCount >> 1);
						Cont = runContext1;
					}
					else
					{
						runType = 0;
						prediction = Rb;
						sum = runContext0.AbsoluteSum;
						Cont = runContext0;
					}
					int k = Cont.ComputeShiftFor(sum);
					uint mapped = ReadGolomb(k, limit - J[runIndex] - qbpp - 2);
					uint code = (uint)(mapped + runType);
					int Errval;
					if (code == 0u)
						Errval = 0;
					else if (k == 0)
					{
						if (2 * Cont.NegativeCount < Cont.SampleCount)
						{
							if (code % 2u == 0u)
								Errval = -(int)(code >> 1);
							else
								Errval = (int)((code + 1u) >> 1);
						}
						else if (code % 2u == 0u)
							Errval = (int)(code >> 1);
						else
							Errval = -(int)((code + 1u) >> 1);
					}
					else if (code % 2u == 0u)
						Errval = (int)(code >> 1);
					else
						Errval = -(int)((code + 1u) >> 1);

					int errorValue = Errval;
					if (runType == 0 && Ra > Rb)
						Errval = -Errval;
					int sample = (prediction + Errval * step + modulus) % modulus;
					if (nearLossless)
					{
						if (sample < -near)
							sample += modulus;
						else if (sample > maxVal + near)
							sample -= modulus;
						if (sample < 0)
							sample = 0;
						else if (sample > maxVal)
							sample = maxVal;
					}
					currentRow[col++] = (ushort)sample;
					Cont.UpdateExtended(errorValue, mapped, runType, reset);
					if (runIndex > 0)
						runIndex--;
				}
				else
				{
					ContextModel B = contexts[Context];
					int Predictedvalue;
					if (Rc >= Math.Max(Ra, Rb))
						Predictedvalue = Math.Min(Ra, Rb);
					else if (Rc <= Math.Min(Ra, Rb))
						Predictedvalue = Math.Max(Ra, Rb);
					else
						Predictedvalue = Ra + Rb - Rc;
					if (IsSignReverted)
						Predictedvalue -= B.BiasCorrection;
					else
						Predictedvalue += B.BiasCorrection;
					if (Predictedvalue > maxVal)
						Predictedvalue = maxVal;
					else if (Predictedvalue < 0)
						Predictedvalue = 0;

					int k = B.ComputeShift();
					int MErrval = (int)ReadGolomb(k, golombLimit);
					int Errval;
					// The swapped mapping applies whenever k is 0 and the bias is strongly
					// negative, provided the scan is lossless; this mirrors the encoder.
					if (nearLossless && near == 0 && k == 0 && 2 * B.Bias <= -B.SampleCount || !nearLossless && k == 0 && 2 * B.Bias <= -B.SampleCount)
					{
						if ((MErrval & 1) > 0)
							Errval = (MErrval - 1) / 2;
						else
							Errval = -MErrval / 2 - 1;
					}
					else if ((MErrval & 1) == 0)
						Errval = MErrval / 2;
					else
						Errval = -(MErrval + 1) / 2;
					B.UpdateModel(Errval, step, reset);
					if (nearLossless)
						Errval *= near * 2 + 1;
					if (IsSignReverted)
						Errval = -Errval;
					int sample = (Predictedvalue + Errval + modulus) % modulus;
					if (nearLossless)
					{
						if (sample < -near)
							sample += modulus;
						else if (sample > maxVal + near)
							sample -= modulus;
						if (sample < 0)
							sample = 0;
						else if (sample > maxVal)
							sample = maxVal;
					}
					currentRow[col++] = (ushort)sample;
				}
			}
			// Copying starts at index 1 of the row, skipping the left padding sample.
			Array.Copy(currentRow, 1L, output, (long)(row * imageWidth), (long)imageWidth);
			ushort[] swap = currentRow;
			currentRow = previousRow;
			previousRow = swap;
		}
		// For 16-bit output the decoded values are already in place.
		if (destination == null)
			return;
		for (int index = 0; index < destination.Length; index++)
			destination[index] = (byte)output[index];
		DicomHelpers.ReturnArray<ushort>(output);
		DicomHelpers.ReturnArray<ContextModel>(contexts);
	}

	/// <summary>
	/// Sets the default thresholds where none were given
	/// </summary>
	private void SetDefaultThresholds()
	{
		// For 8-bit data with near 0: factor (255 + 128) / 256 = 1, so t1 = 3, t2 = 7 and t3 = 21.
		if (maxVal >= 128)
		{
			int factor = (Math.Min(maxVal, 4095) + 128) / 256;
			if (t1 == 0)
				t1 = (ushort)ClampThreshold(factor + 2 + 3 * near, near + 1);
			if (t2 == 0)
				t2 = (ushort)ClampThreshold(factor * 4 + 3 + 5 * near, t1);
			if (t3 == 0)
				t3 = (ushort)ClampThreshold(factor * 17 + 4 + 7 * near, t2);
		}
		else
		{
			// For example, maxVal 15 gives factor 16, and the results fall to their floors t1 = 2,
			// t2 = 3, t3 = 4. Because only zero thresholds are filled, values from the options,
			// the preset segment or an earlier call are kept.
			int factor = 256 / (maxVal + 1);
			if (t1 == 0)
				t1 = (ushort)ClampThreshold(Math.Max(2, 3 / factor + 3 * near), near + 1);
			if (t2 == 0)
				t2 = (ushort)ClampThreshold(Math.Max(3, 7 / factor + 5 * near), t1);
			if (t3 == 0)
				t3 = (ushort)ClampThreshold(Math.Max(4, 21 / factor + 7 * near), t2);
		}
	}

	/// <summary>
	/// Returns value when it lies within minimum..maxVal, otherwise minimum, so each threshold is
	/// at least the one before it.
	/// </summary>
	private int ClampThreshold(int value, int minimum)
	{
		if (value <= maxVal && value >= minimum)
			return value;
		return minimum;
	}

	/// <summary>
	/// The three quantized gradients are combined into one number in 0..728, where 364 means all
	/// zero. Mirror patterns fold onto one index: (1, 0, 0) gives 445, which maps to 728 - 445 =
	/// 283, while (-1, 0, 0) gives 283 with the sign reverted.
	/// </summary>
	private int GetContext(int D1, int D2, int D3, out bool IsSignReverted)
	{
		int q1 = Quantize(D1);
		int q2 = Quantize(D2);
		int q3 = Quantize(D3);
		int context = q1 * 81 + q2 * 9 + q3 + 364;
		IsSignReverted = context < 364;
		if (!IsSignReverted)
			return 728 - context;
		return context;
	}

	/// <summary>
	/// Combines and folds the gradients the same way as GetContext, using QuantizeLossless.
	/// </summary>
	private int GetLosslessContext(int D1, int D2, int D3, out bool IsSignReverted)
	{
		int q1 = QuantizeLossless(D1);
		int q2 = QuantizeLossless(D2);
		int q3 = QuantizeLossless(D3);
		int context = q1 * 81 + q2 * 9 + q3 + 364;
		IsSignReverted = context < 364;
		if (!IsSignReverted)
			return 728 - context;
		return context;
	}

	/// <summary>
	/// Maps a gradient to -4..4, with zero for values within ±near. With t1 3, t2 7, t3 21 and near
	/// 0: 5 gives 2, and -5 gives -2.
	/// </summary>
	private int Quantize(int gradient)
	{
		if (gradient <= -t3)
			return -4;
		if (gradient <= -t2)
			return -3;
		if (gradient <= -t1)
			return -2;
		if (gradient < -near)
			return -1;
		if (gradient <= near)
			return 0;
		if (gradient < t1)
			return 1;
		if (gradient < t2)
			return 2;
		if (gradient < t3)
			return 3;
		return 4;
	}

	/// <summary>
	/// Only an exact zero maps to 0. For example, -3 with t1 3 and t2 7 gives -2, the same as
	/// Quantize gives when near is 0.
	/// </summary>
	private int QuantizeLossless(int gradient)
	{
		if (gradient == 0)
			return 0;
		if (gradient < 0)
		{
			if (gradient > -t1)
				return -1;
			if (gradient > -t2)
				return -2;
			if (gradient > -t3)
				return -3;
			return -4;
		}
		if (gradient < t1)
			return 1;
		if (gradient < t2)
			return 2;
		if (gradient < t3)
			return 3;
		return 4;
	}

	/// <summary>
	/// Copies the highest set bit into every lower bit, multiplies by a constant through shifts and
	/// subtractions, and uses the top six bits as an index into BIT_COUNT. ReadGolomb uses the
	/// result as the number of leading zero bits.
	/// </summary>
	private int CountLeadingZeros(uint value)
	{
		value |= value >> 1;
		value |= value >> 2;
		value |= value >> 4;
		value |= value >> 8;
		value |= value >> 16;
		value = (value << 3) - value;
		value = (value << 8) - value;
		value = (value << 8) - value;
		value = (value << 8) - value;
		return BIT_COUNT[(int)(value >> 26)];
	}

	/// <summary>
	/// Decodes a Golomb codeword, handling the escape code
	/// </summary>
	private uint ReadGolomb(int parameter, int codeLimit)
	{
		// The zeros and their terminating 1 are consumed in chunks of at most 24 bits. Past 48
		// zeros, bits are read one at a time.
		int zeros = CountLeadingZeros(bitBuffer);
		if (zeros < 24)
			FillBitBuffer2(zeros + 1);
		else
		{
			FillBitBuffer2(24);
			zeros = 24 + CountLeadingZeros(bitBuffer);
			if (zeros < 48)
				FillBitBuffer2(zeros - 23);
			else
			{
				FillBitBuffer2(24);
				zeros = 48;
				while (ReadBits(1) == 0u)
					zeros++;
			}
		}
		// An escaped word carries its value minus one in qbpp bits.
		if (zeros >= codeLimit)
			return ReadBits(qbpp) + 1u;
		// For example, parameter 2 with the bits 0001 10 gives (3 << 2) + 2 = 14.
		return (uint)((zeros << parameter) + (long)ReadBits(parameter));
	}

	/// <summary>
	/// Adaptive statistics for one context: sample count, sum of absolute errors, accumulated bias,
	/// and the correction added to predictions.
	/// </summary>
	private class ContextModel
	{
		public int SampleCount;
		public int AbsoluteSum;
		public int Bias;
		public int BiasCorrection;

		public ContextModel(int initialSum)
		{
			AbsoluteSum = initialSum;
			SampleCount = 1;
		}

		/// <summary>
		/// Updates the sums and counter, halving them at reset. It then moves the bias back toward
		/// -SampleCount..0 by one step, changing BiasCorrection by one.
		/// </summary>
		internal void UpdateModel(int Errval, int step, int reset)
		{
			Bias += Errval * step;
			AbsoluteSum += Math.Abs(Errval);
			if (SampleCount == reset)
			{
				// Halving keeps the averages while letting newer samples weigh more; a negative
				// bias rounds down, so -5 becomes -3.
				AbsoluteSum >>= 1;
				if (Bias >= 0)
					Bias >>= 1;
				else
					Bias = -((1 - Bias) >> 1);
				SampleCount >>= 1;
			}
			SampleCount++;
			// For example, with SampleCount 2 and Bias -3: Bias becomes -1 and BiasCorrection
			// drops by one.
			if (Bias <= -SampleCount)
			{
				Bias += SampleCount;
				if (BiasCorrection > MIN_C)
					BiasCorrection--;
				if (Bias <= -SampleCount)
					Bias = -SampleCount + 1;
			}
			else if (Bias > 0)
			{
				Bias -= SampleCount;
				if (BiasCorrection < MAX_C)
					BiasCorrection++;
				if (Bias > 0)
					Bias = 0;
			}
		}

		/// <summary>
		/// Returns the smallest k with SampleCount &lt;&lt; k &gt;= AbsoluteSum. For example, count
		/// 4 and sum 20 give k = 3, because 32 is the first value not below 20.
		/// </summary>
		public int ComputeShift()
		{
			int k = 0;
			while ((uint)(SampleCount << k) < AbsoluteSum)
				k++;
			return k;
		}
	}

	/// <summary>
	/// Run-interruption context, which also counts negative errors to choose the error mapping.
	/// </summary>
	private class RunContextModel : ContextModel
	{
		public int NegativeCount;

		public RunContextModel(int initialSum) : base(initialSum)
		{
		}

		internal void UpdateExtended(int Errval, uint mappedError, int runType, int reset)
		{
			if (Errval < 0)
				NegativeCount++;
			// Adds about half the mapped error, less the run type. For example, mapped 3 adds 2
			// with run type 0 and 1 with run type 1.
			AbsoluteSum += (int)(((long)(mappedError + 1u) - runType) >> 1);
			if (SampleCount == reset)
			{
				AbsoluteSum >>= 1;
				SampleCount >>= 1;
				NegativeCount >>= 1;
			}
			SampleCount++;
		}

		/// <summary>
		/// Same search as ComputeShift, but against a sum supplied by the caller, which for run
		/// type 1 includes half the sample count.
		/// </summary>
		internal int ComputeShiftFor(int sum)
		{
			int k = 0;
			while ((uint)(SampleCount << k) < sum)
				k++;
			return k;
		}
	}
}
