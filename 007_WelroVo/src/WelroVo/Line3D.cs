/*
 * Mutable value type describing a line as an anchor point plus a direction vector.
 */
using System.Windows.Media.Media3D;

namespace WelroVo
{
    public struct Line3D
    {
        public Point3D Anchor
        {
            get { return this.anchor; }
            set { this.anchor = value; }
        }

        public Vector3D Direction
        {
            get { return this.direction; }
            set { this.direction = value; }
        }

        private Point3D anchor;

        private Vector3D direction;
    }
}
