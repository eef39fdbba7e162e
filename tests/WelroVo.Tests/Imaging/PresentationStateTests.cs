using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Imaging
{
    public class PresentationStateTests
    {
        private static readonly Size Display = new Size(16, 16);

        /// <summary>
        /// Returns every display pixel as ARGB, row by row.
        /// </summary>
        private static int[] Render(DicomImage image)
        {
            using (Bitmap bitmap = image.Bitmap(Display, PixelFormat.Format32bppArgb, image.Matrix(Display)))
                return Enumerable.Range(0, Display.Width * Display.Height).Select(i => bitmap.GetPixel(i % Display.Width, i / Display.Width).ToArgb()).ToArray();
        }

        [Fact]
        public void StateMadeFromOneImageRendersAFreshCopyTheSame()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x * 60 + y * 5);
            image.Width = 300;
            image.Level = 250;
            image.Zoom = 2;
            image.Scroll = new PointF(1, 2);
            image.RotateState = RotateState.Right;
            image.FlipState = FlipState.Horizontal;
            image.Labels.Add(new DicomLabel { LabelType = LabelType.Rectangle, ScaleMode = ScaleMode.doLabelScaleImage, Area = new RectangleF(1, 1, 3, 3) });
            int[] shown = Render(image);

            // The state takes the window, zoom, scroll, rotation, flip and label; the clone below
            // starts without them.
            image.CurrentToPresentationState(Display, false);
            DicomImage copy = new DicomImage((DicomDataSet)image.DataSet.Clone(true));
            int[] plain = Render(copy);
            copy.PresentationState = image.PresentationState;

            Assert.True(image.PresentationState.IsPresentationStateFor(copy, 1));
            // The clone's plain render must differ, or the final equality would not show the state
            // doing anything.
            Assert.NotEqual(shown, plain);
            // More than four distinct colours rules out a near-blank render matching by chance.
            Assert.True(shown.Distinct().Count() > 4);
            Assert.Equal(shown, Render(copy));
        }

        // A state that turns on an overlay held in the image draws it at the image's Overlay
        // Origin (row 5, column 5), not at the top left.
        [Fact]
        public void StateShowsAnImageOverlayAtItsOrigin()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => 0);
            // Window 100 at level 50 draws the zero pixels black, so only the overlay reads above
            // 128.
            image.Width = 100;
            image.Level = 50;
            image.DataSet.Add(0x6000, 0x0010, "US", (ushort)2);
            image.DataSet.Add(0x6000, 0x0011, "US", (ushort)2);
            image.DataSet.Add(0x6000, 0x0040, "CS", "G");
            // Origin row 5, column 5 is one-based, so the 2x2 overlay covers zero-based rows and
            // columns 4 and 5: indices 4*8+4 = 36, 37, 44 and 45.
            image.DataSet.Add(0x6000, 0x0050, "SS", new short[] { 5, 5 });
            image.DataSet.Add(0x6000, 0x0100, "US", (ushort)1);
            image.DataSet.Add(0x6000, 0x0102, "US", (ushort)0);
            // 0x0F sets the low four bits, one for each of the four overlay pixels at bit position
            // 0.
            image.DataSet.Add(0x6000, 0x3000, "OW", new byte[] { 0x0F, 0 });
            Size size = new Size(8, 8);
            image.CurrentToPresentationState(size, false);
            DicomDataSet layer = new DicomDataSet();
            layer.Add(Keyword.GraphicLayer, "L");
            layer.Add(Keyword.GraphicLayerOrder, 1);
            // A layer grey of 0xFFFF draws the overlay white.
            layer.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, (ushort)0xFFFF);
            image.PresentationState.AddSequenceItem(Keyword.GraphicLayerSequence, layer);
            // Puts the overlay in layer "L" so the state shows it.
            image.PresentationState.Add(0x6000, 0x1001, "CS", "L");

            using (Bitmap bitmap = image.Bitmap(size, PixelFormat.Format32bppArgb, image.Matrix(size)))
                Assert.Equal(new[] { 36, 37, 44, 45 }, Enumerable.Range(0, 64).Where(i => bitmap.GetPixel(i % 8, i / 8).R > 128));
        }

        [Fact]
        public void HiddenOverlayIsNotActivatedInTheState()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x);
            foreach (int group in new[] { 0x6000, 0x6002 })
            {
                image.DataSet.Add(group, 0x0010, 8);
                image.DataSet.Add(group, 0x0011, 8);
                image.DataSet.Add(group, 0x0040, "G");
                image.DataSet.Add(group, 0x0050, new short[] { 1, 1 });
                image.DataSet.Add(group, 0x0100, 1);
                image.DataSet.Add(group, 0x0102, 0);
                image.DataSet.Add(group, 0x3000, new byte[8]);
            }
            image.OverlayVisible[0] = true;
            image.OverlayVisible[1] = false;

            image.CurrentToPresentationState(Display, false);

            // The visible overlay gets an activation layer named OVERLAY0; the hidden one gets
            // none.
            Assert.Equal("OVERLAY0", image.PresentationState[0x6000, 0x1001].String);
            Assert.False(image.PresentationState[0x6002, 0x1001].Exists);
        }

        // A state whose only displayed area names another image leaves this image its whole
        // bounds instead of an empty area.
        [Fact]
        public void DisplayedAreaForAnotherImageLeavesTheWholeImage()
        {
            DicomImage image = SyntheticImages.Mono16(8, 8, 1, (x, y, z) => x);
            image.CurrentToPresentationState(Display, false);
            DicomDataSet reference = new DicomDataSet();
            reference.Add(Keyword.ReferencedSOPClassUID, image.SOPClass);
            // A new UID matches no image, so every displayed area item now names some other image.
            reference.Add(Keyword.ReferencedSOPInstanceUID, DicomGlobal.NewUID());
            foreach (DicomDataSet area in (DicomDataSetCollection)image.PresentationState[Keyword.DisplayedAreaSelectionSequence].Value)
                area.AddSequenceItem(Keyword.ReferencedImageSequence, reference);

            // With an identity matrix the size is the image's own 8x8, not an empty area.
            Assert.Equal(new Size(8, 8), image.DisplaySize(new System.Drawing.Drawing2D.Matrix()));
        }

        [Fact]
        public void VoiItemWithAnEmptyLutSequenceStillGivesItsWindow()
        {
            DicomImage image = SyntheticImages.Mono16(4, 4, 1, (x, y, z) => x * 100);
            image.Width = 300;
            image.Level = 250;
            image.CurrentToPresentationState(Display, false);
            ((DicomDataSetCollection)image.PresentationState[Keyword.SoftcopyVOILUTSequence].Value)[0].Add(Keyword.VOILUTSequence, new DicomDataSetCollection());
            DicomImage fresh = new DicomImage((DicomDataSet)image.DataSet.Clone(true));
            // Writing and reading the state back checks that the window survives a file round trip
            // with the empty sequence.
            fresh.PresentationState = Part10.Read(Part10.Write(image.PresentationState));

            fresh.PresentationStateToCurrent((DicomViewer)null);

            Assert.Equal(300f, fresh.Width);
            Assert.Equal(250f, fresh.Level);
        }

        [Fact]
        public void DcmpsmkStateAppliesItsWindowToItsImageOnly()
        {
            // Pixels run 4, 104, 204, 304.
            DicomImage image = SyntheticImages.Mono16(4, 4, 1, (x, y, z) => x * 100 + 4);
            image.DataSet.Add(Keyword.WindowCenter, 250);
            image.DataSet.Add(Keyword.WindowWidth, 300);
            image.DataSet.Add(Keyword.PatientID, "P1");
            image.DataSet.Add(Keyword.Modality, "OT");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DicomDataSet state;
            try
            {
                using (FileStream file = File.Create(Path.Combine(dir, "image.dcm")))
                    Part10.WriteTo(file, image.DataSet);
                // The tool builds a state from the image file's window; waiting for exit makes
                // sure state.dcm is complete before it is read.
                using (Process dcmpsmk = Process.Start(new ProcessStartInfo("dcmpsmk", "+Vw image.dcm state.dcm") { WorkingDirectory = dir, UseShellExecute = false }))
                    dcmpsmk.WaitForExit();
                state = Part10.Read(Path.Combine(dir, "state.dcm"));
            }
            finally
            {
                // The directory goes even if the tool fails, and before any assertion runs.
                Directory.Delete(dir, true);
            }
            DicomImage fresh = SyntheticImages.Mono16(4, 4, 1, (x, y, z) => x * 100 + 4);
            // The fresh image takes the first image's SOP Instance UID, which the state refers to.
            fresh.DataSet.Add(Keyword.SOPInstanceUID, image.DataSet[Keyword.SOPInstanceUID].Value);

            // A separately made image is not the one the state names.
            Assert.False(state.IsPresentationStateFor(SyntheticImages.Mono16(4, 4, 1, (x, y, z) => 0), 1));
            Assert.True(state.IsPresentationStateFor(fresh, 1));
            fresh.PresentationState = state;
            fresh.PresentationStateToCurrent((DicomViewer)null);

            Assert.Equal(300f, fresh.Width);
            Assert.Equal(250f, fresh.Level);
            using (Bitmap bitmap = fresh.Bitmap())
                Assert.Equal(new[] { 0, 3, 88, 173 }, Enumerable.Range(0, 4).Select(x => (int)bitmap.GetPixel(x, 0).R));
        }
    }
}
