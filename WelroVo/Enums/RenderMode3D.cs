namespace WelroVo.Enums
{
    /// <summary>
    /// The member order fixes the underlying values, MPR = 0 through Average = 4, so inserting
    /// members shifts later values.
    /// </summary>
    public enum RenderMode3D
    {
        /// <summary>Multiplanar Reformat</summary>
        MPR,
        /// <summary>Maximum Intensity Projection</summary>
        Maximum,
        /// <summary>Minimum Intensity Projection</summary>
        Minimum,
        /// <summary>ray casting</summary>
        VR,
        /// <summary>Average Intensity Projection</summary>
        Average
    }
}
