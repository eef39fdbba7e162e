/*
 * Sorts TileDecoder objects for a chosen progression and gives each decoder the bucket index that
 * the sort uses first. AssignBuckets sets Limit on the decoders from the range tables in
 * CodingParameters. Compare then orders decoders by Limit and, within an equal Limit, by one of
 * five fixed key sequences chosen by mode. Compare reads Limit but never writes it, so buckets
 * must be assigned before sorting for them to take effect.
 */
using System;
using System.Collections.Generic;
using WelroVo;

internal class BucketComparer : IComparer<TileDecoder>
{
    /// <summary>
    /// Range tables read by AssignBuckets; when null, AssignBuckets leaves every decoder unchanged.
    /// </summary>
    private readonly CodingParameters parameters;

    /// <summary>
    /// Selects the key order in Compare; only 0 through 4 are accepted.
    /// </summary>
    private readonly int mode;

    public BucketComparer(int mode, CodingParameters parameters)
    {
        this.mode = mode;
        this.parameters = parameters;
    }

    public int Compare(TileDecoder x, TileDecoder y)
    {
        // Limit is the primary key in every mode, so a decoder in a lower bucket sorts ahead
        // regardless of mode.
        if (x.Limit != y.Limit)
        {
            return Math.Sign(x.Limit - y.Limit);
        }
        if (x.Limit != int.MaxValue)
        {
            _ = this.parameters.Flags[x.Limit];
        }
        switch (this.mode)
        {
            // Mode 0 keys: component, first sample, layer, columns, rows.
            case 0:
                if (x.ComponentIndex != y.ComponentIndex)
                {
                    return Math.Sign(x.ComponentIndex - y.ComponentIndex);
                }
                if (x.FirstSample != y.FirstSample)
                {
                    return Math.Sign(x.FirstSample - y.FirstSample);
                }
                if (x.LayerIndex != y.LayerIndex)
                {
                    return Math.Sign(x.LayerIndex - y.LayerIndex);
                }
                if (x.TotalColumns != y.TotalColumns)
                {
                    return Math.Sign(x.TotalColumns - y.TotalColumns);
                }
                return Math.Sign(x.TotalRows - y.TotalRows);
            // Mode 1 keys: first sample, component, layer, columns, rows.
            case 1:
                if (x.FirstSample != y.FirstSample)
                {
                    return Math.Sign(x.FirstSample - y.FirstSample);
                }
                if (x.ComponentIndex != y.ComponentIndex)
                {
                    return Math.Sign(x.ComponentIndex - y.ComponentIndex);
                }
                if (x.LayerIndex != y.LayerIndex)
                {
                    return Math.Sign(x.LayerIndex - y.LayerIndex);
                }
                if (x.TotalColumns != y.TotalColumns)
                {
                    return Math.Sign(x.TotalColumns - y.TotalColumns);
                }
                return Math.Sign(x.TotalRows - y.TotalRows);
            // Mode 2 keys: first sample, columns, rows, layer, component.
            case 2:
                if (x.FirstSample != y.FirstSample)
                {
                    return Math.Sign(x.FirstSample - y.FirstSample);
                }
                if (x.TotalColumns != y.TotalColumns)
                {
                    return Math.Sign(x.TotalColumns - y.TotalColumns);
                }
                if (x.TotalRows != y.TotalRows)
                {
                    return Math.Sign(x.TotalRows - y.TotalRows);
                }
                if (x.LayerIndex != y.LayerIndex)
                {
                    return Math.Sign(x.LayerIndex - y.LayerIndex);
                }
                return Math.Sign(x.ComponentIndex - y.ComponentIndex);
            // Mode 3 keys: columns, rows, layer, first sample, component.
            case 3:
                if (x.TotalColumns != y.TotalColumns)
                {
                    return Math.Sign(x.TotalColumns - y.TotalColumns);
                }
                if (x.TotalRows != y.TotalRows)
                {
                    return Math.Sign(x.TotalRows - y.TotalRows);
                }
                if (x.LayerIndex != y.LayerIndex)
                {
                    return Math.Sign(x.LayerIndex - y.LayerIndex);
                }
                if (x.FirstSample != y.FirstSample)
                {
                    return Math.Sign(x.FirstSample - y.FirstSample);
                }
                return Math.Sign(x.ComponentIndex - y.ComponentIndex);
            // Mode 4 keys: layer, columns, rows, first sample, component.
            case 4:
                if (x.LayerIndex != y.LayerIndex)
                {
                    return Math.Sign(x.LayerIndex - y.LayerIndex);
                }
                if (x.TotalColumns != y.TotalColumns)
                {
                    return Math.Sign(x.TotalColumns - y.TotalColumns);
                }
                if (x.TotalRows != y.TotalRows)
                {
                    return Math.Sign(x.TotalRows - y.TotalRows);
                }
                if (x.FirstSample != y.FirstSample)
                {
                    return Math.Sign(x.FirstSample - y.FirstSample);
                }
                return Math.Sign(x.ComponentIndex - y.ComponentIndex);
            // Any other mode throws error 525, but only when two decoders with equal Limit are
            // compared.
            default:
                throw new DicomException(525);
        }
    }

    /// <summary>
    /// Gives each decoder the lowest index whose ranges contain it: ComponentIndex below
    /// Offsets[i], Frame.azk in [Prefixes[i], Tags[i]) and Frame.j in [Bands[i], Quantizers[i]). A
    /// decoder that matches no index keeps its current Limit.
    /// </summary>
    public void AssignBuckets(IEnumerable<TileDecoder> decoders)
    {
        if (this.parameters == null)
        {
            return;
        }
        // Walking down lets lower indices overwrite higher ones, so a decoder matching 3 and 1
        // ends at 1. The decoders are enumerated once per index, and every table must be at least
        // as long as Flags.
        for (int index = this.parameters.Flags.Length - 1; index >= 0; index--)
        {
            foreach (TileDecoder decoder in decoders)
            {
                if (decoder.ComponentIndex < this.parameters.Offsets[index]
                    && decoder.Frame.azk >= this.parameters.Prefixes[index]
                    && decoder.Frame.azk < this.parameters.Tags[index]
                    && decoder.Frame.j >= this.parameters.Bands[index]
                    && decoder.Frame.j < this.parameters.Quantizers[index])
                {
                    decoder.Limit = index;
                }
            }
        }
    }
}
