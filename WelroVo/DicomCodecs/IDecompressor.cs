using WelroVo;
using Microsoft.Win32;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs
{
  /// <summary>
  /// Decompressors also report progressive download state through DecompressState and
  /// DownloadStatus.
  /// </summary>
  public interface IDecompressor : ICodecBase
  {

    bool NeedsPlanarConfigTransform { get; }

    void Decompress(DecompressionArguments args);

    /// <summary>
    /// Determines the photometric interepretation for the compressed dataset. 
    /// For most transfer syntaxes this is simply the same as the non-compressed object
    /// </summary>
    string DecompressedPhotmetricInterpretation(DicomDataSet parent);
    /// <summary>
    /// Picks a pixel request to suit the zoom level and the sync mode for the given frame.
    /// </summary>
    PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame);
    DecompressStatus DecompressState(PixelRequest Request);
    ProgressiveStatus DownloadStatus(PixelRequest Request);
    int CalculatedFrameCount();
  }
}
