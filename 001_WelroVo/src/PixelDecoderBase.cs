/*
 * Turns a decoded wavelet codestream into DICOM pixel arrays and keeps the finished array for
 * reuse. Decompress serves a cached array when one exists; otherwise, for synchronous requests, it
 * runs the ProcessDecompression hook and Codestream.w, then CopyJ2KtoPixels writes into the
 * caller's array. CopyJ2KtoPixels picks a copy path from the destination element type, the bytes
 * per sample and the plane count, and sends three-plane data through CopyColourPlanes. After a
 * full-area, synchronous, zoom 1 request, DecompressArray caches the destination and drops the
 * codestream, so later Decompress and BestRequest calls rely on the cache.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

/// <summary>
/// This is the base class for the wavelet pixel decoders.  The bulk of the functionality is found here.
/// </summary>
internal abstract class PixelDecoderBase
{
	/// <summary>
	/// The codestream being decoded.
	/// </summary>
	internal BitStream Codestream;

	/// <summary>
	/// Static, so a value set through DefaultOption is shared by every decoder instance.
	/// </summary>
	private static int defaultOption = 2;

	/// <summary>
	/// The byte array that will be the decompressed pixel data
	/// </summary>
	private System.Array ByteArray;

	public static int DefaultOption
	{
		get
		{
			return defaultOption;
		}
		set
		{
			defaultOption = value;
		}
	}

	/// <summary>
	/// Returns the maximum bits that this codec can handle
	/// </summary>
	public int MaximumBits
	{
		get
		{
			return 16;
		}
	}

	/// <summary>
	/// Indicates that this codec should apply planar config transforms.
	/// 
	/// If false then the Decompressed data should already be in the correct
	/// planar configuration.
	/// 
	/// </summary>
	public bool NeedsPlanarConfigTransform
	{
		get
		{
			return true;
		}
	}

	internal abstract bool SupportsProgressive();

	/// <summary>
	/// Yields "RGB" only when SamplesPerPixel exists and converts to 3; a missing tag or any other
	/// count yields an empty string.
	/// </summary>
	public string DecompressedPhotmetricInterpretation(DicomDataSet ds)
	{
		if (!ds[Keyword.SamplesPerPixel].Exists)
			return "";
		if (Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value)==3) 
			return "RGB";
		else
			return "";
	}

	public virtual WelroVo.Internal.PixelRequest BestRequest(float Zoom,RequestType Sync,DicomDataSet parent, int Frame)
	{
		// With a cached array the request is always full resolution with the caller's sync mode;
		// otherwise the zoom becomes 1/(1 << n) from Codestream.v, e.g. n = 2 gives 0.25, and the
		// request is forced synchronous.
		if (ByteArray!=null)
			return new PixelRequest(PixelRequest.agr,1.0f,Sync,Frame,parent.Planes);
		else
			return new PixelRequest(PixelRequest.agr,1.0f/(1<<Codestream.v(Zoom)),RequestType.Synchronous,Frame,Codestream.e.l);
	}

	/// <summary>
	/// Override this to do asynchronous decompression of a stream
	/// </summary>
	/// <param name="Request">A PixelRequest structure</param>
	/// <returns>DecompressStatus state</returns>
	public abstract DecompressStatus DecompressState(PixelRequest Request);

	/// <summary>
	/// Decompress a stream into the destination array.
	/// </summary>
	public void Decompress(DecompressionArguments args)
	{

		// This check must come first, because DecompressArray has set Codestream to null by the
		// time ByteArray is filled.
		if (ByteArray!=null) {
			// Copies ByteArray.Length elements, so the destination must be at least that long or
			// Array.Copy throws.
			System.Array.Copy(ByteArray,args.DestinationArray,ByteArray.Length);
			return;
		}

		if (args.PixelRequest.Synchronous == RequestType.Synchronous)
		{
			JpipPixelDecompressor jpip = this as JpipPixelDecompressor;
			// A JPIP decompressor with a waiting request skips this step, but the copy below still
			// runs on the codestream's current state.
			if (jpip == null || !jpip.HasWaitingRequest(args.PixelRequest))
			{
				ProcessDecompression();
				Codestream.w(false, args.PixelRequest);
			}
		}

		CopyJ2KtoPixels(Codestream,(DicomCodecBaseArguments)args,args.DestinationArray,args.PixelRequest);

		// Only a full-area, synchronous, unreduced result can serve every later request, so only
		// that case is cached.
		if (args.PixelRequest.Area == PixelRequest.agr && args.PixelRequest.Synchronous == RequestType.Synchronous && args.PixelRequest.Zoom == 1)
			DecompressArray(args.DestinationArray);
	}

	public void DecompressArray(System.Array DestinationArray) 
	{
		Codestream = null;
		this.ByteArray = DestinationArray;
	}

	protected virtual void ProcessDecompression()
	{

	}

	/// <summary>
	/// Decodes the codestream and copies the decoded components into an array
	/// </summary>
	/// <param name="j2kd">The codestream to decode</param>
	/// <param name="args">The arguments describing the destination pixels</param>
	/// <param name="DestArray">The destination array (byte[] or ushort[])</param>
	/// <param name="request">The pixel request</param>
	internal void CopyJ2KtoPixels(BitStream j2kd,DicomCodecBaseArguments args,System.Array DestArray,PixelRequest request)
	{
		int reduction = 0;
		if (request != null)
			reduction = j2kd.v(request.Zoom);

		JpipPixelDecompressor jpip = this as JpipPixelDecompressor;
		if (jpip != null)
			jpip.LogMessage("CopyJ2KtoPixels r = " + reduction.ToString());

		// Each reduction level halves the size, e.g. reduction 2 gives scale 4.
		int scale = 1 << reduction;
		int left = TileComponent.al(j2kd.e.v(0), scale);
		int right = TileComponent.al(j2kd.e.x(0), scale);
		int top = TileComponent.al(j2kd.e.w(0), scale);
		int bottom = TileComponent.al(j2kd.e.y(0), scale);
		// Bytes per sample, rounded up: 8 bits gives 1, 12 or 16 bits give 2.
		uint samples = (uint)((args.BitsAllocated+7)/8);
		int width = TileComponent.al((long)j2kd.e.d, scale) - TileComponent.al((long)j2kd.e.f, scale);
		int height = TileComponent.al((long)j2kd.e.e, scale) - TileComponent.al((long)j2kd.e.g, scale);

		int add = 0;
		int bits0 = Math.Min(j2kd.e.z(0), args.BitsStored);
		int bits1 = args.BitsStored;
		int bits2 = args.BitsStored;
		if (args.Planes == 3)
		{
			bits1 = Math.Min(j2kd.e.z(1), args.BitsStored);
			bits2 = Math.Min(j2kd.e.z(2), args.BitsStored);
		}

		int max0, min0;
		// Signed data keeps a range centred on zero, e.g. bits0 = 8 gives -128..127; unsigned data
		// is shifted up by half its range, e.g. z(0) = 8 gives add = 128 and a range of 0..255.
		// Subtraction binds tighter than <<, so 1 << bits0 - 1 is 1 << (bits0 - 1).
		if (j2kd.e.aa(0))
		{
			add = 0;
			max0 = (1 << bits0 - 1) - 1;
			min0 = -max0 - 1;
		}
		else
		{
			add = 1 << j2kd.e.z(0) - 1;
			max0 = (1 << bits0) - 1;
			min0 = 0;
		}

		// Runs for every component before the copy loops below, which read
		// j2kd.q[component][reduction][0].
		for (int component = 0; component < j2kd.af(); component++)
			j2kd.v<int>(component, reduction, j2kd.v(j2kd.l, component), j2kd.q);

		byte[] bA = DestArray as byte[];
		ushort[] uA = DestArray as ushort[];

		if (bA != null && samples == 1)
		{
			int xSub = j2kd.e.n[0];
			int ySub = j2kd.e.o[0];
			if (j2kd.e.l == 1)
			{
				int[,] pixels = j2kd.q[0][reduction][0];
				uint x0 = (uint)((long)j2kd.e.f / scale);
				uint x1 = (uint)((long)j2kd.e.d / scale);
				uint y0 = (uint)((long)j2kd.e.g / scale);
				uint y1 = (uint)((long)j2kd.e.e / scale);
				int originX = j2kd.e.v(0);
				int originY = j2kd.e.w(0);

				// Without subsampling the source index is the position minus the origin; otherwise
				// that difference is divided by the subsampling factor.
				if (xSub == 1 && ySub == 1)
				{
					for (uint x = x0; x < x1; x++)
					{
						for (uint y = y0; y < y1; y++)
						{
							// Destination rows are width elements apart, indexed by absolute x and
							// y.
							int row = (int)(y * width);
							int pix = Clamp(pixels[(long)x - originX, (long)y - originY] + add, min0, max0);
							bA[row + (long)x] = (byte)pix;
						}
					}
				}
				else
				{
					for (uint x = x0; x < x1; x++)
					{
						for (uint y = y0; y < y1; y++)
						{
							int row = (int)(y * width);
							int pix = Clamp(pixels[((long)x - originX) / xSub, ((long)y - originY) / ySub] + add, min0, max0);
							bA[row + (long)x] = (byte)pix;
						}
					}
				}
			}
			else
			{
				CopyColourPlanes(j2kd, reduction, width, height, add, max0, bits1, bits2, bA, null);
			}
			return;
		}

		if (bA != null && samples == 2)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int row = y * width;
					int pix = Clamp(j2kd.q[0][reduction][0][x, y] + add, min0, max0);
					// Low byte first, then high byte: 0x0123 is stored as 0x23, 0x01.
					bA[(row + x) * 2] = (byte)pix;
					bA[(row + x) * 2 + 1] = (byte)(pix >> 8);
				}
			}
			return;
		}

		if (uA != null && args.Planes == 1)
		{
			for (int x = left; x < right; x++)
			{
				for (int y = top; y < bottom; y++)
				{
					// Subtracting top and left puts the pixel at (left, top) at index 0.
					int row = (y - top) * width - left;
					int pix = Clamp(j2kd.q[0][reduction][0][x, y] + add, min0, max0);
					uA[row + x] = (ushort)pix;
				}
			}
			return;
		}

		if (uA != null && args.Planes == 3)
		{
			CopyColourPlanes(j2kd, reduction, width, height, add, max0, bits1, bits2, null, uA);
			return;
		}

		// Any other pairing, such as a ushort array with two planes or an array of another element
		// type, ends here.
		throw new NotImplementedException("Unsupported combination of bits and planes for JPEG 2000");
	}

	/// <summary>
	/// Copies three decoded components into interleaved pixels, applying the
	/// inverse colour transform where the codestream asks for one.
	/// </summary>
	private static void CopyColourPlanes(BitStream j2kd, int reduction, int width, int height, int add, int max0, int bits1, int bits2, byte[] bA, ushort[] uA)
	{
		int add1, max1, add2, max2;
		GetComponentRange(j2kd, 1, bits1, out add1, out max1);
		GetComponentRange(j2kd, 2, bits2, out add2, out max2);

		// The colour transform applies only in Alternate mode, and then only Irreversible or
		// Reversible is handled; any other value returns with nothing written.
		bool transformColour = j2kd.f.aa() == ComponentMode.Alternate;
		WaveletTransform transform = WaveletTransform.Irreversible;
		if (transformColour)
		{
			transform = j2kd.f.ab();
			if (transform != WaveletTransform.Irreversible && transform != WaveletTransform.Reversible)
				return;
		}

		int xSub0 = j2kd.e.n[0];
		int ySub0 = j2kd.e.o[0];
		int xSub1 = j2kd.e.n[1];
		int ySub1 = j2kd.e.o[1];
		int xSub2 = j2kd.e.n[2];
		int ySub2 = j2kd.e.o[2];

		for (int x = 0; x < width; x++)
		{
			for (int y = 0; y < height; y++)
			{
				// Output is interleaved, three values per pixel, and each subsampled component is
				// read at x and y divided by its own factor.
				int offset = y * width * 3 + 3 * x;
				int c0 = j2kd.q[0][reduction][0][x / xSub0, y / ySub0];
				int c1 = j2kd.q[1][reduction][0][x / xSub1, y / ySub1];
				int c2 = j2kd.q[2][reduction][0][x / xSub2, y / ySub2];

				int red, green, blue;
				if (!transformColour)
				{
					red = c0 + add;
					green = c1 + add1;
					blue = c2 + add2;
				}
				else if (transform == WaveletTransform.Irreversible)
				{
					// Casting to int truncates toward zero before the offset is added.
					red = (int)(c0 + c2 * 1.402) + add;
					green = (int)(c0 - c1 * 0.34413 - c2 * 0.71414) + add1;
					blue = (int)(c0 + c1 * 1.772) + add2;
				}
				else
				{
					// Addition binds tighter than >>, and >> on int rounds down, so c0 = 100, c1 =
					// 8, c2 = -4 gives green 99, red 95 + add and blue 107 + add.
					green = c0 - (c1 + c2 >> 2);
					red = green + c2 + add;
					blue = green + c1 + add;
					green += add;
				}

				// The lower bound is 0 here whether or not the component is signed.
				red = Clamp(red, 0, max0);
				green = Clamp(green, 0, max1);
				blue = Clamp(blue, 0, max2);

				if (bA != null)
				{
					bA[offset] = (byte)red;
					bA[offset + 1] = (byte)green;
					bA[offset + 2] = (byte)blue;
				}
				else
				{
					uA[offset] = (ushort)red;
					uA[offset + 1] = (ushort)green;
					uA[offset + 2] = (ushort)blue;
				}
			}
		}
	}

	/// <summary>
	/// Applies the same signed and unsigned rule as component 0 in CopyJ2KtoPixels.
	/// </summary>
	private static void GetComponentRange(BitStream j2kd, int component, int bits, out int add, out int max)
	{
		if (j2kd.e.aa(component))
		{
			add = 0;
			max = (1 << bits - 1) - 1;
		}
		else
		{
			add = 1 << j2kd.e.z(component) - 1;
			max = (1 << bits) - 1;
		}
	}

	/// <summary>
	/// The upper bound is checked first, so when min exceeds max the result is min.
	/// </summary>
	private static int Clamp(int value, int min, int max)
	{
		if (value >= max)
			value = max;
		if (value < min)
			value = min;
		return value;
	}

	/// <summary>
	/// In CopyColourPlanes only Alternate turns on the inverse colour transform.
	/// </summary>
	public enum ComponentMode : byte
	{
		Default = 0,
		Alternate = 1,
	}
}
