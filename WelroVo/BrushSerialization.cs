/*
 * Keeps the colour of a solid brush or the image of a texture brush, so that an equal brush can be
 * built again.
 */
using System;
using System.Drawing;

namespace WelroVo
{
  [Serializable]
  class BrushSerialization
  {
    private readonly System.Drawing.Color Color;
    private readonly System.Drawing.Image Image;

    public BrushSerialization(Brush Source)
    {
      if (Source is SolidBrush)
      {
        var Brush = (SolidBrush)Source;
        Color = Brush.Color;
      }
      else if (Source is TextureBrush)
        {
          var Brush = (TextureBrush)Source;
          Image = Brush.Image;
        }
    }

    public Brush Brush
    {
      get
      {
        // A brush of any other kind ends up here as a solid brush of the default Color value.
        if (Image == null)
          return new SolidBrush(Color);

        return new TextureBrush(Image);
      }
    }
  }
}
