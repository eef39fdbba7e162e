/*
 * A MemoryStream that also carries a completeness flag and a generation number, both set by the
 * fragment assembler each time it returns the buffer.
 */
using System.IO;

internal class SegmentBuffer : MemoryStream
{
	private bool _fulldecoded;
	internal bool IsComplete
	{
		get { return this._fulldecoded; }
		set { this._fulldecoded = value; }
	}

	private int _numberOfLayers;
	internal int Generation
	{
		get { return this._numberOfLayers; }
		set { this._numberOfLayers = value; }
	}
}
