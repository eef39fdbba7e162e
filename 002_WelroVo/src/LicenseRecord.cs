/*
 * Manages license tokens for this machine: checking them, saving them, finding them again, and
 * calling a remote license service. Validate turns a token into bytes, and ParseLicenseData
 * accepts them only when their first four bytes, as hex, match an entry of LicenseBase.h();
 * LoadLicense wraps that check. StoreLicense hashes the user's key and saves the token through
 * DicomLicense, or else in the registry and license files, which LoadAllLicenses and FindLicense
 * read back. Files hold key-then-token line pairs. All web methods share one lazily created
 * LicenseService and retry once with proxy credentials when the proxy asks for authentication.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;
using WelroVo.ZenmeRen;
using Microsoft.Win32;

/// <summary>
/// One decoded license token together with the hashed key it was stored under. Fields l, m, n and
/// o, inherited from LicenseBase, are filled by ParseLicenseData.
/// </summary>
internal class LicenseRecord : LicenseBase {
    /// <summary>
    /// Built once in the static constructor and used by every Validate call to decode tokens.
    /// </summary>
    private static readonly Cipher cipherKey;
    static LicenseRecord() {
        cipherKey = Cipher.b( 3 );
    }
    /// <summary>
    /// Shared by every web call in this class. Created on first use by GetService, so a Url or
    /// Proxy set by one call stays in place for later calls.
    /// </summary>
    internal static LicenseService ActivationService;
    /// <summary>
    /// Cached result of SystemIdentity.GetLicenseFilePaths, filled on the first GetMachineIds call
    /// and reused afterwards.
    /// </summary>
    private static String[] licenseFilePaths;



    /// <summary>
    /// The hashed key (see HashKey) that this token was stored under. FindLicense compares against
    /// it directly, so it must never hold the raw key.
    /// </summary>
    internal string key;

    /// <summary>
    /// Private, so instances are only created by LoadLicense, which sets key only after the token
    /// passes Validate.
    /// </summary>
    private LicenseRecord() {

    }

    /// <summary>
    /// The raw token text, set by Validate only after the token parses and its ID matches.
    /// </summary>
    private string signature;
    /// <summary>
    /// Creates the service on first call. Later calls return the same instance, along with any Url
    /// or Proxy earlier callers set on it.
    /// </summary>
    internal static LicenseService GetService() {
        if ( ActivationService == null ) {
            ActivationService = new LicenseService();
        }
        return ActivationService;
    }


    /// <summary>
    /// Despite the name, this returns file paths. LoadAllLicenses reads each one as a license file.
    /// </summary>
    internal static String[] GetMachineIds() {
        if ( licenseFilePaths == null ) {
            licenseFilePaths = SystemIdentity.GetLicenseFilePaths();
        }
        return licenseFilePaths;
    }


    internal string ReadSignature() { return signature; }
    /// <summary>
    /// Validates token A_0 and, on success, attaches the key A_1 to the new record. On failure it
    /// returns null, after calling LicenseBase.b with 599 first when A_2 is true. StoreLicense and
    /// the token path of LoadAllLicenses pass true; the registry and file readers pass false so
    /// they can skip bad entries.
    /// </summary>
    internal static LicenseRecord LoadLicense( string A_0, string A_1, bool A_2 ) {
        LicenseRecord lt = new LicenseRecord();
        if ( lt.Validate( A_0 ) ) {
            lt.key = A_1;
            return lt;
        }
        if ( A_2 ) {
            LicenseBase.b( 599, "Machine ID Mismatch" );
        }
        Logger.LogConfigValue( "Machine ID mismatch in License token", A_0 );
        return null;
    }

    private void SetSignature( String A_0 ) { signature = A_0; }


    /// <summary>
    /// Inserts a dash after each group of four characters, with no dash at the end. For
    /// "AAAABBBBCCCCDDDD" (length 16), p = 3, and the insert points 4, 9 and 14 give
    /// "AAAA-BBBB-CCCC-DDDD". Each earlier dash shifts later groups, hence the stride of 5. A
    /// 10-character string gets one dash, "XXXX-XXXXXX". Strings shorter than 8 give p &lt;= 0 and
    /// come back unchanged.
    /// </summary>
    internal static string FormatSerial( String A_0 ) {
        int p = A_0.Length/4 - 1;
        for ( int i = 0; i < p; ++i ) {
            A_0 = A_0.Substring( 0, i*5 + 4 ) + "-" + A_0.Substring( i*5 + 4 );
        }
        return A_0;
    }


    /// <summary>
    /// Returns true only if the token decodes and ParseLicenseData accepts it against the ID list
    /// from LicenseBase.h(). Any exception counts as invalid, including the ArgumentException
    /// BitConverter throws when the decoded bytes are fewer than 12.
    /// </summary>
    internal bool Validate( String A_0 ) {
        try {
            Byte[] b = Cipher.a( TextEncoder.a( A_0 ), cipherKey, CipherMode.a ).g();
            Boolean f = ParseLicenseData( b, LicenseBase.h() );
            if ( f ) {
                // Records the token text only on success, so ReadSignature on a record from
                // LoadLicense always holds the accepted token.
                SetSignature( A_0 );
            }
            return f;
        }
        catch ( Exception ) {
            return false;
        }
    }

    /// <summary>
    /// Appends the key/token pair to every path from LicenseBase.b() and returns how many writes
    /// succeeded. StoreLicense treats any count above zero as stored.
    /// </summary>
    internal static Int32 WriteLicensesToFiles( String A_0, String A_1, UInt16 A_2 ) {
        Int32 ret = 0;
        String[] paths = LicenseBase.b();
        for ( Int32 i = 0; i < paths.Length; ++i ) {
            String fileName = paths[i];
            try {
                // Passing ret by ref lets AppendToFile raise the count only once its write has
                // finished.
                AppendToFile( A_0, A_1, ref ret, fileName );
            }
            catch ( UnauthorizedAccessException ) {
                // When the shared path is not writable, the same file is retried under
                // LocalApplicationData. AppPaths.ade is set to that folder as well. Other
                // exceptions skip the path without raising the count.
                AppPaths.ade = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
                AppendToFile( A_0, A_1, ref ret, fileName.Replace( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) ) );
            }
            catch ( Exception ) {
            }
        }
        return ret;
    }

    /// <summary>
    /// Writes one record as two lines, A_0 then A_1: key then token. ReadLicenseFile and
    /// UpdateLicenseFile read in this same pair order. The file is opened in append mode, so
    /// earlier records are kept, and the directory is created first so a fresh install can write.
    /// </summary>
    private static void AppendToFile( String A_0, String A_1, ref Int32 A_2, String A_3 ) {
        Directory.CreateDirectory( Path.GetDirectoryName( A_3 ) );
        StreamWriter sw = new StreamWriter( A_3, true );
        sw.WriteLine( A_0 );
        sw.WriteLine( A_1 );
        sw.Close();
        // Runs only if every step above succeeded, because any exception leaves the method before
        // this line.
        A_2 = A_2 + 1;
    }

    /// <summary>
    /// Stores the token A_2 as a value named A_1 under the subkey that LicenseBase.b returns for
    /// hive A_0. A missing subkey or any exception from SetValue gives false, so StoreLicense can
    /// try the other stores.
    /// </summary>
    private static Boolean WriteRegistryValue( RegistryKey A_0, String A_1, String A_2, UInt16 A_3 ) {
        RegistryKey rk = LicenseBase.b( A_0 );
        try {
            if ( rk == null ) {
                return false;
            }
            rk.SetValue( A_1, (Object)A_2 );
            return true;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// SHA-1 of A_0, encoded with LicenseBase.ack, as uppercase hex. The 20 hash bytes give a
    /// 40-character string. This string becomes the registry value name and the first line of each
    /// file record.
    /// </summary>
    private static string HashKey( string A_0 ) {
        byte[] hash = new SHA1CryptoServiceProvider().ComputeHash( LicenseBase.ack.GetBytes( A_0 ) );
        string result = "";
        foreach ( byte b in hash ) {
            result += b.ToString( "X2" );
        }
        return result;
    }

    /// <summary>
    /// Validates token A_1 first, then saves it under the hashed key A_0. If
    /// DicomLicense.InvokeStoreLicense fails, it tries the registry and license files. A_2 gets a
    /// status message. The record is returned whether or not storing worked.
    /// </summary>
    internal static LicenseRecord StoreLicense( string A_0, string A_1, out string A_2 ) {
        string hashedKey = HashKey( A_0 );
        LicenseRecord lt = LoadLicense( A_1, hashedKey, true );
        bool stored = DicomLicense.InvokeStoreLicense( A_1, hashedKey );
        if ( !stored ) {
            bool machine;
            // LocalMachine is written only when DicomGlobal.MultimediaTimer is not Corner.Unknown2
            // or the process runs as administrator. Otherwise the machine store counts as failed,
            // and CurrentUser and the files still get the token.
            if ( DicomGlobal.MultimediaTimer != Corner.Unknown2 || DicomGlobal.IsRunningAsAdministrator ) {
                machine = WriteRegistryValue( Registry.LocalMachine, hashedKey, A_1, lt.m );
            }
            else {
                machine = false;
            }
            bool user = WriteRegistryValue( Registry.CurrentUser, hashedKey, A_1, lt.m );
            bool file = WriteLicensesToFiles( hashedKey, A_1, lt.m ) > 0;
            // The non-short-circuit | combines results already computed above. All three stores
            // have been tried by this point, and one success is enough.
            stored = machine | user | file;
        }
        if ( stored ) {
            A_2 = "License Obtained and Stored OK";
        }
        else {
            A_2 = "Failed to Store";
        }
        return lt;
    }

    /// <summary>
    /// Layout of the decoded bytes, read with BitConverter's byte order: bytes 0-3 form the ID, 4-5
    /// give m, 6-7 a day count, 8-9 n and 10-11 o. For example, leading bytes 1A 2B 3C 4D give the
    /// ID "1A2B3C4D", which must appear in A_1 or the token is rejected before any field is set.
    /// </summary>
    internal bool ParseLicenseData( byte[] A_0, IList<string> A_1 ) {
        string machineId = "";
        for ( int i = 0; i < 4; ++i ) {
            machineId += A_0[i].ToString( "X2" );
        }
        if ( !A_1.Contains( machineId ) ) {
            return false;
        }
        ushort days = BitConverter.ToUInt16( A_0, 6 );
        // 0xFFFF means no expiry, so l becomes DateTime.MaxValue. Any other count, such as 30,
        // sets l to TimestampedFlags.EpochDate plus 30 days.
        if ( days == 0xFFFF ) {
            l = DateTime.MaxValue;
        }
        else {
            l = TimestampedFlags.EpochDate + new TimeSpan( days, 0, 0, 0 );
        }
        m = BitConverter.ToUInt16( A_0, 4 );
        n = BitConverter.ToUInt16( A_0, 8 );
        o = BitConverter.ToUInt16( A_0, 10 );
        return true;
    }

    /// <summary>
    /// Adds each candidate from A_1 whose (n, o) pair is not yet in A_0, logging each one it adds.
    /// Because A_0 grows during the loop, a repeat pair later in A_1 is skipped too. The first
    /// source to supply a pair wins.
    /// </summary>
    private static void MergeLicenses( List<LicenseBase> A_0, List<LicenseBase> A_1 ) {
        foreach ( LicenseBase candidate in A_1 ) {
            bool found = false;
            foreach ( LicenseBase existing in A_0 ) {
                found = found | ( candidate.n == existing.n && candidate.o == existing.o );
            }
            if ( !found ) {
                A_0.Add( candidate );
                Logger.LogConfigValue( "   Licence found", String.Format( "{0}, {1}  [{2}]", candidate.m, candidate.l, ( candidate as LicenseRecord ).ReadSignature() ) );
            }
        }
    }

    /// <summary>
    /// The token from DicomLicense.RetrieveLicenseToken, when present, is used alone and the method
    /// returns at once. Otherwise it gathers from CurrentUser, then LocalMachine, then the
    /// LicenseBase.b() files, then the GetMachineIds files. MergeLicenses drops later (n, o)
    /// duplicates, so sources earlier in that order take precedence.
    /// </summary>
    internal static List<LicenseBase> LoadAllLicenses() {
        List<LicenseBase> licensesFound = new List<LicenseBase>();
        String token, tokenKey;
        if ( DicomLicense.RetrieveLicenseToken( out token, out tokenKey ) ) {
            licensesFound.Add( LoadLicense( token, tokenKey, true ) );
        }
        if ( licensesFound.Count != 0 ) {
            return licensesFound;
        }
        MergeLicenses( licensesFound, ReadRegistryLicenses( Registry.CurrentUser ) );
        MergeLicenses( licensesFound, ReadRegistryLicenses( Registry.LocalMachine ) );
        String[] paths = LicenseBase.b();
        for ( Int32 i = 0; i < paths.Length; ++i ) {
            MergeLicenses( licensesFound, ReadLicenseFile( paths[i] ) );
        }
        paths = GetMachineIds();
        for ( Int32 i = 0; i < paths.Length; ++i ) {
            MergeLicenses( licensesFound, ReadLicenseFile( paths[i] ) );
        }
        return licensesFound;
    }

    /// <summary>
    /// Treats every value under the licensing subkey from LicenseBase.c as a pair: the value name
    /// is the key and the string data is the token. Entries that fail LoadLicense are logged and
    /// skipped. A missing subkey gives an empty list.
    /// </summary>
    private static List<LicenseBase> ReadRegistryLicenses( RegistryKey A_0 ) {
        Logger.LogConfigValue( "Reading registry", A_0.ToString() );
        List<LicenseBase> licensesFound = new List<LicenseBase>();
        RegistryKey rk = LicenseBase.c( A_0 );
        if ( rk == null ) {
            return licensesFound;
        }
        String[] strArray2 = rk.GetValueNames();
        for ( int i = 0; i < strArray2.Length; ++i ) {
            String str = strArray2[i];
            String str2 = rk.GetValue( str ) as String;
            LicenseRecord licenseFound = LoadLicense( str2, str, false );
            if ( licenseFound != null ) {
                Logger.LogMessage( null, LogLevel.L_LOG, String.Format( "{0}: {1}", rk, str2 ) );
                licensesFound.Add( licenseFound );
            }
            else {
                Logger.LogConfigValue( "Failed to obtain license from token", rk + "\\" + str2 );
            }
        }
        return licensesFound;
    }

    /// <summary>
    /// Reads the file as repeating key-line/token-line pairs, the format AppendToFile writes.
    /// Invalid pairs are logged and skipped. A missing file gives an empty list.
    /// </summary>
    private static List<LicenseBase> ReadLicenseFile( String A_0 ) {
        Logger.LogConfigValue( "Checking license file", A_0 );
        List<LicenseBase> licensesFound = new List<LicenseBase>();
        if ( !File.Exists( A_0 ) ) {
            return licensesFound;
        }
        StreamReader sr = new StreamReader( A_0 );
        while ( !sr.EndOfStream ) {
            String key = sr.ReadLine();
            String licenseStr = sr.ReadLine();
            LicenseRecord lt = LoadLicense( licenseStr, key, false );
            if ( lt != null ) {
                Logger.LogMessage( null, LogLevel.L_LOG, A_0 + ": " + licenseStr );
                licensesFound.Add( lt );
            }
            else {
                Logger.LogConfigValue( "Failed to initiate license from file", A_0 );
            }
        }
        sr.Close();
        return licensesFound;
    }
    /// <summary>
    /// "ALL" is the special name that makes DeleteRegistryValues remove every value under the
    /// subkey.
    /// </summary>
    internal static void ClearRegistry( RegistryKey A_0 ) {
        DeleteRegistryValues( A_0, "ALL" );
    }
    /// <summary>
    /// Deletes the value named A_1 under the subkey from LicenseBase.b, or every value when A_1 is
    /// "ALL". The do/while(false) lets a missing subkey exit through break without deleting
    /// anything.
    /// </summary>
    internal static void DeleteRegistryValues( RegistryKey A_0, String A_1 ) {
        RegistryKey rk = LicenseBase.b( A_0 );
        do {
            if ( rk == null ) {
                break;
            }
            String[] v = rk.GetValueNames();
            for ( int i = 0; i < v.Length; ++i ) {
                String name = v[i];
                if ( name == A_1 || A_1 == "ALL" ) {
                    rk.DeleteValue( name );
                }
            }
        }
        while ( false );
    }
    /// <summary>
    /// Deletes every listed file that exists. Per-file errors are swallowed so one locked file does
    /// not stop the rest.
    /// </summary>
    internal static void DeleteFiles( IEnumerable<string> A_0 ) {
        foreach ( String fn in A_0 ) {
            try {
                if ( File.Exists( fn ) ) {
                    File.Delete( fn );
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Rewrites license file A_0 without the record whose key line equals A_1. Kept pairs are
    /// copied to A_0 + ".tmp", and that file then replaces the original. The original's creation
    /// time is copied onto the new file so it does not change.
    /// </summary>
    internal static void UpdateLicenseFile( String A_0, String A_1 ) {
        if ( !File.Exists( A_0 ) ) {
            return;
        }
        StreamReader f1 = null;
        StreamWriter f2 = null;
        String tmp = A_0 + ".tmp";
        DateTime dt = DateTime.Now;
        try {
            FileInfo fInfo = new FileInfo( A_0 );
            dt = fInfo.CreationTimeUtc;
            Directory.CreateDirectory( Path.GetDirectoryName( A_0 ) );
            f1 = new StreamReader( A_0 );
            f2 = new StreamWriter( tmp, false );
            // Reads two lines per pass to stay aligned with the key/token pairs. Comparing only
            // the key line drops the whole pair.
            while ( 0 <= f1.Peek() ) {
                String key = f1.ReadLine();
                String license = f1.ReadLine();
                if ( key != A_1 ) {
                    f2.WriteLine( key );
                    f2.WriteLine( license );
                }
            }
        }
        finally {
            try { f1.Close(); } catch { }
            try { f2.Close(); } catch { }
            // Runs in the finally block, so the temp file replaces the original even when the copy
            // loop threw.
            File.Delete( A_0 );
            File.Move( tmp, A_0 );
            FileInfo fInfo = new FileInfo( A_0 );
            fInfo.CreationTimeUtc = dt;
        }
    }

    /// <summary>
    /// Sends IDs A_0 with A_1, A_2 and the file version to service.RemoveLicense. Only an exact
    /// "SUCCESS" reply counts as Success. A_3 to A_5 are the proxy user, password and domain. A
    /// non-empty A_6 replaces the service Url.
    /// </summary>
    internal static ActivationStatus ActivateLicense( List<string> A_0, String A_1, String A_2, String A_3, String A_4, String A_5, String A_6 ) {
        ActivationStatus res;
        LicenseService service = GetService();
        if ( A_6 != "" )
            service.Url = A_6;

        // The loop runs a second time only through continue, after proxy credentials are
        // installed. Every other path reaches return, so the service is called at most twice.
        while ( true ) {
            try {
                if ( service.RemoveLicense( A_0.ToArray(), A_1, A_2, DicomGlobal.FileVersion ) == "SUCCESS" )
                    res = ActivationStatus.Success;
                else
                    res = ActivationStatus.GeneralFailure;
            }
            catch ( WebException webException ) {
                // No response means the request never got an HTTP answer, so the log message is
                // chosen from the transport status.
                if ( webException.Response == null ) {
                    switch ( webException.Status ) {
                        case WebExceptionStatus.ConnectFailure:
                            LicenseBase.d( "ERROR DeActivating License: Failed to connect to license server" );
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            LicenseBase.d( "ERROR DeActivating License: The license server name could not be resolved" );
                            break;
                        case WebExceptionStatus.Timeout:
                            LicenseBase.d( "ERROR DeActivating License: Timed out connecting to license server" );
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            LicenseBase.d( "ERROR DeActivating License: Proxy Server prohibited connection to the license server" );
                            break;
                        default:
                            LicenseBase.d( "ERROR DeActivating License: " + webException.Message );
                            break;
                    }
                }
                else if ( ( (HttpWebResponse)webException.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired ) {
                    // Credentials are already set, so the proxy refused them. Stop here instead of
                    // retrying forever.
                    if ( service.Proxy != null && service.Proxy.Credentials != null ) {
                        LicenseBase.d( "ERROR DeActivating License: Proxy authentication Required" );
                        LicenseBase.d( webException.Message );
                    }
                    else {
                        // First proxy-auth failure: switch to the system default proxy with the
                        // supplied user, password and domain, then send the request again.
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential( A_3, A_4, A_5 );
                        continue;
                    }
                }
                else {
                    LicenseBase.d( "ERROR DeActivating License: Web operation failed" );
                    LicenseBase.d( webException.Message );
                }
                res = ActivationStatus.GeneralFailure;
            }
            catch ( InvalidOperationException invalidOperationException ) {
                LicenseBase.d( "ERROR DeActivating License: Web operation failed " + invalidOperationException.Message );
                res = ActivationStatus.GeneralFailure;
            }
            catch ( Exception exception ) {
                LicenseBase.d( "ERROR DeActivating License: " + exception.Message );
                res = ActivationStatus.GeneralFailure;
            }
            return res;
        }
    }


    /// <summary>
    /// Calls service.RemoveRAMLicense with A_4. An empty or null reply in A_5 means Success, and
    /// any text means GeneralFailure. On exceptions A_5 holds the logged error text instead. A_0 to
    /// A_2 are proxy credentials, and a non-empty A_3 replaces the Url.
    /// </summary>
    internal static ActivationStatus GetRamLicense( String A_0, String A_1, String A_2, String A_3, String A_4, out String A_5 ) {
        ActivationStatus res;
        LicenseService service = GetService();
        A_5 = "";
        if ( A_3 != "" )
            service.Url = A_3;

        while ( true ) {
            try {
                A_5 = service.RemoveRAMLicense( A_4 );
                if ( String.IsNullOrEmpty( A_5 ) )
                    res = ActivationStatus.Success;
                else
                    res = ActivationStatus.GeneralFailure;

            }
            catch ( WebException webException ) {
                if ( webException.Response == null ) {
                    switch ( webException.Status ) {
                        case WebExceptionStatus.ConnectFailure:
                            A_5 = "ERROR Getting RAMLicense: Failed to connect to license server";
                            LicenseBase.d( A_5 );
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            A_5 = "ERROR Getting RAMLicense: The license server name could not be resolved";
                            LicenseBase.d( A_5 );
                            break;
                        case WebExceptionStatus.Timeout:
                            A_5 = "ERROR Getting RAMLicense: Timed out connecting to license server";
                            LicenseBase.d( A_5 );
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            A_5 = "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                            LicenseBase.d( A_5 );
                            break;
                        default:
                            A_5 = "ERROR Getting RAMLicense: " + webException.Message;
                            LicenseBase.d( A_5 );
                            break;
                    }
                }
                else if ( ( (HttpWebResponse)webException.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired ) {
                    if ( service.Proxy != null && service.Proxy.Credentials != null ) {
                        A_5 = "ERROR Getting RAMLicense: Proxy authentication Required";
                        LicenseBase.d( A_5 );
                        LicenseBase.d( webException.Message );
                    }
                    else {
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential( A_0, A_1, A_2 );
                        continue;
                    }
                }
                else {
                    A_5 = "ERROR Getting RAMLicense: Web operation failed";
                    LicenseBase.d( A_5 );
                    LicenseBase.d( webException.Message );
                }
                res = ActivationStatus.GeneralFailure;
            }
            catch ( InvalidOperationException invalidOperationException ) {
                A_5 = "ERROR Getting RAMLicense: Web operation failed " + invalidOperationException.Message;
                LicenseBase.d( A_5 );
                res = ActivationStatus.GeneralFailure;
            }
            catch ( Exception exception ) {
                A_5 = "ERROR Getting RAMLicense: " + exception.Message;
                LicenseBase.d( A_5 );
                res = ActivationStatus.GeneralFailure;
            }

            return res;
        }
    }

    /// <summary>
    /// Requests a license from service.RamLicense2 with A_0, A_2, the current tick count and A_1.
    /// The returned bytes go to A_7 and the message to A_8. An empty message means Success. Two
    /// specific server errors map to Refused, and any other message maps to GeneralFailure. A_3 to
    /// A_5 are proxy credentials, and a non-empty A_6 replaces the Url.
    /// </summary>
    internal static ActivationStatus ActivateRamLicense( String A_0, String A_1, String A_2, String A_3, String A_4, String A_5, String A_6, out byte[] A_7, out String A_8 ) {
        ActivationStatus result;
        LicenseService service = GetService();
        A_8 = "";
        A_7 = null;
        if ( A_6 != "" )
            service.Url = A_6;

        while ( true ) {
            try {
                // The out parameter A_8 is written by the service call, so the message checked
                // below comes from the server, not from the default set above.
                A_7 = service.RamLicense2( A_0, A_2, DateTime.Now.Ticks, A_1, out A_8 );
                if ( ( !String.IsNullOrEmpty( A_8 ) ) ) {
                    if ( A_8.Equals( "ERROR: Maximum Number of Concurrent Licenses Reached" ) ) {
                        result = ActivationStatus.Refused;
                    }
                    else if ( A_8.Equals( "ERROR: Unknown Authentication ID" ) ) {
                        result = ActivationStatus.Refused;
                    }
                    else {
                        result = ActivationStatus.GeneralFailure;
                    }
                }
                else {
                    result = ActivationStatus.Success;
                }
            }
            catch ( WebException exc ) {
                if ( exc.Response == null ) {
                    switch ( exc.Status ) {
                        case WebExceptionStatus.ConnectFailure:
                            A_8 = "ERROR Getting RAMLicense: Failed to connect to license server";
                            LicenseBase.d( A_8 );
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            A_8 = "ERROR Getting RAMLicense: The license server name could not be resolved";
                            LicenseBase.d( A_8 );
                            break;
                        case WebExceptionStatus.Timeout:
                            A_8 = "ERROR Getting RAMLicense: Timed out connecting to license server";
                            LicenseBase.d( A_8 );
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            A_8 = "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                            LicenseBase.d( A_8 );
                            break;
                        default:
                            A_8 = "ERROR Getting RAMLicense: " + exc.Message;
                            LicenseBase.d( A_8 );
                            break;
                    }
                }
                else if ( ( (HttpWebResponse)exc.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired )
                {
                    if ( service.Proxy != null && service.Proxy.Credentials != null ) {
                        A_8 = "ERROR Getting RAMLicense: Proxy authentication Required";
                        LicenseBase.d( A_8 );
                        LicenseBase.d( exc.Message );
                    }
                    else {
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential( A_3, A_4, A_5 );
                        continue;
                    }
                }
                else {
                    A_8 = "ERROR Getting RAMLicense: Web operation failed";
                    LicenseBase.d( A_8 );
                    LicenseBase.d( exc.Message );
                }

                result = ActivationStatus.GeneralFailure;
            }
            catch ( InvalidOperationException exc ) {
                A_8 = "ERROR Getting RAMLicense: Web operation failed " + exc.Message;
                LicenseBase.d( A_8 );
                result = ActivationStatus.GeneralFailure;
            }
            catch ( Exception exc ) {
                A_8 = "ERROR Getting RAMLicense: " + exc.Message;
                LicenseBase.d( A_8 );
                result = ActivationStatus.GeneralFailure;
            }

            return result;
        }
    }

    /// <summary>
    /// Fetches the active-license bytes for A_0 into A_5 and returns Success as soon as the call
    /// completes. On failure A_5 stays null. A_1 to A_3 are proxy credentials, and a non-empty A_4
    /// replaces the Url.
    /// </summary>
    internal static ActivationStatus GetActiveRamLicenses( String A_0, String A_1, String A_2, String A_3, String A_4, out byte[] A_5 ) {
        ActivationStatus res;
        LicenseService service = GetService();
        if ( A_4 != "" )
            service.Url = A_4;
        A_5 = null;

        while ( true ) {
            try {
                A_5 = service.GetActiveRamLicenses( A_0 );
                return ActivationStatus.Success;
            }
            catch ( WebException webException ) {
                if ( webException.Response == null ) {
                    switch ( webException.Status ) {
                        case WebExceptionStatus.ConnectFailure:
                            LicenseBase.d( "ERROR getting activate RAMLicense Info: Failed to connect to license server" );
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            LicenseBase.d( "ERROR getting activate RAMLicense Info: The license server name could not be resolved" );
                            break;
                        case WebExceptionStatus.Timeout:
                            LicenseBase.d( "ERROR getting activate RAMLicense Info: Timed out connecting to license server" );
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            LicenseBase.d( "ERROR getting activate RAMLicense Info: Proxy Server prohibited connection to the license server" );
                            break;
                        default:
                            LicenseBase.d( "ERROR getting activate RAMLicense Info: " + webException.Message );
                            break;
                    }
                }
                else if ( ( (HttpWebResponse)webException.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired ) {
                    if ( service.Proxy != null && service.Proxy.Credentials != null ) {
                        LicenseBase.d( "ERROR Getting RAMLicense: Proxy authentication Required" );
                        LicenseBase.d( webException.Message );
                    }
                    else {
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential( A_1, A_2, A_3 );
                        continue;
                    }
                }
                else {
                    LicenseBase.d( "ERROR Getting RAMLicense: Web operation failed" );
                    LicenseBase.d( webException.Message );
                }
                res = ActivationStatus.GeneralFailure;
            }
            catch ( InvalidOperationException invalidOperationException ) {
                LicenseBase.d( "ERROR Getting RAMLicense: Web operation failed " + invalidOperationException.Message );
                res = ActivationStatus.GeneralFailure;
            }
            catch ( Exception exception ) {
                LicenseBase.d( "ERROR Getting RAMLicense: " + exception.Message );
                res = ActivationStatus.GeneralFailure;
            }
            return res;
        }
    }

    /// <summary>
    /// Sends A_0 to service.LicenseDiagnostic. A result of 0 means Success and any other value
    /// GeneralFailure. Unlike the other web methods, a null A_4 also leaves the Url unchanged.
    /// </summary>
    internal static ActivationStatus DiagnoseLicense( String A_0, String A_1, String A_2, String A_3, String A_4 ) {
        LicenseService service = GetService();
        ActivationStatus res;
        if ( !String.IsNullOrEmpty( A_4 ) )
            service.Url = A_4;

        while ( true ) {
            try {
                res = service.LicenseDiagnostic( A_0 ) == 0 ? ActivationStatus.Success : ActivationStatus.GeneralFailure;
            }
            catch ( WebException exception ) {
                // Same single proxy retry as the other web methods, folded into one condition. Any
                // other web error is logged and reported as GeneralFailure.
                if ( exception.Response != null && ( (HttpWebResponse)exception.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                     && ( service.Proxy == null || service.Proxy.Credentials == null ) ) {
                    service.Proxy = WebRequest.DefaultWebProxy;
                    service.Proxy.Credentials = new NetworkCredential( A_1, A_2, A_3 );
                    continue;
                }
                LicenseBase.d( "Error Sending MachineIDInfo: " + exception.Message );
                res = ActivationStatus.GeneralFailure;
            }
            catch ( Exception exception ) {
                LicenseBase.d( "Error Sending MachineIDInfo: " + exception.Message );
                res = ActivationStatus.GeneralFailure;
            }
            return res;
        }
    }


    /// <summary>
    /// Requests a token with RequestLicense, then sorts the reply in A_6. "ERROR: Unknown
    /// Authentication ID" becomes GeneralFailure. Any other "ERROR" text becomes Refused when the
    /// call itself succeeded; a connection failure leaves A_10 at GeneralFailure. Any other reply
    /// is treated as a token and stored under key A_0, and StoreLicense then sets A_5 and the
    /// returned record.
    /// </summary>
    internal static LicenseRecord ActivateLicenseOnline( String A_0, String A_1, String A_2, String A_3, String A_4, out String A_5, out String A_6, String A_7, String A_8, String A_9, out ActivationStatus A_10, LicenseActivationMethod A_11 ) {
        RequestLicense( A_0, A_1, A_2, A_3, A_4, A_7, A_8, A_9, out A_10, out A_6, A_11 );
        if ( A_6 == "ERROR: Unknown Authentication ID" ) {
            if ( A_10 == ActivationStatus.Success ) {
                A_10 = ActivationStatus.GeneralFailure;
            }
        }
        else if ( A_6.StartsWith( "ERROR" ) ) {
            if ( A_10 == ActivationStatus.Success ) {
                A_10 = ActivationStatus.Refused;
            }
        }
        else {
            return StoreLicense( A_0, A_6, out A_5 );
        }
        // On an error reply, the server or connection message is passed back as the status text
        // and no record is returned.
        A_5 = A_6;
        return null;
    }

    private static string GetHostAddressList() {
        string str = "";
        System.Net.IPAddress[] hostAddresses = System.Net.Dns.GetHostAddresses( Dns.GetHostName() );
        if ( hostAddresses.Length == 0 ) {
            return "localhost";
        }
        foreach ( System.Net.IPAddress address in hostAddresses ) {
            str = str + address + " ";
        }
        return str;
    }

    /// <summary>
    /// A_8 starts as GeneralFailure and becomes Success only when GetLicense2 returns. Every
    /// failure path writes an "ERROR"-prefixed text to A_9, which ActivateLicenseOnline relies on.
    /// A_0, A_2 and A_3 go to the server, and A_1 is sent as OriginalLicense when non-empty. A_5 to
    /// A_7 are proxy credentials.
    /// </summary>
    private static void RequestLicense( String A_0, String A_1, String A_2, String A_3, String A_4, String A_5, String A_6, String A_7, out ActivationStatus A_8, out string A_9, LicenseActivationMethod A_10 ) {
        A_8 = ActivationStatus.GeneralFailure;
        LicenseService service = GetService();
        if ( A_4 != "" )
            service.Url = A_4;
        List<String> activationInfo = new List<String>();
        // The machine description is skipped for the Offline method. If gathering it throws, the
        // list holds only the entries added before the failure, plus the error text.
        if ( A_10 != LicenseActivationMethod.Offline ) {
            try {
                String machineIds = "";
                foreach ( String id in LicenseBase.h() ) {
                    // Each ID is preceded by a space, so the joined string starts with one.
                    machineIds = machineIds + " " + id;
                }
                activationInfo.Add( "IPs = " + GetHostAddressList() );
                activationInfo.Add( "Machine = " + Environment.MachineName );
                activationInfo.Add( "User = " + Environment.UserDomainName + "\\" + Environment.UserName );
                activationInfo.Add( "Interactive = " + Environment.UserInteractive.ToString() );
                activationInfo.Add( "OS = " + Environment.OSVersion );
                activationInfo.Add( "FileVersion = " + DicomGlobal.FileVersion );
                activationInfo.Add( "ActivationMethod = " + A_10.ToString() );
                activationInfo.Add( "MachineIDs = " + machineIds );
            }
            catch ( Exception exc ) {
                activationInfo.Add( "Failed to get machine info - " + exc.Message );
            }
        }
        if ( !String.IsNullOrEmpty( A_1 ) ) {
            activationInfo.Add( "OriginalLicense = " + A_1 );
        }
        while ( true ) {
            try {
                A_9 = service.GetLicense2( LicenseBase.g(), "WelroVo " + DicomGlobal.FileVersion, activationInfo.ToArray(), A_0, A_2, A_3, "Workstation" );
                A_8 = ActivationStatus.Success;
            }
            catch ( WebException exc ) {
                LicenseBase.d( exc.Message );
                if ( exc.Response == null ) {
                    switch ( exc.Status ) {
                        case WebExceptionStatus.ConnectFailure:
                            A_9 = "ERROR: Failed to connect to license server";
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            A_9 = "ERROR: The license server name could not be resolved";
                            break;
                        case WebExceptionStatus.Timeout:
                            A_9 = "ERROR: Timed out connecting to license server";
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            A_9 = "ERROR: Proxy Server prohibited connection to the license server";
                            break;
                        default:
                            A_9 = "ERROR: " + exc.Message;
                            break;
                    }
                }
                else if ( ( (HttpWebResponse)exc.Response ).StatusCode == HttpStatusCode.ProxyAuthenticationRequired ) {
                    if ( service.Proxy != null && service.Proxy.Credentials != null ) {
                        A_9 = "ERROR: Proxy authentication Required";
                        LicenseBase.d( exc.Message );
                    }
                    else {
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential( A_5, A_6, A_7 );
                        continue;
                    }
                }
                else {
                    A_9 = "ERROR: Web operation failed";
                    LicenseBase.d( exc.Message );
                }
            }
            catch ( InvalidOperationException exc2 ) {
                A_9 = "ERROR: Web operation failed";
                LicenseBase.d( exc2.Message );
            }
            catch ( Exception exc3 ) {
                A_9 = "ERROR: " + exc3.Message;
                LicenseBase.d( exc3.Message );
            }
            return;
        }
    }

    /// <summary>
    /// Asks the fixed license-server URL about key A_0, using this host's first address or
    /// "localhost". A reply starting with "ERROR: SHUTDOWN" logs and exits the application. Any
    /// exception is logged as offline use and otherwise ignored.
    /// </summary>
    internal static void CheckOnlineLicense( string A_0 ) {
        LicenseService service = GetService();
        // This overwrites the Url on the shared service, so later web calls that pass an empty URL
        // will use this address.
        service.Url = "http://licenseserver.example/LicenseService.asmx";
        try {
            String ip;
            IPAddress[] hostAddresses = Dns.GetHostAddresses( Dns.GetHostName() );
            if ( hostAddresses.Length == 0 ) {
                ip = "localhost";
            }
            else {
                ip = hostAddresses[0].ToString();
            }
            if ( service.GetLicense( LicenseBase.g(), DicomGlobal.FileVersion, A_0, Process.GetCurrentProcess().MachineName, ip, "Workstation" ).StartsWith( "ERROR: SHUTDOWN" ) ) {
                LicenseBase.d( "Application Failure" );
                Application.Exit();
            }
            else {
                LicenseBase.d( "Online Use. Machine Name :" + Process.GetCurrentProcess().MachineName + " IP :" + ip );
            }
        }
        catch ( Exception exc ) {
            LicenseBase.d( "Offline Use" );
            LicenseBase.d( exc.Message );
        }
    }

    /// <summary>
    /// Copies this record's fields into the out parameters. A_9 is always ScrollMode.Off and A_10
    /// is always null for this record type.
    /// </summary>
    internal override void ExportDetails( out string A_0, out ushort A_1, out ushort A_2, out string A_3, out LicensedFunctions A_4, out LicenseTypes A_5, out Boolean A_6, out DateTime A_7, out DateTime A_8, out ScrollMode A_9, out byte[] A_10 ) {
        A_0 = key;
        A_1 = n;
        A_2 = o;
        A_3 = ReadSignature();
        A_4 = j();
        A_5 = k();
        A_6 = i();
        A_7 = l;
        A_8 = p;
        A_9 = ScrollMode.Off;
        A_10 = null;
    }
    /// <summary>
    /// Hashes A_0 the same way StoreLicense did and returns the first loaded LicenseRecord stored
    /// under that hash, or null. This reloads every store on each call.
    /// </summary>
    internal static LicenseRecord FindLicense( String A_0 ) {
        String key = HashKey( A_0 );
        foreach ( LicenseBase t in LoadAllLicenses() ) {
            LicenseRecord lt = t as LicenseRecord;
            if ( lt == null || lt.key != key ) {
                continue;
            }
            return lt;
        }
        return null;
    }

    /// <summary>
    /// Result of the web calls. Refused is used when the server answered but declined;
    /// GeneralFailure covers transport errors and other failures.
    /// </summary>
    internal enum ActivationStatus {
        Success = 0,
        Refused = 1,
        GeneralFailure = 2,
    }
}
