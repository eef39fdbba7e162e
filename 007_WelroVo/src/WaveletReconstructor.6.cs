/*
 * Decodes and re-encodes tile data through one shared stream field, which SetStream replaces and
 * the stream helpers read and write. ReadData sets up tile state once, then decodes either per
 * layer from a Bitstream or along the tile's own decoder list. InverseLift undoes a
 * two-dimensional integer lifting transform in place. BuildPackets writes each cost table's
 * decoder output into memory streams and cuts it into sorted JpipPacket objects.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal partial class WaveletReconstructor {
	public void ReadData(Bitstream data) {
		this.LogTiming("Start ReadData");

		// The flag is set first, so later calls skip this setup.
		if (!this.Tile.@as) {
			this.Tile.@as = true;
			this.Tile.i(ReadMode.a);
			this.LogTiming("SetupPacketHeaders done");

			if (this.Header == CodecDefaults.a) {
				ItemComparer comparer = new ItemComparer(this.Tile.j(), this.Tile.aev);
				comparer.MarkMatchingItems(this.Tile.ae);
				this.Tile.ae.Sort(comparer);
			}

			// Grid index i gets Tile.ai[i]+1 flag arrays: entry 0 has one flag and the rest have
			// four, so ai[i]=2 gives sizes 1, 4, 4.
			this.Tile.ac = new bool[(int)this.Grid.a][][];
			for (int i = 0; i < this.Grid.a; i++) {
				this.Tile.ac[i] = new bool[this.Tile.ai[i] + 1][];

				for (int j = 0; j <= this.Tile.ai[i]; j++) {
					if (j == 0) {
						this.Tile.ac[i][j] = new bool[1];
						continue;
					}

					this.Tile.ac[i][j] = new bool[4];
				}
			}

			this.LogTiming("1");
			this.LogTiming("End of Setup");
		}

		if (this.Header == CodecDefaults.b) {
			foreach (KeyValuePair<int, LayerEntry> current in data.a) {
				CostTable table = this.Tile.ad[current.Key];
				LayerEntry layer = current.Value;

				// The shared stream field is swapped for each layer, so setting, seeking and
				// decoding happen under one lock.
				lock (this) {
					MemoryBuffer buffer = layer.c();
					this.SetStream(buffer);
					this.SeekStream(table.adx);

					while (this.StreamPosition() < this.stream.Length && layer.b < table.adu.Length && layer.b < buffer.b()) {
						// The copy is taken before decoding so that a failed decode can put it
						// back into Tile.ad.
						CostTable copy = table.i();
						ComponentDecoder decoder = new ComponentDecoder(table, layer.b);

						// On failure layer.b and adx stay unchanged, and each entry from adw to
						// adv receives the current layer count.
						if (!decoder.Decode()) {
							this.Tile.ad[current.Key] = copy;
							table = copy;
							for (int k = table.adw; k <= table.adv; k++) {
								table.a[k].a(layer.b);
							}
							break;
						}

						layer.b++;
						// Storing the position lets the next call resume from this point.
						table.adx = this.StreamPosition();
					}
				}
			}
			return;
		}

		// Decoders run in list order until one fails or the position reaches the limit Tile.au.a.
		foreach (ComponentDecoder decoder in this.Tile.ae) {
			if (!decoder.Decode() || this.StreamPosition() >= this.Tile.au.a)
				break;
		}

		if (this.Tile.au.a == 0L || this.StreamPosition() >= this.Tile.au.a)
			return;

		// The seek is capped three bytes before the end: a limit of 100 on a 50-byte stream seeks
		// to 47.
		this.SeekStream(Math.Min(this.Tile.au.a, this.StreamLength() - 3L));
	}

	internal void SetStream(Stream value) {
		this.stream = value;
	}

	/// <summary>
	/// Low halves sit in the first (n+1)/2 rows or columns and high halves after them; with rows=5,
	/// rows 0..2 rebuild even rows 0, 2, 4 and rows 3..4 rebuild odd rows 1, 3.
	/// </summary>
	public void InverseLift(int[,] values, int rows, int columns) {
		int[,] buffer = new int[rows, columns];
		int lowRows = (rows + 1) / 2;
		int lowColumns = (columns + 1) / 2;

		for (int row = 0; row < (rows + 1) / 2; row++) {
			int next = row + lowRows;
			int previous = row + lowRows - 1;
			int target = row * 2;
			for (int col = 0; col < columns; col++) {
				// At the edges the one existing neighbour is used on both sides.
				int left = row >= 1 ? values[previous, col] : values[next, col];
				int right = next < rows ? values[next, col] : values[previous, col];
				buffer[target, col] = values[row, col] - (left + right + 2 + 536870908) / 4 + 134217727;
			}
		}

		for (int row = 0; row < rows / 2; row++) {
			for (int col = 0; col < columns; col++) {
				int following = 2 * row + 2 < rows ? buffer[row * 2 + 2, col] : buffer[row * 2, col];
				buffer[row * 2 + 1, col] = values[row + lowRows, col] + (buffer[row * 2, col] + following + 536870908) / 2 - 268435454;
			}
		}

		// The same two steps then run along columns, from buffer back into values.
		for (int row = 0; row < rows; row++) {
			for (int col = 0; col < (columns + 1) / 2; col++) {
				int left = col >= 1 ? buffer[row, col + lowColumns - 1] : buffer[row, col + lowColumns];
				int right = col + lowColumns < columns ? buffer[row, col + lowColumns] : buffer[row, col + lowColumns - 1];
				values[row, col * 2] = buffer[row, col] - (left + right + 2 + 536870908) / 4 + 134217727;
			}
			for (int col = 0; col < columns / 2; col++) {
				int following = 2 * col + 2 < columns ? values[row, col * 2 + 2] : values[row, col * 2];
				values[row, col * 2 + 1] = buffer[row, col + lowColumns] + (values[row, col * 2] + following + 536870908) / 2 - 268435454;
			}
		}
	}

	/// <summary>
	/// Bytes pile up until a decoder reports IsFirstRow, which closes a packet; h is the running
	/// sum of packet.a() within one table.
	/// </summary>
	internal List<JpipPacket> BuildPackets() {
		List<JpipPacket> list = new List<JpipPacket>();
		CostTable[,][] dxMatrix = this.Tile.af;
		int upperBound = dxMatrix.GetUpperBound(0);
		int upperBound2 = dxMatrix.GetUpperBound(1);
		int lowerBound = dxMatrix.GetLowerBound(0);
		int lowerBound2 = dxMatrix.GetLowerBound(1);
		for (int i = lowerBound; i <= upperBound; i++) {
			for (int j = lowerBound2; j <= upperBound2; j++) {
				CostTable[] array = dxMatrix[i, j];
				for (int k = 0; k < array.Length; k++) {
					CostTable table = array[k];
					int decoderCount = table.adu.Length;
					int offset = 0;
					MemoryStream memoryStream = new MemoryStream();
					JpipPacket lastPacket = null;
					for (int l = 0; l < decoderCount; l++) {
						ComponentDecoder decoder = table.adu[l];
						this.SetStream(memoryStream);
						decoder.WriteOutput();
						if (decoder.IsFirstRow) {
							JpipPacket packet = new JpipPacket();
							this.ResetBitBuffer();
							packet.d = memoryStream.ToArray();
							// A fresh stream stops later packets from repeating these bytes.
							memoryStream = new MemoryStream();
							packet.c = table.j;
							packet.f = decoder.ComponentIndex;
							packet.g = table.ady;
							packet.abp = table.b;
							packet.b = table.c;
							packet.h = offset;
							offset += packet.a();
							lastPacket = packet;
							list.Add(packet);
						}
						else if (l < decoderCount - 1) {
							// Decoders that close no packet advance the next decoder's Cursor.
							decoder.Frame.adu[l + 1].Cursor++;
						}
					}
					if (lastPacket != null) {
						lastPacket.e = true;
					}
					this.ResetBitBuffer();
				}
			}
		}
		list.Sort();
		return list;
	}

	public long StreamLength() {
		return this.stream.Length;
	}

	/// <summary>
	/// The previous position is restored, so sequential writing carries on unchanged.
	/// </summary>
	internal void WriteAt(long offset, uint value) {
		long position = this.stream.Position;
		this.stream.Position = offset;
		this.WriteUInt32(value);
		this.stream.Position = position;
	}

	internal void WriteFlag(bool flag) {
		this.v(this.stream, flag);
	}
}
