/*
 * Import codec contract; Import takes ImportArguments and reports its outcome as a bool.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.EventArguments;
using WelroVo;
using Microsoft.Win32;

namespace WelroVo.DicomCodecs

{
  public interface IImporter : ICodecBase
  {
    bool Import(ImportArguments args);
  }

}
