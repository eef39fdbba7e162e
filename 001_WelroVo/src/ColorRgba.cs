using System.Drawing;

internal struct ColorRgba
{
    public float Alpha;
    public float Red;
    public float Green;
    public float Blue;

    /// <summary>
    /// Each byte channel is divided by 255, so 255 gives 1.0 and 128 gives about 0.502.
    /// </summary>
    public ColorRgba(Color A_0)
    {
        this.Alpha=(float)A_0.A/(float)255;
        this.Red=(float)A_0.R/(float)255;
        this.Green=(float)A_0.G/(float)255;
        this.Blue=(float)A_0.B/(float)255;
    }

    /// <summary>
    /// The argument order is alpha, red, green, blue.
    /// </summary>
    public ColorRgba(float A_0, float A_1, float A_2, float A_3)
    {
        this.Alpha=A_0;
        this.Red=A_1;
        this.Green=A_2;
        this.Blue=A_3;
    }
}
