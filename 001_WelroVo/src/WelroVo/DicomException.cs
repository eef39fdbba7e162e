/*
 * Builds DICOM error exceptions. The message text is looked up in string resources by numeric code
 * and then filled in with format arguments. Every constructor chains to one of the two private
 * constructors. Those store the code and the optional codec source and write an error-level log
 * entry, so an instance is logged when it is created, even if it is never thrown. Overloads that
 * take a DicomCodec record it as the log source, and the others log with a null source.
 */
using System;

namespace WelroVo
{
    using WelroVo.Enums;
    using WelroVo.Internal;

    /// <summary>
    /// Represents an DICOM API error.
    /// </summary>
    public class DicomException : Exception
    {
        /// <summary>
        /// Backing field for Tag, which lets callers attach any object; nothing in this class reads
        /// or sets it.
        /// </summary>
        object tag;
        internal const int BaseErrorCode = 1000;

        /// <summary>
        /// Codec handed to the logger when the instance was created; null for every overload that
        /// takes no source.
        /// </summary>
        internal DicomCodec logSource;
        internal bool abortFlag;
        /// <summary>
        /// Code that chose the message resource; Code returns it and the rewrapping constructor
        /// copies it.
        /// </summary>
        internal int errorCode;

        /// <summary>
        /// Gets or sets an object associated with the exception.
        /// </summary>
        public object Tag
        {
            get {return this.tag;}
            set {this.tag = value;}
        }

        /// <summary>
        /// Builds the resource key by zero-padding the code to at least three digits: 7 gives
        /// ID_ERR_007 and 1234 gives ID_ERR_1234. A key with no resource makes GetString return
        /// null. The overloads that pass that null to string.Format as the format then throw
        /// ArgumentNullException.
        /// </summary>
        internal static string GetErrorMessage(int code)
        {
            string s = string.Format("ID_ERR_{0:D3}", code);
            return Resources.Errors.ResourceManager.GetString(s);
        }

        /// <summary>
        /// Used by every overload that has no inner exception. Logging happens here at
        /// construction, with the code and the final message, before any caller can catch or
        /// discard the instance.
        /// </summary>
        private DicomException(string message, int code, DicomCodec source) : base(message)
        {
            this.errorCode = code;
            this.logSource = source;
            Logger.LogMessage(source, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, message));
        }

        /// <summary>
        /// Does the same as the constructor above and also sets InnerException.
        /// </summary>
        private DicomException(string message, int code, DicomCodec source, Exception inner) : base(message, inner)
        {
            this.errorCode = code;
            this.logSource = source;
            Logger.LogMessage(source, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, message));
        }

        internal DicomException(DicomCodec source, int code) : this(GetErrorMessage(code), code, source)
        {
        }
        
        internal DicomException(DicomCodec source, int code, int arg1) : this(string.Format(GetErrorMessage(code), arg1), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, int arg1, int arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, string arg1) : this(string.Format(GetErrorMessage(code), arg1), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, string arg1, Exception inner) : this(string.Format(GetErrorMessage(code), arg1), code, source, inner)
        {
        }

        internal DicomException(DicomCodec source, int code, string arg1, string arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, string arg1, int arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, ushort arg1, ushort arg2, uint arg3) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3), code, source)
        {
        }

        internal DicomException(DicomCodec source, int code, int arg1, string arg2, int arg3) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3), code, source)
        {
        }

        /// <summary>
        /// Rewraps another DicomException under a new log source and keeps its message and code.
        /// The inner exception is not attached as InnerException, and its message is logged a
        /// second time.
        /// </summary>
        internal DicomException(DicomCodec source, DicomException inner) : this(inner.Message, inner.errorCode, source)
        {
        }

        /// <summary>
        /// Keeps only the message of a non-DICOM exception, with the fixed code 999. The inner
        /// exception is not attached as InnerException.
        /// </summary>
        internal DicomException(DicomCodec source, Exception inner) : this(inner.Message, 999, source)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>DicomException</b> class.
        /// </summary>
        public DicomException(int code) : this(GetErrorMessage(code), code, null)
        {
        }

        internal DicomException(int code, Exception inner) : this(GetErrorMessage(code), code, null, inner)
        {
        }

        internal DicomException(int code, int arg1) : this(string.Format(GetErrorMessage(code), arg1), code, null)
        {
        }

        internal DicomException(int code, int arg1, int arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, null)
        {
        }

        /// <summary>
        /// Appends the detail after the formatted resource text in quotes: the text "Bad value"
        /// with detail "x" becomes "Bad value : 'x'".
        /// </summary>
        internal DicomException(int code, int arg1, int arg2, string detail) : this(string.Format(GetErrorMessage(code), arg1, arg2) + " : '" + detail + "'", code, null)
        {
        }

        internal DicomException(int code, int arg1, string arg2, uint arg3, uint arg4) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3, arg4), code, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>DicomException</b> class.
        /// </summary>
        public DicomException(int code, string val) : this(string.Format(GetErrorMessage(code), val), code, null)
        {
        }

        internal DicomException(int code, string arg1, string arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, null)
        {
        }

        internal DicomException(int code, string arg1, string arg2, string arg3) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3), code, null)
        {
        }

        internal DicomException(int code, string arg1, int arg2) : this(string.Format(GetErrorMessage(code), arg1, arg2), code, null)
        {
        }

        internal DicomException(int code, int arg1, int arg2, int arg3) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3), code, null)
        {
        }

        /// <summary>
        /// Builds the message like the detail overload above, but with three numeric format
        /// arguments.
        /// </summary>
        internal DicomException(int code, int arg1, int arg2, int arg3, string detail) : this(string.Format(GetErrorMessage(code), arg1, arg2, arg3) + " : '" + detail + "'", code, null)
        {
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int Code
        {
            get {return this.errorCode;}
        }

        /// <summary>
        /// Indicates if the exception causes the DICOM association to be aborted.
        /// </summary>
        public bool CausedAbort
        {
            get {return this.abortFlag;}
        }
    }
}
