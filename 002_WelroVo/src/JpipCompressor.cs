/*
 * Stands in for a compressor without producing compressed pixels: Compress always throws, and
 * PrepareFunction replaces the data set's pixel data element with a pixel data provider URL
 * resolved from that same data set.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class JpipCompressor : ICompressor, ICodecBase
{
  #region ICompressor

  public void Compress(CompressionArguments args)
  {
    throw (new ArgumentException("JPIP Compressor should never be called"));
  }

  public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
  {
    object val;

    // TryGetValue leaves val null when the map has no entry for the transfer syntax, so a missing
    // key returns null instead of throwing.
    qmap.TryGetValue(TransferSyntax, out val);
    return val;
  }

  public void PrepareFunction(ModificationArguments ModificationArguments)
  {
    ModificationArguments.DataSet.Remove(Keyword.PixelData);
    ModificationArguments.DataSet.Add(Keyword.PixelDataProviderURL, Jpip.ResolveInstanceUri(ModificationArguments.DataSet));
  }

  #endregion

  #region ICodecBase

  public int MaximumBits
  {
    get { return 32; }
  }

  public bool NeedsPlanarConfigTransform
  {
    get { return false; }
  }

  public Object LockObject()
  {
    return this;
  }

  #endregion
}
