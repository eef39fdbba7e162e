using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WelroVo.Enums;
using WelroVo.Mint;
using Xunit;

namespace WelroVo.Tests.Conversion
{
    public class ConversionTests
    {
        // A 4 x 4 8-bit image, pixel i = 16 i, with a coded sequence, a person name and pixel spacing.
        private static DicomDataSet Instance(string sop = "1.2.3.1.1")
        {
            DicomDataSet ds = Support.SyntheticImages.Mono8(4, 4, Pixels, sop);
            ds.Add(Keyword.PatientName, "Doe^John=Yamada^Taro");
            ds.Add(Keyword.PixelSpacing, new[] { 0.5, 0.25 });
            DicomDataSet item = new DicomDataSet();
            item.Add(Keyword.CodeValue, "T-D1100");
            ds.Add(Keyword.AnatomicRegionSequence, new DicomDataSetCollection { item });
            return ds;
        }

        // The same image with square pixels, so that it renders at 4 x 4.
        private static DicomImage SquareImage()
        {
            DicomDataSet ds = Instance();
            ds.Remove(a => a.KeywordCode == Keyword.PixelSpacing);
            return new DicomImage(ds);
        }

        private static readonly byte[] Pixels = Enumerable.Range(0, 16).Select(i => (byte)(i * 16)).ToArray();

        private static void AssertSameContent(DicomDataSet expected, DicomDataSet actual)
        {
            Assert.Equal(expected.InstanceUID, actual.InstanceUID);
            Assert.Equal("Doe^John=Yamada^Taro", actual[Keyword.PatientName].Value);
            Assert.Equal(new[] { "0.5", "0.25" }, ((Array)actual[Keyword.PixelSpacing].Value).Cast<object>().Select(v => Convert.ToDouble(v).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Equal("T-D1100", ((DicomDataSetCollection)actual[Keyword.AnatomicRegionSequence].Value)[0][Keyword.CodeValue].Value);
            Assert.Equal(expected[Keyword.PixelData].ByteArrayData, actual[Keyword.PixelData].ByteArrayData);
        }

        private static string Run(string tool, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void XmlWrittenByTheLibraryReadsBackToTheSameDataSet()
        {
            MemoryStream xml = new MemoryStream();
            Instance().WriteXml(xml);
            xml.Position = 0;
            DicomDataSet back = new DicomDataSet();
            back.ReadXml(xml);

            AssertSameContent(Instance(), back);
        }

        [Fact]
        public void XmlWithDescriptionsForTagsReadsBack()
        {
            MemoryStream xml = new MemoryStream();
            DicomDataSet back = new DicomDataSet();
            DicomGlobal.DescriptionAsSerializationTag = true;
            try
            {
                Instance().WriteXml(xml);
                xml.Position = 0;
                back.ReadXml(xml);
            }
            finally
            {
                DicomGlobal.DescriptionAsSerializationTag = false;
            }

            Assert.Contains("tag=\"PatientName\"", Encoding.UTF8.GetString(xml.ToArray()));
            AssertSameContent(Instance(), back);
        }

        [Fact]
        public void XmlKeepsEveryTagOfAnAttributeTagElement()
        {
            DicomDataSet ds = Instance();
            ds.Add(Keyword.FrameIncrementPointer, new uint[] { 0x00181063, 0x00181065 });
            MemoryStream xml = new MemoryStream();
            ds.WriteXml(xml);

            string text = Encoding.UTF8.GetString(xml.ToArray());
            Assert.Contains("00181063", text);
            Assert.Contains("00181065", text);
        }

        [Fact]
        public void DcmtkNativeXmlReadsToTheValuesDcmtkWrote()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "in.dump"), "(0008,0018) UI [1.2.3.9]\n(0010,0010) PN [Doe^John=Yamada^Taro]\n(0028,0030) DS [0.5\\0.25]\n"
                    + "(0008,2218) SQ (Sequence with explicit length #=1)\n(fffe,e000) na (Item with explicit length #=1)\n(0008,0100) SH [T-D1100]\n(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n"
                    + "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 4\n(0028,0011) US 4\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n"
                    + "(7fe0,0010) OB " + string.Join("\\", Pixels.Select(p => p.ToString("x2"))) + "\n");
                Run("dump2dcm", "in.dump in.dcm".Replace("in.", Path.Combine(dir, "in.")));
                string xml = Run("dcm2xml", "-nat +Xn +Eb " + Path.Combine(dir, "in.dcm"));
                DicomDataSet read = new DicomDataSet();
                read.ReadXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

                AssertSameContent(Instance("1.2.3.9"), read);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void JsonCollectionRoundTripsSequencesAndPersonNames()
        {
            MemoryStream json = new MemoryStream();
            new DicomDataSetCollection { Instance("1.2.3.1.1"), Instance("1.2.3.1.2") }.WriteJson(json);
            json.Position = 0;
            DicomDataSetCollection back = new DicomDataSetCollection();
            back.ReadJson(json);

            Assert.Equal(2, back.Count);
            AssertSameContent(Instance("1.2.3.1.2"), back[1]);
        }

        [Fact]
        public void JsonWritesAnEmptyNumberStringValueAsNull()
        {
            DicomDataSet ds = Instance();
            ds.Add(Keyword.ReferencedFrameNumber, new[] { "1", "", "3" });
            ds.Add(Keyword.ImagePositionPatient, new[] { "1.5", "", "3" });
            MemoryStream json = new MemoryStream();

            ds.WriteJson(json);

            global::Newtonsoft.Json.Linq.JToken written = global::Newtonsoft.Json.Linq.JToken.Parse(Encoding.UTF8.GetString(json.ToArray()));
            Assert.Equal("[1,null,3]", written["00081160"]["Value"].ToString(global::Newtonsoft.Json.Formatting.None));
            Assert.Equal("[1.5,null,3.0]", written["00200032"]["Value"].ToString(global::Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void JsonWithPixelDataWrittenInlineReadsBack()
        {
            MemoryStream json = new MemoryStream();
            DicomGlobal.SetRegWord("WriteJsonInlineBinaryManually", 1);
            try
            {
                Instance().WriteJson(json);
            }
            finally
            {
                DicomGlobal.SetRegWord("WriteJsonInlineBinaryManually", 0);
            }
            // The text must be one JSON object with nothing after it.
            global::Newtonsoft.Json.Linq.JToken.Parse(new StreamReader(new MemoryStream(json.ToArray())).ReadToEnd());
            json.Position = 0;
            DicomDataSet back = new DicomDataSet();
            back.ReadJson(json);

            AssertSameContent(Instance(), back);
        }

        [Fact]
        public void JsonBulkDataUriIsFilledByMergeBulkDataAndInlineBinaryIsRead()
        {
            string json = "{\"00420011\":{\"vr\":\"OB\",\"BulkDataURI\":\"http://127.0.0.1/bulk/1\"},\"00091010\":{\"vr\":\"OB\",\"InlineBinary\":\"AQID\"}}";
            DicomDataSet ds = new DicomDataSet();
            ds.ReadJson(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            string asked = null;

            ds.MergeBulkData((uri, type) => { asked = uri.ToString(); return new ByteArrayContent(new byte[] { 9, 8, 7, 6 }); }, true);

            Assert.Equal("http://127.0.0.1/bulk/1", asked);
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, ds[Keyword.EncapsulatedDocument].ByteArrayData);
            Assert.Equal(new byte[] { 1, 2, 3 }, ds[(Keyword)0x00091010].ByteArrayData.Take(3));
        }

        [Fact]
        public void MintRoundTripsWithItsBinaryItems()
        {
            MemoryStream mint = new MemoryStream();
            BidMap map = new DicomDataSetCollection { Instance() }.WriteMint(mint).Single();
            mint.Position = 0;
            DicomDataSetCollection back = new DicomDataSetCollection();
            back.ReadMint(mint, (study, bid) => study == "1.2.3" && bid == map.bid ? Pixels : null);
            back[0].GetAllBulkData();

            AssertSameContent(Instance(), back[0]);
        }

        [Fact]
        public void MintRoundTripsANonAsciiNameWithItsCharacterSet()
        {
            DicomDataSet ds = Instance();
            ds.Add(Keyword.SpecificCharacterSet, "ISO_IR 192");
            ds.Add(Keyword.PatientName, "Öberg^Lena");
            MemoryStream mint = new MemoryStream();
            new DicomDataSetCollection { ds }.WriteMint(mint);
            mint.Position = 0;
            DicomDataSetCollection back = new DicomDataSetCollection();
            back.ReadMint(mint);

            Assert.Equal("Öberg^Lena", back[0][Keyword.PatientName].Value);
            Assert.Equal(new[] { "ISO_IR 192" }, back[0][Keyword.SpecificCharacterSet].Value);
        }

        // Reads back what WriteMint made of the given instances.
        private static DicomDataSetCollection MintRoundTrip(params DicomDataSet[] instances)
        {
            MemoryStream mint = new MemoryStream();
            DicomDataSetCollection study = new DicomDataSetCollection();
            foreach (DicomDataSet ds in instances)
                study.Add(ds);
            study.WriteMint(mint);
            mint.Position = 0;
            DicomDataSetCollection back = new DicomDataSetCollection();
            back.ReadMint(mint);
            return back;
        }

        [Fact]
        public void MintGivesAnAttributeOnlyToTheInstancesThatHadIt()
        {
            DicomDataSet first = Instance("1.2.3.1.1");
            first.Add(Keyword.ImageComments, "seen");

            DicomDataSetCollection back = MintRoundTrip(first, Instance("1.2.3.1.2"));

            Assert.Equal("seen", back.Single(ds => ds.InstanceUID == "1.2.3.1.1")[Keyword.ImageComments].Value);
            Assert.False(back.Single(ds => ds.InstanceUID == "1.2.3.1.2")[Keyword.ImageComments].Exists);
        }

        [Fact]
        public void MintWritesAStudyWhoseLaterInstanceLeavesAStudyValueEmpty()
        {
            DicomDataSet second = Instance("1.2.3.1.2");
            second.Add(Keyword.PatientName, "");

            DicomDataSetCollection back = MintRoundTrip(Instance("1.2.3.1.1"), second);

            Assert.Equal("Doe^John=Yamada^Taro", back.Single(ds => ds.InstanceUID == "1.2.3.1.1")[Keyword.PatientName].Value);
        }

        [Fact]
        public void MintKeepsAnEmptyValueInItsPlace()
        {
            DicomDataSet ds = Instance();
            ds.Add(Keyword.ImageType, new[] { "ORIGINAL", "", "AXIAL" });

            Assert.Equal(new[] { "ORIGINAL", "", "AXIAL" }, MintRoundTrip(ds)[0][Keyword.ImageType].Value);
        }

        [Fact]
        public void BitmapImportsToAnImageWithTheSamePixels()
        {
            Bitmap bitmap = new Bitmap(4, 3);
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 4; x++)
                    bitmap.SetPixel(x, y, Color.FromArgb(x * 60, y * 100, 10));
            DicomImage image = new DicomImage();

            image.Import(bitmap);

            Assert.Equal("RGB", image.DataSet[Keyword.PhotometricInterpretation].Value);
            Assert.Equal(new[] { 3, 4 }, new[] { image.DataSet[Keyword.Rows].Value, image.DataSet[Keyword.Columns].Value }.Select(Convert.ToInt32));
            byte[] rgb = image.DataSet[Keyword.PixelData].ByteArrayData;
            Assert.Equal(new byte[] { 180, 200, 10 }, rgb.Skip((2 * 4 + 3) * 3).Take(3));
        }

        [Theory]
        [InlineData("PGX", "PG ML + 8 4 1\n")]
        [InlineData("TGA", null)]
        [InlineData("J2K", null)]
        public void PictureFilesImportToTheirPixels(string format, string header)
        {
            byte[] row = { 0, 60, 120, 180 };
            byte[] file;
            if (format == "PGX")
                file = Encoding.ASCII.GetBytes(header).Concat(row).ToArray();
            else if (format == "TGA")
                file = new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 1, 0, 32, 0x28 }.Concat(row.SelectMany(v => new byte[] { v, v, v, 255 })).ToArray();
            else // a lossless codestream of the same row, made with OpenJPEG's opj_compress
                file = Convert.FromBase64String("/0//UQApAAAAAAAEAAAAAQAAAAAAAAAAAAAABAAAAAEAAAAAAAAAAAABBwEB/1IADAAAAAEAAAQEAAH/XAAEQED/ZAAlAAFDcmVhdGVkIGJ5IE9wZW5KUEVHIHZlcnNpb24gMi41LjD/kAAKAAAAAAAWAAH/k9+AKAZ7iIi//9k=");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + format.ToLower());
            File.WriteAllBytes(path, file);
            DicomImage image = new DicomImage();
            try
            {
                image.Import(path);
            }
            finally
            {
                File.Delete(path);
            }

            byte[] pixels = image.DataSet[Keyword.PixelData].ByteArrayData;
            int planes = Convert.ToInt32(image.DataSet[Keyword.SamplesPerPixel].Value);
            Assert.Equal(row, Enumerable.Range(0, 4).Select(i => pixels[i * planes]));
        }

        // A stream that hands over one byte a call, as a network stream may.
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] bytes) : base(bytes) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        }

        [Fact]
        public void PgxFromAStreamThatReturnsShortReadsImportsEveryPixel()
        {
            byte[] row = { 0, 60, 120, 180 };
            DicomImage image = new DicomImage();

            image.Import(new TrickleStream(Encoding.ASCII.GetBytes("PG ML + 8 4 1\n").Concat(row).ToArray()), "PGX");

            Assert.Equal(row, image.DataSet[Keyword.PixelData].ByteArrayData.Take(4));
        }

        [Fact]
        public void QuantizationTableFromAStreamThatReturnsShortReadsReadsEveryEntry()
        {
            byte[] entries = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();

            global::QuantizationTable table = new global::QuantizationTable(new TrickleStream(entries), 0);

            Assert.Equal(entries.Select(b => (ushort)b), table.Values.Take(64));
        }

        [Fact]
        public void PgxWithThreeByteSamplesImportsThemMostSignificantByteLast()
        {
            DicomImage image = new DicomImage();

            image.Import(new MemoryStream(Encoding.ASCII.GetBytes("PG ML + 24 2 1\n").Concat(new byte[] { 1, 2, 3, 10, 11, 12 }).ToArray()), "PGX");

            Assert.Equal(new byte[] { 3, 2, 1, 12, 11, 10 }, image.DataSet[Keyword.PixelData].ByteArrayData.Take(6));
        }

        // The red values of a 4 x 2 TGA, 32 bits a pixel, row by row as the image shows them.
        private static int[] TgaRows(byte type, byte descriptor, byte[] body)
        {
            byte[] header = { 0, 0, type, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 2, 0, 32, descriptor };
            DicomImage image = new DicomImage();
            image.Import(new MemoryStream(header.Concat(body).ToArray()), "TGA");
            byte[] rgb = image.DataSet[Keyword.PixelData].ByteArrayData;
            return Enumerable.Range(0, 8).Select(i => (int)rgb[i * 3]).ToArray();
        }

        private static byte[] Bgra(params byte[] values) => values.SelectMany(v => new byte[] { v, v, v, 255 }).ToArray();

        [Fact]
        public void TgaWithRunLengthPacketsImportsTheirPixels()
        {
            // Bottom-up: a run of four 10s, then a raw packet of four pixels.
            byte[] body = new byte[] { 0x83 }.Concat(Bgra(10)).Concat(new byte[] { 0x03 }).Concat(Bgra(0, 60, 120, 180)).ToArray();

            Assert.Equal(new[] { 0, 60, 120, 180, 10, 10, 10, 10 }, TgaRows(10, 0x08, body));
        }

        [Fact]
        public void TgaWithATopLeftOriginKeepsItsRowOrder()
        {
            Assert.Equal(new[] { 0, 60, 120, 180, 10, 10, 10, 10 }, TgaRows(2, 0x28, Bgra(0, 60, 120, 180, 10, 10, 10, 10)));
        }

        [Fact]
        public void ExportedPngHoldsTheWindowedPixelValues()
        {
            DicomImage image = SquareImage();
            image.Width = 256;
            image.Level = 128;
            MemoryStream png = new MemoryStream();

            image.Export(png, "PNG", null);

            using (Bitmap bitmap = new Bitmap(png))
            {
                Assert.Equal(ImageFormat.Png, bitmap.RawFormat);
                Assert.Equal(new Size(4, 4), bitmap.Size);
                Assert.All(Enumerable.Range(0, 16), i => Assert.InRange(bitmap.GetPixel(i % 4, i / 4).R, Pixels[i] - 1, Pixels[i] + 1));
            }
        }

        [Fact]
        public void J2kExportOfTheStoredPixelsImportsBackLossless()
        {
            MemoryStream j2k = new MemoryStream();
            new DicomImage(Instance()).Export(j2k, "J2K", null);
            j2k.Position = 0;
            DicomImage back = new DicomImage();

            back.Import(j2k, "J2K");

            Assert.Equal(Pixels, back.DataSet[Keyword.PixelData].ByteArrayData);
        }

        [Fact]
        public void CopyAndPasteGoThroughTheClipboard()
        {
            DicomImage pasted = new DicomImage();
            Exception error = null;
            Thread sta = new Thread(() =>
            {
                try
                {
                    SquareImage().Copy();
                    pasted.Paste();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join();

            Assert.Null(error);
            Assert.Equal(new[] { 4, 4 }, new[] { pasted.DataSet[Keyword.Rows].Value, pasted.DataSet[Keyword.Columns].Value }.Select(Convert.ToInt32));
        }
    }
}
