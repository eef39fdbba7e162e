using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo.Stubs;
using WelroVo.Tests.Codecs;
using Xunit;

namespace WelroVo.Tests.Licensing
{
    // No licence is installed: every check must refuse. The licence server is the stand-in.
    public class LicenceTests
    {
        private static LicenseServerStandIn StartServer()
        {
            // Points the library at the local server before each test.
            LicenseServerStandIn server = new LicenseServerStandIn();
            DicomLicense.LicenseServer = server.Url;
            DicomLicense.LicenseServerCount = 0;
            return server;
        }

        [Fact]
        public void GuardedCallsWithoutLicenceFailWith599()
        {
            DicomGlobal.SetRegWord("SuppressLicenceExceptionGUI", 1);

            // Both a read of 256 zero bytes and a listen on port 0 must be refused with code 599.
            DicomException read = Assert.Throws<DicomException>(() => new DicomDataSet().Read(new MemoryStream(new byte[256])));
            DicomException listen = Assert.Throws<DicomException>(() => new DicomServer().Listen(0));

            Assert.Equal(599, read.Code);
            Assert.Equal(599, listen.Code);
        }

        [Fact]
        public void DialogOnlineActivationReachesServerAndReportsRefusal()
        {
            using (LicenseServerStandIn server = StartServer())
            using (Timer timer = new Timer { Interval = 100 })
            {
                LicenseDialog dialog = DicomLicense.Dialog;
                string caption = null;
                int ticks = 0;
                // Every 100 ms, closes any activation message box other than the dialog and keeps
                // its caption; after 600 ticks, about a minute, it closes the dialog so the test
                // cannot hang.
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != dialog && f.Text.StartsWith("License Activation")).ToArray())
                    {
                        caption = form.Text;
                        form.Close();
                    }
                    if (++ticks > 600) dialog.Close();
                };
                // Once shown, the dialog activates on-line against the server and is then
                // cancelled.
                dialog.Shown += (s, e) =>
                {
                    dialog.AuthorisationString.Text = "TEST-AUTH-0001";
                    dialog.ActivateOnLine.PerformClick();
                    dialog.Cancel.PerformClick();
                };
                timer.Start();
                dialog.ShowActivation(true);

                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                Assert.Equal("License Activation Error", caption);
                // Exactly one request reached the server and no licence was kept.
                Assert.Equal(1, server.Requests);
                Assert.Null(dialog.activatedLicense);
            }
        }

        [Fact]
        public void ActivateOnLineIsRefusedByServer()
        {
            using (StartServer())
            {
                string result;
                // A refused activation returns null and puts the server's refusal in the result
                // text.
                Assert.Null(DicomLicense.ActivateOnLine("TEST-AUTH-0002", "customer", "site", out result));
                Assert.Contains(LicenseServerStandIn.Refusal, result);
                Assert.Null(DicomLicense.CurrentLicense);
            }
        }

        // A program whose WelroVo.Activation asks to activate on-line: start-up reads the file in
        // DicomGlobal's static constructor while warm-up threads ask for the machine IDs.
        [Fact]
        public void StartUpWithActivationFileIsRefusedAndFinishes()
        {
            using (LicenseServerStandIn server = new LicenseServerStandIn())
            {
                string dir = CodecTests.TempDir();
                // The child runs from a copy of the library and program files, beside its own
                // config and activation files.
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(DicomGlobal).Assembly.Location)).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(dir, "WelroVo.Config"), "DicomLicense.LicenseServer = \"" + server.Url + "\"\nDicomLicense.LicenseServerCount = 0\n");
                File.WriteAllText(Path.Combine(dir, "WelroVo.Activation"), "ActivateOnLine TRY-AUTH-0009, \"Try Customer\", try@example.invalid\n");
                File.WriteAllText(Path.Combine(dir, "Start.cs"), "class Start { static void Main() { using (var form = new TestApplication.Form1()) { form.Show(); System.Console.WriteLine(WelroVo.DicomLicense.CurrentLicense == null ? \"no licence\" : \"licensed\"); } } }");
                CodecTests.Tool("mcs", "-r:TestApplication.exe -r:WelroVo.dll -r:System.Windows.Forms.dll Start.cs", dir);
                // The child's first line of output says whether a licence was installed.
                using (Process child = Process.Start(new ProcessStartInfo("mono", "Start.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    Task<string> report = child.StandardOutput.ReadLineAsync();
                    // Waits up to 60 seconds; a child still running is killed so the directory can
                    // be deleted.
                    bool started = report.Wait(60000);
                    if (!child.HasExited) child.Kill();
                    child.WaitForExit();
                    // The directory is removed before the assertions, so a failure does not leave
                    // it behind.
                    Directory.Delete(dir, true);
                    Assert.True(started, "start-up did not finish");
                    Assert.Equal("no licence", report.Result);
                    // The activation file caused exactly one request.
                    Assert.Equal(1, server.Requests);
                }
            }
        }

        [Fact]
        public void MadeUpOfflineTokenIsRefused()
        {
            string result;
            // A made-up off-line token is refused with code 599 and installs nothing.
            DicomException refused = Assert.Throws<DicomException>(() => DicomLicense.ActivateOffLine("TEST-AUTH-0003", "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", out result));
            Assert.Equal(599, refused.Code);
            Assert.Null(DicomLicense.CurrentLicense);
        }

        [Fact]
        public void StoredTokenThatDoesNotVerifyIsNotInstalledAndIsDeleted()
        {
            const string controlKey = @"SOFTWARE\ValreTix Ltd\Licenses\Control";
            // Stores a token that does not verify under the licences' control key.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(controlKey))
                key.SetValue("0123456789ABCDEF0123456789ABCDEF01234567", "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");

            // It is not listed as installed, and deleting all licences removes it from the key.
            Assert.Empty(DicomLicense.InstalledLicenses);
            DicomLicense.DeleteAllLicenses();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(controlKey))
                Assert.Empty(key.GetValueNames());
        }

        [Fact]
        public void MachineIdIsStable()
        {
            // Two reads of the machine ID must agree.
            Assert.Equal(DicomLicense.MachineID, DicomLicense.MachineID);
        }
    }
}
