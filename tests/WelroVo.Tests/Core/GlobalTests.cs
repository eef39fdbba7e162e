using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Delegates;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Core
{
    // Logging, settings, the data dictionary at run time, UIDs.
    public class GlobalTests
    {
        [Fact]
        public void LogFileTakesOnlyTheLevelsOfItsLevel()
        {
            string dir = Dcmtk.TempDir();
            // The unique id keeps lines from other tests in the same process from matching.
            string id = Guid.NewGuid().ToString("N");

            DicomGlobal.LogToFile(dir, (int)(LogLevel.L_ERROR | LogLevel.L_WARN));
            Logger.LogMessage(null, LogLevel.L_WARN, "warn " + id);
            DicomGlobal.Log("log " + id);
            DicomGlobal.LogToFileStop();

            string text = File.ReadAllText(Directory.GetFiles(dir, "DO.Net.*.log").Single());
            // The file records its mask: L_ERROR | L_WARN gives 0x00000003.
            Assert.Contains("LogLevel: 0x00000003", text);
            Assert.Contains("warn " + id, text);
            // DicomGlobal.Log falls outside the mask, so its line is not written.
            Assert.DoesNotContain("log " + id, text);
        }

        [Fact]
        public void LogEventRaisedForLevelsOfEventLogLevel()
        {
            string id = Guid.NewGuid().ToString("N");
            ConcurrentBag<string> seen = new ConcurrentBag<string>();
            LogHandler handler = e => { if (e.Text.EndsWith(id)) seen.Add(e.Level + " " + e.Text); };
            // EventLogLevel is global, so it is put back after the test.
            LogLevel before = DicomGlobal.EventLogLevel;
            DicomGlobal.EventLogLevel = LogLevel.L_WARN;
            DicomGlobal.LogEvent += handler;
            try
            {
                Logger.LogMessage(null, LogLevel.L_WARN, "warn " + id);
                DicomGlobal.Log("log " + id);
            }
            finally
            {
                DicomGlobal.LogEvent -= handler;
                DicomGlobal.EventLogLevel = before;
            }
            // Only the warning is raised; DicomGlobal.Log falls outside L_WARN.
            Assert.Equal(new[] { "2 warn " + id }, seen);
        }

        [Fact]
        public void ConfigFileSettingsAreReadAtStartUp()
        {
            // tests/WelroVo.Tests/WelroVo.Config sits beside WelroVo.dll (xunit.runner.json turns shadow copying off).
            Assert.Equal(42, DicomGlobal.GetRegWord("coretestword", 0));
            Assert.Equal("read from WelroVo.Config", DicomGlobal.GetRegString("CoreTest\\String"));
            // A key missing from the config returns the given default.
            Assert.Equal(7, DicomGlobal.GetRegWord("CoreTestAbsent", 7));
        }

        [Fact]
        public void PrivateTagAddedToDictionaryIsNamedWhenRead()
        {
            DicomGlobal.AddPrivateDictionaryElement(0x0029, 0x10, "CORETEST PRIVATE", "DS", "2", "CoreTestValue");
            string path = Dcmtk.FromDump("(0029,0010) LO [CORETEST PRIVATE]\n(0029,0011) LO [OTHER CREATOR]\n(0029,1010) DS [2.5\\3.5]\n(0029,1110) DS [9]\n", "+ti");

            DicomDataSet ds = Part10.Read(path);

            Assert.Equal("DS", ds[0x0029, 0x1010].VR);
            Assert.Equal("CoreTestValue", ds[0x0029, 0x1010].Description);
            Assert.Equal(new[] { "2.5", "3.5" }, ds[0x0029, 0x1010].Value);
            // (0029,1110) lies in block 11, owned by OTHER CREATOR, so the CORETEST PRIVATE entry
            // does not apply and it reads as UN.
            Assert.Equal("UN", ds[0x0029, 0x1110].VR);
        }

        [Fact]
        public void DictionaryFoldsRepeatingGroupsAndNamesUnknownTags()
        {
            DicomGlobal.AddDictionaryElement(0x0100, 0x0001, "LO", "1", "CoreTestFirst");
            // Adding the same tag twice keeps the later entry: SH and CoreTestSecond.
            DicomGlobal.AddDictionaryElement(0x0100, 0x0001, "SH", "1", "CoreTestSecond");

            // Group 6002 is folded onto the repeating 60xx overlay entries.
            Assert.Equal(new[] { "OW", "OverlayData" }, new[] { CDataDict.FindVR(0x6002, 0x3000, null).ToString(), CDataDict.FindDescription(0x6002, 0x3000, null) });
            // Group length (0011,0000) is UL, a private creator is LO, and an unknown tag is UN.
            Assert.Equal(new[] { "UL", "LO", "UN", "SH" }, new[] { CDataDict.FindVR(0x0011, 0, null), CDataDict.FindVR(0x0011, 0x10, null), CDataDict.FindVR(0x0012, 0x99, null), CDataDict.FindVR(0x0100, 1, null) }.Select(v => v.ToString()));
            Assert.Equal("CoreTestSecond", CDataDict.FindDescription(0x0100, 1, null));
            Assert.Equal("1-n", CDataDict.FindVM(Keyword.OtherPatientIDs, null));
        }

        [Fact]
        public void ThousandNewUidsAreDistinctAndValid()
        {
            ConcurrentBag<string> uids = new ConcurrentBag<string>();
            // The UIDs are made in parallel to test uniqueness under concurrency.
            Parallel.For(0, 1000, i => uids.Add(DicomGlobal.NewUID()));

            Assert.Equal(1000, uids.Distinct().Count());
            Assert.All(uids, u =>
            {
                Assert.True(u.Length <= 64);
                // UIDs are at most 64 characters, and no component has a leading zero.
                Assert.Matches(new Regex(@"^1\.2\.826\.0\.1\.3680043\.(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))*$"), u);
            });
        }

        [Fact]
        public void UidsCarryTheirDescriptions()
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.SOPClassUID, (string)DicomUIDs.SOPClasses.CT);

            Assert.Equal("CT Image Storage", DicomUIDs.SOPClasses.CT.Description);
            // ToString follows the UID with its short name in brackets.
            Assert.Equal("1.2.840.10008.5.1.4.1.1.2 (CT)", ds[Keyword.SOPClassUID].ToString());
        }

        [Fact]
        public void RtImageIsAcceptedWithTheCompressedSyntaxesOfAnImage()
        {
            Assert.Contains((string)DicomUIDs.TransferSyntaxes.JPEGLossless,
                AssociationHandler.GetAcceptedTransferSyntaxes(UidString.FromString((string)DicomUIDs.SOPClasses.RT), UidString.FromString("")));
        }
    }
}
