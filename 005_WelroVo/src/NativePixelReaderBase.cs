/*
 * Shared base for readers of uncompressed pixel data. It reports Implicit VR Little Endian, sizes
 * all frames together as one even-length buffer, and builds frame subsets by decoding each frame
 * through the subclass's DecodeFrame. Its helper widens packed 4-byte colour groups into two
 * 3-byte pixels.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

internal abstract class NativePixelReaderBase : PixelDataSource
{
    internal override string GetTransferSyntax()
    {
        return DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;
    }

    internal override PixelDataSource CreateSubset(IEnumerable<uint> frames, DicomDataSet dataSet)
    {
        // Frames are decoded standalone with no request, in the order given. Repeated numbers are
        // decoded and stored again.
        FrameCache cache = new FrameCache();
        List<Array> arrayList = new List<Array>();
        foreach (uint num in frames)
            arrayList.Add(this.DecodeFrame((int)num, dataSet, null, true).Pixels());
        cache.Frames = arrayList.ToArray();
        return cache;
    }

    /// <summary>
    /// Each 4-byte source group becomes two 3-byte pixels, (s0,s2,s3) and (s1,s2,s3), so both
    /// pixels share bytes 2 and 3. The loop runs ExpandedFrameLength/6 times. A 12-byte output
    /// therefore reads 8 source bytes.
    /// </summary>
    protected byte[] ConvertColorOrder(byte[] source, DicomDataSet dataSet)
    {
        int length = (int)dataSet.ExpandedFrameLength;
        int index1 = 0;
        int index2 = 0;
        byte[] numArray = ArrayFactory.g((long)length);
        uint num1 = 0;
        while ((long)num1 < (long)(length / 6))
        {
            numArray[index2++] = source[index1];
            numArray[index2++] = source[index1 + 2];
            numArray[index2++] = source[index1 + 3];
            numArray[index2++] = source[index1 + 1];
            numArray[index2++] = source[index1 + 2];
            numArray[index2++] = source[index1 + 3];
            index1 += 4;
            ++num1;
        }
        return numArray;
    }

    internal override uint GetFragmentCount(DicomDataSet dataSet)
    {
        return dataSet.BitsAllocated > 8 ? 2U : 1U;
    }

    internal override uint GetMaxFrameSize(DicomDataSet dataSet, string transferSyntax)
    {
        long num1 = dataSet.NativeFrameLength * dataSet.FrameCount;
        // Totals of 2^32 or more cannot fit the uint result and throw 706.
        if (num1 >= 4294967296L)
            throw new DicomException((DicomElementCodec)null, 706);
        // Odd totals are padded up to the next even value, so 1001 becomes 1002.
        return (uint)(num1 + 1L & -2L);
    }
}
