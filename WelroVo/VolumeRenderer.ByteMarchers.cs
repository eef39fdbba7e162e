/*
 * Casts one ray through a volume of palette indices and writes the blended pixel as three bytes
 * (blue, green, red) into OutputBuffer at the given offset. Each march method steps count times
 * from start by step in voxel coordinates. At each step it maps a voxel's index through Palette to
 * a color and alpha, scales and shifts the color with the Slabs entry and ScratchBuffer value
 * chosen by that voxel's Intensities entry, and blends front to back until accumulated opacity
 * passes OpacityLimit. The interpolated marchers blend the eight surrounding voxels trilinearly;
 * the sampled ones take the nearest voxel. Nothing carries over between calls.
 */
using System;

internal partial class VolumeRenderer : VolumeSliceLoader
{
	private void MarchInterpolatedPrimary(float[] start, float[] step, int count, int offset)
	{
		// Each byte is a palette index, and the same flat index also addresses Intensities, which
		// picks the slab used to scale that voxel's color.
		byte[] indices = base.Volume.RawData as byte[];
		float[] position = new float[] { start[0], start[1], start[2] };
		ushort[] slabIndices = base.Volume.Intensities;
		// -2 marks that no cell is cached yet, so for any non-negative starting position the first
		// step loads all eight corners.
		int lastX = -2;
		int lastY = -2;
		int lastZ = -2;
		float accumulated = 0f;
		float red = 0f;
		float green = 0f;
		float blue = 0f;
		float opacity = 0f;
		// Alphas of the eight corners of the current cell, named by their x, y, z offsets (a100 is
		// one voxel along x); they persist across steps while the ray stays in the same cell.
		float a000 = 0f;
		float a001 = 0f;
		float a010 = 0f;
		float a011 = 0f;
		float a100 = 0f;
		float a101 = 0f;
		float a110 = 0f;
		float a111 = 0f;
		float limit = this.OpacityLimit;
		float posX = position[0];
		float posY = position[1];
		float posZ = position[2];
		float stepX = step[0];
		float stepY = step[1];
		float stepZ = step[2];
		// A voxel at (x, y, z) sits at z * sliceStride + y * rowStride + x, so ColumnStride serves
		// as the distance between z slices here.
		int rowStride = base.Volume.RowStride;
		int sliceStride = base.Volume.ColumnStride;
		int idx000 = 0;
		int idx001 = 0;
		int idx010 = 0;
		int idx011 = 0;
		int idx100 = 0;
		int idx101 = 0;
		int idx110 = 0;
		int idx111 = 0;
		ColorRgba c000 = default(ColorRgba);
		ColorRgba c001 = default(ColorRgba);
		ColorRgba c011 = default(ColorRgba);
		ColorRgba c111 = default(ColorRgba);
		ColorRgba c101 = default(ColorRgba);
		ColorRgba c110 = default(ColorRgba);
		ColorRgba c100 = default(ColorRgba);
		ColorRgba c010 = default(ColorRgba);
		// Each step samples at the current position, blends into the running color and opacity,
		// then advances by step. If count is 0 or every sample is transparent, the pixel comes out
		// black.
		for (int i = 0; i < count; i++)
		{
			// Truncation gives the cell's lower corner for non-negative coordinates; the fractions
			// below are measured from it.
			int x = (int) posX;
			int y = (int) posY;
			int z = (int) posZ;
			// Corner colors and indices are reloaded only when the ray enters a new cell; further
			// steps inside that cell reuse them and only recompute the fractions.
			if (lastX != x || lastY != y || lastZ != z)
			{
				// The reads reach baseIndex + sliceStride + rowStride + 1, so every position must
				// stay at least one voxel inside the upper x, y and z edges of RawData.
				int baseIndex = z * sliceStride + y * rowStride + x;
				idx000 = baseIndex;
				c000 = this.Palette[indices[idx000]];
				a000 = c000.Alpha;
				idx100 = baseIndex + 1;
				c100 = this.Palette[indices[idx100]];
				a100 = c100.Alpha;
				idx010 = baseIndex + rowStride;
				c010 = this.Palette[indices[idx010]];
				a010 = c010.Alpha;
				idx110 = baseIndex + rowStride + 1;
				c110 = this.Palette[indices[idx110]];
				a110 = c110.Alpha;
				idx001 = baseIndex + sliceStride;
				c001 = this.Palette[indices[idx001]];
				a001 = c001.Alpha;
				idx101 = baseIndex + sliceStride + 1;
				c101 = this.Palette[indices[idx101]];
				a101 = c101.Alpha;
				idx011 = baseIndex + sliceStride + rowStride;
				c011 = this.Palette[indices[idx011]];
				a011 = c011.Alpha;
				idx111 = baseIndex + sliceStride + rowStride + 1;
				c111 = this.Palette[indices[idx111]];
				a111 = c111.Alpha;
				lastX = x;
				lastY = y;
				lastZ = z;
			}
			// For non-negative positions these lie in [0, 1) and weight the upper corners.
			float fx = posX - x;
			float fy = posY - y;
			float fz = posZ - z;
			// Trilinear opacity: four lerps along x, two along y, one along z. Example: fx = 0.25
			// with a000 = 0 and a100 = 1 gives lx0 = 0.25.
			float lx0 = a000 + fx * (a100 - a000);
			float lx1 = a001 + fx * (a101 - a001);
			float lx2 = a010 + fx * (a110 - a010);
			float lx3 = a011 + fx * (a111 - a011);
			float ly0 = lx0 + fy * (lx2 - lx0);
			float ly1 = lx1 + fy * (lx3 - lx1);
			opacity = ly0 + fz * (ly1 - ly0);
			// Steps whose interpolated opacity is 0 skip the color work and leave the accumulators
			// unchanged, but the ray still advances.
			if (opacity > 0f)
			{
				int slab;
				ChannelScale scale;
				float shift;
				// Each corner's color is scaled per channel by its own slab's ChannelScale,
				// shifted by that slab's ScratchBuffer value, then multiplied by its alpha; e.g.
				// Red 0.8, scale 0.5, shift 0.1, alpha 0.5 gives (0.4 + 0.1) * 0.5 = 0.25.
				// Weighting before interpolating means a corner with alpha 0 adds no color even
				// when its palette color is bright.
				slab = slabIndices[idx000];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r000 = (c000.Red * scale.Red + shift) * a000;
				float g000 = (c000.Green * scale.Green + shift) * a000;
				float b000 = (c000.Blue * scale.Blue + shift) * a000;
				slab = slabIndices[idx100];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r100 = (c100.Red * scale.Red + shift) * a100;
				float g100 = (c100.Green * scale.Green + shift) * a100;
				float b100 = (c100.Blue * scale.Blue + shift) * a100;
				slab = slabIndices[idx010];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r010 = (c010.Red * scale.Red + shift) * a010;
				float g010 = (c010.Green * scale.Green + shift) * a010;
				float b010 = (c010.Blue * scale.Blue + shift) * a010;
				slab = slabIndices[idx110];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r110 = (c110.Red * scale.Red + shift) * a110;
				float g110 = (c110.Green * scale.Green + shift) * a110;
				float b110 = (c110.Blue * scale.Blue + shift) * a110;
				slab = slabIndices[idx001];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r001 = (c001.Red * scale.Red + shift) * a001;
				float g001 = (c001.Green * scale.Green + shift) * a001;
				float b001 = (c001.Blue * scale.Blue + shift) * a001;
				slab = slabIndices[idx101];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r101 = (c101.Red * scale.Red + shift) * a101;
				float g101 = (c101.Green * scale.Green + shift) * a101;
				float b101 = (c101.Blue * scale.Blue + shift) * a101;
				slab = slabIndices[idx011];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r011 = (c011.Red * scale.Red + shift) * a011;
				float g011 = (c011.Green * scale.Green + shift) * a011;
				float b011 = (c011.Blue * scale.Blue + shift) * a011;
				slab = slabIndices[idx111];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r111 = (c111.Red * scale.Red + shift) * a111;
				float g111 = (c111.Green * scale.Green + shift) * a111;
				float b111 = (c111.Blue * scale.Blue + shift) * a111;
				// The weighted colors go through the same x, then y, then z lerp order as the
				// opacity, one channel at a time, reusing the lx and ly temporaries.
				lx0 = r000 + fx * (r100 - r000);
				lx1 = r001 + fx * (r101 - r001);
				lx2 = r010 + fx * (r110 - r010);
				lx3 = r011 + fx * (r111 - r011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleRed = ly0 + fz * (ly1 - ly0);
				lx0 = g000 + fx * (g100 - g000);
				lx1 = g001 + fx * (g101 - g001);
				lx2 = g010 + fx * (g110 - g010);
				lx3 = g011 + fx * (g111 - g011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleGreen = ly0 + fz * (ly1 - ly0);
				lx0 = b000 + fx * (b100 - b000);
				lx1 = b001 + fx * (b101 - b001);
				lx2 = b010 + fx * (b110 - b010);
				lx3 = b011 + fx * (b111 - b011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleBlue = ly0 + fz * (ly1 - ly0);
				// The sample is already weighted by opacity, so it is scaled only by the
				// transparency left in front of it. Example: two samples of opacity 0.5 bring
				// accumulated to 0.5, then 0.75.
				float remaining = 1f - accumulated;
				float contribution = remaining * opacity;
				blue += remaining * sampleBlue;
				green += remaining * sampleGreen;
				red += remaining * sampleRed;
				accumulated += contribution;
				// Once accumulated passes OpacityLimit the loop stops; later samples could add at
				// most 1 - accumulated more.
				if (accumulated > limit)
				{
					break;
				}
			}
			posX += stepX;
			posY += stepY;
			posZ += stepZ;
		}
		// Channels are clamped at 1, scaled to 0..255 and floored, then stored in blue, green, red
		// order at offset, offset + 1 and offset + 2. Example: 0.5 becomes floor(127.5) = 127.
		this.OutputBuffer[offset] = (byte) System.Math.Floor((double) (System.Math.Min(blue, 1f) * 255f));
		this.OutputBuffer[offset + 1] = (byte) System.Math.Floor((double) (System.Math.Min(green, 1f) * 255f));
		this.OutputBuffer[offset + 2] = (byte) System.Math.Floor((double) (System.Math.Min(red, 1f) * 255f));
	}
	/// <summary>
	/// Linearly interpolates all four channels from from toward to; amount 0 yields from, 1 yields
	/// to, and values outside that range extrapolate. Each channel reads only its own fields before
	/// writing that field, so result may be the same variable as from or to.
	/// </summary>
	private static void Lerp(ref ColorRgba result, float amount, ref ColorRgba from, ref ColorRgba to)
	{
		result.Alpha = from.Alpha + amount * (to.Alpha - from.Alpha);
		result.Red = from.Red + amount * (to.Red - from.Red);
		result.Green = from.Green + amount * (to.Green - from.Green);
		result.Blue = from.Blue + amount * (to.Blue - from.Blue);
	}
	/// <summary>
	/// This is nearest-voxel sampling over a signed index volume. Otherwise it matches
	/// MarchSampledSecondary.
	/// </summary>
	private void MarchSampledPrimary(float[] start, float[] step, int count, int offset)
	{
		// RawData is read as sbyte here, unlike the other three marchers.
		sbyte[] indices = base.Volume.RawData as sbyte[];
		// Adding 0.5 before truncation picks the nearest voxel for non-negative coordinates: 2.6
		// becomes 3.1 and truncates to 3, while 2.4 becomes 2.9 and truncates to 2.
		float[] position = new float[] { start[0] + 0.5f, start[1] + 0.5f, start[2] + 0.5f };
		float opacity = 0f;
		ushort[] slabIndices = base.Volume.Intensities;
		int lastX = -2;
		int lastY = -2;
		int lastZ = -2;
		float accumulated = 0f;
		float red = 0f;
		float green = 0f;
		float blue = 0f;
		float limit = this.OpacityLimit;
		float posX = position[0];
		float posY = position[1];
		float posZ = position[2];
		float stepX = step[0];
		float stepY = step[1];
		float stepZ = step[2];
		int rowStride = base.Volume.RowStride;
		int sliceStride = base.Volume.ColumnStride;
		// index and sample hold the last loaded voxel; the slab lookup below reuses index while
		// the ray stays in that voxel.
		int index = 0;
		ColorRgba sample = default(ColorRgba);
		for (int i = 0; i < count; i++)
		{
			int x = (int) posX;
			int y = (int) posY;
			int z = (int) posZ;
			// Only this one voxel is read, so unlike the interpolated marchers no neighbour beyond
			// it needs to exist.
			if (lastX != x || lastY != y || lastZ != z)
			{
				index = z * sliceStride + y * rowStride + x;
				// The cast to byte keeps the bit pattern in the default unchecked context, so -1
				// selects entry 255 and every stored value maps into 0..255.
				sample = this.Palette[(byte) indices[index]];
				opacity = sample.Alpha;
				lastX = x;
				lastY = y;
				lastZ = z;
			}
			// Opacity here is the voxel's palette alpha, so a transparent voxel is skipped for
			// every step the ray spends inside it.
			if (opacity > 0f)
			{
				int slab = slabIndices[index];
				ChannelScale scale = this.Slabs[slab];
				float shift = this.ScratchBuffer[slab];
				// Same per-slab scale, shift and alpha weighting as the interpolated marchers,
				// applied to a single voxel.
				float sampleRed = (sample.Red * scale.Red + shift) * opacity;
				float sampleGreen = (sample.Green * scale.Green + shift) * opacity;
				float sampleBlue = (sample.Blue * scale.Blue + shift) * opacity;
				// Blending and the OpacityLimit exit follow the same rule as the interpolated
				// marchers.
				float remaining = 1f - accumulated;
				float contribution = remaining * opacity;
				blue += remaining * sampleBlue;
				green += remaining * sampleGreen;
				red += remaining * sampleRed;
				accumulated += contribution;
				if (accumulated > limit)
				{
					break;
				}
			}
			posX += stepX;
			posY += stepY;
			posZ += stepZ;
		}
		// If the loop never blended anything, all three bytes are written as 0.
		this.OutputBuffer[offset] = (byte) System.Math.Floor((double) (System.Math.Min(blue, 1f) * 255f));
		this.OutputBuffer[offset + 1] = (byte) System.Math.Floor((double) (System.Math.Min(green, 1f) * 255f));
		this.OutputBuffer[offset + 2] = (byte) System.Math.Floor((double) (System.Math.Min(red, 1f) * 255f));
	}
	/// <summary>
	/// The body matches MarchInterpolatedPrimary step for step, so any change to the blending or output
	/// should be kept identical in both.
	/// </summary>
	private void MarchInterpolatedSecondary(float[] start, float[] step, int count, int offset)
	{
		byte[] indices = base.Volume.RawData as byte[];
		float[] position = new float[] { start[0], start[1], start[2] };
		ushort[] slabIndices = base.Volume.Intensities;
		int lastX = -2;
		int lastY = -2;
		int lastZ = -2;
		float accumulated = 0f;
		float red = 0f;
		float green = 0f;
		float blue = 0f;
		float opacity = 0f;
		float a000 = 0f;
		float a001 = 0f;
		float a010 = 0f;
		float a011 = 0f;
		float a100 = 0f;
		float a101 = 0f;
		float a110 = 0f;
		float a111 = 0f;
		float limit = this.OpacityLimit;
		float posX = position[0];
		float posY = position[1];
		float posZ = position[2];
		float stepX = step[0];
		float stepY = step[1];
		float stepZ = step[2];
		int rowStride = base.Volume.RowStride;
		int sliceStride = base.Volume.ColumnStride;
		int idx000 = 0;
		int idx001 = 0;
		int idx010 = 0;
		int idx011 = 0;
		int idx100 = 0;
		int idx101 = 0;
		int idx110 = 0;
		int idx111 = 0;
		ColorRgba c000 = default(ColorRgba);
		ColorRgba c001 = default(ColorRgba);
		ColorRgba c011 = default(ColorRgba);
		ColorRgba c111 = default(ColorRgba);
		ColorRgba c101 = default(ColorRgba);
		ColorRgba c110 = default(ColorRgba);
		ColorRgba c100 = default(ColorRgba);
		ColorRgba c010 = default(ColorRgba);
		for (int i = 0; i < count; i++)
		{
			int x = (int) posX;
			int y = (int) posY;
			int z = (int) posZ;
			// As in the primary marcher, the eight corners are cached per cell and reloaded only
			// when the truncated coordinates change.
			if (lastX != x || lastY != y || lastZ != z)
			{
				// Reads up to baseIndex + sliceStride + rowStride + 1, so positions need the same
				// one-voxel margin on the upper edges.
				int baseIndex = z * sliceStride + y * rowStride + x;
				idx000 = baseIndex;
				c000 = this.Palette[indices[idx000]];
				a000 = c000.Alpha;
				idx100 = baseIndex + 1;
				c100 = this.Palette[indices[idx100]];
				a100 = c100.Alpha;
				idx010 = baseIndex + rowStride;
				c010 = this.Palette[indices[idx010]];
				a010 = c010.Alpha;
				idx110 = baseIndex + rowStride + 1;
				c110 = this.Palette[indices[idx110]];
				a110 = c110.Alpha;
				idx001 = baseIndex + sliceStride;
				c001 = this.Palette[indices[idx001]];
				a001 = c001.Alpha;
				idx101 = baseIndex + sliceStride + 1;
				c101 = this.Palette[indices[idx101]];
				a101 = c101.Alpha;
				idx011 = baseIndex + sliceStride + rowStride;
				c011 = this.Palette[indices[idx011]];
				a011 = c011.Alpha;
				idx111 = baseIndex + sliceStride + rowStride + 1;
				c111 = this.Palette[indices[idx111]];
				a111 = c111.Alpha;
				lastX = x;
				lastY = y;
				lastZ = z;
			}
			float fx = posX - x;
			float fy = posY - y;
			float fz = posZ - z;
			float lx0 = a000 + fx * (a100 - a000);
			float lx1 = a001 + fx * (a101 - a001);
			float lx2 = a010 + fx * (a110 - a010);
			float lx3 = a011 + fx * (a111 - a011);
			float ly0 = lx0 + fy * (lx2 - lx0);
			float ly1 = lx1 + fy * (lx3 - lx1);
			opacity = ly0 + fz * (ly1 - ly0);
			// Zero-opacity steps skip the color work but still advance the ray.
			if (opacity > 0f)
			{
				int slab;
				ChannelScale scale;
				float shift;
				// Every corner uses the slab of its own voxel, so neighbouring voxels in different
				// slabs are scaled differently before they are blended.
				slab = slabIndices[idx000];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r000 = (c000.Red * scale.Red + shift) * a000;
				float g000 = (c000.Green * scale.Green + shift) * a000;
				float b000 = (c000.Blue * scale.Blue + shift) * a000;
				slab = slabIndices[idx100];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r100 = (c100.Red * scale.Red + shift) * a100;
				float g100 = (c100.Green * scale.Green + shift) * a100;
				float b100 = (c100.Blue * scale.Blue + shift) * a100;
				slab = slabIndices[idx010];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r010 = (c010.Red * scale.Red + shift) * a010;
				float g010 = (c010.Green * scale.Green + shift) * a010;
				float b010 = (c010.Blue * scale.Blue + shift) * a010;
				slab = slabIndices[idx110];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r110 = (c110.Red * scale.Red + shift) * a110;
				float g110 = (c110.Green * scale.Green + shift) * a110;
				float b110 = (c110.Blue * scale.Blue + shift) * a110;
				slab = slabIndices[idx001];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r001 = (c001.Red * scale.Red + shift) * a001;
				float g001 = (c001.Green * scale.Green + shift) * a001;
				float b001 = (c001.Blue * scale.Blue + shift) * a001;
				slab = slabIndices[idx101];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r101 = (c101.Red * scale.Red + shift) * a101;
				float g101 = (c101.Green * scale.Green + shift) * a101;
				float b101 = (c101.Blue * scale.Blue + shift) * a101;
				slab = slabIndices[idx011];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r011 = (c011.Red * scale.Red + shift) * a011;
				float g011 = (c011.Green * scale.Green + shift) * a011;
				float b011 = (c011.Blue * scale.Blue + shift) * a011;
				slab = slabIndices[idx111];
				scale = this.Slabs[slab];
				shift = this.ScratchBuffer[slab];
				float r111 = (c111.Red * scale.Red + shift) * a111;
				float g111 = (c111.Green * scale.Green + shift) * a111;
				float b111 = (c111.Blue * scale.Blue + shift) * a111;
				lx0 = r000 + fx * (r100 - r000);
				lx1 = r001 + fx * (r101 - r001);
				lx2 = r010 + fx * (r110 - r010);
				lx3 = r011 + fx * (r111 - r011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleRed = ly0 + fz * (ly1 - ly0);
				lx0 = g000 + fx * (g100 - g000);
				lx1 = g001 + fx * (g101 - g001);
				lx2 = g010 + fx * (g110 - g010);
				lx3 = g011 + fx * (g111 - g011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleGreen = ly0 + fz * (ly1 - ly0);
				lx0 = b000 + fx * (b100 - b000);
				lx1 = b001 + fx * (b101 - b001);
				lx2 = b010 + fx * (b110 - b010);
				lx3 = b011 + fx * (b111 - b011);
				ly0 = lx0 + fy * (lx2 - lx0);
				ly1 = lx1 + fy * (lx3 - lx1);
				float sampleBlue = ly0 + fz * (ly1 - ly0);
				// Front-to-back blend: color is added in proportion to the transparency still
				// left, and the loop stops once accumulated passes OpacityLimit.
				float remaining = 1f - accumulated;
				float contribution = remaining * opacity;
				blue += remaining * sampleBlue;
				green += remaining * sampleGreen;
				red += remaining * sampleRed;
				accumulated += contribution;
				if (accumulated > limit)
				{
					break;
				}
			}
			posX += stepX;
			posY += stepY;
			posZ += stepZ;
		}
		// Same clamped blue, green, red write as the other marchers.
		this.OutputBuffer[offset] = (byte) System.Math.Floor((double) (System.Math.Min(blue, 1f) * 255f));
		this.OutputBuffer[offset + 1] = (byte) System.Math.Floor((double) (System.Math.Min(green, 1f) * 255f));
		this.OutputBuffer[offset + 2] = (byte) System.Math.Floor((double) (System.Math.Min(red, 1f) * 255f));
	}
	/// <summary>
	/// Nearest-voxel marcher over RawData read as byte; the index goes straight into Palette with
	/// no cast.
	/// </summary>
	private void MarchSampledSecondary(float[] start, float[] step, int count, int offset)
	{
		byte[] indices = base.Volume.RawData as byte[];
		// The half-voxel offset makes truncation round to the nearest voxel for non-negative
		// coordinates.
		float[] position = new float[] { start[0] + 0.5f, start[1] + 0.5f, start[2] + 0.5f };
		float opacity = 0f;
		ushort[] slabIndices = base.Volume.Intensities;
		int lastX = -2;
		int lastY = -2;
		int lastZ = -2;
		float accumulated = 0f;
		float red = 0f;
		float green = 0f;
		float blue = 0f;
		float limit = this.OpacityLimit;
		float posX = position[0];
		float posY = position[1];
		float posZ = position[2];
		float stepX = step[0];
		float stepY = step[1];
		float stepZ = step[2];
		int rowStride = base.Volume.RowStride;
		int sliceStride = base.Volume.ColumnStride;
		int index = 0;
		ColorRgba sample = default(ColorRgba);
		for (int i = 0; i < count; i++)
		{
			int x = (int) posX;
			int y = (int) posY;
			int z = (int) posZ;
			// Palette lookups happen only when the rounded voxel changes.
			if (lastX != x || lastY != y || lastZ != z)
			{
				index = z * sliceStride + y * rowStride + x;
				sample = this.Palette[indices[index]];
				opacity = sample.Alpha;
				lastX = x;
				lastY = y;
				lastZ = z;
			}
			// Transparent voxels add nothing and the ray moves on.
			if (opacity > 0f)
			{
				int slab = slabIndices[index];
				ChannelScale scale = this.Slabs[slab];
				float shift = this.ScratchBuffer[slab];
				float sampleRed = (sample.Red * scale.Red + shift) * opacity;
				float sampleGreen = (sample.Green * scale.Green + shift) * opacity;
				float sampleBlue = (sample.Blue * scale.Blue + shift) * opacity;
				// Example: with accumulated at 0.75 and opacity 0.5, the sample is scaled by 0.25
				// and accumulated rises to 0.875.
				float remaining = 1f - accumulated;
				float contribution = remaining * opacity;
				blue += remaining * sampleBlue;
				green += remaining * sampleGreen;
				red += remaining * sampleRed;
				accumulated += contribution;
				if (accumulated > limit)
				{
					break;
				}
			}
			posX += stepX;
			posY += stepY;
			posZ += stepZ;
		}
		// Each channel is clamped to 1 before scaling, so bright sums saturate at 255.
		this.OutputBuffer[offset] = (byte) System.Math.Floor((double) (System.Math.Min(blue, 1f) * 255f));
		this.OutputBuffer[offset + 1] = (byte) System.Math.Floor((double) (System.Math.Min(green, 1f) * 255f));
		this.OutputBuffer[offset + 2] = (byte) System.Math.Floor((double) (System.Math.Min(red, 1f) * 255f));
	}
}
