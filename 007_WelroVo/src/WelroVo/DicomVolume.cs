using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using WelroVo.Internal;
using SharpDX;
using Color = System.Drawing.Color;
using Matrix = SharpDX.Matrix;
using TextureAddressMode = SharpDX.Direct3D11.TextureAddressMode;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using Filter = SharpDX.Direct3D11.Filter;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;
using Texture3D = SharpDX.Direct3D11.Texture3D;
using Texture3DDescription = SharpDX.Direct3D11.Texture3DDescription;
using CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags;
using Resource = SharpDX.Direct3D11.Resource;
using ResourceOptionFlags = SharpDX.Direct3D11.ResourceOptionFlags;
using Device = SharpDX.Direct3D11.Device;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;

namespace WelroVo
{
	/// <summary>
	/// Represents the pixel data of an image volume (3D image).
	/// </summary>
	public class DicomVolume : DisposeCollector
	{
		internal int ThreadLimit = DicomGlobal.NextSequence();
		private static readonly object m_SyncRoot = new object();

		internal List<SliceInfo> Slices = new List<SliceInfo>();
		internal Vector3 VoxelSize;

		internal Texture3D Texture;
		internal Matrix VolumeMatrix;
		internal int Width;
		internal int Height;
		internal int Depth;
		internal Matrix InverseMatrix;
		private Point3D m_Centre;
		private Point3D m_Extent;
		private Color? m_VolumeTopColour;
		private Color? m_VolumeBottomColour;
		private Color? m_VolumeLeftColour;
		private Color? m_VolumeRightColour;
		private readonly DicomImage m_PrimaryImage;
 
		/// <summary>
		/// Initializes a new instance of the DicomVolume which represents the pixel data of an input image.
		/// </summary>
		/// <param name="Image">The input image to be rendered as an image volume.</param>
		public DicomVolume(DicomImage Image)
			: this(Image, 1)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DicomVolume which represents the pixel data of a series of input images.
		/// </summary>
		/// <param name="Images">A series of input images to be rendered as a single image volume.</param>
		/// <param name="EvenSpacing">If true, the slices will have their positions adjusted to evenly sample 
		/// the 3D region defined by the input images.</param>
		/// <param name="Spacing">If greater than 0, the input images (and therefore the output volume) will be resampled using this spacing 
		/// along the axis defined by the first image in the series. If less than or equal to 0, the spacing will be determined from the 
		/// input image series.</param>
		public DicomVolume(IEnumerable<DicomImage> Images, bool EvenSpacing, float Spacing)
		{
			m_PrimaryImage = Images.First();

			// A single image is treated as a multi-frame image, with its frames as the slices.
			if (Images.Count() == 1)
			{
				Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, 1, EvenSpacing, Spacing);
			}
			else
				Construct(Images.Count(), false, null, Images, 1, EvenSpacing, Spacing);

			Process();
			CreateVolumeTexture();
		}

		internal DicomVolume(DicomImage Image, int Frames)
		{
			Construct(Image.FrameCount, true, Image, null, Frames, false, 0);
			m_PrimaryImage = Image;
			Process();
			CreateVolumeTexture();
		}

		/// <summary>
		/// Initializes a new instance of the DicomVolume which represents the pixel data of a series of input images.
		/// </summary>
		/// <param name="Images">A series of input images to be rendered as a single image volume.</param>
		public DicomVolume(IEnumerable<DicomImage> Images)
			: this(Images, 1)
		{
		}

		internal DicomVolume(IEnumerable<DicomImage> Images, int Frames)
		{
			m_PrimaryImage = Images.First();

			if (Images.Count() == 1)
			{
				Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, Frames, false, 0);
			}
			else
				Construct(Images.Count(), false, null, Images, Frames, false, 0);

			Process();
			CreateVolumeTexture();
		}

		/// <summary>
		/// The coordinates of the centre of the volume, in millimetres.
		/// </summary>
		public Point3D Centre
		{
			get { return m_Centre; }
			set { m_Centre = value; }
		}

		/// <summary>
		/// The extent of the volume in millimetres along its three axes.
		/// </summary>
		public Point3D Extent
		{
			get { return m_Extent; }
			set { m_Extent = value; }
		}

		/// <summary>
		/// Sets the colours to use when rendering the edges of the volume.
		/// </summary>
		/// <param name="Top">The colour of the upper edge of the volume.</param>
		/// <param name="Bottom">The colour of the lower edge of the volume.</param>
		/// <param name="Left">The colour of the left edge of the volume.</param>
		/// <param name="Right">The colour of the right edge of the volume.</param>
		public void SetBorderColour(Color Top, Color Bottom, Color Left, Color Right)
		{
			VolumeTopColour = Top;
			VolumeBottomColour = Bottom;
			VolumeLeftColour = Left;
			VolumeRightColour = Right;
		}

		internal Color? VolumeTopColour
		{
			get { return m_VolumeTopColour; }
			set { m_VolumeTopColour = value; }
		}

		internal Color? VolumeBottomColour
		{
			get { return m_VolumeBottomColour; }
			set { m_VolumeBottomColour = value; }
		}

		internal Color? VolumeLeftColour
		{
			get { return m_VolumeLeftColour; }
			set { m_VolumeLeftColour = value; }
		}

		internal Color? VolumeRightColour
		{
			get { return m_VolumeRightColour; }
			set { m_VolumeRightColour = value; }
		}

		internal float MinVoxelSize
		{
			get { return Math.Min(VoxelSize[0], Math.Min(VoxelSize[1], VoxelSize[2])); }
		}

		internal DicomImage PrimaryImage
		{
			get { return m_PrimaryImage; }
		}

		internal float MaxExtent
		{
			get { return (float)Math.Max(Extent.X, Math.Max(Extent.Y, Extent.Z)); }
		}

		private void CreateVolumeTexture()
		{
			using (var renderEngine = new DicomPixelRenderer())
			{
				if (!renderEngine.IsCompatible(null))
					throw new DicomException((DicomDataCodec)null, 719);

				var tiles = new Texture2DWrapper[Depth];
				var frame = new ImageFrame(Slices[0].Image, Slices[0].FrameIndex, null);
				var resampleSpacing = RenderParams.FromDicomImage(frame.Image, null);
				// A Direct3D 11 3D texture is capped at 2048 in each dimension. Larger images are
				// scaled down to fit, and extra slices beyond 2048 have no place in it.
				var tileHeight = Math.Min(Height, 2048);
				var tileWidth = Math.Min(Width, 2048);
				var maxz = Math.Min(Depth, 2048);

				using (var image = renderEngine.RenderPresentation(frame, resampleSpacing, RenderFlags.Offscreen, false, null, false))
				{
					tiles[0] = ((IEnumerable<BoundedScope>)image).Single().TakeInner();
					Texture = Collect(new Texture3D((Device)renderEngine.Device(), new Texture3DDescription
					{
						Height = tileHeight,
						Width = tileWidth,
						Depth = maxz,
						Format = tiles[0].Description().Format,
						MipLevels = 0,
						Usage = ResourceUsage.Default,
						BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
						CpuAccessFlags = CpuAccessFlags.None,
						OptionFlags = ResourceOptionFlags.GenerateMipMaps
					}));
				}

				// Scale factors between full image size and tile size, used when slices are
				// re-rendered to fit the texture.
				var tileMatrix = new System.Drawing.Drawing2D.Matrix(tileWidth / (float)Width, 0, 0, tileHeight / (float)Height, 0, 0);
				// When the slice size differs from the texture size, every slice, including the
				// first, has to be rendered again at the reduced size. The first full-size render
				// is then discarded.
				var isReadOnly = tileHeight != Height || tileWidth != Width;
				var first = 1;
				if (isReadOnly)
				{
					first = 0;
					tiles[0].Dispose();
				}

				Action<int> LoadTile = i =>
				{
					var sliceFrame = new ImageFrame(Slices[i].Image, Slices[i].FrameIndex, null);
					var sliceParams = RenderParams.FromDicomImage(sliceFrame.Image, null);
					using (var rendered = renderEngine.RenderPresentation(sliceFrame, sliceParams, RenderFlags.Offscreen, false, null, false))
					{
						if (isReadOnly)
							tiles[i] = renderEngine.RenderImage(rendered, sliceFrame, new Size(tileWidth, tileHeight), resampleSpacing, tileMatrix, false);
						else
							tiles[i] = ((IEnumerable<BoundedScope>)rendered).Single().TakeInner();
					}
				};

				// Slice 0 is skipped when it already holds the full-size render. Each thread
				// writes only its own index, so no lock is needed.
				Parallel.For(first, Depth, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, LoadTile);

				using (var Context = renderEngine.GetRenderContext())
				{
					// Copies each slice into its own depth layer and releases the 2D tile right
					// after, so only one GPU copy of each slice remains.
					for (var i = 0; i < Depth; i++)
					{
						if (i < maxz)
							((DeviceContext)Context.Context3D).CopySubresourceRegion((Resource)Texture2DWrapper.ToTexture(tiles[i]), 0, null, Texture, 0, 0, 0, i);
						tiles[i].Dispose();
					}
					renderEngine.BindVolumeResource(Texture, Context);
				}
			}
		}

		private void Process()
		{
			Width = Slices[0].Width;
			Height = Slices[0].Height;
			Depth = Slices.Count;
			var dirCos = Vector3.Cross(
				Slices[0].RowCosine,
				Slices[0].ColumnCosine);
			dirCos.Normalize();

			Vector3 vpos0;
			// A single slice has no neighbour to measure depth from, so its column spacing is used
			// as its thickness.
			if (Slices.Count == 1)
				vpos0 = new Vector3(0, 0, Slices[0].ColumnSpacing);
			else
				vpos0 = Slices[1].ImagePosition - Slices[0].ImagePosition;

			// Projecting onto the slice normal gives slice thickness even when the stack is
			// sheared. Abs keeps the size positive for descending stacks.
			var distance = Vector3.Dot(dirCos, vpos0);
			VoxelSize.X = Slices[0].ColumnSpacing;
			VoxelSize.Y = Slices[0].RowSpacing;
			VoxelSize.Z = Math.Abs(distance);
			VolumeMatrix = new Matrix();
			VolumeMatrix.Row1 = new Vector4(Slices[0].RowCosine * VoxelSize.X * this.Width, 0);
			VolumeMatrix.Row2 = new Vector4(Slices[0].ColumnCosine * VoxelSize.Y * this.Height, 0);
			// The first-to-last offset spans Depth-1 gaps, so scaling by Depth/(Depth-1) stretches
			// it to Depth slice thicknesses. With 3 slices from z=0 to z=10, this row becomes
			// (0,0,15). One slice uses the slice normal scaled by its column spacing instead.
			if (this.Depth == 1)
				VolumeMatrix.Row3 = new Vector4(dirCos * Slices[0].ColumnSpacing, 0);
			else
				VolumeMatrix.Row3 = new Vector4((Slices[Slices.Count - 1].ImagePosition - Slices[0].ImagePosition) * this.Depth / (this.Depth - 1), 0);
			VolumeMatrix.Row4 = new Vector4(Slices[0].ImagePosition, 1);
			// Shifts by half a voxel so that texture coordinate 0..1 covers voxel edges while each
			// slice position stays at a voxel centre. With Width=512, x moves by -0.5/512.
			VolumeMatrix = Matrix.Translation(-0.5f / this.Width, -0.5f / this.Height, -0.5f / this.Depth) * VolumeMatrix;
			InverseMatrix = MatrixExtensions.GetInverse(VolumeMatrix);

			var minpos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			var maxpos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			// Bits 0 to 2 of i select each of the eight unit-cube corners. Their world positions
			// give an axis-aligned box that sets Centre and Extent.
			for (var i = 0; i < 8; ++i)
			{
				var vec = new Vector3(i & 1, (i & 2) >> 1, (i & 4) >> 2);
				var pos = Vector3.TransformCoordinate(vec, VolumeMatrix);
				minpos.X = Math.Min(minpos.X, pos.X);
				maxpos.X = Math.Max(maxpos.X, pos.X);
				minpos.Y = Math.Min(minpos.Y, pos.Y);
				maxpos.Y = Math.Max(maxpos.Y, pos.Y);
				minpos.Z = Math.Min(minpos.Z, pos.Z);
				maxpos.Z = Math.Max(maxpos.Z, pos.Z);
			}

			Centre = new Point3D((minpos.X + maxpos.X) / 2, (minpos.Y + maxpos.Y) / 2, (minpos.Z + maxpos.Z) / 2);
			Extent = new Point3D(maxpos.X - minpos.X, maxpos.Y - minpos.Y, maxpos.Z - minpos.Z);
		}

		private void Construct(int SourceFrames, bool isFirst, DicomImage primary, IEnumerable<DicomImage> Images, int FPS, bool Interpolate, float Spacing)
		{
			List<DicomImage> images = null;
			if (Images != null)
				images = Images.ToList();

			// Slices are added in whatever order the threads finish, so the Sort that follows is
			// needed before any neighbour-based step.
			Parallel.For(0, SourceFrames,
						 i =>
						 {
							 var Slice = new SliceInfo(isFirst ? primary : images[i], isFirst, i);
							 lock (Slices) { Slices.Add(Slice); }
						 });
			// Later steps treat Slices[0] and the last slice as the two ends of the stack, so this
			// order must come before interpolation and validation.
			Slices.Sort();
			if (Interpolate)
			{
				// If we only have a single slice then no interpolation is needed
				if (Slices.Count > 1)
				{
					if (Spacing <= 0)
					{
						// Uses the smallest non-zero gap between neighbouring slices, so duplicate
						// positions are ignored. If every gap is zero, Spacing stays at
						// float.MaxValue and only one slice is produced.
						Spacing = float.MaxValue;
						for (var i = 1; i < Slices.Count; ++i)
						{
							var delta = Math.Abs(Slices[i].DistanceAlongNormal - Slices[i - 1].DistanceAlongNormal);
							if (delta != 0)
								Spacing = Math.Min(Spacing, delta);
						}
					}

					var list = new List<SliceInfo>();

					var z = Slices[0].DistanceAlongNormal;
					// Adding half a step lets the last source slice be reached despite float
					// rounding. This indexes Slices by SourceFrames, which assumes one slice was
					// made per source frame.
					while (z <= Slices[SourceFrames - 1].DistanceAlongNormal + Spacing / 2)
					{
						var slice = Slices[0];
						foreach (var s in Slices)
						{
							// Picks the source slice nearest to z. On a tie the earlier slice is
							// kept, because the comparison is strict.
							if (Math.Abs(s.DistanceAlongNormal - z) < Math.Abs(slice.DistanceAlongNormal - z))
								slice = s;
						}

						var newslice = slice.InterpolateTo(Slices[0], z);
						list.Add(newslice);
						z += Spacing;
					}

					Slices = list;
				}
			}

			process();
		}

		private void process()
		{
			var count = Slices.Count;
			// Nothing needs comparing when there are fewer than two slices.
			if (count < 2)
				return;

			for (var i = 1; i < count; ++i)
			{
				for (var j = 0; j < 3; ++j)
				{
					if (DicomUtilities.NotApproximatelyEqual(Slices[i].RowCosine[j], Slices[0].RowCosine[j]))
						throw new DicomException(532);
					if (DicomUtilities.NotApproximatelyEqual(Slices[i].ColumnCosine[j], Slices[0].ColumnCosine[j]))
						throw new DicomException(532);
					// Each slice position must lie within 1 mm of straight-line interpolation
					// between the first and last slice, so the stack is evenly spaced. For 5
					// slices at z=0 and z=40, slice 2 must sit within 1 of z=20.
					if (Math.Abs((Slices[0].ImagePosition[j] * (count - i - 1) + Slices[count - 1].ImagePosition[j] * (i)) / (count - 1) - Slices[i].ImagePosition[j]) > 1)
						throw new DicomException(533);
				}
				if (DicomUtilities.NotApproximatelyEqual(Slices[i].ColumnSpacing, Slices[0].ColumnSpacing))
					throw new DicomException(534);
				if (DicomUtilities.NotApproximatelyEqual(Slices[i].RowSpacing, Slices[0].RowSpacing))
					throw new DicomException(534);
				// Whole-number fields are compared as floats only to reuse the same tolerance
				// helper.
				if (DicomUtilities.NotApproximatelyEqual((float)Slices[i].BitsStored, (float)Slices[0].BitsStored))
					throw new DicomException(535);
				if (DicomUtilities.NotApproximatelyEqual((float)Slices[i].Height, (float)Slices[0].Height))
					throw new DicomException(536);
				if (DicomUtilities.NotApproximatelyEqual((float)Slices[i].Width, (float)Slices[0].Width))
					throw new DicomException(536);
			}
		}

		internal IEnumerable<Point3D> EnumeratePoints()
		{
			var transform = VolumeMatrix;
			for (var x = 0; x < 2; ++x)
				for (var y = 0; y < 2; ++y)
					for (var z = 0; z < 2; ++z)
					{
						var pt = Vector3.TransformCoordinate(new Vector3(x, y, z), transform);
						yield return new Point3D(pt.X, pt.Y, pt.Z);
					}
		}

		/// <summary>
		/// Releases all managed and unmanaged resources used by the object (must call at the end of using the object).
		/// </summary>
		/// <param name="disposing">A <see cref="T:System.Boolean"/> value indicating whether or not the object is disposing.</param>
		protected override void Dispose(bool disposing)
		{
			// A lock that is shared by all instances serialises texture release across volumes.
			lock (m_SyncRoot)
			{
				if (Texture != null)
					Texture.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
