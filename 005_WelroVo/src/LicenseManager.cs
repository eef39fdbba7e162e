/*
 * Decides at startup whether the library may run under the current license, returning the licensed
 * function flags or throwing a DicomException. CheckLicense reads the current license, may show a
 * reminder or expiry dialog through ShowLicenseDialog, and loops back to re-read the license
 * whenever a dialog returns a newly activated one. Reminder frequency comes from per-mode
 * timestamps kept under one current-user registry key by SaveLastRun and GetLastRun. Each
 * timestamp is stored with a SHA-1 digest so that GetLastRun accepts it only when the two match.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Text.RegularExpressions;
using System.Threading;

internal class LicenseManager
{
    private const string dateFormat = "ssyyyymmddHHMM";
    private static string errorMessage = "";

    internal static RegistryKey OpenLicenseRegistry()
    {
        // CreateSubKey opens the key or creates it if it is absent, so a first run still gets a
        // usable key; only a null result is treated as an error.
        RegistryKey lk = Registry.CurrentUser.CreateSubKey(@"Software\ValreTix\Licenses");
        if (lk == null)
            throw new DicomException(DError.RegistryKey);
        return lk;
    }

    #region license check

    /// <summary>
    /// Each pass re-reads DicomLicense.CurrentLicense, so an activation made inside a dialog takes
    /// effect on the next pass without a restart.
    /// </summary>
    internal static LicensedFunctions CheckLicense(bool okToShowForm)
    {
        LicenseTypes ltip;
        LicensedFunctions fncs;
        LicenseState tok;
        DateTime exp, nbf;

        while (true)
        {
            // look for new license

            DicomLicense license = DicomLicense.CurrentLicense;
            if (license == null)
                throw new DicomException(DError.NoLicense, "No WelroVo License found");

            license.Fetch(out ltip, out fncs, out nbf, out exp, out tok);
            TimeSpan ts = exp - DateTime.Now;
            // The cast truncates toward zero: 10.7 days left gives 10, and half a day past expiry
            // gives 0, not -1.
            int remainingDays = (int)ts.TotalDays;

            // Only the two product bits are compared: neither set passes, only the WelroVo bit set
            // passes, and any combination that includes the ActiveX bit throws.
            LicensedFunctions productBits = fncs & (LicensedFunctions.WelroVo | LicensedFunctions.WelroVoActiveX);
            if (productBits != 0 && productBits != LicensedFunctions.WelroVo)
                throw new DicomException(DError.NoLicense, "This license is not for WelroVo.NET");

            // Passing okToShowForm as false skips every reminder, but the expiry and not-yet-valid
            // checks below still apply.
            if (okToShowForm && tok != LicenseState.Suppressed)
            {
                DicomLicense activated;
                switch (ltip)
                {
                    case LicenseTypes.Developer:
                        DateTime lastRun = GetLastRun("developer");
                        LogWriter.LogMessage(null, LogLevel.L_LOG, "Last Developer Run: " + lastRun);
                        // A missing or rejected timestamp reads as DateTime.MinValue, so the
                        // reminder appears on a first run and otherwise at most once every ten
                        // days, unless the registry word forces it.
                        if (DateTime.Now > lastRun + TimeSpan.FromDays(10) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0)
                        {
                            activated = ShowLicenseDialog("This copy of XXX is licensed for development and demonstration purposes only.",
                              "It is not for use in a clinical or other production environment.  If this message appears in such a clinical environment, please contact ValreTix (support@vendor.example) to arrange licensing.", false, true, out errorMessage);
                            LogWriter.LogMessage(null, LogLevel.L_LOG, "Dialog result = " + errorMessage);
                            // The timestamp is saved before the result is checked, so the ten-day
                            // interval restarts even if an activation follows.
                            SaveLastRun("developer", DateTime.Now);
                            if (activated != null)
                                continue;
                            if (!string.IsNullOrEmpty(errorMessage))
                                throw new DicomException(DError.NoLicense, errorMessage);
                        }
                        break;
                    case LicenseTypes.Trial:
                        DateTime lastTrialRun = GetLastRun("evaluation");
                        // A trial that is already past expiry gets no reminder here, because the
                        // expiry check below handles it.
                        if (remainingDays >= 0 && (DateTime.Now > lastTrialRun + TimeSpan.FromDays(1) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0))
                        {
                            activated = ShowLicenseDialog("This copy of XXX is licensed for evaluation purposes only.",
                                string.Format("You have {0} days remaining", remainingDays), false, true, out errorMessage);
                            SaveLastRun("evaluation", DateTime.Now);
                            if (activated != null)
                                continue;
                            if (!string.IsNullOrEmpty(errorMessage))
                                throw new DicomException(DError.NoLicense, errorMessage);
                        }
                        break;
                    case LicenseTypes.Demo:
                        if (remainingDays >= 0)
                        {
                            if (ShowLicenseDialog("This copy of XXX is provided free for demonstration and testing purposes",
                                string.Format("You have {0} days remaining", remainingDays), false, false, out errorMessage) != null)
                                continue;
                            if (!string.IsNullOrEmpty(errorMessage))
                                throw new DicomException(DError.NoLicense, errorMessage);
                        }
                        break;
                    default:
                        if (remainingDays < DicomLicense.ExpiryWarningDays)
                        {
                            DateTime lastWarn = GetLastRun("Expiry");
                            if (DateTime.Now > lastWarn + TimeSpan.FromDays(1))
                            {
                                // The dialog result is ignored, so a license activated from this
                                // warning is only picked up on a later call.
                                ShowLicenseDialog("Please note that the license for XXX will expire soon.  You may wish to acquire and install a new license.",
                                    string.Format("You have {0} days remaining", remainingDays), false, true, out errorMessage);
                                SaveLastRun("Expiry", DateTime.Now);
                            }
                        }
                        break;
                }
            }

            if (DateTime.Now > exp)
            {
                // Because force is true, a null result always comes with a non-empty message, so
                // an expired license either loops with a new one or throws.
                if (ShowLicenseDialog("The XXX license for this machine has expired",
                    "", true, false, out errorMessage) != null)
                    continue;
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    LogWriter.LogMessage(null, LogLevel.L_LOG, "License expired");
                    throw new DicomException(DError.NoLicense, errorMessage);
                }
            }

            if (DateTime.Now < nbf)
                throw new DicomException(DError.NoLicense, "License is not yet valid");

            // OK
            return fncs;
        }
    }

    internal static DicomLicense ShowLicenseDialog(string mainMsg, string supplMsg, bool force, bool informNoDialog, out string error)
    {
        // When informNoDialog is true, a fixed product name replaces XXX, while otherwise the
        // configurable DicomGlobal.ProductName is used.
        string product = informNoDialog ? "WelroVo" : DicomGlobal.ProductName;
        mainMsg = Regex.Replace(mainMsg, "XXX", product);
        supplMsg = Regex.Replace(supplMsg, "XXX", product);
        string full = mainMsg + "\r\n\r\n" + supplMsg;
        // With no interactive desktop, a modal dialog could not be answered, so the text goes to a
        // message box on a separate thread and null is returned at once.
        if (!SystemInformation.UserInteractive)
        {
            error = "";
            if (force)
            {
                error = full;
                full = full + "\r\nYou must install and activate a valid license using either a program with a GUI, or by using the Activate method";
            }
            MessageBoxPresenter presenter = new MessageBoxPresenter();
            Thread t = new Thread(new ThreadStart(presenter.ShowMessage));
            // MessageText must be set before t.Start so the new thread reads the finished text.
            presenter.MessageText = full;
            t.Start();
            return null;
        }

        // When informNoDialog is true, a fresh dialog is used; otherwise the shared
        // DicomLicense.Dialog is reused, which is why activatedLicense is cleared first.
        LicenseDialog dialog = informNoDialog ? new LicenseDialog() : DicomLicense.Dialog;
        dialog.activatedLicense = null;
        dialog.ShowActivation(false);
        dialog.Description.Text = full;
        dialog.ShowDialog();
        // An error is reported only when the caller marked the dialog as forced and the user
        // activated nothing.
        if (force && dialog.activatedLicense == null)
            error = mainMsg;
        else
            error = "";
        return dialog.activatedLicense;
    }

    #endregion

    #region hashing

    // hashing of last run time (obviously a hard hashing algorithm cannot be used here, since the validation has to be
    // performed on the client...
    internal static byte[] ComputeHash(string value)
    {
        // The same string always produces the same digest, which lets GetLastRun rebuild the
        // digest and compare it with the stored one.
        byte[] vals = Encoding.ASCII.GetBytes(value);
        return hashProvider.ComputeHash(vals);
    }
    #endregion
    #region last run time
    internal static DateTime GetLastRun(string mode)
    {
        try
        {
            string lastRunTime = OpenLicenseRegistry().GetValue(mode + "Time", "").ToString();
            byte[] hashValue = OpenLicenseRegistry().GetValue(mode + "Hash", "") as byte[];
            if (lastRunTime == "")
                return DateTime.MinValue;
            // The fixed suffix appended here must match the one in SaveLastRun exactly, or every
            // stored timestamp will be rejected.
            byte[] lastHash = ComputeHash(lastRunTime + "XYZ" + 0xF902);
            // A length mismatch or any differing byte makes the timestamp count as never recorded,
            // so the reminder is shown again.
            if (lastHash.Length != hashValue.Length)
                return DateTime.MinValue;
            for (int i = 0; i < lastHash.Length; i++)
            {
                if (lastHash[i] != hashValue[i])
                    return DateTime.MinValue;
            }
            return DateTime.ParseExact(lastRunTime, dateFormat, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }
        catch (Exception ex)
        {
            LogWriter.LogMessage(null, LogLevel.L_ERROR, "*** GetLastRun *** " + ex.Message);
            return DateTime.MinValue;
        }

    }
    internal static void SaveLastRun(string mode, DateTime dt)
    {
        try
        {
            // SaveLastRun lowercases the mode before building value names, but GetLastRun uses the
            // mode as passed, so both rely on the same registry value names.
            mode = mode.ToLower();
            String dateString = dt.ToString(dateFormat);
            OpenLicenseRegistry().SetValue(mode + "Time", dateString);
            OpenLicenseRegistry().SetValue(mode + "Hash", ComputeHash(dateString + "XYZ" + 0xF902));
        }
        catch (Exception ex)
        {
            LogWriter.LogMessage(null, LogLevel.L_ERROR, "*** SaveLastRun *** " + ex.Message);
        }
    }
    #endregion

    #region class variables

    /// <summary>
    /// This is one shared instance, used by every ComputeHash call.
    /// </summary>
    static SHA1CryptoServiceProvider hashProvider = new SHA1CryptoServiceProvider();
    #endregion
    #region warning messages
    private class MessageBoxPresenter
    {
        internal string MessageText;
        internal void ShowMessage()
        {
            // XXX is replaced a second time here, which covers text that still contains the
            // placeholder when it reaches the presenter.
            ArrayFactory.ShowMessageBox(Regex.Replace(MessageText, "XXX", DicomGlobal.ProductName), "WelroVo licensing", MessageBoxIcon.Exclamation);
        }
    }
    #endregion
}
