/*
 * Holds all frames of native pixel data in one contiguous typed array and serves single frames by
 * copying slices of it. The element type is byte, ushort or uint, chosen from the bytes per
 * sample. GetEncodedLength allocates the array in the first phase and reads the whole value into
 * it. SetFrame, SetAllFrames and SetFramesFromArray fill it from caller arrays instead.
 * DecodeFrame copies one 1-based frame into a pooled buffer of the matching element type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Internal;

internal class ArrayPixelData : PixelDataDecoder2, IStatusSink
{
    /// <summary>
    /// Every frame back to back; its element type comes from AllocateFrames or from the array
    /// adopted by SetFramesFromArray.
    /// </summary>
    protected Array FrameArray;

    internal override PixelImageData DecodeFrame(
        int frame,
        DicomDataSet dataSet,
        PixelRequest request,
        bool preferBytes)
    {
        // The length is in bytes and is divided by the element size below so that it counts
        // elements; for example, 1024 bytes become 512 ushorts.
        uint frameLength = dataSet.ExpandedFrameLength;
        BufferSet buffers;
        if (this.FrameArray is byte[])
        {
            buffers = new BufferSet() { ByteBuffer = new PooledArray<byte>(frameLength) };
        }
        else if (this.FrameArray.GetValue(0) is ushort || this.FrameArray.GetValue(0) is short || this.FrameArray is ushort[])
        {
            frameLength /= 2u;
            buffers = new BufferSet() { UShortBuffer = new PooledArray<ushort>(frameLength) };
        }
        else if (this.FrameArray is uint[])
        {
            frameLength /= 4u;
            buffers = new BufferSet() { UIntBuffer = new PooledArray<uint>(frameLength) };
        }
        else
        {
            // Any other element type yields no image.
            return null;
        }

        if (this.FrameArray is short[])
        {
            // Buffer.BlockCopy offsets are in bytes, hence the factor 2: frame 3 of 512 elements
            // starts at byte (3-1)*512*2 = 2048.
            Buffer.BlockCopy(this.FrameArray, (int)((frame - 1) * frameLength * 2L), buffers.GetArray(), 0, (int)(frameLength * 2L));
        }
        else
        {
            // Array.Copy offsets count elements, and frames are 1-based, so frame 1 starts at
            // element 0.
            Array.Copy(this.FrameArray, (frame - 1) * frameLength, buffers.GetArray(), 0L, (long)frameLength);
        }
        return new PixelImageData(buffers, dataSet);
    }

    internal override uint GetEncodedLength(
        FragmentedValueCodec codec,
        Phase phase,
        DicomDataSet dataSet,
        uint length)
    {
        if (phase == Phase.First)
        {
            // Allocating first gives the codec a target array of the right element type to read
            // into.
            this.AllocateFrames(dataSet.FrameCount, dataSet);
            // The total is in bytes, rounded up to even: 3 frames of 5 bytes give 15, which
            // becomes 16.
            uint totalLength = (uint)((long)dataSet.NativeFrameLength * dataSet.FrameCount + 1L & -2L);
            return codec.ReadArrayValue(phase, ref this.FrameArray, totalLength, TagKind.Default2, this.b(dataSet));
        }

        return base.GetEncodedLength(codec, phase, dataSet, length);
    }

    internal override Array GetFrames(DicomDataSet dataSet)
    {
        return this.FrameArray;
    }

    internal override void WriteFrameView(
        PixelImageData image,
        int frame,
        int plane,
        DicomDataSet dataSet,
        PixelRequest request)
    {
    }

    protected override void AllocateFrames(
        int frameCount,
        DicomDataSet dataSet)
    {
        // Bits are rounded up to whole bytes, so 12 bits give 2 and 8 give 1; a size of 3 matches
        // no case and leaves FrameArray unchanged.
        int bytesPerSample = (dataSet.BitsAllocated + 7) / 8;
        uint sampleCount = (uint)(frameCount * dataSet.PixelsPerFrame * dataSet.Planes);
        switch (bytesPerSample)
        {
        case 1:
            // The byte count is rounded up to even, as in GetEncodedLength.
            this.FrameArray = DicomGlobal.GetPixelArray<byte>(sampleCount + 1u & -2L);
            break;
        case 2:
            this.FrameArray = DicomGlobal.GetPixelArray<ushort>((long)sampleCount);
            break;
        case 4:
            this.FrameArray = DicomGlobal.GetPixelArray<uint>((long)sampleCount);
            break;
        }
    }

    protected override void SetFrame(
        Array frame,
        int index,
        DicomDataSet dataSet)
    {
        if (this.FrameArray == null)
        {
            this.AllocateFrames(dataSet.FrameCount, dataSet);
        }

        // The index here is 0-based, unlike DecodeFrame's frame. BlockCopy offsets and counts are
        // bytes whatever the element type, so slot 2 starts at 2*NativeFrameLength bytes.
        Buffer.BlockCopy(frame, 0, this.FrameArray, (int)(index * (long)dataSet.NativeFrameLength), (int)dataSet.NativeFrameLength);
    }

    protected override void DecodeFrames(
        DicomDataSet dataSet)
    {
    }

    protected override void SetAllFrames(
        Array[] frames,
        DicomDataSet dataSet)
    {
        for (int index = 0; index < frames.Length; index++)
        {
            // Array i goes to slot i.
            this.SetFrame(frames[index], index, dataSet);
        }
    }

    internal override PixelDataDecoder Duplicate(bool deep)
    {
        ArrayPixelData copy = this.MemberwiseClone() as ArrayPixelData;
        if (deep)
        {
            // Without deep, the copy shares FrameArray with this instance.
            copy.FrameArray = this.FrameArray.Clone() as Array;
            PixelDataDecoder.b((PixelDataDecoder)copy);
        }

        return copy;
    }

    internal override void SetFramesFromArray<T>(T[] values, DicomDataSet dataSet)
    {
        uint frameLength = dataSet.ExpandedFrameLength;
        int frameCount = dataSet.FrameCount;
        int elementSize = Marshal.SizeOf(typeof(T));
        // This is the number of elements needed for all frames. A long enough array is adopted by
        // reference, not copied, so later writes to values show in the frames.
        uint requiredLength = (uint)(frameCount * (long)frameLength / elementSize);
        if (values.Length >= (long)requiredLength)
        {
            this.FrameArray = values;
        }
        else
        {
            base.SetFramesFromArray(values, dataSet);
        }
    }

    internal override PixelDataDecoder SelectFrames(
        IEnumerable<uint> frames,
        DicomDataSet dataSet)
    {
        throw new NotSupportedException();
    }
}
