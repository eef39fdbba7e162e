/*
 * Gates each licensed feature area of the library behind a one-time check and a per-call
 * validity-period check. Each Require method first runs VerifyLicensePeriod, which may refresh an
 * in-memory license under a lock, and then constructs a private nested class whose static
 * constructor tests the license flags. The runtime runs that constructor once; a thrown exception
 * reaches the caller as TypeInitializationException, which the Require method turns into
 * DicomException 599. Activation through LicenseActivator likewise happens at most once, the first
 * time the flags are read.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using WelroVo.Enums;

namespace WelroVo
{
   internal sealed class LicenseGuard
   {
      /// <summary>
      /// Constructing LicenseActivator only forces its static constructor, which may show the
      /// activation dialog; the object itself is discarded. If no license exists even after that,
      /// this throws, so callers only ever see real flags.
      /// </summary>
      private static LicensedFunctions GetLicensedFunctions()
      {
         new LicenseActivator();
         if (DicomLicense.CurrentLicense == null) throw new DicomException(599, "No WelroVo License found");
         return LicenseChecker.CheckLicense(false);
      }

      /// <summary>
      /// Application.Exit asks the Windows Forms message loops to close and then returns, so the
      /// calling code keeps running until the loops end.
      /// </summary>
      internal static void ExitOnLicenseInconsistency()
      {
         Logger.LogMessage(null, LogLevel.L_ERROR, "License Inconsistency");
         Application.Exit();
      }

      /// <summary>
      /// When no license is loaded this only logs and returns. The nested check class that runs
      /// next then triggers activation or the "No WelroVo License found" error.
      /// </summary>
      private static void VerifyLicensePeriod(LicensedFunctions required)
      {
         LicenseMonitor monitor = new LicenseMonitor();
         monitor.RequiredFunctions = required;

         if (DicomLicense.CurrentLicense == null)
         {
            Logger.RecordSetting("CurrentLicense is ", "NULL");
            return;
         }

         // Locking on the DicomLicense type stops two callers from refreshing the license at once.
         // Any other code that locks the same type shares this lock.
         Monitor.Enter(typeof(DicomLicense));
         try
         {
            // Only in-memory licenses are re-validated here. Any other license passes straight to
            // the sampling step below.
            if (DicomLicense.CurrentLicense.IsRamLicense)
            {
               DateTime now = DateTime.Now;
               // The loop repeats while the license is not yet valid or has expired, refreshing
               // each time. For example, an expiry one second in the past causes a refresh; if the
               // refreshed license covers now, the loop ends.
               while (DicomLicense.CurrentLicense.Start > now || DicomLicense.CurrentLicense.Expiry < now)
               {
                  if (!DicomLicense.RefreshCurrentLicense())
                  {
                     Logger.RecordSetting("Invalid License validity time", string.Empty);
                     throw new DicomException(599, "Invalid License validity time");
                  }
                  // The clock is re-read after each refresh so a slow refresh is judged against
                  // the current time.
                  now = DateTime.Now;
               }
            }

            // Random.Next(1000) returns 0 to 999, so a background recheck starts on about one call
            // in a thousand.
            if (new Random().Next(1000) == 567)
               new Thread(monitor.WatchLicenseValidity).Start();
         }
         finally
         {
            Monitor.Exit(typeof(DicomLicense));
         }
      }

      /// <summary>
      /// Once ViewerLicenseCheck has initialised successfully, later calls repeat only the period
      /// check, not the flag test. A failed initialisation makes every later call fail too, even if
      /// the license changes.
      /// </summary>
      internal static void RequireViewerLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.Viewer);
            new ViewerLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "Viewer Operations are not Licensed");
         }
      }

      internal static void RequireReadLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.Read);
            new ReadLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "Read Operations are not Licensed");
         }
      }

      internal static void RequireWriteLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.Write);
            new WriteLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "Write Operations are not Licensed");
         }
      }

      internal static void RequireInitiatorLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.Initiator);
            new InitiatorLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "Initiator Operations are not Licensed");
         }
      }

      internal static void RequireAcceptorLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.Acceptor);
            new AcceptorLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "Acceptor Operations are not Licensed");
         }
      }

      internal static void RequireQuerySCPLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.QuerySCP);
            new QuerySCPLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "QuerySCP Operations are not Licensed");
         }
      }

      internal static void RequireNormalisedSCPLicense()
      {
         try
         {
            VerifyLicensePeriod(LicensedFunctions.NormalisedSCP);
            new NormalisedSCPLicenseCheck();
         }
         catch (TypeInitializationException)
         {
            throw new DicomException(599, "NormalisedSCP Operations are not Licensed");
         }
      }

      /// <summary>
      /// Its static constructor runs once per application domain. It prompts for activation only
      /// when no license is loaded, and then checks the license.
      /// </summary>
      private class LicenseActivator
      {
         static LicenseActivator()
         {
            if (DicomLicense.CurrentLicense == null)
            {
               DicomLicense.Dialog.ShowActivation(true);
               DicomLicense.Dialog.ShowDialog();
            }
            LicenseChecker.CheckLicense(true);
         }
      }

      /// <summary>
      /// The flag test passes only when every bit of Viewer is set in the licensed flags; otherwise
      /// the throw marks this type as failed for good. The classes below follow the same pattern
      /// for their own functions.
      /// </summary>
      private class ViewerLicenseCheck
      {
         static ViewerLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.Viewer) == LicensedFunctions.Viewer)
               return;
            throw new DicomException(599, "Viewer not licensed");
         }
      }

      private class ReadLicenseCheck
      {
         static ReadLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.Read) == LicensedFunctions.Read)
               return;
            throw new DicomException(599, "Read functionality not licensed");
         }
      }

      private class WriteLicenseCheck
      {
         static WriteLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.Write) == LicensedFunctions.Write)
               return;
            throw new DicomException(599, "Write functionality not licensed");
         }
      }

      private class InitiatorLicenseCheck
      {
         static InitiatorLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.Initiator) == LicensedFunctions.Initiator)
               return;

            throw new DicomException(599, "Network Initiator functionality not licensed");
         }
      }

      private class AcceptorLicenseCheck
      {
         static AcceptorLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.Acceptor) == LicensedFunctions.Acceptor)
               return;
            throw new DicomException(599, "Network Acceptor functionality not licensed");
         }
      }

      private class QuerySCPLicenseCheck
      {
         static QuerySCPLicenseCheck()
         {
            if ((GetLicensedFunctions() & LicensedFunctions.QuerySCP) == LicensedFunctions.QuerySCP)
               return;
            throw new DicomException(599, "Network Query SCP functionality not licensed");
         }
      }

      private class NormalisedSCPLicenseCheck
      {
         static NormalisedSCPLicenseCheck()
         {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.NormalisedSCP) == LicensedFunctions.NormalisedSCP)
               return;
            throw new DicomException(599, "Network Normalised SCP functionality not licensed");
         }
      }

      /// <summary>
      /// The monitor is filled in on the calling thread and then read on a separate thread, so
      /// RequiredFunctions must be set before the thread starts.
      /// </summary>
      private sealed class LicenseMonitor
      {
         public LicensedFunctions RequiredFunctions;

         internal void WatchLicenseValidity()
         {
            // The license is captured once so that the field read and the Start and Expiry
            // comparisons all use the same instance, even if another thread refreshes it.
            DicomLicense dicomLicense = DicomLicense.CurrentLicense;
            LicenseTypes licenseType;
            LicensedFunctions licensedFunctions;
            DateTime dateTime1;
            DateTime dateTime2;
            ColourSpace colourSpace;
            dicomLicense.ReadLicenseFields(out licenseType, out licensedFunctions, out dateTime1, out dateTime2, out colourSpace);
            // The process is shut down if the stored dates differ from the license's properties.
            // It is also shut down if none of the required bits are present; sharing any one bit
            // is enough to pass.
            if (dateTime1 != dicomLicense.Start || dateTime2 != dicomLicense.Expiry)
               LicenseGuard.ExitOnLicenseInconsistency();
            else if ((licensedFunctions & this.RequiredFunctions) == 0)
               LicenseGuard.ExitOnLicenseInconsistency();
         }
      }
   }
}
