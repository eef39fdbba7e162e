/*
 * Decides which licensed functions the current WelroVo license grants, enforcing its timing rules
 * before returning them. CheckLicense reads the license details, rejects licenses for the wrong
 * platform, shows reminder dialogs by license type, and handles expired and not-yet-valid dates.
 * Whenever a dialog yields a new license, the loop starts over. ShowLicenseDialog shows either a
 * modal license dialog or, when there is no interactive session, a message box on a background
 * thread. GetLastRun and SaveLastRun keep per-reminder timestamps under the current user's license
 * registry key, each paired with a SHA-1 hash so that altered times read back as never run.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class LicenseChecker2
{
    #region Constants

    /// <summary>
    /// Pattern used both to write and to parse the stored reminder times, so GetLastRun reads back
    /// exactly what SaveLastRun wrote, to the second.
    /// </summary>
    private const string dates = "ssyyyymmddHHMM";

    #endregion

    /// <summary>
    /// Receives the out message from each ShowLicenseDialog call. A non-empty value after a dialog
    /// makes CheckLicense throw it.
    /// </summary>
    private static string lastMessage = "";
    /// <summary>
    /// One shared SHA-1 instance backs every ComputeHash call.
    /// </summary>
    private static SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider();

    // Convenience functions

    internal static RegistryKey OpenLicenseKey()
    {
        // CreateSubKey opens the key if it exists or creates it, with write access, under
        // HKEY_CURRENT_USER.
        RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ValreTix\Licenses");

        if (key == null)
            throw new DicomException(DicomError.LICENSE_CAN_NOT_WRITE);

        return key;
    }

    internal static LicensedFunctions CheckLicense(bool showReminders)
    {
        LicenseTypes type;
        LicensedFunctions lics;
        DateTime created, valid;
        LicenseDetails magic;

        // Each pass re-reads the current license, so a license returned by a dialog is checked
        // from the start on the next pass.
        while (true)
        {
            DicomLicense current = DicomLicense.CurrentLicense;
            bool forceDialog = DicomGlobal.GetRegWord("ForceDODialog", 1) > 0;
            if (current == null)
                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, "No WelroVo License found");

            current.ReadDetails(out type, out lics, out created, out valid, out magic);
            TimeSpan remaining = valid - DateTime.Now;
            // The cast truncates toward zero. For example, 2.7 days left gives 2, and a license
            // that expired half a day ago gives 0, which still passes the non-negative Trial and
            // Demo checks.
            int daysLeft = (int)remaining.TotalDays;

            // Only the DotNet and COM bits matter here. Neither bit set, or DotNet alone, passes;
            // COM alone or both bits set is rejected.
            LicensedFunctions platform = lics & (LicensedFunctions.DotNet | LicensedFunctions.COM);
            if (platform != 0 && platform != LicensedFunctions.DotNet)
                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, "This license is not for WelroVo.NET");

            if (showReminders && magic != LicenseDetails.Silent)
            {
                switch (type)
                {
                    case LicenseTypes.Developer:
                        DateTime lastDeveloperRun = GetLastRun("developer");
                        Logger.Log(null, LogLevel.L_LOG, "Last Developer Run: " + lastDeveloperRun.ToString());
                        // The developer reminder appears at most once every 10 days unless
                        // ShowNagEveryTime is set. For example, a last run 3 days ago skips it.
                        if (DateTime.Now > lastDeveloperRun + TimeSpan.FromDays(10d) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0)
                        {
                            DicomLicense developerLicense = ShowLicenseDialog(
                                "This copy of XXX is licensed for development and demonstration purposes only.",
                                "It is not for use in a clinical or other production environment.  If this message appears in such a clinical environment, please contact ValreTix (support@valretix.example) to arrange licensing.",
                                false, true, out lastMessage);
                            Logger.Log(null, LogLevel.L_LOG, "Dialog result = " + lastMessage);
                            // Stored whatever the dialog outcome, which starts the next 10-day
                            // interval.
                            SaveLastRun("developer", DateTime.Now);
                            if (developerLicense != null)
                                continue;
                            if (lastMessage != null && lastMessage != "")
                                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, lastMessage);
                        }
                        break;

                    case LicenseTypes.Trial:
                        DateTime lastEvaluationRun = GetLastRun("evaluation");
                        // Evaluation reminders appear at most daily and stop once daysLeft goes
                        // negative; the expiry check below then takes over.
                        if (daysLeft >= 0 && (DateTime.Now > lastEvaluationRun + TimeSpan.FromDays(1d) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0))
                        {
                            DicomLicense evaluationLicense = ShowLicenseDialog(
                                "This copy of XXX is licensed for evaluation purposes only.",
                                string.Format("You have {0} days remaining", daysLeft),
                                false, forceDialog, out lastMessage);
                            SaveLastRun("evaluation", DateTime.Now);
                            if (evaluationLicense != null)
                                continue;
                            if (lastMessage != null && lastMessage != "")
                                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, lastMessage);
                        }
                        break;

                    case LicenseTypes.Demo:
                        // Demo licenses show a reminder on every call with reminders on, with no
                        // stored last-run time.
                        if (daysLeft >= 0)
                        {
                            if (ShowLicenseDialog(
                                "This copy of XXX is provided free for demonstration and testing purposes",
                                string.Format("You have {0} days remaining", daysLeft),
                                false, forceDialog, out lastMessage) != null)
                                continue;
                            if (lastMessage != null && lastMessage != "")
                                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, lastMessage);
                        }
                        break;

                    default:
                        // Any other license type gets a once-a-day warning when fewer than
                        // ExpiryWarningDays remain. Its dialog result is ignored, so it neither
                        // loops nor throws.
                        if (daysLeft < DicomLicense.ExpiryWarningDays)
                        {
                            DateTime lastExpiryWarning = GetLastRun("Expiry");
                            if (DateTime.Now > lastExpiryWarning + TimeSpan.FromDays(1d))
                            {
                                ShowLicenseDialog(
                                    "Please note that the license for XXX will expire soon.  You may wish to acquire and install a new license.",
                                    string.Format("You have {0} days remaining", daysLeft),
                                    false, forceDialog, out lastMessage);
                                SaveLastRun("Expiry", DateTime.Now);
                            }
                        }
                        break;
                }
            }

            // Runs even when reminders are off or the license is Silent. Passing reportFailure as
            // true makes a dismissed dialog set lastMessage to the text, which is then thrown.
            if (DateTime.Now > valid)
            {
                if (ShowLicenseDialog("The XXX license for this machine has expired", "", true, forceDialog, out lastMessage) != null)
                    continue;
                if (lastMessage != null && lastMessage != "")
                {
                    Logger.Log(null, LogLevel.L_LOG, "License expired");
                    throw new DicomException(DicomError.LICENSE_ERROR_HEADER, lastMessage);
                }
            }

            // Checked after expiry, so a license with a future creation date is refused even
            // though its valid date has not passed.
            if (DateTime.Now < created)
                throw new DicomException(DicomError.LICENSE_ERROR_HEADER, "License is not yet valid");

            return lics;
        }
    }

    internal static DicomLicense ShowLicenseDialog(string text, string details, bool reportFailure, bool forceNewDialog, out string message)
    {
        // A forced dialog uses the fixed product name and a fresh dialog instead of the shared
        // one.
        string productName = forceNewDialog ? "WelroVo" : DicomGlobal.ProductName;
        // The pattern XXX contains no regex metacharacters, so this is a plain text substitution.
        text = Regex.Replace(text, "XXX", productName);
        details = Regex.Replace(details, "XXX", productName);
        string fullText = string.Concat(text, "\r\n\r\n", details);

        // This registry switch turns every dialog into an exception carrying the full text, before
        // any GUI or thread is used.
        if (DicomGlobal.GetRegWord("SuppressLicenceExceptionGUI", 0) > 0)
            throw new Exception(fullText);

        // Without an interactive session no modal dialog can be answered. The text goes to a
        // message box on its own thread and null returns at once, so CheckLicense never loops from
        // here.
        if (!SystemInformation.UserInteractive)
        {
            message = "";
            if (reportFailure)
            {
                message = fullText;
                fullText = string.Concat(fullText, "\r\nYou must install and activate a valid license using either a program with a GUI, or by using the Activate method");
            }

            ExpiryMessage expiryMessage = new ExpiryMessage();
            Thread thread = new Thread(new ThreadStart(expiryMessage.Show));
            // Set before Start so the new thread sees the text.
            expiryMessage.message = fullText;
            thread.Start();
            return null;
        }

        LicenseDialog dialog = forceNewDialog ? new LicenseDialog() : DicomLicense.Dialog;
        // Cleared so that a license left over from an earlier showing of the shared dialog is not
        // returned as a new one.
        dialog.License = null;
        dialog.ShowActivation(false);
        dialog.Description.Text = fullText;
        dialog.ShowDialog();

        // Only a failed dialog that the caller asked to report yields a message; a closed reminder
        // gives an empty one.
        if (reportFailure && dialog.License == null)
            message = text;
        else
            message = "";

        return dialog.License;
    }

    internal static byte[] ComputeHash(string text)
    {
        byte[] bytes;
        bytes = Encoding.ASCII.GetBytes(text);
        return hasher.ComputeHash(bytes);
    }

    internal static DateTime GetLastRun(string name)
    {
        try
        {
            string time;
            byte[] stored, computed;

            // Both reads fall back to empty defaults. An empty time means the reminder was never
            // recorded.
            time = OpenLicenseKey().GetValue(name + "Time", "").ToString();
            stored = OpenLicenseKey().GetValue(name + "Hash", "") as byte[];
            if (time == "")
                return DateTime.MinValue;

            int salt = 63778;
            // Rebuilt from the time text plus the same fixed suffix SaveLastRun uses, so any
            // change to the stored time makes the hashes differ.
            computed = ComputeHash(time + "XYZ" + salt.ToString());
            // A missing or non-binary hash leaves stored null, so this line throws and the catch
            // also returns MinValue.
            if (computed.Length != stored.Length) return DateTime.MinValue;
            for (int i = 0; i < computed.Length; ++i)
                if (computed[i] != stored[i]) return DateTime.MinValue;

            // InvariantInfo keeps parsing independent of the user's culture.
            return DateTime.ParseExact(time, dates, DateTimeFormatInfo.InvariantInfo);
        }
        catch (Exception ex)
        {
            // Any failure, including a corrupt time string, reads as never run, so the reminder
            // shows.
            Logger.Log(null, LogLevel.L_ERROR, "*** GetLastRun *** " + ex.Message);
            return DateTime.MinValue;
        }
    }

    internal static void SaveLastRun(string name, DateTime time)
    {
        try
        {
            // The name is lowercased before forming the Time and Hash value names.
            name = name.ToLower();
            string text = time.ToString(dates);
            OpenLicenseKey().SetValue(name + "Time", text);
            int salt = 63778;
            // Written after the time. A failure in between is only caught and logged.
            OpenLicenseKey().SetValue(name + "Hash", ComputeHash(text + "XYZ" + salt.ToString()));
        }
        catch (Exception ex)
        {
            Logger.Log(null, LogLevel.L_ERROR, "*** SaveLastRun *** " + ex.Message);
        }
    }

    private class ExpiryMessage
    {
        /// <summary>
        /// Set before the thread starts; Show reads it on that thread.
        /// </summary>
        internal string message;

        internal void Show()
        {
            // Replaces any remaining XXX with the configured product name before showing the box.
            DicomUtilities.ShowMessage(Regex.Replace(message, "XXX", DicomGlobal.ProductName), "WelroVo licensing", MessageBoxIcon.Exclamation);
        }
    }
}
