/*
 * Serves frames of an AVI-backed image series as pixel data. The constructor opens a loader for
 * the file and takes its series. ReadFrame converts each requested frame's bitmap into a buffer of
 * three bytes per pixel. Disposal releases the series before the loader. Choosing a subset of
 * frames is not supported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Internal;

internal class AviExporter : PixelDataSource
{
    public ImageSeries Series;
    public SeriesLoader Loader;
    private DicomImage image = new DicomImage();

    public AviExporter(string fileName)
    {
        this.Loader = new SeriesLoader(fileName, true);
        this.Series = this.Loader.a();
        this.Series.y();
        this.TransferSyntax = "AVI";
    }

    protected override void DisposeResources(bool disposing)
    {
        this.Series.bs();
        this.Loader.c();
        base.DisposeResources(disposing);
    }

    internal override PixelDataSource Configure(bool option)
    {
        return this;
    }

    internal override uint ComputeSyntaxLength(DicomDataSet dataSet, string transferSyntax)
    {
        return uint.MaxValue;
    }

    internal override uint ComputeFrameLength(DicomDataSet dataSet)
    {
        return 1u;
    }

    internal override DecodedFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request)
    {
        byte[] array;
        // Frame numbers arrive 1-based, so frame 1 reads series index 0.
        using (Bitmap bitmap = this.Series.n(frame - 1))
        {
            // A 640x480 bitmap needs 640*480*3 = 921,600 bytes.
            array = DicomUtilities.AllocateBytes((long)(bitmap.Width * bitmap.Height * 3));
            DicomDataSet.CopyBitmapToBuffer(bitmap, array, 3);
        }
        return new DecodedFrame(array, dataSet);
    }

    internal override uint WriteElement(DicomCodec codec, ScanMode category, DicomDataSet dataSet, uint value)
    {
        return 0u;
    }

    internal override PixelDataSource WithFrames(IEnumerable<uint> frames, DicomDataSet dataSet)
    {
        // Any request for a subset of frames throws.
        throw new NotSupportedException();
    }
}
