using System.Collections.Generic;
using System.IO;
using WelroVo;

/// <summary>
/// Writing of the codestream, and of the JPIP precinct data-bins.
/// </summary>
internal partial class BitPlaneCoder
{
	/// <summary>
	/// Encodes the image as a single tile: main header, tile-part with its packets, end marker.
	/// </summary>
	public void Decode()
	{
		InitializeTileState();
		ProcessTileComponents();
		SetTileFlags(false);
		Component2.Output.WriteHeader(this);
		WriteMarker(ChunkTag.Sod);
		OrderPrecincts();
		WriteFlag(false);
		Component2.Output.UpdateLength();
		WriteMarker(ChunkTag.Eoc);
	}

	/// <summary>
	/// Writes the main header: start of codestream, image size, coding style, quantization and the
	/// comment.
	/// </summary>
	internal void InitializeTileState()
	{
		WriteMarker(ChunkTag.Soc);
		Layout.Read(this);
		Component.EncodeWithHeader(this);
		CurrentBand.Write(this);
		if (Coder != null)
		{
			Coder.Decode(this);
		}
	}

	/// <summary>
	/// Transforms the tile and codes its code blocks, then spreads the coding passes over the
	/// quality layers.
	/// </summary>
	internal void ProcessTileComponents()
	{
		Component2.Initialize();
		// The level slots are made before the transform, which holds on to a component's array.
		for (int component = 0; component < ComponentCount; component++)
		{
			AllocateSubbands(component, 0, GetBandLength(Component2, component), Coefficients);
		}
		VisitPrecincts();
		Component2.BuildCodeBlocks(ProcessingMode.Write);
		LogTiming("Start of tier-1 coding");
		ProcessTilesInParallel();
		LogTiming("End of tier-1 coding");
		if (isInitialized)
		{
			AllocateLayers();
		}
		else
		{
			IncludeAllPasses();
		}
	}

	/// <summary>
	/// Lossless output: every coding pass of a code block goes into the first layer.
	/// </summary>
	private void IncludeAllPasses()
	{
		foreach (RegionSlice slice in CodeBlocks)
		{
			if (slice.Index == 0)
			{
				continue;
			}
			slice.Sums[0] = slice.Index;
			slice.Visited[0] = true;
			slice.Rows[0] = new int[] { (int)slice.Source.Length };
			slice.Cursor = CurrentBand.GetMagnitudeBitplanes(Component2, slice.Zoom, slice.Owner.Column, slice.Layer) - DicomHelpers.Log2Int(slice.Step) - 1;
		}
	}

	private ComponentResult CreateComponentResult()
	{
		return new ComponentResult(this);
	}

	/// <summary>
	/// Builds the packet-header tag trees of every tile from the code blocks; reset starts from
	/// the data that was read from a codestream.
	/// </summary>
	internal void SetTileFlags(bool reset)
	{
		foreach (Resolution tile in tiles)
		{
			tile.NotifyListeners(reset);
		}
	}

	/// <summary>
	/// Writes the packets of every precinct of the current tile, each non-empty packet as one JPIP
	/// piece, sorted by layer, level and precinct.
	/// </summary>
	internal List<ChunkEntry> GetJppStream()
	{
		List<ChunkEntry> list = new List<ChunkEntry>();
		// Packet headers start from an empty bit buffer, also after a codestream was read.
		bitBuffer = 0;
		bitCount = 8;
		foreach (CodeBlock[] precincts in Component2.CodeBlocks)
		{
			if (precincts == null)
			{
				continue;
			}
			foreach (CodeBlock precinct in precincts)
			{
				int offset = 0;
				MemoryStream buffer = new MemoryStream();
				ChunkEntry last = null;
				for (int layer = 0; layer < precinct.Passes.Length; layer++)
				{
					TileComponentDecoder packet = precinct.Passes[layer];
					SetStream(buffer);
					packet.WriteBlock();
					if (packet.IsLastPass)
					{
						ChunkEntry entry = new ChunkEntry();
						WriteFlag(false);
						entry.Data = buffer.ToArray();
						buffer = new MemoryStream();
						entry.Tier = precinct.Component;
						entry.Row = packet.ComponentIndex;
						entry.Column = precinct.Level;
						entry.Bounds = precinct.Bounds;
						entry.Id = precinct.Id;
						// Offset of the packet in the precinct data-bin.
						entry.Layer = offset;
						offset += entry.DataLength;
						last = entry;
						list.Add(entry);
					}
					else if (layer < precinct.Passes.Length - 1)
					{
						precinct.Passes[layer + 1].AggregateCount++;
					}
				}
				if (last != null)
				{
					// The last piece completes the data-bin.
					last.IsHidden = true;
				}
				WriteFlag(false);
			}
		}
		list.Sort();
		return list;
	}
}
