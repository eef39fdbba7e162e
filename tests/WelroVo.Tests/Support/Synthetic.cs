using WelroVo;
using WelroVo.Enums;

namespace WelroVo.Tests.Support
{
    // Small synthetic data sets for tests.
    internal static class Synthetic
    {
        // A one-frame SyntheticImages.Mono16 image (pixel (x, y) = seed + y * columns + x) of a CT
        // patient, study and series, placed at z = seed.
        internal static DicomDataSet Image(int rows = 4, int columns = 4, int seed = 0, string study = "1.2.3.1", string series = "1.2.3.1.1")
        {
            DicomDataSet ds = SyntheticImages.Mono16(rows, columns, 1, (x, y, z) => seed + y * columns + x).DataSet;
            ds.Add(Keyword.StudyInstanceUID, study);
            ds.Add(Keyword.SeriesInstanceUID, series);
            ds.Add(Keyword.Modality, "CT");
            ds.Add(Keyword.PatientName, "Test^Patient");
            ds.Add(Keyword.PatientID, "P1");
            ds.Add(Keyword.InstanceNumber, seed + 1);
            ds.Add(Keyword.ImagePositionPatient, new double[] { 0, 0, seed });
            ds.Add(Keyword.ImageOrientationPatient, new double[] { 1, 0, 0, 0, 1, 0 });
            ds.Add(Keyword.PixelSpacing, new double[] { 1, 1 });
            return ds;
        }
    }
}
