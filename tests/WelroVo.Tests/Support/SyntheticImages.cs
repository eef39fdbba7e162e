using System;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.Tests.Support
{
    // Builds images in memory from pixel values, with no file and no licence check on the way.
    internal static class SyntheticImages
    {
        // A 16-bit MONOCHROME2 image whose pixel (x, y) of frame z (from 0) is value(x, y, z).
        internal static DicomImage Mono16(int rows, int columns, int frames, Func<int, int, int, int> value, bool signed = false)
        {
            DicomImage image = new DicomImage();
            DicomDataSet data = image.DataSet;
            data.Add(Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7");
            data.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            data.Add(Keyword.StudyInstanceUID, DicomGlobal.NewUID());
            data.Add(Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
            data.Add(Keyword.Rows, rows);
            data.Add(Keyword.Columns, columns);
            data.Add(Keyword.NumberOfFrames, frames);
            data.Add(Keyword.SamplesPerPixel, 1);
            data.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            data.Add(Keyword.BitsAllocated, 16);
            data.Add(Keyword.BitsStored, 16);
            data.Add(Keyword.HighBit, 15);
            data.Add(Keyword.PixelRepresentation, signed ? 1 : 0);
            Array pixels = signed ? (Array)new short[rows * columns * frames] : new ushort[rows * columns * frames];
            for (int z = 0, i = 0; z < frames; z++)
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < columns; x++, i++)
                        pixels.SetValue(Convert.ChangeType(value(x, y, z), pixels.GetType().GetElementType()), i);
            data.Add(Keyword.PixelData, pixels);
            return image;
        }
    }
}
