/*
 * Extension and helper methods that flatten WPF 3D and System.Drawing values into plain float, int
 * or byte arrays and rebuild them from float arrays, narrowing doubles to float on the way out.
 */
using System;
using System.Drawing;
using System.Windows.Media.Media3D;

internal static class GeometryConversions
{
    internal static float[] ToFloatArray(this Vector3D i_Vector)
    {
        return new float[] { (float)i_Vector.X, (float)i_Vector.Y, (float)i_Vector.Z };
    }

    internal static int[] ToIntArray(this Size i_Size)
    {
        return new int[] { i_Size.Width, i_Size.Height };
    }

    internal static float[] ToFloatArray(this PointF i_Point)
    {
        return new float[] { i_Point.X, i_Point.Y };
    }

    internal static float[] ToFloatArray(this Point3D i_Point)
    {
        return new float[] { (float)i_Point.X, (float)i_Point.Y, (float)i_Point.Z };
    }

    /// <summary>
    /// Gives 16 floats in row-major order; Matrix3D names the fourth row OffsetX, OffsetY, OffsetZ
    /// and M44, and ToMatrix3D reads them back in the same order.
    /// </summary>
    internal static float[] ToFloatArray(this Matrix3D i_Matrix)
    {
        return new float[] {(float)i_Matrix.M11, (float)i_Matrix.M12, (float)i_Matrix.M13, (float)i_Matrix.M14,
                  (float)i_Matrix.M21, (float)i_Matrix.M22, (float)i_Matrix.M23, (float)i_Matrix.M24,
                  (float)i_Matrix.M31, (float)i_Matrix.M32, (float)i_Matrix.M33, (float)i_Matrix.M34,
                  (float)i_Matrix.OffsetX, (float)i_Matrix.OffsetY, (float)i_Matrix.OffsetZ, (float)i_Matrix.M44};
    }

    internal static Byte[] ToRgbBytes(this Color i_Color)
    {
        return new Byte[] { i_Color.R, i_Color.G, i_Color.B };
    }

    /// <summary>
    /// Alpha is dropped, and each channel is divided by 255, so an R of 128 becomes about 0.502.
    /// </summary>
    internal static float[] ToNormalizedFloats(this Color i_Color)
    {
        var func = i_Color.ToRgbBytes();
        var res = new float[3];
        for (int i = 0; i < func.Length; i++)
        {
            res[i] = func[i] / 255f;
        }
        return res;
    }

    /// <summary>
    /// These builders read only the leading elements they need; extra elements are ignored, and
    /// shorter arrays throw IndexOutOfRangeException.
    /// </summary>
    internal static Point3D ToPoint3D(float[] i_Data)
    {
        return new Point3D(i_Data[0], i_Data[1], i_Data[2]);
    }

    internal static PointF ToPointF(float[] i_Data)
    {
        return new PointF(i_Data[0], i_Data[1]);
    }

    internal static SizeF ToSizeF(float[] i_Data)
    {
        return new SizeF(i_Data[0], i_Data[1]);
    }

    /// <summary>
    /// Indices 12 to 14 become the offsets, so a round trip through ToFloatArray keeps the matrix
    /// apart from float rounding.
    /// </summary>
    internal static Matrix3D ToMatrix3D(float[] i_Data)
    {
        return new Matrix3D(i_Data[0], i_Data[1], i_Data[2], i_Data[3],
                    i_Data[4], i_Data[5], i_Data[6], i_Data[7],
                    i_Data[8], i_Data[9], i_Data[10], i_Data[11],
                    i_Data[12], i_Data[13], i_Data[14], i_Data[15]);
    }
}
