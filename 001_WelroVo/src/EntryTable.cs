/*
 * Keeps one SegmentWriter per integer key, and EnsureEntry adds an empty writer only when that key
 * is missing.
 */
using System.Collections.Generic;

internal class EntryTable
{
	public Dictionary<int, SegmentWriter> Entries = new Dictionary<int, SegmentWriter>();

	public void EnsureEntry(int key)
	{
		while (!this.Entries.ContainsKey(key))
		{
			this.Entries[key] = new SegmentWriter();
		}
	}
}
