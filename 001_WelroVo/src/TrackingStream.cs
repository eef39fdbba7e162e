/*
 * A MemoryStream that also carries a completion flag and a depth, which SegmentWriter.Assemble
 * sets before returning it.
 */
using System.IO;

internal class TrackingStream : MemoryStream
{
	private bool isComplete;

	private int depth;

	internal bool IsComplete
	{
		get
		{
			return isComplete;
		}
		set
		{
			isComplete = value;
		}
	}

	internal int Depth
	{
		get
		{
			return depth;
		}
		set
		{
			depth = value;
		}
	}
}
