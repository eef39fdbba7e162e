/*
 * Walks a JPEG 2000 codestream marker by marker: it fills decoder state from header segments and
 * decodes the packet data of each tile. Segments read before any tile-part header go into
 * decoder-wide defaults. After a tile-part header selects a tile as Component2, later segments of
 * the same kinds override settings for that tile only. A data marker hands control to ReadPackets,
 * so a tile-part header must come before it. ReadPackets sets up each tile once, then decodes
 * either straight from the codestream or from per-block buffers in an assembler table; DecodeTile
 * later turns the decoded blocks into pixels.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal partial class BitPlaneCoder
{
    /// <summary>
    /// Reads the main header and tile parts until the end of the codestream.
    /// </summary>
    /// <param name="headerOnly">stop once the coding style has been read</param>
    public void ParseMain(bool headerOnly)
    {
        // Only an end-of-codestream marker sets this; reaching the end of the stream also ends the
        // loop.
        var done = false;

        while (stream.Position < stream.Length && !done)
        {
            var marker = ReadMarker();

            // A 0xD8 marker that is the last byte, with the global read behaviour enabled, is
            // taken as end of codestream, so it never reaches HandleMarker, which throws on 0xD8.
            if (stream.Length == stream.Position
                && marker == (ChunkTag)0xD8
                && DicomGlobal.DefaultReadBehaviour != null
                && DicomGlobal.DefaultReadBehaviour.TreatD8AsD9ForJ2KEOC)
            {
                marker = ChunkTag.Eoc;
            }

            // A zero marker with padding auto-correction switched on ends parsing at once and
            // leaves the rest of the stream unread.
            if (marker == 0 && DicomGlobal.GetRegWord("J2KAutoCorrectPaddingData", 0) > 0)
            {
                return;
            }

            // Values above 100 are handled here and never reach the switch; any of them other than
            // the three named markers is passed to HandleMarker.
            if ((int)marker > 100)
            {
                if (marker == ChunkTag.Sot)
                {
                    // The tile-part header supplies the tile index; the tile keeps this tile part
                    // as Output, whose end position ReadPackets uses as its stopping point.
                    var tilePart = new Output(this);
                    tilePart.ReadHeader(this);
                    Component2 = tiles[tilePart.index];
                    Component2.Output = tilePart;
                }
                else if (marker == ChunkTag.Sod)
                {
                    // This uses the tile picked by the last tile-part header; with no assembler
                    // table, ReadPackets decodes from the codestream itself.
                    Component2.Initialize();
                    ReadPackets(null);
                }
                else if (marker != ChunkTag.Eoc)
                {
                    HandleMarker(marker);
                }
                else
                {
                    done = true;
                }

                continue;
            }

            switch (marker)
            {
                case ChunkTag.Soc:
                    break;

                // Left to HandleMarker, which discards them.
                case (ChunkTag)0x50:
                case (ChunkTag)0x54:
                case (ChunkTag)0x56:
                case ChunkTag.Plm:
                case ChunkTag.Plt:
                case (ChunkTag)0x59:
                case (ChunkTag)0x5A:
                case (ChunkTag)0x5B:
                    HandleMarker(marker);
                    break;

                case ChunkTag.Siz:
                    // Tiles are allocated from the size just read, so tile-part headers that index
                    // tiles depend on this segment coming first.
                    Layout = new Geometry2();
                    Layout.Write(this);
                    AllocateTiles();
                    break;

                case ChunkTag.Cod:
                    {
                        // In the main header this becomes the default coding style Component;
                        // after a tile-part header it overrides only that tile.
                        var coding = new Band(marker);
                        coding.Encode(this);

                        if (Component2 != null)
                        {
                            Component2.OverrideBand = coding;
                        }
                        else
                        {
                            Component = coding;
                        }

                        // Header-only callers stop here, before code blocks and coefficient
                        // buffers are allocated.
                        if (headerOnly)
                        {
                            return;
                        }

                        AllocateCodeBlocks();

                        // The test reads the default Component even when the segment just read
                        // went to a tile.
                        if (Component.Wavelet() == 0)
                        {
                            AllocateCoefficients();
                        }

                        break;
                    }

                case ChunkTag.Coc:
                    {
                        var coding = new Band(marker);
                        coding.Encode(this);

                        if (Component2 != null)
                        {
                            // Per-component styles are stored at the index the segment itself
                            // gives as Offset.
                            Component2.ResolutionBands[coding.Offset] = coding;
                        }
                        else
                        {
                            Components[coding.Offset] = coding;
                        }

                        break;
                    }

                case ChunkTag.Tlm:
                    {
                        // The length counts its own two bytes, so a value of 12 skips 10 more
                        // bytes.
                        var length = ReadUInt16();
                        ReadBytes(length - 2);
                        break;
                    }

                case ChunkTag.Qcd:
                    {
                        var quantization = new Band2(marker);
                        quantization.Read(this);

                        if (Component2 != null)
                        {
                            Component2.OverridePrecinct = quantization;
                        }
                        else
                        {
                            CurrentBand = quantization;
                        }

                        break;
                    }

                case ChunkTag.Qcc:
                    {
                        var quantization = new Band2(marker);
                        quantization.Read(this);

                        if (Component2 != null)
                        {
                            // Per-component quantization is stored at the index the segment gives
                            // as Length.
                            Component2.PrecinctArray[quantization.Length] = quantization;
                        }
                        else
                        {
                            Bands[quantization.Length] = quantization;
                        }

                        break;
                    }

                case ChunkTag.Rgn:
                    {
                        var region = new CounterRecord();
                        region.Encode(this);

                        if (Component2 != null)
                        {
                            Component2.CodingStyleOverride = region;
                        }
                        else
                        {
                            Context = region;
                        }

                        break;
                    }

                case ChunkTag.Poc:
                    {
                        var progression = new TileDataCodec();
                        progression.Encode(this);

                        if (Component2 != null)
                        {
                            Component2.OverrideTile = progression;
                        }
                        else
                        {
                            CurrentPrecinct = progression;
                        }

                        break;
                    }

                case ChunkTag.Crg:
                    {
                        // The table is read only to move past it; nothing is kept.
                        new TableReader().ReadTable(this);
                        break;
                    }

                case ChunkTag.Com:
                    // Each comment segment replaces the last, so only the final one stays in
                    // Coder.
                    Coder = new NamedBlock();
                    Coder.Encode(this);
                    break;

                default:
                    HandleMarker(marker);
                    break;
            }
        }
    }

    /// <summary>
    /// Skips a marker segment that is not handled otherwise.
    /// </summary>
    private void HandleMarker(ChunkTag marker)
    {
        // markers without a segment
        if ((int)marker >= 48 && (int)marker <= 63)
        {
            return;
        }

        if (marker == 0)
        {
            return;
        }

        // 0xD8 raises error 732 carrying the marker value, unless ParseMain has already remapped
        // it at the end of the stream.
        if (marker == (ChunkTag)0xD8)
        {
            throw new DicomException(732, (long)marker);
        }

        // As in ParseMain, the length includes its own two bytes, so only the remainder is
        // skipped.
        var length = ReadUInt16();
        ReadBytes(length - 2);
    }

    /// <summary>
    /// Reads the next marker, skipping fill bytes.
    /// </summary>
    public ChunkTag ReadMarker()
    {
        WriteFlag(true);
        // This byte is discarded; the marker is the next byte that is not Fill.
        ReadByte();

        ChunkTag marker;

        do
        {
            // Running out of data while skipping fill bytes returns Eoc, which ends ParseMain's
            // loop.
            if (stream.Position >= stream.Length)
            {
                return ChunkTag.Eoc;
            }

            marker = (ChunkTag)ReadByte();
        } while (marker == ChunkTag.Fill);

        return marker;
    }

    /// <summary>
    /// Decodes the blocks for the request, then rebuilds samples; the return value comes only from
    /// InverseTransform, so it stays false when that step is skipped.
    /// </summary>
    public bool DecodeTile(bool prepare, PixelRequest request)
    {
        var result = false;

        LogTiming("Before DecodeBlocks");
        ProcessPixelRequest(request);
        LogTiming("After DecodeBlocks");

        // A NoIDWT entry in the data set's overrides copies the decoded values without the inverse
        // wavelet transform.
        if (!dataSet.Overrides.ContainsKey("NoIDWT"))
        {
            result |= InverseTransform(prepare, request);
        }
        else
        {
            CopyWithoutTransform(request);
        }

        LogTiming("After IDWT");

        return result;
    }

    internal void LogTiming(string message)
    {
        var elapsed = DateTime.Now - startTime;
        message = elapsed.ToString() + " : " + message;
    }

    /// <summary>
    /// Reads the packets of the current tile.
    /// </summary>
    public void ReadPackets(AssemblerTable table)
    {
        LogTiming("Start ReadData");

        // Setup runs once per tile; IsActive records that, so later calls for the same tile go
        // straight to decoding.
        if (!Component2.IsActive)
        {
            Component2.IsActive = true;
            Component2.BuildCodeBlocks(ProcessingMode.Read);
            LogTiming("SetupPacketHeaders done");

            // When Header is 0, segments are sorted by ranks built from the tile's precision and
            // default tile settings, which sets the order they are decoded in below.
            if (Header == 0)
            {
                var comparer = new KeyComparer(Component2.GetPrecision(), Component2.DefaultTile);
                comparer.AssignRanks(Component2.Segments);
                Component2.Segments.Sort(comparer);
            }

            // Each component gets a flag array per resolution level: one flag at level 0 and four
            // at higher levels. For example, BandLevels of 2 gives arrays of sizes 1, 4 and 4.
            Component2.BlockFlags = new bool[Layout.ComponentCount][][];

            for (var component = 0; component < Layout.ComponentCount; component++)
            {
                Component2.BlockFlags[component] = new bool[Component2.BandLevels[component] + 1][];

                for (var level = 0; level <= Component2.BandLevels[component]; level++)
                {
                    if (level != 0)
                    {
                        Component2.BlockFlags[component][level] = new bool[4];
                    }
                    else
                    {
                        Component2.BlockFlags[component][level] = new bool[1];
                    }
                }
            }

            LogTiming("1");
            LogTiming("End of Setup");
        }

        // In this mode each code block's data comes from its own assembled buffer in the table,
        // not from the tile part.
        if (Header == Kind.Second)
        {
            foreach (var entry in table.Assemblers)
            {
                var block = Component2.CodeBlocksById[entry.Key];
                var assembler = entry.Value;

                // The lock covers SetStream and StreamPosition, which replace the shared stream
                // state while one block is decoded.
                lock (this)
                {
                    var buffer = assembler.Assemble();
                    SetStream(buffer);
                    StreamPosition = block.DataOffset;

                    // Decoding stops at the end of the data or once FragmentCount reaches either
                    // the block's pass count or buffer.Generation. For example, 3 passes,
                    // generation 2 and count 0 allow at most two fragments.
                    while (StreamPosition < stream.Length
                           && assembler.FragmentCount < block.Passes.Length
                           && assembler.FragmentCount < buffer.Generation)
                    {
                        // A snapshot is taken before every fragment so that a failed decode can be
                        // rolled back.
                        var backup = block.Snapshot();
                        var decoder = new TileComponentDecoder(block, assembler.FragmentCount);

                        if (!decoder.DecodeBlock())
                        {
                            // restore the state before the failed fragment
                            Component2.CodeBlocksById[entry.Key] = backup;
                            block = backup;

                            // The restored block's layers from FirstLayer to LastLayer are
                            // refreshed with the number of fragments decoded so far; FragmentCount
                            // is not advanced.
                            for (var index = block.FirstLayer; index <= block.LastLayer; index++)
                            {
                                block.Layers[index].Refresh(assembler.FragmentCount);
                            }

                            break;
                        }

                        assembler.FragmentCount++;
                        // The next call for this block resumes at this offset.
                        block.DataOffset = StreamPosition;
                    }
                }
            }

            return;
        }

        // Segments are decoded in order from the current stream, stopping at the first failure or
        // once the position reaches the end recorded for the tile part.
        foreach (var decoder in Component2.Segments)
        {
            if (!decoder.DecodeBlock())
            {
                break;
            }

            if (StreamPosition >= Component2.Output.position)
            {
                break;
            }
        }

        // If decoding stopped before the recorded end and auto-correction is on, the position
        // jumps to that end, capped at three bytes before the stream's end. For example, an end of
        // 1000 in a 900-byte stream gives 897.
        if (Component2.Output.position != 0
            && StreamPosition < Component2.Output.position
            && DicomGlobal.GetRegWord("J2KAutoCorrectPaddingData", 0) > 0)
        {
            StreamPosition = Math.Min(Component2.Output.position, GetStreamLength() - 3L);
        }
    }
}
