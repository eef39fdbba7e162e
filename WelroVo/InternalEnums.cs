/*
 * Internal enumerations and one constant-holder struct, all in the global namespace and so visible
 * across the assembly without a using directive. Most number their members from 0 in order. The
 * exceptions, where values are flags, skip numbers or start above zero, are noted on each type;
 * this matters because default(T) is always 0.
 */
using System;

internal enum ByteOrderKind
{
    LittleEndian = 0,
    BigEndian = 1,
    Native = 2,
}

internal enum PixelFormatKind
{
    Grey = 0,
    Rgb = 1,
    Palette = 2,
}

internal enum ToggleState
{
    Off = 0,
    On = 1,
}

internal enum ValidationState
{
    Invalid = 0,
    Valid = 1,
}

internal enum ProcessingStage
{
    Start = 0,
    Middle = 1,
    End = 2,
}

/// <summary>
/// Both = 3 is First | Second, so a Both value passes a HasFlag test for either.
/// </summary>
[Flags]
internal enum ReadOptions
{
    None = 0,
    First = 1,
    Second = 2,
    Both = 3,
}

internal enum ConversionKind
{
    None = 0,
    Widen = 1,
    Narrow = 2,
}

internal enum CompressionLevel
{
    None = 0,
    Fast = 1,
    Normal = 2,
    Best = 3,
}

internal enum TransferMode
{
    Copy = 0,
    Move = 1,
    Reference = 2,
}

internal enum SearchOrder
{
    Forward = 0,
    Backward = 1,
}

/// <summary>
/// ShiftControl = 3 is Shift | Control; other combinations such as Shift | Alt (5) have no named
/// member and ToString prints them as their parts.
/// </summary>
[Flags]
internal enum ModifierFlags
{
    None = 0,
    Shift = 1,
    Control = 2,
    ShiftControl = 3,
    Alt = 4,
}

internal enum ImageOrientation
{
    Unknown = 0,
    Normal = 1,
    Rotate90 = 2,
    Rotate180 = 3,
    Rotate270 = 4,
    FlipHorizontal = 5,
    FlipVertical = 6,
}

/// <summary>
/// Kind0 to Kind41 are 42 members whose values equal their suffix numbers.
/// </summary>
internal enum ElementKind
{
    Kind0 = 0,
    Kind1 = 1,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
    Kind6 = 6,
    Kind7 = 7,
    Kind8 = 8,
    Kind9 = 9,
    Kind10 = 10,
    Kind11 = 11,
    Kind12 = 12,
    Kind13 = 13,
    Kind14 = 14,
    Kind15 = 15,
    Kind16 = 16,
    Kind17 = 17,
    Kind18 = 18,
    Kind19 = 19,
    Kind20 = 20,
    Kind21 = 21,
    Kind22 = 22,
    Kind23 = 23,
    Kind24 = 24,
    Kind25 = 25,
    Kind26 = 26,
    Kind27 = 27,
    Kind28 = 28,
    Kind29 = 29,
    Kind30 = 30,
    Kind31 = 31,
    Kind32 = 32,
    Kind33 = 33,
    Kind34 = 34,
    Kind35 = 35,
    Kind36 = 36,
    Kind37 = 37,
    Kind38 = 38,
    Kind39 = 39,
    Kind40 = 40,
    Kind41 = 41,
}

internal enum AlignmentMode
{
    Near = 0,
    Centre = 1,
    Far = 2,
    Stretch = 3,
}

internal enum ScaleMode2
{
    None = 0,
    Fit = 1,
    Fill = 2,
    Stretch = 3,
}

internal enum ErrorCode
{
    None = 0,
    InvalidFormat = 1,
    InvalidValue = 2,
    OutOfRange = 3,
    NotSupported = 4,
    NotFound = 5,
    Duplicate = 6,
    Timeout = 7,
    Unknown = 8,
}

internal enum Priority3
{
    Low = 0,
    Normal = 1,
    High = 2,
    Highest = 3,
}

[Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.")]
internal enum SchemaMode
{
    Default = 0,
    Strict = 1,
    Loose = 2,
}

/// <summary>
/// A struct of int constants rather than an enum, so its values are plain ints with no type
/// checking against other integers.
/// </summary>
internal struct ParseState
{
    internal const int Start = 0;
    internal const int Property = 1;
    internal const int Value = 2;
    internal const int Array = 3;
    internal const int End = 4;
}

internal enum XmlToken
{
    None = 0,
    StartElement = 1,
    EndElement = 2,
    Attribute = 3,
    Text = 4,
    CData = 5,
    Comment = 6,
    Whitespace = 7,
    Declaration = 8,
    EndOfDocument = 9,
}

internal enum SeekOrigin2
{
    Begin = 0,
    Current = 1,
}

internal enum LoadState
{
    NotLoaded = 0,
    Loading = 1,
    Loaded = 2,
}

internal enum CacheMode2
{
    Disabled = 0,
    Enabled = 1,
}

internal enum ImageSource
{
    None = 0,
    File = 1,
    Stream = 2,
    Memory = 3,
    Network = 4,
}

internal enum ColourSpace
{
    Rgb = 0,
    Ybr = 1,
    Monochrome = 2,
}

/// <summary>
/// Values are neither sequential nor in declaration order, and there is no member for 0, so
/// default(ImageFlag) has no name; lookups must go by value.
/// </summary>
internal enum ImageFlag
{
    StartOfCodestream = 79,
    StartOfTile = 144,
    StartOfData = 147,
    EndOfCodestream = 217,
    ImageSize = 81,
    CodingStyleDefault = 82,
    CodingStyleComponent = 83,
    RegionOfInterest = 94,
    QuantizationDefault = 92,
    QuantizationComponent = 93,
    ProgressionOrderChange = 95,
    TileLengths = 85,
    PacketLengthMain = 87,
    PacketLengthTile = 88,
    PackedHeadersMain = 96,
    PackedHeadersTile = 97,
    StartOfPacket = 145,
    EndOfPacketHeader = 146,
    Comment = 100,
    ComponentRegistration = 99,
    Reserved = 48,
    Unknown = 255,
}

/// <summary>
/// Numbering starts at 1, so default(ViewMode) is the unnamed value 0.
/// </summary>
internal enum ViewMode
{
    Normal = 1,
    Overlay = 2,
    Combined = 3,
}

/// <summary>
/// Values are powers of two but the type lacks [Flags], so a combined value such as Image | Labels
/// prints as the number 3.
/// </summary>
internal enum LayerFlags
{
    Image = 1,
    Labels = 2,
    Overlays = 4,
}

internal enum SortMode
{
    None = 0,
    Ascending = 1,
    Descending = 2,
    ByNumber = 3,
    ByTime = 4,
}

internal enum ErrorLevel
{
    Warning = 0,
    Error = 1,
    Fatal = 2,
}

internal enum TagKind
{
    Default2 = 0,
    PduHeaderSegment = 1,
    ItemSegment = 2,
    PdvHeaderSegment = 3,
    Unbuffered = 4,
    f = 5,
}
