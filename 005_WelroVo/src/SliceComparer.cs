/*
 * Orders routes for sorting: a route with a lower Unreached value always comes first, and after
 * that one of five fixed key orders, chosen by the constructor's order value, decides. BuildIndex
 * fills Unreached from the table's ranges, so it has to run over the routes before they are sorted
 * for that first key to mean anything.
 */
using System;
using System.Collections.Generic;
using WelroVo;

internal class SliceComparer: IComparer<Route>
{
    private BlockTable table;
    private int order;

    public SliceComparer(int optOrder, BlockTable parser)
    {
        this.order = optOrder;
        this.table= parser;
    }

    public int Compare(Route x, Route y)
    {
        if (x.Unreached != y.Unreached)
            return Math.Sign(x.Unreached - y.Unreached);

        // Each case compares the same five fields (Slot, BaseCost, Stage, EndRow and StartRow) in
        // ascending order, only with a different priority, and returns 0 when all five tie.
        switch (this.order)
        {
            case 0:
                if (x.Slot != y.Slot) return Math.Sign(x.Slot - y.Slot);
                if (x.BaseCost != y.BaseCost) return Math.Sign(x.BaseCost - y.BaseCost);
                if (x.Stage != y.Stage) return Math.Sign(x.Stage - y.Stage);
                if (x.EndRow != y.EndRow) return Math.Sign(x.EndRow - y.EndRow);
                if (x.StartRow != y.StartRow) return Math.Sign(x.StartRow - y.StartRow);
                return 0;

            case 1:
                if (x.BaseCost != y.BaseCost) return Math.Sign(x.BaseCost - y.BaseCost);
                if (x.Slot != y.Slot) return Math.Sign(x.Slot - y.Slot);
                if (x.Stage != y.Stage) return Math.Sign(x.Stage - y.Stage);
                if (x.EndRow != y.EndRow) return Math.Sign(x.EndRow - y.EndRow);
                if (x.StartRow != y.StartRow) return Math.Sign(x.StartRow - y.StartRow);
                return 0;

            case 2:
                if (x.BaseCost != y.BaseCost) return Math.Sign(x.BaseCost - y.BaseCost);
                if (x.EndRow != y.EndRow) return Math.Sign(x.EndRow - y.EndRow);
                if (x.StartRow != y.StartRow) return Math.Sign(x.StartRow - y.StartRow);
                if (x.Stage != y.Stage) return Math.Sign(x.Stage - y.Stage);
                if (x.Slot != y.Slot) return Math.Sign(x.Slot - y.Slot);
                return 0;

            case 3:
                if (x.EndRow != y.EndRow) return Math.Sign(x.EndRow - y.EndRow);
                if (x.StartRow != y.StartRow) return Math.Sign(x.StartRow - y.StartRow);
                if (x.Stage != y.Stage) return Math.Sign(x.Stage - y.Stage);
                if (x.BaseCost != y.BaseCost) return Math.Sign(x.BaseCost - y.BaseCost);
                if (x.Slot != y.Slot) return Math.Sign(x.Slot - y.Slot);
                return 0;

            case 4:
                if (x.Stage != y.Stage) return Math.Sign(x.Stage - y.Stage);
                if (x.EndRow != y.EndRow) return Math.Sign(x.EndRow - y.EndRow);
                if (x.StartRow != y.StartRow) return Math.Sign(x.StartRow - y.StartRow);
                if (x.BaseCost != y.BaseCost) return Math.Sign(x.BaseCost - y.BaseCost);
                if (x.Slot != y.Slot) return Math.Sign(x.Slot - y.Slot);
                return 0;

        }
        // This is reached only when order is outside 0 to 4, so a bad value fails at the first
        // comparison that gets past Unreached, not in the constructor.
        throw new DicomException(525);
    }

    public void BuildIndex(IEnumerable<Route> routes)
    {
        // A route's Unreached becomes i when its Parent.j lies in [Lengths[i], Symbols[i]), its
        // Parent.bar lies in [Bytes[i], Flags[i]) and its Slot is below Offsets[i]. Walking i
        // downward lets the lowest matching index win, e.g. matches at 1 and 3 leave 1. Routes
        // matching nothing, or every route when table is null, keep their current Unreached.
        if (table != null)
            for (int i = table.Extra.Length - 1; i >= 0; i--)
                foreach (Route obj in routes)
                    if (obj.Parent.j >= table.Lengths[i] && obj.Parent.j < table.Symbols[i] && obj.Parent.bar >= table.Bytes[i] && obj.Parent.bar < table.Flags[i] && obj.Slot < table.Offsets[i])
                        obj.Unreached = i;
    }
}
