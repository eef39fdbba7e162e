/// <summary>
/// Groups integer constants under names; the struct declares only consts, so its values are reached
/// through the type and no instance is ever needed.
/// </summary>
internal struct ImageMarkers
{
    internal const int Start = 0;
    internal const int Body = 1;
    internal const int Stop = 2;
    internal const int Maximum = 10;
}

/// <summary>
/// A mutable value type, so each assignment or argument pass copies all of its fields.
/// </summary>
internal struct TileVertex
{
    public SharpDX.Color4 Color;
    public int Index;
    public int Offset;
    public int Stride;
    public int Length;
    public int Flags;
    public int Count;
    public SharpDX.Vector2 Origin;
}

/// <summary>
/// Several names share one value, for example Two and TwoAlt are both 2, so a stored number cannot
/// show which name produced it.
/// </summary>
internal struct Markers
{
    internal const int Zero = 0;
    internal const int One = 1;
    internal const int Two = 2;
    internal const int TwoAlt = 2;
    internal const int Three = 3;
    internal const int Four = 4;
    internal const int FourAlt = 4;
    internal const int Five = 5;
    internal const int FiveAlt = 5;
    internal const int FiveMore = 5;
    internal const int FiveExtra = 5;
    internal const int Six = 6;
    internal const int Seven = 7;
    internal const int Eight = 8;
    internal const int Ten = 10;
    internal const int TenAlt = 10;
}
