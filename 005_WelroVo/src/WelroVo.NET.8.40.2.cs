/*
 * Two pixel-data holders for DICOM datasets keep every frame of an image in one buffer and copy
 * out one frame at a time on request. MultiFramePixelData reads all frames from the codec as one
 * packed byte buffer, and DecodeFrame unpacks a frame bit by bit into 8-bit or 32-bit samples.
 * SingleArrayPixelData keeps all frames in one byte, ushort or uint array chosen by bytes per
 * sample, and DecodeFrame copies a frame's slice into a pooled buffer. In both classes
 * GetDataLength with Left alignment calls ProcessFrames to allocate storage before the codec fills
 * it. DecodeFrame frame numbers start at 1, while StoreFrameData indices start at 0.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

using WelroVo;
using WelroVo.Internal;

internal class MultiFramePixelData : PixelFrameWriter
{
    /// <summary>
    /// Filled only by StoreFrameData, which needs ProcessFrames to have created the array first;
    /// Clone3 resets it to null on clones.
    /// </summary>
    private Array[] frames;
    /// <summary>
    /// All frames packed back to back, BitsAllocated bits per sample, least significant bit first
    /// within each byte.
    /// </summary>
    protected byte[] pixelBuffer;

    protected override uint ReadPixelData(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet)
    {
        return codec.TransferBytesAuto(alignment, ref pixelBuffer, GetMaxFrameSize(dataSet, codec.TransferSyntax), ByteOrder.a, b(dataSet));
    }

    internal override uint GetMaxFrameSize(DicomDataSet dataSet, string transferSyntax)
    {
        // Rounds the packed size of all frames up to whole 16-bit words, giving a byte count. For
        // example, 10 bits × 3 frames = 30 bits; (30 + 15) / 8 = 5, and clearing the low bit gives
        // 4 bytes.
        return (uint)((((long)dataSet.BasicExpandedFrameLengthInBits * dataSet.FrameCount + 15L) / 8) & ~1);
    }

    internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
    {
        int frameCount = dataSet.FrameCount;
        uint size = GetMaxFrameSize(dataSet, codec.TransferSyntax);
        // Error 502 is thrown when the declared element length cannot hold every frame.
        if (length < size)
        {
            throw new DicomException(502);
        }

        uint total = 0;
        if (alignment == Alignment2.Left)
        {
            ProcessFrames(frameCount, dataSet);
            total += codec.TransferBytesAuto(alignment, ref pixelBuffer, size, ByteOrder.a, GetFragmentCount(dataSet));
            if (size < length)
            {
                byte[] padding = null;
                // Bytes past the pixel data go into a throwaway buffer, so the stream stays in
                // step and pixelBuffer holds exactly `size` bytes.
                total += codec.TransferBytesAuto(alignment, ref padding, length - size, ByteOrder.a, 1);
            }
        }
        else if (alignment == Alignment2.Center || alignment == Alignment2.Justify)
        {
            total += ReadPixelData(codec, alignment, dataSet);
        }
        else
        {
            // Other alignments count the whole length without transferring anything.
            total += length;
        }
        return total;
    }

    protected override void ProcessFrames(int frameCount, DicomDataSet dataSet)
    {
        frames = new Array[frameCount];
    }

    protected override void StoreFrameData(Array frameData, int index, DicomDataSet dataSet)
    {
        frames[index] = frameData;
    }

    protected override void FinalizeFrames(DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }

    protected override void StoreFrameSet(Array[] frameSet, DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }

    internal override PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool flag)
    {
        DrawType drawType = dataSet.GetDrawType();

        Size size = dataSet.Size;
        int pixelCount = size.Width * size.Height;
        int bits = dataSet.BitsAllocated;
        // The frame's first bit within the packed buffer. The frame number starts at 1.
        int bitOffset = pixelCount * (frame - 1) * bits;
        ulong buffer = 0;

        int srcIndex = bitOffset / 8;
        // shift is zero or negative: minus the number of leading bits in the first byte that
        // belong to the previous frame.
        int shift = srcIndex * 8 - bitOffset;
        ulong mask = (1UL << bits) - 1UL;

        while (shift < 0 & srcIndex < pixelBuffer.Length)
        {
            // Drops those leading bits so the buffer starts exactly at the frame's first sample.
            // For example, 12-bit samples with 3 pixels per frame put frame 2 at bit 36, so
            // srcIndex is 4 and shift is -4. The top nibble of byte 4 is kept and shift becomes 4.
            buffer |= (ulong)pixelBuffer[srcIndex++] >> -shift;
            shift += 8;
        }

        if (drawType == DrawType.MONO8)
        {
            byte[] bytes = ArrayFactory.g((long)pixelCount);
            for (int i = 0; i < pixelCount; i++)
            {
                // Tops the buffer up to at least 32 valid bits before each sample is taken. Once
                // the bytes run out, the remaining samples decode from leftover bits and then as
                // zero.
                while (shift < 32 & srcIndex < pixelBuffer.Length)
                {
                    buffer |= (ulong)pixelBuffer[srcIndex++] << shift;
                    shift += 8;
                }
                // Takes the lowest `bits` bits as one sample. In the MONO8 output, values wider
                // than 8 bits are truncated to their low byte.
                bytes[i] = (byte)(buffer & mask);
                shift -= bits;
                buffer >>= bits;
            }
            return new PixelSurface((Array)bytes, dataSet);
        }

        if (drawType != DrawType.MONO32)
        {
            // Only MONO8 and MONO32 can be decoded; every other draw type gives null.
            return null;
        }

        PooledArray<uint> pixels = new PooledArray<uint>(pixelCount);
        for (int i = 0; i < pixelCount; i++)
        {
            while (shift < 32 & srcIndex < pixelBuffer.Length)
            {
                buffer |= (ulong)pixelBuffer[srcIndex++] << shift;
                shift += 8;
            }
            pixels.Items[i] = (uint)(buffer & mask);
            shift -= bits;
            buffer >>= bits;
        }
        return new PixelSurface(pixels, dataSet);
    }

    internal override PixelDataSource Clone3(bool deep)
    {
        var clone = this.MemberwiseClone() as MultiFramePixelData;
        // The clone never shares the frame list. A shallow clone still shares pixelBuffer with
        // this instance.
        clone.frames = null;
        if (deep)
        {
            clone.pixelBuffer = this.pixelBuffer.Clone() as byte[];
        }
        return clone;
    }

    internal override PixelDataSource CreateSubset(IEnumerable<uint> frameNumbers, DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }
}

internal class SingleArrayPixelData : PixelFrameWriter, IFrameCache
{
    protected Array pixelArray;

    internal override PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool flag)
    {
        BufferSet buffers;
        uint sz = dataSet.ExpandedFrameLength;

        // Picks the buffer element type from the stored array. sz starts as a byte count and is
        // turned into an element count.
        if (this.pixelArray is byte[])
        {
            buffers = new BufferSet { byteBuffer = new PooledArray<byte>(sz) };
        }
        else if (this.pixelArray.GetValue(0) is ushort)
        {
            sz /= 2;
            buffers = new BufferSet { ushortBuffer = new PooledArray<ushort>(sz) };
        }
        else if (this.pixelArray.GetValue(0) is short)
        {
            sz /= 2;
            buffers = new BufferSet { ushortBuffer = new PooledArray<ushort>(sz) };
        }
        else if (this.pixelArray is ushort[])
        {
            sz /= 2;
            buffers = new BufferSet { ushortBuffer = new PooledArray<ushort>(sz) };
        }
        else if (this.pixelArray is uint[])
        {
            sz /= 4;
            buffers = new BufferSet { uintBuffer = new PooledArray<uint>(sz) };
        }
        else
        {
            return null;
        }

        if (this.pixelArray is short[])
        {
            // Buffer.BlockCopy works in bytes and ignores element types, so short data can land in
            // the ushort buffer; the offset and length are therefore doubled.
            Buffer.BlockCopy(this.pixelArray, (int)((frame - 1) * sz * 2), buffers.ResolveArray(), 0, (int)(sz * 2));
            return new PixelSurface(buffers, dataSet);
        }
        // Copies one frame's slice of elements. For example, a 512-byte ushort frame gives sz =
        // 256, and frame 3 copies elements 512 to 767.
        Array.Copy(
            this.pixelArray,
            (frame - 1) * sz,
            buffers.ResolveArray(),
            0L,
            (long)sz);
        return new PixelSurface(buffers, dataSet);
    }

    internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
    {
        if (alignment == Alignment2.Left)
        {
            this.ProcessFrames(dataSet.FrameCount, dataSet);
            // Byte count for all frames, rounded up to an even number. For example, 3 frames of 5
            // bytes gives 16.
            uint ui = (uint)(((long)dataSet.NativeFrameLength * dataSet.FrameCount + 1) & ~1);
            return codec.TransferArray(alignment, ref this.pixelArray, ui, ByteOrder.a, this.b(dataSet));
        }
        return base.GetDataLength(codec, alignment, dataSet, length);
    }

    internal override Array GetFrames(DicomDataSet dataSet)
    {
        // Returns the internal array itself, so callers see later changes to it.
        return this.pixelArray;
    }

    internal override void WriteFrame(PixelSurface surface, int A_1, int A_2, DicomDataSet dataSet, PixelRequest request)
    {
    }

    protected override void ProcessFrames(int frameCount, DicomDataSet dataSet)
    {
        // Rounds BitsAllocated up to whole bytes, so 12 bits gives 2 and a ushort array. Sizes
        // other than 1, 2 or 4 bytes allocate nothing and leave pixelArray as it was.
        int bytesPerSample = (dataSet.BitsAllocated + 7) / 8;
        uint count = (uint)(frameCount * dataSet.PixelsPerFrame * dataSet.Planes);
        switch (bytesPerSample)
        {
            case 2:
                this.pixelArray = DicomGlobal.GetPixelBuffer<ushort>((long)count);
                break;

            case 1:
                // Byte storage is rounded up to an even length, for example 7 to 8.
                this.pixelArray = DicomGlobal.GetPixelBuffer<byte>((count + 1u) & -2L);
                break;

            case 4:
                this.pixelArray = DicomGlobal.GetPixelBuffer<uint>((long)count);
                break;
        }
    }

    protected override void StoreFrameData(Array frameData, int index, DicomDataSet dataSet)
    {
        if (this.pixelArray == null)
        {
            this.ProcessFrames(dataSet.FrameCount, dataSet);
        }
        // Places the frame at byte offset index × NativeFrameLength. index starts at 0 here.
        Buffer.BlockCopy(frameData, 0, this.pixelArray, (int)(index * (long)dataSet.NativeFrameLength), (int)dataSet.NativeFrameLength);
    }

    protected override void FinalizeFrames(DicomDataSet dataSet)
    {
    }

    protected override void StoreFrameSet(Array[] frameSet, DicomDataSet dataSet)
    {
        for (int i = 0; i < frameSet.Length; i++)
        {
            this.StoreFrameData(frameSet[i], i, dataSet);
        }
    }

    internal override PixelDataSource Clone3(bool deep)
    {
        var clone = this.MemberwiseClone() as SingleArrayPixelData;
        if (deep)
        {
            // A deep clone copies the sample array; a shallow clone shares it with this instance.
            clone.pixelArray = this.pixelArray.Clone() as System.Array;
            PixelDataSource.b((PixelDataSource)clone);
        }
        return clone;
    }

    internal override void WriteTypedPixels<T>(T[] pixels, DicomDataSet dataSet)
    {
        uint size = dataSet.ExpandedFrameLength;
        int npl = dataSet.FrameCount;
        int ssize = Marshal.SizeOf(typeof(T));
        // Number of T elements that all frames need. For example, 2 frames of 512 bytes with
        // 2-byte T need 512 elements.
        uint asize = (uint)((npl * (long)size) / ssize);

        if (pixels.Length >= asize)
        {
            // Keeps the caller's array itself instead of copying it, so later writes by the caller
            // show through.
            this.pixelArray = pixels;
            return;
        }

        base.WriteTypedPixels(pixels, dataSet);
    }

    internal override PixelDataSource CreateSubset(IEnumerable<uint> frameNumbers, DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }
}
