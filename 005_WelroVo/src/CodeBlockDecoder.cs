/*
 * Decodes one code block's coefficients bit plane by bit plane with a RangeDecoder and writes the
 * signed results into the archive's per-component, per-resolution, per-band arrays.
 * DecodeCodeBlock runs the block's passes in groups of three, chosen by pass % 3: a pass with a
 * run-length shortcut, a neighbour-driven significance pass, and a refinement pass. All three
 * share the packed states words, their double buffer previousStates, and the Magnitudes and Signs
 * sample arrays. ClearBuffers resets that state before the passes and WriteCoefficients reads it
 * afterwards, both through the StateIndex layout. The context helpers turn packed neighbour bits
 * into indices into the ProbabilityModel set built by CreateContexts.
 */
using System;
using System.Drawing;

internal partial class CodeBlockDecoder : BlockDecoderBase {
    /// <summary>
    /// Per-row flags sit three bits apart in each state word; these single-row values are at row
    /// 0's position and are shifted left by row * 3 to reach rows 1 to 3.
    /// </summary>
    private const uint VisitedFlag = 2097152u;
    private const uint RefinedFlag = 1048576u;
    private const uint SignificantFlag = 16u;
    private const uint SignFlag = 524288u;
    /// <summary>
    /// RowFlags has bits 0, 3, 6 and 9 set. Multiplying a single-row flag by it gives that flag for
    /// all four rows, so SignificantRows, VisitedRows, SignRows and RefinedRows each equal their
    /// single flag times 585.
    /// </summary>
    private const uint RowFlags = 585u;
    private const uint SignificantRows = 9360u;
    private const uint VisitedRows = 1226833920u;
    private const uint SignRows = 306708480u;
    private const uint RefinedRows = 613416960u;
    private const int MaxBlockSize = 64;
    private const int MaxSampleCount = 4096;
    private const int PaddedSampleCount = 4356;
    /// <summary>
    /// Sixty-four columns plus one border column on each side. With 16 stripes plus a border stripe
    /// above and below, this gives the 1188 words of states.
    /// </summary>
    private const int StateStride = 66;
    private const int Border = 1;

    /// <summary>
    /// Indexed by height % 4 in ClearBuffers; entry 0 is never read because a height divisible by 4
    /// returns early.
    /// </summary>
    private static readonly uint[] PaddingStates = new uint[] { 0u, 306184192u, 301989888u, 268435456u };
    private static readonly byte[] ZeroContextsLow = new byte[] { 0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7, 0, 1, 3, 3, 1, 2, 3, 3, 5, 6, 7, 7, 6, 6, 7, 7, 5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 5, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 1, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 2, 2, 3, 3, 2, 2, 3, 3, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 6, 6, 7, 7, 6, 6, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 3, 3, 4, 4, 3, 3, 4, 4, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8, 8, 8, 8, 8 };
    private static readonly byte[] ZeroContextsHigh = new byte[] { 0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 0, 1, 5, 6, 1, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 5, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 1, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 2, 2, 6, 6, 2, 2, 6, 6, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 3, 3, 7, 7, 3, 3, 7, 7, 4, 4, 7, 7, 4, 4, 7, 7, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 6, 6, 8, 8, 6, 6, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8, 7, 7, 8, 8 };
    private static readonly byte[] ZeroContextsDiagonal = new byte[] { 0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7, 0, 3, 1, 4, 3, 6, 4, 7, 1, 4, 2, 5, 4, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 1, 4, 2, 5, 4, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 2, 5, 2, 5, 5, 7, 5, 7, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 3, 6, 4, 7, 6, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 6, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 4, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 5, 7, 5, 7, 7, 8, 7, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8, 7, 8, 7, 8, 8, 8, 8, 8 };
    /// <summary>
    /// Indexed by GetSignContext's result. The low seven bits of an entry pick a model in contexts,
    /// and an entry of 128 or more inverts the decoded bit; for example 138 selects contexts[10]
    /// and flips the bit.
    /// </summary>
    private static readonly byte[] SignContexts = new byte[] { 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138, 140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 9, 9, 10, 138, 9, 9, 10, 138, 12, 12, 13, 11, 140, 140, 139, 141, 12, 12, 13, 11, 12, 12, 13, 11, 12, 12, 13, 11, 9, 9, 10, 138, 140, 140, 139, 141, 140, 140, 139, 141, 9, 9, 10, 138, 140, 140, 139, 141, 10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140, 10, 10, 10, 9, 10, 10, 10, 9, 13, 13, 13, 12, 139, 139, 139, 140, 13, 13, 13, 12, 13, 13, 13, 12, 13, 13, 13, 12, 10, 10, 10, 9, 139, 139, 139, 140, 139, 139, 139, 140, 10, 10, 10, 9, 139, 139, 139, 140, 138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141, 138, 138, 9, 138, 138, 138, 9, 138, 11, 11, 12, 11, 141, 141, 140, 141, 11, 11, 12, 11, 11, 11, 12, 11, 11, 11, 12, 11, 138, 138, 9, 138, 141, 141, 140, 141, 141, 141, 140, 141, 138, 138, 9, 138, 141, 141, 140, 141 };
    private static readonly int[] RefinementDistortionLast = new int[128];
    private static readonly int[] RefinementDistortion = new int[128];
    private static readonly int[] SignificanceDistortionLast = new int[128];
    private static readonly int[] SignificanceDistortion = new int[128];

    private int bandType;
    private int bitPlane;
    private uint bitValue;
    private uint refinementThreshold;
    private readonly Archive archive;
    private bool componentFlag;

    /// <summary>
    /// Fills four 128-entry 16.16 fixed-point tables for value = i / 64, which runs from 0 to just
    /// under 2. For i = 64 (value 1), both Last tables hold 1.5 * 65536 = 98304,
    /// SignificanceDistortion holds 1.25 * 65536 = 81920 and RefinementDistortion holds 0.25 *
    /// 65536 = 16384. For i = 0, SignificanceDistortion is negative (-114688).
    /// </summary>
    static CodeBlockDecoder() {
        for (int i = 0; i < 128; i++) {
            double value = i / 64d;
            RefinementDistortionLast[i] = (int)((value * value + 0.5) * 65536d);
            SignificanceDistortionLast[i] = (int)((value * value + 0.5) * 65536d);
            SignificanceDistortion[i] = (int)((3d * value - 1.75) * 65536d);
            // Values above 1 use value - 0.75 and values up to 1 use 1.25 - value; i = 96 (1.5)
            // gives 0.75 * 65536 = 49152.
            if (value > 1d) {
                RefinementDistortion[i] = (int)((value - 0.75) * 65536d);
            }
            else {
                RefinementDistortion[i] = (int)((1.25 - value) * 65536d);
            }
        }
    }

    /// <summary>
    /// One word per column of a four-row stripe, three flag bits per row. The significance pass
    /// swaps the two arrays and rebuilds states from the previous contents.
    /// </summary>
    private uint[] states = new uint[1188];
    private uint[] previousStates = new uint[1188];
    /// <summary>
    /// Indexed by (state index &lt;&lt; 2) + row, so each state word owns four consecutive samples.
    /// Signs holds half of the bit value at which the sample was last coded, and this is added to
    /// the magnitude on output.
    /// </summary>
    public uint[] Magnitudes = new uint[4624];
    public uint[] Signs = new uint[4624];

    internal CodeBlockDecoder(Archive archive) {
        this.archive = archive;
    }

    /// <summary>
    /// Reads the block's geometry and pass count, decodes every pass into states, Magnitudes and
    /// Signs, optionally rescales large magnitudes by the component's shift, and then writes the
    /// block out. It returns early with nothing written when the pass count is 0, or when block.e
    /// is null or empty; in the second case the buffers have already been cleared.
    /// </summary>
    public void DecodeCodeBlock(Block block) {
        Lattice lattice = block.j;
        Tile tile = block.j.Model;
        this.bandType = lattice.Channel;
        int layer = lattice.Layer;
        int component = lattice.Index;
        int phase = lattice.Phase;
        if (block.s() == 0) {
            return;
        }
        Rectangle bounds = tile.i(layer, component, phase, block.m, block.n, this.bandType);
        int width = bounds.Width;
        int height = bounds.Height;
        ProbabilityModel runLengthContext = null;
        ProbabilityModel uniformContext = null;
        ProbabilityModel[] contexts = null;
        int shift = 0;
        if (tile.i(component) != null) {
            shift = tile.i(component).d;
        }
        // Runs before the empty-data check, so the buffers are reset even when nothing is decoded.
        this.ClearBuffers(width, height);
        this.componentFlag = tile.Components[component].w();
        if (block.e == null || block.e.Length == 0) {
            return;
        }
        RangeDecoder decoder = new RangeDecoder(block);
        for (int pass = 0; pass < block.s(); pass++) {
            bool bypass = tile.Components[component].t((uint)pass);
            bool restart = tile.Components[component].t(pass - 1);
            // Fresh models are built for the first pass and, when u() is true, again before every
            // later pass, so adaptive statistics do not carry over.
            if (pass == 0 || tile.Components[component].u()) {
                CreateContexts(out runLengthContext, out uniformContext, out contexts);
            }
            // After the first pass, when t(pass - 1) is true the decoder is asked to switch
            // streams using this pass's bypass flag; if the switch fails the pass is skipped
            // entirely.
            if (pass != 0 && restart && !decoder.SwitchStream(bypass)) {
                continue;
            }
            // The first pass codes one plane and each later group of three shares the next lower
            // one: (pass + 2) / 3 gives 0 for pass 0, 1 for passes 1 to 3 and 2 for passes 4 to 6.
            // With shift 0, c(...) = 8 and q = 2, the planes are 5, then 4, then 3.
            this.bitPlane = shift + (tile.DefaultResolutions[component].c(tile, layer, component, this.bandType) - 1 - block.q - (pass + 2) / 3);
            if (this.bitPlane < 0) {
                this.bitPlane = 0;
            }
            // For plane 3, bitValue is 8, refinementThreshold is 32 and halfValue is 4. At plane
            // 0, halfValue becomes 0.
            this.bitValue = 1u << this.bitPlane;
            this.refinementThreshold = this.bitValue << 2;
            uint halfValue = this.bitValue / 2u;
            // Rounds up to whole stripes; a height of 10 gives 3 stripes, the last one partial.
            int stripeCount = (height + 3) / 4;
            switch (pass % 3) {
                case 0:
                    for (int stripe = 0; stripe < stripeCount; stripe++) {
                        int index = this.StateIndex(0, stripe);
                        for (int column = 0; column < width; column++, index++) {
                            uint state = this.states[index];
                            // Skips columns whose four rows are all already significant.
                            if ((state & SignificantRows) == SignificantRows) {
                                continue;
                            }
                            int startRow = 0;
                            bool knownSignificant = false;
                            // When none of the bits in this mask are set, one run-length bit
                            // decides the whole column. A 0 means all four rows stay insignificant
                            // (startRow 4 skips the loop). A 1 is followed by two uniform bits
                            // giving the first significant row, which is then taken as significant
                            // without a further bit.
                            if ((state & 306970623u) == 0u) {
                                if (!decoder.DecodeBit(runLengthContext)) {
                                    startRow = 4;
                                }
                                else {
                                    startRow = decoder.DecodeValue(uniformContext, 2);
                                    knownSignificant = true;
                                }
                            }
                            int sample = (index << 2) + startRow;
                            for (int row = startRow; row < 4; row++, sample++) {
                                uint rowState = this.states[index] >> row * 3;
                                // Skips samples that are already significant, already signed, or
                                // visited by this plane's significance pass.
                                if ((rowState & (SignificantFlag | SignFlag | VisitedFlag)) != 0u) {
                                    continue;
                                }
                                bool significant;
                                if (knownSignificant) {
                                    significant = true;
                                    knownSignificant = false;
                                }
                                else {
                                    significant = decoder.DecodeBit(contexts[this.GetZeroContext(rowState)]);
                                }
                                if (!significant) {
                                    continue;
                                }
                                byte signContext = SignContexts[(int)this.GetSignContext(rowState, index, row)];
                                // Decodes the sign with the context picked from SignContexts and
                                // inverts it for entries of 128 or more.
                                bool negative = decoder.DecodeBit(contexts[signContext & 127]) ^ (signContext >= 128);
                                this.a(row, index, negative);
                                // A newly significant sample gets magnitude bitValue and half a
                                // step in Signs; at plane 3 it would be written out as 8 + 4 = 12.
                                this.Magnitudes[sample] = this.bitValue;
                                this.Signs[sample] = halfValue;
                            }
                        }
                    }
                    // When x() is true, four uniform bits follow this pass, and any value other
                    // than 10 aborts decoding with DicomException 524.
                    if (tile.Components[component].x() && decoder.DecodeValue(uniformContext, 4) != 10) {
                        throw new WelroVo.DicomException(524);
                    }
                    break;
                case 1:
                    // Keeps the pre-pass states in previousStates so the refinement pass can tell
                    // which samples were already being refined before this plane.
                    uint[] swap = this.states;
                    this.states = this.previousStates;
                    this.previousStates = swap;
                    for (int stripe = 0; stripe < 16; stripe++) {
                        int index = this.StateIndex(0, stripe);
                        for (int column = 0; column < MaxBlockSize; column++) {
                            uint previous = this.previousStates[index];
                            // Clears each row's visited flag. It also shifts SignificantRows left
                            // by 16, which turns SignificantFlag (bit 4) into RefinedFlag (bit 20)
                            // for every row already significant. The whole 16 by 64 area is
                            // rebuilt regardless of the block's size.
                            this.states[index++] = (previous & ~VisitedRows) | (previous & SignificantRows) << 16;
                        }
                    }
                    // In bypass passes both the significance bit and the sign come from
                    // contexts[0] with no neighbour-based context lookup.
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
                                    // Only samples whose state has some of the bits in 495 set are
                                    // coded in this pass; the others are left for the run-length
                                    // pass.
                                    if ((rowState & 495u) == 0u) {
                                        continue;
                                    }
                                    // The visited flag is set before the bit is decoded, so the
                                    // run-length pass skips this sample on this plane whether or
                                    // not it became significant.
                                    this.states[index] |= VisitedFlag << rowShift;
                                    if (!decoder.DecodeBit(contexts[0])) {
                                        continue;
                                    }
                                    bool negative = decoder.DecodeBit(contexts[0]);
                                    this.a(row, index, negative);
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
                                    this.states[index] |= VisitedFlag << rowShift;
                                    if (!decoder.DecodeBit(contexts[zeroContext])) {
                                        continue;
                                    }
                                    byte signContext = SignContexts[(int)this.GetSignContext(rowState, index, row)];
                                    bool negative = decoder.DecodeBit(contexts[signContext & 127]) ^ (signContext >= 128);
                                    this.a(row, index, negative);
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
                            // Columns with no row marked for refinement are skipped, but sample
                            // still advances by four to stay aligned with index.
                            if ((state & RefinedRows) == 0u) {
                                sample += 4;
                                continue;
                            }
                            // When all four rows were already flagged for refinement before this
                            // plane's swap, each was refined on an earlier plane, so every row
                            // uses contexts[16] directly. This matches what GetRefinementContext
                            // would return.
                            if ((this.previousStates[index] & RefinedRows) == RefinedRows) {
                                for (int row = 0; row < 4; row++, sample++, state >>= 3) {
                                    if ((state & RefinedFlag) == 0u) {
                                        continue;
                                    }
                                    if (decoder.DecodeBit(contexts[16])) {
                                        this.Magnitudes[sample] += this.bitValue;
                                    }
                                    // Each refined sample's half-step drops to the current plane,
                                    // whether or not its bit was set.
                                    this.Signs[sample] = halfValue;
                                }
                            }
                            else {
                                for (int row = 0; row < 4; row++, sample++, state >>= 3) {
                                    if ((state & RefinedFlag) == 0u) {
                                        continue;
                                    }
                                    uint magnitude = this.Magnitudes[sample];
                                    // Picks contexts 14, 15 or 16 from the sample's magnitude and
                                    // neighbour bits; a set bit adds bitValue to the magnitude.
                                    if (decoder.DecodeBit(contexts[(int)this.GetRefinementContext(state, magnitude)])) {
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
        if (tile.i(component) != null) {
            int precision = tile.DefaultResolutions[component].c(tile, layer, component, this.bandType);
            // The precedence makes this 1 << (precision - 1). For precision 8 the limit is 128, so
            // with shift 2 a magnitude of 256 becomes 64 while 100 stays unchanged.
            int limit = 1 << precision - 1;
            for (int sample = 0; sample < this.Magnitudes.Length; sample++) {
                if ((long)this.Magnitudes[sample] >= limit) {
                    this.Magnitudes[sample] >>= shift;
                }
            }
        }
        // Signs is not rescaled here, so the half-step added on output stays at its decoded size.
        this.WriteCoefficients(component, layer, width, height, bounds.Left, bounds.Top, this.bandType, tile);
    }

    /// <summary>
    /// Offsets both coordinates by the one-word border. For example, StateIndex(0, 0) is 67 and
    /// StateIndex(3, 2) is 3 + 1 + 3 * 66 = 202.
    /// </summary>
    private int StateIndex(int column, int stripe) {
        return column + 1 + (stripe + 1) * StateStride;
    }

    /// <summary>
    /// Zeroes all state and sample arrays, then preloads the column words of a partial last stripe
    /// with PaddingStates[height % 4]. This gives the rows past the height a preset state instead
    /// of zero. For a height of 10 the remainder is 2 and stripe 2 (rows 8 and 9) is padded across
    /// the block's width.
    /// </summary>
    public void ClearBuffers(int width, int height) {
        Array.Clear(this.states, 0, this.states.Length);
        Array.Clear(this.Magnitudes, 0, this.Magnitudes.Length);
        Array.Clear(this.Signs, 0, this.Signs.Length);
        int remainder = height % 4;
        if (remainder == 0) {
            return;
        }
        uint padding = PaddingStates[remainder];
        int index = this.StateIndex(0, height / 4);
        for (int column = 0; column < width; column++) {
            this.states[index++] = padding;
        }
    }

    /// <summary>
    /// Converts each decoded sample to a signed int and stores it at [column + left, row + top] in
    /// the band's array, then marks that band as included. Rows past the height in the last stripe
    /// are clipped by lastRow.
    /// </summary>
    private void WriteCoefficients(int component, int level, int width, int height, int left, int top, int band, Tile tile) {
        // The resolution counts down from v(tile, component); any band above 0 adds one. With v =
        // 5, level 2 and band 1, the resolution is 4.
        int resolution = this.archive.v(tile, component) - level;
        if (band > 0) {
            resolution++;
        }
        // Called before indexing archive.q so that q[component][resolution][band] can be read on
        // the next line.
        this.archive.v<int>(component, resolution, this.archive.v(tile, component), this.archive.q);
        int[,] target = this.archive.q[component][resolution][band];
        int stripeCount = (height + 3) / 4;
        for (int stripe = 0; stripe < stripeCount; stripe++) {
            int index = this.StateIndex(0, stripe);
            int firstRow = stripe << 2;
            int lastRow = Math.Min(height, firstRow + 4);
            for (int column = 0; column < width; column++) {
                int sample = index << 2;
                uint state = this.states[index++];
                for (int row = firstRow; row < lastRow; row++) {
                    // The output value is magnitude plus the stored half-step, negated when this
                    // row's SignFlag is set; the state is shifted by 3 per row to reach the next
                    // row's flags.
                    ulong magnitude = this.Magnitudes[sample] + this.Signs[sample];
                    int sign = (state & SignFlag) != 0u ? -1 : 1;
                    target[column + left, row + top] = (int)((long)magnitude * sign);
                    sample++;
                    state >>= 3;
                }
            }
        }
        tile.CodeBlockIncluded[component][resolution][band] = true;
    }

    private double GetSignificanceDistortion(int magnitude, int plane) {
        double value = 0d;
        if (this.bitValue == 1u) {
            return value * value + 0.5;
        }
        return 3d * value - 1.75;
    }

    private double GetRefinementDistortion(int magnitude, int plane) {
        double value = 0d;
        if (this.bitValue == 1u) {
            return value * value + 0.5;
        }
        if (value > 1d) {
            return value - 0.75;
        }
        return 1.25 - value;
    }

    /// <summary>
    /// When the level is nonzero, the horizontal level drops by one when bit 0 of band + 1 is
    /// clear, and the vertical level drops when bit 1 is clear. Band 0 lowers only the vertical
    /// level, band 1 only the horizontal, band 2 neither, and band 3 both. The result is the
    /// product of the two level norms.
    /// </summary>
    private double GetBandNorm(int level, int component, int band, Tile tile) {
        int horizontalLevel = level;
        int verticalLevel = level;
        if (level != 0) {
            if ((band + 1 & 1) == 0) {
                horizontalLevel--;
            }
            if ((band + 1 & 2) == 0) {
                verticalLevel--;
            }
        }
        return this.GetLevelNorm(horizontalLevel, component, tile) * this.GetLevelNorm(verticalLevel, component, tile);
    }

    /// <summary>
    /// With size = 2^v(tile, component), level 0 returns size(size + 1)(2size + 1) / (3size²) - 1,
    /// which is 1.5 for v = 1. Other levels sum squared terms over count = 2 &lt;&lt; (v - level)
    /// steps, double the sum and add 0.5625. For v = 2 and level 1: count is 4, the sum is
    /// 0.1171875 + 0.0625, and the result is 0.359375 + 0.5625 = 0.921875.
    /// </summary>
    private double GetLevelNorm(int level, int component, Tile tile) {
        double size = 1 << this.archive.v(tile, component);
        if (level == 0) {
            return size * (size + 1d) * (2d * size + 1d) / (3d * size * size) - 1d;
        }
        double result = 0d;
        int count = 2 << this.archive.v(tile, component) - level;
        for (int i = 1; i <= count; i++) {
            double term = -0.25 * i / count;
            result += term * term;
        }
        for (int i = 1; i < count / 2; i++) {
            double term = -0.25 + 2d * i / count;
            result += term * term;
        }
        result *= 2d;
        result += 0.5625;
        return result;
    }

    /// <summary>
    /// Builds the run-length model, the uniform model and 17 further models. Index 0 is created
    /// with kind c and indices 1 to 16 with kind d; refinement uses 14 to 16 and bypass coding uses
    /// 0.
    /// </summary>
    private static void CreateContexts(out ProbabilityModel runLength, out ProbabilityModel uniform, out ProbabilityModel[] contexts) {
        runLength = new ProbabilityModel(ProbabilityModel.a.b);
        uniform = new ProbabilityModel(ProbabilityModel.a.a);
        contexts = new ProbabilityModel[17];
        contexts[0] = new ProbabilityModel(ProbabilityModel.a.c);
        for (int i = 1; i < 17; i++) {
            contexts[i] = new ProbabilityModel(ProbabilityModel.a.d);
        }
    }

    /// <summary>
    /// Builds an index into SignContexts from the sample's shifted state. Row 0 takes neighbour
    /// bits from different positions than rows 1 to 3. When bit 8 of the partial result is set, the
    /// left column's (index - 1) SignFlag for the same row is folded in, and bit 32 does the same
    /// for the right column (index + 1).
    /// </summary>
    private uint GetSignContext(uint state, int index, int row) {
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
    /// A magnitude of at least four times bitValue means the sample was refined on an earlier plane
    /// and gets context 16. Otherwise context 15 is used when any neighbour bit in 495 is set, and
    /// 14 when none is. With bitValue 4, magnitude 8 gives 14 or 15, while magnitude 16 gives 16.
    /// </summary>
    private byte GetRefinementContext(uint state, uint magnitude) {
        if (magnitude >= this.refinementThreshold) {
            return 16;
        }
        if ((state & 495u) > 0u) {
            return 15;
        }
        return 14;
    }

    /// <summary>
    /// The low nine state bits index a 512-entry table chosen by bandType: 0 or 2 use
    /// ZeroContextsLow, 1 uses ZeroContextsHigh, and any other value uses ZeroContextsDiagonal.
    /// </summary>
    private byte GetZeroContext(uint state) {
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
