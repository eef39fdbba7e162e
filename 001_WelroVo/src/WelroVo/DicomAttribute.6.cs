/*
 * Reads a sequence value from a codec into nested data sets, picks the value representation for an
 * attribute whose reader still holds one of four placeholder codes, resets attribute state, copies
 * decoded pixel frames into a three-dimensional array, and reports whether an attribute counts as
 * null. ReadSequence builds a DicomAttribute for each element and calls its ReadElement, so nested
 * sequences are read recursively. ReadValue hands one dictionary case to ResolveVr, and Reset puts
 * Reader back to a code that ReadValue resolves again.
 */
using System;
using System.IO;
using WelroVo;
#region imports
using DicomDataSet = WelroVo.DicomDataSet;
using DicomDataSetCollection = WelroVo.DicomDataSetCollection;
using LogLevel = WelroVo.Enums.LogLevel;
using ValidationTypes = WelroVo.Enums.ValidationTypes;
#endregion
#pragma warning disable CS1591
namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Returns the bytes consumed, counting each item's tag and length fields as well as its
		/// elements. With probe set, a first group other than 0xFFFE marks the value as not a
		/// sequence, so the method switches reader and returns 0 with notSequence true.
		/// </summary>
		uint ReadSequence(DicomCodec codec, LogCategory category, DicomDataSet parent, uint maxLength, bool probe, out bool notSequence)
		{
			uint total = 0;
			uint itemLength = 0;
			notSequence = false;
			DicomDataSetCollection items = new DicomDataSetCollection();
			// Assigned before any reading, so even the early return leaves an empty collection
			// attached.
			SequenceItems = items;
			ushort itemTag = 0xE000;
			while (total < maxLength && itemTag == 0xE000)
			{
				uint position = (uint)codec.offset;
				ushort group = 0xFFFE;
				total += codec.DispatchUInt16(category, ref group, global::ReadOptions.a);
				if (probe && group != 0xFFFE && items.Count == 0)
				{
					// Two slots are released, one for each byte of the group just dispatched,
					// before the attribute is switched to the 0x4F42 reader.
					codec.ReleaseSlot(global::ReadOptions.a);
					codec.ReleaseSlot(global::ReadOptions.a);
					Reader = ValueRepresentation.Create(0x4F42);
					notSequence = true;
					return 0;
				}
				total += codec.DispatchUInt16(category, ref itemTag, global::ReadOptions.a);
				total += codec.DispatchUInt32(category, ref itemLength, global::ReadOptions.a);
				// A tag other than 0xE000 also fails the while condition, so this continue ends
				// the loop without adding an item.
				if (itemTag != 0xE000)
					continue;

				DicomDataSet item = new DicomDataSet(ValidationTypes.None);
				if (items.Count > 0)
				{
					Logger.LogElement(this, codec, category, Logger.ElementDetail.Extended);
				}
				// Keyed by start offset before the discard check, so a discarded item still
				// appears in this map.
				items.dataSetByPosition.Add((long)position, item);
				// Each item takes its parent's validation data set, or the parent itself when that
				// is null, so nested levels share one target.
				item.ValidationDataSet = parent.ValidationDataSet ?? parent;

				int lastGroup = 0;
				int lastElement = 0;
				uint itemRead = 0;
				// Reading stops after itemLength bytes, after an element in group 0xFFFE with a
				// nonzero element number, or when the codec is dirty; with length uint.MaxValue
				// only the last two can end it.
				while (itemRead < itemLength && !(lastGroup == 0xFFFE && lastElement != 0) && !codec.isDirty)
				{
					DicomAttribute attribute = new DicomAttribute(item);
					itemRead += attribute.ReadElement(codec, category, item);
					lastGroup = attribute.Group2;
					lastElement = attribute.Element2;
					// Elements in group 0xFFFE and any element numbered 0 are read but not stored.
					if (attribute.Group2 != 0xFFFE && attribute.Element2 != 0)
					{
						item.Add(attribute);
					}
				}

				// Undefined length is exempt. For example, itemLength 20 with 22 bytes consumed
				// logs the warning, and total still adds the 22 actually read.
				if (itemLength != uint.MaxValue && itemLength != itemRead)
				{
					Logger.LogDirectional(codec, category, LogLevel.L_WARN, "Inconsistent Sequence Length");
				}
				total += itemRead;

				bool keep = true;
				if (codec.readBehaviours.DiscardBadIcons)
				{
					PixelDataSource pixelSource = item.Pixels;
					if (pixelSource != null && pixelSource.IsActive)
					{
						Logger.LogDirectional(codec, category, LogLevel.L_WARN, "Bad Icon Discarded");
						keep = false;
					}
				}
				if (keep)
				{
					items.Add(item);
				}
			}
			return total;
		}

		internal static ValueRepresentation ResolveVr(DicomDataSet dataSet, string transferSyntax)
		{
			// Without a data set, 16 bits is assumed, so only the transfer syntax decides.
			int bitsAllocated = 16;
			if (dataSet != null)
				bitsAllocated = dataSet.BitsAllocated;
			// For example, 8 bits under explicit VR gives 0x4F42, 16 bits under a non-native
			// syntax gives 0x4F57, and 16 bits native gives 0x4F42.
			if (bitsAllocated <= 8 && DicomUtilities.IsExplicitVR(transferSyntax))
				return ValueRepresentation.Create(0x4F42);
			if (!DicomUtilities.IsNativeTransferSyntax(transferSyntax))
				return ValueRepresentation.Create(0x4F57);
			return ValueRepresentation.Create(0x4F42);
		}

		ValueRepresentation ReadValue(DicomDataSet dataSet, string transferSyntax)
		{
			// Any other reader is final. The switch below tests the dictionary entry, not Reader.
			if (Reader != 0x2020 && Reader != 0x5044 && Reader != 0x5A32 && Reader != 0x5A33)
			{
				return Reader;
			}
			ValueRepresentation vr = TagDictionary.ResolveEntry(Group2, Element2, dataSet);
			bool signed = false;
			if (dataSet != null)
			{
				signed = dataSet.PixelRepresentation > 0;
			}
			switch (ValueRepresentation.ToCode(vr))
			{
			    case 0x5044:
			    {
				    return ResolveVr(dataSet, transferSyntax);
			    }

			    case 0x5A32:
			    {
				    return signed ? ValueRepresentation.Create(0x5353) : ValueRepresentation.Create(0x5553);
			    }

			    case 0x5A33:
			    {
				    // A ValueLength of 65535 gives 0x5553, and 65536 gives 0x4F57.
				    return ValueLength < 65536u ? ValueRepresentation.Create(0x5553) : ValueRepresentation.Create(0x4F57);
			    }
			}
			return vr;
		}

		void Reset(DicomDataSet dataSet)
		{
			RawData2 = null;
			act = false;
			SequenceItems = null;
			isEmpty = false;
			// 0x2020 is one of the codes ReadValue treats as unresolved.
			Reader = ValueRepresentation.Create(0x2020);
			pixels = null;
			Flags = 0;
			parentDataSet = dataSet;
			IsInitialized = true;
		}

		Array CreatePixelArray(DicomDataSet dataSet)
		{
			Array result;
			int bytesPerSample;
			Type elementType;
			if (dataSet.BitsAllocated > 8)
			{
				if (dataSet.BitsAllocated > 16)
				{
					bytesPerSample = 4;
					elementType = typeof(uint);
				}
				else
				{
					bytesPerSample = 2;
					elementType = typeof(ushort);
				}
			}
			else
			{
				bytesPerSample = 1;
				elementType = typeof(byte);
			}
			int height = dataSet.Size.Height;
			int width = dataSet.Size.Width;
			int planes = dataSet.Planes;
			int planarConfig = dataSet.PlanarConfig;
			int frames = dataSet.FrameCount;
			// Planes widen each row when planarConfig is 0 and add rows otherwise; for example,
			// 512x512 with 3 planes becomes 1536 wide or 1536 high.
			if (planarConfig != 0)
			{
				height *= planes;
			}
			else
			{
				width *= planes;
			}
			// Indexed as [column, row, frame], while each frame buffer is consumed row by row.
			result = Array.CreateInstance(elementType, width, height, frames);
			switch (bytesPerSample)
			{
			    case 1:
			    {
				    for (int frame = 0; frame < frames; frame++)
				    {
					    // Frames are requested by 1-based number, and pixels must already be set.
					    byte[] bytes = pixels.ReadFrameAsUInt16(frame + 1, dataSet, null).ad();
					    int index = 0;
					    for (int row = 0; row < height; row++)
					    {
						    for (int column = 0; column < width; column++)
						    {
							    result.SetValue(bytes[index], column, row, frame);
							    index++;
						    }
					    }
				    }
				    break;
			    }

			    case 2:
			    {
				    for (int frame = 0; frame < frames; frame++)
				    {
					    ushort[] words = pixels.ReadFrameAsByte(frame + 1, dataSet, null).ae();
					    int index = 0;
					    for (int row = 0; row < height; row++)
					    {
						    for (int column = 0; column < width; column++)
						    {
							    result.SetValue(words[index], column, row, frame);
							    index++;
						    }
					    }
				    }
				    break;
			    }

			    case 4:
			    {
				    for (int frame = 0; frame < frames; frame++)
				    {
					    byte[] bytes = pixels.ReadFrameAsUInt16(frame + 1, dataSet, null).ad();
					    int offset = 0;
					    for (int row = 0; row < height; row++)
					    {
						    for (int column = 0; column < width; column++)
						    {
							    // Each sample takes four consecutive bytes in platform byte order.
							    result.SetValue(BitConverter.ToUInt32(bytes, offset), column, row, frame);
							    offset += 4;
						    }
					    }
				    }
				    break;
			    }
			}

			return result;
		}

		public bool IsNull
		{
			get
			{
				if ((object)this == NullAttribute)
				{
					return true;
				}
				if (isEmpty)
				{
					return true;
				}
				// Only attributes whose implicit VR reports long length reach the formatting
				// check.
				if (!GetImplicitVr(parentDataSet).IsLongLength())
				{
					return false;
				}
				return FormatValue(parentDataSet) == "";
			}
		}
	}
}
