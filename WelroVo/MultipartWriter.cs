/*
 * Streams files into a multipart body. Each existing, non-blank path becomes one part with an
 * application/dicom Content-Type, a Content-Location of instances/N numbered from 1, and the raw
 * file bytes copied through one 64 KB buffer. A closing boundary line ends the body. Header text
 * is written as ASCII, and the output is flushed after the headers, after each chunk and after
 * each part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

internal static class MultipartWriter
{
    #region Private Fields
    private const string crlf = "\r\n";
    private const int copyBufferSize = 65536;

    #endregion Private Fields

    public static async Task WriteMultipartAsync(Stream outputStream, IEnumerable<string> filePaths, string boundary)
    {
        if (outputStream == null)
            throw new ArgumentNullException("outputStream");

        if (filePaths == null)
            throw new ArgumentNullException("filePaths");

        if (string.IsNullOrWhiteSpace(boundary))
            throw new ArgumentException("Boundary is null/empty.", "boundary");

        var copyBuf = new byte[copyBufferSize];
        var contentCount = 0;
        var filePathEnumerator = filePaths.GetEnumerator();
        var filePath = null as string;
        try
        {
            while (filePathEnumerator.MoveNext())
            {
                filePath = filePathEnumerator.Current;
                // Skipped paths use no part number, so numbering stays contiguous: the paths a,
                // missing, b give instances/1 and instances/2.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    continue;

                await WriteTextAsync(outputStream, $"--{boundary}{crlf}").ConfigureAwait(false);
                await WriteTextAsync(outputStream, "Content-Type: application/dicom\r\n").ConfigureAwait(false);
                // The pre-increment makes the first part instances/1, and the empty line that
                // follows ends the part headers.
                await WriteTextAsync(outputStream, $"Content-Location: instances/{++contentCount}\r\n\r\n").ConfigureAwait(false);
                await outputStream.FlushAsync().ConfigureAwait(false);
                var fileStream = null as FileStream;
                try
                {
                    // The final argument requests asynchronous file I/O, and FileShare.Read still
                    // lets other readers open the file.
                    fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, copyBufferSize, true);
                    while (true)
                    {
                        var len = await fileStream.ReadAsync(copyBuf, 0, copyBuf.Length).ConfigureAwait(false);
                        if (len <= 0)
                            break;

                        await outputStream.WriteAsync(copyBuf, 0, len).ConfigureAwait(false);
                        await outputStream.FlushAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Dispose();
                    fileStream = null;
                }
                // This CRLF ends the file bytes so the next boundary line starts on its own line.
                await WriteTextAsync(outputStream, crlf).ConfigureAwait(false);
                await outputStream.FlushAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (filePathEnumerator != null)
                filePathEnumerator.Dispose();
            filePathEnumerator = null;
        }
        // The closing delimiter is written even when no file qualified, which gives a body made
        // only of the terminator.
        await WriteTextAsync(outputStream, $"--{boundary}--{crlf}").ConfigureAwait(false);
        await outputStream.FlushAsync().ConfigureAwait(false);
    }

    static Task WriteTextAsync(Stream outputStream, string content)
    {
        // Encoding.ASCII turns any non-ASCII character, for example in the boundary, into '?'.
        var bytes = Encoding.ASCII.GetBytes(content);
        return outputStream.WriteAsync(bytes, 0, bytes.Length);
    }
}
