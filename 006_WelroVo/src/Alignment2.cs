using System;


/// <summary>
/// Each value is explicit, so reordering the members keeps the stored numbers.
/// </summary>
internal enum Toggle
{
    Off = 0,
    On = 1
}

internal enum Polarity
{
    Negative = 0,
    Positive = 1
}

internal enum Alignment2
{
    Start = 0,
    Center = 1,
    End = 2
}
