/*
 * Converts 16-bit-per-channel sRGB colours (0 to 65535) to CIE L*a*b* and back, going through
 * linear RGB and CIE XYZ scaled to a D65 white with Y = 100. The two methods share no state, and
 * CIELabToRGB undoes the steps of RGBToCIELab in reverse order. It clamps and truncates at the
 * end, so a round trip need not return the exact input.
 */
using System;

class ColourConverter2 : WelroVo.IColourConverter
{
    public float[] RGBToCIELab(int[] RGB)
    {
        float[] lab = DicomUtilities.AllocateFloats(3L);
        double red = RGB[0] / 65535.0;
        double green = RGB[1] / 65535.0;
        double blue = RGB[2] / 65535.0;
        // sRGB decoding: above 0.04045 the 2.4 power undoes the gamma, and below it the linear
        // segment is divided out. For example, mid-grey 0.5 becomes about 0.214 and 1.0 stays 1.0.
        if (red > 0.04045)
        {
            red = Math.Pow((red + 0.055) / 1.055, 2.4);
        }
        else
        {
            red /= 12.92;
        }

        if (green > 0.04045)
        {
            green = Math.Pow((green + 0.055) / 1.055, 2.4);
        }
        else
        {
            green /= 12.92;
        }

        if (blue > 0.04045)
        {
            blue = Math.Pow((blue + 0.055) / 1.055, 2.4);
        }
        else
        {
            blue /= 12.92;
        }

        red *= 100.0;
        green *= 100.0;
        blue *= 100.0;
        double x = red * 0.4124 + green * 0.3576 + blue * 0.1805;
        double y = red * 0.2126 + green * 0.7152 + blue * 0.0722;
        double z = red * 0.0193 + green * 0.1192 + blue * 0.9505;
        // Dividing by the D65 white puts white near 1.0 on each axis. Above 0.008856 the cube root
        // is taken, and below it the linear segment 7.787·t + 16/116 is used. So black maps to
        // 16/116, giving L = 116·16/116 − 16 = 0, and white gives L ≈ 100 with a and b ≈ 0.
        double fx = x / 95.047;
        double fy = y / 100.0;
        double fz = z / 108.883;
        if (fx > 0.008856)
        {
            fx = Math.Pow(fx, 1.0 / 3.0);
        }
        else
        {
            fx = 7.787 * fx + 16.0 / 116.0;
        }

        if (fy > 0.008856)
        {
            fy = Math.Pow(fy, 1.0 / 3.0);
        }
        else
        {
            fy = 7.787 * fy + 16.0 / 116.0;
        }

        if (fz > 0.008856)
        {
            fz = Math.Pow(fz, 1.0 / 3.0);
        }
        else
        {
            fz = 7.787 * fz + 16.0 / 116.0;
        }

        lab[0] = (float)(116.0 * fy - 16.0);
        lab[1] = (float)(500.0 * (fx - fy));
        lab[2] = (float)(200.0 * (fy - fz));
        return lab;
    }

    public int[] CIELabToRGB(float[] CIELab)
    {
        int[] rgb = DicomUtilities.AllocateInts(3L);
        // fy comes from L alone, and a and b shift fx and fz away from it, so L = 100 with a = b =
        // 0 gives fx = fy = fz = 1.
        double fy = (CIELab[0] + 16f) / 116f;
        double fx = CIELab[1] / 500f + fy;
        double fz = fy - CIELab[2] / 200f;
        double y = (Math.Pow(fy, 3.0) > 0.008856) ? (Math.Pow(fy, 3.0) * 100.0) : ((fy - 16.0 / 116.0) / 7.787 * 100.0);
        double x = (Math.Pow(fx, 3.0) > 0.008856) ? (Math.Pow(fx, 3.0) * 95.047) : ((fx - 16.0 / 116.0) / 7.787 * 95.047);
        double z = (Math.Pow(fz, 3.0) > 0.008856) ? (Math.Pow(fz, 3.0) * 108.883) : ((fz - 16.0 / 116.0) / 7.787 * 108.883);
        // This matrix inverts the forward one; out-of-gamut colours can come out below 0 or above
        // 1 here.
        double[] channels = new double[3]
        {
            x / 100.0 * 3.2406 + y / 100.0 * -1.5372 + z / 100.0 * -0.4986,
            x / 100.0 * -0.9689 + y / 100.0 * 1.8758 + z / 100.0 * 0.0415,
            x / 100.0 * 0.0557 + y / 100.0 * -0.2040 + z / 100.0 * 1.0570
        };
        if (channels[0] > 0.0031308)
        {
            channels[0] = 1.055 * Math.Pow(channels[0], 0.4166666666666667) - 0.055;
        }
        else
        {
            channels[0] = 12.92 * channels[0];
        }

        if (channels[1] > 0.0031308)
        {
            channels[1] = 1.055 * Math.Pow(channels[1], 0.4166666666666667) - 0.055;
        }
        else
        {
            channels[1] = 12.92 * channels[1];
        }

        if (channels[2] > 0.0031308)
        {
            channels[2] = 1.055 * Math.Pow(channels[2], 0.4166666666666667) - 0.055;
        }
        else
        {
            channels[2] = 12.92 * channels[2];
        }

        // Clamping to 0..1 keeps the scaled values within 0..65535 before the ushort casts.
        for (int i = 0; i < channels.Length; i++)
        {
            if (channels[i] < 0.0)
            {
                channels[i] = 0.0;
            }
            else if (channels[i] > 1.0)
            {
                channels[i] = 1.0;
            }
        }

        // The cast truncates rather than rounds, so 0.99999 scales to 65534.3 and becomes 65534.
        rgb[0] = (ushort)(channels[0] * 65535.0);
        rgb[1] = (ushort)(channels[1] * 65535.0);
        rgb[2] = (ushort)(channels[2] * 65535.0);
        return rgb;
    }
}
