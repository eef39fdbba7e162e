/*
 * Works out how a DICOM stream is laid out, then drives reading or writing of its file meta group
 * and main dataset through the inherited element codec. The constructor prepares segment storage
 * according to the scan mode. In Default mode, ReadFrom(DicomDataSet, ScanMode) sniffs the first
 * 140 bytes to find the start offset, byte order and explicit flag; in the other modes it builds a
 * meta group from the dataset instead. Either way, it then passes the meta and main datasets to
 * WriteDataSet. BeginStore sets the explicit flag, owner dataset and transfer syntax before
 * calling that method, and TotalLength, set along the way, is what HasMoreData and
 * SupportsRandomAccess both test.
 */
#pragma warning disable
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using System;
using System.Linq;
using DicomUIDs = WelroVo.DicomUIDs;

internal abstract class DicomReaderBase : DataElementCodec
{
    /// <summary>
    /// Byte bound on parsing, where zero means unknown. It is set from the meta group length, from
    /// ComputeLength, or to long.MaxValue when the group length element is missing.
    /// </summary>
    protected long TotalLength;

    /// <summary>
    /// Are we parsing a DICM file
    /// </summary>
    protected bool IsExplicit;

    /// <summary>
    /// Set true by the constructor; nothing shown here changes it afterwards.
    /// </summary>
    protected bool IsReady;
    /// <summary>
    /// Null until GetReadBehaviours first runs; from then on it holds what that call produced and
    /// is reused.
    /// </summary>
    internal ReadBehaviours ReadOptionsCache;
    internal WriteBehaviours WriteOptionsCache;

    /// <summary>
    /// The owner dataset in many cases - can be null
    /// </summary>
    internal DicomDataSet DataSet;

    /// <summary>
    /// The active transfer Syntax
    /// </summary>
    protected string TransferSyntax;

    /// <summary>
    /// Get the total number of parsed bytes
    /// </summary>
    /// <returns>Size</returns>
    internal abstract long ComputeLength();

    internal abstract void ReadFrom(long limit, ScanMode mode);

    /// <summary>
    /// Return the number of bytes parsed so far
    /// </summary>
    /// <returns>A System.Int64.</returns>
    internal long GetTotalLength()
    {
        return TotalLength;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DicomReaderBase" /> class.
    /// </summary>
    /// <param name="mode">mode.</param>
    protected DicomReaderBase(ScanMode mode)
    {
        if (mode == ScanMode.Default)
        {
            // Default mode starts a first segment and every other mode a single segment; both are
            // sized by the codec's block size.
            segments.InitFirstSegment(DataElementCodec.GetBlockSize());
        } else
        {
            segments.InitSingleSegment(DataElementCodec.GetBlockSize());
        }
        isComplete = false;
        IsExplicit = false;
        TotalLength = 0L;
        IsReady = true;
    }

    /// <summary>
    /// Gets the read behaviours.
    /// </summary>
    /// <returns>The read behaviours.</returns>
    internal override ReadBehaviours GetReadBehaviours()
    {
        // Built on first use from the global default and cached, so every later call returns the
        // same object.
        ReadOptionsCache = ReadOptionsCache ?? ReadBehaviours.CloneBehaviours(DicomGlobal.DefaultReadBehaviour);
        return ReadOptionsCache;
    }

    /// <summary>
    /// Gets the write behaviours.
    /// </summary>
    /// <returns>The write behaviours.</returns>
    internal override WriteBehaviours GetWriteBehaviours()
    {
        // Same lazy pattern as GetReadBehaviours, using the global default write behaviour.
        WriteOptionsCache = WriteOptionsCache ?? WriteBehaviours.Copy(DicomGlobal.DefaultWriteBehaviour);
        return WriteOptionsCache;
    }

    /// <summary>
    /// Is there anything left to parse
    /// </summary>
    /// <returns>A System.Boolean.</returns>
    internal override bool HasMoreData()
    {
        if (isComplete)
        {
            return false;
        }
        // A length of zero or less means no bound is known, so parsing continues until isComplete
        // is set.
        if (TotalLength <= 0L)
        {
            return true;
        }
        // The last four bytes are excluded: with TotalLength 1000, data remains only while
        // bytesRead is below 996.
        return bytesRead < TotalLength - 4L;
    }

    internal override void ResetSegments()
    {
    }

    /// <summary>
    /// Compares signature with buffer from offset and returns quietly at the first mismatch. A full
    /// match raises error 572 when FailOnSuspiciousPreamble is set, otherwise it is logged as a
    /// warning. The caller must keep offset plus signature length within buffer.
    /// </summary>
    private void CheckSuspiciousPreamble(byte[] buffer, byte[] signature, int offset)
    {
        for (int index = 0; index < signature.Length; index++)
        {
            if (signature[index] != buffer[offset + index])
            {
                return;
            }
        }
        DicomException ex = new DicomException(572);
        if (DicomGlobal.FailOnSuspiciousPreamble)
        {
            throw ex;
        }
        Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_WARN, ex.Message);
    }

    private void SelectTransferSyntax(string transferSyntax)
    {
        // An empty syntax falls back to explicit VR little endian; any other value is stored as
        // given.
        if (transferSyntax == "")
        {
            TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            return;
        }
        TransferSyntax = transferSyntax;
    }

    internal override void EmitPadding(byte first, byte second)
    {
    }

    internal override bool SupportsRandomAccess()
    {
        // Random access is reported only while no total length is known.
        return TotalLength == 0L;
    }

    internal override uint ReadFrom(DicomDataSet dataSet, ScanMode mode)
    {
        Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of Transfer");
        DicomDataSet meta = null;
        // 140 bytes cover the 128-byte preamble, the four marker bytes at 128 to 131 and the first
        // six bytes of the element header that follows.
        byte[] buffer = DicomHelpers.CreateByteArray(140L);
        uint total = 0u;
        bytesWritten = 0L;
        bool leadingMagic = false;
        // Default meta group offset, just past the preamble and marker.
        uint metaOffset = 132u;
        string transferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
        bool hasMeta = true;
        int position = 0;

        // In Small mode, a dataset with directory records has its directory set up first, using
        // the current TransferSyntax and owner dataset.
        if (mode == ScanMode.Small && dataSet.HasDirectoryRecords(mode))
        {
            dataSet.InitializeDirectory(TransferSyntax, DataSet);
        }
        isComplete = false;
        Logger.LogMessage(this, LogLevel.L_DEBUG, "Post Flatten");

        if (mode == ScanMode.Default)
        {
            // Reads the first 140 bytes of the stream for format detection.
            TransferArray(buffer, ref position, 140u, TagKind.Default2, true, 0u);
            IsExplicit = false;
            bool startsWithDicm = buffer[0] == 68 && buffer[1] == 73 && buffer[2] == 67 && buffer[3] == 77;
            // A DICM marker at 128 means a file with a preamble, so the meta group starts at 132.
            if (buffer[128] == 68 && buffer[129] == 73 && buffer[130] == 67 && buffer[131] == 77)
            {
                IsExplicit = true;
                metaOffset = 132u;
                // If any preamble byte is non-zero, each known file signature is tried at every
                // preamble position whose byte equals that signature's first byte.
                if (buffer.Take(128).Any(value => value != 0))
                {
                    Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_WARN, "Non-Zero preamble found");
                    DicomGlobal.PreambleFileSignatures.ForEach(delegate (FileSignature signature)
                    {
                        byte[] magicNumber = signature.MagicNumber;
                        for (int index = 0; index < 128; index++)
                        {
                            if (buffer[index] == magicNumber[0])
                            {
                                CheckSuspiciousPreamble(buffer, magicNumber, index);
                            }
                        }
                    });
                }
            }
            else if (startsWithDicm && buffer[4] == 2 && buffer[5] == 0)
            {
                // DICM at byte 0 followed by group 0002 in little-endian order: there is no
                // preamble, and the meta group starts at byte 4.
                IsExplicit = true;
                metaOffset = 4u;
            }
            else if (buffer[0] == 2 && buffer[1] == 0)
            {
                // The stream opens directly with group 0002 in little-endian order, so the meta
                // group is at offset 0.
                IsExplicit = true;
                metaOffset = 0u;
            }
            else if (startsWithDicm)
            {
                // A DICM marker with no meta group after it; the body is read from byte 4 further
                // down.
                leadingMagic = true;
            }
            else if (buffer[0] == 0 && buffer[1] == 8)
            {
                // The bytes 00 08 read as group 0008 only in big-endian order, so the body is
                // treated as big-endian.
                isBigEndian = true;
            }

            // For streams without a meta group, two uppercase ASCII letters at bytes 4 and 5 look
            // like a VR code, which sets isEncapsulated.
            if (!IsExplicit && buffer[4] >= 65 && buffer[4] <= 90 && buffer[5] >= 65 && buffer[5] <= 90)
            {
                isEncapsulated = true;
            }
        }

        if (IsExplicit)
        {
            Logger.LogMessage(this, LogLevel.L_DEBUG, "In Part 10");
            SetTransferSyntax(transferSyntax);
            meta = new DicomDataSet(ValidationTypes.None);
            // bytesRead starts at the meta offset so that the group length below is counted from
            // there.
            bytesRead = metaOffset;
            if (mode == ScanMode.Default)
            {
                segments.SetReadOffset(TagKind.Default2, metaOffset);
                DicomAttribute groupLength = new DicomAttribute(dataSet);
                isLoaded = true;
                byte[] header = DicomHelpers.CreateByteArray(6L);
                DicomHelpers.CopyElements(buffer, metaOffset, header, 0, 6L);
                // A zero first byte means the high byte comes first: bytes 00 02 give group 2 as
                // big-endian, and bytes 02 00 give group 2 as little-endian.
                isBigEndian = header[0] == 0;
                int group = isBigEndian ? (header[0] << 8) + header[1] : (header[1] << 8) + header[0];
                // Only group 2 counts as a meta group; for any other group, the group length and
                // meta writing steps are skipped.
                hasMeta = group == 2;
                isEncapsulated = char.IsUpper((char)header[4]) && char.IsUpper((char)header[5]);
                if (hasMeta)
                {
                    total += groupLength.HasVrOverride(this, mode, dataSet, null);
                    // When the first element read is (0002,0000), its value plus bytesRead bounds
                    // the meta group. For example, a group length of 200 at offset 132 gives
                    // TotalLength 332.
                    if (groupLength._Element == 0 && groupLength._Group == 2)
                    {
                        TotalLength = groupLength.ReadUInt32() + bytesRead;
                    }
                    else
                    {
                        // Without a group length, the bound is lifted to long.MaxValue and isDirty
                        // is set; both are replaced after the meta group is handled further down.
                        isDirty = true;
                        TotalLength = long.MaxValue;
                        Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_WARN, "Missing Meta length - will attempt to work around it");
                    }
                }
            }
            else
            {
                // In the non-Default modes the DICM marker is placed at bytes 128 to 131, and
                // Small and Large modes then emit the first 132 bytes.
                Array.Copy(new byte[] { 68, 73, 67, 77 }, 0, buffer, 128, 4);
                if (mode == ScanMode.Small || mode == ScanMode.Large)
                {
                    WriteArrayRange(buffer, ref position, 132u, TagKind.Default2, mode, 0u);
                }
                Logger.LogMessage(this, LogLevel.L_DEBUG, "Post set buffer");
                byte[] version = DicomHelpers.CreateByteArray(2L);
                version[0] = 0;
                version[1] = 1;
                // Writes the meta information version as the two bytes 00 01.
                meta.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, version, meta));
                meta.AddStringAttribute(Keyword.MediaStorageSOPInstanceUID, dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                // When the target syntax is a JPEG one that is not compatible with the dataset's
                // original syntax, and ChangeLossyUIDs is on, a new UID replaces the media storage
                // instance UID and is also kept in label.
                if (DicomHelpers.IsJpegSyntax(TransferSyntax) && !DicomHelpers.IsCompatibleSyntax(dataSet.OriginalTS, TransferSyntax) && GetWriteBehaviours().ChangeLossyUIDs)
                {
                    string newUid = DicomGlobal.ApplyUidChange(dataSet, ChangeUidReason.LossyCompression, writer.TargetTransferSyntax, null, DicomGlobal.NewUID());
                    label = newUid;
                    meta.AddStringAttribute(Keyword.MediaStorageSOPInstanceUID, newUid);
                }
                // The media storage class comes from SOPClassUID if it has a value. Otherwise it
                // is the directory class when the root directory offset attribute exists, and an
                // empty string failing both.
                if (dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue)
                {
                    meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                }
                else if (dataSet.GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                {
                    meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, DicomUIDs.SOPClasses.MediaStorageDirectory);
                    isReady = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
                }
                else
                {
                    meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, "");
                }
                meta.AddStringAttribute(Keyword.TransferSyntaxUID, TransferSyntax);
                meta.AddStringAttribute(Keyword.ImplementationClassUID, DicomHelpers.NormalizeUid(DicomGlobal.ImplementationUID));
                meta.AddStringAttribute(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);
                if (DicomGlobal.GetRegWord("IncludePrivateMetaInfo", 1) > 0)
                {
                    meta.AddStringAttribute(Keyword.PrivateInformationCreatorUID, ImplementationInfo.ImplementationUid);
                    meta.AddStringAttribute(Keyword.PrivateInformation, "WelroVo.NET");
                }
                // Attributes of the owner dataset, when one is set, are appended to the meta
                // group.
                if (DataSet != null)
                {
                    foreach (DicomAttribute attribute in DataSet)
                    {
                        meta.Add(attribute);
                    }
                }
                Logger.LogMessage(this, LogLevel.L_DEBUG, "Pre-meta");
                // A Medium mode pass measures the meta group, and its result becomes the value of
                // the group length element.
                uint metaLength = meta.WriteDataSet(this, ScanMode.Medium, null);
                Logger.LogMessage(this, LogLevel.L_DEBUG, "Post-meta");
                meta.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, metaLength, meta));
            }

            if (hasMeta)
            {
                meta.IsMeta = true;
                total += meta.WriteDataSet(this, mode, null);
                // The syntax for the main dataset comes from the meta group's TransferSyntaxUID
                // when that has a value.
                string metaTransferSyntax = meta[Keyword.TransferSyntaxUID].ExistsWithValue
                    ? meta.GetAttributeByKeyword(Keyword.TransferSyntaxUID).String
                    : transferSyntaxUid;
                SetTransferSyntax(metaTransferSyntax);
                if (mode == ScanMode.Default)
                {
                    // After the meta group in Default mode, the bound is recomputed for the body
                    // and the completion flags are reset.
                    TotalLength = ComputeLength();
                    dataSet.description = meta.GetAttributeByKeyword(Keyword.ImplementationClassUID).String;
                    isDirty = false;
                    isComplete = false;
                }
            }
            // A dataset-level OverrideTS takes precedence over the syntax taken from the meta
            // group.
            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                SetTransferSyntax(dataSet.OverrideTS);
            }
            total += dataSet.WriteDataSet(this, mode, null);
            // For a media storage directory, the meta instance UID is copied into the dataset's
            // SOPInstanceUID.
            if (mode == ScanMode.Default && meta.GetAttributeByKeyword(Keyword.MediaStorageSOPClassUID).String.Equals(DicomUIDs.SOPClasses.MediaStorageDirectory))
            {
                dataSet.AddSilentStringAttribute(Keyword.SOPInstanceUID, meta.GetAttributeByKeyword(Keyword.MediaStorageSOPInstanceUID).String);
            }
        }
        else
        {
            if (mode == ScanMode.Default)
            {
                // A bare "DICM" marker at the start with no meta group means the body starts at byte 4.
                bytesRead = leadingMagic ? 4 : 0;
                segments.SetReadOffset(TagKind.Default2, (uint)bytesRead);
            }
            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                SetTransferSyntax(dataSet.OverrideTS);
            }
            if (mode == ScanMode.Default)
            {
                // With no meta group there is no header length, so ComputeLength supplies the
                // bound.
                TotalLength = ComputeLength();
            }
            total += dataSet.WriteDataSet(this, mode, null);
        }

        if (mode == ScanMode.Default)
        {
            // Default mode keeps the meta group on the dataset as CommandSet; it stays null when
            // no meta header was detected.
            dataSet.CommandSet = meta;
            if (dataSet.HasDirectoryRecords(mode))
            {
                dataSet.ReadDirectory(this);
            }
        }
        // The closing WriteValue on the default segment runs only when the syntax is not deflated.
        if (!isDeflatedSyntax)
        {
            WriteValue(TagKind.Default2, mode, true);
        }
        return total;
    }

    /// <summary>
    /// Sets the explicit flag, owner dataset and transfer syntax, records value in properties under
    /// that syntax, then hands over to ReadFrom.
    /// </summary>
    internal void BeginStore(ScanMode mode, DicomDataSet dataSet, bool isExplicit, string transferSyntax, object value, DicomDataSet owner)
    {
        Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");
        IsExplicit = isExplicit;
        DataSet = owner;
        SelectTransferSyntax(transferSyntax);
        properties.Add(TransferSyntax, value);
        ReadFrom(dataSet, mode);
        Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");
    }
}
#pragma warning restore
