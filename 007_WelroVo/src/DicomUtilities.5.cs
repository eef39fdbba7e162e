using System;
using System.Linq;
using System.Text.RegularExpressions;
using WelroVo;
using WelroVo.Enums;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using SharpDX;

static partial class DicomUtilities
{
    #region ResolveSopClassUid
    /// <summary>
    /// Maps a QueryRoot and DicomOperation to the corresponding DICOM SOP Class UID used for a Query/Retrieve operation.
    /// </summary>
    /// <param name="root">Query/Retrieve root node</param>
    /// <param name="operation">Operation type</param>
    /// <param name="withoutBulkData">If true, a composite instance C-GET uses the retrieve without bulk data SOP Class.</param>
    /// <returns>The SOP Class UID</returns>
    internal static DicomUid ResolveSopClassUid(QueryRoot root, DicomOperation operation, bool withoutBulkData)
    {
        // choose appropriate SOP Class UID for Query/Retrieve operation
        DicomUid sop = DicomUid.FromString("");

        switch (root)
        {
            case QueryRoot.Patient:
                switch (operation)
                {
                    case DicomOperation.C_FIND:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientRootQR_FIND);             break;
                    case DicomOperation.C_GET:     sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientRootQR_GET);              break;
                    case DicomOperation.C_MOVE:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientRootQR_MOVE);             break;
                }
                break;

            case QueryRoot.PatientStudyOnly:
                switch (operation)
                {
                    case DicomOperation.C_FIND:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientStudyOnlyQR_FIND);        break;
                    case DicomOperation.C_GET:     sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientStudyOnlyQR_GET);         break;
                    case DicomOperation.C_MOVE:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.PatientStudyOnlyQR_MOVE);        break;
                }
                break;

            case QueryRoot.Study:
                switch (operation)
                {
                    case DicomOperation.C_FIND:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.StudyRootQR_FIND);               break;
                    case DicomOperation.C_GET:     sop = DicomUid.FromString(DicomUIDs.SOPClasses.StudyRootQR_GET);                break;
                    case DicomOperation.C_MOVE:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.StudyRootQR_MOVE);               break;
                }
                break;

            case QueryRoot.CompositeInstance:
                switch (operation)
                {
                    case DicomOperation.C_FIND:
                        // A composite instance root has no query form, so a C-FIND is rejected
                        // before any UID is chosen.
                        throw new DicomException(555);
                    case DicomOperation.C_GET:
                        // Only the C-GET on this root has two variants; C-MOVE always uses the
                        // full retrieve class.
                        if (withoutBulkData)
                            sop = DicomUid.FromString(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET);
                        else
                            sop = DicomUid.FromString(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_GET);
                        break;
                    case DicomOperation.C_MOVE:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE); break;
                }
                break;

            case QueryRoot.ModalityWorklist:
                switch (operation)
                {
                    case DicomOperation.C_FIND:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.ModalityWorklistQRFIND);  break;
                }
                break;

            case QueryRoot.GeneralPurposeWorklist:
                switch (operation)
                {
                    case DicomOperation.C_FIND:    sop = DicomUid.FromString(DicomUIDs.SOPClasses.GeneralPurposeWorklistQRFIND); break;
                }
                break;
        }

        // Any root and operation pair with no case above leaves sop empty, so unsupported
        // combinations such as a C-MOVE on a worklist root end here and throw with the root name.
        if (DicomUid.IsEqual(sop, ""))
            throw new DicomException((DicomDataCodec)null, 8, root.ToString());
        else
            return sop;
    }
    #endregion

    #region IsUidValid
    /// <summary>
    /// Test if a supplied uid matches the legal uid pattern. Very simple test!
    /// </summary>
    /// <param name="uid">The uid to test</param>
    /// <returns>True if the uid is legal</returns>
    public static bool IsUidValid(DicomUid uid)
    {
        if (DicomAttribute.UidPattern.Match(DicomUid.AsString(uid)).Success == true)
            return true;
        else
            return false;
    }
    #endregion

    #region IsValidVrCode
    /// <summary>
    /// Takes a CVR type and determines if both of its characters are upper case letters.
    /// </summary>
    /// <param name="vr">The CVR type</param>
    /// <returns>True if the CVR type is a valid two letter code</returns>
    public static bool IsValidVrCode(CVRType vr)
    {
        byte byte0 = 0, byte1 = 0;

        ushort code = (ushort)vr;
        // The low byte is the first character of the code and the high byte the second, so both
        // must fall in 65..90, the ASCII range 'A' to 'Z'.
        byte0 = (byte)(code & 255);
        byte1 = (byte)(code >> 8);

        if ((byte0 >= 65 && byte0 <= 90) &&
           (byte1 >= 65 && byte1 <= 90))
            return true;
        else
            return false;
    }
    #endregion

    public static string TrimTrailingPadding(string value)
    {
        while (true)
        {
            // Drops one trailing character per pass until the text matches the UID pattern. If it
            // never matches, the loop runs down to an empty string and returns that.
            if (IsUidValid(DicomUid.FromString(value))) break;
            else if (value == string.Empty) break;
            else value = value.Substring(0, value.Length - 1);
        }

        return value;
    }

    internal static void CopyImagePixels(Image image, byte[] buffer, int samplesPerPixel, int frameCount, int bytesPerSample, Size size)
    {
        int rowLength = 0;
        PixelFormat format;
        bool isColour;

        if (samplesPerPixel == 1)
        {
            rowLength = image.Width * bytesPerSample;
            format = PixelFormat.Format8bppIndexed;
            isColour = false;
        }
        else
        {
            // A colour row holds three samples per pixel. For example, 640 pixels with 2 bytes per
            // sample gives 640 * 3 * 2 = 3840 bytes.
            rowLength = image.Width * 3 * bytesPerSample;

            if (bytesPerSample == 1)
                format = PixelFormat.Format24bppRgb;
            else
                format = PixelFormat.Format48bppRgb;

            isColour = true;
        }

        Bitmap bitmap = image as Bitmap;
        if (bitmap == null)
            bitmap = new Bitmap(image);

        int offset = 0;
        // Frames are stepped along the first dimension the image reports. The buffer must hold
        // frameCount * frameLength bytes.
        FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
        int frameLength = rowLength * image.Height;

        for (int frame = 0; frame < frameCount; frame++)
        {
            image.SelectActiveFrame(dimension, frame);

            // Every frame must match the expected size, otherwise the packed buffer layout would
            // be wrong.
            if ((image.Width != size.Width) || (image.Height != size.Height))
            {
                throw new DicomException(704);
            }
            else
            {

                // The lock uses the format picked above, so GDI+ converts the frame to 8-bit
                // indexed or 24/48-bit RGB as it copies out.
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, format);

                IntPtr scan = data.Scan0;
                // Each row is copied on its own because Stride can be larger than rowLength; the
                // padding at the end of each row is skipped, so the rows are packed tightly in the
                // buffer.
                for (int i = 0; i < image.Height; i++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(scan, buffer, offset, rowLength);
                    scan = new IntPtr(scan.ToInt64() + data.Stride);
                    offset += rowLength;
                }

                bitmap.UnlockBits(data);

                // GDI+ stores RGB pixels in blue, green, red order, so the channels are reordered
                // after each frame is copied.
                if (isColour == true)
                {
                    byte[] frameBuffer = new byte[frameLength];
                    Array.Copy(buffer, offset - frameLength, frameBuffer, 0, frameLength);
                    SwapChannelOrder(frameBuffer, bytesPerSample, frameLength);
                    Array.Copy(frameBuffer, 0, buffer, offset - frameLength, frameLength);
                }

                Color[] entries = image.Palette.Entries;

                if (samplesPerPixel == 1)
                {
                    bool? hasEntries = image.Palette?.Entries?.Any();

                    // An indexed frame holds palette indices, so each byte is replaced with the
                    // green value of its palette entry.
                    if (hasEntries.Value)
                    {
                        // Only the frameLength bytes of the frame just copied, ending at offset,
                        // are remapped.
                        for (int i = offset - frameLength; i < offset; i++)
                        {
                            buffer[i] = entries[buffer[i]].G;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts degrees to radians
    /// </summary>
    /// <param name="degrees">value in degrees</param>
    /// <returns>value in radians</returns>
    public static float DegreesToRadians(double degrees)
    { return (float)(degrees * Math.PI / 180d); }

    internal static void WritePoint(float[] floatarr, ref int arrindex, double x, double y)
    {
        floatarr[arrindex] = (float)x;
        floatarr[arrindex + 1] = (float)y;
        // Moves the index past the two floats just written, so the caller can chain writes into
        // the same array.
        arrindex = arrindex + 2;
    }

    /// <summary>
    /// Unlike WritePoint, this does not advance the caller's index; the increments only change the
    /// local copy.
    /// </summary>
    internal static void WritePointAt(float[] floatarr, int index, double x, double y)
    {
        floatarr[index++] = (float)x;
        floatarr[index++] = (float)y;
    }

    internal static string FormatValue(object value, CVRType vr)
    {
        // An empty string and null both give an empty result, without any attempt to parse a date.
        if (value is string && (string)value == string.Empty) return string.Empty;
        if ((value == null)) return string.Empty;

        string returnstring = "";

        DateTime dt;
        try
        {
            bool tryDone = false;
            if (value is DateTime)
            {
                tryDone = true;
                dt = (DateTime)value;
            }
            else
            {
                // Any other object is parsed from its text form. Text that parses as a date is
                // reformatted by value type, and anything else is returned unchanged.
                tryDone = DateTime.TryParse(value.ToString(), out dt) && FormatDateTime(dt, vr) != null;
            }
            if (tryDone == true)
            {
                // For value types other than DA, TM and DT, FormatDateTime gives null, so a
                // DateTime value can come back as null here.
                returnstring = FormatDateTime(dt, vr);
            }
            else
            {
                returnstring = value.ToString();
            }
        }
        catch (Exception)
        {
            returnstring = value.ToString();
        }

        return returnstring;
    }

    /// <summary>
    /// Takes a datetime value and converts the value according to the
    /// requested CVR values. For example, if a DT value is passed in with
    /// CVR DT, then the resulting string returned with be the value as
    /// is, e.g. '20040104115959.999000'. However, if CVR is set to DA, then
    /// only the date component is returned, i.e. '20040104'. The following
    /// table shows the resulting strings for each CVR type.
    /// 
    /// CVR         Value
    /// --------------------
    /// DA          yyyyMMdd
    /// TM          HHmmss.ffffff
    /// DT          yyyyMMddHHmmss.ffffff
    /// 
    /// If another CVR type is specified then null is returned.
    /// </summary>
    /// <param name="value">DateTime object</param>
    /// <param name="vr">CVR type</param>
    /// <returns>string</returns>
    internal static string FormatDateTime(DateTime value, CVRType vr)
    {
        switch (vr)
        {
            // Six fraction digits give microsecond precision, e.g. 20040104115959.999000.
            case CVRType.DT: return value.ToString("yyyyMMddHHmmss.ffffff");
            case CVRType.TM: return value.ToString("HHmmss.ffffff");
            case CVRType.DA: return value.ToString("yyyyMMdd");
        }

        return null;
    }

}
