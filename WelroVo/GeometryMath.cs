using System;

/// <summary>
/// Vector, matrix and quaternion helpers for the CPU 3D renderers. Matrices are float[16] (or
/// float[9] for 3x3) in column-major order, so the translation sits in [12], [13] and [14].
/// Quaternions are float[4] with the scalar first: (w, x, y, z).
/// </summary>
internal static class GeometryMath
{
    internal static void SetIdentity4(float[] m)
    {
        // i % 5 == 0 hits 0, 5, 10 and 15, the diagonal of a 4x4.
        for (int i = 0; i < 16; i++)
            m[i] = (i % 5 == 0) ? 1f : 0f;
    }

    internal static float Dot3(float[] a, float[] b)
    {
        return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }

    internal static float Magnitude3(float[] v)
    {
        return (float)Math.Sqrt(Dot3(v, v));
    }

    internal static float Magnitude4(float x, float y, float z, float w)
    {
        return (float)Math.Sqrt(x * x + y * y + z * z + w * w);
    }

    internal static void Normalize3(float[] v)
    {
        // A zero vector divides by zero here and gives NaN components. SafeNormalize3 leaves such
        // a vector unchanged instead.
        float length = Magnitude3(v);
        v[0] /= length;
        v[1] /= length;
        v[2] /= length;
    }

    /// <summary>A zero vector is left as it is.</summary>
    internal static void SafeNormalize3(float[] v)
    {
        float length = Magnitude3(v);
        if (length > 0f)
        {
            v[0] /= length;
            v[1] /= length;
            v[2] /= length;
        }
    }

    internal static void Negate3(float[] v)
    {
        v[0] = -v[0];
        v[1] = -v[1];
        v[2] = -v[2];
    }

    /// <summary>result = a - b</summary>
    internal static void Subtract3(float[] result, float[] a, float[] b)
    {
        result[0] = a[0] - b[0];
        result[1] = a[1] - b[1];
        result[2] = a[2] - b[2];
    }

    /// <summary>result = a x b</summary>
    internal static void Cross3(float[] a, float[] b, float[] result)
    {
        // All three components are computed before any write, so result may be the same array as a
        // or b.
        float x = a[1] * b[2] - a[2] * b[1];
        float y = a[2] * b[0] - a[0] * b[2];
        float z = a[0] * b[1] - a[1] * b[0];
        result[0] = x;
        result[1] = y;
        result[2] = z;
    }

    /// <summary>result = m * v, for a 4-component v.</summary>
    internal static void TransformVector4(float[] m, float[] v, float[] result)
    {
        // v is read into locals first, so result may be v. It must not be m.
        float x = v[0], y = v[1], z = v[2], w = v[3];
        for (int i = 0; i < 4; i++)
            result[i] = m[i] * x + m[4 + i] * y + m[8 + i] * z + m[12 + i] * w;
    }

    /// <summary>result = a * b</summary>
    internal static void MultiplyMatrix4(float[] result, float[] a, float[] b)
    {
        // Building into a temporary lets result be the same array as a or b.
        float[] product = new float[16];
        for (int column = 0; column < 4; column++)
            for (int row = 0; row < 4; row++)
                product[column * 4 + row] = a[row] * b[column * 4] + a[4 + row] * b[column * 4 + 1]
                    + a[8 + row] * b[column * 4 + 2] + a[12 + row] * b[column * 4 + 3];
        Array.Copy(product, result, 16);
    }

    internal static void Transpose4(float[] m, float[] result)
    {
        // The temporary lets result be m.
        float[] transposed = new float[16];
        for (int column = 0; column < 4; column++)
            for (int row = 0; row < 4; row++)
                transposed[row * 4 + column] = m[column * 4 + row];
        Array.Copy(transposed, result, 16);
    }

    /// <summary>Gauss-Jordan inverse; a singular matrix gives the identity.</summary>
    internal static void Invert4(float[] m, float[] result)
    {
        Invert(m, result, 4);
    }

    internal static void Invert3(float[] m, float[] result)
    {
        Invert(m, result, 3);
    }

    private static void Invert(float[] m, float[] result, int n)
    {
        double[,] work = new double[n, 2 * n];
        for (int row = 0; row < n; row++)
        {
            for (int column = 0; column < n; column++)
                work[row, column] = m[column * n + row];
            work[row, n + row] = 1;
        }
        for (int column = 0; column < n; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < n; row++)
                if (Math.Abs(work[row, column]) > Math.Abs(work[pivot, column]))
                    pivot = row;
            // Only an exact zero pivot counts as singular; a nearly singular matrix is still
            // inverted. i % (n + 1) == 0 marks the diagonal: 0, 4, 8 for n = 3.
            if (work[pivot, column] == 0)
            {
                for (int i = 0; i < n * n; i++)
                    result[i] = (i % (n + 1) == 0) ? 1f : 0f;
                return;
            }
            // Swaps the row with the largest absolute entry into the pivot position. This keeps
            // the division below away from small divisors.
            for (int k = 0; k < 2 * n; k++)
            {
                double swap = work[column, k];
                work[column, k] = work[pivot, k];
                work[pivot, k] = swap;
            }
            double scale = work[column, column];
            for (int k = 0; k < 2 * n; k++)
                work[column, k] /= scale;
            for (int row = 0; row < n; row++)
            {
                if (row == column)
                    continue;
                double factor = work[row, column];
                for (int k = 0; k < 2 * n; k++)
                    work[row, k] -= factor * work[column, k];
            }
        }
        // The right half now holds the inverse and is written back in column-major order. m is
        // only read at the start, so result may be m.
        for (int row = 0; row < n; row++)
            for (int column = 0; column < n; column++)
                result[column * n + row] = (float)work[row, n + column];
    }

    /// <summary>Rotation of angle radians about axis.</summary>
    internal static void QuaternionFromAxisAngle(float[] axis, float angle, float[] q)
    {
        float length = Magnitude3(axis);
        // The axis need not be unit length, because the sine term is divided by its length. For
        // example, angle π about (0, 0, 2) gives q = (0, 0, 0, 1).
        float s = length > 0f ? (float)Math.Sin(angle / 2) / length : 0f;
        q[0] = (float)Math.Cos(angle / 2);
        q[1] = axis[0] * s;
        q[2] = axis[1] * s;
        q[3] = axis[2] * s;
    }

    /// <summary>result = a * b (Hamilton product).</summary>
    internal static void QuaternionMultiply(float[] a, float[] b, float[] result)
    {
        // The Hamilton product does not commute. Locals let result be the same array as a or b.
        float w = a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3];
        float x = a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2];
        float y = a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1];
        float z = a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0];
        result[0] = w;
        result[1] = x;
        result[2] = y;
        result[3] = z;
    }

    internal static void NormalizeQuaternion(float[] q)
    {
        float length = Magnitude4(q[0], q[1], q[2], q[3]);
        if (length > 0f)
        {
            for (int i = 0; i < 4; i++)
                q[i] /= length;
        }
    }

    /// <summary>Fills the 3x3 rotation matrix m (column-major) from the unit quaternion q.</summary>
    internal static void QuaternionToMatrix3(float[] m, float[] q)
    {
        // This is only a pure rotation when q has unit length. m[0..2] is the first column.
        float w = q[0], x = q[1], y = q[2], z = q[3];
        m[0] = 1 - 2 * (y * y + z * z);
        m[1] = 2 * (x * y + w * z);
        m[2] = 2 * (x * z - w * y);
        m[3] = 2 * (x * y - w * z);
        m[4] = 1 - 2 * (x * x + z * z);
        m[5] = 2 * (y * z + w * x);
        m[6] = 2 * (x * z + w * y);
        m[7] = 2 * (y * z - w * x);
        m[8] = 1 - 2 * (x * x + y * y);
    }

    /// <summary>Reads the rotation in the upper 3x3 block of the 4x4 matrix m into q.</summary>
    internal static void QuaternionFromMatrix(float[] q, float[] m)
    {
        // In column-major order m[1] is row 1, column 0, hence the name m10.
        float m00 = m[0], m10 = m[1], m20 = m[2];
        float m01 = m[4], m11 = m[5], m21 = m[6];
        float m02 = m[8], m12 = m[9], m22 = m[10];
        // Each branch divides by the largest of the trace and diagonal terms, which keeps s away
        // from zero. For the identity: trace 3, s = 4, q = (1, 0, 0, 0).
        float trace = m00 + m11 + m22;
        if (trace > 0f)
        {
            float s = (float)Math.Sqrt(trace + 1f) * 2f;
            q[0] = 0.25f * s;
            q[1] = (m21 - m12) / s;
            q[2] = (m02 - m20) / s;
            q[3] = (m10 - m01) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
            q[0] = (m21 - m12) / s;
            q[1] = 0.25f * s;
            q[2] = (m01 + m10) / s;
            q[3] = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
            q[0] = (m02 - m20) / s;
            q[1] = (m01 + m10) / s;
            q[2] = 0.25f * s;
            q[3] = (m12 + m21) / s;
        }
        else
        {
            float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
            q[0] = (m10 - m01) / s;
            q[1] = (m02 + m20) / s;
            q[2] = (m12 + m21) / s;
            q[3] = 0.25f * s;
        }
    }
}
