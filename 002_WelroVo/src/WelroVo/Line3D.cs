/*
 * Mutable value holding a 3D line as an anchor point plus a direction vector; nothing here
 * normalizes the direction or rejects a zero vector.
 */
using System.Windows.Media.Media3D;

namespace WelroVo;

public struct Line3D
{
    private Point3D anchor;

    private Vector3D direction;

    public Point3D Anchor
    {
        readonly get
        {
            return anchor;
        }
        set
        {
            anchor = value;
        }
    }

    public Vector3D Direction
    {
        readonly get
        {
            return direction;
        }
        set
        {
            direction = value;
        }
    }
}
