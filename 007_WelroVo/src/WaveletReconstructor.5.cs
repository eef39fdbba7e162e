using System;
using WelroVo.Internal;
using WelroVo;
using WelroVo.DicomCodecs;

internal partial class WaveletReconstructor
{
	public bool DecodeImage(bool lossless, PixelRequest request)
	{
		bool result = false;
		LogTiming("Before DecodeBlocks");
		RenderRequest(request);
		LogTiming("After DecodeBlocks");
		// With NoIDWT set, the result stays false.
		if (!dataSet.Overrides.ContainsKey("NoIDWT"))
			result |= ProcessBlocks(lossless, request);
		else
			ReconstructTiles(request);
		LogTiming("After IDWT");
		return result;
	}

	public void WriteMarker(CodecMode marker)
	{
		stream.WriteByte(0xFF);
		stream.WriteByte((byte)marker);
	}

	public void WriteMarkerAligned(CodecMode marker)
	{
		WriteMarker(marker);
		// Pads with 0xFF so the position ends even.
		if ((stream.Position & 1) > 0) // Even length
		{
			stream.WriteByte(0xFF);
		}
	}

	public void ReadMarkers(bool headerOnly)
	{
		bool finished = false;

		while (stream.Position < stream.Length && !finished)
		{
			CodecMode marker = ReadMarkerCode();

			// Codes above 100 are handled here and never reach the switch.
			if ((int)marker > 100)
			{
				if (marker == CodecMode.StartOfTile)
				{
					ChunkState part = new ChunkState(this);
					part.Read(this);
					Tile = Tiles[part.Count];
					Tile.Part = part;
				}
				else if (marker == CodecMode.StartOfData)
				{
					Tile.Reset();
					ReadData(null);
				}
				else if (marker == CodecMode.EndOfCodestream)
				{
					finished = true;
				}
				else
				{
					SkipSegment(marker);
				}
				continue;
			}

			switch (marker)
			{
				case CodecMode.StartOfCodestream:
					break;
				case CodecMode.ImageAndTileSize:
					Grid = new ImageHeader();
					Grid.Read(this);
					AllocateBlocks();
					break;
				case CodecMode.CodingStyleDefault:
					{
						Jpeg2000CodingStyle style = new Jpeg2000CodingStyle(marker);
						style.WriteCodingStyle(this);
						// Segments before the first tile part set main-header values; later ones
						// go to the current tile.
						if (Tile != null)
							Tile.CodingStyle = style;
						else
							Component = style;
						// A header-only read stops at the first default coding style, before any
						// block counts are allocated.
						if (headerOnly)
							return;
						AllocateBlockCounts();
						if (Component.WaveletFilter() == 0)
							AllocateWeights();
						break;
					}
				case CodecMode.CodingStyleComponent:
					{
						Jpeg2000CodingStyle style = new Jpeg2000CodingStyle(marker);
						style.WriteCodingStyle(this);
						if (Tile != null)
							Tile.ComponentStyles[style.TileIndex] = style;
						else
							Components[style.TileIndex] = style;
						break;
					}
				case CodecMode.TileLengths:
					{
						ushort length = ReadUInt16BigEndian();
						ReadBytes(length - 2);
						break;
					}
				case CodecMode.QuantizationDefault:
					{
						Tile quantization = new Tile(marker);
						quantization.Read(this);
						if (Tile != null)
							Tile.Quantization = quantization;
						else
							Band = quantization;
						break;
					}
				case CodecMode.QuantizationComponent:
					{
						Tile quantization = new Tile(marker);
						quantization.Read(this);
						if (Tile != null)
							Tile.ComponentQuantizations[quantization.ComponentIndex] = quantization;
						else
							Components2[quantization.ComponentIndex] = quantization;
						break;
					}
				case CodecMode.RegionOfInterest:
					{
						FrameHeader region = new FrameHeader();
						region.WriteFrame(this);
						if (Tile != null)
							Tile.Region = region;
						else
							Coder = region;
						break;
					}
				case CodecMode.ProgressionOrderChange:
					{
						ChunkCodec progression = new ChunkCodec();
						progression.WriteBlock(this);
						if (Tile != null)
							Tile.ProgressionChange = progression;
						else
							CurrentTransform = progression;
						break;
					}
				default:
					if (marker == CodecMode.ComponentRegistration)
					{
						CommentMarker registration = new CommentMarker();
						registration.Read(this);
					}
					else if (marker == CodecMode.Comment)
					{
						Comment = new NameRecord();
						Comment.WriteRecord(this);
					}
					else
					{
						SkipSegment(marker);
					}
					break;
			}
		}
	}

	public CodecMode ReadMarkerCode()
	{
		WriteMarkerBit(true);
		// The first byte is discarded and fill codes are skipped. Running out of data yields
		// EndOfCodestream, which ends ReadMarkers.
		ReadByteValue();
		while (stream.Position < stream.Length)
		{
			CodecMode marker = (CodecMode)ReadByteValue();
			if (marker != CodecMode.Fill)
				return marker;
		}

		return CodecMode.EndOfCodestream;
	}

	private void SkipSegment(CodecMode marker)
	{
		// Codes 48 to 63 carry no length field.
		if ((int)marker >= 48 && (int)marker <= 63)
			return;
		if ((int)marker == 0xD8)
			throw new DicomException(732, (int)marker);
		// The length includes its own two bytes.
		ushort length = ReadUInt16BigEndian();
		ReadBytes(length - 2);
	}

	private void BuildSamples()
	{
		foreach (TileBand band in Blocks)
		{
			band.Done[0] = false;
			if (band.Depth == 0)
				continue;

			for (int i = 0; i < band.Pass - 1; i++)
			{
				// Weights become running totals in place, e.g. [3, 2, 1] turns into [3, 5, 6], so
				// calling this twice on the same bands would add them again.
				band.Weights[i + 1] += band.Weights[i];
			}

			for (int i = 0; i < band.Pass; i++)
			{
				// A zero offset stays zero; any other gets 5 added, capped at Output.Length.
				band.Offsets[i] = band.Offsets[i] == 0 ? 0 : Math.Min(band.Offsets[i] + 5, band.Output.Length);
			}

			int start = 0;
			int baseOffset = 0;
			double baseWeight = 0.0;
			do
			{
				double bestSlope = 0.0;
				// Picks the pass with the largest weight gain per byte since the last chosen pass.
				// A zero length leaves the slope at 0, so that pass is never picked.
				for (int j = start; j < band.Pass; j++)
				{
					int length = band.Offsets[j] - baseOffset;
					double distortion = band.Weights[j] - baseWeight;
					double slope = 0.0;
					if (length != 0)
						slope = distortion / length;
					if (slope > bestSlope)
					{
						bestSlope = slope;
						start = j;
					}
				}

				if (start < band.Pass)
				{
					baseOffset = band.Offsets[start];
					baseWeight = band.Weights[start];
				}
				start++;

				// Only positive slopes become candidates. Passes counts every pass up to and
				// including the chosen one, e.g. offsets [10, 20] and totals [4, 6] give slopes
				// 0.4 then 0.2, so Passes is 1 then 2.
				if (bestSlope > 0.0)
				{
					Candidate candidate = new Candidate();
					candidate.DoseRate = bestSlope;
					candidate.Group = band.Offsets[start - 1];
					candidate.Magnitude = band.Weights[start - 1];
					candidate.Source = band;
					candidate.Passes = start;
					Markers.Add(candidate);
				}
			}
			while (start < band.Pass);
		}
	}

	private void SortBlocks()
	{
		// Decoders are reordered only when Header is 0; otherwise they are written in list order.
		if (Header == 0)
		{
			ItemComparer comparer = new ItemComparer(Tile.GetOrder(), Tile.Order);
			comparer.MarkMatchingItems(Tile.Decoders);
			Tile.Decoders.Sort(comparer);
		}

		foreach (ComponentDecoder decoder in Tile.Decoders)
		{
			decoder.WriteOutput();
		}
	}

	private void ProcessTiles()
	{
		foreach (Tile2 tile in Tiles)
		{
			for (int component = 0; component < Grid.ComponentCount; component++)
			{
				bool transformed = tile.ComponentStates[component].Mode == 1;
				int levels = GetBlockSize(tile, component) + 1;
				if (!transformed)
					continue;

				for (int level = levels - 1; level >= 0; level--)
				{
					CountLevels(component, tile, level);
				}
			}
		}
	}

	internal void LogTiming(string message)
	{
		TimeSpan elapsed = DateTime.Now - StartTime;
		message = elapsed.ToString() + " : " + message;
	}
}
