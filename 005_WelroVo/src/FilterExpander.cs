/*
 * Lazily yields the children of each incoming item that the assigned Matcher accepts, passing the
 * root along to every match test.
 */
using System.Collections;
using System.Collections.Generic;

internal class FilterExpander : ExpanderBase
{
    private Matcher matcher;

    public Matcher Filter
    {
        get { return this.matcher; }
        set { this.matcher = value; }
    }

    public override IEnumerable<JsonValueHelper> Expand(JsonValueHelper root, IEnumerable<JsonValueHelper> items, bool errorWhenNoMatch)
    {
        foreach (JsonValueHelper group in items)
        {
            // Each item is cast to a sequence, so it must be enumerable; only its children are
            // tested, never the item itself.
            foreach (JsonValueHelper candidate in (IEnumerable<JsonValueHelper>)group)
            {
                if (this.Filter.hx(root, candidate))
                    yield return candidate;
            }
        }
    }
}
