/*
 * Plane math on WPF 3D types: a plane is a normal plus Distance, holding the points p where
 * dot(Normal, p) + Distance equals zero. Two planes meet in a line and three in a point, with the
 * three-plane case built on the two-plane one. Projecting onto a plane feeds a 2D basis anchored
 * at the plane point nearest the origin, which To2D and To3D use to map between 3D points and
 * plane coordinates. A serializable holder keeps a pen's color and width and rebuilds a
 * System.Drawing.Pen from them.
 */
using System;
using System.Windows.Media.Media3D;

namespace WelroVo
{
	/// <summary>
	/// Keeps only color and width, and each read of Pen builds a new disposable Pen that the caller
	/// owns.
	/// </summary>
	[Serializable]
	internal class PenSerialization
	{
		
		public PenSerialization (System.Drawing.Pen pen)
		{
			this.Color = pen.Color;
			this.Width = pen.Width;
		}
		
		readonly System.Drawing.Color Color;
		
		readonly float Width;
		public System.Drawing.Pen Pen
		{
			get
			{
				return new System.Drawing.Pen (this.Color, this.Width);
			}
		}
	}
	
	public struct Plane3D
	{
		
		public Plane3D (Vector3D Normal, double Constant)
		{
			this.Normal = Normal;
			// The equation dot(Normal, p) = Constant is stored as dot(Normal, p) + Distance = 0.
			this.Distance = -Constant;
		}
		
		public Plane3D (Vector3D Normal, Point3D Point)
		{
			this.Normal = Normal;
			// For Normal (0,0,1) through point (0,0,5), Distance becomes -5.
			this.Distance = -Vector3D.DotProduct (Normal, (Vector3D)Point);
		}
		
		public Plane3D (Vector3D point0, Vector3D point1, Vector3D point2)
		{
			Vector3D v1 = point1 - point0;
			Vector3D v2 = point2 - point0;
			// Only this constructor normalizes, and GetDistance and ProjectPoint give true lengths
			// only for a unit normal.
			this.Normal = Vector3D.CrossProduct (v1, v2);
			this.Normal.Normalize ();
			this.Distance = -Vector3D.DotProduct (Normal, point0);
		}
		
		public static readonly Vector3D Vector3DZero = new Vector3D (0, 0, 0);
		
		public Vector3D Normal;
		
		public double Distance;
		
		/// <summary>
		/// Signed: positive on the side the normal points to.
		/// </summary>
		public double GetDistance (Point3D Point)
		{
			return Vector3D.DotProduct (this.Normal, (Vector3D)Point) + this.Distance;
		}
		
		public override bool Equals (object obj)
		{
			if (obj is Plane3D)
				return this == (Plane3D)obj;
			return false;
		}
		
		public override int GetHashCode ()
		{
			return this.Distance.GetHashCode () ^ Normal.GetHashCode ();
		}
		
		public override string ToString ()
		{
			return string.Format ("Distance: {0} Normal: {1}", this.Distance, this.Normal.ToString ());
		}
		
		/// <summary>
		/// Exact floating-point comparison, matching GetHashCode; IsSamePlane is the tolerant
		/// check.
		/// </summary>
		public static bool operator== (Plane3D left, Plane3D right)
		{
			if (left.Distance != right.Distance)
				return false;
			return left.Normal == right.Normal;
		}
		
		public static bool operator!= (Plane3D left, Plane3D right)
		{
			if (left.Distance != right.Distance)
				return true;
			return left.Normal != right.Normal;
		}
		internal bool IsSamePlane (Plane3D other)
		{
			Vector3D difference = this.Normal - other.Normal;
			// Needs the normals to differ by under 0.01 in length and the distances by under 0.01,
			// so opposite normals for the same plane do not match.
			if (!(difference.LengthSquared < 0.0001))
				return false;
			return Math.Abs (this.Distance - other.Distance) < 0.01;
		}
		
		public static Line3D? PlaneIntersection (Plane3D Plane1, Plane3D Plane2)
		{
			Vector3D normal1;
			Vector3D normal2;
			Vector3D direction;
			Point3D point;

			normal1 = Plane1.Normal;
			normal2 = Plane2.Normal;

			direction = Vector3D.CrossProduct (Plane1.Normal, Plane2.Normal);
			// Parallel normals give a zero cross product, so there is no single line.
			if (direction == Vector3DZero)
				return null;

			double d1 = Plane1.Distance;
			double d2 = Plane2.Distance;

			point = new Point3D (0, 0, 0);
			// Divides by the largest direction component and leaves that coordinate at 0. Planes
			// z=0 and x=1 give direction (0,1,0), so the Y branch yields the anchor (1,0,0).
			if (Math.Abs (direction.X) >= Math.Abs (direction.Y) && Math.Abs (direction.X) >= Math.Abs (direction.Z))
			{
				point.Y = (normal1.Z*d2 - normal2.Z*d1) / direction.X;
				point.Z = -(normal1.Y*d2 - normal2.Y*d1) / direction.X;
			}
			else if (Math.Abs (direction.Y) >= Math.Abs (direction.X) && Math.Abs (direction.Y) >= Math.Abs (direction.Z))
			{
				point.Z = (normal1.X*d2 - normal2.X*d1) / direction.Y;
				point.X = -(normal1.Z*d2 - normal2.Z*d1) / direction.Y;
			}
			else
			{
				point.X = (normal1.Y*d2 - normal2.Y*d1) / direction.Z;
				point.Y = -(normal1.X*d2 - normal2.X*d1) / direction.Z;
			}

			var line = new Line3D();
			line.Anchor = point;
			// Normalized only after the point is found, because the formulas above need the raw
			// cross product.
			direction.Normalize ();
			line.Direction = direction;

			return line;
		}

		public static Vector3D? PlaneIntersection (Plane3D Plane1, Plane3D Plane2, Plane3D Plane3)
		{
			float precision = 1e-6f;
			Line3D? interaction = PlaneIntersection (Plane1, Plane2);

			if (!interaction.HasValue)
				return null;

			var l = interaction.Value;

			double normalPlane3DotLineDirection = Vector3D.DotProduct (Plane3.Normal, l.Direction);
			// A line parallel to the third plane has no single crossing.
			if (Math.Abs (normalPlane3DotLineDirection) < precision)
				return null;

			var p = new Vector3D(l.Anchor.X, l.Anchor.Y, l.Anchor.Z);
			var a = Vector3D.DotProduct (Plane3.Normal, p);

			// Solves dot(N3, p + t*dir) + D3 = 0 for t.
			double d = (-Plane3.Distance - a) / normalPlane3DotLineDirection;
			if (Math.Abs (d) < precision)
				return null;

			var intersectionPOint = p + l.Direction * d;
			return intersectionPOint;
		}
		internal Point3D ProjectPoint (Point3D point)
		{
			double distance = this.GetDistance (point);
			// Plane z=5 (Distance -5) and point (2,3,9) give a distance of 4, so the result is
			// (2,3,5).
			Point3D result = point - distance * this.Normal;
			
			return result;
		}
		
		internal Point3D ClosestPointToOrigin ()
		{
			// 0 point of the plane 
			return this.ProjectPoint (new Point3D (0, 0, 0));
		}
		
		public Vector3D Horizontal2D ()
		{
			// horizontal vector - vector from the 0 point to x + 1 positive and the right.
			Point3D point0 = this.ClosestPointToOrigin ();
			
			// A normal along X alone would project an X offset to zero length, so Y is used then.
			if (Normal.Y != 0 || Normal.Z != 0)
				point0.Offset (1, 0, 0);
			else
				point0.Offset (0, 1, 0);
			
			Vector3D v = this.ProjectPoint (point0) - this.ClosestPointToOrigin ();
			
			v.Normalize ();
			
			return v;
		}
		
		/// <summary>
		/// Unit length only when Normal is a unit vector.
		/// </summary>
		public Vector3D Vertical2D ()
		{
			// vertical vector - normal crossproduct with horizontal
			return Vector3D.CrossProduct (this.Normal, this.Horizontal2D ());
		}
		
		/// <summary>
		/// Rebuilds the basis on each call and measures from the plane point nearest the origin.
		/// </summary>
		public System.Drawing.PointF To2D (Point3D p1)
		{
			Point3D pointOnPlane = this.ProjectPoint (p1);
			
			Vector3D horizontal2d, vertical2d;
			
			horizontal2d = this.Horizontal2D ();
			vertical2d = this.Vertical2D ();
			
			Vector3D v = pointOnPlane - this.ClosestPointToOrigin ();
			
			return new System.Drawing.PointF (
				
				(float)Vector3D.DotProduct (horizontal2d, v),
				
				(float)Vector3D.DotProduct (vertical2d, v)
				);
		}
		
		internal System.Drawing.PointF To2D2 (SharpDX.Vector3 vector)
		{
			return this.To2D (new Point3D (vector.X, vector.Y, vector.Z));
		}
		
		/// <summary>
		/// Undoes To2D for points on the plane when the basis is orthonormal.
		/// </summary>
		public Point3D To3D (System.Drawing.PointF p1)
		{
			return this.ClosestPointToOrigin () + p1.X * this.Horizontal2D () + p1.Y * this.Vertical2D ();
		}
	}
}
