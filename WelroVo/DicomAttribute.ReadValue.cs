/*
 * Reads the value of a sequence attribute from a DataElementCodec. It either parses each item into
 * a DicomDataSet or, when delayed loading applies, keeps the value as raw bytes. Each item header
 * is read as two 16-bit tag words and a 32-bit length. Item bodies are parsed one attribute at a
 * time through HasVrOverride, whose return value is the number of bytes it consumed. At nesting
 * level 1 the delayed path saves and later restores the codec position, so a measuring pass can be
 * followed by a raw read of the same bytes.
 */
using System;
using System.Collections.ObjectModel;
using WelroVo.DicomUIDs;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Returns the bytes consumed for the value. If checkForNonSequence is true and the first
        /// tag word isn't 0xFFFE, it returns 0 with notSequence set and the attribute retyped as
        /// OB. A length of uint.MaxValue is undefined, so only a non-item tag or codec completion
        /// ends the item loop.
        /// </summary>
        private uint ReadValue(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length, bool checkForNonSequence,
            out bool notSequence, FileLogger fileLogger)
        {
            uint total = 0;
            uint itemLength = 0;
            notSequence = false;
            // group and element start as 0xFFFE,0xE000 so the first pass of either item loop runs.
            // Outside ScanMode.Default they are never updated and itemLength stays 0, so no item
            // body is parsed.
            ushort group = 65534;
            ushort element = 57344;
            // tag and lengthValue are reused for every item header, and WriteArray fills them
            // through a running index.
            ushort[] tag = new ushort[] { group, element };
            uint[] lengthValue = new uint[] { itemLength };

            // Delayed loading applies only to StreamSourceEntry sources that are not deflate
            // streams; any other codec falls through to the full parse below.
            if (codec.ResolveReadBehaviours().DelayedSequenceLoad)
            {
                StreamSourceEntry source = codec as StreamSourceEntry;
                if (source != null && !source.IsDeflateStream())
                {
                    uint valueLength = length;
                    // At the top nesting level the position is saved so the measuring pass can be
                    // rewound and the same bytes read raw.
                    if (codec.GetNestingLevel() == 1)
                        codec.SavePosition();

                    // A measuring pass runs when the length is undefined or the sequence is nested
                    // deeper; items are walked and their data sets thrown away, leaving only the
                    // byte count.
                    if (length == uint.MaxValue || codec.GetNestingLevel() > 1)
                    {
                        int itemCount = 0;
                        while (total < length && element == 57344 && !codec.isComplete)
                        {
                            int tagIndex = 0;
                            // Reads the group word of the item header; the last argument is 2 for
                            // big-endian streams and 0 otherwise.
                            total += codec.WriteArray(mode, tag, ref tagIndex, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
                            // Only the first header is tested: if its group word isn't 0xFFFE, the
                            // segments are released, the VR becomes OB, notSequence is set and 0
                            // is returned.
                            if (checkForNonSequence && tag[0] != 65534 && itemCount == 0)
                            {
                                codec.ReleaseSegment(TagKind.Default2);
                                codec.ReleaseSegment(TagKind.Default2);
                                VRType = CVRType.OB;
                                notSequence = true;
                                return 0;
                            }
                            total += codec.WriteArray(mode, tag, ref tagIndex, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
                            int lengthIndex = 0;
                            total += codec.WriteArray(mode, lengthValue, ref lengthIndex, 4u, TagKind.Default2, codec.isBigEndian ? 4u : 0u);
                            if (mode == ScanMode.Default)
                            {
                                group = tag[0];
                                element = tag[1];
                                itemLength = lengthValue[0];
                            }
                            // A non-item tag ends the loop, because the while condition needs
                            // element to still be 0xE000.
                            if (element != 57344)
                                continue;

                            DicomDataSet item = new DicomDataSet(ValidationTypes.None);
                            // A ruled log line separates consecutive items; the first item gets
                            // none.
                            if (itemCount > 0)
                            {
                                Logger.LogElement(this, codec, mode, Logger.LineStyle.Ruled);
                                if (fileLogger != null)
                                    fileLogger.LogElement(this, codec, mode, FileLogger.LogPhase.End);
                            }
                            // Items use the parent's validation root, or the parent itself when it
                            // has none, so every nesting depth validates against one data set.
                            item.ValidationDataSet = dataSet.ValidationDataSet ?? dataSet;
                            int lastGroup = 0;
                            int lastElement = 0;
                            uint itemRead = 0;
                            while (itemRead < itemLength)
                            {
                                // The stop test runs before the next read, so the delimiter that
                                // ended the item is already counted in itemRead; with an undefined
                                // item length only this test or codec completion ends the item.
                                if (lastGroup == 65534 && lastElement != 0)
                                    break;
                                if (codec.isComplete)
                                    break;
                                DicomAttribute attribute = new DicomAttribute(item);
                                itemRead += attribute.HasVrOverride(codec, mode, item, fileLogger);
                                lastGroup = attribute._Group;
                                lastElement = attribute._Element;
                                // Attributes in group 0xFFFE and element-0 attributes are counted
                                // in itemRead but not stored.
                                if (attribute._Group == 65534 || attribute._Element == 0)
                                    continue;
                                // Pixel Data that carries its own encoding sets the item's
                                // transfer syntax from the pixel object.
                                if (attribute.KeywordCode == WelroVo.Enums.Keyword.PixelData && attribute.CoreEncoding && attribute.pixels != null)
                                    item.SetTransferSyntax(attribute.pixels.GetTransferSyntax());
                                // Odd groups are private. When discarding is on, only tags whose
                                // key group << 16 | element is in PrivateAttributesToRead are
                                // kept; for example, 0x0029,0x1010 gives 0x00291010. Discarded
                                // tags still count toward itemRead.
                                if (attribute.Group % 2 > 0 && codec.GetReadBehaviours().ReadAndDiscardPrivateAttributes
                                    && !codec.GetReadBehaviours().PrivateAttributesToRead.Contains((((ulong)attribute.Group & 65535ul) << 16) | ((ulong)attribute.Element & 65535ul)))
                                    continue;
                                item.Add(attribute);
                            }
                            total += itemRead;
                            bool keep = true;
                            // With DiscardBadIcons set, an item with cached pixels is not counted,
                            // though its bytes stay in total.
                            if (codec.GetReadBehaviours().DiscardBadIcons && item.Pixels != null && item.Pixels.isCached)
                            {
                                Logger.LogDirectional(codec, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                                if (fileLogger != null)
                                    fileLogger.LogDirection(codec, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                                keep = false;
                            }
                            if (keep)
                                itemCount++;
                        }
                        // The measured total replaces the declared length, and the top level
                        // rewinds so the raw read starts again at the first item header.
                        valueLength = total;
                        if (codec.GetNestingLevel() == 1)
                            codec.RestorePosition();
                    }

                    // Nested delayed sequences only report their size; only the top level keeps
                    // the bytes.
                    if (codec.GetNestingLevel() != 1)
                        return valueLength;

                    // SourceOffset records where the raw value starts in the stream.
                    SourceOffset = codec.bytesRead;
                    byte[] data = DicomHelpers.CreateByteArray(valueLength);
                    int dataIndex = 0;
                    uint read = codec.WriteArray(mode, data, ref dataIndex, valueLength, TagKind.Default2, 0u);
                    // With an odd length and tolerance on, the raw bytes are checked against two
                    // patterns, each in both byte orders, to correct a length that is one byte
                    // off.
                    if ((valueLength & 1u) != 0u & codec.ResolveReadBehaviours().TolerateDelayedSequenceOddLength)
                    {
                        byte[] shortDelimiter = { 0xfe, 0xff, 0xdd, 0xe0, 0, 0, 0 };
                        byte[] shortDelimiterBigEndian = { 0xff, 0xfe, 0xe0, 0xdd, 0, 0, 0 };
                        // If the data ends with the seven-byte pattern, one more byte is read and
                        // appended, and read grows by one.
                        if (DicomHelpers.EndsWithBytes(data, shortDelimiter) || DicomHelpers.EndsWithBytes(data, shortDelimiterBigEndian))
                        {
                            byte[] extra = DicomHelpers.CreateByteArray(1L);
                            dataIndex = 0;
                            read += codec.WriteArray(mode, extra, ref dataIndex, 1u, TagKind.Default2, 0u);
                            Array.Resize(ref data, data.Length + 1);
                            data[data.Length - 1] = extra[0];
                            Logger.LogMessage(codec, LogLevel.L_WARN, string.Format("Odd sequence Length {0} possibily 1 byte too short, attempt to fix",
                                valueLength));
                        }
                        else
                        {
                            byte[] longDelimiter = { 0xfe, 0xff, 0xdd, 0xe0, 0, 0, 0, 0 };
                            byte[] longDelimiterBigEndian = { 0xff, 0xfe, 0xe0, 0xdd, 0, 0, 0, 0 };
                            // If the eight-byte pattern lies just before a trailing byte, the last
                            // byte is dropped from data and a segment is released with
                            // ReleaseSegment.
                            if (DicomHelpers.EndsWithBeforeTrailer(data, longDelimiter) || DicomHelpers.EndsWithBeforeTrailer(data, longDelimiterBigEndian))
                            {
                                Array.Resize(ref data, data.Length - 1);
                                codec.ReleaseSegment(TagKind.Default2);
                                Logger.LogMessage(codec, LogLevel.L_WARN, string.Format("Odd sequence Length {0} possibily 1 byte too long, attempt to fix",
                                    valueLength));
                            }
                        }
                    }
                    // The raw bytes are stored with the data set's original transfer syntax, and
                    // read, the count of bytes taken from the stream, is returned.
                    storedValue = data;
                    TransferSyntaxUID = (UID)dataSet.OriginalTS;
                    return read;
                }
            }

            // The collection is attached to sequence before any reading, so it is set even when no
            // item is read or the non-sequence check returns early.
            DicomDataSetCollection items = new DicomDataSetCollection();
            sequence = items;
            while (total < length && element == 57344 && !codec.isComplete)
            {
                // The stream offset of the item header becomes the item's key in DataSetsByKey.
                uint itemOffset = (uint)codec.bytesRead;
                int tagIndex = 0;
                total += codec.WriteArray(mode, tag, ref tagIndex, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
                // This is the same first-header check as the delayed path, keyed on items.Count
                // instead of a counter.
                if (checkForNonSequence && tag[0] != 65534 && items.Count == 0)
                {
                    codec.ReleaseSegment(TagKind.Default2);
                    codec.ReleaseSegment(TagKind.Default2);
                    VRType = CVRType.OB;
                    notSequence = true;
                    return 0;
                }
                total += codec.WriteArray(mode, tag, ref tagIndex, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
                int lengthIndex = 0;
                total += codec.WriteArray(mode, lengthValue, ref lengthIndex, 4u, TagKind.Default2, codec.isBigEndian ? 4u : 0u);
                if (mode == ScanMode.Default)
                {
                    group = tag[0];
                    element = tag[1];
                    itemLength = lengthValue[0];
                }

                if (element == 57344)
                {
                    DicomDataSet item = new DicomDataSet(ValidationTypes.None);
                    if (items.Count > 0)
                    {
                        Logger.LogElement(this, codec, mode, Logger.LineStyle.Ruled);
                        if (fileLogger != null)
                            fileLogger.LogElement(this, codec, mode, FileLogger.LogPhase.End);
                    }
                    // The item is registered by offset before its attributes are read, and it
                    // stays registered even if it is later dropped as a bad icon.
                    items.DataSetsByKey.Add(itemOffset, item);
                    item.ValidationDataSet = dataSet.ValidationDataSet ?? dataSet;
                    int lastGroup = 0;
                    int lastElement = 0;
                    uint itemRead = 0;
                    // This is the same attribute loop as the measuring pass, but here the
                    // resulting item is kept.
                    while (itemRead < itemLength)
                    {
                        if (lastGroup == 65534 && lastElement != 0)
                            break;
                        if (codec.isComplete)
                            break;
                        DicomAttribute attribute = new DicomAttribute(item);
                        itemRead += attribute.HasVrOverride(codec, mode, item, fileLogger);
                        lastGroup = attribute._Group;
                        lastElement = attribute._Element;
                        if (attribute._Group == 65534 || attribute._Element == 0)
                            continue;
                        if (attribute.KeywordCode == WelroVo.Enums.Keyword.PixelData && attribute.CoreEncoding && attribute.pixels != null)
                            item.SetTransferSyntax(attribute.pixels.GetTransferSyntax());
                        if (attribute.Group % 2 > 0 && codec.GetReadBehaviours().ReadAndDiscardPrivateAttributes
                            && !codec.GetReadBehaviours().PrivateAttributesToRead.Contains((((ulong)attribute.Group & 65535ul) << 16) | ((ulong)attribute.Element & 65535ul)))
                            continue;
                        item.Add(attribute);
                    }
                    total += itemRead;
                    bool keep = true;
                    if (codec.GetReadBehaviours().DiscardBadIcons && item.Pixels != null && item.Pixels.isCached)
                    {
                        Logger.LogDirectional(codec, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                        if (fileLogger != null)
                            fileLogger.LogDirection(codec, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                        keep = false;
                    }
                    // Only kept items enter items, and its count drives both the ruled-line check
                    // and the first-header check.
                    if (keep)
                        items.Add(item);
                }
                else if (codec.GetNestingLevel() == 1 && !(group == 65534 && element == 57565))
                {
                    // This branch runs for a top-level header that is neither an item nor
                    // 0xFFFE,0xE0DD; eight segments are skipped, then the loop ends because
                    // element is no longer 0xE000.
                    codec.SkipSegments(TagKind.Default2, 8);
                }
            }
            // total counts every header word, length field and item body byte read in the loop.
            return total;
        }
    }
}
