/*
 * Turns a volume of voxel values into a run-length mask plus a packed list of colour samples for
 * the voxels that pass an opacity threshold. Each voxel value indexes a colour table, and each
 * line of voxels becomes alternating transparent and opaque run lengths that always begin with a
 * transparent run. The signed and unsigned encoders run lines along the third dimension and fill
 * one set of output arrays. The byte encoder runs lines along the first dimension and fills
 * another set. All three build their output in the shared EncodeBuffer and ColorSamples scratch
 * arrays from index zero, copy it into exactly sized arrays, and add to EncodedSize.
 */
using System;

namespace WelroVo
{
	public partial class DicomVolume
	{
		/// <summary>
		/// Encodes short voxels with runs along the third dimension, grouped first by the second
		/// dimension and then by the first, and stores the result in Mask, ColumnSlices,
		/// SliceRanges and FrameSetE. EncodeBuffer and ColorSamples must already be large enough
		/// for the whole volume.
		/// </summary>
		internal void EncodeSigned(short[] voxels, ColorRgba[] colors, float threshold)
		{
			int runLength = 0;
			bool transparent = false;
			int value = 0,row,column,slice,byteIndex,colorIndex,sliceIndex,rangeIndex;
			int rowStride,sliceSize;
			int[] sliceOffsets,rowOffsets;
			int colorCount,byteCount;
			
			// The line axis is Dimensions[2], the middle axis is Dimensions[0] and the outer axis
			// is Dimensions[1], so AxisCountsY lists the axes in loop order from innermost to
			// outermost.
			this.AxisCountsY[0]=this.Dimensions[2];
			this.AxisCountsY[1]=this.Dimensions[0];
			this.AxisCountsY[2]=this.Dimensions[1];
			// The source array is laid out x-fastest, so the index is
			// slice*sliceSize+row*rowStride+column whatever order the loops visit it in.
			rowStride=this.Dimensions[0];
			sliceSize=this.Dimensions[0]*this.Dimensions[1];
			//This is the indexing system
			sliceOffsets=new int[AxisCountsY[2]*2];
			// Both offset arrays hold pairs of (byte offset, colour offset), with one pair per
			// outer plane and one pair per line.
			rowOffsets=new int[AxisCountsY[2]*2*AxisCountsY[1]];
			colorCount=0;
			byteCount=0;
			for (row=0;row<AxisCountsY[2];row++)
			{
				sliceOffsets[row*2]=byteCount;
				sliceOffsets[row*2+1]=colorCount;
				for (column=0;column<AxisCountsY[1];column++)
				{
					rowOffsets[(row*AxisCountsY[1]+column)*2]=byteCount;
					rowOffsets[(row*AxisCountsY[1]+column)*2+1]=colorCount;
					// A fresh line is treated as inside a transparent run of length zero, so a
					// line that starts opaque first writes a 0 byte.
					transparent=true;
					runLength=0;
					for (slice=0;slice<AxisCountsY[0];slice++)
					{
						// Every voxel value must be a valid index into colors.
						value=voxels[slice*sliceSize+row*rowStride+column];
						
						// Only an alpha strictly above the threshold counts as opaque, so an alpha
						// equal to the threshold is encoded as transparent.
						if (colors[value].Alpha>threshold)
						{
							// Switching state writes out the length of the run that just ended and
							// starts the new run at one.
							if (transparent)
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=false;
							}
							else if (runLength>254)
							{
								// A run cannot pass 255 in one byte. A full run is written as 255
								// and then 0, an empty run of the other kind, and the same kind of
								// run continues, so 300 opaque voxels become 255,0,45.
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
							
							// The channels are stored shuffled: the Red field gets the source
							// alpha, Blue gets green, Alpha gets blue and Green gets red, each
							// scaled by 255.5 and truncated.
							this.ColorSamples[colorCount].Red=(byte)(colors[value].Alpha*255.5f);
							this.ColorSamples[colorCount].Blue=(byte)(colors[value].Green*255.5f);
							this.ColorSamples[colorCount].Alpha=(byte)(colors[value].Blue*255.5f);
							this.ColorSamples[colorCount].Green=(byte)(colors[value].Red*255.5f);
							// Index takes the value from Intensities at the same voxel position,
							// not the value used for the colour lookup.
							this.ColorSamples[colorCount].Index=this.Intensities[slice*sliceSize+row*rowStride+column];
							colorCount++;
						}
						else
						{
							// This branch mirrors the opaque one: it closes an opaque run, or
							// splits a transparent run that has reached 255.
							if (!transparent) 
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=true;
							}
							else if (runLength>254)
							{
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
						}
					}
					// The final run is flushed. If it was transparent, a 0 opaque count follows,
					// so every line ends on an opaque count. For example, T,T,O,O,O,T encodes as
					// 2,3,1,0.
					this.EncodeBuffer[byteCount]=(byte)runLength;
					byteCount++;
					if (transparent)
					{
						this.EncodeBuffer[byteCount]=0;
						byteCount++;
					}
				}
			}
			
			// The outputs are sized to the counts just produced, and the scratch contents are
			// copied into them.
			this.SliceRanges=new RunRange[AxisCountsY[2]];
			this.Mask=new byte[byteCount];
			this.ColumnSlices=new ColorEntry[colorCount];
			this.FrameSetE=new RunRange[AxisCountsY[2]*AxisCountsY[1]];
			for (byteIndex=0;byteIndex<byteCount;byteIndex++)
				this.Mask[byteIndex]=this.EncodeBuffer[byteIndex];
			for (colorIndex=0;colorIndex<colorCount;colorIndex++)
				this.ColumnSlices[colorIndex]=this.ColorSamples[colorIndex];
			for (sliceIndex=0;sliceIndex<AxisCountsY[2];sliceIndex++)
			{
				// Here the Row field holds the byte offset into Mask and the Column field holds
				// the index of the first colour sample for that plane.
				this.SliceRanges[sliceIndex].Row=sliceOffsets[sliceIndex*2];
				this.SliceRanges[sliceIndex].Column=sliceOffsets[sliceIndex*2+1];
			}
			for (rangeIndex=0;rangeIndex<AxisCountsY[2]*AxisCountsY[1];rangeIndex++)
			{
				// Each line's entry gives where its runs start in Mask and where its opaque voxels
				// start in ColumnSlices.
				this.FrameSetE[rangeIndex].Row=rowOffsets[rangeIndex*2];
				this.FrameSetE[rangeIndex].Column=rowOffsets[rangeIndex*2+1];
			}
			// EncodedSize adds to its previous value rather than being reset, counting six per
			// colour sample plus one per run byte.
			this.EncodedSize+=colorCount*6+byteCount;
			sliceOffsets=null;
			rowOffsets=null;
		}
		
		/// <summary>
		/// Works exactly like EncodeSigned, with the same axis order and the same output fields,
		/// but reads unsigned short voxels.
		/// </summary>
		internal void EncodeUnsigned(ushort[] voxels, ColorRgba[] colors, float threshold)
		{
			int runLength = 0;
			bool transparent = false;
			int value = 0,row,column,slice,byteIndex,colorIndex,sliceIndex,rangeIndex;
			int rowStride,sliceSize;
			int[] sliceOffsets,rowOffsets;
			int colorCount,byteCount;
			
			this.AxisCountsY[0]=this.Dimensions[2];
			this.AxisCountsY[1]=this.Dimensions[0];
			this.AxisCountsY[2]=this.Dimensions[1];
			rowStride=this.Dimensions[0];
			sliceSize=this.Dimensions[0]*this.Dimensions[1];
			//This is the indexing system
			sliceOffsets=new int[AxisCountsY[2]*2];
			rowOffsets=new int[AxisCountsY[2]*2*AxisCountsY[1]];
			colorCount=0;
			byteCount=0;
			for (row=0;row<AxisCountsY[2];row++)
			{
				sliceOffsets[row*2]=byteCount;
				sliceOffsets[row*2+1]=colorCount;
				for (column=0;column<AxisCountsY[1];column++)
				{
					rowOffsets[(row*AxisCountsY[1]+column)*2]=byteCount;
					rowOffsets[(row*AxisCountsY[1]+column)*2+1]=colorCount;
					transparent=true;
					runLength=0;
					for (slice=0;slice<AxisCountsY[0];slice++)
					{
						// Every voxel value must lie within the bounds of colors.
						value=voxels[slice*sliceSize+row*rowStride+column];
						
						if (colors[value].Alpha>threshold)
						{
							if (transparent)
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=false;
							}
							else if (runLength>254)
							{
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
							
							this.ColorSamples[colorCount].Red=(byte)(colors[value].Alpha*255.5f);
							this.ColorSamples[colorCount].Blue=(byte)(colors[value].Green*255.5f);
							this.ColorSamples[colorCount].Alpha=(byte)(colors[value].Blue*255.5f);
							this.ColorSamples[colorCount].Green=(byte)(colors[value].Red*255.5f);
							this.ColorSamples[colorCount].Index=this.Intensities[slice*sliceSize+row*rowStride+column];
							colorCount++;
						}
						else
						{
							if (!transparent) 
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=true;
							}
							else if (runLength>254)
							{
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
						}
					}
					// Same end-of-line flush as in EncodeSigned: a trailing transparent run is
					// followed by a 0 opaque count.
					this.EncodeBuffer[byteCount]=(byte)runLength;
					byteCount++;
					if (transparent)
					{
						this.EncodeBuffer[byteCount]=0;
						byteCount++;
					}
				}
			}
			
			this.SliceRanges=new RunRange[AxisCountsY[2]];
			this.Mask=new byte[byteCount];
			this.ColumnSlices=new ColorEntry[colorCount];
			this.FrameSetE=new RunRange[AxisCountsY[2]*AxisCountsY[1]];
			for (byteIndex=0;byteIndex<byteCount;byteIndex++)
				this.Mask[byteIndex]=this.EncodeBuffer[byteIndex];
			for (colorIndex=0;colorIndex<colorCount;colorIndex++)
				this.ColumnSlices[colorIndex]=this.ColorSamples[colorIndex];
			for (sliceIndex=0;sliceIndex<AxisCountsY[2];sliceIndex++)
			{
				this.SliceRanges[sliceIndex].Row=sliceOffsets[sliceIndex*2];
				this.SliceRanges[sliceIndex].Column=sliceOffsets[sliceIndex*2+1];
			}
			for (rangeIndex=0;rangeIndex<AxisCountsY[2]*AxisCountsY[1];rangeIndex++)
			{
				this.FrameSetE[rangeIndex].Row=rowOffsets[rangeIndex*2];
				this.FrameSetE[rangeIndex].Column=rowOffsets[rangeIndex*2+1];
			}
			// This adds to EncodedSize in the same way, so calling both encoders sums their sizes.
			this.EncodedSize+=colorCount*6+byteCount;
			sliceOffsets=null;
			rowOffsets=null;
		}
		
		/// <summary>
		/// Encodes byte voxels with runs along the first dimension, walking plane by plane and row
		/// by row, and stores the result in PackedData, CompactVoxelsByte, FrameSetA and
		/// ColumnRanges. It reuses the same scratch buffers, which it overwrites from index zero.
		/// </summary>
		internal void EncodeBytes2(byte[] voxels, ColorRgba[] colors, float threshold)
		{
			int runLength = 0;
			bool transparent = false;
			int value = 0,row,column,slice,byteIndex,colorIndex,sliceIndex,rangeIndex;
			int rowStride,sliceSize;
			int[] sliceOffsets,rowOffsets;
			int colorCount,byteCount;
			
			// AxisCountsX keeps Dimensions in natural order, so the innermost loop runs along x
			// and matches the memory order of the source.
			this.AxisCountsX[0]=this.Dimensions[0];
			this.AxisCountsX[1]=this.Dimensions[1];
			this.AxisCountsX[2]=this.Dimensions[2];
			rowStride=this.Dimensions[0];
			sliceSize=this.Dimensions[0]*this.Dimensions[1];
			//This is the indexing system
			sliceOffsets=new int[AxisCountsX[2]*2];
			rowOffsets=new int[AxisCountsX[2]*2*AxisCountsX[1]];
			colorCount=0;
			byteCount=0;
			// There is one sliceOffsets pair per z plane and one rowOffsets pair per (z, y) row,
			// indexed as slice*AxisCountsX[1]+row.
			for (slice=0;slice<AxisCountsX[2];slice++)
			{
				sliceOffsets[slice*2]=byteCount;
				sliceOffsets[slice*2+1]=colorCount;
				for (row=0;row<AxisCountsX[1];row++)
				{
					rowOffsets[(slice*AxisCountsX[1]+row)*2]=byteCount;
					rowOffsets[(slice*AxisCountsX[1]+row)*2+1]=colorCount;
					transparent=true;
					runLength=0;
					for (column=0;column<AxisCountsX[0];column++)
					{
						value=voxels[slice*sliceSize+row*rowStride+column];
						
						if (colors[value].Alpha>threshold)
						{
							if (transparent)
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=false;
							}
							else if (runLength>254)
							{
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
							
							// Scales channels by 255.5, so an input of 1.0 becomes 255.
							this.ColorSamples[colorCount].Red=(byte)(colors[value].Alpha*255.5f);
							this.ColorSamples[colorCount].Blue=(byte)(colors[value].Green*255.5f);
							this.ColorSamples[colorCount].Alpha=(byte)(colors[value].Blue*255.5f);
							this.ColorSamples[colorCount].Green=(byte)(colors[value].Red*255.5f);
							this.ColorSamples[colorCount].Index=this.Intensities[slice*sliceSize+row*rowStride+column];
							colorCount++;
						}
						else
						{
							if (!transparent) 
							{
								this.EncodeBuffer[byteCount]=(byte)runLength;
								byteCount++;
								runLength=1;
								transparent=true;
							}
							else if (runLength>254)
							{
								this.EncodeBuffer[byteCount]=255;byteCount++;
								this.EncodeBuffer[byteCount]=0;
								runLength=1;
								byteCount++;
							}
							else
								runLength++;
						}
					}
					// The flush rule is the same as in the other encoders: each row ends with an
					// opaque count, which is 0 when the row ends transparent.
					this.EncodeBuffer[byteCount]=(byte)runLength;
					byteCount++;
					if (transparent)
					{
						this.EncodeBuffer[byteCount]=0;
						byteCount++;
					}
				}
			}
			
			// FrameSetA gets the per-plane offsets and ColumnRanges the per-row offsets, with byte
			// offsets in Row and colour offsets in Column.
			this.FrameSetA=new RunRange[AxisCountsX[2]];
			this.PackedData=new byte[byteCount];
			this.CompactVoxelsByte=new ColorEntry[colorCount];
			this.ColumnRanges=new RunRange[AxisCountsX[2]*AxisCountsX[1]];
			for (byteIndex=0;byteIndex<byteCount;byteIndex++)
				this.PackedData[byteIndex]=this.EncodeBuffer[byteIndex];
			for (colorIndex=0;colorIndex<colorCount;colorIndex++)
				this.CompactVoxelsByte[colorIndex]=this.ColorSamples[colorIndex];
			for (sliceIndex=0;sliceIndex<AxisCountsX[2];sliceIndex++)
			{
				this.FrameSetA[sliceIndex].Row=sliceOffsets[sliceIndex*2];
				this.FrameSetA[sliceIndex].Column=sliceOffsets[sliceIndex*2+1];
			}
			for (rangeIndex=0;rangeIndex<AxisCountsX[2]*AxisCountsX[1];rangeIndex++)
			{
				this.ColumnRanges[rangeIndex].Row=rowOffsets[rangeIndex*2];
				this.ColumnRanges[rangeIndex].Column=rowOffsets[rangeIndex*2+1];
			}
			// EncodedSize is increased by six per opaque sample plus one per run byte.
			this.EncodedSize+=colorCount*6+byteCount;
			sliceOffsets=null;
			rowOffsets=null;
		}
	}
}
