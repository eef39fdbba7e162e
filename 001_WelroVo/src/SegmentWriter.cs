/*
 * Joins segments in key order into one reusable output stream, appending each segment whose b
 * equals the bytes already written; writtenLength persists between calls, so a later call only
 * appends new data.
 */
using System.Collections.Generic;

internal class SegmentWriter
{
	public int Revision;

	private long writtenLength;

	private TrackingStream output = new TrackingStream();

	public SortedList<int, ChunkData> Segments = new SortedList<int, ChunkData>();

	public TrackingStream Assemble()
	{
		bool flag = false;
		int num = 0;
		foreach (ChunkData value in this.Segments.Values)
		{
			// A segment that starts before the written length is skipped and a gap ends the pass,
			// and either case clears the completion flag.
			if (value.b < writtenLength)
			{
				flag = false;
				continue;
			}
			if (value.b > writtenLength)
			{
				flag = false;
				break;
			}
			this.output.Position = writtenLength;
			this.output.Write(value.a, 0, (int)value.c);
			writtenLength += value.c;
			flag = value.d;
			num = value.e;
		}
		this.output.Position = 0L;
		this.output.IsComplete = flag;
		this.output.Depth = num;
		return this.output;
	}
}
