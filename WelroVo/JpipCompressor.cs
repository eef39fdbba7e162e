using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class JpipCompressor : ICompressor, ICodecBase
{
    /// <summary>
    /// Compress
    /// </summary>
    public void Compress(CompressionArguments args)
    {
        // This codec only rewrites datasets in PrepareFunction and never encodes pixels.
        throw new ArgumentException("JPIP Compressor should never be called");
    }

    /// <summary>
    /// Returns null when the transfer syntax has no entry in qmap.
    /// </summary>
    public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
    {
        object q;
        qmap.TryGetValue(TransferSyntax, out q);
        return q;
    }

    /// <summary>
    /// Replaces the pixel data with a provider link, so the dataset carries a reference rather than
    /// the pixels.
    /// </summary>
    public void PrepareFunction(ModificationArguments ModificationArguments)
    {
        //removal of the pixel data is always necessary
        ModificationArguments.DataSet.Remove(Keyword.PixelData);
        //we simply add the pixelprovider to the ds
        ModificationArguments.DataSet.Add(Keyword.PixelDataProviderURL, Jpip.BuildUri(ModificationArguments.DataSet));
    }

    /// <summary>
    /// MaximumBits
    /// </summary>
    public int MaximumBits
    {
        get
        {
            return 32;
        }
    }

    /// <summary>
    /// NeedsPlanarConfigTransform
    /// </summary>
    public bool NeedsPlanarConfigTransform
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// LockObject
    /// </summary>
    public object LockObject()
    {
        // Callers lock on the compressor instance itself.
        return this;
    }
}
