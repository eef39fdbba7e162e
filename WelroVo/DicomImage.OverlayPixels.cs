/*
 * Paints the set bits of one overlay plane onto an already rendered pixel buffer in the buffer's
 * own pixel format, and builds an imported label object. Overlay bits are read either from a
 * chosen bit of each stored pixel value (embedded) or from a packed bit mask. Each output pixel is
 * mapped back to an overlay coordinate through the row and column point tables and the overlay
 * origin. Pixels outside the overlay rectangle or with a clear bit are left untouched.
 */
#pragma warning disable 1587

#region Using Directives

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

#endregion

namespace WelroVo
{
    #region Public Classes
    #endregion

    /// <summary>
    /// A class for processing the pixel data from a Dicom file
    /// </summary>
    public partial class DicomImage: IDisposable
    {
        #region Public Types
        #endregion


        #region Manifest Constants
        #endregion


        #region Variables
        #endregion


        #region Constructors
        #endregion


        #region Destructor
        #endregion


        #region Delegates and Events
        #endregion


        #region Public Interface
        #endregion

        #region Static Methods
        #endregion


        #region Internal Interface
        #endregion


        #region Private Methods
        /// <summary>
        /// Walks rowCount by columnCount output pixels, advancing pixelStep bytes per column and
        /// rowStride bytes per row from offset, and writes value or color only where the mapped
        /// overlay bit is set.
        /// </summary>
        private void RenderOverlayPixels(DrawType drawType, byte[] pixels, int offset, Point[] rowPoints, Point[] columnPoints, int columnCount, int rowCount, int rowStride, int pixelStep, byte[] mask, ushort[] pixelValues, int value, Color color, int colorBits, bool embedded, int bitPosition, int overlayColumns, int overlayRows, int group, DicomDataSet dataset)
        {
          int originColumn = 0;
          int originRow = 0;
          int columnLimit,rowLimit;
          byte b,g,r,high,low;

          // Overlay Origin is 1-based row then column; without at least two short values the
          // origin stays at 0,0, so origin (1,1) also yields 0,0.
          if(dataset[group,0x0050].Exists && dataset[group,0x0050].VM >= 2 && dataset[group,0x0050].Value is short[])
          {
            short [] origin = dataset[group,0x0050].Value as short [];
            originColumn = origin[1] - 1;
            originRow = origin[0] - 1;
          }

          // The overlay covers originColumn up to, but not including, columnLimit, and likewise
          // for rows.
          columnLimit = originColumn+overlayColumns;
          rowLimit = originRow+overlayRows;

          b = 0; g = 0; r = 0;
          // For value 0x1234, high is 0x12 and low is 0x34; MONO16 stores low first.
          high = (byte)(value >> 8);
          low = (byte)(value & 255);

          switch(drawType)
          {
            case DrawType.RGB:
            case DrawType.BGR:
              r = color.R;
              g = color.G;
              b = color.B;
              break;
          }

          // Swapping red and blue makes the shared write order at index, index+1 and index+2
          // produce B, G, R bytes.
          if(drawType == DrawType.BGR)
          {
            byte swap = r;
            r = b;
            b = swap;
          }

          if(embedded)
          {
            // The clamped width becomes the row length when indexing pixelValues below.
            overlayColumns = Math.Min(overlayColumns, Size.Width);

            for(int row = 0; row < rowCount; row++)
            {
              int index = offset + rowStride * row;
              for(int column = 0; column < columnCount; column++, index += pixelStep)
              {
                // The column point is shifted by the row point's offset from the first column
                // point; with columnPoints[0]=(10,20), columnPoints[3]=(13,20) and
                // rowPoints[2]=(10,22), column 3 of row 2 maps to (13,22).
                Point position = columnPoints[column]+new Size(rowPoints[row])-new Size(columnPoints[0]);
                if(position.X >= columnLimit || position.Y >= rowLimit || position.X < originColumn || position.Y < originRow)
                  continue;

                int source = (position.Y-originRow)*overlayColumns+position.X-originColumn;
                if(source < 0 || source >= pixelValues.Length)
                  continue;
                // Only bit bitPosition of the stored value decides whether this pixel belongs to
                // the overlay.
                if(((pixelValues[source] >> bitPosition) & 1) == 0)
                  continue;

                switch(drawType)
                {
                  case DrawType.RGB:
                  case DrawType.BGR:
                    pixels[index] = r;
                    pixels[index+1] = g;
                    pixels[index+2] = b;
                    break;
                  case DrawType.PALETTE8:
                  case DrawType.MONO8:
                    pixels[index] = (byte)value;
                    break;
                  case DrawType.MONO16:
                    pixels[index] = low;
                    pixels[index+1] = high;
                    break;
                }
              }
            }
          }
          else
          {
            for(int row = 0; row < rowCount; row++)
            {
              int index = offset + rowStride * row;
              // The row shift is the same for every column, so it is computed once per row.
              Size shift = new Size(rowPoints[row])-new Size(columnPoints[0]);
              for(int column = 0; column < columnCount; column++, index += pixelStep)
              {
                Point point = columnPoints[column];
                int x = point.X + shift.Width;
                int y = point.Y + shift.Height;
                if(x >= columnLimit || y >= rowLimit || x < originColumn || y < originRow)
                  continue;

                // Mask bits run row by row at overlayColumns per row; with 512 columns,
                // y-originRow of 1 and x-originColumn of 3, bit 515 is bit 3 of byte 64.
                int bit = (y-originRow)*overlayColumns+x-originColumn;
                if(bit < 0 || bit / 8 >= mask.Length)
                  continue;
                if((mask[bit / 8] & BitMasks[bit & 7]) == 0)
                  continue;

                switch(drawType)
                {
                  case DrawType.RGB:
                  case DrawType.BGR:
                    pixels[index] = r;
                    pixels[index+1] = g;
                    pixels[index+2] = b;
                    break;
                  case DrawType.PALETTE8:
                  case DrawType.MONO8:
                    pixels[index] = (byte)value;
                    break;
                  case DrawType.MONO16:
                    pixels[index] = low;
                    pixels[index+1] = high;
                    break;
                }
              }
            }
          }
        }

        private DicomLabel CreateImportedLabel()
        {
            object [] parms = null;

            // Invokes the parameterless constructor of the type held in ImportedLabelType; the as
            // cast yields null when the created object is not a DicomLabel.
            return DicomLabel.ImportedLabelType.GetConstructor(Type.EmptyTypes).Invoke(parms) as DicomLabel;
        }


        #endregion
    }
}
