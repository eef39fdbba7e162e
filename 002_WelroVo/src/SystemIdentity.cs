/*
 * Builds machine-identifying strings on Unix-like hosts by running system tools through bash and
 * filtering their text output. GetMachineId finds the root filesystem's device with df and asks
 * udevadm for its filesystem UUID, falling back to ioreg and then system_profiler. GetMacAddress
 * reads ifconfig output in either of two layouts. Each raw value is passed with hashVariant to
 * LicenseBase.b, and the raw values are kept in the static fields, which later calls overwrite.
 * GetLicenseFilePaths separately lists candidate License.txt locations.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;
using System.Diagnostics;
using WelroVo;

internal static class SystemIdentity
{
    internal static readonly string HomeRootPath = "/home/";
    internal static readonly string LocalShareSubPath = ".local/share";

    private static string bootDevice = null;
    private static string machineId;
    private static string macAddress;
    private static readonly int hashVariant = 4;
    internal static string[] HardwareToolPaths = { "/usr/bin/lshw", "/usr/bin/lspci" };
    private static readonly string DfPath = "/bin/df";
    private static readonly string UdevadmPath = "/sbin/udevadm";
    private static readonly string SystemProfilerPath = "/usr/sbin/system_profiler";
    private static readonly string IoregPath = "/usr/sbin/ioreg";
    private static readonly string IfconfigPath = "/sbin/ifconfig";

    /// <summary>
    /// Returns an empty array unless the DicomGlobal.MultimediaTimer check matches Corner.West. Any
    /// exception is swallowed, which keeps the paths gathered before it.
    /// </summary>
    internal static string[] GetLicenseFilePaths()
    {
        string licensePath;
        string[] homeDirectories;
        int index;
        List<string> paths = new List<string>();

        if (DicomGlobal.MultimediaTimer == Corner.West)
        {
            try
            {
                // When elevated, scans each directory under /home/ and keeps only paths that
                // exist, such as /home/x/.local/share/<AppPaths.b()>/License.txt. Otherwise it
                // adds the current user's path without checking that it exists.
                if (DicomGlobal.IsRunningAsAdministrator)
                {
                    licensePath = null;
                    homeDirectories = Directory.GetDirectories(HomeRootPath);

                    for (index = 0; index < homeDirectories.Length; index++)
                    {
                        licensePath = Path.Combine(Path.Combine(homeDirectories[index], LocalShareSubPath), Path.Combine(AppPaths.b(), "License.txt"));

                        if (File.Exists(licensePath))
                        {
                            paths.Add(licensePath);
                        }
                    }
                }
                else
                {
                    paths.Add(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppPaths.b()), "License.txt"));
                }
            }
            catch { }
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Runs A_0 with A_1 appended through bash -c, but only when A_0 exists as a file. Returns
    /// standard output, or null when the file is absent or the process cannot be run. Because bash
    /// parses the text, A_1 may carry pipes.
    /// </summary>
    internal static string RunShellCommand(string A_0, string A_1 = "")
    {
        string output;
        try
        {
            if (!File.Exists(A_0))
            {
                output = null;
            }
            else
            {
                Process process = new Process();
                process.StartInfo.FileName = "/bin/bash";
                process.StartInfo.Arguments = " -c \"" + A_0 + "  " + A_1 + "\"";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.WaitForExit();
                output = process.StandardOutput.ReadToEnd();
            }
        }
        catch
        {
            output = null;
        }
        return output;
    }

    internal static string GetMachineId()
    {
        string result;
        string[] lines;
        int index;
        string line;

        string output = RunShellCommand(DfPath, "");

        if (!IsValidOutput(output))
        {
            return null;
        }

        result = null;
        lines = output.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

        for (index = 0; index < lines.Length; index++)
        {
            line = lines[index];

            // The df line for the root mount starts with /dev/ and ends with "/", as in "/dev/sda1
            // ... /". The device name is the text before the first space.
            if (line.StartsWith("/dev/") && line.EndsWith("/"))
            {
                bootDevice = line.Substring(0, line.IndexOf(" "));
                break;
            }
        }

        // bootDevice is not cleared at the start of the method, so a device found by an earlier
        // call is used again when this call finds none.
        if (!IsValidOutput(bootDevice))
        {
            return result;
        }

        // The device name is spliced into the udevadm command only if it matches the regex. A name
        // with spaces or quotes skips udevadm and moves on to the fallbacks.
        output = IsSafeDeviceName(bootDevice)
            ? RunShellCommand(UdevadmPath, " info --query=property --name=" + bootDevice + " | grep 'ID_FS_UUID=' | sed 's/ID_FS_UUID=//'")
            : null;

        if (!IsValidOutput(output))
        {
            // Each fallback runs only if the output before it fails IsValidOutput: first the ioreg
            // platform UUID, then the system_profiler serial.
            output = RunShellCommand(IoregPath, "-rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/ {print $3}'");

            if (!IsValidOutput(output))
            {
                output = RunShellCommand(SystemProfilerPath, "SPHardwareDataType | awk '/Serial/ {print $4}'");
            }
        }

        if (IsValidOutput(output))
        {
            machineId = TrimOutput(output);
            return LicenseBase.b(Encoding.ASCII.GetBytes(machineId), hashVariant);
        }
        return null;
    }

    private static bool IsSafeDeviceName(string A_0)
    {
        return Regex.IsMatch(A_0, "^[A-Za-z0-9/_.:-]+$");
    }

    private static string TrimOutput(string A_0)
    {
        if (string.IsNullOrEmpty(A_0))
        {
            return null;
        }
        // Strips spaces, line breaks and double quotes from both ends, so "\"ABC-123\"\n" becomes
        // ABC-123.
        return A_0.Trim(new char[] { ' ', '\n', '\r', '\n', '"' });
    }

    /// <summary>
    /// Rejects null, empty and "0", plus anything of two characters or fewer after trimming. So
    /// "ok" fails and "abc" passes.
    /// </summary>
    private static bool IsValidOutput(string A_0)
    {
        string trimmed;
        trimmed = TrimOutput(A_0);
        if (string.IsNullOrEmpty(trimmed) || trimmed.Equals("0") || trimmed.Length <= 2)
        {
            return false;
        }
        return true;
    }

    internal static string GetMacAddress()
    {
        // Tries the HWaddr layout (fifth field) first, then the "ether" layout (second field).
        macAddress = FirstValidLine(RunShellCommand(IfconfigPath, "| awk '/HWaddr/ {print $5}'"));

        if (string.IsNullOrEmpty(macAddress))
        {
            macAddress = FirstValidLine(RunShellCommand(IfconfigPath, "| awk '/ether/ {print $2}'"));
        }

        if (string.IsNullOrEmpty(macAddress))
        {
            return null;
        }
        return LicenseBase.b(Encoding.ASCII.GetBytes(macAddress), hashVariant);
    }

    /// <summary>
    /// Splits the text on any line break and returns the first trimmed line that passes
    /// IsValidOutput and does not contain the all-zero address. Returns null for null input or when
    /// no line qualifies.
    /// </summary>
    private static string FirstValidLine(string A_0)
    {
        string result;
        string[] lines;
        int index;
        string line;

        result = null;
        if (A_0 == null)
        {
            return result;
        }
        lines = A_0.Split(new string[] { "\n", "\r", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

        for (index = 0; index < lines.Length; index++)
        {
            line = lines[index];

            if (line.Contains("00:00:00:00:00:00"))
            {
                continue;
            }

            if (!IsValidOutput(line))
            {
                continue;
            }

            return TrimOutput(line);
        }
        return result;
    }
}
