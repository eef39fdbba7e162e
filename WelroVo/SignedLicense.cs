/*
 * Finds a licence file that sits next to the running program or one of the assemblies on the call
 * stack, checks its RSA signature, and turns the 32 byte payload into licence data.
 * FindSignedLicense decides which files to try, and VerifyLicenseFile checks each one and unmasks
 * the payload. The constructor reads the expiry date and flags from that payload, and
 * GetPrimaryMachineId returns the result as a list. ReadLicense passes these values on through the
 * base class's out parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;

using WelroVo;
using WelroVo.Enums;

internal class SignedLicense : WelroVo.LicenseManager
{
    /// <summary>
    /// Holds the stack frames from the first search. Later searches walk these same frames and not
    /// the current stack.
    /// </summary>
    private static StackFrame[] cachedFrames;

    /// <summary>
    /// Reads the expiry date and the flags from the verified licence payload.
    /// </summary>
    internal SignedLicense()
    {
        byte[] payload = FindSignedLicense();

        if (payload == null)
        {
            Fail(599, "Inconsistent Signature licensing");
        }

        // Bytes 16 to 19 of the payload hold a day count that is added to a fixed base date.
        int days = BitConverter.ToInt32(payload, 16);

        // A count of 65535 or more means no expiry, so the date becomes DateTime.MaxValue. Smaller
        // counts are added as days, so 365 gives the base date plus 365 days.
        if (days >= UInt16.MaxValue)
        {
            this.LastUpdated = DateTime.MaxValue;
        }
        else
        {
            this.LastUpdated = new DateTime(2007, 10, 1).AddDays(days);
        }
        // Bytes 12 to 15 are read as an Int32 and only the low 16 bits are kept as the flags.
        this.Flags = (UInt16)BitConverter.ToInt32(payload, 12);
    }

    public static void ValidateFlags()
    {
    }

    /// <summary>
    /// Looks for a licence file belonging to the entry assembly first, then to each
    /// assembly on the call stack, and returns the payload of the first one whose
    /// signature is valid.
    /// </summary>
    private static byte[] FindSignedLicense()
    {
        // Shared by both search phases, so a path found through the entry assembly is not verified
        // again when the same assembly turns up on the stack.
        List<string> checkedPaths = new List<string>();
        try
        {
            if (Assembly.GetEntryAssembly() != null && !Assembly.GetEntryAssembly().IsDynamic)
            {
                // Checks both the name of the assembly's first file and its CodeBase URI string;
                // VerifyLicenseFile turns either form into a Uri.
                foreach (string path in new List<string>() { 
                    Assembly.GetEntryAssembly().GetFiles()[0].Name, 
                    Assembly.GetEntryAssembly().CodeBase })
                {
                    if (checkedPaths.Contains(path))
                        continue;
                    // The path is recorded whether or not it verifies, so each path is tried once
                    // per search.
                    byte[] payload = VerifyLicenseFile(path);
                    checkedPaths.Add(path);
                    if (payload != null)
                        return payload;
                }
            }
        }
        catch (Exception ex)
        {
            // An error here is logged and the stack search still runs.
            DicomGlobal.Log("Error in CheckOK - executable - " + ex.Message);
        }

        StackTrace trace = new StackTrace();
        if (cachedFrames == null)
        {
            cachedFrames = trace.GetFrames();
        }
        foreach (StackFrame frame in cachedFrames)
        {
            try
            {
                // Skipped because a dynamic assembly has no file on disk to hold a licence next to
                // it.
                if (frame.GetMethod().Module.Assembly.IsDynamic)
                    continue;
                foreach (string path in new string[] { 
                    frame.GetMethod().Module.Assembly.GetFiles()[0].Name,
                    (new Uri(frame.GetMethod().Module.Assembly.CodeBase)).LocalPath })
                {
                    if (checkedPaths.Contains(path))
                        continue;
                    byte[] payload = VerifyLicenseFile(path);
                    checkedPaths.Add(path);
                    if (payload != null)
                        return payload;
                }
            }
            catch (Exception ex)
            {
                // A failing frame is logged and the next frame is tried.
                DicomGlobal.Log("Error in CheckOK - stack - " + ex.Message);
            }
        }

        return null;
    }

    /// <summary>
    /// FindSignedLicense runs here and again in the SignedLicense constructor, so a matching file
    /// is verified twice. The list is empty when no valid licence exists and has one entry
    /// otherwise.
    /// </summary>
    internal static List<LicenseManager> GetPrimaryMachineId()
    {
        List<LicenseManager> licenses = new List<LicenseManager>();
        if (FindSignedLicense() != null)
        {
            licenses.Add(new SignedLicense());
        }
        return licenses;
    }

    /// <summary>
    /// A signed licence has no string, numeric or key fields, so those are empty, zero or null.
    /// Only the function set, type, active state and the two dates come from this object, and
    /// LicenseDetails.Signing marks where the licence came from.
    /// </summary>
    internal override void ReadLicense(out string A_0, out UInt16 A_1, out UInt16 A_2, out string A_3, out LicensedFunctions A_4, out LicenseTypes A_5, out bool A_6, out DateTime A_7, out DateTime A_8, out LicenseDetails A_9, out byte[] A_10)
    {
        A_0 = "";
        A_1 = 0;
        A_2 = 0;
        A_3 = "";
        A_4 = this.Functions();
        A_5 = this.LicenseType();
        A_6 = this.IsActive();
        A_7 = this.LastUpdated;
        A_8 = this.CreatedAt;
        A_9 = LicenseDetails.Signing;
        A_10 = null;
    }

    /// <summary>
    /// Checks for "[file].lic" (or "[file].[prefix].lic") next to the given file, and
    /// otherwise for the same name without the file's extension. The licence text is
    /// followed by a 32 byte payload line and a 128 byte signature in four lines; the
    /// signature covers the hash of the file, the licence text and the payload.
    /// Returns the decoded payload, or null if no valid licence file was found.
    /// </summary>
    private static byte[] VerifyLicenseFile(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        try
        {
            Logger.LogConfigValue("Locating licence file", path);

            string namedLicensePath = string.Empty;  // Licence file named after the whole file name
            string shortLicensePath = string.Empty;  // Licence file named without the file's extension
            string localPath = string.Empty;
            string fileName = Path.GetFileName(path);

            // A case-sensitive substring match, so these files are never looked at for a licence.
            if (fileName.Contains("welrovo") || fileName.Contains("msvb") || fileName.Contains("explorer") || fileName.Contains("user32"))
                return null;

            Uri uri = new Uri(path);
            // For a path that is not a file URI both candidate paths stay empty, File.Exists fails
            // on them, and null is returned.
            if (uri.IsFile)
            {
                localPath = uri.LocalPath;
                if (string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix))
                {
                    namedLicensePath = localPath + ".lic";
                }
                else
                {
                    namedLicensePath = localPath + "." + DicomGlobal.SigningLicensePrefix + ".lic";
                }

                string directory = Path.GetDirectoryName(localPath);
                // For "C:\app\tool.exe" with no prefix the two candidates are
                // "C:\app\tool.exe.lic" and "C:\app\tool.lic". With prefix "X" they are
                // "tool.exe.X.lic" and "tool.X.lic".
                string shortName = Path.GetFileNameWithoutExtension(localPath);
                if (string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix))
                {
                    shortName += ".lic";
                }
                else
                {
                    shortName = shortName + "." + DicomGlobal.SigningLicensePrefix + ".lic";
                }
                shortLicensePath = Path.Combine(directory, shortName);
            }

            string licensePath;
            if (File.Exists(namedLicensePath))
            {
                licensePath = namedLicensePath;
            }
            else if (File.Exists(shortLicensePath))
            {
                licensePath = shortLicensePath;
            }
            else
            {
                return null;
            }

            Logger.LogConfigValue("Verifying licence file", licensePath);
            // The signed data starts with the SHA-1 hash of the program file itself, so changing
            // that file makes its licence invalid.
            byte[] signedData = new SHA1CryptoServiceProvider().ComputeHash(File.ReadAllBytes(localPath));
            TextReader reader = new StreamReader(licensePath, AnsiEncoding);
            StringBuilder text = new StringBuilder();
            string line;
            do
            {
                line = reader.ReadLine();
                if (line == null)
                {
                    Logger.LogConfigValue("\tTruncated file or unknown format!", "");
                    return null;
                }
                // The separator line is part of the signed text as well.
                text.Append(line + "\r\n");
            } while (!line.StartsWith("----"));

            byte[] payload = new byte[32];
            line = reader.ReadLine();
            // The payload line must hold at least 64 hex digits. A shorter line or bad digit
            // throws and the catch returns null.
            for (int i = 0; i < 32; i++)
            {
                payload[i] = byte.Parse(line.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
            }

            byte[] textBytes = AnsiEncoding.GetBytes(text.ToString());
            int hashLength = signedData.Length;
            // Layout of the signed data: the 20 byte hash, then the text up to and including the
            // separator line, then the 32 payload bytes.
            Array.Resize<byte>(ref signedData, hashLength + textBytes.Length + payload.Length);
            Array.Copy(textBytes, 0, signedData, hashLength, textBytes.Length);
            Array.Copy(payload, 0, signedData, hashLength + textBytes.Length, payload.Length);

            byte[] signature = new byte[128];
            // Four lines of 32 bytes each make up the 128 byte signature.
            for (int row = 0; row < 4; row++)
            {
                line = reader.ReadLine();
                for (int column = 0; column < 32; column++)
                {
                    signature[row * 32 + column] = byte.Parse(line.Substring(column * 2, 2), NumberStyles.AllowHexSpecifier);
                }
            }
            reader.Close();

            if (!CreatePublicKeyProvider().VerifyData(signedData, new SHA1CryptoServiceProvider(), signature))
            {
                Logger.LogConfigValue("Licence file verification", "Failed");
                return null;
            }

            Logger.LogConfigValue("Licence file verification", "Successful");
            // The first 30 bytes are unmasked with the last two bytes in turn, mixed with a value
            // taken from the index. For example, byte 0 is XORed with byte 30 and 135, and byte 1
            // with byte 31, 23 and 135. This happens only after the signature check, which covers
            // the masked bytes.
            for (int i = 0; i < payload.Length - 2; i++)
            {
                payload[i] ^= (byte)(payload[payload.Length - 2 + i % 2] ^ i * 23 % 241 ^ 135);
            }
            return payload;
        }
        catch (Exception ex)
        {
            // Any exception, such as an I/O error or a malformed line, is logged and turned into
            // null, so the search goes on to the next path.
            Logger.LogConfigValue("Error Verifying Lic File", ex.Message);
            Logger.LogConfigValue("StackTrace", ex.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Builds the provider from an embedded CSP key blob. VerifyLicenseFile uses it only to verify
    /// signatures.
    /// </summary>
    private static RSACryptoServiceProvider CreatePublicKeyProvider()
    {
        byte[] keyBlob = { /* licensing public key blob placeholder */ };
        RSACryptoServiceProvider provider = DicomUtilities.CreateRsaProvider();
        provider.ImportCspBlob(keyBlob);

        return provider;
    }
}
