using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM image, which may be single frame or multiframe.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Replaces the image content with a bitmap taken from the Windows clipboard. Clipboard
		/// access requires an STA thread.
		/// </summary>
		public void Paste()
		{
			// If the clipboard holds no bitmap, GetData returns null and that null is passed
			// straight to Import; GetDataObject can also return null when the clipboard is empty.
			Bitmap b = (Bitmap)Clipboard.GetDataObject().GetData(typeof(Bitmap));
			Import(b);
		}

		/// <summary>
		/// Returns the size of the cell in which the image is displayed.
		/// </summary>
		/// <param name="Viewer">The associated viewer control.</param>
		/// <returns></returns>
		public Size CellSize(DicomViewer Viewer)
		{
			// If this image is not in the viewer's Images, IndexOf returns -1, and that index is
			// passed on to RectangleAt unchanged.
			int index = Viewer.Images.IndexOf(this);
			Rectangle r = Viewer.GetCellRectangle(index, this);
			return r.Size;
		}

		/// <summary>
		/// Returns the location of the cell in which the image is displayed in the associated viewer control.
		/// </summary>
		/// <param name="Viewer">The associated viewer control.</param>
		public Point CellLocation(DicomViewer Viewer)
		{
			// Uses the same lookup as CellSize, so the location and size refer to the same cell
			// for a given viewer.
			int index = Viewer.Images.IndexOf(this);
			Rectangle r = Viewer.GetCellRectangle(index, this);
			return r.Location;
		}

		/// <summary>
		/// Delegates to the data set, so the value follows whatever DataSet currently holds,
		/// including after a stream Read replaces it.
		/// </summary>
		internal string UncompressedPI
		{
			get
			{
				return DataSet.UncompressedPI;
			}
		}

		/// <summary>
		/// The result is whatever IsMonochrome reports for the current data set.
		/// </summary>
		internal bool HasUncompressedData()
		{
			return DataSet.IsMonochrome();
		}

		/// <summary>
		/// Reads a DICOM file by file name and caches any data or image it contains. Exceptions are thrown in the event of problems.
		/// </summary>
		/// <param name="FileName">The file name including path to the file to be read.</param>
		/// <param name="readBehaviours">Specifies how the file should be read e.g. whether files without Part 10 headers should be silently accepted.</param>
		public void Read(string FileName, ReadBehaviours readBehaviours = null)
		{
			DataSet.Read(FileName, readBehaviours);
		}

		/// <summary>
		/// Reads a DICOM file from a stream and caches any data or image it contains. Exceptions are thrown in the event of problems.
		/// </summary>
		/// <param name="Stream">The stream to be read.</param>
		/// <param name="readBehaviours">Specifies how the file should be read e.g. whether files without Part 10 headers should be silently accepted.</param>
		public void Read(Stream Stream, ReadBehaviours readBehaviours = null)
		{
			// Unlike the path and byte-array overloads, which read into the existing DataSet, this
			// replaces DataSet with a new object, so any reference held to the old data set keeps
			// the previous contents.
			DataSet = new DicomDataSet(Stream, readBehaviours);
		}

		/// <summary>
		/// Reads a DICOM file from a byte array and caches any data or image it contains. Exceptions are thrown in the event of problems.
		/// </summary>
		/// <param name="Array">The byte array containing the file to be read.</param>
		/// <param name="readBehaviours">Specifies how the file should be read e.g. whether files without Part 10 headers should be silently accepted.</param>
		public void Read(byte[] Array, ReadBehaviours readBehaviours = null)
		{
			DataSet.Read(Array, readBehaviours);
		}

		/// <summary>
		/// Reads a DICOM file (including those on remote servers) by a URL specification. Exceptions are thrown in the event of problems.
		/// </summary>
		/// <param name="URL">The URL of the file.</param>
		public void ReadURL(string URL)
		{
			// WebClient is disposed after the download; the downloaded bytes remain valid for
			// Read.
			using (WebClient client = new WebClient())
			{
				// The whole response is downloaded into memory before parsing, and download
				// failures surface as WebException from WebClient. No read behaviours are passed,
				// so default reading rules apply.
				Read(client.DownloadData(URL), null);
			}
		}

		/// <summary>
		/// Writes or compresses the file to pixel data with a given transfer syntax using Part 10 header.
		/// </summary>
		/// <param name="FileName">The name of the file to be written including path.</param>
		/// <param name="TransferSyntax">The transfer syntax to use.</param>
		/// <param name="Quality">The amount of image degradation. Not all transfer syntaxes support this.</param>
		public void Write(string FileName, string TransferSyntax, object Quality)
		{
			DataSet.Write(FileName, TransferSyntax, Quality);
		}

		/// <summary>
		/// Writes or compresses the file to pixel data in a given format either Part 10 or Native.
		/// </summary>
		/// <param name="FileName">The name of the file to be written including path.</param>
		/// <param name="isPart10">True for Part 10, false for Native.</param>
		public void Write(string FileName, bool isPart10)
		{
			DataSet.Write(FileName, isPart10);
		}

		/// <summary>
		/// Writes the file using a given transfer syntax with Part 10 header.
		/// </summary>
		/// <param name="FileName">The name of the file to be written including path.</param>
		/// <param name="TransferSyntax">The DICOM transfer syntax.</param>
		public void Write(string FileName, string TransferSyntax)
		{
			DataSet.Write(FileName, TransferSyntax);
		}

		/// <summary>
		/// Writes the file with Part 10 header.
		/// </summary>
		/// <param name="FileName">The name of the file to be written including path.</param>
		public void Write(string FileName)
		{
			DataSet.Write(FileName);
		}

		/// <summary>
		/// Stream overloads mirror the file-name overloads and write to the caller's stream without
		/// opening or closing it here.
		/// </summary>
		public void Write(Stream Stream, string TransferSyntax, object Quality)
		{
			DataSet.Write(Stream, TransferSyntax, Quality);
		}

		public void Write(Stream Stream, bool isPart10)
		{
			DataSet.Write(Stream, isPart10);
		}

		public void Write(Stream Stream, string TransferSyntax)
		{
			DataSet.Write(Stream, TransferSyntax);
		}

		public void Write(Stream Stream)
		{
			DataSet.Write(Stream);
		}

		/// <summary>
		/// Array is assigned by the data set's writer; it receives the complete encoded output.
		/// </summary>
		public void Write(out byte[] Array, string TransferSyntax, object Quality)
		{
			DataSet.Write(out Array, TransferSyntax, Quality);
		}

		public void Write(out byte[] Array, bool isPart10)
		{
			DataSet.Write(out Array, isPart10);
		}

		public void Write(out byte[] Array, string TransferSyntax)
		{
			DataSet.Write(out Array, TransferSyntax);
		}

		public void Write(out byte[] Array)
		{
			DataSet.Write(out Array);
		}
	}
}
