/*
 * Holds a System.Drawing brush in a serializable form and rebuilds a new brush from it on request.
 * Only a solid brush's colour or a texture brush's image is kept.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace WelroVo
{
    [Serializable]
    internal class BrushSerialization
    {
        private readonly Color Color;
        private readonly Image Image;
        public BrushSerialization(Brush Brush)
        {
            if (Brush is SolidBrush)
            {
                SolidBrush Br = (SolidBrush)Brush;
                Color = Br.Color;
            }
            else if (Brush is TextureBrush)
            {
                TextureBrush Br = (TextureBrush)Brush;
                Image = Br.Image;
            }
        }

        public Brush Brush
        {
            get
            {
                // A brush of any other type sets neither field, so it comes back as a SolidBrush
                // with the default Color.
                if (Image != null)
                    return new TextureBrush(Image);
                else
                    return new SolidBrush(Color);
            }
        }
    }
}
