using WelroVo;
using WelroVo.Enums;

namespace WelroVo.Tests.Support
{
    // Small synthetic data sets for tests.
    internal static class Synthetic
    {
        // A MONOCHROME2 16-bit CT image of rows x columns pixels, pixel i = seed + i.
        internal static DicomDataSet Image(int rows = 4, int columns = 4, int seed = 0, string study = "1.2.3.1", string series = "1.2.3.1.1")
        {
            DicomDataSet ds = new DicomDataSet();
            ds.Add(Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.2");
            ds.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            ds.Add(Keyword.StudyInstanceUID, study);
            ds.Add(Keyword.SeriesInstanceUID, series);
            ds.Add(Keyword.Modality, "CT");
            ds.Add(Keyword.PatientName, "Test^Patient");
            ds.Add(Keyword.PatientID, "P1");
            ds.Add(Keyword.InstanceNumber, seed + 1);
            ds.Add(Keyword.ImagePositionPatient, new double[] { 0, 0, seed });
            ds.Add(Keyword.ImageOrientationPatient, new double[] { 1, 0, 0, 0, 1, 0 });
            ds.Add(Keyword.PixelSpacing, new double[] { 1, 1 });
            ds.Add(Keyword.SamplesPerPixel, 1);
            ds.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            ds.Add(Keyword.Rows, rows);
            ds.Add(Keyword.Columns, columns);
            ds.Add(Keyword.BitsAllocated, 16);
            ds.Add(Keyword.BitsStored, 16);
            ds.Add(Keyword.HighBit, 15);
            ds.Add(Keyword.PixelRepresentation, 0);
            ushort[] pixels = new ushort[rows * columns];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)(seed + i);
            ds.Add(Keyword.PixelData, pixels);
            return ds;
        }
    }
}
