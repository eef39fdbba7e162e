/*
 * Wraps a System.Drawing Graphics behind IDrawingSurface, writes profiling lines to LogWriter, and
 * gives AE titles trimmed, value-based equality. GraphicsContext forwards drawing, clipping and
 * transform calls to the Graphics it is given, and keeps a stack of saved states so that each
 * Restore undoes the latest Save. ProfileTimer measures all times against one shared stopwatch
 * started when the class is first used. Its methods that take a timer return at once on null,
 * which is what Start returns when profiling is off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
#pragma warning disable 0169 
namespace WelroVo 
{
class GraphicsContext : IDrawingSurface, IDisposable 
{
	private readonly Graphics graphics;
	/// <summary>
	/// Save pushes and Restore pops, so calls must pair; a Restore with no matching Save pops an
	/// empty stack, which throws InvalidOperationException.
	/// </summary>
	private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();
	internal GraphicsContext(Graphics graphics) 
	{
		this.graphics = graphics;
	}
	public void Save() 
	{
		this.states.Push(this.graphics.Save());
	}
	public void Restore() 
	{
		this.graphics.Restore(this.states.Pop());
	}
	public void Dispose() 
	{
		this.graphics.Dispose();
	}
	public void DrawString(string text, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format) 
	{
		this.graphics.DrawString(text, font, brush, layoutRectangle, format);
	}
	public void DrawRectangle(Pen pen, RectangleF rectangle) 
	{
		this.graphics.DrawRectangle(pen, rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
	}
	public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) 
	{
		this.graphics.DrawLine(pen, x1, y1, x2, y2);
	}
	public void DrawPolyline(Pen pen, List<PointF> points) 
	{
		// DrawLines joins each point to the next, so n points give n-1 segments.
		this.graphics.DrawLines(pen, points.ToArray());
	}
	public RectangleF MeasureRegion(Region region) 
	{
		return region.GetBounds(this.graphics);
	}
	/// <summary>
	/// Draws a straight segment from start to end, not a curve.
	/// </summary>
	public void DrawCurve(Pen pen, PointF start, PointF end) 
	{
		this.graphics.DrawLine(pen, start, end);
	}
	/// <summary>
	/// Appends a rotation of angle degrees about point. Graphics.Transform returns a copy, so the
	/// changed matrix has to be assigned back to take effect.
	/// </summary>
	public void Scale(float angle, PointF point) 
	{
		Matrix matrix = this.graphics.Transform;
		matrix.RotateAt(angle, point, MatrixOrder.Append);
		this.graphics.Transform = matrix;
	}
	public RectangleF GetClipBounds() 
	{
		return this.graphics.VisibleClipBounds;
	}
	/// <summary>
	/// The default order is Prepend, so the given matrix acts on points before the current
	/// transform; MultiplyTransform below appends it instead.
	/// </summary>
	public void ApplyTransform(Matrix matrix) 
	{
		this.graphics.MultiplyTransform(matrix);
	}
	public void MultiplyTransform(Matrix matrix) 
	{
		this.graphics.MultiplyTransform(matrix, MatrixOrder.Append);
	}
	/// <summary>
	/// Only the first measured region is used, and its scan rectangles are merged into one bounding
	/// box. For example, scans (0,0,10,5) and (0,5,6,5) give left 0, top 0, right 10, bottom 10.
	/// </summary>
	public RectangleF MeasureString(string text, Font font, RectangleF layoutRectangle, StringFormat format) 
	{
		RectangleF[] rectangleFs = this.graphics.MeasureCharacterRanges(text, font, layoutRectangle, format)[0].GetRegionScans(new Matrix());
		if (!rectangleFs.Any<RectangleF>()) 
		{
			return new RectangleF();
		}
		return RectangleF.FromLTRB(rectangleFs.Min<RectangleF>((RectangleF r) => r.Left), rectangleFs.Min<RectangleF>((RectangleF r) => r.Top), rectangleFs.Max<RectangleF>((RectangleF r) => r.Right), rectangleFs.Max<RectangleF>((RectangleF r) => r.Bottom));
	}
	public void FillRectangle(Brush brush, RectangleF rectangle) 
	{
		this.graphics.FillRectangle(brush, rectangle);
	}
	/// <summary>
	/// Paths must come from GetPath, because ToGraphicsPath casts them to PathBuilder.
	/// </summary>
	public void FillPath(Brush brush, GraphicsPath2 path) 
	{
		this.graphics.FillPath(brush, this.ToGraphicsPath(path));
	}
	public void BufferFactory(Pen pen, GraphicsPath2 path) 
	{
		this.graphics.DrawPath(pen, this.ToGraphicsPath(path));
	}
	public void IntersectClip(Rectangle rectangle) 
	{
		using (Region region = new Region(rectangle)) 
		{
			// IntersectClip copies the region, so it can be disposed when the using block ends.
			this.graphics.IntersectClip(region);
		}
	}
	public void SetCompositingMode(CompositingMode mode) 
	{
		this.graphics.CompositingMode = mode;
	}
	/// <summary>
	/// The source rectangle is the image's full size, shifted by sourceOffset, and is drawn at
	/// destination in pixel units. For a 100x50 image with offset (10,0), the source becomes
	/// (10,0,100,50).
	/// </summary>
	public void DrawImagePoints(Image image, PointF destination, PointF sourceOffset) 
	{
		RectangleF rectangleF = new RectangleF(PointF.Empty, image.Size);
		rectangleF.Offset(sourceOffset);
		this.graphics.DrawImage(image, destination.X, destination.Y, rectangleF, GraphicsUnit.Pixel);
	}
	public void DrawImageRect(Image image, RectangleF rectangle) 
	{
		this.graphics.DrawImage(image, rectangle);
	}
	public GraphicsPath2 GetPath() 
	{
		return new PathBuilder();
	}
	public void ResetClip() 
	{
	}
	/// <summary>
	/// The Graphics returns a copy, so changing this matrix leaves the surface unchanged.
	/// </summary>
	public Matrix GetTransform() 
	{
		return this.graphics.Transform;
	}
	private GraphicsPath ToGraphicsPath(GraphicsPath2 path) 
	{
		return (path as PathBuilder).GetPath();
	}
}
}

namespace WelroVo 
{
class ProfileTimer 
{
	/// <summary>
	/// Every time in this class is an offset from this single stopwatch.
	/// </summary>
	private static readonly Stopwatch clock;
	private readonly ProcessThread thread;
	private string name;
	private readonly TimeSpan startProcessorTime;
	private TimeSpan startTime;
	private readonly TimeSpan startUserTime;
	private ProfileTimer() 
	{
	}
	/// <summary>
	/// Gives elapsed milliseconds to one decimal and the managed thread id, such as "1234.5 :7: ".
	/// </summary>
	private static string Prefix() 
	{
		return string.Concat(ProfileTimer.clock.Elapsed.TotalMilliseconds.ToString("F1"), " :", Thread.CurrentThread.ManagedThreadId, ": ");
	}
	/// <summary>
	/// Returns null without logging when L_PROFILE is disabled.
	/// </summary>
	internal static ProfileTimer Start(string name) 
	{
		if (LogWriter.IsEnabled(LogLevel.L_PROFILE)) 
		{
			ProfileTimer timer = new ProfileTimer()
			{
				name = name,
				startTime = ProfileTimer.clock.Elapsed
			};
			LogWriter.LogMessage(null, LogLevel.L_PROFILE, ProfileTimer.Prefix() + "Start: " + name);
			return timer;
		}
		return null;
	}
	/// <summary>
	/// Logs the time since startTime, or since the last LogProgress, and does not reset it.
	/// </summary>
	internal static void Stop(ProfileTimer timer, string note) 
	{
		string str;
		TimeSpan totalProcessorTime;
		TimeSpan userProcessorTime;
		if (timer == null) 
		{
			return;
		}
		str = string.Concat(new string[] { "Note : (", note, ") ", timer.name, "  = ", (ProfileTimer.clock.Elapsed - timer.startTime).TotalMilliseconds.ToString("F1"), " ms" });
		// Total and user processor milliseconds are appended only when a thread is set.
		if (timer.thread != null) 
		{
			totalProcessorTime = timer.thread.TotalProcessorTime;
			userProcessorTime = timer.thread.UserProcessorTime;
			str = string.Concat(new object[] { str, "(", (int)(totalProcessorTime - timer.startProcessorTime).TotalMilliseconds, "/", (int)(userProcessorTime - timer.startUserTime).TotalMilliseconds, ")" });
		}
		LogWriter.LogMessage(null, LogLevel.L_PROFILE, string.Concat(ProfileTimer.Prefix(), str));
	}
	internal static void LogProgress(ProfileTimer timer) 
	{
		string str;
		double totalMilliseconds;
		TimeSpan totalProcessorTime;
		TimeSpan userProcessorTime;
		if (timer == null) 
		{
			return;
		}
		totalMilliseconds = (ProfileTimer.clock.Elapsed - timer.startTime).TotalMilliseconds;
		// Intervals over 50 ms get a line of asterisks logged before them.
		if (totalMilliseconds > 50) 
		{
			LogWriter.LogMessage(null, LogLevel.L_PROFILE, ProfileTimer.Prefix() + "*********");
		}
		str = string.Concat(new string[] { "End  : ", timer.name, "  = ", totalMilliseconds.ToString("F1"), " ms" });
		if (timer.thread != null) 
		{
			totalProcessorTime = timer.thread.TotalProcessorTime;
			userProcessorTime = timer.thread.UserProcessorTime;
			str = string.Concat(new object[] { str, "(", (int)(totalProcessorTime - timer.startProcessorTime).TotalMilliseconds, "/", (int)(userProcessorTime - timer.startUserTime).TotalMilliseconds, ")" });
		}
		LogWriter.LogMessage(null, LogLevel.L_PROFILE, ProfileTimer.Prefix() + str);
		// Restarts the interval, so if a timer started at 100 ms is logged at 180 ms, it reports
		// 80 ms and the next call measures from 180.
		timer.startTime = ProfileTimer.clock.Elapsed;
	}
	internal static void Mark(ProfileTimer timer, string note) 
	{
		if (timer == null) 
		{
			return;
		}
		// The note stays in the name, so repeated marks pile up, as in "load (a) (b)".
		timer.name = string.Concat(timer.name, " (", note, ")");
		ProfileTimer.LogProgress(timer);
	}
	internal static void LogMessage(string message) 
	{
		LogWriter.LogMessage(null, LogLevel.L_PROFILE, string.Concat(ProfileTimer.Prefix(), message));
	}
	static ProfileTimer() 
	{
		ProfileTimer.clock = Stopwatch.StartNew();
	}
}
}

namespace WelroVo
{
class AeTitle
{
	private readonly string value;
	private AeTitle(string value)
	{
		// Leading and trailing padding characters are removed, so titles that differ only in
		// padding are equal; null is kept as null.
		this.value = (value == null ? null : value.Trim(DicomAttribute.PaddingChars));
	}
	public uint Length
	{
		get
		{
			// Requires a non-null value.
			return (uint)this.value.Length;
		}
	}
	public static explicit operator string(AeTitle title)
	{
		return title.value;
	}
	public static implicit operator AeTitle(UID uid)
	{
		return new AeTitle((string)uid);
	}
	public static implicit operator AeTitle(string value)
	{
		return new AeTitle(value);
	}
	/// <summary>
	/// Both operands are dereferenced, so neither may be a null AeTitle.
	/// </summary>
	public static bool operator ==(AeTitle left, AeTitle right)
	{
		return left.value == right.value;
	}
	public static bool operator !=(AeTitle left, AeTitle right)
	{
		return left.value != right.value;
	}
	/// <summary>
	/// The string side is not trimmed, so it must match the trimmed value exactly.
	/// </summary>
	public static bool operator ==(AeTitle left, string right)
	{
		return left.value == right;
	}
	public static bool operator !=(AeTitle left, string right)
	{
		return left.value != right;
	}
	public override bool Equals(object obj)
	{
		AeTitle other = obj as AeTitle;
		return !AeTitle.IsNull(other) && other.value == this.value;
	}
	public override int GetHashCode()
	{
		return this.value.GetHashCode();
	}
	/// <summary>
	/// Uses object.Equals rather than the overloaded ==, which would dereference a null title.
	/// </summary>
	public static bool IsNull(AeTitle title)
	{
		return object.Equals(title, null);
	}
	public override string ToString()
	{
		// Known UIDs show their registered name in parentheses after the value.
		if (WelroVo.DicomGlobal.uidNames.ContainsKey(this.value))
		{
			return this.value + " (" + WelroVo.DicomGlobal.uidNames[this.value] + ")";
		}
		return this.value;
	}
}
}
