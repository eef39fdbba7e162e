/// <summary>
/// One adaptive context of the JPEG 2000 MQ arithmetic coder: the current probability state (an
/// index into the 47-state table of ITU-T T.800 Annex C) and the more probable symbol. RangeEncoder
/// codes with it; the decoders read the same fields.
/// </summary>
internal class BitContext
{
    /// <summary>
    /// Starting states of ITU-T T.800 Table D.7: Uniform is the uniform context (state 46), RunLength the
    /// run-length context (state 3), ZeroNeighbours the all-zero-neighbour context (state 4) and Other every other
    /// context (state 0).
    /// </summary>
    internal enum InitialState
    {
        Uniform,
        RunLength,
        ZeroNeighbours,
        Other,
    }

    private static readonly uint[] qe = {
        0x5601, 0x3401, 0x1801, 0x0AC1, 0x0521, 0x0221, 0x5601, 0x5401, 0x4801, 0x3801, 0x3001, 0x2401,
        0x1C01, 0x1601, 0x5601, 0x5401, 0x5101, 0x4801, 0x3801, 0x3401, 0x3001, 0x2801, 0x2401, 0x2201,
        0x1C01, 0x1801, 0x1601, 0x1401, 0x1201, 0x1101, 0x0AC1, 0x09C1, 0x08A1, 0x0521, 0x0441, 0x02A1,
        0x0221, 0x0141, 0x0111, 0x0085, 0x0049, 0x0025, 0x0015, 0x0009, 0x0005, 0x0001, 0x5601 };

    private static readonly byte[] nextMps = {
        1, 2, 3, 4, 5, 38, 7, 8, 9, 10, 11, 12, 13, 29, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24,
        25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 45, 46 };

    private static readonly byte[] nextLps = {
        1, 6, 9, 12, 29, 33, 6, 14, 14, 14, 17, 18, 20, 21, 14, 14, 15, 16, 17, 18, 19, 19, 20, 21,
        22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 46 };

    private int state;

    /// <summary>
    /// Probability estimate Qe of the less probable symbol in the current state.
    /// </summary>
    internal uint probability;

    /// <summary>
    /// The more probable symbol.
    /// </summary>
    internal bool mps;

    internal BitContext(InitialState initial)
    {
        switch (initial)
        {
            case InitialState.Uniform:
                this.SetState(46);
                break;
            case InitialState.RunLength:
                this.SetState(3);
                break;
            case InitialState.ZeroNeighbours:
                this.SetState(4);
                break;
            default:
                this.SetState(0);
                break;
        }
    }

    private void SetState(int index)
    {
        this.state = index;
        this.probability = qe[index];
    }

    /// <summary>
    /// Whether the more probable symbol swaps when a less probable symbol is coded in this state.
    /// </summary>
    internal bool SwitchesMpsOnLps()
    {
        return this.state == 0 || this.state == 6 || this.state == 14;
    }

    /// <summary>
    /// Moves to the next state after a less probable symbol.
    /// </summary>
    internal void NextLps()
    {
        this.SetState(nextLps[this.state]);
    }

    /// <summary>
    /// Moves to the next state after a more probable symbol.
    /// </summary>
    internal void NextMps()
    {
        this.SetState(nextMps[this.state]);
    }
}
