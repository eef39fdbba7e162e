/// <summary>
/// Reads and writes DICOM-style datasets through a block buffer backed by a System.IO.Stream.
/// FileStoreStream supplies the stream side: length, absolute seek, position, and filling and
/// flushing the shared buffers. StoreMessageBase drives a transfer: it either detects a group 2
/// meta header in the first bytes or builds one, then hands the dataset to WriteElements.
/// StoreMessage normalises the transfer syntax and records the caller's extra attributes before
/// calling ReadFromDataSet, and the metaEnd that call leaves behind decides what HasData and
/// SupportsPartialRead report. CommandMessage separately reads the operation code from a command
/// dataset.
/// </summary>
internal class FileStoreStream : StoreMessageBase {
    private bool ownsStream;
    private System.IO.Stream stream;

    internal FileStoreStream(System.IO.Stream stream, bool ownsStream, ScanMode category, bool lengthKnown) : base(category) {
        this.stream = stream;
        this.ownsStream = ownsStream;
        this.lengthKnown = lengthKnown;
    }

    /// <summary>
    /// When the length is flagged unknown, 0 is returned; ReadFromDataSet stores that as metaEnd,
    /// so HasData then stops only on isDirty and SupportsPartialRead reports true.
    /// </summary>
    internal override long GetLength() {

        if (this.lengthKnown) {

            return this.stream.Length;
        }

        return 0L;
    }

    /// <summary>
    /// For a FileStream whose named file still exists, a separate read-only, read-shared handle is
    /// opened, so the wrapped stream's position is not disturbed. Any other stream, or a file that
    /// no longer exists, is returned as is and shares its position with this object.
    /// </summary>
    internal override System.IO.Stream OpenStream() {

        if (this.stream is System.IO.FileStream) {

            string name = (this.stream as System.IO.FileStream).Name;

            if (!string.IsNullOrEmpty(name) && System.IO.File.Exists(name)) {

                return new System.IO.FileStream((this.stream as System.IO.FileStream).Name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            }
        }

        return this.stream;
    }

    /// <summary>
    /// ProcessSlot runs before the stream is moved, and the position is always taken from the start
    /// of the stream.
    /// </summary>
    internal override void Seek(long position, ScanMode category) {

        this.ProcessSlot(ReadOptions.Default, category, true);
        this.stream.Seek(position, System.IO.SeekOrigin.Begin);
    }

    internal override ulong GetPosition(ScanMode category) {

        // The value is the raw stream position after ProcessSlot, not the offset field.
        this.ProcessSlot(ReadOptions.Default, category, true);
        return ((ulong)this.stream.Position);
    }

    internal override bool CanRewind() {

        // Rewinding needs a seekable FileStream that is not closed after reading, and even then
        // only at depth zero.
        if ((this.stream is System.IO.FileStream) && this.stream.CanSeek && !this.readBehaviours.CloseFilesAfterReading) {

            return (this.GetDepth() == 0);
        }

        return false;
    }

    internal override void Allocate(ReadOptions options, uint count) {

        // A count of uint.MaxValue stands for one default block and is replaced by blockSize.
        if (count == uint.MaxValue) {

            count = DicomCodec.blockSize;
        }

        buffers.Fill(this.stream, count, options, false);

        // If the fill left nothing available, isDirty is set, which makes HasData return false and
        // ends the read.
        if (buffers.GetAvailable(options) == 0u) {

            isDirty = true;
        }
    }

    internal override void CloseSlot(ReadOptions options) {

        // Only the bytes marked used are written, then the used count is reset so the next slot
        // starts empty.
        buffers.Flush(this.stream, (int)buffers.GetUsed(options));
        buffers.SetUsed(options, 0u);
    }
}
internal abstract class StoreMessageBase : DicomCodec {
    /// <summary>
    /// Byte position where reading stops. 0 means no limit, and long.MaxValue marks a meta header
    /// whose group length was missing.
    /// </summary>
    private long metaEnd;
    protected bool isExplicitVr;
    protected string transferSyntax2;
    protected bool lengthKnown;
    internal WelroVo.DicomDataSet Attributes;
    internal abstract long GetLength();
    internal abstract void Seek(long position, ScanMode category);

    /// <summary>
    /// The Default category only reserves one block of capacity, while any other category resizes
    /// the buffer to a full block. lengthKnown starts true and is overwritten by the
    /// FileStoreStream constructor after this runs.
    /// </summary>
    internal StoreMessageBase(ScanMode category) {
        if (category == ScanMode.Default) {

            buffers.Reserve(DicomCodec.blockSize);
        }
        else {

            buffers.Resize(DicomCodec.blockSize);
        }

        isDirty = false;
        this.isExplicitVr = false;
        metaEnd = 0L;
        this.lengthKnown = true;
    }

    internal override bool HasData() {

        if (isDirty) {

            return false;
        }

        // With a limit set, data remains while offset is more than 4 bytes short of it; for
        // example, metaEnd 1000 allows offsets up to 995 and stops at 996.
        if (metaEnd > 0L) {

            return (offset < (metaEnd - 4L));
        }

        return true;
    }

    internal override void ResetState() {
    }

    internal override void SetStatusBytes(byte first, byte second) {
    }

    internal override bool SupportsPartialRead() {

        return (metaEnd == 0L);
    }

    /// <summary>
    /// In the Default category the first 140 bytes are read and probed for a meta header; other
    /// categories build a fresh meta header instead. The result is the sum of the lengths returned
    /// by each element pass.
    /// </summary>
    internal override uint ReadFromDataSet(WelroVo.DicomDataSet dataSet, ScanMode category) {
        bool startsWithDicm;
        bool hasPreamble;
        WelroVo.DicomAttribute firstAttribute;
        byte[] firstBytes;
        WelroVo.DicomDataSet meta;
        byte[] header;
        uint length;
        bool rawDicmPrefix;
        uint metaOffset;
        string defaultSyntax;
        bool hasGroup2;
        byte[] version;
        uint metaLength;
        int groupValue;
        Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Start of Transfer");
        meta = null;
        header = DicomUtilities.AllocateBytes(140L);
        length = 0u;
        totalLength = 0L;
        rawDicmPrefix = false;
        metaOffset = 132u;
        defaultSyntax = WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
        hasGroup2 = true;

        // In the Small category, a directory dataset has its directory rebuilt before anything is
        // transferred.
        if (category == ScanMode.Small) {

            if (dataSet.IsDirectory(category)) {

                dataSet.BuildDirectory(this.transferSyntax2, this.Attributes);
            }
        }

        isDirty = false;
        Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Post Flatten");

        if (category == ScanMode.Default) {

            this.ReadBytes(header, 140u, ReadOptions.Default);
            this.isExplicitVr = false;

            // Offsets 128 to 131 are checked for the marker that follows a 128-byte preamble, and
            // offsets 0 to 3 for the same marker with no preamble.
            hasPreamble = (header[128] == 68) && (header[129] == 73) && (header[130] == 67) && (header[131] == 77);
            startsWithDicm = (((header[0] == 68) && (header[1] == 73)) && (header[2] == 67)) && (header[3] == 77);

            if (hasPreamble) {

                this.isExplicitVr = true;
                metaOffset = 132u;
            }
            else if (startsWithDicm && (header[4] == 2) && (header[5] == 0)) {

                // The marker at 0 is followed by bytes 2 then 0, group 2 low byte first, so the
                // meta header starts right after the marker.
                this.isExplicitVr = true;
                metaOffset = 4u;
            }
            else if ((header[0] == 2) && (header[1] == 0)) {

                // There is no marker, but the data opens with group 2, so the meta header starts
                // at byte 0.
                this.isExplicitVr = true;
                metaOffset = 0u;
            }
            else if (startsWithDicm) {

                // The marker is present but no group 2 follows, so this is flagged and the
                // fallback path later skips 132 bytes.
                rawDicmPrefix = true;
            }
            else if ((header[0] == 0) && (header[1] == 8)) {

                // Bytes 0 then 8 read as group 8 high byte first, and isCompressed records that
                // byte order.
                this.isCompressed = true;
            }

            // Without a meta header, bytes 4 and 5 both lying in 65 to 90 (uppercase ASCII
            // letters) set isEncapsulated.
            if (this.isExplicitVr == false) {

                if (header[4] >= 65) {

                    if (header[4] <= 90) {

                        if (header[5] >= 65) {

                            if (header[5] <= 90) {

                                this.isEncapsulated = true;
                            }
                        }
                    }
                }
            }
        }

        if (this.isExplicitVr) {

            Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "In Part 10");
            // Meta elements are handled in explicit VR little endian first; the dataset's own
            // syntax is applied only after the meta group.
            this.ApplyTransferSyntax(defaultSyntax);
            meta = new WelroVo.DicomDataSet(WelroVo.Enums.ValidationTypes.None);
            offset = metaOffset;

            if (category == ScanMode.Default) {

                buffers.SetPosition(ReadOptions.Default, metaOffset);
                firstAttribute = new WelroVo.DicomAttribute(dataSet);
                this.isFinalized = true;
                firstBytes = DicomUtilities.AllocateBytes(6L);
                DicomUtilities.CopyBlock<byte>(header, metaOffset, firstBytes, 0, 6L);
                // A zero first byte selects high-byte-first order. Bytes 00 02 give (0<<8)+2 = 2,
                // and bytes 02 00 read low byte first also give 2, so both count as group 2.
                this.isCompressed = firstBytes[0] == 0;

                if (this.isCompressed) {

                    groupValue = (firstBytes[0] << 8) + firstBytes[1];
                }
                else {

                    groupValue = (firstBytes[1] << 8) + firstBytes[0];
                }

                hasGroup2 = groupValue == 2;
                this.isEncapsulated = char.IsUpper(((char)firstBytes[4])) && char.IsUpper(((char)firstBytes[5]));

                if (hasGroup2) {

                    length += firstAttribute.ReadElement(this, category, dataSet);

                    // A leading (0002,0000) element gives the end directly: a group length of 200
                    // at offset 132 makes metaEnd 332.
                    if ((firstAttribute.Element2 == 0) && (firstAttribute.Group2 == 2)) {

                        metaEnd = firstAttribute.GetUInt32Value() + offset;
                    }
                    else {

                        // With no group length the end is unknown, so metaEnd becomes
                        // long.MaxValue and HasData stops only on isDirty.
                        hasPendingState = true;
                        metaEnd = long.MaxValue;
                        Logger.LogDirectional(this, ScanMode.Default, WelroVo.Enums.LogLevel.L_WARN, "Missing Meta length - will attempt to work around it");
                    }
                }
            }
            else {

                // On the building path the marker is written at 128 to 131, so the 132 bytes
                // passed to TransferBytes form preamble plus marker.
                System.Array.Copy((new byte[] { 68, 73, 67, 77 }), 0, header, 128, 4);

                if ((category == ScanMode.Default) || (category == ScanMode.Small)) {

                    this.TransferBytes(header, 132u, ReadOptions.Default, category);
                }

                Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Post set buffer");
                version = DicomUtilities.AllocateBytes(2L);
                version[0] = 0;
                version[1] = ((byte)(1));
                meta.Add(new WelroVo.DicomAttribute(WelroVo.Enums.Keyword.FileMetaInformationVersion, version, meta));
                meta.AddString(WelroVo.Enums.Keyword.MediaStorageSOPInstanceUID, dataSet.LookupAttribute(WelroVo.Enums.Keyword.SOPInstanceUID).String);

                if (dataSet.LookupAttribute(WelroVo.Enums.Keyword.SOPClassUID).ExistsWithValue) {

                    meta.AddString(WelroVo.Enums.Keyword.MediaStorageSOPClassUID, dataSet.LookupAttribute(WelroVo.Enums.Keyword.SOPClassUID).String);
                }
                else {

                    if (dataSet.LookupAttribute(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists) {

                        meta.AddString(WelroVo.Enums.Keyword.MediaStorageSOPClassUID, "1.2.840.10008.1.3.10");
                        // Only for a directory dataset, isInitialized follows the WriteUIDs
                        // registry word, whose default of 0 gives false.
                        isInitialized = System.Convert.ToBoolean(WelroVo.DicomGlobal.GetRegWord("WriteUIDs", 0));
                    }
                    else {

                        meta.AddString(WelroVo.Enums.Keyword.MediaStorageSOPClassUID, "");
                    }
                }

                meta.AddString(WelroVo.Enums.Keyword.TransferSyntaxUID, this.transferSyntax2);
                meta.AddString(WelroVo.Enums.Keyword.ImplementationClassUID, DicomUtilities.NormalizeUid(WelroVo.DicomGlobal.ImplementationUID));
                meta.AddString(WelroVo.Enums.Keyword.ImplementationVersionName, WelroVo.DicomGlobal.ImplementationName);

                // Extra attributes passed to StoreMessage are appended after the standard meta
                // elements.
                if (this.Attributes != null) {

                    foreach (WelroVo.DicomAttribute attribute in this.Attributes) {

                        meta.Add(attribute);
                    }
                }

                Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Pre-meta");
                // The group length is measured before FileMetaInformationGroupLength is added, so
                // it does not count that element itself.
                metaLength = meta.WriteElements(this, ScanMode.Medium);
                Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Post-meta");
                meta.Add(new WelroVo.DicomAttribute(WelroVo.Enums.Keyword.FileMetaInformationGroupLength, metaLength, meta));
            }

            // On the building path hasGroup2 keeps its initial true; on the reading path it holds
            // only when the first group read was 2.
            if (hasGroup2) {

                length += meta.WriteElements(this, category);
                this.ApplyTransferSyntax(meta.LookupAttribute(WelroVo.Enums.Keyword.TransferSyntaxUID).String);

                if (category == ScanMode.Default) {

                    // metaEnd is replaced by the stream length, or 0 when the length is unknown,
                    // so the limit now spans the whole stream rather than only the meta group.
                    this.metaEnd = this.GetLength();
                    dataSet.label = meta.LookupAttribute(WelroVo.Enums.Keyword.ImplementationClassUID).String;
                    hasPendingState = false;
                    isDirty = false;
                }
            }

            // OverrideTS is applied after the syntax named in the meta header, so it takes
            // precedence.
            if (!string.IsNullOrEmpty(dataSet.OverrideTS)) {

                this.ApplyTransferSyntax(dataSet.OverrideTS);
            }

            length += dataSet.WriteElements(this, category);

            if (category == ScanMode.Default) {

                // For the directory class UID, the dataset's SOPInstanceUID is filled from the
                // meta header's MediaStorageSOPInstanceUID.
                if (meta.LookupAttribute(WelroVo.Enums.Keyword.MediaStorageSOPClassUID).String == "1.2.840.10008.1.3.10") {

                    dataSet.AddWithoutValidation(WelroVo.Enums.Keyword.SOPInstanceUID, meta.LookupAttribute(WelroVo.Enums.Keyword.MediaStorageSOPInstanceUID).String);
                }
            }
        }
        else {

            // Without a meta header, reading starts at 132 when a bare marker was flagged and at 0
            // otherwise.
            if (category == ScanMode.Default) {

                if (rawDicmPrefix) {

                    offset = 132L;
                }
                else {

                    offset = 0L;
                }

                buffers.SetPosition(ReadOptions.Default, ((uint)(offset)));
            }

            if (!string.IsNullOrEmpty(dataSet.OverrideTS)) {

                this.ApplyTransferSyntax(dataSet.OverrideTS);
            }

            if (category == ScanMode.Default) {

                metaEnd = this.GetLength();
            }

            length += dataSet.WriteElements(this, category);
        }

        if (category == ScanMode.Default) {

            // CommandSet receives meta, which is null when no meta header was found.
            dataSet.CommandSet = meta;

            if (dataSet.IsDirectory(category)) {

                dataSet.ReadDirectoryRecords(this);
            }
        }

        // The final ProcessSlot is skipped when isLossy is set.
        if (isLossy == false) {

            this.ProcessSlot(ReadOptions.Default, category, true);
        }

        return (length);
    }

    private void SetTransferSyntax(string transferSyntax) {

        // A null or empty syntax falls back to explicit VR little endian.
        if (string.IsNullOrEmpty(transferSyntax)) {

            this.transferSyntax2 = WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            return;
        }

        this.transferSyntax2 = transferSyntax;
    }

    /// <summary>
    /// The syntax is normalised before it keys extraValues, and Attributes is set before
    /// ReadFromDataSet reads it while building the meta header.
    /// </summary>
    internal void StoreMessage(ScanMode category, WelroVo.DicomDataSet dataSet, bool explicitVr, string transferSyntax, object syntaxData, WelroVo.DicomDataSet attributes) {

        Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Start of StoreMessage");
        this.isExplicitVr = explicitVr;
        this.Attributes = attributes;
        this.SetTransferSyntax(transferSyntax);
        extraValues.Add(this.transferSyntax2, syntaxData);
        this.ReadFromDataSet(dataSet, category);
        Logger.LogMessage(this, WelroVo.Enums.LogLevel.L_DEBUG, "Start of StoreMessage");
    }
}
internal class CommandMessage {

    public WelroVo.DicomDataSet CommandSet;

    public byte Priority;

    public bool IsResponse;

    public WelroVo.Enums.DicomOperation GetOperation() {

        // The CommandField element's 16-bit value is cast straight to DicomOperation, so
        // CommandSet must be assigned first.
        return (((WelroVo.Enums.DicomOperation)(this.CommandSet[WelroVo.Enums.Keyword.CommandField].GetUInt16Value())));
    }
}
