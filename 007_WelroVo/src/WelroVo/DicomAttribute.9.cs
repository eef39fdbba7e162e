/*
 * Reads DICOM sequence items from a codec stream and works out concrete value representations for
 * ambiguous VR codes. ReadSequenceContents reads each item header (group, element tag, length). It
 * then reads the item's attributes into a new data set until the declared length is used up or a
 * 0xfffe delimiter appears. Each item is keyed by its stream offset and added to the attribute's
 * sequence. LookupVr turns OX, XS and XW into a concrete VR using the data set's pixel settings,
 * with GetPixelVr handling the pixel case; Reset clears the attribute's value state.
 */
using System;
using System.Collections.ObjectModel;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// DICOM attributes are the data elements which constitute a complete DICOM object
	/// </summary>
	public partial class DicomAttribute : IDisposable
	{
        /// <summary>
        /// Returns the header and content bytes consumed; abort reports that the data turned out
        /// not to be a sequence.
        /// </summary>
        private UInt32 ReadSequenceContents(DicomDataCodec stream, Priority2 tic, DicomDataSet ds, UInt32 byteLength, bool sizeLimited, out bool abort)
        {
            UInt32 bytesRead = 0;
            UInt32 itemLength = 0;
            abort = false;
            DicomDataSetCollection dsc = new DicomDataSetCollection();
            sequence = dsc;
            UInt16 itemTag = 0xe000;
            // Runs until byteLength is reached or a tag other than the item tag 0xe000 is read.
            while (bytesRead < byteLength && itemTag == 0xe000)
            {
                uint itemStart = (uint)stream.BytesRead;
                ushort tagGroup = 0xfffe;
                bytesRead += stream.ReadUInt16Element(tic, ref tagGroup, ReadOptions.a);

                // not a sequence after all
                if (sizeLimited && tagGroup != 0xfffe && dsc.Count == 0)
                {
                    stream.PopChunk(ReadOptions.a);
                    stream.PopChunk(ReadOptions.a);
                    VRType = CVRType.OB;
                    abort = true;
                    return 0;
                }

                bytesRead += stream.ReadUInt16Element(tic, ref itemTag, ReadOptions.a);

                if (stream.GetReadBehaviours().TolerateBadSequenceEndMarkerLength && stream.GetReadLimit() == 2
                    && this.Group2 == 0x40 && this.Element2 == 0x275 && itemTag == 0xe0dd && dsc.Count > 0)
                {
                    stream.PopChunk(ReadOptions.a);
                    stream.PopChunk(ReadOptions.a);
                }

                bytesRead += stream.ReadUInt32Element(tic, ref itemLength, ReadOptions.a);

                if (itemTag != 0xe000) // sequence end marker
                    break;

                DicomDataSet itemDs = new DicomDataSet(ValidationTypes.None);
                if (dsc.Count > 0)
                    Logger.LogAttribute(this, stream, tic, Logger.DumpMode.Rule);
                // The offset-keyed entry is added before the icon check, so discarded items still
                // appear in c.
                dsc.c.Add((long)itemStart, itemDs);

                // Nested items share the outermost validation data set rather than chaining
                // through each level.
                DicomDataSet vDs = ds.ValidationDataSet;
                if (vDs != null)
                    itemDs.ValidationDataSet = vDs;
                else
                    itemDs.ValidationDataSet = ds;

                int itemGroup = 0;
                int itemElement = 0;
                UInt32 contentLength = 0;
                // Stops on reaching itemLength, at stream end, or after a 0xfffe tag with a
                // non-zero element; when itemLength is uint.MaxValue, only the last two can stop
                // it.
                while (contentLength < itemLength && (itemGroup != 0xfffe || itemElement == 0))
                {
                    if (stream.IsFinished)
                        break;
                    DicomAttribute a = new DicomAttribute(itemDs);
                    contentLength += a.ReadElement(stream, tic, itemDs);
                    itemGroup = a.Group2;
                    itemElement = a.Element2;
                    // Delimiter tags are counted in contentLength but are not stored in the item.
                    if (a.Group2 != 0xfffe && a.Element2 != 0)
                        itemDs.Add(a);
                }

                #region Check consistency

                // uint.MaxValue marks an undefined length, so no mismatch is checked for it.
                if (itemLength != uint.MaxValue && itemLength != contentLength)
                {
                    Logger.LogDirection(stream, tic, LogLevel.L_WARN, "Inconsistent Sequence Length");
                    if (stream.GetReadBehaviours().TryToCorrectSequenceItemLength && contentLength > itemLength
                        && stream.GetReadLimit() > 0 && this.Group2 % 2 > 0)
                    {
                        // Only for odd (private) groups: with itemLength 100 and contentLength
                        // 104, four chunks are popped.
                        uint excess = contentLength - itemLength;
                        for (uint i = 0; i < excess; i++)
                            stream.PopChunk(ReadOptions.a);
                    }
                }

                #endregion

                // Adds the measured content length, not the declared one.
                bytesRead += contentLength;

                bool keepItem = true;
                if (stream.GetReadBehaviours().DiscardBadIcons && itemDs.Pixels != null && itemDs.Pixels.isCached)
                {
                    Logger.LogDirection(stream, tic, LogLevel.L_WARN, "Bad Icon Discarded");
                    keepItem = false;
                }

                if (keepItem)
                    ((Collection<DicomDataSet>)dsc).Add(itemDs);
            }

            return bytesRead;
        }

		/// <summary>
		/// With ds null, bits stays 16 and the result is OW; with 8 bits, OW is used only when the
		/// VR string reports implicit little endian, else OB.
		/// </summary>
		internal static CVRType GetPixelVr(DicomDataSet ds, string VR) 
		{

			int bits = 16;
            if( ds!=null)
				bits = ds.BitsAllocated;

			if (bits > 8)
				return CVRType.OW;

			if (!DicomUtilities.IsNotImplicitVRLittleEndian(VR))
				return CVRType.OW;

			return CVRType.OB;

		}

		/// <summary>
		/// A VR already known and unambiguous is kept; otherwise the dictionary entry for this tag
		/// is resolved.
		/// </summary>
		private CVRType LookupVr(DicomDataSet ds, string VR) 
		{
            if (this.VRType != CVRType.NULL && this.VRType != CVRType.OX
                && this.VRType != CVRType.XS && this.VRType != CVRType.XW)
                return this.VRType;

            // need some additional info
            CVRType vr1 = CDataDict.FindVR(this.Group2, this.Element2, ds);

			bool sign = false;
			if (ds != null)
				sign = ds.PixelRepresentation > 0;

			switch(vr1) 
			{
				case CVRType.OX:
					if (this.pixels == null || this.pixels.GetVrType() == CVRType.NULL)
						return GetPixelVr(ds, VR);
					return this.pixels.GetVrType();

				case CVRType.XS:
					if (sign)
						return CVRType.SS;
					return CVRType.US;

				case CVRType.XW:
					// For example, a DataLength of 100 gives US and one of 70000 gives OW.
					if (DataLength < 65536)
						return CVRType.US;
					return CVRType.OW;
			}
			return vr1;
		}

        /// <summary>
        /// Leaves IsEncoded true and attaches the attribute to ds, with all value holders cleared.
        /// </summary>
        private void Reset(DicomDataSet ds)
        {
			ValueBytes = null;
			pixels = null;
			sequence = null;
			this.IsEmpty = false;
			VRType = CVRType.NULL;
			DataSet = ds;
            IsEncoded = true;
        }
	}
}
