using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

/// <summary>
/// Image-size header shared by encoder and decoder; Transfer moves the fields in one fixed order
/// for both directions, so layout changes must keep that order.
/// </summary>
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
			// Ceiling of the extent over the step, e.g. width 100, end 0, step 64 gives (99 / 64)
			// + 1 = 2. Decode rejects width <= originXEnd first, so the subtraction cannot wrap.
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

	public void Initialize(DicomDataSet A_0, BitPlaneCoder A_1, Jpeg2000CompressionOptions A_2)
	{
		codec = A_1;
		ComponentCount = (ushort)A_0.Planes;
		// Fixed part of the header plus three bytes per component, e.g. 3 components give 38 + 9 =
		// 47.
		headerLength = (ushort)(38 + ComponentCount * 3);
		flags = 0;
		// The step equals the full size, so the image is coded as a single tile.
		width = (stepX = (ushort)A_0.Size.Width);
		height = (stepY = (ushort)A_0.Size.Height);
		originXEnd = (originX = 0u);
		originYEnd = (blockOriginX = 0u);
		bitDepths = DicomHelpers.CreateByteArray(ComponentCount);
		steps = DicomHelpers.CreateByteArray(ComponentCount);
		blockSteps = DicomHelpers.CreateByteArray(ComponentCount);
		for (int num = 0; num < ComponentCount; num++)
		{
			// Stored as depth minus one; the top bit marks signed samples, e.g. 12 signed bits
			// give 11 + 128 = 139.
			bitDepths[num] = (byte)(A_0.BitsStored - 1);
			if (A_0.PixelRepresentation > 0)
			{
				bitDepths[num] += 128;
			}
			steps[num] = 1;
			blockSteps[num] = 1;
		}
	}

	public void Read(BitPlaneCoder A_0)
	{
		// Encode path writes the marker itself; the decode path expects the caller to have
		// consumed it already.
		A_0.WriteMarker(ChunkTag.Siz);
		Transfer(A_0, BitPlaneCoder.ProcessingMode.Write);
	}

	public void Write(BitPlaneCoder A_0)
	{
		codec = A_0;
		Transfer(A_0, BitPlaneCoder.ProcessingMode.Read);
	}

	public void Transfer(BitPlaneCoder A_0, BitPlaneCoder.ProcessingMode A_1)
	{
		codec.TransferUShort(ref headerLength, A_1);
		codec.TransferUShort(ref flags, A_1);
		codec.ReadUInt32Into(ref width, A_1);
		codec.ReadUInt32Into(ref height, A_1);
		codec.ReadUInt32Into(ref originX, A_1);
		codec.ReadUInt32Into(ref blockOriginX, A_1);
		codec.ReadUInt32Into(ref stepX, A_1);
		codec.ReadUInt32Into(ref stepY, A_1);
		codec.ReadUInt32Into(ref originXEnd, A_1);
		codec.ReadUInt32Into(ref originYEnd, A_1);
		codec.TransferUShort(ref ComponentCount, A_1);
		// Checks run before the per-component arrays are sized, so a zero step never reaches the
		// count properties.
		if (A_1 == BitPlaneCoder.ProcessingMode.Read)
		{
			if (stepX == 0 || stepY == 0 || width <= originXEnd || height <= originYEnd)
			{
				throw new InvalidDataException("Invalid JPEG 2000 image size header.");
			}
			bitDepths = DicomHelpers.CreateByteArray(ComponentCount);
			steps = DicomHelpers.CreateByteArray(ComponentCount);
			blockSteps = DicomHelpers.CreateByteArray(ComponentCount);
		}
		for (int num = 0; num < ComponentCount; num++)
		{
			codec.TransferByte(ref bitDepths[num], A_1);
			codec.TransferByte(ref steps[num], A_1);
			codec.TransferByte(ref blockSteps[num], A_1);
			// A zero sampling step would divide by zero in the per-component origin and end
			// getters.
			if (A_1 == BitPlaneCoder.ProcessingMode.Read && (steps[num] == 0 || blockSteps[num] == 0))
			{
				throw new InvalidDataException("Invalid JPEG 2000 component sampling.");
			}
		}
	}

	public int GetTileOriginX(int A_0)
	{
		return Resolution.CeilDivLong(originX, steps[A_0]);
	}

	public int GetTileOriginY(int A_0)
	{
		return Resolution.CeilDivLong(width, steps[A_0]);
	}

	public int GetTileEndX(int A_0)
	{
		return Resolution.CeilDivLong(blockOriginX, blockSteps[A_0]);
	}

	public int GetTileEndY(int A_0)
	{
		return Resolution.CeilDivLong(height, blockSteps[A_0]);
	}

	public int GetBlockOriginX(int A_0)
	{
		return Resolution.CeilDivLong(originX, steps[A_0]);
	}

	public int GetBlockEndX(int A_0)
	{
		return Resolution.CeilDivLong(blockOriginX, blockSteps[A_0]);
	}

	public int GetBlockOriginY(int A_0)
	{
		return Resolution.CeilDivLong(width, steps[A_0]);
	}

	public int GetBlockEndY(int A_0)
	{
		return Resolution.CeilDivLong(height, blockSteps[A_0]);
	}

	public int GetBitDepth(int A_0)
	{
		// Masks off the sign flag and undoes the minus-one storage.
		return (bitDepths[A_0] & 0x7F) + 1;
	}

	public bool IsSigned(int A_0)
	{
		return (bitDepths[A_0] & 0x80) > 0;
	}
}
