using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using WelroVo.Enums;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Viewer
{
    // The viewer's paint passes the Viewer licence check first; these tests draw through PaintImages,
    // the code that paint runs after it.
    public class DicomViewerTests
    {
        // A 2 x 2 checkerboard, black top-left (or white top-left when inverted).
        internal static DicomImage Checker(bool invert)
        {
            return SyntheticImages.Mono16(2, 2, 1, (x, y, z) => ((x + y) % 2 == 1) != invert ? 1000 : 0);
        }

        // A 200 x 100 viewer in GDI+ mode, in a shown form, holding the given images.
        private static DicomViewer Show(Form form, short columns, params DicomImage[] images)
        {
            DicomGlobal.SetRegWord("SuppressLicenceExceptionGUI", 1);
            form.ClientSize = new Size(200, 100);
            DicomViewer viewer = new DicomViewer { Dock = DockStyle.Fill, ViewerMode = ViewerMode.StackMode, MultiColumns = columns };
            form.Controls.Add(viewer);
            foreach (DicomImage image in images)
                viewer.Images.Add(image);
            form.Show();
            return viewer;
        }

        private static Bitmap Draw(DicomViewer viewer)
        {
            Bitmap bitmap = new Bitmap(viewer.ClientSize.Width, viewer.ClientSize.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                viewer.PaintImages(new PaintEventArgs(graphics, viewer.ClientRectangle));
            return bitmap;
        }

        private static int Grey(Bitmap bitmap, int x, int y)
        {
            return bitmap.GetPixel(x, y).R;
        }

        [Fact]
        public void TwoImagesInAGridDrawIntoTheirCells()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 2, Checker(false), Checker(true));
                using (Bitmap drawn = Draw(viewer))
                {
                    Assert.Equal(new Rectangle(100, 0, 100, 100), viewer.CellArea(1));
                    // Each 2 x 2 image fills its 100 x 100 cell: quadrants 50 pixels wide.
                    Assert.Equal(new[] { 0, 255, 255, 0 }, new[] { Grey(drawn, 25, 25), Grey(drawn, 75, 25), Grey(drawn, 25, 75), Grey(drawn, 75, 75) });
                    Assert.Equal(new[] { 255, 0, 0, 255 }, new[] { Grey(drawn, 125, 25), Grey(drawn, 175, 25), Grey(drawn, 125, 75), Grey(drawn, 175, 75) });
                }
            }
        }

        [Fact]
        public void CurrentIndexMovesTheShownImage()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 2, Checker(false), Checker(true));
                viewer.CurrentIndex = 1;
                using (Bitmap drawn = Draw(viewer))
                {
                    Assert.Equal(Rectangle.Empty, viewer.CellArea(0));
                    Assert.Equal(255, Grey(drawn, 25, 25));
                    Assert.Equal(0, Grey(drawn, 125, 25));
                }
            }
        }

        [Fact]
        public void LabelsDrawWhereTheirCoordinatesSay()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 2, Checker(false), Checker(true));
                // An output-pixel label on the viewer, and an image-pixel label on the second image.
                viewer.Labels.Add(new DicomLabel { LabelType = LabelType.Rectangle, ScaleMode = ScaleMode.Output, Area = new RectangleF(20, 20, 40, 40), Pen = new Pen(Color.Lime) });
                viewer.Images[1].Labels.Add(new DicomLabel { LabelType = LabelType.Rectangle, ScaleMode = ScaleMode.Image, Area = new RectangleF(0.5f, 0.5f, 1, 1), Pen = new Pen(Color.Red) });
                using (Bitmap drawn = Draw(viewer))
                {
                    Assert.Equal(Color.Lime.ToArgb(), drawn.GetPixel(20, 40).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(125, 40).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), drawn.GetPixel(150, 75).ToArgb());
                    // The transparent insides leave the images as they are.
                    Assert.Equal(new[] { 0, 255, 0 }, new[] { Grey(drawn, 40, 40), Grey(drawn, 140, 40), Grey(drawn, 160, 40) });
                }
            }
        }

        [Fact]
        public void ShowLabelsInvalidatesTheViewer()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 1, Checker(false));
                int invalidated = 0;
                viewer.Invalidated += (sender, e) => invalidated++;

                viewer.ShowLabels = false;

                Assert.True(invalidated > 0);
            }
        }

        [Fact]
        public void MouseSelectsALabelWithinTheHitMargin()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 1, Checker(false));
                DicomLabel line = new DicomLabel { LabelType = LabelType.Line, ScaleMode = ScaleMode.Output, Area = new RectangleF(20, 20, 100, 0) };
                viewer.Labels.Add(line);

                Assert.Same(line, viewer.LabelHits(new Point(60, 22), true, false).Single());
                Assert.Empty(viewer.LabelHits(new Point(60, 26), true, false));
                viewer.HitMargin = 8;
                Assert.Single(viewer.LabelHits(new Point(60, 26), true, false));
            }
        }

        [Fact]
        public void AHostControlTakesTheImageCell()
        {
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 2, Checker(false), Checker(true));
                Panel panel = new Panel();
                viewer.MakeControl += e => e.Image == viewer.Images[1] ? panel : null;
                Draw(viewer).Dispose();

                Assert.Same(viewer, panel.Parent);
                Assert.Equal(viewer.CellArea(1), panel.Bounds);
                Assert.True(panel.Visible);
                Assert.Single(viewer.Controls.Cast<Control>());
            }
        }

        [Fact]
        public void LeavingOneViewerKeepsTheHostControlOfTheOther()
        {
            using (Form form = new Form())
            {
                DicomImage image = Checker(false);
                DicomViewer second = new DicomViewer { Size = new Size(100, 100), ViewerMode = ViewerMode.StackMode };
                form.Controls.Add(second);
                second.Images.Add(image);
                DicomViewer first = Show(form, 1, image);
                first.MakeControl += e => new Panel();
                second.MakeControl += e => new Panel();
                Draw(first).Dispose();
                Draw(second).Dispose();
                Control kept = second.Controls.Cast<Control>().Single();

                first.Images.Clear();

                Assert.Empty(first.Controls.Cast<Control>());
                Assert.False(kept.IsDisposed);
                Assert.Same(second, kept.Parent);

                first.Images.Add(image);
                Draw(first).Dispose();
                Control left = first.Controls.Cast<Control>().Single();
                first.Images.RemoveAt(0);

                Assert.True(left.IsDisposed);
                Assert.False(kept.IsDisposed);
            }
        }

        [Fact]
        public void AnEncapsulatedPdfShowsInThePdfViewer()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            builder.AddPage(PageSize.A4);
            builder.AddPage(PageSize.A4);
            DicomDataSet data = new DicomDataSet(ValidationTypes.None);
            data.Add(Keyword.SOPClassUID, (string)DicomUIDs.SOPClasses.EncapsulatedPDF);
            data.Add(Keyword.EncapsulatedDocument, builder.Build());
            using (Form form = new Form())
            {
                DicomViewer viewer = Show(form, 1, new DicomImage(data));
                // The test runner shadow-copies WelroVo.dll; the PDF viewer stays in the output folder.
                DicomGlobal.SetRegString("PDFLibraryLocation", AppDomain.CurrentDomain.BaseDirectory);
                Draw(viewer).Dispose();

                ceTe.BelleTor.Viewer.PdfViewer pdf = viewer.Controls.OfType<ceTe.BelleTor.Viewer.PdfViewer>().Single();
                Assert.Equal(viewer.CellArea(0), pdf.Bounds);
                Assert.Equal(2, pdf.Document.PageCount);
            }
        }
    }
}
