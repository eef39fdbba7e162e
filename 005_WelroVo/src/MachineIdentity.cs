/*
 * Gathers machine identifiers and license file locations on Unix-like systems by running
 * command-line tools through bash. RunCommand carries every tool call, returning captured standard
 * output or null. GetHardwareId and GetMacAddress filter that output through TrimOutput and
 * HasData, then pass the surviving text's ASCII bytes with hashLength to LicenseBase.b and return
 * its result. GetHardwareId prefers the root file system's UUID from udevadm, falling back to
 * ioreg and then system_profiler. Intermediate values are also left in the static fields
 * deviceName, diskId and macAddress, which later calls may overwrite.
 */
using WelroVo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;


internal static class MachineIdentity
{
    internal static readonly string HomeDirectory = "/home/";
    internal static readonly string LocalShareSubpath = ".local/share";

    private static string deviceName = null;
    private static string diskId;
    private static string macAddress;
    /// <summary>
    /// Passed to LicenseBase.b with each identifier's bytes.
    /// </summary>
    private static readonly int hashLength = 4;

    internal static string[] HardwareToolPaths =
    {
        @"/usr/bin/lshw",
        @"/usr/bin/lspci"
    };

    private static readonly string DfPath = @"/bin/df";
    private static readonly string UdevadmPath = @"/sbin/udevadm";
    private static readonly string SystemProfilerPath = @"/usr/sbin/system_profiler";
    private static readonly string IoregPath = @"/usr/sbin/ioreg";
    private static readonly string IfconfigPath = @"/sbin/ifconfig";

    internal static string[] GetLicenseFilePaths()
    {
        var directoryPaths = new List<string>();

        // Any other platform yields an empty array.
        if (DicomGlobal.platform == Platform2.b)
        {
            // An exception, such as an unreadable /home/, ends the search and returns the paths
            // gathered so far.
            try
            {
                if (DicomGlobal.isAdministrator)
                {
                    // Builds /home/<user>/.local/share/<PathHelper.b()>/License.txt for each home
                    // directory and keeps only files that exist.
                    var usernameDirectories = Directory.GetDirectories(HomeDirectory);

                    // iterates each user and derives the license path under their local share directory
                    for (int ud = 0; ud < usernameDirectories.Length; ud++)
                    {
                        var licensePath = Path.Combine(Path.Combine(usernameDirectories[ud], LocalShareSubpath),
                            Path.Combine(PathHelper.b(), "License.txt"));

                        if (File.Exists(licensePath))
                            directoryPaths.Add(licensePath);
                    }
                }
                else
                {
                    // A non-administrator gets only their own application-data path, added without
                    // checking that the file exists.
                    directoryPaths.Add(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PathHelper.b()), "License.txt"));
                }
            }
            catch
            {
            }
        }

        return directoryPaths.ToArray();
    }

    internal static string RunCommand(string command, string arguments = "")
    {
        string res = null;
        try
        {
            // A missing executable returns null without starting a process.
            if (!File.Exists(command))
            {
                res = null;
            }
            else
            {
                Process process = new Process();

                process.StartInfo.FileName = "/bin/bash";
                // Command and arguments go into one double-quoted bash -c string, so pipes in the
                // arguments, such as "| awk ...", are run by the shell.
                process.StartInfo.Arguments = " -c \"" + command + "  " + arguments + "\"";

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.Start();

                // Standard output is read only after the process exits; standard error is
                // redirected but not read.
                process.WaitForExit();
                res = process.StandardOutput.ReadToEnd();
            }
        }
        catch
        {
            // Any failure to start or read the process yields null.
            res = null;
        }
        return res;
    }

    internal static string GetHardwareId()
    {
        // df must give usable output even when only the ioreg or system_profiler fallbacks apply,
        // otherwise null is returned.
        var drivesOutput = RunCommand(DfPath, "");

        if (!HasData(drivesOutput))
            return null;

        string result = null;
        var drivesLines = drivesOutput.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < drivesLines.Length; i++)
        {
            var line = drivesLines[i];
            // the device mounted as the root file system
            if (line.StartsWith("/dev/") && line.EndsWith("/"))
            {
                // Keeps the text before the first space, so "/dev/sda1 ... /" gives "/dev/sda1";
                // if no line matches, deviceName keeps any earlier value.
                deviceName = line.Substring(0, line.IndexOf(" "));
                break;
            }
        }

        if (!HasData(deviceName))
            return result;

        // The device name is embedded in a shell command, so the UUID lookup runs only when
        // IsSafeDeviceName accepts it.
        drivesOutput = IsSafeDeviceName(deviceName)
            ? RunCommand(UdevadmPath, " info --query=property --name=" + deviceName + " | grep 'ID_FS_UUID=' | sed 's/ID_FS_UUID=//'")
            : null;

        // Fallback: platform UUID from ioreg.
        if (!HasData(drivesOutput))
            drivesOutput = RunCommand(IoregPath, "-rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/ {print $3}'");

        // Second fallback: hardware serial from system_profiler.
        if (!HasData(drivesOutput))
            drivesOutput = RunCommand(SystemProfilerPath, "SPHardwareDataType | awk '/Serial/ {print $4}'");

        if (!HasData(drivesOutput))
            return null;

        // Stores the identifier without surrounding whitespace or quotes.
        diskId = TrimOutput(drivesOutput);
        result = LicenseBase.b(Encoding.ASCII.GetBytes(diskId), hashLength);

        return result;
    }

    /// <summary>
    /// Accepts only letters, digits and the characters / - _ . :, so "/dev/nvme0n1p2" passes and
    /// "/dev/sda;x" fails; an empty name also passes.
    /// </summary>
    private static bool IsSafeDeviceName(string name)
    {
        foreach (var ch in name)
        {
            if (!char.IsLetterOrDigit(ch) && "/-_.:".IndexOf(ch) < 0)
                return false;
        }
        return true;
    }

    private static string TrimOutput(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        // Trims only at both ends: "\"abc\"\n" becomes abc.
        return text.Trim(new char[] {
            ' ',
            '\n',
            '\r',
            '\n',
            '"' });
    }

    private static bool HasData(string text) // check it is not null, but make sure we have enough bytes
    {
        var trimmed = TrimOutput(text);

        if (string.IsNullOrEmpty(trimmed))
            return false;

        if (trimmed.Equals("0"))
            return false;

        // Anything of two characters or fewer fails, so "ab" is rejected and "abc" accepted.
        if (trimmed.Length <= 2)
            return false;

        return true;
    }

    internal static string GetMacAddress()
    {
        // First tries the format with the address as the fifth field on HWaddr lines, then the one
        // with it after "ether".
        macAddress = FirstValidLine(RunCommand(IfconfigPath, "| awk '/HWaddr/ {print $5}'"));

        if (!HasData(macAddress))
            macAddress = FirstValidLine(RunCommand(IfconfigPath, "| awk '/ether/ {print $2}'"));

        // FirstValidLine already applies HasData, so null here means neither format produced a
        // usable address.
        if (macAddress == null)
            return null;

        return LicenseBase.b(Encoding.ASCII.GetBytes(macAddress), hashLength);
    }

    private static string FirstValidLine(string output)
    {
        if (output == null)
            return null;

        // Splits on any line ending and drops empty pieces.
        var lines = output.Split(new string[] { "\n", "\r", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // Skips all-zero addresses and lines HasData rejects, returning the first remaining
            // line trimmed.
            if (line.Contains("00:00:00:00:00:00"))
                continue;

            if (!HasData(line))
                continue;

            return TrimOutput(line);
        }

        return null;
    }
}
