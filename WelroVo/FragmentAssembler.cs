/*
 * Joins the fragments of one stream into a single buffer that persists across calls. Assemble
 * walks Fragments in key order and writes only bytes past _outputPosition, the end already
 * written, so a repeated call adds just the new data; the walk stops at the first gap. The same
 * SegmentBuffer is returned each time, rewound to 0, with IsComplete and Generation taken from the
 * last fragment that reached the written end.
 */
using System;
using System.Collections.Generic;

internal class FragmentAssembler
{
    public SortedList<int, Fragment> Fragments = new SortedList<int, Fragment>();
    readonly SegmentBuffer _assembly = new SegmentBuffer();
    public int FragmentCount;
    private long _outputPosition;


    public SegmentBuffer Assemble()
    {
        var fullyDecoded = false;
        var numlayers = 0;
        foreach (var container in Fragments.Values)
        {
            // A fragment that begins before the written end was already copied, up to the
            // written end; only a part past it is written.
            if (container.Offset < _outputPosition)
            {
                // Example: written end 100, fragment at offset 80 with size 50 gives end 130, so
                // bytes 20 to 49 of its Data go to position 100 and the written end becomes 130.
                long end = container.Offset + container.Size;
                if (end > _outputPosition)
                {
                    _assembly.Position = _outputPosition;
                    _assembly.Write(container.Data, (int)(_outputPosition - container.Offset), (int)(end - _outputPosition));
                    _outputPosition = end;
                }
                if (end >= _outputPosition)
                {
                    fullyDecoded = container.IsFinal;
                    numlayers = container.Index;
                }
                continue;
            }

            if (container.Offset == _outputPosition)
            {
                _assembly.Position = _outputPosition;
                _assembly.Write(container.Data, 0, (int) container.Size);
                _outputPosition += container.Size;

                fullyDecoded = container.IsFinal;
                numlayers = container.Index;
            }
            else
            {
                // Bytes are missing before this fragment, so the result is marked incomplete even
                // if an earlier fragment was final.
                fullyDecoded = false;
                break;
            }
        }
        _assembly.Position = 0;
        _assembly.IsComplete = fullyDecoded;
        _assembly.Generation = numlayers;

        return (_assembly);

    }
}
