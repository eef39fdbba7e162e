using System;
using System.Drawing;
using WelroVo;

/// <summary>
/// The renderer of DicomImageSlab: the ray casting of VolumeRaycaster, limited in depth to a slab
/// of the given thickness centred on the view plane (the whole depth when the thickness is 0).
/// </summary>
internal class SlabRenderer : VolumeRaycaster
{
    private readonly float[] fullRange = new float[2];

    internal SlabRenderer(DicomVolume volume) : base(volume)
    {
        Array.Copy(this.Offset2, this.fullRange, 2);
    }

    public void RenderSlab(byte[] output, int[] size, byte[] lookup, Color[] colors, float scale, int stride, int pixelSize, bool expandToRgb, float thickness)
    {
        if (thickness > 0f)
        {
            this.Offset2[0] = -thickness / 2f;
            this.Offset2[1] = thickness / 2f;
        }
        else
        {
            Array.Copy(this.fullRange, this.Offset2, 2);
        }
        this.SetDepthRange(this.Offset2[0], this.Offset2[1]);
        this.RenderVolume(output, size, lookup, colors, scale, stride, pixelSize, expandToRgb);
    }
}
