/*
 * Maps keys to fragment assemblers; EnsureFragment adds one only for a new key, so an existing
 * assembler keeps its progress.
 */
using System.Collections.Generic;

internal class FragmentRegistry
{
    public void EnsureFragment(int key)
    {
        bool flag = this.Streams.ContainsKey(key);
        if (!flag)
        {
            this.Streams[key] = new FragmentAssembler();
        }
    }

    public Dictionary<int, FragmentAssembler> Streams = new Dictionary<int, FragmentAssembler>();
}
