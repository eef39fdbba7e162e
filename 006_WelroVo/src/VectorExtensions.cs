/// <summary>
/// Converts geometry and colour values to and from flat number arrays, narrowing doubles to float
/// on the way out and widening them back on the way in.
/// </summary>
internal static class VectorExtensions
{
	internal static float[] ToFloatArray(this System.Windows.Media.Media3D.Vector3D vector)
	{
		return new float[]
		{
			(float)vector.X,
			(float)vector.Y,
			(float)vector.Z
		};
	}

	internal static int[] ToIntArray(this System.Drawing.Size size)
	{
		return new int[]
		{
			size.Width,
			size.Height
		};
	}

	internal static float[] ToFloatArray(this System.Drawing.PointF point)
	{
		return new float[]
		{
			point.X,
			point.Y
		};
	}

	internal static float[] ToFloatArray(this System.Windows.Media.Media3D.Point3D point)
	{
		return new float[]
		{
			(float)point.X,
			(float)point.Y,
			(float)point.Z
		};
	}

	/// <summary>
	/// Order is row by row, with OffsetX, OffsetY and OffsetZ in the fourth row before M44,
	/// matching the argument order ToMatrix3D passes to the Matrix3D constructor.
	/// </summary>
	internal static float[] ToFloatArray(this System.Windows.Media.Media3D.Matrix3D matrix)
	{
		return new float[]
		{
			(float)matrix.M11,
			(float)matrix.M12,
			(float)matrix.M13,
			(float)matrix.M14,
			(float)matrix.M21,
			(float)matrix.M22,
			(float)matrix.M23,
			(float)matrix.M24,
			(float)matrix.M31,
			(float)matrix.M32,
			(float)matrix.M33,
			(float)matrix.M34,
			(float)matrix.OffsetX,
			(float)matrix.OffsetY,
			(float)matrix.OffsetZ,
			(float)matrix.M44
		};
	}

	internal static byte[] ToByteArray(this System.Drawing.Color color)
	{
		// Alpha is dropped; only red, green and blue are kept.
		return new byte[]
		{
			color.R,
			color.G,
			color.B
		};
	}

	internal static float[] ToNormalizedFloats(this System.Drawing.Color color)
	{
		float[] array = new float[3];
		byte[] array2 = color.ToByteArray();
		for (int i = 0; i < array2.Length; i++)
		{
			// Maps each channel from 0..255 to 0..1, e.g. 255 becomes 1.0 and 51 becomes 0.2.
			array[i] = (float)array2[i] / 255f;
		}
		return array;
	}

	internal static System.Windows.Media.Media3D.Point3D ToPoint3D(float[] values)
	{
		// Needs at least three elements or indexing throws; extra elements are ignored.
		return new System.Windows.Media.Media3D.Point3D((double)values[0], (double)values[1], (double)values[2]);
	}

	internal static System.Drawing.PointF ToPointF(float[] values)
	{
		return new System.Drawing.PointF(values[0], values[1]);
	}

	internal static System.Drawing.SizeF ToSizeF(float[] values)
	{
		return new System.Drawing.SizeF(values[0], values[1]);
	}

	internal static System.Windows.Media.Media3D.Matrix3D ToMatrix3D(float[] values)
	{
		// Requires sixteen elements in the same order ToFloatArray(Matrix3D) writes them, so the
		// two round-trip apart from float precision.
		return new System.Windows.Media.Media3D.Matrix3D((double)values[0], (double)values[1], (double)values[2], (double)values[3], (double)values[4], (double)values[5], (double)values[6], (double)values[7], (double)values[8], (double)values[9], (double)values[10], (double)values[11], (double)values[12], (double)values[13], (double)values[14], (double)values[15]);
	}
}
