/*
 * Copies the alignment, line alignment, flags and trimming of a System.Drawing StringFormat into
 * readonly fields of a Serializable class, then rebuilds an equivalent StringFormat from them on
 * request.
 */
using System.Drawing;

namespace WelroVo;

[System.Serializable]
internal class StringFormatSerialization
{
    private readonly StringAlignment Alignment;

    private readonly StringFormatFlags FormatFlags;

    private readonly StringAlignment LineAlignment;

    private readonly StringTrimming Trimming;

    public StringFormat StringFormat
    {
        get
        {
            // Each read allocates a new StringFormat; settings beyond these four keep their
            // defaults.
            return new StringFormat
            {
                Alignment = Alignment,
                FormatFlags = FormatFlags,
                LineAlignment = LineAlignment,
                Trimming = Trimming
            };
        }
    }

    public StringFormatSerialization(StringFormat format)
    {
        Alignment = format.Alignment;
        FormatFlags = format.FormatFlags;
        LineAlignment = format.LineAlignment;
        Trimming = format.Trimming;
    }
}
