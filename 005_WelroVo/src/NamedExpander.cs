/*
 * Walks each item's subtree depth-first without recursion or a stack, yielding the v of each Pair
 * whose u equals Name, or, when Name is null, the start item and every node that is not a Pair.
 */
using System.Collections;
using System.Collections.Generic;

internal class NamedExpander : ExpanderBase
{
    private string name;

    public string Name
    {
        get { return this.name; }
        set { this.name = value; }
    }

    public override IEnumerable<JsonValueHelper> Expand(JsonValueHelper root, IEnumerable<JsonValueHelper> items, bool errorWhenNoMatch)
    {
        foreach (JsonValueHelper start in items)
        {
            if (this.Name == null)
                yield return start;

            JsonValueHelper node = start;
            JsonValueHelper container = start;

            while (true)
            {
                // The start item itself is the first container; any later node is entered only if
                // it is a Wrapper with aa set.
                if (container != null && container.aa)
                {
                    node = container.af;
                }
                else
                {
                    // Climbs through x while the node equals its x's ag, stopping at start so the
                    // walk stays inside the start's subtree.
                    while (node != null && (object)node != (object)start && (object)node == (object)node.x.ag)
                        node = node.x;

                    if (node == null || (object)node == (object)start)
                        break;

                    node = node.ab;
                }

                Pair pair = node as Pair;
                if (pair != null)
                {
                    if (pair.u == this.Name)
                        yield return pair.v;
                }
                else if (this.Name == null)
                {
                    yield return node;
                }

                // A node that is not a Wrapper becomes null here, so the next pass climbs or moves
                // sideways instead of descending.
                container = node as Wrapper;
            }
        }
    }
}
