/*
 * Orders ComponentDecoder items for sorting, first by Threshold ascending and then by a chain of
 * tie-breakers whose priority is chosen by the mode given at construction; it returns 0 only when
 * every compared field matches. MarkMatchingItems treats the codec's parallel arrays as boxes on
 * Frame.ady and Frame.j, each with a ComponentIndex limit, and writes the lowest matching entry's
 * index into Threshold. Running it before a sort therefore groups items by that index ahead of the
 * mode's ordering.
 */
using System.Collections.Generic;
using WelroVo;

class ItemComparer:IComparer < ComponentDecoder >
{
    /// <summary>
    /// May be null, in which case MarkMatchingItems does nothing and sorting uses whatever
    /// Threshold values the items already carry.
    /// </summary>
    readonly ChunkCodec codec;
    /// <summary>
    /// Selects the tie-break order in Compare; only 0 through 4 are handled, and any other value
    /// throws when a pair with equal Threshold is compared.
    /// </summary>
    readonly int mode;

    public ItemComparer(int mode, ChunkCodec codec)
    {
        this.mode=mode;
        this.codec=codec;
    }

    public int Compare(ComponentDecoder x, ComponentDecoder y)
    {
        // Threshold decides every mode, so items with different Threshold never reach the switch,
        // and an unhandled mode shows up only on a tie.
        if (x.Threshold!=y.Threshold)
            return System.Math.Sign(x.Threshold - y.Threshold);
        switch(mode)
        {
            // Mode 0 compares ComponentIndex, then StartRow, TableSelector, EndIndex and
            // EndOffset.
            case 0: 
                if (x.ComponentIndex==y.ComponentIndex)
                    if (x.StartRow==y.StartRow)
                        if (x.TableSelector==y.TableSelector)
                            if (x.EndIndex==y.EndIndex)
                                if (x.EndOffset==y.EndOffset)
                                    return 0;
                                else
                                    return System.Math.Sign(x.EndOffset - y.EndOffset);
                            else
                                return System.Math.Sign(x.EndIndex - y.EndIndex);
                        else
                            return System.Math.Sign(x.TableSelector - y.TableSelector);
                    else
                        return System.Math.Sign(x.StartRow - y.StartRow);
                else
                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
            // Mode 1 is mode 0 with its first two keys swapped, so StartRow comes before
            // ComponentIndex.
            case 1: 
                if (x.StartRow==y.StartRow)
                    if (x.ComponentIndex==y.ComponentIndex)
                        if (x.TableSelector==y.TableSelector)
                            if (x.EndIndex==y.EndIndex)
                                if (x.EndOffset==y.EndOffset)
                                    return 0;
                                else
                                    return System.Math.Sign(x.EndOffset - y.EndOffset);
                            else
                                return System.Math.Sign(x.EndIndex - y.EndIndex);
                        else
                            return System.Math.Sign(x.TableSelector - y.TableSelector);
                    else
                        return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                else
                    return System.Math.Sign(x.StartRow - y.StartRow);
            // Mode 2 compares StartRow, EndIndex, EndOffset, TableSelector and then
            // ComponentIndex; for example, two items on the same row differ first by EndIndex.
            case 2: 
                if (x.StartRow==y.StartRow)
                    if (x.EndIndex==y.EndIndex)
                        if (x.EndOffset==y.EndOffset)
                            if (x.TableSelector==y.TableSelector)
                                if (x.ComponentIndex==y.ComponentIndex)
                                    return 0;
                                else
                                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                            else
                                return System.Math.Sign(x.TableSelector - y.TableSelector);
                        else
                            return System.Math.Sign(x.EndOffset - y.EndOffset);
                    else
                        return System.Math.Sign(x.EndIndex - y.EndIndex);
                else
                    return System.Math.Sign(x.StartRow - y.StartRow);
            // Mode 3 is led by EndIndex and EndOffset, then compares TableSelector, StartRow and
            // ComponentIndex.
            case 3: 
                if (x.EndIndex==y.EndIndex)
                    if (x.EndOffset==y.EndOffset)
                        if (x.TableSelector==y.TableSelector)
                            if (x.StartRow==y.StartRow)
                                if (x.ComponentIndex==y.ComponentIndex)
                                    return 0;
                                else
                                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                            else
                                return System.Math.Sign(x.StartRow - y.StartRow);
                        else
                            return System.Math.Sign(x.TableSelector - y.TableSelector);
                    else
                        return System.Math.Sign(x.EndOffset - y.EndOffset);
                else
                    return System.Math.Sign(x.EndIndex - y.EndIndex);
            // Mode 4 compares TableSelector first, then EndIndex, EndOffset, StartRow and
            // ComponentIndex.
            case 4: 
                if (x.TableSelector==y.TableSelector)
                    if (x.EndIndex==y.EndIndex)
                        if (x.EndOffset==y.EndOffset)
                            if (x.StartRow==y.StartRow)
                                if (x.ComponentIndex==y.ComponentIndex)
                                    return 0;
                                else
                                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                            else
                                return System.Math.Sign(x.StartRow - y.StartRow);
                        else
                            return System.Math.Sign(x.EndOffset - y.EndOffset);
                    else
                        return System.Math.Sign(x.EndIndex - y.EndIndex);
                else
                    return System.Math.Sign(x.TableSelector - y.TableSelector);
            default: 
                throw new DicomException(525);
        }
    }

    public void MarkMatchingItems(IEnumerable < ComponentDecoder > items)
    {
        if (codec==null)
            return;
        // The loop walks from the last entry down, so later writes come from lower indices: an
        // item inside both entries 2 and 5 ends with Threshold 2. The count comes from Flags, so
        // every other array must be at least that long.
        for (int index=codec.Flags.Length - 1; index>=0; index--)
        {
            // Lower bounds are inclusive and upper bounds exclusive; ComponentIndex must be below
            // Tags. An item that matches no entry keeps its earlier Threshold.
            foreach (ComponentDecoder item in items)
                if (item.ComponentIndex < codec.Tags[index] && item.Frame.ady >= codec.Payload[index] && item.Frame.ady < codec.Marks[index] && item.Frame.j >= codec.Secondary[index] && item.Frame.j < codec.Primary[index])
                    item.Threshold=index;
        }
    }
}
