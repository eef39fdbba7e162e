/*
 * Holds one settable DicomImage reference, null until something assigns it.
 */
namespace WelroVo.EventArguments
{
   public class MakeControlArgs
   {
      private DicomImage m_Image;

      public DicomImage Image
      {
         get { return m_Image; }
         set { m_Image = value; }
      }
   }
}
