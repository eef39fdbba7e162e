/*
 * Reads sequence items into nested datasets, picks a concrete value representation for attributes
 * whose dictionary entry is pixel data or ambiguous, and copies decoded pixel frames into a
 * three-dimensional array. ReadSequence creates one DicomDataSet per item tag and fills it by
 * calling ReadAttribute on new child attributes until the item's length or a delimiter is reached.
 * ResolveVr consults the data dictionary and falls back to DetermineVr, which chooses OW or OB
 * from bits allocated and the transfer syntax. CreatePixelArray reads from the pixels field and
 * the dataset's image attributes, and Reset clears the value fields, including pixels and
 * sequence.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace WelroVo
{
	#region class DicomAttribute

	/// <summary>
	/// An attribute within a dataset parsed from a file or stream.
	/// </summary>
	/// <remarks>
	/// Each attribute has an Element (Group, TagID) which specifies the
	/// meaning of the data. Each attribute can optionally have a
	/// VR (value representation). It is also likely to contain data,
	/// except where it can have embedded datasets (a sequence) instead.
	/// </remarks>
	public partial class DicomAttribute: IDisposable
	{
//==============================================================================
		
		private uint ReadSequence(FragmentedValueCodec reader, Phase phase, DicomDataSet parent, uint maxLength, bool detectNonSequence, out bool notSequence)
		{
			uint       			bytesRead;
			uint       			length;
			uint				itemBytes = 0;
			uint				itemOffset = 0;
			ushort			    group = 0;
			ushort				element;
			DicomDataSet        thisDataSet;
			int                 lastGroup;
			int                 lastElement;
			bool				keepItem;
			DicomAttribute      thisAttr;

			bytesRead = 0;
			length = 0;

            notSequence = false;

			DicomDataSetCollection   sequences = new DicomDataSetCollection();
			sequence = sequences;	// always just add to avoid unlikely nulls

			element = 0xE000;

			// The loop runs while items keep arriving; a tag whose element is not 0xE000 ends it,
			// and that tag's 8 bytes have already been counted in bytesRead.
			while ((bytesRead < maxLength) && (element == 0xE000))
			{
				itemOffset = (uint)reader.ByteCount;
				group = 0xFFFE;
				bytesRead += reader.ReadUInt16DispatchPlain(phase, ref group, TagKind.Default2);

				// Only the first tag can switch the attribute to OB; once an item has been read, a
				// group other than 0xFFFE simply falls through to the element check.
				if ((detectNonSequence) && (group != 0xFFFE) && (sequences.Count == 0))
				{
					// not a sequence after all - push the tag back and treat as binary
					reader.ReleaseSegment(TagKind.Default2);
					reader.ReleaseSegment(TagKind.Default2);
					this.ValueRepresentation = CVRType.OB;
					notSequence = true;
					return 0;
				}

				bytesRead += reader.ReadUInt16DispatchPlain(phase, ref element, TagKind.Default2);
				bytesRead += reader.ReadUInt32Dispatch(phase, ref length, TagKind.Default2);

				if (element != 0xE000)
				{
					break;
				}

				thisDataSet = new DicomDataSet(WelroVo.Enums.ValidationTypes.None);

				if (sequences.Count > 0)
				{
					Logger.LogAttribute(this, reader, phase, Logger.SequenceBoundary.Divider);
				}

				// The item is keyed by the reader position before its tag, and it stays in this
				// map even if it is later dropped as a bad icon.
				sequences.dataSetByOffset.Add(itemOffset, thisDataSet);

                // set up the ValidationDataSet for each item.
                thisDataSet.ValidationDataSet = parent.ValidationDataSet ?? parent;

				lastGroup = 0;
				lastElement = 0;
				itemBytes = 0;

				// An item ends when its length is used up, when the last attribute read was a
				// group 0xFFFE tag with a nonzero element, or when input runs out; with undefined
				// length (0xFFFFFFFF) only the last two can stop it.
				while ((itemBytes < length) &&
						!((lastGroup == 0xFFFE) && (lastElement != 0)) &&
						!reader.IsComplete)
				{
					thisAttr = new DicomAttribute(thisDataSet);
					itemBytes += thisAttr.ReadAttribute(reader, phase, thisDataSet);

					lastGroup = thisAttr.GroupNumber;
					lastElement = thisAttr.ElementNumber;

					// Delimiter tags and any attribute with element 0 are counted in itemBytes but
					// are not stored in the item.
					if ((thisAttr.GroupNumber != 0xFFFE) && (thisAttr.ElementNumber != 0))
					{
						thisDataSet.Add(thisAttr);
					}
				}

				// Undefined length is excluded because itemBytes can never reach it, so it would
				// always warn.
				if ((length != uint.MaxValue) && (length != itemBytes))
				{
                    Logger.LogDirection(reader, phase, WelroVo.Enums.LogLevel.L_WARN, "Inconsistent Sequence Length");
				}

				bytesRead += itemBytes;
				keepItem = true;

				// An item whose pixel data is loaded is left out of the collection when
				// DiscardBadIcons is set, but its bytes still count toward bytesRead.
				if ((reader.GetReadBehaviours().DiscardBadIcons) &&
					(thisDataSet.Pixels != null) &&
					(thisDataSet.Pixels.isLoaded))
				{
                    Logger.LogDirection(reader, phase, WelroVo.Enums.LogLevel.L_WARN, "Bad Icon Discarded");
					keepItem = false;
				}

				if (keepItem)
				{
					((System.Collections.ObjectModel.Collection<DicomDataSet>)sequences).Add(thisDataSet);
				}
			}

			return bytesRead;
		}

		//==============================================================================

		internal static CVRType DetermineVr(DicomDataSet thisDataSet, String explicitDataType)
		{
            // Without a dataset, the default of 16 bits makes the result OW.
            int bitsAlloc = 16;

			if (thisDataSet != null)
			{
				bitsAlloc = thisDataSet.BitsAllocated;
			}

			// Example: BitsAllocated 8 in an explicit VR syntax gives OB, while 8 in implicit VR,
			// or 12 in any syntax, gives OW.
			if (bitsAlloc > 8)
			{
				return CVRType.OW;
			}

			if (!ImageUtilities.IsNotImplicitVR(explicitDataType))
			{
				return CVRType.OW;
			}

			return CVRType.OB;
		}

		//==============================================================================

		private CVRType ResolveVr(DicomDataSet dataSet, String explicitDataType)
		{
			CVRType     ourVR, foundVR;
			bool		isSigned;

			// only an unset or ambiguous VR needs to be resolved

			if ((this.ValueRepresentation != CVRType.None) &&
				(this.ValueRepresentation != CVRType.PD) &&
				(this.ValueRepresentation != CVRType.Z2) &&
				(this.ValueRepresentation != CVRType.Z3))
			{
				return this.ValueRepresentation;
			}

            // The choice below depends on the dictionary entry for the tag, not the current VR, so
            // an attribute currently marked PD resolves to whatever the dictionary lists.
            foundVR = CDataDict.FindVR(this.GroupNumber, this.ElementNumber, dataSet);
			isSigned = false;

			if (dataSet != null)
			{
				isSigned = dataSet.PixelRepresentation > 0;
			}

			if (foundVR == CVRType.PD)
			{
				// pixel data: use what the pixels say, else decide from the dataset
				if ((pixels != null) && (pixels.ValueRepresentation() != CVRType.None))
				{
					ourVR = pixels.ValueRepresentation();
				}
				else
				{
					ourVR = DetermineVr(dataSet, explicitDataType);
				}
			}

			else if (foundVR == CVRType.Z2)
			{
				// Example: PixelRepresentation 1 makes a Z2 tag SS, and 0 makes it US.
				ourVR = isSigned ? CVRType.SS : CVRType.US;
			}

			else if (foundVR == CVRType.Z3)
			{
				// Values under 64 KiB are read as US and larger ones as OW, so 65535 bytes gives
				// US and 65536 gives OW.
				ourVR = (ByteLength < 65536u) ? CVRType.US : CVRType.OW;
			}

			else
			{
				ourVR = foundVR;
			}

			return ourVR;
		}

		//==============================================================================

		private void Reset (DicomDataSet thisDataSet)
		{
			// Clear what we have so far

            RawBytes = null;
            sequence = null;
            HasNoValue = false;
            this.ValueRepresentation = CVRType.None;

			pixels = null;

			ParentDataSet = thisDataSet;

			IsEmpty = true;
		}

		/// <summary>
		/// Builds a [Depth, Width, Height] array of byte, ushort or uint chosen by BitsAllocated,
		/// where Depth holds columns, Width holds rows and Height holds frames; pixels is read for
		/// every frame, so it must be set first.
		/// </summary>
		private System.Array CreatePixelArray(DicomDataSet thisDataSet)
		{
			Type eltype = null;
			int size = 0;
			int samples = 0;
			System.Array oret = null;

			FrameDimensions dims = new FrameDimensions();

            if (thisDataSet.BitsAllocated <= 8)
			{
				// bytes
				eltype = typeof (Byte);
				size = 1;
			}

			else if (thisDataSet.BitsAllocated <= 16)
			{
				// 16 bit elements
				eltype = typeof (ushort);
				size = 2;
			}

			else
			{
				eltype = typeof (uint);
				size = 4;
			}

			dims.Width = thisDataSet.Size.Height;
			dims.Depth = thisDataSet.Size.Width;
			samples = thisDataSet.Planes;
			dims.Height = thisDataSet.FrameCount;

			// Interleaved samples widen each row and planar samples add rows. Example: 512
			// columns, 256 rows, 3 samples, PlanarConfig 0 and 10 frames give Depth 1536, Width
			// 256, Height 10 and count 3,932,160.
			if (thisDataSet.PlanarConfig == 0)
			{
				dims.Depth = checked(dims.Depth * samples);
			}

			else
			{
				dims.Width = checked(dims.Width * samples);
			}

			// checked turns an oversized image into an OverflowException rather than a wrapped,
			// too small size.
			int count = checked(dims.Depth * dims.Width * dims.Height);
			int byteCount = checked(count * size);

			oret = Array.CreateInstance(eltype, dims.Depth, dims.Width, dims.Height);

			switch (size)
			{
				case 1:
					{
						ByteFrameBuffer byteBuffer = new ByteFrameBuffer();
						byteBuffer.Shape = dims;
						byteBuffer.Bytes = new byte[count];

						ByteFrame byteFrame = new ByteFrame();
						byteFrame.Source = byteBuffer;

						// Frame numbers passed to GetFrame are 1-based. The copier shares
						// byteFrame, and Parallel.For returns only after every plane is copied, so
						// advancing Offset never overlaps a running copy.
						for (byteFrame.Offset = 0; byteFrame.Offset < dims.Height; byteFrame.Offset++)
						{
							ByteFrameCopier copier = new ByteFrameCopier();
							copier.Frame = byteFrame;
							copier.Bytes = pixels.GetFrame(byteFrame.Offset + 1, thisDataSet, (WelroVo.Internal.PixelRequest)null, true).AsBytes();
							Parallel.For(0, dims.Depth, copier.CopyPlane);
						}

						// BlockCopy fills the multidimensional array in row-major order, last
						// index fastest, so the flat buffer must already be laid out as [Depth,
						// Width, Height].
						Buffer.BlockCopy(byteBuffer.Bytes, 0, oret, 0, byteCount);
					}
					break;

				case 2:
					{
						UShortFrameBuffer shortBuffer = new UShortFrameBuffer();
						shortBuffer.Shape = dims;
						shortBuffer.Values = new ushort[count];

						UShortFrame shortFrame = new UShortFrame();
						shortFrame.Source = shortBuffer;

						for (shortFrame.Offset = 0; shortFrame.Offset < dims.Height; shortFrame.Offset++)
						{
							UShortFrameCopier copier = new UShortFrameCopier();
							copier.Frame = shortFrame;
							// This follows the byte case, but values come through GetFrameValues
							// and are copied as ushort.
							copier.Values = pixels.GetFrameValues(shortFrame.Offset + 1, thisDataSet, null, true).AsUShorts();
							Parallel.For(0, dims.Depth, copier.CopyPlane);
						}

						Buffer.BlockCopy(shortBuffer.Values, 0, oret, 0, byteCount);
					}
					break;

				case 4:
					{
						UIntFrameBuffer intBuffer = new UIntFrameBuffer();
						intBuffer.Shape = dims;
						intBuffer.Values = new uint[count];

						UIntFrame intFrame = new UIntFrame();
						intFrame.Source = intBuffer;

						for (intFrame.Offset = 0; intFrame.Offset < dims.Height; intFrame.Offset++)
						{
							UIntFrameCopier copier = new UIntFrameCopier();
							copier.Frame = intFrame;
							copier.Values = pixels.GetFrameValues(intFrame.Offset + 1, thisDataSet, null, true).AsUInts();
							Parallel.For(0, dims.Depth, copier.CopyPlane);
						}

						// byteCount is count times 4 here because BlockCopy measures bytes, not
						// elements.
						Buffer.BlockCopy(intBuffer.Values, 0, oret, 0, byteCount);
					}
					break;
			}

			return oret;
		}
	}

	#endregion
}
