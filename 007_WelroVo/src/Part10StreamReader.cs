/*
 * Reads a DICOM Part 10 stream and, in the other directions, builds and emits one. In the Lowest
 * direction, ReadSequenceItem looks at the first 140 bytes to choose a start offset. It tells
 * apart a 128-byte preamble plus "DICM", a bare "DICM", a bare group 0002 start and a plain data
 * set, then reads the file meta group and the main data set. In the other directions, when
 * isWriting is set (StoreMessage sets it), it builds the meta group from the data set first.
 * streamLimit is set from the meta group length and later from the stream position, and it drives
 * HasPendingData and CanSeek.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class Part10StreamReader : DicomDataCodec
{
    /// <summary>
    /// Zero means no limit: HasPendingData then reports data while not finished, and CanSeek
    /// returns true only in this state. long.MaxValue stands in when the meta group length element
    /// is missing.
    /// </summary>
    private long streamLimit;

    /// <summary>
    /// On reads this is set only when a Part 10 header is detected. In other directions it keeps
    /// the value given to StoreMessage, which decides whether a meta group is built.
    /// </summary>
    protected bool isWriting;

    protected bool isFirstPass;

    internal ReadBehaviours ReadOptions;

    internal WriteBehaviours WriteOptions;

    internal DicomDataSet DataSet;

    protected string TransferSyntax2;

    internal abstract long GetStreamPosition();

    internal abstract void ReadFrom(long position, Priority2 direction);

    /// <summary>
    /// Resets the per-stream state, so a new instance starts with no limit and not finished.
    /// </summary>
    internal Part10StreamReader(Priority2 direction)
    {
        if (direction == Priority2.Lowest)
        {
            ChunkStore.to(DicomDataCodec.BlockSize);
        }
        else
        {
            ChunkStore.b(DicomDataCodec.BlockSize);
        }
        base.IsFinished = false;
        this.isWriting = false;
        streamLimit = 0L;
        this.isFirstPass = true;
    }

    /// <summary>
    /// Copies the global default on first use and returns the same copy on every later call, so
    /// changes stay local to this codec.
    /// </summary>
    internal override ReadBehaviours GetReadBehaviours()
    {
        if (this.ReadOptions == null)
        {
            this.ReadOptions = ReadBehaviours.CopyOrCreate(DicomGlobal.DefaultReadBehaviour);
        }

        return this.ReadOptions;
    }

    internal override WriteBehaviours GetWriteBehaviours()
    {
        if (this.WriteOptions == null)
        {
            this.WriteOptions = WriteBehaviours.Duplicate(DicomGlobal.DefaultWriteBehaviour);
        }

        return this.WriteOptions;
    }

    internal override bool HasPendingData()
    {
        if (base.IsFinished)
        {
            return false;
        }

        // Without a limit, data is pending until IsFinished is set.
        if (streamLimit <= 0L)
        {
            return true;
        }

        // Stops 4 bytes short of the limit: with streamLimit 200, BytesRead 195 gives true and 196
        // gives false.
        return this.BytesRead < streamLimit - 4L;
    }

    internal override void BeginWrite()
    {
    }

    internal override void WriteEmptyTag(byte group, byte element)
    {
    }

    internal override bool CanSeek()
    {
        return streamLimit == 0L;
    }

    internal override uint ReadSequenceItem(DicomDataSet dataSet, Priority2 direction)
    {
        Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Start of Transfer");
        DicomDataSet meta = null;
        // 140 bytes covers the 128-byte preamble, the 4-byte "DICM" marker and the first 8 bytes
        // of the first element.
        byte[] buffer = DicomUtilities.CreateByteArray(140L);
        uint length = 0u;
        this.BytesWritten = 0L;
        bool hasDicmAtStart = false;
        // Offset of the first meta element from the stream start; a preamble-plus-"DICM" header
        // gives 132, the default.
        uint offset = 132u;
        // The meta group is handled in this syntax first; the syntax named inside the meta group
        // replaces it afterwards.
        string transferSyntax = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
        bool hasMetaGroup = true;

        // Directory data sets are prepared with the current transfer syntax and extra meta
        // attributes before anything is written.
        if (direction == Priority2.Low && dataSet.IsDirectory(direction))
        {
            dataSet.InitializeDirectory(this.TransferSyntax2, this.DataSet);
        }

        base.IsFinished = false;
        Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Post Flatten");

        if (direction == Priority2.Lowest)
        {
            base.ReadBytes(buffer, 140u, global::ReadOptions.a);
            this.isWriting = false;
            // The ASCII bytes "DICM" are tested both after the preamble and at the very start; the
            // branches below are tried in order and the first match wins.
            bool hasPrefix = buffer[128] == 68 && buffer[129] == 73 && buffer[130] == 67 && buffer[131] == 77;
            bool startsWithDicm = buffer[0] == 68 && buffer[1] == 73 && buffer[2] == 67 && buffer[3] == 77;
            if (hasPrefix)
            {
                this.isWriting = true;
                offset = 132u;
                // An all-zero preamble skips the scan; any non-zero byte triggers a search for
                // each known file signature.
                if (buffer.Take(128).Any(value => value != 0))
                {
                    Logger.LogDirection((Loggable)this, Priority2.Lowest, LogLevel.L_WARN, "Non-Zero preamble found");
                    DicomGlobal.PreambleFileSignatures.ForEach(signature =>
                    {
                        byte[] magicNumber = signature.MagicNumber;
                        for (int index = 0; index < 128; index++)
                        {
                            // Only positions whose byte equals the signature's first byte get the
                            // full comparison.
                            if (buffer[index] == magicNumber[0])
                            {
                                CheckSuspiciousSignature(buffer, magicNumber, index);
                            }
                        }
                    });
                }
            }
            else if (startsWithDicm && buffer[4] == 2 && buffer[5] == 0)
            {
                this.isWriting = true;
                // "DICM" followed by bytes 2, 0 means the meta group starts right after the
                // marker.
                offset = 4u;
            }
            else if (buffer[0] == 2 && buffer[1] == 0)
            {
                this.isWriting = true;
                // A stream that opens with bytes 2, 0 has its meta group at offset 0 with no
                // marker.
                offset = 0u;
            }
            else if (startsWithDicm)
            {
                // A bare "DICM" not followed by group 0002 is read as a plain data set starting at
                // byte 4.
                hasDicmAtStart = true;
            }
            else if (buffer[0] == 0 && buffer[1] == 8)
            {
                this.IsEncapsulated = true;
            }

            // Two upper-case ASCII letters at bytes 4 and 5 set IsDeflated only when no Part 10
            // header was found.
            if (!this.isWriting && buffer[4] >= 65 && buffer[4] <= 90 && buffer[5] >= 65 && buffer[5] <= 90)
            {
                this.IsDeflated = true;
            }
        }

        if (this.isWriting)
        {
            Logger.Log((Loggable)this, LogLevel.L_DEBUG, "In Part 10");
            SetTransferSyntax(transferSyntax);
            meta = new DicomDataSet(ValidationTypes.None);
            this.BytesRead = offset;
            if (direction == Priority2.Lowest)
            {
                ChunkStore.to(global::ReadOptions.a, offset);
                DicomAttribute groupLength = new DicomAttribute(dataSet);
                base.IsDirty = true;
                byte[] header = DicomUtilities.CreateByteArray(6L);
                DicomUtilities.CopyTypedArray<byte>(buffer, (long)offset, header, 0, 6L);
                // A zero first byte picks big-endian order for the group number: bytes 00 02 and
                // bytes 02 00 both give group 2.
                this.IsEncapsulated = header[0] == 0;
                int group;
                if (this.IsEncapsulated)
                {
                    group = (header[0] << 8) + header[1];
                }
                else
                {
                    group = (header[1] << 8) + header[0];
                }

                hasMetaGroup = group == 2;
                this.IsDeflated = char.IsUpper((char)header[4]) && char.IsUpper((char)header[5]);
                if (hasMetaGroup)
                {
                    length += groupLength.ReadElement((DicomDataCodec)this, direction, dataSet);
                    if (groupLength.Element2 == 0 && groupLength.Group2 == 2)
                    {
                        // The limit marks where the meta group ends: the group length value plus
                        // the bytes already read when the element was consumed.
                        streamLimit = groupLength.GetFirstUInt32() + this.BytesRead;
                    }
                    else
                    {
                        // Without a leading group length element the end of the meta group is
                        // unknown, so the limit is raised to long.MaxValue.
                        this.IsSwapped = true;
                        streamLimit = long.MaxValue;
                        Logger.LogDirection((Loggable)this, Priority2.Lowest, LogLevel.L_WARN, "Missing Meta length - will attempt to work around it");
                    }
                }
            }
            else
            {
                // Puts the "DICM" marker after the 128-byte preamble area; only Low and Highest
                // emit these 132 bytes.
                Array.Copy(new byte[] { 68, 73, 67, 77 }, 0, buffer, 128, 4);
                if (direction == Priority2.Low || direction == Priority2.Highest)
                {
                    WriteBytes(buffer, 132u, global::ReadOptions.a, direction);
                }

                Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Post set buffer");
                byte[] version = DicomUtilities.CreateByteArray(2L);
                version[0] = 0;
                version[1] = 1;
                meta.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, version, meta));
                meta.SetString(Keyword.MediaStorageSOPInstanceUID, dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                if (dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue)
                {
                    meta.SetString(Keyword.MediaStorageSOPClassUID, dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                }
                else if (dataSet.GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                {
                    meta.SetString(Keyword.MediaStorageSOPClassUID, (string)DicomUIDs.SOPClasses.MediaStorageDirectory);
                    // Only a directory without SOPClassUID sets IsReady, from the "WriteUIDs"
                    // setting with 0 as its default.
                    this.IsReady = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
                }
                else
                {
                    meta.SetString(Keyword.MediaStorageSOPClassUID, "");
                }

                meta.SetString(Keyword.TransferSyntaxUID, this.TransferSyntax2);
                meta.SetString(Keyword.ImplementationClassUID, DicomUtilities.TrimTrailingPadding(DicomGlobal.ImplementationUID));
                meta.SetString(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);
                meta.SetString(Keyword.PrivateInformationCreatorUID, ImplementationInfo.c);
                meta.SetString(Keyword.PrivateInformation, "WelroVo.NET");
                if (this.DataSet != null)
                {
                    // Extra meta attributes passed to StoreMessage are merged in after the
                    // standard ones.
                    foreach (DicomAttribute attribute in (IEnumerable<DicomAttribute>)this.DataSet)
                    {
                        meta.Add(attribute);
                    }
                }

                Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Pre-meta");
                // This pass runs before the group length element is added, so the length it
                // returns covers only the other meta elements.
                uint metaLength = meta.ReadAttributes((DicomDataCodec)this, Priority2.High);
                Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Post-meta");
                meta.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, metaLength, meta));
            }

            if (hasMetaGroup)
            {
                length += meta.ReadAttributes((DicomDataCodec)this, direction);
                string syntax;
                if (meta[Keyword.TransferSyntaxUID].ExistsWithValue)
                {
                    syntax = meta.GetAttributeByKeyword(Keyword.TransferSyntaxUID).String;
                }
                else
                {
                    // Falls back to the codec's current syntax when the meta group names none.
                    syntax = base.TransferSyntax;
                }

                SetTransferSyntax(syntax);
                if (direction == Priority2.Lowest)
                {
                    // Once the meta group is read, the limit is reset from the stream position,
                    // which replaces the group-length limit.
                    streamLimit = GetStreamPosition();
                    dataSet.sourceName = meta.GetAttributeByKeyword(Keyword.ImplementationClassUID).String;
                    this.IsSwapped = false;
                    base.IsFinished = false;
                }
            }

            // An override on the data set wins over the syntax taken from the meta group.
            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                SetTransferSyntax(dataSet.OverrideTS);
            }

            length += dataSet.ReadAttributes((DicomDataCodec)this, direction);
            if (direction == Priority2.Lowest && meta.GetAttributeByKeyword(Keyword.MediaStorageSOPClassUID).String.Equals((string)DicomUIDs.SOPClasses.MediaStorageDirectory))
            {
                // Directory files take their SOPInstanceUID from the meta group's media storage
                // instance UID.
                dataSet.SetStringUnvalidated(Keyword.SOPInstanceUID, meta.GetAttributeByKeyword(Keyword.MediaStorageSOPInstanceUID).String);
            }
        }
        else
        {
            if (direction == Priority2.Lowest)
            {
                // With a bare "DICM" start the data set is read from byte 4, otherwise from byte
                // 0.
                this.BytesRead = hasDicmAtStart ? 4 : 0;
                ChunkStore.to(global::ReadOptions.a, (uint)this.BytesRead);
            }

            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                SetTransferSyntax(dataSet.OverrideTS);
            }

            if (direction == Priority2.Lowest)
            {
                // Raw data sets get their limit from the current stream position, as the Part 10
                // path does.
                streamLimit = GetStreamPosition();
            }

            length += dataSet.ReadAttributes((DicomDataCodec)this, direction);
        }

        if (direction == Priority2.Lowest)
        {
            // Stays null for streams without a Part 10 header, because meta is created only in
            // that branch.
            dataSet.CommandSet = meta;
            if (dataSet.IsDirectory(direction))
            {
                dataSet.LoadDirectoryRecords((DicomDataCodec)this);
            }
        }

        if (!this.IsUndefinedLength)
        {
            this.WriteElement(global::ReadOptions.a, direction, true);
        }

        // Sum of the lengths returned for the group length element, the meta group and the data
        // set.
        return length;
    }

    private void CheckSuspiciousSignature(byte[] buffer, byte[] signature, int offset)
    {
        // Returns at the first differing byte; only a full match raises exception 572.
        for (int index = 0; index < signature.Length; index++)
        {
            if (signature[index] != buffer[offset + index])
            {
                return;
            }
        }

        DicomException exception = new DicomException(572);
        // The global setting decides between failing the read and only logging a warning.
        if (DicomGlobal.FailOnSuspiciousPreamble)
        {
            throw exception;
        }

        Logger.LogDirection((Loggable)this, Priority2.Lowest, LogLevel.L_WARN, exception.Message);
    }

    private void SetTransferSyntaxOrDefault(string transferSyntax)
    {
        // Only the empty string falls back to explicit VR little endian; null is stored as given.
        if (transferSyntax == "")
        {
            this.TransferSyntax2 = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            return;
        }

        this.TransferSyntax2 = transferSyntax;
    }

    /// <summary>
    /// Entry point for the writing side: flag, extra meta set and syntax must be in place before
    /// ReadSequenceItem uses them.
    /// </summary>
    internal void StoreMessage(Priority2 direction, DicomDataSet dataSet, bool writing, string transferSyntax, object value, DicomDataSet metaDataSet)
    {
        Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Start of StoreMessage");
        this.isWriting = writing;
        this.DataSet = metaDataSet;
        SetTransferSyntaxOrDefault(transferSyntax);
        this.Attributes.Add(this.TransferSyntax2, value);
        ReadSequenceItem(dataSet, direction);
        Logger.Log((Loggable)this, LogLevel.L_DEBUG, "Start of StoreMessage");
    }
}
