using System;
using System.Windows.Media.Media3D;
using System.Drawing;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents an MPR image projected from a DicomVolume
	/// </summary>
	public class DicomImageMPR : DicomImage3D
	{
		#region Private/internal memeber variables
		private VolumeResampler resampler;
		#endregion

		/// <summary>
		/// Create an image suitable for MPR projects, or use CreateMPR for an initialised one
		/// </summary>
		/// <param name="Volume">The volume to project from</param>
		public DicomImageMPR(DicomVolume Volume)
			: base(Volume, new VolumeResampler(Volume))
		{
			resampler = (VolumeResampler)renderer;
			// A volume with only one slice gets an initial camera set up from the image's own
			// geometry.
			if (resampler.Volume.Slices.Count == 1)
			{
				// The view is centred on the centre of the image, (W/2, H/2).
				Point3D loc = ImageToWorld(new PointF(Size.Width / 2f, Size.Height / 2f)).Value;
				Point3D targ = ImageToWorld(new PointF(Size.Width / 2f, 0)).Value;
				// The view direction is the cross product of the vectors from the centre to the
				// left-edge midpoint and to the top-edge midpoint.
				Vector3D vi = Vector3D.CrossProduct(ImageToWorld(new PointF(0, Size.Height / 2f)).Value - loc, targ - loc);
				vi.Normalize();

				// The up vector points from the top-edge midpoint toward the centre.
				Vector3D vu = loc - targ;
				vu.Normalize();

				// The result of TryLookAtPoint is not checked here.
				resampler.TryLookAtPoint(ConversionExtensions.Point3DToFloats(loc), ConversionExtensions.Vector3DToFloats(vi), ConversionExtensions.Vector3DToFloats(vu));
			}
		}

		#region Internal/private routines

		/// <summary>
		/// Renders voxel data direct to the 8 bit opposite grey display. 
		/// </summary>
		/// <param name="Area">The area of the voxel to render</param>
		/// <param name="Stride">The width of the screen in bytes</param>
		/// <param name="RenderedData">The area rendered to</param>
		/// <param name="RGBmode">If set, render to RGB display</param>
		protected override void Render(Rectangle Area, int Stride, byte[] RenderedData, bool RGBmode)
		{
			int[] size = ConversionExtensions.SizeToInts(Area.Size);
			int byteperpixel = 1;
			if (RGBmode)
			{
				byteperpixel = 3;
			}
			byte[] lut = (byte[])ScreenLUT(8);
			// The resampler is resized to the output area before each slice is drawn.
			resampler.ScaleFrustum(size);
			resampler.RenderColorSlice(RenderedData, size, lut, ColourTable?.ToArray(), Stride, byteperpixel, RGBmode);
		}

		/// <summary>
		/// Get the plane (co-ordinate array) representing the image (equality of 2 such is as expected)
		/// </summary>
		/// <value></value>
		public override Plane3D? ImagePlane(int Frame1)
		{
			return GetImagePlane();
		}


		/// <summary>
		/// Set the interpolation type to use when rendering the MPR image
		/// </summary>
		/// <seealso cref="WelroVo.Enums.InterpolationType3D">Interpolation Type</seealso>
		/// <remarks>Setting this updates the image</remarks>
		public InterpolationType3D Interpolation
		{
			set
			{
				renderer.ApplyInterpolation(value);
				// Unlike other setters, this calls ChangeView rather than Update.
				ChangeView();
			}
		}
		#endregion
	}
}
