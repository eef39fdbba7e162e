/*
 * One shared instance, created in the static constructor, whose Expand ignores the incoming items.
 */
using System.Collections;
using System.Collections.Generic;

internal class IdentityExpander : ExpanderBase
{
    public static readonly IdentityExpander Instance;

    private IdentityExpander()
    {
    }

    public override IEnumerable<JsonValueHelper> Expand(JsonValueHelper root, IEnumerable<JsonValueHelper> items, bool errorWhenNoMatch)
    {
        // Root must be enumerable for this cast, and its contents become the result.
        return (IEnumerable<JsonValueHelper>)root;
    }

    static IdentityExpander()
    {
        IdentityExpander.Instance = new IdentityExpander();
    }
}
