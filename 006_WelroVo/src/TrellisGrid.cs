/// <summary>
/// Holds a Rows-by-Columns grid of ResolutionBlock cells for one X, Y, Stride and Level position,
/// along with per-cell Flags, Visited marks and GridLevel layers built on a shared ByteStream. The
/// constructor sizes the grid through the model's m and n results and passes each new cell to
/// stream.o.Add. For a zero-sized grid it leaves the arrays null. Relax clears the tail of every
/// cell's Offsets and Present entries. Optimize scans Present to rebuild the Costs and Paths layers
/// and set axw on the parent's matching azg entries. Copy gives separate per-cell state but keeps
/// the same cells.
/// </summary>
internal class TrellisGrid
{
    private readonly ByteStream stream;
    public int Level;
    public int Rows;
    public int Columns;
    public ResolutionBlock[,] Cells;
    public BlockSet Parent;
    public int Y;
    public int X;
    public int Stride;
    public bool[,] Visited;
    public GridLevel Primary;
    public GridLevel Costs;
    public byte[,] Flags;
    public int Remaining;
    public int PendingCount;
    public BitMath Model;
    public GridLevel Secondary;
    public GridLevel Paths;

    //-----------------------------------------------------------------------

    public TrellisGrid(int x, int y, int stride, int level, ByteStream stream, BitMath model, BlockSet parent)
    {
        this.Remaining = stream.v(model, y) - x;
        this.Parent = parent;
        this.Level = level;
        this.X = x;
        this.Y = y;
        this.Stride = stride;
        this.Model = model;
        this.Rows = model.m(this.X, this.Y, this.Stride, this.Level);
        this.Columns = model.n(this.X, this.Y, this.Stride, this.Level);

        this.stream = stream;

        // With no rows or no columns the constructor stops here, leaving Primary, Secondary,
        // Flags, Visited and Cells null; Copy and Relax check for this.
        if ((this.Rows * this.Columns) == 0) return;

        this.Primary = GridLevel.BuildEmpty(this.Rows, this.Columns, stream);
        this.Secondary = GridLevel.BuildEmpty(this.Rows, this.Columns, stream);
        this.Flags = new byte[this.Rows, this.Columns];
        this.Visited = new bool[this.Rows, this.Columns];
        this.Cells = new ResolutionBlock[this.Rows, this.Columns];

        for (var row = 0; row < this.Rows; row++)
        {
            for (var column = 0; column < this.Columns; column++)
            {
                // Each cell starts with flag 3, the value Optimize also restores for cells with
                // any Present entry.
                this.Flags[row, column] = (byte)3;
                this.Cells[row, column] = new ResolutionBlock(model.BaseResolution.e, this.X, this.Level, row, column, this);
                stream.o.Add(this.Cells[row, column]);
            }
        }
    }
    //-----------------------------------------------------------------------

    internal TrellisGrid Copy()
    {
        // MemberwiseClone shares every reference. Only Primary, Secondary, Flags and Visited are
        // replaced below, so Cells, Costs, Paths, Parent, Model and the stream stay shared, and an
        // edit to a cell shows in both grids.
        TrellisGrid copy = this.MemberwiseClone() as TrellisGrid;

        if (null != this.Primary)
            copy.Primary = this.Primary.DeepCopy();

        if (null != this.Secondary)
            copy.Secondary = this.Secondary.DeepCopy();

        if (null != this.Flags)
            copy.Flags = this.Flags.Clone() as byte[,];

        if (null != this.Visited)
            copy.Visited = this.Visited.Clone() as bool[,];

        return copy;
    }

    //-----------------------------------------------------------------------

    internal void Relax(int start)
    {
        // Clears entries from start up to the Resolutions[Y].e limit in each cell; a start at or
        // past the limit changes nothing.
        int limit = this.Model.Resolutions[this.Y].e;

        if (this.Cells == null) return;

        foreach (ResolutionBlock cell in this.Cells)
        {
            for (int index = start; index < limit; index++)
            {
                cell.Offsets[index] = 0;
                cell.Present[index] = false;
            }
        }
    }

    //-----------------------------------------------------------------------

    public void Optimize(bool reset)
    {
        // Both tables keep int.MaxValue for a cell with no Present entry.
        var first = new int[this.Rows, this.Columns];
        var counts = new int[this.Rows, this.Columns];

        for (int column = 0; column < this.Columns; column++)
        {
            for (int row = 0; row < this.Rows; row++)
            {
                ResolutionBlock cell = this.Cells[row, column];
                first[row, column] = int.MaxValue;
                counts[row, column] = int.MaxValue;
                int resolutions = this.Model.BaseResolution.e;

                // With reset, a cell with Streams but no Source gets the first stream rewound to
                // 0; a cell that already has a Source keeps it and its position.
                if (reset && cell.Streams != null && cell.Source == null)
                {
                    cell.Source = cell.Streams[0];
                    cell.Source.Position = 0;
                }

                for (int index = 0; index < resolutions; index++)
                {
                    // Example: Present false, true, true gives first index 1 and the cell's Count,
                    // and sets axw on azg entries 1 and 2.
                    if (!cell.Present[index]) continue;

                    if (first[row, column] == int.MaxValue)
                        first[row, column] = index;

                    counts[row, column] = cell.Count;
                    this.Parent.azg[index].axw = true;
                    this.Flags[row, column] = 3;
                }
            }
        }

        // Costs is built from the first-present indexes and Paths from the counts, replacing any
        // earlier layers.
        this.Costs = GridLevel.BuildFromSource(this.Rows, this.Columns, first, stream);
        this.Paths = GridLevel.BuildFromSource(this.Rows, this.Columns, counts, stream);

        // Visited is cleared only on reset and is skipped when null for a zero-sized grid.
        if (reset && this.Visited != null)
            System.Array.Clear(this.Visited, 0, this.Rows * this.Columns);
    }
}
