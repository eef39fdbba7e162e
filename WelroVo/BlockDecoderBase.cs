using System;

/// <summary>
/// State of one JPEG 2000 code block for the tier-1 bit-plane coder, shared by the decoder and
/// the encoder. Each state word holds one column of a stripe of four rows: bits 0 to 17 are the
/// significance of rows -1 to 4 of the column and its left and right neighbours, three bits a
/// row; then per row a sign, a refined and a visited flag (bit 19, 20, 21 for row 0, three bits
/// up per row). Bit 18 and bit 31 hold the signs of row -1 and row 4.
/// </summary>
internal abstract class BlockDecoderBase
{
	protected const uint VisitedFlag = 2097152u;
	protected const uint RefinedFlag = 1048576u;
	protected const uint SignificantFlag = 16u;
	protected const uint SignFlag = 524288u;
	protected const uint RowFlags = 585u;
	protected const uint SignificantRows = 9360u;
	protected const uint VisitedRows = 1226833920u;
	protected const uint SignRows = 306708480u;
	protected const uint RefinedRows = 613416960u;
	protected const int MaxBlockSize = 64;
	protected const int MaxSampleCount = 4096;
	protected const int PaddedSampleCount = 4356;
	protected const int StateStride = 66;
	protected const int Border = 1;

	internal static readonly uint[] PaddingStates = new uint[] { 0u, 306184192u, 301989888u, 268435456u };
	internal static readonly byte[] ZeroContextsLow = new byte[] { 0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7, 0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7, 5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8 };
	internal static readonly byte[] ZeroContextsHigh = new byte[] { 0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8 };
	internal static readonly byte[] ZeroContextsDiagonal = new byte[] { 0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7, 0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8 };
	internal static readonly byte[] SignContexts = new byte[] { 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138, 140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138, 140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141, 10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140, 10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140, 13, 13, 13, 12, 13, 13, 13, 12, 13, 13, 13, 12, 10, 10, 10, 9, 139, 139, 139, 140, 139, 139, 139, 140, 10, 10, 10, 9, 139, 139, 139, 140, 138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141, 138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141, 11, 11, 12, 11, 11, 11, 12, 11, 11, 11, 12, 11, 138, 138, 9, 138, 141, 141, 140, 141, 141, 141, 140, 141, 138, 138, 9, 138, 141, 141, 140, 141 };

	protected int bandType;
	protected int bitPlane;
	protected uint bitValue;
	protected uint refinementThreshold;
	protected uint[] states = new uint[1188];
	protected uint[] previousStates = new uint[1188];
	public uint[] Magnitudes = new uint[4624];
	public uint[] Signs = new uint[4624];


	protected int StateIndex(int column, int stripe)
	{
		// The state grid has a one-column and one-stripe border, giving a stride of 66 = 64 + 2.
		// Column 0 of stripe 0 is index 67. The border keeps index - 1 and index + 1 valid in
		// GetSignContext.
		return column + 1 + (stripe + 1) * StateStride;
	}

	public void ClearBuffers(int width, int height)
	{
		Array.Clear(this.states, 0, this.states.Length);
		Array.Clear(this.Magnitudes, 0, this.Magnitudes.Length);
		Array.Clear(this.Signs, 0, this.Signs.Length);
		// When height is not a multiple of 4, the stripe holding the leftover rows is preset from
		// PaddingStates by remainder (1..3). Its unused rows therefore do not carry zero flags.
		int remainder = height % 4;
		if (remainder == 0)
		{
			return;
		}
		uint padding = PaddingStates[remainder];
		int index = this.StateIndex(0, height / 4);
		for (int column = 0; column < width; column++)
		{
			this.states[index++] = padding;
		}
	}

	/// <summary>
	/// Marks row of the column at index significant, with its sign, in its own state word and in
	/// the significance bits of the eight neighbours, which may lie in the stripes above and below.
	/// </summary>
	protected void SetSignificant(int row, int index, bool negative)
	{
		int shift = row * 3;
		this.states[index] |= SignificantFlag << shift;
		this.states[index - 1] |= 32u << shift;
		this.states[index + 1] |= 8u << shift;
		if (negative)
		{
			this.states[index] |= SignFlag << shift;
		}
		if (row == 0)
		{
			// Row 4 of the stripe above.
			int above = index - StateStride;
			this.states[above] |= 65536u;
			this.states[above - 1] |= 131072u;
			this.states[above + 1] |= 32768u;
			if (negative)
			{
				this.states[above] |= 0x80000000u;
			}
		}
		if (row == 3)
		{
			// Row -1 of the stripe below.
			int below = index + StateStride;
			this.states[below] |= 2u;
			this.states[below - 1] |= 4u;
			this.states[below + 1] |= 1u;
			if (negative)
			{
				this.states[below] |= 262144u;
			}
		}
	}

	/// <summary>
	/// contexts[0] starts from a different initial model than contexts 1..16. All models are newly
	/// allocated on each call.
	/// </summary>
	protected static void CreateContexts(out BitContext runLength, out BitContext uniform, out BitContext[] contexts)
	{
		runLength = new BitContext(BitContext.InitialState.RunLength);
		uniform = new BitContext(BitContext.InitialState.Uniform);
		contexts = new BitContext[17];
		contexts[0] = new BitContext(BitContext.InitialState.ZeroNeighbours);
		for (int i = 1; i < 17; i++)
		{
			contexts[i] = new BitContext(BitContext.InitialState.Other);
		}
	}

	/// <summary>
	/// Row 0 draws its flags from different state bits than the other rows. The left and right
	/// neighbours' sign flags are added only when the matching bit (8 or 32) is set.
	/// </summary>
	protected uint GetSignContext(uint state, int index, int row) {
		uint context = state & 170u;
		if (row != 0) {
			context |= (state & 4259840u) >> 16;
		}
		else {
			context |= (state & 4194304u) >> 16 | (state & 262144u) >> 18;
		}
		if ((context & 8u) != 0u) {
			context |= (this.states[index - 1] >> row * 3 & SignFlag) >> 17;
		}
		if ((context & 32u) != 0u) {
			context |= (this.states[index + 1] >> row * 3 & SignFlag) >> 15;
		}
		return context;
	}

	/// <summary>
	/// Context 16 is used for magnitudes of at least 4 * bitValue. Otherwise context 15 is used
	/// when any of the masked state bits is set, and 14 when none is.
	/// </summary>
	protected byte GetRefinementContext(uint state, uint magnitude) {
		if (magnitude >= this.refinementThreshold) {
			return 16;
		}
		if ((state & 495u) > 0u) {
			return 15;
		}
		return 14;
	}

	/// <summary>
	/// The low 9 state bits index a 512-entry table. Band types 0 and 2 share one table, band type
	/// 1 uses another, and every other value uses the diagonal table.
	/// </summary>
	protected byte GetZeroContext(uint state) {
		uint index = state & 511u;
		if (this.bandType == 0 || this.bandType == 2) {
			return ZeroContextsLow[(int)index];
		}
		if (this.bandType == 1) {
			return ZeroContextsHigh[(int)index];
		}
		return ZeroContextsDiagonal[(int)index];
	}
}
