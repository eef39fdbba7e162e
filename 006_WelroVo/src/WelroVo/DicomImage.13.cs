#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using WelroVo.Enums;

#endregion

namespace WelroVo
{
    /// <summary>
    /// Encapsulates an image.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region Public Properties and Overrides

        internal StretchModes StretchModeUsingPS
        {
            get
            {
                // use the presentation state's displayed area if it has one, otherwise the image's own stretch mode
                DicomDataSet presentationState = GetPresentationStateFor(Frame);
                // The presentation state is looked up for the current frame only. Its stretch mode
                // is used only when the DisplayArea feature is enabled as well; a state that is
                // present but has the feature off falls back to the image's own mode.
                if (presentationState != null && HasFeature(PresentationStateFeatures.DisplayArea))
                    return GetStretchMode(presentationState);
                return stretchMode;
            }

        }

        /// <summary>
        /// Gets or sets the patients name.
        /// </summary>
        public string Name
        {
            get
            {
                // Patient fields are read from and written to the current DataSet, so replacing
                // the DataSet through Read also changes what these properties return.
                return DataSet.Name;
            }
            set
            {
                DataSet.Name = value;
            }
        }

        /// <summary>
        /// Gets or sets the value for Sex.
        /// </summary>
        public string Sex
        {
            get
            {
                return DataSet.Sex;
            }
            set
            {
                DataSet.Sex = value;
            }
        }

        /// <summary>
        /// Gets or sets the date of birth.
        /// </summary>
        public DateTime DateOfBirth
        {
            get
            {
                return DataSet.DateOfBirth;
            }
            set
            {
                DataSet.DateOfBirth = value;
            }
        }

        /// <summary>
        /// Gets the attribute at the specified tag location.
        /// </summary>
        public DicomAttribute this[int Group, int Element]
        {
            get
            {
                // Returns whatever the dataset's indexer gives for a tag that is absent; no lookup
                // is cached here.
                return DataSet[Group, Element];
            }
        }

        /// <summary>
        /// Gets the attribute using the DICOM keyword.
        /// </summary>
        public DicomAttribute this[Keyword Keyword]
        {
            get
            {
                return DataSet[Keyword];
            }
        }

        /// <summary>
        /// Gets or sets the id of the patient.
        /// </summary>
        public string PatientID
        {
            get
            {
                return DataSet.PatientID;
            }
            set
            {
                DataSet.PatientID = value;
            }
        }

        /// <summary>
        /// Gets or sets the value for accession number.
        /// </summary>
        public string AccessionNumber
        {
            get
            {
                return DataSet.AccessionNumber;
            }
            set
            {
                DataSet.AccessionNumber = value;
            }
        }

        /// <summary>
        /// Paste the Clipboard contents into this DicomImage.
        /// </summary>
        public void Paste()
        {
            // The cast and the GetData call assume the clipboard holds data; if it has no bitmap,
            // GetData returns null and a null image is passed on to Import. Clipboard access from
            // Windows Forms requires an STA thread.
            Bitmap image = (Bitmap)Clipboard.GetDataObject().GetData(typeof(System.Drawing.Bitmap));
            Import(image);
        }

        /// <summary>
        /// Gets the logical size of a rendered representation of the DICOM image onto a Viewer Panel.
        /// </summary>
        public Size CellSize(DicomViewer Viewer)
        {
            // IndexOf returns -1 when this image is not in the viewer's collection, and that -1 is
            // passed on unchanged as the cell position.
            int pos = Viewer.Images.IndexOf(this);
            // The same scaled cell rectangle is computed in CellLocation; the two methods must
            // stay consistent so size and location describe one cell.
            Rectangle z = Viewer.GetScaledCellArea(pos, this);
            return z.Size;
        }

        /// <summary>
        /// Gets the location of a rendered DICOM image onto a Viewer Panel.
        /// </summary>
        public Point CellLocation(DicomViewer Viewer)
        {
            // As in CellSize, an image not held by the viewer yields a position of -1.
            int pos = Viewer.Images.IndexOf(this);
            Rectangle z = Viewer.GetScaledCellArea(pos, this);
            return z.Location;
        }

        /// <summary>
        /// Derived from the current DataSet on each access, not stored on the image.
        /// </summary>
        internal string UncompressedPI { get { return DataSet.UncompressedPI; } }

        #endregion Public Properties and Overrides

        #region Private Indexing

        // snaps a position onto either offset when it lies within a scale-dependent distance of it
        private int ClampWithinBounds(int position, int offset, int rescaledOffset, float scale)
        {
            // The snap distance is 2 divided by the scale, with the scale capped at 1 so the
            // distance is never below 2. At scale 0.5 it is 4; at scale 2 it stays 2. A scale of
            // zero makes the distance infinite, and a negative scale makes it negative so nothing
            // snaps.
            float step = 2f / Math.Min(scale, 1f);
            // Both comparisons are strict, so a position exactly one step away is not snapped. The
            // plain offset is tested first and wins when the two ranges overlap.
            if (position > offset - step && position < offset + step) return offset;
            // Only reached when the position is outside the window around offset; otherwise
            // returns the position unchanged.
            if (position > rescaledOffset - step && position < rescaledOffset + step) return rescaledOffset;
            return position;
        }
        #endregion

        #region Public Methods

        internal bool HasValidData() { return DataSet.IsMonochrome1(); }

        /// <summary>
        /// Reads DICOM data from the specified file, setting the Image's DataSet.
        /// </summary>
        /// <param name="FileName">
        /// The absolute path to the file containing the DICOM data.
        /// </param>
        public void Read(string FileName)
        {
            // The DataSet is replaced only after the new one is built, so a read that throws keeps
            // the previous data in place.
            DataSet = new DicomDataSet(FileName);
        }

        /// <summary>
        /// Reads DICOM data from the specified stream, setting the Image's DataSet.
        /// </summary>
        /// <param name="Stream">
        /// A Stream containing DICOM data.
        /// </param>
        public void Read(Stream Stream)
        {
            // As with the file overload, the old DataSet survives a failed parse. The stream's
            // position and ownership are left to the DicomDataSet constructor.
            DataSet = new DicomDataSet(Stream);
        }

        /// <summary>
        /// Reads DICOM data from the specified provided URL, setting the Image's DataSet.
        /// </summary>
        /// <param name="URL">
        /// The URL of file containing the DICOM data.
        /// </param>
        public void ReadURL(string URL)
        {
            // The whole response is downloaded into memory before parsing, and the WebClient is
            // disposed once the bytes are read. Download errors surface as exceptions from
            // DownloadData and leave the current DataSet untouched.
            using (WebClient client = new WebClient())
                Read(client.DownloadData(URL));
        }

        /// <summary>
        /// Reads DICOM data from the provided Byte Array locus
        /// </summary>
        /// <param name="Array">
        /// The byte array containing the DICOM data.
        /// </param>
        public void Read(byte[] Array)
        {
            // As with the other overloads, a failed parse leaves the existing DataSet in place.
            DataSet = new DicomDataSet(Array);
        }

        /// <summary>
        /// Writes DICOM data to the specified file optionally with transfer syntax options and Quality Setting for JPEG.
        /// </summary>
        /// <param name="FileName">
        /// The absolute path of the file where the DICOM data will be written.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to use when serialising the dataset to bytes.
        /// </param>
        /// <param name="Quality">
        /// The value type is not known at compile time. Quality is set for the transfer setting as follows:
        /// for Transfer Syntax JPEGPP. Quality is an integer between 1 and 31,
        /// for Transfer Syntax JPEG2KO for Quality an integer between 1 and 1000000000,
        /// for Transfer Syntax JPEG2KR for Quality an integer between 1 and 1000000000.
        /// </param>
        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            // The Quality value is passed through without checking; its meaning and range depend
            // on the chosen transfer syntax.
            DataSet.Write(FileName, TransferSyntax, Quality);
        }

        /// <summary>
        /// Writes DICOM data to the specified file optionally making a Part 10 format stream.
        /// </summary>
        /// <param name="FileName">
        /// The absolute path of the file where the DICOM data will be written.
        /// </param>
        /// <param name="isPart10">
        /// Whether or not to write a Part10 format DICOM stream.
        /// </param>
        public void Write(string FileName, bool isPart10)
        {
            DataSet.Write(FileName, isPart10);
        }

        /// <summary>
        /// Writes DICOM data to the specified file, specifying the Transfer Syntax.
        /// </summary>
        /// <param name="FileName">
        /// The absolute path of the file where the DICOM data will be written.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to be written with the Part10 dataset.
        /// </param>
        public void Write(string FileName, string TransferSyntax)
        {
            DataSet.Write(FileName, TransferSyntax);
        }

        /// <summary>
        /// Writes a Part10 format stream with the Transfer Syntax explicit VR.
        /// </summary>
        /// <param name="FileName">
        /// The absolute path of the file where the DICOM data will be written.
        /// </param>
        public void Write(string FileName)
        {
            DataSet.Write(FileName);
        }

        /// <summary>
        /// Writes DICOM data to the specified stream.
        /// </summary>
        /// <param name="Stream">
        /// A stream key for DICOM data.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to be written with the Part10 dataset.
        /// </param>
        /// <param name="Quality">
        /// The value type is not known at compile time. Quality is set for the transfer setting as follows:
        /// for Transfer Syntax JPEGPP. Quality is an integer between 1 and 31,
        /// for Transfer Syntax JPEG2KO for Quality an integer between 1 and 1000000000,
        /// for Transfer Syntax JPEG2KR for Quality an integer between 1 and 1000000000.
        /// </param>
        public void Write(Stream Stream, string TransferSyntax, object Quality)
        {
            // Quality is forwarded unchecked, as in the file overload.
            DataSet.Write(Stream, TransferSyntax, Quality);
        }

        /// <summary>
        /// Writes DICOM stream to the specified stream optionally making a Part 10 format stream.
        /// </summary>
        /// <param name="Stream">
        /// A valid stream key for the DICOM stream.
        /// </param>
        /// <param name="isPart10">
        /// Whether or not to write a Part10 format DICOM stream.
        /// </param>
        public void Write(Stream Stream, bool isPart10)
        {
            DataSet.Write(Stream, isPart10);
        }

        /// <summary>
        /// Writes DICOM data to the specified stream, specifying the Transfer Syntax.
        /// </summary>
        /// <param name="Stream">
        /// A valid stream key for the DICOM stream.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to be written with the Part10 dataset.
        /// </param>
        public void Write(Stream Stream, string TransferSyntax)
        {
            DataSet.Write(Stream, TransferSyntax);
        }

        /// <summary>
        /// Writes a Part10 format stream with the Transfer Syntax explicit VR.
        /// </summary>
        /// <param name="Stream">
        /// A valid stream key for the DICOM stream.
        /// </param>
        public void Write(Stream Stream)
        {
            DataSet.Write(Stream);
        }

        /// <summary>
        /// Writes DICOM data to a byte array with transfer syntax options and Quality Setting for JPEG .
        /// </summary>
        /// <param name="Array">
        /// A referenced byte array for the output.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to use when serialising the dataset to bytes.
        /// </param>
        /// <param name="Quality">
        /// The value type is not known at compile time. Quality is set for the transfer setting as follows:
        /// for Transfer Syntax JPEGPP. Quality is an integer between 1 and 31,
        /// for Transfer Syntax JPEG2KO for Quality an integer between 1 and 1000000000,
        /// for Transfer Syntax JPEG2KR for Quality an integer between 1 and 1000000000.
        /// </param>
        public void Write(out byte[] Array, string TransferSyntax, object Quality)
        {
            // Array is always assigned by the dataset's own Write, since it is an out parameter
            // there as well.
            DataSet.Write(out Array, TransferSyntax, Quality);
        }

        /// <summary>
        /// Writes DICOM byte array optionally making a Part 10 format stream.
        /// </summary>
        /// <param name="Array">
        /// A referenced byte array for the output.
        /// </param>
        /// <param name="isPart10">
        /// Whether or not to write a Part10 format DICOM stream.
        /// </param>
        public void Write(out byte[] Array, bool isPart10)
        {
            DataSet.Write(out Array, isPart10);
        }

        /// <summary>
        /// Writes DICOM data to a byte array with specifying the Transfer Syntax.
        /// </summary>
        /// <param name="Array">
        /// A referenced byte array for the output.
        /// </param>
        /// <param name="TransferSyntax">
        /// The transfer syntax uid to use when serialising the dataset to bytes.
        /// </param>
        public void Write(out byte[] Array, string TransferSyntax)
        {
            DataSet.Write(out Array, TransferSyntax);
        }

        /// <summary>
        /// Writes a Part10 format byte array with the Transfer Syntax explicit VR.
        /// </summary>
        /// <param name="Array">
        /// A referenced byte array for the output.
        /// </param>
        public void Write(out byte[] Array)
        {
            DataSet.Write(out Array);
        }

        #endregion Public Methods
    }
}
