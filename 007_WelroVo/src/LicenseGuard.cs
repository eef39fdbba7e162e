/*
 * Gates each licensed feature area behind a check that callers run before doing the work. Each
 * Ensure method first calls SetFunctionality, which refreshes an out-of-window RAM license and now
 * and then starts a background consistency check. It then constructs a nested guard whose static
 * constructor tests the feature bits from Functions. A static constructor runs once, so each
 * guard's verdict is fixed for the process, and a failure surfaces as a DicomException with code
 * 599.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// License Manager for functionality control.
/// </summary>
internal sealed class LicenseGuard
{
	private class LicenseActivationGuard
	{
		/// <summary>
		/// Runs once, on the first read of Functions. With no current license, a positive
		/// SuppressLicenceExceptionGUI registry word skips both the dialog and the
		/// CheckLicense(true) call. Otherwise the activation dialog is shown modally before the
		/// check.
		/// </summary>
		static LicenseActivationGuard()
		{
			if( DicomLicense.CurrentLicense == null )
			{
				int suppress = DicomGlobal.GetRegWord("SuppressLicenceExceptionGUI",0);
				if( suppress > 0 )
					return;

				DicomLicense.Dialog.ShowActivation(true);
				DicomLicense.Dialog.ShowDialog();
			}

			LicenseChecker2.CheckLicense(true);
		}
	}

	private class ReadLicenseGuard
	{
		static ReadLicenseGuard()
		{
			// Every bit of Read must be set. Reading Functions throws when no license exists, and
			// any exception here reaches callers as TypeInitializationException.
			if( (LicenseGuard.Functions & LicensedFunctions.Read) == LicensedFunctions.Read )
				return;

			throw new DicomException(599,"Read functionality not licensed");
		}
	}

	private class WriteLicenseGuard
	{
		static WriteLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.Write) == LicensedFunctions.Write )
				return;

			throw new DicomException(599,"Write functionality not licensed");
		}
	}

	private class ViewerLicenseGuard
	{
		static ViewerLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.Viewer) == LicensedFunctions.Viewer )
				return;

			throw new DicomException(599,"Viewer not licensed");
		}
	}

	private class InitiatorLicenseGuard
	{
		static InitiatorLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.Initiator) == LicensedFunctions.Initiator )
				return;

			throw new DicomException(599,"Network Initiator functionality not licensed");
		}
	}

	private class AcceptorLicenseGuard
	{
		static AcceptorLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.Acceptor) == LicensedFunctions.Acceptor )
				return;

			throw new DicomException(599,"Network Acceptor functionality not licensed");
		}
	}

	private class QuerySCPLicenseGuard
	{
		static QuerySCPLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.QuerySCP) == LicensedFunctions.QuerySCP )
				return;

			throw new DicomException(599,"Network Query SCP functionality not licensed");
		}
	}

	private class NormalisedSCPLicenseGuard
	{
		static NormalisedSCPLicenseGuard()
		{
			if( (LicenseGuard.Functions & LicensedFunctions.NormalisedSCP) == LicensedFunctions.NormalisedSCP )
				return;

			throw new DicomException(599,"Network Normalised SCP functionality not licensed");
		}
	}

	private sealed class LicenseFunctionValidator
	{
		/// <summary>
		/// Bits checked by ValidateLicense; sharing any one of them with the licensed bits is
		/// enough to pass.
		/// </summary>
		public LicensedFunctions RequiredFunction;

		internal void ValidateLicense()
		{
			LicenseTypes lt;
			LicensedFunctions lf;
			DateTime dtStart, dtExpiry;
			LicenseDetails details;

			DicomLicense lic = DicomLicense.CurrentLicense;
			lic.ReadDetails(out lt, out lf, out dtStart, out dtExpiry, out details);

			// Halts the application if the details read back differ from the license's own Start
			// or Expiry, or share no bit with RequiredFunction. Example: RequiredFunction Read,
			// with lf holding Read and Write, passes.
			if( dtStart != lic.Start || dtExpiry != lic.Expiry || (lf & RequiredFunction) == LicensedFunctions.None )
				LicenseGuard.HaltOnInconsistency();
		}
	}

	static void SetFunctionality(LicensedFunctions functions)
	{
		LicenseFunctionValidator validator = new LicenseFunctionValidator();
		validator.RequiredFunction = functions;

		// With no license nothing is checked here; the guard's later read of Functions raises the
		// missing-license error.
		if( DicomLicense.CurrentLicense == null )
		{
			Logger.LogInfoLine("CurrentLicense","NULL");
			return;
		}

		lock( typeof(DicomLicense) )
		{
			if( DicomLicense.CurrentLicense.IsRamLicense )
			{
				DateTime datetime = DateTime.Now;

				// Only RAM licenses are checked against the clock. While now is before Start or
				// after Expiry, the license is refreshed and the time re-read. A failed refresh
				// throws.
				while( DicomLicense.CurrentLicense.Start > datetime || DicomLicense.CurrentLicense.Expiry < datetime )
				{
					if( !DicomLicense.RefreshCurrentLicense() )
					{
						Logger.LogInfoLine("Invalid License validity time", string.Empty);
						throw new DicomException(599,"Invalid License validity time");
					}

					datetime = DateTime.Now;
				}
			}

			// Next(1000) yields 0 to 999, so about one call in a thousand runs ValidateLicense on
			// its own thread without blocking this call.
			if( new Random().Next(1000) == 567 )
				new Thread(new ThreadStart(validator.ValidateLicense)).Start();
		}
	}

	internal static void EnsureViewerLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.Viewer);
			// Constructing the guard runs its static constructor only on first use; later calls
			// reuse that first verdict.
			new ViewerLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			// A failed static constructor throws TypeInitializationException on every later use,
			// so every call after a denial is also mapped here.
			throw new DicomException(599,"Viewer Operations are not Licensed");
		}
	}

	internal static void EnsureReadLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.Read);
			new ReadLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"Read Operations are not Licensed");
		}
	}

	internal static void EnsureWriteLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.Write);
			new WriteLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"Write Operations are not Licensed");
		}
	}

	internal static void EnsureInitiatorLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.Initiator);
			new InitiatorLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"Initiator Operations are not Licensed");
		}
	}

	internal static void EnsureAcceptorLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.Acceptor);
			new AcceptorLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"Acceptor Operations are not Licensed");
		}
	}

	internal static void EnsureQuerySCPLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.QuerySCP);
			new QuerySCPLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"QuerySCP Operations are not Licensed");
		}
	}

	internal static void EnsureNormalisedSCPLicensed()
	{
		try
		{
			SetFunctionality(LicensedFunctions.NormalisedSCP);
			new NormalisedSCPLicenseGuard();
		}
		catch( TypeInitializationException )
		{
			throw new DicomException(599,"NormalisedSCP Operations are not Licensed");
		}
	}

	private static LicensedFunctions Functions
	{
		get
		{
			// Forces the one-time activation step before the license is consulted.
			new LicenseActivationGuard();

			if( DicomLicense.CurrentLicense == null )
				throw new DicomException(599,"No WelroVo License found");

			// CheckLicense(false) supplies the licensed bits the guards test.
			return LicenseChecker2.CheckLicense(false);
		}
	}

	internal static void HaltOnInconsistency()
	{
		Logger.Log(null, LogLevel.L_ERROR, "License Inconsistency");
		// Application.Exit closes the Windows Forms message loops and returns, so the calling
		// thread carries on afterward.
		Application.Exit();
	}
}
