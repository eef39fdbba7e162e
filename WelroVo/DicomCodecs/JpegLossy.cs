using WelroVo.Enums;

namespace WelroVo.DicomCodecs;

/// <summary>
///     Holds shared configuration for the Jpeg Lossy codecs. The DecompressionType property is used to
///     specify which decompression implementation to use for standard Jpeg Lossy transfer syntaxes.
/// </summary>
public static class JpegLossy
{
    /// <summary>
    /// Defaults to CodecUsage.Windows; the setting is shared by every Jpeg Lossy codec instance.
    /// </summary>
    private static CodecUsage decompressionType;

    /// <summary>
    ///     Gets or sets the decompression type used for Jpeg lossy transfer syntaxes.
    ///     This affects the operation of all instances of the Jpeg Lossy codecs.
    /// </summary>
    /// <value>The decompression type to use.</value>
    public static CodecUsage DecompressionType
    {
        get
        {
            return decompressionType;
        }
        set
        {
            decompressionType = value;
        }
    }

    static JpegLossy()
    {
        decompressionType = CodecUsage.Windows;
    }
}
