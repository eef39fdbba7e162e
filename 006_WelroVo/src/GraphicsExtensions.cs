/*
 * Converts System.Drawing and WPF Media3D values into their SharpDX counterparts so that code
 * built on GDI+ types can drive Direct2D and Direct3D drawing. Each method is a stateless
 * extension method; the pen helpers lock the pen while reading it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using SharpDX;
using SharpDX.Direct2D1;

using SdxDM3D = SharpDX.Matrix;
using Drawing2DPointF = System.Drawing.PointF;
using Drawing2DRectangle = System.Drawing.Rectangle;
using Drawing2DRectangleF = System.Drawing.RectangleF;

internal static class GraphicsExtensions
{
    public static Color4 ToColor4(this System.Drawing.Color color)
    {
        // Each byte channel is scaled to the 0 to 1 range, so 255 becomes 1.0 and 128 about 0.502.
        return new Color4(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);
    }

    public static SharpDX.Color ToColor(this System.Drawing.Color color)
    {
        // Unlike ToColor4, the channels stay as 0 to 255 bytes.
        return new SharpDX.Color(color.R, color.G, color.B, color.A);
    }

    public static SharpDX.Vector2 ToVector2(this Drawing2DPointF point)
    {
        return new SharpDX.Vector2(point.X, point.Y);
    }

    public static SharpDX.Rectangle ToRectangle(this Drawing2DRectangle rect)
    {
        return new SharpDX.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public static SharpDX.RectangleF ToRectangleF(this Drawing2DRectangleF rect)
    {
        return new SharpDX.RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public static SharpDX.Direct2D1.Brush ToBrush(this System.Drawing.Brush brush, RenderTarget target)
    {
        // A new Direct2D brush is created on the given target for every call; any brush other than
        // a SolidBrush throws.
        if ((brush as SolidBrush) != null)
            return new SolidColorBrush(target, (brush as SolidBrush).Color.ToColor4());

        throw new NotImplementedException("Only solid brushes supported in DX mode");
    }

    public static Vector3 ToVector3(this System.Windows.Media.Media3D.Vector3D vector)
    {
        return new Vector3(VectorExtensions.ToFloatArray(vector));
    }

    public static Vector4 ToVector4(this System.Windows.Media.Media3D.Vector3D vector)
    {
        // W is 0, so the vector is treated as a direction that a 4x4 translation does not move.
        return new Vector4(vector.ToVector3(), 0f);
    }

    public static Vector3 ToVector3FromPoint(this System.Windows.Media.Media3D.Point3D point)
    {
        return new Vector3(VectorExtensions.ToFloatArray(point));
    }

    public static SharpDX.Matrix ToMatrix(this System.Drawing.Drawing2D.Matrix matrix)
    {
        var elements = matrix.Elements;
        // GDI+ stores the matrix as m11, m12, m21, m22, dx, dy; dx and dy go into M41 and M42, the
        // translation row of a row-vector 4x4 matrix.
        var output = new SdxDM3D { M11 = elements[0], M12 = elements[1], M21 = elements[2], M22 = elements[3], M41 = elements[4], M42 = elements[5], M44 = 1 };
        return output;
    }

    public static float GetPenWidth(this Pen pen)
    {
        // A null pen and a zero-width pen both report a width of 1.
        if (pen == null) return 1.0f;
        // Locking the pen serializes this read with any other code that locks the same pen.
        lock (pen)
        {
            if (pen.Width == 0) return 1;
            return pen.Width;
        }
    }

    public static System.Drawing.Color GetPenColor(this Pen pen)
    {
        lock (pen)
        {
            return pen.Color;
        }
    }

    public static System.Drawing.Drawing2D.DashStyle GetDashStyle(this Pen pen)
    {
        lock (pen)
        {
            return pen.DashStyle;
        }
    }
}
