/*
 * Reads or writes one DICOM data element through a DataElementCodec, depending on the ScanMode.
 * Default reads from the stream into this attribute; Small and Large emit it; Medium runs as a
 * nested pass whose returned count is used as a length. The one method handles, in order, the tag,
 * then the VR, then a 2- or 4-byte length, then the value. The VR comes from the stream, the data
 * dictionary or ResolveVR, with corrections for implicit/explicit switches inside sequences. The
 * value is handled as pixel data, as a sequence of nested data sets or as a plain byte buffer. On
 * its normal exit it returns the byte count handled and restores the codec's endianness and VR
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	
	public partial class DicomAttribute : IDisposable
	{
		
		/// <summary>
		/// Returns the number of bytes handled for this element, from tag through value.
		/// End-of-data cases and elements that are skipped early return 0.
		/// </summary>
		internal uint HasVrOverride(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, FileLogger logger)
		{
			const ushort VrAT = 0x4154;
			const ushort VrCS = 0x4353;
			const ushort VrFD = 0x4644;
			const ushort VrFL = 0x464C;
			const ushort VrOB = 0x4F42;
			const ushort VrOD = 0x4F44;
			const ushort VrOF = 0x4F46;
			const ushort VrOL = 0x4F4C;
			const ushort VrOW = 0x4F57;
			const ushort VrSL = 0x534C;
			const ushort VrSQ = 0x5351;
			const ushort VrSS = 0x5353;
			const ushort VrUI = 0x5549;
			const ushort VrUL = 0x554C;
			const ushort VrUN = 0x554E;
			const ushort VrUR = 0x5552;
			const ushort VrUS = 0x5553;
			const ushort VrUT = 0x5554;
			const ushort ItemDelimitation = 0xE00D;
			const ushort SequenceDelimitation = 0xE0DD;
			// Largest single read or write of a value (268,435,455 bytes); longer values are split
			// into chunks of at most this size.
			const uint MaxChunkSize = 0x0FFFFFFF;

			ushort reserved = 0;

			// Stops runaway recursion through nested sequences, since each sequence level raises
			// the codec's nesting level before its items are processed.
			if (codec.GetNestingLevel() > DicomGlobal.MaximumNesting)
			{
				throw new DicomException(539);
			}

			// The sequence handling and VR corrections below may change these codec flags for this
			// element and its children, so they are saved here and put back at the end.
			bool wasBigEndian = codec.isBigEndian;
			bool wasEncapsulated = codec.isEncapsulated;
			bool wasExplicitVr = codec.isExplicitVr;
			int headerOffset = 0;
			int lengthOffset = 0;
			uint total = 0u;
			bool longLength = false;
			bool vrCorrected = false;

			// These two elements are dropped with a count of 0 while the codec is not yet ready,
			// before any byte is processed.
			if (dataSet != null && !codec.isReady && _Group == 8 && (_Element == 22 || _Element == 24))
			{
				return 0u;
			}

			try
			{
				// The group is read first in its own try: any failure there is treated as the end
				// of the data, so the tag is cleared, the codec is marked complete and 0 is
				// returned.
				try
				{
					total += codec.WriteArray(mode, HeaderWords, ref headerOffset, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
				}
				catch
				{
					_Group = 0;
					_Element = 0;
					codec.MarkComplete();
					return 0u;
				}
				// Once the codec is flagged dirty, any group other than 2 ends the element: the
				// two group bytes are stepped back, the codec is marked complete and nothing is
				// counted.
				if (codec.isDirty && _Group != 2)
				{
					codec.SkipSegments(TagKind.Default2, 2);
					_Group = 0;
					_Element = 0;
					codec.MarkComplete();
					return 0u;
				}
				total += codec.WriteArray(mode, HeaderWords, ref headerOffset, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
			}
			catch (DicomException ex)
			{
				// Error code 58 from the tag read is handled like the end of the data; every other
				// error propagates.
				if (ex.Code == 58)
				{
					_Group = 0;
					_Element = 0;
					codec.MarkComplete();
					return 0u;
				}
				throw;
			}

			// In read mode IsDirty starts true and is cleared further down only once a non-empty
			// value is seen, so it later decides whether the value is skipped.
			if (mode == ScanMode.Default)
			{
				IsDirty = true;
			}

			// Write modes and values ValidateValue accepts at length 0 take their VR from
			// ResolveVR; other reads start from the dictionary VR, which the stream may override
			// below.
			if (mode == ScanMode.Small || mode == ScanMode.Large || mode == ScanMode.Medium || ValidateValue(codec, 0u, mode))
			{
				VRType = ResolveVR(dataSet, codec.transferSyntaxUid);
			}
			else
			{
				VRType = CDataDict.FindVR(_Group, _Element, dataSet);
			}

			// A sequence, and each of its items, is written with undefined length when the write
			// behaviours ask for it or when the sequence is not a DicomDataSetCollection.
			bool undefinedSequenceLength = mode != ScanMode.Default && VRType == VrSQ
				&& (codec.GetWriteBehaviours().ImplicitSequenceLength || !(sequence is DicomDataSetCollection));
			bool undefinedItemLength = mode != ScanMode.Default && VRType == VrSQ
				&& (codec.GetWriteBehaviours().ImplicitSequenceItemLength || !(sequence is DicomDataSetCollection));
			_WriteLength = DataLength;

			// In Small and Large modes the length must be known before the header is written. An
			// undefined-length sequence uses uint.MaxValue; otherwise a Medium pass measures the
			// whole element and 8 header bytes are subtracted. Example: a Medium count of 120
			// gives 112, and a long-VR header later removes 4 more, leaving 108.
			if ((mode == ScanMode.Small || mode == ScanMode.Large) && (!codec.isExplicitVr || !ValidateValue(codec, 0u, mode)))
			{
				if (undefinedSequenceLength)
				{
					_WriteLength = uint.MaxValue;
				}
				else
				{
					_WriteLength = HasVrOverride(codec, ScanMode.Medium, dataSet, logger) - 8u;
				}
			}

			// BitsAllocated defaults to 8 when the data set has no value for it, so the OB-to-OW
			// switch below then does not apply.
			int bitsAllocated = dataSet[WelroVo.Enums.Keyword.BitsAllocated].ExistsWithValue ? dataSet.BitsAllocated : 8;

			// With more than 8 bits allocated and a native transfer syntax, this element is
			// written as OW instead of OB.
			if (mode == ScanMode.Small && VRType == VrOB && bitsAllocated > 8 && _Group == 32736 && Element == 16 && !DicomHelpers.IsNonNativeSyntax(codec.transferSyntaxUid))
			{
				VRType = (CVRType)VrOW;
			}

			// When converting from Implicit VR Little Endian to another syntax, a value over 65534
			// bytes is written as UN unless its VR is one listed. Otherwise its 2-byte length
			// would hit the 65535 limit checked below.
			if ((mode == ScanMode.Small || mode == ScanMode.Large || mode == ScanMode.Medium)
				&& DataLength > 65534u
				&& codec.writer.SourceTransferSyntax == (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian
				&& DicomHelpers.IsNotImplicitLittleEndian(codec.writer.TargetTransferSyntax)
				&& VRType != VrOB && VRType != VrOD && VRType != VrOF && VRType != VrOW
				&& VRType != VrSQ && VRType != VrUR && VRType != VrUT)
			{
				VRType = (CVRType)VrUN;
			}

			// While reading inside a sequence with no VR taken from the stream, the next two bytes
			// are peeked. If they form a valid VR code, the item is taken as explicit and the
			// codec switches mode.
			if (mode == ScanMode.Default && codec.GetNestingLevel() > 0 && !codec.isEncapsulated)
			{
				codec.WriteArray(mode, HeaderWords, ref headerOffset, 2u, TagKind.Default2, 2u);
				codec.SkipSegments(TagKind.Default2, 2);
				headerOffset -= 2;
				CVRType peekedVr = (CVRType)VR2;
				if (DicomHelpers.IsValidVrCode(peekedVr))
				{
					Logger.LogDirectional(codec, ScanMode.Default, LogLevel.L_WARN, "Possible change of explicitness in implicit sequence item(s) - trying to correct");
					if (logger != null)
					{
						logger.LogDirection(codec, ScanMode.Default, LogLevel.L_WARN, "Possible change of explicitness in implicit sequence item(s) - trying to correct");
					}
					codec.isEncapsulated = true;
				}
			}

			// With no VR in the stream, or for an item delimiter, the chosen VR alone decides
			// whether the length field is 4 bytes. vrCorrected lets a read keep the codec's
			// current isEncapsulated flag at the end.
			if (!codec.isEncapsulated || IsItemDelimiter())
			{
				longLength = ValidateVr(VRType);
				vrCorrected = true;
			}
			else
			{
				// With OverwriteWithCorrectVR, the VR written comes from LookupVR, and VR2 is then
				// reset to the attribute's own VR.
				if (mode != ScanMode.Default && codec.GetWriteBehaviours().OverwriteWithCorrectVR && Keyword != null)
				{
					VR2 = (ushort)LookupVR(dataSet, codec.transferSyntaxUid);
					total += codec.WriteArray(mode, HeaderWords, ref headerOffset, 2u, TagKind.Default2, 2u);
					VR2 = (ushort)VRType;
				}
				else
				{
					// VR2 is written from VRType; in read mode the same call fills VR2 from the
					// stream, so VRType is taken back from it.
					VR2 = (ushort)VRType;
					total += codec.WriteArray(mode, HeaderWords, ref headerOffset, 2u, TagKind.Default2, 2u);
					VRType = (CVRType)VR2;
				}

				// A nested element whose stream VR is not valid means the item is really implicit.
				// The two bytes are stepped back, the codec flag is flipped and the dictionary VR
				// is used.
				if (mode == ScanMode.Default && codec.GetNestingLevel() > 0 && !DicomHelpers.IsValidVrCode((CVRType)VR2))
				{
					codec.SkipSegments(TagKind.Default2, 2);
					codec.isEncapsulated = !codec.isEncapsulated;
					VRType = CDataDict.FindVR(_Group, _Element, dataSet);
					vrCorrected = true;
					Logger.LogDirectional(codec, ScanMode.Default, LogLevel.L_WARN, "Possible change of explicitness in explicit sequence item(s) - trying to correct");
					if (logger != null)
					{
						logger.LogDirection(codec, ScanMode.Default, LogLevel.L_WARN, "Possible change of explicitness in explicit sequence item(s) - trying to correct");
					}
				}

				// An invalid VR under Explicit VR Little Endian switches the codec to Implicit VR
				// Little Endian. wasEncapsulated is cleared so the restore at the end does not
				// turn explicit mode back on.
				if (mode == ScanMode.Default && codec.isLoaded && !DicomHelpers.IsValidVrCode(VRType)
					&& codec.transferSyntaxUid == (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
				{
					codec.SkipSegments(TagKind.Default2, 2);
					codec.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					wasEncapsulated = false;
					VRType = CDataDict.FindVR(_Group, _Element, dataSet);
					vrCorrected = true;
				}
				else if (DicomHelpers.IsValidVrCode((CVRType)VR2))
				{
					// A long VR carries two reserved bytes before a 4-byte length, so its header
					// is 4 bytes larger than the 8 subtracted above.
					longLength = ValidateVr(VRType);
					if (longLength)
					{
						total += codec.WriteItem<ushort>(mode, ref reserved, TagKind.Default2, 0u);
						// When the matching read behaviour is set, a UT element whose reserved
						// bytes are zero is read with a 2-byte length instead.
						if (codec.GetReadBehaviours().ZeissBug && VRType == VrUT && mode == ScanMode.Default && reserved == 0)
						{
							Logger.LogDirectional(codec, ScanMode.Default, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
							if (logger != null)
							{
								logger.LogDirection(codec, ScanMode.Default, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
							}
							longLength = false;
						}
						if ((mode == ScanMode.Small || mode == ScanMode.Large) && _WriteLength != uint.MaxValue)
						{
							_WriteLength -= 4u;
						}
					}
				}
			}

			// Odd lengths are rounded up to even when reading, and when writing unless
			// AllowOddLengths is set; for example, 7 becomes 8.
			if ((_WriteLength & 1u) > 0u)
			{
				if (mode == ScanMode.Default)
				{
					_WriteLength++;
				}
				else if (!codec.GetWriteBehaviours().AllowOddLengths)
				{
					_WriteLength++;
				}
			}

			// Write modes take the length of a pixel-type value from the pixel reader instead.
			if (ValidateValue(codec, 0u, mode) && mode != ScanMode.Default)
			{
				_WriteLength = pixels.GetFrameOffset(dataSet, codec.transferSyntaxUid);
			}

			// A 4-byte length is used for implicit VR or a long VR. Otherwise the length takes 2
			// bytes, so when writing it cannot exceed 65535.
			if (!codec.isEncapsulated | longLength)
			{
				total += codec.WriteArray(mode, Lengths, ref lengthOffset, 4u, TagKind.Default2, codec.isBigEndian ? 4u : 0u);
			}
			else
			{
				if (mode != ScanMode.Default && _WriteLength > 65535u)
				{
					throw new DicomException(codec, 498, _Group, _Element, _WriteLength);
				}
				_WriteLength = (ushort)_WriteLength;
				total += codec.WriteArray(mode, Lengths, ref lengthOffset, 2u, TagKind.Default2, codec.isBigEndian ? 2u : 0u);
			}

			uint tag = MakeTag(_Group, _Element);

			// When reading a non-meta data set, some attributes are consumed and dropped: those in
			// the ignored lists, and odd-group ones not on the allow list when
			// IgnoreAllPrivateAttributes is set. Undefined-length values are never dropped here.
			if (!dataSet.IsMeta && mode == ScanMode.Default && !codec.GetReadBehaviours().ReadAndDiscardPrivateAttributes)
			{
				bool discard = (DicomGlobal.IgnoredAttributes.Contains(tag) || DicomGlobal.IgnoredAttributeGroups.Contains(_Group))
					&& _WriteLength != uint.MaxValue;
				if (!discard)
				{
					discard = codec.GetReadBehaviours().IgnoreAllPrivateAttributes && _Group % 2 == 1
						&& _WriteLength != uint.MaxValue
						&& !codec.GetReadBehaviours().PrivateAttributesToRead.Contains(tag);
				}
				if (discard)
				{
					_Group = 0;
					_Element = 0;
					// The value is read in chunks of at most MaxChunkSize through one rented
					// buffer. Example: 300,000,000 bytes gives 2 chunks, of 268,435,455 and then
					// 31,564,545 bytes.
					if (_WriteLength > 0u)
					{
						uint chunkSize = MaxChunkSize;
						long chunkCount = _WriteLength / chunkSize + (_WriteLength % chunkSize != 0u ? 1 : 0);
						byte[] buffer = DicomHelpers.RentBytes(Math.Min(chunkSize, _WriteLength));
						for (int chunk = 0; chunk < chunkCount; chunk++)
						{
							if (chunk == chunkCount - 1L)
							{
								chunkSize = _WriteLength % chunkSize;
							}
							int offset = 0;
							codec.WriteArray(mode, buffer, ref offset, chunkSize, TagKind.Default2, 0u);
							total += _WriteLength;
						}
						DicomHelpers.ReturnArray<byte>(buffer);
						return total;
					}
				}
			}

			// Values that ValidateValue accepts at their length go to the pixel reader held in
			// pixels.
			if (ValidateValue(codec, _WriteLength, mode))
			{
				codec.ReadDataSet(dataSet);
				// With DontReadPixels on a stream source, the bytes are skipped instead of stored;
				// for an undefined length, the fragment stream is measured instead.
				if (codec.GetReadBehaviours().DontReadPixels && codec is StreamSourceEntry)
				{
					_Group = 0;
					_Element = 0;
					if (_WriteLength > 0u && _WriteLength != uint.MaxValue)
					{
						codec.offset = codec.bytesRead;
						uint chunkSize = MaxChunkSize;
						long chunkCount = _WriteLength / chunkSize + (_WriteLength % chunkSize != 0u ? 1 : 0);
						byte[] buffer = DicomHelpers.CreateByteArray(Math.Min(chunkSize, _WriteLength));
						for (int chunk = 0; chunk < chunkCount; chunk++)
						{
							if (chunk == chunkCount - 1L)
							{
								chunkSize = _WriteLength % chunkSize;
							}
							int offset = 0;
							codec.WriteArray(mode, buffer, ref offset, chunkSize, TagKind.Default2, 0u);
							total += _WriteLength;
						}
						return total;
					}
					if (_WriteLength == uint.MaxValue)
					{
						FragmentedFrames frames = PixelDataProvider.CreateReader(codec, _WriteLength, dataSet) as FragmentedFrames;
						if (frames != null)
						{
							total += frames.ComputeStreamLength(codec as StreamSourceEntry, mode, dataSet);
							return total;
						}
					}
					if (codec is DicomReaderBase && codec.GetReadBehaviours().IgnoreAfterPixels && codec.GetNestingLevel() == 0)
					{
						codec.MarkComplete();
					}
				}

				// Reading creates a new pixel reader for this value, while writing reuses the
				// existing one and asks it for the frame length.
				if (mode == ScanMode.Default)
				{
					pixels = PixelDataProvider.CreateReader(codec, _WriteLength, dataSet);
					if (!codec.isExplicitVr && pixels is FragmentedFrames)
					{
						pixels.isCached = true;
					}
					pixels.SetCvrType((CVRType)VR);
				}
				else
				{
					_WriteLength = pixels.GetFrameOffset(dataSet, codec.transferSyntaxUid);
				}
				total += pixels.ReadFrame(codec, mode, dataSet, _WriteLength);
				IsDirty = false;

				// IgnoreAfterPixels stops a top-level read right after this value.
				if (codec is DicomReaderBase && codec.GetReadBehaviours().IgnoreAfterPixels && codec.GetNestingLevel() == 0)
				{
					codec.MarkComplete();
				}
			}
			else
			{
				isDirty = true;

				// A UN value is retyped as a sequence if its length is undefined, otherwise with
				// its dictionary VR. When writing inside a sequence, the codec is switched to
				// little-endian implicit, which the restore at the end undoes.
				if (VRType == VrUN)
				{
					vrCorrected = true;
					if (mode != ScanMode.Default && codec.GetNestingLevel() > 0)
					{
						codec.isBigEndian = false;
						codec.isEncapsulated = false;
						codec.isExplicitVr = false;
					}
					if (_WriteLength == uint.MaxValue)
					{
						VRType = (CVRType)VrSQ;
					}
					else
					{
						VRType = CDataDict.FindVR(_Group, _Element, dataSet);
					}
				}

				// Odd definite lengths are padded again for writes. For reads they are padded only
				// when the AllowOddLengths registry word is 0; it defaults to 1.
				if ((_WriteLength & 1u) > 0u && _WriteLength != uint.MaxValue
					&& (mode != ScanMode.Default || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0))
				{
					_WriteLength++;
				}

				// swapSize is the unit width passed to the codec for byte swapping when it is
				// big-endian. FD values swap 8 bytes at a time, for example, while the default is
				// 1.
				uint swapSize;
				switch ((ushort)VRType)
				{
					case VrFD:
						swapSize = 8u;
						break;
					case VrFL:
					case VrOF:
					case VrOL:
					case VrSL:
					case VrUL:
						swapSize = 4u;
						break;
					case VrAT:
					case VrOW:
					case VrSS:
					case VrUS:
					case 0x5A32:
						swapSize = 2u;
						break;
					case 0x4E4F:
						swapSize = 1u;
						_WriteLength = 0u;
						break;
					default:
						swapSize = 1u;
						break;
				}

				// A non-empty value clears IsDirty so it is read below; an empty one keeps it set
				// and is skipped.
				if (mode == ScanMode.Default && _WriteLength != 0u)
				{
					IsDirty = false;
				}

				// When IgnorePrivateSequences is set, definite-length odd-group sequences not on
				// the allow list get CoreEncoding set to false.
				if (mode == ScanMode.Default && VRType == VrSQ && _Group % 2 == 1
					&& codec.GetReadBehaviours().IgnorePrivateSequences
					&& _WriteLength != uint.MaxValue
					&& !codec.GetReadBehaviours().PrivateAttributesToRead.Contains(tag))
				{
					CoreEncoding = false;
				}

				// An undefined length is kept only for a sequence here, so any other VR is forced
				// to SQ.
				if (_WriteLength == uint.MaxValue && VRType != VrSQ)
				{
					Logger.LogMessage(null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					if (logger != null)
					{
						logger.LogMessage(null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					}
					VRType = (CVRType)VrSQ;
				}

				// In read mode IsDirty decides skipping. When writing, a null value is skipped
				// unless it is a sequence, which is still written with no items.
				bool skipValue = mode == ScanMode.Default ? IsDirty : IsNull && VRType != VrSQ;
				if (!skipValue)
				{
					bool readAsValue = true;
					if (VRType == VrSQ)
					{
						Logger.LogElement(this, codec, mode, Logger.LineStyle.Plain);
						if (logger != null)
						{
							logger.LogElement(this, codec, mode, FileLogger.LogPhase.Begin);
						}
						// The nesting level is raised for the items and lowered once they are done
						// or the value proves not to be a sequence. The transfer syntax is
						// restored after the items.
						codec.SetNestingLevel(codec.GetNestingLevel() + 1);
						string sequenceTransferSyntax = codec.transferSyntaxUid;

						// In these write cases the items are written with isExplicitVr off under
						// the Explicit VR Little Endian UID.
						if (codec.isExplicitVr && mode != ScanMode.Default
							&& (codec.GetWriteBehaviours().DontCompressIcons
								|| DicomHelpers.IsMpeg2Syntax(codec.transferSyntaxUid)
								|| DicomHelpers.IsMpeg4Syntax(codec.transferSyntaxUid)))
						{
							codec.isExplicitVr = false;
							codec.transferSyntaxUid = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
						}

						uint sequenceBytes = 0u;
						uint itemLength = 0u;

						if (mode == ScanMode.Default)
						{
							// Groups above 2 on a stream source whose GetBlockSize is true are
							// read with ReadValue2, and are never reread as plain bytes.
							StreamSourceEntry streamEntry = Group > 2 ? codec as StreamSourceEntry : null;
							if (streamEntry != null && streamEntry.GetBlockSize())
							{
								total += ReadValue2(codec, mode, dataSet, _WriteLength, vrCorrected, out bool readFailed, logger);
							}
							else
							{
								// ReadValue reports through notSequence that the data is not a
								// sequence; the code then falls back to a plain value read and
								// lowers the nesting level again.
								total += ReadValue(codec, mode, dataSet, _WriteLength, vrCorrected, out bool notSequence, logger);
								codec.isEncapsulated = wasEncapsulated;
								if (notSequence)
								{
									readAsValue = true;
									codec.SetNestingLevel(codec.GetNestingLevel() - 1);
									if (_Group == 64 && _Element == 41328)
									{
										VRType = (CVRType)VrCS;
									}
								}
								else
								{
									readAsValue = false;
								}
							}
							if (streamEntry != null && streamEntry.GetBlockSize())
							{
								readAsValue = false;
							}
						}
						else
						{
							readAsValue = false;
							if (sequence != null)
							{
								IEnumerable<DicomDataSet> items = sequence;
								bool lockTaken = false;
								try
								{
									// The sequence object is held under Monitor while its items
									// are written; lockTaken makes the release happen only if the
									// lock was taken.
									Monitor.Enter(items, ref lockTaken);
									using (IEnumerator<DicomDataSet> enumerator = sequence.GetEnumerator())
									{
										while (enumerator.MoveNext())
										{
											DicomDataSet item = enumerator.Current;
											// Records, keyed by item, the output position where
											// each item starts.
											if (sequence is DicomDataSetCollection)
											{
												(sequence as DicomDataSetCollection).DataSetKeys[item] = codec.bytesWritten;
											}
											// A definite item length is measured with a Medium
											// pass before the item is written; otherwise
											// uint.MaxValue marks it undefined and a delimitation
											// follows the item.
											if ((mode == ScanMode.Small || mode == ScanMode.Large) && !undefinedItemLength)
											{
												itemLength = item.WriteDataSet(codec, ScanMode.Medium, logger);
											}
											else
											{
												itemLength = uint.MaxValue;
											}
											sequenceBytes += codec.WriteUInt32(mode, ref itemLength);
											try
											{
												sequenceBytes += item.WriteDataSet(codec, mode, logger);
											}
											catch (Exception ex)
											{
												// A failure inside an item is rethrown with this
												// element's tag. If the element at element>>8 in the
												// same group has a value, it is appended, labelled
												// as the creator.
												string text = Tags;
												if (dataSet[_Group, _Element >> 8].ExistsWithValue)
												{
													text = text + " (Creator was \"" + dataSet[_Group, _Element >> 8]?.ToString() + "\")";
												}
												throw new DicomException(codec, 712, text, ex);
											}
											if (undefinedItemLength)
											{
												sequenceBytes += codec.WriteUInt16(mode, ItemDelimitation);
											}
										}
									}
								}
								finally
								{
									if (lockTaken)
									{
										Monitor.Exit(items);
									}
								}
							}
						}

						if (!readAsValue)
						{
							if (undefinedSequenceLength)
							{
								sequenceBytes += codec.WriteUInt16(mode, SequenceDelimitation);
							}
							total += sequenceBytes;
							codec.SetNestingLevel(codec.GetNestingLevel() - 1);
							codec.transferSyntaxUid = sequenceTransferSyntax;
						}
					}

					if (readAsValue)
					{
						// Writing never emits more than DataLength bytes. If DataLength is 7 and
						// the length was padded to 8, seven bytes are written and one pad byte
						// follows.
						uint valueLength = mode == ScanMode.Default ? _WriteLength : Math.Min(_WriteLength, DataLength);
						int valueOffset = 0;

						// Values over MaxChunkSize use a chunked ValueBuffer. It is created and
						// stored when reading, and taken from storedValue when writing.
						if (valueLength > MaxChunkSize)
						{
							ValueBuffer buffer;
							if (mode == ScanMode.Default)
							{
								buffer = new ValueBuffer(valueLength, DicomGlobal.BufferSize);
								storedValue = buffer;
							}
							else
							{
								buffer = storedValue as ValueBuffer;
							}
							byte[][] chunks = buffer.GetChunks();
							for (int chunk = 0; chunk < buffer.ChunkCount(); chunk++)
							{
								byte[] chunkBytes = chunks[chunk];
								valueOffset = 0;
								total += codec.WriteArray(mode, chunkBytes, ref valueOffset, (uint)chunkBytes.Length, TagKind.Default2, codec.isBigEndian ? swapSize : 0u);
							}
						}
						else
						{
							if (data == null)
							{
								data = DicomHelpers.CreateByteArray(valueLength);
							}
							total += codec.WriteArray(mode, data, ref valueOffset, valueLength, TagKind.Default2, codec.isBigEndian ? swapSize : 0u);
						}

						if (valueLength != _WriteLength)
						{
							// The pad byte is a space for string VRs other than UI, and zero for
							// every other VR.
							byte padding = (byte)(VRType.IsString && VRType != VrUI ? 32 : 0);
							total += codec.WriteByte(mode, ref padding, TagKind.Default2);
						}

						// If a read left an odd length, the buffer grows by one and takes the same
						// pad byte, so the stored value is even.
						if (mode == ScanMode.Default && (_WriteLength & 1u) == 1u)
						{
							byte[] resized = data;
							Array.Resize(ref resized, (int)_WriteLength + 1);
							data = resized;
							data[(int)_WriteLength] = (byte)(!VRType.IsString || VRType == VrUI ? 0 : 32);
						}
					}
				}
			}

			Logger.LogElement(this, codec, mode, Logger.LineStyle.Boxed);
			if (logger != null)
			{
				logger.LogElement(this, codec, mode, FileLogger.LogPhase.Separator);
			}
			// Endianness and the explicit-VR flag are restored here. A correction to
			// isEncapsulated made while reading is kept, so later elements are read the same way.
			codec.isBigEndian = wasBigEndian;
			if (!vrCorrected || mode != ScanMode.Default)
			{
				codec.isEncapsulated = wasEncapsulated;
			}
			codec.isExplicitVr = wasExplicitVr;
			return total;
		}
	}
}
