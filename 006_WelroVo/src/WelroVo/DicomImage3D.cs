/*
 * Presents a DICOM volume as a 3D-rendered image whose whole view is one matrix from world
 * coordinates to normalized display coordinates, with its inverse used to map screen pixels back
 * into the world. Rotation, translation, scaling and view-plane setup rewrite that matrix and then
 * call ChangeView, which calls OnPositionChanged and clears display caches; lighting and sampling
 * settings call Update instead. Screen pixels map to -1..1 across a centred square whose side is
 * the shorter display side. Transfer functions, label-derived cut planes and slab planes are kept
 * here for the volume renderer, and SubImage and RenderLabelRegion read rendered float pixels back
 * from a GPU texture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX;
using SharpDX.Direct3D11;
using Color = System.Drawing.Color;
using Matrix = SharpDX.Matrix;
using Plane = WelroVo.Enums.Plane;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;
using Resource = SharpDX.Direct3D11.Resource;

namespace WelroVo
{
	public class DicomImage3D : DicomImage, IProjection
	{
		private RenderMode3D renderMode;

		private float slabThickness;

		private float specularExponent = 5f;

		private float specularIntensity = 0.4f;

		/// <summary>
		/// Sampling step; the setter raises values below 0.1 to 0.1.
		/// </summary>
		private float step = 0.5f;

		/// <summary>
		/// Value range that transferColours is spread across, set by SetTransferFunction or
		/// SetDefaultTransferFunction.
		/// </summary>
		internal float transferMin;

		internal float transferMax;

		internal SharpDX.Color[] transferColours;

		private float diffuseReflection = 0.4f;

		/// <summary>
		/// Never below 1 once set through the property; returned by EffectiveDownSample.
		/// </summary>
		private float downSample = 1f;

		private float earlyRayTermination = 0.95f;

		/// <summary>
		/// World-to-display transform; DisplayToWorld recomputes its inverse on each access.
		/// </summary>
		private Matrix viewMatrix;

		private Vector3 lightDirection = new Vector3(0f, 1f, 1f);

		private float lightIntensity = 0.6f;

		private bool parallelView = true;

		private readonly DicomVolume volume;

		/// <summary>
		/// Each entry holds a unit normal in XYZ and, in W, the dot product of that normal with a
		/// point on the plane; Clip appends to this list through AddCutPlane.
		/// </summary>
		public List<Vector4> CutPlanes = new List<Vector4>();

		/// <summary>
		/// Setting RenderMode runs ChangeView before the view matrix is built; SetViewPlane comes
		/// last and, with Recentre true, a non-zero zoom and the coronal plane, it never reads the
		/// unset matrix.
		/// </summary>
		public DicomImage3D(DicomVolume volume, RenderMode3D Type)
		{
			this.volume = volume;
			DataSet = volume.PrimaryImage.DataSet;
			RenderMode = Type;
			Step = 0.5f;
			// Average mode starts with a 5-unit slab so GetSlabPlanes yields planes at once; other
			// modes start with none.
			if (Type == RenderMode3D.Average)
				SlabThickness = 5f;
			else
				SlabThickness = 0f;
			SetViewPlane(Plane.Coronal, true, 1f);
		}

		public RenderMode3D RenderMode
		{
			get
			{
				return renderMode;
			}
			set
			{
				renderMode = value;
				ChangeView();
			}
		}

		public DicomVolume Volume
		{
			get
			{
				return volume;
			}
		}

		public override Size RenderedSize
		{
			get
			{
				// Square whose side is the largest volume dimension, e.g. 512x512 pixels by 300
				// frames gives 512x512.
				int num = Math.Max(Volume.Height, Math.Max(Volume.Width, Volume.FrameCount));
				return new Size(num, num);
			}
		}

		internal Matrix DisplayToWorld
		{
			get
			{
				// SharpDX Matrix is a struct, so inverting this copy leaves viewMatrix untouched.
				Matrix result = viewMatrix;
				result.Invert();
				return result;
			}
		}

		public float DownSample
		{
			get
			{
				return downSample;
			}
			set
			{
				// Values below 1 are raised to 1, and an unchanged value skips the re-render.
				float newValue = Math.Max(1f, value);
				if (newValue == downSample)
					return;
				downSample = newValue;
				Update();
			}
		}

		public float SlabThickness
		{
			get
			{
				return slabThickness;
			}
			set
			{
				if (slabThickness == value)
					return;
				slabThickness = value;
				Update();
			}
		}

		public float Step
		{
			get
			{
				return step;
			}
			set
			{
				float newValue = Math.Max(value, 0.1f);
				if (step == value)
					return;
				step = newValue;
				Update();
			}
		}

		public float DiffuseReflection
		{
			get
			{
				return diffuseReflection;
			}
			set
			{
				diffuseReflection = value;
				Update();
			}
		}

		public float SpecularExponent
		{
			get
			{
				return specularExponent;
			}
			set
			{
				specularExponent = value;
				Update();
			}
		}

		public float SpecularIntensity
		{
			get
			{
				return specularIntensity;
			}
			set
			{
				specularIntensity = value;
				Update();
			}
		}

		public float LightIntensity
		{
			get
			{
				return lightIntensity;
			}
			set
			{
				lightIntensity = value;
				Update();
			}
		}

		public Vector3 LightDirection
		{
			get
			{
				return lightDirection;
			}
			set
			{
				lightDirection = value;
				Update();
			}
		}

		public float EarlyRayTermination
		{
			get
			{
				return earlyRayTermination;
			}
			set
			{
				earlyRayTermination = value;
				Update();
			}
		}

		internal bool ParallelView
		{
			get
			{
				return parallelView;
			}
			set
			{
				if (value == parallelView)
					return;
				parallelView = value;
				Update();
			}
		}

		public Matrix Matrix3D
		{
			get
			{
				return viewMatrix;
			}
			set
			{
				viewMatrix = value;
				ChangeView();
			}
		}

		/// <summary>
		/// Converts a pixel offset to normalized units, where the shorter display side spans 2;
		/// e.g. 100 px on a 400x600 view moves 0.5. Post-multiplying applies it in display space.
		/// </summary>
		public void TranslatePixels(SizeF Offset, Size Size)
		{
			int num2 = Math.Min(Size.Width, Size.Height);
			viewMatrix *= Matrix.Translation(2f * Offset.Width / (float)num2, 2f * Offset.Height / (float)num2, 0f);
			ChangeView();
		}

		/// <summary>
		/// Angle is in degrees. Post-multiplying rotates about display-space axes through the
		/// display origin, after the existing view transform.
		/// </summary>
		public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null)
		{
			Axis.Normalize();
			viewMatrix *= Matrix.RotationAxis(GraphicsExtensions.ToVector3(Axis), GraphicsHelper.ToRadians(Angle));
			ChangeView();
		}

		public void Scale(float p)
		{
			viewMatrix *= Matrix.Scaling(p);
			ChangeView();
		}

		/// <summary>
		/// Pre-multiplying applies the offset in world units before the view transform, so it moves
		/// the scene in world space rather than on screen.
		/// </summary>
		public void TranslateMm(Vector3D Offset)
		{
			viewMatrix = Matrix.Translation(GraphicsExtensions.ToVector3(Offset)) * viewMatrix;
			ChangeView();
		}

		/// <summary>
		/// Moves the view along the current screen normal by Z world units.
		/// </summary>
		public void TranslateNormal(float Z)
		{
			Vector3 vector = ScreenNormal() * Z;
			TranslateMm(new Vector3D(vector.X, vector.Y, vector.Z));
		}

		/// <summary>
		/// Picks a centre and scale, then rebuilds the matrix from a normal and up vector for the
		/// requested plane.
		/// </summary>
		public void SetViewPlane(Plane Plane, bool Recentre, float Zoom)
		{
			Vector3 centre;
			if (Recentre)
				centre = GraphicsExtensions.ToVector3FromPoint(Volume.Centre);
			else
				centre = DisplayToWorld.TranslationVector;

			// A non-zero Zoom is relative to the volume: scaling by 2/MaxExtent makes zoom 1 fit
			// the largest extent into the -1..1 span, e.g. MaxExtent 400 gives 0.005. Zero keeps
			// the current scale, read as the length of the matrix's first row.
			if (Zoom != 0f)
				Zoom *= 2f / Volume.MaxExtent;
			else
				Zoom = viewMatrix.Row1.Length();

			switch (Plane)
			{
			case Plane.Unchanged:
				// W of 0 makes the transform ignore translation, giving the current screen-up
				// direction in world space.
				Vector3 up = (Vector3)Vector4.Transform(Vector4.UnitY, DisplayToWorld);
				SetViewFromVectors(centre, ScreenNormal(), up, Zoom);
				break;
			case Plane.Axial:
				SetViewFromVectors(centre, Vector3.UnitZ, Vector3.UnitY, Zoom);
				break;
			case Plane.Coronal:
				SetViewFromVectors(centre, Vector3.UnitY, -Vector3.UnitZ, Zoom);
				break;
			case Plane.Sagittal:
				SetViewFromVectors(centre, -Vector3.UnitX, -Vector3.UnitZ, Zoom);
				break;
			}
		}

		public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom)
		{
			SetViewFromVectors(GraphicsExtensions.ToVector3FromPoint(Centre), GraphicsExtensions.ToVector3(Normal), GraphicsExtensions.ToVector3(Up), Zoom * 2f / Volume.MaxExtent);
		}

		/// <summary>
		/// There are no 2D image coordinates in 3D mode, so both conversions always return null.
		/// </summary>
		public override PointF? ScreenToImage(PointF ScreenLocation, DicomViewer Viewer)
		{
			return null;
		}

		public override PointF? ImageToScreen(PointF ImageCoordinates, DicomViewer Viewer)
		{
			return null;
		}

		protected virtual void ChangeView()
		{
			OnPositionChanged();
			ClearCaches(CacheTypes.Display);
		}

		internal override void DrawGdi(PageViewport DrawParams, IViewerRenderer Renderer)
		{
			// 3D images are drawn only through DirectX; GDI drawing always throws.
			throw new DicomException(Exceptions.Draw3dInGdi);
		}

		internal override Texture2DResource MainDxRender(ImageRenderer Renderer, ImageFrame frame, PageViewport DrawParams)
		{
			return Renderer.RenderVolume(frame, DrawParams);
		}

		internal override float EffectiveDownSample()
		{
			return DownSample;
		}

		/// <summary>
		/// Moves Centre to the origin, rotates, moves back, then applies the existing view, so the
		/// scene turns in world space about Centre rather than about the display origin.
		/// </summary>
		public void RotateWorld(float Angle, Vector3D Axis, Vector3D Centre)
		{
			Axis.Normalize();
			Vector3 centre = GraphicsExtensions.ToVector3(Centre);
			Vector3 vector = GraphicsExtensions.ToVector3(Axis);
			Matrix matrix = Matrix.Translation(centre);
			matrix.Invert();
			matrix *= Matrix.RotationAxis(vector, GraphicsHelper.ToRadians(Angle));
			matrix *= Matrix.Translation(centre);
			matrix *= viewMatrix;
			viewMatrix = matrix;
			ChangeView();
		}

		/// <summary>
		/// Signed distances of all voxels from the current image plane; Forward gives the farthest
		/// point in front, otherwise the farthest behind as a positive number.
		/// </summary>
		public float DistanceToFarVertex(bool Forward)
		{
			Plane3D? plane = ImagePlane(Frame);
			IEnumerable<double> distances = Volume.EnumerateVoxels().Select(point => plane.Value.GetDistance(point));
			if (Forward)
				return (float)distances.Max();
			return (float)(-distances.Min());
		}

		internal void SetViewFromVectors(Vector3 centre, Vector3 normal, Vector3 up, float zoom)
		{
			viewMatrix = MatrixExtensions.CreateBasisMatrix(centre, normal, up, zoom);
			ChangeView();
		}

		protected internal override bool IsLabelValid(DicomLabel Label)
		{
			return Label.ScaleMode != ScaleMode.doLabelScaleImage;
		}

		/// <summary>
		/// Plane through the display centre (pixel 50,50 of 100x100 maps to normalized 0,0) with
		/// the screen normal; the frame argument is not used.
		/// </summary>
		public override Plane3D? ImagePlane(int Frame1)
		{
			Point3D worldPoint = PixelToWorld(new PointF(50f, 50f), new Size(100, 100));
			Vector3 vector = new Vector3(0f, 0f, 1f);
			vector = Vector3.TransformNormal(vector, DisplayToWorld);
			vector.Normalize();
			return new Plane3D(new Vector3D(vector.X, vector.Y, vector.Z), worldPoint);
		}

		/// <summary>
		/// Inverse of ScreenToNormalized; e.g. on 800x600 the square side is 600 with an x margin
		/// of 100, so projected x 0 lands at pixel 400.
		/// </summary>
		private static PointF ProjectedToScreen(Vector4 projected, Size displaySize)
		{
			float num = Math.Min(displaySize.Width, displaySize.Height);
			float num2 = (displaySize.Width - num) / 2f;
			float num3 = (displaySize.Height - num) / 2f;
			return new PointF((projected.X + 1f) * num / 2f + num2, (projected.Y + 1f) * num / 2f + num3);
		}

		/// <summary>
		/// No 2D transform applies in 3D, so the identity matrix is returned.
		/// </summary>
		protected override System.Drawing.Drawing2D.Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding)
		{
			return new System.Drawing.Drawing2D.Matrix();
		}

		internal override PointF WorldToImage(Point3D WorldLocation, Size DisplaySize, int Frame)
		{
			return ProjectedToScreen(Vector3.Transform(GraphicsExtensions.ToVector3FromPoint(WorldLocation), viewMatrix), DisplaySize);
		}

		internal override PointF WorldToScreen(Point3D WorldLocation, Size DisplaySize)
		{
			return WorldToImage(WorldLocation, DisplaySize, Frame);
		}

		internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
		{
			return PixelToWorld(ScreenLocation, Size);
		}

		/// <summary>
		/// World length of one horizontal screen pixel at the current zoom.
		/// </summary>
		internal float WorldPixelSize(Size displaySize)
		{
			Point3D origin = ScreenToWorld(new PointF(0f, 0f), displaySize).Value;
			Vector3D val = ScreenToWorld(new PointF(1f, 0f), displaySize).Value - origin;
			return (float)val.Length;
		}

		/// <summary>
		/// Stores the table as given; any colour with zero alpha becomes all-zero black before
		/// conversion.
		/// </summary>
		public void SetTransferFunction(float Min, float Max, Color[] Colours)
		{
			transferMin = Min;
			transferMax = Max;
			transferColours = new SharpDX.Color[Colours.Length];
			for (int index = 0; index < Colours.Length; index++)
			{
				transferColours[index] = (Colours[index].A == 0) ? new SharpDX.Color(0, 0, 0, 0) : GraphicsExtensions.ToColor(Colours[index]);
			}
			ChangeView();
		}

		/// <summary>
		/// Builds a table from keyed control points sorted by key, linearly interpolating between
		/// neighbours with one entry per key step, capped at 1024 entries. At least two points with
		/// different keys are needed, since each segment reads the next entry.
		/// </summary>
		public void SetTransferFunction(IEnumerable<KeyValuePair<int, Color>> ColourList)
		{
			IOrderedEnumerable<KeyValuePair<int, Color>> ordered = ColourList.OrderBy(entry => entry.Key);
			int first = ordered.First().Key;
			int last = ordered.Last().Key;
			float scale = 1f;
			int count = last - first + 1;
			// Wide ranges are resampled, e.g. keys 0..4095 give count 4096, scale 4, and entry i
			// samples key 4i.
			if (count > 1024)
			{
				scale = count / 1024f;
				count = 1024;
			}

			Color[] colours = new Color[count];
			int segment = -1;
			Color lowColour = Color.Transparent;
			Color highColour = Color.Transparent;
			int lowKey = 0;
			int highKey = 0;
			for (int index = 0; index < count; index++)
			{
				float position = index * scale + first;
				// Segment starts at -1 so the first pass loads segment 0; it then advances until
				// position falls between lowKey and highKey.
				while (segment < 0 || position > ordered.ElementAt(segment + 1).Key)
				{
					segment++;
					lowColour = ordered.ElementAt(segment).Value;
					highColour = ordered.ElementAt(segment + 1).Value;
					lowKey = ordered.ElementAt(segment).Key;
					highKey = ordered.ElementAt(segment + 1).Key;
					if (lowColour.A == 0)
						lowColour = Color.FromArgb(0, 0, 0, 0);
					if (highColour.A == 0)
						highColour = Color.FromArgb(0, 0, 0, 0);
				}

				// E.g. lowKey 100, highKey 200 and position 150 give fraction 0.5, an even mix of
				// the two colours.
				float fraction = (position - lowKey) / (highKey - lowKey);
				colours[index] = Color.FromArgb((int)(lowColour.A * (1f - fraction) + highColour.A * fraction), (int)(lowColour.R * (1f - fraction) + highColour.R * fraction), (int)(lowColour.G * (1f - fraction) + highColour.G * fraction), (int)(lowColour.B * (1f - fraction) + highColour.B * fraction));
			}

			SetTransferFunction((float)first, (float)last, colours);
		}

		/// <summary>
		/// Display Z axis expressed in world space; TransformNormal ignores translation.
		/// </summary>
		public Vector3 ScreenNormal()
		{
			Vector3 result = Vector3.TransformNormal(Vector3.UnitZ, DisplayToWorld);
			result.Normalize();
			return result;
		}

		/// <summary>
		/// A rectangle label becomes four cut planes along its edges and a line label becomes one;
		/// every other label type throws.
		/// </summary>
		public void Clip(DicomLabel Label, Size DisplayArea)
		{
			RectangleF area = Label.Area;
			// Normalizing gives the rectangle a positive size, so its four corners are always
			// visited in the same winding.
			if (Label.LabelType == LabelType.Rectangle)
				area = GraphicsHelper.NormalizeRectangle(area);

			Vector3 topLeft = GraphicsExtensions.ToVector3FromPoint(PixelToWorld(area.Location, DisplayArea));
			Vector3 bottomRight = GraphicsExtensions.ToVector3FromPoint(PixelToWorld(area.Location + area.Size, DisplayArea));
			LabelType labelType = Label.LabelType;

			if (labelType == LabelType.Rectangle)
			{
				Vector3 topRight = GraphicsExtensions.ToVector3FromPoint(PixelToWorld(new PointF(area.Right, area.Top), DisplayArea));
				Vector3 bottomLeft = GraphicsExtensions.ToVector3FromPoint(PixelToWorld(new PointF(area.Left, area.Bottom), DisplayArea));
				AddCutPlane(topLeft, topRight);
				AddCutPlane(topRight, bottomRight);
				AddCutPlane(bottomRight, bottomLeft);
				AddCutPlane(bottomLeft, topLeft);
				return;
			}

			if (labelType == LabelType.Line)
			{
				AddCutPlane(topLeft, bottomRight);
				return;
			}

			throw new DicomException(Exceptions.UnsupportedLabelTypeForClipping);
		}

		/// <summary>
		/// The cross product of the edge and the screen normal is perpendicular to both, so the
		/// plane contains the edge and the viewing direction, and W places it through start.
		/// </summary>
		private void AddCutPlane(Vector3 start, Vector3 end)
		{
			Vector3 vector = ScreenNormal();
			Vector3 vector2 = Vector3.Cross(end - start, vector);
			vector2.Normalize();
			float w = Vector3.Dot(vector2, start);
			CutPlanes.Add(new Vector4(vector2, w));
		}

		/// <summary>
		/// Maps pixels to -1..1 across the centred square; e.g. on 800x600, x 400 gives
		/// (800-200)/600-1 = 0.
		/// </summary>
		internal static PointF ScreenToNormalized(PointF point, Size displaySize)
		{
			float num = Math.Min(displaySize.Width, displaySize.Height);
			return new PointF((point.X * 2f - (displaySize.Width - num)) / num - 1f, (point.Y * 2f - (displaySize.Height - num)) / num - 1f);
		}

		/// <summary>
		/// Unprojects at display depth 0; TransformCoordinate divides by W.
		/// </summary>
		public Point3D PixelToWorld(PointF Point, Size DisplaySize)
		{
			PointF pointF = ScreenToNormalized(Point, DisplaySize);
			Vector3 vector = Vector3.TransformCoordinate(new Vector3(pointF.X, pointF.Y, 0f), DisplayToWorld);
			return new Point3D(vector.X, vector.Y, vector.Z);
		}

		/// <summary>
		/// Describes the current view as a flat image: origin at the top-left pixel, unit axes
		/// along screen right and down, and world size per pixel.
		/// </summary>
		internal override DicomImage.ImageGeometry CalculatePosInfo(Size sz, int Frame)
		{
			DicomImage.ImageGeometry geometry = new DicomImage.ImageGeometry();
			geometry.IsVisible = true;
			// An empty size is replaced by 200x100 so the spacing divisions have non-zero
			// denominators.
			if (sz == Size.Empty)
				sz = new Size(200, 100);

			Point3D origin = ScreenToWorld(PointF.Empty, sz).Value;
			Point3D right = ScreenToWorld(new PointF(sz.Width, 0f), sz).Value;
			Point3D down = ScreenToWorld(new PointF(0f, sz.Height), sz).Value;
			geometry.Axis = right - origin;
			geometry.Direction = down - origin;
			geometry.Spacing2 = geometry.Axis.Length / sz.Width;
			geometry.Thickness = geometry.Direction.Length / sz.Height;
			geometry.Size3 = new SizeF((float)geometry.Axis.Length, (float)geometry.Direction.Length);
			geometry.Axis.Normalize();
			geometry.Direction.Normalize();
			geometry.Origin = origin;
			return geometry;
		}

		public SizeF CurrentPixelScale(Size DisplaySize)
		{
			Point3D pt = PixelToWorld(default(PointF), DisplaySize);
			Vector3D val = PixelToWorld(new PointF(1f, 0f), DisplaySize) - pt;
			float num2 = (float)val.Length;
			return new SizeF(num2, num2);
		}

		internal byte[] GetScreenLut()
		{
			return (byte[])(object)ScreenLUT(8);
		}

		/// <summary>
		/// Only Minimum, Average and Maximum modes with a positive thickness yield planes: two
		/// facing opposite ways, each half the thickness from the display centre, in volume
		/// coordinates.
		/// </summary>
		internal IEnumerable<Vector4> GetSlabPlanes()
		{
			List<Vector4> list = new List<Vector4>();
			bool projection = RenderMode == RenderMode3D.Minimum || RenderMode == RenderMode3D.Average || RenderMode == RenderMode3D.Maximum;
			if (projection && SlabThickness > 0f)
			{
				Vector3 vector = ScreenNormal() * SlabThickness / 2f;
				Vector3 val = GraphicsExtensions.ToVector3FromPoint(PixelToWorld(new PointF(0f, 0f), new Size(100, 100)));
				// Maps display axes into volume space; crossing the mapped X and Y gives a normal
				// that stays perpendicular to the slab there.
				Matrix matrix = DisplayToWorld * Volume.InverseTransform;
				Vector3 vector2 = Vector3.TransformNormal(Vector3.UnitX, matrix);
				Vector3 vector3 = Vector3.TransformNormal(Vector3.UnitY, matrix);
				Vector3 vector4 = Vector3.Cross(vector2, vector3);
				vector4.Normalize();
				Vector3 vector5 = Vector3.TransformCoordinate(val + vector, Volume.InverseTransform);
				float w = Vector3.Dot(vector4, vector5);
				list.Add(new Vector4(vector4, w));
				// The negated normal and the opposite offset make the second plane bound the slab
				// from the other side.
				vector4 = -vector4;
				vector5 = Vector3.TransformCoordinate(val - vector, Volume.InverseTransform);
				float w2 = Vector3.Dot(vector4, vector5);
				list.Add(new Vector4(vector4, w2));
			}
			return list;
		}

		/// <summary>
		/// Only MPR mode can be exported; the view is rendered at Size and read back as one float
		/// per pixel into a new single-frame DICOM image.
		/// </summary>
		public override DicomImage SubImage(Point Offset, Size Size, float Magnification, int Frame, ScaleMode Scaling)
		{
			if (RenderMode != RenderMode3D.MPR)
				throw new DicomException(Exceptions.CantCreateImageInTheCurrent3dMode, RenderMode.ToString());

			float[] pixels = new float[Size.Height * Size.Width];
			using (ImageRenderer renderer = new ImageRenderer())
			{
				PixelRequest request = new PixelRequest(new RectangleF(PointF.Empty, (SizeF)Size), 1f, RequestType.Synchronous, 1, 1);
				using (Texture2DResource texture = RenderToSurfaceTransformed(Size, new System.Drawing.Drawing2D.Matrix(), 1, request, renderer, null))
				{
					DataBox dataBox;
					using (RenderContext context = renderer.Owner())
					{
						// Maps the rendered texture for CPU reading; it is unmapped only after
						// every row has been copied.
						dataBox = ((DeviceContext)context.d3dContext).MapSubresource((Resource)Texture2DResource.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
					}

					for (int row = 0; row < Size.Height; row++)
					{
						// Rows are copied one at a time because RowPitch can be wider than the row
						// itself.
						Marshal.Copy(GraphicsHelper.OffsetPointer(dataBox.DataPointer, row * dataBox.RowPitch), pixels, row * Size.Width, Size.Width);
					}

					using (RenderContext context = renderer.Owner())
					{
						((DeviceContext)context.d3dContext).UnmapSubresource((Resource)Texture2DResource.ToTexture2D(texture), 0);
					}
				}
			}

			// The image is marked signed when any non-NaN sample is negative.
			bool signed = pixels.Where(value => !float.IsNaN(value)).Min() < 0f;
			DicomDataSet dicomDataSet = DataSet.Clone(true, false) as DicomDataSet;
			dicomDataSet.RemoveAttributesWhere(false);
			dicomDataSet.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			dicomDataSet.AddText(Keyword.NumberOfFrames, "1");
			dicomDataSet.Add(Keyword.RescaleIntercept, 0);
			dicomDataSet.Add(Keyword.RescaleSlope, 1);
			dicomDataSet.Add(Keyword.PixelRepresentation, signed ? 1 : 0);
			dicomDataSet.SetPlanarConfiguration(0);
			dicomDataSet.AddUInt16(Keyword.Rows, (ushort)Size.Height);
			dicomDataSet.AddUInt16(Keyword.Columns, (ushort)Size.Width);
			// One-pixel steps right and down from the top-left give the per-pixel spacing vectors
			// for the image plane.
			Point3D origin = ScreenToWorld(new PointF(0f, 0f), Size).Value;
			Point3D right = ScreenToWorld(new PointF(1f, 0f), Size).Value;
			Point3D down = ScreenToWorld(new PointF(0f, 1f), Size).Value;
			dicomDataSet.SetImagePlane(origin, right, down);
			dicomDataSet.ApplyFrameGeometry(Frame);
			dicomDataSet.AddText(Keyword.PhotometricInterpretation, "MONOCHROME2");

			// Single-byte output clamps to 0..255; NaN pixels, where nothing was sampled, take
			// minValue.
			if (Bytes == 1)
			{
				byte minValue = (byte)(signed ? 1 << DataSet.BitsStored - 1 : 0);
				byte[] value2 = Array.ConvertAll(pixels, value => float.IsNaN(value) ? minValue : (byte)Math.Max(0, Math.Min(255, (int)value)));
				dicomDataSet.Add(new DicomAttribute(Keyword.PixelData, value2, dicomDataSet));
			}
			else
			{
				// Wider output clamps to the short range before the cast; NaN pixels again take
				// minValue2.
				ushort minValue2 = (ushort)(signed ? 1 << DataSet.BitsStored - 1 : 0);
				ushort[] value3 = Array.ConvertAll(pixels, value => float.IsNaN(value) ? minValue2 : (ushort)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)value)));
				dicomDataSet.Add(new DicomAttribute(Keyword.PixelData, value3, dicomDataSet));
			}

			return new DicomImage(dicomDataSet);
		}

		/// <summary>
		/// Renders only the label's region, with the transform scaled so its shorter side spans two
		/// normalized units; an empty region returns an empty array without rendering.
		/// </summary>
		internal void RenderLabelRegion(DicomLabel label, out RectangleF bounds, out float[] values, float scale)
		{
			Matrix matrix = label.GetTransform(out bounds, scale);
			matrix *= Matrix.Scaling(1f / Math.Min(bounds.Height, bounds.Width) * 2f);
			SizeF size = bounds.Size;
			Size size2 = size.ToSize();
			values = new float[size2.Height * size2.Width];
			if (size2.Width * size2.Height == 0)
				return;

			using (ImageRenderer renderer = new ImageRenderer())
			{
				PixelRequest request = new PixelRequest(new RectangleF(PointF.Empty, (SizeF)size2), 1f, RequestType.Synchronous, 1, 1);
				using (Texture2DResource texture = RenderToSurfaceTransformed(size2, new System.Drawing.Drawing2D.Matrix(), 1, request, renderer, MatrixExtensions.InvertInPlace(matrix)))
				{
					DataBox dataBox;
					using (RenderContext context = renderer.Owner())
					{
						dataBox = ((DeviceContext)context.d3dContext).MapSubresource((Resource)Texture2DResource.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
					}

					for (int row = 0; row < size2.Height; row++)
					{
						Marshal.Copy(GraphicsHelper.OffsetPointer(dataBox.DataPointer, row * dataBox.RowPitch), values, row * size2.Width, size2.Width);
					}

					using (RenderContext context = renderer.Owner())
					{
						((DeviceContext)context.d3dContext).UnmapSubresource((Resource)Texture2DResource.ToTexture2D(texture), 0);
					}
				}
			}
		}

		internal override ViewerMode CaptureMode()
		{
			return ViewerMode.DirectX;
		}

		/// <summary>
		/// Fills a fixed 256-entry table and sets its range from the current window.
		/// </summary>
		internal void SetDefaultTransferFunction()
		{
			float centre;
			float width;
			TryGetWindow(out centre, out width, true);
			int count = 256;
			transferColours = new SharpDX.Color[count];
			for (int index = 0; index < count; index++)
			{
				if (index < count / 2)
				{
					transferColours[index] = new SharpDX.Color(index / 2 * 50463236);
				}
				else
				{
					int level = count - index / 2;
					transferColours[index] = new SharpDX.Color((float)(4278255615L - level * 512));
				}

				// The last entry is always set from uint.MaxValue.
				if (index == count - 1)
					transferColours[index] = new SharpDX.Color(uint.MaxValue);
			}

			// The range covers half the window width, e.g. centre 40 and width 400 give -60..140.
			transferMin = centre - width / 4f;
			transferMax = centre + width / 4f;
		}
	}
}
