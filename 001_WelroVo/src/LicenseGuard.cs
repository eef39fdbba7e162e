/*
 * Gates each licensed feature area (viewer, read, write, network initiator and acceptor, query and
 * normalised SCP) behind a Require call, throwing DicomException 599 when that area is not
 * licensed. Each Require method first runs EnsureLicensed, then instantiates a private nested
 * class whose static constructor does the feature test. A static constructor runs once per type,
 * so the test happens on first use only; the runtime caches a failure and raises
 * TypeInitializationException on every later use, which the Require methods turn into a
 * feature-specific DicomException.
 */
using System;
using System.Threading;
using WelroVo;
using WelroVo.Enums;

/// <exclude/>
internal sealed class LicenseGuard
{
    internal static void RequireViewerLicense()
    {
        try
        {
            EnsureLicensed(LicensedFunctions.Viewer);
            // After a successful first call, this is a plain allocation; after a failed one it
            // rethrows the cached failure.
            new ViewerLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            // The same 599 message comes out on the first failing call and on later ones; a
            // DicomException from EnsureLicensed is not caught and passes through unchanged.
            throw new DicomException(599, "Viewer Operations are not Licensed");
        }
    }

    /// <summary>
    /// The remaining Require methods repeat the viewer pattern, each with its own flag, nested
    /// class and message.
    /// </summary>
    internal static void RequireReadLicense()
    {
        try
        {
            EnsureLicensed(LicensedFunctions.Read);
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
            EnsureLicensed(LicensedFunctions.Write);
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
            EnsureLicensed(LicensedFunctions.Initiator);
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
            EnsureLicensed(LicensedFunctions.Acceptor);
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
            EnsureLicensed(LicensedFunctions.QuerySCP);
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
            EnsureLicensed(LicensedFunctions.NormalisedSCP);
            new NormalisedSCPLicenseCheck();
        }
        catch (TypeInitializationException)
        {
            throw new DicomException(599, "NormalisedSCP Operations are not Licensed");
        }
    }

    /// <summary>
    /// With no current license this returns at once, leaving activation to LicenseActivator, which
    /// is reached through the nested static constructors.
    /// </summary>
    private static void EnsureLicensed(LicensedFunctions functions)
    {
        LicenseValidator validator = new LicenseValidator
        {
            RequiredFunctions = functions
        };

        if (DicomLicense.CurrentLicense == null)
        {
            return;
        }

        // Locking on the DicomLicense type serialises the validity loop and reloads across
        // threads.
        lock (typeof(DicomLicense))
        {
            if (DicomLicense.CurrentLicense.IsRamLicense)
            {
                DateTime date = DateTime.Now;

                // The current time must lie within Start..Expiry; until it does, the license is
                // reloaded and the time re-read. The loop ends on a reload that brings the window
                // around now, or throws on the first failed reload.
                while (DicomLicense.CurrentLicense.Start > date || DicomLicense.CurrentLicense.Expiry < date)
                {
                    if (!DicomLicense.ReloadCurrentLicense())
                    {
                        throw new DicomException(599, "Invalid License validity time");
                    }

                    date = DateTime.Now;
                }
            }

            // Next(1000) returns 0..999, so about one call in a thousand starts VerifyLicense on a
            // new thread, which the caller does not wait for.
            if (new Random().Next(1000) == 567)
            {
                new Thread(validator.VerifyLicense).Start();
            }
        }
    }

    /// <summary>
    /// Logs at error level, then Application.Exit asks the Windows Forms message loops to close;
    /// the method itself returns normally.
    /// </summary>
    internal static void ExitOnInconsistency()
    {
        Logger.LogMessage(null, LogLevel.L_ERROR, "License Inconsistency");
        System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// Constructing LicenseActivator runs its static constructor once, which may show the
    /// activation dialog. If there is still no license afterwards, this throws, and the calling
    /// static constructor surfaces that as TypeInitializationException.
    /// </summary>
    private static LicensedFunctions GetLicensedFunctions()
    {
        new LicenseActivator();
        if (DicomLicense.CurrentLicense == null)
        {
            throw new DicomException(599, "No WelroVo License found");
        }

        return LicenseChecker.CheckLicense(false);
    }

    private class LicenseActivator
    {
        /// <summary>
        /// A throw here makes every later GetLicensedFunctions call fail with
        /// TypeInitializationException.
        /// </summary>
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

    private class ViewerLicenseCheck
    {
        static ViewerLicenseCheck()
        {
            // All bits of Viewer must be set: with Read|Viewer the mask equals Viewer and passes,
            // with Read alone it is zero and throws. The other check classes test their own flag
            // the same way.
            if ((GetLicensedFunctions() & LicensedFunctions.Viewer) != LicensedFunctions.Viewer)
                throw new DicomException(599, "Viewer not licensed");
        }
    }

    private class ReadLicenseCheck
    {
        static ReadLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Read) != LicensedFunctions.Read)
                throw new DicomException(599, "Read functionality not licensed");
        }
    }

    private class WriteLicenseCheck
    {
        static WriteLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Write) != LicensedFunctions.Write)
                throw new DicomException(599, "Write functionality not licensed");
        }
    }

    private class InitiatorLicenseCheck
    {
        static InitiatorLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Initiator) != LicensedFunctions.Initiator)
                throw new DicomException(599, "Network Initiator functionality not licensed");
        }
    }

    private class AcceptorLicenseCheck
    {
        static AcceptorLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.Acceptor) != LicensedFunctions.Acceptor)
                throw new DicomException(599, "Network Acceptor functionality not licensed");
        }
    }

    private class QuerySCPLicenseCheck
    {
        static QuerySCPLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.QuerySCP) != LicensedFunctions.QuerySCP)
                throw new DicomException(599, "Network Query SCP functionality not licensed");
        }
    }

    private class NormalisedSCPLicenseCheck
    {
        static NormalisedSCPLicenseCheck()
        {
            if ((GetLicensedFunctions() & LicensedFunctions.NormalisedSCP) != LicensedFunctions.NormalisedSCP)
                throw new DicomException(599, "Network Normalised SCP functionality not licensed");
        }
    }

    private sealed class LicenseValidator
    {
        public LicensedFunctions RequiredFunctions;

        /// <summary>
        /// Rereads the stored fields. A changed Start or Expiry, or no overlap with
        /// RequiredFunctions, ends the application through ExitOnInconsistency.
        /// </summary>
        internal void VerifyLicense()
        {
            DicomLicense currentLicense = DicomLicense.CurrentLicense;
            currentLicense.ExtractFields(out LicenseTypes licenseTypes, out LicensedFunctions licensedFunctions, out DateTime start, out DateTime expiry, out LicenceOrigin origin);

            if (start != currentLicense.Start || expiry != currentLicense.Expiry || (licensedFunctions & RequiredFunctions) == 0)
            {
                LicenseGuard.ExitOnInconsistency();
            }
        }
    }
}
