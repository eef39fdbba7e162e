using System.IO;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomDataSet
    {
        /// <summary>
        /// Reads the DICOM3 dataset from the input stream after decrypting it.
        /// </summary>
        /// <param name="Stream">The input stream to read from.</param>
        /// <param name="Password">The decryption password, specifically the passphrase.</param>
        public void ReadEncrypted(Stream Stream, string Password)
        {
            // A null or empty password reads the stream as given.
            Read(string.IsNullOrEmpty(Password) ? Stream : EnvelopeCipher.EncryptToPasswordStream(Stream, Password));
        }

        /// <summary>
        /// Reads a file into the <see cref="WelroVo.DicomDataSet"/> after decrypting it.
        /// </summary>
        /// <param name="FileName">The full path to the file.</param>
        /// <param name="Password">The decryption password, specifically the passphrase.</param>
        public void ReadEncrypted(string FileName, string Password)
        {
            // Without a password the file is read by Read, which keeps it open for pixel data
            // that is read later.
            if (string.IsNullOrEmpty(Password))
            {
                Read(FileName);
                return;
            }
            Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_LOG, "Reading from file: " + FileName);
            using (FileStream f = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ReadEncrypted(f, Password);
                f.Close();
            }
        }

        /// <summary>
        /// Reads DICOM3 dataset from the given <see cref="System.Byte[]"/> after decrypting it.
        /// </summary>
        /// <param name="Array">A <see cref="System.Byte[]"/> that composes the <see cref="WelroVo.DicomDataSet"/>.</param>
        /// <param name="Password">The decryption password, specifically the passphrase.</param>
        public void ReadEncrypted(byte[] Array, string Password)
        {
            using (MemoryStream memoryStream = new MemoryStream(Array))
            {
                ReadEncrypted(memoryStream, Password);
            }
        }

        public void WriteEncrypted(Stream Stream, string TransferSyntax, string Password)
        {
            WriteEncryptedStream(Stream, true, TransferSyntax, null, null, Password, null);
        }

        public void WriteEncrypted(Stream Stream, string TransferSyntax, DicomDataSet MetaHeader, string Password)
        {
            WriteEncryptedStream(Stream, true, TransferSyntax, null, MetaHeader, Password, null);
        }

        public void WriteEncrypted(Stream Stream, string Password)
        {
            WriteEncryptedStream(Stream, true, "1.2.840.10008.1.2.1", null, null, Password, null);
        }

        public void WriteEncrypted(out byte[] Array, string TransferSyntax, object Quality, string Password)
        {
            WriteToBytes(out Array, true, TransferSyntax, Quality, null, Password, null);
        }

        public void WriteEncrypted(out byte[] Array, bool isPart10, string Password)
        {
            WriteToBytes(out Array, isPart10, "1.2.840.10008.1.2.1", null, null, Password, null);
        }

        public void WriteEncrypted(out byte[] Array, string TransferSyntax, string Password)
        {
            WriteToBytes(out Array, true, TransferSyntax, null, null, Password, null);
        }

        public void WriteEncrypted(out byte[] Array, string Password)
        {
            WriteToBytes(out Array, true, "1.2.840.10008.1.2.1", null, null, Password, null);
        }

        /// <summary>
        /// This wraps the target in a password cipher when a password is given, and otherwise
        /// writes plain.
        /// </summary>
        internal void WriteEncryptedStream(
            Stream stream,
            bool isPart10,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            string Password,
            WriteBehaviours Behaviour)
        {
            // A null or empty password means no encryption.
            if (Password != null && Password != "")
            {
                var s = EnvelopeCipher.EncryptWithPassword(stream, Password);
                WriteToStream(s, isPart10, TransferSyntax, Quality, MetaHeader, Behaviour);
                // Closing the cipher stream ends the encrypted output. It must happen after the
                // data set is fully written, or the output is incomplete.
                s.Close();
            }
            else
                WriteToStream(stream, isPart10, TransferSyntax, Quality, MetaHeader, Behaviour);
        }

        internal void WriteToBytes(
            out byte[] value,
            bool isPart10,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            string Password,
            WriteBehaviours Behaviour)
        {
            // The bytes are gathered in memory, so the whole encoded (and possibly encrypted) data
            // set is held at once.
            var ms = new MemoryStream();

            WriteEncryptedStream(ms, isPart10, TransferSyntax, Quality, MetaHeader, Password, Behaviour);

            // ToArray is taken only after the write, including the cipher stream's close, has
            // finished, so the trailing encrypted bytes are included.
            value = ms.ToArray();

            ms.Close();
        }

        internal void WriteEncryptedFile(
            string FileName,
            bool isPart10,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            string Password,
            WriteBehaviours Behaviour)
        {
            Logger.LogMessage(null, LogLevel.L_LOG, "Writing to File:\t" + FileName);

            try
            {
                // FileMode.Create replaces any existing file, and FileShare.None keeps other
                // readers out until the write ends.
                using (FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    WriteEncryptedStream(fs, isPart10, TransferSyntax, Quality, MetaHeader, Password, Behaviour);
                    fs.Close();
                }
            }
            catch
            {
                // Any failure removes the file, so a partial or truncated file is never left
                // behind. The using block has already released the handle by this point, so the
                // delete can succeed.
                System.IO.File.Delete(FileName);
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Writes this data set to a file in encrypted form.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used
        /// for dataset encoding [not encryption though].
        /// </param>
        /// <param name="Quality">
        /// The quality for lossy compression.
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as file <i>Part 10</i> data.
        /// </param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            string TransferSyntax,
            object Quality,
            DicomDataSet MetaHeader,
            string Password)
        {
            // The password encrypts the whole output, but the transfer syntax still governs how
            // the data set itself is encoded.
            WriteEncryptedFile(
                FileName,
                true,
                TransferSyntax,
                Quality,
                MetaHeader,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file, using a password to encrypt it.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="isPart10">
        /// If <b>True</b>, the is accompanied by <i>meta header</i>
        /// information, otherwise not.
        /// </param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            bool isPart10,
            string Password)
        {
            WriteEncryptedFile(
                FileName,
                isPart10,
                "1.2.840.10008.1.2.1",
                null,
                null,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file in encrypted form.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for data encoding [not with the password].
        /// </param>
        /// <param name="MetaHeader">
        /// The <i>meta header</i> information to be included as file <i>Part 10</i> data.
        /// </param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            string TransferSyntax,
            DicomDataSet MetaHeader,
            string Password)
        {
            WriteEncryptedFile(
                FileName,
                true,
                TransferSyntax,
                null,
                MetaHeader,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file in encrypted form.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="TransferSyntax">
        /// The UID of the transfer syntax to be used for data encoding [not with the password].
        /// </param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            string TransferSyntax,
            string Password)
        {
            WriteEncryptedFile(
                FileName,
                true,
                TransferSyntax,
                null,
                null,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file in encrypted form using the Explicit VR Little Endian Transfer Syntax.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            string Password)
        {
            WriteEncryptedFile(
                FileName,
                true,
                "1.2.840.10008.1.2.1",
                null,
                null,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes this data set to a file in encrypted form using the Explicit VR Little Endian Transfer Syntax.
        /// </summary>
        /// <param name="FileName">Name of the file to which the dataset is to be written.</param>
        /// <param name="MetaHeader">
        /// The DicomDataset containing the meta header information to be included as file Part10 data
        /// </param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            string FileName,
            DicomDataSet MetaHeader,
            string Password)
        {
            WriteEncryptedFile(
                FileName,
                true,
                "1.2.840.10008.1.2.1",
                null,
                MetaHeader,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes the dataset to a stream in encrypted form.
        /// </summary>
        /// <param name="Stream">The stream to which the DicomDataSet should be written.</param>
        /// <param name="TransferSyntax">The transfer syntax with which to write the dataset.</param>
        /// <param name="Quality">The required quality for lossy compression.</param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            Stream Stream,
            string TransferSyntax,
            object Quality,
            string Password)
        {
            // This goes through the encryption step so that a null or empty password still writes
            // plain data to the stream.
            WriteEncryptedStream(
                Stream,
                true,
                TransferSyntax,
                Quality,
                null,
                Password,
                null
                );
        }

        /// <summary>
        /// Writes the dataset to a stream in encrypted form, with or without meta header information.
        /// </summary>
        /// <param name="Stream">The stream to which the DicomDataSet should be written.</param>
        /// <param name="isPart10">Indicates whether or not the dataset contains meta header information.</param>
        /// <param name="Password">The password to be used when encrypting the file.</param>
        public void WriteEncrypted(
            Stream Stream,
            bool isPart10,
            string Password)
        {
            WriteEncryptedStream(
                Stream,
                isPart10,
                "1.2.840.10008.1.2.1",
                null,
                null,
                Password,
                null
                );
        }
    }
}
