/*
 * Declares internal enums, integer constant holders, one plain data struct and interfaces, none
 * with logic, so each member's meaning lies in its value and in the code that reads it. Several
 * types give two names to one value, and the [Flags] enums hold members equal to combinations of
 * others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal enum Ordering
{
    First2 = 0,
    Second = 1,
    Third = 2,
}

internal struct FrameFlags
{
    internal const int Zero = 0;
    internal const int One = 1;
    internal const int Two = 2;
    internal const int Ten = 10;
}

/// <summary>
/// Assignment and by-value passing copy every field, so setting X on a copy leaves the original
/// region unchanged.
/// </summary>
internal struct PixelRegion
{
    public SharpDX.Color4 Color;
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public int Depth;
    public int Tag;
    public SharpDX.Vector2 Origin;
}

internal enum Alignment2
{
    Left = 0,
    Center = 1,
    Right = 2,
    Justify = 3,
}

/// <summary>
/// Values skip ranges (16, then 32, 33, 48 and so on) and none is zero, so default(MarkerCode) and
/// casts such as 17 give valid values with no name, for which Enum.IsDefined returns false.
/// </summary>
internal enum MarkerCode
{
    Sof0 = 16,
    Sof1 = 32,
    Sof2 = 33,
    Sof3 = 48,
    Dht = 64,
    Dac = 80,
    Rst0 = 81,
    Rst1 = 82,
    Soi = 84,
    Eoi = 85,
    Sos = 86,
    Dqt = 88,
}

/// <summary>
/// The pass over a value: Default reads, Small writes, Medium only measures, Large writes the
/// whole value. Default2 and Alternate2 are Small and Large under the names the pixel readers use.
/// </summary>
internal enum ScanMode
{
    Default = 0,
    Small = 1,
    Medium = 2,
    Large = 3,
    /// <summary>
    /// Default2 and Alternate2 are the values 1 and 3, so either name matches Small or Large, and
    /// ToString may print either alias.
    /// </summary>
    Default2 = Small,
    Alternate2 = Large,
}

[Flags]
internal enum ComponentFlags
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    /// <summary>
    /// All is 65535, the low sixteen bits, while the named flags cover only the low eight, so value
    /// &amp; All keeps bits 256 to 32768 that no member names.
    /// </summary>
    All = 65535,
}

/// <summary>
/// Implementers must be disposed by their owner; Save and Restore take no argument, so any saved
/// drawing state is kept inside the implementation.
/// </summary>
internal interface IDrawingSurface : IDisposable
{
    void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format);
    void DrawRectangle(Pen pen, RectangleF rect);
    void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
    void DrawPolyline(Pen pen, List<PointF> points);
    RectangleF MeasureRegion(Region region);
    void DrawCurve(Pen pen, PointF start, PointF end);
    Matrix GetTransform();
    void Scale(float factor, PointF centre);
    RectangleF GetClipBounds();
    void SetTransform(Matrix matrix);
    void MultiplyTransform(Matrix matrix);
    RectangleF MeasureString(string text, Font font, RectangleF layout, StringFormat format);
    void FillRectangle(Brush brush, RectangleF rect);
    void FillPath(Brush brush, IRenderTarget path);
    void BufferFactory(Pen pen, IRenderTarget path);
    void IntersectClip(Rectangle rect);
    void ResetClip();
    void SetCompositingMode(CompositingMode mode);
    void DrawImagePoints(Image image, PointF first, PointF second);
    void DrawImageRect(Image image, RectangleF rect);
    void Save();
    void Restore();
    IRenderTarget GetPath();
}

/// <summary>
/// Several names share a value (Size2 and Size2Alt are both 2, and four names are 5), so two of
/// them as case labels in one switch give a duplicate-label compile error.
/// </summary>
internal struct BufferSizes
{
    internal const int Size0 = 0;
    internal const int Size1 = 1;
    internal const int Size2 = 2;
    internal const int Size2Alt = 2;
    internal const int Size3 = 3;
    internal const int Size4 = 4;
    internal const int Size4Alt = 4;
    internal const int Size5 = 5;
    internal const int Size5Alt = 5;
    internal const int Size5Second = 5;
    internal const int Size5Third = 5;
    internal const int Size6 = 6;
    internal const int Size7 = 7;
    internal const int Size8 = 8;
    internal const int Size10 = 10;
    internal const int Size10Alt = 10;
}

internal enum StepKind
{
    Step0 = 0,
    Step1 = 1,
    Step2 = 2,
    Step3 = 3,
    Step4 = 4,
    Step5 = 5,
    Step6 = 6,
    Step7 = 7,
    Step8 = 8,
}

internal enum Choice
{
    Choice0 = 0,
    Choice1 = 1,
    Choice2 = 2,
}

internal enum Toggle
{
    Off = 0,
    On = 1,
}

internal enum Switch
{
    Disabled = 0,
    Enabled = 1,
}

internal enum Rank
{
    Rank0 = 0,
    Rank1 = 1,
    Rank2 = 2,
    Rank3 = 3,
}

[Flags]
internal enum Permissions
{
    NoPermission = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// ReadWrite equals Read | Write, so HasFlag(ReadWrite) is true only when both bits are set;
    /// HasFlag(NoPermission) is true for any value because its mask is zero.
    /// </summary>
    ReadWrite = 3,
}

internal enum Mode2
{
    ModeA = 0,
    ModeB = 1,
    ModeC = 2,
}

internal enum Polarity
{
    Negative = 0,
    Positive = 1,
}

/// <summary>
/// Medium and High are the JPIP message header kinds that carry a class, and a class and a
/// codestream number.
/// </summary>
internal enum Direction
{
    Forward = 0,
    Backward = 1,
    Medium = 2,
    High = 3,
}

internal interface IIndexedCollection<T0>
{
    T0[] GetItem(int index);
    void SetItems(T0[] items);
}

internal interface IFlagged
{
    bool IsFlagged();
    int GetCount();
    int GetLimit();
}

internal enum Stage
{
    StageA = 0,
    StageB = 1,
    StageC = 2,
    StageD = 3,
}

internal enum Tier
{
    TierA = 0,
    TierB = 1,
    TierC = 2,
}

internal enum Flag
{
    FlagOff = 0,
    FlagOn = 1,
}

internal enum Gate
{
    GateClosed = 0,
    GateOpen = 1,
}

/// <summary>
/// JPIP data-bin classes, numbered as the class id halved: Zero precincts, One tile headers, Two
/// tiles, Three the main header, Four metadata.
/// </summary>
internal enum Level2
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
}

[Flags]
internal enum Options2
{
    OptionNone = 0,
    OptionOne = 1,
    OptionTwo = 2,
    OptionThree = 3,
}

/// <summary>
/// How a JPEG 2000 codestream is read: First from a whole file, Second from JPIP data bins;
/// Reversible2 is Second under the name the code-block table uses.
/// </summary>
internal enum Kind
{
    First = 0,
    Second = 1,
    Reversible2 = Second,
}

internal enum Sequence
{
    SeqA = 0,
    SeqB = 1,
    SeqC = 2,
    SeqD = 3,
}

internal enum Grade
{
    GradeA = 0,
    GradeB = 1,
    GradeC = 2,
}

internal enum Toggle2
{
    Unset = 0,
    Set = 1,
}

[Flags]
internal enum Masks
{
    MaskNone = 0,
    MaskOne = 1,
    MaskTwo = 2,
    MaskThree = 3,
    /// <summary>
    /// MaskFour is the only single bit above MaskThree, so 7 is MaskThree with MaskFour, and
    /// MaskThree already means MaskOne and MaskTwo together.
    /// </summary>
    MaskFour = 4,
}

internal enum Steps
{
    Step0Alt = 0,
    Step1Alt = 1,
    Step2Alt = 2,
    Step3Alt = 3,
    Step4Alt = 4,
    Step5Alt = 5,
    Step6Alt = 6,
}

/// <summary>
/// IList already extends ICollection and IEnumerable, so naming them again adds no members;
/// implementers supply the IList members plus GetItemValue.
/// </summary>
internal interface IPropertyList : IList, ICollection, IEnumerable
{
    object GetItemValue();
}

/// <summary>
/// Values run without gaps from 0 to 41, but go by value rather than name: Code22 holds 2 and
/// Code222 holds 22.
/// </summary>
internal enum Code2
{
    Code0 = 0,
    Code1 = 1,
    Code22 = 2,
    Code3 = 3,
    Code4 = 4,
    Code5 = 5,
    Code6 = 6,
    Code7 = 7,
    Code8 = 8,
    Code9 = 9,
    Code10 = 10,
    Code11 = 11,
    Code12 = 12,
    Code13 = 13,
    Code14 = 14,
    Code15 = 15,
    Code16 = 16,
    Code17 = 17,
    Code18 = 18,
    Code19 = 19,
    Code20 = 20,
    Code21 = 21,
    Code222 = 22,
    Code23 = 23,
    Code24 = 24,
    Code25 = 25,
    Code26 = 26,
    Code27 = 27,
    Code28 = 28,
    Code29 = 29,
    Code30 = 30,
    Code31 = 31,
    Code32 = 32,
    Code33 = 33,
    Code34 = 34,
    Code35 = 35,
    Code36 = 36,
    Code37 = 37,
    Code38 = 38,
    Code39 = 39,
    Code40 = 40,
    Code41 = 41,
}

internal enum Phase2
{
    Phase2A = 0,
    Phase2B = 1,
    Phase2C = 2,
    Phase2D = 3,
}

/// <summary>
/// Lane, Phase2, Sequence and Stage all hold 0 to 3, yet enum types don't convert to one another
/// implicitly, so moving a value between them needs an explicit cast.
/// </summary>
internal enum Lane
{
    LaneA = 0,
    LaneB = 1,
    LaneC = 2,
    LaneD = 3,
}
