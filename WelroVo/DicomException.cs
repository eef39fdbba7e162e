/*
 * Turns numeric error codes into logged exceptions. Each constructor looks up a message format
 * string in the Errors resources under a key built from the code. It fills that string's
 * placeholders with the given values and chains to one of two private constructors. Those
 * constructors store the code and the optional DataElementCodec, keep any inner exception, and log
 * the finished message at error level through Logger. Callers can attach their own object through
 * Tag, and library code can mark CausedAbort when processing stopped because of the exception.
 */
using System;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.Resources;

namespace WelroVo
{
	public class DicomException : System.Exception
	{
        internal const int BaseErrorCode = 1000;
        /// <summary>
        /// Hides the inherited string Source with the codec that raised the error. The same codec
        /// is handed to the logger, and it is null for every constructor that takes no codec.
        /// </summary>
        internal new DataElementCodec Source;
        private object tag;
        /// <summary>
        /// Assigned once in the private constructors and exposed read-only through Code.
        /// </summary>
        private readonly int errorCode;
        private bool causedAbort;

        /// <summary>
        /// Builds a new DicomException
        /// </summary>
        /// <param name="s">A text message describing the error</param>
        private DicomException(string s, int code, DataElementCodec loggable)
            : base(s)
        {
            errorCode = code;
            this.Source = loggable;
            // Logging happens in the constructor, so each instance is logged when it is created,
            // whether or not it is ever thrown. The entry looks like "***ERROR*** 557 " followed
            // by the message.
            Logger.LogMessage(loggable, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, s));
        }

        /// <summary>
        /// Works like the constructor above but passes ex to the base class, so the underlying
        /// failure stays reachable as InnerException.
        /// </summary>
        private DicomException(string s, int code, DataElementCodec loggable, System.Exception ex)
            : base(s, ex)
        {
            errorCode = code;
            this.Source = loggable;
            Logger.LogMessage(loggable, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, s));
        }

        internal DicomException(DataElementCodec loggable, int code)
            : this(LookupMessage(code), code, loggable)
        {
        }

        /// <summary>
        /// The extra values fill placeholders {0}, {1} and so on of the looked-up format string, in
        /// argument order.
        /// </summary>
        internal DicomException(DataElementCodec loggable, int code, int val)
            : this(string.Format(LookupMessage(code), val), code, loggable)
        {
        }
        internal DicomException(DataElementCodec loggable, int code, int val, int val2)
            : this(string.Format(LookupMessage(code), val, val2), code, loggable)
        {
        }
        internal DicomException(DataElementCodec loggable, int code, string val)
            : this(string.Format(LookupMessage(code), val), code, loggable)
        {
        }
        internal DicomException(DataElementCodec loggable, int code, string val, System.Exception ex)
            : this(string.Format(LookupMessage(code), val), code, loggable, ex)
        {
        }
        internal DicomException(DataElementCodec loggable, int code, string val, string val2)
            : this(string.Format(LookupMessage(code), val, val2), code, loggable)
        {
        }

        internal DicomException(DataElementCodec loggable, int code, string val, int val2)
            : this(string.Format(LookupMessage(code), val, val2), code, loggable)
        {
        }

        internal DicomException(DataElementCodec loggable, int code, ushort val, ushort val2, uint val3)
            : this(string.Format(LookupMessage(code), val, val2, val3), code, loggable)
        {
        }

        internal DicomException(DataElementCodec loggable, int code, int val, string val2, int val3)
            : this(string.Format(LookupMessage(code), val, val2, val3), code, loggable)
        {
        }


        /// <summary>
        /// Re-raises an existing DicomException under another codec. Message and code are copied,
        /// but the original is not kept as an inner exception, and the copy is logged a second
        /// time.
        /// </summary>
        internal DicomException(DataElementCodec m_loggable, DicomException Origonal): this(Origonal.Message, Origonal.Code, m_loggable) { }
        /// <summary>
        /// Any other exception is folded into code 999 with only its message. Its type and stack
        /// trace are not kept.
        /// </summary>
        internal DicomException(DataElementCodec m_loggable, System.Exception origonal) : this(origonal.Message, 999, m_loggable) { }

        /// <summary>
        /// Builds a new DicomException
        /// </summary>
        /// <param name="code">The error code</param>
        public DicomException(int code) : this(LookupMessage(code), code, null)
        {
        }
        internal DicomException(int code, System.Exception ex)
            : this(LookupMessage(code), code, null, ex)
        {
        }
        internal DicomException(int code, long val)
            : this(string.Format(LookupMessage(code), val), code, null)
        {
        }
        internal DicomException(int code, long val1, long val2) 
            : this(string.Format(LookupMessage(code),val1, val2), code, null)
        {
        }
        internal DicomException(int code, long val1, long val2, string val3)
            : this(string.Format(LookupMessage(code), val1, val2, val3), code, null)
        {
        }
        internal DicomException(int code, long val1, string val, long val2, long val3)
            : this(string.Format(LookupMessage(code), val1, val, val2, val3), code, null)
        {
        }

        /// <summary>
        /// Builds a new DicomException
        /// </summary>
        /// <param name="code">The error code</param>
        /// <param name="val">A string to include in the error message format string</param>
        public DicomException(int code, string val)
            : this(string.Format(LookupMessage(code), val), code, null)
        {
        }
        internal DicomException(int code, string val, string val2)
            : this(string.Format(LookupMessage(code), val, val2), code, null)
        {
        }

        internal DicomException(int code, string val, string val2, string val3)
            : this(string.Format(LookupMessage(code), val, val2, val3), code, null)
        {
        }

        internal DicomException(int code, string val, int val2)
            : this(string.Format(LookupMessage(code), val, val2), code, null)
        {
        }

        internal DicomException(int code, int val, int val2, int val3)
            : this(string.Format(LookupMessage(code), val, val2, val3), code, null)
        {
        }
        internal DicomException(int code, int val, int val2, int val3, string val4)
            : this(string.Format(LookupMessage(code), val, val2, val3, val4), code, null)
        {
        }


        /// <summary>
        /// An associated user supplied tag
        /// </summary>
        public object Tag { get { return tag; } set { tag = value; } }

        /// <summary>
        /// The code for the error.
        /// </summary>
        public int Code { get { return errorCode; } }

        /// <summary>
        /// Set when this exception caused processing to abort
        /// </summary>
        public bool CausedAbort
        {
            get { return causedAbort; }
            // Only library code can set this flag; outside callers can only read it.
            internal set { causedAbort = value; }
        }

        /// <summary>
        /// Every constructor obtains its message text here, so adding a new code means adding a
        /// matching resource entry.
        /// </summary>
        internal static string LookupMessage(int code)
        {
            // The format {0:D3} pads the code to at least three digits: code 7 gives ID_ERR_007,
            // 557 gives ID_ERR_557 and 1000 gives ID_ERR_1000.
            return Errors.ResourceManager.GetString(string.Format("ID_ERR_{0:D3}", code));
        }
    }
}
