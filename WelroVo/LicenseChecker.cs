/*
 * Decides whether the current license may be used and returns its licensed-function flags, showing
 * reminder or expiry dialogs along the way. CheckLicense reads the fields of
 * DicomLicense.CurrentLicense and rejects licenses with the ActiveX product bit. For each license
 * type it decides whether to show a dialog through ShowLicenseDialog, and any dialog that yields a
 * newly activated license makes the check start again. The time of each kind of reminder is kept
 * in the per-user registry through SaveLastRun and GetLastRun, as formatted text plus a SHA-1 of
 * it, so a missing or mismatched record reads as never shown.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo;
using System.Windows.Forms;
using System.Threading;
using WelroVo.Internal;

internal class LicenseChecker
{
    /// <summary>
    /// A .NET custom format giving seconds, four-digit year, minutes (mm), day, 24-hour hour and
    /// then month (MM); SaveLastRun and GetLastRun both use it, so the saved text always parses
    /// back.
    /// </summary>
    const string Format = "ssyyyymmddHHMM";

    /// <summary>
    /// Code thrown when the licenses registry key cannot be opened or created.
    /// </summary>
    const int NoLicenseCode = 496;
    /// <summary>
    /// Code used for every license refusal thrown by CheckLicense.
    /// </summary>
    const int LicenseStatusCode = 599;

    // Product bits of the licensed functions: the .NET toolkit and the ActiveX one.
    const LicensedFunctions DotNetProduct = (LicensedFunctions)0x1000;
    const LicensedFunctions ActiveXProduct = (LicensedFunctions)0x2000;

    /// <summary>
    /// Receives the out text of the ShowLicenseDialog calls in CheckLicense; a non-empty value
    /// after a dialog makes the check fail with that text.
    /// </summary>
    private static string Message = "";

    /// <summary>
    /// Opens the licenses key under HKEY_CURRENT_USER, creating it if absent; each call returns a
    /// fresh key object.
    /// </summary>
    internal static RegistryKey OpenLicenseRegistryKey()
    {
        RegistryKey reg_key = Registry.CurrentUser.CreateSubKey(@"Software\Medical Connections\Licenses");
        if(reg_key == null)
        {
            throw new DicomException(NoLicenseCode);
        }
        return reg_key;
    }

    /// <summary>
    /// Loops until a license passes or is refused: a dialog that returns an activated license ends
    /// the pass with continue, so the new CurrentLicense is read and checked from the start. With
    /// show_messages false no reminder appears, though the expiry dialog still can.
    /// </summary>
    internal static LicensedFunctions CheckLicense(bool show_messages)
    {
        while (true)
        {
            LicenseTypes lt;
            LicensedFunctions lf;
            LicenseDetails colour_space;
            DateTime issue_date;
            DateTime end_date;

            DicomLicense l = DicomLicense.CurrentLicense;

            if (l == null)
            {
                throw new DicomException(LicenseStatusCode, "No WelroVo License found");
            }

            l.ReadLicenseFields(out lt, out lf, out issue_date, out end_date, out colour_space);

            TimeSpan ts = end_date - DateTime.Now;

            // The cast truncates toward zero, so 0.9 days left gives 0 and so does half a day past
            // the end date; the Trial and Demo checks of days >= 0 therefore still remind for up
            // to a day after expiry.
            int days = (int)ts.TotalDays;

            // Only the .NET bit or neither of the two product bits is accepted; any value with
            // the ActiveX bit set is rejected.
            LicensedFunctions platform = lf & (DotNetProduct | ActiveXProduct);
            // Example: flags with only 0x1000 pass, flags with neither bit pass, and flags with
            // 0x2000 or 0x3000 throw.
            if (platform != 0 && platform != DotNetProduct)
            {
                throw new DicomException(LicenseStatusCode, "This license is not for WelroVo.NET");
            }

            // Licenses whose detail is Ram skip every reminder, but the expiry and issue-date
            // checks below still apply.
            if (show_messages && colour_space != LicenseDetails.Ram)
            {
                bool restart = false;

                switch (lt)
                {
                    case LicenseTypes.Developer:
                    {
                        DateTime last = GetLastRun("developer");

                        Logger.LogMessage(null, LogLevel.L_LOG, "Last Developer Run: " + last);

                        // A last run of MinValue, from a never-saved or unreadable record, is
                        // always more than 10 days ago, so the first run shows the notice.
                        if (DateTime.Now > last + TimeSpan.FromDays(10) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0)
                        {
                            DicomLicense result = ShowLicenseDialog(
                                "This copy of XXX is licensed for development and demonstration purposes only.",
                                "It is not for use in a clinical or other production environment.  If this message appears in such a clinical environment, please contact Example Imaging Ltd (support@imaging.example) to arrange licensing.",
                            false, true, out Message); Logger.LogMessage(null, LogLevel.L_LOG, "Dialog result = " + Message);

                            // Saved before the result is examined, so the next notice waits
                            // another 10 days even if this pass restarts or throws.
                            SaveLastRun("developer", DateTime.Now);

                            if (result != null)
                            {
                                restart = true;
                                break;
                            }

                            if (!string.IsNullOrEmpty(Message))
                            {
                                throw new DicomException(LicenseStatusCode, Message);
                            }
                        }
                        break;
                    }

                    case LicenseTypes.Trial:
                    {
                        DateTime last = GetLastRun("evaluation");

                        // Shown at most once a day unless the ShowNagEveryTime registry word is
                        // positive, and only while days is not negative.
                        if (days >= 0 && (DateTime.Now > last + TimeSpan.FromDays(1) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0))
                        {
                            DicomLicense result2 = ShowLicenseDialog(
                               "This copy of XXX is licensed for evaluation purposes only.",
                               string.Format("You have {0} days remaining", days),
                            false, true, out Message);

                            SaveLastRun("evaluation", DateTime.Now);

                            if (result2 != null)
                            {
                                restart = true;
                                break;
                            }

                            if (!string.IsNullOrEmpty(Message))
                            {
                                throw new DicomException(LicenseStatusCode, Message);
                            }
                        }
                        break;
                    }

                    case LicenseTypes.Demo:
                    {
                        // Demo licenses keep no last-run record, so this shows on every checked
                        // call while days is not negative; show_ok false selects the shared
                        // DicomLicense.Dialog.
                        if (days >= 0)
                        {
                            DicomLicense result3 = ShowLicenseDialog(
                                "This copy of XXX is provided free for demonstration and testing purposes",
                                string.Format("You have {0} days remaining", days),
                            false, false, out Message);

                            if (result3 != null)
                            {
                                restart = true;
                                break;
                            }

                            if (!string.IsNullOrEmpty(Message))
                            {
                                throw new DicomException(LicenseStatusCode, Message);
                            }
                        }
                        break;
                    }

                    default:
                    {
                        // Any other type gets only a once-a-day warning when fewer than
                        // ExpiryWarningDays days remain; the dialog's result is ignored.
                        if (days < DicomLicense.ExpiryWarningDays)
                        {
                            DateTime last = GetLastRun("Expiry");

                            if (DateTime.Now > last + TimeSpan.FromDays(1))
                            {
                                ShowLicenseDialog(
                                  "Please note that the license for XXX will expire soon.  You may wish to acquire and install a new license.",
                                  string.Format("You have {0} days remaining", days),
                                false, true, out Message);

                                SaveLastRun("Expiry", DateTime.Now);
                            }
                        }
                        break;
                    }
                }

                if (restart)
                    continue;
            }

            // Here exceptions is true, so with no activation Message holds the refusal text and
            // the check throws; an activation restarts the loop instead.
            if (DateTime.Now > end_date)
            {
                if (ShowLicenseDialog("The XXX license for this machine has expired", "", true, false, out Message) != null)
                    continue;

                if (!string.IsNullOrEmpty(Message))
                {
                    Logger.LogMessage(null, LogLevel.L_LOG, "License expired");

                    throw new DicomException(LicenseStatusCode, Message);
                }
            }

            // A license whose issue date lies ahead of the clock is refused even if its end date
            // has not passed.
            if (DateTime.Now < issue_date)
            {
                throw new DicomException(LicenseStatusCode, "License is not yet valid");
            }

            return lf;
        }
    }

    /// <summary>
    /// Joins description and message with a blank line, replaces XXX with a product name, and
    /// returns a license activated in the dialog or null. Message gets refusal text only when
    /// exceptions is true and nothing was activated; otherwise it is empty.
    /// </summary>
    internal static DicomLicense ShowLicenseDialog(string description, string message, bool exceptions, bool show_ok, out string Message)
    {
        System.Threading.Thread dlg_thread;

        // show_ok picks both the name and the dialog: true gives WelroVo and a new LicenseDialog,
        // false gives DicomGlobal.ProductName and the shared DicomLicense.Dialog.
        string msg = show_ok ? "WelroVo" : DicomGlobal.ProductName;

        description = Regex.Replace(description, "XXX", msg);
        message = Regex.Replace(message, "XXX", msg);

        string text = description + "\r\n\r\n" + message;

        // Without an interactive session no dialog can activate a license, so a message box is
        // shown on its own thread and null returns at once without waiting; Message gets the text
        // before the activation hint is appended.
        if (!SystemInformation.UserInteractive)
        {
            Message = "";

            if (exceptions)
            {
                Message = text;
                text += "\r\nYou must install and activate a valid license using either a program with a GUI, or by using the Activate method";
            }

            MessageBoxRunner runner = new MessageBoxRunner();
            dlg_thread = new Thread(new ThreadStart(runner.ShowMessageBox));

            runner.description = text;
            dlg_thread.Start();
            return null;
        }

        LicenseDialog d = show_ok ? new LicenseDialog() : DicomLicense.Dialog;

        // ShowDialog blocks until the dialog closes; activatedLicense is cleared first so a value
        // left on the shared dialog by an earlier showing is not returned.
        d.activatedLicense = null;
        d.ShowActivation(false);
        d.Description.Text = text;
        d.ShowDialog();

        if (exceptions && d.activatedLicense == null)
        {
            Message = description;
        }
        else
        {
            Message = "";
        }

        return d.activatedLicense;
    }


    // Get last time the specified license was used eg "evaluation", "developer"
    // Returns DateTime.MinValue if not yet run or if an error is encountered
    internal static DateTime GetLastRun(string id)
    {
        // Any failure, including a hash value that is absent or not binary and so null, ends in
        // the catch and yields MinValue.
        try
        {
            int hash_key = 63778;

            string time = OpenLicenseRegistryKey().GetValue(id + "Time", "").ToString();

            byte[] hash = OpenLicenseRegistryKey().GetValue(id + "Hash", "") as byte[];

            if (time == "")
            {
                // return a known date to force re-writing of license
                return DateTime.MinValue;
            }

            // The stored hash must equal, byte for byte, the SHA-1 of the time text, the literal
            // XYZ and the digits of hash_key, as SaveLastRun writes it; any difference counts as
            // no record.
            byte[] gen_hash = ComputeSha1Hash(time + "XYZ" + hash_key.ToString());

            if (gen_hash.Length != hash.Length)
            {
                return DateTime.MinValue;
            }

            for (int i = 0; i < gen_hash.Length; i++)
            {
                if (gen_hash[i] != hash[i])
                {
                    return DateTime.MinValue;
                }
            }

            return DateTime.ParseExact(time, Format, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }
        catch (Exception ex)
        {
            Logger.LogMessage(null, LogLevel.L_ERROR, "*** GetLastRun *** " + ex.Message);
            return DateTime.MinValue;
        }
    }

    internal static byte[] ComputeSha1Hash(string Value)
    {
        byte[] buffer;

        // ASCII suffices since both callers hash only digits and Latin letters; the result is a
        // 20-byte SHA-1 digest.
        buffer = Encoding.ASCII.GetBytes(Value);

        byte[] hash;
        SHA1CryptoServiceProvider crypto = new SHA1CryptoServiceProvider();

        hash = crypto.ComputeHash(buffer);

        return hash;
    }

    internal static void SaveLastRun(string id, DateTime dt)
    {
        try
        {
            // Registry value names are case-insensitive, so a record saved as expiry is still
            // found when GetLastRun asks for Expiry.
            id = id.ToLower();

            string time = dt.ToString(Format);

            // The time is written before its hash; if the second write fails, GetLastRun finds a
            // mismatch and returns MinValue, so the notice shows again.
            OpenLicenseRegistryKey().SetValue(id + "Time", time);

            int hash_key = 63778;

            OpenLicenseRegistryKey().SetValue(id + "Hash", ComputeSha1Hash(time + "XYZ" + hash_key.ToString()));
        }
        catch (Exception ex)
        {
            Logger.LogMessage(null, LogLevel.L_ERROR, "*** SaveLastRun *** " + ex.Message);
        }
    }

    /// <summary>
    /// Carries the text to the thread started by ShowLicenseDialog, because a ThreadStart delegate
    /// takes no arguments.
    /// </summary>
    private class MessageBoxRunner
    {
        internal string description;

        internal void ShowMessageBox()
        {
            // Shows the text as an exclamation message box titled WelroVo licensing.
            DicomHelpers.ShowMessage(Regex.Replace(description, "XXX", DicomGlobal.ProductName), "WelroVo licensing", System.Windows.Forms.MessageBoxIcon.Exclamation);
        }
    }
}
