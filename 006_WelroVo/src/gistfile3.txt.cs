/*
 * Merges fragments, in key order, into one growing stream, writing each byte range once and
 * stopping at the first gap. writePosition persists between calls, so each Assemble resumes where
 * the last one stopped and returns the same stream rewound to zero.
 */
using System.Collections.Generic;

internal class FragmentAssembler
{
    public SegmentStream Assemble()
    {
        bool flag = false;
        int index = 0;
        using (IEnumerator<Fragment> enumerator = this.Fragments.Values.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                Fragment fragment = enumerator.Current;
                // A gap before this fragment ends the pass, and the stream is then marked not
                // locked even if a later fragment is the last one.
                bool flag2 = fragment.Offset > this.writePosition;
                if (flag2)
                {
                    flag = false;
                    break;
                }
                // A fragment that starts before writePosition overlaps data already written. Only the
                // part past writePosition is written.
                bool flag3 = fragment.Offset >= this.writePosition;
                if (flag3)
                {
                    this.output.Position = this.writePosition;
                    this.output.Write(fragment.Data, 0, (int)fragment.Length);
                    this.writePosition += fragment.Length;
                    flag = fragment.IsLast;
                    index = fragment.Index;
                }
                else
                {
                    // Example: with writePosition 100, a fragment at offset 80 of length 50 writes
                    // its bytes 20 to 49 at position 100 and moves writePosition to 130.
                    long end = fragment.Offset + fragment.Length;
                    if (end > this.writePosition)
                    {
                        this.output.Position = this.writePosition;
                        this.output.Write(fragment.Data, (int)(this.writePosition - fragment.Offset), (int)(end - this.writePosition));
                        this.writePosition = end;
                    }
                    // A fragment ending exactly at writePosition still updates the last flag and
                    // the index; one lying wholly before it changes nothing.
                    if (end >= this.writePosition)
                    {
                        flag = fragment.IsLast;
                        index = fragment.Index;
                    }
                }
            }
        }
        this.output.Position = 0L;
        this.output.IsLocked(flag);
        this.output.Cursor(index);
        return this.output;
    }

    public SortedList<int, Fragment> Fragments = new SortedList<int, Fragment>();

    public int Tag;

    private long writePosition;

    private readonly SegmentStream output = new SegmentStream();
}
