/*
 * Builds parameter blocks for rendering, either for a plain surface of a given size or for a DICOM
 * image whose bit depth and signedness set the pixel and window ranges. NaN in the clip and edge
 * colour fields marks a value as unset. For 3D images, the four edge colours are filled from the
 * volume when it has them. Fields a factory does not set keep the struct default of zero.
 */
using System.Drawing;
using WelroVo;
using SharpDX;

internal struct RenderParams
{
    public static RenderParams FromSize(Size size)
    {
        // Sets an opaque black background, full opacity and no edge colours; the pixel and window
        // ranges stay zero here.
        return new RenderParams
        {
            Width = size.Width,
            Height = size.Height,
            Background = new Vector4(0f, 0f, 0f, 1f),
            Clip = float.NaN,
            TopColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            BottomColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            LeftColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            RightColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
            Opacity = 1f,
            Bias = 0f,
            Mode = 0
        };
    }

    public static RenderParams FromDicomImage(DicomImage image, ViewportState viewport = null)
    {
        DicomImage3D dicomImage3D = image as DicomImage3D;
        // Starting from default means Background is (0,0,0,0) here, unlike the opaque black of
        // FromSize, and Mode, Transform and the other unset fields are zero.
        RenderParams renderParams = default(RenderParams);
        renderParams.Clip = float.NaN;

        System.Drawing.Color? volumeTopColour = dicomImage3D?.Volume?.VolumeTopColour;
        // For a non-3D image, or a volume with no colour, the null-conditional chain yields no
        // value and the colour becomes all NaN.
        renderParams.TopColour = volumeTopColour.HasValue ? (Vector4)VectorConverter.b(volumeTopColour.GetValueOrDefault()) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN);

        System.Drawing.Color? volumeBottomColour = dicomImage3D?.Volume?.VolumeBottomColour;
        renderParams.BottomColour = volumeBottomColour.HasValue ? (Vector4)VectorConverter.b(volumeBottomColour.GetValueOrDefault()) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN);

        System.Drawing.Color? volumeLeftColour = dicomImage3D?.Volume?.VolumeLeftColour;
        renderParams.LeftColour = volumeLeftColour.HasValue ? (Vector4)VectorConverter.b(volumeLeftColour.GetValueOrDefault()) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN);

        System.Drawing.Color? volumeRightColour = dicomImage3D?.Volume?.VolumeRightColour;
        renderParams.RightColour = volumeRightColour.HasValue ? (Vector4)VectorConverter.b(volumeRightColour.GetValueOrDefault()) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN);

        renderParams.Opacity = 1f;
        renderParams.Bias = 0f;

        // An image of empty size takes its dimensions from the viewport bounds; with no viewport,
        // the empty image size is used as is.
        if (image.Size == Size.Empty && viewport != null)
        {
            renderParams.Width = viewport.Bounds.Width;
            renderParams.Height = viewport.Bounds.Height;
        }
        else
        {
            renderParams.Width = image.Size.Width;
            renderParams.Height = image.Size.Height;
        }

        // For example, BitsStored 12 gives 4095, and InvertedMax is then ~4095 = -4096, a mask of
        // every bit above the stored ones; depths over 16 use int.MaxValue.
        renderParams.MaxPixel = (image.DataSet.BitsStored > 16) ? int.MaxValue : ((1 << image.DataSet.BitsStored) - 1);
        renderParams.InvertedMax = ~renderParams.MaxPixel;
        renderParams.Gain = 1f;

        // Signed data (non-zero PixelRepresentation) centres the window range on zero: for 12
        // bits, MinPixel is 2048, MinWindow is -2048 and MaxWindow is 2047. Unsigned data windows
        // over 0 to MaxPixel.
        if (image.DataSet.PixelRepresentation != 0)
        {
            renderParams.MinPixel = 1 << (image.DataSet.BitsStored - 1);
            renderParams.MinWindow = -renderParams.MinPixel;
            renderParams.MaxWindow = renderParams.MinPixel - 1;
        }
        else
        {
            renderParams.MinPixel = 0;
            renderParams.MinWindow = 0;
            renderParams.MaxWindow = renderParams.MaxPixel;
        }

        renderParams.Origin = new Vector2(0f, 0f);
        return renderParams;
    }

    public float Opacity;

    public float Bias;

    public float Width;

    public float Height;

    public SharpDX.Matrix Transform;

    public int MaxPixel;

    public int MinPixel;

    public int MinWindow;

    public int MaxWindow;

    public int Index;

    public int Count;

    public int InvertedMax;

    public float Gain;

    public int ColorMode;

    public int Layout;

    public int Quality;

    public int Steps;

    public SharpDX.Vector3 Position;

    public float Clip;

    public SharpDX.Vector3 Direction;

    public float Density;

    public SharpDX.Vector3 Normal;

    public int Mode;

    public float Spacing;

    public float Thickness;

    public float Depth;

    public float Radius;

    public SharpDX.Vector2 Origin;

    public SharpDX.Vector2 Extent;

    public SharpDX.Vector4 Background;

    public SharpDX.Vector4 TopColour;

    public SharpDX.Vector4 BottomColour;

    public SharpDX.Vector4 LeftColour;

    public SharpDX.Vector4 RightColour;

    public SharpDX.Vector4 Tint;
}
