/*
 * Builds the per-image rendering parameters, either from a bare size or from an image's pixel
 * encoding. FromImage derives the pixel value mask and the signed or unsigned range from the data
 * set's stored bit count and sign flag. Other fields keep their zero defaults; for example,
 * FromImage leaves Background as the zero vector.
 */
using System;
using System.Drawing;
using SharpDX;
using WelroVo;
using WelroVo.Enums;

internal struct ImageLayout
{
    public float Scale;
    public float Offset;
    public float Width;
    public float Height;
    public Matrix Transform;
    public int Mask;
    public int SignBit;
    public int MinValue;
    public int MaxValue;
    public int Frame;
    public int Index;
    public int InvertMask;
    public float Gain;
    public int Rank;
    public int Count;
    public int Stride;
    public int Padding;
    public Vector3 Origin;
    public float WindowCenter;
    public Vector3 Axis;
    public float Rotation;
    public Vector3 Normal;
    public int Flags;
    public float MinWindow;
    public float MaxWindow;
    public float Opacity;
    public float Zoom;
    public Vector2 Pan;
    public Vector2 Scale2D;
    public Vector4 Background;
    public Vector4 ClearColor;

    public static ImageLayout FromSize(Size size)
    {
        // NaN in WindowCenter and ClearColor marks them as not given. NaN never compares equal, so
        // readers must test these fields with float.IsNaN.
        return new ImageLayout
        {
            Width = size.Width,
            Height = size.Height,
            Background = new Vector4(0f, 0f, 0f, 1f),
            WindowCenter = float.NaN,
            ClearColor = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            Scale = 1f,
            Offset = 0f,
            Flags = 0
        };
    }

    public static ImageLayout FromImage(DicomImage image, ViewportState viewport = null)
    {
        ImageLayout layout = new ImageLayout
        {
            WindowCenter = float.NaN,
            ClearColor = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            Scale = 1f,
            Offset = 0f
        };

        // An image with an empty size takes its dimensions from the viewport's screen bounds; with
        // no viewport it keeps the empty size.
        if (image.Size == Size.Empty && viewport != null)
        {
            System.Drawing.Rectangle bounds = viewport.ScreenBounds;
            layout.Width = bounds.Width;
            layout.Height = bounds.Height;
        }
        else
        {
            layout.Width = image.Size.Width;
            layout.Height = image.Size.Height;
        }

        // For 12 stored bits the mask is 4095, and InvertMask selects every higher bit.
        layout.Mask = (1 << image.DataSet.BitsStored) - 1;
        layout.InvertMask = ~layout.Mask;
        layout.Gain = 1f;

        // Signed data gets a two's-complement range: 12 bits give SignBit 2048, MinValue -2048 and
        // MaxValue 2047, while unsigned data gives 0 to 4095.
        if (image.DataSet.PixelRepresentation != 0)
        {
            layout.SignBit = 1 << (image.DataSet.BitsStored - 1);
            layout.MinValue = -layout.SignBit;
            layout.MaxValue = layout.SignBit - 1;
        }
        else
        {
            layout.SignBit = 0;
            layout.MinValue = 0;
            layout.MaxValue = layout.Mask;
        }

        layout.Pan = new Vector2(0f, 0f);
        return layout;
    }
}
