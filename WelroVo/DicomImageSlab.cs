using System.Drawing;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a Slab or MIP image projected from DicomVolume
	/// </summary>
	public class DicomImageSlab : DicomImage3DVolume
	{
		#region Private/internal memeber variables
		private SlabRenderer slabRenderer;
		private float slabThickness;
		#endregion

		/// <summary>
		/// Create an image suitable for Slab or MIP projects
		/// </summary>
		/// <param name="Volume">The volume to project from</param>
		public DicomImageSlab(DicomVolume Volume)
			: base(Volume, new SlabRenderer(Volume))
		{
			// The base constructor stores the SlabRenderer passed to it. Keeping a typed reference
			// here avoids casting on every render.
			slabRenderer = (SlabRenderer)renderer;
			MinVal = 0;
		}

		#region Properties

		/// <summary>
		/// Gets or sets the interpolation algorithm to use when projecting 3D images
		/// </summary>
		/// <value>The interpolation type</value>
		public InterpolationType3D InterpolationType
		{
			get
			{
				return slabRenderer.Interpolation;
			}
			set
			{
				// The interpolation setting is held by the renderer itself, so the getter always
				// reports the renderer's current value.
				slabRenderer.Interpolation = value;
				Update();
			}
		}

		#endregion

		#region Internal/private routines

		/// <summary>
		/// Gets the lookup table for 8 bit rendering. 
		/// </summary>
		/// <returns></returns>
		/// <remarks>This is for internal image rendering only</remarks>
		internal byte[] GetScreenLookup()
		{
			return (byte[])ScreenLUT(8);
		}

		/// <summary>
		/// Get the plane (co-ordinate array) representing the image
		/// </summary>
		public override Plane3D? ImagePlane(int Frame1)
		{
			return GetImagePlane();
		}

		/// <summary>
		/// Set the slab height
		/// </summary>
		public float SlabThickness
		{
			get
			{
				return slabThickness;
			}
			set
			{
				// The value is not range-checked here. It is passed to RenderSlab unchanged on the
				// next render.
				slabThickness = value;
				Update();
			}
		}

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
			slabRenderer.ScaleFrustum(size);
			// Both Step and SlabThickness are read at render time, so the latest values are always
			// the ones used.
			slabRenderer.RenderSlab(RenderedData, size, lut, ColourTable?.ToArray(), Step, Stride, byteperpixel, RGBmode, SlabThickness);
		}
		#endregion
	}

}
