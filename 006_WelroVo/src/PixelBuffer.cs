/*
 * Keeps native pixel data as one packed byte array, with samples of BitsAllocated bits laid end to
 * end. It unpacks one frame into 8-bit or 32-bit monochrome values on request. GetEncodedLength
 * reads the stored bytes in the first phase and discards any padding beyond the computed length;
 * the second and last phases go through ReadPixels. DecodeFrame reads only from PixelBytes, while
 * the frames array just records what SetFrame is given.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Internal;

internal class PixelBuffer : PixelDataDecoder2
{
    private Array[] frames;

    protected byte[] PixelBytes;

    protected override uint ReadPixels(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet)
    {
        return codec.ReadByteArrayDispatch(phase, ref this.PixelBytes, this.GetStoredLength(dataSet, codec.TransferSyntax), TagKind.Default2, this.b(dataSet));
    }

    internal override uint GetStoredLength(
        DicomDataSet dataSet,
        string transferSyntax)
    {
        // Bits for all frames, rounded up to whole bytes and then to even: 1204 bits give
        // (1204+15)/8 = 152.
        return (uint)(((long)dataSet.BasicExpandedFrameLengthInBits * dataSet.FrameCount + 15L) / 8L & -2L);
    }

    internal override uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet, uint length)
    {
        _ = dataSet.ShouldBe422;
        _ = dataSet.NativeFrameLength;
        int frameCount = dataSet.FrameCount;
        uint storedLength = this.GetStoredLength(dataSet, codec.TransferSyntax);
        // A value shorter than the packed data cannot hold every frame, so it is rejected.
        if (length < storedLength)
        {
            throw new DicomException(502);
        }

        uint total = 0u;
        if (phase == Phase.First)
        {
            this.AllocateFrames(frameCount, dataSet);
            total += codec.ReadByteArrayDispatch(phase, ref this.PixelBytes, storedLength, TagKind.Default2, this.GetComponentCount(dataSet));
            if (storedLength < length)
            {
                byte[] padding = null;
                // Bytes past the packed data are read into a throwaway array and only counted in
                // the total.
                total += codec.ReadByteArrayDispatch(phase, ref padding, length - storedLength, TagKind.Default2, 1u);
            }

            return total;
        }

        if (phase == Phase.Second || phase == Phase.Last)
        {
            total += this.ReadPixels(codec, phase, dataSet);
        }
        else
        {
            // In other phases the given length is reported unchanged.
            total += length;
        }

        return total;
    }

    protected override void AllocateFrames(
        int frameCount,
        DicomDataSet dataSet)
    {
        this.frames = new Array[frameCount];
    }

    protected override void SetFrame(
        Array frame,
        int index,
        DicomDataSet dataSet)
    {
        this.frames[index] = frame;
    }

    protected override void DecodeFrames(
        DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }

    protected override void SetAllFrames(
        Array[] frames,
        DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }

    internal override PixelImageData DecodeFrame(
        int frame,
        DicomDataSet dataSet,
        PixelRequest request,
        bool preferBytes)
    {
        DrawType drawType = dataSet.GetDrawType();
        int pixelCount = dataSet.Size.Width * dataSet.Size.Height;
        int bitsAllocated = dataSet.BitsAllocated;
        // This is the bit position where the frame starts (frame is 1-based).
        int bitOffset = pixelCount * (frame - 1) * bitsAllocated;
        ulong bits = 0UL;
        int byteIndex = bitOffset / 8;
        // This is zero or negative: minus the bits of the first byte that precede the frame. A
        // bitOffset of 12 gives byteIndex 1 and bitCount -4.
        int bitCount = byteIndex * 8 - bitOffset;
        ulong mask = (1UL << bitsAllocated) - 1UL;

        // This runs at most once. It shifts the first byte right to drop the previous frame's
        // bits; with -4 it keeps the top 4 bits, and bitCount becomes 4.
        while (bitCount < 0 & byteIndex < this.PixelBytes.Length)
        {
            bits |= (ulong)this.PixelBytes[byteIndex++] >> -bitCount;
            bitCount += 8;
        }

        if (drawType == DrawType.MONO8)
        {
            byte[] bytes = ImageUtilities.NewByteArray((long)pixelCount);
            for (int index = 0; index < pixelCount; index++)
            {
                // Refills to at least 32 valid bits by placing each new byte above the bits held.
                // The end of the array stops the refill, so missing bytes read as zero.
                while (bitCount < 32 & byteIndex < this.PixelBytes.Length)
                {
                    bits |= (ulong)this.PixelBytes[byteIndex++] << bitCount;
                    bitCount += 8;
                }

                // The lowest BitsAllocated bits are the next sample; the cast to byte keeps only
                // its low 8 bits.
                bytes[index] = (byte)(bits & mask);
                bitCount -= bitsAllocated;
                bits >>= bitsAllocated;
            }

            return new PixelImageData((Array)bytes, dataSet);
        }

        // Only MONO8 and MONO32 are unpacked; other draw types give no image.
        if (drawType != DrawType.MONO32)
        {
            return null;
        }

        PooledArray<uint> values = new PooledArray<uint>(pixelCount);
        for (int index = 0; index < pixelCount; index++)
        {
            while (bitCount < 32 & byteIndex < this.PixelBytes.Length)
            {
                bits |= (ulong)this.PixelBytes[byteIndex++] << bitCount;
                bitCount += 8;
            }

            values.Buffer[index] = (uint)(bits & mask);
            bitCount -= bitsAllocated;
            bits >>= bitsAllocated;
        }

        return new PixelImageData(values, dataSet);
    }

    internal override PixelDataDecoder Duplicate(bool deep)
    {
        PixelBuffer copy = this.MemberwiseClone() as PixelBuffer;
        // The copy starts with no recorded frames rather than sharing the list.
        copy.frames = null;
        if (deep)
        {
            // Without deep, the copy shares PixelBytes with this instance.
            copy.PixelBytes = this.PixelBytes.Clone() as byte[];
        }

        return copy;
    }

    internal override PixelDataDecoder SelectFrames(IEnumerable<uint> frames, DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }
}
