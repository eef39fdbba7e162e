/*
 * Holds native-format pixel data as one flat byte buffer, reading or writing it through a
 * DataElementCodec and unpacking single frames into display arrays on request. ReadFrame fills
 * pixelData in Default mode and hands Small and Large modes to TransferFrames; the Process
 * overrides keep per-frame arrays in the frames field. CreateFrame unpacks bit-packed monochrome
 * samples or converts YCbCr byte triples to RGB. Wrap gives a clone that shares or copies the
 * buffer.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal class UncompressedPixelData : PixelDataExtractor
{
    Array[] frames;
    protected byte[] pixelData;

    protected override uint TransferFrames(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet)
    {
        var offset = 0;
        return codec.WriteArray(mode, pixelData, ref offset, GetFrameOffset(dataSet, codec.transferSyntaxUid), TagKind.Default2, GetPixelStride());
    }

    /// <summary>
    /// Rounds the total bit count up to whole bytes, then up to an even byte count: 300 bits gives
    /// (315/8)=39, then 38 after clearing bit 0; 8 bits gives 2, not 1.
    /// </summary>
    internal override uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax) => (uint)((dataSet.BasicExpandedFrameLengthInBits * dataSet.FrameCount + 15) / 8 & ~1L);

    /// <summary>
    /// When codec is a DicomReaderBase and at least length bytes remain after the current position,
    /// the whole declared length is taken as expected. Otherwise the computed size stays, and a
    /// declared length shorter than that throws 502. Modes other than Default, Small and Large
    /// count length without transferring bytes.
    /// </summary>
    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
    {
        var frameCount = dataSet.FrameCount;
        var offset = 0;
        var expected = GetFrameOffset(dataSet, codec.transferSyntaxUid);
        var truncated = true;
        var reader = codec as DicomReaderBase;
        uint transferred = 0u;

        if (reader != null)
        {
            var end = reader.ComputeLength();
            long position = mode == ScanMode.Default ? codec.bytesRead : codec.bytesWritten;
            var available = (uint)(end - position);
            truncated = available < length;
            if (!truncated)
            {
                expected = length;
            }
        }
        if (length < expected && truncated)
        {
            throw new DicomException(502);
        }
        if (mode == ScanMode.Default)
        {
            ProcessFrames(frameCount, dataSet);
            pixelData = DicomHelpers.CreateArray<byte>(length);
            // Big-endian input passes the frame length as the stride; little-endian passes 0.
            transferred += codec.WriteArray(mode, pixelData, ref offset, expected, TagKind.Default2, codec.isBigEndian ? GetFrameLength(dataSet) : 0u);
            // Bytes past the expected size are read into a separate buffer that is then dropped,
            // so the codec still advances over the full declared length.
            if (expected < length)
            {
                byte[] padding = DicomHelpers.CreateArray<byte>(length - expected);
                offset = 0;
                transferred += codec.WriteArray(mode, padding, ref offset, length - expected, TagKind.Default2, 0u);
            }
        }
        else if (mode == ScanMode.Small || mode == ScanMode.Large)
        {
            transferred += TransferFrames(codec, mode, dataSet);
        }
        else
        {
            transferred += length;
        }
        return transferred;
    }

    protected override void ProcessFrames(int frameCount, DicomDataSet dataSet) => frames = new Array[frameCount];

    protected override void ProcessFrame(Array frame, int index, DicomDataSet dataSet) => frames[index] = frame;

    // Frames split from a native-length buffer need nothing more.
    protected override void ProcessUncompressed(DicomDataSet dataSet) {
    }

    protected override void ProcessFrameArrays(Array[] frameArrays, DicomDataSet dataSet) => frames = frameArrays;

    /// <summary>
    /// Frames are 1-based: frame 1 starts at bit 0. Samples are bitsAllocated wide and packed with
    /// no padding, least significant bits first.
    /// </summary>
    internal override PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool copy)
    {
        var drawType = dataSet.DetermineDrawType();
        var size = dataSet.Size;
        var pixelCount = size.Width * size.Height;
        var bitsAllocated = dataSet.BitsAllocated;
        var startBit = pixelCount * (frame - 1) * bitsAllocated;
        ulong bits = 0ul;
        var position = startBit / 8;
        // Zero or negative. It is minus the bit offset of the first sample inside its byte.
        var shift = position * 8 - startBit;
        var mask = (1ul << bitsAllocated) - 1ul;

        // Drops the bits of the starting byte that belong to the previous frame. With startBit 12:
        // position 1, shift -4, bits gets byte 1 >> 4, and shift becomes 4 valid bits.
        while (shift < 0 && position < pixelData.Length)
        {
            bits |= (ulong)pixelData[position++] >> -shift;
            shift += 8;
        }

        switch (drawType)
        {
            case DrawType.MONO8:
                {
                    var values = DicomHelpers.CreateByteArray(pixelCount);
                    var index = 0;
                    while (index < pixelCount)
                    {
                        // Refills until at least 32 bits are buffered or the data ends. The mask
                        // then takes the low bitsAllocated bits as one sample, e.g. 0xFFF for 12.
                        while (shift < 32 && position < pixelData.Length)
                        {
                            bits |= (ulong)pixelData[position++] << shift;
                            shift += 8;
                        }
                        values[index] = (byte)(bits & mask);
                        shift -= bitsAllocated;
                        bits >>= bitsAllocated;
                        index++;
                    }
                    return new PixelData2(values, dataSet);
                }
            case DrawType.MONO32:
                {
                    var values = new PooledArray<uint>(pixelCount);
                    var index = 0;
                    while (index < pixelCount)
                    {
                        while (shift < 32 && position < pixelData.Length)
                        {
                            bits |= (ulong)pixelData[position++] << shift;
                            shift += 8;
                        }
                        values.Buffer[index] = (uint)(bits & mask);
                        shift -= bitsAllocated;
                        bits >>= bitsAllocated;
                        index++;
                    }
                    return new PixelData2(values, dataSet);
                }
            case DrawType.YBR:
            case DrawType.YBR_ICT:
                {
                    // Colour frames skip the bit reader and take three bytes per pixel in Y, Cb,
                    // Cr order, starting at pixelCount*3*(frame-1).
                    var rgb = DicomHelpers.CreateByteArray(pixelCount * 3);
                    var i = 0;
                    var start = pixelCount * 3 * (frame - 1);
                    while (i < pixelCount * 3)
                    {
                        var luma = pixelData[start + i + 0];
                        var blue = pixelData[start + i + 1] - 128;
                        var red = pixelData[start + i + 2] - 128;
                        // Integer YCbCr to RGB with coefficients 1.402, 0.344, 0.714 and 1.772,
                        // clamped to 0..255. For example, Y=100 with Cb=Cr=128 gives grey
                        // (100,100,100).
                        rgb[i + 0] = DicomHelpers.ClampToByte(luma + red * 1402 / 1000);
                        rgb[i + 1] = DicomHelpers.ClampToByte(luma - 344 * blue / 1000 - 714 * red / 1000);
                        rgb[i + 2] = DicomHelpers.ClampToByte(luma + 1772 * blue / 1000);
                        i += 3;
                    }
                    if (dataSet.ShouldBe422)
                    {
                        rgb = ReorderColorBytes(rgb, dataSet);
                    }
                    return new PixelData2(rgb, dataSet);
                }
            // Draw types not handled here return null.
            default:
                return null;
        }
    }

    internal override PixelDataProvider Wrap(bool copy)
    {
        // A shallow clone drops the frames array. Without copy, the clone shares this pixelData
        // buffer.
        var clone = MemberwiseClone() as UncompressedPixelData;
        clone.frames = null;
        if (copy)
        {
            clone.pixelData = pixelData.Clone() as byte[];
        }
        return clone;
    }

    /// <summary>
    /// Divides the byte buffer length (or, with no buffer, the frames array length) by
    /// ExpandedFrameLength and rounds up, e.g. 1000 / 300 gives 4. With neither set it gives 0.
    /// </summary>
    internal override long GetFrameSize(DicomDataSet dataSet) => (long)Math.Ceiling((pixelData?.Length ?? frames?.Length ?? 0) / (float)dataSet.ExpandedFrameLength);
}
