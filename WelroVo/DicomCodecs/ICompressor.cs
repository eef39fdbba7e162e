/*
 * Compressor codec contract extending ICodecBase; Quality returns an untyped object chosen from
 * the transfer syntax, a string-keyed map and the data set.
 */
using System.Collections.Generic;

using WelroVo;
using Microsoft.Win32;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
  public interface ICompressor : ICodecBase
  {
    int MaximumBits { get; }
    bool NeedsPlanarConfigTransform { get; }
    void Compress(CompressionArguments args);
    void PrepareFunction(ModificationArguments ModificationArguments);
    object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset);
  }
}
