/*
 * Builds machine-identity strings for licensing on Unix-like hosts by running system tools through
 * bash and hashing what they print. GetDeviceUuid finds the device mounted at "/" from df output,
 * asks udevadm for its filesystem UUID, and falls back to ioreg and then system_profiler.
 * GetMacAddress parses ifconfig output in two formats. Each value is checked with Replace and
 * isValid, then hashed by LicenseManager.ComputeHexDigest with DigestSize. The raw values stay in
 * static fields shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using WelroVo;

internal static class SystemIdentity
{
    internal static readonly string HomeDirectoryRoot = "/home/";
    internal static readonly string UserDataSubdir = ".local/share";

    private static string rootDevice;
    private static string deviceUuid;
    private static string macAddress;
    private static readonly int DigestSize = 4;

    internal static string[] HardwareToolPaths = new[] { "/usr/bin/lshw", "/usr/bin/lspci" };

    private static readonly string DfPath = "/bin/df";
    private static readonly string UdevadmPath = "/sbin/udevadm";
    private static readonly string SystemProfilerPath = "/usr/sbin/system_profiler";
    private static readonly string IoregPath = "/usr/sbin/ioreg";
    private static readonly string IfconfigPath = "/sbin/ifconfig";

    internal static string[] GetLicensePaths()
    {
        string licensePath = null;
        string[] dirs = null;
        int i = 0;
        var licensePaths = new List<string>();

        // Paths are collected only when DicomGlobal.MultimediaTimer equals Corner.West; otherwise
        // an empty array is returned.
        if (DicomGlobal.MultimediaTimer == Corner.West)
        {
            // Any exception, such as an unreadable /home/, ends the search and keeps whatever
            // paths were already found.
            try
            {
                // As administrator, every home directory is probed and only License.txt files that
                // exist are kept; otherwise the current user's path is added without an existence
                // check.
                if (DicomGlobal.IsRunningAsAdministrator)
                {
                    dirs = Directory.GetDirectories(HomeDirectoryRoot);
                    for (; i < dirs.Length; i++)
                    {
                        licensePath = Path.Combine(Path.Combine(dirs[i], UserDataSubdir), Path.Combine(StoragePaths.CompanyProductPath(), "License.txt"));
                        if (File.Exists(licensePath))
                            licensePaths.Add(licensePath);
                    }
                }
                else
                    licensePaths.Add(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StoragePaths.CompanyProductPath()), "License.txt"));
            }
            catch { }
        }

        return licensePaths.ToArray();
    }

    /// <summary>
    /// Execute the file as BASH file and get the result
    /// </summary>
    /// <param name="file">File</param>
    /// <param name="arguments">Arguments</param>
    /// <returns>Return</returns>
    internal static string RunShellCommand(string file, string arguments = "")
    {
        string output = null;

        try
        {
            if (File.Exists(file))
            {
                var process = new Process();
                process.StartInfo.FileName = "/bin/bash";
                // The whole command is wrapped in double quotes for bash -c, so arguments such as
                // "| awk ..." run as a shell pipeline after the tool.
                process.StartInfo.Arguments = " -c \"" + file + "  " + arguments + "\"";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.WaitForExit();

                // Standard output is read only after the process exits; a missing file or any
                // exception yields null.
                output = process.StandardOutput.ReadToEnd();
            }
        }
        catch { output = null; }
        return output;
    }

    internal static string GetDeviceUuid()
    {
        string result = null;
        string[] arr = null;
        int i = 0;
        string filesystem = null;

        string output = RunShellCommand(DfPath, "");
        if (!isValid(output))
            return null;

        arr = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
        for (; i < arr.Length; i++)
        {
            filesystem = arr[i];
            // The root filesystem is the df line starting with "/dev/" and ending with "/", e.g.
            // "/dev/sda1 ... /" gives rootDevice "/dev/sda1", the text before the first space.
            if (filesystem.StartsWith("/dev/") && filesystem.EndsWith("/"))
            {
                rootDevice = filesystem.Substring(0, filesystem.IndexOf(" "));
                break;
            }
        }

        // Without a root device no UUID query is attempted and null is returned.
        if (!isValid(rootDevice))
            return result;

        // The udevadm filesystem UUID is tried first, then the ioreg platform UUID, then the
        // system_profiler serial field; the first valid output wins.
        output = RunShellCommand(UdevadmPath, " info --query=property --name=" + rootDevice + " | grep 'ID_FS_UUID=' | sed 's/ID_FS_UUID=//'");
        if (!isValid(output))
            output = RunShellCommand(IoregPath, "-rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/ {print $3}'");
        if (!isValid(output))
            output = RunShellCommand(SystemProfilerPath, "SPHardwareDataType | awk '/Serial/ {print $4}'");
        if (!isValid(output))
            return null;

        deviceUuid = Replace(output);
        // The trimmed value is hashed as ASCII bytes, so surrounding whitespace or quotes do not
        // change the result.
        result = WelroVo.LicenseManager.ComputeHexDigest(Encoding.ASCII.GetBytes(deviceUuid), DigestSize);
        return result;
    }

    /// <summary>
    /// Trim characters from strings
    /// </summary>
    /// <param name="text">Txt</param>
    /// <returns>Return</returns>
    private static string Replace(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        // Only the ends are trimmed, removing spaces, CR, LF and double quotes; inner characters
        // are kept.
        return text.Trim(' ', '\n', '\r', '\n', '\"');
    }

    /// <param name="text">Text</param>
    private static bool isValid(string text)
    {
        string txt = Replace(text);

        if (string.IsNullOrEmpty(txt))
            return false;
        // After trimming, values of two characters or fewer are rejected, e.g. "ab" or an empty
        // line.
        if (txt.Length <= 2)
            return false;
        if (txt.Equals("0"))
            return false;
        return true;
    }

    /// <summary>
    /// Get hashed machine MAC Address
    /// </summary>
    /// <returns>Return</returns>
    internal static string GetMacAddress()
    {
        macAddress = GetMachineAddress(RunShellCommand(IfconfigPath, "| awk '/HWaddr/ {print $5}'"));

        // The second attempt reads ifconfig formats where the address follows "ether" in field 2
        // instead of "HWaddr" in field 5.
        if (!isValid(macAddress))
            macAddress = GetMachineAddress(RunShellCommand(IfconfigPath, "| awk '/ether/ {print $2}'"));

        // Only null is rejected here, because GetMachineAddress returns nothing but lines that
        // already passed isValid.
        if (macAddress == null)
            return null;

        return WelroVo.LicenseManager.ComputeHexDigest(Encoding.ASCII.GetBytes(macAddress), DigestSize);
    }

    /// <summary>
    /// Get machine MAC Address
    /// </summary>
    /// <param name="text">Text</param>
    /// <returns>Return</returns>
    private static string GetMachineAddress(string text)
    {
        string line = null;
        string result = null;
        string[] arr;
        int i = 0;

        if (text == null)
            return result;

        arr = text.Split(new[] { "\n", "\r", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        for (; i < arr.Length; i++)
        {
            line = arr[i];
            // All-zero addresses and invalid lines are skipped; the first remaining line is
            // returned trimmed.
            if (line.Contains("00:00:00:00:00:00") || !isValid(line))
                continue;
            return Replace(line);
        }
        return result;
    }
}
