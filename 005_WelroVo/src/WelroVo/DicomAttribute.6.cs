/*
 * Reads the items of a DICOM sequence from a codec into nested data sets, picks a concrete value
 * representation for attributes whose stored or dictionary VR is one of the placeholder codes,
 * clears an attribute back to an empty state, and copies decoded pixel frames into a
 * three-dimensional array. ResolveVr hands off to DetermineVr when the dictionary gives PD and the
 * pixel data has no VR of its own. These members share the attribute's sequence, pixels and
 * ValueRepresentation fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Returns the bytes consumed, tag and length headers included. If checkItemTag is set and
		/// the first tag's group is not 65534, it releases two segments, sets the VR to OB, sets
		/// notSequence and returns 0, so the caller can read the value another way.
		/// </summary>
		private uint ReadSequenceItems(DicomElementCodec codec, Alignment2 alignment, DicomDataSet parent, uint length, bool checkItemTag, out bool notSequence)
		{
			uint read = 0;
			uint elementLength = 0;
			uint itemRead = 0;
			uint position;
			ushort itemGroup;
			ushort itemElement;
			int lastGroup;
			int lastElement;
			bool keepItem;
			DicomDataSetCollection items;
			DicomDataSet item;
			DicomAttribute dataElement;

			notSequence = false;
			items = new DicomDataSetCollection();
			// The collection is attached before any item is read, so even a sequence that stops
			// early leaves this attribute with a non-null sequence.
			sequence = items;
			itemElement = 57344;

			while (read < length && itemElement == 57344)
			{
				position = (uint)codec.Position;
				itemGroup = 65534;
				read += codec.TransferUInt16Auto(alignment, ref itemGroup, ByteOrder.a);
				if (checkItemTag && itemGroup != 65534 && items.Count == 0)
				{
					codec.ReleaseSegment(ByteOrder.a);
					codec.ReleaseSegment(ByteOrder.a);
					this.ValueRepresentation = CVRType.OB;
					notSequence = true;
					return 0;
				}

				read += codec.TransferUInt16Auto(alignment, ref itemElement, ByteOrder.a);
				read += codec.TransferUInt32Auto(alignment, ref elementLength, ByteOrder.a);
				// Any other element value makes the while condition false, so continue ends the
				// outer loop without creating an item.
				if (itemElement != 57344)
					continue;

				item = new DicomDataSet(ValidationTypes.None);
				if (items.Count > 0)
					LogWriter.LogAttribute(this, codec, alignment, LogWriter.LogDetail.Standard);
				// The item is indexed by its start position here, even if it is later discarded as
				// a bad icon.
				items.dataSetsByPosition.Add(position, item);
				// Nested items point at the outermost validation data set, not at the immediate
				// parent.
				item.ValidationDataSet = parent.ValidationDataSet ?? parent;
				lastGroup = 0;
				lastElement = 0;
				itemRead = 0;

				// A length of uint.MaxValue keeps this loop going until an element with group
				// 65534 and a nonzero element is read, or the codec runs out.
				while (itemRead < elementLength)
				{
					if (lastGroup == 65534 && lastElement != 0)
						break;
					if (codec.IsFinished)
						break;

					dataElement = new DicomAttribute(item);
					itemRead += dataElement.ReadElementValue(codec, alignment, item);
					lastGroup = dataElement.group;
					lastElement = dataElement.Element2;
					// Elements with group 65534, or with element 0, are counted in itemRead but
					// never stored.
					if (dataElement.group != 65534 && dataElement.Element2 != 0)
						item.Add(dataElement);
				}

				if (elementLength != uint.MaxValue && elementLength != itemRead)
					LogWriter.LogDirection(codec, alignment, LogLevel.L_WARN, "Inconsistent Sequence Length");

				read += itemRead;
				keepItem = true;
				if (codec.GetReadBehaviours().DiscardBadIcons && item.Pixels != null && item.Pixels.Cached)
				{
					LogWriter.LogDirection(codec, alignment, LogLevel.L_WARN, "Bad Icon Discarded");
					keepItem = false;
				}

				if (keepItem)
					((Collection<DicomDataSet>)items).Add(item);
			}

			return read;
		}

		internal static CVRType DetermineVr(DicomDataSet dicomDataSet, string propertyName)
		{
			int bitsAllocated = 16;
			if (dicomDataSet != null)
				bitsAllocated = dicomDataSet.BitsAllocated;

			// With a null data set, bitsAllocated stays 16, so the result is OW.
			if (bitsAllocated <= 8 && BufferAllocator.o(propertyName))
				return CVRType.OB;
			return CVRType.OW;
		}
		
		private CVRType ResolveVr(DicomDataSet dicomDataSet, string propertyName)
		{
			// A VR that is already set is kept unless it is Empty or one of the placeholders PD,
			// Z2 or Z3, which are resolved again.
			if (this.ValueRepresentation != CVRType.Empty
				&& this.ValueRepresentation != CVRType.PD
				&& this.ValueRepresentation != CVRType.Z2
				&& this.ValueRepresentation != CVRType.Z3)
				return this.ValueRepresentation;

			CVRType vr = CDataDict.FindVR(group, Element2, dicomDataSet);
			bool signed = false;
			if (dicomDataSet != null)
				signed = dicomDataSet.PixelRepresentation > 0;

			switch (vr)
			{
				case CVRType.PD:
					if (pixels != null && pixels.GetValueRepresentation() != CVRType.Empty)
						return pixels.GetValueRepresentation();
					return DetermineVr(dicomDataSet, propertyName);
				case CVRType.Z2:
					return signed ? CVRType.SS : CVRType.US;
				case CVRType.Z3:
					// For example, a ByteLength of 70000 gives OW, and 1000 gives US.
					return (ByteLength < 65536u) ? CVRType.US : CVRType.OW;
				default:
					return vr;
			}
		}
		
		private void ResetTo(DicomDataSet owner)
		{
			this.ValueBytes = null;
			sequence = null;
			this.IsEmptyValue = false;
			this.ValueRepresentation = CVRType.Empty;
			this.pixels = null;
			this.dataSet = owner;
			// Marks the attribute as initialized, now owned by owner, with no value, sequence or
			// pixels.
			this.isInitialized = true;
		}
		
		private Array CreatePixelArray(DicomDataSet dicomDataSet)
		{
			Array array;
			Type type;
			int numOfBytesPerPixel;
			int rows;
			int columns;
			int samples;
			int planarConfig;
			int numberOfFrames;
			Size size;
			ushort[] temp;
			byte[] tempAsByte;
			int dataIndex;

			// More than 16 bits per sample maps to uint, 9 to 16 bits to ushort, and 8 or fewer to
			// byte.
			if (dicomDataSet.BitsAllocated > 8)
			{
				if (dicomDataSet.BitsAllocated > 16)
				{
					type = typeof(uint);
					numOfBytesPerPixel = 4;
				}
				else
				{
					type = typeof(ushort);
					numOfBytesPerPixel = 2;
				}
			}
			else
			{
				type = typeof(byte);
				numOfBytesPerPixel = 1;
			}

			size = dicomDataSet.Size;
			rows = size.Height;
			size = dicomDataSet.Size;
			columns = size.Width;
			samples = dicomDataSet.Planes;
			planarConfig = dicomDataSet.PlanarConfig;
			numberOfFrames = dicomDataSet.FrameCount;
			// Samples are folded into one dimension. With 3 samples, a width of 100, a height of
			// 50 and planarConfig 0, columns becomes 300 and rows stays 50.
			if (planarConfig != 0)
				rows *= samples;
			else
				columns *= samples;

			// The array is indexed [column, row, frame], and each frame buffer is copied row by
			// row in that order.
			array = Array.CreateInstance(type, columns, rows, numberOfFrames);

			switch (numOfBytesPerPixel)
			{
				case 1:
					for (int frame = 0; frame < numberOfFrames; frame++)
					{
						// Frames are requested with 1-based numbers, frame + 1.
						tempAsByte = pixels.d(frame + 1, dicomDataSet, (PixelRequest)null, true).x();
						dataIndex = 0;
						for (int row = 0; row < rows; row++)
						{
							for (int column = 0; column < columns; column++)
							{
								array.SetValue(tempAsByte[dataIndex], column, row, frame);
								dataIndex++;
							}
						}
					}
					break;
				case 2:
					for (int frame = 0; frame < numberOfFrames; frame++)
					{
						temp = pixels.e(frame + 1, dicomDataSet, null, true).y();
						dataIndex = 0;
						for (int row = 0; row < rows; row++)
						{
							for (int column = 0; column < columns; column++)
							{
								array.SetValue(temp[dataIndex], column, row, frame);
								dataIndex++;
							}
						}
					}
					break;
				case 4:
					for (int frame = 0; frame < numberOfFrames; frame++)
					{
						tempAsByte = pixels.d(frame + 1, dicomDataSet, (PixelRequest)null, true).x();
						dataIndex = 0;
						for (int row = 0; row < rows; row++)
						{
							for (int column = 0; column < columns; column++)
							{
								// Each value is built from 4 bytes in the machine's byte order, so
								// dataIndex moves by 4.
								array.SetValue(BitConverter.ToUInt32(tempAsByte, dataIndex), column, row, frame);
								dataIndex += 4;
							}
						}
					}
					break;
			}

			return array;
		}
	}
}
