/*
 * Moves one DICOM data element between a codec stream and this attribute in a single routine, and
 * the Priority2 direction picks the path: Lowest fills the attribute from the stream, while the
 * other directions send its contents or only count bytes. The tag, VR, length field and value are
 * handled in that order, and every step adds its byte count to the returned total. Sequences
 * recurse through each item's ReadAttributes, and Low or Highest lengths come from first running
 * this method in the High direction. The stream's IsEncapsulated, IsDeflated and IsExplicit flags
 * may be changed along the way and are restored before the normal return.
 */
using System;
using System.IO;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute :
        IDisposable
	{
		/// <summary>
		/// Read, write or measure the attribute on a stream, header and data
		/// </summary>
		/// <param name="stream">Stream to work on</param>
		/// <param name="direction">Kind of transfer</param>
		/// <param name="dataSet">Attributes - used to find VRs and private creators</param>
		/// <returns>Number of bytes transferred</returns>
		internal uint ReadElement(DicomDataCodec stream, Priority2 direction, DicomDataSet dataSet)
        {
            // Holds the two reserved bytes that follow a long-form VR code; a non-zero value can
            // trigger the correction below.
            ushort reserved = 0;

            // GetReadLimit is the nesting counter that the SQ branch raises and lowers, so this
            // caps how deep sequences may nest.
            if (stream.GetReadLimit() > DicomGlobal.MaximumNesting)
                throw new DicomException(539);

            // Saved so the flag changes made below for one element can be undone at the end of the
            // method.
            bool savedEncapsulated = stream.IsEncapsulated;
            bool savedDeflated = stream.IsDeflated;
            bool savedExplicit = stream.IsExplicit;
            uint total = 0;
            bool longLength = false;
            bool keepExplicitness = false;

            // With a data set present and the stream not yet ready, tags (0008,0016) and
            // (0008,0018) are skipped and nothing is transferred.
            if (dataSet != null && !stream.IsReady && Group2 == 8 && (Element2 == 22 || Element2 == 24))
                return 0;

            // read the tag
            try
            {
                bool tagRead;
                total += stream.ReadUInt16Dispatch(direction, ref Group2, ReadOptions.a, out tagRead);

                // No tag could be read, so the data has ended: the tag is zeroed and the stream is
                // marked finished.
                if (!tagRead)
                {
                    Group2 = 0;
                    Element2 = 0;
                    stream.MarkFinished();
                    return 0;
                }

                // On a swapped stream only group 2 is accepted here; any other group gives back
                // its two bytes and ends reading.
                if (stream.IsSwapped && Group2 != 2)
                {
                    stream.PopChunks(ReadOptions.a, 2);
                    Group2 = 0;
                    Element2 = 0;
                    stream.MarkFinished();
                    return 0;
                }

                total += stream.ReadUInt16Element(direction, ref Element2, ReadOptions.a);
            }
            catch (DicomException ex)
            {
                // Error code 58 is taken as the end of the data; every other code propagates.
                if (ex.Code != 58)
                    throw;

                Group2 = 0;
                Element2 = 0;
                stream.MarkFinished();
                return 0;
            }

            if (direction == Priority2.Lowest)
                IsEmpty = true;

            // Outside Lowest, and for values that CheckValueLength picks out, the VR comes from
            // LookupVr; otherwise it comes from the dictionary for this tag.
            if (direction != Priority2.Lowest || CheckValueLength(stream, 0u, direction))
                VRType = LookupVr(dataSet, stream.TransferSyntax);
            else
                VRType = CDataDict.FindVR(Group2, Element2, dataSet);

            // An undefined sequence or item length is used when the write behaviours request it or
            // when the sequence is not a DicomDataSetCollection.
            bool implicitSequenceLength = direction != Priority2.Lowest && VRType == CVRType.VR_SQ
                && (stream.GetWriteBehaviours().ImplicitSequenceLength || !(sequence is DicomDataSetCollection));
            bool implicitItemLength = direction != Priority2.Lowest && VRType == CVRType.VR_SQ
                && (stream.GetWriteBehaviours().ImplicitSequenceItemLength || !(sequence is DicomDataSetCollection));
            uint length = DataLength;

            if (direction == Priority2.Low || direction == Priority2.Highest)
            {
                // The element is first measured in the High direction and 8 header bytes are
                // removed; for example, a 100-byte value with a 4-byte tag and 4-byte length gives
                // 108 - 8 = 100.
                if (!stream.IsExplicit || !CheckValueLength(stream, 0u, direction))
                {
                    if (implicitSequenceLength)
                        length = uint.MaxValue;
                    else
                        length = ReadElement(stream, Priority2.High, dataSet) - 8u;
                }
            }

            // values too long for a short length field become UN
            if (direction != Priority2.Lowest && DataLength > 65534u
                && stream.Tracker.h == DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian
                && stream.Tracker.i == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian
                && VRType != CVRType.VR_OB && VRType != CVRType.VR_OD && VRType != CVRType.VR_OF
                && VRType != CVRType.VR_OW && VRType != CVRType.VR_SQ && VRType != CVRType.VR_UR
                && VRType != CVRType.VR_UT)
            {
                // A 16-bit length field cannot hold more than 65535, so values longer than 65534
                // change to UN, which has a 32-bit length, unless the VR already has one.
                VRType = CVRType.VR_UN;
            }

            // Inside a sequence on the Lowest path, the next two bytes are peeked and given back;
            // a valid VR code there means the items carry VRs, so IsDeflated is switched on.
            if (direction == Priority2.Lowest && stream.GetReadLimit() > 0 && !stream.IsDeflated)
            {
                CVRType peekedVr = VRType;
                stream.ReadVrValue(direction, ref peekedVr, ReadOptions.a);
                stream.PopChunks(ReadOptions.a, 2);

                if (DicomUtilities.IsValidVrCode(peekedVr))
                {
                    Logger.LogDirection(stream, Priority2.Lowest, LogLevel.L_WARN, "Possible change of explictness in implicit sequence item(s) - trying to correct");
                    stream.IsDeflated = true;
                }
            }

            // When IsDeflated is off, and for item or delimiter tags, no VR is read from the
            // stream, and the length size follows from the VR alone.
            if (!stream.IsDeflated || IsItemOrDelimiterTag())
            {
                longLength = ValidateVR(VRType);
                keepExplicitness = true;
            }
            else
            {
                CVRType fileVr = VRType;
                total += stream.ReadVrValue(direction, ref fileVr, ReadOptions.a);
                VRType = fileVr;

                // A VR read inside a sequence that is not a valid code means the items carry no
                // VRs: the bytes are given back, the flag is flipped and the dictionary VR is
                // used.
                if (direction == Priority2.Lowest && stream.GetReadLimit() > 0 && !DicomUtilities.IsValidVrCode(fileVr))
                {
                    stream.PopChunks(ReadOptions.a, 2);
                    stream.IsDeflated = !stream.IsDeflated;
                    VRType = CDataDict.FindVR(Group2, Element2, dataSet);
                    keepExplicitness = true;
                    Logger.LogDirection(stream, Priority2.Lowest, LogLevel.L_WARN, "Possible change of explictness in explicit sequence item(s) - trying to correct");
                }

                // Clearing savedDeflated makes the switch to Implicit VR Little Endian survive the
                // restore at the end of the method.
                if (direction == Priority2.Lowest && stream.IsDirty && !DicomUtilities.IsValidVrCode(VRType)
                    && stream.TransferSyntax == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
                {
                    stream.PopChunks(ReadOptions.a, 2);
                    stream.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                    savedDeflated = false;
                    VRType = CDataDict.FindVR(Group2, Element2, dataSet);
                    keepExplicitness = true;
                }
                else if (DicomUtilities.IsValidVrCode(fileVr))
                {
                    longLength = ValidateVR(VRType);

                    if (longLength)
                    {
                        total += stream.ReadUInt16Value(direction, ref reserved, ReadOptions.a);

                        // Under this read behaviour, a UT element with non-zero reserved bytes has
                        // those bytes given back and is read with a 16-bit length instead.
                        if (stream.GetReadBehaviours().ZeissBug && VRType == CVRType.VR_UT && direction == Priority2.Lowest && reserved > 0)
                        {
                            Logger.LogDirection(stream, Priority2.Lowest, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
                            longLength = false;
                            stream.PopChunks(ReadOptions.a, 2);
                            reserved = 0;
                        }

                        // The long form has 4 more header bytes than the 8 already removed: a
                        // 100-byte OB measures 112, and 112 - 8 - 4 = 100.
                        if ((direction == Priority2.Low || direction == Priority2.Highest) && length != uint.MaxValue)
                            length -= 4u;
                    }
                }
            }

            // Odd lengths are rounded up, for example 7 to 8, when reading or when odd lengths are
            // not allowed on write.
            if ((length & 1u) > 0u)
            {
                if (direction == Priority2.Lowest || !stream.GetWriteBehaviours().AllowOddLengths)
                    length++;
            }

            // For values picked out by CheckValueLength, the length sent is the encoded length
            // reported by the pixel object.
            if (CheckValueLength(stream, 0u, direction) && direction != Priority2.Lowest)
                length = pixels.GetEncodedLength(dataSet, stream.TransferSyntax);

            // value length
            if (!stream.IsDeflated || longLength)
            {
                // A 32-bit length field is used when no VR is in the stream or the VR has a long
                // length; otherwise the length field is 16 bits.
                total += stream.ReadUInt32Element(direction, ref length, ReadOptions.a);
            }
            else
            {
                // A length over 65535 cannot fit the 16-bit field, so sending it fails instead of
                // being truncated.
                if (direction != Priority2.Lowest && length > 65535u)
                    throw new DicomException(stream, 498, Group2, Element2, length);

                ushort shortLength = (ushort)length;
                total += stream.ReadUInt16Element(direction, ref shortLength, ReadOptions.a);
                length = shortLength;
            }

            uint tag = CombineTag((ushort)Group, (ushort)Element);

            // Ignored tags with a defined length are skipped in chunks of at most 65536 bytes that
            // reuse one buffer; for example, 150000 bytes are read as 65536, 65536 and 18928.
            if (direction == Priority2.Lowest && DicomGlobal.IgnoredAttributes.Contains(tag) && length != uint.MaxValue)
            {
                Group2 = 0;
                Element2 = 0;

                if (length > 0u)
                {
                    const uint skipChunkSize = 65536u;
                    uint remaining = length;
                    byte[] skipped = new byte[(int)Math.Min(remaining, skipChunkSize)];
                    while (remaining > 0u)
                    {
                        uint chunk = Math.Min(remaining, skipChunkSize);
                        stream.ReadByteArrayFixed(direction, ref skipped, chunk, ReadOptions.a);
                        remaining -= chunk;
                    }
                    return total + length;
                }
            }

            if (CheckValueLength(stream, length, direction))
            {
                // pixel data
                stream.PrepareDataSet(dataSet);

                // With DontReadPixels set and trailing padding present, reading stops here and
                // nothing is counted.
                if (stream.GetReadBehaviours().DontReadPixels && stream.HasTrailingPadding())
                {
                    Group2 = 0;
                    Element2 = 0;
                    stream.MarkFinished();
                    return 0;
                }

                if (direction == Priority2.Lowest)
                {
                    pixels = PixelDataReader.CreateReader(stream, length, dataSet);

                    // A FragmentCodec read while IsExplicit is off is marked as cached.
                    if (!stream.IsExplicit && pixels is FragmentCodec)
                        pixels.isCached = true;

                    pixels.SetVrType((CVRType)VR);
                }
                else
                {
                    length = pixels.GetEncodedLength(dataSet, stream.TransferSyntax);
                }

                total += pixels.CopyFrameBytes(stream, direction, dataSet, length);
                IsEmpty = false;

                // At nesting level zero, a Part 10 reader with IgnoreAfterPixels stops once this
                // value has been read.
                if (stream is Part10StreamReader && stream.GetReadBehaviours().IgnoreAfterPixels && stream.GetReadLimit() == 0)
                    stream.MarkFinished();
            }
            else
            {
                IsUndefinedLength = true;

                // A UN element is given a usable VR: SQ when its length is undefined, otherwise
                // the dictionary VR for the tag.
                if (VRType == CVRType.VR_UN)
                {
                    keepExplicitness = true;

                    if (direction != Priority2.Lowest && stream.GetReadLimit() > 0)
                    {
                        // These flags are cleared for a nested UN element when it is sent, and
                        // restored at the end of the method.
                        stream.IsEncapsulated = false;
                        stream.IsDeflated = false;
                        stream.IsExplicit = false;
                    }

                    if (length == uint.MaxValue)
                        VRType = CVRType.VR_SQ;
                    else
                        VRType = CDataDict.FindVR(Group2, Element2, dataSet);
                }

                if ((length & 1u) > 0u && length != uint.MaxValue)
                {
                    // On the Lowest path, rounding up depends on the registry word
                    // "AllowOddLengths", which defaults to 1, so by default no rounding happens
                    // here.
                    if (direction != Priority2.Lowest || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0)
                        length++;
                }

                uint elementSize;

                // Each case packs the two VR letters into one value, for example ('U' << 8) | 'S'
                // = 0x5553, and elementSize is passed on as the unit size of the value.
                switch ((ushort)VRType)
                {
                    case ('A' << 8) | 'T':
                    case ('O' << 8) | 'W':
                    case ('S' << 8) | 'S':
                    case ('U' << 8) | 'S':
                    case ('Z' << 8) | '2':
                        elementSize = 2u;
                        break;

                    case ('F' << 8) | 'L':
                    case ('O' << 8) | 'F':
                    case ('O' << 8) | 'L':
                    case ('S' << 8) | 'L':
                    case ('U' << 8) | 'L':
                        elementSize = 4u;
                        break;

                    case ('F' << 8) | 'D':
                        elementSize = 8u;
                        break;

                    case ('N' << 8) | 'O':
                        elementSize = 1u;
                        length = 0u;
                        break;

                    default:
                        elementSize = 1u;
                        break;
                }

                if (direction == Priority2.Lowest && length != 0u)
                    IsEmpty = false;

                // An odd group marks a private tag; such sequences with a defined length are
                // flagged as not encoded when IgnorePrivateSequences is set.
                if (direction == Priority2.Lowest && VRType == CVRType.VR_SQ && Group2 % 2 > 0
                    && stream.GetReadBehaviours().IgnorePrivateSequences && length != uint.MaxValue)
                {
                    IsEncoded = false;
                }

                // An undefined length only makes sense for a sequence, so any other VR with that
                // length is treated as SQ.
                if (length == uint.MaxValue && VRType != CVRType.VR_SQ)
                {
                    Logger.Log(null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
                    VRType = CVRType.VR_SQ;
                }

                bool emptyValue;
                // When sending, an empty SQ is not treated as empty, so its sequence structure is
                // still written.
                if (direction == Priority2.Lowest)
                    emptyValue = IsEmpty;
                else
                    emptyValue = IsNull && VRType != CVRType.VR_SQ;

                bool valueFollows = false;

                if (emptyValue)
                {
                    byte[] nothing = DicomUtilities.CreateByteArray(0L);
                    total += stream.ReadByteArrayValue(direction, ref nothing, 0u, ReadOptions.a, 1u);
                }
                else if (VRType == CVRType.VR_SQ)
                {
                    Logger.LogAttribute(this, stream, direction, Logger.DumpMode.Plain);
                    // Raises the nesting counter checked at the start of the method; both branches
                    // below lower it again.
                    stream.SetReadLimit(stream.GetReadLimit() + 1);

                    if (stream.IsExplicit && direction != Priority2.Lowest
                        && (stream.GetWriteBehaviours().DontCompressIcons
                            || DicomUtilities.IsMpeg2Syntax(stream.TransferSyntax)
                            || DicomUtilities.IsMpeg4Syntax(stream.TransferSyntax)))
                    {
                        // For the contents of this sequence, IsExplicit is cleared and the syntax
                        // is set to Explicit VR Little Endian; IsExplicit is restored at the end.
                        stream.IsExplicit = false;
                        stream.TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
                    }

                    uint sequenceBytes = 0u;
                    uint itemLength = 0u;
                    bool notSequence = false;

                    if (direction == Priority2.Lowest)
                    {
                        // ReadSequenceContents may report that the value was not a sequence after
                        // all, and that case is handled further down.
                        total += ReadSequenceContents(stream, direction, dataSet, length, keepExplicitness, out notSequence);
                        stream.IsDeflated = savedDeflated;
                    }
                    else if (sequence != null)
                    {
                        // The sequence is locked while its items are enumerated and sent.
                        lock (sequence)
                        {
                            foreach (DicomDataSet item in sequence)
                            {
                                DicomDataSetCollection collection = sequence as DicomDataSetCollection;
                                if (collection != null)
                                    collection.b[item] = stream.BytesWritten;

                                // A defined item length is found by measuring the item in the High
                                // direction; otherwise 0xFFFFFFFF marks it as undefined.
                                if ((direction == Priority2.Low || direction == Priority2.Highest) && !implicitItemLength)
                                    itemLength = item.ReadAttributes(stream, Priority2.High);
                                else
                                    itemLength = uint.MaxValue;

                                sequenceBytes += stream.ReadUInt32Direct(direction, ref itemLength);

                                try
                                {
                                    sequenceBytes += item.ReadAttributes(stream, direction);
                                }
                                catch (Exception ex)
                                {
                                    // Errors are wrapped with this element's tags, plus the
                                    // private creator found at element >> 8 (element 0x1005 looks
                                    // up 0x10).
                                    string errorTags = Tags;
                                    if (dataSet[Group, Element >> 8].ExistsWithValue)
                                        errorTags = errorTags + " (Creator was \"" + dataSet[Group, Element >> 8] + "\")";
                                    throw new DicomException(stream, 712, errorTags, ex);
                                }

                                if (implicitItemLength)
                                    sequenceBytes += stream.ReadUInt16Default(direction, (ushort)0xE00D);
                            }
                        }
                    }

                    if (notSequence)
                    {
                        stream.SetReadLimit(stream.GetReadLimit() - 1);

                        // Content that was not a sequence is read as a plain value instead, and
                        // this particular tag becomes CS.
                        if (Group2 == 0x0040 && Element2 == 0xA170)
                            VRType = CVRType.VR_CS;

                        valueFollows = true;
                    }
                    else
                    {
                        if (implicitSequenceLength)
                            sequenceBytes += stream.ReadUInt16Default(direction, (ushort)0xE0DD);

                        total += sequenceBytes;
                        stream.SetReadLimit(stream.GetReadLimit() - 1);
                    }
                }
                else
                {
                    valueFollows = true;
                }

                if (valueFollows)
                {
                    uint valueLength;
                    if (direction == Priority2.Lowest)
                        valueLength = length;
                    else
                        valueLength = Math.Min(length, DataLength);

                    byte[] bytes = ValueBytes;
                    total += stream.ReadByteArrayValue(direction, ref bytes, valueLength, ReadOptions.a, elementSize);
                    ValueBytes = bytes;

                    // pad to even length
                    if (valueLength != length)
                    {
                        // The pad byte is a space for string VRs other than UI, and zero for all
                        // others.
                        byte pad = (byte)(VRType.isString && VRType != CVRType.VR_UI ? 32 : 0);
                        total += stream.ReadByteValue(direction, ref pad, ReadOptions.a);
                    }

                    // An odd length kept on the Lowest path gets its value buffer extended by one
                    // pad byte.
                    if (direction == Priority2.Lowest && (length & 1u) == 1u)
                    {
                        byte[] padded = ValueBytes;
                        Array.Resize(ref padded, (int)length + 1);
                        ValueBytes = padded;
                        padded[length] = (byte)(VRType.isString && VRType != CVRType.VR_UI ? 32 : 0);
                    }
                }
            }

            Logger.LogAttribute(this, stream, direction, Logger.DumpMode.Footer);
            stream.IsEncapsulated = savedEncapsulated;

            // When reading with keepExplicitness set, IsDeflated keeps any correction made above,
            // so following elements are read the same way.
            if (!keepExplicitness || direction != Priority2.Lowest)
                stream.IsDeflated = savedDeflated;

            stream.IsExplicit = savedExplicit;
            return total;
        }
    }
}
