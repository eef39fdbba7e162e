/*
 * Handles one DICOM data element in both directions: in Phase.First it parses the tag, VR, length
 * and value from the codec, and in the later phases it emits them through the same dispatch calls.
 * The Second and Last phases first run the method again in Phase.Third and derive the value length
 * from the size it returns. Pixel data goes to a pixel decoder, sequences recurse into each item's
 * WriteAttributes or into ReadSequence, and other values move as raw bytes. The codec's fragment,
 * offset-table and explicit-length flags are saved at entry and put back on the normal exit path.
 */
using System;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo {
    public partial class DicomAttribute {
		/// <summary>
		/// Returns the number of bytes the element takes, header included, or 0 when reading stops.
		/// </summary>
		internal uint ReadAttribute(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet) {
			const ushort VrSQ = 0x5351;
			const ushort VrUN = 0x554E;
			const ushort VrUT = 0x5554;
			const ushort VrUI = 0x5549;
			const ushort VrCS = 0x4353;

			ushort reserved = 0;
			// The codec's stream offset serves as a nesting depth here: it is raised before a
			// sequence body and lowered after it.
			if (codec.GetStreamOffset() > DicomGlobal.MaximumNesting) throw new DicomException(539); // nesting too deep

			// The UN handling further down clears these flags, so they are kept here and restored
			// before the final return.
			bool savedUsesFragments = codec.UsesFragments;
			bool savedHasOffsetTable = codec.HasOffsetTable;
			bool savedIsExplicitLength = codec.IsExplicitLength;
			uint size = 0;
			bool longLength = false;
			bool implicitVr = false;

			if (dataSet != null && !codec.IsInitialized && GroupNumber == 8 && (ElementNumber == 22 || ElementNumber == 24))
				return 0;

			try {
				bool ok;
				size += codec.ReadUInt16Dispatch(phase, ref GroupNumber, TagKind.Default2, out ok);
				if (!ok) {
					GroupNumber = 0;
					ElementNumber = 0;
					codec.MarkComplete();
					return 0;
				}
				// A read-only codec accepts only group 2 elements. Any other group hands its two
				// group bytes back to the codec and ends reading.
				if (codec.IsReadOnly && GroupNumber != 2) {
					codec.ReleaseSegments(TagKind.Default2, 2);
					GroupNumber = 0;
					ElementNumber = 0;
					codec.MarkComplete();
					return 0;
				}
				size += codec.ReadUInt16DispatchPlain(phase, ref ElementNumber, TagKind.Default2);
			}
			catch (DicomException ex) {
				// Exception code 58 during the tag read ends the stream quietly instead of
				// propagating.
				if (ex.Code == 58) {
					GroupNumber = 0;
					ElementNumber = 0;
					codec.MarkComplete();
					return 0;
				}
				throw;
			}

			if (phase == Phase.First)
				HasNoValue = true;

			// When writing, and for pixel data, the VR is chosen for the target syntax. Otherwise
			// the dictionary gives a first guess, which an explicit VR read below replaces.
			if (phase == Phase.Second || phase == Phase.Last || phase == Phase.Third || IsPixelDataValid(codec, 0u, phase))
				ValueRepresentation = ResolveVr(dataSet, codec.TransferSyntax);
			else
				ValueRepresentation = CDataDict.FindVR(GroupNumber, ElementNumber, dataSet);

			// A sequence gets undefined length when the write behaviour asks for it, or when its
			// content is not a DicomDataSetCollection.
			bool undefinedSequenceLength = phase != Phase.First && ValueRepresentation == VrSQ
				&& (codec.GetWriteBehaviours().ImplicitSequenceLength || !(sequence is DicomDataSetCollection));
			bool undefinedItemLength = phase != Phase.First && ValueRepresentation == VrSQ
				&& (codec.GetWriteBehaviours().ImplicitSequenceItemLength || !(sequence is DicomDataSetCollection));
			uint length = ByteLength;

			// The Phase.Third size includes the 8 bytes of tag plus short VR/length header. For
			// example, a 10-byte explicit OB measures 4+2+2+4+10 = 22, so 22-8 = 14, and the
			// long-length branch removes 4 more to get 10.
			if ((phase == Phase.Second || phase == Phase.Last) && !(codec.IsExplicitLength && IsPixelDataValid(codec, 0u, phase))) {
				if (undefinedSequenceLength)
					length = uint.MaxValue;
				else
					length = ReadAttribute(codec, Phase.Third, dataSet) - 8u;
			}

			// When converting implicit to explicit little endian, a value over 65534 bytes cannot
			// use a 16-bit length field. Any VR other than the listed long-length ones is
			// therefore re-labelled UN.
			if ((phase == Phase.Second || phase == Phase.Last || phase == Phase.Third) && ByteLength > 65534u
				&& codec.ValueBuffer.SourceTransferSyntax == DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian
				&& codec.ValueBuffer.TargetTransferSyntax == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian
				&& ValueRepresentation != (ushort)0x4F42 // OB
				&& ValueRepresentation != (ushort)0x4F44 // OD
				&& ValueRepresentation != (ushort)0x4F46 // OF
				&& ValueRepresentation != (ushort)0x4F57 // OW
				&& ValueRepresentation != VrSQ
				&& ValueRepresentation != (ushort)0x5552 // UR
				&& ValueRepresentation != VrUT) {
				ValueRepresentation = (CVRType)VrUN;
			}

			// Implicit VR streams and item tags have no VR bytes, so the length width comes from
			// the VR alone.
			if (!codec.HasOffsetTable || IsItemTag()) {
				longLength = UsesLongLength(ValueRepresentation);
				implicitVr = true;
			}
			else {
				CVRType readVr = ValueRepresentation;
				size += codec.ReadVrCode(phase, ref readVr, TagKind.Default2);
				ValueRepresentation = readVr;
				// If the two VR bytes are not letters in an explicit little endian stream, they
				// are returned to the codec. The stream is then read as implicit VR with a
				// dictionary VR.
				if (phase == Phase.First && codec.IsCompressed && !ImageUtilities.IsAlphaCode(ValueRepresentation)
					&& codec.TransferSyntax == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian) {
					codec.ReleaseSegments(TagKind.Default2, 2);
					codec.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					savedHasOffsetTable = false;
					ValueRepresentation = CDataDict.FindVR(GroupNumber, ElementNumber, dataSet);
					implicitVr = true;
				}
				else {
					longLength = UsesLongLength(ValueRepresentation);
					if (longLength) {
						size += codec.ReadUInt16Value(phase, ref reserved, TagKind.Default2);
						// When this read behaviour is on and a UT element has non-zero reserved
						// bytes, those two bytes are treated as the start of a short length
						// instead.
						if (codec.GetReadBehaviours().ZeissBug && ValueRepresentation == VrUT && phase == Phase.First && reserved > 0) {
							Logger.LogDirection((Loggable)codec, Phase.First, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
							longLength = false;
							codec.ReleaseSegments(TagKind.Default2, 2);
							reserved = 0;
						}
						if ((phase == Phase.Second || phase == Phase.Last) && length != uint.MaxValue)
							length -= 4u;
					}
				}
			}

			// Odd lengths are rounded up to even unless the write behaviour allows odd lengths.
			if ((length & 1u) != 0 && (phase == Phase.First || !codec.GetWriteBehaviours().AllowOddLengths))
				length++;

			if (IsPixelDataValid(codec, 0u, phase) && phase != Phase.First)
				length = pixels.GetStoredLength(dataSet, codec.TransferSyntax);

			if (!codec.HasOffsetTable | longLength) {
				size += codec.ReadUInt32Dispatch(phase, ref length, TagKind.Default2);
			}
			else {
				// A short explicit length field holds at most 65535, so larger values cannot be
				// written.
				if (phase != Phase.First && length > 65535u)
					throw new DicomException(codec, 498, GroupNumber, ElementNumber, length);
				ushort shortLength = (ushort)length;
				size += codec.ReadUInt16DispatchPlain(phase, ref shortLength, TagKind.Default2);
				length = shortLength;
			}

			uint tag = MakeTag((ushort)Group, (ushort)Element);
			// Ignored tags with a defined length are consumed in 64 KiB chunks so that no buffer
			// grows past that size. Their group and element are zeroed.
			if (phase == Phase.First && DicomGlobal.ignoredAttributes.Contains((ulong)tag) && length != uint.MaxValue) {
				GroupNumber = 0;
				ElementNumber = 0;
				if (length > 0u) {
					const uint skipChunk = 65536u;
					uint remaining = length;
					byte[] skipped = new byte[(int)Math.Min(remaining, skipChunk)];
					while (remaining > 0u) {
						uint chunk = Math.Min(remaining, skipChunk);
						codec.ReadByteArrayValue(phase, ref skipped, chunk, TagKind.Default2);
						remaining -= chunk;
					}
					size += length;
					return size;
				}
			}

			if (IsPixelDataValid(codec, length, phase)) {
				codec.OnDataSetAttached(dataSet);
				// When pixels are not to be read, reading stops at the pixel data element.
				if (codec.GetReadBehaviours().DontReadPixels && codec.ShouldOmitBot()) {
					GroupNumber = 0;
					ElementNumber = 0;
					codec.MarkComplete();
					return 0u;
				}
				if (phase == Phase.First) {
					pixels = PixelDataDecoder.Create(codec, length, dataSet);
					if (!codec.IsExplicitLength && pixels is PixelDataCodec)
						pixels.isLoaded = true;
					pixels.SetVr((CVRType)VR);
				}
				else {
					length = pixels.GetStoredLength(dataSet, codec.TransferSyntax);
				}
				size += pixels.GetEncodedLength(codec, phase, dataSet, length);
				HasNoValue = false;
				// At top-level depth, a Part 10 reader with IgnoreAfterPixels stops after the
				// pixel data.
				if (codec is Part10Reader && codec.GetReadBehaviours().IgnoreAfterPixels && codec.GetStreamOffset() == 0)
					codec.MarkComplete();
			}
			else {
				isDeferredPixel = true;
				// UN values are parsed by implicit VR rules: the codec flags are cleared unless
				// IgnoreUNImplicitRule applies during reading. An undefined length makes the
				// element a sequence.
				if (ValueRepresentation == VrUN) {
					implicitVr = true;
					if (!codec.GetReadBehaviours().IgnoreUNImplicitRule || phase != Phase.First) {
						codec.UsesFragments = false;
						codec.HasOffsetTable = false;
						codec.IsExplicitLength = false;
					}
					if (length == uint.MaxValue)
						ValueRepresentation = (CVRType)VrSQ;
					else
						ValueRepresentation = CDataDict.FindVR(GroupNumber, ElementNumber, dataSet);
				}

				// During reading, odd lengths are padded only when the AllowOddLengths registry
				// word is 0.
				if ((length & 1u) != 0 && length != uint.MaxValue
					&& (phase != Phase.First || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0))
					length++;

				// elementSize is the unit width passed to the byte-array dispatch: 2 for
				// AT/OW/SS/US, 4 for FL/OF/OL/SL/UL, 8 for FD, otherwise 1.
				uint elementSize;
				ushort vrCode = (ushort)ValueRepresentation;
				switch (vrCode) {
					case 0x4154: // AT
					case 0x4F57: // OW
					case 0x5353: // SS
					case 0x5553: // US
					case 0x5A32:
						elementSize = 2u;
						break;
					case 0x464C: // FL
					case 0x4F46: // OF
					case 0x4F4C: // OL
					case 0x534C: // SL
					case 0x554C: // UL
						elementSize = 4u;
						break;
					case 0x4644: // FD
						elementSize = 8u;
						break;
					// This VR code also forces the value length to zero.
					case 0x4E4F:
						elementSize = 1u;
						length = 0u;
						break;
					default:
						elementSize = 1u;
						break;
				}

				if (phase == Phase.First && length != 0u)
					HasNoValue = false;

				if (phase == Phase.First && ValueRepresentation == VrSQ && GroupNumber % 2 > 0
					&& codec.GetReadBehaviours().IgnorePrivateSequences && length != uint.MaxValue)
					IsEmpty = false;

				// An undefined length on any non-SQ element is handled as a sequence, with a
				// warning.
				if (length == uint.MaxValue && ValueRepresentation != VrSQ) {
					Logger.LogMessage((Loggable)null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					ValueRepresentation = (CVRType)VrSQ;
				}

				bool emptyValue;
				// When writing, a null non-sequence element writes a zero-length value, while a
				// null sequence still goes through the sequence path.
				if (phase == Phase.First)
					emptyValue = HasNoValue;
				else if (IsNull)
					emptyValue = ValueRepresentation != VrSQ;
				else
					emptyValue = false;

				if (emptyValue) {
					byte[] empty = ImageUtilities.NewByteArray(0L);
					size += codec.ReadByteArrayDispatch(phase, ref empty, 0u, TagKind.Default2, 1u);
				}
				else {
					bool readValue = (ushort)ValueRepresentation != VrSQ;
					if (!readValue) {
						Logger.LogAttribute(this, codec, phase, Logger.SequenceBoundary.Open);
						// Depth is raised for the sequence body and lowered again when the body is
						// done or is not a sequence.
						codec.SetStreamOffset(codec.GetStreamOffset() + 1);
						var savedSequenceSyntax = codec.TransferSyntax;
						// Sequence contents are written as explicit VR little endian without
						// explicit-length mode when icons stay uncompressed or the outer syntax is
						// lossy or encapsulated.
						if (codec.IsExplicitLength && phase != Phase.First
							&& (codec.GetWriteBehaviours().DontCompressIcons
								|| ImageUtilities.IsLossySyntax(codec.TransferSyntax)
								|| ImageUtilities.IsEncapsulatedSyntax(codec.TransferSyntax))) {
							codec.IsExplicitLength = false;
							codec.TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
						}

						uint sequenceSize = 0u;
						if (phase == Phase.First) {
							bool notSequence;
							size += ReadSequence(codec, phase, dataSet, length, implicitVr, out notSequence);
							// If ReadSequence finds no sequence structure, the value is read as
							// plain bytes instead. Tag (0040,A170) is then given VR CS.
							if (notSequence) {
								codec.SetStreamOffset(codec.GetStreamOffset() - 1);
								if (GroupNumber == 0x0040 && ElementNumber == 0xA170)
									ValueRepresentation = (CVRType)VrCS;
								readValue = true;
							}
						}
						else if (sequence != null) {
							lock (sequence) {
								foreach (DicomDataSet item in sequence) {
									DicomDataSetCollection collection = sequence as DicomDataSetCollection;
									if (collection != null)
										collection.offsetByDataSet[item] = codec.ValueLength;

									uint itemLength;
									// A defined item length comes from a Phase.Third pass over the
									// item; otherwise the maximum value marks undefined length.
									if ((phase == Phase.Second || phase == Phase.Last) && !undefinedItemLength)
										itemLength = item.WriteAttributes(codec, Phase.Third);
									else
										itemLength = uint.MaxValue;

									sequenceSize += codec.WriteUInt32Ref(phase, ref itemLength);
									try {
										sequenceSize += item.WriteAttributes(codec, phase);
									}
									catch (Exception ex) {
										// Failures inside private groups are wrapped with the
										// private creator's value. The creator sits at element
										// Element >> 8, so for example element 0x1010 has its
										// creator at 0x10.
										if ((Group & 1) == 1) {
											string message = Tags;
											if (dataSet[Group, Element >> 8].ExistsWithValue)
												message = message + " (Creator was \"" + dataSet[Group, Element >> 8] + "\")";
											throw new DicomException(codec, 712, message, ex);
										}
										throw;
									}
									// Undefined item lengths are closed with an item delimiter
									// after each item, and undefined sequence lengths with a
									// sequence delimiter.
									if (undefinedItemLength)
										sequenceSize += codec.WriteUInt16(phase, (ushort)0xE00D);
								}
							}
						}

						if (!readValue) {
							if (undefinedSequenceLength)
								sequenceSize += codec.WriteUInt16(phase, (ushort)0xE0DD);
							size += sequenceSize;
							codec.SetStreamOffset(codec.GetStreamOffset() - 1);
							if (phase != Phase.First)
								codec.TransferSyntax = savedSequenceSyntax;
						}
					}

					if (readValue) {
						// When writing, at most the stored bytes are emitted. If the even length
						// is one larger, a pad byte follows: a space for string VRs except UI, and
						// zero otherwise.
						uint readLength = phase == Phase.First ? length : Math.Min(length, ByteLength);
						byte[] bytes = RawBytes;
						size += codec.ReadByteArrayDispatch(phase, ref bytes, readLength, TagKind.Default2, elementSize);
						RawBytes = bytes;

						if (readLength != length) {
							byte padding = (byte)(ValueRepresentation.isString && ValueRepresentation != VrUI ? 32 : 0);
							size += codec.ReadByteValue(phase, ref padding, TagKind.Default2);
						}

						// An odd length kept on reading grows the buffer by one pad byte, so
						// stored values stay even.
						if (phase == Phase.First && (length & 1u) == 1u) {
							byte[] resized = RawBytes;
							Array.Resize(ref resized, (int)length + 1);
							RawBytes = resized;
							RawBytes[(int)length] = (byte)(ValueRepresentation.isString && ValueRepresentation != VrUI ? 32 : 0);
						}
					}
				}
			}

			// Flags are restored only here, so the early returns leave them as they were changed.
			Logger.LogAttribute(this, codec, phase, Logger.SequenceBoundary.Close3);
			codec.UsesFragments = savedUsesFragments;
			codec.HasOffsetTable = savedHasOffsetTable;
			codec.IsExplicitLength = savedIsExplicitLength;
			return size;
		}
	}
}
