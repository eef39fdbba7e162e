/*
 * Extension methods turn System.Drawing and WPF 3D values into SharpDX colors, vectors,
 * rectangles, matrices and Direct2D brushes. They also read a pen's width, color and dash style
 * while holding a lock on the pen. Each conversion builds a new SharpDX value from the source's
 * fields and keeps no state.
 */
using System;

internal static class DrawingExtensions
{
    /// <summary>
    /// Channels are scaled from 0..255 bytes to 0..1 floats, so a red of 128 becomes about 0.502.
    /// </summary>
    public static SharpDX.Color4 ToColor4(this System.Drawing.Color color)
    {
        return new SharpDX.Color4(color.R / 255.0f,
                                  color.G / 255.0f,
                                  color.B / 255.0f,
                                  color.A / 255.0f);
    }

    public static SharpDX.Color ToColor(this System.Drawing.Color color)
    {
        return new SharpDX.Color(color.R,
                                 color.G,
                                 color.B,
                                 color.A);
    }

    public static SharpDX.Vector2 ToVector2(this System.Drawing.PointF point)
    {
        return new SharpDX.Vector2(point.X, point.Y);
    }

    public static SharpDX.Rectangle ToRectangle(this System.Drawing.Rectangle rect)
    {
        return new SharpDX.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
    }
    public static SharpDX.RectangleF ToRectangleF(this System.Drawing.RectangleF rect)
    {
        return new SharpDX.RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    /// <summary>
    /// Only a SolidBrush converts, and its color becomes a new Direct2D brush created on the given
    /// render target. Any other brush type throws NotImplementedException.
    /// </summary>
    public static SharpDX.Direct2D1.Brush ToDirect2DBrush(this System.Drawing.Brush brush, SharpDX.Direct2D1.RenderTarget renderTarget)
    {
        if (brush is System.Drawing.SolidBrush)
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget, (brush as System.Drawing.SolidBrush).Color.ToColor4());

        throw new NotImplementedException("Only solid brushes supported in DX mode");
    }

     public static SharpDX.Vector3 ToVector3(this System.Windows.Media.Media3D.Vector3D vector)
    {
         return new SharpDX.Vector3(GeometryConversions.ToFloatArray(vector));
    }

    /// <summary>
    /// W is set to 0, so a 4x4 transform treats the result as a direction and does not apply
    /// translation.
    /// </summary>
    public static SharpDX.Vector4 ToVector4(this System.Windows.Media.Media3D.Vector3D vector)
    {
        return new SharpDX.Vector4(vector.ToVector3(), 0.0f);
    }

    public static SharpDX.Vector3 ToVector3(this System.Windows.Media.Media3D.Point3D point)
    {
        return new SharpDX.Vector3(GeometryConversions.ToFloatArray(point));
    }

    /// <summary>
    /// Elements holds the 2D affine matrix in the order m11, m12, m21, m22, dx, dy. These fill the
    /// upper-left 2x2 block and the translation row (M41, M42), the Z row is left at zero, and M44
    /// is 1. For example, a translation by (10, 20) gives M41 = 10 and M42 = 20.
    /// </summary>
    public static SharpDX.Matrix ToMatrix(this System.Drawing.Drawing2D.Matrix matrix)
    {
        var elements = matrix.Elements;
        return new SharpDX.Matrix(elements[0], elements[1], 0, 0, elements[2], elements[3], 0, 0, 0, 0, 0, 0, elements[4], elements[5], 0, 1);
    }

    /// <summary>
    /// A null pen and a pen of width 0 both yield 1.0f; any other width is returned as it is.
    /// </summary>
    public static float GetPenWidth(this System.Drawing.Pen pen)
    {
        var width = 1.0f;

        if (pen != null)
            lock (pen)
            {
                if (pen.Width != 0) width = pen.Width;
            }

        return width;
    }


     /// <summary>
     /// The color is read inside a lock on the pen, the same lock GetPenWidth and GetDashStyle
     /// take.
     /// </summary>
     public static System.Drawing.Color GetPenColor(this System.Drawing.Pen pen)
    {
        var color = default(System.Drawing.Color);

        lock (pen)
            {
                color = pen.Color;
            }

        return color;
    }

    public static System.Drawing.Drawing2D.DashStyle GetDashStyle(this System.Drawing.Pen pen)
    {
        var dashStyle = default(System.Drawing.Drawing2D.DashStyle);

        lock (pen)
            {
                dashStyle = pen.DashStyle;
            }

        return dashStyle;
    }
}
