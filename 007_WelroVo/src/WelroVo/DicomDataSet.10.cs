/*
 * Builds the data set used when this one is written or sent under another transfer syntax, all
 * while holding a lock on the instance. It returns this same object when no pixel work is needed.
 * Otherwise it clones every attribute into a new set and replaces Pixel Data with a reader that
 * wraps the original pixels. It then adjusts photometric interpretation, planar configuration and
 * frame count, and lets the transcode's compressor prepare the copy and report a colour space, a
 * rescale and lossy details. Those results go into the reader's pixel options and, for lossy
 * encoders, into UID, image type and compression ratio attributes on the copy.
 */
using System;
using System.Collections.Generic;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM data set composed of DICOM attributes.  Objects of this
    /// class correspond to the ".dcm" files that are used to store DICOM information.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Callers may get back this instance rather than a new one, so they must not assume the
        /// result can be edited without affecting the source.
        /// </summary>
        internal DicomDataSet CreateCompressedCopy(TranscodeState transcode)
        {
            DicomDataSet result;
            // The lock is held for the whole build, so code that also locks this instance cannot
            // change its attributes or Pixels while they are enumerated and read.
            lock (this)
            {
                // A copy is needed in only three cases: a transcode with pixels present, pixels
                // whose uncompressed interpretation is "BGR", or pixels held in a
                // PixelStreamCache.
                if (!((transcode.RequiresTranscode && Pixels != null) || UncompressedPI == "BGR" || Pixels is PixelStreamCache))
                    return this;

                DicomDataSet copy = new DicomDataSet(ValidationTypes.None);
                DicomAttribute pixelAttribute = null;
                PixelDataReader reader = null;
                foreach (DicomAttribute attribute in this)
                {
                    // Group 0x7FE0, element 0x0010 is the DICOM Pixel Data tag; its pixels are
                    // wrapped in a reader for the source-to-target conversion instead of being
                    // cloned, and the bulk data URI is carried over.
                    if (attribute.Group2 == 0x7FE0 && attribute.Element2 == 0x10)
                    {
                        reader = PixelDataReader.WrapReader(attribute.pixels, this, transcode.TargetTransferSyntax, transcode.SourceTransferSyntax);
                        pixelAttribute = new DicomAttribute(copy, reader);
                        pixelAttribute.BulkDataUri = attribute.BulkDataUri;
                        copy.Add(pixelAttribute);
                    }
                    else
                    {
                        copy.Add(attribute.CloneAttribute(false, copy));
                    }
                }

                // A cached pixel stream that needs no transcode only needs the rewrapped pixel
                // attribute, so the photometric and lossy changes below are skipped.
                if (Pixels is PixelStreamCache && !transcode.RequiresTranscode)
                    return copy;

                // The cloned photometric value is replaced with UncompressedPI; later branches may
                // overwrite it again.
                string photometric = UncompressedPI;
                copy.SetString(Keyword.PhotometricInterpretation, photometric);
                if (FrameCount > 1)
                    copy.FrameCount = FrameCount;

                // For a deflated target, the provider URL is dropped and the pixel attribute is
                // rebuilt over this set's Pixels; reader and pixelAttribute then refer to this new
                // pair for all later steps.
                if (DicomUtilities.IsDeflatedSyntax(transcode.TargetTransferSyntax))
                {
                    copy.Remove(Keyword.PixelDataProviderURL);
                    reader = PixelDataReader.WrapReader(Pixels, this, transcode.TargetTransferSyntax, transcode.SourceTransferSyntax);
                    pixelAttribute = new DicomAttribute(copy, reader);
                    copy.Add(pixelAttribute);
                }

                // If the reader is null or does not provide options, a fresh PixelOptions is used
                // that no reader holds, so changes made to it below have no effect on any reader.
                PixelDataReader.PixelOptions options = (reader as PixelDataReader.IPixelOptionsProvider)?.GetOptions() ?? new PixelDataReader.PixelOptions();
                string description = "";
                string method = "";
                DrawType drawType = DrawType.NODRAWTYPE;

                // Three-plane data is turned into interleaved RGB when it is not already RGB (for
                // example YBR_FULL), or when it comes from a lossy source with separate colour
                // planes.
                if (Planes == 3 && (photometric != "RGB" || (DicomUtilities.IsLossyCompressedSyntax(transcode.SourceTransferSyntax) && PlanarConfig > 0)))
                {
                    copy.SetString(Keyword.PhotometricInterpretation, "RGB");
                    copy.SetPlanarConfiguration(0);
                    options.UseDrawMode = true;
                    options.DrawMode = DrawType.RGB;
                }

                // uint.MaxValue marks the frame limit as unset; the copy's ConvertFramesToNative
                // supplies it.
                if (reader != null && options.FrameLimit == uint.MaxValue)
                    options.FrameLimit = copy.ConvertFramesToNative();

                object quality = null;
                if (transcode.Compressor != null)
                {
                    ICompressor compressor = transcode.Compressor;
                    string syntax = transcode.SourceTransferSyntax;
                    var source = transcode.SourceFile;
                    Dictionary<string, object> attributes = source != null ? source.Attributes : null;
                    // Quality depends on the source syntax, the source file's attributes (null
                    // without a source file) and this original set; it is reused for the UID event
                    // and the frame encoding below.
                    quality = compressor.Quality(syntax, attributes, this);
                    ModificationArguments arguments = new ModificationArguments(copy, transcode.SourceTransferSyntax, quality);
                    transcode.Compressor.PrepareFunction(arguments);

                    // If both strings are empty, description stays "" and the lossy attribute
                    // block further down is skipped.
                    if (arguments.LossyDescription != "" || arguments.LossyMethod != "")
                    {
                        description = arguments.LossyDescription;
                        method = arguments.LossyMethod;
                    }

                    string colourSpace = arguments.RequestedColourSpace;
                    // A MONO colour space selects MONO16 when more than 8 bits are allocated, for
                    // example 12 stored in 16, and MONO8 otherwise.
                    if (colourSpace.StartsWith("MONO"))
                    {
                        if (copy.BitsAllocated > 8)
                            drawType = DrawType.MONO16;
                        else
                            drawType = DrawType.MONO8;
                        copy.Add(Keyword.PhotometricInterpretation, colourSpace);
                    }
                    else if (colourSpace == "RGB")
                    {
                        // For RGB output the palette lookup tables are removed, along with their
                        // descriptors.
                        drawType = DrawType.RGB;
                        copy.Remove(Keyword.RedPaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.GreenPaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.BluePaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.RedPaletteColorLookupTableData);
                        copy.Remove(Keyword.GreenPaletteColorLookupTableData);
                        copy.Remove(Keyword.BluePaletteColorLookupTableData);
                        copy.SetPlanarConfiguration(0);
                    }
                    else if (colourSpace != "")
                    {
                        throw new DicomException(transcode.SourceFile, 428);
                    }

                    // A non-zero offset or a scale other than 1 means stored values become
                    // stored*scale+offset; this is refused with code 435 when a Modality LUT
                    // Sequence has a value.
                    if (arguments.offset != 0 || arguments.scale != 1)
                    {
                        if (copy.GetAttributeByKeyword(Keyword.ModalityLUTSequence).ExistsWithValue)
                            throw new DicomException(transcode.SourceFile, 435);

                        options.Intercept = arguments.offset;
                        options.Slope = arguments.scale;
                        copy.Add(Keyword.PixelRepresentation, (ushort)0);
                        float slope, intercept;
                        // Slope and intercept come from the original set and are adjusted so real
                        // values stay the same: slope 1, intercept -1024, offset 1024, scale 1
                        // gives slope 1 and intercept -2048.
                        GetRescaleSlopeAndIntercept(out slope, out intercept, true, 1);
                        slope /= arguments.scale;
                        intercept -= arguments.offset * slope;

                        // New rescale values are written only for CT or already-rescaled images,
                        // and only when a source file exists whose write behaviours enable
                        // RescaleCTs.
                        if ((copy[Keyword.SOPClassUID].String.StartsWith(DicomUIDs.SOPClasses.CT) || copy[Keyword.RescaleSlope].Exists) && transcode.SourceFile != null && transcode.SourceFile.GetWriteBehaviours().RescaleCTs)
                        {
                            copy.Add(Keyword.RescaleIntercept, intercept);
                            copy.Add(Keyword.RescaleSlope, slope);
                        }
                        else if (copy.GetAttributeByKeyword(Keyword.WindowCenter).ExistsWithValue && copy.GetAttributeByKeyword(Keyword.WindowWidth).ExistsWithValue)
                        {
                            float center = DicomUtilities.ParseFloat(copy.GetAttributeByKeyword(Keyword.WindowCenter).GetValueAt(1));
                            float width = DicomUtilities.ParseFloat(copy.GetAttributeByKeyword(Keyword.WindowWidth).GetValueAt(1));
                            width /= slope;
                            center = (center - intercept) / slope;
                            copy.Add(Keyword.WindowCenter, center);
                            copy.Add(Keyword.WindowWidth, width);

                            // An existing Rescale Slope is set to the identity 1/0; otherwise the
                            // rescale attributes and Rescale Type are removed. Either way a LUT
                            // sequence is then built from the bits stored, scale and offset.
                            if (copy[Keyword.RescaleSlope].Exists)
                            {
                                copy.Add(Keyword.RescaleIntercept, 0);
                                copy.Add(Keyword.RescaleSlope, 1);
                            }
                            else
                            {
                                copy.Remove(Keyword.RescaleIntercept);
                                copy.Remove(Keyword.RescaleSlope);
                                copy.Remove(Keyword.RescaleType);
                            }
                            copy.BuildLutSequence(arguments.BitsStored, arguments.scale, arguments.offset);
                        }

                        copy.SetPlanarConfiguration(0);
                        options.UseDrawMode = true;
                    }

                    // A draw type from the colour space replaces any draw mode set earlier,
                    // including RGB from the three-plane step.
                    if (drawType != DrawType.NODRAWTYPE)
                    {
                        copy.SetPlanarConfiguration(0);
                        options.UseDrawMode = true;
                        options.DrawMode = drawType;
                    }
                }

                // Lossy attributes need a description, a pixel attribute, a SOP Class UID with a
                // value, an encoding reader and ChangeLossyAttributes all at once.
                if (description != "" && pixelAttribute != null && copy.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue && reader is PixelDataEncoder && transcode.ChangeLossyAttributes)
                {
                    // The reference to the current instance is appended to Source Image Sequence,
                    // which is created if empty, before the instance UID changes; afterwards it
                    // still points at the pre-compression image.
                    if (transcode.ChangeLossyUids)
                    {
                        DicomDataSet reference = new DicomDataSet(ValidationTypes.None);
                        reference.SetString(Keyword.ReferencedSOPClassUID, copy.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                        reference.SetString(Keyword.ReferencedSOPInstanceUID, copy.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                        DicomAttribute sourceImages = copy.GetAttributeByKeyword(Keyword.SourceImageSequence);
                        DicomDataSetCollection sourceItems;
                        if (sourceImages.ExistsWithValue)
                        {
                            sourceItems = sourceImages.ToSequenceCollection();
                        }
                        else
                        {
                            sourceItems = new DicomDataSetCollection();
                            copy.AddSequence(Keyword.SourceImageSequence, sourceItems);
                        }
                        sourceItems.Add(reference);

                        // With no Description on the source file, the UID comes from
                        // RaiseChangeUid and is kept unchanged if that returns null; otherwise
                        // Description itself becomes the new UID.
                        if (transcode.SourceFile.Description == null)
                        {
                            string newUid = DicomGlobal.RaiseChangeUid(copy, ChangeUidReason.LossyCompression, transcode.SourceTransferSyntax, quality);
                            if (newUid != null)
                                copy.InstanceUID = newUid;
                        }
                        else
                        {
                            copy.InstanceUID = transcode.SourceFile.Description;
                        }
                    }

                    // A leading ORIGINAL is stripped, with Substring(9) also skipping its
                    // backslash, and DERIVED is added: "ORIGINAL\PRIMARY" becomes
                    // "DERIVED\PRIMARY", "ORIGINAL" becomes "DERIVED", "DERIVED\SECONDARY" stays.
                    string imageType = copy.GetAttributeByKeyword(Keyword.ImageType).String;
                    if (imageType.Length >= 8 && imageType.Substring(0, 8) == "ORIGINAL")
                    {
                        if (imageType.Length == 8)
                            imageType = "";
                        else
                            imageType = imageType.Substring(9);
                    }
                    if (imageType == "")
                        imageType = "DERIVED";
                    else if (imageType.Length < 7 || imageType.Substring(0, 7) != "DERIVED")
                        imageType = "DERIVED\\" + imageType;

                    copy.Add(Keyword.ImageType, imageType);
                    copy.Add(Keyword.LossyImageCompression, "01");
                    copy.Add(Keyword.DerivationDescription, description);
                    copy.Add(Keyword.LossyImageCompressionMethod, method);

                    // Uncompressed size of one frame in bytes, for example 512*512*1*12/8 =
                    // 393216.
                    ushort columns = copy.GetAttributeByKeyword(Keyword.Columns).GetFirstUInt16();
                    uint rows = copy.GetAttributeByKeyword(Keyword.Rows).GetFirstUInt16();
                    int planes = copy.Planes;
                    uint uncompressedLength = (uint)((columns * rows * planes * copy.BitsStored)) / 8u;
                    Action release;
                    // Only frame 0 is encoded to measure the compressed size, and release is
                    // called if it is returned.
                    long compressedLength = ((PixelDataEncoder)reader).CreateFrameStream(transcode, 0, quality, copy, false, out release).Length;
                    if (release != null)
                        release();
                    // The ratio uses two decimals in the invariant culture, for example
                    // 393216/98304 gives "4.00".
                    string ratio = InvariantFormatExtensions.ToInvariantString((float)uncompressedLength / compressedLength, "F2");
                    // A ratio already on the original is kept and the new one appended after a
                    // backslash, as in "2.50\4.00".
                    if (GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).ExistsWithValue)
                        ratio = GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).String + "\\" + ratio;
                    copy.Add(Keyword.LossyImageCompressionRatio, ratio);
                }

                // The result is set inside the lock and returned only after the lock is released.
                result = copy;
            }
            return result;
        }
    }
}
