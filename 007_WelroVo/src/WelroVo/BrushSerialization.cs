/*
 * Stores a GDI+ brush as a serializable color or image and builds a new brush from it on request.
 */
namespace WelroVo
{
	using System;
	using System.Drawing;

	[Serializable]
	internal class BrushSerialization
	{
		private readonly Color Color;
		private readonly Image Image;

		public BrushSerialization(Brush PaintBrush)
		{
			if (PaintBrush is SolidBrush)
			{
				SolidBrush SolidBrush = (SolidBrush)PaintBrush;
				Color = SolidBrush.Color;
			}
			else if (PaintBrush is TextureBrush)
			{
				TextureBrush TextureBrush = (TextureBrush)PaintBrush;
				Image = TextureBrush.Image;
			}
		}

		public Brush Brush
		{
			get
			{
				// A stored image takes precedence; other brush types come back as a SolidBrush of
				// the default Color.
				return Image != null ? new TextureBrush(Image) : (Brush)new SolidBrush(Color);
			}
		}
	}
}
