/*
 * Moves one DICOM element (tag, VR, length and value) between this attribute and a
 * DicomElementCodec. Left mode fills the attribute from the codec, while Center, Justify and Right
 * take the values from the attribute. Right mode is also run on its own to measure an element's
 * size for length fields. Sequence items call DicomDataSet.WriteElements, which re-enters this
 * method for nested elements, and codec.Depth tracks that nesting. The codec's fragmented,
 * undefined-length and swapped flags are saved on entry and restored on the normal exit, because
 * the UN and VR-switch branches change them.
 */
using System;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM attribute.
	/// </summary>
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Returns the byte count it transferred, header included. Early exits return 0 and leave
		/// group and Element2 at 0 when the element was not taken.
		/// </summary>
		internal uint ReadElementValue(DicomElementCodec codec, Alignment2 mode, DicomDataSet parent)
		{
			// Receives the two bytes that follow the VR of a four-byte-length VR.
			ushort reserved = 0;
			// Depth rises by one for each open sequence level, so this check caps how deeply
			// sequences may recurse.
			if( codec.Depth > DicomGlobal.MaximumNesting )
			{
				throw new DicomException(539);
			}

			// The early returns below skip the restore at the end of the method, so these saved
			// values are only written back on the normal exit.
			bool wasFragmented = codec.IsFragmented;
			bool wasUndefinedLength = codec.IsUndefinedLength;
			bool wasSwapped = codec.IsSwapped;
			uint size = 0U;
			bool fourByteLength = false;
			bool implicitVr = false;

			if( parent != null && !codec.IsOpen && group == 8 && ( Element2 == 22 || Element2 == 24 ) )
			{
				return 0U;
			}

			try
			{
				bool found;
				size += codec.TransferUInt16Auto(mode, ref group, ByteOrder.a, out found);
				// If no group value was found, or the codec throws code 58 below, the attribute is
				// cleared to tag 0 and the codec is marked finished, so the caller sees no
				// element.
				if( !found )
				{
					group = 0;
					Element2 = 0;
					codec.MarkFinished();
					return 0U;
				}
				// On a valid codec, only group 2 is taken here. Any other group releases the two
				// bytes it read and ends this attribute.
				if( codec.IsValid && group != 2 )
				{
					codec.ReleaseSegments(ByteOrder.a, 2);
					group = 0;
					Element2 = 0;
					codec.MarkFinished();
					return 0U;
				}
				size += codec.TransferUInt16Auto(mode, ref Element2, ByteOrder.a);
			}
			catch( DicomException ex )
			{
				if( ex.Code == 58 )
				{
					group = 0;
					Element2 = 0;
					codec.MarkFinished();
					return 0U;
				}
				throw;
			}

			if( mode == Alignment2.Left )
			{
				IsEmptyValue = true;
			}

			if( mode == Alignment2.Center || mode == Alignment2.Justify || mode == Alignment2.Right || HasValidPixelData(codec, 0U, mode) )
			{
				ValueRepresentation = ResolveVr(parent, codec.TransferSyntax);
			}
			else
			{
				ValueRepresentation = CDataDict.FindVR(group, Element2, parent);
			}

			// A written SQ gets an undefined length when the matching write behaviour is set or
			// the sequence is not a DicomDataSetCollection. Items follow the same rule.
			bool undefinedSequenceLength = mode != Alignment2.Left && ValueRepresentation == CVRType.SQ
				&& ( codec.GetWriteBehaviours().ImplicitSequenceLength || !( sequence is DicomDataSetCollection ) );
			bool undefinedItemLength = mode != Alignment2.Left && ValueRepresentation == CVRType.SQ
				&& ( codec.GetWriteBehaviours().ImplicitSequenceItemLength || !( sequence is DicomDataSetCollection ) );
			uint length = ByteLength;

			if( ( mode == Alignment2.Center || mode == Alignment2.Justify ) && ( !codec.IsSwapped || !HasValidPixelData(codec, 0U, mode) ) )
			{
				// The Right pass returns the whole element size. Subtracting 8 removes the header
				// it counted, and 4 more are taken off below when the length field is long,
				// leaving only the value length.
				length = undefinedSequenceLength ? uint.MaxValue : ReadElementValue(codec, Alignment2.Right, parent) - 8U;
			}

			// A value over 65534 bytes cannot fit a short length field, so a VR that lacks a
			// four-byte length is written as UN in this tracker case.
			if( ( mode == Alignment2.Center || mode == Alignment2.Justify || mode == Alignment2.Right )
				&& ByteLength > 65534U
				&& codec.Tracker.g == DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian
				&& codec.Tracker.h == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian
				&& ValueRepresentation != CVRType.OB
				&& ValueRepresentation != CVRType.OD
				&& ValueRepresentation != CVRType.OF
				&& ValueRepresentation != CVRType.OW
				&& ValueRepresentation != CVRType.SQ
				&& ValueRepresentation != CVRType.UR
				&& ValueRepresentation != CVRType.UT )
			{
				ValueRepresentation = CVRType.UN;
			}

			// When the codec flag is clear, or this is an item tag, no VR is put on the stream and
			// the VR found above is kept.
			if( !codec.IsUndefinedLength || IsItemTag() )
			{
				fourByteLength = UsesFourByteLength(ValueRepresentation);
				implicitVr = true;
			}
			else
			{
				CVRType vr = ValueRepresentation;
				size += codec.TransferValueRepresentation(mode, ref vr, ByteOrder.a);
				ValueRepresentation = vr;

				// During a Left pass inside a sequence, a VR that fails ArrayFactory.a under
				// explicit little endian switches the codec to implicit little endian. Clearing
				// wasUndefinedLength keeps the flag cleared once the method exits.
				if( mode == Alignment2.Left && codec.IsSequence && !ArrayFactory.a(ValueRepresentation)
					&& codec.TransferSyntax == DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian )
				{
					codec.ReleaseSegments(ByteOrder.a, 2);
					codec.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					wasUndefinedLength = false;
					ValueRepresentation = CDataDict.FindVR(group, Element2, parent);
					implicitVr = true;
				}
				else
				{
					fourByteLength = UsesFourByteLength(ValueRepresentation);
					if( fourByteLength )
					{
						size += codec.TransferUInt16(mode, ref reserved, ByteOrder.a);
						// If this read behaviour is set and a UT has non-zero reserved bytes, the
						// two bytes are released and the length is read as a short field.
						if( codec.GetReadBehaviours().ZeissBug && ValueRepresentation == CVRType.UT && mode == Alignment2.Left && reserved > 0 )
						{
							LogWriter.LogDirection((Loggable)codec, Alignment2.Left, LogLevel.L_WARN, "Zeiss bad UT data - trying to correct");
							fourByteLength = false;
							codec.ReleaseSegments(ByteOrder.a, 2);
							reserved = 0;
						}
						if( ( mode == Alignment2.Center || mode == Alignment2.Justify ) && length != uint.MaxValue )
						{
							length -= 4U;
						}
					}
				}
			}

			// Odd lengths are rounded up, for example 7 becomes 8, unless the pass is not Left and
			// AllowOddLengths is set.
			if( ( length & 1U ) != 0U && ( mode == Alignment2.Left || !codec.GetWriteBehaviours().AllowOddLengths ) )
			{
				length++;
			}

			if( HasValidPixelData(codec, 0U, mode) && mode != Alignment2.Left )
			{
				length = pixels.GetMaxFrameSize(parent, codec.TransferSyntax);
			}

			if( !codec.IsUndefinedLength || fourByteLength )
			{
				size += codec.TransferUInt32Auto(mode, ref length, ByteOrder.a);
			}
			else
			{
				// A short length field holds at most 65535, so a larger value cannot be written in
				// this form.
				if( mode != Alignment2.Left && length > 65535U )
				{
					throw new DicomException(codec, 498, group, Element2, length);
				}
				ushort shortLength = (ushort)length;
				size += codec.TransferUInt16Auto(mode, ref shortLength, ByteOrder.a);
				length = shortLength;
			}

			uint tag = MakeTag((ushort)Group, (ushort)Element);
			// Listed tags are read and thrown away in chunks of at most 65536 bytes. For example,
			// a length of 150000 is read as 65536, 65536 and 18864. A zero length falls through to
			// the normal path with tag 0.
			if( mode == Alignment2.Left && DicomGlobal.ignoredAttributes.Contains((ulong)tag) && length != uint.MaxValue )
			{
				group = 0;
				Element2 = 0;
				if( length > 0U )
				{
					const uint skipChunkSize = 65536U;
					uint remaining = length;
					byte[] skipped = new byte[(int)Math.Min(remaining, skipChunkSize)];
					while( remaining > 0U )
					{
						uint chunk = Math.Min(remaining, skipChunkSize);
						codec.TransferBytes(mode, ref skipped, chunk, ByteOrder.a);
						remaining -= chunk;
					}
					size += length;
					return size;
				}
			}

			if( HasValidPixelData(codec, length, mode) )
			{
				codec.OnDataSetAttached(parent);
				// When pixels need not be read and the stream can seek, reading stops at the pixel
				// element.
				if( codec.GetReadBehaviours().DontReadPixels && codec.IsSeekableStream() )
				{
					group = 0;
					Element2 = 0;
					codec.MarkFinished();
					return 0U;
				}

				if( mode == Alignment2.Left )
				{
					// Reading builds a new pixel source from the codec. Encapsulated frames on an
					// unswapped codec are marked as cached.
					pixels = PixelDataSource.b(codec, length, parent);
					if( !codec.IsSwapped && pixels is EncapsulatedFrameSource )
					{
						pixels.Cached = true;
					}
					pixels.b((CVRType)VR);
				}
				else
				{
					length = pixels.GetMaxFrameSize(parent, codec.TransferSyntax);
				}

				size += pixels.GetDataLength(codec, mode, parent, length);
				IsEmptyValue = false;
				if( codec is StoreWriterBase && codec.GetReadBehaviours().IgnoreAfterPixels && codec.Depth == 0 )
				{
					codec.MarkFinished();
				}
			}
			else
			{
				isReadOnly = true;
				if( ValueRepresentation == CVRType.UN )
				{
					implicitVr = true;
					// A UN value is treated as implicit VR. Its real VR comes from the dictionary,
					// or SQ when its length is undefined, and the codec flags are cleared for the
					// value unless this read behaviour says otherwise.
					if( !codec.GetReadBehaviours().IgnoreUNImplicitRule || mode != Alignment2.Left )
					{
						codec.IsFragmented = false;
						codec.IsUndefinedLength = false;
						codec.IsSwapped = false;
					}
					if( length == uint.MaxValue )
					{
						ValueRepresentation = CVRType.SQ;
					}
					else
					{
						ValueRepresentation = CDataDict.FindVR(group, Element2, parent);
					}
				}

				if( ( length & 1U ) != 0U && length != uint.MaxValue
					&& ( mode != Alignment2.Left || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0 ) )
				{
					length++;
				}

				// unitSize is the element width passed to TransferBytesAuto: 8, 4 or 2 for the
				// listed numeric VRs and 1 otherwise. One VR code also forces the length to 0.
				ushort vrCode = (ushort)ValueRepresentation;
				uint unitSize;
				if( ValueRepresentation == CVRType.FD )
				{
					unitSize = 8U;
				}
				else if( ValueRepresentation == CVRType.FL || ValueRepresentation == CVRType.OF || ValueRepresentation == CVRType.OL
					|| ValueRepresentation == CVRType.SL || ValueRepresentation == CVRType.UL )
				{
					unitSize = 4U;
				}
				else if( ValueRepresentation == CVRType.AT || ValueRepresentation == CVRType.OW || ValueRepresentation == CVRType.SS
					|| ValueRepresentation == CVRType.US || vrCode == 23090 )
				{
					unitSize = 2U;
				}
				else if( vrCode == 20047 )
				{
					unitSize = 1U;
					length = 0U;
				}
				else
				{
					unitSize = 1U;
				}

				if( mode == Alignment2.Left && length != 0U )
				{
					IsEmptyValue = false;
				}

				if( mode == Alignment2.Left && ValueRepresentation == CVRType.SQ && group % 2 != 0
					&& codec.GetReadBehaviours().IgnorePrivateSequences && length != uint.MaxValue )
				{
					isInitialized = false;
				}

				// An undefined length only makes sense for a sequence, so any other VR is changed
				// to SQ.
				if( length == uint.MaxValue && ValueRepresentation != CVRType.SQ )
				{
					LogWriter.LogMessage(null, LogLevel.L_WARN, "Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					ValueRepresentation = CVRType.SQ;
				}

				bool emptyValue = mode == Alignment2.Left ? IsEmptyValue : ( IsNull && ValueRepresentation != CVRType.SQ );
				if( emptyValue )
				{
					byte[] empty = ArrayFactory.g(0L);
					size += codec.TransferBytesAuto(mode, ref empty, 0U, ByteOrder.a, 1U);
				}
				else
				{
					bool readAsValue = ValueRepresentation != CVRType.SQ;
					if( !readAsValue )
					{
						LogWriter.LogAttribute(this, codec, mode, LogWriter.LogDetail.Brief);
						codec.Depth++;
						var sequenceTransferSyntax = codec.TransferSyntax;

						// Nested items on a swapped codec are written as explicit little endian in
						// these cases. The saved syntax is put back once the items are done.
						if( codec.IsSwapped && mode != Alignment2.Left
							&& ( codec.GetWriteBehaviours().DontCompressIcons || ArrayFactory.e(codec.TransferSyntax) || ArrayFactory.d(codec.TransferSyntax) ) )
						{
							codec.IsSwapped = false;
							codec.TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
						}

						uint itemsSize = 0U;
						uint itemLength = 0U;
						if( mode == Alignment2.Left )
						{
							bool notSequence;
							// If the data turn out not to be a sequence, depth is undone and the
							// bytes are read as an ordinary value.
							size += ReadSequenceItems(codec, mode, parent, length, implicitVr, out notSequence);
							if( notSequence )
							{
								codec.Depth--;
								if( group == 64 && Element2 == 41328 )
								{
									ValueRepresentation = CVRType.CS;
								}
								readAsValue = true;
							}
						}
						else if( sequence != null )
						{
							// The sequence is locked while it is iterated so the item list stays
							// fixed during the write.
							lock( sequence )
							{
								foreach( DicomDataSet item in sequence )
								{
									if( sequence is DicomDataSetCollection )
									{
										( (DicomDataSetCollection)sequence ).dataSetPositions[item] = codec.Length;
									}

									// A defined item length is measured by a Right pass over the
									// item. Otherwise uint.MaxValue marks it undefined and an end
									// marker follows the item.
									if( ( mode == Alignment2.Center || mode == Alignment2.Justify ) && !undefinedItemLength )
									{
										itemLength = item.WriteElements(codec, Alignment2.Right);
									}
									else
									{
										itemLength = uint.MaxValue;
									}
									itemsSize += codec.TransferTagHeader32(mode, ref itemLength);

									try
									{
										itemsSize += item.WriteElements(codec, mode);
									}
									catch( Exception ex )
									{
										// For a private (odd) group, the error names the private
										// creator, found at element high byte. For example,
										// element 0x1010 looks up element 0x10.
										if( ( Group & 1 ) == 1 )
										{
											string message = Tags;
											if( parent[Group, Element >> 8].ExistsWithValue )
											{
												message = message + " (Creator was \"" + parent[Group, Element >> 8] + "\")";
											}
											throw new DicomException(codec, 712, message, ex);
										}
										throw;
									}

									if( undefinedItemLength )
									{
										itemsSize += codec.TransferUInt16Default(mode, 0xE00D);
									}
								}
							}
						}

						if( !readAsValue )
						{
							if( undefinedSequenceLength )
							{
								itemsSize += codec.TransferUInt16Default(mode, 0xE0DD);
							}
							size += itemsSize;
							codec.Depth--;
							codec.TransferSyntax = sequenceTransferSyntax;
						}
					}

					if( readAsValue )
					{
						// When writing, at most ByteLength bytes come from the value. If that is
						// shorter than length, one pad byte follows: a space for string VRs other
						// than UI, or zero. For example, 5 value bytes with length 6 get one pad.
						uint toTransfer = mode == Alignment2.Left ? length : Math.Min(length, ByteLength);
						byte[] value = ValueBytes;
						size += codec.TransferBytesAuto(mode, ref value, toTransfer, ByteOrder.a, unitSize);
						ValueBytes = value;

						if( toTransfer != length )
						{
							byte padding = (byte)( ValueRepresentation.isString && ValueRepresentation != CVRType.UI ? 32 : 0 );
							size += codec.TransferByte(mode, ref padding, ByteOrder.a);
						}

						// An odd length that was kept when reading gets one pad byte added to the
						// stored value, so the buffer is length plus 1 bytes long.
						if( mode == Alignment2.Left && ( length & 1U ) == 1U )
						{
							byte[] padded = ValueBytes;
							Array.Resize(ref padded, (int)length + 1);
							ValueBytes = padded;
							padded[(int)length] = (byte)( ValueRepresentation.isString && ValueRepresentation != CVRType.UI ? 32 : 0 );
						}
					}
				}
			}

			LogWriter.LogAttribute(this, codec, mode, LogWriter.LogDetail.Extended);
			// Puts back the flags saved on entry, undoing changes made by the UN and sequence
			// branches.
			codec.IsFragmented = wasFragmented;
			codec.IsUndefinedLength = wasUndefinedLength;
			codec.IsSwapped = wasSwapped;
			return size;
		}
	}
}
