/*
 * Base for uncompressed pixel decoders: it reports Implicit VR Little Endian, builds a frame store
 * from chosen frames, expands packed byte groups and sums the stored pixel length over all frames.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

internal abstract class PixelDecoderBase : PixelDataDecoder
{
    internal override string TransferSyntaxUid
    {
        get
        {
            return DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;
        }
    }

    internal override PixelDataDecoder SelectFrames(IEnumerable<uint> frames, DicomDataSet ds)
    {
        FrameStore store = new FrameStore();
        List<Array> arrays = new List<Array>();
        // Each listed frame is decoded in full, in the order given, with duplicates decoded again;
        // the returned FrameStore holds only the raw arrays.
        foreach (uint frame in frames)
        {
            arrays.Add(this.DecodeFrame((int)frame, ds, null, true).RawArray());
        }
        store.Frames = arrays.ToArray();
        return store;
    }

    protected byte[] ExpandPixelBytes(byte[] source, DicomDataSet ds)
    {
        int length = (int)ds.ExpandedFrameLength;
        int sourceIndex = 0;
        int targetIndex = 0;
        byte[] result = ImageUtilities.NewByteArray(length);
        uint count = 0u;
        // Every 4 source bytes become 6, taken as bytes 0,2,3,1,2,3, so bytes 2 and 3 follow both
        // byte 0 and byte 1; the loop runs ExpandedFrameLength / 6 times.
        while (count < length / 6)
        {
            result[targetIndex++] = source[sourceIndex];
            result[targetIndex++] = source[sourceIndex + 2];
            result[targetIndex++] = source[sourceIndex + 3];
            result[targetIndex++] = source[sourceIndex + 1];
            result[targetIndex++] = source[sourceIndex + 2];
            result[targetIndex++] = source[sourceIndex + 3];
            sourceIndex += 4;
            count++;
        }
        return result;
    }

    internal override uint GetComponentCount(DicomDataSet ds)
    {
        if (ds.BitsAllocated > 8)
        {
            return (2);
        }
        return (1);
    }

    internal override uint GetStoredLength(DicomDataSet ds, string tsTo)
    {
        long length = ds.NativeFrameLength * ds.FrameCount;
        // The result must fit a uint, so totals of 2^32 or more throw.
        if (length >= 4294967296L)
        {
            throw new DicomException(null, 706);
        }
        // An odd total is rounded up to even, e.g. 1001 becomes 1002.
        return (uint)(length + 1L & -2L);
    }

    protected PixelDecoderBase()
    {
    }
}
