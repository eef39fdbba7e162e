/*
 * Declares small internal enumerations for rendering mode, phase, job state, priority, view flags,
 * precision, anchoring, colour channels, rotation, visibility, access and platform. Most members
 * take explicit values.
 */
using System;

internal enum RenderMode
{
    Default2 = 0,
    Fast = 1,
    Precise = 2
}

internal enum Phase
{
    First = 0,
    Second = 1,
    Third = 2,
    Last = 3
}

/// <summary>
/// The values are explicit and not consecutive, so states must be stored and compared by these
/// numbers, not by their position in the list.
/// </summary>
internal enum JobState
{
    Pending = 16,
    Running = 32,
    Paused = 33,
    Stopped = 48,
    Failed = 64,
    Retrying = 80,
    Queued = 81,
    Waiting = 82,
    Cancelled = 84,
    Timeout = 85,
    Aborted = 86,
    Blocked = 88,
    Completed = 89
}

internal enum Priority2
{
    Lowest = 1,
    Low = 2,
    Normal = 3,
    Elevated = 4,
    High = 5,
    Higher = 6,
    Highest = 7
}

/// <summary>
/// Members can be combined with bitwise OR; All sets the low 16 bits, which covers every named flag
/// and also bits that have no name.
/// </summary>
[Flags]
internal enum ViewFlags
{
    None = 0,
    Visible = 1,
    Enabled = 2,
    Dirty = 4,
    Selected = 8,
    Locked = 16,
    Hidden = 32,
    Pinned = 64,
    Highlighted = 128,
    All = 65535
}

/// <summary>
/// Each member's value equals the number in its name, from 0 to 8.
/// </summary>
internal enum Precision
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6,
    Seven = 7,
    Eight = 8
}

internal enum Anchor
{
    Top = 0,
    Right = 1,
    Bottom = 2,
    Left = 3
}

[Flags]
internal enum Channels
{
    None = 0,
    Red = 1,
    Green = 2,
    Blue = 3
}

internal enum Rotation
{
    Normal = 0,
    Clockwise = 1,
    Counter = 2
}

internal enum Visibility
{
    Hidden = 0,
    Shown = 1
}

internal enum Access
{
    ReadOnly = 0,
    ReadWrite = 1
}

/// <summary>
/// The platform the process runs on (DicomGlobal.MultimediaTimer): North is Windows, East Linux,
/// South macOS and West any Mono runtime. Windows is 0, which StoragePaths and AppDataPaths test.
/// </summary>
internal enum Corner
{
    North = 0,
    East = 1,
    South = 2,
    West = 3
}
