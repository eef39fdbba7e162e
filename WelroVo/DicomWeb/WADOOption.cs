namespace WelroVo.DicomWeb
{
    /// <summary>
    /// The kind of WADO-RS request that a WadoEventArgs describes.
    /// </summary>
    public enum WADOOption
    {
        NativeDICOM,
        MetaDataOnly,
        Rendered,
        Thumbnail,
    }
}
