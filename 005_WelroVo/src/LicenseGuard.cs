/*
 * Gates each licensed feature of the library behind a check that runs once. An Ensure method first
 * calls CheckLicenseValidity. For a RAM license, that method refreshes the license until the clock
 * falls inside its start and expiry window, and now and then it starts a thread that rereads the
 * license fields. The Ensure method then creates a nested class whose static constructor tests one
 * flag from GetLicensedFunctions. A static constructor that throws surfaces as
 * TypeInitializationException, which becomes DicomException 599.
 */
using WelroVo;
using WelroVo.Enums;
using System;
using System.Threading;
using System.Windows.Forms;

internal sealed class LicenseGuard
{
    // Methods
    internal static void EnsureNormalisedSCPLicensed()
    {
        // The nested check's static constructor runs only on first instantiation, so the flag test
        // happens once per application domain. After a failure the runtime keeps the type
        // unusable, and every later call throws TypeInitializationException again, giving the same
        // 599 error without testing again.
        try
        {
            // A DicomException thrown here for an invalid validity window is not a
            // TypeInitializationException, so it passes through the catch below unchanged.
            CheckLicenseValidity(LicensedFunctions.NormalisedSCP);
            new NormalisedSCPLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "NormalisedSCP Operations are not Licensed");
        }
    }

    internal static void EnsureQuerySCPLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.QuerySCP);
            new QuerySCPLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "QuerySCP Operations are not Licensed");
        }
    }

    internal static void EnsureAcceptorLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.Acceptor);
            new AcceptorLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Acceptor Operations are not Licensed");
        }
    }

    internal static void EnsureInitiatorLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.Initiator);
            new InitiatorLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Initiator Operations are not Licensed");
        }
    }

    internal static void EnsureWriteLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.Write);
            new WriteLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Write Operations are not Licensed");
        }
    }

    internal static void EnsureReadLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.Read);
            new ReadLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Read Operations are not Licensed");
        }
    }

    internal static void EnsureViewerLicensed()
    {
        try
        {
            CheckLicenseValidity(LicensedFunctions.Viewer);
            new ViewerLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Viewer Operations are not Licensed");
        }
    }

    internal static void ExitOnInconsistency()
    {
        // Application.Exit asks the Windows Forms message loops to close and then returns, so the
        // calling thread carries on after this call.
        Logger.LogMessage(null, LogLevel.L_ERROR, "License Inconsistency");
        Application.Exit();
    }

    private static void CheckLicenseValidity(LicensedFunctions function)
    {
        // The watcher is built before the null check but is started only further down, when a
        // license is loaded.
        LicenseValidityWatcher watcher = new LicenseValidityWatcher();
        watcher.Function = function;
        // With no license loaded this returns quietly. The nested check's call to
        // GetLicensedFunctions then shows activation or throws.
        if (DicomLicense.CurrentLicense == null)
        {
            Logger.LogConfigValue("CurrentLicense", "NULL");
            return;
        }
        // Locking on the DicomLicense type makes concurrent callers of this method take turns
        // through the refresh loop.
        lock (typeof(DicomLicense))
        {
            if (DicomLicense.CurrentLicense.IsRamLicense)
            {
                DateTime now = DateTime.Now;
                // Repeats while now is before Start or after Expiry, reading CurrentLicense again
                // after each successful refresh against a fresh clock reading. The loop ends only
                // when the license covers the current time or a refresh fails.
                while ((DicomLicense.CurrentLicense.Start > now) || (DicomLicense.CurrentLicense.Expiry < now))
                {
                    if (!DicomLicense.RefreshCurrentLicense())
                    {
                        Logger.LogConfigValue("Invalid License validity time", string.Empty);
                        throw new DicomException(599, "Invalid License validity time");
                    }
                    now = DateTime.Now;
                }
            }
            // Next(1000) returns 0 to 999, so the watcher thread starts on about one call in a
            // thousand.
            if (new Random().Next(1000) == 567)
            {
                new Thread(new ThreadStart(watcher.CheckValidity)).Start();
            }
        }
    }

    private static LicensedFunctions GetLicensedFunctions()
    {
        // Creating the instance runs ActivationPrompt's static constructor on the first call only.
        new ActivationPrompt();
        if (DicomLicense.CurrentLicense == null)
        {
            throw new DicomException(599, "No WelroVo License found");
        }
        // Returns the full flag set; each nested check masks it with its own flag.
        return LicenseChecker.CheckLicense(false);
    }

    // Nested Types
    private class ActivationPrompt
    {
        // Methods
        static ActivationPrompt()
        {
            // The activation dialog is shown only when no license is loaded, and
            // CheckLicense(true) runs in either case.
            if (DicomLicense.CurrentLicense == null)
            {
                DicomLicense.Dialog.ShowActivation(true);
                DicomLicense.Dialog.ShowDialog();
            }
            LicenseChecker.CheckLicense(true);
        }
    }

    private class ViewerLicenseCheck
    {
        // Methods
        static ViewerLicenseCheck()
        {
            // Every bit of the requested flag must be set. With a license granting Read and Write,
            // masking with Viewer leaves no bits, which differs from Viewer, so this throws.
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.Viewer) != LicensedFunctions.Viewer)
            {
                throw new DicomException(599, "Viewer not licensed");
            }
        }
    }

    private class ReadLicenseCheck
    {
        // Methods
        static ReadLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.Read) != LicensedFunctions.Read)
            {
                throw new DicomException(599, "Read functionality not licensed");
            }
        }
    }

    private class WriteLicenseCheck
    {
        // Methods
        static WriteLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.Write) != LicensedFunctions.Write)
            {
                throw new DicomException(599, "Write functionality not licensed");
            }
        }
    }

    private class InitiatorLicenseCheck
    {
        // Methods
        static InitiatorLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.Initiator) != LicensedFunctions.Initiator)
            {
                throw new DicomException(599, "Network Initiator functionality not licensed");
            }
        }
    }

    private class AcceptorLicenseCheck
    {
        // Methods
        static AcceptorLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.Acceptor) != LicensedFunctions.Acceptor)
            {
                throw new DicomException(599, "Network Acceptor functionality not licensed");
            }
        }
    }

    private class QuerySCPLicenseCheck
    {
        // Methods
        static QuerySCPLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.QuerySCP) != LicensedFunctions.QuerySCP)
            {
                throw new DicomException(599, "Network Query SCP functionality not licensed");
            }
        }
    }

    private class NormalisedSCPLicenseCheck
    {
        // Methods
        static NormalisedSCPLicenseCheck()
        {
            if ((LicenseGuard.GetLicensedFunctions() & LicensedFunctions.NormalisedSCP) != LicensedFunctions.NormalisedSCP)
            {
                throw new DicomException(599, "Network Normalised SCP functionality not licensed");
            }
        }
    }

    private sealed class LicenseValidityWatcher
    {
        // Fields
        public LicensedFunctions Function;

        // Methods
        internal void CheckValidity()
        {
            LicenseTypes type;
            LicensedFunctions functions;
            DateTime start;
            DateTime expiry;
            LicenseDetails state;
            DicomLicense currentLicense = DicomLicense.CurrentLicense;
            currentLicense.ReadLicenseFields(out type, out functions, out start, out expiry, out state);
            // Compares the freshly read fields with the loaded license's Start and Expiry. The
            // function test passes if the reread flags share any bit with Function. Any difference
            // calls ExitOnInconsistency.
            if ((start != currentLicense.Start) || (expiry != currentLicense.Expiry) || ((functions & this.Function) == 0))
            {
                LicenseGuard.ExitOnInconsistency();
            }
        }
    }
}
