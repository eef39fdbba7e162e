using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Imaging
{
    public class RenderingTests
    {
        private static int[] Row(Bitmap bitmap, int y)
        {
            return Enumerable.Range(0, bitmap.Width).Select(x => (int)bitmap.GetPixel(x, y).R).ToArray();
        }

        [Fact]
        public void WindowMapsPixelValuesToGreyLevels()
        {
            DicomImage image = SyntheticImages.Mono16(1, 5, 1, (x, y, z) => x * 100);
            image.Width = 200;
            image.Level = 200;

            using (Bitmap bitmap = image.Bitmap())
            {
                Assert.Equal(new[] { 0, 0, 127, 255, 255 }, Row(bitmap, 0));
                Assert.Equal(255, bitmap.GetPixel(2, 0).A);
            }
            image.Invert = true;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 255, 255, 127, 0, 0 }, Row(bitmap, 0));
            // The 8-bit grey bitmap gives the same levels.
            image.DisplayMode = DisplayMode.Monochrome;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 255, 255, 127, 0, 0 }, Row(bitmap, 0));
        }

        [Fact]
        public void ColourTableAppliesAfterARenderWithTheImagesOwnColours()
        {
            DicomImage image = SyntheticImages.Mono16(1, 5, 1, (x, y, z) => x * 100);
            image.Width = 200;
            image.Level = 200;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 0, 127, 255, 255 }, Row(bitmap, 0));

            image.SetColourTable(Enumerable.Range(0, 256).Select(i => Color.FromArgb(0, i, 0)).ToList());

            using (Bitmap bitmap = image.Bitmap())
            {
                Assert.Equal(new[] { 0, 0, 0, 0, 0 }, Row(bitmap, 0));
                Assert.Equal(new[] { 0, 0, 127, 255, 255 }, Enumerable.Range(0, 5).Select(x => (int)bitmap.GetPixel(x, 0).G));
            }
        }

        [Fact]
        public void SignedPixelsAndRescaleAreWindowedAfterTheModalityTransform()
        {
            // Stored -200, -100, 0, 100 rescale to -300, -100, 100, 300.
            DicomImage image = SyntheticImages.Mono16(1, 4, 1, (x, y, z) => x * 100 - 200, signed: true);
            image.DataSet.Add(Keyword.RescaleSlope, 2);
            image.DataSet.Add(Keyword.RescaleIntercept, 100);
            image.Width = 400;
            image.Level = 0;

            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 63, 191, 255 }, Row(bitmap, 0));
        }

        [Fact]
        public void GammaAppliesWhenAnotherImageSharesAStateWithoutLuts()
        {
            DicomImage plain = SyntheticImages.Mono16(1, 5, 1, (x, y, z) => x * 100);
            DicomImage gamma = new DicomImage((DicomDataSet)plain.DataSet.Clone(true));
            gamma.Width = plain.Width = 400;
            gamma.Level = plain.Level = 200;
            gamma.Gamma = 2;
            int[] own;
            using (Bitmap bitmap = gamma.Bitmap())
                own = Row(bitmap, 0);
            plain.CurrentToPresentationState(new Size(5, 1), false);
            foreach (DicomImage image in new[] { plain, gamma })
            {
                image.PresentationState = plain.PresentationState;
                image.PresentationStateFeaturesUsed = PresentationStateFeatures.SpatialTransform;
            }

            using (Bitmap bitmap = plain.Bitmap())
                Assert.Equal(new[] { 0, 63, 127, 191, 255 }, Row(bitmap, 0));
            using (Bitmap bitmap = gamma.Bitmap())
                Assert.Equal(own, Row(bitmap, 0));
            Assert.NotEqual(new[] { 0, 63, 127, 191, 255 }, own);
        }

        [Fact]
        public void Mono32WindowStartingBelowZeroKeepsItsOffset()
        {
            // Window 400 wide at level 100 runs from -100 to 300.
            DicomImage image = SyntheticImages.Mono16(1, 4, 1, (x, y, z) => 0);
            image.DataSet.Add(Keyword.BitsAllocated, 32);
            image.DataSet.Add(Keyword.BitsStored, 32);
            image.DataSet.Add(Keyword.HighBit, 31);
            image.DataSet.Add(Keyword.PixelData, new uint[] { 0, 100, 200, 300 });
            image.Width = 400;
            image.Level = 100;

            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 64, 128, 192, 255 }, Row(bitmap, 0));
        }

        // A 16-bit palette image of pixels 0, 20000 and 39999 over a 40000-entry table.
        private static DicomImage Palette16(Keyword red, Keyword green, Keyword blue, ushort[] data)
        {
            DicomImage palette = SyntheticImages.Mono16(1, 3, 1, (x, y, z) => new[] { 0, 20000, 39999 }[x]);
            palette.DataSet.Add(Keyword.PhotometricInterpretation, "PALETTE COLOR");
            foreach (Keyword descriptor in new[] { Keyword.RedPaletteColorLookupTableDescriptor, Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.BluePaletteColorLookupTableDescriptor })
                palette.DataSet.Add(descriptor, new ushort[] { 40000, 0, 16 });
            foreach (Keyword keyword in new[] { red, green, blue })
                palette.DataSet.Add(keyword, data);
            return palette;
        }

        [Fact]
        public void SegmentedPaletteGivesTheColoursOfTheTableItStandsFor()
        {
            // 0, then a linear segment of 39999 steps up to 65535.
            DicomImage segmented = Palette16(Keyword.SegmentedRedPaletteColorLookupTableData, Keyword.SegmentedGreenPaletteColorLookupTableData, Keyword.SegmentedBluePaletteColorLookupTableData, new ushort[] { 0, 1, 0, 1, 39999, 65535 });
            DicomImage plain = Palette16(Keyword.RedPaletteColorLookupTableData, Keyword.GreenPaletteColorLookupTableData, Keyword.BluePaletteColorLookupTableData, Enumerable.Range(0, 40000).Select(i => (ushort)(i * 65535L / 39999)).ToArray());

            using (Bitmap expected = plain.Bitmap())
            using (Bitmap bitmap = segmented.Bitmap())
            {
                Assert.Equal(Row(expected, 0), Row(bitmap, 0));
                Assert.True(Row(bitmap, 0)[2] > 250);
            }
        }

        // An 8-bit image of one row, samplesPerPixel samples a pixel.
        private static DicomImage Colour(string photometric, int samplesPerPixel, byte[] pixels)
        {
            DicomImage image = new DicomImage();
            DicomDataSet data = image.DataSet;
            data.Add(Keyword.Rows, 1);
            data.Add(Keyword.Columns, pixels.Length / samplesPerPixel);
            data.Add(Keyword.SamplesPerPixel, samplesPerPixel);
            data.Add(Keyword.PhotometricInterpretation, photometric);
            data.Add(Keyword.BitsAllocated, 8);
            data.Add(Keyword.BitsStored, 8);
            data.Add(Keyword.HighBit, 7);
            data.Add(Keyword.PixelRepresentation, 0);
            data.Add(Keyword.PlanarConfiguration, 0);
            data.Add(Keyword.PixelData, pixels);
            return image;
        }

        private static string Colours(DicomImage image)
        {
            using (Bitmap bitmap = image.Bitmap())
                return string.Join(" ", Enumerable.Range(0, bitmap.Width).Select(x => bitmap.GetPixel(x, 0)).Select(c => c.R / 32 + "" + c.G / 32 + c.B / 32));
        }

        [Fact]
        public void ColourImagesKeepTheirChannels()
        {
            Assert.Equal("700 070 007", Colours(Colour("RGB", 3, new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255 })));
            // Red, green and blue in full-range YCbCr.
            Assert.Equal("700 070 007", Colours(Colour("YBR_FULL", 3, new byte[] { 76, 85, 255, 150, 44, 21, 29, 255, 107 })));
            // A stored window applies to monochrome images only.
            DicomImage windowed = Colour("RGB", 3, new byte[] { 100, 0, 0, 0, 100, 0, 0, 0, 100 });
            windowed.DataSet.Add(Keyword.WindowCenter, 64);
            windowed.DataSet.Add(Keyword.WindowWidth, 64);
            windowed.SetDefaultWindows();
            Assert.Equal("300 030 003", Colours(windowed));

            // A palette running from green (index 0) to red (index 255).
            DicomImage palette = Colour("PALETTE COLOR", 1, new byte[] { 0, 255 });
            foreach (Keyword descriptor in new[] { Keyword.RedPaletteColorLookupTableDescriptor, Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.BluePaletteColorLookupTableDescriptor })
                palette.DataSet.Add(descriptor, new ushort[] { 256, 0, 16 });
            palette.DataSet.Add(Keyword.RedPaletteColorLookupTableData, Enumerable.Range(0, 256).Select(i => (ushort)(i * 257)).ToArray());
            palette.DataSet.Add(Keyword.GreenPaletteColorLookupTableData, Enumerable.Range(0, 256).Select(i => (ushort)(65535 - i * 257)).ToArray());
            palette.DataSet.Add(Keyword.BluePaletteColorLookupTableData, new ushort[256]);
            Assert.Equal("070 700", Colours(palette));
        }

        [Fact]
        public void RotateAndFlipMoveThePixels()
        {
            // Quadrants 10 20 over 30 40.
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => 10 + 10 * (x / 4) + 20 * (y / 4));
            image.Width = 256;
            image.Level = 128;
            Size size = new Size(8, 8);
            image.RotateState = RotateState.Right;
            using (Bitmap bitmap = image.Bitmap(size, PixelFormat.Format32bppArgb, image.Matrix(size)))
                Assert.Equal(new[] { 29, 9 }, new[] { bitmap.GetPixel(1, 1).R, bitmap.GetPixel(6, 1).R }.Select(v => (int)v));

            image.RotateState = RotateState.Normal;
            image.FlipState = FlipState.Horizontal;
            using (Bitmap bitmap = image.Bitmap(size, PixelFormat.Format32bppArgb, image.Matrix(size)))
                Assert.Equal(new[] { 19, 9 }, new[] { bitmap.GetPixel(1, 1).R, bitmap.GetPixel(6, 1).R }.Select(v => (int)v));
        }

        [Fact]
        public void ImageAndScreenPointsConvertThroughTheViewer()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x);
            using (DicomViewer viewer = new DicomViewer { Size = new Size(100, 100) })
            {
                viewer.Images.Add(image);

                Assert.Equal(new PointF(12.5f, 12.5f), image.ImageToScreen(new PointF(1, 1), viewer));
                Assert.Equal(new PointF(4, 4), image.ScreenToImage(new PointF(50, 50), viewer));
                image.StretchMode = StretchModes.NoStretch;
                image.Zoom = 2;
                image.Scroll = new PointF(10, 20);

                Assert.Equal(new PointF(12, 22), image.ImageToScreen(new PointF(1, 1), viewer));
                Assert.Equal(new PointF(20, 15), image.ScreenToImage(new PointF(50, 50), viewer));
            }
        }

        // A 1x4 ramp 0..3 with one 4-entry, 8-bit VOI LUT item holding the given data.
        static DicomImage WithVoiLut(object lutData)
        {
            DicomImage image = SyntheticImages.Mono16(1, 4, 1, (x, y, z) => x);
            DicomDataSet item = new DicomDataSet();
            item.Add(Keyword.LUTDescriptor, new ushort[] { 4, 0, 8 });
            item.Add(Keyword.LUTData, lutData);
            image.DataSet.Add(Keyword.VOILUTSequence, new DicomDataSetCollection { item });
            return image;
        }

        [Fact]
        public void VoiLutSequenceItemReplacesTheWindow()
        {
            DicomImage image = WithVoiLut(new ushort[] { 0, 50, 100, 255 });

            image.VoiLUT = 1;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 50, 100, 255 }, Row(bitmap, 0));
            image.VoiLUT = 0;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 85, 170, 255 }, Row(bitmap, 0));
        }

        [Fact]
        public void VoiLutDataPackedOneEntryPerByteKeepsEveryEntry()
        {
            // Four 8-bit entries packed one per byte: the data is 4 bytes, not 4 words.
            DicomImage image = WithVoiLut(new byte[] { 0, 50, 100, 255 });

            image.VoiLUT = 1;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 50, 100, 255 }, Row(bitmap, 0));
        }

        [Fact]
        public void VoiLutDataNotStartingAtZeroSpansTheDisplayRange()
        {
            // The table's data runs from 255 down to 15, so 15 maps to 0 and 255 to 255.
            DicomImage image = SyntheticImages.Mono16(1, 5, 1, (x, y, z) => x * 2);
            DicomDataSet item = new DicomDataSet();
            item.Add(Keyword.LUTDescriptor, new ushort[] { 9, 0, 8 });
            item.Add(Keyword.LUTData, Enumerable.Range(0, 9).Select(i => (ushort)(255 - i * 30)).ToArray());
            image.DataSet.Add(Keyword.VOILUTSequence, new DicomDataSetCollection { item });
            image.VoiLUT = 1;

            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 255, 191, 127, 63, 0 }, Row(bitmap, 0));
            image.Invert = true;
            using (Bitmap bitmap = image.Bitmap())
                Assert.Equal(new[] { 0, 63, 127, 191, 255 }, Row(bitmap, 0));
        }

        [Fact]
        public void RenderToArrayGivesTheFramesGreyLevels()
        {
            DicomImage image = SyntheticImages.Mono16(1, 3, 2, (x, y, z) => x * 100 + z * 200);
            image.Width = 400;
            image.Level = 200;
            byte[] grey = new byte[3];

            image.RenderToArray(grey, false, 8, 2);

            Assert.Equal(new byte[] { 127, 191, 255 }, grey);
        }

        [Fact]
        public void RenderToArrayInColourAbove8BitsGivesTheGreyWords()
        {
            DicomImage image = SyntheticImages.Mono16(1, 3, 1, (x, y, z) => x * 100);
            image.Width = 400;
            image.Level = 100;
            ushort[] grey = new ushort[3];
            ushort[] colour = new ushort[3];

            image.RenderToArray(grey, false, 16, 1);
            image.RenderToArray(colour, true, 16, 1);

            Assert.Equal(3, grey.Distinct().Count());
            Assert.Equal(grey, colour);
        }

        [Fact]
        public void PrinterImageOfAnAreaPrintsThatArea()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x * 10 + y * 80);
            image.Width = 1024;
            image.Level = 512;
            float[] whole = image.PrinterImage(8, 1, false, 1f, new Rectangle(0, 0, 8, 8), true).PixelValuesByFrame(1, false);
            float[] area = image.PrinterImage(8, 1, false, 1f, new Rectangle(2, 3, 4, 4), true).PixelValuesByFrame(1, false);

            Assert.Equal(Enumerable.Range(0, 16).Select(i => whole[(3 + i / 4) * 8 + 2 + i % 4]), area);
        }

        [Fact]
        public void PrinterImageOfAnAreaLeavesTheUserMatrixAsSet()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x * 10 + y * 80);
            image.Width = 1024;
            image.Level = 512;
            image.UserMatrix = new System.Drawing.Drawing2D.Matrix();
            float[] whole = image.PrinterImage(8, 1, false, 1f, new Rectangle(0, 0, 8, 8), true).PixelValuesByFrame(1, false);
            float[] area = image.PrinterImage(8, 1, false, 1f, new Rectangle(2, 3, 4, 4), true).PixelValuesByFrame(1, false);

            Assert.Equal(Enumerable.Range(0, 16).Select(i => whole[(3 + i / 4) * 8 + 2 + i % 4]), area);
            Assert.True(image.UserMatrix.IsIdentity);
        }

        [Fact]
        public void PrinterImageAbove16BitsKeepsItsGreyLevels()
        {
            DicomImage image = SyntheticImages.Mono16(1, 5, 1, (x, y, z) => x * 100);
            image.Width = 200;
            image.Level = 200;

            DicomImage printed = image.PrinterImage(20, 1, false, image.Matrix(new Size(5, 1)), new Rectangle(0, 0, 5, 1), 1, 0);

            // Grey levels 0, 0, 127, 255, 255 spread over 20 bits.
            Assert.Equal(new[] { 0f, 0f, 522231f, 1048575f, 1048575f }, printed.PixelValuesByFrame(1, false));
        }
    }
}
