/*
 * Reads and writes the header and body of one packet for one component of a tile's code blocks.
 * DecodeBlock parses the header once into per-slice inclusion flags, pass counts and segment
 * lengths, then appends the body bytes to each slice's memory streams. WriteBlock emits the same
 * header layout and then each slice's bytes from its source. Both walk layers FirstLayer to
 * LastLayer and each block row by row, so their order and their handling of zero-area slices must
 * match. block.Visited and block.Flags persist between packets and change what later headers read
 * or write.
 */
using System;
using System.IO;
using WelroVo;

internal class TileComponentDecoder
{
	public CodeBlock Tile; 
	public int ComponentIndex; 
	internal int AggregateCount; 
	internal bool IsLastPass; 
	internal int StartIndex; 
	internal int CoderIndex; 
	internal int TileWidth; 
	internal int TileHeight; 
	/// <summary>
	/// Set before any parsing, so any later call returns true at once, even after a false return or
	/// an exception.
	/// </summary>
	private bool headerRead; 
	internal double Scale; 
	internal int Counter;

	public int Limit = int.MaxValue;

	public TileComponentDecoder(CodeBlock tile, int componentIndex)
	{
		this.Tile = tile;
		this.ComponentIndex = componentIndex;
		StartIndex = Tile.Level;
		CoderIndex = Tile.Component;
		TileWidth = Tile.GetColumn();
		TileHeight = Tile.GetRow();
	}

	public bool DecodeBlock() //throws DicomException
	{
		if (headerRead)
		{
			return true;
		}
		headerRead = true;
		Resolution resolution = Tile.Tile;
		BitPlaneCoder coder = Tile.Coder;
		byte[] buffer = resolution.Buffer;
		coder.WriteFlag(true);
		// A zero bit marks an empty packet: true is returned with no slice touched and no body
		// read.
		IsLastPass = coder.ReadBit() == 1;
		long totalLength = 0;
		if (!IsLastPass)
		{
			return true;
		}
		for (int level = Tile.FirstLayer; level <= Tile.LastLayer; level++)
		{
			TrellisBlock block = Tile.Layers[level];
			for (int row = 0; row < block.Height; row++)
			{
				for (int col = 0; col < block.Width; col++)
				{
					RegionSlice slice = block.Nodes[col, row];
					// Zero-area slices consume no bits and are marked excluded; WriteBlock skips
					// them without writing anything.
					if (slice.Bounds.Height == 0 || slice.Bounds.Width == 0)
					{
						slice.Visited[ComponentIndex] = false;
					}
					else if (block.Visited[col, row])
					{
						// A block seen in an earlier packet needs one inclusion bit; otherwise
						// inclusion comes from the Costs lookup.
						slice.Visited[ComponentIndex] = coder.ReadBit() == 1;
					}
					else
					{
						slice.Visited[ComponentIndex] = !block.Costs.Examine(col, row, ComponentIndex);
					}
					if (!slice.Visited[ComponentIndex])
					{
						continue;
					}
					if (!block.Visited[col, row])
					{
						// On first inclusion, the slice's cursor comes from PrevCosts; it later
						// sizes the stream array.
						slice.Cursor = block.PrevCosts.Resolve(col, row);
					}
					int start = slice.Sum();
					slice.Sums[ComponentIndex] = coder.ReadCodingPasses();
					// Segment count derives from the pass range start to start plus the new pass
					// count, minus one.
					int segmentCount = resolution.Bands[CoderIndex].CountIncluded(start, slice.Sums[ComponentIndex] - 1) + 1;
					slice.Rows[ComponentIndex] = DicomHelpers.CreateIntArray(segmentCount);
					block.Visited[col, row] = true;
					// Flags only grows and persists per block, so length fields widen across
					// packets.
					block.Flags[col, row] += (byte)coder.CountMatchingBits(0);
					int end = start + slice.Sums[ComponentIndex];
					for (int segment = 0; segment < segmentCount; segment++)
					{
						int passes = resolution.Bands[CoderIndex].CountSegments(start, end);
						// For example, with Flags 3 and Log2Int(passes) 1, each length is read as
						// 4 bits.
						int bits = block.Flags[col, row] + DicomHelpers.Log2Int(passes);
						slice.Rows[ComponentIndex][segment] = coder.ReadBits(bits);
						if (slice.Rows[ComponentIndex][segment] < 0)
						{
							throw new DicomException(526);
						}
						totalLength += slice.Rows[ComponentIndex][segment];
						start += passes;
					}
					// The last component always counts as done.
					slice.Done[ComponentIndex] = resolution.Bands[CoderIndex].IsEligibleLevel(start - 1) || ComponentIndex == slice.Done.Length - 1;
				}
			}
		}
		// When resets are in use, the header must end with an EPH marker.
		if (resolution.DefaultBand.UsesReset() && coder.ReadMarker() != ChunkTag.Eph)
		{
			throw new DicomException(526);
		}
		if (coder.IsEndOfStream())
		{
			return false;
		}
		// These checks return false before any body byte is consumed when the stream lacks the
		// total length.
		if (coder.GetStreamLength() < coder.StreamPosition + totalLength)
		{
			return false;
		}
		for (int level = Tile.FirstLayer; level <= Tile.LastLayer; level++)
		{
			TrellisBlock block = Tile.Layers[level];
			for (int row = 0; row < block.Height; row++)
			{
				for (int col = 0; col < block.Width; col++)
				{
					RegionSlice slice = block.Nodes[col, row];
					if (!slice.Visited[ComponentIndex])
					{
						continue;
					}
					// The target stream index comes from the passes already summed for this slice.
					int streamIndex = resolution.CountSegments(CoderIndex, slice.SumFirst(ComponentIndex) + 1) - 1;
					if (slice.Streams == null)
					{
						// Streams are allocated once per slice and reused by later packets.
						int streamCount = resolution.CountSegments(CoderIndex, (resolution.Precincts[CoderIndex].GetMagnitudeBitplanes(resolution, StartIndex, CoderIndex, level) - slice.Cursor) * 3 - 2);
						slice.Streams = new MemoryStream[streamCount];
						for (int index = 0; index < streamCount; index++)
						{
							slice.Streams[index] = new MemoryStream();
						}
					}
					for (int segment = 0; segment < slice.Rows[ComponentIndex].Length; segment++)
					{
						int length = slice.Rows[ComponentIndex][segment];
						// On a truncated body, this slice's inclusion, length and pass count are
						// cleared and decoding stops.
						if (coder.StreamPosition > coder.GetStreamLength() - length)
						{
							slice.Visited[ComponentIndex] = false;
							slice.Rows[ComponentIndex][segment] = 0;
							slice.Sums[ComponentIndex] = 0;
							return false;
						}
						if (streamIndex < 0 || streamIndex >= slice.Streams.Length)
						{
							throw new DicomException(526);
						}
						if (buffer.Length < length)
						{
							buffer = new byte[length];
						}
						coder.ReadBytesInto(buffer, length);
						// Appends to the end of the stream, so data from later packets follows
						// earlier data.
						slice.Streams[streamIndex].Position = slice.Streams[streamIndex].Length;
						slice.Streams[streamIndex].Write(buffer, 0, length);
						// With two segments and Done false, the index advances after the first
						// segment only, so the next packet appends to the second stream.
						if (segment < slice.Rows[ComponentIndex].Length - 1 || slice.Done[ComponentIndex])
						{
							streamIndex++;
						}
					}
				}
			}
		}
		// The buffer may have grown, so it is stored for reuse by the next packet.
		resolution.Buffer = buffer;
		return true;
	}

	public void WriteBlock()
	{
		BitPlaneCoder coder = Tile.Coder;
		coder.WriteFlag(false);
		coder.WriteBit(IsLastPass);
		if (!IsLastPass)
		{
			return;
		}
		for (int level = Tile.FirstLayer; level <= Tile.LastLayer; level++)
		{
			TrellisBlock block = Tile.Layers[level];
			for (int row = 0; row < block.Height; row++)
			{
				for (int col = 0; col < block.Width; col++)
				{
					RegionSlice slice = block.Nodes[col, row];
					if (slice.Bounds.Height == 0 || slice.Bounds.Width == 0)
					{
						continue;
					}
					if (block.Visited[col, row])
					{
						coder.WriteBit(slice.Visited[ComponentIndex]);
					}
					else
					{
						block.Alternatives.Refine(col, row, ComponentIndex);
					}
					if (!slice.Visited[ComponentIndex])
					{
						continue;
					}
					if (!block.Visited[col, row])
					{
						block.PrevAlternatives.Refine(col, row, int.MaxValue);
					}
					coder.WriteCodingPasses(slice.Sums[ComponentIndex]);
					// Bits needed for the first length beyond the Log2Int(Sums) part; any
					// shortfall over Flags is written as a run and added to Flags.
					int bits = DicomHelpers.Log2Int(slice.Rows[ComponentIndex][0]) + 1 - DicomHelpers.Log2Int(slice.Sums[ComponentIndex]);
					byte extra = (byte)Math.Max(0, bits - block.Flags[col, row]);
					block.Flags[col, row] += extra;
					coder.WriteRun(extra, 0);
					// Only the first segment's length is written, using the widened Flags plus
					// Log2Int(Sums) bits.
					coder.WriteBits(slice.Rows[ComponentIndex][0], block.Flags[col, row] + DicomHelpers.Log2Int(slice.Sums[ComponentIndex]));
					block.Visited[col, row] = true;
				}
			}
		}
		// The header's remaining bits are flushed before any body bytes are written.
		coder.FlushBitBuffer();
		for (int level = Tile.FirstLayer; level <= Tile.LastLayer; level++)
		{
			TrellisBlock block = Tile.Layers[level];
			for (int row = 0; row < block.Height; row++)
			{
				for (int col = 0; col < block.Width; col++)
				{
					RegionSlice slice = block.Nodes[col, row];
					if (!slice.Visited[ComponentIndex])
					{
						continue;
					}
					// Only segment 0's length of body bytes is copied from the slice source.
					int length = slice.Rows[ComponentIndex][0];
					byte[] data = new byte[length];
					slice.Source.Read(data, 0, length);
					coder.WriteBytes(data, length);
				}
			}
		}
	}
}
