using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

/// <summary>
/// State of the JPEG 2000 codestream, and the byte and packet-header bit input and output.
/// </summary>
internal partial class BitPlaneCoder
{
	public enum ProcessingMode
	{
		Read,
		Write
	}

	private readonly DicomDataSet dataSet;
	public Kind Header;
	private Stream stream;
	internal Jpeg2000CompressionOptions compressionOptions;
	public Geometry2 Layout;
	public Band Component;
	public Band[] Components;
	public Band2 CurrentBand;
	public Band2[] Bands;
	public NamedBlock Coder;
	public CounterRecord Context;
	public TileDataCodec CurrentPrecinct;
	public Resolution Component2;
	public Resolution[] tiles;
	public int[][][][,] Coefficients;
	public float[][][][,] Coefficients2;
	internal int bitsStored;
	// Set for lossy and JPIP output: the passes are then spread over the quality layers by rate.
	internal bool isInitialized;
	private readonly DateTime startTime = DateTime.Now;
	// Packet-header bits: the byte being read or written and the bits left in it.
	private int bitBuffer;
	private int bitCount;
	private bool pastEnd;

	internal void SetStream(Stream value)
	{
		stream = value;
		pastEnd = false;
	}

	public long GetStreamLength()
	{
		return stream.Length;
	}

	/// <summary>
	/// Creates the tiles of the image-size header, row by row, and the per-component coding style
	/// and quantization slots.
	/// </summary>
	private void AllocateTiles()
	{
		tiles = new Resolution[Layout.TileCountX * Layout.TileCountY];
		for (int index = 0; index < tiles.Length; index++)
		{
			tiles[index] = new Resolution(this, index, Layout);
		}
		Components = new Band[Layout.ComponentCount];
		Bands = new Band2[Layout.ComponentCount];
	}

	public void ReadUInt32Into(ref uint value, ProcessingMode mode)
	{
		if (mode == ProcessingMode.Read)
		{
			// Big-endian, like ReadUInt16.
			value = (uint)(stream.ReadByte() << 24 | stream.ReadByte() << 16 | stream.ReadByte() << 8 | stream.ReadByte());
		}
		else
		{
			WriteUInt32(value);
		}
	}

	public void WriteUInt32(uint value)
	{
		stream.WriteByte((byte)(value >> 24));
		stream.WriteByte((byte)(value >> 16));
		stream.WriteByte((byte)(value >> 8));
		stream.WriteByte((byte)value);
	}

	internal void WriteUInt32At(long offset, uint value)
	{
		long position = stream.Position;
		stream.Position = offset;
		WriteUInt32(value);
		stream.Position = position;
	}

	/// <summary>
	/// Mirrors index into [start, end) with period 2 * (end - start - 1); end - start must exceed
	/// 1. For start 2, end 6 and index 7 this gives 3.
	/// </summary>
	internal int MirrorIndex(int index, int start, int end)
	{
		int period = 2 * (end - start - 1);
		int offset = index - start + period * 8;
		return start + Math.Min(offset % period, period - offset % period);
	}

	/// <summary>
	/// Ends the packet-header bits: reading (true) skips the byte stuffed after a final 0xFF, and
	/// writing (false) writes out the bits still held, such as the one bit of an empty packet.
	/// </summary>
	internal void WriteFlag(bool reading)
	{
		if (!reading)
		{
			FlushBitBuffer();
			return;
		}
		if (bitBuffer == 0xFF)
		{
			stream.ReadByte();
		}
		bitCount = 0;
		bitBuffer = 0;
	}

	/// <summary>
	/// Reads one packet-header bit, most significant first. A byte after 0xFF holds 7 bits.
	/// </summary>
	public int ReadBit()
	{
		if (bitCount == 0)
		{
			bitCount = bitBuffer == 0xFF ? 7 : 8;
			bitBuffer = stream.ReadByte();
			if (bitBuffer < 0)
			{
				pastEnd = true;
				bitBuffer = 0;
			}
		}
		bitCount--;
		return bitBuffer >> bitCount & 1;
	}

	public int ReadBits(int count)
	{
		int value = 0;
		for (int index = 0; index < count; index++)
		{
			value = value << 1 | ReadBit();
		}
		return value;
	}

	/// <summary>
	/// Reads bits until one equals bit, and returns how many others came first.
	/// </summary>
	public int CountMatchingBits(int bit)
	{
		int count = 0;
		while (ReadBit() != bit && !pastEnd)
		{
			count++;
		}
		return count;
	}

	public bool IsEndOfStream()
	{
		return pastEnd;
	}

	public void WriteBitToBuffer(int bit)
	{
		if (bitCount == 0)
		{
			stream.WriteByte((byte)bitBuffer);
			bitCount = bitBuffer == 0xFF ? 7 : 8;
			bitBuffer = 0;
		}
		bitCount--;
		bitBuffer |= (bit & 1) << bitCount;
	}

	public void WriteBit(bool bit)
	{
		WriteBitToBuffer(bit ? 1 : 0);
	}

	public void WriteBits(int value, int count)
	{
		for (int index = count - 1; index >= 0; index--)
		{
			WriteBitToBuffer(value >> index & 1);
		}
	}

	/// <summary>
	/// Writes count bits that differ from end, then end, as CountMatchingBits reads them.
	/// </summary>
	public void WriteRun(int count, int end)
	{
		for (int index = 0; index < count; index++)
		{
			WriteBitToBuffer(1 - end);
		}
		WriteBitToBuffer(end);
	}

	/// <summary>
	/// Writes the last header byte, and a stuffed zero byte after 0xFF, so a header never ends on
	/// 0xFF.
	/// </summary>
	public void FlushBitBuffer()
	{
		if (bitCount < 8)
		{
			stream.WriteByte((byte)bitBuffer);
			if (bitBuffer == 0xFF)
			{
				stream.WriteByte(0);
			}
		}
		bitBuffer = 0;
		bitCount = 8;
	}
}
