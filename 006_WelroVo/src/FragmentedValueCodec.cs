/*
 * Reads and writes element values through per-slot fragment buffers, using one method set for both
 * directions. Phase 0 reads and decodes bytes from slot buffers and refills them through
 * PrepareSegment. Phase.Second encodes values into a shared output buffer and flushes it through
 * FinishSegment. Other phases only add to ValueLength, which gives a sizing pass. When
 * UsesFragments is set, the Dispatch helpers send every multi-byte value through byte-swapping
 * variants. The nested FragmentBuffers class keeps the read and write offsets that these paths
 * share.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

#pragma warning disable

internal abstract class FragmentedValueCodec : Loggable
{
	/// <summary>
	/// Copied from the logger's level when the instance is built, and can be replaced later through
	/// SetLogLevel.
	/// </summary>
	private LogLevel _fileLogLevel = Logger.CurrentLevel();
	public LogLevel FileLogLevel
	{
		get { return (_fileLogLevel); }
	}

	public void SetLogLevel(LogLevel level)
	{
		_fileLogLevel = level;
	}

	internal abstract ReadBehaviours GetReadBehaviours();
	internal abstract WriteBehaviours GetWriteBehaviours();
	protected const int ItemHeaderLength = 4;
	protected const int SmallBufferLimit = 256;
	/// <summary>
	/// Set from a shared counter with Interlocked.Increment, so instances built on different
	/// threads still get distinct ids; Name exposes it as text.
	/// </summary>
	internal int Id;
	private static int instanceCounter = 0;

	static FragmentedValueCodec()
	{
		// The registry value, or 65536 if none is set, is the size requested from PrepareSegment
		// each time ReadBytesChecked refills a slot.
		BlockSize = (uint)DicomGlobal.GetRegWord("BlockSize", 65536);
		textEncoding = ImageUtilities.d();
	}

	public string Name
	{
		get
		{
			return Id.ToString();
		}
	}

	/// <summary>
	/// Lazily allocated 1 MiB buffer used only by ReadStreamValue and kept for later calls.
	/// </summary>
	private byte[] streamBuffer;
	protected FragmentBuffers Fragments;
	internal string TransferSyntax;
	internal bool IsComplete;
	internal bool IsCompressed;
	internal bool UsesFragments;
	internal bool HasOffsetTable;
	internal bool IsExplicitLength;
	internal bool IsBigEndianSyntax;
	/// <summary>
	/// Slot used by the last ReadBytesChecked or WriteBytes call; the Unbuffered checks in both
	/// methods compare against it.
	/// </summary>
	protected TagKind CurrentSegment;
	/// <summary>
	/// Lazily allocated 1 MiB buffer used only by CopyFragments.
	/// </summary>
	private byte[] copyBuffer;
	protected static uint BlockSize;
	internal bool IsReadOnly;
	internal Dictionary<string, object> UserData;
	internal string Label;
	internal bool IsTolerant;
	internal bool IsLenient;
	/// <summary>
	/// Running count of bytes consumed by ReadBytesChecked; ReleaseSegment lowers it by one for
	/// each byte handed back.
	/// </summary>
	internal long ByteCount;
	/// <summary>
	/// Grows by every length passed to WriteBytes in non-Second phases and by each copied chunk in
	/// Phase.Second, so a sizing pass and a real write both accumulate here.
	/// </summary>
	internal long ValueLength;
	internal CompressionPlanner ValueBuffer;
	internal bool IsInitialized;

	public int GetStreamOffset()
	{
		return _streamOffset;
	}

	public void SetStreamOffset(int offset)
	{
		_streamOffset = offset;
	}

	private int _streamOffset = 0;

	private static readonly Encoding textEncoding;

	internal FragmentedValueCodec()
	{
		IsComplete = false;
		SetStreamOffset(0);
		CurrentSegment = TagKind.f;
		UsesFragments = false;
		HasOffsetTable = false;
		IsExplicitLength = false;
		ByteCount = 0;
		ValueLength = 0;
		// Bit 0 of the registry word sets IsTolerant and bit 1 sets IsLenient; the default of 1
		// gives tolerant but not lenient.
		int tolerant = DicomGlobal.GetRegWord("Tolerant", 1);
		IsTolerant = ((tolerant & 1) > 0);
		IsLenient = ((tolerant & 2) > 0);
		Id = Interlocked.Increment(ref instanceCounter);
		ValueBuffer = new CompressionPlanner();
		Fragments = new FragmentBuffers();
		UserData = new Dictionary<string, object>();
		IsInitialized = true;
	}

	internal abstract bool IsEncapsulatedValue();
	internal abstract uint ReadElement(DicomDataSet dataSet, Phase phase);
	internal abstract void PrepareSegment(TagKind segment, uint size);
	internal abstract void FinishSegment(TagKind segment);
	internal abstract Stream OpenStream();
	internal abstract void FlushBuffers();
	internal abstract void ResetState(byte first, byte second);

	internal virtual bool IsLengthUnset()
	{
		return false;
	}

	private byte[] GetCopyBuffer()
	{
		if (copyBuffer == null)
		{
			copyBuffer = new byte[1048576];
		}
		return copyBuffer;
	}

	/// <summary>
	/// Steps the slot's read offset back one byte so it is read again, and lowers ByteCount to
	/// match.
	/// </summary>
	internal void ReleaseSegment(TagKind segment)
	{
		Fragments.DecrementReadOffset(segment);
		ByteCount--;
	}

	internal void ReleaseSegments(TagKind segment, int count)
	{
		for (int i = 0; i < count; i++)
		{
			ReleaseSegment(segment);
		}
	}

	internal virtual ulong GetFixedSize(Phase phase)
	{
		return 0;
	}

	/// <summary>
	/// The base behaviour completes the slot in Phase.Second. In phase 0 it moves the read offset
	/// to the slot's end, so the next read finds nothing available and must refill through
	/// PrepareSegment. Other phases do nothing.
	/// </summary>
	internal virtual void WriteValue(TagKind segment, Phase phase, bool last)
	{
		if (phase == Phase.Second)
		{
			FinishSegment(segment);
		}
		else if (phase == 0)
		{
			Fragments.ResetReadOffset(segment);
		}
	}

	internal uint ReadBytes(byte[] buffer, uint length, TagKind segment)
	{
		return ReadBytesChecked(buffer, length, segment, true);
	}

	/// <summary>
	/// Fills buffer with length bytes from the slot and refills through PrepareSegment as needed.
	/// Example: 10 bytes requested with 6 available copies 6, refills, then copies the remaining 4.
	/// When strict is false, a refill that yields nothing or throws returns the count copied so
	/// far. When strict is true, it throws instead.
	/// </summary>
	internal uint ReadBytesChecked(byte[] buffer, uint length, TagKind segment, bool strict)
	{
		uint requested = length;
		uint offset = 0;
		TagKind source = segment;
		// Unbuffered has no slot of its own and reads from the PduHeaderSegment slot.
		if (source == TagKind.Unbuffered)
		{
			source = TagKind.PduHeaderSegment;
		}
		// Two Unbuffered reads in a row hand back the previous byte, so this read starts one byte
		// earlier.
		if (segment == TagKind.Unbuffered && CurrentSegment == TagKind.Unbuffered)
		{
			ReleaseSegment(source);
		}
		while (length > 0)
		{
			uint count = Math.Min(length, Fragments.GetAvailable(source));
			if (count > 0)
			{
				Fragments.CopyFromSegment(buffer, offset, count, source);
				length -= count;
				ByteCount += count;
				offset += count;
			}
			if (length > 0)
			{
				try
				{
					PrepareSegment(source, BlockSize);
					if (Fragments.GetAvailable(source) == 0)
					{
						if (!strict)
						{
							return requested - length;
						}
						// In strict mode a shortfall of more than one byte is an error. A
						// shortfall of exactly one byte is filled with an appended zero, and the
						// next loop pass copies it.
						if (length != 1)
						{
							throw new DicomException(this, 58);
						}
						Fragments.AppendByte(source, (byte)0);
					}
				}
				catch (DicomException exception)
				{
					if (strict)
					{
						// Before rethrowing code 406, the state is reset through ResetState(0, 0).
						if (exception.Code == 406)
						{
							ResetState(0, 0);
						}
						throw;
					}
					return requested - length;
				}
			}
		}
		// When an Unbuffered read follows a different slot and its first byte is 7, CurrentSegment
		// is updated before FlushBuffers runs, so FlushBuffers already sees the new slot.
		if (segment == TagKind.Unbuffered && CurrentSegment != TagKind.Unbuffered && buffer[0] == 7)
		{
			CurrentSegment = segment;
			FlushBuffers();
		}
		CurrentSegment = segment;
		return requested;
	}

	/// <summary>
	/// Any phase except Phase.Second only adds length to ValueLength and writes nothing. In
	/// Phase.Second the data goes into the shared output buffer at the slot's write offset.
	/// Whenever the remaining capacity is used up, FinishSegment is called, and the loop depends on
	/// it to free space.
	/// </summary>
	internal void WriteBytes(byte[] data, uint length, TagKind segment, Phase phase)
	{
		if (phase != Phase.Second)
		{
			ValueLength += length;
			return;
		}
		uint offset = 0;
		TagKind target = segment;
		// A second Unbuffered write in a row is dropped entirely, and it does not change
		// ValueLength or CurrentSegment.
		if (target == TagKind.Unbuffered && CurrentSegment == TagKind.Unbuffered)
		{
			return;
		}
		if (target == TagKind.Unbuffered)
		{
			target = TagKind.PduHeaderSegment;
		}
		while (length > 0)
		{
			uint count = Math.Min(length, Fragments.GetPending(target));
			if (count > 0)
			{
				ValueLength += count;
				Fragments.CopyIntoBuffer(data, offset, count, target);
				length -= count;
				offset += count;
			}
			if (length > 0)
			{
				FinishSegment(target);
			}
		}
		CurrentSegment = segment;
	}

	internal void SetTransferSyntax(string syntax)
	{
		// A null or empty syntax is replaced by the default from the read behaviours before
		// trimming. The four flags are then computed from the trimmed string.
		if (string.IsNullOrEmpty(syntax))
		{
			syntax = GetReadBehaviours().BlankTransferSyntax;
		}
		syntax = syntax.Trim();
		TransferSyntax = syntax;
		UsesFragments = ImageUtilities.IsExplicitBigEndian(syntax);
		HasOffsetTable = ImageUtilities.IsNotImplicitVR(syntax);
		IsExplicitLength = ImageUtilities.IsEncapsulatedSyntax(syntax);
		IsBigEndianSyntax = ImageUtilities.IsDeflatedSyntax(syntax);
	}

	/// <summary>
	/// Reverses each width-sized group of the whole array in place, so {1,2,3,4} with width 2
	/// becomes {2,1,4,3}. The array length must be a multiple of width, because Array.Reverse
	/// throws on a partial last group.
	/// </summary>
	private static void SwapBytes(byte[] data, uint width)
	{
		for (int i = 0; i < data.Length; i += (int)width)
		{
			Array.Reverse(data, i, (int)width);
		}
	}

	private byte[] ReadSwappedChecked(uint length, uint width, TagKind segment, out bool complete)
	{
		byte[] array = ReadBlock(length, segment, out complete);
		SwapBytes(array, width);
		return array;
	}

	private byte[] ReadSwapped(uint length, uint width, TagKind segment)
	{
		byte[] array = ReadBlock(length, segment);
		SwapBytes(array, width);
		return array;
	}

	private byte[] ReadBlock(uint length, TagKind segment)
	{
		byte[] array = ImageUtilities.NewByteArray((long)length);
		ReadBytes(array, length, segment);
		return array;
	}

	/// <summary>
	/// Non-strict read: complete is false when fewer than length bytes could be read. The returned
	/// array still has full size, and any bytes not read stay as allocated.
	/// </summary>
	private byte[] ReadBlock(uint length, TagKind segment, out bool complete)
	{
		byte[] array = ImageUtilities.NewByteArray((long)length);
		uint num = ReadBytesChecked(array, length, segment, false);
		complete = (num == length);
		return array;
	}

	/// <summary>
	/// Here length is a byte count, and the result holds length/2 elements. Buffer.BlockCopy works
	/// in bytes, so num is a byte offset into the ushort array.
	/// </summary>
	private ushort[] ReadUShorts(uint length, TagKind segment)
	{
		ushort[] array = ImageUtilities.NewUShortArray((long)(length / 2u));
		int num = 0;
		byte[] array2 = ImageUtilities.NewByteArray((long)length);
		while (length > 0u)
		{
			uint num2 = Math.Min(length, 65536u);
			ReadBytes(array2, num2, segment);
			System.Buffer.BlockCopy(array2, 0, array, num, (int)num2);
			num += (int)num2;
			length -= num2;
		}
		return array;
	}

	private uint[] ReadUInts(uint length, TagKind segment)
	{
		// Same chunked copy as ReadUShorts, but into 32-bit elements with a 64 KiB scratch buffer
		// reused for each chunk.
		uint[] array = ImageUtilities.NewUIntArray((long)(length / 4u));
		int num = 0;
		byte[] array2 = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num2 = Math.Min(length, 65536u);
			ReadBytes(array2, num2, segment);
			System.Buffer.BlockCopy(array2, 0, array, num, (int)num2);
			num += (int)num2;
			length -= num2;
		}
		return array;
	}

	private uint[] ReadUIntsSwapped(uint length, TagKind segment)
	{
		uint[] array = ImageUtilities.NewUIntArray((long)(length / 4u));
		int num = 0;
		byte[] array2 = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num2 = Math.Min(length, 65536u);
			ReadBytes(array2, num2, segment);
			// The whole 64 KiB scratch buffer is swapped in groups of four, but only the first
			// num2 bytes are copied out.
			SwapBytes(array2, 4u);
			System.Buffer.BlockCopy(array2, 0, array, num, (int)num2);
			num += (int)num2;
			length -= num2;
		}
		return array;
	}

	private ushort[] ReadUShortsSwapped(uint length, TagKind segment)
	{
		ushort[] array = ImageUtilities.NewUShortArray((long)(length / 2u));
		int num = 0;
		byte[] array2 = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num2 = Math.Min(length, 65536u);
			ReadBytes(array2, num2, segment);
			SwapBytes(array2, 2u);
			System.Buffer.BlockCopy(array2, 0, array, num, (int)num2);
			num += (int)num2;
			length -= num2;
		}
		return array;
	}

	private void WriteBlock(byte[] data, uint length, TagKind segment, Phase phase)
	{
		WriteBytes(data, length, segment, phase);
	}

	/// <summary>
	/// Copies the ushort array's bytes in 64 KiB chunks and writes each chunk. The phase is passed
	/// through, so in a sizing pass only ValueLength changes.
	/// </summary>
	private void WriteUShorts(ushort[] values, uint length, TagKind segment, Phase phase)
	{
		int offset = 0;
		byte[] array = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, array, 0, (int)num);
			WriteBlock(array, num, segment, phase);
			offset += (int)num;
			length -= num;
		}
	}

	private void WriteUInts(uint[] values, uint length, TagKind segment, Phase phase)
	{
		int offset = 0;
		byte[] array = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, array, 0, (int)num);
			WriteBlock(array, num, segment, phase);
			offset += (int)num;
			length -= num;
		}
	}

	private void WriteUShortsSwapped(ushort[] values, uint length, TagKind segment, Phase phase)
	{
		int offset = 0;
		byte[] array = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, array, 0, (int)num);
			SwapBytes(array, 2u);
			WriteBlock(array, num, segment, phase);
			offset += (int)num;
			length -= num;
		}
	}

	private void WriteUIntsSwapped(uint[] values, uint length, TagKind segment, Phase phase)
	{
		int offset = 0;
		byte[] array = ImageUtilities.NewByteArray(65536L);
		while (length > 0u)
		{
			uint num = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, array, 0, (int)num);
			SwapBytes(array, 4u);
			WriteBlock(array, num, segment, phase);
			offset += (int)num;
			length -= num;
		}
	}

	/// <summary>
	/// Swaps a clone, so the caller's array is left unchanged. A null array writes nothing and does
	/// not advance ValueLength, even in a sizing pass.
	/// </summary>
	private void WriteSwapped(byte[] data, uint length, uint width, TagKind segment, Phase phase)
	{
		byte[] array = data;
		if (data != null)
		{
			array = (data.Clone() as byte[]);
			SwapBytes(array, width);
			WriteBlock(array, length, segment, phase);
		}
	}

	/// <summary>
	/// Reading is non-strict in phase 0 and reports a short read through complete. Every other
	/// phase sets complete to true.
	/// </summary>
	internal uint ReadUInt16ValueChecked(Phase phase, ref ushort value, TagKind segment, out bool complete)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(2u, segment, out complete);
			value = BitConverter.ToUInt16(array, 0);
		}
		else
		{
			complete = true;
			if (phase == Phase.Second || phase == Phase.Last)
			{
				WriteBlock(BitConverter.GetBytes(value), 2u, segment, phase);
			}
		}
		return 2u;
	}

	internal uint ReadUInt16Value(Phase phase, ref ushort value, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(2u, segment);
			value = BitConverter.ToUInt16(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(BitConverter.GetBytes(value), 2u, segment, phase);
		}
		return 2u;
	}

	/// <summary>
	/// Reads 4 bytes into the 64-bit value. On write, only the first 4 of the 8 bytes from
	/// BitConverter.GetBytes(ulong) are sent, and 4 is always returned.
	/// </summary>
	internal uint ReadUInt64Value(Phase phase, ref ulong value, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(4u, segment);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(BitConverter.GetBytes(value), 4u, segment, phase);
		}
		return 4u;
	}

	internal uint ReadByteValue(Phase phase, ref byte value, TagKind segment)
	{
		if (phase == 0)
		{
			value = ReadBlock(1u, segment)[0];
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			byte[] array = ImageUtilities.NewByteArray(1L);
			array[0] = value;
			WriteBlock(array, 1u, segment, phase);
		}
		return 1u;
	}

	/// <summary>
	/// Works on a local copy so the same ref-based method can be used without exposing the caller's
	/// value to a phase 0 read.
	/// </summary>
	internal uint WriteByteValue(Phase phase, byte value, TagKind segment)
	{
		byte temp = value;
		ReadByteValue(phase, ref temp, segment);
		return 1u;
	}

	/// <summary>
	/// Goes through ReadUInt16DispatchPlain, so the value is byte-swapped when UsesFragments is
	/// set.
	/// </summary>
	internal uint WriteUInt16Value(Phase phase, ushort value, TagKind segment)
	{
		ushort temp = value;
		ReadUInt16DispatchPlain(phase, ref temp, segment);
		return 2u;
	}

	internal uint WriteUInt32Value(Phase phase, uint value, TagKind segment)
	{
		uint temp = value;
		ReadUInt32Dispatch(phase, ref temp, segment);
		return 4u;
	}

	/// <summary>
	/// Writes length bytes from a 16-byte scratch array, so length must not exceed 16. In phase 0
	/// the scratch array is replaced by the bytes read.
	/// </summary>
	internal uint WriteZeroedValue(Phase phase, ushort length, TagKind segment)
	{
		byte[] dummyValue = ImageUtilities.NewByteArray(16L);
		if (phase == Phase.Second)
		{
			Array.Clear(dummyValue, 0, (int)length);
		}
		ReadByteArrayValue(phase, ref dummyValue, (uint)length, segment);
		return length;
	}

	internal uint ReadUInt32Value(Phase phase, ref uint value, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(4u, segment);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(BitConverter.GetBytes(value), 4u, segment, phase);
		}
		return 4u;
	}

	internal uint ReadUInt16Dispatch(Phase phase, ref ushort value, TagKind segment, out bool complete)
	{
		if (UsesFragments)
		{
			return ReadUInt16SwappedChecked(phase, ref value, segment, out complete);
		}
		return ReadUInt16ValueChecked(phase, ref value, segment, out complete);
	}

	internal uint ReadUInt16DispatchPlain(Phase phase, ref ushort value, TagKind segment)
	{
		if (UsesFragments)
		{
			return ReadUInt16Swapped(phase, ref value, segment);
		}
		return ReadUInt16Value(phase, ref value, segment);
	}

	internal uint ReadUInt32Dispatch(Phase phase, ref uint value, TagKind segment)
	{
		if (UsesFragments)
		{
			return ReadUInt32Swapped(phase, ref value, segment);
		}
		return ReadUInt32Value(phase, ref value, segment);
	}

	/// <summary>
	/// Chooses the path from the array's runtime type. A null array goes down the byte path only in
	/// Phase.Last, where WriteBlock only counts the length. Any other type, or null in another
	/// phase, returns 0 and leaves values unchanged.
	/// </summary>
	internal uint ReadArrayValue(Phase phase, ref Array values, uint length, TagKind segment, uint width)
	{
		uint result = 0u;
		if (values is byte[] || (values == null && phase == Phase.Last))
		{
			byte[] bytes = values as byte[];
			result = ReadByteArrayDispatch(phase, ref bytes, length, segment, width);
			values = bytes;
		}
		if (values is ushort[])
		{
			ushort[] shorts = values as ushort[];
			result = ReadUInt16ArrayDispatch(phase, ref shorts, length, segment);
			values = shorts;
		}
		if (values is uint[])
		{
			uint[] ints = values as uint[];
			result = ReadUInt32ArrayDispatch(phase, ref ints, length, segment);
			values = ints;
		}
		return result;
	}

	/// <summary>
	/// With UsesFragments set, the swapping variant runs, with each width-byte group reversed.
	/// Otherwise the plain variant runs.
	/// </summary>
	internal uint ReadByteArrayDispatch(Phase phase, ref byte[] values, uint length, TagKind segment, uint width)
	{
		if (UsesFragments)
		{
			return WriteByteArrayValue(phase, ref values, length, segment, width);
		}
		return ReadByteArrayValue(phase, ref values, length, segment);
	}

	/// <summary>
	/// The names run the other way here: ReadUInt16ArrayValue is the swapping variant and
	/// WriteUInt16ArrayValue the plain one. Each of them both reads and writes depending on phase.
	/// </summary>
	internal uint ReadUInt16ArrayDispatch(Phase phase, ref ushort[] values, uint length, TagKind segment)
	{
		if (UsesFragments)
		{
			return ReadUInt16ArrayValue(phase, ref values, length, segment);
		}
		return WriteUInt16ArrayValue(phase, ref values, length, segment);
	}

	/// <summary>
	/// As for 16-bit arrays, ReadUInt32ArrayValue swaps and WriteUInt32ArrayValue is plain.
	/// </summary>
	internal uint ReadUInt32ArrayDispatch(Phase phase, ref uint[] values, uint length, TagKind segment)
	{
		if (UsesFragments)
		{
			return ReadUInt32ArrayValue(phase, ref values, length, segment);
		}
		return WriteUInt32ArrayValue(phase, ref values, length, segment);
	}

	internal uint ReadUInt16Swapped(Phase phase, ref ushort value, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadSwapped(2u, 2u, segment);
			value = BitConverter.ToUInt16(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteSwapped(BitConverter.GetBytes(value), 2u, 2u, segment, phase);
		}
		return 2u;
	}

	internal uint ReadUInt16SwappedChecked(Phase phase, ref ushort value, TagKind segment, out bool complete)
	{
		if (phase == 0)
		{
			byte[] array = ReadSwappedChecked(2u, 2u, segment, out complete);
			value = BitConverter.ToUInt16(array, 0);
		}
		else
		{
			complete = true;
			if (phase == Phase.Second || phase == Phase.Last)
			{
				WriteSwapped(BitConverter.GetBytes(value), 2u, 2u, segment, phase);
			}
		}
		return 2u;
	}

	internal uint ReadUInt32Swapped(Phase phase, ref uint value, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadSwapped(4u, 4u, segment);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteSwapped(BitConverter.GetBytes(value), 4u, 4u, segment, phase);
		}
		return 4u;
	}

	internal uint WriteByteArrayValue(Phase phase, ref byte[] values, uint length, TagKind segment, uint width)
	{
		if (phase == 0)
		{
			values = ReadSwapped(length, width, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteSwapped(values, length, width, segment, phase);
		}
		return length;
	}

	internal uint ReadByteArrayValue(Phase phase, ref byte[] values, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			values = ReadBlock(length, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(values, length, segment, phase);
		}
		return length;
	}

	internal uint WriteUInt16ArrayValue(Phase phase, ref ushort[] values, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			values = ReadUShorts(length, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteUShorts(values, length, segment, phase);
		}
		return length;
	}

	internal uint WriteUInt32ArrayValue(Phase phase, ref uint[] values, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			values = ReadUInts(length, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteUInts(values, length, segment, phase);
		}
		return length;
	}

	internal uint ReadUInt16ArrayValue(Phase phase, ref ushort[] values, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			values = ReadUShortsSwapped(length, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteUShortsSwapped(values, length, segment, phase);
		}
		return length;
	}

	internal uint ReadUInt32ArrayValue(Phase phase, ref uint[] values, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			values = ReadUIntsSwapped(length, segment);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteUIntsSwapped(values, length, segment, phase);
		}
		return length;
	}

	/// <summary>
	/// The two bytes are always swapped, whatever UsesFragments says. On a little-endian host the
	/// first stream byte therefore ends up in the high byte of the value.
	/// </summary>
	internal uint ReadVrCode(Phase phase, ref CVRType value, TagKind segment)
	{
		byte[] array;
		if (phase == 0)
		{
			array = ReadBlock(2u, segment);
			SwapBytes(array, 2u);
			value = (CVRType)BitConverter.ToUInt16(array, 0);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			array = BitConverter.GetBytes((ushort)value);
			SwapBytes(array, 2u);
			WriteBlock(array, 2u, segment, phase);
		}
		return 2u;
	}

	/// <summary>
	/// Decodes and encodes with the static encoding chosen in the static constructor. On write,
	/// exactly length bytes are taken from the encoded string, so the encoding must produce at
	/// least that many.
	/// </summary>
	internal uint ReadStringValue(Phase phase, ref string value, uint length, byte padding, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(length, segment);
			value = textEncoding.GetString(array, 0, array.Length);
		}
		else if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(textEncoding.GetBytes(value), length, segment, phase);
		}
		return length;
	}

	/// <summary>
	/// Returns the number of bytes read in phase 0. On write it sends value.b() bytes of the
	/// encoded DicomUid.c(value) and returns value.b(). A mismatch found on reading only logs a
	/// warning.
	/// </summary>
	internal uint ReadTextValue(Phase phase, ref DicomUid value, uint length, TagKind segment)
	{
		if (phase == 0)
		{
			byte[] array = ReadBlock(length, segment);
			value = DicomUid.b(textEncoding.GetString(array, 0, array.Length));
			if ((int)value.b() != array.Length)
			{
				Logger.LogDirection(this, phase, LogLevel.L_WARN, string.Format("      Data has been truncated {0}", value));
			}
			return (uint)array.Length;
		}
		if (phase == Phase.Second || phase == Phase.Last)
		{
			WriteBlock(textEncoding.GetBytes(DicomUid.c(value)), value.b(), segment, phase);
		}
		return value.b();
	}

	/// <summary>
	/// Feeds the stream through WriteBytes in chunks of up to 1 MiB and stops early at stream end.
	/// It returns the requested length, not the count actually copied.
	/// </summary>
	internal uint ReadStreamValue(Phase phase, Stream stream, uint length, TagKind segment)
	{
		if (streamBuffer == null)
		{
			streamBuffer = new byte[1048576];
		}
		uint num = length;
		while (length > 0u)
		{
			uint num2 = Math.Min(length, (uint)streamBuffer.Length);
			uint num3 = (uint)stream.Read(streamBuffer, 0, (int)num2);
			if (num3 == 0u)
			{
				break;
			}
			WriteBytes(streamBuffer, num3, segment, phase);
			length -= num3;
		}
		return num;
	}

	internal void MarkComplete()
	{
		IsComplete = true;
	}

	internal virtual bool ShouldOmitBot()
	{
		return false;
	}

	internal virtual void OnDataSetAttached(DicomDataSet dataSet)
	{
	}

	internal uint WriteUInt16(Phase phase, ushort value)
	{
		return WriteUInt16Ref(phase, ref value);
	}

	internal uint WriteUInt16Ref(Phase phase, ref ushort value)
	{
		// Writes a fixed 16-bit constant, then value, then a 32-bit zero, giving 2+2+4 = 8 bytes
		// in slot Default2. The constant also goes through the swapping dispatch.
		return 0u + WriteUInt16Value(phase, (ushort)65534, TagKind.Default2) + ReadUInt16DispatchPlain(phase, ref value, TagKind.Default2) + WriteUInt32Value(phase, 0u, TagKind.Default2);
	}

	internal uint WriteUInt32Ref(Phase phase, ref uint value)
	{
		ushort aTagHigh = 57344;
		return WriteUInt16AndUInt32(phase, ref aTagHigh, ref value);
	}

	/// <summary>
	/// Like WriteUInt16Ref, but the 32-bit part comes from length through the dispatch. In phase 0
	/// both element and length are overwritten with the values read.
	/// </summary>
	internal uint WriteUInt16AndUInt32(Phase phase, ref ushort element, ref uint length)
	{
		return 0u + WriteUInt16Value(phase, (ushort)65534, TagKind.Default2) + ReadUInt16DispatchPlain(phase, ref element, TagKind.Default2) + ReadUInt32Dispatch(phase, ref length, TagKind.Default2);
	}

	/// <summary>
	/// Moves length bytes from this codec's Default2 slot into target's in chunks of up to 1 MiB,
	/// reusing one buffer. For example, 2,500,000 bytes go as 1,048,576 + 1,048,576 + 402,848. Each
	/// chunk is written in Phase.Second.
	/// </summary>
	internal void CopyFragments(FragmentedValueCodec target, uint length)
	{
		byte[] data = GetCopyBuffer();
		uint remaining = length;
		while (remaining > 0u)
		{
			uint num = Math.Min((uint)data.Length, remaining);
			ReadBytes(data, num, TagKind.Default2);
			target.WriteBytes(data, num, TagKind.Default2, Phase.Second);
			remaining -= num;
		}
	}

	/// <summary>
	/// Checks run in order: the OmitBOT behaviour first, then the transfer syntax test, and the
	/// first of these that holds gives Omit. Otherwise ShouldOmitBot chooses between the two
	/// configured handlings.
	/// </summary>
	internal BasicOffsetTableHandling GetBasicOffsetTableHandling()
	{
		if (GetWriteBehaviours().OmitBOT)
		{
			return BasicOffsetTableHandling.Omit;
		}
		if (ImageUtilities.f(TransferSyntax))
		{
			return BasicOffsetTableHandling.Omit;
		}
		if (ShouldOmitBot())
		{
			return GetWriteBehaviours().SeekableBotHandling;
		}
		return GetWriteBehaviours().NonSeekableBotHandling;
	}

	/// <summary>
	/// Keeps four slots indexed by the integer value of TagKind. On the read side, each slot has
	/// its own byte array, a filled length and a read offset. On the write side, all slots share
	/// one Buffer, and each has its own write offset, capacity and start.
	/// </summary>
	internal class FragmentBuffers
	{
		protected const int SlotCount = 4;
		protected byte[][] Segments;
		protected byte[] Buffer;
		protected uint BufferLength;
		protected uint[] ReadOffsets;
		protected uint[] WriteOffsets;
		protected uint[] SegmentLengths;
		protected uint[] SegmentCapacities;
		protected uint[] SegmentStarts;

		internal FragmentBuffers()
		{
			SegmentLengths = ImageUtilities.NewUIntArray(4L);
			SegmentCapacities = ImageUtilities.NewUIntArray(4L);
			ReadOffsets = ImageUtilities.NewUIntArray(4L);
			WriteOffsets = ImageUtilities.NewUIntArray(4L);
			Segments = new byte[4][];
			SegmentStarts = ImageUtilities.NewUIntArray(4L);
			for (int i = 0; i < 4; i++)
			{
				ReadOffsets[i] = 0u;
				Segments[i] = null;
				WriteOffsets[i] = 0u;
			}
		}

		internal uint GetSegmentLength(TagKind segment)
		{
			return SegmentLengths[(int)segment];
		}

		internal uint GetSegmentCapacity(TagKind segment)
		{
			return SegmentCapacities[(int)segment];
		}

		internal uint GetReadOffset(TagKind segment)
		{
			return ReadOffsets[(int)segment];
		}

		internal uint GetWriteOffset(TagKind segment)
		{
			return WriteOffsets[(int)segment];
		}

		/// <summary>
		/// Returns the bytes written into the shared buffer since the last SetWriteOffset for the
		/// slot.
		/// </summary>
		internal uint GetRemaining(TagKind segment)
		{
			return WriteOffsets[(int)segment] - SegmentStarts[(int)segment];
		}

		internal void ResetReadOffset(TagKind segment)
		{
			ReadOffsets[(int)segment] = SegmentLengths[(int)segment];
		}

		/// <summary>
		/// The read offset starts equal to the length, so the new slot reads as empty until it is
		/// filled.
		/// </summary>
		internal void InitSingleSegment(uint length)
		{
			Segments[0] = ImageUtilities.NewByteArray((long)length);
			SegmentLengths[0] = length;
			ReadOffsets[0] = length;
		}

		/// <summary>
		/// Only slot 0 receives the new capacity; the other slots get it when SetWriteOffset is
		/// called for them.
		/// </summary>
		internal void InitBuffer(uint length)
		{
			BufferLength = length;
			Buffer = ImageUtilities.NewByteArray((long)BufferLength);
			SegmentCapacities[0] = BufferLength;
			WriteOffsets[0] = 0u;
		}

		/// <summary>
		/// Slots 1 and 2 get 6-byte arrays, and slots 0 and 3 get arrays of the given length.
		/// </summary>
		internal void InitSegments(uint length)
		{
			Segments[2] = ImageUtilities.NewByteArray(6L);
			Segments[3] = ImageUtilities.NewByteArray((long)length);
			Segments[1] = ImageUtilities.NewByteArray(6L);
			Segments[0] = ImageUtilities.NewByteArray((long)length);
		}

		/// <summary>
		/// Bytes filled but not yet read. This is zero after ResetReadOffset or InitSingleSegment.
		/// </summary>
		internal uint GetAvailable(TagKind segment)
		{
			return GetSegmentLength(segment) - GetReadOffset(segment);
		}

		internal uint GetPending(TagKind segment)
		{
			return GetSegmentCapacity(segment) - GetWriteOffset(segment);
		}

		internal void SetReadOffset(TagKind segment, uint offset)
		{
			ReadOffsets[(int)segment] = offset;
		}

		/// <summary>
		/// Also records the start used by GetRemaining and sets the slot's capacity to the current
		/// BufferLength.
		/// </summary>
		internal void SetWriteOffset(TagKind segment, uint offset)
		{
			WriteOffsets[(int)segment] = offset;
			SegmentStarts[(int)segment] = offset;
			SegmentCapacities[(int)segment] = BufferLength;
		}

		internal void SetSegmentLength(TagKind segment, uint length)
		{
			SegmentLengths[(int)segment] = length;
		}

		internal void CopyFromSegment(byte[] target, uint offset, uint count, TagKind segment)
		{
			Array.Copy(Segments[(int)segment], (int)ReadOffsets[(int)segment], target, (int)offset, (int)count);
			ReadOffsets[(int)segment] += count;
		}

		internal byte GetSegmentByte(uint index, TagKind segment)
		{
			return Segments[(int)segment][(int)index];
		}

		internal void CopyIntoBuffer(byte[] source, uint offset, uint count, TagKind segment)
		{
			Array.Copy(source, (int)offset, Buffer, (int)WriteOffsets[(int)segment], (int)count);
			WriteOffsets[(int)segment] += count;
		}

		/// <summary>
		/// Fills the slot's array from index 0 until length bytes have arrived. At stream end it
		/// either throws code 470 or stops and records the shorter length. The read offset then
		/// goes back to 0.
		/// </summary>
		internal void ReadFromStream(Stream stream, uint length, TagKind segment, bool throwOnEnd)
		{
			uint num = 0u;
			try
			{
				while (num < length)
				{
					uint num2 = (uint)stream.Read(Segments[(int)segment], (int)num, (int)(length - num));
					if (num2 == 0 && throwOnEnd)
					{
						throw new DicomException((FragmentedValueCodec)null, 470);
					}
					num += num2;
					if (num2 == 0)
					{
						break;
					}
				}
			}
			catch (System.Net.Sockets.SocketException exception)
			{
				// A socket error with code 99 is turned into DicomException 471, and other socket
				// errors are rethrown unchanged.
				if (exception.ErrorCode == 99)
				{
					throw new DicomException((FragmentedValueCodec)null, 471);
				}
				throw;
			}
			SegmentLengths[(int)segment] = num;
			ReadOffsets[(int)segment] = 0u;
		}

		internal void WriteToStream(Stream stream, int count)
		{
			// Locking on the stream keeps writers that share it from interleaving their bytes. A
			// count of 0 writes nothing.
			lock (stream)
			{
				if (count > 0)
				{
					stream.Write(Buffer, 0, count);
				}
			}
		}

		internal void DecrementReadOffset(TagKind segment)
		{
			// The offset is unsigned, so it must be above 0 or it wraps to uint.MaxValue.
			ReadOffsets[(int)segment]--;
		}

		/// <summary>
		/// Stores the byte just past the filled length, so the slot's array needs at least one
		/// spare byte.
		/// </summary>
		internal void AppendByte(TagKind segment, byte value)
		{
			Segments[(int)segment][(int)SegmentLengths[(int)segment]] = value;
			SegmentLengths[(int)segment]++;
		}

		internal void LogSegment(FragmentedValueCodec codec, LogLevel level, TagKind segment)
		{
			Logger.LogHexDump(codec, Phase.First, level, "", Segments[(int)segment], GetSegmentLength(segment));
		}

		internal void LogSegmentDetails(FragmentedValueCodec codec, LogLevel level, TagKind segment)
		{
			uint num;
			// The dump length comes from a big-endian 32-bit value in bytes 2–5 plus 6; for
			// example, 00 00 00 10 gives 16 + 6 = 22 bytes. At limited level with first byte 4, it
			// is fixed at 12.
			if (level == LogLevel.L_LIMITEDBYTESOUT && Buffer[0] == 4)
			{
				num = 12u;
			}
			else
			{
				num = ((uint)Buffer[2] << 24) + ((uint)Buffer[3] << 16) + ((uint)Buffer[4] << 8) + (uint)Buffer[5] + 6u;
			}
			Logger.LogHexDump(codec, Phase.Second, level, "", Buffer, num);
		}

		/// <summary>
		/// Reallocates only when the size changes, and the old contents are then lost. Slot
		/// capacities are not updated here.
		/// </summary>
		internal void ResizeBuffer(uint length)
		{
			if (BufferLength != length)
			{
				BufferLength = length;
				Buffer = ImageUtilities.NewByteArray((long)BufferLength);
			}
		}
	}
}
