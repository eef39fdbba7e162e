/*
 * Builds a copy of a DICOM data set whose Pixel Data is wrapped in a provider that converts from
 * the source to the target transfer syntax, and adjusts the copy's image attributes to match the
 * pixels the codec will produce. CompressPixelData returns the original instance when no copy is
 * needed. Otherwise it clones each attribute, rewrites photometric interpretation and planar
 * configuration, and lets the codec's PrepareFunction pick a colour space and an offset/scale
 * remap. It then recomputes rescale or window values to make up for that remap. When the codec
 * reports a lossy description and the provider is a PixelDataTranscoder, it can reference the
 * source image, mark the image DERIVED and append a compression ratio, all under syncRoot.
 */
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace WelroVo {
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable {
        /// <summary>
        /// Callers may get back this same instance rather than a new data set, so they cannot
        /// assume that changing the result leaves the source untouched.
        /// </summary>
        internal DicomDataSet CompressPixelData(CodecState state) {
            lock (syncRoot) {
                // A copy is needed when recompression is requested and pixels exist, when pixels
                // sit in a StreamCache or CachedFrameStore, or when the syntax changes on BGR
                // data. For example, in-memory pixels with unchanged syntax and no recompression
                // return this.
                bool needsCopy = (state.NeedsRecompression && Pixels != null)
                    || Pixels is StreamCache
                    || Pixels is CachedFrameStore
                    || (state.TargetTransferSyntax != state.SourceTransferSyntax && UncompressedPI == "BGR");
                if (!needsCopy)
                    return this;

                DicomDataSet copy = new DicomDataSet(ValidationTypes.None);
                DicomAttribute pixelAttribute = null;
                PixelDataProvider provider = null;
                foreach (var attribute in this) {
                    // Pixel Data (7FE0,0010) is never cloned but wrapped in a provider keeping its
                    // BulkDataUri; every other attribute is cloned into the copy through CloneFor.
                    if (attribute._Group == 0x7FE0 && attribute._Element == 0x0010) {
                        provider = PixelDataProvider.CreateWrapper(attribute.pixels, this, state.TargetTransferSyntax, state.SourceTransferSyntax);
                        pixelAttribute = new DicomAttribute(copy, provider) { BulkDataUri = attribute.BulkDataUri };
                        copy.Add(pixelAttribute);
                    } else {
                        copy.Add(attribute.CloneFor(false, copy));
                    }
                }

                // For stream-cached pixels that need no recompression the wrapped copy is returned
                // as is, skipping all photometric and codec adjustments below.
                if (Pixels is StreamCache && !state.NeedsRecompression)
                    return copy;

                // The copy's photometric interpretation is overwritten with UncompressedPI, and a
                // multi-frame count is carried over.
                string photometric = UncompressedPI;
                copy.AddStringAttribute(Keyword.PhotometricInterpretation, photometric);
                if (FrameCount > 1)
                    copy.FrameCount = FrameCount;

                // For a JPIP-referenced target the URL attribute is dropped and a new provider is
                // built from this set's Pixels, replacing pixelAttribute without carrying over the
                // BulkDataUri.
                if (DicomHelpers.IsJpipReferenced(state.TargetTransferSyntax)) {
                    copy.Remove(Keyword.PixelDataProviderURL);
                    provider = PixelDataProvider.CreateWrapper(Pixels, this, state.TargetTransferSyntax, state.SourceTransferSyntax);
                    pixelAttribute = new DicomAttribute(copy, provider);
                    copy.Add(pixelAttribute);
                }

                // Options come from the provider when it implements IFrameOptionsProvider,
                // otherwise defaults; the steps below change this options object.
                PixelDataProvider.FrameOptions options = (provider as PixelDataProvider.IFrameOptionsProvider)?.GetOptions() ?? new PixelDataProvider.FrameOptions();
                string description = "";
                string method = "";
                DrawType drawType = DrawType.NODRAWTYPE;

                // Three-plane data that is not RGB, or compressed source data with planar
                // configuration above 0, is declared interleaved RGB and drawn as RGB.
                if (Planes == 3 && (photometric != "RGB" || (DicomHelpers.IsCompressedFormat(state.SourceTransferSyntax) && PlanarConfig > 0))) {
                    copy.AddStringAttribute(Keyword.PhotometricInterpretation, "RGB");
                    copy.SetPlanarConfiguration(0);
                    options.UseDrawTypeName = true;
                    options.Draw = DrawType.RGB;
                }

                // uint.MaxValue in Limit means no limit was set yet, so it is taken from
                // ExpandPixelData on the copy.
                if (provider != null && options.Limit == uint.MaxValue)
                    options.Limit = copy.ExpandPixelData();

                object quality = null;
                // Quality is computed from the source syntax and the source file's properties
                // (null when there is no source file), then PrepareFunction fills in the arguments
                // used below.
                if (state.Codec != null) {
                    ICompressor codec = state.Codec;
                    string syntax = state.SourceTransferSyntax;
                    DataElementCodec source = state.SourceFile;
                    Dictionary<string, object> properties = source != null ? source.properties : null;
                    quality = codec.Quality(syntax, properties, this);
                    ModificationArguments arguments = new ModificationArguments(copy, state.SourceTransferSyntax, quality);
                    state.Codec.PrepareFunction(arguments);

                    // Description and method are taken only if either is non-empty; a non-empty
                    // description later gates the lossy marking block.
                    if (arguments.LossyDescription != "" || arguments.LossyMethod != "") {
                        description = arguments.LossyDescription;
                        method = arguments.LossyMethod;
                    }

                    string colourSpace = arguments.RequestedColourSpace;
                    // A MONO colour space picks MONO16 when BitsAllocated exceeds 8, else MONO8.
                    // RGB drops the palette tables and forces interleaving. Any other non-empty
                    // value raises error 428.
                    if (colourSpace.StartsWith("MONO")) {
                        drawType = copy.BitsAllocated > 8 ? DrawType.MONO16 : DrawType.MONO8;
                        copy.Add(Keyword.PhotometricInterpretation, colourSpace);
                    } else if (colourSpace == "RGB") {
                        drawType = DrawType.RGB;
                        copy.Remove(Keyword.RedPaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.GreenPaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.BluePaletteColorLookupTableDescriptor);
                        copy.Remove(Keyword.RedPaletteColorLookupTableData);
                        copy.Remove(Keyword.GreenPaletteColorLookupTableData);
                        copy.Remove(Keyword.BluePaletteColorLookupTableData);
                        copy.SetPlanarConfiguration(0);
                    } else if (colourSpace != "") {
                        throw new DicomException(state.SourceFile, 428);
                    }

                    // An offset/scale remap cannot coexist with a Modality LUT Sequence (error
                    // 435), and remapped pixels are declared unsigned.
                    if (arguments.offset != 0d || arguments.scale != 1d) {
                        if (copy.GetAttributeByKeyword(Keyword.ModalityLUTSequence).ExistsWithValue)
                            throw new DicomException(state.SourceFile, 435);

                        options.Offset = arguments.offset;
                        options.Scale = arguments.scale;
                        copy.Add(Keyword.PixelRepresentation, (ushort)0);

                        float slope;
                        float intercept;
                        // Slope and intercept are read from this set and moved into remapped
                        // units; for example, slope 1, intercept -1024, scale 0.5 and offset 1024
                        // give slope 2 and intercept -1024 - 1024 * 2 = -3072.
                        GetRescaleSlopeAndIntercept(out slope, out intercept, true, 1);
                        slope = (float)(slope / arguments.scale);
                        intercept = (float)(intercept - arguments.offset * slope);

                        // New rescale values are written only for CT or sets that already have
                        // RescaleSlope, and only if the source file's write behaviours enable
                        // RescaleCTs. Otherwise the window at index 1 is converted: centre 40,
                        // width 400, slope 2 and intercept -3072 give width 200 and centre 1556.
                        bool rescalable = copy[Keyword.SOPClassUID].String.StartsWith((string)DicomUIDs.SOPClasses.CT)
                            || copy[Keyword.RescaleSlope].Exists;
                        if (rescalable && state.SourceFile != null && state.SourceFile.GetWriteBehaviours().RescaleCTs) {
                            copy.Add(Keyword.RescaleIntercept, intercept);
                            copy.Add(Keyword.RescaleSlope, slope);
                        } else if (copy.GetAttributeByKeyword(Keyword.WindowCenter).ExistsWithValue
                                && copy.GetAttributeByKeyword(Keyword.WindowWidth).ExistsWithValue) {
                            float center = DicomHelpers.ParseFloatInvariant(copy.GetAttributeByKeyword(Keyword.WindowCenter).GetValueAt(1));
                            float width = DicomHelpers.ParseFloatInvariant(copy.GetAttributeByKeyword(Keyword.WindowWidth).GetValueAt(1));
                            width /= slope;
                            center = (center - intercept) / slope;
                            copy.Add(Keyword.WindowCenter, center);
                            copy.Add(Keyword.WindowWidth, width);

                            // With the window moved into the new units, any existing rescale is
                            // reset to identity, or the rescale attributes are removed, before a
                            // VOI LUT is built from BitsStored, scale and offset.
                            if (copy[Keyword.RescaleSlope].Exists) {
                                copy.Add(Keyword.RescaleIntercept, 0);
                                copy.Add(Keyword.RescaleSlope, 1);
                            } else {
                                copy.Remove(Keyword.RescaleIntercept);
                                copy.Remove(Keyword.RescaleSlope);
                                copy.Remove(Keyword.RescaleType);
                            }
                            copy.BuildVoiLut(arguments.BitsStored, (float)arguments.scale, (float)arguments.offset);
                        }

                        copy.SetPlanarConfiguration(0);
                        options.UseDrawTypeName = true;
                    }

                    // A draw type chosen from the colour space overrides any earlier Draw value.
                    if (drawType != DrawType.NODRAWTYPE) {
                        copy.SetPlanarConfiguration(0);
                        options.UseDrawTypeName = true;
                        options.Draw = drawType;
                    }
                }

                // Lossy marking needs a description, a pixel attribute, a SOP Class UID and a
                // PixelDataTranscoder provider.
                if (description != ""
                    && pixelAttribute != null
                    && copy.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue
                    && provider is PixelDataTranscoder) {
                    // The reference to the current SOP class and instance is appended to Source
                    // Image Sequence (created if absent) before the instance UID is replaced by a
                    // non-blank source file label, so it names the pre-compression instance.
                    if (state.ChangeLossyUids) {
                        DicomDataSet reference = new DicomDataSet(ValidationTypes.None);
                        reference.AddStringAttribute(Keyword.ReferencedSOPClassUID, copy.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                        reference.AddStringAttribute(Keyword.ReferencedSOPInstanceUID, copy.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);

                        DicomAttribute sourceImages = copy.GetAttributeByKeyword(Keyword.SourceImageSequence);
                        DicomDataSetCollection sourceItems;
                        if (sourceImages.ExistsWithValue) {
                            sourceItems = sourceImages.ToDataSetCollection();
                        } else {
                            sourceItems = new DicomDataSetCollection();
                            copy.AddSequence(Keyword.SourceImageSequence, sourceItems);
                        }
                        sourceItems.Add(reference);

                        if (!string.IsNullOrWhiteSpace(state.SourceFile.label))
                            copy.InstanceUID = state.SourceFile.label;
                    }

                    // A leading ORIGINAL and its separator are stripped, then DERIVED is prefixed
                    // unless present: "ORIGINAL\PRIMARY\AXIAL" becomes "DERIVED\PRIMARY\AXIAL",
                    // and "ORIGINAL" alone becomes "DERIVED".
                    if (state.ChangeLossyAttributes) {
                        string imageType = copy.GetAttributeByKeyword(Keyword.ImageType).String;
                        if (imageType.Length >= 8 && imageType.Substring(0, 8) == "ORIGINAL") {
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

                        // The ratio compares one frame's size from BitsStored with the length of
                        // frame 0 once compressed. For example, 512 x 512 x 1 x 12 / 8 = 393216
                        // bytes against 98304 compressed bytes gives "4.00". Any ratio already in
                        // this set is kept in front, joined by a backslash.
                        ushort columns = copy.GetAttributeByKeyword(Keyword.Columns).ReadUInt16();
                        uint rows = copy.GetAttributeByKeyword(Keyword.Rows).ReadUInt16();
                        int planes = copy.Planes;
                        uint uncompressedSize = (uint)(columns * rows * planes * copy.BitsStored) / 8u;
                        long compressedSize = (provider as PixelDataTranscoder).CreateFrameStream(state, 0, quality, copy, false).Length;
                        string ratio = DicomReader.ToFormattedString((float)uncompressedSize / compressedSize, "F2");
                        if (GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).ExistsWithValue)
                            ratio = GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).String + "\\" + ratio;
                        copy.Add(Keyword.LossyImageCompressionRatio, ratio);
                    }
                }

                return copy;
            }
        }
    }
}
