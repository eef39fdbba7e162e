/*
 * Works out and reads the value of an attribute whose length is undefined or which sits inside
 * nested items. It first walks the item headers and their child attributes to count the value's
 * bytes. At nesting level one it then returns to the saved position and reads that many bytes in
 * one call. When icons are being read, a first header that does not open an item turns the
 * attribute into an OB value instead.
 */
using System;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
using FileSizeType = System.UInt32;

namespace WelroVo
{
    #region DICOM attribute
    /// <summary>
    /// DICOM Attribute.
    /// This class encapsulates the properties and operations associated with a
    /// <a href="doc:Tag">DICOM attribute</a>.
    /// These are the building blocks of the <a href="doc:Data%20set">DICOM data set</a>.
    /// </summary>
    public partial class DicomAttribute : IDisposable
    {
        #region methods

        /// <summary>
        /// Returns the value length counted at deeper nesting levels, or the result of
        /// reader.ReadValue at level one. It returns 0 with done set when the icon shortcut
        /// applies.
        /// </summary>
        private FileSizeType ReadValue2(DataElementCodec reader, ScanMode mode, DicomDataSet ds, uint maxLength, bool readIcons, out bool done, FileLogger logger)
        {
            FileSizeType bytesActuallyRead = 0;
            uint itemLength = 0;
            done = false;

            // These start values keep the outer loop running for its first pass. Outside
            // ScanMode.Default they are never replaced, so itemLength stays 0 and no child
            // attributes are parsed.
            ushort itemGroup = 65534;
            ushort itemElement = 57344;
            ushort[] shortValues = new ushort[] { itemGroup, itemElement };
            uint[] intValues = new uint[] { itemLength };
            FileSizeType valueLength = maxLength;

            // The scan below moves the reader forward, so the top level remembers where the value
            // starts and rewinds before reading it.
            if (reader.GetNestingLevel() == 1)
            {
                reader.SavePosition();
            }

            if (maxLength == uint.MaxValue || reader.GetNestingLevel() > 1)
            {
                int itemCount = 0;

                // The loop ends once the counted bytes reach maxLength or a header's element is
                // not 57344. With maxLength at uint.MaxValue, only the element check stops it.
                while (bytesActuallyRead < maxLength && itemElement == 57344)
                {
                    int tagIndex = 0;
                    // tagIndex is passed by ref to both tag reads, so the group and element land
                    // in successive slots of shortValues.
                    bytesActuallyRead += reader.WriteArray(mode, shortValues, ref tagIndex, 2u, TagKind.Default2, (uint)(reader.isBigEndian ? 2 : 0));

                    // Only the first header is tested, because itemCount is still zero before any
                    // item has been kept.
                    if (readIcons && shortValues[0] != 65534 && itemCount == 0)
                    {
                        reader.ReleaseSegment(TagKind.Default2);
                        reader.ReleaseSegment(TagKind.Default2);
                        VRType = CVRType.OB;
                        done = true;
                        return 0;
                    }

                    bytesActuallyRead += reader.WriteArray(mode, shortValues, ref tagIndex, 2u, TagKind.Default2, (uint)(reader.isBigEndian ? 2 : 0));
                    int lengthIndex = 0;
                    bytesActuallyRead += reader.WriteArray(mode, intValues, ref lengthIndex, 4u, TagKind.Default2, (uint)(reader.isBigEndian ? 4 : 0));

                    if (mode == ScanMode.Default)
                    {
                        itemGroup = shortValues[0];
                        itemElement = shortValues[1];
                        itemLength = intValues[0];
                    }

                    if (itemElement != 57344)
                    {
                        // Skips item parsing; the loop condition then fails because itemElement no
                        // longer equals 57344.
                        continue;
                    }

                    // A ruled line is logged before every item after the first, separating
                    // consecutive items.
                    if (itemCount > 0)
                    {
                        Logger.LogElement(this, reader, mode, Logger.LineStyle.Ruled);
                        if (logger != null)
                        {
                            logger.LogElement(this, reader, mode, FileLogger.LogPhase.End);
                        }
                    }

                    int childGroup = 0;
                    int childElement = 0;
                    FileSizeType itemBytesRead = 0;
                    DicomDataSet embeddedData = new DicomDataSet();

                    // Child attributes are read into a fresh data set until the item's declared
                    // length is used up. Reading also stops early when a child's group is 65534
                    // and its element is nonzero, or when the reader is complete.
                    while (itemBytesRead < itemLength)
                    {
                        if (childGroup == 65534 && childElement != 0)
                        {
                            break;
                        }
                        if (reader.isComplete)
                        {
                            break;
                        }

                        DicomAttribute child = new DicomAttribute(embeddedData);
                        itemBytesRead += child.HasVrOverride(reader, mode, embeddedData, logger);
                        childGroup = child._Group;
                        childElement = child._Element;
                    }

                    bytesActuallyRead += itemBytesRead;
                    bool keepItem = true;

                    // A discarded item still adds its bytes to the total but does not raise
                    // itemCount.
                    if (reader.GetReadBehaviours().DiscardBadIcons && embeddedData.Pixels != null && embeddedData.Pixels.isCached)
                    {
                        Logger.LogDirectional(reader, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                        if (logger != null)
                        {
                            logger.LogDirection(reader, mode, LogLevel.L_WARN, "Bad Icon Discarded");
                        }
                        keepItem = false;
                    }

                    if (keepItem)
                    {
                        itemCount++;
                    }
                }

                // The counted bytes replace maxLength as the length to read, which matters when
                // maxLength was uint.MaxValue.
                valueLength = bytesActuallyRead;

                if (reader.GetNestingLevel() == 1)
                {
                    reader.RestorePosition();
                }
            }

            if (reader.GetNestingLevel() != 1)
            {
                return valueLength;
            }

            // The offset is taken after the rewind, so it points at the value's first byte.
            SourceOffset = reader.bytesRead;
            FileSizeType result = reader.ReadValue(valueLength, TagKind.Default2, true);
            TransferSyntaxUID = (UID)ds.OriginalTS;
            return result;
        }

        #endregion
    }
    #endregion
}
