using System;
using System.IO;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Imaging
{
    public class PixelAccessTests
    {
        [Fact]
        public void HistogramCountsMatch()
        {
            // Values 0..99, one each, with 5 pixels of 250.
            DicomImage image = SyntheticImages.Mono16(1, 105, 1, (x, y, z) => x < 100 ? x : 250);

            int[] histogram = image.Histogram(0, 299, 50);

            Assert.Equal(new[] { 50, 50, 0, 0, 0, 5 }, histogram);
        }

        [Fact]
        public void HistogramOfAnotherFrameWithTheSameBinsCountsThatFrame()
        {
            // Frame 1 is all 0, frame 2 all 1.
            DicomImage image = SyntheticImages.Mono16(1, 4, 2, (x, y, z) => z);
            PixelRequest frame1 = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, 1);
            PixelRequest frame2 = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 2, 1);

            Assert.Equal(new[] { 4, 0 }, image.DataSet.DecodePixelData(0, 1, 1, image.DataSet, frame1));
            Assert.Equal(new[] { 0, 4 }, image.DataSet.DecodePixelData(0, 1, 1, image.DataSet, frame2));
        }

        [Fact]
        public void PixelValuesComeBackAsStoredAndRescaled()
        {
            DicomImage image = SyntheticImages.Mono16(2, 2, 2, (x, y, z) => 10 * z + 2 * y + x - 5, signed: true);
            image.DataSet.Add(WelroVo.Enums.Keyword.RescaleSlope, 2);
            image.DataSet.Add(WelroVo.Enums.Keyword.RescaleIntercept, 1);

            Assert.Equal(new short[] { 5, 6, 7, 8 }, (short[])image.RawPixels.GetValue(1));
            Assert.Equal(new float[] { -5, -4, -3, -2 }, image.PixelValuesByFrame(1, false));
            Assert.Equal(new float[] { -9, -7, -5, -3 }, image.PixelValuesByFrame(1, true));
            Assert.Equal(new short[] { -5, -4, -3, -2 }, (short[])image.DataSet.OriginalPixelData(1, out string syntax));
            Assert.Equal(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, syntax);
            image.GetMinAndMax(out float min, out float max, 0, false, true);
            Assert.Equal(-9f, min);
            Assert.Equal(-3f, max);
        }

        [Fact]
        public void BigEndianPixelFileIsReadInItsByteOrder()
        {
            DicomImage image = SyntheticImages.Mono16(2, 2, 1, (x, y, z) => 0);
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, new byte[] { 0, 1, 0, 2, 1, 0, 1, 2 });
                image.DataSet.SetPixelFile(file, DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian, 0, 0);

                Assert.Equal(new float[] { 1, 2, 256, 258 }, image.PixelValuesByFrame(1, false));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PixelDataIsReadFromAFileOrAStreamAFrameAtATime()
        {
            DicomImage image = SyntheticImages.Mono16(2, 2, 2, (x, y, z) => 0);
            string file = Path.GetTempFileName();
            try
            {
                // Three bytes of header, then two frames of four 16-bit values.
                File.WriteAllBytes(file, new byte[] { 9, 9, 9, 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0, 7, 0, 8, 0 });
                image.SetPixelFile(file, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, 3, 8);
                // Longer buffers left in the pool by other images must not lengthen the frame.
                for (int i = 0; i < 8; i++)
                    new PooledArray<ushort>(64).Dispose();

                Assert.Equal(new float[] { 5, 6, 7, 8 }, image.PixelValuesByFrame(2, false));
            }
            finally
            {
                File.Delete(file);
            }
            image.SetPixelData(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, frame => new MemoryStream(new byte[] { (byte)(10 * frame), 0, 1, 0, 2, 0, 3, 0 }));
            Assert.Equal(new float[] { 20, 1, 2, 3 }, image.PixelValuesByFrame(2, false));
        }
    }
}
