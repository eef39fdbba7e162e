using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D11;
using Matrix = SharpDX.Matrix;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Plane = WelroVo.Enums.Plane;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Collections.ObjectModel;

namespace WelroVo
{
	/// <summary>
	/// A 3D image, rendered from a <see cref="DicomVolume"/>.  You would generally not create this object directly, but construct it
	/// from a DicomVolume object.  The <see cref="Volume"/> property should always be null for a DicomImage3D object.
	/// </summary>
	public partial class DicomImage3D : DicomImage, IProjection
	{
		readonly Collection<DicomLabel3D> _labels3D = new Collection<DicomLabel3D>();

		/// <summary>
		/// The activated labels, rendered in the 3d image
		/// </summary>
		public Collection<DicomLabel3D> Labels3D => _labels3D;

		readonly List<Vector4> _cutPlanes = new List<Vector4>();

		/// <summary>
		/// The list of parallel planes used to 3D Crop the image to an Excluded ROI.  These define a convex volume from the intersection of two pairs of parallel planes.
		/// Please only use this method if you are cropping to a shape being shown in the DicomViewer. see <see cref="Exclude"/> .
		/// If you don't then you are advised to use l-cut or t-cut to remove regions of the 3d interest.
		/// </summary>
		public List<Vector4> CutPlanes => _cutPlanes;
		readonly List<Vector4> _invertPlanes = new List<Vector4>();

		/// <summary>
		/// The list of parallel planes used to 3D Crop the image to an Included ROI. These define a convex volume from the intersection of two pairs of parallel planes.
		/// Please only use this method if you are cropping to a shape being shown in the DiocmViewer, see <see cref="Clip"/> .
		/// If you don't then you are advised to use l-cut or t-cut to remove regions of the 3d interest.
		/// </summary>
		public List<Vector4> InvertPlanes => _invertPlanes;

		/// <summary>
		/// Used for merging to a volume for subsequent rendering, you need to define a series of centers and a normal to a series of planes to
		/// enable the clipping of portions of the volume.  Add these to the <see cref="CutPolygon"/> object.
		/// </summary>
		public List<Vector4> CutPolygon = new List<Vector4>
		{
			new Vector4(9999,9999, 9999, 1),
			new Vector4(9999, 9999, 9999, 1),
			new Vector4(9999, 9999, 9999, 1)
		};

		readonly List<Vector4> _cutPolygonIndex = new List<Vector4>();

		/// <summary>
		/// The set of indices that define the cut polygon for subsequent rendering. 
		/// </summary>
		public List<Vector4> CutPolygonIndex => _cutPolygonIndex;

		float _diffuseReflection = 0.4f;
		float _downSample = 1;
		float _earlyRayTermination = 0.95f;
		Vector3 _lDir = new Vector3(0, 1, 1);
		float _lightColor = 0.6f;
		bool _parallelView = true;
		float _slabThickness;
		float _specularExponent = 5;
		float _specularIntensity = 0.4f;
		float _step = 0.5f;

		///  <summary>
		///  Initializes a new instance of the <see cref="DicomImage3D" /> class.
		///  </summary>
		///  <param name="volume">The volume from which to create the image.</param>
		///  <param name="Type">The type of rendering.</param>
		public DicomImage3D(DicomVolume volume, RenderMode3D Type)
		{
			_volume = volume;
			DataSet = volume.PrimaryImage.DataSet;

			RenderMode = Type;
			Step = 0.5f;
			// Average projection starts with a 5-unit slab; the other modes start with no slab.
			if (Type == RenderMode3D.Average)
			{
				SlabThickness = 5;
			}
			else
			{
				SlabThickness = 0;
			}
			// New images start with a coronal view, centred on the volume at zoom 1.
			SetViewPlane(Plane.Coronal, true, 1);
		}

		/// <summary>
		/// The rendering mode to use.
		/// </summary>
		public RenderMode3D RenderMode
		{
			get => _renderMode;

			set
			{
				_renderMode = value;
				ChangeView();
			}
		}

		/// <summary>
		/// A volume from which this image has been projected.
		/// </summary>
		public DicomVolume Volume => _volume;

		readonly DicomVolume _volume;

		RenderMode3D _renderMode;

		/// <summary>
		/// Size (in pixels) to use when rendering the 3D image.
		/// </summary>
		public override Size RenderedSize => new Size(Math.Max(Volume.RowCount, Math.Max(Volume.ColumnCount, Volume.SliceCount)), Math.Max(Volume.RowCount, Math.Max(Volume.ColumnCount, Volume.SliceCount)));

		/// <summary>
		/// Inverse transformation
		/// </summary>
		internal Matrix DisplayToWorld
		{
			get
			{
				// The matrix is copied before Invert so _matrix3D itself is left unchanged.
				Matrix inverse = _matrix3D;
				inverse.Invert();
				return inverse;
			}
		}

		/// <summary>
		/// The amount by which the image resolution is reduced when rendering. The default value is 1, in this case rendering speed may be improved significantly using a higher number e.g. 2 or 3.
		/// Images returned from image functions (e.g. <see cref="ToBitmap"/>, <see cref="SubImage"/>) will always be full resolution.
		/// </summary>
		public float DownSample
		{
			get => _downSample;
			set
			{
				// The value is clamped to at least 1 and at most the "Max3DDownSample" registry
				// value, which defaults to 20. Rendering is redone only when the clamped value
				// changes.
				float clamped = Math.Max(1, value);
				clamped = Math.Min(DicomGlobal.GetRegWord("Max3DDownSample", 20), clamped);

				if (clamped != _downSample)
				{
					_downSample = clamped;
					Update();
				}
			}
		}

		/// <summary>
		/// For MIP and AIP rendering, the thickness of the 'slab' to use, i.e. projections are performed only for the portion of the image inside a slab perpendicular to the viewing plane.  If set to zero, no slab is used.
		/// </summary>
		public float SlabThickness
		{
			get => _slabThickness;
			set
			{
				if (this._slabThickness == value)
				{
					return;
				}
				this._slabThickness = value;
				Update();
			}
		}
		/// <summary>
		/// The step size along each projection ray, defined as a ratio of the voxel size of the volume. Default value is 0.5
		/// </summary>
		public float Step
		{
			get => _step;
			set
			{
				// Steps below 0.1 voxel are raised to 0.1.
				float clamped = Math.Max(value, 0.1f);
				if (_step == value)
				{
					return;
				}
				_step = clamped;
				Update();
			}
		}

		/// <summary>
		/// The constant for diffuse reflection (used in VR rendering). Default value is 0.4
		/// </summary>
		public float DiffuseReflection
		{
			get => _diffuseReflection;
			set
			{
				_diffuseReflection = value;
				Update();
			}
		}
		/// <summary>
		/// The exponent for specular reflection (used in VR rendering). Default value is 5
		/// </summary>
		public float SpecularExponent
		{
			get => _specularExponent;
			set
			{
				_specularExponent = value;
				Update();
			}
		}
		/// <summary>
		/// The constant for specular reflection (used in VR rendering). Default value is 0.4
		/// </summary>
		public float SpecularIntensity
		{
			get => _specularIntensity;
			set
			{
				_specularIntensity = value;
				Update();
			}
		}
		/// <summary>
		/// The intensity of the light source (used in VR rendering). Default value is 0.6
		/// </summary>
		public float LightIntensity
		{
			get => _lightColor;
			set
			{
				_lightColor = value;
				Update();
			}
		}
		/// <summary>
		/// The direction of the light source in the XYZ space. Default setting is (0, 1, 1)
		/// </summary>
		public Vector3 LightDirection
		{
			get => _lDir;
			set
			{
				_lDir = value;
				Update();
			}
		}
		/// <summary>
		/// The accumulated opacity along a ray required for stopping ray projection (to improve performance in VR rendering). Default value is 0.95
		/// </summary>
		public float EarlyRayTermination
		{
			get => _earlyRayTermination;
			set
			{
				_earlyRayTermination = value;
				Update();
			}
		}
		internal bool ParallelView
		{
			get => _parallelView;
			set
			{
				if (value == _parallelView)
				{
					return;
				}
				_parallelView = value;
				Update();
			}
		}

		/// <summary>
		/// The <see cref="Matrix"/> used when rendering this image in 3D space.  To rotate, translate or scale this image, 
		/// create a <see cref="Matrix"/> to do what you want, then multiply it by the value 
		/// of this property, and finally assign the result back to this property.
		/// In the unlikely event that you wish to completely override the current orientation of the 3D rendering, you can
		/// also do so by simply supplying a replacement <see cref="Matrix"/> object as the transformation.
		/// </summary>
		public Matrix Matrix3D
		{
			get => _matrix3D;
			set
			{
				_matrix3D = value;
				ChangeView();
			}
		}
		Matrix _matrix3D;

		/// <summary>
		/// Translate the 3D image by the specified number of pixels
		/// </summary>
		public void TranslatePixels(SizeF Offset, Size Size)
		{
			// NDC spans 2 units across the shorter side, so pixels are scaled by 2/min. For
			// example, 50 px on a 500x800 view becomes 0.2.
			int shortSide = Math.Min(Size.Width, Size.Height);
			float dx = 2f * Offset.Width / shortSide;
			float dy = 2f * Offset.Height / shortSide;
			// Post-multiplying applies the shift after the view transform, so it moves in screen
			// space.
			_matrix3D *= SharpDX.Matrix.Translation(dx,dy, 0);
			ChangeView();
		}

		/// <summary>
		/// Rotate the 3D image by the specified number of degrees around the given axis
		/// </summary>
		public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null)
		{
			Axis.Normalize();
			_matrix3D *= SharpDX.Matrix.RotationAxis(GraphicsExtensions.ToVector3(Axis), DicomHelpers.DegreesToRadians(Angle));
			ChangeView();
		}
		/// <summary>
		/// Scale the image by a factor relative to the centre pixel.
		/// </summary>
		public void Scale(float Scale)
		{
			_matrix3D *= SharpDX.Matrix.Scaling(Scale);
			ChangeView();
		}

		/// <summary>
		/// Translates the 3D image along the given vector in World space (i.e. space where it is positioned when no 
		/// matrix is applied to it, patient co-ordinates are used here).
		/// </summary>
		/// <param name="Offset">They translation vector.</param>
		public void TranslateMm(Vector3D Offset)
		{ 
			// Pre-multiplying applies the offset before the view transform, so it is in world
			// (patient) millimetres.
			_matrix3D = SharpDX.Matrix.Translation(GraphicsExtensions.ToVector3(Offset)) * _matrix3D;
			ChangeView();
		}

		/// <summary>
		/// Translates the 3D image in the normal direction of the screen (i.e. into/out of the screen) rendered plane by the given amount.
		/// </summary>
		public void TranslateNormal(float Offset)
		{
			Vector3 shift = ScreenNormal() * Offset;
			TranslateMm(new Vector3D(shift.X, shift.Y, shift.Z));
		}

		/// <summary>
		/// Sets the viewing plane according to the standard axis in CT space. The volume can be rotated about the viewing axis by passing an angle.
		/// </summary>
		/// <param name="Plane">The plane on to which to project the volume.</param>
		/// <param name="Recentre">Determines whether to centre the projection on the volume centre or not.</param>
		/// <param name="Zoom">The zoom factor, where a value of 1 corresponds to a matrix the size of the volume</param>
		public void SetViewPlane(Plane Plane, bool Recentre, float Zoom)
		{
			Vector3 pivot;
			if (Recentre)
			{
				pivot = GraphicsExtensions.ToVector3(Volume.Centre);
			}
			else
			{
				// Without recentring, the pivot is the world point currently at the screen centre,
				// which is the NDC origin mapped back to world.
				Matrix displayToWorld = DisplayToWorld;
				pivot = displayToWorld.TranslationVector;
			}
			if (Zoom != 0f)
			{
				// With 2/MaxExtent, a zoom of 1 fits the volume's largest extent across the NDC
				// range of 2. For MaxExtent 400, zoom 1 becomes 0.005.
				Zoom *= 2f / Volume.MaxExtent;
			}
			else
			{
				// A zoom of 0 keeps the current scale, read from the length of the first matrix
				// row.
				Zoom = _matrix3D.Row1.Length();
			}
			switch (Plane)
			{
				case Plane.Unchanged:
				{
					// Plane.Unchanged keeps the current normal and takes "up" from the screen Y
					// axis mapped back into world space.
					Vector3 up = (Vector3)Vector4.Transform(Vector4.UnitY, DisplayToWorld);
					SetViewMatrix(pivot, ScreenNormal(), up, Zoom);
					break;
				}
				case Plane.Coronal:
					SetViewMatrix(pivot, Vector3.UnitY, -Vector3.UnitZ, Zoom);
					break;
				case Plane.Sagittal:
					SetViewMatrix(pivot, -Vector3.UnitX, -Vector3.UnitZ, Zoom);
					break;
				case Plane.Axial:
					SetViewMatrix(pivot, Vector3.UnitZ, Vector3.UnitY, Zoom);
					break;
			}
		}
		/// <summary>
		/// Sets the viewing plane according to the patient co-ordinate space.
		/// </summary>
		/// <param name="Centre">The centre of the screen (in patient co-ordinates)</param>
		/// <param name="Normal">The normal to the screen plane</param>
		/// <param name="Up">A vector in the plane of the screen perpendicular to the normal</param>
		/// <param name="Zoom">The zoom factor, where a value of 1 corresponds to a matrix the size of the volume</param>
		public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom)
		{
			SetViewMatrix(GraphicsExtensions.ToVector3(Centre), GraphicsExtensions.ToVector3(Normal), GraphicsExtensions.ToVector3(Up), Zoom * 2f / Volume.MaxExtent);
		}

		public override PointF? ScreenToImage(PointF ScreenLocation, DicomViewer Viewer)
		{
			return null;
		}

		public override PointF? ImageToScreen(PointF ImageCoordinates, DicomViewer Viewer)
		{
			return null;
		}

		/// <summary>
		/// Called when any of the parameters of the 3D Image that affect the project are changed, allowing the underlying corrections to be cleared.
		/// MPR override this function to clear the existing MPR slice.
		/// </summary>
		protected virtual void ChangeView()
		{
			// Any change to the view raises the position event and drops cached display output so
			// the next draw renders again.
			OnPositionChanged();
			ClearCaches(CacheTypes.Display);
		}

		/// <summary>
		/// Images with a CPU renderer draw as 2-D images, with the frame that Render makes; for the
		/// others this is not supported as GDI drawing of 3D images is not possible, use the ToBitmap method.
		/// </summary>
		internal override void DrawGdi(ViewState DrawParams, IViewerSurface Renderer)
		{
			if (renderer == null)
			{
				throw new DicomException(557);
			}
			base.DrawGdi(DrawParams, Renderer);
		}
		internal override TextureWrapper MainDxRender(CurvedMprRenderer Renderer, ImageFrame iaf, ViewState DrawParams)
		{
			return Renderer.RenderVolume(iaf, DrawParams);
		}
		internal override float EffectiveDownSample()
		{
			return DownSample;
		}

		/// <summary>
		/// Rotate the plane by an angle about a pivot (in patient coordinates), rather than about the object centre.
		/// </summary>
		public void RotateWorld(float Angle, Vector3D Axis, Vector3D Centre)
		{
			Axis.Normalize();
			Vector3 pivot = GraphicsExtensions.ToVector3(Centre);
			Vector3 axis = GraphicsExtensions.ToVector3(Axis);
			// The rotation is built as T^-1, then R, then T, then the existing matrix. This
			// rotates about the world pivot rather than the display centre.
			Matrix rotation = SharpDX.Matrix.Translation(pivot);
			rotation.Invert();
			rotation *= SharpDX.Matrix.RotationAxis(axis, DicomHelpers.DegreesToRadians(Angle));
			rotation *= SharpDX.Matrix.Translation(pivot);
			rotation *= _matrix3D;
			_matrix3D = rotation;
			ChangeView();
		}

		/// <summary>
		/// Determines the distance between the current centre of the screen, and a vertex of the volume.  This distance is measured 
		/// perpendicular to the screen plane along the screen normal (with Forward being in to the screen).
		/// </summary>
		/// <param name="Forward">If true, the distance to the vertex forward along the screen normal from the screen, if false, the distance to the vertex backwards along the screen normal from the screen. </param>
		public float DistanceToFarVertex(bool Forward)
		{
			Plane3D? plane = ImagePlane(Frame);
			// These are signed distances of the volume's points from the screen plane. Forward
			// returns the largest; otherwise it returns the most negative value, negated to make
			// it positive.
			IEnumerable<double> distances = Volume.Points().Select((Point3D i) => plane.Value.GetDistance(i));
			return (float)(Forward ? distances.Max() : -distances.Min());
		}

		internal void SetViewMatrix(Vector3 centre, Vector3 normal, Vector3 up, float zoom)
		{
			_matrix3D = MatrixExtensions.CreateBasisMatrix(centre, normal, up, zoom);
			ChangeView();
		}

		/// <inheritdoc />
		protected internal override bool IsLabelValid(DicomLabel Label)
		{
			// Labels that scale with the image are rejected, since a 3D view has no fixed 2D image
			// grid.
			return Label.ScaleMode != ScaleMode.doLabelScaleImage;
		}

		/// <inheritdoc />
		public override Plane3D? ImagePlane(int Frame1)
		{
			// The centre of any square display is the NDC origin, so the 100x100 size only locates
			// the screen centre. The frame argument is not used.
			Point3D centre = PixelToWorld(new PointF(50f, 50f), new Size(100, 100));
			Vector3 normal = new Vector3(0f, 0f, 1f);
			normal = Vector3.TransformNormal(normal, DisplayToWorld);
			normal.Normalize();
			return new Plane3D(new Vector3D(normal.X, normal.Y, normal.Z), centre);
		}

		private static PointF NdcToScreen(Vector4 ndc, Size size)
		{
			// This is the inverse of ScreenToNdc. For 200x100, ndc.X=1 gives 1*100/2*2... that is,
			// (1+1)*100/2 + 50 = 150.
			float side = Math.Min(size.Width, size.Height);
			float left = (size.Width - side) / 2f;
			float top = (size.Height - side) / 2f;
			return new PointF(((ndc.X + 1f) * side / 2f) + left, ((ndc.Y + 1f) * side / 2f) + top);
		}

		protected override System.Drawing.Drawing2D.Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false, bool allowRotation = true)
		{
			return new System.Drawing.Drawing2D.Matrix();
		}

		internal override PointF WorldToImage(Point3D WorldLocation, Size Size, int Frame)
		{
			return NdcToScreen(Vector3.Transform(GraphicsExtensions.ToVector3(WorldLocation), _matrix3D), Size);
		}

		internal override PointF WorldToScreen(Point3D WorldLocation, Size Size)
		{
			return WorldToImage(WorldLocation, Size, Frame);
		}

		internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
		{
			return PixelToWorld(ScreenLocation, Size);
		}

		internal float WorldSizeOfPixel(Size size)
		{
			Point3D? point = ScreenToWorld(new PointF(0f, 0f), size);
			Point3D origin = point.Value;
			point = ScreenToWorld(new PointF(1f, 0f), size);
			Vector3D step = point.Value - origin;
			return (float)step.Length;
		}

		/// <summary>
		/// Call this to use a different Transfer Function from the default ramp generated by <see cref="DicomVolume"/>.
		/// </summary>
		/// <param name="Min">The lower Voxel value to which this transfer function will apply.</param>
		/// <param name="Max">The upper Voxel value to which this transfer function will apply</param>
		/// <param name="Colours">The array of colours to be applied; fully transparent colours are stored as transparent black.</param>
		public void SetTransferFunction(float Min, float Max, Color[] Colours)
		{
			// This flag records that the colour table came from the caller rather than from
			// BuildDefaultTransferFunction.
			UserSetTransferFunction = true;
			transferMin = Min;
			transferMax = Max;
			colourTable2 = new SharpDX.Color[Colours.Length];
			for (int i = 0; i < Colours.Length; i++)
			{
				// Any colour with zero alpha is stored as transparent black, whatever its RGB
				// values.
				colourTable2[i] = Colours[i].A == 0 ? new SharpDX.Color(0,0,0,0) : GraphicsExtensions.ToColor(Colours[i]);
			}
			ChangeView();
		}

		/// <summary>
		/// Converts a collection of integer keys to colours into the mapping used by the 3D renderer, which has at most 1024 values, interpolating
		/// linearly between the keys.
		/// The stored <see cref="transferMin"/> and <see cref="transferMax"/> values will be set to the first and last keys.
		/// </summary>
		/// <param name="ColourList">The keys and their colours.</param>
		public void SetTransferFunction(IEnumerable<KeyValuePair<int, Color>> ColourList)
		{
			// Sorting by key lets the loop below walk consecutive key pairs. At least two keys are
			// needed: one key gives an empty lookup for the next key, and an empty list makes
			// First() throw.
			IOrderedEnumerable<KeyValuePair<int, Color>> source = ColourList.OrderBy((KeyValuePair<int, Color> pair) => pair.Key);
			int firstKey = source.First().Key;
			int lastKey = source.Last().Key;
			float keyStep = 1f;
			// The table holds one entry per integer key, capped at 1024 entries. For keys 0..2047,
			// entryCount is 2048, so keyStep becomes 2 and entry i samples key 2*i.
			int entryCount = lastKey - firstKey + 1;
			if (entryCount > 1024)
			{
				keyStep = entryCount / 1024f;
				entryCount = 1024;
			}
			Color[] colours = new Color[entryCount];
			int keyIndex = -1;
			Color lowColour = Color.Transparent;
			Color highColour = Color.Transparent;
			int lowKey = 0;
			int highKey = 0;
			for (int i = 0; i < entryCount; i++)
			{
				float sampleKey = i * keyStep + firstKey;
				// Moves to the next key pair until the sample lies between key keyIndex and key
				// keyIndex+1. The keyIndex < 0 test forces the first pair to load on the first pass.
				while (keyIndex < 0 || sampleKey > source.ElementAt(keyIndex + 1).Key)
				{
					keyIndex++;
					lowColour = source.ElementAt(keyIndex).Value;
					highColour = (source.ElementAt(keyIndex + 1)).Value;
					lowKey = source.ElementAt(keyIndex).Key;
					highKey = (source.ElementAt(keyIndex + 1)).Key;
					// Fully transparent keys become transparent black, so their colour adds
					// nothing when blended with an opaque neighbour.
					if (lowColour.A == 0)
					{
						lowColour = Color.FromArgb(0, 0, 0, 0);
					}
					if (highColour.A == 0)
					{
						highColour = Color.FromArgb(0, 0, 0, 0);
					}
				}
				// This is the fraction of the way from key lowKey to key highKey. With keys 0 (black)
				// and 100 (white), the sample at key 50 gives 0.5, so R, G and B become 127.
				float fraction = (sampleKey - lowKey) / (highKey - lowKey);
				colours[i] = Color.FromArgb((int)(lowColour.A * (1f - fraction) + highColour.A * fraction), (int)(lowColour.R * (1f - fraction) + highColour.R * fraction), (int)(lowColour.G * (1f - fraction) + highColour.G * fraction), (int)(lowColour.B * (1f - fraction) + highColour.B * fraction));
			}
			// The first and last keys become transferMin and transferMax. The table spans that
			// range evenly.
			SetTransferFunction(firstKey, lastKey, colours);
		}
		internal bool UserSetTransferFunction
		{
			get => _userSetTransferFunction;
			set => _userSetTransferFunction = value;
		}
		bool _userSetTransferFunction;

		internal float transferMin;
		internal float transferMax;
		internal SharpDX.Color[] colourTable2;
		internal int[] triangleIndices;
		internal int pixelCount;

		/// <summary>
		/// The normal to the screen (in patient co-ordinates).
		/// </summary>
		public Vector3 ScreenNormal()
		{
			// Screen +Z mapped back to world space gives the viewing direction, normalised.
			Vector3 result = Vector3.TransformNormal(Vector3.UnitZ, DisplayToWorld);
			result.Normalize();
			return result;
		}


		/// <summary>
		/// Applies the clip region(s) to the image before rendering, the user should not have to call this directly.
		/// Available when using DirectX rendering, on Label changes for this 3D ViewerTool type.  Or may be called by another object.
		/// </summary>
		public void Clip(DicomLabel Label, Rectangle DisplayRect)
		{
			RectangleF area = Label.Area;
			RectangleF originalArea = area;
			// The area is moved into display-relative coordinates and written back to the label
			// before the Size overload reads it.
			area.Offset(-DisplayRect.Left, -DisplayRect.Top);
			if (Label.LabelType == LabelType.Rectangle)
			{
				area = DicomHelpers.Normalize(area);
			}
			Size displayArea = new Size(DisplayRect.Width, DisplayRect.Height);
			Label.Area = area;
			try
			{
				Clip(Label, displayArea);
			}
			finally
			{
				Label.Area = originalArea;
			}
		}

		/// <summary>
		/// Applies the clip region(s) to the image before rendering, to allow volumetric cropping by setting the CutRegion
		/// The user should not have to call this directly.
		/// Available when using DirectX rendering, on Label changes for this 3D ViewerTool type.  Or may be called by another object.
		/// </summary>
		public void Clip(DicomLabel Label, Size DisplayArea)
		{
			RectangleF area = Label.Area;
			if (Label.LabelType == LabelType.Rectangle)
			{
				area = DicomHelpers.Normalize(area);
			}
			Vector3 topLeft = GraphicsExtensions.ToVector3(PixelToWorld(area.Location, DisplayArea));
			Vector3 bottomRight = GraphicsExtensions.ToVector3(PixelToWorld(area.Location + area.Size, DisplayArea));

			switch (Label.LabelType)
			{
				case LabelType.Rectangle:
				{
					Vector3 topRight = GraphicsExtensions.ToVector3(PixelToWorld(new PointF(area.Right, area.Top), DisplayArea));
					Vector3 bottomLeft = GraphicsExtensions.ToVector3(PixelToWorld(new PointF(area.Left, area.Bottom), DisplayArea));
					// The four edges are taken in order around the rectangle, so the four planes
					// enclose a prism along the view direction.
					AddCutPlane(topLeft, topRight);
					AddCutPlane(topRight, bottomRight);
					AddCutPlane(bottomRight, bottomLeft);
					AddCutPlane(bottomLeft, topLeft);
					return;
				}
				case LabelType.Line:
					AddCutPlane(topLeft, bottomRight);
					return;
				case LabelType.Polygon:
				{
					PointF[] points = RemoveClosePoints(Label.Points, 1f);
					points = SimplifyPolyline(points.ToList(), 1f).ToArray();
					if (points.Length < 3)
					{
						return;
					}
					// Clearing the list drops the three initial placeholder entries and any
					// earlier polygon. Each triangle then adds three planes. With fewer than 3
					// points the method returns before this, leaving CutPolygon unchanged.
					CutPolygon.Clear();
					int[] triangles = TriangulatePolygon(points);
					int i = 0;
					while (i < triangles.Length)
					{
						PointF screenLocation = points[triangles[i]];
						PointF screenLocation2 = points[triangles[i + 1]];
						PointF screenLocation3 = points[triangles[i + 2]];
						// This is the triangle centroid, the pivot used to enlarge each triangle
						// by 1% before it becomes cut planes.
						float centreX = (screenLocation.X + screenLocation2.X + screenLocation3.X) / 3f;
						float centreY = (screenLocation.Y + screenLocation2.Y + screenLocation3.Y) / 3f;
						PointF centre = new PointF(centreX, centreY);
						float growth = 0.01f;
						screenLocation = ExpandFromCentre(screenLocation, centre, growth);
						screenLocation2 = ExpandFromCentre(screenLocation2, centre, growth);
						screenLocation3 = ExpandFromCentre(screenLocation3, centre, growth);
						Vector3 world1 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation, DisplayArea));
						Vector3 world2 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation2, DisplayArea));
						Vector3 world3 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation3, DisplayArea));
						AddCutPolygonPlane(world1, world2);
						AddCutPolygonPlane(world2, world3);
						AddCutPolygonPlane(world3, world1);
						i += 3;
					}
					return;
				}
				default:
					throw new DicomException(530);
			}
		}
		private void AddCutPlane(Vector3 start, Vector3 end)
		{
			Vector3 normal = ScreenNormal();
			// The edge direction crossed with the view direction gives a normal that lies in the
			// screen plane and is perpendicular to the edge. The plane therefore contains the edge
			// and runs along the viewing direction through the whole volume.
			Vector3 planeNormal = Vector3.Cross(end - start, normal);
			planeNormal.Normalize();
			// W is the plane offset along the normal, measured at the edge start, so dot(normal,
			// p) equals W on the plane.
			float distance = Vector3.Dot(planeNormal, start);
			CutPlanes.Add(new Vector4(planeNormal, distance));
		}

		internal static PointF ScreenToNdc(PointF point, Size size)
		{
			float side = Math.Min(size.Width, size.Height);
			// Maps the centred square of side min(width, height) onto -1..1. For a 200x100 view,
			// x=150 gives (300-100)/100-1 = 1. The Y axis is not flipped.
			return new PointF((((point.X * 2f) - (size.Width - side)) / side) - 1f, (((point.Y * 2f) - (size.Height - side)) / side) - 1f);
		}

		/// <summary>
		/// Applies the exclusion region(s) to the image before rendering, the user should not have to call this directly.
		/// Available when using DirectX rendering, on Label changes for this 3D ViewerTool type.  Or may be called by another object.
		/// </summary>
		public void Exclude(DicomLabel Label, Size DisplayArea)
		{
			RectangleF area = Label.Area;
			if (Label.LabelType == LabelType.Rectangle)
			{
				area = DicomHelpers.Normalize(area);
			}
			Vector3 topLeft = GraphicsExtensions.ToVector3(PixelToWorld(area.Location, DisplayArea));
			Vector3 bottomRight = GraphicsExtensions.ToVector3(PixelToWorld(area.Location + area.Size, DisplayArea));
			Vector3 topRight = GraphicsExtensions.ToVector3(PixelToWorld(new PointF(area.Right, area.Top), DisplayArea));
			Vector3 bottomLeft = GraphicsExtensions.ToVector3(PixelToWorld(new PointF(area.Left, area.Bottom), DisplayArea));

			switch (Label.LabelType)
			{
				case LabelType.Rectangle:
					// The rectangle is split into two triangles, (top-left, top-right,
					// bottom-left) and (top-right, bottom-right, bottom-left). Each adds three
					// planes, matching the per-triangle layout used for polygons.
					AddInvertPlane(topLeft, topRight);
					AddInvertPlane(topRight, bottomLeft);
					AddInvertPlane(bottomLeft, topLeft);
					AddInvertPlane(topRight, bottomRight);
					AddInvertPlane(bottomRight, bottomLeft);
					AddInvertPlane(bottomLeft, topRight);
					return;
				case LabelType.Polygon:
				{
					PointF[] points = RemoveClosePoints(Label.Points, 1f);
					points = SimplifyPolyline(points.ToList(), 1f).ToArray();
					if (points.Length < 3)
					{
						return;
					}
					int[] triangles = TriangulatePolygon(points);
					int i = 0;
					while (i < triangles.Length)
					{
						PointF screenLocation = points[triangles[i]];
						PointF screenLocation2 = points[triangles[i + 1]];
						PointF screenLocation3 = points[triangles[i + 2]];
						float centreX = (screenLocation.X + screenLocation2.X + screenLocation3.X) / 3f;
						float centreY = (screenLocation.Y + screenLocation2.Y + screenLocation3.Y) / 3f;
						PointF centre = new PointF(centreX, centreY);
						float growth = 0.01f;
						screenLocation = ExpandFromCentre(screenLocation, centre, growth);
						screenLocation2 = ExpandFromCentre(screenLocation2, centre, growth);
						screenLocation3 = ExpandFromCentre(screenLocation3, centre, growth);
						Vector3 world1 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation, DisplayArea));
						Vector3 world2 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation2, DisplayArea));
						Vector3 world3 = GraphicsExtensions.ToVector3(PixelToWorld(screenLocation3, DisplayArea));
						AddInvertPlane(world1, world2);
						AddInvertPlane(world2, world3);
						AddInvertPlane(world3, world1);
						i += 3;
					}
					return;
				}
				default:
					throw new DicomException(530);
			}
		}

		internal float DistanceBetween(PointF first, PointF second)
		{
			float dx = first.X - second.X;
			float dy = first.Y - second.Y;
			return (float)Math.Sqrt((dx * dx + dy * dy));
		}

		internal float PointToSegmentDistance(PointF point, PointF start, PointF end)
		{
			float dx = end.X - start.X;
			float dy = end.Y - start.Y;
			// A zero-length segment falls back to the plain distance to start, which avoids
			// dividing by zero.
			if (dx == 0f && dy == 0f)
			{
				return DistanceBetween(point, start);
			}
			// The projection parameter is not clamped to 0..1, so this is the distance to the
			// infinite line through start and end.
			float t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / (dx * dx + dy * dy);
			float x = start.X + t * dx;
			float y = start.Y + t * dy;
			return DistanceBetween(point, new PointF(x, y));
		}

		internal List<PointF> SimplifyPolyline(List<PointF> points, float tolerance)
		{
			// Two or fewer points are returned as a copy. A null list reaches the List constructor
			// unchanged.
			if (points == null || points.Count < 3)
			{
				return new List<PointF>(points);
			}
			int index = -1;
			float maxDistance = 0f;
			PointF first = points[0];
			PointF last = points.Last();
			for (int i = 1; i < points.Count - 1; i++)
			{
				float distance = PointToSegmentDistance(points[i], first, last);
				if (distance > maxDistance)
				{
					index = i;
					maxDistance = distance;
				}
			}
			// Splitting at the farthest point keeps that vertex. It would otherwise be duplicated,
			// because it ends the first half and starts the second, so it is removed from the
			// first half before joining.
			if (maxDistance > tolerance)
			{
				List<PointF> firstHalf = SimplifyPolyline(points.GetRange(0, index + 1), tolerance);
				List<PointF> secondHalf = SimplifyPolyline(points.GetRange(index, points.Count - index), tolerance);
				firstHalf.RemoveAt(firstHalf.Count - 1);
				firstHalf.AddRange(secondHalf);
				return firstHalf;
			}
			return new List<PointF>
			{
				first,
				last
			};
		}

		/// <summary>
		/// Moves the point away from centre by factor times its offset. With factor 0.01, a vertex
		/// 10 px right of the centroid moves to 10.1 px.
		/// </summary>
		private PointF ExpandFromCentre(PointF point, PointF centre, float factor)
		{
			float dx = point.X - centre.X;
			float dy = point.Y - centre.Y;
			return new PointF(point.X + (dx * factor), point.Y + (dy * factor));
		}

		private PointF[] RemoveClosePoints(PointF[] points, float minDistance)
		{
			var kept = new List<PointF>();
			PointF? lastKept = null;
			foreach (PointF point in points)
			{
				// A point is kept only when it is at least minDistance from the last kept point,
				// not from its original neighbour.
				if (!lastKept.HasValue || !(DistanceBetween(lastKept.Value, point) < minDistance))
				{
					kept.Add(point);
					lastKept = point;
				}
			}
			return kept.ToArray();
		}
		private float SignedArea(PointF[] points)
		{
			float area = 0f;
			int count = points.Length;
			for (int i = 0; i < count; i++)
			{
				PointF current = points[i];
				PointF next = points[(i + 1) % count];
				area += (current.X * next.Y) - (next.X * current.Y);
			}
			return area / 2f;
		}

		internal int[] TriangulatePolygon(PointF[] points)
		{
			// The IsConvex test below accepts only positive turns, so the vertices must run
			// counter-clockwise (positive signed area). Array.Reverse reorders the caller's array
			// in place.
			if (SignedArea(points) < 0f)
			{
				Array.Reverse(points);
			}
			int count = points.Length;
			if (count < 3)
			{
				return Array.Empty<int>();
			}
			var remaining = Enumerable.Range(0, count).ToList();
			var triangles = new List<int>();
			int i = 0;
			// This is ear clipping: each pass removes one convex vertex whose triangle contains no
			// other remaining vertex. The pass limit of 1000 bounds the work. If no ear is found,
			// the loop stops and the partial triangle list is returned.
			while (remaining.Count > 3 && i++ < 1000)
			{
				bool earFound = false;
				for (int index = 0; index < remaining.Count; index++)
				{
					int previousIndex = remaining[(index - 1 + remaining.Count) % remaining.Count];
					int currentIndex = remaining[index];
					int nextIndex = remaining[(index + 1) % remaining.Count];
					PointF previous = points[previousIndex];
					PointF current = points[currentIndex];
					PointF next = points[nextIndex];
					if (!IsConvex(previous, current, next))
					{
						continue;
					}
					bool inside = false;
					for (int other = 0; other < remaining.Count; other++)
					{
						// The ear's own three corners are skipped. Only the other remaining
						// vertices can make the ear invalid.
						if (other == (index - 1 + remaining.Count) % remaining.Count || other == index || other == (index + 1) % remaining.Count)
						{
							continue;
						}
						PointF otherPoint = points[remaining[other]];
						if (IsPointInTriangle(otherPoint, previous, current, next))
						{
							inside = true;
							break;
						}
					}
					if (inside)
					{
						continue;
					}
					// The output is a flat list of point indices, three per triangle, indexing the
					// possibly reversed array.
					triangles.Add(previousIndex);
					triangles.Add(currentIndex);
					triangles.Add(nextIndex);
					remaining.RemoveAt(index);
					earFound = true;
					break;
				}
				if (!earFound)
				{
					break;
				}
			}
			// The last three vertices form the final triangle. This is skipped when the loop
			// stopped early with more vertices left.
			if (remaining.Count == 3)
			{
				triangles.Add(remaining[0]);
				triangles.Add(remaining[1]);
				triangles.Add(remaining[2]);
			}
			return triangles.ToArray();
		}


		private bool IsConvex(PointF previous, PointF current, PointF next)
		{
			// A positive 2D cross product means a left turn at current, which is a convex corner
			// for a counter-clockwise polygon.
			return (current.X - previous.X) * (next.Y - previous.Y) - (current.Y - previous.Y) * (next.X - previous.X) > 0f;
		}

		private bool IsPointInTriangle(PointF point, PointF first, PointF second, PointF third)
		{
			float whole = TriangleArea(first, second, third);
			float area1 = TriangleArea(point, second, third);
			float area2 = TriangleArea(first, point, third);
			float area3 = TriangleArea(first, second, point);
			// The point is inside or on the triangle when the three sub-triangle areas add up to
			// the whole area. The 0.001 tolerance absorbs float rounding.
			return Math.Abs(whole - (area1 + area2 + area3)) < 0.001;
		}

		private void AddInvertPlane(Vector3 start, Vector3 end)
		{
			Vector3 normal = ScreenNormal();
			Vector3 planeNormal = Vector3.Cross(end - start, normal);
			planeNormal.Normalize();
			float distance = Vector3.Dot(planeNormal, start);
			InvertPlanes.Add(new Vector4(planeNormal, distance));
		}
		private void AddCutPolygonPlane(Vector3 start, Vector3 end)
		{
			Vector3 normal = ScreenNormal();
			Vector3 planeNormal = Vector3.Cross(end - start, normal);
			planeNormal.Normalize();
			float distance = Vector3.Dot(planeNormal, start);
			CutPolygon.Add(new Vector4(planeNormal, distance));
		}

		/// <summary>
		/// Converts a screen position (in terms of the current rendered values) into a world
		/// coordinate.
		/// </summary>
		/// <param name="Point">The position (x,y) relative to the displayed size at which to calculate the location.</param>
		/// <param name="DisplaySize">The size at which the image is being displayed (must be the same in X and Y).</param>
		public Point3D PixelToWorld(PointF Point, Size DisplaySize)
		{
			PointF ndc = ScreenToNdc(Point, DisplaySize);
			Vector3 world = Vector3.TransformCoordinate(new Vector3(ndc.X, ndc.Y, 0f), DisplayToWorld);
			return new Point3D(world.X, world.Y, world.Z);
		}

		internal override DicomImage.ImageGeometry CalculatePosInfo(Size sz, int Frame1)
		{
			var geometry = new DicomImage.ImageGeometry
			{
				IsEnabled = true
			};
			if (sz == Size.Empty)
			{
				// An empty size would divide by zero below, so a fixed size is used instead.
				sz = new Size(200, 100);
			}
			Point3D origin = ScreenToWorld(PointF.Empty, sz).Value;
			Point3D right = ScreenToWorld(new PointF(sz.Width, 0), sz).Value;
			Point3D down = ScreenToWorld(new PointF(0, sz.Height), sz).Value;
			geometry.FirstVector = right - origin;
			geometry.SecondVector = down - origin;
			// Both values are millimetres per pixel, measured along the top edge and the left
			// edge.
			geometry.Scale = geometry.FirstVector.Length / sz.Width;
			geometry.Offset = geometry.SecondVector.Length / sz.Height;
			geometry.Dimensions = new SizeF((float)geometry.FirstVector.Length, (float)geometry.SecondVector.Length);
			geometry.FirstVector.Normalize();
			geometry.SecondVector.Normalize();
			geometry.Origin = origin;
			return geometry;
		}

		/// <summary>
		/// Calculates the current pixel scale of the image.
		/// </summary>
		/// <param name="DisplaySize">The size of the display area to which the image is currently being rendered.</param>
		public SizeF CurrentPixelScale(Size DisplaySize)
		{
			Point3D origin = PixelToWorld(default(PointF), DisplaySize);
			// This is the world length of one screen pixel step along X. The same value is
			// returned for both axes.
			Vector3D step = PixelToWorld(new PointF(1, 0), DisplaySize) - origin;
			float length = (float)step.Length;
			return new SizeF(length, length);
		}

		internal byte[] GetScreenLut()
		{
			return (byte[])(object)ScreenLUT(8);
		}

		internal IEnumerable<Vector4> GetSlabPlanes()
		{
			var planes = new List<Vector4>();
			// Slab planes apply only to projection modes with a positive thickness. Otherwise the
			// list is empty.
			if ((RenderMode == RenderMode3D.Minimum || RenderMode == RenderMode3D.Average || RenderMode == RenderMode3D.Maximum) && SlabThickness > 0f)
			{
				// The slab is centred on the screen plane, extending half the thickness to each
				// side. For a thickness of 5, the planes sit 2.5 mm in front and behind.
				Vector3 halfThickness = ScreenNormal() * (SlabThickness / 2f);
				Vector3 centre = GraphicsExtensions.ToVector3(PixelToWorld(default(PointF), new Size(100, 100)));
				var toVoxel = DisplayToWorld * Volume.WorldToVoxel;
				// The normal is rebuilt as the cross product of the screen axes in voxel space.
				// This keeps it perpendicular to the slab when the voxel scaling is not uniform.
				Vector3 xAxis = Vector3.TransformNormal(Vector3.UnitX, toVoxel);
				Vector3 yAxis = Vector3.TransformNormal(Vector3.UnitY, toVoxel);
				Vector3 normal = Vector3.Cross(xAxis, yAxis);
				normal.Normalize();
				Vector3 point = Vector3.TransformCoordinate(centre + halfThickness, Volume.WorldToVoxel);
				float distance = Vector3.Dot(normal, point);
				planes.Add(new Vector4(normal, distance));
				// The second plane uses the opposite normal, so the two half-spaces together bound
				// the slab.
				normal = -normal;
				point = Vector3.TransformCoordinate(centre - halfThickness, Volume.WorldToVoxel);
				distance = Vector3.Dot(normal, point);
				planes.Add(new Vector4(normal, distance));
			}
			return planes;
		}

		/// <summary>
		/// Generates a 3D image that is an orthogonal projection of this 3D image (excluding MIP, MinIP or VR).
		/// </summary>
		/// <param name="offset">The offset in pixels to use when copying to the new image.</param>
		/// <param name="imgSize">The size (in pixels) of the output image (if too large, resampling will be used); if set to empty, the input image size is used.</param>
		/// <param name="Magnification">The magnification factor to use (>1 creates a zoomed image, <1 creates a shrunk image).</param>
		/// <param name="frame">The 1-based frame number for the returned image, or 0 if all frames are required.</param>
		/// <param name="Scaling"> When the image is from a CT or MONO2, defines how to scale the values after zooming image properly when needed.</param>
		/// <inheritdoc />
		public override DicomImage SubImage(Point offset, Size imgSize, float Magnification, int frame, ScaleMode Scaling)
		{
			if (RenderMode == RenderMode3D.VR)
			{
				return VrSubImage(offset, imgSize, Magnification, frame, Scaling);
			}
			if (offset == Point.Empty)
			{
				offset = new Point(0, 0);
			}
			if (imgSize == Size.Empty)
			{
				imgSize = new Size(Size.Width - offset.X, Size.Height - offset.Y);
			}
			if (imgSize.Width > Size.Width)
			{
				imgSize.Width = Size.Width;
			}
			if (imgSize.Height > Size.Height)
			{
				imgSize.Height = Size.Height;
			}
			Size outputSize = new Size((int)(imgSize.Width * Magnification), (int)(imgSize.Height * Magnification));
			System.Drawing.Drawing2D.Matrix transform = new System.Drawing.Drawing2D.Matrix();
			transform.Scale(Magnification, Magnification);
			transform.Translate(-offset.X, -offset.Y);
			float[] samples = new float[imgSize.Height * imgSize.Width];
			using (CurvedMprRenderer mprRenderer = new CurvedMprRenderer())
			{
				var request = new PixelRequest(new RectangleF(PointF.Empty, imgSize), Magnification, RequestType.Synchronous, 1, 1);
				using (TextureWrapper texture = RenderFrameAtNegativeOffset(outputSize, transform, 1, request, mprRenderer, null, offset))
				{
					_ = texture.Description;
					DataBox box;
					using (global::RenderContext context = mprRenderer.State)
					{
						box = context.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
					}
					// GPU rows may be padded, so each row starts at i * RowPitch and only Width
					// floats are copied from it.
					for (int i = 0; i < imgSize.Height; i++)
					{
						System.Runtime.InteropServices.Marshal.Copy(DicomHelpers.AddOffset(box.DataPointer, i * box.RowPitch), samples, i * imgSize.Width, imgSize.Width);
					}
					using (global::RenderContext context = mprRenderer.State)
					{
						context.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
					}
				}
			}
			// NaN marks pixels with no volume data. Any negative real value makes the output
			// signed.
			IEnumerable<float> values = samples.Where((float i) => !float.IsNaN(i));
			bool signed = values.Any() && values.Min() < 0f;
			DicomDataSet output = DataSet.Clone(true, false) as DicomDataSet;
			output.RemoveMatchingAttributes(false);
			output.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			output.AddStringAttribute(Keyword.NumberOfFrames, "1");
			output.Add(Keyword.RescaleIntercept, 0);
			output.Add(Keyword.RescaleSlope, 1);
			output.Add(Keyword.PixelRepresentation, signed ? 1 : 0);
			output.SetPlanarConfiguration(0);
			output.AddUShortAttribute(Keyword.Rows, (ushort)imgSize.Height);
			output.AddUShortAttribute(Keyword.Columns, (ushort)imgSize.Width);
			Point3D origin = ScreenToWorld(new PointF(0f, 0f), imgSize).Value;
			Point3D right = ScreenToWorld(new PointF(1f, 0f), imgSize).Value;
			Point3D down = ScreenToWorld(new PointF(0f, 1f), imgSize).Value;
			output.SetImagePlane(origin, right, down);
			output.CopyFrameGroups(frame);
			output.AddStringAttribute(Keyword.PhotometricInterpretation, "MONOCHROME2");
			if (Bytes == 1)
			{
				// Pixels with no data become the signed midpoint 1 << (BitsStored - 1) when the
				// output is signed, and 0 otherwise.
				byte fallback = (byte)(signed ? 1 << DataSet.BitsStored - 1 : 0);
				byte[] bytes = Array.ConvertAll(samples, pixel => float.IsNaN(pixel) ? fallback : (byte)Math.Max(0, Math.Min(255, (int)pixel)));
				output.Add(new DicomAttribute(Keyword.PixelData, bytes, output));
			}
			else
			{
				ushort fallback = (ushort)(signed ? 1 << DataSet.BitsStored - 1 : 0);
				// Values are clamped to the signed 16-bit range and stored as ushort bit patterns.
				// For example, -1 is stored as 65535.
				ushort[] words = Array.ConvertAll(samples, pixel => float.IsNaN(pixel) ? fallback : (ushort)Math.Max(-32768, Math.Min(32767, (int)pixel)));
				output.Add(new DicomAttribute(Keyword.PixelData, words, output));
			}
			return new DicomImage(output);
		}
		private DicomImage VrSubImage(Point offset, Size imgSize, float magnification, int frame, ScaleMode scaling)
		{
			if (offset == Point.Empty)
			{
				offset = new Point(0, 0);
			}
			if (imgSize == Size.Empty)
			{
				imgSize = new Size(Size.Width, Size.Height);
			}
			if (imgSize.Width > Size.Width)
			{
				imgSize.Width = Size.Width;
			}
			if (imgSize.Height > Size.Height)
			{
				imgSize.Height = Size.Height;
			}
			Size outputSize = new Size((int)(imgSize.Width * magnification), (int)(imgSize.Height * magnification));
			System.Drawing.Drawing2D.Matrix transform = new System.Drawing.Drawing2D.Matrix();
			transform.Scale(magnification, magnification);
			byte[] rgba = new byte[imgSize.Height * imgSize.Width * 4];
			using (CurvedMprRenderer mprRenderer = new CurvedMprRenderer())
			{
				var request = new PixelRequest(new RectangleF(PointF.Empty, imgSize), magnification, RequestType.Synchronous, 1, 4);
				using (TextureWrapper texture = RenderFrameAtOffset(outputSize, transform, 1, request, mprRenderer, null, offset))
				{
					DataBox box;
					using (global::RenderContext context = mprRenderer.State)
					{
						box = context.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
					}
					for (int i = 0; i < imgSize.Height; i++)
					{
						System.Runtime.InteropServices.Marshal.Copy(DicomHelpers.AddOffset(box.DataPointer, i * box.RowPitch), rgba, i * imgSize.Width * 4, imgSize.Width * 4);
					}
					using (global::RenderContext context = mprRenderer.State)
					{
						context.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
					}
				}
			}
			DicomDataSet output = DataSet.Clone(true, false) as DicomDataSet;
			output.RemoveMatchingAttributes(false);
			output.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			output.AddStringAttribute(Keyword.NumberOfFrames, "1");
			output.Add(Keyword.RescaleIntercept, 0);
			output.Add(Keyword.RescaleSlope, 1);
			output.AddUShortAttribute(Keyword.Rows, (ushort)imgSize.Height);
			output.AddUShortAttribute(Keyword.Columns, (ushort)imgSize.Width);
			// The output is 8-bit RGB with three interleaved samples, to match the byte conversion
			// below.
			output.AddUShortAttribute(Keyword.SamplesPerPixel, 3);
			output.AddStringAttribute(Keyword.PhotometricInterpretation, "RGB");
			output.AddUShortAttribute(Keyword.BitsAllocated, 8);
			output.AddUShortAttribute(Keyword.BitsStored, 8);
			output.AddUShortAttribute(Keyword.HighBit, 7);
			output.AddUShortAttribute(Keyword.PixelRepresentation, 0);
			output.SetPlanarConfiguration(0);
			Point3D origin = ScreenToWorld(new PointF(0f, 0f), imgSize).Value;
			Point3D right = ScreenToWorld(new PointF(1f, 0f), imgSize).Value;
			Point3D down = ScreenToWorld(new PointF(0f, 1f), imgSize).Value;
			output.SetImagePlane(origin, right, down);
			output.CopyFrameGroups(frame);
			int count = imgSize.Width * imgSize.Height;
			byte[] rgb = new byte[count * 3];
			for (int i = 0; i < count; i++)
			{
				// Each source pixel has four bytes. The first and third are swapped and the fourth
				// is dropped, giving interleaved RGB.
				int source = i * 4;
				int target = i * 3;
				byte first = rgba[source];
				byte second = rgba[source + 1];
				byte third = rgba[source + 2];
				rgb[target] = third;
				rgb[target + 1] = second;
				rgb[target + 2] = first;
			}
			output.Add(new DicomAttribute(Keyword.PixelData, rgb, output));
			return new DicomImage(output);
		}

		/// <summary>
		/// Outputs a value for a label given its position in space.
		/// The user should not have to call this directly, available when using DirectX
		/// </summary>
		internal void RenderLabelMask(DicomLabel label, out RectangleF area, out float[] pixels, float scale)
		{
			var transform = label.GetTransform(out area, scale);
			// Scaling by 2/min(height, width) maps the label's shorter side onto the NDC span of
			// 2.
			transform *= SharpDX.Matrix.Scaling(1f / Math.Min(area.Height, area.Width) * 2);
			Size size = area.Size.ToSize();
			pixels = new float[size.Height * size.Width];
			// A zero-sized area returns an empty array without creating a renderer.
			if (size.Width * size.Height == 0)
			{
				return;
			}
			using (CurvedMprRenderer mprRenderer = new CurvedMprRenderer())
			{
				var request = new PixelRequest(new RectangleF(PointF.Empty, size), 1f, RequestType.Synchronous, 1, 1);
				using (var texture = RenderFrameAtNegativeOffset(size, new System.Drawing.Drawing2D.Matrix(), 1, request, mprRenderer, new Matrix?(MatrixExtensions.Inverted(transform)), Point.Empty))
				{
					DataBox box;
					using (global::RenderContext context = mprRenderer.State)
					{
						box = context.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
					}
					for (int j = 0; j < size.Height; j++)
					{
						System.Runtime.InteropServices.Marshal.Copy(DicomHelpers.AddOffset(box.DataPointer, j * box.RowPitch), pixels, j * size.Width, size.Width);
					}
					using (global::RenderContext context = mprRenderer.State)
					{
						context.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
					}
				}
			}
		}

		internal override ViewerMode CaptureMode()
		{
			// Images with a CPU renderer are captured through GDI, where their frame is drawn.
			return renderer == null ? ViewerMode.DirectX : ViewerMode.Gdi;
		}

		internal void BuildDefaultTransferFunction()
		{
			this.TryGetWindowRange(out float centre, out float width, true);
			int tableSize = 256;
			colourTable2 = new SharpDX.Color[tableSize];
			for (int i = 0; i < tableSize; i++)
			{
				if (i < tableSize / 2)
				{
					colourTable2[i] = new SharpDX.Color(i / 2 * 50463236);
				}
				else
				{
					int remaining = tableSize - i / 2;
					// The top table entry is forced to opaque white.
					colourTable2[i] = new SharpDX.Color((uint)(4278255615L - remaining * 512));
				}
				if (i == tableSize - 1)
				{
					colourTable2[i] = new SharpDX.Color(uint.MaxValue);
				}
			}
			// The default table covers half the window width, centred on the window centre.
			transferMin = centre - width / 4f;
			transferMax = centre + width / 4f;
		}

		///  <summary>
		///  Creates a set of DICOM slices that can be saved together (usually as a multi-frame image) which take their shape and orientation from this 3D image.  
		///  </summary>
		///  <param name="totalNumberOfSlices">the number of slices that you wish to create</param>
		///  <param name="outputSize">the size of each slice</param>
		///  <param name="forward">if true then the direction of the generated slices points into the 3D volume displayed on the screen for the overlapping area (if any) of the output slices and the input volume, if false, then the direction is outwards from the screen</param>
		///  <param name="offset">an offset to use when modifying the output image (if any)</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DicomImageCollection GenerateSlices(int totalNumberOfSlices, Size outputSize, bool forward = true, System.Drawing.Point offset = default(System.Drawing.Point))
		{
			var slices = new DicomImageCollection();
			float forwardDistance = DistanceToFarVertex(forward);
			float backDistance = DistanceToFarVertex(!forward);
			float step = (forwardDistance + backDistance) / totalNumberOfSlices;
			// Steps back to the rear vertex first. Each slice is then taken one step further on,
			// so with distances of 30 forward, 10 back and 4 slices, the step is 10 and slices lie
			// at 0, 10, 20 and 30 from the start.
			TranslateNormal(-backDistance);
			for (int i = 1; i <= totalNumberOfSlices; i++)
			{
				TranslateNormal(step);
				DicomImage slice = SubImage(offset, outputSize, 1f, 1);
				slice.InstanceUID = DicomGlobal.NewUID();
				slice.Add(Keyword.InstanceNumber, i);
				slices.Add(slice);
			}
			// The net movement is -backDistance + n*step = forwardDistance, so this restores the original position.
			TranslateNormal(-forwardDistance);
			return slices;
		}

		internal static float TriangleArea(PointF first, PointF second, PointF third)
		{
			return Math.Abs((first.X * (second.Y - third.Y) + second.X * (third.Y - first.Y) + third.X * (first.Y - second.Y)) / 2f);
		}
	}
}
