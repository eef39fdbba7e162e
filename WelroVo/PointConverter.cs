/*
 * Extension and helper methods that flatten WPF 3D and GDI+ values into plain arrays and rebuild
 * them from arrays, narrowing doubles to float.
 */
using System.Windows.Media.Media3D;

internal static class PointConverter {
	internal static float[] Vector3DToArray(this Vector3D vector) {
		return new float[] {
			(float)vector.X,
			(float)vector.Y,
			(float)vector.Z
		};
	}

	internal static int[] SizeToArray(this System.Drawing.Size size) {

		return new int[] {
			size.Width,
			size.Height
		};
	}

	internal static float[] PointFToArray(this System.Drawing.PointF point) {

		return new float[] {
			point.X,
			point.Y
		};
	}

	internal static float[] Point3DToArray(this Point3D point) {

		return new float[] {
			(float)point.X,
			(float)point.Y,
			(float)point.Z
		};
	}

	/// <summary>
	/// Row by row, with OffsetX, OffsetY and OffsetZ in slots 12 to 14, which is the order
	/// ToMatrix3D reads, so a matrix round-trips apart from float precision.
	/// </summary>
	internal static float[] Matrix3DToArray(this Matrix3D matrix) {

		return new float[] {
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

	internal static byte[] ColorToBytes(this System.Drawing.Color color) {

		return new byte[] {
			color.R,
			color.G,
			color.B
		};
	}

	/// <summary>
	/// Alpha is dropped and each channel is scaled into 0 to 1, e.g. R = 51 gives 51 / 255 = 0.2.
	/// </summary>
	internal static float[] ColorToFloats(this System.Drawing.Color color) {
		byte[] rgb = ColorToBytes(color);
		float[] parm = new float[3];
		for(int i = 0; i < rgb.Length; i++) {
			parm[i] = rgb[i] / 255f;
		}

		return parm;
	}

	/// <summary>
	/// Needs at least three elements; extra ones are ignored and a shorter array throws
	/// IndexOutOfRangeException.
	/// </summary>
	internal static Point3D ToPoint3D(float[] values) {

		return new Point3D(values[0],
							values[1],
							values[2]);
	}

	/// <summary>
	/// Reads the first two elements; ToSizeF uses the same layout.
	/// </summary>
	internal static System.Drawing.PointF ToPointF(float[] values) {

		return new System.Drawing.PointF(values[0],
										values[1]);
	}

	internal static System.Drawing.SizeF ToSizeF(float[] values) {

		return new System.Drawing.SizeF(values[0],
										values[1]);
	}

	/// <summary>
	/// Expects the 16-value layout produced by Matrix3DToArray.
	/// </summary>
	internal static Matrix3D ToMatrix3D(float[] values) {

		return new Matrix3D(values[0],
							values[1],
							values[2],
							values[3],
							values[4],
							values[5],
							values[6],
							values[7],
							values[8],
							values[9],
							values[10],
							values[11],
							values[12],
							values[13],
							values[14],
							values[15]);
	}
}
