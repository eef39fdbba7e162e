/*
 * Holds the grid of code blocks for one component at one resolution, with per-block state bytes
 * and visited flags kept alongside. The constructor sizes the grid from the tile component and
 * adds each new TileLayer to the stream's o list; a zero-area grid leaves every array null.
 * InitializeBlocks clears pass data from a given pass onward. ScanPasses fills LowCoeffs and
 * HighCoeffs from the passes each block has present.
 */
using System;

internal class CodeBlockGrid
{
    public DataGrid LowPass;
    public DataGrid HighPass;
    public DataGrid LowCoeffs;
    public DataGrid HighCoeffs;
    public byte[,] States;
    public bool[,] Visited;
    public int Generation;
    public TileLayer[,] CodeBlocks;
    public int Resolution;
    public int Width;
    public int Height;
    public TileComponent Component;
    private readonly BitStream stream;
    public int ComponentIndex;
    public int OriginX;
    public int OriginY;
    public int Offset;
    public BlockStore Style;

    /// <summary>
    /// Starts from a shallow MemberwiseClone, so CodeBlocks, LowCoeffs, HighCoeffs, Component and
    /// the stream stay shared with the original. Only LowPass, HighPass, States and Visited are
    /// replaced, with the two arrays copied through Array.Clone, so flags changed in the copy leave
    /// the original's untouched.
    /// </summary>
    internal CodeBlockGrid Clone()
    {
        CodeBlockGrid grid = MemberwiseClone() as CodeBlockGrid;
        if (this.LowPass != null)
        {
            grid.LowPass = this.LowPass.c();
        }
        if (this.HighPass != null)
        {
            grid.HighPass = this.HighPass.c();
        }
        if (this.States != null)
        {
            grid.States = (this.States.Clone() as byte[,]);
        }
        if (this.Visited != null)
        {
            grid.Visited = (this.Visited.Clone() as bool[,]);
        }
        return grid;
    }

    /// <summary>
    /// Resets Lengths to 0 and Present to false in every block for passes from firstPass up to, but
    /// not including, the band's pass count; earlier entries are kept, so firstPass 2 with a count
    /// of 5 clears passes 2, 3 and 4 only.
    /// </summary>
    internal void InitializeBlocks(int firstPass)
    {
        int passCount = this.Component.Bands[this.ComponentIndex].e;
        // CodeBlocks stays null when the constructor saw a zero-area grid, leaving nothing to
        // reset.
        if (this.CodeBlocks == null)
        {
            return;
        }
        TileLayer[,] array = this.CodeBlocks;
        int upperBound = array.GetUpperBound(0);
        int upperBound2 = array.GetUpperBound(1);
        int lowerBound = array.GetLowerBound(0);
        for (int x = lowerBound; x <= upperBound; x++)
        {
            for (int y = array.GetLowerBound(1); y <= upperBound2; y++)
            {
                TileLayer block = array[x, y];
                for (int pass = firstPass; pass < passCount; pass++)
                {
                    block.Lengths[pass] = 0;
                    block.Present[pass] = false;
                }
            }
        }
    }

    public CodeBlockGrid(int originX, int componentIndex, int originY, int resolution, BitStream stream, TileComponent component, BlockStore style)
    {
        this.Offset = stream.v(component, componentIndex) - originX;
        this.Style = style;
        this.Resolution = resolution;
        this.OriginX = originX;
        this.ComponentIndex = componentIndex;
        this.OriginY = originY;
        this.Component = component;
        this.Width = component.GetCodeBlockIndexX(this.OriginX, this.ComponentIndex, this.OriginY, this.Resolution);
        this.Height = component.GetCodeBlockIndexY(this.OriginX, this.ComponentIndex, this.OriginY, this.Resolution);
        this.stream = stream;
        // With either dimension zero, every array stays null and no block is added to the stream.
        if (this.Width * this.Height == 0)
        {
            return;
        }
        this.LowPass = DataGrid.c(this.Width, this.Height, stream);
        this.HighPass = DataGrid.c(this.Width, this.Height, stream);
        this.States = new byte[this.Width, this.Height];
        this.Visited = new bool[this.Width, this.Height];
        this.CodeBlocks = new TileLayer[this.Width, this.Height];
        for (int i = 0; i < this.Width; i++)
        {
            for (int j = 0; j < this.Height; j++)
            {
                // Every block starts in state 3, the same value ScanPasses writes back for a block
                // with a present pass.
                this.States[i, j] = 3;
                this.CodeBlocks[i, j] = new TileLayer(component.BaseBand.e, this.OriginX, this.Resolution, i, j, this);
                stream.o.Add(this.CodeBlocks[i, j]);
            }
        }
    }

    /// <summary>
    /// Walks the blocks row by row. LowCoeffs gets the index of each block's first present pass, so
    /// Present {false, true, true} gives 1, and HighCoeffs gets the block's Offset; both stay
    /// int.MaxValue when no pass is present. Each present pass also sets vf on the matching Style
    /// entry.
    /// </summary>
    public void ScanPasses(bool rewind)
    {
        int[,] array = new int[this.Width, this.Height];
        int[,] array2 = new int[this.Width, this.Height];
        for (int j = 0; j < this.Height; j++)
        {
            for (int i = 0; i < this.Width; i++)
            {
                TileLayer c = this.CodeBlocks[i, j];
                array[i, j] = int.MaxValue;
                array2[i, j] = int.MaxValue;
                int u = this.Component.BaseBand.e;
                // Rewinding attaches a block that has streams but no current source to its first
                // stream at position 0; a block that already has a source keeps its position.
                if (rewind && c.Streams != null && c.Source == null)
                {
                    c.Source = c.Streams[0];
                    c.Source.Position = 0L;
                }
                for (int num = 0; num < u; num++)
                {
                    if (!c.Present[num])
                    {
                        continue;
                    }
                    if (array[i, j] == int.MaxValue)
                    {
                        array[i, j] = num;
                    }
                    array2[i, j] = c.Offset;
                    this.Style.b[num].vf = true;
                    this.States[i, j] = 3;
                }
            }
        }
        this.LowCoeffs = DataGrid.c(this.Width, this.Height, array, this.stream);
        this.HighCoeffs = DataGrid.c(this.Width, this.Height, array2, this.stream);
        // The flat length Width * Height covers the whole two-dimensional array, so every visited
        // flag is cleared.
        if (rewind && this.Visited != null)
        {
            Array.Clear(this.Visited, 0, this.Width * this.Height);
        }
    }
}
