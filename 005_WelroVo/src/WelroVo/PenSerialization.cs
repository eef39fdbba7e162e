/*
 * Captures a Pen's colour and width in a serializable object, and reading Pen builds a new Pen
 * from them each time.
 */
using System.Drawing;

namespace WelroVo
{
    [System.Serializable]
    class PenSerialization
    {
        readonly Color Color;

        readonly float Width;

        public PenSerialization(Pen pen)
        {
            Color = pen.Color;
            Width = pen.Width;
        }

        public Pen Pen { get { return new Pen(Color, Width); } }
    }
}
