#region Using directives

using Maths = System.Math;
using System;
using System.Windows.Media.Media3D;
using System.Drawing;
#endregion
namespace WelroVo
{
	/// <summary>
	/// Represents a plane with a normal and a distance to the point of origin of the coordinate
	/// system.
	/// </summary>
	public struct Plane3D
	{
		/// <summary>
		/// The normal to the plane.
		/// </summary>
		public Vector3D Normal;

		/// <summary>
		/// The plane's shifting operator along its normal.
		/// </summary>
		public double Offset;

		public static readonly Vector3D Vector3DZero = new Vector3D(0, 0, 0);

		/// <summary>
		/// Initializes a new instance of the Plane structure.
		/// </summary>
		/// <param name="Normal">The perpendicular vector to the Plane.</param>
		/// <param name="Constant">The distance to the pane's point of origin.</param>
		public Plane3D(Vector3D Normal, double Constant)
		{
			this.Normal = Normal;
			// Offset is stored negated, so GetDistance returns Normal·P + Offset; a Constant of 5
			// gives an Offset of -5.
			Offset = -Constant;
		}

		/// <summary>
		/// Initializes a new instance of the Plane structure.
		/// </summary>
		/// <param name="Normal">The perpendicular vector to the Plane.</param>
		/// <param name="Point">A point on the plane.</param>
		public Plane3D(Vector3D Normal, Point3D Point)
		{
			this.Normal = Normal;
			// Offset = -(Normal·Point) makes GetDistance return zero at Point; it is a true
			// distance only when Normal has unit length.
			Offset = -Vector3D.DotProduct(Normal, (Vector3D)Point);
		}

		/// <summary>
		/// Initializes a new instance of the Plane structure.
		/// </summary>
		/// <param name="point0">First point on plane.</param>
		/// <param name="point1">Second point on plane.</param>
		/// <param name="point2">Third point on plane.</param>
		public Plane3D(Vector3D point0, Vector3D point1, Vector3D point2)
		{
			Vector3D p1 = point1 - point0;
			Vector3D p2 = point2 - point0;
			Normal = Vector3D.CrossProduct(p1, p2);
			// Collinear or repeated points give a zero cross product, and normalizing it produces
			// NaN components.
			Normal.Normalize();
			Offset = -Vector3D.DotProduct(Normal, point0);
		}

		/// <summary>
		/// Gets the distance between a specified 3D Point and the Plane3d
		/// </summary>
		/// <param name="Point">A 3D Point.</param>
		/// <returns>The distance between the point and the Plane3D in the same units as <paramref name="Point"/>.</returns>
		public double GetDistance(Point3D Point)
		{
			// Signed result: positive on the side the normal points to, and scaled by the normal's
			// length when it isn't unit.
			return Vector3D.DotProduct(Normal, (Vector3D)Point) + Offset;
		}

		public override bool Equals(object obj)
		{
			return (obj is Plane3D) &&
					(this == (Plane3D)obj);
		}
		public override int GetHashCode()
		{
			// Exact equality means planes that differ only by rounding hash and compare as
			// different; IsSamePlane is the tolerant test.
			return Offset.GetHashCode() ^ Normal.GetHashCode();
		}

		/// <summary>
		/// Returns a String representing this Plane3D, in the form: "Distance: &lt;Distance&gt; Normal: &lt;X,Y,Z&gt;".
		/// </summary>
		public override string ToString()
		{
			return string.Format("Distance: {0} Normal: {1}", Offset, Normal.ToString());
		}

		/// <summary>
		/// Compares two Plane3D objects for equality
		/// </summary>
		public static bool operator ==(Plane3D left, Plane3D right)
		{
			return (left.Offset == right.Offset) && (left.Normal == right.Normal);
		}

		/// <summary>
		/// Compares two Plane3D objects for inequality
		/// </summary>
		public static bool operator !=(Plane3D left, Plane3D right)
		{
			return (left.Offset != right.Offset) || (left.Normal != right.Normal);
		}

		/// <summary>
		/// Compares two planes for rough equality.
		/// </summary>
		internal bool IsSamePlane(Plane3D Other)
		{
			// Normals must match as vectors, so the same plane with a flipped normal and negated
			// offset is not treated as the same.
			return (this.Normal - Other.Normal).LengthSquared < 0.0001 &&
				Math.Abs(this.Offset - Other.Offset) < 0.01;
		}

		/// <summary>
		/// Computes the intersection between two 3D Planes
		/// </summary>
		/// <param name="Plane1">The first Plane3D.</param>
		/// <param name="Plane2">The second Plane3D.</param>
		/// <returns>
		/// A Line3D containing the points common to both planes.
		/// If the Planes do not intersect, returns null.
		/// </returns>
		public static Line3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2)
		{
			Vector3D v1 = Plane1.Normal;
			Vector3D v2 = Plane2.Normal;
			Vector3D direction = Vector3D.CrossProduct(Plane1.Normal, Plane2.Normal);

			// Only exactly parallel normals are rejected; nearly parallel planes still pass and
			// divide by a tiny component below.
			if (direction == Vector3DZero)
				return null;

			double d1 = Plane1.Offset;
			double d2 = Plane2.Offset;
			Point3D p = new Point3D(0d, 0, 0);

			// Fixes the coordinate along the direction's largest component at zero and solves the
			// other two, which divides by the largest available value to limit rounding error.
			if (Math.Abs(direction.X) >= Math.Abs(direction.Y) && Math.Abs(direction.X) >= Math.Abs(direction.Z))
			{
				p.Y = (v1.Z * d2 - v2.Z * d1) / direction.X;
				p.Z = -(v1.Y * d2 - v2.Y * d1) / direction.X;
			}
			else if (Math.Abs(direction.Y) >= Math.Abs(direction.X) && Math.Abs(direction.Y) >= Math.Abs(direction.Z))
			{
				p.Z = (v1.X * d2 - v2.X * d1) / direction.Y;
				p.X = -(v1.Z * d2 - v2.Z * d1) / direction.Y;
			}
			else
			{
				p.X = (v1.Y * d2 - v2.Y * d1) / direction.Z;
				p.Y = -(v1.X * d2 - v2.X * d1) / direction.Z;
			}

			// The anchor was solved with the unnormalized direction, so normalizing has to come
			// after it.
			direction.Normalize();
			return new Line3D()
			{
				Anchor = p,
				Direction = direction
			};
		}


		/// <summary>
		/// Computes the intersection between three 3D planes
		/// </summary>
		/// <param name="Plane1">The first Plane3D.</param>
		/// <param name="Plane2">The second Plane3D.</param>
		/// <param name="Plane3">The third Plane3D.</param>
		/// <returns>
		/// A Vector3D containing a point common to the three planes.
		/// If no point in common is found, returns null.
		/// </returns>
		public static Vector3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2, Plane3D Plane3)
		{
			// Below this, the line from the first two planes is treated as parallel to the third
			// plane.
			float epsilon = 0.000001f;
			Line3D? lineIntersection = PlaneIntersection(Plane1, Plane2);

			//The planes dont intersect
			if (lineIntersection == null)
				return null;

			Line3D p = lineIntersection.Value;

			double pointDOtNormal = Vector3D.DotProduct(Plane3.Normal, new Vector3D(
				p.Anchor.X, p.Anchor.Y, p.Anchor.Z));

			// Solves Plane3.Normal·(Anchor + t·Direction) + Offset = 0 for t.
			double numerator = -Plane3.Offset - pointDOtNormal;
			double denominator = Vector3D.DotProduct(Plane3.Normal, p.Direction);

			//No common intersection
			if (Math.Abs(denominator) < epsilon)
				return null;

			double t = numerator / denominator;

			return new Vector3D(p.Anchor.X, p.Anchor.Y, p.Anchor.Z) + (p.Direction * t);
		}

		internal Point3D ProjectPoint(Point3D point)
		{
			double distance;
			distance = this.GetDistance(point);
			// Subtracts the signed distance along the normal; the result lies on the plane only
			// when Normal has unit length.
			return point - (distance * this.Normal);
		}

		internal Point3D GetOrigin()
		{
			return this.ProjectPoint(new Point3D(0, 0, 0));
		}
		
		/// <summary>
		/// Get right hand horizontal vector, pointing "right" and parallel to the plane, 
		/// indepedent from plane rotation.
		/// </summary>
		public Vector3D Horizontal2D()
		{
			Point3D p0 = this.GetOrigin();

			// For a normal along X, the X offset would project to nothing, so Y is used instead.
			if (Normal.Y == 0.0 && Normal.Z == 0.0)
				p0.Offset(0, 1, 0);
			else
				p0.Offset(1, 0, 0);

			// Projects a unit step along a world axis onto the plane, so the horizontal axis
			// depends only on the plane, not on any in-plane rotation.
			Vector3D result = this.ProjectPoint(p0) - this.GetOrigin();
			result.Normalize();
			return result;
		}

		/// <summary>
		/// Get top vertical vector parallel to the plane, perpendicular to the Horizontal2D()
		/// vector, so that Horizontal2D() and Vertical2D() make up a right-handed coordinate system
		/// around the plane.
		/// </summary>
		public Vector3D Vertical2D()
		{
			// Normal × Horizontal gives a unit vector only when Normal has unit length.
			return Vector3D.CrossProduct(this.Normal, this.Horizontal2D());
		}

		/// <summary>
		/// Converts a point in homogenous 3D coordinates (in the 3D space of the parent file) into a point in cartesian 
		/// 2D coordinates contained within the plane.
		/// </summary>
		/// <param name="p1">Point in 3D (space of file).</param>
		/// <returns>Point in plane specific cartesian coordinates.</returns>
		public PointF To2D(Point3D p1)
		{
			Vector3D horizontalVector = this.Horizontal2D(), verticalVector = this.Vertical2D(), p;
			Point3D projection = this.ProjectPoint(p1);
			// Measured from the projected world origin, so To3D with the same plane inverts this
			// mapping, apart from the float rounding.
			p = projection - this.GetOrigin();
			
			return new PointF((float)Vector3D.DotProduct(horizontalVector, p), (float)Vector3D.DotProduct(verticalVector, p));
		}

		internal PointF To2DFromVector(SharpDX.Vector3 vector)
		{
			// SharpDX components are floats, so precision is limited to single precision even
			// though the maths is in double.
			return this.To2D(new Point3D((vector).X, (vector).Y, (vector).Z));
		}

		/// <summary>
		/// Converts a 2D point on the contained plane, into a homogenous 3D point (in the space of the parent file).
		/// </summary>
		/// <param name="p1">Cartesian point on the plane.</param>
		/// <remarks>The origin of the cartesian system is always projected on the plane alongside the Normal</remarks>
		public Point3D To3D(PointF p1)
		{
			return this.GetOrigin() + p1.X * this.Horizontal2D() + p1.Y * this.Vertical2D();
		}
	}
}
