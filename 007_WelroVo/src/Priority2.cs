using System;
using SharpDX;
using WelroVo;


/// <summary>
/// Values rise with priority, so they can be compared numerically.
/// </summary>
internal enum Priority2
{
    Lowest = 0,
    Low = 1,
    High = 2,
    Highest = 3,
}
