/*
 * Builds a grid of RegionSlice nodes for one block of a band and keeps per-node flags, visit marks
 * and cost pyramids. The constructor sizes the grid from the Resolution, creates each node and
 * registers it with the owning BitPlaneCoder. Refresh clears per-layer sums and visits from a
 * given layer. Compute scans each node's visited layers to mark passes of the CodeBlock and to
 * build the Alternatives and PrevAlternatives pyramids. Clone gives a copy whose grids can change
 * without touching the original.
 */
using System;
using System.Runtime.CompilerServices;

class TrellisBlock
{
    private readonly BitPlaneCoder coder;
    public int Variant;
    public int Width;
    public int Height;
    public RegionSlice[,] Nodes;
    public CodeBlock Source;
    public int Column;
    public int Row;
    public int Depth;
    public bool[,] Visited;
    public PyramidLevel Costs;
    public PyramidLevel Alternatives;
    public byte[,] Flags;
    public int Offset;
    public int Count;
    public Resolution Parameters;
    public PyramidLevel PrevCosts;
    public PyramidLevel PrevAlternatives;

    public TrellisBlock(int row, int column, int depth, int variant, BitPlaneCoder owner, Resolution parameters, CodeBlock source)
    {
        // Offset is the band length for this column minus the row index.
        Offset = BitPlaneCoder.GetBandLength(parameters, column) - row;
        Source = source;
        Variant = variant;
        Row = row;
        Column = column;
        Depth = depth;
        Parameters = parameters;
        Width = parameters.BlockStartColumn(Row, Column, Depth, Variant);
        Height = parameters.BlockStartRow(Row, Column, Depth, Variant);
        coder = owner;
        // An empty block leaves Costs, Flags, Visited and Nodes null and registers no node; Clone
        // and Refresh check for this.
        if (Width * Height == 0)
            return;
        Costs = PyramidLevel.CreateRoot(Width, Height, owner);
        PrevCosts = PyramidLevel.CreateRoot(Width, Height, owner);
        Flags = new byte[Width, Height];
        Visited = new bool[Width, Height];
        Nodes = new RegionSlice[Width, Height];
        for (int x = 0; x < Width; ++x)
        {
            for (int y = 0; y < Height; ++y)
            {
                // Every node starts with flag value 3, the value Compute writes back for nodes
                // that have a visited layer.
                Flags[x, y] = 3;
                Nodes[x, y] = new RegionSlice(parameters.DefaultBand.Layers, Row, Variant, x, y, this);
                // Each node becomes reachable from the coder as well as through Nodes, and each
                // slice holds a reference back to this block.
                owner.CodeBlocks.Add(Nodes[x, y]);
            }
        }
    }

    internal TrellisBlock Clone()
    {
        // MemberwiseClone is shallow, so only Costs, PrevCosts, Flags and Visited are copied
        // below; Nodes, Alternatives, PrevAlternatives, Source and Parameters stay shared with the
        // original.
        TrellisBlock copy = MemberwiseClone() as TrellisBlock;
        if (Costs != null)
            copy.Costs = Costs.Duplicate();
        if (PrevCosts != null)
            copy.PrevCosts = PrevCosts.Duplicate();
        if (Flags != null)
            copy.Flags = Flags.Clone() as byte[,];
        if (Visited != null)
            copy.Visited = Visited.Clone() as bool[,];
        return copy;
    }

    internal void Refresh(int start)
    {
        // The layer count comes from Bands[Column], while the constructor and Compute use
        // DefaultBand.Layers; a start at or past the count clears nothing.
        int layerCount = Parameters.Bands[Column].Layers;
        if (Nodes == null)
            return;
        foreach (RegionSlice slice in Nodes)
        {
            for (int layer = start; layer < layerCount; layer++)
            {
                slice.Sums[layer] = 0;
                slice.Visited[layer] = false;
            }
        }
    }

    public void Compute(bool reset)
    {
        int[,] firstLayers = new int[Width, Height];
        int[,] cursors = new int[Width, Height];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                RegionSlice slice = Nodes[x, y];
                // int.MaxValue marks a node with no visited layer in both grids.
                firstLayers[x, y] = int.MaxValue;
                cursors[x, y] = int.MaxValue;
                int layerCount = Parameters.DefaultBand.Layers;
                // On reset, a node that has streams but no current source is pointed at its first
                // stream, rewound to position zero.
                if (reset && slice.Streams != null && slice.Source == null)
                {
                    slice.Source = slice.Streams[0];
                    slice.Source.Position = 0L;
                }
                for (int layer = 0; layer < layerCount; layer++)
                {
                    if (!slice.Visited[layer])
                        continue;
                    // Only the lowest visited layer is kept; for example, layers 1 and 3 visited
                    // give firstLayers 1. cursors receives the same slice.Cursor for every visited
                    // layer.
                    if (firstLayers[x, y] == int.MaxValue)
                        firstLayers[x, y] = layer;
                    cursors[x, y] = slice.Cursor;
                    // Each visited layer marks the CodeBlock pass with the same index as the last
                    // pass.
                    Source.Passes[layer].IsLastPass = true;
                    Flags[x, y] = 3;
                }
            }
        }
        Alternatives = PyramidLevel.Create(Width, Height, firstLayers, coder);
        PrevAlternatives = PyramidLevel.Create(Width, Height, cursors, coder);
        // Visited is cleared only on reset; Array.Clear with Width*Height covers the whole
        // two-dimensional array.
        if (reset && Visited != null)
            System.Array.Clear(Visited, 0, Width * Height);
    }
}
