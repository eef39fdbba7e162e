/*
 * Represents an infinite 3D plane as a normal and an offset, and uses it for intersections,
 * projections and a 2D coordinate system. Planes come from a normal with a constant or a point, or
 * from three points, which also normalizes the normal. Two-plane intersection yields a line along
 * the normals' cross product, and three-plane intersection crosses that line with the third plane.
 * To2D and To3D map between plane points and 2D coordinates. They use the origin's projection as
 * the 2D origin and the axes from Horizontal2D and Vertical2D. All of these assume a unit-length
 * normal.
 */
using System;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    /// <summary>Normal and Distance represent the plane in the following way : Dot(normal, X - (-distance * normal)) == 0 
    /// where X is a point on the plane. The plane passes through the point -distance * normal. This means that if the distance value is positive, 
    /// then that point is placed in the -normal direction from the point (0,0,0). Also, 
    /// Dot(normal, X) + distance == the signed distance of point X from the plane.</summary>
    public struct Plane3D
    {
        public Vector3D Normal;

        public double Distance;

        /// <summary>
        /// Zero vector compared against the normals' cross product to detect parallel planes.
        /// </summary>
        static public readonly Vector3D Vector3DZero;

        static Plane3D()
        {
            Vector3DZero = new Vector3D(0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Describes the plane Dot(Normal, X) == Constant; Normal is stored as given, so
        /// GetDistance is a true distance only if the caller passes a unit vector.
        /// </summary>
        public Plane3D(Vector3D Normal, double Constant)
        {
            this.Normal = Normal;

            this.Distance = -Constant;
        }

        /// <summary>
        /// Chooses Distance so that Point lies on the plane, since GetDistance(Point) then
        /// evaluates to zero.
        /// </summary>
        public Plane3D(Vector3D Normal, Point3D Point)
        {
            this.Normal = Normal;

            this.Distance = -Vector3D.DotProduct(Normal, (Vector3D)Point);
        }

        /// <summary>
        /// The normal follows the winding point0, point1, point2 by the right-hand rule and is
        /// normalized, so GetDistance returns true signed distances.
        /// </summary>
        public Plane3D(Vector3D point0, Vector3D point1, Vector3D point2)
        {
            Vector3D v1 = point1 - point0;

            Vector3D v2 = point2 - point0;

            Normal = Vector3D.CrossProduct(v1, v2);

            Normal.Normalize();

            Distance = -Vector3D.DotProduct(Normal, point0);
        }

        /// <summary>
        /// Positive on the side the normal points to, negative on the other side and zero on the
        /// plane; the value is scaled by the normal's length.
        /// </summary>
        public double GetDistance(Point3D Point)
        {
            return Vector3D.DotProduct(Normal, (Vector3D)Point) + Distance;
        }

        public override bool Equals(object obj)
        {
            if (obj is Plane3D)
                return this == (Plane3D)obj;

            return false;
        }

        public override int GetHashCode()
        {
            return Distance.GetHashCode() ^ Normal.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Distance: {0} Normal: {1}", Distance, Normal.ToString());
        }

        /// <summary>
        /// Exact comparison of the fields with no tolerance; IsCoincidentWith is the tolerant
        /// check.
        /// </summary>
        public static bool operator ==(Plane3D left, Plane3D right)
        {
            if (left.Distance == right.Distance)
                return left.Normal == right.Normal;

            return false;
        }

        public static bool operator !=(Plane3D left, Plane3D right)
        {
            if (left.Distance == right.Distance)
                return left.Normal != right.Normal;

            return true;
        }

        /// <summary>
        /// Normals must differ by a vector shorter than 0.01 (squared length below 0.0001) and
        /// distances by less than 0.01, so the same plane stored with opposite normals is not
        /// coincident.
        /// </summary>
        internal bool IsCoincidentWith(Plane3D other)
        {
            if ((Normal - other.Normal).LengthSquared < 0.0001)
                return Math.Abs(Distance - other.Distance) < 0.01;

            return false;
        }

        public static Line3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2)
        {
            Line3D Return = default(Line3D);

            Vector3D Pn = Vector3D.CrossProduct(Plane1.Normal, Plane2.Normal);
            double v1 = Plane1.Normal.X;
            double v2 = Plane2.Normal.X;
            double v3 = Plane1.Normal.Y;
            double v4 = Plane2.Normal.Y;
            double v5 = Plane1.Normal.Z;
            double v6 = Plane2.Normal.Z;

            // A zero cross product means the normals are parallel, so the planes are parallel or
            // identical and no single line exists.
            if (Pn == Vector3DZero)
                return null;

            double f1 = Plane1.Distance;
            double f2 = Plane2.Distance;
            // The anchor solves both plane equations with one coordinate fixed at zero, the one
            // where Pn is largest in magnitude. That component is the determinant of the remaining
            // 2x2 system, so dividing by it avoids tiny divisors. Example: z=0 (normal (0,0,1),
            // Distance 0) and x=2 (normal (1,0,0), Distance -2) give Pn (0,1,0), which takes the Y
            // branch. Then Z = 0 and X = -(1*-2)/1 = 2, so the anchor is (2,0,0).
            Point3D IntersectPoint = new Point3D(0.0, 0.0, 0.0);

            // try to find a point of intersection. 3 cases
            if (Math.Abs(Pn.X) < Math.Abs(Pn.Y))
            {
                if (Math.Abs(Pn.Y) >= Math.Abs(Pn.Z))
                {
                    IntersectPoint.Z = (v1 * f2 - v2 * f1) / Pn.Y;
                    IntersectPoint.X = -(v5 * f2 - v6 * f1) / Pn.Y;
                }
                else
                {
                    IntersectPoint.X = (v3 * f2 - v4 * f1) / Pn.Z;
                    IntersectPoint.Y = -(v1 * f2 - v2 * f1) / Pn.Z;
                }
            }
            else
            {
                if (Math.Abs(Pn.X) >= Math.Abs(Pn.Z))
                {
                    IntersectPoint.Y = (v5 * f2 - v6 * f1) / Pn.X;
                    IntersectPoint.Z = -(v3 * f2 - v4 * f1) / Pn.X;
                }
                else
                {
                    IntersectPoint.X = (v3 * f2 - v4 * f1) / Pn.Z;
                    IntersectPoint.Y = -(v1 * f2 - v2 * f1) / Pn.Z;
                }
            }

            Return.Anchor = IntersectPoint;

            // The direction uf the line is determined by the cross product of the normals of the two planes
            Pn.Normalize();

            // Because the direction has unit length, the parameter t in the three-plane overload
            // is measured in units of distance.
            Return.Direction = Pn;

            return Return;
        }

        public static Vector3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2, Plane3D Plane3)
        {
            float Epsilon = 0.000001f; // When you use the Epsilon for any floating-point comparison, be sure it's large enough to detect small

            Line3D? Intersection = PlaneIntersection(Plane1, Plane2);

            if (!Intersection.HasValue)
                return null;

            Line3D Line = (Line3D)Intersection;

            Vector3D LineAnchor = new Vector3D(Line.Anchor.X, Line.Anchor.Y, Line.Anchor.Z);
            double temp2 = Vector3D.DotProduct(Plane3.Normal, LineAnchor);
            // Zero when the line runs parallel to Plane3, in which case the three planes share no
            // single point.
            double isIntersect = Vector3D.DotProduct(Plane3.Normal, Line.Direction);

            if (Math.Abs(isIntersect) < Epsilon)
                return null;

            // Solves Dot(N3, Anchor + t * Direction) + Distance3 == 0 for t.
            double t = (-Plane3.Distance - temp2) / isIntersect;

            // The anchor itself is returned when the crossing falls within Epsilon of it.
            if (Math.Abs(t) < Epsilon)
                return LineAnchor;

            Vector3D Return = LineAnchor + Line.Direction * (t);

            return Return;
        }

        internal Point3D ProjectPoint(Point3D point)
        {
            double Distance = GetDistance(point);

            // Moves the point along the normal by its signed distance, and the result lies on the
            // plane only if Normal has unit length.
            return point - Distance * Normal;
        }

        internal Point3D ProjectOrigin()
        {
            // The plane point closest to the origin, which serves as the origin of the 2D
            // coordinates.
            return ProjectPoint(new Point3D(0.0, 0.0, 0.0));
        }

        public Vector3D Horizontal2D()
        {
            Point3D End = ProjectOrigin();

            // Offsets along X, or along Y when the normal lies on the X axis, where an X offset
            // would project to a zero vector.
            if (Normal.Y != 0 || Normal.Z != 0)
                End.Offset(1, 0, 0);
            else
                End.Offset(0, 1, 0);

            Vector3D Return = ProjectPoint(End) - ProjectOrigin();
            Return.Normalize();

            return Return;
        }

        public Vector3D Vertical2D()
        {
            // Perpendicular to both the normal and the horizontal axis, so it is the second
            // in-plane axis; it has unit length when Normal does.
            return Vector3D.CrossProduct(Normal, Horizontal2D());
        }

        public System.Drawing.PointF To2D(Point3D p1)
        {
            Point3D Cast = ProjectPoint(p1);

            Vector3D Vector1 = Horizontal2D();
            Vector3D Vector2 = Vertical2D();
            Vector3D Vector3 = Cast - ProjectOrigin();

            // The 2D coordinates are the offset from the 2D origin projected onto the two in-plane
            // axes.
            return new System.Drawing.PointF((float)Vector3D.DotProduct(Vector1, Vector3), (float)Vector3D.DotProduct(Vector2, Vector3));
        }

        internal System.Drawing.PointF To2DFromVector(SharpDX.Vector3 vector)
        {
            // Converts the single-precision vector to a point and maps it the same way To2D does.
            return To2D(new Point3D((double)vector.X, (double)vector.Y, (double)vector.Z));
        }

        public Point3D To3D(System.Drawing.PointF p1)
        {
            // Inverse of To2D for points on the plane, rebuilding the 3D point from the 2D origin
            // and the two axes.
            return ProjectOrigin() + p1.X * Horizontal2D() + p1.Y * Vertical2D();
        }
    }
}
