using System;
using System.Drawing;
using System.Windows.Media.Media3D;
using SharpDX;

namespace WelroVo
{

    /// <summary>
    /// Explicit values fix each mode's number, so members can be reordered without changing them.
    /// </summary>
    public enum RenderMode3D
    {
        MPR = 0,
        Maximum = 1,
        Minimum = 2,
        VR = 3,
        Average = 4
    }
}
