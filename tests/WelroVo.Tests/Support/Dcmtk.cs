using System.IO;
using WelroVo.Tests.Network;

namespace WelroVo.Tests.Support
{
    // Files made by dcmtk's dump2dcm, in temp dirs.
    internal static class Dcmtk
    {
        // Makes a file from dump text ("(gggg,eeee) VR [value]" lines) with dump2dcm's options.
        internal static string FromDump(string dump, string options)
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "in.dump"), dump);
            int exitCode;
            Peer.Run("dump2dcm", options + " \"" + Path.Combine(dir, "in.dump") + "\" \"" + Path.Combine(dir, "out.dcm") + "\"", out exitCode);
            return Path.Combine(dir, "out.dcm");
        }

        internal static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
