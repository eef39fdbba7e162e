/*
 * Renders a DICOM frame for output and draws it on screen. RenderToWicBitmap renders a frame to a
 * GPU texture, maps that texture for reading and builds a WIC bitmap over it. Bitmap and Copy
 * produce GDI bitmaps from the current render settings. DrawGdi draws into a viewport, and
 * DisplaySize, DisplayModeUsed and UserMatrix supply view state. Rendering calls work inside a
 * DataSetRenderer scope opened on this image's DataSet.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
		internal SharpDX.WIC.Bitmap RenderToWicBitmap(Size size, Matrix matrix, int frame, Internal.PixelRequest request, AttributeBuffer options)
		{
			SharpDX.WIC.Bitmap result;
			DicomPixelRenderer renderer = new DicomPixelRenderer();
			try
			{
				// Resources are released in reverse order of creation: context, then texture, then
				// renderer.
				Texture2DWrapper texture = this.RenderFrame(size, matrix, frame, request, renderer, options);
				try
				{
					DeviceContextPair context = renderer.GetRenderContext();
					try
					{
						SharpDX.DataBox box = context.Context3D.MapSubresource(Texture2DWrapper.ToTexture(texture), 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
						SharpDX.DataRectangle data = new SharpDX.DataRectangle(box.DataPointer, box.RowPitch);
						// The WIC bitmap is built from the mapped pointer and row pitch while the
						// subresource is still mapped; unmapping comes only after construction.
						result = new SharpDX.WIC.Bitmap(DirectXRenderer.GetInstance().ImagingFactory, size.Width, size.Height, SharpDX.WIC.PixelFormat.Format32bppPBGRA, data, 0);
						context.Context3D.UnmapSubresource(Texture2DWrapper.ToTexture(texture), 0);
					}
					finally
					{
						if (context != null)
						{
							((IDisposable)context).Dispose();
						}
					}
				}
				finally
				{
					if (texture != null)
					{
						((IDisposable)texture).Dispose();
					}
				}
			}
			finally
			{
				if (renderer != null)
				{
					((IDisposable)renderer).Dispose();
				}
			}
			return result;
		}

		private static Guid GetContainerFormat(string format)
		{
			Guid result;
			// Any string that parses as a GUID is returned unchanged and skips the extension
			// lookup.
			if (Guid.TryParse(format, out result))
			{
				return result;
			}
			// Lowercases the format and trims dots and commas from both ends, so ".PNG" becomes
			// "png" and maps to Png. A null format fails TryParse and then throws on ToLower.
			string extension = format.ToLower().Trim(new char[]
			{
				'.',
				','
			});
			switch (extension)
			{
			case "bmp":
				return SharpDX.WIC.ContainerFormatGuids.Bmp;
			case "ico":
				return SharpDX.WIC.ContainerFormatGuids.Ico;
			case "gif":
				return SharpDX.WIC.ContainerFormatGuids.Gif;
			case "png":
				return SharpDX.WIC.ContainerFormatGuids.Png;
			case "jpg":
			case "jpeg":
				return SharpDX.WIC.ContainerFormatGuids.Jpeg;
			case "tif":
			case "tiff":
				return SharpDX.WIC.ContainerFormatGuids.Tiff;
			case "wmp":
				return SharpDX.WIC.ContainerFormatGuids.Wmp;
			default:
				// Extensions not listed here, such as "webp", throw NotSupportedException.
				throw new NotSupportedException();
			}
		}

		internal virtual Texture2DWrapper MainDxRender(DicomPixelRenderer Renderer, ImageFrame iaf, ViewportState DrawParams)
		{
			Texture2DWrapper result;
			// The scope is disposed only after ConvertSurface has returned.
			using (DataSetRenderer scope = new DataSetRenderer(DataSet))
			{
				result = Renderer.ConvertSurface(iaf, DrawParams);
			}
			return result;
		}

		public Bitmap Bitmap()
		{
			return Bitmap(Frame);
		}

		public Bitmap Bitmap(int frame)
		{
			Size size = RenderedSize;
			// Uses RenderedSize both for the bitmap size and for the matrix built from it.
			return Bitmap(size, PixelFormat.Format32bppArgb, Matrix(size), frame);
		}

		public void Copy()
		{
			Clipboard.SetDataObject(Bitmap());
		}

		public Size DisplaySize(DicomViewer Viewer)
		{
			Size result = default(Size);
			// Holding the lock keeps the found index valid while the rectangle for that index is
			// computed.
			lock (Viewer.Images)
			{
				int index = Viewer.Images.IndexOf(this);
				if (index < 0)
				{
					// An image not in this viewer's list reports a 0x0 size.
					result = new Size(0, 0);
				}
				else
				{
					Rectangle rectangle = Viewer.GetImageRectangle(index, this);
					result = rectangle.Size;
				}
			}
			return result;
		}

		internal Enums.DisplayMode DisplayModeUsed
		{
			get
			{
				// Auto resolves to Monochrome when IsUncompressed is true and to RGB otherwise.
				if (this.DisplayMode != Enums.DisplayMode.Auto)
				{
					return this.DisplayMode;
				}
				if (this.IsUncompressed())
				{
					return Enums.DisplayMode.Monochrome;
				}
				return Enums.DisplayMode.RGB;
			}
		}

		public Matrix UserMatrix
		{
			get
			{
				return this.transformMatrix;
			}
			set
			{
				// Stores the given Matrix reference and then calls Update.
				this.transformMatrix = value;
				this.Update();
			}
		}

		internal virtual void DrawGdi(ViewportState DrawParams, IRenderTarget Renderer)
		{
			// Nothing is drawn when the viewport and bounds do not overlap.
			Rectangle area = Rectangle.Intersect(DrawParams.Viewport(), DrawParams.Bounds());
			if (area.Width == 0 || area.Height == 0)
			{
				return;
			}
			bool noViewer = DrawParams.Viewer() == null;
			using (DataSetRenderer scope = new DataSetRenderer(DataSet))
			{
				Rectangle displayRect = this.GetDisplayRectangle(DrawParams.Transform());
				displayRect.Intersect(DrawParams.Viewport());
				// Returns when the display rectangle, clipped to the viewport, has no area.
				if (displayRect.Height * displayRect.Width <= 0)
				{
					return;
				}
				float zoom = DicomGlobal.Zoom(DrawParams.Transform());
				// GPU filtering or a rotated or skewed transform uses the whole untransformed
				// image, and the target transform is applied at draw time.
				bool transformed = this.SelectFilter(zoom, zoom) == Enums.FilterMode.Gpu || !MatrixExtensions.IsAxisAligned(DrawParams.Transform());
				Bitmap bitmap;
				if (transformed)
				{
					Rectangle imageRect = new Rectangle(Point.Empty, Size);
					bitmap = this.BuildPinnedBitmap(true, new Matrix(), imageRect, DrawParams.GridSize());
				}
				else if (DataSet.Pixels == null)
				{
					Rectangle bounds = DrawParams.Bounds();
					// With no pixel data, a blank bitmap the size of the bounds is drawn instead.
					bitmap = new Bitmap(bounds.Width, bounds.Height);
				}
				else
				{
					// Otherwise the bitmap is built already transformed for the clipped display
					// rectangle and drawn at that rectangle's location.
					bitmap = this.BuildPinnedBitmap(noViewer, DrawParams.Transform(), displayRect, DrawParams.GridSize());
				}
				using (bitmap)
				lock (DicomUtilities.GetGdiLock())
				{
					// The outer Save/Restore undoes the clip and compositing mode. The inner pair
					// at 208 keeps the image transform from reaching RenderWithViewState, which
					// receives an identity matrix.
					DrawParams.Source().Save();
					DrawParams.Source().SetClip(DrawParams.Viewport());
					if (DicomGlobal.RunningPlatform == ColourSpace.Mono)
					{
						DrawParams.Source().SetCompositingMode(CompositingMode.SourceCopy);
					}
					DrawParams.Source().Clear(CaptureBackColour);
					if (transformed)
					{
						DrawParams.Source().Save();
						DrawParams.Source().SetTransform(DrawParams.Transform());
						DrawParams.Source().DrawImage(bitmap, PointF.Empty, new PointF(-0.5f, -0.5f));
						DrawParams.Source().Restore();
					}
					else
					{
						DrawParams.Source().DrawImage(bitmap, displayRect.Location, PointF.Empty);
					}
					this.RenderWithViewState(DrawParams, Renderer, area, new Matrix());
					DrawParams.Source().Flush();
					DrawParams.Source().Restore();
				}
			}
		}
	}
}
