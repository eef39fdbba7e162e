using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using WelroVo;
using Microsoft.Win32;

internal class StandardLicense : WelroVo.LicenseManager
{
    internal static LicenseService Service;

    private static readonly BigInteger2 keyBuffer;

    private static string[] cachedMachineIds;

    internal string LicenseHash;

    private string licenseToken;

    private StandardLicense()
    {
    }

    internal string GetLicenseToken() => this.licenseToken;

    private void SetLicenseToken(string token)
    {
        this.licenseToken = token;
    }

    /// <summary>
    /// Created once and shared by all calls, so Url and Proxy changes carry over between them.
    /// </summary>
    internal static LicenseService GetLicenseService()
    {
        if (Service == null)
        {
            Service = new LicenseService();
        }

        return Service;
    }

    /// <summary>
    /// The paths are computed on first use and cached for the life of the process.
    /// </summary>
    internal static string[] GetMachineIds()
    {
        if (cachedMachineIds == null)
        {
            cachedMachineIds = SystemIdentity.GetLicensePaths();
        }

        return cachedMachineIds;
    }

    /// <summary>
    /// With throwOnMismatch false, a mismatch is logged and null is returned, so callers must check
    /// for null.
    /// </summary>
    internal static StandardLicense CreateLicense(string token, string hash, bool throwOnMismatch)
    {
        var result = new StandardLicense();
        if (!result.VerifyLicense(token))
        {
            if (throwOnMismatch)
            {
                WelroVo.LicenseManager.Fail(599, "Machine ID Mismatch");
            }

            Logger.LogConfigValue("Machine ID mismatch in License token", token);
            return null;
        }

        result.LicenseHash = hash;
        return result;
    }

    /// <summary>
    /// Inserts a dash after every four characters. A 12-character key gives 2 dashes, becoming
    /// "AAAA-BBBB-CCCC", and a 16-character key gives 3. Each pass starts 5 further on because the
    /// earlier dashes have lengthened the string. With a 14-character key the last 6 characters
    /// stay together. Keys shorter than 8 characters come back unchanged.
    /// </summary>
    internal static string FormatKey(string key)
    {
        int groups = (key.Length / 4) - 1;
        int index = 0;
        while (index < groups)
        {
            key = key.Substring(0, (index * 5) + 4) + "-" + key.Substring((index * 5) + 4);
            index++;
        }

        return key;
    }

    /// <summary>
    /// Any failure while decoding or parsing, including a token too short to read, counts as a
    /// mismatch rather than an error. The token is kept only when it matches this machine.
    /// </summary>
    internal bool VerifyLicense(string token)
    {
        try
        {
            var data = BigInteger2.ModPow(Base32Codec.Decode(token), keyBuffer, LicenseKeyHolder.Key).ToByteArray();
            bool valid = this.ParseLicenseToken(data, WelroVo.LicenseManager.GetMachineIdList());
            if (valid)
            {
                this.SetLicenseToken(token);
            }

            return valid;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns how many files received the entry. Access denied on a path retries once with the
    /// common application data folder swapped for the local one, and switches
    /// StoragePaths.baseFolder for later use. Any other failure skips that path and leaves it
    /// out of the count.
    /// </summary>
    internal static int WriteLicenseToPaths(string hash, string token, ushort licenseId)
    {
        var count = 0;
        var paths = WelroVo.LicenseManager.GetLicenseFilePaths();
        foreach (var path in paths)
        {
            try
            {
                AppendLicenseToFile(hash, token, ref count, path);
            }
            catch (UnauthorizedAccessException)
            {
                StoragePaths.baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                AppendLicenseToFile(hash, token, ref count, path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            }
            catch (Exception)
            {
            }
        }

        return count;
    }

    /// <summary>
    /// Appends a hash line followed by a token line. Readers depend on this strict two-line
    /// pairing.
    /// </summary>
    private static void AppendLicenseToFile(string hash, string token, ref int count, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var streamWriter = new StreamWriter(path, true);
        streamWriter.WriteLine(hash);
        streamWriter.WriteLine(token);
        streamWriter.Close();
        count++;
    }

    /// <summary>
    /// Returns false when the key cannot be opened or the write throws.
    /// </summary>
    private static bool WriteLicenseToRegistry(RegistryKey root, string hash, string token, ushort licenseId)
    {
        var result = false;
        var registryKey = WelroVo.LicenseManager.CreateLicenseKey(root);
        try
        {
            if (registryKey != null)
            {
                registryKey.SetValue(hash, token);
                result = true;
            }

            return result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// SHA-1 of the Windows-1252 bytes of the key, as 40 uppercase hex characters. This is the name
    /// under which a token is stored in the registry and in files, so stored entries depend on this
    /// exact format.
    /// </summary>
    private static string HashKey(string key)
    {
        var hash = new SHA1CryptoServiceProvider().ComputeHash(WelroVo.LicenseManager.AnsiEncoding.GetBytes(key));
        var text = string.Empty;
        foreach (var b in hash)
        {
            text += b.ToString("X2");
        }

        return text;
    }

    /// <summary>
    /// CreateLicense throws on a machine mismatch, so result is non-null below. Storage is tried
    /// through DicomLicense first. Only if that fails is the token written to the registry and
    /// files, and any one success counts as stored.
    /// </summary>
    internal static StandardLicense ObtainLicense(string licenseKey, string token, out string message)
    {
        var hash = HashKey(licenseKey);
        var result = CreateLicense(token, hash, true);
        var stored = DicomLicense.StoreLicenseData(token, hash);
        if (!stored)
        {
            bool storedMachine = false;
            // The local-machine hive is written only when the platform is not Corner.North (Windows) or the
            // process runs as administrator. The current-user hive and the files are always tried.
            if (DicomGlobal.MultimediaTimer != Corner.North || DicomGlobal.IsRunningAsAdministrator)
            {
                storedMachine = WriteLicenseToRegistry(Registry.LocalMachine, hash, token, result.Flags);
            }

            bool storedUser = WriteLicenseToRegistry(Registry.CurrentUser, hash, token, result.Flags);
            bool storedFile = WriteLicenseToPaths(hash, token, result.Flags) > 0;
            stored = storedMachine || storedUser || storedFile;
        }

        if (!stored)
        {
            message = "Failed to Store";
        }
        else
        {
            message = "License Obtained and Stored OK";
        }

        return result;
    }

    /// <summary>
    /// The first four bytes become eight uppercase hex digits, which must equal one of the machine
    /// IDs exactly. The method reads bytes 0 to 11, so shorter data throws and the caller treats
    /// that as a failed check.
    /// </summary>
    internal bool ParseLicenseToken(byte[] data, IList<string> machineIds)
    {
        var text = "";
        for (var i = 0; i < 4; i++)
        {
            text += data[i].ToString("X2");
        }

        // A day count of ushort.MaxValue (65535) means no expiry. Any other value counts days from
        // ProtocolConstants.BaseDate, so 30 gives the base date plus 30 days.
        var days = BitConverter.ToUInt16(data, 6);
        if (!machineIds.Contains(text))
        {
            return false;
        }

        var expiry = days == ushort.MaxValue ? DateTime.MaxValue :
            ProtocolConstants.BaseDate + new TimeSpan(days, 0, 0, 0);
        // Fields are assigned only after the machine ID matches, so a rejected token leaves this
        // instance unchanged.
        this.LastUpdated = expiry;
        this.Flags = BitConverter.ToUInt16(data, 4);
        this.Counter = BitConverter.ToUInt16(data, 8);
        this.Checksum = BitConverter.ToUInt16(data, 10);
        return true;
    }

    /// <summary>
    /// A candidate counts as a duplicate when its Counter and Checksum equal those of any licence already found,
    /// so the first source read wins. Both lists must hold StandardLicense instances, because the
    /// logging casts them to read the token and hash.
    /// </summary>
    private static void MergeLicenses(List<WelroVo.LicenseManager> found, List<WelroVo.LicenseManager> candidates)
    {
        foreach (var candidate in candidates)
        {
            var duplicate = false;
            foreach (var existing in found)
            {
                bool same =
                    candidate.Counter == existing.Counter && candidate.Checksum == existing.Checksum;
                duplicate |= same;
            }

            if (duplicate)
            {
                continue;
            }

            found.Add(candidate);
            Logger.LogConfigValue(new string('=', 40), string.Empty);
            Logger.LogConfigValue("Valid licence found ", string.Concat(candidate.Flags, ", ", candidate.LastUpdated));
            Logger.LogConfigValue("Using LicenseToken ", (candidate as StandardLicense).GetLicenseToken());
            Logger.LogConfigValue("Using Hash ", (candidate as StandardLicense).LicenseHash);
        }
    }

    /// <summary>
    /// When DicomLicense supplies stored data, only that single licence is returned, and a machine
    /// mismatch throws. Otherwise licences are gathered in a fixed order: current-user registry,
    /// local-machine registry, licence file paths, then the machine-ID paths. That order decides
    /// which copy wins among duplicates.
    /// </summary>
    internal static List<WelroVo.LicenseManager> GetMachineId()
    {
        var list = new List<WelroVo.LicenseManager>();
        string token;
        string hash;
        if (DicomLicense.RetrieveLicenseData(out token, out hash))
        {
            list.Add(CreateLicense(token, hash, true));
        }
        else
        {
            MergeLicenses(list, ReadRegistryLicenses(Registry.CurrentUser));
            MergeLicenses(list, ReadRegistryLicenses(Registry.LocalMachine));
            var paths = WelroVo.LicenseManager.GetLicenseFilePaths();
            foreach (var path in paths)
            {
                Logger.LogConfigValue("Checking file for licence", path);
                MergeLicenses(list, ReadLicenseFile(path));
            }

            foreach (var path in GetMachineIds())
            {
                Logger.LogConfigValue("Checking file for licence", path);
                MergeLicenses(list, ReadLicenseFile(path));
            }
        }

        return list;
    }

    /// <summary>
    /// Each value name is a hash and its data is the token. Tokens that fail verification are
    /// logged and left out.
    /// </summary>
    private static List<WelroVo.LicenseManager> ReadRegistryLicenses(RegistryKey root)
    {
        Logger.LogConfigValue("Reading from Registry", root.ToString());
        var list = new List<WelroVo.LicenseManager>();
        var registryKey = WelroVo.LicenseManager.OpenLicenseKey(root);
        if (registryKey != null)
        {
            var valueNames = registryKey.GetValueNames();
            for (var i = 0; i < valueNames.Length; i++)
            {
                var hash = valueNames[i];
                var token = registryKey.GetValue(hash) as string;
                Logger.LogConfigValue("LicenseToken Found ", registryKey + "\\" + token);
                var license = CreateLicense(token, hash, false);
                if (license == null)
                {
                    Logger.LogConfigValue("Failed to Initiate a license from Token", registryKey + "\\" + token);
                }
                else
                {
                    list.Add(license);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Reads the file as hash/token line pairs. If the last hash has no token line after it, the
    /// token is null, verification fails, and the pair is only logged. Invalid pairs are skipped
    /// and do not abort the read.
    /// </summary>
    private static List<WelroVo.LicenseManager> ReadLicenseFile(string path)
    {
        Logger.LogConfigValue("Checking license file ", path);
        var list = new List<WelroVo.LicenseManager>();
        if (!File.Exists(path))
        {
            return list;
        }

        var streamReader = new StreamReader(path);
        while (!streamReader.EndOfStream)
        {
            var hash = streamReader.ReadLine();
            var token = streamReader.ReadLine();
            Logger.LogConfigValue("LicenseToken Found from " + path, token);
            var license = CreateLicense(token, hash, false);
            if (license == null)
            {
                Logger.LogConfigValue("Failed to initiate license from license file ", path);
            }
            else
            {
                list.Add(license);
            }
        }

        streamReader.Close();
        return list;
    }

    /// <summary>
    /// Clears every stored licence value in this hive.
    /// </summary>
    internal static void CreateLicensesKey(RegistryKey root)
    {
        ClearRegistryValues(root, "ALL");
    }

    /// <summary>
    /// "ALL" deletes every value under the licences key. Any other name deletes only that value.
    /// </summary>
    internal static void ClearRegistryValues(RegistryKey root, string valueName)
    {
        var registryKey = WelroVo.LicenseManager.CreateLicenseKey(root);
        if (registryKey != null)
        {
            var valueNames = registryKey.GetValueNames();
            for (var i = 0; i < valueNames.Length; i++)
            {
                var name = valueNames[i];
                if (!(valueName == "ALL") && name != valueName)
                {
                    continue;
                }

                registryKey.DeleteValue(name);
            }
        }
    }

    /// <summary>
    /// Empties each existing file but leaves it in place. Missing files and write errors are
    /// skipped.
    /// </summary>
    internal static void TruncateFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    new StreamWriter(path, false).Close();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Rewrites the file without every pair whose hash matches, through a ".tmp" file that then
    /// replaces the original. The original creation time is put back afterwards so the replacement
    /// keeps it.
    /// </summary>
    internal static void RewriteLicenseFile(string filePath, string hash)
    {
        StreamReader streamReader = null;
        StreamWriter streamWriter = null;
        string path = filePath + ".tmp";
        var creationTime = DateTime.Now;
        try
        {
            var fileInfo = new FileInfo(filePath);
            creationTime = fileInfo.CreationTimeUtc;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            streamReader = new StreamReader(filePath);
            streamWriter = new StreamWriter(path, false);
            // The file is consumed two lines at a time. A hash line and its token line are dropped
            // or kept together.
            while (streamReader.Peek() >= 0)
            {
                var storedHash = streamReader.ReadLine();
                var token = streamReader.ReadLine();
                if (storedHash == hash)
                {
                    continue;
                }

                streamWriter.WriteLine(storedHash);
                streamWriter.WriteLine(token);
            }
        }
        finally
        {
            try
            {
                streamReader.Close();
            }
            catch
            {
            }

            try
            {
                streamWriter.Close();
            }
            catch
            {
            }

            File.Delete(filePath);
            File.Move(path, filePath);
            var fileInfo2 = new FileInfo(filePath);
            fileInfo2.CreationTimeUtc = creationTime;
        }
    }

    internal static ActivationStatus DeactivateLicense(List<string> licenses, string authenticationId, string reason, string proxyUser, string proxyPassword, string proxyDomain, string serverUrl)
    {
        var license = GetLicenseService();
        if (serverUrl != "")
        {
            license.Url = serverUrl;
        }

        // A 407 from the proxy is retried at most once, with the default proxy and the given
        // credentials. Once credentials are set, a further 407 ends in Failure. The service object
        // is shared, so the proxy and Url set here persist into later calls.
        while (true)
        {
            try
            {
                if (license.RemoveLicense(licenses.ToArray(), authenticationId, reason, DicomGlobal.FileVersion) == "SUCCESS")
                {
                    return ActivationStatus.Success;
                }

                return ActivationStatus.Failure;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (license.Proxy == null || license.Proxy.Credentials == null)
                        {
                            license.Proxy = WebRequest.DefaultWebProxy;
                            license.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }

                        WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: Proxy authentication Required");
                    }
                    else
                    {
                        WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: Web operation failed");
                    }

                    WelroVo.LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        {
                            WelroVo.LicenseManager.LogMessage(
                                "ERROR DeActivating License: The license server name could not be resolved");
                            break;
                        }
                        case WebExceptionStatus.ConnectFailure:
                        {
                            WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: Failed to connect to license server");
                            break;
                        }
                        case WebExceptionStatus.Timeout:
                        {
                            WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: Timed out connecting to license server");
                            break;
                        }
                        case WebExceptionStatus.RequestProhibitedByProxy:
                        {
                            WelroVo.LicenseManager.LogMessage(
                                "ERROR DeActivating License: Proxy Server prohibited connection to the license server");
                            break;
                        }
                        default:
                        {
                            WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: " + ex.Message);
                            break;
                        }
                    }
                }

                return ActivationStatus.Failure;
            }
            catch (InvalidOperationException ex2)
            {
                WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: Web operation failed " + ex2.Message);
                return ActivationStatus.Failure;
            }
            catch (Exception ex3)
            {
                WelroVo.LicenseManager.LogMessage("ERROR DeActivating License: " + ex3.Message);
                return ActivationStatus.Failure;
            }
        }
    }

    internal static ActivationStatus GetRamLicense(string proxyUser, string proxyPassword, string proxyDomain, string serverUrl, string licenseId, out string error)
    {
        var license = GetLicenseService();
        error = "";
        if (serverUrl != "")
        {
            license.Url = serverUrl;
        }

        // Same single proxy-credential retry as the other service calls.
        while (true)
        {
            try
            {
                error = license.RemoveRAMLicense(licenseId);
                // The service returns an empty string on success. Any text is the error and is
                // passed back to the caller.
                if (!string.IsNullOrEmpty(error))
                {
                    return ActivationStatus.Failure;
                }

                return ActivationStatus.Success;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (license.Proxy == null || license.Proxy.Credentials == null)
                        {
                            license.Proxy = WebRequest.DefaultWebProxy;
                            license.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }

                        error = "ERROR Getting RAMLicense: Proxy authentication Required";
                        WelroVo.LicenseManager.LogMessage(error);
                    }
                    else
                    {
                        error = "ERROR Getting RAMLicense: Web operation failed";
                        WelroVo.LicenseManager.LogMessage(error);
                    }

                    WelroVo.LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        {
                            error =
                                "ERROR Getting RAMLicense: The license server name could not be resolved";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.ConnectFailure:
                        {
                            error = "ERROR Getting RAMLicense: Failed to connect to license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.Timeout:
                        {
                            error = "ERROR Getting RAMLicense: Timed out connecting to license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.RequestProhibitedByProxy:
                        {
                            error =
                                "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        default:
                        {
                            error = "ERROR Getting RAMLicense: " + ex.Message;
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                    }
                }

                return ActivationStatus.Failure;
            }
            catch (InvalidOperationException ex2)
            {
                error = "ERROR Getting RAMLicense: Web operation failed " + ex2.Message;
                WelroVo.LicenseManager.LogMessage(error);
                return ActivationStatus.Failure;
            }
            catch (Exception ex3)
            {
                error = "ERROR Getting RAMLicense: " + ex3.Message;
                WelroVo.LicenseManager.LogMessage(error);
                return ActivationStatus.Failure;
            }
        }
    }

    internal static ActivationStatus RequestRamLicense(string authenticationId, string application, string machineId, string proxyUser, string proxyPassword, string proxyDomain, string serverUrl, out byte[] licenseData, out string error)
    {
        var license = GetLicenseService();
        error = "";
        licenseData = null;
        if (serverUrl != "")
        {
            license.Url = serverUrl;
        }

        while (true)
        {
            try
            {
                // The current local time in ticks is sent with the request. A non-empty error from
                // the service means failure even when data came back.
                licenseData = license.RamLicense2(
                    authenticationId, machineId, DateTime.Now.Ticks,
                    application, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return ActivationStatus.Failure;
                }

                return ActivationStatus.Success;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (license.Proxy == null || license.Proxy.Credentials == null)
                        {
                            license.Proxy = WebRequest.DefaultWebProxy;
                            license.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }

                        error = "ERROR Getting RAMLicense: Proxy authentication Required";
                        WelroVo.LicenseManager.LogMessage(error);
                    }
                    else
                    {
                        error = "ERROR Getting RAMLicense: Web operation failed";
                        WelroVo.LicenseManager.LogMessage(error);
                    }

                    WelroVo.LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        {
                            error =
                                "ERROR Getting RAMLicense: The license server name could not be resolved";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.ConnectFailure:
                        {
                            error = "ERROR Getting RAMLicense: Failed to connect to license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.Timeout:
                        {
                            error = "ERROR Getting RAMLicense: Timed out connecting to license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        case WebExceptionStatus.RequestProhibitedByProxy:
                        {
                            error =
                                "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                        default:
                        {
                            error = "ERROR Getting RAMLicense: " + ex.Message;
                            WelroVo.LicenseManager.LogMessage(error);
                            break;
                        }
                    }
                }

                return ActivationStatus.Failure;
            }
            catch (InvalidOperationException ex2)
            {
                error = "ERROR Getting RAMLicense: Web operation failed " + ex2.Message;
                WelroVo.LicenseManager.LogMessage(error);
                return ActivationStatus.Failure;
            }
            catch (Exception ex3)
            {
                error = "ERROR Getting RAMLicense: " + ex3.Message;
                WelroVo.LicenseManager.LogMessage(error);
                return ActivationStatus.Failure;
            }
        }
    }

    internal static ActivationStatus SendMachineInfo(string info, string proxyUser, string proxyPassword, string proxyDomain, string serverUrl)
    {
        var license = GetLicenseService();
        if (!string.IsNullOrEmpty(serverUrl))
        {
            license.Url = serverUrl;
        }

        while (true)
        {
            try
            {
                // A return code of 0 means success. Any other code is a Failure.
                if (license.LicenseDiagnostic(info) == 0)
                {
                    return ActivationStatus.Success;
                }

                return ActivationStatus.Failure;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (license.Proxy == null || license.Proxy.Credentials == null)
                        {
                            license.Proxy = WebRequest.DefaultWebProxy;
                            license.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }
                    }
                }

                WelroVo.LicenseManager.LogMessage("Error Sending MachineIDInfo: " + ex.Message);
                return ActivationStatus.Failure;
            }
            catch (Exception ex2)
            {
                WelroVo.LicenseManager.LogMessage("Error Sending MachineIDInfo: " + ex2.Message);
                return ActivationStatus.Failure;
            }
        }
    }

    /// <summary>
    /// "Unknown Authentication ID" is always a Failure. Any other "ERROR" reply turns a transport
    /// Success into a Warning. Any other response is treated as the licence token itself and
    /// stored.
    /// </summary>
    internal static StandardLicense ActivateLicense(string authenticationId, string originalLicense, string userName, string userEmail, string serverUrl, out string message, out string response, string proxyUser, string proxyPassword, string proxyDomain, out ActivationStatus status, WelroVo.ZenmeRen.LicenseActivationMethod activationMethod)
    {
        RequestLicense(authenticationId, originalLicense, userName, userEmail, serverUrl, proxyUser, proxyPassword, proxyDomain, out status, out response, activationMethod);
        if (response == "ERROR: Unknown Authentication ID")
        {
            if (status == ActivationStatus.Success)
            {
                status = ActivationStatus.Failure;
            }

            message = response;
            return null;
        }

        if (response.StartsWith("ERROR"))
        {
            if (status == ActivationStatus.Success)
            {
                status = ActivationStatus.Warning;
            }

            message = response;
            return null;
        }

        return ObtainLicense(authenticationId, response, out message);
    }

    /// <summary>
    /// Returns the addresses separated by spaces, including a trailing space, or "localhost" when
    /// the host has no address.
    /// </summary>
    private static string GetIpAddresses()
    {
        var addresses = Dns.GetHostAddresses(Dns.GetHostName());
        var text = "";
        if (addresses.Length == 0)
        {
            return "localhost";
        }

        foreach (var address in addresses)
        {
            text = string.Concat(text, address, " ");
        }

        return text;
    }

    /// <summary>
    /// status stays Failure unless the service call returns. Every error path sets response to a
    /// string starting "ERROR", which ActivateLicense relies on.
    /// </summary>
    private static void RequestLicense(string authenticationId, string originalLicense, string userName, string userEmail, string serverUrl, string proxyUser, string proxyPassword, string proxyDomain, out ActivationStatus status, out string response, WelroVo.ZenmeRen.LicenseActivationMethod activationMethod)
    {
        status = ActivationStatus.Failure;
        var license = GetLicenseService();
        if (serverUrl != "")
        {
            license.Url = serverUrl;
        }

        var logCache = new List<string>();
        // With Offline activation no machine details are sent. The original licence, when given, is
        // sent either way.
        if (activationMethod != WelroVo.ZenmeRen.LicenseActivationMethod.Offline)
        {
            try
            {
                var machineIds = "";
                foreach (var machineId in WelroVo.LicenseManager.GetMachineIdList())
                {
                    machineIds = machineIds + " " + machineId;
                }

                logCache.Add("IPs = " + GetIpAddresses());
                logCache.Add("Machine = " + Environment.MachineName);
                logCache.Add("User = " + Environment.UserDomainName + "\\" + Environment.UserName);
                logCache.Add("Interactive = " + Environment.UserInteractive);
                logCache.Add(string.Concat("OS = ", Environment.OSVersion));
                logCache.Add("FileVersion = " + DicomGlobal.FileVersion);
                logCache.Add(string.Concat("ActivationMethod = ", activationMethod));
                logCache.Add("MachineIDs = " + machineIds);
            }
            catch (Exception ex)
            {
                logCache.Add("Failed to get machine info - " + ex.Message);
            }
        }

        if (!string.IsNullOrEmpty(originalLicense))
        {
            logCache.Add("OriginalLicense = " + originalLicense);
        }

        while (true)
        {
            try
            {
                response = license.GetLicense2(
                    WelroVo.LicenseManager.GetPrimaryMachineId(), "WelroVo " + DicomGlobal.FileVersion, logCache.ToArray(), authenticationId, userName, userEmail, "Workstation");
                status = ActivationStatus.Success;
            }
            catch (WebException ex2)
            {
                if (ex2.Response != null)
                {
                    if (((HttpWebResponse)ex2.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (license.Proxy == null || license.Proxy.Credentials == null)
                        {
                            license.Proxy = WebRequest.DefaultWebProxy;
                            license.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }

                        response = "ERROR: Proxy authentication Required";
                    }
                    else
                    {
                        response = "ERROR: Web operation failed";
                    }

                    WelroVo.LicenseManager.LogMessage(ex2.Message);
                }
                else
                {
                    switch (ex2.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        {
                            response = "ERROR: The license server name could not be resolved";
                            break;
                        }
                        case WebExceptionStatus.ConnectFailure:
                        {
                            response = "ERROR: Failed to connect to license server";
                            break;
                        }
                        case WebExceptionStatus.Timeout:
                        {
                            response = "ERROR: Timed out connecting to license server";
                            break;
                        }
                        case WebExceptionStatus.RequestProhibitedByProxy:
                        {
                            response = "ERROR: Proxy Server prohibited connection to the license server";
                            break;
                        }
                        default:
                        {
                            response = "ERROR: " + ex2.Message;
                            break;
                        }
                    }
                }
            }
            catch (InvalidOperationException ex3)
            {
                response = "ERROR: Web operation failed";
                WelroVo.LicenseManager.LogMessage(ex3.Message);
            }
            catch (Exception ex4)
            {
                response = "ERROR: " + ex4.Message;
                WelroVo.LicenseManager.LogMessage(ex4.Message);
            }

            return;
        }
    }

    /// <summary>
    /// Always targets the fixed URL, which also changes the Url of the shared service for later
    /// calls. A reply starting "ERROR: SHUTDOWN" exits the application. Any exception is logged as
    /// offline use and is not rethrown.
    /// </summary>
    internal static void CheckOnlineLicense(string authenticationId)
    {
        var license = GetLicenseService();
        license.Url = "http://licensing.example/LicenseService.asmx";
        try
        {
            var hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            // Only the first host address is reported, or "localhost" when there is none.
            var address = (hostAddresses.Length != 0) ? hostAddresses[0].ToString() : "localhost";
            var reply = license.GetLicense(WelroVo.LicenseManager.GetPrimaryMachineId(), DicomGlobal.FileVersion,
                authenticationId, Process.GetCurrentProcess().MachineName, address, "Workstation");
            if (reply.StartsWith("ERROR: SHUTDOWN"))
            {
                WelroVo.LicenseManager.LogMessage("Application Failure");
                Application.Exit();
            }
            else
            {
                WelroVo.LicenseManager.LogMessage("Online Use. Machine Name :" + Process.GetCurrentProcess().MachineName + " IP :" + address);
            }
        }
        catch (Exception ex)
        {
            WelroVo.LicenseManager.LogMessage("Offline Use");
            WelroVo.LicenseManager.LogMessage(ex.Message);
        }
    }

    /// <summary>
    /// Returns the first stored licence whose hash matches the key's SHA-1 hash, or null if there
    /// is none.
    /// </summary>
    internal static StandardLicense LogMessage(string licenseKey)
    {
        var hash = HashKey(licenseKey);
        foreach (var license in GetMachineId())
        {
            var candidate = license as StandardLicense;
            if (candidate == null || candidate.LicenseHash != hash)
            {
                continue;
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// The origin is always LicenseDetails.Standard and data is always null for this licence kind.
    /// </summary>
    internal override void ReadLicense(out string hash, out ushort code1, out ushort code2, out string token, out WelroVo.Enums.LicensedFunctions functions, out WelroVo.Enums.LicenseTypes licenseType, out bool fullAccess, out DateTime expiry, out DateTime start, out LicenseDetails colourSpace, out byte[] data)
    {
        hash = LicenseHash;
        code1 = Counter;
        code2 = Checksum;
        token = GetLicenseToken();
        functions = Functions();
        licenseType = LicenseType();
        fullAccess = IsActive();
        expiry = LastUpdated;
        start = CreatedAt;
        colourSpace = LicenseDetails.Standard;
        data = null;
    }

    static StandardLicense()
    {
        keyBuffer = new BigInteger2(3);
    }

    internal enum ActivationStatus
    {
        Success,
        Warning,
        Failure
    }
}
