/*
 * Decides which nested datasets apply to this image and frame, exposes label, overlay and frame
 * properties, and finds overlay bits for drawing. FindFrameDataSet and FindReferencedDataSet
 * return the first sequence item that IsReferencedFrame accepts. RenderOverlay picks an overlay
 * source, either a separate data element or bits inside 16-bit pixel values, then hands it with
 * rows and columns to RenderPixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Management;

using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
        /// <summary>
        /// Returns true when ds has no ReferencedImageSequence, so such datasets apply to every
        /// frame. Otherwise only items whose referenced SOP instance UID equals InstanceUID count;
        /// with no frame numbers, or with Simple set, a match accepts any frame, else i must be
        /// listed. No match returns false. Example: frame numbers 2 and 5 accept i = 5 but reject i
        /// = 3.
        /// </summary>
        internal bool IsReferencedFrame(DicomDataSet ds, int i, bool Simple)
		{
			DicomAttribute s1 = ds.GetAttributeByKeyword(Keyword.ReferencedImageSequence);
			if (!s1.Exists)
				return true;
			if (s1.sequence == null)
				return true;
			var SOPInstanceUID = InstanceUID;
			foreach (var item in s1.ToSequenceCollection())
			{
				var ReferencedSOPInstanceUID = item.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String;
				if (ReferencedSOPInstanceUID == SOPInstanceUID)
				{
					var ReferencedFrameNumber = item.GetAttributeByKeyword(Keyword.ReferencedFrameNumber);
					if (!ReferencedFrameNumber.ExistsWithValue | Simple)
						return true;
					// GetIntValue is indexed from 1 here, so rf runs from 1 to ValueCount
					// inclusive.
					int rf = 1;
					while (rf <= ReferencedFrameNumber.ValueCount())
					{
						if (ReferencedFrameNumber.GetIntValue(rf) == i)
							return true;
						rf++;
					}
				}
			}
			return false;
		}
		
        internal bool IsCurrentFrameReferenced(DicomDataSet ds, bool Simple)
		{
			return IsReferencedFrame(ds, Frame, Simple);
		}
		internal DicomDataSet FindReferencedDataSet(DicomAttribute a, bool Simple)
		{
			return FindFrameDataSet(a, Frame, Simple);
		}

		/// <summary>
		/// Returns null when a is absent or has no sequence; otherwise the first accepting item
		/// wins, even if later items also reference frame i.
		/// </summary>
		internal DicomDataSet FindFrameDataSet(DicomAttribute a, int i, bool Simple)
		{
			if (!a.Exists)
				return null;
			if (a.sequence == null) 
				return null;
			foreach (var ds in a.sequence) 
			{
                if (IsReferencedFrame(ds, i, Simple))
                    return ds;
			}
			return null;
		}

		public DicomLabelCollection Labels
		{
			get
			{
				return labels;
			}
            set
            {
                // Detaching from the previous collection stops its changes reaching this image;
                // caches are cleared because rendered output may hold the old labels.
                if (labels != null)
                {
                    labels.LabelsChanged -= OnLabelsChanged;
                }
                labels = value;
                labels.LabelsChanged += OnLabelsChanged;
                ClearDisplayCaches();
            }
		}

        /// <summary>
        /// Indicates whether overlays are visible
        /// </summary>
		public bool[] OverlayVisible
        {
            get
            {
                return overlayFlags;
            }
            private set
            {
                overlayFlags = value;
            }
        }

        /// <summary>
        /// Overlay colour
        /// </summary>
        public Color[] OverlayColour
        {
            get
            {
                return colourTable;
            }
            private set
            {
                colourTable = value;
            }
        }

        /// <summary>
        /// Number of frames in this image
        /// </summary>
        public int FrameCount
        {
            get
            {
                return DataSet.FrameCount;
            }
        }

        /// <summary>
        /// The current frame (number). 1 is the first frame.
        /// </summary>
        public int Frame
        {
            get
            {
                return bitDepth;
            }
            // Setting goes through SetFrame with both flags false.
            set
            {
                SetFrame(value, false, false);
            }
        }

        void RenderOverlay(DrawType drawType, byte[] output, int offset, int[] xp, int[] yp, Point[] clippedXp, Point[] clippedYp, int procCount, int cw, int ww, int columnsToProcess, int columnSkip, ushort Group, DicomDataSet ds, DicomDataSet dbg, int o, Color overlayColour, int fn, int frame)
        {
            DicomDataSet overlaySource = null;
            bool embedded = false;
            int bitPosition = 0;
            byte[] source = null;
            ushort[] source16 = null;
            bool hasOverlay = false;
            var overlayData = ds.GetAttributeByTag(Group, (ushort)0x3000);
            var frameOverlayData = dbg.GetAttributeByTag(Group, (ushort)0x3000);

            // ds is checked before dbg, so ds wins when both carry overlay data.
            if (overlayData.ExistsWithValue)
            {
                hasOverlay = true;
                source = overlayData.RawData as byte[];
                overlaySource = ds;
            }
            else if (frameOverlayData.ExistsWithValue)
            {
                hasOverlay = true;
                source = frameOverlayData.RawData as byte[];
                overlaySource = dbg;
            }

            // Embedded bits are used only when dbg is ds itself or ds carries the group's 0x1001
            // element, and the bit position is at or above BitsStored. Example: BitsStored 12 with
            // bit position 15 passes, so frame's pixels are fetched with bitPosition 15; position
            // 8 leaves hasOverlay false and nothing is drawn.
            if (!hasOverlay)
            {
                if ((object)dbg == (object)ds || ds.GetAttributeByTag(Group, (ushort)0x1001).ExistsWithValue)
                {
                    if (dbg.GetAttributeByTag(Group, (ushort)258).ExistsWithValue && dbg.GetAttributeByTag(Group, (ushort)258).GetFirstUInt16() >= dbg.BitsStored)
                    {
                        source16 = GetUShortPixels(frame, null);
                        hasOverlay = true;
                        overlaySource = dbg;
                        embedded = true;
                        bitPosition = overlaySource.GetAttributeByTag(Group, (ushort)258).GetFirstUInt16();
                    }
                }
            }

            if (hasOverlay)
            {
                // Rows and columns come from whichever dataset supplied the overlay, which may
                // differ from ds.
                int rows = overlaySource.GetAttributeByTag(Group, (ushort)0x0010).GetFirstUInt16();
                int columns = overlaySource.GetAttributeByTag(Group, (ushort)0x0011).GetFirstUInt16();
                RenderPixels(drawType, output, offset, xp, yp, clippedXp, clippedYp, procCount, cw, ww, columnsToProcess, columnSkip, source, source16, o, overlayColour, fn, embedded, bitPosition, columns, rows, (int)Group, ds);
            }
        }
    }
}
