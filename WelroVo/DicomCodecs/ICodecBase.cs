/*
 * Shared base of the four codec interfaces, supplying LockObject.
 */
namespace WelroVo.DicomCodecs
{
  public interface ICodecBase
  {
    object LockObject();
  }
}
