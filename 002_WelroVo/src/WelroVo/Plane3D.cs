using System;
using System.Runtime.Versioning;
using System.Web;
using System.Diagnostics.CodeAnalysis;

using System.Windows.Media.Media3D;

namespace WelroVo
{
	#region Plane3D class

	/// <summary>
	/// Defines a plane in 3D space using the parametric plane equation defined as:
	///		ax + by + cz + d = 0
	/// </summary>
	public struct Plane3D
	{
		#region Public Instance Properties

		/// <summary>
		/// Normal of the plane.
		/// </summary>
		public Vector3D Normal
		{
			get	{ return m_normal; }
			set	{ m_normal = value; }
		}

		/// <summary>
		/// Signed distance from the origin to the plane.
		/// </summary>
		public double Distance
		{
			get	{ return m_d; }
			set	{ m_d = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor for a plane with a given normal and a given constant.
		/// </summary>
		/// <param name="Normal">Surface normal of the plane.</param>
		/// <param name="Constant">Constant whose negation becomes the signed distance of the plane.</param>
		public Plane3D(Vector3D Normal, double Constant)
		{
			this.Normal	= Normal;
			this.Distance	= -Constant;
		}

		/// <summary>
		/// Constructor for a plane with a given normal and the plane is re-oriented to go through a given point.
		/// </summary>
		/// <param name="Normal">Surface normal of the plane.</param>
		/// <param name="Point">Point through which the plane should go through.</param>
		public Plane3D(Vector3D Normal, Point3D Point)
		{
			this.Normal = Normal;
			// Negated so that Normal·Point + Distance is zero at Point.
			this.Distance	= -Vector3D.DotProduct(Normal, (Vector3D) Point);
		}

		/// <summary>
		/// Constructor for a plane going through three given points.
		/// </summary>
		/// <param name="point0">First point with which to define the plane.</param>
		/// <param name="point1">Second point with which to define the plane.</param>
		/// <param name="point2">Third point with which to define the plane.</param>
		public Plane3D(Vector3D point0, Vector3D point1, Vector3D point2)
		{
			Vector3D vector0 = point1 - point0;
			Vector3D vector1 = point2 - point0;

			// Collinear or repeated points give a zero cross product, so the normal cannot be
			// normalized.
			Vector3D normal = Vector3D.CrossProduct(vector0, vector1);
			normal.Normalize();
			Normal = normal;

			// Distance is the negated dot product so that GetDistance(point0) gives zero.
			Distance = -Vector3D.DotProduct(Normal, point0);
		}

		#endregion

		#region Public Instance Methods

		/// <summary>
		/// Measure the distance from a plane to a point.
		/// </summary>
		/// <param name="Point">Point from which to measure the distance.</param>
		public double GetDistance(Point3D Point)
		{
			// Signed: positive on the side the normal points to. It is a true length only when
			// Normal has unit length.
			return Vector3D.DotProduct(Normal, (Vector3D) Point) + Distance;
		}

		public override bool Equals(Object obj)
		{
			return (obj is Plane3D) ? (this == (Plane3D) obj) : false;
		}

		public override int GetHashCode()
		{
			return Distance.GetHashCode() ^ Normal.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("Distance: {0} Normal: {1}", Distance, Normal.ToString());
		}

		public static bool operator == (Plane3D left, Plane3D right)
		{
			// Exact floating-point comparison, so planes that differ only by rounding are unequal;
			// IsCoplanarWith allows a tolerance.
			if (left.Distance == right.Distance) return left.Normal == right.Normal; else return false;
		}
		
		public static bool operator != (Plane3D left, Plane3D right)
		{
			if (left.Distance == right.Distance) return left.Normal != right.Normal; else return true;
		}

		#endregion

		internal bool IsCoplanarWith(Plane3D other)
		{
			// Planes whose normals point opposite ways are not treated as coplanar here, even when
			// they describe the same surface.
			if ((Normal - other.Normal).LengthSquared < 0.0001)
				return Math.Abs(Distance - other.Distance) < 0.01;

			return false;
		}

		#region Public Static Methods

		/// <summary>
		/// Intersect two planes and produce a Line3D. Compute by solving this system ax + by = b, cx + dy = d
		/// </summary>
		/// <param name="Plane1">First plane.</param>
		/// <param name="Plane2">Second plane.</param>
		public static Line3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2)
		{
			Vector3D vector1 = Plane1.Normal;
			Vector3D vector2 = Plane2.Normal;
			Vector3D vector3D = Vector3D.CrossProduct(Plane1.Normal, Plane2.Normal);

			// Check for bogus values, equal or parallel planes
			if (vector3D == Plane3D.Vector3DZero)
				return null;

			double d1 = Plane1.Distance;
			double d2 = Plane2.Distance;

			// We're going to make this easier by forcing one of the point's axis to become
			// zero. If we set the axis which has the largest delta in the normal to zero, it
			// shortens the required division for Value1 and Value2 considerably. However, we
			// are going to have to change our assumptions based on which axis is forced to zero.
			//
			// a1x' + b1y'              = d1
			// a2x' + b2y'              = d2

			Point3D point = new Point3D(0.0f, 0.0f, 0.0f);

			// Dividing by the largest cross-product component keeps the division as stable as
			// possible and sets that axis of the anchor to zero.
			if (Math.Abs(vector3D.X) >= Math.Abs(vector3D.Y) && Math.Abs(vector3D.X) >= Math.Abs(vector3D.Z))
            {
				point.Y = (vector1.Z * d2 - vector2.Z * d1) / vector3D.X;
				point.Z = -(vector1.Y * d2 - vector2.Y * d1) / vector3D.X;
			}
			else
			if (Math.Abs(vector3D.Y) >= Math.Abs(vector3D.X) && Math.Abs(vector3D.Y) >= Math.Abs(vector3D.Z))
			{
				point.Z = (vector1.X * d2 - vector2.X * d1) / vector3D.Y;
				point.X = -(vector1.Z * d2 - vector2.Z * d1) / vector3D.Y;
			}
			else
			{
				point.X = (vector1.Y * d2 - vector2.Y * d1) / vector3D.Z;
				point.Y = -(vector1.X * d2 - vector2.X * d1) / vector3D.Z;
			}

			Line3D line = new ()
			{
				Anchor = point
			};

			// Normalized only after the anchor is solved, because the solve uses the raw cross
			// product.
			vector3D.Normalize();
			line.Direction = vector3D;

			return line;
		}

		public static Vector3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2, Plane3D Plane3)
		{
			float epsilon = 0.000001f;

			Line3D? lI = PlaneIntersection(Plane1, Plane2);

			if (lI == null)
				return null;

			Line3D line = lI.Value;
			double num1 = Vector3D.DotProduct(Plane3.Normal, line.Direction);
			// Returns null when the third plane is nearly parallel to the line of the first two.
			if (Math.Abs(num1) < (double)epsilon)
				return null;

			Vector3D originVector = new (line.Anchor.X, line.Anchor.Y, line.Anchor.Z);
			double lN = Vector3D.DotProduct(Plane3.Normal, originVector);
			double num2 = (-Plane3.Distance - lN) / num1;
			// A parameter near zero means the intersection is the line's anchor point itself.
			if (Math.Abs(num2) < (double)epsilon)
				return originVector;

			return originVector + num2 * line.Direction;
		}

		#endregion

		#region Public Instance Methods
		internal Point3D ProjectPoint(Point3D Point) 
		{
			double distance = GetDistance(Point);
			// Moves the point along the normal by its signed distance; this lands on the plane
			// only when the normal has unit length.
			return Point - distance * Normal;
		}

		internal Point3D GetClosestPointToOrigin()
		{
			return ProjectPoint(new Point3D(0, 0, 0));
		}

		public Vector3D Horizontal2D()
		{
			Point3D origin = GetClosestPointToOrigin();
			Vector3D xAxis = Normal;

			// The offset is along X unless the normal has no Y or Z component, that is, unless it
			// lies along X, where an X offset would project to nothing.
			if (xAxis.Y != 0)
				origin.Offset(1, 0, 0);
			else
				if (xAxis.Z != 0)
					origin.Offset(1, 0, 0);
				else
					origin.Offset(0, 1, 0);

			// Projecting the offset point and subtracting the plane origin gives an in-plane
			// direction, e.g. for normal (0,0,1) this is (1,0,0).
			Vector3D result = ProjectPoint(origin) - GetClosestPointToOrigin();
			result.Normalize();
			return result;
		}

		public Vector3D Vertical2D()
		{
			// Perpendicular to both the normal and the horizontal axis, so the two 2D axes are
			// orthogonal.
			return Vector3D.CrossProduct(Normal, Horizontal2D());
		}

		public System.Drawing.PointF To2D(Point3D p1)
		{
			Vector3D xAxis = Horizontal2D();
			Vector3D yAxis = Vertical2D();

			Point3D pointOnPlane = ProjectPoint(p1);
			// Coordinates are measured from the plane point closest to the origin, which To3D uses
			// as its origin too.
			Vector3D vector = pointOnPlane - GetClosestPointToOrigin();
			return new System.Drawing.PointF
				((float)Vector3D.DotProduct(xAxis, vector), (float)Vector3D.DotProduct(yAxis, vector));
		}

		internal System.Drawing.PointF To2DFromVector3(SharpDX.Vector3 p1)
		{
			return To2D(new Point3D(p1.X, p1.Y, p1.Z));
		}

		public Point3D To3D(System.Drawing.PointF p1)
		{
			return GetClosestPointToOrigin() + p1.X * Horizontal2D() + p1.Y * Vertical2D();
		}

		static public readonly Vector3D Vector3DZero = new (0, 0, 0);

		#endregion

		#region Private Instance Fields
		private Vector3D m_normal;
		private double m_d;
		#endregion
	}

	#endregion
}
