using System;

class ColourConverter2 : WelroVo.IColourConverter
{
    /// <summary>
    /// Input channels are 16-bit, 0 to 65535, treated as sRGB. Output is L*, a*, b* relative to the
    /// D65 white point. For example, 65535, 65535, 65535 gives about L 100, a 0, b 0.
    /// </summary>
    public float[] RGBToCIELab(int[] RGB)
    {
        float[] array = DicomUtilities.AllocateFloats(3L);
        double num = (double)RGB[0] / 65535.0;
        double num2 = (double)RGB[1] / 65535.0;
        double num3 = (double)RGB[2] / 65535.0;
        // This removes the sRGB gamma curve. Values at or below 0.04045 use the linear segment
        // instead of the power law.
        if (num > 0.04045)
        {
            num = Math.Pow((num + 0.055) / 1.055, 2.4);
        }
        else
        {
            num /= 12.92;
        }

        if (num2 > 0.04045)
        {
            num2 = Math.Pow((num2 + 0.055) / 1.055, 2.4);
        }
        else
        {
            num2 /= 12.92;
        }

        if (num3 > 0.04045)
        {
            num3 = Math.Pow((num3 + 0.055) / 1.055, 2.4);
        }
        else
        {
            num3 /= 12.92;
        }

        num *= 100.0;
        num2 *= 100.0;
        num3 *= 100.0;
        // Linear RGB is converted to XYZ on a 0 to 100 scale.
        double num4 = num * 0.4124 + num2 * 0.3576 + num3 * 0.1805;
        double num5 = num * 0.2126 + num2 * 0.7152 + num3 * 0.0722;
        double num6 = num * 0.0193 + num2 * 0.1192 + num3 * 0.9505;
        // Each component is divided by the D65 white, so pure white maps to 1, 1, 1.
        double num7 = num4 / 95.047;
        double num8 = num5 / 100.0;
        double num9 = num6 / 108.883;
        // Below 0.008856 a linear segment replaces the cube root, keeping the curve continuous
        // near black.
        if (num7 > 0.008856)
        {
            num7 = Math.Pow(num7, 1.0 / 3.0);
        }
        else
        {
            num7 = 7.787 * num7 + 16.0 / 116.0;
        }

        if (num8 > 0.008856)
        {
            num8 = Math.Pow(num8, 1.0 / 3.0);
        }
        else
        {
            num8 = 7.787 * num8 + 16.0 / 116.0;
        }

        if (num9 > 0.008856)
        {
            num9 = Math.Pow(num9, 1.0 / 3.0);
        }
        else
        {
            num9 = 7.787 * num9 + 16.0 / 116.0;
        }

        array[0] = (float)(116.0 * num8 - 16.0);
        array[1] = (float)(500.0 * (num7 - num8));
        array[2] = (float)(200.0 * (num8 - num9));
        return array;
    }

    /// <summary>
    /// This reverses the conversion above. Results outside the sRGB gamut are clipped to the 0 to
    /// 65535 range.
    /// </summary>
    public int[] CIELabToRGB(float[] CIELab)
    {
        int[] array = DicomUtilities.AllocateInts(3L);
        double num = (CIELab[0] + 16f) / 116f;
        double num2 = CIELab[1] / 500f + num;
        double num3 = num - CIELab[2] / 200f;
        // Y depends only on L*. The a* and b* values shift X and Z around it.
        double num5 = (Math.Pow(num, 3.0) > 0.008856) ? (Math.Pow(num, 3.0) * 100.0) : ((num - 16.0 / 116.0) / 7.787 * 100.0);
        double num4 = (Math.Pow(num2, 3.0) > 0.008856) ? (Math.Pow(num2, 3.0) * 95.047) : ((num2 - 16.0 / 116.0) / 7.787 * 95.047);
        double num6 = (Math.Pow(num3, 3.0) > 0.008856) ? (Math.Pow(num3, 3.0) * 108.883) : ((num3 - 16.0 / 116.0) / 7.787 * 108.883);
        double[] array2 = new double[3]
        {
            num4 / 100.0 * 3.2406 + num5 / 100.0 * -1.5372 + num6 / 100.0 * -0.4986,
            num4 / 100.0 * -0.9689 + num5 / 100.0 * 1.8758 + num6 / 100.0 * 0.0415,
            num4 / 100.0 * 0.0557 + num5 / 100.0 * -0.2040 + num6 / 100.0 * 1.0570
        };
        if (array2[0] > 0.0031308)
        {
            array2[0] = 1.055 * Math.Pow(array2[0], 0.4166666666666667) - 0.055;
        }
        else
        {
            array2[0] = 12.92 * array2[0];
        }

        if (array2[1] > 0.0031308)
        {
            array2[1] = 1.055 * Math.Pow(array2[1], 0.4166666666666667) - 0.055;
        }
        else
        {
            array2[1] = 12.92 * array2[1];
        }

        if (array2[2] > 0.0031308)
        {
            array2[2] = 1.055 * Math.Pow(array2[2], 0.4166666666666667) - 0.055;
        }
        else
        {
            array2[2] = 12.92 * array2[2];
        }

        // Lab values outside the gamut give channels below 0 or above 1. Clamping keeps the ushort
        // casts below within 0 to 65535.
        for (int i = 0; i < array2.Length; i++)
        {
            if (array2[i] < 0.0)
            {
                array2[i] = 0.0;
            }
            else if (array2[i] > 1.0)
            {
                array2[i] = 1.0;
            }
        }

        // The cast truncates rather than rounds, so 0.5 becomes 32767.
        array[0] = (ushort)(array2[0] * 65535.0);
        array[1] = (ushort)(array2[1] * 65535.0);
        array[2] = (ushort)(array2[2] * 65535.0);
        return array;
    }
}
