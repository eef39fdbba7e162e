/*
 * Holds the image size, tile grid and per-component sampling and bit depth for a JPEG 2000 Siz
 * segment. Initialize fills these from a DICOM data set as one tile that covers the whole image,
 * with unit sampling. Transfer moves the same fields in a fixed order through the stored coder. It
 * writes them after Read emits the Siz marker, and it reads and checks them when Write calls it.
 * The count properties and per-component getters derive grid sizes and extents from the stored
 * values.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

internal class Geometry2
{
	public ushort ComponentCount;

	private BitPlaneCoder codec;

	public ushort headerLength;

	public ushort flags;

	internal byte[] bitDepths;

	public uint originX;

	public byte[] steps;

	public uint width;

	public uint originXEnd;

	public uint stepX;

	public uint blockOriginX;

	public byte[] blockSteps;

	public uint height;

	public uint originYEnd;

	public uint stepY;

	public uint TileCountX
	{
		get
		{
			// Rounds up, so a partial tile still counts: width 512, originXEnd 0, stepX 512 gives
			// 511 / 512 + 1 = 1.
			return (width - originXEnd - 1) / stepX + 1;
		}
	}

	public uint TileCountY
	{
		get
		{
			return (height - originYEnd - 1) / stepY + 1;
		}
	}

	public uint CodeBlockCountX
	{
		get
		{
			return (width - originXEnd - 1) / stepX + 1;
		}
	}

	public uint CodeBlockCountY
	{
		get
		{
			return (height - originYEnd - 1) / stepY + 1;
		}
	}

	public void Initialize(DicomDataSet dataSet, BitPlaneCoder coder, Jpeg2000CompressionOptions options)
	{
		codec = coder;
		ComponentCount = (ushort)dataSet.Planes;
		// The length grows by three bytes for each component, so 3 components give 38 + 9 = 47.
		headerLength = (ushort)(38 + ComponentCount * 3);
		flags = 0;
		// Setting the tile step to the full image size yields a single tile in each direction.
		width = (stepX = (ushort)dataSet.Size.Width);
		height = (stepY = (ushort)dataSet.Size.Height);
		originXEnd = (originX = 0u);
		originYEnd = (blockOriginX = 0u);
		bitDepths = DicomHelpers.CreateByteArray(ComponentCount);
		steps = DicomHelpers.CreateByteArray(ComponentCount);
		blockSteps = DicomHelpers.CreateByteArray(ComponentCount);
		for (int component = 0; component < ComponentCount; component++)
		{
			// The low seven bits hold depth minus one and the top bit marks signed data, so 12
			// signed bits store 11 + 128 = 139.
			bitDepths[component] = (byte)(dataSet.BitsStored - 1);
			if (dataSet.PixelRepresentation > 0)
			{
				bitDepths[component] += 128;
			}
			steps[component] = 1;
			blockSteps[component] = 1;
		}
	}

	public void Read(BitPlaneCoder coder)
	{
		coder.WriteMarker(ChunkTag.Siz);
		Transfer(coder, BitPlaneCoder.ProcessingMode.Write);
	}

	public void Write(BitPlaneCoder coder)
	{
		// Transfer goes through the stored codec rather than its parameter, so the codec must be
		// set here before reading.
		codec = coder;
		Transfer(coder, BitPlaneCoder.ProcessingMode.Read);
	}

	public void Transfer(BitPlaneCoder coder, BitPlaneCoder.ProcessingMode mode)
	{
		// The call order here fixes the byte layout of the segment, and it is the same for reading
		// and writing.
		codec.TransferUShort(ref headerLength, mode);
		codec.TransferUShort(ref flags, mode);
		codec.ReadUInt32Into(ref width, mode);
		codec.ReadUInt32Into(ref height, mode);
		codec.ReadUInt32Into(ref originX, mode);
		codec.ReadUInt32Into(ref blockOriginX, mode);
		codec.ReadUInt32Into(ref stepX, mode);
		codec.ReadUInt32Into(ref stepY, mode);
		codec.ReadUInt32Into(ref originXEnd, mode);
		codec.ReadUInt32Into(ref originYEnd, mode);
		codec.TransferUShort(ref ComponentCount, mode);
		if (mode == BitPlaneCoder.ProcessingMode.Read)
		{
			// A zero step would divide by zero in the count properties, and width <= originXEnd
			// would make the unsigned subtraction there wrap around.
			if (stepX == 0 || stepY == 0 || width <= originXEnd || height <= originYEnd)
			{
				throw new InvalidDataException("Invalid JPEG 2000 image size header.");
			}
			// The arrays are reallocated to the component count just read, so the loop below stays
			// in bounds.
			bitDepths = DicomHelpers.CreateByteArray(ComponentCount);
			steps = DicomHelpers.CreateByteArray(ComponentCount);
			blockSteps = DicomHelpers.CreateByteArray(ComponentCount);
		}
		for (int component = 0; component < ComponentCount; component++)
		{
			codec.TransferByte(ref bitDepths[component], mode);
			codec.TransferByte(ref steps[component], mode);
			codec.TransferByte(ref blockSteps[component], mode);
			if (mode == BitPlaneCoder.ProcessingMode.Read && (steps[component] == 0 || blockSteps[component] == 0))
			{
				throw new InvalidDataException("Invalid JPEG 2000 component sampling.");
			}
		}
	}

	public int GetTileOriginX(int component)
	{
		return Resolution.CeilDivLong(originX, steps[component]);
	}

	public int GetTileOriginY(int component)
	{
		return Resolution.CeilDivLong(width, steps[component]);
	}

	public int GetTileEndX(int component)
	{
		return Resolution.CeilDivLong(blockOriginX, blockSteps[component]);
	}

	public int GetTileEndY(int component)
	{
		return Resolution.CeilDivLong(height, blockSteps[component]);
	}

	public int GetBlockOriginX(int component)
	{
		return Resolution.CeilDivLong(originX, steps[component]);
	}

	public int GetBlockEndX(int component)
	{
		return Resolution.CeilDivLong(blockOriginX, blockSteps[component]);
	}

	public int GetBlockOriginY(int component)
	{
		return Resolution.CeilDivLong(width, steps[component]);
	}

	public int GetBlockEndY(int component)
	{
		return Resolution.CeilDivLong(height, blockSteps[component]);
	}

	public int GetBitDepth(int component)
	{
		// Masks off the sign bit and adds one, so a stored 139 gives 12.
		return (bitDepths[component] & 0x7F) + 1;
	}

	public bool IsSigned(int component)
	{
		return (bitDepths[component] & 0x80) > 0;
	}
}
