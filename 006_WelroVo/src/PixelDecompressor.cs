/*
 * Converts integer samples held by a ByteStream into the caller's byte or ushort destination
 * array. The path is chosen by array type, bytes per sample and plane count. Unsigned components
 * get a level offset added, and every value is clamped to a range derived from its bit depth. In
 * planar colour mode, a YCbCr-style or reversible colour transform is undone. Decompress either
 * copies a buffer supplied through SetBuffer or, for synchronous requests, resets state and calls
 * the stream's w before WriteComponents runs. The static status value is shared by every instance.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DicomCodecs;

internal abstract class PixelDecompressor
{
	internal ByteStream pixelSource;

	/// <summary>
	/// When set, this takes precedence in Decompress, which copies it as is, and in BestRequest,
	/// which then asks for full scale.
	/// </summary>
	private Array cachedPixels;

	/// <summary>
	/// Shared across all instances; the static constructor sets it to 2, and it is read and written
	/// only through GetStatus and SetStatus.
	/// </summary>
	private static int status;

	internal abstract bool CanDecode();

	public abstract DecompressStatus DecompressState(PixelRequest Request);

	public static int GetStatus()
	{
		return status;
	}

	public static void SetStatus(int A_0)
	{
		status = A_0;
	}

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

	public string DecompressedPhotmetricInterpretation(DicomDataSet ds)
	{
		// Gives "RGB" only when SamplesPerPixel is present and equals 3.
		if (ds[Keyword.SamplesPerPixel].Exists && Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
		{
			return "RGB";
		}
		return "";
	}

	public void Decompress(DecompressionArguments args)
	{
		// Copies cachedPixels.Length elements, so the destination must be at least that long.
		if (cachedPixels != null)
		{
			Array.Copy(this.cachedPixels, args.DestinationArray, this.cachedPixels.Length);
			return;
		}
		if (args.PixelRequest.Synchronous == RequestType.Synchronous)
		{
			// A JpipDecompressor that reports ready for this request skips the reset and the w
			// call; asynchronous requests skip both and go straight to WriteComponents.
			if (!(this is JpipDecompressor) || !((JpipDecompressor)this).IsReady(args.PixelRequest))
			{
				this.ResetState();
				pixelSource.w(false, args.PixelRequest);
			}
		}
		this.WriteComponents(pixelSource, args, args.DestinationArray, args.PixelRequest);
	}

	public void SetBuffer(Array A_0)
	{
		// Clearing the source is covered because both Decompress and BestRequest check the cached
		// array first.
		this.pixelSource = null;
		this.cachedPixels = A_0;
	}

	protected virtual void ResetState()
	{
	}

	public virtual PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
	{
		if (cachedPixels != null)
		{
			return new PixelRequest(PixelRequest.UnitBounds, 1f, Sync, Frame, parent.Planes);
		}
		else
		{
			// The value from v is a power-of-two shift, e.g. v = 2 gives a zoom of 1/4; this
			// branch always returns a synchronous request.
			int v = this.pixelSource.v(Zoom);
			return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << v), RequestType.Synchronous, Frame, this.pixelSource.e.a);
		}
	}

	internal void WriteComponents(ByteStream stream, DicomCodecBaseArguments args, Array destination, PixelRequest request)
	{
		// Without a request the level stays 0, so the scale is 1 and bounds are used unchanged.
		int level = 0;
		if (request != null)
		{
			level = stream.v(request.Zoom);
		}
		if (this is JpipDecompressor)
		{
			((JpipDecompressor)this).SetSyntax("CopyJ2KtoPixels r = " + level);
		}

		// For example, level 2 gives scale 4, and every bound and size below is derived with that
		// divisor.
		int scale = 1 << level;
		int left = BitMath.i(stream.e.v(0), scale);
		int right = BitMath.i(stream.e.x(0), scale);
		int top = BitMath.i(stream.e.w(0), scale);
		int bottom = BitMath.i(stream.e.y(0), scale);
		// Rounds up to whole bytes: 8 bits gives 1, 12 or 16 bits give 2.
		uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
		int width = BitMath.i((long)stream.e.h, scale) - BitMath.i((long)stream.e.f, scale);
		int height = BitMath.i((long)stream.e.m, scale) - BitMath.i((long)stream.e.k, scale);

		int[] bits = new int[3];
		// Each component's depth is capped at BitsStored; components 1 and 2 take their own depth
		// only when there are three planes.
		bits[0] = Math.Min(stream.e.z(0), args.BitsStored);
		bits[1] = args.BitsStored;
		bits[2] = args.BitsStored;
		if (args.Planes == 3)
		{
			bits[1] = Math.Min(stream.e.z(1), args.BitsStored);
			bits[2] = Math.Min(stream.e.z(2), args.BitsStored);
		}

		int offset0;
		int max0;
		int min0;
		// Signed component: the range is symmetric with no offset, e.g. 12 bits gives -2048..2047
		// (the subtraction binds before the shift). Unsigned: the offset is 1 << (depth - 1), e.g.
		// 128 for 8 bits, with range 0..255.
		if (stream.e.aa(0))
		{
			offset0 = 0;
			max0 = (1 << bits[0] - 1) - 1;
			min0 = -max0 - 1;
		}
		else
		{
			offset0 = 1 << stream.e.z(0) - 1;
			max0 = (1 << bits[0]) - 1;
			min0 = 0;
		}

		for (int i = 0; i < stream.ai(); i++)
		{
			// Runs for each index below ai() before any stream.q element is read.
			stream.v<int>(i, level, stream.v(stream.l, i), stream.q);
		}

		byte[] bytes = destination as byte[];
		if (bytes != null && bytesPerSample == 1)
		{
			int subX = stream.e.g[0];
			int subY = stream.e.l[0];
			// Single-component 8-bit output uses the bounds divided by scale and the component
			// origin to index the plane.
			if (stream.e.a == 1)
			{
				int[,] plane = stream.q[0][level][0];
				uint x0 = (uint)((long)stream.e.f / scale);
				uint x1 = (uint)((long)stream.e.h / scale);
				uint y0 = (uint)((long)stream.e.k / scale);
				uint y1 = (uint)((long)stream.e.m / scale);
				int originX = stream.e.v(0);
				int originY = stream.e.w(0);
				// Without subsampling, coordinates index the plane directly; otherwise they are
				// divided by the subsampling factors.
				if (subX == 1 && subY == 1)
				{
					for (uint x = x0; x < x1; x++)
					{
						for (uint y = y0; y < y1; y++)
						{
							int row = (int)(y * (long)width);
							int value = Clamp(plane[x - (long)originX, y - (long)originY] + offset0, min0, max0);
							bytes[row + x] = (byte)value;
						}
					}
					return;
				}
				for (uint x = x0; x < x1; x++)
				{
					for (uint y = y0; y < y1; y++)
					{
						int row = (int)(y * (long)width);
						int value = Clamp(plane[(x - (long)originX) / subX, (y - (long)originY) / subY] + offset0, min0, max0);
						bytes[row + x] = (byte)value;
					}
				}
				return;
			}

			// Three-component 8-bit output writes interleaved triples through the callback.
			int[] offsets = new int[3];
			int[] maxima = new int[3];
			offsets[0] = offset0;
			maxima[0] = max0;
			GetColourLimits(stream, bits, offsets, maxima);
			WriteColourComponents(stream, level, width, height, offsets, maxima, (index, red, green, blue) =>
			{
				bytes[index] = (byte)red;
				bytes[index + 1] = (byte)green;
				bytes[index + 2] = (byte)blue;
			});
			return;
		}

		if (bytes != null && bytesPerSample == 2)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int row = y * width;
					int value = Clamp(stream.q[0][level][0][x, y] + offset0, min0, max0);
					// Stores each value little-endian, low byte first.
					bytes[(row + x) * 2] = (byte)value;
					bytes[(row + x) * 2 + 1] = (byte)(value >> 8);
				}
			}
			return;
		}

		ushort[] words = destination as ushort[];
		if (words != null && args.Planes == 1)
		{
			// Iterates the scaled component bounds and subtracts left and top, so output starts at
			// index 0.
			for (int x = left; x < right; x++)
			{
				for (int y = top; y < bottom; y++)
				{
					int row = (y - top) * width - left;
					int value = Clamp(stream.q[0][level][0][x, y] + offset0, min0, max0);
					words[row + x] = (ushort)value;
				}
			}
			return;
		}

		if (words != null && args.Planes == 3)
		{
			int[] offsets = new int[3];
			int[] maxima = new int[3];
			offsets[0] = offset0;
			maxima[0] = max0;
			GetColourLimits(stream, bits, offsets, maxima);
			WriteColourComponents(stream, level, width, height, offsets, maxima, (index, red, green, blue) =>
			{
				words[index] = (ushort)red;
				words[index + 1] = (ushort)green;
				words[index + 2] = (ushort)blue;
			});
			return;
		}

		throw new NotImplementedException("Unsupported combination of bits and planes for JPEG 2000");
	}

	/// <summary>
	/// Applies the same signed/unsigned rule used for component 0 to components 1 and 2.
	/// </summary>
	private static void GetColourLimits(ByteStream stream, int[] bits, int[] offsets, int[] maxima)
	{
		for (int c = 1; c < 3; c++)
		{
			if (stream.e.aa(c))
			{
				offsets[c] = 0;
				maxima[c] = (1 << bits[c] - 1) - 1;
			}
			else
			{
				offsets[c] = 1 << stream.e.z(c) - 1;
				maxima[c] = (1 << bits[c]) - 1;
			}
		}
	}

	private static void WriteColourComponents(ByteStream stream, int level, int width, int height, int[] offsets, int[] maxima, Action<int, int, int, int> store)
	{
		// In interleaved mode the samples are used directly, with only offset and clamp applied.
		if (stream.f.aa() != PlanarMode.Planar)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					// Row-major RGB triples: pixel (x, y) starts at (y * width + x) * 3.
					int index = y * width * 3 + 3 * x;
					int red = Clamp(Sample(stream, 0, level, x, y) + offsets[0], 0, maxima[0]);
					int green = Clamp(Sample(stream, 1, level, x, y) + offsets[1], 0, maxima[1]);
					int blue = Clamp(Sample(stream, 2, level, x, y) + offsets[2], 0, maxima[2]);
					store(index, red, green, blue);
				}
			}
			return;
		}

		WaveletTransform transform = stream.f.ab();
		if (transform == default(WaveletTransform))
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int index = y * width * 3 + 3 * x;
					int luminance = Sample(stream, 0, level, x, y);
					int blueDifference = Sample(stream, 1, level, x, y);
					int redDifference = Sample(stream, 2, level, x, y);
					// Irreversible inverse: R = Y + 1.402 Cr, G = Y - 0.34413 Cb - 0.71414 Cr, B =
					// Y + 1.772 Cb, truncated toward zero.
					int red = (int)(luminance + redDifference * 1.402);
					int green = (int)(luminance - blueDifference * 0.34413 - redDifference * 0.71414);
					int blue = (int)(luminance + blueDifference * 1.772);
					red = Clamp(red + offsets[0], 0, maxima[0]);
					green = Clamp(green + offsets[1], 0, maxima[1]);
					blue = Clamp(blue + offsets[2], 0, maxima[2]);
					store(index, red, green, blue);
				}
			}
		}
		else if (transform == WaveletTransform.Reversible)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int index = y * width * 3 + 3 * x;
					int luminance = Sample(stream, 0, level, x, y);
					int blueDifference = Sample(stream, 1, level, x, y);
					int redDifference = Sample(stream, 2, level, x, y);
					// Shift binds after addition, so this is Y - floor((Cb + Cr) / 4); for example
					// Y = 100, Cb = 4, Cr = 8 gives G = 97, R = 105, B = 101.
					int green = luminance - (blueDifference + redDifference >> 2);
					int red = green + redDifference;
					int blue = green + blueDifference;
					red = Clamp(red + offsets[0], 0, maxima[0]);
					green = Clamp(green + offsets[0], 0, maxima[1]);
					blue = Clamp(blue + offsets[0], 0, maxima[2]);
					store(index, red, green, blue);
				}
			}
		}
	}

	private static int Sample(ByteStream stream, int component, int level, int x, int y)
	{
		// Divides coordinates by the component's subsampling factors, so a factor of 2 maps pixels
		// 0 and 1 to the same sample.
		return stream.q[component][level][0][x / stream.e.g[component], y / stream.e.l[component]];
	}

	private static int Clamp(int value, int min, int max)
	{
		// The maximum is checked first, so if min exceeds max the result is min.
		if (value >= max)
		{
			value = max;
		}
		if (value < min)
		{
			value = min;
		}
		return value;
	}

	protected PixelDecompressor()
	{

	}

	static PixelDecompressor()
	{
		status = 2;
	}

	public enum PlanarMode : byte
	{
		Interleaved,
		Planar,
	}
}
