/*
 * Provides an abstract base that moves DICOM primitive values (bytes, 16- and 32-bit integers,
 * arrays, strings, UIDs) between typed values and slot-indexed byte buffers, with one method
 * serving both directions. The ScanMode argument selects the work: default(ScanMode) reads into
 * the ref argument, Small writes into the output buffer, and Large only adds the byte count to
 * totalLength. Reads take bytes from SegmentBuffers' per-slot input parts and call the subclass's
 * Allocate to refill a drained slot. Writes append to the shared output buffer and call CloseSlot
 * when it is full. SetTransferSyntax sets isCompressed, which sends multi-byte values through the
 * byte-reversing paths; offset, totalLength and valueSlot are updated as bytes move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class DicomCodec: Loggable {
  private int depth;

  internal bool isCompressed;
  internal bool isEncapsulated;
  internal bool isBigEndian;
  internal bool isLossy;

  /// <summary>
  /// Slot used by the most recent read or write; ReadBytesChecked and WriteBytesCore compare it
  /// with ReadOptions.e to decide whether to step back one byte or skip a write.
  /// </summary>
  protected ReadOptions valueSlot;
  protected const int PartCount = 4;
  protected const int MaxChunkSize = 256;

  /// <summary>
  /// Fresh per instance, built in the constructor.
  /// </summary>
  internal CompressionPlan registry;
  private static int instanceCounter;

  private static System.Text.Encoding encoding;

  /// <summary>
  /// Refill size passed to Allocate when a read slot runs dry; loaded once by the static
  /// constructor.
  /// </summary>
  protected static uint blockSize;

  internal Dictionary<string, object> extraValues;
  /// <summary>
  /// Running count of bytes consumed by reads; ReleaseSlot decrements it so it stays in step with
  /// the slot cursor.
  /// </summary>
  internal long offset;
  /// <summary>
  /// Bytes handed to WriteBytesCore in any write mode, including Large passes that buffer nothing,
  /// so a sizing pass can total a length before a real write.
  /// </summary>
  internal long totalLength;
  protected SegmentBuffers buffers;
  internal int instanceId;		// This is a numeric id to identify each file instance for debugging purposes
  internal bool isDirty;
  internal bool hasPendingState;
  internal bool isInitialized;
  internal string transferSyntax;
  internal bool tolerant;
  internal bool lenient;
  internal bool isFinalized;

  private LogLevel fileLogLevel = Logger.GetLogLevel();

  internal ReadBehaviours readBehaviours = ReadBehaviours.CloneOrCreate(DicomGlobal.DefaultReadBehaviour);
  internal WriteBehaviours writeBehaviours = WriteBehaviours.CloneOrCreate(DicomGlobal.DefaultWriteBehaviour);

  internal abstract bool HasData();
  internal abstract uint ReadFromDataSet(DicomDataSet dataSet, ScanMode direction);
  internal abstract void Allocate(ReadOptions slot, uint size);
  internal abstract void CloseSlot(ReadOptions slot);
  internal abstract Stream OpenStream();
  internal abstract void ResetState();
  internal abstract void SetStatusBytes(byte first, byte second);

  public int GetDepth()
  {
    return depth;
  }

  public void SetDepth(int value)
  {
    depth = value;
  }

  public LogLevel FileLogLevel {
    get { return fileLogLevel; }
  }

  public void SetFileLogLevel(LogLevel value)
  {
    fileLogLevel = value;
  }

  internal virtual bool SupportsPartialRead() { return false; }

  /// <summary>
  /// Runs once per process, so later changes to the BlockSize registry word do not affect existing
  /// code paths; the encoding set here is shared by TransferString and TransferTextValue.
  /// </summary>
  static DicomCodec() {
    blockSize = (uint)DicomGlobal.GetRegWord("BlockSize", 65536);
    encoding = DicomUtilities.AsciiEncoding();
  }

  /// <summary>
  /// Steps the slot's read cursor back one byte and undoes the matching offset increment, so the
  /// next read returns that byte again.
  /// </summary>
  internal void ReleaseSlot(ReadOptions slot)
  {
    buffers.Rewind(slot);
    offset--;
  }

  internal void ReleaseSlots(ReadOptions slot, int count)
  {
    for (int i = 0; i < count; i++)
      ReleaseSlot(slot);
  }

  internal virtual ulong GetPosition(ScanMode direction) { return 0; }

  /// <summary>
  /// For Small this closes the output slot; for a read it moves the cursor to the end of filled
  /// data, so GetRemaining becomes 0 and the next read forces Allocate. Large does nothing.
  /// </summary>
  internal virtual void ProcessSlot(ReadOptions slot, ScanMode direction, bool flag)
  {
    if (direction == ScanMode.Small)
      CloseSlot(slot);
    else if (direction == default(ScanMode))
      buffers.ResetCursor(slot);
  }

  internal uint ReadBytes(byte[] data, uint count, ReadOptions slot)
  {
    return ReadBytesChecked(data, count, slot, true);
  }

  /// <summary>
  /// Fills data[0..count) from the slot, refilling through Allocate as needed, and returns the
  /// number of bytes delivered. Example: count 10 with 4 bytes left copies 4, calls Allocate, then
  /// copies the other 6 and returns 10. When strict is false, a shortfall returns the partial count
  /// instead of throwing.
  /// </summary>
  internal uint ReadBytesChecked(byte[] data, uint count, ReadOptions slot, bool strict)
  {
    uint requested = count;
    uint position = 0;
    ReadOptions source = slot;
    // ReadOptions.e has no buffer of its own; its bytes come from slot c.
    if (source == ReadOptions.e) source = ReadOptions.c;

    // Two reads in a row on slot e re-read the previous byte.
    if (slot == ReadOptions.e && valueSlot == ReadOptions.e)
      ReleaseSlot(source);

    while (count > 0)
    {
      uint chunk = Math.Min(count, buffers.GetRemaining(source));
      if (chunk > 0)
      {
        buffers.CopyOut(data, position, chunk, source);
        count -= chunk;
        offset += chunk;
        position += chunk;
      }
      if (count > 0)
      {
        try
        {
          Allocate(source, blockSize);
          // Allocate produced nothing, so the input is exhausted.
          if (buffers.GetRemaining(source) == 0)
          {
            if (!strict) return requested - count;
            // Strict mode tolerates a shortfall of exactly one byte by appending a zero byte to
            // the slot and reading it on the next pass; any larger gap raises error 58.
            if (count != 1) throw new DicomException(this, 58);
            buffers.AppendByte(source, 0);
          }
        }
        catch (DicomException ex)
        {
          if (strict)
          {
            // Error 406 clears the status bytes before the exception propagates.
            if (ex.errorCode == 406) SetStatusBytes(0, 0);
            throw;
          }
          return requested - count;
        }
      }
    }

    // The first slot-e read after another slot, when its first byte equals 7, calls ResetState;
    // valueSlot is set beforehand so ResetState sees the new slot.
    if (slot == ReadOptions.e && valueSlot != ReadOptions.e && data[0] == 7)
    {
      valueSlot = slot;
      ResetState();
    }
    valueSlot = slot;
    return requested;
  }

  /// <summary>
  /// Only Small mode copies bytes; every mode adds count to totalLength first. Example: a 4-byte
  /// value in Large mode raises totalLength by 4 and returns.
  /// </summary>
  internal void WriteBytesCore(byte[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    totalLength += count;
    if (direction != ScanMode.Small) return;

    uint position = 0;
    ReadOptions target = slot;
    // Slot e writes are dropped while the previous write was also slot e, though they still count
    // toward totalLength.
    if (target == ReadOptions.e && valueSlot == ReadOptions.e) return;
    if (target == ReadOptions.e) target = ReadOptions.c;

    while (count > 0)
    {
      // GetUsed is the free space left in the output buffer, capacity minus the current limit.
      uint chunk = Math.Min(count, buffers.GetUsed(target));
      if (chunk > 0)
      {
        buffers.CopyIn(data, position, chunk, target);
        count -= chunk;
        position += chunk;
      }
      // The buffer is full, so CloseSlot must free space before the loop can copy the rest.
      if (count > 0)
        CloseSlot(target);
    }
    valueSlot = slot;
  }

  /// <summary>
  /// A null or empty syntax falls back to the read behaviour's BlankTransferSyntax. The trimmed
  /// value is stored, and each flag comes from the named DicomUtilities check on it.
  /// </summary>
  internal void SetTransferSyntax(string ts)
  {
    if (String.IsNullOrEmpty(ts)) ts = readBehaviours.BlankTransferSyntax;
    ts = ts.Trim();
    transferSyntax = ts;

    isCompressed = DicomUtilities.IsBigEndian(ts);
    isEncapsulated = DicomUtilities.IsExplicitVR(ts);
    isBigEndian = DicomUtilities.IsNativeTransferSyntax(ts);
    isLossy = DicomUtilities.IsDeflated(ts);
  }

  /// <summary>
  /// Reverses each width-byte group in place. Example with width 2: 12 34 56 78 becomes 34 12 78
  /// 56.
  /// </summary>
  private static void SwapBytes(byte[] data, uint width)
  {
    for (int i = 0; i < data.Length; i += (int)width)
      Array.Reverse(data, i, (int)width);
  }

  /// <summary>
  /// complete is false when the stream ended before count bytes arrived.
  /// </summary>
  private byte[] ReadSwappedChecked(uint count, uint width, ReadOptions slot, out bool complete)
  {
    byte[] ret = ReadNewBytesChecked(count, slot, out complete);
    SwapBytes(ret, width);
    return ret;
  }

  private byte[] ReadSwapped(uint count, uint width, ReadOptions slot)
  {
    byte[] ret = ReadNewBytes(count, slot);
    SwapBytes(ret, width);
    return ret;
  }

  private byte[] ReadNewBytes(uint count, ReadOptions slot)
  {
    byte[] ret = DicomUtilities.AllocateBytes((long) count);
    ReadBytes(ret, count, slot);
    return ret;
  }

  private byte[] ReadNewBytesChecked(uint count, ReadOptions slot, out bool complete)
  {
    byte[] ret = DicomUtilities.AllocateBytes((long) count);
    uint r = ReadBytesChecked(ret, count, slot, false);
    complete = (r == count);
    return ret;
  }

  /// <summary>
  /// count is a length in bytes, not elements; the result holds count/2 values. Bytes are read in
  /// chunks of at most 65536, and i is a byte offset into the destination, as Buffer.BlockCopy
  /// requires. Example: count 131072 reads two chunks into 65536 ushorts.
  /// </summary>
  private ushort[] ReadUInt16Array(uint count, ReadOptions slot)
  {
    ushort[] ret = DicomUtilities.AllocateUShorts((long) (count/sizeof(ushort)));
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes((long) count);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      ReadBytes(buffer, s, slot);
      Buffer.BlockCopy(buffer, 0, ret, i, (int)s);
      i += (int)s; count -= s;
    }
    return ret;
  }

  private uint[] ReadUInt32Array(uint count, ReadOptions slot)
  {
    uint[] ret = DicomUtilities.AllocateUInts((long) (count/sizeof(uint)));
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      ReadBytes(buffer, s, slot);
      Buffer.BlockCopy(buffer, 0, ret, i, (int)s);
      i += (int)s; count -= s;
    }
    return ret;
  }

  /// <summary>
  /// Same chunked read as ReadUInt32Array, with each 4-byte group reversed before it is copied into
  /// the result.
  /// </summary>
  private uint[] ReadSwappedUInt32Array(uint count, ReadOptions slot)
  {
    uint[] ret = DicomUtilities.AllocateUInts((long) (count/sizeof(uint)));
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      ReadBytes(buffer, s, slot);
      SwapBytes(buffer, sizeof(uint));
      Buffer.BlockCopy(buffer, 0, ret, i, (int)s);
      i += (int)s; count -= s;
    }
    return ret;
  }

  private ushort[] ReadSwappedUInt16Array(uint count, ReadOptions slot)
  {
    ushort[] ret = DicomUtilities.AllocateUShorts((long) (count/sizeof(ushort)));
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      ReadBytes(buffer, s, slot);
      SwapBytes(buffer, sizeof(ushort));
      Buffer.BlockCopy(buffer, 0, ret, i, (int)s);
      i += (int)s; count -= s;
    }
    return ret;
  }

  private void WriteBytes(byte[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    WriteBytesCore(data, count, slot, direction);
  }

  /// <summary>
  /// count is in bytes; data is copied out through a 65536-byte scratch buffer in chunks, and each
  /// chunk is passed to WriteBytes.
  /// </summary>
  private void WriteUInt16Array(ushort[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      Buffer.BlockCopy(data, i, buffer, 0, (int)s);
      WriteBytes(buffer, s, slot, direction);
      i += (int)s; count -= s;
    }
  }

  private void WriteUInt32Array(uint[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      Buffer.BlockCopy(data, i, buffer, 0, (int)s);
      WriteBytes(buffer, s, slot, direction);
      i += (int)s; count -= s;
    }
  }

  /// <summary>
  /// Swapping happens on the scratch copy, so the caller's array is left unchanged.
  /// </summary>
  private void WriteSwappedUInt16Array(ushort[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      Buffer.BlockCopy(data, i, buffer, 0, (int)s);
      SwapBytes(buffer, sizeof(ushort));
      WriteBytes(buffer, s, slot, direction);
      i += (int)s; count -= s;
    }
  }

  private void WriteSwappedUInt32Array(uint[] data, uint count, ReadOptions slot, ScanMode direction)
  {
    int i = 0;
    byte[] buffer = DicomUtilities.AllocateBytes(65536);
    while (count > 0)
    {
      uint s = Math.Min(count, 65536);
      Buffer.BlockCopy(data, i, buffer, 0, (int)s);
      SwapBytes(buffer, sizeof(uint));
      WriteBytes(buffer, s, slot, direction);
      i += (int)s; count -= s;
    }
  }

  /// <summary>
  /// Clones the input before reversing so the caller's array keeps its byte order; null writes
  /// nothing.
  /// </summary>
  private void WriteSwapped(byte[] data, uint count, uint width, ReadOptions slot, ScanMode direction)
  {
    if (data == null) return;
    byte[] copy = data.Clone() as byte[];
    SwapBytes(copy, width);
    WriteBytes(copy, count, slot, direction);
  }

  /// <summary>
  /// Reads a native-order 16-bit value, or writes it in Small or Large mode; other modes do
  /// nothing, and the result is always 2. complete is always true on writes.
  /// </summary>
  internal uint TransferUInt16Checked(ScanMode direction, ref ushort ret, ReadOptions slot, out bool complete)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadNewBytesChecked(2, slot, out complete);
      ret = BitConverter.ToUInt16(retbytes, 0);
    }
    else
    {
      complete = true;
      if (direction == ScanMode.Small || direction == ScanMode.Large)
        WriteBytes(BitConverter.GetBytes(ret), 2, slot, direction);
    }
    return 2;
  }

  internal uint TransferUInt16(ScanMode direction, ref ushort ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadNewBytes(2, slot);
      ret = BitConverter.ToUInt16(retbytes, 0);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(BitConverter.GetBytes(ret), 2, slot, direction);
    return 2;
  }

  /// <summary>
  /// Moves four bytes through a 32-bit conversion and returns 4.
  /// </summary>
  internal uint TransferUInt64(ScanMode direction, ref ulong ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadNewBytes(4, slot);
      ret = BitConverter.ToUInt32(retbytes, 0);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(BitConverter.GetBytes(ret), 4, slot, direction);
    return 4;
  }

  internal uint TransferByte(ScanMode direction, ref byte ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadNewBytes(1, slot)[0];
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
    {
      byte[] bytes = DicomUtilities.AllocateBytes(1);
      bytes[0] = ret;
      WriteBytes(bytes, 1, slot, direction);
    }
    return 1;
  }

  /// <summary>
  /// Takes the value by copy so a caller can write a constant without a ref variable.
  /// </summary>
  internal uint WriteByteValue(ScanMode direction, byte ret, ReadOptions slot)
  {
    byte b = ret;
    TransferByte(direction, ref b, slot);
    return 1;
  }

  internal uint WriteUInt16Value(ScanMode direction, ushort ret, ReadOptions slot)
  {
    ushort s = ret;
    DispatchUInt16(direction, ref s, slot);
    return 2;
  }

  internal uint WriteUInt32Value(ScanMode direction, uint ret, ReadOptions slot)
  {
    uint u = ret;
    DispatchUInt32(direction, ref u, slot);
    return 4;
  }

  /// <summary>
  /// Writes length bytes from a 16-byte scratch array, zeroed only in Small mode; on a read the
  /// padding is consumed and discarded. Returns length.
  /// </summary>
  internal uint WriteUInt16Padding(ScanMode direction, ushort length, ReadOptions slot)
  {
    byte[] padding = DicomUtilities.AllocateBytes(16);
    if (direction == ScanMode.Small)
      Array.Clear(padding, 0, length);
    TransferByteArray(direction, ref padding, length, slot);
    return length;
  }

  internal uint TransferUInt32(ScanMode direction, ref uint ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadNewBytes(4, slot);
      ret = BitConverter.ToUInt32(retbytes, 0);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(BitConverter.GetBytes(ret), 4, slot, direction);
    return 4;
  }

  /// <summary>
  /// isCompressed picks the byte-reversing variant; otherwise values are read in BitConverter's
  /// host order.
  /// </summary>
  internal uint DispatchUInt16Checked(ScanMode direction, ref ushort ret, ReadOptions slot, out bool complete)
  {
    if (isCompressed)
      return TransferUInt16ElementChecked(direction, ref ret, slot, out complete);
    return TransferUInt16Checked(direction, ref ret, slot, out complete);
  }

  internal uint DispatchUInt16(ScanMode direction, ref ushort ret, ReadOptions slot)
  {
    if (isCompressed)
      return TransferUInt16Element(direction, ref ret, slot);
    return TransferUInt16(direction, ref ret, slot);
  }

  internal uint DispatchUInt32(ScanMode direction, ref uint ret, ReadOptions slot)
  {
    if (isCompressed)
      return TransferUInt32Element(direction, ref ret, slot);
    return TransferUInt32(direction, ref ret, slot);
  }

  /// <summary>
  /// Picks the handler from the array's runtime type. A null array in Large mode is treated as
  /// bytes, since Large only counts. Other element types return 0 and leave ret unchanged.
  /// </summary>
  internal uint TransferArray(ScanMode direction, ref Array ret, uint size, ReadOptions slot, uint padval)
  {
    uint result = 0;
    if (ret is byte[] || (ret == null && direction == ScanMode.Large))
    {
      byte[] bytes = ret as byte[];
      result = TransferByteArrayChecked(direction, ref bytes, size, slot, padval);
      ret = bytes;
    }
    else if (ret is ushort[])
    {
      ushort[] words = ret as ushort[];
      result = TransferUInt16Array(direction, ref words, size, slot);
      ret = words;
    }
    else if (ret is uint[])
    {
      uint[] longs = ret as uint[];
      result = TransferUInt32Array(direction, ref longs, size, slot);
      ret = longs;
    }
    return result;
  }

  /// <summary>
  /// When isCompressed is set, padval is the group width used to reverse the bytes.
  /// </summary>
  internal uint TransferByteArrayChecked(ScanMode direction, ref byte[] ret, uint size, ReadOptions slot, uint padval)
  {
    if (isCompressed)
      return DispatchByteArray(direction, ref ret, size, slot, padval);
    else
      return TransferByteArray(direction, ref ret, size, slot);
  }

  internal uint TransferUInt16Array(ScanMode direction, ref ushort[] ret, uint total, ReadOptions slot)
  {
    if (isCompressed)
      return TransferUInt16ArrayElements(direction, ref ret, total, slot);
    else
      return DispatchUInt16Array(direction, ref ret, total, slot);
  }

  internal uint TransferUInt32Array(ScanMode direction, ref uint[] ret, uint total, ReadOptions slot)
  {
    if (isCompressed)
      return TransferUInt32ArrayElements(direction, ref ret, total, slot);
    else
      return DispatchUInt32Array(direction, ref ret, total, slot);
  }

  internal uint TransferUInt16Element(ScanMode direction, ref ushort ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadSwapped(2, 2, slot);
      ret = BitConverter.ToUInt16(retbytes, 0);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteSwapped(BitConverter.GetBytes(ret), 2, 2, slot, direction);
    return 2;
  }

  internal uint TransferUInt16ElementChecked(ScanMode direction, ref ushort ret, ReadOptions slot, out bool complete)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadSwappedChecked(2, 2, slot, out complete);
      ret = BitConverter.ToUInt16(retbytes, 0);
    }
    else
    {
      complete = true;
      if (direction == ScanMode.Small || direction == ScanMode.Large)
        WriteSwapped(BitConverter.GetBytes(ret), 2, 2, slot, direction);
    }
    return 2;
  }

  internal uint TransferUInt32Element(ScanMode direction, ref uint ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] retbytes = ReadSwapped(4, 4, slot);
      ret = BitConverter.ToUInt32(retbytes, 0);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteSwapped(BitConverter.GetBytes(ret), 4, 4, slot, direction);
    return 4;
  }

  /// <summary>
  /// padval is passed as the swap width, so size must be a multiple of it.
  /// </summary>
  internal uint DispatchByteArray(ScanMode direction, ref byte[] ret, uint size, ReadOptions slot, uint padval)
  {
    if (direction == default(ScanMode))
      ret = ReadSwapped(size, padval, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteSwapped(ret, size, padval, slot, direction);
    return size;
  }

  internal uint TransferByteArray(ScanMode direction, ref byte[] ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadNewBytes(size, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(ret, size, slot, direction);
    return size;
  }

  internal uint DispatchUInt16Array(ScanMode direction, ref ushort[] ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadUInt16Array(size, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteUInt16Array(ret, size, slot, direction);
    return size;
  }

  internal uint DispatchUInt32Array(ScanMode direction, ref uint[] ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadUInt32Array(size, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteUInt32Array(ret, size, slot, direction);
    return size;
  }

  internal uint TransferUInt16ArrayElements(ScanMode direction, ref ushort[] ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadSwappedUInt16Array(size, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteSwappedUInt16Array(ret, size, slot, direction);
    return size;
  }

  internal uint TransferUInt32ArrayElements(ScanMode direction, ref uint[] ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
      ret = ReadSwappedUInt32Array(size, slot);
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteSwappedUInt32Array(ret, size, slot, direction);
    return size;
  }

  /// <summary>
  /// Reverses the two bytes before conversion, so the first byte read becomes the high byte on a
  /// little-endian host; writes reverse the same way.
  /// </summary>
  internal uint TransferPackedTag(ScanMode direction, ref ValueRepresentation ret, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] bytes = ReadNewBytes(2, slot);
      SwapBytes(bytes, 2);
      ret = ValueRepresentation.Create(BitConverter.ToUInt16(bytes, 0));
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
    {
      byte[] retbytes = BitConverter.GetBytes(ValueRepresentation.ToCode(ret));
      SwapBytes(retbytes, 2);
      WriteBytes(retbytes, 2, slot, direction);
    }
    return 2;
  }

  /// <summary>
  /// Decodes or encodes with the shared ASCII encoding; writes send exactly size bytes of the
  /// encoded string.
  /// </summary>
  internal uint TransferString(ScanMode direction, ref string ret, uint size, byte padval, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] bytes = ReadNewBytes(size, slot);
      ret = encoding.GetString(bytes, 0, bytes.Length);
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(encoding.GetBytes(ret), size, slot, direction);
    return size;
  }

  /// <summary>
  /// Reads size bytes as UID text; writes, and the result, use the UID's own Length instead of
  /// size.
  /// </summary>
  internal uint TransferTextValue(ScanMode direction, ref DicomUid ret, uint size, ReadOptions slot)
  {
    if (direction == default(ScanMode))
    {
      byte[] bytes = ReadNewBytes(size, slot);
      ret = DicomUid.FromText(encoding.GetString(bytes, 0, bytes.Length));
    }
    else if (direction == ScanMode.Small || direction == ScanMode.Large)
      WriteBytes(encoding.GetBytes(DicomUid.ToText(ret)), ret.Length(), slot, direction);
    return ret.Length();
  }

  internal void MarkDirty()
  {
    isDirty = true;
  }

  internal virtual bool CanRewind() { return false; }

  /// <summary>
  /// The result comes from DicomUtilities.IsMpegSyntax on the stored transfer syntax.
  /// </summary>
  internal bool IsValidSyntax()
  {
    return DicomUtilities.IsMpegSyntax(transferSyntax);
  }

  public string Name {
    get { return instanceId.ToString(); }
  }

  internal virtual void OnDataSetAttached(DicomDataSet dataSet) { }

  /// <summary>
  /// Sets a neutral state: no swapping, zero counters, valueSlot f, and fresh buffers and registry.
  /// </summary>
  internal DicomCodec() {
    isDirty = false;
    SetDepth(0);
    valueSlot = ReadOptions.f;

    isCompressed = false;
    isEncapsulated = false;
    isBigEndian = false;

    offset = totalLength = 0L;

    // Bit 0 of the Tolerant registry word sets tolerant and bit 1 sets lenient; the default 1
    // enables only tolerant.
    int r = DicomGlobal.GetRegWord("Tolerant",1);
    tolerant = ((r & 1) > 0);
    lenient = ((r & 2) > 0);

    // Interlocked gives each instance a distinct id, starting at 1, even when instances are
    // created on several threads.
    instanceId = Interlocked.Increment(ref instanceCounter);

    registry = new CompressionPlan();
    buffers = new SegmentBuffers();

    extraValues = new Dictionary<string,object>();

    isInitialized = true;
  }

  /// <summary>
  /// Keeps per-slot state in parallel arrays indexed by (int)ReadOptions. On the read side,
  /// parts[slot] holds input, starts is the fill end and cursors is the read position. On the write
  /// side, one shared buffer takes all slots, with limits as each slot's write position and
  /// capacities as its bound.
  /// </summary>
  internal class SegmentBuffers {
    protected const int MaxParts = 4;
    protected uint[] starts;
    protected uint[] capacities;
    protected uint[] cursors;
    protected byte[][] parts;
    protected uint[] limits;
    protected byte[] buffer;
    protected uint[] bases;
    protected uint capacity;

    internal SegmentBuffers() {
      starts = DicomUtilities.AllocateUInts(MaxParts);
      capacities = DicomUtilities.AllocateUInts(MaxParts);
      cursors = DicomUtilities.AllocateUInts(MaxParts);
      limits = DicomUtilities.AllocateUInts(MaxParts);

      parts = new byte[MaxParts][];
      bases = DicomUtilities.AllocateUInts(MaxParts);

      for (int i = 0; i < MaxParts; i++) { cursors[i] = 0; parts[i] = null; limits[i] = 0; }
    }

    internal uint GetStart(ReadOptions slot) { return starts[(int)slot]; }
    internal uint GetCapacity(ReadOptions slot) { return capacities[(int)slot]; }
    internal uint GetCursor(ReadOptions slot) { return cursors[(int)slot]; }
    internal uint GetLimit(ReadOptions slot) { return limits[(int)slot]; }
    /// <summary>
    /// Bytes written to the slot since the last SetLimit, which records the starting point in
    /// bases.
    /// </summary>
    internal uint GetAvailable(ReadOptions slot) { return limits[(int)slot] - bases[(int)slot]; }

    internal void ResetCursor(ReadOptions slot) { cursors[(int)slot] = starts[(int)slot]; }

    /// <summary>
    /// Sets start and cursor to size so the slot looks fully consumed and the first read triggers a
    /// refill.
    /// </summary>
    internal void InitFirst(uint size) { parts[0] = DicomUtilities.AllocateBytes((long)size); starts[0] = size; cursors[0] = size; }
    /// <summary>
    /// Allocates the shared output buffer and makes slot 0 writable from offset 0.
    /// </summary>
    internal void InitCapacity(uint size) { capacity = size; buffer = DicomUtilities.AllocateBytes((long)capacity); capacities[0] = capacity; limits[0] = 0; }

    internal void InitParts(uint size)
    {
      parts[2] = DicomUtilities.AllocateBytes(6);
      parts[3] = DicomUtilities.AllocateBytes((long)size);
      parts[1] = DicomUtilities.AllocateBytes(6);
      parts[0] = DicomUtilities.AllocateBytes((long)size);
    }

    /// <summary>
    /// Unread input bytes in the slot; 0 triggers Allocate in ReadBytesChecked.
    /// </summary>
    internal uint GetRemaining(ReadOptions slot) { return GetStart(slot) - GetCursor(slot); }
    internal uint GetUsed(ReadOptions slot) { return GetCapacity(slot) - GetLimit(slot); }
    internal void SetCursor(ReadOptions slot, uint v) { cursors[(int)slot] = v; }
    /// <summary>
    /// Moves the write position and resets the base used by GetAvailable and the capacity used by
    /// GetUsed.
    /// </summary>
    internal void SetLimit(ReadOptions slot, uint v) { limits[(int)slot] = v; bases[(int)slot] = v; capacities[(int)slot] = capacity; }
    internal void SetStart(ReadOptions slot, uint v) { starts[(int)slot] = v; }

    internal void CopyOut(byte[] ret, uint x, uint size, ReadOptions type)
    {
      Array.Copy(parts[(int)type], (int)cursors[(int)type], ret, (int)x, (int)size);
      cursors[(int)type] += size;
    }

    internal byte GetByte(uint x, ReadOptions slot) { return parts[(int)slot][(int)x]; }

    /// <summary>
    /// Every slot writes into the same shared buffer, at that slot's current limit.
    /// </summary>
    internal void CopyIn(byte[] ret, uint x, uint size, ReadOptions type)
    {
      Array.Copy(ret, (int)x, buffer, (int)limits[(int)type], (int)size);
      limits[(int)type] += size;
    }

    /// <summary>
    /// Reads until x bytes arrive or the stream returns 0. In strict mode, a 0 read throws error
    /// 470; otherwise the slot is left short. The fill end becomes the bytes read and the cursor
    /// returns to 0.
    /// </summary>
    internal void ReadFromStream(Stream stream, uint x, ReadOptions type, bool strict)
    {
      try {
        uint size = 0;
        while (size < x)
        {
          uint read = (uint)stream.Read(parts[(int)type], (int)size, (int)(x - size));
          if (read == 0 && strict) throw new DicomException((DicomCodec)null, 470);
          size += read;
          if (read == 0) break;
        }
        starts[(int)type] = size;
        cursors[(int)type] = 0;
      } catch (SocketException ex) {
        // Socket error code 99 becomes DicomException 471; other socket errors propagate.
        if (ex.ErrorCode == 99) throw new DicomException((DicomCodec)null, 471);
        else throw;
      }
    }

    internal void WriteToStream(Stream s, int x)
    {
      // Locking the stream keeps writes from codecs that share it from interleaving; x of 0 or
      // less writes nothing.
      lock (s)
      {
        if (x > 0)
          s.Write(buffer, 0, x);
      }
    }

    internal void Rewind(ReadOptions slot) { cursors[(int)slot]--; }
    /// <summary>
    /// Writes one byte at the fill end and extends it, so the next CopyOut can return that byte.
    /// </summary>
    internal void AppendByte(ReadOptions slot, byte value) { parts[(int)slot][(int)starts[(int)slot]] = value; starts[(int)slot]++; }

    internal void LogSegment(DicomCodec codec, LogLevel level, ReadOptions v)
    {
      Logger.LogByteDump(codec, ScanMode.Default, level, "", parts[(int)v], GetStart(v));
    }

    /// <summary>
    /// The dump length is the 32-bit big-endian value in bytes 2 to 5 plus 6; for example, 00 00 00
    /// 00 00 0A gives 16. At L_LIMITEDBYTESOUT with a first byte of 4, only 12 bytes are dumped.
    /// </summary>
    internal void LogHeader(DicomCodec codec, LogLevel level, ReadOptions v) {
      uint sz;
      if (level == LogLevel.L_LIMITEDBYTESOUT && buffer[0] == 4)
        sz = 12;
      else
        sz = ((uint)buffer[2] << 24) + ((uint)buffer[3] << 16) + ((uint)buffer[4] << 8) + buffer[5] + 6u;
      Logger.LogByteDump(codec, ScanMode.Small, level, "", buffer, sz);
    }

    /// <summary>
    /// Reallocates only when the size changes, and any buffered output is then discarded.
    /// </summary>
    internal void ResizeBuffer(uint size)
    {
      if (capacity != size) { capacity = size; buffer = DicomUtilities.AllocateBytes((long)capacity); }
    }
  }
}
