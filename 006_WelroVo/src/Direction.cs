using System;


/// <summary>
/// A flags enum: None is zero, which means no option is set.
/// </summary>
[Flags]
internal enum Options2
{
    None = 0,
    Enabled = 1,
}

internal enum Direction
{
    Forward = 0,
    Backward = 1,
}

internal enum Mode2
{
    Read = 0,
    Write = 1,
}
