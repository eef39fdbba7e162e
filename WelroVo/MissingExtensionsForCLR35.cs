using System.Linq;
using System.Windows.Media.Media3D;
using System.IO;

namespace WelroVo
{
    public static class MissingExtensionsForCLR35
    {
        /// <summary>
        /// Reads the bytes from the current stream and writes them to another stream. 
        /// </summary>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        public static void CopyTo(this Stream input, Stream output)
        {
            // A 16 KB buffer is reused for every read, so memory use stays fixed whatever the
            // stream length.
            byte[] buffer = new byte[16 * 1024];
            int bytesRead;

            // Read may return fewer bytes than requested; only a return of zero ends the loop, and
            // only the bytes actually read are written.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }    
}
