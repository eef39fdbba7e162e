/*
 * Reads and writes the per-component header and body of one frame's blocks through the frame's
 * ByteStream. Decode walks every level, column and row of each grid. For each block it records
 * whether the block is present, its offset and its codeblock lengths, then copies that many body
 * bytes into per-block MemoryStreams. Encode walks the same order in reverse direction, writing
 * header fields from the same block arrays and then copying body bytes from each block's Source.
 * Both share grid.Visited and grid.Flags, so the first visit of a cell is coded differently from
 * later ones.
 */
using System;
using System.IO;

class TileDecoder {
	public BlockSet Frame;
	public int ComponentIndex;
	public int Limit = int.MaxValue;
	internal int PendingRows;
	internal bool IsInterleaved;
	internal int FirstSample;
	internal int LayerIndex;
	internal int TotalRows;
	internal int TotalColumns;
	private bool initialized;
	internal double ScaleFactor;
	internal int LastMarker;
	/// <summary>
	/// Frame-derived values are copied once here, so later changes to the frame are not seen by
	/// this decoder.
	/// </summary>
	public TileDecoder(BlockSet A_0, int A_1) {
		this.Frame = A_0;
		this.ComponentIndex = A_1;
		this.FirstSample = this.Frame.azk;
		this.LayerIndex = this.Frame.j;
		this.TotalRows = this.Frame.e();
		this.TotalColumns = this.Frame.f();
	}

	public bool Decode() {
		// The flag is set before any reading, so a second call returns true even when the first
		// call returned false.
		if (this.initialized) {
			return true;
		}
		this.initialized = true;
		BitMath bits = this.Frame.l;
		ByteStream stream = this.Frame.d;
		byte[] buffer = bits.Buffer;
		stream.w(true);
		// When this value is not 1, nothing else is read and no block data is touched.
		this.IsInterleaved = stream.ar() == 1;
		long total = 0;
		if (!this.IsInterleaved) {
			return true;
		}
		// Levels run from azi to azh inclusive, columns outer and rows inner; Encode must use the
		// same order or the streams will not line up.
		for (int level = this.Frame.azi; level <= this.Frame.azh; level++) {
			TrellisGrid grid = this.Frame.a[level];
			for (int column = 0; column < grid.Columns; column++) {
				for (int row = 0; row < grid.Rows; row++) {
					ResolutionBlock block = grid.Cells[row, column];
					// Zero-area blocks are never present and consume nothing from the stream.
					if (block.Bounds.Height == 0 || block.Bounds.Width == 0) {
						block.Present[this.ComponentIndex] = false;
					} else if (!grid.Visited[row, column]) {
						block.Present[this.ComponentIndex] = !grid.Primary.e(row, column, this.ComponentIndex);
					} else {
						block.Present[this.ComponentIndex] = stream.ar() == 1;
					}
					if (!block.Present[this.ComponentIndex]) {
						continue;
					}
					if (!grid.Visited[row, column]) {
						// Count is only taken on a cell's first visit and is kept for later
						// components.
						block.Count = grid.Secondary.c(row, column);
					}
					int position = block.SumCoefficients();
					block.Offsets[this.ComponentIndex] = stream.af();
					int count = bits.Resolutions[this.LayerIndex].t(position, block.Offsets[this.ComponentIndex] - 1) + 1;
					block.Codeblocks[this.ComponentIndex] = ImageUtilities.NewIntArray((long)count);
					grid.Visited[row, column] = true;
					// Flags only grows across visits and widens every later length field of this
					// cell.
					grid.Flags[row, column] += (byte)stream.x((byte)0);
					int end = position + block.Offsets[this.ComponentIndex];
					for (int n = 0; n < count; n++) {
						int step = bits.Resolutions[this.LayerIndex].u(position, end);
						// For example, with Flags 3 and Log2Int(step) 2 the length is read as a
						// 5-wide field.
						int width = grid.Flags[row, column] + ImageUtilities.Log2Int(step);
						block.Codeblocks[this.ComponentIndex][n] = stream.y(width);
						if (block.Codeblocks[this.ComponentIndex][n] < 0) {
							throw new WelroVo.DicomException(526);
						}
						// The summed lengths are checked below before any body bytes are copied.
						total += block.Codeblocks[this.ComponentIndex][n];
						position += step;
					}
					// The last component always counts as done.
					block.Done[this.ComponentIndex] = bits.Resolutions[this.LayerIndex].t(position - 1) || this.ComponentIndex == block.Done.Length - 1;
				}
			}
		}
		if (bits.BaseResolution.z() && stream.aw() != ImageFlag.r) {
			throw new WelroVo.DicomException(526);
		}
		if (stream.aq()) {
			return false;
		}
		if (stream.ax() < stream.aj() + total) {
			return false;
		}
		for (int level = this.Frame.azi; level <= this.Frame.azh; level++) {
			TrellisGrid grid = this.Frame.a[level];
			for (int column = 0; column < grid.Columns; column++) {
				for (int row = 0; row < grid.Rows; row++) {
					ResolutionBlock block = grid.Cells[row, column];
					if (!block.Present[this.ComponentIndex]) {
						continue;
					}
					int streamIndex = bits.j(this.LayerIndex, block.SumUpTo(this.ComponentIndex) + 1) - 1;
					// Streams are created once per block and reused by later components and calls.
					if (block.Streams == null) {
						int streamCount = bits.j(this.LayerIndex, (bits.DefaultPrecincts[this.LayerIndex].c(bits, this.FirstSample, this.LayerIndex, level) - block.Count) * 3 - 2);
						block.Streams = new MemoryStream[streamCount];
						for (int n = 0; n < streamCount; n++) {
							block.Streams[n] = new MemoryStream();
						}
					}
					for (int n = 0; n < block.Codeblocks[this.ComponentIndex].Length; n++) {
						int length = block.Codeblocks[this.ComponentIndex][n];
						if (length < 0 || streamIndex < 0 || streamIndex >= block.Streams.Length) {
							throw new WelroVo.DicomException(526);
						}
						// On a short body this block's entry is cleared before returning false.
						if (stream.aj() > stream.ax() - length) {
							block.Present[this.ComponentIndex] = false;
							block.Codeblocks[this.ComponentIndex][n] = 0;
							block.Offsets[this.ComponentIndex] = 0;
							return false;
						}
						// The buffer only grows and is handed back to bits.Buffer for reuse.
						if (buffer.Length < length) {
							buffer = new byte[length];
						}
						stream.v(buffer, length);
						// Seeking to the end makes every write append to earlier data.
						block.Streams[streamIndex].Position = block.Streams[streamIndex].Length;
						block.Streams[streamIndex].Write(buffer, 0, length);
						// The index stays put after the last codeblock unless Done is set, so the
						// next component continues the same stream.
						if (n < block.Codeblocks[this.ComponentIndex].Length - 1 || block.Done[this.ComponentIndex]) {
							streamIndex++;
						}
					}
				}
			}
		}
		bits.Buffer = buffer;
		return true;
	}

	/// <summary>
	/// Present, Offsets and Codeblocks must already be filled for ComponentIndex; only the first
	/// codeblock length is written.
	/// </summary>
	public void Encode() {
		ByteStream stream = this.Frame.d;
		stream.w(false);
		stream.v(this.IsInterleaved);
		if (!this.IsInterleaved) {
			return;
		}
		for (int level = this.Frame.azi; level <= this.Frame.azh; level++) {
			TrellisGrid grid = this.Frame.a[level];
			for (int column = 0; column < grid.Columns; column++) {
				for (int row = 0; row < grid.Rows; row++) {
					ResolutionBlock block = grid.Cells[row, column];
					if (block.Bounds.Height == 0 || block.Bounds.Width == 0) {
						continue;
					}
					if (!grid.Visited[row, column]) {
						grid.Costs.c(row, column, this.ComponentIndex);
					} else {
						stream.v(block.Present[this.ComponentIndex]);
					}
					if (!block.Present[this.ComponentIndex]) {
						continue;
					}
					if (!grid.Visited[row, column]) {
						grid.Paths.c(row, column, int.MaxValue);
					}
					stream.w(block.Offsets[this.ComponentIndex]);
					int needed = ImageUtilities.Log2Int(block.Codeblocks[this.ComponentIndex][0]) + 1 - ImageUtilities.Log2Int(block.Offsets[this.ComponentIndex]);
					// Clamping at zero keeps Flags from ever shrinking, matching the decoder's
					// additive update.
					byte increment = (byte)Math.Max(0, needed - grid.Flags[row, column]);
					grid.Flags[row, column] += increment;
					stream.v((int)increment, (byte)0);
					stream.y(block.Codeblocks[this.ComponentIndex][0], grid.Flags[row, column] + ImageUtilities.Log2Int(block.Offsets[this.ComponentIndex]));
					grid.Visited[row, column] = true;
				}
			}
		}
		// The header is finished here, before any body bytes follow.
		stream.ap();
		for (int level = this.Frame.azi; level <= this.Frame.azh; level++) {
			TrellisGrid grid = this.Frame.a[level];
			for (int column = 0; column < grid.Columns; column++) {
				for (int row = 0; row < grid.Rows; row++) {
					ResolutionBlock block = grid.Cells[row, column];
					if (!block.Present[this.ComponentIndex]) {
						continue;
					}
					int length = block.Codeblocks[this.ComponentIndex][0];
					byte[] data = new byte[length];
					// Body bytes are copied in the same traversal order as the headers, so Decode
					// can split them by the lengths read earlier.
					block.Source.Read(data, 0, length);
					stream.w(data, length);
				}
			}
		}
	}
}
