/*
 * Manages licence tokens bound to this machine: it decodes and checks them against the machine
 * IDs, stores them in the registry and in licence files, finds them again, and asks a remote
 * licence web service for new ones. A token is base64 text that decrypts to a byte record, and its
 * first four bytes must match one of the machine IDs before ValidateToken and ParseLicenseData
 * fill the version, expiry and major/minor fields. Each token is stored under the SHA-1 hex of its
 * authentication ID, either as a registry value name or as the first line of a two-line record in
 * a file. PrimaryMachineId reads these back through FromRegistry and FromDisk and keeps one
 * licence per major/minor pair. RequestLicense calls QueryLicenseService, and when the reply does
 * not start with "ERROR" it passes it to StoreLicense. The service client and the licence file
 * list are static, created lazily, and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo;
using WelroVo.Enums;
using WelroVo.ZenmeRen;

internal class License : MachineLicense
{
    /// <summary>
    /// Success only means the service call returned; RequestLicense lowers it to Unknown or Error
    /// when the reply text is an error.
    /// </summary>
    internal enum ActivationResult
    {
        Success,
        Error,
        Unknown
    }

    /// <summary>
    /// Set only by ValidateToken, and only after the token has decrypted and matched a machine ID.
    /// </summary>
    private string licenseToken;
    /// <summary>
    /// Authentication key stored next to the token. For stored licences this is the 40-character
    /// SHA-1 hex from ComputeMachineId, which LogMessage compares against.
    /// </summary>
    internal string Hash;
    /// <summary>
    /// One client shared by all callers, so a Url or Proxy set by one method stays in place for
    /// later calls.
    /// </summary>
    internal static LicenseService ServiceClient;
    private static CryptoProvider crypto;
    private static string[] licenseFilePaths;

    /// <summary>
    /// The crypto provider is built once for every token decryption. The path list starts as null
    /// so LicenseFilePaths fills it on first use.
    /// </summary>
    static License()
    {
        crypto = CryptoProvider.Create(3);
        licenseFilePaths = null;
    }

    /// <summary>
    /// Private, so instances come only from CreateLicense, which validates the token first.
    /// </summary>
    private License()
    {
    }

    internal string GetLicenseToken
    {
        get { return licenseToken; }
    }

    internal static new LicenseService MachineIds
    {
        get
        {
            // Lazy creation. QueryLicenseService and CheckOnlineLicense both get their client here
            // and change its Url.
            if (ServiceClient == null)
            {
                ServiceClient = new LicenseService();
            }
            return ServiceClient;
        }
    }

    internal static new string[] LicenseFilePaths
    {
        get
        {
            // Searched once and then cached for the life of the process.
            if (licenseFilePaths == null)
                licenseFilePaths = MachineInfo.FindLicensePaths();
            return licenseFilePaths;
        }
    }

    /// <summary>
    /// Creates a licence from a token and checks it against the IDs of this machine.
    /// </summary>
    internal static License CreateLicense(string LicenseToken, string AuthenticationId, bool StrictMachineCheck)
    {
        License Result = new License();
        // A valid token sets licenseToken and the version fields. Only then is the key attached
        // and the licence returned.
        if (Result.ValidateToken(LicenseToken))
        {
            Result.Hash = AuthenticationId;
            return Result;
        }

        // Strict callers get ThrowLicenseError instead of a null result. Lenient ones (registry
        // and file scans) log the token and get null.
        if (StrictMachineCheck)
            ThrowLicenseError(599, "Machine ID Mismatch");

        MachineLicense.LogMachineInfo("Machine ID mismatch in License token", LicenseToken);
        return null;
    }

    /// <summary>
    /// Inserts a dash after every group of four characters.
    /// </summary>
    internal static string FormatLicenseKey(string s)
    {
        // One dash fewer than the number of whole groups, so there is no trailing dash. For a
        // 16-character key, Length is 3 and the dashes go in at 4, 9 and 14, giving
        // AAAA-BBBB-CCCC-DDDD. Every insert shifts later text by one, hence i * 5. A key shorter
        // than 8 characters comes back unchanged, and leftover characters past the last full group
        // stay attached to it.
        int Length = (s.Length / 4) - 1;
        for (int i = 0; i < Length; i++)
        {
            s = s.Substring(0, i * 5 + 4) + "-" + s.Substring(i * 5 + 4);
        }
        return s;
    }

    internal bool ValidateToken(string tokb64)
    {
        try
        {
            // Any failure counts as invalid and is caught below: bad base64, a decrypt error, or a
            // record too short for ParseLicenseData's 12 bytes.
            byte[] toks = CryptoProvider.Decrypt(TextEncoder.FromBase64(tokb64), crypto, CipherSettings.Default).GetBytes();
            bool valid = ParseLicenseData(toks, MachineLicense.MachineIds);
            if (valid)
                licenseToken = tokb64;
            return valid;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Appends the licence to every licence file and returns how many files were written.
    /// </summary>
    internal static int WriteLicenseToPaths(string AuthenticationID, string LicenseToken, ushort MisVersion)
    {
        // Counts only the files actually written. A path that throws anything other than
        // UnauthorizedAccessException is skipped silently.
        int NumberSet = 0;
        foreach (string s in MachineLicense.LicenseFilePaths)
        {
            try
            {
                IDToDisk(AuthenticationID, LicenseToken, ref NumberSet, s);
            }
            catch (UnauthorizedAccessException)
            {
                // Without access, the base folder switches to the per-user local data folder. The
                // same file is retried with its common data root swapped for that folder, so a
                // path under the shared data folder is written under the user's own.
                StoragePaths.baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                IDToDisk(AuthenticationID, LicenseToken, ref NumberSet, s.Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            }
            catch (Exception)
            {
            }
        }
        return NumberSet;
    }

    private static void IDToDisk(string AuthenticationID, string LicenseToken, ref int NumberSet, string s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(s));
        // Opened in append mode, so every store adds another ID/token line pair. FromDisk reads
        // the file back as such pairs, and AddToResults drops duplicates by version.
        StreamWriter w = new StreamWriter(s, true);
        w.WriteLine(AuthenticationID);
        w.WriteLine(LicenseToken);
        w.Close();
        NumberSet++;
    }

    /// <summary>
    /// Stores the licence in the registry if the licence key can be opened.
    /// </summary>
    private static bool StoreToRegistry(RegistryKey RootKey, string AuthenticationID, string LicenseToken, ushort MisVersion)
    {
        bool Result = false;

        // Goes through the base class's CreateControlKey, which opens or creates the key. A null
        // key means nothing is written and false is returned.
        RegistryKey licenseKey = MachineLicense.CreateControlKey(RootKey);

        try
        {
            if (licenseKey != null)
            {
                // The hashed ID is the value name and the token is the value data, which is the
                // pairing FromRegistry reads back.
                licenseKey.SetValue(AuthenticationID, LicenseToken);
                Result = true;
            }
        }
        catch
        {
            Result = false;
        }
        return Result;
    }

    private static string ComputeMachineId(string MachineID)
    {
        // Hashes the Latin-1 bytes with SHA-1 and writes each of the 20 bytes as two upper-case
        // hex digits, giving a 40-character key.
        byte[] AuthenticationId = new SHA1CryptoServiceProvider().ComputeHash(Latin1Encoding.GetBytes(MachineID));
        string FormattedAuthenticationId = "";
        foreach (byte b in AuthenticationId)
        {
            FormattedAuthenticationId += b.ToString("X2");
        }
        return FormattedAuthenticationId;
    }

    internal static License StoreLicense(string machineid, string stringtoken, out string ResultsStatusString)
    {
        string key = ComputeMachineId(machineid);
        // Validated strictly, so a token for another machine goes through the mismatch error path
        // before anything is stored.
        License license = CreateLicense(stringtoken, key, true);

        // A successful store handler replaces all three built-in stores below.
        bool setIsOk = DicomLicense.InvokeStoreHandler(stringtoken, key);
        if (!setIsOk)
        {
            bool machineStored;
            // Per-user mode skips the machine-wide registry unless machine-wide licensing is
            // switched on. The user registry and files are still tried.
            if (DicomGlobal.Mode == LicenseMode.PerUser && !DicomGlobal.MachineWideLicensing)
                machineStored = false;
            else
                machineStored = StoreToRegistry(Registry.LocalMachine, key, stringtoken, license.Version);
            bool userStored = StoreToRegistry(Registry.CurrentUser, key, stringtoken, license.Version);
            bool fileStored = WriteLicenseToPaths(key, stringtoken, license.Version) > 0;
            // Storage counts as done if any one of the three stores worked.
            setIsOk = machineStored | userStored | fileStored;
        }

        if (setIsOk) ResultsStatusString = "License Obtained and Stored OK";
        else ResultsStatusString = "Failed to Store";
        return license;
    }

    internal bool ParseLicenseData(byte[] decryptedToken, IList<string> MachineIDs)
    {
        string LicenseMachineID = "";
        // The first four bytes give the machine ID as eight hex digits: bytes 1A 2B 3C 4D give
        // "1A2B3C4D", and it must be in the list exactly.
        for (int i = 0; i < 4; i++)
            LicenseMachineID += decryptedToken[i].ToString("X2");

        if (!MachineIDs.Contains(LicenseMachineID))
            return false;

        // Bytes 6-7 hold a day count from LicenceLimits.BaseDate. BitConverter reads them in
        // machine byte order, so on little-endian hardware bytes 0A 00 give 10 days.
        ushort DateOfLife = BitConverter.ToUInt16(decryptedToken, 6);

        // 0xFFFF sets Expiry to DateTime.MaxValue instead of a date.
        if (DateOfLife == 0xFFFF)
            Expiry = DateTime.MaxValue;
        else
            Expiry = LicenceLimits.BaseDate + new TimeSpan(DateOfLife, 0, 0, 0);

        // Bytes 4-5 hold Version, 8-9 hold Major and 10-11 hold Minor, so the record needs at
        // least 12 bytes.
        Version = BitConverter.ToUInt16(decryptedToken, 4);
        Major = BitConverter.ToUInt16(decryptedToken, 8);
        Minor = BitConverter.ToUInt16(decryptedToken, 10);
        return true;
    }

    /// <summary>
    /// Adds each licence whose major and minor version are not yet in the results.
    /// </summary>
    private static void AddToResults(List<MachineLicense> Results, List<MachineLicense> Found)
    {
        foreach (MachineLicense candidate in Found)
        {
            bool found = false;
            // The results list grows as candidates are added, so duplicates inside the same Found
            // list are caught too. The first licence seen for a major/minor pair wins.
            foreach (MachineLicense existing in Results)
            {
                found = found | (candidate.Major == existing.Major && candidate.Minor == existing.Minor);
            }

            if (found)
                continue;

            Results.Add(candidate);
            MachineLicense.LogMachineInfo(new string('=', 40), string.Empty);
            MachineLicense.LogMachineInfo("Valid licence found ", candidate.Version + ", " + candidate.Expiry.ToString());
            // The cast is sound because every entry comes from CreateLicense in this class.
            MachineLicense.LogMachineInfo("Using LicenseToken ", (candidate as License).licenseToken);
            MachineLicense.LogMachineInfo("Using Hash ", (candidate as License).Hash);
        }
    }

    /// <summary>
    /// Finds the valid licences for this machine.
    /// </summary>
    internal static new List<MachineLicense> PrimaryMachineId()
    {
        List<MachineLicense> Results = new List<MachineLicense>();

        string LicenseToken, AuthenticationID;
        // A token from the split handler is used on its own, with a strict check. The stores below
        // are only searched when that yields nothing.
        if (DicomLicense.SplitLicenseToken(out LicenseToken, out AuthenticationID))
            Results.Add(CreateLicense(LicenseToken, AuthenticationID, true));

        if (Results.Count == 0)
        {
            // Order sets precedence for AddToResults: current-user registry first, then local
            // machine, then files.
            AddToResults(Results, FromRegistry(Registry.CurrentUser));
            AddToResults(Results, FromRegistry(Registry.LocalMachine));

            foreach (string path in MachineLicense.LicenseFilePaths)
            {
                AddToResults(Results, FromDisk(path));
            }

            // Inside this class the name refers to this class's own cached list, so both the base
            // and local path lists are scanned. Repeats are removed by version.
            foreach (string path in LicenseFilePaths)
            {
                AddToResults(Results, FromDisk(path));
            }
        }
        return Results;
    }

    private static List<MachineLicense> FromRegistry(RegistryKey Key)
    {
        MachineLicense.LogMachineInfo("Reading from Registry", Key.ToString());

        List<MachineLicense> Results = new List<MachineLicense>();

        // Opened, not created, so a missing key gives an empty result.
        RegistryKey mkey = MachineLicense.OpenControlKey(Key);

        if (mkey != null)
        {
            string[] names = mkey.GetValueNames();
            for (int i = 0; i < names.Length; i++)
            {
                string AuthenticationId = names[i];
                string TokenString = mkey.GetValue(AuthenticationId) as string;
                MachineLicense.LogMachineInfo("LicenseToken Found ", mkey.ToString() + @"\" + TokenString);
                // Lenient check: a value that fails validation is logged and skipped instead of
                // stopping the scan.
                License license = CreateLicense(TokenString, AuthenticationId, false);
                if (license == null)
                    MachineLicense.LogMachineInfo("Failed to Initiate a license from Token", mkey.ToString() + @"\" + TokenString);
                else
                    Results.Add(license);
            }
        }
        return Results;
    }

    private static List<MachineLicense> FromDisk(string path)
    {
        MachineLicense.LogMachineInfo("Checking license file ", path);
        List<MachineLicense> Results = new List<MachineLicense>();
        if (File.Exists(path))
        {
            StreamReader w = new StreamReader(path);
            // Reads two lines per record, ID then token, matching the layout IDToDisk writes.
            while (w.EndOfStream == false)
            {
                string AuthenticationId = w.ReadLine();
                string TokenString = w.ReadLine();
                MachineLicense.LogMachineInfo("LicenseToken Found from " + path, TokenString);
                License license = CreateLicense(TokenString, AuthenticationId, false);
                if (license == null)
                    MachineLicense.LogMachineInfo("Failed to initiate license from license file ", path);
                else
                    Results.Add(license);
            }
            w.Close();
        }
        return Results;
    }

    /// <summary>
    /// Clears all access codes from the registry.
    /// </summary>
    internal static new void CreateControlKey(RegistryKey Key)
    {
        DeleteRegistryValues(Key, "ALL");
    }

    /// <summary>
    /// Clears the given access code from the registry, or all of them for "ALL".
    /// </summary>
    internal static void DeleteRegistryValues(RegistryKey Key, string codeToKeep)
    {
        RegistryKey licenseKey = MachineLicense.CreateControlKey(Key);
        if (licenseKey != null)
        {
            string[] names = licenseKey.GetValueNames();
            for (int i = 0; i < names.Length; i++)
            {
                string Name = names[i];
                // Despite the parameter name, a matching value is deleted, not kept. Passing "ALL"
                // deletes every value.
                if (Name != codeToKeep && codeToKeep != "ALL") continue;
                licenseKey.DeleteValue(Name);
            }
        }
    }

    /// <summary>
    /// Empties each of the given files that exists.
    /// </summary>
    internal static void DeleteFiles(IEnumerable<string> paths)
    {
        foreach (string s in paths)
        {
            try
            {
                // Opening with append false cuts an existing file to zero length while leaving the
                // file in place. Missing files are skipped and errors are ignored.
                if (File.Exists(s))
                    new StreamWriter(s, false).Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Strips the access code provided from an existing access codes file.
    /// </summary>
    internal static new void LogMachineInfo(string AccessCodesFilePath, string AccessCodeToRemove)
    {
        string Line;
        string Line2;
        StreamReader r = null;
        StreamWriter w = null;
        // Remaining records go to a sibling .tmp file, which then replaces the original.
        string TempLicenseCodesFilePath = AccessCodesFilePath + ".tmp";
        DateTime dt = DateTime.Now;

        try
        {
            // get the date it was created, we will set this date on the new file
            FileInfo fi = new FileInfo(AccessCodesFilePath);
            // File.Move keeps the temporary file's own creation time, so the original's time is
            // saved here and put back after the rename.
            dt = fi.CreationTimeUtc;
            Directory.CreateDirectory(Path.GetDirectoryName(AccessCodesFilePath));
            r = new StreamReader(AccessCodesFilePath);
            w = new StreamWriter(TempLicenseCodesFilePath, false);

            // Reads two lines per record. With ID1/TOK1/ID2/TOK2 and ID1 to remove, only ID2/TOK2
            // is written back.
            while (r.Peek() >= 0)
            {
                Line = r.ReadLine();
                Line2 = r.ReadLine();
                // Only the ID line is compared. The token line after a match is dropped with it.
                if (Line == AccessCodeToRemove)
                    continue;
                // write to new file
                w.WriteLine(Line);
                w.WriteLine(Line2);
            }
        }
        finally
        {
            // close all file handles
            try
            {
                // If opening failed, r or w is still null. Each Close is wrapped so the other
                // handle is still released.
                r.Close();
            }
            catch
            {
            }

            try
            {
                w.Close();
            }
            catch
            {
            }

            File.Delete(AccessCodesFilePath);
            // rename the temporary file as the real file
            File.Move(TempLicenseCodesFilePath, AccessCodesFilePath);
            FileInfo fi = new FileInfo(AccessCodesFilePath);
            fi.CreationTimeUtc = dt;
        }
    }

    /// <summary>
    /// Requests a license from the license service and stores it.
    /// </summary>
    internal static License RequestLicense(
        string AuthenticationID,
        string LicenseToken,
        string MachineName,
        string UserName,
        string ServiceUrl,
        out string StatusString,
        out string LicenseData,
        string ProxyUser,
        string ProxyPassword,
        string ProxyDomain,
        out ActivationResult Result,
        LicenseActivationMethod ActivationMethod)
    {
        QueryLicenseService(AuthenticationID, LicenseToken, MachineName, UserName, ServiceUrl, ProxyUser, ProxyPassword, ProxyDomain, out Result, out LicenseData, ActivationMethod);

        // This specific reply is checked first because it also starts with "ERROR", and it maps to
        // Unknown instead of Error.
        if (LicenseData == "ERROR: Unknown Authentication ID")
        {
            // A transport failure has already left Result at Unknown. Only a reply the service
            // actually returned is lowered here.
            if (Result == ActivationResult.Success)
                Result = ActivationResult.Unknown;
            StatusString = LicenseData;
            return null;
        }

        if (LicenseData.StartsWith("ERROR"))
        {
            if (Result == ActivationResult.Success)
                Result = ActivationResult.Error;
            StatusString = LicenseData;
            return null;
        }

        // The raw ID is passed on, and StoreLicense hashes it into the storage key.
        return StoreLicense(AuthenticationID, LicenseData, out StatusString);
    }

    private static string GetIP()
    {
        IPAddress[] addressList = Dns.GetHostAddresses(Dns.GetHostName());
        string ip = "";
        if (addressList.Length > 0)
        {
            foreach (IPAddress address in addressList)
            {
                // Every address is followed by a space, so the list ends in a space. A host with
                // no addresses reports "localhost".
                ip = ip + address.ToString() + " ";
            }
        }
        else
        {
            ip = "localhost";
        }
        return ip;
    }

    private static void QueryLicenseService(string AuthenticationID, string LicenseToken, string MachineName, string UserName, string ServiceUrl, string ProxyUser, string ProxyPassword, string ProxyDomain, out ActivationResult Result, out string LicenseData, LicenseActivationMethod ActivationMethod)
    {
        // Stays Unknown unless the service call returns. Every failure path leaves it there and
        // puts "ERROR: ..." text in LicenseData instead.
        Result = ActivationResult.Unknown;
        LicenseService s = MachineIds;
        // An empty URL keeps whatever URL the shared client already has, which may have been set
        // by an earlier call.
        if (ServiceUrl != "")
            s.Url = ServiceUrl;

        List<string> ComputerInfo = new List<string>();

        // Offline activation sends no machine details. A failure while collecting them becomes one
        // text entry instead of an exception.
        if (ActivationMethod != LicenseActivationMethod.Offline)
        {
            try
            {
                string MachineIDs = "";
                foreach (string nstring in MachineLicense.MachineIds)
                {
                    // Every ID is preceded by a space, so the joined string starts with one.
                    MachineIDs = MachineIDs + " " + nstring;
                }
                ComputerInfo.Add("IPs = " + GetIP());
                ComputerInfo.Add("Machine = " + Environment.MachineName);
                ComputerInfo.Add("User = " + Environment.UserDomainName + "\\" + Environment.UserName);
                ComputerInfo.Add("Interactive = " + Environment.UserInteractive.ToString());
                ComputerInfo.Add("OS = " + Environment.OSVersion.ToString());
                ComputerInfo.Add("FileVersion = " + DicomGlobal.FileVersion);
                ComputerInfo.Add("ActivationMethod = " + ActivationMethod.ToString());
                ComputerInfo.Add("MachineIDs = " + MachineIDs);
            }
            catch (Exception exception)
            {
                ComputerInfo.Add("Failed to get machine info - " + exception.Message);
            }
        }

        if (string.IsNullOrEmpty(LicenseToken) == false)
            ComputerInfo.Add("OriginalLicense = " + LicenseToken);

        // The loop repeats only for the proxy-credential retry. Every other path returns after a
        // single attempt.
        while (true)
        {
            try
            {
                LicenseData = s.GetLicense2(MachineLicense.PrimaryMachineId, "WelroVo " + DicomGlobal.FileVersion, ComputerInfo.ToArray(), AuthenticationID, MachineName, UserName, "Workstation");
                Result = ActivationResult.Success;
            }
            catch (WebException webException)
            {
                if (webException.Response == null)
                {
                    switch (webException.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            LicenseData = "ERROR: Failed to connect to license server";
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            LicenseData = "ERROR: The license server name could not be resolved";
                            break;
                        case WebExceptionStatus.Timeout:
                            LicenseData = "ERROR: Timed out connecting to license server";
                            break;
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            LicenseData = "ERROR: Proxy Server prohibited connection to the license server";
                            break;
                        default:
                            LicenseData = "ERROR: " + webException.Message;
                            break;
                    }
                }
                else
                {
                    HttpStatusCode statusCode = ((HttpWebResponse)webException.Response).StatusCode;
                    // A 407 first sets the default proxy with the given credentials and tries
                    // again. A second 407 finds credentials already set and reports an error, so
                    // there is at most one retry.
                    if (statusCode != HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        LicenseData = "ERROR: Web operation failed";
                    }
                    else if (s.Proxy == null || s.Proxy.Credentials == null)
                    {
                        // retry with the proxy credentials
                        s.Proxy = WebRequest.DefaultWebProxy;
                        s.Proxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword, ProxyDomain);
                        continue;
                    }
                    else
                    {
                        LicenseData = "ERROR: Proxy authentication Required";
                    }
                    MachineLicense.LogMessage(webException.Message);
                }
            }
            catch (InvalidOperationException exception2)
            {
                LicenseData = "ERROR: Web operation failed";
                MachineLicense.LogMessage(exception2.Message);
            }
            catch (Exception exception3)
            {
                LicenseData = "ERROR: " + exception3.Message;
                MachineLicense.LogMessage(exception3.Message);
            }
            return;
        }
    }

    internal static void CheckOnlineLicense(string h)
    {
        string ip;
        LicenseService Server = MachineIds;
        // This changes the shared client's URL, so it also applies to later QueryLicenseService
        // calls made with an empty ServiceUrl.
        Server.Url = "http://licenseserver2.example/LicenseService.asmx";
        try
        {
            IPAddress[] addressList = Dns.GetHostAddresses(Dns.GetHostName());
            // Only the first address is sent, unlike GetIP, which sends them all.
            if (addressList.Length > 0)
                ip = addressList[0].ToString();
            else
                ip = "localhost";
            String Result = Server.GetLicense(MachineLicense.PrimaryMachineId, DicomGlobal.FileVersion, h, Process.GetCurrentProcess().MachineName, ip, "Workstation");
            // A reply starting with this text ends the application. Any other reply is just logged
            // as online use.
            if (Result.StartsWith("ERROR: SHUTDOWN"))
            {
                MachineLicense.LogMessage("Application Failure");
                Application.Exit();
            }
            else
            {
                MachineLicense.LogMessage("Online Use. Machine Name :" + Process.GetCurrentProcess().MachineName + " IP :" + ip);
            }
        }
        catch (Exception e)
        {
            // Any failure, including no network, is logged as offline use and lets the application
            // keep running.
            MachineLicense.LogMessage("Offline Use");
            MachineLicense.LogMessage(e.Message);
        }
    }

    /// <summary>
    /// Returns the discovered license whose hash matches the given authentication id.
    /// </summary>
    internal static new License LogMessage(string StringAuthenticationId)
    {
        // Stored keys are SHA-1 hex of the raw ID, so the ID is hashed before comparing. The
        // search rescans every store on each call and returns the first match.
        string FormattedAuthenticationId = ComputeMachineId(StringAuthenticationId);
        foreach (MachineLicense Lic in PrimaryMachineId())
        {
            License Result = Lic as License;
            if (Result != null && Result.Hash == FormattedAuthenticationId)
            {
                return Result;
            }
        }
        return null;
    }

    internal override void ReadLicenseFields(out string MachineID, out ushort Major, out ushort Minor, out string LicensedTo, out LicensedFunctions Functions, out LicenseTypes LicenseType, out DateTime Expiry, out DateTime Created, out LicenceOrigin KeyGeneration, out byte[] LicenseData)
    {
        // The machine ID field reports the stored hash, and LicensedTo reports the raw token.
        MachineID = Hash;
        Major = this.Major;
        Minor = this.Minor;
        LicensedTo = this.GetLicenseToken;
        Functions = this.Functions;
        LicenseType = this.LicenseType;
        Expiry = this.Expiry;
        Created = this.Created;
        // Always Old with no data, since this class keeps no raw licence bytes.
        KeyGeneration = LicenceOrigin.Old;
        LicenseData = null;
    }
}
