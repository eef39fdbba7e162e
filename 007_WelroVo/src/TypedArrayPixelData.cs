/*
 * Keeps all frames in one typed array (byte, ushort or uint) sized from BitsAllocated. The array
 * is filled either directly from the codec in ReadPixelBytes, frame by frame through StoreFrame
 * and StoreFrameArrays, or by adopting a caller's array in StoreFrames. ReadFrame copies one
 * frame's elements out into a fresh buffer of matching type. Frame length in bytes comes from the
 * dataset and is converted to an element count from the array's element size.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Internal;

internal class TypedArrayPixelData : PixelDataCopier, ISetObserver
{
    protected Array PixelArray;

    /// <summary>
    /// A_0 is a 1-based frame number; frameLength begins as a byte count and becomes an element
    /// count before it is used as the copy offset and length.
    /// </summary>
    internal override PixelFrame ReadFrame(int A_0, DicomDataSet A_1, PixelRequest A_2, bool A_3)
    {
        uint frameLength = A_1.ExpandedFrameLength;
        ArrayBuffers buffers;

        if (PixelArray is byte[])
        {
            buffers = new ArrayBuffers { ByteBuffer = new ArrayHandle<byte>(frameLength) };
        }
        else if (PixelArray.GetValue(0) is ushort)
        {
            frameLength /= 2u;
            buffers = new ArrayBuffers { UShortBuffer = new ArrayHandle<ushort>(frameLength) };
        }
        else if (PixelArray.GetValue(0) is short)
        {
            frameLength /= 2u;
            buffers = new ArrayBuffers { UShortBuffer = new ArrayHandle<ushort>(frameLength) };
        }
        else if (PixelArray is ushort[])
        {
            frameLength /= 2u;
            buffers = new ArrayBuffers { UShortBuffer = new ArrayHandle<ushort>(frameLength) };
        }
        else if (PixelArray is uint[])
        {
            frameLength /= 4u;
            buffers = new ArrayBuffers { UIntBuffer = new ArrayHandle<uint>(frameLength) };
        }
        else
        {
            return null;
        }

        Array.Copy(PixelArray, (A_0 - 1) * frameLength, buffers.Payload(), 0L, (long)frameLength);

        return new PixelFrame(buffers, A_1);
    }

    internal override uint ReadPixelBytes(DicomDataCodec A_0, Priority2 A_1, DicomDataSet A_2, uint A_3)
    {
        uint result;

        // Allocates the typed array first, then reads all frames into it with the byte count
        // rounded up to even; for example, 3 frames of 1001 bytes read 3004 bytes.
        if (A_1 == 0)
        {
            BeginFrames(A_2.FrameCount, A_2);
            result = checked((uint)((A_2.NativeFrameLength * (long)A_2.FrameCount + 1L) & ~1L));
            return A_0.ReadArrayValue(A_1, ref PixelArray, result, ReadOptions.None, GetPlanarFlag(A_2));
        }

        return base.ReadPixelBytes(A_0, A_1, A_2, A_3);
    }

    internal override Array GetPixelArray(DicomDataSet A_0)
    {
        return PixelArray;
    }

    internal override void StoreFrameAt(PixelFrame A_0, int A_1, int A_2, DicomDataSet A_3, PixelRequest A_4)
    {
    }

    protected override void BeginFrames(int A_0, DicomDataSet A_1)
    {
        int bytesAllocated;
        uint frameSize;

        // Bits are rounded up to whole bytes, so 12 bits allocated selects the ushort case.
        bytesAllocated = (A_1.BitsAllocated + 7) / 8;
        frameSize = checked((uint)((long)A_0 * A_1.PixelsPerFrame * A_1.Planes));

        switch (bytesAllocated)
        {
            case 1:
                // Byte buffers are rounded up to an even element count.
                PixelArray = DicomGlobal.GetPixelBuffer<byte>(checked(frameSize + 1u) & ~1L);
                break;

            case 2:
                PixelArray = DicomGlobal.GetPixelBuffer<ushort>(frameSize);
                break;

            // For 3 bytes or more than 4 bytes, PixelArray is left as it was.
            case 3:
                break;

            case 4:
                PixelArray = DicomGlobal.GetPixelBuffer<uint>(frameSize);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// A_1 is a 0-based frame index here. Buffer.BlockCopy offsets are in bytes, so frame A_1
    /// starts at A_1 times NativeFrameLength regardless of the element type.
    /// </summary>
    protected override void StoreFrame(Array A_0, int A_1, DicomDataSet A_2)
    {
        if (PixelArray == null)
        {
            BeginFrames(A_2.FrameCount, A_2);
        }

        Buffer.BlockCopy(A_0, 0, PixelArray, checked((int)(A_1 * (long)A_2.NativeFrameLength)), checked((int)A_2.NativeFrameLength));
    }

    protected override void CopyRaw(DicomDataSet dicomDataSet)
    {
    }

    /// <summary>
    /// The position of each array in A_0 becomes its frame index.
    /// </summary>
    protected override void StoreFrameArrays(Array[] A_0, DicomDataSet A_1)
    {
        int index = 0;
        while (index < A_0.Length)
        {
            var frame = A_0[index];

            StoreFrame(frame, index, A_1);

            index++;
        }
    }

    internal override PixelDataReader CreateCopy(bool deep)
    {
        var data = MemberwiseClone() as TypedArrayPixelData;

        if (deep)
        {
            // Only the deep copy gets its own array and has its frame cache cleared; a shallow
            // copy shares PixelArray.
            data.PixelArray = PixelArray.Clone() as Array;
            PixelDataReader.ClearFrameCache(data);
        }

        return data;
    }

    internal override void StoreFrames<T>(T[] cp, DicomDataSet dataSet)
    {
        uint senderData;
        uint expectedData;
        int sizeOfT = Marshal.SizeOf(typeof(T));

        senderData = dataSet.ExpandedFrameLength;
        // Expected element count is total expanded bytes divided by the size of T; for example, 2
        // frames of 512 bytes as ushort need 512 elements.
        expectedData = checked((uint)((dataSet.FrameCount * (long)senderData) / sizeOfT));

        if (cp.Length >= expectedData)
        {
            // The caller's array is stored by reference, not copied.
            PixelArray = cp;
        }
        else
        {
            base.StoreFrames<T>(cp, dataSet);
        }
    }

    internal override long GetStoredLength(DicomDataSet dataSet)
    {
        if (PixelArray != null)
        {
            // Converts the element count to bytes and divides by the frame length with integer
            // division; for example, 1024 ushort elements and 512-byte frames report 4.
            return PixelArray.Length * (long)Marshal.SizeOf(PixelArray.GetType().GetElementType()) / (long)dataSet.ExpandedFrameLength;
        }
        else
        {
            return 0;
        }
    }
}
