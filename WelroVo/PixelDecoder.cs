/*
 * Turns decoded JPEG 2000 wavelet coefficients held by a BitPlaneCoder into a flat byte or ushort
 * pixel array. Decompress copies a previously supplied pixel buffer if there is one. Otherwise,
 * for synchronous requests, it decodes the tile, unless a JpipPixelLoader subclass decodes it
 * itself, and then calls DecodeSamples. DecodeSamples chooses a copy path by destination type,
 * bytes per sample and plane count, adds a per-component offset and clamps each sample to its bit
 * range. Three-component output goes through CopyColor, which can also invert an irreversible or
 * reversible color transform.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDecoder
{
	internal BitPlaneCoder Image;

	/// <summary>
	/// When non-null, Decompress and BestRequest use this array instead of Image and skip decoding
	/// entirely.
	/// </summary>
	private Array pixelBuffer;

	/// <summary>
	/// Static, so SetDefaultBits changes the value for every decoder at once; nothing here
	/// validates the value.
	/// </summary>
	private static int defaultBits = 2;

	public static int GetDefaultBits()
	{
		return defaultBits;
	}

	public static void SetDefaultBits(int value)
	{
		defaultBits = value;
	}

	internal abstract bool IsReady();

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
	/// Gives "RGB" only when SamplesPerPixel is present and converts to 3; a one-sample data set or
	/// a missing tag gives "".
	/// </summary>
	public string DecompressedPhotmetricInterpretation(DicomDataSet ds)
	{
		if (!ds[Keyword.SamplesPerPixel].Exists)
			return "";
		if (Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) != 3)
			return "";
		return "RGB";
	}

	public abstract DecompressStatus DecompressState(PixelRequest Request);

	/// <summary>
	/// The buffer copy takes priority and uses the buffer's length, so the destination must be at
	/// least that long. Asynchronous requests skip decoding and copy whatever coefficients Image
	/// already holds.
	/// </summary>
	public void Decompress(DecompressionArguments args)
	{
		if (pixelBuffer != null)
		{
			Array.Copy(pixelBuffer, args.DestinationArray, pixelBuffer.Length);
			return;
		}
		if (args.PixelRequest.Synchronous == RequestType.Synchronous)
		{
			JpipPixelLoader loader = this as JpipPixelLoader;
			if (loader == null || !loader.TryDecode(args.PixelRequest))
			{
				// Runs before the BitPlaneCoder decode so subclasses can clear their own state
				// first.
				OnReset();
				Image.DecodeTile(false, args.PixelRequest);
			}
		}
		DecodeSamples(Image, args, args.DestinationArray, args.PixelRequest);
	}

	public void SetPixelBuffer(Array value)
	{
		Image = null;
		pixelBuffer = value;
	}

	protected virtual void OnReset()
	{
	}

	/// <summary>
	/// The decode path turns the zoom into a resolution level, and the returned zoom is 1/2^level
	/// (level 2 gives 0.25). It is always Synchronous whatever Sync was; the buffer path keeps full
	/// resolution and the caller's Sync.
	/// </summary>
	public virtual PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
	{
		if (pixelBuffer != null)
		{
			return new PixelRequest(PixelRequest.UnitBounds, 1f, Sync, Frame, parent.Planes);
		}
		int level = Image.GetMinimumCodeLength(Zoom);
		return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << level), RequestType.Synchronous, Frame, Image.Layout.ComponentCount);
	}

	internal void DecodeSamples(BitPlaneCoder coder, DicomCodecBaseArguments args, Array destination, PixelRequest request)
	{
		// With no request the full-resolution level 0 is used.
		int level = 0;
		if (request != null)
			level = coder.GetMinimumCodeLength(request.Zoom);
		if (this is JpipPixelLoader)
			(this as JpipPixelLoader).SetTransferSyntax("CopyJ2KtoPixels r = " + level.ToString());

		// Extents are reduced by ceiling division at this scale; for example, width 513 with
		// origin 0 at level 1 gives 257 columns.
		int scale = 1 << level;
		int startColumn = Resolution.CeilDiv(coder.Layout.GetTileOriginX(0), scale);
		int endColumn = Resolution.CeilDiv(coder.Layout.GetTileOriginY(0), scale);
		int startRow = Resolution.CeilDiv(coder.Layout.GetTileEndX(0), scale);
		int endRow = Resolution.CeilDiv(coder.Layout.GetTileEndY(0), scale);
		// Rounds BitsAllocated up to whole bytes: 8 gives 1 and 12 gives 2.
		uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
		int columns = Resolution.CeilDivLong(coder.Layout.width, scale) - Resolution.CeilDivLong(coder.Layout.originX, scale);
		int rows = Resolution.CeilDivLong(coder.Layout.height, scale) - Resolution.CeilDivLong(coder.Layout.blockOriginX, scale);
		int lumaBits = coder.Layout.GetBitDepth(0);
		int cbBits = args.BitsStored;
		int crBits = args.BitsStored;
		// Chroma ranges are capped by BitsStored only for three planes with at least three bit
		// depths; otherwise they use BitsStored directly.
		if (args.Planes == 3 && coder.Layout.bitDepths.Length > 2)
		{
			cbBits = Math.Min(coder.Layout.GetBitDepth(1), args.BitsStored);
			crBits = Math.Min(coder.Layout.GetBitDepth(2), args.BitsStored);
		}

		int offset;
		int maxValue;
		int minValue;
		// Signed samples get no offset and range over ±2^(b-1), so 12 bits gives -2048..2047.
		// Unsigned samples get half the range added back, so 8 bits gives offset 128 and range
		// 0..255.
		if (coder.Layout.IsSigned(0))
		{
			offset = 0;
			maxValue = (1 << lumaBits - 1) - 1;
			minValue = -maxValue - 1;
		}
		else
		{
			offset = 1 << coder.Layout.GetBitDepth(0) - 1;
			maxValue = (1 << lumaBits) - 1;
			minValue = 0;
		}

		// Every component needs its subbands at this level before Coefficients[c][level][0] is
		// read below.
		for (int component = 0; component < coder.ComponentCount; component++)
		{
			coder.AllocateSubbands<int>(component, level, BitPlaneCoder.GetBandLength(coder.Component2, component), coder.Coefficients);
		}

		// Single-byte output; any image with more than one component goes to CopyColor instead.
		if (destination is byte[] && bytesPerSample == 1)
		{
			int xStep = coder.Layout.steps[0];
			int yStep = coder.Layout.blockSteps[0];
			byte[] pixels = destination as byte[];
			if (coder.Layout.ComponentCount != 1)
			{
				CopyColor(coder, level, destination, columns, rows, offset, maxValue, cbBits, crBits);
				return;
			}
			int[,] samples = coder.Coefficients[0][level][0];
			uint firstColumn = (uint)(coder.Layout.originX / scale);
			uint lastColumn = (uint)(coder.Layout.width / scale);
			uint firstRow = (uint)(coder.Layout.blockOriginX / scale);
			uint lastRow = (uint)(coder.Layout.height / scale);
			int originX = coder.Layout.GetTileOriginX(0);
			int originY = coder.Layout.GetTileEndX(0);
			// With unit steps coefficients map one to one. Otherwise each coefficient covers xStep
			// by yStep pixels, so with xStep 2 the pixels at offsets 0 and 1 from the origin both
			// read coefficient 0.
			if (xStep == 1 && yStep == 1)
			{
				for (uint x = firstColumn; x < lastColumn; x++)
				{
					for (uint y = firstRow; y < lastRow; y++)
					{
						int rowStart = (int)(y * columns);
						int value = samples[x - originX, y - originY] + offset;
						if (value > maxValue)
							value = maxValue;
						if (value < minValue)
							value = minValue;
						pixels[rowStart + x] = (byte)value;
					}
				}
				return;
			}
			for (uint x = firstColumn; x < lastColumn; x++)
			{
				for (uint y = firstRow; y < lastRow; y++)
				{
					int rowStart = (int)(y * columns);
					int value = samples[(x - originX) / xStep, (y - originY) / yStep] + offset;
					if (value > maxValue)
						value = maxValue;
					if (value < minValue)
						value = minValue;
					pixels[rowStart + x] = (byte)value;
				}
			}
			return;
		}

		// Only component 0 is written, two bytes per sample with the low byte first: 0x0312 is
		// stored as 0x12, 0x03.
		if (destination is byte[] && bytesPerSample == 2)
		{
			byte[] pixels = destination as byte[];
			for (int x = 0; x < columns; x++)
			{
				for (int y = 0; y < rows; y++)
				{
					int rowStart = y * columns;
					int value = coder.Coefficients[0][level][0][x, y] + offset;
					if (value > maxValue)
						value = maxValue;
					if (value < minValue)
						value = minValue;
					pixels[(rowStart + x) * 2] = (byte)value;
					pixels[(rowStart + x) * 2 + 1] = (byte)(value >> 8);
				}
			}
			return;
		}

		if (destination is ushort[] && args.Planes == 1)
		{
			ushort[] pixels = destination as ushort[];
			for (int x = startColumn; x < endColumn; x++)
			{
				for (int y = startRow; y < endRow; y++)
				{
					// Subtracting startRow and startColumn makes the first written sample land at
					// index 0.
					int rowStart = (y - startRow) * columns - startColumn;
					int value = coder.Coefficients[0][level][0][x, y] + offset;
					if (value > maxValue)
						value = maxValue;
					if (value < minValue)
						value = minValue;
					pixels[rowStart + x] = (ushort)value;
				}
			}
			return;
		}

		// Every other mix of array type and plane count throws; a ushort array with three planes
		// falls through to CopyColor.
		if (!(destination is ushort[]) || args.Planes != 3)
			throw new NotImplementedException("Unsupported combination of bits and planes for JPEG 2000");

		CopyColor(coder, level, destination, columns, rows, offset, maxValue, cbBits, crBits);
	}

	/// <summary>
	/// Writes interleaved triplets at y*columns*3 + 3x. The first sample uses the luma offset and
	/// maximum, the other two use their own chroma ranges, and a subsampled component is indexed by
	/// integer division by its step.
	/// </summary>
	private static void CopyColor(BitPlaneCoder coder, int level, Array destination, int columns, int rows, int offset, int maxValue, int cbBits, int crBits)
	{
		int cbOffset;
		int cbMax;
		int crOffset;
		int crMax;
		GetChromaRange(coder, 1, cbBits, out cbOffset, out cbMax);
		GetChromaRange(coder, 2, crBits, out crOffset, out crMax);
		var coefficients = coder.Coefficients;

		// Anything other than Planar is copied component by component with no color conversion.
		if (coder.Component.ColorSpace() != ComponentLayout.Planar)
		{
			for (int x = 0; x < columns; x++)
			{
				for (int y = 0; y < rows; y++)
				{
					int index = y * columns * 3;
					int first = coefficients[0][level][0][x / coder.Layout.steps[0], y / coder.Layout.blockSteps[0]] + offset;
					int second = coefficients[1][level][0][x / coder.Layout.steps[1], y / coder.Layout.blockSteps[1]] + cbOffset;
					int third = coefficients[2][level][0][x / coder.Layout.steps[2], y / coder.Layout.blockSteps[2]] + crOffset;
					Store(destination, index + 3 * x, Clamp(first, maxValue));
					Store(destination, index + 3 * x + 1, Clamp(second, cbMax));
					Store(destination, index + 3 * x + 2, Clamp(third, crMax));
				}
			}
			return;
		}

		int lumaStepX = coder.Layout.steps[0];
		int lumaStepY = coder.Layout.blockSteps[0];
		int cbStepX = coder.Layout.steps[1];
		int cbStepY = coder.Layout.blockSteps[1];
		int crStepX = coder.Layout.steps[2];
		int crStepY = coder.Layout.blockSteps[2];
		WaveletTransform transform = coder.Component.Wavelet();

		// Inverse YCbCr-to-RGB with fixed constants, applied before the offsets and truncated
		// toward zero. For example, luma 10, cb 0 and cr 10 give red (int)24.02 = 24.
		if (transform == WaveletTransform.Irreversible)
		{
			for (int x = 0; x < columns; x++)
			{
				for (int y = 0; y < rows; y++)
				{
					int index = y * columns * 3;
					int luma = coefficients[0][level][0][x / lumaStepX, y / lumaStepY];
					int cb = coefficients[1][level][0][x / cbStepX, y / cbStepY];
					int cr = coefficients[2][level][0][x / crStepX, y / crStepY];
					int red = (int)(luma + cr * 1.402);
					int green = (int)(luma - cb * 0.34413 - cr * 0.71414);
					int blue = (int)(luma + cb * 1.772);
					red += offset;
					green += cbOffset;
					blue += crOffset;
					Store(destination, index + 3 * x, Clamp(red, maxValue));
					Store(destination, index + 3 * x + 1, Clamp(green, cbMax));
					Store(destination, index + 3 * x + 2, Clamp(blue, crMax));
				}
			}
			return;
		}

		// Any other wavelet value leaves the destination unwritten.
		if (transform != WaveletTransform.Reversible)
			return;

		for (int x = 0; x < columns; x++)
		{
			for (int y = 0; y < rows; y++)
			{
				int index = y * columns * 3;
				int luma = coefficients[0][level][0][x / lumaStepX, y / lumaStepY];
				int cb = coefficients[1][level][0][x / cbStepX, y / cbStepY];
				int cr = coefficients[2][level][0][x / crStepX, y / crStepY];
				// Because + binds tighter than >>, this is (cb+cr)>>2, a floor division by 4. For
				// example, Y=100, Cb=4, Cr=8 gives G=97, R=105 and B=101.
				int green = luma - (cb + cr >> 2);
				int red = green + cr;
				int blue = green + cb;
				red += offset;
				green += offset;
				blue += offset;
				Store(destination, index + 3 * x, Clamp(red, maxValue));
				Store(destination, index + 3 * x + 1, Clamp(green, cbMax));
				Store(destination, index + 3 * x + 2, Clamp(blue, crMax));
			}
		}
	}

	/// <summary>
	/// Follows the luma rule, but the unsigned offset comes from this component's own bit depth
	/// while the maximum comes from the possibly capped bits. No minimum is returned, because Clamp
	/// floors at 0.
	/// </summary>
	private static void GetChromaRange(BitPlaneCoder coder, int component, int bits, out int offset, out int maxValue)
	{
		if (coder.Layout.IsSigned(component))
		{
			offset = 0;
			maxValue = (1 << bits - 1) - 1;
		}
		else
		{
			offset = 1 << coder.Layout.GetBitDepth(component) - 1;
			maxValue = (1 << bits) - 1;
		}
	}

	/// <summary>
	/// The floor is always 0, so negative values become 0 even for signed components.
	/// </summary>
	private static int Clamp(int value, int maxValue)
	{
		if (value > maxValue)
			value = maxValue;
		if (value < 0)
			value = 0;
		return value;
	}

	/// <summary>
	/// A byte array keeps only the low 8 bits; any array that is neither byte[] nor ushort[] fails
	/// the cast and throws InvalidCastException.
	/// </summary>
	private static void Store(Array destination, int index, int value)
	{
		byte[] bytes = destination as byte[];
		if (bytes != null)
			bytes[index] = (byte)value;
		else
			((ushort[])destination)[index] = (ushort)value;
	}

	/// <summary>
	/// Compared with the value returned by ColorSpace() to decide whether CopyColor converts color.
	/// </summary>
	public enum ComponentLayout : byte
	{
		Interleaved = 0,
		Planar = 1
	}
}
