using System.Drawing;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a MIP image projected from DicomVolume
	/// </summary>
	public class DicomImageMIP : DicomImage3DVolume
	{
		#region Private/internal memeber variables
		private VolumeRaycaster raycaster;
		#endregion

		/// <summary>
		/// Create an image suitable for MIP projects
		/// </summary>
		/// <param name="Volume">The volume to project from</param>
		public DicomImageMIP(DicomVolume Volume)
			: base(Volume, new VolumeRaycaster(Volume))
		{
			// The base constructor stores the VolumeRaycaster passed to it. Keeping a typed
			// reference here avoids casting on every render.
			raycaster = (VolumeRaycaster)renderer;
			// MinVal is set explicitly to 0. This goes through the setter, which triggers Update.
			MinVal = 0;
		}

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
				// RGB output writes three bytes per pixel, while grey output writes one.
				byteperpixel = 3;
			}
			byte[] lut = (byte[])ScreenLUT(8);
			// The frustum is scaled to the target size before every render, so the raycaster
			// always matches the current output area.
			raycaster.ScaleFrustum(size);
			RenderType rm = RenderMode;
			switch (rm)
			{
				case RenderType.ShearWarp:
					raycaster.RenderMasked(RenderedData, lut, ColourTable?.ToArray(), size, Stride, byteperpixel, RGBmode);
					return;

				case RenderType.ShearWarpNative:
					raycaster.RenderAtSlice(RenderedData, size, lut, ColourTable?.ToArray(), MinVal, Stride, byteperpixel, RGBmode);
					return;

				case RenderType.RayTrace:
					raycaster.RenderVolume(RenderedData, size, lut, ColourTable?.ToArray(), Step, Stride, byteperpixel, RGBmode);
					return;
					
				// Any other render mode returns without writing to the buffer.
				default: return;
			}
		}
		#endregion
	}

}
