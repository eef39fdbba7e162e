using System.Windows.Media.Media3D;

namespace WelroVo
{
    /// <summary>
    /// Three dimensional line.
    /// </summary>
    public struct Line3D
    {
        /// <summary>
        /// As a struct, a default Line3D has the origin as anchor and a zero direction, which
        /// defines no line.
        /// </summary>
        private Point3D anchor;
        private Vector3D direction;

        /// <summary>
        /// Gets or sets the anchor point for the line.
        /// </summary>
        public Point3D Anchor
        {
            get
            {
                return anchor;
            }
            set
            {
                anchor = value;
            }
        }

        /// <summary>
        /// Gets or sets the direction of the line from the <see cref="Anchor"/>, given as a <see cref="Vector3D"/>.
        /// </summary>
        public Vector3D Direction
        {
            // The direction is not normalised here, so its length is whatever the caller assigned.
            get
            {
                return direction;
            }
            set
            {
                direction = value;
            }
        }
    }
}
