/*
 * Three NodeWalker subclasses turn an input sequence of JsonHelper nodes into an output sequence.
 * PredicateWalker and DescendantWalker produce theirs lazily through iterators, while
 * IdentityWalker ignores the input and returns origin. PredicateWalker filters the elements of
 * each input item through a NodeMatcher, and DescendantWalker scans the nodes below each item,
 * selecting them by Name. None of them reads the single flag.
 */
using System.Collections.Generic;

#pragma warning disable 1591
internal class PredicateWalker : NodeWalker
{
    private NodeMatcher matcher;

    public NodeMatcher Matcher
    {
        get { return matcher; }
        set { matcher = value; }
    }

    public override IEnumerable<JsonHelper> Walk(JsonHelper origin, IEnumerable<JsonHelper> input, bool single)
    {
        foreach (var item in input)
        {
            // Each item is itself enumerable. Matcher must be assigned before the returned
            // sequence is enumerated.
            IEnumerable<JsonHelper> children = item;
            foreach (var child in children)
            {
                if (Matcher.ht(origin, child))
                    yield return child;
            }
        }
    }
}

internal class IdentityWalker : NodeWalker
{
    public static readonly IdentityWalker Instance;
    private IdentityWalker()
    {
    }

    public override IEnumerable<JsonHelper> Walk(JsonHelper origin, IEnumerable<JsonHelper> input, bool single)
    {
        return origin;
    }
    static IdentityWalker()
    {
        Instance = new IdentityWalker();
    }
}

internal class DescendantWalker : NodeWalker
{
    private string name;

    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    public override IEnumerable<JsonHelper> Walk(JsonHelper origin, IEnumerable<JsonHelper> input, bool single)
    {
        foreach (var item in input)
        {
            // With no Name, the item itself is emitted, and so is every non-link node found
            // beneath it.
            if (Name == null)
                yield return item;

            JsonHelper container = item;
            if (container == null || !container.z)
                continue;

            JsonHelper node = container.ae;
            while (true)
            {
                var link = node as NodeLink;
                if (link != null)
                {
                    if (link.t == Name)
                        yield return link.u;
                }
                else if (Name == null)
                {
                    yield return node;
                }

                ContainerNode inner = node as ContainerNode;
                if (inner != null && inner.z)
                {
                    node = inner.ae;
                    continue;
                }

                // Climb via w while the node is the af of its w, stopping at item or null so the
                // scan ends within this item, then step to aa.
                while (node != null && node != item && node == node.w.af)
                    node = node.w;

                if (node == null || node == item)
                    break;

                node = node.aa;
            }
        }
    }
}
