/*
 * Serves uncompressed pixel frames straight from the source stream without loading the whole pixel
 * element up front. During parsing, ReadFrame stores the stream and the byte offset where pixel
 * data starts, then skips past the pixel bytes. Later, CreateFrame finds a frame by its index and
 * reads it from that offset. It picks the element type from BitsAllocated and PixelRepresentation,
 * passes a swap width when the data is big-endian, and caches the result. Wrap hands out shallow
 * copies, either sharing the stream or retaining their own reference to it.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Internal;

internal class NativePixelSource : PixelDataExtractor
{
    private SynchronizedStream stream;

    private long frameLength;

    private long dataOffset;

    private bool isBigEndian;

    public NativePixelSource(DataElementCodec codec)
    {
        this.isBigEndian = codec.isBigEndian;
    }

    internal override PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        DicomHelpers.ValidateFrameIndex(frame, dataSet);
        PixelData2 result;
        if (this.TryGetFrame(frame, out result, request, dataSet))
        {
            return result;
        }
        if (this.frameLength == 0L)
        {
            this.frameLength = dataSet.NativeFrameLength;
        }
        bool isUnsigned = dataSet.PixelRepresentation == 0;
        // Frames are 1-based: with dataOffset 1000, frameLength 512 and frame 3, reading starts at
        // 1000 + 2*512 = 2024.
        long position = this.dataOffset + (frame - 1) * this.frameLength;
        System.Array array;
        // Up to 8 bits gives bytes, 9–16 bits gives 16-bit words and anything larger gives 32-bit
        // words, each signed or unsigned by pixel representation.
        if (dataSet.BitsAllocated <= 8)
        {
            array = DicomHelpers.ReadBytes(this.stream, position, dataSet.NativeFrameLength);
        }
        else if (dataSet.BitsAllocated <= 16)
        {
            if (isUnsigned)
            {
                // The element count is the frame length in bytes divided by the element size. The
                // last argument is the element width for big-endian data and 0 otherwise.
                array = DicomHelpers.ReadUInt16Array(this.stream, position, dataSet.NativeFrameLength / 2u, this.isBigEndian ? 2u : 0u);
            }
            else
            {
                array = DicomHelpers.ReadInt16Array(this.stream, position, dataSet.NativeFrameLength / 2u, this.isBigEndian ? 2u : 0u);
            }
        }
        else if (isUnsigned)
        {
            array = DicomHelpers.ReadUInt32Array(this.stream, position, dataSet.NativeFrameLength / 4u, this.isBigEndian ? 4u : 0u);
        }
        else
        {
            array = DicomHelpers.ReadInt32Array(this.stream, position, dataSet.NativeFrameLength / 4u, this.isBigEndian ? 4u : 0u);
        }
        // Only byte frames can be reordered here; any wider element type raises DicomException 707
        // carrying the photometric interpretation.
        if (dataSet.ShouldBe422)
        {
            if (array is byte[])
            {
                array = this.ReorderColorBytes(array as byte[], dataSet);
            }
            else
            {
                throw new DicomException(707, dataSet.EffectivePhotometricInterpretation);
            }
        }
        result = new PixelData2(array, dataSet);
        this.CacheFrames(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    internal override PixelDataProvider Wrap(bool independent)
    {
        // MemberwiseClone copies the stream reference, so a non-independent copy shares it and the
        // other state as-is.
        NativePixelSource copy = MemberwiseClone() as NativePixelSource;
        if (!independent)
        {
            return copy;
        }
        if (stream != null && copy != null)
        {
            copy.stream = stream.Retain();
        }
        PixelDataProvider.ClearSlots(copy);
        return copy;
    }

    internal override long GetFrameSize(DicomDataSet dataSet)
    {
        // Integer division gives the number of whole frames left after the data offset: (11000 -
        // 1000) / 2500 = 4, and a partial frame is dropped.
        return (stream.Length - this.dataOffset) / (long)(ulong)dataSet.NativeFrameLength;
    }

    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
    {
        uint total = 0u;
        // Odd lengths are padded to even, so 1023 becomes 1024.
        if ((length & 1u) > 0u)
        {
            length++;
        }
        if (mode == default(ScanMode))
        {
            // In the default mode the pixel bytes are not read. The position is recorded, and
            // bytesRead moves past the data.
            DicomReaderBase reader = codec as DicomReaderBase;
            // Prefers the data set's own file stream, and otherwise opens one from the reader.
            this.SetSource(dataSet.OurFileStream ?? reader.OpenStream(), reader.bytesRead, 0L);
            uint read = length;
            reader.bytesRead += read;
            if (reader.HasMoreData())
            {
                // Parsing resumes just after the skipped pixel data.
                reader.ReadFrom(this.dataOffset + read, mode);
                reader.ReserveSegment(TagKind.Default2, 16u);
            }
            total += read;
        }
        else if (mode == ScanMode.Default2 || mode == ScanMode.Alternate2)
        {
            total += this.TransferFrames(codec, mode, dataSet);
        }
        else
        {
            total += length;
        }
        return total;
    }

    private void SetSource(Stream source, long offset, long length)
    {
        // frameLength is set to the given length, here 0, so CreateFrame fills it in from
        // NativeFrameLength on first use.
        stream = new SynchronizedStream(source);
        dataOffset = offset;
        frameLength = length;
    }

    protected override void ProcessFrames(int frame, DicomDataSet dataSet)
    {
        throw new NotImplementedException();
    }

    protected override void ProcessFrame(System.Array data, int frame, DicomDataSet dataSet)
    {
        throw new NotImplementedException();
    }

    protected override void ProcessUncompressed(DicomDataSet dataSet)
    {
        throw new NotImplementedException();
    }

    protected override void ProcessFrameArrays(System.Array[] frames, DicomDataSet dataSet)
    {
        throw new NotImplementedException();
    }
}
