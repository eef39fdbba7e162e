/*
 * Thin wrapper around a DicomDataSet: attribute lookup, patient and accession properties, and
 * every read and write overload forward to the DataSet field. Each read overload replaces that
 * field with a new data set, so attribute access and writes need a prior read or another
 * assignment of DataSet. Paste sends a clipboard bitmap to Import, and CellSize and CellLocation
 * ask a DicomViewer for the rectangle of this image's cell. SnapToEdges pulls a coordinate onto a
 * range boundary when it lies close to it.
 */
using System;
using System.IO;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using WelroVo.Enums;

namespace WelroVo
{
   public partial class DicomImage : IDisposable
   {
        /// <summary>
        /// Looks up the current DataSet on every access, so after a new read the same group and
        /// element pair returns the newly loaded attribute.
        /// </summary>
        public DicomAttribute this[int Group, int Element]
        {
            get
            {
                return DataSet[Group, Element];
             }
        }


        public DicomAttribute this[Keyword Keyword] { get { return DataSet[Keyword]; } }
        public string PatientID { get { return DataSet.PatientID; } set { DataSet.PatientID = value; } }
        public string AccessionNumber { get { return DataSet.AccessionNumber; } set { DataSet.AccessionNumber = value; } }

        public void Paste()
      {
         // GetData returns null when the clipboard holds no bitmap, and that null is passed on to
         // Import unchanged.
         Bitmap image = (Bitmap)Clipboard.GetDataObject().GetData(typeof(Bitmap));
         Import(image);
      }

      public Size CellSize(DicomViewer Viewer)
      {
         // IndexOf gives -1 when this image is not in the viewer's list, and that -1 goes to
         // CellRectangle as is.
         int index = Viewer.Images.IndexOf(this);
         Rectangle rect = Viewer.CellRectangle(index, this);
         return rect.Size;
      }

      public Point CellLocation(DicomViewer Viewer)
      {
         int index = Viewer.Images.IndexOf(this);
         // Computes the same rectangle as CellSize and keeps only its corner, so the two results
         // always describe one cell.
         Rectangle rect = Viewer.CellRectangle(index, this);
         return rect.Location;
      }


        internal string UncompressedPI { get { return DataSet.UncompressedPI; } }
        /// <summary>
        /// Only a data set that reports itself monochrome counts as valid here, so colour data
        /// returns false.
        /// </summary>
        internal bool HasValidData() { return DataSet.IsMonochrome(); }

        public void Read(string FileName)
      {
         // Each read builds a fresh data set, so attributes from an earlier read are discarded,
         // not merged.
         DataSet = new DicomDataSet(FileName);
      }

      public void ReadEncrypted(string FileName, string Password)
      {
         DataSet = new DicomDataSet(FileName, Password);
      }

      public void Read(Stream Stream)
      {
         DataSet = new DicomDataSet(Stream);
      }

      public void ReadEncrypted(Stream Stream, string Password)
      {
         DataSet = new DicomDataSet(Stream, Password);
      }

      public void ReadURL(string URL)
      {
         // The whole response is downloaded into memory and then parsed through the byte array
         // overload, and the client is disposed afterwards.
         using (WebClient client = new WebClient())
            Read(client.DownloadData(URL));
      }

      public void Read(byte[] Array)
      {
         DataSet = new DicomDataSet(Array);
      }

      public void ReadEncrypted(byte[] Array, string Password)
      {
         DataSet = new DicomDataSet(Array, Password);
      }

      public void Write(string FileName, string TransferSyntax, object Quality)
      {
         DataSet.Write(FileName, TransferSyntax, Quality);
      }

      public void WriteEncrypted(string FileName, string TransferSyntax, object Quality, string Password)
      {
         // Passes null for the argument between Quality and Password; the other encrypted file
         // overloads use shorter WriteEncrypted forms.
         DataSet.WriteEncrypted(FileName, TransferSyntax, Quality, null, Password);
      }

      public void Write(string FileName, bool isPart10)
      {
         DataSet.Write(FileName, isPart10);
      }

      public void WriteEncrypted(string FileName, bool isPart10, string Password)
      {
         DataSet.WriteEncrypted(FileName, isPart10, Password);
      }

      public void Write(string FileName, string TransferSyntax)
      {
         DataSet.Write(FileName, TransferSyntax);
      }

      public void WriteEncrypted(string FileName, string TransferSyntax, string Password)
      {
         DataSet.WriteEncrypted(FileName, TransferSyntax, Password);
      }

      public void Write(string FileName)
      {
         DataSet.Write(FileName);
      }

      public void WriteEncrypted(string FileName, string Password)
      {
         DataSet.WriteEncrypted(FileName, Password);
      }

      public void Write(Stream Stream, string TransferSyntax, object Quality)
      {
         DataSet.Write(Stream, TransferSyntax, Quality);
      }

      public void WriteEncrypted(Stream Stream, string TransferSyntax, object Quality, string Password)
      {
         DataSet.WriteEncrypted(Stream, TransferSyntax, Quality, Password);
      }

      public void Write(Stream Stream, bool isPart10)
      {
         DataSet.Write(Stream, isPart10);
      }

      public void WriteEncrypted(Stream Stream, bool isPart10, string Password)
      {
         DataSet.WriteEncrypted(Stream, isPart10, Password);
      }

      public void Write(Stream Stream, string TransferSyntax)
      {
         DataSet.Write(Stream, TransferSyntax);
      }

      public void WriteEncrypted(Stream Stream, string TransferSyntax, string Password)
      {
         DataSet.WriteEncrypted(Stream, TransferSyntax, Password);
      }

      public void Write(Stream Stream)
      {
         DataSet.Write(Stream);
      }

      public void WriteEncrypted(Stream Stream, string Password)
      {
         DataSet.WriteEncrypted(Stream, Password);
      }

      public void Write(out byte[] Array, string TransferSyntax, object Quality)
      {
         DataSet.Write(out Array, TransferSyntax, Quality);
      }

      public void WriteEncrypted(out byte[] Array, string TransferSyntax, object Quality, string Password)
      {
         // Unlike the other byte array overloads, this one and the transfer syntax variant below
         // call WriteToBytes directly, with true and nulls for the slots they do not use.
         DataSet.WriteToBytes(out Array, true, TransferSyntax, Quality, null, Password, null);
      }

      public void Write(out byte[] Array, bool isPart10)
      {
         DataSet.Write(out Array, isPart10);
      }

      public void WriteEncrypted(out byte[] Array, bool isPart10, string Password)
      {
         DataSet.WriteEncrypted(out Array, isPart10, Password);
      }

      public void Write(out byte[] Array, string TransferSyntax)
      {
         DataSet.Write(out Array, TransferSyntax);
      }

      public void WriteEncrypted(out byte[] Array, string TransferSyntax, string Password)
      {
         DataSet.WriteToBytes(out Array, true, TransferSyntax, null, null, Password, null);
      }

      public void Write(out byte[] Array)
      {
         DataSet.Write(out Array);
      }

      public void WriteEncrypted(out byte[] Array, string Password)
      {
         DataSet.WriteEncrypted(out Array, Password);
      }

      /// <summary>
      /// Snaps a coordinate to the lower or upper edge when it lies
      /// within a tolerance that depends on the scale.
      /// </summary>
      int SnapToEdges(int index, int low, int high, float scale)
      {
         // The tolerance widens as scale drops below 1 and stays at 2 above it: scale 0.5 gives 2
         // / 0.5 = 4, and scale 2 gives 2 / 1 = 2. With low 0, high 100 and scale 0.5, index 3
         // snaps to 0 and index 97 snaps to 100.
         float dif = 2f / System.Math.Min(scale, 1f);

         // The comparisons are strict, so an index exactly dif away stays put. Low is tested
         // first, so it wins when both edges are within reach.
         if (index > (low - dif) && index < (low + dif))
            return low;

         if (index > (high - dif) && index < (high + dif))
            return high;

         return index;
      }
   }
}
