/*
 * Gates each licensed library feature (viewer, read, write, network initiator, acceptor, query
 * SCP, normalised SCP) behind checks on the current DicomLicense. Each Ensure method first runs
 * ValidateOperation, which re-checks the validity window of a RAM license on every call. It then
 * constructs a private guard class whose static constructor tests the feature bit through
 * GetLicensedFunctions. That static test runs only once per guard type, and a failure there
 * reaches the caller as a TypeInitializationException, which the Ensure method turns into
 * DicomException 599. About one call in a thousand also starts a background thread that re-reads
 * the license fields.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Threading;
using System.Resources;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Provides the capabilities to check if features are licensed and to throw if they are not.
/// </summary>
internal sealed class LicenseEnforcer
{
    #region LicenseChecks - Private

    /// <summary>
    /// Constructing LicenseDialogGate forces its static constructor to run once, which may show the
    /// activation dialog before the null check below.
    /// </summary>
    private static LicensedFunctions GetLicensedFunctions()
    {
        new LicenseDialogGate();
        // Ensure license file exists
        if (DicomLicense.CurrentLicense == null)
        {
            // Raised inside a guard's static constructor, so the caller sees it as a
            // TypeInitializationException.
            throw new DicomException(599, "No WelroVo License found");
        }
        return LicenseChecker.CheckLicense(false);
    }

    // Check due date and possibly kill the app.
    internal static void ReportInconsistency()
    {
        Logger.LogMessage((ILoggable)null, LogLevel.L_ERROR, "License Inconsistency");
        // Ends the message loop rather than throwing, so a failure found on the background thread
        // still stops the application.
        Application.Exit();
    }

    // Throw if not licensed
    private static void ValidateOperation(LicensedFunctions function)
    {
        LicenseCheckRunner runner = new LicenseCheckRunner();
        runner.Functions = function;

        // With no license this returns quietly, and the guard's static constructor then raises the
        // missing-license error through GetLicensedFunctions.
        if (DicomLicense.CurrentLicense == null)
        {
            Logger.LogConfigValue("CurrentLicense", "NULL");
            return;
        }

        // Serialises the window check and any refresh across threads that share the one current
        // license.
        lock (typeof(DicomLicense))
        {
            if (DicomLicense.CurrentLicense.IsRamLicense)
            {
                DateTime now = DateTime.Now;
                // Example: with Start at 09:00 and Expiry at 17:00, a call at 18:00 loops and
                // refreshes until the new license covers now. A failed refresh throws instead.
                while (DicomLicense.CurrentLicense.Start > now || DicomLicense.CurrentLicense.Expiry < now)
                {
                    if (!DicomLicense.RefreshCurrentLicense())
                    {
                        Logger.LogConfigValue("Invalid License validity time", string.Empty);
                        // This DicomException is not a TypeInitializationException, so the Ensure
                        // methods let it propagate unchanged.
                        throw new DicomException(599, "Invalid License validity time");
                    }
                    now = DateTime.Now;
                }
            }

            // Next(1000) yields 0 to 999, so only one value in a thousand triggers the extra
            // check.
            if (DicomGlobal.RandomSource.Next(1000) == 567)
            {
                // Runs off the caller's thread so the field re-read does not delay the licensed
                // operation.
                new Thread(new ThreadStart(runner.ValidateLicense)).Start();
            }
        }
    }

    #endregion

    #region Public Methods

    internal static void EnsureViewerLicensed()
    {
        try
        {
            // Runs first so the time window is checked on every call. The guard below only tests
            // the feature bit the first time its type is used.
            ValidateOperation(LicensedFunctions.Viewer);
            // If the guard's static constructor failed, every later construction throws
            // TypeInitializationException again, so a refusal lasts for the rest of the process.
            new ViewerLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Viewer Operations are not Licensed");
        }
    }

    internal static void EnsureReadLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.Read);
            new ReadLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Read Operations are not Licensed");
        }
    }

    internal static void EnsureWriteLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.Write);
            new WriteLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Write Operations are not Licensed");
        }
    }

    internal static void EnsureInitiatorLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.Initiator);
            new InitiatorLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Initiator Operations are not Licensed");
        }
    }

    internal static void EnsureAcceptorLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.Acceptor);
            // The same pattern applies here: the per-call window check comes first, then the
            // one-time feature-bit test in the guard.
            new AcceptorLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "Acceptor Operations are not Licensed");
        }
    }

    internal static void EnsureQuerySCPLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.QuerySCP);
            new QuerySCPLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "QuerySCP Operations are not Licensed");
        }
    }

    internal static void EnsureNormalisedSCPLicensed()
    {
        try
        {
            ValidateOperation(LicensedFunctions.NormalisedSCP);
            new NormalisedSCPLicenseGuard();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "NormalisedSCP Operations are not Licensed");
        }
    }

    public LicenseEnforcer()
    {
    }

    #endregion

    // Private declarations
    private class LicenseDialogGate
    {
        static LicenseDialogGate()
        {
            // Runs once per process. The dialog is shown only when no license is loaded and the
            // registry value does not suppress it.
            if (DicomLicense.CurrentLicense == null)
            {
                if (DicomGlobal.GetRegWord("SuppressLicenceExceptionGUI", 0) > 0)
                {
                    // Skips both the dialog and the CheckLicense call, leaving
                    // GetLicensedFunctions to throw for the missing license.
                    return;
                }
                DicomLicense.Dialog.ShowActivation(true);
                DicomLicense.Dialog.ShowDialog();
            }
            LicenseChecker.CheckLicense(true);
        }

        public LicenseDialogGate()
        {
        }
    }

    private class ViewerLicenseGuard
    {
        static ViewerLicenseGuard()
        {
            // All bits of Viewer must be set. If Viewer were a single flag and the license held
            // only Read, the masked result would be zero and this would throw.
            if ((GetLicensedFunctions() & LicensedFunctions.Viewer) != LicensedFunctions.Viewer)
            {
                throw new DicomException(599, "Viewer not licensed");
            }
        }

        public ViewerLicenseGuard()
        {
        }
    }

    private class ReadLicenseGuard
    {
        static ReadLicenseGuard()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Read) != LicensedFunctions.Read)
            {
                throw new DicomException(599, "Read functionality not licensed");
            }
        }

        public ReadLicenseGuard()
        {
        }
    }

    private class WriteLicenseGuard
    {
        static WriteLicenseGuard()
        {
            // Any exception here, including one from GetLicensedFunctions, is wrapped as a
            // TypeInitializationException by the runtime.
            if ((GetLicensedFunctions() & LicensedFunctions.Write) != LicensedFunctions.Write)
            {
                throw new DicomException(599, "Write functionality not licensed");
            }
        }

        public WriteLicenseGuard()
        {
        }
    }

    private class InitiatorLicenseGuard
    {
        static InitiatorLicenseGuard()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Initiator) != LicensedFunctions.Initiator)
            {
                throw new DicomException(599, "Network Initiator functionality not licensed");
            }
        }

        public InitiatorLicenseGuard()
        {
        }
    }

    private class AcceptorLicenseGuard
    {
        static AcceptorLicenseGuard()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Acceptor) != LicensedFunctions.Acceptor)
            {
                throw new DicomException(599, "Network Acceptor functionality not licensed");
            }
        }

        public AcceptorLicenseGuard()
        {
        }
    }

    private class QuerySCPLicenseGuard
    {
        static QuerySCPLicenseGuard()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.QuerySCP) != LicensedFunctions.QuerySCP)
            {
                throw new DicomException(599, "Network Query SCP functionality not licensed");
            }
        }

        public QuerySCPLicenseGuard()
        {
        }
    }

    private class NormalisedSCPLicenseGuard
    {
        static NormalisedSCPLicenseGuard()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.NormalisedSCP) != LicensedFunctions.NormalisedSCP)
            {
                throw new DicomException(599, "Network Normalised SCP functionality not licensed");
            }
        }

        public NormalisedSCPLicenseGuard()
        {
        }
    }

    private sealed class LicenseCheckRunner
    {
        /// <summary>
        /// Set by ValidateOperation to the feature being requested before the thread starts.
        /// </summary>
        public LicensedFunctions Functions;

        public LicenseCheckRunner()
        {
        }

        internal void ValidateLicense()
        {
            DicomLicense license = DicomLicense.CurrentLicense;
            LicenseTypes type;
            LicensedFunctions functions;
            DateTime start;
            DateTime expiry;
            LicenseDetails source;
            // Reads the stored fields afresh so they can be compared with the values the in-memory
            // license object currently reports.
            license.ReadLicenseFields(out type, out functions, out start, out expiry, out source);

            // Any differing date, or a function set sharing no bit with the requested feature,
            // counts as an inconsistency.
            if (start != license.Start || expiry != license.Expiry || (functions & Functions) == 0)
            {
                LicenseEnforcer.ReportInconsistency();
            }
        }
    }
}
