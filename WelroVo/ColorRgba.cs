/*
 * Converts a System.Drawing color's 0–255 channel bytes to floats from 0 to 1, or stores four
 * given floats as they are.
 */
using System.Drawing;

internal struct ColorRgba
{
    public float Alpha;
    public float Red;
    public float Green;
    public float Blue;

    public ColorRgba(Color color)
    {
        // Each byte is divided by 255, so 255 gives 1.0 and 128 gives about 0.502.
        this.Alpha=color.A/(float)255;
        this.Red=color.R/(float)255;
        this.Green=color.G/(float)255;
        this.Blue=color.B/(float)255;
    }

    public ColorRgba(float alpha, float red, float green, float blue)
    {
        this.Alpha=alpha;
        this.Red=red;
        this.Green=green;
        this.Blue=blue;
    }
}
