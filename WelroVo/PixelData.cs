/*
 * Supplies uncompressed pixel frames to a DICOM data set. UncompressedPixelData2 holds the shared
 * size rules: bytes per sample from BitsAllocated, the byte total of all frames padded to even
 * length, and a byte reordering for data flagged ShouldBe422. PixelDataWrapper keeps a decoder and
 * a data set in a FrameOptions object and forwards frame requests to one or the other.
 * StreamPixelData records where the pixel bytes sit in a stream while the element is read, then
 * reads and caches each frame on demand from that offset, and holds the stream until it is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.Internal;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Base for the uncompressed providers: it reports Implicit VR Little Endian and the size rules
/// that subclasses reuse or override.
/// </summary>
internal abstract class UncompressedPixelData2 : PixelDataProvider
{
    internal override string GetTransferSyntax() => DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;

    /// <summary>
    /// Builds a separate store from the chosen frames, created in the order given with no request
    /// and with retain set; a repeated number yields a repeated frame.
    /// </summary>
    internal override PixelDataProvider Subset(IEnumerable<uint> frameNumbers, DicomDataSet dataSet)
    {
        PixelFrameStore store = new PixelFrameStore();
        List<Array> frames = new List<Array>();
        foreach (uint frameNumber in frameNumbers)
            frames.Add(this.CreateFrame((int)frameNumber, dataSet, null, true).Pixels);
        store.Frames = frames.ToArray();
        return store;
    }

    /// <summary>
    /// Expands every 4 source bytes into 6, so source a b c d becomes a c d b c d: the pair at
    /// offsets 2 and 3 follows each of the first two bytes. The output is ExpandedFrameLength long
    /// and the loop runs length / 6 times, so the source must hold at least two thirds of that
    /// length.
    /// </summary>
    protected byte[] ReorderColorBytes(byte[] source, DicomDataSet dataSet)
    {
        int length = (int)dataSet.ExpandedFrameLength;
        int sourceIndex = 0;
        int targetIndex = 0;
        byte[] result = DicomHelpers.CreateByteArray(length);
        for (uint pass = 0; pass < length / 6; pass++)
        {
            result[targetIndex++] = source[sourceIndex];
            result[targetIndex++] = source[sourceIndex + 2];
            result[targetIndex++] = source[sourceIndex + 3];
            result[targetIndex++] = source[sourceIndex + 1];
            result[targetIndex++] = source[sourceIndex + 2];
            result[targetIndex++] = source[sourceIndex + 3];
            sourceIndex += 4;
        }
        return result;
    }

    /// <summary>
    /// Gives the byte width of one sample: 1 for up to 8 bits allocated, 2 for 9 to 16, and 4 above
    /// 16.
    /// </summary>
    internal override uint GetFrameLength(DicomDataSet dataSet)
    {
        if (dataSet.BitsAllocated <= 8)
            return 1;
        return dataSet.BitsAllocated > 16 ? 4U : 2U;
    }

    /// <summary>
    /// Returns the byte size of all frames, padded to even length; for example, 3 frames of 5 bytes
    /// give 15, which is padded to 16. A total that does not fit in 32 bits raises error 706.
    /// </summary>
    internal override uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax)
    {
        long total = dataSet.NativeFrameLength * dataSet.FrameCount;
        if (total >= 4294967296L)
            throw new DicomException(null, 706);
        return (uint)(total + 1L & -2L);
    }

    protected UncompressedPixelData2()
    {
    }
}

/// <summary>
/// Forwards frame work to the decoder and data set kept in state, which callers reach through
/// GetOptions.
/// </summary>
internal class PixelDataWrapper : UncompressedPixelData2, PixelDataProvider.IFrameOptionsProvider
{
    internal FrameOptions state = new FrameOptions();

    internal PixelDataWrapper()
    {
    }

    internal PixelDataWrapper(PixelDataProvider decoder, DicomDataSet dataSet, string transferSyntax)
    {
        this.state.Decoder = decoder;
        this.state.DataSet = dataSet;
        this.TransferSyntax = transferSyntax;
    }

    internal override CVRType GetCvrType() => DicomAttribute.InferVR(this.state.DataSet, this.GetTransferSyntax());

    public FrameOptions GetOptions() => this.state;

    internal override PixelDataProvider Wrap(bool detach) => throw new DicomException(109);

    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length) => this.TransferFrames(codec, mode, dataSet);

    /// <summary>
    /// Reads BitsAllocated from the stored data set, not from the argument.
    /// </summary>
    internal override uint GetFrameLength(DicomDataSet dataSet)
    {
        if (this.state.DataSet.BitsAllocated <= 8)
            return 1;
        return this.state.DataSet.BitsAllocated > 16 ? 4U : 2U;
    }

    internal override void ReleaseFrame(int frameNumber, DicomDataSet dataSet) => this.state.Decoder.ReleaseFrame(frameNumber, dataSet);

    internal override uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax)
    {
        long total;
        // Packed samples are sized in bits and rounded up to a whole 16-bit unit: 90 bits give (90
        // + 15) / 8 = 13, which is masked down to 12 bytes.
        if ((dataSet.BitsAllocated & 7) != 0)
            total = (dataSet.BasicExpandedFrameLengthInBits * dataSet.FrameCount + 15L) / 8L & -2L;
        else
            total = dataSet.NativeFrameLength * dataSet.FrameCount;
        if (total >= 4294967296L)
            throw new DicomException(null, 706);
        return (uint)(total + 1L & -2L);
    }

    internal override string GetPhotometricInterpretation(DicomDataSet dataSet) => this.state.GetText(dataSet);

    internal override PixelData2 CreateFrame(
      int frameNumber,
      DicomDataSet dataSet,
      PixelRequest request,
      bool retain)
    {
        // Without UseDrawTypeName the decoder builds the frame against the stored data set;
        // otherwise ReadPixels uses the passed data set together with state.
        if (!this.state.UseDrawTypeName)
            return this.state.Decoder.CreateFrame(frameNumber, this.state.DataSet, request, retain);
        return this.ReadPixels(frameNumber, dataSet, request, this.state);
    }

    internal override long GetFrameSize(DicomDataSet dataSet) => dataSet.Pixels.GetFrameSize(null);
}

/// <summary>
/// Reads frames lazily from a region of a stream that begins at startOffset.
/// </summary>
internal class StreamPixelData : UncompressedPixelData2
{
    protected SynchronizedStream Source;
    /// <summary>
    /// Distance between frame starts; zero means the frames are packed back to back, and
    /// CreateFrame then fills in NativeFrameLength.
    /// </summary>
    private long frameStride;
    private long startOffset;
    // Explicit VR Big Endian files hold their 16- and 32-bit samples high byte first.
    private bool bigEndian;

    /// <summary>
    /// Without detach, the clone shares this Source and the cached slots; with detach, it takes
    /// Source.Retain() and its slots are cleared.
    /// </summary>
    internal override PixelDataProvider Wrap(bool detach)
    {
        StreamPixelData clone = this.MemberwiseClone() as StreamPixelData;
        if (!detach)
            return clone;
        if (this.Source != null && clone != null)
            clone.Source = this.Source.Retain();
        PixelDataProvider.ClearSlots(clone);
        return clone;
    }

    internal void OpenFile(string path, long offset, long stride, string transferSyntax)
    {
        this.SetStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), offset, stride);
        this.bigEndian = transferSyntax == (string)DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian;
    }

    /// <summary>
    /// Counts the whole frames that fit between startOffset and the end of the stream.
    /// </summary>
    internal override long GetFrameSize(DicomDataSet dataSet) => (this.Source.Length - this.startOffset) / dataSet.NativeFrameLength;

    internal override PixelData2 CreateFrame(
      int frameNumber,
      DicomDataSet dataSet,
      PixelRequest request,
      bool retain)
    {
        DicomHelpers.ValidateFrameIndex(frameNumber, dataSet);
        PixelData2 cached;
        // A cached frame skips the stream read entirely.
        if (this.TryGetFrame(frameNumber, out cached, request, dataSet))
            return cached;
        bool unsigned = dataSet.PixelRepresentation == 0;
        if (this.frameStride == 0L)
            this.frameStride = dataSet.NativeFrameLength;
        Array array;
        // Frame numbers are 1-based: with startOffset 1000 and stride 512, frame 3 is read at 1000
        // + 2 * 512 = 2024. Element counts are the frame bytes divided by the sample width, and
        // the last argument is the byte width to swap in big-endian data, or 0 for none.
        if (dataSet.BitsAllocated <= 8)
            array = DicomHelpers.ReadBytes(this.Source, this.startOffset + (frameNumber - 1) * this.frameStride, dataSet.NativeFrameLength);
        else if (dataSet.BitsAllocated <= 16)
            array = unsigned
                ? (Array)DicomHelpers.ReadUInt16Array(this.Source, this.startOffset + (frameNumber - 1) * this.frameStride, dataSet.NativeFrameLength / 2U, this.bigEndian ? 2U : 0U)
                : DicomHelpers.ReadInt16Array(this.Source, this.startOffset + (frameNumber - 1) * this.frameStride, dataSet.NativeFrameLength / 2U, this.bigEndian ? 2U : 0U);
        else
            array = unsigned
                ? (Array)DicomHelpers.ReadUInt32Array(this.Source, this.startOffset + (frameNumber - 1) * this.frameStride, dataSet.NativeFrameLength / 4U, this.bigEndian ? 4U : 0U)
                : DicomHelpers.ReadInt32Array(this.Source, this.startOffset + (frameNumber - 1) * this.frameStride, dataSet.NativeFrameLength / 4U, this.bigEndian ? 4U : 0U);
        // The reorder works on bytes only, so wider samples raise error 707, which names the
        // photometric interpretation.
        if (dataSet.ShouldBe422)
        {
            if (!(array is byte[]))
                throw new DicomException(707, dataSet.EffectivePhotometricInterpretation);
            array = this.ReorderColorBytes(array as byte[], dataSet);
        }
        PixelData2 frame = new PixelData2(array, dataSet);
        this.CacheFrames(frame, frameNumber, dataSet.FrameCount, dataSet, request, retain);
        return frame;
    }

    internal override uint ReadFrame(
      DataElementCodec codec,
      ScanMode mode,
      DicomDataSet dataSet,
      uint length)
    {
        // Returns the bytes consumed; any mode other than Default, Small or Large only counts the
        // padded length.
        uint total = 0;
        // Element values are padded to even length, so an odd length counts one extra byte.
        if ((length & 1U) != 0U)
            length++;
        if (mode == ScanMode.Default)
        {
            DicomReaderBase reader = codec as DicomReaderBase;
            // In default mode the pixel bytes are not read: the reader's current position becomes
            // startOffset, a stride of 0 defers to NativeFrameLength, and the reader skips past
            // the value.
            this.SetStream(dataSet.OurFileStream ?? reader.OpenStream(), reader.bytesRead, 0L);
            uint valueLength = length;
            reader.bytesRead += valueLength;
            // When more data follows, reading resumes right after the pixel value.
            if (reader.HasMoreData())
            {
                reader.ReadFrom(this.startOffset + valueLength, mode);
                reader.ReserveSegment(TagKind.Default2, 16U);
            }
            total += valueLength;
        }
        else if (mode == ScanMode.Small || mode == ScanMode.Large)
            total += this.TransferFrames(codec, mode, dataSet);
        else
            total += length;
        return total;
    }

    internal void SetStream(Stream stream, long offset, long stride)
    {
        this.Source = new SynchronizedStream(stream);
        this.startOffset = offset;
        this.frameStride = stride;
    }

    private void CloseSource()
    {
        // The lock makes closing and clearing Source one step, so a later call sees null and does
        // nothing.
        lock (this)
        {
            if (this.Source != null)
            {
                this.Source.Close();
                this.Source = null;
            }
        }
    }

    protected override void OnDisposing(bool disposing)
    {
        // Only an explicit dispose closes the stream.
        if (disposing)
            this.CloseSource();
        base.OnDisposing(disposing);
    }

    /// <summary>
    /// Has the same effect as an explicit dispose.
    /// </summary>
    public void Close() => this.OnDisposing(true);
}
