/*
 * Holds a single DicomImage that callers may read and replace freely.
 */
namespace WelroVo.EventArguments
{
    public class MakeControlArgs
    {
        
        private WelroVo.DicomImage m_image;

        public WelroVo.DicomImage Image { get { return this.m_image; } set { this.m_image = value; } }
    }
}
