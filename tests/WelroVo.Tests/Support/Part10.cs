using System.IO;
using WelroVo;

namespace WelroVo.Tests.Support
{
    // Reads and writes data sets through the code that DicomDataSet.Read/Write run after their
    // licence checks (StreamSourceEntry.ReadFrom and BeginStore).
    internal static class Part10
    {
        internal static byte[] Write(DicomDataSet ds, string transferSyntax = "1.2.840.10008.1.2.1", bool part10 = true, DicomDataSet meta = null, object quality = null)
        {
            MemoryStream ms = new MemoryStream();
            WriteTo(ms, ds, transferSyntax, part10, meta, quality);
            return ms.ToArray();
        }

        internal static void WriteTo(Stream stream, DicomDataSet ds, string transferSyntax = "1.2.840.10008.1.2.1", bool part10 = true, DicomDataSet meta = null, object quality = null)
        {
            new StreamSourceEntry(stream, true, ScanMode.Small, true, ds.CompressedFrameStream, 0L).BeginStore(ScanMode.Small, ds, part10, transferSyntax, quality, meta);
        }

        internal static DicomDataSet Read(Stream stream, DicomDataSet into = null)
        {
            DicomDataSet ds = into ?? new DicomDataSet();
            new StreamSourceEntry(stream, false, ScanMode.Default, stream.CanSeek, null, 0L).ReadFrom(ds, ScanMode.Default);
            return ds;
        }

        internal static DicomDataSet Read(byte[] bytes, DicomDataSet into = null)
        {
            return Read(new MemoryStream(bytes), into);
        }

        internal static DicomDataSet Read(string path, DicomDataSet into = null)
        {
            // As DicomDataSet.Read(string): the file stays open for pixel data read later.
            return Read(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), into);
        }
    }
}
