/*
 * Reads, checks, stores and fetches signed license tokens for this machine, and talks to a remote
 * license web service. A token is Base32 text; Validate undoes its signature with a fixed public
 * key and LoadFromBytes accepts it only if its first four bytes match a known machine ID, then
 * reads expiry and product fields from it. StoreLicense saves a validated token through
 * DicomLicense, or else in the registry and in license files, keyed by the SHA-1 hex of the
 * license key. GetPrimaryMachineId reads those places back and merges the results without
 * duplicates. The web methods share one LicenseService instance, and its Url and proxy settings
 * carry over from call to call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using WelroVo;
using WelroVo.Enums;

internal class LicenseToken : LicenseManager
{
    /// <summary>
    /// Result of a web-service call: Refused means the server answered but turned the request down,
    /// and GeneralFailure covers transport errors and any other failed answer.
    /// </summary>
    internal enum ActivationStatus
    {
        Success,
        Refused,
        GeneralFailure
    }

    /// <summary>
    /// Shared by every web method through GetService. A Url or proxy set by one call stays in place
    /// for the calls after it.
    /// </summary>
    internal static LicenseService Service;

    /// <summary>
    /// Public exponent for the signature check in Validate. The decoded token is raised to this
    /// power modulo CryptoParameters.a.
    /// </summary>
    private static readonly BigInteger2 publicExponent = BigInteger2.FromInt32(3);

    /// <summary>
    /// Cache for GetMachineIdList, filled on first use from SystemIdentity.GetLicensePaths and
    /// never refreshed.
    /// </summary>
    private static string[] licensePaths;

    /// <summary>
    /// Hex SHA-1 of the license key, or the hash read back from the registry or a file. LogMessage
    /// uses it to find a license by key.
    /// </summary>
    internal string machineHash;

    /// <summary>
    /// Set only when Validate succeeds, so a LicenseToken returned by Create always carries the
    /// text it was built from.
    /// </summary>
    private string token;

    /// <summary>
    /// Private, so instances come only from Create, which returns an object only after its token
    /// has validated.
    /// </summary>
    private LicenseToken()
    {
    }

    internal string GetToken()
    {
        return token;
    }

    private void SetToken(string value)
    {
        token = value;
    }

    /// <summary>
    /// Creates the shared service on first use. Every later caller gets the same object, along with
    /// any Url and proxy already set on it.
    /// </summary>
    internal static LicenseService GetService()
    {
        if (Service == null)
        {
            Service = new LicenseService();
        }
        return Service;
    }

    /// <summary>
    /// The paths come from SystemIdentity.GetLicensePaths, and GetPrimaryMachineId reads each one
    /// as a license file. The array is built once and cached.
    /// </summary>
    internal static string[] GetMachineIdList()
    {
        if (licensePaths == null)
        {
            licensePaths = SystemIdentity.GetLicensePaths();
        }
        return licensePaths;
    }

    /// <summary>
    /// Builds and validates a token and records the given hash on it. On a mismatch it calls
    /// LicenseManager.Fail with code 599 when failOnMismatch is true. It also logs and returns
    /// null, so callers reading stored entries pass false to skip bad ones quietly.
    /// </summary>
    internal static LicenseToken Create(string tokenText, string hash, bool failOnMismatch)
    {
        LicenseToken license = new LicenseToken();
        if (license.Validate(tokenText))
        {
            license.machineHash = hash;
            return license;
        }
        if (failOnMismatch)
        {
            LicenseManager.Fail(599, "Machine ID Mismatch");
        }
        Logger.LogInfoLine("Machine ID mismatch in License token", tokenText);
        return null;
    }

    /// <summary>
    /// Puts a dash after every four characters, adding Length / 4 - 1 dashes. Each earlier dash
    /// shifts the next cut by one, so the cut for dash i falls at i * 5 + 4. For example,
    /// "ABCDEFGHIJKL" (length 12) gets two dashes: "ABCD-EFGHIJKL", then "ABCD-EFGH-IJKL". A
    /// 10-character string gets one dash, "ABCD-EFGHIJ". Strings shorter than 8 characters come
    /// back unchanged.
    /// </summary>
    internal static string AddSeparators(string value)
    {
        int count = value.Length / 4 - 1;
        for (int i = 0; i < count; i++)
        {
            value = value.Substring(0, i * 5 + 4) + "-" + value.Substring(i * 5 + 4);
        }
        return value;
    }

    /// <summary>
    /// Returns true only if the token decodes, checks out against the public key and carries one of
    /// this machine's IDs. Any exception along the way gives false, including bad Base32,
    /// arithmetic errors or too few bytes for LoadFromBytes.
    /// </summary>
    internal bool Validate(string tokenText)
    {
        bool result;
        try
        {
            // Undoes the signature: the Base32 value is raised to the exponent 3 modulo
            // CryptoParameters.a, and the result's bytes are the license fields read by
            // LoadFromBytes.
            byte[] data = BigInteger2.ModPow(Base32Codec.Decode(tokenText), publicExponent, CryptoParameters.a).ToByteArray();
            bool flag = this.LoadFromBytes(data, LicenseManager.GetMachineIdList());
            if (flag)
            {
                // The token is kept only after the fields loaded and the machine ID matched.
                this.SetToken(tokenText);
            }
            result = flag;
        }
        catch (Exception)
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Appends the hash and token to every license file path and returns how many writes succeeded.
    /// A caller can treat zero as "no file written".
    /// </summary>
    internal static int WriteLicenseFiles(string hash, string tokenText, ushort days)
    {
        int num = 0;
        string[] array = LicenseManager.GetLicenseFilePaths();
        for (int i = 0; i < array.Length; i++)
        {
            string path = array[i];
            try
            {
                AppendLicenseFile(hash, tokenText, ref num, path);
            }
            catch (UnauthorizedAccessException)
            {
                AppInfo.yt = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                AppendLicenseFile(hash, tokenText, ref num, path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            }
            catch (Exception)
            {
            }
        }
        return num;
    }

    /// <summary>
    /// File layout is pairs of lines, hash first and token second, appended so that other entries
    /// stay in place. ReadLicenseFile and RewriteLicenseFile read the same two-line pairs. The
    /// count rises only after the writer closes without error.
    /// </summary>
    private static void AppendLicenseFile(string hash, string tokenText, ref int count, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        StreamWriter writer = new StreamWriter(path, true);
        writer.WriteLine(hash);
        writer.WriteLine(tokenText);
        writer.Close();
        count++;
    }

    /// <summary>
    /// Writes the token under the hash as a value name in the license key under the given root.
    /// Returns false if the key cannot be created or the write throws.
    /// </summary>
    private static bool StoreInRegistry(RegistryKey root, string name, string value, ushort days)
    {
        RegistryKey key = LicenseManager.CreateLicenseKey(root);
        try
        {
            if (key == null)
            {
                return false;
            }
            key.SetValue(name, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Encodes the text with LicenseManager.AnsiEncoding, hashes it with SHA-1 and returns 40
    /// upper-case hex characters, two per byte of the 20-byte digest. This string names the stored
    /// entry for a license key and is what LogMessage compares against machineHash.
    /// </summary>
    private static string HashKey(string value)
    {
        byte[] bytes = new SHA1CryptoServiceProvider().ComputeHash(LicenseManager.AnsiEncoding.GetBytes(value));
        string text = "";
        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            // "X2" writes each byte as two upper-case hex digits, so a byte of 10 becomes "0A".
            text += b.ToString("X2");
        }
        return text;
    }

    /// <summary>
    /// Validates the token first (Create with failOnMismatch true), then stores it.
    /// DicomLicense.StoreLicenseEntry is tried first. Only if it fails are the registry and files
    /// used, and the license counts as stored if any one of them succeeded. The message reports the
    /// outcome, and the license object is returned either way.
    /// </summary>
    internal static LicenseToken StoreLicense(string licenseKey, string tokenText, out string message)
    {
        string hash = HashKey(licenseKey);
        LicenseToken license = Create(tokenText, hash, true);
        bool stored = DicomLicense.StoreLicenseEntry(tokenText, hash);
        if (!stored)
        {
            bool machineStored = false;
            // HKLM is written unless RunningPlatform equals ColourSpace.b, in which case only an
            // administrator writes it. HKCU and the files are tried in every case.
            if (DicomGlobal.RunningPlatform != ColourSpace.b || DicomGlobal.RunningAsAdministrator)
            {
                machineStored = StoreInRegistry(Registry.LocalMachine, hash, tokenText, license.TimestampFormat);
            }
            bool userStored = StoreInRegistry(Registry.CurrentUser, hash, tokenText, license.TimestampFormat);
            bool fileStored = WriteLicenseFiles(hash, tokenText, license.TimestampFormat) > 0;
            stored = machineStored | userStored | fileStored;
        }
        if (stored)
        {
            message = "License Obtained and Stored OK";
        }
        else
        {
            message = "Failed to Store";
        }
        return license;
    }

    /// <summary>
    /// Reads the decoded bytes as fields. Bytes 0-3 are the machine ID as upper-case hex, so 1A 2B
    /// 3C 4D gives "1A2B3C4D". Bytes 4-5 fill TimestampFormat, 6-7 hold a day count, 8-9 fill
    /// ProductIdValueName and 10-11 fill FaxValueName. If the ID is not in machineIds it returns
    /// false before any field is set.
    /// </summary>
    internal bool LoadFromBytes(byte[] data, IList<string> machineIds)
    {
        string str = "";
        for (int i = 0; i < 4; i++)
        {
            str += data[i].ToString("X2");
        }
        if (!machineIds.Contains(str))
        {
            return false;
        }
        // A day count of 65535 means no expiry and gives DateTime.MaxValue. Any other count is
        // added to RecordHeader.Epoch, so 30 gives Epoch plus 30 days.
        ushort days = BitConverter.ToUInt16(data, 6);
        DateTime dateTime;
        if (days == 65535)
        {
            dateTime = DateTime.MaxValue;
        }
        else
        {
            dateTime = RecordHeader.Epoch + new TimeSpan((int)days, 0, 0, 0);
        }
        this.DateFormat = dateTime;
        this.TimestampFormat = BitConverter.ToUInt16(data, 4);
        this.ProductIdValueName = BitConverter.ToUInt16(data, 8);
        this.FaxValueName = BitConverter.ToUInt16(data, 10);
        return true;
    }

    /// <summary>
    /// Adds each license from source that target does not yet hold. Two licenses count as the same
    /// when both ProductIdValueName and FaxValueName match, and the one already in target is kept.
    /// So the order of merge calls sets which store wins on duplicates.
    /// </summary>
    private static void MergeLicenses(List<LicenseManager> target, List<LicenseManager> source)
    {
        foreach (LicenseManager candidate in source)
        {
            bool found = false;
            foreach (LicenseManager existing in target)
            {
                found = found | (candidate.ProductIdValueName == existing.ProductIdValueName && candidate.FaxValueName == existing.FaxValueName);
            }
            if (!found)
            {
                target.Add(candidate);
                // The cast assumes every candidate is a LicenseToken, which holds for the lists
                // built by ReadRegistryLicenses and ReadLicenseFile.
                Logger.LogInfoLine("   Licence found", string.Format("{0}, {1}  [{2}]", candidate.TimestampFormat, candidate.DateFormat, (candidate as LicenseToken).GetToken()));
            }
        }
    }

    /// <summary>
    /// Gathers every stored license. If DicomLicense.TryReadToken yields a token, that single entry
    /// is returned and nothing else is read. Otherwise licenses are merged in priority order: HKCU,
    /// then HKLM, then the license file paths, then the paths from GetMachineIdList. On a
    /// duplicate, the earlier source wins.
    /// </summary>
    internal static List<LicenseManager> GetPrimaryMachineId()
    {
        List<LicenseManager> list = new List<LicenseManager>();
        string tokenText;
        string hash;
        if (DicomLicense.TryReadToken(out tokenText, out hash))
        {
            list.Add(Create(tokenText, hash, true));
        }
        if (list.Count != 0)
        {
            return list;
        }
        MergeLicenses(list, ReadRegistryLicenses(Registry.CurrentUser));
        MergeLicenses(list, ReadRegistryLicenses(Registry.LocalMachine));
        string[] array = LicenseManager.GetLicenseFilePaths();
        for (int i = 0; i < array.Length; i++)
        {
            MergeLicenses(list, ReadLicenseFile(array[i]));
        }
        array = GetMachineIdList();
        for (int i = 0; i < array.Length; i++)
        {
            MergeLicenses(list, ReadLicenseFile(array[i]));
        }
        return list;
    }

    /// <summary>
    /// Each value in the license key is one license, with the value name as its hash and the value
    /// data as its token. Values that fail to validate are logged and skipped. A missing key gives
    /// an empty list.
    /// </summary>
    private static List<LicenseManager> ReadRegistryLicenses(RegistryKey root)
    {
        Logger.LogInfoLine("Reading registry", root.ToString());
        List<LicenseManager> list = new List<LicenseManager>();
        RegistryKey key = LicenseManager.OpenLicenseKey(root);
        if (key == null)
        {
            return list;
        }
        string[] valueNames = key.GetValueNames();
        for (int i = 0; i < valueNames.Length; i++)
        {
            string name = valueNames[i];
            string value = key.GetValue(name) as string;
            LicenseToken license = Create(value, name, false);
            if (license == null)
            {
                Logger.LogInfoLine("Failed to obtain license from token", key.ToString() + "\\" + value);
            }
            else
            {
                list.Add(license);
            }
        }
        return list;
    }

    /// <summary>
    /// Reads two-line hash/token pairs until the end of the file. Entries that fail to validate are
    /// logged and skipped, and a missing file gives an empty list.
    /// </summary>
    private static List<LicenseManager> ReadLicenseFile(string path)
    {
        Logger.LogInfoLine("Checking license file", path);
        List<LicenseManager> list = new List<LicenseManager>();
        if (!File.Exists(path))
        {
            return list;
        }
        StreamReader streamReader = new StreamReader(path);
        while (!streamReader.EndOfStream)
        {
            string hash = streamReader.ReadLine();
            LicenseToken license = Create(streamReader.ReadLine(), hash, false);
            if (license == null)
            {
                Logger.LogInfoLine("Failed to initiate license from file", path);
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
    /// Removes every value from the license key under root by passing the "ALL" name to
    /// DeleteRegistryValues.
    /// </summary>
    internal static void CreateLicenseKey(RegistryKey root)
    {
        DeleteRegistryValues(root, "ALL");
    }

    /// <summary>
    /// Deletes the value with the given name, or every value when the name is "ALL". A value
    /// literally named "ALL" is deleted in both cases. Does nothing if the key cannot be opened.
    /// </summary>
    internal static void DeleteRegistryValues(RegistryKey root, string name)
    {
        RegistryKey key = LicenseManager.CreateLicenseKey(root);
        if (key == null)
        {
            return;
        }
        // The name list is taken before any deletion, so removing values does not upset the loop.
        string[] valueNames = key.GetValueNames();
        for (int i = 0; i < valueNames.Length; i++)
        {
            string text = valueNames[i];
            if (text == name || name == "ALL")
            {
                key.DeleteValue(text);
            }
        }
    }

    /// <summary>
    /// Empties each existing file by opening it with append set to false and closing it. Missing
    /// files are skipped, and errors on one file do not stop the rest.
    /// </summary>
    internal static void TouchFiles(IEnumerable<string> paths)
    {
        foreach (string current in paths)
        {
            try
            {
                if (File.Exists(current))
                {
                    new StreamWriter(current, false).Close();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Copies every hash/token pair whose hash line differs from the given hash into a ".tmp" file
    /// beside the original. The temp file then replaces the original, so only the matching entries
    /// are removed.
    /// </summary>
    internal static void RewriteLicenseFile(string path, string hash)
    {
        StreamReader reader = null;
        StreamWriter writer = null;
        // The temp file sits next to the original, so the later Move stays in the same directory.
        string tempPath = path + ".tmp";
        DateTime creationTime = DateTime.Now;
        try
        {
            FileInfo fileInfo = new FileInfo(path);
            // The original creation time is saved so it can be put back after the delete and move,
            // which would otherwise give the file a new creation time.
            creationTime = fileInfo.CreationTimeUtc;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            reader = new StreamReader(path);
            writer = new StreamWriter(tempPath, false);
            while (reader.Peek() >= 0)
            {
                string name = reader.ReadLine();
                string value = reader.ReadLine();
                if (name != hash)
                {
                    writer.WriteLine(name);
                    writer.WriteLine(value);
                }
            }
        }
        finally
        {
            // Each Close has its own try so that a stream that never opened, and is still null,
            // does not stop the other Close or the file swap below.
            try
            {
                reader.Close();
            }
            catch
            {
            }
            try
            {
                writer.Close();
            }
            catch
            {
            }
            File.Delete(path);
            File.Move(tempPath, path);
            FileInfo fileInfo = new FileInfo(path);
            fileInfo.CreationTimeUtc = creationTime;
        }
    }

    /// <summary>
    /// Asks the server to remove the license for these machine IDs. Success only if the reply is
    /// exactly "SUCCESS". Transport and other errors are logged and return GeneralFailure.
    /// </summary>
    internal static ActivationStatus DeactivateLicense(List<string> machineIds, string licenseKey, string reason, string proxyUser, string proxyPassword, string proxyDomain, string url)
    {
        LicenseService service = GetService();
        if (url != "")
        {
            service.Url = url;
        }
        // The loop runs again only after proxy credentials are first added on a 407 reply. Every
        // other path returns, so at most one retry happens per call.
        while (true)
        {
            try
            {
                if (service.RemoveLicense(machineIds.ToArray(), licenseKey, reason, DicomGlobal.FileVersion) == "SUCCESS")
                {
                    return ActivationStatus.Success;
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    // On a first 407, the default proxy is installed with the supplied credentials
                    // and the call is retried. If credentials are already on the shared service,
                    // for example from an earlier call, the 407 is reported instead.
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (service.Proxy == null || service.Proxy.Credentials == null)
                        {
                            service.Proxy = WebRequest.DefaultWebProxy;
                            service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }
                        LicenseManager.LogMessage("ERROR DeActivating License: Proxy authentication Required");
                    }
                    else
                    {
                        LicenseManager.LogMessage("ERROR DeActivating License: Web operation failed");
                    }
                    LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                    case WebExceptionStatus.NameResolutionFailure:
                        LicenseManager.LogMessage("ERROR DeActivating License: The license server name could not be resolved");
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        LicenseManager.LogMessage("ERROR DeActivating License: Failed to connect to license server");
                        break;
                    case WebExceptionStatus.Timeout:
                        LicenseManager.LogMessage("ERROR DeActivating License: Timed out connecting to license server");
                        break;
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        LicenseManager.LogMessage("ERROR DeActivating License: Proxy Server prohibited connection to the license server");
                        break;
                    default:
                        LicenseManager.LogMessage("ERROR DeActivating License: " + ex.Message);
                        break;
                    }
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (InvalidOperationException ex)
            {
                LicenseManager.LogMessage("ERROR DeActivating License: Web operation failed " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
            catch (Exception ex)
            {
                LicenseManager.LogMessage("ERROR DeActivating License: " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
        }
    }

    /// <summary>
    /// Releases a RAM license by ID. The server signals success with an empty reply, and any
    /// returned text is taken as the error and passed back in message. Errors follow the same
    /// 407-retry-once pattern as DeactivateLicense.
    /// </summary>
    internal static ActivationStatus ReleaseRamLicense(string proxyUser, string proxyPassword, string proxyDomain, string url, string licenseId, out string message)
    {
        LicenseService service = GetService();
        message = "";
        if (url != "")
        {
            service.Url = url;
        }
        while (true)
        {
            try
            {
                message = service.RemoveRAMLicense(licenseId);
                if (!string.IsNullOrEmpty(message))
                {
                    return ActivationStatus.GeneralFailure;
                }
                return ActivationStatus.Success;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (service.Proxy == null || service.Proxy.Credentials == null)
                        {
                            service.Proxy = WebRequest.DefaultWebProxy;
                            service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }
                        message = "ERROR Getting RAMLicense: Proxy authentication Required";
                        LicenseManager.LogMessage(message);
                    }
                    else
                    {
                        message = "ERROR Getting RAMLicense: Web operation failed";
                        LicenseManager.LogMessage(message);
                    }
                    LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                    case WebExceptionStatus.NameResolutionFailure:
                        message = "ERROR Getting RAMLicense: The license server name could not be resolved";
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        message = "ERROR Getting RAMLicense: Failed to connect to license server";
                        break;
                    case WebExceptionStatus.Timeout:
                        message = "ERROR Getting RAMLicense: Timed out connecting to license server";
                        break;
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        message = "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                        break;
                    default:
                        message = "ERROR Getting RAMLicense: " + ex.Message;
                        break;
                    }
                    LicenseManager.LogMessage(message);
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (InvalidOperationException ex)
            {
                message = "ERROR Getting RAMLicense: Web operation failed " + ex.Message;
                LicenseManager.LogMessage(message);
                return ActivationStatus.GeneralFailure;
            }
            catch (Exception ex)
            {
                message = "ERROR Getting RAMLicense: " + ex.Message;
                LicenseManager.LogMessage(message);
                return ActivationStatus.GeneralFailure;
            }
        }
    }

    /// <summary>
    /// Asks for a RAM license for this machine, sending the current local time in ticks. An empty
    /// message means success and the license bytes are returned. The two known refusal texts map to
    /// Refused, and any other text to GeneralFailure.
    /// </summary>
    internal static ActivationStatus RequestRamLicense(string authenticationId, string applicationName, string machineId, string proxyUser, string proxyPassword, string proxyDomain, string url, out byte[] license, out string message)
    {
        LicenseService service = GetService();
        message = "";
        license = null;
        if (url != "")
        {
            service.Url = url;
        }
        while (true)
        {
            try
            {
                license = service.RamLicense2(authenticationId, machineId, DateTime.Now.Ticks, applicationName, out message);
                if (string.IsNullOrEmpty(message))
                {
                    return ActivationStatus.Success;
                }
                if (message.Equals("ERROR: Maximum Number of Concurrent Licenses Reached") || message.Equals("ERROR: Unknown Authentication ID"))
                {
                    return ActivationStatus.Refused;
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (service.Proxy == null || service.Proxy.Credentials == null)
                        {
                            service.Proxy = WebRequest.DefaultWebProxy;
                            service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }
                        message = "ERROR Getting RAMLicense: Proxy authentication Required";
                        LicenseManager.LogMessage(message);
                    }
                    else
                    {
                        message = "ERROR Getting RAMLicense: Web operation failed";
                        LicenseManager.LogMessage(message);
                    }
                    LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                    case WebExceptionStatus.ConnectFailure:
                        message = "ERROR Getting RAMLicense: Failed to connect to license server";
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        message = "ERROR Getting RAMLicense: The license server name could not be resolved";
                        break;
                    case WebExceptionStatus.Timeout:
                        message = "ERROR Getting RAMLicense: Timed out connecting to license server";
                        break;
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        message = "ERROR Getting RAMLicense: Proxy Server prohibited connection to the license server";
                        break;
                    default:
                        message = "ERROR Getting RAMLicense: " + ex.Message;
                        break;
                    }
                    LicenseManager.LogMessage(message);
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (InvalidOperationException ex)
            {
                message = "ERROR Getting RAMLicense: Web operation failed " + ex.Message;
                LicenseManager.LogMessage(message);
                return ActivationStatus.GeneralFailure;
            }
            catch (Exception ex)
            {
                message = "ERROR Getting RAMLicense: " + ex.Message;
                LicenseManager.LogMessage(message);
                return ActivationStatus.GeneralFailure;
            }
        }
    }

    /// <summary>
    /// Fetches the active RAM licenses for an authentication ID. Success whenever the call returns
    /// without throwing, whatever the bytes hold. Errors are logged only, with no message out
    /// parameter.
    /// </summary>
    internal static ActivationStatus ListActiveRamLicenses(string authenticationId, string proxyUser, string proxyPassword, string proxyDomain, string url, out byte[] licenses)
    {
        LicenseService service = GetService();
        if (url != "")
        {
            service.Url = url;
        }
        licenses = null;
        while (true)
        {
            try
            {
                licenses = service.GetActiveRamLicenses(authenticationId);
                return ActivationStatus.Success;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (service.Proxy == null || service.Proxy.Credentials == null)
                        {
                            service.Proxy = WebRequest.DefaultWebProxy;
                            service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                            continue;
                        }
                        LicenseManager.LogMessage("ERROR Getting RAMLicense: Proxy authentication Required");
                    }
                    else
                    {
                        LicenseManager.LogMessage("ERROR Getting RAMLicense: Web operation failed");
                    }
                    LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                    case WebExceptionStatus.NameResolutionFailure:
                        LicenseManager.LogMessage("ERROR getting activate RAMLicense Info: The license server name could not be resolved");
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        LicenseManager.LogMessage("ERROR getting activate RAMLicense Info: Failed to connect to license server");
                        break;
                    case WebExceptionStatus.Timeout:
                        LicenseManager.LogMessage("ERROR getting activate RAMLicense Info: Timed out connecting to license server");
                        break;
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        LicenseManager.LogMessage("ERROR getting activate RAMLicense Info: Proxy Server prohibited connection to the license server");
                        break;
                    default:
                        LicenseManager.LogMessage("ERROR getting activate RAMLicense Info: " + ex.Message);
                        break;
                    }
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (InvalidOperationException ex)
            {
                LicenseManager.LogMessage("ERROR Getting RAMLicense: Web operation failed " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
            catch (Exception ex)
            {
                LicenseManager.LogMessage("ERROR Getting RAMLicense: " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
        }
    }

    /// <summary>
    /// Sends machine information to the diagnostic endpoint, where a reply of 0 means success. Here
    /// any WebException other than a first 407 is logged with its message alone, without the
    /// per-status texts the other methods use.
    /// </summary>
    internal static ActivationStatus CheckMachineDiagnostics(string machineInfo, string proxyUser, string proxyPassword, string proxyDomain, string url)
    {
        LicenseService service = GetService();
        if (!string.IsNullOrEmpty(url))
        {
            service.Url = url;
        }
        while (true)
        {
            try
            {
                if (service.LicenseDiagnostic(machineInfo) == 0)
                {
                    return ActivationStatus.Success;
                }
                return ActivationStatus.GeneralFailure;
            }
            catch (WebException ex)
            {
                if (ex.Response != null
                    && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                    && (service.Proxy == null || service.Proxy.Credentials == null))
                {
                    service.Proxy = WebRequest.DefaultWebProxy;
                    service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                    continue;
                }
                LicenseManager.LogMessage("Error Sending MachineIDInfo: " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
            catch (Exception ex)
            {
                LicenseManager.LogMessage("Error Sending MachineIDInfo: " + ex.Message);
                return ActivationStatus.GeneralFailure;
            }
        }
    }

    /// <summary>
    /// Maps the request outcome to a status. If the server answered (Success) with "ERROR: Unknown
    /// Authentication ID", the status becomes GeneralFailure. Any other "ERROR" reply becomes
    /// Refused. A transport error already left GeneralFailure, even though its response also starts
    /// with "ERROR". Any other reply is taken as a token and stored.
    /// </summary>
    internal static LicenseToken ActivateLicense(string licenseKey, string originalLicense, string userName, string organisation, string url, out string message, out string response, string proxyUser, string proxyPassword, string proxyDomain, out ActivationStatus status, ActivationMethod method)
    {
        RequestLicense(licenseKey, originalLicense, userName, organisation, url, proxyUser, proxyPassword, proxyDomain, out status, out response, method);
        if (response == "ERROR: Unknown Authentication ID")
        {
            if (status == ActivationStatus.Success)
            {
                status = ActivationStatus.GeneralFailure;
            }
        }
        else if (response.StartsWith("ERROR"))
        {
            if (status == ActivationStatus.Success)
            {
                status = ActivationStatus.Refused;
            }
        }
        else
        {
            return StoreLicense(licenseKey, response, out message);
        }
        // On failure the response text becomes the message and no license is returned.
        message = response;
        return null;
    }

    private static string GetIpAddresses()
    {
        IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
        string text = "";
        if (addresses.Length == 0)
        {
            return "localhost";
        }
        for (int i = 0; i < addresses.Length; i++)
        {
            IPAddress address = addresses[i];
            text = text + (address == null ? null : address.ToString()) + " ";
        }
        return text;
    }

    /// <summary>
    /// Sends one license request and leaves the result in response and status. Status becomes
    /// Success only when the call returns, so any caught error leaves GeneralFailure. Error text
    /// goes into response with an "ERROR" prefix, and ActivateLicense depends on that prefix.
    /// </summary>
    private static void RequestLicense(string licenseKey, string originalLicense, string userName, string organisation, string url, string proxyUser, string proxyPassword, string proxyDomain, out ActivationStatus status, out string response, ActivationMethod method)
    {
        status = ActivationStatus.GeneralFailure;
        LicenseService service = GetService();
        if (url != "")
        {
            service.Url = url;
        }
        List<string> details = new List<string>();
        // Machine details are gathered for every method except ActivationMethod.c. A failure while
        // gathering adds one line giving the reason instead of the details.
        if (method != ActivationMethod.c)
        {
            try
            {
                string machineIds = "";
                foreach (string id in LicenseManager.GetMachineIdList())
                {
                    // Each ID is added with a space before it, so the joined string starts with a
                    // space.
                    machineIds = machineIds + " " + id;
                }
                details.Add("IPs = " + GetIpAddresses());
                details.Add("Machine = " + Environment.MachineName);
                details.Add("User = " + Environment.UserDomainName + "\\" + Environment.UserName);
                details.Add("Interactive = " + Environment.UserInteractive.ToString());
                OperatingSystem os = Environment.OSVersion;
                details.Add("OS = " + (os == null ? null : os.ToString()));
                details.Add("FileVersion = " + DicomGlobal.FileVersion);
                details.Add("ActivationMethod = " + method.ToString());
                details.Add("MachineIDs = " + machineIds);
            }
            catch (Exception ex)
            {
                details.Add("Failed to get machine info - " + ex.Message);
            }
        }
        // The original license is sent whenever it is given, whatever the method.
        if (!string.IsNullOrEmpty(originalLicense))
        {
            details.Add("OriginalLicense = " + originalLicense);
        }
        while (true)
        {
            try
            {
                response = service.GetLicense2(LicenseManager.GetPrimaryMachineId(), "WelroVo " + DicomGlobal.FileVersion, details.ToArray(), licenseKey, userName, organisation, "Workstation");
                status = ActivationStatus.Success;
            }
            catch (WebException ex)
            {
                LicenseManager.LogMessage(ex.Message);
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        response = "ERROR: Web operation failed";
                    }
                    else if (service.Proxy == null || service.Proxy.Credentials == null)
                    {
                        service.Proxy = WebRequest.DefaultWebProxy;
                        service.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword, proxyDomain);
                        // The only way the loop repeats: a first 407 with no proxy credentials
                        // yet. Every other outcome reaches the return below after one attempt.
                        continue;
                    }
                    else
                    {
                        response = "ERROR: Proxy authentication Required";
                    }
                    LicenseManager.LogMessage(ex.Message);
                }
                else
                {
                    switch (ex.Status)
                    {
                    case WebExceptionStatus.ConnectFailure:
                        response = "ERROR: Failed to connect to license server";
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        response = "ERROR: The license server name could not be resolved";
                        break;
                    case WebExceptionStatus.Timeout:
                        response = "ERROR: Timed out connecting to license server";
                        break;
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        response = "ERROR: Proxy Server prohibited connection to the license server";
                        break;
                    default:
                        response = "ERROR: " + ex.Message;
                        break;
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                response = "ERROR: Web operation failed";
                LicenseManager.LogMessage(ex.Message);
            }
            catch (Exception ex)
            {
                response = "ERROR: " + ex.Message;
                LicenseManager.LogMessage(ex.Message);
            }
            return;
        }
    }

    /// <summary>
    /// Points the shared service at a fixed URL, which stays for later calls that pass an empty
    /// url. Sends the license key with the machine name and the first host address. A reply
    /// starting "ERROR: SHUTDOWN" exits the application. Any exception is logged as offline use and
    /// the application carries on.
    /// </summary>
    internal static void CheckOnlineLicense(string licenseKey)
    {
        string address = null;
        LicenseService service = GetService();
        service.Url = "http://LicenseServer2.licensing.example/LicenseService.asmx";
        try
        {
            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
            if (addresses.Length == 0)
            {
                address = "localhost";
            }
            else
            {
                address = addresses[0].ToString();
            }
            if (service.GetLicense(LicenseManager.GetPrimaryMachineId(), DicomGlobal.FileVersion, licenseKey, Process.GetCurrentProcess().MachineName, address, "Workstation").StartsWith("ERROR: SHUTDOWN"))
            {
                LicenseManager.LogMessage("Application Failure");
                Application.Exit();
            }
            else
            {
                LicenseManager.LogMessage("Online Use. Machine Name :" + Process.GetCurrentProcess().MachineName + " IP :" + address);
            }
        }
        catch (Exception ex)
        {
            LicenseManager.LogMessage("Offline Use");
            LicenseManager.LogMessage(ex.Message);
        }
    }

    /// <summary>
    /// Finds the stored license whose machineHash equals the SHA-1 hex of the given key, looking
    /// through everything GetPrimaryMachineId returns. Entries that are not LicenseToken objects,
    /// or are null, are skipped. Returns null when none matches.
    /// </summary>
    internal static LicenseToken LogMessage(string licenseKey)
    {
        string hash = HashKey(licenseKey);
        foreach (LicenseManager current in GetPrimaryMachineId())
        {
            LicenseToken license = current as LicenseToken;
            if (license == null)
            {
                continue;
            }
            if (license.machineHash == hash)
            {
                return license;
            }
        }
        return null;
    }

    /// <summary>
    /// Hands out the fields loaded from the token together with values worked out in
    /// LicenseManager. The details are fixed to LicenseDetails.a, and extra is always null.
    /// </summary>
    internal override void ReadLicense(out string hash, out ushort productId, out ushort fax, out string tokenText, out LicensedFunctions functions, out LicenseTypes licenseType, out bool active, out DateTime expiry, out DateTime created, out LicenseDetails details, out byte[] extra)
    {
        hash = machineHash;
        productId = this.ProductIdValueName;
        fax = this.FaxValueName;
        tokenText = this.GetToken();
        functions = this.Functions();
        licenseType = this.LicenseType();
        active = this.IsActive();
        expiry = this.DateFormat;
        created = this.LicensesKey;
        details = LicenseDetails.a;
        extra = null;
    }
}
