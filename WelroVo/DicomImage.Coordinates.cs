using System;
using System.IO;
using System.Drawing;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM image that can be displayed in either a <see cref="DicomViewer"/> or on its own.
	/// The DICOM attributes are accessible via the <see cref="DataSet"/> property.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// The sample method to use when minifying the image; that is, making the image appear smaller. Defaults to <see cref="FilterMode.Default"/>.
		/// </summary>
		public FilterMode MinificationMode
		{
			get
			{
				return filterMode2;
			}
			set
			{
				filterMode2 = value;
				// Each display setting clears the cached rendering, so the next draw picks up the
				// new value.
				ResetDisplayCache();
			}
		}

		/// <summary>
		/// Used when the <see cref="FilterMode"/> is set to <see cref="FilterMode.Gaussian"/>.
		/// Higher values means a more pronounced blur.
		/// </summary>
		public int FilterLength
		{
			get
			{
				return frameIndex;
			}
			set
			{
				frameIndex = value;
				ResetDisplayCache();
			}
		}

		/// <summary>
		/// Used when the <see cref="FilterMode"/> is set to <see cref="FilterMode.Unsharp"/>.
		/// Used to configure the length of the unsharp masking filter.
		/// </summary>
		public int UnsharpLength
		{
			get
			{
				return bitDepth;
			}
			set
			{
				bitDepth = value;
				ResetDisplayCache();
			}
		}

		/// <summary>
		/// Array of rectangles and masking modes, applied in the order provided. The later entries in the array
		/// will overwrite the previous ones.
		/// </summary>
		public DicomMaskRange[] MaskRanges
		{
			get
			{
				return maskRangeList;
			}
			set
			{
				maskRangeList = value;
				ResetDisplayCache();
			}
		}

		/// <summary>
		/// The photometric interpretation of the image, as stored in the data set
		/// (e.g. "MONOCHROME1", "MONOCHROME2" or "OTHER").
		/// </summary>
		public string PhotometricInterpretation
		{
			get
			{
				return DataSet[Keyword.PhotometricInterpretation].Value.ToString();
			}
			set
			{
				DataSet.Add(Keyword.PhotometricInterpretation, value);
			}
		}

		/// <summary>
		/// Convenience method for DataSet.Modality
		/// </summary>
		public string Modality
		{
			get
			{
				return DataSet.Modality;
			}
			set
			{
				DataSet.Modality = value;
			}
		}

		/// <summary>
		/// Convenience method for setting a simple masking of one or more frames, without specifying rectangular regions.
		/// Will overwrite the <see cref="MaskRanges"/>property.
		/// </summary>
		public void SetSimpleMasking(int[] Frames, MaskMode mode)
		{
			DicomMaskRange dmr = new DicomMaskRange { MaskFrames = Frames, Mode = mode };
			// The whole MaskRanges array is replaced by a single range without rectangles, and the
			// setter also resets the display cache.
			MaskRanges = new DicomMaskRange[] { dmr };
		}

		/// <summary>
		/// Convenience method for setting a simple masking of one frame, without specifying rectangular regions.
		/// Will overwrite the <see cref="MaskRanges"/>property.
		/// </summary>
		public void SetSimpleMasking(int Frame, MaskMode mode)
		{
			// A single frame is wrapped in a one-element array.
			SetSimpleMasking(new int[] { Frame }, mode);
		}

		/// <summary>
		/// Converts a point in image coordinates to a point in 3D-space, defined by the ImagePositionPatient and ImageOrientationPatient
		/// attributes. If there is no data describing this mapping, then <b>null/Nothing</b> is returned.
		/// </summary>
		/// <param name="ImageLocation">The coordinates in image space</param>
		/// <param name="Viewer">An optional viewer object</param>
		/// <returns></returns>
		public virtual System.Windows.Media.Media3D.Point3D? ImageToWorld(System.Drawing.PointF ImageLocation, DicomViewer Viewer = null)
		{
			// With no viewer, the image's own Size stands in for a cell size.
			return ImageToWorld(ImageLocation, Viewer == null ? Size : CellSize(Viewer));
		}

		/// <summary>
		/// Internal version of ImageToWorld
		/// </summary>
		/// <param name="ImageLocation"></param>
		/// <param name="Size"></param>
		/// <returns></returns>
		internal virtual System.Windows.Media.Media3D.Point3D? ImageToWorld(System.Drawing.PointF ImageLocation, System.Drawing.Size Size)
		{
			var m = GetPosInfo(Size, Frame);
			// Without an enabled frame matrix there is no mapping to patient space, so null is
			// returned instead of a point.
			if (!m.IsEnabled)
				return null;

			// The image point is scaled along two axes from the origin. For example, with Scale
			// 0.5 and X = 10, the result moves 5 units along FirstVector, and Y is scaled by
			// Offset along SecondVector in the same way.
			return m.Origin + (m.FirstVector * m.Scale * ImageLocation.X) + (m.SecondVector * m.Offset * ImageLocation.Y);
		}

		/// <summary>
		/// Converts a point in screen coordinates (as you would get from a mouse event, e.g) to a point in 3D space, as defined by the <see cref="ImageToWorld(System.Drawing.PointF, DicomViewer)"/> method.
		/// </summary>
		/// <param name="ScreenLocation"></param>
		/// <param name="Viewer"></param>
		/// <returns></returns>
		public System.Windows.Media.Media3D.Point3D? ScreenToWorld(System.Drawing.PointF ScreenLocation, DicomViewer Viewer)
		{
			// The point is made relative to the cell's top left corner, because the per-size
			// matrix works in cell coordinates.
			ScreenLocation -= new System.Drawing.Size(CellLocation(Viewer));
			return ScreenToWorld(ScreenLocation, CellSize(Viewer));
		}

		/// <summary>
		/// Internal version of ScreenToWorld
		/// </summary>
		/// <param name="ScreenLocation"></param>
		/// <param name="Size"></param>
		/// <returns></returns>
		internal virtual System.Windows.Media.Media3D.Point3D? ScreenToWorld(System.Drawing.PointF ScreenLocation, System.Drawing.Size Size)
		{
			// Inverting the display matrix takes a cell-relative screen point back to image
			// pixels, which ImageToWorld then places in patient space.
			var p = MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(Matrix(Size)), ScreenLocation);
			return ImageToWorld(p, Size);
		}

		/// <summary>
		/// Transforms point in screen coordinates, to a point in image pixel coordinate space.
		/// </summary>
		/// <param name="ScreenLocation"></param>
		/// <param name="Viewer"></param>
		/// <returns></returns>
		public virtual System.Drawing.PointF? ScreenToImage(System.Drawing.PointF ScreenLocation, DicomViewer Viewer)
		{
			//for conventional image, the origin matches
			//the top left corner of the Cell's displayRectangle
			//so just use as conventional transform

			var m = Viewer.Matrix(Viewer.Images.IndexOf(this));
			return MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(m), ScreenLocation);

		}

		/// <summary>
		/// Transforms a point in image pixel coordinates to screen coordinates.
		/// </summary>
		/// <param name="ImageCoordinates"></param>
		/// <param name="Viewer"></param>
		/// <returns></returns>
		public virtual System.Drawing.PointF? ImageToScreen(System.Drawing.PointF ImageCoordinates, DicomViewer Viewer)
		{//for conventional image, the origin matches
		 //the top left corner of the Cell's displayRectangle
		 //so just use as conventional transform

			return MatrixExtensions.TransformPoint(Viewer.Matrix(Viewer.Images.IndexOf(this)), ImageCoordinates);

		}

		/// <summary>
		/// Returns the smallest distance between the <paramref name="Point">specified point</paramref> and the physical plane of the image.
		/// Will return null/Nothing if the plane for this image can't be calculated, due to missing attributes.
		/// </summary>
		/// <param name="Point">World coordinates in 3D space</param>
		/// <param name="Frame">One-based frame number</param>
		/// <returns></returns>
		public virtual float? DistanceFromPoint(System.Windows.Media.Media3D.Point3D Point, int Frame)
		{
			// The plane is checked first, then the frame range, and either failure returns null
			// rather than throwing. Frames are one-based, from 1 to FrameCount.
			var p = ImagePlane(Frame);
			if (p == null)
				return null;
			if (Frame < 1 || Frame > FrameCount)
				return null;

			return (float)p.Value.GetDistance(Point);


		}

		/// <summary>
		/// Converts a point from world/patient coordinates to image coordinates.
		/// </summary>
		/// <param name="WorldLocation">Point in world/patient coordinates</param>
		/// <param name="Viewer">Viewer where this image is located</param>
		/// <param name="Frame">The one-based frame number</param>
		/// <returns></returns>
		public PointF WorldToImage(System.Windows.Media.Media3D.Point3D WorldLocation, DicomViewer Viewer, int Frame)
		{
			return WorldToImage(WorldLocation, Viewer == null ? Size : CellSize(Viewer), Frame);
		}

		/// <summary>
		///  Converts a point from world/patient coordinates to image coordinates.
		/// </summary>
		/// <param name="WorldLocation"></param>
		/// <param name="Size"></param>
		/// <param name="Frame"></param>
		/// <returns></returns>
		internal virtual System.Drawing.PointF WorldToImage(System.Windows.Media.Media3D.Point3D WorldLocation, System.Drawing.Size Size, int Frame)
		{
			var im = GetPosInfo(Size, Frame);
			// Projecting onto each vector and dividing by its spacing reverses ImageToWorld when
			// the two vectors are perpendicular unit vectors. For example, a point 5 units along
			// FirstVector with Scale 0.5 gives X = 10.
			return new PointF() { X = (float)(Vector3D.DotProduct(WorldLocation - im.Origin, im.FirstVector) / im.Scale), Y = (float)(Vector3D.DotProduct(WorldLocation - im.Origin, im.SecondVector) / im.Offset) };
		}

		/// <summary>
		/// Transforms a point in world/patient coordinates to screen coordinates.
		/// </summary>
		/// <param name="WorldLocation"></param>
		/// <param name="Viewer"></param>
		/// <returns></returns>
		public System.Drawing.PointF WorldToScreen(System.Windows.Media.Media3D.Point3D WorldLocation, DicomViewer Viewer)
		{
			return WorldToScreen(WorldLocation, CellSize(Viewer));

		}

		/// <summary>
		/// Internal version of WorldToScreen
		/// </summary>
		/// <param name="WorldLocation"></param>
		/// <param name="Size"></param>
		/// <returns></returns>
		internal virtual System.Drawing.PointF WorldToScreen(System.Windows.Media.Media3D.Point3D WorldLocation, System.Drawing.Size Size)
		{
			var im = GetPosInfo(Size, Frame);
			// This is the same projection as WorldToImage, but it always uses the current Frame,
			// and the display matrix then takes the image point to cell coordinates.
			var pt = new PointF() { X = (float)(Vector3D.DotProduct(WorldLocation - im.Origin, im.FirstVector) / im.Scale), Y = (float)(Vector3D.DotProduct(WorldLocation - im.Origin, im.SecondVector) / im.Offset) };
			return MatrixExtensions.TransformPoint(Matrix(Size), pt);
		}

		internal bool IsFeatureUsed(PresentationStateFeatures features)
		{
			// This returns true when any of the given flags is in use, not only when all of them
			// are.
			return ((features & PresentationStateFeaturesUsed) != 0);

		}

		/// <summary>
		/// If ForceRender is False, provides a cached version of the most recent rendering; no actual rendering is done.
		/// Use this if you want to save the rendering to a file, or upload it to PACS.
		/// </summary>
		/// <param name="ForceRender"></param>
		/// <returns></returns>
		public BitmapImage BitmapImage(bool ForceRender)
		{
			try
			{
				// ForceRender drops the cached picture, so the next step always renders again.
				if (ForceRender)
					previewImage = null;
				if (previewImage == null)
				{
					System.Drawing.Bitmap bmp = Bitmap();
					using (MemoryStream ms = new MemoryStream())
					{
						// The GDI+ bitmap is encoded as BMP into memory so that the WPF decoder
						// can load it.
						bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
						ms.Position = 0;

						BitmapImage image = new BitmapImage();
						image.BeginInit();
						// OnLoad makes the decoder read the whole stream during EndInit. Without
						// it, the image would later try to read from the MemoryStream that the
						// using block has already disposed.
						image.CacheOption = BitmapCacheOption.OnLoad;
						image.StreamSource = ms;
						image.EndInit();
						previewImage = image;
					}
				}
				return (BitmapImage)previewImage;
			}
			catch (Exception ex)
			{
				// Any rendering failure is logged and reported as a null result rather than an
				// exception.
				global::Logger.LogMessage(null, LogLevel.L_ERROR, "Error while rendering BitmapImage: " + ex.Message);
				return null;
			}
		}

		internal virtual float EffectiveDownSample()
		{
			// The base image always reports a factor of 1.
			return 1;
		}

		internal TextureWrapper RenderPixels(CurvedMprRenderer renderer, ImageFrame request, ViewState view)
		{
			TextureWrapper texture;
			// A full render happens only when the view has an overlay and pixel data exists.
			// Otherwise a transparent background texture of the view's size is used.
			if (view.GetHasOverlay() && DataSet.Pixels != null)
				texture = MainDxRender(renderer, request, view);
			else
				texture = renderer.ConvertToBackground(view.GetSize(), view.GetPixelFormat(), true, new SharpDX.Vector4(0, 0, 0, 0), false);

			if (view.GetIsLocked())
			{
				using (var state = renderer.State)
				using (SharpDX.Direct2D1.Image target = state.d2dContext.Target)
				{
					using (SharpDX.DXGI.Surface surface = TextureWrapper.ToTexture2D(texture).QueryInterface<SharpDX.DXGI.Surface>())
					using (var bitmap = new SharpDX.Direct2D1.Bitmap1(state.d2dContext, surface, renderer.GetBitmapProperties()))
					{
						// The device context is pointed at the texture's surface so that the
						// overlay drawing lands on the texture. The previous target is restored at
						// the end.
						state.d2dContext.Target = bitmap;
						System.Drawing.Rectangle bounds = view.GetBounds();
						System.Drawing.Point location = bounds.Location;
						// Shifting by minus the bounds location makes the drawing relative to the
						// texture's origin. The shift is undone right after rendering, so the view
						// keeps its position.
						view.Translate2(-location.X, -location.Y);
						// The render target's transform is saved here and put back after drawing,
						// because rendering may change it.
						SharpDX.Mathematics.Interop.RawMatrix3x2 transform = (view.GetImageSource() as DeviceRenderContext).RenderTarget().Transform;
						(view.GetImageSource() as DeviceRenderContext).RenderTarget().TextAntialiasMode = SharpDX.Direct2D1.TextAntialiasMode.Cleartype;
						(view.GetImageSource() as DeviceRenderContext).RenderTarget().AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;
						// An identity matrix is passed because the view has already been
						// translated into texture space.
						RenderWithTransform(view, renderer, view.GetClipBounds(), new System.Drawing.Drawing2D.Matrix());
						view.Translate2(location.X, location.Y);

						(view.GetImageSource() as DeviceRenderContext).RenderTarget().Transform = transform;
					}
					// The original target is restored after the temporary bitmap is disposed, so
					// later drawing does not use a released surface.
					state.d2dContext.Target = target;
				}
			}
			return texture;
		}

		/// <summary>
		/// Changes the rendering so that the image is displayed with its current stretch, zoom and offset from the provided viewer,
		/// but with StretchMode set to none, without changing the
		/// visual appearance of the image in any way.
		/// </summary>
		/// <param name="Viewer"></param>
		public void CurrentToNoStretch(DicomViewer Viewer)
		{
			// The current matrix is captured before the stretch mode changes, since it is the
			// appearance that must be kept.
			var m = Matrix(Viewer);
			StretchMode = StretchModes.NoStretch;
			// The zoom is taken from the captured matrix, so that NoStretch gives the same scale
			// as before.
			Zoom = DicomGlobal.Zoom(m);
			// Scroll is cleared so that the next matrix shows the default placement under
			// NoStretch.
			Scroll = System.Drawing.Point.Empty;
			var myMatrix = Matrix(Viewer);
			// The difference between the old offsets and the default offsets becomes the scroll,
			// which lines the image up exactly as before.
			Scroll = new PointF(m.OffsetX - myMatrix.OffsetX, m.OffsetY - myMatrix.OffsetY);
		}

		/// <summary>
		/// Specifies a compiled Direct3D pixel shader which will be used when rendering.
		/// Setting a shader resets <see cref="MagnificationMode"/> and <see cref="MinificationMode"/> to <see cref="FilterMode.Default"/>.
		/// To disable external shaders again, pass Nothing/null as the code argument.
		/// </summary>
		/// <param name="code"></param>
		public void SetExternalShader(byte[] code)
		{
			if (code == null)
			{
				externalShader = null;
			}
			else
			{
				// The shader is created on the shared graphics device.
				externalShader = new SharpDX.Direct3D11.PixelShader(GraphicsDevice.Instance().D3dDevice, code, null) { DebugName = "psExternalShader" };
				// Both filter modes are reset to Default whenever a shader is set, so a shader and
				// a filter are never combined here.
				MagnificationMode = FilterMode.Default;
				MinificationMode = FilterMode.Default;
			}
			// The cache is reset for both setting and clearing a shader, so the next render
			// reflects the change.
			ResetDisplayCache();
		}

		private void RenderWithTransform(ViewState view, IViewerSurface surface, System.Drawing.Rectangle clip, System.Drawing.Drawing2D.Matrix matrix)
		{
			// BeginDraw is paired with the EndDraw in the finally block.
			view.GetImageSource().BeginDraw();
			using (var state = surface.State)
			{
				surface.ApplyState(state);
				view.GetImageSource().BufferFactory(clip);
				view.GetImageSource().SetTransform(matrix);
				try
				{
					// A clone is passed so that rendering cannot change the view's own transform.
					var transform = view.GetTransform().Clone();

					RenderImage(view, view.GetImageSource(), transform);
					DrawBorder(view, clip);
					return;
				}
				finally
				{
					// The finally block always clears the clip, saves the surface state and ends
					// drawing, even when rendering throws.
					view.GetImageSource().ResetClip();
					surface.SaveState(state);
					view.GetImageSource().EndDraw();
				}
			}
		}
	}
}
