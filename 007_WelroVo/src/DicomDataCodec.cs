/*
 * Encodes and decodes binary element values between typed fields and two byte buffers. Input comes
 * from per-segment buffers that subclasses refill, and output goes into one shared buffer that
 * subclasses drain. Each value method takes a Priority2 direction: the default value decodes, Low
 * encodes into the buffer, and Highest only adds to BytesWritten, so the same call sequence can
 * both parse and emit a structure. Multi-byte values go through BitConverter and, when
 * SetTransferSyntax sets IsEncapsulated, through SwapBytes. Raw bytes pass through
 * ReadBytesChecked and WriteBytes, which call the abstract FillBuffer and FlushState when a buffer
 * runs dry or fills.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Holds per-codec state: transfer-syntax flags, byte counters, the ChunkBuffer, and two lazily
/// allocated 1 MiB copy buffers.
/// </summary>
internal abstract class DicomDataCodec : Loggable
{

	#region Internal Class ChunkBuffer - header buffer

	/// <summary>
	/// Keeps two separate sets of cursors. On input, Segments[i] holds Lengths[i] valid bytes and
	/// WriteOffsets[i] is the next unconsumed position, which CopyOut advances. On output, every
	/// segment writes into the one Header array at ReadOffsets[i], which CopyIn advances, with
	/// Capacities[i] as the limit.
	/// </summary>
	internal class ChunkBuffer
	{
		/// <summary>
		/// Size of each per-segment array; segments are indexed by casting a ReadOptions value, so
		/// those casts must fall in 0..3.
		/// </summary>
		protected const int SegmentCount = 4;

		protected byte[][] Segments;
		/// <summary>
		/// The only output array, shared by all segments; InitHeader and SetHeaderSize replace it
		/// and drop its contents.
		/// </summary>
		protected byte[] Header;
		protected uint HeaderSize;

		protected uint[] WriteOffsets;
		protected uint[] ReadOffsets;
		protected uint[] Lengths;
		protected uint[] Capacities;
		/// <summary>
		/// Output position recorded by the last SetReadOffset call; GetAvailable measures from
		/// here.
		/// </summary>
		protected uint[] ReadBaselines;

		#region Constructor
		/// <summary>
		/// Header stays null until InitHeader or SetHeaderSize runs, so CopyIn and WriteToStream
		/// need one of those calls first.
		/// </summary>
		internal ChunkBuffer()
		{
			Lengths = DicomUtilities.CreateUIntArray(SegmentCount);
			Capacities = DicomUtilities.CreateUIntArray(SegmentCount);
			WriteOffsets = DicomUtilities.CreateUIntArray(SegmentCount);
			ReadOffsets = DicomUtilities.CreateUIntArray(SegmentCount);
			Segments = new byte[SegmentCount][];
			ReadBaselines = DicomUtilities.CreateUIntArray(SegmentCount);
			for (int index = 0; index < 4; ++index)
			{
				WriteOffsets[index] = 0;
				Segments[index] = null;
				ReadOffsets[index] = 0;
			}
		}
		#endregion

		#region Buffer Manipulation

		#region Buffer Status

		internal uint GetLength(ReadOptions segment)
		{
			return Lengths[(int) segment];
		}

		internal uint GetCapacity(ReadOptions segment)
		{
			return Capacities[(int) segment];
		}

		internal uint GetWriteOffset(ReadOptions segment)
		{
			return WriteOffsets[(int) segment];
		}

		internal uint GetReadOffset(ReadOptions segment)
		{
			return ReadOffsets[(int) segment];
		}

		/// <summary>
		/// Bytes written since the last SetReadOffset; example: SetReadOffset(s, 10) followed by a
		/// 6-byte CopyIn gives 16 - 10 = 6.
		/// </summary>
		internal uint GetAvailable(ReadOptions segment)
		{
			return ReadOffsets[(int) segment] - ReadBaselines[(int) segment];
		}

		/// <summary>
		/// Moving the cursor to the end makes GetRemaining zero, which discards unread input, so
		/// the next read must refill.
		/// </summary>
		internal void ResetWriteOffset(ReadOptions segment)
		{
			WriteOffsets[(int) segment] = Lengths[(int) segment];
			return;
		}

		#endregion

		#region Buffer Allocation

		/// <summary>
		/// The cursor starts equal to the length, so the new segment counts as fully consumed and
		/// the first read goes straight to FillBuffer.
		/// </summary>
		internal void InitFirstSegment(uint size)
		{
			Segments[0] = DicomUtilities.CreateByteArray(size);
			Lengths[0] = size;
			WriteOffsets[0] = size;
			return;
		}

		/// <summary>
		/// Only segment 0's capacity and output position are set here; the other segments get
		/// theirs from SetReadOffset.
		/// </summary>
		internal void InitHeader(uint size)
		{
			HeaderSize = size;
			Header = DicomUtilities.CreateByteArray(HeaderSize);
			Capacities[0] = HeaderSize;
			ReadOffsets[0] = 0;
			return;
		}

		/// <summary>
		/// Segments 1 and 2 get six-byte arrays and segments 0 and 3 get size bytes. Lengths and
		/// cursors are left as they were, to be set through ReadFromStream, SetLength or
		/// AppendByte.
		/// </summary>
		internal void InitSegments(uint size)
		{
			Segments[2] = DicomUtilities.CreateByteArray(6L);
			Segments[3] = DicomUtilities.CreateByteArray((long) size);
			Segments[1] = DicomUtilities.CreateByteArray(6L);
			Segments[0] = DicomUtilities.CreateByteArray((long) size);
			return;
		}

		#endregion

		/// <summary>
		/// Unconsumed input; example: length 100 with cursor 40 leaves 60. The arithmetic is
		/// unsigned, so the cursor must stay at or below the length.
		/// </summary>
		internal uint GetRemaining(ReadOptions segment)
		{
			return this.GetLength(segment) - this.GetWriteOffset(segment);
		}

		/// <summary>
		/// Free output space; example: capacity 4096 with 1000 bytes written leaves 3096.
		/// </summary>
		internal uint GetUnread(ReadOptions segment)
		{
			return this.GetCapacity(segment) - this.GetReadOffset(segment);
		}

		internal void SetWriteOffset(ReadOptions segment, uint offset)
		{
			WriteOffsets[(int) segment] = offset;
			return;
		}

		/// <summary>
		/// Also resets the baseline and sets the capacity to the current HeaderSize, so GetUnread
		/// then reports HeaderSize minus offset.
		/// </summary>
		internal void SetReadOffset(ReadOptions segment, uint offset)
		{
			ReadOffsets[(int) segment] = offset;
			ReadBaselines[(int) segment] = offset;
			Capacities[(int) segment] = HeaderSize;

			return;
		}

		internal void SetLength(ReadOptions segment, uint length)
		{
			Lengths[(int) segment] = length;
			return;
		}

		#region Buffer Copy

		/// <summary>
		/// The caller keeps count within GetRemaining, as ReadBytesChecked does with Math.Min.
		/// Advancing the cursor keeps the same bytes from being returned twice.
		/// </summary>
		internal void CopyOut(byte[] destination, uint offset, uint count, ReadOptions segment)
		{
			System.Array.Copy(Segments[(int) segment], (int) WriteOffsets[(int) segment], destination, (int) offset, (int) count);
			WriteOffsets[(int) segment] += count;
			return;
		}

		/// <summary>
		/// Indexes the raw array directly and ignores both the cursor and Lengths.
		/// </summary>
		internal byte ReadByteAt(uint index, ReadOptions segment)
		{
			return Segments[(int) segment][(int) index];
		}

		/// <summary>
		/// The destination is the shared Header whatever the segment, so each segment writes at its
		/// own offset into the same array.
		/// </summary>
		internal void CopyIn(byte[] source, uint offset, uint count, ReadOptions segment)
		{
			System.Array.Copy(source, (int) offset, Header, (int) ReadOffsets[(int) segment], (int) count);
			ReadOffsets[(int) segment] += count;
			return;
		}

		#endregion

		#region Stream I/O

		/// <summary>
		/// Fills the segment from offset 0, so the segment array must hold at least count bytes.
		/// Stream.Read can return fewer bytes than asked, which is why the loop repeats. Length and
		/// cursor change only after the loop, so an exception leaves both as they were.
		/// </summary>
		internal void ReadFromStream(Stream stream, uint count, ReadOptions segment, bool throwOnEnd)
		{
			uint total = 0;

			try
			{
				while (total < count)
				{
					uint read = (uint) stream.Read(Segments[(int) segment], (int) total, (int) (count - total));
					// The stream ended early. With throwOnEnd this raises code 470; otherwise the
					// loop stops and Length records the short count.
					if (read == 0 && throwOnEnd)
					{
						throw new DicomException((DicomDataCodec) null, 470);
					}

					total += read;

					if (read == 0)
					{
						break;
					}
				}

				// Example: asking for 65536 bytes when the stream ends after 1000, with throwOnEnd
				// false, gives Length 1000 and cursor 0, so 1000 bytes are unread.
				Lengths[(int) segment] = total;
				WriteOffsets[(int) segment] = 0;
			}
			catch (SocketException socketException)
			{
				// Socket error code 99 becomes code 471; every other socket error propagates
				// unchanged.
				if (socketException.ErrorCode == 99)
				{
					throw new DicomException((DicomDataCodec) null, 471);
				}

				throw;
			}
		}

		/// <summary>
		/// Locks on the stream object itself so writers sharing that stream do not interleave. The
		/// output position is not reset here; callers do that with SetReadOffset.
		/// </summary>
		internal void WriteToStream(Stream target, int count)
		{
			Stream stream = target;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(stream, ref lockTaken);

				if (count > 0)
				{
					target.Write(Header, 0, count);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(stream);
				}
			}
		}

		#endregion

		/// <summary>
		/// Steps the input cursor back so the byte just consumed is returned again; PopChunk relies
		/// on this.
		/// </summary>
		internal void DecrementWriteOffset(ReadOptions segment)
		{
			WriteOffsets[(int) segment]--;
			return;
		}

		/// <summary>
		/// Appends at position Lengths rather than at the cursor and grows Lengths by one; the
		/// array must have room for the extra byte.
		/// </summary>
		internal void AppendByte(ReadOptions segment, byte value)
		{
			Segments[(int) segment][(int) Lengths[(int) segment]] = value;
			Lengths[(int) segment]++;
			return;
		}

		#region Hex Dump

		internal void LogSegment(DicomDataCodec codec, LogLevel level, ReadOptions segment)
		{
			Logger.LogBytes(codec, Priority2.Lowest, level, "", Segments[(int) segment], GetLength(segment));
		}

		/// <summary>
		/// The logged length is the big-endian value in Header[2..5] plus 6; example: bytes 00 00
		/// 01 00 give 262. Limited byte output with Header[0] equal to 4 logs only 12 bytes.
		/// </summary>
		internal void LogHeader(DicomDataCodec codec, LogLevel level, ReadOptions segment)
		{
			uint length;

			if (level == LogLevel.L_LIMITEDBYTESOUT && Header[0] == 4)
			{
				length = 12;
			}
			else
			{
				length = ((uint) Header[2] << 24) + ((uint) Header[3] << 16) + ((uint) Header[4] << 8) + Header[5] + 6;
			}

			Logger.LogBytes(codec, Priority2.Low, level, "", Header, length);
		}

		#endregion

		/// <summary>
		/// Reallocates only when the size changes, so a repeated call with the same size keeps
		/// Header's contents. Capacities are not touched until SetReadOffset or InitHeader runs.
		/// </summary>
		internal void SetHeaderSize(uint size)
		{
			if (HeaderSize != size)
			{
				HeaderSize = size;
				Header = DicomUtilities.CreateByteArray(HeaderSize);
			}

			return;
		}

		#endregion
	}
	#endregion


	#region Private Constants
	protected const int BlockCount = 4;
	protected const int TableSize = 256;
	/// <summary>
	/// The default Priority2 value serves as the decode direction in every switch below; Low and
	/// Highest are the encode directions.
	/// </summary>
	private const Priority2 Reading = default(Priority2);
	#endregion

	#region Private Data
	/// <summary>
	/// Shared by all instances and incremented atomically in the constructor, so ids start at 1.
	/// </summary>
	private static int instanceCounter;
	private static readonly System.Text.Encoding asciiEncoding;
	#endregion

	#region Protected Data
	/// <summary>
	/// Refill size passed to FillBuffer; read once per type from the BlockSize setting, with 65536
	/// as the default.
	/// </summary>
	protected static uint BlockSize = (uint) DicomGlobal.GetRegWord("BlockSize", 0x10000);
	#endregion

	#region Internal Data
	internal int InstanceId;
	#endregion

	#region Private Data
	/// <summary>
	/// Created on first use by ReadStreamValue and reused after that.
	/// </summary>
	private byte[] streamBuffer;
	/// <summary>
	/// Takes Logger.Level at construction; afterwards it changes only through SetFileLogLevel.
	/// </summary>
	private LogLevel fileLogLevel = Logger.Level;
	#endregion

	#region Protected Data
	protected ChunkBuffer ChunkStore;
	#endregion

	#region Internal Data
	internal string TransferSyntax;
	internal bool IsFinished = false;
	internal bool IsDirty = false;
	internal bool IsEncapsulated = false;
	internal bool IsDeflated = false;
	internal bool IsExplicit = false;
	internal bool IsUndefinedLength = false;
	internal bool IsOpen = true;
	#endregion

	#region Protected Data
	/// <summary>
	/// The segment last passed to ReadBytesChecked or WriteBytes. Comparing it with ReadOptions.e
	/// decides whether an e read steps back a byte and whether an e write is skipped.
	/// </summary>
	protected ReadOptions CurrentState;
	#endregion

	#region Private Data
	private byte[] transferBuffer;
	#endregion

	#region Internal Data
	internal bool IsSwapped = false;

	internal Dictionary<string, object> Attributes;
	internal string Description;
	internal bool IsLenient;
	internal bool IsLenientPadding;
	/// <summary>
	/// PopChunk decrements BytesRead. BytesWritten also grows for non-Low directions, even though
	/// those store nothing.
	/// </summary>
	internal long BytesRead = 0;
	internal long BytesWritten = 0;
	internal TranscodeState Tracker;
	internal bool IsReady;
	private int readLimit;
	#endregion

	#region Abstract Members

	internal abstract ReadBehaviours GetReadBehaviours();

	internal abstract WriteBehaviours GetWriteBehaviours();

	internal abstract bool HasPendingData();

	internal abstract uint ReadSequenceItem(DicomDataSet dataSet, Priority2 direction);

	/// <summary>
	/// ReadBytesChecked calls this with BlockSize when a segment runs dry; if GetRemaining is still
	/// zero afterwards, it treats that as end of input.
	/// </summary>
	internal abstract void FillBuffer(ReadOptions segment, uint size);

	/// <summary>
	/// WriteBytes calls this whenever Header is full. It must leave GetUnread above zero, or the
	/// write loop cannot make progress.
	/// </summary>
	internal abstract void FlushState(ReadOptions segment);

	internal abstract Stream GetStream();

	internal abstract void BeginWrite();

	/// <summary>
	/// ReadBytesChecked calls this with (0, 0) before rethrowing an exception with code 406.
	/// </summary>
	internal abstract void WriteEmptyTag(byte group, byte element);

	#endregion

	#region Public Properties

	public int GetReadLimit()
	{
		return readLimit;
	}

	public void SetReadLimit(int value)
	{
		readLimit = value;
	}

	public LogLevel FileLogLevel
	{
		get
		{
			return fileLogLevel;
		}
	}

	public void SetFileLogLevel(LogLevel level)
	{
		fileLogLevel = level;
	}

	/// <summary>
	/// The instance number as text; example: "3" for the third codec constructed.
	/// </summary>
	public string Name
	{
		get
		{
			return string.Concat(InstanceId);
		}
	}
	#endregion

	#region Constructor
	/// <summary>
	/// Reads the Tolerant setting (default 1) as bit flags: bit 1 enables IsLenient and bit 2
	/// enables IsLenientPadding. Example: 3 sets both, while 2 sets only the padding flag.
	/// </summary>
	internal DicomDataCodec()
	{
		IsFinished = false;
		SetReadLimit(0);
		CurrentState = ReadOptions.f;
		IsEncapsulated = false;
		IsDeflated = false;
		IsExplicit = false;

		IsOpen = true;
		BytesRead = BytesWritten = 0;

		int tolerance = DicomGlobal.GetRegWord("Tolerant", 1);
		IsLenient = ((tolerance & 1) > 0);
		IsLenientPadding = ((tolerance & 2) > 0);

		// Interlocked keeps ids unique when codecs are created on several threads.
		InstanceId = Interlocked.Increment(ref instanceCounter);

		Tracker = new TranscodeState();
		ChunkStore = new ChunkBuffer();
		this.Attributes = new Dictionary<string, object>();
		IsReady = true;
	}
	#endregion

	#region Static constructor
	static DicomDataCodec()
	{
		asciiEncoding = DicomUtilities.AsciiEncoding();
	}
	#endregion

	internal virtual bool CanSeek()
	{
		return false;
	}

	#region Buffer Allocation

	private byte[] GetTransferBuffer()
	{
		if (transferBuffer == null)
		{
			transferBuffer = new byte[1048576];
		}

		return transferBuffer;
	}

	#endregion


	#region Buffer Manipulation

	#region Buffer Shunting

	/// <summary>
	/// Undoes one consumed byte: moves the cursor back one and lowers BytesRead to match.
	/// </summary>
	internal void PopChunk(ReadOptions segment)
	{
		ChunkStore.DecrementWriteOffset(segment);
		BytesRead--;

		return;
	}

	/// <summary>
	/// Calls PopChunk count times; a count of zero or less does nothing.
	/// </summary>
	internal void PopChunks(ReadOptions segment, int count)
	{
		int index = 0;

		while (true)
		{
			if (index >= count)
			{
				break;
			}

			PopChunk(segment);
			index++;
		}
	}

	#endregion

	internal virtual ulong GetValueLength(Priority2 direction)
	{
		return 0;
	}

	/// <summary>
	/// With Low, this flushes the segment's pending output. When decoding, it discards unread input
	/// by moving the cursor to the end. Highest does nothing here.
	/// </summary>
	internal virtual void WriteElement(ReadOptions segment, Priority2 direction, bool final)
	{
		if (direction == Priority2.Low)
		{
			FlushState(segment);
		}
		else if (direction == Reading)
		{
			ChunkStore.ResetWriteOffset(segment);
		}
	}

	#region Raw Read and Write

	/// <summary>
	/// This variant throws at end of input unless SilentEndOfFileReached is set.
	/// </summary>
	internal uint ReadBytes(byte[] buffer, uint count, ReadOptions segment)
	{
		return ReadBytesChecked(buffer, count, segment, true);
	}

	/// <summary>
	/// Returns the number of bytes copied into buffer. Segment e is served from segment c's data.
	/// Each pass takes whatever is buffered, then refills with FillBuffer, until count bytes have
	/// been copied.
	/// </summary>
	internal uint ReadBytesChecked(byte[] buffer, uint count, ReadOptions segment, bool throwOnEnd)
	{
		uint requested = count;
		uint copied = 0;
		ReadOptions source = segment;

		if (source == ReadOptions.e)
		{
			source = ReadOptions.c;
		}

		// When the previous call also read segment e, the cursor on c steps back one byte, so the
		// last byte of that read is returned again.
		if (segment == ReadOptions.e && CurrentState == ReadOptions.e)
		{
			PopChunk(source);
		}

		while (count > 0)
		{
			uint available = ChunkStore.GetRemaining(source);
			// Example: asking for 10 bytes with 4 buffered copies 4 now, then refills and comes
			// back for the other 6.
			uint chunk = Math.Min(count, available);

			if (chunk > 0)
			{
				ChunkStore.CopyOut(buffer, copied, chunk, source);
				count -= chunk;
				BytesRead += chunk;
				copied += chunk;
			}

			if (count <= 0)
			{
				break;
			}

			try
			{
				FillBuffer(source, BlockSize);

				if (ChunkStore.GetRemaining(source) == 0)
				{
					if (!throwOnEnd)
					{
						// In non-throwing mode this returns the partial count; example: 10 asked,
						// 4 copied, so it returns 4.
						return requested - count;
					}

					// When exactly one byte is missing, a zero is appended to the segment's data
					// instead of failing, and the loop goes round again.
					if (count == 1)
					{
						ChunkStore.AppendByte(segment, 0);
					}
					else
					{
						// Marks the codec as closed. With SilentEndOfFileReached set, the call
						// returns 0 rather than the partial count.
						IsOpen = false;
						if (!GetReadBehaviours().SilentEndOfFileReached)
						{
							throw new DicomException(this, 58);
						}

						return 0;
					}
				}
			}
			catch (DicomException exception)
			{
				// The code 58 exception raised above also lands here and is rethrown unchanged,
				// because throwOnEnd is true on that path.
				if (throwOnEnd)
				{
					if (exception.Code == 406)
					{
						WriteEmptyTag(0, 0);
					}

					throw;
				}

				return requested - count;
			}
		}

		// When a segment e read follows a read of another segment and its first byte is 7,
		// CurrentState is updated before BeginWrite is called.
		if (segment == ReadOptions.e && CurrentState != ReadOptions.e && buffer[0] == 7)
		{
			CurrentState = segment;
			BeginWrite();
		}

		CurrentState = segment;
		return requested;
	}

	/// <summary>
	/// Only Low stores bytes. Any other direction just adds count to BytesWritten, so a non-Low
	/// pass produces the byte total without buffering anything.
	/// </summary>
	internal void WriteBytes(byte[] buffer, uint count, ReadOptions segment, Priority2 direction)
	{
		if (direction != Priority2.Low)
		{
			BytesWritten += count;
			return;
		}

		uint offset = 0;
		ReadOptions target = segment;

		// Segment e writes go to segment c. They are dropped entirely, without being counted, when
		// the previous call also used segment e.
		if (target == ReadOptions.e)
		{
			if (CurrentState == ReadOptions.e)
			{
				return;
			}

			target = ReadOptions.c;
		}

		// Example: 5000 bytes with 3096 free copies 3096, flushes, and then copies the remaining
		// 1904 into the freed space.
		while (count > 0)
		{
			uint space = ChunkStore.GetUnread(target);
			uint chunk = Math.Min(count, space);

			if (chunk > 0)
			{
				BytesWritten += chunk;
				ChunkStore.CopyIn(buffer, offset, chunk, target);
				count -= chunk;
				offset += chunk;
			}

			if (count > 0)
			{
				FlushState(target);
			}
		}

		CurrentState = segment;
	}

	#endregion

	/// <summary>
	/// Null or empty input falls back to the behaviours' BlankTransferSyntax, and the result is
	/// trimmed. Each flag takes the result of the helper on its line; IsEncapsulated is the flag
	/// that sends the dispatch methods below to their byte-swapping variants.
	/// </summary>
	internal void SetTransferSyntax(string transferSyntax)
	{
		if (string.IsNullOrEmpty(transferSyntax))
		{
			transferSyntax = this.GetReadBehaviours().BlankTransferSyntax;
		}

		transferSyntax = transferSyntax.Trim();
		this.TransferSyntax = transferSyntax;
		this.IsEncapsulated = DicomUtilities.IsExplicitVRBigEndian(transferSyntax);
		this.IsDeflated = DicomUtilities.IsNotImplicitVRLittleEndian(transferSyntax);
		this.IsExplicit = DicomUtilities.IsNonStandardSyntax(transferSyntax);
		IsUndefinedLength = DicomUtilities.IsDeflatedSyntax2(transferSyntax);
	}

	/// <summary>
	/// Reverses each width-byte group in place; example with width 2: 01 02 03 04 becomes 02 01 04
	/// 03. data.Length must be a multiple of width, because Array.Reverse throws ArgumentException
	/// on a partial final group.
	/// </summary>
	private static void SwapBytes(byte[] data, uint width)
	{
		for (int index = 0; index < data.Length; index += (int) width)
		{
			System.Array.Reverse(data, index, (int) width);
		}
	}

	#region Buffer Get

	private byte[] ReadSwapped(uint length, uint width, ReadOptions segment, out bool complete)
	{
		byte[] data = ReadRaw(length, segment, out complete);
		SwapBytes(data, width);
		return data;
	}

	private byte[] ReadSwapped(uint length, uint width, ReadOptions segment)
	{
		byte[] data = this.ReadRaw(length, segment);
		SwapBytes(data, width);
		return data;
	}

	/// <summary>
	/// The early return matters: for segment e, ReadBytesChecked still steps back a byte and
	/// inspects buffer[0], which an empty array does not have.
	/// </summary>
	private byte[] ReadRaw(uint length, ReadOptions segment)
	{
		byte[] data = DicomUtilities.CreateByteArray((long) length);

		if (data.Length == 0)
		{
			return data;
		}

		this.ReadBytes(data, length, segment);
		return data;
	}

	/// <summary>
	/// Uses the non-throwing read. After a short read, complete is false and the tail keeps
	/// whatever CreateByteArray put there.
	/// </summary>
	private byte[] ReadRaw(uint length, ReadOptions segment, out bool complete)
	{
		byte[] data = DicomUtilities.CreateByteArray((long) length);
		uint read = this.ReadBytesChecked(data, length, segment, false);
		complete = read == length;
		return data;
	}

	#endregion

	#region Multibyte Buffer Get

	/// <summary>
	/// length is a byte count, so the result has length/2 elements and BlockCopy offsets are in
	/// bytes. Example: 131074 bytes are read as 65536, 65536 and 2, giving 65537 values in machine
	/// byte order.
	/// </summary>
	private ushort[] ReadUShorts(uint length, ReadOptions segment)
	{
		ushort[] values = DicomUtilities.CreateUShortArray(length / 2);
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray((long) length);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			this.ReadBytes(buffer, chunk, segment);
			System.Buffer.BlockCopy(buffer, 0, values, offset, (int) chunk);
			offset += (int) chunk;
			length -= chunk;
		}

		return values;
	}

	private uint[] ReadUInts(uint length, ReadOptions segment)
	{
		uint[] values = DicomUtilities.CreateUIntArray(length / 4);
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			this.ReadBytes(buffer, chunk, segment);
			System.Buffer.BlockCopy(buffer, 0, values, offset, (int) chunk);
			offset += (int) chunk;
			length -= chunk;
		}

		return values;
	}

	/// <summary>
	/// Swapping the whole 65536-byte buffer is harmless for a short last piece, because only the
	/// first chunk bytes are copied and 65536 is a multiple of 4.
	/// </summary>
	private uint[] ReadUIntsSwapped(uint length, ReadOptions segment)
	{
		uint[] values = DicomUtilities.CreateUIntArray(length / 4);
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			this.ReadBytes(buffer, chunk, segment);
			SwapBytes(buffer, 4);
			System.Buffer.BlockCopy(buffer, 0, values, offset, (int) chunk);
			offset += (int) chunk;
			length -= chunk;
		}

		return values;
	}

	private ushort[] ReadUShortsSwapped(uint length, ReadOptions segment)
	{
		ushort[] values = DicomUtilities.CreateUShortArray(length / 2);
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			this.ReadBytes(buffer, chunk, segment);
			SwapBytes(buffer, 2);
			System.Buffer.BlockCopy(buffer, 0, values, offset, (int) chunk);
			offset += (int) chunk;
			length -= chunk;
		}

		return values;
	}

	#endregion

	#region Packed Buffer Copy

	private void WriteRaw(byte[] data, uint length, ReadOptions segment, Priority2 direction)
	{
		WriteBytes(data, length, segment, direction);
	}

	/// <summary>
	/// Mirror of ReadUShorts: copies up to 65536 bytes of the array into a scratch buffer and emits
	/// them. length counts bytes, not elements.
	/// </summary>
	private void WriteUShorts(ushort[] values, uint length, ReadOptions segment, Priority2 direction)
	{
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, buffer, 0, (int) chunk);
			this.WriteRaw(buffer, chunk, segment, direction);
			offset += (int) chunk;
			length -= chunk;
		}
	}

	private void WriteUInts(uint[] values, uint length, ReadOptions segment, Priority2 direction)
	{
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, buffer, 0, (int) chunk);
			this.WriteRaw(buffer, chunk, segment, direction);
			offset += (int) chunk;
			length -= chunk;
		}
	}

	/// <summary>
	/// Swapping happens in the scratch copy, so the caller's array keeps its byte order.
	/// </summary>
	private void WriteUShortsSwapped(ushort[] values, uint length, ReadOptions segment, Priority2 direction)
	{
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, buffer, 0, (int) chunk);
			SwapBytes(buffer, 2);
			this.WriteRaw(buffer, chunk, segment, direction);
			offset += (int) chunk;
			length -= chunk;
		}
	}

	private void WriteUIntsSwapped(uint[] values, uint length, ReadOptions segment, Priority2 direction)
	{
		int offset = 0;
		byte[] buffer = DicomUtilities.CreateByteArray(65536);

		while (length > 0)
		{
			uint chunk = Math.Min(length, 65536u);
			System.Buffer.BlockCopy(values, offset, buffer, 0, (int) chunk);
			SwapBytes(buffer, 4);
			this.WriteRaw(buffer, chunk, segment, direction);
			offset += (int) chunk;
			length -= chunk;
		}
	}

	#endregion

	#region Unpacked Buffer Copy

	/// <summary>
	/// Swaps a clone so the caller's array is left unchanged; null data is neither written nor
	/// counted. The whole clone is swapped, so its length must be a multiple of width, but only
	/// length bytes are written.
	/// </summary>
	private void WriteSwapped(byte[] data, uint length, uint width, ReadOptions segment, Priority2 direction)
	{
		if (data != null)
		{
			var copy = data.Clone() as byte[];
			SwapBytes(copy, width);
			this.WriteRaw(copy, length, segment, direction);
		}

		return;
	}

	#endregion

	#endregion


	#region Packed Data Codec

	/// <summary>
	/// When decoding, a short read is reported through complete; every other direction sets
	/// complete to true. The method returns 2 in every direction, so callers can sum field sizes.
	/// </summary>
	internal uint ReadUInt16Field(Priority2 direction, ref ushort value, ReadOptions segment, out bool complete)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(2, segment, out complete);
				// BitConverter uses the machine's byte order.
				value = BitConverter.ToUInt16(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				complete = true;
				byte[] data = BitConverter.GetBytes(value);
				this.WriteRaw(data, 2, segment, direction);
				break;
			}

			default:
			{
				complete = true;
				break;
			}
		}

		return 2;
	}

	internal uint ReadUInt16Value(Priority2 direction, ref ushort value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(2, segment);
				value = BitConverter.ToUInt16(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				byte[] data = BitConverter.GetBytes(value);
				this.WriteRaw(data, 2, segment, direction);
				break;
			}
		}

		return 2;
	}

	/// <summary>
	/// Only four bytes move in either direction; decoding sets value from a 32-bit read.
	/// </summary>
	internal uint ReadUInt64Value(Priority2 direction, ref ulong value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(4, segment);
				value = BitConverter.ToUInt32(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				var data = BitConverter.GetBytes(value);
				this.WriteRaw(data, 4, segment, direction);
				break;
			}
		}

		return 4;
	}

	internal uint ReadByteValue(Priority2 direction, ref byte value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				value = this.ReadRaw(1, segment)[0];
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				byte[] data = DicomUtilities.CreateByteArray(1);
				data[0] = value;
				this.WriteRaw(data, 1, segment, direction);
				break;
			}
		}

		return 1;
	}

	#endregion


	#region Packed Length Data

	/// <summary>
	/// Copies value into a local so the ref-based method can be used for encoding; when decoding,
	/// the byte read is discarded.
	/// </summary>
	internal uint WriteByteValue(Priority2 direction, byte value, ReadOptions segment)
	{
		byte local = value;
		this.ReadByteValue(direction, ref local, segment);
		return 1;
	}

	/// <summary>
	/// Goes through ReadUInt16Element, so IsEncapsulated decides whether the bytes are swapped.
	/// </summary>
	internal uint WriteUInt16Value(Priority2 direction, ushort value, ReadOptions segment)
	{
		ushort local = value;
		this.ReadUInt16Element(direction, ref local, segment);
		return 2;
	}

	internal uint WriteUInt32Value(Priority2 direction, uint value, ReadOptions segment)
	{
		uint local = value;
		this.ReadUInt32Element(direction, ref local, segment);
		return 4;
	}

	/// <summary>
	/// Emits length bytes from a 16-byte scratch array, so length must not exceed 16. Zeroing
	/// happens only for Low, because other encode directions just count bytes. When decoding,
	/// length bytes are read and discarded.
	/// </summary>
	internal uint WriteZeroedValue(Priority2 direction, ushort length, ReadOptions segment)
	{
		byte[] data = DicomUtilities.CreateByteArray(16);

		if (direction == Priority2.Low)
		{
			System.Array.Clear(data, 0, length);
		}

		this.ReadByteArrayFixed(direction, ref data, (uint) length, segment);
		return length;
	}

	internal uint ReadUInt32Value(Priority2 direction, ref uint value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(4, segment);
				value = BitConverter.ToUInt32(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				var data = BitConverter.GetBytes(value);
				this.WriteRaw(data, 4, segment, direction);
				break;
			}
		}

		return 4;
	}

	#endregion


	#region Element Dispatch

	/// <summary>
	/// IsEncapsulated selects the swapped variant; otherwise the machine's byte order is used.
	/// </summary>
	internal uint ReadUInt16Dispatch(Priority2 direction, ref ushort value, ReadOptions segment, out bool complete)
	{
		if (IsEncapsulated)
		{
			return this.TryReadUInt16Chunked(direction, ref value, segment, out complete);
		}

		return this.ReadUInt16Field(direction, ref value, segment, out complete);
	}

	internal uint ReadUInt16Element(Priority2 direction, ref ushort value, ReadOptions segment)
	{
		if (IsEncapsulated)
		{
			return this.ReadUInt16Chunked(direction, ref value, segment);
		}

		return this.ReadUInt16Value(direction, ref value, segment);
	}

	internal uint ReadUInt32Element(Priority2 direction, ref uint value, ReadOptions segment)
	{
		if (IsEncapsulated)
		{
			return this.ReadUInt32Chunked(direction, ref value, segment);
		}

		return this.ReadUInt32Value(direction, ref value, segment);
	}

	#endregion

	#region Array Codec

	/// <summary>
	/// Picks the codec by the array's runtime type. A null array is handled as bytes only for
	/// Highest. A null in any other direction, or an unsupported element type, returns 0 and leaves
	/// values unchanged.
	/// </summary>
	internal uint ReadArrayValue(Priority2 direction, ref Array values, uint length, ReadOptions segment, uint width)
	{
		uint result = 0;

		if (values is byte[] || (values == null && direction == Priority2.Highest))
		{
			byte[] bytes = values as byte[];
			result = this.ReadByteArrayValue(direction, ref bytes, length, segment, width);
			values = bytes;
		}
		else if (values is ushort[])
		{
			ushort[] words = values as ushort[];
			result = this.ReadUShortArrayValue(direction, ref words, length, segment);
			values = words;
		}
		else if (values is uint[])
		{
			uint[] longs = values as uint[];
			result = this.ReadUIntArrayValue(direction, ref longs, length, segment);
			values = longs;
		}

		return result;
	}

	/// <summary>
	/// When IsEncapsulated is set, bytes are swapped in width-byte groups; otherwise they are
	/// copied unchanged.
	/// </summary>
	internal uint ReadByteArrayValue(Priority2 direction, ref byte[] values, uint length, ReadOptions segment, uint width)
	{
		if (IsEncapsulated)
		{
			return this.WriteByteArrayValue(direction, ref values, length, segment, width);
		}

		return this.ReadByteArrayFixed(direction, ref values, length, segment);
	}

	internal uint ReadUShortArrayValue(Priority2 direction, ref ushort[] values, uint length, ReadOptions segment)
	{
		if (IsEncapsulated)
		{
			return this.ReadUShortArrayChunked(direction, ref values, length, segment);
		}
		return this.WriteUShortArrayValue(direction, ref values, length, segment);
	}

	internal uint ReadUIntArrayValue(Priority2 direction, ref uint[] values, uint length, ReadOptions segment)
	{
		if (IsEncapsulated)
		{
			return this.ReadUIntArrayChunked(direction, ref values, length, segment);
		}
		return this.WriteUIntArrayValue(direction, ref values, length, segment);
	}

	#region Swapped Values

	internal uint ReadUInt16Chunked(Priority2 direction, ref ushort value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadSwapped(2, 2, segment);
				value = BitConverter.ToUInt16(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				var data = BitConverter.GetBytes(value);
				this.WriteSwapped(data, 2, 2, segment, direction);
				break;
			}
		}

		return 2;
	}

	internal uint TryReadUInt16Chunked(Priority2 direction, ref ushort value, ReadOptions segment, out bool complete)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadSwapped(2, 2, segment, out complete);
				value = BitConverter.ToUInt16(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				complete = true;
				var data = BitConverter.GetBytes(value);
				this.WriteSwapped(data, 2, 2, segment, direction);
				break;
			}

			default:
			{
				complete = true;
				break;
			}
		}

		return 2;
	}

	internal uint ReadUInt32Chunked(Priority2 direction, ref uint value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadSwapped(4, 4, segment);
				value = BitConverter.ToUInt32(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				var data = BitConverter.GetBytes(value);
				this.WriteSwapped(data, 4, 4, segment, direction);
				break;
			}
		}

		return 4;
	}

	#endregion

	/// <summary>
	/// Decoding replaces values with a newly read and swapped array; encoding writes a swapped
	/// copy. Returns length in every direction.
	/// </summary>
	internal uint WriteByteArrayValue(Priority2 direction, ref byte[] values, uint length, ReadOptions segment, uint width)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadSwapped(length, width, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteSwapped(values, length, width, segment, direction);
				break;
			}
		}

		return length;
	}

	internal uint ReadByteArrayFixed(Priority2 direction, ref byte[] values, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadRaw(length, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteRaw(values, length, segment, direction);
				break;
			}
		}

		return length;
	}

	internal uint WriteUShortArrayValue(Priority2 direction, ref ushort[] values, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadUShorts(length, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteUShorts(values, length, segment, direction);
				break;
			}
		}

		return length;
	}

	internal uint WriteUIntArrayValue(Priority2 direction, ref uint[] values, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadUInts(length, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteUInts(values, length, segment, direction);
				break;
			}
		}

		return length;
	}

	internal uint ReadUShortArrayChunked(Priority2 direction, ref ushort[] values, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadUShortsSwapped(length, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteUShortsSwapped(values, length, segment, direction);
				break;
			}
		}

		return length;
	}

	internal uint ReadUIntArrayChunked(Priority2 direction, ref uint[] values, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				values = this.ReadUIntsSwapped(length, segment);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteUIntsSwapped(values, length, segment, direction);
				break;
			}
		}

		return length;
	}

	#endregion

	#region Typed Values

	/// <summary>
	/// Always swaps, whatever IsEncapsulated says. On a little-endian machine the first byte read
	/// becomes the high byte; example: bytes 41 42 decode to 0x4142. Encoding reverses the process.
	/// </summary>
	internal uint ReadVrValue(Priority2 direction, ref CVRType value, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(2, segment);
				SwapBytes(data, 2);
				value = (CVRType) BitConverter.ToUInt16(data, 0);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				byte[] data = BitConverter.GetBytes((ushort) value);
				SwapBytes(data, 2);
				this.WriteRaw(data, 2, segment, direction);
				break;
			}
		}

		return 2;
	}

	/// <summary>
	/// Encoding pads shorter text with the padding byte up to length; example: "AB" with length 4
	/// and padding 0x20 gives 41 42 20 20. Longer text is cut at length because only length bytes
	/// are written. Decoding keeps any padding in the string.
	/// </summary>
	internal uint ReadStringValue(Priority2 direction, ref string value, uint length, byte padding, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(length, segment);
				value = asciiEncoding.GetString(data, 0, data.Length);
				break;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				byte[] text = asciiEncoding.GetBytes(value);
				if (text.Length < length)
				{
					byte[] padded = DicomUtilities.CreateByteArray((long) length);
					System.Array.Copy(text, padded, text.Length);
					for (int index = text.Length; index < length; index++)
					{
						padded[index] = padding;
					}

					text = padded;
				}

				this.WriteRaw(text, length, segment, direction);
				break;
			}
		}

		return length;
	}

	/// <summary>
	/// Decoding returns the number of bytes read and logs a warning when value.b() differs from it.
	/// Encoding writes value.b() bytes of DicomUid.c(value) and returns value.b().
	/// </summary>
	internal uint ReadPaddedStringValue(Priority2 direction, ref DicomUid value, uint length, ReadOptions segment)
	{
		switch (direction)
		{
			case Reading:
			{
				byte[] data = this.ReadRaw(length, segment);
				value = DicomUid.b(asciiEncoding.GetString(data, 0, data.Length));

				if ((int) value.b() != data.Length)
				{
					Logger.LogDirection(this, direction, LogLevel.L_WARN, string.Format("      Data has been truncated {0}", value));
				}

				return (uint) data.Length;
			}

			case Priority2.Low:
			case Priority2.Highest:
			{
				this.WriteRaw(asciiEncoding.GetBytes(DicomUid.c(value)), value.b(), segment, direction);
				break;
			}
		}

		return value.b();
	}

	#endregion


	#region File Stream I/O

	/// <summary>
	/// Moves up to length bytes from stream into WriteBytes and stops early if the stream ends. The
	/// return value is always the requested length. Example: 2,500,000 bytes move as 1,048,576,
	/// 1,048,576 and 402,848 when each Read fills its request.
	/// </summary>
	internal uint ReadStreamValue(Priority2 direction, Stream stream, uint length, ReadOptions segment)
	{
		uint total = length;

		if (streamBuffer == null)
		{
			streamBuffer = new byte[1048576];
		}

		while (length > 0)
		{
			uint chunk = Math.Min(length, (uint) streamBuffer.Length);
			uint read = (uint) stream.Read(streamBuffer, 0, (int) chunk);
			if (read == 0)
			{
				break;
			}

			this.WriteBytes(streamBuffer, read, segment, direction);
			length -= read;
		}

		return total;
	}

	#endregion


	#region Encapsulated Data Codec

	internal void MarkFinished()
	{
		IsFinished = true;

		return;
	}

	/// <summary>
	/// The base returns false, which makes GetBasicOffsetTableHandling choose
	/// NonSeekableBotHandling.
	/// </summary>
	internal virtual bool HasTrailingPadding()
	{
		return false;
	}

	internal virtual void PrepareDataSet(DicomDataSet dataSet)
	{
		return;
	}

	/// <summary>
	/// Passes a copy of value, so any decoded result is discarded.
	/// </summary>
	internal uint ReadUInt16Default(Priority2 direction, ushort value)
	{
		return this.ReadUInt16Direct(direction, ref value);
	}

	/// <summary>
	/// Handles three fields in order on segment a: a fixed 16-bit 65534, the value, and a 32-bit
	/// zero. Returns 2 + 2 + 4 = 8. When decoding, the two fixed fields are read and discarded.
	/// </summary>
	internal uint ReadUInt16Direct(Priority2 direction, ref ushort value)
	{
		return 0
			 + this.WriteUInt16Value(direction, 65534, ReadOptions.a)
			 + this.ReadUInt16Element(direction, ref value, ReadOptions.a)
			 + this.WriteUInt32Value(direction, 0u, ReadOptions.a);
	}

	/// <summary>
	/// The tag is a local fixed at 57344, so a decoded tag overwrites only the local. Returns 8.
	/// </summary>
	internal uint ReadUInt32Direct(Priority2 direction, ref uint value)
	{
		ushort tag = 57344;
		return this.ReadUInt16AndUInt32(direction, ref tag, ref value);
	}

	internal uint ReadUInt16AndUInt32(Priority2 direction, ref ushort tag, ref uint value)
	{
		return 0
			 + this.WriteUInt16Value(direction, 65534, ReadOptions.a)
			 + this.ReadUInt16Element(direction, ref tag, ReadOptions.a)
			 + this.ReadUInt32Element(direction, ref value, ReadOptions.a);
	}

	/// <summary>
	/// Copies length bytes from this codec's segment a into the target's segment a through the
	/// reused 1 MiB buffer. Low makes the target actually buffer the bytes. Example: 2,097,153
	/// bytes go as 1,048,576, 1,048,576 and 1.
	/// </summary>
	internal void TransferTo(DicomDataCodec target, uint length)
	{
		byte[] buffer;
		uint remaining;
		uint chunk;
		for (buffer = this.GetTransferBuffer(), remaining = length; true; remaining -= chunk)
		{
			if (remaining <= 0)
			{
				break;
			}

			chunk = Math.Min((uint) buffer.Length, remaining);
			this.ReadBytes(buffer, chunk, ReadOptions.a);
			target.WriteBytes(buffer, chunk, ReadOptions.a, Priority2.Low);
		}
	}

	/// <summary>
	/// Checks in order and the first match wins: OmitBOT, then the special-syntax test, then
	/// HasTrailingPadding, which chooses between the seekable and non-seekable settings.
	/// </summary>
	internal BasicOffsetTableHandling GetBasicOffsetTableHandling()
	{
		if (this.GetWriteBehaviours().OmitBOT)
		{
			return BasicOffsetTableHandling.Omit;
		}

		if (DicomUtilities.IsSpecialTransferSyntax(this.TransferSyntax))
		{
			return BasicOffsetTableHandling.Omit;
		}

		if (this.HasTrailingPadding())
		{
			return this.GetWriteBehaviours().SeekableBotHandling;
		}

		return this.GetWriteBehaviours().NonSeekableBotHandling;
	}

	#endregion
}
