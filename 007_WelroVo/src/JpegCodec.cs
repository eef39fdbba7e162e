using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using WelroVo;

internal abstract class JpegCodec {
	protected bool HasAdobeMarker;
	protected uint BitBuffer;
	protected int BitCount;
	public StringCollection Comments = new StringCollection();
	protected byte[] ComponentIds;
	protected byte[] HorizontalSampling;
	protected byte[] VerticalSampling;
	protected byte[] QuantTableIds;
	protected byte[] ScanComponentIds;
	protected HuffmanTable[] AcTables = new HuffmanTable[4];
	protected bool IsEndOfImage;
	internal JpegCodec.JpegMarker FrameMarker;
	protected byte[] SourceBytes;
	protected QuantizationTable[] ScanComponents = new QuantizationTable[4];
	protected Stream Input;
	protected ushort[] SourceShorts;
	protected bool IsRestartPending;
	protected int PendingCount;
	internal byte ComponentCount;
	internal byte SpectralStart;
	internal byte SpectralEnd;
	internal byte SuccessiveHigh;
	internal byte SuccessiveLow;
	internal byte FrameComponentCount;
	protected int BitShift = 24;
	protected byte[] ReadBytes;
	protected ushort[] ReadShorts;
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

	protected abstract void WriteSample (byte A_0);

	protected abstract JpegCodec.JpegMarker[] SupportedMarkers ();

	protected JpegCodec (Stream A_0, Array A_1, ReadBehaviours A_2)
	{
		Input = A_0;
		if (A_1 is byte[])
			ReadBytes = (A_1 as byte[]);
		else
			ReadShorts = (A_1 as ushort[]);
		readBehaviours = A_2;
	}

	protected JpegCodec (Array A_0, Stream A_1, WriteBehaviours A_2)
	{
		Output = new BinaryWriter (A_1);
		if (A_0 is byte[])
			SourceBytes = (A_0 as byte[]);
		else
			SourceShorts = (A_0 as ushort[]);
		writeBehaviours = A_2;
	}

	protected virtual void ReadReservedSegment ()
	{
		throw new NotSupportedException();
	}

	protected virtual void ReadArithmeticCoding ()
	{
		throw new NotSupportedException();
	}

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

	protected virtual void ReadJfifSegment(JpegCodec.JpegMarker A_0)
	{
		ushort num = (ushort)(ReadUInt16() - 2);
		num = FindMarkerOffset(Input, num);
		byte[] numArray = new byte[num];
		Input.Read(numArray, 0, num);
		if (num >= 6 && numArray[0] == 74 && numArray[1] == 70 && numArray[2] == 73 && numArray[3] == 70)
		{
			IsRestartPending = true;
		}
	}

	private ushort FindMarkerOffset(Stream A_0, ushort A_1)
	{
		if (DicomGlobal.GetRegWord("TolerateFaultyJpegMarkers", 0) < 1)
		{
			return A_1;
		}
		ushort num = A_1;
		long num1 = A_0.Position;
		byte[] numArray = new byte[A_1];
		A_0.Read(numArray, 0, (int)A_1);
		for (ushort num2 = 0; num2 < A_1; num2 = (ushort)(num2 + 1))
		{
			if (numArray[num2] != 255)
			{
				continue;
			}
			if (num2 + 1 >= A_1)
			{
				byte next = (byte)A_0.ReadByte();
				if (IsKnownMarker(next))
				{
					return 0;
				}
			}
			else if (IsKnownMarker(numArray[num2 + 1]))
			{
				num = num2;
				break;
			}
		}
		A_0.Position = num1;
		return num;
	}

	private bool IsKnownMarker(byte A_0)
	{
		return A_0 == 216 || A_0 == 225 || A_0 == 192 || A_0 == 219 || A_0 == 196 || A_0 == 218;
	}

	protected virtual void ReadAdobeSegment ()
	{
		int num = ReadUInt16();
		byte[] numArray = new byte[num - 2];
		Input.Read(numArray, 0, num - 2);
		if (numArray.Length >= 12 && numArray[0] == 65 && numArray[1] == 100 && numArray[2] == 111 && numArray[3] == 98 && numArray[4] == 101)
		{
			UseColorTransform = numArray[11] == 0;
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

	protected virtual void ReadQuantizationTables ()
	{
		ushort length = ReadUInt16();
		long num = Input.Position + length - 2L;
		while (Input.Position < num)
		{
			int num1 = Input.ReadByte();
			byte num2 = (byte)(num1 >> 4);
			byte num3 = (byte)(num1 & 15);
			if (num1 < 0 || num3 >= ScanComponents.Length)
			{
				throw new InvalidDataException();
			}
			ScanComponents[num3] = new QuantizationTable(Input, num2);
		}
	}

	protected virtual void ReadRestartInterval ()
	{
		ReadUInt16();
		RestartInterval = ReadUInt16();
	}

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
			int num = 0;
			while (true)
			{
				if (num >= ComponentCount)
				{
					SpectralStart = (byte)Input.ReadByte();
					SpectralEnd = (byte)Input.ReadByte();
					byte num1 = (byte)Input.ReadByte();
					SuccessiveHigh = (byte)(num1 >> 4);
					SuccessiveLow = (byte)(num1 & 15);
					ResetBitBuffer();
					return true;
				}
				else
				{
					ScanComponentIds[num] = (byte)Input.ReadByte();
					byte num2 = (byte)Input.ReadByte();
					DcTableIds[num] = (byte)(num2 >> 4);
					AcTableIds[num] = (byte)(num2 & 15);
					num++;
				}
			}
		}
		else
		{
			return false;
		}
	}

	protected virtual void ReadStartOfFrame (JpegCodec.JpegMarker A_0)
	{
		if (DicomGlobal.GetRegWord("SkipSOFMarkerCheck", 0) == 0)
		{
			ValidateMarker(A_0);
		}
		FrameMarker = A_0;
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
			byte num = (byte)Input.ReadByte();
			HorizontalSampling[i] = (byte)(num >> 4);
			VerticalSampling[i] = (byte)(num & 15);
			QuantTableIds[i] = (byte)Input.ReadByte();
			MaxHorizontalSampling = Math.Max(MaxHorizontalSampling, HorizontalSampling[i]);
			MaxVerticalSampling = Math.Max(MaxVerticalSampling, VerticalSampling[i]);
		}
	}

	protected virtual void ValidateMarker (JpegCodec.JpegMarker A_0)
	{
		if (!SupportedMarkers().Contains(A_0))
		{
			throw new DicomException(732, (long)A_0);
		}
	}

	protected virtual void ReadCommentSegment ()
	{
		string str = ReadSegmentText();
		Comments.Add(str);
	}

	protected virtual void ReadHuffmanTables ()
	{
		ushort num = ReadUInt16();
		long num1 = Input.Position + num - 2L;
		while (Input.Position < num1)
		{
			byte num2 = (byte)Input.ReadByte();
			int num3 = num2 >> 4;
			int num4 = num2 & 15;
			if (num4 >= DcTables.Length || num4 >= AcTables.Length)
			{
				throw new DicomException(740);
			}
			byte[] numArray = DicomUtilities.AllocateBytes(17);
			Input.Read(numArray, 1, 16);
			int num5 = 0;
			for (int i = 1; i <= 16; i++)
			{
				byte num6 = numArray[i];
				if (num6 <= 0)
				{
					continue;
				}
				num5 = num6 + num5;
			}
			if (numArray.Length + num5 > num - 2)
			{
				throw new DicomException(740);
			}
			byte[] numArray1 = DicomUtilities.AllocateBytes(num5);
			Input.Read(numArray1, 0, num5);
			SetHuffmanTable((num3 == 0), num4, numArray, numArray1);
			if (num3 != 0)
				DcTables[num4] = HuffmanTable.Create(numArray, numArray1, true);
			else
				AcTables[num4] = HuffmanTable.Create(numArray, numArray1, false);
		}
	}

	public void SetHuffmanTable(bool A_0, int A_1, byte[] A_2, byte[] A_3)
	{
		HuffmanTable cyVar = HuffmanTable.Create(A_2, A_3, !A_0);
		if (!A_0)
			DcTables[A_1] = cyVar;
		else
			AcTables[A_1] = cyVar;
	}

	protected ushort ReadUInt16 ()
	{
		return (ushort)(Input.ReadByte() * 256 + Input.ReadByte());
	}

	private string ReadSegmentText ()
	{
		ushort num = (ushort)(ReadUInt16() - 2);
		byte[] numArray = new byte[num];
		Input.Read(numArray, 0, num);
		return Encoding.ASCII.GetString(numArray);
	}

	public static Nullable<JpegCodec.JpegMarker> FindMarker(byte[] A_0)
	{
		if (A_0.Length < 2)
		{
			return null;
		}
		int num = 2;
		JpegCodec.JpegMarker[] jmArray = new JpegCodec.JpegMarker[] { JpegMarker.StartOfFrameBaseline, JpegMarker.StartOfFrameExtended, JpegMarker.StartOfFrameProgressive, JpegMarker.StartOfFrameLossless, JpegMarker.StartOfFrameDifferentialSequential, JpegMarker.StartOfFrameDifferentialProgressive, JpegMarker.StartOfFrameDifferentialLossless, JpegMarker.StartOfFrameArithmeticExtended, JpegMarker.StartOfFrameArithmeticProgressive, JpegMarker.StartOfFrameArithmeticLossless, JpegMarker.StartOfFrameDifferentialArithmeticSequential, JpegMarker.StartOfFrameDifferentialArithmeticProgressive, JpegMarker.StartOfFrameDifferentialArithmeticLossless };
		do
		{
			if (A_0[num] != 255)
			{
				return null;
			}
			JpegCodec.JpegMarker jm = (JpegCodec.JpegMarker)A_0[num + 1];
			if (jmArray.Contains(jm))
			{
				return new Nullable<JpegCodec.JpegMarker>(jm);
			}
			num = num + (A_0[num + 2] << 8) + A_0[num + 3] + 2;
			if (num <= 2)
			{
				return null;
			}
		}
		while (num < A_0.Length - 4);
		return null;
	}

	public bool ReadSegments(bool A_0)
	{
		while (true)
		{
			int num = Input.ReadByte();
			if (num == -1)
			{
				throw new EndOfStreamException();
			}
			byte num1 = (byte)num;
			if (num1 == 255)
			{
				continue;
			}
			JpegCodec.JpegMarker jm = (JpegCodec.JpegMarker)num1;
			switch (jm)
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
					ReadStartOfFrame(jm);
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
						if (A_0)
						{
							return true;
						}
						ReadEndOfData();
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
					ReadJfifSegment(jm);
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

	protected void EncodeSymbol(HuffmanTable A_0, byte A_1)
	{
		ushort num = A_1;
		if (num >= 128)
		{
			num = (ushort)(num | 65280);
		}
		EncodeCoefficient(A_0, num);
	}

	protected void EncodeCoefficient(HuffmanTable A_0, ushort A_1)
	{
		byte num = HuffmanTable.ReverseLookup[A_1];
		ushort num1 = A_0.Values[num];
		byte num2 = A_0.Sizes[num];
		PutCodeBits(num1, num2);
		if (num == 16)
		{
			return;
		}
		if (A_1 > 32768)
		{
			A_1 = (ushort)(A_1 - HuffmanTable.Offsets[num]);
		}
		PutBits(A_1, num);
	}

	protected void EncodeRun (HuffmanTable A_0, ushort A_1, byte A_2)
	{
		byte num = HuffmanTable.ReverseLookup[A_1];
		byte num1 = (byte)(num + (A_2 << 4));
		ushort num2 = A_0.Values[num1];
		byte num3 = A_0.Sizes[num1];
		PutCodeBits(num2, num3);
		if (A_1 > 32768)
		{
			A_1 = (ushort)(A_1 - HuffmanTable.Offsets[num]);
		}
		PutCodeBits(A_1, num);
	}

	protected ushort DecodeSymbol(HuffmanTable A_0)
	{
		uint num = (BitBuffer >> 16);
		byte num1 = A_0.SymbolBits[num];
		if (num1 <= 16)
		{
			this.FillBitBuffer(num1);
			return A_0.Table[num];
		}
		else
		{
			return this.DecodeLongSymbol(A_0, (ushort)num, num1);
		}
	}

	protected ushort DecodeValue(HuffmanTable A_0)
	{
		uint num = (BitBuffer >> 16);
		this.FillBitBuffer(A_0.SymbolBits[num]);
		return A_0.Table[num];
	}

	private ushort DecodeLongSymbol(HuffmanTable A_0, ushort A_1, byte A_2)
	{
		ushort num1;
		byte num = A_0.SymbolIndex[A_1];
		if (A_2 > 24)
		{
			int num2 = A_2 - num - 1;
			FillBitBuffer(num2);
			num1 = (ushort)((BitBuffer >> (32 - num - 1)) & HuffmanTable.Masks[num]);
			if (num1 < HuffmanTable.Bases[num])
			{
				num1 = (ushort)(num1 + HuffmanTable.Offsets[num]);
			}
			FillBitBuffer(num + 1);
			return num1;
		}
		num1 = (ushort)((BitBuffer >> (32 - A_2)) & HuffmanTable.Masks[num]);
		if (num1 < HuffmanTable.Bases[num])
		{
			num1 = (ushort)(num1 + HuffmanTable.Offsets[num]);
		}
		FillBitBuffer(A_2);
		return num1;
	}

	protected short DecodeRun(HuffmanTable A_0, out byte A_1)
	{
		ushort num = (ushort)(BitBuffer >> 16);
		byte num4 = A_0.SymbolValues[num];
		byte num5 = A_0.SymbolIndex[num];
		A_1 = (byte)(num5 >> 4);
		byte num2 = (byte)(num5 & 15);
		ushort num3 = (ushort)((BitBuffer >> (32 - num4 - num2)) & HuffmanTable.Limits[num2]);
		if (num3 < HuffmanTable.Bases[num2])
		{
			num3 = (ushort)(num3 + HuffmanTable.Offsets[num2]);
		}
		this.FillBitBuffer(num4 + num2);
		return (short)num3;
	}

	protected void PutBits(ushort A_0, byte A_1)
	{
		BitBuffer = BitBuffer | (((uint)A_0 & (uint)HuffmanTable.Masks[A_1]) << (32 - BitCount - A_1));
		BitCount = BitCount + A_1;
		while (BitCount >= 8)
		{
			byte num = (byte)(BitBuffer >> 24);
			Output.Write(num);
			if (num == 255)
			{
				Output.Write((byte)0);
			}
			BitBuffer = BitBuffer << 8;
			BitCount = BitCount - 8;
		}
	}

	protected void PutCodeBits (ushort A_0, byte A_1)
	{
		BitBuffer = BitBuffer | (((uint)A_0 & (uint)HuffmanTable.Limits[(int)A_1]) << (32 - BitCount - A_1));
		BitCount = BitCount + (byte)A_1;
		while (true)
		{
			if (BitCount < 8)
			{
				break;
			}
			byte num = (byte)(BitBuffer >> 24);
			Output.Write(num);
			if (num == 255)
			{
				Output.Write((byte)0);
			}
			BitBuffer = BitBuffer << 8;
			BitCount = BitCount - 8;
		}
	}

	protected void FlushBits(ushort A_0)
	{
		if (BitCount > 0)
		{
			PutCodeBits(A_0, (byte)(8 - BitCount));
		}
	}

	internal virtual void FillBitBuffer (int A_0)
	{
		BitBuffer = BitBuffer << A_0;
		BitShift = BitShift + A_0;
		while (BitShift > 0)
		{
			int num = Input.ReadByte();
			if (num == 255 && Input.ReadByte() != 0)
			{
				Input.Position = Input.Position - 2L;
				num = 0;
			}
			BitBuffer = (uint)(BitBuffer + (num << (BitShift & 31)));
			BitShift = BitShift - 8;
		}
	}

	protected void SkipSegment(int A_0)
	{
		Input.ReadByte();
		Input.ReadByte();
		ResetBitBuffer();
	}

	protected void ResetBitBuffer ()
	{
		BitShift = 24;
		BitBuffer = 0;
		this.FillBitBuffer(0);
	}

	protected void CountSymbol (int[] A_0, ushort A_1)
	{
		byte num = HuffmanTable.ReverseLookup[A_1];
		A_0[num] = A_0[num] + 1;
	}

	protected void CountSymbolExtended (int[] A_0, ushort A_1, byte A_2)
	{
		byte num = (byte)(HuffmanTable.ReverseLookup[A_1] + (A_2 << 4));
		A_0[num] = A_0[num] + 1;
	}

	protected void WriteByte (byte A_0)
	{
		Output.Write(A_0);
	}

	protected void WriteUInt16 (ushort A_0)
	{
		Output.Write((byte)(A_0 >> 8));
		Output.Write((byte)(A_0 & 255));
	}

	protected void WriteMarkerHeader (JpegCodec.JpegMarker A_0, int A_1)
	{
		WriteByte (255);
		WriteByte ((byte)A_0);
		if (A_1 != 0)
		{
			WriteUInt16 ((ushort)A_1);
		}
	}

	private void WriteStartOfImage()
	{
		WriteMarkerHeader(JpegMarker.StartOfImage, 0);
	}

	private void WriteComment(string A_0)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(A_0);
		ushort length = (ushort)(2 + (ushort)A_0.Length);
		WriteMarkerHeader(JpegMarker.Comment, length);
		Output.BaseStream.Write(bytes, 0, (int)bytes.Length);
	}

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

	protected virtual void WriteScanComponents(byte A_0, byte A_1)
	{
		WriteMarkerHeader (JpegMarker.StartOfScan, 6 + (A_1 - A_0 + 1) * 2);
		WriteByte ((byte)(A_1 - A_0 + 1));
		for (int i = A_0; i <= A_1; i++)
		{
			WriteByte (ScanComponentIds[i]);
			WriteByte ((byte)((DcTableIds[i] << 4) + AcTableIds[i]));
		}
		WriteByte (SpectralStart);
		WriteByte (SpectralEnd);
		WriteByte ((byte)((SuccessiveHigh << 4) + SuccessiveLow));
	}

	protected virtual void WriteTableData ()
	{
		ushort num = 2;
		foreach (QuantizationTable c2 in ScanComponents)
		{
			if (c2 == null)
			{
				continue;
			}
			num = (ushort)(num + (ushort)(65 + 64 * c2.Precision));
		}
		WriteMarkerHeader (JpegMarker.DefineQuantizationTable, num);
		for (int num1 = 0; num1 < 4; num1++)
		{
			QuantizationTable c21 = ScanComponents[num1];
			if (c21 == null)
			{
				continue;
			}
			byte num2 = (byte)((c21.Precision << 4) + num1);
			WriteByte (num2);
			if (c21.Precision != 0)
			{
				byte[] arrray = DicomUtilities.AllocateBytes (128);
				for (int j = 0; j < 64; j++)
				{
					arrray[j * 2] = (byte)(c21.Values[j] >> 8);
					arrray[j * 2 + 1] = (byte)(c21.Values[j] & 255);
				}
				Output.BaseStream.Write(arrray, 0, 128);
			}
			else
			{
				byte[] arrray = DicomUtilities.AllocateBytes (64);
				for (int j = 0; j < 64; j++)
				{
					arrray[j] = (byte)c21.Values[j];
				}
				Output.BaseStream.Write(arrray, 0, 64);
			}
		}
	}

	protected virtual void WriteHuffmanTables ()
	{
		int num = 2;
		for (byte i = 0; i < 4; i++)
		{
			HuffmanTable cy = AcTables[i];
			if (cy != null)
			{
				num += 17 + cy.CountCodes ();
			}
			cy = DcTables[i];
			if (cy != null)
			{
				num += 17 + cy.CountCodes ();
			}
		}
		WriteMarkerHeader (JpegMarker.DefineHuffmanTable, num);
		for (byte num2 = 0; num2 < 4; num2++)
		{
			HuffmanTable cy1 = AcTables[num2];
			if (cy1 != null)
			{
				this.WriteByte (num2);
				Output.BaseStream.Write(cy1.Codes, 1, 16);
				Output.BaseStream.Write(cy1.Data, 0, cy1.CountCodes ());
			}
			HuffmanTable cy2 = DcTables[num2];
			if (cy2 != null)
			{
				this.WriteByte ((byte)(16 + num2));
				Output.BaseStream.Write(cy2.Codes, 1, 16);
				Output.BaseStream.Write(cy2.Data, 0, cy2.CountCodes ());
			}
		}
	}

	public void LoadDataSet(WelroVo.DicomDataSet A_0)
	{
		this.Width = (ushort)A_0.Size.Width;
		Height = (ushort)A_0.Size.Height;
		this.ComponentCount = (this.FrameComponentCount = (byte)A_0.Planes);
		if (this is JpegLosslessCodec)
		{
			this.SamplePrecision = (byte)A_0.BitsStored;
			return;
		}
		else if (this is JpegLSCodec)
		{
			this.SamplePrecision = (byte)A_0.BitsStored;
			return;
		}
		else
		{
			this.SamplePrecision = (byte)((A_0.BitsStored > 8 ? 12 : 8));
			return;
		}
	}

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

	protected void WriteEndMarker (bool A_0)
	{
		if (A_0 && this.Output.BaseStream.CanSeek && (this.Output.BaseStream.Position & (long)1) == (long)1)
		{
			WriteByte (255);
		}
		WriteMarkerHeader(JpegMarker.EndOfImage, 0);
	}

	private delegate byte ByteSource();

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
