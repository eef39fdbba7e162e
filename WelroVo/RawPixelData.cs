/*
 * Holds all frames of a data set in one flat array of byte, ushort or uint samples, chosen by
 * BitsAllocated. Frames arrive either whole through ProcessTypedFrames, or one at a time through
 * ProcessFrame, which allocates the array on first use. CreateFrame copies one frame's slice into
 * a pooled buffer for PixelData2.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Internal;

internal class RawPixelData : PixelDataExtractor {
    protected Array buffer;

    /// <summary>
    /// Frame numbers here start at 1. The expanded frame size in bytes is divided by the element
    /// size: for example, 524288 bytes of ushort gives 262144 elements, so frame 3 starts at
    /// element 524288.
    /// </summary>
    internal override PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool retain) {
        uint length = dataSet.ExpandedFrameLength;
        PooledBuffers buffers;
        if (buffer is byte[]) {
            buffers = new PooledBuffers { ByteBuffer = new PooledArray<byte>(length) };
        } else if (buffer.GetValue(0) is ushort) {
            length /= 2u;
            buffers = new PooledBuffers { UShortBuffer = new PooledArray<ushort>(length) };
        } else if (buffer.GetValue(0) is short) {
            length /= 2u;
            buffers = new PooledBuffers { UShortBuffer = new PooledArray<ushort>(length) };
        } else if (buffer is ushort[]) {
            length /= 2u;
            buffers = new PooledBuffers { UShortBuffer = new PooledArray<ushort>(length) };
        } else if (buffer is uint[]) {
            length /= 4u;
            buffers = new PooledBuffers { UIntBuffer = new PooledArray<uint>(length) };
        } else {
            return null;
        }
        // Short data is copied with BlockCopy, which counts in bytes, so the element offset and
        // count are doubled.
        if (buffer is short[]) {
            Buffer.BlockCopy(buffer, (int)((frame - 1) * length * 2L), buffers.GetArray(), 0, (int)(length * 2u));
        } else {
            Array.Copy(buffer, (frame - 1) * length, buffers.GetArray(), 0L, length);
        }
        return new PixelData2(buffers, dataSet);
    }

    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint valueLength) {
        int offset = 0;
        if (mode == ScanMode.Default) {
            ProcessFrames(dataSet.FrameCount, dataSet);
            // The total byte length is rounded up to even: three frames of 1001 bytes give 3003,
            // written as 3004.
            uint length = (uint)(dataSet.NativeFrameLength * dataSet.FrameCount + 1L & -2L);
            return codec.WriteArray(mode, buffer, ref offset, length, TagKind.Default2, GetPixelStride());
        }
        return base.ReadFrame(codec, mode, dataSet, valueLength);
    }

    internal override Array GetFrameArrays(DicomDataSet dataSet) {
        return buffer;
    }

    internal override void ProcessFrameAt(PixelData2 pixels, int frame, int frameCount, DicomDataSet dataSet, PixelRequest request) {
    }

    protected override void ProcessFrames(int frameCount, DicomDataSet dataSet) {
        // A BitsAllocated of 12 or 16 gives 2 bytes per sample. Any result other than 1, 2 or 4
        // leaves buffer as it was.
        int bytesPerSample = (dataSet.BitsAllocated + 7) / 8;
        uint sampleCount = (uint)(frameCount * dataSet.PixelsPerFrame * dataSet.Planes);
        switch (bytesPerSample) {
        case 1:
            // Byte sample counts are rounded up to even, so 3003 becomes 3004.
            buffer = DicomGlobal.GetPixelBuffer<byte>(sampleCount + 1u & -2L);
            break;
        case 2:
            buffer = DicomGlobal.GetPixelBuffer<ushort>(sampleCount);
            break;
        case 4:
            buffer = DicomGlobal.GetPixelBuffer<uint>(sampleCount);
            break;
        }
    }

    protected override void ProcessFrame(Array frameData, int frameIndex, DicomDataSet dataSet) {
        if (buffer == null) {
            ProcessFrames(dataSet.FrameCount, dataSet);
        }
        // Here frameIndex starts at 0, unlike the frame number in CreateFrame; the byte offset is
        // frameIndex times the native frame length.
        Buffer.BlockCopy(frameData, 0, buffer, (int)(frameIndex * dataSet.NativeFrameLength), (int)dataSet.NativeFrameLength);
    }

    protected override void ProcessUncompressed(DicomDataSet dataSet) {
    }

    protected override void ProcessFrameArrays(Array[] frames, DicomDataSet dataSet) {
        for (int i = 0; i < frames.Length; i++) {
            ProcessFrame(frames[i], i, dataSet);
        }
    }

    internal override PixelDataProvider Wrap(bool deep) {
        RawPixelData copy = MemberwiseClone() as RawPixelData;
        if (deep) {
            // A deep copy gets its own sample array and cleared slots, while a shallow copy shares
            // buffer with the original.
            copy.buffer = buffer.Clone() as Array;
            PixelDataProvider.ClearSlots(copy);
        }
        return copy;
    }

    internal override void ProcessTypedFrames<T>(T[] data, DicomDataSet dataSet) {
        uint frameLength = dataSet.ExpandedFrameLength;
        int frameCount = dataSet.FrameCount;
        int elementSize = Marshal.SizeOf(typeof(T));
        uint required = (uint)(frameCount * frameLength / elementSize);
        // An array that is already large enough becomes buffer without copying. For example, 2
        // frames of 8192 bytes stored as ushort need 8192 elements. Shorter arrays go to the base
        // handling.
        if (data.Length >= required) {
            buffer = data;
            return;
        }
        base.ProcessTypedFrames<T>(data, dataSet);
    }

    internal override long GetFrameSize(DicomDataSet dataSet) {
        Array data = buffer;
        if (data == null) {
            return 0L;
        }
        // Gives the number of whole expanded frames the array holds.
        return Buffer.ByteLength(data) / dataSet.ExpandedFrameLength;
    }
}
