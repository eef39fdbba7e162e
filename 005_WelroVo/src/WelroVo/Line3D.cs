namespace WelroVo
{
    using System.Windows.Media.Media3D;

    /// <summary>a line in 3D space.</summary>
    public struct Line3D
    {
        /// <summary>
        /// A default Line3D has a zero direction vector, so it does not define a line until
        /// Direction is set.
        /// </summary>
        private Point3D anchor;
        private Vector3D direction;

        /// <summary>Gets or sets the anchor of this line.</summary>
        public Point3D Anchor
        {
            get { return anchor; }
            set { anchor = value; }
        }

        /// <summary>Gets or sets the direction of this line.</summary>
        public Vector3D Direction
        {
            get { return direction; }
            set { direction = value; }
        }
    }
}
