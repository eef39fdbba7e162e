/*
 * Parses and writes JPEG-family marker streams for codec subclasses that supply the pixel coding.
 * A reading instance takes an input stream and a destination array. ReadSegments then walks the
 * marker bytes and dispatches each to a virtual handler; these fill shared frame, scan,
 * quantization and Huffman-table fields before the subclass's ReadEndOfData decodes the
 * entropy-coded data. Decoding helpers share BitBuffer and BitShift with FillBitBuffer, which
 * pulls bytes and removes 0xFF 0x00 stuffing. A writing instance takes a source array and an
 * output stream. LoadDataSet sets its geometry, and subclasses emit SOI and comments, tables,
 * frame and scan headers, coded bits through PutBits and PutCodeBits, and finally EOI.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

/// <summary>
/// Subclasses provide ReadEndOfData, WriteSample and SupportedMarkers. The same fields serve
/// reading and writing, so an instance only uses the half that its constructor set up.
/// </summary>
internal abstract class JpegCodec {
	/// <summary>
	/// Set by ReadAdobeSegment only when the APP14 payload starts with its five expected identifier
	/// bytes.
	/// </summary>
	protected bool HasAdobeMarker;
	/// <summary>
	/// 32-bit window aligned to the top bit. When decoding, the next unread bits sit at bit 31
	/// downward. When encoding, pending bits sit there and BitCount tells how many are valid.
	/// </summary>
	protected uint BitBuffer;
	/// <summary>
	/// Count of encoded bits waiting in BitBuffer. PutBits and PutCodeBits bring it back below 8
	/// before they return.
	/// </summary>
	protected int BitCount;
	public StringCollection Comments = new StringCollection();
	protected byte[] ComponentIds;
	protected byte[] HorizontalSampling;
	protected byte[] VerticalSampling;
	protected byte[] QuantTableIds;
	protected byte[] ScanComponentIds;
	/// <summary>
	/// Indexed by table id 0..3. ReadHuffmanTables stores DHT tables of class 0 here, and
	/// WriteHuffmanTables writes them back with class 0.
	/// </summary>
	protected HuffmanTable[] AcTables = new HuffmanTable[4];
	/// <summary>
	/// Once true, ReadSegments returns after the current marker.
	/// </summary>
	protected bool IsEndOfImage;
	internal JpegCodec.JpegMarker FrameMarker;
	protected byte[] SourceBytes;
	/// <summary>
	/// Quantization tables indexed by the DQT table id 0..3. Empty slots are skipped when writing.
	/// </summary>
	protected QuantizationTable[] ScanComponents = new QuantizationTable[4];
	protected Stream Input;
	protected ushort[] SourceShorts;
	/// <summary>
	/// Set when an APPn payload of at least six bytes begins with four expected identifier bytes.
	/// </summary>
	protected bool IsRestartPending;
	protected int PendingCount;
	internal byte ComponentCount;
	internal byte SpectralStart;
	internal byte SpectralEnd;
	internal byte SuccessiveHigh;
	internal byte SuccessiveLow;
	internal byte FrameComponentCount;
	/// <summary>
	/// Bit position at which FillBitBuffer places the next input byte. While it is positive, the
	/// window has room for another byte. Starting at 24 puts the first byte in the top eight bits.
	/// </summary>
	protected int BitShift = 24;
	protected byte[] ReadBytes;
	protected ushort[] ReadShorts;
	/// <summary>
	/// Holds tables from DHT classes other than 0, indexed by table id 0..3.
	/// </summary>
	protected HuffmanTable[] DcTables = new HuffmanTable[4];
	protected BinaryWriter Output;
	protected byte SamplePrecision;
	protected byte MaxHorizontalSampling;
	protected byte MaxVerticalSampling;
	private ReadBehaviours readBehaviours;
	protected bool IsEncoded;
	protected bool UseColorTransform;
	protected ushort RestartInterval;
	protected byte[] DcTableIds;
	protected byte[] AcTableIds;
	private readonly WriteBehaviours writeBehaviours;
	internal ushort Height;
	internal ushort Width;

	protected abstract void ReadEndOfData ();

	protected abstract void WriteSample (byte value);

	protected abstract JpegCodec.JpegMarker[] SupportedMarkers ();

	/// <summary>
	/// Reading constructor. A byte[] destination goes to ReadBytes; anything else is cast with "as"
	/// to ushort[]. An array of any other type therefore leaves both fields null.
	/// </summary>
	protected JpegCodec (Stream input, Array destination, ReadBehaviours behaviours)
	{
		Input = input;
		if (destination is byte[])
			ReadBytes = (destination as byte[]);
		else
			ReadShorts = (destination as ushort[]);
		readBehaviours = behaviours;
	}

	/// <summary>
	/// Writing constructor. It wraps the output stream in a BinaryWriter and keeps the source array
	/// as bytes or ushorts, like the reading constructor does.
	/// </summary>
	protected JpegCodec (Array source, Stream output, WriteBehaviours behaviours)
	{
		Output = new BinaryWriter (output);
		if (source is byte[])
			SourceBytes = (source as byte[]);
		else
			SourceShorts = (source as ushort[]);
		writeBehaviours = behaviours;
	}

	/// <summary>
	/// The handlers below that throw NotSupportedException stop ReadSegments at markers this base
	/// class cannot parse. A subclass overrides the ones it handles. The empty handlers skip a
	/// marker with no payload.
	/// </summary>
	protected virtual void ReadReservedSegment ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadArithmeticCoding ()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// RST0 is accepted silently, while RST1 to RST7 throw unless overridden.
	/// </summary>
	protected virtual void ReadRestartZero ()
	{
	}

	protected virtual void ReadRestartOne ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartTwo ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartThree ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartFour ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartFive ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartSix ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadRestartSeven ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadLineCount ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadHierarchical ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadExpandReference ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadLosslessFrame ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadJpgExtension ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadTrailingSegment ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadTemporarySegment ()
	{
	}

	/// <summary>
	/// The declared length counts its own two bytes, so two are subtracted before the payload is
	/// read. If FindMarkerOffset trims the length, the stream is left on the embedded marker. For
	/// example, with payload 18 and 0xFF 0xDB at index 5, five bytes are read and the next
	/// ReadSegments pass dispatches DQT.
	/// </summary>
	protected virtual void ReadJfifSegment(JpegCodec.JpegMarker marker)
	{
		ushort length = (ushort)(ReadUInt16() - 2);
		length = FindMarkerOffset(Input, length);
		byte[] segment = new byte[length];
		Input.Read(segment, 0, length);
		if (length >= 6 && segment[0] == 74 && segment[1] == 70 && segment[2] == 73 && segment[3] == 70)
		{
			IsRestartPending = true;
		}
	}

	/// <summary>
	/// Recovers from segments whose length runs into the next marker. This only happens when the
	/// TolerateFaultyJpegMarkers registry word is at least 1; otherwise the length is returned
	/// without reading anything. The payload is read, then searched for 0xFF followed by a known
	/// marker code. The index of that 0xFF becomes the new length, and the stream is rewound to
	/// where the payload started.
	/// </summary>
	private ushort FindMarkerOffset(Stream stream, ushort length)
	{
		if (DicomGlobal.GetRegWord("TolerateFaultyJpegMarkers", 0) < 1)
		{
			return length;
		}
		ushort offset = length;
		long start = stream.Position;
		byte[] segment = new byte[length];
		stream.Read(segment, 0, length);
		for (ushort i = 0; i < length; i = (ushort)(i + 1))
		{
			if (segment[i] != 255)
			{
				continue;
			}
			// A 0xFF as the last payload byte has its partner outside the segment, so one extra
			// byte is read from the stream to test it. A known marker there yields length 0.
			if (i + 1 >= length)
			{
				byte next = (byte)stream.ReadByte();
				if (IsKnownMarker(next))
				{
					return 0;
				}
			}
			else if (IsKnownMarker(segment[i + 1]))
			{
				offset = i;
				break;
			}
		}
		stream.Position = start;
		return offset;
	}

	/// <summary>
	/// Only these six marker codes count as proof of a misplaced segment boundary in
	/// FindMarkerOffset.
	/// </summary>
	private bool IsKnownMarker(byte marker)
	{
		return marker == (byte)JpegMarker.StartOfImage || marker == (byte)JpegMarker.AppSegment1 || marker == (byte)JpegMarker.StartOfFrameBaseline || marker == (byte)JpegMarker.DefineQuantizationTable || marker == (byte)JpegMarker.DefineHuffmanTable || marker == (byte)JpegMarker.StartOfScan;
	}

	/// <summary>
	/// The length here includes its own two bytes. When the identifier matches, a zero at payload
	/// byte 11 sets UseColorTransform to true, and any other value sets it to false.
	/// </summary>
	protected virtual void ReadAdobeSegment ()
	{
		int length = ReadUInt16();
		byte[] segment = new byte[length - 2];
		Input.Read(segment, 0, length - 2);
		if (segment.Length >= 12 && segment[0] == 65 && segment[1] == 100 && segment[2] == 111 && segment[3] == 98 && segment[4] == 101)
		{
			UseColorTransform = segment[11] == 0;
			HasAdobeMarker = true;
		}
	}

	protected virtual void ReadStartOfImage ()
	{
	}

	protected virtual void ReadExtensionSegment ()
	{
	}

	protected virtual void ReadEndOfImage ()
	{
		IsEndOfImage = true;
	}

	/// <summary>
	/// Each table starts with a byte whose high nibble is the precision and low nibble the table
	/// id. The loop ends only once the QuantizationTable reads have moved Input.Position up to the
	/// segment end computed from the length word.
	/// </summary>
	protected virtual void ReadQuantizationTables ()
	{
		ushort length = ReadUInt16();
		long end = Input.Position + length - 2L;
		while (Input.Position < end)
		{
			int header = Input.ReadByte();
			byte precision = (byte)(header >> 4);
			byte tableId = (byte)(header & 15);
			// End of stream gives header -1, and therefore table id 15. The header test and the id
			// range check both reject it before the table slot is touched.
			if (header < 0 || tableId >= ScanComponents.Length)
			{
				throw new InvalidDataException();
			}
			ScanComponents[tableId] = new QuantizationTable(Input, precision);
		}
	}

	/// <summary>
	/// The length word is skipped without being checked. The second word is the restart interval.
	/// </summary>
	protected virtual void ReadRestartInterval ()
	{
		ReadUInt16();
		RestartInterval = ReadUInt16();
	}

	/// <summary>
	/// Returns false, with no scan fields read, when FindMarkerOffset gives length 0. A nonzero
	/// length is not otherwise used. Each component takes two bytes: its id, then DC and AC table
	/// ids in the high and low nibbles.
	/// </summary>
	protected virtual bool ReadScanHeader ()
	{
		ushort length = ReadUInt16();
		length = FindMarkerOffset(Input, length);
		if (length != 0)
		{
			ComponentCount = (byte)Input.ReadByte();
			ScanComponentIds = DicomUtilities.AllocateBytes(ComponentCount);
			DcTableIds = DicomUtilities.AllocateBytes(ComponentCount);
			AcTableIds = DicomUtilities.AllocateBytes(ComponentCount);
			int i = 0;
			while (true)
			{
				if (i >= ComponentCount)
				{
					SpectralStart = (byte)Input.ReadByte();
					SpectralEnd = (byte)Input.ReadByte();
					byte approximation = (byte)Input.ReadByte();
					SuccessiveHigh = (byte)(approximation >> 4);
					SuccessiveLow = (byte)(approximation & 15);
					// Primes the bit reader with the first bytes of entropy-coded data that follow
					// the header. Decoding must not start before this.
					ResetBitBuffer();
					return true;
				}
				else
				{
					ScanComponentIds[i] = (byte)Input.ReadByte();
					byte tableIds = (byte)Input.ReadByte();
					DcTableIds[i] = (byte)(tableIds >> 4);
					AcTableIds[i] = (byte)(tableIds & 15);
					i++;
				}
			}
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// The marker is checked against the subclass's SupportedMarkers unless the SkipSOFMarkerCheck
	/// registry word is nonzero. Each component's sampling byte holds the horizontal factor in the
	/// high nibble and the vertical in the low. For example, components with 0x22, 0x11 and 0x11
	/// give MaxHorizontalSampling 2 and MaxVerticalSampling 2.
	/// </summary>
	protected virtual void ReadStartOfFrame (JpegCodec.JpegMarker marker)
	{
		if (DicomGlobal.GetRegWord("SkipSOFMarkerCheck", 0) == 0)
		{
			ValidateMarker(marker);
		}
		FrameMarker = marker;
		// Skips the frame length, since the component count read below fixes the size.
		ReadUInt16();
		SamplePrecision = (byte)Input.ReadByte();
		Height = ReadUInt16();
		Width = ReadUInt16();
		FrameComponentCount = (byte)Input.ReadByte();
		ComponentIds = DicomUtilities.AllocateBytes(FrameComponentCount);
		HorizontalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
		VerticalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
		QuantTableIds = DicomUtilities.AllocateBytes(FrameComponentCount);
		MaxHorizontalSampling = 0;
		MaxVerticalSampling = 0;
		for (byte i = 0; i < FrameComponentCount; i = (byte)(i + 1))
		{
			ComponentIds[i] = (byte)Input.ReadByte();
			byte sampling = (byte)Input.ReadByte();
			HorizontalSampling[i] = (byte)(sampling >> 4);
			VerticalSampling[i] = (byte)(sampling & 15);
			QuantTableIds[i] = (byte)Input.ReadByte();
			MaxHorizontalSampling = Math.Max(MaxHorizontalSampling, HorizontalSampling[i]);
			MaxVerticalSampling = Math.Max(MaxVerticalSampling, VerticalSampling[i]);
		}
	}

	/// <summary>
	/// Throws DicomException 732 carrying the marker value when the subclass does not list the
	/// marker.
	/// </summary>
	protected virtual void ValidateMarker (JpegCodec.JpegMarker marker)
	{
		if (!SupportedMarkers().Contains(marker))
		{
			throw new DicomException(732, (long)marker);
		}
	}

	/// <summary>
	/// Comments collected here are written back out by WriteComments unless the write behaviours
	/// omit them.
	/// </summary>
	protected virtual void ReadCommentSegment ()
	{
		Comments.Add(ReadSegmentText());
	}

	/// <summary>
	/// A segment may hold several tables. Each has a class/id header byte, 16 code-length counts
	/// and then the symbols. The counts go into slots 1..16 of a 17-byte array, so counts[i] is the
	/// number of codes of length i.
	/// </summary>
	protected virtual void ReadHuffmanTables ()
	{
		ushort length = ReadUInt16();
		long end = Input.Position + length - 2L;
		while (Input.Position < end)
		{
			byte header = (byte)Input.ReadByte();
			int tableClass = header >> 4;
			int tableId = header & 15;
			if (tableId >= DcTables.Length || tableId >= AcTables.Length)
			{
				throw new DicomException(740);
			}
			byte[] counts = DicomUtilities.AllocateBytes(17);
			Input.Read(counts, 1, 16);
			int symbolCount = 0;
			for (int i = 1; i <= 16; i++)
			{
				byte count = counts[i];
				if (count <= 0)
				{
					continue;
				}
				symbolCount = count + symbolCount;
			}
			// This compares one table's 17 header and count bytes plus its symbols against the
			// whole payload. For example, length 31 gives payload 29, which allows at most 12
			// symbols.
			if (counts.Length + symbolCount > length - 2)
			{
				throw new DicomException(740);
			}
			byte[] symbols = DicomUtilities.AllocateBytes(symbolCount);
			Input.Read(symbols, 0, symbolCount);
			// Class 0 tables are built with flag false and stored in AcTables; all other classes
			// are built with flag true and stored in DcTables.
			SetHuffmanTable((tableClass == 0), tableId, counts, symbols);
			if (tableClass != 0)
				DcTables[tableId] = HuffmanTable.Create(counts, symbols, true);
			else
				AcTables[tableId] = HuffmanTable.Create(counts, symbols, false);
		}
	}

	/// <summary>
	/// Installs a table with the same class routing that ReadHuffmanTables uses. The table id is
	/// not range-checked, so ids above 3 fail on the array index.
	/// </summary>
	public void SetHuffmanTable(bool isClassZero, int tableId, byte[] codes, byte[] data)
	{
		HuffmanTable table = HuffmanTable.Create(codes, data, !isClassZero);
		if (!isClassZero)
			DcTables[tableId] = table;
		else
			AcTables[tableId] = table;
	}

	/// <summary>
	/// Big-endian. At end of stream each ReadByte gives -1, so the result is (ushort)(-257) = 65279
	/// and no exception is raised.
	/// </summary>
	protected ushort ReadUInt16 ()
	{
		return (ushort)(Input.ReadByte() * 256 + Input.ReadByte());
	}

	/// <summary>
	/// The payload is decoded as ASCII, so bytes above 127 become replacement characters.
	/// </summary>
	private string ReadSegmentText ()
	{
		ushort length = (ushort)(ReadUInt16() - 2);
		byte[] bytes = new byte[length];
		Input.Read(bytes, 0, length);
		return Encoding.ASCII.GetString(bytes);
	}

	/// <summary>
	/// Static scan of an in-memory stream for its first start-of-frame marker. It begins at offset
	/// 2, past the two SOI bytes, which it does not check. It gives null as soon as a segment does
	/// not start with 0xFF.
	/// </summary>
	public static Nullable<JpegCodec.JpegMarker> FindMarker(byte[] data)
	{
		if (data.Length < 2)
		{
			return null;
		}
		int offset = 2;
		JpegCodec.JpegMarker[] frameMarkers = new JpegCodec.JpegMarker[] { JpegMarker.StartOfFrameBaseline, JpegMarker.StartOfFrameExtended, JpegMarker.StartOfFrameProgressive, JpegMarker.StartOfFrameLossless, JpegMarker.StartOfFrameDifferentialSequential, JpegMarker.StartOfFrameDifferentialProgressive, JpegMarker.StartOfFrameDifferentialLossless, JpegMarker.StartOfFrameArithmeticExtended, JpegMarker.StartOfFrameArithmeticProgressive, JpegMarker.StartOfFrameArithmeticLossless, JpegMarker.StartOfFrameDifferentialArithmeticSequential, JpegMarker.StartOfFrameDifferentialArithmeticProgressive, JpegMarker.StartOfFrameDifferentialArithmeticLossless };
		do
		{
			if (data[offset] != 255)
			{
				return null;
			}
			JpegCodec.JpegMarker marker = (JpegCodec.JpegMarker)data[offset + 1];
			if (frameMarkers.Contains(marker))
			{
				return new Nullable<JpegCodec.JpegMarker>(marker);
			}
			// Jumps over the segment: its big-endian length plus the two marker bytes. For
			// example, FF E0 00 10 at offset 2 moves the offset to 2 + 16 + 2 = 20.
			offset = offset + (data[offset + 2] << 8) + data[offset + 3] + 2;
			if (offset <= 2)
			{
				return null;
			}
		}
		while (offset < data.Length - 4);
		return null;
	}

	/// <summary>
	/// Returns true at end of image, or straight after a scan header when stopAtScan is set. The
	/// stream is then at the first entropy-coded byte with the bit reader primed. Returns false for
	/// a progressive SOF2 marker without reading its segment. Running out of input throws
	/// EndOfStreamException.
	/// </summary>
	public bool ReadSegments(bool stopAtScan)
	{
		while (true)
		{
			int value = Input.ReadByte();
			if (value == -1)
			{
				throw new EndOfStreamException();
			}
			byte code = (byte)value;
			// Runs of 0xFF are skipped, so the next other byte is taken as the marker code.
			// Unlisted codes fall to the default case and their payload is not skipped.
			if (code == 255)
			{
				continue;
			}
			JpegCodec.JpegMarker marker = (JpegCodec.JpegMarker)code;
			switch (marker)
			{
				case JpegMarker.Temporary:
					ReadTemporarySegment();
					break;
				case JpegMarker.Reserved4F:
				case JpegMarker.StartOfFrameBaseline:
				case JpegMarker.StartOfFrameExtended:
				case JpegMarker.StartOfFrameLossless:
				case JpegMarker.StartOfFrameDifferentialSequential:
				case JpegMarker.StartOfFrameDifferentialProgressive:
				case JpegMarker.StartOfFrameDifferentialLossless:
				case JpegMarker.StartOfFrameArithmeticExtended:
				case JpegMarker.StartOfFrameArithmeticProgressive:
				case JpegMarker.StartOfFrameArithmeticLossless:
				case JpegMarker.StartOfFrameDifferentialArithmeticSequential:
				case JpegMarker.StartOfFrameDifferentialArithmeticProgressive:
				case JpegMarker.StartOfFrameDifferentialArithmeticLossless:
				case JpegMarker.ReservedF7:
					ReadStartOfFrame(marker);
					break;
				case JpegMarker.StartOfFrameProgressive:
					return false;
				case JpegMarker.DefineHuffmanTable:
					ReadHuffmanTables();
					break;
				case JpegMarker.JpgExtension:
					ReadReservedSegment();
					break;
				case JpegMarker.DefineArithmeticConditioning:
					ReadArithmeticCoding();
					break;
				case JpegMarker.Restart0:
					ReadRestartZero();
					break;
				case JpegMarker.Restart1:
					ReadRestartOne();
					break;
				case JpegMarker.Restart2:
					ReadRestartTwo();
					break;
				case JpegMarker.Restart3:
					ReadRestartThree();
					break;
				case JpegMarker.Restart4:
					ReadRestartFour();
					break;
				case JpegMarker.Restart5:
					ReadRestartFive();
					break;
				case JpegMarker.Restart6:
					ReadRestartSix();
					break;
				case JpegMarker.Restart7:
					ReadRestartSeven();
					break;
				case JpegMarker.StartOfImage:
					ReadStartOfImage();
					break;
				case JpegMarker.EndOfImage:
					ReadEndOfImage();
					break;
				case JpegMarker.StartOfScan:
					if (ReadScanHeader())
					{
						if (stopAtScan)
						{
							return true;
						}
						ReadEndOfData();
						// A scan that names every frame component is taken to finish the image, so
						// reading stops without waiting for EOI. Scans with fewer components let
						// the loop go on to later scans.
						if (ComponentCount == FrameComponentCount)
						{
							IsEndOfImage = true;
						}
					}
					break;
				case JpegMarker.DefineQuantizationTable:
					ReadQuantizationTables();
					break;
				case JpegMarker.DefineNumberOfLines:
					ReadLineCount();
					break;
				case JpegMarker.DefineRestartInterval:
					ReadRestartInterval();
					break;
				case JpegMarker.DefineHierarchicalProgression:
					ReadHierarchical();
					break;
				case JpegMarker.ExpandReference:
					ReadExpandReference();
					break;
				case JpegMarker.AppSegment0:
				case JpegMarker.AppSegment1:
				case JpegMarker.AppSegment2:
				case JpegMarker.AppSegment3:
				case JpegMarker.AppSegment4:
				case JpegMarker.AppSegment5:
				case JpegMarker.AppSegment6:
				case JpegMarker.AppSegment7:
				case JpegMarker.AppSegment8:
				case JpegMarker.AppSegment9:
				case JpegMarker.AppSegment10:
				case JpegMarker.AppSegment11:
				case JpegMarker.AppSegment12:
				case JpegMarker.AppSegment13:
				case JpegMarker.AppSegment15:
					ReadJfifSegment(marker);
					break;
				case JpegMarker.AppSegment14:
					ReadAdobeSegment();
					break;
				case JpegMarker.JpgExtension0:
					ReadJpgExtension();
					break;
				case JpegMarker.ReservedF8:
					ReadExtensionSegment();
					break;
				case JpegMarker.JpgExtension13:
					ReadTrailingSegment();
					break;
				case JpegMarker.Comment:
					ReadCommentSegment();
					break;
				default:
					break;
			}
			if (IsEndOfImage)
			{
				return true;
			}
		}
	}

	/// <summary>
	/// Sign-extends a byte to 16 bits. Values 128..255 become 0xFF80..0xFFFF; for example, 0xFE
	/// (-2) becomes 0xFFFE, which indexes ReverseLookup as that negative difference.
	/// </summary>
	protected void EncodeSymbol(HuffmanTable table, byte value)
	{
		ushort extended = value;
		if (extended >= 128)
		{
			extended = (ushort)(extended | 65280);
		}
		EncodeCoefficient(table, extended);
	}

	/// <summary>
	/// ReverseLookup maps the value to its category. The category's Huffman code is written, then
	/// the value's low category bits. Category 16 has no appended bits. Values above 32768, read as
	/// unsigned, are first reduced by Offsets[category].
	/// </summary>
	protected void EncodeCoefficient(HuffmanTable table, ushort value)
	{
		byte category = HuffmanTable.ReverseLookup[value];
		ushort code = table.Values[category];
		byte size = table.Sizes[category];
		PutCodeBits(code, size);
		if (category == 16)
		{
			return;
		}
		if (value > 32768)
		{
			value = (ushort)(value - HuffmanTable.Offsets[category]);
		}
		PutBits(value, category);
	}

	/// <summary>
	/// The symbol carries the zero run in its high nibble and the category in its low nibble. For
	/// example, run 3 with category 2 gives symbol 0x32. The appended bits are written through
	/// PutCodeBits.
	/// </summary>
	protected void EncodeRun (HuffmanTable table, ushort value, byte run)
	{
		byte category = HuffmanTable.ReverseLookup[value];
		byte symbol = (byte)(category + (run << 4));
		ushort code = table.Values[symbol];
		byte size = table.Sizes[symbol];
		PutCodeBits(code, size);
		if (value > 32768)
		{
			value = (ushort)(value - HuffmanTable.Offsets[category]);
		}
		PutCodeBits(value, category);
	}

	/// <summary>
	/// Peeks the top 16 bits as a table index. SymbolBits gives the total length of code plus
	/// appended bits. When it is at most 16, the table already holds the decoded value and those
	/// bits are consumed. Longer entries go to DecodeLongSymbol.
	/// </summary>
	protected ushort DecodeSymbol(HuffmanTable table)
	{
		uint peek = (BitBuffer >> 16);
		byte bits = table.SymbolBits[peek];
		if (bits <= 16)
		{
			this.FillBitBuffer(bits);
			return table.Table[peek];
		}
		else
		{
			return this.DecodeLongSymbol(table, (ushort)peek, bits);
		}
	}

	/// <summary>
	/// Same lookup as DecodeSymbol, but without the long-code path. It suits tables whose entries
	/// always resolve within 16 bits.
	/// </summary>
	protected ushort DecodeValue(HuffmanTable table)
	{
		uint peek = (BitBuffer >> 16);
		this.FillBitBuffer(table.SymbolBits[peek]);
		return table.Table[peek];
	}

	/// <summary>
	/// FillBitBuffer leaves at least 24 valid bits after each call, because it stops refilling once
	/// BitShift is 0 or below. So a total over 24 bits is taken in two steps: the code prefix is
	/// consumed first, which brings the appended bits to the top of the window. A value below
	/// Bases[category] is moved by Offsets[category] into the negative range.
	/// </summary>
	private ushort DecodeLongSymbol(HuffmanTable table, ushort peek, byte bits)
	{
		ushort value;
		byte category = table.SymbolIndex[peek];
		if (bits > 24)
		{
			int prefixBits = bits - category - 1;
			FillBitBuffer(prefixBits);
			value = (ushort)((BitBuffer >> (32 - category - 1)) & HuffmanTable.Masks[category]);
			if (value < HuffmanTable.Bases[category])
			{
				value = (ushort)(value + HuffmanTable.Offsets[category]);
			}
			FillBitBuffer(category + 1);
			return value;
		}
		value = (ushort)((BitBuffer >> (32 - bits)) & HuffmanTable.Masks[category]);
		if (value < HuffmanTable.Bases[category])
		{
			value = (ushort)(value + HuffmanTable.Offsets[category]);
		}
		FillBitBuffer(bits);
		return value;
	}

	/// <summary>
	/// SymbolValues gives the code length and SymbolIndex the run/category symbol for the peeked 16
	/// bits. The appended bits are read straight after the code. For example, a 5-bit code with
	/// category 3 shifts by 32 - 5 - 3 = 24. Code and appended bits are then consumed together.
	/// </summary>
	protected short DecodeRun(HuffmanTable table, out byte run)
	{
		ushort peek = (ushort)(BitBuffer >> 16);
		byte codeLength = table.SymbolValues[peek];
		byte symbol = table.SymbolIndex[peek];
		run = (byte)(symbol >> 4);
		byte category = (byte)(symbol & 15);
		ushort value = (ushort)((BitBuffer >> (32 - codeLength - category)) & HuffmanTable.Limits[category]);
		if (value < HuffmanTable.Bases[category])
		{
			value = (ushort)(value + HuffmanTable.Offsets[category]);
		}
		this.FillBitBuffer(codeLength + category);
		return (short)value;
	}

	/// <summary>
	/// ORs the masked value in just below the pending bits. For example, with BitCount 5 and count
	/// 6 the shift is 21 and BitCount becomes 11. One byte is then emitted and 3 bits remain. A
	/// 0x00 follows each emitted 0xFF so the data cannot be read as a marker.
	/// </summary>
	protected void PutBits(ushort value, byte count)
	{
		BitBuffer = BitBuffer | ((value & (uint)HuffmanTable.Masks[count]) << (32 - BitCount - count));
		BitCount = BitCount + count;
		while (BitCount >= 8)
		{
			byte outByte = (byte)(BitBuffer >> 24);
			Output.Write(outByte);
			if (outByte == 255)
			{
				Output.Write((byte)0);
			}
			BitBuffer = BitBuffer << 8;
			BitCount = BitCount - 8;
		}
	}

	/// <summary>
	/// Same emission and byte stuffing as PutBits, except that the value is masked with
	/// HuffmanTable.Limits[count].
	/// </summary>
	protected void PutCodeBits (ushort value, byte count)
	{
		BitBuffer = BitBuffer | ((value & (uint)HuffmanTable.Limits[count]) << (32 - BitCount - count));
		BitCount = BitCount + count;
		while (true)
		{
			if (BitCount < 8)
			{
				break;
			}
			byte outByte = (byte)(BitBuffer >> 24);
			Output.Write(outByte);
			if (outByte == 255)
			{
				Output.Write((byte)0);
			}
			BitBuffer = BitBuffer << 8;
			BitCount = BitCount - 8;
		}
	}

	/// <summary>
	/// Completes the last partial byte with low bits of fill. For example, 3 pending bits take 5
	/// fill bits. Nothing is written when the buffer is already byte-aligned.
	/// </summary>
	protected void FlushBits(ushort fill)
	{
		if (BitCount > 0)
		{
			PutCodeBits(fill, (byte)(8 - BitCount));
		}
	}

	/// <summary>
	/// Drops count consumed bits, then appends input bytes until BitShift is 0 or below. A stuffed
	/// 0xFF 0x00 pair yields 0xFF and uses up the 0x00. A 0xFF followed by anything else is a
	/// marker: the stream is stepped back two bytes and zeros are fed instead, so the stream stays
	/// on the marker.
	/// </summary>
	internal virtual void FillBitBuffer (int count)
	{
		BitBuffer = BitBuffer << count;
		BitShift = BitShift + count;
		while (BitShift > 0)
		{
			int next = Input.ReadByte();
			if (next == 255 && Input.ReadByte() != 0)
			{
				Input.Position = Input.Position - 2L;
				next = 0;
			}
			BitBuffer = (uint)(BitBuffer + (next << (BitShift & 31)));
			BitShift = BitShift - 8;
		}
	}

	/// <summary>
	/// FillBitBuffer leaves the stream on the 0xFF of any marker it meets. These two reads step
	/// over that marker before the reader is primed again.
	/// </summary>
	protected void SkipSegment(int marker)
	{
		Input.ReadByte();
		Input.ReadByte();
		ResetBitBuffer();
	}

	/// <summary>
	/// Clearing the window and filling with count 0 loads four bytes at bit positions 24, 16, 8 and
	/// 0, so all 32 bits are valid.
	/// </summary>
	protected void ResetBitBuffer ()
	{
		BitShift = 24;
		BitBuffer = 0;
		this.FillBitBuffer(0);
	}

	/// <summary>
	/// Tallies categories using the same ReverseLookup index that EncodeCoefficient uses.
	/// </summary>
	protected void CountSymbol (int[] counts, ushort value)
	{
		byte category = HuffmanTable.ReverseLookup[value];
		counts[category] = counts[category] + 1;
	}

	/// <summary>
	/// Index is the run in the high nibble plus the category, matching the symbols that EncodeRun
	/// emits.
	/// </summary>
	protected void CountSymbolExtended (int[] counts, ushort value, byte run)
	{
		byte symbol = (byte)(HuffmanTable.ReverseLookup[value] + (run << 4));
		counts[symbol] = counts[symbol] + 1;
	}

	protected void WriteByte (byte value)
	{
		Output.Write(value);
	}

	protected void WriteUInt16 (ushort value)
	{
		Output.Write((byte)(value >> 8));
		Output.Write((byte)(value & 255));
	}

	/// <summary>
	/// Length 0 means the marker has no length field, as for SOI and EOI. Callers pass lengths that
	/// include the two length bytes.
	/// </summary>
	protected void WriteMarkerHeader (JpegCodec.JpegMarker marker, int length)
	{
		WriteByte (255);
		WriteByte ((byte)marker);
		if (length != 0)
		{
			WriteUInt16 ((ushort)length);
		}
	}

	private void WriteStartOfImage()
	{
		WriteMarkerHeader(JpegMarker.StartOfImage, 0);
	}

	/// <summary>
	/// The length uses the character count. This matches the byte count because ASCII encoding
	/// gives one byte per character.
	/// </summary>
	private void WriteComment(string comment)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(comment);
		ushort length = (ushort)(2 + (ushort)comment.Length);
		WriteMarkerHeader(JpegMarker.Comment, length);
		Output.BaseStream.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Length is 8 bytes (length, precision, height, width, count) plus 3 per component. Three
	/// components give 17.
	/// </summary>
	protected virtual void WriteStartOfFrame ()
	{
		WriteMarkerHeader(FrameMarker, (ushort)(8 + FrameComponentCount * 3));
		WriteByte(SamplePrecision);
		WriteUInt16(Height);
		WriteUInt16(Width);
		WriteByte(FrameComponentCount);
		for (int i = 0; i < FrameComponentCount; i++)
		{
			WriteByte(ComponentIds[i]);
			WriteByte((byte)((HorizontalSampling[i] << 4) + VerticalSampling[i]));
			WriteByte(QuantTableIds[i]);
		}
	}

	/// <summary>
	/// Writes components first..last inclusive. The length is 6 plus 2 per component, so first 0
	/// and last 2 give 12.
	/// </summary>
	protected virtual void WriteScanComponents(byte first, byte last)
	{
		WriteMarkerHeader (JpegMarker.StartOfScan, 6 + (last - first + 1) * 2);
		WriteByte ((byte)(last - first + 1));
		for (int i = first; i <= last; i++)
		{
			WriteByte (ScanComponentIds[i]);
			WriteByte ((byte)((DcTableIds[i] << 4) + AcTableIds[i]));
		}
		WriteByte (SpectralStart);
		WriteByte (SpectralEnd);
		WriteByte ((byte)((SuccessiveHigh << 4) + SuccessiveLow));
	}

	/// <summary>
	/// Each present table adds one header byte plus 64 values: one byte each at precision 0, or two
	/// big-endian bytes otherwise. Precision 1 therefore adds 129.
	/// </summary>
	protected virtual void WriteTableData ()
	{
		ushort length = 2;
		foreach (QuantizationTable table in ScanComponents)
		{
			if (table == null)
			{
				continue;
			}
			length = (ushort)(length + (ushort)(65 + 64 * table.Precision));
		}
		WriteMarkerHeader (JpegMarker.DefineQuantizationTable, length);
		for (int tableId = 0; tableId < 4; tableId++)
		{
			QuantizationTable table = ScanComponents[tableId];
			if (table == null)
			{
				continue;
			}
			byte header = (byte)((table.Precision << 4) + tableId);
			WriteByte (header);
			if (table.Precision != 0)
			{
				byte[] values = DicomUtilities.AllocateBytes (128);
				for (int j = 0; j < 64; j++)
				{
					values[j * 2] = (byte)(table.Values[j] >> 8);
					values[j * 2 + 1] = (byte)(table.Values[j] & 255);
				}
				Output.BaseStream.Write(values, 0, 128);
			}
			else
			{
				byte[] values = DicomUtilities.AllocateBytes (64);
				for (int j = 0; j < 64; j++)
				{
					values[j] = (byte)table.Values[j];
				}
				Output.BaseStream.Write(values, 0, 64);
			}
		}
	}

	/// <summary>
	/// Each present table adds a header byte, 16 counts and its symbols. AcTables entries are
	/// written with class 0 and DcTables entries with class 1, which is the reverse of the routing
	/// ReadHuffmanTables uses.
	/// </summary>
	protected virtual void WriteHuffmanTables ()
	{
		int length = 2;
		for (byte i = 0; i < 4; i++)
		{
			HuffmanTable table = AcTables[i];
			if (table != null)
			{
				length += 17 + table.CountCodes ();
			}
			table = DcTables[i];
			if (table != null)
			{
				length += 17 + table.CountCodes ();
			}
		}
		WriteMarkerHeader (JpegMarker.DefineHuffmanTable, length);
		for (byte tableId = 0; tableId < 4; tableId++)
		{
			HuffmanTable acTable = AcTables[tableId];
			if (acTable != null)
			{
				this.WriteByte (tableId);
				Output.BaseStream.Write(acTable.Codes, 1, 16);
				Output.BaseStream.Write(acTable.Data, 0, acTable.CountCodes ());
			}
			HuffmanTable dcTable = DcTables[tableId];
			if (dcTable != null)
			{
				this.WriteByte ((byte)(16 + tableId));
				Output.BaseStream.Write(dcTable.Codes, 1, 16);
				Output.BaseStream.Write(dcTable.Data, 0, dcTable.CountCodes ());
			}
		}
	}

	/// <summary>
	/// Width and height are truncated to 16 bits. The scan and frame component counts both come
	/// from Planes. Lossless and JPEG-LS codecs keep BitsStored as the precision; every other codec
	/// gets 12 when BitsStored exceeds 8 and 8 otherwise.
	/// </summary>
	public void LoadDataSet(WelroVo.DicomDataSet dataSet)
	{
		this.Width = (ushort)dataSet.Size.Width;
		Height = (ushort)dataSet.Size.Height;
		this.ComponentCount = (this.FrameComponentCount = (byte)dataSet.Planes);
		if (this is JpegLosslessCodec)
		{
			this.SamplePrecision = (byte)dataSet.BitsStored;
			return;
		}
		else if (this is JpegLSCodec)
		{
			this.SamplePrecision = (byte)dataSet.BitsStored;
			return;
		}
		else
		{
			this.SamplePrecision = (byte)((dataSet.BitsStored > 8 ? 12 : 8));
			return;
		}
	}

	/// <summary>
	/// Always writes SOI first, so this must be the first output call even when comments are
	/// omitted.
	/// </summary>
	protected void WriteComments ()
	{
		this.WriteStartOfImage();
		if (writeBehaviours.OmitJpegComments)
		{
			return;
		}
		else
		{
			foreach (string current in Comments)
			{
				WriteComment(current);
			}
			return;
		}
	}

	/// <summary>
	/// When padToEven is set on a seekable stream at an odd position, a 0xFF fill byte goes before
	/// the marker. For example, position 101 gives FF then FF D9, ending at 104.
	/// </summary>
	protected void WriteEndMarker (bool padToEven)
	{
		if (padToEven && this.Output.BaseStream.CanSeek && (this.Output.BaseStream.Position & 1) == 1)
		{
			WriteByte (255);
		}
		WriteMarkerHeader(JpegMarker.EndOfImage, 0);
	}

	private delegate byte ByteSource();

	/// <summary>
	/// Values are the byte that follows 0xFF. EndOfImage and EndOfImageAlt share 217. Reserved100
	/// is 256, so the byte casts in ReadSegments and FindMarker never produce it.
	/// </summary>
	internal enum JpegMarker
	{
		Reserved4F = 79,
		Reserved90 = 144,
		Reserved93 = 147,
		EndOfImage = 217,
		Reserved51 = 81,
		Reserved52 = 82,
		Reserved53 = 83,
		Reserved5E = 94,
		Reserved5C = 92,
		Reserved5D = 93,
		Reserved5F = 95,
		Reserved55 = 85,
		Reserved57 = 87,
		Reserved58 = 88,
		Reserved60 = 96,
		Reserved61 = 97,
		Reserved91 = 145,
		Reserved92 = 146,
		Reserved64 = 100,
		StartOfFrameBaseline = 192,
		StartOfFrameExtended = 193,
		StartOfFrameProgressive = 194,
		StartOfFrameLossless = 195,
		StartOfFrameDifferentialSequential = 197,
		StartOfFrameDifferentialProgressive = 198,
		StartOfFrameDifferentialLossless = 199,
		JpgExtension = 200,
		StartOfFrameArithmeticExtended = 201,
		StartOfFrameArithmeticProgressive = 202,
		StartOfFrameArithmeticLossless = 203,
		StartOfFrameDifferentialArithmeticSequential = 205,
		StartOfFrameDifferentialArithmeticProgressive = 206,
		StartOfFrameDifferentialArithmeticLossless = 207,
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
		EndOfImageAlt = 217,
		StartOfScan = 218,
		DefineQuantizationTable = 219,
		DefineNumberOfLines = 220,
		DefineRestartInterval = 221,
		DefineHierarchicalProgression = 222,
		ExpandReference = 223,
		AppSegment0 = 224,
		AppSegment1 = 225,
		AppSegment2 = 226,
		AppSegment3 = 227,
		AppSegment4 = 228,
		AppSegment5 = 229,
		AppSegment6 = 230,
		AppSegment7 = 231,
		AppSegment8 = 232,
		AppSegment9 = 233,
		AppSegment10 = 234,
		AppSegment11 = 235,
		AppSegment12 = 236,
		AppSegment13 = 237,
		AppSegment14 = 238,
		AppSegment15 = 239,
		JpgExtension0 = 240,
		JpgExtension13 = 253,
		Comment = 254,
		ReservedF7 = 247,
		ReservedF8 = 248,
		Temporary = 1,
		Reserved100 = 256
	}
}
