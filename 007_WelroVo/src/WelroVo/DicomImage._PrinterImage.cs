/*
 * Builds a new single-frame DicomImage from the current view, rendered into a fixed rectangle for
 * printing. PrinterImage first settles the bit depth, plane count and frame. With DirectX it
 * renders into textures and passes a staging copy to BuildImage; otherwise it renders into a
 * packed byte buffer with RenderPixels. In that second path, RenderRegion draws the annotations
 * with GDI+ and alpha-blends them into the buffer, which may then be split into colour planes
 * before it is stored as PixelData.
 */
using SharpDX.DXGI;

namespace WelroVo
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using WelroVo.Enums;

	public partial class DicomImage
	{
		/// <summary>
		/// Bits or Planes of 0 ask for defaults, and a Frame of zero or less means the current
		/// frame; an RGB output must be 8 bits per sample.
		/// </summary>
		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, Matrix Matrix, Rectangle FinalArea, int Frame, int PlanarConfig)
		{
			bool directX = CaptureMode() == ViewerMode.DirectX;
			if (Frame <= 0)
			{
				Frame = this.Frame;
			}
			if (DataSet.Pixels == null)
			{
				throw new DicomException((DicomDataCodec)null, 488);
			}
			if (Bits == 0)
			{
				Bits = DataSet.GetAttributeByKeyword(Keyword.BitsStored).GetFirstUInt16();
			}
			if (Planes == 0)
			{
				// Bits is first taken from BitsStored, but when this check passes it is overridden
				// to 8 so the output becomes 8-bit RGB.
				if (this.CanRenderOverlay(false))
				{
					Planes = 3;
					Bits = 8;
				}
				else
				{
					Planes = 1;
				}
			}
			if (Planes == 3 && Bits != 8)
			{
				throw new DicomException((DicomDataCodec)null, 403);
			}

			DicomDataSet dicomData = DicomDataSet.CreateBasic();

			if (directX)
			{
				using (DicomPixelRenderer pixelRenderer = new DicomPixelRenderer())
				using (BltSession bltSession = new BltSession(pixelRenderer))
				{
					if (Planes == 1)
					{
						// Monochrome output is rendered into a 16-bit normalised texture, whatever
						// Bits is.
						ViewportState viewport = new ViewportState(bltSession, Matrix, FinalArea, FinalArea, this.CaptureBackColour, Frame, 0, null, 1f, RenderFlags.j);
						viewport.IsLocked = false;
						viewport.PixelFormat = Format.R16_UNorm;
						ImageFrame imageFrame = new ImageFrame(this, viewport.GridSize, null);
						using (Texture2DWrapper pixelTexture = this.RenderToSurface(pixelRenderer, imageFrame, viewport))
						{
							if (ShowAnnotations)
							{
								// The annotations come from a second pass over the same viewport,
								// in display format and locked, and are then combined with the
								// grey layer over black.
								viewport.PixelFormat = DirectXRenderer.DisplayFormat;
								viewport.IsLocked = true;
								viewport.IsDirty = false;
								viewport.Tool = RenderFlags.j;
								using (Texture2DWrapper annotationTexture = this.RenderToSurface(pixelRenderer, imageFrame, viewport))
								using (Texture2DWrapper combinedTexture = pixelRenderer.CombineColourLayers(FinalArea.Size, pixelTexture, annotationTexture, 1f, SharpDX.Color4.Black))
								using (Texture2DWrapper stagingTexture = pixelRenderer.CreateStagingCopy(combinedTexture, Format.Unknown))
								{
									return this.BuildImage(stagingTexture, Bits, pixelRenderer, Matrix);
								}
							}
							using (Texture2DWrapper stagingTexture = pixelRenderer.CreateStagingCopy(pixelTexture, Format.Unknown))
							{
								return this.BuildImage(stagingTexture, Bits, pixelRenderer, Matrix);
							}
						}
					}
					if (Planes == 3)
					{
						if (Bits > 8)
						{
							throw new DicomException(570);
						}
						ViewportState viewport = new ViewportState(bltSession, Matrix, FinalArea, FinalArea, this.CaptureBackColour, Frame, 0, null, 1f, RenderFlags.j);
						viewport.IsLocked = ShowAnnotations;
						ImageFrame imageFrame = new ImageFrame(this, viewport.GridSize, null);
						using (Texture2DWrapper colourTexture = this.RenderToSurface(pixelRenderer, imageFrame, viewport))
						using (Texture2DWrapper stagingTexture = pixelRenderer.CreateStagingCopy(colourTexture, Format.Unknown))
						{
							return this.BuildImage(stagingTexture, Bits, pixelRenderer, Matrix);
						}
					}
					// Only 1 or 3 planes are accepted on this path; the CPU path below treats any
					// count other than 3 as monochrome.
					throw new DicomException(571, (long)Planes);
				}
			}

			DrawType drawType;
			int bytesPerSample;
			// For example, 12-bit monochrome gives MONO16 with 2 bytes per sample, and 8-bit
			// monochrome gives MONO8 with 1.
			if (Planes == 3)
			{
				drawType = DrawType.RGB;
				bytesPerSample = 1;
			}
			else if (Bits == 8)
			{
				drawType = DrawType.MONO8;
				bytesPerSample = 1;
			}
			else
			{
				drawType = DrawType.MONO16;
				bytesPerSample = 2;
			}

			dicomData.ApplyImageAttributes(Bits, Planes, Matrix, FinalArea.Size, this.GetAspectRatio(false, false, -1));
			// Rows are packed with no padding, so a 1000x800 RGB area needs 1000*800*1*3 =
			// 2,400,000 bytes.
			byte[] array = DicomUtilities.CreateByteArray((long)(FinalArea.Height * FinalArea.Width * bytesPerSample * Planes));
			this.FillBackground(array, drawType);
			this.RenderPixels(array, null, FinalArea, drawType, Matrix, FinalArea, FinalArea.Width * bytesPerSample * Planes, bytesPerSample * Planes, Bits, null, true, RenderSource.Bilinear, Frame, true, false, true);
			dicomData.SetUShort(Keyword.BitsAllocated, (ushort)(bytesPerSample * 8));

			if (ShowAnnotations)
			{
				this.RenderRegion(Bits, Planes, Matrix, FinalArea, Frame, array, bytesPerSample, false, false);
			}

			// The buffer is interleaved (RGBRGB...), and it is rearranged only when the caller
			// asks for planar configuration 1.
			if (Planes == 3 && (ushort)dicomData[Keyword.PlanarConfiguration].Value == 0 && PlanarConfig == 1)
			{
				byte[] array2 = DicomUtilities.CreateByteArray((long)array.Length);
				int planeLength = array.Length / 3;
				int secondPlaneEnd = 2 * array.Length / 3;
				int num = 0;
				// Pixel num's red, green and blue go to num, num+planeLength and
				// num+2*planeLength; two pixels RGBRGB become RRGGBB.
				while (num < planeLength)
				{
					array2[num] = array[num * 3];
					array2[num + planeLength] = array[num * 3 + 1];
					array2[num + secondPlaneEnd] = array[num * 3 + 2];
					num++;
				}
				array = array2;
				dicomData.SetPlanarConfiguration(1);
			}

			dicomData.Add(new DicomAttribute(Keyword.PixelData, array, dicomData));
			dicomData.SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			DicomImage image = new DicomImage(dicomData);
			image.ClearCaches();
			// The window spans the full sample range: with Bits 12, Width is 4095 and Level is
			// 2048.
			image.Width = (1 << Bits) - 1;
			image.Level = 1 << Bits - 1;
			return image;
		}

		/// <summary>
		/// Draws the overlay through Render onto a transparent ARGB bitmap, then blends every pixel
		/// with non-zero alpha into PixelData, which uses the packed layout PrinterImage allocated.
		/// </summary>
		private void RenderRegion(int Bits, int Planes, Matrix Matrix, Rectangle FinalArea, int Frame, byte[] PixelData, int BytesPerSample, bool Signed, bool Invert = false)
		{
			Bitmap bitmap = new Bitmap(FinalArea.Width, FinalArea.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			GdiCanvas canvas = new GdiCanvas(Graphics.FromImage(bitmap));
			this.Render(canvas, FinalArea, Matrix, Frame);
			int height = FinalArea.Height;
			int width = FinalArea.Width;
			int num = FinalArea.Width * BytesPerSample * Planes;
			System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new Rectangle(Point.Empty, FinalArea.Size), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			byte[] array = DicomUtilities.CreateByteArray((long)(bitmapData.Stride * bitmapData.Height));
			// GDI+ rows are Stride bytes apart, so the source offset uses Stride while the
			// destination offset uses the packed row length in num.
			System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, array, 0, bitmapData.Stride * bitmapData.Height);
			if (Planes == 3)
			{
				for (int m = 0; m < height; m++)
				{
					int num8 = m * num;
					int num9 = m * bitmapData.Stride;
					for (int n = 0; n < width; n++)
					{
						// Format32bppArgb is stored as B, G, R, A in memory, so +3 is alpha, +2
						// red and +0 blue. The blend is (dst*(255-a)+src*a)/255; for dst 100, src
						// 200 and a 128 this gives 38300/255 = 150.
						byte b3 = array[num9 + n * 4 + 3];
						if (b3 > 0)
						{
							PixelData[num8 + n * 3] = (byte)((PixelData[num8 + n * 3] * (255 - b3) + array[num9 + n * 4 + 2] * b3) / 255);
							PixelData[num8 + n * 3 + 1] = (byte)((PixelData[num8 + n * 3 + 1] * (255 - b3) + array[num9 + n * 4 + 1] * b3) / 255);
							PixelData[num8 + n * 3 + 2] = (byte)((PixelData[num8 + n * 3 + 2] * (255 - b3) + array[num9 + n * 4] * b3) / 255);
						}
					}
				}
			}
			else if (BytesPerSample == 1)
			{
				for (int i = 0; i < height; i++)
				{
					int num2 = i * num;
					int num3 = i * bitmapData.Stride;
					for (int j = 0; j < width; j++)
					{
						byte b = array[num3 + j * 4 + 3];
						if (b > 0)
						{
							// A monochrome target takes the overlay colour as a single luminance
							// value before blending.
							byte luminance = DicomUtilities.ComputeLuminance(array[num3 + j * 4 + 2], array[num3 + j * 4 + 1], array[num3 + j * 4]);
							PixelData[num2 + j] = (byte)((PixelData[num2 + j] * (255 - b) + luminance * b) / 255);
						}
					}
				}
			}
			else if (BytesPerSample == 2)
			{
				// num4 scales 8-bit luminance to the sample range; with Bits 12 it is 15, so a
				// white overlay adds up to 255*15 = 3825.
				int num4 = (1 << Bits - 8) - 1;
				for (int k = 0; k < height; k++)
				{
					int num5 = k * num;
					int num6 = k * bitmapData.Stride;
					for (int l = 0; l < width; l++)
					{
						byte b2 = array[num6 + l * 4 + 3];
						if (b2 > 0)
						{
							byte luminance = DicomUtilities.ComputeLuminance(array[num6 + l * 4 + 2], array[num6 + l * 4 + 1], array[num6 + l * 4]);
							// The existing 16-bit sample is read little-endian, low byte first.
							ushort num7 = (ushort)(((PixelData[num5 + l * 2] + PixelData[num5 + l * 2 + 1] * 256) * (255 - b2) + luminance * num4 * b2) / 255);
							if (Signed)
							{
								// Subtracting 32768 from the ushort wraps around, moving the value
								// into the two's-complement signed range.
								num7 -= 32768;
							}
							// Invert halves the value and then complements each byte; PrinterImage
							// passes false for both Signed and Invert.
							byte[] array2 = Invert ? BitConverter.GetBytes((ushort)(num7 / 2)) : BitConverter.GetBytes(num7);
							if (Invert)
							{
								array2[0] = (byte)(255 - array2[0]);
								array2[1] = (byte)(255 - array2[1]);
							}
							Array.Copy(array2, 0, PixelData, num5 + l * 2, 2);
						}
					}
				}
			}
			bitmap.UnlockBits(bitmapData);
		}
	}
}
