/*
 * Gives each kind of label a fixed numeric code; the codes skip 0x09 and 0x0d to 0x0f, so they are
 * not contiguous.
 */
namespace WelroVo.Enums
{
    public enum LabelType
    {
        Text = 0x00,
        Ellipse = 0x01,
        Rectangle = 0x02,
        Line = 0x03,
        PolyLine = 0x04,
        Polygon = 0x05,
        Bitmap = 0x06,
        Special = 0x07,
        Arc = 0x08,
        Arrow = 0x0a,
        Ruler = 0x0b,
        Image = 0x0c,
        Formatted = 0x10,
        ReferenceLine = 0x11
    }
}
