/*
 * Holds one Width-by-Height grid of Block cells for a given layer, index, phase and channel of a
 * Tile model, together with per-cell marks, visited flags and Pyramid structures that Route reads
 * and updates cell by cell. The constructor sizes the grid from the model and registers every new
 * Block in archive.o. Copy gives a duplicate its own mutable per-cell state. Prepare clears
 * per-cell entries from a starting position. Relax rebuilds the Distances and Predecessors
 * pyramids from the cells' flags, and Route.Emit then consults them.
 */
using System;

class Lattice
{
    private readonly Archive archive;
    public int Channel;
    public int Width;
    public int Height;
    public Block[,] Cells;
    public CodeBlock Owner;
    public int Index;
    public int Layer;
    public int Phase;
    public bool[,] Visited;
    public Pyramid Scores;
    public Pyramid Distances;
    public byte[,] Marks;
    public int Offset;
    public int Revision;
    public Tile Model;
    public Pyramid Backups;
    public Pyramid Predecessors;

    public Lattice(int layer, int index, int phase, int channel, Archive archive, Tile model,
        CodeBlock owner)
    {
        // Offset is the archive.v result for this model and index, minus the layer.
        Offset = archive.v(model, index) - layer;
        Owner = owner;
        Channel = channel;
        Layer = layer;
        Index = index;
        Phase = phase;
        Model = model;
        Width = model.m(Layer, Index, Phase, Channel);
        Height = model.n(Layer, Index, Phase, Channel);
        this.archive = archive;
        // When either dimension is zero, Scores, Backups, Marks, Visited and Cells all stay null,
        // so the null checks in Copy and Prepare take effect.
        if (Width * Height == 0) return;
        Scores = Pyramid.Create(Width, Height, archive);
        Backups = Pyramid.Create(Width, Height, archive);
        Marks = new byte[Width, Height];
        Visited = new bool[Width, Height];
        Cells = new Block[Width, Height];
        for (var i = 0; i < Width; i++)
        {
            for (var j = 0; j < Height; j++)
            {
                // Each cell starts at 3. Route.Advance and Route.Emit add to this value and use
                // the running sum as the base width of each length field they read or write.
                Marks[i, j] = 3;
                Cells[i, j] = new Block(model.DefaultComponent.e, Layer,
                    Channel, i, j, this);
                archive.o.Add(Cells[i, j]);
            }
        }
    }

    internal Lattice Copy()
    {
        // MemberwiseClone is shallow, so Cells, Distances, Predecessors, Model and Owner stay
        // shared with the original. The four structures that Route changes per cell are cloned so
        // the copy can change them independently.
        var currentTile = MemberwiseClone() as Lattice;
        if (Scores != null)
            currentTile.Scores = Scores.Clone();
        if (Marks != null)
            currentTile.Marks = Marks.Clone() as byte[,];
        if (Backups != null)
            currentTile.Backups = Backups.Clone();
        if (Visited != null)
            currentTile.Visited = Visited.Clone() as bool[,];
        return currentTile;
    }

    internal void Prepare(int firstLayer)
    {
        // Read before the null check. The component's e value is the exclusive upper end of the
        // clearing loop.
        var characteristics = Model.Components[Index].e;
        if (Cells == null) return;
        var codeBlocks = Cells;
        int lastRow = codeBlocks.GetUpperBound(0);
        int lastColumn = codeBlocks.GetUpperBound(1);
        for (int row = codeBlocks.GetLowerBound(0); row <= lastRow; row++)
        {
            for (int column = codeBlocks.GetLowerBound(1); column <= lastColumn; column++)
            {
                Block codeBlock = codeBlocks[row, column];
                // Clears positions firstLayer through characteristics-1 of each cell. When
                // firstLayer is at or above characteristics, nothing changes.
                for (int i = firstLayer; i < characteristics; i++)
                {
                    codeBlock.a[i] = 0;
                    codeBlock.d[i] = false;
                }
            }
        }
    }

    public void Relax(bool reset)
    {
        // For each cell, vlimits becomes the first layer whose d flag is set and hlimits becomes
        // the cell's q. Cells with no set flag keep int.MaxValue in both. For example, flags
        // [false, true, true] give vlimits 1.
        var vlimits = new int[Width, Height];
        var hlimits = new int[Width, Height];
        for (var j = 0; j < Height; j++)
        {
            for (var i = 0; i < Width; i++)
            {
                var codeBlock = Cells[i, j];
                vlimits[i, j] = int.MaxValue;
                hlimits[i, j] = int.MaxValue;
                var resolutionLevel = Model.DefaultComponent.e;
                // On reset, a cell that has streams but no i starts reading from its first stream,
                // rewound to position 0. Emit later reads payload bytes from that position.
                if (reset && codeBlock.e != null && codeBlock.i == null)
                {
                    codeBlock.i = codeBlock.e[0];
                    codeBlock.i.Position = 0L;
                }
                for (var layerIndex = 0; layerIndex < resolutionLevel; layerIndex++)
                {
                    if (!codeBlock.d[layerIndex]) continue;
                    if (vlimits[i, j] == int.MaxValue)
                        vlimits[i, j] = layerIndex;
                    hlimits[i, j] = codeBlock.q;
                    // Every layer with a set flag marks the matching Owner.ban route as last, and
                    // the cell's Marks returns to its starting value of 3.
                    Owner.ban[layerIndex].IsLast = true;
                    Marks[i, j] = 3;
                }
            }
        }
        Distances = Pyramid.Build(Width, Height, vlimits, archive);
        Predecessors = Pyramid.Build(Width, Height, hlimits, archive);
        // Clearing Visited makes the next Emit pass treat every cell as a first encounter, so it
        // codes those cells through the rebuilt pyramids.
        if (reset && Visited != null)
        {
            System.Array.Clear(Visited, 0, Width * Height);
        }
    }
}
