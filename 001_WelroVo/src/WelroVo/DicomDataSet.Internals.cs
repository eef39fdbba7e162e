using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.Internal;


namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, System.Collections.IEnumerable, IDisposable
    {
        internal int PlanarConfig
        {
            get
            {
                // A single plane has no planar layout, so 0 is returned whatever the attribute
                // says.
                if (Planes == 1)
                    return 0;
                // A missing Planar Configuration, or a value of 0 or less, counts as interleaved
                // (0). Any positive value is normalised to 1.
                if (GetIntValue(Keyword.PlanarConfiguration, 0) <= 0)
                    return 0;
                return 1;
            }
        }

        /// <summary>
        /// This returns the first value read as an unsigned 16-bit number, or defaultValue when the
        /// attribute is missing or empty.
        /// </summary>
        internal int GetIntValue(Keyword keyword, int defaultValue)
        {
            var at = LookupAttribute(keyword);
            if (at.ExistsWithValue)
                return at.GetUInt16Value();
            else
                return defaultValue;
        }

        /// <summary>	
        /// Gets the uncompressed photometric interpretation of the pixel data.
        /// </summary>	
        public string UncompressedPI
        {
            get
            {
                // When pixel data is present, the pixel source decides the interpretation, since
                // it can differ from the attribute after decompression.
                if (Pixels != null)
                    return Pixels.GetPhotometricInterpretation(this);
                return EffectivePhotometricInterpretation;
            }
        }

        /// <summary>
        /// Gets the photometric interpretation of the pixel data based on the attribute value, else "MONOCHROME2"
        /// </summary>
        internal string EffectivePhotometricInterpretation
        {
            get
            {
                // This read goes through the keyword indexer, so a missing attribute gives the
                // null attribute, not null.
                var pi = this[Keyword.PhotometricInterpretation];
                if (pi.ExistsWithValue)
                    return pi.String;
                // A missing or empty Photometric Interpretation falls back to MONOCHROME2.
                return "MONOCHROME2";
            }
        }

        /// <summary>
        /// Returns a decompressor object for the specified codec and frame number.
        /// The codec string is used if the data set does not already contain a decompressor for the specified frame.
        /// </summary>
        internal IDecompressor GetDecompressor(string codecString, int frame, bool registered)
        {
            // A pixel adapter forwards to the data set it wraps, so decompressors are cached once
            // per underlying data set, not once for each adapter.
            if (this.Pixels is PixelDataAdapter)
            {
                return (((PixelDataAdapter)Pixels).Dataset.GetDecompressor(codecString, frame, registered));
            }

            // The lock makes sure two threads asking for the same frame cannot both build a
            // decompressor and then overwrite each other's cache slot.
            lock (this)
            {
                // The cache is sized from FrameCount on the first call and kept from then on. A
                // frame number above that count has no slot.
                if (decompressors == null)
                    decompressors = new IDecompressor[FrameCount];

                // Frame numbers are 1-based, and 0 is taken to mean the first frame. Frame n uses
                // slot n - 1, so frame 3 is held in slot 2.
                if (frame == 0)
                    frame = 1;

                if (decompressors[frame - 1] == null)
                {
                    var encapsulated = Pixels as EncapsulatedFrames;
                    Stream strm = null;
                    if (encapsulated != null)
                    {
                        strm = encapsulated.GetFrameStream(frame, this);
                    }

                    IDecompressor codec;
                    // A frame whose stream length equals the native (uncompressed) frame length is
                    // taken as stored uncompressed, so the codec string is ignored. CanSeek must
                    // come before Length, because Length may throw on a stream that cannot seek.
                    if (strm != null && strm.CanSeek && strm.Length == this.NativeFrameLength)
                    {
                        codec = new NativeCodec();
                    }
                    else
                    {
                        // "UNKNOWN" asks for the transfer syntax to be found from the encapsulated
                        // data itself. The detected syntax then replaces the codec string for this
                        // lookup.
                        if (codecString == "UNKNOWN")
                        {
                            encapsulated.DetectTransferSyntax();
                            codecString = encapsulated.GetTransferSyntax();
                        }

                        // The frame stream is null when the pixels are not encapsulated, and the
                        // codec is then chosen from the codec string and the data set alone.
                        codec = CodecGlobal.GetObject(
                            CodecOperation.Decompress,
                            codecString,
                            registered,
                            strm,
                            this,
                            frame
                            );
                    }

                    // When the DiscardCodecs setting is positive, the new codec goes back to the
                    // caller without being cached. Each call then builds a fresh one and the slot
                    // stays null.
                    if (DicomGlobal.GetRegWord("DiscardCodecs", 0) > 0)
                        return codec;

                    // Only a cached slot is reused. Later calls for this frame return this
                    // instance whatever codec string they pass.
                    decompressors[frame - 1] = codec;
                }

                return decompressors[frame - 1];
            }
        }


        /// <summary>
        /// Returns a DicomAttribute given its group and element identifiers.
        /// If no attribute exists with those identifiers, a null attribute is returned.
        /// </summary>
        /// <seealso cref="DicomAttribute"/>
        internal DicomAttribute FindAttribute2(ushort group, ushort element)
        {
            return this[group, element];
        }


        /// <summary>
        /// Returns a DicomAttribute given its keyword.
        /// </summary>
        /// <seealso cref="DicomAttribute"/>
        internal DicomAttribute LookupAttribute(Keyword keyword)
        {
            return this[keyword];
        }


        #region Indexers

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set.
        /// If the attribute does not exist, a null attribute is returned.
        /// </summary>
        /// <param name="group">Specifies the group number of the desired attribute</param>
        /// <param name="element">Specifies the element number of the desired attribute</param>
        public virtual DicomAttribute this[int group, int element]
        {
            get
            {
                // The casts keep only the low 16 bits of each argument, so a group of 0x10008 is
                // looked up as 0x0008.
                var tag = DicomAttribute.CombineTag((ushort)group, (ushort)element);
                // A missing tag returns the shared null attribute, not null. Callers test
                // ExistsWithValue instead of checking for null.
                if (attributes.Keys.Contains(tag))
                    return attributes[tag];
                else
                    return DicomAttribute.NullAttribute;
            }
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set withing the context of the current data set.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is the central mechanism for parameterized access to the element values of a data set.
        /// It assumes object like qualities ideal for idiomatic access by users.
        /// </para>
        /// <code>
        ///         String modality = (String) dataSet.Value(0x0008, 0x0060);
        /// </code>
        /// </remarks>
        /// <param name="group">Specifies the group number of the desired attribute</param>
        /// <param name="element">Specifies the element number of the desired attribute</param>
        public object Value(int group, int element)
        {
            return FindAttribute2((ushort)group, (ushort)element).ValueInContext(this);
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set withing the context of the current data set.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is the central mechanism for parameterized access to the element values of a data set.
        /// It assumes object like qualities ideal for idiomatic access by users.
        /// </para>
        /// <code>
        ///         String modality = (String) dataSet.Value(Keyword.Modality);
        /// </code>
        /// </remarks>
        /// <param name="Keyword">Specifies the <see cref="WelroVo.Enums.Keyword">keyword</see> of the desired attribute</param>
        public object Value(WelroVo.Enums.Keyword Keyword)
        {
            // A keyword's numeric value packs the tag: the group sits in the high 16 bits and the
            // element in the low 16. For example, 0x00080060 gives group 0x0008 and element
            // 0x0060.
            uint idForKeyword = (uint)Keyword;
            uint group = idForKeyword >> 16;
            // Shifting left and then right by 16 clears the group bits and leaves only the
            // element.
            uint element = (idForKeyword << 16) >> 16;
            return FindAttribute2((ushort)group, (ushort)element).ValueInContext(this);
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set withing the context of the current data set.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is the central mechanism for parameterized access to the element values of a data set.
        /// It assumes object like qualities ideal for idiomatic access by users.
        /// </para>
        /// <code>
        ///         String modality = (String) dataSet.Value("Modality");
        /// </code>
        /// </remarks>
        /// <param name="Keyword">Specifies the <see cref="WelroVo.Enums.Keyword">keyword</see> of the desired attribute. The string is parsed against the Keyword enumeration.</param>
        public object Value(string Keyword)
        {
            // The name is parsed ignoring case. A name that is not a Keyword member makes
            // Enum.Parse throw, so this never returns a null value for a bad name.
            var enumKeyword = (Keyword) System.Enum.Parse(typeof (Keyword), Keyword, true);
            return Value(enumKeyword);
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>.
        /// object in this instance of a data set based on a zero-relative index.
        /// Can be used to enumerate the attribute in a data set.
        /// </summary>
        /// <remarks>
        /// <c>
        /// foreach (DicomAttribute at in dataSet)
        ///		Console.WriteLine(at);
        /// </c>
        /// </remarks>
        /// <param name="index">Specifies the zero-relative index of the desired attribute</param>
        public DicomAttribute this[int index]
        {
            get
            {
                // The index follows the order of the attribute collection. This is not a tag
                // lookup, and an index that is out of range is not turned into the null attribute.
                return attributes.Values[index];
            }
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set.
        /// If the attribute does not exist, a null attribute is returned.
        /// </summary>
        /// <param name="Keyword">Specifies the keyword of the desired attribute</param>
        public DicomAttribute this[Keyword Keyword]
        {
            get
            {
                // This uses the same packing as Value(Keyword): high 16 bits for the group, low 16
                // bits for the element.
                uint idForKeyword = (uint)Keyword;
                uint group = idForKeyword >> 16;
                uint element = (idForKeyword << 16) >> 16;
                return this[(int)group, (int)element];
            }
        }

        /// <summary>
        /// Returns the specified <see cref="DicomAttribute">DicomAttribute</see>
        /// object in this instance of a data set.
        /// If the attribute does not exist, a null attribute is returned.
        /// The string is parsed against the Keyword enumeration.
        /// </summary>
        /// <param name="Keyword">Specifies the keyword of the desired attribute</param>
        public DicomAttribute this[string Keyword]
        {
            get
            {
                // Parsing is case-insensitive, and an unknown name throws instead of returning the
                // null attribute.
                var enumKeyword = (Keyword) System.Enum.Parse(typeof (Keyword), Keyword, true);
                return this[enumKeyword];
            }
        }


        #endregion

        #region Internal members

        internal PixelDataSource Pixels
        {
            get
            {
                // Pixel data held in the data set always wins. Provider-based sources are only
                // considered when it is missing or empty.
                DicomAttribute pd = LookupAttribute(Keyword.PixelData);

                if (pd.ExistsWithValue)
                    return pd.pixels;

                // With PixelDataFromFrameUIDs set, the provider field is returned as it stands,
                // and this may be null if none has been assigned.
                if (DicomGlobal.PixelDataFromFrameUIDs)
                    return pixelDataProvider;

                // A provider is created only for a JPIP-referenced original transfer syntax that
                // also carries a Pixel Data Provider URL. Otherwise there are no pixels.
                if (!DicomUtilities.IsJpipReferenced(OriginalTS))
                    return null;

                if (!this.LookupAttribute(Keyword.PixelDataProviderURL).ExistsWithValue)
                    return null;

                // The reader is created once and then reused, so later reads share the same
                // provider.
                if (pixelDataProvider == null)
                    pixelDataProvider = new PixelDataReader(this);

                return pixelDataProvider;
            }
        }

        #endregion

        #region Write
        /// <summary>
        /// Every write path ends here, so the directory check, the UID check and the licence check
        /// apply to all of them.
        /// </summary>
        internal void WriteStreamCore(
            Stream stream,
            bool isPart10,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            WriteBehaviours Behaviour)
        {
            // A directory data set may only be written as Explicit VR Little Endian, and any other
            // syntax is rejected before anything is written.
            if (IsDirectory(LogCategory.Write) && TransferSyntax != DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
                throw new DicomException(519);

            // The transfer syntax must be a well-formed UID. A bad one fails here, before the
            // licence check and before any bytes reach the stream.
            if (!DicomUtilities.IsValidUid(DicomUid.FromText(TransferSyntax)))
                throw new DicomException(529, TransferSyntax);

            Logger.LogMessage(null, LogLevel.L_DEBUG, "Pre-permission check");

            // The licence is required before the store stream is created, so a refused write
            // leaves the target stream untouched.
            LicenseGuard.RequireWriteLicense();

            Logger.LogMessage(null, LogLevel.L_DEBUG, "Post-permission check");

            var storeStream = new FileStoreStream(stream, true, LogCategory.Write, true);

            Logger.LogMessage(storeStream, LogLevel.L_DEBUG, "Post-CAssociationFile");

            // A null Behaviour keeps the store stream's default write behaviours.
            if (Behaviour != null)
                storeStream.writeBehaviours = Behaviour;

            // When isPart10 is false, the output has no meta header. MetaHeader, when given,
            // supplies the Part 10 header information.
            storeStream.StoreMessage(LogCategory.Write, this, isPart10, TransferSyntax, Quality, MetaHeader);
        }

        #endregion

        #region Externals

        /// <summary>
        /// Writes this data set to a file.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <param name="Quality">
        /// The quality for lossy compression.
        /// </param>
        /// <seealso cref="Write(String,Boolean)"/>
        /// <seealso cref="Write(String,String,Object,DicomDataSet)"/>
        public void Write(
            string FileName,
            string TransferSyntax,
            object Quality)
        {
            // The file overloads all go through WriteToFile, so any failure deletes the file. An
            // empty password means the output is plain.
            WriteToFile(
                FileName,
                true,
                TransferSyntax,
                Quality,
                null,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file.
        /// </summary>
        /// <remarks>
        /// This version of <see cref="Write(String,String,Object)">Write</see> omits the
        /// <i>meta header</i> information from the <see cref="DicomDataSet"/> instance. The
        /// contents of the <b>metaHeader</b> data set instead supply that information.
        /// </remarks>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <param name="Quality">
        /// The quality for lossy compression.
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as file <i>Part 10</i> data.
        /// </param>
        /// <seealso cref="Write(String)"/>
        /// <seealso cref="Write(String,String,Object)"/>
        public void Write(
            string FileName,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader)
        {
            WriteToFile(
                FileName,
                true,
                TransferSyntax,
                Quality,
                MetaHeader,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file, with the specified <paramref name="Behaviour"/>.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <param name="Quality">
        /// The quality for lossy compression.
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as file <i>Part 10</i> data.
        /// </param>
        /// <param name="Behaviour">
        /// A <see cref="WriteBehaviours">WriteBehaviours</see> object that describes
        /// how the write operation is to behave.
        /// </param>
        public void Write(
            string FileName,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            WriteBehaviours Behaviour)
        {
            WriteToFile(
                FileName,
                true,
                TransferSyntax,
                Quality,
                MetaHeader,
                "",
                Behaviour
                );
        }

        /// <summary>
        /// Writes this data set to a stream, with the specified <paramref name="Behaviour"/>.
        /// </summary>
        /// <param name="Stream">
        /// The <see cref="Stream">stream</see> to which the dataset is to be written.
        /// </param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <param name="Quality">
        /// The quality for lossy compression.
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as stream <i>Part 10</i> data.
        /// </param>
        /// <param name="Behaviour">
        /// A <see cref="WriteBehaviours">WriteBehaviours</see> object that describes
        /// how the write operation is to behave.
        /// </param>
        public void Write(
            Stream Stream,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            WriteBehaviours Behaviour)
        {
            // Stream writes go straight to the core, so there is no encryption and no clean-up on
            // failure. The caller owns the stream.
            WriteStreamCore(
                Stream,
                true,
                TransferSyntax,
                Quality,
                MetaHeader,
                Behaviour
                );
        }

        /// <summary>
        /// Writes this data set to a file.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="isPart10">
        /// If <b>True</b>, the is accompanied by <i>meta header</i>
        /// information, otherwise not.
        /// </param>
        public void Write(string FileName, bool isPart10)
        {
            // This string is the Explicit VR Little Endian UID used by all the overloads that take
            // no transfer syntax, and that syntax is also the only one allowed for directories.
            WriteToFile(
                FileName,
                isPart10,
                "1.2.840.10008.1.2.1",
                null,
                null,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file.
        /// </summary>
        /// <remarks>
        /// In this version of <see cref="Write(String,String,Object)">Write</see>, the
        /// <i>meta header</i> information, i.e. the Part10 header, is supplied by the
        /// <see cref="DicomDataSet">DicomDataSet</see>argument, <b>metaHeader</b>.
        /// </remarks>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as file <i>Part 10</i> data.
        /// </param>
        /// <seealso cref="Write(String,String)"/>
        /// <seealso cref="Write(String,Boolean)"/>
        /// <seealso cref="Write(String,String,Object,DicomDataSet)"/>
        public void Write(
            string FileName,
            string TransferSyntax,
            DicomDataSet MetaHeader)
        {
            WriteToFile(
                FileName,
                true,
                TransferSyntax,
                null,
                MetaHeader,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for dataset encoding.
        /// </param>
        /// <seealso cref="Write(String,String,Object)"/>
        /// <seealso cref="Write(String,String,Object,DicomDataSet)"/>
        public void Write(string FileName, string TransferSyntax)
        {
            WriteToFile(
                FileName,
                true,
                TransferSyntax,
                null,
                null,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file using the Explicit VR Little Endian Transfer Syntax.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        public void Write(string FileName)
        {
            WriteToFile(
                FileName,
                true,
                "1.2.840.10008.1.2.1",
                null,
                null,
                "",
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file using the Explicit VR Little Endian Transfer Syntax.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="MetaHeader">
        /// The DicomDataset containing the meta header information to be included as file Part10 data
        /// </param>
        public void Write(string FileName, DicomDataSet MetaHeader)
        {
            WriteToFile(
                FileName,
                true,
                "1.2.840.10008.1.2.1",
                null,
                MetaHeader,
                "",
                null
                );
        }

        /// <summary>
        /// Writes the dataset to a stream.
        /// </summary>
        /// <param name="Stream">The stream to which the DicomDataSet should be written.</param>
        /// <param name="TransferSyntax">The transfer syntax with which to write the dataset.</param>
        /// <param name="Quality">The required quality for lossy compression.</param>
        /// <seealso cref="Write(Stream,Boolean)"/>
        public void Write(
            Stream Stream,
            string TransferSyntax,
            object Quality)
        {
            WriteStreamCore(
                Stream,
                true,
                TransferSyntax,
                Quality,
                null,
                null
                );
        }

        /// <summary>
        /// Writes the dataset to a stream, with or without meta header information.
        /// </summary>
        /// <param name="Stream">The stream to which the DicomDataSet should be written.</param>
        /// <param name="isPart10">Indicates whether or not the dataset contains meta header information.</param>
        public void Write(
            Stream Stream,
            bool isPart10)
        {
            // Without a transfer syntax, stream writes default to Explicit VR Little Endian, the
            // same as the file overloads.
            WriteStreamCore(
                Stream,
                isPart10,
                "1.2.840.10008.1.2.1",
                null,
                null,
                null
                );
        }

        /// <summary>
        /// Writes the dataset to a stream.
        /// </summary>
        /// <param name="Stream">The stream to which the DicomDataSet should be written.</param>
        /// <param name="TransferSyntax">The transfer syntax with which to write the dataset.</param>
        public void Write(
            Stream Stream,
            string TransferSyntax)
        {
            WriteStreamCore(
                Stream,
                true,
                TransferSyntax,
                null,
                null,
                null
                );
        }
        #endregion
    } // class
} // namespace
