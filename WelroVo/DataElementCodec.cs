/*
 * Moves DICOM element bytes between callers and buffered segments, with the direction chosen per
 * call by ScanMode: Default reads from per-segment read arrays, Small copies into a shared write
 * array, and Large only adds to bytesWritten. Typed helpers wrap a value in an array and pass it
 * to WriteArray, which sends reads to TransferArray and writes to WriteArrayRange. Those loops use
 * what a segment already holds and call the abstract ReserveSegment or FinishSegment when it
 * empties or fills, so subclasses supply the real source and sink. Calls share currentMode, the
 * byte counters and the byte-order flags set by SetTransferSyntax.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Subclasses supply stream access, segment refill and flushing through the abstract members, while
/// the shared read, write and byte-order logic is implemented here.
/// </summary>
internal abstract class DataElementCodec : ILoggable
{
    /// <summary>
    /// Matches the four slots that SegmentBuffer allocates per-segment arrays and offsets for.
    /// </summary>
    protected const int SegmentCount = 4;
    /// <summary>
    /// Shared counter that the constructor increments atomically, so each instance gets a distinct
    /// id starting at 1.
    /// </summary>
    private static int instanceCount;
    private static readonly Encoding encoding;
    /// <summary>
    /// Set once from instanceCount, and Name returns it as text.
    /// </summary>
    internal int id;
    protected SegmentBuffer segments;
    /// <summary>
    /// Set by SetTransferSyntax, which also derives the four syntax flags below from it.
    /// </summary>
    internal string transferSyntaxUid;
    internal bool isComplete;
    internal bool isLoaded;
    /// <summary>
    /// When true, EncodeTagPair byte-swaps tag words and lengths.
    /// </summary>
    internal bool isBigEndian;
    internal bool isEncapsulated;
    internal bool isExplicitVr;
    internal bool isDeflatedSyntax;
    internal bool canContinueOnError;
    /// <summary>
    /// Segment of the most recent completed read or write. TransferArray, ReadValue and
    /// WriteArrayRange compare it with TagKind.Unbuffered to decide whether to step back a byte or
    /// drop a write.
    /// </summary>
    protected TagKind currentMode;
    internal bool isDirty;
    internal Dictionary<string, object> properties;
    internal string label;
    internal bool allowTruncatedData;
    internal bool allowInvalidVr;
    /// <summary>
    /// Running count of bytes consumed by reads. ReleaseSegment decrements it and RestorePosition
    /// rolls it back to savedPosition.
    /// </summary>
    internal long bytesRead;
    /// <summary>
    /// Counts bytes handed to WriteArrayRange; in modes other than Small, this count is the only
    /// effect of a write.
    /// </summary>
    internal long bytesWritten;
    internal long offset;
    internal CodecState writer;
    internal bool isReady;
    private int nestingLevel;
    /// <summary>
    /// Snapshot of bytesRead, taken by SavePosition and put back by RestorePosition.
    /// </summary>
    private long savedPosition;
    internal abstract ReadBehaviours GetReadBehaviours();
    internal abstract WriteBehaviours GetWriteBehaviours();
    internal abstract bool HasMoreData();
    internal abstract uint ReadFrom(DicomDataSet dataSet, ScanMode mode);
    internal abstract void ReserveSegment(TagKind segment, uint size);
    internal abstract void FinishSegment(TagKind segment);
    internal abstract Stream OpenStream();
    internal abstract void ResetSegments();
    internal abstract void EmitPadding(byte first, byte second);
    internal abstract void SetLength(long length);

    /// <summary>
    /// Returns the BlockSize registry word (65535 when unset), rounded up to an even number: 65535
    /// becomes 65536, while 4096 stays 4096. Every chunked loop here and both SegmentBuffer scratch
    /// arrays use this value as their chunk size.
    /// </summary>
    protected static uint GetBlockSize()
    {
        int blockSize = DicomGlobal.GetRegWord("BlockSize", 65535);
        if (blockSize % 2 == 0)
            return (uint)blockSize;
        return (uint)(blockSize + 1);
    }

    private LogLevel fileLogLevel = Logger.DefaultLevel;
    /// <summary>
    /// Sixteen-byte scratch array for WriteUInt16Value. It is the source of zero bytes when writing
    /// and the target when reading.
    /// </summary>
    private readonly byte[] paddingBuffer = DicomHelpers.CreateByteArray(16L);

    protected DataElementCodec()
    {
        this.isComplete = false;
        this.SetNestingLevel(0);
        currentMode = TagKind.f;
        this.isBigEndian = false;
        this.isEncapsulated = false;
        this.isExplicitVr = false;
        this.canContinueOnError = true;
        bytesRead = bytesWritten = 0L;
        // Tolerant is a bit mask with a default of 1. Bit 0 enables allowTruncatedData and bit 1
        // enables allowInvalidVr, so the default allows truncated data but not invalid VRs, and a
        // value of 3 enables both.
        int tolerance = DicomGlobal.GetRegWord("Tolerant", 1);
        allowTruncatedData = ((tolerance & 1) > 0);
        allowInvalidVr = ((tolerance & 2) > 0);
        // Interlocked keeps ids distinct even when codecs are created on several threads at once.
        this.id = Interlocked.Increment(ref instanceCount);
        this.writer = new CodecState();
        segments = new SegmentBuffer();
        properties = new Dictionary<string, object>();
        this.isReady = true;
    }

    public int GetNestingLevel()
    {
        return this.nestingLevel;
    }

    public void SetNestingLevel(int level)
    {
        this.nestingLevel = level;
    }

    internal ReadBehaviours ResolveReadBehaviours()
    {
        return this.GetReadBehaviours();
    }

    public LogLevel FileLogLevel
    {
        get
        {
            return this.fileLogLevel;
        }
    }

    public void SetFileLogLevel(LogLevel level)
    {
        this.fileLogLevel = level;
    }

    public string Name
    {
        get
        {
            return this.id.ToString();
        }
    }

    internal virtual bool SupportsRandomAccess()
    {
        return false;
    }

    /// <summary>
    /// Only the byte count is recorded; RestorePosition uses it to roll back.
    /// </summary>
    internal void SavePosition()
    {
        this.savedPosition = bytesRead;
    }

    /// <summary>
    /// Rolls the codec back to the count saved by SavePosition. A StreamSourceEntry is also given
    /// that value through SetLength. The Default2 segment is then refilled with a block-size
    /// reservation, so reading resumes from there.
    /// </summary>
    internal void RestorePosition()
    {
        if (this is StreamSourceEntry entry)
            entry.SetLength(this.savedPosition);
        bytesRead = this.savedPosition;
        this.ReserveSegment(TagKind.Default2, GetBlockSize());
    }

    /// <summary>
    /// Steps back one byte in both the segment's read offset and bytesRead, so the last byte read
    /// will be delivered again.
    /// </summary>
    internal void ReleaseSegment(TagKind segment)
    {
        segments.RewindRead(segment);
        bytesRead--;
    }

    /// <summary>
    /// Steps back count bytes with one ReleaseSegment call per byte; a count of zero or less does
    /// nothing.
    /// </summary>
    internal void SkipSegments(TagKind segment, int count)
    {
        for (int index = 0; index < count; index++)
            this.ReleaseSegment(segment);
    }

    internal virtual ulong GetEncodedLength(ScanMode mode)
    {
        return 0ul;
    }

    /// <summary>
    /// Small mode flushes the segment through FinishSegment. Default mode sets the segment's read
    /// offset to its length, which leaves nothing available, so the next read must refill it. Other
    /// modes do nothing.
    /// </summary>
    internal virtual void WriteValue(TagKind segment, ScanMode mode, bool final)
    {
        if (mode == ScanMode.Small)
        {
            this.FinishSegment(segment);
            return;
        }
        if (mode == ScanMode.Default)
            segments.ResetReadOffset(segment);
    }

    internal virtual void ReadDataSet(DicomDataSet dataSet)
    {
    }

    /// <summary>
    /// A null or empty UID falls back to the read behaviours' BlankTransferSyntax, and the UID is
    /// trimmed before storing. All four syntax flags are recomputed from it, so none keeps a value
    /// from an earlier syntax.
    /// </summary>
    internal void SetTransferSyntax(string uid)
    {
        if (string.IsNullOrEmpty(uid))
            uid = this.GetReadBehaviours().BlankTransferSyntax;
        uid = uid.Trim();
        this.transferSyntaxUid = uid;
        this.isBigEndian = DicomHelpers.IsExplicitBigEndian(uid);
        this.isEncapsulated = DicomHelpers.IsNotImplicitLittleEndian(uid);
        this.isExplicitVr = DicomHelpers.IsNonNativeSyntax(uid);
        this.isDeflatedSyntax = DicomHelpers.IsDeflatedSyntax(uid);
    }

    internal void MarkComplete()
    {
        this.isComplete = true;
    }

    internal virtual bool HasBasicOffsetTable()
    {
        return false;
    }

    /// <summary>
    /// Copies length bytes from this codec's Default2 segment to target's, at most one block per
    /// pass through a single reused buffer. With a 65536-byte block, 150000 bytes go across as
    /// 65536, 65536 and 18928. The reads are non-required, and the writes use ScanMode.Small so the
    /// bytes are actually stored.
    /// </summary>
    internal void CopyTo(DataElementCodec target, uint length)
    {
        byte[] buffer = DicomHelpers.CreateByteArray(GetBlockSize());
        while (length > 0u)
        {
            uint chunk = Math.Min(length, GetBlockSize());
            int position = 0;
            this.TransferArray(buffer, ref position, chunk, TagKind.Default2, false, 0u);
            position = 0;
            target.WriteArrayRange(buffer, ref position, chunk, TagKind.Default2, ScanMode.Small, 0u);
            length -= chunk;
        }
    }

    /// <summary>
    /// Checks run in priority order. An OmitBOT write behaviour, or a transfer syntax that needs
    /// pixel transcoding, forces Omit. Otherwise the seekable or non-seekable handling is chosen by
    /// HasBasicOffsetTable, which returns false in the base class.
    /// </summary>
    internal BasicOffsetTableHandling GetBasicOffsetTableHandling()
    {
        if (this.GetWriteBehaviours().OmitBOT)
            return BasicOffsetTableHandling.Omit;
        if (DicomHelpers.NeedsPixelTranscoding(this.transferSyntaxUid))
            return BasicOffsetTableHandling.Omit;
        if (this.HasBasicOffsetTable())
            return this.GetWriteBehaviours().SeekableBotHandling;
        return this.GetWriteBehaviours().NonSeekableBotHandling;
    }

    /// <summary>
    /// Reverses each group of elementSize bytes in place, swapping byte order per element: with
    /// elementSize 2, bytes 01 02 03 04 become 02 01 04 03.
    /// </summary>
    internal static void ReverseBytes(byte[] buffer, uint length, uint elementSize)
    {
        for (int index = 0; index < length; index += (int)elementSize)
            Array.Reverse(buffer, index, (int)elementSize);
    }

    /// <summary>
    /// Reads exactly length bytes as a required read. A zero length returns an empty array without
    /// touching the segments.
    /// </summary>
    private byte[] ReadBytes(uint length, TagKind segment)
    {
        int position = 0;
        byte[] buffer = DicomHelpers.CreateByteArray(length);
        if (buffer.Length != 0)
            this.TransferArray(buffer, ref position, length, segment, true, 0u);
        return buffer;
    }

    /// <summary>
    /// Copies length bytes from a read segment into buffer starting at position, advancing position
    /// and bytesRead; an elementSize above 1 reverses each element's bytes on the way. Whenever the
    /// segment runs dry, it asks ReserveSegment for another block. It returns length when all bytes
    /// arrive, the count copied so far when a non-required read reaches the end, or 0 when the end
    /// is reached silently.
    /// </summary>
    internal uint TransferArray(Array buffer, ref int position, uint length, TagKind segment, bool required, uint elementSize)
    {
        uint requested = length;
        TagKind source = segment;
        // Unbuffered is not a segment of its own; it reads from the PDU header segment.
        if (source == TagKind.Unbuffered)
            source = TagKind.PduHeaderSegment;
        // When the previous read was also Unbuffered, one byte is stepped back first so it is read
        // again.
        if (segment == TagKind.Unbuffered && currentMode == TagKind.Unbuffered)
            this.ReleaseSegment(source);
        // Each pass first copies whatever is available, then refills only if bytes are still
        // needed.
        while (length > 0u)
        {
            uint chunk = Math.Min(length, segments.GetAvailable(source));
            if (chunk > 0u)
            {
                segments.CopyFromSegments(buffer, position, chunk, source, elementSize);
                length -= chunk;
                bytesRead += chunk;
                position = position + (int)chunk;
            }
            if (length > 0u)
            {
                try
                {
                    // ReserveSegment is expected to reload the segment; if the segment still has
                    // nothing to give afterwards, the data is treated as ended.
                    this.ReserveSegment(source, GetBlockSize());
                    if (segments.GetAvailable(source) == 0u)
                    {
                        if (!required)
                            return requested - length;
                        // A single missing byte is supplied as a zero appended to the segment, so
                        // the loop finishes with a padded value. For example, asking for 5 bytes
                        // when only 4 remain yields those 4 bytes plus a trailing 0.
                        if (length == 1u)
                        {
                            segments.AppendByte(source, 0);
                        }
                        else
                        {
                            // Any larger shortfall clears canContinueOnError. The exception thrown
                            // here is caught by the handler below and rethrown, because the read
                            // is required.
                            this.canContinueOnError = false;
                            if (!this.GetReadBehaviours().SilentEndOfFileReached)
                                throw new DicomException(this, 58);
                            this.isComplete = true;
                            return 0u;
                        }
                    }
                }
                catch (DicomException ex)
                {
                    // For required reads the exception propagates, and code 406 first emits two
                    // zero bytes through EmitPadding. Non-required reads swallow the exception and
                    // report how many bytes were copied.
                    if (required)
                    {
                        if (ex.Code == 406)
                            this.EmitPadding(0, 0);
                        throw;
                    }
                    return requested - length;
                }
            }
        }
        // When an Unbuffered read starts with byte 7, the segments are reset after recording the
        // mode.
        if (segment == TagKind.Unbuffered && currentMode != TagKind.Unbuffered && Convert.ToByte(buffer.GetValue(0)) == 7)
        {
            currentMode = segment;
            this.ResetSegments();
        }
        // Recorded after every completed read, so the next Unbuffered call can tell whether it
        // follows another Unbuffered one.
        currentMode = segment;
        return requested;
    }

    /// <summary>
    /// Only ScanMode.Small stores bytes. It copies them into the segment's part of the write
    /// buffer, calls FinishSegment each time the segment fills, and continues with the rest. Other
    /// modes just add length to bytesWritten, which gives a byte count without storing anything.
    /// </summary>
    internal void WriteArrayRange(Array buffer, ref int position, uint length, TagKind segment, ScanMode mode, uint elementSize)
    {
        if (mode != ScanMode.Small)
        {
            bytesWritten += length;
            return;
        }
        TagKind target = segment;
        // A repeated Unbuffered write is dropped without being counted.
        if (target == TagKind.Unbuffered && currentMode == TagKind.Unbuffered)
            return;
        // Unbuffered writes, like Unbuffered reads, go to the PDU header segment.
        if (target == TagKind.Unbuffered)
            target = TagKind.PduHeaderSegment;
        while (length > 0u)
        {
            uint chunk = Math.Min(length, segments.GetWritable(target));
            if (chunk > 0u)
            {
                bytesWritten += chunk;
                segments.CopyToSegments(buffer, position, chunk, target, elementSize);
                length -= chunk;
                position = position + (int)chunk;
            }
            // FinishSegment has to leave writable room in the segment, because the loop can only
            // advance while GetWritable is above zero.
            if (length > 0u)
                this.FinishSegment(target);
        }
        currentMode = segment;
    }

    /// <summary>
    /// Pumps up to length bytes from source into this codec through WriteArrayRange, one rented
    /// block at a time, then returns the rented buffer. A stream read that returns 0 ends the loop
    /// early. The return value is always the requested length.
    /// </summary>
    internal uint ReadFromStream(ScanMode mode, Stream source, uint length, TagKind segment)
    {
        uint total = length;
        byte[] buffer = DicomHelpers.RentBytes(GetBlockSize());
        while (length > 0u)
        {
            uint chunk = Math.Min(length, (uint)buffer.Length);
            uint read = (uint)source.Read(buffer, 0, (int)chunk);
            if (read == 0u)
                break;
            int position = 0;
            this.WriteArrayRange(buffer, ref position, read, segment, mode, 0u);
            length -= read;
        }
        DicomHelpers.ReturnArray<byte>(buffer);
        return total;
    }

    /// <summary>
    /// In Small mode this writes length zero bytes; in Large mode it only counts them; in Default
    /// mode it reads length bytes into paddingBuffer. It always returns length. Both Array.Clear
    /// and the transfer use the 16-byte paddingBuffer, so length must not exceed 16.
    /// </summary>
    internal uint WriteUInt16Value(ScanMode mode, ushort length, TagKind segment)
    {
        if (mode == ScanMode.Small)
            Array.Clear(this.paddingBuffer, 0, length);
        int position = 0;
        this.WriteArray(mode, this.paddingBuffer, ref position, length, segment, 0u);
        return length;
    }

    /// <summary>
    /// Moves one value of type T through a one-element array sized by Marshal.SizeOf, for example 4
    /// bytes for uint. Small and Large copy value in before writing, while Default reads the bytes
    /// and copies them back into value. elementSize is passed on for byte swapping.
    /// </summary>
    internal uint WriteItem<T>(ScanMode mode, ref T value, TagKind segment, uint elementSize)
    {
        T[] items = DicomHelpers.CreateArray<T>(1L);
        uint size = (uint)Marshal.SizeOf(typeof(T));
        int position = 0;
        if (mode == ScanMode.Small || mode == ScanMode.Large)
            items[0] = value;
        // In Default mode the result is the byte count that TransferArray reports, which can be
        // less than the size of the type.
        size = this.WriteArray(mode, items, ref position, size, segment, elementSize);
        if (mode == ScanMode.Default)
            value = items[0];
        return size;
    }

    /// <summary>
    /// Direction follows mode. Default reads into buffer through a required TransferArray and
    /// returns its count. Small and Large go through WriteArrayRange and return length unchanged.
    /// Any other mode does nothing and returns length.
    /// </summary>
    internal uint WriteArray(ScanMode mode, Array buffer, ref int position, uint length, TagKind segment, uint elementSize)
    {
        switch (mode)
        {
            case ScanMode.Small:
            case ScanMode.Large:
                this.WriteArrayRange(buffer, ref position, length, segment, mode, elementSize);
                break;
            case ScanMode.Default:
                length = this.TransferArray(buffer, ref position, length, segment, true, elementSize);
                break;
        }
        return length;
    }

    /// <summary>
    /// Default mode reads one byte into value, while Small and Large write it. The reported size is
    /// 1 in every case.
    /// </summary>
    internal uint WriteByte(ScanMode mode, ref byte value, TagKind segment)
    {
        if (mode == ScanMode.Default)
        {
            value = this.ReadBytes(1u, segment)[0];
        }
        else if (mode == ScanMode.Small || mode == ScanMode.Large)
        {
            int position = 0;
            byte[] buffer = DicomHelpers.CreateByteArray(1L);
            buffer[0] = value;
            this.WriteArrayRange(buffer, ref position, 1u, segment, mode, 0u);
        }
        return 1u;
    }

    /// <summary>
    /// Small and Large encode value with the shared encoding and write exactly length bytes: 'AB'
    /// with length 4 and padding 0x20 becomes 41 42 20 20, and a longer encoding is cut to its
    /// first length bytes. Default reads length bytes and decodes them into value. The method
    /// returns length.
    /// </summary>
    internal uint WriteString(ScanMode mode, ref string value, uint length, byte padding, TagKind segment)
    {
        switch (mode)
        {
            case ScanMode.Small:
            case ScanMode.Large:
                int position = 0;
                // The value is written at length bytes; a shorter encoded form is filled up with
                // the padding byte.
                byte[] text = encoding.GetBytes(value);
                if (text.Length < length)
                {
                    byte[] padded = DicomHelpers.CreateByteArray(length);
                    Array.Copy(text, padded, text.Length);
                    for (int index = text.Length; index < length; index++)
                        padded[index] = padding;
                    text = padded;
                }
                this.WriteArrayRange(text, ref position, length, segment, mode, 0u);
                break;
            case ScanMode.Default:
                byte[] buffer = this.ReadBytes(length, segment);
                value = encoding.GetString(buffer, 0, buffer.Length);
                break;
        }
        return length;
    }

    /// <summary>
    /// Writes the UidString's bytes at its own Length(), not at the length argument, while reads
    /// take exactly length bytes. After a read, a decoded length that differs from the number of
    /// bytes read is logged as truncation, and the byte count read is returned instead of the
    /// value's length.
    /// </summary>
    internal uint WriteTextValue(ScanMode mode, ref UidString value, uint length, TagKind segment)
    {
        switch (mode)
        {
            case ScanMode.Small:
            case ScanMode.Large:
                int position = 0;
                this.WriteArrayRange(encoding.GetBytes(UidString.ToStringValue(value)), ref position, value.Length(), segment, mode, 0u);
                break;
            case ScanMode.Default:
                byte[] buffer = this.ReadBytes(length, segment);
                value = UidString.FromString(encoding.GetString(buffer, 0, buffer.Length));
                if ((int)value.Length() != buffer.Length)
                    Logger.LogDirectional(this, mode, LogLevel.L_WARN, string.Format("      Data has been truncated {0}", value));
                return (uint)buffer.Length;
        }
        return value.Length();
    }

    internal uint WriteUInt16(ScanMode mode, ushort element)
    {
        return this.WriteDelimiter(mode, ref element);
    }

    /// <summary>
    /// Moves an 8-byte marker: tag group 0xFFFE, the given element, and then a 4-byte length that
    /// is written as zero. Both tag words share position, which is a byte offset into the array, so
    /// the second 2-byte transfer picks up the element. In Default mode the element read back
    /// replaces element, and the length read is discarded.
    /// </summary>
    private uint WriteDelimiter(ScanMode mode, ref ushort element)
    {
        uint written = 0u;
        int position = 0;
        // Tag words are moved with elementSize 0, so this method never byte-swaps them, unlike
        // EncodeTagPair.
        ushort[] tag = new ushort[] { 65534, element };
        for (int index = 0; index < tag.Length; index++)
            written += this.WriteArray(mode, tag, ref position, 2u, TagKind.Default2, 0u);
        uint[] length = new uint[1];
        position = 0;
        written += this.WriteArray(mode, length, ref position, 4u, TagKind.Default2, 4u);
        if (mode == ScanMode.Default)
            element = tag[1];
        return written;
    }

    /// <summary>
    /// Moves a marker with group 0xFFFE, element 0xE000 and the given length through EncodeTagPair.
    /// In Default mode, length receives the value read.
    /// </summary>
    internal uint WriteUInt32(ScanMode mode, ref uint length)
    {
        ushort element = 57344;
        return this.EncodeTagPair(mode, ref element, ref length);
    }

    /// <summary>
    /// Works like WriteDelimiter but honours byte order: when isBigEndian is set, each tag word is
    /// swapped as a 2-byte element and the length as a 4-byte one. A full pass moves 8 bytes, and
    /// in Default mode both element and length are replaced by the values read.
    /// </summary>
    internal uint EncodeTagPair(ScanMode mode, ref ushort element, ref uint length)
    {
        uint written = 0u;
        int position = 0;
        ushort[] tag = new ushort[] { 65534, element };
        for (int index = 0; index < tag.Length; index++)
            written += this.WriteArray(mode, tag, ref position, 2u, TagKind.Default2, (uint)(this.isBigEndian ? 2 : 0));
        uint[] lengths = new uint[] { length };
        position = 0;
        written += this.WriteArray(mode, lengths, ref position, 4u, TagKind.Default2, (uint)(this.isBigEndian ? 4 : 0));
        if (mode == ScanMode.Default)
        {
            element = tag[1];
            length = lengths[0];
        }
        return written;
    }

    /// <summary>
    /// Skips length bytes of a segment by advancing its read offset instead of copying, using the
    /// same refill, single-byte padding and end-of-data rules as TransferArray. Unlike
    /// TransferArray, it has no reset for an Unbuffered read starting with byte 7.
    /// </summary>
    public uint ReadValue(uint length, TagKind segment, bool required)
    {
        uint requested = length;
        TagKind source = segment;
        if (source == TagKind.Unbuffered)
            source = TagKind.PduHeaderSegment;
        if (segment == TagKind.Unbuffered && currentMode == TagKind.Unbuffered)
            this.ReleaseSegment(source);
        while (length > 0u)
        {
            uint chunk = Math.Min(length, segments.GetAvailable(source));
            if (chunk > 0u)
            {
                segments.AdvanceReadOffset(chunk, source);
                length -= chunk;
                bytesRead += chunk;
            }
            if (length > 0u)
            {
                try
                {
                    this.ReserveSegment(source, GetBlockSize());
                    if (segments.GetAvailable(source) == 0u)
                    {
                        if (!required)
                            return requested - length;
                        if (length == 1u)
                        {
                            segments.AppendByte(source, 0);
                        }
                        else
                        {
                            this.canContinueOnError = false;
                            if (!this.GetReadBehaviours().SilentEndOfFileReached)
                                throw new DicomException(this, 58);
                            this.isComplete = true;
                            return 0u;
                        }
                    }
                }
                catch (DicomException ex)
                {
                    if (required)
                    {
                        if (ex.Code == 406)
                            this.EmitPadding(0, 0);
                        throw;
                    }
                    return requested - length;
                }
            }
        }
        currentMode = segment;
        return requested;
    }

    /// <summary>
    /// Every string conversion in the codec uses this one encoding from DicomHelpers.
    /// </summary>
    static DataElementCodec()
    {
        encoding = DicomHelpers.AsciiEncoding;
    }

    /// <summary>
    /// Holds up to four per-segment read buffers indexed by TagKind, plus a single write buffer
    /// with per-segment offsets into it.
    /// </summary>
    internal class SegmentBuffer
    {
        protected const int SegmentLimit = 4;
        /// <summary>
        /// Per-segment read arrays, filled by LoadFromStream or AppendByte and consumed from
        /// readOffsets up to segmentLengths.
        /// </summary>
        protected byte[][] segmentData;
        /// <summary>
        /// The single write array shared by all segments. Each segment writes at its own
        /// writeOffsets entry, up to its segmentCapacities entry.
        /// </summary>
        protected byte[] singleBuffer;
        protected uint totalLength;
        protected uint[] readOffsets;
        protected uint[] writeOffsets;
        protected uint[] segmentLengths;
        protected uint[] segmentCapacities;
        /// <summary>
        /// Write offset set by the most recent SetWriteOffset call, from which GetRemaining
        /// measures.
        /// </summary>
        protected uint[] segmentBaseOffsets;
        /// <summary>
        /// Block-size scratch arrays for byte-swapping copies, kept separate for reads and writes
        /// so that one direction never overwrites the other's data.
        /// </summary>
        private readonly byte[] readScratch;
        private readonly byte[] writeScratch;

        internal SegmentBuffer()
        {
            segmentLengths = DicomHelpers.CreateUIntArray(4L);
            segmentCapacities = DicomHelpers.CreateUIntArray(4L);
            readOffsets = DicomHelpers.CreateUIntArray(4L);
            writeOffsets = DicomHelpers.CreateUIntArray(4L);
            segmentData = new byte[4][];
            segmentBaseOffsets = DicomHelpers.CreateUIntArray(4L);
            int index = 0;
            // Clears all four read and write offsets and leaves every read array unallocated until
            // an Init method or a subclass creates it.
            while (true)
            {
                if (index >= 4)
                {
                    break;
                }

                readOffsets[index] = 0u;
                segmentData[index] = null;
                writeOffsets[index] = 0u;
                index++;
            }

            this.readScratch = DicomHelpers.CreateByteArray(DataElementCodec.GetBlockSize());
            this.writeScratch = DicomHelpers.CreateByteArray(DataElementCodec.GetBlockSize());
        }

        internal uint GetSegmentLength(TagKind segment)
        {
            return segmentLengths[(int)segment];
        }

        internal uint GetCapacity(TagKind segment)
        {
            return segmentCapacities[(int)segment];
        }

        internal uint GetReadOffset(TagKind segment)
        {
            return readOffsets[(int)segment];
        }

        internal uint GetWriteOffset(TagKind segment)
        {
            return writeOffsets[(int)segment];
        }

        /// <summary>
        /// Bytes written to the segment since its last SetWriteOffset; for example, a base of 6 and
        /// an offset of 40 give 34.
        /// </summary>
        internal uint GetRemaining(TagKind segment)
        {
            return writeOffsets[(int)segment] - segmentBaseOffsets[(int)segment];
        }

        /// <summary>
        /// Setting the read offset to the length leaves GetAvailable at zero, discarding any unread
        /// bytes.
        /// </summary>
        internal void ResetReadOffset(TagKind segment)
        {
            readOffsets[(int)segment] = segmentLengths[(int)segment];
        }

        /// <summary>
        /// Allocates segment 0 for reading but marks it fully consumed, so the first read triggers
        /// a refill.
        /// </summary>
        internal void InitFirstSegment(uint length)
        {
            segmentData[0] = DicomHelpers.CreateByteArray(length);
            segmentLengths[0] = length;
            readOffsets[0] = length;
        }

        /// <summary>
        /// Allocates the shared write buffer and lets segment 0 fill all of it, starting at offset
        /// 0.
        /// </summary>
        internal void InitSingleSegment(uint length)
        {
            totalLength = length;
            singleBuffer = DicomHelpers.CreateByteArray(totalLength);
            segmentCapacities[0] = totalLength;
            writeOffsets[0] = 0u;
        }

        /// <summary>
        /// Only the arrays are created: segments 1 and 2 get six bytes, segments 0 and 3 get length
        /// bytes, and read offsets and lengths are left untouched.
        /// </summary>
        internal void InitSegments(uint length)
        {
            segmentData[2] = DicomHelpers.CreateByteArray(6L);
            segmentData[3] = DicomHelpers.CreateByteArray(length);
            segmentData[1] = DicomHelpers.CreateByteArray(6L);
            segmentData[0] = DicomHelpers.CreateByteArray(length);
        }

        internal uint GetAvailable(TagKind segment)
        {
            return this.GetSegmentLength(segment) - this.GetReadOffset(segment);
        }

        /// <summary>
        /// Free room in a segment's write area: after SetWriteOffset(s, 6) with a totalLength of
        /// 16384, 16378 bytes remain.
        /// </summary>
        internal uint GetWritable(TagKind segment)
        {
            return this.GetCapacity(segment) - this.GetWriteOffset(segment);
        }

        internal void SetReadOffset(TagKind segment, uint value)
        {
            readOffsets[(int)segment] = value;
        }

        /// <summary>
        /// Starts a segment's write area at value. The offset and base both move there, and the
        /// capacity becomes the whole buffer length.
        /// </summary>
        internal void SetWriteOffset(TagKind segment, uint value)
        {
            writeOffsets[(int)segment] = value;
            segmentBaseOffsets[(int)segment] = value;
            segmentCapacities[(int)segment] = totalLength;
        }

        internal void SetSegmentLength(TagKind segment, uint value)
        {
            segmentLengths[(int)segment] = value;
        }

        internal byte GetByte(uint index, TagKind segment)
        {
            return segmentData[(int)segment][(int)index];
        }

        internal void AdvanceReadOffset(uint count, TagKind segment)
        {
            readOffsets[(int)segment] += count;
        }

        /// <summary>
        /// Copies length bytes from the segment's read offset and advances the offset. When
        /// elementSize is above 1, the bytes pass through readScratch in block-size chunks and each
        /// element is byte-reversed before reaching target.
        /// </summary>
        internal void CopyFromSegments(Array target, int position, uint length, TagKind segment, uint elementSize)
        {
            if (elementSize <= 1u)
            {
                Buffer.BlockCopy(this.segmentData[(int)segment], (int)this.readOffsets[(int)segment], target, position, (int)length);
                readOffsets[(int)segment] += length;
                return;
            }
            while (length > 0u)
            {
                uint chunk = Math.Min(length, DataElementCodec.GetBlockSize());
                Array.Clear(this.readScratch, 0, (int)elementSize);
                Buffer.BlockCopy(this.segmentData[(int)segment], (int)this.readOffsets[(int)segment], this.readScratch, 0, (int)chunk);
                DataElementCodec.ReverseBytes(this.readScratch, chunk, elementSize);
                Buffer.BlockCopy(this.readScratch, 0, target, position, (int)chunk);
                length -= chunk;
                position += (int)chunk;
                readOffsets[(int)segment] += chunk;
            }
        }

        /// <summary>
        /// The write-side mirror of CopyFromSegments: bytes go into singleBuffer at the segment's
        /// write offset, element-reversed through writeScratch when elementSize is above 1.
        /// </summary>
        internal void CopyToSegments(Array source, int position, uint length, TagKind segment, uint elementSize)
        {
            if (elementSize <= 1u)
            {
                Buffer.BlockCopy(source, position, this.singleBuffer, (int)this.writeOffsets[(int)segment], (int)length);
                writeOffsets[(int)segment] += length;
                return;
            }
            while (length > 0u)
            {
                uint chunk = Math.Min(length, DataElementCodec.GetBlockSize());
                Array.Clear(this.writeScratch, 0, (int)elementSize);
                Buffer.BlockCopy(source, position, this.writeScratch, 0, (int)chunk);
                DataElementCodec.ReverseBytes(this.writeScratch, chunk, elementSize);
                Buffer.BlockCopy(this.writeScratch, 0, this.singleBuffer, (int)this.writeOffsets[(int)segment], (int)chunk);
                length -= chunk;
                position += (int)chunk;
                writeOffsets[(int)segment] += chunk;
            }
        }

        /// <summary>
        /// Fills a segment's read array with up to length bytes from source and rewinds its read
        /// offset to 0. A read of 0 bytes means the stream has ended: with failOnEnd it throws
        /// DicomException 470; otherwise loading stops, and the segment length records what
        /// arrived, for example 100 of 512. The array must already hold at least length bytes.
        /// </summary>
        internal void LoadFromStream(Stream source, uint length, TagKind segment, bool failOnEnd)
        {
            try
            {
                uint loaded = 0u;
                while (loaded < length)
                {
                    uint read = (uint)source.Read(this.segmentData[(int)segment], (int)loaded, (int)(length - loaded));
                    if (read == 0u & failOnEnd)
                        throw new DicomException(null, 470);
                    loaded += read;
                    if (read == 0u)
                        break;
                }

                segmentLengths[(int)segment] = loaded;
                readOffsets[(int)segment] = 0u;
            }
            catch (SocketException ex)
            {
                // A SocketException with error code 99 becomes DicomException 471; any other
                // SocketException is rethrown unchanged.
                if (ex.ErrorCode == 99)
                    throw new DicomException(null, 471);
                throw;
            }
        }

        /// <summary>
        /// Writes the first count bytes of the write buffer while holding a lock on target, so
        /// concurrent calls on the same stream write one after another. A count of zero or less
        /// writes nothing.
        /// </summary>
        internal void SaveToStream(Stream target, int count)
        {
            lock (target)
            {
                if (count > 0)
                    target.Write(this.singleBuffer, 0, count);
            }
        }

        /// <summary>
        /// Moves the read offset back by one byte; ReleaseSegment pairs it with decrementing
        /// bytesRead.
        /// </summary>
        internal void RewindRead(TagKind segment)
        {
            readOffsets[(int)segment]--;
        }

        /// <summary>
        /// Adds a byte after the segment's current data, so the array must have room beyond
        /// segmentLengths.
        /// </summary>
        internal void AppendByte(TagKind segment, byte value)
        {
            segmentData[(int)segment][(int)segmentLengths[(int)segment]] = value;
            segmentLengths[(int)segment]++;
        }

        /// <summary>
        /// Logs the whole loaded segment to Logger and, when fileLogger is given, also to that file
        /// logger as hex.
        /// </summary>
        internal void LogSegment(DataElementCodec codec, LogLevel level, TagKind segment, FileLogger fileLogger)
        {
            Logger.LogBytes(codec, ScanMode.Default, level, "", segmentData[(int)segment], this.GetSegmentLength(segment));
            if (fileLogger != null)
                fileLogger.LogHexBytes(codec, ScanMode.Default, level, "", segmentData[(int)segment], this.GetSegmentLength(segment));
        }

        /// <summary>
        /// Logs the written header from the shared buffer. The byte count is the big-endian 32-bit
        /// value in bytes 2 to 5, plus 6 for the first six bytes: bytes 00 00 00 4A give 74 + 6 =
        /// 80. At L_LIMITEDBYTESOUT, a buffer starting with byte 4 logs only 12 bytes.
        /// </summary>
        internal void LogHeader(DataElementCodec codec, LogLevel level, TagKind segment, FileLogger fileLogger)
        {
            uint count;
            if (level == LogLevel.L_LIMITEDBYTESOUT && singleBuffer[0] == 4)
                count = 12u;
            else
                count = ((uint)this.singleBuffer[2] << 24) + ((uint)this.singleBuffer[3] << 16) + ((uint)this.singleBuffer[4] << 8) + this.singleBuffer[5] + 6u;
            Logger.LogBytes(codec, ScanMode.Small, level, "", this.singleBuffer, count);
            if (fileLogger != null)
                fileLogger.LogHexBytes(codec, ScanMode.Small, level, "", this.singleBuffer, count);
        }

        /// <summary>
        /// Reallocates the write buffer only when the size changes. With the same size, the old
        /// contents stay, and offsets and capacities are left as they are.
        /// </summary>
        internal void Reset(uint length)
        {
            if (totalLength != length)
            {
                totalLength = length;
                singleBuffer = DicomHelpers.CreateByteArray(totalLength);
            }
        }
    }
}
