using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Imaging
{
    public class AnnotationTests
    {
        /// <summary>
        /// Areas and points in these tests are in image pixels. The rectangle (2, 3, 3, 3) covers
        /// exactly the 3 x 3 patch.
        /// </summary>
        private static DicomLabel Label(LabelType type, RectangleF area)
        {
            return new DicomLabel { LabelType = type, ScaleMode = ScaleMode.doLabelScaleImage, Area = area };
        }

        [Fact]
        public void RectangleLabelMeasuresThePatchUnderIt()
        {
            // A 3 x 3 patch of 50, 60, 70 in rows, on a background of 0.
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x >= 2 && x < 5 && y >= 3 && y < 6 ? 50 + 10 * (y - 3) : 0);
            DicomLabel label = Label(LabelType.Rectangle, new RectangleF(2, 3, 3, 3));

            Assert.Equal(9f, label.ROIArea(image));
            Assert.Equal(60.0, label.ROIMean(image, false), 6);
            Assert.Equal(50.0, label.ROIMin(image, false));
            Assert.Equal(70.0, label.ROIMax(image, false));
            // This is the sample deviation: the squared offsets 100, 0 and 100, three times each,
            // sum to 600, and sqrt(600 / 8) = 8.660254. Dividing by 9 would give 8.165.
            Assert.Equal(8.660254, label.ROIStandardDeviation(image, false), 5);
            Assert.Equal(9, label.ROIValues(image, false).Length);
        }

        [Fact]
        public void ShapesMeasureTheirOwnArea()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x);
            DicomLabel polygon = Label(LabelType.Polygon, RectangleF.Empty);
            polygon.Points = new[] { new PointF(0, 0), new PointF(4, 0), new PointF(4, 4), new PointF(0, 4) };

            // The 4 x 4 square gives 16. The ellipse in an 8 x 8 box has radius 4, so 16 pi. The
            // 3-by-4 line is 5 long.
            Assert.Equal(16f, polygon.ROIArea(image));
            Assert.Equal(16f * 3.1415927f, Label(LabelType.Ellipse, new RectangleF(0, 0, 8, 8)).ROIArea(image), 3);
            Assert.Equal(5f, Label(LabelType.Line, new RectangleF(0, 0, 3, 4)).ROILength(image));
            // A line encloses no pixels, so its mean is 0 even though the image is not 0 along it.
            Assert.Equal(0.0, Label(LabelType.Line, new RectangleF(0, 0, 3, 4)).ROIMean(image, false));
        }

        // A label token for a decimal string reads the value the DICOM way, whatever the
        // machine's decimal separator.
        [Fact]
        public void DecimalStringTokenReadsTheSameUnderACommaCulture()
        {
            DicomImage image = SyntheticImages.Mono16(2, 2, 1, (x, y, z) => 0);
            // (0018,0050) is Slice Thickness, stored with a point as DICOM requires. Under de-DE
            // the comma is the separator, and the output must still use a point.
            image.DataSet.Add(0x0018, 0x0050, "DS", "1.5");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.50", image.FormatText("[(0018,0050)/0.00]", new System.Drawing.Drawing2D.Matrix(), new Size(2, 2), null));
            }
            finally
            {
                // The culture is restored so later tests on this thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LineClippedToAFractionalRectangleStartsOnItsEdge()
        {
            // The line (-5, 2) to (5, 5) enters the rectangle at (0.5, 3.65).
            DicomLabel label = Label(LabelType.Line, new RectangleF(-5, 2, 10, 3));

            label.ClipTo(new RectangleF(0.5f, 0.5f, 10, 10));

            // The entry point (0.5, 3.65) comes out as (0, 3) and the end stays at (5, 5), giving
            // width 5 and height 2.
            Assert.Equal(new RectangleF(0, 3, 5, 2), label.Area);
        }

        [Fact]
        public void ThresholdMatchingNoPixelGivesAnEmptyBitmapLabel()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => 10);
            // No pixel of value 10 lies within 100 to 200. The result must be an empty label, not
            // a failure.
            DicomLabel bitmap = Label(LabelType.Rectangle, new RectangleF(1, 1, 4, 4)).Threshold(100, 200, image, false);

            Assert.Empty(bitmap.Points);
            Assert.Equal(0f, bitmap.ROIArea(image));
        }

        [Fact]
        public void ArcLabelIsDrawnFromItsFirstPointToItsSecond()
        {
            DicomImage image = SyntheticImages.Mono16(64, 64, 1, (x, y, z) => 0);
            image.Width = 10;
            image.Level = 100;
            DicomLabel arc = Label(LabelType.Arc, new RectangleF(8, 8, 48, 48));
            // The circle is centred at (32, 32) with radius 24. Going from the right point (56,
            // 32) to the lower point (32, 56) covers only the lower-right quarter.
            arc.Points = new[] { new PointF(56, 32), new PointF(32, 56) };
            arc.Pen = new Pen(Color.White, 1);
            image.Labels.Add(arc);

            using (Bitmap bitmap = image.Bitmap())
            {
                int[] lit = Enumerable.Range(0, 64 * 64).Where(i => bitmap.GetPixel(i % 64, i / 64).R > 100).ToArray();
                // A quarter of a circle of radius 24 runs about 38 pixels, all in the lower right.
                Assert.True(lit.Length > 30);
                // i % 64 is x and i / 64 is y.
                Assert.All(lit, i => Assert.True(i % 64 >= 30 && i / 64 >= 30));
            }
        }

        [Fact]
        public void TextLabelIsMeasuredInTheFontItsFontIndexPicks()
        {
            // Fonts is shared static state, so it is put back in finally.
            List<Font> fonts = DicomLabel.Fonts;
            try
            {
                Font big = new Font(FontFamily.GenericSansSerif, 40f);
                DicomLabel.Fonts = new List<Font> { big };
                Matrix[] identity = Enumerable.Range(0, 5).Select(i => new Matrix()).ToArray();
                Rectangle Bounds(Font font, int fontIndex)
                {
                    DicomLabel text = new DicomLabel { LabelType = LabelType.Text, ScaleMode = ScaleMode.Output, Area = new RectangleF(0, 0, 10, 10), Text = "W", Font = font, FontIndex = fontIndex, ScaleFontSize = false };
                    using (Bitmap bitmap = new Bitmap(100, 100))
                    using (GdiRenderer canvas = new GdiRenderer(Graphics.FromImage(bitmap)))
                        return text.GetBounds(identity, new Rectangle(0, 0, 100, 100), null, canvas);
                }

                // The first measure already takes the font that FontIndex picks.
                Assert.Equal(Bounds(big, -1), Bounds(new Font(FontFamily.GenericSansSerif, 4f), 0));
            }
            finally
            {
                DicomLabel.Fonts = fonts;
            }
        }

        [Fact]
        public void BurnedLabelsBecomePixelValues()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => 100);
            DicomLabel label = Label(LabelType.Rectangle, new RectangleF(1, 1, 5, 5));
            label.Pen = new Pen(Color.White, 1);
            image.Labels.Add(label);

            image.BurnAnnotations();

            float[] pixels = image.PixelValuesByFrame(1, false);
            // Pixel (3, 1) on the rectangle's top edge takes the burned value. The inside at (3,
            // 3) and the corner (0, 0) outside keep 100.
            Assert.Equal(65025f, pixels[1 * 8 + 3]);
            Assert.Equal(100f, pixels[3 * 8 + 3]);
            Assert.Equal(100f, pixels[0]);
        }
    }
}
