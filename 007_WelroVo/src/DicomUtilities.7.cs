/*
 * Geometry helpers for System.Drawing types: they convert between points, sizes and rectangles,
 * mirror rectangles, rotate points, and map rectangles and point arrays through a GDI+ Matrix by
 * way of SharpDX vector math. TransformRectangle rounds the float result of TransformRectangleF,
 * which moves the corners in place through TransformPoints2 and then takes their min and max with
 * selectors cached in PointYExtractor. Beside the geometry sit a 1-based frame-number check, a
 * size-banded cache of weakly held large arrays guarded by its own lock, a fixed-seed number
 * generator, and small classes whose methods serve as delegates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http.Headers;
using WelroVo;

internal static partial class DicomUtilities
{
	/// <summary>
	/// Passes both X values first and then both Y values to the four-float overload.
	/// </summary>
	public static float Distance(PointF A_0, PointF A_1)
	{
		return DicomUtilities.Distance(A_0.X, A_1.X, A_0.Y, A_1.Y);
	}

	/// <summary>
	/// Maps each edge through (x, y) -&gt; (cx + cy - y, cx + cy - x), a mirror across the line x +
	/// y = cx + cy, so width and height trade places. Example: rect (0,0,4,2) about (2,1) gives
	/// left 1, top -1, right 3, bottom 3, a 2-by-4 rectangle.
	/// </summary>
	internal static RectangleF ReflectRectangle(RectangleF A_0, PointF A_1)
	{
		float top = A_1.Y + (A_1.X - A_0.Right);
		float bottom = A_1.Y + (A_1.X - A_0.Left);
		float left = A_1.X + (A_1.Y - A_0.Bottom);
		float right = A_1.X + (A_1.Y - A_0.Top);
		return new RectangleF(left, top, right - left, bottom - top);
	}

	internal static RectangleF ToRectangle(PointF A_0, SizeF A_1)
	{
		return new RectangleF(A_0.X, A_0.Y, A_1.Width, A_1.Height);
	}

	internal static Size ToTruncatedSize(RectangleF A_0)
	{
		return global::System.Drawing.Size.Truncate(A_0.Size);
	}

	/// <summary>
	/// Mirrors the rectangle about the point GetCenter returns for it, so it keeps that point but
	/// has its width and height swapped.
	/// </summary>
	internal static RectangleF CenterRectangle(RectangleF A_0)
	{
		return DicomUtilities.ReflectRectangle(A_0, DicomUtilities.GetCenter(A_0));
	}

	public static Point ToPoint(Size A_0)
	{
		return new Point(A_0.Width, A_0.Height);
	}

	public static PointF ToPointF(SizeF A_0)
	{
		return new PointF(A_0.Width, A_0.Height);
	}

	public static Size ToSize(Point A_0)
	{
		return new Size(A_0.X, A_0.Y);
	}

	public static SizeF ToSizeF(PointF A_0)
	{
		return new SizeF(A_0.X, A_0.Y);
	}

	public static Size RectangleSize(Rectangle A_0)
	{
		return new Size(A_0.Width, A_0.Height);
	}

	/// <summary>
	/// The corners are transformed in floats and only the final bounds are rounded, so rounding
	/// error does not build up per corner.
	/// </summary>
	public static Rectangle TransformRectangle(this Matrix A_0, Rectangle A_1)
	{
		return Rectangle.Round(DicomUtilities.TransformRectangleF(A_0, A_1));
	}

	/// <summary>
	/// Takes the axis-aligned bounds of the transformed corners, so a rotated rectangle yields the
	/// box that encloses it. The selector delegates are built on first use and kept in static
	/// fields for later calls.
	/// </summary>
	public static RectangleF TransformRectangleF(this Matrix A_0, RectangleF A_1)
	{
		PointF[] array = DicomUtilities.ToCorners(A_1);
		DicomUtilities.TransformPoints2(A_0, array);
		return RectangleF.FromLTRB(
			Enumerable.Min<PointF>(array, PointYExtractor.MinXSelector ?? (PointYExtractor.MinXSelector = new Func<PointF, float>(PointYExtractor.Instance.GetX))),
			Enumerable.Min<PointF>(array, PointYExtractor.MinYSelector ?? (PointYExtractor.MinYSelector = new Func<PointF, float>(PointYExtractor.Instance.GetY2))),
			Enumerable.Max<PointF>(array, PointYExtractor.MaxXSelector ?? (PointYExtractor.MaxXSelector = new Func<PointF, float>(PointYExtractor.Instance.ReadX))),
			Enumerable.Max<PointF>(array, PointYExtractor.MaxYSelector ?? (PointYExtractor.MaxYSelector = new Func<PointF, float>(PointYExtractor.Instance.GetY))));
	}

	/// <summary>
	/// Overwrites the caller's array in place. A null array is ignored, and the matrix is converted
	/// once before the loop rather than once per point.
	/// </summary>
	internal static void TransformPoints2(this Matrix A_0, PointF[] A_1)
	{
		if (A_1 == null)
		{
			return;
		}
		SharpDX.Matrix matrix = VectorConverter.a(A_0);
		for (int i = 0; i < A_1.Length; i++)
		{
			SharpDX.Vector2 vector = (SharpDX.Vector2)SharpDX.Vector2.Transform(VectorConverter.a(A_1[i]), matrix);
			A_1[i] = new PointF(vector.X, vector.Y);
		}
	}

	public static Pen CreatePen(Color A_0, int A_1)
	{
		return new Pen(A_0, (float)A_1);
	}

	/// <summary>
	/// Rotates A_0 about A_1 by A_2 degrees: x' = cx + dx cos + dy sin, y' = cy - dx sin + dy cos.
	/// Example: (1,0) about (0,0) by 90 gives about (0,-1).
	/// </summary>
	public static PointF RotatePoint(this PointF A_0, PointF A_1, float A_2)
	{
		SharpDX.Vector2 vector = VectorConverter.a(PointF.Subtract(A_0, new SizeF(A_1)));
		vector.Length();
		double num = (double)(A_1.X + (A_0.X - A_1.X) * Math.Cos((double)DicomUtilities.DegreesToRadians((double)A_2)) + (A_0.Y - A_1.Y) * Math.Sin((double)DicomUtilities.DegreesToRadians((double)A_2)));
		float num2 = (float)((double)A_1.Y - (double)(A_0.X - A_1.X) * Math.Sin((double)DicomUtilities.DegreesToRadians((double)A_2)) + (double)(A_0.Y - A_1.Y) * Math.Cos((double)DicomUtilities.DegreesToRadians((double)A_2)));
		return new PointF((float)num, num2);
	}

	/// <summary>
	/// Compares |M12| with |M11|. For a pure rotation these are sin and cos, so the result is true
	/// when the angle is nearer 90 or 270 than 0 or 180.
	/// </summary>
	public static bool IsMostlyVertical(Matrix A_0)
	{
		return Math.Abs(A_0.Elements[1]) > Math.Abs(A_0.Elements[0]);
	}

	/// <summary>
	/// Frame numbers are 1-based, so valid values run from 1 through FrameCount inclusive. Zero,
	/// negatives and anything past the count throw.
	/// </summary>
	internal static void ValidateFrameNumber(int A_0, DicomDataSet A_1)
	{
		if (A_0 < 1 || A_0 > A_1.FrameCount)
		{
			throw new DicomException((DicomDataCodec)null, 82);
		}
	}

	/// <summary>
	/// A NaN input fails both comparisons and is returned unchanged.
	/// </summary>
	internal static float Clamp01(float A_0)
	{
		if (A_0 > 1f)
		{
			return 1f;
		}
		if (A_0 < 0f)
		{
			A_0 = 0f;
		}
		return A_0;
	}

	static DicomUtilities()
	{
		DicomUtilities.xd = new object();
		DicomUtilities.cachedLock = new object();
		DicomUtilities.CacheLock = new object();
	}

	internal class ExceptionHolder
	{
		public Exception Error;
	}

	/// <summary>
	/// GetLength reads Bytes directly, so a null array passed to the constructor fails at that
	/// call.
	/// </summary>
	internal class ByteArrayStream : BaseCode
	{
		internal byte[] Bytes;

		public ByteArrayStream(byte[] A_0)
		{
			this.Bytes = A_0;
		}

		public override int GetLength()
		{
			return this.Bytes.Length;
		}
	}

	/// <summary>
	/// Each instance holds one array only through a WeakReference, so the garbage collector can
	/// still reclaim it. CachedLength reports 0 once the array has been collected.
	/// </summary>
	internal class WeakArrayCache<T0>
	{
		private static readonly List<WeakArrayCache<T0>> entries;

		private static readonly object syncRoot;

		private WeakReference reference;

		private int CachedLength
		{
			get
			{
				T0[] array = this.reference.Target as T0[];
				if (array == null)
				{
					return 0;
				}
				return array.Length;
			}
		}

		/// <summary>
		/// Arrays under 1024 elements are not tracked. An array already in the list, compared by
		/// reference, is not added twice.
		/// </summary>
		public static void Track(T0[] A_0)
		{
			if (A_0.Length < 1024)
			{
				return;
			}
			lock (WeakArrayCache<T0>.syncRoot)
			{
				foreach (WeakArrayCache<T0> entry in WeakArrayCache<T0>.entries)
				{
					if (entry.reference.Target == A_0)
					{
						return;
					}
				}
				WeakArrayCache<T0>.entries.Add(new WeakArrayCache<T0>
				{
					reference = new WeakReference(A_0)
				});
			}
		}

		public static T0[] RentArray(long A_0)
		{
			SizeRange range = new SizeRange();
			range.Min = A_0;
			// Checked before taking the lock, so an empty cache returns null without waiting for
			// it.
			if (WeakArrayCache<T0>.entries.Count == 0)
			{
				return null;
			}
			// Accepts lengths in [n, 2n). Example: n = 1500 with tracked lengths 1600, 2048 and
			// 4096 matches only 1600 and 2048, and 1600 is chosen.
			range.Max = range.Min * 2L;
			lock (WeakArrayCache<T0>.syncRoot)
			{
				IEnumerable<WeakArrayCache<T0>> candidates = WeakArrayCache<T0>.entries.Where(new Func<WeakArrayCache<T0>, bool>(range.Matches));
				if (!candidates.Any<WeakArrayCache<T0>>())
				{
					return null;
				}
				Func<WeakArrayCache<T0>, int> sortKey = LengthKeys.SortKey ?? (LengthKeys.SortKey = new Func<WeakArrayCache<T0>, int>(LengthKeys.Instance.ReadLength));
				WeakArrayCache<T0> entry = candidates.OrderBy(sortKey).First<WeakArrayCache<T0>>();
				// The chosen entry leaves the list, so the same array is not handed out twice. The
				// Target read below can still be null if the array was collected after matching.
				WeakArrayCache<T0>.entries.Remove(entry);
				return entry.reference.Target as T0[];
			}
		}

		static WeakArrayCache()
		{
			WeakArrayCache<T0>.entries = new List<WeakArrayCache<T0>>();
			WeakArrayCache<T0>.syncRoot = new object();
		}

		private sealed class SizeRange
		{
			public long Min;

			public long Max;

			internal bool Matches(WeakArrayCache<T0> A_0)
			{
				if (A_0.CachedLength < this.Min)
				{
					return false;
				}
				return A_0.CachedLength < this.Max;
			}
		}

		[Serializable]
		internal sealed class LengthKeys
		{
			public static readonly WeakArrayCache<T0>.LengthKeys Instance;

			public static Func<WeakArrayCache<T0>, int> SortKey;

			static LengthKeys()
			{
				WeakArrayCache<T0>.LengthKeys.Instance = new WeakArrayCache<T0>.LengthKeys();
			}

			internal int ReadLength(WeakArrayCache<T0> A_0)
			{
				return A_0.CachedLength;
			}
		}
	}

	/// <summary>
	/// Four state words are shifted and XORed on each call. The seeds are fixed, so every new
	/// instance yields the same sequence.
	/// </summary>
	internal class KeyStream
	{
		private uint x = 27765142u;

		private uint y = 1971625u;

		private uint z = 176524u;

		private uint w = 15122907u;

		public uint NextValue()
		{
			uint num = this.x;
			num ^= num << 11;
			this.x = this.y;
			this.y = this.z;
			this.z = this.w;
			this.w = this.w ^ (this.w >> 19) ^ num ^ (num >> 8);
			return this.w;
		}
	}

	private sealed class MediaParameterFilter
	{
		public string HeaderName;

		/// <summary>
		/// Uses string ==, so the header name must match exactly, including case.
		/// </summary>
		internal bool MatchesName(NameValueHeaderValue A_0)
		{
			return A_0.Name == this.HeaderName;
		}
	}

	/// <summary>
	/// Wraps a delegate so that Apply can be passed as a method group where a Func&lt;PointF,
	/// PointF&gt; is expected.
	/// </summary>
	private sealed class PointTransform
	{
		public Func<PointF, PointF> Transform;

		internal PointF Apply(PointF A_0)
		{
			return this.Transform(A_0);
		}
	}

	[Serializable]
	private sealed partial class PointYExtractor
	{
		public static readonly DicomUtilities.PointYExtractor Instance;

		/// <summary>
		/// Filled lazily by TransformRectangleF. GetX and ReadX both return X and serve the min and
		/// max selectors separately.
		/// </summary>
		public static Func<PointF, float> MinXSelector;

		public static Func<PointF, float> MinYSelector;

		public static Func<PointF, float> MaxXSelector;

		public static Func<PointF, float> MaxYSelector;

		static PointYExtractor()
		{
			DicomUtilities.PointYExtractor.Instance = new DicomUtilities.PointYExtractor();
		}

		internal float GetX(PointF A_0)
		{
			return A_0.X;
		}

		internal float GetY2(PointF A_0)
		{
			return A_0.Y;
		}

		internal float ReadX(PointF A_0)
		{
			return A_0.X;
		}
	}
}
