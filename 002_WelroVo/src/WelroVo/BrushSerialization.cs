/*
 * Stores a solid brush's color or a texture brush's image in serializable fields, and the Brush
 * property builds a new equivalent brush from them.
 */
using System;
using System.Drawing;

namespace WelroVo
{
	[Serializable]
	class BrushSerialization
	{
		readonly Color Color;
		readonly Image Image;

		public BrushSerialization(Brush brush)
		{
			if(brush is SolidBrush sb)
				Color = sb.Color;
			else if(brush is TextureBrush tb)
				Image = tb.Image;
		}

		public Brush Brush
		{
			get
			{
				// Any other brush type leaves Image null, so it comes back as a SolidBrush of the
				// default Color.
				if(Image == null)
					return new SolidBrush(Color);

				return new TextureBrush(Image);
			}
		}
	}
}
