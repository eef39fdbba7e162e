/*
 * Reads and writes a JPEG-style marker stream for the codec subclasses built on this abstract
 * class. On the read side, ReadNextMarker pulls marker codes from dataStream and hands each to a
 * segment reader, which fills shared header state: frame size, sampling factors, quantization and
 * Huffman tables, and scan selectors. At a scan header it either stops (header only) or hands over
 * to the subclass's ProcessEntropyData, which reads bits through FillBitBuffer and the
 * DecodeSymbol/DecodeRun helpers. On the write side, headers and Huffman-coded bits are packed in
 * bitBuffer and flushed a byte at a time into a pooled staging buffer, which WriteMemory copies to
 * outStream. The constructor overload decides which side is set up.
 */
using System;
using System.Buffers;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

internal abstract partial class JpegCodec : IDisposable
{
	#region ByteSource

	private delegate byte ByteSource();

	#endregion

	#region JpegMarker enum

	/// <summary>
	/// Each value is the code byte that follows a 0xFF prefix, and ReadNextMarker casts a raw
	/// stream byte to this type. Some names share a value (EndOfImage and EndOfCodestream are both
	/// 217). Invalid is 256, which no byte cast can produce.
	/// </summary>
	internal enum JpegMarker
	{
		StartOfCodestream = 79,
		StartOfTile = 144,
		StartOfData = 147,
		EndOfImage = 217,
		ImageAndTileSize = 81,
		CodingStyleDefault = 82,
		CodingStyleComponent = 83,
		RegionOfInterest = 94,
		QuantizationDefault = 92,
		QuantizationComponent = 93,
		ProgressionOrderChange = 95,
		TilePartLengths = 85,
		PacketLengthsMain = 87,
		PacketLengthsTile = 88,
		PackedHeadersMain = 96,
		PackedHeadersTile = 97,
		StartOfPacket = 145,
		EndOfPacketHeader = 146,
		CodestreamComment = 100,
		Baseline = 192,
		Progressive = 193,
		ProgressiveDct = 194,
		Lossless = 195,
		DifferentialSequential = 197,
		DifferentialProgressive = 198,
		DifferentialLossless = 199,
		JpegExtension = 200,
		ArithmeticSequential = 201,
		ArithmeticProgressive = 202,
		ArithmeticLossless = 203,
		ArithmeticDifferentialSequential = 205,
		ArithmeticDifferentialProgressive = 206,
		ArithmeticDifferentialLossless = 207,
		DefineHuffmanTable = 196,
		DefineArithmeticConditioning = 204,
		Restart0 = 208,
		Restart1 = 209,
		Restart2 = 210,
		Restart3 = 211,
		Restart4 = 212,
		Restart5 = 213,
		Restart6 = 214,
		Restart7 = 215,
		StartOfImage = 216,
		EndOfCodestream = 217,
		StartOfScan = 218,
		DefineQuantizationTable = 219,
		DefineNumberOfLines = 220,
		DefineRestartInterval = 221,
		DefineHierarchicalProgression = 222,
		ExpandReference = 223,
		App0 = 224,
		App1 = 225,
		App2 = 226,
		App3 = 227,
		App4 = 228,
		App5 = 229,
		App6 = 230,
		App7 = 231,
		App8 = 232,
		App9 = 233,
		App10 = 234,
		App11 = 235,
		App12 = 236,
		App13 = 237,
		App14 = 238,
		App15 = 239,
		Extension0 = 240,
		Extension13 = 253,
		Comment = 254,
		StartOfFrameLS = 247,
		LSParameters = 248,
		Temporary = 1,
		Invalid = 256,
	}

	#endregion

	#region Protected fields

	/// <summary>
	/// Four slots indexed by the 4-bit table id; ReadHuffmanTables throws for ids of 4 or more.
	/// </summary>
	protected HuffmanTable[] dcTables = new HuffmanTable[4];
	protected bool adobeFound;
	/// <summary>
	/// 32-bit window. When reading, the next unconsumed bits sit at the top; when writing, pending
	/// output bits are gathered from the top down.
	/// </summary>
	protected uint bitBuffer;
	/// <summary>
	/// Read-side shift for the next stream byte. It starts at 24 so the first byte lands in the top
	/// 8 bits, and FillBitBuffer loads bytes while it stays positive.
	/// </summary>
	protected int bitPosition = 24;
	/// <summary>
	/// Write-side count of pending bits in bitBuffer, left below 8 after each write.
	/// </summary>
	protected int bitCount;
	protected byte[] componentIds;
	protected byte[] horizontalFactors;
	protected byte[] verticalFactors;
	protected byte[] quantSelectors;
	internal string colorSpace;
	protected byte[] scanComponentIds;
	protected HuffmanTable[] acTables = new HuffmanTable[4];
	protected bool frameDefined;
	/// <summary>
	/// Set by ParseMarkerSegment and written back by WriteFrameHeader as the frame marker.
	/// </summary>
	internal JpegMarker currentMarker;
	protected byte[] inputBytes;
	protected Stream dataStream;
	protected ushort[] inputWords;
	protected bool scanStarted;
	protected int spareIndex;
	internal byte componentCount;
	internal byte spectralStart;
	internal byte spectralEnd;
	internal byte successiveHigh;
	internal byte successiveLow;
	internal byte planeCount;
	protected byte[] sourceBytes;
	protected ushort[] sourceWords;
	private readonly BinaryWriter outStream;
	protected byte precision;
	protected byte maxHorizontalFactor;
	protected byte maxVerticalFactor;
	/// <summary>
	/// Quantization tables indexed by the id in the low nibble of each table's leading byte.
	/// </summary>
	protected QuantizationTable[] components = new QuantizationTable[4];
	protected bool restartPending;
	protected bool transformFlag;
	protected ushort restartInterval;
	protected byte[] dcTableSelectors;
	protected byte[] acTableSelectors;
	private readonly WriteBehaviours behaviours;
	internal ushort imageHeight;
	internal ushort imageWidth;
	/// <summary>
	/// Staging buffer of 65535 bytes rented in the write constructor; sharedBytesCount is the
	/// number of bytes pending in it.
	/// </summary>
	private readonly byte[] sharedBytes;
	private int sharedBytesCount;

	/// <summary>
	/// Comment segment texts in stream order, filled while reading and written back by
	/// WriteComments.
	/// </summary>
	public StringCollection comments = new StringCollection();

	#endregion

	#region Constructors

	/// <summary>
	/// Read-side setup: input is kept as a byte array when it is one, otherwise as a ushort array
	/// (null if it is neither); behaviours is not stored.
	/// </summary>
	protected JpegCodec(Stream outStream, Array input, ReadBehaviours behaviours)
	{
		this.dataStream = outStream;

		byte[] bytes = input as byte[];
		if (bytes != null)
		{
			this.sourceBytes = bytes;
			return;
		}

		this.sourceWords = input as ushort[];
	}

	/// <summary>
	/// Write-side setup: rents the staging buffer, which Dispose returns to the pool, and wraps the
	/// output stream in a BinaryWriter.
	/// </summary>
	protected JpegCodec(Array input, Stream outStream, WriteBehaviours behaviours)
	{
		this.sharedBytes = ArrayPool<byte>.Shared.Rent(65535);
		this.sharedBytesCount = 0;
		this.outStream = new BinaryWriter(outStream);
		byte[] temp = input as byte[];
		if (temp != null)
		{
			this.inputBytes = temp;
		}
		else
		{
			this.inputWords = input as ushort[];
		}

		this.behaviours = behaviours;
	}

	#endregion

	#region Protected abstract

	/// <summary>
	/// Called by ReadNextMarker once a scan header has been read and the bit window refilled; it
	/// consumes the scan's entropy-coded data.
	/// </summary>
	protected abstract void ProcessEntropyData();

	protected abstract void ProcessEntropyByte(byte value);

	/// <summary>
	/// Frame markers this codec accepts; ValidateMarker checks incoming frame markers against this
	/// list.
	/// </summary>
	protected abstract JpegMarker[] ByteArrayFactory();

	#endregion

	#region Protected methods

	protected virtual void ReadRestartMarker()
	{
	}

	protected virtual void ReadApp14Segment()
	{
	}

	/// <summary>
	/// Reads an application segment's body and sets scanStarted only when that body is at least 6
	/// bytes long and starts with the ASCII letters JFIF.
	/// </summary>
	protected virtual void ReadSegment(JpegMarker marker)
	{
		ushort length = (ushort)(this.ReadUInt16() - 2);
		// When tolerance is switched on, the body can be cut short at an embedded marker so that
		// marker is read next.
		length = this.LocateNextMarker(this.dataStream, length);

		byte[] data = new byte[length];
		this.dataStream.Read(data, 0, length);

		if (length < 6)
		{
			return;
		}

		// JFIF identifier
		if (data[0] != 'J' || data[1] != 'F' || data[2] != 'I' || data[3] != 'F')
		{
			return;
		}

		this.scanStarted = true;
	}

	/// <summary>
	/// Sets adobeFound when the body is at least 12 bytes and starts with "Adobe", and sets
	/// transformFlag when the byte at offset 11 is zero.
	/// </summary>
	protected virtual void ReadAdobeSegment()
	{
		ushort length = this.ReadUInt16();
		byte[] data = new byte[length - 2];
		this.dataStream.Read(data, 0, length - 2);

		if (data.Length < 12)
		{
			return;
		}

		if (data[0] != 'A' || data[1] != 'd' || data[2] != 'o' || data[3] != 'b' || data[4] != 'e')
		{
			return;
		}

		this.transformFlag = data[11] == 0;
		this.adobeFound = true;
	}

	protected virtual void SkipSegmentBody()
	{
	}

	protected virtual void DetectChromaSubsampling()
	{
	}

	protected virtual void ReadFrameHeader()
	{
		this.frameDefined = true;
	}

	/// <summary>
	/// A quantization segment can hold several tables, read until the stream reaches the end given
	/// by the length field. Each table byte has precision in the high nibble and id in the low
	/// nibble, so 0x11 is a precision-1 table for slot 1. The loop ends only once the position
	/// passes end, so building QuantizationTable from the stream must advance it.
	/// </summary>
	protected virtual void ReadComponentTables()
	{
		ushort length = this.ReadUInt16();
		long end = this.dataStream.Position + length - 2L;

		while (this.dataStream.Position < end)
		{
			int value = this.dataStream.ReadByte();
			byte tablePrecision = (byte)(value >> 4);
			byte tableId = (byte)(value & 15);
			if (tableId >= this.components.Length)
			{
				throw new InvalidDataException();
			}

			QuantizationTable table = new QuantizationTable(this.dataStream, tablePrecision);
			this.components[tableId] = table;
		}
	}

	/// <summary>
	/// The length field is read and dropped; only the interval is kept.
	/// </summary>
	protected virtual void ReadRestartSegment()
	{
		this.ReadUInt16(); // segment length
		this.restartInterval = this.ReadUInt16();
	}

	/// <summary>
	/// Reads the component count, then per component an id and a byte whose high nibble selects the
	/// DC table and low nibble the AC table. Then come spectral start, spectral end, and a byte
	/// split into high and low approximation bits. It returns false when the length comes back as
	/// 0, which LocateNextMarker reports for a marker right after the segment.
	/// </summary>
	protected virtual bool ReadScanHeader()
	{
		ushort length = this.ReadUInt16();
		length = this.LocateNextMarker(this.dataStream, length);

		if (length == 0)
		{
			return false;
		}

		this.componentCount = (byte)this.dataStream.ReadByte();
		this.scanComponentIds = DicomHelpers.CreateByteArray(this.componentCount);
		this.dcTableSelectors = DicomHelpers.CreateByteArray(this.componentCount);
		this.acTableSelectors = DicomHelpers.CreateByteArray(this.componentCount);

		for (int n = 0; n < this.componentCount; n++)
		{
			this.scanComponentIds[n] = (byte)this.dataStream.ReadByte();

			byte b = (byte)this.dataStream.ReadByte();

			this.dcTableSelectors[n] = (byte)(b >> 4);
			this.acTableSelectors[n] = (byte)(b & 15);
		}

		this.spectralStart = (byte)this.dataStream.ReadByte();
		this.spectralEnd = (byte)this.dataStream.ReadByte();

		byte approximation = (byte)this.dataStream.ReadByte();
		this.successiveHigh = (byte)(approximation >> 4);
		this.successiveLow = (byte)(approximation & 15);

		// Scan data starts right after the header, so the bit window is refilled from this
		// position.
		this.ResetBitBuffer();
		return true;
	}

	/// <summary>
	/// Unless the SkipSOFMarkerCheck setting is nonzero, the marker must be in the subclass's list.
	/// Then it reads precision, height, width and plane count, then three bytes per plane, tracking
	/// the largest sampling factors.
	/// </summary>
	protected virtual void ParseMarkerSegment(JpegMarker marker)
	{
		if (DicomGlobal.GetRegWord("SkipSOFMarkerCheck", 0) == 0)
		{
			this.ValidateMarker(marker);
		}

		this.currentMarker = marker;
		this.ReadUInt16(); // segment length

		this.precision = (byte)this.dataStream.ReadByte();
		this.imageHeight = this.ReadUInt16();
		this.imageWidth = this.ReadUInt16();
		this.planeCount = (byte)this.dataStream.ReadByte();

		this.componentIds = DicomHelpers.CreateByteArray(this.planeCount);
		this.horizontalFactors = DicomHelpers.CreateByteArray(this.planeCount);
		this.verticalFactors = DicomHelpers.CreateByteArray(this.planeCount);
		this.quantSelectors = DicomHelpers.CreateByteArray(this.planeCount);

		this.maxHorizontalFactor = 0;
		this.maxVerticalFactor = 0;

		for (int n = 0; n < this.planeCount; n++)
		{
			this.componentIds[n] = (byte)this.dataStream.ReadByte();

			byte b = (byte)this.dataStream.ReadByte();

			this.horizontalFactors[n] = (byte)(b >> 4);
			this.verticalFactors[n] = (byte)(b & 15);
			this.quantSelectors[n] = (byte)this.dataStream.ReadByte();

			this.maxHorizontalFactor = Math.Max(this.maxHorizontalFactor, this.horizontalFactors[n]);
			this.maxVerticalFactor = Math.Max(this.maxVerticalFactor, this.verticalFactors[n]);
		}

		// colorSpace is derived only for three planes; any factor pattern not matched below leaves
		// it unchanged.
		if (this.horizontalFactors.Length != 3 || this.verticalFactors.Length != 3)
		{
			return;
		}

		// Example: plane bytes 0x21, 0x11, 0x11 give horizontal factors 2,1,1 and vertical 1,1,1,
		// which matches the YBR_FULL_422 case below.
		if (this.horizontalFactors[0] == 1 && this.horizontalFactors[1] == 1 && this.horizontalFactors[2] == 1 &&
			this.verticalFactors[0] == 1 && this.verticalFactors[1] == 1 && this.verticalFactors[2] == 1)
		{
			this.colorSpace = "YBR_FULL";
			return;
		}

		if (this.horizontalFactors[0] == 2 && this.horizontalFactors[1] == 1 && this.horizontalFactors[2] == 1 &&
			this.verticalFactors[0] == 1 && this.verticalFactors[1] == 1 && this.verticalFactors[2] == 1)
		{
			this.colorSpace = "YBR_FULL_422";
			return;
		}

		if (this.horizontalFactors[0] == 2 && this.horizontalFactors[1] == 1 && this.horizontalFactors[2] == 1 &&
			this.verticalFactors[0] == 2 && this.verticalFactors[1] == 1 && this.verticalFactors[2] == 1)
		{
			this.colorSpace = "YBR_PARTIAL_420";
		}
	}

	/// <summary>
	/// Throws DicomException carrying the marker value when the marker is not in the subclass's
	/// accepted list.
	/// </summary>
	protected virtual void ValidateMarker(JpegMarker marker)
	{
		if (!this.ByteArrayFactory().Contains(marker))
		{
			throw new DicomException(732, (long)marker);
		}
	}

	protected virtual void ReadComment()
	{
		// There may be multiple jpeg comments
		this.comments.Add(this.GetComment());
	}

	/// <summary>
	/// Each table starts with a byte whose high nibble is the class and low nibble the id. Then
	/// come 16 counts of codes per length, stored in counts[1..16] with counts[0] left zero, then
	/// as many symbol bytes as those counts add up to.
	/// </summary>
	protected virtual void ReadHuffmanTables()
	{
		ushort length = this.ReadUInt16();
		long end = this.dataStream.Position + length - 2L;

		while (this.dataStream.Position < end)
		{
			byte value = (byte)this.dataStream.ReadByte();
			int tableClass = value >> 4;
			int tableId = value & 15;

			if (tableId >= this.acTables.Length || tableId >= this.dcTables.Length)
			{
				throw new DicomException(740);
			}

			byte[] counts = DicomHelpers.CreateByteArray(17L);
			this.dataStream.Read(counts, 1, 16);

			int total = 0;
			for (int i = 1; i < 17; i++)
			{
				total += counts[i];
			}

			// Each table on its own is compared against the whole body; for example, a body of 100
			// bytes allows at most 83 symbols.
			if (counts.Length + total > length - 2)
			{
				throw new DicomException(740);
			}

			byte[] symbols = DicomHelpers.CreateByteArray(total);
			this.dataStream.Read(symbols, 0, total);

			// Class 0 lands in acTables and any other class in dcTables, both through
			// SetHuffmanTable and through the branch below, which writes the same slot again.
			this.SetHuffmanTable(tableClass == 0, tableId, counts, symbols);

			if (tableClass != 0)
			{
				this.dcTables[tableId] = HuffmanTable.Intern(counts, symbols, true);
			}
			else
			{
				this.acTables[tableId] = HuffmanTable.Intern(counts, symbols, false);
			}
		}
	}

	/// <summary>
	/// Big-endian: the first byte is the high byte. At end of stream both reads give -1, which
	/// yields 65279.
	/// </summary>
	protected ushort ReadUInt16()
	{
		return (ushort)(this.dataStream.ReadByte() * 256 + this.dataStream.ReadByte());
	}

	/// <summary>
	/// The top 16 bits of the window index the table. LookupTotalBits gives the bits the entry
	/// takes, code and extra bits together; up to 16, they are consumed and the precomputed
	/// FastLookup value returned. Longer entries go to DecodeLongSymbol.
	/// </summary>
	protected ushort DecodeSymbol(HuffmanTable table)
	{
		uint index = this.bitBuffer >> 16;
		byte totalBits = table.LookupTotalBits[index];
		if (totalBits <= 16)
		{
			this.FillBitBuffer(totalBits);
			return table.FastLookup[index];
		}

		return this.DecodeLongSymbol(table, (ushort)index, totalBits);
	}

	/// <summary>
	/// Same lookup with no long-entry fallback: consumes LookupTotalBits bits and returns
	/// FastLookup.
	/// </summary>
	protected ushort ReadSymbol(HuffmanTable table)
	{
		uint index = this.bitBuffer >> 16;
		this.FillBitBuffer(table.LookupTotalBits[index]);
		return table.FastLookup[index];
	}

	/// <summary>
	/// The looked-up symbol's high nibble is the run and its low nibble the count of extra bits
	/// after the code. For symbol 0x23 with a 5-bit code, run is 2 and the 3 extra bits are taken
	/// at shift 32 - 5 - 3 = 24. A value below CodeBases[size] gets CodeOffsets[size] added, then
	/// code and extra bits are consumed together.
	/// </summary>
	protected short DecodeRun(HuffmanTable table, out byte run)
	{
		ushort index = (ushort)(this.bitBuffer >> 16);
		byte codeLength = table.LookupBitLengths[index];
		byte symbol = table.LookupSymbols[index];
		run = (byte)(symbol >> 4);
		byte size = (byte)(symbol & 15);

		ushort value = (ushort)((this.bitBuffer >> (32 - codeLength - size)) & HuffmanTable.CodeMasks[size]);
		if (value < HuffmanTable.CodeBases[size])
		{
			value += HuffmanTable.CodeOffsets[size];
		}

		this.FillBitBuffer(codeLength + size);
		return (short)value;
	}

	/// <summary>
	/// Widens the byte to 16 bits, setting the high byte to all ones when bit 7 is set. So
	/// 0x80..0xFF become 0xFF80..0xFFFF, the 16-bit pattern of the same signed byte.
	/// </summary>
	protected void WriteHuffmanSymbol(HuffmanTable table, byte symbol)
	{
		ushort value = symbol;
		if (value >= 128)
		{
			value |= 65280;
		}

		this.WriteHuffmanCode(table, value);
	}

	/// <summary>
	/// ExpandBuffer maps the value to its category, which is also its count of extra bits. The
	/// category's code is written, then, except for category 16, the value's low bits. Values above
	/// 32768 first lose CodeOffsets[category], mirroring the offset added when decoding.
	/// </summary>
	protected void WriteHuffmanCode(HuffmanTable table, ushort value)
	{
		byte category = HuffmanTable.ExpandBuffer[value];
		this.WriteBitsStuffed(table.Codes[category], table.CodeLengths[category]);

		if (category == 16)
		{
			return;
		}

		if (value > 32768)
		{
			value -= HuffmanTable.CodeOffsets[category];
		}

		this.WriteBits(value, category);
	}

	protected void WriteHuffmanRun(HuffmanTable table, ushort value, byte run)
	{
		byte category = HuffmanTable.ExpandBuffer[value];
		// The run goes in the high nibble and the category in the low one, so run 2 with category
		// 3 selects entry 0x23.
		byte index = (byte)(category + (run << 4));
		this.WriteBitsStuffed(table.Codes[index], table.CodeLengths[index]);

		if (value > 32768)
		{
			value -= HuffmanTable.CodeOffsets[category];
		}

		this.WriteBitsStuffed(value, category);
	}

	/// <summary>
	/// Places the masked value just below the pending bits, counted from the top, then flushes each
	/// complete top byte; a flushed 0xFF is followed by 0x00 so it cannot read as a marker.
	/// Example: with 3 bits pending, 7 new bits go to bits 28..22, giving 10 pending, so one byte
	/// is flushed and 2 bits remain.
	/// </summary>
	protected void WriteBits(ushort value, byte count)
	{
		this.bitBuffer |= (uint)(value & HuffmanTable.ValueMasks[count]) << (32 - this.bitCount - count);
		this.bitCount += count;

		while (this.bitCount >= 8)
		{
			byte b = (byte)(this.bitBuffer >> 24);
			this.AppendByte(b);
			if (b == 255)
			{
				this.AppendByte(0);
			}

			this.bitBuffer <<= 8;
			this.bitCount -= 8;
		}
	}

	/// <summary>
	/// Same packing and 0xFF stuffing as WriteBits, but masked with CodeMasks instead of
	/// ValueMasks.
	/// </summary>
	protected void WriteBitsStuffed(ushort value, byte count)
	{
		this.bitBuffer |= (uint)(value & HuffmanTable.CodeMasks[count]) << (32 - this.bitCount - count);
		this.bitCount += count;

		while (this.bitCount >= 8)
		{
			byte b = (byte)(this.bitBuffer >> 24);
			this.AppendByte(b);
			if (b == 255)
			{
				this.AppendByte(0);
			}

			this.bitBuffer <<= 8;
			this.bitCount -= 8;
		}
	}

	/// <summary>
	/// Completes a partial last byte with the low 8 - bitCount bits of value, so 5 pending bits get
	/// 3 bits of padding and the byte is flushed.
	/// </summary>
	protected void EmitBits(ushort value)
	{
		if (this.bitCount > 0)
		{
			this.WriteBitsStuffed(value, (byte)(8 - this.bitCount));
		}
	}

	/// <summary>
	/// Consumes the next two stream bytes and restarts bit reading after them.
	/// </summary>
	protected void SkipSegment(int count)
	{
		this.dataStream.ReadByte();
		this.dataStream.ReadByte();
		this.ResetBitBuffer();
	}

	/// <summary>
	/// Refills from empty. With bitPosition 24 and no shift, FillBitBuffer loads bytes at shifts
	/// 24, 16 and 8, leaving the top 24 bits filled and bitPosition at 0.
	/// </summary>
	protected void ResetBitBuffer()
	{
		this.bitPosition = 24;
		this.bitBuffer = 0u;
		this.FillBitBuffer(0);
	}

	/// <summary>
	/// Frequency tally by category for building a table; CountSymbolRun tallies the combined
	/// run/category index that WriteHuffmanRun uses.
	/// </summary>
	protected void CountSymbol(int[] counts, ushort value)
	{
		byte category = HuffmanTable.ExpandBuffer[value];
		counts[category]++;
	}

	protected void CountSymbolRun(int[] counts, ushort value, byte run)
	{
		byte index = (byte)(HuffmanTable.ExpandBuffer[value] + (run << 4));
		counts[index]++;
	}

	protected void WriteByte(byte value)
	{
		this.AppendByte(value);
	}

	protected void WriteWord(ushort value)
	{
		this.AppendByte((byte)(value >> 8));
		this.AppendByte((byte)(value & 255));
	}

	/// <summary>
	/// The length word is written only when nonzero, so segment-less markers such as start and end
	/// of image pass 0.
	/// </summary>
	protected void WriteMarkerHeader(JpegMarker code, int length)
	{
		this.WriteByte((byte)255);
		this.WriteByte((byte)code);
		if (length != 0)
		{
			this.WriteWord((ushort)length);
		}
	}

	protected virtual void WriteFrameHeader()
	{
		// Length is 2 for itself, plus 1 for precision, 2 for height, 2 for width and 1 for plane
		// count, plus 3 per plane; three planes give 17.
		this.WriteMarkerHeader(this.currentMarker, 8 + this.planeCount * 3);
		this.WriteByte(this.precision);
		this.WriteWord(this.imageHeight);
		this.WriteWord(this.imageWidth);
		this.WriteByte(this.planeCount);

		for (int n = 0; n < this.planeCount; n++)
		{
			this.WriteByte(this.componentIds[n]);
			this.WriteByte((byte)((this.horizontalFactors[n] << 4) + this.verticalFactors[n]));
			this.WriteByte(this.quantSelectors[n]);
		}
	}

	protected virtual void WriteScanHeader(byte first, byte last)
	{
		// Covers components first..last inclusive; length is 6 plus 2 per component, so first 0
		// and last 2 give 3 components and length 12.
		this.WriteMarkerHeader(JpegMarker.StartOfScan, 6 + (last - first + 1) * 2);
		this.WriteByte((byte)(last - first + 1));

		for (int n = first; n <= last; n++)
		{
			this.WriteByte(this.scanComponentIds[n]);
			this.WriteByte((byte)((this.dcTableSelectors[n] << 4) + this.acTableSelectors[n]));
		}

		this.WriteByte(this.spectralStart);
		this.WriteByte(this.spectralEnd);
		this.WriteByte((byte)((this.successiveHigh << 4) + this.successiveLow));
	}

	protected virtual void WriteQuantizationTables()
	{
		// Starts at 2 for the length field. Each present table adds one id byte plus 64 values of
		// one byte at precision 0 or two bytes otherwise, so a precision-1 table adds 129.
		ushort length = 2;
		foreach (QuantizationTable table in this.components)
		{
			if (table != null)
			{
				length += (ushort)(65 + 64 * table.Precision);
			}
		}

		this.WriteMarkerHeader(JpegMarker.DefineQuantizationTable, length);

		for (int i = 0; i < 4; i++)
		{
			QuantizationTable table = this.components[i];
			if (table == null)
			{
				continue;
			}

			this.WriteByte((byte)((table.Precision << 4) + i));

			if (table.Precision != 0)
			{
				byte[] values = DicomHelpers.CreateByteArray(128L);
				for (int j = 0; j < 64; j++)
				{
					// 16-bit values are stored big-endian.
					values[j * 2] = (byte)(table.Values[j] >> 8);
					values[j * 2 + 1] = (byte)(table.Values[j] & 255);
				}

				this.SegmentBuffer(values, 0, 128);
			}
			else
			{
				byte[] values = DicomHelpers.CreateByteArray(64L);
				for (int j = 0; j < 64; j++)
				{
					values[j] = (byte)table.Values[j];
				}

				this.SegmentBuffer(values, 0, 64);
			}
		}
	}

	protected virtual void WriteHuffmanTables()
	{
		// All present tables go in one segment, AC then DC for each slot 0..3, and each adds its
		// class/id byte and 16 counts (17) plus its symbols.
		int length = 2;
		for (byte i = 0; i < 4; i++)
		{
			HuffmanTable table = this.acTables[i];
			if (table != null)
			{
				length += 17 + table.CountSymbols();
			}

			table = this.dcTables[i];
			if (table != null)
			{
				length += 17 + table.CountSymbols();
			}
		}

		this.WriteMarkerHeader(JpegMarker.DefineHuffmanTable, length);

		for (byte i = 0; i < 4; i++)
		{
			HuffmanTable table = this.acTables[i];
			if (table != null)
			{
				this.WriteByte(i);
				this.SegmentBuffer(table.CodeLengthCounts, 1, 16);
				this.SegmentBuffer(table.SymbolValues, 0, table.CountSymbols());
			}

			table = this.dcTables[i];
			if (table != null)
			{
				// DC tables carry class 1 in the high nibble (16 + id) and AC tables class 0,
				// which is how ReadHuffmanTables sorts them back.
				this.WriteByte((byte)(16 + i));
				// Counts are stored from index 1, so entries 1..16 are written.
				this.SegmentBuffer(table.CodeLengthCounts, 1, 16);
				this.SegmentBuffer(table.SymbolValues, 0, table.CountSymbols());
			}
		}
	}

	protected void WriteComments()
	{
		// The start-of-image marker goes out first, before any comment segments.
		this.WriteStartOfImage();

		if (this.behaviours.OmitJpegComments)
		{
			return;
		}

		foreach (string comment in this.comments)
		{
			this.WriteComment(comment);
		}
	}

	protected void WriteEndOfScan(bool pad)
	{
		// Padding checks the parity of the bytes still staged, adding one 0xFF when that count is
		// odd.
		if (pad && (this.sharedBytesCount & 1) == 1)
		{
			this.WriteByte((byte)255);
		}

		// Ends with the EndOfImage marker and flushes all staged bytes to outStream.
		this.WriteMarkerHeader(JpegMarker.EndOfImage, 0);
		this.WriteMemory();
	}

	protected void AppendByte(byte value)
	{
		// Flushes first when the next byte would reach 65535, so at most 65534 bytes are staged.
		if (this.sharedBytesCount + 1 >= 65535)
		{
			this.WriteMemory();
		}

		this.sharedBytes[this.sharedBytesCount++] = value;
	}

	#endregion

	#region Internal methods

	internal virtual void FillBitBuffer(int count)
	{
		// Consumes count bits by shifting the window left, then loads stream bytes into the freed
		// low part while bitPosition is positive. After that at least 24 bits are valid. Example:
		// consuming 10 bits from the refilled state sets bitPosition to 10, loads bytes at shifts
		// 10 and 2, and ends at -6 with 30 valid bits.
		this.bitBuffer <<= count;
		this.bitPosition += count;

		while (this.bitPosition > 0)
		{
			int value = this.dataStream.ReadByte();
			// 0xFF then 0x00 is a single data byte 0xFF. 0xFF then anything else is a marker: both
			// bytes are stepped back over and zero bits are fed in their place, so the marker
			// stays for the next marker read.
			if (value == 255 && this.dataStream.ReadByte() != 0)
			{
				// A marker: step back so that it is read again
				this.dataStream.Position -= 2L;
				value = 0;
			}

			this.bitBuffer += (uint)(value << this.bitPosition);
			this.bitPosition -= 8;
		}
	}

	#endregion

	#region Public methods

	public void SetHuffmanTable(bool acTable, int index, byte[] counts, byte[] symbols)
	{
		// The table is built with the DC flag set to the opposite of acTable.
		HuffmanTable table = HuffmanTable.Intern(counts, symbols, !acTable);
		if (acTable)
		{
			this.acTables[index] = table;
		}
		else
		{
			this.dcTables[index] = table;
		}
	}

	/// <summary>
	/// Read the marker stream until a frame is complete or a scan is reached.
	/// </summary>
	public bool ReadNextMarker(bool headerOnly)
	{
		// Bytes are read one at a time and every 0xFF is skipped, so any other byte is taken as a
		// marker code. It returns true once frameDefined is set after a step, or right after a
		// scan header when headerOnly. It returns false on the ProgressiveDct code and throws at
		// end of stream.
		while (true)
		{
			int value = this.dataStream.ReadByte();
			if (value == -1)
			{
				throw new EndOfStreamException();
			}

			byte code = (byte)value;
			if (code == 255)
			{
				continue;
			}

			// Dispatch goes by the byte's numeric value, and bytes with no case are passed over as
			// the loop reads on.
			JpegMarker marker = (JpegMarker)code;

			switch (marker)
			{
				case JpegMarker.Temporary:
					this.ReadApp14Segment();
					break;

				case JpegMarker.StartOfCodestream:
				case JpegMarker.Baseline:
				case JpegMarker.Progressive:
				case JpegMarker.Lossless:
				case JpegMarker.DifferentialSequential:
				case JpegMarker.DifferentialProgressive:
				case JpegMarker.DifferentialLossless:
				case JpegMarker.ArithmeticSequential:
				case JpegMarker.ArithmeticProgressive:
				case JpegMarker.ArithmeticLossless:
				case JpegMarker.ArithmeticDifferentialSequential:
				case JpegMarker.ArithmeticDifferentialProgressive:
				case JpegMarker.ArithmeticDifferentialLossless:
				case JpegMarker.StartOfFrameLS:
					this.ParseMarkerSegment(marker);
					break;

				case JpegMarker.ProgressiveDct:
					return false;

				case JpegMarker.DefineHuffmanTable:
					this.ReadHuffmanTables();
					break;

				case JpegMarker.JpegExtension:
					this.ReadApp0Segment();
					break;

				case JpegMarker.DefineArithmeticConditioning:
					this.ReadApp1Segment();
					break;

				case JpegMarker.Restart0:
					this.ReadRestartMarker();
					break;

				case JpegMarker.Restart1:
					this.ReadApp2Segment();
					break;

				case JpegMarker.Restart2:
					this.ReadDnlSegment();
					break;

				case JpegMarker.Restart3:
					this.ReadApp3Segment();
					break;

				case JpegMarker.Restart4:
					this.ReadApp4Segment();
					break;

				case JpegMarker.Restart5:
					this.ReadApp5Segment();
					break;

				case JpegMarker.Restart6:
					this.ReadApp6Segment();
					break;

				case JpegMarker.Restart7:
					this.ReadApp7Segment();
					break;

				case JpegMarker.StartOfImage:
					this.SkipSegmentBody();
					break;

				// Code 217 reaches ReadFrameHeader, which sets frameDefined and so ends the loop
				// with true.
				case JpegMarker.EndOfImage:
					this.ReadFrameHeader();
					break;

				// A scan header that ReadScanHeader rejects is passed over. Otherwise, unless
				// headerOnly, the subclass decodes the scan, and the frame counts as done only
				// when that scan covered every plane.
				case JpegMarker.StartOfScan:
					if (!this.ReadScanHeader())
					{
						break;
					}

					if (headerOnly)
					{
						return true;
					}

					this.ProcessEntropyData();

					if (this.componentCount == this.planeCount)
					{
						this.frameDefined = true;
					}

					break;

				case JpegMarker.DefineQuantizationTable:
					this.ReadComponentTables();
					break;

				case JpegMarker.DefineNumberOfLines:
					this.ReadApp8Segment();
					break;

				case JpegMarker.DefineRestartInterval:
					this.ReadRestartSegment();
					break;

				case JpegMarker.DefineHierarchicalProgression:
					this.ReadApp9Segment();
					break;

				case JpegMarker.ExpandReference:
					this.ReadApp10Segment();
					break;

				case JpegMarker.App0:
				case JpegMarker.App1:
				case JpegMarker.App2:
				case JpegMarker.App3:
				case JpegMarker.App4:
				case JpegMarker.App5:
				case JpegMarker.App6:
				case JpegMarker.App7:
				case JpegMarker.App8:
				case JpegMarker.App9:
				case JpegMarker.App10:
				case JpegMarker.App11:
				case JpegMarker.App12:
				case JpegMarker.App13:
				case JpegMarker.App15:
					// Every App code except App14 goes to ReadSegment; App14 goes to
					// ReadAdobeSegment.
					this.ReadSegment(marker);
					break;

				case JpegMarker.App14:
					this.ReadAdobeSegment();
					break;

				case JpegMarker.Extension0:
					this.ReadApp12Segment();
					break;

				case JpegMarker.LSParameters:
					this.DetectChromaSubsampling();
					break;

				case JpegMarker.Extension13:
					this.ReadApp13Segment();
					break;

				case JpegMarker.Comment:
					this.ReadComment();
					break;
			}

			if (this.frameDefined)
			{
				return true;
			}
		}
	}

	/// <summary>
	/// Sets header fields for writing from a data set, with all planes in one scan. Precision is
	/// the stored bit depth for the lossless and LS codecs; otherwise it is 12 when more than 8
	/// bits are stored and 8 otherwise, so 10 stored bits give 12.
	/// </summary>
	public void LoadFromDataSet(DicomDataSet dataSet)
	{
		Size size = dataSet.Size;
		this.imageWidth = (ushort)size.Width;
		this.imageHeight = (ushort)size.Height;
		this.componentCount = this.planeCount = (byte)dataSet.Planes;

		if (this is JpegLosslessDecoder || this is JpegLSCodec)
		{
			this.precision = (byte)dataSet.BitsStored;
		}
		else
		{
			this.precision = (byte)(dataSet.BitsStored > 8 ? 12 : 8);
		}
	}

	/// <summary>
	/// Returns the staging buffer when one was rented (the read constructor leaves it null), then
	/// disposes both streams.
	/// </summary>
	public void Dispose()
	{
		if (this.sharedBytes != null && this.sharedBytes.Any())
		{
			ArrayPool<byte>.Shared.Return(this.sharedBytes, false);
		}

		this.dataStream?.Dispose();
		this.outStream?.Dispose();
	}

	#endregion

	#region Public static methods

	/// <summary>
	/// Walks an in-memory image from offset 2, past its first two bytes, segment by segment until
	/// it meets one of the listed frame codes. It returns null when a position does not hold 0xFF.
	/// Example: an App0 segment of length 16 at offset 2 moves the position to 2 + 16 + 2 = 20.
	/// </summary>
	public static JpegMarker? FindMarker(byte[] buffer)
	{
		if (buffer.Length < 2)
		{
			return null;
		}

		int i = 2;

		JpegMarker[] codes =
		{
			JpegMarker.Baseline, JpegMarker.Progressive, JpegMarker.ProgressiveDct, JpegMarker.Lossless,
			JpegMarker.DifferentialSequential, JpegMarker.DifferentialProgressive, JpegMarker.DifferentialLossless,
			JpegMarker.ArithmeticSequential, JpegMarker.ArithmeticProgressive, JpegMarker.ArithmeticLossless,
			JpegMarker.ArithmeticDifferentialSequential, JpegMarker.ArithmeticDifferentialProgressive,
			JpegMarker.ArithmeticDifferentialLossless
		};

		while (true)
		{
			if (buffer[i] != 255)
			{
				return null;
			}

			JpegMarker code = (JpegMarker)buffer[i + 1];
			if (codes.Contains(code))
			{
				return code;
			}

			// Skip this segment
			i += (buffer[i + 2] << 8) + buffer[i + 3] + 2;

			// Stops when fewer than five bytes remain from the new position, so the next step's
			// reads at i..i+3 stay in the buffer.
			if (i <= 2 || i >= buffer.Length - 4)
			{
				return null;
			}
		}
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Acts only when the TolerateFaultyJpegMarkers setting is at least 1. It peeks at the body and
	/// returns the offset of the first 0xFF followed by a code CheckMarker accepts; length 20 with
	/// 0xFF 0xDA at offsets 12 and 13 returns 12. If the match needs the byte after the body, it
	/// returns 0. The position is restored, so callers read the body themselves.
	/// </summary>
	private ushort LocateNextMarker(Stream stream, ushort length)
	{
		// Some scanners write faulty markers inside segments
		if (DicomGlobal.GetRegWord("TolerateFaultyJpegMarkers", 0) < 1)
		{
			return length;
		}

		ushort result = length;
		long position = stream.Position;
		byte[] buffer = new byte[length];
		stream.Read(buffer, 0, length);

		for (ushort index = 0; index < length; index++)
		{
			if (buffer[index] != 255)
			{
				continue;
			}

			if (index + 1 >= length)
			{
				byte next = (byte)stream.ReadByte();
				if (this.CheckMarker(next))
				{
					return 0;
				}

				continue;
			}

			if (this.CheckMarker(buffer[index + 1]))
			{
				result = index;
				break;
			}
		}

		stream.Position = position;
		return result;
	}

	/// <summary>
	/// Accepts only the codes named StartOfImage, App1, Baseline, DefineQuantizationTable,
	/// DefineHuffmanTable and StartOfScan.
	/// </summary>
	private bool CheckMarker(byte marker)
	{
		if (marker == (byte)JpegMarker.StartOfImage ||
			marker == (byte)JpegMarker.App1 ||
			marker == (byte)JpegMarker.Baseline ||
			marker == (byte)JpegMarker.DefineQuantizationTable ||
			marker == (byte)JpegMarker.DefineHuffmanTable)
		{
			return true;
		}

		return marker == (byte)JpegMarker.StartOfScan;
	}

	/// <summary>
	/// For entries longer than 16 bits, size comes from LookupSymbols. Up to 24 bits fit the
	/// refilled window, so the extra bits are the low size bits of the totalBits prefix. Beyond
	/// that, it consumes all but size + 1 bits, refills, takes the low size bits of the next size +
	/// 1, then consumes those. Values below CodeBases[size] get CodeOffsets[size] added, as in
	/// DecodeRun.
	/// </summary>
	private ushort DecodeLongSymbol(HuffmanTable table, ushort index, byte totalBits)
	{
		byte size = table.LookupSymbols[index];

		if (totalBits <= 24)
		{
			ushort value = (ushort)((this.bitBuffer >> (32 - totalBits)) & HuffmanTable.ValueMasks[size]);
			if (value < HuffmanTable.CodeBases[size])
			{
				value += HuffmanTable.CodeOffsets[size];
			}

			this.FillBitBuffer(totalBits);
			return value;
		}

		this.FillBitBuffer(totalBits - size - 1);
		ushort extra = (ushort)((this.bitBuffer >> (32 - size - 1)) & HuffmanTable.ValueMasks[size]);
		if (extra < HuffmanTable.CodeBases[size])
		{
			extra += HuffmanTable.CodeOffsets[size];
		}

		this.FillBitBuffer(size + 1);
		return extra;
	}

	private string GetComment()
	{
		// Body length is the length field minus its own two bytes; ASCII decoding turns bytes
		// above 127 into '?'.
		ushort length = (ushort)(this.ReadUInt16() - 2);

		byte[] bytes = new byte[length];
		this.dataStream.Read(bytes, 0, length);

		return Encoding.ASCII.GetString(bytes);
	}

	private void WriteStartOfImage()
	{
		this.WriteMarkerHeader(JpegMarker.StartOfImage, 0);
	}

	private void WriteComment(string comment)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(comment);
		// Uses the character count plus 2; ASCII encoding gives one byte per character, so this
		// matches the bytes written.
		ushort length = (ushort)(2 + (ushort)comment.Length);
		this.WriteMarkerHeader(JpegMarker.Comment, length);
		this.SegmentBuffer(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Writes up to count bytes of buffer from start, copying through LINQ; a shorter buffer writes
	/// what it has.
	/// </summary>
	private void SegmentBuffer(byte[] buffer, int start, int count)
	{
		if (start > 0)
		{
			buffer = buffer.Skip(start).ToArray();
		}

		this.Write(buffer.Length > count ? buffer.Take(count).ToArray() : buffer);
	}

	private void Write(byte[] buffer)
	{
		// chunk is the smaller of the array length and 65535; the staged bytes are flushed first
		// when adding a chunk would reach that limit.
		int chunk = Math.Min(buffer.Length, 65535);
		int offset = 0;
		int remaining = buffer.Length;

		while (remaining > 0)
		{
			if (this.sharedBytesCount + chunk >= 65535)
			{
				this.WriteMemory();
			}

			Array.Copy(buffer, offset, this.sharedBytes, this.sharedBytesCount, chunk);
			this.sharedBytesCount += chunk;
			offset += chunk;
			remaining -= chunk;
		}
	}

	/// <summary>
	/// Sends the staged bytes to outStream and resets the count, so the buffer is reused from its
	/// start.
	/// </summary>
	private void WriteMemory()
	{
		if (this.sharedBytesCount > 0)
		{
			this.outStream.Write(this.sharedBytes, 0, this.sharedBytesCount);
		}

		this.sharedBytesCount = 0;
	}

	#endregion
}
