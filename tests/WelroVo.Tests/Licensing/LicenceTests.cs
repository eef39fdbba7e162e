using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo.Stubs;
using Xunit;

namespace WelroVo.Tests.Licensing
{
    // No licence is installed: every check must refuse. The licence server is the stand-in.
    public class LicenceTests
    {
        private static LicenseServerStandIn StartServer()
        {
            LicenseServerStandIn server = new LicenseServerStandIn();
            DicomLicense.LicenseServer = server.Url;
            DicomLicense.LicenseServerCount = 0;
            return server;
        }

        [Fact]
        public void GuardedCallsWithoutLicenceFailWith599()
        {
            DicomGlobal.SetRegWord("SuppressLicenceExceptionGUI", 1);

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
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != dialog && f.Text.StartsWith("License Activation")).ToArray())
                    {
                        caption = form.Text;
                        form.Close();
                    }
                    if (++ticks > 600) dialog.Close();
                };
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
                Assert.Null(DicomLicense.ActivateOnLine("TEST-AUTH-0002", "customer", "site", out result));
                Assert.Contains(LicenseServerStandIn.Refusal, result);
                Assert.Null(DicomLicense.CurrentLicense);
            }
        }

        [Fact]
        public void MadeUpOfflineTokenIsRefused()
        {
            string result;
            DicomException refused = Assert.Throws<DicomException>(() => DicomLicense.ActivateOffLine("TEST-AUTH-0003", "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", out result));
            Assert.Equal(599, refused.Code);
            Assert.Null(DicomLicense.CurrentLicense);
        }

        [Fact]
        public void StoredTokenThatDoesNotVerifyIsNotInstalledAndIsDeleted()
        {
            const string controlKey = @"SOFTWARE\ValreTix Ltd\Licenses\Control";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(controlKey))
                key.SetValue("0123456789ABCDEF0123456789ABCDEF01234567", "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");

            Assert.Empty(DicomLicense.InstalledLicenses);
            DicomLicense.DeleteAllLicenses();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(controlKey))
                Assert.Empty(key.GetValueNames());
        }

        [Fact]
        public void MachineIdIsStable()
        {
            Assert.Equal(DicomLicense.MachineID, DicomLicense.MachineID);
        }
    }
}
