using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WelroVo.Enums;
using WelroVo.Tests.Network;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Core
{
    // Reading, writing and editing data sets.
    public class DataSetTests
    {
        private static void AssertPixels(DicomDataSet ds, int frame, int seed)
        {
            ushort[,,] px = (ushort[,,])ds[Keyword.PixelData].Value;
            int columns = Convert.ToInt32(ds[Keyword.Columns].Value), rows = Convert.ToInt32(ds[Keyword.Rows].Value);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < columns; x++)
                    Assert.Equal(seed + y * columns + x, px[x, y, frame]);
        }

        [Theory]
        [InlineData("1.2.840.10008.1.2.1", "Little Endian Explicit")]
        [InlineData("1.2.840.10008.1.2", "Little Endian Implicit")]
        [InlineData("1.2.840.10008.1.2.2", "Big Endian Explicit")]
        [InlineData("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian")]
        public void WrittenFileReadsBackEqual(string transferSyntax, string dcmtkName)
        {
            DicomDataSet ds = Synthetic.Image(3, 4, 7);
            string path = Path.Combine(Dcmtk.TempDir(), "a.dcm");
            File.WriteAllBytes(path, Part10.Write(ds, transferSyntax));

            Assert.Contains("# Used TransferSyntax: " + dcmtkName, Peer.Dump(path));
            DicomDataSet back = Part10.Read(path);
            // A deflated file reads as its inflated syntax.
            Assert.Equal(transferSyntax.Replace(".99", ""), back.OriginalTS);
            Assert.Equal(ds.Count, back.Count);
            Assert.Equal("Test^Patient", back[Keyword.PatientName].Value);
            Assert.Equal("DS", back[Keyword.ImagePositionPatient].VR);
            AssertPixels(back, 0, 7);
        }

        [Fact]
        public void DcmtkImplicitFileReadsVRsFromDictionary()
        {
            // A raw data set (no Part 10 header), implicit VR little endian.
            string path = Dcmtk.FromDump("(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.826.0.1.3680043.2.1143.1]\n(0008,1030) LO [implicit study]\n(0010,0030) DA [19700101]\n(0018,0050) DS [1.5]\n(0028,0010) US 2\n(0029,0010) LO [NOBODY]\n(0029,1001) LO [x]\n" +
                "(0008,1115) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=1)\n(0008,1155) UI [1.2.3.9]\n(fffe,e00d) na\n(fffe,e0dd) na\n", "-F +ti");

            DicomDataSet ds = Part10.Read(path);

            Assert.Equal("DA", Part10.Read(Part10.Write(ds))[Keyword.PatientBirthDate].VR);
            Assert.Equal(new[] { "DA", "DS", "US", "SQ", "LO", "UN" },
                new[] { Keyword.PatientBirthDate, Keyword.SliceThickness, Keyword.Rows, Keyword.ReferencedSeriesSequence }.Select(k => ds[k].VR).Concat(new[] { ds[0x29, 0x10].VR, ds[0x29, 0x1001].VR }));
            Assert.Equal(new DateTime(1970, 1, 1), ds[Keyword.PatientBirthDate].Value);
            Assert.Equal("1.2.3.9", ((DicomDataSetCollection)ds[Keyword.ReferencedSeriesSequence].Value)[0][Keyword.ReferencedSOPInstanceUID].Value);
        }

        [Fact]
        public void DataSetAfterALeadingDicmMarkerReads()
        {
            // "DICM" at byte 0, no preamble and no meta group: the data set starts at byte 4.
            byte[] body = Part10.Write(Synthetic.Image(), "1.2.840.10008.1.2", part10: false);

            DicomDataSet back = Part10.Read(Encoding.ASCII.GetBytes("DICM").Concat(body).ToArray());

            Assert.Equal("Test^Patient", back[Keyword.PatientName].Value);
        }

        [Fact]
        public void KeywordGivenAsStringFindsItsTag()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add("ContrastBolusIngredientConcentration", 5.5);

            DicomAttribute a = ds["contrastbolusingredientconcentration"];
            Assert.Equal(0x0018, a.Group);
            Assert.Equal(0x1049, a.Element);
            Assert.Equal("DS", a.VR);
            Assert.Equal(5.5, Convert.ToDouble(ds.Value("ContrastBolusIngredientConcentration")));
        }

        [Fact]
        public void StreamValueStoresTheBytesFromItsPosition()
        {
            MemoryStream document = new MemoryStream(new byte[] { 9, 9, 1, 2, 3, 4 });
            document.Position = 2;
            DicomDataSet ds = new DicomDataSet();

            ds.Add(Keyword.EncapsulatedDocument, document);

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ds[Keyword.EncapsulatedDocument].ByteArrayData);
        }

        [Fact]
        public void SequenceSurvivesRoundTrip()
        {
            DicomDataSet ds = new DicomDataSet();
            DicomDataSetCollection series = new DicomDataSetCollection();
            for (int i = 1; i <= 2; i++)
            {
                DicomDataSet item = new DicomDataSet();
                item.Add(Keyword.SeriesInstanceUID, "1.2.3." + i);
                DicomDataSetCollection sops = new DicomDataSetCollection();
                sops.Add(new DicomDataSet());
                sops[0].Add(Keyword.ReferencedSOPInstanceUID, "1.2.3." + i + ".1");
                item.Add(Keyword.ReferencedSOPSequence, sops);
                series.Add(item);
            }
            ds.Add(Keyword.ReferencedSeriesSequence, series);
            ds.Add(Keyword.PatientID, "P");

            DicomDataSet back = Part10.Read(Part10.Write(ds, "1.2.840.10008.1.2"));

            DicomDataSetCollection read = (DicomDataSetCollection)back[Keyword.ReferencedSeriesSequence].Value;
            Assert.Equal(2, read.Count);
            Assert.Equal("1.2.3.2.1", ((DicomDataSetCollection)read[1][Keyword.ReferencedSOPSequence].Value)[0][Keyword.ReferencedSOPInstanceUID].Value);
            Assert.Equal("P", back[Keyword.PatientID].Value);
        }

        [Fact]
        public void ExplicitVRItemInAnImplicitFileReads()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.SOPInstanceUID, "1.2.3");
            // (0008,1115) SQ with one item whose elements, standard and private, are written explicit VR "LO";
            // then (0010,0020) implicit.
            byte[] rest = { 0x08, 0, 0x15, 0x11, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF, 0, 0xE0, 0xFF, 0xFF, 0xFF, 0xFF,
                0x08, 0, 0x30, 0x10, (byte)'L', (byte)'O', 8, 0, (byte)'E', (byte)'X', (byte)'P', (byte)'L', (byte)'I', (byte)'C', (byte)'I', (byte)'T',
                0x29, 0, 0x10, 0, (byte)'L', (byte)'O', 4, 0, (byte)'A', (byte)'C', (byte)'M', (byte)'E', 0x29, 0, 0x01, 0x10, (byte)'L', (byte)'O', 2, 0, (byte)'x', (byte)' ',
                0xFE, 0xFF, 0x0D, 0xE0, 0, 0, 0, 0, 0xFE, 0xFF, 0xDD, 0xE0, 0, 0, 0, 0, 0x10, 0, 0x20, 0, 2, 0, 0, 0, (byte)'P', (byte)'1' };

            DicomDataSet back = Part10.Read(Part10.Write(ds, "1.2.840.10008.1.2").Concat(rest).ToArray());

            DicomDataSet item = ((DicomDataSetCollection)back[Keyword.ReferencedSeriesSequence].Value)[0];
            Assert.Equal("EXPLICIT", item[Keyword.StudyDescription].Value);
            Assert.Equal("LO", item[0x29, 0x1001].VR);
            Assert.Equal("P1", back[Keyword.PatientID].Value);
        }

        [Fact]
        public void SequenceTagHoldingNoItemsInAnImplicitFileReadsAsOB()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.SOPInstanceUID, "1.2.3");
            // (0008,1115), an SQ in the dictionary, holding 4 plain bytes; then (0010,0020) implicit.
            byte[] rest = { 0x08, 0, 0x15, 0x11, 4, 0, 0, 0, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x10, 0, 0x20, 0, 2, 0, 0, 0, (byte)'P', (byte)'1' };

            DicomDataSet back = Part10.Read(Part10.Write(ds, "1.2.840.10008.1.2").Concat(rest).ToArray());

            Assert.Equal("OB", back[Keyword.ReferencedSeriesSequence].VR);
            Assert.Equal(new byte[] { 65, 66, 67, 68 }, (byte[])back[Keyword.ReferencedSeriesSequence].Value);
            Assert.Equal("P1", back[Keyword.PatientID].Value);
        }

        [Fact]
        public void ValueInAnotherCharacterSetRoundTrips()
        {
            DicomDataSet ds = Synthetic.Image();
            ds.Add(Keyword.SpecificCharacterSet, "ISO_IR 192");
            ds.Add(Keyword.PatientName, "Ωμέγα^Αλφα");
            ds.ChangeCharacterSet("ISO_IR 126");

            byte[] file = Part10.Write(ds);

            byte[] greek = Encoding.GetEncoding(28597).GetBytes("Ωμέγα^Αλφα");
            Assert.Contains(Encoding.GetEncoding(28591).GetString(greek), Encoding.GetEncoding(28591).GetString(file));
            DicomDataSet back = Part10.Read(file);
            Assert.Equal(new[] { "ISO_IR 126" }, back[Keyword.SpecificCharacterSet].Value);
            Assert.Equal("Ωμέγα^Αλφα", back[Keyword.PatientName].Value);
        }

        [Fact]
        public void CloneAndRemovePrivateAttributesReachIntoSequences()
        {
            DicomDataSet item = new DicomDataSet();
            item.Add(Keyword.CodeValue, "C1");
            item.Add(0x0029, 0x0010, "ACME");
            item.Add(0x0029, 0x1010, "LO", "inner");
            DicomDataSetCollection sq = new DicomDataSetCollection();
            sq.Add(item);
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.ConceptNameCodeSequence, sq);
            ds.Add(0x0029, 0x0010, "ACME");
            ds.Add(0x0029, 0x1010, "LO", "outer");

            DicomDataSet clone = (DicomDataSet)ds.Clone(true);
            clone.RemovePrivateAttributes(true);

            DicomDataSet cloneItem = ((DicomDataSetCollection)clone[Keyword.ConceptNameCodeSequence].Value)[0];
            Assert.False(clone[0x0029, 0x1010].Exists);
            Assert.False(cloneItem[0x0029, 0x1010].Exists);
            Assert.Equal("C1", cloneItem[Keyword.CodeValue].Value);
            Assert.True(item[0x0029, 0x1010].Exists);
            string found = null;
            ds.ForEachAttribute(p => { if (p.TargetAttribute.Keyword == "CodeValue") found = string.Join(",", p.ParentSequenceItems); });
            Assert.Equal("1", found);
        }

        [Fact]
        public void ValidationReportsMalformedValues()
        {
            string path = Dcmtk.FromDump("(0008,0020) DA [20201345]\n(0010,0010) PN [Doe^John]\n(0028,0030) DS [1\\2\\3]\n", "+te");
            DicomDataSet ds = Part10.Read(path);

            Assert.Equal(new[] { "StudyDate", "PixelSpacing" }, ds.ValidateAll(ValidationOptions.Basic).Select(e => e.Attribute.Keyword));
            ds.ValidationTypes = ValidationTypes.Basic;
            Assert.Throws<DicomValidationException>(() => ds.Validate());
            Assert.Empty(Synthetic.Image().ValidateAll(ValidationOptions.Basic));
        }

        [Fact]
        public void ValidationPathRunsFromTheOuterSequenceToTheAttribute()
        {
            string path = Dcmtk.FromDump("(0008,1115) SQ (Sequence with undefined length)\n(fffe,e000) na (Item with undefined length)\n(0008,1140) SQ (Sequence with undefined length)\n(fffe,e000) na (Item with undefined length)\n(0008,0020) DA [20201345]\n(fffe,e00d) na\n(fffe,e0dd) na\n(fffe,e00d) na\n(fffe,e0dd) na\n", "+te");

            DicomValidationException error = Assert.Single(Part10.Read(path).ValidateAll(ValidationOptions.Basic));

            Assert.Equal(new[] { "ReferencedSeriesSequence", "ReferencedImageSequence", "StudyDate" }, error.Path.Select(l => l.Attribute.Keyword));
        }

        [Fact]
        public void AddToDirectoryRecordsAreListedByDcmdump()
        {
            DicomDataSet dir = new DicomDataSet();
            for (int i = 0; i < 3; i++)
            {
                DicomImage image = new DicomImage(Synthetic.Image(16, 16, i, i < 2 ? "1.2.3.1" : "1.2.3.2", i < 2 ? "1.2.3.1.1" : "1.2.3.2.1"));
                // A path that fails the file ID pattern leaves no record behind for the retry.
                if (i == 0)
                    Assert.Throws<DicomException>(() => dir.AddToDirectory(image, "img0.dcm", "1.2.840.10008.1.2.1", 8));
                DicomDataSetCollection records = dir.AddToDirectory(image, "IMG" + i, "1.2.840.10008.1.2.1", 8);
                Assert.Equal(4, records.Count);
            }
            string path = Path.Combine(Dcmtk.TempDir(), "DICOMDIR");
            File.WriteAllBytes(path, Part10.Write(dir));

            string dump = Peer.Dump(path);
            Assert.Equal(new[] { 1, 2, 2, 3 }, new[] { "PATIENT", "STUDY", "SERIES", "IMAGE" }.Select(t => dump.Split('\n').Count(l => l.Contains("\"Directory Record\" " + t + " "))));
            Assert.Contains("refFileID=\"IMG2\"", dump);
            Assert.Contains("IconImageSequence", dump);
        }

        [Fact]
        public void KeyObjectSelectionReferencesEachInstance()
        {
            DicomDataSetCollection images = new DicomDataSetCollection();
            images.Add(Synthetic.Image());
            images.Add(Synthetic.Image(seed: 1));

            DicomDataSet kos = Part10.Read(Part10.Write(images.MakeKOS("1.2.3.77", "AET")));

            Assert.Equal("KO", kos[Keyword.Modality].Value);
            DicomDataSet series = ((DicomDataSetCollection)((DicomDataSetCollection)kos[Keyword.CurrentRequestedProcedureEvidenceSequence].Value)[0][Keyword.ReferencedSeriesSequence].Value)[0];
            Assert.Equal(images.Select(i => i.InstanceUID), ((DicomDataSetCollection)series[Keyword.ReferencedSOPSequence].Value).Select(s => (string)s[Keyword.ReferencedSOPInstanceUID].Value));
        }

        [Fact]
        public void EnhancedMultiFrameSplitsBackIntoFrames()
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int i = 0; i < 3; i++)
                images.Add(new DicomImage(Synthetic.Image(3, 4, 10 * i)));

            DicomDataSet multi = Part10.Read(Part10.Write(images.MakeEnhancedMultiFrame(false).DataSet));
            DicomDataSet frame = multi.FrameSubSet(new uint[] { 2 });

            Assert.Equal(3, multi.FrameCount);
            Assert.Equal("20", ((string[])multi.FindAttribute(Keyword.PlanePositionSequence, Keyword.ImagePositionPatient, 3).Value)[2]);
            Assert.Equal(1, frame.FrameCount);
            Assert.Equal("10", ((string[])frame.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionSequence, 1, Keyword.ImagePositionPatient).Value)[2]);
            AssertPixels(frame, 0, 10);
            Assert.NotEqual(multi.InstanceUID, frame.InstanceUID);
        }

        [Fact]
        public void EnhancedMultiFrameOfAnotherModalityKeepsAttributesOfCtOnlyGroups()
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int i = 0; i < 2; i++)
            {
                DicomDataSet ds = Synthetic.Image(3, 4, 10 * i);
                ds.Add(Keyword.Modality, "XA");
                ds.Add(Keyword.KVP, "80");
                images.Add(new DicomImage(ds));
            }

            DicomDataSet multi = images.MakeEnhancedMultiFrame(false).DataSet;

            Assert.Equal("80", multi[Keyword.KVP].Value);
            Assert.False(multi[Keyword.PixelSpacing].Exists);
        }

        [Fact]
        public void EncryptedFileDecryptsOnlyWithPassword()
        {
            MemoryStream ms = new MemoryStream();
            Stream cipher = EnvelopeCipher.EncryptWithPassword(ms, "secret");
            Part10.WriteTo(cipher, Synthetic.Image());
            cipher.Close();
            byte[] encrypted = ms.ToArray();

            Assert.Equal("Test^Patient", Part10.Read(EnvelopeCipher.EncryptToPasswordStream(new MemoryStream(encrypted), "secret"))[Keyword.PatientName].Value);
            Assert.ThrowsAny<Exception>(() => Part10.Read(EnvelopeCipher.EncryptToPasswordStream(new MemoryStream(encrypted), "wrong")));

            string dir = Dcmtk.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "plain.dcm"), Part10.Write(Synthetic.Image()));
            DicomGlobal.Encrypt(Path.Combine(dir, "plain.dcm"), Path.Combine(dir, "enc"), "pw");
            DicomGlobal.Decrypt(Path.Combine(dir, "enc"), Path.Combine(dir, "dec.dcm"), "pw");
            Assert.True(DicomGlobal.IsEncrypted(Path.Combine(dir, "enc")));
            Assert.False(DicomGlobal.IsEncrypted(Path.Combine(dir, "dec.dcm")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "plain.dcm")), File.ReadAllBytes(Path.Combine(dir, "dec.dcm")));
        }

        [Fact]
        public void NativePixelDataIsOneTileFragmentAtTheValueDcmdumpWrites()
        {
            string path = Dcmtk.FromDump("(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.3.9]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 4\n"
                + "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n(7fe0,0010) OB 11\\22\\33\\44\\55\\66\\77\\88\n", "+te");
            string dir = Dcmtk.TempDir();
            int exitCode;
            Peer.Run("dcmdump", "+W \"" + dir + "\" \"" + path + "\"", out exitCode);
            byte[] value = File.ReadAllBytes(Directory.GetFiles(dir, "*.raw").Single());

            IList<WsiTile> tiles;
            // What GenerateWsiTileOffsets does for native pixel data after the Read check in ReadDataSet.
            using (FileStream stream = File.OpenRead(path))
            {
                StreamSourceEntry reader = new StreamSourceEntry(stream, false, ScanMode.Default, true, null, 0L)
                {
                    ReadOptionsCache = new ReadBehaviours { IgnorePrivateSequences = true, DelayedSequenceLoad = true, DontReadPixels = true }
                };
                reader.ReadFrom(new DicomDataSet(), ScanMode.Default);
                stream.Position = reader.offset;
                tiles = (IList<WsiTile>)typeof(DicomGlobal).GetMethod("ReadSingleFragmentTile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { stream, 0L });
            }

            WsiTileFragment fragment = tiles.Single().Fragments.Single();
            Assert.Equal((uint)value.Length, fragment.Length);
            Assert.Equal(value, File.ReadAllBytes(path).Skip((int)fragment.Offset).Take(value.Length));
        }

        [Fact]
        public void TruncatedFileRaisesEndOfFile()
        {
            byte[] file = Part10.Write(Synthetic.Image());

            DicomException ex = Assert.Throws<DicomException>(() => Part10.Read(file.Take(file.Length - 10).ToArray()));
            Assert.Equal(58, ex.Code);
        }

        [Fact]
        public void DeflatedSourceReadReportsOnlyTheBytesLeft()
        {
            // The stream a deflated data set is inflated from, with 3 bytes left and 8 asked for.
            StreamSourceEntry reader = new StreamSourceEntry(new MemoryStream(new byte[] { 1, 2, 3 }), false, ScanMode.Default, true, null, 0L);
            Assert.Equal(3, new AssociationStream(reader, ScanMode.Default).Read(new byte[8], 0, 8));
        }

        [Fact]
        public void WriteRejectsInvalidTransferSyntax()
        {
            DicomException ex = Assert.Throws<DicomException>(() => Synthetic.Image().Write(new MemoryStream(), "1.2.abc"));
            Assert.Equal(529, ex.Code);
        }

        [Fact]
        public void BgrDataSetWithoutPixelDataConvertsToAnotherSyntax()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.PhotometricInterpretation, "BGR");
            // As a codec's state is left by an earlier data set that did carry pixel data.
            CodecState state = new CodecState { TargetTransferSyntax = "1.2.840.10008.1.2.1", SourceTransferSyntax = "1.2.840.10008.1.2" };

            DicomDataSet copy = ds.CompressPixelData(state);

            Assert.False(copy[Keyword.PixelData].Exists);
        }

        [Fact]
        public void SimplifyOverlaysLeavesADataSetWithoutPixelDataAsItIs()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.PatientName, "Doe^John");

            ds.SimplifyOverlays();

            Assert.Equal("Doe^John", ds[Keyword.PatientName].Value);
        }

        [Fact]
        public void MultiValuedDateWithAnEmptyPartReadsItsDates()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.CalibrationDate, "20200101\\");

            Assert.Equal(new[] { new DateTime(2020, 1, 1), default(DateTime) }, ds[Keyword.CalibrationDate].Value);
        }

        [Fact]
        public void SingleValuedElementsTakeArraysOfItemsAndOfBytes()
        {
            DicomDataSet first = new DicomDataSet(), second = new DicomDataSet();
            first.Add(Keyword.SeriesInstanceUID, "1.2.3.1");
            second.Add(Keyword.SeriesInstanceUID, "1.2.3.2");
            DicomDataSet ds = new DicomDataSet(ValidationTypes.None);

            ds.Add(Keyword.ReferencedSeriesSequence, new[] { first, second });
            ds.Add(Keyword.Rows, new byte[] { 2, 1 });

            Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, ((IEnumerable<DicomDataSet>)ds[Keyword.ReferencedSeriesSequence].Value).Select(item => item[Keyword.SeriesInstanceUID].Value));
            Assert.Equal(0x0102, Convert.ToInt32(ds[Keyword.Rows].Value));
        }
    }
}
