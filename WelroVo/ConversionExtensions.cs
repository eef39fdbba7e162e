using System.Drawing;
using System.Windows.Media.Media3D;

/// <summary>
/// Array layouts follow the members of each type, X before Y before Z and Width before Height, and
/// the FloatsTo methods read values back in that same order.
/// </summary>
internal static class ConversionExtensions
{
	/// <summary>Converts the vector to an array.</summary>
	/// <param name="vector">The vector.</param>
	/// <returns>A <see cref="!:float[]" />.</returns>
	internal static float[] Vector3DToFloats(this Vector3D vector)
	{
		return new float[]
		{
			(float)vector.X,
			(float)vector.Y,
			(float)vector.Z
		};
	}

	/// <summary>Converts the size to an array.</summary>
	/// <param name="size">The size.</param>
	/// <returns>A <see cref="!:int[]" />.</returns>
	internal static int[] SizeToInts(this Size size)
	{
		return new int[]
		{
			size.Width,
			size.Height
		};
	}

	/// <summary>Converts the point to an array.</summary>
	/// <param name="point">The point.</param>
	/// <returns>A <see cref="!:float[]" />.</returns>
	internal static float[] PointFToFloats(this PointF point)
	{
		return new float[]
		{
			point.X,
			point.Y
		};
	}

	/// <summary>Converts the point to an array.</summary>
	/// <param name="point">The point.</param>
	/// <returns>A <see cref="!:float[]" />.</returns>
	internal static float[] Point3DToFloats(this Point3D point)
	{
		return new float[]
		{
			(float)point.X,
			(float)point.Y,
			(float)point.Z
		};
	}

	/// <summary>Converts the matrix to an array.</summary>
	/// <param name="matrix">The matrix.</param>
	/// <returns>A <see cref="!:float[]" />.</returns>
	internal static float[] Matrix3DToFloats(this Matrix3D matrix)
	{
		// Row-major, with OffsetX, OffsetY and OffsetZ taking the M41 to M43 slots, so elements 12
		// to 14 hold the translation; FloatsToMatrix3D takes the same 16-value order back.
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

	/// <summary>Converts the color to an array of its components.</summary>
	/// <param name="color">The color.</param>
	/// <returns>A <see cref="!:byte[]" />.</returns>
	internal static byte[] ColorToBytes(this Color color)
	{
		// Alpha is dropped; only R, G and B are returned.
		return new byte[]
		{
			color.R,
			color.G,
			color.B
		};
	}

	/// <summary>Converts the color to an array of components between 0 and 1.</summary>
	/// <param name="color">The color.</param>
	/// <returns>A <see cref="!:float[]" />.</returns>
	internal static float[] ColorToFloats(this Color color)
	{
		byte[] colorBytes = ColorToBytes(color);
		float[] array = new float[3];
		for (int i = 0; i < colorBytes.Length; i++)
		{
			// Scales each byte to the range 0 to 1; for example 255 gives 1.0 and 51 gives 0.2.
			array[i] = colorBytes[i] / 255f;
		}
		return array;
	}

	/// <summary>Converts to point.</summary>
	/// <param name="values">The values.</param>
	/// <returns>A Point3D.</returns>
	internal static Point3D FloatsToPoint3D(float[] values)
	{
		// Needs at least three values; extra values are ignored.
		return new Point3D(values[0], values[1], values[2]);
	}

	/// <summary>Converts to point.</summary>
	/// <param name="values">The values.</param>
	/// <returns>A Point.</returns>
	internal static PointF FloatsToPointF(float[] values)
	{
		return new PointF(values[0], values[1]);
	}

	/// <summary>Converts to size.</summary>
	/// <param name="values">The values.</param>
	/// <returns>A SizeF.</returns>
	internal static SizeF FloatsToSizeF(float[] values)
	{
		return new SizeF(values[0], values[1]);
	}

	/// <summary>Converts to matrix3 d.</summary>
	/// <param name="values">The values.</param>
	/// <returns>A Matrix3D.</returns>
	internal static Matrix3D FloatsToMatrix3D(float[] values)
	{
		// Needs at least 16 values in the order written by Matrix3DToFloats.
		return new Matrix3D(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9], values[10], values[11], values[12], values[13], values[14], values[15]);
	}
}
