using System.Drawing;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo
{
	public partial class DicomImage3D
	{
		/// <summary>
		/// The CPU renderer of the MPR, MIP and slab images (DicomImageMPR, DicomImage3DVolume);
		/// null for images rendered through DirectX.
		/// </summary>
		internal VolumeSlicer renderer;

		/// <summary>
		/// Creates an image that projects the volume with the given CPU renderer.
		/// </summary>
		internal DicomImage3D(DicomVolume Volume, VolumeSlicer Renderer)
			: this(Volume, RenderMode3D.MPR)
		{
			renderer = Renderer;
		}

		/// <summary>
		/// Renders the voxel data of the area into RenderedData with the CPU renderer.
		/// </summary>
		protected virtual void Render(Rectangle Area, int Stride, byte[] RenderedData, bool RGBmode)
		{
		}

		/// <summary>
		/// The plane the CPU renderer currently shows, in patient co-ordinates, from three corners
		/// of a 100 by 100 view.
		/// </summary>
		protected Plane3D? GetImagePlane()
		{
			int[] size = { 100, 100 };
			float[] origin = new float[3], right = new float[3], down = new float[3];
			renderer.ScreenToWorldReverse(0f, 0f, size, origin);
			renderer.ScreenToWorldReverse(100f, 0f, size, right);
			renderer.ScreenToWorldReverse(0f, 100f, size, down);
			return new Plane3D(new Vector3D(origin[0], origin[1], origin[2]), new Vector3D(right[0], right[1], right[2]), new Vector3D(down[0], down[1], down[2]));
		}

		/// <summary>
		/// Clears the 3D lookup tables held by the volume.
		/// </summary>
		protected virtual void Clear3DLUTs()
		{
		}
	}
}
