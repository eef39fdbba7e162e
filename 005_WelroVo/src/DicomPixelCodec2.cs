using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

internal abstract partial class DicomPixelCodec2
{
	private delegate Byte ByteReader();

	/// <summary>
	/// The values are JPEG marker codes, the byte that follows 255 in the stream.
	/// </summary>
	internal enum ColourSpace
	{
		Reserved79=79,
		Reserved144=144,
		Reserved147=147,
		/// <summary>
		/// End of image.
		/// </summary>
		EndOfImage=217,
		Reserved81=81,
		Reserved82=82,
		Reserved83=83,
		Reserved94=94,
		Reserved92=92,
		Reserved93=93,
		Reserved95=95,
		Reserved85=85,
		Reserved87=87,
		Reserved88=88,
		Reserved96=96,
		Reserved97=97,
		Reserved145=145,
		Reserved146=146,
		Reserved100=100,
		/// <summary>
		/// Frame header, baseline DCT.
		/// </summary>
		BaselineFrame=192,
		/// <summary>
		/// Frame header, extended sequential DCT.
		/// </summary>
		ExtendedSequentialFrame=193,
		/// <summary>
		/// Frame header, progressive DCT.
		/// </summary>
		ProgressiveFrame=194,
		/// <summary>
		/// Frame header, lossless.
		/// </summary>
		LosslessFrame=195,
		/// <summary>
		/// Frame header, differential sequential DCT.
		/// </summary>
		DifferentialSequentialFrame=197,
		/// <summary>
		/// Frame header, differential progressive DCT.
		/// </summary>
		DifferentialProgressiveFrame=198,
		/// <summary>
		/// Frame header, differential lossless.
		/// </summary>
		DifferentialLosslessFrame=199,
		/// <summary>
		/// JPEG extensions.
		/// </summary>
		ExtensionMarker=200,
		/// <summary>
		/// Frame header, extended sequential DCT, arithmetic encoding.
		/// </summary>
		ArithmeticExtendedFrame=201,
		/// <summary>
		/// Frame header, progressive DCT, arithmetic encoding.
		/// </summary>
		ArithmeticProgressiveFrame=202,
		/// <summary>
		/// Frame header, lossless, arithmetic encoding.
		/// </summary>
		ArithmeticLosslessFrame=203,
		/// <summary>
		/// Frame header, differential sequential DCT, arithmetic encoding.
		/// </summary>
		DifferentialArithmeticSequentialFrame=205,
		/// <summary>
		/// Frame header, diff. prog. DCT, arithmetic encoding.
		/// </summary>
		DifferentialArithmeticProgressiveFrame=206,
		/// <summary>
		/// Frame header, differential lossless, arithmetic encoding.
		/// </summary>
		DifferentialArithmeticLosslessFrame=207,
		/// <summary>
		/// Huffman table.
		/// </summary>
		HuffmanTablesMarker=196,
		/// <summary>
		/// Arithmetic coding conditioning.
		/// </summary>
		ArithmeticConditioningMarker=204,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart0Marker=208,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart1Marker=209,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart2Marker=210,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart3Marker=211,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart4Marker=212,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart5Marker=213,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart6Marker=214,
		/// <summary>
		/// Restart interval terminations.
		/// </summary>
		Restart7Marker=215,
		/// <summary>
		/// Start of image.
		/// </summary>
		StartOfImage=216,
		/// <summary>
		/// This has the same value as EndOfImage, and a switch allows only one case per value, so
		/// only EndOfImage is used as a case label.
		/// </summary>
		EndOfImageAlias=217,
		/// <summary>
		/// Scan header.
		/// </summary>
		StartOfScan=218,
		/// <summary>
		/// Quantization table.
		/// </summary>
		QuantTablesMarker=219,
		/// <summary>
		/// Define number of lines.
		/// </summary>
		DnlMarker=220,
		/// <summary>
		/// Restart interval segment.
		/// </summary>
		RestartIntervalMarker=221,
		/// <summary>
		/// Hierarchical progression.
		/// </summary>
		HierarchicalMarker=222,
		/// <summary>
		/// Expand reference components.
		/// </summary>
		ExpandMarker=223,
		App0Marker=224,
		App1Marker=225,
		App2Marker=226,
		App3Marker=227,
		App4Marker=228,
		App5Marker=229,
		App6Marker=230,
		App7Marker=231,
		App8Marker=232,
		App9Marker=233,
		App10Marker=234,
		App11Marker=235,
		App12Marker=236,
		App13Marker=237,
		/// <summary>
		/// Adobe application segment.
		/// </summary>
		AdobeMarker=238,
		App15Marker=239,
		ReservedJpgMarker=240,
		TemporaryMarker=253,
		/// <summary>
		/// Commentary.
		/// </summary>
		CommentMarker=254,
		Jpg7Marker=247,
		Jpg8Marker=248,
		TemMarker=1,
		InvalidMarker=256
	}

	/// <summary>
	/// AC Huffman tables.
	/// </summary>
	protected HuffmanTable[] acTables=new HuffmanTable[4];
	/// <summary>
	/// Whether an Adobe segment has been encountered.
	/// </summary>
	protected bool adobeSeen;
	/// <summary>
	/// Bit buffer.
	/// </summary>
	protected uint bitBuffer;
	/// <summary>
	/// Shift position for the next byte read into the bit buffer.
	/// </summary>
	protected Int32 bitPosition=24;
	/// <summary>
	/// No. of bits pending in the output buffer.
	/// </summary>
	protected Int32 bitCount;

	/// <summary>
	/// Component ids.
	/// </summary>
	protected byte[] componentIds;
	/// <summary>
	/// Horizontal sampling factors.
	/// </summary>
	protected byte[] horizontalFactors;
	/// <summary>
	/// Vertical sampling factors.
	/// </summary>
	protected byte[] verticalFactors;
	/// <summary>
	/// Quantization table selectors.
	/// </summary>
	protected byte[] quantTableIds;
	/// <summary>
	/// Scan component ids.
	/// </summary>
	protected byte[] scanComponentIds;

	/// <summary>
	/// Whether the image is complete.
	/// </summary>
	protected bool trailerSeen;

	/// <summary>
	/// The frame marker in use.
	/// </summary>
	internal ColourSpace currentMarker;

	/// <summary>
	/// The source data in byte format.
	/// </summary>
	protected byte[] sourceBytes;

	/// <summary>
	/// The stream we're reading from.
	/// </summary>
	protected Stream inputStream;

	/// <summary>
	/// The source data in ushort format.
	/// </summary>
	protected ushort[] sourceShorts;

	/// <summary>
	/// Whether a JFIF marker has been encountered.
	/// </summary>
	protected bool endOfImageSeen;

	protected Int32 unusedCount;

	/// <summary>
	/// The number of scan components, in one scan.
	/// </summary>
	internal byte scanComponentCount;

	/// <summary>
	/// The first coefficient to scan.
	/// </summary>
	internal byte spectralStart;

	/// <summary>
	/// The last coefficient to scan.
	/// </summary>
	internal byte spectralEnd;

	/// <summary>
	/// The preceding bit number in this scan.
	/// </summary>
	internal byte successiveHigh;

	/// <summary>
	/// The current bit number in this scan.
	/// </summary>
	internal byte successiveLow;

	/// <summary>
	/// The number of components in the image.
	/// </summary>
	internal byte frameComponentCount;

	/// <summary>
	/// The image data in byte format.
	/// </summary>
	protected byte[] readBytes;

	/// <summary>
	/// The image data in ushort format.
	/// </summary>
	protected ushort[] readShorts;

	/// <summary>
	/// Writer for encoded data.
	/// </summary>
	protected BinaryWriter writer;

	/// <summary>
	/// Data precision in bits per sample.
	/// </summary>
	protected byte precision;

	/// <summary>
	/// Largest horizontal sampling factor.
	/// </summary>
	protected byte maxHorizontalFactor;

	/// <summary>
	/// Largest vertical sampling factor.
	/// </summary>
	protected byte maxVerticalFactor;

	/// <summary>
	/// Conditions for reading.
	/// </summary>
	private readonly ReadBehaviours readBehaviours;

	protected bool pendingFlag;

	/// <summary>
	/// Whether the Adobe segment specifies no colour transform.
	/// </summary>
	protected bool zeroTransform;

	/// <summary>
	/// Restart interval.
	/// </summary>
	protected ushort restartInterval;

	/// <summary>
	/// DC table selectors of the scan components.
	/// </summary>
	protected byte[] scanDcTables;

	/// <summary>
	/// AC table selectors of the scan components.
	/// </summary>
	protected byte[] scanAcTables;

	/// <summary>
	/// Write conditions.
	/// </summary>
	private readonly WriteBehaviours writeBehaviours;

	/// <summary>
	/// DC Huffman tables.
	/// </summary>
	protected HuffmanTable[] dcTables=new HuffmanTable[4];

	/// <summary>
	/// The height of the image.
	/// </summary>
	internal ushort height;

	/// <summary>
	/// The width of the image.
	/// </summary>
	internal ushort width;

	/// <summary>
	/// Comments found in or written to the image.
	/// </summary>
	public StringCollection comments=new StringCollection();

	/// <summary>
	/// The quantization tables.
	/// </summary>
	protected QuantTable[] quantTables=new QuantTable[4];

	protected DicomPixelCodec2(Stream stream,Array data,ReadBehaviours readBehaviours)
	{
		inputStream=stream;

		// Any array that is not byte[] is taken as ushort[]. Another element type leaves both
		// buffers null.
		if(data is byte[])
		{
			readBytes=data as byte[];
		}
		else
		{
			readShorts=data as ushort[];
		}

		this.readBehaviours=readBehaviours;
	}

	protected DicomPixelCodec2(Array data,Stream stream,WriteBehaviours writeBehaviours)
	{
		writer=new BinaryWriter(stream);

		// Any array that is not byte[] is taken as ushort[]. Another element type leaves both
		// buffers null.
		if(data is byte[])
		{
			sourceBytes=data as byte[];
		}
		else
		{
			sourceShorts=data as ushort[];
		}

		this.writeBehaviours=writeBehaviours;
	}

	#region Misc.

	/// <summary>
	/// Finishes reading a scan.
	/// </summary>
	protected abstract void FinishScan();

	/// <summary>
	/// Writes a single byte.
	/// </summary>
	/// <param name="df">Byte to write.</param>
	protected abstract void WriteSampleByte(Byte df);

	/// <summary>
	/// The frame markers supported.
	/// </summary>
	protected abstract ColourSpace[] GetMarkers();

	/// <summary>
	/// Converts data embedded in a comment segment to a string.
	/// </summary>
	private String ReadCommentText()
	{
		// The length counts its own two bytes.
		var fywm=(UInt16)(ReadUInt16()-2);
		
		var ywm=new Byte[fywm];
		inputStream.Read(ywm,0,fywm);
		
		return Encoding.ASCII.GetString(ywm);
	}

	/// <summary>
	/// Determines the type of image embedded in the file.
	/// </summary>
	/// <param name="tmp">Section of data stream.</param>
	/// <returns>The type of image encoded.</returns>
	public static Nullable<ColourSpace> ReadMarker(Byte[] tmp)
	{
		if(tmp.Length<2)
		{
			return null;
		}

		// Scanning starts at 2, past the start-of-image marker. Each step skips a segment by its
		// length plus the two marker bytes. For example, length bytes 0 and 16 at i=2 move i to
		// 20.
		Int32 i=2;
		ColourSpace[] qzs={ColourSpace.BaselineFrame,ColourSpace.ExtendedSequentialFrame,ColourSpace.ProgressiveFrame,ColourSpace.LosslessFrame,ColourSpace.DifferentialSequentialFrame,ColourSpace.DifferentialProgressiveFrame,ColourSpace.DifferentialLosslessFrame,ColourSpace.ArithmeticExtendedFrame,ColourSpace.ArithmeticProgressiveFrame,ColourSpace.ArithmeticLosslessFrame,ColourSpace.DifferentialArithmeticSequentialFrame,ColourSpace.DifferentialArithmeticProgressiveFrame,ColourSpace.DifferentialArithmeticLosslessFrame};

		while(true)
		{
			if(i+1>=tmp.Length)
			{
				return null;
			}

			if(tmp[i]!=255)
			{
				return null;
			}

			ColourSpace x=(ColourSpace)tmp[i+1];
		
			// The first frame header found gives the result. Running out of data or finding a byte
			// other than 255 where a marker should be gives null.
			if(qzs.Contains(x))
			{
				return x;
			}

			if(i+3>=tmp.Length)
			{
				return null;
			}

			i+=(tmp[i+2]<<8)+tmp[i+3]+2;

			if(i<=2||i>=tmp.Length-4)
			{
				return null;
			}
		}
	}
	#endregion

	#region Files
	/// <summary>
	/// Reads marker segments until the image or, if requested, a scan header is reached.
	/// </summary>
	public Boolean ReadImageData(Boolean stopAtScan)
	{
		while(true)
		{
			var value=inputStream.ReadByte();

			if(value==-1)
			{
				throw new EndOfStreamException();
			}

			var code=(Byte)value;

			// 255 fill bytes before a marker are skipped. Any other byte is taken as a marker
			// code.
			if(code==255) //FF
			{
				continue;
			}

			ColourSpace x=(ColourSpace)code;

			if(x==ColourSpace.TemMarker)
			{
				ProcessTemMarker();
			}
			else if(x==ColourSpace.Reserved79)
			{
				// This marker is handed to ReadFrameHeader, where EnsureMarkerSupported decides
				// whether it is accepted.
				ReadFrameHeader(x);
			}
			else
			{
				switch(x)
				{
					case ColourSpace.BaselineFrame:
					case ColourSpace.ExtendedSequentialFrame:
					case ColourSpace.LosslessFrame:
					case ColourSpace.DifferentialSequentialFrame:
					case ColourSpace.DifferentialProgressiveFrame:
					case ColourSpace.DifferentialLosslessFrame:
					case ColourSpace.ArithmeticExtendedFrame:
					case ColourSpace.ArithmeticProgressiveFrame:
					case ColourSpace.ArithmeticLosslessFrame:
					case ColourSpace.DifferentialArithmeticSequentialFrame:
					case ColourSpace.DifferentialArithmeticProgressiveFrame:
					case ColourSpace.DifferentialArithmeticLosslessFrame:
					case ColourSpace.Jpg7Marker:
						ReadFrameHeader(x);
						break;
					// A progressive frame ends the loop with false, and its segment is left unread
					// in the stream.
					case ColourSpace.ProgressiveFrame:
						return false;
					case ColourSpace.HuffmanTablesMarker:
						ReadHuffmanTables();
						break;
					case ColourSpace.ExtensionMarker:
						ReadExtensionSegment();
						break;
					case ColourSpace.ArithmeticConditioningMarker:
						ReadArithmeticConditioning();
						break;
					case ColourSpace.Restart0Marker:
						ProcessRestart0();
						break;
					case ColourSpace.Restart1Marker:
						ProcessRestart1();
						break;
					case ColourSpace.Restart2Marker:
						ProcessRestart2();
						break;
					case ColourSpace.Restart3Marker:
						ProcessRestart3();
						break;
					case ColourSpace.Restart4Marker:
						ProcessRestart4();
						break;
					case ColourSpace.Restart5Marker:
						ProcessRestart5();
						break;
					case ColourSpace.Restart6Marker:
						ProcessRestart6();
						break;
					case ColourSpace.Restart7Marker:
						ProcessRestart7();
						break;
					case ColourSpace.StartOfImage:
						ProcessStartOfImage();
						break;
					case ColourSpace.EndOfImage:
						ProcessEndOfImage();
						break;
					case ColourSpace.StartOfScan:
						ReadScanHeader();

						// With stopAtScan the method returns right after the scan header, with the
						// bit buffer primed and FinishScan not yet called.
						if(stopAtScan)
						{
							return true;
						}

						FinishScan();

						// A scan that covers every frame component ends the loop, so the method
						// returns true without waiting for the end-of-image marker.
						if(scanComponentCount==frameComponentCount)
						{
							trailerSeen=true;
						}
						break;
					case ColourSpace.QuantTablesMarker:
						ReadQuantTables();
						break;
					case ColourSpace.DnlMarker:
						ProcessDnlMarker();
						break;
					case ColourSpace.RestartIntervalMarker:
						ReadRestartInterval();
						break;
					case ColourSpace.HierarchicalMarker:
						ProcessHierarchicalMarker();
						break;
					case ColourSpace.ExpandMarker:
						ProcessExpandMarker();
						break;
					case ColourSpace.App0Marker:
					case ColourSpace.App1Marker:
					case ColourSpace.App2Marker:
					case ColourSpace.App3Marker:
					case ColourSpace.App4Marker:
					case ColourSpace.App5Marker:
					case ColourSpace.App6Marker:
					case ColourSpace.App7Marker:
					case ColourSpace.App8Marker:
					case ColourSpace.App9Marker:
					case ColourSpace.App10Marker:
					case ColourSpace.App11Marker:
					case ColourSpace.App12Marker:
					case ColourSpace.App13Marker:
					case ColourSpace.App15Marker:
						ReadSegmentBody(x);
						break;
					case ColourSpace.AdobeMarker:
						ReadAdobeSegment(); //Adobe Application Segment
						break;
					case ColourSpace.ReservedJpgMarker:
						ProcessReservedMarker();
						break;
					case ColourSpace.Jpg8Marker:
						ReadHeaderSegments();
						break;
					case ColourSpace.TemporaryMarker:
						ProcessTemporaryMarker();
						break;
					case ColourSpace.CommentMarker:
						ReadComment();
						break;
					default:
						break;
				}
			}

			if(trailerSeen)
			{
				return true;
			}
		}
	}

	/// <summary>
	/// Reads an application segment, noting whether it is a JFIF segment.
	/// </summary>
	protected virtual void ReadSegmentBody(ColourSpace marker)
	{
		var length=ReadUInt16();
		// The length counts its own two bytes. A length below 2 makes the array size negative,
		// which throws.
		var data=new Byte[length-2];
		inputStream.Read(data,0,length-2);

		// length>=6 guarantees at least four data bytes for the check. A match sets
		// endOfImageSeen.
		if(length>=6&&data[0]==74&&data[1]==70&&data[2]==73&&data[3]==70) //JFIF
		{
			endOfImageSeen=true;
		}
	}

	/// <summary>
	/// Reads an Adobe application segment.
	/// </summary>
	protected virtual void ReadAdobeSegment()
	{
		var length=ReadUInt16();
		Byte[] a=new Byte[length-2];
		inputStream.Read(a,0,length-2);

		// length>=12 guarantees a[11] exists. A zero in that byte sets zeroTransform.
		if(a.Length>=12&&a[0]==65&&a[1]==100&&a[2]==111&&a[3]==98&&a[4]==101) //Mark as Adobe image.
		{
			zeroTransform=a[11]==0;
			adobeSeen=true;
		}
	}

	/// <summary>
	/// Handles a restart marker.
	/// </summary>
	protected virtual void ProcessRestart0()
	{
	}

	/// <summary>
	/// Reads a JPG extension segment, which is not supported.
	/// </summary>
	protected virtual void ReadExtensionSegment()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Reads arithmetic conditioning tables, which are not supported.
	/// </summary>
	protected virtual void ReadArithmeticConditioning()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart1()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart2()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart3()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart4()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart5()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart6()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a restart marker outside a scan, which is not supported.
	/// </summary>
	protected virtual void ProcessRestart7()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a define-number-of-lines marker, which is not supported.
	/// </summary>
	protected virtual void ProcessDnlMarker()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a hierarchical progression marker, which is not supported.
	/// </summary>
	protected virtual void ProcessHierarchicalMarker()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles an expand reference marker, which is not supported.
	/// </summary>
	protected virtual void ProcessExpandMarker()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a reserved JPG marker, which is not supported.
	/// </summary>
	protected virtual void ProcessReservedMarker()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a reserved JPG marker, which is not supported.
	/// </summary>
	protected virtual void ProcessTemporaryMarker()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Handles a marker without a segment.
	/// </summary>
	protected virtual void ProcessTemMarker()
	{
	}

	/// <summary>
	/// Handles the start of image.
	/// </summary>
	protected virtual void ProcessStartOfImage()
	{
	}

	/// <summary>
	/// Reads extended parameter segments.
	/// </summary>
	protected virtual void ReadHeaderSegments()
	{
	}

	/// <summary>
	/// End of image.
	/// </summary>
	protected virtual void ProcessEndOfImage()
	{
		trailerSeen=true;
	}

	/// <summary>
	/// Reads a quantization table section from the file.
	/// </summary>
	protected virtual void ReadQuantTables()
	{
		var u=ReadUInt16();
		// The end is computed after the length word, so the loop reads tables until the segment is
		// used up. This needs a seekable stream.
		long end=inputStream.Position+u-2;

		while(inputStream.Position<end)
		{
			var j=inputStream.ReadByte();
			var tablePrecision=(byte)(j>>4);
			// The high nibble is the precision and the low nibble is the table id. Ids above 3
			// overflow the four-entry array.
			var id=(byte)(j&15);
			QuantTable arithdata=new QuantTable(inputStream,tablePrecision);
			quantTables[id]=arithdata;
		}
	}

	/// <summary>
	/// Reads a restart interval from the file.
	/// </summary>
	protected virtual void ReadRestartInterval()
	{ //Reads in a new restart interval.
		// The segment length is skipped.
		ReadUInt16();
		restartInterval=ReadUInt16();
	}

	/// <summary>
	/// Reads scan header from the file.
	/// </summary>
	protected virtual void ReadScanHeader()
	{ //Reads in a new scanning header
		ReadUInt16();
		
		scanComponentCount=(Byte)inputStream.ReadByte();
		scanComponentIds=DicomHelpers.CreateByteArray(scanComponentCount);
		scanDcTables=DicomHelpers.CreateByteArray(scanComponentCount);
		scanAcTables=DicomHelpers.CreateByteArray(scanComponentCount);

		for(int u=0;u<scanComponentCount;u++)
		{
			scanComponentIds[u]=(Byte)inputStream.ReadByte();

			var ti=(Byte)inputStream.ReadByte();
			
			scanDcTables[u]=(Byte)(ti>>4);
			scanAcTables[u]=(Byte)(ti&15);
		}

		spectralStart=(Byte)inputStream.ReadByte();
		spectralEnd=(Byte)inputStream.ReadByte();
		var i=(Byte)inputStream.ReadByte();
		successiveHigh=(Byte)(i>>4);
		successiveLow=(Byte)(i&15);

		// This must stay last: it primes the bit buffer with the first three bytes after the scan
		// header, which are entropy-coded data.
		ResetBitBuffer();
	}

	/// <summary>
	/// Reads a frame header from the file.
	/// </summary>
	protected virtual void ReadFrameHeader(ColourSpace qzq)
	{ //Reads in a new frame header
		// The check runs before any byte is read, so an unsupported frame throws with its length
		// still unread.
		EnsureMarkerSupported(qzq);

		currentMarker=qzq;

		ReadUInt16();

		this.precision=(Byte)inputStream.ReadByte();

		height=ReadUInt16();
		this.width=ReadUInt16();

		frameComponentCount=(Byte)inputStream.ReadByte();

		componentIds=DicomHelpers.CreateByteArray(frameComponentCount);
		horizontalFactors=DicomHelpers.CreateByteArray(frameComponentCount);
		verticalFactors=DicomHelpers.CreateByteArray(frameComponentCount);
		quantTableIds=DicomHelpers.CreateByteArray(frameComponentCount);

		// The maxima are reset because a new frame replaces all earlier component data.
		maxHorizontalFactor=0;
		maxVerticalFactor=0;

		for(var u=0;u<frameComponentCount;u++)
		{
			componentIds[u]=(Byte)inputStream.ReadByte();
			
			var zvn=(Byte)inputStream.ReadByte();
			
			horizontalFactors[u]=(Byte)(zvn>>4);
			verticalFactors[u]=(Byte)(zvn&15);
			
			quantTableIds[u]=(Byte)inputStream.ReadByte();
			
			maxHorizontalFactor=Math.Max(maxHorizontalFactor,horizontalFactors[u]);
			maxVerticalFactor=Math.Max(maxVerticalFactor,verticalFactors[u]);
		}
	}

	/// <summary>
	/// Checks to see if an image type is supported.
	/// </summary>
	/// <param name="qzy">Image format to check.</param>
	protected virtual void EnsureMarkerSupported(ColourSpace qzy)
	{ //Checks whether a format is as the correct type
		// Each subclass lists its accepted frame markers through GetMarkers.
		if(!GetMarkers().Contains(qzy))
		{
			throw new DicomException(732,(long)qzy);
		}
	}

	protected virtual void ReadComment()
	{ //Read APPn / JPEG Comment Section
		String j=ReadCommentText();
		this.comments.Add(j);
	}

	/// <summary>
	/// Reads a DHT table from the file.
	/// </summary>
	protected virtual void ReadHuffmanTables()
	{
		var a=ReadUInt16();

		long b=inputStream.Position+a-2;

		while(inputStream.Position<b)
		{
			var ni=(Byte)inputStream.ReadByte();
			
			// Class 0 is DC and anything else is AC. The id indexes four-entry arrays.
			var tableClass=ni>>4;
			var w=ni&15;
			// Index 0 is left unused so that entries 1 to 16 hold the count of codes for each code
			// length, and o is their total.
			var tc=DicomHelpers.CreateByteArray(17);

			inputStream.Read(tc,1,16);

			Int32 o=0;

			for(Int32 r=1;r<17;r++)
			{
				o+=tc[r];
			}

			var vq=DicomHelpers.CreateByteArray(o);
			inputStream.Read(vq,0,o);

			this.SetHuffmanTable(tableClass==0,w,tc,vq);

			if(tableClass!=0)
			{
				acTables[w]=HuffmanTable.Create(tc,vq,true);
			}
			else
			{
				dcTables[w]=HuffmanTable.Create(tc,vq,false);
			}
		}
	}

	/// <summary>
	/// Stores a DHT table.
	/// </summary>
	/// <param name="h">Whether it's a DC table or not.</param>
	/// <param name="i">Selector (0-3).</param>
	/// <param name="geb">Huffman bit arrangement.</param>
	/// <param name="ebi">Huffman values.</param>
	public void SetHuffmanTable(Boolean h,Int32 i,Byte[] geb,Byte[] ebi)
	{
		HuffmanTable j=HuffmanTable.Create(geb,ebi,!h);

		if(h)
		{
			dcTables[i]=j;
		}
		else
		{
			acTables[i]=j;
		}
	}
	#endregion

	#region IO
	/// <summary>
	/// Reads a WORD from the stream. Big-endian.
	/// </summary>
	/// <returns>WORD read.</returns>
	protected UInt16 ReadUInt16()
	{
		// This is big-endian. At end of stream ReadByte gives -1 twice, so the result is 65279,
		// not an error.
		return (UInt16)(inputStream.ReadByte()*256+inputStream.ReadByte());
	}

	/// <summary>
	/// Refills the bit buffer after consuming bits.
	/// </summary>
	/// <param name="count">Number of bits consumed.</param>
	internal virtual void FillBitBuffer(int count)
	{
		bitBuffer<<=count;
		bitPosition+=count;

		// The buffer keeps bits most-significant first, and bitPosition is the shift for the next
		// byte. Since valid bits equal 24 minus bitPosition and the loop stops at zero or below,
		// every refill leaves at least 24 valid bits. For example, a reset loads three bytes at
		// shifts 24, 16 and 8.
		while(bitPosition>0)
		{
			int value=inputStream.ReadByte();

			// A 255 followed by 0 is a stuffed data byte: the 0 is consumed and 255 is kept. A 255
			// followed by anything else begins a marker, so both bytes are stepped back for the
			// marker loop and zeros are fed instead. This needs a seekable stream.
			if(value==255&&inputStream.ReadByte()!=0)
			{
				inputStream.Position-=2;
				value=0;
			}

			bitBuffer+=(uint)(value<<bitPosition);
			bitPosition-=8;
		}
	}

	protected void ResetAfterSegment(int count)
	{
		// This consumes two bytes, such as the marker FillBitBuffer stepped back before, and then
		// restarts the bit buffer from the following data.
		inputStream.ReadByte();
		inputStream.ReadByte();
		ResetBitBuffer();
	}

	protected void ResetBitBuffer()
	{
		bitPosition=24;
		bitBuffer=0;
		FillBitBuffer(0);
	}

	protected void WriteByte(byte value)
	{
		writer.Write(value);
	}

	protected void WriteUInt16(ushort value)
	{
		writer.Write((byte)(value>>8));
		writer.Write((byte)(value&255));
	}

	protected void WriteMarker(ColourSpace marker,int length)
	{
		WriteByte(255);
		WriteByte((byte)marker);

		// A length of 0 means the marker has no segment, as for start and end of image.
		if(length!=0)
		{
			WriteUInt16((ushort)length);
		}
	}

	private void WriteStartOfImage()
	{
		WriteMarker(ColourSpace.StartOfImage,0);
	}

	private void WriteComment(string text)
	{
		byte[] data=Encoding.ASCII.GetBytes(text);
		// The length counts its own two bytes.
		ushort length=(ushort)(2+(ushort)text.Length);
		WriteMarker(ColourSpace.CommentMarker,length);
		writer.BaseStream.Write(data,0,data.Length);
	}

	protected virtual void WriteFrameHeader()
	{
		// 8 covers the length word, precision, height, width and the component count, plus 3 bytes
		// per component. Three components give 17.
		WriteMarker(currentMarker,(ushort)(8+frameComponentCount*3));
		WriteByte(precision);
		WriteUInt16(height);
		WriteUInt16(this.width);
		WriteByte(frameComponentCount);

		for(int i=0;i<frameComponentCount;i++)
		{
			WriteByte(componentIds[i]);
			WriteByte((byte)((horizontalFactors[i]<<4)+verticalFactors[i]));
			WriteByte(quantTableIds[i]);
		}
	}

	protected virtual void WriteScanHeader(byte first,byte last)
	{
		// 6 covers the length word, the count byte and the three spectral and approximation bytes,
		// plus 2 per component. first=0 and last=2 give 12.
		WriteMarker(ColourSpace.StartOfScan,6+(last-first+1)*2);
		WriteByte((byte)(last-first+1));

		for(int i=first;i<=last;i++)
		{
			WriteByte(scanComponentIds[i]);
			WriteByte((byte)((scanDcTables[i]<<4)+scanAcTables[i]));
		}

		WriteByte(spectralStart);
		WriteByte(spectralEnd);
		WriteByte((byte)((successiveHigh<<4)+successiveLow));
	}

	protected virtual void WriteQuantTables()
	{
		ushort length=2;

		foreach(QuantTable table in quantTables)
		{
			if(table!=null)
			{
				// 65 is the id byte plus 64 entries, and precision 1 adds 64 for 16-bit entries.
				// One 8-bit and one 16-bit table give 2+65+129=196.
				length+=(ushort)(65+64*table.Precision);
			}
		}

		WriteMarker(ColourSpace.QuantTablesMarker,length);

		for(int i=0;i<4;i++)
		{
			QuantTable table=quantTables[i];

			if(table==null)
			{
				continue;
			}

			WriteByte((byte)((table.Precision<<4)+i));

			if(table.Precision!=0)
			{
				byte[] data=DicomHelpers.CreateByteArray(128);

				for(int j=0;j<64;j++)
				{
					data[j*2]=(byte)(table.Table[j]>>8);
					data[j*2+1]=(byte)(table.Table[j]&255);
				}

				writer.BaseStream.Write(data,0,128);
			}
			else
			{
				byte[] data=DicomHelpers.CreateByteArray(64);

				for(int j=0;j<64;j++)
				{
					data[j]=(byte)table.Table[j];
				}

				writer.BaseStream.Write(data,0,64);
			}
		}
	}

	protected virtual void WriteHuffmanTables()
	{
		int length=2;

		for(byte i=0;i<4;i++)
		{
			HuffmanTable table=dcTables[i];

			if(table!=null)
			{
				// 17 is the class and id byte plus 16 code-length counts, followed by one byte per
				// symbol.
				length+=17+table.CountCodes();
			}

			table=acTables[i];

			if(table!=null)
			{
				length+=17+table.CountCodes();
			}
		}

		WriteMarker(ColourSpace.HuffmanTablesMarker,length);

		for(byte i=0;i<4;i++)
		{
			HuffmanTable table=dcTables[i];

			if(table!=null)
			{
				WriteByte(i);
				// Codes keeps the same layout as when read, with the counts in entries 1 to 16.
				writer.BaseStream.Write(table.Codes,1,16);
				writer.BaseStream.Write(table.Data,0,table.CountCodes());
			}

			table=acTables[i];

			if(table!=null)
			{
				// 16+i puts class 1 (AC) in the high nibble.
				WriteByte((byte)(16+i));
				writer.BaseStream.Write(table.Codes,1,16);
				writer.BaseStream.Write(table.Data,0,table.CountCodes());
			}
		}
	}

	public void LoadFromDataSet(DicomDataSet dataSet)
	{
		var size=dataSet.Size;
		this.width=(ushort)size.Width;
		height=(ushort)size.Height;
		frameComponentCount=scanComponentCount=(byte)dataSet.Planes;

		// Lossless codecs keep the exact bit depth. Others round to 8 or 12, so 10 bits stored
		// gives 12.
		if(this is JpegLosslessDecoder||this is JpegLsCodec)
		{
			precision=(byte)dataSet.BitsStored;
		}
		else
		{
			precision=(byte)(dataSet.BitsStored>8?12:8);
		}
	}

	protected void WriteComments()
	{
		// The start-of-image marker is written even when comments are omitted.
		WriteStartOfImage();

		if(writeBehaviours.OmitJpegComments)
		{
			return;
		}

		foreach(string comment in this.comments)
		{
			WriteComment(comment);
		}
	}

	protected void WriteEndOfImage(bool padToEven)
	{
		// On a seekable stream at an odd position, one 255 fill byte goes before the marker so the
		// output length is even. The reader skips 255 bytes before a marker code.
		if(padToEven&&writer.BaseStream.CanSeek&&(writer.BaseStream.Position&1L)==1L)
		{
			WriteByte(255);
		}

		WriteMarker(ColourSpace.EndOfImage,0);
	}
	#endregion

	#region Huffman decoding
	/// <summary>
	/// Decodes a huffman code.
	/// </summary>
	protected ushort ReadHuffmanCode(HuffmanTable table)
	{
		// The next 16 bits index the lookup table. A length of up to 16 is consumed at once, and
		// larger values need ReadLongHuffmanCode.
		uint index=bitBuffer>>16;
		byte length=table.SymbolBits[index];

		if(length<=16)
		{
			FillBitBuffer(length);
			return table.Table[index];
		}

		return ReadLongHuffmanCode(table,(ushort)index,length);
	}

	protected ushort ReadHuffmanSymbol(HuffmanTable table)
	{
		uint index=bitBuffer>>16;
		FillBitBuffer(table.SymbolBits[index]);
		return table.Table[index];
	}

	private ushort ReadLongHuffmanCode(HuffmanTable table,ushort index,byte length)
	{
		byte size=table.SymbolIndex[index];

		// Up to 24 bits can be read straight from the buffer, because FillBitBuffer always leaves
		// at least 24 valid bits. Longer codes are consumed in two steps, the rest first and then
		// size+1 bits.
		if(length<=24)
		{
			ushort value=(ushort)((bitBuffer>>(32-length))&HuffmanTable.Masks[size]);

			if(value<HuffmanTable.Bases[size])
			{
				// Offsets is the same table that WriteHuffmanRun and WriteHuffmanCoefficient
				// subtract for values above 32768.
				value+=HuffmanTable.Offsets[size];
			}

			FillBitBuffer(length);
			return value;
		}

		int rest=length-size-1;
		FillBitBuffer(rest);
		ushort extra=(ushort)((bitBuffer>>(32-size-1))&HuffmanTable.Masks[size]);

		if(extra<HuffmanTable.Bases[size])
		{
			extra+=HuffmanTable.Offsets[size];
		}

		FillBitBuffer(size+1);
		return extra;
	}

	/// <summary>
	/// Decodes a huffman value.
	/// </summary>
	/// <param name="hufftable">Huffman table.</param>
	/// <param name="last">Run length read from the symbol.</param>
	/// <returns>Decoded huffman value.</returns>
	protected short ReadHuffmanMagnitude(HuffmanTable hufftable,out byte last)
	{
		ushort pos=(ushort)(bitBuffer>>16);
		
		byte length=hufftable.SymbolValues[pos];
		byte size=hufftable.SymbolIndex[pos];
		// SymbolIndex holds the run in its high nibble and the size in its low nibble. The code
		// and its extra bits are consumed together as length+size bits.
		last=(byte)(size>>4);
		size=(byte)(size&15);

		ushort value=(ushort)((bitBuffer>>(32-length-size))&HuffmanTable.Limits[size]);

		if(value<HuffmanTable.Bases[size])
		{
			value+=HuffmanTable.Offsets[size];
		}

		FillBitBuffer(length+size);
		return (short)value;
	}
	#endregion

	#region Huffman encoding
	protected void WriteHuffmanValue(HuffmanTable table,byte value)
	{
		ushort extended=value;

		// Values above 128 get their high byte set. For example, 200 becomes 65480, which is -56
		// as a short.
		if(extended>128)
		{
			extended|=65280;
		}

		WriteHuffmanRun(table,extended);
	}

	protected void WriteHuffmanRun(HuffmanTable table,ushort value)
	{
		byte size=HuffmanTable.ReverseLookup[value];
		WriteBitsWithPadding(table.Values[size],table.Sizes[size]);

		// Size 16 writes the code alone, with no extra bits.
		if(size==16)
		{
			return;
		}

		if(value>32768)
		{
			value-=HuffmanTable.Offsets[size];
		}

		WriteBits(value,size);
	}

	protected void WriteHuffmanCoefficient(HuffmanTable table,ushort value,byte run)
	{
		byte size=HuffmanTable.ReverseLookup[value];
		// The symbol holds the run in its high nibble. For example, run 2 and size 3 give symbol
		// 35.
		byte symbol=(byte)(size+(run<<4));
		WriteBitsWithPadding(table.Values[symbol],table.Sizes[symbol]);

		if(value>32768)
		{
			value-=HuffmanTable.Offsets[size];
		}

		WriteBitsWithPadding(value,size);
	}

	protected void WriteBits(ushort value,byte length)
	{
		// The top bitCount bits of bitBuffer are pending output, and new bits are placed directly
		// after them. Only whole bytes are emitted, so between calls bitCount stays below 8.
		bitBuffer|=((uint)value&(uint)HuffmanTable.Masks[length])<<(32-bitCount-length);
		bitCount+=length;

		while(bitCount>=8)
		{
			byte next=(byte)(bitBuffer>>24);
			writer.Write(next);

			// A written 255 is followed by a stuffed 0, so that FillBitBuffer reads it back as
			// data and not as a marker.
			if(next==255)
			{
				writer.Write((byte)0);
			}

			bitBuffer<<=8;
			bitCount-=8;
		}
	}

	protected void WriteBitsWithPadding(ushort value,byte length)
	{
		bitBuffer|=((uint)value&(uint)HuffmanTable.Limits[length])<<(32-bitCount-length);
		bitCount+=length;

		while(bitCount>=8)
		{
			byte next=(byte)(bitBuffer>>24);
			writer.Write(next);

			if(next==255)
			{
				writer.Write((byte)0);
			}

			bitBuffer<<=8;
			bitCount-=8;
		}
	}

	protected void FlushBits(ushort padding)
	{
		if(bitCount>0)
		{
			// Pending bits are padded to a byte boundary. For example, 3 pending bits take 5
			// padding bits.
			byte length=(byte)(8-bitCount);
			WriteBitsWithPadding(padding,length);
		}
	}

	protected void CountHuffmanSymbol(int[] counts,ushort value)
	{
		byte size=HuffmanTable.ReverseLookup[value];
		counts[size]++;
	}

	protected void CountHuffmanSymbolWithSize(int[] counts,ushort value,byte run)
	{
		// The symbol is a byte, so counts needs 256 entries.
		byte symbol=(byte)(HuffmanTable.ReverseLookup[value]+(run<<4));
		counts[symbol]++;
	}
	#endregion
}
