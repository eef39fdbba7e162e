/*
 * Mutable holder for one DicomImage, which any code holding the arguments can read or replace.
 */
namespace WelroVo.EventArguments
{
  public class MakeControlArgs
  {
    private DicomImage image;

    public DicomImage Image
    {
      get
      {
        return this.image;
      }

      set
      {
        this.image = value;
      }
    }
  }
}
