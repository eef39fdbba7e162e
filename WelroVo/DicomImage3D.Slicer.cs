using System.Collections.Generic;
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
		/// An image with a CPU renderer renders its frame with Render, into the buffer or a new one
		/// of stride by the area's height; the others render as 2-D images.
		/// </summary>
		internal override byte[] RenderImage(byte[] buffer, ushort[] buffer16, Rectangle targetRect, DrawType drawType, System.Drawing.Drawing2D.Matrix matrix, Rectangle clipRect, int stride, int pixelStep, int bitDepth, IList<Color> colourTable, bool smooth, DrawTarget target, int frame, bool applyMask, bool reserved, bool forDisplay, bool drawOverlays = true)
		{
			if (renderer == null)
			{
				return base.RenderImage(buffer, buffer16, targetRect, drawType, matrix, clipRect, stride, pixelStep, bitDepth, colourTable, smooth, target, frame, applyMask, reserved, forDisplay, drawOverlays);
			}
			if (buffer == null)
			{
				buffer = DicomHelpers.CreateByteArray(stride * targetRect.Height);
			}
			// Render writes packed grey, or packed RGB for frames of 3 bytes a pixel or more, which is
			// then laid out at the frame's stride and pixel step (blue, green, red for GDI+).
			int samples = pixelStep < 3 ? 1 : 3;
			byte[] rendered = new byte[targetRect.Width * targetRect.Height * samples];
			Render(targetRect, targetRect.Width * samples, rendered, samples == 3);
			for (int y = 0; y < targetRect.Height; y++)
			{
				for (int x = 0; x < targetRect.Width; x++)
				{
					for (int c = 0; c < samples; c++)
					{
						buffer[y * stride + x * pixelStep + (drawType == DrawType.BGR ? samples - 1 - c : c)] = rendered[(y * targetRect.Width + x) * samples + c];
					}
				}
			}
			return buffer;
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

		/// <summary>
		/// Clearing the look-up tables of the image clears those of the volume as well.
		/// </summary>
		internal override void ClearSelectedCaches(CacheTypes types, bool doPixelTransformation, bool keepPixelData)
		{
			base.ClearSelectedCaches(types, doPixelTransformation, keepPixelData);
			if ((types & CacheTypes.LookupTables) != 0)
			{
				Clear3DLUTs();
			}
		}
	}
}
