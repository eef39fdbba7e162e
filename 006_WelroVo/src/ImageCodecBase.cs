/*
 * Reads and writes JPEG streams at the level of markers, segment headers and entropy-coded bits,
 * shared by concrete codecs that supply DecodeSamples and EncodeComponent. On the read side,
 * ParseNextMarker pulls marker codes from inputStream and sends each one to a parser that fills
 * the frame, scan, quantization and Huffman fields; a start-of-scan then runs DecodeSamples unless
 * only headers are wanted. Symbol reads take their bits from bitBuffer, a 32-bit window that
 * SkipBits refills, and ResetBitReader must prime it before a scan's first read. On the write
 * side, the same bitBuffer and bitCount collect output bits, and the Write* methods serialize the
 * fields the parsers fill.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

/// <summary>
///     Provides a base class for JPEG conversion.
/// </summary>
internal abstract partial class ImageCodecBase
{
	/// <summary>
	/// Each value is the byte that follows 0xFF in a marker, and ParseNextMarker casts a raw byte
	/// straight to this type. EndOfImage2 and EndOfImage share 0xD9, and NoMarker (0x100) can never
	/// come from that one-byte cast.
	/// </summary>
	internal enum JpegMarker
	{
		Reserved79 = 0x004f,
		Reserved144 = 0x0090,
		Reserved147 = 0x0093,
		EndOfImage2 = 0x00d9,
		Reserved81 = 0x0051,
		Reserved82 = 0x0052,
		Reserved83 = 0x0053,
		Reserved94 = 0x005e,
		Reserved92 = 0x005c,
		Reserved93 = 0x005d,
		Reserved95 = 0x005f,
		Reserved85 = 0x0055,
		Reserved87 = 0x0057,
		Reserved88 = 0x0058,
		Reserved96 = 0x0060,
		Reserved97 = 0x0061,
		Reserved145 = 0x0091,
		Reserved146 = 0x0092,
		Reserved100 = 0x0064,
		StartOfFrame0 = 0x00c0,
		StartOfFrameExtended = 0x00c1,
		StartOfFrameProgressive = 0x00c2,
		StartOfFrameLossless = 0x00c3,
		StartOfFrameDifferential = 0x00c5,
		StartOfFrameDifferentialProgressive = 0x00c6,
		StartOfFrameDifferentialLossless = 0x00c7,
		JpegExtension = 0x00c8,
		StartOfFrameArithmetic = 0x00c9,
		StartOfFrameArithmeticProgressive = 0x00ca,
		StartOfFrameArithmeticLossless = 0x00cb,
		StartOfFrameDifferentialArithmetic = 0x00cd,
		StartOfFrameDifferentialArithmeticProgressive = 0x00ce,
		StartOfFrameDifferentialArithmeticLossless = 0x00cf,
		DefineHuffmanTables = 0x00c4,
		App14Marker = 0x00cc,
		RestartMarker0 = 0x00d0,
		RestartMarker1 = 0x00d1,
		RestartMarker2 = 0x00d2,
		RestartMarker3 = 0x00d3,
		RestartMarker4 = 0x00d4,
		RestartMarker5 = 0x00d5,
		RestartMarker6 = 0x00d6,
		RestartMarker7 = 0x00d7,
		StartOfImage = 0x00d8,
		EndOfImage = 0x00d9,
		StartOfScan = 0x00da,
		DefineQuantTables = 0x00db,
		DefineNumberOfLines = 0x00dc,
		DefineRestartInterval2 = 0x00dd,
		DefineHierarchicalProgression = 0x00de,
		ExpandReferenceComponents = 0x00df,
		ApplicationSegment0 = 0x00e0,
		ApplicationSegment1 = 0x00e1,
		ApplicationSegment2 = 0x00e2,
		ApplicationSegment3 = 0x00e3,
		ApplicationSegment4 = 0x00e4,
		ApplicationSegment5 = 0x00e5,
		ApplicationSegment6 = 0x00e6,
		ApplicationSegment7 = 0x00e7,
		ApplicationSegment8 = 0x00e8,
		ApplicationSegment9 = 0x00e9,
		ApplicationSegmentA = 0x00ea,
		ApplicationSegmentB = 0x00eb,
		ApplicationSegmentC = 0x00ec,
		ApplicationSegmentD = 0x00ed,
		ApplicationSegmentE = 0x00ee,
		ApplicationSegmentF = 0x00ef,
		JpegExtensionSegment = 0x00f0,
		DefineRestartInterval = 0x00fd,
		Comment = 0x00fe,
		Reserved247 = 0x00f7,
		Reserved248 = 0x00f8,
		Padding = 0x0001,
		NoMarker = 0x0100
	}

	/// <summary>
	/// Set only by ReadImageHeader, when an APP14 payload begins with "Adobe".
	/// </summary>
	protected bool isJfifFound;
	/// <summary>
	/// On read, the next unread bit sits at bit 31. On write, pending output bits are packed from
	/// bit 31 downward.
	/// </summary>
	protected uint bitBuffer;
	/// <summary>
	/// Shift at which SkipBits places the next input byte. The refill loop runs while it is above
	/// zero.
	/// </summary>
	protected int bitsAvailable = 24;
	/// <summary>
	/// Number of pending output bits at the top of bitBuffer. It is below 8 after every WriteBits
	/// or WriteBitsUnchecked call.
	/// </summary>
	protected int bitCount;
	protected byte[] componentIds;
	protected byte[] horizontalSampling;
	protected byte[] verticalSampling;
	protected byte[] quantTableIndexes;
	protected byte[] scanComponentIds;
	protected bool hasRestartMarkers;
	/// <summary>
	/// Kept so that WriteFrameHeader emits the same start-of-frame code that ReadFrameHeader saw.
	/// </summary>
	internal JpegMarker currentMarker;
	protected byte[] dataBytes;
	protected Stream inputStream;
	protected ushort[] dataWords;
	protected bool isEndOfData;
	protected int PendingCount;
	internal byte scanComponentCount;
	internal byte spectralStart;
	internal byte spectralEnd;
	internal byte successiveHigh;
	internal byte successiveLow;
	internal byte frameComponentCount;
	protected byte[] bufferBytes;
	protected ushort[] bufferWords;
	protected BinaryWriter outputWriter;
	protected byte precision;
	protected byte maxHorizontalSampling;
	protected byte maxVerticalSampling;
	private ReadBehaviours readBehaviours;
	protected bool OptionFlag;
	protected bool SpectralFlag;
	protected ushort restartInterval;
	protected byte[] scanDcTableIds;
	protected byte[] scanAcTableIds;
	private readonly WriteBehaviours writeBehaviours;
	internal ushort frameHeight;
	internal ushort frameWidth;
	/// <summary>
	/// Four slots, indexed by the low nibble of a table-spec byte. The parsers reject any index of
	/// 4 or more before storing.
	/// </summary>
	protected HuffmanTable[] dcTables = new HuffmanTable[4];
	protected HuffmanTable[] acTables = new HuffmanTable[4];
	protected QuantizationTable[] quantTables = new QuantizationTable[4];

	/// <summary>
	/// Filled from COM segments while reading, and written back by WriteComments.
	/// </summary>
	public StringCollection comments = new StringCollection();

	#region delegates

	private delegate byte ByteProvider();

	#endregion

	/// <summary>
	/// Reading constructor. The two 'as' casts leave exactly one of bufferBytes and bufferWords set
	/// when buffer is a byte[] or a ushort[]; any other array type leaves both null.
	/// </summary>
	protected ImageCodecBase(Stream input, Array buffer, ReadBehaviours behaviours)
	{
		inputStream = input;
		bufferBytes = buffer as byte[];
		bufferWords = buffer as ushort[];
		readBehaviours = behaviours;
	}

	/// <summary>
	/// Writing constructor. Every Write* method below goes through this BinaryWriter or its
	/// BaseStream.
	/// </summary>
	protected ImageCodecBase(Array data, Stream output, WriteBehaviours behaviours)
	{
		outputWriter = new BinaryWriter(output);
		dataBytes = data as byte[];
		dataWords = data as ushort[];
		writeBehaviours = behaviours;
	}

	/// <summary>
	/// ParseNextMarker calls this right after a scan header has been read and ResetBitReader has
	/// primed the bit window on the entropy-coded data.
	/// </summary>
	protected abstract void DecodeSamples();

	protected abstract void EncodeComponent(byte component);

	protected virtual void ParseSof2()
	{
	}

	protected virtual void ParseSof6()
	{
	}

	protected virtual void ParseMarkerSegment(JpegMarker marker)
	{
		// ReadSegmentLength has already rejected lengths below 2, so the payload size length - 2
		// is never negative.
		ushort length = ReadSegmentLength();
		var data = new byte[length - 2];
		inputStream.Read(data, 0, length - 2);
		// The length >= 6 test ensures the payload holds the four bytes compared here.
		if (length >= 6 && data[0] == 'J' && data[1] == 'F' && data[2] == 'I' && data[3] == 'F')
		{
			isEndOfData = true;
		}
	}

	protected virtual void ReadImageHeader()
	{
		ushort length = ReadSegmentLength();
		var data = new byte[length - 2];
		inputStream.Read(data, 0, length - 2);
		// The 12-byte minimum keeps the read of data[11] inside the payload. SpectralFlag becomes
		// true when that byte is zero.
		if (data.Length >= 12 && data[0] == 'A' && data[1] == 'd' && data[2] == 'o' && data[3] == 'b' && data[4] == 'e')
		{
			SpectralFlag = data[11] == 0;
			isJfifFound = true;
		}
	}

	protected virtual void ParseSof7()
	{
	}

	protected virtual void ReadParameters()
	{
	}

	/// <summary>
	/// Called for 0xD9. Setting the flag makes ParseNextMarker return true once the current marker
	/// is handled.
	/// </summary>
	protected virtual void ParseSoiMarker()
	{
		hasRestartMarkers = true;
	}

	/// <summary>
	/// Called for 0xDB. It reads table after table until the segment length is used up. Each table
	/// starts with a byte whose high nibble is the precision and whose low nibble is the slot (0x01
	/// gives precision 0, slot 1). The loop relies on the QuantizationTable constructor advancing
	/// the stream past the table body.
	/// </summary>
	protected virtual void ParseDhp()
	{
		ushort length = ReadUInt16();
		long end = inputStream.Position + length - 2;
		while (inputStream.Position < end)
		{
			int value = inputStream.ReadByte();
			var tablePrecision = (byte)(value >> 4);
			var index = (byte)(value & 15);
			if (index >= quantTables.Length)
			{
				throw new InvalidDataException("Invalid JPEG quantization table index.");
			}
			var table = new QuantizationTable(inputStream, tablePrecision);
			quantTables[index] = table;
		}
	}

	/// <summary>
	/// Called for 0xDD. It skips the length field and keeps the 16-bit value that follows as
	/// restartInterval.
	/// </summary>
	protected virtual void ParseExp()
	{
		ReadUInt16();
		restartInterval = ReadUInt16();
	}

	/// <summary>
	/// Called for 0xDA. Each scan component carries an id byte and a table byte, whose high nibble
	/// is the DC table and low nibble the AC table (0x10 gives DC 1, AC 0). Three bytes follow:
	/// spectral start, spectral end, and the approximation byte split into two nibbles.
	/// </summary>
	protected virtual void ParseSof9()
	{
		ReadUInt16();
		scanComponentCount = (byte)inputStream.ReadByte();
		scanComponentIds = ImageUtilities.NewByteArray(scanComponentCount);
		scanDcTableIds = ImageUtilities.NewByteArray(scanComponentCount);
		scanAcTableIds = ImageUtilities.NewByteArray(scanComponentCount);
		for (var i = 0; i < scanComponentCount; i++)
		{
			scanComponentIds[i] = (byte)inputStream.ReadByte();
			byte tableIds = (byte)inputStream.ReadByte();
			scanDcTableIds[i] = (byte)(tableIds >> 4);
			scanAcTableIds[i] = (byte)(tableIds & 15);
		}
		spectralStart = (byte)inputStream.ReadByte();
		spectralEnd = (byte)inputStream.ReadByte();
		byte approximation = (byte)inputStream.ReadByte();
		successiveHigh = (byte)(approximation >> 4);
		successiveLow = (byte)(approximation & 15);
		// Primes the bit window with the first entropy-coded bytes after the header, so symbol
		// reads can start at once.
		ResetBitReader();
	}

	/// <summary>
	/// The sampling byte splits into horizontal (high nibble) and vertical (low nibble) factors;
	/// 0x22 gives 2 by 2. The maxima are reset before the loop so that a second frame header does
	/// not keep larger values from the first.
	/// </summary>
	protected virtual void ReadFrameHeader(JpegMarker marker)
	{
		currentMarker = marker;
		ReadUInt16();
		precision = (byte)inputStream.ReadByte();
		frameHeight = ReadUInt16();
		frameWidth = ReadUInt16();
		frameComponentCount = (byte)inputStream.ReadByte();
		componentIds = ImageUtilities.NewByteArray(frameComponentCount);
		horizontalSampling = ImageUtilities.NewByteArray(frameComponentCount);
		verticalSampling = ImageUtilities.NewByteArray(frameComponentCount);
		quantTableIndexes = ImageUtilities.NewByteArray(frameComponentCount);
		maxHorizontalSampling = 0;
		maxVerticalSampling = 0;
		for (var index = 0; index < frameComponentCount; index++)
		{
			componentIds[index] = (byte)inputStream.ReadByte();
			byte sampling = (byte)inputStream.ReadByte();
			horizontalSampling[index] = (byte)(sampling >> 4);
			verticalSampling[index] = (byte)(sampling & 15);
			quantTableIndexes[index] = (byte)inputStream.ReadByte();
			maxHorizontalSampling = Math.Max(maxHorizontalSampling, horizontalSampling[index]);
			maxVerticalSampling = Math.Max(maxVerticalSampling, verticalSampling[index]);
		}
	}

	protected virtual void ParseComment()
	{
		// The text is kept in comments so that WriteComments can emit it again.
		string comment = ReadSegmentString();
		comments.Add(comment);
	}

	/// <summary>
	/// Reads Huffman tables until the segment length is used up. The high nibble of the lead byte
	/// is the class and the low nibble the slot (0x11 gives class 1, slot 1). The slot is checked
	/// before anything else is read, so a bad index throws with the stream just past that byte.
	/// </summary>
	protected virtual void ParseDefineTables()
	{
		ushort length = ReadUInt16();
		long end = inputStream.Position + length - 2;
		while (inputStream.Position < end)
		{
			byte value = (byte)inputStream.ReadByte();
			int tableClass = value >> 4;
			int index = value & 15;
			if (index >= dcTables.Length || index >= acTables.Length)
			{
				throw new InvalidDataException("Invalid JPEG Huffman table index.");
			}
			// Index 0 is left unused, so bits[n] holds the number of codes of length n for n from
			// 1 to 16. Their sum gives how many symbol values follow.
			byte[] bits = ImageUtilities.NewByteArray(17);
			inputStream.Read(bits, 1, 16);
			int count = 0;
			int position = 1;
			while (position < 17)
			{
				count += bits[position];
				position++;
			}
			byte[] values = ImageUtilities.NewByteArray(count);
			inputStream.Read(values, 0, count);
			// StoreTable and the branch below pick the same slot with the same arguments: class 0
			// goes to acTables, any other class to dcTables.
			StoreTable(tableClass == 0, index, bits, values);
			if (tableClass != 0)
			{
				dcTables[index] = HuffmanTable.Create(bits, values, true);
			}
			else
			{
				acTables[index] = HuffmanTable.Create(bits, values, false);
			}
		}
	}

	/// <seealso cref="ParseDefineTables" />
	public void StoreTable(bool isFirstClass, int index, byte[] bits, byte[] values)
	{
		HuffmanTable table = HuffmanTable.Create(bits, values, !isFirstClass);
		if (isFirstClass)
		{
			acTables[index] = table;
			return;
		}

		dcTables[index] = table;
	}

	/// <summary>
	/// Big-endian. If both reads hit end of stream, each returns -1, giving -257, which the cast
	/// turns into 0xFEFF.
	/// </summary>
	protected ushort ReadUInt16()
	{
		return (ushort)(inputStream.ReadByte() * 256 + inputStream.ReadByte());
	}

	/// <summary>
	/// A segment length counts its own two bytes, so values below 2 cannot be valid; callers
	/// subtract 2 to get the payload size.
	/// </summary>
	private ushort ReadSegmentLength()
	{
		ushort length = ReadUInt16();
		if (length < 2)
		{
			throw new InvalidDataException("Invalid JPEG segment length.");
		}
		return length;
	}

	private string ReadSegmentString()
	{
		// ReadSegmentLength guarantees at least 2, so this subtraction cannot wrap.
		ushort length = (ushort)(ReadSegmentLength() - 2);
		var data = new byte[length];
		inputStream.Read(data, 0, length);
		return Encoding.ASCII.GetString(data);
	}

	/// <summary>
	/// Walks a byte array segment by segment from offset 2 and returns the first start-of-frame
	/// code found, or null. Each step needs 0xFF at the current offset and jumps over the
	/// big-endian length plus the two marker bytes. For example, FF E0 00 10 at offset 2 moves the
	/// offset to 2 + 16 + 2 = 20.
	/// </summary>
	public static JpegMarker? TryGetMarkerLength(byte[] data)
	{
		if (data.Length < 2)
		{
			return null;
		}

		var offset = 2;
		var frameMarkers = new[]
		{
			JpegMarker.StartOfFrame0, JpegMarker.StartOfFrameExtended, JpegMarker.StartOfFrameProgressive,
			JpegMarker.StartOfFrameLossless, JpegMarker.StartOfFrameDifferential,
			JpegMarker.StartOfFrameDifferentialProgressive, JpegMarker.StartOfFrameDifferentialLossless,
			JpegMarker.StartOfFrameArithmetic, JpegMarker.StartOfFrameArithmeticProgressive,
			JpegMarker.StartOfFrameArithmeticLossless, JpegMarker.StartOfFrameDifferentialArithmetic,
			JpegMarker.StartOfFrameDifferentialArithmeticProgressive,
			JpegMarker.StartOfFrameDifferentialArithmeticLossless
		};

		while (true)
		{
			if (data[offset] != 255)
			{
				return null;
			}
			var marker = (JpegMarker)data[offset + 1];
			if (frameMarkers.Contains(marker))
			{
				return marker;
			}
			offset += (data[offset + 2] << 8) + data[offset + 3] + 2;
			// Stops when the offset wraps to 2 or less, or comes within four bytes of the end,
			// where the next marker and length could not be read.
			if (offset <= 2 || offset >= data.Length - 4)
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Any byte other than 0xFF is taken as a marker code, and runs of 0xFF are skipped as fill. It
	/// returns false on 0xC2, true after a scan header when headerOnly is set, and true once
	/// hasRestartMarkers is set. End of stream throws EndOfStreamException. A code not listed in
	/// the switch falls through, and the loop reads the next byte.
	/// </summary>
	public bool ParseNextMarker(bool headerOnly)
	{
		while (true)
		{
			int value = inputStream.ReadByte();
			if (value == -1)
			{
				throw new EndOfStreamException();
			}
			byte markerByte = (byte)value;
			if (markerByte == 255)
			{
				continue;
			}

			var marker = (JpegMarker)markerByte;
			if (marker == JpegMarker.Padding)
			{
				this.ParseSof6();
			}
			else
			{
				switch (marker)
				{
					case JpegMarker.StartOfFrame0:
					case JpegMarker.StartOfFrameExtended:
					case JpegMarker.StartOfFrameLossless:
					case JpegMarker.StartOfFrameDifferential:
					case JpegMarker.StartOfFrameDifferentialProgressive:
					case JpegMarker.StartOfFrameDifferentialLossless:
					case JpegMarker.StartOfFrameArithmetic:
					case JpegMarker.StartOfFrameArithmeticProgressive:
					case JpegMarker.StartOfFrameArithmeticLossless:
					case JpegMarker.StartOfFrameDifferentialArithmetic:
					case JpegMarker.StartOfFrameDifferentialArithmeticProgressive:
					case JpegMarker.StartOfFrameDifferentialArithmeticLossless:
					case JpegMarker.Reserved247:
						this.ReadFrameHeader(marker);
						break;
					case JpegMarker.StartOfFrameProgressive:
						return false;
					case JpegMarker.DefineHuffmanTables:
						this.ParseDefineTables();
						break;
					case JpegMarker.JpegExtension:
						this.ParseSof0();
						break;
					case JpegMarker.App14Marker:
						this.ParseSof1();
						break;
					case JpegMarker.RestartMarker0:
						this.ParseSof2();
						break;
					case JpegMarker.RestartMarker1:
						this.ParseDht();
						break;
					case JpegMarker.RestartMarker2:
						this.ParseDqt();
						break;
					case JpegMarker.RestartMarker3:
						this.ParseDri();
						break;
					case JpegMarker.RestartMarker4:
						this.ParseApp0();
						break;
					case JpegMarker.RestartMarker5:
						this.ParseApp14();
						break;
					case JpegMarker.RestartMarker6:
						this.ParseSos();
						break;
					case JpegMarker.RestartMarker7:
						this.ParseEoi();
						break;
					case JpegMarker.StartOfImage:
						this.ParseSof7();
						break;
					case JpegMarker.EndOfImage2:
						this.ParseSoiMarker();
						break;
					// The scan header is parsed first, so headerOnly callers stop with the bit
					// window primed but nothing decoded.
					case JpegMarker.StartOfScan:
						this.ParseSof9();
						if (headerOnly)
						{
							return true;
						}
						this.DecodeSamples();
						// A scan that covers every frame component ends the loop through the check
						// below.
						if (scanComponentCount == frameComponentCount)
						{
							hasRestartMarkers = true;
						}
						break;
					case JpegMarker.DefineQuantTables:
						this.ParseDhp();
						break;
					case JpegMarker.DefineNumberOfLines:
						this.ParseCom();
						break;
					case JpegMarker.DefineRestartInterval2:
						this.ParseExp();
						break;
					case JpegMarker.DefineHierarchicalProgression:
						this.ParseSoi();
						break;
					case JpegMarker.ExpandReferenceComponents:
						this.ParseDnl();
						break;
					case JpegMarker.ApplicationSegment0:
					case JpegMarker.ApplicationSegment1:
					case JpegMarker.ApplicationSegment2:
					case JpegMarker.ApplicationSegment3:
					case JpegMarker.ApplicationSegment4:
					case JpegMarker.ApplicationSegment5:
					case JpegMarker.ApplicationSegment6:
					case JpegMarker.ApplicationSegment7:
					case JpegMarker.ApplicationSegment8:
					case JpegMarker.ApplicationSegment9:
					case JpegMarker.ApplicationSegmentA:
					case JpegMarker.ApplicationSegmentB:
					case JpegMarker.ApplicationSegmentC:
					case JpegMarker.ApplicationSegmentD:
					case JpegMarker.ApplicationSegmentF:
						this.ParseMarkerSegment(marker);
						break;
					case JpegMarker.ApplicationSegmentE:
						this.ReadImageHeader();
						break;
					case JpegMarker.JpegExtensionSegment:
						this.ParseSof3();
						break;
					case JpegMarker.Reserved248:
						this.ReadParameters();
						break;
					case JpegMarker.DefineRestartInterval:
						this.ParseSof5();
						break;
					case JpegMarker.Comment:
						this.ParseComment();
						break;
				}
			}

			// Nothing in this class clears the flag, so once it is set, each later call returns
			// after the first marker it handles.
			if (hasRestartMarkers)
			{
				return true;
			}
		}
	}

	/// <summary>
	/// Sign-extends a byte into 16 bits: 128 to 255 become 0xFF80 to 0xFFFF, so 0xFE becomes
	/// 0xFFFE, which is -2 in two's complement.
	/// </summary>
	protected void WriteCoefficient(HuffmanTable table, byte value)
	{
		ushort extended = value;
		if (extended >= 128)
		{
			extended = (ushort)(extended | 65280);
		}
		WriteSymbol(table, extended);
	}

	/// <summary>
	/// ReverseLookup gives the size category of value, and the Huffman code for that category is
	/// written first. Unless the size is 16, the low size bits of value follow. Values above 32768
	/// (negative as 16-bit) have Offsets[size] subtracted before those bits are written.
	/// </summary>
	protected void WriteSymbol(HuffmanTable table, ushort value)
	{
		byte size = HuffmanTable.ReverseLookup[value];
		ushort code = table.Values[size];
		byte codeLength = table.Sizes[size];
		WriteBitsUnchecked(code, codeLength);
		if (size == 16)
		{
			return;
		}
		if (value > 32768)
		{
			value -= HuffmanTable.Offsets[size];
		}
		WriteBits(value, size);
	}

	/// <summary>
	/// The symbol packs the run length into the high nibble and the size into the low nibble; run 2
	/// with size 3 gives 0x23. Both the code and the extra bits go through WriteBitsUnchecked,
	/// which masks with Limits.
	/// </summary>
	protected void WriteSymbolWithBits(HuffmanTable table, ushort value, byte runLength)
	{
		byte size = HuffmanTable.ReverseLookup[value];
		var symbol = (byte)(size + (runLength << 4));
		ushort code = table.Values[symbol];
		byte codeLength = table.Sizes[symbol];
		WriteBitsUnchecked(code, codeLength);
		if (value > 32768)
		{
			value -= HuffmanTable.Offsets[size];
		}
		WriteBitsUnchecked(value, size);
	}

	/// <summary>
	/// The top 16 bits of the window index the table's lookup arrays. When SymbolBits is 16 or
	/// less, the entry in Table is the answer and that many bits are consumed; longer entries go to
	/// ReadLongSymbol.
	/// </summary>
	protected ushort ReadSymbol(HuffmanTable table)
	{
		var index = (ushort)(bitBuffer >> 16);
		byte length = table.SymbolBits[index];
		if (length <= 16)
		{
			SkipBits(length);
			return table.Table[index];
		}
		return ReadLongSymbol(table, index, length);
	}

	/// <summary>
	/// Same lookup as ReadSymbol, but without the long-code branch.
	/// </summary>
	protected ushort ReadSymbolDirect(HuffmanTable table)
	{
		var index = (ushort)(bitBuffer >> 16);
		SkipBits(table.SymbolBits[index]);
		return table.Table[index];
	}

	/// <summary>
	/// After every SkipBits at least 24 of the window's 32 bits are loaded, because bitsAvailable
	/// ends between -8 and 0. So a length up to 24 is taken in one extraction. Longer ones consume
	/// the code part first, then read the remaining size + 1 bits from the refilled window. In both
	/// paths a value below Bases[size] has Offsets[size] added.
	/// </summary>
	private ushort ReadLongSymbol(HuffmanTable table, ushort index, byte length)
	{
		byte size = table.SymbolIndex[index];
		ushort value;

		if (length <= 24)
		{
			value = (ushort)((uint)(bitBuffer >> (32 - length)) & (uint)HuffmanTable.Masks[size]);
			if (value < HuffmanTable.Bases[size])
			{
				value += HuffmanTable.Offsets[size];
			}
			SkipBits(length);
			return value;
		}

		int codeLength = length - size - 1;
		SkipBits(codeLength);
		value = (ushort)((uint)(bitBuffer >> (32 - size - 1)) & (uint)HuffmanTable.Masks[size]);
		if (value < HuffmanTable.Bases[size])
		{
			value += HuffmanTable.Offsets[size];
		}

		SkipBits(size + 1);
		return value;
	}

	/// <summary>
	/// One lookup yields both the code length (SymbolValues) and the symbol (SymbolIndex). Symbol
	/// 0x23 gives run 2 and size 3, so the 3 bits after the code are extracted in the same step,
	/// and code plus extra bits are consumed together.
	/// </summary>
	protected short ReadCoefficient(HuffmanTable table, out byte runLength)
	{
		var index = (ushort)(bitBuffer >> 16);
		var codeLength = table.SymbolValues[index];
		byte symbol = table.SymbolIndex[index];
		runLength = (byte)(symbol >> 4);
		var size = (byte)(symbol & 15);
		var value = (ushort)((uint)(bitBuffer >> (32 - codeLength - size)) & (uint)HuffmanTable.Limits[size]);
		if (value < HuffmanTable.Bases[size])
		{
			value += HuffmanTable.Offsets[size];
		}

		SkipBits(codeLength + size);
		return (short)value;
	}

	/// <summary>
	/// Places the low length bits of value just below the bitCount pending bits. With bitCount 3
	/// and length 5, the shift is 32 - 3 - 5 = 24. Each completed top byte is written out, and a
	/// 0x00 follows every 0xFF so that readers do not take it for a marker.
	/// </summary>
	protected void WriteBits(ushort value, byte length)
	{
		bitBuffer |= ((uint)value & (uint)HuffmanTable.Masks[length]) << (32 - bitCount - length);
		bitCount += length;
		while (bitCount >= 8)
		{
			byte current = (byte)(bitBuffer >> 24);
			outputWriter.Write(current);
			if (current == 255)
			{
				outputWriter.Write((byte)0);
			}
			bitBuffer <<= 8;
			bitCount -= 8;
		}
	}

	/// <summary>
	/// Same byte output and 0xFF stuffing as WriteBits; only the mask comes from Limits instead of
	/// Masks.
	/// </summary>
	protected void WriteBitsUnchecked(ushort value, byte length)
	{
		bitBuffer |= ((uint)value & (uint)HuffmanTable.Limits[length]) << (32 - bitCount - length);
		bitCount += length;
		while (bitCount >= 8)
		{
			byte current = (byte)(bitBuffer >> 24);
			outputWriter.Write(current);
			if (current == 255)
			{
				outputWriter.Write((byte)0);
			}
			bitBuffer <<= 8;
			bitCount -= 8;
		}
	}

	/// <summary>
	/// Pads the last partial byte with the low bits of fill; 3 pending bits take 5 fill bits.
	/// Nothing is written when the output is already byte-aligned.
	/// </summary>
	protected void FlushBits(ushort fill)
	{
		if (bitCount > 0)
		{
			byte length = (byte)(8 - bitCount);
			this.WriteBitsUnchecked(fill, length);
		}
	}

	/// <summary>
	/// Shifts out count bits, then loads bytes at shift bitsAvailable until it is zero or below.
	/// 0xFF 0x00 yields a data byte 0xFF and consumes the zero. 0xFF followed by anything else is a
	/// marker: the stream is rewound two bytes and zeros are fed instead, so later refills keep
	/// meeting the same marker and ParseNextMarker can still read it.
	/// </summary>
	internal virtual void SkipBits(int count)
	{
		bitBuffer <<= count;
		bitsAvailable += count;
		while (bitsAvailable > 0)
		{
			int value = inputStream.ReadByte();
			if (value == 255 && inputStream.ReadByte() != 0)
			{
				inputStream.Position -= 2;
				value = 0;
			}
			bitBuffer += (uint)(value << bitsAvailable);
			bitsAvailable -= 8;
		}
	}

	/// <summary>
	/// Consumes two bytes, then re-primes the bit window from the bytes that follow them.
	/// </summary>
	protected void SkipSegment(int marker)
	{
		inputStream.ReadByte();
		inputStream.ReadByte();
		ResetBitReader();
	}

	/// <summary>
	/// Starting at 24 with an empty window, SkipBits(0) loads four bytes at shifts 24, 16, 8 and 0,
	/// leaving bitsAvailable at -8.
	/// </summary>
	protected void ResetBitReader()
	{
		bitsAvailable = 24;
		bitBuffer = 0u;
		SkipBits(0);
	}

	/// <summary>
	/// Mirrors WriteSymbol's choice of symbol, so the counts match what a later encoding pass will
	/// emit.
	/// </summary>
	protected void CountSymbol(int[] frequencies, ushort value)
	{
		var size = HuffmanTable.ReverseLookup[value];
		frequencies[size]++;
	}

	/// <summary>
	/// The byte cast keeps the symbol within 0 to 255, so a 256-entry frequencies array covers
	/// every index.
	/// </summary>
	protected void CountSymbolWithBits(int[] frequencies, ushort value, byte runLength)
	{
		byte symbol = (byte)(HuffmanTable.ReverseLookup[value] + (runLength << 4));
		frequencies[symbol]++;
	}

	protected void WriteByte(byte value)
	{
		outputWriter.Write(value);
	}

	/// <summary>
	/// Big-endian, the inverse of ReadUInt16.
	/// </summary>
	protected void WriteUInt16(ushort value)
	{
		outputWriter.Write((byte)(value >> 8));
		outputWriter.Write((byte)(value & 255));
	}

	/// <summary>
	/// A length of 0 writes a bare marker with no length field, as used for start and end of image.
	/// </summary>
	protected void WriteMarker(JpegMarker marker, int length)
	{
		WriteByte(byte.MaxValue);
		WriteByte((byte)marker);
		if (length != 0)
		{
			WriteUInt16((ushort)length);
		}
	}

	private void WriteStartOfImage()
	{
		this.WriteMarker(JpegMarker.StartOfImage, 0);
	}

	private void WriteComment(string comment)
	{
		var data = Encoding.ASCII.GetBytes(comment);
		// The segment length counts the two length bytes plus the comment text.
		var length = (ushort)(2 + comment.Length);
		this.WriteMarker(JpegMarker.Comment, length);
		outputWriter.BaseStream.Write(data, 0, data.Length);
	}

	protected virtual void WriteFrameHeader()
	{
		// Length is 8 (2 length bytes, 1 precision byte, 2 bytes each for height and width, 1
		// count byte) plus 3 per component; 3 components give 17.
		this.WriteMarker(currentMarker, (ushort)(8 + (frameComponentCount * 3)));
		WriteByte(precision);
		WriteUInt16(frameHeight);
		WriteUInt16(this.frameWidth);
		WriteByte(frameComponentCount);
		int index = 0;

		while (true)
		{
			if (index >= frameComponentCount)
			{
				break;
			}

			WriteByte(componentIds[index]);
			// Puts horizontal sampling back in the high nibble, matching ReadFrameHeader.
			WriteByte((byte)((horizontalSampling[index] << 4) + verticalSampling[index]));
			WriteByte(quantTableIndexes[index]);
			index++;
		}
	}

	protected virtual void WriteScanHeader(byte first, byte last)
	{
		// Covers the components from first to last inclusive; first 0 and last 2 give 3 components
		// and a length of 6 + 6 = 12.
		this.WriteMarker(JpegMarker.StartOfScan, 6 + ((last - first + 1) * 2));
		WriteByte((byte)(last - first + 1));
		int index = first;

		while (true)
		{
			if (index > last)
			{
				break;
			}

			WriteByte(scanComponentIds[index]);
			WriteByte((byte)((scanDcTableIds[index] << 4) + scanAcTableIds[index]));
			index++;
		}
		WriteByte(spectralStart);
		WriteByte(spectralEnd);
		WriteByte((byte)((successiveHigh << 4) + successiveLow));
	}

	protected virtual void WriteTables()
	{
		// Each table adds 65 bytes when Precision is 0 (1 header byte plus 64 values) or 129 when
		// Precision is 1 (1 plus 64 big-endian words). Two 8-bit tables give 2 + 130 = 132.
		ushort length = 2;
		QuantizationTable[] tables = quantTables;

		int position = 0;
		while (true)
		{
			if (position >= tables.Length)
			{
				break;
			}

			QuantizationTable current = tables[position];
			if (current != null)
			{
				length += (ushort)(65 + (64 * current.Precision));
			}

			position++;
		}
		WriteMarker(JpegMarker.DefineQuantTables, length);

		for (int index = 0; index < 4; index++)
		{
			QuantizationTable table = quantTables[index];
			if (table == null)
			{
				continue;
			}
			var header = (byte)((table.Precision << 4) + index);
			WriteByte(header);
			if (table.Precision != 0)
			{
				var words = ImageUtilities.NewByteArray(128L);
				for (var i = 0; i < 64; i++)
				{
					words[i * 2] = (byte)(table.Values[i] >> 8);
					words[(i * 2) + 1] = (byte)(table.Values[i] & 255);
				}

				outputWriter.BaseStream.Write(words, 0, 128);
			}
			else
			{
				byte[] bytes = ImageUtilities.NewByteArray(64L);
				for (var i = 0; i < 64; i++)
				{
					bytes[i] = (byte)table.Values[i];
				}
				outputWriter.BaseStream.Write(bytes, 0, 64);
			}
		}
	}

	/// <summary>
	/// Each table adds 17 bytes (one class/slot byte and 16 counts) plus its code count. acTables
	/// slots are written with class 0 and dcTables slots with 16 + index (class 1), the same
	/// mapping StoreTable uses when reading.
	/// </summary>
	protected virtual void WriteScanData()
	{
		int length = 2;
		for (int index = 0; index < 4; index++)
		{
			HuffmanTable table = acTables[index];
			if (table != null)
			{
				length += 17 + table.CountCodes();
			}

			table = dcTables[index];
			if (table != null)
			{
				length += 17 + table.CountCodes();
			}
		}

		WriteMarker(JpegMarker.DefineHuffmanTables, length);

		for (byte index = 0; index < 4; index++)
		{
			HuffmanTable table = acTables[index];
			if (table != null)
			{
				WriteByte(index);
				// Codes holds the counts at indices 1 to 16, as in ParseDefineTables, so index 0
				// is skipped.
				outputWriter.BaseStream.Write(table.Codes, 1, 16);
				outputWriter.BaseStream.Write(table.Data, 0, table.CountCodes());
			}

			table = dcTables[index];
			if (table != null)
			{
				WriteByte((byte)(16 + index));
				outputWriter.BaseStream.Write(table.Codes, 1, 16);
				outputWriter.BaseStream.Write(table.Data, 0, table.CountCodes());
			}
		}
	}

	public void ApplyDataSet(DicomDataSet dataSet)
	{
		Size size = dataSet.Size;
		frameWidth = (ushort)size.Width;
		frameHeight = (ushort)size.Height;
		scanComponentCount = frameComponentCount = (byte)dataSet.Planes;
		// The lossless and LS codecs keep the exact bit depth. Every other codec rounds to 8 or
		// 12, so BitsStored 10 gives 12 and BitsStored 8 gives 8.
		if (this is JpegLosslessCodec || this is JpegLsCodec)
		{
			precision = (byte)dataSet.BitsStored;
			return;
		}

		precision = (byte)(dataSet.BitsStored > 8 ? 12 : 8);
	}

	protected void WriteComments()
	{
		// Start of image is written before the option check, so it is emitted even when comments
		// are omitted; call this before any other header.
		WriteStartOfImage();
		if (writeBehaviours.OmitJpegComments)
		{
			return;
		}

		foreach (string comment in comments)
		{
			this.WriteComment(comment);
		}
	}

	/// <summary>
	/// When pad is set on a seekable stream at an odd position, an extra 0xFF fill byte is written
	/// first. At position 101 it moves to 102, and the two-byte 0xFFD9 marker ends at 104, giving
	/// an even length. Readers such as ParseNextMarker skip the extra 0xFF.
	/// </summary>
	protected void WriteMarkerPrefix(bool pad)
	{
		if (pad && outputWriter.BaseStream.CanSeek && (outputWriter.BaseStream.Position & 1L) == 1L)
		{
			WriteByte(byte.MaxValue);
		}

		this.WriteMarker(JpegMarker.EndOfImage2, 0);
	}
}
