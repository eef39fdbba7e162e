/*
 * Holds a list of texture-backed rectangles and bridges GDI+, WPF and SharpDX types for Direct2D
 * and Direct3D drawing. RenderItemList pairs each TextureWrapper with its placement, reports the
 * first item's texture format and the extent of all placements, and disposes every handle when it
 * is disposed. GraphicsExtensions converts rectangles, colours, vectors, matrices, brushes and pen
 * properties into their SharpDX forms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using Brush = SharpDX.Direct2D1.Brush;
using Color = System.Drawing.Color;
using Matrix = System.Drawing.Drawing2D.Matrix;
using PathGeometry = SharpDX.Direct2D1.PathGeometry;
using Point = SharpDX.Point;
using RectangleF = System.Drawing.RectangleF;

internal class RenderItemList : List<RectangleHandle>, IDisposable
{
    private bool disposed = false;
    private static readonly object syncRoot = new object();

    /// <summary>
    /// Reads the format of the first item only, so an empty list throws; the wrapper from GetInner
    /// is disposed once the description is copied.
    /// </summary>
    public Texture2DDescription TextureDescription
    {
        get
        {
            using (var texture = this[0].GetInner()) return texture.Description;
        }
    }

    /// <summary>
    /// Extent of the union of all bounds. For example, bounds (0,0,10,10) and (20,5,10,10) give
    /// left 0, right 30, top 0, bottom 15, so the size is 30x15. An empty list throws from Min.
    /// </summary>
    public System.Drawing.Size BoundsSize
    {
        get
        {
            var left = this.Select(x => x.Bounds.Left).Min();
            var right = this.Select(x => x.Bounds.Right).Max();
            var top = this.Select(x => x.Bounds.Top).Min();
            var bottom = this.Select(x => x.Bounds.Bottom).Max();
            return new System.Drawing.Size(right-left, bottom-top);
        }
    }

    /// <summary>
    /// True only when no item reports IsEmpty, so an empty list counts as clear.
    /// </summary>
    public bool IsClear
    {
        get
        {
            using (var enumerator = GetEnumerator())
            {
                bool hasBitmap = false;
                while (enumerator.MoveNext())
                {
                    var current = enumerator.Current;
                    hasBitmap |= current.IsEmpty;
                }
                return !hasBitmap;
            }
        }
    }

    public void Dispose()
    {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposed flag makes repeat calls do nothing. Items stay in the list after their handles
    /// are disposed.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if (disposed) return;
        using (var enumerator = GetEnumerator())
            while (enumerator.MoveNext())
                enumerator.Current.Dispose();
        disposed = true;
    }

    public void AddItem(TextureWrapper path, System.Drawing.Rectangle location)
    {
        // syncRoot is static, so this lock is shared by every RenderItemList, not just this one.
        lock (syncRoot)
        {
            Add(new RectangleHandle(path, location));
        }
    }

    public RenderItemList Clone()
    {
        RectangleHandle tempPath;
        TextureWrapper newPath;
        RenderItemList clone = new RenderItemList();
        using (var enumerator = GetEnumerator())
            while (enumerator.MoveNext())
            {
                tempPath = enumerator.Current;
                newPath = tempPath.GetInner();

                // The wrapper from GetInner is disposed right after the new handle is built from
                // it. Bounds are copied as they are.
                using (newPath)
                {
                    clone.AddItem(newPath, tempPath.Bounds);
                }
            }
        return clone;
    }

    public TextureWrapper GetSurface(int index)
    {
        // A single-item list returns that item for any index. Otherwise the index must be in
        // range.
        if (Count == 1) return this[0].GetInner();
        return this[index].GetInner();
    }
}

static internal class GraphicsExtensions
{
    /// <summary>
    /// RawRectangleF takes edges, not a size: Rectangle(10,20,30,40) becomes left 10, top 20, right
    /// 40, bottom 60.
    /// </summary>
    public static SharpDX.Mathematics.Interop.RawRectangleF ToRawRectangleF(this System.Drawing.Rectangle rect)
    {
        return new SharpDX.Mathematics.Interop.RawRectangleF(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    public static SharpDX.Mathematics.Interop.RawRectangleF ToRawRectangleF(this System.Drawing.RectangleF rect)
    {
        return new SharpDX.Mathematics.Interop.RawRectangleF(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    public static SharpDX.Mathematics.Interop.RawRectangle ToRawRectangle(this System.Drawing.Rectangle rect)
    {
        return new SharpDX.Mathematics.Interop.RawRectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    /// <summary>
    /// SharpDX.RectangleF keeps x, y, width and height, so (10,20,30,40) stays (10,20,30,40).
    /// </summary>
    public static SharpDX.RectangleF ToRectangleF(this System.Drawing.Rectangle rect)
    {
        return new SharpDX.RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public static SharpDX.Rectangle ToRectangle(this System.Drawing.Rectangle rect)
    {
        return new SharpDX.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public static SharpDX.Color4 ToColor4(this System.Drawing.Color color)
    {
        // Maps each 0–255 channel to 0–1, for example 255 to 1.0 and 51 to 0.2.
        return new SharpDX.Color4(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);
    }

    public static SharpDX.Vector2 ToVector2(this PointF point)
    {
        return new SharpDX.Vector2(point.X, point.Y);
    }

    /// <summary>
    /// Elements holds m11, m12, m21, m22, dx and dy. The 2D linear part fills the top-left 2x2 and
    /// the offset goes into the fourth row. The third row and column stay zero, so any z input is
    /// dropped.
    /// </summary>
    public static SharpDX.Matrix ToMatrix(this System.Drawing.Drawing2D.Matrix matrix)
    {
        var elements = matrix.Elements;
        return new SharpDX.Matrix(elements[0],elements[1], 0, 0,
                                elements[2], elements[3], 0, 0,
                                0, 0, 0, 0,
                                elements[4], elements[5], 0, 1);
    }

    /// <summary>
    /// Only SolidBrush is converted; any other brush throws. The caller owns the returned Direct2D
    /// brush.
    /// </summary>
    public static Brush ToBrush(this System.Drawing.Brush theBrush, RenderTarget renderTarget2D)
    {
        if (theBrush is System.Drawing.SolidBrush)
        {
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget2D, (theBrush as System.Drawing.SolidBrush).Color.ToColor4());
        }
        throw new NotImplementedException("Only solid brushes supported in DX mode");
    }

    public static SharpDX.Color ToColor(this System.Drawing.Color theColor)
    {
        return new SharpDX.Color(theColor.R, theColor.G, theColor.B, theColor.A);
    }

    /// <summary>
    /// Keeps only the top-left corner of the rectangle.
    /// </summary>
    public static RawVector2 ToRawVector2(this System.Drawing.RectangleF theRect)
    {
        return new RawVector2(theRect.X, theRect.Y);
    }

    public static SharpDX.Vector3 ToVector3(this System.Windows.Media.Media3D.Vector3D vec)
    {
        return new SharpDX.Vector3(PointConverter.Vector3DToArray(vec));
    }

    public static SharpDX.Vector3 ToVector3(this System.Windows.Media.Media3D.Point3D vec)
    {
        return new SharpDX.Vector3(PointConverter.Point3DToArray(vec));
    }

    public static SharpDX.Vector4 ToVector4(this System.Windows.Media.Media3D.Vector3D vec)
    {
        // w is 0, so a 4x4 transform does not apply its translation to this vector.
        return new SharpDX.Vector4(vec.ToVector3(), 0f);
    }

    public static float PenWidth(this System.Drawing.Pen pen)
    {
        // A null pen or a zero width both give a width of 1.
        if (pen == null) return 1;
        lock (pen)
        {
            return pen.Width == 0 ? 1 : pen.Width;
        }
    }

    public static Color PenColor(this System.Drawing.Pen pen)
    {
        // Locks on the pen so reads of one pen are serialized. A null pen makes the lock throw.
        lock (pen)
        {
            return pen.Color;
        }
    }

    public static System.Drawing.Drawing2D.DashStyle PenDashStyle(this System.Drawing.Pen pen)
    {
        lock (pen)
        {
            return pen.DashStyle;
        }
    }

    public static float[] PenDashPattern(this System.Drawing.Pen pen)
    {
        lock (pen)
        {
            return pen.DashPattern;
        }
    }
}
