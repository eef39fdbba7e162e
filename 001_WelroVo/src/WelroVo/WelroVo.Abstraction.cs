using System;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Media.Media3D;

#pragma warning disable 108,114
namespace WelroVo {
	#region "Plane3D"
	/// <summary>Represents a three-dimensional plane.</summary>
	public struct Plane3D {
		/// <summary>Represents the zero vector.</summary>
		public static readonly Vector3D Vector3DZero = new Vector3D(0, 0, 0);
		/// <summary>Gets or sets the plane normal vector.</summary>
		public Vector3D Normal;
		/// <summary>Gets or sets the offset from the origin, along the normal.</summary>
		public double Distance;

		/// <summary>Initializes a new instance of the Plane3D structure using a normal vector and a constant.</summary>
		public Plane3D(Vector3D Normal, double Constant) {
			this.Normal = Normal;
			// Stores the negated constant so the plane satisfies Normal·p + Distance = 0. For
			// example, normal (0,0,1) with constant 5 gives Distance -5, the plane z = 5.
			this.Distance = -(Constant);
		}
		/// <summary>Initializes a new instance of the Plane3D structure using a normal vector and a point on the plane.</summary>
		public Plane3D(Vector3D Normal, Point3D Point) {
			this.Normal = Normal;
			// Negating Normal·Point makes GetDistance(Point) return 0 for the given point.
			this.Distance = -(Vector3D.DotProduct(Normal, (Vector3D)Point));
		}
		/// <summary>Initializes a new instance of the Plane3D structure using three vectors that represent points on the plane in 3D space.</summary>
		public Plane3D(Vector3D point0, Vector3D point1, Vector3D point2) {
			Vector3D edge1, edge2;

			// set up our edge vectors
			edge1 = point1 - point0;
			edge2 = point2 - point0;

			// compute the normal and normalize it
			Normal = Vector3D.CrossProduct(edge1, edge2);
			// A unit normal makes GetDistance a true signed distance for planes built this way.
			Normal.Normalize();

			Distance = -(Vector3D.DotProduct(Normal, point0));
		}
		public double GetDistance(Point3D Point) {
			// The result is positive on the side the normal points to. It is scaled by the
			// normal's length when the normal is not unit length.
			return Vector3D.DotProduct(Normal, (Vector3D)Point) + Distance;
		}
		/// <summary>Indicates whether the current instance of the Plane structure is equal to the specified Object.</summary>
		public override bool Equals(object obj) {
			if (obj is Plane3D) {
				return this == (Plane3D)obj;
			}
			return false;
		}
		/// <summary>Returns the hash code for this Plane structure.</summary>
		public override int GetHashCode() {
			return Distance.GetHashCode() ^ Normal.GetHashCode();
		}
		/// <summary>Returns a string describing the distance and normal of this plane.</summary>
		public override string ToString() {
			return string.Format("Distance: {0} Normal: {1}", Distance, Normal.ToString());
		}
		/// <summary>Indicates whether a plane is equal to a specified plane.</summary>
		public static bool operator ==(Plane3D left, Plane3D right) {
			// Comparison is exact, so the same plane given with a scaled normal compares unequal.
			if (left.Distance == right.Distance) {
				return left.Normal == right.Normal;
			}
			return false;
		}
		/// <summary>Indicates whether a plane is not equal to a specified plane.</summary>
		public static bool operator !=(Plane3D left, Plane3D right) {
			if (left.Distance == right.Distance) {
				return left.Normal != right.Normal;
			}
			return true;
		}
		public static Line3D? PlaneIntersection(Plane3D Plane1, Plane3D Plane2) {
			Vector3D P1n = Plane1.Normal;
			Vector3D P2n = Plane2.Normal;
			Vector3D dir = Vector3D.CrossProduct(Plane1.Normal, Plane2.Normal);

			// Parallel or coincident planes give an exactly zero cross product and have no single
			// intersection line.
			if (dir == Vector3DZero) return null;

			double P1d = Plane1.Distance;
			double P2d = Plane2.Distance;
			Point3D p = new Point3D(0,0,0);

			// Divides by the largest component of dir to keep the denominator away from zero. That
			// coordinate is set to 0 and the other two are solved. Example: z = 0 and x = 2
			// (normal (1,0,0), Distance -2) give dir (0,1,0) and the point (2,0,0).
			if (Math.Abs(dir.X) >= Math.Abs(dir.Y) && Math.Abs(dir.X) >= Math.Abs(dir.Z)) {
				p.Y = (P1n.Z * P2d - P2n.Z * P1d) / dir.X;
				p.Z = -(P1n.Y * P2d - P2n.Y * P1d) / dir.X;
			} else if (Math.Abs(dir.Y) >= Math.Abs(dir.X) && Math.Abs(dir.Y) >= Math.Abs(dir.Z)) {
				p.Z = (P1n.X * P2d - P2n.X * P1d) / dir.Y;
				p.X = -(P1n.Z * P2d - P2n.Z * P1d) / dir.Y;
			} else {
				p.X = (P1n.Y * P2d - P2n.Y * P1d) / dir.Z;
				p.Y = -(P1n.X * P2d - P2n.X * P1d) / dir.Z;
			}
			Line3D Line = new Line3D();
			Line.Anchor = p;
			// Normalizing happens only after solving, because the formulas above need the
			// unnormalized cross product.
			dir.Normalize();
			Line.Direction = dir;			
			return Line;
		}
	}
	#endregion
	#region "Line3D"
	/// <summary>Represents a three-dimensional line.</summary>
	public struct Line3D {
		Point3D anchor;
		Vector3D direction;
		/// <summary>Gets or sets the anchor point.</summary>
		public Point3D Anchor { get { return anchor; } set { anchor = value; } }
		/// <summary>Gets or sets the direction vector.</summary>
		public Vector3D Direction { get { return direction; } set { direction = value; } }
	}
	#endregion
}
#pragma warning restore 108,114
