/*
 * Extension helpers for System.Drawing matrices, plus two disposable scopes that hold a data set's
 * SyncLock. The rectangle transforms map the location as a point and the size as a vector, then
 * build the result through DicomUtilities, normalizing it in the public variants. Each lock scope
 * acquires in its constructor and releases in Dispose, so it is meant for a using block.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;

internal static class MatrixExtensions {
	public static bool IsVerticalDominant(this Matrix matrix) {
		// Compares the magnitudes of M12 and M11; a 90° rotation gives M11 = 0 and M12 = 1, so it
		// returns true.
		return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
	}
	public static Matrix CloneMatrix(this Matrix matrix, bool copy) {
		return matrix.Clone();
	}
	public static SizeF TransformAbsoluteSize(this Matrix matrix, SizeF size) {
		// Rotations and flips can make components negative; a 90° rotation maps (4, 2) to (-2, 4),
		// reported here as (2, 4).
		SizeF floatTransformedSize = matrix.TransformSize(size);
		return new SizeF(Math.Abs(floatTransformedSize.Width), Math.Abs(floatTransformedSize.Height));
	}
	public static Rectangle TransformRectangle(this Matrix matrix, Rectangle source) {
		return matrix.TransformRectangleInternal(source, true);
	}
	public static Rectangle TransformRectangleInternal(this Matrix matrix, Rectangle source, bool normalize) {
		Rectangle rectangle = default(Rectangle);
		Point[] array = new Point[] { source.Location };
		matrix.TransformPoints(array);
		Point[] array2 = new Point[] { DicomUtilities.ToPoint(source.Size) };
		// TransformVectors ignores translation, so under Translate(10, 0) location (1, 1) becomes
		// (11, 1) while size (3, 2) stays (3, 2).
		matrix.TransformVectors(array2);
		rectangle = DicomUtilities.CreateRectangle(array[0], DicomUtilities.ToSize(array2[0]));
		if (normalize) {
			rectangle = DicomUtilities.Normalize(rectangle);
		}
		return rectangle;
	}
	public static RectangleF TransformRectangleF(this Matrix matrix, RectangleF source) {
		return matrix.TransformRectangleFInternal(source, true);
	}
	public static RectangleF TransformRectangleFInternal(this Matrix matrix, RectangleF source, bool normalize) {
		RectangleF result = default(RectangleF);
		PointF[] array = new PointF[] { source.Location };
		matrix.TransformPoints(array);
		PointF[] array2 = new PointF[] { DicomUtilities.ToPointF(source.Size) };
		matrix.TransformVectors(array2);
		result = DicomUtilities.CreateRectangle(array[0], DicomUtilities.ToSizeF(array2[0]));
		if (!normalize) {
			return result;
		}
		result = DicomUtilities.Normalize(result);
		return result;
	}
	public static Matrix InvertedCopy(this Matrix matrix) {
		// Inverts a clone so the caller's matrix is left unchanged.
		Matrix transform = matrix.CloneMatrix(true);
		transform.Invert();
		return transform;
	}
	public static PointF TransformPoint(this Matrix matrix, PointF point) {
		PointF[] array = new PointF[] { point };
		matrix.TransformPoints(array);
		return array[0];
	}
	public static SizeF TransformSize(this Matrix matrix, SizeF size) {
		PointF[] array = new PointF[] { new PointF(size.Width, size.Height) };
		matrix.TransformVectors(array);
		return new SizeF(array[0].X, array[0].Y);
	}
}
internal class ReaderLockScope : IDisposable {
	private ReaderWriterLock lockObject;
	internal ReaderLockScope(DicomDataSet dataSet) {
		this.lockObject = dataSet.SyncLock;
		// A timeout of -1 waits indefinitely. ReaderWriterLock is thread-affine, so Dispose must
		// run on the acquiring thread.
		this.lockObject.AcquireReaderLock(-1);
	}
	public void Dispose() {
		this.lockObject.ReleaseReaderLock();
	}
}
internal class WriterLockScope : IDisposable {
	private ReaderWriterLock lockObject;
	internal WriterLockScope(DicomDataSet dataSet) {
		this.lockObject = dataSet.SyncLock;
		this.lockObject.AcquireWriterLock(-1);
	}
	public void Dispose() {
		this.lockObject.ReleaseWriterLock();
	}
}
