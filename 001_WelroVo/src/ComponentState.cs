/*
 * Reads and writes one component's block data through the shared BitStream in Context.g.
 * TryDecodeSegments first walks every code-block grid from Context.h to Context.i, reading
 * presence, lengths and per-segment byte counts. It then makes a second walk that appends those
 * bytes to per-block MemoryStreams. WriteSegments emits the same header layout and then the block
 * bytes. Grid Visited and States carry over between calls, so first-visit blocks are handled
 * differently from revisited ones.
 */
using System;
using System.IO;

internal class ComponentState
{
	public ComponentState(BlockStore image, int groupOffset)
	{
		this.Context = image;
		this.ComponentIndex = groupOffset;
		this.Rows = this.Context.d;
		this.Columns = this.Context.e;
		this.Bands = this.Context.r();
		this.Layers = this.Context.s();
	}

	public BlockStore Context;
	public int ComponentIndex;
	public int MinimumValue = int.MaxValue;

	private bool parsed;
	internal bool isCompact;
	internal int Depth;

	internal double Scale;
	internal int ChannelCount;
	internal int Rows;
	internal int Columns;
	internal int Bands;
	internal int Layers;

	public bool TryDecodeSegments()
	{
		// parsed is set before any read, so a later call returns true without touching the stream,
		// even if the first attempt returned false.
		if (this.parsed)
		{
			return true;
		}

		this.parsed = true;

		TileComponent tile = this.Context.c;
		BitStream stream = this.Context.g;
		byte[] buffer = tile.Buffer;
		stream.w(true);
		// A first bit other than 1 means the component has no block data, and the method stops
		// after reading only that bit.
		this.isCompact = stream.ao() == 1;
		long totalLength = 0;

		if (!this.isCompact)
		{
			return true;
		}

		for (int gridIndex = this.Context.h; gridIndex <= this.Context.i; gridIndex++)
		{
			CodeBlockGrid grid = this.Context.a[gridIndex];

			for (int y = 0; y < grid.Height; y++)
			{
				for (int x = 0; x < grid.Width; x++)
				{
					TileLayer block = grid.CodeBlocks[x, y];

					// Blocks with an empty area are marked absent without consuming any bits.
					if (block.Bounds.Height == 0 || block.Bounds.Width == 0)
					{
						block.Present[this.ComponentIndex] = false;
					}
					else if (!grid.Visited[x, y])
					{
						// On a block's first visit, presence comes from the negated LowPass.h
						// result; later visits read one explicit bit.
						block.Present[this.ComponentIndex] = !grid.LowPass.h(x, y, this.ComponentIndex);
					}
					else
					{
						block.Present[this.ComponentIndex] = stream.ao() == 1;
					}

					if (!block.Present[this.ComponentIndex])
					{
						continue;
					}

					if (!grid.Visited[x, y])
					{
						block.Offset = grid.HighPass.c(x, y);
					}

					int position = block.TotalLength();
					block.Lengths[this.ComponentIndex] = stream.au();
					// segmentCount is one more than the value from t, and it sizes the per-segment
					// length array allocated next.
					int segmentCount = tile.Bands[this.Columns].t(position, block.Lengths[this.ComponentIndex] - 1) + 1;
					block.Coefficients[this.ComponentIndex] = DicomUtilities.AllocateInts((long) segmentCount);
					grid.Visited[x, y] = true;
					// States only grows, and it sets the bit width for each segment length read
					// below.
					grid.States[x, y] += (byte) stream.x((byte) 0);
					int end = position + block.Lengths[this.ComponentIndex];

					for (int segment = 0; segment < segmentCount; segment++)
					{
						int passes = tile.Bands[this.Columns].u(position, end);
						// Worked example: with a state of 3 and passes of 4, FloorLog2 gives 2, so
						// the segment's byte count is read as 3 + 2 = 5 bits.
						int bits = grid.States[x, y] + DicomUtilities.FloorLog2(passes);
						block.Coefficients[this.ComponentIndex][segment] = stream.x(bits);
						totalLength += block.Coefficients[this.ComponentIndex][segment];
						position += passes;
					}

					// The last component index is always treated as coded, which makes the copy
					// loop move past that block's final stream.
					block.Coded[this.ComponentIndex] = tile.Bands[this.Columns].t(position - 1)
						|| this.ComponentIndex == block.Coded.Length - 1;
					block.Pass = 0;
				}
			}
		}

		if (tile.BaseBand.z() && stream.at() != Codestream.r)
		{
			throw new WelroVo.DicomException(526);
		}

		// Decoding stops without copying when an() is true, or when fewer bytes remain than the
		// summed segment lengths.
		if (stream.an())
		{
			return false;
		}

		if (stream.aw() < stream.ag() + totalLength)
		{
			return false;
		}

		for (int gridIndex = this.Context.h; gridIndex <= this.Context.i; gridIndex++)
		{
			CodeBlockGrid grid = this.Context.a[gridIndex];

			for (int y = 0; y < grid.Height; y++)
			{
				for (int x = 0; x < grid.Width; x++)
				{
					TileLayer block = grid.CodeBlocks[x, y];

					if (!block.Present[this.ComponentIndex])
					{
						continue;
					}

					int streamIndex = tile.CountSegments(this.Columns, block.PrefixSum(this.ComponentIndex) + 1) - 1;

					// A block's streams are created once, on the first component that reaches it,
					// and later components reuse them.
					if (block.Streams == null)
					{
						int streamCount = tile.CountSegments(this.Columns,
							(tile.PrecinctSets[this.Columns].b(tile, this.Rows, this.Columns, gridIndex) - block.Offset) * 3 - 2);
						block.Streams = new MemoryStream[streamCount];

						for (int streamNumber = 0; streamNumber < streamCount; streamNumber++)
						{
							block.Streams[streamNumber] = new MemoryStream();
						}
					}

					for (int segment = 0; segment < block.Coefficients[this.ComponentIndex].Length; segment++)
					{
						int length = block.Coefficients[this.ComponentIndex][segment];

						// A negative length, too few remaining bytes or an out-of-range stream
						// index clears this block's entry and aborts; bytes already appended to
						// other blocks stay there.
						if (length < 0 || stream.ag() > stream.aw() - length
							|| streamIndex < 0 || streamIndex >= block.Streams.Length)
						{
							block.Present[this.ComponentIndex] = false;
							block.Coefficients[this.ComponentIndex][segment] = 0;
							block.Lengths[this.ComponentIndex] = 0;
							return false;
						}

						// The scratch buffer only ever grows, and it is stored back on the tile at
						// the end for reuse.
						if (buffer.Length < length)
						{
							buffer = new byte[length];
						}

						stream.v(buffer, length);
						block.Streams[streamIndex].Position = block.Streams[streamIndex].Length;
						block.Streams[streamIndex].Write(buffer, 0, length);

						// The index advances between segments, and after the last segment only
						// when the block is coded.
						if (segment < block.Coefficients[this.ComponentIndex].Length - 1 || block.Coded[this.ComponentIndex])
						{
							streamIndex++;
						}
					}
				}
			}
		}

		tile.Buffer = buffer;
		return true;
	}

	public void WriteSegments()
	{
		BitStream destream = this.Context.g;
		destream.w(false);
		destream.v(this.isCompact);

		if (!this.isCompact)
		{
			return;
		}

		for (int gridIndex = this.Context.h; gridIndex <= this.Context.i; gridIndex++)
		{
			CodeBlockGrid grid = this.Context.a[gridIndex];

			for (int y = 0; y < grid.Height; y++)
			{
				for (int x = 0; x < grid.Width; x++)
				{
					TileLayer block = grid.CodeBlocks[x, y];

					if (block.Bounds.Height == 0 || block.Bounds.Width == 0)
					{
						continue;
					}

					// First visits go through LowCoeffs.c instead of writing an explicit presence
					// bit, which mirrors the decoder.
					if (!grid.Visited[x, y])
					{
						grid.LowCoeffs.c(x, y, this.ComponentIndex);
					}
					else
					{
						destream.v(block.Present[this.ComponentIndex]);
					}

					if (!block.Present[this.ComponentIndex])
					{
						continue;
					}

					if (!grid.Visited[x, y])
					{
						grid.HighCoeffs.c(x, y, int.MaxValue);
					}

					destream.y(block.Lengths[this.ComponentIndex]);
					// Worked example: for a first length of 100 (FloorLog2 6) and Lengths of 4
					// (FloorLog2 2), bits is 6 + 1 − 2 = 5. Padding then raises the state to at
					// least 5.
					int bits = DicomUtilities.FloorLog2(block.Coefficients[this.ComponentIndex][0]) + 1
						- DicomUtilities.FloorLog2(block.Lengths[this.ComponentIndex]);
					byte padding = (byte) Math.Max(0, bits - grid.States[x, y]);
					grid.States[x, y] += padding;
					destream.v((int) padding, (byte) 0);
					destream.x(block.Coefficients[this.ComponentIndex][0],
						grid.States[x, y] + DicomUtilities.FloorLog2(block.Lengths[this.ComponentIndex]));
					grid.Visited[x, y] = true;
				}
			}
		}

		// am() separates the bit-level header from the raw block bytes that follow.
		destream.am();

		for (int gridIndex = this.Context.h; gridIndex <= this.Context.i; gridIndex++)
		{
			CodeBlockGrid grid = this.Context.a[gridIndex];

			for (int y = 0; y < grid.Height; y++)
			{
				for (int x = 0; x < grid.Width; x++)
				{
					TileLayer block = grid.CodeBlocks[x, y];

					if (!block.Present[this.ComponentIndex])
					{
						continue;
					}

					// Only the first segment's byte count is read from block.Source and written,
					// matching the single length written in the header.
					int length = block.Coefficients[this.ComponentIndex][0];
					byte[] data = new byte[length];
					block.Source.Read(data, 0, length);
					destream.w(data, length);
				}
			}
		}
	}
}
