/*
 * Export codec contract: one Export method taking the same CompressionArguments as
 * ICompressor.Compress.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.EventArguments;
using WelroVo;
using Microsoft.Win32;

namespace WelroVo.DicomCodecs

{
  public interface IExporter : ICodecBase
  {
    void Export(CompressionArguments args);
  }
}
