/*
 * Run-length encodes a 3D voxel volume into per-row byte counts of alternating transparent and
 * opaque runs, plus a compact list of color entries for the opaque voxels alone. Each voxel value
 * indexes a sample table, and a voxel counts as transparent when that sample's Alpha is at most
 * the threshold. The three EncodeRuns overloads differ only in the voxel element type. Each fills
 * the shared scratch buffers EncodeBuffer and ColorSamples from index 0, copies the used prefixes
 * into PackedData and CompactVoxelsByte, and records where every slice and row begins in both
 * outputs. HasOption and RemoveOption read and clear bits in Flags, and Slice holds per-slice
 * fields.
 */
using System;

namespace WelroVo
{
	public partial class DicomVolume
	{
		/// <summary>
		/// Each row yields an even number of bytes read as (transparent count, opaque count) pairs,
		/// starting with a transparent count, so a row that begins opaque starts with 0. Counts cap
		/// at 255: a longer run writes 255 then 0, an empty run of the other kind, and counting
		/// resumes at 1. Example: 2 transparent, 3 opaque, 1 transparent gives 2, 3, 1, 0; a row of
		/// 300 transparent voxels gives 255, 0, 45, 0.
		/// </summary>
		internal void EncodeRuns(sbyte[] volume, ColorRgba[] samples, float threshold)
		{
			int[] sliceBoundaries;
			int[] lineBoundaries;
			// Next free slot in ColorSamples; at the end it equals the number of opaque voxels.
			int groupedVertexMapPointer = 0;
			// Next free byte in EncodeBuffer; at the end it equals the total run-byte length.
			int reducedTopologyPointer = 0;

			// AxisCountsX is overwritten from Dimensions on every call.
			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];

			int dimX = Dimensions[0];
			// dimY is the voxel count of one slice, not the Y extent, so the index z*dimY + y*dimX
			// + x runs x fastest. Example for 4×3×2: voxel (1,2,1) is 12+8+1 = 21.
			int dimY = Dimensions[0] * Dimensions[1];

			// Two ints per slice: the run-byte offset and the color offset where that slice
			// begins.
			sliceBoundaries = new int[AxisCountsX[2] * 2];
			lineBoundaries = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				// Stored before any of the slice's rows are encoded, so both offsets point at its
				// first row.
				sliceBoundaries[z * 2] = reducedTopologyPointer;
				sliceBoundaries[z * 2 + 1] = groupedVertexMapPointer;

				for (int y = 0; y < AxisCountsX[1]; y++)
				{
					lineBoundaries[(z * AxisCountsX[1] + y) * 2] = reducedTopologyPointer;
					lineBoundaries[(z * AxisCountsX[1] + y) * 2 + 1] = groupedVertexMapPointer;

					// Every row restarts in the transparent state with a count of 0, which is why
					// the first byte of a row is always a transparent count.
					bool trackingEmpty = true;
					int counter = 0;

					for (int x = 0; x < AxisCountsX[0]; x++)
					{
						// The voxel value is used directly as an index into samples, so every
						// value in the volume must be a valid index there.
						int sample = volume[z * dimY + y * dimX + x];

						if (trackingEmpty)
						{
							// A sample whose Alpha equals the threshold still counts as
							// transparent.
							if (samples[sample].Alpha <= threshold)
							{
								// The counter climbs to 255; the next voxel of the same kind takes
								// the else branch.
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									// Writing 255 then 0 keeps the pair order intact; counter
									// becomes 1 because the current voxel starts the next chunk.
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
							}
							else
							{
								// Closes the transparent run, which can be 0 when the row starts
								// opaque; counter = 1 counts this opaque voxel.
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								// Channels are stored rotated: the Red byte gets Alpha, Green gets
								// Red, Blue gets Green, Alpha gets Blue. Scaling by 255.5 then
								// truncating maps 1.0 to 255 and 0.5 to 127.
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								// Intensities is read at the same offset as the volume, so it must
								// share the volume's layout.
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
								trackingEmpty = false;
							}
						}
						else
						{
							if (samples[sample].Alpha <= threshold)
							{
								// Closes the opaque run; this transparent voxel opens the new run
								// with count 1.
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								trackingEmpty = true;
							}
							else
							{
								// On overflow inside an opaque run, 255 then a zero-length
								// transparent run is written; the color is still stored below
								// because this voxel is opaque.
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
								// One color entry per opaque voxel in scan order, so a reader
								// consumes entries in step with the opaque counts.
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
							}
						}
					}

					// A row ending transparent adds a 0 opaque count so the row closes on a
					// complete pair; a row ending opaque needs only its count.
					if (trackingEmpty)
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
						EncodeBuffer[reducedTopologyPointer] = 0;
						reducedTopologyPointer++;
					}
					else
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
					}
				}
			}

			// The outputs are sized exactly to the used lengths and replace any arrays from an
			// earlier call.
			FrameSetA = new RunRange[AxisCountsX[2]];
			PackedData = new byte[reducedTopologyPointer];
			CompactVoxelsByte = new ColorEntry[groupedVertexMapPointer];
			ColumnRanges = new RunRange[AxisCountsX[2] * AxisCountsX[1]];

			// Only the used prefix is copied; the scratch buffers keep stale data beyond it.
			for (int i = 0; i < reducedTopologyPointer; i++)
			{
				PackedData[i] = EncodeBuffer[i];
			}

			for (int i = 0; i < groupedVertexMapPointer; i++)
			{
				CompactVoxelsByte[i] = ColorSamples[i];
			}

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				// Row holds the byte offset into PackedData and Column the entry offset into
				// CompactVoxelsByte where slice z starts.
				FrameSetA[z].Row = sliceBoundaries[z * 2];
				FrameSetA[z].Column = sliceBoundaries[z * 2 + 1];
			}

			// The row index z*Y + y matches how lineBoundaries was filled.
			for (int row = 0; row < AxisCountsX[2] * AxisCountsX[1]; row++)
			{
				ColumnRanges[row].Row = lineBoundaries[row * 2];
				ColumnRanges[row].Column = lineBoundaries[row * 2 + 1];
			}

			// Counts six bytes per color entry plus one per run byte, and adds rather than
			// assigns, so repeated calls accumulate. Example: 10 entries and 40 run bytes add 100.
			EncodedSize += groupedVertexMapPointer * 6 + reducedTopologyPointer;
		}

		/// <summary>
		/// Same encoding as the sbyte overload for short voxels; every value must still be a valid
		/// samples index.
		/// </summary>
		internal void EncodeRuns(short[] volume, ColorRgba[] samples, float threshold)
		{
			int[] sliceBoundaries;
			int[] lineBoundaries;
			int groupedVertexMapPointer = 0;
			int reducedTopologyPointer = 0;

			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];

			int dimX = Dimensions[0];
			int dimY = Dimensions[0] * Dimensions[1];

			sliceBoundaries = new int[AxisCountsX[2] * 2];
			lineBoundaries = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				sliceBoundaries[z * 2] = reducedTopologyPointer;
				sliceBoundaries[z * 2 + 1] = groupedVertexMapPointer;

				for (int y = 0; y < AxisCountsX[1]; y++)
				{
					lineBoundaries[(z * AxisCountsX[1] + y) * 2] = reducedTopologyPointer;
					lineBoundaries[(z * AxisCountsX[1] + y) * 2 + 1] = groupedVertexMapPointer;

					bool trackingEmpty = true;
					int counter = 0;

					for (int x = 0; x < AxisCountsX[0]; x++)
					{
						int sample = volume[z * dimY + y * dimX + x];

						if (trackingEmpty)
						{
							if (samples[sample].Alpha <= threshold)
							{
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
							}
							else
							{
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
								trackingEmpty = false;
							}
						}
						else
						{
							if (samples[sample].Alpha <= threshold)
							{
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								trackingEmpty = true;
							}
							else
							{
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
							}
						}
					}

					if (trackingEmpty)
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
						EncodeBuffer[reducedTopologyPointer] = 0;
						reducedTopologyPointer++;
					}
					else
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
					}
				}
			}

			FrameSetA = new RunRange[AxisCountsX[2]];
			PackedData = new byte[reducedTopologyPointer];
			CompactVoxelsByte = new ColorEntry[groupedVertexMapPointer];
			ColumnRanges = new RunRange[AxisCountsX[2] * AxisCountsX[1]];

			for (int i = 0; i < reducedTopologyPointer; i++)
			{
				PackedData[i] = EncodeBuffer[i];
			}

			for (int i = 0; i < groupedVertexMapPointer; i++)
			{
				CompactVoxelsByte[i] = ColorSamples[i];
			}

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				FrameSetA[z].Row = sliceBoundaries[z * 2];
				FrameSetA[z].Column = sliceBoundaries[z * 2 + 1];
			}

			for (int row = 0; row < AxisCountsX[2] * AxisCountsX[1]; row++)
			{
				ColumnRanges[row].Row = lineBoundaries[row * 2];
				ColumnRanges[row].Column = lineBoundaries[row * 2 + 1];
			}

			EncodedSize += groupedVertexMapPointer * 6 + reducedTopologyPointer;
		}

		/// <summary>
		/// Same encoding for ushort voxels; values up to 65535 need a samples table long enough to
		/// cover them.
		/// </summary>
		internal void EncodeRuns(ushort[] volume, ColorRgba[] samples, float threshold)
		{
			int[] sliceBoundaries;
			int[] lineBoundaries;
			int groupedVertexMapPointer = 0;
			int reducedTopologyPointer = 0;

			AxisCountsX[0] = Dimensions[0];
			AxisCountsX[1] = Dimensions[1];
			AxisCountsX[2] = Dimensions[2];

			int dimX = Dimensions[0];
			int dimY = Dimensions[0] * Dimensions[1];

			sliceBoundaries = new int[AxisCountsX[2] * 2];
			lineBoundaries = new int[AxisCountsX[2] * 2 * AxisCountsX[1]];

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				sliceBoundaries[z * 2] = reducedTopologyPointer;
				sliceBoundaries[z * 2 + 1] = groupedVertexMapPointer;

				for (int y = 0; y < AxisCountsX[1]; y++)
				{
					lineBoundaries[(z * AxisCountsX[1] + y) * 2] = reducedTopologyPointer;
					lineBoundaries[(z * AxisCountsX[1] + y) * 2 + 1] = groupedVertexMapPointer;

					bool trackingEmpty = true;
					int counter = 0;

					for (int x = 0; x < AxisCountsX[0]; x++)
					{
						int sample = volume[z * dimY + y * dimX + x];

						if (trackingEmpty)
						{
							if (samples[sample].Alpha <= threshold)
							{
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
							}
							else
							{
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
								trackingEmpty = false;
							}
						}
						else
						{
							if (samples[sample].Alpha <= threshold)
							{
								EncodeBuffer[reducedTopologyPointer] = (byte)counter;
								reducedTopologyPointer++;
								counter = 1;
								trackingEmpty = true;
							}
							else
							{
								if (counter <= 254)
								{
									counter++;
								}
								else
								{
									EncodeBuffer[reducedTopologyPointer] = 255;
									reducedTopologyPointer++;
									EncodeBuffer[reducedTopologyPointer] = 0;
									counter = 1;
									reducedTopologyPointer++;
								}
								ColorSamples[groupedVertexMapPointer].Red = (byte)(samples[sample].Alpha * 255.5f);
								ColorSamples[groupedVertexMapPointer].Green = (byte)(samples[sample].Red * 255.5f);
								ColorSamples[groupedVertexMapPointer].Blue = (byte)(samples[sample].Green * 255.5f);
								ColorSamples[groupedVertexMapPointer].Alpha = (byte)(samples[sample].Blue * 255.5f);
								ColorSamples[groupedVertexMapPointer].Index = Intensities[z * dimY + y * dimX + x];
								groupedVertexMapPointer++;
							}
						}
					}

					if (trackingEmpty)
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
						EncodeBuffer[reducedTopologyPointer] = 0;
						reducedTopologyPointer++;
					}
					else
					{
						EncodeBuffer[reducedTopologyPointer] = (byte)counter;
						reducedTopologyPointer++;
					}
				}
			}

			FrameSetA = new RunRange[AxisCountsX[2]];
			PackedData = new byte[reducedTopologyPointer];
			CompactVoxelsByte = new ColorEntry[groupedVertexMapPointer];
			ColumnRanges = new RunRange[AxisCountsX[2] * AxisCountsX[1]];

			for (int i = 0; i < reducedTopologyPointer; i++)
			{
				PackedData[i] = EncodeBuffer[i];
			}

			for (int i = 0; i < groupedVertexMapPointer; i++)
			{
				CompactVoxelsByte[i] = ColorSamples[i];
			}

			for (int z = 0; z < AxisCountsX[2]; z++)
			{
				FrameSetA[z].Row = sliceBoundaries[z * 2];
				FrameSetA[z].Column = sliceBoundaries[z * 2 + 1];
			}

			for (int row = 0; row < AxisCountsX[2] * AxisCountsX[1]; row++)
			{
				ColumnRanges[row].Row = lineBoundaries[row * 2];
				ColumnRanges[row].Column = lineBoundaries[row * 2 + 1];
			}

			EncodedSize += groupedVertexMapPointer * 6 + reducedTopologyPointer;
		}

		/// <summary>
		/// Enum.HasFlag returns true only when every bit of vOptions is set in Flags, and true for
		/// a zero value.
		/// </summary>
		internal bool HasOption(ImageFlags vOptions)
		{
			return Flags.HasFlag(vOptions);
		}

		internal void RemoveOption(ImageFlags vOptions)
		{
			// Clears only the bits in vOptions and leaves all other flags as they were.
			Flags = Flags & ~vOptions;
		}

		internal partial class Slice : IComparable<Slice>
		{
			public float Score;

			/// <summary>
			/// Typed as the base Array, so it can reference an array of any element type; elements
			/// need a cast or Array methods to read.
			/// </summary>
			private Array pixelData;

			private float[] levels;

			private int index;

			private int pixelRepresentation;

			private int height;

			private int depth;

			private float[] imagePosition;

			private float[] rowDirection;

			private float[] columnDirection;

			private float columnSpacing;

			private float maxValue;

			/// <summary>
			/// Plain accessor over index; any int is accepted without checks.
			/// </summary>
			public int Index
			{
				get
				{
					return index;
				}
				set
				{
					index = value;
				}
			}
		}
	}
}
