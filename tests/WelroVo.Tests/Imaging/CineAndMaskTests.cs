using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Imaging
{
    public class CineAndMaskTests
    {
        private static int[] Row(DicomImage image, int frame)
        {
            using (Bitmap bitmap = image.Bitmap(frame))
                return Enumerable.Range(0, bitmap.Width).Select(x => (int)bitmap.GetPixel(x, 0).R).ToArray();
        }

        [Fact]
        public void MaskingSubtractsTheMaskFrame()
        {
            // Frame 1 is the mask; frame 3 is the mask plus 200 everywhere.
            DicomImage image = SyntheticImages.Mono16(1, 4, 3, (x, y, z) => x * 300 + z * 100);
            image.Width = 1200;
            image.Level = 600;
            int[] unmasked = Row(image, 3);

            image.SetSimpleMasking(1, MaskMode.AverageSubtraction);
            int[] masked = Row(image, 3);

            Assert.True(unmasked.Max() - unmasked.Min() > 150);
            Assert.True(masked.Max() - masked.Min() <= 1, string.Join(",", masked));
            Assert.NotEqual(Row(image, 1)[0], masked[0]);
        }

        // With the non-standard contrast frames flag, all 4 contrast frames are averaged, in a
        // window around the frame: frames 3 to 6 for frame 5.
        [Fact]
        public void NonStandardContrastFramesAverageTheWholeWindowAroundTheFrame()
        {
            DicomImage image = SyntheticImages.Mono16(1, 4, 8, (x, y, z) => z);
            image.SetSimpleMasking(1, MaskMode.AverageSubtraction);
            image.MaskRanges[0].NumberOfContrastFrames = 4;
            DicomGlobal.SetRegWord("UseNonStandardContrastFrames", 1);
            try
            {
                Assert.Equal(new[] { 3, 4, 5, 6 }, image.GetMaskRangeForFrame(5).ContrastFrames);
            }
            finally
            {
                DicomGlobal.SetRegWord("UseNonStandardContrastFrames", 0);
            }
        }

        [Fact]
        public void CineStepsOneFrameEachFrameTime()
        {
            // 100 frames a second: a frame every 10 ms, one millisecond tick at a time.
            DicomImage image = SyntheticImages.Mono16(2, 2, 5, (x, y, z) => z);
            image.DataSet.Add(Keyword.RecommendedDisplayFrameRate, 100);
            using (DicomViewer viewer = new DicomViewer { Size = new Size(20, 20) })
            {
                viewer.Images.Add(image);
                image.RealTimeCine = false;
                image.CineRate = 1;
                image.CineMode = CineMode.Repeat;

                for (int tick = 0; tick < 25; tick++)
                    DicomGlobal.RaiseMillisecondTick(null);
                int frame = image.Frame;
                image.CineMode = CineMode.Static;
                for (int tick = 0; tick < 15; tick++)
                    DicomGlobal.RaiseMillisecondTick(null);

                Assert.Equal(3, frame);
                Assert.Equal(3, image.Frame);
            }
        }

        // The frames a 4-frame image at 10 frames a second shows over one second of ticks.
        private static int[] Played(CineMode mode)
        {
            DicomImage image = SyntheticImages.Mono16(2, 2, 4, (x, y, z) => z);
            image.DataSet.Add(Keyword.RecommendedDisplayFrameRate, 10);
            using (DicomViewer viewer = new DicomViewer { Size = new Size(20, 20) })
            {
                viewer.Images.Add(image);
                image.RealTimeCine = false;
                image.CineRate = 1;
                image.CineMode = mode;

                var frames = new List<int> { image.Frame };
                for (int tick = 0; tick < 1000; tick++)
                {
                    DicomGlobal.RaiseMillisecondTick(null);
                    if (image.Frame != frames.Last())
                        frames.Add(image.Frame);
                }
                image.CineMode = CineMode.Static;
                return frames.ToArray();
            }
        }

        [Fact]
        public void CineRepeatShowsEveryFrameInOrder()
        {
            Assert.Equal(new[] { 1, 2, 3, 4, 1, 2, 3, 4, 1, 2 }, Played(CineMode.Repeat));
            Assert.Equal(new[] { 1, 4, 3, 2, 1, 4, 3, 2, 1, 4 }, Played(CineMode.RepeatReverse));
        }
    }
}
