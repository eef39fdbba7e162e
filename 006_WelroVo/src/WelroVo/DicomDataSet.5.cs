/*
 * Builds a transcoded copy of a dataset for moving pixel data from one transfer syntax to another,
 * and adds attributes to a dataset. TranscodePixelData copies every attribute and wraps the Pixel
 * Data in a decoder built for the planner's source and target syntaxes. It then adjusts
 * photometric interpretation, planar configuration, rescale and window values, and, for lossy
 * encoding, the lossy-compression attributes. ImportPixelData assembles encapsulated pixel data
 * from fragments. The AddByReference and Add overloads fill in an empty VR or a parsed keyword and
 * pass on to a more general overload.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Returns this same instance when no transcoding is needed, so callers must not assume a
        /// copy; otherwise returns a new dataset built with ValidationTypes.None. The whole method
        /// runs under lock(this), so the attribute walk and pixel reads see the dataset unchanged
        /// by other locked callers.
        /// </summary>
        internal DicomDataSet TranscodePixelData(CompressionPlanner planner)
        {
            DicomDataSet result;
            DicomAttribute pixelAttribute = null;
            PixelDataDecoder decoder = null;
            string photometric;
            PixelDataDecoder.RequestOptions options;
            string description, method;
            DrawType drawType;
            object quality;
            ModificationArguments arguments;
            float slope, intercept;

            lock (this)
            {
                // Work is needed only when the syntax changes and pixels exist, when the
                // uncompressed photometric interpretation is "BGR", or when pixels come from a
                // CallbackPixelSource.
                if (!((planner.syntaxChanged && Pixels != null) || UncompressedPI == "BGR" || Pixels is CallbackPixelSource))
                    return this;

                result = new DicomDataSet(ValidationTypes.None);

                foreach (DicomAttribute attribute in this)
                {
                    // (7FE0,0010) is the DICOM Pixel Data tag; only it is replaced by a
                    // decoder-backed attribute keeping its BulkDataUri, and every other attribute
                    // is cloned into the result.
                    if (attribute.GroupNumber == 0x7fe0 && attribute.ElementNumber == 0x0010)
                    {
                        decoder = PixelDataDecoder.Create(attribute.pixels, this, planner.sourceSyntax, planner.targetSyntax);
                        pixelAttribute = new DicomAttribute(result, decoder);
                        pixelAttribute.BulkDataUri = attribute.BulkDataUri;
                        result.Add(pixelAttribute);
                    }
                    else
                    {
                        result.Add(attribute.CloneAttribute(false, result));
                    }
                }

                // For a callback source with an unchanged syntax, the decoder-backed copy is all
                // that is required, so no image attributes are rewritten.
                if (Pixels is CallbackPixelSource && !planner.syntaxChanged)
                    return result;

                // The result takes the uncompressed interpretation, so a "BGR" source is described
                // as it will be decoded; FrameCount is copied only for multi-frame data.
                photometric = UncompressedPI;
                result.AddText(Keyword.PhotometricInterpretation, photometric);
                if (FrameCount > 1)
                { result.FrameCount = FrameCount; }

                // For a JPIP deflate source the provider URL is dropped and a pixel attribute
                // decoded from the whole Pixels source is added.
                if (ImageUtilities.IsJpipDeflate(planner.sourceSyntax))
                {
                    result.Remove(Keyword.PixelDataProviderURL);
                    decoder = PixelDataDecoder.Create(Pixels, this, planner.sourceSyntax, planner.targetSyntax);
                    pixelAttribute = new DicomAttribute(result, decoder);
                    result.Add(pixelAttribute);
                }

                // Decoders that do not implement IDecoderOptions get default request options.
                options = (decoder as PixelDataDecoder.IDecoderOptions)?.GetRequestOptions() ?? new PixelDataDecoder.RequestOptions();
                description = "";
                method = "";
                drawType = DrawType.NODRAWTYPE;

                // Three-plane data that is not RGB, or RGB with planar configuration above 0 going
                // to a compressed syntax, is converted to interleaved RGB (planar configuration 0)
                // and the decoder is told to draw RGB.
                if (Planes == 3 && (photometric != "RGB" || (ImageUtilities.IsCompressedSyntax(planner.targetSyntax) && PlanarConfig > 0)))
                {
                    result.AddText(Keyword.PhotometricInterpretation, "RGB");
                    result.SetPlanarConfiguration(0);
                    options.UseNamedMode = true;
                    options.DrawMode = DrawType.RGB;
                }

                // uint.MaxValue marks an unset MaxLength, which is then taken from
                // ComputeOverlayMask.
                if (decoder != null && options.MaxLength == uint.MaxValue)
                {
                    options.MaxLength = result.ComputeOverlayMask();
                }

                quality = null;
                if (planner.compressor != null)
                {
                    Dictionary<string, object> userData = planner.metaInfo != null ? planner.metaInfo.UserData : null;
                    // The compressor picks a quality for the target syntax, and PrepareFunction
                    // may then change the arguments read below.
                    quality = planner.compressor.Quality(planner.targetSyntax, userData, this);
                    _ = result.EffectivePhotometricInterpretation;
                    arguments = new ModificationArguments(result, planner.targetSyntax, quality);
                    planner.compressor.PrepareFunction(arguments);

                    // A non-empty description later triggers the lossy-compression bookkeeping.
                    if (arguments.LossyDescription != "" || arguments.LossyMethod != "")
                    {
                        description = arguments.LossyDescription;
                        method = arguments.LossyMethod;
                    }

                    string colourSpace = arguments.RequestedColourSpace;
                    if (colourSpace.StartsWith("MONO"))
                    {
                        // A 12-bit image stored in 16 allocated bits draws as MONO16; 8 or fewer
                        // allocated bits draw as MONO8.
                        drawType = result.BitsAllocated > 8 ? DrawType.MONO16 : DrawType.MONO8;
                        result.Add(Keyword.PhotometricInterpretation, colourSpace);
                    }
                    else if (colourSpace == "RGB")
                    {
                        // Converting to RGB makes all six palette lookup table attributes
                        // meaningless, so they are removed.
                        drawType = DrawType.RGB;
                        result.Remove(Keyword.RedPaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.GreenPaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.BluePaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.RedPaletteColorLookupTableData);
                        result.Remove(Keyword.GreenPaletteColorLookupTableData);
                        result.Remove(Keyword.BluePaletteColorLookupTableData);
                        result.SetPlanarConfiguration(0);
                    }
                    else if (colourSpace != "")
                    {
                        // Any other non-empty colour space is rejected with code 428; an empty one
                        // leaves colour unchanged.
                        throw new DicomException(planner.metaInfo, 428);
                    }

                    if (arguments.offset != 0.0 || arguments.scale != 1.0)
                    {
                        // Rescaling cannot be combined with a Modality LUT Sequence, which fails
                        // with code 435.
                        if (result.GetAttributeByKeyword(Keyword.ModalityLUTSequence).ExistsWithValue)
                            throw new DicomException(planner.metaInfo, 435);

                        options.Offset = arguments.offset;
                        options.Scale = arguments.scale;
                        result.Add(Keyword.PixelRepresentation, (ushort)0);
                        // Slope and intercept come from the source dataset. With slope 1,
                        // intercept -1024, scale 2 and offset 100: slope becomes 0.5 and intercept
                        // becomes -1024 - 100*0.5 = -1074.
                        GetRescale(out slope, out intercept, true, 1);
                        slope /= arguments.scale;
                        intercept -= arguments.offset * slope;

                        // New rescale values are written only for CT SOP classes or data that
                        // already has Rescale Slope, and only when the write behaviours enable
                        // RescaleCTs.
                        if ((result[Keyword.SOPClassUID].String.StartsWith(DicomUIDs.SOPClasses.CT) || result[Keyword.RescaleSlope].Exists)
                            && planner.metaInfo != null && planner.metaInfo.GetWriteBehaviours().RescaleCTs)
                        {
                            result.Add(Keyword.RescaleIntercept, intercept);
                            result.Add(Keyword.RescaleSlope, slope);
                        }
                        else if (result.GetAttributeByKeyword(Keyword.WindowCenter).ExistsWithValue &&
                                 result.GetAttributeByKeyword(Keyword.WindowWidth).ExistsWithValue)
                        {
                            // Only the value at index 1 of each window attribute is used. It is
                            // moved into the new stored-value space: continuing the example,
                            // center 40 and width 400 become (40 + 1074) / 0.5 = 2228 and 400 /
                            // 0.5 = 800.
                            float center = ImageUtilities.ParseFloat(result.GetAttributeByKeyword(Keyword.WindowCenter).GetValueAt(1));
                            float width = ImageUtilities.ParseFloat(result.GetAttributeByKeyword(Keyword.WindowWidth).GetValueAt(1));
                            width /= slope;
                            center = (center - intercept) / slope;
                            result.Add(Keyword.WindowCenter, center);
                            result.Add(Keyword.WindowWidth, width);

                            // Because the window now applies to stored values, the rescale is
                            // reset to identity if Rescale Slope was present, and removed
                            // otherwise.
                            if (result[Keyword.RescaleSlope].Exists)
                            {
                                result.Add(Keyword.RescaleIntercept, 0);
                                result.Add(Keyword.RescaleSlope, 1);
                            }
                            else
                            {
                                result.Remove(Keyword.RescaleIntercept);
                                result.Remove(Keyword.RescaleSlope);
                                result.Remove(Keyword.RescaleType);
                            }
                            result.BuildVoiLut(arguments.BitsStored, arguments.scale, arguments.offset);
                        }

                        result.SetPlanarConfiguration(0);
                        options.UseNamedMode = true;
                    }

                    // The draw type chosen from the colour space overrides any draw mode set
                    // earlier.
                    if (drawType != DrawType.NODRAWTYPE)
                    {
                        result.SetPlanarConfiguration(0);
                        options.UseNamedMode = true;
                        options.DrawMode = drawType;
                    }
                }

                // Lossy bookkeeping runs only when a lossy description was given, a pixel
                // attribute and SOP Class UID exist, and the decoder can encode frames.
                if (description != "" && pixelAttribute != null &&
                    result.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue && decoder is FrameEncoder)
                {
                    // The reference captures the SOP Instance UID before it may be replaced below.
                    DicomDataSet reference = new DicomDataSet(ValidationTypes.None);
                    reference.AddText(Keyword.ReferencedSOPClassUID, result.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                    reference.AddText(Keyword.ReferencedSOPInstanceUID, result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);

                    DicomAttribute sourceAttribute = result.GetAttributeByKeyword(Keyword.SourceImageSequence);
                    DicomDataSetCollection sourceImages;
                    if (sourceAttribute.ExistsWithValue)
                    {
                        sourceImages = sourceAttribute.ToDataSetCollection();
                    }
                    else
                    {
                        sourceImages = new DicomDataSetCollection();
                        result.AddSequence(Keyword.SourceImageSequence, sourceImages);
                    }

                    // The reference is appended to Source Image Sequence only when lossy UID
                    // changes are requested. A label in the meta info is used as the new instance
                    // UID; otherwise the UID comes from RaiseChangeUid and is kept unchanged if
                    // that returns null.
                    if (planner.changeLossyUids)
                    {
                        sourceImages.Add(reference);
                        if (planner.metaInfo.Label != null)
                        {
                            result.InstanceUID = planner.metaInfo.Label;
                        }
                        else
                        {
                            string newUid = DicomGlobal.RaiseChangeUid(result, ChangeUidReason.LossyCompression, planner.targetSyntax, quality);
                            if (newUid != null)
                                result.InstanceUID = newUid;
                        }
                    }

                    result.Add(Keyword.LossyImageCompression, "01");
                    result.Add(Keyword.DerivationDescription, description);
                    result.Add(Keyword.LossyImageCompressionMethod, method);

                    // A leading ORIGINAL value is removed together with its backslash, and DERIVED
                    // is prefixed unless already first. For example "ORIGINAL\PRIMARY\AXIAL"
                    // becomes "DERIVED\PRIMARY\AXIAL", and "ORIGINAL" alone becomes "DERIVED".
                    string imageType = result.GetAttributeByKeyword(Keyword.ImageType).String;
                    if (imageType.Length >= 8 && imageType.Substring(0, 8) == "ORIGINAL")
                    {
                        imageType = imageType.Length == 8 ? "" : imageType.Substring(9);
                    }
                    if (imageType == "")
                    {
                        imageType = "DERIVED";
                    }
                    else if (imageType.Length < 7 || imageType.Substring(0, 7) != "DERIVED")
                    {
                        imageType = "DERIVED\\" + imageType;
                    }
                    result.Add(Keyword.ImageType, imageType);

                    ushort columns = result.GetAttributeByKeyword(Keyword.Columns).GetFirstUInt16();
                    uint rows = result.GetAttributeByKeyword(Keyword.Rows).GetFirstUInt16();
                    int planes = result.Planes;
                    // The size uses BitsStored: 512 columns by 512 rows, 1 plane, 12 bits gives
                    // 3145728 bits, or 393216 bytes.
                    uint uncompressedLength = (uint)((long)(columns * rows) * planes * result.BitsStored) / 8u;

                    Action completion;
                    // Only frame 0 is encoded to measure the ratio; the returned completion
                    // callback, if any, must run after encoding.
                    long compressedLength = (decoder as FrameEncoder).EncodeFrame(planner, 0, quality, result, false, out completion).Length;
                    if (completion != null)
                        completion();

                    // The ratio is written invariantly with two decimals, e.g. 393216 / 98304
                    // gives "4.00". A ratio already in the source dataset is kept in front, as in
                    // "2.50\4.00".
                    string ratio = InvariantFormatting.ToInvariantString((float)uncompressedLength / compressedLength, "F2");
                    if (GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).ExistsWithValue)
                    {
                        ratio = GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).String + "\\" + ratio;
                    }
                    result.Add(Keyword.LossyImageCompressionRatio, ratio);
                }
                return result;
            }
        }

        /// <summary>
        /// Adds encapsulated pixel data built from the given fragments.
        /// </summary>
        /// <param name="CompressedData">The compressed fragments, in order.</param>
        /// <param name="TransferSyntax">The UID of the transfer syntax describing the CompressedData.</param>
        public void ImportPixelData(IEnumerable<byte[]> CompressedData, string TransferSyntax)
        {
            // Fragments are appended to a reader for the given syntax in enumeration order, and
            // the enumerator is disposed by the using block.
            var reader = new EncapsulatedPixelReader(TransferSyntax);

            using (var enm = CompressedData.GetEnumerator())
            {
                while (enm.MoveNext())
                {
                    var fragment = enm.Current;
                    reader.AppendFragment(fragment);
                }
            }
            Add(new DicomAttribute(this, reader));
        }
        /// <summary>
        /// Add a dataset tag whose value is pointed to (not a copy).
        /// </summary>
        public void AddByReference(Keyword keyword, byte[] Value)
        {
            // An empty VR leaves ResolveVR to choose one.
            AddByReference(keyword, "", Value);
        }
        /// <summary>
        /// Add a dataset tag's value by reference.
        /// </summary>
        public void AddByReference(Keyword keyword, string VR, byte[] Value)
        {
            // ResolveVR may rewrite VR through the ref parameter; an attribute that does not exist
            // after construction raises DicomException code 1 and is not added.
            DicomAttribute attribute = new DicomAttribute(keyword, Value, ResolveVR(keyword, ref VR, Value), this);
            if (!(attribute.Exists)) { throw new DicomException((FragmentedValueCodec)null, 1); }
            Add(attribute);
        }

        /// <summary>
        /// Manipulate the value stored at a particular tag position in the dataset.  If the tag does not
        /// exist then a new tag containing the specified value is added.
        /// </summary>
        public void Add(int Group, int Element, object Value)
        {
            // An empty VR passes VR resolution to the keyword-and-VR overload.
            Add(Group, Element, "", Value);
        }
        /// <summary>
        /// Manipulate the value stored at a particular tag position in the dataset.  If the tag does not
        /// exist then a new tag containing the specified value is added.
        /// </summary>
        public void Add(Keyword Keyword, object Value)
        {
            // Same as the group and element form, addressed by keyword with an empty VR.
            Add(Keyword, "", Value);
        }
        /// <summary>
        /// Manipulate the value stored at a particular tag position in the dataset.  If the tag does not
        /// exist then a new tag containing the specified value is added.
        /// </summary>
        public void Add(string Keyword, object Value)
        {
            // Enum.Parse ignores case here, so "patientname" matches the PatientName keyword, and
            // an unknown name throws an ArgumentException.
            Add((Keyword)Enum.Parse(typeof(Keyword), Keyword, true), Value);
        }
    }
}
