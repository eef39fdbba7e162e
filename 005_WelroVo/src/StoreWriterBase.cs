/*
 * Reads or writes a DICOM stream's header region, meaning the preamble, the prefix and the group 2
 * meta information, and then hands the main dataset to its own element writer. StoreMessage
 * records the Part 10 flag, the meta dataset and the transfer syntax, then calls ReadElement,
 * which branches on direction. Left parses bytes from the stream, Center and Justify emit the
 * header, and Right only measures. The remainder field is shared state: it is set while the meta
 * group is read, and IsSeekable and CanSkipLength consult it afterwards.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System;

/// <summary>
/// Subclasses supply GetGroupLength, which ReadElement uses to reset the remainder after the meta
/// group has been read.
/// </summary>
internal abstract class StoreWriterBase : DicomElementCodec
{
    #region Implementation

    /// <summary>
    /// Stream offset where the meta group ends. It is zero until a group length is read, and
    /// long.MaxValue when the length element is missing.
    /// </summary>
    private long remainder;
    #endregion

    #region Protected Fields

    protected bool IsPart10;
    protected bool IsReady;

    #endregion

    #region Internal Fields

    internal ReadBehaviours ReadBehaviourCache;
    internal WriteBehaviours WriteBehaviourCache;
    internal DicomDataSet CurrentDataSet;
    protected string TransferSyntax2;

    #endregion

    internal abstract long GetGroupLength();
    internal abstract void HandleStage(long position, Alignment2 direction);

    #region .Ctor

    /// <summary>
    /// Reserves a block when reading (Left) and releases one in every other direction, then starts
    /// in a ready, unfinished, non-Part 10 state.
    /// </summary>
    internal StoreWriterBase(Alignment2 direction)
    {
        if (direction == Alignment2.Left)
            BinaryHelper.Reserve(DicomElementCodec.BlockSize);
        else
            BinaryHelper.Release(DicomElementCodec.BlockSize);

        IsFinished = false;
        this.IsPart10 = false;
        this.remainder = 0;
        this.IsReady = true;
    }
    #endregion

    #region Internal Properties

    /// <summary>
    /// Built on first use from the global default and cached, so later changes to the default do
    /// not reach this instance.
    /// </summary>
    internal override ReadBehaviours GetReadBehaviours()
    {
        if (ReadBehaviourCache == null)
            ReadBehaviourCache = ReadBehaviours.CreateFrom(DicomGlobal.DefaultReadBehaviour);

        return ReadBehaviourCache;
    }

    internal override WriteBehaviours GetWriteBehaviours()
    {
        if (WriteBehaviourCache == null)
            WriteBehaviourCache = WriteBehaviours.CreateFrom(DicomGlobal.DefaultWriteBehaviour);

        return WriteBehaviourCache;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Example: with remainder 200, the stream stays seekable while Position is below 196.
    /// </summary>
    internal override bool IsSeekable()
    {
        if (IsFinished)
            return false;

        if (remainder <= 0)
            return true;

        return Position < remainder - 4;
    }

    internal override void PrepareWrite()
    {
    }

    internal override void ReportFailure(byte reason, byte source)
    {
    }

    /// <summary>
    /// True only while no meta group length has been recorded.
    /// </summary>
    internal override bool CanSkipLength() { return remainder == 0; }

    #endregion

    /// <summary>
    /// An empty string falls back to Explicit VR Little Endian, and any other value, including
    /// null, is stored unchanged.
    /// </summary>
    private void GetTransferSyntaxToUse(string transferSyntax)
    {
        if (transferSyntax == "")
        {
            TransferSyntax2 = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            return;
        }

        TransferSyntax2 = transferSyntax;
    }

    internal void StoreMessage(Alignment2 direction, DicomDataSet dataSet, bool part10, string transferSyntax,
        object state, DicomDataSet metaDataSet)
    {
        LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");

        IsPart10 = part10;
        CurrentDataSet = metaDataSet;

        GetTransferSyntaxToUse(transferSyntax);

        Properties.Add(TransferSyntax2, state);

        ReadElement(dataSet, direction);

        LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");
    }

    /// <summary>
    /// Returns the byte total reported by the meta and dataset element passes.
    /// </summary>
    internal override uint ReadElement(DicomDataSet dataSet, Alignment2 direction)
    {
        LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Start of Transfer");

        DicomDataSet meta = null;
        // 140 bytes cover a 128-byte preamble, a 4-byte prefix and the first 8 bytes of an element
        // header.
        byte[] buffer = ArrayFactory.CreateBytes(140);
        uint total = 0;
        Length = 0;
        bool prefixOnly = false;
        uint start = 132;
        string transferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
        bool hasMetaGroup = true;

        if (direction == Alignment2.Center && dataSet.RequiresPreparation(direction))
            dataSet.Prepare(TransferSyntax2, CurrentDataSet);

        IsFinished = false;
        LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Post Flatten");

        if (direction == Alignment2.Left)
        {
            ReadBytes(buffer, 140, ByteOrder.a);
            IsPart10 = false;

            bool prefixAt128 = buffer[128] == 'D' && buffer[129] == 'I' && buffer[130] == 'C' && buffer[131] == 'M';
            bool prefixAt0 = buffer[0] == 'D' && buffer[1] == 'I' && buffer[2] == 'C' && buffer[3] == 'M';

            // Branch order matters because the prefix at 128 wins. Start becomes 132, 4 or 0
            // depending on where group 2 begins.
            if (prefixAt128)
            {
                IsPart10 = true;
                start = 132;
            }
            else if (prefixAt0 && buffer[4] == 2 && buffer[5] == 0)
            {
                IsPart10 = true;
                start = 4;
            }
            else if (buffer[0] == 2 && buffer[1] == 0)
            {
                IsPart10 = true;
                start = 0;
            }
            else if (prefixAt0)
            {
                // The prefix is present but not followed by group 2, so the dataset is read from
                // offset 4 without a meta group.
                prefixOnly = true;
            }
            else if (buffer[0] == 0 && buffer[1] == 8)
            {
                // The first two bytes, read most significant first, give group 8.
                IsFragmented = true;
            }

            // Two uppercase letters at offsets 4 and 5 look like a VR code, which marks an
            // explicit-VR layout.
            if (!IsPart10 && buffer[4] >= 'A' && buffer[4] <= 'Z' && buffer[5] >= 'A' && buffer[5] <= 'Z')
                IsUndefinedLength = true;
        }

        if (IsPart10)
        {
            LogWriter.LogMessage(this, LogLevel.L_DEBUG, "In Part 10");
            // The meta group is always handled as Explicit VR Little Endian, whatever syntax the
            // body uses.
            SetTransferSyntax(transferSyntax);
            meta = new DicomDataSet(ValidationTypes.None);
            Position = start;

            if (direction == Alignment2.Left)
            {
                BinaryHelper.Reserve(ByteOrder.a, start);
                DicomAttribute groupLength = new DicomAttribute(dataSet);
                IsSequence = true;
                byte[] header = ArrayFactory.CreateBytes(6);
                ArrayFactory.Copy<byte>(buffer, start, header, 0, 6);
                IsFragmented = header[0] == 0;

                // Example: header bytes 02 00 give (0<<8)+2 = 2, and bytes 00 02 take the other
                // branch and also give 2.
                int group = IsFragmented ? (header[0] << 8) + header[1] : (header[1] << 8) + header[0];
                hasMetaGroup = group == 2;
                IsUndefinedLength = char.IsUpper((char)header[4]) && char.IsUpper((char)header[5]);

                if (hasMetaGroup)
                {
                    total += groupLength.ReadElementValue(this, direction, dataSet);

                    // Element 0 of group 2 holds the group length. Example: a value of 190 read at
                    // Position 144 sets remainder to 334.
                    if (groupLength.Element2 == 0 && groupLength.group == 2)
                    {
                        remainder = groupLength.FirstUInt32() + Position;
                    }
                    else
                    {
                        // Without a length there is no known end, so the remainder is made
                        // unbounded and the read continues.
                        IsValid = true;
                        remainder = long.MaxValue;

                        LogWriter.LogDirection(this, Alignment2.Left, LogLevel.L_WARN, "Missing Meta length - will attempt to work around it");
                    }
                }
            }
            else
            {
                // Places four fixed bytes at offset 128, the spot a Left read checks for the
                // prefix.
                Array.Copy(new byte[] { 68, 73, 67, 77 }, 0, buffer, 128, 4);

                // Right only measures and does not emit the preamble.
                if (direction == Alignment2.Center || direction == Alignment2.Justify)
                    WriteBytes(buffer, 132, ByteOrder.a, direction);

                LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Post set buffer");

                byte[] version = ArrayFactory.CreateBytes(2);
                version[0] = 0;
                version[1] = 1;
                meta.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, version, meta));
                meta.AddString(Keyword.MediaStorageSOPInstanceUID, dataSet.GetAttribute(Keyword.SOPInstanceUID).String);

                if (dataSet.GetAttribute(Keyword.SOPClassUID).ExistsWithValue)
                {
                    meta.AddString(Keyword.MediaStorageSOPClassUID, dataSet.GetAttribute(Keyword.SOPClassUID).String);
                }
                else if (dataSet.GetAttribute(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                {
                    // A fixed class UID is used when the dataset carries a root directory record
                    // offset instead of a SOP class.
                    meta.AddString(Keyword.MediaStorageSOPClassUID, "1.2.840.10008.1.3.10");
                    IsOpen = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
                }
                else
                {
                    meta.AddString(Keyword.MediaStorageSOPClassUID, "");
                }

                meta.AddString(Keyword.TransferSyntaxUID, TransferSyntax2);
                meta.AddString(Keyword.ImplementationClassUID, ArrayFactory.Normalise(DicomGlobal.ImplementationUID));
                meta.AddString(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);

                // Caller-supplied meta attributes are added after the standard ones.
                if (CurrentDataSet != null)
                {
                    foreach (DicomAttribute attribute in CurrentDataSet)
                        meta.Add(attribute);
                }

                LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Pre-meta");

                // The Right pass measures the group so that its length element can be added before
                // the real write.
                uint metaLength = meta.WriteElements(this, Alignment2.Right);

                LogWriter.LogMessage(this, LogLevel.L_DEBUG, "Post-meta");

                meta.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, metaLength, meta));
            }

            // On the write path this is always true, since only a Left read can clear it.
            if (hasMetaGroup)
            {
                total += meta.WriteElements(this, direction);
                // The body is then encoded in the syntax the meta group names.
                SetTransferSyntax(meta.GetAttribute(Keyword.TransferSyntaxUID).String);

                if (direction == Alignment2.Left)
                {
                    remainder = GetGroupLength();
                    // The dataset's InstanceUid receives the implementation class UID from the
                    // meta group.
                    dataSet.InstanceUid = meta.GetAttribute(Keyword.ImplementationClassUID).String;
                    IsValid = false;
                    IsFinished = false;
                }
            }

            // A dataset override beats the syntax taken from the meta group.
            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
                SetTransferSyntax(dataSet.OverrideTS);

            total += dataSet.WriteElements(this, direction);

            // For the directory class, the instance UID comes back from the meta group into the
            // dataset.
            if (direction == Alignment2.Left && meta.GetAttribute(Keyword.MediaStorageSOPClassUID).String == "1.2.840.10008.1.3.10")
                dataSet.AddStringUnvalidated(Keyword.SOPInstanceUID, meta.GetAttribute(Keyword.MediaStorageSOPInstanceUID).String);
        }
        else
        {
            if (direction == Alignment2.Left)
            {
                // With only a prefix the dataset starts after its 4 bytes; otherwise it starts
                // at zero.
                Position = prefixOnly ? 4 : 0;
                // Skips the prefix, if any, so that the dataset read starts at its first element.
                BinaryHelper.Reserve(ByteOrder.a, (uint)Position);
            }

            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
                SetTransferSyntax(dataSet.OverrideTS);

            if (direction == Alignment2.Left)
                remainder = GetGroupLength();

            total += dataSet.WriteElements(this, direction);
        }

        if (direction == Alignment2.Left)
        {
            // Links the parsed meta group to the dataset, or null when there was no Part 10
            // header.
            dataSet.Sibling = meta;

            if (dataSet.RequiresPreparation(direction))
                dataSet.Complete(this);
        }

        // Non-native byte order gets one more value pass after the body.
        if (!IsNativeOrder)
            WriteElementValue(ByteOrder.a, direction, true);

        return total;
    }
}
