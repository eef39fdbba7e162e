/*
 * Turns decoded JPEG 2000 wavelet data into a caller's pixel buffer, or copies a previously
 * attached raw array in its place. Decompress is the entry point: with an attached array it copies
 * it and stops; otherwise a synchronous request is decoded through tile first (unless a
 * JpipDecompressor subclass handles it itself), and RenderToPixels then clamps every sample into
 * range and writes it out. The write path is chosen by the destination's element type, bytes per
 * sample and plane count. Attaching an array clears tile, and BestRequest sizes its request by
 * whether an array is attached. sharedBits is one static value common to every instance.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDecoderBase
{
	/// <summary>
	/// Decoded by Decompress and read by RenderToPixels and BestRequest; AttachPixelData sets it to
	/// null.
	/// </summary>
	internal WaveletReconstructor tile;
	/// <summary>
	/// When non-null, Decompress copies this array to the destination and skips decoding, and
	/// BestRequest asks for full zoom.
	/// </summary>
	private Array sourceArray;
	/// <summary>
	/// Static, so one value is shared by every instance of every subclass; it starts at 2, and
	/// SetSharedBits changes it for all of them.
	/// </summary>
	private static int sharedBits;

	internal abstract bool HasPendingData();

	public abstract DecompressStatus DecompressState(PixelRequest Request);

	static PixelDecoderBase()
	{
		sharedBits = 2;
	}

	public static int GetSharedBits()
	{
		return sharedBits;
	}

	public static void SetSharedBits(int value)
	{
		sharedBits = value;
	}

	/// <summary>
	/// Fixed at 16 regardless of the data set.
	/// </summary>
	public int MaximumBits
	{
		get
		{
			return 16;
		}
	}

	public bool NeedsPlanarConfigTransform
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Returns "RGB" only when SamplesPerPixel is present and equals 3; any other count, or a
	/// missing element, gives an empty string.
	/// </summary>
	public string DecompressedPhotmetricInterpretation(DicomDataSet ds)
	{
		if (ds[Keyword.SamplesPerPixel].Exists && Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
		{
			return "RGB";
		}
		return "";
	}

	/// <summary>
	/// The early return means an attached array wins over tile even for reduced-zoom requests;
	/// Array.Copy copies sourceArray.Length elements, so a shorter destination makes it throw.
	/// </summary>
	public void Decompress(DicomCodecs.DecompressionArguments args)
	{
		if (this.sourceArray != null)
		{
			Array.Copy(this.sourceArray, args.DestinationArray, this.sourceArray.Length);
			return;
		}
		// Only synchronous requests decode here; for any other request type tile is rendered from
		// whatever it already holds.
		if (args.PixelRequest.Synchronous == RequestType.Synchronous)
		{
			JpipDecompressor jpip = this as JpipDecompressor;
			// A JpipDecompressor gets the first chance to satisfy the request; only when it
			// returns false, or for any other subclass, do PrepareDecode and then DecodeImage run,
			// in that order so the hook can set up before decoding.
			if (jpip == null || !jpip.ProcessPendingRequests(args.PixelRequest))
			{
				this.PrepareDecode();
				this.tile.DecodeImage(false, args.PixelRequest);
			}
		}
		this.RenderToPixels(this.tile, args, args.DestinationArray, args.PixelRequest);
	}

	/// <summary>
	/// Clears tile so later calls rely only on the given array: Decompress copies it and
	/// BestRequest asks for full zoom.
	/// </summary>
	public void AttachPixelData(Array data)
	{
		this.tile = null;
		this.sourceArray = data;
	}

	/// <summary>
	/// Empty hook that subclasses can override; it runs right before tile.DecodeImage.
	/// </summary>
	protected virtual void PrepareDecode()
	{
	}

	/// <summary>
	/// Without an attached array, GetMinimumDepth maps Zoom to a level and the request zoom becomes
	/// 1/2^level, so level 2 gives 0.25, and the request is forced synchronous; with an array, zoom
	/// is 1.0 and Sync is kept.
	/// </summary>
	public virtual PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
	{
		if (this.sourceArray == null)
		{
			//CODEC HAS BEEN SWITCHED AND THERE IS NO SOURCE BUFFER
			int level = tile.GetMinimumDepth(Zoom);
			return new PixelRequest(PixelRequest.asl, 1.0f / (1 << level), RequestType.Synchronous, Frame, tile.Grid.a);
		}
		else
		{
			//CODEC HAS NOT BEEN SWITCHED - USE FULL ARRAY
			return new PixelRequest(PixelRequest.asl, 1.0f, Sync, Frame, parent.Planes);
		}
	}

	/// <summary>
	/// RenderToPixels applies an inverse colour transform only when the component reports Enabled.
	/// </summary>
	public enum PixelMode : byte
	{
		Disabled = 0,
		Enabled = 1,
	}

	/// <summary>
	/// Renders at the level GetMinimumDepth picks for request.Zoom, or level 0 when request is
	/// null. Branches are tried in order by destination type, bytes per sample and args.Planes; an
	/// unmatched combination reaches the exception at the end.
	/// </summary>
	internal void RenderToPixels(WaveletReconstructor reconstructor, DicomCodecs.DicomCodecBaseArguments args, Array destination, PixelRequest request)
	{
		int level = 0;
		if (request != null)
		{
			level = reconstructor.GetMinimumDepth(request.Zoom);
		}
		if (this is JpipDecompressor)
		{
			((JpipDecompressor)this).LogMessage("CopyJ2KtoPixels r = " + level.ToString());
		}

		// scale is 2^level, so level 2 passes 4 to every Tile2.i call; width serves as the row
		// stride in every path.
		int scale = 1 << level;
		int startX = Tile2.i(reconstructor.Grid.v(0), scale);
		int endX = Tile2.i(reconstructor.Grid.x(0), scale);
		int startY = Tile2.i(reconstructor.Grid.w(0), scale);
		int endY = Tile2.i(reconstructor.Grid.y(0), scale);
		// Rounds BitsAllocated up to whole bytes: 8 gives 1, while 12 or 16 give 2.
		uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
		int width = Tile2.i((long)reconstructor.Grid.h, scale) - Tile2.i((long)reconstructor.Grid.f, scale);
		int height = Tile2.i((long)reconstructor.Grid.m, scale) - Tile2.i((long)reconstructor.Grid.k, scale);
		int bits0 = reconstructor.Grid.z(0);
		int bits1 = args.BitsStored;
		int bits2 = args.BitsStored;
		// With three planes, components 1 and 2 clamp to the smaller of their Grid.z value and
		// BitsStored; component 0 always uses Grid.z(0).
		if (args.Planes == 3)
		{
			bits1 = Math.Min(reconstructor.Grid.z(1), args.BitsStored);
			bits2 = Math.Min(reconstructor.Grid.z(2), args.BitsStored);
		}

		int offset0;
		int max0;
		int min0;
		// When Grid.aa(0) is true nothing is added and values clamp to the signed range of bits0
		// bits (8 bits: -128..127); otherwise half the range is added and values clamp to
		// 0..2^bits0-1, so with 8 bits a stored -128 becomes 0 and 127 becomes 255.
		if (reconstructor.Grid.aa(0))
		{
			offset0 = 0;
			max0 = (1 << (bits0 - 1)) - 1;
			min0 = -max0 - 1;
		}
		else
		{
			offset0 = 1 << (reconstructor.Grid.z(0) - 1);
			max0 = (1 << bits0) - 1;
			min0 = 0;
		}

		// Every component's block array at this level is ensured before any path reads
		// BlockCounts[component][level][0].
		for (int component = 0; component < reconstructor.ComponentCount(); component++)
		{
			reconstructor.EnsureBlockArray<int>(component, level, reconstructor.GetBlockSize(reconstructor.Tile, component), reconstructor.BlockCounts);
		}

		// Both are null for any other array type, which ends at the exception.
		byte[] bytes = destination as byte[];
		ushort[] words = destination as ushort[];

		if (bytes != null && bytesPerSample == 1u)
		{
			int subX = reconstructor.Grid.g[0];
			int subY = reconstructor.Grid.l[0];
			// Single component: loop bounds are the grid extents divided by scale, and reads are
			// shifted back by the component origin Grid.v(0), Grid.w(0).
			if (reconstructor.Grid.a == 1)
			{
				int[,] plane = reconstructor.BlockCounts[0][level][0];
				uint firstX = (uint)(reconstructor.Grid.f / scale);
				uint lastX = (uint)(reconstructor.Grid.h / scale);
				uint firstY = (uint)(reconstructor.Grid.k / scale);
				uint lastY = (uint)(reconstructor.Grid.m / scale);
				int originX = reconstructor.Grid.v(0);
				int originY = reconstructor.Grid.w(0);
				if (subX == 1 && subY == 1)
				{
					for (uint x = firstX; x < lastX; x++)
					{
						for (uint y = firstY; y < lastY; y++)
						{
							int rowStart = (int)((long)y * width);
							int value = plane[(long)x - originX, (long)y - originY];
							value += offset0;
							if (value > max0) value = max0;
							if (value < min0) value = min0;
							bytes[rowStart + (long)x] = (byte)value;
						}
					}
				}
				else
				{
					// Dividing the shifted position by subX and subY makes one stored sample fill
					// a subX by subY block; with subX 2, offsets 0 and 1 both read column 0.
					for (uint x = firstX; x < lastX; x++)
					{
						for (uint y = firstY; y < lastY; y++)
						{
							int rowStart = (int)((long)y * width);
							int value = plane[((long)x - originX) / subX, ((long)y - originY) / subY];
							value += offset0;
							if (value > max0) value = max0;
							if (value < min0) value = min0;
							bytes[rowStart + (long)x] = (byte)value;
						}
					}
				}
				return;
			}

			// Components 1 and 2 get an offset and upper clamp the same way as component 0; in the
			// colour paths the lower clamp is 0, not min0.
			int offset1;
			int max1;
			int offset2;
			int max2;
			if (reconstructor.Grid.aa(1))
			{
				offset1 = 0;
				max1 = (1 << (bits1 - 1)) - 1;
			}
			else
			{
				offset1 = 1 << (reconstructor.Grid.z(1) - 1);
				max1 = (1 << bits1) - 1;
			}
			if (reconstructor.Grid.aa(2))
			{
				offset2 = 0;
				max2 = (1 << (bits2 - 1)) - 1;
			}
			else
			{
				offset2 = 1 << (reconstructor.Grid.z(2) - 1);
				max2 = (1 << bits2) - 1;
			}

			// An inverse colour transform runs only when the mode is Enabled and the transform is
			// Irreversible or Reversible; any other transform writes nothing before returning.
			PixelMode mode = reconstructor.Component.aa();
			if (mode == PixelMode.Enabled)
			{
				int sub0X = reconstructor.Grid.g[0];
				int sub0Y = reconstructor.Grid.l[0];
				int sub1X = reconstructor.Grid.g[1];
				int sub1Y = reconstructor.Grid.l[1];
				int sub2X = reconstructor.Grid.g[2];
				int sub2Y = reconstructor.Grid.l[2];
				WaveletTransform transform = reconstructor.Component.ab();
				// Floating-point inverse from Y, Cb, Cr; the (int) casts truncate toward zero, so
				// luma 100 with cr 10 gives 100 + 14.02 and red 114.
				if (transform == WaveletTransform.Irreversible)
				{
					for (int x = 0; x < width; x++)
					{
						for (int y = 0; y < height; y++)
						{
							// Output is pixel-interleaved RGB: with width 4, pixel (1, 2) lands at
							// 2*4*3 + 3 = 27, 28 and 29 for red, green and blue.
							int rowStart = y * width * 3;
							int luma = reconstructor.BlockCounts[0][level][0][x / sub0X, y / sub0Y];
							int cb = reconstructor.BlockCounts[1][level][0][x / sub1X, y / sub1Y];
							int cr = reconstructor.BlockCounts[2][level][0][x / sub2X, y / sub2Y];
							int red = (int)(luma + cr * 1.402);
							int green = (int)(luma - cb * 0.34413 - cr * 0.71414);
							int blue = (int)(luma + cb * 1.772);
							red += offset0;
							green += offset1;
							blue += offset2;
							if (red > max0) red = max0;
							if (red < 0) red = 0;
							if (green > max1) green = max1;
							if (green < 0) green = 0;
							if (blue > max2) blue = max2;
							if (blue < 0) blue = 0;
							bytes[rowStart + 3 * x] = (byte)red;
							bytes[rowStart + 3 * x + 1] = (byte)green;
							bytes[rowStart + 3 * x + 2] = (byte)blue;
						}
					}
				}
				else if (transform == WaveletTransform.Reversible)
				{
					// Integer inverse: >> 2 is an arithmetic shift that rounds toward negative
					// infinity, so cb + cr = -5 gives -2 where / 4 would give -1.
					for (int x = 0; x < width; x++)
					{
						for (int y = 0; y < height; y++)
						{
							int rowStart = y * width * 3;
							int luma = reconstructor.BlockCounts[0][level][0][x / sub0X, y / sub0Y];
							int cb = reconstructor.BlockCounts[1][level][0][x / sub1X, y / sub1Y];
							int cr = reconstructor.BlockCounts[2][level][0][x / sub2X, y / sub2Y];
							int green = luma - ((cb + cr) >> 2);
							int red = green + cr;
							int blue = green + cb;
							red += offset0;
							green += offset0;
							blue += offset0;
							if (red > max0) red = max0;
							if (red < 0) red = 0;
							if (green > max1) green = max1;
							if (green < 0) green = 0;
							if (blue > max2) blue = max2;
							if (blue < 0) blue = 0;
							bytes[rowStart + 3 * x] = (byte)red;
							bytes[rowStart + 3 * x + 1] = (byte)green;
							bytes[rowStart + 3 * x + 2] = (byte)blue;
						}
					}
				}
				return;
			}

			// Mode not Enabled: the three components go straight into red, green and blue, each
			// with its own divisors from Grid.g and Grid.l.
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int rowStart = y * width * 3;
					int red = reconstructor.BlockCounts[0][level][0][x / reconstructor.Grid.g[0], y / reconstructor.Grid.l[0]];
					int green = reconstructor.BlockCounts[1][level][0][x / reconstructor.Grid.g[1], y / reconstructor.Grid.l[1]];
					int blue = reconstructor.BlockCounts[2][level][0][x / reconstructor.Grid.g[2], y / reconstructor.Grid.l[2]];
					red += offset0;
					green += offset1;
					blue += offset2;
					if (red > max0) red = max0;
					if (red < 0) red = 0;
					if (green > max1) green = max1;
					if (green < 0) green = 0;
					if (blue > max2) blue = max2;
					if (blue < 0) blue = 0;
					bytes[rowStart + 3 * x] = (byte)red;
					bytes[rowStart + 3 * x + 1] = (byte)green;
					bytes[rowStart + 3 * x + 2] = (byte)blue;
				}
			}
			return;
		}

		// Two bytes per sample in a byte array: only component 0 is written, read at [x, y]
		// without divisors, low byte first, so 0x0ABC is stored as 0xBC then 0x0A.
		if (bytes != null && bytesPerSample == 2u)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int rowStart = y * width;
					int value = reconstructor.BlockCounts[0][level][0][x, y];
					value += offset0;
					if (value > max0) value = max0;
					if (value < min0) value = min0;
					bytes[(rowStart + x) * 2] = (byte)value;
					bytes[(rowStart + x) * 2 + 1] = (byte)(value >> 8);
				}
			}
			return;
		}

		// One plane into ushort: loops span the scaled start and end bounds, and (y - startY) *
		// width - startX + x is the offset inside that region; with startX 10, x 12, y one row
		// past startY and width 100 it is 102.
		if (words != null && args.Planes == 1)
		{
			for (int x = startX; x < endX; x++)
			{
				for (int y = startY; y < endY; y++)
				{
					int rowStart = (y - startY) * width - startX;
					int value = reconstructor.BlockCounts[0][level][0][x, y];
					value += offset0;
					if (value > max0) value = max0;
					if (value < min0) value = min0;
					words[rowStart + x] = (ushort)value;
				}
			}
			return;
		}

		// Same three-component logic as the byte path, but each channel is stored as a full
		// ushort, so values above 255 are kept.
		if (words != null && args.Planes == 3)
		{
			int offset1;
			int max1;
			int offset2;
			int max2;
			if (reconstructor.Grid.aa(1))
			{
				offset1 = 0;
				max1 = (1 << (bits1 - 1)) - 1;
			}
			else
			{
				offset1 = 1 << (reconstructor.Grid.z(1) - 1);
				max1 = (1 << bits1) - 1;
			}
			if (reconstructor.Grid.aa(2))
			{
				offset2 = 0;
				max2 = (1 << (bits2 - 1)) - 1;
			}
			else
			{
				offset2 = 1 << (reconstructor.Grid.z(2) - 1);
				max2 = (1 << bits2) - 1;
			}

			PixelMode mode = reconstructor.Component.aa();
			if (mode == PixelMode.Enabled)
			{
				int sub0X = reconstructor.Grid.g[0];
				int sub0Y = reconstructor.Grid.l[0];
				int sub1X = reconstructor.Grid.g[1];
				int sub1Y = reconstructor.Grid.l[1];
				int sub2X = reconstructor.Grid.g[2];
				int sub2Y = reconstructor.Grid.l[2];
				WaveletTransform transform = reconstructor.Component.ab();
				if (transform == WaveletTransform.Irreversible)
				{
					for (int x = 0; x < width; x++)
					{
						for (int y = 0; y < height; y++)
						{
							int rowStart = y * width * 3;
							int luma = reconstructor.BlockCounts[0][level][0][x / sub0X, y / sub0Y];
							int cb = reconstructor.BlockCounts[1][level][0][x / sub1X, y / sub1Y];
							int cr = reconstructor.BlockCounts[2][level][0][x / sub2X, y / sub2Y];
							int red = (int)(luma + cr * 1.402);
							int green = (int)(luma - cb * 0.34413 - cr * 0.71414);
							int blue = (int)(luma + cb * 1.772);
							red += offset0;
							green += offset1;
							blue += offset2;
							if (red > max0) red = max0;
							if (red < 0) red = 0;
							if (green > max1) green = max1;
							if (green < 0) green = 0;
							if (blue > max2) blue = max2;
							if (blue < 0) blue = 0;
							words[rowStart + 3 * x] = (ushort)red;
							words[rowStart + 3 * x + 1] = (ushort)green;
							words[rowStart + 3 * x + 2] = (ushort)blue;
						}
					}
				}
				else if (transform == WaveletTransform.Reversible)
				{
					for (int x = 0; x < width; x++)
					{
						for (int y = 0; y < height; y++)
						{
							int rowStart = y * width * 3;
							int luma = reconstructor.BlockCounts[0][level][0][x / sub0X, y / sub0Y];
							int cb = reconstructor.BlockCounts[1][level][0][x / sub1X, y / sub1Y];
							int cr = reconstructor.BlockCounts[2][level][0][x / sub2X, y / sub2Y];
							int green = luma - ((cb + cr) >> 2);
							int red = green + cr;
							int blue = green + cb;
							red += offset0;
							green += offset0;
							blue += offset0;
							if (red > max0) red = max0;
							if (red < 0) red = 0;
							if (green > max1) green = max1;
							if (green < 0) green = 0;
							if (blue > max2) blue = max2;
							if (blue < 0) blue = 0;
							words[rowStart + 3 * x] = (ushort)red;
							words[rowStart + 3 * x + 1] = (ushort)green;
							words[rowStart + 3 * x + 2] = (ushort)blue;
						}
					}
				}
				return;
			}

			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int rowStart = y * width * 3;
					int red = reconstructor.BlockCounts[0][level][0][x / reconstructor.Grid.g[0], y / reconstructor.Grid.l[0]];
					int green = reconstructor.BlockCounts[1][level][0][x / reconstructor.Grid.g[1], y / reconstructor.Grid.l[1]];
					int blue = reconstructor.BlockCounts[2][level][0][x / reconstructor.Grid.g[2], y / reconstructor.Grid.l[2]];
					red += offset0;
					green += offset1;
					blue += offset2;
					if (red > max0) red = max0;
					if (red < 0) red = 0;
					if (green > max1) green = max1;
					if (green < 0) green = 0;
					if (blue > max2) blue = max2;
					if (blue < 0) blue = 0;
					words[rowStart + 3 * x] = (ushort)red;
					words[rowStart + 3 * x + 1] = (ushort)green;
					words[rowStart + 3 * x + 2] = (ushort)blue;
				}
			}
			return;
		}

		// Reached for other destination types, byte arrays needing more than two bytes per sample,
		// and ushort arrays whose Planes is neither 1 nor 3.
		throw new NotImplementedException("Unsupported combination of bits and planes for JPEG 2000");
	}
}
