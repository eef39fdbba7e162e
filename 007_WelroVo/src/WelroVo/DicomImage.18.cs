/*
 * Reads a rendered GPU texture back into a new DICOM image, builds graphic-layer datasets with
 * RGB, grayscale and CIELab display values, decides whether overlays need rendering, and returns
 * transform matrices. BuildImage maps the texture for reading, copies each row into a pixel array
 * sized by samples and bytes per sample, then unmaps the texture before wrapping the dataset in a
 * DicomImage. The matrix methods all delegate to CoreMatrix with different size, stretch and
 * scroll arguments.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security;
using System.Runtime.InteropServices;
using System.Linq;
using System.Web;
using WelroVo.Enums;
using DataBox = SharpDX.DataBox;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using MapMode = SharpDX.Direct3D11.MapMode;
using Format = SharpDX.DXGI.Format;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		DicomImage BuildImage(Texture2DWrapper texture, int bitsUsed, DicomPixelRenderer renderer, Matrix matrix)
		{
			var set = new DicomDataSet();
			var description = texture.Description();
			int samplesPerPixel = 1;
			bool isColor = false;
			var format = description.Format;
			// B8G8R8A8 and R10G10B10A2 set isColor, so their bytes are reordered below; R8G8B8A8
			// gives three samples copied in stored order; any other format keeps one sample.
			switch (format) {
				case Format.R10G10B10A2_UNorm:
				case Format.B8G8R8A8_UNorm:
					samplesPerPixel = 3;
					isColor = true;
					break;
				case Format.R8G8B8A8_UNorm:
					samplesPerPixel = 3;
					break;
				case Format.R16_UNorm:
					samplesPerPixel = 1;
					break;
			}
			// Rounds up to whole bytes, so a bitsUsed of 12 gives (12 + 7) / 8 = 2 and
			// BitsAllocated becomes 16.
			int bytesPerSample = (bitsUsed + 7) / 8;
			set.SetUShort(Keyword.BitsAllocated, (ushort)(bytesPerSample * 8));
			set.ApplyImageAttributes(bitsUsed, samplesPerPixel, matrix, new Size(description.Width, description.Height), GetAspectRatio(false, false, -1));
			var pDataBox = default(DataBox);
			using (var context = renderer.GetRenderContext()) {
				// The mapped pointer is read after this context is disposed and stays in use until
				// UnmapSubresource further down.
				pDataBox = context.Context3D.MapSubresource(Texture2DWrapper.ToTexture(texture), 0, MapMode.Read, MapFlags.None);
			}
			if (samplesPerPixel == 3) {
				var pixelData = new byte[description.Width * description.Height * samplesPerPixel * bytesPerSample];
				for (int y = 0; y < description.Height; y++) {
					if (isColor) {
						for (int x = 0; x < description.Width; x++) {
							// Source pixels are 4 bytes apart, and rows advance by RowPitch rather
							// than Width * 4, because the mapped row stride can be wider than the
							// visible pixels.
							var imagePos = DicomUtilities.OffsetPointer(pDataBox.DataPointer, y * pDataBox.RowPitch + x * 4);
							// Bytes 2, 1 and 0 go to the R, G and B positions, reversing the
							// stored byte order.
							pixelData[y * description.Width * samplesPerPixel + x * 3 + 0] = Marshal.ReadByte(imagePos, 2);
							pixelData[y * description.Width * samplesPerPixel + x * 3 + 1] = Marshal.ReadByte(imagePos, 1);
							pixelData[y * description.Width * samplesPerPixel + x * 3 + 2] = Marshal.ReadByte(imagePos, 0);
						}
					} else {
						for (int x = 0; x < description.Width; x++) {
							var imagePos = DicomUtilities.OffsetPointer(pDataBox.DataPointer, y * pDataBox.RowPitch + x * 4);
							// Copies the first three bytes in stored order and drops the fourth
							// byte of each pixel.
							Marshal.Copy(imagePos, pixelData, y * description.Width * samplesPerPixel + x * 3, samplesPerPixel);
						}
					}
				}
				set.Add(Keyword.PixelData, pixelData);
			} else if (bitsUsed <= 8) {
				var pixelData = new byte[description.Width * description.Height];
				for (int y = 0; y < description.Height; y++) {
					for (int x = 0; x < description.Width; x++) {
						var imagePos = DicomUtilities.OffsetPointer(pDataBox.DataPointer, y * pDataBox.RowPitch + x * 2);
						// Because subtraction binds tighter than the shift, this shifts by 16 -
						// bitsUsed and keeps the top bits; with bitsUsed 8, a raw 0xABCD becomes
						// 0xAB.
						pixelData[y * description.Width + x] = (byte)((ushort)Marshal.ReadInt16(imagePos, 0) >> 16 - bitsUsed);
					}
				}
				set.Add(Keyword.PixelData, pixelData);
			} else if (bitsUsed <= 16) {
				var pixelData = new ushort[description.Width * description.Height];
				for (int y = 0; y < description.Height; y++) {
					for (int x = 0; x < description.Width; x++) {
						var imagePos = DicomUtilities.OffsetPointer(pDataBox.DataPointer, y * pDataBox.RowPitch + x * 2);
						// With bitsUsed 12, a raw 0xFFF0 shifts right by 4 to give 0x0FFF.
						pixelData[y * description.Width + x] = (ushort)((ushort)Marshal.ReadInt16(imagePos, 0) >> 16 - bitsUsed);
					}
				}
				set.Add(Keyword.PixelData, pixelData);
			} else {
				var pixelData = new uint[description.Width * description.Height];
				for (int y = 0; y < description.Height; y++) {
					for (int x = 0; x < description.Width; x++) {
						var imagePos = DicomUtilities.OffsetPointer(pDataBox.DataPointer, y * pDataBox.RowPitch + x * 2);
						uint pixelValue = (uint)Marshal.ReadInt32(imagePos, 0) >> 32 - bitsUsed;
						pixelData[y * description.Width + x] = pixelValue;
					}
				}
				set.Add(Keyword.PixelData, pixelData);
			}
			using (var context = renderer.GetRenderContext()) {
				// Must run after every read from the mapped pointer so the texture is released.
				context.Context3D.UnmapSubresource(Texture2DWrapper.ToTexture(texture), 0);
			}
			return new DicomImage(set);
		}
		internal static ushort[] ConvertToCieLab(int[] pRGB)
		{
			// An L of 100 maps to 65535. An a or b value is multiplied by 32896 / 128 = 257 and
			// offset by 32896, so -128 gives 0, 0 gives 32896 and 127 gives 65535.
			var pLab = DicomGlobal.ColourConverter.RGBToCIELab(pRGB);
			var pLabValue = new ushort[] { (ushort)(pLab[0] * 655.35), (ushort)(pLab[1] * 32896f / 128.0 + 32896.0), (ushort)(pLab[2] * 32896f / 128.0 + 32896.0) };
			return pLabValue;
		}
		internal static DicomDataSet CreateGraphicLayer(string graphicLayer, int graphicLayerOrder, Color graphicLayerColour)
		{
			DicomDataSet dataset = DicomDataSet.CreateBasic();
			dataset.SetString(Keyword.GraphicLayer, graphicLayer);
			dataset.SetString(Keyword.GraphicLayerOrder, graphicLayerOrder.ToString());
			// Multiplying by 257 widens 8-bit channels to 16 bits: 255 becomes 65535 and 0x80
			// becomes 0x8080.
			var pRGB = new ushort[3] { (ushort)(graphicLayerColour.R * 257), (ushort)(graphicLayerColour.G * 257), (ushort)(graphicLayerColour.B * 257) };
			dataset.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", pRGB);
			dataset.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, DicomUtilities.ToGrayUShort(graphicLayerColour));
			// The CIELab value is derived from the same widened 16-bit RGB values.
			dataset.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US", ConvertToCieLab(new int[] { (ushort)(graphicLayerColour.R * 257), (ushort)(graphicLayerColour.G * 257), (ushort)(graphicLayerColour.B * 257) }));
			return dataset;
		}
		/// <summary>
		/// Returns true at the first condition that holds and false only when none does.
		/// </summary>
		bool CanRenderOverlay(bool IncludeLabels)
		{
			DicomDataSet dataSet;
			DicomAttribute attr;
			if (!IsUncompressed())
				return true;
			if (ColourTable != null)
				return true;
			if (IncludeLabels && Labels.HasRenderableLabels(false))
				return true;
			if (BuildLabels(true, PresentationStateFeaturesUsed).HasRenderableLabels(true))
				return true;
			// Checks the 16 overlay planes, indices 0 to 15.
			for (int overlay = 0; overlay < 16; overlay++) {
				if (OverlayVisible[overlay] && DicomUtilities.IsGray(OverlayColour[overlay]))
					return true;
			}
			dataSet = GetPresentationState(GetPresentationStateFor(Frame), PresentationStateFeatures.All);
			var layers = new DataSetWrapper(dataSet);
			while (layers.b() != null) {
				// Walks 16 tag groups, 24576 to 24606 in steps of 2, each with element 4097,
				// comparing the stored string with layers.f.
				for (ushort index = 24576; index < 24608; index += 2) {
					attr = dataSet.GetAttributeByTag(index, 4097);
					if (attr.ExistsWithValue && attr.String == layers.f && DicomUtilities.IsGray(layers.a))
						return true;
				}
			}
			return false;
		}
		#region Matrix
		public Matrix MatrixBase(bool UseAspect)
		{
			// Uses the image's own Size with no stretch, a scale of 1 and no scroll.
			return CoreMatrix(Size, UseAspect, StretchModes.NoStretch, 1f, null, Point.Empty, true);
		}
		public Matrix Matrix(SizeF OutputSize)
		{
			// Maps onto the given output size with aspect applied and the current Scroll offset.
			return CoreMatrix(OutputSize, true, null, null, null, Scroll, false);
		}
		#endregion
		internal Matrix CreateScrollMatrix(bool UseAspect)
		{
			// Passes an empty size, so only aspect and the current Scroll shape the result.
			return CoreMatrix(SizeF.Empty, UseAspect, null, null, null, Scroll, false);
		}
	}
}
