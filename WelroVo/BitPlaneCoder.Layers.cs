/*
 * Chooses how much of each code block's compressed data goes into each quality layer, and writes
 * codestream markers. BuildCandidates turns each block's per-pass byte totals and running weights
 * into truncation points. AllocateLayers sorts those points and hands them to layers under a
 * growing byte budget, recording lengths and pass counts on the block and its owner.
 * OrderPrecincts may sort segments before writing each one, and VisitPrecincts runs TransformLevel
 * on active components.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;

    internal partial class BitPlaneCoder
    {
        internal void AllocateLayers()
        {
            BuildCandidates();
            Candidates.Sort();

            int allocated = 0;
            for (int layer = 0; layer < Component.Layers; layer++)
            {
                // The budget is cumulative because allocated is never reset between layers. With
                // ImageByteCount 10000, Rate 0.5 and 4 layers, layer 0 may use 1250 bytes and all
                // four layers together up to 5000.
                int budget = (int)(ImageByteCount * (layer + 1) * compressionOptions.Rate / Component.Layers);

                foreach (RankedItem candidate in Candidates)
                {
                    // An assigned candidate holds its layer in Index, so later layers skip it.
                    if (candidate.Index != -1)
                        continue;

                    RegionSlice slice = candidate.Position;
                    int headerBytes = 0;
                    if (slice.Visited[layer])
                        headerBytes = slice.Rows[layer][0] + 5;

                    int previous = slice.SumFirstValues(layer);
                    // The cost is the candidate's bytes plus 5 header bytes, less what this block
                    // already put in. The first candidate that overflows ends the layer, and the
                    // remaining candidates wait for the next layer.
                    if (allocated + candidate.Group + 5 - headerBytes - previous > budget)
                        break;

                    int length = (int)Math.Min(candidate.Group, slice.Source.Length) - previous;
                    // Seeks to the last byte that would be included. A trailing 255 is dropped
                    // because that value is the prefix WriteMarker writes.
                    slice.Source.Position = length + previous - 1;
                    if (slice.Source.ReadByte() == 255)
                        length--;

                    if (length > 0)
                    {
                        allocated += candidate.Group + 5 - headerBytes - previous;
                        slice.Sums[layer] = candidate.Passes - slice.SumFirst(layer);
                        slice.Visited[layer] = true;

                        if (slice.Rows == null)
                            slice.Rows = new int[Component.Layers][];

                        // Cursor is set only on a block's first contribution.
                        if (previous == 0)
                            slice.Cursor = CurrentBand.GetMagnitudeBitplanes(Component2, slice.Zoom, slice.Owner.Column, slice.Layer) - DicomHelpers.Log2Int(slice.Step) - 1;

                        slice.Rows[layer] = DicomHelpers.CreateIntArray(1L);
                        slice.Rows[layer][0] = length;
                        candidate.Index = layer;
                        slice.Owner.Source.Passes[layer].Counter = candidate.Group;
                        slice.Owner.Source.Passes[layer].Scale = candidate.Weight;
                    }

                    // Rewinds the source so later reads start from offset 0.
                    slice.Source.Position = 0L;
                }
            }
        }

        /// <summary>
        /// Blocks with Step 0 produce no candidates. Each other block yields only passes that lie
        /// on the upper convex hull of weight against bytes.
        /// </summary>
        private void BuildCandidates()
        {
            foreach (RegionSlice slice in CodeBlocks)
            {
                slice.Visited[0] = false;
                if (slice.Step == 0)
                    continue;

                // Turns Weights into running totals in place, so [4,2,3] becomes [4,6,9].
                for (int n = 0; n < slice.Index - 1; n++)
                    slice.Weights[n + 1] += slice.Weights[n];

                for (int n = 0; n < slice.Index; n++)
                    slice.Totals[n] = slice.Totals[n] == 0 ? 0 : (int)Math.Min(slice.Totals[n] + 5, slice.Source.Length);

                int start = 0;
                int lastBytes = 0;
                double lastWeight = 0d;
                do
                {
                    double bestSlope = 0d;
                    for (int next = start; next < slice.Index; next++)
                    {
                        int bytes = slice.Totals[next] - lastBytes;
                        double gain = slice.Weights[next] - lastWeight;
                        double slope = 0d;
                        if (bytes != 0)
                            slope = gain / bytes;
                        if (slope > bestSlope)
                        {
                            bestSlope = slope;
                            start = next;
                        }
                    }

                    if (start < slice.Index)
                    {
                        lastBytes = slice.Totals[start];
                        lastWeight = slice.Weights[start];
                    }
                    start++;

                    if (bestSlope > 0d)
                    {
                        RankedItem candidate = new RankedItem();
                        candidate.Score = bestSlope;
                        candidate.Group = slice.Totals[start - 1];
                        candidate.Weight = slice.Weights[start - 1];
                        candidate.Position = slice;
                        candidate.Passes = start;
                        Candidates.Add(candidate);
                    }
                } while (start < slice.Index);
            }
        }

        private void OrderPrecincts()
        {
            // Segments are re-sorted by ranked keys only for Kind.First. Otherwise they are
            // written in their existing order.
            if (Header == Kind.First)
            {
                KeyComparer comparer = new KeyComparer(Component2.GetPrecision(), Component2.DefaultTile);
                comparer.AssignRanks(Component2.Segments);
                Component2.Segments.Sort(comparer);
            }

            foreach (TileComponentDecoder block in Component2.Segments)
                block.WriteBlock();
        }

        private void VisitPrecincts()
        {
            foreach (Resolution tile in tiles)
            {
                for (int component = 0; component < Layout.ComponentCount; component++)
                {
                    bool active = tile.Bands[component].WaveletKind == 1;
                    int levels = GetBandLength(tile, component) + 1;
                    // Only components whose band WaveletKind is 1 are transformed, from the
                    // highest level down to 0.
                    if (!active)
                        continue;

                    for (int level = levels - 1; level >= 0; level--)
                        TransformLevel(component, tile, level);
                }
            }
        }

        /// <summary>
        /// Writes a marker to the codestream.
        /// </summary>
        /// <param name="marker">Marker to write.</param>
        public void WriteMarker(ChunkTag marker)
        {
            stream.WriteByte(255);
            stream.WriteByte((byte)marker);
        }

        /// <summary>
        /// Writes a marker to the codestream and pads it to an even position.
        /// </summary>
        /// <param name="marker">Marker to write.</param>
        public void WriteAligned(ChunkTag marker)
        {
            WriteMarker(marker);
            // Pads with one 255 byte when the marker ends at an odd position, so the next write
            // starts on an even offset.
            if ((stream.Position & 1L) > 0L)
                stream.WriteByte(255);
        }
    }
