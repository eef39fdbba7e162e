/*
 * Reads and writes encoded element values through per-context segment buffers, while a derived
 * class supplies the stream work through abstract members such as WriteBlock, CloseContext and
 * PrepareWrite. A read copies bytes out of a segment by moving its read offset forward, and calls
 * WriteBlock to refill the segment when it runs dry. A write appends into one shared write buffer
 * and calls CloseContext whenever that buffer's capacity is used up. The Transfer methods take an
 * Alignment2 direction: Left reads into the ref argument, and Center and Justify both go through
 * WriteBytes, which buffers only for Center and otherwise just adds to Length. SetTransferSyntax
 * sets IsFragmented, which routes each numeric transfer to a byte-reversed variant.
 */
using System;
using System.IO;
using System.Net.Sockets;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Base for codecs that keep a byte Position, a running Length, transfer-syntax flags and one
/// SegmentBuffer. Context records the ByteOrder of the last completed read or write, and the next
/// call checks it when handling ByteOrder.e.
/// </summary>
internal abstract class DicomElementCodec : Loggable
{
	/// <summary>
	/// Holds four slots indexed by a ByteOrder value cast to int, so that value must lie in 0 to 3.
	/// Each slot has its own length, read offset, write offset, capacity and write start. Reads
	/// copy from SegmentData, while every write lands in the single WriteBuffer.
	/// </summary>
	internal class SegmentBuffer
	{
		protected const int SegmentLimit = 4;

		protected byte[][] SegmentData;

		/// <summary>
		/// One output buffer shared by every context. WriteOffsets gives each context its own
		/// position in it, and WriteBufferTo always writes from index 0.
		/// </summary>
		protected byte[] WriteBuffer;

		protected uint WriteBufferSize;

		protected uint[] ReadOffsets;

		protected uint[] WriteOffsets;

		protected uint[] SegmentLengths;

		protected uint[] SegmentCapacities;

		/// <summary>
		/// Offset where the current write run began, set together with the write offset by
		/// ResetWriteOffset.
		/// </summary>
		protected uint[] WriteStarts;

		internal SegmentBuffer()
		{
			SegmentLengths = ArrayFactory.c(4L);
			SegmentCapacities = ArrayFactory.c(4L);
			ReadOffsets = ArrayFactory.c(4L);
			WriteOffsets = ArrayFactory.c(4L);
			SegmentData = new byte[4][];
			WriteStarts = ArrayFactory.c(4L);
			// Clears read and write offsets and leaves every segment unallocated until an Init
			// method or a subclass fills it.
			for (int i = 0; i < 4; i++)
			{
				ReadOffsets[i] = 0u;
				SegmentData[i] = null;
				WriteOffsets[i] = 0u;
			}
		}

		internal uint GetSegmentLength(ByteOrder context)
		{
			return SegmentLengths[(int)context];
		}

		internal uint GetSegmentCapacity(ByteOrder context)
		{
			return SegmentCapacities[(int)context];
		}

		internal uint GetReadOffset(ByteOrder context)
		{
			return ReadOffsets[(int)context];
		}

		internal uint GetWriteOffset(ByteOrder context)
		{
			return WriteOffsets[(int)context];
		}

		/// <summary>
		/// Bytes appended since the last ResetWriteOffset; e.g. a reset at 6 followed by appending
		/// 10 bytes gives 16 - 6 = 10.
		/// </summary>
		internal uint GetRemaining(ByteOrder context)
		{
			return WriteOffsets[(int)context] - WriteStarts[(int)context];
		}

		/// <summary>
		/// Putting the read offset at the segment length marks every byte as consumed, so the next
		/// read sees no unread bytes and refills through WriteBlock.
		/// </summary>
		internal void ResetReadOffset(ByteOrder context)
		{
			ReadOffsets[(int)context] = SegmentLengths[(int)context];
		}

		/// <summary>
		/// Slot 0 starts full but already consumed: its length and read offset both equal size, so
		/// GetUnreadLength returns 0.
		/// </summary>
		internal void InitFirstSegment(uint size)
		{
			SegmentData[0] = ArrayFactory.g(size);
			SegmentLengths[0] = size;
			ReadOffsets[0] = size;
		}

		/// <summary>
		/// Only slot 0 gets its capacity here; the other slots get theirs from ResetWriteOffset.
		/// </summary>
		internal void InitWriteBuffer(uint size)
		{
			WriteBufferSize = size;
			WriteBuffer = ArrayFactory.g(WriteBufferSize);
			SegmentCapacities[0] = WriteBufferSize;
			WriteOffsets[0] = 0u;
		}

		/// <summary>
		/// Passes 6 to ArrayFactory.g for slots 1 and 2 and size for slots 0 and 3; lengths and
		/// offsets are left as they were.
		/// </summary>
		internal void InitSegmentBuffers(uint size)
		{
			SegmentData[2] = ArrayFactory.g(6L);
			SegmentData[3] = ArrayFactory.g(size);
			SegmentData[1] = ArrayFactory.g(6L);
			SegmentData[0] = ArrayFactory.g(size);
		}

		/// <summary>
		/// The read offset must not pass the length, because the subtraction is unsigned; e.g.
		/// length 100 and offset 40 leave 60 unread.
		/// </summary>
		internal uint GetUnreadLength(ByteOrder context)
		{
			return this.GetSegmentLength(context) - this.GetReadOffset(context);
		}

		/// <summary>
		/// Space left in the write buffer for this context; e.g. capacity 16384 with write offset
		/// 16000 leaves 384.
		/// </summary>
		internal uint GetAvailableLength(ByteOrder context)
		{
			return this.GetSegmentCapacity(context) - this.GetWriteOffset(context);
		}

		internal void SetReadOffset(ByteOrder context, uint offset)
		{
			ReadOffsets[(int)context] = offset;
		}

		/// <summary>
		/// Starts a new write run at offset, so GetRemaining counts only bytes appended after it,
		/// and restores capacity to the full WriteBufferSize.
		/// </summary>
		internal void ResetWriteOffset(ByteOrder context, uint offset)
		{
			WriteOffsets[(int)context] = offset;
			WriteStarts[(int)context] = offset;
			SegmentCapacities[(int)context] = WriteBufferSize;
		}

		internal void SetSegmentLength(ByteOrder context, uint length)
		{
			SegmentLengths[(int)context] = length;
		}

		/// <summary>
		/// The caller must keep count within GetUnreadLength; ReadBytesChecked does this by taking
		/// the smaller of the two.
		/// </summary>
		internal void CopySegmentOut(byte[] target, uint targetOffset, uint count, ByteOrder context)
		{
			Array.Copy(SegmentData[(int)context], (int)ReadOffsets[(int)context], target, (int)targetOffset, (int)count);
			ReadOffsets[(int)context] += count;
		}

		internal byte ReadSegmentByte(uint index, ByteOrder context)
		{
			return SegmentData[(int)context][(int)index];
		}

		/// <summary>
		/// Copies into the shared WriteBuffer at this context's write offset; WriteBytes caps count
		/// at GetAvailableLength so the copy stays inside capacity.
		/// </summary>
		internal void AppendBytes(byte[] source, uint sourceOffset, uint count, ByteOrder context)
		{
			Array.Copy(source, (int)sourceOffset, WriteBuffer, (int)WriteOffsets[(int)context], (int)count);
			WriteOffsets[(int)context] += count;
		}

		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than asked. Afterwards the segment
		/// length becomes the total received and the read offset goes back to 0, so every received
		/// byte is unread.
		/// </summary>
		internal void FillSegment(System.IO.Stream stream, uint length, ByteOrder context, bool throwOnEnd)
		{
			uint num = default(uint);
			uint num2 = default(uint);
			try
			{
				num2 = 0u;
				do
				{
					if (num2 >= length)
					{
						break;
					}
					num = (uint)stream.Read(SegmentData[(int)context], (int)num2, (int)(length - num2));
					// A zero-byte read ends the loop. With throwOnEnd it raises code 470;
					// otherwise the short total becomes the length, e.g. 60 then 0 of 100 asked
					// gives length 60.
					if (num == 0u && throwOnEnd)
					{
						throw new DicomException((DicomElementCodec)null, 470);
					}
					num2 += num;
				}
				while (num != 0u);
			}
			catch (SocketException ex)
			{
				// Socket error code 99 is rethrown as DicomException 471; any other socket error
				// propagates unchanged.
				if (ex.ErrorCode == 99)
				{
					throw new DicomException((DicomElementCodec)null, 471);
				}
				throw;
			}
			SegmentLengths[(int)context] = num2;
			ReadOffsets[(int)context] = 0u;
		}

		/// <summary>
		/// Holds the stream's monitor during the write, so other writers that lock the same stream
		/// cannot interleave bytes with it.
		/// </summary>
		internal void WriteBufferTo(System.IO.Stream stream, int count)
		{
			System.IO.Stream obj = stream;
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter(obj, ref lockTaken);
				// A count of zero or less writes nothing, but the lock is still taken and
				// released.
				if (count > 0)
				{
					stream.Write(WriteBuffer, 0, count);
				}
			}
			finally
			{
				if (lockTaken)
				{
					System.Threading.Monitor.Exit(obj);
				}
			}
		}

		/// <summary>
		/// Un-reads one byte so the next copy returns it again. The offset is unsigned, so the
		/// caller must not step back from 0.
		/// </summary>
		internal void StepBack(ByteOrder context)
		{
			ReadOffsets[(int)context]--;
		}

		/// <summary>
		/// Stores value at index length and grows the length by one, which gives exactly one more
		/// unread byte. The segment array must have room at that index.
		/// </summary>
		internal void AppendByte(ByteOrder context, byte value)
		{
			SegmentData[(int)context][(int)SegmentLengths[(int)context]] = value;
			SegmentLengths[(int)context]++;
		}

		internal void LogSegment(DicomElementCodec owner, LogLevel level, ByteOrder context)
		{
			LogWriter.LogBytes(owner, Alignment2.Left, level, "", SegmentData[(int)context], GetSegmentLength(context));
		}

		/// <summary>
		/// Logs a count taken from bytes 2 to 5 as a big-endian 32-bit value, plus 6 for the
		/// leading bytes; e.g. 00 00 01 00 gives 256 + 6 = 262. At L_LIMITEDBYTESOUT with first
		/// byte 4 it logs just 12 bytes.
		/// </summary>
		internal void LogWriteBuffer(DicomElementCodec owner, LogLevel level, ByteOrder context)
		{
			uint bytes;
			if (level == LogLevel.L_LIMITEDBYTESOUT && WriteBuffer[0] == 4)
			{
				bytes = 12u;
			}
			else
			{
				bytes = ((uint)WriteBuffer[2] << 24) + ((uint)WriteBuffer[3] << 16) + ((uint)WriteBuffer[4] << 8) + WriteBuffer[5] + 6u;
			}
			LogWriter.LogBytes(owner, Alignment2.Center, level, "", WriteBuffer, bytes);
		}

		/// <summary>
		/// Allocates only when the size changes. A new buffer drops any bytes not yet written, and
		/// offsets are not reset here.
		/// </summary>
		internal void ResizeWriteBuffer(uint size)
		{
			if (WriteBufferSize != size)
			{
				WriteBufferSize = size;
				WriteBuffer = ArrayFactory.g(WriteBufferSize);
			}
		}
	}

	protected const int MaxSegments = 4;

	protected const int ReadBlockSize = 256;

	private static int instanceCount;

	/// <summary>
	/// Taken per instance from LogWriter.GetLevel when the object is built.
	/// </summary>
	private LogLevel fileLogLevel = LogWriter.GetLevel();

	private static readonly System.Text.Encoding textEncoding;

	/// <summary>
	/// Refill size that ReadBytesChecked passes to WriteBlock, read once from the "BlockSize"
	/// setting with a default of 65536.
	/// </summary>
	protected static uint BlockSize;

	/// <summary>
	/// Distinct per instance through Interlocked.Increment on instanceCount, so the first instance
	/// gets 1; Name is its decimal string.
	/// </summary>
	internal int Id;

	private byte[] streamBuffer;

	internal string TransferSyntax;

	internal bool IsFinished;

	internal bool IsSequence;

	internal bool IsFragmented;

	internal bool IsUndefinedLength;

	internal bool IsSwapped;

	internal bool IsNativeOrder;

	protected ByteOrder Context;

	/// <summary>
	/// Created on first use by GetCopyBuffer and then reused by every later CopyTo.
	/// </summary>
	private byte[] copyBuffer;

	internal bool IsValid;

	internal System.Collections.Generic.Dictionary<string, object> Properties;

	internal string Label;

	internal bool IsTolerant;

	internal bool TolerateTruncation;

	/// <summary>
	/// Goes up by each byte copied out by ReadBytesChecked and down by one for each ReleaseSegment.
	/// </summary>
	internal long Position;

	/// <summary>
	/// Goes up by each byte written through WriteBytes, including Justify calls that buffer
	/// nothing.
	/// </summary>
	internal long Length;

	protected SegmentBuffer Segments;

	internal CodecSelector Tracker;

	internal bool IsOpen;

	private int depth;

	public int Depth
	{
		get
		{
			return depth;
		}
		set
		{
			depth = value;
		}
	}

	public LogLevel FileLogLevel
	{
		get
		{
			return fileLogLevel;
		}
		set
		{
			fileLogLevel = value;
		}
	}

	public string Name => Id.ToString();

	internal abstract WelroVo.ReadBehaviours GetReadBehaviours();

	internal abstract WelroVo.WriteBehaviours GetWriteBehaviours();

	internal abstract bool IsSeekable();

	internal abstract uint ReadElement(WelroVo.DicomDataSet dataSet, Alignment2 direction);

	internal abstract void WriteBlock(ByteOrder context, uint size);

	internal abstract void CloseContext(ByteOrder context);

	internal abstract System.IO.Stream OpenStream();

	internal abstract void PrepareWrite();

	internal abstract void ReportFailure(byte reason, byte source);

	static DicomElementCodec()
	{
		BlockSize = (uint)DicomGlobal.GetRegWord("BlockSize", 65536);
		textEncoding = ArrayFactory.d();
	}

	internal DicomElementCodec()
	{
		IsFinished = false;
		Depth = 0;
		Context = ByteOrder.f;
		IsFragmented = false;
		IsUndefinedLength = false;
		IsSwapped = false;
		Position = (Length = 0L);
		// "Tolerant" is a bit mask: bit 1 sets IsTolerant and bit 2 sets TolerateTruncation. The
		// default 1 gives only IsTolerant, while 3 sets both.
		int regWord = DicomGlobal.GetRegWord("Tolerant", 1);
		IsTolerant = ((regWord & 1) > 0);
		TolerateTruncation = ((regWord & 2) > 0);
		Id = System.Threading.Interlocked.Increment(ref instanceCount);
		Tracker = new CodecSelector();
		Segments = new SegmentBuffer();
		Properties = new System.Collections.Generic.Dictionary<string, object>();
		IsOpen = true;
	}

	internal virtual bool CanSkipLength()
	{
		return false;
	}

	/// <summary>
	/// Allocates 1,048,576 bytes once per instance, so CopyTo moves at most that many bytes per
	/// pass.
	/// </summary>
	private byte[] GetCopyBuffer()
	{
		if (copyBuffer == null)
		{
			copyBuffer = new byte[1048576];
		}
		return copyBuffer;
	}

	/// <summary>
	/// Pushes back one byte: the segment read offset and Position each drop by one, so they stay in
	/// step.
	/// </summary>
	internal void ReleaseSegment(ByteOrder context)
	{
		Segments.StepBack(context);
		Position--;
	}

	internal void ReleaseSegments(ByteOrder context, int count)
	{
		int num = 0;
		while (num < count)
		{
			ReleaseSegment(context);
			num++;
		}
	}

	internal virtual ulong GetDataLength(Alignment2 direction)
	{
		return 0uL;
	}

	/// <summary>
	/// Center hands the context to CloseContext. Left marks the segment consumed, so the next read
	/// refills it through WriteBlock. Other directions do nothing.
	/// </summary>
	internal virtual void WriteElementValue(ByteOrder context, Alignment2 direction, bool final)
	{
		if (direction == Alignment2.Center)
		{
			CloseContext(context);
		}
		else if (direction == Alignment2.Left)
		{
			Segments.ResetReadOffset(context);
		}
	}

	internal uint ReadBytes(byte[] buffer, uint length, ByteOrder context)
	{
		return ReadBytesChecked(buffer, length, context, true);
	}

	/// <summary>
	/// Returns the number of bytes delivered into buffer, refilling the segment through WriteBlock
	/// with BlockSize whenever it empties. A ByteOrder.e request reads through slot ByteOrder.c.
	/// With strict false a short read returns a partial count instead of throwing.
	/// </summary>
	internal uint ReadBytesChecked(byte[] buffer, uint length, ByteOrder byteOrder, bool strict)
	{
		uint total = length;
		uint offset = 0u;
		ByteOrder context = byteOrder;
		if (context == ByteOrder.e)
		{
			context = ByteOrder.c;
		}
		// When this call and the previous one both used ByteOrder.e, one byte is pushed back first
		// so it is delivered again at the start of this call.
		if (byteOrder == ByteOrder.e && Context == ByteOrder.e)
		{
			ReleaseSegment(context);
		}
		while (length > 0)
		{
			// Takes what the segment already holds; e.g. 10 wanted with 4 unread copies 4,
			// refills, then copies the remaining 6.
			uint chunk = System.Math.Min(length, Segments.GetUnreadLength(context));
			if (chunk > 0)
			{
				Segments.CopySegmentOut(buffer, offset, chunk, context);
				length -= chunk;
				Position += chunk;
				offset += chunk;
			}
			if (length > 0)
			{
				try
				{
					WriteBlock(context, BlockSize);
					// If the refill added nothing, non-strict mode returns the partial count.
					// Strict mode throws code 58 unless exactly one byte is missing; in that case
					// a zero byte is appended to the byteOrder slot.
					if (Segments.GetUnreadLength(context) == 0)
					{
						if (!strict)
						{
							return total - length;
						}
						if (length != 1)
						{
							throw new DicomException(this, 58);
						}
						Segments.AppendByte(byteOrder, 0);
					}
				}
				catch (DicomException ex)
				{
					// In strict mode code 406 first calls ReportFailure(0, 0) and then rethrows.
					// Non-strict mode swallows the exception and returns the count so far, e.g. 6
					// of 10.
					if (strict)
					{
						if (ex.Code == 406)
						{
							ReportFailure(0, 0);
						}
						throw;
					}
					return total - length;
				}
			}
		}
		// Moving into ByteOrder.e from another context with a first byte of 7 calls PrepareWrite,
		// and Context is assigned before that call.
		if (byteOrder == ByteOrder.e && Context != ByteOrder.e && buffer[0] == 7)
		{
			Context = byteOrder;
			PrepareWrite();
		}
		Context = byteOrder;
		return total;
	}

	/// <summary>
	/// Any direction other than Center only adds length to Length, so a Justify pass measures size
	/// without buffering. Center copies chunks up to the space left and calls CloseContext whenever
	/// more remains. CloseContext must free capacity for the loop to progress.
	/// </summary>
	internal void WriteBytes(byte[] buffer, uint length, ByteOrder byteOrder, Alignment2 direction)
	{
		if (direction != Alignment2.Center)
		{
			Length += length;
			return;
		}
		uint offset = 0u;
		ByteOrder context = byteOrder;
		if (context == ByteOrder.e)
		{
			// A ByteOrder.e write is dropped, and Length is left unchanged, when the last
			// operation also used ByteOrder.e; otherwise it goes to slot ByteOrder.c.
			if (Context == ByteOrder.e)
			{
				return;
			}
			context = ByteOrder.c;
		}
		while (length > 0)
		{
			// E.g. 250 bytes with 100 available writes 100, closes, writes 100, closes, then
			// writes 50.
			uint chunk = System.Math.Min(length, Segments.GetAvailableLength(context));
			if (chunk > 0)
			{
				Length += chunk;
				Segments.AppendBytes(buffer, offset, chunk, context);
				length -= chunk;
				offset += chunk;
			}
			if (length > 0)
			{
				CloseContext(context);
			}
		}
		Context = byteOrder;
	}

	/// <summary>
	/// Null or empty falls back to the read behaviours' BlankTransferSyntax. The trimmed string is
	/// stored and four flags are derived from it, and IsFragmented picks the byte-reversed
	/// transfers.
	/// </summary>
	internal void SetTransferSyntax(string syntax)
	{
		if (string.IsNullOrEmpty(syntax))
		{
			syntax = this.GetReadBehaviours().BlankTransferSyntax;
		}
		syntax = syntax.Trim();
		TransferSyntax = syntax;
		IsFragmented = ArrayFactory.n(syntax);
		IsUndefinedLength = ArrayFactory.o(syntax);
		IsSwapped = ArrayFactory.s(syntax);
		IsNativeOrder = ArrayFactory.r(syntax);
	}

	/// <summary>
	/// Reverses each run of size bytes in place across the whole array, so data.Length must be a
	/// multiple of size for Array.Reverse to stay in range; size 2 turns 01 02 03 04 into 02 01 04
	/// 03.
	/// </summary>
	private static void SwapBytes(byte[] data, uint size)
	{
		for (int i = 0; i < data.Length; i += (int)size)
		{
			Array.Reverse(data, i, (int)size);
		}
	}

	private byte[] ReadSwappedChecked(uint length, uint size, ByteOrder context, out bool complete)
	{
		byte[] array = ReadNewBytesChecked(length, context, out complete);
		SwapBytes(array, size);
		return array;
	}

	private byte[] ReadSwapped(uint length, uint size, ByteOrder context)
	{
		byte[] array = ReadNewBytes(length, context);
		SwapBytes(array, size);
		return array;
	}

	/// <summary>
	/// Up to 65536 bytes go straight into one array. Larger lengths are read in 65536-byte chunks
	/// and joined in a MemoryStream; e.g. 150000 reads 65536, 65536 and 18928.
	/// </summary>
	private byte[] ReadNewBytes(uint length, ByteOrder context)
	{
		if (length <= 65536u)
		{
			byte[] array = ArrayFactory.g(length);
			ReadBytes(array, length, context);
			return array;
		}
		using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
		{
			byte[] chunk = ArrayFactory.g(65536L);
			while (length > 0)
			{
				uint num = System.Math.Min(length, 65536u);
				ReadBytes(chunk, num, context);
				memoryStream.Write(chunk, 0, (int)num);
				length -= num;
			}
			return memoryStream.ToArray();
		}
	}

	/// <summary>
	/// complete is false when fewer than length bytes arrived; the unread tail of the array is left
	/// as allocated.
	/// </summary>
	private byte[] ReadNewBytesChecked(uint length, ByteOrder context, out bool complete)
	{
		byte[] array = ArrayFactory.g(length);
		uint num = ReadBytesChecked(array, length, context, false);
		complete = num == length;
		return array;
	}

	/// <summary>
	/// length counts bytes, so 6 bytes give 3 ushorts, copied in host byte order by
	/// Buffer.BlockCopy.
	/// </summary>
	private ushort[] ReadUShorts(uint length, ByteOrder context)
	{
		byte[] array2 = ReadNewBytes(length, context);
		ushort[] array = ArrayFactory.e(length / 2);
		Buffer.BlockCopy(array2, 0, array, 0, (int)length);
		return array;
	}

	private uint[] ReadUInts(uint length, ByteOrder context)
	{
		byte[] array2 = ReadNewBytes(length, context);
		uint[] array = ArrayFactory.c(length / 4);
		Buffer.BlockCopy(array2, 0, array, 0, (int)length);
		return array;
	}

	private uint[] ReadUIntsSwapped(uint length, ByteOrder context)
	{
		byte[] array2 = ReadNewBytes(length, context);
		SwapBytes(array2, 4u);
		uint[] array = ArrayFactory.c(length / 4);
		Buffer.BlockCopy(array2, 0, array, 0, (int)length);
		return array;
	}

	private ushort[] ReadUShortsSwapped(uint length, ByteOrder context)
	{
		byte[] array2 = ReadNewBytes(length, context);
		SwapBytes(array2, 2u);
		ushort[] array = ArrayFactory.e(length / 2);
		Buffer.BlockCopy(array2, 0, array, 0, (int)length);
		return array;
	}

	private void WriteData(byte[] data, uint length, ByteOrder context, Alignment2 direction)
	{
		WriteBytes(data, length, context, direction);
	}

	/// <summary>
	/// length counts bytes, not elements. Data is copied into a 65536-byte scratch array and
	/// written per chunk, so a 100000-byte value goes out as 65536 then 34464.
	/// </summary>
	private void WriteUShorts(ushort[] data, uint length, ByteOrder context, Alignment2 direction)
	{
		int num = 0;
		byte[] array = ArrayFactory.g(65536L);
		while (length > 0)
		{
			uint num2 = System.Math.Min(length, 65536u);
			Buffer.BlockCopy(data, num, array, 0, (int)num2);
			WriteData(array, num2, context, direction);
			num += (int)num2;
			length -= num2;
		}
	}

	private void WriteUInts(uint[] data, uint length, ByteOrder context, Alignment2 direction)
	{
		int num = 0;
		byte[] array = ArrayFactory.g(65536L);
		while (length > 0)
		{
			uint num2 = System.Math.Min(length, 65536u);
			Buffer.BlockCopy(data, num, array, 0, (int)num2);
			WriteData(array, num2, context, direction);
			num += (int)num2;
			length -= num2;
		}
	}

	/// <summary>
	/// Each chunk is reversed in 2-byte runs before it is written; only the first num2 bytes of the
	/// scratch array are written.
	/// </summary>
	private void WriteUShortsSwapped(ushort[] data, uint length, ByteOrder context, Alignment2 direction)
	{
		int num = 0;
		byte[] array = ArrayFactory.g(65536L);
		while (length > 0)
		{
			uint num2 = System.Math.Min(length, 65536u);
			Buffer.BlockCopy(data, num, array, 0, (int)num2);
			SwapBytes(array, 2u);
			WriteData(array, num2, context, direction);
			num += (int)num2;
			length -= num2;
		}
	}

	private void WriteUIntsSwapped(uint[] data, uint length, ByteOrder context, Alignment2 direction)
	{
		int num = 0;
		byte[] array = ArrayFactory.g(65536L);
		while (length > 0)
		{
			uint num2 = System.Math.Min(length, 65536u);
			Buffer.BlockCopy(data, num, array, 0, (int)num2);
			SwapBytes(array, 4u);
			WriteData(array, num2, context, direction);
			num += (int)num2;
			length -= num2;
		}
	}

	/// <summary>
	/// Clones data first so the caller's array is not reversed; a null array writes nothing and
	/// leaves Length unchanged.
	/// </summary>
	private void WriteSwapped(byte[] data, uint length, uint size, ByteOrder context, Alignment2 direction)
	{
		if (data == null)
		{
			return;
		}
		byte[] array = data.Clone() as byte[];
		SwapBytes(array, size);
		this.WriteData(array, length, context, direction);
	}

	/// <summary>
	/// Left reads 2 bytes non-strictly, and complete tells whether both arrived; writes always
	/// report complete. The value uses BitConverter's host byte order, and the method returns 2 in
	/// every case.
	/// </summary>
	internal uint TransferUInt16Checked(Alignment2 direction, ref ushort value, ByteOrder context, out bool complete)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytesChecked(2u, context, out complete);
			value = BitConverter.ToUInt16(array, 0);
		}
		else
		{
			complete = true;
			if (direction == Alignment2.Center || direction == Alignment2.Justify)
			{
				byte[] array2 = BitConverter.GetBytes(value);
				this.WriteData(array2, 2u, context, direction);
			}
		}
		return 2u;
	}

	internal uint TransferUInt16(Alignment2 direction, ref ushort value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(2u, context);
			value = BitConverter.ToUInt16(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes(value);
			this.WriteData(array2, 2u, context, direction);
		}
		return 2u;
	}

	internal uint TransferUInt64(Alignment2 direction, ref ulong value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(4u, context);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes(value);
			this.WriteData(array2, 4u, context, direction);
		}
		return 4u;
	}

	internal uint TransferByte(Alignment2 direction, ref byte value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadNewBytes(1u, context)[0];
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] obj = ArrayFactory.g(1L);
			obj[0] = value;
			this.WriteData(obj, 1u, context, direction);
		}
		return 1u;
	}

	internal uint TransferByteValue(Alignment2 direction, byte value, ByteOrder context)
	{
		return TransferByte(direction, ref value, context);
	}

	internal uint TransferUInt16Value(Alignment2 direction, ushort value, ByteOrder context)
	{
		TransferUInt16Auto(direction, ref value, context);
		return 2u;
	}

	internal uint TransferUInt32Value(Alignment2 direction, uint value, ByteOrder context)
	{
		TransferUInt32Auto(direction, ref value, context);
		return 4u;
	}

	/// <summary>
	/// Center zeroes the first count bytes of a 16-byte scratch array before writing them. Left
	/// reads count bytes into a new array that is then discarded. Returns count either way.
	/// </summary>
	internal uint ClearBytes(Alignment2 direction, ushort count, ByteOrder context)
	{
		byte[] array = ArrayFactory.g(16L);
		if (direction == Alignment2.Center)
		{
			System.Array.Clear(array, 0, count);
		}
		this.TransferBytes(direction, ref array, count, context);
		return count;
	}

	internal uint TransferUInt32(Alignment2 direction, ref uint value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(4u, context);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes(value);
			this.WriteData(array2, 4u, context, direction);
		}
		return 4u;
	}

	internal uint TransferUInt16Auto(Alignment2 direction, ref ushort value, ByteOrder context, out bool complete)
	{
		if (IsFragmented)
		{
			return TransferUInt16FragmentedChecked(direction, ref value, context, out complete);
		}
		return TransferUInt16Checked(direction, ref value, context, out complete);
	}

	internal uint TransferUInt16Auto(Alignment2 direction, ref ushort value, ByteOrder context)
	{
		if (IsFragmented)
		{
			return TransferUInt16Fragmented(direction, ref value, context);
		}
		return TransferUInt16(direction, ref value, context);
	}

	internal uint TransferUInt32Auto(Alignment2 direction, ref uint value, ByteOrder context)
	{
		if (IsFragmented)
		{
			return TransferUInt32Fragmented(direction, ref value, context);
		}
		return TransferUInt32(direction, ref value, context);
	}

	/// <summary>
	/// Dispatches on the runtime type of value. Null goes through the byte path for Justify only;
	/// with any other direction null matches nothing and the method returns 0.
	/// </summary>
	internal uint TransferArray(Alignment2 direction, ref Array value, uint length, ByteOrder context, uint elementSize)
	{
		uint result = 0u;
		if (value is byte[] || (value == null && direction == Alignment2.Justify))
		{
			byte[] array = value as byte[];
			result = TransferBytesAuto(direction, ref array, length, context, elementSize);
			value = array;
		}
		if (value is ushort[])
		{
			ushort[] array2 = value as ushort[];
			result = this.TransferUInt16ArrayAuto(direction, ref array2, length, context);
			value = array2;
		}
		if (value is uint[])
		{
			uint[] array3 = value as uint[];
			result = this.TransferUInt32ArrayAuto(direction, ref array3, length, context);
			value = array3;
		}
		return result;
	}

	internal uint TransferBytesAuto(Alignment2 direction, ref byte[] value, uint length, ByteOrder context, uint elementSize)
	{
		if (!IsFragmented)
		{
			return TransferBytes(direction, ref value, length, context);
		}
		return TransferBytesFragmented(direction, ref value, length, context, elementSize);
	}

	internal uint TransferUInt16ArrayAuto(Alignment2 direction, ref ushort[] value, uint length, ByteOrder context)
	{
		if (IsFragmented)
		{
			return TransferUInt16ArrayFragmented(direction, ref value, length, context);
		}
		return TransferUInt16Array(direction, ref value, length, context);
	}

	internal uint TransferUInt32ArrayAuto(Alignment2 direction, ref uint[] value, uint length, ByteOrder context)
	{
		if (IsFragmented)
		{
			return TransferUInt32ArrayFragmented(direction, ref value, length, context);
		}
		return TransferUInt32Array(direction, ref value, length, context);
	}

	internal uint TransferUInt16Fragmented(Alignment2 direction, ref ushort value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadSwapped(2u, 2u, context);
			value = BitConverter.ToUInt16(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes(value);
			this.WriteSwapped(array2, 2u, 2u, context, direction);
		}
		return 2u;
	}

	internal uint TransferUInt16FragmentedChecked(Alignment2 direction, ref ushort value, ByteOrder context, out bool complete)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadSwappedChecked(2u, 2u, context, out complete);
			value = BitConverter.ToUInt16(array, 0);
		}
		else
		{
			complete = true;
			if (direction == Alignment2.Center || direction == Alignment2.Justify)
			{
				byte[] array2 = BitConverter.GetBytes(value);
				this.WriteSwapped(array2, 2u, 2u, context, direction);
			}
		}
		return 2u;
	}

	internal uint TransferUInt32Fragmented(Alignment2 direction, ref uint value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadSwapped(4u, 4u, context);
			value = BitConverter.ToUInt32(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes(value);
			this.WriteSwapped(array2, 4u, 4u, context, direction);
		}
		return 4u;
	}

	internal uint TransferBytesFragmented(Alignment2 direction, ref byte[] value, uint length, ByteOrder context, uint elementSize)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadSwapped(length, elementSize, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteSwapped(value, length, elementSize, context, direction);
		}
		return length;
	}

	internal uint TransferBytes(Alignment2 direction, ref byte[] value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadNewBytes(length, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteData(value, length, context, direction);
		}
		return length;
	}

	internal uint TransferUInt16Array(Alignment2 direction, ref ushort[] value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadUShorts(length, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteUShorts(value, length, context, direction);
		}
		return length;
	}

	internal uint TransferUInt32Array(Alignment2 direction, ref uint[] value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadUInts(length, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteUInts(value, length, context, direction);
		}
		return length;
	}

	internal uint TransferUInt16ArrayFragmented(Alignment2 direction, ref ushort[] value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadUShortsSwapped(length, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteUShortsSwapped(value, length, context, direction);
		}
		return length;
	}

	internal uint TransferUInt32ArrayFragmented(Alignment2 direction, ref uint[] value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			value = ReadUIntsSwapped(length, context);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteUIntsSwapped(value, length, context, direction);
		}
		return length;
	}

	/// <summary>
	/// Always reverses the two bytes, whatever IsFragmented says, so the stored order is the
	/// reverse of BitConverter's host order.
	/// </summary>
	internal uint TransferValueRepresentation(Alignment2 direction, ref CVRType value, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(2u, context);
			SwapBytes(array, 2u);
			value = (CVRType)BitConverter.ToUInt16(array, 0);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			byte[] array2 = BitConverter.GetBytes((ushort)value);
			SwapBytes(array2, 2u);
			this.WriteData(array2, 2u, context, direction);
		}
		return 2u;
	}

	/// <summary>
	/// WriteData copies length bytes from the encoded string, so length must not exceed its encoded
	/// byte count.
	/// </summary>
	internal uint TransferString(Alignment2 direction, ref string value, uint length, byte padding, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(length, context);
			value = textEncoding.GetString(array, 0, array.Length);
		}
		else if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteData(textEncoding.GetBytes(value), length, context, direction);
		}
		return length;
	}

	/// <summary>
	/// A read returns the byte count read and logs a warning when value.b() differs from it; a
	/// write sends value.b() bytes and returns that count.
	/// </summary>
	internal uint TransferDicomString(Alignment2 direction, ref AeTitle value, uint length, ByteOrder context)
	{
		if (direction == Alignment2.Left)
		{
			byte[] array = ReadNewBytes(length, context);
			value = AeTitle.b(textEncoding.GetString(array, 0, array.Length));
			if ((int)value.b() != array.Length)
			{
				LogWriter.LogDirection((Loggable)this, direction, LogLevel.L_WARN, string.Format("      Data has been truncated {0}", value));
			}
			return (uint)array.Length;
		}
		if (direction == Alignment2.Center || direction == Alignment2.Justify)
		{
			this.WriteData(textEncoding.GetBytes(AeTitle.c(value)), value.b(), context, direction);
		}
		return value.b();
	}

	/// <summary>
	/// Pumps the source in chunks of up to 1 MiB through WriteBytes and stops at end of stream, but
	/// still returns the requested length.
	/// </summary>
	internal uint TransferStream(Alignment2 direction, System.IO.Stream stream, uint length, ByteOrder context)
	{
		uint total = length;
		if (streamBuffer == null)
		{
			streamBuffer = new byte[1048576];
		}
		while (length > 0)
		{
			uint count = System.Math.Min(length, (uint)streamBuffer.Length);
			uint read = (uint)stream.Read(streamBuffer, 0, (int)count);
			if (read == 0)
			{
				break;
			}
			this.WriteBytes(streamBuffer, read, context, direction);
			length -= read;
		}
		return total;
	}

	internal void MarkFinished()
	{
		IsFinished = true;
	}

	internal virtual bool IsSeekableStream()
	{
		return false;
	}

	internal virtual void OnDataSetAttached(WelroVo.DicomDataSet dataSet)
	{
	}

	internal uint TransferUInt16Default(Alignment2 direction, ushort element)
	{
		return TransferTagHeader16(direction, ref element);
	}

	/// <summary>
	/// Transfers 8 bytes in ByteOrder.a: 65534 as a 16-bit value, the element, and a zero 32-bit
	/// length, so the result is 2 + 2 + 4.
	/// </summary>
	internal uint TransferTagHeader16(Alignment2 direction, ref ushort element)
	{
		return 0u + TransferUInt16Value(direction, 65534, ByteOrder.a) + TransferUInt16Auto(direction, ref element, ByteOrder.a) + TransferUInt32Value(direction, 0u, ByteOrder.a);
	}

	/// <summary>
	/// Same 8-byte layout with element 57344 and the caller's length, which a read fills in.
	/// </summary>
	internal uint TransferTagHeader32(Alignment2 direction, ref uint length)
	{
		ushort element = 57344;
		return TransferTagHeader(direction, ref element, ref length);
	}

	internal uint TransferTagHeader(Alignment2 direction, ref ushort element, ref uint length)
	{
		return 0u + TransferUInt16Value(direction, 65534, ByteOrder.a) + TransferUInt16Auto(direction, ref element, ByteOrder.a) + TransferUInt32Auto(direction, ref length, ByteOrder.a);
	}

	/// <summary>
	/// Reads in ByteOrder.a and writes each chunk to target with Center, so target's Length grows;
	/// e.g. 2,500,000 bytes move as 1,048,576 twice and then 402,848.
	/// </summary>
	internal void CopyTo(DicomElementCodec target, uint length)
	{
		byte[] array = GetCopyBuffer();
		uint num = length;
		uint num2;
		for (; num > 0; num -= num2)
		{
			num2 = System.Math.Min((uint)array.Length, num);
			ReadBytes(array, num2, ByteOrder.a);
			target.WriteBytes(array, num2, ByteOrder.a, Alignment2.Center);
		}
	}

	/// <summary>
	/// Omit is chosen when OmitBOT is set or ArrayFactory.f returns true for TransferSyntax.
	/// Otherwise IsSeekableStream, which returns false in this class, picks the seekable or
	/// non-seekable setting.
	/// </summary>
	internal BasicOffsetTableHandling GetBasicOffsetTableHandling()
	{
		if (GetWriteBehaviours().OmitBOT)
		{
			return BasicOffsetTableHandling.Omit;
		}
		if (ArrayFactory.f(TransferSyntax))
		{
			return BasicOffsetTableHandling.Omit;
		}
		if (IsSeekableStream())
		{
			return GetWriteBehaviours().SeekableBotHandling;
		}
		return GetWriteBehaviours().NonSeekableBotHandling;
	}
}
