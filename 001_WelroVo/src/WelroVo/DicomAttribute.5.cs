/*
 * Encodes, decodes or measures one DICOM data element through a codec, with the LogCategory value
 * choosing the pass (a, b, c or d). The tag is transferred first, then the VR is resolved from the
 * stream, from the stored value or from the tag dictionary, then the value length, and finally the
 * value. The value goes to a pixel data source, is skipped, is sent as raw bytes, or is walked as
 * sequence items. Sequences recurse through item datasets and are bounded by the codec depth.
 * Codec flags changed for UN content are put back on the final return.
 */
using System;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		internal uint ReadElement(DicomCodec codec, LogCategory direction, DicomDataSet dataSet)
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

			// The depth is raised once for each sequence level entered further down, so this stops
			// runaway nesting before any bytes are touched.
			if (codec.GetDepth() > DicomGlobal.MaximumNesting)
			{
				throw new DicomException(539);
			}

			// These copies are restored at the end, so VR or endianness switches made for one
			// element do not leak into its siblings.
			bool savedCompressed = codec.isCompressed;
			bool savedEncapsulated = codec.isEncapsulated;
			bool savedBigEndian = codec.isBigEndian;
			uint length = 0u;
			bool fourByteLength = false;
			bool implicitVr = false;

			// Tags (0008,0016) and (0008,0018) are passed over with a zero result while a dataset
			// is supplied and the codec is not yet initialized.
			if (dataSet != null && !codec.isInitialized && Group2 == 0x0008 && (Element2 == 0x0016 || Element2 == 0x0018))
			{
				return 0u;
			}

			try
			{
				bool groupRead;
				length += codec.DispatchUInt16Checked(direction, ref Group2, ReadOptions.a, out groupRead);
				if (!groupRead)
				{
					Group2 = 0;
					Element2 = 0;
					codec.MarkDirty();
					return 0u;
				}
				// While the codec has pending state, only group 2 is accepted; any other group
				// rewinds the two bytes just consumed and reports a cleared tag.
				if (codec.hasPendingState && Group2 != 2)
				{
					codec.ReleaseSlots(ReadOptions.a, 2);
					Group2 = 0;
					Element2 = 0;
					codec.MarkDirty();
					return 0u;
				}
				length += codec.DispatchUInt16(direction, ref Element2, ReadOptions.a);
			}
			catch (DicomException ex)
			{
				// Code 58 is turned into a zero-length cleared tag; every other DicomException
				// propagates.
				if (ex.errorCode == 58)
				{
					Group2 = 0;
					Element2 = 0;
					codec.MarkDirty();
					return 0u;
				}
				throw;
			}

			if (direction == LogCategory.a)
			{
				isEmpty = true;
			}

			if (direction == LogCategory.b || direction == LogCategory.d || direction == LogCategory.c || IsValueLengthAcceptable(codec, 0u, direction))
			{
				Reader = ReadValue(dataSet, codec.transferSyntax);
			}
			else
			{
				Reader = TagDictionary.ResolveEntry(Group2, Element2, dataSet);
			}

			bool undefinedSequenceLength = false;
			// Undefined sequence length comes from the write behaviour, or from items held in
			// anything other than a DicomDataSetCollection.
			if (direction != LogCategory.a && Reader == VrSQ)
			{
				if (codec.writeBehaviours.ImplicitSequenceLength)
				{
					undefinedSequenceLength = true;
				}
				else if (SequenceItems != null)
				{
					undefinedSequenceLength = !(SequenceItems is DicomDataSetCollection);
				}
			}

			bool undefinedItemLength = false;
			if (direction != LogCategory.a && Reader == VrSQ)
			{
				if (codec.writeBehaviours.ImplicitSequenceItemLength)
				{
					undefinedItemLength = true;
				}
				else if (SequenceItems != null)
				{
					undefinedItemLength = !(SequenceItems is DicomDataSetCollection);
				}
			}

			uint valueLength = ValueLength;

			// For passes b and d, the length is measured by a recursive pass c, which returns the
			// whole element size. Subtracting 8 removes tag and short header; e.g. a
			// four-byte-length element of 12 + 20 bytes measures 32, gives 24, and drops to 20
			// further down.
			if ((direction == LogCategory.b || direction == LogCategory.d) && (!codec.isBigEndian || !IsValueLengthAcceptable(codec, 0u, direction)))
			{
				if (undefinedSequenceLength)
				{
					valueLength = uint.MaxValue;
				}
				else
				{
					valueLength = ReadElement(codec, LogCategory.c, dataSet) - 8u;
				}
			}

			// Long values over 65534 under this pair of registry syntaxes are re-typed as UN
			// unless the VR is one of the excluded long forms.
			if ((direction == LogCategory.b || direction == LogCategory.d || direction == LogCategory.c)
				&& ValueLength > 65534u
				&& codec.registry.e == (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian
				&& codec.registry.f == (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian
				&& Reader != VrOB && Reader != VrOD && Reader != VrOF && Reader != VrOW
				&& Reader != VrSQ && Reader != VrUR && Reader != VrUT)
			{
				Reader = ValueRepresentation.Create(VrUN);
			}

			// With isEncapsulated false, or for an item delimiter, no VR is on the wire and the
			// one already resolved is kept.
			if (!codec.isEncapsulated || IsItemDelimiter())
			{
				fourByteLength = HasFourByteLength(Reader);
				implicitVr = true;
			}
			else
			{
				length += codec.TransferPackedTag(direction, ref Reader, ReadOptions.a);
				// If explicit VR little endian yields an invalid VR on read, the two VR bytes are
				// rewound and the codec switches to implicit VR. Clearing savedEncapsulated keeps
				// that switch after the final restore.
				if (direction == LogCategory.a && codec.isFinalized && !DicomUtilities.IsValidVr(Reader)
					&& codec.transferSyntax == (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
				{
					codec.ReleaseSlots(ReadOptions.a, 2);
					codec.f((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					savedEncapsulated = false;
					Reader = TagDictionary.ResolveEntry(Group2, Element2, dataSet);
					implicitVr = true;
				}
				else
				{
					fourByteLength = HasFourByteLength(Reader);
					if (fourByteLength)
					{
						length += codec.TransferUInt16(direction, ref Flags, ReadOptions.a);
						// With the ZeissBug behaviour, a UT whose reserved bytes are nonzero is
						// re-read as a short-length element by rewinding those two bytes.
						if (codec.readBehaviours.ZeissBug && Reader == VrUT && direction == LogCategory.a && Flags > 0)
						{
							Logger.LogDirectional(codec, LogCategory.a, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
							fourByteLength = false;
							codec.ReleaseSlots(ReadOptions.a, 2);
							Flags = 0;
						}
						if ((direction == LogCategory.b || direction == LogCategory.d) && valueLength != uint.MaxValue)
						{
							valueLength -= 4u;
						}
					}
				}
			}

			// Odd defined lengths are rounded up by one, e.g. 7 becomes 8. This always happens on
			// pass a, and on other passes unless AllowOddLengths is set. The undefined marker
			// uint.MaxValue is left alone.
			if ((valueLength & 1u) != 0u && valueLength != uint.MaxValue && (direction == LogCategory.a || !codec.writeBehaviours.AllowOddLengths))
			{
				valueLength++;
			}

			if (IsValueLengthAcceptable(codec, 0u, direction) && direction != LogCategory.a)
			{
				valueLength = pixels.ComputeSyntaxLength(dataSet, codec.transferSyntax);
			}

			if (!codec.isEncapsulated || fourByteLength)
			{
				length += codec.DispatchUInt32(direction, ref valueLength, ReadOptions.a);
			}
			else
			{
				// Short-form lengths hold only 16 bits, so larger values cannot be written here.
				if (direction != LogCategory.a && valueLength > 65535u)
				{
					throw new DicomException(codec, 498, Group2, Element2, valueLength);
				}
				ushort shortLength = (ushort)valueLength;
				length += codec.DispatchUInt16(direction, ref shortLength, ReadOptions.a);
				valueLength = shortLength;
			}

			uint tag = CombineTag((ushort)Group, (ushort)Element);
			// Tags in DicomGlobal.j with a defined nonzero length are consumed in 64 KiB chunks
			// and dropped. For example, 150000 bytes read as 65536, 65536 and 18928. A zero length
			// falls through to normal handling.
			if (direction == LogCategory.a && DicomGlobal.j.Contains((ulong)tag) && valueLength != uint.MaxValue)
			{
				Group2 = 0;
				Element2 = 0;
				if (valueLength > 0u)
				{
					const uint skipChunkSize = 65536u;
					uint remaining = valueLength;
					byte[] skipped = new byte[Math.Min(remaining, skipChunkSize)];
					while (remaining > 0u)
					{
						uint chunk = Math.Min(remaining, skipChunkSize);
						if (skipped == null || skipped.Length < chunk)
						{
							skipped = new byte[chunk];
						}
						codec.TransferByteArray(direction, ref skipped, chunk, ReadOptions.a);
						remaining -= chunk;
					}
					length = valueLength;
					return length;
				}
			}

			if (IsValueLengthAcceptable(codec, valueLength, direction))
			{
				codec.OnDataSetAttached(dataSet);
				// When pixels need not be read and the codec can rewind, the element is abandoned
				// with a cleared tag.
				if (codec.readBehaviours.DontReadPixels && codec.CanRewind())
				{
					Group2 = 0;
					Element2 = 0;
					codec.MarkDirty();
					return 0u;
				}
				if (direction == LogCategory.a)
				{
					// Pass a builds a pixel reader for the stream; other passes ask the existing
					// source for the length under the current transfer syntax.
					pixels = PixelDataSource.CreateReader(codec, valueLength, dataSet);
					pixels.SetSyntaxKind(ValueRepresentation.Parse(VR));
				}
				else
				{
					valueLength = pixels.ComputeSyntaxLength(dataSet, codec.transferSyntax);
				}
				length += pixels.WriteElement(codec, direction, dataSet, valueLength);
				isEmpty = valueLength == 0u;
				if (codec is StoreMessageBase && codec.readBehaviours.IgnoreAfterPixels && codec.GetDepth() == 0)
				{
					codec.MarkDirty();
				}
			}
			else
			{
				hasCachedValue = true;
				// UN content is handled as implicit little endian. An undefined length turns it
				// into SQ, otherwise the dictionary supplies the real VR.
				if (Reader == VrUN)
				{
					implicitVr = true;
					if (!codec.readBehaviours.IgnoreUNImplicitRule || direction != LogCategory.a)
					{
						codec.isCompressed = false;
						codec.isEncapsulated = false;
						codec.isBigEndian = false;
					}
					if (valueLength == uint.MaxValue)
					{
						Reader = ValueRepresentation.Create(VrSQ);
					}
					else
					{
						Reader = TagDictionary.ResolveEntry(Group2, Element2, dataSet);
					}
				}

				// This second rounding follows the AllowOddLengths registry word on pass a rather
				// than the write behaviour.
				if ((valueLength & 1u) != 0u && valueLength != uint.MaxValue
					&& (direction != LogCategory.a || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0))
				{
					valueLength++;
				}

				// unitSize is the width of one value unit handed to TransferByteArrayChecked. Code
				// 20047 also forces the length to zero.
				uint unitSize;
				switch (ValueRepresentation.ToCode(Reader))
				{
				case VrAT:
				case VrOW:
				case VrSS:
				case VrUS:
				case 23090:
					unitSize = 2u;
					break;
				case VrFD:
					unitSize = 8u;
					break;
				case VrFL:
				case VrOF:
				case VrOL:
				case VrSL:
				case VrUL:
					unitSize = 4u;
					break;
				case 20047:
					unitSize = 1u;
					valueLength = 0u;
					break;
				default:
					unitSize = 1u;
					break;
				}

				if (direction == LogCategory.a && valueLength != 0u)
				{
					isEmpty = false;
				}

				// Private (odd-group) sequences of defined length are demoted to UN when
				// IgnorePrivateSequences is set.
				if (direction == LogCategory.a && Reader == VrSQ && Group2 % 2 != 0
					&& codec.readBehaviours.IgnorePrivateSequences && valueLength != uint.MaxValue)
				{
					IsInitialized = false;
					Reader = ValueRepresentation.Create(VrUN);
				}

				// An undefined length can only be walked as items, so any such non-SQ element is
				// promoted to SQ.
				if (valueLength == uint.MaxValue && Reader != VrSQ)
				{
					Logger.LogMessage(null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					Reader = ValueRepresentation.Create(VrSQ);
				}

				bool writeEmpty = direction == LogCategory.a ? isEmpty : (IsNull && Reader == VrSQ);
				if (writeEmpty)
				{
					byte[] empty = DicomUtilities.AllocateBytes(0L);
					length += codec.TransferByteArrayChecked(direction, ref empty, 0u, ReadOptions.a, 1u);
				}
				else
				{
					bool isSequence = ValueRepresentation.ToCode(Reader) == VrSQ;
					if (isSequence)
					{
						Logger.LogElement(this, codec, direction, Logger.ElementDetail.Basic);
						// Depth rises here and falls on both exits below, which keeps the nesting
						// check at the top meaningful.
						codec.SetDepth(codec.GetDepth() + 1);
						if (codec.isBigEndian && direction != LogCategory.a && codec.writeBehaviours.DontCompressIcons)
						{
							codec.isBigEndian = false;
						}

						uint sequenceLength = 0u;
						uint itemLength = 0u;
						bool notSequence = false;
						if (direction == LogCategory.a)
						{
							length += ReadSequence(codec, direction, dataSet, valueLength, implicitVr, out notSequence);
						}
						else if (SequenceItems != null)
						{
							lock (SequenceItems)
							{
								// Each item is written as tag (FFFE,E000) plus its length,
								// measured by a pass c over the item or uint.MaxValue when
								// undefined. The item's elements follow, then an item delimiter
								// (FFFE,E00D) with zero length if the length was undefined.
								foreach (DicomDataSet item in SequenceItems)
								{
									DicomDataSetCollection collection = SequenceItems as DicomDataSetCollection;
									if (collection != null)
									{
										collection.positionByDataSet[item] = codec.totalLength;
									}
									if ((direction == LogCategory.b || direction == LogCategory.d) && !undefinedItemLength)
									{
										itemLength = item.WriteElements(codec, LogCategory.c);
									}
									else
									{
										itemLength = uint.MaxValue;
									}
									sequenceLength += codec.WriteUInt16Value(direction, 0xFFFE, ReadOptions.a);
									sequenceLength += codec.WriteUInt16Value(direction, 0xE000, ReadOptions.a);
									sequenceLength += codec.DispatchUInt32(direction, ref itemLength, ReadOptions.a);
									try
									{
										sequenceLength += item.WriteElements(codec, direction);
									}
									catch (Exception ex)
									{
										// Failures inside private-group items are wrapped with the
										// tag name and, when present, the private creator read
										// from the element's high byte slot.
										if ((Group & 1) == 1)
										{
											string name = Tags;
											if (dataSet[Group, Element >> 8].ExistsWithValue)
											{
												name = name + " (Creator was \"" + dataSet[Group, Element >> 8].ToString() + "\")";
											}
											throw new DicomException(codec, 999, "There was an error writing private sequence " + name + ". This is probably due to a corrupt icon, and this attribute may need to be removed before writing the data.  To automate this fix, consider setting the DiscardBadIcons property of a relevant ReadBehaviours object or set the DiscardBadIcons RegWord value to 1", ex);
										}
										throw;
									}
									if (undefinedItemLength)
									{
										sequenceLength += codec.WriteUInt16Value(direction, 0xFFFE, ReadOptions.a);
										sequenceLength += codec.WriteUInt16Value(direction, 0xE00D, ReadOptions.a);
										sequenceLength += codec.WriteUInt32Value(direction, 0u, ReadOptions.a);
									}
								}
							}
						}

						// ReadSequence may report that the content is not a sequence; it is then
						// transferred as plain bytes, and (0040,A170) is given CS.
						if (notSequence)
						{
							codec.SetDepth(codec.GetDepth() - 1);
							if (Group2 == 0x0040 && Element2 == 0xA170)
							{
								Reader = ValueRepresentation.Create(VrCS);
							}
							isSequence = false;
						}
						else
						{
							// An undefined sequence length is closed by the sequence delimiter
							// (FFFE,E0DD) with zero length.
							if (undefinedSequenceLength)
							{
								sequenceLength += codec.WriteUInt16Value(direction, 0xFFFE, ReadOptions.a);
								sequenceLength += codec.WriteUInt16Value(direction, 0xE0DD, ReadOptions.a);
								sequenceLength += codec.WriteUInt32Value(direction, 0u, ReadOptions.a);
							}
							length += sequenceLength;
							codec.SetDepth(codec.GetDepth() - 1);
							if (direction == LogCategory.a)
							{
								isEmpty = SequenceItems == null || SequenceItems.Count() == 0;
							}
						}
					}

					if (!isSequence)
					{
						// Outside pass a, no more than the stored length is sent and one pad byte
						// fills the gap. For example, stored 7 and rounded 8 send 7 bytes plus a
						// pad.
						uint count = direction == LogCategory.a ? valueLength : Math.Min(valueLength, ValueLength);
						length += codec.TransferByteArrayChecked(direction, ref RawData2, count, ReadOptions.a, unitSize);
						if (count != valueLength)
						{
							// The pad is a space for long-length VRs other than UI, and zero
							// otherwise.
							byte pad = (byte)(Reader.IsLongLength() && Reader != VrUI ? ' ' : 0);
							length += codec.TransferByte(direction, ref pad, ReadOptions.a);
						}
						// An odd length left by pass a gets one pad byte appended in memory, e.g.
						// 5 bytes become a 6-byte array.
						if (direction == LogCategory.a && (valueLength & 1u) == 1u)
						{
							Array.Resize(ref RawData2, (int)valueLength + 1);
							RawData2[(int)valueLength] = (byte)(Reader.IsLongLength() && Reader != VrUI ? ' ' : 0);
						}
					}
				}
			}

			Logger.LogElement(this, codec, direction, Logger.ElementDetail.Full);
			// Restoring here undoes the UN switch to little endian and implicit VR for the
			// elements that follow.
			codec.isCompressed = savedCompressed;
			codec.isEncapsulated = savedEncapsulated;
			codec.isBigEndian = savedBigEndian;
			return length;
		}
	}
}
