/*
 * Declares internal data shapes with no behaviour of their own: a layout record built from SharpDX
 * color and vector types, two enums, a set of integer status constants, a change-notification
 * interface and a disposable drawing-surface interface.
 */
using System;
using SharpDX;
using WelroVo;

/// <summary>
/// ImageLayout is a mutable struct, so assignment copies it and changing a copy's fields leaves the
/// original unchanged.
/// </summary>
internal struct ImageLayout
{
    public Color4 BackgroundColor;
    public int Index, Count, Stride;
    public float Scale;
    public int Flags, Mode;
    public Vector2 Offset;
}

internal enum ContextNegotiationPhase
{
    /// <summary>
    /// Values start at zero, so a default-initialized ContextNegotiationPhase field reads as None2.
    /// </summary>
    None2 = 0,
    Basic = 1,
    Extended = 2,
}

internal struct ErrorCodes
{
    internal const int Ok = 0;
    internal const int Warning = 1;
    internal const int Failure = 2;
    /// <summary>
    /// Timeout is 0xA, decimal 10, rather than 3, so these codes do not form a contiguous range.
    /// </summary>
    internal const int Timeout = 0xA;
}

internal enum OptionCode
{
    /// <summary>
    /// The members are sparse, and the trailing comments give each value in hexadecimal; casting an
    /// arbitrary int can yield a value with no named member.
    /// </summary>
    Code16 = 16, // 0x00000010
    Code32 = 32, // 0x00000020
    Code33 = 33, // 0x00000021
    Code48 = 48, // 0x00000030
    Code64 = 64, // 0x00000040
    Code80 = 80, // 0x00000050
    Code81 = 81, // 0x00000051
    Code82 = 82, // 0x00000052
    Code84 = 84, // 0x00000054
    Code85 = 85, // 0x00000055
    Code86 = 86, // 0x00000056
    Code88 = 88, // 0x00000058
    Code89 = 89, // 0x00000059
}
internal interface ISetObserver
{
    void OnChange(object source, string name, DicomDataSet dataSet, bool flag);
}
/// <summary>
/// Because it extends IDisposable, every implementation must provide Dispose, so a canvas can be
/// used in a using block.
/// </summary>
internal interface IGraphicsCanvas : IDisposable
{
    void Flush();
    void AddRectangle2(System.Drawing.RectangleF rectangle);
    void FillPolygon(System.Drawing.PointF[] points, float width);
    void DrawPolygon(System.Drawing.PointF[] points, float width);
    void DrawPolyline(System.Drawing.PointF[] points, bool closed);
    System.Drawing.RectangleF GetBounds2();
    void DrawString(string text, System.Drawing.FontFamily fontFamily, int style, float size, System.Drawing.Rectangle layout, System.Drawing.StringFormat format);
    System.Drawing.PointF[] GetPoints();
    void FillRectangle(System.Drawing.RectangleF rectangle);
    void DrawRectangle(System.Drawing.RectangleF rectangle);
    void DrawRoundedRect(System.Drawing.RectangleF rectangle, float radiusX, float radiusY);
    void ApplyTransform(System.Drawing.Drawing2D.Matrix matrix);
}
