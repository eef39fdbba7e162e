/*
 * Holds pixel data as one packed byte array whose samples can be narrower than a byte and can
 * cross byte boundaries. ReadPixelBytes fills NativeData from the codec and sizes it with
 * ComputeTotalByteLength; ReadFrame later unpacks one frame's samples into bytes or 32-bit values.
 * BeginFrames and StoreFrame manage a separate per-frame slot array. CreateCopy drops that slot
 * array and GetStoredLength falls back to it only while NativeData is null.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Internal;

internal class FrameArrayPixelData : PixelDataCopier
{
    private Array[] _partialFrameArray;
    protected byte[] NativeData;

    /// <summary>
    /// Reads the whole packed stream, sized as in ComputeTotalByteLength, into NativeData.
    /// </summary>
    protected override uint WriteNativeFrame(DicomDataCodec stream, Priority2 metaType, DicomDataSet dataSet)
    {
        return stream.ReadByteArrayValue(metaType, ref NativeData, ComputeTotalByteLength(dataSet, stream.TransferSyntax), ReadOptions.None, GetPlanarFlag(dataSet));
    }

    /// <summary>
    /// Rounds the total bit count up to whole bytes and then down to an even count. For example,
    /// 100 bits per frame over 3 frames gives (300 + 15) / 8 = 39, masked to 38 bytes.
    /// </summary>
    internal override uint ComputeTotalByteLength(DicomDataSet dicomDataset, string transferSyntax)
    {
        return checked((uint)((dicomDataset.BasicExpandedFrameLengthInBits * dicomDataset.FrameCount + 15) / 8 & ~1));
    }

    internal override uint ReadPixelBytes(DicomDataCodec stream, Priority2 metaType, DicomDataSet dicomDataSet, uint maxBytes)
    {
        int frameCount = dicomDataSet.FrameCount;
        uint dataLength = ComputeTotalByteLength(dicomDataSet, stream.TransferSyntax);

        // The element must hold at least the computed pixel bytes; any excess is read past as
        // padding.
        if (maxBytes < dataLength)
        {
            throw new DicomException(DicomErrorCode.APIMisUse);
        }

        uint totalLength = 0;

        if (metaType == 0)
        {
            BeginFrames(frameCount, dicomDataSet);
            totalLength += stream.ReadByteArrayValue(metaType, ref NativeData, dataLength, ReadOptions.None, GetFrameLength(dicomDataSet));

            if (dataLength < maxBytes)
            {
                byte[] padding = null;
                totalLength += stream.ReadByteArrayValue(metaType, ref padding, maxBytes - dataLength, ReadOptions.None, 1u);
            }
        }
        else if (metaType == Priority2.Low || metaType == Priority2.Highest)
        {
            totalLength += WriteNativeFrame(stream, metaType, dicomDataSet);
        }
        else
        {
            // Reports maxBytes as consumed without reading anything from the stream.
            totalLength += maxBytes;
        }

        return totalLength;
    }

    protected override void BeginFrames(int A_0, DicomDataSet dicomDataSet)
    {
        _partialFrameArray = new Array[A_0];
    }

    protected override void StoreFrame(Array A_0, int bv, DicomDataSet bb)
    {
        _partialFrameArray[bv] = A_0;
    }

    /// <summary>
    /// Frames are 1-based here. The sample at startBit is aligned to bit 0 of the bits accumulator,
    /// and whole bytes are then appended above it.
    /// </summary>
    internal override PixelFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        DrawType drawType = dataSet.GetDrawType();
        Size size = dataSet.Size;
        int pixelCount = checked(size.Width * size.Height);
        int bitsAllocated = dataSet.BitsAllocated;
        int startBit = checked(pixelCount * (frame - 1) * bitsAllocated);
        ulong bits = 0;
        int byteIndex = startBit / 8;
        int shift = byteIndex * 8 - startBit;
        ulong mask = (1ul << bitsAllocated) - 1ul;

        // For startBit 12, byteIndex is 1 and shift is -4, so byte 1 is shifted right by 4 to drop
        // the bits that belong to the previous sample, and shift becomes 4.
        while (shift < 0 & byteIndex < NativeData.Length)
        {
            bits |= (ulong)NativeData[byteIndex++] >> -shift;
            shift += 8;
        }

        if (drawType == DrawType.MONO8)
        {
            byte[] bytes = DicomUtilities.CreateByteArray(pixelCount);

            for (int index = 0; index < pixelCount; index++)
            {
                // Tops the accumulator up to at least 32 valid bits, so a sample of up to 32 bits
                // is complete before masking.
                while (shift < 32 & byteIndex < NativeData.Length)
                {
                    bits |= (ulong)NativeData[byteIndex++] << shift;
                    shift += 8;
                }

                bytes[index] = (byte)(bits & mask);
                shift -= bitsAllocated;
                bits >>= bitsAllocated;
            }

            return new PixelFrame((Array)bytes, dataSet);
        }

        if (drawType == DrawType.MONO32)
        {
            var values = new ArrayHandle<uint>(pixelCount);

            for (int index = 0; index < pixelCount; index++)
            {
                while (shift < 32 & byteIndex < NativeData.Length)
                {
                    bits |= (ulong)NativeData[byteIndex++] << shift;
                    shift += 8;
                }

                values.Data[index] = (uint)(bits & mask);
                shift -= bitsAllocated;
                bits >>= bitsAllocated;
            }

            return new PixelFrame(values, dataSet);
        }

        // Draw types other than MONO8 and MONO32 produce no frame.
        return null;
    }

    internal override PixelDataReader CreateCopy(bool deep)
    {
        // The clone shares NativeData until the deep branch replaces it; the frame slot array is
        // never carried over to the copy.
        var data = MemberwiseClone() as FrameArrayPixelData;
        data._partialFrameArray = null;

        if (deep)
        {
            data.NativeData = NativeData?.Clone() as byte[];
        }

        return data;
    }

    internal override long GetStoredLength(DicomDataSet dataSet)
    {
        int length;

        if (NativeData != null)
        {
            length = NativeData.Length;
        }
        else if (_partialFrameArray != null)
        {
            length = _partialFrameArray.Length;
        }
        else
        {
            length = 0;
        }

        // Divides by the frame length in floating point and rounds up, so 1000 bytes with 300-byte
        // frames reports 4.
        return (long)Math.Ceiling(length / (float)dataSet.ExpandedFrameLength);
    }
}
