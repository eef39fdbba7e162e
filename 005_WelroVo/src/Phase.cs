using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;


/// <summary>
/// The values are explicit, so reordering the members keeps each phase's number.
/// </summary>
internal enum Phase
{
    PhaseA = 0,
    PhaseB = 1,
    PhaseC = 2,
}
