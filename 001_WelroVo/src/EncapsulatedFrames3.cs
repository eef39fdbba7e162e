/*
 * Keeps an index of a dataset's encapsulated pixel-data fragments as offsets and lengths into a
 * shared stream, and reads each fragment only when it is asked for. WriteElement does two jobs:
 * when reading, it scans item headers into FrameEntry records, and when writing, it copies the
 * stored fragments out. With quick read, it keeps only the offset table and leaves
 * SetFragmentOffset to index each frame the first time that frame is requested. The lists entries
 * and fragmentCache line up index by index. FragmentCounts says how many consecutive entries
 * belong to each frame. Copies made by Configure or WithFrames hold the same stream through
 * Retain, and CloseStream releases this instance's hold on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

internal class EncapsulatedFrames3 : EncapsulatedFrames {
 /// <summary>
 /// Bit tested in dataSet.CacheMode; when it is set, OpenFragmentStream reads the whole fragment
 /// into fragmentCache instead of streaming it.
 /// </summary>
 　　private const int FragmentCacheFlag = 16;
 　　private SynchronizedStream stream;
 　　private long baseOffset;
 　　internal override IList<EncapsulatedFrames.Fragment> GetFragments() {
 　　　　return fragmentCache;
 　　}
 /// <summary>
 /// Builds an instance holding only the listed 1-based frames, with empty cache slots.
 /// SetFragmentOffset runs first so the frame's entries exist before they are copied. Example: with
 /// FragmentCounts [3,2] and frames {2}, first is 3, so entries 3 and 4 are copied.
 /// </summary>
 　　internal override PixelDataSource WithFrames(IEnumerable<uint> frames, DicomDataSet dataSet) {
 　　　　EncapsulatedFrames3 result = new EncapsulatedFrames3(this.GetTransferSyntax());
 　　　　foreach (uint frame in frames) {
 　　　　　　this.SetFragmentOffset(frame);
 　　　　　　int index = (int)frame - 1;
 　　　　　　int first = this.SumFragmentsBefore(index);
 　　　　　　result.FragmentCounts.Add(FragmentCounts[index]);
 　　　　　　for (int i = 0; i < FragmentCounts[index]; i++) {
 　　　　　　　　result.entries.Add(entries[first + i]);
 　　　　　　　　result.fragmentCache.Add(null);
 　　　　　　}
 　　　　}
 　　　　result.stream = this.stream != null ? this.stream.Retain() : null;
 　　　　return result;
 　　}
 /// <summary>
 /// Prefers the length of cached data and falls back to the recorded item length when the slot is
 /// null or past the cache's end.
 /// </summary>
 　　internal override uint GetFragmentLength(int index) {
 　　　　if (index < this.GetFragments().Count && this.GetFragments()[index] != null) {
 　　　　　　return (uint)this.GetFragments()[index].GetData().Length;
 　　　　}
 　　　　return entries[index].Length;
 　　}
 　　internal void Attach(Stream source, long offset, long unused) {
 　　　　this.stream = new SynchronizedStream(source);
 　　　　this.baseOffset = offset;
 　　}
 /// <summary>
 /// A shallow copy shares the lists and the stream with this instance. A deep copy copies state,
 /// takes its own Retain on the stream, and clears the copy's cache.
 /// </summary>
 　　internal override PixelDataSource Configure(bool deep) {
 　　　　EncapsulatedFrames3 copy = MemberwiseClone() as EncapsulatedFrames3;
 　　　　if (deep) {
 　　　　　　this.CopyStateTo(copy);
 　　　　　　if (this.stream != null) {
 　　　　　　　　copy.stream = this.stream.Retain();
 　　　　　　}
 　　　　　　PixelDataSource.ReleaseCache(copy);
 　　　　}
 　　　　return copy;
 　　}
 　　private WeakList<EncapsulatedFrames.Fragment> fragmentCache = new WeakList<EncapsulatedFrames.Fragment>();
 　　private List<EncapsulatedFrames3.FrameEntry> entries = new List<EncapsulatedFrames3.FrameEntry>();
 　　internal EncapsulatedFrames3(string transferSyntax) : base(DicomUid.FromText(transferSyntax)) {
 　　}
 /// <summary>
 /// Serves the fragment from three sources in turn: cached bytes, a window over the shared stream,
 /// or a fresh read that is then cached.
 /// </summary>
 　　internal override Stream OpenFragmentStream(int index, DicomDataSet dataSet) {
 　　　　EncapsulatedFrames.Fragment cached = fragmentCache[index];
 　　　　if (cached != null) {
 　　　　　　return new MemoryStream(cached.GetData());
 　　　　}
 　　　　EncapsulatedFrames3.FrameEntry entry = entries[index];
 // Flag bit clear: the OffsetStream window reads lazily from the shared stream, so nothing is
 // copied or cached.
 　　　　if (((int)dataSet.CacheMode & FragmentCacheFlag) <= 0) {
 　　　　　　return new BufferedStream(new OffsetStream(this.stream, entry.Offset, entry.Length));
 　　　　}
 　　　　byte[] data = this.stream.ReadBytes(entry.Offset, entry.Length);
 　　　　fragmentCache[index] = new EncapsulatedFrames.Fragment(data);
 　　　　return new MemoryStream(data);
 　　}
 /// <summary>
 /// Registers the whole file as a single fragment that forms its own frame, marked compressed, with
 /// its length taken from the file size.
 /// </summary>
 　　internal void AddFile(string path, long offset) {
 　　　　FileStream file = new FileStream(path, FileMode.Open);
 　　　　this.stream = new SynchronizedStream(file);
 　　　　EncapsulatedFrames3.FrameEntry entry = new EncapsulatedFrames3.FrameEntry(){IsCompressed = true, Length = (uint)file.Length, Offset = offset};
 　　　　entries.Add(entry);
 　　　　fragmentCache.Add(null);
 　　　　FragmentCounts.Add(1);
 　　}
 /// <summary>
 /// ScanMode.Default means reading, and any other direction means writing. Returns the number of
 /// bytes counted through the codec.
 /// </summary>
 　　internal override uint WriteElement(DicomCodec codec, ScanMode direction, DicomDataSet dataSet, uint length) {
 　　　　uint total = 0u;
 　　　　ulong[] combined = null;
 　　　　uint tableLength = 0u;
 　　　　if (direction != ScanMode.Default) {
 // On write, CombineFragments supplies the offset table and its byte length.
 　　　　　　this.CombineFragments(ref combined, ref tableLength);
 　　　　}
 // Quick read skips the item scan, which needs a rewindable codec at depth zero and the
 // DisableQuickRead setting left at 0.
 　　　　bool quickRead = codec.CanRewind() && codec.GetDepth() <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
 　　　　total += codec.WriteUInt16Value(direction, (ushort)65534, ReadOptions.None);
 　　　　total += codec.WriteUInt16Value(direction, (ushort)57344, ReadOptions.None);
 　　　　total += codec.DispatchUInt32(direction, ref tableLength, ReadOptions.None);
 　　　　if (tableLength > 0u) {
 　　　　　　if (direction != ScanMode.Default) {
 　　　　　　　　for (int i = 0; i < (long)(ulong)(tableLength / 4u); i++) {
 　　　　　　　　　　total += codec.TransferUInt64(direction, ref combined[i], ReadOptions.None);
 　　　　　　　　}
 　　　　　　} else {
 　　　　　　　　FrameOffsets = DicomUtilities.AllocateUInts((long)(tableLength / 4u));
 　　　　　　　　for (int i = 0; i < (long)(ulong)(tableLength / 4u); i++) {
 　　　　　　　　　　total += codec.TransferUInt32(direction, ref FrameOffsets[i], ReadOptions.None);
 　　　　　　　　}
 // BOTHandling 2 rebases the table so its first offset is 0. Example: [100, 5100] becomes [0,
 // 5000].
 　　　　　　　　if (DicomGlobal.GetRegWord("BOTHandling", 0) == 2) {
 　　　　　　　　　　uint first = FrameOffsets[0];
 　　　　　　　　　　for (int i = 0; i < (long)(ulong)(tableLength / 4u); i++) {
 　　　　　　　　　　　　FrameOffsets[i] -= first;
 　　　　　　　　　　}
 　　　　　　　　}
 　　　　　　}
 　　　　}
 // BOTHandling 1 discards the read table, which also forces the full scan below.
 　　　　if (direction == ScanMode.Default && DicomGlobal.GetRegWord("BOTHandling", 0) == 1) {
 　　　　　　tableLength = 0u;
 　　　　　　FrameOffsets = null;
 　　　　}
 // Without a table, frames cannot be located by offset, so every item must be scanned.
 　　　　if (tableLength == 0u) {
 　　　　　　quickRead = false;
 　　　　}
 // Write path: re-reads each fragment from the stream, writes it as an item, then writes the
 // closing tag pair and padding.
 　　　　if (direction != ScanMode.Default) {
 　　　　　　for (int i = 0; i < this.GetFragments().Count; i++) {
 　　　　　　　　EncapsulatedFrames3.FrameEntry entry = entries[i];
 　　　　　　　　PixelDataSource.WriteEncapsulatedItems(codec, direction, this.stream.ReadBytes(entry.Offset, entry.Length));
 　　　　　　}
 　　　　　　total += codec.WriteUInt16Value(direction, (ushort)65534, ReadOptions.None);
 　　　　　　total += codec.WriteUInt16Value(direction, (ushort)57565, ReadOptions.None);
 　　　　　　total += codec.WriteUInt16Padding(direction, (ushort)4, ReadOptions.None);
 　　　　　　return total;
 　　　　}
 　　　　FileStoreStream fileStream = null;
 　　　　if (codec.CanRewind()) {
 　　　　　　fileStream = codec as FileStoreStream;
 　　　　　　this.Attach(fileStream.OpenStream(), fileStream.offset, 0L);
 　　　　　　if (quickRead) {
 　　　　　　　　this.baseOffset = fileStream.offset;
 // The 4 bytes after the first item's tag are its length. If FrameOffsets[1] is below that length,
 // the second frame would start inside the first item, so the table is dropped and a scan is done.
 // Example: a length of 6000 against an offset of 5000 falls back.
 　　　　　　　　if (tableLength > 4u) {
 　　　　　　　　　　uint secondOffset = BitConverter.ToUInt32(this.stream.ReadBytes(this.baseOffset + 4L, 4u), 0);
 　　　　　　　　　　if (FrameOffsets[1] < secondOffset) {
 　　　　　　　　　　　　FrameOffsets = null;
 　　　　　　　　　　　　tableLength = 0u;
 　　　　　　　　　　　　quickRead = false;
 　　　　　　　　　　}
 　　　　　　　　}
 // Adds a zero count for every frame so that SetFragmentOffset indexes each one on demand. Returns
 // 0 without consuming any items.
 　　　　　　　　if (quickRead) {
 　　　　　　　　　　fileStream.MarkDirty();
 　　　　　　　　　　int frameCount = codec.IsValidSyntax() ? 1 : dataSet.FrameCount;
 　　　　　　　　　　for (int count = FragmentCounts.Count; count < frameCount; count++) {
 　　　　　　　　　　　　FragmentCounts.Add(0);
 　　　　　　　　　　}
 　　　　　　　　　　return 0u;
 　　　　　　　　}
 　　　　　　}
 　　　　}
 // Reads tag pairs until the second word is no longer 57344 or the codec runs out of data.
 　　　　ushort tag = 57344;
 　　　　while (tag == 57344 && codec.HasData()) {
 　　　　　　uint itemLength = 0u;
 　　　　　　total += codec.WriteUInt16Value(direction, (ushort)65534, ReadOptions.None);
 　　　　　　total += codec.DispatchUInt16(direction, ref tag, ReadOptions.None);
 　　　　　　total += codec.DispatchUInt32(direction, ref itemLength, ReadOptions.None);
 　　　　　　if (tag == 57344) {
 // Records the offset just past the 8-byte item header, skips the data by advancing offset, and
 // peeks 8 bytes to set IsCompressed.
 　　　　　　　　if (fileStream.HasData()) {
 　　　　　　　　　　EncapsulatedFrames3.FrameEntry entry = new EncapsulatedFrames3.FrameEntry();
 　　　　　　　　　　entry.Offset = fileStream.offset;
 　　　　　　　　　　entry.Length = itemLength;
 　　　　　　　　　　entries.Add(entry);
 　　　　　　　　　　fileStream.offset += itemLength;
 　　　　　　　　　　byte[] header = new byte[8];
 　　　　　　　　　　fileStream.ReadBytesChecked(header, 8u, ReadOptions.None, false);
 　　　　　　　　　　entry.IsCompressed = CodecGlobal.IsCompressedData(header, this.GetTransferSyntax());
 　　　　　　　　　　fileStream.ReleaseSlots(ReadOptions.None, 8);
 　　　　　　　　　　fileStream.Seek(fileStream.offset, direction);
 　　　　　　　　}
 　　　　　　　　total += itemLength;
 　　　　　　}
 　　　　}
 // Pads the cache to the entry count, then lets IndexFrames group the entries into frames.
 　　　　fileStream.Seek(fileStream.offset, direction);
 　　　　if (fileStream.HasData()) {
 　　　　　　fileStream.Allocate(ReadOptions.None, uint.MaxValue);
 　　　　}
 　　　　while (fragmentCache.Count < entries.Count) {
 　　　　　　fragmentCache.Add(null);
 　　　　}
 　　　　this.IndexFrames(dataSet);
 　　　　return total;
 　　}
 /// <summary>
 /// Runs under the instance lock and only once per frame; a nonzero count means the frame is
 /// already indexed. Summing FragmentCounts up to and including this frame (its count is still 0)
 /// gives its insertion point. Example: counts [2,1,0] for frame 3 give index 3.
 /// </summary>
 　　internal override void SetFragmentOffset(uint frame) {
 　　　　lock (this) {
 　　　　　　if (FragmentCounts[(int)frame - 1] > 0) {
 　　　　　　　　return;
 　　　　　　}
 　　　　　　int index = 0;
 　　　　　　for (int i = 0; i < (long)(ulong)frame; i++) {
 　　　　　　　　index += FragmentCounts[i];
 　　　　　　}
 　　　　　　uint position = FrameOffsets[(int)frame - 1];
 　　　　　　ushort nextTag;
 // Each item has an 8-byte header with its length at +4. The read at itemStart + itemLength + 10
 // fetches the second tag word of the following item. The loop stops on a non-item tag or on
 // reaching the next frame's table offset; the last frame is bounded only by the tag.
 　　　　　　do {
 　　　　　　　　long itemStart = this.baseOffset + position;
 　　　　　　　　uint itemLength = BitConverter.ToUInt32(this.stream.ReadBytes(itemStart + 4L, 4u), 0);
 　　　　　　　　EncapsulatedFrames3.FrameEntry entry = new EncapsulatedFrames3.FrameEntry();
 　　　　　　　　entries.Insert(index, entry);
 　　　　　　　　fragmentCache.Insert(index, null);
 　　　　　　　　entry.Offset = itemStart + 8L;
 　　　　　　　　entry.Length = itemLength;
 　　　　　　　　FragmentCounts[(int)frame - 1] = FragmentCounts[(int)frame - 1] + 1;
 　　　　　　　　index++;
 　　　　　　　　position = position + itemLength + 8u;
 　　　　　　　　byte[] header = this.stream.ReadBytes(itemStart + 8L, 8u);
 　　　　　　　　entry.IsCompressed = CodecGlobal.IsCompressedData(header, this.GetTransferSyntax());
 　　　　　　　　nextTag = BitConverter.ToUInt16(this.stream.ReadBytes(itemStart + itemLength + 10L, 2u), 0);
 　　　　　　} while (nextTag == 57344 && ((long)(ulong)frame >= FrameOffsets.Length || position < FrameOffsets[(int)frame]));
 　　　　　　while (fragmentCache.Count < entries.Count) {
 　　　　　　　　fragmentCache.Add(null);
 　　　　　　}
 　　　　}
 　　}
 /// <summary>
 /// The lock keeps the close from racing SetFragmentOffset, which also locks this instance while
 /// reading the stream.
 /// </summary>
 　　private void CloseStream() {
 　　　　lock (this) {
 　　　　　　if (this.stream != null) {
 　　　　　　　　this.stream.Close();
 　　　　　　　　this.stream = null;
 　　　　　　}
 　　　　}
 　　}
 　　protected override void DisposeResources(bool disposing) {
 　　　　if (disposing) {
 　　　　　　this.CloseStream();
 　　　　}
 　　　　base.DisposeResources(disposing);
 　　}
 　　public void Release() {
 　　　　this.DisposeResources(true);
 　　}
 /// <summary>
 /// Reports the IsCompressed flag recorded when the entry was indexed.
 /// </summary>
 　　internal override bool IsFragmentPresent(int index) {
 　　　　return entries[index].IsCompressed;
 　　}
 /// <summary>
 /// Replaces the list with cloned entries, so that entries shared with a MemberwiseClone are no
 /// longer the same objects.
 /// </summary>
 　　internal override void ResetState() {
 　　　　if (entries == null) {
 　　　　　　return;
 　　　　}
 　　　　List<EncapsulatedFrames3.FrameEntry> copy = new List<EncapsulatedFrames3.FrameEntry>();
 　　　　foreach (EncapsulatedFrames3.FrameEntry entry in entries) {
 　　　　　　copy.Add(entry.Clone());
 　　　　}
 　　　　entries = copy;
 　　}
 /// <summary>
 /// One fragment: its absolute stream offset, its byte length, and whether its leading 8 bytes
 /// looked compressed for the transfer syntax.
 /// </summary>
 　　internal class FrameEntry {
 　　　　internal long Offset;
 　　　　internal uint Length;
 　　　　internal bool IsCompressed;
 　　　　public EncapsulatedFrames3.FrameEntry Clone() {
 　　　　　　return MemberwiseClone() as EncapsulatedFrames3.FrameEntry;
 　　　　}
 　　}
}
