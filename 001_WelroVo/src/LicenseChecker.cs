/*
 * Decides which licensed functions the program may use and, in interactive use, shows reminder or
 * expiry dialogs whose frequency is throttled by timestamps kept in the current user's registry.
 * CheckLicense reads the current license, rejects one meant for another product, picks a reminder
 * by license type, then enforces expiry and start date. When a dialog returns a newly activated
 * license, the loop restarts so that license is checked from scratch. ReadLastRun and WriteLastRun
 * store each timestamp beside a SHA-1 of it, and a timestamp whose hash does not match is read as
 * never shown.
 */
using Microsoft.Win32;
using WelroVo;
using WelroVo.Enums;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

class LicenseChecker
{
   /// <summary>
   /// Used both to write and to parse stored timestamps, so the two must stay identical.
   /// </summary>
   const string LastRunFormat = "ssyyyymmddHHMM";

   /// <summary>
   /// ANDed with the license's functions; the result must be zero or DotNetProduct, or the license
   /// is rejected.
   /// </summary>
   const LicensedFunctions ProductMask = (LicensedFunctions)12288;

   const LicensedFunctions DotNetProduct = (LicensedFunctions)4096;

   /// <summary>
   /// Filled by every ShowLicenseDialog call through its out parameter; a non-empty value means the
   /// run must be refused.
   /// </summary>
   static string lastMessage = "";

   /// <summary>
   /// Returns the licensed functions or throws DicomException 599. With interactive false, only the
   /// reminders are skipped; the expiry dialog and the date checks still run.
   /// </summary>
   internal static LicensedFunctions CheckLicense(bool interactive)
   {
      // The loop lets continue re-read CurrentLicense after the user activates a new license in a
      // dialog.
      while (true)
      {
         DicomLicense license = DicomLicense.CurrentLicense;
         if (license == null)
         {
            throw new DicomException(599, "No WelroVo License found");
         }

         LicenseTypes licenseType;
         LicensedFunctions functions;
         DateTime validFrom;
         DateTime expiry;
         LicenceOrigin origin;
         license.ExtractFields(out licenseType, out functions, out validFrom, out expiry, out origin);
         TimeSpan remaining = expiry - DateTime.Now;
         // The cast truncates toward zero, so 9.8 days gives 9, and a license expired half a day
         // ago still gives 0, which passes the daysRemaining >= 0 tests below.
         int daysRemaining = (int)remaining.TotalDays;

         LicensedFunctions product = functions & ProductMask;
         if (product != 0 && product != DotNetProduct)
         {
            throw new DicomException(599, "This license is not for WelroVo.NET");
         }

         // Licenses with origin LicenceOrigin.d skip every reminder but still face the expiry and
         // start-date checks.
         if (interactive && origin != LicenceOrigin.d)
         {
            DicomLicense result;
            switch (licenseType)
            {
               case LicenseTypes.Developer:
                  DateTime lastDeveloperRun = ReadLastRun("developer");
                  Logger.LogMessage(null, LogLevel.L_LOG, "Last Developer Run: " + lastDeveloperRun.ToString());
                  // Shown at most once per 10 days unless the ShowNagEveryTime registry word is
                  // positive; a missing or tampered timestamp reads as MinValue, so the dialog
                  // shows.
                  if (DateTime.Now > lastDeveloperRun + TimeSpan.FromDays(10.0) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0)
                  {
                     result = ShowLicenseDialog("This copy of XXX is licensed for development and demonstration purposes only.", "It is not for use in a clinical or other production environment.  If this message appears in such a clinical environment, please contact Northwind Imaging (support@northwindimaging.example) to arrange licensing.", false, true, out lastMessage);
                     Logger.LogMessage(null, LogLevel.L_LOG, "Dialog result = " + lastMessage);
                     // The time is recorded whatever the user did in the dialog.
                     WriteLastRun("developer", DateTime.Now);
                     if (result != null)
                     {
                        continue;
                     }

                     if (!string.IsNullOrEmpty(lastMessage))
                     {
                        throw new DicomException(599, lastMessage);
                     }
                  }

                  break;

               case LicenseTypes.Trial:
                  DateTime lastEvaluationRun = ReadLastRun("evaluation");
                  // The daily trial reminder appears only while days remain; once expired, the
                  // expiry block below handles it.
                  if (daysRemaining >= 0 && (DateTime.Now > lastEvaluationRun + TimeSpan.FromDays(1.0) || DicomGlobal.GetRegWord("ShowNagEveryTime") > 0))
                  {
                     result = ShowLicenseDialog("This copy of XXX is licensed for evaluation purposes only.", string.Format("You have {0} days remaining", daysRemaining), false, true, out lastMessage);
                     WriteLastRun("evaluation", DateTime.Now);
                     if (result != null)
                     {
                        continue;
                     }

                     if (!string.IsNullOrEmpty(lastMessage))
                     {
                        throw new DicomException(599, lastMessage);
                     }
                  }

                  break;

               // Demo licenses get the reminder on every run, with no stored timestamp, and use
               // the shared dialog and the global product name.
               case LicenseTypes.Demo:
                  if (daysRemaining >= 0)
                  {
                     if (ShowLicenseDialog("This copy of XXX is provided free for demonstration and testing purposes", string.Format("You have {0} days remaining", daysRemaining), false, false, out lastMessage) != null)
                     {
                        continue;
                     }

                     if (!string.IsNullOrEmpty(lastMessage))
                     {
                        throw new DicomException(599, lastMessage);
                     }
                  }

                  break;

               default:
                  // The returned license is ignored here, so activating one from this warning does
                  // not restart the loop. ReadLastRun and WriteLastRun agree on the name because
                  // registry value names are case-insensitive.
                  if (daysRemaining < DicomLicense.ExpiryWarningDays)
                  {
                     DateTime lastExpiryWarning = ReadLastRun("Expiry");
                     if (DateTime.Now > lastExpiryWarning + TimeSpan.FromDays(1.0))
                     {
                        ShowLicenseDialog("Please note that the license for XXX will expire soon.  You may wish to acquire and install a new license.", string.Format("You have {0} days remaining", daysRemaining), false, true, out lastMessage);
                        WriteLastRun("Expiry", DateTime.Now);
                     }
                  }

                  break;
            }
         }

         // Mandatory is true, so unless a license is activated, lastMessage is non-empty and the
         // call throws. This applies to both interactive and non-interactive sessions.
         if (DateTime.Now > expiry)
         {
            if (ShowLicenseDialog("The XXX license for this machine has expired", "", true, false, out lastMessage) != null)
            {
               continue;
            }

            if (!string.IsNullOrEmpty(lastMessage))
            {
               Logger.LogMessage(null, LogLevel.L_LOG, "License expired");
               throw new DicomException(599, lastMessage);
            }
         }

         if (DateTime.Now < validFrom)
         {
            throw new DicomException(599, "License is not yet valid");
         }

         return functions;
      }
   }

   /// <summary>
   /// Returns the license activated in the dialog, or null. Message gets the main text only when
   /// mandatory and nothing was activated.
   /// </summary>
   internal static DicomLicense ShowLicenseDialog(string text, string detail, bool mandatory, bool ownDialog, out string message)
   {
      string productName = ownDialog ? "WelroVo" : DicomGlobal.ProductName;
      text = Regex.Replace(text, "XXX", productName);
      detail = Regex.Replace(detail, "XXX", productName);
      string fullText = text + "\r\n\r\n" + detail;

      if (SystemInformation.UserInteractive)
      {
         LicenseDialog dialog = ownDialog ? new LicenseDialog() : DicomLicense.Dialog;
         // The shared DicomLicense.Dialog keeps its last result, so it is cleared before each
         // showing.
         dialog.activatedLicense = null;
         dialog.ShowActivation(false);
         dialog.Description.Text = fullText;
         dialog.ShowDialog();

         if (mandatory && dialog.activatedLicense == null)
         {
            message = text;
         }
         else
         {
            message = "";
         }

         return dialog.activatedLicense;
      }

      // Without an interactive session nothing blocks: a background thread shows the text and null
      // is always returned.
      message = "";
      if (mandatory)
      {
         message = fullText;
         fullText = fullText + "\r\nYou must install and activate a valid license using either a program with a GUI, or by using the Activate method";
      }

      LicenseMessageBox messageBox = new LicenseMessageBox();
      Thread thread = new Thread(new ThreadStart(messageBox.ShowMessage));
      // Set before Start so the new thread reads the full text.
      messageBox.message = fullText;
      thread.Start();
      return null;
   }

   /// <summary>
   /// CreateSubKey opens or creates the key, so each access returns a fresh handle; if it fails,
   /// DicomException 496 is thrown.
   /// </summary>
   internal static RegistryKey LicenseRegistry
   {
      get
      {
         RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Medical Connections\\Licenses");
         if (key == null)
         {
            throw new DicomException(496);
         }

         return key;
      }
   }

   /// <summary>
   /// Timestamps are digits only, so the ASCII encoding loses nothing.
   /// </summary>
   internal static byte[] ComputeSha1(string text)
   {
      byte[] bytes = Encoding.ASCII.GetBytes(text);
      SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
      return sha1.ComputeHash(bytes);
   }

   /// <summary>
   /// Any missing time, absent or mismatched hash, or unparsable text yields MinValue, which makes
   /// callers show their dialog. A missing hash comes back as null and throws at Length, which the
   /// catch also turns into MinValue.
   /// </summary>
   internal static DateTime ReadLastRun(string name)
   {
      try
      {
         string time = LicenseRegistry.GetValue(name + "Time", "").ToString();
         byte[] storedHash = LicenseRegistry.GetValue(name + "Hash", "") as byte[];
         if (time == "")
         {
            return DateTime.MinValue;
         }

         // Must match the salt in WriteLastRun, or every stored time would be rejected.
         int salt = 63778;
         string saltText = salt.ToString();
         byte[] expectedHash = ComputeSha1(time + "XYZ" + saltText);
         if (expectedHash.Length != storedHash.Length)
         {
            return DateTime.MinValue;
         }

         for (int i = 0; i < expectedHash.Length; i++)
         {
            if (expectedHash[i] != storedHash[i])
            {
               return DateTime.MinValue;
            }
         }

         return DateTime.ParseExact(time, LastRunFormat, DateTimeFormatInfo.InvariantInfo);
      }
      catch (Exception ex)
      {
         Logger.LogMessage(null, LogLevel.L_ERROR, "*** GetLastRun *** " + ex.Message);
         return DateTime.MinValue;
      }
   }

   /// <summary>
   /// Failures are only logged, so a registry problem means the dialog simply reappears on later
   /// runs.
   /// </summary>
   internal static void WriteLastRun(string name, DateTime when)
   {
      try
      {
         name = name.ToLower();
         string time = when.ToString(LastRunFormat);
         LicenseRegistry.SetValue(name + "Time", time);
         int salt = 63778;
         string saltText = salt.ToString();
         LicenseRegistry.SetValue(name + "Hash", ComputeSha1(time + "XYZ" + saltText));
      }
      catch (Exception ex)
      {
         Logger.LogMessage(null, LogLevel.L_ERROR, "*** SaveLastRun *** " + ex.Message);
      }
   }

   /// <summary>
   /// Holds the text for the background thread; ShowMessage replaces XXX again using the global
   /// product name.
   /// </summary>
   sealed class LicenseMessageBox
   {
      internal string message;

      internal void ShowMessage()
      {
         MessageBox.Show(Regex.Replace(message, "XXX", DicomGlobal.ProductName), "WelroVo licensing", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
      }
   }
}
