/*
 * Names the three forms a DICOM dataset can take: native DICOM, JSON or XML.
 */
namespace WelroVo.DicomWeb
{
    public enum DicomDataEncoding
    {
        NativeDicom,
        Json,
        Xml
    }
}
