/*
 * Converts WPF 3D and System.Drawing value types to flat float, int or byte arrays, and converts
 * float arrays back. Each To*Array method allocates a new array. The reverse methods read fixed
 * indexes and throw if the array is too short.
 */
using System.Windows.Media.Media3D;
using System.Drawing;

internal static class GeometryExtensions
{
    internal static float[] ToFloatArray(this Vector3D u)
    {
        return new float[] { (float)u.X, (float)u.Y, (float)u.Z };
    }
    internal static int[] ToIntArray(this Size u)
    {
        return new int[] { u.Width, u.Height };
    }
    internal static float[] ToFloatArray(this PointF u)
    {
        return new float[] { u.X, u.Y };
    }
    internal static float[] ToFloatArray(this Point3D u)
    {
        return new float[] { (float)u.X, (float)u.Y, (float)u.Z };
    }
    internal static float[] ToFloatArray(this Matrix3D u)
    {
        // Row-major order puts OffsetX, OffsetY and OffsetZ in slots 12 to 14, which is the same
        // layout ToMatrix3D reads back. A round trip therefore keeps the matrix except for
        // double-to-float rounding.
        return new float[] { 
	(float)u.M11,(float)u.M12,(float)u.M13,(float)u.M14,
	(float)u.M21,(float)u.M22,(float)u.M23,(float)u.M24,
	(float)u.M31,(float)u.M32,(float)u.M33,(float)u.M34,
	(float)u.OffsetX,(float)u.OffsetY,(float)u.OffsetZ,(float)u.M44 };
    }

    internal static byte[] ToByteArray(this Color color)
    {
        // Alpha is dropped, so only three channels come out.
        return new byte[] { color.R, color.G, color.B };
    }

    internal static float[] ToFloatArray(this Color u)
    {
        var rgb = u.ToByteArray();
        var rgb_f = new float[3];
        for (int i = 0; i < rgb.Length; i++)
        {
            // Scales each channel into the range 0 to 1. For example, 128 becomes about 0.502 and
            // 255 becomes 1.0.
            rgb_f[i] = ((float)rgb[i]) / 255.0f;
        }
        return rgb_f;
    }

    internal static Point3D ToPoint3D(float[] vec)
    {
        // Only the first three elements are read, and any extra elements are ignored.
        return new Point3D(vec[0], vec[1], vec[2]);
    }

    internal static PointF ToPointF(float[] vec)
    {
        return new PointF(vec[0], vec[1]);
    }
    internal static SizeF ToSizeF(float[] vec)
    {
        return new SizeF(vec[0], vec[1]);
    }
    internal static Matrix3D ToMatrix3D(float[] arrayF)
    {
        return new Matrix3D(
            arrayF[0], arrayF[1], arrayF[2], arrayF[3],
            arrayF[4], arrayF[5], arrayF[6], arrayF[7],
            arrayF[8], arrayF[9], arrayF[10], arrayF[11],
            arrayF[12], arrayF[13], arrayF[14], arrayF[15]);
    }
}
