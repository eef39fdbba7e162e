/*
 * Acts as a compressor that never compresses. Preparation swaps the dataset's pixel data for a
 * provider URL built from that dataset, and Compress throws if it is ever reached.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class JpipCompressor : ICompressor, ICodecBase
{
    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
    {
        object result;
        // TryGetValue leaves result null when the transfer syntax has no entry, so callers get
        // null rather than an exception.
        qmap.TryGetValue(TransferSyntax, out result);
        return result;
    }

    public void PrepareFunction(ModificationArguments ModificationArguments)
    {
        ModificationArguments.DataSet.Remove(Keyword.PixelData);
        ModificationArguments.DataSet.Add(Keyword.PixelDataProviderURL, Jpip.BuildInstanceUri(ModificationArguments.DataSet));
    }

    public void Compress(CompressionArguments args)
    {
        throw new ArgumentException("JPIP Compressor should never be called");
    }

    public int MaximumBits
    {
        get
        {
            return 32;
        }
    }

    public bool NeedsPlanarConfigTransform
    {
        get
        {
            return false;
        }
    }

    public object LockObject()
    {
        return this;
    }
}
