/*
 * Presents several DICOM images as one fused image by forwarding view changes to each member and
 * blending the members' rendered layers. Matrix, translate, scale and view-plane changes reach
 * members that implement IProjection or are DicomImage3D; in Rotate, other members get an angle or
 * flip change plus a scroll correction. World/screen mapping and the image plane come from the
 * first member, and label lookups go to the first member that accepts the label. Rendering can
 * first align the other projection members to the first image's plane, then composites each layer
 * with its opacity into one texture. The collection's DisplayChanged event triggers Update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using Matrix = SharpDX.Matrix;

namespace WelroVo
{
	public class DicomImageFusion : DicomImage, IProjection
	{
		private DicomImageCollection imageCollection;

		/// <summary>
		/// One opacity per member, in collection order; replaced with equal shares at render time
		/// when null or shorter than the collection.
		/// </summary>
		private IEnumerable<float> opacityValues;

		/// <summary>
		/// When set and the first member is not an IProjection, rendering reorients the other
		/// projection members to the first image's plane.
		/// </summary>
		private bool synchronisePlanes;

		public DicomImageCollection ImageCollection
		{
			get
			{
				return imageCollection;
			}
			set
			{
				imageCollection = value;
			}
		}

		public IEnumerable<float> OpacityValues
		{
			get
			{
				return opacityValues;
			}
			set
			{
				opacityValues = value;
			}
		}

		public bool SynchonisePlanes
		{
			get
			{
				return synchronisePlanes;
			}
			set
			{
				synchronisePlanes = value;
			}
		}

		public Matrix Matrix3D
		{
			get
			{
				// Reads only the first member; the default matrix is returned when the collection
				// is empty or its first member is not a projection.
				if (ImageCollection.Count > 0 && ImageCollection[0] is IProjection)
				{
					return ((IProjection)ImageCollection[0]).Matrix3D;
				}
				return default(Matrix);
			}
			set
			{
				// Writes the same matrix to every IProjection member; other members keep their own
				// geometry.
				foreach (DicomImage image in ImageCollection)
				{
					IProjection projection = image as IProjection;
					if (projection != null)
					{
						projection.Matrix3D = value;
					}
				}
			}
		}

		public DicomImageFusion(DicomDataSet DataSet)
			: base(DataSet)
		{
			ImageCollection = new DicomImageCollection();
			ImageCollection.DisplayChanged += new DicomImageCollection.DisplayChangedHandler(OnDisplayChanged);
		}

		public DicomImageFusion(DicomImageCollection ImageCollection)
			: this((DicomDataSet)ImageCollection[0])
		{
			// Replaces the empty collection made by the chained constructor, which used this
			// collection's first element as the base data set.
			this.ImageCollection = ImageCollection;
			this.ImageCollection.DisplayChanged += new DicomImageCollection.DisplayChangedHandler(OnDisplayChanged);
			// With more than one member, copying the first member's matrix to all members puts
			// them in one shared orientation.
			if (ImageCollection.Count > 1 && ImageCollection[0] is IProjection)
			{
				Matrix3D = ((IProjection)ImageCollection[0]).Matrix3D;
			}
		}

		public void TranslatePixels(SizeF Offset, Size Size)
		{
			foreach (DicomImage image in ImageCollection)
			{
				IProjection projection = image as IProjection;
				if (projection != null)
				{
					projection.TranslatePixels(Offset, Size);
				}
			}
		}

		public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null)
		{
			// Normalising lets the equality tests below match unit axes, e.g. (0,0,2) becomes
			// (0,0,1).
			Axis.Normalize();
			foreach (DicomImage image in ImageCollection)
			{
				IProjection projection = image as IProjection;
				if (projection != null)
				{
					projection.Rotate(Angle, Axis, null);
					continue;
				}
				Size size = (Viewer != null) ? DisplaySize(Viewer) : image.Size;
				PointF screenCentre = new PointF(size.Width / 2, size.Height / 2);
				// Records which image point lies under the screen centre before the change, via
				// the inverse of the image matrix.
				PointF imageCentre = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(image.Matrix((SizeF)size)), screenCentre);
				if (Axis == new Vector3D(0.0, 0.0, 1.0))
				{
					image.Angle += Angle;
				}
				else if (Axis == new Vector3D(1.0, 0.0, 0.0) && Angle % 180f == 0f)
				{
					// Only odd multiples of 180, e.g. 180 or -540, toggle the flip; 360 leaves the
					// image unchanged.
					if (Math.Abs(Angle % 360f) == 180f)
					{
						image.FlipState ^= FlipState.doFlipVertical;
					}
				}
				else if (Axis == new Vector3D(0.0, 1.0, 0.0) && Angle % 180f == 0f)
				{
					if (Math.Abs(Angle % 360f) == 180f)
					{
						image.FlipState ^= FlipState.doFlipHorizontal;
					}
				}
				else
				{
					// Any other axis or angle is logged and the member is skipped without a scroll
					// correction.
					global::Logger.LogMessage(null, LogLevel.L_WARN, "Rotation only in plane for 2D");
					continue;
				}
				PointF movedCentre = MatrixExtensions.TransformPoint(image.Matrix((SizeF)size), imageCentre);
				// Maps the recorded point again and scrolls by the difference so it stays under
				// the centre, e.g. moved to (210,140) with centre (200,150) adds (-10,10).
				image.Scroll += new SizeF(screenCentre - new SizeF(movedCentre));
			}
			// Assigns the last rotation angle rather than adding it.
			this.Angle = Angle;
		}

		public void Scale(float Scale)
		{
			foreach (DicomImage image in ImageCollection)
			{
				IProjection projection = image as IProjection;
				if (projection != null)
				{
					projection.Scale(Scale);
				}
			}
		}

		public void TranslateMm(Vector3D Offset)
		{
			foreach (DicomImage image in ImageCollection)
			{
				IProjection projection = image as IProjection;
				if (projection != null)
				{
					projection.TranslateMm(Offset);
				}
			}
		}

		public void TranslateNormal(float Offset)
		{
			foreach (DicomImage image in ImageCollection)
			{
				IProjection projection = image as IProjection;
				if (projection != null)
				{
					projection.TranslateNormal(Offset);
				}
			}
		}

		public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom)
		{
			// Only the first DicomImage3D computes the plane; later ones copy its matrix, so all
			// 3D members share geometry.
			DicomImage3D first = null;
			foreach (DicomImage image in ImageCollection)
			{
				DicomImage3D image3D = image as DicomImage3D;
				if (image3D == null)
				{
					continue;
				}
				if (first != null)
				{
					image3D.Matrix3D = first.Matrix3D;
				}
				else
				{
					image3D.SetViewPlane(Centre, Normal, Up, Zoom);
					first = image3D;
				}
			}
		}

		public void SetViewPlane(Plane Plane, bool Recentre, float Zoom)
		{
			DicomImage3D first = null;
			foreach (DicomImage image in ImageCollection)
			{
				DicomImage3D image3D = image as DicomImage3D;
				if (image3D == null)
				{
					continue;
				}
				if (first != null)
				{
					image3D.Matrix3D = first.Matrix3D;
				}
				else
				{
					image3D.SetViewPlane(Plane, Recentre, Zoom);
					first = image3D;
				}
			}
		}

		private void OnDisplayChanged(object sender, DicomImage image, RectangleF area, DicomLabel label, bool dataChanged, bool layoutChanged)
		{
			Update();
		}

		protected internal override bool IsLabelValid(DicomLabel Label)
		{
			return LabelImage(Label) != null;
		}

		public override Plane3D? ImagePlane(int Frame1)
		{
			DicomImageCollection collection = ImageCollection;
			// Null when the collection is null or empty.
			return collection?.FirstOrDefault()?.ImagePlane(Frame1);
		}

		internal override DicomImage LabelImage(DicomLabel l)
		{
			// First member accepting the label wins, so IsLabelValid is true when any member
			// accepts it.
			foreach (DicomImage image in ImageCollection)
			{
				if (image.IsLabelValid(l))
				{
					return image;
				}
			}
			return null;
		}

		internal override TextureWrapper MainDxRender(CurvedMprRenderer Renderer, ImageFrame iaf, ViewState DrawParams)
		{
			// Builds a frame from the first member's view: the bounds centre and points one radius
			// right and down are mapped into world space, e.g. bounds 400x300 give a radius of 150
			// pixels.
			if (SynchonisePlanes && ImageCollection.Count > 0 && !(ImageCollection[0] is IProjection))
			{
				DicomImage first = ImageCollection[0];
				Rectangle bounds = DrawParams.GetBounds();
				DicomImage.ImageGeometry geometry = first.CalculatePosInfo(bounds.Size, iaf.FrameIndex);
				PointF centre = DicomHelpers.GetCenter(DrawParams.GetBounds());
				Point3D origin = first.ScreenToWorld(centre, DrawParams.GetBounds().Size).Value;
				float radius = Math.Min(DrawParams.GetBounds().Width, DrawParams.GetBounds().Height) / 2f;
				Point3D xPoint = first.ScreenToWorld(centre + new SizeF(radius, 0f), DrawParams.GetBounds().Size).Value;
				Point3D yPoint = first.ScreenToWorld(centre + new SizeF(0f, radius), DrawParams.GetBounds().Size).Value;
				Vector3D xAxis = xPoint - origin;
				Vector3D yAxis = yPoint - origin;
				// The z axis is the plane normal scaled to the x axis length, so all three axes
				// share one scale.
				Vector3D zAxis = geometry.CrossProduct() * xAxis.Length;
				Matrix transform = new Matrix((float)xAxis.X, (float)xAxis.Y, (float)xAxis.Z, 0f, (float)yAxis.X, (float)yAxis.Y, (float)yAxis.Z, 0f, (float)zAxis.X, (float)zAxis.Y, (float)zAxis.Z, 0f, (float)origin.X, (float)origin.Y, (float)origin.Z, 1f);
				// Inverted so the matrix maps world coordinates into this screen-based frame;
				// members from index 1 onward receive it.
				transform.Invert();
				for (int i = 1; i < ImageCollection.Count; i++)
				{
					IProjection projection = ImageCollection[i] as IProjection;
					if (projection != null)
					{
						projection.Matrix3D = transform;
					}
				}
			}
			// E.g. three images with two opacities fall back to 1/3 each.
			if (OpacityValues == null || OpacityValues.Count() < ImageCollection.Count)
			{
				OpacityValues = CreateDefaultOpacities();
			}
			TextureWrapper result = null;
			IEnumerator<float> opacities = OpacityValues.GetEnumerator();
			using (IEnumerator<DicomImage> images = ImageCollection.GetEnumerator())
			{
				while (images.MoveNext())
				{
					DicomImage image = images.Current;
					ImageFrame request = new ImageFrame(image);
					Size size = DrawParams.GetSize();
					// Opacities advance in step with images, so the n-th opacity applies to the
					// n-th member.
					opacities.MoveNext();
					System.Drawing.Drawing2D.Matrix imageMatrix = image.Matrix((SizeF)size);
					// Divides the viewer's scale out of the member's matrix.
					imageMatrix.Scale(1f / DrawParams.GetScale(), 1f / DrawParams.GetScale());
					ViewState state = new ViewState(DrawParams.GetImageSource(), imageMatrix, new Rectangle(Point.Empty, size), DrawParams.GetClipBounds(), DrawParams.GetBackColor(), image.Frame, ImageCollection.IndexOf(image), DrawParams.GetViewer(), 1f, RenderOptions.All, true);
					using (TextureWrapper layer = image.MainDxRender(Renderer, request, state))
					{
						if (result == null)
						{
							// The first layer creates a black background texture at the display
							// size; an empty collection returns null.
							result = Renderer.ConvertToBackground(size, GraphicsDevice.GetDisplayFormat(), true, (SharpDX.Vector4)SharpDX.Color4.Black, false);
						}
						// Each layer is blended into the accumulated result using its own opacity.
						result = Renderer.CombineColour(size, result, layer, opacities.Current, GraphicsExtensions.ToColor4(DrawParams.GetBackColor()));
					}
				}
			}
			return result;
		}

		protected override System.Drawing.Drawing2D.Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false, bool allowRotation = true)
		{
			// Identity: the fusion applies no transform itself, since each member layer is placed
			// by its own matrix.
			return new System.Drawing.Drawing2D.Matrix();
		}

		private IEnumerable<float> CreateDefaultOpacities()
		{
			// E.g. four members give 0.25 each; with zero members the array is empty, so the
			// division result is never stored.
			float opacity = 1f / ImageCollection.Count;
			float[] values = new float[ImageCollection.Count];
			for (int i = 0; i < ImageCollection.Count; i++)
			{
				values[i] = opacity;
			}
			return values;
		}

		internal override ViewerMode CaptureMode()
		{
			return ViewerMode.DirectX;
		}

		internal override PointF WorldToScreen(Point3D WorldLocation, Size Size)
		{
			// Screen and world mapping follow the first member only.
			return ImageCollection[0].WorldToScreen(WorldLocation, Size);
		}

		internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size)
		{
			return ImageCollection[0].ScreenToWorld(ScreenLocation, Size);
		}
	}
}
