using System;

namespace WelroVo
{
    public partial class DicomVolume
    {
        /// <summary>
        /// The finest voxel dimension across all three axes.
        /// </summary>
        internal float MinVoxelSize
        {
            get { return Math.Min(Spacing[0], Math.Min(Spacing[1], Spacing[2])); }
        }
    }
}
