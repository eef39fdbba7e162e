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

            image.CurrentToPresentationState(Display, false);
            DicomImage copy = new DicomImage((DicomDataSet)image.DataSet.Clone(true));
            int[] plain = Render(copy);
            copy.PresentationState = image.PresentationState;

            Assert.True(image.PresentationState.IsPresentationStateFor(copy, 1));
            Assert.NotEqual(shown, plain);
            Assert.True(shown.Distinct().Count() > 4);
            Assert.Equal(shown, Render(copy));
        }

        [Fact]
        public void DcmpsmkStateAppliesItsWindowToItsImageOnly()
        {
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
                using (Process dcmpsmk = Process.Start(new ProcessStartInfo("dcmpsmk", "+Vw image.dcm state.dcm") { WorkingDirectory = dir, UseShellExecute = false }))
                    dcmpsmk.WaitForExit();
                state = Part10.Read(Path.Combine(dir, "state.dcm"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
            DicomImage fresh = SyntheticImages.Mono16(4, 4, 1, (x, y, z) => x * 100 + 4);
            fresh.DataSet.Add(Keyword.SOPInstanceUID, image.DataSet[Keyword.SOPInstanceUID].Value);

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
