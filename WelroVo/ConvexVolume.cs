/*
 * Builds convex regions from sets of clip planes and uses them to clip line segments and depth
 * ranges. ClipPlane stores a plane as two three-component vectors plus their dot product.
 * ConvexVolume holds an array of them and, once closed, clips a segment by narrowing an enter/exit
 * parameter interval across every plane. SliceVolume fills six planes into a box from a screen
 * rectangle and the renderer's view-projection, while BoundedVolume appends one plane per screen
 * line up to a fixed capacity. While the volume is open, Validate and ResolveDepth leave the input
 * range as it is.
 */
using System;
using WelroVo;

/// <summary>
/// A six-plane box volume; the base constructor allocates all six planes up front, so Build only
/// overwrites them.
/// </summary>
internal class SliceVolume : ConvexVolume {
	public SliceVolume()
		: base(6) {
	}

	/// <summary>
	/// Reopens the volume without clearing the planes, so a later Build or SetPlane closes it again
	/// with whatever planes it then holds.
	/// </summary>
	public void Reset() {
		IsClosed = false;
	}

	public void Build(float[,] region, DicomImage3D image, int[] viewport) {
		Camera camera = image.renderer;
		camera.UpdateMatrices();
		// A rectangle with zero width or height returns early and leaves the previous planes and
		// IsClosed untouched.
		if (region[0, 0] == region[1, 0] || region[0, 1] == region[1, 1]) {
			return;
		}
		float[] transposed = new float[16];
		GeometryMath.Transpose4(camera.GetViewProjection(), transposed);
		float[] zAxis = new float[4] { 0f, 0f, 1f, 0f };
		float[] xAxis = new float[4] { 1f, 0f, 0f, 0f };
		float[] yAxis = new float[4] { 0f, 1f, 0f, 0f };
		float[] xDirection = new float[4];
		float[] yDirection = new float[4];
		float[] zDirection = new float[4];
		// Each direction is the transposed view-projection applied to one unit axis, normalized in
		// its first three components; these give the directions the box faces along.
		GeometryMath.TransformVector4(transposed, xAxis, xDirection);
		GeometryMath.Normalize3(xDirection);
		GeometryMath.TransformVector4(transposed, yAxis, yDirection);
		GeometryMath.Normalize3(yDirection);
		GeometryMath.TransformVector4(transposed, zAxis, zDirection);
		GeometryMath.Normalize3(zDirection);
		float[] origin = new float[3];
		float[] minCorner = new float[3];
		float[] maxCorner = new float[3];
		// UnprojectPoint receives the viewport's half-size twice.
		float[] center = new float[2] { viewport[0] / 2f, viewport[1] / 2f };
		// Exactly one of these four branches runs, because equal coordinates returned above. Each
		// makes minCorner the smaller x and y at depth -2 and maxCorner the larger x and y at
		// depth 2. For example, corners (300,50) and (100,200) unproject (100,50) and (300,200).
		if (region[0, 0] < region[1, 0] && region[0, 1] < region[1, 1]) {
			camera.UnprojectPoint(region[0, 0], region[0, 1], -2f, minCorner, center, center);
			camera.UnprojectPoint(region[1, 0], region[1, 1], 2f, maxCorner, center, center);
		}
		if (region[0, 0] > region[1, 0] && region[0, 1] > region[1, 1]) {
			camera.UnprojectPoint(region[0, 0], region[0, 1], 2f, maxCorner, center, center);
			camera.UnprojectPoint(region[1, 0], region[1, 1], -2f, minCorner, center, center);
		}
		if (region[0, 0] > region[1, 0] && region[0, 1] < region[1, 1]) {
			camera.UnprojectPoint(region[1, 0], region[0, 1], -2f, minCorner, center, center);
			camera.UnprojectPoint(region[0, 0], region[1, 1], 2f, maxCorner, center, center);
		}
		if (region[0, 0] < region[1, 0] && region[0, 1] > region[1, 1]) {
			camera.UnprojectPoint(region[0, 0], region[1, 1], -2f, minCorner, center, center);
			camera.UnprojectPoint(region[1, 0], region[0, 1], 2f, maxCorner, center, center);
		}
		// The first corner at depth 2 anchors the plane that faces along +z.
		camera.UnprojectPoint(region[0, 0], region[0, 1], 2f, origin, center, center);
		SetPlane(origin, zDirection, 0);
		GeometryMath.Negate3(zDirection);
		SetPlane(minCorner, zDirection, 1);
		SetPlane(maxCorner, yDirection, 2);
		SetPlane(maxCorner, xDirection, 3);
		// The negations must follow the planes that use the unnegated directions. Reordering them
		// would point the min and max faces the same way and leave the box open on one side.
		GeometryMath.Negate3(xDirection);
		GeometryMath.Negate3(yDirection);
		SetPlane(minCorner, yDirection, 4);
		SetPlane(minCorner, xDirection, 5);
		IsClosed = true;
	}
}
/// <summary>
/// Points inside satisfy dot(direction, p) &lt;= Distance for every plane.
/// </summary>
internal class ConvexVolume : CameraBase {
	/// <summary>
	/// Number of planes that the clip loops, SetPlane and GetPlane use.
	/// </summary>
	internal int PlaneCount;

	/// <summary>
	/// False means no clipping: Validate accepts any segment and ResolveDepth returns the full
	/// range.
	/// </summary>
	protected bool IsClosed;

	protected ClipPlane[] Planes;

	public override CameraBase Clone() {
		return new ConvexVolume(this);
	}

	public override void CopyFrom(CameraBase source) {
		ConvexVolume other = (ConvexVolume)source;
		// The existing ClipPlane objects are overwritten in place when the counts match, so outside
		// references to them see the new values.
		if (PlaneCount == other.PlaneCount) {
			for (int i = 0; i < PlaneCount; i++) {
				Planes[i].Set(other.Planes[i]);
			}
		} else {
			Planes = new ClipPlane[other.PlaneCount];
			PlaneCount = other.PlaneCount;
			for (int i = 0; i < PlaneCount; i++) {
				Planes[i] = new ClipPlane(other.Planes[i]);
			}
		}
		IsClosed = other.IsClosed;
	}

	public ConvexVolume() {
		PlaneCount = 0;
		IsClosed = false;
	}

	/// <summary>
	/// PlaneCount is zeroed first so that CopyFrom takes the reallocating branch whenever the
	/// source has planes.
	/// </summary>
	public ConvexVolume(ConvexVolume source) {
		PlaneCount = 0;
		IsClosed = false;
		CopyFrom(source);
	}

	/// <summary>
	/// All count planes start zeroed and count as in use at once.
	/// </summary>
	public ConvexVolume(int count) {
		Planes = new ClipPlane[count];
		PlaneCount = count;
		for (int i = 0; i < PlaneCount; i++) {
			Planes[i] = new ClipPlane();
		}
		IsClosed = false;
	}

	/// <summary>
	/// Plane directions are moved by the inverse-transpose with w = 0 and renormalized, and
	/// positions by the matrix itself with w = 1. Distance is then recomputed so the plane equation
	/// matches the moved plane.
	/// </summary>
	public override void SetMatrix(float[] matrix) {
		float[] inverse = new float[16];
		float[] transposed = new float[16];
		float[] temp = new float[4];
		GeometryMath.Invert4(matrix, inverse);
		GeometryMath.Transpose4(inverse, transposed);
		for (int i = 0; i < PlaneCount; i++) {
			float[] vector = new float[4] { Planes[i].Point[0], Planes[i].Point[1], Planes[i].Point[2], 0f };
			GeometryMath.TransformVector4(transposed, vector, temp);
			GeometryMath.Normalize3(temp);
			Planes[i].Point[0] = temp[0];
			Planes[i].Point[1] = temp[1];
			Planes[i].Point[2] = temp[2];
			// temp is reused for the position once the direction has been written back.
			Array.Copy(Planes[i].Normal, temp, 3);
			temp[3] = 1f;
			GeometryMath.TransformVector4(matrix, temp, vector);
			Array.Copy(vector, Planes[i].Normal, 3);
			Planes[i].Distance = GeometryMath.Dot3(Planes[i].Normal, Planes[i].Point);
		}
	}

	/// <summary>
	/// Reorders the components of each plane's direction and position by the axes indices, e.g.
	/// axes {2,0,1} turns (a,b,c) into (c,a,b). Distance is recomputed but keeps its value, since a
	/// dot product does not change when both vectors are permuted alike.
	/// </summary>
	public override void SetViewport(int[] axes) {
		float[] first = new float[3];
		float[] second = new float[3];
		for (int i = 0; i < PlaneCount; i++) {
			first[0] = Planes[i].Point[axes[0]];
			first[1] = Planes[i].Point[axes[1]];
			first[2] = Planes[i].Point[axes[2]];
			second[0] = Planes[i].Normal[axes[0]];
			second[1] = Planes[i].Normal[axes[1]];
			second[2] = Planes[i].Normal[axes[2]];
			Planes[i].Set(first, second);
		}
	}

	/// <summary>
	/// The copy of direction is normalized, so the caller's array is left unchanged. IsClosed is
	/// set even when the index is out of range and false is returned.
	/// </summary>
	public bool SetPlane(float[] position, float[] direction, int index) {
		float[] unit = new float[3];
		IsClosed = true;
		unit[0] = direction[0];
		unit[1] = direction[1];
		unit[2] = direction[2];
		GeometryMath.Normalize3(unit);
		if (index < PlaneCount) {
			Planes[index].Set(unit, position);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Writes to hit the point at parameter t along the line through start and end, where t may
	/// fall outside 0..1. Returns false when the line is parallel to the plane.
	/// </summary>
	public bool IntersectPlane(float[] start, float[] end, float[] hit, int index, float[] side) {
		float[] direction = new float[3]
		{
			end[0] - start[0],
			end[1] - start[1],
			end[2] - start[2]
		};
		float numerator = -GeometryMath.Dot3(start, Planes[index].Point) + Planes[index].Distance;
		float denominator = GeometryMath.Dot3(direction, Planes[index].Point);
		if (denominator == 0f) {
			return false;
		}
		float t = numerator / denominator;
		hit[0] = start[0] + t * direction[0];
		hit[1] = start[1] + t * direction[1];
		hit[2] = start[2] + t * direction[2];
		if (denominator < 0f) {
			side[0] = -1f;
		} else {
			side[1] = 1f;
		}
		return true;
	}

	/// <summary>
	/// Reverses SetPlane's storage order, so the vectors come back in the roles they were passed
	/// in.
	/// </summary>
	public bool GetPlane(float[] position, float[] direction, int index) {
		if (index < PlaneCount) {
			Array.Copy(Planes[index].Point, direction, 3);
			Array.Copy(Planes[index].Normal, position, 3);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Clips the segment from point to (x, y, farZ) and returns its clipped z range. Example: point
	/// z 0, farZ 10, a plane facing (0,0,1) with Distance 4 gives t 0.4, so farDepth is 4.
	/// </summary>
	public override bool ResolveDepth(float[] point, float farZ, ref float nearDepth, ref float farDepth) {
		if (!IsClosed) {
			nearDepth = point[2];
			farDepth = farZ;
			return true;
		}
		float enter = 0f;
		float exit = 1f;
		// The segment runs only along z, so only each direction's z component enters the
		// denominator.
		float length = farZ - point[2];
		for (int i = 0; i < PlaneCount; i++) {
			// Point holds the plane's unit direction here, because SetPlane passes the direction
			// first into ClipPlane.Set. Distance is its dot product with the stored position.
			float numerator = -GeometryMath.Dot3(point, Planes[i].Point) + Planes[i].Distance;
			float denominator = length * Planes[i].Point[2];
			if (denominator != 0f) {
				float t = numerator / denominator;
				if (denominator < 0f) {
					enter = Math.Max(enter, t);
					if (enter > exit) {
						return false;
					}
				} else {
					exit = Math.Min(exit, t);
					if (exit < enter) {
						return false;
					}
				}
			} else if (numerator < 0f) {
				return false;
			}
		}
		// A false return leaves nearDepth and farDepth as the caller passed them.
		nearDepth = point[2] + enter * length;
		farDepth = point[2] + exit * length;
		return true;
	}

	/// <summary>
	/// Clips start and end in place to the part of the segment inside every plane. Example: (0,0,0)
	/// to (10,0,0) against direction (1,0,0) with Distance 5 gives t 0.5, so end becomes (5,0,0).
	/// </summary>
	public override bool Validate(float[] start, float[] end) {
		if (!IsClosed) {
			return true;
		}
		float enter = 0f;
		float exit = 1f;
		float[] direction = new float[3]
		{
			end[0] - start[0],
			end[1] - start[1],
			end[2] - start[2]
		};
		for (int i = 0; i < PlaneCount; i++) {
			ClipPlane plane = Planes[i];
			float numerator = -GeometryMath.Dot3(start, plane.Point) + plane.Distance;
			float denominator = GeometryMath.Dot3(direction, plane.Point);
			if (denominator != 0f) {
				float t = numerator / denominator;
				// A negative denominator means the segment moves into the inside half-space, so t
				// is an entry bound; otherwise it is an exit bound.
				if (denominator < 0f) {
					enter = Math.Max(enter, t);
					if (enter > exit) {
						return false;
					}
				} else {
					exit = Math.Min(exit, t);
					if (exit < enter) {
						return false;
					}
				}
			} else if (numerator < 0f) {
				// A segment parallel to a plane and wholly outside it cannot be inside, whatever t
				// range is left.
				return false;
			}
		}
		// end is updated before start because both results are computed from the original start.
		end[0] = start[0] + exit * direction[0];
		end[1] = start[1] + exit * direction[1];
		end[2] = start[2] + exit * direction[2];
		start[0] = start[0] + enter * direction[0];
		start[1] = start[1] + enter * direction[1];
		start[2] = start[2] + enter * direction[2];
		return true;
	}
}
/// <summary>
/// Distance always equals the dot product of Point and Normal after each constructor or Set, which
/// keeps it valid whichever vector holds the direction.
/// </summary>
internal sealed class ClipPlane {
	public float[] Point;

	public float[] Normal;

	public float Distance;

	public ClipPlane()
	{
		Point = new float[3];
		Normal = new float[3];
		Distance = 0f;
	}

	public ClipPlane(float[] point, float[] normal)
	{
		Point = new float[3];
		Normal = new float[3];
		Array.Copy(point, Point, 3);
		Array.Copy(normal, Normal, 3);
		Distance = GeometryMath.Dot3(Normal, Point);
	}

	public ClipPlane(ClipPlane source)
	{
		Point = new float[3];
		Normal = new float[3];
		Array.Copy(source.Point, Point, 3);
		Array.Copy(source.Normal, Normal, 3);
		Distance = source.Distance;
	}

	public void Set(ClipPlane source) {
		Array.Copy(source.Point, Point, 3);
		Array.Copy(source.Normal, Normal, 3);
		Distance = source.Distance;
	}

	/// <summary>
	/// Arrays are copied, so later changes to the caller's arrays do not affect the plane.
	/// </summary>
	public void Set(float[] point, float[] normal) {
		Array.Copy(point, Point, 3);
		Array.Copy(normal, Normal, 3);
		Distance = GeometryMath.Dot3(Normal, Point);
	}
}
/// <summary>
/// Planes holds MaxPlaneCount slots, of which the first PlaneCount are in use and clipped against.
/// </summary>
internal class BoundedVolume : ConvexVolume {
	internal int MaxPlaneCount;

	public override CameraBase Clone() {
		return new BoundedVolume(this);
	}

	/// <summary>
	/// The base default constructor leaves Planes null and MaxPlaneCount zero, so CopyFrom
	/// allocates unless the source's capacity is also zero.
	/// </summary>
	public BoundedVolume(BoundedVolume source)
	{
		CopyFrom(source);
	}

	public override void CopyFrom(CameraBase source) {
		BoundedVolume other = (BoundedVolume)source;
		// All capacity slots are copied, including those beyond PlaneCount.
		if (MaxPlaneCount == other.MaxPlaneCount) {
			for (int i = 0; i < MaxPlaneCount; i++) {
				Planes[i].Set(other.Planes[i]);
			}
			PlaneCount = other.PlaneCount;
		} else {
			Planes = new ClipPlane[other.MaxPlaneCount];
			PlaneCount = other.PlaneCount;
			MaxPlaneCount = other.MaxPlaneCount;
			for (int i = 0; i < MaxPlaneCount; i++) {
				Planes[i] = new ClipPlane(other.Planes[i]);
			}
		}
		IsClosed = other.IsClosed;
	}

	public BoundedVolume(int count) : base(count) {
		MaxPlaneCount = count;
		PlaneCount = 0;
	}

	public void Reset() {
		IsClosed = false;
		PlaneCount = 0;
	}

	/// <summary>
	/// Adds one plane that contains the screen line and the slicer's Z axis, and returns false for
	/// a zero-length line or when no slot is free.
	/// </summary>
	public bool Build(float[,] line, DicomImage3D image, int[] viewport) {
		VolumeSlicer slicer = image.renderer;
		if (line[0, 0] == line[1, 0] && line[0, 1] == line[1, 1]) {
			return false;
		}
		// This is set before the capacity check, so a full volume is still closed when false is
		// returned.
		IsClosed = true;
		float[] axis = new float[3];
		float[] start = new float[3];
		float[] end = new float[3];
		float[] normal = new float[3];
		float[] center = new float[2] { viewport[0] / 2f, viewport[1] / 2f };
		slicer.GetAxisZ(axis);
		slicer.UnprojectPoint(line[0, 0], line[0, 1], 0f, start, center, center);
		slicer.UnprojectPoint(line[1, 0], line[1, 1], 0f, end, center, center);
		// start is overwritten with the difference of the two unprojected endpoints.
		GeometryMath.Subtract3(start, start, end);
		// Swapping the line's endpoints flips this normal and so flips which half-space is kept.
		GeometryMath.Cross3(axis, start, normal);
		if (PlaneCount >= MaxPlaneCount) {
			return false;
		}
		int index = PlaneCount;
		// PlaneCount is raised so SetPlane's index check accepts the free slot, then set to one
		// past it. For example, with MaxPlaneCount 4 and PlaneCount 2, slot 2 is written and
		// PlaneCount ends at 3.
		PlaneCount = MaxPlaneCount;
		SetPlane(end, normal, index);
		index++;
		PlaneCount = index;
		return true;
	}
}
