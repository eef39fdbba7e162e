using System.Diagnostics;
using System.IO;

namespace WelroVo.Tests.Support
{
    // Runs a dcmtk tool (dump2dcm, dcmdump, ...) as a process in a temp dir and returns its output.
    internal static class Dcmtk
    {
        internal static string Run(string tool, string arguments, string workingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetTempPath()
            };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Makes a file from dcmtk's dump text ("(gggg,eeee) VR [value]" lines) with dump2dcm options.
        internal static string FromDump(string dump, string options)
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "in.dump"), dump);
            Run("dump2dcm", options + " in.dump out.dcm", dir);
            return Path.Combine(dir, "out.dcm");
        }

        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
